/*
 * Her needle throw and the numbers the other throws share. Source plays the ground throw: the
 * wind-up, the needle flung at Hornet, the wait for it to stick, her flash to it, the grab and the
 * follow-up the brain's FollowUp picks. FromPeak is the same throw from a somersault's or DP's top.
 * AirAim measures a throw's angle below level and keeps it inside the throw's band. The settings
 * are bound in BindMore, and the getters fall back to the same defaults when nothing is bound.
 */
using System.Globalization;
using BepInEx.Configuration;
using BossKit.Fight;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// The needle throw: her wind-up, the needle flung at Hornet, her flash to it once it sticks,
/// the grab, then the DP or the dash as its follow-up.
/// </summary>
internal sealed class NeedleThrow : ScriptMove
{
    public override string Label => "Needle Throw";
    public override string Event => "NEEDLE THROW";
    public override string Kind => "her needle throw: the throw, her flash to the needle, the grab, her DP or dash";

    private static ConfigEntry<float> aimSteepest, aimShallowest, needleSpeed, windBackBrake, leaveLow, leaveHigh;
    private static ConfigEntry<bool> followSplit, followCoin;
    private static ConfigEntry<float> splitAirClose, splitFloorClose, splitShare;
    private static ConfigEntry<float> coinAirFrom, coinAirTo, coinFloorFrom, coinFloorTo;
    private static ConfigEntry<float> missDPReach, missDPReachAir;

    /// <summary>The steepest a throw goes, in degrees below level.</summary>
    public static float AimSteepest => aimSteepest?.Value ?? 45f;
    /// <summary>The shallowest a throw from the air goes, in degrees below level.</summary>
    public static float AimShallowest => aimShallowest?.Value ?? 20f;
    /// <summary>The thrown needle's speed (u/s).</summary>
    public static float NeedleSpeed => needleSpeed?.Value ?? 46f;
    /// <summary>What her carry keeps each physics step while she winds back for the air throw.</summary>
    public static float WindBackBrakeValue => windBackBrake?.Value ?? 0.8f;
    /// <summary>Whether the follow-up goes by the split rule.</summary>
    public static bool FollowSplit => followSplit?.Value ?? false;
    /// <summary>Whether the follow-up goes by the coin rule (when the split is off).</summary>
    public static bool FollowCoin => followCoin?.Value ?? false;
    public static float SplitAirClose => splitAirClose?.Value ?? 6f;
    public static float SplitFloorClose => splitFloorClose?.Value ?? 5f;
    public static float SplitShare => splitShare?.Value ?? 0.7f;
    public static float CoinAirFrom => coinAirFrom?.Value ?? 5f;
    public static float CoinAirTo => coinAirTo?.Value ?? 9f;
    public static float CoinFloorFrom => coinFloorFrom?.Value ?? 4f;
    public static float CoinFloorTo => coinFloorTo?.Value ?? 8f;
    /// <summary>Within this (u across) the follow-up by reach is the DP, past it the dash.</summary>
    public static float MissDPReach => missDPReach?.Value ?? 6f;
    /// <summary>The same reach with Hornet in the air.</summary>
    public static float MissDPReachAir => missDPReachAir?.Value ?? 8f;

    protected override void BindMore(ConfigFile c)
    {
        base.BindMore(c);
        aimSteepest = F(c, "AimSteepest", 45f, "The steepest her throws and shots go, in degrees below level; a steeper aim is held at it.");
        aimShallowest = F(c, "AimShallowest", 20f, "The shallowest her throw from the air goes, in degrees below level.");
        needleSpeed = F(c, "NeedleSpeed", 46f, "The thrown needle's speed (u/s).");
        windBackBrake = F(c, "WindBackBrake", 0.8f, "What her sideways carry keeps each physics step as she winds back for the air throw; her aim reads where it leaves her.");
        leaveLow = F(c, "LeaveAfterStickLow", 0.3f, "Seconds she waits once the needle sticks in the floor (or within 2.2 u of it) before she goes to it.");
        leaveHigh = F(c, "LeaveAfterStickHigh", 0.5f, "Seconds she waits once the needle sticks high on a wall before she goes to it.");
        followSplit = c.Bind(Section, "FollowSplit", false, $"{Label}: the follow-up by the split: close, SplitShare of the time the DP; far, that share the dash.");
        splitAirClose = F(c, "SplitAirClose", 6f, "The split's close (u across), Hornet in the air.");
        splitFloorClose = F(c, "SplitFloorClose", 5f, "The split's close (u across), Hornet on the floor.");
        splitShare = F(c, "SplitShare", 0.7f, "The split's main pick's share (0-1).");
        followCoin = c.Bind(Section, "FollowCoin", false, $"{Label}: the follow-up by the coin (with FollowSplit off): the DP under From, a coin From-To, the dash past To.");
        coinAirFrom = F(c, "CoinAirFrom", 5f, "The coin's From (u across), Hornet in the air.");
        coinAirTo = F(c, "CoinAirTo", 9f, "The coin's To (u across), Hornet in the air.");
        coinFloorFrom = F(c, "CoinFloorFrom", 4f, "The coin's From (u across), Hornet on the floor.");
        coinFloorTo = F(c, "CoinFloorTo", 8f, "The coin's To (u across), Hornet on the floor.");
        missDPReach = F(c, "MissDPReach", 6f, "With neither rule on: the DP within this (u across), else the dash.");
        missDPReachAir = F(c, "MissDPReachAir", 8f, "The same reach with Hornet in the air.");
    }

