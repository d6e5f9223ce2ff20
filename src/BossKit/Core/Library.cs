/*
 * The game's sprite animation libraries (tk2dSpriteAnimation), by name. Ask says ahead of time
 * that a library will be wanted: each scene load then looks for the asked ones among the loaded
 * objects and holds on to what it finds, so Get answers at once and keeps answering while the
 * library stays loaded. Get finds a library that was not asked for, or is no longer held, by
 * searching then (a name searched for in vain waits a second, or the next scene load, before
 * the next search).
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BossKit.Core;

static class Library
{
    static readonly HashSet<string> asked = new();
    static readonly Dictionary<string, tk2dSpriteAnimation> held = new();
    /// <summary>When each name was last searched for in vain: a miss is searched again after a second, or after a scene load.</summary>
    static readonly Dictionary<string, float> missedAt = new();
    static bool hooked;

    /// <summary>Looks for <paramref name="name"/> now and on every scene load until it is held.</summary>
    public static void Ask(string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        asked.Add(name);
        if (!hooked)
        {
            hooked = true;
            Kit.OnSceneLoaded(Loaded);
        }
        Get(name);
    }

    /// <summary>The loaded library named <paramref name="name"/>, or null.</summary>
    public static tk2dSpriteAnimation Get(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // A library the game has unloaded fails the engine's null test and is searched for again.
        if (held.TryGetValue(name, out var lib) && lib != null) return lib;
        held.Remove(name);
        if (missedAt.TryGetValue(name, out var at) && Time.realtimeSinceStartup - at < 1f) return null;
        foreach (var found in Resources.FindObjectsOfTypeAll<tk2dSpriteAnimation>())
        {
            if (found == null || found.name != name) continue;
            held[name] = found;
            Kit.Note($"library: {name} found");
            missedAt.Remove(name);
            return found;
        }
        missedAt[name] = Time.realtimeSinceStartup;
        return null;
    }

    static void Loaded(Scene scene, LoadSceneMode mode)
    {
        missedAt.Clear();
        foreach (var name in asked)
            if (!held.TryGetValue(name, out var lib) || lib == null)
                Get(name);
    }
}
