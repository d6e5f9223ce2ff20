/*
 * Binds a configurable share and, through a Harmony postfix on HealthManager.ApplyDamageScaling,
 * scales hits from red or blue tools on the object named "Vespa" by it. Bind must run before the
 * first hit, since Halve reads Share.Value.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
namespace Vespa.Boss
{
    /// <summary>
    /// The share of a red or blue tool's hit the boss takes, half by default.
    /// </summary>
    internal static class ToolHalf
    {
        public static ConfigEntry<float> Share;

        public static void Bind(ConfigFile c)
        {
            // Values are kept between 0.1 and 1, with 0.5 as the default.
            Share = c.Bind("3. Boss", "ToolDamageShare", 0.5f,
                new ConfigDescription("The share of a red or blue tool's hit she takes. Silk skills, yellow tools and the needle: whole. 1: tools whole.",
                    new AcceptableValueRange<float>(0.1f, 1f)));
        }

        public static void Init(Harmony h)
        {
            h.PatchAll(typeof(Patches));
        }

        [HarmonyPatch]
        static class Patches
        {
            // The scaled hit is taken down after the game has scaled it.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(HealthManager), "ApplyDamageScaling")]
            static void Halve(HealthManager __instance, ref HitInstance __result)
            {
                ToolItem t = __result.RepresentingTool;
                // Red and blue only.
                if (t == null || (t.Type != ToolItemType.Red && t.Type != ToolItemType.Blue)) return;
                // Only the health manager on an object named exactly "Vespa" is scaled.
                if (__instance == null || __instance.gameObject.name != "Vespa") return;
                int d = __result.DamageDealt;
                if (d <= 0) return;
                // Never below 1.
                __result.DamageDealt = Mathf.Max(1, Mathf.RoundToInt(d * Share.Value));
            }
        }
    }
}
