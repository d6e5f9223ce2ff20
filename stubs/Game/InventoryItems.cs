// Stand-in for the game's collectable items and their inventory: SavedItem (a saved thing with
// a "new" mark), CollectableItem (a ScriptableObject-like item with a name, a description, an
// icon, a count, use responses and an optional custom inventory display), CollectableItemList
// and CollectableItemManager (the one manager, whose private master list holds every item), the
// inventory slot classes (InventoryItemSelectable, InventoryItemCollectable, whose hold-to-use
// runs the item's display callbacks and, after a short wait, the item's use),
// CustomInventoryItemCollectableDisplay, InventoryItemManager (the pane with its description
// text), CollectableUIMsg (the pick-up message) and the tools and crests (ToolItem, ToolCrest,
// ToolItemManager).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TeamCherry.Localization;
using TMProOld;
using UnityEngine;

/// <summary>A thing the save knows about, with a "new" mark shown until it has been looked at.</summary>
public abstract class SavedItem : ScriptableObject
{
    /// <summary>Whose text is read: the inventory's, the pick-up message's ...</summary>
    public enum ReadSource { Inventory, GetPopup, TakePopup, Shop, Tiny }

    private bool hasNew;

    public bool HasNew => hasNew;

    public virtual void SetHasNew(bool hasPopup) => hasNew = true;

    public void ClearNew() => hasNew = false;

    public abstract string GetPopupName();

    public abstract Sprite GetPopupIcon();
}

/// <summary>An item Hornet carries: shown in the inventory, sometimes usable there.</summary>
public class CollectableItem : SavedItem
{
    /// <summary>What a use does, listed under the item's description.</summary>
    public enum UseTypes { None, KeepItem, TakeItem, StatsAndHuntersJournal }

    public struct UseResponse
    {
        public UseTypes UseType;
        public int Amount;
        public LocalisedString Description;
    }

    public LocalisedString displayName;
    public LocalisedString description;
    public Sprite icon;
    /// <summary>The word on the use prompt, in place of the game's own when set.</summary>
    public LocalisedString useResponseTextOverride;
    /// <summary>The display shown for this item in its inventory slot instead of the plain icon.</summary>
    private CustomInventoryItemCollectableDisplay customInventoryDisplay;
    private int amount;
    private bool isSeen;

    public CustomInventoryItemCollectableDisplay CustomInventoryDisplay => customInventoryDisplay;

    public virtual bool DisplayAmount => true;

    public virtual string GetDisplayName(ReadSource readSource) => displayName.ToString();

    public virtual string GetDescription(ReadSource readSource) => description.ToString();

    public virtual Sprite GetIcon(ReadSource readSource) => icon;

    public override string GetPopupName() => GetDisplayName(ReadSource.GetPopup);

    public override Sprite GetPopupIcon() => GetIcon(ReadSource.GetPopup);

    /// <summary>Whether a use takes one away.</summary>
    public virtual bool TakeItemOnConsume => true;

    public virtual IEnumerable<UseResponse> GetUseResponses() { yield break; }

    /// <summary>Usable in the inventory: it has use responses.</summary>
    public bool IsConsumable()
    {
        foreach (var _ in GetUseResponses()) return true;
        return false;
    }

    /// <summary>Usable now: there is one to use. The plug-in patches this to grey its item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanConsumeRightNow() => CollectedAmount > 0 && IsConsumable();

    public virtual int CollectedAmount => amount;

    public void AddAmount(int count) => amount = Math.Max(0, amount + count);

    /// <summary>Where the item's seen mark is kept in the save's list, or -1 when it is not there.</summary>
    public virtual int IsSeenIndex => 0;

    /// <summary>Looked at in the inventory: its "new" dot is off. The plug-in patches both accessors.</summary>
    public bool IsSeen
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => isSeen;
        [MethodImpl(MethodImplOptions.NoInlining)]
        set => isSeen = value;
    }

    public virtual bool IsVisibleInCollection() => CollectedAmount > 0;

    /// <summary>Called when a use completes.</summary>
    public virtual void ConsumeItemResponse()
    {
        if (TakeItemOnConsume) AddAmount(-1);
    }
}

/// <summary>A list of items with a lookup by object name.</summary>
public class CollectableItemList : List<CollectableItem>
{
    /// <summary>The first item of this name, or null.</summary>
    public CollectableItem GetByName(string itemName)
    {
        foreach (var item in this)
            if (item != null && item.name == itemName) return item;
        return null;
    }
}

