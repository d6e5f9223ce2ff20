/*
 * Puts a never-consumed collectable into the game's inventory list and turns its use into a trip
 * to the boss memory. Bind reads the config and queues the assets and words it needs. Instance
 * builds the single item and attaches its custom display, and AddTo inserts that item into the
 * manager's master list; AddTo runs from the Awake postfix and from Refresh. A use reaches Go
 * through AtThePop, which the display calls when a hold completes, through the DoUseBenchItem
 * prefix, or through ConsumeItemResponse. The shared onItsWay flag is cleared by HoldStarted and
 * Refresh and set by AtThePop and the prefix, so whichever of those two comes later does nothing
 * more. Refusal gates Go and greys the prompt, and the seen and shown flags live in the save's
 * persistent bools.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BossKit.World;
using HarmonyLib;
using HutongGames.PlayMaker;
using TeamCherry.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.U2D;
using Vespa.Boss;

namespace Vespa.World;

/// <summary>Vespa's memory, as something Hornet carries: a permanent entry in her inventory that
/// is never taken away. Using it takes Hornet into Vespa's memory and her fight.</summary>
internal sealed class MemoryItem : CollectableItem
{
    /// <summary>
    /// Set as the item's object name in Instance; AddTo and Listed look the item up by this exact
    /// string, and the stale-copy sweep in AddTo matches on it too.
    /// </summary>
    public const string ItemName = "Vespa Memory (Garlero)";

    /// <summary>
    /// Returned as-is by GetDisplayName and GetDescription whatever the read source, so these texts
    /// are not looked up in any language sheet.
    /// </summary>
    private const string Name = "Hive Tile";
    private const string Description = "Common tile prised from a Hive chamber. Held dear.";

    /// <summary>
    /// Keys in the "Song" sheet that Bind and GetUseResponses fill through Words.Set; RecordKey
    /// gets text only when Record.Text returns a line.
    /// </summary>
    private const string UseKey = "VSP_ITEM_USE";
    private const string UseWord = "Recall";
    private const string UseDescKey = "VSP_ITEM_USE_DESC";
    private const string UseDesc = "Recalls the Queen's verdict.";
    private const string RecordKey = "VSP_ITEM_RECORD";

    /// <summary>
    /// True until Bind reads the config. When false, CollectedAmount is 0, AddTo adds nothing,
    /// Refusal refuses and AnnounceOnce ends at once.
    /// </summary>
    private static bool on = true;
    private static MemoryItem instance;

    /// <summary>The trip has already begun: a later use by the game does nothing more.
    /// Cleared when a new hold starts and on a refresh.</summary>
    private static bool onItsWay;
    /// <summary>
    /// Private game members found by name; any of them may be null, and each use below checks for
    /// that before reading or invoking.
    /// </summary>
    private static readonly FieldInfo PendingClose = AccessTools.Field(typeof(InventoryItemCollectable), "isPendingCloseUsage");
    private static readonly FieldInfo Routine = AccessTools.Field(typeof(InventoryItemCollectable), "consumeRoutine");
    private static readonly MethodInfo Unblock = AccessTools.Method(typeof(InventoryItemCollectable), "ConsumeBlock");
    private static readonly MethodInfo HidePrompt = AccessTools.Method(typeof(InventoryItemCollectable), "HidePromptData");
    private static readonly FieldInfo Started = AccessTools.Field(typeof(BattleScene), "started");
    private static readonly FieldInfo Completed = AccessTools.Field(typeof(BattleScene), "completed");
    private static readonly FieldInfo Master = AccessTools.Field(typeof(CollectableItemManager), "masterList");
    /// <summary>
    /// Keeps the missing-list warning in AddTo to one per process.
    /// </summary>
    private static bool noListLogged;

    /// <summary>Her inventory mark in mod_data: the pick-up message has been shown.</summary>
    private const string ShownId = "Vespa Item Shown (io.github.garlero.vespa)";

    /// <summary>Looked at in the inventory at least once: the "new" dot goes off.</summary>
    private const string SeenId = "Vespa Item Seen (io.github.garlero.vespa)";

    /// <summary>
    /// Seconds of unbroken quiet AnnounceOnce waits for: 1 s once an area title has been seen in
    /// this room, 2.5 s when none has.
    /// </summary>
    private const float AnnounceAfter = 1f;
    private const float AnnounceBeforeTitle = 2.5f;
    /// <summary>
    /// Bumped by each AnnounceOnce start; an older wait sees the mismatch and ends.
    /// </summary>
    private static int roomLoads;

    /// <summary>
    /// Fills the prompt words that Instance's useResponseTextOverride and GetUseResponses point at,
    /// so it needs to run before the item is shown.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        // Her prompt words at the inventory, under the game's own sheet.
        Words.Set("Song", UseKey, UseWord);
        Words.Set("Song", UseDescKey, UseDesc);
        Borrow.Ask<SpriteAtlas>("Memory", "memory.spriteatlas");
        // The game's deep-memory Enter Black, borrowed for the way in.
        Borrow.Ask<GameObject>("Deep Memory Enter Black", "localpoolprefabs_assets_areamemory_", ClosingIn.PrefabNeeds);
        Borrow.Ask<AudioClip>("red_memory_room_enter_2d", "sfxstatic_assets_areamemoryareatutorial");
        Borrow.Ask<AudioClip>("memory_orb_oath_plaque", "sfxstatic_assets_areaclover_");
        Borrow.Ask<GameObject>("hive_drip_particles", "localpoolprefabs_assets_shared_");
        Challenge.Bind(config);
        // The item, and the way to her fight outside testing: using it in the inventory.
        // Off: no item, so no way into her fight for anybody but through testing.
        on = config!.Bind("3. Boss", "MemoryItem", true,
            "Her fight is entered by using an item in Hornet's inventory (held, as the game's own usable items are): " +
            "it takes Hornet into Vespa's memory. It never goes away; with Vespa beaten and Rematch off, its use is " +
            "greyed. Off: no item, so no way into her fight outside testing.").Value;
    }

    public static MemoryItem Instance
    {
        get
        {
            // Built once and cached; Unity's null test also rebuilds it if the object was
            // destroyed.
            if (instance != null) return instance;
            instance = CreateInstance<MemoryItem>();
            instance.name = ItemName;   // the collection's own key: the inventory list's lookup
            instance.useResponseTextOverride = new LocalisedString("Song", UseKey);   // the use prompt's word
            // With the DontDestroyOnLoad below, the object survives scene loads and unused-asset
            // unloads, so the list entry AddTo made stays a live object.
            instance.hideFlags = HideFlags.DontUnloadUnusedAsset;
            MemoryItemDisplay.Give(instance);   // her icon, held
            DontDestroyOnLoad(instance);
            return instance;
        }
    }

    public override bool DisplayAmount { get { return false; } }   // one item, no count under the icon

    public override string GetDisplayName(ReadSource readSource) { return Name; }
    public override string GetDescription(ReadSource readSource) { return Description; }

    /// <summary>Her icon. A failed borrow is logged and no sprite is given.</summary>
    public override Sprite GetIcon(ReadSource readSource)
    {
        // A throwing icon lookup gives a null sprite instead of breaking the inventory draw.
        try { return Wiring.Icon(); }
        catch (Exception error) { VespaPlugin.Log.LogWarning("memory item: no icon (" + error.Message + ")"); return null; }
    }

    /// <summary>Using her never takes her away.</summary>
    public override bool TakeItemOnConsume { get { return false; } }

    /// <summary>
    /// An iterator, so the body runs each time the responses are read: the record line is fetched
    /// again and its sheet entry rewritten every time. The first response keeps the item; the
    /// second carries the record text when there is one.
    /// </summary>
    public override IEnumerable<UseResponse> GetUseResponses()
    {
        yield return new UseResponse { UseType = UseTypes.KeepItem, Amount = 0, Description = new LocalisedString("Song", UseDescKey) };
        // Vespa's own record line when there is one; plain otherwise.
        string record = Record.Text();
        if (record != null) Words.Set("Song", RecordKey, record);
        yield return record != null
            ? new UseResponse { UseType = UseTypes.StatsAndHuntersJournal, Amount = 0, Description = new LocalisedString("Song", RecordKey) }
            : new UseResponse { UseType = UseTypes.StatsAndHuntersJournal, Amount = 0 };
    }

    public override int CollectedAmount
    {
        // One her owner always has: 0 while the collectables are in hidden mode.
        get { return on && Application.isPlaying && !CollectableItemManager.IsInHiddenMode() ? 1 : 0; }
    }

    /// <summary>Not in the game's seen list: her dot is kept in mod_data instead.</summary>
    public override int IsSeenIndex { get { return -1; } }

    /// <summary>She never shows as a collection entry.</summary>
    public override bool IsVisibleInCollection() { return false; }

    /// <summary>The game's use: refused when her fight can't start now, else the trip follows the
    /// end of the game's own charge (or at once when there is none).</summary>
    public override void ConsumeItemResponse()
    {
        // Refusal is checked here and again in Go, since the state can change during a charge.
        string refusal = Refusal();
        if (refusal != null)
        {
            VespaPlugin.Log.LogInfo("memory item: not now (" + refusal + ")");
            ClosingIn.Stop("refused", false);
            return;
        }
        HeroChargeEffects charge = ManagerSingleton<HeroChargeEffects>.Instance;
        // Without a charge-effects manager there is nothing to wait for, so the trip starts now
        // and without holding the black.
        if (charge == null) { Go(); return; }
        // Removing before adding leaves exactly one subscription even if this runs twice before
        // the charge ends.
        charge.ChargeEnd -= OnChargeEnd; charge.ChargeEnd += OnChargeEnd;
    }

    private static void OnChargeEnd()
    {
        HeroChargeEffects charge = ManagerSingleton<HeroChargeEffects>.Instance;
        // Unsubscribes itself so one charge end starts one trip.
        if (charge != null) charge.ChargeEnd -= OnChargeEnd;
        Go();
    }

    /// <summary>A new hold on her in the inventory: no trip is on its way yet.</summary>
    public static void HoldStarted()
    {
        // Called by the display's OnConsumeStart, so each hold starts with no trip marked.
        onItsWay = false;
    }

    /// <summary>Begins the trip at the moment her hold completes: the game's own consume routine
    /// and its half-second wait are stopped, the prompt is hidden, the slot unblocked and the
    /// inventory closed. When the trip is already on its way, only the inventory closes.</summary>
    public static void AtThePop(InventoryItemSelectable owner)
    {
        InventoryItemCollectable collectable = owner as InventoryItemCollectable;
        // With no collectable slot or a missing member, nothing is touched and the game's own
        // consume routine carries on.
        if (collectable == null || PendingClose == null || Routine == null || Unblock == null || HidePrompt == null)
        {
            VespaPlugin.Log.LogWarning("memory item: the trip can't begin at the pop (no slot or no game field): the game's own way, 0.5 s on");
            return;
        }
        // True when the DoUseBenchItem prefix already started the trip before this pop.
        bool late = onItsWay;
        if (!late)
        {
            // Skip the game's own wait: its consume coroutine is stopped before it comes back.
            Coroutine route = Routine.GetValue(collectable) as Coroutine;
            if (route != null) collectable.StopCoroutine(route);
            // Clearing the field and the pending flag as well leaves the slot as if no consume
            // were under way.
            Routine.SetValue(collectable, null);
            PendingClose.SetValue(collectable, false);
        }
        // The prompt goes, the slot is released, then the inventory's own close event.
        HidePrompt.Invoke(collectable, new object[] { true });
        Unblock.Invoke(collectable, new object[] { false });
        EventRegister.SendEvent(EventRegisterEvents.InventoryCancel);
        if (late)
        {
            VespaPlugin.Log.LogInfo("memory item: the pop: the button released first, the game's own use already on its way: the inventory closed, nothing more");
            return;
        }
        // Set before Go, so a DoUseBenchItem that arrives afterwards stops at FastTrip's check.
        onItsWay = true;
        VespaPlugin.Log.LogInfo("memory item: the pop: her memory now (the game's half-second wait skipped, no charge)");
        Go(holdBlack: true);
    }

    /// <summary>Into her memory: refused when her fight can't start now.</summary>
    private static void Go(bool holdBlack = false)
    {
        string refusal = Refusal();
        // The refusal ends the closing-in with false; in the sketch of a successful trip, the
        // steps below run in this order.
        if (refusal != null) { VespaPlugin.Log.LogInfo("memory item: not now (" + refusal + ")"); ClosingIn.Stop("refused", false); return; }
        // Off a bench first, as the game's own bench use does.
        OffTheBench();
        Entry.Enter("her memory item used");
        // With holdBlack the black stays until the memory scene's load; without it the closing-in
        // is stopped now with true.
        if (holdBlack)
        {
            // The black is held until the memory scene has loaded.
            ClosingIn.StopOnLoad("the memory's black");
        }
        else ClosingIn.Stop("the memory's black", true);
    }

    /// <summary>Unseats Hornet from a bench, if she rests on one, before the trip: the bench
    /// machines that hold her are cancelled, her body is made dynamic again, atBench is cleared,
    /// she is stood upright with gravity back, and a blocked silk regen is freed.</summary>
    private static void OffTheBench()
    {
        HeroController hc = HeroController.instance;
        // No hero means nothing to unseat.
        if (hc == null) return;
        Rigidbody2D rb = hc.GetComponent<Rigidbody2D>();
        // Read before any change, both as bench signs and for the log line.
        bool kinematic = rb != null && rb.bodyType == RigidbodyType2D.Kinematic;
        bool atBench = PlayerData.instance != null && PlayerData.instance.atBench;
        // The game's bench controller's own exit, for every bench whose machine says she is at it.
        List<string> sat = new List<string>();
        // Every PlayMaker machine named "Bench Control" whose "At This Bench" is true gets CANCEL
        // BENCH; its object and state names are kept for the log.
        foreach (PlayMakerFSM machine in UnityEngine.Object.FindObjectsByType<PlayMakerFSM>(FindObjectsSortMode.None))
        {
            if (machine.FsmName != "Bench Control") continue;
            FsmBool a = machine.FsmVariables.FindFsmBool("At This Bench");
            if (a == null || !a.Value) continue;
            sat.Add(machine.gameObject.name + " in " + machine.ActiveStateName);
            machine.SendEvent("CANCEL BENCH");
        }
        // Any one sign (a kinematic body, atBench, or a cancelled machine) is enough to run the
        // whole unseat; with none the hero is left alone.
        if (!kinematic && !atBench && sat.Count == 0) return;
        // Checked again because the cancel events may already have changed the body.
        if (rb != null && rb.bodyType == RigidbodyType2D.Kinematic) rb.bodyType = RigidbodyType2D.Dynamic;
        if (PlayerData.instance != null) PlayerData.instance.atBench = false;
        hc.transform.rotation = Quaternion.identity;
        hc.AffectedByGravity(true);
        // A silk regen left blocked by the bench is freed and refilled.
        bool blocked = RegenBlocked(hc);
        // The refill happens only when the regen was blocked; the log then shows the flag before
        // and after.
        if (blocked) { hc.SetSilkRegenBlocked(false); hc.MaxRegenSilk(); }
        VespaPlugin.Log.LogInfo("memory item: used on a bench: its exit first (" +
            (sat.Count > 0 ? "cancelled " + string.Join(", ", sat) : "no bench machine on her") +
            "; body was " + (kinematic ? "kinematic" : "dynamic") + ", atBench " + atBench + "; silk regen blocked " + blocked + " > " + RegenBlocked(hc) + ")");
    }

    /// <summary>The hero's "isSilkRegenBlocked" field, read by name.</summary>
    internal static bool RegenBlocked(HeroController hero) { return Traverse.Create(hero).Field("isSilkRegenBlocked").GetValue<bool>(); }

    /// <summary>Why her memory can't be entered right now, or null when it can. Also greys the
    /// item's use in the inventory.</summary>
    public static string Refusal()
    {
        GameManager gm = GameManager.instance;
        HeroController hc = HeroController.instance;
        PlayerData pd = PlayerData.instance;
        if (gm == null || hc == null || pd == null) return "no game";
        // The config switch being off gives the same reason text as a closed Entry.
        if (!on || !Entry.Open()) return "Vespa is beaten";   // nothing to take when her memory isn't there
        if (gm.IsMemoryScene()) return "in a memory";         // her memory again, or any other
        if (BossSceneController.IsBossScene) return "in a boss statue's fight";
        if (gm.IsInSceneTransition || gm.RespawningHero) return "a scene change";
        if (hc.cState.dead || hc.cState.hazardDeath || hc.cState.hazardRespawning) return "Hornet down";
        if (hc.cState.recoiling) return "Hornet hit as she used it";
        if (pd.disableInventory) return "the inventory is locked here";
        // A battle runs on its own component's flags: "started" from its start, "completed" at
        // its end: any such battle started and unfinished refuses her fight.
        if (BattleUnderway()) return "a battle is under way";
        return null;
    }

    /// <summary>Whether any battle component in the scene has started and not completed.</summary>
    private static bool BattleUnderway()
    {
        foreach (BattleScene bs in UnityEngine.Object.FindObjectsByType<BattleScene>(FindObjectsSortMode.None))
        {
            // A battle counts only when "started" reads true and "completed" does not. If the
            // Started member is missing nothing counts; if only Completed is missing, any started
            // battle counts. Example: started true, completed false gives true; both true gives
            // false.
            if (bs != null && Started?.GetValue(bs) is bool started && started
                && !(Completed?.GetValue(bs) is bool done && done)) return true;
        }
        return false;
    }

    /// <summary>Adds her to the manager's item list, once: stale copies of her are taken out first.</summary>
    public static void AddTo(CollectableItemManager manager)
    {
        // Reading Instance here also builds the item the first time.
        if (manager == null || !on || Instance == null) return;
        try
        {
            // A missing field or a value that is not a CollectableItemList both end here, and the
            // warning names which case it was.
            CollectableItemList list = Master?.GetValue(manager) as CollectableItemList;
            if (list == null)
            {
                if (!noListLogged)
                {
                    noListLogged = true;
                    VespaPlugin.Log.LogWarning("memory item: NOT in the inventory: the game's item list " +
                        (Master == null ? "field masterList is gone (a newer game?)" : "is empty"));
                }
                return;
            }
            // Already present as this very object: no change and no version bump.
            if (list.GetByName(ItemName) == Instance) return;   // already in
            // Keep one of ours, taking older copies out.
            int taken = 0;
            // Walks backwards so RemoveAt doesn't shift entries still to be checked. Example: [A,
            // old, B, old2] removes both copies, taken = 2, then appends Instance to get [A, B,
            // Instance].
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] != null && list[i].name == ItemName && list[i] != Instance) { list.RemoveAt(i); taken++; }
            }
            list.Add(Instance);
            // Bumps the version after changing the list.
            CollectableItemManager.IncrementVersion();
            VespaPlugin.Log.LogInfo("memory item: in the inventory's list (" + list.Count + " items" + (taken > 0 ? "; " + taken + " old copy taken out" : "") + ")");
        }
        catch (Exception error) { VespaPlugin.Log.LogWarning("memory item: not added (" + error.Message + ")"); }
    }

    /// <summary>Whether she is in the inventory's list.</summary>
    public static bool Listed()
    {
        CollectableItemManager manager = ManagerSingleton<CollectableItemManager>.UnsafeInstance;
        // True for any entry with the name, not only the current Instance.
        if (manager != null && Master?.GetValue(manager) is CollectableItemList list) return list.GetByName(ItemName) != null;
        return false;
    }

    /// <summary>Clears the trip flag, makes sure she is listed and bumps the list's version.</summary>
    public static void Refresh()
    {
        // Also clears a trip flag left set by a trip that already happened.
        onItsWay = false;
        AddTo(ManagerSingleton<CollectableItemManager>.UnsafeInstance);
        // Bumps the version even when AddTo made no change or returned early.
        CollectableItemManager.IncrementVersion();
    }

    // --- her own marks, kept in the save's persistent bools ---

    private static bool Mark(string id)
    {
        SceneData sceneData = SceneData.instance;
        // Stored under the "Memory_Red" scene name with the given id; false when there is no
        // SceneData.
        return sceneData != null && sceneData.PersistentBools.GetValueOrDefault("Memory_Red", id);
    }

    private static void SetMark(string id)
    {
        // Does nothing when there is no SceneData; IsSemiPersistent false keeps the mark across
        // the save.
        SceneData.instance?.PersistentBools.SetValue(new PersistentItemData<bool>
        {
            SceneName = "Memory_Red", ID = id, Value = true, IsSemiPersistent = false
        });
    }

    /// <summary>Her pick-up message, once per save: shown in a quiet moment of a room, a while after
    /// the area title has gone (longer when no title was seen). A newer room load ends the wait.</summary>
    public static IEnumerator AnnounceOnce()
    {
        // Incremented before any check, so even a wait that ends at once still ends the previous
        // one.
        int load = ++roomLoads;   // a newer scene load ends this wait
        if (!on || Mark(ShownId)) yield break;
        float since = -1f;
        bool titleSeen = false;
        while (load == roomLoads)
        {
            if (Mark(ShownId)) yield break;
            AreaTitle areaTitle = ManagerSingleton<AreaTitle>.UnsafeInstance;
            bool titleUp = areaTitle != null && areaTitle.gameObject.activeInHierarchy;
            if (titleUp) titleSeen = true;
            bool quiet = !titleUp && ReadyToAnnounce();
            // Any non-quiet frame restarts the timer, so the wait needs unbroken quiet. Example:
            // title seen, quiet from t = 10.0 s, message at the first frame at or past 11.0 s;
            // with no title, at 12.5 s.
            if (!quiet) since = -1f;
            else if (since < 0f) since = Time.realtimeSinceStartup;
            if (since >= 0f && Time.realtimeSinceStartup - since >= (titleSeen ? AnnounceAfter : AnnounceBeforeTitle))
            {
                MemoryItem item = Instance;
                if (item == null) yield break;
                // No mark is set on failure, so the next room's call tries again.
                if (CollectableUIMsg.Spawn(item, Color.white) == null)
                {
                    VespaPlugin.Log.LogInfo("memory item: the pick-up message had no room on screen: the next room tries again");
                    yield break;
                }
                // The entry's own new mark.
                ((SavedItem)item).SetHasNew(true);
                SetMark(ShownId);
                VespaPlugin.Log.LogInfo("memory item: told once, the game's pick-up message in " + SceneManager.GetActiveScene().name + " (" + (titleSeen ? "after the area title" : "no area title") + ")");
                yield break;
            }
            yield return null;
        }
    }

    /// <summary>A quiet moment: a real scene, Hornet free to act and to open the inventory, off any
    /// bench and with no battle under way.</summary>
    private static bool ReadyToAnnounce()
    {
        GameManager gm = GameManager.instance;
        HeroController hc = HeroController.instance;
        PlayerData pd = PlayerData.instance;
        if (gm == null || hc == null || pd == null || gm.IsInSceneTransition || gm.IsMemoryScene() || BossSceneController.IsBossScene) return false;
        // Hidden mode is excluded because CollectedAmount is 0 there.
        if (pd.atBench || !hc.acceptingInput || !hc.CanOpenInventory() || CollectableItemManager.IsInHiddenMode()) return false;
        return !BattleUnderway();
    }

    /// <summary>Her place in the inventory's list, at the manager's awake.</summary>
    [HarmonyPatch]
    internal static class List
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CollectableItemManager), "Awake")]
        private static void Awake(CollectableItemManager __instance)
        {
            // Runs after every manager Awake; AddTo's own checks keep the list at one copy.
            MemoryItem.AddTo(__instance);
        }
    }

    /// <summary>Her use is greyed whenever her memory can't be entered right now.</summary>
    [HarmonyPatch]
    internal static class Greyed
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CollectableItem), "CanConsumeRightNow")]
        private static void CanUse(CollectableItem __instance, ref bool __result)
        {
            // Only lowers a true result to false and only for this item; other items and a false
            // result pass unchanged.
            if (__result && __instance is MemoryItem && MemoryItem.Refusal() != null) __result = false;
        }
    }

    /// <summary>The game's own bench-item use, taken over for her: the trip begins at once, or
    /// nothing more happens when it is already on its way.</summary>
    [HarmonyPatch]
    internal static class FastTrip
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(HeroChargeEffects), "DoUseBenchItem")]
        private static bool UseNow(CollectableItem __0)
        {
            // Positional first argument; other items fall through to the game's method.
            if (!(__0 is MemoryItem)) return true;
            if (MemoryItem.onItsWay)
            {
                VespaPlugin.Log.LogInfo("memory item: the game's own use came after the trip began at the pop: nothing more");
                // Returning false skips the game's DoUseBenchItem for this item in both branches.
                return false;
            }
            VespaPlugin.Log.LogInfo("memory item: the inventory closed: her memory now (no charge)");
            MemoryItem.onItsWay = true;
            MemoryItem.Go(true);
            return false;
        }
    }

    /// <summary>Her "new" dot: seen or not is kept in her own mark, not the game's seen list.</summary>
    [HarmonyPatch]
    internal static class Dot
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CollectableItem), "IsSeen", MethodType.Getter)]
        private static bool Get(CollectableItem __instance, ref bool __result)
        {
            if (!(__instance is MemoryItem)) return true;
            // Answered from the SeenId mark; the game's own seen storage is skipped.
            __result = MemoryItem.Mark(SeenId);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CollectableItem), "IsSeen", MethodType.Setter)]
        private static bool Set(CollectableItem __instance, bool value)
        {
            if (!(__instance is MemoryItem)) return true;
            // Only a first true writes the mark; setting false is swallowed and never clears it.
            if (value && !MemoryItem.Mark(SeenId))
            {
                MemoryItem.SetMark(SeenId);
                VespaPlugin.Log.LogInfo("memory item: looked at in the inventory: its new mark off");
            }
            return false;
        }
    }
}