    /// <summary>How long she leaves a stuck needle before going to it: low in (or near) the
    /// floor, or high on a wall.</summary>
    public static float LeaveAfterStick(bool low) => low ? leaveLow?.Value ?? 0.3f : leaveHigh?.Value ?? 0.5f;

    /// <summary>
    /// The angle (degrees below level) of a throw from <paramref name="from"/> at
    /// <paramref name="to"/> on <paramref name="side"/>, kept within the throw's band;
    /// <paramref name="wants"/> is the angle before that.
    /// </summary>
    public static float AirAim(Vector2 from, Vector2 to, float side, out float wants)
    {
        // Measured on the given side, so a target behind her reads past 90.
        wants = Mathf.Atan2(from.y - to.y, (to.x - from.x) * (side >= 0f ? 1f : -1f)) * Mathf.Rad2Deg;
        return Mathf.Clamp(wants, AimShallowest, AimSteepest);
    }

    /// <summary>The needle leaving her hand.</summary>
    public static void PlayRelease(Kit k) => k.Sfx("phantom_throw_attack_throw");

    /// <summary>The needle back in her hand.</summary>
    public static void PlayCatch(Kit k) => k.Sfx("phantom_throw_attack_grab");

    /// <summary>
    /// Gives a thrown needle a clashing box of <paramref name="box"/> (along, across) riding with
    /// it, so Hornet's nail tinks off the needle.
    /// </summary>
    public static void AddTink(Shot needle, Vector2 box)
    {
        var go = new GameObject("Tink");
        go.layer = 22;
        go.transform.SetParent(needle.transform, false);
        var b = go.AddComponent<BoxCollider2D>();
        b.isTrigger = true;
        b.size = box;
        var d = go.AddComponent<DamageHero>();
        // The needle itself deals the damage; this box only clashes.
        d.damageDealt = 0;
        d.hazardType = GlobalEnums.HazardType.ENEMY;
        d.canClashTink = true;
        Body.FillEvents(d);
    }

    /// <summary>
    /// The throw from the top of her arc: the wind-back reading Hornet's feet from where her carry
    /// leaves her, the throw at that angle, the wait for the needle, her flash to it, the grab and
    /// the follow-up.
    /// </summary>
    public static string FromPeak() =>
        "throw_old0000!keep+grav=0+brake=0.75,0.75+aimread=air,feet+rot=aim+voice=throw.windup:5 throw_old0001!keep+rot=aim:4 " +
        "throw_old0002!keep+rot=aim+needle=0.9,1.2," + N(NeedleSpeed) + ",aim,phantom:3 " + Fetch;

    /// <summary>Her throw on the floor: the wind-up, the throw held within its pitch, the rest.</summary>
    protected override string Source(Kit k) =>
        "throw_old0000+face+voice=throw.windup:5 throw_old0001!keep:5 " +
        "throw_old0002!keep+needle=0.9,1.2," + N(NeedleSpeed) + ",aimed,phantom,through:3 " + Fetch;

    /// <summary>After the needle leaves: she waits on it, flashes to it when it sticks or runs
    /// out, grabs it, and the follow-up is spliced in; no follow-up, she lands.</summary>
    private const string Fetch =
        "throw_old0003!keep+rot=0+pull=ntgo,ntgo:4 [ throw_old0004!keep:4 throw_old0003!keep:4 ]x12 #ntgo " +
        "tele_in0000!keep+flash=needleair+sfx=lace_back_or_forward_step_1,1.1,0.7:2 tele_in0004!keep+tp=flash+grab+rot=0:4 " +
        "antic0002!keep+grav=1+then=follow:2 fall=regular";

    private static string N(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
