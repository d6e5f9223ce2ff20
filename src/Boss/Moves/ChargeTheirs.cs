/*
 * Bakes sprite frames that lay drawings read off two sprite-sheet clips along a caller's path:
 * Along turns six frames of one clip into fifteen stroke sprites, and FlashAlong turns four frames
 * of another into four glow sprites. Both smooth the path with Smooth and read each frame once
 * through Source, which copies the sheet region through a render texture into a pixel array. Each
 * then measures the drawing's own line, maps every output pixel back to a place along and across
 * the path, and samples the drawing there, with rows or drawings split across Parallel.For.
 * Results are cached under a name built from the parameters and kept across scene loads. Along
 * leaves its stroke length in strokeLitU, which FlashAlong reads to size its needle when no scale
 * is given, and the first FlashAlong stores its measurements in scan for the later ones.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BossKit.Config;
using BossKit.Core;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>Their slash, taken off the film's own drawings and laid along a line the move knows.</summary>
internal static class ChargeTheirs
{
    /// <summary>
    /// Sheet and clip the six stroke drawings come from; Along needs at least eight frames in the
    /// clip because Frames reaches index 7.
    /// </summary>
    private const string Library = "Song Knight Anim";
    private const string Clip = "CrossSlash Effect";
    /// <summary>
    /// Multiplies the measured stroke length into strokeLitU, the length FlashAlong compares the
    /// flash's first needle against.
    /// </summary>
    private const float PrefabScale = 2f;
    /// <summary>
    /// Largest offset across their line, in drawing units, that Draw and Pick still sample;
    /// anything farther stays clear.
    /// </summary>
    private const float Reach = 1.35f;
    /// <summary>
    /// Half the stretch of their line, centred on the crossing, whose width and light are bridged
    /// from the two sides rather than read.
    /// </summary>
    private const float CrossWindow = 1.8f;
    /// <summary>
    /// Pixels per world unit of Along's sprites; together with Margin times the widest lay it sets
    /// their size.
    /// </summary>
    private const float OutPpu = 24f;
    /// <summary>
    /// Padding round her line's bounds, as a multiple of the widest lay, so the widened stroke is
    /// not cut at the sprite's edge.
    /// </summary>
    private const float Margin = 2.9f;
    /// <summary>
    /// Alpha range of the line fade: light under 0.30 drops to nothing, light over 0.65 is kept,
    /// with a smooth ramp between.
    /// </summary>
    private const float LinesFrom = 0.30f, LinesTo = 0.65f;
    /// <summary>
    /// Multiplies the flash drawings' lengths and heights into world units; K below is this times
    /// widthMul.
    /// </summary>
    private const float SharpScale = 8.843f;
    /// <summary>
    /// Pixels per world unit of FlashAlong's sprites.
    /// </summary>
    private const float FlashPpu = 12f;
    /// <summary>
    /// Distance past her line's end over which the flash stays at full light before CurlFade takes
    /// it to nothing.
    /// </summary>
    private const float CurlRun = 2f;
    private const float CurlFade = 3f;
    /// <summary>
    /// Length scale of the curl: its turn eases off exponentially over this distance, and Along's
    /// lit scan also runs this far past TipLR.
    /// </summary>
    private const float CurlEase = 2.5f;
    /// <summary>
    /// Clip frames read as the six drawings; drawing i is frame Frames[i], so drawings 4 and 5 are
    /// frames 6 and 7.
    /// </summary>
    private static readonly int[] Frames = { 0, 1, 2, 3, 6, 7 };

    /// <summary>their stroke's lit length at their scale, as the last Along read it</summary>
    private static float strokeLitU;
    /// <summary>
    /// Set by the first FlashAlong from the Sharp Flash drawings and reused by every later call,
    /// whatever its key; it is replaced only when a call with a hug finds no mean offsets stored.
    /// </summary>
    private static FlashScan scan;

    /// <summary>Her lay of the stroke along her line.</summary>
    public readonly struct Lay
    {
        /// <summary>her own widest, a multiple of their stroke's width</summary>
        public readonly float Widest;
        /// <summary>where her mark reaches that width, a share of her length</summary>
        public readonly float Apex;
        /// <summary>where the fray drawing starts, a share of her length</summary>
        public readonly float FrayFrom;
        /// <summary>where the end drawing starts, a share of her length</summary>
        public readonly float EndFrom;
        /// <summary>
        /// Only Apex is clamped, to 0.05..0.95, so Width never divides by zero; the other three are
        /// kept as given.
        /// </summary>
        public Lay(float widest, float apex, float frayFrom, float endFrom)
        {
            Widest = widest;
            Apex = Mathf.Clamp(apex, 0.05f, 0.95f);
            FrayFrom = frayFrom;
            EndFrom = endFrom;
        }
        /// <summary>
        /// Maps s so that 0, Apex and 1 become t = 0, 0.5 and 1, then takes a sine arch: zero at
        /// the ends, Widest at the apex. Example: Apex 0.3 and s 0.15 give t 0.25 and 0.707 of
        /// Widest; s 0.65 gives t 0.75 and the same width.
        /// </summary>
        public float Width(float s)
        {
            float t = s <= Apex ? 0.5f * s / Apex : 0.5f + 0.5f * (s - Apex) / (1f - Apex);
            return Widest * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t));
        }
        /// <summary>
        /// Part of Along's cache name; at two decimals, lays that print alike share one set of
        /// sprites.
        /// </summary>
        public override string ToString() => $"{Widest:0.00},{Apex:0.00},{FrayFrom:0.00},{EndFrom:0.00}";
    }

    /// <summary>one drawing, read once off its sheet: the quad's corners are sampled across, so a drawing
    /// whose uvs are turned on the sheet reads the right way round.</summary>
    private sealed class Source
    {
        /// <summary>
        /// Pixels of the drawing, row-major, w wide and h high, spread over the quad's position
        /// bounds minX..maxX and minY..maxY in the drawing's own units.
        /// </summary>
        private Color32[] px;
        private int w, h;
        private float minX, minY, maxX, maxY;
        /// <summary>
        /// Keyed by sheet instance and sprite id; only successful reads are stored, so a failed one
        /// is read again next time. Read is called only from the sequential loops in Along and
        /// FlashAlong, never inside a Parallel.For.
        /// </summary>
        private static readonly Dictionary<(int, int), Source> readOnce = new();

        /// <summary>
        /// Returns null with a reason for a missing sheet, an id out of range or a drawing ReadNew
        /// refuses; a cached hit returns with an empty reason.
        /// </summary>
        public static Source Read(tk2dSpriteCollectionData sheet, int id, out string why)
        {
            why = "";
            if (sheet == null || id < 0 || id >= sheet.spriteDefinitions.Length) { why = "no such drawing"; return null; }
            if (readOnce.TryGetValue((sheet.GetInstanceID(), id), out var done)) return done;
            var read = ReadNew(sheet, id, out why);
            if (read != null) readOnce[(sheet.GetInstanceID(), id)] = read;
            return read;
        }
        /// <summary>
        /// Copies the quad's region of its sheet texture into a temporary render texture, reads it
        /// back, and resamples it into a grid aligned with the quad's positions, so any turn or
        /// flip the uvs carry on the sheet is undone.
        /// </summary>
        private static Source ReadNew(tk2dSpriteCollectionData sheet, int id, out string why)
        {
            why = "";
            var def = sheet.spriteDefinitions[id];
            // Only quads with exactly four positions and four uvs can be mapped corner to corner.
            if (def.positions == null || def.positions.Length != 4 || def.uvs == null || def.uvs.Length != 4)
            { why = $"{def.name} is not a plain quad"; return null; }
            var tex = def.material != null ? def.material.mainTexture : null;
            if (tex == null) { why = $"{def.name} has no sheet texture"; return null; }
            // Bounds start inverted so the first position sets them.
            var s = new Source { minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue };
            foreach (var p in def.positions)
            {
                s.minX = Mathf.Min(s.minX, p.x); s.maxX = Mathf.Max(s.maxX, p.x);
                s.minY = Mathf.Min(s.minY, p.y); s.maxY = Mathf.Max(s.maxY, p.y);
            }
            // Pixels per drawing unit: one over the sheet's texel size, 64 when that is near zero,
            // held in 8..256. Example: texel size 0.01 gives 100, so a quad 3 units wide reads
            // into 300 columns.
            float z = def.texelSize.x > 1e-5f ? 1f / def.texelSize.x : 64f;
            z = Mathf.Clamp(z, 8f, 256f);
            // Grid size held in 2..2048 on each side.
            s.w = Mathf.Clamp(Mathf.CeilToInt((s.maxX - s.minX) * z), 2, 2048);
            s.h = Mathf.Clamp(Mathf.CeilToInt((s.maxY - s.minY) * z), 2, 2048);

            // the uv of the corner nearest a position
            Vector2 UvAt(float x, float y)
            {
                // Picks the corner nearest by summed x and y distance; asked at a bound corner, it
                // returns that corner's own uv.
                int at = 0;
                float near = float.MaxValue;
                for (int k = 0; k < 4; k++)
                {
                    float d = Mathf.Abs(def.positions[k].x - x) + Mathf.Abs(def.positions[k].y - y);
                    if (d < near) { near = d; at = k; }
                }
                return def.uvs[at];
            }
            // Blends the four corner uvs by the point's place within the bounds, so any affine
            // turn of the quad on the sheet is followed.
            Vector2 BilinearUv(float x, float y)
            {
                float u = Mathf.InverseLerp(s.minX, s.maxX, x), v = Mathf.InverseLerp(s.minY, s.maxY, y);
                return Vector2.Lerp(Vector2.Lerp(UvAt(s.minX, s.minY), UvAt(s.maxX, s.minY), u),
                                    Vector2.Lerp(UvAt(s.minX, s.maxY), UvAt(s.maxX, s.maxY), u), v);
            }

            // The uvs at two opposite bound corners span the uv rectangle the quad covers,
            // whatever its turn; Min and Max order them so uMin is its low corner.
            Vector2 uvLow = BilinearUv(s.minX, s.minY), uvHigh = BilinearUv(s.maxX, s.maxY);
            var uMin = Vector2.Min(uvLow, uvHigh); var uMax = Vector2.Max(uvLow, uvHigh);
            // That rectangle's size in sheet texels, held in 2..4096, is the readback's size.
            int sw = Mathf.Clamp(Mathf.CeilToInt((uMax.x - uMin.x) * tex.width), 2, 4096);
            int sh = Mathf.Clamp(Mathf.CeilToInt((uMax.y - uMin.y) * tex.height), 2, 4096);
            var rt = RenderTexture.GetTemporary(sw, sh, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            // Blit with scale uMax - uMin and offset uMin copies only that uv rectangle of the
            // sheet into the sw by sh target.
            Graphics.Blit(tex, rt, uMax - uMin, uMin);
            // raw is indexed below as a row-major array sw wide, texel (rx, ry) at ry * sw + rx.
            var raw = GpuCopy.ReadNow(rt, GpuCopy.Encode(tex));
            s.px = new Color32[s.w * s.h];
            // The corner uvs are looked up once here so the per-pixel loop does not search the
            // corners again; B blends them as BilinearUv does.
            Vector2 c00 = UvAt(s.minX, s.minY), c10 = UvAt(s.maxX, s.minY), c01 = UvAt(s.minX, s.maxY), c11 = UvAt(s.maxX, s.maxY);
            Vector2 B(float x, float y)
            {
                float u = Mathf.InverseLerp(s.minX, s.maxX, x), v = Mathf.InverseLerp(s.minY, s.maxY, y);
                return Vector2.Lerp(Vector2.Lerp(c00, c10, u), Vector2.Lerp(c01, c11, u), v);
            }
            // Each output row is filled on its own, so rows run in parallel: every pixel centre is
            // mapped to its uv, then to the readback texel it falls in, clamped to the edges.
            Parallel.For(0, s.h, y =>
            {
                for (int x = 0; x < s.w; x++)
                {
                    var q = B(s.minX + (x + 0.5f) / s.w * (s.maxX - s.minX),
                              s.minY + (y + 0.5f) / s.h * (s.maxY - s.minY));
                    int rx = Mathf.Clamp((int)((q.x - uMin.x) / (uMax.x - uMin.x) * sw), 0, sw - 1);
                    int ry = Mathf.Clamp((int)((q.y - uMin.y) / (uMax.y - uMin.y) * sh), 0, sh - 1);
                    s.px[y * s.w + x] = raw[ry * sw + rx];
                }
            });
            return s;
        }

        /// <summary>
        /// Bilinear sample at a point in drawing units, texel centres at half-pixel offsets;
        /// colours are blended premultiplied and anything past the edge counts as clear. Example:
        /// halfway between an opaque red texel and a clear one gives red at alpha 0.5, not dark
        /// red.
        /// </summary>
        public Color Sample(Vector2 p)
        {
            float fx = (p.x - minX) / (maxX - minX) * w - 0.5f, fy = (p.y - minY) / (maxY - minY) * h - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Color At(int x, int y)
            {
                if (x < 0 || y < 0 || x >= w || y >= h) return Color.clear;
                Color k = px[y * w + x];
                return new Color(k.r * k.a, k.g * k.a, k.b * k.a, k.a);
            }
            var r = Color.Lerp(Color.Lerp(At(x0, y0), At(x0 + 1, y0), tx),
                               Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx), ty);
            // Near-zero alpha returns clear instead of dividing by it.
            return r.a > 1e-4f ? new Color(r.r / r.a, r.g / r.a, r.b / r.a, r.a) : Color.clear;
        }

        /// <summary>
        /// Brightness as alpha times the largest channel, the measure the lit-span and spine scans
        /// use; white at alpha 0.5 gives 0.5.
        /// </summary>
        public float Light(Vector2 p) { var c = Sample(p); return c.a * Mathf.Max(c.r, Mathf.Max(c.g, c.b)); }
        public float MinX => minX;
        public float MaxX => maxX;
        public float MinY => minY;
        public float MaxY => maxY;
    }

    /// <summary>What the first FlashAlong read off the Sharp Flash, kept for the next ones.</summary>
    private sealed class FlashScan
    {
        /// <summary>
        /// Cx, Cy: the first drawing's brightest point; First..Last: the lit span along y = Cy over
        /// all four drawings, First0..Last0 over the first; LobeSide: the second drawing's
        /// light-weighted mean height off Cy; SpineY: 201 spine heights over First0..Last0; MeanY:
        /// the later drawings' mean offsets from that spine, or null when no hug asked for them.
        /// </summary>
        public float Cx;
        public float Cy;
        public float First;
        public float Last;
        public float First0;
        public float Last0;
        public float LobeSide;
        public float[] SpineY;
        public float[] MeanY;
    }

    /// <summary>
    /// Points in the stroke drawings' own units: TipUL to TipLR is the line the stroke is measured
    /// along, and Crossing's foot on that line centres the bridged window.
    /// </summary>
    private static readonly Vector2 TipUL = new(-4.59f, 2.62f), TipLR = new(5.12f, -3.06f), Crossing = new(-0.87f, 0.44f),
                                    OtherA = new(-3.3f, -2.8f), OtherB = new(2.65f, 3.2f);
    /// <summary>
    /// Finished sprites per cache name; an entry is set to null when a bake starts, so the same
    /// name asked again meanwhile, or after a bake that stopped on an unread drawing, gets null.
    /// </summary>
    private static readonly Dictionary<string, Sprite[]> made = new();
    private static readonly Dictionary<string, Sprite[]> flashes = new();
    /// <summary>Toggles the three grow drawings.</summary>
    public static bool GrowSweep = true;
    /// <summary>falls apart toggle, the light gone by its drawing's end if off</summary>
    public static bool LeaveLines = true;
    /// <summary>how apart their two strokes are, as multiples of theirs (0 joins them)</summary>
    public static float LeaveSpread = 1.5f;

    /// <param name="key">any saveable name</param>
    /// <param name="path">her mark, traced in order</param>
    public static Sprite[] Along(string key, Vector2[] path, Lay lay)
    {
        // The name holds the key, the lay's text and the three statics, so changing a toggle bakes
        // a new set instead of reusing the old.
        string name = $"{key}|{lay}|{(GrowSweep ? "sweep" : "flat")}|{LeaveSpread:0.00}|{(LeaveLines ? "lines" : "soft")}";
        if (made.TryGetValue(name, out var got)) return got;
        // When the clip is missing or short, nothing is cached and a later call tries again.
        var anim = BossKit.Core.Library.Get(Library);
        var clip = anim != null ? anim.GetClipByName(Clip) : null;
        if (clip == null || clip.frames.Length < 8)
        { VespaPlugin.Log.LogWarning($"charge theirs: no {Clip} in {Library} ({(anim == null ? "not loaded yet" : "no clip")})"); return null; }
        made[name] = null;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Stage end times, used only in the log line.
        long tRead = 0, tFind = 0, tLay = 0, tBake = 0;

        // --- their drawings, read once ---
        var src = new Source[6];
        for (int i = 0; i < 6; i++)
        {
            var fr = clip.frames[Frames[i]];
            src[i] = Source.Read(fr.spriteCollection, fr.spriteId, out var why);
            if (src[i] == null) { VespaPlugin.Log.LogWarning($"charge theirs: drawing {i} unread ({why})"); return null; }
        }
        tRead = sw.ElapsedMilliseconds;
        // dir is the unit direction along their line and perp its left normal, dir turned a
        // quarter counterclockwise.
        var dir = (TipLR - TipUL).normalized;
        var perp = new Vector2(-dir.y, dir.x);

        // --- their line: where the middle drawing is lit along it, then its spine and its own width ---
        float from = 0f, to = Vector2.Distance(TipUL, TipLR), film = to;
        float litFrom = float.NaN, litTo = float.NaN;
        // Walks from 2.5 units before TipUL to CurlEase past TipLR in 0.02 steps, taking drawing
        // 2's brightest light within 0.45 either side; the first and last steps over 0.06 bound
        // the lit stroke, padded 0.1 at each end.
        for (float d = -2.5f; d <= film + CurlEase; d += 0.02f)
        {
            float c = 0f;
            for (float o = -0.45f; o <= 0.45f; o += 0.05f) c = Mathf.Max(c, src[2].Light(TipUL + dir * d + perp * o));
            if (c > 0.06f)
            {
                if (float.IsNaN(litFrom)) litFrom = d;
                litTo = d;
            }
        }
        if (!float.IsNaN(litFrom)) { from = litFrom - 0.1f; to = litTo + 0.1f; }
        // tipA is where the lit stroke starts; every distance along their line below is measured
        // from it.
        var tipA = TipUL + dir * from;
        float len = to - from;
        int nd = 240;
        var spine = new float[nd + 1];
        for (int k = 0; k <= nd; k++)
        {
            // Each of the 241 samples takes the light-squared weighted mean offset within 0.6
            // either side, so the bright core pulls harder than the haze; an unlit sample stays on
            // the line.
            float s = len * k / nd, weight = 0f, sum = 0f;
            for (float o = -0.6f; o <= 0.6f; o += 0.02f)
            {
                float l = src[2].Light(tipA + dir * s + perp * o);
                l *= l;
                sum += l * o;
                weight += l;
            }
            spine[k] = weight > 0.0001f ? sum / weight : 0f;
        }
        // Three passes of a three-point average smooth the spine; the two end samples are left as
        // read.
        for (int t = 0; t < 3; t++) for (int k = 1; k < nd; k++) spine[k] = (spine[k - 1] + spine[k] + spine[k + 1]) / 3f;
        // Distance along their line from tipA to the foot of Crossing.
        float dCross = Vector2.Dot(Crossing - tipA, dir);

        var own = new float[nd + 1];
        float ownMax = 0.0001f;
        for (int k = 0; k <= nd; k++)
        {
            // From the spine out, each side steps by 0.01 up to 1.2 while alpha stays at 0.5 or
            // more; the width is the span between the last opaque steps, and a sample whose spine
            // point is already under 0.5 gets width 0.
            float s = len * k / nd, c = SpineAt(s), top = 0f, bot = 0f;
            for (float o = 0f; o <= 1.2f; o += 0.01f)
            {
                if (src[2].Sample(tipA + dir * s + perp * (c + o)).a < 0.5f) break;
                top = o;
            }
            for (float o = 0f; o >= -1.2f; o -= 0.01f)
            {
                if (src[2].Sample(tipA + dir * s + perp * (c + o)).a < 0.5f) break;
                bot = o;
            }
            own[k] = top - bot;
        }
        // across the crossing their width is the other stroke's, so it is bridged
        int jFrom = Mathf.Clamp(Mathf.FloorToInt((dCross - CrossWindow) / len * nd), 0, nd);
        int jTo = Mathf.Clamp(Mathf.CeilToInt((dCross + CrossWindow) / len * nd), 0, nd);
        for (int j = jFrom + 1; j < jTo; j++) own[j] = Mathf.Lerp(own[jFrom], own[jTo], (float)(j - jFrom) / Mathf.Max(1, jTo - jFrom));
        for (int t = 0; t < 3; t++) for (int j = 1; j < nd; j++) own[j] = (own[j - 1] + own[j] + own[j + 1]) / 3f;
        // ownMax starts at 0.0001 so OwnAt never divides by zero.
        foreach (float v in own) ownMax = Mathf.Max(ownMax, v);
        tFind = sw.ElapsedMilliseconds;

        // --- her line, and per output pixel the nearest place on it ---
        var p = Smooth(path, 12);
        var cum = new float[p.Length];
        for (int i = 1; i < p.Length; i++) cum[i] = cum[i - 1] + Vector2.Distance(p[i - 1], p[i]);
        float total = cum[p.Length - 1];
        Vector2 lo = p[0], hi = p[0];
        foreach (var q in p) { lo = Vector2.Min(lo, q); hi = Vector2.Max(hi, q); }
        // The bounds are padded for a widest lay of at least 1, even when the lay is narrower.
        float widest = Mathf.Max(1f, lay.Widest);
        lo -= Vector2.one * Margin * widest;
        hi += Vector2.one * Margin * widest;
        // Example: a path spanning 10 by 4 units with widest 1 pads to 15.8 by 9.8 units, 380 by
        // 236 pixels.
        int W = Mathf.CeilToInt((hi.x - lo.x) * OutPpu);
        int H = Mathf.CeilToInt((hi.y - lo.y) * OutPpu);
        // Per pixel: best is the distance to her line, share the place along it from 0 to 1,
        // across the signed distance; best starts at MaxValue so the first segment in reach wins.
        var best = new float[W * H];
        var share = new float[W * H];
        var across = new float[W * H];
        for (int i = 0; i < best.Length; i++) best[i] = float.MaxValue;
        // Pixels farther than this from her line stay clear in every drawing.
        float band = 2.7f * widest;
        Parallel.For(0, H, NearestRow);

        // Fifteen sprites: 0..5 the drawings as read, 6..8 the grow sweep, 9..14 the leave; their
        // pixels are baked later in one parallel pass.
        var sprites = new Sprite[15];
        var jobs = new Func<Color32[]>[15];
        var names = new string[15];
        for (int f = 0; f < 6; f++)
        {
            // The loop variable is shared by every lambda made in the loop, so each copies it to
            // its own local.
            int ii = f;
            names[f] = $"{f}";
            // Drawing 4 fades in from FrayFrom and 5 from EndFrom; the rest are uncut (-1).
            jobs[f] = () => Draw(ii, 1f, 1f, ii == 4 ? lay.FrayFrom : ii == 5 ? lay.EndFrom : -1f, 0f);
        }
        // The three grow sprites use drawing 1 cut off at a quarter, a half and three quarters of
        // her line, at 0.55, 0.7 and 0.85 of its width.
        var growTo = new[] { 0.25f, 0.5f, 0.75f };
        var growW = new[] { 0.55f, 0.7f, 0.85f };
        // Share of her line from which each leave sprite fades in.
        var cutAt = new[] { 0.05f, 0.15f, 0.28f, 0.42f, 0.58f, 0.75f };
        // The statics are copied before the jobs run so every job uses the values that went into
        // the cache name.
        bool grow = GrowSweep;
        bool leaveLines = LeaveLines;
        float leaveSpread = LeaveSpread;
        for (int g = 0; g < 3; g++)
        {
            int gg = g;
            names[6 + g] = $"grow{g}";
            // With the sweep off these jobs stay null and their sprites become sprite 0 below.
            if (grow) jobs[6 + g] = () => Draw(1, growW[gg], growTo[gg], -1f, 0f);
        }

        // their stroke's half width at a quarter and three quarters along, from the third drawing
        float hw = 0f;
        {
            var s3 = src[3];
            foreach (float at in new[] { len * 0.25f, len * 0.75f })
            {
                float lit = 0f;
                // At each place the brightest alpha across is found first; the edges are then the
                // last steps, out from the spine, still at half that alpha or more.
                for (float o = -Reach; o <= Reach; o += 0.005f) lit = Mathf.Max(lit, s3.Sample(tipA + dir * at + perp * (SpineAt(at) + o)).a);
                float lower = 0f, upper = 0f;
                for (float o = 0f; o <= Reach; o += 0.005f) { if (s3.Sample(tipA + dir * at + perp * (SpineAt(at) + o)).a < 0.5f * lit) break; upper = o; }
                for (float o = 0f; o >= -Reach; o -= 0.005f) { if (s3.Sample(tipA + dir * at + perp * (SpineAt(at) + o)).a < 0.5f * lit) break; lower = o; }
                // Each place adds a quarter of its width, so hw is half their mean width. Example:
                // widths 0.4 and 0.6 give hw 0.25.
                hw += 0.25f * (upper - lower);
            }
            // A stroke narrower than 0.02 falls back to 0.15.
            if (hw < 0.02f) hw = 0.15f;
        }
        // The first three leave sprites draw drawing 3 twice, each copy narrowed by splitThin and
        // moved splitApart times LeaveSpread times hw to either side; at LeaveSpread 0 the copies
        // coincide.
        var splitThin = new[] { 0.5f, 0.4f, LinesFrom };
        var splitApart = new[] { 0.36f, 0.47f, 0.547f };
        // How much of the line fade each leave sprite gets with LeaveLines on; off, none gets any.
        var haloGone = new[] { 0f, 0.5f, 1f, 1f, 1f, 1f };
        for (int v = 0; v < 6; v++)
        {
            int vv = v;
            names[9 + v] = $"leave{v}";
            jobs[9 + v] = v < 3
                ? () => Draw(3, 1f, 1f, cutAt[vv], leaveLines ? haloGone[vv] : 0f, splitThin[vv], splitApart[vv] * leaveSpread * hw)
                : () => Draw(5, 1f, 1f, cutAt[vv], leaveLines ? haloGone[vv] : 0f);
        }
        var pxs = new Color32[15][];
        tLay = sw.ElapsedMilliseconds;
        // Each job writes only its own slot, so the fifteen bakes run side by side.
        Parallel.For(0, 15, j => { if (jobs[j] != null) pxs[j] = jobs[j](); });
        tBake = sw.ElapsedMilliseconds;
        // Textures are made here, after the parallel pass; a sprite with no pixels reuses sprite
        // 0, which is always baked and assigned first.
        for (int m = 0; m < 15; m++) sprites[m] = pxs[m] != null ? MakeSprite(pxs[m], names[m]) : sprites[0];
        // Read by FlashAlong when it is given no needle scale.
        strokeLitU = len * PrefabScale;
        // One log line with the stroke's measurements, the lay and the time each stage took.
        VespaPlugin.Log.LogInfo($"charge theirs: their stroke from {from:0.00} to {to:0.00} u along its line (the film's tips 0 and {film:0.00}), {len * PrefabScale:0.0} u at their scale, laid along {key} ({total:0.0} u), {W} x {H} px, six drawings; a crescent {lay.Widest:0.00}x their width at {lay.Apex:0.00} along, zero at its ends; its fray and end from her start ({lay.FrayFrom:0.00}, {lay.EndFrom:0.00}); made in {sw.ElapsedMilliseconds} ms (read {tRead}, its line {tFind - tRead}, nearest places and leave width {tLay - tFind}, drawings {tBake - tLay} on {Environment.ProcessorCount} cores, textures {sw.ElapsedMilliseconds - tBake})");
        // Replaces the null placeholder set before the bake.
        made[name] = sprites;
        return sprites;

        // Spine offset at a distance along their line, clamped to 0..len and interpolated between
        // the 241 samples; d = len/2 lands on spine[120].
        float SpineAt(float d)
        {
            float x = Mathf.Clamp01(d / len) * nd;
            int b = Mathf.Min(nd - 1, (int)x);
            return Mathf.Lerp(spine[b], spine[b + 1], x - b);
        }

        // Their width at a distance, as a share of their widest, so the widest place reads 1.
        float OwnAt(float d)
        {
            float x = Mathf.Clamp01(d / len) * nd;
            int b = Mathf.Min(nd - 1, (int)x);
            return Mathf.Lerp(own[b], own[b + 1], x - b) / ownMax;
        }

        // For one output row, tests each segment of her line whose box, widened by band, holds the
        // row, and keeps per pixel the closest point so far: share is arc length to it over total,
        // across the distance signed by the side, positive left of the segment's direction.
        // Writing only row y keeps parallel rows apart.
        void NearestRow(int y)
        {
            for (int k = 0; k < p.Length - 1; k++)
            {
                Vector2 a = p[k], b = p[k + 1], ab = b - a;
                // l2 is floored at 1e-6 so a repeated point does not divide by zero.
                float l2 = Mathf.Max(1e-6f, ab.sqrMagnitude), l = Mathf.Sqrt(l2);
                int x0 = Mathf.Max(0, (int)((Mathf.Min(a.x, b.x) - band - lo.x) * OutPpu));
                int x1 = Mathf.Min(W - 1, (int)((Mathf.Max(a.x, b.x) + band - lo.x) * OutPpu) + 1);
                int y0 = Mathf.Max(0, (int)((Mathf.Min(a.y, b.y) - band - lo.y) * OutPpu));
                int y1 = Mathf.Min(H - 1, (int)((Mathf.Max(a.y, b.y) + band - lo.y) * OutPpu) + 1);
                if (y < y0 || y > y1) continue;
                for (int x = x0; x <= x1; x++)
                {
                    var q = new Vector2(lo.x + (x + 0.5f) / OutPpu, lo.y + (y + 0.5f) / OutPpu);
                    // t is clamped so the nearest point stays on the segment.
                    float t = Mathf.Clamp01(Vector2.Dot(q - a, ab) / l2);
                    var n = a + ab * t;
                    float dist = Vector2.Distance(q, n);
                    int at = y * W + x;
                    // On a tie the earlier segment is kept.
                    if (dist >= best[at]) continue;
                    best[at] = dist;
                    share[at] = (cum[k] + t * l) / total;
                    across[at] = ab.x * (q.y - a.y) - ab.y * (q.x - a.x) >= 0f ? dist : -dist;
                }
            }
        }

        // Bakes one sprite from drawing i: each pixel near her line maps its share along her line
        // and its distance across to a place along their line and an offset across it, and samples
        // the drawing there. kwMul narrows the width, growTo cuts at a share, cutFrom fades in
        // from a share, lines fades faint light, thin with apart draws two narrowed copies.
        Color32[] Draw(int i, float kwMul, float growTo, float cutFrom, float lines, float thin = 0f, float apart = 0f)
        {
            var px = new Color32[W * H];
            var s = src[i];
            for (int c = 0; c < px.Length; c++)
            {
                if (best[c] > band) continue;
                float d = share[c];
                if (growTo < 1f && d > growTo) continue;
                // Drawings 4 and 5 are read from their line's far end, with across flipped to
                // match.
                bool back = i >= 4;
                float along = (back ? 1f - d : d) * len;
                float apexAt = (back ? 1f - lay.Apex : lay.Apex) * len;
                // Her lay's width at d, times their width at the apex over their width here, so
                // their own taper gives way to hers; the divisor is floored at 0.6. Example: OwnAt
                // 1 at the apex and 0.5 here give lay.Width(d) / 0.6, about 1.67 times.
                float width = lay.Width(d) * OwnAt(apexAt) / Mathf.Max(OwnAt(along), 0.6f) * kwMul;
                // Her width is zero at her ends, so nothing is drawn there.
                if (width < 0.001f) continue;
                // Half the distance across, over the width, is the offset across their line in
                // drawing units.
                float o = (back ? -across[c] : across[c]) / 2f / width;
                if (Mathf.Abs(o) > Reach) continue;
                Color col;
                if (thin > 0f)
                {
                    // Each copy reads the drawing at its own shifted, narrowed offset, so a pixel
                    // apart from one copy's centre can sit in the other's.
                    var l = Pick(along, (o - apart) / thin);
                    var r = Pick(along, (o + apart) / thin);
                    // The copies combine as one laid over the other. Example: two alphas of 0.5
                    // give 0.75, with colour weighted by each alpha.
                    float alpha = 1f - (1f - l.a) * (1f - r.a);
                    float sum = l.a + r.a;
                    col = sum > 0.0001f
                        ? new Color((l.r * l.a + r.r * r.a) / sum, (l.g * l.a + r.g * r.a) / sum, (l.b * l.a + r.b * r.a) / sum, alpha)
                        : Color.clear;
                }
                else col = Pick(along, o);
                // Fades the grow stroke out over the last 0.06 of her line before growTo.
                if (growTo < 1f) col.a *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(growTo - 0.06f, growTo, d));
                // Fades in from cutFrom over 0.12 of her line. Example: cutFrom 0.15 is clear
                // below 0.15 and full past 0.27.
                if (cutFrom >= 0f) col.a *= Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(cutFrom, cutFrom + 0.12f, d));
                // Faint light is thinned by the amount lines: at 1 an alpha of 0.3 goes clear and
                // 0.65 stays; at 0.5 the cut is half applied.
                if (lines > 0f) col.a *= Mathf.Lerp(1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(LinesFrom, LinesTo, col.a)), lines);
                px[c] = col;
            }
            return px;

            // their light at a place along their line and an offset across it; the crossing is bridged
            Color Pick(float d, float o)
            {
                if (Mathf.Abs(o) > Reach) return Color.clear;
                // Inside the window, later drawings blend premultiplied between the two places
                // just outside it, at the same offset.
                if (i > 0 && Mathf.Abs(d - dCross) < CrossWindow)
                {
                    float d0 = dCross - CrossWindow - 0.05f, d1 = dCross + CrossWindow + 0.05f;
                    var a = s.Sample(tipA + dir * d0 + perp * (SpineAt(d0) + o));
                    var b = s.Sample(tipA + dir * d1 + perp * (SpineAt(d1) + o));
                    float t = Mathf.InverseLerp(d0, d1, d);
                    float alpha = Mathf.Lerp(a.a, b.a, t);
                    // keep dims the blend when either side's alpha is under 0.15, so light ending
                    // on one side is not carried across; at 0.075 it halves.
                    float keep = Mathf.Clamp01(Mathf.Min(a.a, b.a) / 0.15f);
                    // The negated test also returns clear for a NaN alpha.
                    if (!(alpha > 0.0001f)) return Color.clear;
                    return new Color((a.r * a.a * (1f - t) + b.r * b.a * t) / alpha, (a.g * a.a * (1f - t) + b.g * b.a * t) / alpha,
                                     (a.b * a.a * (1f - t) + b.b * b.a * t) / alpha, alpha * keep);
                }
                var c = s.Sample(tipA + dir * d + perp * (SpineAt(d) + o));
                // Drawing 0 is not bridged: its light fades over the unit ending 0.9 before the
                // crossing and stays gone until CrossWindow past it.
                if (i == 0 && d < dCross + CrossWindow)
                {
                    float fadeFrom = dCross - 0.9f - 1f, fadeTo = dCross - 0.9f;
                    c.a *= 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(fadeFrom, fadeTo, d));
                }
                return c;
            }
        }

        // The pivot is the world origin's place within the bounds, so a sprite set at a
        // transform's position lines up with the path's coordinates; DontDestroyOnLoad keeps
        // texture and sprite across scene loads.
        Sprite MakeSprite(Color32[] px, string part)
        {
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "Vespa Theirs " + key + " " + part };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            tex.Apply(false, false);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, W, H), new Vector2(-lo.x / (hi.x - lo.x), -lo.y / (hi.y - lo.y)), OutPpu, 0u, SpriteMeshType.FullRect);
            sprite.name = tex.name;
            UnityEngine.Object.DontDestroyOnLoad(sprite);
            return sprite;
        }
    }

    /// <summary>A Catmull-Rom pass through the points, <paramref name="per"/> samples a span.</summary>
    internal static Vector2[] Smooth(Vector2[] pts, int per)
    {
        // Each span b..c uses its neighbours a and d, with the first and last points repeated at
        // the ends; samples run t = 0 to (per-1)/per and the last point is added once, so n points
        // give (n-1)*per+1 samples, 37 for 4 points at 12. A single point returns itself; an empty
        // array throws at pts[n - 1].
        var list = new List<Vector2>();
        int n = pts.Length;
        for (int k = 0; k < n - 1; k++)
        {
            Vector2 a = pts[Mathf.Max(0, k - 1)], b = pts[k], c = pts[k + 1], d = pts[Mathf.Min(n - 1, k + 2)];
            for (int m = 0; m < per; m++)
            {
                float t = (float)m / per, t2 = t * t, t3 = t2 * t;
                // The uniform Catmull-Rom polynomial; at t = 0 it gives b, and the next span
                // starts at c.
                list.Add(0.5f * (2f * b + (-a + c) * t + (2f * a - 5f * b + 4f * c - d) * t2 + (-a + 3f * b - 3f * c + d) * t3));
            }
        }
        list.Add(pts[n - 1]);
        return list.ToArray();
    }

    /// <summary>Their Sharp Flash laid along her line: its hot oval on her apex, its needle stretched along her
    /// mark, run on before her start and curled on past her end.</summary>
    public static Sprite[] FlashAlong(string key, Vector2[] path, float apexShare, float scale, float widthMul, bool outside = true, float hazeFade = 0f, float hug = 0f, float hugGap = 0.6f, float insideFade = 0f)
    {
        // The name holds every parameter, most at two decimals and hazeFade at one.
        string name = $"{key}|{apexShare:0.00}|{scale:0.00}|{widthMul:0.00}|{(outside ? "out" : "as")}|{hazeFade:0.0}|{hug:0.00}|{hugGap:0.00}|{insideFade:0.00}";
        if (flashes.TryGetValue(name, out var hit)) return hit;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var sheet = BossKit.Core.Library.Get("Spells Anim");
        var fc = sheet != null ? sheet.GetClipByName("Sharp Flash") : null;
        // When the clip is missing or short, nothing is cached and a later call tries again.
        if (fc == null || fc.frames.Length < 4)
        { VespaPlugin.Log.LogWarning($"charge flash: no Sharp Flash in Spells Anim ({(sheet == null ? "not loaded" : "no clip")})"); return null; }
        flashes[name] = null;
        var src = new Source[4];
        for (int i = 0; i < 4; i++)
        {
            var fr = fc.frames[i];
            src[i] = Source.Read(fr.spriteCollection, fr.spriteId, out var why);
            if (src[i] == null) { VespaPlugin.Log.LogWarning($"charge flash: their drawing {i} unread ({why})"); return null; }
        }
        var tRead = sw.ElapsedMilliseconds;

        // their hot oval: the first drawing's brightest place
        var s0 = src[0];
        // The first call scans the whole first drawing, every 0.01 across and 0.005 up, for its
        // brightest light; later calls take it from scan.
        float cx = 0f, cy = 0f, best = -1f;
        var known = scan;
        if (known != null) { cx = known.Cx; cy = known.Cy; }
        else
            for (float y = s0.MinY; y <= s0.MaxY; y += 0.005f)
                for (float x = s0.MinX; x <= s0.MaxX; x += 0.01f)
                { var c = s0.Light(new Vector2(x, y)); if (c > best) { best = c; cx = x; cy = y; } }

        // their span along the oval's height, over all drawings and over the first
        float first = float.NaN, last = float.NaN, first0 = float.NaN, last0 = float.NaN;
        if (known != null)
        {
            first = known.First; last = known.Last; first0 = known.First0; last0 = known.Last0;
        }
        else
        {
            // Walks each drawing along x in 0.005 steps, taking the brightest light within 0.05 of
            // cy; steps over 0.06 widen the span over all drawings, and for drawing 0 its first
            // and last lit steps set first0 and last0.
            for (int i = 0; i < 4; i++)
            {
                var s = src[i];
                for (float x = s.MinX; x <= s.MaxX; x += 0.005f)
                {
                    float c = 0f; for (float y = -0.05f; y <= 0.05f; y += 0.01f) c = Mathf.Max(c, s.Light(new Vector2(x, cy + y)));
                    if (c <= 0.06f) continue;
                    if (float.IsNaN(first) || x < first) first = x;
                    if (float.IsNaN(last) || x > last) last = x;
                    if (i == 0)
                    {
                        if (float.IsNaN(first0)) first0 = x;
                        last0 = x;
                    }
                }
            }
        }
        // With nothing lit the spans fall back to the first drawing's bounds.
        if (float.IsNaN(first)) { first = s0.MinX; last = s0.MaxX; }
        if (float.IsNaN(first0)) { first0 = first; last0 = last; }
        // Both spans in world units; used in the log and, laneBody, for the needle.
        float lane = (last - first) * SharpScale, laneBody = (last0 - first0) * SharpScale;

        // her own line: where on her stroke theirs picks up and how far it is stretched
        var p0 = Smooth(path, 12);
        var c0 = new float[p0.Length];
        for (int i = 1; i < p0.Length; i++) c0[i] = c0[i - 1] + Vector2.Distance(p0[i - 1], p0[i]);
        float L0 = c0[p0.Length - 1];
        // Distance along her smoothed line to her apex.
        float apexAt = apexShare * L0;
        // A set scale wins; otherwise the first needle over the stroke Along last measured, or
        // 1.39 when Along has not yet set one.
        float needle = scale > 0f ? scale : strokeLitU > 1f ? laneBody / strokeLitU : 1.39f;
        // Extra length before her start. Example: needle 1.39 and L0 10 give 1.95.
        float stretch = Mathf.Max(0f, (needle - 1f) * L0 * 0.5f);
        // Her units per drawing unit before and after the hot oval: first0 lands stretch before
        // her start, last0 two units past her end. Example: apexAt 4, stretch 1 and cx - first0 of
        // 0.5 give aB 10.
        float aB = (apexAt + stretch) / Mathf.Max(0.05f, cx - first0);
        float aA = (L0 - apexAt + 2f) / Mathf.Max(0.05f, last0 - cx);
        // How far the whole span reaches before her start and past her end at those scales, at
        // least 0.5, plus 0.5; her line is run on that far.
        float eB = Mathf.Max(0.5f, (cx - first) * aB - apexAt) + 0.5f;
        float eA = Mathf.Max(0.5f, (last - cx) * aA - (L0 - apexAt)) + 0.5f;
        // Her start's heading over its first three steps, or to her last point on a shorter line.
        var head = (p0[Mathf.Min(3, p0.Length - 1)] - p0[0]).normalized;

        // which side of their line their lobe lies on
        float side;
        if (known != null) side = known.LobeSide;
        else
        {
            // The second drawing's light-weighted mean height off cy within the first needle; its
            // sign gives the lobe's side.
            float lit = 0f, sum = 0f;
            var s1 = src[1];
            for (float x = Mathf.Max(s1.MinX, first0); x <= Mathf.Min(s1.MaxX, last0); x += 0.02f)
                for (float y = s1.MinY; y <= s1.MaxY; y += 0.01f)
                {
                    float l = s1.Light(new Vector2(x, y));
                    lit += l;
                    sum += l * (y - cy);
                }
            side = lit > 0.0001f ? sum / lit : 0f;
        }
        float turn = 0f;
        // Sum of cross products of successive steps: positive when her line turns counterclockwise
        // overall.
        for (int i = 1; i < p0.Length - 1; i++)
        {
            var a = p0[i] - p0[i - 1];
            var b = p0[i + 1] - p0[i];
            turn += a.x * b.y - a.y * b.x;
        }
        // Across is flipped only when outside is on and the lobe's side matches the sign of her
        // turn.
        float acrossSign = outside && ((side > 0f) == (turn > 0f)) ? -1f : 1f;

        // her line run on before her start and curled on past her end
        float bend = bentness();
        var tail = p0[p0.Length - 1] - p0[Mathf.Max(0, p0.Length - 4)];
        float tailAngle = Mathf.Atan2(tail.y, tail.x);
        var line = new List<Vector2>();
        // About one point per unit before her start and two per unit on the curl. Example: eB 2.3
        // gives 3 points 0.77 apart.
        int nBefore = Mathf.CeilToInt(eB), nAfter = Mathf.CeilToInt(eA * 2f);
        for (int i = nBefore; i >= 1; i--) line.Add(p0[0] - head * (eB * i / nBefore));
        line.AddRange(p0);
        var end = p0[p0.Length - 1];
        for (int i = 1; i <= nAfter; i++)
        {
            float run = eA * i / nAfter, step = eA / nAfter;
            // The heading turns at bend radians per unit at first, easing off with distance; after
            // CurlEase units it has turned bend * 2.5 * 0.632. Example: bend 0.2 gives 0.316
            // radians.
            float angle = tailAngle + bend * CurlEase * (1f - Mathf.Exp(-run / CurlEase));
            end += new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * step;
            line.Add(end);
        }
        var ext = line.ToArray();
        var extCum = new float[ext.Length];
        for (int i = 1; i < ext.Length; i++) extCum[i] = extCum[i - 1] + Vector2.Distance(ext[i - 1], ext[i]);
        float extLen = extCum[ext.Length - 1];
        // Her apex's distance along the run-on line, which starts eB before her start.
        float sApexAbs = eB + apexAt;

        // The greatest reach of any drawing above or below cy, in world units; pixels farther from
        // her line stay clear.
        float band = Mathf.Max(cy - s0.MinY, s0.MaxY - cy) * SharpScale * widthMul;
        for (int i = 1; i < 4; i++) band = Mathf.Max(band, Mathf.Max(cy - src[i].MinY, src[i].MaxY - cy) * SharpScale * widthMul);
        Vector2 lo = ext[0], hi = ext[0];
        foreach (var q in ext) { lo = Vector2.Min(lo, q); hi = Vector2.Max(hi, q); }
        lo -= Vector2.one * (band + 0.2f);
        hi += Vector2.one * (band + 0.2f);
        int W = Mathf.CeilToInt((hi.x - lo.x) * FlashPpu);
        int H = Mathf.CeilToInt((hi.y - lo.y) * FlashPpu);

        // their spine along the first drawing
        float[] spineY;
        if (known != null) spineY = known.SpineY;
        else
        {
            // 201 light-squared weighted heights across the first needle, a dark column keeping
            // cy, then four passes of a three-point average with the ends left as read.
            spineY = new float[201];
            for (int m = 0; m <= 200; m++)
            {
                float x = Mathf.Lerp(first0, last0, m / 200f);
                float weight = 0f, sum = 0f;
                for (float y = s0.MinY; y <= s0.MaxY; y += 0.004f)
                {
                    float l = s0.Light(new Vector2(x, y));
                    l *= l;
                    weight += l;
                    sum += l * y;
                }
                spineY[m] = weight > 1e-5f ? sum / weight : cy;
            }
            for (int t = 0; t < 4; t++) for (int m = 1; m < 200; m++) spineY[m] = (spineY[m - 1] + spineY[m] + spineY[m + 1]) / 3f;
        }
        // outSide is +1 when the lobe lies above their line, -1 below.
        float K = SharpScale * widthMul;
        float outSide = side > 0f ? 1f : -1f;

        // each later drawing's mean offset from the spine, for the hug
        var meanY = new float[4];
        if (hug > 0f && known?.MeanY != null) meanY = known.MeanY;
        else if (hug > 0f)
        {
            // Each later drawing's light-weighted mean offset from the spine over the first
            // needle; meanY[0] stays 0.
            for (int i = 1; i < 4; i++)
            {
                var s = src[i];
                float lit = 0f, sum = 0f;
                for (float x = Mathf.Max(s.MinX, first0); x <= Mathf.Min(s.MaxX, last0); x += 0.02f)
                {
                    float yBound = SpineYAt(x);
                    for (float y = s.MinY; y <= s.MaxY; y += 0.01f) { float l = s.Light(new Vector2(x, y)); lit += l; sum += l * (y - yBound); }
                }
                meanY[i] = lit > 0.0001f ? sum / lit : 0f;
            }
        }
        // Stored on the first call, and again when a hug is asked for and the stored scan has
        // none; without a hug MeanY stays null.
        if (known == null || hug > 0f && known.MeanY == null)
            scan = new FlashScan { Cx = cx, Cy = cy, First = first, Last = last, First0 = first0, Last0 = last0, LobeSide = side, SpineY = spineY, MeanY = hug > 0f ? meanY : known?.MeanY };
        long tScan = sw.ElapsedMilliseconds;

        // her line resampled every 0.4 u, with its direction and its distance along
        var pts = new List<Vector2>();
        var dirs = new List<Vector2>();
        var dists = new List<float>();
        // Every 0.4 units along the run-on line, a point, its segment's direction and its
        // distance; the inner loop finds the first segment whose end reaches t.
        for (float t = 0f; t <= extLen + 0.001f; t += 0.4f)
        {
            int j = 1;
            for (; j < ext.Length - 1 && extCum[j] < t; j++) { }
            float f = Mathf.InverseLerp(extCum[j - 1], extCum[j], t);
            pts.Add(Vector2.Lerp(ext[j - 1], ext[j], f));
            dirs.Add((ext[j] - ext[j - 1]).normalized);
            dists.Add(t);
        }
        int M = pts.Count;
        // Plain arrays for the tight loops in NearRow, FarRow and the means.
        var lx = new float[M];
        var ly = new float[M];
        var gxs = new float[M];
        var gys = new float[M];
        var sa = new float[M];
        for (int i = 0; i < M; i++)
        {
            lx[i] = pts[i].x;
            ly[i] = pts[i].y;
            gxs[i] = dirs[i].x;
            gys[i] = dirs[i].y;
            sa[i] = dists[i];
        }

        // near grid, every third pixel: the distance to her line and the place on it
        int Wl = W / 3 + 2, Hl = H / 3 + 2;
        var fs = new float[Wl * Hl];
        var fy = new float[Wl * Hl];
        var fd = new float[Wl * Hl];
        var fin = new bool[Wl * Hl];
        float reach2 = (band + 0.5f) * (band + 0.5f);
        Parallel.For(0, Hl, NearRow);
        long tNear = sw.ElapsedMilliseconds;

        // far grid, every sixth pixel: their light blurred along her line
        int Wf = W / 6 + 2, Hf = H / 6 + 2;
        // A coarser grid, one cell per six pixels, holding each drawing's light premultiplied,
        // blurred along her line.
        var far = new Color[4][];
        for (int i = 0; i < 4; i++) far[i] = new Color[Wf * Hf];
        Parallel.For(0, Hf, FarRow);
        var sprites = new Sprite[4];
        Color32[] firstPx = null;
        long tFar = sw.ElapsedMilliseconds;

        // Mean offsets of drawings 1 and 2, used only in the log.
        var means = new float[2];
        var pxAll = new Color32[4][];
        // Each drawing renders into its own slot of pxAll in parallel.
        Parallel.For(0, 4, Render);
        // Textures and sprites are made here, after the parallel render.
        for (int i = 0; i < 4; i++)
        {
            var px = pxAll[i];
            var tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = $"Vespa Flash {key} {i}" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(px);
            tex.Apply(false, false);
            UnityEngine.Object.DontDestroyOnLoad(tex);
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, W, H), new Vector2(-lo.x / (hi.x - lo.x), -lo.y / (hi.y - lo.y)), FlashPpu, 0u, SpriteMeshType.FullRect);
            sprite.name = $"flash_{key}_{i}";
            UnityEngine.Object.DontDestroyOnLoad(sprite);
            sprites[i] = sprite;
            if (i == 0) firstPx = px;
            if (i == 1 || i == 2)
            {
                // where the drawing's light sits across her line, toward her bend's inside
                float lit = 0f, sum = 0f, sign = turn > 0f ? 1f : -1f;
                for (int y = 0; y < H; y += 3)
                    for (int x = 0; x < W; x += 3)
                    {
                        var c = px[y * W + x];
                        float l = c.a / 255f * Mathf.Max(c.r, Mathf.Max(c.g, c.b)) / 255f;
                        if (l <= 0.02f) continue;
                        float wx = lo.x + (x + 0.5f) / FlashPpu, wy = lo.y + (y + 0.5f) / FlashPpu;
                        float near = float.MaxValue;
                        int at = 0;
                        for (int q = 0; q < M; q++)
                        {
                            float dx = wx - lx[q], dy = wy - ly[q], d2 = dx * dx + dy * dy;
                            if (d2 < near) { near = d2; at = q; }
                        }
                        // Signed distance off the nearest sample, positive to the left of its
                        // direction.
                        float off = gxs[at] * (wy - ly[at]) - gys[at] * (wx - lx[at]);
                        lit += l;
                        sum += l * off * sign;
                    }
                if (lit > 0f) means[i - 1] = sum / lit;
            }
        }
        long tDrawn = sw.ElapsedMilliseconds;

        // how much of her line the first drawing covers
        int covered = 0, counted = 0, r = Mathf.CeilToInt(0.3f * FlashPpu);
        // Counts her line's samples with drawing 0 brighter than 0.35 within r pixels; r =
        // ceil(0.3*12) = 4, a 9 by 9 square. Used only in the log.
        if (firstPx != null)
        {
            foreach (var q in p0)
            {
                counted++;
                int qx = (int)((q.x - lo.x) * FlashPpu);
                int qy = (int)((q.y - lo.y) * FlashPpu);
                bool lit = false;
                for (int dy = -r; dy <= r && !lit; dy++)
                    for (int dx = -r; dx <= r && !lit; dx++)
                    {
                        int x = qx + dx, y = qy + dy;
                        if (x >= 0 && y >= 0 && x < W && y < H)
                        {
                            var c = firstPx[y * W + x];
                            lit = c.a / 255f * Mathf.Max(c.r, Mathf.Max(c.g, c.b)) / 255f > 0.35f;
                        }
                    }
                if (lit) covered++;
            }
        }
        string hugNote = hug > 0f
            ? $"its glow hugged {hug:0.00} as wide, its mean {hugGap:0.00} u off her line, its inside faded over {insideFade:0.0} u (their means {meanY[1] * K:+0.00;-0.00}, {meanY[2] * K:+0.00;-0.00}, {meanY[3] * K:+0.00;-0.00} u at their scale); "
            : "";
        // One log line with the flash's measurements, its lay along her line, the sides and the
        // stage times.
        VespaPlugin.Log.LogInfo($"charge flash: their Sharp Flash lit over {lane:0.0} u at their scale (its first needle {laneBody:0.0}; its hot oval at {cx:0.00},{cy:0.00}), their stroke {strokeLitU:0.0} u; laid on {key}'s own line ({L0:0.0} u), its hot oval on her apex at {apexShare:0.00}, the first needle {needle:0.00}x{(scale > 0f ? " (set)" : " (theirs)")} ({stretch:0.0} u past her start, {CurlRun:0.0} past her curl, its light gone {CurlRun + CurlFade:0.0} past it on her curl's own bend, {bend:0.00} a unit easing off), the line run on {eB:0.0} u before her start and {eA:0.0} u past her curl ({extLen:0.0} u in all); her line under the first needle: {100f * covered / Mathf.Max(1, counted):0} %; its lobe's side {(side > 0f ? "above" : "below")} their line, her line turning {(turn > 0f ? "left" : "right")}, across {(acrossSign < 0f ? "flipped" : "as theirs")}{(outside ? "" : " (FlashOutside off)")}: its lobe's light {means[0]:+0.00;-0.00} u and its crescents' {means[1]:+0.00;-0.00} u to her bend's inside side of her line (negative: outside); {hugNote}{band:0.0} u either side, {W} x {H} px, made in {sw.ElapsedMilliseconds} ms (read {tRead}, its scans {tScan - tRead}, near {tNear - tScan}, far {tFar - tNear}, drawings and textures {tDrawn - tFar}, its check {sw.ElapsedMilliseconds - tDrawn})");
        // Replaces the null placeholder set before the bake.
        flashes[name] = sprites;
        return sprites;

        // her line's turn per unit over its last stretch
        float bentness()
        {
            // Walks back about 0.75 units from her end to b, then about 0.75 more to c; the two
            // chords' angle difference over half the arc a..c gives radians per unit. Angles go to
            // degrees for DeltaAngle's wrap and back to radians.
            int a = p0.Length - 1, b = a, c = a;
            for (; b > 0 && c0[a] - c0[b] < 0.75f; b--) { }
            c = b;
            for (; c > 0 && c0[b] - c0[c] < 0.75f; c--) { }
            var L1 = p0[b] - p0[c];
            var L2 = p0[a] - p0[b];
            // Example: chords 30 degrees apart over 1.5 units of arc give 0.524 / 0.75, about 0.70
            // radians per unit.
            return Mathf.DeltaAngle(Mathf.Atan2(L1.y, L1.x) * 57.29578f, Mathf.Atan2(L2.y, L2.x) * 57.29578f) * 0.017453292f
                   / Mathf.Max(0.1f, 0.5f * (c0[a] - c0[c]));
        }

        // fades the haze off past her own line's ends
        float Haze(float sAbs)
        {
            // Past either end of her line the haze fades to nothing over hazeFade units; at 0 it
            // is never faded.
            if (hazeFade <= 0f) return 1f;
            float past = Mathf.Max(eB - sAbs, sAbs - (eB + L0));
            return past <= 0f ? 1f : 1f - Mathf.SmoothStep(0f, 1f, past / hazeFade);
        }

        // fades the light out along her curl
        float CurlAt(float sAbs)
        {
            // Only the curl fades: full for CurlRun past her end, nothing CurlFade later. Example:
            // 3.5 past gives half.
            float past = sAbs - (eB + L0);
            return past <= CurlRun ? 1f : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CurlRun, CurlRun + CurlFade, past));
        }

        float SpineYAt(float x)
        {
            // First needle's spine height at a drawing x, clamped to first0..last0 and
            // interpolated between the 201 samples.
            float i = Mathf.Clamp01((x - first0) / Mathf.Max(0.0001f, last0 - first0)) * 200f;
            int b = Mathf.Min(199, (int)i);
            return Mathf.Lerp(spineY[b], spineY[b + 1], i - b);
        }

        // their x for a place along her line
        float SourceX(float sAbs)
        {
            // Piecewise linear: aB before her apex, aA after, meeting at cx.
            return sAbs <= sApexAbs ? cx - (sApexAbs - sAbs) / aB : cx + (sAbs - sApexAbs) / aA;
        }

        // 0 at her ends, 1 at her apex
        float Lift(float sAbs)
        {
            // The same arch as Lay.Width over her line, with the apex share floored at 0.05 from
            // each end. Example: apex 0.5 and t 0.25 give 0.707.
            float t = (sAbs - eB) / Mathf.Max(0.1f, L0);
            if (t <= 0f || t >= 1f) return 0f;
            float u = t <= apexShare ? 0.5f * t / Mathf.Max(0.05f, apexShare) : 0.5f + 0.5f * (t - apexShare) / Mathf.Max(0.05f, 1f - apexShare);
            return Mathf.Sin(Mathf.PI * u);
        }

        // their y for an offset across her line; with a hug, the later drawings keep a fixed gap off her line
        float SourceY(int i, float x, float o, float sAbs)
        {
            // With a hug, a drawing's mean offset, scaled by Lift, sits hugGap off her line on the
            // lobe's side, and its height is scaled by hug. Example: hug 0.5 draws it half as
            // wide.
            if (hug > 0f && i > 0)
                return SpineYAt(x) + meanY[i] * Lift(sAbs) + (o - outSide * hugGap * Lift(sAbs)) / (K * hug);
            return SpineYAt(x) + o / K;
        }

        // fades the later drawings on her line's inside
        float Inside(int i, float o)
        {
            // On the side away from the lobe, light fades from 0.4 off her line over insideFade
            // units; drawing 0 is never faded.
            if (insideFade > 0f && i > 0)
                return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 0.4f + insideFade, -o * outSide));
            return 1f;
        }

        void NearRow(int y)
        {
            // d2s keeps each sample's squared distance for the weighting pass; each row has its
            // own, so rows run in parallel.
            var d2s = new float[M];
            for (int x = 0; x < Wl; x++)
            {
                float wx = lo.x + (x * 3 + 0.5f) / FlashPpu;
                float wy = lo.y + (y * 3 + 0.5f) / FlashPpu;
                float near = float.MaxValue;
                for (int q = 0; q < M; q++)
                {
                    float dx = wx - lx[q], dy = wy - ly[q], d2 = dx * dx + dy * dy;
                    d2s[q] = d2;
                    if (d2 < near) near = d2;
                }
                int at = y * Wl + x;
                fd[at] = Mathf.Sqrt(near);
                // Cells beyond reach get a distance past band so Render reads them as outside.
                if (near > reach2) { fd[at] = band + 1f; continue; }
                fin[at] = true;
                float dist = fd[at];
                // Beyond 2.2 only the distance is kept; Render takes that light from the far grid.
                if (dist > 2.2f) continue;
                // Samples within 3 sigma of the nearest distance count, weighted by a Gaussian of
                // how much farther they are; sigma grows with distance so coordinates blur more
                // farther out. The nearest sample weighs 1, so weight is never zero.
                float sigma = 0.35f + 0.45f * dist, inv = 1f / (sigma * sigma);
                float rim = dist + 3f * sigma, rim2 = rim * rim;
                float weight = 0f, sSum = 0f, ySum = 0f;
                for (int q = 0; q < M; q++)
                {
                    if (d2s[q] > rim2) continue;
                    float off = Mathf.Sqrt(d2s[q]) - dist;
                    float wt = Mathf.Exp(-off * off * inv);
                    float dx = wx - lx[q], dy = wy - ly[q];
                    weight += wt;
                    // Each sample gives its distance plus the pixel's projection on its direction,
                    // and the pixel's left-signed offset across it.
                    sSum += wt * (sa[q] + dx * gxs[q] + dy * gys[q]);
                    ySum += wt * (dy * gxs[q] - dx * gys[q]);
                }
                fs[at] = sSum / weight;
                fy[at] = ySum / weight;
            }
        }

        void FarRow(int y)
        {
            for (int x = 0; x < Wf; x++)
            {
                float wx = lo.x + (x * 6 + 0.5f) / FlashPpu;
                float wy = lo.y + (y * 6 + 0.5f) / FlashPpu;
                float near = float.MaxValue;
                for (int q = 0; q < M; q++)
                {
                    float dx = wx - lx[q], dy = wy - ly[q], d2 = dx * dx + dy * dy;
                    if (d2 < near) near = d2;
                }
                if (near > reach2) continue;
                float dist = Mathf.Sqrt(near);
                // Same Gaussian with a wider sigma, times a second one along each sample's
                // direction, so light is blurred along her line.
                float sigma = 0.6f + 0.45f * dist, inv = 1f / (sigma * sigma);
                float rim = dist + 3f * sigma, rim2 = rim * rim;
                float weight = 0f;
                Color c0s = Color.clear, c1s = Color.clear, c2s = Color.clear, c3s = Color.clear;
                for (int q = 0; q < M; q++)
                {
                    float dx = wx - lx[q], dy = wy - ly[q], d2 = dx * dx + dy * dy;
                    if (d2 > rim2) continue;
                    float off = Mathf.Sqrt(d2) - dist;
                    float wt = Mathf.Exp(-off * off * inv);
                    float along = dx * gxs[q] + dy * gys[q];
                    float spread = 0.5f + 0.3f * dist;
                    wt *= Mathf.Exp(-along * along / (spread * spread));
                    if (wt < 1e-5f) continue;
                    float sx = SourceX(sa[q] + along);
                    float o = acrossSign * (dy * gxs[q] - dx * gys[q]);
                    // weight is gathered before CurlAt, so the curl dims the light instead of
                    // being renormalised away.
                    weight += wt;
                    wt *= CurlAt(sa[q] + along);
                    float sAbs = sa[q] + along;
                    var a0 = src[0].Sample(new Vector2(sx, SourceY(0, sx, o, sAbs)));
                    var a1 = src[1].Sample(new Vector2(sx, SourceY(1, sx, o, sAbs)));
                    var a2 = src[2].Sample(new Vector2(sx, SourceY(2, sx, o, sAbs)));
                    var a3 = src[3].Sample(new Vector2(sx, SourceY(3, sx, o, sAbs)));
                    c0s += new Color(a0.r * a0.a, a0.g * a0.a, a0.b * a0.a, a0.a) * wt;
                    // Haze and Inside apply to drawings 1 to 3 only; Inside is the same for each
                    // of them.
                    float keep = Haze(sAbs) * Inside(1, o);
                    c1s += new Color(a1.r * a1.a, a1.g * a1.a, a1.b * a1.a, a1.a) * (wt * keep);
                    c2s += new Color(a2.r * a2.a, a2.g * a2.a, a2.b * a2.a, a2.a) * (wt * keep);
                    c3s += new Color(a3.r * a3.a, a3.g * a3.a, a3.b * a3.a, a3.a) * (wt * keep);
                }
                // Cells no sample reached stay clear.
                if (weight <= 1e-6f) continue;
                int at = y * Wf + x;
                far[0][at] = c0s / weight;
                far[1][at] = c1s / weight;
                far[2][at] = c2s / weight;
                far[3][at] = c3s / weight;
            }
        }

        // Blends, per pixel, a sharp sample from the near grid's coordinates with the blurred far
        // grid, by distance from her line, then un-premultiplies.
        void Render(int i)
        {
            var s = src[i];
            var farI = far[i];
            var px = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // Pixel x lies at x/3 in near-grid cells; the index is clamped so all four
                    // corners exist.
                    float gx = x / 3f, gy = y / 3f;
                    int ix = Mathf.Clamp((int)gx, 0, Wl - 2), iy = Mathf.Clamp((int)gy, 0, Hl - 2);
                    int k00 = iy * Wl + ix, k10 = k00 + 1, k01 = k00 + Wl, k11 = k01 + 1;
                    // Pixels whose four corners are all out of reach stay clear.
                    if (!fin[k00] && !fin[k10] && !fin[k01] && !fin[k11]) continue;
                    float tx = Mathf.Clamp01(gx - ix), ty = Mathf.Clamp01(gy - iy);
                    float dist = Mathf.Lerp(Mathf.Lerp(fd[k00], fd[k10], tx), Mathf.Lerp(fd[k01], fd[k11], tx), ty);
                    // Fully sharp within 0.6 of her line, fully blurred beyond 1.2. Example: 0.9
                    // gives half of each.
                    float nearShare = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.6f, 1.2f, dist));
                    Color nearC = Color.clear;
                    if (nearShare > 0f && dist <= 2.2f)
                    {
                        float sAbs = Mathf.Lerp(Mathf.Lerp(fs[k00], fs[k10], tx), Mathf.Lerp(fs[k01], fs[k11], tx), ty);
                        float off = Mathf.Lerp(Mathf.Lerp(fy[k00], fy[k10], tx), Mathf.Lerp(fy[k01], fy[k11], tx), ty);
                        float sx = SourceX(sAbs);
                        float o = acrossSign * off;
                        float sy = SourceY(i, sx, o, sAbs);
                        // Places mapped outside the drawing's bounds add no sharp light.
                        if (sx >= s.MinX && sx <= s.MaxX && sy >= s.MinY && sy <= s.MaxY)
                        {
                            var c = s.Sample(new Vector2(sx, sy));
                            nearC = new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a) * (CurlAt(sAbs) * (i > 0 ? Haze(sAbs) * Inside(i, o) : 1f));
                        }
                    }
                    Color farC = Color.clear;
                    if (nearShare < 1f)
                    {
                        float hx = x / 6f, hy = y / 6f;
                        int jx = Mathf.Clamp((int)hx, 0, Wf - 2), jy = Mathf.Clamp((int)hy, 0, Hf - 2);
                        float ux = Mathf.Clamp01(hx - jx), uy = Mathf.Clamp01(hy - jy);
                        int at = jy * Wf + jx;
                        farC = Color.Lerp(Color.Lerp(farI[at], farI[at + 1], ux), Color.Lerp(farI[at + Wf], farI[at + Wf + 1], ux), uy);
                    }
                    // The two are blended premultiplied, then divided back by alpha for the
                    // texture.
                    var u = nearC * nearShare + farC * (1f - nearShare);
                    if (u.a <= 0.0001f) continue;
                    px[y * W + x] = new Color(u.r / u.a, u.g / u.a, u.b / u.a, u.a);
                }
            pxAll[i] = px;
        }
    }
}
