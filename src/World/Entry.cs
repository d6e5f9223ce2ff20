/*
 * Takes Hornet into the Memory_Red scene and back out. Enter records her respawn and
 * RebirthAnywhere's last way in, covers the screen in black and starts a dream transition into the
 * memory. The Die prefix points a death inside the memory at that recorded respawn. After a win,
 * Leave fades out, restores the respawn if the memory moved it, and respawns her. Loaded runs on
 * each arrival outside the memory: it puts RebirthAnywhere back, ends the visit and starts a save
 * when a leave lands at the bench. The static fields are the state shared between these steps, and
 * Bind must run for Loaded to see any arrival.
 */
using BossKit.World;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Vespa.World;

// The way into her memory (Memory_Red) and back out to Hornet's respawn
internal static class Entry
{
    /// <summary>
    /// Scene is the test for "inside the memory" in Die, Loaded, RebirthBack and LeaveForBench.
    /// </summary>
    private const string Scene = "Memory_Red";
    private const string Entrance = "door_wakeInRedMemory Hive";

    /// <summary>
    /// Only Enter sets it, and Loaded clears it on the first arrival in any other scene, so Die and
    /// Leave see true only between those two points.
    /// </summary>
    public static bool Hers { get; private set; } // we left for her memory, not yet back

    // Hornet's respawn when she used the item, to put back when this memory is left
    private static (string scene, string marker, int type, GlobalEnums.MapZone zone, GlobalEnums.ExtraRestZones extra)? respawnBefore;
    private const float LeaveFade = .75f; // black before the way out, so she stays in her memory until it is covered
    /// <summary>
    /// LeaveForBench sets it, and Loaded clears it on the next arrival outside the memory whether
    /// or not that arrival is the bench, so each leave tries at most one save.
    /// </summary>
    private static bool leaving;         // the next arrival is a leave: save right there

    // RebirthAnywhere's last way in (scene and gate) as it was before ours, to put back
    private static (string scene, string gate)? rebirthBefore;

    /// <summary>
    /// Without this registration Loaded never runs, and Hers and leaving are never cleared.
    /// </summary>
    public static void Bind()
    {
        BossKit.Kit.OnSceneLoaded(Loaded);
    }

