/*
 * Drives a scripted move as a timed list of parsed beats and builds the teleport-in and slam poses
 * those beats show. Enter resets all per-run state and parses the move's source, optionally
 * wrapped by TPOut and prefixed with idle lead-in beats. Tick then runs once per frame: it fires
 * delayed sounds and flashes, applies deferred frame holds, resolves needle pulls and label jumps,
 * skips ahead on landing, and starts each beat when the previous one's time has run out. At the
 * end Finish either appends more beats from Flow or sends "SEQ IDLE NOW" or "FINISHED" to the FSM,
 * and Exit and Restore undo motion, sounds and body changes. The LineIn and StrikeIn helpers pick
 * a target spot only when their first beat runs, and their frame classes build pose beats from the
 * stored geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BossKit.Core;
using BossKit.Fight;
using BossKit.Script;
using BossKit.World;
using BossKit.Worlds.Hornet;
using HutongGames.PlayMaker;
using UnityEngine;

namespace Vespa.Boss.Moves
{
    internal partial class SequenceLab : Move
    {
        private sealed partial class Runner
        {
            internal bool EndsLunge(Part q)
            {
                return LungeEnds.Contains(q.Key);
            }

            /// <summary>
            /// Uses the non-short-circuit `|`, so both fields are read. The result is true once
            /// either a wound has landed or the wounded flag is set.
            /// </summary>
            internal bool WoundDone()
            {
                return woundLanded | wounded;
            }

            /// <summary>
            /// Ignores the shot and the hit position and only records that the needle connected.
            /// </summary>
            internal void OnNeedleHit(Shot shot, Vector2 at)
            {
                needleHit = true;
            }

            /// <summary>
            /// Makes the same LungeEnds key test as EndsLunge.
            /// </summary>
            internal bool StopsLunge(Part r)
            {
                return LungeEnds.Contains(r.Key);
            }

            /// <summary>
            /// Resets every per-run field before the first Tick, so nothing from the previous run
            /// leaks into this one; beats is rebuilt from source here.
            /// </summary>
            internal void Enter()
            {
                blo.Begin(k);
                if (!blo.KeepsMotionOnRun)
                    k.Mover.Stop();
                DropHits();
                // floorY is 2.02 above k.Floor. StrikeIn.Read compares teleport targets against it
                // with a 0.01 tolerance to decide whether the landing is on the floor.
                floorY = k.Floor + 2f + 0.02f;
                if (blo.StagesOnRun)
                    blo.StageNow(k);
                // This is the start position; the teleport helpers later overwrite anchor with
                // their target spot.
                anchor = k.Self.transform.position;
                mirror = 0;
                k.FaceHero(true);
                string source = blo.Source(k);
                // When TPOut reports the boss as gone, the source is wrapped with the move's
                // label, and the boss is hidden at the end of Enter.
                if (TPOut.Gone)
                    source = TPOut.Wrap(k, blo.Label, source);
                beats = Parse(source);
                // Lead-in beats are added only when the setting is positive, the stage value is
                // non-negative and the move stages on run. For example, FilmLeadIn 12 gives chunks
                // of 5, 5 and 2 frames on flourish_idle0006, 0007 and 0008. They are inserted at
                // index 0, so they play before the move's own beats.
                if (Settings.FilmLeadIn != null && Settings.FilmLeadIn.Value > 0 && blo.stage != null && blo.stage.Value >= 0f && blo.StagesOnRun)
                {
                    var lead = new List<string>();
                    string[] idle = { "flourish_idle0006", "flourish_idle0007", "flourish_idle0008" };
                    int left = Settings.FilmLeadIn.Value;
                    int n = 0;
                    while (left > 0)
                    {
                        lead.Add(string.Format("{0}+grav=1:{1}", idle[n % 3], Mathf.Min(5, left)));
                        left -= 5;
                        n++;
                    }
                    beats.InsertRange(0, Parse(string.Join(" ", lead)));
                }
                fallAdded = false;
                endSeam = null;
                idleNow = false;
                guardDist = -1f;
                guardCut = false;
                laterFlash.Clear();
                heldSounds.Clear();
                swings.Clear();
                laterSfx.Clear();
                t = 0f;
                // A step of -1 means no beat has started, so the first Tick runs beat 0 at once.
                step = -1;
                thrownNeedle = null;
                needleBrakeOn = pullOn = false;
                // An infinite airAt means there is no explicit air deadline; Tick then falls back
                // to needleAt + needleRunFor + ArcLaunch.
                airAt = float.PositiveInfinity;
                catchPoint = null;
                // A negative stuckAt means the needle has not been seen stuck yet.
                stuckAt = -1f;
                ResetThrow();
                lungeCutTo = null;
                onHit = jumpTo = catchName = onHurt = null;
                lungeCut = false;
                hitJump = false;
                beatShown = 0;
                hurtLanded = false;
                woundLanded = false;
                if (k.Touch != null)
                    k.Touch.enabled = true;
                // A syncHeld of -1 means no deferred frame hold is waiting for the mover.
                syncHeld = -1;
                ClearMotion();
                lungeSpeed = 0f;
                lungeOn = false;
                k.Mover.Placed = Vector2.zero;
                flipHangDue = false;
                // NaN marks that no dash-fire height has been set for this run.
                DashFireY = float.NaN;
                if (TPOut.Gone)
                    k.Hide();
            }

            /// <summary>
            /// Drops hitboxes, queued flashes and sounds, and motion before RestoreBody and CleanUp
            /// run, so nothing scheduled can fire after the move ends.
            /// </summary>
            internal void Exit()
            {
                DropHits();
                laterFlash.Clear();
                laterSfx.Clear();
                StopSounds(0.06f, true);
                ClearMotion();
                ResetThrow();
                lungeOn = false;
                k.Mover.Placed = Vector2.zero;
                RestoreBody();
                CleanUp();
            }

            internal void Tick()
            {
                // t is the time in seconds since the current timing base. Beat ends are cumulative
                // sums of Frames/60 compared against it.
                t += Time.deltaTime;
                beatShown++;

                int i = 0;
                // Uses a manual index because entries are removed while scanning. A sound fires
                // once t is within 1/120 s (half a 60 fps frame) of its scheduled time.
                while (i < laterSfx.Count)
                {
                    if (t + 0.008333334f < laterSfx[i].Item1)
                    {
                        i++;
                        continue;
                    }
                    var sfx = laterSfx[i];
                    laterSfx.RemoveAt(i);
                    PlaySfx(sfx.Item2, sfx.Item3, sfx.Item4, true);
                }

                // Runs backwards so that RemoveAt does not skip entries. Each tuple's Item1 counts
                // down the time left.
                for (int f = laterFlash.Count - 1; f >= 0; f--)
                {
                    var flash = laterFlash[f];
                    flash.Item1 -= Time.deltaTime;
                    if (flash.Item1 > 0.008333334f)
                    {
                        // The tuple is a value type, so the decremented copy has to be written
                        // back into the list.
                        laterFlash[f] = flash;
                    }
                    else
                    {
                        laterFlash.RemoveAt(f);
                        ChargeStroke.ScreenFlash(k, flash.Item2, flash.Item3);
                    }
                }

                // A frame hold waits until the mover has no pending move. Then it applies the held
                // frame, snaps the mover and disarms the hitboxes collected for that sync.
                if (syncHeld >= 0 && !k.Mover.Pending)
                {
                    k.Hold("Seq Frames", syncHeld);
                    k.Mover.Snap(false);
                    syncHeld = -1;
                    foreach (GameObject hit in syncHits)
                    {
                        if (hit != null)
                            Disarm(hit);
                    }
                    syncHits.Clear();
                }

                TickHits();
                TickLunge();

                // Ends the move early once the horizontal distance to the hero drops below
                // guardDist; a guardDist of -1 turns this off.
                if (guardDist > 0f && Mathf.Abs(k.DX) < guardDist)
                    CutShort("Hornet came inside it");

                // Records when the needle sticks even when no pull is active, so a later pull
                // measures its wait from the real stick time.
                if (needleBrakeOn && stuckAt < 0f && thrownNeedle != null && !thrownNeedle.Over && thrownNeedle.Stuck)
                    stuckAt = Time.time;

                // While pulling, stops the mover when the boss is within 3 units of either edge of
                // the view and still moving toward that edge.
                if (pullOn && k.Body != null)
                {
                    var view = k.View;
                    float x = k.Self.transform.position.x;
                    float vx = k.Body.linearVelocity.x;
                    float margin = 3f;
                    if ((x < view.Item1 + margin && vx < 0f) || (x > view.Item2 - margin && vx > 0f))
                        k.Mover.Stop();
                }

                // A pull resolves to one label. It goes to pullAir if the needle is gone or
                // finished, or if the air deadline has passed. It goes to pullStuck once the
                // needle has stayed stuck for LeaveAfterStick, whose wait depends on whether the
                // needle sits within 2.2 of the floor.
                if (pullOn && jumpTo == null)
                {
                    if (thrownNeedle == null || thrownNeedle.Over)
                    {
                        pullOn = false;
                        jumpTo = pullAir;
                    }
                    else if (thrownNeedle.Stuck)
                    {
                        if (stuckAt < 0f)
                            stuckAt = Time.time;
                        if (Time.time - stuckAt >= NeedleThrow.LeaveAfterStick(thrownNeedle.transform.position.y <= k.Floor + 2.2f))
                        {
                            pullOn = false;
                            jumpTo = pullStuck;
                        }
                    }
                    else if (Time.time >= airAt || (float.IsInfinity(airAt) && Time.time - needleAt >= needleRunFor + ArcLaunch))
                    {
                        pullOn = false;
                        jumpTo = pullAir;
                    }
                }

                // Searches for the label from the current step onward first, then from the start.
                // The sentinel "\0end" targets the position past the last beat. If the label is
                // not found, next becomes 0, so no jump happens but jumpTo is still cleared.
                if (jumpTo != null)
                {
                    string to = jumpTo;
                    Predicate<Beat> hasLabel = b => b.Parts.Any(q => q.Key == "label" && q.Args[0] == to);
                    // For example, with the label on beat 3 and step 5, the forward search fails,
                    // the fallback finds beat 3, and next is 4.
                    int after = to == "\0end" ? -1 : beats.FindIndex(Mathf.Clamp(step, 0, beats.Count), hasLabel);
                    int next = to == "\0end" ? beats.Count : (after >= 0 ? after : beats.FindIndex(hasLabel)) + 1;
                    // A jump raised by a hit waits while the current beat lasts at least 2 frames
                    // and has been shown for fewer than 2 ticks, unless the target beat shows the
                    // same drawing. Returning here keeps jumpTo set for the next Tick.
                    if (hitJump && step >= 0 && step < beats.Count && beats[step].Frames >= 2f && beatShown < 2)
                    {
                        if (next <= 0 || next >= beats.Count || DrawingOf(beats[next]) != DrawingOf(beats[step]))
                            return;
                    }
                    hitJump = false;
                    jumpTo = null;
                    // Sets step to just before the target and t to the cumulative end of that
                    // step, so the target beat is due this same Tick. For example, with beats of 6
                    // and 12 frames and next = 2, step becomes 1 and t becomes 0.3.
                    if (next > 0)
                    {
                        step = next - 1;
                        t = 0f;
                        for (int w = 0; w <= step && w < beats.Count; w++)
                            t += beats[w].Frames / 60f;
                    }
                }

                // end is the cumulative time in seconds at which the current beat finishes.
                float end = 0f;
                for (int x = 0; x <= step && x < beats.Count; x++)
                    end += beats[x].Frames / 60f;

                // near means the feet are within waitNear of the floor and the body is not rising.
                // A negative waitNear disables this check.
                bool near = waitNear >= 0f && k.FeetY <= k.Floor + waitNear && (k.Body == null || k.Body.linearVelocity.y <= 0.01f);
                bool landed = (waitLand && k.Grounded) | near;
                // On landing, skips every following beat tagged with the matching "near" or "land"
                // key, adds their time, and sets t to the new end so the next untagged beat starts
                // now.
                if (landed && step + 1 < beats.Count)
                {
                    string came = near ? "near" : "land";
                    while (step + 1 < beats.Count && beats[step + 1].Parts.Any(p => p.Key == came))
                    {
                        step++;
                        end += beats[step].Frames / 60f;
                    }
                    t = end;
                }

                // Once the current beat has run out and the boss is grounded, this jumps to the
                // last beat with t at the total length and finishes immediately.
                if (idleNow && step >= 0 && t + 0.008333334f >= end && k.Grounded)
                {
                    idleNow = false;
                    step = beats.Count - 1;
                    t = 0f;
                    for (int y = 0; y < beats.Count; y++)
                        t += beats[y].Frames / 60f;
                    Finish(true);
                    return;
                }

                // When the next beat is a landing beat and physics predicts touchdown within one
                // fixed step, the current beat is held. On the following Tick the landing branch
                // above then advances.
                if (!landed && waitLand && step >= 0 && step + 1 < beats.Count && t + 0.008333334f >= end && IsLanding(beats[step + 1]) && LandsNextStep())
                    return;

                // Advances when nothing has started yet, when the current beat's time is used up,
                // or on landing.
                if (step + 1 < beats.Count && (step < 0 || t + 0.008333334f >= end || landed))
                {
                    if (step < 0)
                        t = 0f;
                    step++;
                    beatShown = 0;
                    Apply(beats[step]);
                    // After a "woundnow" beat with a DPCut wound still pending, the wound hitbox
                    // is disarmed if it is the same object as the "DP Spin" hit.
                    if (step < beats.Count
                        && beats[step].Parts.Any(q => q.Key == "woundnow")
                        && !wounded && woundBox != null && woundBox == "DPCut")
                    {
                        if (WoundHitbox() is GameObject box && hits.TryGetValue("DP Spin", out GameObject spin) && spin == box)
                            Disarm(box);
                    }
                    return;
                }

                // After the last beat, several cases apply. A gone boss goes straight to idle. An
                // airborne boss more than 0.3 above the floor gets fall beats appended once.
                // Otherwise the run finishes, going straight to idle when Flow ends now and the
                // boss is grounded.
                if (step >= beats.Count - 1 && t + 0.008333334f >= end)
                {
                    if (TPOut.Gone)
                    {
                        k.Fsm.SendEvent("SEQ IDLE NOW");
                        return;
                    }
                    if (!fallAdded && k.FeetY > k.Floor + 0.3f)
                    {
                        fallAdded = true;
                        beats.AddRange(Parse(FallSource("auto")));
                        return;
                    }
                    Finish(Flow.EndsNow && k.Grounded);
                }
            }

            /// <summary>
            /// A non-null endSeam gives Flow one chance to extend the move; an empty seam is passed
            /// as null. If more source comes back, motion and sounds are cleared and the appended
            /// beats start at once.
            /// </summary>
            internal void Finish(bool now)
            {
                if (endSeam != null)
                {
                    string seam = endSeam.Length > 0 ? endSeam : null;
                    endSeam = null;
                    string more = Flow.Take("end", k, new Flow.Now(hurtLanded, woundLanded), seam);
                    if (more != null)
                    {
                        ClearMotion();
                        StopSounds(0.06f, false);
                        laterSfx.Clear();
                        beats.AddRange(Parse(more));
                        step++;
                        Apply(beats[step]);
                        return;
                    }
                }
                // The immediate path settles the body before "SEQ IDLE NOW"; the "FINISHED" path
                // leaves the body to the state machine.
                if (now)
                {
                    Settle();
                    k.Fsm.SendEvent("SEQ IDLE NOW");
                    return;
                }
                k.Fsm.SendEvent("FINISHED");
            }

            /// <summary>
            /// Resets rotation, restores the base scale while keeping the facing sign of x, shows
            /// the mesh, grounds the boss and releases the mover.
            /// </summary>
            internal void Settle()
            {
                k.Self.transform.rotation = Quaternion.identity;
                Vector3 scale = k.Self.transform.localScale;
                k.Self.transform.localScale = new Vector3(Mathf.Sign(scale.x) * baseScale, baseScale, scale.z);
                MeshRenderer mesh = k.Self.GetComponent<MeshRenderer>();
                if (mesh != null)
                    mesh.enabled = true;
                k.Grounding();
                k.Mover.Free();
            }

            /// <summary>
            /// Predicts one fixed step by applying gravity to the velocity and then moving by it.
            /// For example, with vy -10, gravity 9.81, gravityScale 3 and dt 0.02, vy becomes about
            /// -10.59 and the move is -0.21. The result is true when the feet start at or below
            /// Floor + 0.33. A rising or missing body always returns false.
            /// </summary>
            internal bool LandsNextStep()
            {
                if (k.Body == null || k.Body.linearVelocity.y >= 0f)
                    return false;
                float dt = Time.fixedDeltaTime;
                float vy = k.Body.linearVelocity.y - Mathf.Abs(Physics2D.gravity.y) * k.Body.gravityScale * dt;
                return k.FeetY + vy * dt <= k.Floor + 0.12f;
            }

            /// <summary>
            /// Shows the falling loop, facing the hero, only when the boss is still more than 0.3
            /// above the floor after settling.
            /// </summary>
            internal void SettleFalling()
            {
                Settle();
                if (k.FeetY > k.Floor + 0.3f)
                {
                    k.FaceHero(true);
                    k.Play("Fall Loop");
                }
            }

            internal void Halt()
            {
                k.Mover.Stop();
            }

            /// <summary>
            /// Goes further than Settle: it also stops sounds, clears the floor brake, ends
            /// pass-through and resets the sprite colour. Unlike Settle, it leaves the mover as it
            /// is.
            /// </summary>
            internal void Restore()
            {
                StopSounds(0.06f, true);
                laterSfx.Clear();
                CleanUp();
                k.Mover.FloorBrake = null;
                if (passing)
                {
                    passing = false;
                    k.Pass(false);
                }
                k.Self.transform.rotation = Quaternion.identity;
                Vector3 scale = k.Self.transform.localScale;
                k.Self.transform.localScale = new Vector3(Mathf.Sign(scale.x) * baseScale, baseScale, scale.z);
                if (k.Self.GetComponent<tk2dSprite>() is tk2dSprite sprite)
                    sprite.color = Color.white;
                MeshRenderer mesh = k.Self.GetComponent<MeshRenderer>();
                if (mesh != null)
                    mesh.enabled = true;
                k.Grounding();
            }

            internal void ClearShots()
            {
                CleanUp();
                Shot.ClearAll(k.Self);
            }

            internal void Clean()
            {
                CleanUp();
            }

            /// <summary>
            /// For attacking moves, knockback is switched off during the wind-up unless the setting
            /// allows it; MoveEnd and Interrupted switch it back on.
            /// </summary>
            internal void WindUp()
            {
                if (blo.Attacks && !Settings.KnockBackInWindUps.Value)
                    SetKnockback(false, blo.Label + "'s wind-up");
            }

            internal void MoveEnd()
            {
                SetKnockback(true, "her move's end");
            }

            internal void Interrupted()
            {
                SetKnockback(true, "an interrupt");
            }
        }

        /// <summary>
        /// Holds the geometry for teleporting in toward the hero. The values are filled by Read,
        /// and the frame beats built afterwards read them.
        /// </summary>
        private sealed class LineIn
        {
            public bool readL;
            public float standX;
            public float dxL;
            public bool swapL;
            public Vector2 tgtL;
            public float dyL;
            public float sideL;
            public Vector2 uL;
            public float tL;
            public Vector2 cstL;
            public string[] inL;
            public float bkL;
            public Hop build;

            /// <summary>
            /// Runs only once per instance, guarded by readL, so repeated steps reuse the same
            /// target.
            /// </summary>
            internal void Read()
            {
                if (readL)
                    return;
                readL = true;
                TPOut.Reappears(build.lab.k, string.Join(",", build.a));
                Vector2 hero = (Vector2)build.lab.k.HeroPos + new Vector2(0f, 0.3f);
                // dir is +1 when standX is at or left of the hero, so a positive dxL places the
                // target beyond the hero from where the boss stood.
                float dir = standX <= hero.x ? 1f : -1f;
                float x = build.lab.k.ClampX(hero.x + dir * dxL, 1.2f);
                // If clamping moved x by more than 0.01, and swapping is allowed, the mirrored
                // side of the hero is tried instead (also clamped).
                if (swapL && Mathf.Abs(x - (hero.x + dir * dxL)) > 0.01f)
                    x = build.lab.k.ClampX(hero.x - dir * dxL, 1.2f);
                tgtL = new Vector2(x, hero.y + dyL);
                sideL = hero.x >= tgtL.x ? 1f : -1f;
                // uL points downward, tilted by tL radians toward the sideL side. Frame j is
                // placed dIn0 * bkL^j back along it from cstL; for example, dIn0 4 and bkL 0.5
                // give 4, 2, 1.
                uL = new Vector2(sideL * Mathf.Sin(tL), -Mathf.Cos(tL));
                cstL = tgtL + build.lab.FrameOffset("tele_in0004", sideL, 0f);
                // Moves the run's anchor to the teleport target.
                build.lab.anchor = tgtL;
                AudioClip dash = Borrow.Get<AudioClip>("grasshopper_slasher_dash_1") ?? Sound.Loaded("grasshopper_slasher_dash_1");
                if (dash != null)
                    Sound.Play(dash, new Vector3(tgtL.x, tgtL.y, build.z), 1f, 0.9f);
            }

            /// <summary>
            /// Wraps the factory in a 1-frame beat whose action first reads the spot and then runs
            /// the first part of the beat that make builds. Because of this, pose values are taken
            /// at run time rather than when the list is built.
            /// </summary>
            internal Beat ReadThen(Func<Beat> make)
            {
                var then = new LineInStep { line = this, make = make };
                return new Beat { Frames = 1f, Parts = { new Part { Key = "run", Run = then.Go } } };
            }

            internal Beat Landing()
            {
                return build.PoseAt("tele_in0004", tgtL, sideL, 0f, false, null);
            }
        }

        private sealed class LineInStep
        {
            public Func<Beat> make;
            public LineIn line;

            /// <summary>
            /// Read must come before make(), because the built pose uses the target Read computes.
            /// </summary>
            internal void Go()
            {
                line.Read();
                make().Parts[0].Run();
            }
        }

        private sealed class LineInFrame
        {
            public int j;
            public LineIn line;

            internal Beat Make()
            {
                return line.build.PoseAround(
                    line.inL[j],
                    line.cstL - line.uL * (line.build.dIn0 * Mathf.Pow(line.bkL, j)),
                    line.sideL,
                    ArcAimOff(line.inL[j], line.uL, line.sideL),
                    true,
                    null);
            }
        }

        /// <summary>
        /// The strike counterpart of LineIn. Its target comes from PickSpot, and it keeps separate
        /// drop, diagonal and landing geometry.
        /// </summary>
        private sealed class StrikeIn
        {
            public bool readS;
            public Vector2 hp;
            public float standX;
            public Vector2 tgt;
            public float sideIn;
            public Vector2 Cin;
            public Vector2 uD;
            public Vector2 Cst;
            public bool onFloor;
            public string[] inD;
            public float bkD;
            public Vector2 dn;
            public float bkIn;
            public int keep;
            public ValueTuple<string, int>[] landSeq;
            public Hop build;

            internal void Read()
            {
                if (readS)
                    return;
                readS = true;
                // The hero position is captured once, at read time, and the drop and diagonal
                // frames reuse it.
                hp = build.lab.k.HeroPos;
                TPOut.Reappears(build.lab.k, string.Join(",", build.a));
                Vector2 above = hp + new Vector2(0f, 0.3f);
                float dir = standX <= hp.x ? 1f : -1f;
                tgt = build.Landing(hp, above, dir);
                sideIn = hp.x >= tgt.x ? 1f : -1f;
                Cin = tgt + build.lab.FrameOffset("antic0002", sideIn, 0f);
                // 0.61086524 radians is 35 degrees; uD tilts that far from straight down toward
                // sideIn.
                float tilt = 0.61086524f;
                uD = new Vector2(sideIn * Mathf.Sin(tilt), -Mathf.Cos(tilt));
                Cst = tgt + build.lab.FrameOffset("tele_in0004", sideIn, 0f);
                // The landing counts as on the floor when the target is within 0.01 of the run's
                // floorY.
                onFloor = tgt.y <= build.lab.floorY + 0.01f;
                build.lab.anchor = tgt;
                AudioClip dash = Borrow.Get<AudioClip>("grasshopper_slasher_dash_1") ?? Sound.Loaded("grasshopper_slasher_dash_1");
                if (dash != null)
                    Sound.Play(dash, new Vector3(tgt.x, tgt.y, build.z), 1f, 0.9f);
            }

            internal Beat ReadThen(Func<Beat> make)
            {
                var then = new StrikeInStep { strike = this, make = make };
                return new Beat { Frames = 1f, Parts = { new Part { Key = "run", Run = then.Go } } };
            }
        }

        private sealed class StrikeInStep
        {
            public Func<Beat> make;
            public StrikeIn strike;

            internal void Go()
            {
                strike.Read();
                make().Parts[0].Run();
            }
        }

        private sealed class StrikeDiagFrame
        {
            public int j;
            public StrikeIn strike;

            internal Beat Make()
            {
                return strike.build.PoseAround(
                    strike.inD[j],
                    strike.Cst - strike.uD * (strike.build.dIn0 * Mathf.Pow(strike.bkD, j)),
                    strike.sideIn,
                    ArcAimOff(strike.inD[j], strike.uD, strike.sideIn),
                    true,
                    null);
            }
        }

        private sealed class StrikeLastFrame
        {
            public bool lastDiag;
            public StrikeIn strike;

            internal Beat Make()
            {
                // Only the last diagonal frame gets an action: after posing, it ends the sequence
                // via the "\0end" sentinel when TPOut.AfterIn returns false.
                Action after = null;
                if (lastDiag)
                {
                    after = () =>
                    {
                        if (!TPOut.AfterIn(strike.build.lab.k))
                            strike.build.lab.jumpTo = "\0end";
                    };
                }
                return strike.build.PoseAt("tele_in0004", strike.tgt, strike.sideIn, 0f, false, after);
            }
        }

        private sealed class StrikeDropFrame
        {
            public int j;
            public StrikeIn strike;

            internal Beat Make()
            {
                // Frames 0 to 3 use tele_in0000, and later frames use tele_in0001.
                string drawing = j < 4 ? "tele_in0000" : "tele_in0001";
                float deg = ArcAimOff(drawing, strike.dn, strike.sideIn);
                // The centre steps back along dn by dIn0 * bkIn^j and is then shifted further back
                // by Reach for that drawing and angle before the pose is centred.
                Vector2 centre = strike.Cin - strike.dn * (strike.build.dIn0 * Mathf.Pow(strike.bkIn, j));
                return strike.build.PoseAround(
                    drawing,
                    centre - strike.dn * strike.build.lab.HalfExtentAlong(drawing, deg, strike.dn),
                    strike.sideIn,
                    deg,
                    true,
                    null);
            }
        }

        private sealed class StrikeLandFrame
        {
            public int jj;
            public int ff;
            public StrikeIn strike;

            internal Beat Make()
            {
                // Only the final frame of the last kept landing step qualifies, and only for
                // in-only builds that land on the floor.
                bool last = strike.build.inOnly && strike.onFloor && jj == strike.keep - 1 && ff == strike.landSeq[jj].Item2 - 1;
                Action extra = null;
                // The first floor-landing frame plays the land sound and dust. If it is also the
                // last frame, this branch wins and the grounding action is not attached.
                if (jj == 0 && ff == 0 && strike.onFloor)
                {
                    extra = () =>
                    {
                        strike.build.lab.k.Sfx("Vespa_land", 1.2f, 0.35f);
                        strike.build.lab.k.Dust(0f, false);
                    };
                }
                else if (last)
                {
                    extra = () =>
                    {
                        strike.build.lab.k.Grounding();
                        if (!TPOut.AfterIn(strike.build.lab.k))
                            strike.build.lab.jumpTo = "\0end";
                    };
                }
                return strike.build.PoseAt(strike.landSeq[jj].Item1, strike.tgt, strike.sideIn, 0f, false, extra);
            }
        }

        /// <summary>
        /// Builds 1-frame pose beats that place the boss at an exact pivot, with gravity and
        /// velocity zeroed.
        /// </summary>
        private sealed class Blink
        {
            public Transform tr;
            public float z;
            public Vector2 spot;
            public float faceIn;
            public Runner run;

            internal Beat PoseAt(string d, Vector2 pv, float side, float deg, bool pass, Action extra)
            {
                // The drawing index is looked up when the beat is built; an unknown drawing makes
                // the beat do nothing when it runs.
                int idx = Array.IndexOf(run.drawings, d);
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
                                    return;
                                run.k.Show();
                                run.k.Pass(pass);
                                // The sign of side picks the facing through the x scale; baseScale
                                // keeps the size.
                                tr.localScale = new Vector3(side * run.baseScale, run.baseScale, tr.localScale.z);
                                run.k.Hold("Seq Frames", idx);
                                tr.rotation = Quaternion.Euler(0f, 0f, deg);
                                tr.position = new Vector3(pv.x, pv.y, z);
                                if (run.k.Body != null)
                                {
                                    run.k.Body.linearVelocity = Vector2.zero;
                                    run.k.Body.gravityScale = 0f;
                                }
                                run.k.Mover.Stop();
                                tk2dSprite sprite = run.k.Self.GetComponent<tk2dSprite>();
                                if (sprite != null)
                                    sprite.color = Color.white;
                                // Hitboxes are re-synced after the transform changes so they match
                                // the new pose.
                                run.SyncBoxes();
                                extra?.Invoke();
                            }
                        }
                    }
                };
            }

            /// <summary>
            /// Converts a desired drawing centre into the pivot position by subtracting the
            /// drawing's pivot offset for that side and angle.
            /// </summary>
            internal Beat PoseBy(string d, Vector2 c, float side, float deg, bool pass, Action extra)
            {
                return PoseAt(d, c - run.PivotOffset(d, side, deg), side, deg, pass, extra);
            }

            internal void DashSound()
            {
                AudioClip dash = Borrow.Get<AudioClip>("grasshopper_slasher_dash_1") ?? Sound.Loaded("grasshopper_slasher_dash_1");
                if (dash != null)
                    Sound.Play(dash, new Vector3(spot.x, spot.y, z), 1f, 0.9f);
            }

            /// <summary>
            /// On landing in, the boss faces inward, plays the land sound, recalls and clears any
            /// needle, and resets the attack and flourish flags.
            /// </summary>
            internal void LandIn()
            {
                run.k.Face(faceIn, DrawnRight("tele_in0004"));
                run.k.Sfx("Vespa_land", 1.2f, 0.35f);
                run.RecallNeedle();
                run.ClearNeedle();
                run.k.LastWasAttack = false;
                run.k.FlourishNext = false;
            }

            /// <summary>
            /// Unlike LandIn, the needle is recalled only when one is out.
            /// </summary>
            internal void FaceOut()
            {
                run.k.Face(faceIn, DrawnRight("flourish_idle0000"));
                if (run.thrownNeedle != null)
                {
                    run.RecallNeedle();
                    run.ClearNeedle();
                }
            }
        }

        private sealed class SlideSound
        {
            public Vector2 B;
            public float z;
            public Runner run;

            internal void Play()
            {
                AudioClip dash = Borrow.Get<AudioClip>("grasshopper_slasher_dash_1") ?? Sound.Loaded("grasshopper_slasher_dash_1");
                if (dash != null)
                    Sound.Play(dash, new Vector3(B.x, B.y, z), 1f, 0.9f);
            }
        }

        private sealed partial class Slam
        {
            public int dive;
            public Transform tr;
            public float z;
            public GameObject lance;
            public bool readOnOut;
            public float hx;
            public Vector2 from;
            public float stand;
            public float s;
            public int appear;
            public Renderer body;
            public int lockLate;
            public Vector2 over;
            public int floorAt;
            public float[] heights;
            public float stabTip;
            public bool whole;
            public float diveHalf;
            public GameObject diveBox;
            public int hitLate;
            public float half;
            public int live;
            public GameObject ground;
            public float colHalf;
            public SlamLook look;
            public Runner run;

            /// <summary>
            /// Height falls linearly from SlamRows[0] at i = 0 to 0 at i = dive; for example, 6
            /// with dive 3 gives 6, 4, 2, 0.
            /// </summary>
            internal float DiveHeight(int i)
            {
                return SlamRows[0] * (1f - (float)i / dive);
            }

            /// <summary>
            /// Works like Blink's pose, but sets Facing separately, stretches x by sx, moves the
            /// rigidbody position as well, and snaps the mover. An unknown drawing leaves
            /// everything unchanged.
            /// </summary>
            internal void Place(string d, Vector2 pv, float face, float sx, float deg, bool pass)
            {
                int idx = Array.IndexOf(run.drawings, d);
                if (idx < 0)
                    return;
                run.k.Show();
                run.k.Pass(pass);
                tr.localScale = new Vector3(face * sx * run.baseScale, run.baseScale, tr.localScale.z);
                run.k.Facing = face;
                run.k.Hold("Seq Frames", idx);
                tr.rotation = Quaternion.Euler(0f, 0f, deg);
                tr.position = new Vector3(pv.x, pv.y, z);
                if (run.k.Body != null)
                {
                    run.k.Body.position = pv;
                    run.k.Body.linearVelocity = Vector2.zero;
                    run.k.Body.gravityScale = 0f;
                }
                run.k.Mover.Stop();
                run.k.Mover.Snap(true);
                run.SyncBoxes();
            }
        }
    }
}
