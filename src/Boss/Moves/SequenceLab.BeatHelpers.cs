/*
 * Plays a boss's slam dive one frame index at a time and provides small helper objects whose
 * methods act as beat callbacks: posing her at computed points, re-holding a drawing, setting
 * gravity and braking, matching beats by name, laying teleport streaks, playing dash whooshes,
 * hiding her, and picking hop landing spots. SlamFrame.Run calls Step and then hands the state
 * Step leaves behind (the target column over or hx, and stabTip) to the look's Frame. The other
 * helpers reach the shared boss through their lab or scope field and hold values fixed when the
 * beat was built, which their closures apply later.
 */
using BossKit;
using BossKit.Core;
using UnityEngine;

namespace Vespa.Boss.Moves;

internal partial class SequenceLab : Move
{
    private sealed partial class Slam
    {
        /// <summary>
        /// Advances the slam to frame q in order: teleport-in pose for frames 0 and 1, a pinned
        /// hold until appear, a dive from appear to floorAt, then a landing with stun and a timed
        /// hit window. Early returns end each phase, so only the landing phase reaches the hit-box
        /// code at the bottom.
        /// </summary>
        internal void Step(int q)
        {
            run.slamFrame = q;
            // The lance's rotation and scale are reset every frame, so the sideways pose set on
            // the landing frame lasts only for that frame.
            lance.transform.localRotation = Quaternion.identity;
            lance.transform.localScale = Vector3.one;
            if (q == 0)
            {
                run.slamArmed = true;
                run.k.Sfx("grasshopper_slasher_dash_1", 1.3f, WallCutBrake);
                // With readOnOut the target column is read once, on frame 0, and no later branch
                // overwrites hx.
                if (readOnOut)
                {
                    hx = run.k.HeroPos.x;
                }
            }
            if (q < 2)
            {
                Place("tele_in0001", new Vector2(from.x, stand), s, 2f, 85f * s, true);
                return;
            }
            // Before appear she is pinned at from with zero velocity and zero gravity, so she
            // stays in place while hidden.
            if (q < appear)
            {
                run.k.Pass(true);
                if (body != null)
                {
                    body.enabled = false;
                }
                tr.rotation = Quaternion.identity;
                tr.position = new Vector3(from.x, stand, z);
                if (run.k.Body != null)
                {
                    run.k.Body.position = new Vector2(from.x, stand);
                    run.k.Body.linearVelocity = Vector2.zero;
                    run.k.Body.gravityScale = 0f;
                }
                run.k.Mover.Stop();
                run.KillMotion();
                // A negative lockLate locks the target early. For example, with appear 6 and
                // lockLate -2 the hero's x is read on frame 4 and kept through the dive.
                if (lockLate < 0 && !readOnOut && q == appear + lockLate)
                {
                    hx = run.k.HeroPos.x;
                    over = new Vector2(run.k.ClampX(hx, 1.2f), stand);
                }
                return;
            }
            if (q == appear)
            {
                Voice.Say(run.k, "slam.dive", null, false);
            }
            // This skips frame appear only when the early lock has already set over, so the early
            // lock is not overwritten.
            if (q != appear || lockLate >= 0 || readOnOut)
            {
                if (q == appear)
                {
                    if (!readOnOut)
                    {
                        hx = run.k.HeroPos.x;
                    }
                    over = new Vector2(run.k.ClampX(hx, 1.2f), stand);
                }
                else if (lockLate > 0 && !readOnOut && q <= appear + lockLate)
                {
                    hx = run.k.HeroPos.x;
                    over = new Vector2(run.k.ClampX(hx, 1.2f), stand);
                }
            }
            if (q < floorAt)
            {
                // heights is indexed from appear, so it needs at least floorAt minus appear
                // entries.
                Vector2 at = over + new Vector2(0f, heights[q - appear]);
                Place("attack_dash0007", at, s, 1f, -90f * s, true);
                if (body != null)
                {
                    body.enabled = false;
                }
                // stabTip is only set on dive frames. SlamFrame.Run resets it to NaN after each
                // frame, so other frames pass NaN to the look.
                stabTip = at.y - SlamLanceTip;
                if (!whole)
                {
                    if (diveHalf > 0f)
                    {
                        // The flag is true only on the last two height frames, and only when there
                        // are more than two heights.
                        float measured = SlamLook.FallingLength(q - appear >= heights.Length - 2 && heights.Length > 2);
                        float diveHigh = measured > 0f ? measured : SlamLanceTip + SlamLanceTop;
                        float bot = at.y - SlamLanceTip;
                        float top = bot + diveHigh;
                        Stepped w = diveBox.GetComponent<Stepped>() ?? diveBox.AddComponent<Stepped>();
                        // The Stepped component keeps the previous frame's span, and the new span
                        // is merged into it so the box also covers the gap the lance jumped
                        // between frames. For example, a previous span of 5 to 9 and a new span of
                        // 2 to 6 give a box from 2 to 9, 7 tall and centred at 5.5. On frame
                        // appear, or when Since is set, the old span is ignored.
                        if (!w.Since && q > appear)
                        {
                            bot = Mathf.Min(bot, w.Lo);
                            top = Mathf.Max(top, w.Hi);
                        }
                        w.Since = false;
                        w.Lo = bot;
                        w.Hi = top;
                        BoxCollider2D bxw = diveBox.GetComponent<BoxCollider2D>();
                        if (bxw != null)
                        {
                            bxw.size = new Vector2(2f * diveHalf, top - bot);
                            bxw.offset = Vector2.zero;
                        }
                        diveBox.transform.position = new Vector3(at.x, 0.5f * (bot + top), z);
                        diveBox.SetActive(true);
                        return;
                    }
                    // With no dive half-width the lance object is shown instead of the sized box.
                    // When whole is set, neither is shown during the dive.
                    lance.SetActive(true);
                }
                return;
            }
            // The pose faces -s: stun0003 for the first SlamStun frames on the floor, then
            // antic0002.
            Place(q < floorAt + SlamStun ? "stun0003" : "antic0002", over, -s, 1f, 0f, false);
            int hit = floorAt + hitLate;
            // Contact damage stays off until hitLate frames after landing.
            if (q < hit && run.k.Touch != null)
            {
                run.k.Touch.enabled = false;
            }
            // Guard, invincibility and the bnr call happen once, on the frame she touches the
            // floor.
            if (q == floorAt)
            {
                run.k.Guarded = false;
                run.k.Health.IsInvincible = false;
                run.SetKnockback(true, "her slamdown's landing");
                if (diveHalf <= 0f)
                {
                    lance.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                    lance.transform.localScale = new Vector3(-1f, 1f, 1f);
                    lance.SetActive(true);
                }
            }
            // The ground hit box is active for live frames starting at frame hit. Outside that
            // window SetActive(false) runs every frame.
            bool halfOn = half > 0f && q >= hit && q < hit + live;
            ground.SetActive(halfOn);
            bool whole0 = whole && colHalf > 0f && q >= hit && q < hit + live;
            if (whole0)
            {
                BoxCollider2D bx0 = diveBox.GetComponent<BoxCollider2D>();
                if (bx0 != null)
                {
                    // The box is 40 tall and centred 20 above the floor, so it spans from the
                    // floor to 40 above it.
                    bx0.size = new Vector2(2f * colHalf, 40f);
                    bx0.offset = Vector2.zero;
                }
                diveBox.transform.position = new Vector3(over.x, run.k.Floor + 20f, z);
                diveBox.SetActive(true);
            }
            // slamArmed is cleared once both windows have ended. When half is zero or less, this
            // happens from frame hit + 1.
            if (!halfOn && !whole0 && q >= hit + (half > 0f ? live : 1))
            {
                run.slamArmed = false;
            }
        }
    }

