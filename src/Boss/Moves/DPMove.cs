/*
 * Her DP: the rising uppercut from the floor, its crest and what follows it. Script is the move
 * whole; its crest beat raises the dp.crest seam, which SequenceLab's DPPeak link answers through
 * Peak. Peak chains the charge slash on its roll, else asks TopRoute (her brain's route, when one
 * is wired) and otherwise throws with Hornet inside the throw's angles or flips a coin between her
 * air shot and her air throw.
 */
using System;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// The DP: her crouch, the spinning uppercut up off the floor with its wound, and its crest,
/// from which she chains, shoots or throws.
/// </summary>
internal sealed class DPMove : ScriptMove
{
    public override string Label => "DP";
    public override string Event => "DP";
    public override string Kind => "her DP: the uppercut off the floor, then the charge slash, her air shot or her air throw from its top";

    /// <summary>Her drawing held at the crest, braked upward, as the crest's branches open.</summary>
    private const string Top = "attack_uppercut0008!keep+grav=0+brake=1,0.75:6 ";

    /// <summary>
    /// Her brain's route at the crest: given whether the throw aims and the angle it wants, null
    /// for none, "out" to teleport, "shot" or "throw" to stay. Null until her brain wires it.
    /// </summary>
    internal static Func<Kit, bool, float, Flow.Now, string> TopRoute;

    /// <summary>
    /// The DP whole: the crouch, the push up with the spin's wound, the crest (seam dp.crest), and
    /// her fall when nothing follows.
    /// </summary>
    internal static string Script =>
        "attack_uppercut0000+face+grav=1+sfx=lace_back_or_forward_step_1,1.1,0.6:5 attack_uppercut0001!keep:4 attack_uppercut0002!keep:3 " +
        "attack_uppercut0003!keep+push=6,30,1+topbrake=0.78+dust=0,big+wound=DPCut+sfx=mantis_lord_misc_jump_2,1,0.6:2 " +
        "attack_uppercut0004!keep+sfx=lace_sword_02,0.9:3 attack_uppercut0005!keep:3 attack_uppercut0006!keep:3 attack_uppercut0007!keep:3 " +
        "attack_uppercut0008!keep+grav=0+brake=1,0.75+seam=dp.crest:6 fall=regular";

    protected override string Source(Kit k) => Script;

    /// <summary>
    /// What follows the crest: the chained charge slash on its roll, else her brain's route, else
    /// her air throw with Hornet inside its angles, else a coin between her air shot and her air
    /// throw. Null after her hit landed, so the DP falls as written.
    /// </summary>
    internal static string Peak(Kit k, Flow.Now now)
    {
        if (now.Hurt) return null;
        if (ChargeSlash.Chain(k, "dp.crest"))
            return "attack_uppercut0008!keep+grav=0+brake=1,0.75+" + ChainedCharge + ":6 " + ChargeHang + ChargeStrikes(ChainedRecipe);
        // The throw aims at Hornet's feet from her crest, on his side of her.
        Vector2 top = k.Self.transform.position;
        float side = Mathf.Abs(k.HeroPos.x - top.x) > 0.05f ? Mathf.Sign(k.HeroPos.x - top.x) : k.Facing;
        NeedleThrow.AirAim(top, new Vector2(k.HeroPos.x, k.Floor + 0.3f), side, out float wants);
        bool inAngles = wants >= NeedleThrow.AimShallowest && wants <= NeedleThrow.AimSteepest;
        string route = TopRoute?.Invoke(k, inAngles, wants, now);
        if (route == "out") return TPOut.Script("dp.crest");
        bool shot = route == "shot" || (route == null && !inAngles && UnityEngine.Random.value < 0.5f);
        return shot ? Top + Flow.Entries["shoot.air"] : Top + NeedleThrow.FromPeak();
    }
}