/// <summary>
/// The one manager of collectable items: its private master list holds every item the game
/// knows; its version goes up whenever the list or a count changes, so views rebuild.
/// </summary>
public class CollectableItemManager : ManagerSingleton<CollectableItemManager>
{
    private CollectableItemList masterList = new CollectableItemList();
    private static int version;
    private static bool hiddenMode;

    public static int Version => version;

    /// <summary>Marks the items as changed, for views to rebuild.</summary>
    public static void IncrementVersion() => version++;

    /// <summary>True while the collectables are hidden (as in a memory); they then count as none.</summary>
    public static bool IsInHiddenMode() => hiddenMode;

    public static void SetHiddenMode(bool hidden)
    {
        hiddenMode = hidden;
        IncrementVersion();
    }

    /// <summary>The item of this name in the master list, or null.</summary>
    public static CollectableItem GetItemByName(string itemName) =>
        UnsafeInstance != null ? UnsafeInstance.masterList.GetByName(itemName) : null;

    /// <summary>Adds to the count of an item of the list.</summary>
    public static void AddItem(CollectableItem item, int amount = 1)
    {
        if (item == null) return;
        item.AddAmount(amount);
        IncrementVersion();
    }

    /// <summary>The items of the master list that are held and visible in the collection.</summary>
    public static List<CollectableItem> GetCollectedItems()
    {
        var found = new List<CollectableItem>();
        if (UnsafeInstance == null) return found;
        foreach (var item in UnsafeInstance.masterList)
            if (item != null && item.CollectedAmount > 0) found.Add(item);
        return found;
    }

    /// <summary>The plug-in patches this to add its item to the master list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() => base.Awake();
}

/// <summary>A slot of the inventory that can be selected.</summary>
public class InventoryItemSelectable : MonoBehaviour
{
    public virtual void Select() { }

    public virtual void Deselect() { }
}

/// <summary>
/// An inventory slot showing a collectable item. Holding the use button on a usable item runs
/// its display's OnConsumeStart; a completed hold runs OnConsumeComplete, marks a use pending
/// until the inventory closes and, half a second later, runs the item's ConsumeItemResponse; a
/// let-go runs OnConsumeEnd.
/// </summary>
public class InventoryItemCollectable : InventoryItemSelectable
{
    /// <summary>Seconds between a completed hold and the item's use.</summary>
    public const float UseDelay = 0.5f;

    private CollectableItem item;
    private CustomInventoryItemCollectableDisplay display;
    private bool isPendingCloseUsage;
    private Coroutine consumeRoutine;
    private bool blocked;
    private bool promptShown;

    public CollectableItem Item
    {
        get => item;
        set => SetItem(value);
    }

    public CustomInventoryItemCollectableDisplay Display => display;

    /// <summary>Another use is blocked until the current one is over.</summary>
    public bool IsBlocked => blocked;

    public bool IsPromptShown => promptShown;

    public bool IsPendingCloseUsage => isPendingCloseUsage;

    /// <summary>Shows <paramref name="newItem"/>: a copy of its custom display goes on a child, with
    /// this slot as its owner.</summary>
    public void SetItem(CollectableItem newItem)
    {
        if (display != null)
        {
            display.OnDeactivate();
            Destroy(display.gameObject);
            display = null;
        }
        item = newItem;
        var template = newItem != null ? newItem.CustomInventoryDisplay : null;
        if (template == null) return;
        var go = new GameObject(template.gameObject.name);
        go.transform.SetParent(transform);
        display = (CustomInventoryItemCollectableDisplay)go.AddComponent(template.GetType());
        display.CopySettingsFrom(template);
        display.Owner = this;
        display.OnActivate();
    }

    /// <summary>The use button went down on this slot.</summary>
    public void ConsumeStart()
    {
        if (item == null || blocked || !item.CanConsumeRightNow()) return;
        promptShown = true;
        if (display != null) display.OnConsumeStart();
    }

    /// <summary>The hold was kept to its end.</summary>
    public void ConsumeComplete()
    {
        if (item == null || blocked) return;
        ConsumeBlock(true);
        if (display != null) display.OnConsumeComplete();
        isPendingCloseUsage = true;
        consumeRoutine = this.StartCoroutine(ConsumeAfterWait());
        if (display != null) display.OnConsumeEnd();
    }

    /// <summary>The hold was let go before its end.</summary>
    public void ConsumeCancel()
    {
        if (display != null) display.OnConsumeEnd();
    }

    private IEnumerator ConsumeAfterWait()
    {
        yield return new WaitForSeconds(UseDelay);
        consumeRoutine = null;
        if (!isPendingCloseUsage) yield break;
        isPendingCloseUsage = false;
        HidePromptData(false);
        if (item != null) item.ConsumeItemResponse();
        CollectableItemManager.IncrementVersion();
        ConsumeBlock(false);
    }

