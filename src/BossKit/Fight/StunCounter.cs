/*
 * Counts the hits an object takes and staggers it at a limit: Track names the object, the limit
 * and whether stuns are on (both read at each hit), and the machine and event to send. When the
 * count reaches the limit the event goes to that machine and the count starts again. AnyHitStuns,
 * while it returns true, makes every hit a stun. A killing hit stuns nothing. Patched by PatchAll(typeof(StunCounter)).
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BossKit.Fight;

[HarmonyPatch]
static class StunCounter
{
    sealed class Tracked
    {
        public Func<int> HitMax;
        public Func<bool> On;
        public string Fsm;
        public string Event;
        public int Count;
    }

    static readonly Dictionary<string, Tracked> tracked = new();

    /// <summary>Every hit stuns while this returns true; off until the plug-in sets it.</summary>
    public static Func<bool> AnyHitStuns = () => false;

    public static void Track(string objectName, Func<int> hitMax, Func<bool> on, string fsmName, string evt) =>
        tracked[objectName] = new Tracked { HitMax = hitMax, On = on, Fsm = fsmName, Event = evt };

    [HarmonyPostfix]
    [HarmonyPatch(typeof(HealthManager), "Hit")]
    static void Struck(HealthManager __instance, HitInstance __0)
    {
        // A hit that left it without health is its death, not a stagger.
        if (__instance == null || !Kit.Enabled() || __0.DamageDealt <= 0 || __instance.hp <= 0) return;
        if (!tracked.TryGetValue(__instance.gameObject.name, out var t)) return;
        if (t.On != null && !t.On())
        {
            t.Count = 0;
            return;
        }
        t.Count++;
        if (!AnyHitStuns() && t.Count < (t.HitMax?.Invoke() ?? int.MaxValue)) return;
        t.Count = 0;
        foreach (var fsm in __instance.GetComponents<PlayMakerFSM>())
            if (fsm.FsmName == t.Fsm) fsm.SendEvent(t.Event);
        Kit.Note($"stun: {__instance.gameObject.name} sent {t.Event} to {t.Fsm}");
    }
}
