/*
 * Objects the boss wants from other rooms of the game: an effect of another boss, a slash's range,
 * anything that lives in a scene and not in a bundle. WantObject names the object by its path in
 * its scene ("root/child/...") and the rooms it is found in. Whenever one of those rooms loads,
 * the object is copied onto the shelf: an inactive holder kept through scene loads, as Borrow keeps
 * its objects. Get gives the shelved object (inactive, to read from), Copy a live copy of it; both
 * give null, with one warning per path, while it is not shelved, and callers do without it.
 * Init binds the PreloadRooms setting: on, the rooms still wanted are loaded once at start-up, out
 * of sight, and let go once their objects are taken; off, objects are taken only as Hornet passes
 * through their rooms. Init also patches the machines of a room loaded that way so none starts.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BossKit.World;

[HarmonyPatch]
static class Shelf
{
    /// <summary>Path to the rooms the object is found in, in asking order.</summary>
    static readonly Dictionary<string, string[]> wanted = new();
    /// <summary>Path to its shelved copy.</summary>
    static readonly Dictionary<string, GameObject> kept = new();
    static readonly HashSet<string> warned = new();
    /// <summary>The rooms loaded by the shelf itself, while they are loaded.</summary>
    static readonly HashSet<string> preloading = new();
    static ConfigEntry<bool> preload;
    static GameObject holder;
    static bool hooked;

    /// <summary>How long a preloaded room is waited for before it is given up, in real seconds.</summary>
    const float RoomWait = 10f;

    /// <summary>
    /// Binds PreloadRooms in <paramref name="section"/>, hooks the scene loads, patches through
    /// <paramref name="harmony"/>, and preloads the rooms still wanted when the setting is on.
    /// </summary>
    public static void Init(Harmony harmony, ConfigFile config, string section)
    {
        if (config != null)
            preload = config.Bind(section, "PreloadRooms", true,
                "Her moves borrow a few objects from other rooms of the game (another boss's effects, a slash's range). On: those rooms are loaded once at start-up, out of sight, and let go once the objects are taken. Off: they are taken only as Hornet passes through those rooms; until then the moves do without them.");
        if (!hooked)
        {
            hooked = true;
            Kit.OnSceneLoaded(Loaded);
        }
        harmony?.PatchAll(typeof(Shelf));
        if (preload != null && preload.Value) Runner.Run(Preload());
    }

    /// <summary>Wants the object at <paramref name="path"/>, found in any of <paramref name="rooms"/>; a repeated want adds its rooms.</summary>
    public static void WantObject(string path, params string[] rooms)
    {
        if (string.IsNullOrEmpty(path) || rooms == null) return;
        var known = wanted.TryGetValue(path, out var had) ? had : new string[0];
        wanted[path] = known.Concat(rooms.Where(r => !string.IsNullOrEmpty(r))).Distinct().ToArray();
        Kit.Note($"shelf: {path} wanted from {string.Join(", ", wanted[path])}");
        // A room already loaded gives it at once.
        for (var i = 0; i < SceneManager.sceneCount; i++)
        {
            var scene = SceneManager.GetSceneAt(i);
            if (scene.isLoaded && wanted[path].Contains(scene.name)) Take(scene);
        }
    }

    /// <summary>The shelved object (inactive: read from it, or Copy it); null with a warning until it is shelved.</summary>
    public static GameObject Get(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        if (kept.TryGetValue(path, out var have) && have != null) return have;
        if (warned.Add(path))
            Kit.Log.LogWarning(wanted.TryGetValue(path, out var rooms)
                ? $"shelf: {path} is not taken yet from {string.Join(", ", rooms)}; left out"
                : $"shelf: {path} was never wanted; left out");
        return null;
    }

    /// <summary>A live copy of the shelved object named <paramref name="newName"/>, at the scene's root; null while it is not shelved.</summary>
    public static GameObject Copy(string path, string newName)
    {
        var shelved = Get(path);
        if (shelved == null) return null;
        var copy = Object.Instantiate(shelved);
        copy.name = string.IsNullOrEmpty(newName) ? shelved.name : newName;
        return copy;
    }

    static void Loaded(Scene scene, LoadSceneMode mode)
    {
        // A room the shelf loaded is kept out of sight before anything of it starts.
        if (preloading.Contains(scene.name))
            foreach (var root in scene.GetRootGameObjects()) root.SetActive(false);
        Take(scene);
    }

    /// <summary>Shelves every wanted object found in <paramref name="scene"/> that is not shelved yet.</summary>
    static void Take(Scene scene)
    {
        foreach (var (path, rooms) in wanted.ToArray())
        {
            if (!rooms.Contains(scene.name) || (kept.TryGetValue(path, out var have) && have != null)) continue;
            var found = Find(scene, path);
            if (found == null)
            {
                if (warned.Add(path + " in " + scene.name)) Kit.Log.LogWarning($"shelf: no {path} in {scene.name}");
                continue;
            }
            kept[path] = Keep(found);
            warned.Remove(path);
            Kit.Note($"shelf: {path} taken from {scene.name}");
        }
    }

    /// <summary>An inactive copy under the holder that outlives every scene.</summary>
    static GameObject Keep(GameObject found)
    {
        if (holder == null)
        {
            holder = new GameObject(Kit.Name + " shelf");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
        }
        var copy = Object.Instantiate(found, holder.transform);
        copy.name = found.name;
        return copy;
    }

    /// <summary>Loads, one at a time, each room that still has a wanted object not shelved, takes them, and lets it go.</summary>
    static IEnumerator Preload()
    {
        // A frame first, so the plug-in's other parts have wanted what they want.
        yield return null;
        var rooms = wanted.Where(w => !kept.TryGetValue(w.Key, out var have) || have == null)
            .Select(w => w.Value.FirstOrDefault()).Where(r => r != null).Distinct().ToArray();
        foreach (var room in rooms)
        {
            if (SceneManager.GetSceneByName(room).isLoaded) continue;
            preloading.Add(room);
            Kit.Note($"shelf: loading {room} out of sight");
            SceneManager.LoadScene(room, LoadSceneMode.Additive);
            var until = Time.realtimeSinceStartup + RoomWait;
            while (!SceneManager.GetSceneByName(room).isLoaded && Time.realtimeSinceStartup < until) yield return null;
            var scene = SceneManager.GetSceneByName(room);
            if (!scene.isLoaded)
            {
                preloading.Remove(room);
                Kit.Log.LogWarning($"shelf: {room} did not load in {RoomWait:0} s; its objects wait for Hornet to pass through it");
                continue;
            }
            // Its objects were taken as it loaded (Loaded); it goes at once.
            SceneManager.UnloadScene(scene);
            preloading.Remove(room);
        }
    }

    /// <summary>No machine in a room the shelf loaded starts.</summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayMakerFSM), "Start")]
    static bool Starting(PlayMakerFSM __instance) =>
        __instance == null || preloading.Count == 0 || !preloading.Contains(__instance.gameObject.scene.name);

    /// <summary>
    /// The object at "root/child/...": roots of that name are tried in turn, the rest of the path
    /// found under each. Null when nothing matches.
    /// </summary>
    static GameObject Find(Scene s, string path)
    {
        var slash = path.IndexOf('/');
        var rootName = slash < 0 ? path : path.Substring(0, slash);
        foreach (var root in s.GetRootGameObjects())
        {
            if (root.name != rootName) continue;
            if (slash < 0) return root;
            var found = root.transform.Find(path.Substring(slash + 1));
            if (found != null) return found.gameObject;
        }
        return null;
    }
}
