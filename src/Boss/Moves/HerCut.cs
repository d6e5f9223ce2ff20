/*
 * Builds a new sprite from the pale, near-grey pixels of an existing sprite and memoises it by
 * name. `Of` checks the cache and calls `Make` once per name. `Make` first finds the mesh's map to
 * its texture and rasterises the mesh bounds at the sprite's pixel density. It then copies the
 * matching texture region through the GPU and reads it back. Next it scores each pixel and builds
 * a mask from the strongest pixels with `Box` and `Gauss`. Finally it writes the masked pixels
 * into a new texture with a pivot that lines up with the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BossKit.Core;
using BossKit.World;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// Cuts the pale edge of a sprite out into a sprite of its own, the smear a clip draws.
/// Memoised and keyed by the sprite's name; a sprite that cannot be cut is remembered as null.
/// </summary>
internal static class HerCut
{
    /// <summary>
    /// A static cache shared by all callers. Nothing shown here removes entries, and null entries
    /// are kept deliberately.
    /// </summary>
    static readonly Dictionary<string, Sprite> made = new();

    public static Sprite Of(string name)
    {
        if (made.TryGetValue(name, out var s)) return s;
        // Memoised under the name asked for, cut or not, so a failure is not retried every frame.
        try { s = Make(name); } catch (Exception ex)
        { VespaPlugin.Log.LogWarning($"verdict: clip: the smear of {name} not cut ({ex.GetType().Name}: {ex.Message})"); s = null; }
        return made[name] = s;
    }

    static Sprite Make(string name)
    {
        // The drawn copy first, else the game's own sprite; neither loaded, no smear.
        var sprite = Drawings.SpriteOf(name) ?? Borrow.Get<Sprite>(name);
        if (sprite == null || sprite.texture == null)
        { VespaPlugin.Log.LogWarning($"verdict: clip: {name} is not loaded: no smear"); return null; }
        // `u` and `v` hold affine coefficients. As `Uv` uses them, the sheet coordinate is
        // (`u.x`·x + `u.y`·y + `u.z`, `v.x`·x + `v.y`·y + `v.z`) for a mesh-space point.
        var vs = sprite.vertices; var uvs = sprite.uv;
        Vector3 u, v;
        if (vs.Length < 3 || !Needle.Affine(vs, uvs, out u, out v))
        { VespaPlugin.Log.LogWarning($"verdict: clip: {name}'s mesh gives no map to its sheet"); return null; }
        float ppu = sprite.pixelsPerUnit;
        // `Uv` captures these bounds. It is declared before the loop that fills them but is only
        // called after it.
        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
        // The sheet coordinate under the centre of an output pixel (row 0 at the top).
        Vector2 Uv(float col, float row)
        {
            // Column 0 samples at `minX` + 0.5/`ppu`. Rows count downward from `maxY`, so row 0 is
            // the top.
            float wx = minX + (col + 0.5f) / ppu, wy = maxY - (row + 0.5f) / ppu;
            return new(u.x * wx + u.y * wy + u.z, v.x * wx + v.y * wy + v.z);
        }
        // The mesh's own bounds, cut to whole pixels at its density.
        foreach (var vtx in vs) { minX = Mathf.Min(minX, vtx.x); maxX = Mathf.Max(maxX, vtx.x);
            minY = Mathf.Min(minY, vtx.y); maxY = Mathf.Max(maxY, vtx.y); }
        // For example, a mesh 1.5 units wide at 100 pixels a unit gives 150 px. The clamp keeps
        // each side between 2 and 2048.
        int w = Mathf.Clamp(Mathf.RoundToInt((maxX - minX) * ppu), 2, 2048);
        int h = Mathf.Clamp(Mathf.RoundToInt((maxY - minY) * ppu), 2, 2048);
        // The region of the sheet the cut reads: the bound of its four corners on the sheet.
        var corners = new[] { Uv(0, 0), Uv(w - 1, 0), Uv(0, h - 1), Uv(w - 1, h - 1) };
        // An affine map turns the output rectangle into a parallelogram, so the four corners bound
        // the whole read region.
        var lo = new Vector2(corners.Min(q => q.x), corners.Min(q => q.y));
        var hi = new Vector2(corners.Max(q => q.x), corners.Max(q => q.y));
        var sheet = sprite.texture;
        int tw = sheet.width, th = sheet.height;
        // That region is copied at its own resolution, padded by a texel, and read back.
        int W = Mathf.Clamp(Mathf.CeilToInt((hi.x - lo.x)*tw) + 2, 2, 2048);
        int H = Mathf.Clamp(Mathf.CeilToInt((hi.y - lo.y)*th) + 2, 2, 2048);
        var src = RenderTexture.GetTemporary(W, H, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        // A scale of `hi` - `lo` and an offset of `lo` make the target's 0..1 range cover exactly
        // the sheet region from `lo` to `hi`.
        Graphics.Blit(sheet, src, hi - lo, lo);
        // `p` is indexed row-major as `iy`·`W` + `ix`, with byte channels that the next loop
        // divides by 255.
        var p = GpuCopy.ReadNow(src, GpuCopy.Encode(sheet));
        int n = w*h;
        var rr = new float[n]; var gg = new float[n]; var bb = new float[n]; var aa = new float[n];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            Vector2 q = Uv(x, y);
            // This is a nearest-texel lookup. The UV is normalised to the region, scaled to the
            // copy's size and clamped to its edge. The `1e-6` floor avoids dividing by a zero
            // span.
            int ix = Mathf.Clamp((int)((q.x-lo.x)/Mathf.Max(1e-6f,hi.x-lo.x)*W), 0, W-1);
            int iy = Mathf.Clamp((int)((q.y-lo.y)/Mathf.Max(1e-6f,hi.y-lo.y)*H), 0, H-1);
            var c = p[iy*W + ix];
            int i = y*w + x;
            rr[i] = c.r/255f; gg[i] = c.g/255f; bb[i] = c.b/255f; aa[i] = c.a/255f;
        }
        var edge = new float[n]; var core = new float[n];
        for (int i = 0; i < n; i++)
        {
            float mx = Mathf.Max(rr[i],Mathf.Max(gg[i],bb[i])), mn = Mathf.Min(rr[i],Mathf.Min(gg[i],bb[i]));
            // Pale and near neutral counts as edge; coloured pixels are left out by their saturation.
            edge[i] = Mathf.Clamp01((mn-0.62f)/0.25f) * Mathf.Clamp01(1f - (mx-mn-0.06f)/0.12f);
            // The core: edge pixels that are strong and opaque enough.
            core[i] = edge[i] * aa[i] * 255f > 90f ? 1f : 0f;
        }
        // The core is opened (erode, then dilate wider) and feathered.
        float[] a2 = Gauss(Box(Box(core,w,h,2,false),w,h,4,true), w, h, 2f);
        // The mask `a2` comes from `core`. Erosion with radius 2 removes core patches narrower
        // than 5 px. Dilation with radius 4 then regrows the rest wider, and the blur with sigma 2
        // softens the result.
        var px = new Color32[n];
        int drawn = 0;
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            // `o` flips the rows because the texture's row 0 is at the bottom while these arrays
            // start at the top.
            int i = y*w + x, o = (h - 1 - y)*w + x;
            // The mask is boosted and clamped. For example, `a2` = 0.5 becomes 0.8, so a mask
            // value of 0.625 or above passes `edge` × alpha through unchanged.
            float k = edge[i]*aa[i]*Mathf.Clamp01(a2[i]*1.6f);
            // `drawn` only feeds the log line below.
            if (k > 0.16f) drawn++;
            // The drawn colour, kept at least this bright.
            px[o] = k > 0f ? new Color32((byte)(Mathf.Clamp(rr[i], 0.85f, 1f) * 255f),
                (byte)(Mathf.Clamp(gg[i], 0.85f, 1f) * 255f),
                (byte)(Mathf.Clamp(bb[i], 0.85f, 1f) * 255f), (byte)(k*255)) : new Color32(250,250,250,0);
        }
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = $"Vespa Verdict Cut {name}" };
        // Clamp wrapping keeps bilinear filtering at the borders from sampling the opposite edge.
        t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
        // No mipmaps are generated, and the texture stays readable on the CPU.
        t.SetPixels32(px); t.Apply(false, false);
        // The pivot sits where the mesh's origin falls in its bounds, so the cut lands where the sprite does.
        var pivot = new Vector2((0f - minX) / Mathf.Max(0.0001f, maxX - minX), (0f - minY) / Mathf.Max(0.0001f, maxY - minY));
        // The cut uses the source's pixels-per-unit and the pivot above, so its world size and
        // origin match the source sprite. For example, `minX` = -0.5 and `maxX` = 1.0 give
        // `pivot.x` = 0.333.
        var s = Sprite.Create(t, new Rect(0, 0, w, h), pivot, ppu, 0u, SpriteMeshType.FullRect);
        s.name = name;
        VespaPlugin.Log.LogInfo($"verdict: clip: the smear of {name} cut out of her drawing: {drawn} px kept of {n}, {w} x {h} px at {ppu:0} a unit, pivot ({pivot.x:0.000}, {pivot.y:0.000})");
        return s;
    }

    /// <summary>Separable box filter: <paramref name="grow"/> for dilation (max), else erosion (min).</summary>
    static float[] Box(float[] src, int W, int H, int rad, bool grow)
    {
        // Reads outside the image count as 0. With erosion, pixels within `rad` of a border
        // therefore become 0, while dilation is unaffected. The two passes together cover a
        // (2·`rad`+1)-sided square.
        var tmp = new float[src.Length]; var dst = new float[src.Length];
        for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
        { float v = grow ? 0f : 1f;
            for (int dx = -rad; dx <= rad; dx++) { int xx = x + dx; float t = xx >= 0 && xx < W ? src[y*W + xx] : 0f;
                v = grow ? Mathf.Max(v,t) : Mathf.Min(v,t); }
            tmp[y*W + x] = v; }
        for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
        { float v = grow ? 0f : 1f;
            for (int dy = -rad; dy <= rad; dy++) { int yy = y + dy; float t = yy >= 0 && yy < H ? tmp[yy*W + x] : 0f;
                v = grow ? Mathf.Max(v,t) : Mathf.Min(v,t); }
            dst[y*W + x] = v; }
        return dst;
    }

    /// <summary>Separable gaussian blur, zero-padded at the borders.</summary>
    static float[] Gauss(float[] src, int W, int H, float sigma)
    {
        // For example, sigma 2 gives radius 6 and 13 taps.
        int rad = Mathf.CeilToInt(sigma * 3f);
        var k = new float[2*rad + 1]; float tw = 0f;
        for (int i = -rad; i <= rad; i++) { k[i + rad] = Mathf.Exp(-(i*i) / (2f*sigma*sigma)); tw += k[i + rad]; }
        // The weights sum to 1, but near the borders the skipped taps lower the total, so values
        // fade toward the edges.
        for (int i = 0; i < k.Length; i++) k[i] /= tw;
        var tmp = new float[src.Length]; var dst = new float[src.Length];
        for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
        { float v = 0f;
            for (int i = -rad; i <= rad; i++) { int xx = x + i; if (xx >= 0 && xx < W) v += src[y*W + xx] * k[i + rad]; }
            tmp[y*W + x] = v; }
        for (int y = 0; y < H; y++) for (int x = 0; x < W; x++)
        { float v = 0f;
            for (int i = -rad; i <= rad; i++) { int yy = y + i; if (yy >= 0 && yy < H) v += tmp[yy*W + x] * k[i + rad]; }
            dst[y*W + x] = v; }
        return dst;
    }
}
