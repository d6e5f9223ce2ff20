/*
 * Builds the animation string for her somersault throw. Source takes the first lead-in that
 * applies: a hop handed over by TPOut, then the HopIn setting, and otherwise a somersault whose
 * side is chosen by which arc top aims at Hornet's feet. That choice goes through Way with cut
 * set, then TakeOff, and the throw from the peak is appended. TakeOffForVolley uses Way without
 * cut, so walls can turn her, and leaves the throw to the caller. The settings are bound in
 * BindMore, and the getters fall back to the same defaults when nothing is bound.
 */
using BepInEx.Configuration;
using System.Globalization;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// The air throw: from her crouch she somersaults to the arc's top and throws from it
/// (<see cref="ScriptMove.StartsCrouched"/>). A hop can lead into the throw instead, either
/// handed over by <see cref="TPOut"/> or by the HopIn setting. The FilmWay setting fixes the
/// side of the top or leaves it to the coin.
/// </summary>
internal sealed class SomersaultMove : ScriptMove
{
    public override string Label => "Somersault";
    public override string Event => "SOMERSAULT";
    public override bool StartsCrouched => true;
    public override string Kind => "her air throw: her somersault, the throw from its top, the pick-up, her DP or dash";
    public override float StageAt => 11;

    private static BepInEx.Configuration.ConfigEntry<string> filmWay;
    private static BepInEx.Configuration.ConfigEntry<bool> hopIn;
    private static BepInEx.Configuration.ConfigEntry<float> hopInAcross;
    private static BepInEx.Configuration.ConfigEntry<float> hopInUp;
    /// <summary>
    /// A one-shot way that Source reads and clears. It is honored only while its top still aims,
    /// and it stays set when Source leaves through one of the hop paths.
    /// </summary>
    internal static string BrainWay = null;
    /// <summary>Whether the top on a side (true: forward) still aims at Hornet, as her brain
    /// judges it; null when she does not brain the move.</summary>
    internal static System.Func<Kit, float, bool, bool> BrainAims = null;

    /// <summary>Her stand from the crouch, whole or quick.</summary>
    private const string Crouch = "antic0000+voice=throw.windup:4 antic0001:4 antic0002!keep:5 ";
    private const string CrouchQ = "antic0002!keep+voice=throw.windup:5 ";

    /// <summary>Her somersault: the stand (quick <paramref name="fromCrouch"/>), the lift to
    /// the arc's top relative to her, in place when <paramref name="across"/> is not forward
    /// and after two jump frames otherwise. Then come the dust and jump sound and the hang at
    /// the top. The air time is her own fixed one.</summary>
    private static string TakeOff(float across, float up, float air, bool fromCrouch, bool faceAtTop = false)
    {
        const int brightUpFrame = 4;
        // The air time is fixed at 0.36 s less four 60 fps frames, about 0.293 s, and is written
        // as "0.293".
        air = 0.36f - brightUpFrame / 60f;
        // Invariant formatting keeps a dot as the decimal sign in any locale. With the default arc
        // the token reads "som=rel,4.4,6.5,apex,hang,tc,kc,air" followed by the air time.
        var peak = "som=rel," + across.ToString("0.##", CultureInfo.InvariantCulture) + "," + up.ToString("0.##", CultureInfo.InvariantCulture) +
            ",apex,hang,tc,kc,air";
        var stand = fromCrouch ? CrouchQ : Crouch;
        var fx = (faceAtTop ? "+somface" : "") + "+dust+snap" +
            "+sfx=mantis_lord_misc_jump_2,1,0.6:1 ";
        var fly = air.ToString("0.###", CultureInfo.InvariantCulture);
        // A back or zero across lifts at once from the crouch frame using evade0002; a forward one
        // plays two jump frames first and lifts with jump0001.
        if (across <= 0)
            return stand + "antic0002!keep+" + peak + fly + "+somlift=evade0002," + brightUpFrame + fx +
                "tele_in0004!keep+grav=0+brake=0.75,0.75+rot=0:2 ";
        return stand + "antic0002!keep:1 jump0001!keep:1 jump0001!keep+" +
            peak + fly + "+somlift=jump0001," + brightUpFrame + fx +
            "tele_in0004!keep+grav=0+brake=0.75,0.75+rot=0:2 ";
    }