    /// <summary>
    /// Binds one frame index to a slam so a single Run call steps the slam and then updates the
    /// look in the same frame.
    /// </summary>
    private sealed class SlamFrame
    {
        public int q;
        public Slam slam;

        internal void Run()
        {
            slam.Step(q);
            // The look follows the frame-0 column when readOnOut is combined with an early lock,
            // and over.x otherwise.
            slam.look.Frame(q, slam.readOnOut && slam.lockLate < 0 ? slam.run.k.ClampX(slam.hx, 1.2f) : slam.over.x, slam.stabTip);
            slam.stabTip = float.NaN;
        }
    }

    /// <summary>
    /// Helpers for slide beats. C, u, Cs and headC are set when the beat is built and are read by
    /// Anchor and Whoosh.
    /// </summary>
    private sealed class Slide
    {
        public Transform tr;
        public float z;
        public bool byHead;
        public Vector2 C;
        public Vector2 u;
        public float side;
        public Vector2 Cs;
        public float headC;
        public Runner lab;
        public System.Action after;

        /// <summary>
        /// Computes the pivot offset now and subtracts it from c, so the drawing's pivot, not the
        /// transform origin, lands on c. The returned one-frame beat applies the pose only when its
        /// part runs.
        /// </summary>
        internal Beat PoseAt(string d, Vector2 c, float side, float deg, bool pass, System.Action extra)
        {
            Vector2 pivot = lab.SeatOffset(d, side, deg);
            Vector2 pv = c - pivot;
            int idx = System.Array.IndexOf(lab.drawings, d);
            return new Beat
            {
                Frames = 1f,
                Parts =
                {
                    new Part
                    {
                        Key = "run",
                        Run = () =>
                        {
                            lab.k.Show();
                            lab.k.Pass(pass);
                            // Facing comes from the sign of side, and the magnitude comes from
                            // baseScale.
                            tr.localScale = new Vector3(side * lab.baseScale, lab.baseScale, tr.localScale.z);
                            lab.k.Hold("Seq Frames", idx);
                            tr.rotation = Quaternion.Euler(0f, 0f, deg);
                            tr.position = new Vector3(pv.x, pv.y, z);
                            if (lab.k.Body != null)
                            {
                                lab.k.Body.linearVelocity = Vector2.zero;
                                lab.k.Body.gravityScale = 0f;
                            }
                            tk2dSprite sprite = lab.k.Self.GetComponent<tk2dSprite>();
                            if (sprite != null)
                            {
                                sprite.color = Color.white;
                            }
                            lab.KillMotion();
                            extra?.Invoke();
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Without byHead this returns a point centreBack along -u from C. With byHead it moves
        /// from Cs along u until the x distance equals headC - back - reach. For example, with
        /// headC 6, back 1, reach 2 and u (0.8, 0.6), it steps 3.75 along u to Cs + (3, 2.25).
        /// </summary>
        internal Vector2 Anchor(string d, float back, float centreBack)
        {
            if (!byHead)
            {
                return C - u * centreBack;
            }
            float angle = ArcAimOffThrow(d, u, side) * Mathf.Deg2Rad;
            Vector2 size = TeleportLab.Box(lab.k, d).Item2 * lab.baseScale;
            // reach is half the horizontal extent of the drawing's box when it is rotated by
            // angle.
            float reach = 0.5f * (Mathf.Abs(size.x * Mathf.Cos(angle)) + Mathf.Abs(size.y * Mathf.Sin(angle)));
            return Cs + u * ((headC - back - reach) / Mathf.Abs(u.x));
        }

        internal void Whoosh()
        {
            // Uses the borrowed clip when there is one and the loaded clip otherwise. If neither
            // exists, no sound plays.
            AudioClip clip = BossKit.World.Borrow.Get<AudioClip>("grasshopper_slasher_dash_1") ?? BossKit.Core.Sound.Loaded("grasshopper_slasher_dash_1");
            if (clip != null)
            {
                BossKit.Core.Sound.Play(clip, new Vector3(Cs.x, Cs.y, z), 0.95f, 0.9f);
            }
        }
    }

    private sealed class HoldFrame
    {
        public int held;
        public Runner lab;

        /// <summary>
        /// Re-applies a fixed drawing index so a held frame stays shown.
        /// </summary>
        internal void Run()
        {
            lab.k.Hold("Seq Frames", held);
        }
    }

    private sealed class HoldPhysics
    {
        public float gravity;
        public float brakeX;
        public float brakeY;
        public Runner lab;

        /// <summary>
        /// When gravity is positive, her gravity is that multiple of the configured gravity. Otherwise
        /// gravity is zero. The brake is applied in both cases.
        /// </summary>
        internal void Run()
        {
            if (lab.k.Body != null)
            {
                lab.k.Body.gravityScale = gravity > 0f ? Settings.Gravity.Value * gravity : 0f;
            }
            lab.k.Mover.Brake(brakeX, brakeY);
        }
    }

    private sealed class StartMatch
    {
        public string first;
        public string start;

        /// <summary>
        /// These predicates test a beat against a stored name so they can be passed as delegates.
        /// MatchesFirstAgain performs the same test as MatchesFirst.
        /// </summary>
        internal bool MatchesFirst(Beat q)
        {
            return Draws(q, first);
        }

        internal bool MatchesStart(Beat q)
        {
            return Draws(q, start);
        }

        internal bool MatchesFirstAgain(Beat q)
        {
            return Draws(q, first);
        }
    }

    /// <summary>
    /// Stores one lay's drawing and actions. Run lays the drawing, stops her motion, and only
    /// then plays the whoosh.
    /// </summary>
    private sealed class LayStep
    {
        public string drawing;
        public bool ink;
        public System.Action hold;
        public System.Action lay;
        public System.Action whoosh;
        public LayScope scope;

        internal void ShowDrawing()
        {
            // The index is looked up in the drawings list at the moment the drawing is shown.
            scope.runner.k.Hold("Seq Frames", System.Array.IndexOf(scope.runner.drawings, drawing));
        }

        internal void Run()
        {
            lay();
            scope.runner.KillMotion();
            whoosh();
        }
    }

    private sealed class LayFrom
    {
        public Vector2 point;
        public LayStep step;
    }

    private sealed class SubLay
    {
        public string drawing;
        public System.Action hold;
        public Vector2 at;
        public bool first;
        public LayFrom from;

        internal void ShowDrawing()
        {
            from.step.scope.runner.k.Hold("Seq Frames", System.Array.IndexOf(from.step.scope.runner.drawings, drawing));
        }

        internal void Run()
        {
            LayScope scope = from.step.scope;
            // Lays drawing from point toward the scope's B.
            TeleportLab.Lay(scope.runner.k, scope.runner.baseScale, drawing, false, hold, at, from.point, scope.B, false, false, true);
            scope.runner.KillMotion();
            // Only the first sub-lay plays the whoosh, so a chain of sub-lays sounds once, at B.
            if (!first)
            {
                return;
            }
            AudioClip clip = BossKit.World.Borrow.Get<AudioClip>("grasshopper_slasher_dash_1") ?? BossKit.Core.Sound.Loaded("grasshopper_slasher_dash_1");
            if (clip != null)
            {
                BossKit.Core.Sound.Play(clip, new Vector3(scope.B.x, scope.B.y, scope.z), 1f, 0.9f);
            }
        }
    }

    private sealed class TailLay
    {
        public Vector2 tail;
        public Vector2 cb;
        public LayStep step;

        internal void Run()
        {
            // Centres the lay halfway between tail and cb and stretches it from tail to cb.
            TeleportLab.Lay(step.scope.runner.k, step.scope.runner.baseScale, step.drawing, step.ink, step.hold, (tail + cb) * 0.5f, tail, cb, true, false, false);
        }
    }

    private sealed class AtLay
    {
        public Vector2 at;
        public Vector2 from;
        public LayStep step;

        internal void Run()
        {
            TeleportLab.Lay(step.scope.runner.k, step.scope.runner.baseScale, step.drawing, step.ink, step.hold, at, from, step.scope.B, false, false, true);
        }
    }

    /// <summary>
    /// Helpers for hop beats. a holds the parsed hop arguments, and spot is where Whoosh plays.
    /// </summary>
    private sealed class Hop
    {
        public Transform tr;
        public float z;
        public bool here;
        public string[] a;
        public float dIn0;
        public bool lineDiag;
        public bool inOnly;
        public Vector2 stand;
        public Vector2 spot;
        public Runner lab;

        /// <summary>
        /// Unlike Slide.PoseAt, this places the transform origin directly at pv, stops the mover,
        /// and does nothing when the drawing is not in the list.
        /// </summary>
        internal Beat PoseAt(string d, Vector2 pv, float side, float deg, bool pass, System.Action extra)
        {
            int idx = System.Array.IndexOf(lab.drawings, d);
            return new Beat
            {
                Frames = 1f,
                Parts =
                {
                    new Part
                    {
                        Key = "run",
                        Run = () =>
                        {
                            if (idx < 0)
                            {
                                return;
                            }
                            lab.k.Show();
                            lab.k.Pass(pass);
                            tr.localScale = new Vector3(side * lab.baseScale, lab.baseScale, tr.localScale.z);
                            lab.k.Hold("Seq Frames", idx);
                            tr.rotation = Quaternion.Euler(0f, 0f, deg);
                            tr.position = new Vector3(pv.x, pv.y, z);
                            if (lab.k.Body != null)
                            {
                                lab.k.Body.linearVelocity = Vector2.zero;
                                lab.k.Body.gravityScale = 0f;
                            }
                            lab.k.Mover.Stop();
                            tk2dSprite sprite = lab.k.Self.GetComponent<tk2dSprite>();
                            if (sprite != null)
                            {
                                sprite.color = Color.white;
                            }
                            lab.KillMotion();
                            extra?.Invoke();
                        }
                    }
                }
            };
        }

        internal Beat PoseAround(string d, Vector2 c, float side, float deg, bool pass, System.Action extra)
        {
            // bnc gives the drawing's centre offset, so subtracting it puts the drawing's centre
            // on c.
            return PoseAt(d, c - lab.FrameOffset(d, side, deg), side, deg, pass, extra);
        }

        internal void Launch()
        {
            lab.k.Sfx("grasshopper_slasher_dash_1", 1.3f, 0.8f);
            if (!here)
            {
                lab.k.Dust(0f, false);
            }
        }

        internal void Vanish()
        {
            // The x position is read before Hide and then used for the floor placement and TPOut.
            float x = tr.position.x;
            lab.k.Hide();
            tr.rotation = Quaternion.identity;
            // Rotation is cleared and the size restored while the facing sign is kept.
            tr.localScale = new Vector3(Mathf.Sign(tr.localScale.x) * lab.baseScale, lab.baseScale, tr.localScale.z);
            lab.k.PlaceOnFloor(x);
            TPOut.WentOut(x);
        }

        /// <summary>
        /// Chooses by the words in a. Values come from Num(a, index, default), and margins are 1.5
        /// inside Left and Right or 1.2 through ClampX.
        /// </summary>
        internal Vector2 Landing(Vector2 hp, Vector2 hmid, float sFar)
        {
            Vector2 landing;
            // "near" is checked before "diag at", so any first word with "near" lands gap behind
            // the hero in the sFar direction. For example, with hp.x 10, sFar 1 and gap 5, x is 5.
            // If 5 is below left, the mirrored 15 is used if it fits. Otherwise x is clamped.
            if (a.Length > 1 && a[1] == "near")
            {
                float gap = Num(a, 2, 5f);
                float left = lab.k.Left + 1.5f;
                float right = lab.k.Right - 1.5f;
                float x = hp.x - sFar * gap;
                if (x < left || x > right)
                {
                    float other = hp.x + sFar * gap;
                    if (other >= left && other <= right)
                    {
                        x = other;
                    }
                    else
                    {
                        x = Mathf.Clamp(x, left, right);
                    }
                }
                landing = new Vector2(x, lab.k.Floor + Mathf.Min(Num(a, 3, 8.5f), Volley.SpotHighest));
            }
            else if (a.Length > 1 && a[0] == "diag" && a[1] == "at")
            {
                // The diag-at x comes from a[2] (defaulting to the hero's x), is clamped to the
                // margins, and uses the same capped height as "near".
                landing = new Vector2(Mathf.Clamp(Num(a, 2, hp.x), lab.k.Left + 1.5f, lab.k.Right - 1.5f), lab.k.Floor + Mathf.Min(Num(a, 3, 8.5f), Volley.SpotHighest));
            }
            else if (a.Length > 1 && a[1] == "line")
            {
                float across = HopAcross(a);
                float x = lab.k.ClampX(hmid.x + sFar * across, 1.2f);
                // With "swap", a spot that clamping moved by more than 0.01 is replaced by the
                // mirrored spot on the other side of hmid.
                if (a.Length > 4 && a[4] == "swap" && Mathf.Abs(x - (hmid.x + sFar * across)) > 0.01f)
                {
                    x = lab.k.ClampX(hmid.x - sFar * across, 1.2f);
                }
                landing = new Vector2(x, hmid.y + Num(a, 3, 1.9f));
            }
            else
            {
                if (a.Length > 1 && a[1] == "tp")
                {
                    return new Vector2(TPOut.LandingSpot(lab.k, stand.x), lab.floorY);
                }
                // "at" without "diag" reads a fixed x from a[2]. Otherwise the spot is dist,
                // default 8, past the hero in the sFar direction.
                bool fixedAt = a.Length > 1 && a[1] == "at";
                float dist = Num(a, 2, 8f);
                float x = fixedAt ? Num(a, 2, hp.x) : hp.x + sFar * dist;
                // A spot that clamping would move is swapped to the other side only if that side
                // fits and is at least 4 from stand.x. For example, with hp.x 20 and dist 8, 28
                // falls outside, so 12 is tried, but 12 is rejected when stand.x is 14.
                if (!fixedAt && Mathf.Abs(lab.k.ClampX(x, 1.2f) - x) > 0.01f)
                {
                    float other = hp.x - sFar * dist;
                    if (Mathf.Abs(lab.k.ClampX(other, 1.2f) - other) <= 0.01f && Mathf.Abs(other - stand.x) >= 4f)
                    {
                        x = other;
                    }
                }
                landing = new Vector2(lab.k.ClampX(x, 1.2f), lab.floorY);
            }
            return landing;
        }

        internal void Whoosh()
        {
            // Same clip lookup as Slide.Whoosh, but played at spot with full volume.
            AudioClip clip = BossKit.World.Borrow.Get<AudioClip>("grasshopper_slasher_dash_1") ?? BossKit.Core.Sound.Loaded("grasshopper_slasher_dash_1");
            if (clip != null)
            {
                BossKit.Core.Sound.Play(clip, new Vector3(spot.x, spot.y, z), 1f, 0.9f);
            }
        }
    }
}
