/*
 * Builds, once, a needle sprite from the game's throw_old0001 sprite, and gives the thrown
 * needle's projectile entry. Make fits a map from the source mesh to its sheet with Affine and
 * reads only the needle's part of the sheet back from the GPU. It then samples each output column
 * along the needle's sloped centre line, mirroring one half and swapping the hook columns for
 * shaft. The sprite is cached in made, so later calls return it. A missing source or an unusable
 * mesh logs a warning and returns null.
 */
using System.Linq;
using BossKit.Core;
using static BossKit.Fight.Shot;
using BossKit.World;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// Her thrown needle. It is drawn from the game's <c>throw_old0001</c> sprite: the needle is sampled along its
/// centre line, mirrored about its middle, and the hook is replaced by plain shaft.
/// </summary>
internal static class Needle
{
    /// <summary>The sprite's name.</summary>
    public const string SpriteName = "Vespa Needle";

    /// <summary>Half the needle's length in world units.</summary>
    public const float HalfLength = 2.75f / 2f;

    /// <summary>
    /// The needle's pixel geometry in <c>throw_old0001</c>.
    /// </summary>
    const int Half = 88;
    /// <summary>
    /// The output is Tall rows with Mid as its centre row, so rows sit from +6 to −6 off the centre
    /// line, and it is 2 × Half = 176 columns wide.
    /// </summary>
    const int Tall = 13;
    const int Mid = 6;
    const int RearTip = 3;
    /// <summary>
    /// ClawFrom to ClawTo is an inclusive column range, and every column in it is drawn from column
    /// Shaft instead.
    /// </summary>
    const int ClawFrom = 62;
    const int ClawTo = 81;
    const int Shaft = 86;

    /// <summary>
    /// The needle's centre row at each x.
    /// </summary>
    static float Centre(int px) => px >= ClawFrom ? 14.59f + 0.0158f * px : 14.04f + 0.0191f * px;

    /// <summary>
    /// A failed build leaves this null, so the next call tries again.
    /// </summary>
    static Sprite? made;

    /// <summary>The needle, or <c>null</c> and a log line if <c>throw_old0001</c> is not loaded.</summary>
    public static Sprite? Make()
    {
        if (made != null) return made;
        Sprite? source = Drawings.SpriteOf("throw_old0001") ?? Borrow.Get<Sprite>("throw_old0001");
        if (source == null || source.texture == null)
        {
            VespaPlugin.Log.LogWarning("needle: throw_old0001 is not loaded; her thrown needle has no drawing");
            return null;
        }
        // The sprite's vertices are in local world units and its uv values are in sheet space,
        // which is what Affine fits between.
        Vector2[] corners = source.vertices, frame = source.uv;
        Vector3 mu, mv;
        if (corners.Length < 3 || !Affine(corners, frame, out mu, out mv))
        {
            VespaPlugin.Log.LogWarning("needle: throw_old0001's mesh gives no map to its sheet");
            return null;
        }
        float ppu = source.pixelsPerUnit;
        // Pixel (0, 0) is put at the mesh's left and top edges, and the +0.5 in Uv samples pixel
        // centres.
        float minX = corners.Min(p => p.x), maxY = corners.Max(p => p.y);
        Vector2 Uv(float px, float row) =>
            new Vector2(mu.x * (minX + ((px + 0.5f) / ppu)) + mu.y * (maxY - ((row + 0.5f) / ppu)) + mu.z,
                        mv.x * (minX + ((px + 0.5f) / ppu)) + mv.y * (maxY - ((row + 0.5f) / ppu)) + mv.z);

        // The sheet is copied into a temporary render texture and read back, and the needle drawn out of the copy.
        Vector2[] rect = { Uv(0f, RearTip + 1), Uv(95f, RearTip + 1), Uv(0f, 30f), Uv(95f, 30f) };
        Vector2 uMin = new Vector2(rect.Min(c => c.x), rect.Min(c => c.y));
        Vector2 uMax = new Vector2(rect.Max(c => c.x), rect.Max(c => c.y));
        Texture sheetTex = source.texture;
        // This is the box's size in sheet pixels, clamped to 2..1024 per side.
        int sw = Mathf.Clamp(Mathf.CeilToInt((uMax.x - uMin.x) * sheetTex.width), 2, 1024);
        int sh = Mathf.Clamp(Mathf.CeilToInt((uMax.y - uMin.y) * sheetTex.height), 2, 1024);
        RenderTexture crop = RenderTexture.GetTemporary(sw, sh, 0, RenderTextureFormat.ARGBHalf,
            RenderTextureReadWrite.Linear);
        // The scale and offset make the blit read only the UV box into crop.
        Graphics.Blit(sheetTex, crop, uMax - uMin, uMin);
        Color32[] sheet = GpuCopy.ReadNow(crop, GpuCopy.Encode(sheetTex));

        Color Px(int px, int row)
        {
            Vector2 u = Uv(px, row);
            // A UV is mapped into the crop's pixel grid, and samples outside it take the nearest
            // edge pixel.
            int cx = Mathf.Clamp((int)((u.x - uMin.x) / (uMax.x - uMin.x) * sw), 0, sw - 1);
            int cy = Mathf.Clamp((int)((u.y - uMin.y) / (uMax.y - uMin.y) * sh), 0, sh - 1);
            Color s = (Color)sheet[(cy * sw) + cx];
            return new Color(s.r * s.a, s.g * s.a, s.b * s.a, s.a);
        }

        var pixels = new Color32[176 * Tall];
        int kept = 0;
        for (int col = 0; col < 176; col++)
        {
            // Columns 0 and 175 both read px 0, and columns 87 and 88 both read px 87.
            int px = col < Half ? col : 175 - col;                // mirrored about its middle
            int at = 3 + px;
            // For example, px 70 gives at 73, which is inside 62..81, so column 86 is read
            // instead.
            if (at >= ClawFrom && at <= ClawTo) at = Shaft;       // the hook is replaced by shaft
            float mid = Centre(at);
            for (int row = 0; row < Tall; row++)
            {
                // Texture2D's row 0 is the bottom row, while source rows count down from the top,
                // so y runs from +6 at row 0 to −6 at row 12.
                float y = Mid - row;
                float f = mid + y;
                int lo = Mathf.FloorToInt(f);
                // Centre is fractional, so two source rows are blended. For example, at 10 and row
                // 0 give f = 14.231 + 6 = 20.231, which is 23.1% of row 21 and the rest from row
                // 20.
                Color c = Color.Lerp(Px(at, lo), Px(at, lo + 1), f - lo);
                // This factor is (5.2 − |y|) / 0.6 clamped to 0..1. It is 0 at |y| = 6, a third at
                // |y| = 5, and 1 from |y| ≤ 4.6.
                c *= Mathf.Clamp01(((Mid - 0.8f) - Mathf.Abs(y)) / 0.6f);
                // The blend is done on premultiplied colour, then divided back out. Near-zero
                // alpha is cleared rather than divided.
                Color plain = c.a > 0.001f ? new Color(c.r / c.a, c.g / c.a, c.b / c.a, c.a) : Color.clear;
                pixels[(row * 176) + col] = plain;
                // kept is only reported in the log line.
                if (plain.a > 0.03f) kept++;
            }
        }
        var t = new Texture2D(176, Tall, TextureFormat.RGBA32, false) { name = SpriteName };
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        t.SetPixels32(pixels);
        t.Apply(false, false);
        // The same ppu as the source keeps the needle at the game sprite's scale, and the pivot is
        // its middle.
        made = Sprite.Create(t, new Rect(0, 0, 176, Tall), new Vector2(0.5f, 0.5f), ppu, 0, SpriteMeshType.FullRect);
        made.name = SpriteName;
        VespaPlugin.Log.LogInfo($"needle: made from throw_old0001 ({176} x {Tall} px at {ppu:0} a unit, {kept} kept,"
                              + $" sheet read {sw} x {sh})");
        return made;
    }

