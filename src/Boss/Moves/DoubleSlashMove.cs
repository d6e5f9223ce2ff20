/*
 * Her double slash: her hop to Hornet's far side and two diagonal cuts down at him. The script is
 * SequenceLab's own; this move plays it and answers its two seams. Recock, at cut 2's wind-up,
 * lights the chained charge on the charge slash's roll and ends the cuts at ds.chargefall;
 * ChargeFall, there, drops her into the chained landing and the charge slash.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// The double slash: her hop past Hornet, cut 1, the re-cock and cut 2, then her air shot, a
/// fall, or the chained charge slash.
/// </summary>
internal sealed class DoubleSlashMove : ScriptMove
{
    public override string Label => "Double Slash";
    public override string Event => "DOUBLE SLASH";
    public override string Kind => "her double slash: the hop past Hornet, two cuts down at him, her air shot or the charge slash";

    private static ConfigEntry<float> landPast, recockReach;
    private static ConfigEntry<bool> floorShot;

    /// <summary>How far past Hornet her hop lands her (u across).</summary>
    public static float LandPast => landPast?.Value ?? 5.35f;
    /// <summary>Whether, near the floor, both cuts missed end in the floor shot (else her air shot).</summary>
    public static bool FloorShot => floorShot?.Value ?? false;
    /// <summary>Hornet within this (u across) of her and cut 1's miss may chain the charge slash.</summary>
    public static float RecockReach => recockReach?.Value ?? 10f;

    protected override void BindMore(ConfigFile c)
    {
        base.BindMore(c);
        landPast = F(c, "LandPast", 5.35f, "How far past Hornet (u across) her hop lands her.");
        floorShot = c.Bind(Section, "FloorShot", false, $"{Label}: both cuts missed near the floor, her floor shot; off: her air shot every time.");
        recockReach = F(c, "RecockReach", 10f, "Cut 1 missed: Hornet within this (u across) of her, the charge slash's roll may light her charge on the re-cock.");
    }

    protected override string Source(Kit k) => DoubleSlashSource;

    /// <summary>
    /// Cut 1 missed, at cut 2's wind-up: with Hornet unhurt and within reach, on the charge
    /// slash's roll, cut 2 with her charge lit, ending at ds.chargefall; else null (cut 2 as
    /// written).
    /// </summary>
    internal static string Recock(Kit k, Flow.Now now)
    {
        if (now.Hurt || Mathf.Abs(k.DX) > RecockReach) return null;
        if (!ChargeSlash.Chain(k, "ds.recock")) return null;
        return "tele_slash0010!keep+onhit=dscc2+catch=Slash2,0.1+windup+" + ChainedCharge + ":3 tele_slash0011!keep:2 tele_slash0012!keep:2 " +
            "tele_slash0012!keep+push=24.9,-21.6,0.55:1 tele_slash0013!keep+wound=BackCut+sfx=lace_sword_02:3 tele_slash0014!keep+wound=BackCut:2 " +
            "tele_slash0015!keep+seam=ds.chargefall:6 " + ChargeFall(k) + " end=dsccdone " +
            "#dscc2 tele_slash0013!keep+push=0,0,0+fxstop=" + ChainedRecipe + ":3 tele_slash0014!keep:2 tele_slash0015!keep:4 tele_slash0016!keep:3 " +
            "tele_slash0008!keep+mask2:5 tele_slash0009!keep+brake=0,1+grav=1+fall=regular:5 #dsccdone";
    }

    /// <summary>Both cuts missed with her charge lit: her regular fall, the chained landing,
    /// the hop aimed at Hornet and the charge slash's strikes.</summary>
    internal static string ChargeFall(Kit k) =>
        RegularFallDown + ChargeLand + ChargeWay + ChargeHang + ChargeStrikes(ChainedRecipe);
}
