/*
 * Redraws a cross-stitch copy's strokes into another rectangle. The copy keeps playing with its
 * own strokes hidden (MissClipSlashes sets StrokesHidden); each Tick reads every stroke's current
 * sprite, position, turn and size and draws it again with the copy's own area mapped onto Into.
 * Stray strokes, their number and places fixed by the seed, repeat the strokes at other points of
 * Into. Destroy removes what the remix drew.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// A cross-stitch copy's strokes, drawn again into a chosen rectangle, with seeded strays.
/// </summary>
internal sealed class StitchRemix
{
    private readonly CrossStitchCopy stitch;
    private readonly Rect into;
    private readonly float face;
    private readonly float z;
    /// <summary>The copy's own reach, the rectangle its strokes are mapped from.</summary>
    private readonly Rect from;
    /// <summary>Per stray: where in Into it sits (0 to 1 on each axis), its extra turn, and which stroke it repeats.</summary>
    private readonly (Vector2 at, float turn, int of)[] strays;
    private SpriteRenderer[] strokes;
    private readonly List<SpriteRenderer> drawn = new();
    private readonly GameObject holder;

    /// <summary>
    /// Remixes <paramref name="stitch"/> into <paramref name="into"/> (world units), facing
    /// <paramref name="face"/>, with <paramref name="stray"/> strays placed by
    /// <paramref name="seed"/>, drawn at depth <paramref name="z"/>.
    /// </summary>
    public StitchRemix(Kit k, CrossStitchCopy stitch, Rect into, float face, int stray, int seed, float z)
    {
        this.stitch = stitch;
        this.into = into;
        this.face = face >= 0f ? 1f : -1f;
        this.z = z;
        from = Reach(stitch, this.face, into.height);
        var rng = new System.Random(seed);
        strays = new (Vector2, float, int)[Mathf.Max(0, stray)];
        for (int i = 0; i < strays.Length; i++)
            strays[i] = (new Vector2((float)rng.NextDouble(), (float)rng.NextDouble()), (float)(rng.NextDouble() * 90.0 - 45.0), rng.Next());
        holder = new GameObject("Vespa Stitch Remix");
    }

    /// <summary>
    /// The copy's damage outline when it has one; otherwise its reach ahead and behind its spawn
    /// point, as tall as the target.
    /// </summary>
    private static Rect Reach(CrossStitchCopy s, float face, float tall)
    {
        if (s != null && s.Area.Length > 0)
        {
            float x0 = s.Area.Min(p => p.x), x1 = s.Area.Max(p => p.x), y0 = s.Area.Min(p => p.y), y1 = s.Area.Max(p => p.y);
            if (x1 - x0 > 0.01f && y1 - y0 > 0.01f) return Rect.MinMaxRect(x0, y0, x1, y1);
        }
        Vector3 at = s != null ? s.At : Vector3.zero;
        float lo = face > 0f ? at.x - CrossStitchCopy.ReachBack : at.x - CrossStitchCopy.ReachForward;
        float hi = face > 0f ? at.x + CrossStitchCopy.ReachForward : at.x + CrossStitchCopy.ReachBack;
        return Rect.MinMaxRect(lo, at.y - tall * 0.5f, hi, at.y + tall * 0.5f);
    }

    /// <summary>True while the copy plays, so its remix is still being drawn.</summary>
    public bool Playing => stitch != null && stitch.Playing && holder != null;

    /// <summary>Draws the strokes as the copy shows them now, mapped into the rectangle, and the strays.</summary>
    public void Tick()
    {
        if (holder == null) return;
        if (!Playing) { foreach (var d in drawn) if (d != null) d.enabled = false; return; }
        strokes ??= stitch.Renderers.OfType<SpriteRenderer>().Where(r => r.name.StartsWith("Hornet_art")).ToArray();
        float sx = into.width / Mathf.Max(0.01f, from.width), sy = into.height / Mathf.Max(0.01f, from.height);
        int n = 0;
        for (int i = 0; i < strokes.Length; i++)
        {
            var src = strokes[i];
            // A stroke the copy is not showing this frame is not drawn either; its strays follow it.
            if (src == null || src.sprite == null || !src.gameObject.activeInHierarchy || src.color.a <= 0.001f) continue;
            Vector2 u = new Vector2((src.transform.position.x - from.xMin) / Mathf.Max(0.01f, from.width), (src.transform.position.y - from.yMin) / Mathf.Max(0.01f, from.height));
            Draw(n++, src, into.min + new Vector2(u.x * into.width, u.y * into.height), 0f, sx, sy);
            foreach (var s in strays)
                if (s.of % strokes.Length == i)
                    Draw(n++, src, into.min + new Vector2(s.at.x * into.width, s.at.y * into.height), s.turn * face, sx, sy);
        }
        for (int i = n; i < drawn.Count; i++) if (drawn[i] != null) drawn[i].enabled = false;
    }

    /// <summary>Draws stroke <paramref name="src"/> as the remix's <paramref name="slot"/>-th sprite.</summary>
    private void Draw(int slot, SpriteRenderer src, Vector2 at, float turn, float sx, float sy)
    {
        while (drawn.Count <= slot)
        {
            var go = new GameObject("Vespa Stitch Remix Stroke " + (drawn.Count + 1));
            go.transform.SetParent(holder.transform, false);
            drawn.Add(go.AddComponent<SpriteRenderer>());
        }
        var r = drawn[slot];
        if (r == null) return;
        r.sprite = src.sprite;
        r.sharedMaterial = src.sharedMaterial;
        r.color = src.color;
        r.flipX = src.flipX;
        r.flipY = src.flipY;
        r.sortingLayerID = src.sortingLayerID;
        r.sortingOrder = src.sortingOrder;
        var t = r.transform;
        t.SetPositionAndRotation(new Vector3(at.x, at.y, z), Quaternion.Euler(0f, 0f, src.transform.eulerAngles.z + turn));
        Vector3 l = src.transform.lossyScale;
        t.localScale = new Vector3(l.x * sx, l.y * sy, 1f);
        r.enabled = true;
    }

    /// <summary>Removes every stroke the remix drew.</summary>
    public void Destroy()
    {
        if (holder != null) Object.Destroy(holder);
        drawn.Clear();
    }
}
