/*
 * Builds a pose-by-pose boss move: dash and double-slash scripts sit beside shared presets and
 * flow entries, and every drawing any script names is gathered into one 60 fps strip. Build
 * splices that strip and a looping fall clip, makes the named hitboxes and catch markers, fills a
 * fresh Live with its starting state, and chains three states: run, fall and land. The run state
 * hands entry, exit and each update to the Live, and also its guard and catch hooks. Interrupts,
 * death and the object's disabling or destruction all call back into the same Live. Static helpers
 * hold launch, brake and flip arithmetic, aim offsets and lookups on parsed beats, and small
 * components brake needles and tie object lifetimes together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BossKit;
using BossKit.Core;
using BossKit.Fight;
using HarmonyLib;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;
using Clips = BossKit.Core.Clips;
using Sound = BossKit.Core.Sound;

namespace Vespa.Boss.Moves;

/// <summary>
///   THE SEQUENCE — the lab's pose-by-pose boss: every beat of the fight is read
///   from a script and played frame by frame.
/// </summary>
internal partial class SequenceLab : Move
{
    /// <summary>
    /// Dash move script, written in the same beat language as the other scripts. Strip parses it
    /// only to gather the drawings it names; hit=Lance here refers to the "Lance" key that Build
    /// puts in the hitbox dictionary.
    /// </summary>
    private const string DashScript = "attack_dash0000+grav=0+sfx=lace_back_or_forward_step_1,0.95,0.6+voice=dash.windup:5 attack_dash0001!keep+push=-19,0,0.9:5 attack_dash0002!keep:5 attack_dash0003!keep:9 attack_dash0003!keep+push=0,0,0:7 attack_dash0004!keep:4 attack_dash0004!keep+lunge=65,7,0.9,steps:1 attack_dash0005!keep+hit=Lance+onhurt=ddhit+fx=vespa.lance.burst+shake=SmallShake+trail=16+sfx=lace_horizontal_dash,0.95:5 attack_dash0006!keep+hit=Lance+wallcut=ddcrouch:4 attack_dash0007!keep+hit=Lance:4 attack_dash0008!keep+hit=Lance:4 #ddcrouch attack_dash0009!keep+carry=0.93+grav=1:3 attack_dash0011!keep+flipread=1.5,ddstop,0.93:3 attack_dash0011!keep+flip=set,14,14,hang+snap+windup:1 ddspin1!keep+sync+sfx=Vespa_land,1.1,0.5+sfx=lace_back_or_forward_step_1,1.1,0.7:5 ddspin3!keep:6 ddspin5!keep:5 ddspin6!keep+seam=dd.gather:4 ddspin6!keep+grav=1,0.4+brake=0.85,0.8:2 ddcoil!keep:3 ddcock!keep:6 attack_dash0005!keep+lunge=65,7,0.9+grav=0+hit=Lance+onhurt=ddairhit+fx=vespa.lance.burst+shake=SmallShake+sfx=lace_horizontal_dash,1.05+voice=dash.airlaunch:4 attack_dash0006!keep+hit=Lance+wallcut=ddairway:4 attack_dash0007!keep+hit=Lance:4 attack_dash0008!keep+hit=Lance:4 #ddairway ddflat!keep+brake=0.85,1+grav=1,0.5+smooth+seam=dd.air:2 ddflat!keep:2 ddstance!keep+grav=1:2 ddstance!keep:3 [ ddfall0!keep+near=0.3:3 ddfall1!keep+near=0.3:3 ddfall2!keep+near=0.3:3 ]x12 antic0002!keep+brake=0.7,1+sfx=Vespa_land,1.2,0.3:3 antic0001+push=0,0,0:3 antic0000:3 end=dddone #ddhit seam=dd.hit+end=ddstop:1 #ddairhit seam=dd.air+end=ddairway:1 #ddstop attack_dash0011+brake=0.7,1+seam=dd.hit:3 antic0001+push=0,0,0:2 antic0000:3 #dddone";

    /// <summary>
    /// Double-slash script; its catch=Slash and catch=Slash2 name the marker sets Build creates,
    /// and wound=BackCut names a hitbox key.
    /// </summary>
    private const string DoubleSlashScript = "flourish_idle0000:3 flourish_idle0001:3 flourish_idle0002:3 jump0001+airhop=diag,line,ds,1.3,swap:1 tele_slash0004@0,0+rot=0+pass=0+grav=0:4 tele_slash0006!keep:6 tele_slash0007!keep+onhit=dscut1+catch=Slash,0.1:9 tele_slash0007!keep+push=31.8,-31.8,0.55+voice=doubleslash.cut1:1 tele_slash0008!keep+wound=BackCut+sfx=lace_sword_01:3 tele_slash0009!keep+wound=BackCut:2 tele_slash0010!keep+onhit=dscut2+catch=Slash2,0.1+windup+seam=ds.recock:3 tele_slash0011!keep:2 tele_slash0012!keep:2 tele_slash0012!keep+push=24.9,-21.6,0.55:1 tele_slash0013!keep+wound=BackCut+sfx=lace_sword_02:3 tele_slash0014!keep+wound=BackCut:2 tele_slash0015!keep+seam=ds.end:6 tele_slash0016!keep+grav=1:4 [ tele_slash0016!keep+near=0.8:2 ]x8 antic0002!keep:1 [ antic0002!keep+land:2 ]x6 antic0002!keep+sfx=Vespa_land,1.2,0.3:3 antic0001:3 antic0000:3 end=dsdone #dscut1 tele_slash0008!keep+push=0,0,0:3 tele_slash0009!keep:2 tele_slash0010!keep:3 tele_slash0011!keep:2 tele_slash0012!keep:3 tele_slash0013!keep+mask2:5 tele_slash0014!keep+brake=0,1+grav=1+fall=regular:5 end=dsdone2 #dscut2 tele_slash0013!keep+push=0,0,0:3 tele_slash0014!keep:2 tele_slash0015!keep:4 tele_slash0016!keep:3 tele_slash0008!keep+mask2:5 tele_slash0009!keep+brake=0,1+grav=1+fall=regular:5 end=dsdone #dsdone2 #dsdone";

    /// <summary>
    /// Returns the ordered list of drawing names spliced into "Seq Frames". A drawing's index is
    /// fixed by where it first appears: the built-in list first, then Drawings.Names, then the draw
    /// parts of each script in order.
    /// </summary>
    private static string[] Strip()
    {
        // The cache is valid only while the active script text matches the one it was built for,
        // so editing script.Value forces a rebuild.
        if (sharedDrawings != null && sharedFor == script.Value)
            return sharedDrawings;

        var drawings = new List<string>
        {
            "antic0000", "antic0001", "antic0002", "sting_shot0010", "tele_in0000", "tele_in0001", "tele_in0002", "tele_in0003", "tele_in0004",
            "jump0001", "fall0", "fall1", "fall2", "spin1", "spin3", "spin4", "spin5", "spin6", "spin7", "ball4", "somoutf", "somoutb",
            "ddcoil", "ddcock", "ddstandup", "stun0000", "stun0001", "stun0002", "stun0003", "stun0004", "stun0005", "stun0006", "stun0007", "stun0008",
            "flourish_idle0006", "flourish_idle0007", "flourish_idle0008", "attack_dash0000", "attack_dash0001", "attack_dash0002", "attack_dash0003", "attack_dash0004",
            "evade0000", "evade0001", "evade0002", "sting_shot0002", "sting_shot0003", "sting_shot0004",
            "throw_old0000", "throw_old0001", "throw_old0002", "throw_old0003", "throw_old0004", "step0", "step1", "block0004", "block0005",
            "flourish_idle0001", "flourish_idle0002", "flourish_idle0003", "flourish_idle0004", "flourish_idle0005",
            "sting_shot0005", "sting_shot0006", "sting_shot0007", "sting_shot0008", "sting_shot0009",
            "somersault0000", "somersault0001", "somersault0002", "somersault0003", "somersault0004"
        };
        // Contains keeps each name once, so a drawing listed twice still holds a single frame
        // slot.
        foreach (string d in Drawings.Names)
        {
            if (!drawings.Contains(d))
                drawings.Add(d);
        }

        // Every script that might be played is scanned, not only the active one, so switching
        // moves never needs a drawing that is absent from the strip.
        IEnumerable<string> scripts = Presets.Values
            .Concat(Flow.Entries.Values)
            .Concat(Flow.Links.Select(l => l.Bridge))
            .Concat(new[] { DPMove.Script, DashScript, DoubleSlashScript, Evade.Script(94f, 0.7f, "", true) });
        foreach (string text in scripts)
        {
            // %TELL% placeholders, with or without a :number suffix, are removed before parsing,
            // so the parser never sees them as beat words.
            foreach (Beat beat in Parse(Regex.Replace(text, "%TELL(:\\d+)?%", "")))
            {
                foreach (Part part in beat.Parts)
                {
                    if (part.Key == "draw" && !drawings.Contains(part.Drawing))
                        drawings.Add(part.Drawing);
                }
            }
        }
        // The active script is parsed as it is, without the %TELL% removal applied above.
        foreach (Beat beat in Parse(script.Value))
        {
            foreach (Part part in beat.Parts)
            {
                if (part.Key == "draw" && !drawings.Contains(part.Drawing))
                    drawings.Add(part.Drawing);
            }
        }

        // The key is stored before the array is returned, so the next call with unchanged script
        // text returns this same array.
        sharedFor = script.Value;
        return sharedDrawings = drawings.ToArray();
    }

    /// <summary>
    /// Filters names down to drawings the boss's own sprite library really has. With no library it
    /// returns the input unchanged. Each missing name is logged once per missingSaid set, because
    /// HashSet.Add returns false for a repeat.
    /// </summary>
    private static string[] Drawable(Kit k, string[] names)
    {
        tk2dSpriteAnimation library = Clips.OwnLibrary(k.Self);
        if (library == null)
            return names;

        var kept = new List<string>(names.Length);
        foreach (string name in names)
        {
            // The cast to object compares references and so skips Unity's overloaded null test on
            // the result.
            if ((object)Clips.FindDrawing(k.Self, library, name) != null)
                kept.Add(name);
            else if (missingSaid.Add(name))
                VespaPlugin.Log.LogError("sequence: a script names `" + name + "`, which is no drawing of hers (a misspelt drawing, or a part word Parse's list lacks): left out of her strip; its beat draws her first drawing");
        }
        return kept.ToArray();
    }

    /// <summary>
    /// Wires the move into the boss. The strip must exist before the "Seq Frames" splice, and every
    /// hitbox must be in the dictionary before the damage listeners and catchers are attached
    /// below.
    /// </summary>
    public override void Build(Kit k)
    {
        var live = new Runner();
        live.k = k;
        live.lab = this;
        Prepared(k);
        live.drawings = Drawable(k, Strip());
        // One segment at 60 fps, so each strip index lasts one sixtieth of a second of clip time.
        Clips.Splice(k.Self, "Seq Frames", 60f, false, new[] { new Clips.Segment { Drawings = live.drawings, Fps = 60f } });
        // A separate looping 12 fps clip of the three fall drawings, kept apart from the strip.
        Clips.Splice(k.Self, "Fall Loop", 12f, true, new[] { new Clips.Segment { Drawings = new[] { "fall0", "fall1", "fall2" }, Fps = 12f } });
        Needle.Make();

        // The inverted setting is passed to every polygon hitbox.
        bool noSpark = !Settings.WallSpark.Value;
        var hits = new Dictionary<string, GameObject>();
        // Dictionary keys are the names scripts use in hit=, wound= and similar parts; the string
        // argument is the object name, which can differ, as with "SlamLance" and "Slam Lance".
        hits["Stab"] = k.Hit("Stab", new Vector2(1.4f, -0.25f), new Vector2(4.4f, 0.8f), 2, true);
        hits["Lance"] = k.HitPoly("Lance", LancePoints, 2, true, noSpark);
        hits["SlamLance"] = k.HitPoly("Slam Lance", LancePoints, 2, true, noSpark);
        hits["SlamGround"] = k.Hit("Slam Ground", Vector2.zero, Vector2.one, 2, false);
        hits["SlamDive"] = LooseHit(k, "Slam Dive");
        hits["Upcut"] = k.Hit("Upcut", new Vector2(0.6f, 0.6f), new Vector2(5.6f, 4.2f), 2, true);
        hits["BackCut"] = k.Hit("Back Cut", new Vector2(-2.6f, -0.4f), new Vector2(5f, 3.6f), 2, true);
        // The four Cut polygons pass 0 where most boxes above pass 2.
        hits["Cut 0008"] = k.HitPoly("Cut 0008", new[]
        {
            new Vector2(-4.66f, -2.2f), new Vector2(-4.08f, -2.23f), new Vector2(-3.17f, -2.02f), new Vector2(-2.17f, -1.67f),
            new Vector2(-0.52f, -0.98f), new Vector2(0.05f, -0.7f), new Vector2(0.86f, -0.14f), new Vector2(-2.77f, 0.86f),
            new Vector2(-3.27f, 0.61f), new Vector2(-4.2f, -0.11f), new Vector2(-4.64f, -0.58f), new Vector2(-5.1f, -1.5f)
        }, 0, true, noSpark);
        hits["Cut 0009"] = k.HitPoly("Cut 0009", new[]
        {
            new Vector2(-4.66f, -2.06f), new Vector2(-4.52f, -2.16f), new Vector2(-3.8f, -2.09f), new Vector2(-3.08f, -1.84f),
            new Vector2(-1.21f, 0.34f), new Vector2(-1.17f, 1.62f), new Vector2(-1.98f, 1.34f), new Vector2(-2.98f, 0.84f),
            new Vector2(-3.86f, 0.22f), new Vector2(-4.36f, -0.28f), new Vector2(-4.89f, -1.09f), new Vector2(-5.01f, -1.46f)
        }, 0, true, noSpark);
        hits["Cut 0013"] = k.HitPoly("Cut 0013", new[]
        {
            new Vector2(-4.34f, -2.22f), new Vector2(-3.66f, -2.25f), new Vector2(-2.81f, -2.09f), new Vector2(-1.59f, -1.56f),
            new Vector2(-1f, -1.12f), new Vector2(-0.31f, 2.19f), new Vector2(-1.69f, 1.56f), new Vector2(-2.56f, 1.03f),
            new Vector2(-3.5f, 0.31f), new Vector2(-4.12f, -0.31f), new Vector2(-4.53f, -0.88f), new Vector2(-4.81f, -1.5f)
        }, 0, true, noSpark);
        hits["Cut 0014"] = k.HitPoly("Cut 0014", new[]
        {
            new Vector2(-4.3f, -2.23f), new Vector2(-3.42f, -2.25f), new Vector2(-2.36f, -1.97f), new Vector2(-1.36f, -1.41f),
            new Vector2(-0.67f, -0.84f), new Vector2(-0.3f, -0.44f), new Vector2(0.2f, 0.28f), new Vector2(0.33f, 0.62f),
            new Vector2(-3.92f, -0.25f), new Vector2(-4.2f, -0.5f), new Vector2(-4.7f, -1.31f), new Vector2(-4.72f, -1.57f)
        }, 0, true, noSpark);
        hits["BackCutLow"] = k.Hit("Back Cut Low", new Vector2(-2.6f, 0f), new Vector2(5f, 2.8f), 2, true);
        hits["Spin"] = k.Hit("Spin", new Vector2(0.2f, 0.4f), new Vector2(3.2f, 3.2f), 2, true);
        hits["DP Spin"] = k.HitPoly("DP Spin", new[]
        {
            new Vector2(4.08f, 0.45f), new Vector2(4.06f, 0.75f), new Vector2(3.9f, 1.08f), new Vector2(3.58f, 1.41f),
            new Vector2(3.14f, 1.73f), new Vector2(2.58f, 2.04f), new Vector2(1.93f, 2.31f), new Vector2(1.21f, 2.55f),
            new Vector2(0.45f, 2.73f), new Vector2(-0.32f, 2.86f), new Vector2(-1.08f, 2.92f), new Vector2(-1.78f, 2.92f),
            new Vector2(-2.42f, 2.86f), new Vector2(-2.95f, 2.74f), new Vector2(-3.37f, 2.55f), new Vector2(-3.65f, 2.32f),
            new Vector2(-3.78f, 2.05f), new Vector2(-3.76f, 1.75f), new Vector2(-3.6f, 1.42f), new Vector2(-3.28f, 1.09f),
            new Vector2(-2.84f, 0.77f), new Vector2(-2.28f, 0.46f), new Vector2(-1.63f, 0.19f), new Vector2(-0.91f, -0.05f),
            new Vector2(-0.15f, -0.23f), new Vector2(0.62f, -0.36f), new Vector2(1.38f, -0.42f), new Vector2(2.08f, -0.42f),
            new Vector2(2.72f, -0.36f), new Vector2(3.25f, -0.24f), new Vector2(3.67f, -0.05f), new Vector2(3.95f, 0.18f)
        }, 0, true, noSpark);
        live.hits = hits;

        // A catcher is given only to listed names that exist here and are not null, so a name in
        // CatchBoxes with no matching box is skipped.
        foreach (var (name, type, flag) in CatchBoxes)
        {
            if (live.hits.TryGetValue(name, out GameObject box) && box != null)
                Catcher.Give(k, box, type, flag);
        }
        live.catchFsm = Catcher.GiveCatch(k);
        // Abs keeps the base scale positive even if the boss starts mirrored with a negative x
        // scale.
        live.baseScale = Mathf.Abs(k.Self.transform.localScale.x);
        live.fxLive = new Dictionary<string, Recipe.Player>();
        k.OnInterrupt(ChargeBlade.EndAll);
        live.heldSounds = new List<Sound.Playing>();
        live.swings = new List<Sound.Playing>();
        live.laterSfx = new List<(float, string, float, float)>();
        live.beats = new List<Beat>();
        live.anchor = Vector2.zero;
        live.t = 0f;
        live.aimTheta = 0f;
        live.floorY = 0f;
        // -1 means no beat has played yet.
        live.step = -1;
        live.mirror = 0;
        live.waitLand = false;
        live.passing = false;
        live.waitNear = -1f;
        live.woundBox = null;
        live.wounded = false;
        live.catchName = null;
        live.catchTime = 0.1f;

        // Marker offsets are local points, turned into markers through live.ToMarker; the "Slash"
        // and "Slash2" keys match the catch= names in DoubleSlashScript.
        var markers = new Dictionary<string, Vector2[]>
        {
            ["Spin"] = new[] { new Vector2(2.8f, 0.8f), new Vector2(-2.8f, 1.2f) },
            ["Slash"] = new[] { new Vector2(-5.05f, -1.6f) },
            ["Slash2"] = new[] { new Vector2(-4.77f, -1.6f) }
        };
        live.markerSets = new Dictionary<string, GameObject>();
        foreach (KeyValuePair<string, Vector2[]> set in markers)
            live.markerSets[set.Key] = Catcher.Markers(k, set.Key, set.Value.Select(live.ToMarker).ToArray());

        live.onHit = null;
        live.jumpTo = null;
        live.hitJump = false;
        live.beatShown = 0;
        live.onHurt = null;
        live.hurtLanded = false;
        live.flipSame = false;
        live.woundLanded = false;
        live.syncHeld = -1;
        live.syncHits = new List<GameObject>();
        // Every hitbox, including the slam ones, reports hero hits to OnStruck.
        foreach (GameObject box in live.hits.Values)
        {
            DamageHero damage = box.GetComponent<DamageHero>();
            if ((object)damage != null && damage.OnDamagedHero != null)
                damage.OnDamagedHero.AddListener(live.OnStruck);
        }

        live.slamArmed = false;
        live.slamWhole = false;
        live.slamFrame = -1;
        // The three slam boxes also report to OnSlamStruck, on top of OnStruck. Indexing cannot
        // miss, because these keys were added above.
        foreach (string name in new[] { "SlamLance", "SlamGround", "SlamDive" })
        {
            DamageHero damage = live.hits[name].GetComponent<DamageHero>();
            if ((object)damage != null && damage.OnDamagedHero != null)
                damage.OnDamagedHero.AddListener(live.OnSlamStruck);
        }

        live.lockedAim = Vector3.zero;
        // NaN marks these values as unset. Comparisons with NaN are always false, so readers have
        // to test float.IsNaN and not compare.
        live.lockLine = float.NaN;
        live.seatNow = Vector2.zero;
        live.clampYMin = float.NaN;
        live.shotSteepest = -1f;
        live.thrownNeedle = null;
        live.needleRestX = float.NaN;
        live.needleHit = false;
        live.thrownDir = Vector2.right;
        live.aimElev = 0f;
        live.airThrowDeg = float.NaN;
        live.wallInto = 1f;
        live.needleBrakeOn = false;
        live.pullOn = false;
        live.oneWhoosh = false;
        live.needleAt = 0f;
        live.needleRunFor = 0.2f;
        live.stuckAt = -1f;
        // Positive infinity means no air time has been recorded yet.
        live.airAt = float.PositiveInfinity;
        live.catchPoint = null;
        live.pullStuck = "";
        live.pullAir = "";

        // Fall and land are named from RunName, so each state of this move gets its own distinct
        // name.
        FsmState run = S(k, RunName);
        FsmState fall = S(k, RunName + " Fall");
        FsmState land = S(k, RunName + " Land");
        Run = run;

        live.fallAdded = false;
        live.endSeam = null;
        live.idleNow = false;
        live.guardDist = -1f;
        live.guardFirst = 1f;
        live.guardBrake = 1f;
        live.guardCut = false;
        live.laterFlash = new List<(float, float, float)>();
        live.flipHangDue = false;
        live.lungeSpeed = 0f;
        live.lungeOn = false;
        live.lungeCut = false;
        live.lungeCutTo = null;
        // Sets of part-key words of the kind the scripts use (push, grav, brake, hit, lunge,
        // wound).
        live.LungeEnds = new HashSet<string> { "push", "brake", "stop", "reb", "carry", "grav", "som", "flip", "flash", "tp", "slow", "held" };
        live.HarmStarts = new HashSet<string> { "hit", "wound", "woundnow", "sting", "needle", "lunge", "carc" };
        live.seatBack = false;
        live.laid = false;
        live.laidKinematic = false;
        live.flashTo = Vector2.zero;
        live.sethStep = false;

        // Run plays the beats: Enter and Exit bracket it, and Tick advances it on each update.
        Code(run, "the sequence's beats at the game's own time", live.Enter, live.Exit);
        run.AddAction(new Do { What = "", Update = live.Tick });
        Then(run, fall);
        // The "SEQ IDLE NOW" event goes straight to land and skips the fall state.
        run.AddTransition("SEQ IDLE NOW", land.Name);

        Code(fall, "upright; down to the floor in her falling drawings if she is in the air", live.FallEnter, null);
        // Waits until she is grounded; the failsafe of 2.5 bounds the wait if she never lands.
        fall.AddAction(new UntilLanded { K = k, Failsafe = 2.5f });
        Then(fall, land);

        Code(land, "stopped", live.LandEnter, null);
        End(k, land);

        // Interrupt handlers are registered in order: ChargeBlade.EndAll, then Interrupted, then
        // Cleared.
        k.OnInterrupt(live.Interrupted);
        k.Health.OnDeath += live.Died;
        // OnGone calls Gone on both disable and destroy, so Gone has to stand being called twice.
        k.Self.AddComponent<OnGone>().Do = live.Gone;
        run.AddAction(new Do { What = "", Enter = live.GuardEnter, Exit = live.GuardExit });
        k.OnInterrupt(live.Cleared);
        run.AddAction(new Catcher.Hear { Caught = live.Caught });
        First = run;
    }

    /// <summary>
    /// Returns how long the hero stays invulnerable: 0 when there is no hero, no state, or no
    /// invulnerability. Otherwise it reads two private fields through Harmony's Traverse and adds
    /// them, with each one clamped at zero first.
    /// </summary>
    internal static float HeroInvulnerableLeft()
    {
        HeroController hero = HeroController.instance;
        if (hero == null || hero.cState == null || !hero.cState.invulnerable)
            return 0f;

        Traverse fields = Traverse.Create(hero);
        return Mathf.Max(0f, fields.Field("invulnerableFreezeDuration").GetValue<float>())
             + Mathf.Max(0f, fields.Field("invulnerableDuration").GetValue<float>());
    }

    /// <summary>
    /// Yields beat tokens that spread a frame count over 4 × turns ball poses, giving the remainder
    /// to the first poses. For example, frames 10 and turns 1 give each 2 and extra 2, so the
    /// forward order yields spin5:3, spin3:3, spin1:2, ball4:2. With fewer frames than poses the
    /// later poses get 0 frames.
    /// </summary>
    internal static IEnumerable<string> BallTurns(int frames, bool forward, int turns = 1)
    {
        string[] balls = forward ? new[] { "spin5", "spin3", "spin1", "ball4" } : new[] { "spin1", "spin3", "spin5", "ball4" };
        int poses = 4 * turns;
        int each = frames / poses;
        int extra = frames - each * poses;
        for (int i = 0; i < poses; i++)
            yield return $"{balls[i % 4]}!keep:{each + (i < extra ? 1 : 0)}";
    }

    /// <summary>
    /// Solves dy = vy·t − g·t²/2 for the launch speed. For example, t 0.5, dy 2 and g 10 give (2 +
    /// 1.25) / 0.5 = 6.5, which rises exactly 2 in 0.5. A t of zero has no answer.
    /// </summary>
    private static float LaunchVy(float t, float dy, float g)
    {
        return (dy + g * t * t * 0.5f) / t;
    }

    /// <summary>
    /// Sum of brake¹ … brake^steps times dt: the distance a unit speed covers when it is multiplied
    /// by brake before each step's move. For example, brake 0.5, steps 2 and dt 1 give 0.5 + 0.25 =
    /// 0.75. A brake of 1 makes the divisor zero.
    /// </summary>
    private static float BrakeTravel(float brake, int steps, float dt)
    {
        return brake * (1f - Mathf.Pow(brake, steps)) / (1f - brake) * dt;
    }

    internal static bool LightOn(GameObject h)
    {
        return Catcher.Light(h, true);
    }

    internal static void LightOff(GameObject h)
    {
        if (h != null)
            Catcher.Light(h, false);
    }

    /// <summary>
    /// Signed angle from the drawing's arc to the aim, wrapped to −180…180. The arc rises by
    /// ArcRises[drawing] degrees (0 if the drawing is not listed) and is mirrored to 180 − rise
    /// when facing left. For example, rise 30 and aim (0,1) give 60 facing right and −60 facing
    /// left.
    /// </summary>
    internal static float ArcAimOff(string drawing, Vector2 aim, float side)
    {
        float rise = ArcRises.TryGetValue(drawing, out float r) ? r : 0f;
        float angle = Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg;
        float arc = side > 0f ? rise : 180f - rise;
        return Mathf.DeltaAngle(0f, angle - arc);
    }

    /// <summary>
    /// Same arithmetic as ArcAimOff, kept under its own name for aerial use.
    /// </summary>
    internal static float ArcAimOffAir(string drawing, Vector2 aim, float side)
    {
        float rise = ArcRises.TryGetValue(drawing, out float r) ? r : 0f;
        float angle = Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg;
        float arc = side > 0f ? rise : 180f - rise;
        return Mathf.DeltaAngle(0f, angle - arc);
    }

    /// <summary>
    /// Same arithmetic as ArcAimOff, kept under its own name for throws.
    /// </summary>
    internal static float ArcAimOffThrow(string drawing, Vector2 aim, float side)
    {
        float rise = ArcRises.TryGetValue(drawing, out float r) ? r : 0f;
        float angle = Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg;
        float arc = side > 0f ? rise : 180f - rise;
        return Mathf.DeltaAngle(0f, angle - arc);
    }

    /// <summary>
    /// Null when the beat has no draw part.
    /// </summary>
    private static string FirstDrawing(Beat b)
    {
        return b.Parts.FirstOrDefault(q => q.Key == "draw")?.Drawing;
    }

    /// <summary>
    /// Steps vertical motion with speed updated before position. From step hangFrom on, speed is
    /// first scaled by hangBrakeY and gravity by hangGravity. For example, vy 10, g 10, dt 0.1, two
    /// steps with no hang: speeds 9 then 8, rise 0.9 + 0.8 = 1.7.
    /// </summary>
    private static float FlipRise(float vy, int flipSteps, int hangFrom, float hangBrakeY, float g, float hangGravity, float dt)
    {
        float rise = 0f;
        for (int i = 0; i < flipSteps; i++)
        {
            bool hanging = i >= hangFrom;
            if (hanging)
                vy *= hangBrakeY;
            vy -= g * (hanging ? hangGravity : 1f) * dt;
            rise += vy * dt;
        }
        return rise;
    }

    private static bool Draws(Beat q, string drawing)
    {
        return q.Parts.Any(r => r.Key == "draw" && r.Drawing == drawing);
    }

    private static bool LandsKeeping(Beat b)
    {
        // True only for a land part whose first argument is "keep"; a bare land part does not
        // count.
        return b.Parts.Any(q => q.Key == "land" && q.Args.Length != 0 && q.Args[0] == "keep");
    }

    /// <summary>
    /// One parsed beat word; Key says which kind, and Drawing is filled for draw parts.
    /// </summary>
    private sealed class Part
    {
        public Vector2? At;
        public Action Run;
        public string Key = "";
        public string[] Args = Array.Empty<string>();
        public string Drawing = "";
        public HashSet<string> Flags = new HashSet<string>();
    }

    private sealed class Beat
    {
        /// <summary>
        /// Frames defaults to 1 when a beat gives no count.
        /// </summary>
        public float Frames = 1f;
        public List<Part> Parts = new List<Part>();
    }

    /// <summary>
    /// Since is set back to true at every physics step, so code that clears it can tell whether a
    /// step has run since then.
    /// </summary>
    private sealed class Stepped : MonoBehaviour
    {
        public float Lo;
        public float Hi;
        public bool Since = true;

        private void FixedUpdate()
        {
            Since = true;
        }
    }

    /// <summary>
    /// Destroys Other together with the object this component sits on.
    /// </summary>
    private sealed class DestroyWith : MonoBehaviour
    {
        public GameObject Other;

        private void OnDestroy()
        {
            if (Other != null)
                Destroy(Other);
        }
    }

    /// <summary>
    /// Runs Do on disable and again on destroy. Destroying an enabled object calls both, so Do can
    /// run twice.
    /// </summary>
    private sealed class OnGone : MonoBehaviour
    {
        public Action Do;

        private void OnDisable()
        {
            Do?.Invoke();
        }

        private void OnDestroy()
        {
            Do?.Invoke();
        }
    }

    /// <summary>
    /// Waits After seconds of physics time, then multiplies the shot's velocity by Factor on every
    /// physics step until the shot is over or stuck. For example, After 0.05 at a step of 0.02
    /// counts 0.03, 0.01, −0.01, so braking starts on the third step; a Factor of 0.9 then leaves
    /// 0.9, 0.81, … of the speed.
    /// </summary>
    private sealed class NeedleBrakeAt : MonoBehaviour
    {
        public Shot Shot;
        public float Dir = 1f;
        public float Factor = 1f;
        public float After = -1f;
        private bool on;

        private void FixedUpdate()
        {
            if (Shot == null || Shot.Over || Shot.Stuck)
                return;
            // The countdown runs only while braking is off. The default After of −1 switches
            // braking on at the first step.
            if (!on && (After -= Time.fixedDeltaTime) <= 0f)
                on = true;
            if (on)
                Shot.Velocity *= Factor;
        }
    }
}