    private void ConsumeBlock(bool value) => blocked = value;

    private void HidePromptData(bool instant) => promptShown = false;
}

/// <summary>
/// A custom look for a collectable in its inventory slot: told when it is shown and hidden and
/// when a hold on it starts, completes and ends. The slot's held shake is scaled by
/// JitterMagnitudeMultiplier.
/// </summary>
public class CustomInventoryItemCollectableDisplay : MonoBehaviour
{
    private float jitterMagnitudeMultiplier = 1f;

    public float JitterMagnitudeMultiplier => jitterMagnitudeMultiplier;

    /// <summary>The slot that shows this display, or null on a template.</summary>
    public InventoryItemSelectable Owner { get; set; }

    internal void CopySettingsFrom(CustomInventoryItemCollectableDisplay template) =>
        jitterMagnitudeMultiplier = template.jitterMagnitudeMultiplier;

    public virtual void OnActivate() { }

    public virtual void OnDeactivate() { }

    public virtual void OnConsumeStart() { }

    public virtual void OnConsumeComplete() { }

    public virtual void OnConsumeEnd() { }
}

/// <summary>The inventory's item pane: the selected item's name and description texts.</summary>
public class InventoryItemManager : MonoBehaviour
{
    private TextMeshPro nameText;
    private TextMeshPro descriptionText;

    /// <summary>Sets the texts to the item's name and description.</summary>
    public void ShowItem(CollectableItem item)
    {
        if (nameText != null) nameText.text = item != null ? item.GetDisplayName(SavedItem.ReadSource.Inventory) : "";
        if (descriptionText != null) descriptionText.text = item != null ? item.GetDescription(SavedItem.ReadSource.Inventory) : "";
    }
}

/// <summary>The pick-up message in the screen's corner: an item's icon and name, shown a while.</summary>
public class CollectableUIMsg : MonoBehaviour
{
    /// <summary>Seconds a message stays up.</summary>
    public const float ShowTime = 3f;
    /// <summary>The most messages up at once; a further one finds no room.</summary>
    public const int MaxShown = 4;

    private static readonly List<CollectableUIMsg> shown = new List<CollectableUIMsg>();

    public SavedItem Item { get; private set; }
    public string Text { get; private set; } = "";
    public Color TextColor { get; private set; }
    private float left;

    /// <summary>Shows a message for <paramref name="item"/>, or returns null when there is no room.</summary>
    public static CollectableUIMsg Spawn(SavedItem item, Color textColor)
    {
        shown.RemoveAll(m => m == null);
        if (item == null || shown.Count >= MaxShown) return null;
        var go = new GameObject("CollectableUIMsg " + item.name);
        var msg = go.AddComponent<CollectableUIMsg>();
        msg.Item = item;
        msg.Text = item.GetPopupName();
        msg.TextColor = textColor;
        msg.left = ShowTime;
        shown.Add(msg);
        return msg;
    }

    private void Update()
    {
        left -= Time.deltaTime;
        if (left <= 0f)
        {
            shown.Remove(this);
            Destroy(gameObject);
        }
    }
}

/// <summary>The kind of a tool: its colour in the crest's slots, or a silk skill.</summary>
public enum ToolItemType { Red, Blue, Yellow, Skill }

/// <summary>A tool Hornet can equip.</summary>
public class ToolItem : ScriptableObject
{
    private ToolItemType type;

    public ToolItemType Type { get => type; set => type = value; }
}

/// <summary>A crest Hornet can wear; it is equipped while the save's current crest has its name.</summary>
public class ToolCrest : ScriptableObject
{
    /// <summary>The hero's settings while it is worn.</summary>
    public HeroControllerConfig HeroConfig;

    public bool IsEquipped => PlayerData.instance != null && PlayerData.instance.CurrentCrestID == name;
}

/// <summary>Whether Hornet's tools can be used: freely, not at all, or held during a cutscene.</summary>
public enum ToolsActiveStates { Active, Cutscene, Inactive }

/// <summary>The tools' manager: the state that says whether tools can be used now.</summary>
public class ToolItemManager : ManagerSingleton<ToolItemManager>
{
    private static ToolsActiveStates activeState = ToolsActiveStates.Active;

    public static ToolsActiveStates ActiveState => activeState;

    public static void SetActiveState(ToolsActiveStates state) => activeState = state;

    /// <summary>A cutscene holds the tools; its end gives them back.</summary>
    public static void SetIsInCutscene(bool value)
    {
        if (value) activeState = ToolsActiveStates.Cutscene;
        else if (activeState == ToolsActiveStates.Cutscene) activeState = ToolsActiveStates.Active;
    }
}
