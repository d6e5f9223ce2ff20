/*
 * Runs a boss teleport as a frame-by-frame replay of a loaded attack clip inside PlayMaker states
 * that Build creates. Entering the run state calls CanPlay. CanPlay trims the clip to its move
 * span, may cut it at a crouch, mirrors it toward Hornet, picks a landing with WhereIShouldBe and
 * FitIn, and queues one-frame beats. The run state's update fires those beats in order. At the end
 * it places her and sends a fall, next or finish event. Rows past a cut are queued separately and
 * played by the rise state. LandsAt runs the same layout as a dry pass and puts back every shared
 * variable it touched.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using BossKit.Core;

namespace Vespa.Boss.Moves;

/// <summary>
/// Her up‑down hop — the attack editor's clip, drawn frame by frame.
/// Where her parts run out she is hidden and can't be hit; rows drawing only
/// streaks count as run out. The clip's sounds play on their frames.
/// Her landing is set by where Hornet is: the look is moved in so that her
/// parts stay between her walls (Tele.ClipWall). A hop asked for that her
/// walls pull back nearer than Tele.MinHop to where she stands isn't taken:
/// she stays, and the move after it goes on from there.
/// Arriving in the air she falls to the floor and lands light. Where a move
/// that starts crouched comes next, the clip is cut at her crouch and its
/// tail plays as the rise.
/// </summary>
internal sealed class Tele : Move
{
    public sealed override string Label => "Tele";
    public sealed override string Event => "TELE";
    public sealed override string Kind => "her up-down hop (the attack editor's clip, frame by frame)";

    protected override bool IsAttack => false;

    public sealed override void Prepare(Kit k)
    {
        base.Prepare(k);
        k.Neutral.Add(Label);
    }

    /// <summary>
    /// Landing x asked for the next hop; the run state reads it on entry and sets it back to null,
    /// so each value serves one hop only.
    /// </summary>
    public float? Target;
    /// <summary>
    /// When set on entry, landing-side rows are shifted by the height between her and the floor
    /// line; it is also cleared on entry.
    /// </summary>
    public bool ToFloor;
    /// <summary>
    /// Rows cut from the hop's tail, played later by the rise state; CanPlay, LandsAt and the rise
    /// state all share this one list.
    /// </summary>
    private readonly List<Beat> riseBeats = new();
    /// <summary>
    /// Set by CanPlay when the clip is cut at the crouch; read and cleared when the hop ends or is
    /// interrupted.
    /// </summary>
    private bool cutPlanned;
    public HutongGames.PlayMaker.FsmState RiseState;
    public string RiseNext;
    /// <summary>
    /// Frame the rise rows became ready; -100 keeps RiseWaiting false until a hop sets it, and
    /// entering the rise state resets it.
    /// </summary>
    private int riseAt = -100;
    /// <summary>
    /// True for three frames after a cut hop ends: a hop ending on frame 500 reads true through
    /// frame 503.
    /// </summary>
    public static bool LandedCrouched => Time.frameCount - crouchAt <= 3;
    public bool RiseWaiting => riseBeats.Count > 0 && Time.frameCount - riseAt <= 3;

    private const string HopClipName = "lltp-h1-up";

    /// <summary>The name her hop's drawings are spliced under on her animator.</summary>
    internal const string ClipSplice = "Tele Clip Frames";

    /// <summary>
    /// Loads each clip once; a failed load is cached as null too, so later calls return null
    /// without trying again.
    /// </summary>
    private AttackClip ClipOf(string name, Kit k)
    {
        if (!clips.TryGetValue(name, out var c))
            clips[name] = c = AttackClip.Load($"tp.{name}", _ => { });
        return c;
    }

    /// <summary>
    /// Each drawing appears once, in order of first use; an index into this array is the cel held
    /// on the spliced animation.
    /// </summary>
    private string[] ClipDrawings(Kit k)
    {
        var c = ClipOf(HopClipName, k);
        return c == null
            ? Array.Empty<string>() : c.BossDrawings.Distinct().ToArray();
    }

    private BepInEx.Configuration.ConfigEntry<float> clipWall, hopFar, minHop;
    private readonly Dictionary<string, AttackClip> clips = new();

    private static bool IsIdle(string d)
        => d == "flourish_idle0006" || d == "flourish_idle0007" || d == "flourish_idle0008";

    /// <summary>
    /// Finds the rows the hop really uses. The start skips leading idle rows that stay where row 0
    /// stands. The end is the first row after the gap that begins ten rows (or the rest of the
    /// clip) all holding the last row's look and place. Example: if rows 30-39 of a 40-row clip
    /// match row 39 and no earlier run does, the span ends at 30. Where no row qualifies, it ends
    /// at the last row.
    /// </summary>
    internal static (int, int) MoveSpan(AttackClip c)
    {
        var b = c.Boss[0];
        var e = c.Boss[c.Frames - 1];
        // its look from its last held frame on: what she holds where the
        // move ends — the span's tail, not its last frame (viewer semantics)
        bool Tail(AttackClip.Row r) => r.Drawing != null
            && (IsIdle(r.Drawing) || r.Drawing == e.Drawing)
            && Same(r.X, e.X) && Same(r.Y, e.Y);
        // Stops one short of the last row, so first never passes Frames-1.
        int first = 0;
        while (first < c.Frames - 1 && IsIdle(c.Boss[first].Drawing)
            && Same(c.Boss[first].X, b.X) && Same(c.Boss[first].Y, b.Y)) first++;
        int gap = GapEnd(c, first, c.Frames - 1);
        // Starting after the gap keeps a settled look from before she vanishes from ending the
        // span.
        for (int f = gap >= 0 ? gap + 1 : first + 1; f < c.Frames; f++)
        {
            bool settled = true;
            // Near the clip's end fewer than ten rows are checked, so settled rows running up to
            // the end also count.
            for (int i = f; i < Mathf.Min(f + SettledFrames, c.Frames) && settled; i++)
                settled = Tail(c.Boss[i]);
            if (settled) return (first, f);
        }
        return (first, c.Frames - 1);
    }

    /// <summary>The gap's end: an unbroken run of null drawings from its start.</summary>
    internal static int GapEnd(AttackClip c, int first, int last)
    {
        // Example: rows 4-6 null, row 7 drawn, row 9 null gives 6; only the first run counts, and
        // a streak row ends it because it isn't null.
        for (int i = first; i <= last; i++)
            if (c.Boss[i].Drawing == null)
            {
                while (i + 1 <= last && c.Boss[i + 1].Drawing == null) i++;
                return i;
            }
        return -1;
    }

    /// <summary>The first and last rows in which her body is hidden; (-1, -1) where none is.</summary>
    internal static (int, int) GoneSpan(AttackClip c, int first, int last)
    {
        // Rows between the first and last hidden row may still be drawn; CanPlay treats the whole
        // range as gone.
        int from = -1, to = -1;
        for (int i = first; i <= last; i++)
            if (IsHidden(c.Boss[i].Drawing))
            {
                if (from < 0) from = i;
                to = i;
            }
        return (from, to);
    }

    /// <summary>
    /// Positions within a thousandth of a unit count as equal.
    /// </summary>
    private static bool Same(float a, float b) => Mathf.Abs(a - b) < 0.001f;
    /// <summary>
    /// Length of the unchanged run that marks the end of a move span.
    /// </summary>
    private const int SettledFrames = 10;

    /// <summary>
    /// Frames is in 60ths of a second; the players add these up to find when the current beat ends.
    /// </summary>
    private sealed class Beat { public float Frames; public Action Act = () => { }; }

    public Tele() { }

    /// <summary>
    /// Frame a cut hop last ended on; -100 keeps LandedCrouched false at start.
    /// </summary>
    private static int crouchAt = -100;
    /// <summary>Her parts that stand for a shot in the air rather than her
    /// body: a row drawing only these counts as one with no drawing at all.</summary>
    private static readonly HashSet<string> Streaks = new()
    { "tele_in0000", "tele_in0001", "tele_in0002",
      "tele_slash0000", "tele_slash0001", "tele_slash0002", "sting_shot0010" };

    /// <summary>A row that hides her body: no drawing, or only a streak.</summary>
    internal static bool IsHidden(string d) => d == null || Streaks.Contains(d);

    protected override bool DefaultOn => false;
    public sealed override float StageAt => 5;

    /// <summary>Where her hop to <paramref name="target"/> would land from
    /// where she stands, with <paramref name="next"/> as the move after it.
    /// Null where the clip does not run.</summary>
    public float? LandsAt(float target, string next)
        => landsFor?.Invoke(target, next);

    /// <summary>
    /// Assigned in Build; until then LandsAt returns null.
    /// </summary>
    private Func<float, string, float?> landsFor;

    /// <summary>A hop asked for that lands nearer than this to where she
    /// stands isn't taken. Units; 0 always hops.</summary>
    public float MinHopU => minHop.Value;

    protected override void BindMore(BepInEx.Configuration.ConfigFile c) => BindClips(c);

    private void BindClips(BepInEx.Configuration.ConfigFile c)
    {
        // CanPlay reads these values on every hop, so a changed setting applies from the next hop.
        clipWall = F(c, "ClipWall", 0.3f, "Her hop's drawings stay this far inside her walls (u): its landing is moved in to fit.");
        hopFar = F(c, "HopFar", 5.3f, "Her hop with no spot asked: she lands this far past Hornet on her far side (u).");
        minHop = F(c, "MinHop", 3f, "A hop her brain asks for that her walls pull back to land nearer than this to where she stands (u) isn't taken: she stays and the move after it goes on from there. 0: always hop.");
    }

    public override void Build(Kit k)
    {
        // Drawings are spliced only when the clip loaded; with none, CanPlay returns false and she
        // stays put.
        var clipDrawings = ClipDrawings(k);
        if (clipDrawings.Length > 0)
            Clips.Splice(k.Self, ClipSplice, 60f, false,
                new Clips.Segment { Drawings = clipDrawings, Fps = 60f });
        // Her unsigned size, used to restore her after rows that stretch her.
        var baseScale = Mathf.Abs(k.Self.transform.localScale.x);
        var sprite = k.Self.GetComponent<tk2dSprite>();

        (Vector2, Vector2) ClipBounds(string drawing)
        {
            // Sprite box as centre and size; a drawing missing from her collection gets a 3 by 1
            // box at the origin.
            var col = sprite != null && sprite.Collection != null
                ? sprite.Collection.GetSpriteIdByName(drawing, -1) : -1;
            if (col < 0) return (Vector2.zero, new Vector2(3, 1));
            var b = sprite.Collection.spriteDefinitions[col].boundsData;
            return ((Vector2)b[0], (Vector2)b[1]);
        }

        // Undoes a row's tint, turn and stretch but keeps her facing, which is the sign of the x
        // scale.
        void ResetScale()
        {
            if (sprite != null) sprite.color = Color.white;
            k.Self.transform.rotation = Quaternion.identity;
            var s = k.Self.transform.localScale;
            k.Self.transform.localScale = new Vector3(Mathf.Sign(s.x) * baseScale, baseScale, s.z);
        }

        // Always shows her; passing on as false makes her invincible and passes true to Pass.
        // Gravity and velocity are zeroed so physics can't move her between rows.
        void WorldState(bool on)
        {
            k.Show();
            k.Pass(!on);
            k.Health.IsInvincible = !on;
            if (k.Body != null)
            {
                k.Body.gravityScale = 0;
                k.Body.linearVelocity = Vector2.zero;
            }
        }

        // Hop state shared by the run state, CanPlay and LandsAt: beats is the queue, t the time
        // in the state, step the beat now showing (-1 before the first).
        var beats = new List<Beat>();
        var t = 0f;
        var step = -1;

        // a is where she stood at the start and b where she ends; arrivals more than 0.5 above
        // floorY take the fall state.
        Vector2 a = Vector2.zero, b = Vector2.zero;
        float floorY = 0f;
        var state = S(k, "Tele Run");
        var fall = S(k, "Tele Fall");
        var land = S(k, "Tele Land");
        // hopSkipped marks a hop refused for MinHop; dry makes CanPlay stop once it has the
        // landing, which it leaves in dryLands.
        float? hopAsked = null;
        var hopFloor = false;
        var clipRun = false;
        var hopSkipped = false;
        var dry = false;
        var dryLands = float.NaN;
        // Local alias of the field so every lambda works on the same list.
        var riseBeats = this.riseBeats;

        // Where the hop would land: the clip laid out from where she stands,
        // nothing kept — all it touched is put back afterwards.
        landsFor = (target, next) =>
        {
            // Saves everything CanPlay writes before its dry return, so a query during a running
            // hop leaves that hop intact; beats, t and step are written only after that return.
            var wasA = a;
            var wasAsked = hopAsked;
            var wasFloor = hopFloor;
            var wasCut = cutPlanned;
            var wasSkipped = hopSkipped;
            var wasNext = k.ForcedNext;
            var wasRise = riseBeats.ToList();
            // The layout starts from where she is now, not from the running hop's start.
            a = k.Self.transform.position;
            hopAsked = target;
            hopFloor = false;
            dry = true;
            dryLands = float.NaN;
            k.ForcedNext = next;
            try
            {
                CanPlay(HopClipName);
            }
            finally
            {
                a = wasA;
                hopAsked = wasAsked;
                hopFloor = wasFloor;
                cutPlanned = wasCut;
                hopSkipped = wasSkipped;
                riseBeats.Clear();
                riseBeats.AddRange(wasRise);
                dry = false;
                k.ForcedNext = wasNext;
            }
            // NaN means CanPlay returned before computing a landing, for example with no clip or
            // no landing-side row.
            return float.IsNaN(dryLands) ? (float?)null : dryLands;
        };

        Code(state, "her hop: out straight up where she stands, gone, in straight down on her mark",
            () =>
        {
            Begin(k);
            k.Mover.Stop();
            // The floor line sits 2.02 units above the kit's floor.
            floorY = k.Floor + 2f + 0.02f;
            beats.Clear();
            t = 0f;
            step = -1;
            a = k.Self.transform.position;
            // One-shot requests: they are read and then cleared, so the next hop doesn't reuse
            // them.
            hopFloor = ToFloor;
            ToFloor = false;
            hopAsked = Target;
            Target = null;
            hopSkipped = false;
            // False both when the clip can't play and when MinHop refuses the hop; only a refusal
            // sets hopSkipped.
            clipRun = CanPlay(HopClipName);
            // With no beats queued, the first update ends the hop at once with b equal to a, so
            // she stays where she stood.
            if (!clipRun)
            {
                cutPlanned = false;
                if (hopSkipped)
                {
                    b = a;
                    beats.Clear();
                    t = 0f;
                    step = -1;
                }
                else
                {
                    VespaPlugin.Log.LogWarning($"tele: the hop's clip {HopClipName} can't be played: she stays where she is");
                    b = a;
                    beats.Clear();
                    t = 0f;
                    step = -1;
                }
            }
        }, null);

        state.AddAction(new Do { What = "",
Update = () =>
        {
            // held is when the current beat ends: with step 2 and one-frame beats it is 3/60 s.
            t += Time.deltaTime;
            var held = 0f;
            for (int i = 0; i <= step && i < beats.Count; i++) held += beats[i].Frames / 60f;
            // At most one beat starts per update, so each row shows for at least one frame even
            // when a frame lasts longer than 1/60 s.
            if (step + 1 < beats.Count && (step < 0 || t >= held)) { var goTo = step + 1; step = goTo; beats[goTo].Act?.Invoke(); return; }
            // Once the last beat's time is up she is restored and placed at b.
            if (step >= beats.Count - 1 && t >= held)
            {
                ResetScale();
                WorldState(true);
                k.Pass(false); k.Health.IsInvincible = false;
                k.Self.transform.position = new Vector3(b.x, b.y, k.Self.transform.position.z);
                k.FaceHero(true);
                if (k.Anim != null && !clipRun) k.Anim.Resume();
                if (!hopSkipped) Voice.Say(k, "teleport.arrive", null, false);
                // A cut hop stamps the frame so LandedCrouched, and RiseWaiting where rise rows
                // exist, hold for the next three frames.
                if (cutPlanned)
                {
                    cutPlanned = false;
                    crouchAt = Time.frameCount;
                    if (riseBeats.Count > 0) riseAt = Time.frameCount;
                }
                // Arrivals above the floor line fall; otherwise a forced next move goes straight
                // to the decision state.
                k.Fsm.SendEvent(b.y > floorY + 0.5f ? "TELE FALL"
                    : k.ForcedNext != null ? "TELE NEXT" : "FINISHED");
            }
        } });
        Silksong.FsmUtil.FsmUtil.AddTransition(state, "TELE NEXT", k.Decide.Name);
        Silksong.FsmUtil.FsmUtil.AddTransition(state, "TELE FALL", fall.Name);
        Move.End(k, state);

        Code(fall, "arrived in the air: she falls to the floor in her falling drawings",
            () => { k.Grounding(); k.Play("Fall Loop"); }, null);
        Silksong.FsmUtil.FsmUtil.AddAction(fall, new UntilLanded { K = k, Failsafe = 2f });
        Then(fall, land);
        Code(land, "lands light: her Recover, a soft sound",
            () => { k.Mover.Stop(); k.Sfx("Vespa_land", 1.1f, 0.45f); }, null);
        Silksong.FsmUtil.FsmUtil.AddAction(land, Play(k, "Recover"));
        Move.End(k, land);

        var riseState = S(k, "Tele Rise");
        // The rise loop works like the run state's loop, but over riseBeats with its own clock and
        // index.
        var rt = 0f;
        var rstep = -1;
        // Entering resets riseAt, so RiseWaiting turns false as soon as the rise starts.
        riseState.AddAction(new Do { What = "",
            Enter = () => { rt = 0f; rstep = -1; riseAt = -100; },
            Update = () =>
        {
            rt += Time.deltaTime;
            var held = 0f;
            for (int i = 0; i <= rstep && i < riseBeats.Count; i++) held += riseBeats[i].Frames / 60f;
            if (rstep + 1 < riseBeats.Count && (rstep < 0 || rt >= held)) { var goTo = rstep + 1; rstep = goTo; riseBeats[goTo].Act(); return; }
            if (rstep >= riseBeats.Count - 1 && rt >= held)
            {
                ResetScale(); WorldState(true); k.FaceHero(true);
                // RiseNext is one-shot; without it the state sends FINISHED.
                var next = RiseNext; RiseNext = null; riseBeats.Clear();
                k.Fsm.SendEvent(next ?? "FINISHED");
            }
        } }); Move.End(k, riseState);
        RiseState = riseState;

        // Interrupt: stop the move
        k.OnInterrupt(() =>
        {
            // Puts back what a hop or rise may have changed and drops any queued rise.
            ResetScale();
            k.Show();
            k.Pass(false); k.Health.IsInvincible = false;
            if (k.Anim != null) k.Anim.Resume();
            cutPlanned = false; riseBeats.Clear(); RiseNext = null; riseAt = -100;
        });
        First = state;

        // Cel index into the spliced drawings; -1 where the drawing isn't among them.
        int DrawingIndex(string n) => Array.IndexOf(clipDrawings, n);

        // Within half a unit of the floor line counts as on the floor.
        bool AtFloor(Vector2 q) => q.y <= floorY + 0.5f;

        bool CanPlay(string name)
        {
            var clip = ClipOf(name, k);
            // A clip needs at least two rows to play.
            if (clip == null || clip.Frames < 2) return false;
            var (first, lastRow) = MoveSpan(clip);
            int last = lastRow;
            // Where the move goes on, the idle row closing the span is left out.
            if (BrainList.GoesOnNow(k) && last > first && IsIdle(clip.Boss[last].Drawing)) last--;
            // mid is the last rise row; it stays -1 when nothing is queued for the rise.
            int mid = -1;
            cutPlanned = false;
            riseBeats.Clear();
            if (last > first)
            {
                // Back over her antic frames to the crouch: the hop is cut
                // there when the move after it starts crouched, and where the
                // move goes on the rest plays as her rise.
                int low = last;
                while (low > first && (clip.Boss[low].Drawing is "antic0001" or "antic0000")) low--;
                // The cut needs antic0002 just before the trailing antic rows: a tail of
                // antic0002, antic0001, antic0000 is cut at antic0002.
                if (low < last && clip.Boss[low].Drawing == "antic0002")
                {
                    // The forced next move, found by its event; null when nothing is forced or no
                    // move matches.
                    var stop = k.ForcedNext != null
                        ? Brain.Moves.FirstOrDefault(m => m.Event == k.ForcedNext)
                        : null;
                    // With no forced move found, the tail is kept as a rise only when the brain
                    // carries on and the next move isn't special.
                    bool goesOn = stop == null && BrainList.GoesOnNow(k) && !BrainList.NextIsSpecial(k);
                    if ((stop != null && stop.StartsCrouched) || goesOn)
                    {
                        if (goesOn) mid = last;  // where it carries on: the rise's top frame
                        last = low;
                        cutPlanned = true;
                    }
                }
            }
            // Gap and gone range are taken over the span after any cut.
            int gap = GapEnd(clip, first, last);
            var (goneFrom, goneTo) = GoneSpan(clip, first, last);
            // Where she stands was drawn first; forward is her direction, turned
            // round when Hornet is on the other side. Each row after the gap is
            // laid at her landing, moved in as far as it needs to fit between
            // her walls.
            var r0 = clip.Boss[first > 0 ? first - 1 : 0];
            // r0 is her start pose, the row before the span (or row 0); rl is her landing pose.
            var rl = clip.Boss[last];
            // The clip's direction: which way Hornet stood from her start in the clip.
            float fwd = clip.Hornet.Length > first
                ? Mathf.Sign(clip.Hornet[first].X - r0.X) : 1f;
            float g = Mathf.Sign(k.HeroPos.x - a.x);
            // Zero signs count as 1, so hy is always 1 or -1: Hornet to the right in the clip but
            // to the left in play gives -1, which mirrors the hop.
            var hy = (fwd == 0 ? 1f : fwd) * (g == 0 ? 1f : g);
            float wall = clipWall.Value;
            // The room she may use: the walls pulled in by ClipWall on each side.
            float lo = k.Left + wall, hi = k.Right - wall;
            var onB = new bool[clip.Frames];
            // Landing-side rows are every row after the gap; without a gap, rows nearer the
            // landing pose than the start by more than 0.001.
            for (int i = 0; i < clip.Frames; i++)
                onB[i] = gap >= 0 ? i > gap
                    : Mathf.Abs(clip.Boss[i].X - rl.X) + 0.001f < Mathf.Abs(clip.Boss[i].X - r0.X);
            // reach is the gap's first row, the frame she vanishes.
            int reach = gap >= 0
                ? Enumerable.Range(first, gap - first + 1).First(ff => clip.Boss[ff].Drawing == null)
                : -1;
            // layFrom is the row where the landing is laid again during play: the gap's first row,
            // or the first landing-side row; it is -1 when no row up to last is on the landing
            // side.
            int layFrom = -1;
            for (int i = first; i <= last; i++)
                if (onB[i])
                {
                    layFrom = gap >= 0 ? reach : i;
                    break;
                }
            float s = 0f, sIn = 0f, dx = 0f, dy = 0f;
            float S = 0f, SIn = 0f, DX = 0f, DY = 0f;
            if (layFrom >= 0)
            {
                (dx, dy, sIn) = WhereIShouldBe(hy);
                s = hy;
                dx = FitIn(s, sIn, dx);
            }
            // Since hy is never 0, s stays 0 only when layFrom is -1, and then the clip isn't
            // played.
            if (s == 0f) return false;
            // Her look must be in the room: where she lands is where Hornet is
            float third = a.x + s * (rl.X - r0.X) + dx;
            // third is her last row's x after the shift; a dry pass returns here before anything
            // else is written.
            if (dry) { dryLands = third; return false; }
            // Example: with MinHop 3, a start at 10 and a landing at 11.5, the hop is refused and
            // she stays.
            if (hopAsked != null && minHop.Value > 0 && Mathf.Abs(third - a.x) < minHop.Value)
            { hopSkipped = true; return false; }
            // The capitalised values are the layout the beats read when they play.
            S = s;
            SIn = sIn;
            DX = dx;
            DY = dy;
            beats.Clear();
            // Rows up to last go to the hop; rows after it, up to mid, go to the rise.
            for (int i = first; i <= Mathf.Max(last, mid); i++)
            {
                // A copy of the loop index, so each beat keeps its own row.
                int f = i;
                (f <= last ? beats : riseBeats).Add(new Beat { Frames = 1, Act = () =>
                {
                    var row = clip.Boss[f];
                    // The landing is laid once more when the look reaches it,
                    // from where Hornet is by then.
                    if (f == layFrom)
                    {
                        (dx, dy, sIn) = WhereIShouldBe(S);
                        // A fresh landing that already fits keeps its shift; one that crosses a
                        // wall is refitted.
                        if (!InWalls(Span(true, S, sIn, dx))) dx = FitIn(S, sIn, dx);
                        DX = dx; DY = dy; SIn = sIn;
                    }
                    // Uses the current layout, so rows after the relaid landing follow it.
                    var p = At(row, f);
                    var t = k.Self.transform;
                    if (row.Drawing == null)
                    {
                        // Nothing drawn: she is hidden and can't be hit, but her
                        // body still moves along with the clip.
                        ResetScale();
                        k.Hide();
                        k.Health.IsInvincible = true;
                        t.position = new Vector3(p.x, p.y, t.position.z);
                        if (k.Body != null) k.Body.position = p;
                    }
                    else
                    {
                        // Drawn rows inside the gone range stay invincible; outside it she can be
                        // hit again.
                        WorldState(goneFrom < 0 || f < goneFrom || f > goneTo);
                        int cel = DrawingIndex(row.Drawing);
                        if (cel >= 0) k.Hold(ClipSplice, cel);
                        // Side mirrors the turn and width, so a mirrored hop turns the other way.
                        t.rotation = Quaternion.Euler(0, 0, Side(f) * row.Rot);
                        t.localScale = new Vector3(Side(f) * row.Face * row.Sx * baseScale,
                            row.Sy * baseScale, 1);
                        // Her feet stand where the clip drew them: move her there
                        t.position = new Vector3(p.x, p.y, t.position.z);
                        if (k.Body != null) k.Body.position = p;
                        if (sprite != null) sprite.color = Color.white;
                    }
                    // Dust rises where a floor row borders a row that is empty or off the floor,
                    // as she leaves the floor or reaches it.
                    if (row.Drawing != null && AtFloor(p))
                    {
                        bool grounded = f < last
                            && (clip.Boss[f + 1].Drawing == null || !AtFloor(At(clip.Boss[f + 1], f + 1)));
                        bool leaving = f > first
                            && (clip.Boss[f - 1].Drawing == null || !AtFloor(At(clip.Boss[f - 1], f - 1)));
                        if (grounded || leaving) k.Dust(0f, false);
                    }
                    // Each sound plays when the beat for its frame index plays.
                    foreach (var c in clip.Sounds)
                        if (c.At == f) k.Sfx(c.Name, c.Rate, c.Vol);
                    // b follows the last played row, so the hop ends where the last beat put her,
                    // including any relaid shift.
                    b = p;
                } });
            }
            // A first end spot; each beat's Act replaces it as the hop plays.
            b = At(rl, last);
            // Resets the run clock so play starts on the next update.
            t = 0f;
            step = -1;
            return true;

            // A row drawing her body (not empty, not only a streak).
            bool Drawn(int fr)
            {
                var d = clip.Boss[fr].Drawing;
                return d != null && !Streaks.Contains(d);
            }

            // Her x at a row: before the landing it follows the clip from where
            // she stands, after it from the landing.
            float XAt(float x, int fr, float s, float sIn, float dx)
                => !onB[fr]
                    ? a.x + s * (x - r0.X)
                    : a.x + s * (rl.X - r0.X) + dx + sIn * (x - rl.X);

            // The horizontal reach of a row's drawing, turned and scaled as it plays.
            (float, float) Extent(int fr, float s, float sIn, float dx)
            {
                var row = clip.Boss[fr];
                float side = onB[fr] ? sIn : s;
                // Example: start x 10, r0.X 0, rl.X 4, s -1, dx 2, sIn 1 and a row x of 5 give a
                // landing of 10-4+2 = 8 and the row at 9.
                float x = XAt(row.X, fr, s, sIn, dx);
                // An empty row has no width.
                if (row.Drawing == null) return (x, x);
                var (centre, size) = ClipBounds(row.Drawing);
                float sx = side * row.Face * row.Sx * baseScale;
                float sy = row.Sy * baseScale;
                float rad = side * row.Rot * Mathf.Deg2Rad;
                float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
                float min = float.MaxValue, max = float.MinValue;
                // The box corners are scaled, mirrored and turned about her position; only their x
                // is kept.
                foreach (var corner in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1) })
                {
                    float cx = (centre.x + corner.x * size.x / 2f) * sx;
                    float cy = (centre.y + corner.y * size.y / 2f) * sy;
                    float wx = x + cx * cos - cy * sin;
                    min = Mathf.Min(min, wx);
                    max = Mathf.Max(max, wx);
                }
                return (min, max);
            }

            // The reach of all her drawn rows on one side of the landing.
            (float, float) Span(bool landed, float s, float sIn, float dx)
            {
                // With no matching drawn rows, min stays above max, which FitIn treats as nothing
                // to fit.
                float min = float.MaxValue, max = float.MinValue;
                for (int i = first; i <= last; i++)
                    if (onB[i] == landed && Drawn(i))
                    {
                        var (l, h) = Extent(i, s, sIn, dx);
                        min = Mathf.Min(min, l);
                        max = Mathf.Max(max, h);
                    }
                return (min, max);
            }

            // Allows a thousandth of a unit past each wall.
            bool InWalls((float, float) e) => e.Item1 >= lo - 0.001f && e.Item2 <= hi + 0.001f;

            // Her landing: the spot asked for, else a stretch past Hornet on
            // her far side (the near side where that lands too close to her).
            (float, float, float) WhereIShouldBe(float s)
            {
                float hero = k.HeroPos.x;
                float toHero = Mathf.Sign(hero - a.x);
                if (toHero == 0f) toHero = 1f;
                // dir is the side of Hornet she ends on in the clip.
                float dir = Mathf.Sign(rl.X - (clip.Hornet.Length > last ? clip.Hornet[last].X : r0.X));
                if (dir == 0f) dir = 1f;
                // Landing x before any shift.
                float drawnAt = a.x + s * (rl.X - r0.X);
                float firstShift = float.NaN;
                float firstTurn = s;
                // rise becomes DY, moving landing-side rows so that a floor hop ends at the floor
                // line.
                float rise = hopFloor ? floorY - a.y : 0f;
                // Tries the far side of Hornet first, then the near side.
                foreach (var side in new[] { toHero, -toHero })
                {
                    // Example: with Hornet at 20, her at 10 and HopFar 5.3, the marks tried are
                    // 25.3, then 14.7.
                    float mark = hopAsked ?? hero + side * hopFar.Value;
                    float way = Mathf.Sign(mark - hero);
                    // turn mirrors the landing rows so she ends on the mark's side of Hornet; a
                    // mark exactly on Hornet keeps s.
                    float turn = way != 0f ? way * dir : s;
                    float shift = FitIn(s, turn, mark - drawnAt);
                    if (float.IsNaN(firstShift))
                    {
                        firstShift = shift;
                        firstTurn = turn;
                    }
                    // A fitted landing at least 1.6 units from Hornet is accepted.
                    if (Mathf.Abs(drawnAt + shift - hero) >= 1.6f) return (shift, rise, turn);
                    // An asked spot is never moved to the other side of Hornet.
                    if (hopAsked.HasValue) break;
                }
                // When neither side is clear of Hornet, the first try is used.
                return (firstShift, rise, firstTurn);
            }

            // Moves the landing in so her drawn rows after it stay between her walls.
            float FitIn(float s, float sIn, float dx)
            {
                // The right wall is checked first and the landing is moved by the overflow: with
                // hi 30 and max 31.2, dx drops by 1.2. Only one wall is applied per call.
                var (min, max) = Span(true, s, sIn, dx);
                if (min > max) return dx;
                if (max > hi) return dx + hi - max;
                if (min < lo) return dx + lo - min;
                return dx;
            }

            // Mirror factor for a row: the landing turn after the landing, the start mirror before
            // it.
            float Side(int fr) => onB[fr] ? SIn : S;

            // y follows the clip from her start height, plus DY on the landing side.
            Vector2 At(AttackClip.Row r, int fr)
                => new Vector2(XAt(r.X, fr, S, SIn, DX), a.y + (r.Y - r0.Y) + (onB[fr] ? DY : 0f));
        }
    }
}
