/*
 * Plays two recorded clips as one grounded combo. Build loads both clips, splices every drawing
 * they name into one 60 fps segment, makes hit polygons keyed by drawing name, and finds the fork
 * row where the clips first differ plus the deepest drop below her rest row. The state's enter
 * code picks the route, faces her, saves her start point and floor sink, and turns gravity off.
 * Its update turns elapsed time into a row index and draws each row through Frame, switching clips
 * at the fork. End runs on state exit, on interrupt or past the last row, and restores pose,
 * facing and sink.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;

using BossKit.Core;
using BossKit.Fight;

using BepInEx.Configuration;



namespace Vespa.Boss.Moves;



/// <summary>
/// The ground combo: her base-twirl and pull-back clips, which share a prefix
/// and fork at their first differing row. She walks the clips' rows from her
/// stance, facing Hornet, and each slash drawing's hit polygon is lit while that
/// drawing shows. The route picks the branch at the fork: alternating, one clip
/// always, or by which side of her Hornet stands.
/// </summary>
internal sealed class GroundCombo : Move
{
    public const string BaseName = "gds-k10-base-twirl";
    public const string PullName = "gds-k11-pullback";
    /// <summary>
    /// Name of the spliced segment; Frame passes it to k.Hold with a cell index from Held.
    /// </summary>
    const string Splice = "Ground Combo Frames";
    const float WallMargin = 1.0f;

    /// <summary>How far above her rest row a frame still counts as grounded.</summary>
    const float FloorBand = 0.45f;

    /// <summary>The idle drawings trimmed off both ends of a clip.</summary>
    static readonly string[] IdleLoop =
        { "flourish_idle0006", "flourish_idle0007", "flourish_idle0008" };

    /// <summary>
    /// Bound by BindMore, with values limited to the four route names listed there.
    /// </summary>
    ConfigEntry<string> route;
    /// <summary>
    /// Either clip is null if its load fails, and the move then returns from its enter code without
    /// playing.
    /// </summary>
    AttackClip baseClip;
    AttackClip pullClip;

    /// <summary>The Alternate route's toggle.</summary>
    bool pullNext;



    public override string Label => "Ground Combo";
    public override string Event => "GROUND COMBO";
    public override string Kind => "clip (her grounded combo's clips, played as drawn)";
    protected override bool DefaultOn => false;
    public override float StageAt => 5;


    /// <summary>
    /// Bound after Enabled under the move's section, with Alternate as the default.
    /// </summary>
    protected override void BindMore(ConfigFile c) =>
        route = c.Bind(Section, "Route", "Alternate",
            new ConfigDescription("", new AcceptableValueList<string>(
                "Alternate", "Base", "PullBack", "Behind")));


    /// <summary>Hit polygons for the slash drawings, and the uppercut's spin.</summary>
    static readonly Vector2[] Cut0008 =
    {
        new Vector2(-4.66f, -2.20f), new Vector2(-4.08f, -2.23f), new Vector2(-3.17f, -2.02f), new Vector2(-2.17f, -1.67f), new Vector2(-0.52f, -0.98f), new Vector2(0.05f, -0.70f), new Vector2(0.86f, -0.14f), new Vector2(-2.77f, 0.86f), new Vector2(-3.27f, 0.61f), new Vector2(-4.20f, -0.11f), new Vector2(-4.64f, -0.58f), new Vector2(-5.10f, -1.50f),
    };
    static readonly Vector2[] Cut0009 =
    {
        new Vector2(-4.66f, -2.06f), new Vector2(-4.52f, -2.16f), new Vector2(-3.80f, -2.09f), new Vector2(-3.08f, -1.84f), new Vector2(-1.21f,  0.34f), new Vector2(-1.17f,  1.62f), new Vector2(-1.98f,  1.34f), new Vector2(-2.98f,  0.84f), new Vector2(-3.86f,  0.22f), new Vector2(-4.36f, -0.28f), new Vector2(-4.89f, -1.09f), new Vector2(-5.01f, -1.46f),
    };
    static readonly Vector2[] Cut0013 =
    {
        new Vector2(-4.34f, -2.22f), new Vector2(-3.66f, -2.25f), new Vector2(-2.81f, -2.09f), new Vector2(-1.59f, -1.56f), new Vector2(-1.00f, -1.12f), new Vector2(-0.31f,  2.19f), new Vector2(-1.69f,  1.56f), new Vector2(-2.56f,  1.03f), new Vector2(-3.50f,  0.31f), new Vector2(-4.12f, -0.31f), new Vector2(-4.53f, -0.88f), new Vector2(-4.81f, -1.50f),
    };
    static readonly Vector2[] Cut0014 =
    {
        new Vector2(-4.30f, -2.23f), new Vector2(-3.42f, -2.25f), new Vector2(-2.36f, -1.97f), new Vector2(-1.36f, -1.41f), new Vector2(-0.67f, -0.84f), new Vector2(-0.30f, -0.44f), new Vector2(0.20f,  0.28f), new Vector2(0.33f,  0.62f), new Vector2(-3.92f, -0.25f), new Vector2(-4.20f, -0.50f), new Vector2(-4.70f, -1.31f), new Vector2(-4.72f, -1.57f),
    };
    static readonly Vector2[] Spin =
    {
        new Vector2(-3.47f,  1.34f), new Vector2(-3.20f,  1.03f), new Vector2(-2.83f,  0.78f), new Vector2(-1.98f,  0.41f), new Vector2(-1.58f,  0.31f), new Vector2(-0.48f,  0.05f), new Vector2( 0.67f, -0.17f), new Vector2( 1.30f, -0.23f), new Vector2( 1.80f, -0.27f), new Vector2( 3.08f, -0.26f), new Vector2( 3.30f, -0.19f), new Vector2( 3.80f,  0.04f), new Vector2( 3.86f,  0.66f), new Vector2( 3.42f,  1.03f), new Vector2( 2.70f,  1.44f), new Vector2( 1.88f,  1.81f), new Vector2( 0.72f,  2.19f), new Vector2( 0.09f,  2.34f), new Vector2(-0.59f,  2.47f), new Vector2(-1.50f,  2.56f), new Vector2(-1.91f,  2.56f), new Vector2(-2.56f,  2.47f), new Vector2(-2.91f,  2.34f), new Vector2(-2.98f,  2.31f), new Vector2(-3.23f,  2.19f),
    };


    /// <summary>The first and the last frame that are not idle drawings.</summary>
    static (int, int) Span(AttackClip c)
    {
        // A row with no drawing never counts as idle, so it ends the trim.
        bool Idle(int g)
        {
            string d = c.Boss[g].Drawing;
            return d != null && IdleLoop.Contains(d);
        }

        // i stops at Frames-1 and b never passes i, so an all-idle clip of 10 frames gives (9, 9).
        // Rows 0-1 and 8-9 idle in 10 frames give (2, 7).
        int i = 0, b = c.Frames - 1;
        while (i < c.Frames - 1 && Idle(i))
        {
            i++;
        }

        while (b > i && Idle(b))
        {
            b--;
        }

        return (i, b);
    }

    /// <summary>Two rows drawing the same cell at the same pin and turn: not a fork.</summary>
    static bool SameRow(AttackClip.Row x, AttackClip.Row y) =>
        x.Drawing == y.Drawing && x.Face == y.Face &&
        Mathf.Abs(x.X - y.X) < 0.001f && Mathf.Abs(x.Y - y.Y) < 0.001f &&
        Mathf.Abs(x.Rot - y.Rot) < 0.01f;


    public override void Build(Kit k)
    {
        // Load messages are dropped; a null clip is handled by the checks below.
        baseClip = AttackClip.Load(BaseName, msg => { });
        pullClip = AttackClip.Load(PullName, msg => { });

        // Every drawing either clip names, spliced into one segment.
        string[] drawings = new[] { baseClip, pullClip }.Where(cl => cl != null)
            .SelectMany(cl => cl.BossDrawings).Distinct().ToArray();
        // Each drawing's cell in the segment is its index in drawings, which is what Held looks
        // up.
        if (drawings.Length > 0)
        {
            Clips.Splice(k.Self, Splice, 60, false, new[] { new Clips.Segment { Drawings = drawings, Fps = 60 } });
        }

        // Every combo hit polygon is made soft when the WallSpark setting is off.
        bool soft = !Settings.WallSpark.Value;
        Dictionary<string, GameObject> hits = new Dictionary<string, GameObject>
        {
            ["tele_slash0008"] = k.HitPoly("Combo Cut 0008", Cut0008, quiet: soft),
            ["tele_slash0009"] = k.HitPoly("Combo Cut 0009", Cut0009, quiet: soft),
            ["tele_slash0013"] = k.HitPoly("Combo Cut 0013", Cut0013, quiet: soft),
            ["tele_slash0014"] = k.HitPoly("Combo Cut 0014", Cut0014, quiet: soft),
        };
        GameObject spin = k.HitPoly("Combo Spin", Spin, quiet: soft);
        // All four uppercut drawings share one spin object, so stepping between them leaves lit
        // unchanged and the spin stays on.
        foreach (string d in new[] { "attack_uppercut0004", "attack_uppercut0005", "attack_uppercut0006", "attack_uppercut0007" })
        {
            hits[d] = spin;
        }

        // branch stays -1 when a clip is missing or the clips never differ, and the enter code
        // then aborts.
        int first = 0;
        int branch = -1;
        float deepest = 0;
        if (baseClip != null && pullClip != null)
        {
            // The start row comes from the base clip only; the shared prefix means the pull-back
            // clip is identical up to the fork.
            first = Span(baseClip).Item1;
            // Stops at the first differing row. Rows past the shorter clip's length are not
            // compared.
            for (int i = 0; i < Mathf.Min(baseClip.Frames, pullClip.Frames) && branch < 0; i++)
            {
                if (!SameRow(baseClip.Boss[i], pullClip.Boss[i]))
                {
                    branch = i;
                }
            }

            // How far below her rest row either clip reaches.
            float rest = baseClip.Boss[first > 0 ? first - 1 : 0].Y;
            // deepest starts at 0 and only grows. With a rest row Y of 1.2 and a lowest row Y of
            // 0.9, it is 0.3, and the enter code sets the sink to at least 0.35.
            foreach (AttackClip cl in new[] { baseClip, pullClip })
            {
                foreach (AttackClip.Row r in cl.Boss)
                {
                    deepest = Mathf.Max(deepest, rest - r.Y);
                }
            }
        }


        FsmState seek = S(k, "Ground Combo Run");
        // Run state shared by the enter code, the update, Frame and End: f is the last row drawn,
        // last the final non-idle row of the current clip, t the elapsed seconds, s the facing
        // sign, and rowX the previous row's X.
        AttackClip clip = null;
        bool running = false, pull = false, read = false;
        int f = -1, last = 0;
        float t = 0, s = 1, baseScale = 1, sinkWas = 0, rowX = 0, y0 = 0, startY = 0;
        Vector2 at = Vector2.zero;
        GameObject lit = null;
        FloorCatch floorCatch = null;


        // -1 for a drawing that is not in the splice.
        int Held(string name) => Array.IndexOf(drawings, name);

        // Indices outside the clip count as grounded, as do rows below the rest row. With y0 =
        // 1.0, a row at Y 1.4 is grounded and one at 1.5 is not.
        bool OnFloor(AttackClip c, int g) =>
            g < 0 || g >= c.Frames || c.Boss[g].Y - y0 < FloorBand;

        void Frame(int g)
        {
            AttackClip c = clip;
            AttackClip.Row r = c.Boss[g];
            Transform it = k.Self.transform;
            // X moves by the change in row X, mirrored by s, from where she now stands. With s =
            // -1, rowX 2.0, r.X 2.5 and at.x 10, px is 9.5; the clamp keeps her one unit inside
            // the arena edges.
            float px = at.x + s * (r.X - rowX);
            float x = Mathf.Clamp(px, k.Left + WallMargin, k.Right - WallMargin);
            rowX = r.X;
            // Unlike X, Y is absolute: her start height plus the row's rise above the rest row.
            Vector2 want = new Vector2(x, startY + (r.Y - y0));
            // One row lasts 1/60 s, so the step times 60 gives the velocity.
            Vector2 vel = (want - at) * 60;
            if (!Mathf.Approximately(x, px))
            {
                // A clamped step gets no horizontal velocity, so the body is not driven into the
                // wall.
                vel.x = 0;
            }

            bool grounded = OnFloor(c, g);
            if (grounded)
            {
                vel.y = 0;
            }

            // Storing the clamped point means later steps continue from the wall, not from the
            // unclamped position.
            at = want;

            int cell = r.Drawing != null ? Held(r.Drawing) : -1;
            if (cell >= 0)
            {
                k.Hold(Splice, cell);
            }

            // Rotation and horizontal scale are mirrored by s. The sign of the x scale also
            // carries the row's Face and Sx.
            it.rotation = Quaternion.Euler(0, 0, s * r.Rot);
            it.localScale = new Vector3(s * r.Face * r.Sx * baseScale, r.Sy * baseScale, 1);
            it.position = new Vector3(want.x, want.y, it.position.z);
            // The rigidbody's position and velocity are set together with the transform.
            if (k.Body != null)
            {
                k.Body.position = want;
                k.Body.linearVelocity = vel;
            }

            // The hitbox follows the drawing. Objects are toggled only when the wanted one
            // changes, and a drawing with no polygon turns the lit one off.
            GameObject wantLit = r.Drawing != null && hits.TryGetValue(r.Drawing, out GameObject box) ? box : null;
            if (lit != wantLit)
            {
                if (lit != null)
                {
                    lit.SetActive(false);
                }

                if (wantLit != null)
                {
                    wantLit.SetActive(true);
                }

                lit = wantLit;
            }

            // Rows are drawn once each in rising order, so each cue fires once. Before the fork
            // its cues come from the base clip, after it from the chosen clip.
            foreach (AttackClip.Cue cue in c.Sounds)
            {
                if (cue.At == g)
                {
                    k.Sfx(cue.Name, cue.Rate, cue.Vol);
                }
            }

            // Dust when the next row leaves the floor, at take-off.
            if (grounded && !OnFloor(c, g + 1))
            {
                k.Dust();
            }

            // The landing sound plays when the previous row was airborne.
            if (grounded && !OnFloor(c, g - 1))
            {
                k.Sfx("Vespa_land", 1.2f, 0.3f);
            }
        }


        void End()
        {
            // The running guard makes a second call, from exit after an overrun or interrupt, do
            // nothing.
            if (!running)
            {
                return;
            }

            running = false;
            if (lit != null)
            {
                lit.SetActive(false);
                lit = null;
            }

            Transform it = k.Self.transform;
            it.rotation = Quaternion.identity;
            it.localScale = new Vector3(baseScale, baseScale, 1);
            // Her final facing is kept as the sign she played with.
            k.Face(s);
            if (floorCatch != null)
            {
                // Puts back the sink the enter code raised.
                floorCatch.Sink = sinkWas;
            }

            // Put her back on the floor this fight stands on.
            k.Grounding();
            if (k.Body != null)
            {
                k.Body.linearVelocity = Vector2.zero;
            }
        }


        Code(seek, "the clips' rows from her stance, facing Hornet", () =>
        {
            // Runs before the clip checks, so even an aborted run records the move and stops her
            // movement and hits.
            Begin(k);
            k.Mover.Stop();
            k.AllHitsOff();
            // Cleared before the checks, so an abort leaves End inert and the update sends
            // FINISHED at once.
            running = false;

            if (baseClip == null || pullClip == null || branch < 0)
            {
                return;
            }

            // Behind defers the choice to the fork; the other routes fix pull now.
            read = route.Value == "Behind";
            pull = route.Value == "PullBack" || (route.Value == "Alternate" && pullNext);
            // Alternate flips each start: with pullNext starting false, the first run takes the
            // base clip and the next takes the pull-back clip.
            if (route.Value == "Alternate")
            {
                pullNext = !pullNext;
            }

            // Her forward, and the draw turn that keeps her foot where the clips
            // put it.
            AttackClip.Row here = baseClip.Boss[first > 0 ? first - 1 : 0];
            // The clip's forward is the side its Hornet row stands on from her rest row;
            // multiplying by HeroSide points that at the real Hornet. For example, Hornet at X 5
            // from rest X 2 with HeroSide -1 gives s = -1. A zero sign counts as 1.
            float turn = Mathf.Sign(baseClip.Hornet[first].X - here.X);
            s = (turn == 0 ? 1 : turn) * k.HeroSide;
            k.Facing = s;
            at = k.Self.transform.position;
            startY = at.y;
            rowX = here.X;
            y0 = here.Y;
            // Only the magnitude is kept; the facing sign is rebuilt per row from s.
            baseScale = Mathf.Abs(k.Self.transform.localScale.x);

            floorCatch = k.Self.GetComponent<FloorCatch>();
            sinkWas = floorCatch != null ? floorCatch.Sink : 0f;
            if (floorCatch != null)
            {
                // A larger existing sink is kept.
                floorCatch.Sink = Mathf.Max(sinkWas, deepest + 0.05f);
            }

            if (k.Body != null)
            {
                // With gravity off, height comes from the rows alone.
                k.Body.gravityScale = 0;
                k.Body.linearVelocity = Vector2.zero;
            }

            // The base clip drives the shared prefix; the fork may swap clip and last.
            clip = baseClip;
            last = Span(baseClip).Item2;
            // One before the first row, so the first update draws row first.
            f = first - 1;
            t = 0;
            running = true;
        }, End);

        seek.AddAction(new Do
        {
            What = "",
            Update = () =>
            {
                if (!running || clip == null)
                {
                    k.Fsm.SendEvent("FINISHED");
                    return;
                }

                // Rows advance at 60 per second from the first row; the 0.001 guards rounding. At
                // t = 0.05, 3.001 floors to 3, giving first + 3.
                int to = first + Mathf.FloorToInt(t * 60f + 0.001f);
                // last may already belong to the clip chosen at the fork.
                if (f >= last)
                {
                    End();
                    k.Fsm.SendEvent("FINISHED");
                    return;
                }

                // Draws every row up to the target, so a long frame skips no cues, hitboxes or
                // landings.
                while (f < to && f < last)
                {
                    // At the fork, pick the branch the route asks for.
                    if (++f == branch)
                    {
                        if (read)
                        {
                            // Behind takes the pull-back when Hornet is on the side opposite her
                            // facing.
                            pull = (k.HeroPos.x - at.x) * s < 0;
                        }

                        clip = pull ? pullClip : baseClip;
                        // The end row is re-derived for the clip now playing.
                        last = Span(clip).Item2;
                    }

                    Frame(f);
                }

                // Time advances after drawing, so the first row shows at t = 0.
                t += Time.deltaTime;
            },
        });


        Move.End(k, seek);
        // An interrupt restores her through the same End as a normal finish.
        k.OnInterrupt(End);
        First = seek;
    }
}
