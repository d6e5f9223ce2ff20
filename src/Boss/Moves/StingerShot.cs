/*
 * Holds the charged stinger shot's setting, its launch geometry and its projectile spec. Bind
 * registers WindupSeconds; ChargeSetting stays null until it has run. StingFrom and StingDir both
 * measure from the same point fixed on her, so a heading from StingDir and a spawn from StingFrom
 * line up. Sting builds a new spec on each call and reads the static toggles at that moment, so
 * changing them affects only later shots.
 */
using BepInEx.Configuration;
using BossKit.Fight;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>The stinger shot: where it leaves her, the heading it flies on, and the charged
/// Sting's spec. Its settings are under section "Proto: Stinger Shot".</summary>
internal static class StingerShot
{
    internal static ConfigEntry<float> ChargeSetting;

    private const string Section = "Proto: Stinger Shot";
    /// <summary>
    /// Used as the spec's StickLimit.
    /// </summary>
    internal const int StuckMost = 6;
    private const float StuckBack = 1.413f;
    private const float StickTipU = 1.415f;
    private const float TipPastU = 0.3f;
    internal const float CrossAt = -0.14899999f;

    internal static void Bind(ConfigFile c) =>
        ChargeSetting = c.Bind(Section, "WindupSeconds", 0.42f,
            "How long she winds up the charged Sting before the flying busy dart lets go, cleared on the hit: how many"
            + " seconds of the shot's glow before she fires. Half a second by the clock");

    /// <summary>Where the stinger leaves her: a fixed point on her, then out along
    /// <paramref name="dir"/>.</summary>
    public static UnityEngine.Vector3 StingFrom(Kit k, UnityEngine.Vector2 dir)
    {
        // The spawn lies 2.01 past that point along the normalized heading. A zero dir normalizes
        // to zero, so the shot spawns on the point itself.
        return k.Self.transform.TransformPoint(new UnityEngine.Vector3(1.5f, -0.48f, 0)) + (UnityEngine.Vector3)(dir.normalized * 2.01f);
    }
    /// <summary>The heading from that fixed point on her to <paramref name="at"/>.</summary>
    public static UnityEngine.Vector2 StingDir(Kit k, UnityEngine.Vector3 at) =>
        ((UnityEngine.Vector2)(at - k.Self.transform.TransformPoint(new UnityEngine.Vector3(1.5f, -0.48f, 0)))).normalized;
    /// <summary>
    /// StuckBoxes gets one extra box, built from CrossAt, StuckCross, TipPastU and 90, only when
    /// StuckCross is positive. The break recipes are null unless Breakable is set, and NeedleThunk
    /// needs Breakable as well.
    /// </summary>
    public static Shot.Spec Sting(float speed) =>
        new()
        {
            Name = "Vespa Sting", Library = "Vespa Boss Anim", Clip = "Sting Fly",
            StickClip = "Sting Thunk", StickKeepAngle = true, StickMirror = true, Tip = 2f, StickTip = StickTipU, TipPast = TipPastU,
            DressTurned = true, SortingLayer = "Default", Order = 0, Z = 0.005f,
            StickRecipe = "vespa.sting.thunk", WallRecipe = "vespa.sting.thunk", WallSound = "phantom_needle_hit_wall", WallShake = null,
            Speed = speed, Interpolate = true, Damage = 2, Radius = 0.2f, Box = new(3, TipPastU), Wall = Shot.OnWall.Stick,
            StickFor = float.PositiveInfinity, StickLimit = StuckMost, StickLimitRecipe = "vespa.sting.puff", FadeOut = 0, Life = 2.5f,
            Needle = Shot.OnNeedle.Deflect, Clashes = true,
            Breakable = Breakable, BreakFrom = BreakFrom, StuckBreakable = Breakable, StuckBoxes = StuckCross > 0
                ? [new[] { CrossAt, 0f, StuckCross, TipPastU, 90f }]
                : null,
            BrokenRecipe = Breakable ? (AirCrack ? "vespa.sting.break.crack" : "vespa.sting.break") : null,
            StuckBrokenRecipe = Breakable ? (StuckCrack ? "vespa.sting.break.crack" : "vespa.sting.break") : null,
            BrokenTurned = true,
            NeedleThunk = Breakable && NeedleThunk, NeedleThunkGrains = ThunkGrains
        };
    /// <summary>
    /// These toggles are read each time Sting builds a spec.
    /// </summary>
    internal static bool Breakable = true;
    internal static float BreakFrom = 0, StuckCross = 1.4f;
    internal static bool NeedleThunk = true, ThunkGrains = false, AirCrack = false, StuckCrack = false;
}
