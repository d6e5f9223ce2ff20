/*
 * Two calls the plug-in makes on its Harmony instance that Lib.Harmony lacks. PatchAll(Type)
 * applies the patches one class declares (its own [HarmonyPatch] methods), as the plug-in and its
 * parts call it with a class at a time; Lib.Harmony only patches whole assemblies. UnpatchSelf
 * removes every patch made through that instance, and only those. Both sit in HarmonyLib's
 * namespace, where every file that uses Harmony finds them.
 */
using System;

namespace HarmonyLib;

static class PatchByClass
{
    /// <summary>
    /// Patches what <paramref name="type"/> declares, and nothing else of its assembly, through
    /// <paramref name="harmony"/>, so UnpatchSelf on that instance removes it again.
    /// </summary>
    public static void PatchAll(this Harmony harmony, Type type)
    {
        if (harmony == null) throw new ArgumentNullException(nameof(harmony));
        if (type == null) throw new ArgumentNullException(nameof(type));
        harmony.CreateClassProcessor(type).Patch();
    }

    /// <summary>
    /// Removes the patches made through <paramref name="harmony"/> (its Id), leaving other
    /// plug-ins' patches in place.
    /// </summary>
    public static void UnpatchSelf(this Harmony harmony)
    {
        if (harmony == null) throw new ArgumentNullException(nameof(harmony));
        // UnpatchAll with no id would remove every plug-in's patches: the id is always given.
        harmony.UnpatchAll(harmony.Id);
    }
}
