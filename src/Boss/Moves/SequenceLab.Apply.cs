/*
 * Runs one beat of a parsed attack script against the boss runner k. A take part may first swap
 * the rest of the script for a branch. Hitboxes the beat does not keep are then wiped and per-beat
 * waits cleared, and the beat's parts are applied strictly in their listed order, each dispatched
 * by its key to placement, posing, impulses, hitboxes, shots, sounds or effects. Parts pass state
 * through Runner fields such as anchor, flashTo, thrownNeedle, aimElev, lockedAim, seatNow and
 * jumpTo, so a part sees what earlier parts of this or earlier beats stored. Parts that splice
 * beats insert them after index step, and rotation from rot and the vertical flip of the last
 * drawn frame are settled once the loop ends.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BossKit.Core;
using static Vespa.Boss.Moves.Flow;
using BossKit.Fight;

namespace Vespa.Boss.Moves
{
    internal partial class SequenceLab
    {
        private sealed partial class Runner
        {
            /// <summary>
            /// Expects b to be the beat at index step of beats: a taken branch rereads beats[step],
            /// and every splice below counts from step.
            /// </summary>
            void Apply(Beat b)
            {
                // a taken branch replaces the rest of the script from this beat on
                string taken = null;
                // Take parts are read in order over a snapshot list. An end part only stores a
                // seam name, while the first branch that Flow.Take resolves stops the search, so
                // take parts after it are never read. Each take part needs at least one argument.
                foreach (var g in b.Parts.Where(x => x.Key == "take").ToList())
                {
                    // endSeam gets the part's second argument, or the empty string when there is
                    // none.
                    if (g.Args[0] == "end") endSeam = g.Args.Length > 1 ? g.Args[1] : "";
                    else
                    {
                        // The Now value hands Flow.Take whether the hurt and wound hits have
                        // landed. A null result means this branch does not apply, and the next
                        // take part is tried.
                        taken = Flow.Take(g.Args[0], k, new Flow.Now(hurtLanded, woundLanded), g.Args.Length > 1 ? g.Args[1] : null);
                        if (taken != null) break;
                    }
                }
                if (taken != null)
                {
                    // Before switching, banked motion is cut, sounds fade over 0.06 and queued
                    // delayed sounds are dropped, so nothing scheduled by the abandoned script
                    // plays under the branch.
                    CutBanked();
                    CutSfx(0.06f, false);
                    laterSfx.Clear();
                    // The current beat is removed too, so the branch's first beat lands at index
                    // step and runs in this same call. The branch must parse to at least one beat
                    // for that index to exist.
                    beats.RemoveRange(step, beats.Count - step);
                    beats.AddRange(Parse(taken));
                    b = beats[step];
                }
                // Seam data is read only after any swap, so it comes from the beat actually run.
                ReadSeam(b);
                // hitboxes this beat does not keep are wiped
                HashSet<GameObject> keep = LiveHits(b);
                // Every hitbox in hits that LiveHits does not return for this beat is wiped, and
                // null entries are skipped. Kept hitboxes stay as they were; hit parts below arm
                // the ones this beat names.
                foreach (var h in hits.Values)
                    if (h != null && !keep.Contains(h)) WipeHit(h);
                // These per-beat waits start cleared on every beat. A waitNear of -1 means no near
                // hold, and the land, idlenow, near, wound and hit parts of this beat set them
                // again.
                syncHits.Clear();
                waitLand = false;
                idleNow = false;
                waitNear = -1;
                woundBox = null;
                // A beat carrying its own lunge part clears lungeOn first; the lunge part then
                // sets it again along with a fresh push. A beat that takes over her motion (push,
                // brake, carry, flip ...) ends the lunge, so its wall cut cannot fire again.
                if (lungeOn && b.Parts.Any(x => x.Key == "lunge" || EndsLunge(x))) lungeOn = false;
                // asked stays NaN unless a rot part sets it. turned records that a turn or aim
                // part already set her angle, and in that case the rot value is dropped after the
                // loop.
                float asked = float.NaN;
                bool turned = false;
                foreach (var p in b.Parts)
                {
                    string sig = p.Key;
                    if (sig == "tp")
                    {
                        Vector3 hp = k.HeroPos;
                        // side is +1 when she stands left of or level with the hero and -1
                        // otherwise. Hero x plus side times a distance therefore lands across the
                        // hero from her, and minus lands on her own side. With the hero at 10, her
                        // at 4 and far with the default 5, x is 15.
                        float side = k.Self.transform.position.x <= hp.x ? 1f : -1f;
                        float x = hp.x;
                        // y is the height above floorY from the third argument. far, near and an
                        // unknown mode use it, and an unknown mode also keeps the hero's own x;
                        // over replaces it.
                        float y = Num(p.Args, 2, 0);
                        string tpmode = p.Args.Length > 0 ? p.Args[0] : "far";
                        // flash lands her on flashTo, which an earlier flash part computed.
                        // Gravity is set to zero so she hangs there, and her z is kept.
                        if (tpmode == "flash")
                        {
                            // no rise, no arc: she is already there
                            k.Self.transform.position = new Vector3(flashTo.x, flashTo.y, k.Self.transform.position.z);
                            if (k.Body != null) { k.Body.linearVelocity = Vector2.zero; k.Body.gravityScale = 0f; }
                            anchor = k.Self.transform.position;
                            continue;
                        }
                        // needle seats her at the thrown needle and does nothing while there is no
                        // needle or it reports Over.
                        if (tpmode == "needle")
                        {
                            // seat her at the thrown needle
                            if (thrownNeedle == null || thrownNeedle.Over) continue;
                            if (p.Args.Length > 1 && p.Args[1] == "grab")
                            {
                                // back comes from seatBack, as chosen by the last needle flash
                                // through SeatBehind, when the fourth argument is auto. It is
                                // forced on by back and is false otherwise.
                                bool back = p.Args.Length > 3 && p.Args[3] == "auto" ? seatBack : p.Args.Length > 3 && p.Args[3] == "back";
                                // A step-in needs sethStep armed and a front seat. sethStep is
                                // cleared here either way, so it serves a single grab.
                                bool stepIn = sethStep && !back && p.Args.Length > 4 && p.Args[4] == "step";
                                sethStep = false;
                                // roll is the extra distance she is seated out before stepping in.
                                // With a fixed step of 0.02, dly is -ln(0.85)/0.02, about 8.13,
                                // and roll is 1.1·e^(8.13/60), about 1.26.
                                float dly = -Mathf.Log(0.85f) / Time.fixedDeltaTime;
                                float roll = stepIn ? 1.1f * Mathf.Exp(dly / 60f) : 0f;
                                // The post uses the distance from the third argument (default
                                // 1.65) plus roll; the step-in below closes roll again.
                                Vector3 q = GrabPost(Num(p.Args, 2, 1.65f) + roll, back);
                                k.Self.transform.position = q;
                                if (k.Body != null) k.Body.linearVelocity = Vector2.zero;
                                // With auto picking a back seat she turns against the throw. A
                                // needle thrown right (thrownDir.x of 0 or more) leaves her facing
                                // left, set through both the sign of her x scale and Facing.
                                if (back && p.Args[3] == "auto")
                                {
                                    float turnTo = thrownDir.x >= 0 ? -1f : 1f;
                                    var ls = k.Self.transform.localScale;
                                    k.Self.transform.localScale = new Vector3(Mathf.Abs(ls.x) * turnTo, ls.y, ls.z);
                                    k.Facing = turnTo;
                                }
                                anchor = q;
                                // Without a step-in she simply stays at the post.
                                if (!stepIn) continue;
                                // the step target: the grab post without the roll
                                Vector3 to = GrabPost(Num(p.Args, 2, 1.65f), back);
                                // settle is chosen so that a push scaled by brake each step
                                // travels v·dt·b/(1−b) in total, which equals the gap to the post
                                // without roll. A gap of −1.26 with dt 0.02 and brake 0.85 gives
                                // about −11.1.
                                float brake = 0.85f;
                                float settle = (to.x - q.x) * (1f - brake) / (brake * Time.fixedDeltaTime);
                                // The body is moved to q as well, so the push starts from the
                                // seated spot rather than the body's old position.
                                if (k.Body != null) k.Body.position = q;
                                k.Mover.Push(settle, 0f, brake, 1f);
                                continue;
                            }
                            // Without grab she lands thrownDir times the second argument (default
                            // 0.6) past the needle, with x kept 1.2 inside the walls and y not
                            // below floorY. The needle is then destroyed and the grab sound plays,
                            // so a later needle seat finds nothing.
                            Vector3 r = thrownNeedle.transform.position + (Vector3)(thrownDir * Num(p.Args, 1, 0.6f));
                            r = new Vector3(k.ClampX(r.x, 1.2f), Mathf.Max(r.y, floorY), k.Self.transform.position.z);
                            k.Self.transform.position = r;
                            if (k.Body != null) k.Body.linearVelocity = Vector2.zero;
                            anchor = r;
                            UnityEngine.Object.Destroy(thrownNeedle.gameObject);
                            thrownNeedle = null;
                            k.Sfx("phantom_throw_attack_grab", 1f, 0.9f);
                            continue;
                        }
                        if (tpmode == "line")
                        {
                            // `dist` out from the hero (`near`: her own side), `up` above him;
                            // `swap` moves to the other side when the wall clamps the spot
                            Vector2 aim = (Vector2)hp + new Vector2(0, 0.3f);
                            // xs is the side the spot lies on: across the hero by default, or her
                            // own side with near.
                            float xs = p.Args.Length > 3 && p.Args[3] == "near" ? -side : side;
                            float dst = Num(p.Args, 1, 6.9f);
                            float x2 = k.ClampX(aim.x + xs * dst, 1.2f);
                            // With the hero at 10, her at 4 and distance 6.9 she aims for 16.9. If
                            // the wall clamps that to, say, 15, swap moves her to 3.1. The swapped
                            // spot is clamped again but never swapped back.
                            if (p.Args.Length > 3 && p.Args[3] == "swap" && Mathf.Abs(x2 - (aim.x + xs * dst)) > 0.01f)
                            {
                                xs = -xs;
                                x2 = k.ClampX(aim.x + xs * dst, 1.2f);
                            }
                            // Height is the hero's aim point (0.3 above him) plus the third
                            // argument (default 3.45), capped 6 above k.Floor.
                            float y2 = Mathf.Min(aim.y + Num(p.Args, 2, 3.45f), k.Floor + 6f);
                            k.Self.transform.position = new Vector3(x2, y2, k.Self.transform.position.z);
                            if (k.Body != null) k.Body.linearVelocity = Vector2.zero;
                            anchor = k.Self.transform.position;
                            continue;
                        }
                        // over puts her the second argument (default 0) across from the hero and
                        // the third argument (default 6) above floorY.
                        if (tpmode == "far") x = hp.x + side * Num(p.Args, 1, 5);
                        else if (tpmode == "near") x = hp.x - side * Num(p.Args, 1, 5);
                        else if (tpmode == "over")
                        {
                            x = hp.x + side * Num(p.Args, 1, 0);
                            y = Num(p.Args, 2, 6);
                        }
                        // Every far, near, over or unknown placement is kept 1.2 inside the walls.
                        x = k.ClampX(x, 1.2f);
                        k.Self.transform.position = new Vector3(x, floorY + y, k.Self.transform.position.z);
                        if (k.Body != null) k.Body.linearVelocity = Vector2.zero;
                        anchor = k.Self.transform.position;
                        continue;
                    }
                    if (sig == "hide")
                    {
                        // hide and draw only switch the MeshRenderer, and only when she has one.
                        var mr = k.Self.GetComponent<MeshRenderer>();
                        if (mr != null) mr.enabled = false;
                        continue;
                    }
                    if (sig == "draw")
                    {
                        var mr = k.Self.GetComponent<MeshRenderer>();
                        if (mr != null) mr.enabled = true;
                        // After a laid pose, draw restores the blade, clears her rotation,
                        // rescales her to baseScale keeping just the sign of her x scale, and
                        // calls k.Pass(false).
                        if (laid)
                        {
                            RestoreBlade();
                            k.Self.transform.rotation = Quaternion.identity;
                            var ls = k.Self.transform.localScale;
                            k.Self.transform.localScale = new Vector3(Mathf.Sign(ls.x) * baseScale, baseScale, ls.z);
                            k.Pass(false);
                        }
                        // DrawnRight tells Face which way the drawing itself points. Without keep
                        // she faces the hero, or away from him with away; keep holds her current
                        // facing.
                        bool right = DrawnRight(p.Drawing);
                        if (!p.Flags.Contains("keep"))
                            k.Face(p.Flags.Contains("away") ? -k.HeroSide : k.HeroSide, right);
                        else k.Face(k.Facing, right);
                        // mirror flips her x scale after the facing is set, so the drawing shows
                        // the other way round.
                        if (p.Flags.Contains("mirror"))
                        {
                            var ls = k.Self.transform.localScale;
                            k.Self.transform.localScale = new Vector3(-ls.x, ls.y, ls.z);
                        }
                        // IndexOf gives -1 for a name missing from drawings. missingSaid lets the
                        // warning out once per name while it holds that name.
                        int held = System.Array.IndexOf(drawings, p.Drawing);
                        if (held < 0 && missingSaid.Add(p.Drawing))
                            VespaPlugin.Log.LogWarning("sequence: " + p.Drawing + " is not among her drawings (`Strip`): drawn as her first");
                        // syncHeld is -1 unless set below, and while it is -1 the hit parts after
                        // this draw arm at once.
                        syncHeld = -1;
                        // sync defers holding the frame to the mover's next step, and only then
                        // sets syncHeld.
                        if (b.Parts.Any(x => x.Key == "sync"))
                            k.Mover.OnNextStep(() => k.Hold("Seq Frames", syncHeld = held));
                        else if (b.Parts.Any(x => x.Key == "floatsync") && k.Mover.Pending)
                        {
                            // floatsync, while a mover step is pending, only records the frame
                            // index. Hit parts after this draw then go into syncHits instead of
                            // arming, and nocrouch lengthens the beat by one frame.
                            syncHeld = held;
                            if (b.Parts.Any(x => x.Key == "nocrouch")) b.Frames += 1f;
                        }
                        else
                        {
                            // Otherwise the frame is held at once, and snap calls Snap(false)
                            // right after.
                            k.Hold("Seq Frames", held);
                            if (b.Parts.Any(x => x.Key == "snap")) k.Mover.Snap(false);
                        }
                        var dsr = k.Self.GetComponent<tk2dSprite>();
                        // ink tints her sprite dark; any other draw resets the tint to white.
                        if (dsr != null) dsr.color = p.Flags.Contains("ink") ? new Color(0.16f, 0.09f, 0.12f, 1f) : Color.white;
                        // At is an offset from anchor with x mirrored by facing. With anchor (5,
                        // 2), facing -1 and At (1, 0.5), she is placed at (4, 2.5).
                        if (p.At is Vector2 at)
                            k.Self.transform.position = new Vector3(anchor.x + k.Facing * at.x,
                                anchor.y + at.y, k.Self.transform.position.z);
                        continue;
                    }
                    if (sig == "rot")
                    {
                        // aim scales the stored aimElev by the second argument (default 1); any
                        // other first argument is read as degrees. The angle is applied after the
                        // loop, signed by facing.
                        asked = p.Args.Length > 0 && p.Args[0] == "aim" ? aimElev * Num(p.Args, 1, 1) : Num(p.Args, 0, 0);
                        continue;
                    }
                    if (sig == "turn") // her own rotation
                    {
                        Transform tr = k.Self.transform;
                        // deg is the first argument times the second (default 1). foot pins
                        // VolleyFoot sideways and sinks her by its drop; floor alone resets the
                        // sink to zero without a sideways shift.
                        float deg = Num(p.Args, 0, 0f) * Num(p.Args, 1, 1f);
                        bool foot = p.Args.Contains("foot");
                        bool ccw = foot || p.Args.Contains("floor");
                        // pinAir is taken before rotating, so slip.x can carry her back until the
                        // foot sits where it was.
                        Vector3 pinAir = tr.TransformPoint(VolleyFoot);
                        tr.rotation = Quaternion.Euler(0f, 0f, k.Facing * deg);
                        if (ccw && k.Body != null)
                        {
                            // the tilt pivots on her foot; the part of it that reaches
                            // below the floor sinks her margin instead
                            var fc = k.Self.GetComponent<FloorCatch>();
                            var box = k.Self.GetComponent<HurtBox>();
                            var g = k.Self.GetComponent<ConstrainPosition>();
                            // clampYMin is captured from the constraint's yMin only while it is
                            // NaN. Later sinks are measured from that base, so repeated tilts do
                            // not push yMin lower step by step.
                            if (g != null && float.IsNaN(clampYMin)) clampYMin = g.yMin;
                            float oldS = fc != null ? fc.Sink : 0f;
                            // newS is how far the rotation raises the foot offset above its
                            // unrotated height, never negative, and 0 with floor or a near-zero
                            // angle. If that rise is 0.3, yMin drops by 0.3 and PlantLowest
                            // becomes -1.7.
                            float newS = foot && Mathf.Abs(deg) > 0.01f ? Mathf.Max(0f, tr.TransformVector(VolleyFoot).y - VolleyFoot.y) : 0f;
                            // slip.y moves her down by the change in sink only, so repeating the
                            // same tilt leaves her height alone.
                            Vector2 slip = new Vector2(foot ? (pinAir.x - tr.TransformPoint(VolleyFoot).x) : 0f, -(newS - oldS));
                            if (fc != null) fc.Sink = newS;
                            if (g != null && !float.IsNaN(clampYMin)) g.yMin = clampYMin - newS;
                            if (box != null)
                            {
                                box.PlantLowest = Mathf.Abs(deg) > 0.01f ? -(2f - newS) : float.NaN;
                                box.Apply(true);
                            }
                            // Body and transform move together between Snap and SmoothSoon. Slips
                            // shorter than 1e-4 are skipped.
                            if (slip.sqrMagnitude > 1e-8f)
                            {
                                k.Mover.Snap(true);
                                k.Body.position += slip;
                                tr.position += (Vector3)slip;
                                k.Mover.SmoothSoon();
                            }
                        }
                        turned = true;
                        continue;
                    }
                    if (sig == "plant") // set how deep her margin sinks into the floor
                    {
                        var fc2 = k.Self.GetComponent<FloorCatch>();
                        var g2 = k.Self.GetComponent<ConstrainPosition>();
                        var box = k.Self.GetComponent<HurtBox>();
                        if (g2 != null && float.IsNaN(clampYMin)) clampYMin = g2.yMin;
                        // plant keeps the same bookkeeping as the foot tilt but with an explicit
                        // depth, never below zero. Going from 0 to 0.5 lowers yMin by 0.5, sets
                        // PlantLowest to -1.5 and moves her down 0.5; returning to 0 sets
                        // PlantLowest to NaN and lifts her 0.5.
                        float want = Mathf.Max(0f, Num(p.Args, 0, 0f));
                        float oldS = fc2 != null ? fc2.Sink : 0f;
                        if (fc2 != null) fc2.Sink = want;
                        if (g2 != null && !float.IsNaN(clampYMin)) g2.yMin = clampYMin - want;
                        if (box != null)
                        {
                            box.PlantLowest = want > 0.001f ? -(2f - want) : float.NaN;
                            box.Apply(true);
                        }
                        if (k.Body != null && Mathf.Abs(want - oldS) > 1e-5f)
                        {
                            Vector2 slip = new Vector2(0f, -(want - oldS));
                            k.Mover.Snap(true);
                            k.Body.position += slip;
                            k.Self.transform.position += (Vector3)slip;
                            k.Mover.SmoothSoon();
                        }
                        continue;
                    }
                    if (sig == "seat") // shift her to a seat offset
                    {
                        // seatNow holds the offset already applied, so only the difference moves
                        // her. From (0, 0) with arguments 0.4 and 0.2 while facing -1, want is
                        // (-0.4, 0.2), and when grounded she moves only by (-0.4, 0).
                        Vector2 want = new Vector2(Num(p.Args, 0, 0f) * k.Facing, Num(p.Args, 1, 0f));
                        Vector2 d = want - seatNow;
                        if (k.Grounded) d.y = 0f; // grounded, the floor decides her height
                        if (d.sqrMagnitude > 1e-8f && k.Body != null)
                        {
                            k.Mover.Snap(true);
                            k.Body.position += d;
                            k.Self.transform.position += (Vector3)d;
                            k.Mover.SmoothSoon();
                        }
                        // seatNow is updated even when nothing moved, for example when she has no
                        // body.
                        seatNow = want;
                        continue;
                    }
                    if (sig == "aim")
                    {
                        // The target is the hero's point 0.3 above him, or LockedPoint when the
                        // fifth argument is lock.
                        Vector2 aimAt = p.Args.Length > 4 && p.Args[4] == "lock" ? (Vector2)LockedPoint()
                            : (Vector2)k.HeroPos + new Vector2(0, 0.3f);
                        aimTheta = Aim.Theta(k.Self.transform.position, aimAt);
                        // Pose takes the first two arguments (defaults 0 and 180) and a flag from
                        // the third, and may update mirror.
                        Aim.Pose(k, aimTheta, Num(p.Args, 0, 0), Num(p.Args, 1, 180f), ref mirror, Num(p.Args, 2, 0f) > 0.5f, false);
                        // spike adds two more passes measured from her grip point. Each pass
                        // re-measures from where the previous pose put the grip.
                        if (p.Args.Length > 3 && p.Args[3] == "spike") // re-aim from her grip point
                            for (int s = 0; s < 2; s++)
                            {
                                aimTheta = Aim.Theta(k.Self.transform.TransformPoint(new Vector3(1.5f, -0.48f, 0f)), aimAt);
                                Aim.Pose(k, aimTheta, Num(p.Args, 0, 0), Num(p.Args, 1, 180f), ref mirror, Num(p.Args, 2, 0f) > 0.5f, false);
                            }
                        turned = true; // the pose owns her angle
                        continue;
                    }
                    if (sig == "aimto") // the same, at the locked point
                    {
                        // aimto always aims from the grip in two passes, with the pose arguments
                        // shifted one place along. Her resulting signed angle is then scaled by
                        // the first argument: 350° reads as -10°, and 0.5 makes it -5°. aimto does
                        // not set turned, so a rot part in the same beat overrides it.
                        Vector2 aimAt = (Vector2)LockedPoint();
                        for (int s = 0; s < 2; s++)
                        {
                            aimTheta = Aim.Theta(k.Self.transform.TransformPoint(new Vector3(1.5f, -0.48f, 0f)), aimAt);
                            Aim.Pose(k, aimTheta, Num(p.Args, 1, 0f), Num(p.Args, 2, 180f), ref mirror, Num(p.Args, 3, 0f) > 0.5f, false);
                        }
                        k.Self.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.DeltaAngle(0f, k.Self.transform.eulerAngles.z) * Num(p.Args, 0, 1f));
                        continue;
                    }
                    if (sig == "push") // a direct impulse (body mode)
                    {
                        // The x push is signed by facing, and the third argument supplies both
                        // hold values.
                        k.Mover.Push(k.Facing * Num(p.Args, 0, 0), Num(p.Args, 1, 0), Num(p.Args, 2, 1), Num(p.Args, 2, 1));
                        continue;
                    }
                    if (sig == "kickaim") // a kick-off impulse tilted by the last air throw angle
                    {
                        // kickaim tilts a launch of the same strength. The defaults -8 and 5 give
                        // strength 9.43 at 32°. With airThrowDeg 48 and basis 38 the angle becomes
                        // 42°, giving x = -7.01·facing and y = 6.31. A NaN airThrowDeg keeps the
                        // base angle.
                        float sx = Num(p.Args, 0, -8f);
                        float dsh = Num(p.Args, 1, 5f);
                        float hold = Num(p.Args, 2, 1f);
                        float basis = Num(p.Args, 3, 38f);
                        float powx = Mathf.Sqrt(sx * sx + dsh * dsh);
                        float ang = (Mathf.Atan2(dsh, Mathf.Abs(sx)) * Mathf.Rad2Deg
                            + (float.IsNaN(airThrowDeg) ? 0f : airThrowDeg - basis)) * Mathf.Deg2Rad;
                        k.Mover.Push(k.Facing * (sx < 0 ? -1f : 1f) * powx * Mathf.Cos(ang),
                            powx * Mathf.Sin(ang), hold, hold);
                        continue;
                    }
                    if (sig == "slow") // bleed the carried horizontal speed
                    {
                        if (k.Body == null) continue;
                        // slow scales only her horizontal speed; a factor of 0 stops her sideways
                        // drift.
                        k.Body.linearVelocity = new Vector2(k.Body.linearVelocity.x * Num(p.Args, 0, 1), k.Body.linearVelocity.y);
                        continue;
                    }
                    if (sig == "guard")
                    {
                        // guard land: unless already cut, three or more arguments update the first
                        // and brake values before WallCut runs. guardDist is -1 after it either
                        // way.
                        if (p.Args.Length > 0 && p.Args[0] == "land")
                        {
                            if (!guardCut)
                            {
                                if (p.Args.Length > 2)
                                {
                                    guardFirst = Num(p.Args, 1, guardFirst);
                                    guardBrake = Num(p.Args, 2, guardBrake);
                                }
                                WallCut("the landing");
                            }
                            guardDist = -1f;
                        }
                        else if (!guardCut)
                        {
                            // A guard hop sets distance 7.5, first 9/16 and brake 0.75 by default,
                            // and cuts at once when the hero is already within guardDist
                            // horizontally.
                            guardDist = Num(p.Args, 0, 7.5f);
                            guardFirst = Num(p.Args, 1, 9f / 16f);
                            guardBrake = Num(p.Args, 2, 0.75f);
                            if (Mathf.Abs(k.DX) < guardDist)
                                WallCut("Hornet inside it as the hop starts");
                        }
                        continue;
                    }
                    if (sig == "face")
                    {
                        // face and faceheld both turn her toward the hero in the same way.
                        k.FaceHero(true);
                        continue;
                    }
                    if (sig == "faceheld")
                    {
                        k.FaceHero(true);
                        continue;
                    }
                    if (sig == "nofall") // stop any downward speed
                    {
                        // nofall clears downward speed both on the body and in the mover's held
                        // vector, so a held push cannot restore it.
                        if (k.Body != null && k.Body.linearVelocity.y < 0f) k.Body.linearVelocity = new Vector2(k.Body.linearVelocity.x, 0f);
                        if (k.Mover.Held is Vector2 hh && hh.y < 0f) k.Mover.Held = new Vector2(hh.x, 0f);
                        continue;
                    }
                    if (sig == "brake")
                    {
                        // brake is skipped while wall passing. After a wall cut the x factor is
                        // capped at WallCutBrake; the y factor is the second argument, else the
                        // first, and is not capped.
                        if (WallPassing()) continue;
                        k.Mover.Brake(Mathf.Min(Num(p.Args, 0, 1), lungeCut ? WallCutBrake : 1f), Num(p.Args, 1, Num(p.Args, 0, 1)));
                        continue;
                    }
                    if (sig == "topbrake")
                    {
                        // topbrake default 0.78.
                        k.Mover.TopBrake = Num(p.Args, 0, 0.78f);
                        continue;
                    }
                    if (sig == "kick") // a horizontal nudge along her facing
                    {
                        // kick shifts her position directly, not her speed, by the first argument
                        // along facing.
                        float d = Num(p.Args, 0, 0) * k.Facing;
                        if (k.Body == null) continue;
                        k.Mover.Snap(true);
                        k.Body.position += new Vector2(d, 0);
                        k.Self.transform.position += new Vector3(d, 0, 0);
                        k.Mover.SmoothSoon();
                        continue;
                    }
                    if (sig == "pass")
                    {
                        // passing is kept for later beats as well as passed to k.Pass.
                        passing = Num(p.Args, 0, 1) > 0.5f;
                        k.Pass(passing);
                        continue;
                    }
                    if (sig == "grav")
                    {
                        if (WallPassing() || k.Body == null) continue;
                        // grav sets the gravity scale to the settings value times the second
                        // argument, or to 0 when the first argument is off. It is skipped while
                        // wall passing or without a body.
                        k.Body.gravityScale = Num(p.Args, 0, 1) > 0.5f ? Settings.Gravity.Value * Num(p.Args, 1, 1) : 0f;
                        continue;
                    }
                    if (sig == "hit")
                    {
                        // The hitbox key is every argument joined with commas, so names containing
                        // commas still match. An unknown name is skipped.
                        if (p.Args.Length == 0 || !hits.TryGetValue(string.Join(",", p.Args), out var h)) continue;
                        if (syncHeld >= 0) syncHits.Add(h); // the beat's own frames open it
                        else ArmHit(h);
                        continue;
                    }
                    if (sig == "flipread")
                    {
                        // Once the hurt hit has landed, flipread goes straight to the label in its
                        // second argument.
                        if (hurtLanded) { jumpTo = p.Args[1]; continue; }
                        // same holds when the hero is more than the first argument (default 1.5)
                        // ahead along her facing; she keeps her facing then, and turns around
                        // otherwise.
                        bool same = (k.HeroPos.x - k.Self.transform.position.x) * k.Facing > Num(p.Args, 0, 1.5f);
                        k.Face(same ? k.Facing : -k.Facing, true);
                        flipSame = same;
                        // The brake is 0.6 when keeping her facing and the third argument (default
                        // 0.9) when turning, capped after a wall cut.
                        k.Mover.Brake(Mathf.Min(same ? 0.6f : Num(p.Args, 2, 0.9f), lungeCut ? WallCutBrake : 1f), 1f);
                        // cl is the room ahead to the wall, less LungeWallClear. Facing right with
                        // Right at 30, a clearance of 2 and her at 25, cl is 3, and a value below
                        // SameWayRoom jumps to the label.
                        float cl = ((k.Facing > 0 ? k.Right - SequenceLab.LungeWallClear : k.Left + SequenceLab.LungeWallClear) - k.Self.transform.position.x) * k.Facing;
                        if (same && cl < DashMove.SameWayRoom) { jumpTo = p.Args[1]; continue; } // no room left: jump instead
                        continue;
                    }
                    if (sig == "carry")
                    {
                        // carry uses a 0.6 brake once the hurt hit has landed.
                        k.Mover.Brake(Mathf.Min(hurtLanded ? 0.6f : Num(p.Args, 0, 1), lungeCut ? WallCutBrake : 1f), 1f);
                        continue;
                    }
                    if (sig == "touch") // her contact damage on or off
                    {
                        // touch switches her contact damage component only when there is one.
                        if (k.Touch != null) k.Touch.enabled = Num(p.Args, 0, 1) > 0.5f;
                        continue;
                    }
                    if (sig == "flip")
                    {
                        lungeCut = false;
                        // read takes the hero's height above floor+1.75, clamped to 0.9..6.5: a
                        // hero 5 above the floor gives 3.25. set takes AirDashHeight, and anything
                        // else is read as a number (default 2.7).
                        float hgt = p.Args[0] == "read" ? Mathf.Clamp(k.HeroPos.y - (k.Floor + 1.75f), 0.9f, 6.5f)
                            : p.Args[0] == "set" ? DashMove.AirDashHeight : Num(p.Args, 0, 2.7f);
                        DashArc arc = default;
                        arc.g = Mathf.Abs(Physics2D.gravity.y) * Settings.Gravity.Value;
                        arc.dt = Time.fixedDeltaTime;
                        int steps = 1, hangFrom = 0;
                        // the gravity and brake from the hang beat on
                        arc.hangGravity = 1f;
                        float decay = 1f;
                        arc.hangBrakeY = 1f;
                        // Frames of the following beats are summed up to, but not including, one
                        // with endbank, starting from 1. The first beat with a grav part starts
                        // the hang: its grav and brake arguments become the hang gravity and
                        // brakes, and its frames and all later ones count toward hangFrom.
                        for (int j = step + 1; j < beats.Count && !beats[j].Parts.Any(x => x.Key == "endbank"); j++)
                        {
                            int fr = Mathf.RoundToInt(beats[j].Frames);
                            steps += fr;
                            if (hangFrom > 0) hangFrom += fr;
                            else
                            {
                                var gp = System.Linq.Enumerable.FirstOrDefault(beats[j].Parts, x => x.Key == "grav");
                                if (gp != null && gp.Key == "grav")
                                {
                                    hangFrom = fr;
                                    arc.hangGravity = Num(gp.Args, 0, 1) > 0.5f ? Num(gp.Args, 1, 1) : 0f;
                                    var bp = System.Linq.Enumerable.FirstOrDefault(beats[j].Parts, x => x.Key == "brake");
                                    if (bp != null && bp.Key == "brake")
                                    {
                                        decay = Num(bp.Args, 0, 1);
                                        arc.hangBrakeY = Num(bp.Args, 1, decay);
                                    }
                                }
                            }
                        }
                        // Frames are 60 per second and become physics steps. With dt 0.02, 31
                        // frames give 26 steps, and a 10-frame hang gives 8, so the hang starts at
                        // step 18. Without a grav beat the hang starts at the end.
                        arc.flipSteps = Mathf.RoundToInt(steps / 60f / arc.dt);
                        arc.hangFrom = hangFrom > 0 ? arc.flipSteps - Mathf.RoundToInt(hangFrom / 60f / arc.dt) : arc.flipSteps;
                        // dragSum totals how much of the launch speed each step carries. With the
                        // wall cap on it is 1 per step before the hang, then decays: 18 + 0.85(1 −
                        // 0.85^8)/0.15 ≈ 22.12. With the cap off the hang steps use dragSum·decay
                        // + 1 instead.
                        float dragSum = 0f, dragMul = 1f;
                        bool wallCap = BrainList.DashFlipWallCap == null || BrainList.DashFlipWallCap.Value;
                        for (int s = 0; s < arc.flipSteps; s++)
                        {
                            if (!wallCap)
                            {
                                dragSum = s >= arc.hangFrom ? dragSum * decay + 1f : dragSum + 1f;
                                continue;
                            }
                            if (s >= arc.hangFrom) dragMul *= decay;
                            dragSum += dragMul; // frame-by-frame sum of the decaying drag
                        }
                        Vector2 pos = k.Body != null ? k.Body.position : (Vector2)k.Self.transform.position;
                        // The rise is treated as linear in launch speed, sampled at 0 and 10, and
                        // solved for the speed reaching floorY + hgt. With a gap of 3 to the
                        // target, pa = -1 and pb = 2, vy = 4·10/3 ≈ 13.3.
                        float pa = SeqDashY(0f, ref arc), pb = SeqDashY(10f, ref arc);
                        float vy = ((floorY + hgt) - pos.y - pa) * 10f / (pb - pa);
                        // The flip carries her backwards, against her facing.
                        float into = -k.Facing;
                        float w0 = pos.x;
                        // After a same-way read the speed is the third argument (default 10);
                        // otherwise it is her present speed in the backward direction, never
                        // negative.
                        float spd = flipSame ? Num(p.Args, 2, 10f) : Mathf.Max(0f, into * (k.Body != null ? k.Body.linearVelocity.x : 0f));
                        float room = Mathf.Max(0f, into * (k.ClampX(w0 + into * 1000f, 0f) - w0));
                        // vx is capped so the total drift vx·dt·dragSum fits the room to the wall.
                        // With 5 room, dragSum 22.12 and dt 0.02 the cap is about 11.3, so a speed
                        // of 10 is kept.
                        float vx = dragSum > 0.5f ? Mathf.Min(spd, room / (dragSum * arc.dt)) : 0f;
                        flipHangDue = hangFrom > 0;
                        k.Mover.Snap(true);
                        if (k.Body != null) k.Body.gravityScale = Settings.Gravity.Value;
                        k.Mover.Push(into * vx, vy, 1f, 1f);
                        if (flipHangDue)
                        {
                            // The hang values are copied into locals so the delayed callback uses
                            // this flip's numbers.
                            float hangGravity = arc.hangGravity, hangBrakeX = decay, hangBrakeY = arc.hangBrakeY;
                            k.Mover.AfterSteps(arc.hangFrom, () =>
                            {
                                if (k.Body != null) k.Body.gravityScale = Settings.Gravity.Value * hangGravity;
                                k.Mover.Brake(hangBrakeX, hangBrakeY);
                            });
                        }
                        // DashFireY keeps the flip's target height for other code to read.
                        SequenceLab.DashFireY = floorY + hgt;
                        continue;
                    }
                    if (sig == "sflash")
                    {
                        // A third argument of 0.5 frames or more delays the flash by that many
                        // sixtieths of a second; the other arguments default to 0.32 and 0.15.
                        if (Num(p.Args, 2, 0f) >= 0.5f)
                            laterFlash.Add((Num(p.Args, 2, 0f) / 60f, Num(p.Args, 0, 0.32f), Num(p.Args, 1, 0.15f)));
                        else ChargeStroke.ScreenFlash(k, Num(p.Args, 0, 0.32f), Num(p.Args, 1, 0.15f));
                        continue;
                    }
                    if (sig == "sfx")
                    {
                        // When TakeVoiceNext accepts the name, it plays as voice instead of plain
                        // sound.
                        if (k.TakeVoiceNext(p.Args[0])) k.Voice(p.Args[0], Num(p.Args, 1, 1), Num(p.Args, 2, 1));
                        else k.Sfx(p.Args[0], Num(p.Args, 1, 1), Num(p.Args, 2, 1));
                        continue;
                    }
                    if (sig == "voice") { Voice.Say(k, p.Args[0], null, false); continue; }
                    if (sig == "fx")
                    {
                        // turn stores her current z angle as the effect's base turn; depth has it
                        // watched against her depth. fxLive maps each name to its newest player,
                        // so a later fx with the same name takes its place there.
                        Recipe.Player pl = Recipe.Play(p.Args[0], k.Self.transform, k.Facing > 0);
                        if (pl != null && p.Args.Length > 1 && p.Args[1] == "turn")
                            pl.BaseTurn = k.Self.transform.eulerAngles.z;
                        if (pl != null && p.Args.Length > 1 && p.Args[1] == "depth")
                            BehindByDepth.Watch(pl.gameObject, k.Self, new[] { "Recipe NA Charged Effect" });
                        if (pl != null) fxLive[p.Args[0]] = pl;
                        continue;
                    }
                    if (sig == "fxstop")
                    {
                        // fxstop also drops every pending delayed screen flash.
                        if (fxLive.TryGetValue(p.Args[0], out var pl) && pl != null) pl.Stop();
                        fxLive.Remove(p.Args[0]);
                        laterFlash.Clear();
                        continue;
                    }
                    if (sig == "carc")
                    {
                        // The count is the rounded first argument, and facing is passed as a
                        // delegate, so it is read whenever ChargeBlade asks.
                        ChargeBlade.Spawn(k, Mathf.RoundToInt(Num(p.Args, 0, 1)), () => k.Facing > 0, p.Args.Length > 1 ? p.Args[1] : null);
                        continue;
                    }
                    if (sig == "fall")
                    {
                        // splice the air continuation in after this beat
                        string bank = BankName(p.Args.Length > 0 ? p.Args[0] : "auto");
                        // A float second argument is written into the bank text after +free+ with
                        // at most three decimals: 0.9 gives +free+brake=0.9,1+. Parsing uses
                        // invariant culture, so a comma decimal is not read.
                        if (p.Args.Length > 1 && float.TryParse(p.Args[1], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float set))
                            bank = bank.Replace("+free+", "+free+brake="
                                + set.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + ",1+");
                        // The bank beats are inserted right after this beat and run next, and the
                        // rest of the script follows them.
                        beats.InsertRange(step + 1, Parse(bank));
                        continue;
                    }
                    if (sig == "som")
                    {
                        PlanSomersault(p.Args);
                        continue;
                    }
                    if (sig == "floorbrake")
                    {
                        k.Mover.FloorBrake = Num(p.Args, 0, 0.8f);
                        continue;
                    }
                    if (sig == "airhop")
                    {
                        AirHop(p.Args);
                        continue;
                    }
                    if (sig == "rig")
                    {
                        // rig acts only on slam.
                        if (p.Args.Length == 0 || p.Args[0] != "slam") continue;
                        RigUp(p.Args);
                        continue;
                    }
                    if (sig == "hopcatch")
                    {
                        HopCatch();
                        continue;
                    }
                    if (sig == "free") { k.Mover.Free(); continue; }
                    // rotby scales her signed angle: 350° reads as -10°, and 2 makes it -20°.
                    if (sig == "rotby") { float a = Mathf.DeltaAngle(0f, k.Self.transform.eulerAngles.z); k.Self.transform.rotation = Quaternion.Euler(0f, 0f, a * Num(p.Args, 0, 1)); continue; }
                    if (sig == "shake")
                    {
                        // Without an argument, shake uses SmallShake.
                        Shake.Do(p.Args.Length > 0 ? p.Args[0] : "SmallShake", k.Self);
                        continue;
                    }
                    if (sig == "sting") // a stinger shot from her grip
                    {
                        // The speed defaults to 34 and lead to 0. A locked sting aims at
                        // LockedPoint with no lead.
                        float spd = Num(p.Args, 0, 34f), lead = Num(p.Args, 1, 0f);
                        Vector3 aim = k.HeroPos + new Vector3(0f, 0.3f, 0f);
                        if (p.Args.Length > 2 && p.Args[2] == "lock")
                        { aim = LockedPoint(); lead = 0f; } // the locked point: no lead
                        Vector3 from = k.Self.transform.TransformPoint(new Vector3(1.5f, -0.48f, 0));
                        // When the lock was a fixed line, the aim is 40 along that line from her
                        // grip instead of the locked point.
                        bool onLine = p.Args.Length > 2 && p.Args[2] == "lock" && !float.IsNaN(lockLine);
                        if (onLine) aim = from + (Vector3)LineDir(lockLine) * 40f;
                        // Lead moves the aim along the hero's velocity. The flight time uses the
                        // distance from her position over the speed, floored at 1: 17 apart at
                        // speed 34 is 0.5 s, so a hero moving at 8 with lead 1 is led by 4.
                        if (lead > 0f && HeroController.instance != null)
                        {
                            var rb = HeroController.instance.GetComponent<Rigidbody2D>();
                            if (rb != null)
                            {
                                float t = Vector2.Distance(k.Self.transform.position, aim) / Mathf.Max(1f, spd);
                                aim += (Vector3)(rb.linearVelocity * t * lead);
                            }
                        }
                        var race = StingerShot.Sting(spd);
                        // The fourth argument is the shot's gravity, and tick turns off
                        // interpolation.
                        race.Gravity = Num(p.Args, 3, 0);
                        if (p.Args.Length > 4 && p.Args[4] == "tick") race.Interpolate = false;
                        float stopAt = Num(p.Args, 5, 0);
                        // With a stop time in the sixth argument and gravity set, the gravity
                        // becomes a pull of Physics2D.gravity.y times the fourth argument that
                        // starts from that time instead.
                        if (stopAt > 0f && Num(p.Args, 3, 0) > 0f) { race.Gravity = 0f; race.Pull = new Vector2(0, Physics2D.gravity.y * Num(p.Args, 3, 0)); race.PullFrom = stopAt; }
                        Vector2 d = StingerShot.StingDir(k, aim);
                        // A degenerate direction falls back to straight ahead along her facing.
                        if (d.sqrMagnitude < 1e-6f) d = new Vector2(k.Facing, 0);
                        Vector3 orig = StingerShot.StingFrom(k, d);
                        Shot.Aim(race, orig, orig + (Vector3)d, k.Self, 0f);
                        continue;
                    }
                    if (sig == "needle") // throw her needle
                    {
                        Vector3 aim = k.HeroPos + new Vector3(0f, 0.3f, 0f);
                        // The release point is a local offset, the first two arguments (default
                        // 0.9 and 1.2), turned into world space.
                        Vector3 air = k.Self.transform.TransformPoint(new Vector3(Num(p.Args, 0, 0.9f), Num(p.Args, 1, 1.2f), 0f));
                        float atx = Num(p.Args, 3, 0f);
                        if (atx > 0f) // aim at the floor, atx past the hero
                        {
                            // With a fourth argument atx above 0, the target is a floor point atx
                            // beyond the hero on the far side from her, kept 0.8 inside the walls.
                            float s2 = k.HeroPos.x >= k.Self.transform.position.x ? 1f : -1f;
                            aim = new Vector3(k.ClampX(k.HeroPos.x + s2 * atx, 0.8f), k.Floor, k.HeroPos.z);
                        }
                        Vector2 d = ((Vector2)(aim - air)).normalized;
                        // level throws straight along her facing and also resets aimElev to 0.
                        if (p.Args.Length > 3 && p.Args[3] == "level") { d = new Vector2(k.Facing, 0f); aimElev = 0f; }
                        else if (p.Args.Length > 3 && p.Args[3] == "aimed") // the aim, capped in pitch
                        {
                            // aimed clamps the pitch to ±cap, 15° by default, along her facing. A
                            // direction 30° below level becomes -15°, about (facing·0.966,
                            // -0.259).
                            float cap = Num(p.Args, 4, 15f) * Mathf.Deg2Rad;
                            float up = Mathf.Clamp(Mathf.Atan2(d.y, Mathf.Abs(d.x)), -cap, cap);
                            d = new Vector2(k.Facing * Mathf.Cos(up), Mathf.Sin(up));
                        }
                        else if (p.Args.Length > 3 && p.Args[3] == "aim") // the elevation she was posed at, and her grip with it
                        {
                            // aim throws at the posed elevation aimElev, and moves the release
                            // offset round with it unless upright.
                            float th = aimElev * Mathf.Deg2Rad;
                            float yw = p.Args.Contains("upright") ? 0f : k.Facing * aimElev * Mathf.Deg2Rad;
                            d = new Vector2(k.Facing * Mathf.Cos(th), Mathf.Sin(th));
                            Vector2 s = new Vector2(k.Facing * Num(p.Args, 0, 0.9f), Num(p.Args, 1, 1.2f));
                            // Standard 2D rotation of the facing-signed offset s by yw.
                            air = k.Self.transform.position + new Vector3(s.x * Mathf.Cos(yw) - s.y * Mathf.Sin(yw), s.x * Mathf.Sin(yw) + s.y * Mathf.Cos(yw), 0f);
                        }
                        // Only one needle is live at a time: a previous unfinished one is
                        // destroyed.
                        if (thrownNeedle != null && !thrownNeedle.Over) UnityEngine.Object.Destroy(thrownNeedle.gameObject);
                        // The spec speed is the third argument (default 46).
                        var stick = Needle.Spec(Num(p.Args, 2, 46f), 0.35f);
                        stick.StickRecipe = "vespa.sting.thunk";
                        stick.WallRecipe = "vespa.sting.thunk";
                        stick.Needle = Shot.OnNeedle.Pass;
                        stick.Clashes = false;
                        stick.DressTurned = true;
                        stick.SortingLayer = "Default";
                        stick.Order = 0;
                        stick.Z = 5e-3f;
                        // The needle spawns 1.375 along d past the release point.
                        thrownNeedle = Shot.Fire(stick, air + (Vector3)d * 1.375f, d, k.Self, 0f);
                        if (p.Args.Length > 3 && p.Args[3] == "aim" && k.LastMove == "DP") BrainList.DPTopThrew(k);
                        if (thrownNeedle != null && stick.Box is Vector2 sb) NeedleThrow.AddTink(thrownNeedle, sb);
                        var trail = Recipe.Play("vespa.needle.trail", thrownNeedle.transform, d.x >= 0);
                        if (trail != null) trail.BaseTurn = Mathf.DeltaAngle(0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg - (d.x >= 0 ? 0f : 180f));
                        // needleHit is reset and OnHit subscribed for this needle; thrownDir is
                        // what needle seats and auto back turns read later.
                        needleHit = false;
                        thrownNeedle.HitHero += OnHit;
                        thrownDir = d;
                        // phantom sets the needle's velocity to NeedleSpeed, replacing the spec
                        // speed, and times its run.
                        needleBrakeOn = p.Args.Length > 4 && p.Args[4] == "phantom";
                        if (needleBrakeOn)
                        {
                            // the run time until the shot meets the floor or a wall
                            float spd = NeedleThrow.NeedleSpeed;
                            thrownNeedle.Velocity = d * spd;
                            Vector2 NO = (Vector2)air + (Vector2)d * 1.375f;
                            Vector2 sp = d * 1.375f;
                            // Distances along d to the floor and to the wall ahead are measured
                            // from 1.375 past the spawn point. Starting 3 above the floor with d
                            // (0.8, -0.6) and 20 from the wall: floor 5, wall 25, so at speed 50
                            // the run lasts 0.1 s.
                            float sBot = float.PositiveInfinity, sX = float.PositiveInfinity;
                            if (d.y < -0.001f) sBot = ((NO.y + sp.y) - k.Floor) / (-d.y);
                            if (d.x > 0.001f) sX = (k.Right - (NO.x + sp.x)) / d.x;
                            if (d.x < -0.001f) sX = ((NO.x + sp.x) - k.Left) / (-d.x);
                            float sNear = Mathf.Min(sBot, sX);
                            // The catch point and air time are cleared for the new run.
                            catchPoint = null;
                            airAt = float.PositiveInfinity;
                            needleRunFor = sNear / spd;
                            needleAt = Time.time;
                            float q2 = 0.85f;
                            if (p.Args.Contains("through") && Mathf.Abs(d.x) > 0.001f) // brake the shot to rest short of the wall
                            {
                                float dirX = d.x >= 0f ? 1f : -1f;
                                // ds2 is travel per step, and con is the coast the brake factor
                                // leaves, ds2·q/(1−q). m full-speed steps bring the rest point
                                // near 5 short of the wall. At speed 50 with dt 0.02 and 20 to
                                // that point, ds2 = 1, con ≈ 5.67, m = 13, the brake starts at
                                // 0.27 s, and the rest point is about 19.67 ahead.
                                float ds2 = spd * Time.fixedDeltaTime;
                                float con = ds2 * q2 / (1f - q2);
                                float wall2 = (dirX > 0f ? k.Right : k.Left) - dirX * 5f;
                                int m = Mathf.Max(0, Mathf.RoundToInt(((wall2 - NO.x) * dirX - con) / ds2) - 1);
                                float et = (m + 0.5f) * Time.fixedDeltaTime;
                                var b2 = thrownNeedle.gameObject.AddComponent<NeedleBrakeAt>();
                                b2.Shot = thrownNeedle;
                                b2.After = et;
                                b2.Dir = dirX;
                                b2.Factor = q2;
                                needleRestX = NO.x + dirX * ((m + 1) * ds2 + con);
                            }
                        }
                        NeedleThrow.PlayRelease(k);
                        continue;
                    }
                    if (sig == "land")
                    {
                        waitLand = true;
                        continue;
                    }
                    if (sig == "idlenow")
                    {
                        idleNow = true;
                        continue;
                    }
                    if (sig == "pull") // pull the needle back
                    {
                        pullOn = true;
                        // stuckAt is set the first time pull finds the needle stuck while it is
                        // below zero. The air target defaults to the stuck one.
                        if (stuckAt < 0f && thrownNeedle != null && thrownNeedle.Stuck) stuckAt = Time.time;
                        pullStuck = p.Args.Length > 0 ? p.Args[0] : "";
                        pullAir = p.Args.Length > 1 ? p.Args[1] : pullStuck;
                        continue;
                    }
                    if (sig == "aimread")
                    {
                        string which = p.Args.Length > 0 ? p.Args[0] : "";
                        // airThrowDeg is cleared on every aimread, so a later kickaim uses its
                        // base angle unless an air feet aim sets it again.
                        airThrowDeg = float.NaN;
                        if (which != "air" || !p.Args.Contains("feet")) continue;
                        // aim at the hero's feet from where her carry will take her
                        Vector2 s = k.Self.transform.position;
                        float vx = 0f;
                        if (k.Body != null)
                        {
                            float yv = k.Body.linearVelocity.y, gg = Mathf.Abs(Physics2D.gravity.y) * k.Body.gravityScale;
                            // `apex`: where she will be at the top of her rise
                            float at = p.Args.Length > 1 && p.Args[1] == "apex"
                                ? Mathf.Max(0f, yv) / Mathf.Max(0.01f, gg) : 0f;
                            // Without apex the time is 0 and the rise 0. With apex the time is
                            // vy/g: vy 6 and g 30 give 0.2 s and a rise of 0.6, which equals
                            // vy²/2g at the top.
                            float rise = yv > 0f ? Mathf.Min(yv * at - 0.5f * gg * at * at, yv * yv / Mathf.Max(0.01f, 2f * gg)) : 0f;
                            vx = k.Body.linearVelocity.x;
                            s += new Vector2(vx * at, Mathf.Max(0f, rise));
                        }
                        // the braked remainder of her horizontal carry
                        float brake = NeedleThrow.WindBackBrakeValue;
                        // The remainder is the geometric coast vx·dt·b/(1−b): vx 5, dt 0.02 and b
                        // 0.8 add 0.4.
                        s.x += vx * Time.fixedDeltaTime * brake / (1f - brake);
                        Vector2 to = new Vector2(k.HeroPos.x, k.Floor + 0.3f);
                        // Nearly above the hero, the side falls back to her facing.
                        float side = Mathf.Abs(to.x - s.x) > 0.05f ? Mathf.Sign(to.x - s.x) : k.Facing;
                        float deg = NeedleThrow.AirAim(s, to, side, out _);
                        // aimElev takes the opposite sign of the air angle, and airThrowDeg keeps
                        // it for kickaim.
                        aimElev = -deg;
                        airThrowDeg = deg;
                        continue;
                    }
                    if (sig == "sfxheld")
                    {
                        PlaySfxHeld(p.Args[0], Num(p.Args, 1, 1), Num(p.Args, 2, 1), false);
                        continue;
                    }
                    if (sig == "sfxcut")
                    {
                        CutSfx(Num(p.Args, 0, 0.06f), false);
                        laterSfx.Clear();
                        continue;
                    }
                    if (sig == "sfxat") // a sound delayed by a number of frames at 60fps
                    {
                        // The delay is the fourth argument rounded to whole frames at 60 per
                        // second. Zero plays at once; 12 queues the sound for t + 0.2.
                        float ms = Mathf.Max(0f, Mathf.Round(Num(p.Args, 3, 0f)));
                        if (ms < 0.5f) PlaySfxHeld(p.Args[0], Num(p.Args, 1, 1), Num(p.Args, 2, 1), true);
                        else laterSfx.Add((t + ms / 60f, p.Args[0], Num(p.Args, 1, 1), Num(p.Args, 2, 1)));
                        continue;
                    }
                    if (sig == "ifwall") // only while the needle is stuck high on the wall
                    {
                        // Only a stuck needle more than 2.2 above the floor sends the script to
                        // the label.
                        if (thrownNeedle != null && thrownNeedle.Stuck && ((Component)thrownNeedle).transform.position.y > k.Floor + 2.2f)
                        { jumpTo = p.Args[0]; continue; }
                        continue;
                    }
                    if (sig == "here") { anchor = k.Self.transform.position; continue; }
                    if (sig == "near") { waitNear = Num(p.Args, 0, 0.5f); continue; } // hold until Hornet is in reach
                    if (sig == "flash")
                    {
                        // Each flash cuts banked motion first. one sets oneWhoosh.
                        CutBanked();
                        oneWhoosh = p.Args.Contains("one");
                        if (p.Args.Length > 0 && p.Args[0] == "needlewall")
                        {
                            // beside the needle, on the side away from the nearer wall
                            if (thrownNeedle == null) continue;
                            Vector3 nw = thrownNeedle.transform.position;
                            // wd points toward the middle of the room, so she lands on the
                            // needle's side away from the nearer wall. wallInto keeps that
                            // direction.
                            float wd = nw.x > (k.Left + k.Right) * 0.5f ? -1f : 1f;
                            wallInto = wd;
                            float wy = nw.y - 0.19f;
                            // When the hero stands near that spot and barely off the ground, she
                            // is lifted to at least 3 above him.
                            if (Mathf.Abs(k.HeroPos.x - (nw.x + wd * 1.75f)) < 2.2f && Mathf.Abs(k.HeroPos.y - wy) < 3f
                                && HeroLift() <= 0.15f) wy = Mathf.Max(wy, k.HeroPos.y + 3f);
                            // flashTo is kept 1.2 inside the walls and between floorY and
                            // floorY+10.5.
                            flashTo = new Vector2(k.ClampX(nw.x + wd * 1.75f, 1.2f), Mathf.Clamp(wy, floorY, floorY + 10.5f));
                            Whoosh(k.Self.transform.position, flashTo, 0, null, 0, false);
                            continue;
                        }
                        if (p.Args.Length > 0 && p.Args[0] == "far")
                        {
                            // far from the hero on her side, never below her floor line or the hero
                            Vector3 hp = k.HeroPos;
                            float side = k.Self.transform.position.x <= hp.x ? 1f : -1f;
                            float rise = Num(p.Args, 2, 0f);
                            // far lands across the hero from her, the second argument (default
                            // 4.5) off, and no lower than floorY or 0.61 above the hero, each
                            // raised by the third argument.
                            flashTo = new Vector2(k.ClampX(hp.x + side * Num(p.Args, 1, 4.5f), 1.2f), Mathf.Max(floorY + rise, hp.y + 0.61f + rise));
                            Whoosh(k.Self.transform.position, flashTo, 0, null, 0, false);
                            continue;
                        }
                        if (p.Args.Length > 0 && p.Args[0] == "needleair")
                        {
                            // straight to the needle, or to its catch point while it still flies
                            if (thrownNeedle == null || thrownNeedle.Over) { flashTo = k.Self.transform.position; continue; }
                            // Without a needle, flashTo is her own spot, so a later flash seat
                            // keeps her there. A needle still flying aims at its catch point.
                            Vector3 cp = catchPoint is Vector2 c && !thrownNeedle.Stuck
                                ? new Vector3(c.x, c.y, thrownNeedle.transform.position.z) : thrownNeedle.transform.position;
                            flashTo = NeedleSeat(cp);
                            Whoosh(k.Self.transform.position, flashTo, 0, null, 0, false);
                            continue;
                        }
                        // The default flash seats at the grab post. seatBack, chosen here, is what
                        // an auto needle seat reads later. It does not set flashTo.
                        if (thrownNeedle == null || thrownNeedle.Over) continue;
                        seatBack = SeatBehind(Num(p.Args, 1, 1.65f), p.Args.Length > 2 ? p.Args[2] : "fwd");
                        if (p.Args.Contains("seth"))
                            WhooshFrom(GrabPost(Num(p.Args, 1, 1.65f), seatBack), seatBack);
                        else Whoosh(k.Self.transform.position, GrabPost(Num(p.Args, 1, 1.65f), seatBack), 0, null, 0, false);
                        continue;
                    }
                    if (sig == "run")
                    {
                        // run invokes the part's own delegate when there is one.
                        p.Run?.Invoke();
                        continue;
                    }
                    if (sig == "wound")
                    {
                        if (p.Args.Length == 0) continue;
                        // wound, onhit and catch ignore a part without arguments; onhurt without
                        // one clears the target to null.
                        woundBox = p.Args[0];
                        continue;
                    }
                    if (sig == "onhit")
                    {
                        if (p.Args.Length == 0) continue;
                        onHit = p.Args[0];
                        continue;
                    }
                    if (sig == "onhurt")
                    {
                        onHurt = p.Args.Length > 0 ? p.Args[0] : null;
                        continue;
                    }
                    if (sig == "snap") { k.Mover.Snap(true); continue; }
                    if (sig == "smooth") { k.Mover.SmoothSoon(); continue; }
                    // a lunge along her facing, held for `steps` steps at the given decay
                    if (sig == "lunge")
                    {
                        // The lunge strength is the first argument (default 65) along her facing,
                        // for the second argument (default 7) steps, with decay clamped to
                        // 0.01..1. It resets the wall-cut state.
                        float d = k.Facing * Num(p.Args, 0, 65);
                        float q = Mathf.Clamp(Num(p.Args, 2, 0.9f), 0.01f, 1f);
                        int stepsN = Mathf.RoundToInt(Num(p.Args, 1, 7));
                        lungeCut = false;
                        lungeCutTo = null;
                        lungeOn = true;
                        k.Mover.Snap(false);
                        k.Mover.Push(d, 0f, 1f, 1f);
                        k.Mover.HoldFor(stepsN, q);
                        continue;
                    }
                    if (sig == "wallcut") // where to go when the lunge is cut at a wall
                    {
                        // wallcut needs an argument.
                        lungeCutTo = p.Args[0];
                        continue;
                    }
                    if (sig == "reb")
                    {
                        // her speed as she stops
                        lungeSpeed = k.Body != null ? Mathf.Abs(k.Body.linearVelocity.x) : 0f;
                        // When her sideways speed is below 1, the full speed is taken instead.
                        if (lungeSpeed < 1f && k.Body != null) lungeSpeed = k.Body.linearVelocity.magnitude;
                        k.Mover.Stop();
                        k.Mover.Snap(true);
                        continue;
                    }
                    if (sig == "end")
                    {
                        // Without an argument, end jumps to a fixed internal name.
                        jumpTo = p.Args.Length > 0 ? p.Args[0] : "\0end";
                        continue;
                    }
                    if (sig == "dust") { k.Dust(Num(p.Args, 0, 0), p.Args.Contains("big")); continue; }
                    // The trail length is the first argument in frames at 60 per second.
                    if (sig == "trail") { k.Trail(Num(p.Args, 0, 0) / 60f); continue; }
                    if (sig == "catch")
                    {
                        if (p.Args.Length == 0) continue;
                        catchName = p.Args[0];
                        // catchTime defaults to 0.1.
                        catchTime = Num(p.Args, 1, 0.1f);
                        continue;
                    }
                    if (sig == "lock") // the aim point, taken once
                    {
                        if (p.Args.Length > 0 && p.Args[0] == "line") // a fixed line from her grip
                        {
                            // A line lock stores its angle and a point 40 along it from her grip.
                            lockLine = Num(p.Args, 1, 0f);
                            lockedAim = k.Self.transform.TransformPoint(new Vector3(1.5f, -0.48f, 0))
                                + (Vector3)LineDir(lockLine) * 40f;
                            continue;
                        }
                        lockLine = float.NaN;
                        // body aims 0.07 below the hero's point rather than 0.3 above it.
                        lockedAim = p.Args.Length > 0 && p.Args[0] == "body" ? (Vector3)k.HeroPos + new Vector3(0, -0.07f, 0)
                            : (Vector3)k.HeroPos + new Vector3(0f, 0.3f, 0f);
                        // An airborne hero with body uses StingAirOffset, and the second argument
                        // offset is not added then.
                        if (p.Args.Length > 0 && p.Args[0] == "body" && SequenceLab.HeroAirborne(k))
                            lockedAim = k.HeroPos + new Vector3(0f, Volley.StingAirOffset, 0f);
                        else lockedAim += new Vector3(0f, Num(p.Args, 1, 0f), 0f);
                        // The locked point is passed through StingLine from her position, limited
                        // by shotSteepest.
                        lockedAim = SequenceLab.StingLine(k.Self.transform.position, k.Self.transform.lossyScale, lockedAim,
                            k.Facing, out _, out _, out _, shotSteepest);
                        continue;
                    }
                    // steep raises shotSteepest to 89, and nothing in this method resets it.
                    if (sig == "steep") { shotSteepest = 89f; continue; }
                    if (sig == "mask2") { WatchMask2(); continue; }
                    if (sig == "grab")
                    {
                        // grab destroys any needle, finished or not, before the catch animation.
                        if (thrownNeedle != null) { UnityEngine.Object.Destroy(((Component)thrownNeedle).gameObject); thrownNeedle = null; }
                        NeedleThrow.PlayCatch(k);
                        continue;
                    }
                    if (sig == "then") // splice a new chain right after this beat
                    {
                        // Without an argument, take is empty and no script matches, so the part
                        // does nothing.
                        string take = p.Args.Length > 0 ? p.Args[0] : "";
                        string forkFlags = null;
                        if (take == "follow")
                        {
                            // the follow-up is picked from where Hornet is now
                            float dist = Mathf.Abs(k.DX);
                            // FollowUp picks from the hero's horizontal distance and whether he is
                            // airborne, and returns flags for FollowedUp.
                            bool airN = HeroAirborne(k);
                            string reading = BrainList.FollowUp(k, dist, airN, out string flags);
                            if (reading == null)
                            {
                                // In the air without a follow-up, everything after this beat is
                                // replaced by NoFollowFall.
                                if (!k.Grounded) // no follow-up in the air: fall instead
                                { beats.RemoveRange(step + 1, beats.Count - (step + 1)); beats.AddRange(Parse(NoFollowFall)); }
                                continue; // grounded: keep her own chain untouched
                            }
                            take = reading;
                            forkFlags = flags;
                        }
                        // Only dp and dash have scripts; any other take ends the part.
                        string script = take == "dp" ? DPMove.Script
                            : take == "dash" ? "attack_dash0000+grav=0+sfx=lace_back_or_forward_step_1,0.95,0.6+voice=dash.windup:5 attack_dash0001!keep+push=-19,0,0.9:5 attack_dash0002!keep:5 attack_dash0003!keep:9 attack_dash0003!keep+push=0,0,0:7 attack_dash0004!keep:4 attack_dash0004!keep+lunge=65,7,0.9,steps:1 attack_dash0005!keep+hit=Lance+onhurt=ddhit+fx=vespa.lance.burst+shake=SmallShake+trail=16+sfx=lace_horizontal_dash,0.95:5 attack_dash0006!keep+hit=Lance+wallcut=ddcrouch:4 attack_dash0007!keep+hit=Lance:4 attack_dash0008!keep+hit=Lance:4 #ddcrouch attack_dash0009!keep+carry=0.93+grav=1:3 attack_dash0011!keep+flipread=1.5,ddstop,0.93:3 attack_dash0011!keep+flip=set,14,14,hang+snap+windup:1 ddspin1!keep+sync+sfx=Vespa_land,1.1,0.5+sfx=lace_back_or_forward_step_1,1.1,0.7:5 ddspin3!keep:6 ddspin5!keep:5 ddspin6!keep+seam=dd.gather:4 ddspin6!keep+grav=1,0.4+brake=0.85,0.8:2 ddcoil!keep:3 ddcock!keep:6 attack_dash0005!keep+lunge=65,7,0.9+grav=0+hit=Lance+onhurt=ddairhit+fx=vespa.lance.burst+shake=SmallShake+sfx=lace_horizontal_dash,1.05+voice=dash.airlaunch:4 attack_dash0006!keep+hit=Lance+wallcut=ddairway:4 attack_dash0007!keep+hit=Lance:4 attack_dash0008!keep+hit=Lance:4 #ddairway ddflat!keep+brake=0.85,1+grav=1,0.5+smooth+seam=dd.air:2 ddflat!keep:2 ddstance!keep+grav=1:2 ddstance!keep:3 [ ddfall0!keep+near=0.3:3 ddfall1!keep+near=0.3:3 ddfall2!keep+near=0.3:3 ]x12 antic0002!keep+brake=0.7,1+sfx=Vespa_land,1.2,0.3:3 antic0001+push=0,0,0:3 antic0000:3 end=dddone #ddhit seam=dd.hit+end=ddstop:1 #ddairhit seam=dd.air+end=ddairway:1 #ddstop attack_dash0011+brake=0.7,1+seam=dd.hit:3 antic0001+push=0,0,0:2 antic0000:3 #dddone"
                            : null;
                        if (script == null) continue;
                        // The script goes through Tells before parsing.
                        List<Beat> addition = Parse(Tells(script));
                        string takeStart = take == "dp" ? "attack_uppercut0000" : "attack_dash0000";
                        string takeFirst = take == "dp" ? "attack_uppercut0001" : "attack_dash0001";
                        // first is the first beat drawing the start frame, or -1 when none does.
                        int first = addition.FindIndex(x => x.Parts.Any(q => q.Drawing == takeStart));
                        bool whole = p.Args.Length > 1 && p.Args[1] == "whole";
                        // Only for dp, without whole and with a start found, are lead-in beats
                        // taken: those before the start drawing active or recover frames with
                        // keep, left or depth, or playing the blur effect.
                        List<Beat> front = whole || first < 0 || take != "dp" ? new List<Beat>()
                            : addition.Take(first).Where(x => x.Parts.Any(q => q.Key == "draw" && (q.Drawing.Contains("attack_active") || q.Drawing.Contains("recover")) && (q.Flags.Contains("keep") || q.Flags.Contains("left") || q.Flags.Contains("depth"))) || x.Parts.Any(q => q.Key == "fx" && q.Args[0] == "vespa.blur.af")).ToList();
                        if (!whole)
                        {
                            // the lead-in beats are dropped; their movement parts move onto the first beat
                            if (front.Count != 0 || take != "dp")
                            {
                                // lunge, brake, sfx and grav parts move off the dropped beats.
                                var lead = front.SelectMany(x => x.Parts).Where(x => x.Key == "lunge" || x.Key == "brake" || x.Key == "sfx" || x.Key == "grav").ToList();
                                foreach (var x in front) addition.Remove(x);
                                // Any moved brake is followed by a 0.85 brake, which, applied
                                // last, wins.
                                if (lead.Any(x => x.Key == "brake")) lead.Add(new Part { Key = "brake", Args = new[] { (.85f).ToString(System.Globalization.CultureInfo.InvariantCulture) } });
                                // The script must contain a beat drawing takeFirst for this index
                                // to be found.
                                addition[addition.FindIndex(x => x.Parts.Any(pp => pp.Drawing == takeFirst))].Parts.AddRange(lead);
                            }
                        }
                        // Everything after this beat is replaced by the chosen chain.
                        beats.RemoveRange(step + 1, beats.Count - (step + 1));
                        beats.AddRange(addition);
                        // FollowedUp is told only for a follow pick.
                        if (forkFlags != null) BrainList.FollowedUp(k, take, forkFlags);
                        continue;
                    }
                }
                // rot applies only when no turn or aim part set the angle, signed by facing.
                if (!turned && !float.IsNaN(asked)) k.Self.transform.rotation = Quaternion.Euler(0, 0, k.Facing * asked);
                // The last draw part's flipy sets the sign of her y scale. Beats without a draw
                // part keep it.
                var last = b.Parts.LastOrDefault(x => x.Key == "draw");
                if (last != null)
                {
                    Vector3 lsc = k.Self.transform.localScale;
                    k.Self.transform.localScale = new Vector3(lsc.x, (last.Flags.Contains("flipy") ? -1f : 1f) * Mathf.Abs(lsc.y), lsc.z);
                }
            }
        }
    }
}