    /// <summary>
    /// Least squares for the affine map a sprite's mesh gives from world units to its sheet's UVs (the two columns
    /// solved together over the same <c>AᵀA</c>), in the <c>x·x + y·y + 1</c> form.
    /// </summary>
    internal static bool Affine(Vector2[] p, Vector2[] uv, out Vector3 mu, out Vector3 mv)
    {
        // The sums build the normal equations [[sxx,sxy,sx],[sxy,syy,sy],[sx,sy,n]] · (A,B,C) =
        // (Σxu, Σyu, Σu), and the same for v.
        double sxx = 0, sxy = 0, syy = 0, sx = 0, sy = 0, n = p.Length;
        double bu = 0, cu = 0, du = 0, bv = 0, cv = 0, dv = 0;
        for (int i = 0; i < p.Length; i++)
        {
            double x = p[i].x, y = p[i].y;
            sxx += x * x; sxy += x * y; syy += y * y; sx += x; sy += y;
            bu += x * uv[i].x; cu += y * uv[i].x; du += uv[i].x;
            bv += x * uv[i].y; cv += y * uv[i].y; dv += uv[i].y;
        }
        // This is the determinant of that shared matrix.
        double det = sxx * ((syy * n) - (sy * sy)) - (sxy * ((sxy * n) - (sy * sx))) + (sx * ((sxy * sy) - (syy * sx)));
        Vector3 Solve(double b0, double b1, double b2)
        {
            // Cramer's rule gives each coefficient by swapping one column of the matrix for the
            // right-hand side.
            double A = (b0 * ((syy * n) - (sy * sy)) - (sxy * ((b1 * n) - (sy * b2))) + (sx * ((b1 * sy) - (syy * b2)))) / det;
            double B = (sxx * ((b1 * n) - (sy * b2)) - (b0 * ((sxy * n) - (sy * sx))) + (sx * ((sxy * b2) - (b1 * sx)))) / det;
            double C = (sxx * ((syy * b2) - (b1 * sy)) - (sxy * ((sxy * b2) - (b1 * sx))) + (b0 * ((sxy * sy) - (syy * sx)))) / det;
            return new Vector3((float)A, (float)B, (float)C);
        }
        mu = mv = Vector3.zero;
        // A near-zero determinant, as when all vertices lie on one line, leaves both maps zero and
        // returns false.
        if (System.Math.Abs(det) < 1e-12) return false;
        mu = Solve(bu, cu, du);
        mv = Solve(bv, cv, dv);
        return true;
    }

    /// <summary>
    /// The table entry for her needle.
    /// </summary>
    public static Spec Spec(float speed, float bite) => new()
    {
        Name = SpriteName, Sprite = SpriteName,
        Length = 2.75f, Bite = bite, Speed = speed, MaxSpeed = 80f, Interpolate = true,
        Damage = 2,
        Box = new Vector2(2.6f, 0.2f),
        Wall = OnWall.Stick, StickFor = 4f, FadeOut = 0.2f, Life = 2.5f,
        Needle = OnNeedle.Deflect, Clashes = true, BreaksOnHero = false,
        WallSound = "phantom_needle_hit_wall",
        WallShake = "EnemyKillShake",
    };
}
