/*
 * Stages a boss fight in the Memory_Red scene through a ResidentRoom whose callbacks decide when
 * the fight may run, what spawns and what follows it. When the arena is staged, the scene's camera
 * lock, dissolve burst, backing and clashes are captured into static fields, and walls, a ceiling
 * and a floor region are added. Lighting, particles, comb sprites and atmos are then changed from
 * Settings. Coroutines wait for the atmos cue and for Hornet to be grounded before the fight
 * starts. The public effect calls act only once staging has filled their templates, and return
 * early otherwise.
 */
using System.Collections;
using BossKit;
using BossKit.Core;
using BossKit.World;
using HarmonyLib;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;
using UnityEngine.SceneManagement;
using Logger = BepInEx.Logging.Logger;

namespace Vespa.World;

/// <summary>
/// All of its state is static, so the cached gold sprite, the saved colours and the far-blur record
/// persist from one visit to the next. Staging reassigns the template fields whenever the newly
/// loaded scene has their source objects.
/// </summary>
internal static class Room
{
    /// <summary>
    /// Also used by LeaveIfStillHere and PutFarBlurBack to tell whether the active or unloaded
    /// scene is the memory.
    /// </summary>
    public const string Scene = "Memory_Red";
    /// <summary>
    /// Compared in Hers against GameManager's entryGateName, so the fight is live only when the
    /// scene was entered through this gate.
    /// </summary>
    public const string Door = "door_wakeInRedMemory Hive";
    /// <summary>
    /// Root path of the memory's resident; Find calls in Staged, Resident and CopyOf build their
    /// paths from it.
    /// </summary>
    public const string Timeline = "Memory Control/hive_memory";
    public const string LockPath = "Memory Control/hive_memory/CameraLockArea_memory_02_hive";

    /// <summary>
    /// World coordinates in scene units. The walls' inner faces are 30.5 apart, and the midpoint of
    /// WallLeft and WallRight ((849.45 + 879.95) / 2) is 864.7, the same as the midpoint of
    /// CameraLeft and CameraRight ((863.08 + 866.32) / 2). That value is CameraMiddle, and the
    /// camera window spans 3.24 units around it.
    /// </summary>
    public const float FloorY = 711f;
    public const float WallLeft = 849.45f;
    public const float WallRight = 879.95f;
    const float CameraLeft = 863.08f;
    const float CameraRight = 866.32f;
    const float CameraMiddle = 864.7f;
    /// <summary>The camera is still while Hornet is within this of the middle.</summary>
    const float StillHalf = 4.464f;

    /// <summary>
    /// The ResidentRoom built by Make; LeaveIfStillHere, Staged and Won use it, so Make must run
    /// before any of them.
    /// </summary>
    static ResidentRoom room;

    /// <summary>The invisible walls' seats away from whatever marks a wall.</summary>
    public static float Nudge =>
        Settings.WallStyle != null && Settings.WallStyle.Value == "TeamCherry"
            ? Settings.WallNudge.Value
            : 0f;
    /// <summary>
    /// Set at the start of Staged. Resident and CopyOf search this arena's scene, and CopyOf
    /// parents its copies to it; both return null until a staging has happened.
    /// </summary>
    static Arena arena;

    /// <summary>The memory's FG object with its motes: where the visit's sand comes from.</summary>
    public static GameObject MoteSource;

    /// <summary>Her past is built: the scene's dressing and the Hive boss's den.</summary>
    public static bool StagedNow;

    /// <summary>Did the menu open yet: a menu quit is not a room Entered.</summary>
    public static bool QuittingToMenu;
    /// <summary>
    /// Clip name that HasChant looks for and that MemorySound strips from its copied cue.
    /// </summary>
    const string Chant = "atmos_web_memory";
    /// <summary>
    /// The chant-free copy made by MemorySound. It is kept so the next run can destroy it before
    /// making another, and it is marked DontUnloadUnusedAsset so an unused-asset sweep leaves it
    /// alone while it plays.
    /// </summary>
    static AtmosCue quietCue;

    /// <summary>
    /// Inactive copy of the memory's dissolve burst under the arena. Dissolve plays it in place,
    /// while Poof and DissolveAt clone it.
    /// </summary>
    static GameObject disappear;
    static GameObject backing;
    /// <summary>
    /// The backing's colour before any change, captured the first time Backing or Wipe touches its
    /// renderer; Wipe restores it.
    /// </summary>
    static Color? backingColor;
    /// <summary>
    /// Sorting layer and order saved before a wipe raised the backing onto the HUD layer; null when
    /// no wipe is in force.
    /// </summary>
    static (int layer, int order)? wipeWas;
    /// <summary>
    /// Inactive world-placed copy of the cutscene object; each Clashes call copies it again.
    /// </summary>
    static GameObject clashTemplate;

    /// <summary>
    /// Builds the room description that the kit drives. The lambdas are evaluated when the kit
    /// calls them, so the Settings values they read are current at that moment rather than at build
    /// time.
    /// </summary>
    public static ResidentRoom Make()
    {
        // PlaceAt is read from Settings on each call, and EntersFromRight is fixed to true. Live
        // holds only when the boss body is ready, no lab sweep is running and Hers is true.
        room = new ResidentRoom(Scene)
        {
            ResidentPath = Timeline,
            CameraLock = LockPath,
            InnerLeft = WallLeft,
            InnerRight = WallRight,
            Floor = FloorY,
            PlaceAt = () => Settings.PlaceAt.Value,
            EntersFromRight = () => true,
            Live = () => Boss.Body.Ready && !BossKit.Lab.LabBridge.Sweeping && Hers(),
            Beaten = Boss.Wiring.Beaten,
            Rematch = () => Boss.Wiring.Rematch,
            // The memory ends by showing Hornet her own vision: her win does not dissolve her.
            SilenceOnDeath = false,
            Spawn = a => Boss.Body.Spawn(a),
            Music = () => Boss.Wiring.StartMusic(),
            Staged = Staged,
            Started = a =>
            {
                // Started runs when the kit starts the fight. The record begins first, then the
                // big title shows unless NoTitleCard is set or Challenge already showed it.
                Boss.Record.Begin();
                if (!Settings.NoTitleCard.Value && !Challenge.TitleShown)
                    BossKit.Fight.Title.ShowBig("Vespa");
                // HUDIn is called only when ShowHud is on and the HUD is currently hidden, so a
                // visible HUD is not slid in a second time.
                if (Settings.ShowHud.Value
                    && GameCameras.instance != null && !GameCameras.instance.IsHudVisible)
                {
                    // The memory keeps its HUD out: the fight begins with the mask bar sliding in.
                    GameCameras.instance.HUDIn();
                    VespaPlugin.Log.LogInfo("room: the HUD slid in (the memory had it out)");
                }
                // Only the Cutscene state is changed; any other tool state the hero is in is left
                // alone.
                if (Settings.ToolsActive.Value
                    && ToolItemManager.ActiveState == ToolsActiveStates.Cutscene)
                {
                    // Cutscene is the state where a hit takes no health.
                    ToolItemManager.SetActiveState(ToolsActiveStates.Active);
                    VespaPlugin.Log.LogInfo(
                        "room: Hornet's tools set Active (the memory had them in its Cutscene state,"
                            + " where no hit takes her health)");
                }
            },
            Ended = _ => Runner.Run(LeaveIfStillHere()),
        };
        // The hook runs on every scene load, not only this scene's. Every load clears
        // QuittingToMenu, and loading any scene other than Memory_Red clears StagedNow.
        Kit.OnSceneLoaded((scene, _) =>
        {
            QuittingToMenu = false;
            // A scene change puts the past away.
            if (scene.name != Scene) StagedNow = false;
        });
        return room;
    }

    /// <summary>
    /// Her win's exit: a while after the fight ends, she is taken out of the memory if she is
    /// still in it.
    /// </summary>
    static IEnumerator LeaveIfStillHere()
    {
        // This is 2.5 s of scaled time, so a paused game lengthens the wait.
        yield return new WaitForSeconds(2.5f);
        // Each check covers a way she may have gone during the wait: a quit to the menu, another
        // scene now active, or no hero.
        if (QuittingToMenu
            || SceneManager.GetActiveScene().name != Scene
            || HeroController.instance == null)
        {
            VespaPlugin.Log.LogInfo("room: her win's exit not taken: Hornet's no longer in the memory");
            yield break;
        }
        // The inventory is handed back before she leaves.
        if (PlayerData.instance != null && PlayerData.instance.disableInventory)
        {
            PlayerData.instance.disableInventory = false;
            VespaPlugin.Log.LogInfo("room: the inventory unlocked on her way out");
        }
        // Entry.Leave receives the same room that Make built.
        Entry.Leave(room);
    }

    /// <summary>
    /// A null GameManager or a null entryGateName becomes an empty string, which does not equal
    /// Door. Once the gate matches, AlwaysHere makes Entry.Hers unnecessary.
    /// </summary>
    static bool Hers() =>
        (GameManager.instance != null ? GameManager.instance.entryGateName ?? "" : "") == Door
        && (Settings.AlwaysHere.Value || Entry.Hers);

