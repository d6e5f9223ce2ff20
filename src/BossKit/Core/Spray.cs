/*
 * Builds a Unity ParticleSystem from a JSON spec in Make, then on each LateUpdate emits particles
 * in proportion to elapsed time and to the distance the host moved since the last tick, spread
 * along that stride. Emit picks each spawn point from a shape: a point, ellipse, circle, line,
 * box, Bézier curve, or points sampled from the opaque part of the boss's current tk2d sprite
 * frame, which BodyPoints caches per frame. Gather, Swell, Pop and StreamFrom are outside cues
 * that stop emission and rewrite live particles, and Pull and Swelling apply them on every tick
 * before the emission step. A spray added without Make has no system, and every method then
 * returns early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace BossKit.Core;

/// <summary>
/// A burst of particles, written as data.
///
/// Unity's ParticleSystem already does the rendering — what it will not do is be written
/// as JSON. Everything a boss's code would have had to poke at every frame is a field
/// here: how many, which way, how fast, which way it falls, when it fades.
///
/// The timing stays in the boss file: *when* a spray fires is the boss's to say. The
/// particles are the sample; the boss says when it plays.
/// </summary>
internal sealed class Spray : MonoBehaviour
{
    /// <summary>
    /// Lives on a child object made in Make; until it is set, every method here returns without
    /// doing anything.
    /// </summary>
    private ParticleSystem? system;
    /// <summary>
    /// Values are read from this on every tick and emission rather than copied out, apart from
    /// those Make applies to the particle system once.
    /// </summary>
    private JObject spec = new();
    /// <summary>
    /// Make replaces this with a seeded generator when the spec has an integer "seed", so spawn
    /// points and picks repeat from run to run.
    /// </summary>
    private System.Random rng = new();
    /// <summary>
    /// Fractional particles carried between ticks: a rate of 30 at 60 frames a second adds 0.5 a
    /// tick, so one particle comes out every second tick.
    /// </summary>
    private float owed;
    private Vector3 last;              // Where the boss was on the last tick.
    private Vector3 home;              // Where it was on its first tick: gather waypoints are measured from here.
    /// <summary>
    /// Set on the first LateUpdate, which is when home, the spec's waypoints and the opening burst
    /// are fixed.
    /// </summary>
    private bool begun;
    /// <summary>
    /// With local simulation, the world positions and velocities worked out for Emit are turned
    /// into the child transform's space before emitting.
    /// </summary>
    private bool local;
    /// <summary>
    /// Scaled seconds summed over ticks; gather and swell start times are kept on this clock, not
    /// on Time.time.
    /// </summary>
    private float age;
    private float forward = 1f;        // -1 for an enemy that walks the other way.
    /// <summary>
    /// Keyed by sprite frame: solid holds the sampled points, and normals, filled only for "edge"
    /// specs, holds one outward direction per point at the same index.
    /// </summary>
    private readonly Dictionary<tk2dSpriteDefinition, Vector3[]> solid = new();
    private readonly Dictionary<tk2dSpriteDefinition, Vector3[]> normals = new();
    /// <summary>
    /// The normals matching the array BodyPoints last returned; Emit uses them only when the two
    /// lengths match.
    /// </summary>
    private Vector3[] lastNormals = Array.Empty<Vector3>();
    private Renderer? body;
    private tk2dBaseSprite? bodySprite;
    /// <summary>
    /// Per-second rate at which LateUpdate decays every particle's velocity exponentially; zero
    /// turns it off.
    /// </summary>
    private float decayRate;
    private ParticleSystem.Particle[]? decayBuf;
    /// <summary>
    /// Where the tight body column was centred on the last emission; cleared on enable and on a
    /// teleport so a new stroke does not bridge the gap.
    /// </summary>
    private Vector3? lastTight;
    /// <summary>
    /// Extra outward velocity for the particle being placed, set only by the edge branch of the
    /// body shape and zeroed for each particle.
    /// </summary>
    private Vector3 edgePush;
    /// <summary>
    /// The curve's control points, already mirrored by forward; rebuilt from the spec whenever it
    /// is null.
    /// </summary>
    private Vector3[]? route;
    /// <summary>
    /// Time.time of the first curve emission, or -1 before it; Grown measures the drawing out from
    /// here.
    /// </summary>
    private float born = -1f;

    /// <summary>
    /// Look is the side in pixels of the readback texture; PoolSize is how many candidate points
    /// are gathered when "evenly" is on; PointsPerDrawing is the count kept otherwise or after
    /// thinning; Bands is how many height bands Even uses.
    /// </summary>
    private const int Look = 128;
    private const int PointsPerDrawing = 96;
    private const int PoolSize = 900;
    private const int Bands = 12;

    /// <summary>
    /// Shared by every spray. A name that found nothing is stored as null, and the non-null check
    /// in FindMaterial makes it search again next time.
    /// </summary>
    private static readonly Dictionary<string, Material?> materials = new();

    /// <summary>Whether the spray keeps emitting as the boss moves; switching it back on starts a fresh stroke.</summary>
    public bool Emitting { get => emitting; set { if (value && !emitting) fresh = true; emitting = value; } }
    /// <summary>
    /// emitting gates the per-tick emission; fresh makes the next emitting tick restart its stroke
    /// at the current position instead of drawing from where the boss was when emission stopped.
    /// </summary>
    private bool emitting = true;
    private bool fresh = true;

    /// <summary>
    /// Colour is every new particle's start colour; Strength scales both "rate" and "perUnit".
    /// </summary>
    public Color Colour = Color.white;
    public float Strength = 1f;

    /// <summary>
    /// gatherAt below zero means no gather is scheduled; otherwise it is the age at which pulling
    /// begins, and the rest are its length, hold time and waypoint radius.
    /// </summary>
    private float gatherAt = -1f, gatherFor = 0.4f, gatherHold = 0.5f, knotRadius = 0.35f;
    /// <summary>
    /// Waypoints in world space; release, when set, holds one hold time per waypoint at the same
    /// index.
    /// </summary>
    private Vector3[]? knots;
    private float[]? release;
    /// <summary>
    /// swellAt below zero means no swell; swellDone is the elapsed fraction whose growth has
    /// already been applied, so each tick applies only the difference.
    /// </summary>
    private float swellAt = -1f, swellFor, swellGrow = 1f, swellDone;
    /// <summary>
    /// Scratch buffer shared by Pull, Swelling, Pop and Centre; it is at least 256 long and grows
    /// when the live count passes it.
    /// </summary>
    ParticleSystem.Particle[]? held;

    /// <summary>Where missing materials and unreadable drawings are reported.</summary>
    public static Action<string> Log = _ => { };

    /// <summary>
    /// Uniform in [0, 1) from this spray's own generator.
    /// </summary>
    private float V() => (float)rng.NextDouble();

    /// <summary>
    /// Uniform between a and b, in either order.
    /// </summary>
    private float R(float a, float b) => a + (b - a) * V();

    /// <summary>
    /// Re-enabling starts a new stroke, so the path the boss took while the component was off is
    /// not filled in.
    /// </summary>
    private void OnEnable()
    {
        fresh = true;
        lastTight = null;
    }

    /// <summary>A loaded material by name, an additive one if there is one; remembered after the first look.</summary>
    public static Material? FindMaterial(string name)
    {
        // Only a non-null cached material returns here; a remembered miss falls through to a new
        // search.
        if (materials.TryGetValue(name, out var cached) && cached != null) return cached;
        Material? found = null;
        // The first material with the exact name is kept, but one whose shader name contains
        // "Additive" replaces it and ends the search.
        foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (m == null || m.name != name) continue;
            found ??= m;
            if (m.shader != null && m.shader.name.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                found = m;
                break;
            }
        }
        // On a miss, up to 30 distinct loaded names starting with "Particle" are listed in the log
        // to help pick a valid one.
        if (found == null)
        {
            var seen = new List<string>();
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.name.StartsWith("Particle") && !seen.Contains(m.name) && seen.Count < 30) seen.Add(m.name);
            Log("spray: no loaded material " + name + "; loaded particle materials: " + string.Join(", ", seen));
        }
        materials[name] = found;
        return found;
    }

    /// <summary>Attach a spray to <paramref name="go"/>, with its particle system set up from the spec.</summary>
    public static Spray? Make(GameObject go, JObject s, float forwardSign, int layer, int order, Renderer? drawing)
    {
        // Without a material nothing is attached: the method returns null before adding the
        // component.
        var material = FindMaterial((string?)s["material"] ?? "Particle_WhiteOrb");
        if (material == null) return null;
        var spray = go.AddComponent<Spray>();
        spray.spec = s;
        spray.forward = forwardSign;
        spray.body = drawing;
        spray.bodySprite = drawing != null ? drawing.GetComponent<tk2dBaseSprite>() : null;
        // The particle system sits on a child parented without keeping world position, so it
        // starts at the parent's origin.
        var child = new GameObject(go.name + " particles");
        child.transform.SetParent(go.transform, false);
        var ps = child.AddComponent<ParticleSystem>();
        // Stopped and cleared first so nothing plays while the modules are set up; Play is called
        // only at the end.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // The same integer seeds both this spray's picks and the particle system's own randomness.
        if (s["seed"] is { Type: JTokenType.Integer } seed)
        {
            var value = (int)seed;
            spray.rng = new System.Random(value);
            ps.useAutoRandomSeed = false;
            ps.randomSeed = (uint)value;
        }

        var main = ps.main;
        main.playOnAwake = false;
        main.loop = true;
        spray.local = s["local"]?.ToObject<bool?>() ?? false;
        // Local space makes live particles follow the boss as it moves; world space leaves them
        // where they were emitted.
        main.simulationSpace = spray.local ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
        main.scalingMode = ParticleSystemScalingMode.Shape;
        main.maxParticles = 2000;
        main.gravityModifier = s["gravity"]?.ToObject<float?>() ?? 0f;

        var emission = ps.emission;
        // Emission and shape modules are off, so every particle comes from an explicit Emit call
        // in this class.
        emission.enabled = false;
        var shape = ps.shape;
        shape.enabled = false;

        // Fading is on unless "fade" is false: alpha rises from 0 to full by a tenth of the life,
        // is 0.7 at 60 percent, and reaches 0 at the end; the key colours are white, so each
        // particle's start colour shows unchanged.
        if (s["fade"]?.ToObject<bool?>() ?? true)
        {
            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
        }

        // Any missing field in "collide" takes the default in its own line; quality 0 or below is
        // High, 1 is Medium, and anything above is Low.
        if (s["collide"] is JObject collide)
        {
            var col = ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision2D;
            col.bounce = collide["bounce"]?.ToObject<float?>() ?? 0.6f;
            col.dampen = collide["dampen"]?.ToObject<float?>() ?? 0.05f;
            col.lifetimeLoss = collide["energyLoss"]?.ToObject<float?>() ?? 0f;
            col.minKillSpeed = collide["minKillSpeed"]?.ToObject<float?>() ?? 0f;
            col.radiusScale = collide["radiusScale"]?.ToObject<float?>() ?? 1f;
            col.collidesWith = collide["layers"]?.ToObject<int?>() ?? 256;
            var quality = collide["quality"]?.ToObject<int?>() ?? 0;
            col.quality = quality <= 0 ? ParticleSystemCollisionQuality.High
                : quality == 1 ? ParticleSystemCollisionQuality.Medium
                : ParticleSystemCollisionQuality.Low;
        }

        // "rotation" is a degrees-per-second range; two constants give each particle its own
        // constant spin within it.
        if (s["rotation"] is JArray spin && spin.Count >= 2)
        {
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve((float)spin[0] * Mathf.Deg2Rad, (float)spin[1] * Mathf.Deg2Rad);
        }

        // "limit" is [speed cap, dampen], with dampen 0.3 when only the cap is given.
        if (s["limit"] is JArray cap && cap.Count >= 1)
        {
            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.limit = (float)cap[0];
            lim.dampen = cap.Count > 1 ? (float)cap[1] : 0.3f;
        }

        // "force" must be [[xmin, xmax], [ymin, ymax]]; the push is in world space, so it is not
        // turned or mirrored with the boss.
        if (s["force"] is JArray force && force.Count >= 2
            && force[0] is JArray fx && fx.Count >= 2
            && force[1] is JArray fy && fy.Count >= 2)
        {
            var push = ps.forceOverLifetime;
            push.enabled = true;
            push.space = ParticleSystemSimulationSpace.World;
            push.x = new ParticleSystem.MinMaxCurve((float)fx[0], (float)fx[1]);
            push.y = new ParticleSystem.MinMaxCurve((float)fy[0], (float)fy[1]);
            push.z = new ParticleSystem.MinMaxCurve(0f, 0f);
        }

        // "sizeCurve" beats "grow", which beats "shrink". Key times are clamped to 0–1 and sizes
        // to zero or more, and LinearKey makes straight segments, so [[0,0],[0.5,1],[1,0]] rises
        // evenly to full size at half life and falls evenly to nothing.
        if (s["sizeCurve"] is JArray sizes && sizes.Count >= 2)
        {
            var curve = new AnimationCurve();
            foreach (var key in sizes)
                if (key is JArray kv && kv.Count >= 2)
                    curve.AddKey(new Keyframe(Mathf.Clamp01((float)kv[0]), Mathf.Max(0f, (float)kv[1])));
            for (var i = 0; i < curve.length; i++) LinearKey(curve, i);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, curve);
        }
        else if (s["grow"]?.ToObject<float?>() is float grow)
        {
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, Mathf.Clamp01(grow)), new Keyframe(0.33f, 1f), new Keyframe(1f, 1f)));
        }
        else if (s["shrink"]?.ToObject<bool?>() ?? true)
        {
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0f));
        }

        // "brake" reuses the velocity-limit module, so it overrides any "limit" set above: speed
        // is pulled towards 0.3 by the clamped brake fraction.
        var brake = s["brake"]?.ToObject<float?>() ?? 0f;
        if (brake > 0f)
        {
            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.dampen = Mathf.Clamp01(brake);
            lim.limit = 0.3f;
        }
        else if (s["drag"]?.ToObject<float?>() is float drag && drag > 0f)
        {
            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.limit = 10000f;
            lim.dampen = 0f;
            lim.drag = drag;
            lim.multiplyDragByParticleSize = false;
            lim.multiplyDragByParticleVelocity = false;
        }

        // Negative values become zero, which turns the decay in LateUpdate off.
        spray.decayRate = Mathf.Max(0f, s["decay"]?.ToObject<float?>() ?? 0f);

        // A sheet much taller than it is wide is read as a strip of square frames.
        var tex = material.mainTexture;
        // Explicit "tiles" come first. A 64×320 sheet has 320 ≥ 224, so it becomes 1×5 frames; a
        // 64×128 sheet stays a single image.
        var tiles = s["tiles"] is JArray tileSpec && tileSpec.Count >= 2
            ? new[] { (int)tileSpec[0], (int)tileSpec[1] }
            : tex != null && tex.height >= tex.width * 3.5f
                ? new[] { 1, Mathf.RoundToInt((float)tex.height / tex.width) }
                : new[] { 1, 1 };
        // Two constants give each particle one frame chosen at random across the sheet.
        if (tiles[0] * tiles[1] > 1)
        {
            var sheet = ps.textureSheetAnimation;
            sheet.enabled = true;
            sheet.mode = ParticleSystemAnimationMode.Grid;
            sheet.numTilesX = tiles[0];
            sheet.numTilesY = tiles[1];
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f, 0.999f);
            sheet.cycleCount = 1;
        }
        var turn = s["turn"]?.ToObject<bool?>();
        // "turn" defaults to on when the sheet has more than one tile, giving each particle a
        // random starting angle over a full turn.
        if (turn ?? tiles[0] * tiles[1] > 1)
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);

        var pr = child.GetComponent<ParticleSystemRenderer>();
        var stretch = s["stretch"]?.ToObject<float?>() ?? 0f;
        // A positive "stretch" draws each particle drawn out along its velocity by that factor.
        if (stretch > 0f)
        {
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = stretch;
            pr.lengthScale = 1f;
        }
        pr.sharedMaterial = material;
        pr.sortingLayerID = layer;
        pr.sortingOrder = order;
        // Playing with emission off makes nothing appear by itself; it only lets particles from
        // Emit run.
        ps.Play();
        spray.system = ps;
        return spray;
    }

    /// <summary>A [min, max] pair, or one number for both, or the fallback.</summary>
    private static Vector2 Range(JToken? t, Vector2 fallback)
    {
        // [2, 5] gives (2, 5); a bare 3 gives (3, 3); a string or a missing key gives the
        // fallback.
        if (t is JArray a && a.Count >= 2) return new Vector2((float)a[0], (float)a[1]);
        if (t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)) return Vector2.one * (float)t;
        return fallback;
    }

    private void LateUpdate()
    {
        if (system == null) return;
        // Multiplies each velocity by exp(-rate × dt): rate 2 at 60 frames a second is about 0.967
        // a tick, halving the speed in about 0.35 seconds.
        if (decayRate > 0f && system.particleCount > 0)
        {
            var live = system.particleCount;
            // Grown to the next power of two so a slowly rising count does not allocate every
            // tick.
            if (decayBuf == null || decayBuf.Length < live) decayBuf = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(live)];
            live = system.GetParticles(decayBuf);
            var slow = Mathf.Exp(-decayRate * (system.main.useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime));
            for (var i = 0; i < live; i++) decayBuf[i].velocity *= slow;
            system.SetParticles(decayBuf, live);
        }

        var pos = transform.position;
        // First tick only: spec waypoints are offsets from this starting point, with x mirrored by
        // forward, and any "release" entry missing for a waypoint falls back to the hold time. The
        // opening "burst" fires after they are set.
        if (!begun)
        {
            begun = true;
            last = pos;
            home = pos;
            if (spec["gather"] is JObject g && g["knots"] is JArray ks)
            {
                var list = new List<Vector3>();
                foreach (var k in ks)
                    if (k is JArray p && p.Count >= 2)
                        list.Add(home + new Vector3((float)p[0] * forward, (float)p[1], 0f));
                knots = list.ToArray();
                gatherAt = g["t"]?.ToObject<float?>() ?? 1f;
                gatherFor = g["seconds"]?.ToObject<float?>() ?? 0.4f;
                gatherHold = g["hold"]?.ToObject<float?>() ?? 0.5f;
                knotRadius = g["radius"]?.ToObject<float?>() ?? 0.35f;
                if (g["release"] is JArray rel)
                {
                    release = new float[knots.Length];
                    for (var i = 0; i < release.Length; i++) release[i] = i < rel.Count ? (float)rel[i] : gatherHold;
                }
            }
            Emit(spec["burst"]?.ToObject<int?>() ?? 0);
        }

        age += Time.deltaTime;
        // Pull and Swelling run before the emission check, so they keep shaping particles after
        // emission has stopped.
        Pull();
        Swelling();
        // Checked every tick, so once a spec gather's start time passes, turning Emitting back on
        // is undone on the next tick.
        if (knots != null && gatherAt >= 0f && age >= gatherAt) emitting = false;
        if (!emitting)
        {
            // While idle the last position follows the boss, so nothing is owed for movement made
            // while off.
            last = pos;
            return;
        }
        if (fresh)
        {
            last = pos;
            fresh = false;
        }
        var moved = Vector3.Distance(pos, last);
        // A move faster than this is a teleport, not a stroke: nothing is drawn along it.
        var jump = spec["jump"]?.ToObject<float?>() ?? 150f;
        // With the default 150 at 60 frames a second, a move over 2.5 units in one tick is
        // dropped; a "jump" of zero or less turns the test off.
        if (jump > 0f && moved > jump * Mathf.Max(Time.deltaTime, Time.fixedDeltaTime))
        {
            last = pos;
            lastTight = null;
            moved = 0f;
        }
        // Time-based and distance-based counts add into the same fractional balance.
        owed += (spec["rate"]?.ToObject<float?>() ?? 0f) * Strength * Time.deltaTime
              + (spec["perUnit"]?.ToObject<float?>() ?? 0f) * Strength * moved;
        // At most 200 leave in a tick; with 350 owed, 200 go now and 150 stay for the next tick.
        var n = Mathf.Min(200, (int)owed);
        owed -= n;
        // Passing the previous position spreads this tick's particles along the stride rather than
        // stacking them at the boss.
        if (n > 0) Emit(n, last);
        last = pos;
    }

    /// <summary>
    /// Draw this system's particles to the given waypoints over <paramref name="seconds"/>,
    /// hold them there, then let them go — each waypoint on its own time when
    /// <paramref name="each"/> is given.
    /// </summary>
    public void Gather(IList<Vector3> points, float seconds, float hold,
                       IList<float>? each = null, float radius = 0.35f)
    {
        // Unlike spec waypoints, these points are used as given, in world space, with no offset
        // from home and no mirroring.
        knotRadius = Mathf.Max(0f, radius);
        knots = points.ToArray();
        release = null;
        if (each != null)
        {
            release = new float[knots.Length];
            // An entry missing from "each" uses the shared hold time.
            for (var i = 0; i < release.Length; i++) release[i] = i < each.Count ? each[i] : hold;
        }
        // Starts the pull now on the spray's own clock; the 0.05-second floor keeps the division
        // in Pull away from zero.
        gatherAt = age; gatherFor = Mathf.Max(0.05f, seconds); gatherHold = Mathf.Max(0f, hold);
        emitting = false;
    }

    /// <summary>Send particles from where other sprays' particles are now to <paramref name="target"/>.</summary>
    public void StreamFrom(IList<Spray> from, Vector3 target, int count, Vector2 arrive)
    {
        // Does nothing without a system, with no particles asked for, or, further down, when no
        // source spray has live particles.
        if (system == null || count <= 0) return;
        var points = new List<Vector3>();
        foreach (var s in from)
        {
            // Snapshots the source particles' current positions, turning local-space ones into
            // world space through their system's transform.
            if (s == null || s.system == null) continue;
            var n = s.system.particleCount;
            if (n == 0) continue;
            var buf = new ParticleSystem.Particle[n];
            n = s.system.GetParticles(buf, n);
            var viaParent = s.local;
            for (var i = 0; i < n; i++)
                points.Add(viaParent ? s.system.transform.TransformPoint(buf[i].position) : buf[i].position);
        }
        if (points.Count == 0) return;
        var grain = Range(spec["grain"], new Vector2(0.15f, 0.35f));
        var emit = default(ParticleSystem.EmitParams);
        for (var i = 0; i < count; i++)
        {
            // Each new particle starts at a randomly chosen snapshot point, at this object's
            // depth.
            var from0 = points[rng.Next(0, points.Count)];
            // Each one reaches the target just as its life runs out.
            var life = Mathf.Max(0.05f, R(arrive.x, arrive.y));
            var d = new Vector3(target.x - from0.x, target.y - from0.y, 0f);
            emit.position = new Vector3(from0.x, from0.y, transform.position.z);
            // Constant velocity of distance over life: from (0,0) to (3,4) with life 0.5 that is
            // (6,8). The modules Make set on this system, such as gravity, drag or force, act on
            // these particles as well.
            emit.velocity = d / life;
            if (local) 
            {
                var t = system.transform;
                emit.position = t.InverseTransformPoint(emit.position);
                emit.velocity = t.InverseTransformDirection(emit.velocity);
            }
            emit.startSize = R(grain.x, grain.y);
            emit.startLifetime = life;
            emit.startColor = Colour;
            system.Emit(emit, 1);
        }
        // Existing particles are left alive; only the trail emission stops.
        emitting = false;
    }

    /// <summary>How far a swell grows the particles, from the spec.</summary>
    public float Grow => spec["swell"]?.ToObject<float?>() ?? 1.5f;

    /// <summary>
    /// Sets each tangent to the slope of the neighbouring segment, so keys (0,0) and (0.5,1) give
    /// the first key an out-tangent of 2; the 1e-5 floor keeps keys at equal times from dividing by
    /// zero.
    /// </summary>
    private static void LinearKey(AnimationCurve c, int i)
    {
        var k = c[i];
        if (i > 0) { var p = c[i - 1]; k.inTangent = (k.value - p.value) / Mathf.Max(1e-5f, k.time - p.time); }
        if (i < c.length - 1) { var n = c[i + 1]; k.outTangent = (n.value - k.value) / Mathf.Max(1e-5f, n.time - k.time); }
        c.MoveKey(i, k);
    }

    /// <summary>
    /// Hold every particle where it is and grow it over <paramref name="seconds"/> — the
    /// contained charge before a burst.
    /// </summary>
    public void Swell(float seconds, float grow)
    {
        // Starts on the spray's clock; the growth floor of 0.1 stops a zero or negative factor
        // from collapsing the particles.
        swellAt = age; swellFor = Mathf.Max(0.05f, seconds);
        swellGrow = Mathf.Max(0.1f, grow);
        // Resetting the applied fraction lets a second swell ramp from the sizes the first one
        // left.
        swellDone = 0f;
        emitting = false;                      // No new particles while it swells.
    }

    /// <summary>Let go now: the swell ends and every particle dies at once.</summary>
    public void Pop()
    {
        // Clearing swellAt first stops Swelling from refreshing lifetimes again on the next tick.
        swellAt = -1f;
        if (system == null) return;
        var n = system.particleCount;
        if (n == 0) return;
        if (held == null || held.Length < n) held = new ParticleSystem.Particle[Mathf.Max(n, 256)];
        n = system.GetParticles(held, n);
        // Capping the remaining life at 0.02 seconds makes every particle die within about a
        // frame; ones already closer to dying keep their shorter time.
        for (var i = 0; i < n; i++) held[i].remainingLifetime = Mathf.Min(held[i].remainingLifetime, 0.02f);
        system.SetParticles(held, n);
        emitting = false;
    }

    /// <summary>Where the particles are now, averaged, in world space.</summary>
    public Vector3? Centre(out int count)
    {
        // count is zero and the result null when there is no system or no live particle.
        count = 0;
        if (system == null) return null;
        var n = system.particleCount;
        if (n == 0) return null;
        if (held == null || held.Length < n) held = new ParticleSystem.Particle[Mathf.Max(n, 256)];
        n = system.GetParticles(held, n);
        var sum = Vector3.zero;
        // Local-space positions are turned into world space before summing, so the average is
        // always in world space.
        for (var i = 0; i < n; i++) sum += local ? system.transform.TransformPoint(held[i].position) : held[i].position;
        count = n;
        return n > 0 ? sum / n : null;
    }

    private void Swelling()
    {
        if (system == null || swellAt < 0f) return;
        var t1 = age - swellAt;
        // Fraction of the swell elapsed, held at 1 once its time is over.
        var frac = Mathf.Clamp01(t1 / swellFor);
        // The size climbs with the square of the elapsed fraction; each tick applies only
        // the step since the last one.
        var ramp = (1f + (swellGrow - 1f) * frac * frac) / (1f + (swellGrow - 1f) * swellDone * swellDone);
        // Example with growth 2 over 1 second: at fraction 0.5 the size factor is 1.25, at 0.6 it
        // is 1.36, so that tick multiplies sizes by 1.36 / 1.25, about 1.088; past the end the
        // ratio stays 1.
        swellDone = frac;
        var n = system.particleCount;
        if (n == 0) return;
        if (held == null || held.Length < n) held = new ParticleSystem.Particle[Mathf.Max(n, 256)];
        n = system.GetParticles(held, n);
        // Velocities shrink by exp(-14 × dt), about 0.79 a tick at 60 frames a second, so
        // particles settle in place.
        var damp = Mathf.Exp(-Time.deltaTime * 14f);
        // Every particle alive is held: kept for the rest of the swell rather than
        // exiting while still small.
        var keep = Mathf.Max(0.05f, swellFor - t1 + 0.1f);
        for (var i = 0; i < n; i++)
        {
            held[i].velocity *= damp;
            held[i].startSize *= ramp;
            var c = held[i].startColor;
            // Alpha is lerped towards fully opaque by the elapsed fraction and never lowered.
            held[i].startColor = new Color32(c.r, c.g, c.b, (byte)Mathf.Max(c.a, Mathf.RoundToInt(Mathf.Lerp(c.a, 255f, frac))));
            // Refresh both lifetimes, so the spent fraction — and every curve keyed to
            // it — stays where it is while the particle is held.
            held[i].startLifetime = keep / 0.85f;
            // Remaining over start is pinned at 0.85, so fade and size curves read their value at
            // 15 percent of life for as long as the particle is held.
            held[i].remainingLifetime = keep;
        }
        system.SetParticles(held, n);
    }

    private void Pull()
    {
        // Waits for an active gather with waypoints and for its start time.
        if (system == null || knots == null || knots.Length == 0 || gatherAt < 0f || age < gatherAt) return;
        var t = Mathf.Clamp01((age - gatherAt) / gatherFor);
        var n = system.particleCount;
        if (n == 0) return;
        if (held == null || held.Length < n) held = new ParticleSystem.Particle[Mathf.Max(n, 256)];
        n = system.GetParticles(held, n);
        // Each particle is drawn to the waypoint nearest it, and the pull builds over the
        // gather time, from gentle to strong.
        var strength = 1f - Mathf.Exp(-Time.deltaTime * Mathf.Lerp(1.5f, 18f, t * t));
        var t1 = age - gatherAt;
        for (var i = 0; i < n; i++)
        {
            var pos = local ? system.transform.TransformPoint(held[i].position) : held[i].position;
            var k = 0; var best = float.MaxValue;
            // Nearest waypoint by squared distance in x and y; on a tie the earlier one wins.
            for (var j = 0; j < knots.Length; j++)
            {
                var dx = knots[j].x - pos.x; var dy = knots[j].y - pos.y; var d = dx * dx + dy * dy;
                if (d < best) { best = d; k = j; }
            }
            var off = new Vector2(pos.x - knots[k].x, pos.y - knots[k].y);
            var mag = off.magnitude;
            // Pull in until it is as close as the waypoint is wide, then let the particle
            // keep its own place within that: the waypoint as a region rather than one
            // point.
            if (mag > knotRadius)
            {
                var goal = (Vector2)knots[k] + off / mag * knotRadius;
                // The goal is the point on the waypoint's circle in line with the particle; a
                // particle already inside the circle is not moved.
                var moved = Vector3.Lerp(pos, new Vector3(goal.x, goal.y, pos.z), strength);
                held[i].position = local ? system.transform.InverseTransformPoint(moved) : moved;
            }
            // Velocity is cut by 15 percent a tick, so particles stop drifting away from their
            // waypoint.
            held[i].velocity *= 0.85f;
            // Each waypoint lets go on its own time once the gather is done.
            var end = gatherFor + (release != null ? release[k] : gatherHold) - t1;
            if (end <= 0f)
                held[i].remainingLifetime = Mathf.Min(held[i].remainingLifetime, 0.02f);
            else if (held[i].remainingLifetime < end || held[i].remainingLifetime < held[i].startLifetime * 0.8f)
            {
                // Kept alive until its release, with the spent fraction held still.
                held[i].startLifetime = end / 0.85f;
                held[i].remainingLifetime = end;
            }
        }
        system.SetParticles(held, n);
    }

    /// <summary>
    /// Emit a burst now; with <paramref name="from"/>, spread along the way from there to
    /// where the boss is.
    /// </summary>
    public void Emit(int count, Vector3? from = null)
    {
        // Nothing is emitted without a system or for a count of zero or less.
        if (system == null || count <= 0) return;
        var s = Range(spec["speed"], new Vector2(2f, 5f));
        var life = Range(spec["life"], new Vector2(0.4f, 0.8f));
        var grain = Range(spec["grain"], new Vector2(0.15f, 0.35f));
        // "angle" is where it is thrown, in degrees, CCW from +x; "spread" the cone either
        // side — the fan, the ring, the jet are all this one line with different numbers.
        var angle = spec["angle"]?.ToObject<float?>() ?? 90f;
        var spread = spec["spread"]?.ToObject<float?>() ?? 20f;
        // Every range above — speed, life, size — is drawn once per particle below, so
        // one burst is many sizes and many lifetimes, never a single shared value.
        var drift = spec["drift"] is JArray dr && dr.Count >= 2 ? new Vector2((float)dr[0] * forward, (float)dr[1]) : Vector2.zero;
        var shape = (string?)spec["shape"] ?? "point";
        // The sprite is sampled only for the body shape.
        var bodyPts = shape == "body" ? BodyPoints() : Array.Empty<Vector3>();
        // The velocity of the boss's rigidbody, if it has one, scaled and carried by
        // every particle.
        var inherit = spec["inherit"]?.ToObject<float?>() ?? 0f;
        var motion = Vector3.zero;
        if (inherit != 0f && body != null)
        {
            // The rigidbody is looked up from the drawing's renderer upwards; with no drawing or
            // no rigidbody the particles inherit nothing.
            var rb = body.GetComponentInParent<Rigidbody2D>();
            if (rb != null) motion = (Vector3)(rb.linearVelocity * inherit);
        }
        // "side": "front" keeps a body spray to the end of the drawing the enemy faces.
        var front = (string?)spec["side"] == "front";
        var tight = spec["tight"]?.ToObject<float?>() ?? -1f;
        // A "tight" of zero or more turns the body shape into a column round the middle of the
        // filtered drawing points, moved by "nudge", with x mirrored.
        Vector3? mouth = shape == "body" && tight >= 0f ? BodyMiddle(bodyPts, front) : null;
        if (mouth != null && spec["nudge"] is JArray nd && nd.Count >= 2)
            mouth = mouth.Value + new Vector3((float)nd[0] * forward, (float)nd[1], 0f);
        // Along a stroke, the tight body spray runs from where the mouth was last time to
        // where it is now.
        var mouthTrail = mouth != null && from != null && lastTight != null ? lastTight : mouth;
        lastTight = mouth;
        var emit = default(ParticleSystem.EmitParams);
        var pos = transform.position;
        var turned = spec["turned"]?.ToObject<bool?>() ?? false;
        // With "turned", offsets and throw directions follow the object's rotation about z.
        var rot = turned ? Quaternion.Euler(0f, 0f, transform.eulerAngles.z) : Quaternion.identity;
        for (var i = 0; i < count; i++)
        {
            // Spread evenly over the stride, not started together: a burst that
            // covers more ground per tick reads as a beam, not a cloud of shots.
            var mid = from != null ? Vector3.Lerp(from.Value, pos, (i + V()) / count) : pos;
            var turnBase = mid;
            Vector3? castDir = null;
            edgePush = Vector3.zero;

            switch (shape)
            {
                // Default radii (1, 0.3); filled by default, where the square root spreads points
                // evenly over the area instead of crowding the centre.
                case "ellipse":
                {
                    var radii = spec["radii"] is JArray nr && nr.Count >= 2
                        ? new Vector2((float)nr[0], (float)nr[1])
                        : new Vector2(1f, 0.3f);
                    var th = V() * Mathf.PI * 2f;
                    var fill = (spec["fill"]?.ToObject<bool?>() ?? true) ? Mathf.Sqrt(V()) : 1f;
                    mid += new Vector3(Mathf.Cos(th) * radii.x * forward, Mathf.Sin(th) * radii.y, 0f) * fill;

                    break;
                }
                // A ring by default; "arc" limits it to a range of degrees, and "fill" spreads
                // points over the disc.
                case "circle":
                {
                    var th = V() * Mathf.PI * 2f;
                    if (spec["arc"] is JArray arc && arc.Count >= 2)
                        th = Mathf.Lerp((float)arc[0], (float)arc[1], V()) * Mathf.Deg2Rad;
                    var rr = (spec["radius"]?.ToObject<float?>() ?? 1f)
                           * ((spec["fill"]?.ToObject<bool?>() ?? false) ? Mathf.Sqrt(V()) : 1f);
                    mid += new Vector3(Mathf.Cos(th) * forward, Mathf.Sin(th), 0f) * rr;

                    break;
                }
                // The line runs across the throw direction, at angle + 90 degrees, centred on the
                // stride point and "length" long.
                case "line":
                {
                    var length = spec["length"]?.ToObject<float?>() ?? 4f;
                    var lineAngle = (angle + 90f) * Mathf.Deg2Rad;
                    mid += new Vector3(Mathf.Cos(lineAngle) * forward, Mathf.Sin(lineAngle), 0f) * R(-length / 2f, length / 2f);

                    break;
                }
                // "size" is the full width and height; the offset is uniform within half of each.
                case "box":
                {
                    var extent = Range(spec["size"], new Vector2(2f, 2f));
                    var half = extent * 0.5f;
                    mid += new Vector3(R(-half.x, half.x), R(-half.y, half.y), 0f);

                    break;
                }
                // The curve is placed from the object itself, not from the stride point, at a
                // random spot along the part drawn so far; with "flow" on by default, particles
                // leave along the curve's direction there.
                case "curve":
                {
                    var lt = V() * Grown();
                    mid = transform.position + Curve(lt);
                    if (spec["flow"]?.ToObject<bool?>() ?? true) castDir = CurveTangent(lt);

                    break;
                }
                case "body":
                {
                    // Column points are spread along the centre's move, from mouthTrail to mouth,
                    // and uniformly over a disc of radius "tight".
                    if (mouth != null)
                    {
                        // A round column of the given radius, laid along the mouth's move.
                        var th = V() * Mathf.PI * 2f;
                        var rad = Mathf.Sqrt(V()) * tight;
                        mid = Vector3.Lerp(mouthTrail!.Value, mouth.Value, (i + V()) / count)
                            + new Vector3(Mathf.Cos(th), Mathf.Sin(th), 0f) * rad;
                        break;
                    }
                    if (bodyPts.Length == 0 || body == null) break;
                    var k = rng.Next(0, bodyPts.Length);
                    var bpt = bodyPts[k];
                    // Edge points are used when this frame has a normal for every point: the point
                    // is moved "inset" inwards and thrown out by a speed drawn from "outward".
                    if (lastNormals.Length == bodyPts.Length)
                    {
                        // Edge points: each is pushed out the way its edge faces.
                        var scale = bodySprite != null ? bodySprite.scale : Vector3.one;
                        var n = body.transform.TransformDirection(Vector3.Scale(lastNormals[k], scale));
                        n.z = 0f;
                        if (n.sqrMagnitude > 1e-9f) n = n.normalized; else n = Vector3.up;
                        var inset = spec["inset"]?.ToObject<float?>() ?? 0f;
                        mid = body.transform.TransformPoint(Vector3.Scale(bpt, scale)) - n * inset;
                        var outward = Range(spec["outward"], Vector2.zero);
                        edgePush = n * R(outward.x, outward.y);
                        break;
                    }
                    var bp = bodySprite != null ? bodySprite.scale : Vector3.one;
                    // "outer" drops points whose distance from the drawing's middle is under that
                    // fraction of its half-width, so 0.5 keeps only the outer halves of each side;
                    // "front" also drops the half facing away.
                    if (spec["outer"] != null || front)
                    {
                        float fx0 = float.MaxValue, fx1 = float.MinValue;
                        foreach (var q in bodyPts) { fx0 = Mathf.Min(fx0, q.x); fx1 = Mathf.Max(fx1, q.x); }
                        var centre = (fx0 + fx1) * 0.5f;
                        var halfWidth = (fx1 - fx0) * 0.5f;
                        var edge = halfWidth * (spec["outer"]?.ToObject<float?>() ?? 0f);
                        var near = body.transform.TransformPoint(Vector3.Scale(new Vector3(centre, 0f, 0f), bp)).x;
                        var far = body.transform.TransformPoint(Vector3.Scale(new Vector3(centre + 1f, 0f, 0f), bp)).x;
                        // Which way the drawing's x runs in the world, against the way the enemy faces.
                        var leaves = (far - near) * forward >= 0f ? 1f : -1f;
                        bool Wrong(Vector3 p) =>
                            Mathf.Abs(p.x - centre) < edge || (front && (p.x - centre) * leaves < 0f);
                        // Up to 16 redraws; if every one fails a filter, the last pick is used
                        // anyway.
                        for (var g = 0; g < 16 && Wrong(bpt); g++)
                            bpt = bodyPts[rng.Next(0, bodyPts.Length)];
                    }
                    mid = body.transform.TransformPoint(Vector3.Scale(bpt, bp));

                    break;
                }
                default:
                    break;
            }

            // "scatter" adds uniform jitter of up to ±x and ±y.
            if (spec["scatter"] is JArray sc && sc.Count >= 2)
                mid += new Vector3(R(-1f, 1f) * (float)sc[0], R(-1f, 1f) * (float)sc[1], 0f);
            // Body and curve points are already placed in world space, so only the other shapes
            // are turned about their stride point.
            if (turned && shape != "body" && shape != "curve")
                mid = turnBase + rot * (mid - turnBase);
            var throwAt = (angle + R(-spread, spread)) * Mathf.Deg2Rad;
            emit.position = new Vector3(mid.x, mid.y, transform.position.z);
            var dir = new Vector3(Mathf.Cos(throwAt) * forward, Mathf.Sin(throwAt), 0f);
            if (turned) dir = rot * dir;
            if (castDir != null)
            {
                // The curve's direction is used as is, without forward mirroring, since its points
                // were mirrored when the route was built.
                var along = Mathf.Atan2(castDir.Value.y, castDir.Value.x) + R(-spread, spread) * Mathf.Deg2Rad;
                dir = new Vector3(Mathf.Cos(along), Mathf.Sin(along), 0f);
            }
            // "radial": thrown straight away from the boss ("out") or towards it ("in"),
            // turned by "swirl" degrees.
            var radial = (string?)spec["radial"] ?? "";
            if (radial.Length > 0)
            {
                var away = mid - transform.position;
                away.z = 0f;
                // A particle spawned right on the boss keeps its thrown direction, since there is
                // no way out to take.
                if (away.sqrMagnitude > 0.0001f) dir = (radial == "in" ? -away : away).normalized;
                var swirl = spec["swirl"]?.ToObject<float?>() ?? 0f;
                if (swirl != 0f) dir = Quaternion.Euler(0f, 0f, swirl * forward) * dir;
            }
            // Thrown speed, drift, inherited motion and edge push add together.
            emit.velocity = dir * R(s.x, s.y) + (Vector3)drift + motion + edgePush;
            if (local)
            {
                var t = system.transform;
                emit.position = t.InverseTransformPoint(emit.position);
                emit.velocity = t.InverseTransformDirection(emit.velocity);
            }
            emit.startSize = R(grain.x, grain.y);
            emit.startLifetime = R(life.x, life.y);
            emit.startColor = Colour;
            system.Emit(emit, 1);
        }
    }

    /// <summary>The average of the drawing's points that pass the "outer" and "side" filters, in world space.</summary>
    private Vector3? BodyMiddle(Vector3[] points, bool front)
    {
        // Uses the same width filters as the body branch of Emit; null when there are no points,
        // no drawing, or no point passes.
        if (points.Length == 0 || body == null) return null;
        var scale = bodySprite != null ? bodySprite.scale : Vector3.one;
        float x0 = float.MaxValue, x1 = float.MinValue;
        foreach (var p in points) { x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x); }
        var centre = (x0 + x1) * 0.5f;
        var edge = (x1 - x0) * 0.5f * (spec["outer"]?.ToObject<float?>() ?? 0f);
        var near = body.transform.TransformPoint(Vector3.Scale(new Vector3(centre, 0f, 0f), scale)).x;
        var far = body.transform.TransformPoint(Vector3.Scale(new Vector3(centre + 1f, 0f, 0f), scale)).x;
        var leaves = (far - near) * forward >= 0f ? 1f : -1f;
        var sum = Vector3.zero;
        var n = 0;
        foreach (var p in points)
        {
            if (Mathf.Abs(p.x - centre) < edge) continue;
            if (front && (p.x - centre) * leaves < 0f) continue;
            sum += p;
            n++;
        }
        if (n <= 0) return null;
        // The average is taken in the sprite's own space and turned into world space once.
        return body.transform.TransformPoint(Vector3.Scale(sum / n, scale));
    }

    /// <summary>Turn the spray to face the other way; the curve's route is rebuilt to match.</summary>
    public void Face(float sign)
    {
        if (Mathf.Approximately(sign, forward)) return;
        forward = sign;
        // The route is rebuilt from the spec with the new sign, so points given through SetPoints
        // are dropped.
        route = null;
    }

    /// <summary>Replace the curve's control points.</summary>
    public void SetPoints(IList<Vector2> points)
    {
        // Points are mirrored by the facing at the time of the call.
        route = new Vector3[points.Count];
        for (var i = 0; i < points.Count; i++)
            route[i] = new Vector3(points[i].x * forward, points[i].y, 0f);
    }

    private Vector3[] Route()
    {
        if (route != null) return route;
        var list = new List<Vector3>();
        if (spec["points"] is JArray pts)
        {
            foreach (var p in pts)
                if (p is JArray xy && xy.Count >= 2)
                    list.Add(new Vector3((float)xy[0] * forward, (float)xy[1], 0f));
        }
        // With fewer than two usable points the curve is a straight unit segment from the origin
        // upwards.
        if (list.Count < 2)
        {
            list.Clear();
            list.Add(Vector3.zero);
            list.Add(Vector3.up);
        }
        return route = list.ToArray();
    }

    /// <summary>How much of the curve is drawn yet: it grows out over "grow" seconds.</summary>
    private float Grown()
    {
        // The clock starts on the first call, which is the first curve emission.
        if (born < 0f) born = Time.time;
        var grow = spec["grow"]?.ToObject<float?>() ?? 0f;
        // With "grow" 2, one second after the first call half of the curve is drawn, so particles
        // come only from its first half.
        return grow > 0f ? Mathf.Clamp01((Time.time - born) / grow) : 1f;
    }

    /// <summary>The Bézier curve through the route's control points, at <paramref name="s"/> from 0 to 1.</summary>
    private Vector3 Curve(float s)
    {
        // De Casteljau on a copy: each pass lerps neighbours, so three points at s = 0.5 give the
        // quadratic Bézier midpoint.
        var p = (Vector3[])Route().Clone();
        for (var n = p.Length - 1; n > 0; n--)
            for (var i = 0; i < n; i++)
                p[i] = Vector3.Lerp(p[i], p[i + 1], s);
        return p[0];
    }

    private Vector3 CurveTangent(float s)
    {
        // Central difference over ±0.01 of the curve, clamped at the ends; a degenerate curve
        // falls back to pointing up.
        var d = Curve(Mathf.Min(1f, s + 0.01f)) - Curve(Mathf.Max(0f, s - 0.01f));
        return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.up;
    }

    /// <summary>
    /// Points on the opaque part of the boss's current drawing, in its local space, found
    /// once per sprite frame. With "edge", only points near its outline, each with the
    /// way out of the drawing there.
    /// </summary>
    private Vector3[] BodyPoints()
    {
        var def = bodySprite != null ? bodySprite.CurrentSprite : null;
        if (def == null) return Array.Empty<Vector3>();
        // On a cache hit the normals are switched to this frame's too, keeping Emit's index
        // pairing right.
        if (solid.TryGetValue(def, out var known))
        {
            lastNormals = normals.TryGetValue(def, out var edges) ? edges : Array.Empty<Vector3>();
            return known;
        }
        using (Clock.Time(""))
        {
            // "bodyAlpha" is the opacity a point must reach; "edge" is the neighbourhood radius,
            // in readback pixels, used to find the outline.
            var alpha = spec["bodyAlpha"]?.ToObject<float?>() ?? 0.3f;
            var evenly = spec["evenly"]?.ToObject<bool?>() ?? true;
            var edgeBand = spec["edge"]?.ToObject<int?>() ?? 0;
            var pool = new List<Vector3>();
            var dirs = new List<Vector3>();
            try
            {
                var mat = def.materialInst != null ? def.materialInst : def.material;
                var tex = mat != null ? mat.mainTexture : null;
                if (tex == null && body != null && body.sharedMaterial != null) tex = body.sharedMaterial.mainTexture;
                var verts = def.positions;
                var uvs = def.uvs;
                var tris = def.indices;
                // Sampling needs a texture, at least one triangle and one uv per vertex; otherwise
                // the frame caches no points.
                if (tex != null && verts != null && uvs != null && tris != null && tris.Length >= 3 && uvs.Length == verts.Length)
                {
                    // The frame's rectangle inside the sheet, from its uv bounds.
                    var lo = uvs[0];
                    var hi = uvs[0];
                    foreach (var uv in uvs) { lo = Vector2.Min(lo, uv); hi = Vector2.Max(hi, uv); }
                    var span = hi - lo;
                    // This path reads alpha straight from SheetAlpha and is taken only without
                    // "edge", since it finds no outward directions.
                    if (edgeBand == 0 && span.x > 0f && span.y > 0f && SheetAlpha.TryGet(tex, out var alphas, out var sheetW, out var sheetH))
                    {
                        // The sheet's own alpha is at hand: sample the triangles by area
                        // and keep the points that land on something opaque.
                        var triCount = tris.Length / 3;
                        var areas = new float[triCount];
                        var total = 0f;
                        // Running totals of triangle area, so one uniform pick across the total
                        // selects triangles in proportion to their size.
                        for (var tri = 0; tri < triCount; tri++)
                        {
                            var a0 = verts[tris[tri * 3]];
                            var a1 = verts[tris[tri * 3 + 1]];
                            var a2 = verts[tris[tri * 3 + 2]];
                            total += Mathf.Abs(Vector3.Cross(a1 - a0, a2 - a0).z) * 0.5f;
                            areas[tri] = total;
                        }
                        // Tries are capped at twenty times the wanted count, so a mostly clear
                        // frame cannot loop long.
                        var want = evenly ? PoolSize : PointsPerDrawing;
                        // The opacity fraction is turned into a 0–255 byte to compare with the
                        // sheet's alpha bytes.
                        var cut = (byte)Mathf.Clamp(Mathf.RoundToInt(alpha * 255f), 0, 255);
                        for (var tries = 0; tries < want * 20 && pool.Count < want && total > 0f; tries++)
                        {
                            var pick = V() * total;
                            var tri = 0;
                            while (tri < triCount - 1 && areas[tri] < pick) tri++;
                            var u = V();
                            var v = V();
                            // Reflecting a pair that sums past 1 keeps the barycentric point
                            // inside the triangle while staying uniform.
                            if (u + v > 1f) { u = 1f - u; v = 1f - v; }
                            var i0 = tris[tri * 3];
                            var i1 = tris[tri * 3 + 1];
                            var i2 = tris[tri * 3 + 2];
                            var uv = uvs[i0] + (uvs[i1] - uvs[i0]) * u + (uvs[i2] - uvs[i0]) * v;
                            // The uv is turned into a pixel of the whole sheet.
                            var px = Mathf.Clamp((int)(uv.x * sheetW), 0, sheetW - 1);
                            var py = Mathf.Clamp((int)(uv.y * sheetH), 0, sheetH - 1);
                            if (alphas[py * sheetW + px] >= cut)
                                pool.Add(verts[i0] + (verts[i1] - verts[i0]) * u + (verts[i2] - verts[i0]) * v);
                        }
                    }
                    else if (span.x > 0f && span.y > 0f)
                    {
                        // Otherwise copy the frame's part of the sheet into a small readable texture.
                        var rt = RenderTexture.GetTemporary(Look, Look, 0, RenderTextureFormat.ARGBHalf);
                        var was = RenderTexture.active;
                        Graphics.Blit(tex, rt, span, lo);
                        RenderTexture.active = rt;
                        var sample = new Texture2D(Look, Look, TextureFormat.RGBAHalf, false);
                        sample.ReadPixels(new Rect(0f, 0f, Look, Look), 0, 0);
                        sample.Apply(false);
                        RenderTexture.active = was;
                        RenderTexture.ReleaseTemporary(rt);
                        var pixels = sample.GetPixels();
                        Destroy(sample);
                        var triCount = tris.Length / 3;
                        var areas = new float[triCount];
                        var total = 0f;
                        for (var tri = 0; tri < triCount; tri++)
                        {
                            var a0 = verts[tris[tri * 3]];
                            var a1 = verts[tris[tri * 3 + 1]];
                            var a2 = verts[tris[tri * 3 + 2]];
                            total += Mathf.Abs(Vector3.Cross(a1 - a0, a2 - a0).z) * 0.5f;
                            areas[tri] = total;
                        }
                        var want = evenly ? PoolSize : PointsPerDrawing;
                        for (var tries = 0; tries < want * 20 && pool.Count < want && total > 0f; tries++)
                        {
                            var pick = V() * total;
                            var tri = 0;
                            while (tri < triCount - 1 && areas[tri] < pick) tri++;
                            var u = V();
                            var v = V();
                            if (u + v > 1f) { u = 1f - u; v = 1f - v; }
                            var i0 = tris[tri * 3];
                            var i1 = tris[tri * 3 + 1];
                            var i2 = tris[tri * 3 + 2];
                            var uv = uvs[i0] + (uvs[i1] - uvs[i0]) * u + (uvs[i2] - uvs[i0]) * v;
                            // Here the uv is mapped into the small readback grid relative to the
                            // frame's own rectangle.
                            var px = Mathf.Clamp((int)((uv.x - lo.x) / span.x * Look), 0, Look - 1);
                            var py = Mathf.Clamp((int)((uv.y - lo.y) / span.y * Look), 0, Look - 1);
                            if (pixels[py * Look + px].a < alpha) continue;
                            var point = verts[i0] + (verts[i1] - verts[i0]) * u + (verts[i2] - verts[i0]) * v;
                            if (edgeBand > 0)
                            {
                                // The way out: towards the clear pixels around it. A point
                                // with none around is inside, not on the edge.
                                float ox = 0f, oy = 0f;
                                // Sums the offsets of clear neighbours in a square of side
                                // 2×edge+1, counting off-grid cells as clear: with edge 1 and
                                // clear pixels only to the right, the sum is (3, 0), pointing out
                                // to the right.
                                for (var dy = -edgeBand; dy <= edgeBand; dy++)
                                {
                                    for (var dx = -edgeBand; dx <= edgeBand; dx++)
                                    {
                                        var qx = px + dx;
                                        var qy = py + dy;
                                        if (qx < 0 || qy < 0 || qx >= Look || qy >= Look || pixels[qy * Look + qx].a < alpha)
                                        {
                                            ox += dx;
                                            oy += dy;
                                        }
                                    }
                                }
                                if (ox == 0f && oy == 0f) continue;
                                // From the sheet's axes back into the drawing's own, through the triangle.
                                var inUv = new Vector2(ox * span.x, oy * span.y);
                                var e1 = uvs[i1] - uvs[i0];
                                var e2 = uvs[i2] - uvs[i0];
                                var det = e1.x * e2.y - e1.y * e2.x;
                                if (Mathf.Abs(det) < 1e-9f) continue;
                                var c1 = (inUv.x * e2.y - inUv.y * e2.x) / det;
                                var c2 = (e1.x * inUv.y - e1.y * inUv.x) / det;
                                var way = (verts[i1] - verts[i0]) * c1 + (verts[i2] - verts[i0]) * c2;
                                way.z = 0f;
                                if (way.sqrMagnitude < 1e-12f) continue;
                                dirs.Add(way.normalized);
                            }
                            // In edge mode a point is pooled only after its direction is, so the
                            // two lists stay index for index.
                            pool.Add(point);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Whatever was pooled before the failure is still cached for this frame.
                Log("spray: could not read the drawing " + def.name + ": " + e.Message);
            }
            if (edgeBand > 0)
            {
                // Edge results skip thinning so each point keeps its normal at the same index.
                solid[def] = pool.ToArray();
                lastNormals = normals[def] = dirs.ToArray();
                return solid[def];
            }
            var points = evenly ? Even(pool) : pool.ToArray();
            solid[def] = points;
            lastNormals = Array.Empty<Vector3>();
            return points;
        }
    }

    /// <summary>Pick about the same number of points from each horizontal band of the drawing.</summary>
    private Vector3[] Even(List<Vector3> pool)
    {
        // With 900 points over all 12 bands, 8 are drawn from each for 96; with only 5 bands
        // filled, 19 each for 95. Picks are with replacement, so a point can repeat.
        if (pool.Count == 0) return Array.Empty<Vector3>();
        float y0 = float.MaxValue, y1 = float.MinValue;
        foreach (var p in pool) { y0 = Mathf.Min(y0, p.y); y1 = Mathf.Max(y1, p.y); }
        var bands = new List<Vector3>[Bands];
        for (var i = 0; i < Bands; i++) bands[i] = new List<Vector3>();
        var height = Mathf.Max(0.0001f, y1 - y0);
        foreach (var p in pool) bands[Mathf.Clamp((int)((p.y - y0) / height * Bands), 0, Bands - 1)].Add(p);
        var filled = 0;
        foreach (var band in bands) if (band.Count > 0) filled++;
        var each = Mathf.Max(1, PointsPerDrawing / Mathf.Max(1, filled));
        var picked = new List<Vector3>(PointsPerDrawing);
        foreach (var band in bands)
            for (var i = 0; i < each && band.Count > 0; i++)
                picked.Add(band[rng.Next(0, band.Count)]);
        return picked.ToArray();
    }
}
