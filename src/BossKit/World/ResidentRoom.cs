/*
 * A boss fight staged in a room of the game that already has a resident: the scene is the game's,
 * the fight is the plug-in's. The plug-in describes the room (its scene, the path of the resident
 * it moves into, the camera lock it keeps, the floor and the inner walls, where the boss stands) and
 * hands callbacks that decide and follow the fight: Live says whether this load is hers, Beaten
 * and Rematch whether a beaten boss comes back, Spawn makes the boss, Music starts her theme,
 * Staged dresses the room, Started and Ended follow the fight. Add registers a room; Init hooks
 * the scene loads and patches Hornet's death. When a room's scene loads and it is hers, an Arena is
 * built in the scene, Staged dresses it and Spawn puts the boss in it, waiting; the arena's
 * StartNow then starts the fight after the room's StartPause: the music, BATTLE START to the boss's
 * machines and Started. Won ends it: the camera lock back on and Ended. With SilenceOnDeath the
 * boss's death stops the room's music and atmos; Hornet's death ends the fight with no Ended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BossKit.World;

sealed class ResidentRoom
{
    /// <summary>The rooms added, each staged when its scene loads.</summary>
    static readonly List<ResidentRoom> rooms = new();
    static bool hooked;

    /// <summary>The scene the room is in.</summary>
    readonly string scene;

    public ResidentRoom(string sceneName)
    {
        scene = sceneName;
    }

    /// <summary>The path of the scene's resident ("root/child/..."): the room is staged only where it is found.</summary>
    public string ResidentPath { get; init; }
    /// <summary>The path of the scene's camera lock over the room: turned back on when the fight is won.</summary>
    public string CameraLock { get; init; }
    public float InnerLeft { get; init; }
    public float InnerRight { get; init; }
    public float Floor { get; init; }
    /// <summary>Where the boss stands: a share of the way across from the side Hornet comes in by. Read at each staging.</summary>
    public Func<float> PlaceAt { get; init; }
    /// <summary>Whether Hornet comes in by the right. Read at each staging.</summary>
    public Func<bool> EntersFromRight { get; init; }
    /// <summary>Whether this load of the scene is the fight's; read as it loads. Without it, every load is.</summary>
    public Func<bool> Live { get; init; }
    /// <summary>Whether the boss has been beaten on this save.</summary>
    public Func<bool> Beaten { get; init; }
    /// <summary>Whether a beaten boss comes back.</summary>
    public Func<bool> Rematch { get; init; }
    /// <summary>Whether the boss's death stops the room's music and atmos.</summary>
    public bool SilenceOnDeath { get; init; } = true;
    /// <summary>Makes the boss in the arena (under its Wave); it waits there until the fight starts.</summary>
    public Func<Arena, GameObject> Spawn { get; init; }
    /// <summary>Starts the fight's music as the fight starts.</summary>
    public Action Music { get; init; }
    /// <summary>Dresses the room once its arena is built, before the boss is spawned.</summary>
    public Action<Arena> Staged { get; init; }
    public Action<Arena> Started { get; init; }
    /// <summary>Runs once the fight is won.</summary>
    public Action<Arena> Ended { get; init; }

    /// <summary>Seconds from StartNow to the fight's start; Staged may set it for the visit.</summary>
    public float StartPause { get; set; }

    /// <summary>The arena of the visit; null before a staging and once its scene has gone.</summary>
    Arena arena;
    GameObject boss;
    /// <summary>The camera lock found at the staging, before Staged could move it.</summary>
    GameObject cameraLock;
    /// <summary>Set while the fight's start waits out StartPause.</summary>
    bool starting;
    /// <summary>Set once the fight is over, won or lost: nothing more starts or ends it.</summary>
    bool over;

    /// <summary>Registers <paramref name="room"/>; it is staged from Init on.</summary>
    public static void Add(ResidentRoom room)
    {
        if (room == null || rooms.Contains(room)) return;
        rooms.Add(room);
        Kit.Note($"room: {room.scene} added");
    }

    /// <summary>Hooks the scene loads (once) and patches Hornet's death through <paramref name="harmony"/>.</summary>
    public static void Init(Harmony harmony)
    {
        if (!hooked)
        {
            hooked = true;
            Kit.OnSceneLoaded(Loaded);
        }
        harmony?.PatchAll(typeof(Deaths));
    }

    static void Loaded(Scene loaded, LoadSceneMode mode)
    {
        foreach (var room in rooms.ToArray())
        {
            if (room.scene != loaded.name) continue;
            try { room.Stage(loaded); }
            catch (Exception e) { Kit.Log.LogError($"room {room.scene}: staging failed: {e}"); }
        }
    }

    /// <summary>Builds the visit's arena, dresses it and spawns the boss, when the load is hers.</summary>
    void Stage(Scene loaded)
    {
        arena = null;
        boss = null;
        cameraLock = null;
        starting = false;
        over = false;
        if (!Kit.Enabled()) return;
        if (Live != null && !Live())
        {
            Kit.Note($"room {scene}: not hers this time; the scene stays as it is");
            return;
        }
        if (Beaten != null && Beaten() && !(Rematch?.Invoke() ?? false))
        {
            Kit.Log.LogInfo($"room {scene}: beaten, and no rematch: the room stays as it is");
            return;
        }
        if (!string.IsNullOrEmpty(ResidentPath) && Find(loaded, ResidentPath) == null)
        {
            Kit.Log.LogWarning($"room {scene}: no {ResidentPath} in the scene; the room is not staged");
            return;
        }
        if (!string.IsNullOrEmpty(CameraLock))
        {
            cameraLock = Find(loaded, CameraLock);
            if (cameraLock == null) Kit.Log.LogWarning($"room {scene}: no camera lock {CameraLock}");
        }

        var go = new GameObject(Kit.Name + " Arena");
        SceneManager.MoveGameObjectToScene(go, loaded);
        var wave = new GameObject(Kit.Name + " Wave");
        wave.transform.SetParent(go.transform, false);
        var a = go.AddComponent<Arena>();
        a.Floor = Floor;
        a.InnerLeft = InnerLeft;
        a.InnerRight = InnerRight;
        a.PlaceX = PlaceX();
        a.Wave = wave.transform;
        a.StartNow = why => StartNow(a, why);
        arena = a;

        Staged?.Invoke(a);
        Kit.Log.LogInfo($"room {scene}: staged, walls {InnerLeft:0.##} to {InnerRight:0.##}, floor {Floor:0.##}, the boss at x {a.PlaceX:0.##}");

        if (Spawn == null) return;
        try { boss = Spawn(a); }
        catch (Exception e)
        {
            Kit.Log.LogError($"room {scene}: the boss was not spawned; the room stays empty: {e}");
            return;
        }
        if (boss == null) return;
        var health = boss.GetComponent<HealthManager>();
        if (health != null) health.OnDeath += () => Died(a);
    }

    /// <summary>PlaceAt's share of the way across, from the side Hornet comes in by; the middle without PlaceAt.</summary>
    float PlaceX()
    {
        var share = PlaceAt?.Invoke() ?? 0.5f;
        var across = (InnerRight - InnerLeft) * share;
        return (EntersFromRight?.Invoke() ?? false) ? InnerRight - across : InnerLeft + across;
    }

    /// <summary>The arena's StartNow: the fight starts after StartPause, once.</summary>
    void StartNow(Arena a, string why)
    {
        if (a == null || a != arena || a.Started || starting || over) return;
        starting = true;
        Kit.Note($"room {scene}: the fight starts in {StartPause:0.##} s ({why})");
        Runner.Run(StartAfterPause(a, why));
    }

    IEnumerator StartAfterPause(Arena a, string why)
    {
        if (StartPause > 0f) yield return new WaitForSeconds(StartPause);
        starting = false;
        // The visit may have ended during the pause: another scene, or Hornet's death.
        if (a == null || a != arena || a.Started || over) yield break;
        a.Started = true;
        Kit.Log.LogInfo($"room {scene}: the fight starts ({why})");
        try { Music?.Invoke(); }
        catch (Exception e) { Kit.Log.LogError($"room {scene}: the music failed to start: {e}"); }
        // The game's boss machines wait for BATTLE START; others ignore it.
        if (boss != null)
            foreach (var fsm in boss.GetComponents<PlayMakerFSM>())
                fsm.SendEvent("BATTLE START");
        Started?.Invoke(a);
    }

    /// <summary>The fight is won: the camera lock back on, then Ended, once.</summary>
    public void Won()
    {
        if (arena == null || over) return;
        over = true;
        if (cameraLock != null) cameraLock.SetActive(true);
        Kit.Log.LogInfo($"room {scene}: the fight is won");
        Ended?.Invoke(arena);
    }

    /// <summary>The boss's death: the room falls silent when SilenceOnDeath is set.</summary>
    void Died(Arena a)
    {
        if (a == null || a != arena || !SilenceOnDeath) return;
        var audio = GameManager.instance != null ? GameManager.instance.AudioManager : null;
        if (audio == null) return;
        audio.StopAndClearMusic();
        audio.StopAndClearAtmos();
        Kit.Log.LogInfo($"room {scene}: the boss is dead; the room falls silent");
    }

    /// <summary>
    /// The object at "root/child/...": roots of that name are tried in turn, the rest of the path
    /// found under each. Null when nothing matches.
    /// </summary>
    static GameObject Find(Scene s, string path)
    {
        if (!s.IsValid() || string.IsNullOrEmpty(path)) return null;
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

    /// <summary>Hornet's death in a room's fight ends it: no start after it, and no Ended.</summary>
    [HarmonyPatch]
    static class Deaths
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(HeroController), nameof(HeroController.Die))]
        static void Died()
        {
            foreach (var room in rooms)
            {
                if (room.arena == null || room.over) continue;
                if (!room.arena.Started && !room.starting) continue;
                room.over = true;
                Kit.Log.LogInfo($"room {room.scene}: Hornet died; the fight is over");
            }
        }
    }
}