    /// <summary>
    /// arena and StagedNow are set first, since the effect calls and WakeUp read them. The memory's
    /// own machines are stood down before any object is moved. The camera lock is captured before
    /// MakeStillMiddle copies it.
    /// </summary>
    static void Staged(Arena a)
    {
        arena = a;
        StagedNow = true;
        Scene scene = a.gameObject.scene;
        Boss.Wiring.QuietRoomNeedolin(scene);
        StandDownMemoryControl(scene);

        // The memory's camera lock, brought along as the visit's own window.
        GameObject roomLock = Find(scene, LockPath);
        // Stored even when null, so Window, WakeUp and Won see that this visit has no lock.
        lockObject = roomLock;
        if (roomLock != null)
        {
            // Parented under the resident, so it drops when the visit does.
            roomLock.transform.SetParent(a.transform, true);
            // Deactivated so it gives no lock until WakeUp, on a visit by her item, or Won turns
            // it back on.
            roomLock.SetActive(false);
            BoxCollider2D box = roomLock.GetComponent<BoxCollider2D>();
            if (box != null)
            {
                // The box is rebuilt in world terms. The size is divided by the absolute lossy
                // scale so it measures 34 by 30 world units. The offset is divided by the signed
                // scale so a flipped object still centres on x 864.7, y 719. Example: with lossy
                // scale 2 and the lock at x 860, the width becomes 17 local units and the x offset
                // (864.7 - 860) / 2 = 2.35.
                Vector3 before = roomLock.transform.position;
                Vector3 beforeScale = roomLock.transform.lossyScale;
                box.size = new Vector2(
                    34f / Mathf.Abs(beforeScale.x),
                    30f / Mathf.Abs(beforeScale.y));
                box.offset = new Vector2(
                    (CameraMiddle - before.x) / beforeScale.x,
                    (719f - before.y) / beforeScale.y);
            }
            // Her strip for the visit: level, between CameraLeft and CameraRight.
            CameraLockArea window = roomLock.GetComponent<CameraLockArea>();
            if (window != null)
            {
                // The window spans x 863.08 to 866.32, and its y min and max both equal CameraY,
                // so the camera moves only sideways and by at most 3.24 units.
                window.cameraXMin = CameraLeft;
                window.cameraXMax = CameraRight;
                window.cameraYMin = window.cameraYMax = Settings.CameraY.Value;
                // Look-down is blocked and lookYMin is pinned to the same CameraY, so looking down
                // does not lower the camera.
                window.preventLookDown = true;
                window.lookYMin = Settings.CameraY.Value;
                // Made only when the lock has a CameraLockArea, because the copy takes its
                // priority from the window.
                MakeStillMiddle(roomLock, window);
            }
            else
            {
                VespaPlugin.Log.LogWarning(
                    "room: no CameraLockArea on the lock; the camera keeps the memory's window");
            }
        }
        else
        {
            VespaPlugin.Log.LogWarning(
                "room: no CameraLockArea_memory_02_hive; the camera stays free");
        }

        // The memory's dissolve burst.
        GameObject disappearTemplate = Find(scene, Timeline + "/Hive Queen/Memory_Character_Disappear (1)");
        if (disappearTemplate != null)
        {
            // Parented to the arena, so the copy goes when the arena goes.
            disappear = Object.Instantiate(disappearTemplate, a.transform);
            disappear.name = "Vespa Dissolve";
            disappear.SetActive(false);
        }

        // The memory's own backing behind the cutscene: the image her ultimate is drawn over.
        GameObject backingTemplate = Find(scene, Timeline + "/vespa_pre_memory_cutscene/backing");
        if (backingTemplate != null)
        {
            backing = Object.Instantiate(backingTemplate, a.transform);
            backing.name = "Vespa Backing";
            // Every Behaviour on the backing and its children is disabled, so Backing and Wipe
            // control its look through position, colour and sorting alone.
            foreach (Behaviour b in backing.GetComponentsInChildren<Behaviour>(true))
                b.enabled = false;
            backing.SetActive(false);
        }
        else
        {
            VespaPlugin.Log.LogWarning(
                "room: no vespa_pre_memory_cutscene/backing under hive_memory; her ultimate has no backing");
        }

        // The memory's own clashes, kept beside her, off, and copied for each play (Clashes).
        GameObject clashSource = Find(scene, ClashPath);
        if (clashSource != null)
        {
            // Instantiated with its world position kept, so the template sits where the cutscene
            // does; Clashes later shifts each copy onto the camera.
            clashTemplate = Object.Instantiate(clashSource, a.transform, true);
            clashTemplate.name = "Vespa Clashes (kept)";
            clashTemplate.SetActive(false);
        }
        else
        {
            VespaPlugin.Log.LogWarning(
                $"room: no {ClashPath}; her win has no clashes");
        }

        // Invisible walls on both sides.
        float nudge = Nudge;
        // With a nudge n, the left face moves right to 849.45 + n and the right face moves left to
        // 879.95 - n; with the default 0 they sit at WallLeft and WallRight. The outward sign (-1
        // left, +1 right) tells Box which side of the face the collider's thickness goes.
        Wall(a, "Vespa Wall L", WallLeft + nudge, -1f);
        Wall(a, "Vespa Wall R", WallRight - nudge, 1f);
        if (nudge > 0f)
        {
            VespaPlugin.Log.LogInfo(
                $"room: invisible walls nudged in {nudge:0.##} u (WallStyle TeamCherry):"
                    + $" faces at {WallLeft + nudge:0.##} and {WallRight - nudge:0.##}");
        }
        VespaPlugin.Log.LogInfo(
            $"room: walls climbable to {ClimbTop:0.##} ({ClimbTop - FloorY:0.##} u over the floor);"
            + $" above, on the same faces, no cling and spikes ({SpikeDamage} masks, reaching"
            + $" {SpikeReach:0.##} u out)");

        // Each of these works on this scene only. Light also calls Calm and LightLab, and Comb
        // calls FarBlur.
        Roof(a);
        Light(scene, a);
        Comb(scene, a);
        // The pocket's metal floor: on the resident, so it drops with the visit.
        Floor(a);
        Dress.Stage(scene, a);
        // A visit by her item gets no start pause, and StartWhenAwake waits on Challenge.Ready
        // instead. Any other visit uses 0.75 s.
        room.StartPause = Challenge.Presented ? 0f : DefaultStartPause;
        if (Challenge.Presented) Challenge.Stage(a);

        // The memory's atmos plays after our staging: it is changed once it has come.
        if (Entry.Hers) Runner.Run(MemorySound());
        // Started on every staging; when no challenge is presented, this coroutine is the one that
        // calls StartNow.
        Runner.Run(StartWhenAwake(a));
    }

    /// <summary>
    /// True when any of channel indices 0 to 7 holds a clip named Chant. A null cue, or a cue with
    /// no such clip on those channels, gives false.
    /// </summary>
    static bool HasChant(AtmosCue cue)
    {
        if (cue == null) return false;
        for (int i = 0; i < 8; i++)
        {
            AtmosCue.AtmosChannelInfo info = cue.GetChannelInfo((AtmosChannels)i);
            AudioClip clip = info != null ? info.Clip : null;
            if (clip != null && clip.name == Chant) return true;
        }
        return false;
    }

    /// <summary>
    /// The choice's own memory sound (Settings.MemorySound): the memory's atmos cue plays after
    /// our staging, so the application waits for it (no longer than 10 s) and changes what it
    /// found: "Silent" stops it, anything else plays its beds without its chant.
    /// </summary>
    static IEnumerator MemorySound()
    {
        string how = Settings.MemorySound.Value;
        // "Memory" leaves the cue alone. "Silent" and every other value go on to wait for the cue.
        if (how == "Memory") yield break;

        AudioManager audio = null;
        // Counts unscaled time, so a paused game still uses up the 10 s, and ends early as soon as
        // the current cue has the chant. The AudioManager is looked up on each frame because
        // GameManager may not exist yet.
        for (float waited = 0; waited < 10f; waited += Time.unscaledDeltaTime)
        {
            audio = GameManager.instance != null ? GameManager.instance.AudioManager : null;
            if (audio != null && HasChant(audio.CurrentAtmosCue)) break;
            yield return null;
        }
        // Checked again after the loop, because the loop also ends on timeout, when the manager or
        // cue may be missing or still without the chant.
        AtmosCue memory = audio != null ? audio.CurrentAtmosCue : null;
        if (audio == null || memory == null || !HasChant(memory))
        {
            VespaPlugin.Log.LogWarning(
                "room: the memory's atmos never came with its chant in 10 s; its sound left as it is");
            yield break;
        }

        if (how == "Silent")
        {
            audio.StopAndClearAtmos();
            VespaPlugin.Log.LogInfo(
                $"room: the memory's atmos ({memory.name}) stopped (MemorySound Silent)");
            yield break;
        }

        // A leftover quiet cue from an earlier staging.
        if (quietCue != null) Object.Destroy(quietCue);
        // The cue is cloned rather than edited, so the scene's own asset keeps its chant.
        AtmosCue quiet = Object.Instantiate(memory);
        quiet.name = memory.name + " (no chant)";
        quiet.hideFlags = HideFlags.DontUnloadUnusedAsset;
        quietCue = quiet;
        // The clone's private alternatives field is set to null, and the chant channel's private
        // clip field is nulled below. Both are written through Harmony's AccessTools reflection
        // helpers.
        AccessTools.Field(typeof(AtmosCue), "alternatives").SetValue(quiet, null);
        var clipField = AccessTools.Field(typeof(AtmosCue.AtmosChannelInfo), "clip");
        var kept = new System.Collections.Generic.List<string>();
        // Example: a cue with the chant on one channel and bed clips on two others ends with that
        // channel's clip null and the two bed names listed in kept.
        for (int i = 0; i < 8; i++)
        {
            AtmosCue.AtmosChannelInfo info = quiet.GetChannelInfo((AtmosChannels)i);
            AudioClip clip = info != null ? info.Clip : null;
            if (clip == null) continue;
            if (clip.name == Chant)
            {
                // The clip removed, the channel kept.
                clipField.SetValue(info, null);
            }
            else kept.Add(clip.name);
        }
        // Applied with a fade time of 0, so the switch from the chanting cue is immediate.
        audio.ApplyAtmosCue(quiet, 0f);
        VespaPlugin.Log.LogInfo(
            $"room: the memory's atmos ({memory.name}) without its chant atmos_web_memory;"
                + $" kept: {(kept.Count > 0 ? string.Join(", ", kept) : "none")}");
    }

