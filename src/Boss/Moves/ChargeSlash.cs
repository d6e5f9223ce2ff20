/*
 * Decides whether she chains into her charged slash and builds its script with a lead-in chosen by
 * distance. Chain keeps a static streak shared by every instance, and ResetChain clears it. Way
 * prefixes the leap and the strikes with a hop in or an evade, or gives nothing. Source returns
 * the ChargeLeap preset from SequenceLab.
 */
using BossKit.Core;
using HutongGames.PlayMaker;
using UnityEngine;

namespace Vespa.Boss.Moves;

// Her charged slash: a step or hop in, the leap, then the charged strikes.
internal sealed class ChargeSlash : ScriptMove
{
    public override string Label => "Charge Slash";
    public override string Event => "CHARGE SLASH";
    public override string Kind => "her charged slash: charged on the floor, a leap up and forward, two strikes";
    public override float StageAt => 11f;

    /// <summary>
    /// These are static, so one streak covers every instance until ResetChain.
    /// </summary>
    static bool chainedLast;
    static int notChained;
    internal static void ResetChain() { chainedLast = false; notChained = 0; }
    // 3 with the knob off, else 4.
    static int SureAfter =>
        BrainList.N6ChargeSure6 is { Value: false } ? 3 : 4;
    // Whether she chains into this move: never twice in a row, sure after enough misses, else 1 in 5.
    internal static bool Chain(Kit k, string at, string film = null)
    {
        // With film set the chain is forced, yet it still counts as taken, so the next call
        // without film refuses. With SureAfter 4, four misses in a row make the fifth call a sure
        // take.
        bool took;
        if (film != null)
            took = true;
        else if (chainedLast) took = false;
        else if (notChained >= SureAfter)
            took = true;
        else took = UnityEngine.Random.value < 0.2f;
        chainedLast = took;
        notChained = took ? 0 : notChained + 1;
        return took;
    }
    /// <summary>
    /// Past 10 u she hops in; under 3 u with room she evades; in between, or with no room, Way
    /// returns null.
    /// </summary>
    const float StepInPast = 10f;
    const float EvadeUnder = 3f;
    internal static string Way(Kit k)
    {
        float dist = Mathf.Abs(k.DX);
        string lead;
        if (dist > StepInPast)
            lead = StepForward.HopWindUp(StepForward.Guard);
        else if (dist < EvadeUnder && Evade.RoomFor(k))
            lead = Evade.HopWindUp;
        else
            return null;
        // The chosen lead-in comes before the shared leap frames, and the strikes are built from
        // ChainedRecipe.
        return lead +
            "jump0000!keep+dust=0,big+push=11,23,1+grav=1+topbrake=0.78+sfx=mantis_lord_misc_jump_2+voice=charge.leap:5" +
            " jump0001!keep:5 jump0002!keep:5 " +
            SequenceLab.ChargeStrikes(ChainedRecipe);
    }

    protected override void BindMore(BepInEx.Configuration.ConfigFile c)
    {
        base.BindMore(c);
        // These three settings bind into this move's own config section.
        ChargeStroke.Bind(c, Section);
        ChargeArc.Bind(c, Section);
        ChargeBlade.Bind(c, Section);
    }

    /// <summary>
    /// This ignores k and Way, and always gives the ChargeLeap preset.
    /// </summary>
    protected override string Source(Kit k) => SequenceLab.Presets["ChargeLeap"];
}
