// Stand-in for UnityEngine's ParticleSystem: its modules (main, emission, shape, the
// over-lifetime modules, collision, texture sheet), MinMaxCurve, MinMaxGradient, Burst,
// EmitParams, Particle, ParticleSystemRenderer, Gradient and the enums they take. The system
// keeps its particles: Emit and the emission module (rate and bursts over the duration) make
// them from the start values and the shape, each frame ages and moves them (gravity modifier,
// force, velocity and speed-limit modules) and drops the dead ones. Nothing is drawn, and the
// collision module's settings are only kept, as there is no physics engine to collide with.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Enums, value structs and the ParticleSystem component follow. TickAll moves each active,
    /// unpaused system every frame by calling Advance, which emits through EmitOverTime and Spawn
    /// and then ages, moves and culls particles in Age. Simulate drives the same Advance in fixed
    /// steps. Play, Stop and Pause set the flags and counters that those steps read.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10, SingleSidedEdge = 12, Rectangle = 18 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum GradientMode { Blend = 0, Fixed = 1 }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour and alpha keys over 0..1, blended or stepped.</summary>
    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(new Color(1f, 1f, 1f, 1f), 0f), new GradientColorKey(new Color(1f, 1f, 1f, 1f), 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])colors.Clone(); set => colors = Sorted(value, k => k.time); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])alphas.Clone(); set => alphas = Sorted(value, k => k.time); }

        static T[] Sorted<T>(T[] keys, Func<T, float> time) => (keys ?? new T[0]).OrderBy(time).ToArray();

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            var c = Along(colors, time, k => k.time, (a, b, t) => Color.Lerp(a.color, b.color, t), k => k.color, new Color(1f, 1f, 1f, 1f));
            float alpha = Along(alphas, time, k => k.time, (a, b, t) => a.alpha + (b.alpha - a.alpha) * t, k => k.alpha, 1f);
            return new Color(c.r, c.g, c.b, alpha);
        }

        TValue Along<TKey, TValue>(TKey[] keys, float time, Func<TKey, float> at, Func<TKey, TKey, float, TValue> blend, Func<TKey, TValue> value, TValue none)
        {
            if (keys.Length == 0) return none;
            if (time <= at(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                if (time > at(keys[i])) continue;
                if (mode == GradientMode.Fixed) return value(keys[i]);
                float span = at(keys[i]) - at(keys[i - 1]);
                return blend(keys[i - 1], keys[i], span <= 0f ? 1f : (time - at(keys[i - 1])) / span);
            }
            return value(keys[keys.Length - 1]);
        }
    }

    /// <summary>Draws a particle system's particles: its material, sorting and drawing mode.</summary>
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float sortingFudge { get; set; }

        public override Bounds bounds
        {
            get
            {
                var ps = GetComponent<ParticleSystem>();
                if (ps == null || ps.particleCount == 0) return base.bounds;
                bool world = ps.main.simulationSpace != ParticleSystemSimulationSpace.Local;
                Bounds? b = null;
                foreach (var p in ps.live)
                {
                    var at = world ? p.position : transform.TransformPoint(p.position);
                    var box = new Bounds(at, new Vector3(p.startSize, p.startSize, p.startSize));
                    if (b == null) b = box;
                    else { var grown = b.Value; grown.Encapsulate(box); b = grown; }
                }
                return b.Value;
            }
        }
    }

    /// <summary>
    /// A particle system. It gets its ParticleSystemRenderer when added (the engine requires one).
    /// The frame loop calls <see cref="TickAll"/> each frame.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        static readonly List<ParticleSystem> all = new List<ParticleSystem>();

        internal readonly List<Particle> live = new List<Particle>();
        System.Random rng = new System.Random();
        uint seed;
        bool autoSeed = true;
        float clock, emitDebt;
        bool emitting, paused, played, seeded;
        int burstCycle;
        readonly List<int> burstsDone = new List<int>();

        public ParticleSystem()
        {
            main = new MainModule();
            emission = new EmissionModule();
            shape = new ShapeModule();
            velocityOverLifetime = new VelocityOverLifetimeModule();
            limitVelocityOverLifetime = new LimitVelocityOverLifetimeModule();
            forceOverLifetime = new ForceOverLifetimeModule();
            colorOverLifetime = new ColorOverLifetimeModule();
            sizeOverLifetime = new SizeOverLifetimeModule();
            rotationOverLifetime = new RotationOverLifetimeModule();
            collision = new CollisionModule();
            textureSheetAnimation = new TextureSheetAnimationModule();
            all.Add(this);
        }

        public MainModule main { get; }
        public EmissionModule emission { get; }
        public ShapeModule shape { get; }
        public VelocityOverLifetimeModule velocityOverLifetime { get; }
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; }
        public ForceOverLifetimeModule forceOverLifetime { get; }
        public ColorOverLifetimeModule colorOverLifetime { get; }
        public SizeOverLifetimeModule sizeOverLifetime { get; }
        public RotationOverLifetimeModule rotationOverLifetime { get; }
        public CollisionModule collision { get; }
        public TextureSheetAnimationModule textureSheetAnimation { get; }

        public int particleCount => live.Count;
        /// <summary>True from Play until it has stopped and its last particle is gone.</summary>
        public bool isPlaying => played && !paused && (emitting || live.Count > 0);
        public bool isEmitting => played && !paused && emitting;
        public bool isPaused => paused;
        public bool isStopped => !played || (!emitting && live.Count == 0);
        /// <summary>Seconds into the current cycle of the duration.</summary>
        public float time { get => clock; set => clock = Math.Max(0f, value); }

        public bool useAutoRandomSeed
        {
            get => autoSeed;
            set { autoSeed = value; seeded = false; }
        }

        public uint randomSeed
        {
            get => seed;
            set { seed = value; seeded = false; }
        }

        /// <summary>The first frame a played system runs: the seed starts the randomness over.</summary>
        void Seed()
        {
            if (seeded) return;
            rng = autoSeed ? new System.Random() : new System.Random(unchecked((int)seed));
            seeded = true;
        }

        internal float Next() => (float)rng.NextDouble();

        IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            yield return this;
            if (!withChildren || owner == null) yield break;
            var stack = new Stack<Transform>();
            stack.Push(transform);
            while (stack.Count > 0)
            {
                var t = stack.Pop();
                for (int i = 0; i < t.childCount; i++)
                {
                    var child = t.GetChild(i);
                    stack.Push(child);
                    var ps = child.gameObject.GetComponent<ParticleSystem>();
                    if (ps != null) yield return ps;
                }
            }
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (var ps in Family(withChildren))
            {
                if (ps.paused) { ps.paused = false; ps.emitting = true; continue; }
                if (!ps.emitting)
                {
                    ps.clock = 0f; ps.emitDebt = 0f; ps.burstCycle = 0; ps.burstsDone.Clear();
                }
                ps.played = true; ps.emitting = true;
                ps.Seed();
            }
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.emitting = false;
                ps.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps.live.Clear();
            }
        }

        public void Pause(bool withChildren = true)
        {
            foreach (var ps in Family(withChildren)) if (ps.played) ps.paused = true;
        }

        public void Clear(bool withChildren = true)
        {
            foreach (var ps in Family(withChildren)) ps.live.Clear();
        }

        public bool IsAlive(bool withChildren = true) => Family(withChildren).Any(ps => ps.emitting || ps.live.Count > 0);

        /// <summary>Emits <paramref name="count"/> particles from the start values and the shape.</summary>
        public void Emit(int count)
        {
            Seed();
            for (int i = 0; i < count; i++) Spawn(default, false);
        }

        /// <summary>Emits particles from the start values, with the values set in <paramref name="emitParams"/> instead.</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Seed();
            for (int i = 0; i < count; i++) Spawn(emitParams, true);
        }

        public int GetParticles(Particle[] particles) => GetParticles(particles, particles.Length, 0);

        public int GetParticles(Particle[] particles, int size) => GetParticles(particles, size, 0);

        public int GetParticles(Particle[] particles, int size, int offset)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            int n = Math.Max(0, Math.Min(Math.Min(size, particles.Length), live.Count - offset));
            for (int i = 0; i < n; i++) particles[i] = live[offset + i];
            return n;
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length, 0);

        /// <summary>Replaces the particles with the first <paramref name="size"/> of the array; those with no life left are dropped.</summary>
        public void SetParticles(Particle[] particles, int size, int offset = 0)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            // The offset argument is ignored in this stub: the list is always cleared and refilled
            // from index 0 of the array. Unity instead uses offset as the index in the system's
            // particle list where the first given particle is written.
            int n = Math.Min(size, particles.Length);
            live.Clear();
            for (int i = 0; i < n && live.Count < main.maxParticles; i++)
                if (particles[i].remainingLifetime > 0f) live.Add(particles[i]);
        }

        /// <summary>Runs the system ahead by <paramref name="t"/> seconds, in steps of at most 0.02 s, and leaves it paused.</summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            foreach (var ps in Family(withChildren))
            {
                if (restart)
                {
                    ps.live.Clear();
                    ps.clock = 0f; ps.emitDebt = 0f; ps.burstCycle = 0; ps.burstsDone.Clear();
                    ps.seeded = false;
                    ps.played = true; ps.emitting = true;
                }
                ps.Seed();
                ps.paused = false;
                // Steps here are a fixed 0.02 s whatever fixedTimeStep says, and
                // Time.fixedDeltaTime is never read. In Unity, a true fixedTimeStep steps by
                // Time.fixedDeltaTime.
                for (float left = t; left > 0f; left -= 0.02f) ps.Advance(Math.Min(0.02f, left));
                ps.paused = true;
            }
        }

        /// <summary>Advances every live system by one frame (the frame loop calls this).</summary>
        public static void TickAll(float deltaTime, float unscaledDeltaTime)
        {
            all.RemoveAll(ps => ps.destroyed);
            foreach (var ps in all.ToArray())
            {
                if (ps.destroyed || ps.owner == null || !ps.gameObject.activeInHierarchy || ps.paused) continue;
                if (!ps.started)
                {
                    ps.started = true;
                    if (ps.main.playOnAwake && !ps.played) ps.Play(false);
                }
                ps.Advance(ps.main.useUnscaledTime ? unscaledDeltaTime : deltaTime * ps.main.simulationSpeed);
            }
        }

        bool started;

        void Advance(float dt)
        {
            if (dt <= 0f) return;
            if (emitting) EmitOverTime(dt);
            Age(dt);
        }

        void EmitOverTime(float dt)
        {
            float delay = main.startDelay.Evaluate(0f, 0.5f);
            float before = clock;
            clock += dt;
            float duration = Math.Max(0.0001f, main.duration);
            float from = before - delay, to = clock - delay;
            if (to <= 0f) return;
            from = Math.Max(0f, from);
            if (emission.enabled)
            {
                float rate = Math.Max(0f, emission.rateOverTime.Evaluate(Math.Min(1f, from / duration), Next()));
                emitDebt += rate * (to - from);
                int n = (int)emitDebt;
                emitDebt -= n;
                for (int i = 0; i < n; i++) Spawn(default, false);
                var bursts = emission.bursts;
                for (int b = 0; b < bursts.Length; b++)
                {
                    var burst = bursts[b];
                    int cycles = burst.cycleCount <= 0 ? int.MaxValue : burst.cycleCount;
                    for (int cycle = 0; cycle < cycles; cycle++)
                    {
                        float at = burst.time + cycle * Math.Max(0.0001f, burst.repeatInterval);
                        if (at > to || at > duration) break;
                        int key = b * 100000 + Math.Min(cycle, 99999);
                        if (at < from || burstsDone.Contains(key)) continue;
                        burstsDone.Add(key);
                        if (Next() > burst.probability) continue;
                        int count = (int)Math.Round(burst.count.Evaluate(0f, Next()));
                        for (int i = 0; i < count; i++) Spawn(default, false);
                        if (burst.cycleCount == 1) break;
                    }
                }
            }
            if (to >= duration)
            {
                if (main.loop)
                {
                    clock = delay + (to - duration);
                    burstsDone.Clear();
                    burstCycle++;
                }
                else emitting = false;
            }
        }

        void Age(float dt)
        {
            var g = Physics.gravity;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var p = live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { live.RemoveAt(i); continue; }
                float life = p.startLifetime > 0f ? 1f - p.remainingLifetime / p.startLifetime : 1f;
                float pick = (p.randomSeed % 1000) / 999f;

                var v = p.velocity;
                float pull = main.gravityModifier.Evaluate(life, pick);
                v = v + g * (pull * dt);
                if (forceOverLifetime.enabled)
                    v = v + new Vector3(forceOverLifetime.x.Evaluate(life, pick), forceOverLifetime.y.Evaluate(life, pick), forceOverLifetime.z.Evaluate(life, pick)) * dt;
                if (limitVelocityOverLifetime.enabled)
                {
                    var lim = limitVelocityOverLifetime;
                    float drag = lim.drag.Evaluate(life, pick);
                    if (drag > 0f) v = v * (1f / (1f + drag * dt));
                    float cap = lim.limit.Evaluate(life, pick) * lim.limitMultiplier;
                    float speed = v.magnitude;
                    if (speed > cap && speed > 0f)
                        v = v * ((speed - (speed - cap) * Math.Clamp(lim.dampen, 0f, 1f)) / speed);
                }
                p.velocity = v;

                var move = v;
                if (velocityOverLifetime.enabled)
                {
                    var vo = velocityOverLifetime;
                    move = move + new Vector3(vo.x.Evaluate(life, pick) * vo.xMultiplier, vo.y.Evaluate(life, pick) * vo.yMultiplier, vo.z.Evaluate(life, pick) * vo.zMultiplier) * vo.speedModifierMultiplier;
                }
                p.position = p.position + move * dt;

                if (rotationOverLifetime.enabled)
                    p.angularVelocity = rotationOverLifetime.z.Evaluate(life, pick) * (180f / (float)Math.PI);
                p.rotation += p.angularVelocity * dt;
                live[i] = p;
            }
        }

        void Spawn(EmitParams e, bool given)
        {
            if (live.Count >= main.maxParticles) return;
            float at = Math.Min(1f, Math.Max(0f, clock - main.startDelay.Evaluate(0f, 0.5f)) / Math.Max(0.0001f, main.duration));
            var p = new Particle
            {
                randomSeed = (uint)rng.Next(),
                startLifetime = main.startLifetime.Evaluate(at, Next()),
                startSize = main.startSize.Evaluate(at, Next()),
                rotation = main.startRotation.Evaluate(at, Next()) * (180f / (float)Math.PI),
                startColor = main.startColor.Pick(at, Next()),
            };
            float speed = main.startSpeed.Evaluate(at, Next());
            Vector3 where = new Vector3(0f, 0f, 0f), way = new Vector3(0f, 0f, 1f);
            // When EmitParams are given with applyShapeToPosition false, the shape is skipped even
            // if no position was set, so the particle starts at the origin heading along +z. Unity
            // still emits from the shape when the position is not overridden.
            if (shape.enabled && (!given || e.applyShapeToPosition)) shape.Place(this, out where, out way);
            // Custom counts as world here and customSimulationSpace is never read. Unity simulates
            // a Custom system in that transform's space.
            bool world = main.simulationSpace != ParticleSystemSimulationSpace.Local;
            if (world && owner != null)
            {
                var origin = transform.position;
                var placed = transform.TransformPoint(where);
                where = placed;
                var tip = transform.TransformPoint(way) - origin;
                way = tip.magnitude > 0f ? tip.normalized : way;
            }
            p.position = where;
            p.velocity = way * speed;
            if (given)
            {
                if (e.positionSet) p.position = e.applyShapeToPosition ? p.position + e.position : e.position;
                if (e.velocitySet) p.velocity = e.velocity;
                if (e.startSizeSet) p.startSize = e.startSize;
                if (e.startLifetimeSet) p.startLifetime = e.startLifetime;
                if (e.startColorSet) p.startColor = e.startColor;
                if (e.rotationSet) p.rotation = e.rotation;
                if (e.angularVelocitySet) p.angularVelocity = e.angularVelocity;
                if (e.randomSeedSet) p.randomSeed = e.randomSeed;
            }
            p.remainingLifetime = p.startLifetime;
            if (p.remainingLifetime > 0f) live.Add(p);
        }

        /// <summary>One particle: where it is, how it moves, and its life.</summary>
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            /// <summary>Degrees.</summary>
            public float rotation { get; set; }
            /// <summary>Degrees a second.</summary>
            public float angularVelocity { get; set; }
            public uint randomSeed { get; set; }
            /// <summary>
            /// Only the stored velocity here. In Unity, totalVelocity also adds the velocity
            /// animated by the velocity-over-lifetime module, which this stub applies to the
            /// position in Age without keeping it.
            /// </summary>
            public Vector3 totalVelocity => velocity;
        }

        /// <summary>Values for Emit; those not set come from the start values.</summary>
        public struct EmitParams
        {
            Vector3 _position, _velocity;
            float _startSize, _startLifetime, _rotation, _angularVelocity;
            Color32 _startColor;
            uint _randomSeed;
            internal bool positionSet, velocitySet, startSizeSet, startLifetimeSet, startColorSet, rotationSet, angularVelocitySet, randomSeedSet;

            public Vector3 position { get => _position; set { _position = value; positionSet = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; velocitySet = true; } }
            public float startSize { get => _startSize; set { _startSize = value; startSizeSet = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; startLifetimeSet = true; } }
            public Color32 startColor { get => _startColor; set { _startColor = value; startColorSet = true; } }
            /// <summary>Degrees.</summary>
            public float rotation { get => _rotation; set { _rotation = value; rotationSet = true; } }
            public float angularVelocity { get => _angularVelocity; set { _angularVelocity = value; angularVelocitySet = true; } }
            public uint randomSeed { get => _randomSeed; set { _randomSeed = value; randomSeedSet = true; } }
            /// <summary>True adds the shape's emission point to <see cref="position"/>; false puts the particle at position.</summary>
            public bool applyShapeToPosition { get; set; }

            public void ResetPosition() => positionSet = false;
            public void ResetVelocity() => velocitySet = false;
            public void ResetStartColor() => startColorSet = false;
        }

        /// <summary>A value given as a constant, a range, a curve or two curves (the curves times a multiplier).</summary>
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            /// <summary>The value in Constant mode, which is the top of the range.</summary>
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public float curveMultiplier { get; set; }

            public MinMaxCurve(float constant) : this()
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                curveMultiplier = multiplier;
                curveMax = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this()
            {
                mode = ParticleSystemCurveMode.TwoCurves;
                curveMultiplier = multiplier;
                curveMin = min;
                curveMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            /// <summary>The value at <paramref name="time"/> (0..1), halfway between the two constants or curves.</summary>
            public float Evaluate(float time) => Evaluate(time, 0.5f);

            /// <summary>The value at <paramref name="time"/> (0..1), <paramref name="lerpFactor"/> of the way from the low constant or curve to the high one.</summary>
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return constantMin + (constantMax - constantMin) * lerpFactor;
                    case ParticleSystemCurveMode.Curve: return (curveMax != null ? curveMax.Evaluate(time) : 0f) * curveMultiplier;
                    default:
                        {
                            float lo = curveMin != null ? curveMin.Evaluate(time) : 0f, hi = curveMax != null ? curveMax.Evaluate(time) : 0f;
                            return (lo + (hi - lo) * lerpFactor) * curveMultiplier;
                        }
                }
            }

            /// <summary>The scale the module's multiplier property reads: the constant, or the curve multiplier.</summary>
            internal float multiplierScale => mode == ParticleSystemCurveMode.Constant ? constantMax
                : mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;

            /// <summary>The curve scaled so that its multiplier reads <paramref name="value"/>.</summary>
            internal MinMaxCurve Scaled(float value)
            {
                var c = this;
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: c.constantMax = value; break;
                    case ParticleSystemCurveMode.TwoConstants:
                        if (constantMax != 0f) { c.constantMin = constantMin * value / constantMax; c.constantMax = value; }
                        else c.constantMax = value;
                        break;
                    default: c.curveMultiplier = value; break;
                }
                return c;
            }
        }

        /// <summary>A colour given as one colour, two colours, a gradient or two gradients.</summary>
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);

            public Color Evaluate(float time) => Evaluate(time, 0.5f);

            public Color Evaluate(float time, float lerpFactor)
            {
                var white = new Color(1f, 1f, 1f, 1f);
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor: return gradientMax != null ? gradientMax.Evaluate(mode == ParticleSystemGradientMode.RandomColor ? lerpFactor : time) : white;
                    default:
                        return Color.Lerp(gradientMin != null ? gradientMin.Evaluate(time) : white, gradientMax != null ? gradientMax.Evaluate(time) : white, lerpFactor);
                }
            }

            internal Color32 Pick(float time, float random) => Evaluate(time, random);
        }

        /// <summary>A number of particles emitted at a time of the cycle, repeated cycleCount times.</summary>
        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            public short minCount { get => (short)count.constantMin; set { var c = count; c.constantMin = value; count = c; } }
            public short maxCount { get => (short)count.constantMax; set { var c = count; c.constantMax = value; count = c; } }

            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }

            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }

            public Burst(float time, MinMaxCurve count, int cycleCount = 1, float repeatInterval = 0.01f)
            {
                this.time = time;
                this.count = count;
                this.cycleCount = cycleCount;
                this.repeatInterval = repeatInterval;
                probability = 1f;
            }
        }

        /// <summary>The system's own settings: duration, looping, start values, space and limits.</summary>
        public class MainModule
        {
            internal MainModule() { }

            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            /// <summary>
            /// Kept only: Play never runs a cycle ahead here. Unity prewarms a looping system by
            /// simulating one full duration when it starts playing.
            /// </summary>
            public bool prewarm { get; set; }
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startDelay { get; set; } = 0f;
            public float startDelayMultiplier { get => startDelay.multiplierScale; set => startDelay = startDelay.Scaled(value); }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public float startLifetimeMultiplier { get => startLifetime.multiplierScale; set => startLifetime = startLifetime.Scaled(value); }
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public float startSpeedMultiplier { get => startSpeed.multiplierScale; set => startSpeed = startSpeed.Scaled(value); }
            public MinMaxCurve startSize { get; set; } = 1f;
            public float startSizeMultiplier { get => startSize.multiplierScale; set => startSize = startSize.Scaled(value); }
            /// <summary>Radians.</summary>
            public MinMaxCurve startRotation { get; set; } = 0f;
            public MinMaxGradient startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
            public MinMaxCurve gravityModifier { get; set; } = 0f;
            public float gravityModifierMultiplier { get => gravityModifier.multiplierScale; set => gravityModifier = gravityModifier.Scaled(value); }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public Transform customSimulationSpace { get; set; }
            public float simulationSpeed { get; set; } = 1f;
            public bool useUnscaledTime { get; set; }
            /// <summary>
            /// Never read here, so every mode acts alike. In Unity this mode decides which
            /// transform scales apply to the system.
            /// </summary>
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public int maxParticles { get; set; } = 1000;
        }

        /// <summary>Emission over time and in bursts.</summary>
        public class EmissionModule
        {
            internal Burst[] bursts = new Burst[0];

            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public float rateOverTimeMultiplier { get => rateOverTime.multiplierScale; set => rateOverTime = rateOverTime.Scaled(value); }
            /// <summary>Kept only: the stand-in emits by time.</summary>
            public MinMaxCurve rateOverDistance { get; set; } = 0f;
            public int burstCount { get => bursts.Length; set => Array.Resize(ref bursts, Math.Max(0, value)); }

            public void SetBursts(Burst[] bursts) => this.bursts = (Burst[])(bursts ?? new Burst[0]).Clone();
            public void SetBursts(Burst[] bursts, int size) => this.bursts = (bursts ?? new Burst[0]).Take(size).ToArray();
            public int GetBursts(Burst[] into)
            {
                int n = Math.Min(into.Length, bursts.Length);
                Array.Copy(bursts, into, n);
                return n;
            }
            public Burst GetBurst(int index) => bursts[index];
            public void SetBurst(int index, Burst burst) => bursts[index] = burst;
        }

        /// <summary>Where particles start and which way they go.</summary>
        public class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            /// <summary>0 emits from the surface, 1 from anywhere inside.</summary>
            public float radiusThickness { get; set; } = 1f;
            /// <summary>Degrees.</summary>
            public float angle { get; set; } = 25f;
            /// <summary>Degrees.</summary>
            public float arc { get; set; } = 360f;
            public Vector3 position { get; set; }
            /// <summary>Euler degrees.</summary>
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = new Vector3(1f, 1f, 1f);

            /// <summary>A start point and direction in the system's local space.</summary>
            internal void Place(ParticleSystem ps, out Vector3 where, out Vector3 way)
            {
                float Rand() => ps.Next();
                float r = radius * (1f - radiusThickness * Rand());
                switch (shapeType)
                {
                    case ParticleSystemShapeType.Box:
                        where = new Vector3((Rand() - 0.5f) * scale.x, (Rand() - 0.5f) * scale.y, (Rand() - 0.5f) * scale.z);
                        way = new Vector3(0f, 0f, 1f);
                        break;
                    case ParticleSystemShapeType.Rectangle:
                        where = new Vector3((Rand() - 0.5f) * scale.x, (Rand() - 0.5f) * scale.y, 0f);
                        way = new Vector3(0f, 0f, 1f);
                        break;
                    case ParticleSystemShapeType.SingleSidedEdge:
                        where = new Vector3((Rand() * 2f - 1f) * radius * scale.x, 0f, 0f);
                        way = new Vector3(0f, 1f, 0f);
                        break;
                    case ParticleSystemShapeType.Circle:
                        {
                            double a = Rand() * arc * Math.PI / 180.0;
                            way = new Vector3((float)Math.Cos(a), (float)Math.Sin(a), 0f);
                            where = new Vector3(way.x * r * scale.x, way.y * r * scale.y, 0f);
                            break;
                        }
                    case ParticleSystemShapeType.Sphere:
                    case ParticleSystemShapeType.Hemisphere:
                        {
                            double z = Rand() * 2.0 - 1.0, a = Rand() * 2.0 * Math.PI, s = Math.Sqrt(1.0 - z * z);
                            if (shapeType == ParticleSystemShapeType.Hemisphere) z = Math.Abs(z);
                            way = new Vector3((float)(s * Math.Cos(a)), (float)(s * Math.Sin(a)), (float)z);
                            where = new Vector3(way.x * r * scale.x, way.y * r * scale.y, way.z * r * scale.z);
                            break;
                        }
                    default:
                        {
                            // Cone: from a disc of the radius, opening by the angle along +z.
                            double a = Rand() * arc * Math.PI / 180.0, t = Math.Tan(angle * Math.PI / 180.0);
                            var rim = new Vector3((float)Math.Cos(a), (float)Math.Sin(a), 0f);
                            float f = r / Math.Max(1e-6f, radius);
                            where = new Vector3(rim.x * r * scale.x, rim.y * r * scale.y, 0f);
                            way = new Vector3(rim.x * (float)t * f, rim.y * (float)t * f, 1f).normalized;
                            break;
                        }
                }
                var turn = Quaternion.Euler(rotation.x, rotation.y, rotation.z);
                where = turn * where + position;
                way = turn * way;
            }
        }

        public class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
            public float xMultiplier { get; set; } = 1f;
            public float yMultiplier { get; set; } = 1f;
            public float zMultiplier { get; set; } = 1f;
            public float speedModifierMultiplier { get; set; } = 1f;
            /// <summary>
            /// Never read: Age adds the x, y and z values as they are. Unity treats them as local
            /// or world directions by this setting.
            /// </summary>
            public ParticleSystemSimulationSpace space { get; set; }
        }

        public class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve limit { get; set; } = 1f;
            public float limitMultiplier { get; set; } = 1f;
            /// <summary>The share of the speed over the limit taken off each frame.</summary>
            public float dampen { get; set; }
            public MinMaxCurve drag { get; set; } = 0f;
            /// <summary>
            /// Neither drag flag is read: Age applies the drag as given. Unity scales the drag by
            /// particle size or by speed when these flags are set.
            /// </summary>
            public bool multiplyDragByParticleSize { get; set; } = true;
            public bool multiplyDragByParticleVelocity { get; set; }
        }

        public class ForceOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
            /// <summary>
            /// Never read: the force is added to the velocity as given. Unity applies it in local
            /// or world space by this setting.
            /// </summary>
            public ParticleSystemSimulationSpace space { get; set; }
        }

        /// <summary>
        /// Kept only, like the size-over-lifetime and texture sheet modules: Age and Spawn never
        /// read them. Unity applies them to each particle's colour, size and frame as it ages.
        /// </summary>
        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = new Color(1f, 1f, 1f, 1f);
        }

        public class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
            public float sizeMultiplier { get => size.multiplierScale; set => size = size.Scaled(value); }
        }

        public class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            /// <summary>Radians a second.</summary>
            public MinMaxCurve z { get; set; } = 0f;
        }

        /// <summary>Collision settings, kept only (there is no physics engine to collide with).</summary>
        public class CollisionModule
        {
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; }
            public ParticleSystemCollisionMode mode { get; set; }
            public ParticleSystemCollisionQuality quality { get; set; }
            public MinMaxCurve bounce { get; set; } = 1f;
            public MinMaxCurve dampen { get; set; } = 0f;
            public MinMaxCurve lifetimeLoss { get; set; } = 0f;
            public float minKillSpeed { get; set; }
            public float radiusScale { get; set; } = 1f;
            public LayerMask collidesWith { get; set; } = -1;
        }

        public class TextureSheetAnimationModule
        {
            public bool enabled { get; set; }
            public ParticleSystemAnimationMode mode { get; set; }
            public int numTilesX { get; set; } = 1;
            public int numTilesY { get; set; } = 1;
            public ParticleSystemAnimationType animation { get; set; }
            public MinMaxCurve frameOverTime { get; set; } = 0f;
            public int cycleCount { get; set; } = 1;
        }
    }
}
