/*
 * Plays a recorded boss clip from its entry frames onward, mapping each clip x position onto the
 * live fight by taking it relative to the boss's x on the Needle frame, mirroring it by the sign s
 * and adding the boss's current x. Make finds the entry and Needle frames, and the constructor
 * indexes which effect parts and hits follow the Needle. Start fixes position, facing and sorting
 * before the first frame is shown. Tick then advances a frame clock, fires sounds and spawns
 * copies on exact frames, repaints body, effects and zone at the newest frame, and reports hits.
 * End destroys the objects this player created and hands the body animation back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Vespa.Boss.Moves;

internal sealed class MissClipSlashes
{
    private readonly AttackClip c;
    private readonly Kit k;
    /// <summary>
    /// Entry is the first frame after the run of tele_in drawings; Needle is the frame drawn as
    /// flourish_idle0005, and only effects and hits after it are played.
    /// </summary>
    public readonly int Entry;
    public readonly int Needle;
    /// <summary>
    /// Boss x on the Needle frame; every clip x is taken relative to it before mirroring.
    /// </summary>
    private readonly float clipB;

    private readonly List<string> parts = new();
    /// <summary>
    /// first and lastOn hold, per part id, the first frame after Needle and the last frame that
    /// effect appears in.
    /// </summary>
    private readonly Dictionary<string, int> first = new();
    private readonly Dictionary<string, int> lastOn = new();
    /// <summary>
    /// Maps a hit id to the part it is reported under; hits missing here are never reported.
    /// </summary>
    private readonly Dictionary<string, string> hitPart = new();
    private readonly Dictionary<string, VerdictClipPlayer.ClipFxView> views = new();
    private readonly Dictionary<string, (tk2dSpriteCollectionData, int)> sprites = new();

    private double clock;
    private int last;
    /// <summary>
    /// Unity frame count of the last Start, so Tick skips that same frame; -1 before any Start.
    /// </summary>
    private int startedOn = -1;
    /// <summary>
    /// Clip frame after which Live can turn false, once all copies have finished.
    /// </summary>
    private int end;
    private float herB;
    /// <summary>
    /// Either +1 or -1; it multiplies every clip x offset, rotation and x scale, mirroring the clip
    /// when the boss faces the other way from the recording.
    /// </summary>
    private float s = 1f;
    private float z;
    private int layer;
    private int order;
    private Func<string, int> bodyIndex;      // null once left alone
    private string held;

    public bool Running { get; private set; }

    /// See VerdictClipPlayer.Remix, which plays the slashes like this clip does.
    public (Rect into, float speed, int stray, int seed)? Remix;

    /// <summary>
    /// Made only when the main copy spawns while Remix is set, and ticked from Tick.
    /// </summary>
    private StitchRemix remix;

    /// How much higher the upside down copy sits.
    public const float FlipLift = 2.0500002f;
    /// <summary>
    /// Frame spacing between the copies in MoreFlips, counted on from the frame the Flip copy
    /// spawns.
    /// </summary>
    public int MoreFlipsEvery;
    /// <summary>
    /// When set, a second copy spawns this many frames after the stitch, moved along its facing and
    /// upward by the given amounts.
    /// </summary>
    public (int frames, float along, float up)? Flip;
    public const float FlipAlong = 0f, FlipUp = 0f;
    /// Lowers each copy by this much unless a remix places it.
    public float Shift;
    /// The upside down copy mirrors its own horizontal span.
    public bool FlipMirror;
    /// When set, the copies are placed from Vespa's back, this much further out.
    public float? EdgePastBack;

    /// <summary>
    /// Used by UserX when EdgePastBack is set: a copy counted as ahead of Vespa sits InkForward
    /// from the pass point, any other sits InkBack.
    /// </summary>
    public const float InkForward = 12.9f, InkBack = 4.8f;
    public const float VespaBack = 1.5f;

    /// The lean-back of the copies.
    public float Turn, Spread;
    /// A sound for the upside down copy only. Empty for none, Volume is that
    /// sound's loudness.
    public string FlipSound;
    public float FlipSoundVolume = 0.7f;
    /// <summary>
    /// Clamped to 0..ExtraSpots.Length.
    /// </summary>
    private readonly int extraCount;
        /// 0 for no zone, 1 for one band, 2 for squares along the band.
        public int ZoneMode;

        public const string ZonePath = "Boss Scene/Lace Boss2 New/Cross Slash/cross slash range";
        public const string ZoneRoom = "Song_Tower_01";
        /// <summary>
        /// The zone around one stitch: 13.36 ahead of its x in the facing direction, 6.01 behind,
        /// 2.21 below and 4.26 above its y.
        /// </summary>
        const float AreaForward = 13.36f, AreaBack = 6.01f, AreaBelow = 2.21f, AreaAbove = 4.26f;
    /// <summary>
    /// Zone rectangle with only its x clamped to the arena's Left and Right.
    /// </summary>
    private Rect band;
    private readonly List<SpriteRenderer> zone = new();
    private Vector3[] zoneScale = Array.Empty<Vector3>();
    /// <summary>
    /// Shifts userX by the copy offset toward the side opposite the facing, then builds the
    /// rectangle; for face -1 and a shifted x of 10 it spans -3.36 to 16.01.
    /// </summary>
    static Rect StitchArea(float userX, float userY, float face)
    {
        float f = face < 0 ? 1f : -1f;
        float cx = userX + f * CrossStitchCopy.Offset.x, ys = userY + CrossStitchCopy.Offset.y;
        float lo = face < 0 ? cx - AreaForward : cx - AreaBack;
        float hi = face < 0 ? cx + AreaBack : cx + AreaForward;
        return Rect.MinMaxRect(lo, ys - AreaBelow, hi, ys + AreaAbove);
    }
    /// <summary>
    /// Frame numbers are shown relative to Needle.
    /// </summary>
    public string Describe() =>
        $"{parts.Count} slashes ({string.Join(", ", parts.Select(p => $"{p} on +{first[p] - Needle}"))}), " +
        $"{hitPart.Count} hits" + (c.CrossStitchAt > Entry ? $", Hornet's own Cross Stitch on {c.CrossStitchAt} (+{c.CrossStitchAt - Needle})" : "") +
        $", to +{end - Needle}";

    /// The position fixed on the frame the stitch enters.
    private float UserX(float face, bool mirrored = false)
    {
        // The clip's stitch x relative to clipB, mirrored by s and placed from herB; without
        // EdgePastBack, or with a remix, it is only slid to fit the arena.
        float forward = herB + s * (c.CrossStitchX - clipB);
        if (EdgePastBack == null || Remix != null)
            return forward + CrossStitchCopy.Slide(forward, face, k.Left, k.Right);
        float vespaSide = vespaFace >= 0 ? 1f : -1f;
        float t = face >= 0 ? 1f : -1f;
        float f = face < 0 ? 1f : -1f;
        // Otherwise the copy is placed from a pass point behind Vespa, clamped to the arena.
        // Example: herB 20, facing right, EdgePastBack 2 gives 16.5; an unmirrored right-facing
        // copy is ahead, so 16.5 - 12.9 = 3.6, then Offset.x is added.
        float wherePass = Mathf.Clamp(herB - vespaSide * (VespaBack + EdgePastBack.Value), k.Left, k.Right);
        // Mirroring inverts which side counts as ahead.
        bool ahead = (t == vespaSide) != mirrored;
        return wherePass - vespaSide * (ahead ? InkForward : InkBack) - f * CrossStitchCopy.Offset.x;
    }
    private float UserY(bool upsideDown)
    {
        return c.CrossStitchY + (upsideDown ? FlipLift : 0f) - (Remix == null ? Shift : 0f);
    }

    /// One copy's arrangement: turned about the stitch's front edge, then
    /// spread about its own front, or left alone.
    private (Vector2, float) Turned(Vector2 user, float face, bool flipped = false, bool mirrored = false)
    {
        // With no turn and no spread the position comes back untouched with a zero angle.
        if (Mathf.Abs(Turn) < 1e-4f && Mathf.Abs(Spread) < 1e-4f)
            return (user, 0f);
        float stitchFace = face >= 0 ? 1f : -1f;
        float f = face < 0 ? 1f : -1f;
        var offset = new Vector2(f * CrossStitchCopy.Offset.x, CrossStitchCopy.Offset.y);
        float forward = UserX(face) + offset.x;
        float upside = UserY(false) + offset.y;
        // The pivot height is the midpoint between the upright copy and the Flip copy, so both
        // turn about one shared point.
        float middle = Flip == null ? upside : (upside + UserY(FlipUpside) + Flip.Value.up + offset.y) / 2f;
        // The pivot sits 4.05 ahead of the stitch's anchor x in its facing direction.
        var front = new Vector2(forward + stitchFace * 8.099999f / 2f, middle);
        // Negated for right-facing stitches, so the same Turn leans a copy the matching way
        // whichever side it faces.
        float tilt = -stitchFace * Turn;
        // The copy's anchor, user plus offset, is rotated in degrees about z around that pivot;
        // the offset is taken off again on return.
        Vector2 placed = (Vector2)(Quaternion.Euler(0f, 0f, tilt) * (Vector3)(user + offset - front)) + front;
        if (Mathf.Abs(Spread) < 1e-4f) return (placed - offset, tilt);
        // Spread then rotates about this copy's own front, 4.05 along its turned axis and on the
        // other side when mirrored; flipped copies spread the opposite way, and the returned angle
        // is the sum of both.
        var alsoFront = placed + (Vector2)(Quaternion.Euler(0f, 0f, tilt) *
            new Vector3((mirrored ? -stitchFace : stitchFace) * 8.099999f / 2f, 0f, 0f));
        float spread = -stitchFace * (flipped ? -Spread : Spread);
        placed = (Vector2)(Quaternion.Euler(0f, 0f, spread) * (Vector3)(placed - alsoFront)) + alsoFront;
        return (placed - offset, tilt + spread);
    }

    public readonly List<CrossStitchCopy> Extras = new();
    /// <summary>
    /// Each entry sets whether that further copy is upside down and mirrored; MoreFlipped receives
    /// the spawned copies in the same order.
    /// </summary>
    public readonly List<(bool up, bool flip)> MoreFlips = new();
    public readonly List<CrossStitchCopy> MoreFlipped = new();
    public bool   FlipUpside = true;
    /// Height above the floor the upright copies are held flat at; negative for none.
    public float  FlatTopOver   = -1f;
    public bool   FlipHaze = true, StitchHaze = true;
    public float HazeLevel = 1f;
    public CrossStitchCopy Stitch { get; private set; }
    public CrossStitchCopy Flipped { get; private set; }
    /// <summary>
    /// Stays true after the last clip frame until the main copy, the extras, the flipped copies and
    /// the remix all stop playing.
    /// </summary>
    public bool Live => Running && !(last >= end
        && (Stitch == null || !Stitch.Playing)
        && !Extras.Any(x => x.Playing) && (Flipped == null || !Flipped.Playing)
        && !MoreFlipped.Any(x => x.Playing)
        && !(remix != null && remix.Playing));
    public int Frame => last;
    /// <summary>
    /// Per extra copy: frames after the stitch it spawns, offset along its facing, and upward
    /// offset.
    /// </summary>
    public static readonly (int from, float side, float up)[] ExtraSpots = { (4, -1.4f, 0.5f), (8, 1.2f, -0.3f) };

    private MissClipSlashes(AttackClip clip, Kit kit, int entry, int needle, int extras)
    {
        c = clip;
        k = kit;
        Entry = entry;
        Needle = needle;
        extraCount = Mathf.Clamp(extras, 0, ExtraSpots.Length);
        clipB = c.Boss[needle].X;
        // Parts are effect ids first seen after Needle, ordered by that first frame; this order
        // gives the index passed to onHit.
        foreach (var kv in c.FxFirst.Where(kv => kv.Value > needle).OrderBy(kv => kv.Value))
        {
            parts.Add(kv.Key);
            first[kv.Key] = kv.Value;
        }
        // Scans every frame so lastOn ends with each part's final frame.
        for (int f = 0; f < c.Frames; f++)
            foreach (AttackClip.FxRow row in c.Fx[f])
                if (first.ContainsKey(row.Id)) lastOn[row.Id] = f;
        // end covers the last effect, or the Needle frame if there is none; a stitch after Needle
        // pushes it to the stitch frame plus the last extra's delay, so a stitch at 40 with two
        // extras gives at least 48.
        end = lastOn.Count > 0 ? lastOn.Values.Max() : needle;
        if (c.CrossStitchAt > needle)
            end = Math.Max(end, c.CrossStitchAt + (extraCount > 0 ? ExtraSpots[extraCount - 1].from : 0));
        // Which part a hit belongs to: the one it's tied to, else the slash
        // showing on its frame, ties going to the later one.
        foreach (AttackClip.Hit h in c.Hits.Where(h => h.At > needle))
        {
            // Example: an untied hit at 30 while part A shows 20..35 and part B 28..32 goes to B,
            // the later starter.
            string s = c.Ties.Where(t => t.Ids.Contains(h.Id)).SelectMany(t => t.Ids)
                .FirstOrDefault(x => first.ContainsKey(x))
                ?? parts.Where(x => first[x] <= h.At && lastOn[x] >= h.At)
                    .OrderByDescending(x => first[x]).FirstOrDefault();
            if (s != null) hitPart[h.Id] = s;
        }
    }

    public static MissClipSlashes Make(AttackClip clip, Kit k, int extras = 0)
    {
        // Needle is searched from the start of the tele_in run, not from Entry; if either frame is
        // missing, no player is made.
        int a = Array.FindIndex(clip.Boss, r => r.Drawing != null && r.Drawing.StartsWith("tele_in"));
        int b = a < 0 ? -1 : Array.FindIndex(clip.Boss, a, r => r.Drawing == null || !r.Drawing.StartsWith("tele_in"));
        int d = a < 0 ? -1 : Array.FindIndex(clip.Boss, a, r => r.Drawing == "flourish_idle0005");
        if (b < 0 || d < 0) return null;
        return new MissClipSlashes(clip, k, b, d, extras);
    }

    private float vespaFace = 1f;
    /// <summary>
    /// Must run before Tick. s is +1 when Vespa faces the same way as the boss on the Needle frame,
    /// else -1; the zone is built first, then body, effects and zone are shown at clipFrame so the
    /// lead is visible on this frame.
    /// </summary>
    public void Start(int clipFrame, float herX, float facing, int sortLayer, int sortOrder, float depth, Func<string, int> body)
    {
        clock = last = clipFrame;
        startedOn = Time.frameCount;
        herB = herX;
        vespaFace = facing;
        s = (facing >= 0 ? 1f : -1f) * (c.Boss[Needle].Face >= 0 ? 1f : -1f);
        layer = sortLayer;
        order = sortOrder;
        z = depth;
        bodyIndex = body;
        held = null;
        Running = true;
        MakeZone();
        Body(clipFrame);
        Draw(clipFrame);
        ZoneAt(clipFrame);
    }
    void MakeZone()
    {
        // No zone without a mode, without a stitch after Needle, or when the template sprite can't
        // be found on the shelf.
        if (ZoneMode <= 0 || c.CrossStitchAt <= Needle) return;
        GameObject area = BossKit.World.Shelf.Get(ZonePath);
        SpriteRenderer art = area != null ? area.GetComponent<SpriteRenderer>() : null;
        if (art == null || art.sprite == null)
            return;
        float face = c.CrossStitchFace * s, fs = face >= 0 ? 1f : -1f;
        float forward = herB + s * (c.CrossStitchX - clipB);
        // Starts from the main stitch's area and widens it to cover each extra copy's spot.
        Rect a = StitchArea(forward + CrossStitchCopy.Slide(forward, face, k.Left, k.Right), c.CrossStitchY, face);
        for (int i = 0; i < extraCount; i++)                                  // later copies can reach further out
        {
            float ex = forward + ExtraSpots[i].side * fs;
            Rect e = StitchArea(ex + CrossStitchCopy.Slide(ex, face, k.Left, k.Right), c.CrossStitchY + ExtraSpots[i].up, face);
            a = Rect.MinMaxRect(Mathf.Min(a.xMin, e.xMin), Mathf.Min(a.yMin, e.yMin), Mathf.Max(a.xMax, e.xMax), Mathf.Max(a.yMax, e.yMax));
        }
        band = Rect.MinMaxRect(Mathf.Max(a.xMin, k.Left), a.yMin, Mathf.Min(a.xMax, k.Right), a.yMax);
        Vector2 bounds = art.sprite.bounds.size;
        // Mode 2 fits about width divided by height squares, at least one: a lone stitch's 19.37
        // by 6.47 area gives round(2.99) = 3.
        int n = ZoneMode == 2 ? Mathf.Max(1, Mathf.RoundToInt(band.width / band.height)) : 1;
        zoneScale = new Vector3[n];
        for (int i = 0; i < n; i++)                                           // squares along the band
        {
            GameObject zg = new GameObject(string.Format("Vespa Verdict Miss Zone {0}", i + 1));
            SpriteRenderer sr = zg.AddComponent<SpriteRenderer>();
            sr.sprite = art.sprite;
            sr.sharedMaterial = art.sharedMaterial;
            sr.sortingLayerID = layer;
            sr.sortingOrder = order - 2;
            // Each piece is centred in its equal share of the band's width.
            float seg = band.width / n;
            zg.transform.position = new Vector3(band.xMin + seg * (i + 0.5f), band.center.y, z + 0.02f);
            zoneScale[i] = ZoneMode == 2 ? new Vector3(band.height / bounds.x, band.height / bounds.y, 1f)  // a square, on both its axes
                                         : new Vector3(band.width / bounds.x, band.height / bounds.y, 1f); // the band's own shape
            zg.transform.localScale = zoneScale[i];
            // Starts invisible, and ZoneAt sets the alpha every frame from then on.
            sr.color = new Color(1f, 1f, 1f, 0f);
            zone.Add(sr);
        }
    }

    void ZoneAt(int f)
    {
        if (zone.Count == 0) return;
        int at = c.CrossStitchAt;
        float alpha, inflate;
        if (f < at)
        {
            // Before the stitch, alpha rises from 0.26 at Entry to 0.42 on the frame before;
            // frames before Entry clamp to 0.26.
            alpha = Mathf.Lerp(0.26f, 0.42f, Mathf.InverseLerp(Entry, at - 1, f));      // leading in
            inflate = 1f;
        }
        else if (f == at) { alpha = 1f; inflate = 1f; }
        else if (f < at + 4) { float t = (f - at) / 4f; alpha = 1f - t; inflate = Mathf.Lerp(1f, 1.6f, t); }  // fading out after the stitch
        else { alpha = 0f; inflate = 1f; }
        for (int i = 0; i < zone.Count; i++)
            if (zone[i] != null)
            {
                zone[i].color = new Color(1f, 1f, 1f, alpha);
                zone[i].transform.localScale = zoneScale[i] * (ZoneMode == 2 ? inflate : 1f);
                // Mode 1 replaces the uniform scale: height grows by inflate but width only by 1 +
                // 0.1 × (inflate - 1), so 1.03 at inflate 1.3.
                if (ZoneMode == 1)
                    zone[i].transform.localScale = new Vector3(zoneScale[i].x * Mathf.Lerp(1f, 1.1f, inflate - 1f),
                        zoneScale[i].y * inflate, 1f);
            }
    }

    /// Advances the clip: sounds, copies, the body, the slashes, the zone,
    /// and the hits that fall in the frames passed.
    public void Tick(float dt, Action<int, Bounds?, string> onHit)
    {
        if (!Running || Time.frameCount == startedOn) return;            // the frame Start ran on renders the lead
        // Copies and the remix get upkeep on every call, even when no clip frame is passed.
        Stitch?.Upkeep(k, "miss clip");
        foreach (var x in Extras) x.Upkeep(k, "miss clip, more");
        Flipped?.Upkeep(k, "miss clip, upside down");
        foreach (var x in MoreFlipped) x.Upkeep(k, "miss clip, one more flipped");
        remix?.Tick();
        // 60 clip frames per second; the 1e-3 keeps values like 4.9999 from falling a frame short,
        // and the step never passes the clip's last frame.
        clock += dt * 60.0;
        int step = Mathf.Min(c.Frames - 1, (int)Math.Floor(clock + 1e-3));
        if (step <= last) return;
        // Frame-bound events run for each passed frame, so none are skipped when dt spans several;
        // visuals are drawn only at the newest.
        for (int f = last + 1; f <= step; f++)
        {
            foreach (AttackClip.Cue cue in c.Sounds)
                if (cue.At == f) k.Sfx(cue.Name, cue.Rate, cue.Vol);
            if (Stitch == null && f == c.CrossStitchAt)
            {
                // Copies take the hero's depth when a hero exists, else the clip's depth.
                float stitchZ = HeroController.instance != null ? HeroController.instance.transform.position.z : z;
                float face = c.CrossStitchFace * s,
                      x = UserX(face);
                float userY = UserY(false);
                var placed = Turned(new Vector2(x, userY), face);
                Stitch = CrossStitchCopy.Spawn(k, placed.Item1, face, stitchZ, "miss clip", f,
                    turn: placed.Item2);
                if (Stitch != null && !StitchHaze) Stitch.HazeHidden = true;
                if (Stitch != null && HazeLevel < 0.999f) Stitch.HazeLevel = HazeLevel;
                // Flat holding applies only to copies spawned without a remix.
                if (Stitch != null && FlatTopOver >= 0f && Remix == null) Stitch.FlatY = k.Floor + FlatTopOver;
                // With a remix, the copy's strokes are hidden, its speed is set, and a StitchRemix
                // is built 0.001 less in depth.
                if (Stitch != null && Remix is var rm && rm != null)
                {
                    Stitch.Speed = rm.Value.speed;
                    Stitch.StrokesHidden = true;
                    remix = new StitchRemix(k, Stitch, rm.Value.into, face, rm.Value.stray,
                        rm.Value.seed, stitchZ - 0.001f);
                }
            }
            // The Flip copy spawns once, Flip.frames after the stitch, and only when the stitch
            // comes after Needle.
            if (Flip is var fl && fl != null && c.CrossStitchAt > Needle && f == c.CrossStitchAt + fl.Value.frames && Flipped == null)
            {
                float stitchZ = HeroController.instance != null ? HeroController.instance.transform.position.z : z;
                float face = c.CrossStitchFace * s,
                      x = UserX(face, FlipMirror) + fl.Value.along * (face >= 0 ? 1f : -1f);
                var placed = Turned(new Vector2(x, UserY(FlipUpside) + fl.Value.up), face, FlipUpside, FlipMirror);
                // A sound plays with the second copy only when one is set;
                // otherwise the copy is silent.
                bool chanted = !string.IsNullOrEmpty(FlipSound);
                // The depth offsets, 0.002 here and 0.003 plus 0.001 per earlier further copy,
                // give each copy its own depth.
                Flipped = CrossStitchCopy.Spawn(k, placed.Item1, face, stitchZ - 0.002f,
                    "miss clip, " + (FlipUpside ? FlipMirror ? "upside down and mirrored" : "upside down" : FlipMirror ? "mirrored" : "a plain second copy"), f, FlipUpside, FlipMirror,
                    placed.Item2, chanted);
                // Quieter(0) is called when there is no FlipSound.
                if (Flipped != null && chanted) k.Sfx(FlipSound, 1f, FlipSoundVolume);
                else Flipped?.Quieter(0);
                if (Flipped != null && !FlipHaze) Flipped.HazeHidden = true;
                if (Flipped != null) Flipped.HazeLevel = HazeLevel;
                if (Flipped != null && !FlipUpside && FlatTopOver >= 0f && Remix == null) Flipped.FlatY = k.Floor + FlatTopOver;
            }
            // Further copy i spawns (i+1) × MoreFlipsEvery frames after the Flip copy; stitch at
            // 40, Flip.frames 6 and spacing 4 give frames 50 and 54.
            if (Flip != null && c.CrossStitchAt > Needle)
                for (int i = 0; i < MoreFlips.Count; i++)
                    if (f == c.CrossStitchAt + Flip.Value.frames + (i + 1) * MoreFlipsEvery && MoreFlipped.Count <= i)
                    {
                        var (up, mirror) = MoreFlips[i];
                        float stitchZ = HeroController.instance != null ? HeroController.instance.transform.position.z : z;
                        float face = c.CrossStitchFace * s,
                              x = UserX(face, mirror) + Flip.Value.along * (face >= 0 ? 1f : -1f);
                        var placed = Turned(new Vector2(x, UserY(up) + Flip.Value.up), face, up, mirror);
                        string how = up ? mirror ? "upside down and mirrored" : "upside down" : mirror ? "mirrored" : "a plain copy";
                        var more = CrossStitchCopy.Spawn(k, placed.Item1, face, stitchZ - 0.003f - 0.001f * MoreFlipped.Count,
                            "miss clip, one more, " + how, f, up, mirror, placed.Item2, true);
                        if (more != null) { more.HazeHidden = !FlipHaze; more.HazeLevel = HazeLevel; if (!up && FlatTopOver >= 0f && Remix == null) more.FlatY = k.Floor + FlatTopOver; MoreFlipped.Add(more); }
                    }
            // Extras skip the turn and EdgePastBack placement: the raw stitch x plus their side
            // offset, slid into the arena.
            for (int i = 0; i < extraCount; i++)
                if (c.CrossStitchAt > Needle && f == c.CrossStitchAt + ExtraSpots[i].from && Extras.Count <= i)
                {
                    float stitchZ = HeroController.instance != null ? HeroController.instance.transform.position.z : z;
                    float face = c.CrossStitchFace * s,
                          x = herB + s * (c.CrossStitchX - clipB) + ExtraSpots[i].side * (face >= 0 ? 1f : -1f);
                    float v = CrossStitchCopy.Slide(x, face, k.Left, k.Right);
                    var extra = CrossStitchCopy.Spawn(k,
                        new Vector2(x + v, UserY(false) + ExtraSpots[i].up),
                        face, stitchZ, string.Format("miss clip, copy {0}", i + 2), f);
                    if (extra != null) { extra.Quieter(0.5f); Extras.Add(extra); }
                }
        }
        Body(step);       // the body first, as the clip wrote it
        Draw(step);
        ZoneAt(step);

        // Hits after the previous frame up to step are reported, so each fires once even across
        // skipped frames; bounds are null if that part's view was never made.
        int hadLast = last;
        last = step;
        foreach (AttackClip.Hit h in c.Hits)
            if (h.At > hadLast && h.At <= step && hitPart.TryGetValue(h.Id, out string m))
            {
                views.TryGetValue(m, out VerdictClipPlayer.ClipFxView part);
                onHit(parts.IndexOf(m), part?.DrawnBounds, h.Mask);
            }
    }

    /// <summary>
    /// Swaps the boss drawing only when the name changes; an unknown name, index below 0, is still
    /// remembered so it isn't looked up again every frame.
    /// </summary>
    private void Body(int f)
    {
        if (bodyIndex == null || k.Self == null) return;
        string name = c.Boss[f].Drawing;
        if (name == null || name == held) return;
        int swap = bodyIndex(name);
        if (swap < 0)
        {
            held = name;
            return;
        }
        k.Hold("Verdict Clip", swap);
        held = name;
    }

    private void Draw(int f)
    {
        // Views not drawn this frame get hidden, so each part shows only on frames that have rows
        // for it.
        foreach (VerdictClipPlayer.ClipFxView v in views.Values) v.Seen = false;
        foreach (AttackClip.FxRow row in c.Fx[f])
        {
            if (!first.TryGetValue(row.Id, out int _)) continue;
            // Rows whose drawing can't be found are skipped and therefore hidden.
            if (!VerdictClipPlayer.FindDrawing(k, row.Drawing, sprites, out var found)) continue;
            if (!views.TryGetValue(row.Id, out VerdictClipPlayer.ClipFxView v))
            {
                v = new VerdictClipPlayer.ClipFxView("Vespa Verdict Miss " + row.Id);
                views[row.Id] = v;
            }
            // x is mirrored about clipB and moved to herB: row x clipB+3 with s -1 and herB 10
            // gives 7; rotation and x scale flip with s.
            v.Show(found.c, found.i,
                new Vector3(herB + s * (row.X - clipB), row.Y, z), row.Rot * s,
                row.Sx * s, row.Sy, row.Alpha, layer, order);
            v.Seen = true;
        }
        foreach (VerdictClipPlayer.ClipFxView v in views.Values)
            if (!v.Seen) v.Hide();
    }

    public void End()
    {
        // Running goes false first, so Tick and Live stop at once.
        Running = false;
        foreach (VerdictClipPlayer.ClipFxView v in views.Values) v.Destroy();
        views.Clear();
        Stitch?.Destroy();
        Stitch = null;
        remix?.Destroy();
        remix = null;
        foreach (var x in Extras) x.Destroy();
        Extras.Clear();
        Flipped?.Destroy();
        Flipped = null;
        foreach (var x in MoreFlipped) x.Destroy();
        MoreFlipped.Clear();
        foreach (SpriteRenderer zg in zone) { if (zg != null) UnityEngine.Object.Destroy(zg.gameObject); }
        zone.Clear();
        GiveBody();
    }

    /// Handed back: the flourish plays on from the last body frame the clip
    /// held.
    public void GiveBody()
    {
        // Resumes the Flourish from the number after flourish_idle in the last held drawing, so
        // flourish_idle0007 gives frame 7; nothing plays if another drawing was held or the body
        // was already given back.
        int wind = bodyIndex != null && held != null && held.StartsWith("flourish_idle")
            && int.TryParse(held.Substring("flourish_idle".Length), out int n) ? n : -1;
        if (wind >= 0 && k.Self != null)
        {
            if (k.Anim != null) k.Anim.Resume();
            k.PlayFrom("Flourish", wind);
        }
        // Clearing bodyIndex stops Body from swapping drawings and makes a repeat call do nothing.
        bodyIndex = null;
    }
}
