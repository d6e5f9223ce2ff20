/*
 * Loads PNGs embedded in the assembly into textures and sprites, caches them in static
 * dictionaries and marks them DontDestroyOnLoad so they outlast scene changes. Texture is the only
 * loader. Sprite, Wipe and WipeX cut sprites from its texture under keys holding each parameter
 * that changes the result. On wraps a Sprite in a child renderer, optionally with the Additive
 * material, and a missing resource gives null at every level.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Vespa.Boss;

// Pictures embedded in the DLL as Vespa.art.<name>.png, loaded once into textures and sprites and cached.
internal static class Art
{
    private static readonly Dictionary<string, Texture2D> textures = new();
    private static readonly Dictionary<string, Sprite> sprites = new();
    private static readonly Dictionary<string, Sprite> wipes = new();

    public static Texture2D Texture(string name)
    {
        // A stored null from a missing resource, or a destroyed texture, fails the cached != null
        // test, so the load is tried again.
        if (textures.TryGetValue(name, out Texture2D cached) && cached != null) return cached;
        using Stream s = typeof(Art).Assembly.GetManifestResourceStream("Vespa.art." + name + ".png");
        if (s == null) { VespaPlugin.Log.LogWarning("art: no " + name + ".png in the DLL"); textures[name] = null; return null; }
        byte[] data = new byte[s.Length];
        // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full or
        // the stream ends.
        int r = 0; while (r < data.Length) { int n = s.Read(data, r, data.Length - r); if (n <= 0) break; r += n; }
        // The 2x2 size is a placeholder that LoadImage replaces with the PNG's own size.
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Vespa art " + name };
        t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
        ImageConversion.LoadImage(t, data);
        UnityEngine.Object.DontDestroyOnLoad(t);
        textures[name] = t;
        return t;
    }

    // pivot in 0..1 of the picture; pixels-per-unit sets its rest size (a 200px pic at 256 = 0.78 units)
    public static Sprite Sprite(string name, float ppu, float px = 0.5f, float py = 0.5f)
    {
        // The pivot is part of the key, so one picture at two pivots gives two separate sprites.
        string key = $"{name}@{ppu}@{px}@{py}";
        if (sprites.TryGetValue(key, out Sprite cached) && cached != null) return cached;
        Texture2D t = Texture(name);
        if (t == null) return null;
        cached = UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(px, py), ppu, 0, SpriteMeshType.FullRect);
        cached.name = name;
        UnityEngine.Object.DontDestroyOnLoad(cached);
        sprites[key] = cached;
        return cached;
    }

    // A sprite showing only `frac` of the picture's height (an even number of rows, at least two),
    // taken from the bottom or the top.
    public static Sprite Wipe(string name, float ppu, float frac, bool fromTop = false)
    {
        Texture2D t = Texture(name);
        if (t == null) return null;
        // Halving, rounding and doubling keeps the row count even, so height 300 with frac 0.5
        // gives 150, and frac 0 is raised to 2; the key uses this count, so fractions that round
        // alike share one sprite.
        int h = Mathf.Clamp(Mathf.RoundToInt(t.height * Mathf.Clamp01(frac) / 2f) * 2, 2, t.height);
        string key = $"{name}@{ppu}@{h}@{fromTop}";
        if (wipes.TryGetValue(key, out Sprite cached) && cached != null) return cached;
        Rect from = fromTop ? new Rect(0, t.height - h, t.width, h) : new Rect(0, 0, t.width, h);
        // The pivot is the full picture's centre in strip units: with height 300 and 150 rows from
        // the bottom, py is 1, the strip's top edge, and it goes above 1 when under half the rows
        // show.
        float py = fromTop ? 1f - (t.height * 0.5f) / h : (t.height * 0.5f) / h;    // kept rows stay at the picture's own height
        cached = UnityEngine.Sprite.Create(t, from, new Vector2(0.5f, py), ppu, 0, SpriteMeshType.FullRect);
        cached.name = name + " wipe";
        UnityEngine.Object.DontDestroyOnLoad(cached);
        wipes[key] = cached;
        return cached;
    }

    // The same across the width, taken from the right or the left edge, pivoted on that edge.
    public static Sprite WipeX(string name, float ppu, float frac, bool fromRight = true)
    {
        Texture2D t = Texture(name);
        if (t == null) return null;
        int w = Mathf.Clamp(Mathf.RoundToInt(t.width * Mathf.Clamp01(frac) / 2f) * 2, 2, t.width);
        // The x before ppu keeps these keys apart from Wipe's in the shared wipes dictionary.
        string key = $"{name}@x{ppu}@{w}@{fromRight}";
        if (wipes.TryGetValue(key, out Sprite cached) && cached != null) return cached;
        Rect from = fromRight ? new Rect(t.width - w, 0, w, t.height) : new Rect(0, 0, w, t.height);
        cached = UnityEngine.Sprite.Create(t, from, new Vector2(fromRight ? 1f : 0f, 1f), ppu, 0, SpriteMeshType.FullRect);
        cached.name = name + " wipe";
        UnityEngine.Object.DontDestroyOnLoad(cached);
        wipes[key] = cached;
        return cached;
    }

    // ---- additive material for glowing parts ---------------------------------
    // A built-in additive particle shader, else the shader of any loaded additive material,
    // else Sprites/Default; built once and cached.
    private static Material additive;
    public static Material Additive()
    {
        if (additive == null)
        {
            Shader s = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive");
            if (s == null)
            {
                var mats = Resources.FindObjectsOfTypeAll<Material>();
                foreach (Material m in mats)
                    if (m != null && m.shader != null && m.shader.name.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0) { s = m.shader; break; }
            }
            s ??= Shader.Find("Sprites/Default");
            // When no shader is found nothing is cached, so this call returns null and the next
            // one searches again.
            if (s != null) { additive = new Material(s); VespaPlugin.Log.LogInfo("art: additive parts drawn with " + s.name); }
        }
        return additive;
    }

    // A sprite child of `parent`, sorted relative to `sortLike` by `orderOffset`, optionally additive.
    public static SpriteRenderer On(GameObject parent, string name, float ppu, Renderer sortLike, int orderOffset, string child = null, bool add = false)
    {
        Sprite s = Sprite(name, ppu);
        if (s == null) return null;
        // With worldPositionStays false the new child sits on the parent's origin, unrotated and
        // unscaled relative to it.
        var go = new GameObject(child ?? name) { layer = parent.layer };
        go.transform.SetParent(parent.transform, false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = s;
        if (add) { Material m = Additive(); if (m != null) sr.sharedMaterial = m; }
        // Without a reference renderer the offset becomes the absolute order on the Default layer.
        if (sortLike != null) { sr.sortingLayerID = sortLike.sortingLayerID; sr.sortingOrder = sortLike.sortingOrder + orderOffset; }
        else { sr.sortingLayerName = "Default"; sr.sortingOrder = orderOffset; }
        return sr;
    }
}
