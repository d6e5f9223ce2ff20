/*
 * A boss's share of a needle hit by the hero's needle level. NeedleScale reads a curve of
 * comma-separated multipliers, one per needle level in the order 5, 9, 13, 17 and 21 damage, and
 * keeps it for that health manager. From then on a needle hit on it is scaled, before the game's
 * own scaling, by the multiplier of the level its damage stands for (never below 1). An unreadable
 * curve leaves needle hits whole, with a warning. The patch is applied on the first call and taken
 * back with the plug-in's other parts.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using GlobalEnums;
using HarmonyLib;
using UnityEngine;

namespace BossKit.Fight;

[HarmonyPatch]
static class BossBody
{
    static readonly ConditionalWeakTable<HealthManager, float[]> curves = new();
    static Harmony own;

    public static void NeedleScale(HealthManager health, string curve)
    {
        if (health == null) return;
        var parsed = Curve(curve);
        if (parsed == null)
        {
            curves.Remove(health);
            Kit.Log.LogWarning($"needle curve \"{curve}\" unreadable: needle hits on {health.gameObject.name} stay whole");
            return;
        }
        curves.AddOrUpdate(health, parsed);
        if (own != null) return;
        own = new Harmony(Kit.Name + ".needle");
        own.PatchAll(typeof(BossBody));
        Rig.OnTeardown("needle curve", () => { own.UnpatchSelf(); own = null; });
    }

    /// <summary>The multipliers in <paramref name="text"/>, or null when any is not a number above 0.</summary>
    static float[] Curve(string text)
    {
        var parts = (text ?? "").Split(',');
        var m = new float[parts.Length];
        for (int i = 0; i < parts.Length; i++)
            if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out m[i]) || m[i] <= 0f) return null;
        return m;
    }

    /// <summary>The level a needle hit of <paramref name="damage"/> stands for: 5 is the first, each 4 more the next.</summary>
    static int Level(int damage, int levels) => Mathf.Clamp(Mathf.RoundToInt((damage - 5) / 4f), 0, levels - 1);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(HealthManager), "ApplyDamageScaling")]
    static void Scale(HealthManager __instance, ref HitInstance __0)
    {
        if (__instance == null || __0.AttackType != AttackTypes.Nail || __0.DamageDealt <= 0) return;
        if (!curves.TryGetValue(__instance, out var m)) return;
        __0.DamageDealt = Mathf.Max(1, Mathf.RoundToInt(__0.DamageDealt * m[Level(__0.DamageDealt, m.Length)]));
    }
}