    /// <summary>The fight's start once a challenge is done.</summary>
    public static void ChallengeDone(Arena a, string why)
    {
        // StartNow is null-checked, so an arena without a start hook ignores the call.
        a.StartNow?.Invoke(why);
    }

    /// <summary>
    /// Used when no challenge is presented; Staged writes it into room.StartPause on each staging.
    /// </summary>
    const float DefaultStartPause = 0.75f;

    /// <summary>
    /// The memory's own lighting, changed by Settings.Light: the memory's Vignette Cutout moved
    /// and widened, the darkness level set, and the soft veils, contrast planes, fog and
    /// curtains dimmed or switched off.
    /// </summary>
    static void Light(Scene scene, Arena a)
    {
        // "AsShipped" returns at once. Every other value except "Level0" brings in the Vignette
        // Cutout, and "MemoryWide", "Both", "Open" and "OpenFull" also move, widen and make it
        // opaque. The darkness level and darkeners then depend on the value, and Calm and LightLab
        // run for everything but "AsShipped".
        string how = Settings.Light.Value;
        if (how == "AsShipped") return;
        if (how != "Level0")
        {
            // The memory's vignette cutout, kept for the visit.
            GameObject veils = Find(scene, "Memory Control/hive_memory/Vignette Cutout");
            if (veils == null)
            {
                VespaPlugin.Log.LogWarning("room: no Vignette Cutout under hive_memory; the pocket"
                    + " stays dark");
            }
            else
            {
                // Reparented to the arena with its world position kept, so it leaves with the
                // visit.
                veils.transform.SetParent(a.transform, true);
                veils.SetActive(true);
                if (how == "MemoryWide" || how == "Both" || how == "Open" || how == "OpenFull")
                {
                    // Centred at x 864.7, y 714 and scaled 1.37 times wider and 1.18 times taller
                    // than its scene scale; for example, a scale of 2 becomes 2.74 by 2.36. The
                    // alpha is then forced to 1 with the colour kept.
                    veils.transform.position = new Vector3(
                        CameraMiddle,
                        714f,
                        veils.transform.position.z);
                    veils.transform.localScale = new Vector3(
                        veils.transform.localScale.x * 1.37f,
                        veils.transform.localScale.y * 1.18f,
                        veils.transform.localScale.z);
                    var sr = veils.GetComponent<SpriteRenderer>();
                    if (sr != null) { Color cc = sr.color; cc.a = 1f; sr.color = cc; }
                }
                VespaPlugin.Log.LogInfo(
                    $"room: light {how}: the memory's Vignette Cutout on at {veils.transform.position}"
                    + $" scale {veils.transform.localScale}");
            }
        }
        // "Both" gets the widened vignette above and darkness level 0 here.
        if (how == "Level0" || how == "Both")
        {
            DarknessRegion.SetDarknessLevel(0);
            VespaPlugin.Log.LogInfo("room: light: darkness level 0 (Hornet's vignette opened)");
        }
        if (how == "OpenFull")
        {
            // The end scenery's curtains off, every veil, contrast plane and fog off,
            // darkness level -1.
            Darkeners(scene, 0f, true, true);
            int cur = 0;
            // Every transform in the scene is scanned, inactive ones included. A curtain is a
            // black_fader_moon sprite with an ancestor whose full path from Path contains End
            // Scenery.
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (t.name.StartsWith("black_fader_moon") && Path(t).Contains("End Scenery"))
                    {
                        var sr = t.GetComponent<SpriteRenderer>();
                        if (sr != null) { sr.enabled = false; cur++; }
                    }
            DarknessRegion.SetDarknessLevel(-1);
            VespaPlugin.Log.LogInfo($"room: light OpenFull: {cur} curtains off, darkness level -1");
        }
        if (how == "Open" || how == "OpenSoft")
        {
            // "Open": veils and contrast planes off, level -1. "OpenSoft": the veils halved,
            // the contrast planes kept, level 0. The fog goes in both.
            Darkeners(scene, how == "Open" ? 0f : 0.5f, how == "Open", true);
            DarknessRegion.SetDarknessLevel(how == "Open" ? -1 : 0);
            VespaPlugin.Log.LogInfo($"room: light {how}: darkness level {(how == "Open" ? -1 : 0)}");
        }
        // Calm and LightLab run after the lighting above, so a LightLab group can switch off what
        // the earlier steps left on.
        if (Settings.Calm.Value) Calm(scene);
        LightLab(scene);
    }

    /// <summary>
    /// The memory calmed (Settings.Calm): its silk particles, mists, heartbeat flash, bloom,
    /// heartbeat control and web layers off; the FG motes kept as sand when Settings.Motes is on.
    /// </summary>
    static void Calm(Scene scene)
    {
        // Each part is looked up under thread_memory_region/web_particles (1). Missing parts are
        // skipped, and the counters feed the log's "of 6", "of 2" and "of 3" figures.
        int silk = 0;
        foreach (string part in new[]
        {
            "silk", "silk (1)", "FG (1)", "FG (2)", "far BG", "FG",
        })
        {
            GameObject g = Find(scene, "thread_memory_region/web_particles (1)/" + part);
            if (g != null)
            {
                if (part == "FG") MoteSource = g;   // the sand's source on every visit
                // With Motes on, FG is kept and recoloured instead of switched off; it is counted
                // among the six either way, and MoteSource is set regardless.
                if (part == "FG" && Settings.Motes.Value) Motes(g);
                else g.SetActive(false);
                silk++;
            }
        }
        int mist = 0;
        foreach (string part in new[] { "web_mist (4)", "web_mist (5)" })
        {
            GameObject g = Find(scene, "thread_memory_region/web_particles (1)/" + part);
            if (g != null) { g.SetActive(false); mist++; }
        }
        bool flash = false, bloom = false;
        GameObject bloomer = Find(scene, "Memory Control/Scene Appearance Region Heartbeat Bloomer");
        // Only components whose type name is SceneAppearanceRegion are destroyed, matched by the
        // name string; the bloomer object itself stays active.
        if (bloomer != null)
            foreach (Component c in bloomer.GetComponents<Component>())
                if (c != null && c.GetType().Name == "SceneAppearanceRegion")
                { Object.Destroy(c); flash = true; }
        GameObject bloom1 = Find(scene, "thread_memory_region/Scene Appearance Region (1)");
        if (bloom1 != null) { bloom1.SetActive(false); bloom = true; }
        bool beat = false;
        GameObject beater = Find(scene, "Memory Control/Memory Heartbeat Control");
        if (beater != null)
        {
            MemoryHeartBeat control = beater.GetComponent<MemoryHeartBeat>();
            // The MemoryHeartBeat component is disabled, not removed, and its object stays active.
            if (control != null) { control.enabled = false; beat = true; }
        }
        // The web layers and fogs.
        int soul = 0;
        foreach (string part in new[] { "beat_web_fg", "dream_fog", "dream_fog (2)" })
        {
            GameObject g = Find(scene, "thread_memory_region/" + part);
            if (g != null) { g.SetActive(false); soul++; }
        }
        VespaPlugin.Log.LogInfo(
            $"room: calm: {silk} of 6 silk and soul particles off, heartbeat flash"
            + $" {(flash ? "off" : "NOT FOUND")}, memory bloom {(bloom ? "off" : "NOT FOUND")},"
            + $" heartbeat {(beat ? "off" : "NOT FOUND")}, {soul} of 3 web layers off,"
            + $" {mist} of 2 mists off, motes {Settings.Motes.Value}");
    }

