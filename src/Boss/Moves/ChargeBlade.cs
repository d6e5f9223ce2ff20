/*
 * Her charged cut's blade: their slash (ChargeTheirs.Along) laid along the cut she swings. Spawn
 * reads the cut box of the drawing she shows (tele_slashNNNN's "Cut NNNN"), traces its edge from
 * its first point to its farthest forward as her mark, and plays the baked strokes there on an
 * object of its own. EndAll puts out every blade still playing. Bind makes the blade's settings
 * under the charge slash's section.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>The light of her charged cut, laid along the cut she swings.</summary>
internal static class ChargeBlade
{
    private static ConfigEntry<bool> on;
    private static ConfigEntry<float> widest, apex, frayFrom, endFrom;
    private static readonly List<GameObject> live = new List<GameObject>();

    public static void Bind(ConfigFile c, string section)
    {
        on = c.Bind(section, "Blade", true, "Her charged cuts leave their slash along the cut.");
        widest = c.Bind(section, "BladeWidest", 1f, "The blade's widest, as a multiple of their stroke's width.");
        apex = c.Bind(section, "BladeApex", 0.45f, "Where along the cut the blade is widest (0-1).");
        frayFrom = c.Bind(section, "BladeFrayFrom", 0.6f, "Where along the blade their fraying drawing takes over (0-1).");
        endFrom = c.Bind(section, "BladeEndFrom", 0.85f, "Where along the blade their end drawing takes over (0-1).");
    }

    /// <summary>
    /// Lays the blade of her strike <paramref name="strike"/> along the cut of the drawing she
    /// shows, mirrored by <paramref name="facingRight"/>. A style "sN" plays its strokes over N
    /// frames (60 a second); otherwise one stroke a frame.
    /// </summary>
    public static void Spawn(Kit k, int strike, Func<bool> facingRight, string style)
    {
        if (on != null && !on.Value) return;
        string shown = k.Self.GetComponent<tk2dBaseSprite>()?.CurrentSprite?.name;
        if (shown == null || !shown.StartsWith("tele_slash", StringComparison.Ordinal) || shown.Length < 14) return;
        var cut = k.Self.transform.Find("Hit Cut " + shown.Substring(10, 4));
        var poly = cut != null ? cut.GetComponent<PolygonCollider2D>() : null;
        if (poly == null || poly.points.Length < 2) return;
        // Her mark: the cut's edge from its first point to its tip, the point farthest forward.
        Vector2[] pts = poly.points;
        int tip = 0;
        for (int i = 1; i < pts.Length; i++) if (pts[i].x > pts[tip].x) tip = i;
        if (tip < 1) return;
        var path = new Vector2[tip + 1];
        Array.Copy(pts, path, tip + 1);
        var lay = new ChargeTheirs.Lay(widest?.Value ?? 1f, apex?.Value ?? 0.45f, frayFrom?.Value ?? 0.6f, endFrom?.Value ?? 0.85f);
        Sprite[] strokes = ChargeTheirs.Along("vespa.blade." + strike + "." + shown, ChargeTheirs.Smooth(path, 12), lay);
        if (strokes == null || strokes.Length == 0) return;
        int frames = style != null && style.Length > 1 && style[0] == 's' && int.TryParse(style.Substring(1), out int n) && n > 0 ? n : strokes.Length;

        var go = new GameObject("Vespa Charge Blade " + strike);
        Transform her = k.Self.transform;
        go.transform.position = her.position;
        go.transform.rotation = her.rotation;
        float s = Mathf.Abs(her.localScale.x);
        go.transform.localScale = new Vector3((facingRight() ? 1f : -1f) * s, Mathf.Abs(her.localScale.y), 1f);
        var sr = go.AddComponent<SpriteRenderer>();
        var mr = k.Self.GetComponent<MeshRenderer>();
        if (mr != null) { sr.sortingLayerID = mr.sortingLayerID; sr.sortingOrder = mr.sortingOrder + 1; }
        go.AddComponent<Stroke>().Begin(sr, strokes, frames / 60f);
        live.Add(go);
    }

    /// <summary>Every blade still playing goes.</summary>
    public static void EndAll()
    {
        foreach (GameObject go in live)
            if (go != null) UnityEngine.Object.Destroy(go);
        live.Clear();
    }

    /// <summary>Plays the strokes in turn over its seconds, then destroys its object.</summary>
    private sealed class Stroke : MonoBehaviour
    {
        private SpriteRenderer r;
        private Sprite[] strokes;
        private float life, t;

        public void Begin(SpriteRenderer sr, Sprite[] all, float seconds)
        {
            r = sr;
            strokes = all;
            life = Mathf.Max(0.02f, seconds);
            r.sprite = strokes[0];
        }

        private void Update()
        {
            t += Time.deltaTime;
            if (t >= life) { live.Remove(gameObject); Destroy(gameObject); return; }
            r.sprite = strokes[Mathf.Min(strokes.Length - 1, (int)(t / life * strokes.Length))];
        }
    }
}
