/*
 * Lowers the player's maximum health during a boss fight and covers the lost slots on the health
 * display with drawn, chained masks. Harmony patches clamp the CurrentMaxHealth getter and
 * AddHealth to a static cap; the saved values are only compared against a snapshot. Each hit goes
 * through Masks, which lowers the cap, snapshots once per seal and hooks the hero's exit events.
 * Pend then waits for the HUD orbs to rest, and LayDrawn builds a Mark per slot plus one ChainRun.
 * A Watch component on the boss object drives the per-frame work. Lift undoes everything on any
 * exit, and all state is static, so only one seal exists at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BossKit;
using BossKit.Core;
using BossKit.World;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Vespa.World;
using Object = UnityEngine.Object;

namespace Vespa.Boss;

// Restrict: a ceiling on her soul masks while the boss is up, lowered by the
// hits it is given, and back to the true maximum on every way out. Only the
// CurrentMaxHealth read and AddHealth are clamped; the saved values are
// compared against a baseline and never written.
internal static class Restrict
{
    /// <summary>
    /// Zero means no seal; while a seal is on, Masks keeps the cap at 1 or more, and Lift sets it
    /// back to 0.
    /// </summary>
    public static bool On => cap > 0;
    internal static int Cap => cap;

    private static int cap;
    /// <summary>
    /// Saved values taken at the first hit of a seal; Lift and BeforeSave compare against it, and
    /// Lift clears it.
    /// </summary>
    private static Snapshot snap;
    private static Kit kit;
    /// <summary>
    /// The boss and the true maximum from the latest hit, kept until PendTick lays the drawn masks;
    /// pendReal is the highest slot LayDrawn covers.
    /// </summary>
    private static Kit pendKit;
    private static int pendReal;

    /// <summary>
    /// Clip key, requested in BindDrawn and played by PlayChainSound when a chain run flashes.
    /// </summary>
    private const string ChainSound = "silk_lift_grab_chain_grab";

    public static void Bind(ConfigFile c)
    {
        BindDrawn(c, "7. Restriction");
    }

    /// <summary>
    /// Patches are applied once here. The teardown hook runs a quiet Lift, so a reload removes
    /// drawn masks at once instead of playing their break.
    /// </summary>
    public static void Init(Harmony h)
    {
        h.PatchAll(typeof(Patches));
        Kit.OnTeardown("restriction", () => Lift("hot reload", true));
        // Cut as the chain breaks, drawn from the game.
        Borrow.Ask<AudioClip>("chain_cut", "sfxstatic_assets_chain");
    }

    /// <summary>
    /// Only the GameManager's current PlayerData is clamped; any other PlayerData instance passes
    /// through the patches unchanged.
    /// </summary>
    private static bool Live(PlayerData pd) =>
        GameManager.instance != null && pd == GameManager.instance.playerData;

    /// <summary>
    /// Each call lowers the cap by n hits from the current cap, or from the true maximum when no
    /// cap is set. It returns at once on zero or negative n, or when there is no PlayerData or
    /// hero.
    /// </summary>
    public static void Masks(Kit k, int n)
    {
        PlayerData pd = PlayerData.instance;
        HeroController hero = HeroController.instance;
        if (pd == null || hero == null || n <= 0)
            return;
        // The HUD is still drawing its orbs: hold the hit until it rests.
        if (!landing && HudSettling(RealMax(pd)))
        {
            heldBack += n;
            heldKit = k;
            // Held hits are only ticked by a Watch, so one is attached here even before Begin has
            // run.
            if (k.Self.GetComponent<Watch>() == null)
                k.Self.AddComponent<Watch>();
            return;
        }
        Begin(k);
        int real = RealMax(pd);
        // Example: true maximum 5 and no cap, n = 1 gives a cap of 4; a later n = 2 gives 2; a
        // further n = 3 stops at the floor of 1.
        cap = Mathf.Max(1, (cap > 0 ? cap : real) - n);
        // Current health is cut down at once so it never stands above the new ceiling.
        if (pd.health > cap)
            pd.health = cap;
        Pend(k, real);
    }

    /// <summary>
    /// The boss is updated on every hit. The snapshot and the hero event hooks are set only while
    /// snap is null, so repeated hits never subscribe twice. The hero is not null-checked here
    /// because Masks already checked it.
    /// </summary>
    private static void Begin(Kit k)
    {
        kit = k;
        if (snap != null || PlayerData.instance == null)
            return;
        snap = Snapshot.Take(PlayerData.instance);
        HeroController hero = HeroController.instance;
        hero.OnDeath += OnDeath;
        hero.HeroLeavingScene += OnLeaving;
        hero.OnHazardDeath += OnHazard;
        if (k.Self.GetComponent<Watch>() == null)
            k.Self.AddComponent<Watch>();
    }

    private static void OnDeath() => Lift("Hornet's death");

    private static void OnLeaving() => Lift("a room change");

    private static void OnHazard() => Lift("a hazard");

    /// <summary>
    /// Drops any held hit but keeps the cap, snapshot and drawn masks in place. With timed set,
    /// LiftLate lifts after three real seconds unless another exit has lifted first. Untimed, the
    /// lift is left to another caller.
    /// </summary>
    public static void HoldForHudOut(bool timed = true)
    {
        heldBack = 0;
        heldKit = null;
        heldSince = -1f;
        if (!On && snap == null)
            return;
        VespaPlugin.Log.LogInfo("restrict: her death: the seal held until "
            + (timed ? "the ending takes the HUD out" : "the win's fade to black"));
        if (timed)
            Runner.Run(LiftLate());
    }

    /// <summary>
    /// Common exit for every way out. It returns early when neither a cap nor a snapshot is set, so
    /// a second call after a lift does nothing.
    /// </summary>
    public static void Lift(string way, bool quiet = false)
    {
        heldBack = 0;
        heldKit = null;
        heldSince = -1f;
        if (!On && snap == null)
            return;
        bool wasCapped = cap > 0;
        // The cap is cleared before anything else, so the HUD events and the CurrentMaxHealth
        // value in the log see the true maximum.
        cap = 0;
        HudAppearing = false;
        PlayerData pd = PlayerData.instance;
        HeroController hero = HeroController.instance;
        if (hero != null)
        {
            // Unsubscribing a handler that was never added is harmless for C# events, so this also
            // holds when Begin never subscribed.
            hero.OnDeath -= OnDeath;
            hero.HeroLeavingScene -= OnLeaving;
            hero.OnHazardDeath -= OnHazard;
        }
        // quiet destroys the drawn masks outright; otherwise each Mark plays its break animation
        // and then destroys itself.
        LiftDrawn(quiet);
        // The HUD is only nudged when a cap had really been set.
        if (wasCapped)
            HudChanged();
        // Differs returns an empty string when every saved value matches. A change is logged as an
        // error naming each field as old > new.
        string changed = pd != null && snap != null ? snap.Differs(pd) : "";
        string line = string.Format(
            "restrict: off ({0}){1}; baseline {2}; now CurrentMaxHealth {3}, CurrentSilkMax {4}",
            way,
            wasCapped ? " masks" : "",
            changed.Length == 0 ? "as it was" : "CHANGED: " + changed,
            pd != null ? pd.CurrentMaxHealth : -1,
            pd != null ? pd.CurrentSilkMax : -1);
        if (changed.Length > 0)
            VespaPlugin.Log.LogError(line);
        else
            VespaPlugin.Log.LogInfo(line);
        snap = null;
    }

    // The true maximum: the getter read once with the cap out of the way.
    private static int RealMax(PlayerData pd)
    {
        int held = cap;
        cap = 0;
        int real = pd.CurrentMaxHealth;
        cap = held;
        return real;
    }

    /// <summary>
    /// Sends the three HUD events now and queues two repeats 0.15 s and 0.6 s later in unscaled
    /// time. A later call replaces any repeats still pending.
    /// </summary>
    private static void HudChanged()
    {
        EventRegister.SendEvent("CHARM INDICATOR CHECK", null);
        EventRegister.SendEvent("HUD FRAME CHANGED", null);
        EventRegister.SendEvent("HEALTH UPDATE", null);
        resend = [Time.unscaledTime + 0.15f, Time.unscaledTime + 0.6f];
    }

    // The same events again a little later, for a HUD that was still busy.
    private static void Resend()
    {
        if (resend.Length == 0)
            return;
        bool waiting = false;
        for (int i = 0; i < resend.Length; i++)
        {
            if (resend[i] <= 0f || Time.unscaledTime < resend[i])
            {
                waiting |= resend[i] > 0f;
                continue;
            }
            resend[i] = 0f;
            EventRegister.SendEvent("CHARM INDICATOR CHECK", null);
            EventRegister.SendEvent("HUD FRAME CHANGED", null);
            EventRegister.SendEvent("HEALTH UPDATE", null);
        }
        if (!waiting && resend.All(t => t <= 0f))
            resend = [];
    }

    // The game's own HUD gameObject for each orb slot, keyed by its
    // "Health Number"; the FSM list is rebuilt per scene.
    internal static Dictionary<int, GameObject> HudMasks()
    {
        int scene = SceneManager.GetActiveScene().handle;
        if (hudFound.Count == 0 || scene != hudScene || hudFound.Exists(h => h.Item1 == null))
        {
            hudScene = scene;
            hudFound.Clear();
            foreach (PlayMakerFSM fsm in Object.FindObjectsByType<PlayMakerFSM>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (fsm == null || fsm.FsmName != "health_display")
                    continue;
                FsmInt number = fsm.FsmVariables.FindFsmInt("Health Number");
                if (number != null)
                    hudFound.Add(new ValueTuple<PlayMakerFSM, FsmInt>(fsm, number));
            }
        }
        hudNow.Clear();
        foreach ((PlayMakerFSM fsm, FsmInt number) in hudFound)
        {
            if (fsm.gameObject.activeInHierarchy && number.Value > 0 && !hudNow.ContainsKey(number.Value))
                hudNow[number.Value] = fsm.gameObject;
        }
        return hudNow;
    }

    /// <summary>
    /// Makes a child sprite from a tk2d collection. Each order step moves it 0.002 toward the
    /// camera and one sorting step above the reference renderer. It returns null when there is no
    /// collection or when the drawing is missing, and logs the missing name.
    /// </summary>
    private static tk2dSprite Sprite(GameObject parent, string name, tk2dSpriteCollectionData from, string drawing, int order, MeshRenderer reference = null)
    {
        if (from == null)
            return null;
        int id = from.GetSpriteIdByName(drawing, -1);
        if (id < 0)
        {
            VespaPlugin.Log.LogWarning("restrict: no drawing " + drawing);
            return null;
        }
        GameObject go = new(name);
        go.layer = parent.layer;
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = new Vector3(0f, 0f, -0.002f * order);
        tk2dSprite sprite = tk2dBaseSprite.AddComponent<tk2dSprite>(go, from, id);
        MeshRenderer sortBy = reference != null ? reference : parent.GetComponent<MeshRenderer>();
        if (sortBy != null)
        {
            MeshRenderer own = go.GetComponent<MeshRenderer>();
            if (own != null)
            {
                own.sortingLayerID = sortBy.sortingLayerID;
                own.sortingOrder = sortBy.sortingOrder + order;
            }
        }
        return sprite;
    }

    // The HUD's blue-health burst must not spill over the sealed slots:
    // fresh particles right of the first sealed orb are killed at birth.
    private static void NoOverblueOnSealed()
    {
        if (cap <= 0)
        {
            overblueCap = 0;
            return;
        }
        if (overblueCap != cap || overblue.Count == 0 || overblue.Exists(p => p == null))
        {
            overblueCap = cap;
            overblue.Clear();
            sealedFromX = float.PositiveInfinity;
            Dictionary<int, GameObject> masks = HudMasks();
            // With no orb at cap + 1 (the cap covers every shown orb) the list stays empty and the
            // rebuild is tried again next frame.
            if (!masks.TryGetValue(1, out GameObject first) || !masks.TryGetValue(cap + 1, out GameObject firstSealed))
                return;
            // The bar is the first orb's grandparent, and only particle systems below it are
            // searched.
            Transform bar = first.transform.parent?.parent;
            if (bar is null)
                return;
            // With only one orb shown there is no spacing to measure, so 0.8 units is used.
            float gap = masks.TryGetValue(2, out GameObject second)
                ? Mathf.Abs(second.transform.position.x - first.transform.position.x)
                : 0.8f;
            sealedFromX = firstSealed.transform.position.x - gap * 0.5f;
            foreach (ParticleSystem ps in bar.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Walks from each system up to the bar, so a system nested anywhere under a
                // Blue_Health_Overblue_HUD object counts.
                for (Transform t = ps.transform; t != null && t != bar; t = t.parent)
                {
                    if (t.name.StartsWith("Blue_Health_Overblue_HUD"))
                    {
                        overblue.Add(ps);
                        break;
                    }
                }
            }
        }
        foreach (ParticleSystem ps in overblue)
        {
            if (ps == null || ps.particleCount == 0)
                continue;
            // The buffer grows to the system's maxParticles so GetParticles can return every live
            // particle.
            if (overblueBuf.Length < ps.main.maxParticles)
                overblueBuf = new ParticleSystem.Particle[ps.main.maxParticles];
            int count = ps.GetParticles(overblueBuf);
            ParticleSystem.MainModule main = ps.main;
            // Particle positions are in simulation space. Local and custom spaces are turned into
            // world positions through their transform, and world space is used as it is.
            Transform space = main.simulationSpace == ParticleSystemSimulationSpace.Local ? ps.transform
                : main.simulationSpace == ParticleSystemSimulationSpace.Custom ? main.customSimulationSpace
                : null;
            bool changed = false;
            for (int i = 0; i < count; i++)
            {
                // Only particles at most 0.05 s old are checked; older ones are left alone.
                if (overblueBuf[i].startLifetime - overblueBuf[i].remainingLifetime > 0.05f)
                    continue;
                float x = space != null ? space.TransformPoint(overblueBuf[i].position).x : overblueBuf[i].position.x;
                if (x < sealedFromX)
                    continue;
                // A killed particle gets zero lifetime and a transparent colour, and the buffer is
                // written back only when something changed.
                overblueBuf[i].remainingLifetime = 0f;
                overblueBuf[i].startColor = new Color32(0, 0, 0, 0);
                changed = true;
            }
            if (changed)
                ps.SetParticles(overblueBuf, count);
        }
    }

    // --- drawn ---------------------------------------------------------------

    private static int heldBack;
    /// <summary>
    /// True only while HeldBackTick replays held hits through Masks.
    /// </summary>
    private static bool landing;
    private static Kit heldKit;

    // Pixel width of the mask art's frame, and its height; one frame of the
    // drawn animations is 1/MaskPx seconds.
    private const float MaskPx = 60f;
    private const float MaskPy = 96f;

    /// <summary>
    /// The defaults are in frames at 60 per second, except ChainSoundCut, which is the number of
    /// seconds before the sound fades.
    /// </summary>
    private static void BindDrawn(ConfigFile c, string s)
    {
        chainSoundPitch = c.Bind(s, "ChainSoundPitch", 1f, "");
        chainSoundVolume = c.Bind(s, "ChainSoundVolume", 0.05f, "");
        chainLinkFrames = c.Bind(s, "ChainLinkFrames", 1f, "");
        chainFlashFrames = c.Bind(s, "ChainFlashFrames", 4f, "");
        chainRunAfter = c.Bind(s, "ChainRunAfter", 3f, "");
        chainSoundCut = c.Bind(s, "ChainSoundCut", 0.5f, "");
        Borrow.Ask<AudioClip>(ChainSound, "sfxstatic_assets_areacog");
    }

    private static void PlayChainSound()
    {
        // The fallbacks differ from the bound defaults and only apply when BindDrawn has not run.
        PlayCut(ChainSound,
            chainSoundPitch?.Value ?? 1.2f,
            chainSoundVolume?.Value ?? 0.5f,
            chainSoundCut?.Value ?? 0.4f);
    }

    /// <summary>
    /// Refreshed by CheckAppearing from PendTick, at most every 0.05 s, and false whenever no cap
    /// is set.
    /// </summary>
    internal static bool HudAppearing { get; private set; }

    private static void CheckAppearing()
    {
        if (Time.unscaledTime - appearChecked < 0.05f)
            return;
        appearChecked = Time.unscaledTime;
        HudAppearing = cap > 0 && HudMasks().Values.Any(m =>
        {
            PlayMakerFSM fsm = m.GetComponents<PlayMakerFSM>().FirstOrDefault(x => x.FsmName == "health_display");
            return fsm != null && Appearing.Contains(fsm.ActiveStateName);
        });
    }

    /// <summary>
    /// True when any orb numbered up to real sits in an Appearing state; higher slots are ignored.
    /// It does not depend on the cap, so Masks can call it before the first hit sets one.
    /// </summary>
    internal static bool HudSettling(int real)
    {
        return HudMasks().Any(kv =>
        {
            if (kv.Key > real)
                return false;
            PlayMakerFSM fsm = kv.Value.GetComponents<PlayMakerFSM>().FirstOrDefault(x => x.FsmName == "health_display");
            return fsm != null && Appearing.Contains(fsm.ActiveStateName);
        });
    }

    // A hit held back while the HUD appears lands once it rests, or after
    // ten seconds whatever it is doing.
    private static void HeldBackTick()
    {
        if (heldBack <= 0 || heldKit == null)
        {
            heldSince = -1f;
            return;
        }
        if (heldSince < 0f)
            heldSince = Time.unscaledTime;
        PlayerData pd = PlayerData.instance;
        if (pd == null)
            return;
        // It keeps waiting while the orbs settle, but for no more than 10 s from the first tick.
        if (HudSettling(RealMax(pd)) && Time.unscaledTime - heldSince < 10f)
            return;
        // The held state is cleared before the replay, so the replayed Masks call starts clean.
        // The finally block resets landing even if Masks throws.
        int n = heldBack;
        Kit k = heldKit;
        heldBack = 0;
        heldKit = null;
        heldSince = -1f;
        landing = true;
        try
        {
            Masks(k, n);
        }
        finally
        {
            landing = false;
        }
    }

    /// <summary>
    /// Diagnostic text such as "1:Idle 2:Empty", ordered by slot, with "?" where an orb has no
    /// health_display FSM.
    /// </summary>
    internal static string MaskStates()
    {
        return string.Join(" ", HudMasks().OrderBy(kv => kv.Key).Select(kv =>
        {
            PlayMakerFSM fsm = kv.Value.GetComponents<PlayMakerFSM>().FirstOrDefault(x => x.FsmName == "health_display");
            return string.Format("{0}:{1}", kv.Key, fsm != null ? fsm.ActiveStateName : "?");
        }));
    }

    /// <summary>
    /// Ready only when every orb up to real is in a Resting state and at least one such orb exists.
    /// states lists what was seen, in slot order.
    /// </summary>
    private static bool HudReady(int real, out string states)
    {
        bool ready = true;
        List<string> seen = new();
        foreach (KeyValuePair<int, GameObject> kv in HudMasks().OrderBy(kv => kv.Key))
        {
            if (kv.Key > real)
                continue;
            PlayMakerFSM fsm = kv.Value.GetComponents<PlayMakerFSM>().FirstOrDefault(x => x.FsmName == "health_display");
            string state = fsm != null ? fsm.ActiveStateName : "?";
            seen.Add(string.Format("{0}:{1}", kv.Key, state));
            if (!Resting.Contains(state))
                ready = false;
        }
        states = string.Join(" ", seen);
        return ready && seen.Count > 0;
    }

    /// <summary>
    /// pendSince is set only when nothing is pending. A second hit before the lay therefore keeps
    /// the first hit's 10 s clock but updates the boss and the true maximum. The immediate tick
    /// lets a resting HUD get its masks in the same frame.
    /// </summary>
    private static void Pend(Kit k, int real)
    {
        pendKit = k;
        pendReal = real;
        if (pendSince < 0f)
            pendSince = Time.unscaledTime;
        PendTick();
    }

    // The masks are laid once every orb up to the true maximum rests, or
    // after ten seconds.
    private static void PendTick()
    {
        // This runs on every tick, even with nothing pending, so HudAppearing stays current.
        CheckAppearing();
        if (pendSince < 0f || pendKit == null)
            return;
        bool ready = HudReady(pendReal, out _);
        float waited = Time.unscaledTime - pendSince;
        if (!ready && waited < 10f)
            return;
        Kit k = pendKit;
        // Clearing pendSince stops further lays until the next Pend.
        pendSince = -1f;
        HudChanged();
        LayDrawn(k, pendReal);
    }

    /// <summary>
    /// Covers each slot above the cap up to the true maximum that has no live drawn mask yet and is
    /// shown on the HUD. Example: true maximum 5 and cap 2 gives slots 3, 4 and 5, reversed to 5,
    /// 4, 3, with delays of 0, 9 and 18 frames.
    /// </summary>
    private static void LayDrawn(Kit k, int real)
    {
        if (cap <= 0)
            return;
        Dictionary<int, GameObject> masks = HudMasks();
        int order = 0;
        List<int> added = new();
        for (int slot = cap + 1; slot <= real; slot++)
        {
            if (drawn.TryGetValue(slot, out GameObject have) && have != null)
                continue;
            if (masks.ContainsKey(slot))
                added.Add(slot);
        }
        // The highest slot goes first.
        added.Reverse();
        foreach (int slot in added)
        {
            GameObject mask = DrawnMask(k, masks[slot], order++);
            if (mask == null)
                continue;
            drawn[slot] = mask;
            Mark mark = mask.GetComponent<Mark>();
            if (mark != null)
                mark.Slot = slot;
        }

        // Each drawn mask is chained to the one above it.
        HashSet<int> fresh = new();
        foreach (int slot in drawn.Keys.ToList())
        {
            if (!drawn.TryGetValue(slot + 1, out GameObject next) || next == null || drawn[slot] == null)
                continue;
            Mark mark = drawn[slot].GetComponent<Mark>();
            if (mark == null)
                continue;
            Mark nextMark = next.GetComponent<Mark>();
            if (nextMark != null && mark.Bridge == null)
            {
                mark.BridgeTo(nextMark);
                fresh.Add(slot);
            }
        }

        // The chain run below only starts when at least one mask was added.
        if (added.Count == 0)
            return;
        // Built from the highest slot down. For each slot the bridge links come first, from the
        // upper mask's end back toward this one, then its own links from index 4 down to 0. Own
        // links carry the mask_chain_linkN names so ChainRun can switch them to their lit art.
        List<(SpriteRenderer Link, string Kind, Mark Mark, bool Own)> path = new();
        HashSet<int> newSet = new(added);
        foreach (int slot in drawn.Keys.Where(i => newSet.Contains(i) || fresh.Contains(i)).OrderByDescending(i => i))
        {
            if (drawn[slot] == null)
                continue;
            Mark mark = drawn[slot].GetComponent<Mark>();
            if (mark == null)
                continue;
            if (fresh.Contains(slot))
            {
                for (int i = mark.BridgeLinks.Count - 1; i >= 0; i--)
                {
                    if (mark.BridgeLinks[i] != null)
                        path.Add((mark.BridgeLinks[i], mark.BridgeKinds[i], mark, false));
                }
            }
            if (newSet.Contains(slot))
            {
                for (int i = mark.OwnLinks.Count - 1; i >= 0; i--)
                {
                    if (mark.OwnLinks[i] != null)
                        path.Add((mark.OwnLinks[i], string.Format("mask_chain_link{0}", i), mark, true));
                }
            }
        }
        // The highest new mask carries the ChainRun.
        Mark lead = drawn.TryGetValue(added[0], out GameObject leadMask) && leadMask != null
            ? leadMask.GetComponent<Mark>()
            : null;
        if (lead != null && path.Count > 0)
        {
            // 9 × (count − 1) is the last new mask's delay and 15 is the length of its dying
            // frames, so the run starts after the last death plus ChainRunAfter. Example: 3 new
            // masks with ChainRunAfter 3 give 18 + 15 + 3 = 36 frames, or 0.6 s.
            float startFrame = 9f * (added.Count - 1) + 15f + Mathf.Max(0f, chainRunAfter.Value);
            lead.gameObject.AddComponent<ChainRun>().Begin(k, path, startFrame,
                Mathf.Max(0.25f, chainLinkFrames.Value), Mathf.Max(1f, chainFlashFrames.Value));
        }
    }

    // A drawn mask rides on the game's orb: a sibling in front of it, on the
    // HUD's own backboard drawing, which sets the pixel scale.
    private static GameObject DrawnMask(Kit k, GameObject mask, int order)
    {
        tk2dSpriteCollectionData collection = mask.GetComponent<tk2dSprite>()?.Collection;
        MeshRenderer sort = mask.GetComponent<MeshRenderer>();
        GameObject go = new("Vespa Restricted Mask");
        go.layer = mask.layer;
        Transform orb = mask.transform;
        // With a parent, the mask becomes the orb's sibling at the orb's local position, 0.01
        // nearer the camera, with the orb's rotation. Its scale takes the absolute value of the
        // orb's x and y, each at least 0.5. Without a parent it is placed as the orb's child at
        // the origin.
        bool nested = orb.parent != null;
        go.transform.SetParent(nested ? orb.parent : orb, false);
        go.transform.localPosition = nested ? orb.localPosition + new Vector3(0f, 0f, -0.01f) : new Vector3(0f, 0f, -0.01f);
        go.transform.localRotation = nested ? orb.localRotation : Quaternion.identity;
        Vector3 scale = orb.localScale;
        go.transform.localScale = nested
            ? new Vector3(Mathf.Max(Mathf.Abs(scale.x), 0.5f), Mathf.Max(Mathf.Abs(scale.y), 0.5f), 1f)
            : Vector3.one;
        tk2dSprite board = Sprite(go, "board", collection, "health_backboard", 1, sort);
        // With no backboard the object is destroyed and null returned; LayDrawn then skips that
        // slot.
        if (board == null)
        {
            Object.Destroy(go);
            return null;
        }
        Bounds bounds = board.GetBounds();
        Mark mark = go.AddComponent<Mark>();
        // 60 art pixels span the backboard's width. Example: a board 1.2 units wide gives 50
        // pixels per unit.
        mark.Ppu = MaskPx / Mathf.Max(0.0001f, bounds.size.x);
        mark.Centre = bounds.center;
        mark.Delay = order * 9;
        mark.Sort = sort;
        mark.Kit = k;
        mark.Build();
        return go;
    }

    /// <summary>
    /// Clearing pendSince stops a pending lay from drawing masks after the lift. drawn is emptied
    /// whether masks break or are destroyed at once.
    /// </summary>
    private static void LiftDrawn(bool quiet)
    {
        pendSince = -1f;
        foreach (GameObject mask in drawn.Values)
        {
            if (mask == null)
                continue;
            if (!quiet)
            {
                Mark mark = mask.GetComponent<Mark>();
                if (mark != null)
                {
                    mark.Lift();
                    continue;
                }
            }
            Object.Destroy(mask);
        }
        drawn.Clear();
    }

    /// <summary>
    /// It returns quietly when the clip was not loaded or the sound fails to start. The fader
    /// object survives scene loads, so the fade still runs after a room change.
    /// </summary>
    private static void PlayCut(string name, float pitch, float volume, float seconds)
    {
        AudioClip clip = Borrow.Get<AudioClip>(name);
        if (clip == null)
            return;
        Vector3 at = HeroController.instance != null ? HeroController.instance.transform.position : Vector3.zero;
        Sound.Playing playing = Sound.Start(clip, at, pitch, volume, 0f);
        if (playing == null)
            return;
        GameObject go = new("Vespa Cut Sound " + name);
        Object.DontDestroyOnLoad(go);
        go.AddComponent<Cut>().Begin(playing, seconds);
    }

    /// <summary>
    /// Unscaled times of queued HUD event repeats; 0 marks one already sent.
    /// </summary>
    private static float[] resend = [];

    /// <summary>
    /// Cached health_display FSMs with their Health Number variables.
    /// </summary>
    private static readonly List<ValueTuple<PlayMakerFSM, FsmInt>> hudFound = [];
    private static readonly Dictionary<int, GameObject> hudNow = new();
    /// <summary>
    /// Handle of the scene the FSM cache was built in.
    /// </summary>
    private static int hudScene;
    /// <summary>
    /// The cap the overblue cache was built for; 0 when no cap is set.
    /// </summary>
    private static int overblueCap;
    private static readonly List<ParticleSystem> overblue = [];
    // Reused so the per-frame particle check does not allocate.
    private static ParticleSystem.Particle[] overblueBuf = new ParticleSystem.Particle[256];
    /// <summary>
    /// Positive infinity means no sealed slot is known, so the x test kills nothing.
    /// </summary>
    private static float sealedFromX = float.PositiveInfinity;

    private static ConfigEntry<float> chainSoundPitch = null;
    private static ConfigEntry<float> chainSoundVolume = null;
    private static ConfigEntry<float> chainSoundCut = null;
    private static ConfigEntry<float> chainLinkFrames = null;
    private static ConfigEntry<float> chainFlashFrames = null;
    private static ConfigEntry<float> chainRunAfter = null;

    /// <summary>
    /// health_display state names in which an orb counts as settled for HudReady.
    /// </summary>
    private static readonly HashSet<string> Resting = new()
    {
        "Idle", "Empty", "Frosted", "Frosted Idle", "Frosted Antic Idle", "Inactive", "Curse Bound Idle"
    };

    /// <summary>
    /// health_display state names in which an orb is still appearing; HudSettling and
    /// CheckAppearing test them.
    /// </summary>
    private static readonly HashSet<string> Appearing = new()
    {
        "Init", "Set Appear Pause", "Check Type", "Normal", "Hive", "Check Max HP", "Started Hive?",
        "Ended Hive?", "Load Animation?", "First Pause", "Appear Pause", "Check Full Anim", "Load Anim",
        "Load Anim Instant", "Last HP?", "Waiting"
    };

    private static float appearChecked = -1f;
    private static readonly Dictionary<PlayMakerFSM, float> pausedSince = [];
    /// <summary>
    /// -1 when no lay is pending; otherwise the unscaled time of the first pending hit.
    /// </summary>
    private static float pendSince = -1f;
    /// <summary>
    /// Slot number to drawn mask. Destroyed entries are skipped and replaced by LayDrawn, and
    /// LiftDrawn empties the map.
    /// </summary>
    private static readonly Dictionary<int, GameObject> drawn = [];
    /// <summary>
    /// -1 while no hit is held; otherwise the unscaled time the held hit was first ticked.
    /// </summary>
    private static float heldSince = -1f;

    /// <summary>
    /// It waits three real seconds and lifts only if nothing else has lifted by then.
    /// </summary>
    internal static IEnumerator LiftLate()
    {
        yield return new WaitForSecondsRealtime(3f);
        if (!On && snap == null)
            yield break;
        Lift("her death, the HUD never taken out");
    }

    // The saved values the seal must leave as they were.
    private sealed class Snapshot
    {
        public int MaxHealth;
        public int MaxHealthBase;
        public int SilkMax;
        public int SilkRegenMax;
        public bool Broken;
        public string Corpse = "";

        /// <summary>
        /// A null HeroCorpseScene is stored as an empty string so it compares equal to itself
        /// later.
        /// </summary>
        public static Snapshot Take(PlayerData pd)
        {
            return new Snapshot
            {
                MaxHealth = pd.maxHealth,
                MaxHealthBase = pd.maxHealthBase,
                SilkMax = pd.silkMax,
                SilkRegenMax = pd.silkRegenMax,
                Broken = pd.IsSilkSpoolBroken,
                Corpse = pd.HeroCorpseScene ?? ""
            };
        }

        /// <summary>
        /// Lists each field that changed as "name old &gt; new", joined by commas, and returns an
        /// empty string when nothing changed.
        /// </summary>
        public string Differs(PlayerData pd)
        {
            List<string> diffs = new();
            if (pd.maxHealth != MaxHealth)
                diffs.Add(string.Format("maxHealth {0} > {1}", MaxHealth, pd.maxHealth));
            if (pd.maxHealthBase != MaxHealthBase)
                diffs.Add(string.Format("maxHealthBase {0} > {1}", MaxHealthBase, pd.maxHealthBase));
            if (pd.silkMax != SilkMax)
                diffs.Add(string.Format("silkMax {0} > {1}", SilkMax, pd.silkMax));
            if (pd.silkRegenMax != SilkRegenMax)
                diffs.Add(string.Format("silkRegenMax {0} > {1}", SilkRegenMax, pd.silkRegenMax));
            if (pd.IsSilkSpoolBroken != Broken)
                diffs.Add(string.Format("IsSilkSpoolBroken {0} > {1}", Broken, pd.IsSilkSpoolBroken));
            if ((pd.HeroCorpseScene ?? "") != Corpse)
                diffs.Add("HeroCorpseScene '" + Corpse + "' > '" + pd.HeroCorpseScene + "'");
            return string.Join(", ", diffs);
        }

        public override string ToString()
        {
            return string.Format("maxHealth {0}, maxHealthBase {1}, silkMax {2}, silkRegenMax {3}, spool broken {4}, cocoon '{5}'",
                MaxHealth, MaxHealthBase, SilkMax, SilkRegenMax, Broken, Corpse);
        }
    }

    // Rides on the boss: ticks the HUD work, and lifts the seal when the
    // boss goes.
    private sealed class Watch : MonoBehaviour
    {
        /// <summary>
        /// Each frame sends due HUD repeats, then tries the pending lay, then the held hits, in
        /// that order.
        /// </summary>
        private void Update()
        {
            Resend();
            PendTick();
            HeldBackTick();
        }

        /// <summary>
        /// LateUpdate runs after every Update of the frame, so particles born this frame are culled
        /// before they are drawn.
        /// </summary>
        private void LateUpdate()
        {
            NoOverblueOnSealed();
        }

        /// <summary>
        /// Destroying the boss object lifts the seal with the break animation.
        /// </summary>
        private void OnDestroy()
        {
            Lift("the boss gone");
        }
    }

    [HarmonyPatch]
    private static class Patches
    {
        // The blue-health spawn reads the true maximum.
        private static bool blueSpawnRead;

        /// <summary>
        /// Clamps the getter's result to the cap for the live PlayerData only. Example: true
        /// maximum 5 and cap 3 reads 3; a cap above the true maximum leaves it unchanged.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerData), "CurrentMaxHealth", MethodType.Getter)]
        private static void MaxHealth(PlayerData __instance, ref int __result)
        {
            if (cap > 0 && !blueSpawnRead && Live(__instance))
                __result = Mathf.Min(__result, cap);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GetPlayerDataVariable), "OnEnter")]
        private static void BlueSpawnRead(GetPlayerDataVariable __instance)
        {
            // The flag is set only for an action reading CurrentMaxHealth in the Add Blue Health
            // state of the Blue Health Control FSM. The postfix below clears it, so the true
            // maximum is visible only during that one OnEnter.
            blueSpawnRead = cap > 0
                && __instance.VariableName != null
                && __instance.VariableName.Value == "CurrentMaxHealth"
                && __instance.State != null
                && __instance.State.Name == "Add Blue Health"
                && __instance.Fsm != null
                && __instance.Fsm.Name == "Blue Health Control";
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GetPlayerDataVariable), "OnEnter")]
        private static void BlueSpawnReadDone()
        {
            blueSpawnRead = false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerData), "AddHealth")]
        private static bool AddHealth(PlayerData __instance, int amount)
        {
            // Replaces the game's AddHealth while capped. Example: health 2, amount 2 and cap 3
            // give 3. Returning false skips the original method.
            if (cap <= 0 || !Live(__instance))
                return true;
            __instance.health = Mathf.Min(__instance.health + amount, cap);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameManager), "ReturnToMainMenu")]
        private static void ToMenu()
        {
            // The room flag is set before the quiet lift.
            Room.QuittingToMenu = true;
            Lift("a quit to the menu", true);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerData), "OnBeforeSave")]
        private static void BeforeSave(PlayerData __instance)
        {
            if (snap == null || !Live(__instance))
                return;
            string changed = snap.Differs(__instance);
            if (changed.Length > 0)
            {
                VespaPlugin.Log.LogError("restrict: a save with the baseline CHANGED: " + changed);
                return;
            }
            VespaPlugin.Log.LogInfo("restrict: a save while on, baseline as it was ("
                + (cap > 0 ? string.Format("masks capped {0}", cap) : "") + ")");
        }
    }

    // The chain drawn link by link from the highest new mask down, a flash
    // and the chain sound at its end, then left lit.
    private sealed class ChainRun : MonoBehaviour
    {
        private Kit kit;
        /// <summary>
        /// Frame at which the first link appears; g counts scaled seconds since Begin.
        /// </summary>
        private float start;
        private float g;
        private bool flashed;
        private bool done;
        private List<(SpriteRenderer Link, string Kind, Mark Mark, bool Own)> path = new();
        /// <summary>
        /// Frames between two links appearing, and how many frames the lit flash lasts.
        /// </summary>
        private float linkF = 1f;
        private float flashF = 4f;

        public void Begin(Kit k, List<(SpriteRenderer Link, string Kind, Mark Mark, bool Own)> p, float startFrame, float linkFrames, float flashFrames)
        {
            // Every link starts transparent and appears only when its own frame comes.
            kit = k;
            path = p;
            start = startFrame;
            linkF = linkFrames;
            flashF = flashFrames;
            foreach (var link in path)
            {
                if (link.Link != null)
                    link.Link.color = new Color(1f, 1f, 1f, 0f);
            }
        }

        /// <summary>
        /// Timeline in frames of scaled time. Link i appears at start + i × linkF, and the flash
        /// starts when the last link appears. Example: start 36, 15 links, linkF 1 gives a flash at
        /// frame 50, lit until 54 with flashF 4, and the run ends at 57.
        /// </summary>
        private void Update()
        {
            if (done)
                return;
            // If any mask on the path is gone or breaking, the run stops and Mark.Lift takes over
            // the links.
            if (path.Any(e => e.Mark == null || e.Mark.IsLifting))
            {
                done = true;
                Destroy(this);
                return;
            }
            g += Time.deltaTime;
            float frame = g * MaskPx;
            float flashAt = start + (path.Count - 1) * linkF;
            bool lit = frame >= flashAt && frame < flashAt + flashF;
            for (int i = 0; i < path.Count; i++)
            {
                var link = path[i];
                if (link.Link == null)
                    continue;
                bool shown = frame >= start + i * linkF;
                link.Link.color = new Color(1f, 1f, 1f, shown ? 1f : 0f);
                link.Link.sprite = Art.Sprite(link.Kind + (lit ? "_lit" : ""), link.Mark.Ppu, 0.5f, 0.5f) ?? link.Link.sprite;
            }
            // Own links jump 1.5 art pixels for three frames, recoil by half a pixel for three
            // more, then rest.
            float pull = frame >= flashAt && frame < flashAt + 3f ? 1.5f
                : frame >= flashAt + 3f && frame < flashAt + 6f ? -0.5f
                : 0f;
            foreach (Mark mark in path.Where(e => e.Own).Select(e => e.Mark).Distinct())
                mark.PullOwn(pull);
            if (!flashed && frame >= flashAt)
            {
                flashed = true;
                PlayChainSound();
            }
            // The run ends one frame after the longer of the flash and the six-frame pull. The
            // links are then left opaque with their unlit art.
            if (frame < flashAt + Mathf.Max(flashF, 6f) + 1f)
                return;
            foreach (var link in path)
            {
                if (link.Link == null)
                    continue;
                link.Link.color = Color.white;
                link.Link.sprite = Art.Sprite(link.Kind, link.Mark.Ppu, 0.5f, 0.5f) ?? link.Link.sprite;
            }
            foreach (Mark mark in path.Where(e => e.Own).Select(e => e.Mark).Distinct())
                mark.PullOwn(0f);
            done = true;
            Destroy(this);
        }
    }

    // One drawn mask: it dies into a black hole over the orb, carries its
    // own chain links and a bridge of links to the mask above, and breaks
    // its chain when lifted.
    private sealed class Mark : MonoBehaviour
    {
        /// <summary>
        /// Slot is the HUD orb number. Ppu is art pixels per local unit, and Centre is the
        /// backboard centre that every part is placed from.
        /// </summary>
        public int Slot;
        public float Ppu;
        public Vector3 Centre;
        /// <summary>
        /// Frames to wait before dying starts. Sort is the orb renderer used for sorting, and
        /// Bridge is the bridge object to the mask above, or null.
        /// </summary>
        public int Delay;
        public Renderer Sort;
        public Kit Kit;
        public GameObject Bridge;

        private SpriteRenderer hole;
        private SpriteRenderer chain;
        private SpriteRenderer die;
        private float g;
        /// <summary>
        /// -1 until Lift; afterwards the unscaled seconds since the break began.
        /// </summary>
        private float liftT = -1f;
        /// <summary>
        /// links and bridgeKinds run in parallel: each bridge link and its art name.
        /// </summary>
        private readonly List<SpriteRenderer> links = new();
        private readonly List<SpriteRenderer> own = new();
        private readonly List<string> bridgeKinds = new();
        /// <summary>
        /// Parts thrown by the break, each with a drift in art pixels and a spin in degrees.
        /// </summary>
        private readonly List<(SpriteRenderer Part, Vector3 Drift, float Spin)> flying = new();

        public List<SpriteRenderer> OwnLinks => own;
        public List<SpriteRenderer> BridgeLinks => links;
        public List<string> BridgeKinds => bridgeKinds;
        public bool IsLifting => liftT >= 0f;

        /// <summary>
        /// Moves every own link px art pixels along the line from the bridge start (38.75, 78)
        /// toward (16, 24); 0 puts them back at the centre.
        /// </summary>
        public void PullOwn(float px)
        {
            Vector3 back = (Px(38.75f, 78f) - Px(16f, 24f)).normalized * -1f;
            foreach (SpriteRenderer link in own)
            {
                if (link != null)
                    link.transform.localPosition = new Vector3(Centre.x, Centre.y, -0.006f) + back * px / Ppu;
            }
        }

        /// <summary>
        /// New parts start transparent unless an alpha is given, and each order step is 0.002
        /// nearer the camera.
        /// </summary>
        private SpriteRenderer Part(string name, int order, float alpha = 0f)
        {
            SpriteRenderer part = Art.On(gameObject, name, Ppu, Sort, order, null, false);
            if (part == null)
                return null;
            part.transform.localPosition = new Vector3(Centre.x, Centre.y, -0.002f * order);
            part.color = new Color(1f, 1f, 1f, alpha);
            return part;
        }

        // A point of the 60 x 96 art, in local units.
        public Vector3 Px(float x, float y)
        {
            // The art origin is its top-left corner with y pointing down, and (30, 48) is the
            // centre. Example: Px(38.75, 78) lies 8.75/Ppu right of and 30/Ppu below Centre.
            return Centre + new Vector3((x - 30f) / Ppu, (48f - y) / Ppu, 0f);
        }

        /// <summary>
        /// The dying frame, the hole and the chain sit at the centre. Five own links are added, all
        /// transparent until ChainRun or Dying shows them.
        /// </summary>
        public void Build()
        {
            hole = Part("mask_hole", 2);
            chain = Part("mask_chain", 3);
            die = Part("mask_die0", 2);
            for (int i = 0; i < 5; i++)
            {
                SpriteRenderer link = Part(string.Format("mask_chain_link{0}", i), 3);
                if (link != null)
                    own.Add(link);
            }
        }

        public void BridgeTo(Mark next)
        {
            Vector3 from = Px(38.75f, 78f);
            // The target point is taken through world space into this mask's local space, so masks
            // with different transforms still line up.
            Vector3 span = transform.InverseTransformPoint(next.transform.TransformPoint(next.Px(16f, 24f))) - from;
            float length = span.magnitude * Ppu;
            // One link per 13 art pixels, less one, and never fewer than 2. Example: a 65-pixel
            // span gives round(5) − 1 = 4 links, and a 20-pixel span gives 2.
            int count = Mathf.Max(2, Mathf.RoundToInt(length / 13f) - 1);
            Bridge = new GameObject("bridge");
            Bridge.layer = gameObject.layer;
            Bridge.transform.SetParent(transform, false);
            float angle = Mathf.Atan2(span.y, span.x) * Mathf.Rad2Deg;
            for (int i = 1; i <= count; i++)
            {
                // Odd-numbered links use the edge art and even ones the face art, spread evenly at
                // i/(count + 1) of the span and turned to its angle.
                string kind = i % 2 == 0 ? "link_face" : "link_edge";
                SpriteRenderer link = Art.On(Bridge, kind, Ppu, Sort, 1, "link", false);
                if (link == null)
                    continue;
                link.transform.localPosition = from + span * ((float)i / (count + 1)) + new Vector3(0f, 0f, -0.001f);
                link.transform.localRotation = Quaternion.Euler(0f, 0f, angle);
                link.color = new Color(1f, 1f, 1f, 0f);
                links.Add(link);
                bridgeKinds.Add(kind);
            }
        }

        private void Update()
        {
            // Dying follows scaled time, but the break uses unscaled time, so a break still
            // finishes while game time is stopped.
            float dt = Time.unscaledDeltaTime;
            g += Time.deltaTime;
            if (liftT >= 0f)
            {
                Lifting(dt);
                return;
            }
            // f is the number of frames since this mask's own delay. Example: Delay 18 with g 0.5
            // s gives 30 − 18 = 12, the mask_die3 frame.
            Dying(g * MaskPx - Delay);
        }

        /// <summary>
        /// Before its delay the mask shows whole as mask_die0. Frames 0–6, 6–9, 9–12 and 12–15 step
        /// through die0 to die3. From frame 15 the die sprite hides and the black hole shows. The
        /// chain stays hidden throughout.
        /// </summary>
        private void Dying(float f)
        {
            if (f < 0f)
            {
                if (die != null)
                {
                    if (die.sprite == null || die.sprite.name != "mask_die0")
                        die.sprite = Art.Sprite("mask_die0", Ppu, 0.5f, 0.5f) ?? die.sprite;
                    die.color = Color.white;
                }
                return;
            }
            if (die != null)
            {
                string frame = f < 6f ? "mask_die0"
                    : f < 9f ? "mask_die1"
                    : f < 12f ? "mask_die2"
                    : f < 15f ? "mask_die3"
                    : null;
                if (frame == null)
                {
                    die.color = new Color(1f, 1f, 1f, 0f);
                }
                else
                {
                    if (die.sprite == null || die.sprite.name != frame)
                        die.sprite = Art.Sprite(frame, Ppu, 0.5f, 0.5f) ?? die.sprite;
                    die.color = Color.white;
                }
            }
            if (hole != null)
                hole.color = new Color(1f, 1f, 1f, f >= 15f ? 1f : 0f);
            if (chain != null)
                chain.color = new Color(1f, 1f, 1f, 0f);
        }

        /// <summary>
        /// The break runs once; later calls return at once. Own links and the dying frame hide, and
        /// the chain shows at the centre. Bridge links fall back to their unlit art, and the
        /// chain_cut clip requested in Init plays if a Kit is set.
        /// </summary>
        public void Lift()
        {
            if (liftT >= 0f)
                return;
            liftT = 0f;
            if (die != null)
                die.color = new Color(1f, 1f, 1f, 0f);
            foreach (SpriteRenderer link in own)
            {
                if (link != null)
                    link.color = new Color(1f, 1f, 1f, 0f);
            }
            if (chain != null)
            {
                chain.color = Color.white;
                chain.transform.localPosition = new Vector3(Centre.x, Centre.y, -0.006f);
            }
            if (hole != null)
                hole.color = Color.white;
            for (int i = 0; i < links.Count; i++)
            {
                if (links[i] != null && bridgeKinds.Count > i)
                    links[i].sprite = Art.Sprite(bridgeKinds[i], Ppu, 0.5f, 0.5f) ?? links[i].sprite;
            }
            Kit?.Sfx("chain_cut", 1.1f, 0.5f);
            if (chain != null)
            {
                // The chain splits in two halves that fly apart with opposite drift and spin,
                // while bridge links drop with a random spin.
                chain.sprite = Art.Sprite("mask_chain_a", Ppu, 0.5f, 0.5f);
                SpriteRenderer otherHalf = Part("mask_chain_b", 3, 1f);
                flying.Add((chain, new Vector3(-3f, -12f, 0f), 15f));
                if (otherHalf != null)
                {
                    otherHalf.transform.localPosition = chain.transform.localPosition;
                    flying.Add((otherHalf, new Vector3(3f, -12f, 0f), -15f));
                }
            }
            foreach (SpriteRenderer link in links)
            {
                if (link != null)
                    flying.Add((link, new Vector3(0f, -10f, 0f), UnityEngine.Random.Range(-20f, 20f)));
            }
            // A small glow over the orb, at a quarter of its scale, which only fades and never
            // moves.
            SpriteRenderer glow = Part("glow", 6, 0.9f);
            if (glow != null)
            {
                glow.transform.localPosition = Px(27f, 51f) + new Vector3(0f, 0f, -0.02f);
                glow.transform.localScale = new Vector3(0.25f, 0.25f, 1f);
                flying.Add((glow, Vector3.zero, 0f));
            }
        }

        /// <summary>
        /// The hole fades over 6 frames. Every other flying part moves over 10 frames from the
        /// centre and fades out between frames 6 and 10. At frame 18, which is 0.3 s, the whole
        /// mask and its bridge are destroyed.
        /// </summary>
        private void Lifting(float dt)
        {
            liftT += dt;
            float frame = liftT * MaskPx;
            if (hole != null)
                hole.color = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - frame / 6f));
            foreach ((SpriteRenderer part, Vector3 drift, float spin) in flying)
            {
                if (part == null)
                    continue;
                float t = Mathf.Clamp01(frame / 10f);
                Vector3 home = new(Centre.x, Centre.y, part.transform.localPosition.z);
                // The glow is recognised by its sprite's name and fades over 3 frames from 0.9
                // alpha.
                if (part.sprite != null && part.sprite.name == "glow")
                {
                    part.color = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - frame / 3f) * 0.9f);
                    continue;
                }
                // Drift is scaled by t, plus an extra drop of 14 × t² pixels. Example: at t = 1 a
                // chain half with drift (−3, −12) ends 3 pixels left of and 26 pixels below the
                // centre.
                part.transform.localPosition = home + new Vector3(drift.x * t, drift.y * t - 14f * t * t, 0f) / Ppu;
                part.transform.localRotation = Quaternion.Euler(0f, 0f, spin * t);
                part.color = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - (frame - 6f) / 4f));
            }
            if (frame >= 18f)
                Destroy(gameObject);
        }
    }

    // Fades a playing sound out after a set time.
    private sealed class Cut : MonoBehaviour
    {
        private Sound.Playing p;
        private float t;
        private float at;

        public void Begin(Sound.Playing s, float seconds)
        {
            p = s;
            at = seconds;
        }

        private void Update()
        {
            // It counts unscaled time, so the fade comes on time even while the game is paused. It
            // then fades over 0.06 s and destroys its own object.
            t += Time.unscaledDeltaTime;
            if (t < at)
                return;
            p?.FadeOut(0.06f);
            Destroy(gameObject);
        }
    }
}
