/*
 * Her flourish parry's settings: how far ahead, in frames at 60 per second, she reads a tool
 * coming at her blade.
 */
using BepInEx.Configuration;

namespace Vespa.Boss;

/// <summary>
/// Her parry out of a flourish, judged ahead by LookAhead frames.
/// </summary>
internal sealed class FlourishParry : Part<Kit>
{
    static ConfigEntry<float> lookAhead;

    public override string Name => "Flourish Parry";

    /// <summary>Frames, at 60 a second, she looks ahead for a tool meeting her blade.</summary>
    public static float LookAhead => lookAhead != null ? lookAhead.Value : 6f;

    public override void Bind(ConfigFile config)
    {
        lookAhead = config.Bind("3. Boss", "ParryLookAhead", 6f, new ConfigDescription(
            "Frames (at 60 a second) her parry looks ahead for a tool meeting her blade.", new AcceptableValueRange<float>(0f, 60f)));
    }
}
