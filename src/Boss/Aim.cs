/*
 * Points the boss along an aim angle and picks where it stands to strike. Pose splits a turn into
 * a flip of the x scale plus a clamped z tilt, and keeps the flip in the caller's ref int so it
 * does not flicker. Stage searches shorter distances and mirrored angles for a spot inside the
 * arena box. Both build on the degree helpers Wrap, Theta and Dir.
 */
using UnityEngine;

namespace Vespa.Boss;

internal static class Aim
{
    // ---- one bit of arithmetic ----------------------------------------------
    public static float Wrap(float deg)
    {
        // After the remainder the value lies in (-360, 360), and the two folds bring it into
        // [-180, 180], so 270 becomes -90 and -270 becomes 90.
        deg %= 360f;
        if (deg > 180f) deg -= 360f;
        if (deg < -180f) deg += 360f;
        return deg;
    }

    public static float Theta(Vector2 from, Vector2 to) => Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg;
    public static Vector2 Dir(float theta) => new(Mathf.Cos(theta * Mathf.Deg2Rad), Mathf.Sin(theta * Mathf.Deg2Rad));

    // Turns the body towards `theta` along its `axis`, mirrored or not; `mirror` keeps the
    // choice (1 mirrored, -1 not, 0 unset), which holds on a near tie (under 20 degrees).
    // `budget` limits the tilt.
    public static float Pose(Kit k, float theta, float axis, float budget, ref int mirror, bool keepMirror = false, bool neverMirror = false)
    {
        // a is the tilt needed unflipped, and b is the tilt needed flipped, since a flip points
        // the axis at 180 - axis; with axis 30 and theta 150, a is 120 and b is 0, so the flip
        // wins.
        float a = Wrap(theta - axis), b = Wrap(theta - 180f + axis);
        bool m = Mathf.Abs(b) < Mathf.Abs(a);
        if (neverMirror) { mirror = -1; m = false; }
        if (mirror != 0 && (mirror > 0) != m && Mathf.Abs(Mathf.Abs(b) - Mathf.Abs(a)) < 20f) m = mirror > 0;
        if (keepMirror && mirror != 0) m = mirror > 0;
        mirror = m ? 1 : -1;
        float tilt = Mathf.Clamp(m ? b : a, -budget, budget);
        Vector3 sc = k.Self.transform.localScale;
        float ax = Mathf.Abs(sc.x);
        k.Self.transform.localScale = new Vector3(m ? -ax : ax, sc.y, sc.z);
        k.Self.transform.rotation = Quaternion.Euler(0f, 0f, tilt);
        k.Facing = (Mathf.Cos(theta * Mathf.Deg2Rad) >= 0f ? 1f : -1f);     // faces the side theta points to
        return m ? Wrap(180f - axis + tilt) : Wrap(axis + tilt);    // the axis as actually posed
    }

    // Clears the tilt.
    public static void Upright(Kit k) => k.Self.transform.rotation = Quaternion.identity;

    // A point `range` back from the hero along `theta` (or its mirror), shortened if needed to stay in the arena.
    public static Vector2 Stage(Kit k, Vector2 hero, float range, float theta, out float used)
    {
        float flat = k.Floor + 2f + 0.02f, x0 = k.Left + 1.2f, x1 = k.Right - 1.2f, y0 = flat, y1 = flat + 9f;
        bool In(Vector2 p) => p.x >= x0 && p.x <= x1 && p.y >= y0 - 0.01f && p.y <= y1;
        foreach (float f in new[] { 1f, 0.8f, 0.6f })
            foreach (float t in new[] { theta, 180f - theta })
            {
                Vector2 c = hero - Dir(t) * range * f;
                if (In(c)) { used = t; return c; }
            }
        Vector2 cc = hero - Dir(theta) * range;
        cc = new Vector2(Mathf.Clamp(cc.x, x0, x1), Mathf.Clamp(cc.y, y0, y1));
        // used is recomputed because clamping moves the spot off the original line to the hero.
        used = Theta(cc, hero);
        return cc;
    }
}