    /// <summary>
    /// The prefix returns void, so HeroController.Die always runs after it, with the non-lethal
    /// respawn already redirected.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class Deaths
    {
        // A death in her memory is not a death in Hornet: Hornet wakes at the respawn that
        // was set when she used the item
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(HeroController), nameof(HeroController.Die))]
        private static void Die(HeroController __instance)
        {
            // Nothing changes unless a visit is on, a respawn was recorded, and the recorded scene
            // is neither empty nor the memory itself, which would wake her in the memory again.
            if (!Hers || respawnBefore is not var (scene, marker, type, _, _) || scene == Scene || string.IsNullOrEmpty(scene)) return;
            if (SceneManager.GetActiveScene().name != Scene) return; // a death outside her memory is left as it is
            // No PlayerData is a save not yet loaded
            if (__instance.playerData == null) return;
            // Only the non-lethal respawn fields are written; the normal respawn fields stay as
            // the memory left them.
            __instance.playerData.nonLethalRespawnScene = scene;
            __instance.playerData.nonLethalRespawnMarker = marker;
            __instance.playerData.nonLethalRespawnType = type;
            VespaPlugin.Log.LogInfo($"entry: Hornet died in her memory: she wakes at {scene} by {marker}, her respawn when she used the item");
        }
    }

    // On each arrival: refresh the memory item and announce it once; back from her memory,
    // put RebirthAnywhere back and save at the bench after a leave
    private static void Loaded(Scene scene, LoadSceneMode mode)
    {
        // A load counts only when it is the scene the GameManager was heading to; any other load
        // is ignored below.
        bool arrived = GameManager.instance != null && GameManager.instance.nextSceneName == scene.name;

        if (arrived)
        {
            MemoryItem.Refresh();
            Runner.Run(MemoryItem.AnnounceOnce());
        }

        // The memory's own arrival stops here, so Hers stays set while she is inside it.
        if (!arrived || scene.name == Scene) return;

        // Hornet is back; if we left for her memory, put RebirthAnywhere's way in back
        if (Hers) RebirthBack();
        Hers = false;

        // A leave ends at the bench: save there once everything is at rest
        if (leaving && scene.name == benchScene)
        {
            Runner.Run(Entry.SaveOnArrival(scene.name));
        }
        leaving = false;
    }

    // The scene Hornet is sent back to on a leave
    private static string benchScene = "";

    // Open while she is not beaten, or for a rematch
    public static bool Open() => !Vespa.Boss.Wiring.Beaten() || Vespa.Boss.Wiring.Rematch;

    /// <summary>
    /// Returns false and changes nothing while a transition is running or the GameManager or hero
    /// is missing. The snapshots must come before BeginSceneTransition, because LeaveForBench later
    /// checks whether the memory moved the respawn.
    /// </summary>
    public static bool Enter(string why)
    {
        GameManager gm = GameManager.instance;
        HeroController hero = HeroController.instance;
        if (gm == null || hero == null || gm.IsInSceneTransition) return false;
        Hers = true;
        // Before the scene is left: the respawn and RebirthAnywhere's way in as they stand
        var d = PlayerData.instance;
        if (d != null) respawnBefore = (d.respawnScene, d.respawnMarkerName, d.respawnType, d.mapZone, d.extraRestZone);
        rebirthBefore = RebirthLast();
        // Black over before anything else
        ScreenFaderUtils.Fade(ScreenFaderUtils.GetColour(), Color.black, 0f);
        hero.ClearEffects();
        Vespa.Boss.Wiring.FadeOutForMemory();
        VespaPlugin.Log.LogInfo($"entry: into her memory from {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name} ({why})");
        gm.BeginSceneTransition(new GameManager.SceneLoadInfo
        {
            SceneName = Scene,
            // The door where Hornet wakes in the red memory
            EntryGateName = Entrance,
            Visualization = GameManager.SceneLoadVisualizations.Dream,
            // The black goes on at once, not faded down first
            PreventCameraFadeOut = true,
        });
        return true;
    }

    // Back to Hornet once her win has shown itself. A win on a visit by the door is a test:
    // Hornet stays and the door opens back up
    public static void Leave(ResidentRoom room)
    {
        // Hers is false when the fight was not reached through Enter, which this treats as a test
        // from the door.
        if (!Hers)
        {
            VespaPlugin.Log.LogInfo("entry: her win on a visit by the door (a test): Hornet stays");
            // The door, locked while the room said her win, opens back up
            Vespa.Boss.Restrict.Lift("her death, a visit by the door", false);
            return;
        }
        // A coroutine, so the fade can be waited out before the scene changes.
        Runner.Run(LeaveForBench());
    }

    // A static field of RebirthAnywhere, found by its GUID `silksong.mod.RebirthAnywhere`
    private static System.Reflection.FieldInfo RebirthField(string name)
    {
        // Null when RebirthAnywhere is not loaded or has no instance, or when AccessTools finds no
        // such field; callers then leave Rebirth alone.
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("silksong.mod.RebirthAnywhere", out var info) || info.Instance == null) return null;
        return HarmonyLib.AccessTools.Field(info.Instance.GetType(), name);
    }

    private static (string scene, string gate)? RebirthLast()
    {
        try
        {
            var scene = RebirthField("LastSceneName"); if (scene == null) return null;
            var gate = RebirthField("LastEntryGateName"); if (gate == null) return null;
            // Null values read as "", so a recorded empty gate is logged as "none".
            return (scene.GetValue(null) as string ?? "", gate.GetValue(null) as string ?? "");
        }
        catch (System.Exception e) { VespaPlugin.Log.LogWarning($"entry: RebirthAnywhere's last way in not read ({e.Message})"); return null; }
    }

    // Back to the way we found Rebirth, if its last way in now leads to her memory
    private static void RebirthBack()
    {
        // Rebirth is put back only if Enter recorded a value and Rebirth's current last scene is
        // the memory; a newer way in elsewhere is kept.
        if (rebirthBefore is not var (scene, gate) || RebirthLast() is not { scene: Scene } now) return;
        try
        {
            RebirthField("LastSceneName").SetValue(null, scene);
            RebirthField("LastEntryGateName").SetValue(null, gate);
            VespaPlugin.Log.LogInfo($"entry: RebirthAnywhere's last way in put back from her memory's door ({now.gate}) to {(gate.Length > 0 ? gate : "none")}, as when she used the item");
        }
        catch (System.Exception e) { VespaPlugin.Log.LogWarning($"entry: RebirthAnywhere's last way in not put back ({e.Message})"); }
    }

    // Black over, then out to Hornet: her respawn put back to where it was before we went
    // in, and a respawn there, saved on arrival
    private static System.Collections.IEnumerator LeaveForBench()
    {
        ScreenFaderUtils.Fade(ScreenFaderUtils.GetColour(), Color.black, LeaveFade);
        // Waits 0.85 s, 0.1 s past the 0.75 s fade, so Restrict.Lift and the respawn happen under
        // full black.
        yield return new WaitForSeconds(LeaveFade + .1f);
        // This lift happens even when the way out is abandoned just below.
        Vespa.Boss.Restrict.Lift("her death, the screen black", true);
        var gm = GameManager.instance;
        // Quitting to the menu, a missing hero or GameManager, or being outside the memory ends
        // the leave here, with leaving still false.
        if (gm == null || HeroController.instance == null || Room.QuittingToMenu || SceneManager.GetActiveScene().name != Scene)
        {
            VespaPlugin.Log.LogInfo("entry: her win's way out not taken: Hornet is no longer in her memory");
            yield break;
        }
        // The respawn was moved into her memory: put back the one from when she used the item
        var pd = PlayerData.instance;
        // Only a respawn the memory moved into itself is restored; a recorded row that also points
        // into the memory is not used.
        if (pd != null && pd.respawnScene == Scene)
        {
            var row = respawnBefore;
            if (row != null && row.Value.scene != Scene)
            {
                VespaPlugin.Log.LogInfo($"entry: her win: the respawn was moved into her memory ({pd.respawnScene} by {pd.respawnMarkerName}); put back to {row.Value.scene} by {row.Value.marker}, as when she used the item");
                pd.respawnScene = row.Value.scene;
                pd.respawnMarkerName = row.Value.marker;
                pd.respawnType = row.Value.type;
                pd.mapZone = row.Value.zone;
                pd.extraRestZone = row.Value.extra;
            }
        }
        // Read after the restore, so benchScene matches the scene Loaded will see on arrival.
        gm.GetRespawnInfo(out string scene, out string marker);
        benchScene = scene;
        leaving = true; // SaveOnArrival waits out the arrival
        VespaPlugin.Log.LogInfo($"entry: her win: out to Hornet's respawn, {scene} by {marker}");
        // Starts the respawn; its arrival reaches Loaded with leaving set, which starts
        // SaveOnArrival.
        gm.ReadyForRespawn(false);
    }

    // Waits out the arrival (at most 20 seconds) and a moment more, then saves, unless the
    // scene has changed by then; failures are logged, not fatal
    private static System.Collections.IEnumerator SaveOnArrival(string scene)
    {
        // realtimeSinceStartup ignores timeScale: an arrival at t=100 waits until hero,
        // GameManager and no transition are all present, or until t=120. The 0.5 s after that is
        // in scaled time.
        float until = Time.realtimeSinceStartup + 20f;
        while (Time.realtimeSinceStartup < until
            && (HeroController.instance == null || GameManager.instance == null || GameManager.instance.IsInSceneTransition))
            yield return null;
        yield return new WaitForSeconds(.5f);
        // Saving is skipped if she has already moved on from the bench scene.
        if (GameManager.instance == null || SceneManager.GetActiveScene().name != scene) yield break;
        GameManager.instance.SaveGame(ok =>
            VespaPlugin.Log.LogInfo($"entry: saved at her bench in {scene} ({(ok ? "ok" : "failed")})"));
    }
}
