/*
 * Replaces four frames of a tk2d charge-slash animation with textures rebuilt at runtime. Make
 * reads each original frame off its packed sheet through Read, blanks the pixels that a slash_cut
 * mask marks, and refills them from a paired frame aligned on the pivot, storing the results in
 * bodies. Seat makes sure the collection holds a definition for each name in Clean. It points each
 * one at a quad drawing the rebuilt texture or, when nothing was rebuilt, at the original frame's
 * mesh and material. Static flags let the build run at most once until the teardown registered in
 * Make clears everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using BossKit;
using BossKit.Core;
using UnityEngine;

namespace Vespa.Boss.Moves {

    internal static class ChargeArc
    {
        /// <summary>
        /// Asks World.Borrow for one GameObject and two AudioClips, each given by an asset name and
        /// a second string.
        /// </summary>
        public static void Bind(ConfigFile c, string section)
        {
            BossKit.World.Borrow.Ask<GameObject>("Spells Anim", "sharedeffects_assets_all");
            BossKit.World.Borrow.Ask<AudioClip>("song_knight_white_cross_attack_big_burst", "sfxstatic_assets_areasong");
            BossKit.World.Borrow.Ask<AudioClip>("hornet_needle_art_release_burst", "herosfxstatic_assets_all");
        }

        /// <summary>
        /// Names of the rebuilt definitions: each is an original frame name with a trailing c,
        /// which the fallback in Seat strips off to find the original.
        /// </summary>
        public static readonly string[] Clean = { "tele_slash0008c", "tele_slash0009c",
                                                  "tele_slash0013c", "tele_slash0014c" };

        /// <summary>
        /// Make runs only while tried is false, so a failed build keeps the fallback until teardown
        /// resets tried.
        /// </summary>
        public static void Seat(tk2dSpriteCollectionData coll, Material baseMat,
                                Dictionary<string, Sprite> byName)
        {
            if (!made && !tried)
            {
                try { Make(byName); }
                catch (Exception e)
                {
                    VespaPlugin.Log.LogWarning($"charge arcs: not made ({e})");
                    made = false;
                }
            }

            var has = new HashSet<string>();
            foreach (var d in coll.spriteDefinitions) if (d != null && !string.IsNullOrEmpty(d.name)) has.Add(d.name);
            var adds = new List<tk2dSpriteDefinition>();
            // Blank definitions for missing names take the first definition's texelSize, or else
            // 1/64 unit per texel, matching Ppu.
            foreach (var n in Clean)
                if (!has.Contains(n)) adds.Add(new tk2dSpriteDefinition {
                    name = n, materialId = 0, normals = new Vector3[0], tangents = new Vector4[0],
                    texelSize = coll.spriteDefinitions.Length > 0 && coll.spriteDefinitions[0] != null
                        ? coll.spriteDefinitions[0].texelSize : new Vector2(1f / Ppu, 1f / Ppu)
                });
            if (adds.Count > 0)
            {
                var all = new List<tk2dSpriteDefinition>(coll.spriteDefinitions);
                all.AddRange(adds);
                coll.spriteDefinitions = all.ToArray();
                // Clearing the lookup before InitDictionary makes lookups by name rebuild with the
                // added definitions.
                coll.spriteNameLookupDict = null;
                coll.InitDictionary();
            }

            // With nothing rebuilt, each clean definition copies the mesh, material and bounds of
            // the frame named without its trailing c, so the animation shows the original smeared
            // frame.
            if (!made)
            {
                foreach (var d in coll.spriteDefinitions)
                    if (d != null && d.name != null && Array.IndexOf(Clean, d.name) >= 0)
                    {
                        var back = Array.Find(coll.spriteDefinitions,
                            x => x != null && x.name == d.name.Substring(0, d.name.Length - 1));
                        if (back != null)
                        {
                            d.positions = back.positions; d.uvs = back.uvs; d.indices = back.indices;
                            d.material = back.material; d.materialInst = back.materialInst;
                            d.flipped = back.flipped;
                            d.boundsData = back.boundsData; d.untrimmedBoundsData = back.untrimmedBoundsData;
                        }
                    }
                return;
            }

            foreach (var d in coll.spriteDefinitions)
            {
                // Only names in bodies get a new quad; the matching Native row gives the frame
                // size and pivot.
                if (d == null || d.name == null || !bodies.TryGetValue(d.name, out var coloured)) continue;
                var nn = Native[Array.FindIndex(Native, x => "tele_slash" + x.name + "c" == d.name)];
                var nw = nn.w; var nh = nn.h; var npx = nn.px; var npy = nn.py;
                // A material is made once per name from baseMat and reused on later calls; it is
                // tracked so that teardown destroys it.
                if (!materials.TryGetValue(d.name, out var mat) || mat == null)
                {
                    mat = new Material(baseMat) { name = "Vespa " + d.name, mainTexture = coloured };
                    UnityEngine.Object.DontDestroyOnLoad(mat);
                    materials[d.name] = mat;
                    madeObjects.Add(mat);
                }
                // Quad corners in local units put the pivot at the origin with y up: for 0008, x
                // runs from -338.92/64 = -5.296 to 138.08/64 = 2.158, and y from -155.08/64 =
                // -2.423 to 1.577.
                float x0 = -npx / Ppu, x1 = (nw - npx) / Ppu;
                float y0 = (npy - nh) / Ppu, y1 = npy / Ppu;
                d.positions = new[] {
                    new Vector3(x0, y0, 0), new Vector3(x1, y0, 0), new Vector3(x0, y1, 0), new Vector3(x1, y1, 0)
                };
                // The quad spans the whole rebuilt texture, which is already exactly frame-sized.
                d.uvs = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
                // Two triangles, 0-3-1 and 2-3-0, over vertices ordered bottom-left, bottom-right,
                // top-left, top-right.
                d.indices = new[] { 0, 3, 1, 2, 3, 0 };
                d.material = mat;
                d.materialInst = mat;
                d.flipped = tk2dSpriteDefinition.FlipMode.None;
                // Bounds hold the centre, then the size; trimmed and untrimmed bounds match
                // because the quad is the full frame.
                d.boundsData = new[] { new Vector3((x0 + x1) / 2, (y0 + y1) / 2, 0), new Vector3(x1 - x0, y1 - y0, 0) };
                d.untrimmedBoundsData = new[] { new Vector3((x0 + x1) / 2, (y0 + y1) / 2, 0), new Vector3(x1 - x0, y1 - y0, 0) };
            }
        }

        /// <summary>
        /// Per frame: name suffix, pixel width and height, pivot x in pixels from the left, and
        /// pivot y in pixels from the top.
        /// </summary>
        private static readonly (string name, int w, int h, float px, float py)[] Native = {
            ("0008", 477, 256, 338.92f, 100.92f), ("0009", 397, 265, 332.92f, 115.92f),
            ("0013", 473, 309, 319.92f, 153.92f), ("0014", 468, 231, 314.92f, 75.99f)
        };
        /// <summary>
        /// Frame whose pixels refill a frame's cut area; 0009 and 0013 have no entry, so their cut
        /// pixels stay transparent.
        /// </summary>
        private static readonly Dictionary<string, string> Twin =
            new Dictionary<string, string> { { "0008", "0009" }, { "0014", "0013" } };
        /// <summary>
        /// Rebuilt textures keyed by the clean definition name, such as tele_slash0008c.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> bodies = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
        /// <summary>
        /// Every texture and material created here, destroyed on teardown.
        /// </summary>
        private static readonly List<UnityEngine.Object> madeObjects = new List<UnityEngine.Object>();
        private const float Ppu = 64f;

        /// <summary>
        /// made: bodies hold all four frames; tried: Make has run; hooked: the teardown is
        /// registered.
        /// </summary>
        private static bool made, tried, hooked;

        private static void Make(Dictionary<string, Sprite> byName)
        {
            // Set first so that an early return or an exception is not retried on the next Seat.
            tried = true;
            if (!hooked)
            {
                hooked = true;
                // Teardown destroys what was made and resets all the flags so that the next Seat
                // rebuilds from scratch.
                Kit.OnTeardown("her charge arcs", () =>
                {
                    foreach (var o in madeObjects) if (o != null) UnityEngine.Object.Destroy(o);
                    madeObjects.Clear();
                    bodies.Clear(); materials.Clear();
                    made = hooked = tried = false;
                });
            }

            var pics = new Dictionary<string, Pic>();
            // All frames are read before any is rebuilt, because a frame's refill needs its twin;
            // a missing Sprite or a failed read leaves made false.
            foreach (var nn in Native)
            {
                if (!byName.TryGetValue("tele_slash" + nn.name, out var sp) || sp == null)
                {
                    VespaPlugin.Log.LogWarning($"charge arcs: no tele_slash{nn.name} Sprite; her charge slash keeps her drawn smears");
                    return;
                }
                var pic = Read(sp, nn.w, nn.h, nn.px, nn.py, out var why);
                if (pic == null) { VespaPlugin.Log.LogWarning($"charge arcs: tele_slash{nn.name} not read ({why})"); return; }
                pics[nn.name] = pic;
            }

            var band = new Dictionary<string, Color32[]>();
            foreach (var nn in Native)
            {
                var t = Art.Texture("slash_cut_" + nn.name);
                // Each mask must match its frame's size exactly, because it is indexed with the
                // same k.
                if (t == null || t.width != nn.w || t.height != nn.h)
                {
                    VespaPlugin.Log.LogWarning($"charge arcs: slash_cut_{nn.name}.png missing or not {nn.w} x {nn.h}");
                    return;
                }
                band[nn.name] = t.GetPixels32();
            }

            foreach (var nn in Native)
            {
                var own = pics[nn.name];
                var touches = band[nn.name];
                var buf = new Color32[nn.w * nn.h];
                var twinPic = Twin.TryGetValue(nn.name, out var twin) ? pics[twin] : null;
                var twinTouches = twinPic != null ? band[twin] : null;
                // The pivot difference aligns the twin: for 0008 from 0009, tdx = round(338.92 -
                // 332.92) = 6 and tdy = round(100.92 - 115.92) = -15, so frame pixel (x, y) reads
                // twin pixel (x - 6, y + 15).
                int tdx = twinPic != null ? Mathf.RoundToInt(nn.px - twinPic.PivX) : 0;
                int tdy = twinPic != null ? Mathf.RoundToInt(nn.py - twinPic.PivY) : 0;
                int recovered = 0;
                for (int yy = 0; yy < nn.h; yy++)
                    for (int xx = 0; xx < nn.w; xx++)
                    {
                        // yy counts rows from the top; k flips this to the bottom-first row order
                        // that GetPixels32 and SetPixels32 use.
                        int k = (nn.h - 1 - yy) * nn.w + xx;
                        // Mask red below 128 keeps the frame's own pixel; otherwise the pixel is
                        // smear and is cleared.
                        if (touches[k].r < 128) { buf[k] = own.Px[k]; continue; }
                        buf[k] = new Color32(0, 0, 0, 0);
                        if (twinPic == null) continue;
                        int sx = xx - tdx, sy = yy - tdy;
                        if (sx < 0 || sy < 0 || sx >= twinPic.W || sy >= twinPic.H) continue;
                        int b2 = (twinPic.H - 1 - sy) * twinPic.W + sx;
                        // Twin pixels that the twin's own mask marks as smear are skipped, so no
                        // smear is copied in.
                        if (twinTouches[b2].r >= 128) continue;
                        buf[k] = twinPic.Px[b2];
                        // Only mostly opaque copies count toward the logged total.
                        if (buf[k].a >= 128) recovered++;
                    }
                var body = Tex("Vespa " + nn.name + "c", nn.w, nn.h, buf);
                bodies["tele_slash" + nn.name + "c"] = body;
                if (twinPic != null)
                    VespaPlugin.Log.LogInfo($"charge arcs: tele_slash{nn.name}c, its smear cut out, {recovered} px of her body from tele_slash{twin} (shift {tdx:+0;-0}, {tdy:+0;-0})");
            }
            made = true;
        }

        private static Texture2D Tex(string name, int w, int h, Color32[] px)
        {
            // RGBA32 without mipmaps; the hide flag keeps the texture from being unloaded as an
            // unused asset.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            { name = name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
              hideFlags = HideFlags.DontUnloadUnusedAsset };
            t.SetPixels32(px);
            // No mipmap update, and the pixel data stays readable.
            t.Apply(false, false);
            UnityEngine.Object.DontDestroyOnLoad(t);
            madeObjects.Add(t);
            return t;
        }

        /// <summary>
        /// Frame pixels in bottom-first rows, with the size and pixel pivot used to read them.
        /// </summary>
        private sealed class Pic { public Color32[] Px; public int W, H; public float PivX, PivY; }

        /// <summary>
        /// Copies the sheet area under the frame into band, rasterizes the sprite's triangles to
        /// find which frame pixels they cover, and samples each covered pixel through the mesh's
        /// position-to-UV map; uncovered pixels stay transparent.
        /// </summary>
        private static Pic Read(Sprite s, int w, int h, float pivX, float pivY, out string why)
        {
            why = "";
            var verts = s.vertices; var uv = s.uv; var tris = s.triangles;
            if (verts.Length < 3 || !Needle.Affine(verts, uv, out var m, out var n))
            { why = "its mesh gives no map to its sheet"; return null; }
            // Maps a local position in units to sheet UV with the coefficients from Needle.Affine.
            Vector2 Uv(float xu, float yu) => new Vector2(m.x * xu + m.y * yu + m.z, n.x * xu + n.y * yu + n.z);
            var tex = s.texture;
            int tw = tex.width, th = tex.height;
            float l = -pivX / Ppu, t = (w - pivX) / Ppu, bo = (pivY - h) / Ppu, tp = pivY / Ppu;
            // Mapping all four frame corners and taking the min and max still works when the frame
            // lies rotated or flipped on the sheet.
            var corner = new[] { Uv(l, bo), Uv(t, bo), Uv(l, tp), Uv(t, tp) };
            float u0 = Mathf.Min(Mathf.Min(corner[0].x, corner[1].x), Mathf.Min(corner[2].x, corner[3].x));
            float u1 = Mathf.Max(Mathf.Max(corner[0].x, corner[1].x), Mathf.Max(corner[2].x, corner[3].x));
            float v0 = Mathf.Min(Mathf.Min(corner[0].y, corner[1].y), Mathf.Min(corner[2].y, corner[3].y));
            float v1 = Mathf.Max(Mathf.Max(corner[0].y, corner[1].y), Mathf.Max(corner[2].y, corner[3].y));
            // One pixel of margin on each side, clamped to the sheet.
            int sx = Mathf.Clamp(Mathf.FloorToInt(u0 * tw) - 1, 0, tw - 1);
            int sXr = Mathf.Clamp(Mathf.CeilToInt(u1 * tw) + 1, 1, tw);
            int sy = Mathf.Clamp(Mathf.FloorToInt(v0 * th) - 1, 0, th - 1);
            int sY = Mathf.Clamp(Mathf.CeilToInt(v1 * th) + 1, 1, th);
            int gw = sXr - sx, gh = sY - sy;
            if (gw < 2 || gh < 2) { why = "its band of the sheet is empty"; return null; }
            var rt = RenderTexture.GetTemporary(gw, gh, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            // The scale and offset make the blit sample only the sheet rectangle that starts at
            // (sx, sy) and is gw by gh.
            Graphics.Blit(tex, rt, new Vector2((float)gw / tw, (float)gh / th),
                                   new Vector2((float)sx / tw, (float)sy / th));
            var band = BossKit.Core.GpuCopy.ReadNow(rt, BossKit.Core.GpuCopy.Encode(tex));
            var cover = new bool[w * h];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var q1 = verts[tris[i]]; var q2 = verts[tris[i + 1]]; var q3 = verts[tris[i + 2]];
                float q0x = Mathf.Min(q1.x, Mathf.Min(q2.x, q3.x)), q2x = Mathf.Max(q1.x, Mathf.Max(q2.x, q3.x));
                float q0y = Mathf.Min(q1.y, Mathf.Min(q2.y, q3.y)), q2y = Mathf.Max(q1.y, Mathf.Max(q2.y, q3.y));
                // Triangle bounds in frame pixels with one pixel of margin, clamped; y flips
                // because rows count down from the top, so row = pivY - y * 64.
                int x0 = Mathf.Max(0, Mathf.FloorToInt(q0x * Ppu + pivX) - 1), x1 = Mathf.Min(w - 1, Mathf.CeilToInt(q2x * Ppu + pivX) + 1);
                int yhi = Mathf.Max(0, Mathf.FloorToInt(pivY - q2y * Ppu) - 1), ylo = Mathf.Min(h - 1, Mathf.CeilToInt(pivY - q0y * Ppu) + 1);
                float den = (q2.y - q3.y) * (q1.x - q3.x) + (q3.x - q2.x) * (q1.y - q3.y);
                // A degenerate triangle has no barycentric solution and is skipped.
                if (Mathf.Abs(den) < 1e-9f) continue;
                for (int yy = yhi; yy <= ylo; yy++)
                    for (int xx = x0; xx <= x1; xx++)
                    {
                        float fx = (xx + 0.5f - pivX) / Ppu, fy = (pivY - (yy + 0.5f)) / Ppu;
                        float A = ((q2.y - q3.y) * (fx - q3.x) + (q3.x - q2.x) * (fy - q3.y)) / den;
                        float B = ((q3.y - q1.y) * (fx - q3.x) + (q1.x - q3.x) * (fy - q3.y)) / den;
                        // A and B are the barycentric weights of the first two corners at the
                        // pixel centre; the small tolerance keeps pixels on shared edges covered.
                        if (A >= -1e-4f && B >= -1e-4f && A + B <= 1f + 1e-4f) cover[(h - 1 - yy) * w + xx] = true;
                    }
            }
            var px = new Color32[w * h];
            for (int yy = 0; yy < h; yy++)
                for (int xx = 0; xx < w; xx++)
                {
                    int k = (h - 1 - yy) * w + xx;
                    if (!cover[k]) continue;
                    var f = Uv((xx + 0.5f - pivX) / Ppu, (pivY - (yy + 0.5f)) / Ppu);
                    // Floor picks one sheet texel without filtering, then offsets it into the
                    // band.
                    int bx = Mathf.FloorToInt(f.x * tw) - sx, by = Mathf.FloorToInt(f.y * th) - sy;
                    if (bx < 0 || by < 0 || bx >= gw || by >= gh) continue;
                    px[k] = band[by * gw + bx];
                }
            return new Pic { Px = px, W = w, H = h, PivX = pivX, PivY = pivY };
        }

        [Conditional("DEBUG")]
        private static void Dump(string name, Texture2D t)
        {
        }
    }
}
