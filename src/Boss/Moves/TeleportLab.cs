/*
 * Reads her drawings' boxes and lays her as a teleport streak. Box gives a drawing's box in her
 * own sprite collection (centre and size, unscaled), the way Tele reads its clip rows. Lay shows a
 * drawing at a point, turned along a line, optionally stretched over it, inked, and faced.
 */
using System;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>Her drawings' boxes, and her laid along a teleport's line.</summary>
internal static class TeleportLab
{
    /// <summary>The ink a laid streak is tinted, as a draw part's ink flag tints her.</summary>
    private static readonly Color Ink = new Color(0.16f, 0.09f, 0.12f, 1f);

    /// <summary>
    /// The drawing's box in her sprite collection, as its centre and size in her unscaled units; a
    /// drawing missing from her collection gets a 3 by 1 box at the origin.
    /// </summary>
    internal static (Vector2, Vector2) Box(Kit k, string drawing)
    {
        var sprite = k.Self.GetComponent<tk2dSprite>();
        int id = sprite != null && sprite.Collection != null ? sprite.Collection.GetSpriteIdByName(drawing, -1) : -1;
        if (id < 0) return (Vector2.zero, new Vector2(3f, 1f));
        var b = sprite.Collection.spriteDefinitions[id].boundsData;
        return ((Vector2)b[0], (Vector2)b[1]);
    }

    /// <summary>
    /// Lays her at <paramref name="at"/> in <paramref name="drawing"/> (shown by
    /// <paramref name="hold"/>), turned along <paramref name="from"/> to <paramref name="to"/>:
    /// <paramref name="stretch"/> spans the drawing's box over that line, <paramref name="back"/>
    /// draws her facing back along it, <paramref name="face"/> turns her toward
    /// <paramref name="to"/> first (else her facing is kept). She is left at rest, her depth kept.
    /// </summary>
    internal static void Lay(Kit k, float baseScale, string drawing, bool ink, Action hold, Vector2 at, Vector2 from, Vector2 to,
        bool stretch, bool back, bool face)
    {
        Transform tr = k.Self.transform;
        Vector2 along = to - from;
        if (face && Mathf.Abs(along.x) > 0.001f) k.Face(Mathf.Sign(along.x), true);
        float side = tr.localScale.x >= 0f ? 1f : -1f;
        if (back) side = -side;
        hold?.Invoke();
        var sprite = k.Self.GetComponent<tk2dSprite>();
        if (sprite != null) sprite.color = ink ? Ink : Color.white;
        // The box's width over the line's length, when stretched; her own size otherwise.
        float wide = Box(k, drawing).Item2.x * baseScale;
        float sx = stretch && wide > 0.001f ? along.magnitude / wide : 1f;
        tr.localScale = new Vector3(side * baseScale * sx, baseScale, tr.localScale.z);
        float deg = along.sqrMagnitude > 1e-6f ? SequenceLab.ArcAimOffThrow(drawing, back ? -along : along, side) : 0f;
        tr.rotation = Quaternion.Euler(0f, 0f, deg);
        tr.position = new Vector3(at.x, at.y, tr.position.z);
        if (k.Body != null) k.Body.linearVelocity = Vector2.zero;
    }
}
