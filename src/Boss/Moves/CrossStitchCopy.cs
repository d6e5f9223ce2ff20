/*
 * Spawns a hazard copy of the hero's cross-slash animator, found through a variable on the hero's
 * "Silk Specials" PlayMaker FSM. Spawn places, mirrors and scales the copy, reads its damager
 * polygon into world points, then strips every enemy damager and collider so the copy cannot hit
 * anything by itself. Upkeep should run each frame: it keeps the pose hidden, applies the stroke
 * and haze settings, flattens early frames of the art, and freezes the copy once its clip ends.
 * Hurts combines the clip-time window from ClipTime with the polygon-box overlap test, and Slide
 * is a static helper for keeping a copy's forward reach inside the arena.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// A copy of the Cross Stitch animation, spawned in place from the hero's own. Its damager's outline is read
/// on spawn and the damager is then switched off, so hits are judged against that outline instead.
/// </summary>
internal sealed class CrossStitchCopy
{
    /// <summary>
    /// The FSM variable that holds the source animator object.
    /// </summary>
    public const string Var = "Parry Cross Slash Animator";
    /// <summary>
    /// The child renderer that is hidden at construction and again on every Upkeep.
    /// </summary>
    public const string Pose = "Hornet_character";
    /// <summary>
    /// The child whose PolygonCollider2D outline becomes Area.
    /// </summary>
    public const string Damager = "Enemy_Damager";

    /// <summary>The part of the clip, in seconds, that hurts.</summary>
    public const float HurtOn = 0.0357f, HurtOff = 0.4643f;

    /// <summary>
    /// How far a copy reaches ahead of the user's x, which Slide keeps inside the arena.
    /// </summary>
    public const float ReachForward = 12.95f;
    public const float ReachBack = 7.05f;

    /// <summary>
    /// The x part is applied along fx, opposite to face's sign. For user (10, 5) and face 1, fx is
    /// -1, so the copy sits at (9.8, 4.6).
    /// </summary>
    public static readonly Vector2 Offset = new Vector2(0.2f, -0.4f);
    public static readonly Vector2 Scale = new Vector2(0.6244f, 0.8259f);

    readonly GameObject go;
    readonly Animator anim;
    readonly SpriteRenderer pose;
    /// <summary>
    /// Set once the clip passes its end; after that ClipTime is infinite, so On is false.
    /// </summary>
    bool done;
    /// <summary>
    /// World points fixed at spawn, so they do not follow later movement. Empty when no damager
    /// polygon was found, in which case Overlaps returns false.
    /// </summary>
    public readonly Vector2[] Area;
    /// <summary>
    /// The holder sits at the origin with no rotation, so this local position is also the world
    /// spawn point.
    /// </summary>
    public readonly Vector3 At;
    public readonly float Face;
    readonly float born;

    public float Age => Time.time - born;
    public float Speed { set { if (anim != null) anim.speed = value; } }

    /// <summary>The copy's own art.</summary>
    public SpriteRenderer StrokeLook
    {
        get { var s = go != null ? go.transform.Find("Hornet_art") : null; return s != null ? s.GetComponent<SpriteRenderer>() : null; }
    }
    /// <summary>Hides the copy's art renderers.</summary>
    public bool StrokesHidden;
    SpriteRenderer[] strokes;
    /// <summary>How much of the haze's alpha to keep.</summary>
    public float HazeLevel = 1f;
    /// <summary>Hides the haze entirely.</summary>
    public bool HazeHidden;
    SpriteRenderer haze;
    /// <summary>
    /// The haze alpha last written, starting at -1 so the first pass always writes. While the alpha
    /// still equals it, nothing is scaled again, which stops repeated multiplication. Alpha 0.8 at
    /// level 0.5 writes 0.4; if the clip later sets 0.6, it becomes 0.3.
    /// </summary>
    float hazeSet = -1f;
    /// <summary>The height the art is held at while it is flattened.</summary>
    public float? FlatY;
    /// <summary>How long after spawning the art is flattened.</summary>
    public const float FlatUntil = .25f;
    Transform art1;
    SpriteRenderer art1Look;

    /// <summary>
    /// How far to slide one copy so its forward reach stays between <c>left</c> and <c>right</c>.
    /// </summary>
    public static float Slide(float userX, float face, float left, float right)
    {
        // Facing left, the reach extends leftward. With userX 15 and left 5, hang is 2.05, so the
        // copy slides 2.95 right. A face of 0 takes the right-facing branch: userX 30 and right 40
        // give reach 42.95, so the slide is -2.95.
        if (face < 0f) { float hang = userX - ReachForward; return hang < left ? left - hang : 0f; }
        float reach = userX + ReachForward;
        return reach > right ? right - reach : 0f;
    }

    CrossStitchCopy(GameObject go, Vector2[] area, Vector3 at, float face)
    {
        this.go = go;
        Area = area;
        At = at;
        Face = face;
        born = Time.time;
        anim = go.GetComponent<Animator>();
        var p = go.transform.Find(Pose);
        pose = p != null ? p.GetComponent<SpriteRenderer>() : null;
        if (pose != null) pose.enabled = false;
    }

    /// <summary>Every renderer on the copy, including ones added after it was built.</summary>
    public Renderer[] Renderers => go != null ? go.GetComponentsInChildren<Renderer>(true) : System.Array.Empty<Renderer>();

    /// <summary>True until the clip has run out and the body has been frozen.</summary>
    public bool Playing => go != null && !done;
    /// <summary>Seconds into the clip.</summary>
    public float ClipTime
    {
        get
        {
            if (done) return float.PositiveInfinity;
            // Before the animator runs, this returns 0, which is below HurtOn, so the copy does
            // not hurt.
            if (anim == null || !anim.isActiveAndEnabled) return 0f;
            var s = anim.GetCurrentAnimatorStateInfo(0);
            // The normalized time is converted to seconds. Upkeep sets done once the time reaches
            // 1.
            return s.normalizedTime * s.length;
        }
    }

    /// <summary>
    /// Spawn one copy from the hero's Cross Stitch animator, or null if it cannot be found. The damager's
    /// outline is read into <see cref="Area"/>, then the damager is switched off and every enemy damager and
    /// collider on the copy is removed.
    /// </summary>
    public static CrossStitchCopy Spawn(Kit k, Vector2 user, float face, float z, string why, int frame,
        bool upsideDown = false, bool mirrored = false, float turn = 0f, bool silent = false)
    {
        var hc = HeroController.instance;
        var silks = hc != null ? PlayMakerFSM.FindFsmOnGameObject(hc.gameObject, "Silk Specials") : null;
        var src = silks != null ? silks.FsmVariables.GetFsmGameObject(Var)?.Value : null;
        // Returns null if the hero, the FSM or the variable is missing.
        if (src == null) return null;

        // Instantiated under an inactive holder so it does not wake before it is placed and made harmless.
        var h = new GameObject("Vespa Verdict Cross Stitch holder");
        h.SetActive(false);
        var go = UnityEngine.Object.Instantiate(src, h.transform);
        go.name = "Vespa Verdict Cross Stitch";
        // A face of 0 gives -1, the same as facing right.
        var fx = face < 0f ? 1f : -1f;
        var at = new Vector3(user.x + fx * Offset.x, user.y + Offset.y, z);
        go.transform.localPosition = at;
        go.transform.localRotation = Quaternion.Euler(0f, 0f, turn);
        // For face 1, fx is -1, so x scale is -0.6244; mirrored negates it again. upsideDown flips
        // y, and z reuses Scale.y.
        go.transform.localScale = new Vector3(mirrored ? -fx * Scale.x : fx * Scale.x, upsideDown ? -Scale.y : Scale.y, Scale.y);

        // The outline is read before the damager is switched off.
        Vector2[] area = Array.Empty<Vector2>();
        var dmg = go.transform.Find(Damager);
        if (dmg != null)
        {
            var poly = dmg.GetComponent<PolygonCollider2D>();
            if (poly != null && poly.pathCount > 0)
            {
                var p = poly.GetPath(0);
                area = new Vector2[p.Length];
                // Path points are relative to the collider's offset. They are transformed with the
                // placement already set, so Area is in world space.
                for (int i = 0; i < p.Length; i++) area[i] = dmg.TransformPoint(p[i] + poly.offset);
            }
        }
        int killed = 0;
        if (dmg != null) dmg.gameObject.SetActive(false);
        // DestroyImmediate removes these before the copy first activates; a deferred Destroy would
        // leave them for that first frame.
        foreach (var d in go.GetComponentsInChildren<DamageEnemies>(true)) { UnityEngine.Object.DestroyImmediate(d); killed++; }
        foreach (var c in go.GetComponentsInChildren<Collider2D>(true)) { UnityEngine.Object.DestroyImmediate(c); killed++; }

        // Matched by type name, so this does not take a reference on the game's audio assembly.
        int silenced = 0;
        // Only components on the root object are checked, not its children.
        if (silent)
            foreach (var m in go.GetComponents<MonoBehaviour>())
                if (m != null && m.GetType().Name == "PlayRandomAudioEvent") { m.enabled = false; silenced++; }

        go.transform.SetParent(null, true);
        UnityEngine.Object.Destroy(h);
        var copy = new CrossStitchCopy(go, area, at, face);
        if (!go.activeSelf) go.SetActive(true);
        return copy;
    }

    /// <summary>
    /// Once a frame while the copy lives: keeps the pose hidden, applies the stroke and haze settings,
    /// flattens the art, and freezes the copy with its renderers off once the clip has run out.
    /// </summary>
    public void Upkeep(Kit k, string why)
    {
        if (go == null) return;

        // Hidden again each frame in case the clip re-enables it.
        if (pose != null && pose.enabled) pose.enabled = false;
        if (StrokesHidden)
        {
            // Cached on first use, so art added later is not hidden. Nothing clears
            // forceRenderingOff when StrokesHidden turns false.
            if (strokes == null) strokes = go.GetComponentsInChildren<SpriteRenderer>(true)
                .Where(r => r.name.StartsWith("Hornet_art")).ToArray();
            foreach (var s in strokes) if (s != null) s.forceRenderingOff = true;
        }
        // The .999 threshold skips haze work at the default level of 1.
        if (HazeHidden || HazeLevel < .999f)
        {
            if (haze == null) { var h = go.transform.Find("haze2"); haze = h != null ? h.GetComponent<SpriteRenderer>() : null; }
            if (haze != null && HazeHidden) haze.forceRenderingOff = true;
            else if (haze != null) { var c = haze.color; if (Mathf.Abs(c.a - hazeSet) > 1e-5f) { c.a *= HazeLevel; haze.color = c; hazeSet = c.a; } }
        }
        Flatten();

        if (done || anim == null || !anim.isActiveAndEnabled) return;
        // Waits until at least one full play of the current state.
        if (anim.GetCurrentAnimatorStateInfo(0).normalizedTime < 1f) return;

        done = true;
        anim.enabled = false;
        // The object stays alive with its renderers off until Destroy is called, and Playing now
        // reads false.
        foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
    }

    /// <summary>
    /// While <see cref="FlatY"/> is set and the copy is younger than <see cref="FlatUntil"/>, turns the art to
    /// lie along its parent's horizontal and holds it at that height, on the frames that need it.
    /// </summary>
    void Flatten()
    {
        // Runs only while FlatY holds a value, which it binds to y.
        if (FlatY is not { } y || done || go == null || Age >= FlatUntil) return;

        if (art1 == null)
        {
            art1 = go.transform.Find("Hornet_art");
            art1Look = art1 != null ? art1.GetComponent<SpriteRenderer>() : null;
        }
        if (art1 == null || art1Look == null || art1Look.sprite == null) return;
        var clip = art1Look.sprite.name;

        // Only these frames of the clip are flattened.
        if (!clip.EndsWith("0004") && !clip.EndsWith("0005")) return;

        var p = art1.parent;
        // World right expressed in the parent's space. Its angle is the rotation that lies the art
        // flat along the world horizontal.
        var f = p.worldToLocalMatrix.MultiplyVector(Vector3.right);
        var dir = Mathf.Atan2(f.y, f.x) * Mathf.Rad2Deg;
        // Picks whichever of dir and dir+180 is nearer the current rotation, so the art is not
        // flipped. At 170° with dir 0, 180 is 10° away, so dir becomes 180.
        if (Mathf.Abs(Mathf.DeltaAngle(art1.localEulerAngles.z, dir + 180f)) < Mathf.Abs(Mathf.DeltaAngle(art1.localEulerAngles.z, dir)))
            dir += 180f;
        art1.localRotation = Quaternion.Euler(0f, 0f, dir);
        // Only world y is pinned; x and z are kept.
        art1.position = new Vector3(art1.position.x, y, art1.position.z);
    }

    /// <summary>
    /// True while the copy is in its hurting part of the clip and its area overlaps the box.
    /// </summary>
    public bool Hurts(Bounds box) => On && Overlaps(Area, box);

    /// <summary>True while the clip is in its hurting part.</summary>
    public bool On { get { var t = ClipTime; return t >= HurtOn && t < HurtOff; } }
    public void Destroy() { if (go != null) UnityEngine.Object.Destroy(go); }
    /// <summary>
    /// Scales the current volume, so calls compound: 0.5 twice gives 0.25.
    /// </summary>
    public void Quieter(float v) { if (go != null) foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) a.volume *= v; }

    // ——— Geometry ———

    static float Min(Vector2[] a, int ax) { float m = float.MaxValue; foreach (var v in a) m = Mathf.Min(m, v[ax]); return m; }
    /// <summary>
    /// Axis 0 is x and axis 1 is y; the bounding-box rejection in Overlaps uses these.
    /// </summary>
    static float Max(Vector2[] a, int ax) { float m = float.MinValue; foreach (var v in a) m = Mathf.Max(m, v[ax]); return m; }

    /// <summary>True if the polygon and the box overlap. Checks the polygon's vertices, then the box's corners
    ///    against the polygon, then edges against edges.</summary>
    internal static bool Overlaps(Vector2[] poly, Bounds box)
    {
        var n = poly.Length;
        // Fewer than three points, including an empty Area, never overlaps. A box with zero width
        // but some height is still tested.
        if (n < 3 || (box.size.x <= 0f && box.size.y <= 0f)) return false;
        var bx0 = box.min.x; var bx1 = box.max.x; var by0 = box.min.y; var by1 = box.max.y;
        if (Max(poly, 0) < bx0 || Min(poly, 0) > bx1 || Max(poly, 1) < by0 || Min(poly, 1) > by1) return false;
        // Inclusive bounds, so a vertex on the box edge counts.
        foreach (var v in poly) if (v.x >= bx0 && v.x <= bx1 && v.y >= by0 && v.y <= by1) return true;
        var bc = new[] { new Vector2(bx0, by0), new Vector2(bx1, by0), new Vector2(bx1, by1), new Vector2(bx0, by1) };
        // Catches a box lying wholly inside the polygon.
        foreach (var c in bc) if (Inside(poly, c)) return true;
        // Catches shapes that cross without either holding a vertex of the other, such as a thin
        // slash across the box.
        for (int i = 0; i < n; i++)
            for (int j = 0; j < 4; j++)
                if (Cross(poly[i], poly[(i + 1) % n], bc[j], bc[(j + 1) % 4])) return true;
        return false;
    }
    static bool Inside(Vector2[] poly, Vector2 q)
    {
        bool inside = false;
        // Even-odd ray cast toward +x, with j trailing i. The division is safe because the edge
        // must straddle q.y.
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            if (poly[i].y > q.y != poly[j].y > q.y
                && q.x < (poly[j].x - poly[i].x) * (q.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                inside = !inside;
        return inside;
    }
    /// <summary>
    /// The cross product's sign gives which side of a→b the point p lies on.
    /// </summary>
    static float Side(Vector2 a, Vector2 b, Vector2 p) => (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
    static bool Cross(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        var p = Side(c, d, a); var q = Side(c, d, b);
        var r = Side(a, b, c); var s = Side(a, b, d);
        // Strict signs, so edges that only touch or are collinear do not count; the vertex tests
        // above catch most of those.
        return ((p > 0 && q < 0) || (p < 0 && q > 0)) && ((r > 0 && s < 0) || (r < 0 && s > 0));
    }
}
