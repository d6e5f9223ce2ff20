/*
 * Hands PlayMaker machines to the code that builds on them. On(object, machine, build) asks for
 * every machine of that name on an object of that name: as such a machine starts, before it
 * enters its first state, build gets it. OnHit(object, heard) hears every hit an object of that
 * name takes, after its HealthManager has dealt with it. Both come from Harmony patches in this
 * class, applied by the plug-in with harmony.PatchAll(typeof(Machines)). While Kit.Enabled is
 * off, no machine is handed out and no hit is passed on: the game runs as shipped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BossKit.Core;

[HarmonyPatch]
static class Machines
{
    /// <summary>What to build on each machine, by object name and machine name, in asking order.</summary>
    static readonly List<(string obj, string fsm, Action<PlayMakerFSM> build)> wanted = new();

    /// <summary>One listener per object name: a later OnHit for the same name takes the place of the earlier.</summary>
    static readonly Dictionary<string, Action<HealthManager, HitInstance>> hits = new();

    /// <summary>Machines already handed out, so a machine started twice is built on once.</summary>
    static readonly ConditionalWeakTable<PlayMakerFSM, object> built = new();

    static readonly object Claimed = new();

    /// <summary>The machines handed out, for the hitch log's line on where each stood.</summary>
    static readonly List<WeakReference<PlayMakerFSM>> handed = new();

    /// <summary>
    /// Hands each machine named <paramref name="fsmName"/> on an object named
    /// <paramref name="objectName"/> to <paramref name="build"/> as it starts.
    /// </summary>
    public static void On(string objectName, string fsmName, Action<PlayMakerFSM> build)
    {
        if (objectName == null || fsmName == null || build == null) return;
        wanted.Add((objectName, fsmName, build));
    }

    /// <summary>
    /// Passes every hit an object named <paramref name="objectName"/> takes to
    /// <paramref name="heard"/>, with its HealthManager, once the hit has been dealt with.
    /// </summary>
    public static void OnHit(string objectName, Action<HealthManager, HitInstance> heard)
    {
        if (objectName == null) return;
        if (heard == null) hits.Remove(objectName);
        else hits[objectName] = heard;
    }

    /// <summary>"object/machine: state" for each machine handed out that still lives.</summary>
    internal static List<string> States()
    {
        var states = new List<string>();
        handed.RemoveAll(w => !w.TryGetTarget(out var f) || f == null);
        foreach (var w in handed)
            if (w.TryGetTarget(out var fsm))
                states.Add($"{fsm.gameObject.name}/{fsm.FsmName}: {fsm.ActiveStateName ?? "none"}");
        return states;
    }

    /// <summary>
    /// Before a machine starts: the builds asked for its object and machine names run on it,
    /// once. A build that throws is logged, and the machine starts as it is.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayMakerFSM), "Start")]
    static void Starting(PlayMakerFSM __instance)
    {
        if (__instance == null || wanted.Count == 0 || !Kit.Enabled()) return;
        var objectName = __instance.gameObject.name;
        var fsmName = __instance.FsmName;
        var first = true;
        foreach (var (obj, fsm, build) in wanted.ToArray())
        {
            if (obj != objectName || fsm != fsmName) continue;
            if (first)
            {
                // Claimed before building, so a build that starts the machine itself does not
                // come back here.
                if (built.TryGetValue(__instance, out _)) return;
                built.Add(__instance, Claimed);
                handed.Add(new WeakReference<PlayMakerFSM>(__instance));
                first = false;
            }
            try
            {
                using (Clock.Time($"build {objectName}/{fsmName}")) build(__instance);
                Kit.Note($"machines: built on {objectName}/{fsmName}");
            }
            catch (Exception e)
            {
                Kit.Log.LogError($"machines: building on {objectName}/{fsmName} failed; it runs as it was: {e}");
            }
        }
    }

    /// <summary>After a HealthManager has taken a hit: the listener for its object's name hears it.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(HealthManager), "Hit")]
    static void Struck(HealthManager __instance, HitInstance __0)
    {
        if (__instance == null || hits.Count == 0 || !Kit.Enabled()) return;
        if (!hits.TryGetValue(__instance.gameObject.name, out var heard)) return;
        try { heard(__instance, __0); }
        catch (Exception e) { Kit.Log.LogError($"machines: a hit listener on {__instance.gameObject.name} failed: {e}"); }
    }
}
