/*
 * Objects the boss borrows from the game: a sound, a sprite, a prefab or a machine's template that
 * lives in another scene or bundle. Ask names it ahead of time with the bundle it comes from (and
 * the bundles it needs); once the game has it loaded, Get finds it by name and keeps it. A
 * GameObject is kept as an inactive copy that survives scene loads, so it outlives its scene. Get
 * returns null, with one warning per name, while it is not there, and callers fall back.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BossKit.World;

static class Borrow
{
    /// <summary>Name to the bundle it was asked from, and its needs.</summary>
    static readonly Dictionary<string, (string bundle, string[] needs)> asked = new();
    static readonly Dictionary<string, Object> kept = new();
    static readonly HashSet<string> warned = new();
    static GameObject shelf;

    /// <summary>Names an object to be borrowed from <paramref name="bundle"/>; a repeated ask keeps the first.</summary>
    public static void Ask<T>(string name, string bundle, params string[] needs) where T : Object
    {
        if (string.IsNullOrEmpty(name) || asked.ContainsKey(name)) return;
        asked[name] = (bundle, needs ?? new string[0]);
        Kit.Note($"borrow: {name} ({typeof(T).Name}) asked from {bundle}");
    }

    /// <summary>The borrowed object, once the game has loaded it; null with a warning until then.</summary>
    public static T Get<T>(string name) where T : Object
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (kept.TryGetValue(name, out var have) && have != null && (have is T || have is GameObject))
            return Of<T>(have);
        var found = Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o != null && o.name == name);
        if (found == null)
        {
            if (warned.Add(name))
                Kit.Log.LogWarning(asked.TryGetValue(name, out var a)
                    ? $"borrow: {name} is not loaded from {a.bundle}; left out"
                    : $"borrow: {name} was never asked for; left out");
            return null;
        }
        kept[name] = Keep(found);
        return Of<T>(kept[name]);
    }

    static T Of<T>(Object o) where T : Object =>
        o as T ?? (o is GameObject go && typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent(typeof(T)) as T : null);

    /// <summary>A GameObject is copied under an inactive holder kept through scene loads; other assets are kept as they are.</summary>
    static Object Keep(Object o)
    {
        var go = o as GameObject ?? (o as Component)?.gameObject;
        if (go == null || go.scene.name == "DontDestroyOnLoad") return o;
        if (shelf == null)
        {
            shelf = new GameObject(Kit.Name + " borrowed");
            shelf.SetActive(false);
            Object.DontDestroyOnLoad(shelf);
        }
        var copy = Object.Instantiate(go, shelf.transform);
        copy.name = go.name;
        return o is Component c ? copy.GetComponent(c.GetType()) : copy;
    }
}
