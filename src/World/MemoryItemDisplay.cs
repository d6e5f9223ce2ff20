/*
 * Supplies the memory item's inventory display and drives its hold. Template builds one inactive,
 * persistent prototype, and Give stores it in the item's private display field. OnActivate then
 * sets the sprite, scale and draw order of the display being shown. The consume callbacks run the
 * hold: start clears the trip flag and begins ClosingIn on the holder, complete marks the hold
 * done and calls MemoryItem.AtThePop one frame later, and end stops ClosingIn only when the hold
 * was let go early.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using TeamCherry.NestedFadeGroup;
using UnityEngine;
using Vespa.Boss;

namespace Vespa.World;

/// <summary>Her memory item's appearance in the inventory: her icon, held with the inventory's
/// held shake. Completing the hold begins the trip into her memory.</summary>
internal sealed class MemoryItemDisplay : CustomInventoryItemCollectableDisplay
{
    private SpriteRenderer icon;
    /// <summary>
    /// Reset at each hold start; OnConsumeEnd reads it to tell a let-go from a completed hold.
    /// </summary>
    private bool completed;   // hold completed: the end is not a let-go

    /// <summary>
    /// Private members found by name and written with ?., so a missing one is skipped without an
    /// error.
    /// </summary>
    private static readonly FieldInfo JitterField = AccessTools.Field(typeof(CustomInventoryItemCollectableDisplay), "jitterMagnitudeMultiplier");
    private static readonly FieldInfo DisplayField = AccessTools.Field(typeof(CollectableItem), "customInventoryDisplay");
    /// <summary>Her icon's shake scale against the game's.</summary>
    public const float Jitter = 0.5f;

    private static GameObject holder;
    private static MemoryItemDisplay template;

    /// <summary>The shared template: an inactive holder kept across scene loads, with the display
    /// on a child that carries a sprite renderer.</summary>
    public static MemoryItemDisplay Template()
    {
        // Reused until destroyed, so every Give shares one template.
        if (template != null) return template;
        holder = new GameObject("Vespa memory item display (template)");
        // The inactive holder keeps the template out of the scene's update and drawing, and
        // DontDestroyOnLoad keeps it across scene loads.
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(holder);
        GameObject child = new GameObject("Vespa memory item display");
        child.transform.SetParent(holder.transform, false);
        child.AddComponent<SpriteRenderer>();
        template = child.AddComponent<MemoryItemDisplay>();
        JitterField?.SetValue(template, Jitter);
        return template;
    }

    /// <summary>Gives her item this display as its custom inventory display.</summary>
    public static void Give(CollectableItem item) { DisplayField?.SetValue(item, Template()); }

    private void Awake()
    {
        icon = GetComponent<SpriteRenderer>();
        // Adds the fade-group component only when one is not already present.
        if (GetComponent<NestedFadeGroupSpriteRenderer>() == null) gameObject.AddComponent<NestedFadeGroupSpriteRenderer>();
    }

    public override void OnActivate()
    {
        // Without a renderer from Awake there is nothing to set up.
        if (icon == null) return;
        float scale;
        try
        {
            icon.sprite = Wiring.Icon();
            scale = Wiring.IconScale;
            Vector3 scales = new Vector3(scale, scale, 1f);
            transform.localScale = scales;
            // The template keeps the same scale, so copies made from it match.
            if (template != null) template.transform.localScale = scales;
        }
        catch (System.Exception error) { VespaPlugin.Log.LogWarning("memory item display: no icon (" + error.Message + ")"); }
        // Draw order: the parent's renderer's sorting, material and layer.
        if (transform.parent != null && transform.parent.GetComponent<SpriteRenderer>() is SpriteRenderer owner)
        {
            icon.sortingLayerID = owner.sortingLayerID;
            icon.sortingOrder = owner.sortingOrder;
            icon.sharedMaterial = owner.sharedMaterial;
            gameObject.layer = owner.gameObject.layer;
        }
    }

    public override void OnConsumeStart()
    {
        completed = false;
        MemoryItem.HoldStarted();
        VespaPlugin.Log.LogInfo("memory item: held (icon shake x" + JitterMagnitudeMultiplier.ToString("0.00") + " of the game's)");
        // The closing-in follows the holder when there is one, else this display.
        ClosingIn.Begin((Owner != null ? Owner.transform : transform));
    }

    public override void OnConsumeComplete()
    {
        completed = true;
        ClosingIn.Held();
        if (Owner != null)
        {
            // The trip begins one frame later, on the holder.
            Owner.StartCoroutine(TripAtThePop(Owner));
            return;
        }
        // With no holder, AtThePop gets null, logs and returns without closing anything.
        MemoryItem.AtThePop(null);
    }

    private static IEnumerator TripAtThePop(InventoryItemSelectable owner)
    {
        yield return null;
        MemoryItem.AtThePop(owner);
    }

    public override void OnConsumeEnd()
    {
        // After a completed hold the closing-in is left to Go, which stops it itself.
        if (!completed) ClosingIn.Stop("let go", false);
    }
}
