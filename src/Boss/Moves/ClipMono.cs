/*
 * The clip's mono pass: from the staged catch to the floor hit the room drops out to black and
 * only the fighters, the cross-stitch and the clip's effects stay drawn. Make takes the black
 * solid the clip rig carries (MakeRig hid it); Apply stretches it over the camera's view each
 * frame and sorts it just under her, Hornet and the cross-stitch the getter hands back; Off hides
 * it again.
 */
using System;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// A black backdrop under the fighters while the clip's mono pass runs, made from the clip
/// rig's own black solid.
/// </summary>
internal sealed class ClipMono
{
    private readonly Kit k;
    private readonly SpriteRenderer solid;
    private readonly Func<CrossStitchCopy> stitch;

    private ClipMono(Kit k, SpriteRenderer solid, Func<CrossStitchCopy> stitch)
    {
        this.k = k;
        this.solid = solid;
        this.stitch = stitch;
    }

    /// <summary>
    /// The pass for a rig, or null when there is no rig or it carries no black solid.
    /// <paramref name="stitch"/> hands back the cross-stitch copy up at the time, or null.
    /// </summary>
    public static ClipMono Make(Kit k, GameObject rig, Func<CrossStitchCopy> stitch)
    {
        var t = rig != null ? rig.transform.Find("black_solid") : null;
        var solid = t != null ? t.GetComponent<SpriteRenderer>() : null;
        if (solid == null || solid.sprite == null) return null;
        var mono = new ClipMono(k, solid, stitch);
        mono.Apply();
        return mono;
    }

    /// <summary>Covers the view in black, just under everything the pass keeps drawn.</summary>
    public void Apply()
    {
        if (solid == null || k.Self == null) return;
        var her = k.Self.GetComponent<MeshRenderer>();
        // Sorted on her layer, one under the lowest of her, Hornet and the cross-stitch on it.
        int layer = her != null ? her.sortingLayerID : solid.sortingLayerID;
        int order = her != null ? her.sortingOrder : 0;
        float z = k.Self.transform.position.z;
        var hero = HeroController.instance;
        if (hero != null)
        {
            var hr = hero.GetComponent<MeshRenderer>();
            if (hr != null && hr.sortingLayerID == layer) order = Mathf.Min(order, hr.sortingOrder);
            z = Mathf.Max(z, hero.transform.position.z);
        }
        var copy = stitch?.Invoke();
        if (copy != null)
        {
            foreach (var r in copy.Renderers)
                if (r != null && r.sortingLayerID == layer) order = Mathf.Min(order, r.sortingOrder);
            z = Mathf.Max(z, copy.At.z);
        }
        solid.sortingLayerID = layer;
        solid.sortingOrder = order - 1;
        solid.color = Color.black;
        solid.enabled = true;
        Cover(z + 0.5f);
    }

    /// <summary>Stretches the solid over twice the camera's view, at depth <paramref name="z"/>.</summary>
    private void Cover(float z)
    {
        Camera cam = GameCameras.instance ? GameCameras.instance.mainCamera : Camera.main;
        if (cam == null) return;
        float dist = z - cam.transform.position.z;
        Vector3 lo = cam.ViewportToWorldPoint(new Vector3(0f, 0f, dist));
        Vector3 hi = cam.ViewportToWorldPoint(new Vector3(1f, 1f, dist));
        var t = solid.transform;
        t.SetPositionAndRotation(new Vector3((lo.x + hi.x) * 0.5f, (lo.y + hi.y) * 0.5f, z), Quaternion.identity);
        // Twice the view, so the camera can move between frames without uncovering an edge; it
        // stays on the rig (and goes with it), so the rig's own scale is divided out.
        Vector2 size = solid.sprite.bounds.size;
        Vector3 p = t.parent != null ? t.parent.lossyScale : Vector3.one;
        t.localScale = new Vector3((hi.x - lo.x) * 2f / Mathf.Max(0.01f, size.x) / Mathf.Max(0.01f, Mathf.Abs(p.x)),
            (hi.y - lo.y) * 2f / Mathf.Max(0.01f, size.y) / Mathf.Max(0.01f, Mathf.Abs(p.y)), 1f);
    }

    /// <summary>Hides the backdrop; the room shows again.</summary>
    public void Off()
    {
        if (solid != null) solid.enabled = false;
    }
}
