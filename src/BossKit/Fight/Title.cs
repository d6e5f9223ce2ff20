/*
 * The boss's title card, shown by the game's own area title. The card reads its lines by key from
 * the game's Titles sheet: the key's _SUPER line small above, its _MAIN line big, its _SUB line
 * under it. Set gives a boss (by its object's name) a key of the kit's own and the two lines; the
 * patch on the game's language lookup answers that key's lines with them, whatever the language.
 * WantBig asks that the game's title card be found and held from each scene load on, as it sits
 * off until it shows, so ShowBig finds it at once. ShowBig shows the boss's card big: its machine
 * is given the key, not on the right (the small corner card of an area) and not visited (the card
 * in full), and turned on. Patched by PatchAll(typeof(Title)).
 */
using System.Collections.Generic;
using HarmonyLib;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BossKit.Fight;

[HarmonyPatch]
static class Title
{
    /// <summary>The game's sheet of title lines.</summary>
    const string Sheet = "Titles";
    /// <summary>The card's machine: the key of the lines it shows, whether it is the small card on the right, whether its place was visited.</summary>
    const string KeyVariable = "Area Event";
    const string RightVariable = "Display Right";
    const string VisitedVariable = "Visited";

    /// <summary>Key (with its _SUPER, _MAIN, _SUB ending) to its line.</summary>
    static readonly Dictionary<string, string> lines = new();
    /// <summary>Object name to its key.</summary>
    static readonly Dictionary<string, string> keys = new();
    static readonly HashSet<string> warned = new();
    /// <summary>The game's title card, held once found.</summary>
    static GameObject card;
    static bool wanted;

    /// <summary>
    /// The card of the boss named <paramref name="obj"/>: <paramref name="small"/> above,
    /// <paramref name="big"/> as its name. A second Set for the boss replaces the lines.
    /// </summary>
    public static void Set(string obj, string small, string big)
    {
        if (string.IsNullOrEmpty(obj)) return;
        var key = (Kit.Name + "_" + obj).ToUpperInvariant().Replace(' ', '_');
        keys[obj] = key;
        lines[key + "_SUPER"] = small ?? "";
        lines[key + "_MAIN"] = big ?? "";
        lines[key + "_SUB"] = "";
        Kit.Note($"title: {obj} is \"{small}\" over \"{big}\" ({Sheet}/{key})");
    }

    /// <summary>Finds the game's title card and holds it, now and at each scene load from here on.</summary>
    public static void WantBig()
    {
        if (!wanted)
        {
            wanted = true;
            Kit.OnSceneLoaded((_, _) => Card());
        }
        Card();
    }

    /// <summary>Shows the card of the boss named <paramref name="obj"/>, big; a boss with no Set, or no card, shows nothing, with a warning.</summary>
    public static void ShowBig(string obj)
    {
        if (obj == null || !keys.TryGetValue(obj, out var key))
        {
            Warn(obj ?? "", $"title: {obj} has no title (no Set); none shown");
            return;
        }
        var shown = Card();
        var fsm = shown != null ? Machine(shown) : null;
        if (fsm == null)
        {
            Warn(obj, shown == null
                ? $"title: the game's title card is not loaded; {obj}'s title not shown"
                : $"title: the game's title card has no {KeyVariable}; {obj}'s title not shown");
            return;
        }
        fsm.FsmVariables.FindFsmString(KeyVariable).Value = key;
        var right = fsm.FsmVariables.FindFsmBool(RightVariable);
        if (right != null) right.Value = false;
        var visited = fsm.FsmVariables.FindFsmBool(VisitedVariable);
        if (visited != null) visited.Value = false;
        // Turned on afresh, so its machine starts over with the new lines.
        shown.SetActive(false);
        shown.SetActive(true);
        Kit.Log.LogInfo($"title: {obj}'s title shown ({lines[key + "_SUPER"]} / {lines[key + "_MAIN"]})");
    }

    /// <summary>The game's title card, off or on: the one held, else found among the loaded objects.</summary>
    static GameObject Card()
    {
        if (card != null) return card;
        var live = ManagerSingleton<AreaTitle>.UnsafeInstance;
        if (live != null) return card = live.gameObject;
        foreach (var found in Resources.FindObjectsOfTypeAll<AreaTitle>())
        {
            // Prefabs and assets have no scene; the card is the one in a scene.
            if (found == null || !found.gameObject.scene.IsValid()) continue;
            Kit.Note($"title: the game's title card found ({found.gameObject.name})");
            return card = found.gameObject;
        }
        return null;
    }

    /// <summary>The card's machine: the one with the key variable.</summary>
    static PlayMakerFSM Machine(GameObject shown)
    {
        foreach (var fsm in shown.GetComponents<PlayMakerFSM>())
            if (fsm.FsmVariables.FindFsmString(KeyVariable) != null) return fsm;
        return null;
    }

    static void Warn(string obj, string line)
    {
        if (warned.Add(obj + line)) Kit.Log.LogWarning(line);
    }

    /// <summary>A boss's title line, in place of the sheet's, in every language.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Language), nameof(Language.Get), typeof(string), typeof(string))]
    static bool Get(string __0, string __1, ref string __result)
    {
        if (__1 != Sheet || __0 == null || !lines.TryGetValue(__0, out var line)) return true;
        __result = line;
        return false;
    }

    /// <summary>A boss's title lines are there, whatever the sheet holds.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Language), nameof(Language.Has), typeof(string), typeof(string))]
    static void Has(string __0, string __1, ref bool __result)
    {
        if (!__result && __1 == Sheet && __0 != null && lines.ContainsKey(__0)) __result = true;
    }
}
