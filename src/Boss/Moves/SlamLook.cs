/*
 * Stages a slam attack's visuals and sounds tick by tick, building them from pieces copied out of
 * other scenes. Static Want requests the borrowed objects, atlases, animation library and clips.
 * Warm cuts and caches shared sprites once in static fields. A new SlamLook ends any previous one
 * and becomes the single current look. Frame builds everything under one root on the lock tick,
 * then drives alphas, blades, landing effects, embers, drips and a plinth-light dim until it ends
 * itself 30 ticks after the hurt tick. A clash dim captured by the static clash methods is handed
 * to the next look's FindCells, which takes over restoring it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Vespa.Boss.Moves
{
    /// <summary>
    /// The look of the slam move: a light column at the lock, falling blades under a floor mask,
    /// the stab and after pictures, wings and a reed burst at the landing, dust, embers, honey
    /// drips and the plinth lights dimmed through the move. Driven tick by tick through <see cref="Frame"/>.
    /// </summary>
    internal sealed class SlamLook
    {
        /// <summary>
        /// Divisors for the shaft's x scale in the constructor: with no column width the scale is
        /// 2.3 / 4.109375 ≈ 0.56, and with a width w it is w / GlowU.
        /// </summary>
        private static readonly float RimsU = 4.109375f;   // the column's rims in page units at its own page
        private static readonly float GlowU = 4.5562496f;  // its light, and the shaft's with it
        /// <summary>
        /// Tint of both edge lines; Frame keeps these channels and only drives alpha with the lit
        /// ramp.
        /// </summary>
        private static readonly Color EdgeTint = new Color(1f, 0.92f, 0.78f, 1f);
        private const string PhantomRoom = "Organ_01";
        private const string FocusPath = "Boss Scene/Phantom/Dragoon Focus";
        private const string ColumnPath = "phantom_dragoon_antic/light_column";
        /// <summary>
        /// Parallel to BladeHis, BladePeak and BladeMid: index d picks one piece in all four, and
        /// FindSprites keeps this order, leaving null where a name was not found.
        /// </summary>
        private static readonly string[] BladeNames = { "dragoon_blast0007", "dragoon_blast0008", "dragoon_blast0009" };
        // Each bladeburst piece's own picture: its size, and where the page puts its foot.
        private static readonly Vector2[] BladeHis = { new Vector2(1.4334301f, 1.7914001f), new Vector2(1.41129f, 1.8788501f), new Vector2(1.3891501f, 1.9663f) };
        /// <summary>
        /// Blade divides the wanted strength by this and caps at 1, so piece 2 at strength 0.4 gets
        /// alpha 0.4 / 0.937 ≈ 0.427.
        /// </summary>
        private static readonly float[] BladePeak = { 1f, 1f, 0.937f };
        /// <summary>
        /// Blade subtracts BladeMid[d] times the signed x scale from lockX, so the foot stays
        /// centred on the lock when a piece is scaled or flipped.
        /// </summary>
        private static readonly float[] BladeMid = { 0.02f, 0.147f, 0.157f };  // the foot's middle, on the centre line
        private const string BlastPath = "Boss Scene/Phantom/Dragoon Blast";
        private const string ReedRoom = "Hang_07";
        private const string TuftPath = "Song Reed Scene/Song Reeds Grand/Song Reed Grand/down_slam_generic";
        private const string SignisRoom = "Dock_09";
        internal const string SignisPath = "Boss Scene/Dock Guard Thrower/dock_spear_thrower_down_stab_burst/particle_effects";
        private const string ToolsAtlas = "Tools";
        private const string DustMaterial = "Particle_Steam";
        private const string EmberMaterial = "Particle_torch_ember_round";
        /// <summary>
        /// The point of the stab picture that Lay places on the tip, measured before scale and
        /// turn.
        /// </summary>
        private static readonly Vector2 StabPoint = new Vector2(-6.61f, 0.17f);   // the piece's hot centre, page units
        private static readonly Vector2 AfterPoint = new Vector2(-3.77f, -0.03f);
        private static readonly Color DustColour = new Color(0.7058824f, 0.69411767f, 0.69411767f, 0.3f);
        /// <summary>
        /// Brake multiplies speed by exp(-drag·t), so with ln 3 / 0.25 ≈ 4.39 the dust keeps a
        /// third of its speed after 0.25 s.
        /// </summary>
        private static readonly float DustDrag = Mathf.Log(3f) / 0.25f;
        /// <summary>
        /// ln 10 / 0.4 ≈ 5.76, so floor embers drop to a tenth of their speed in 0.4 s.
        /// </summary>
        private static readonly float FloorEmberDrag = Mathf.Log(10f) / 0.4f;
        private const string EdgeName = "lightning_bola_antic_rod";
        /// <summary>
        /// Pivot of the cut edge sprite, in pixels from its left side; CutEdge divides it by the
        /// cut width.
        /// </summary>
        private const float EdgeOut = 9.2f;
        /// <summary>
        /// Messages already logged, keyed by their full text; it is never cleared here, so each
        /// distinct message logs once for the process.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> warned = new System.Collections.Generic.HashSet<string>();

        // The column's rims and glow, in page pixels.
        private const float RimL = 25.5f;
        /// <summary>
        /// CutShaft puts the shaft pivot at (25.5 + 288.5) / 2 = 157 pixels from the cut's left
        /// side.
        /// </summary>
        private const float RimR = 288.5f;
        private const float GlowL = 11.2f;
        private const float GlowR = 302.8f;
        /// <summary>
        /// Default shaft width, used when the constructor gets no positive column width.
        /// </summary>
        private const float ShaftWide = 2.3f;
        private const float ShaftAlpha = 0.37f;
        /// <summary>
        /// Fixed y scale of the shaft; its pivot sits at the foot, so it grows upward from the
        /// floor.
        /// </summary>
        private const float ShaftSy = 6.63875f;
        private const float ShaftMiddleUp = 5.75f;
        private const float ShaftGrey = 0.9255f;
        /// <summary>
        /// CutEdge skips the first 35 rows of the edge picture and keeps at most the next 260.
        /// </summary>
        private const int EdgeRow0 = 35;
        private const int EdgeRows = 260;
        private const float EdgeSx = 1.6f;
        /// <summary>
        /// World height for EdgeRows rows: Begin sets y scale = 40 / (260 / pixelsPerUnit).
        /// </summary>
        private const float EdgeTall = 40f;
        private const float Bunch1First = 0.6f;
        /// <summary>
        /// The dim level that means original colours: tints multiply by level / 0.58, so level 0.58
        /// leaves colours unchanged and 0.32 gives about 0.55.
        /// </summary>
        private const float CombLevel = 0.58f;
        private const float StabScale = 1.4f;
        private const float StabTurn = 92.15f;
        private const float AfterAlong = 2.016f;
        private const float AfterAcross = 1.4f;
        private const float AfterTurn = 91.5f;
        private const float AfterUp = 1.2f;
        private const float AfterAlpha = 0.85f;
        private const float WingScale = 1.3f;
        /// <summary>
        /// Wings rise WingUp times WingScale, 1.4 × 1.3 = 1.82 units, above the floor.
        /// </summary>
        private const float WingUp = 1.4f;
        private const float TuftScale = 1.09f;
        private const float TuftFoot = -3.266f;
        private const float TuftMid = -0.017f;
        /// <summary>
        /// Used as a 0.01 s lead when sampling the tuft clip, as the stab's depth offset and as a
        /// small floor for divisors in the drip maths.
        /// </summary>
        private const float TuftLead = 0.01f;
        /// <summary>
        /// Per side, so each landing throws 26 dust particles.
        /// </summary>
        private const int DustPerSide = 13;
        /// <summary>
        /// Delay before a normally ended look's root is destroyed; also the life of the ember and
        /// drip emitters.
        /// </summary>
        private const float TailSeconds = 2.5f;

        /// <summary>
        /// Sprite caches shared by every look, filled by Warm and kept across scene loads through
        /// Kept.
        /// </summary>
        private static Sprite shaftSprite;
        private static Sprite edgeSprite;
        private static Sprite stabSprite;
        private static Sprite afterSprite;
        private static Sprite square;
        private static Sprite[] blades;

        /// <summary>
        /// Tick marks from the caller: lock, dive sound, landing and hurt, compared against q in
        /// Frame.
        /// </summary>
        private readonly Kit k;
        private readonly Renderer body;
        private readonly int lockAt;
        private readonly int appear;
        private readonly int landAt;
        private readonly int hurtAt;
        /// <summary>
        /// Fixed on the lock tick by Begin; every later effect is placed from these, even if she
        /// moves.
        /// </summary>
        private float lockX;
        private float floorY;
        private float z;
        private GameObject root;
        private SpriteRenderer shaft;
        private SpriteRenderer edgeL;
        private SpriteRenderer edgeR;
        private SpriteRenderer fallBlade;
        private SpriteRenderer spike1;
        private SpriteRenderer spike2;
        private SpriteRenderer spike3;
        private SpriteRenderer stab;
        private SpriteRenderer after;
        private Material emberGold;
        private GameObject mask;
        private GameObject tuft;
        private AnimationClip tuftClip;
        private ParticleSystem drips;
        private ParticleSystem floorEmbers;
        /// <summary>
        /// Set once by End; after that Frame returns at once.
        /// </summary>
        private bool ended;
        /// <summary>
        /// True when the cells came from a clash dim, which holds the lights at 0.32 until the hurt
        /// tick.
        /// </summary>
        private bool fromClash;
        private readonly float shaftWide;
        private readonly float shaftSx;
        private readonly float columnWide;

        /// <summary>
        /// Logs through the plugin's logger only the first time a given message text is seen.
        /// </summary>
        private static void WarnOnce(string what)
        {
            if (warned.Add(what)) VespaPlugin.Log.LogWarning("slamdown look: " + what);
        }

        /// <summary>
        /// Asks the world's shelf for the objects, atlases, animation library and sounds the look uses.
        /// </summary>
        public static void Want()
        {
            // These calls only request items; Warm, Begin and the effect methods read them later
            // through Get and null-check what they receive.
            BossKit.World.Shelf.WantObject(FocusPath, PhantomRoom);
            BossKit.World.Shelf.WantObject(BlastPath, PhantomRoom);
            BossKit.World.Shelf.WantObject(TuftPath, ReedRoom);
            BossKit.World.Shelf.WantObject(SignisPath, SignisRoom);
            BossKit.World.Borrow.Ask<UnityEngine.U2D.SpriteAtlas>("Organ", "organ.spriteatlas");
            BossKit.World.Borrow.Ask<UnityEngine.U2D.SpriteAtlas>(ToolsAtlas, "tools.spriteatlas");
            BossKit.Core.Library.Ask("Strikes");
            BossKit.World.Borrow.Ask<AudioClip>("shakra_dive_down", "sfxstatic_assets_mapper");
            BossKit.World.Borrow.Ask<AudioClip>("lace_multi_slash_end", "sfxstatic_assets_laceboss");
            BossKit.World.Borrow.Ask<AudioClip>("widow_insectoid_diagonal_sword_attack_land", "sfxstatic_assets_areabell");
            BossKit.World.Borrow.Ask<AudioClip>("coral_final_judge_censer_grounded_flare_up_", "sfxstatic_assets_areacoral");
        }

        /// <summary>
        /// Pre-cuts and finds everything the look draws, once: the shaft and edge pictures,
        /// the bladeburst pieces, the stab and after pictures, and the particle materials.
        /// </summary>
        public static void Warm()
        {
            // Wraps the warm-up in a Clock section, which the using block disposes on exit even if
            // a step throws.
            using (BossKit.Core.Clock.Section _c = BossKit.Core.Clock.Time(null))
            {
                // Each cache is filled only while empty, so repeated calls, including Begin's on
                // every lock tick, retry only what failed before.
                if (shaftSprite == null)
                {
                    var focus = BossKit.World.Shelf.Get(FocusPath);
                    if (focus != null)
                    {
                        var col = focus.transform.Find(ColumnPath)?.GetComponent<SpriteRenderer>();
                        if (col != null && col.sprite != null) shaftSprite = CutShaft(col.sprite);
                    }
                }
                EmberGold.Of(null, SignisNow(), "slamdown look");
                // Searched again while any piece is missing, since FindSprites scans all loaded
                // sprites and a piece may load later.
                if (blades == null || Array.Exists(blades, b => b == null)) blades = FindSprites(BladeNames);
                var atlas = BossKit.World.Borrow.Get<UnityEngine.U2D.SpriteAtlas>("Organ");
                if (atlas != null)
                {
                    // Atlas sprites are marked to survive scene loads so the cached references
                    // stay usable.
                    if (stabSprite == null) stabSprite = Kept(atlas.GetSprite("parry_blurred"));
                    if (afterSprite == null) afterSprite = Kept(atlas.GetSprite("parry_blurred_02"));
                }
                // The edge the column's rims draw, cut once and turned to grey.
                if (edgeSprite == null)
                {
                    var edge = BossKit.World.Borrow.Get<UnityEngine.U2D.SpriteAtlas>(ToolsAtlas)?.GetSprite(EdgeName);
                    if (edge != null) edgeSprite = CutEdge(edge);
                }
                BossKit.Core.Spray.FindMaterial(DustMaterial);
                BossKit.Core.Spray.FindMaterial(EmberMaterial);
            }
        }

        /// <summary>
        /// The horizontal span of the stab picture (or the after picture), in world units.
        /// </summary>
        public static float FallingLength(bool lastTwo)
        {
            // Measured over the sprite's mesh vertices in the sprite's own units, before any
            // transform scale; gives 0 until Warm has found the picture.
            var picture = lastTwo ? afterSprite : stabSprite;
            if (picture == null || picture.vertices.Length == 0) return 0f;
            // The min/max fold over vertex x: a sprite with vertices at x = -1.2 and 2.8 gives
            // 4.0.
            float low = float.MaxValue, high = float.MinValue;
            foreach (var vertex in picture.vertices) { low = Mathf.Min(low, vertex.x); high = Mathf.Max(high, vertex.x); }
            return high - low;
        }

        /// <summary>
        /// Ends the current look, if any, and restores any clash dim.
        /// </summary>
        public static void EndCurrent()
        {
            // Ending early destroys the old look's root at once and restores its plinth colours.
            current?.End(true);
            RestoreClashDim();
        }

        /// <summary>
        /// At most one look is live; the constructor ends and replaces the previous one.
        /// </summary>
        private static SlamLook current;

        // A clash's own dim, bundled: clashSince owns the curve, clashStep the steps.
        private static List<(SpriteRenderer r, Color c)> clashCells;
        /// <summary>
        /// Seconds of unscaled time since the dim began, read as frames at 60 per second.
        /// </summary>
        private static float clashSince;
        private static int clashStep;
        /// <summary>
        /// The frame DimOnClash ran on; DimStep does nothing on that same frame.
        /// </summary>
        private static int clashFrame;

        /// <summary>
        /// Dims the plinth lights when a clash begins.
        /// </summary>
        public static void DimOnClash(Kit k)
        {
            // The old dim is restored first so Collect records original colours, not colours a
            // previous clash already darkened.
            RestoreClashDim();
            clashCells = new List<(SpriteRenderer, Color)>();
            Collect(clashCells);
            clashSince = 0f;
            clashStep = 0;
            clashFrame = Time.frameCount;
            // Level 0.49 means multiplier 0.49 / 0.58 ≈ 0.845 on each captured colour.
            ClashTint(0.49f);
        }

        /// <summary>
        /// Steps the clash dim down, one step per frame at most.
        /// </summary>
        public static void DimStep()
        {
            // Stops after two steps, when nothing is captured, or on the capture frame.
            if (clashCells == null || clashStep >= 2 || Time.frameCount == clashFrame) return;
            clashSince += Time.unscaledDeltaTime;
            // Rounds elapsed seconds to 60 Hz frames but allows at most one step per call: after a
            // 0.1 s hitch, 6.5 floors to 6, yet want is capped at clashStep + 1.
            int want = Mathf.Min(clashStep + 1, Mathf.FloorToInt(clashSince * 60f + 0.5f));
            if (want <= clashStep) return;
            clashStep = want;
            ClashTint(want == 1 ? 0.40f : 0.32f);
        }

        private static void RestoreClashDim()
        {
            if (clashCells == null) return;
            // Only renderers still alive are restored; the list is then dropped so a second
            // restore does nothing.
            foreach (var (r, c) in clashCells) if (r != null) r.color = c;
            clashCells = null;
        }

        private static void ClashTint(float level)
        {
            // Scales each captured original, not the current colour, so steps do not compound;
            // channels cap at 1 and alpha is kept.
            float k = level / CombLevel;
            foreach (var (r, c) in clashCells)
                if (r != null) r.color = new Color(Mathf.Min(1f, c.r * k), Mathf.Min(1f, c.g * k), Mathf.Min(1f, c.b * k), c.a);
        }

        /// <summary>
        /// Used until Begin reads the start colour of the ember material.
        /// </summary>
        private Color emberColour = EmberGold.Tint;

        private readonly List<(SpriteRenderer r, Color c)> cells = new List<(SpriteRenderer, Color)>();
        private readonly List<(int q, Vector3 tip)> dripPlan = new List<(int, Vector3)>();   // the honey strands, by tick
        private readonly List<(int q, float x)> floorPlan = new List<(int, float)>();        // the ground's ash spots, by tick
        private float dripScale = 1f;                                              // the camera → her plane scale

        public SlamLook(Kit kit, Renderer her, int lockFrame, int appearFrame, int landFrame, int hurtFrame, float columnWide = 0f)
        {
            // The previous look is ended early, so its objects go at once and its lights return to
            // their captured colours.
            current?.End(true);
            current = this;
            k = kit;
            body = her;
            lockAt = lockFrame;
            appear = appearFrame;
            landAt = landFrame;
            hurtAt = hurtFrame;
            // A negative width clamps to 0 for the edges; the shaft then uses its default width.
            // Width 3 gives shaftSx = 3 / 4.556 ≈ 0.658.
            this.columnWide = Mathf.Max(0f, columnWide);
            shaftWide = columnWide > 0f ? columnWide : ShaftWide;
            shaftSx = columnWide > 0f ? columnWide / GlowU : ShaftWide / RimsU;
        }

        /// <summary>
        /// Advances the look to tick q. Nothing before the lock tick.
        /// </summary>
        public void Frame(int q, float lx, float tipY)
        {
            // Begin runs only when q equals lockAt exactly, so a caller that skips that tick gets
            // no objects, and the null checks below skip every piece.
            if (ended || q < lockAt) return;
            if (q == lockAt) Begin(lx);

            // Art ---------------------------------------------------------
            float lit = q == lockAt ? 0.33333334f : q == lockAt + 1 ? 0.6666667f : (q < landAt ? 1f : (q == landAt ? 0.6666667f : (q == landAt + 1 ? 0.33333334f : 0f)));
            // The ramp above fades the column in over two ticks from the lock and out over two
            // from landing. With lockAt 10 and landAt 20, q 10 gives 1/3, 11 gives 2/3, 12 to 19
            // give 1, 20 gives 2/3, 21 gives 1/3. From the hurt tick on it is forced to 0.
            if (q >= hurtAt) lit = 0f;
            // Shown disables a renderer whose alpha is 0.001 or less, so the column costs nothing
            // once faded.
            Shown(shaft, new Color(ShaftGrey, ShaftGrey, ShaftGrey, ShaftAlpha * lit));
            Shown(edgeL, new Color(EdgeTint.r, EdgeTint.g, EdgeTint.b, lit));
            Shown(edgeR, new Color(EdgeTint.r, EdgeTint.g, EdgeTint.b, lit));

            // Ticks since the lock; the falling blade drops from 18 to 13 to 9 units above the
            // floor and grows stronger as nq passes 2 and 5.
            int nq = q - lockAt;
            if (fallBlade != null)
            {
                // At landing the blade and its floor mask are destroyed and the field is nulled,
                // so this branch never runs again.
                if (q >= landAt) { Object.Destroy(fallBlade.gameObject); fallBlade = null; if (mask != null) Object.Destroy(mask); mask = null; }
                else if (nq <= 2) Blade(fallBlade, 2, 18f, 0.667f, 0.8f, true, false, 0.3f);
                else if (nq <= 5) Blade(fallBlade, 1, 13f, 0.667f, 0.8f, true, false, 0.45f);
                else Blade(fallBlade, 1, 9f, 0.667f, 0.8f, true, false, 0.55f);
            }
            if (stab != null)
            {
                // A NaN tip hides the stab for that tick; otherwise Lay puts StabPoint on the tip
                // at the lock's x.
                stab.enabled = !float.IsNaN(tipY);
                if (stab.enabled) Lay(stab.transform, new Vector2(lockX, tipY), StabPoint, new Vector2(1.4f, 1.4f), StabTurn);
            }
            if (after != null)
            {
                // The after picture shows only on the landing tick and the one after.
                after.enabled = (q == landAt || q == landAt + 1);
                if (after.enabled) Lay(after.transform, new Vector2(lockX, floorY + AfterUp), AfterPoint, new Vector2(AfterAlong, 1.4f), AfterTurn);
            }

            // Spawned once; later ticks only sample the tuft clip.
            if (q == landAt) { Wings(); Tuft(); }
            if (tuft != null && tuftClip != null && q >= landAt)
            {
                // Ticks map to clip seconds at 60 per second plus the 0.01 lead, so landAt + 6
                // samples 0.11 s. Past the clip's length sampling stops and the last pose stays.
                float clipAt = (q - landAt) / 60f + TuftLead;
                if (clipAt <= tuftClip.length) tuftClip.SampleAnimation(tuft, clipAt);
            }

            if (q == landAt + 1) Dust();

            // Ticks since the hurt tick. The three spikes are staggered: spike1 shows for nv 0 to
            // 5, spike2 for 2 to 7, spike3 for 4 to 9. Each switches to piece 2 and rises for its
            // last three ticks.
            int nv = q - hurtAt;
            if (spike1 != null)
            {
                if (nv < 0 || nv > 5) spike1.enabled = false;
                else if (nv <= 2) Blade(spike1, 1, 0f, 0.667f, 0.667f, false, false, Bunch1First);
                else Blade(spike1, 2, 2.2f, 0.667f, 0.667f, false, false, 0.5f);
            }
            if (spike2 != null)
            {
                if (nv < 2 || nv > 7) spike2.enabled = false;
                else if (nv <= 4) Blade(spike2, 1, 3f, 0.62f, 0.62f, false, true, 0.75f);
                else Blade(spike2, 2, 5.2f, 0.62f, 0.62f, false, true, 0.45f);
            }
            if (spike3 != null)
            {
                if (nv < 4 || nv > 9) spike3.enabled = false;
                else if (nv <= 6) Blade(spike3, 1, 6f, CombLevel, CombLevel, false, false, 0.65f);
                else Blade(spike3, 2, 8.2f, CombLevel, CombLevel, false, false, 0.4f);
            }

            // Audio -------------------------------------------------------
            if (q == appear) k.Sfx("shakra_dive_down", 1f, 0.8f);
            // Landing plays two clips together.
            if (q == landAt) { k.Sfx("lace_multi_slash_end", 1f, AfterAlpha); k.Sfx("widow_insectoid_diagonal_sword_attack_land", 1f, 0.5f); }
            if (q == hurtAt + 2) k.Sfx("coral_final_judge_censer_grounded_flare_up_", 1f, 0.3f);

            // The hurt tick fires the embers, a quick shake and a wave whose object is made under
            // the root.
            if (q == hurtAt)
            {
                Embers();
                BossKit.Core.Shake.Do("AverageShakeQuick", k.Self);
                var ground = Under("Vespa Slam Orb Wave");
                SlamOrbWave.Go(k, ground, new Vector2(lockX, floorY), z);
            }

            // The plinth lights' dim through the move, back to full at its end.
            if (cells.Count > 0)
            {
                // Before hurt the lights go 0.49, 0.40, then hold at 0.32; from hurt on they decay
                // from 1.0 toward 0.58 by a factor 2/3 every 4 ticks. At hurt the multiplier is
                // 1.0 / 0.58 ≈ 1.72; four ticks later it is 0.86 / 0.58 ≈ 1.48. Channels are
                // capped at 1.
                float level = fromClash && q < hurtAt ? 0.32f : (q == lockAt ? 0.49f : (q == lockAt + 1 ? 0.4f : (q < hurtAt ? 0.32f : CombLevel + (1f - CombLevel) * Mathf.Pow(0.66666669f, (q - hurtAt) / 4f))));
                // From hurtAt + 30 the multiplier is exactly 1, which returns originals just as
                // End also restores them.
                float mul = q >= hurtAt + 30 ? 1f : level / CombLevel;
                foreach (var (r, c) in cells)
                    if (r != null) r.color = new Color(Mathf.Min(1f, c.r * mul), Mathf.Min(1f, c.g * mul), Mathf.Min(1f, c.b * mul), c.a);
            }

            // Floor embers start two ticks after hurt; FloorEmbers sets up on offset 0 and then
            // emits one distance band per tick.
            if (q >= hurtAt + 2) FloorEmbers(q - (hurtAt + 2));
            // Each strand drips once, 4 ticks after hurt plus its distance band from PlanDrips.
            foreach (var (at, tip) in dripPlan) if (q == hurtAt + 4 + at) Drip(tip);
            // The look ends itself here; its objects linger for TailSeconds so particles can
            // finish.
            if (q >= hurtAt + 30) End(false);
        }

        private void Begin(float lx)
        {
            // Warm runs again so assets that were missing earlier get another try.
            Warm();
            using (BossKit.Core.Clock.Section _c = BossKit.Core.Clock.Time(null))
            {
                // Lock position, floor height and her depth are captured once here and never
                // updated.
                lockX = lx; floorY = k.Floor; z = k.Self.transform.position.z;
                root = new GameObject("Vespa Slam Look");
                // The root joins her scene, so it unloads with that scene.
                if (k.Self.scene.IsValid()) SceneManager.MoveGameObjectToScene(root, k.Self.scene);
                // Pieces behind her sit at this depth plus small steps that fix their order: shaft
                // +0.0004, edges +0.0003, falling blade +0.0002, spike1 +0.0001.
                float far = z + BehindByDepth.Depth;

                // The column renderer is looked up again and copied, so the shaft and edges keep
                // its material and settings with the sprite swapped.
                SpriteRenderer col = null; { var f = BossKit.World.Shelf.Get(FocusPath); col = f != null ? f.transform.Find(ColumnPath)?.GetComponent<SpriteRenderer>() : null; }
                if (col != null && shaftSprite != null)
                {
                    shaft = Copy(col, "Vespa Slam Shaft");
                    shaft.sprite = shaftSprite;
                    // With the foot pivot from CutShaft, this scale stretches the shaft upward
                    // from the floor at the lock.
                    shaft.transform.localScale = new Vector3(shaftSx, ShaftSy, 1f);
                    shaft.transform.position = new Vector3(lockX, floorY, far + 0.0004f);
                    Depth(shaft);
                }
                else WarnOnce("Phantom's light_column couldn't be had: no shaft");

                if (columnWide > 0f && col != null && edgeSprite != null)
                {
                    // With 100 pixels per unit, 260 rows span 2.6 units, so sy ≈ 15.38 makes each
                    // edge 40 units tall.
                    float sy = EdgeTall / (EdgeRows / edgeSprite.pixelsPerUnit);
                    float off = columnWide * 0.5f;
                    edgeL = Copy(col, "Vespa Slam Edge L");
                    edgeR = Copy(col, "Vespa Slam Edge R");
                    // The left edge gets x scale +1.6 and the right −1.6, so the two are mirror
                    // images set half the column width each side of the lock.
                    foreach (var (r, sign) in new[] { (edgeL, -1f), (edgeR, 1f) })
                    {
                        r.sprite = edgeSprite;
                        r.transform.localScale = new Vector3(-sign * EdgeSx, sy, 1f);
                        r.transform.position = new Vector3(lockX + sign * off, floorY, far + 0.0003f);
                        Depth(r);
                    }
                }
                else if (columnWide > 0f && edgeSprite == null) WarnOnce("Voltvyrm's lightning_bola_antic_rod couldn't be had: no edge lines");

                // The ember material, and the start colour read from it, tint every ember this
                // look emits.
                emberGold = EmberGold.Of(k, SignisNow(), "slamdown look");
                emberColour = EmberGold.StartColour(emberGold);

                fallBlade = Sprite0("Vespa Slam Falling Blades", null, far + 0.0002f);
                Depth(fallBlade);
                // This blade draws only inside the floor mask made below.
                fallBlade.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
                spike1 = Sprite0("Vespa Slam Spikes 1", null, far + 0.0001f);
                Depth(spike1);
                // Spikes 2 and 3 sit just in front of her depth and three sorting orders above her
                // body; spike1 stays behind.
                spike2 = Sprite0("Vespa Slam Spikes 2", null, z - 0.031f);
                Front(spike2, 3);
                spike3 = Sprite0("Vespa Slam Spikes 3", null, z - 0.032f);
                Front(spike3, 3);
                // The falling blades show only above the floor.
                mask = Under("Vespa Slam Floor Mask");
                // The square is one world unit, so the 200 × 100 scale centred 50 above the floor
                // covers floorY to floorY + 100 and 100 units each side.
                mask.AddComponent<SpriteMask>().sprite = Square();
                mask.transform.position = new Vector3(lockX, floorY + 50f, z);
                mask.transform.localScale = new Vector3(200f, 100f, 1f);

                if (stabSprite != null)
                {
                    // Just in front of her depth and one order above her body.
                    stab = Sprite0("Vespa Slam Stab", stabSprite, z - TuftLead);
                    Front(stab, 1);
                }
                else WarnOnce("Phantom's parry_blurred not in the Organ atlas: no stab");
                if (afterSprite != null)
                { after = Sprite0("Vespa Slam After", afterSprite, z + 0.004f); after.color = new Color(1f, 1f, 1f, AfterAlpha); Depth(after); }

                // Planning first is required: Drips returns null on an empty plan and uses the
                // dripScale the plan computes.
                PlanDrips();
                drips = Drips();
                // Run last, after every other piece exists; it takes over any clash dim or
                // captures the lights fresh.
                FindCells();
            }
        }

        private void End(bool early)
        {
            // Repeat calls return at once, so Frame's own end and EndCurrent can both reach here.
            if (ended) return;
            ended = true;
            // The constructor may already have made a newer look current; only this look's own
            // slot is cleared.
            if (ReferenceEquals(current, this)) current = null;
            // Captured originals are restored; a clash dim that was never taken over is restored
            // by EndCurrent instead.
            foreach (var (r, c) in cells) if (r != null) r.color = c;
            cells.Clear();
            // An early end destroys everything now; a normal end leaves TailSeconds for particles
            // to finish.
            if (root != null) Object.Destroy(root, early ? 0f : TailSeconds);
            root = null;
        }

        /// <summary>
        /// A new empty object under the look's root.
        /// </summary>
        private GameObject Under(string name)
        {
            var g = new GameObject(name);
            // Parented without keeping world position, so callers set the final place afterwards.
            g.transform.SetParent(root.transform, false);
            return g;
        }

        // An inactive copy of an object, under the look's root.
        private GameObject CopyOff(GameObject src, string name)
        {
            var g = Object.Instantiate(src);
            // Deactivated before reparenting so the copy stays hidden while callers strip and
            // place it.
            g.name = name;
            g.SetActive(false);
            g.transform.SetParent(root.transform, false);
            return g;
        }

        /// <summary>
        /// Copy of one drawn sprite, hidden until shown.
        /// </summary>
        private SpriteRenderer Copy(SpriteRenderer src, string name)
        {
            var g = CopyOff(src.gameObject, name);
            // The copy's rotation is reset so the source's turn does not carry over; it is
            // activated with its renderer off until Shown or Blade enables it.
            g.transform.rotation = Quaternion.identity;
            g.SetActive(true);
            var r = g.GetComponent<SpriteRenderer>();
            r.enabled = false;
            return r;
        }

        /// A new hidden sprite renderer at the given depth.
        private SpriteRenderer Sprite0(string name, Sprite sprite, float depth)
        {
            var g = Under(name);
            // Only the depth is set here; Blade and Lay set x and y later and keep this z.
            g.transform.position = new Vector3(0f, 0f, depth);
            var r = g.AddComponent<SpriteRenderer>();
            r.sprite = sprite; r.enabled = false;
            return r;
        }

        private static void Shown(SpriteRenderer r, Color c)
        {
            if (r == null) return;
            // Alpha at or below 0.001 disables the renderer instead of drawing it invisibly.
            r.color = c; r.enabled = c.a > 0.001f;
        }

        // Sorts a renderer with her body, some orders above it.
        private void Front(Renderer r, int above)
        {
            // Without a body the renderer keeps its default layer and sorting.
            if (body == null) return;
            r.gameObject.layer = body.gameObject.layer;
            r.sortingLayerID = body.sortingLayerID;
            r.sortingOrder = body.sortingOrder + above;
        }

        private void Depth(Renderer r) { Front(r, 0); }

        /// <summary>
        /// Shows bladeburst piece d on the renderer, scaled, raised above the floor and flipped as asked.
        /// </summary>
        private void Blade(SpriteRenderer r, int d, float raise, float across, float up, bool flipY, bool flipX, float strength)
        {
            // A missing piece hides the renderer instead of showing a stale sprite.
            var s = blades != null ? blades[d] : null;
            if (s == null) { r.enabled = false; return; }
            // For d = 1, across 0.667, up 0.8 and flipY this gives sx ≈ 0.941 and sy ≈ −1.503.
            float sx = BladeHis[d].x * across * (flipX ? -1f : 1f), sy = BladeHis[d].y * up * (flipY ? -1f : 1f);
            r.sprite = s;
            r.transform.localScale = new Vector3(sx, sy, 1f);
            var c = r.transform.position;
            // The z from Sprite0 is kept, so only the floor offset and the foot centring change.
            r.transform.position = new Vector3(lockX - BladeMid[d] * sx, floorY + raise, c.z);
            // The 0.05 floor keeps the division finite for any peak value.
            r.color = new Color(1f, 1f, 1f, Mathf.Min(1f, strength / Mathf.Max(0.05f, BladePeak[d])));
            r.enabled = true;
        }

        /// <summary>
        /// Turns and scales the picture so that its point lands on at.
        /// </summary>
        private static void Lay(Transform t, Vector2 at, Vector2 point, Vector2 scale, float turn)
        {
            // The picture's point is scaled and turned into a world offset, and the position is
            // set back by that offset so the point lands on at. With turn 90 and point (1, 0) at
            // scale 1, the offset is (0, 1).
            var rot = Quaternion.Euler(0f, 0f, turn);
            var seen = rot * new Vector3(point.x * scale.x, point.y * scale.y, 0f);
            t.rotation = rot;
            t.localScale = new Vector3(scale.x, scale.y, 1f);
            t.position = new Vector3(at.x - seen.x, at.y - seen.y, t.position.z);
        }

        // Sprites kept across scene loads.
        private static Sprite Kept(Sprite s)
        {
            // Marks the sprite to survive scene loads; a null sprite passes through unchanged.
            if (s != null) Object.DontDestroyOnLoad(s);
            return s;
        }

        /// <summary>
        /// Cuts the column's picture at its foot, pivoted on the middle of its rims.
        /// </summary>
        private static Sprite CutShaft(Sprite s)
        {
            try
            {
                var texture = s.texture;
                var rect = s.textureRect;
                int w = Mathf.RoundToInt(rect.width), h = Mathf.RoundToInt(rect.height);
                // The texture is drawn into a temporary render texture and read back from there,
                // so the source texture need not be readable on the CPU.
                var readable = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(texture, readable);
                // The active render texture is restored after the read so other rendering is not
                // left pointing at the temporary one.
                var previous = RenderTexture.active;
                RenderTexture.active = readable;
                float worldH = s.pixelsPerUnit;
                // Rows below pivot.y − 0.8661269 × pixelsPerUnit are dropped, clamped so at least
                // one row remains. A pivot at row 400 with 100 pixels per unit cuts 313 rows.
                int cutPx = Mathf.Clamp(Mathf.RoundToInt(s.pivot.y - 0.8661269f * worldH), 0, h - 1);
                var cut = new Texture2D(w, h - cutPx, TextureFormat.RGBA32, false) { name = "Vespa Slam shaft" };
                cut.filterMode = FilterMode.Bilinear;
                cut.wrapMode = TextureWrapMode.Clamp;
                // Reads from the sprite's rectangle in its atlas, starting cutPx rows up, into the
                // new texture's origin.
                cut.ReadPixels(new Rect(Mathf.Round(rect.x), Mathf.Round(rect.y) + cutPx, w, h - cutPx), 0, 0);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(readable);
                // Uploads to the GPU and drops the CPU copy.
                cut.Apply(false, true);
                Object.DontDestroyOnLoad(cut);
                // Pivot x at the middle of the rims (157 / w), y at the new bottom row, with the
                // source pixels per unit so world size matches.
                var sprite = Sprite.Create(cut, new Rect(0f, 0f, w, h - cutPx), new Vector2((RimL + RimR) * 0.5f / w, 0f), worldH, 0, SpriteMeshType.FullRect);
                sprite.name = "Vespa Slam shaft";
                return Kept(sprite);
            }
            catch (Exception ex) { WarnOnce("the shaft's picture couldn't be read (" + ex.Message + ")"); return null; }
        }

        /// <summary>
        /// Cuts the edge line's rows from its picture and turns them to grey.
        /// </summary>
        private static Sprite CutEdge(Sprite s)
        {
            try
            {
                var texture = s.texture;
                var rect = s.textureRect;
                // Height is the smaller of 260 and the rows left after skipping 35; a picture
                // under 36 rows tall gives zero or fewer rows and the exception path.
                int w = Mathf.RoundToInt(rect.width), h = Mathf.Min(EdgeRows, Mathf.RoundToInt(rect.height) - EdgeRow0);
                var readable = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(texture, readable);
                var previous = RenderTexture.active;
                RenderTexture.active = readable;
                var cut = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "Vespa Slam edge" }; cut.filterMode = FilterMode.Bilinear; cut.wrapMode = TextureWrapMode.Clamp;
                cut.ReadPixels(new Rect(Mathf.Round(rect.x), Mathf.Round(rect.y) + EdgeRow0, w, h), 0, 0);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(readable);
                var colours = cut.GetPixels32();
                for (int i = 0; i < colours.Length; i++)
                {
                    // Standard luma weights 0.299, 0.587 and 0.114 turn each pixel grey; alpha is
                    // kept.
                    byte lum = (byte)Mathf.Clamp(Mathf.RoundToInt(0.299f * colours[i].r + 0.587f * (float)colours[i].g + 0.114f * colours[i].b), 0, 255);
                    colours[i] = new Color32(lum, lum, lum, colours[i].a);
                }
                cut.SetPixels32(colours);
                cut.Apply(false, true);
                Object.DontDestroyOnLoad(cut);
                // Pivot 9.2 pixels from the left at the bottom row, so Begin's position puts the
                // line's foot on the floor.
                var sprite = Sprite.Create(cut, new Rect(0f, 0f, w, h), new Vector2(EdgeOut / (float)w, 0f), s.pixelsPerUnit, 0, SpriteMeshType.FullRect);
                sprite.name = "Vespa Slam edge";
                return Kept(sprite);
            }
            catch (Exception ex) { WarnOnce("the edge line's picture couldn't be read (" + ex.Message + ")"); return null; }
        }

        // A plain white square, for the floor mask.
        private static Sprite Square()
        {
            // Built once and cached for every later mask.
            if (square != null) return square;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.SetPixels32(new Color32[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) });
            texture.Apply();
            Object.DontDestroyOnLoad(texture);
            // Two pixels at 2 pixels per unit make one world unit, which Begin's mask scale relies
            // on.
            return square = Kept(Sprite.Create(texture, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f), 2f));
        }

        private static Sprite[] FindSprites(string[] names)
        {
            var found = new Sprite[names.Length];
            // Scans every loaded sprite, assets included, and keeps the first match for each exact
            // name.
            foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                for (int i = 0; i < names.Length; i++)
                    if (found[i] == null && s != null && string.Equals(s.name, names[i], StringComparison.Ordinal)) found[i] = s;
            }
            // Each missing name logs once; Blade hides any renderer whose piece stayed null.
            for (int i = 0; i < names.Length; i++) if (found[i] == null) WarnOnce(names[i] + " not loaded: that drawing is skipped");
            return found;
        }

        /// <summary>
        /// Plays the Slam clip from the Strikes library once above the landing spot.
        /// </summary>
        private void Wings()
        {
            var library = BossKit.Core.Library.Get("Strikes");
            var clip = library != null ? library.GetClipByName("Slam") : null;
            // The clip must exist and have frames, since its first frame seeds the sprite below.
            if (library == null || clip == null || clip.frames.Length == 0) { WarnOnce("no Slam clip in Strikes: no wings"); return; }
            var g = Under("Vespa Slam Wings");
            // The sprite starts on the clip's first frame so it has a collection before the
            // animator plays.
            tk2dBaseSprite.AddComponent<tk2dSprite>(g, clip.frames[0].spriteCollection, clip.frames[0].spriteId);
            var an = g.AddComponent<tk2dSpriteAnimator>();
            an.Library = library;
            an.Play(clip);
            // The wings remove themselves once the clip completes; they need no cleanup from End.
            an.AnimationCompleted = (x, _) => Object.Destroy(x.gameObject);
            g.transform.position = new Vector3(lockX, floorY + WingUp * WingScale, z - 0.02f);
            g.transform.localScale = new Vector3(WingScale, WingScale, 1f);
            var mr = g.GetComponent<MeshRenderer>();
            if (mr != null) Front(mr, 2);
        }

        /// <summary>
        /// A harmless copy of the Grand Reed's down slam, set at the landing spot and sampled by hand.
        /// </summary>
        private void Tuft()
        {
            var original = BossKit.World.Shelf.Get(TuftPath);
            if (original == null) { WarnOnce("the Grand Reed's down slam isn't on the shelf: no tuft"); return; }
            var g = CopyOff(original, "Vespa Slam Tuft");
            // Strips the copy's damage dealer, colliders, deactivation timers, camera events and
            // particle collisions before it goes active, leaving only visuals.
            var central = g.transform.Find("hero damager"); if (central != null) Object.DestroyImmediate(central.gameObject);
            foreach (var dh in g.GetComponentsInChildren<DamageHero>(true)) Object.DestroyImmediate(dh);
            foreach (var c in g.GetComponentsInChildren<Collider2D>(true)) Object.DestroyImmediate(c);
            foreach (var de in g.GetComponentsInChildren<DeactivateAfterDelay>(true)) Object.DestroyImmediate(de);
            foreach (var ca in g.GetComponentsInChildren<CameraControlAnimationEvents>(true)) ca.IsActive = false;
            foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true)) { var col = ps.collision; col.enabled = false; }
            var an = g.GetComponent<Animator>();
            // The first clip is kept and the animator disabled, so Frame samples the pose by hand
            // each tick from landing.
            tuftClip = an != null && an.runtimeAnimatorController != null && an.runtimeAnimatorController.animationClips.Length > 0 ? an.runtimeAnimatorController.animationClips[0] : null;
            if (an != null) an.enabled = false;
            g.transform.rotation = Quaternion.identity;
            g.transform.localScale = new Vector3(TuftScale, TuftScale, 1f);
            // The foot offset is scaled with the copy: y = floorY + 3.266 × 1.09 ≈ floorY + 3.56.
            g.transform.position = new Vector3(lockX - TuftMid * TuftScale, floorY - TuftFoot * TuftScale, z + BehindByDepth.Depth - 0.0003f);
            foreach (var r in g.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers whose name contains "front" draw one order above her body; the rest
                // sort with her.
                if (r.name.Contains("front")) Front(r, 1); else Depth(r);
            }
            g.SetActive(true);
            if (tuftClip != null) tuftClip.SampleAnimation(g, TuftLead);
            // Destroyed after 2 s whatever the clip length; the destroyed object then compares
            // equal to null, which stops Frame's sampling.
            Object.Destroy(g, 2f);
            tuft = g;
        }

        /// <summary>
        /// Dust thrown out to both sides of the landing spot.
        /// </summary>
        private void Dust()
        {
            var g = Under("Vespa Slam Dust");
            g.transform.position = new Vector3(lockX, floorY, z - 0.025f);
            // Every self-driven amount is zero so the spray never emits on its own; all dust comes
            // from the manual Emit calls below.
            var spec = new Newtonsoft.Json.Linq.JObject { ["material"] = DustMaterial, ["rate"] = 0, ["perUnit"] = 0, ["jump"] = 0, ["burst"] = 0, ["gravity"] = 0, ["fade"] = false, ["shrink"] = false };
            var spray = BossKit.Core.Spray.Make(g, spec, 1f, body != null ? body.sortingLayerID : 0, body != null ? body.sortingOrder + 4 : 4, null);
            var ps = spray != null ? g.GetComponentInChildren<ParticleSystem>() : null;
            if (spray == null || ps == null) { WarnOnce("Particle_Steam not loaded: no dust"); Object.Destroy(g); return; }
            spray.Emitting = false;
            var main = ps.main;
            main.maxParticles = 100;
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Each puff grows from 1 to 1.5 times its start size over its life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 1.5f));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // White throughout, so the start colour shows unchanged while alpha fades from 1 to 0.
            grad.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            Brake.On(ps, DustDrag);
            ps.Play();
            // side takes −1 then 1, throwing 13 puffs to each side, 1 to 4.5 units out and moving
            // outward at 11 to 25 units per second.
            for (int side = -1; side <= 1; side += 2)
                for (int n = 0; n < DustPerSide; n++)
                    ps.Emit(new ParticleSystem.EmitParams
                    {
                        position = new Vector3(lockX + side * Random.Range(1f, 4.5f), floorY + Random.Range(0.35f, 1f), g.transform.position.z),
                        velocity = new Vector3(side * Random.Range(11f, 25f), Random.Range(0f, 1.5f), 0f), startSize = Random.Range(1.8f, 2.6f),
                        startLifetime = Random.Range(0.35f, 0.55f), startColor = DustColour, rotation = Random.Range(0f, 360f),
                        applyShapeToPosition = false
                    }, 1);
            Object.Destroy(g, 1.5f);
        }

        // The hit's embers: a flare and a shower, from copies of Signis's emitters.
        private void Embers()
        {
            var flare = Signis("Flame", "Flare");
            var shower = Signis("FlameGrav", "Shower");
            // Flare: 18 embers 1.5 to 3.5 units either side, launched between 15° and 165°.
            // Shower: 40 embers launched between 28° and 152°, at 1.5 times the emitter's size.
            if (flare != null) for (int n = 0; n < 18; n++) EmitEmber(flare, 1.5f, 3.5f, 0.2f, AfterUp, 15f, 165f, 1f);
            if (shower != null) for (int n = 0; n < 40; n++) EmitEmber(shower, 1.5f, 4.5f, 0.2f, 1.5f, 28f, 152f, 1.5f);
        }

        private static Transform SignisNow()
        {
            var go = BossKit.World.Shelf.Get(SignisPath);
            if (go == null) return null;
            return go.transform;
        }

        /// <summary>
        /// A silent, non-looping copy of one of Signis's emitters at the landing spot, for emitting by hand.
        /// </summary>
        private ParticleSystem Signis(string path, string what)
        {
            var t = SignisNow();
            var child = t?.Find(path);
            if (child == null || child.GetComponent<ParticleSystem>() == null) { WarnOnce("Signis's " + path + " isn't on the shelf: no " + what); return null; }
            var g = CopyOff(child.gameObject, "Vespa Slam Embers " + what);
            g.transform.SetPositionAndRotation(new Vector3(lockX, floorY, z - 0.035f), Quaternion.identity);
            var ps = g.GetComponent<ParticleSystem>();
            // Cleared, set not to loop and with emission off, so only manual Emit adds particles;
            // it is still played so those particles simulate.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            var em = ps.emission;
            em.enabled = false;
            var r = g.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                if (emberGold != null) r.sharedMaterial = emberGold;
                Front(r, above: 5);
            }
            g.SetActive(true);
            ps.Play();
            Object.Destroy(g, TailSeconds);
            return ps;
        }

        private void EmitEmber(ParticleSystem ps, float inner, float outer, float lo, float hi, float a0, float a1, float sizeTimes)
        {
            var main = ps.main;
            // Speed comes from the copied emitter's own start-speed curve, so embers keep the
            // source's pace.
            float speed = Pick(main.startSpeed);
            float a = Random.Range(a0, a1) * Mathf.Deg2Rad;
            var p = new ParticleSystem.EmitParams
            {
                position = new Vector3(lockX + (Random.value < 0.5f ? -1f : 1f) * Random.Range(inner, outer), floorY + Random.Range(lo, hi), ps.transform.position.z),
                velocity = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * speed,
                startColor = emberColour,
                applyShapeToPosition = false
            };
            // At 1 the emitter's own start size applies, since the field is left unset.
            if (sizeTimes != 1f) p.startSize = Pick(main.startSize) * sizeTimes;
            ps.Emit(p, 1);
        }

        /// <summary>
        /// For two constants the value is uniform between them; for other modes the curve is
        /// evaluated at a random point.
        /// </summary>
        private static float Pick(ParticleSystem.MinMaxCurve c)
            => c.mode == ParticleSystemCurveMode.TwoConstants ? Random.Range(c.constantMin, c.constantMax) : c.Evaluate(Random.value);

        /// Plans the ground's ash spots, by distance from the landing spot, inside the arena.
        private void PlanFloor()
        {
            floorPlan.Clear();
            // Spots stay 0.3 units inside the arena bounds.
            float l = k.Left + 0.3f, r = k.Right - 0.3f;
            // Aims for 70 spots but stops after 700 tries, so a narrow arena that rejects most
            // picks cannot loop forever.
            for (int n = 0, tries = 0; n < 70 && tries < 700; tries++)
            {
                float d = Random.Range(4f, 15f), x = lockX + (Random.value < 0.5f ? -d : d);
                if (x < l || x > r) continue;
                // Distance band per 2 units: d = 4 gives ceil(−0.0001) = 0, d = 5 gives 1, d = 6
                // gives 1 thanks to the small subtraction, d = 15 gives 6. Spots therefore spread
                // outward over seven ticks.
                floorPlan.Add((Mathf.CeilToInt((d - 4f) / 2f - 0.0001f), x));
                n++;
            }
        }

        /// Emits the ground's ash spots due at this tick, setting up their emitter on the first.
        private void FloorEmbers(int at)
        {
            // Offset 0 plans the spots and builds the emitter with no gravity, no collision, alpha
            // held until two thirds of life and drag added.
            if (at == 0) { PlanFloor(); floorEmbers = Signis("FlameGrav", "Floor"); if (floorEmbers != null) { var m = floorEmbers.main; m.gravityModifier = 0f; var c = floorEmbers.collision; c.enabled = false; var col = floorEmbers.colorOverLifetime; col.enabled = true; var grad = new Gradient(); grad.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.667f), new GradientAlphaKey(0f, 1f) }); col.color = grad; Brake.On(floorEmbers, FloorEmberDrag); } }
            if (floorEmbers == null) return;
            // Each spot emits once, on the tick that matches its band.
            foreach (var (d, x) in floorPlan) if (d == at)
            {
                // Launch angles within 15° of straight up.
                float a = Random.Range(75f, 105f) * Mathf.Deg2Rad;
                float speed = Random.Range(8f, 20f);
                floorEmbers.Emit(new ParticleSystem.EmitParams
                {
                    position = new Vector3(x, floorY + Random.Range(0.05f, 0.4f), floorEmbers.transform.position.z),
                    velocity = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * speed, startLifetime = Random.Range(0.8f, 1.4f),
                    startColor = emberColour,
                    applyShapeToPosition = false
                }, 1);
            }
        }

        /// Plans a drip for each honey strand, by its on-screen distance from the landing spot.
        private void PlanDrips()
        {
            dripPlan.Clear();
            var cam = Camera.main;
            var bin = Vespa.World.Dress.HoneyTips();
            if (cam == null || bin.Count == 0) { WarnOnce("no camera or no honey strands: no drips"); return; }
            var eye = cam.transform.position;
            float nearZ = bin[0].z;
            // Ratio of the strands' camera distance to hers, using the first tip's depth for all.
            // With the camera at z −10, her at 0 and tips at 5, the scale is 15 / 10 = 1.5.
            dripScale = (nearZ - eye.z) / Mathf.Max(TuftLead, z - eye.z);
            foreach (var tip in bin)
            {
                // Projects the tip's x onto her plane through the camera: camera x 0 and tip x 15
                // give 15 / 1.5 = 10.
                float scx = eye.x + (tip.x - eye.x) / dripScale;
                // Band of 2 units of projected distance: a projected x of 10 with the lock at 4
                // gives 3, so that strand drips at hurtAt + 7.
                dripPlan.Add((Mathf.FloorToInt(Mathf.Abs(scx - lockX) / 2f), tip));
            }
        }

        /// The drips' emitter, at the honey strands' depth.
        private ParticleSystem Drips()
        {
            if (dripPlan.Count == 0) return null;
            var g = Under("Vespa Slam Drips");
            g.transform.position = new Vector3(lockX, floorY, dripPlan[0].tip.z);
            var spec = new Newtonsoft.Json.Linq.JObject { ["material"] = EmberMaterial, ["rate"] = 0, ["perUnit"] = 0, ["jump"] = 0, ["burst"] = 0, ["gravity"] = 0, ["fade"] = false };
            var spray = BossKit.Core.Spray.Make(g, spec, 1f, body != null ? body.sortingLayerID : 0, body != null ? body.sortingOrder + 1 : 0, null);
            var ps = spray != null ? g.GetComponentInChildren<ParticleSystem>() : null;
            if (spray == null || ps == null) { WarnOnce("Particle_torch_ember_round not loaded: no drips"); Object.Destroy(g); return null; }
            spray.Emitting = false;
            var main = ps.main;
            main.maxParticles = 1000;
            // The modifier times |gravity| equals dripScale × 26, so drips fall at the same rate
            // Drip uses to time them, whatever the physics gravity is.
            main.gravityModifier = new ParticleSystem.MinMaxCurve(dripScale * 26f / Mathf.Max(TuftLead, Mathf.Abs(Physics.gravity.y)));
            var sol = ps.sizeOverLifetime;
            sol.enabled = false;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            if (r != null) { r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = 0.02f; r.lengthScale = 1f; Depth(r); }   // stretched along its fall
            ps.Play();
            Object.Destroy(g, TailSeconds);
            return ps;
        }

        /// <summary>
        /// One drip from a honey strand's tip, timed to reach the floor's height on screen.
        /// </summary>
        private void Drip(Vector3 tip)
        {
            if (drips == null) return;
            var cam = Camera.main;
            float ey = cam != null ? cam.transform.position.y : floorY;
            // Floor height projected out to the strands' depth, so a drip ends where the floor
            // appears on screen.
            float cy = ey + (floorY - ey) * dripScale;
            float vy = Random.Range(7f, 11f) * dripScale;
            float grav = dripScale * 26f;
            // At least 0.1 units of fall, so a tip at or below the floor still gets a short drip.
            float drop = Mathf.Max(0.1f, tip.y - cy);
            // Positive root of drop = vy·t + grav·t²/2. With vy 8, grav 26 and drop 4: (−8 + √272)
            // / 26 ≈ 0.327 s.
            float life = (-vy + Mathf.Sqrt(vy * vy + 2f * grav * drop)) / grav;
            drips.Emit(new ParticleSystem.EmitParams
            {
                position = tip, velocity = new Vector3(0f, -vy, 0f), startLifetime = life, startSize = 0.07f * dripScale,
                startColor = new Color(0.5555556f, 0.44444448f, 0.18888889f, 1f), applyShapeToPosition = false
            }, 1);
        }

        /// <summary>
        /// The plinth lights the move dims: those a clash already dimmed, or all of them.
        /// </summary>
        private void FindCells()
        {
            cells.Clear();
            // A pending clash dim is taken over and cleared from the static slot, so End restores
            // it and RestoreClashDim no longer touches it.
            if (clashCells != null) { cells.AddRange(clashCells); clashCells = null; fromClash = true; return; }
            Collect(cells);
        }

        private static void Collect(List<(SpriteRenderer r, Color c)> into)
        {
            foreach (var s in Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None))
            {
                // Only active renderers showing exactly this sprite name are captured, each with
                // its colour at capture time.
                if (s.sprite != null && s.sprite.name == "hive_charm_plinth_0004_1" && s.gameObject.activeInHierarchy)
                    into.Add((s, s.color));
            }
        }

        /// <summary>
        /// Slows a particle system's particles by an exponential drag every frame.
        /// </summary>
        internal sealed class Brake : MonoBehaviour
        {
            private ParticleSystem ps;
            private float drag;
            /// <summary>
            /// Grows to the next power of two above the particle count, so resizes are rare.
            /// </summary>
            private ParticleSystem.Particle[] buf = new ParticleSystem.Particle[64];

            public static void On(ParticleSystem ps, float drag)
            {
                var brake = ps.gameObject.AddComponent<Brake>();
                brake.ps = ps;
                brake.drag = drag;
            }

            private void LateUpdate()
            {
                int count = ps.particleCount;
                if (count == 0) return;
                // Particles are read and written back in the same frame, after the system's own
                // update.
                if (buf.Length < count) buf = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(count)];
                count = ps.GetParticles(buf, count);
                // Frame-rate independent: over 0.25 s the factors multiply to exp(−ln 3) = 1/3
                // whatever the step. At 60 fps, drag 4.39 gives about 0.929 per frame.
                float keep = Mathf.Exp(-drag * Time.deltaTime);
                for (int i = 0; i < count; i++) buf[i].velocity *= keep;
                ps.SetParticles(buf, count);
            }
        }
    }
}
