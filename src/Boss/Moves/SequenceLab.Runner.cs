/*
 * The members of the scripted sequence that its other pieces call but none of them holds: the
 * runner's hooks on the FSM (fall, land, guard, death, interrupt and catch), its hitbox upkeep
 * (arming, wiping and syncing boxes to the drawing shown), its sound and motion cuts, the needle
 * seats and whooshes a flash part asks for, the fall banks spliced in after a beat, and the small
 * arithmetic a flip and a somersault solve with (DashArc and JumpPlan carry the numbers their
 * helpers read by ref). Where another piece already does the work under a different name, the
 * member here hands on to it, so there is one copy of each behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BossKit.Core;
using UnityEngine;

namespace Vespa.Boss.Moves;

internal partial class SequenceLab : Move
{
    /// <summary>
    /// The numbers of one somersault jump: the height to rise (dy), the gravity (g), the physics
    /// step (dt) and the count of steps the jump lasts.
    /// </summary>
    private struct JumpPlan
    {
        public float dy;
        public float g;
        public float dt;
        public int steps;
    }

    /// <summary>
    /// The launch speed that rises dy in a flight of `air` seconds under stepped gravity:
    /// n·dt·vy − g·dt²·n(n+1)/2 = dy, with n the whole steps of the flight (at least 8).
    /// </summary>
    private static float UnitJfwd(float air, ref JumpPlan q)
    {
        float dt = q.dt > 0f ? q.dt : Time.fixedDeltaTime;
        int n = Mathf.Max(8, Mathf.RoundToInt(air / dt));
        return (q.dy + q.g * dt * dt * n * (n + 1) * 0.5f) / (n * dt);
    }

    /// <summary>
    /// How far a speed of one unit carries over the plan's steps when each step keeps `decay` of
    /// it: dt·(1 + decay + decay² + …). Dividing a distance by it gives the speed that covers it.
    /// </summary>
    private static float SomProgress(float decay, ref JumpPlan q)
    {
        float dt = q.dt > 0f ? q.dt : Time.fixedDeltaTime;
        float sum = 0f, carry = 1f;
        for (int i = 0; i < Mathf.Max(1, q.steps); i++)
        {
            sum += carry;
            carry *= decay;
        }
        return Mathf.Max(0.0001f, sum * dt);
    }

    /// <summary>Tumble rows for a fall of `frames`: the ball poses, forward or back, `turns` times round.</summary>
    private static IEnumerable<string> Fallen(int frames, bool forward, int turns)
    {
        return BallTurns(Mathf.Max(0, frames), forward, Mathf.Max(1, turns));
    }

    /// <summary>The drawing a beat shows first, or null when it draws nothing.</summary>
    private static string Front(Beat b)
    {
        return b == null ? null : FirstDrawing(b);
    }

    /// <summary>
    /// Her aerial dash's miss: out of the dash she lies flat a moment, hangs as she turns upright
    /// to face Hornet, takes her regular wind-up and shoots from the air. The tell is the aim
    /// lock that leads into the shot; its own placeholder is left out.
    /// </summary>
    private static string AerialDashMiss(Kit k, Flow.Now now, string tell, string airRelease, string airOut)
    {
        string lockIn = (tell ?? "").Replace("%TELL%", "").Trim();
        return "ddflat!keep+grav=0+brake=0.85,1:3 ddstance!keep+face+grav=1,0.2+brake=0.8,0.6:4 "
            + StockWindup() + " " + (lockIn.Length > 0 ? lockIn + " " : "") + airRelease + airOut;
    }

    private sealed partial class Runner
    {
        /// <summary>
        /// The numbers of one flip: gravity, step, how many steps the flip lasts, the step its
        /// hang starts on, and the hang's gravity and upward brake.
        /// </summary>
        internal struct DashArc
        {
            public float g;
            public float dt;
            public int flipSteps;
            public int hangFrom;
            public float hangGravity;
            public float hangBrakeY;
        }

        /// <summary>
        /// Where a flip launched at vy has risen to when its steps run out. The rise is linear in
        /// vy, so two samples give the launch speed for any height.
        /// </summary>
        internal float SeqDashY(float vy, ref DashArc arc)
        {
            return FlipRise(vy, arc.flipSteps, arc.hangFrom, arc.hangBrakeY, arc.g, arc.hangGravity, arc.dt);
        }

        /// <summary>The lab this runner plays; Build sets it, and it is the runner's owner.</summary>
        public SequenceLab lab
        {
            get => owner;
            set => owner = value;
        }

        /// <summary>The lab this runner plays, as the enter code names it.</summary>
        private SequenceLab blo => owner;

        /// <summary>Where a drawing's pivot sits off the point a pose is placed by, at her side and turn.</summary>
        internal Vector2 PivotOffset(string d, float side, float deg)
        {
            return SeatOffset(d, side, deg);
        }

        /// <summary>A marker point given at her rest size, in her own (scaled) space.</summary>
        internal Vector2 ToMarker(Vector2 p)
        {
            return p / Mathf.Max(0.01f, baseScale);
        }

        // ---- hooks on the FSM and the boss ---------------------------------------------------

        /// <summary>Any of her boxes struck Hornet: the hurt hit has landed, and a wound hit too while a wound box is named.</summary>
        internal void OnStruck()
        {
            HurtLanded();
            if (!string.IsNullOrEmpty(woundBox))
                woundLanded = true;
        }

        /// <summary>A slam box struck Hornet: an armed slam ends in its final blow.</summary>
        internal void OnSlamStruck()
        {
            FinishSlam();
        }

        /// <summary>The needle she threw struck Hornet: noted, and an onhit label is jumped to once.</summary>
        internal void OnHit(BossKit.Fight.Shot shot, Vector2 at)
        {
            OnNeedleHit(shot, at);
            if (onHit != null)
            {
                jumpTo = onHit;
                onHit = null;
            }
        }

        /// <summary>The fall state: upright, and down in her falling drawings if she is in the air.</summary>
        internal void FallEnter()
        {
            DropHits();
            SettleFalling();
        }

        /// <summary>The land state: stopped, upright and grounded.</summary>
        internal void LandEnter()
        {
            Settle();
            Halt();
        }

        internal void GuardEnter()
        {
            WindUp();
        }

        internal void GuardExit()
        {
            MoveEnd();
        }

        /// <summary>She died: nothing of the move goes on sounding, hitting or flying.</summary>
        internal void Died()
        {
            DropHits();
            laterSfx.Clear();
            laterFlash.Clear();
            StopSounds(0.06f, true);
            ClearShots();
        }

        /// <summary>Her object was disabled or destroyed; safe to call twice.</summary>
        internal void Gone()
        {
            if (laterSfx != null) laterSfx.Clear();
            if (laterFlash != null) laterFlash.Clear();
            if (heldSounds != null && swings != null) StopSounds(0f, true);
            if (fxLive != null) CleanUp();
        }

        /// <summary>An interrupt cleared her move: boxes off, motion and sounds cut, body restored.</summary>
        internal void Cleared()
        {
            DropHits();
            laterSfx.Clear();
            laterFlash.Clear();
            ClearMotion();
            ResetThrow();
            Restore();
        }

        /// <summary>A multi-hit connected: a pending catch label becomes the jump target.</summary>
        internal void Caught(GameObject sender)
        {
            if (catchName == null)
                return;
            jumpTo = catchName;
            catchName = null;
        }

        // ---- hitboxes -----------------------------------------------------------------------

        internal void ArmHit(GameObject h)
        {
            if (h != null)
                LightOn(h);
        }

        internal void WipeHit(GameObject h)
        {
            LightOff(h);
        }

        internal void Disarm(GameObject h)
        {
            LightOff(h);
        }

        /// <summary>Every box off, and the held frame's boxes forgotten.</summary>
        internal void DropHits()
        {
            if (hits != null)
                DimHits();
            syncHits?.Clear();
            woundBox = null;
        }

        /// <summary>The boxes a beat keeps lit: those it names, and the wound box its drawing carries.</summary>
        internal HashSet<GameObject> LiveHits(Beat b)
        {
            return ClaimedHits(b);
        }

        /// <summary>The box the named wound uses on the drawing shown now, or null.</summary>
        internal GameObject WoundHitbox()
        {
            if (woundBox == "DPCut")
                return CurrentSpin();
            if (woundBox == "BackCut")
                return CurrentCut();
            return woundBox != null && hits.TryGetValue(woundBox, out GameObject box) ? box : null;
        }

        /// <summary>
        /// A wound that follows her drawings lights the box of the frame shown and darkens the
        /// boxes of the frames that are not, until the wound lands.
        /// </summary>
        internal void TickHits()
        {
            if (woundBox != "DPCut" && woundBox != "BackCut")
                return;
            GameObject now = WoundDone() ? null : WoundHitbox();
            foreach (KeyValuePair<string, GameObject> h in hits)
            {
                bool follows = woundBox == "DPCut" ? h.Key == "DP Spin" : h.Key.StartsWith("Cut ", StringComparison.Ordinal);
                if (!follows || h.Value == null)
                    continue;
                if (h.Value == now) LightOn(h.Value);
                else LightOff(h.Value);
            }
        }

        /// <summary>After a pose is drawn: the boxes that follow her drawings match the frame now shown.</summary>
        internal void SyncBoxes()
        {
            TickHits();
        }

        // ---- motion -------------------------------------------------------------------------

        /// <summary>A gliding lunge is cut short before it runs into the wall.</summary>
        internal void TickLunge()
        {
            CheckLungeWall();
        }

        /// <summary>Motion banked for later steps is dropped: the flip's hang and a held push.</summary>
        internal void CutBanked()
        {
            CancelFlipHang();
            k.Mover.Held = null;
        }

        /// <summary>Her lunge, flip hang and placed drift end; her present speed stays.</summary>
        internal void ClearMotion()
        {
            lungeOn = false;
            lungeCutTo = null;
            CancelFlipHang();
            k.Mover.Placed = Vector2.zero;
        }

        /// <summary>The guard hop is cut: Hornet came inside it, or it ended at a landing.</summary>
        internal void CutShort(string why)
        {
            GuardCut(why);
        }

        internal void WallCut(string why)
        {
            GuardCut(why);
        }

        /// <summary>While she passes through walls, brakes and gravity parts leave her alone.</summary>
        internal bool WallPassing()
        {
            return passing;
        }

        /// <summary>
        /// Her hop, by its words. Unless "inonly" leads them, she launches (where she is with
        /// "here", else off the floor; "turn" faces her the other way), rises out of sight and
        /// vanishes (TPOut.WentOut); "out" ends there. Then she comes back in, reading her spot
        /// (TPOut.Reappears) on the first beat in: "diag,line" along a line past Hornet, "diag" to
        /// an air spot, else dropping onto a floor spot and landing through the first a[3] of her
        /// landing drawings. The first beat plays now and the rest follow this beat.
        /// </summary>
        internal void AirHop(string[] args)
        {
            bool inOnly = args.Length > 0 && args[0] == "inonly";
            Hop hop = new Hop { lab = this, tr = k.Self.transform, inOnly = inOnly, a = inOnly ? args.Skip(1).ToArray() : args, dIn0 = 8.5f };
            hop.z = hop.tr.position.z;
            hop.stand = hop.tr.position;
            hop.here = hop.a.Contains("here");
            string how = hop.a.Length > 0 ? hop.a[0] : "";
            hop.lineDiag = how == "diag" && hop.a.Length > 1 && hop.a[1] == "line";
            string[] inFrames = { "tele_in0000", "tele_in0001", "tele_in0002" };
            var seq = new List<Beat>();
            if (!inOnly)
            {
                float side = Mathf.Sign(hop.tr.localScale.x) * (hop.a.Contains("turn") ? -1f : 1f);
                Vector2 from = hop.here ? hop.stand : new Vector2(hop.stand.x, floorY);
                string[] outFrames = { "tele_in0002", "tele_in0002", "tele_in0001", "tele_in0001", "tele_in0000" };
                hop.Launch();
                seq.Add(hop.PoseAt("jump0001", from, side, 20f * side, false, null));
                for (int i = 0; i < outFrames.Length; i++)
                    seq.Add(hop.PoseAt(outFrames[i], from + Vector2.up * (ArcLaunch + 14.4f * i / 5f), side, ArcAimOffAir(outFrames[i], Vector2.up, side), true, null));
                seq.Add(new Beat { Frames = 2f, Parts = { new Part { Key = "run", Run = hop.Vanish } } });
            }
            if (hop.lineDiag)
            {
                var line = new LineIn { build = hop, standX = hop.stand.x, dxL = HopAcross(hop.a), dyL = Num(hop.a, 3, 1.9f), swapL = hop.a.Length > 4 && hop.a[4] == "swap", tL = 0.61086524f, inL = inFrames, bkL = 0.5f };
                for (int j = 0; j < inFrames.Length; j++)
                    seq.Add(line.ReadThen(new LineInFrame { line = line, j = j }.Make));
                seq.Add(line.ReadThen(line.Landing));
            }
            else if (how != "out")
            {
                var strike = new StrikeIn { build = hop, standX = hop.stand.x, inD = inFrames, bkD = 0.5f, dn = Vector2.down, bkIn = Mathf.Pow(0.07058824f, 1f / 7f), landSeq = new[] { ("antic0002", 3), ("antic0001", 3), ("antic0000", 3) } };
                if (how == "diag")
                {
                    for (int j = 0; j < inFrames.Length; j++)
                        seq.Add(strike.ReadThen(new StrikeDiagFrame { strike = strike, j = j }.Make));
                    seq.Add(strike.ReadThen(new StrikeLastFrame { strike = strike, lastDiag = true }.Make));
                }
                else
                {
                    strike.keep = Mathf.Clamp(Mathf.RoundToInt(Num(hop.a, 3, 3f)), 1, strike.landSeq.Length);
                    for (int j = 0; j < 8; j++)
                        seq.Add(strike.ReadThen(new StrikeDropFrame { strike = strike, j = j }.Make));
                    for (int jj = 0; jj < strike.keep; jj++)
                        for (int ff = 0; ff < strike.landSeq[jj].Item2; ff++)
                            seq.Add(strike.ReadThen(new StrikeLandFrame { strike = strike, jj = jj, ff = ff }.Make));
                }
            }
            seq[0].Parts[0].Run();
            beats.InsertRange(step + 1, seq.Skip(1));
        }

        /// <summary>Rigs the slam laid out frame by frame.</summary>
        internal void RigUp(string[] a)
        {
            Slam(a);
        }

        // ---- sounds -------------------------------------------------------------------------

        internal void PlaySfx(string clip, float pitch, float vol, bool swing)
        {
            PlayHeld(clip, pitch, vol, swing);
        }

        internal void PlaySfxHeld(string clip, float pitch, float vol, bool swing)
        {
            PlayHeld(clip, pitch, vol, swing);
        }

        internal void CutSfx(float fade, bool swingsToo)
        {
            StopHeld(fade, swingsToo);
        }

        internal void StopSounds(float fade, bool swingsToo)
        {
            StopHeld(fade, swingsToo);
        }

        // ---- body ---------------------------------------------------------------------------

        /// <summary>After a laid pose: her body is no longer held kinematic and the laid flags clear.</summary>
        internal void RestoreBlade()
        {
            if (laidKinematic && k.Body != null)
                k.Body.isKinematic = false;
            laidKinematic = false;
            laid = false;
        }

        /// <summary>Her body as it stands outside the move: unclamped, solid, upright, at rest size, shown.</summary>
        internal void RestoreBody()
        {
            ReleaseClamps();
            RestoreBlade();
            if (passing)
            {
                passing = false;
                k.Pass(false);
            }
            k.Self.transform.rotation = Quaternion.identity;
            Vector3 scale = k.Self.transform.localScale;
            k.Self.transform.localScale = new Vector3(Mathf.Sign(scale.x) * baseScale, baseScale, scale.z);
            MeshRenderer mesh = k.Self.GetComponent<MeshRenderer>();
            if (mesh != null)
                mesh.enabled = true;
        }

        /// <summary>The move's live effects are stopped and forgotten.</summary>
        internal void CleanUp()
        {
            foreach (Recipe.Player fx in fxLive.Values)
            {
                if (fx != null)
                    fx.Stop();
            }
            fxLive.Clear();
        }

        // ---- beats --------------------------------------------------------------------------

        /// <summary>The seam a beat names is what the move's end asks Flow for.</summary>
        internal void ReadSeam(Beat b)
        {
            Part seam = b.Parts.LastOrDefault(q => q.Key == "seam" && q.Args.Length != 0);
            if (seam != null)
                endSeam = seam.Args[0];
        }

        internal static string DrawingOf(Beat b)
        {
            return FirstDrawing(b);
        }

        /// <summary>A beat that waits for her landing.</summary>
        internal static bool IsLanding(Beat b)
        {
            return b.Parts.Any(q => q.Key == "land");
        }

        /// <summary>
        /// The fall rows spliced in after a beat. "auto" and "regular" give the plain fall loop
        /// and landing row; a style the landing rows know (such as "som") tumbles first.
        /// </summary>
        internal string BankName(string style)
        {
            return LandingRows(string.IsNullOrEmpty(style) ? "auto" : style);
        }

        /// <summary>The rows she falls by when a script ends with her in the air.</summary>
        internal string FallSource(string style)
        {
            return BankName(style);
        }

        // ---- aim and needle -----------------------------------------------------------------

        internal Vector3 LockedPoint()
        {
            return lockedAim;
        }

        /// <summary>The direction of a line `deg` degrees up from her facing.</summary>
        internal Vector2 LineDir(float deg)
        {
            return DirAt(deg);
        }

        /// <summary>How high Hornet is off the floor she stands on: 0 while she stands.</summary>
        internal float HeroLift()
        {
            HeroController hero = HeroController.instance;
            if (hero != null && hero.cState.onGround)
                return 0f;
            Collider2D body = hero != null ? hero.GetComponent<Collider2D>() : null;
            float feet = body != null ? body.bounds.min.y : k.HeroPos.y;
            return Mathf.Max(0f, feet - k.Floor);
        }

        /// <summary>Where she sits at the needle: on it, lowered by her head, kept inside the walls and above her floor line.</summary>
        internal Vector2 NeedleSeat(Vector3 at)
        {
            Vector2 seat = LowerByHead(at);
            return new Vector2(k.ClampX(seat.x, 1.2f), Mathf.Max(floorY, seat.y));
        }

        /// <summary>
        /// The post she grabs the needle from: `dist` along the throw's way before the needle, or
        /// past it when `back`, level with the needle and inside the walls.
        /// </summary>
        internal Vector3 GrabPost(float dist, bool back)
        {
            Vector3 at = thrownNeedle != null ? thrownNeedle.transform.position : k.Self.transform.position;
            float way = thrownDir.x >= 0f ? 1f : -1f;
            float x = k.ClampX(at.x + (back ? way : -way) * dist, 1.2f);
            float y = Mathf.Max(floorY, at.y - 0.19f);
            return new Vector3(x, y, k.Self.transform.position.z);
        }

        /// <summary>
        /// Whether she seats behind the needle: "back" always, "fwd" never, "auto" when the post
        /// before the needle would not fit inside the walls.
        /// </summary>
        internal bool SeatBehind(float dist, string mode)
        {
            if (mode == "back")
                return true;
            if (mode != "auto" || thrownNeedle == null)
                return false;
            float way = thrownDir.x >= 0f ? 1f : -1f;
            float x = thrownNeedle.transform.position.x - way * dist;
            return x < k.Left + 1.2f || x > k.Right - 1.2f;
        }

        /// <summary>
        /// The flash's streak: the dash whoosh sounds between where she leaves and where she
        /// arrives, after `wait` seconds when asked, then `after` runs. With oneWhoosh set only
        /// the first whoosh of the beat sounds.
        /// </summary>
        internal void Whoosh(Vector3 from, Vector3 to, float wait, Action after, float lift, bool quiet)
        {
            Vector3 mid = (from + to) * 0.5f + new Vector3(0f, lift, 0f);
            if (!quiet)
            {
                if (wait > 0f)
                    laterSfx.Add((t + wait, "grasshopper_slasher_dash_1", 1f, 0.9f));
                else
                {
                    AudioClip clip = BossKit.World.Borrow.Get<AudioClip>("grasshopper_slasher_dash_1") ?? Sound.Loaded("grasshopper_slasher_dash_1");
                    if (clip != null)
                        Sound.Play(clip, new Vector3(mid.x, mid.y, from.z), 1f, 0.9f);
                }
            }
            after?.Invoke();
            if (oneWhoosh)
                oneWhoosh = false;
        }

        /// <summary>
        /// Straight to a spot with the flash's streak: she is placed there at once, at rest, her
        /// depth kept (a leap to the seat with no needle to follow).
        /// </summary>
        internal void bna(Vector2 from, Vector2 to, float wait, Action after, float lift, bool quiet)
        {
            Transform tr = k.Self.transform;
            Whoosh(new Vector3(from.x, from.y, tr.position.z), new Vector3(to.x, to.y, tr.position.z), wait, after, lift, quiet);
            tr.position = new Vector3(to.x, to.y, tr.position.z);
            if (k.Body != null)
                k.Body.linearVelocity = Vector2.zero;
            anchor = to;
        }

        /// <summary>The flash to the grab post, stepping in from it when she seats (seth).</summary>
        internal void WhooshFrom(Vector3 post, bool back)
        {
            sethStep = true;
            Whoosh(k.Self.transform.position, post, 0f, null, 0f, false);
        }

        /// <summary>She calls the thrown needle back: the catch plays.</summary>
        internal void RecallNeedle()
        {
            if (thrownNeedle != null)
                CatchNeedle();
        }

        /// <summary>The thrown needle is gone and the throw's state reset.</summary>
        internal void ClearNeedle()
        {
            DestroyNeedle();
            ResetThrow();
        }

        /// <summary>A needle caught on a hop: the catch plays and the needle goes.</summary>
        internal void HopCatch()
        {
            RecallNeedle();
            ClearNeedle();
        }

        /// <summary>The throw's remembered state back to its start (the needle itself is left as it is).</summary>
        internal void ResetThrow()
        {
            needleRestX = float.NaN;
            needleHit = false;
            thrownDir = Vector2.right;
            aimElev = 0f;
            airThrowDeg = float.NaN;
            needleBrakeOn = false;
            pullOn = false;
            stuckAt = -1f;
            catchPoint = null;
            seatBack = false;
            sethStep = false;
            lockLine = float.NaN;
            shotSteepest = -1f;
        }

        /// <summary>The mask2 signal: noted in the log for the watcher of her masks.</summary>
        internal void WatchMask2()
        {
            VespaPlugin.Log.LogInfo("sequence: mask2 at beat " + step);
        }
    }
}
