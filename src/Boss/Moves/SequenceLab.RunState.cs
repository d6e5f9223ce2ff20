/*
 * Helpers for one running scripted boss sequence. Runner holds the run's state: held sounds,
 * pending jump targets, lunge and flip flags, position clamps, named hit layers, and the beat list
 * with its current step index. Rows are text of sprite names with "!keep" and "+option" tokens and
 * a ":frames" count. PlanSomersault and LandingRows build that text, and PlanSomersault parses it
 * into beats spliced in right after the current step. Filters gives case-sensitive tests on a
 * Part's Key, and the frame-based lookups map the current sprite name to hit layers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;

namespace Vespa.Boss.Moves;

partial class SequenceLab : Move
{
	/// <summary>
	/// Static delegate slots sit beside instance predicates of matching shapes, and one shared
	/// Instance is kept. Each predicate is an exact, case-sensitive compare on Part.Key.
	/// </summary>
	[Serializable]
	private sealed class Filters
	{
		public static readonly SequenceLab.Filters Instance = new();

		public static MatchEvaluator Evaluator;
		public static Func<Flow.Link, string> LinkText;
		public static Func<SequenceLab.Part, bool> Test1;
		public static Func<SequenceLab.Part, bool> Test2;
		public static Func<SequenceLab.Part, bool> Test3;
		public static Func<SequenceLab.Part, bool> Test4;
		public static Func<SequenceLab.Part, bool> Test5;
		public static Func<SequenceLab.Part, bool> Test6;
		public static Action Callback1;
		public static Predicate<string> TextTest;
		public static Action Callback2;
		public static Func<SequenceLab.Part, bool> Test7;
		public static Func<SequenceLab.Part, bool> Test8;
		public static Func<SequenceLab.Part, bool> Test9;
		public static Func<SequenceLab.Part, bool> Test10;
		public static Func<SequenceLab.Part, bool> Test11;
		public static Func<SequenceLab.Part, bool> Test12;
		public static Func<SequenceLab.Part, bool> Test13;
		public static Func<SequenceLab.Part, bool> Test14;
		public static Func<SequenceLab.Part, bool> Test15;
		public static Func<SequenceLab.Part, bool> Test16;
		public static Func<SequenceLab.Part, bool> Test17;
		public static Func<SequenceLab.Part, bool> Test18;
		public static Func<SequenceLab.Beat, IEnumerable<SequenceLab.Part>> PartsSelector;
		public static Func<SequenceLab.Part, bool> Test19;
		public static Func<SequenceLab.Part, bool> Test20;
		public static Func<SequenceLab.Part, bool> Test21;
		public static Func<SequenceLab.Part, bool> Test22;

		internal void Nothing()
		{

		}

		/// <summary>
		/// A bare "seam" part with no arguments does not match.
		/// </summary>
		internal bool IsSeam(SequenceLab.Part q)
		{
			return q.Key == "seam" && q.Args.Length != 0;
		}

		internal bool IsHop(SequenceLab.Part q)
		{
			return q.Key == "hop";
		}

		internal bool IsSync(SequenceLab.Part q)
		{
			return q.Key == "sync";
		}

		internal bool IsSyncAll(SequenceLab.Part q)
		{
			return q.Key == "syncall";
		}

		internal bool IsSyncToo(SequenceLab.Part q)
		{
			return q.Key == "sync";
		}

		internal bool IsGrav(SequenceLab.Part q)
		{
			return q.Key == "grav";
		}

		internal bool IsBrake(SequenceLab.Part q)
		{
			return q.Key == "brake";
		}

		internal bool IsPushOrLunge(SequenceLab.Part q)
		{
			return q.Key == "push" || q.Key == "lunge";
		}

		internal IEnumerable<SequenceLab.Part> PartsOf(SequenceLab.Beat q)
		{
			return q.Parts;
		}

		/// <summary>
		/// True for every key except "draw" and "push"; "lunge" passes here, unlike IsPushOrLunge.
		/// </summary>
		internal bool NotDrawOrPush(SequenceLab.Part r)
		{
			return r.Key != "draw" && r.Key != "push";
		}

		internal bool IsDraw(SequenceLab.Part q)
		{
			return q.Key == "draw";
		}
	}

	/// <summary>
	/// Holds text fragments that get spliced into rows.
	/// </summary>
	private sealed class RowText
	{
		public string tell;
		public string airRelease;
		public string airOut;

		/// <summary>
		/// For n &gt; 0 every "%TELL%" in tell becomes "%TELL:n%", so n = 3 gives "%TELL:3%"; for n
		/// &lt;= 0 the text comes back unchanged.
		/// </summary>
		internal string Tell(int n)
		{
			return tell.Replace("%TELL%", n > 0 ? string.Format("%TELL:{0}%", n) : "%TELL%");
		}

		/// <summary>
		/// Fixed lie-flat, stance and stand-up rows, then the stock windup, then airRelease and
		/// airOut; a null field concatenates as an empty string.
		/// </summary>
		internal string StandUpRows(Kit k, Flow.Now now)
		{
			return "ddflat!keep+grav=0+brake=0.75,0.75+lock:4 ddstance!keep:4 ddstandup!keep+rot=0:2 " + StockWindup("") + airRelease + airOut;
		}
	}

	private sealed partial class Runner
	{
		/// <summary>
		/// Kept apart from swings so that StopHeld can end held sounds while leaving swing sounds
		/// playing.
		/// </summary>
		public List<BossKit.Core.Sound.Playing> heldSounds;
		public List<BossKit.Core.Sound.Playing> swings;
		public Kit k;
		public float baseScale;
		public bool hurtLanded;
		public string onHurt;
		public string jumpTo;
		public bool hitJump;
		public bool slamArmed;
		/// <summary>
		/// NaN means no saved clamp to restore; ReleaseClamps resets it to NaN.
		/// </summary>
		public float clampYMin;
		public Vector3 lockedAim;
		public float shotSteepest;
		public bool guardCut;
		public float guardDist;
		public float guardFirst;
		public float guardBrake;
		public bool flipHangDue;
		public bool lungeOn;
		public string lungeCutTo;
		public bool lungeCut;
		public float floorY;
		public List<SequenceLab.Beat> beats;
		public int step;
		public Dictionary<string, GameObject> hits;
		public bool wounded;
		public bool woundLanded;
		public string catchName;
		public Dictionary<string, GameObject> markerSets;
		public PlayMakerFSM catchFsm;
		public float catchTime;
		public string onHit;
		public string woundBox;
		public BossKit.Fight.Shot thrownNeedle;
		public Vector2 thrownDir;
		public bool laid;
		public bool laidKinematic;
		public float aimElev;
		public string[] drawings;
		public bool oneWhoosh;
		public Vector2 anchor;
		public float needleRestX;
		public bool slamWhole;
		public int slamFrame;
		public float airThrowDeg;
		public bool sethStep;
		public HashSet<string> HarmStarts;
		public string endSeam;
		public List<(float, string, float, float)> laterSfx;
		public List<GameObject> syncHits;
		public bool waitLand;
		public bool idleNow;
		public float waitNear;
		public HashSet<string> LungeEnds;
		public Vector2 flashTo;
		public bool seatBack;
		public int syncHeld;
		public Vector2 seatNow;
		public float aimTheta;
		public int mirror;
		public bool passing;
		public bool flipSame;
		public Dictionary<string, BossKit.Core.Recipe.Player> fxLive;
		public List<(float, float, float)> laterFlash;
		public float lockLine;
		public bool needleHit;
		public bool needleBrakeOn;
		public Vector2? catchPoint;
		public float airAt;
		public float needleRunFor;
		public float needleAt;
		public bool pullOn;
		public float stuckAt;
		public string pullStuck;
		public string pullAir;
		public float t;
		public float wallInto;
		public float lungeSpeed;
		public SequenceLab owner;
		public bool fallAdded;
		public int beatShown;
		public Func<Vector2, Vector2> toFeet;
		public UnityAction unityCallbackA;
		public UnityAction unityCallbackB;
		public Action callbackA;
		public Action callbackB;
		public Action callbackC;
		public Func<bool> flipHanging;
		public Action<BossKit.Fight.Shot, Vector2> onShot;
		public Func<SequenceLab.Part, bool> partTest;

		/// <summary>
		/// Returns early when nothing would be stopped. A positive fade fades each sound out; zero
		/// or a negative fade stops it at once. Lists are cleared so a later call does not touch
		/// the same handles again.
		/// </summary>
		internal void StopHeld(float fade, bool swingsToo = false)
		{
			if (heldSounds.Count == 0 && (!swingsToo || swings.Count == 0))
			{
				return;
			}

			foreach (BossKit.Core.Sound.Playing s in heldSounds)
			{
				if (fade > 0) s.FadeOut(fade);
				else s.Stop();
			}

			heldSounds.Clear();
			if (swingsToo)
			{
				foreach (BossKit.Core.Sound.Playing s in swings)
				{
					if (fade > 0) s.FadeOut(fade);
					else s.Stop();
				}

				swings.Clear();
			}
		}

		internal void PlayHeld(string clip, float pitch, float vol, bool swing = false)
		{
			// A clip borrowed from the game is tried first, then a loaded one by the same name; if
			// neither exists, no sound plays.
			AudioClip c = BossKit.World.Borrow.Get<AudioClip>(clip) ?? BossKit.Core.Sound.Loaded(clip);
			if (c == null)
			{
				return;
			}

			// Started at the boss's position at this moment, and filed by swing so StopHeld can
			// end it later.
			BossKit.Core.Sound.Playing p = BossKit.Core.Sound.Start(c, k.Self.transform.position, pitch, vol, 0);
			if (p != null)
			{
				(swing ? swings : heldSounds).Add(p);
			}
		}

		/// <summary>
		/// Returns a flight time in seconds: the distance from the sting origin to the target, less
		/// 1.9 units (floored at 0), divided by 34 units per second. With a distance of 10.4 the
		/// result is 8.5 / 34 = 0.25 s. The default target sits 0.3 above the hero.
		/// </summary>
		internal float NeedleFlight(Vector3? at = null)
		{
			Vector3 a = at ?? k.HeroPos + new Vector3(0, 0.3f, 0);
			Vector3 d = StingerShot.StingFrom(k, StingerShot.StingDir(k, a));
			return Mathf.Max(0, Vector2.Distance(d, a) - 1.9f) / 34f;
		}

		/// <summary>
		/// The 0.3 offset is divided by baseScale, so a baseScale of 1.5 lowers by 0.2; the 0.01
		/// floor keeps a zero scale from dividing by zero.
		/// </summary>
		internal Vector2 LowerByHead(Vector2 q)
		{
			return q - new Vector2(0f, 0.3f / Mathf.Max(0.01f, baseScale));
		}

		/// <summary>
		/// A pending onHurt target becomes jumpTo only once, because it is cleared straight after.
		/// hurtLanded is set even when nothing is pending.
		/// </summary>
		internal void HurtLanded()
		{
			hurtLanded = true;
			if (onHurt == null)
			{
				return;
			}

			jumpTo = onHurt;
			onHurt = null;
			hitJump = true;
		}

		/// <summary>
		/// The flag is cleared before the final hit, so the finish lands once per arming. With no
		/// hero instance the slam stays armed.
		/// </summary>
		internal void FinishSlam()
		{
			if (!slamArmed || HeroController.instance == null)
			{
				return;
			}

			slamArmed = false;
			MultiHit.Final(HeroController.instance, 0.8f);
		}

		/// <summary>
		/// A unit vector whose x is mirrored by Facing: 0 degrees gives (Facing, 0), 90 gives about
		/// (0, 1).
		/// </summary>
		internal Vector2 DirAt(float deg)
		{
			return new Vector2(k.Facing * Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad));
		}

		/// <summary>
		/// A saved yMin is written back only if one was stored. Then the store is reset to NaN, so
		/// repeated calls do nothing more to the constraint.
		/// </summary>
		internal void ReleaseClamps()
		{
			if (!float.IsNaN(clampYMin))
			{
				ConstrainPosition cp = k.Self.GetComponent<ConstrainPosition>();
				if (cp != null) cp.yMin = clampYMin;
			}

			clampYMin = float.NaN;
			FloorCatch fc = k.Self.GetComponent<FloorCatch>();
			if (fc != null)
			{
				fc.Sink = 0;
			}

			// The hurtbox is reapplied only when a plant floor was set, which avoids redundant
			// Apply calls.
			HurtBox hb = k.Self.GetComponent<HurtBox>();
			if (hb != null && !float.IsNaN(hb.PlantLowest))
			{
				hb.PlantLowest = float.NaN;
				hb.Apply(true);
			}
		}

		/// <summary>
		/// Projects the sting line from the boss's position and scale toward lockedAim, limited by
		/// shotSteepest; only the point is returned.
		/// </summary>
		internal Vector3 AimPoint()
		{
			return SequenceLab.StingLine(k.Self.transform.position, k.Self.transform.lossyScale, lockedAim, k.Facing, out float t, out bool hit, out bool nail, shotSteepest);
		}

		/// <summary>
		/// Sets guardDist to -1 and scales only horizontal velocity by guardFirst, keeping the
		/// vertical part, before braking with guardBrake.
		/// </summary>
		internal void GuardCut(string why)
		{
			guardCut = true;
			guardDist = -1f;
			if (k.Body != null)
			{
				k.Body.linearVelocity = new Vector2(k.Body.linearVelocity.x * guardFirst, k.Body.linearVelocity.y);
			}

			k.Mover.Brake(guardBrake, 1f);
		}

		/// <summary>
		/// "auto" is treated as "regular". peakSteps is the time to fall the drop height from
		/// current vertical speed vy0 under scaled gravity, (vy0 + sqrt(vy0² + 2·g·drop)) / g,
		/// turned into 60 fps frames minus 8. For example, vy0 = 0, g = 20 and drop = 2.5 give 0.5
		/// s, so 30 − 8 = 22 frames.
		/// </summary>
		internal string LandingRows(string style)
		{
			string m = style == "auto" ? "regular" : style;
			float drop = Mathf.Max(0, k.FeetY - k.Floor), vy0 = k.Body != null ? k.Body.linearVelocity.y : 0, g = Mathf.Abs(Physics2D.gravity.y) * Settings.Gravity.Value;
			int peakSteps = Mathf.RoundToInt((vy0 + Mathf.Sqrt(vy0 * vy0 + 2 * g * drop)) / g * 60) - 8;
			// Any style other than a somersault, or a fall too short for the corner frames, gets
			// the plain fall loop and landing row.
			if (m != "somersault" && m != "som" || peakSteps < CornerInFrames)
			{
				return "tele_in0004+rot=0+free+grav=1:3 [ fall0!keep+near=0.25:3 fall1!keep+near=0.25:3 fall2!keep+near=0.25:3 ]x12 antic0002!keep+brake=0.7,1+sfx=Vespa_land,1.2,0.3:3 antic0001+push=0,0,0:3 antic0000:3";
			}

			List<string> parts = new();
			// Only the first generated tumble row gets rot=0, free and grav=1 added to its
			// "!keep:" marker.
			foreach (string x in Fallen(peakSteps, true, 1))
			{
				parts.Add(parts.Count == 0 ? x.Replace("!keep:", "!keep+rot=0+free+grav=1:") : x);
			}

			return string.Join(" ", parts) + " somoutf!keep:3 tele_in0004!keep:2 [ fall0!keep+near=0.25:3 fall1!keep+near=0.25:3 fall2!keep+near=0.25:3 ]x12 antic0002!keep+brake=0.7,1+sfx=Vespa_land,1.2,0.3:3 antic0001+push=0,0,0:3 antic0000:3";
		}

		/// <summary>
		/// The mover's delayed action is cancelled only when a hang was scheduled; the flag is
		/// cleared either way.
		/// </summary>
		internal void CancelFlipHang()
		{
			if (flipHangDue)
			{
				k.Mover.CancelLater();
			}

			flipHangDue = false;
		}

		internal bool FlipHanging()
		{
			return flipHangDue && k.Mover.Later;
		}

		internal void CheckLungeWall()
		{
			// Skipped when no lunge with a cut target is running, when the cut already fired, when
			// a jump is pending or when there is no body.
			if ((!lungeOn || lungeCutTo == null) | lungeCut || jumpTo != null || k.Body == null) return;
			float vx = k.Body.linearVelocity.x;
			if (Mathf.Abs(vx) < 0.01f) return;
			float dir = Mathf.Sign(vx);
			// Signed distance to the wall ahead, kept LungeWallClear short of the arena edge.
			float toWall = (dir > 0 ? k.Right - LungeWallClear : k.Left + LungeWallClear) - k.Body.position.x;
			// Cuts when the wall is within |vx|·fixedDeltaTime/0.3, about 3.3 physics steps of
			// travel; vx = 15 at dt = 0.02 gives 1.0 unit. lungeCut blocks a second cut.
			if (toWall * dir <= Mathf.Abs(vx) * Time.fixedDeltaTime / 0.3f)
			{
				lungeCut = true;
				jumpTo = lungeCutTo;
			}
		}

		/// <summary>
		/// Zeroes velocity and gravityScale, so the boss hangs in place until something sets
		/// gravity again.
		/// </summary>
		internal void KillMotion()
		{
			List<string> killed = new();
			if (lungeOn)
			{
				killed.Add("her lunge's glide");
			}

			if (flipHangDue)
			{
				killed.Add("her flip's hang");
			}

			lungeOn = false;
			lungeCutTo = null;
			CancelFlipHang();
			k.Mover.Placed = Vector2.zero;
			k.Mover.Stop();
			if (k.Body != null)
			{
				k.Body.linearVelocity = Vector2.zero;
				k.Body.gravityScale = 0f;
			}
		}

		internal void PlanSomersault(string[] a)
		{
			// The plan carries dy, g, dt and steps, which UnitJfwd and SomProgress read by ref.
			Vespa.Boss.Moves.SequenceLab.JumpPlan q = default;
			Vector3 p0 = k.Self.transform.position;
			string m = a[0];
			// The target x depends on the mode. "hero" lands arg1 (default 5) past the hero, on
			// the side away from the boss. "clear" moves arg1 (default 6) toward the wider side of
			// the arena. "at" and "pt" use arg1 as an absolute x. Any other mode moves arg1 along
			// Facing, default 0. Boss at 2 and hero at 6 in "hero" mode gives 11.
			float tx = m == "hero" ? k.HeroPos.x + (k.HeroPos.x >= p0.x ? 1f : -1f) * Vespa.Boss.Moves.SequenceLab.Num(a, 1, 5f) : m == "clear" ? p0.x + (k.Right - p0.x >= p0.x - k.Left ? 1f : -1f) * Vespa.Boss.Moves.SequenceLab.Num(a, 1, 6f) : (m == "at" || m == "pt" ? Vespa.Boss.Moves.SequenceLab.Num(a, 1, p0.x) : p0.x + k.Facing * Vespa.Boss.Moves.SequenceLab.Num(a, 1, 0f));
			// "rel" offsets y by arg2, "pt" takes arg2 as an absolute y, and other modes land on
			// floorY.
			float ty = m == "rel" ? p0.y + Vespa.Boss.Moves.SequenceLab.Num(a, 2, 0f) : m == "pt" ? Vespa.Boss.Moves.SequenceLab.Num(a, 2, floorY) : floorY;
			string note = "";
			bool tc = System.Linq.Enumerable.Contains(a, "tc");
			string faced = System.Linq.Enumerable.Any(beats[step].Parts, (Vespa.Boss.Moves.SequenceLab.Part q) => q.Key == "somface") ? "+face" : "";
			string riseClip = ""; int rise = 0;
			// A rise clip is used only with "tc"; its frame count is arg1 (default 2), rounded and
			// floored at 0.
			var lifter = System.Linq.Enumerable.FirstOrDefault(beats[step].Parts, (Vespa.Boss.Moves.SequenceLab.Part q) => q.Key == "somlift"); if (tc && lifter != null && lifter.Args.Length > 0) { riseClip = lifter.Args[0]; rise = Mathf.Max(0, Mathf.RoundToInt(Vespa.Boss.Moves.SequenceLab.Num(lifter.Args, 1, 2f))); }
			// "line" picks the landing so that a line at arg2 degrees (default 38) from the hero's
			// aim point meets the body after the carried glide. A negative width flips the side.
			if (m == "line")
			{
				float sgn = p0.x >= k.HeroPos.x ? 1f : -1f;
				float back = -sgn;
				float w = Vespa.Boss.Moves.SequenceLab.Num(a, 1, 6f);
				float lineDeg = Vespa.Boss.Moves.SequenceLab.Num(a, 2, 38f) * Mathf.Deg2Rad;
				float frac = Mathf.Clamp(Vespa.Boss.Moves.SequenceLab.Num(a, 3, 0.8f), 0.01f, 0.999f);
				if (w < 0)
				{
					sgn = -sgn; w = -w;
				}

				float lx = k.ClampX(p0.x + sgn * w, Somersault.WallMargin);
				float airLine = Mathf.Clamp(Somersault.MinAir + 0.012f * Mathf.Abs(lx - p0.x), Somersault.MinAir, Somersault.MaxAir);
				int stepsLine = Mathf.Max(8, Mathf.RoundToInt((airLine + rise / 60f) / Time.fixedDeltaTime));
				// Per-step horizontal travel times frac/(1−frac), which is the sum of a speed
				// decaying by frac each step; frac 0.8 carries 4 steps' worth.
				float carriedDsInit = Mathf.Abs(lx - p0.x) / (stepsLine * Time.fixedDeltaTime) * Time.fixedDeltaTime * frac / (1f - frac);
				float apexEdge = lx + sgn * carriedDsInit;
				float rt = 1.75f, go = 0.3f;
				Vector2 tango = new Vector2(back * (rt * Mathf.Cos(lineDeg) + go * Mathf.Sin(lineDeg)), -rt * Mathf.Sin(lineDeg) + go * Mathf.Cos(lineDeg));
				Vector2 aimH = a.Contains("feet") ? new Vector2(k.HeroPos.x, k.Floor + 0.3f) : (Vector2)k.HeroPos + new Vector2(0, 0.3f);
				// Height of the line above the aim point over the horizontal gap; at 45 degrees a
				// gap of 4 adds 4.
				float nextAt = aimH.y + Mathf.Tan(lineDeg) * Mathf.Abs(apexEdge + tango.x - aimH.x);
				tx = lx;
				ty = nextAt - tango.y;
				note = string.Format(", on the {0:0} line through Hornet{1}: {2:0.00} u from her with {3:0.00} u carried, {4:0.00} u up", Vespa.Boss.Moves.SequenceLab.Num(a, 2, 38f), a.Contains("feet") ? "'s feet" : "", Mathf.Abs(apexEdge - aimH.x), carriedDsInit, ty - floorY);
				if (ty > k.Floor + Somersault.ApexMax)
				{
					note += string.Format(" (clamped to ApexMax {0:0.0}: the line passes over Hornet)", Somersault.ApexMax);
				}
			}

			// "hang" ends on a held pose with no landing loop. "apex" lowers gravity so the peak
			// lands on the target.
			bool dropping = a.Contains("hang"), landing = a.Contains("apex");
			tx = k.ClampX(tx, Somersault.WallMargin);
			ty = Mathf.Clamp(ty, floorY, k.Floor + Somersault.ApexMax);
			float dx = tx - p0.x;
			q.dy = ty - p0.y;
			q.g = Mathf.Abs(Physics2D.gravity.y) * Settings.Gravity.Value;
			q.dt = Time.fixedDeltaTime;
			float safeY = k.Floor + Somersault.ApexMax;
			// Rise time from rest to dy, or 0.3 s when not rising.
			float upY = q.dy > 0f ? Mathf.Sqrt(2f * q.dy / q.g) : 0.3f;
			float gaveAir = 0;
			foreach (string x in a)
			{
				// An "airN" token overrides flight time, so "air0.6" gives 0.6; the last valid one
				// wins, and non-positive values are ignored below.
				if (x.StartsWith("air") && float.TryParse(x.Substring(3), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) gaveAir = v;
			}

			// The default is MinAir plus 0.012 s per unit of horizontal travel, clamped; rise
			// frames are added at 60 per second.
			float air = (gaveAir > 0f ? gaveAir : Mathf.Clamp(Somersault.MinAir + 0.012f * Mathf.Abs(dx), Somersault.MinAir, Somersault.MaxAir)) + rise / 60f;
			bool keptCurve = a.Contains("kc");
			float gScale = 1f;
			if (keptCurve)
			{
				gScale = 0.0f;
			}
			else if (landing && q.dy > 0.1f)
			{
				float tp = Mathf.Max(8, Mathf.RoundToInt(air / q.dt)) * q.dt;
				gScale = Mathf.Clamp(2f * q.dy / (tp * tp) / q.g, 0.05f, 1f);
				q.g *= gScale;
			}
			else
			{
				// A tall rise shortens flight to at most 0.5 s, but never below the rise time plus
				// 0.04.
				if (q.dy > 1f)
				{
					air = Mathf.Max(upY + 0.04f, Mathf.Min(air, 0.5f));
				}

				// Cuts air by 0.01 while the predicted peak, p0.y + v²/(2g), is above the ApexMax
				// height, stopping at max(upY, 0.3).
				while (air > Mathf.Max(upY, 0.3f) && p0.y + Mathf.Pow(Mathf.Max(0f, Vespa.Boss.Moves.SequenceLab.UnitJfwd(air, ref q)), 2) / (2f * q.g) > safeY)
				{
					air -= 0.01f;
				}
			}

			q.steps = Mathf.Max(8, Mathf.RoundToInt(air / q.dt));
			// Launch speed for stepped gravity: n·dt·vy − g·dt²·n(n+1)/2 = dy. With dy = 0, g =
			// 40, dt = 0.02 and n = 25 this is 0.016·325 / 0.5 = 10.4.
			float vy = (q.dy + q.g * q.dt * q.dt * q.steps * (q.steps + 1) * 0.5f) / (q.steps * q.dt);
			float isSomersault = dx / (q.steps * q.dt);
			// On the kept curve, speeds are divided by the decayed progress at 0.9 and 0.875, the
			// same factors passed to Push.
			if (keptCurve)
			{
				isSomersault = dx / Vespa.Boss.Moves.SequenceLab.SomProgress(0.9f, ref q);
				vy = q.dy / Vespa.Boss.Moves.SequenceLab.SomProgress(0.875f, ref q);
			}

			int peakFrames = Mathf.RoundToInt(q.steps * q.dt * 60f);
			// Hang lifts take 4 frames and high rises take 5; tuck frames never drop below 8.
			int liftFrames = dropping ? 4 : q.dy > 1f ? 5 : CornerInFrames;
			int tuck = Mathf.Max(8, peakFrames - liftFrames);
			// Travel of more than 0.5 along Facing counts as a forward flip, which sets the spin
			// order and the uncurl clip.
			bool som = dx * k.Facing > 0.5f;
			List<string> parts = new();
			// Gives "grav=0" on the kept curve, "grav=1,0.4" on reduced gravity, and plain
			// "grav=1" otherwise.
			string line = keptCurve ? "grav=0" : gScale < 0.999f ? "grav=1," + gScale.ToString("0.####", CultureInfo.InvariantCulture) : "grav=1";
			if (tc)
			{
				int actual = Mathf.Max(keptCurve ? 16 : 20, peakFrames - rise);
				int swings = keptCurve ? 1 : Mathf.Max(1, (actual - CornerInFrames) / 16);
				int uncurl = keptCurve ? 0 : 4;
				bool full = keptCurve;
				int swingTotal = 4 * swings - (full ? 1 : 0);
				// Clip frames fill the time after 11 frames, split over 4 clips per swing and
				// clamped to 4–6. For example, actual 40 with 2 swings gives round(29/8) = 4
				// frames each, leaving hold = 40 − 32 − 4 = 4.
				int each = keptCurve ? 5 : Mathf.Clamp(Mathf.RoundToInt((actual - 4 - 7) / (4f * swings)), 4, 6);
				int hold = Mathf.Max(2, actual - swingTotal * each - uncurl);
				string[] cycle = som ? new[] { "spin5", "spin3", "spin1", "ball4" } : new[] { "spin1", "spin3", "spin5", "ball4" };
				List<string> row = new();
				if (rise > 0 && riseClip.Length > 0) row.Add(riseClip + "!keep:" + rise);
				for (int c = 0; c < swings; c++)
				{
					foreach (string one in cycle)
					{
						row.Add(one + "!keep:" + each);
					}
				}

				// On the kept curve the last ball clip is dropped, which is why swingTotal
				// subtracts one.
				if (full)
				{
					row.RemoveAt(row.Count - 1);
				}

				string seam = dropping ? "+seam=som.top" : "";
				if (uncurl > 0)
				{
					row.Add((som ? "somoutf" : "somoutb") + "!keep" + faced + seam + ":" + uncurl);
				}

				// The first row starts syncing and sets the gravity token.
				row[0] = row[0].Replace("!keep:", "!keep+sync+syncall+" + line + ":");
				parts.AddRange(row);
				Vespa.Boss.Moves.SequenceLab.Part stance = System.Linq.Enumerable.FirstOrDefault(beats[step].Parts, (Vespa.Boss.Moves.SequenceLab.Part q) => q.Key == "somstance");
				// A "somstance" part adds aim reading at the apex and rotates toward the aim using
				// its first argument.
				string poise = stance != null && stance.Args.Length != 0 ? "+aimread=air,apex" + (a.Contains("feet") ? ",feet" : "") + "+rot=aim," + stance.Args[0] : "";
				string planted = uncurl > 0 ? "" : faced;
				parts.Add(dropping ? string.Format("tele_in0004!keep{0}{1}{2}:{3}", planted, poise, uncurl > 0 ? "" : seam, hold) : "tele_in0004!keep" + planted + ":2 [ fall0!keep+near=0.25:3 fall1!keep+near=0.25:3 fall2!keep+near=0.25:3 ]x12 antic0002!keep+brake=0.7,1+sfx=Vespa_land,1.2,0.3:3 antic0001+push=0,0,0:3 antic0000:3");
				note += string.Format(", Team Cherry's ring ({0}{1} balls {2} frames each{3}, her uncurl {4}, her stance {5})", rise > 0 ? string.Format("{0} {1} in the air, ", riseClip, rise) : "", swingTotal, each, full ? " (her last ball left out)" : "", uncurl, dropping ? hold : 2);
			}
			else
			{
				string planted;
				foreach (string f in Vespa.Boss.Moves.SequenceLab.Fallen(tuck, som, 1))
				{
					parts.Add(f.Replace("!keep:", parts.Count == 0 ? "!keep+sync+" + line + ":" : "!keep:"));
				}

				planted = (som ? "somoutf!keep" + faced + ":3 " : "somoutb!keep" + faced + ":3 ");
				parts.Add(dropping ? planted.Replace(":3 ", ":2 ") + "tele_in0004!keep:2" : planted + "tele_in0004!keep:2 [ fall0!keep+near=0.25:3 fall1!keep+near=0.25:3 fall2!keep+near=0.25:3 ]x12 antic0002!keep+brake=0.7,1+sfx=Vespa_land,1.2,0.3:3 antic0001+push=0,0,0:3 antic0000:3");
			}

			// Body gravity is set to match the plan, including zero on the kept curve.
			if (k.Body != null)
			{
				k.Body.gravityScale = Settings.Gravity.Value * gScale;
			}

			if (keptCurve)
			{
				k.Mover.Push(isSomersault, vy, 0.9f, 0.875f);
				k.Mover.HoldFor(q.steps, 0f);
			}
			else
			{
				k.Mover.Push(isSomersault, vy, 1f, 1f);
			}

			// The generated beats go right after the current step, so they play next and later
			// beats shift back.
			beats.InsertRange(step + 1, Vespa.Boss.Moves.SequenceLab.Parse(string.Join(" ", parts)));
			if (!keptCurve && gScale < 0.999f)
			{
				note += string.Format(", on {0:0.00} of her gravity, her apex on the spot", gScale);
			}
			else if (keptCurve)
			{
				note += string.Format(", on Karmelita's curve (gravity off, x{0:0.###} across and x{1:0.###} up a step, stopped on the spot)", 0.9f, 0.875f);
			}
		}

		internal GameObject CurrentCut()
		{
			// "tele_slash0003" maps to layer "Cut 0003", the four characters after "tele_slash";
			// other sprites or a missing layer give null.
			string cur = k.Self.GetComponent<tk2dBaseSprite>()?.CurrentSprite?.name;
			if (cur == null || !cur.StartsWith("tele_slash00", StringComparison.Ordinal))
			{
				return null;
			}

			string layer = "Cut " + cur.Substring("tele_slash".Length, 4);
			return hits.TryGetValue(layer, out GameObject c) ? c : null;
		}

		internal GameObject CurrentSpin()
		{
			string cur = k.Self.GetComponent<tk2dBaseSprite>()?.CurrentSprite?.name;
			// Only uppercut frames 4 through 7 map to the "DP Spin" layer.
			return cur == "attack_uppercut0004" || cur == "attack_uppercut0005" || cur == "attack_uppercut0006" || cur == "attack_uppercut0007" ? (hits.TryGetValue("DP Spin", out GameObject s) ? s : null) : null;
		}

		internal void DimHits()
		{
			foreach (GameObject h in hits.Values)
			{
				if (h != null)
				{
					Catcher.Light(h, false);
				}
			}
		}

		/// <summary>
		/// Gathers the hit layers a beat uses, with duplicates merged. "hit" parts count only when
		/// the beat has no "sync" part. A part's args are joined with commas to form the key, so
		/// ["Cut","A"] looks up "Cut,A".
		/// </summary>
		internal HashSet<GameObject> ClaimedHits(Vespa.Boss.Moves.SequenceLab.Beat b)
		{
			HashSet<GameObject> claim = new();
			if (!System.Linq.Enumerable.Any(b.Parts, (Vespa.Boss.Moves.SequenceLab.Part q) => q.Key == "sync"))
			{
				foreach (Vespa.Boss.Moves.SequenceLab.Part h in System.Linq.Enumerable.Where(b.Parts, (Vespa.Boss.Moves.SequenceLab.Part q) => q.Key == "hit" && q.Args.Length != 0))
				{
					if (hits.TryGetValue(string.Join(",", h.Args), out GameObject layer))
					{
						claim.Add(layer);
					}
				}
			}

			// The last "wound" part decides which frame-based layer is claimed as well; with no
			// front sprite, only the hit claims are returned.
			string onHit = System.Linq.Enumerable.LastOrDefault(b.Parts, (Vespa.Boss.Moves.SequenceLab.Part q) => q.Key == "wound" && q.Args.Length != 0)?.Args[0];
			string cur = Vespa.Boss.Moves.SequenceLab.Front(b);
			if (cur == null)
			{
				return claim;
			}

			if (onHit == "DPCut" && (cur == "attack_uppercut0004" || cur == "attack_uppercut0005" || cur == "attack_uppercut0006" || cur == "attack_uppercut0007") && hits.TryGetValue("DP Spin", out GameObject spin))
			{
				claim.Add(spin);
			}

			if (onHit == "BackCut" && cur.StartsWith("tele_slash00", StringComparison.Ordinal) && hits.TryGetValue("Cut " + cur.Substring("tele_slash".Length, 4), out GameObject slash))
			{
				claim.Add(slash);
			}

			return claim;
		}
	}
}