    protected override void BindMore(ConfigFile c)
    {
        base.BindMore(c);
        // The list limits FilmWay to Coin, Forward or Back.
        filmWay = c.Bind(Section, "FilmWay", "Coin", new ConfigDescription("",
            new AcceptableValueList<string>("Coin", "Forward", "Back")));
        hopIn = c.Bind(Section, "HopIn", false, "");
        hopInAcross = c.Bind(Section, "HopInAcross", 10.9f, "");
        hopInUp = c.Bind(Section, "HopInUp", 8.5f, "");
    }

    /// <summary>Her throw out of a hop: the given lead-in, by default her diagonal air hop,
    /// then the throw from its peak.</summary>
    internal static string ThrowFromHop(string hopIn = null) =>
        (hopIn ?? ("jump0001+airhop=diag,near," + HopInAcross.ToString("0.##", CultureInfo.InvariantCulture) + "," + HopInUp.ToString("0.##", CultureInfo.InvariantCulture) + ":1 ")) +
        NeedleThrow.FromPeak();

    internal static float HopInAcross => hopInAcross?.Value ?? 10.9f;
    internal static float HopInUp => hopInUp?.Value ?? 8.5f;

    private static readonly (float across, float up, float air) TheArc = (4.4f, 6.5f, 0.52f);

    /// <summary>How far across her arc goes.</summary>
    internal static float ArcAcross => TheArc.across;

    /// <summary>Her arc's top across: toward Hornet or away from him, kept off the
    /// walls.</summary>
    internal static float TopX(Kit k, float fromX, bool forward)
    {
        // Hornet standing level with fromX counts as lying to the right.
        float toward = k.HeroPos.x >= fromX ? 1 : -1;
        return k.ClampX(fromX + (forward ? toward : -toward) * TheArc.across, Somersault.WallMargin);
    }

    /// <summary>How far Hornet is past that way's top, plus the arc's across going forward or
    /// less it going back; -1 when he is not past it.</summary>
    internal static float WholeFlipDistance(Kit k, float fromX, bool forward)
    {
        float hero = k.HeroPos.x, toward = hero >= fromX ? 1 : -1;
        // Unclamped, both sides give Hornet's distance from fromX: with fromX 0 and Hornet at 10,
        // forward gives 10 - 4.4 + 4.4 and back gives 14.4 - 4.4. Only wall clamping makes the two
        // differ.
        float along = (hero - TopX(k, fromX, forward)) * toward;
        return along <= 0 ? -1
            : forward ? along + TheArc.across
            : along - TheArc.across;
    }

    /// <summary>Which way she goes: FilmWay, else the wanted way, else the coin. A coin's
    /// forward turns back when the forward top does not aim and the back one fits. A way that
    /// does not fit between the walls turns, and when neither fits she takes the roomier
    /// side.</summary>
    private static float Way(Kit k, float across, bool forwardAims, out string why,
        string want = "Coin", bool cut = false)
    {
        // Fits tests the landing from her current x, unclamped, against the walls less WallMargin.
        float x = k.Self.transform.position.x;
        float toward = k.HeroPos.x >= x ? 1 : -1;
        bool Fits(bool forward) {
            float land = x + (forward ? toward : -toward) * across;
            return land >= k.Left + Somersault.WallMargin && land <= k.Right - Somersault.WallMargin;
        }
        var mode = filmWay?.Value ?? "Coin";
        var coin = mode == "Coin" && want != "Forward" && want != "Back";
        // FilmWay Forward or Back overrides everything; under Coin a wanted Forward or Back is
        // used, and any other wish is a 50/50 draw.
        var forward = mode == "Forward" || (mode != "Back" && (want == "Forward" || (want != "Back" && Random.value < 0.5f)));
        why = mode != "Coin" ? "FilmWay " + mode : coin ? "the coin" : "the pick rules";
        // cut: she never turns, a wall in the way is only noted
        if (cut) { if (!Fits(forward)) why += ", cut short at the wall"; return forward ? across : -across; }
        // Only a coin's forward is turned for aim, and only when the back landing fits.
        if (forward && coin && !forwardAims && Fits(false))
        { forward = false; why += ", turned back: neither her throw nor her shot aims from the forward top"; }
        if (!Fits(forward))
        {
            var other = !forward;
            if (Fits(other)) { forward = other; why += ", turned by the wall"; }
            else
            {
                // Room is measured to the wall on each side of her, relative to Hornet; a tie goes
                // forward.
                var roomForward = toward > 0 ? k.Right - x : x - k.Left;
                var roomBack = toward > 0 ? x - k.Left : k.Right - x;
                forward = roomForward >= roomBack;
                why += ", neither side fits: the roomier";
            }
        }
        return forward ? across : -across;
    }