    /// <summary>
    /// Moves the FG particles to z 3 and recolours them orange: start colour (0.95, 0.65, 0.30) at
    /// alpha 0.6, with 12 particles a second. Without a ParticleSystem, only the z move happens.
    /// </summary>
    static void Motes(GameObject g)
    {
        Vector3 p = g.transform.position;
        g.transform.position = new Vector3(p.x, p.y, 3f);
        var ps = g.GetComponent<ParticleSystem>();
        if (ps == null) return;
        ParticleSystem.MainModule main = ps.main;
        main.startColor = new Color(0.95f, 0.65f, 0.30f, 0.6f);
        ParticleSystem.EmissionModule em = ps.emission;
        em.rateOverTime = 12f;
    }

    // The pocket's metal floor: an invisible trigger region over the floor.
    static void Floor(Arena a)
    {
        // A trigger 60 by 44 centred at x 864.7, y 721 covers x 834.7 to 894.7 and y 699 to 743.
        // That reaches past both walls and the default ceiling underside at 727. Its EnviroRegion
        // sets the environment type to Metal with priority 1.
        var floor = new GameObject("Vespa Floor Metal") { layer = 21 };
        floor.transform.SetParent(a.transform, false);
        floor.transform.position = new Vector3(CameraMiddle, FloorY + 10f, 0f);
        var box = floor.AddComponent<BoxCollider2D>();
        box.isTrigger = true;
        box.size = new Vector2(60f, 44f);
        var region = floor.AddComponent<EnviroRegion>();
        region.EnvironmentType = GlobalEnums.EnvironmentTypes.Metal;
        region.Priority = 1;
    }

