/*
 * Builds the script for her step toward Hornet. Source plays Script with the configured guard, and
 * both Script and HopWindUp take an explicit guard for callers that need another distance.
 * Prepared registers the move in the kit's Neutral set.
 */
using BepInEx.Configuration;
using System.Globalization;

namespace Vespa.Boss.Moves;

/// <summary>
/// Her step toward Hornet: her crouch, the pushed step, and her landing. A guard brakes the
/// step into its landing when Hornet comes nearer than <see cref="Guard"/>. Her brain steps
/// only with Hornet farther than that.
/// </summary>
internal sealed class StepForward : ScriptMove
{
    public const float Length = 6.5f;
    private static ConfigEntry<float> guard;

    public override string Label => "Step Forward";
    public override string Event => "STEP FORWARD";
    public override string Kind => "her step toward Hornet";
    protected override bool IsAttack => false;
    public override float StageAt => 14;
    /// <summary>
    /// Falls back to 5.5 until BindMore has run.
    /// </summary>
    public static float Guard => guard?.Value ?? 5.5f;

    protected override void BindMore(ConfigFile c)
    {
        base.BindMore(c);
        guard = F(c, "Guard", 5.5f, "Every hop frame, Hornet nearer than this (u across) brakes the hop into its landing, its drawings played out; her brain steps only with Hornet farther than this.");
    }

    protected override void Prepared(Kit k) => k.Neutral.Add(Label);

    /// <summary>The step, guarded at <see cref="Guard"/>.</summary>
    protected override string Source(Kit k) => Script(Guard);

    /// <summary>Her crouch, her pushed step with its guard at <paramref name="guardAt"/>, and
    /// her landing back in her stance.</summary>
    public static string Script(float guardAt)
    {
        // For example, 5.5 is written "5.5" and 5.555 is written "5.56", with a dot in any locale.
        var g = guardAt.ToString("0.##", CultureInfo.InvariantCulture);
        // The script ends without a trailing space, so it is meant to close a script.
        return "antic0001:2 antic0002!keep:3 step0!keep+push=36,0,1+guard=" + g + ",0.75,0.75+sfx=hero_dash,1,1:3 " +
               "step1!keep:3 step0!keep:3 antic0000!keep+guard=land+sfx=shakra_land_normal,1,0.57:5";
    }

    /// <summary>Her step without its crouch, landing crouched.</summary>
    public static string HopWindUp(float guardAt)
    {
        var g = guardAt.ToString("0.##", CultureInfo.InvariantCulture);
        // The script ends on the crouch frame with a trailing space, so another script can be
        // appended directly.
        return "step0!keep+push=36,0,1+guard=" + g + ",0.75,0.75+sfx=hero_dash,1,1:3 " +
               "step1!keep:3 step0!keep:3 antic0002!keep+guard=land,1,0.6+sfx=shakra_land_normal,1,0.57:3 ";
    }
}
