/*
 * Finds the active renderers drawing the plinth tile sprite, stores their colours, and animates
 * them through a small phase machine on a host object. Phase 0 eases from the room level to the
 * dim level. Phase 1 holds. Phase 2 starts at `Cut` and decays from full light toward the room
 * level until `Restore` puts back the stored colours and destroys the host.
 */
using System.Collections.Generic;
using BossKit.Core;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// Dims the room's honeycomb plinth tiles during the verdict, and nothing else: every active
/// sprite drawing "hive_charm_plinth_0004_1" is darkened to a level, lit fully at the strike,
/// and eased back before each takes back exactly the colour it held.
/// </summary>
internal sealed class VerdictComb : MonoBehaviour
{
    // The tiles' own level in the room; a level is applied relative to it.
    const float RoomLevel = 0.58f;

    /// <summary>
    /// `t` is in seconds since the phase's start. `LateUpdate` converts it to frames at 60 a
    /// second.
    /// </summary>
    float dim, dimFrames, settleFrames, t;
    /// <summary>
    /// Phase 0 means dimming, 1 means holding with nothing advanced, and 2 means settling after the
    /// strike.
    /// </summary>
    int phase;
    Kit k;

    /// <summary>
    /// Collects the plinth tiles and starts dimming them towards <paramref name="dim"/> over
    /// <paramref name="dimFrames"/> frames (at once when that is zero or less). Null when the
    /// room has no such tiles.
    /// </summary>
    public static VerdictComb Begin(Kit k, float dim, float dimFrames, float settleFrames)
    {
        var go = new GameObject("Vespa Verdict Comb");
        var c = go.AddComponent<VerdictComb>();
        c.k = k; c.dim = Mathf.Clamp(dim, 0f, 1f);
        // `snap` is read before the `Max(1)` clamp, which would otherwise hide a zero.
        bool snap = dimFrames <= 0f; c.dimFrames = Mathf.Max(1f, dimFrames);
        c.settleFrames = Mathf.Max(1f, settleFrames);
        // Marks the creation frame so `LateUpdate` skips it.
        c.heldOn = Time.frameCount;

        foreach (var s in Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None))
            if (s.sprite != null && s.sprite.name == "hive_charm_plinth_0004_1" && s.gameObject.activeInHierarchy)
                c.cells.Add((s, s.color));
        if (c.cells.Count == 0) { Object.Destroy(go); return null; }

        // A snap applies the dim level at once and skips phase 0.
        if (snap) { c.Apply(c.dim); c.phase = 1; }
        return c;
    }

    /// <summary>Jumps straight to the dimmed level if the dimming is still running.</summary>
    public void Dark() { if (phase != 0) return; phase = 1; Apply(dim); }

    /// <summary>The strike: the tiles at full light, then settling back.</summary>
    public void Cut()
    {
        // Resetting `t` makes the settle count from the strike.
        phase = 2; t = 0f; heldOn = Time.frameCount;
        Apply(1f);
    }

    /// <summary>Each renderer takes back exactly the colour it held.</summary>
    public void Restore()
    {
        foreach (var (s, orig) in cells)
            if (s != null) s.color = orig;
        // `cells` is emptied, so later `Apply` or `Restore` calls on this instance touch nothing.
        cells.Clear();
        Destroy(gameObject);
    }

    void LateUpdate()
    {
        if (Time.frameCount == heldOn) return; // the frame that started a phase is not advanced
        t += Time.deltaTime;
        // Durations are counted in 60-a-second frames of elapsed time, whatever the actual frame
        // rate.
        float f = t * 60f;
        switch (phase)
        {
            case 0:
            {   float k = Mathf.Clamp01(f / dimFrames);
                Apply(Mathf.Lerp(RoomLevel, dim, k * k * (3 - 2 * k)));
                if (k >= 1f) phase = 1;
                break;
            }
            // The level starts at 1 and, at f equal to `settleFrames`, reaches 0.58 + 0.42 ×
            // (2/3)^7.5 ≈ 0.60. `Restore` then sets the exact stored colours.
            case 2:
            {   if (f >= settleFrames) { Restore(); return; }
                // Back towards the room's level, decaying over the settle.
                Apply(RoomLevel + (1f - RoomLevel) * Mathf.Pow(2f / 3f, (f / settleFrames) * 7.5f));
                break;
            }
        }
    }

    /// <summary>The tiles to a level: each renderer's colour scaled by the level over the room's.</summary>
    void Apply(float level)
    {
        // The ratio is level ÷ 0.58. At 0.58 the original colour is kept, at 1.0 it is multiplied
        // by 1.72 and capped at 1, and at 0.29 it is halved. Alpha is never changed.
        float r = level / RoomLevel;
        foreach (var (s, orig) in cells)
            if (s != null) s.color = new Color(Mathf.Min(1f, orig.r * r), Mathf.Min(1f, orig.g * r), Mathf.Min(1f, orig.b * r), orig.a);
    }

    /// <summary>
    /// The renderers paired with their colours at `Begin`. The null checks skip renderers that have
    /// since been destroyed.
    /// </summary>
    readonly List<(SpriteRenderer s, Color orig)> cells = new();
    /// <summary>
    /// Stays -1 until `Begin` sets it.
    /// </summary>
    int heldOn = -1;
}