    /// <summary>
    /// The memory's darkeners: the "black_solid 413" veils at a factor of their alpha (off at 0),
    /// the "Contrast Plane"s off when asked, and the "water_fog" renderers off when asked.
    /// </summary>
    static void Darkeners(Scene scene, float veil, bool contrastOff, bool fogOff)
    {
        // Scans every transform under every root, inactive ones included. The tests are else-if in
        // order, so a name matching black_solid 413 is never tested as a plane or fog. Contrast
        // planes and fog are counted only when their flags ask for them off.
        int veils = 0, planes = 0, fog = 0;
        foreach (GameObject root in scene.GetRootGameObjects())
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith("black_solid 413"))
                {
                    var sr = t.GetComponent<SpriteRenderer>();
                    if (sr != null)
                    {
                        // 0: off outright; otherwise the sprite's own alpha times the factor.
                        if (veil <= 0f) sr.enabled = false;
                        else { Color c = sr.color; c.a *= veil; sr.color = c; }
                        veils++;
                    }
                }
                else if (t.name == "Contrast Plane" && contrastOff)
                {
                    var r = t.GetComponent<Renderer>();
                    if (r != null) { r.enabled = false; planes++; }
                }
                else if (t.name.StartsWith("water_fog") && fogOff)
                {
                    var r = t.GetComponent<Renderer>();
                    if (r != null) { r.enabled = false; fog++; }
                }
            }
        VespaPlugin.Log.LogInfo(
            $"room: darkeners: {veils} veils at {veil:0.##}, contrast {(contrastOff ? "off" : "kept")}"
                + $" ({planes}), fog off {fog}");
    }

    /// <summary>
    /// The light lab (Settings.LightLab: a comma-separated list of groups): the named groups'
    /// renderers switched off (or, for "Shafts", on).
    /// </summary>
    static void LightLab(Scene scene)
    {
        // Names are split on commas, trimmed, stripped of empties and deduplicated in a set, so
        // "Veils, Fog" and "Fog,Veils,Fog" act the same. Curtains, FarCurtains, Veils, Contrast,
        // Fog, Shafts and NoVignette are acted on; any other name matches nothing.
        string lab = Settings.LightLab.Value;
        if (string.IsNullOrWhiteSpace(lab)) return;
        var names = new System.Collections.Generic.HashSet<string>();
        foreach (string name in lab.Split(','))
            if (name.Trim().Length > 0) names.Add(name.Trim());
        int cur = 0, farcur = 0, veil = 0, planes = 0, fog = 0, shaft = 0;
        foreach (GameObject root in scene.GetRootGameObjects())
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                bool set = t.GetComponentInParent<Transform>() != null
                    && Path(t).Contains("End Scenery");
                if (n.StartsWith("black_fader_moon") && set)
                {
                    var sr = t.GetComponent<SpriteRenderer>();
                    if (sr != null)
                    {
                        // Curtains and far curtains are told apart by world z: below 10 is
                        // Curtains, and 10 or more is FarCurtains. A curtain at z 12 goes off only
                        // when FarCurtains is named.
                        if (t.position.z < 10f && names.Contains("Curtains")) { sr.enabled = false; cur++; }
                        else if (t.position.z >= 10f && names.Contains("FarCurtains"))
                        { sr.enabled = false; farcur++; }
                    }
                }
                else if (n.StartsWith("black_solid 413") && names.Contains("Veils"))
                {
                    var r = t.GetComponent<Renderer>();
                    if (r != null) { r.enabled = false; veil++; }
                }
                else if (n == "Contrast Plane" && names.Contains("Contrast"))
                {
                    var r = t.GetComponent<Renderer>();
                    if (r != null) { r.enabled = false; planes++; }
                }
                else if (n.StartsWith("water_fog") && names.Contains("Fog"))
                {
                    var r = t.GetComponent<Renderer>();
                    if (r != null) { r.enabled = false; fog++; }
                }
                else if (n.StartsWith("hive_light_effect") && names.Contains("Shafts"))
                {
                    // Shafts is the one group switched on rather than off.
                    var sr = t.GetComponent<SpriteRenderer>();
                    if (sr != null) { sr.enabled = true; shaft++; }
                }
            }
        VespaPlugin.Log.LogInfo(
            $"room: light lab {lab}: curtains off {cur}, far curtains off {farcur}, veils off {veil},"
            + $" contrast off {planes}, fog off {fog}, shafts on {shaft}");
        // Hornet's vignette is handled separately, a second later, by VignetteOff.
        if (names.Contains("NoVignette")) Runner.Run(VignetteOff());
    }

    /// <summary>
    /// Hornet's own vignette off a second later; a lab flag only (Settings.LightLab).
    /// </summary>
    static IEnumerator VignetteOff()
    {
        // Waits 1 s of scaled time, then looks for a direct child named Vignette under the hero
        // and disables only its Renderer.
        yield return new WaitForSeconds(1f);
        Transform vignette = HeroController.instance != null
            ? HeroController.instance.transform.Find("Vignette") : null;
        if (vignette != null)
        {
            var r = vignette.GetComponent<Renderer>();
            if (r != null) { r.enabled = false; VespaPlugin.Log.LogInfo("room: light lab: Hornet's vignette sprite off"); yield break; }
        }
        VespaPlugin.Log.LogWarning("room: light lab: no Hero_Hornet/Vignette");
    }

    /// <summary>
    /// Prefixes each ancestor's name in turn. A transform "b" under "End Scenery" under "Scenery
    /// Groups" gives "Scenery Groups/End Scenery/b". Callers test the result with Contains, so any
    /// ancestor whose name contains the text matches.
    /// </summary>
    static string Path(Transform t)
    {
        string path = t.name;
        for (Transform p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Each side gets three pieces: a plain wall from eye 710 (one unit under the floor) to
    /// ClimbTop 717.66, a NonSlider wall from 717.66 to crest 732, and a 1-unit spike trigger over
    /// that upper span. The spike face is moved SpikeReach into the room. On the left, 849.45 - (-1
    /// × 0.15) = 849.6, so Spikes spans 848.6 to 849.6, 0.15 past the wall face.
    /// </summary>
    static void Wall(Arena a, string name, float face, float outward)
    {
        float eye = FloorY - 1f;
        float top = ClimbTop;
        float crest = FloorY + 21f;
        Box(a, name, face, outward, eye, top, false);
        Box(a, name + " Top", face, outward, top, crest, true);
        Spikes(a, name + " Spikes", face - outward * SpikeReach, outward, top, crest);
    }

    /// <summary>
    /// Puts the collider's inner edge exactly on face: the centre is face + outward × Thick / 2.
    /// The left lower wall (face 849.45, outward -1) is centred at 844.45 and spans 839.45 to
    /// 849.45. Its height is top - bottom, with the centre at their midpoint, and only pieces made
    /// with noCling get NonSlider.
    /// </summary>
    static void Box(Arena a, string name, float face, float outward, float bottom, float top, bool noCling)
    {
        var wall = new GameObject(name) { layer = 8 };
        wall.transform.SetParent(a.transform, false);
        wall.transform.position = new Vector3(face + outward * Thick / 2, (bottom + top) / 2, 0);
        wall.AddComponent<BoxCollider2D>().size = new Vector2(Thick, top - bottom);
        if (noCling) wall.AddComponent<NonSlider>();
    }

    static void Spikes(Arena a, string name, float face, float outward, float bottom, float top)
    {
        // A 1-unit wide trigger centred half a unit outward of its face, spanning bottom to top.
        // Its DamageHero deals SpikeDamage (2) with hazard type NON_HAZARD and no clash tink, and
        // is then handed to Boss.Body.FillEvents.
        var spikes = new GameObject(name) { layer = 22 };
        spikes.transform.SetParent(a.transform, false);
        spikes.transform.position = new Vector3(face + outward * 0.5f, (bottom + top) / 2, 0);
        var c = spikes.AddComponent<BoxCollider2D>();
        c.isTrigger = true;
        c.size = new Vector2(1f, top - bottom);
        DamageHero hurt = spikes.AddComponent<DamageHero>();
        hurt.damageDealt = SpikeDamage;
        hurt.hazardType = GlobalEnums.HazardType.NON_HAZARD;
        hurt.canClashTink = false;
        Boss.Body.FillEvents(hurt);
    }

    /// <summary>
    /// The pocket's solid ceiling (Settings.SolidCeiling: its height over the floor, 0 = none,
    /// 16 when unset), spanning the walls and ten units past each.
    /// </summary>
    static void Roof(Arena a)
    {
        // A null SolidCeiling setting gives 16, and zero or less makes no ceiling. With 16, the
        // collider is centred at y 711 + 16 + 5 = 732, so its underside is 727. Its 50.5 width
        // centred on 864.7 spans 839.45 to 889.95, each wall plus ten units.
        float height = Settings.SolidCeiling != null ? Settings.SolidCeiling.Value : 16f;
        if (height <= 0f) return;
        var roof = new GameObject("Vespa Ceiling") { layer = 8 };
        roof.transform.SetParent(a.transform, false);
        // Its underside at FloorY + height.
        roof.transform.position = new Vector3(CameraMiddle, FloorY + height + Thick / 2,
            0);
        roof.AddComponent<BoxCollider2D>().size = new Vector2(50.5f, Thick);
        VespaPlugin.Log.LogInfo(
            $"room: solid ceiling {height:0.##} u over the floor (underside {FloorY + height:0.##}),"
                + $" x {CameraMiddle - 25.25f:0.##}-{CameraMiddle + 25.25f:0.##},"
                + $" {Thick:0.##} u thick");
    }

    /// <summary>
    /// The camera's far blur: its pass group count capped at Settings.FarBlur for the visit,
    /// the earlier value put back when the scene unloads.
    /// </summary>
    static void FarBlur()
    {
        // The first call records the current pass group count in farBlurWas and subscribes
        // PutFarBlurBack. Later calls before the unload reuse that record, so the cap is always
        // taken against the original. Example: with an original of 3, FarBlur 1 gives 1 and
        // FarBlur 5 gives 3, so the count never rises.
        var blur = GameCameras.instance != null
            ? GameCameras.instance.GetComponent<LightBlurredBackground>() : null;
        if (blur == null)
        {
            VespaPlugin.Log.LogWarning("room: no far blur to set");
            return;
        }
        if (farBlurWas < 0)
        {
            // the earlier setting: restored on the way out
            farBlurWas = blur.PassGroupCount;
            SceneManager.sceneUnloaded += PutFarBlurBack;
        }
        blur.PassGroupCount = Mathf.Min(farBlurWas, Settings.FarBlur.Value);
        VespaPlugin.Log.LogInfo(
            $"room: far blur {blur.PassGroupCount} groups, was {farBlurWas}");
    }

    /// <summary>
    /// -1 means nothing is recorded and PutFarBlurBack is not subscribed; zero or more means both.
    /// </summary>
    static int farBlurWas = -1;

    static void PutFarBlurBack(Scene gone)
    {
        // Unloads of other scenes are ignored, and the handler stays subscribed until Memory_Red
        // itself unloads. It then unsubscribes and clears the record, so the next visit records
        // afresh.
        if (gone.name != Scene || farBlurWas < 0) return;
        SceneManager.sceneUnloaded -= PutFarBlurBack;
        if (GameCameras.instance != null)
        {
            var blur = GameCameras.instance.GetComponent<LightBlurredBackground>();
            if (blur != null) blur.PassGroupCount = farBlurWas;
        }
        VespaPlugin.Log.LogInfo($"room: far blur put back to {farBlurWas}");
        farBlurWas = -1;
    }

    const string CellPath =
        "Scenery Groups/End Scenery/hive_charm_plinth_0004_1 (1)";
    /// <summary>
    /// The gold-rimmed sprite, built once and reused on later visits. It stays null while Remapped
    /// returns null, so a later visit tries again.
    /// </summary>
    static Sprite gold;

    /// <summary>
    /// Works only on the direct children of the reference cell's parent, matched by sprite name, so
    /// every cell drawn with the same sprite is treated. The order is tint, move nearer, far blur,
    /// then gold rims. FarBlur runs whenever the cell exists, even with CombEdges off.
    /// </summary>
    static void Comb(Scene scene, Arena a)
    {
        GameObject cell = Find(scene, CellPath);
        if (cell == null || cell.GetComponent<SpriteRenderer>() == null)
        {
            VespaPlugin.Log.LogWarning(
                $"room: comb: no honeycomb cell at {CellPath}");
            return;
        }
        Transform comb = cell.transform.parent;
        // The chosen tint applied to every cell of the same sprite.
        Color tint = Tint(Settings.CombTint.Value);
        int tinted = 0;
        string spriteName = cell.GetComponent<SpriteRenderer>().sprite != null
            ? cell.GetComponent<SpriteRenderer>().sprite.name : "";
        foreach (Transform t in comb)
        {
            var sr = t.GetComponent<SpriteRenderer>();
            if (sr != null && sr.sprite != null && sr.sprite.name == spriteName)
            {
                sr.color = tint;
                tinted++;
            }
        }
        VespaPlugin.Log.LogInfo($"room: comb: {tinted} cells tinted {tint}");

        // The cells brought nearer the camera by Settings.CombNear.
        if (Settings.CombNear.Value > 0)
        {
            foreach (Transform t in comb)
            {
                var sr = t.GetComponent<SpriteRenderer>();
                if (sr == null || sr.sprite == null || sr.sprite.name != spriteName) continue;
                Vector3 p = t.position;
                t.position = new Vector3(p.x, p.y, p.z - Settings.CombNear.Value);
            }
        }

        FarBlur();
        // The cells redrawn with gold upper rims (Settings.CombEdges).
        if (!Settings.CombEdges.Value) return;
        if (gold == null)
        {
            gold = Remapped(cell.GetComponent<SpriteRenderer>().sprite);
        }
        Sprite edging = gold;
        if (edging != null)
        {
            Sprite from = cell.GetComponent<SpriteRenderer>().sprite;
            int applied = 0;
            foreach (Transform t in comb)
            {
                var sr = t.GetComponent<SpriteRenderer>();
                if (sr != null && sr.sprite != null
                    && (sr.sprite == from || sr.sprite.name == from.name))
                {
                    sr.sprite = edging;
                    applied++;
                }
            }
            VespaPlugin.Log.LogInfo($"room: comb: {applied} cells drawn with gold upper rims");
        }
    }

    /// <summary>
    /// Parses up to three comma-separated numbers, in the invariant culture, into red, green and
    /// blue, with alpha always 1. Missing parts stay 1, so "0.5" gives (0.5, 1, 1). A part that
    /// fails to parse is set to 0 by TryParse, so "0.5, x" gives (0.5, 0, 1). Parts after the third
    /// are ignored.
    /// </summary>
    static Color Tint(string text)
    {
        string[] parts = text.Split(',');
        float[] v = { 1f, 1f, 1f };
        for (int i = 0; i < 3 && i < parts.Length; i++)
            float.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v[i]);
        return new Color(v[0], v[1], v[2], 1f);
    }

    /// <summary>
    /// The gold rims (Settings.CombEdges): the sprite's own pixels read back from the GPU, its
    /// bright pixels shifted towards gold, and a new sprite built from them with the source's
    /// pivot and geometry.
    /// </summary>
    static Sprite Remapped(Sprite src)
    {
        // Copies just the sprite's region of its texture. The Blit scale is the region's size over
        // the texture's, and its offset the region's corner over the texture's size. The result
        // lands in a w by h linear half-float render texture, which GpuCopy.ReadNow reads back as
        // pixels. A region under 2 pixels in either direction gives null.
        Texture tex = src.texture;
        Rect rect; Vector2 off;
        // textureRect throws for tightly packed sprites; the full rect with zero offset is used in
        // that case.
        try { rect = src.textureRect; off = src.textureRectOffset; }
        catch (System.Exception) { rect = src.rect; off = Vector2.zero; }
        int w = Mathf.RoundToInt(rect.width), h = Mathf.RoundToInt(rect.height);
        if (w < 2 || h < 2) return null;
        var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGBHalf,
            RenderTextureReadWrite.Linear);
        Graphics.Blit(tex, rt,
            new Vector2(rect.width / tex.width, rect.height / tex.height),
            new Vector2(rect.x / tex.width, rect.y / tex.height));
        Color32[] px = GpuCopy.ReadNow(rt, GpuCopy.Encode(tex));
        int rim = 0, graphite = 0;
        float t = 222f;
        // Only opaque pixels with green at least 222 and blue above 0.45 times green change. f
        // ramps from 0 at green 222 to 1 at green 245. Green is pulled toward 217 at most and blue
        // toward 104/140 of itself, both by f, while red and alpha are kept. Example: green 245
        // and blue 200 give f 1, green 217 and blue 149 (200 × 104 / 140 ≈ 148.6).
        for (int i = 0; i < px.Length; i++)
        {
            Color32 c = px[i];
            if (c.a > 0) graphite++;
            if (c.a == 0 || c.g < t || c.b <= 0.45f * c.g) continue;
            float f = Mathf.Clamp01(((float)c.g - t) / 23f);
            float rr = c.g + (Mathf.Min(c.g, 217f) - c.g) * f;
            float gg = c.b + (c.b * 104f / 140f - c.b) * f;
            px[i] = new Color32(c.r, (byte)Mathf.RoundToInt(rr),
                (byte)Mathf.RoundToInt(gg), c.a);
            rim++;
        }
        // A writable Texture2D filtered like the source.
        var outTex = new Texture2D(w, h, TextureFormat.RGBA32, false)
        { name = src.name + " gold rims", wrapMode = TextureWrapMode.Clamp,
          filterMode = tex.filterMode };
        // No mipmaps are updated, and makeNoLongerReadable is false, so the pixels also stay
        // readable on the CPU side.
        outTex.SetPixels32(px); outTex.Apply(false, false);
        // The sprite's pivot shifted by the texture rect's offset, and its geometry remapped
        // through its own vertices.
        Vector2 pivot = src.pivot - off;
        Sprite outSprite = Sprite.Create(outTex, new Rect(0, 0, w, h),
            new Vector2(pivot.x / w, pivot.y / h), src.pixelsPerUnit, 0,
            SpriteMeshType.FullRect);
        outSprite.name = outTex.name;
        var v = src.vertices;
        var mapped = new Vector2[v.Length];
        // The source vertices are in local units around the pivot, so multiplying by pixels per
        // unit and adding the pivot gives pixel positions in the new texture. These are clamped to
        // its bounds before OverrideGeometry, which reuses the source's triangles.
        for (int i = 0; i < v.Length; i++)
            mapped[i] = new Vector2(
                Mathf.Clamp(v[i].x * src.pixelsPerUnit + pivot.x, 0, w),
                Mathf.Clamp(v[i].y * src.pixelsPerUnit + pivot.y, 0, h));
        outSprite.OverrideGeometry(mapped, src.triangles);
        // Both are kept from unused-asset unloading, since gold holds the sprite across scene
        // changes.
        outTex.hideFlags = outSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        VespaPlugin.Log.LogInfo(
            $"room: comb: {src.name} read back {w} x {h} px, {rim} of {graphite} opaque px"
            + $" to gold ({100f * rim / Mathf.Max(1, graphite):0.0} %)");
        return outSprite;
    }

    /// <summary>
    /// Polls each frame, for up to 20 s of scaled time, for a hero that accepts input and stands on
    /// the ground. It then waits StartDelay either way, so a timeout still goes on to the start.
    /// </summary>
    static IEnumerator StartWhenAwake(Arena a)
    {
        float waited = 0;
        while (waited < 20f)
        {
            HeroController hero = HeroController.instance;
            if (hero != null && hero.acceptingInput && hero.cState.onGround) break;
            waited += Time.deltaTime;
            yield return null;
        }
        yield return new WaitForSeconds(Settings.StartDelay.Value);
        // The darkness level set again at her start.
        string how = Settings.Light.Value;
        // The levels match what Light chose: 0 for Level0, Both and OpenSoft, and -1 for Open and
        // OpenFull. AsShipped, MemoryWide and other values leave the level as it is.
        if (how == "Level0" || how == "Both" || how == "OpenSoft")
            DarknessRegion.SetDarknessLevel(0);
        else if (how == "Open" || how == "OpenFull")
            DarknessRegion.SetDarknessLevel(-1);
        // Her item's challenge: the visit waits on it.
        if (Challenge.Presented)
        {
            // With her item's challenge presented, the start is left to Challenge.Ready, and
            // StartNow is not called here.
            yield return Challenge.Ready(a);
            yield break;
        }
        // StartNow is null-checked, and the string is the reason passed to it.
        a.StartNow?.Invoke("Hornet awake in the Hive pocket");
    }

    /// <summary>The memory's own dissolve burst, centred at the given place.</summary>
    public static void Dissolve(Vector3 at)
    {
        if (disappear == null) return;
        disappear.transform.position = at;
        // The root moves twice: first to at, then by the gap between at and the mean position of
        // its particle systems. Example: at (10, 5) with systems averaging (11, 6) after the first
        // move shifts the root by (-1, -1), putting their centre on (10, 5); z stays as first set.
        ParticleSystem[] burst = disappear.GetComponentsInChildren<ParticleSystem>(true);
        // The burst's centre put on the given place.
        if (burst.Length > 0)
        {
            Vector3 centre = Vector3.zero;
            foreach (ParticleSystem ps in burst) centre += ps.transform.position;
            centre /= burst.Length;
            disappear.transform.position += new Vector3(at.x - centre.x, at.y - centre.y, 0);
        }
        disappear.SetActive(true);
        // The kept template itself is played, not a copy, so a second call moves and restarts the
        // same burst.
        foreach (ParticleSystem ps in disappear.GetComponentsInChildren<ParticleSystem>(true))
            ps.Play();
    }

    /// <summary>
    /// A copy of the memory's dissolve burst in place, with its behaviours and audio off,
    /// destroyed after two seconds.
    /// </summary>
    public static void Poof(Vector3 at, float scale)
    {
        // Places the copy's root, not its particles' centre, on at. Hierarchy scaling makes the
        // particles follow localScale, so a scale of 0.5 draws them at half size. The copy is
        // destroyed 2 s after the call.
        if (disappear == null) return;
        GameObject burst = Object.Instantiate(disappear, disappear.transform.parent);
        burst.name = "Vespa Poof";
        // Behaviours and audio sources on the copy are switched off before it activates, so only
        // its particle systems act.
        foreach (Behaviour l in burst.GetComponentsInChildren<Behaviour>(true)) l.enabled = false;
        foreach (AudioSource s in burst.GetComponentsInChildren<AudioSource>(true)) s.enabled = false;
        burst.transform.position = at;
        burst.transform.localScale = Vector3.one * scale;
        burst.SetActive(true);
        foreach (ParticleSystem ps in burst.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            ps.Play();
        }
        Object.Destroy(burst, 2f);
    }

    /// <summary>
    /// A copy of the memory's dissolve burst at a cell's place, its particles cleared after
    /// <paramref name="seconds"/> and the copy destroyed shortly after, audio and behaviours off.
    /// </summary>
    public static void DissolveAt(Vector3 at, float scale, float seconds)
    {
        // Combines Dissolve's centring with Poof's scaling. The centring runs after localScale is
        // set, so it uses the scaled positions. CutAfter clears the particles at seconds, and the
        // copy is destroyed 0.1 s later: with seconds 1.5, cleared at 1.5 s and gone at 1.6 s.
        if (disappear == null) return;
        GameObject cut = Object.Instantiate(disappear, disappear.transform.parent);
        cut.name = "Vespa Cell Dissolve";
        foreach (Behaviour l in cut.GetComponentsInChildren<Behaviour>(true)) l.enabled = false;
        foreach (AudioSource s in cut.GetComponentsInChildren<AudioSource>(true)) s.enabled = false;
        cut.transform.position = at;
        cut.transform.localScale = Vector3.one * scale;
        ParticleSystem[] burst = cut.GetComponentsInChildren<ParticleSystem>(true);
        if (burst.Length > 0)
        {
            Vector3 centre = Vector3.zero;
            foreach (ParticleSystem ps in burst) centre += ps.transform.position;
            centre /= burst.Length;
            cut.transform.position += new Vector3(at.x - centre.x, at.y - centre.y, 0);
        }
        cut.SetActive(true);
        foreach (ParticleSystem ps in burst)
        {
            var main = ps.main;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            ps.Play();
        }
        cut.AddComponent<CutAfter>().Seconds = seconds;
        Object.Destroy(cut, seconds + 0.1f);
    }

    /// <summary>
    /// The memory's backing on or off, centred on the camera when on (its own colour, or white).
    /// Returns its sorting layer and order, or null when there is no backing.
    /// </summary>
    public static (int layer, int order)? Backing(bool on, bool white = false)
    {
        // Returns null only without a backing. A backing without a SpriteRenderer reports layer 0
        // and order 50.
        if (backing == null) return null;
        var sr = backing.GetComponent<SpriteRenderer>();
        if (on)
        {
            // Centred on the camera.
            Camera cam = GameCameras.instance != null
                ? GameCameras.instance.mainCamera : Camera.main;
            // Placed at the camera's x and y at z 5; with no camera found it keeps its last place.
            if (cam != null)
                backing.transform.position = new Vector3(
                    cam.transform.position.x, cam.transform.position.y, 5f);
            if (sr != null)
            {
                // The first call with a renderer stores its colour in backingColor. Later calls
                // restore from that, so white and the own colour can alternate without losing the
                // original.
                Color oldColor = backingColor ?? (backingColor = sr.color).Value;
                sr.color = white ? Color.white : oldColor;
            }
        }
        backing.SetActive(on);
        return sr != null
            ? (sr.sortingLayerID, sr.sortingOrder)
            : (0, 50);
    }

    /// <summary>
    /// The backing as a wipe: with a colour, raised onto the HUD layer in that colour; without
    /// one, off again with its sorting and colour restored.
    /// </summary>
    public static bool Wipe(Color? colour)
    {
        // Returns false only when there is no backing. A null colour turns the backing off and, if
        // a wipe is in force, restores its sorting and original colour. With a colour, ??= saves
        // sorting and colour only when they are not already saved, so two wipes in a row still
        // restore the pre-wipe values.
        if (backing == null) return false;
        var sr = backing.GetComponent<SpriteRenderer>();
        if (colour == null)
        {
            backing.SetActive(false);
            if (sr != null && wipeWas != null)
            {
                sr.sortingLayerID = wipeWas.Value.layer;
                sr.sortingOrder = wipeWas.Value.order;
                if (backingColor != null) sr.color = backingColor.Value;
            }
            wipeWas = null;
            return true;
        }
        Camera cam = GameCameras.instance != null
            ? GameCameras.instance.mainCamera : Camera.main;
        if (cam != null)
            backing.transform.position = new Vector3(
                cam.transform.position.x, cam.transform.position.y, 5f);
        if (sr != null)
        {
            backingColor ??= sr.color;
            wipeWas ??= (sr.sortingLayerID, sr.sortingOrder);
            // While wiping, the backing sits on the HUD sorting layer at order 30.
            sr.sortingLayerName = "HUD";
            sr.sortingOrder = 30;
            sr.color = colour.Value;
        }
        backing.SetActive(true);
        return true;
    }

    /// <summary>The memory's resident object in the staged scene.</summary>
    public static GameObject Resident() =>
        arena != null ? Find(arena.gameObject.scene, Timeline) : null;

    /// <summary>
    /// An inactive copy of an object under the memory's resident, its behaviours and children off.
    /// </summary>
    public static GameObject CopyOf(string under)
    {
        // Returns null before any staging, or when the path under Timeline is missing. Only the
        // root's own behaviours are disabled and its direct children deactivated; deeper objects
        // keep their own state but stay hidden under their inactive parents.
        if (arena == null) return null;
        GameObject source = Find(arena.gameObject.scene, Timeline + "/" + under);
        if (source == null)
        {
            VespaPlugin.Log.LogWarning($"room: no {Timeline}/{under} in the scene");
            return null;
        }
        GameObject copy = Object.Instantiate(source, arena.transform, true);
        copy.name = "Vespa Ending " + under;
        foreach (Behaviour b in copy.GetComponents<Behaviour>())
            b.enabled = false;
        foreach (Transform child in copy.transform)
            child.gameObject.SetActive(false);
        copy.SetActive(false);
        return copy;
    }

    /// <summary>
    /// The same cutscene object whose backing child Staged copies as the backing; Clashes copies
    /// the whole object.
    /// </summary>
    const string ClashPath =
        "Memory Control/hive_memory/vespa_pre_memory_cutscene";
    /// <summary>
    /// Kneel plays this clip from KneelFrame and pauses there until RiseAfterFade resumes it.
    /// </summary>
    const string RiseClip = "Prostrate Rise";
    const int KneelFrame = 3;
    public const float ClashReveal = 1.975f;
    public const float ClashLength = 2;
    const float FadeIn = 0.6f;
    /// <summary>
    /// Thickness of the walls and ceiling in world units. Box and Roof offset by half of it so
    /// their inner faces stay on the given lines.
    /// </summary>
    const float Thick = 10f;
    /// <summary>How high the climbable wall goes.</summary>
    public const float ClimbTop = 717.66f;
    /// <summary>
    /// How far the spike trigger reaches past the wall face into the room.
    /// </summary>
    const float SpikeReach = 0.15f;
    public const int SpikeDamage = 2;

    /// <summary>
    /// Seconds of rise clip left after the kneel frame, or 0 when Kneel found no usable clip;
    /// WakeUp's wait reads it.
    /// </summary>
    static float riseLeft;

    /// <summary>
    /// Her wake-up for the visit: a fade in from the screen's colour, Hornet kneeling and then
    /// standing up through it, in control afterwards.
    /// </summary>
    public static void WakeUp(PlayMakerFSM fsm)
    {
        // Does nothing unless this visit was staged, and adds its state only once to a given
        // machine.
        if (!StagedNow) return;
        if (fsm.Fsm.GetState("Vespa Wake") != null) return; // once
        FsmState wake = fsm.AddState("Vespa Wake");
        // Enter runs in order: the memory's marks are undone, the window turns on for her item's
        // visit, riseLeft is reset, Hornet's renderer is turned on and she kneels. The screen then
        // fades from its current colour to the same colour at alpha 0 over FadeIn (0.6 s).
        wake.AddAction(new Do
        {
            What = "",
            Enter = () =>
            {
                UndoMemoryControl();
                // A visit by her item keeps the window on from her wake-up.
                if (Challenge.Presented && lockObject != null)
                {
                    lockObject.SetActive(true);
                    VespaPlugin.Log.LogInfo(
                        "room: the camera's window on at her wake-up (a visit by her item)");
                }
                // Reset before Kneel, so a missing clip leaves 0 and the wait falls back to 0.4 s.
                riseLeft = 0f;
                HeroController hero = HeroController.instance;
                if (hero != null)
                {
                    var mesh = hero.GetComponent<MeshRenderer>();
                    if (mesh != null) mesh.enabled = true;
                    var anim = hero.GetComponent<tk2dSpriteAnimator>();
                    if (anim != null) Kneel(anim);
                    VespaPlugin.Log.LogInfo($"room: Hornet shown before the fade-in");
                }
                Color ended = ScreenFaderUtils.GetColour();
                Color faded = ended;
                faded.a = 0;
                ScreenFaderUtils.Fade(ended, faded, FadeIn);
            },
        });
        // The fade, then her clip's remaining rise.
        wake.AddAction(Steps.After(() => riseLeft > 0 ? FadeIn + riseLeft : 0.4f));
        // When the wait ends, FINISHED leads on to the machine's Regain Control state.
        wake.AddTransition("FINISHED", "Regain Control");
        // Take Control's FINISHED is rerouted to the new state, so the wake-up runs between Take
        // Control and Regain Control.
        fsm.ChangeTransition("Take Control", "FINISHED", "Vespa Wake");
        VespaPlugin.Log.LogInfo(
            $"room: the Hive memory's wake-up cut short (no Timeline): Hornet wakes in control");
    }

    /// <summary>
    /// Hornet paused at her rise clip's kneel frame, the rise resumed after the fade.
    /// Missing clip: her Idle stands instead.
    /// </summary>
    static void Kneel(tk2dSpriteAnimator anim)
    {
        tk2dSpriteAnimationClip rise = anim.GetClipByName(RiseClip);
        // The clip needs more than KneelFrame frames and a positive fps. Otherwise she plays Idle
        // if it exists, and riseLeft stays 0.
        if (rise == null || rise.frames == null
            || rise.frames.Length <= KneelFrame || rise.fps <= 0)
        {
            if (anim.GetClipByName("Idle") != null) anim.Play("Idle");
            VespaPlugin.Log.LogWarning(
                $"room: no \"{RiseClip}\" in Hornet's library: she stands in Idle");
            return;
        }
        anim.PlayFromFrame(rise, KneelFrame);
        anim.Pause();
        // Frames left from the kneel frame are divided by the clip's fps as a float. An 11-frame
        // clip at 12 fps gives (11 - 3) / 12 ≈ 0.67 s, so WakeUp waits 0.6 + 0.67 ≈ 1.27 s.
        riseLeft = (rise.frames.Length - KneelFrame) / rise.fps;
        Runner.Run(RiseAfterFade(anim, rise));
        VespaPlugin.Log.LogInfo(
            $"room: Hornet kneels ({RiseClip} frame {KneelFrame}) under the fade; she stands up"
            + $" in {riseLeft:0.00} s after it");
    }

    static IEnumerator RiseAfterFade(tk2dSpriteAnimator anim, tk2dSpriteAnimationClip rise)
    {
        yield return new WaitForSeconds(Room.FadeIn);
        // Resumes only if the animator still exists and is still on the rise clip, so a clip
        // change during the fade is left standing.
        if (anim == null || anim.CurrentClip != rise) yield break;
        anim.Resume();
        VespaPlugin.Log.LogInfo($"room: Hornet stands up");
    }

    public static readonly Color MemoryRed =
        new Color(0.73f, 0.18f, 0.19f, 1f);

    /// <summary>
    /// Only the FSMs on the Memory Control root object itself are looked at, and only those named
    /// "Memory Control" or "Music Start" are disabled and counted.
    /// </summary>
    static void StandDownMemoryControl(Scene scene)
    {
        GameObject control = Find(scene, "Memory Control");
        if (control == null)
        {
            VespaPlugin.Log.LogWarning(
                "room: no Memory Control in the scene; nothing of the Red Memory's machine to stand down");
            return;
        }
        int off = 0;
        foreach (PlayMakerFSM m in control.GetComponents<PlayMakerFSM>())
        {
            // "Memory Control" and "Music Start" both stand down.
            if (m.FsmName != "Memory Control" && m.FsmName != "Music Start") continue;
            m.enabled = false;
            off++;
        }
        VespaPlugin.Log.LogInfo(
            $"room: the Red Memory's own machine stood down on her visit"
            + $" ({off} of Memory Control's machines off)");
    }

    /// <summary>
    /// What the Red Memory changed, put back at her wake-up: the inventory unlocked, her tools
    /// active, and her silk taken back to what she came in with.
    /// </summary>
    public static void UndoMemoryControl()
    {
        // Each change is made only when needed and named in the log; a temporary crest is reported
        // but left on.
        PlayerData pd = PlayerData.instance;
        if (pd == null) return;
        var went = new System.Collections.Generic.List<string>();
        if (pd.disableInventory) { pd.disableInventory = false; went.Add("inventory unlocked"); }
        if (ToolItemManager.ActiveState == ToolsActiveStates.Cutscene)
        {
            ToolItemManager.SetActiveState(ToolsActiveStates.Active);
            went.Add("tools active");
        }
        if (pd.IsCurrentCrestTemp) went.Add($"a temporary crest is on ({pd.CurrentCrestID}): NOT undone");
        // Her silk back to what she came in with.
        if (pd.HasStoredMemoryState
            && HeroController.instance is HeroController hero
            && pd.silk > pd.PreMemoryState.Silk)
        {
            // Takes the excess over her stored silk, reading a negative stored value as 0. Stored
            // 3 and current 9 takes 6. Nothing is taken without a stored memory state, a hero, or
            // more silk than she came in with.
            hero.TakeSilk(pd.silk - Mathf.Max(0, pd.PreMemoryState.Silk));
            went.Add($"silk back to {pd.silk} (it came in with {pd.PreMemoryState.Silk})");
        }
        VespaPlugin.Log.LogInfo(
            $"room: the thread memory's marks at her wake-up: {(went.Count > 0 ? string.Join(", ", went) : "none")}");
    }

    // The memory's own camera lock, brought along for a visit's duration.
    static GameObject lockObject;

    /// <summary>The memory's lock (the scene copy) on the resident.</summary>
    public static CameraLockArea Window =>
        lockObject != null ? lockObject.GetComponent<CameraLockArea>() : null;

    /// <summary>The louder of the camera's two locks: her strip's and the middle's.</summary>
    public static int LockPriority =>
        Mathf.Max(
            Window != null ? Window.priority : 0,
            stillMiddle != null ? stillMiddle.priority : 0);

    /// <summary>
    /// The lock copy made by MakeStillMiddle. It is null when no copy could be made, and
    /// LockPriority then uses the window's priority alone.
    /// </summary>
    static CameraLockArea stillMiddle;

    /// <summary>
    /// The copy is a child of the room lock with world position kept, so it works only while the
    /// lock is active and goes with it. Its trigger is 8.928 by 30 world units, twice StillHalf (2
    /// × 4.464) wide, centred on x 864.7, y 719. It is sized and offset against lossy scale as in
    /// Staged, and its lock pins the camera's x to 864.7.
    /// </summary>
    static void MakeStillMiddle(GameObject roomLock, CameraLockArea window)
    {
        GameObject middle = Object.Instantiate(roomLock, roomLock.transform, true);
        middle.name = "Vespa Camera Still Middle";
        middle.SetActive(true); // disabled as a copy of an inactive object
        stillMiddle = middle.GetComponent<CameraLockArea>();
        BoxCollider2D box = middle.GetComponent<BoxCollider2D>();
        if (box == null || stillMiddle == null)
        {
            VespaPlugin.Log.LogWarning(
                "room: the camera's still middle has no trigger or lock; the camera follows"
                + " Hornet across its whole window");
            // A copy missing its trigger or its lock is destroyed, and stillMiddle is cleared.
            Object.Destroy(middle);
            stillMiddle = null;
            return;
        }
        Vector3 at = middle.transform.position;
        Vector3 scale = middle.transform.lossyScale;
        // The trigger StillHalf each side of the middle.
        box.size = new Vector2(
            8.928f / Mathf.Abs(scale.x),
            30f / Mathf.Abs(scale.y));
        box.offset = new Vector2(
            (CameraMiddle - at.x) / scale.x,
            (719f - at.y) / scale.y);
        stillMiddle.cameraXMin = stillMiddle.cameraXMax = CameraMiddle; // still, whatever its strip
        stillMiddle.priority = window.priority + 1; // louder than the window
        VespaPlugin.Log.LogInfo(
            $"room: the camera still at x {CameraMiddle:0.00} while Hornet is within"
            + $" {StillHalf:0.00} u of it, its window {CameraLeft:0.00}-{CameraRight:0.00} past that"
            + $" (priority {stillMiddle.priority} over {window.priority}; {middle.transform.childCount} children,"
            + $" {middle.GetComponents<Component>().Length} parts)");
    }

    /// <summary>Her win: the lock back on.</summary>
    public static void Won()
    {
        // The room is told first. The lock then turns on, bringing the still middle with it as its
        // child.
        room?.Won();
        if (lockObject != null) lockObject.SetActive(true);
    }

    /// <summary>
    /// The memory's clashes played once: a copy of the kept template, centred on the camera by
    /// its backing, optionally without Hornet's yells and skipped ahead, destroyed when done.
    /// </summary>
    public static bool Clashes(float skip = 0f, bool yells = true)
    {
        // Returns false without a template. The copy keeps the template's world placement, then
        // shifts in x and y by the camera's position minus its backing child's, so the backing
        // lands on the camera centre. Without a camera or backing, it stays where the cutscene
        // was.
        if (clashTemplate == null) return false;
        GameObject clashes = Object.Instantiate(clashTemplate, clashTemplate.transform.parent, true);
        clashes.name = "Vespa Clashes";
        if (!yells)
        {
            // Yell sources are matched by object name prefix, and each is kept from playing on
            // awake, muted and disabled before the copy activates.
            foreach (AudioSource src in clashes.GetComponentsInChildren<AudioSource>(true))
                if (src.gameObject.name.StartsWith("Audio Hornet Yell"))
                {
                    src.playOnAwake = false; src.mute = true; src.enabled = false;
                }
        }
        // The clashes' backing on the camera.
        Camera cam = GameCameras.instance != null
            ? GameCameras.instance.mainCamera : Camera.main;
        Transform clashBacking = clashes.transform.Find("backing");
        if (cam != null && clashBacking != null)
        {
            Vector3 d = new Vector3(cam.transform.position.x - clashBacking.position.x,
                cam.transform.position.y - clashBacking.position.y, 0f);
            clashes.transform.position += d;
        }
        clashes.SetActive(true);
        // Each active Animator is advanced by skip seconds in one Update, and the copy's lifetime
        // shrinks by the same amount: skip 0.5 destroys it after 1.5 s.
        if (skip > 0f) foreach (Animator anim in clashes.GetComponentsInChildren<Animator>())
            anim.Update(skip);
        Object.Destroy(clashes, 2f - skip);
        VespaPlugin.Log.LogInfo(
            $"room: the memory's clashes played at x {clashes.transform.position.x:0.00},"
            + $" y {clashes.transform.position.y:0.00}"
            + (skip > 0f ? $", {skip:0.00} s in" : ""));
        return true;
    }

    /// <summary>
    /// Splits the path at its first slash: the part before names a root object, and the rest goes
    /// to Transform.Find under it. Roots with that name are tried in turn until one has the child
    /// path. "Memory Control/hive_memory" looks for root "Memory Control" and child "hive_memory".
    /// An invalid scene gives null.
    /// </summary>
    static GameObject Find(Scene s, string path)
    {
        if (!s.IsValid()) return null;
        int slash = path.IndexOf('/');
        string rootName = slash < 0 ? path : path.Substring(0, slash);
        foreach (GameObject root in s.GetRootGameObjects())
        {
            if (root.name != rootName) continue;
            if (slash < 0) return root;
            Transform found = root.transform.Find(path.Substring(slash + 1));
            if (found != null) return found.gameObject;
        }
        return null;
    }

    /// <summary>Stops and clears its particles once its time is up.</summary>
    sealed class CutAfter : MonoBehaviour
    {
        /// <summary>
        /// Set by DissolveAt right after adding the component.
        /// </summary>
        public float Seconds;
        float t;

        /// <summary>
        /// Counts scaled time each frame. Once Seconds is reached, it stops emission and clears
        /// every active child particle system, then disables itself so it acts only once.
        /// Destroying the object is left to DissolveAt's timed Destroy.
        /// </summary>
        void Update()
        {
            t += Time.deltaTime;
            if (t < Seconds) return;
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>())
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            enabled = false;
        }
    }
}
