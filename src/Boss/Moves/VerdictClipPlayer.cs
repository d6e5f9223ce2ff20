/*
 * Plays a recorded attack clip on a boss, one clip frame per 1/60 s, from LateUpdate. Begin reads
 * the clip's frame marks and sound schedule; the clip then waits for one boss drawing before its
 * clock starts. Each frame first fires the events of every frame reached (cut, catch decision,
 * hits, shakes, sounds, hand back, release), then places boss, player and effects for the current
 * frame. Clip x values reach the room through Map and PathMap, which pivot on the cut's landing
 * point and mirror by the sign s. End tears down everything spawned, gives back the boss's body
 * and any pinned player, and destroys this component's GameObject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BossKit.Core;
using BossKit.World;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// The high execution order makes this LateUpdate run after scripts with lower order, so the
/// positions, scales and sprites it writes are the last ones set that frame.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class VerdictClipPlayer : MonoBehaviour
{
    /// <summary>
    /// Settings handed in through Begin and read throughout playback; Begin keeps the given
    /// instance rather than a copy.
    /// </summary>
    public sealed class Opts
    {
        /// <summary>
        /// ForceMiss clears a catch in Decide; ForceCaught is checked after it and sets a catch
        /// only when the player can take damage, so with both set ForceCaught wins.
        /// </summary>
        public bool ForceMiss, ForceCaught;
        /// <summary>
        /// Seconds of scaled time the clock stays at frame 0 after the trigger drawing shows.
        /// </summary>
        public float StudyHold;
        /// <summary>
        /// Extra frames, counted at 60 per second, held after StudyHold before the clock moves; any
        /// overshoot on the last step is carried into the clock.
        /// </summary>
        public int TellExtra;
        public bool Stage;
        /// <summary>
        /// PoseAtRelease hands the boss her flourish at the release, PoseAtFloor at the floor hit;
        /// both act only after the hand back.
        /// </summary>
        public bool PoseAtRelease, PoseAtFloor;
        /// <summary>
        /// Height band above k.Floor that the player's hurt box must overlap for InBox to count a
        /// catch.
        /// </summary>
        public float BoxLow = 1.42f, BoxHigh = 4.30f;
        public float BaseScale = 1f;     // her size at home; every clip mark is this times her scale flip
        public int FlashFrames = 3;      // how long a hit's bloom flash stays, in frames
        /// <summary>
        /// When set, Restage adds a lead so the placed scene moves toward the player's x, within
        /// the camera's lock area and the walls.
        /// </summary>
        public bool StageShift = true;
        /// <summary>
        /// Flips which collision side Knockback passes to the hero's recoil.
        /// </summary>
        public bool ReleaseToward = true;
        public float FrontReach = 1.35f; // past the cut's mark, on her front side, the stab's own length
        /// <summary>
        /// Margin from each wall used when clamping the cut's landing point and when limiting
        /// Restage's lead.
        /// </summary>
        public float WallStop = 2.1f;
        public int WhiteHold = 2;        // frames of full white on the catch
        public int WhiteOut = 6;         // then frames of fading back
        public int FloorWhiteOut = 6;    // the floor hit's own flash fades the same way
    }

    /// <summary>
    /// Wait until the trigger drawing shows, Run while frames play, Done after End; LateUpdate and
    /// End both check it so teardown runs once.
    /// </summary>
    private enum Phase { Wait, Run, Done }

    /// <summary>
    /// Clip name passed to k.Hold with a BossDrawings index to pose the boss on one drawing.
    /// </summary>
    public const string Splice = "Verdict Clip";
    public const string Straight = "Verdict Flourish Straight";
    /// <summary>
    /// Path handed to Shelf for the effects rig that MakeRig copies and strips.
    /// </summary>
    public const string RigPath = "Boss Control/Lost_Lace_Cross_Slash";
    public const string RigRoom = "Abyss_Cocoon";
    public const string SentinelLibrary = "Song Knight Anim";
    private const string HitProfileName = "Unthreaded Enemy Hit Effect";
    private const GlobalEnums.FreezeMomentTypes CatchFreeze = (GlobalEnums.FreezeMomentTypes)6;

    /// <summary>
    /// Reflection handles are looked up on first use with ??= and kept for all instances.
    /// </summary>
    private static FieldInfo? fullField, minField;
    private static MethodInfo? startRecoil;
    private static FieldInfo? recoilRoutineField;

    /// <summary>
    /// Pixels per unit the clip's marks assume; a sprite of another density is scaled by its own
    /// ppu over 64, so a 100 ppu sprite is drawn at 1.5625.
    /// </summary>
    public const float EditorPpu = 64f;

    public const string StrikesLibrary = "Strikes";
    public const string HornetAtlas = "Hornet";

    private const string ChargeSound = "lace_multi_slash_prepare";
    /// <summary>
    /// Started when the run begins, faded at the cut, stopped at End if still held.
    /// </summary>
    private Sound.Playing? chargeSound;

    private Opts o = new();
    private QueensVerdict? m;
    private Kit? k;
    private AttackClip? c;
    private bool flourishGiven;
    private RigidbodyType2D? bodyWas;
    private Phase phase = Phase.Wait;
    /// <summary>
    /// Highest frame whose events have fired; -1 lets frame 0 fire on the first run pass.
    /// </summary>
    private int last = -1;
    /// <summary>
    /// Clip time in frames; its whole part picks the frame and its fraction drives the blend toward
    /// the next frame.
    /// </summary>
    private double clock;
    /// <summary>
    /// Seconds spent waiting for the trigger drawing, handed to ClipNeedleUp when the run starts.
    /// </summary>
    private float tellT, studyLeft, tellLeft;
    /// <summary>
    /// Defaults only; Read overwrites them all from the clip.
    /// </summary>
    private int cutAt = 33, cutEnd = 35, catchAt = 34, blendEnd = 58, handBack = 217, releaseAt = 287, darkAt = 30;
    private string blendEase = "smooth";
    /// <summary>
    /// Clip-space x of the boss's first frame, of the boss at the cut's end, and of the player at
    /// the catch.
    /// </summary>
    private float clipA, clipB, clipO;
    /// <summary>
    /// Room points where the cut starts (A) and lands (B); O is the room x matching clipO, so Map
    /// sends clipO to O.
    /// </summary>
    private Vector2 A, B;
    private float O;
    /// <summary>
    /// pathScale stretches the clip's cut path to the room's: |B.x - A.x| / clipPath.
    /// </summary>
    private float clipPath = 18f, clipDir = 1f, apart = 11f, dir = 1f, pathScale = 1f;
    /// <summary>
    /// dir * clipDir; -1 mirrors every clip x, facing and rotation. A clip recorded moving right
    /// (clipDir 1) with the player on the left (dir -1) gives s = -1.
    /// </summary>
    private float s = 1f;
    /// <summary>
    /// InBox refuses any catch until Time.time passes this; float.MaxValue refuses for the rest of
    /// the clip.
    /// </summary>
    private float refusedUntil = -1f;
    private bool caught, missed, missMode, handedBack, released;
    private Vector2 off0;                 // what is left at the catch's time, by her measured winding
    /// <summary>
    /// stitchX, stitchFace, slide and holdX come from Placement at the cut and again after Restage;
    /// slide is added to the player's and the player-tied effects' x.
    /// </summary>
    private float stitchX;
    private float stitchFace = -1f;
    private float slide;
    private float holdX;
    /// <summary>
    /// Frame of the first "ordinary" hit after the catch, or -1; it ends the mono pass, drives the
    /// floor's white flash and PoseAtFloor.
    /// </summary>
    private int floorAt = -1;
    private float baseScale = 1f;
    private VerdictFrame? frame;
    private VerdictBlack? white;
    private MeshRenderer? herMesh;
    /// <summary>
    /// Last drawing pushed to k.Hold, so a drawing is pushed only when it changes; GiveFlourish
    /// parses its frame number.
    /// </summary>
    private string? heldDrawing;
    /// <summary>
    /// Caches of what was last sent to the hero, so only changes are pushed; heroRot starts NaN,
    /// which compares unequal to any angle, so the first rotation is always written.
    /// </summary>
    private string heroClip = "";
    private string heroDrawing = "";
    private tk2dSpriteAnimationClip? heroFrames;
    private float heroFace;
    private float heroRot = float.NaN;
    private readonly HashSet<string> unheld = new();
    /// <summary>
    /// While frozen the clock runs on unscaled time capped at holdTo, the frame where the floor
    /// hit's stop ends.
    /// </summary>
    private bool frozen;
    private int holdTo = -1;
    private GameObject? rig;
    private Transform? hitFx;
    private ClipBloom? bloom;
    private CrossStitchCopy? crossStitch;
    private bool embersGone;

    /// <summary>
    /// One GameObject per effect row id, given a tk2dSprite on its first Show or a SpriteRenderer
    /// on its first ShowSprite, and reused every frame after.
    /// </summary>
    internal sealed class ClipFxView
    {
        private readonly GameObject go;
        private tk2dSprite? sprite;
        private SpriteRenderer? sr;
        private MeshRenderer? mr;

        public ClipFxView(string name) => go = new GameObject(name);
        public bool Seen;   // cleared each Apply pass; rows the frame does not draw hide for it

        public void Show(tk2dSpriteCollectionData col, int id, Vector3 at, float rot, float sx, float sy, float alpha, int layer, int order)
        {
            if (go == null) return;
            // The tk2dSprite and its MeshRenderer are made on the first call; later calls only
            // swap the sprite.
            if (sprite == null) { sprite = tk2dBaseSprite.AddComponent<tk2dSprite>(go, col, id); mr = go.GetComponent<MeshRenderer>(); }
            else sprite.SetSprite(col, id);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, 0f, rot));
            go.transform.localScale = new Vector3(sx, sy, 1f);
            sprite.color = new Color(1f, 1f, 1f, alpha);
            // The renderer is switched off when alpha is at or below 0.001, so a fully faded row
            // draws nothing.
            if (mr != null) { mr.sortingLayerID = layer; mr.sortingOrder = order; mr.enabled = alpha > 0.001f; }
        }

        public void ShowSprite(Sprite pic, Vector3 at, float rot, float sx, float sy, float alpha, int layer, int order)
        {
            if (go == null) return;
            if (sr == null) sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = pic;
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, 0f, rot));
            go.transform.localScale = new Vector3(sx, sy, 1f);
            sr.color = new Color(1f, 1f, 1f, alpha);
            sr.sortingLayerID = layer; sr.sortingOrder = order; sr.enabled = alpha > 0.001f;
        }

        public void Hide() { if (mr != null) mr.enabled = false; if (sr != null) sr.enabled = false; }
        public void Destroy() { if (go != null) UnityEngine.Object.Destroy(go); }

        /// <summary>
        /// Null when the view has no mesh renderer or it is switched off; SpriteRenderer views are
        /// not counted.
        /// </summary>
        public Bounds? DrawnBounds => mr != null && mr.enabled ? mr.bounds : null;
    }

    /// <summary>
    /// Views are keyed by effect row id; the sprite cache is keyed by drawing name and also stores
    /// misses as (null, -1).
    /// </summary>
    private readonly Dictionary<string, ClipFxView> views = new();
    private readonly Dictionary<string, (tk2dSpriteCollectionData c, int i)> sprites = new();
    private ParticleSystem[] sparks = Array.Empty<ParticleSystem>();
    /// <summary>
    /// Filled once by Schedule and sorted by frame; soundAt points at the next cue due.
    /// </summary>
    private readonly List<(int at, string wav, float vol, float rate, bool onHornet, string why)> schedule = new();

    // the swish played for each wild slash, taken in turn, with how many frames before its hit it starts
    private static readonly (string wav, float vol, int neededFrame)[] Proper =
    {
        ("lace_sword_02", 0.80f, 5),
        ("lace_sword_04", 0.63f, 3),
        ("lace_sword_01", 1.00f, 5),
        ("lace_sword_03", 0.64f, 4),
    };

    /// <summary>
    /// Per drawing name, the scale from FindDrawing's scaled libraries (ppu / 64); static, so it is
    /// shared by every instance.
    /// </summary>
    internal static readonly Dictionary<string, float> GameScale = new();
    /// <summary>
    /// Also stores null for names not found, so a failed search is not repeated.
    /// </summary>
    private static readonly Dictionary<string, Sprite> looseSprites = new();
    private ClipMono? mono;
    private bool monoOn;
    private bool wallShort;             // the wall stopped her short of her full cut
    /// <summary>
    /// Index of the next schedule entry; it moves on even past cues that are skipped.
    /// </summary>
    private int soundAt;
    /// <summary>
    /// Effect row ids whose first frame is at or before the catch; they follow the cut path, are
    /// drawn on a miss too, and decide when a miss ends.
    /// </summary>
    private readonly HashSet<string> pathParts = new();
    /// <summary>
    /// Drawing name to its index in BossDrawings, as k.Hold expects.
    /// </summary>
    private readonly Dictionary<string, int> bossIndex = new();
    /// <summary>
    /// Hit id to the number of the rig's wound voice it turns on (1 to 3).
    /// </summary>
    private readonly Dictionary<string, int> voiceAt = new();

    /// <summary>
    /// The player's live position, falling back to k.HeroPos when there is no hero controller.
    /// </summary>
    internal Vector2 HornetNow =>
        HeroController.instance != null ? (Vector2)HeroController.instance.transform.position : (Vector2)k!.HeroPos;

    /// <summary>
    /// Calls HerCut.Of up front, in Begin, for every drawing of each effect id that first shows no
    /// later than CutOf's last frame, looking across all frames.
    /// </summary>
    public static void Precut(AttackClip c)
    {
        // CutOf's last is min(cutAt + 1, cutEnd - 1); with cutAt 33 and cutEnd 35 that is 34.
        int holdFrom = CutOf(c).last;
        foreach (var kv in c.FxFirst)
            if (kv.Value <= holdFrom)
                for (int f = 0; f < c.Frames; f++) foreach (var row in c.Fx[f]) if (row.Id == kv.Key && row.Drawing.Length > 0) HerCut.Of(row.Drawing);
    }

    // The one reading of where the cut winds on
    private static (int cutAt, int cutEnd, int last) CutOf(AttackClip c)
    {
        // Frame 33 is used unless a "tele_in" drawing appears after frame 0; a tell at index 0 is
        // not taken.
        int cutAt = 33;
        int tell = Array.FindIndex(c.Boss, r => r.Drawing != null && r.Drawing.StartsWith("tele_in"));
        if (tell > 0) cutAt = tell;
        // cutEnd is the first frame whose drawing differs from cutAt's. A tell held on frames 40
        // to 42 gives cutEnd 43 and last 41; a one-frame tell at 40 gives cutEnd 41 and last 40,
        // the cut frame itself.
        int cutEnd = cutAt + 1;
        while (cutEnd < c.Frames && c.Boss[cutEnd].Drawing == c.Boss[cutAt].Drawing) cutEnd++;
        return (cutAt, cutEnd, Mathf.Min(cutAt + 1, cutEnd - 1));
    }

    // where the cut winds on, where the catch is, how long its blend runs, and when she is handed back and released
    internal static (int cutAt, int cutEnd, int catchAt, int blendEnd, int handBack, int releaseAt, int darkAt) StagingOf(AttackClip c)
    {
        // The catch frame is CutOf's last, so it is the cut frame plus one, or the cut frame when
        // the cut drawing shows for one frame only.
        var (cutAt, cutEnd, catchAt) = CutOf(c);
        int blendEnd = CatchBlend(c, catchAt).at;
        // With no boss anims, handBack equals Frames; LateUpdate never reaches that frame, so the
        // hand back never fires.
        int handBack = c.BossAnims.Count > 0 ? c.BossAnims[^1].At : c.Frames;
        // With no player anims, releaseAt equals Frames and is never reached, so End does the
        // release instead.
        int releaseAt = c.HornetAnims.Count > 0 ? c.HornetAnims[^1].End : c.Frames;
        // A release falling inside a stop that holds the player moves to that stop's end: a
        // release at 280 within a stop 275 to 290 becomes 290.
        foreach (var (from, to, holds) in c.Stops)
            if (holds.Contains("hornet") && releaseAt >= from && releaseAt < to) releaseAt = to;
        // The first beat whose label holds "dark" in any case sets the dark beat; without one it
        // comes three frames before the cut.
        var dark = c.Beats.FirstOrDefault(b => b.Label.IndexOf("dark", StringComparison.OrdinalIgnoreCase) >= 0);
        int darkAt = dark != null ? dark.At : cutAt - 3;
        return (cutAt, cutEnd, catchAt, blendEnd, handBack, releaseAt, darkAt);
    }

    // How long the glide back to the catch's own carriage point winds for, and its curve
    internal static (int at, string ease) CatchBlend(AttackClip c, int catchAt)
    {
        // A "glide" move starting on the catch frame sets the blend's length and curve; glides of
        // zero frames are passed over.
        foreach (var (at, kind, frames, ease) in c.HornetMoves)
            if (at == catchAt && kind == "glide" && frames > 0) return (catchAt + frames, ease);
        // Otherwise the blend runs to the second hit after the catch with a smoothstep: hits at 40
        // and 52 give 52; with fewer than two hits it runs 24 frames.
        var hits = c.Hits.Where(h => h.At > catchAt).ToList();
        return (hits.Count > 1 ? hits[1].At : catchAt + 24, "smooth");
    }

    /// <summary>
    /// u runs 0 to 1. At u = 0.5: "steady" 0.5, "slows" 0.75, "speeds" 0.25, "outSine" about 0.707,
    /// and any other name smoothstep 0.5.
    /// </summary>
    internal static float Ease(string ease, float u) => ease switch
    {
        "steady" => u,
        "slows" => 1f - (1f - u) * (1f - u),
        "speeds" => u * u,
        "outSine" => Mathf.Sin(u * Mathf.PI / 2f),
        _ => u * u * (3f - 2f * u),
    };

    /// <summary>
    /// Where the cross-stitch form, its facing, its slide off the walls, and her settled hold land for a cut whose mark is at <paramref name="b"/>.
    /// </summary>
    internal static (float stitchX, float stitchFace, float slide, float holdX, float holdY) Placement(AttackClip c, float b, float dir, float left, float right)
    {
        // Repeats the reading Read and Cut make, so Span can ask where a scene would fall for any
        // landing point without touching the instance.
        var (_, cutEnd, catchAt, blendEnd, _, _, _) = StagingOf(c);
        float clipA = c.Boss[0].X;
        float clipB = c.Boss[Mathf.Min(cutEnd, c.Frames - 1)].X;
        float clipO = c.Hornet[catchAt].X;
        float clipDir = clipB >= clipA ? 1f : -1f;
        float apart = Mathf.Abs(clipB - clipO);
        float s = dir * clipDir;
        // home is the room x of the player's catch mark. With b = 20, dir = 1 and apart = 11, home
        // is 9; with clipO 5, a stitch at clip x 8 and s = 1, x is 12.
        float home = b - dir * apart;
        float x = home + s * (c.CrossStitchX - clipO);
        float face = c.CrossStitchFace * s;
        // The wall slide is taken only when the clip has a cross-stitch frame; otherwise it is 0.
        float slide = c.CrossStitchAt >= 0 ? CrossStitchCopy.Slide(x, face, left, right) : 0f;
        var settled = c.Hornet[Mathf.Min(blendEnd, c.Frames - 1)];
        // The hold is the player's clip x at blendEnd mapped from home, plus the slide; holdY is
        // the clip's y, unmapped.
        return (x + slide, face, slide, home + s * (settled.X - clipO) + slide, settled.Y);
    }

    /// <summary>
    /// Must run before this component's first LateUpdate; LateUpdate ends the clip at once while k
    /// is still null.
    /// </summary>
    public void Begin(QueensVerdict move, Kit kit, AttackClip clip, Opts opts)
    {
        m = move; k = kit; c = clip; o = opts;
        // A BaseScale of zero or less falls back to the boss's current absolute x scale.
        baseScale = o.BaseScale > 0 ? o.BaseScale : Mathf.Abs(k.Self.transform.localScale.x);
        herMesh = k.Self.GetComponent<MeshRenderer>();
        for (int i = 0; i < c.BossDrawings.Count; i++) bossIndex[c.BossDrawings[i]] = i;
        Read();
        Schedule();
        Precut(c);
        // Looks up every drawing of the non-path effects ahead of playback, in the tk2d libraries
        // first and then as a loose sprite, so both caches are filled before ApplyFx reads them.
        foreach (var d in c.Fx.SelectMany(l => l).Where(r => !pathParts.Contains(r.Id) && r.Drawing.Length > 0).Select(r => r.Drawing).Distinct().ToList())
            if (!Sprite(d, out _)) GameSprite(k, d);
        // dir points from the boss toward the player at this moment; Cut keeps it and rebuilds s
        // from it.
        dir = k.HeroPos.x >= k.Self.transform.position.x ? 1f : -1f;
        s = dir * clipDir;
    }

    private void Read()
    {
        (cutAt, cutEnd, catchAt, blendEnd, handBack, releaseAt, darkAt) = StagingOf(c!);
        blendEase = CatchBlend(c!, catchAt).ease;
        clipA = c!.Boss[0].X; clipB = c.Boss[Mathf.Min(cutEnd, c.Frames - 1)].X; clipO = c.Hornet[catchAt].X;
        // Held at 0.01 or more, since Cut divides by it to get pathScale.
        clipPath = Mathf.Max(0.01f, Mathf.Abs(clipB - clipA));
        clipDir = clipB >= clipA ? 1f : -1f;
        apart = Mathf.Abs(clipB - clipO);
        var hits = c.Hits.Where(h => h.At > catchAt).ToList();
        // Effect ids first seen by the catch frame become path parts.
        foreach (var kv in c.FxFirst) if (kv.Value <= catchAt) pathParts.Add(kv.Key);
        // the rig's three wound voices: the first quick hit, and the plain hits either side of the second
        var quick = hits.Where(h => h.Mask == "quick").ToList();
        // With post-catch hits quick at 40, none at 45, quick at 50 and none at 55, the hit at 40
        // gets voice 1, 45 voice 2 and 55 voice 3.
        if (quick.Count > 0) voiceAt[quick[0].Id] = 1;
        if (quick.Count > 1)
        {
            var before = hits.LastOrDefault(h => h.Mask == "none" && h.At < quick[1].At);
            var after = hits.FirstOrDefault(h => h.Mask == "none" && h.At > quick[1].At);
            if (before != null) voiceAt[before.Id] = 2;
            if (after != null) voiceAt[after.Id] = 3;
        }
        floorAt = hits.FirstOrDefault(h => h.Mask == "ordinary")?.At ?? -1;
    }

    private void Schedule()
    {
        // Counts wild-slash cues so each takes the next entry of Proper, wrapping after four.
        int swish = 0;
        foreach (var cue in c!.Sounds)
        {
            // Cues with these prefixes are played at the player's position rather than the boss's.
            bool onHornet = cue.Name.StartsWith("hero_") || cue.Name.StartsWith("hornet_land") || cue.Name.Contains("hornet_damaging") || cue.Name.StartsWith("crowman");
            if (cue.Name.StartsWith("crowman_actual_wildslash"))
            {
                // The swish is timed from the first hit at or after the cue: a third wild slash
                // before a hit at 60 takes the 5-frame entry and starts at 55; with no hit it
                // counts back from the cue's frame plus 3, and is held at 0 or later.
                var hit = c.Hits.FirstOrDefault(x => x.At >= cue.At);
                var (wav, vol, neededFrame) = Proper[swish % Proper.Length];
                int at = (hit != null ? hit.At : cue.At + 3) - neededFrame;
                schedule.Add((Mathf.Max(0, at), wav, vol, 1f, true, "the swish of " + (hit != null ? hit.Label : cue.Label) + " (Lace's, for " + cue.Name + ")"));
                swish++;
            }
            else if (!cue.Name.StartsWith("Vespa_"))
                schedule.Add((cue.At, cue.Name, cue.Vol, cue.Rate, onHornet, cue.Label));
        }
        // LateUpdate walks the schedule with one index and needs it in frame order.
        schedule.Sort((x, y) => x.at.CompareTo(y.at));
    }

    /// <summary>
    /// An empty string when the animator, its sprite or the current sprite is missing.
    /// </summary>
    private string Drawn() =>
        k!.Anim != null && k.Anim.Sprite != null && k.Anim.Sprite.CurrentSprite != null ? k.Anim.Sprite.CurrentSprite.name : "";

    private void LateUpdate()
    {
        if (phase == Phase.Done) return;
        // A lost Kit or boss object ends the clip at once.
        if (k == null || k.Self == null) { End("her body gone"); return; }
        if (phase == Phase.Wait)
        {
            // Waits with the clock at 0 until the boss shows exactly this drawing.
            tellT += Time.deltaTime;
            if (Drawn() != "flourish_idle0000") return;
            phase = Phase.Run;
            clock = 0d;
            studyLeft = o.StudyHold;
            tellLeft = o.TellExtra;
            // Passes the seconds waited and the cut frame pushed back by TellExtra.
            m!.ClipNeedleUp(k, tellT, cutAt + o.TellExtra);
            var charge = Borrow.Get<AudioClip>(ChargeSound) ?? Sound.Loaded(ChargeSound);
            chargeSound = Sound.Start(charge, k.Self.transform.position, 1f, 1f, 0f);
            // a small step onto her clip's own start, when it is close and clear of the walls
            float startX = k.HeroPos.x + s * (clipA - clipO);
            float nowX = k.Self.transform.position.x;
            if (Mathf.Abs(startX - nowX) <= 0.5f && startX > k.Left + Somersault.WallMargin && startX < k.Right - Somersault.WallMargin)
            {
                var t = k.Self.transform;
                t.position = new Vector3(startX, t.position.y, t.position.z);
                if (k.Body != null) k.Body.position = new Vector2(startX, k.Body.position.y);
            }
        }
        else if (frozen) clock = Math.Min(holdTo, clock + (Time.captureDeltaTime > 0f ? Time.captureDeltaTime : Time.unscaledDeltaTime) * 60d);
        else if (studyLeft > 0f) studyLeft -= Time.deltaTime;
        else if (tellLeft > 0f)
        {
            tellLeft -= Time.deltaTime * 60f;
            // tellLeft counts frames; if a step takes it from 0.4 to -0.6, the clock starts at 0.6
            // so no time is lost.
            if (tellLeft <= 0f) { clock += -tellLeft; tellLeft = 0f; }
        }
        else clock += Time.deltaTime * 60d;

        // The 0.001 lets a clock of 2.9995 read as frame 3; the frame is held at the clip's last.
        int f = Mathf.Min(c!.Frames - 1, (int)Math.Floor(clock + 0.001));
        float frac = Mathf.Clamp01((float)(clock - f));
        // Fires the events of every frame passed since the last pass, in order, so a slow frame
        // skips no event; it stops as soon as one of them ends the clip.
        for (int g = last + 1; g <= f && phase == Phase.Run; g++) Events(g);
        last = Mathf.Max(last, f);
        if (phase != Phase.Run) return;
        // A frozen frame is drawn with no blend toward the next.
        Apply(f, frozen ? 0f : frac);
        // A miss ends once the last path-part frame is passed; a catch plays to the clip's last
        // frame.
        if (f >= c.Frames - 1 || missMode && f > LastPathFrame())
            End(missMode ? "the cut's mark played out (missed)" : "the clip's end");
    }

    /// <summary>
    /// The last frame any path part draws, never earlier than the catch; it is searched again on
    /// each call.
    /// </summary>
    private int LastPathFrame()
    {
        int lastFrame = catchAt;
        for (int f = 0; f < c!.Frames; f++)
            foreach (var row in c.Fx[f])
                if (pathParts.Contains(row.Id)) lastFrame = Mathf.Max(lastFrame, f);
        return lastFrame;
    }

    private void Events(int f)
    {
        // Events of a frame fire in this order; when the cut and the catch share a frame, Cut sets
        // A, B and caught before Decide reads them.
        if (f == darkAt) m!.ClipDarkBeat(k!);
        if (f == cutAt) Cut();
        if (f == catchAt) Decide();
        // After a miss, from the cut's end the boss gets her body back and the move is told, once.
        if (missed && !missMode && f >= cutEnd)
        {
            missMode = true;
            GiveBody();
            m!.ClipMissed(k!);
        }
        // Hits, the cross-stitch, post-catch shakes and post-catch sounds run only on a catch.
        if (caught)
            foreach (var h in c!.Hits) if (h.At == f) Hit(h);
        if (caught && f == c!.CrossStitchAt) CrossStitch();
        foreach (var (at, word) in c!.Shakes)
            if (at == f && (f <= catchAt || caught)) ShakeOf(word);
        while (soundAt < schedule.Count && schedule[soundAt].at <= f)
        {
            // A skipped cue is still used up, so after a miss no cue past the catch frame plays.
            var cue = schedule[soundAt++];
            if (cue.at <= catchAt || caught) Play(cue.wav, cue.vol, cue.rate, cue.onHornet, cue.why, cue.at);
        }
        if (caught && f == handBack) HandBack();
        // The floor pose waits for the hand back and fires only on the floor hit's frame.
        if (caught && o.PoseAtFloor && f == floorAt && handedBack)
        {
            GiveFlourish();
            m!.ClipPoseOver(k!);
        }
        if (caught && f == releaseAt) Release();
    }

    /// <summary>
    /// Room x of a clip x, pivoting on the catch: with O 9, s -1 and clipO 5, clip x 8 maps to 6.
    /// </summary>
    private float Map(float x) => O + s * (x - clipO);

    /// <summary>
    /// Room x on the cut path, anchored at A and stretched by pathScale: with A.x 2, clipA 0, s 1
    /// and pathScale 0.5, clip x 10 maps to 7.
    /// </summary>
    private float PathMap(float x) => A.x + s * (x - clipA) * pathScale;

    private void Cut()
    {
        chargeSound?.FadeOut(0.05f);
        chargeSound = null;
        Vector2 at = k!.Self.transform.position;
        float heroX = k.HeroPos.x;
        // When the player is already behind the boss, the landing is measured from the boss
        // instead of from the player.
        bool behind = (heroX - at.x) * dir < 0f;
        float from = behind ? at.x : heroX;
        s = dir * clipDir;
        A = at;
        // The body's type is saved only once and the body made kinematic, so the clip's placement
        // is not fought by physics; GiveBody puts it back.
        if (k.Body != null && !bodyWas.HasValue)
        {
            bodyWas = k.Body.bodyType;
            k.Body.linearVelocity = Vector2.zero;
            k.Body.bodyType = RigidbodyType2D.Kinematic;
        }
        // The landing is apart past the start point, clamped off the walls: boss at 3, player at
        // 8, dir 1 and apart 11 give 19, so O is 8.
        B = new Vector2(k.ClampX(from + dir * apart, o.WallStop), at.y);
        O = B.x - dir * apart;
        // wallShort records that the clamp moved the landing; InBox then reaches to the wall.
        wallShort = Mathf.Abs(B.x - (from + dir * apart)) > 0.001f;
        (stitchX, stitchFace, slide, holdX, _) = Placement(c!, B.x, dir, k.Left, k.Right);
        pathScale = Mathf.Abs(B.x - A.x) / clipPath;
        // The cut line handed to the move sits 2.02 above the floor at both ends.
        m!.ClipCut(k, new Vector2(A.x, k.Floor + 2f + 0.02f), new Vector2(B.x, k.Floor + 2f + 0.02f), dir, wallShort);
        refusedUntil = -1f;
        // A first catch test at the cut; Decide tests again at the catch if this one failed.
        caught = InBox();
    }

    private bool InBox()
    {
        var hero = HeroController.instance;
        if (hero == null || Time.time < refusedUntil) return false;
        var hurt = HurtBounds(hero, hero.GetComponent<Collider2D>());
        // The strike spans A to B, plus FrontReach past B on the front side, and to the wall
        // itself when the wall cut it short.
        float lo = Mathf.Min(A.x, B.x), hi = Mathf.Max(A.x, B.x);
        if (dir > 0f) hi = Mathf.Max(hi, B.x + o.FrontReach);
        else lo = Mathf.Min(lo, B.x - o.FrontReach);
        if (wallShort)
        {
            if (dir > 0f) hi = Mathf.Max(hi, k!.Right);
            else lo = Mathf.Min(lo, k!.Left);
        }
        // Both the horizontal span and the height band must overlap the hurt box before the wound
        // gate is asked.
        if (!(hurt.max.x >= lo && hurt.min.x <= hi && hurt.max.y >= k!.Floor + o.BoxLow && hurt.min.y <= k.Floor + o.BoxHigh)) return false;
        var gate = Wounder.Try(k);
        if (gate == Wounder.Gate.Wound) return true;
        // A bell bind refuses for the rest of the clip; any other refusal but None waits 0.3 s;
        // None refuses without a wait.
        if (gate == Wounder.Gate.BellBind) refusedUntil = float.MaxValue;
        else if (gate != Wounder.Gate.None) refusedUntil = Time.time + 0.3f;
        return false;
    }

    internal static Bounds HurtBounds(HeroController hero, Collider2D body)
    {
        // The HeroBox collider is preferred; when it is off or inactive, bounds far below the
        // world are returned so no overlap test passes.
        var box = hero.GetComponentInChildren<HeroBox>(true)?.GetComponent<Collider2D>();
        if (box != null)
        {
            if (!box.enabled || !box.gameObject.activeInHierarchy || HeroBox.Inactive)
                return new Bounds(new Vector3(0f, -100000f, 0f), Vector3.zero);
            return box.bounds;
        }
        // Without a HeroBox, the player's own collider, or a 0.6 by 1.3 box at the player.
        return body != null ? body.bounds : new Bounds(hero.transform.position, new Vector3(0.6f, 1.3f, 0f));
    }

    private void Decide()
    {
        if (!caught) caught = InBox();
        var hero = HeroController.instance;
        // The pin is asked to hold through the release plus a second: a release 253 frames after
        // the catch gives about 5.22 s.
        float hold = (releaseAt - catchAt) / 60f + 1f;
        if (o.ForceMiss) caught = false;
        if (o.ForceCaught && !caught && hero != null && hero.CanTakeDamage()) caught = true;
        if (caught && hero != null)
        {
            var anim = c!.HornetAt(catchAt);
            // A refused pin turns the catch into a miss.
            if (!Pin.Hold(k!, anim != null && anim.Clip.Length > 0 ? anim.Clip : "Wound", hold)) caught = false;
        }
        if (!caught) { missed = true; return; }
        // off0 is how far the player stands from where the clip places them at the catch; Offset
        // eases it away over the blend.
        off0 = (Vector2)hero!.transform.position - new Vector2(Map(c!.Hornet[catchAt].X) + slide, c.Hornet[catchAt].Y);
        if (o.Stage)
        {
            // The staged catch covers the scene in full white while Restage moves it; the rig and
            // bloom are made inside Restage, which gives up without a live, pinned player.
            white?.Destroy();
            white = VerdictBlack.Make(Color.white);
            white.Set(1f);
            Restage();
            mono = ClipMono.Make(k!, rig, () => crossStitch);
            monoOn = mono != null;
            CatchHit(hero);
        }
        else
        {
            MakeRig();
            bloom = ClipBloom.Make(this, k!, rig);
            frame?.Release(k!, "a new catch");
            // Unstaged, the frame holds between the settled hold and the landing point.
            frame = VerdictFrame.Hold(k!, holdX, B.x, "clip");
        }
        m!.ClipCaught(k!);
    }

    // under the white, the scene is moved so her catch sits in the room's middle, within the camera's bounds
    private void Restage()
    {
        var hero = HeroController.instance;
        // Does nothing unless the player is alive and pinned.
        if (hero == null || hero.cState.dead || !Pin.Active) return;
        float mid = (k!.Left + k.Right) * 0.5f;
        // The new O is clipO as it stands, or mirrored about the room's middle when s is -1: with
        // the middle at 20 and clipO 5, s -1 gives 35.
        float newO = mid + s * (clipO - mid);
        float shift = newO - O;
        var cam = GameCameras.instance != null ? GameCameras.instance.cameraController : null;
        frame?.Release(k, "the placing");
        frame = null;
        float lead = 0f;
        if (o.StageShift)
        {
            var (lo, hi, hold) = Span(B.x + shift);
            float centre = (lo + hi) * 0.5f;
            // The lead moves the scene toward the player's x, taken relative to the settled hold
            // after the shift.
            float want = hero.transform.position.x - hold;
            var area = Vespa.World.Room.Window ?? (cam != null ? cam.CurrentLockArea : null);
            // The lead is kept so the span's centre stays within the camera limits; with no lock
            // area both limits start at 0, which leaves a lead of 0 at most.
            float min = area != null ? area.cameraXMin - centre : 0f;
            float max = area != null ? area.cameraXMax - centre : 0f;
            // The landing point must stay WallStop from each wall and the hold 0.5 from each wall;
            // if no lead meets every limit, none is added.
            min = Mathf.Max(min, k.Left + o.WallStop - (B.x + shift), k.Left + 0.5f - hold);
            max = Mathf.Min(max, k.Right - o.WallStop - (B.x + shift), k.Right - 0.5f - hold);
            if (min <= max) lead = Mathf.Clamp(want, min, max);
        }
        shift += lead;
        O = newO + lead;
        A.x += shift;
        B.x += shift;
        (stitchX, stitchFace, slide, holdX, _) = Placement(c!, B.x, dir, k.Left, k.Right);
        // The player will be placed straight on the clip's track under the white, so no offset is
        // left to blend away.
        off0 = Vector2.zero;
        MakeRig();
        bloom = ClipBloom.Make(this, k, rig);
        var (spanLo, spanHi, _) = Span(B.x);
        // With a cross-stitch the frame holds the scene's whole span; without one, the hold to the
        // landing point.
        frame = c!.CrossStitchAt >= 0
            ? VerdictFrame.Hold(k, spanLo, spanHi, "clip, placed under the white: the scene's span")
            : VerdictFrame.Hold(k, holdX, B.x, "clip, placed under the white");
        if (cam != null && frame != null) cam.SnapTo(frame.X, cam.transform.position.y);
    }

    // the stretch of floor the clip covers from a cut mark at bx, and her settled hold
    private (float lo, float hi, float holdX) Span(float bx)
    {
        var p = Placement(c!, bx, dir, k!.Left, k.Right);
        // Without a cross-stitch the span runs between the hold and the landing point.
        if (c!.CrossStitchAt < 0) return (Mathf.Min(p.holdX, bx), Mathf.Max(p.holdX, bx), p.holdX);
        float side = p.stitchFace < 0f ? -1f : 1f;
        // With one, the span reaches 12.95 ahead of the stitch on its facing side and 7.05 behind,
        // joined with the hold and the landing point.
        float ahead = p.stitchX + side * 12.95f;
        float behind = p.stitchX - side * 7.05f;
        return (Mathf.Min(Mathf.Min(ahead, behind), Mathf.Min(p.holdX, bx)), Mathf.Max(Mathf.Max(ahead, behind), Mathf.Max(p.holdX, bx)), p.holdX);
    }

    private float WhiteAlpha(float t)
    {
        float alpha = 0f;
        // With catch 34, WhiteHold 2 and WhiteOut 6: full white for t 34 to 36, then 1 - 1/7 ≈
        // 0.857 at 36, about 0.143 at 41, and 0 from 42.
        float fadeFrom = catchAt + o.WhiteHold;
        if (t >= catchAt && t < fadeFrom) alpha = 1f;
        else if (t >= fadeFrom && t < fadeFrom + o.WhiteOut) alpha = 1f - (t - fadeFrom + 1f) / (o.WhiteOut + 1f);
        if (floorAt >= 0)
        {
            // The floor hit gives one frame of full white and then its own fade; where the two
            // overlap the brighter one is kept.
            float floorFade = floorAt + 1f;
            if (t >= floorAt && t < floorFade) alpha = 1f;
            else if (t >= floorFade && t < floorFade + o.FloorWhiteOut) alpha = Mathf.Max(alpha, 1f - (t - floorFade + 1f) / (o.FloorWhiteOut + 1f));
        }
        return Mathf.Clamp01(alpha);
    }

    private void CatchHit(HeroController hero)
    {
        if (hero == null || hero.cState.dead) return;
        Vector2 at = hero.transform.position;
        if (rig != null)
        {
            // The catch turns on the rig's second wound voice at 60% of its volume.
            var voice = rig.transform.Find("Audio Hornet Wound 2");
            if (voice != null)
            {
                var source = voice.GetComponent<AudioSource>();
                if (source != null) source.volume *= 0.6f;
                voice.gameObject.SetActive(true);
            }
        }
        Play("hero_damage", 1f, 1f, true, "the catch's hit", catchAt);
        if (hitFx != null)
        {
            hitFx.position = new Vector3(at.x, at.y, HeroZ());
            hitFx.rotation = Quaternion.Euler(0f, 0f, dir > 0f ? 0f : 180f);
            if (!hitFx.gameObject.activeSelf) hitFx.gameObject.SetActive(true);
            foreach (var ps in sparks)
            {
                if (ps == null) continue;
                var emission = ps.emission;
                // Each spark system emits its first burst's maximum count held to 1 to 12, or 3
                // when it has no burst.
                ps.Emit(emission.burstCount > 0 ? Mathf.Clamp((int)emission.GetBurst(0).count.constantMax, 1, 12) : 3);
            }
        }
        hero.SpriteFlash?.FlashEnemyHit();
        if (GameManager.instance != null) GameManager.instance.FreezeMoment(CatchFreeze, null);
    }

    private void MakeRig()
    {
        if (Shelf.Get(RigPath) == null) return;
        rig = Shelf.Copy(RigPath, "Vespa Verdict Clip Rig");
        rig.transform.SetParent(null, false);
        var animator = rig.GetComponent<Animator>();
        // The copy's animator is removed so it stays as copied; these parts are destroyed and the
        // next ones have their sprites switched off.
        if (animator != null) Destroy(animator);
        foreach (var path in new[] { "lace", "lace collider", "hero damager", "Fake Hornet", "Audio Lace Laugh", "Hornet_Hit_Effects/hit particle burst web", "pointer glow/Final Burst" })
        {
            var part = rig.transform.Find(path);
            if (part != null) Destroy(part.gameObject);
        }
        foreach (var path in new[] { "black_solid", "vignette_large_v01", "White Flash", "pointer glow" })
        {
            var part = rig.transform.Find(path);
            if (part == null) continue;
            var pic = part.GetComponent<SpriteRenderer>();
            if (pic != null) pic.enabled = false;
        }
        var haze = rig.transform.Find("pointer glow/haze2");
        if (haze != null)
        {
            var pic = haze.GetComponent<SpriteRenderer>();
            if (pic != null) pic.enabled = false;
        }
        hitFx = rig.transform.Find("Hornet_Hit_Effects");
        if (hitFx != null)
        {
            hitFx.gameObject.SetActive(false);
            sparks = hitFx.GetComponentsInChildren<ParticleSystem>(true);
            // Sparks are whitened, shrunk and slowed to 55%, and their emission turned off, so
            // only the Emit calls in CatchHit and Sparks show them.
            foreach (var ps in sparks)
            {
                var main = ps.main;
                main.startColor = Color.white;
                main.startSizeMultiplier *= 0.55f;
                main.startSpeedMultiplier *= 0.55f;
                var emission = ps.emission;
                emission.enabled = false;
            }
        }
        // Audio children start inactive; the catch and voiced hits turn them on one by one.
        foreach (var path in new[] { "Audio", "Audio Hornet Wound 1", "Audio Hornet Wound 2", "Audio Hornet Wound 3" })
        {
            var part = rig.transform.Find(path);
            if (part != null) part.gameObject.SetActive(false);
        }
        var hero = HeroController.instance;
        // The rig stands at the player, or at the boss with no hero controller.
        rig.transform.position = hero != null ? hero.transform.position : k!.Self.transform.position;
        rig.transform.localScale = new Vector3(1.112f, 1f, 1f);
        rig.SetActive(true);
    }

    private void Hit(AttackClip.Hit h)
    {
        var hero = HeroController.instance;
        if (hero == null || hero.cState.dead) return;
        Vector2 at = hero.transform.position;
        switch (h.Mask)
        {
            case "quick":
                // A quick hit deals one point of damage through the hero's quick-damage path, with
                // its shake.
                hero.TakeQuickDamage(1, false);
                ShakeOf(h.Shake);
                break;
            case "ordinary":
                Floor(h, hero);
                break;
            default:
                ShakeOf(h.Shake);
                break;
        }
        // While the mono pass runs and before the floor hit, hit bursts are shown as sparks
        // instead.
        bool sparksOnly = monoOn && floorAt >= 0 && h.At < floorAt;
        if (h.Burst.Length > 0)
        {
            if (sparksOnly) Sparks(h, at);
            else Burst(h, at);
        }
        // Extra sparks are added unless a burst already became sparks; the floor hit never adds
        // them.
        if (h.Mask != "ordinary" && h.Sparks && (!sparksOnly || h.Burst.Length <= 0)) Sparks(h, at);
        if (h.Voice && voiceAt.TryGetValue(h.Id, out int voiceNo) && rig != null)
        {
            var voice = rig.transform.Find($"Audio Hornet Wound {voiceNo}");
            if (voice != null)
            {
                var source = voice.GetComponent<AudioSource>();
                if (source != null) source.volume *= 0.6f;
                voice.gameObject.SetActive(true);
            }
        }
        if (h.Mask != "ordinary" && h.Bloom) bloom?.Flash(h.At, o.FlashFrames);
        if (h.Flash == "enemyhit" && hero.SpriteFlash != null) hero.SpriteFlash.FlashEnemyHit();
        // The freeze name is parsed in any case; a parsed value of -1 is passed over.
        if (h.Freeze.Length > 0 && Enum.TryParse(h.Freeze, true, out GlobalEnums.FreezeMomentTypes freeze) && (int)freeze != -1 && GameManager.instance != null)
            GameManager.instance.FreezeMoment(freeze, null);
    }

    private void CrossStitch()
    {
        // Replaces any copy still up.
        crossStitch?.Destroy();
        crossStitch = CrossStitchCopy.Spawn(k!, new Vector2(stitchX, c!.CrossStitchY), stitchFace, HeroZ(), "clip", c.CrossStitchAt, false, false, 0f, false);
    }

    private void CrossStitchUpkeep() => crossStitch?.Upkeep(k!, "clip");

    private void EmbersOut(int f, float frac)
    {
        if (!caught || embersGone || c!.EmbersFrom < 0 || f < c.EmbersFrom) return;
        // left falls from 1 to 0 between EmbersFrom and EmbersTo: from 100 to 120 at f 110 with
        // frac 0.5 it is 0.475; once 0, the embers are not touched again.
        float left = f >= c.EmbersTo ? 0f : Mathf.Clamp01((c.EmbersTo - (f + frac)) / Mathf.Max(1, c.EmbersTo - c.EmbersFrom));
        m!.ClipEmbersOut(k!, left, f);
        if (left <= 0f) embersGone = true;
    }

    private void Burst(AttackClip.Hit h, Vector2 at)
    {
        // The borrowed profile is preferred, then the boss's own hit-effect profile.
        var profile = Borrow.Get<EnemyHitEffectsProfile>(HitProfileName) ?? k!.Self.GetComponent<EnemyHitEffectsRegular>()?.Profile;
        if (profile == null) return;
        fullField ??= typeof(EnemyHitEffectsProfile).GetField("FullEffects", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        minField ??= typeof(EnemyHitEffectsProfile).GetField("MinimalEffects", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        var field = h.Burst == "full" ? fullField : minField;
        if (field?.GetValue(profile) is not EnemyHitEffectsProfile.ProfileSection section || section.SpawnEffectPrefabs == null) return;
        // A given aim is mirrored by s when its x is not near zero; otherwise the burst points
        // along dir.
        var aim = h.Aim is Vector2 given && Mathf.Abs(given.x) > 0.0001f ? new Vector2(given.x * s, given.y) : new Vector2(dir, 0f);
        float angle = Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg;
        if (angle < 0f) angle += 360f;
        // Aims within 40° of straight down are turned straight up: an aim of (0.2, -1) is about
        // 281° and becomes 90°.
        if (Mathf.Abs(angle - 270f) <= 40f) angle = 90f;
        foreach (var prefab in section.SpawnEffectPrefabs)
        {
            if (prefab == null) continue;
            var spawned = ObjectPool.Spawn(prefab, new Vector3(at.x, at.y, HeroZ()));
            if (spawned != null) spawned.transform.rotation = Quaternion.Euler(0f, 0f, angle);
        }
    }

    private void ShakeOf(string word)
    {
        // "small" and "big" name fixed shakes; an empty word or "none" gives no shake, and any
        // other word is used as the shake's own name.
        string? shake = word == "small" ? "SmallShake" : word == "big" ? "BigShakeQuick" : word.Length > 0 && word != "none" ? word : null;
        if (shake == null) return;
        Shake.Do(shake, k!.Self);
    }

    private void Floor(AttackClip.Hit h, HeroController hero)
    {
        // The hit stops time only when it has a stop and holds the player, the boss and the
        // effects.
        bool hold = h.Stop > 0 && h.Holds.Contains("hornet") && h.Holds.Contains("boss") && h.Holds.Contains("fx");
        if (Pin.StrikeInHold(k!, 1, hold)) Heavy(hero);
        // A floor hit with no shake set still shakes big.
        ShakeOf(h.Shake == "none" ? "big" : h.Shake);
        if (h.Crash) Recipe.Play("vespa.crash.land", k!.Self.transform, k.Facing > 0f);
        if (hold)
        {
            // The clock is frozen up to the stop's end; when the freeze finishes, it jumps there
            // if it has not yet arrived.
            holdTo = h.At + h.Stop;
            frozen = true;
            GameManager.instance.StartCoroutine(GameManager.instance.FreezeMoment(0f, h.Stop / 60f, 0f, 0f, () =>
            {
                frozen = false;
                if (clock < holdTo) clock = holdTo;
            }));
        }
    }

    private void Heavy(HeroController hero)
    {
        var at = hero.transform.position;
        var single = hero.takeHitSingleEffectPrefab;
        var twice = hero.takeHitDoubleEffectPrefab;
        // With no double-hit effect the plain hurt is used instead.
        if (twice == null) { MultiHit.HurtNow(hero); return; }
        if (single != null)
            foreach (var fx in MultiHit.OnHer(single, at)) fx.SetActive(false);
        var spawned = ObjectPool.Spawn(twice, at);
        if (spawned != null)
            foreach (var anim in spawned.GetComponentsInChildren<Animator>())
                if (anim.isActiveAndEnabled) anim.Update(0f);
    }

    private void Sparks(AttackClip.Hit h, Vector2 at)
    {
        if (hitFx == null) return;
        // Sparks point along the mirrored aim, or straight down without one.
        var aim = h.Aim is Vector2 given && given.sqrMagnitude > 1e-06f ? new Vector2(given.x * s, given.y) : Vector2.down;
        hitFx.position = new Vector3(at.x, at.y, HeroZ());
        hitFx.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg);
        if (!hitFx.gameObject.activeSelf) hitFx.gameObject.SetActive(true);
        foreach (var ps in sparks)
        {
            if (ps == null) continue;
            var emission = ps.emission;
            ps.Emit(emission.burstCount > 0 ? Mathf.Clamp((int)emission.GetBurst(0).count.constantMax, 1, 12) : 3);
        }
    }

    private float HeroZ() =>
        HeroController.instance != null ? HeroController.instance.transform.position.z : k!.Self.transform.position.z;

    private void Play(string name, float vol, float rate, bool onHornet, string why, int frame)
    {
        var clip = Borrow.Get<AudioClip>(name) ?? Sound.Loaded(name);
        if (clip == null) return;
        var at = onHornet && HeroController.instance != null ? HeroController.instance.transform.position : k!.Self.transform.position;
        Sound.Play(clip, at, rate, vol);
    }

    /// <summary>
    /// From here the boss is hers again: upright, scaled by her facing, shown, solid, hittable and
    /// still; Apply then only swaps her drawings.
    /// </summary>
    private void HandBack()
    {
        handedBack = true;
        var t = k!.Self.transform;
        t.rotation = Quaternion.identity;
        float face = c!.Boss[handBack].Face * s;
        t.localScale = new Vector3(Mathf.Sign(face) * baseScale, baseScale, t.localScale.z);
        if (herMesh != null) herMesh.enabled = true;
        k.Face(face >= 0f ? 1f : -1f, true);
        GiveBody();
        k.Pass(false);
        k.Health.IsInvincible = false;
        if (k.Touch != null) k.Touch.enabled = true;
        if (k.Body != null) k.Body.linearVelocity = Vector2.zero;
        m!.ClipIdle(k);
    }

    private void Release()
    {
        released = true;
        var hero = HeroController.instance;
        if (hero != null)
        {
            hero.transform.rotation = Quaternion.identity;
            var rb2d = hero.GetComponent<Rigidbody2D>();
            if (rb2d != null) rb2d.rotation = 0f;
        }
        bool recoil = c!.Release == "recoil" && hero != null && !hero.cState.dead;
        // A "recoil" release passes the pin's second flag as false and starts a knockback; any
        // other release sets it true.
        Pin.End(recoil ? "into her knockback (the clip's release)" : "up (the clip's rise)", !recoil);
        if (recoil) Knockback(hero!);
        frame?.Release(k!, "her release");
        frame = null;
        if (o.PoseAtRelease && handedBack) GiveFlourish();
        m!.ClipReleased();
    }

    private void Knockback(HeroController hero)
    {
        startRecoil ??= typeof(HeroController).GetMethod("StartRecoil", BindingFlags.Instance | BindingFlags.NonPublic);
        recoilRoutineField ??= typeof(HeroController).GetField("recoilRoutine", BindingFlags.Instance | BindingFlags.NonPublic);
        if (startRecoil == null) return;
        // With the boss right of the player, ReleaseToward true gives the left side and false the
        // right; with the boss left, the reverse.
        var side = (k!.Self.transform.position.x >= hero.transform.position.x) != o.ReleaseToward
            ? GlobalEnums.CollisionSide.right
            : GlobalEnums.CollisionSide.left;
        if (hero.cState.recoiling || hero.cState.recoilFrozen) hero.CancelDamageRecoil();
        float down = hero.DAMAGE_FREEZE_DOWN, wait = hero.DAMAGE_FREEZE_WAIT, up = hero.DAMAGE_FREEZE_UP, speed = hero.DAMAGE_FREEZE_SPEED;
        // The hero's damage-freeze timings are zeroed only while the recoil starts, and put back
        // in finally even if the call throws.
        hero.DAMAGE_FREEZE_DOWN = 0f;
        hero.DAMAGE_FREEZE_WAIT = 0f;
        hero.DAMAGE_FREEZE_UP = 0f;
        hero.DAMAGE_FREEZE_SPEED = 1f;
        try
        {
            if (startRecoil.Invoke(hero, new object[] { side, 0 }) is System.Collections.IEnumerator routine)
            {
                var running = hero.StartCoroutine(routine);
                // The started coroutine is stored in the hero's recoilRoutine field.
                recoilRoutineField?.SetValue(hero, running);
            }
        }
        finally
        {
            hero.DAMAGE_FREEZE_DOWN = down;
            hero.DAMAGE_FREEZE_WAIT = wait;
            hero.DAMAGE_FREEZE_UP = up;
            hero.DAMAGE_FREEZE_SPEED = speed;
        }
    }

    private void Apply(int f, float frac)
    {
        // Before a miss or the hand back the clip drives the boss fully; after the hand back only
        // her drawing follows the clip, until she gets her flourish.
        if (!missMode && !handedBack) ApplyBoss(f, frac);
        else if (handedBack && !flourishGiven)
        {
            var drawing = c!.Boss[f].Drawing;
            if (drawing != null && drawing != heldDrawing && bossIndex.TryGetValue(drawing, out int index))
            {
                k!.Hold(Splice, index);
                heldDrawing = drawing;
            }
        }
        // The player is driven from the catch until the release.
        if (caught && !released && f >= catchAt) ApplyHornet(f, frac);
        ApplyFx(f);
        CrossStitchUpkeep();
        EmbersOut(f, frozen ? 0f : frac);
        bloom?.Apply(f);
        if (white != null || mono != null)
        {
            float t = f + (frozen ? 0f : frac);
            if (mono != null)
            {
                // The mono pass ends for good at the floor hit.
                if (monoOn && floorAt >= 0 && f >= floorAt) { mono.Off(); monoOn = false; }
                if (monoOn) mono.Apply();
            }
            if (white != null)
            {
                white.Set(WhiteAlpha(t));
                // The white stays until the last of its fades ends, the floor's when there is a
                // floor hit.
                float gone = floorAt >= 0 ? floorAt + 1 + o.FloorWhiteOut : catchAt + o.WhiteHold + o.WhiteOut;
                if (t >= gone) { white.Destroy(); white = null; }
            }
        }
    }

    private void ApplyBoss(int f, float frac)
    {
        var row = c!.Boss[f];
        var t = k!.Self.transform;
        if (row.Drawing == null)
        {
            // A frame with no drawing hides the boss.
            if (herMesh != null) herMesh.enabled = false;
        }
        else
        {
            if (herMesh != null) herMesh.enabled = true;
            if (row.Drawing != heldDrawing && bossIndex.TryGetValue(row.Drawing, out int index))
            {
                k.Hold(Splice, index);
                heldDrawing = row.Drawing;
            }
        }
        // Position is driven only from the cut on; before it only scale, rotation and facing are
        // set.
        bool onPath = f >= cutAt && f < cutEnd;
        if (f >= cutAt)
        {
            float x = onPath ? PathMap(row.X) : Map(row.X), y = row.Y;
            // Off the path, the position blends toward the next frame unless it is put in place or
            // hidden: mapped x 10 and 12 at frac 0.5 give 11.
            if (!onPath && frac > 0f && f + 1 < c.Frames && !c.BossPuts.Contains(f + 1) && c.Boss[f + 1].Drawing != null)
            {
                x = Mathf.Lerp(x, Map(c.Boss[f + 1].X), frac);
                y = Mathf.Lerp(y, c.Boss[f + 1].Y, frac);
            }
            t.position = new Vector3(x, y, t.position.z);
            if (k.Body != null)
            {
                k.Body.position = new Vector2(x, y);
                k.Body.linearVelocity = Vector2.zero;
            }
        }
        float face = row.Face * s;
        // Path frames are also stretched by pathScale in x.
        t.localScale = new Vector3(face * row.Sx * (onPath ? pathScale : 1f) * baseScale, row.Sy * baseScale, t.localScale.z);
        t.rotation = Quaternion.Euler(0f, 0f, row.Rot * s);
        k.Facing = face >= 0f ? 1f : -1f;
    }

    private void ApplyHornet(int f, float frac)
    {
        var heroC = HeroController.instance;
        // Does nothing unless the player is alive and pinned.
        if (heroC == null || heroC.cState.dead || !Pin.Active) return;
        var row = c!.Hornet[f];
        float x = Map(row.X), y = row.Y;
        // No blend into the release frame, so the player reaches the release on the clip's exact
        // mark.
        if (frac > 0 && f + 1 < c.Frames && f + 1 < releaseAt) { x = Mathf.Lerp(x, Map(c.Hornet[f + 1].X), frac); y = Mathf.Lerp(y, c.Hornet[f + 1].Y, frac); }
        Pin.Place(new Vector2(x + slide, y) + Offset(f, frac > 0 && f + 1 < c.Frames && f + 1 < releaseAt ? frac : 0f));
        var face = row.Face * s;
        if (face != heroFace)
        {
            if (face > 0) heroC.FaceRight(); else heroC.FaceLeft();
            heroFace = face;
        }
        var turn = row.Rot * s;
        if (turn != heroRot) { heroC.transform.rotation = Quaternion.Euler(0, 0, turn); var rb2d = heroC.GetComponent<Rigidbody2D>(); if (rb2d != null) rb2d.rotation = turn; heroRot = turn; }
        var clip = c.HornetAt(f);
        // A frame with no animation named falls back to "Wound".
        var wanted = clip is { Clip.Length: > 0 } ? clip.Clip : "Wound";
        if (wanted != heroClip)
        {
            Pin.Pose(wanted);
            heroClip = wanted; heroDrawing = "";
            heroFrames = heroC.AnimCtrl != null ? heroC.AnimCtrl.GetClip(wanted) : null;
        }
        if (row.Drawing != null && row.Drawing != heroDrawing && heroFrames != null)
        {
            var ha = heroC.GetComponent<tk2dSpriteAnimator>();
            if (ha != null)
            {
                // Finds the frame of the current clip showing this drawing; the animator is paused
                // there, at frame 0 when it is not found.
                int frame = -1;
                for (int i = 0; i < heroFrames.frames.Length; i++)
                {
                    var fr = heroFrames.frames[i];
                    if (fr.spriteCollection != null && fr.spriteId >= 0 && fr.spriteId < fr.spriteCollection.spriteDefinitions.Length
                        && fr.spriteCollection.spriteDefinitions[fr.spriteId].name == row.Drawing) { frame = i; break; }
                }
                if (ha.CurrentClip != heroFrames) ha.Play(heroFrames);
                ha.PlayFromFrame(Mathf.Max(0, frame)); ha.Pause();
                var draw = heroFrames.frames[Mathf.Max(0, frame)];
                // A drawing the clip lacks is shown from the sprite cache on top of frame 0.
                if (frame < 0 && Sprite(row.Drawing, out var own))
                {
                    // a drawing her clip doesn't hold: shown from wherever it was found, on the nearest frame
                    if (ha.Sprite != null) ha.Sprite.SetSprite(own.c, own.i);
                    unheld.Add(row.Drawing);
                }
                else if (ha.Sprite != null) ha.Sprite.SetSprite(draw.spriteCollection, draw.spriteId);
                heroDrawing = row.Drawing;
            }
        }
    }

    // what is left of her offset at the catch, eased away over the blend
    private Vector2 Offset(int f, float frac = 0f)
    {
        // With off0 (1, 0.5), catch 34 and blendEnd 58, frame 46 gives u 0.5 and a smoothstep of
        // 0.5, so (0.5, 0.25) is left.
        if (f >= blendEnd || blendEnd <= catchAt) return Vector2.zero;
        float u = Mathf.Clamp01((f + frac - catchAt) / (blendEnd - catchAt));
        return off0 * (1f - Ease(blendEase, u));
    }

    private void ApplyFx(int f)
    {
        // Views not drawn this frame are hidden at the end.
        foreach (var v in views.Values) v.Seen = false;
        foreach (var row in c!.Fx[f])
        {
            bool onPath = pathParts.Contains(row.Id);
            // A miss draws only path parts; before the catch all rows draw; after it, only on a
            // catch.
            if (missMode && !onPath) continue;
            if (!(caught || missMode || f <= catchAt || onPath)) continue;
            if (!views.TryGetValue(row.Id, out var view))
            {
                view = new ClipFxView("Vespa Verdict Clip " + row.Id);
                views[row.Id] = view;
            }
            var cut = onPath ? HerCut.Of(row.Drawing) : null;
            (tk2dSpriteCollectionData c, int i) def = (null!, -1);
            Sprite? loose = null;
            // Path parts draw their HerCut sprite; other rows use a tk2d sprite, then a loose
            // sprite; a row with none is skipped and its view hidden.
            if (cut == null && !Sprite(row.Drawing, out def) && (loose = GameSprite(k!, row.Drawing)) == null) continue;
            float x = onPath ? PathMap(row.X) : Map(row.X), y = row.Y;
            // Effects tied to the player follow the same slide and blend offset as the player.
            if (caught && !onPath && c.HornetFx.Contains(row.Id))
            {
                var off = Offset(f, 0f);
                x += slide + off.x;
                y += off.y;
            }
            // Loose sprites scale by ppu / 64; tk2d drawings by their GameScale or 1.
            float scale = cut != null ? 1f : loose != null ? loose.pixelsPerUnit / EditorPpu : GameScale.TryGetValue(row.Drawing, out var gs) ? gs : 1f;
            float sx = row.Sx * scale * s * (onPath ? pathScale : 1f), sy = row.Sy * scale;
            // Path parts share the boss's sorting layer and order and sit at her depth plus an
            // offset; other rows go to "Over" at order 24, just in front of the player.
            int layer = onPath && herMesh != null ? herMesh.sortingLayerID : SortingLayer.NameToID("Over");
            int order = onPath && herMesh != null ? herMesh.sortingOrder : 24;
            float z = onPath ? k!.Self.transform.position.z + BehindByDepth.Depth : HeroZ() - 0.012f;
            if (cut != null || loose != null) view.ShowSprite(cut ?? loose!, new Vector3(x, y, z), row.Rot * s, sx, sy, row.Alpha, layer, order);
            else view.Show(def.c, def.i, new Vector3(x, y, z), row.Rot * s, sx, sy, row.Alpha, layer, order);
            view.Seen = true;
        }
        foreach (var v in views.Values) if (!v.Seen) v.Hide();
    }

    private bool Sprite(string name, out (tk2dSpriteCollectionData c, int i) sp) => FindDrawing(k!, name, sprites, out sp);

    internal static bool FindDrawing(Kit k, string name, Dictionary<string, (tk2dSpriteCollectionData c, int i)> sprites, out (tk2dSpriteCollectionData c, int i) sp)
    {
        // A cached miss returns false without searching again.
        if (sprites.TryGetValue(name, out sp)) return sp.c != null;
        var heroAnim = HeroController.instance != null ? HeroController.instance.GetComponent<tk2dSpriteAnimator>() : null;
        // Libraries are searched in this order and the first match wins; only the second pair
        // records a GameScale.
        foreach (var (library, scaled) in new (tk2dSpriteAnimation?, bool)[]
        {
            (Library.Get(SentinelLibrary), false),
            (k.Anim != null ? k.Anim.Library : null, false),
            (Library.Get(StrikesLibrary), true),
            (heroAnim != null ? heroAnim.Library : null, true),
        })
        {
            if (library == null || library.clips == null) continue;
            foreach (var clip in library.clips)
            {
                if (clip == null || clip.frames == null) continue;
                foreach (var fr in clip.frames)
                {
                    if (fr.spriteCollection != null && fr.spriteId >= 0 && fr.spriteId < fr.spriteCollection.spriteDefinitions.Length
                        && fr.spriteCollection.spriteDefinitions[fr.spriteId].name == name)
                    {
                        sp = (fr.spriteCollection, fr.spriteId);
                        sprites[name] = sp;
                        if (scaled)
                        {
                            var def = fr.spriteCollection.spriteDefinitions[fr.spriteId];
                            // ppu comes from the texel size: 0.01 gives 100 and a scale of 1.5625;
                            // a size of zero falls back to 64.
                            float ppu = def.texelSize.x > 1e-06f ? 1f / def.texelSize.x : EditorPpu;
                            GameScale[name] = ppu / EditorPpu;
                        }
                        return true;
                    }
                }
            }
        }
        // A miss is cached too.
        sprites[name] = (null!, -1);
        sp = (null!, -1);
        return false;
    }

    internal static Sprite GameSprite(Kit k, string name)
    {
        if (looseSprites.TryGetValue(name, out var found)) return found;
        // The atlas is tried first, then every loaded Sprite by name; the result, even null, is
        // cached.
        var atlas = Borrow.Get<UnityEngine.U2D.SpriteAtlas>(HornetAtlas);
        found = atlas != null ? atlas.GetSprite(name) : null!;
        if (found == null)
        {
            foreach (var pic in Resources.FindObjectsOfTypeAll<Sprite>())
                if (pic != null && pic.name == name) { found = pic; break; }
        }
        looseSprites[name] = found!;
        return found!;
    }

    public void End(string why)
    {
        // Runs once; the Done phase also stops OnDestroy from calling it again.
        if (phase == Phase.Done) return;
        phase = Phase.Done;
        chargeSound?.Stop(); chargeSound = null;
        GiveBody();
        frozen = false;
        foreach (var v in views.Values) v.Destroy();
        views.Clear();
        bloom?.Off(); bloom = null;
        mono?.Off(); mono = null; monoOn = false;
        white?.Destroy(); white = null;
        if (rig != null) Destroy(rig);
        rig = null;
        frame?.Release(k!, why); frame = null;
        crossStitch?.Destroy(); crossStitch = null;
        if (!flourishGiven) GiveFlourish();
        // A player still pinned is set upright and let go here, since the release frame was never
        // reached.
        if (caught && !released)
        {
            var hero = HeroController.instance;
            if (hero != null)
            {
                hero.transform.rotation = Quaternion.identity;
                var rb2d = hero.GetComponent<Rigidbody2D>();
                if (rb2d != null) rb2d.rotation = 0f;
            }
            if (Pin.Active) Pin.End($"the clip's end ({why})");
            released = true;
            m?.ClipReleased();
        }
        m?.ClipGone(this);
        // Destroys the GameObject this component sits on.
        if (this != null && gameObject != null) Destroy(gameObject);
    }

    private void OnDestroy() { if (phase != Phase.Done) End("gone"); }

    private void GiveFlourish()
    {
        if (flourishGiven || !handedBack || k == null || k.Self == null || heldDrawing == null) return;
        // Needs a held "flourish_idle" drawing with a number: "flourish_idle0012" starts Flourish
        // at frame 12.
        if (!heldDrawing.StartsWith("flourish_idle") || !int.TryParse(heldDrawing.Substring("flourish_idle".Length), out int from)) return;
        flourishGiven = true;
        if (k.Anim != null) k.Anim.Resume();
        k.PlayFrom("Flourish", from);
    }

    private void GiveBody()
    {
        // Puts back the saved body type once; later calls do nothing.
        if (!bodyWas.HasValue || k == null || k.Body == null) return;
        k.Body.bodyType = bodyWas.Value;
        k.Body.linearVelocity = Vector2.zero;
        bodyWas = null;
    }
}
