/*
 * Texts of her own in the game's sheets. Set files a line under a sheet and key; the patches on
 * the game's language lookup answer those keys with it, whatever the language, and report them
 * present. Keys the plug-in never set fall through to the game. Patched by
 * PatchAll(typeof(Words)).
 */
using System.Collections.Generic;
using HarmonyLib;
using TeamCherry.Localization;

namespace Vespa.Boss;

/// <summary>
/// Her lines in the game's text sheets: set by sheet and key, served by the language lookup.
/// </summary>
[HarmonyPatch]
internal static class Words
{
    /// <summary>Sheet, then key, to its line.</summary>
    private static readonly Dictionary<string, Dictionary<string, string>> sheets = new();

    /// <summary>
    /// Files <paramref name="text"/> under <paramref name="key"/> in <paramref name="sheet"/>; a
    /// second Set of the same key replaces it.
    /// </summary>
    public static void Set(string sheet, string key, string text)
    {
        if (string.IsNullOrEmpty(sheet) || string.IsNullOrEmpty(key)) return;
        if (!sheets.TryGetValue(sheet, out var lines)) sheets[sheet] = lines = new Dictionary<string, string>();
        lines[key] = text ?? "";
    }

    private static bool Find(string key, string sheet, out string text)
    {
        text = null;
        return key != null && sheet != null && sheets.TryGetValue(sheet, out var lines) && lines.TryGetValue(key, out text);
    }

    /// <summary>Her line in place of the sheet's, in every language.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Language), nameof(Language.Get), typeof(string), typeof(string))]
    private static bool Get(string __0, string __1, ref string __result)
    {
        if (!Find(__0, __1, out var text)) return true;
        __result = text;
        return false;
    }

    /// <summary>Her keys are there, whatever the sheet holds.</summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Language), nameof(Language.Has), typeof(string), typeof(string))]
    private static void Has(string __0, string __1, ref bool __result)
    {
        if (!__result && Find(__0, __1, out _)) __result = true;
    }
}
