/*
 * Runs one boss move. Up to six stings stuck around the arena are torn out and swept onto the
 * edges of a glass hexagon that sits on the hero. The hexagon then seals, flashes, passes the
 * hero's missing health to Restrict.Masks, and is removed. Bind registers the config, and Build
 * caches the sting frames and asks for sounds; both must run before StartBind. StartBind wraps a
 * Run in a BindRun, which the caller ticks each frame until Done or cancels with Drop. Run
 * moves each needle through Wait, Tear, Sweep, Hold and Gone, picks the boss's body frame, and
 * times the Glass cell. CellArt and GlassSplit build the cell's sprites from texture read-backs
 * and cache them in static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BossKit.Core;
using BossKit.Fight;
using BossKit.World;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Vespa.Boss.Moves
{
    internal sealed partial class NeedleConduction : Part<Kit>
    {
        /// <summary>
        /// Every entry bound through F lands in this one config section.
        /// </summary>
        const string Section = "Proto: Needle Conduction";
        const string StingName = "Vespa Sting";
        /// <summary>
        /// The move needs exactly this many stings: StartBind refuses with fewer, and Run makes
        /// one pin per hexagon edge.
        /// </summary>
        const int MaxCounters = 6;
        /// <summary>
        /// Fallback tip distance, used when the settled frame has no bounds data. In that case
        /// MidAhead's fallback, stuckAhead minus this value, comes out as zero.
        /// </summary>
        const float StuckTip = 1.415f;
        const float FlyTip = 2f;

        ConfigEntry<float> settleDeg;
        ConfigEntry<float> snapTearSpeed;
        ConfigEntry<float> snapTearBrake;
        ConfigEntry<float> snapTearSeconds;
        ConfigEntry<float> snapSweepSeconds;

        (tk2dSpriteAnimationFrame keep, tk2dSpriteAnimationFrame fall, float drawnLength) stingFrames;
        /// <summary>
        /// Set in Build so that it captures the Kit; until then it is null and StageBind does
        /// nothing.
        /// </summary>
        Action<int> stage;

        public override string Name => "Needle Conduction";

        /// <summary>
        /// Binds a float under Section with key and default v.
        /// </summary>
        ConfigEntry<float> F(ConfigFile c, string key, float v, string what) => c.Bind(Section, key, v, "");

        /// <summary>
        /// Both groups must be bound before a Run reads any .Value, or the entry fields are still
        /// null.
        /// </summary>
        public override void Bind(ConfigFile c)
        {
            BindSettle(c);
            BindSnap(c);
        }

        /// <summary>
        /// Picks which stuck stings to gather: only this boss's stings named StingName, lowest
        /// first, sorted by height above the floor in half-unit bands (Round(0.4)=0 puts a sting
        /// 0.2 above the floor in band 0; Round(5.2)=5 puts one 2.6 above in band 5). Within a band
        /// the sting farthest from the hero in x comes first. At most MaxCounters are taken, and
        /// fewer come back if fewer exist.
        /// </summary>
        static List<Shot> Counters(Kit k)
        {
            var hero = k.HeroPos;
            return Shot.StuckOf(k.Self)
                .Where(s => s != null && s.S.Name == StingName)
                .OrderBy(s => Mathf.Round((s.transform.position.y - k.Floor) / 0.5f))
                .ThenByDescending(s => Mathf.Abs(s.transform.position.x - hero.x))
                .Take(MaxCounters)
                .ToList();
        }

        /// <summary>
        /// Prefers a borrowed clip, then one loaded by name. If neither exists, it only logs a
        /// warning and plays nothing.
        /// </summary>
        static void Hear(string name, Vector3 at, float pitch, float volume)
        {
            var clip = Borrow.Get<AudioClip>(name) ?? Sound.Loaded(name);
            if (clip != null)
            {
                Sound.Play(clip, at, pitch, volume);
                return;
            }
            VespaPlugin.Log.LogWarning("sig: no sound " + name);
        }

        /// <summary>
        /// Unit vector for an angle in degrees, with 0 along +x and 90 straight up: Dir(90) = (0,
        /// 1), Dir(-45) ≈ (0.707, -0.707).
        /// </summary>
        static Vector2 Dir(float deg) => new Vector2(Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad));

        /// <summary>
        /// Inverse of Dir: the angle of v in degrees, between -180 and 180.
        /// </summary>
        static float AngleOf(Vector2 v) => Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;

        /// <summary>
        /// Prepares the body animation, the needle frames and the sounds. StartBind and StageBind
        /// depend on what this stores.
        /// </summary>
        public override void Build(Kit k)
        {
            // Indices 0–8 are conduct_bees, 9–11 are antic in reverse, 12–17 are jump and 18–26
            // are flourish_idle. Run.BodyAt returns indices into this list and uses 0–8, 11 and
            // 24–26.
            string[] drawings =
            {
                "conduct_bees0000", "conduct_bees0001", "conduct_bees0002", "conduct_bees0003", "conduct_bees0004",
                "conduct_bees0005", "conduct_bees0006", "conduct_bees0007", "conduct_bees0008",
                "antic0002", "antic0001", "antic0000",
                "jump0000", "jump0001", "jump0002", "jump0003", "jump0004", "jump0005",
                "flourish_idle0000", "flourish_idle0001", "flourish_idle0002", "flourish_idle0003", "flourish_idle0004",
                "flourish_idle0005", "flourish_idle0006", "flourish_idle0007", "flourish_idle0008",
            };
            // Body later selects frames from this clip by name through k.Hold, so the name "Sig
            // Frames" must match there.
            Clips.Splice(k.Self, "Sig Frames", 60f, false,
                new[] { new Clips.Segment { Drawings = drawings, Fps = 60f } });

            var library = k.Self.GetComponent<tk2dSpriteAnimator>()?.Library;
            var thunk = library?.GetClipByName("Sting Thunk");
            var fly = library?.GetClipByName("Sting Fly");
            // The needle's resting pose is the last frame of the thunk clip. It is null if the
            // animator, library or clip is missing.
            var settled = thunk != null && thunk.frames.Length != 0 ? thunk.frames[thunk.frames.Length - 1] : null;
            float ahead = TipOf(settled, true);
            // TipOf returns NaN when the frame has no usable bounds, so the fixed estimate stands
            // in.
            if (float.IsNaN(ahead)) ahead = StuckTip;
            stingFrames = (settled, fly != null && fly.frames.Length != 0 ? fly.frames[0] : null, ahead);
            // The lambda keeps this Kit, so a later StageBind(n) needs only the count.
            stage = n => StageNeedles(k, n);

            // Asks for the five needle sounds ahead of time so that Hear can later find them with
            // Borrow.Get. These names must match the ones Run plays.
            Borrow.Ask<AudioClip>("silk_boss_needle_throw_1", "sfxstatic_assets_areacradle");
            Borrow.Ask<AudioClip>("silk_boss_needle_throw_2", "sfxstatic_assets_areacradle");
            Borrow.Ask<AudioClip>("silk_boss_needle_impact_1", "sfxstatic_assets_areacradle");
            Borrow.Ask<AudioClip>("silk_boss_needle_impact_2", "sfxstatic_assets_areacradle");
            Borrow.Ask<AudioClip>("silk_boss_needle_impact_3", "sfxstatic_assets_areacradle");
        }

        // Clears her stuck stings and throws up to n fresh ones along the staging layout.
        static void StageNeedles(Kit k, int n)
        {
            // Removes every sting of hers that is already stuck before throwing new ones. The
            // query is copied into a list first, so the loop runs over a fixed set.
            foreach (var old in Shot.StuckOf(k.Self).Where(s => s != null && s.S.Name == StingName).ToList())
                UnityEngine.Object.Destroy(old.gameObject);

            // n is capped by Layout, so asking for more than six throws only six.
            for (int i = 0; i < n && i < Layout.Length; i++)
            {
                var (surface, offset, direction) = Layout[i];
                var dir = Dir(direction);
                Vector2 target;
                // RightWall offsets are heights above the floor at the right edge, and
                // FloorFromRight offsets are x distances from the right edge. The default case
                // measures from the hero's x: (FloorFromHornet, -6.5) lands 6.5 units left of the
                // hero on the floor.
                switch (surface)
                {
                    case Surface.RightWall:
                        target = new Vector2(k.Right, k.Floor + offset);
                        break;
                    case Surface.FloorFromRight:
                        target = new Vector2(k.Right + offset, k.Floor);
                        break;
                    default:
                        target = new Vector2(k.HeroPos.x + offset, k.Floor);
                        break;
                }
                // Each sting starts 3.2 units back along its flight line, so it travels exactly
                // that far into its target. The (RightWall, 2.6, 0) entry flies right from (Right
                // - 3.2, Floor + 2.6).
                var from = target - dir * 3.2f;
                Shot.Fire(StingerShot.Sting(45f).With(sp =>
                    {
                        sp.StickRecipe = null;
                        sp.WallRecipe = null;
                        sp.WallSound = null;
                    }),
                    new Vector3(from.x, from.y, 0f), dir, k.Self, 0f);
            }
        }

        void BindSettle(ConfigFile c)
        {
            // Read when a needle reaches its post: it caps the settle swing in degrees, which is
            // otherwise 4% of the needle's turn.
            settleDeg = F(c, "SettleDegrees", 6f,
                "A needle's settle on arrival: at most this many degrees past its aim and back in 4 frames, once (a share of its spin). 0: Team Cherry's dead stop.");
            Library.Ask("Silk Boss Anim");
        }

        /// <summary>
        /// Quadratic ease in and out: 0.25 → 0.125, 0.5 → 0.5, 0.75 → 1 - 0.5²/2 = 0.875.
        /// </summary>
        static float InOutQuad(float u) => u < 0.5f ? 2f * u * u : 1f - Mathf.Pow(-2f * u + 2f, 2f) / 2f;

        /// <summary>
        /// Fast at the start and flat at the end: 0 → 0, 0.5 → ≈0.707, 1 → 1.
        /// </summary>
        static float OutSine(float u) => Mathf.Sin(u * Mathf.PI / 2f);

        /// <summary>
        /// Folds any angle into [0, 360): -30 → 330, 725 → 5.
        /// </summary>
        static float Norm360(float a)
        {
            a %= 360f;
            return a < 0f ? a + 360f : a;
        }

        internal static bool ConductFacesRight => true;

        void BindSnap(ConfigFile c)
        {
            // At the defaults the tear moves 22 × 0.02 = 0.44 in its first 0.02 s step, and each
            // later step is braked by 0.7.
            snapTearSpeed = F(c, "SnapTearSpeed", 22f,
                "A needle's tear out of the surface it is stuck in: its speed (u/s, set at once).");
            snapTearBrake = F(c, "SnapTearBrake", 0.7f,
                "The tear's brake: its speed is multiplied by this each physics step (at the defaults about 1.1 u out in its 4 frames).");
            snapTearSeconds = F(c, "SnapTearSeconds", 0.067f, "The tear's length (s).");
            snapSweepSeconds = F(c, "SnapSweepSeconds", 0.1f,
                "A needle's sweep from its tear to its post on the hexagon (s, whatever its distance), on Grand Mother Silk's in-out ease.");
        }

        /// <summary>
        /// Counters caps at MaxCounters, so a caller can compare this count with six to see whether
        /// StartBind will succeed.
        /// </summary>
        internal static int CountersNow(Kit k) => Counters(k).Count;

        /// <summary>
        /// Does nothing before Build has set stage.
        /// </summary>
        internal void StageBind(int n) => stage?.Invoke(n);

        /// <summary>
        /// Returns null when fewer than six stings are stuck, so the caller must handle a move that
        /// never starts. The frames cached in Build are handed over as they stand.
        /// </summary>
        internal BindRun StartBind(Kit k, BindSettings b)
        {
            var found = Counters(k);
            if (found.Count < MaxCounters) return null; // never six in reach: no bind at all
            return new BindRun(new Run(this, k, found, stingFrames.keep, stingFrames.fall, stingFrames.drawnLength, b));
        }

        /// <summary>
        /// Builds the same blurred sprites that Glass.Seal will ask for, with the same sprites
        /// and radii, so that CellArt.Blur's cache (keyed by sprite name and radius) already holds
        /// them when the cell seals.
        /// </summary>
        internal static void WarmBind(int plinthBand, float closeBlurMid, float closeBlurSmall)
        {
            var cell = GlassCell.Find("hive_extras_living_0009_Layer-29").spr;
            if (cell == null) return;
            // The fallback pair: the cell's face and bevels split by alpha, blurred at the cell's
            // own resolution.
            var (split, front) = GlassSplit.Get(cell);
            var soft = cell;
            float res = 1f;
            // PlinthParts returns (whole, face, rim), so pface receives the whole plinth, prim its
            // face and pwhole its rim. That matches Seal, which blurs the whole sprite softly
            // and the face and rim at the close radii.
            var (pface, prim, pwhole) = CellArt.PlinthParts(cell, plinthBand);
            if (pface != null && prim != null && pwhole != null && CellArt.PlinthCorners != null)
            {
                soft = pface;
                split = prim;
                front = pwhole;
                // Scales blur radii by texel density. A 200-texel plinth standing in for a
                // 100-texel cell gives res 2, so the base radius 4 becomes 8.
                res = CellArt.PlinthHeight > 0
                    ? CellArt.PlinthHeight / Mathf.Max(1f, cell.rect.height)
                    : 1f;
            }
            // Neither the plinth nor the split gave both halves, so there is nothing to warm.
            if (split == null || front == null) return;
            CellArt.Blur(soft, Mathf.RoundToInt(4f * res));
            var mid = Mathf.RoundToInt(closeBlurMid * res);
            var small = Mathf.RoundToInt(closeBlurSmall * res);
            // A radius that rounds to zero is skipped, just as Seal skips it.
            if (mid > 0)
            {
                CellArt.Blur(split, mid);
                CellArt.Blur(front, mid);
            }
            if (small > 0)
            {
                CellArt.Blur(split, small);
                CellArt.Blur(front, small);
            }
        }

        /// <summary>
        /// Six throws for StageNeedles: the surface, the offset along it, and the flight direction
        /// in degrees (0 is right, -90 is down).
        /// </summary>
        static readonly (Surface surface, float offset, float direction)[] Layout =
        {
            (Surface.RightWall, 2.6f, 0),
            (Surface.FloorFromHornet, -6.5f, -135),
            (Surface.FloorFromRight, -2.4f, -50),
            (Surface.RightWall, 3.9f, 15),
            (Surface.FloorFromRight, -5.5f, -75),
            (Surface.RightWall, 0.9f, -8),
        };

        // The glass hexagon's six corners as fractions of its rect, counted from the top
        // (top, upper right, lower right, bottom, lower left, upper left).
        internal static readonly Vector2[] CellCorners =
        {
            new Vector2(0.500f, 0.007f), new Vector2(1.000f, 0.310f), new Vector2(1.000f, 0.700f),
            new Vector2(0.500f, 0.993f), new Vector2(0.000f, 0.700f), new Vector2(0.000f, 0.310f),
        };

        /// <summary>A needle's tip off a frame's bounds, drawn right or flipped; NaN if there are none.</summary>
        internal static float TipOf(tk2dSpriteAnimationFrame f, bool drawnRight)
        {
            // Rejects a missing frame or a sprite id outside its collection before it indexes
            // spriteDefinitions.
            if (f == null || f.spriteCollection == null || f.spriteId < 0 ||
                f.spriteId >= f.spriteCollection.spriteDefinitions.Length) return float.NaN;
            var urand = f.spriteCollection.spriteDefinitions[f.spriteId].boundsData;
            if (urand == null || urand.Length < 2) return float.NaN; // no bounds: the caller's estimate stands
            // boundsData[0].x is the drawing's centre and [1].x its width. Drawn right, the tip is
            // the right edge; flipped, it is the mirrored left edge. Centre 0.3 and width 2.4 give
            // 0.3 + 1.2 = 1.5 drawn right and -(0.3 - 1.2) = 0.9 flipped.
            return drawnRight ? urand[0].x + urand[1].x / 2f : -(urand[0].x - urand[1].x / 2f);
        }

        internal static class PrinceLane
        {
            /// <summary>
            /// A scene-object path in room RigRoom. Want registers it with Shelf, and PrinceBeam
            /// later fetches it from Shelf by the same path.
            /// </summary>
            internal const string RigPath = "Boss Scene/Dancer Control/Dive Patterns/Ptn Set 1/Pattern 1/clover_dancer_fast_charge";
            internal const string RigRoom = "Clover_10";

            public static void Want() => Shelf.WantObject(RigPath, new[] { RigRoom });
        }

        private static class GlassCell
        {
            internal const string CellSprite = "hive_extras_living_0009_Layer-29";
            internal const string LightSprite = "hive_light_effect";

            /// <summary>
            /// Caches a sprite and its renderer's shared material by sprite name, for the whole
            /// process.
            /// </summary>
            static readonly Dictionary<string, (Sprite, Material)> found = new();

            // A result sticks once found, while a null doesn't: the sprite may load after a read already came empty.
            internal static (Sprite spr, Material mat) Find(string name)
            {
                // A Unity object that has been destroyed compares equal to null, so a stale cached
                // entry also triggers a fresh search.
                if (found.TryGetValue(name, out var hit) && hit.Item1 != null) return hit;
                // FindObjectsOfTypeAll also returns inactive objects. The first matching renderer
                // in a valid scene wins, and its material comes along with the sprite.
                foreach (var rend in Resources.FindObjectsOfTypeAll<SpriteRenderer>())
                    if (rend != null && rend.sprite != null && rend.sprite.name == name &&
                        rend.gameObject.scene.IsValid()) // scene instance, not the Resources-loaded copy
                    { found[name] = (rend.sprite, rend.sharedMaterial); return (rend.sprite, rend.sharedMaterial); }
                return (null, null);
            }
        }

        /// <summary>
        /// Per-needle state for one Run. Index is its creation order and Hex the edge it lands
        /// on; the angle fields are in degrees and the times are in Run.T seconds.
        /// </summary>
        private sealed class PinState
        {
            public int Index;
            /// <summary>
            /// Edge index into the hexagon: the needle's post lies on the edge from corner Hex to
            /// corner Hex + 1.
            /// </summary>
            public int Hex;
            public Phase Phase;
            public Shot Stuck;
            public NeedleLook Look;
            public float StartAt;
            public float PhaseAt;
            public float TearV;
            public float Tilt;
            /// <summary>
            /// The needle's angle when its current phase began. Tear and Sweep ease away from it.
            /// </summary>
            public float A0;
            public float SweepT;
            /// <summary>
            /// The sweep's turn from A0 to the aim, taken as a raw difference of normalised angles.
            /// Sweep adds the aim's later drift to it.
            /// </summary>
            public float AimRaw0;
            public float Aim0;
            public float Settle;
            public float StepAcc;
            public Vector2 Pos;
            public Vector2 P0;
            public Vector2 Dir;
            public float Angle;
            /// <summary>
            /// Stays -1 until the sweep ends. Run.Tick waits for every pin to set it.
            /// </summary>
            public float Arrived = -1f;
            /// <summary>
            /// -1 means no settle is running; 0–3 index SettleShape during the four frames after
            /// arrival.
            /// </summary>
            public int SettleFrames = -1;
        }

        /// <summary>
        /// Drives one bind from start to end. Tick advances T, moves the needles, poses the boss
        /// and steps the glass. Fire and End stay at 99 until every needle has arrived, and code
        /// checks Fire &lt; 90 to tell whether it has been set.
        /// </summary>
        internal sealed class Run
        {
            /// <summary>
            /// 10 frames at 60 fps; BodyAt's third pose starts here.
            /// </summary>
            const float Tp = 0.16666667f;
            /// <summary>
            /// Tear motion advances in fixed 0.02 s steps, so the distance torn out does not depend
            /// on frame rate.
            /// </summary>
            const float Step = 0.02f;
            /// <summary>
            /// Time from the last needle's arrival to the cell counting as whole. It also pushes
            /// Fire later.
            /// </summary>
            const float Form = 0.25f;
            /// <summary>
            /// The curse sound starts this much earlier than its nominal time.
            /// </summary>
            const float CurseOnset = 0.038f;
            /// <summary>
            /// Settle offset for the four frames after arrival, as fractions of PinState.Settle: up to
            /// the full swing and back.
            /// </summary>
            static readonly float[] SettleShape = { 0.6f, 1f, 0.55f, 0.2f };

            readonly NeedleConduction m;
            readonly Kit k;
            readonly tk2dSpriteAnimationFrame settled;
            readonly tk2dSpriteAnimationFrame flyFrame;
            readonly float stuckAhead;
            readonly List<PinState> pins = new List<PinState>();
            readonly BindSettings bind;

            /// <summary>
            /// -1 so that the first Body call always sets a frame.
            /// </summary>
            int shown = -1;
            bool flung;
            bool recoiled;
            bool shattered;
            bool faced;
            /// <summary>
            /// The time the last needle arrived, or -1 until all have.
            /// </summary>
            float allIn = -1f;
            Glass glass;

            public float T;
            public float Fire = 99f;
            public float End = 99f;

            float activatedAt = -1f;
            bool activated;
            bool shapeSet;
            bool cellWhole;
            bool needlesGone;
            bool needlesSunk;
            bool needlesCarried;
            int sweeps;
            int lands;
            bool thunkPlayed;
            bool cursePlayed;
            /// <summary>
            /// The hero-height lift applied to the cell's centre, or -1 before StepLift first runs.
            /// HeroMiddle falls back to bind.Up while it is -1.
            /// </summary>
            float liftNow = -1f;
            /// <summary>
            /// The lift captured at activation, from which the exit steps lower it.
            /// </summary>
            float liftAtCut = -1f;

            /// <summary>
            /// True only once every needle is Gone and the glass has been removed after activation.
            /// </summary>
            public bool Done => pins.All(p => p.Phase == Phase.Gone) && shattered;

            void PlayCue(string clip, Vector3 at, float volume, string what) => Hear(clip, at, 1f, volume);

            public Run(NeedleConduction m, Kit k, List<Shot> found, tk2dSpriteAnimationFrame settled,
                tk2dSpriteAnimationFrame flyFrame, float stuckAhead, BindSettings bind)
            {
                this.m = m;
                this.k = k;
                this.settled = settled;
                this.flyFrame = flyFrame;
                this.stuckAhead = stuckAhead;
                this.bind = bind;

                // The glass has to exist before needles are matched, because Post reads the
                // glass's Rim corners.
                using (Clock.Time(""))
                    glass = new Glass(k, HeroMiddle(), bind.Scale,
                        HeroController.instance != null ? HeroController.instance.GetComponent<MeshRenderer>() : null);
                using (Clock.Time(""))
                    glass.Seal(bind);

                // One pin per edge, with Hex equal to Index, so pin i lands on the edge from
                // corner i to corner i + 1.
                for (int i = 0; i < MaxCounters; i++)
                    pins.Add(new PinState { Index = i, Hex = i });

                // Greedy matching: each pin in turn takes the remaining sting nearest its post,
                // and no sting is used twice. Pin 0 gets its nearest sting; later pins choose from
                // what is left. A pin left without a sting tears in from below its post instead.
                var left = found.ToList();
                foreach (var pin in pins)
                {
                    var post = Post(pin);
                    var nearest = left.OrderBy(s => Vector2.Distance(s.transform.position, post)).FirstOrDefault();
                    if (nearest != null)
                    {
                        pin.Stuck = nearest;
                        left.Remove(nearest);
                    }
                }
                // Keeps the chosen stings in place until they are torn out. Drop restores CanBreak
                // for any still untorn.
                foreach (var pin in pins)
                    if (pin.Stuck != null) pin.Stuck.CanBreak = false;

                // Wait tears a pin once T ≥ 1/30 + StartAt, so tears begin between 0.067 s and
                // 0.147 s, staggered at random.
                const float start = 0.033333335f;
                foreach (var pin in pins)
                    pin.StartAt = start + UnityEngine.Random.Range(0f, 0.08f);
            }

            Vector2 Hero()
            {
                var hero = HeroController.instance;
                // Falls back to the Kit's copy of the hero position when no HeroController exists.
                return hero != null ? (Vector2)hero.transform.position : (Vector2)k.HeroPos;
            }

            /// <summary>
            /// The point the cell sits on: the hero's body middle raised by the lift. Without a
            /// collider it adds 0.05 more to the transform position.
            /// </summary>
            Vector2 HeroMiddle()
            {
                var hero = HeroController.instance;
                float up = liftNow >= 0f ? liftNow : bind.Up;
                if (hero != null && hero.GetComponent<Collider2D>() is Collider2D body)
                    return BodyMiddle(hero, body) + new Vector2(0f, up);
                return Hero() + new Vector2(0f, up + 0.05f);
            }

            /// <summary>
            /// Keeps the collider centre's offset from the rigidbody but anchors it to the
            /// transform. The point therefore follows where the hero is drawn, not the physics
            /// position.
            /// </summary>
            static Vector2 BodyMiddle(HeroController h, Collider2D c)
            {
                var rb = h.GetComponent<Rigidbody2D>();
                if (rb == null) return c.bounds.center;
                return (Vector2)h.transform.position + ((Vector2)c.bounds.center - rb.position);
            }

            /// <summary>
            /// Scale for a needle so its drawing covers 90% of its edge, clamped to 0.6–1.6. A side
            /// of 3.0 with a drawing length of 2.5 gives 0.9 × 3 / 2.5 = 1.08. Without glass, a
            /// 3.6-unit span is assumed and clamped to 1–1.4.
            /// </summary>
            float HexStretch(int edge = 0)
            {
                if (settled == null) return 1f;
                if (glass != null)
                {
                    float side = Vector2.Distance(glass.Rim[edge % 6], glass.Rim[(edge + 1) % 6]);
                    return Mathf.Clamp(0.9f * side / Mathf.Max(0.1f, DrawingLength(settled)), 0.6f, 1.6f);
                }
                return Mathf.Clamp(3.6f / Mathf.Max(0.1f, DrawingLength(settled)), 1f, 1.4f);
            }

            /// <summary>
            /// The drawing's width from its bounds, or 2.83 when bounds are missing.
            /// </summary>
            static float DrawingLength(tk2dSpriteAnimationFrame f)
            {
                if (f.spriteCollection == null || f.spriteId < 0 ||
                    f.spriteId >= f.spriteCollection.spriteDefinitions.Length) return 2.83f;
                var bounds = f.spriteCollection.spriteDefinitions[f.spriteId].boundsData;
                if (bounds == null || bounds.Length <= 1) return 2.83f;
                return Mathf.Abs(bounds[1].x);
            }

            /// <summary>
            /// How far ahead of its origin the needle drawing's centre lies, scaled by HexStretch.
            /// Post uses it to centre each drawing on its edge.
            /// </summary>
            float MidAhead(int edge = 0)
            {
                var bounds = settled != null && settled.spriteCollection != null
                    ? settled.spriteCollection.spriteDefinitions[settled.spriteId].boundsData
                    : null;
                float ahead = bounds != null && bounds.Length != 0 ? bounds[0].x : stuckAhead - StuckTip;
                return ahead * HexStretch(edge);
            }

            Vector2 HexCentre()
            {
                // With no glass, the centre is 4.3 above the floor at the boss's x.
                if (glass == null) return new Vector2(k.Self.transform.position.x, k.Floor + 0.3f + 4f);
                return glass.Centre;
            }

            Vector2 Corner(int i)
            {
                // With no glass, a regular hexagon of radius 4 starts at the top and steps 60°
                // clockwise: corner 1 lies at 30°.
                if (glass == null) return HexCentre() + NeedleConduction.Dir(90f - 60f * i) * 4f;
                // The wrap lets callers pass Hex + 1 = 6 (back to 0) or a negative index.
                return glass.Rim[(i % 6 + 6) % 6];
            }

            /// <summary>
            /// Where a needle's origin goes so that its drawing centre sits on the edge's midpoint.
            /// For an edge from (0,0) to (4,0) with MidAhead 1, the post is (2,0) - (1,0) = (1,0).
            /// </summary>
            Vector2 Post(PinState p)
            {
                var a = Corner(p.Hex);
                var b = Corner(p.Hex + 1);
                var along = (b - a).normalized;
                return (a + b) / 2f - along * MidAhead(p.Hex);
            }

            /// <summary>
            /// The needle points along its edge from corner Hex toward Hex + 1, clockwise around
            /// the shape.
            /// </summary>
            float AimOf(PinState p) => AngleOf(Corner(p.Hex + 1) - Corner(p.Hex));

            void Make(PinState p)
            {
                var go = new GameObject($"Vespa Sig41 Needle {p.Index}");
                var look = go.AddComponent<NeedleLook>();
                look.Build(settled, flyFrame, k.Self.GetComponent<MeshRenderer>());
                p.Look = look;
            }

            /// <summary>
            /// Starts a needle's tear. A stuck sting hands over its pose and moves backwards out of
            /// its surface, and it is destroyed once its thunk effect has been placed at its tip. A
            /// pin with no sting appears 1.5 below its post, already aimed, and moves down.
            /// </summary>
            void Tear(PinState p)
            {
                Make(p);
                if (p.Stuck != null)
                {
                    float angle = p.Stuck.transform.eulerAngles.z;
                    p.Pos = p.Stuck.transform.position;
                    p.Angle = angle;
                    p.Dir = -NeedleConduction.Dir(angle);
                    var spit = new GameObject("Vespa Sig41 Spit");
                    // The effect sits at the sting's tip, stuckAhead along its facing, and the
                    // recipe is flipped by which way the sting points.
                    spit.transform.position = p.Stuck.transform.position + (Vector3)(NeedleConduction.Dir(angle) * stuckAhead);
                    var player = Recipe.Play("vespa.sting.thunk", spit.transform, NeedleConduction.Dir(angle).x >= 0f);
                    if (player != null) player.BaseTurn = angle;
                    UnityEngine.Object.Destroy(spit, 2f);
                    UnityEngine.Object.Destroy(p.Stuck.gameObject);
                    p.Stuck = null;
                }
                else
                {
                    p.Pos = Post(p) + new Vector2(0f, -1.5f);
                    p.Angle = AimOf(p);
                    p.Dir = Vector2.down;
                }
                // Each tear twists 15° one way or the other, chosen at random.
                p.Tilt = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * 15f;
                p.A0 = p.Angle;
                // The starting tear speed, braked in StepNeedle.
                p.TearV = m.snapTearSpeed.Value;
                p.StepAcc = 0f;
                p.Phase = Phase.Tear;
                p.PhaseAt = T;
                p.Look?.Drawing(true);
                p.Look?.Place(p.Pos, p.Angle);
            }

            /// <summary>
            /// Order matters: needles move first, so the all-in check sees this frame's arrivals.
            /// Body then picks the pose from the Fire time, and BindTick uses the same T.
            /// </summary>
            public void Tick(float dt)
            {
                T += dt;
                foreach (var p in pins) StepNeedle(p, dt);
                if (allIn < 0f && pins.All(p => p.Arrived >= 0f))
                {
                    // Runs once. Fire snaps forward to the body's idle loop, which starts at Tp +
                    // 0.1 and changes every 5 frames. With allIn 0.30, formed is 0.55, (0.55 -
                    // 0.2667) / 0.0833 = 3.4 rounds up to 4, and formed becomes 0.6. The -0.001
                    // keeps a time already on a beat from moving a beat later.
                    allIn = pins.Max(p => p.Arrived);
                    float formed = allIn + Form;
                    const float firstBeat = 0.26666668f;
                    const float beat = 0.083333336f;
                    if (formed > firstBeat)
                        formed = firstBeat + Mathf.Ceil((formed - firstBeat) / beat - 0.001f) * beat;
                    Fire = formed + bind.ShapeHold;
                    // 50 frames at 60 fps after Fire.
                    End = Fire + 0.8333333f;
                }
                Body();
                if (glass != null) BindTick();
            }

            void StepNeedle(PinState p, float dt)
            {
                // A held needle whose look has been destroyed (by Sink or Fall) counts as
                // finished.
                if (p.Phase == Phase.Hold && p.Look == null)
                {
                    p.Phase = Phase.Gone;
                    return;
                }
                switch (p.Phase)
                {
                    case Phase.Wait:
                        // Waits for its staggered start, then tears.
                        if (T >= 0.03333333f + p.StartAt) Tear(p);
                        return;

                    case Phase.Tear:
                    {
                        float brake = m.snapTearBrake.Value;
                        float length = Mathf.Max(0.016666668f, m.snapTearSeconds.Value);
                        p.StepAcc += dt;
                        while (p.StepAcc >= Step)
                        {
                            p.StepAcc -= Step;
                            p.Pos += p.Dir * p.TearV * Step;
                            p.TearV *= brake;
                        }
                        float u = Mathf.Clamp01((T - p.PhaseAt) / length);
                        // The tilt eases in with OutSine over the tear, independently of the
                        // position steps.
                        p.Angle = p.A0 + p.Tilt * OutSine(u);
                        p.Look?.Place(p.Pos, p.Angle);
                        if (u < 1f) return;

                        // The sweep always lasts SweepT, at least 1/30 s, whatever its distance.
                        p.Phase = Phase.Sweep;
                        p.PhaseAt = T;
                        p.P0 = p.Pos;
                        p.SweepT = Mathf.Max(0.033333335f, m.snapSweepSeconds.Value);
                        p.A0 = p.Angle;
                        p.Aim0 = AimOf(p);
                        // Not wrapped to ±180, so a needle may turn the long way round: A0 350
                        // with aim 10 gives 10 - 350 = -340.
                        p.AimRaw0 = Norm360(p.Aim0) - Norm360(p.A0);
                        sweeps++;
                        // Sounds mark the first and the last needle to set off.
                        if (sweeps == 1)
                            PlayCue("silk_boss_needle_throw_1", p.Pos, 0.29f * bind.NeedleVolume, $"set off 1 of {pins.Count}");
                        else if (sweeps == pins.Count)
                            PlayCue("silk_boss_needle_throw_2", p.Pos, 0.25f * bind.NeedleVolume, $"set off {pins.Count} of {pins.Count}");
                        return;
                    }

                    case Phase.Sweep:
                    {
                        // The post is recomputed every frame because the glass follows the hero.
                        var post = Post(p);
                        float u = Mathf.Clamp01((T - p.PhaseAt) / p.SweepT);
                        float eased = InOutQuad(u);
                        p.Pos = p.P0 + (post - p.P0) * eased;
                        float aim = AimOf(p);
                        // Adds the aim's drift since the sweep began, so the turn still ends on
                        // the current aim.
                        float turn = p.AimRaw0 + Mathf.DeltaAngle(p.Aim0, aim);
                        p.Angle = p.A0 + turn * eased;
                        if (u >= 1f)
                        {
                            p.Phase = Phase.Hold;
                            p.Arrived = T;
                            p.Angle = aim;
                            // Swings past the aim in the direction of the turn, by 4% of the turn
                            // capped at settleDeg. A turn of 120 gives 4.8; a turn of -340 gives
                            // -min(6, 13.6) = -6.
                            p.Settle = Mathf.Sign(turn) * Mathf.Min(m.settleDeg.Value, 0.04f * Mathf.Abs(turn));
                            p.SettleFrames = 0;
                            p.Look?.Drawing(false);
                            Arrive(p);
                        }
                        p.Look?.Place(p.Pos, p.Angle);
                        return;
                    }

                    // Pinned to its moving post, and turning toward the current aim at up to 360°
                    // per second.
                    case Phase.Hold:
                    {
                        p.Pos = Post(p);
                        p.Angle = Mathf.MoveTowardsAngle(p.Angle, AimOf(p), 360f * dt);
                        float settle = 0f;
                        if (p.SettleFrames >= 0)
                        {
                            // Counts frames, not seconds. With Settle 4.8 the offsets are 2.88,
                            // 4.8, 2.64 and 0.96, then SettleFrames returns to -1.
                            settle = p.SettleFrames < SettleShape.Length ? SettleShape[p.SettleFrames] * p.Settle : 0f;
                            p.SettleFrames = p.SettleFrames < SettleShape.Length ? p.SettleFrames + 1 : -1;
                        }
                        p.Look?.Place(p.Pos, p.Angle + settle);
                        return;
                    }

                    default:
                        return;
                }
            }

            /// <summary>
            /// Impact sounds on the first, third and last landing; pins.Count is six.
            /// </summary>
            void Arrive(PinState p)
            {
                lands++;
                if (lands == 1)
                    PlayCue("silk_boss_needle_impact_1", p.Pos, 0.3f * bind.NeedleVolume, $"landed 1 of {pins.Count}");
                else if (lands == 3)
                    PlayCue("silk_boss_needle_impact_2", p.Pos, 0.31f * bind.NeedleVolume, $"landed 3 of {pins.Count}");
                else if (lands == pins.Count)
                    PlayCue("silk_boss_needle_impact_3", p.Pos, 0.34f * bind.NeedleVolume, $"landed {pins.Count} of {pins.Count}");
            }

            /// <summary>
            /// Sets the boss's frame only when it changes. Facing the hero happens once, at the
            /// first frame from 18 on. The push happens once, the first time frame 6 shows.
            /// </summary>
            void Body()
            {
                int frame = BodyAt(T);
                if (frame == shown) return;
                if (frame >= 18 && !faced)
                {
                    faced = true;
                    k.FaceHero(true);
                }
                shown = frame;
                k.Hold("Sig Frames", frame);
                if (frame == 6 && !flung)
                {
                    flung = true;
                    if (!recoiled)
                    {
                        recoiled = true;
                        k.Mover.Push(-k.HeroSide * 4f, 0f, 0.6f, 1f);
                    }
                }
            }

            /// <summary>
            /// Timeline: frame 0 until 5 frames in, 1 until 10, 2 until 16, then an idle loop of 3,
            /// 2, 1. From Fire - ShapeHold it shows 4, and 5 for the last 5 frames before Fire.
            /// </summary>
            int BodyAt(float t)
            {
                if (t < 0.083333336f) return 0;
                if (t < Tp) return 1;
                if (t < 0.26666668f) return 2;
                if (Fire < 90f)
                {
                    if (t >= Fire)
                    {
                        // After Fire, counted in 60 fps frames: 6 for 8 frames, 8 until 20, 7
                        // until 24, then 11 for lean frames (at least one), then 24, 25, 26 at 5
                        // frames each. With lean 3, frames 24–26 show 11 and 24 starts at frame
                        // 27.
                        float frames = (t - Fire) * 60f;
                        float lean = Mathf.Max(1f, bind.RecoveryLean);
                        if (frames < 8f) return 6;
                        if (frames < 20f) return 8;
                        if (frames < 24f) return 7;
                        if (frames < 24f + lean) return 11;
                        return 24 + (int)((frames - 24f - lean) / 5f) % 3;
                    }
                    if (t >= Fire - 0.083333336f) return 5;
                    if (t >= Fire - bind.ShapeHold) return 4;
                }
                // The idle loop advances every 5 frames from 0.2667 s: at t = 0.30, (0.30 -
                // 0.2667) / 0.0833 = 0.4 gives index 0 and frame 3.
                return new[] { 3, 2, 1 }[(int)((t - Tp - 0.1f) / 0.083333336f) % 3];
            }

            /// <summary>
            /// Sets how far above the body middle the cell sits. The target is the renderer's top
            /// minus the body middle minus 1.41, clamped between bind.UpAir and bind.Up.
            /// </summary>
            void StepLift()
            {
                var hero = HeroController.instance;
                float want = bind.Up;
                if (hero != null && hero.GetComponent<Collider2D>() is Collider2D body &&
                    hero.GetComponent<MeshRenderer>() is MeshRenderer look)
                    want = Mathf.Clamp(look.bounds.max.y - BodyMiddle(hero, body).y - 1.41f, bind.UpAir, bind.Up);

                // After activation the lift holds for 0.067 s, then steps to 0.25 in quarters.
                // Step s gives (s + 1) / 4 of the way, and the last step is reached 0.75 × Exit
                // after the hold.
                if (activated)
                {
                    if (liftAtCut < 0f) liftAtCut = liftNow >= 0f ? liftNow : want;
                    float since = T - activatedAt;
                    int step = since < 0.067f
                        ? -1
                        : Mathf.Clamp(Mathf.FloorToInt((since - 0.067f) / Mathf.Max(0.01f, bind.Exit) * 4f), 0, 3);
                    liftNow = step < 0 ? liftAtCut : Mathf.Lerp(liftAtCut, 0.25f, (step + 1) / 4f);
                    return;
                }
                // The first value is taken directly, without easing.
                if (liftNow < 0f)
                {
                    liftNow = want;
                    return;
                }
                // Every other frame, and only when off by at least 0.12, the lift moves at most
                // 0.2 toward the target. Small changes are ignored.
                if (Time.frameCount % 2 == 0 && Mathf.Abs(want - liftNow) >= 0.12f)
                    liftNow = Mathf.MoveTowards(liftNow, want, 0.2f);
            }

            /// <summary>
            /// Runs each Tick while the glass exists. It keeps the cell on the hero and fires each
            /// stage once, guarded by its flag, at fixed times after allIn and after activation.
            /// </summary>
            void BindTick()
            {
                StepLift();
                var middle = HeroMiddle();
                if (glass != null)
                {
                    glass.Glue(middle);
                    // Registers the late follow once, so the cell is also placed after every
                    // Update has moved the hero.
                    if (glass.Follow == null) glass.FollowOn(HeroMiddle);
                }
                float sinceIn = allIn >= 0f ? T - allIn : -1f;
                Vector3 at = glass != null ? (Vector3)glass.Centre : (Vector3)middle;

                // On the first tick after all needles are in, they move above the hero and flash
                // white.
                if (allIn >= 0f && !shapeSet)
                {
                    shapeSet = true;
                    foreach (var p in pins) p.Look?.OnTop();
                    foreach (var p in pins) p.Look?.Flash();
                }
                const float sinkAfter = 0.05f;
                // 0.05 s after all are in, the rim starts following the cell's scale and the
                // needles start sinking (NeedleLook destroys them 0.15 s later).
                if (shapeSet && !needlesSunk && sinceIn >= sinkAfter)
                {
                    needlesSunk = true;
                    if (glass != null) glass.RimFollows = true;
                    foreach (var p in pins) p.Look?.Sink();
                }
                // 0.22 s after all are in, every pin is marked Gone, whether or not its look is
                // already destroyed.
                if (needlesSunk && !needlesGone && sinceIn >= sinkAfter + 0.17f)
                {
                    needlesGone = true;
                    foreach (var p in pins) p.Phase = Phase.Gone;
                }
                if (shapeSet && !cellWhole && sinceIn >= Form) cellWhole = true;

                // Fires once at Fire. Missing health is max minus current, and the mask
                // restriction is skipped when the hero is at full health.
                if (!activated && Fire < 90f && T >= Fire)
                {
                    activated = true;
                    activatedAt = T;
                    int missing = 0;
                    if (PlayerData.instance != null)
                        missing = PlayerData.instance.CurrentMaxHealth - PlayerData.instance.health;
                    if (missing > 0) Restrict.Masks(k, missing);
                    glass?.Glow();
                    Vignette.HitEffects(k);
                }
                if (activated)
                {
                    float since = T - activatedAt;
                    // The thunk plays ThunkAt after activation, and the curse plays CurseAfter
                    // after that, minus CurseOnset.
                    if (!thunkPlayed && since >= bind.ThunkAt)
                    {
                        thunkPlayed = true;
                        PlayCue("understore_big_plate_gate_lock_hit_ground", at, bind.ThunkVolume, "thunk on the full close");
                    }
                    if (!cursePlayed && since >= bind.ThunkAt + bind.CurseAfter - CurseOnset)
                    {
                        cursePlayed = true;
                        PlayCue("ui_hud_change_cursed_spool", at, bind.CurseVolume, "curse after the thunk");
                    }
                }
                // Both clocks are -1 until their stage has begun.
                glass?.SealTick(sinceIn, activated ? T - activatedAt : -1f);

                // Reparents the needle looks under the glass root, keeping their world pose, so
                // they move and scale with the cell. Destroying the root later takes them too.
                if (needlesSunk && !needlesCarried)
                {
                    var root = glass?.RootT;
                    if (root != null)
                    {
                        needlesCarried = true;
                        foreach (var p in pins)
                            if (p.Look != null) p.Look.transform.SetParent(root, true);
                    }
                }
                // The glass is removed 1/30 s after the exit window ends, which also completes
                // Done.
                if (activated && T - activatedAt >= 0.067f + bind.Exit + 0.033333335f)
                {
                    glass?.Gone();
                    glass = null;
                    shattered = true;
                }
            }

            /// <summary>
            /// Cancels the run: untorn stings may break again, live looks fall away, and the glass
            /// is destroyed.
            /// </summary>
            public void Drop(string why)
            {
                foreach (var p in pins)
                {
                    if (p.Stuck != null) p.Stuck.CanBreak = true;
                    if (p.Phase != Phase.Gone)
                    {
                        p.Look?.Fall();
                        p.Phase = Phase.Gone;
                    }
                }
                glass?.Gone();
                glass = null;
            }
        }

        /// <summary>
        /// A needle's look: a child tk2d sprite that Run places each tick. Its own LateUpdate
        /// draws the trail and runs the flash, sink and fall timers.
        /// </summary>
        internal sealed class NeedleLook : MonoBehaviour
        {
            /// <summary>
            /// Trail ghosts are made at 90 per second, each lasting 0.3 s.
            /// </summary>
            const float TrailRate = 90f;
            const float TrailLife = 0.3f;
            const float TrailAlpha = 0.222f;
            static readonly Color TrailColour = new Color(0.912f, 0.789f, 0.57f, 1f);

            tk2dSprite fill;
            tk2dSpriteCollectionData coll;
            Vector2 fallV;
            float spin;
            bool flyingNow;
            float trailAcc;
            bool trailWas;
            bool trailHasLast;
            Vector3 trailLastPos;
            Vector3 trailLastScale;
            Quaternion trailLastRot;
            int settledId = -1;
            int flyId = -1;
            float whiteT = -1f;
            float fallT = -1f;
            float sinkT = -1f;
            readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

            /// <summary>
            /// With no settled frame nothing is built, and fill stays null, so the other methods
            /// skip drawing.
            /// </summary>
            public void Build(tk2dSpriteAnimationFrame settled, tk2dSpriteAnimationFrame fly, Renderer her)
            {
                if (settled == null) return;
                coll = settled.spriteCollection;
                settledId = settled.spriteId;
                // The fly frame is used only when it shares the settled frame's collection;
                // otherwise the settled sprite is drawn in flight too.
                flyId = fly != null && fly.spriteCollection == coll ? fly.spriteId : settledId;
                var go = new GameObject("Fill");
                go.transform.SetParent(transform, false);
                fill = tk2dBaseSprite.AddComponent<tk2dSprite>(go, coll, settledId);
                var mr = go.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    // Draws on her sorting layer at order 0.
                    if (her != null) mr.sortingLayerID = her.sortingLayerID;
                    mr.sortingOrder = 0;
                }
                fill.color = Color.white;
            }

            /// <summary>
            /// Sets the flash colour and amount through a property block, so the shared material is
            /// left unchanged. The block is read first, so its other properties are kept.
            /// </summary>
            void Flat(tk2dSprite s, Color c, float amount)
            {
                if (s == null) return;
                var mr = s.GetComponent<MeshRenderer>();
                if (mr == null) return;
                mr.GetPropertyBlock(block);
                block.SetColor("_FlashColor", c);
                block.SetFloat("_FlashAmount", amount);
                mr.SetPropertyBlock(block);
            }

            public void Drawing(bool flying)
            {
                flyingNow = flying;
                int id = flying ? flyId : settledId;
                if (fill != null && id >= 0 && fill.spriteId != id) fill.SetSprite(id);
                // The flying sprite is drawn mirrored in x, and the settled one is not.
                if (fill != null) fill.transform.localScale = new Vector3(flyingNow ? -1f : 1f, 1f, 1f);
            }

            /// <summary>
            /// Flips the look vertically whenever its angle is past ±90°, so it is never drawn
            /// upside down: at 150°, |DeltaAngle| is 150 and y becomes -1.
            /// </summary>
            public void Place(Vector2 pos, float deg)
            {
                transform.position = new Vector3(pos.x, pos.y, 0.004f);
                transform.rotation = Quaternion.Euler(0f, 0f, deg);
                float flip = Mathf.Abs(Mathf.DeltaAngle(0f, deg)) > 90f ? -1f : 1f;
                transform.localScale = new Vector3(1f, flip, 1f);
            }

            public void Flash() => whiteT = 0f;

            public void Sink() => sinkT = 0f;

            /// <summary>
            /// Does nothing when no sorting layer named "Over" exists. It also reaches inactive
            /// child renderers.
            /// </summary>
            public void OnTop()
            {
                int over = SortingLayer.NameToID("Over");
                if (!SortingLayer.IsValid(over)) return;
                foreach (var mr in GetComponentsInChildren<MeshRenderer>(true))
                {
                    mr.sortingLayerID = over;
                    mr.sortingOrder = 1;
                }
            }

            /// <summary>
            /// The look then falls under -14 u/s² with a random spin of up to 500°/s, dropping
            /// about 1.75 units before LateUpdate destroys it at 0.5 s.
            /// </summary>
            public void Fall()
            {
                fallT = 0f;
                fallV = Vector2.zero;
                spin = UnityEngine.Random.Range(-500f, 500f);
            }

            /// <summary>
            /// Runs while flying and for one frame after, so the gap to the final pose is filled.
            /// Ghosts are spaced along the straight path between last frame's pose and this one.
            /// </summary>
            void Trail(float dt)
            {
                bool on = flyingNow || trailWas;
                trailWas = flyingNow;
                if (fill == null || coll == null || !on)
                {
                    trailHasLast = false;
                    trailAcc = 0f;
                    return;
                }
                var ft = fill.transform;
                var pos = ft.position;
                var scale = ft.lossyScale;
                var rot = ft.rotation;
                if (!trailHasLast)
                {
                    trailLastPos = pos;
                    trailLastRot = rot;
                    trailLastScale = scale;
                    trailHasLast = true;
                }
                // Whole ghosts are taken from an accumulator. At 60 fps each frame adds 1.5,
                // giving 1 and 2 ghosts in turn.
                trailAcc += dt * TrailRate;
                int count = Mathf.FloorToInt(trailAcc);
                trailAcc -= count;
                for (int i = 0; i < count; i++)
                {
                    // Ghosts nearer the old pose start older: with 2 ghosts, u = 0.5 starts aged
                    // dt/2 and u = 1 starts at 0.
                    float u = (i + 1f) / count;
                    Ghost.Make(coll, fill.spriteId,
                        Vector3.Lerp(trailLastPos, pos, u) + new Vector3(0f, 0f, 0.001f),
                        Quaternion.Slerp(trailLastRot, rot, u),
                        Vector3.Lerp(trailLastScale, scale, u),
                        fill.GetComponent<MeshRenderer>(),
                        (1f - u) * dt);
                }
                trailLastPos = pos;
                trailLastRot = rot;
                trailLastScale = scale;
                // After the last flying frame the pose history is dropped, so a later flight does
                // not draw a streak from here.
                if (!flyingNow) trailHasLast = false;
            }

            /// <summary>
            /// Falling overrides everything. Otherwise it handles the white flash (0.6 for the
            /// first 1/30 s) and then the sink, whose flash is set after and so replaces this
            /// frame's plain flash.
            /// </summary>
            void LateUpdate()
            {
                float dt = Time.deltaTime;
                Trail(dt);
                if (fallT >= 0f)
                {
                    fallT += dt;
                    fallV += new Vector2(0f, -14f) * dt;
                    transform.position += (Vector3)(fallV * dt);
                    transform.Rotate(0f, 0f, spin * dt);
                    if (fallT >= 0.5f) Destroy(gameObject);
                    return;
                }
                float white = whiteT >= 0f && whiteT < 0.033333335f ? 0.6f : 0f;
                if (whiteT >= 0f) whiteT += dt;
                Flat(fill, Color.white, white);
                // The sink moves in 0.05 s steps: alpha 0.85, 0.6, 0.35 with a warm flash of 0.25,
                // 0.45, 0.6, and the look is destroyed at 0.15 s.
                if (sinkT >= 0f)
                {
                    sinkT += dt;
                    int step = Mathf.FloorToInt(sinkT * 20f);
                    if (step >= 3)
                    {
                        Destroy(gameObject);
                        return;
                    }
                    if (fill != null)
                        fill.color = new Color(1f, 1f, 1f, step == 0 ? 0.85f : step == 1 ? 0.6f : 0.35f);
                    Flat(fill, new Color(1f, 0.95f, 0.8f), step == 0 ? 0.25f : step == 1 ? 0.45f : 0.6f);
                }
            }

            /// <summary>
            /// One fading copy of the needle's sprite, tinted fully with the trail colour.
            /// </summary>
            internal sealed class Ghost : MonoBehaviour
            {
                tk2dSprite s;
                float age;

                public static void Make(tk2dSpriteCollectionData coll, int id, Vector3 pos, Quaternion rot, Vector3 scale,
                    MeshRenderer like, float age)
                {
                    var go = new GameObject("Vespa Sig41 Trail");
                    go.transform.SetPositionAndRotation(pos, rot);
                    go.transform.localScale = scale;
                    var ghost = go.AddComponent<Ghost>();
                    ghost.s = tk2dBaseSprite.AddComponent<tk2dSprite>(go, coll, id);
                    ghost.age = age;
                    var mr = go.GetComponent<MeshRenderer>();
                    if (mr != null)
                    {
                        // The ghost sorts with the renderer it copies.
                        if (like != null)
                        {
                            mr.sortingLayerID = like.sortingLayerID;
                            mr.sortingOrder = like.sortingOrder;
                        }
                        var props = new MaterialPropertyBlock();
                        mr.GetPropertyBlock(props);
                        props.SetColor("_FlashColor", TrailColour);
                        props.SetFloat("_FlashAmount", 1f);
                        mr.SetPropertyBlock(props);
                    }
                    ghost.Show();
                }

                /// <summary>
                /// Fades from 1 to 0.92 over the first 53% of its life, then to 0. At age 0.15 (u
                /// 0.5), fade ≈ 1 - 0.08 × 0.943 = 0.925, so alpha ≈ 0.205.
                /// </summary>
                void Show()
                {
                    if (s == null) return;
                    float u = age / TrailLife;
                    float fade = u < 0.53f ? Mathf.Lerp(1f, 0.92f, u / 0.53f) : Mathf.Lerp(0.92f, 0f, (u - 0.53f) / 0.47f);
                    s.color = new Color(1f, 1f, 1f, TrailAlpha * fade);
                }

                void LateUpdate()
                {
                    age += Time.deltaTime;
                    if (age >= TrailLife)
                    {
                        Destroy(gameObject);
                        return;
                    }
                    Show();
                }
            }
        }

        internal static class PrinceBeam
        {
            /// <summary>
            /// Takes the material of the shelved rig's "haze2" renderer. It returns null when the
            /// rig or that child is missing.
            /// </summary>
            internal static Material ScreenMaterial()
            {
                var rig = Shelf.Get(PrinceLane.RigPath);
                if (rig == null) return null;
                foreach (var rend in rig.GetComponentsInChildren<SpriteRenderer>(true))
                    if (rend.name == "haze2" && rend.sprite != null) return rend.sharedMaterial;
                return null;
            }
        }

        /// <summary>The cell split by alpha: its translucent face and its opaque bevels. Null halves if the
        /// split fails, and the cell is then drawn whole.</summary>
        internal static class GlassSplit
        {
            /// <summary>
            /// Computed on the first call only; the result, even a null pair, is returned for every
            /// later sprite.
            /// </summary>
            static Sprite face, front;
            static bool tried;

            public static (Sprite face, Sprite rim) Get(Sprite cell)
            {
                if (tried) return (face, front);
                tried = true;
                try
                {
                    var tr = cell.textureRect; // a rect into the shared atlas page, not the whole sheet
                    var tex = cell.texture;
                    // The whole atlas texture is drawn into a temporary render target, and only
                    // the sprite's rect is read back, so the source texture need not be readable.
                    var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                        RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    Graphics.Blit(tex, rt);
                    var old = RenderTexture.active;
                    RenderTexture.active = rt;
                    var read = new Texture2D((int)tr.width, (int)tr.height, TextureFormat.RGBA32, false);
                    read.ReadPixels(new Rect(tr.x, tr.y, tr.width, tr.height), 0, 0);
                    read.Apply();
                    // Restores the previous render target before releasing the temporary one.
                    RenderTexture.active = old;
                    RenderTexture.ReleaseTemporary(rt);
                    var pixels = read.GetPixels32();
                    var here = new Color32[pixels.Length];
                    var d = new Color32[pixels.Length];
                    var (border, exterior) = (0, 0);
                    for (var q = 0; q < pixels.Length; q++)
                    {
                        var rgb = pixels[q];
                        // Alpha 240 and above goes to the bevels, 9 to 239 to the face, and 8 or
                        // less to neither. A texel of alpha 120 lands in the face.
                        if (rgb.a >= 240) { d[q] = rgb; exterior++; }
                        else if (rgb.a > 8) { here[q] = rgb; border++; }
                    }
                    UnityEngine.Object.Destroy(read);
                    // The cell's pivot as a fraction of its rect, so both halves line up with the
                    // cell.
                    var pivot = new Vector2(cell.pivot.x / cell.rect.width, cell.pivot.y / cell.rect.height);
                    face = Band(here, "Vespa glass face", cell, tr, pivot);
                    front = Band(d, "Vespa glass bevels", cell, tr, pivot);
                    VespaPlugin.Log.LogInfo(
                        $"sig42: the glass split by its alpha: {exterior} bevel px, {border} face px of {pixels.Length} ({tr.width}x{tr.height})");
                }
                catch (Exception e)
                {
                    VespaPlugin.Log.LogWarning($"sig42: the glass couldn't be split ({e.Message}): drawn whole");
                    front = null;
                    face = null;
                }
                return (face, front);
            }

            static Sprite Band(Color32[] data, string name, Sprite cell, Rect tr, Vector2 pivot)
            {
                // Same texel size and pixels-per-unit as the cell, so each half draws at the
                // cell's world size.
                var tex = new Texture2D((int)tr.width, (int)tr.height, TextureFormat.RGBA32, false) { name = name };
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels32(data);
                tex.Apply();
                var sprite = Sprite.Create(tex, new Rect(0, 0, tr.width, tr.height), pivot, cell.pixelsPerUnit);
                sprite.name = name;
                return sprite;
            }
        }

        private sealed partial class Glass
        {
            /// <summary>
            /// The cell around the hero: root carries the sprite layers, and Rim holds the six
            /// posts the needles land on. Centre and Rim are valid even when no cell sprite was
            /// found.
            /// </summary>
            readonly Kit k;
            GameObject root;
            Vector2 shake;
            Material cellMat;
            Sprite cellSprite;
            public bool RimFollows;
            int herLayer;
            int herOrder;
            public Func<Vector2> Follow;
            BindSettings bind;
            Sprite faceCrisp;
            SpriteRenderer faceFront;
            SpriteRenderer faceBack;
            SpriteRenderer rimOver;
            Sprite flash;
            Sprite soft;
            Sprite rimCrisp;
            Sprite faceSoftMid;
            Sprite faceSoftSmall;
            Sprite rimSoftMid;
            Sprite rimSoftSmall;
            bool plinth;
            /// <summary>
            /// Each rim point's offset from Centre, kept so Place can move and scale the rim.
            /// </summary>
            readonly Vector2[] rimOff = new Vector2[6];
            float scaleNow = 1f;
            public readonly Vector2[] Rim = new Vector2[6];
            float rimScale = 1f;

            public Vector2 Centre { get; private set; }
            public Vector2 Size { get; private set; }
            public Transform RootT => root != null ? root.transform : null;

            public Glass(Kit k, Vector2 centre, float scale, Renderer around)
            {
                this.k = k;
                Centre = centre;
                var (cell, mat) = GlassCell.Find(GlassCell.CellSprite);
                // A scale of 0 or below means the default of 2.4.
                float size = scale > 0f ? scale : 2.4f;
                Size = cell != null ? (Vector2)cell.bounds.size * size : new Vector2(2.14f, 3.33f) * size;
                // A 6-texel inset, converted to world units at the cell's scale.
                float inset = cell != null ? 6f / cell.pixelsPerUnit * size : 0.22f;
                // The rim is set before the sprite check, so needles still get posts without the
                // cell art. Without it, root stays null and the sprite steps do nothing.
                SetRim(CellCorners, inset);
                if (cell == null) return;
                cellSprite = cell;
                cellMat = mat;
                Renderer her = around != null ? around : k.Self.GetComponent<MeshRenderer>();
                int order = her != null ? her.sortingOrder : 0;
                root = new GameObject("Vespa Sig42 Glass");
                root.transform.position = new Vector3(Centre.x, Centre.y, 0f);
                herLayer = her != null ? her.sortingLayerID : 0;
                herOrder = order;
                rimScale = size;
            }

            // The rim's six points: the shape's corners pulled inward by the inset, the top and bottom ones further.
            void SetRim(Vector2[] corners, float inset)
            {
                // Corner fractions count y from the top, hence 0.5 - y. With Size (2, 3), corner 0
                // (0.5, 0.007) sits 1.479 above Centre; against a half of 1.5 it moves in by inset
                // × 0.986 × 1.6. The side corner (1.0, 0.31) is 1.151 away against a half of 1, so
                // it moves in by inset × 1.151.
                for (int i = 0; i < 6; i++)
                {
                    var corner = Centre + new Vector2((corners[i].x - 0.5f) * Size.x, (0.5f - corners[i].y) * Size.y);
                    var inward = Centre - corner;
                    bool tip = i == 0 || i == 3;
                    float half = tip ? Size.y / 2f : Size.x / 2f;
                    Rim[i] = corner + inward.normalized * inset * (inward.magnitude / Mathf.Max(0.01f, half)) * (tip ? 1.6f : 1f);
                    rimOff[i] = Rim[i] - Centre;
                }
            }

            public void Gone()
            {
                if (root != null) UnityEngine.Object.Destroy(root);
                root = null;
            }

            /// <summary>
            /// Once RimFollows is set, the posts scale with the cell. The root gets the same scale,
            /// so needles parented to it keep in step.
            /// </summary>
            void Place()
            {
                for (int i = 0; i < 6; i++)
                    Rim[i] = Centre + rimOff[i] * (RimFollows ? scaleNow : 1f);
                if (root != null)
                {
                    root.transform.position = new Vector3(Centre.x, Centre.y, 0f);
                    root.transform.localScale = new Vector3(scaleNow, scaleNow, 1f);
                }
            }

            public void Glue(Vector2 to)
            {
                Centre = to;
                Place();
            }

            /// <summary>
            /// Runs in the SealFollow LateUpdate, after the hero has moved this frame. Shake moves
            /// only the drawn root, not the Rim posts.
            /// </summary>
            void LateFollow()
            {
                if (root == null || Follow == null) return;
                Centre = Follow();
                Place();
                root.transform.position = new Vector3(Centre.x + shake.x, Centre.y + shake.y, 0f);
            }

            /// <summary>
            /// Adds at most one SealFollow. A later call only replaces the function.
            /// </summary>
            public void FollowOn(Func<Vector2> f)
            {
                Follow = f;
                if (root != null && root.GetComponent<SealFollow>() == null)
                    root.AddComponent<SealFollow>().G = this;
            }

            /// <summary>
            /// Texel density of the plinth relative to the cell, used to scale blur radii. It is 1
            /// when the cell art is used.
            /// </summary>
            float Res => plinth && cellSprite != null && CellArt.PlinthHeight > 0
                ? CellArt.PlinthHeight / Mathf.Max(1f, cellSprite.rect.height)
                : 1f;

            /// <summary>
            /// Picks the art: the plinth's whole, face and rim when it can be read, else the cell
            /// and its alpha split. It then builds the three layers and the blurs.
            /// </summary>
            public void Seal(BindSettings b)
            {
                if (root == null || cellSprite == null) return;
                var (face, rim) = GlassSplit.Get(cellSprite);
                flash = cellSprite;
                plinth = false;
                var (whole, pface, prim) = CellArt.PlinthParts(cellSprite, b.PlinthBand);
                var corners = CellArt.PlinthCorners;
                if (whole != null && pface != null && prim != null && corners != null)
                {
                    flash = whole;
                    face = pface;
                    rim = prim;
                    plinth = true;
                    // Keeps the height and takes the width from the plinth rim's aspect: a 100 ×
                    // 150 rim gives a width of two thirds of the height.
                    Size = new Vector2(Size.y * prim.rect.width / prim.rect.height, Size.y);
                    // A 12-texel inset at the plinth's height, converted to world units.
                    float inset = 12f / Mathf.Max(1, CellArt.PlinthHeight) * Size.y;
                    SetRim(corners, inset);
                }
                if (face == null || rim == null) return;
                bind = b;
                faceCrisp = face;
                int over = SortingLayer.NameToID("Over");
                bool onOver = SortingLayer.IsValid(over);
                // The face is drawn twice: behind the hero on her own layer, and in front on
                // "Over" when that layer exists. The rim goes above both.
                faceBack = Layer("Face Behind", face, herLayer, herOrder, 0.044f);
                faceFront = Layer("Face Over", face, onOver ? over : herLayer, onOver ? 0 : herOrder + 1, -0.004f);
                rimOver = Layer("Rim Over", rim, onOver ? over : herLayer, onOver ? 1 : herOrder + 2, -0.007f);
                rimCrisp = rim;
                // The soft blur comes from the flash sprite, which is the whole plinth when one is
                // used.
                soft = CellArt.Blur(flash ?? cellSprite, Mathf.RoundToInt(4f * Res));
                int mid = Mathf.RoundToInt(b.CloseBlurMid * Res);
                int small = Mathf.RoundToInt(b.CloseBlurSmall * Res);
                if (mid > 0)
                {
                    faceSoftMid = CellArt.Blur(face, mid);
                    rimSoftMid = CellArt.Blur(rim, mid);
                }
                if (small > 0)
                {
                    faceSoftSmall = CellArt.Blur(face, small);
                    rimSoftSmall = CellArt.Blur(rim, small);
                }
            }

            /// <summary>
            /// Starts the activation flash as its own object at the cell's centre. GlowFx keeps
            /// it on the hero with a fixed offset and destroys it when done.
            /// </summary>
            public void Glow()
            {
                if (cellSprite == null || bind == null) return;
                var go = new GameObject("Vespa Bind Glow 50");
                go.transform.position = new Vector3(Centre.x, Centre.y, 0f);
                int over = SortingLayer.NameToID("Over");
                bool onOver = SortingLayer.IsValid(over);
                // Material preference: the rig's haze material, then the additive material, then
                // the plain one.
                var screen = PrinceBeam.ScreenMaterial() ?? Art.Additive() ?? CellArt.Plain();

                SpriteRenderer GlowPart(string name, Sprite s, int ord)
                {
                    var part = new GameObject(name);
                    part.transform.SetParent(go.transform, false);
                    part.transform.localPosition = new Vector3(0f, 0f, -0.012f);
                    part.transform.localScale = new Vector3(rimScale, rimScale, 1f);
                    var sr = part.AddComponent<SpriteRenderer>();
                    sr.sprite = s;
                    if (screen != null) sr.sharedMaterial = screen;
                    if (onOver)
                    {
                        sr.sortingLayerID = over;
                        sr.sortingOrder = ord;
                    }
                    else
                    {
                        sr.sortingLayerID = herLayer;
                        sr.sortingOrder = herOrder + ord;
                    }
                    // Each part starts clear; GlowFx sets its colour from the first tick.
                    sr.color = Color.clear;
                    return sr;
                }

                var fx = go.AddComponent<GlowFx>();
                fx.B = bind;
                fx.Base = rimScale;
                fx.Stamp = GlowPart("Flash", flash ?? cellSprite, 4);
                // The bloom and glow parts exist only if the soft blur could be made.
                if (soft != null)
                {
                    fx.Bloom = GlowPart("Bloom", soft, 5);
                    fx.Soft = GlowPart("Glow", soft, 3);
                }
                fx.Begin();
                Shake.Do("SmallShake", k.Self);
                Embers(onOver ? over : herLayer, onOver ? 6 : herOrder + 6);
            }

            void Embers(int layer, int order)
            {
                // Does nothing when no embers are configured.
                if (bind == null || bind.Embers <= 0) return;
                var spec = new JObject
                {
                    ["material"] = "Particle_torch_ember_round",
                    ["rate"] = 0,
                    ["perUnit"] = 0,
                    ["jump"] = 0,
                    ["burst"] = 0,
                    ["shape"] = "circle",
                    ["radius"] = Mathf.Max(0.05f, bind.EmberBorn),
                    ["fill"] = true,
                    ["radial"] = "out",
                    ["speed"] = new JArray(Mathf.Max(0f, bind.EmberSpeedMin), Mathf.Max(bind.EmberSpeedMin, bind.EmberSpeedMax)),
                    ["life"] = new JArray(Mathf.Max(0.1f, bind.EmberLifeMin), Mathf.Max(bind.EmberLifeMin, bind.EmberLifeMax)),
                    ["grain"] = new JArray(Mathf.Max(0.05f, bind.EmberSizeMin), Mathf.Max(bind.EmberSizeMin, bind.EmberSizeMax)),
                    ["gravity"] = -bind.EmberRise,
                    ["drag"] = Mathf.Max(0f, bind.EmberDrag),
                    ["fade"] = true,
                };
                var go = new GameObject("Vespa Bind Embers 50");
                go.transform.position = new Vector3(Centre.x, Centre.y, -0.02f);
                var spray = Spray.Make(go, spec, 1f, layer, order, null);
                // If no spray could be made, its object is removed at once.
                if (spray == null)
                {
                    UnityEngine.Object.Destroy(go);
                    return;
                }
                spray.Colour = new Color(1f, 0.82f, 0.45f, Mathf.Clamp01(bind.EmberAlpha));
                // The embers come out in a single burst. The object is destroyed after the longest
                // life plus 0.3 s.
                spray.Emit(bind.Embers, null);
                var fx = go.AddComponent<EmbersFx>();
                fx.Sp = spray;
                fx.K = k;
                fx.Base = Centre.y;
                UnityEngine.Object.Destroy(go, Mathf.Max(bind.EmberLifeMin, bind.EmberLifeMax) + 0.3f);
            }

            /// <summary>
            /// A child of root at depth z, scaled like the rim. It uses the plain material, or the
            /// cell's own material when no plain one exists, and starts fully transparent.
            /// </summary>
            SpriteRenderer Layer(string name, Sprite s, int layer, int ord, float z)
            {
                var go = new GameObject(name);
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = new Vector3(0f, 0f, z);
                go.transform.localScale = new Vector3(rimScale, rimScale, 1f);
                var sr = go.AddComponent<SpriteRenderer>();
                sr.sprite = s;
                var plain = CellArt.Plain();
                if (plain != null) sr.sharedMaterial = plain;
                else if (cellMat != null) sr.sharedMaterial = cellMat;
                sr.sortingLayerID = layer;
                sr.sortingOrder = ord;
                sr.color = new Color(1f, 1f, 1f, 0f);
                return sr;
            }

            private sealed class SealFollow : MonoBehaviour
            {
                /// <summary>
                /// Lets the cell follow the hero in LateUpdate.
                /// </summary>
                public Glass G;

                void LateUpdate() => G?.LateFollow();
            }
        }

        /// <summary>
        /// Exposes a run's clock, Fire and End times, completion, ticking and cancelling, and
        /// nothing else.
        /// </summary>
        internal sealed class BindRun
        {
            readonly Run r;

            public BindRun(Run r) => this.r = r;

            public void Tick(float dt) => r.Tick(dt);
            public float T => r.T;
            public float End => r.End;
            public float Fire => r.Fire;
            public bool Done => r.Done;
            public void Drop(string why) => r.Drop(why);
        }

        internal static class CellArt
        {
            static Material plain;
            static Vector2[] plinthCorners;
            static int plinthH;
            /// <summary>
            /// Built sprites by key. A null entry records a failure, so the work is not tried
            /// again.
            /// </summary>
            static readonly Dictionary<string, Sprite> made = new Dictionary<string, Sprite>();

            internal static Material Plain()
            {
                // Created once from the built-in "Sprites/Default" shader; it stays null if that
                // shader is not found.
                if (plain == null)
                {
                    var shader = Shader.Find("Sprites/Default");
                    if (shader != null) plain = new Material(shader) { name = "Vespa bind50 plain" };
                }
                return plain;
            }

            /// <summary>
            /// Returns the sprite's texels and size. Readable textures whose rect covers the whole
            /// texture are read directly; anything else goes through a render target. On failure it
            /// logs and returns null with w and h at 0.
            /// </summary>
            internal static Color32[] Read(Sprite s, out int w, out int h)
            {
                w = h = 0;
                try
                {
                    var tr = s.textureRect;
                    var tex = s.texture;
                    if (tex is Texture2D t2 && t2.isReadable && (int)tr.width == t2.width && (int)tr.height == t2.height)
                    {
                        w = t2.width;
                        h = t2.height;
                        return t2.GetPixels32();
                    }
                    var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                        RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    Graphics.Blit(tex, rt);
                    var old = RenderTexture.active;
                    RenderTexture.active = rt;
                    var read = new Texture2D((int)tr.width, (int)tr.height, TextureFormat.RGBA32, false);
                    read.ReadPixels(new Rect(tr.x, tr.y, tr.width, tr.height), 0, 0);
                    read.Apply();
                    RenderTexture.active = old;
                    RenderTexture.ReleaseTemporary(rt);
                    w = (int)tr.width;
                    h = (int)tr.height;
                    var pixels = read.GetPixels32();
                    UnityEngine.Object.Destroy(read);
                    return pixels;
                }
                catch (Exception e)
                {
                    VespaPlugin.Log.LogWarning("bind50: " + s.name + " couldn't be read (" + e.Message + ")");
                    return null;
                }
            }

            static Sprite Make(Color32[] px, int w, int h, string name, Vector2 pivot, float ppu)
            {
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name };
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.SetPixels32(px);
                tex.Apply();
                var sprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), pivot, ppu);
                sprite.name = name;
                return sprite;
            }

            /// <summary>
            /// The pivot as a fraction of the sprite's rect.
            /// </summary>
            static Vector2 PivotOf(Sprite s) => new Vector2(s.pivot.x / s.rect.width, s.pivot.y / s.rect.height);

            /// <summary>The honey plinth cut into its whole, its face and its rim, the face fading in over
            /// <paramref name="band"/> texels from the outline; its corners are read off its rows.</summary>
            internal static (Sprite whole, Sprite face, Sprite rim) PlinthParts(Sprite cell, int band)
            {
                // A cache hit returns the stored trio. After a failure only the null whole is
                // stored, so it yields three nulls.
                string key = $"plinth {band}";
                if (made.TryGetValue(key, out var cached))
                    return (cached,
                        made.TryGetValue(key + " face", out var cachedFace) ? cachedFace : null,
                        made.TryGetValue(key + " rim", out var cachedRim) ? cachedRim : null);

                var plinth = GlassCell.Find("hive_charm_plinth_0004_1").spr;
                // A Texture2D's pixel rows start at the bottom, so index y × w + x is row y from
                // the bottom.
                var px = plinth != null ? Read(plinth, out _, out _) : null;
                if (plinth == null || px == null)
                {
                    made[key] = null;
                    VespaPlugin.Log.LogWarning("bind50: no honey plinth (hive_charm_plinth_0004_1) in the room: the cell instead");
                    return (null, null, null);
                }
                int w = (int)plinth.textureRect.width;
                int h = (int)plinth.textureRect.height;

                // the plinth itself: everything solid connected to its middle
                var inside = new bool[px.Length];
                var todo = new Stack<int>();
                // A 4-connected flood fill of texels with alpha above 128, seeded at the centre
                // texel. A transparent centre leaves nothing inside.
                int seed = h / 2 * w + w / 2;
                if (px[seed].a > 128)
                {
                    inside[seed] = true;
                    todo.Push(seed);
                }
                while (todo.Count > 0)
                {
                    int at = todo.Pop();
                    int ax = at % w, ay = at / w;
                    foreach (int next in new[]
                             {
                                 ax > 0 ? at - 1 : -1, ax < w - 1 ? at + 1 : -1,
                                 ay > 0 ? at - w : -1, ay < h - 1 ? at + w : -1,
                             })
                    {
                        if (next >= 0 && !inside[next] && px[next].a > 128)
                        {
                            inside[next] = true;
                            todo.Push(next);
                        }
                    }
                }

                // its soft outline: anything touching it
                var edge = new bool[px.Length];
                for (int q = 0; q < px.Length; q++)
                {
                    // Outline texels are non-inside texels with any alpha that touch an inside
                    // texel among their eight neighbours.
                    if (inside[q] || px[q].a == 0) continue;
                    int qx = q % w, qy = q / w;
                    for (int dy = -1; dy <= 1 && !edge[q]; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            int nx = qx + dx, ny = qy + dy;
                            if (nx >= 0 && ny >= 0 && nx < w && ny < h && inside[ny * w + nx])
                            {
                                edge[q] = true;
                                break;
                            }
                        }
                }

                int cleared = 0;
                // Everything else with alpha is cleared, removing neighbouring art inside the same
                // rect.
                for (int q = 0; q < px.Length; q++)
                    if (!inside[q] && !edge[q] && px[q].a > 0)
                    {
                        px[q] = new Color32(0, 0, 0, 0);
                        cleared++;
                    }

                // a 3-4 chamfer distance from the outline
                var dist = new int[w * h];
                // Off-image reads count as 0, so the image border acts as an outline too.
                int D(int col, int line) => col >= 0 && line >= 0 && col < w && line < h ? dist[line * w + col] : 0;
                float Sy(int row) => 1f - (row + 0.5f) / h;

                // Solid texels start far away (1 << 20) and the rest at 0. Two passes, forward and
                // backward, then give distances with orthogonal steps of 3 and diagonal steps of
                // 4, about 3 per texel.
                for (int q = 0; q < dist.Length; q++)
                    dist[q] = px[q].a > 128 ? 1 << 20 : 0;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int q = y * w + x;
                        if (dist[q] != 0)
                            dist[q] = Mathf.Min(dist[q], Mathf.Min(Mathf.Min(D(x - 1, y) + 3, D(x, y - 1) + 3),
                                Mathf.Min(D(x - 1, y - 1) + 4, D(x + 1, y - 1) + 4)));
                    }
                for (int y = h - 1; y >= 0; y--)
                    for (int x = w - 1; x >= 0; x--)
                    {
                        int q = y * w + x;
                        if (dist[q] != 0)
                            dist[q] = Mathf.Min(dist[q], Mathf.Min(Mathf.Min(D(x + 1, y) + 3, D(x, y + 1) + 3),
                                Mathf.Min(D(x + 1, y + 1) + 4, D(x - 1, y + 1) + 4)));
                    }

                var face = new Color32[px.Length];
                var rim = new Color32[px.Length];
                var whole = new Color32[px.Length];
                for (int q = 0; q < px.Length; q++)
                {
                    var c = px[q];
                    if (c.a == 0) continue;
                    // With band 2, a texel 1 in (dist 3) gives -0.5 and so 0, all rim; dist 6
                    // gives 0.5, half face; dist 9 gives 1.5 and so 1, all face. Outline texels at
                    // dist 0 fall to the rim for any band of 1 or more.
                    float inner = Mathf.Clamp01(dist[q] / 3f - band + 0.5f);
                    face[q] = new Color32(c.r, c.g, c.b, (byte)Mathf.RoundToInt(c.a * inner));
                    rim[q] = new Color32(c.r, c.g, c.b, (byte)Mathf.RoundToInt(c.a * (1f - inner)));
                    // Equals alpha × (1 - 0.75 × inner): the rim stays full and the face shows at
                    // 25%.
                    whole[q] = new Color32(c.r, c.g, c.b, (byte)Mathf.RoundToInt(c.a * (1f - inner + 0.25f * inner)));
                }

                // Solid rows are scanned bottom-up, so top ends as the highest row. The side rows
                // are the lowest and highest rows at least 97% as wide as the widest.
                int top = -1, bottom = -1, widest = 0, sideLow = -1, sideHigh = -1, left = w, right = -1;
                var rowCount = new int[h];
                for (int y = 0; y < h; y++)
                {
                    int count = 0;
                    for (int x = 0; x < w; x++)
                        if (px[y * w + x].a > 128)
                        {
                            count++;
                            left = Mathf.Min(left, x);
                            right = Mathf.Max(right, x);
                        }
                    rowCount[y] = count;
                    widest = Mathf.Max(widest, count);
                    if (count > 0)
                    {
                        if (bottom < 0) bottom = y;
                        top = y;
                    }
                }
                for (int y = 0; y < h; y++)
                    if (rowCount[y] >= 0.97f * widest)
                    {
                        if (sideLow < 0) sideLow = y;
                        sideHigh = y;
                    }

                // Sy turns a row into a fraction from the top, as CellCorners uses: with h = 100,
                // row 98 gives 1 - 98.5 / 100 = 0.015. The corners follow CellCorners' order.
                float mid = (left + right + 1) * 0.5f / w;
                plinthCorners = new[]
                {
                    new Vector2(mid, Sy(top)),
                    new Vector2((right + 1f) / w, Sy(sideHigh)),
                    new Vector2((right + 1f) / w, Sy(sideLow)),
                    new Vector2(mid, Sy(bottom)),
                    new Vector2((float)left / w, Sy(sideLow)),
                    new Vector2((float)left / w, Sy(sideHigh)),
                };
                // Read by Res and WarmBind, and kept for later cache hits along with the
                // corners.
                plinthH = h;
                // Makes the plinth as tall in world units as the cell: a 100-texel cell at 64 ppu
                // is 1.5625 units, so a 200-texel plinth gets 128 ppu.
                float ppu = h / Mathf.Max(0.01f, cell.rect.height / cell.pixelsPerUnit);
                var pivot = PivotOf(cell);
                made[key + " face"] = Make(face, w, h, "Vespa bind50 plinth face", pivot, ppu);
                made[key + " rim"] = Make(rim, w, h, "Vespa bind50 plinth rim", pivot, ppu);
                made[key] = Make(whole, w, h, "Vespa bind50 plinth whole", pivot, ppu);
                VespaPlugin.Log.LogInfo(string.Format(
                    "bind50: the plinth read: {0}x{1}, {2} texels of its neighbours cleared, its outline and bevel {3} texels, its corners top {4:0.000}, sides {5:0.000}-{6:0.000}, x {7}-{8}",
                    w, h, cleared, band, Sy(top), Sy(sideHigh), Sy(sideLow), left, right));
                return (made[key], made[key + " face"], made[key + " rim"]);
            }

            internal static Vector2[] PlinthCorners => plinthCorners;

            internal static int PlinthHeight => plinthH;

            /// <summary>A premultiplied three-pass box blur of the sprite, padded so nothing is cut; cached by name and radius.</summary>
            internal static Sprite Blur(Sprite s, int radius)
            {
                // A radius of 0 pads nothing, and each pass averages one texel, so the result is a
                // copy.
                string key = $"blur {s.name} {radius}";
                if (made.TryGetValue(key, out var done)) return done;
                var px = Read(s, out int w, out int h);
                if (px == null)
                {
                    made[key] = null;
                    return null;
                }
                // Three box passes of radius r spread colour up to 3r, so each side is padded by
                // 3r. Radius 4 turns 100 × 150 into 124 × 174.
                int pad = radius * 3;
                int W = w + 2 * pad;
                int H = h + 2 * pad;
                var buf = new float[4][];
                for (int ch = 0; ch < 4; ch++) buf[ch] = new float[W * H];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        var c = px[y * w + x];
                        // Colour is weighted by alpha before blurring, so transparent texels add
                        // no colour at the edges.
                        float alpha = c.a / 255f;
                        int q = (y + pad) * W + x + pad;
                        buf[0][q] = c.r / 255f * alpha;
                        buf[1][q] = c.g / 255f * alpha;
                        buf[2][q] = c.b / 255f * alpha;
                        buf[3][q] = alpha;
                    }

                // Each channel is blurred on its own thread with its own buffers: a horizontal
                // sliding sum into tmp, then a vertical one back into the channel, three times
                // over. Reads past an edge repeat the edge texel.
                Parallel.For(0, 4, channel =>
                {
                    var tmp = new float[W * H];
                    var src = buf[channel];
                    for (int pass = 0; pass < 3; pass++)
                    {
                        for (int row = 0; row < H; row++)
                        {
                            float sum = 0f;
                            for (int i = -radius; i <= radius; i++)
                                sum += src[row * W + Mathf.Clamp(i, 0, W - 1)];
                            for (int col = 0; col < W; col++)
                            {
                                tmp[row * W + col] = sum / (2 * radius + 1);
                                sum += src[row * W + Mathf.Min(W - 1, col + radius + 1)] - src[row * W + Mathf.Max(0, col - radius)];
                            }
                        }
                        for (int col = 0; col < W; col++)
                        {
                            float sum = 0f;
                            for (int i = -radius; i <= radius; i++)
                                sum += tmp[Mathf.Clamp(i, 0, H - 1) * W + col];
                            for (int row = 0; row < H; row++)
                            {
                                src[row * W + col] = sum / (2 * radius + 1);
                                sum += tmp[Mathf.Min(H - 1, row + radius + 1) * W + col] - tmp[Mathf.Max(0, row - radius) * W + col];
                            }
                        }
                    }
                });

                var output = new Color32[W * H];
                for (int q = 0; q < output.Length; q++)
                {
                    float alpha = buf[3][q];
                    // Near-transparent texels stay empty. Colour is divided by alpha again for the
                    // rest.
                    if (alpha <= 0.002f) continue;
                    output[q] = new Color32(
                        (byte)Mathf.Clamp(buf[0][q] / alpha * 255f, 0f, 255f),
                        (byte)Mathf.Clamp(buf[1][q] / alpha * 255f, 0f, 255f),
                        (byte)Mathf.Clamp(buf[2][q] / alpha * 255f, 0f, 255f),
                        (byte)Mathf.Clamp(alpha * 255f, 0f, 255f));
                }
                // Moves the pivot by the padding so the blurred sprite lines up with the original.
                var pivot = new Vector2((s.pivot.x + pad) / W, (s.pivot.y + pad) / H);
                return made[key] = Make(output, W, H, "Vespa bind50 " + key, pivot, s.pixelsPerUnit);
            }
        }

        private sealed class GlowFx : MonoBehaviour
        {
            static readonly Color Honey = new Color(1f, 0.85f, 0.5f, 1f);

            public BindSettings B;
            public SpriteRenderer Stamp;
            public SpriteRenderer Bloom;
            public SpriteRenderer Soft;
            public float Base = 1f;
            float t0 = -1f;
            int frame0;
            bool offSet;
            Vector2 off;

            /// <summary>
            /// Both clocks start here; the first tick runs at once so that the first frame is not
            /// drawn clear.
            /// </summary>
            public void Begin()
            {
                t0 = Time.time;
                frame0 = Time.frameCount;
                Tick();
            }

            void LateUpdate() => Tick();

            void Tick()
            {
                if (t0 < 0f || B == null) return;
                float age = Time.time - t0;
                var hero = HeroController.instance;
                if (hero != null)
                {
                    // The offset from the hero is fixed on the first tick with a hero, then kept.
                    if (!offSet)
                    {
                        offSet = true;
                        off = (Vector2)transform.position - (Vector2)hero.transform.position;
                    }
                    var at = (Vector2)hero.transform.position + off;
                    transform.position = new Vector3(at.x, at.y, transform.position.z);
                }

                // Shows white at 0.7 for the first two frames, then honey fading from 0.6 to 0
                // between 1/30 s and 0.12 s, then nothing.
                Color flash = Time.frameCount - frame0 < 2
                    ? new Color(1f, 1f, 1f, 0.7f)
                    : age < 0.12f
                        ? new Color(Honey.r, Honey.g, Honey.b, 0.6f * Mathf.Clamp01(1f - (age - 0.033333335f) / 0.08666666f))
                        : Color.clear;
                // The flash shrinks from FlashScale to 0.98125 of it over 0.12 s. Bloom follows it
                // at half alpha.
                float scale = Base * B.FlashScale * Mathf.Lerp(1f, 0.98125005f, Mathf.Clamp01(age / 0.12f));
                if (Stamp != null)
                {
                    Stamp.color = flash;
                    Stamp.transform.localScale = new Vector3(scale, scale, 1f);
                }
                if (Bloom != null)
                {
                    Bloom.color = new Color(flash.r, flash.g, flash.b, flash.a * 0.5f);
                    Bloom.transform.localScale = new Vector3(scale, scale, 1f);
                }
                if (Soft != null)
                {
                    float u = (age - 0.033333335f) / Mathf.Max(0.05f, B.GlowSeconds);
                    if (u < 0f || u >= 1f)
                    {
                        Soft.color = Color.clear;
                    }
                    else
                    {
                        // 1.57 / 1.6 is 0.98125, so the glow starts at the flash's final scale and
                        // grows or shrinks to GlowEnd. Its alpha is 0.5 × (1 - u)^1.5.
                        float glow = Base * Mathf.Lerp(B.FlashScale * 1.57f / 1.6f, B.GlowEnd, u);
                        Soft.transform.localScale = new Vector3(glow, glow, 1f);
                        Soft.color = new Color(Honey.r, Honey.g, Honey.b, 0.5f * Mathf.Pow(1f - u, 1.5f));
                    }
                }
                // Removed once both the flash and the glow are over.
                if (age > 0.12f && age > 0.033333335f + B.GlowSeconds + 0.05f)
                    Destroy(gameObject);
            }
        }

        private sealed class EmbersFx : MonoBehaviour
        {
            static readonly float[] At = { 0.6f, 1.2f, 1.8f };

            public Spray Sp;
            public Kit K;
            public float Base;
            float t;
            int told;

            void Update()
            {
                t += Time.deltaTime;
                // Calls Centre once at each of 0.6, 1.2 and 1.8 s. The loop catches up on several
                // at once after a long frame.
                while (told < At.Length && t >= At[told])
                {
                    if (Sp != null) Sp.Centre(out _);
                    told++;
                }
            }
        }

        /// <summary>
        /// A needle moves through these in order. Drop and the end of the bind jump any needle
        /// straight to Gone.
        /// </summary>
        private enum Phase { Wait, Tear, Sweep, Hold, Gone }

        /// <summary>
        /// Where a staged sting is thrown: the right wall, the floor measured from the right edge,
        /// or the floor measured from the hero.
        /// </summary>
        private enum Surface { RightWall, FloorFromRight, FloorFromHornet }
    }
}