    protected override string Source(Kit k)
    {
        // A hand-over from TPOut comes first, and its hop's across and up replace the default air
        // hop.
        if (TPOut.TakeIn(Label, "air") is { } Hop)
            return ThrowFromHop(TPOut.AirIn(Hop.X, Hop.Up));
        if (hopIn?.Value == true) return ThrowFromHop();
        // the way goes by which top aims at Hornet's feet: a brained way is kept while its top
        // still aims, else the tops that aim, else the nearer miss
        var arc = TheArc;
        var me = (Vector2)k.Self.transform.position;
        var hero = (Vector2)k.HeroPos;
        (float toward, Vector2 feet) at = (hero.x >= me.x ? 1 : -1, new(hero.x, k.Floor + 0.3f));
        // how far the aim from a top to his feet falls outside the throw's angles: 0 when it aims
        float AimMiss(Vector2 top, out float wants)
        {
            // When the top is within 0.05 across of his feet, the side toward Hornet from her is
            // used.
            var toward = Mathf.Abs(at.feet.x - top.x) > 0.05f ? Mathf.Sign(at.feet.x - top.x) : at.toward;
            NeedleThrow.AirAim(top, at.feet, toward, out wants);
            // A miss below the shallowest angle counts as the shortfall and one above the steepest
            // as the overshoot, so the two tops can be ranked.
            return (wants < NeedleThrow.AimShallowest) ? NeedleThrow.AimShallowest - wants
                : (wants > NeedleThrow.AimSteepest) ? wants - NeedleThrow.AimSteepest : 0;
        }
        var toFront = AimMiss(new(TopX(k, me.x, true), me.y + arc.up), out _);
        var toBack = AimMiss(new(TopX(k, me.x, false), me.y + arc.up), out _);
        // When set, the brain's judgment replaces the angle check, but the ranking of misses still
        // uses toFront and toBack.
        bool frontAims = BrainAims?.Invoke(k, me.x, true) ?? toFront <= 0;
        bool backAims = BrainAims?.Invoke(k, me.x, false) ?? toBack <= 0;
        var want = BrainWay;
        BrainWay = null;
        string way;
        if (want != null && (want == "Forward" ? frontAims : backAims)) way = want;
        else if (frontAims && backAims) way = "Coin";
        else if (frontAims) way = "Forward";
        else if (backAims) way = "Back";
        else way = toFront <= toBack ? "Forward" : "Back";
        // With cut she never turns at a wall, so the side chosen above is kept even when its
        // landing would be clamped.
        var across2 = Way(k, arc.across, true, out _, want: way, cut: true);
        // After a crouched landing she uses the quick stand.
        var crouched = Tele.LandedCrouched;
        return TakeOff(across2, arc.up, arc.air, crouched) + NeedleThrow.FromPeak();
    }

    /// <summary>Her take-off alone, faced at the top, for the volley, which brings its own
    /// throw. The way is picked as in <see cref="Way"/>, turning at the walls.</summary>
    internal static string TakeOffForVolley(Kit k, string way = "Coin")
    {
        var arc = TheArc;
        // Without cut, a side that does not fit turns at the wall. forwardAims is passed as true,
        // so a coin's forward is never turned back for aim.
        var across = Way(k, arc.across, true, out _, way);
        var crouched = Tele.LandedCrouched;
        return TakeOff(across, arc.up, arc.air, crouched, true);
    }
}
