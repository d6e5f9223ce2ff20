/*
 * Builds the scripted beat sequences for this move: a warp to where the thrown needle comes to
 * rest, a frame-by-frame slam, and a leap after the needle to a seat. It also switches knockback
 * on or off depending on what a beat contains. Each sequence method collects its beats in a local
 * list, runs the first beat's first part at once, and inserts the remaining beats into `beats`
 * just after `step` so the sequencer plays them next. FrameOffset, SeatOffset and HalfExtentAlong
 * turn the frame boxes from TeleportLab.Box into world offsets used to place each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BossKit;
using BossKit.Fight;
using HarmonyLib;
using UnityEngine;

namespace Vespa.Boss.Moves;

internal partial class SequenceLab : Move
{
	private sealed partial class Runner
	{
		/// <summary>Jump away and drop back in where the thrown needle comes to rest, or by the wall it flew toward.</summary>
		internal void WarpToLanding()
		{
			Blink warp = new Blink();
			warp.run = this;
			warp.tr = k.Self.transform;
			warp.z = warp.tr.position.z;
			List<Beat> seq = new List<Beat>();
			float facing = warp.tr.localScale.x >= 0f ? 1f : -1f;
			float dir = thrownDir.x >= 0f ? 1f : -1f;
			warp.faceIn = -dir;
			float wall = dir > 0f ? k.Right : k.Left;
			float needleX = thrownNeedle != null ? thrownNeedle.transform.position.x : warp.tr.position.x;
			const float brake = 0.85f;
			float dt = Time.fixedDeltaTime;
			float stepDist = NeedleThrow.NeedleSpeed * dt;
			bool hasNeedle = thrownNeedle != null;
			// Sum of the geometric series stepDist·0.85 + stepDist·0.85² + …, which is about 5.67
			// × stepDist of sliding after braking starts.
			float brakeDist = hasNeedle ? stepDist * brake / (1f - brake) : 0f;
			// With a needle the rest point is 5 units in from the wall it flew toward; without one
			// it is 1.425 units in.
			float restX = hasNeedle ? wall - dir * 5f : wall - dir * 1.425f;
			// A rest point already recorded for an existing brake overrides the estimate, unless
			// it is NaN.
			if (hasNeedle && thrownNeedle.GetComponent<NeedleBrakeAt>() != null && !float.IsNaN(needleRestX))
				restX = needleRestX;
			// Seconds of full-speed travel before braking: the remaining distance minus the
			// braking slide and one step, divided by speed and floored at 0.
			float coast = hasNeedle ? Mathf.Max(0f, ((restX - needleX) * dir - brakeDist - stepDist) / NeedleThrow.NeedleSpeed) : 0f;

			int landFrames;
			if (hasNeedle)
			{
				NeedleBrakeAt brakeAt = thrownNeedle.GetComponent<NeedleBrakeAt>();
				float slide = brakeDist;
				if (brakeAt != null)
				{
					coast = Mathf.Max(0f, brakeAt.After);
					// A brake with no coast time left slides from the needle's current speed
					// instead of the full throw speed.
					if (brakeAt.After <= 0f)
						slide = thrownNeedle.Velocity.magnitude * dt * brake / (1f - brake);
				}
				// Steps until the slide shrinks below 0.3 at ×0.85 per step; for example, slide 3
				// gives ceil(log 0.1 / log 0.85) = ceil(14.17) = 15.
				int brakeSteps = slide > 0.3f ? Mathf.CeilToInt(Mathf.Log(0.3f / slide) / Mathf.Log(brake)) : 1;
				// Converts to 60-per-second frames and adds 6; for example, a 0.5 s coast and 15
				// steps with dt = 0.02 give 30 + 18 + 6 = 54.
				landFrames = Mathf.RoundToInt(coast * 60f + brakeSteps * dt * 60f) + 6;
				// A brake is only added when none exists, so it starts after the computed coast
				// time.
				if (brakeAt == null)
				{
					NeedleBrakeAt added = thrownNeedle.gameObject.AddComponent<NeedleBrakeAt>();
					added.Shot = thrownNeedle;
					added.After = coast;
					added.Dir = dir;
					added.Factor = brake;
				}
			}
			else
			{
				landFrames = 0;
			}

			// With a needle she lands 0.855 back from its rest point toward the throw, using a 1.2
			// margin; without one she lands 1.2 inside the wall.
			float x = hasNeedle ? k.ClampX(restX - dir * 0.855f, 1.2f) : (dir > 0f ? k.Right - 1.2f : k.Left + 1.2f);
			warp.spot = new Vector2(x, floorY);

			int fall = 8;
			// Without a needle landFrames is 0, so hidden becomes -15 and the branch below sets
			// fall to 3 and hidden to 1.
			int hidden = hasNeedle ? 3 : landFrames - 7 - fall;
			// The 18 frames of rise and fall are taken out of the landing time; for example,
			// landFrames 54 gives 36 hold frames.
			int hold = hasNeedle ? Mathf.Max(0, landFrames - (10 + fall)) : 0;
			if (hidden < 1)
			{
				fall = Mathf.Max(3, landFrames - 7 - 1);
				hidden = 1;
			}

			Vector2 from = warp.tr.position;
			for (int i = 0; i < hold; i++)
				seq.Add(warp.PoseAt(i / 4 % 2 == 0 ? "throw_old0004" : "throw_old0003", from, facing, 0f, false, null));

			Vector2 launch = hasNeedle ? (Vector2)warp.tr.position : new Vector2(warp.tr.position.x, floorY);
			Vector2 up = Vector2.up;
			Vector2 rise = launch + FrameOffset("jump0001", facing, 0f);
			seq.Add(warp.PoseBy("jump0001", rise, facing, 20f * facing, false, () => k.Sfx("grasshopper_slasher_dash_1", 1.3f, 0.8f)));
			seq.Add(warp.PoseBy("jump0001", rise + up * ArcLaunch, facing, 20f * facing, false, null));
			string[] outFrames = { "tele_in0002", "tele_in0002", "tele_in0001", "tele_in0001", "tele_in0000" };
			Vector2 top = rise + up * ArcLaunch;
			for (int i = 1; i <= 5; i++)
				seq.Add(warp.PoseBy(outFrames[i - 1], top + up * (14.400001f * i / 5f), facing, ArcAimOffAir(outFrames[i - 1], up, facing), true, null));

			seq.Add(new Beat { Frames = hidden, Parts = { new Part { Key = "hide" } } });

			string landFrame = hasNeedle ? "tele_in0004" : "flourish_idle0000";
			Vector2 land = warp.spot + FrameOffset(landFrame, warp.faceIn, 0f);
			Vector2 down = Vector2.down;
			// Chosen so the height 8.5·easeⁱ drops to 8.5 × 0.0706 ≈ 0.6 on the last fall frame;
			// with fall 8, ease ≈ 0.685.
			float ease = Mathf.Pow(0.07058824f, 1f / Mathf.Max(1, fall - 1));
			for (int i = 0; i < fall; i++)
			{
				// The first half of the frames use tele_in0000; with fall 8 that is i < 4.
				string frame = i < (fall + 1) / 2 ? "tele_in0000" : "tele_in0001";
				float deg = ArcAimOffAir(frame, down, warp.faceIn);
				Vector2 at = land - down * (8.5f * Mathf.Pow(ease, i));
				// Shifted by the rotated box's half extent so the box edge, not its pivot, follows
				// the eased height.
				seq.Add(warp.PoseBy(frame, at - down * HalfExtentAlong(frame, deg, down), warp.faceIn, deg, true, i == 0 ? new Action(warp.DashSound) : null));
			}

			bool heroClose = Mathf.Abs(k.HeroPos.x - warp.spot.x) < 1.6f;
			if (hasNeedle)
				seq.Add(warp.PoseAt("tele_in0004", warp.spot, warp.faceIn, 0f, heroClose, warp.LandIn));
			else
				seq.Add(warp.PoseAt("flourish_idle0000", warp.spot, warp.faceIn, 0f, heroClose, warp.FaceOut));

			// The first beat plays now and the rest queue after the current step. When hold is 0
			// the first beat is the jump.
			seq[0].Parts[0].Run();
			beats.InsertRange(step + 1, seq.Skip(1));
		}

		/// <summary>A frame's pivot offset, mirrored to the side, scaled and turned by the angle.</summary>
		internal Vector2 FrameOffset(string frame, float side, float deg)
		{
			Vector2 pivot = TeleportLab.Box(k, frame).Item1;
			// The pivot's x is mirrored by side, both axes are scaled by baseScale, and the result
			// is rotated deg degrees about z.
			return Quaternion.Euler(0f, 0f, deg) * new Vector3(pivot.x * side * baseScale, pivot.y * baseScale, 0f);
		}

		/// <summary>Half the extent of a frame's box, turned by the angle, measured along a direction.</summary>
		internal float HalfExtentAlong(string frame, float deg, Vector2 along)
		{
			Vector2 size = TeleportLab.Box(k, frame).Item2 * baseScale;
			Vector2 right = Quaternion.Euler(0f, 0f, deg) * Vector3.right;
			Vector2 upward = Quaternion.Euler(0f, 0f, deg) * Vector3.up;
			// Projection of the rotated box onto the direction; at deg 0 along down this is size.y
			// / 2.
			return 0.5f * (size.x * Mathf.Abs(Vector2.Dot(right, along)) + size.y * Mathf.Abs(Vector2.Dot(upward, along)));
		}

		internal void CatchNeedle()
		{
			NeedleThrow.PlayCatch(k);
		}

		internal void DestroyNeedle()
		{
			if (thrownNeedle == null)
				return;
			UnityEngine.Object.Destroy(thrownNeedle.gameObject);
			// Cleared so later checks of thrownNeedle see no needle.
			thrownNeedle = null;
		}

		/// <summary>Lay out the slam frame by frame: appear, dive through the rows, hit the floor and hold the stun.</summary>
		internal void Slam(string[] args)
		{
			Slam slam = new Slam();
			slam.run = this;
			slam.tr = k.Self.transform;
			slam.body = k.Self.GetComponent<MeshRenderer>();
			slam.z = slam.tr.position.z;
			slam.from = slam.tr.position;
			slam.stand = 713f;
			// Arguments are read by position with defaults: 1 is the delay (default 9), 2 the dive
			// rows (default 6), 5 the ground box height (default 6.5) and 6 the live value
			// (default 4).
			int delay = Mathf.Max(0, Mathf.RoundToInt(Num(args, 1, 9f)));
			slam.dive = Mathf.Max(1, Mathf.RoundToInt(Num(args, 2, 6f)));
			slam.readOnOut = args.Length > 3 && args[3] == "teleout";
			slam.half = Num(args, 4, 0f);
			float groundHeight = Num(args, 5, 6.5f);
			slam.live = Mathf.Max(1, Mathf.RoundToInt(Num(args, 6, 4f)));
			slam.diveHalf = Num(args, 8, 0f);
			slam.whole = args.Length > 9 && args[9] == "whole";
			slam.lockLate = Mathf.RoundToInt(Num(args, 10, 0f));
			slam.hitLate = Mathf.Max(0, Mathf.RoundToInt(Num(args, 11, 0f)));
			float corner = Mathf.Max(0f, Num(args, CornerInFrames, 0f));
			slamWhole = slam.whole;
			k.Guarded = true;
			k.Health.IsInvincible = true;
			slam.s = slam.from.x >= k.HeroPos.x ? 1f : -1f;
			// SlamRows is used as-is when the dive count matches its length; otherwise one height
			// per row comes from slam.DiveHeight.
			slam.heights = slam.dive != SlamRows.Length ? Enumerable.Range(0, slam.dive).Select<int, float>(slam.DiveHeight).ToArray() : SlamRows;
			slam.appear = 2 + delay;
			slam.floorAt = slam.appear + slam.heights.Length;
			// For example, delay 9 and 6 rows give appear 11 and floorAt 17, and the sequence runs
			// to floorAt + SlamStun + 4.
			int last = slam.floorAt + SlamStun + 5 - 1;
			// Keeps appear + lockLate between frame 2 and the last dive frame; with appear 11 and
			// 6 rows the range is -9 to 5.
			slam.lockLate = Mathf.Clamp(slam.lockLate, 2 - slam.appear, slam.heights.Length - 1);
			// A positive corner value takes precedence over diveHalf.
			slam.colHalf = corner > 0f ? corner : slam.diveHalf;
			slam.look = new SlamLook(k, slam.body, slam.appear + slam.lockLate, slam.appear, slam.floorAt, slam.floorAt + slam.hitLate, slam.whole && slam.colHalf > 0f ? 2f * slam.colHalf : 0f);
			slam.stabTip = float.NaN;
			slam.lance = hits["SlamLance"];
			slam.ground = hits["SlamGround"];
			slam.diveBox = hits["SlamDive"];
			if (slam.ground.GetComponent<BoxCollider2D>() is BoxCollider2D box)
			{
				// World sizes are divided by baseScale to give collider units. The offset puts the
				// box bottom at k.Floor, measured from slam.stand.
				box.size = new Vector2(2f * slam.half, groundHeight) / baseScale;
				box.offset = new Vector2(0f, k.Floor + 0.5f * groundHeight - slam.stand) / baseScale;
			}
			slam.over = Vector2.zero;
			slam.hx = float.NaN;

			List<Beat> seq = new List<Beat>();
			// One single-frame beat per frame index, 0 through last, each carrying its index q.
			for (int i = 0; i <= last; i++)
			{
				SlamFrame frame = new SlamFrame { slam = slam, q = i };
				seq.Add(new Beat { Frames = 1f, Parts = { new Part { Key = "run", Run = frame.Run } } });
			}
			seq[0].Parts[0].Run();
			beats.InsertRange(step + 1, seq.Skip(1));
		}

		/// <summary>Leap off after the thrown needle and come back in at the seat, on its near or far side.</summary>
		internal void LeapToSeat(Vector3 seat, bool onFar)
		{
			Slide leap = new Slide();
			leap.lab = this;
			if (thrownNeedle == null)
			{
				// Without a needle there is nothing to follow, so she goes straight to the seat.
				bna((Vector2)k.Self.transform.position, (Vector2)seat, 0, null, 0, false);
				return;
			}
			leap.tr = k.Self.transform;
			leap.z = leap.tr.position.z;
			List<Beat> seq = new List<Beat>();
			float facing = leap.tr.localScale.x >= 0f ? 1f : -1f;
			Vector2 start = (Vector2)leap.tr.position + SeatOffset("throw_old0004", facing, leap.tr.eulerAngles.z);
			Vector2 toNeedle = (Vector2)thrownNeedle.transform.position - start;
			// Falls back to horizontal facing when the needle is practically at the start point.
			leap.u = toNeedle.sqrMagnitude > 1e-06f ? toNeedle.normalized : new Vector2(facing, 0f);
			leap.side = Mathf.Abs(leap.u.x) > 0.001f ? Mathf.Sign(leap.u.x) : facing;
			// Tilt is 45° by default, or airThrowDeg + 7 when one is set, mirrored by side.
			float tilt = -(float.IsNaN(airThrowDeg) ? 45f : airThrowDeg + 7f) * leap.side;
			seq.Add(leap.PoseAt("jump0001", start, leap.side, tilt, false, () => k.Sfx("grasshopper_slasher_dash_1", 1.35f, 0.85f)));
			seq.Add(leap.PoseAt("jump0001", start + leap.u * ArcLaunch, leap.side, tilt, false, null));
			Vector2 off = start + leap.u * ArcLaunch;
			string[] outFrames = { "tele_in0002", "tele_in0001", "tele_in0000" };
			float[] reach = { 1.8f, 4.2f, 6.4f };
			// Reach shrinks when the needle is nearer than about 18.3 units; at distance 10 the
			// scale is 3.5 / 6.4 ≈ 0.55.
			float scale = Mathf.Min(6.4f, 0.35f * toNeedle.magnitude) / 6.4f;
			for (int i = 0; i < outFrames.Length; i++)
				seq.Add(leap.PoseAt(outFrames[i], off + leap.u * (reach[i] * scale), leap.side, ArcAimOffThrow(outFrames[i], leap.u, leap.side), true, null));

			seq.Add(new Beat { Frames = 2, Parts = { new Part { Key = "hide" } } });

			float thrownSide = thrownDir.x >= 0f ? 1f : -1f;
			// The far side is opposite the direction the needle was thrown.
			float seatSide = onFar ? -thrownSide : thrownSide;
			leap.C = (Vector2)seat + SeatOffset("attack_dash0009", seatSide, 0f);
			// byHead holds only for a near-side seat reached by a mostly horizontal leap heading
			// toward seatSide; it pulls the target back 1.1 units.
			leap.byHead = !onFar && Mathf.Abs(leap.u.x) > 0.2f && Mathf.Sign(leap.u.x) == seatSide;
			leap.Cs = leap.byHead ? leap.C - new Vector2(seatSide * 1.1f, 0f) : leap.C;
			leap.headC = TeleportLab.Box(k, "attack_dash0009").Item2.x * 0.5f * baseScale;
			sethStep = leap.byHead;

			(string frame, float along, float lift)[] arrive =
			{
				("tele_in0000", 1.6f, 2f),
				("tele_in0001", 0.6f, 1f),
				("tele_in0002", 0f, ArcLaunch)
			};
			bool first = true;
			foreach ((string frame, float along, float lift) in arrive)
			{
				seq.Add(leap.PoseAt(frame, leap.Anchor(frame, along, lift), leap.side, ArcAimOffThrow(frame, leap.u, leap.side), true, first ? new Action(leap.Whoosh) : null));
				first = false;
			}

			seq[0].Parts[0].Run();
			beats.InsertRange(step + 1, seq.Skip(1));
		}

		/// <summary>A frame's pivot offset, mirrored to the side, scaled and turned by the angle.</summary>
		internal Vector2 SeatOffset(string frame, float side, float deg)
		{
			Vector2 pivot = TeleportLab.Box(k, frame).Item1;
			return Quaternion.Euler(0f, 0f, deg) * new Vector3(pivot.x * side * baseScale, pivot.y * baseScale, 0f);
		}

		internal void SetKnockback(bool on, string why)
		{
			Recoil recoil = k.Self.GetComponent<Recoil>();
			if (recoil is null)
				return;
			float speed = on ? Settings.KnockBack.Value : 0f;
			// Skips the call when the recoil speed already matches.
			if (Mathf.Approximately(recoil.RecoilSpeedBase, speed))
				return;
			recoil.SetRecoilSpeed(speed);
		}

		/// <summary>Knockback back on for her strikes, off for wind-ups, unless wind-ups keep it.</summary>
		internal void KnockbackForBeat(Beat beat)
		{
			// When wind-ups keep knockback, no beat changes it.
			if (Settings.KnockBackInWindUps.Value)
				return;
			// Priority runs strike first, then a voice line ending in .windup or .call, then a
			// plain windup part.
			if (beat.Parts.Any(q => HarmStarts.Contains(q.Key)))
			{
				SetKnockback(true, "her strike");
				return;
			}
			if (beat.Parts.Any(q => q.Key == "voice" && q.Args.Length != 0 && (q.Args[0].EndsWith(".windup") || q.Args[0].EndsWith(".call"))))
			{
				SetKnockback(false, "a wind-up, " + beat.Parts.First(q => q.Key == "voice").Args[0]);
				return;
			}
			if (beat.Parts.Any(q => q.Key == "windup"))
				SetKnockback(false, "a wind-up");
		}
	}
}
