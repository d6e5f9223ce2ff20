/*
 * Reads an editable text beat script and turns it into a list of beats. The static constructor
 * registers the shared shot entries and seam links in Flow, plus the ChargeLeap preset. Parse
 * first expands the %STOCK%, %STING%, %ENDLOW% and %ENDAIR% placeholders, then unrolls bracketed
 * repeats, then splits each token into a frame count and '+'-joined parts. Constants and
 * registered entries stay unexpanded text until Parse runs, so their placeholders resolve at that
 * point. ShotLine and StingLine turn a target into an aim point that keeps to the steepest allowed
 * throw, and StageNow and InView read the arena and the camera.
 */
using BepInEx.Configuration;
using GlobalEnums;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Vespa.Boss.Moves;

partial class SequenceLab : Move
{
    /// <summary>
    /// Raw beat script from the config, bound in BindMore. Source falls back to a single antic beat
    /// when this is blank.
    /// </summary>
    protected static ConfigEntry<string> script;
    public static bool Holding;
    protected FsmState Run;
    /// <summary>
    /// Twelve rounds of three 3-frame fall drawings, so 108 frames of falling once Parse unrolls
    /// the brackets.
    /// </summary>
    internal const string FallLoop = "[ fall0!keep+near=0.25:3 fall1!keep+near=0.25:3 fall2!keep+near=0.25:3 ]x12";
    internal const string RegularFallDown = "tele_in0004+rot=0+free+grav=1:3 " + FallLoop + " ";
    internal const string ChargeHopIn = "jump0000!keep+dust=0,big+push=11,23,1+grav=1+topbrake=0.78+sfx=mantis_lord_misc_jump_2+voice=charge.leap:5 jump0001!keep:5 ";
    /// <summary>
    /// The same tail as ChargeHopIn without its leading drawing, so a caller can put its own
    /// drawing in front of these parts.
    /// </summary>
    private const string ChargeHopInRest = "+dust=0,big+push=11,23,1+grav=1+topbrake=0.78+sfx=mantis_lord_misc_jump_2+voice=charge.leap:5 jump0001!keep:5 ";
    internal const float ChargeHopTravel = 2.98f;
    /// <summary>
    /// Identical to ChargeHopIn except for seam=charge.way. That seam matches the ChargeWay link
    /// registered in the static constructor.
    /// </summary>
    internal const string ChargeWay = "jump0000!keep+seam=charge.way+dust=0,big+push=11,23,1+grav=1+topbrake=0.78+sfx=mantis_lord_misc_jump_2+voice=charge.leap:5 jump0001!keep:5 ";
    internal const string ChargeWayStanding = "antic0000!keep:5 antic0001!keep:5 antic0002!keep:5 " + ChargeHopIn;
    internal const string ChargeCrouch = "antic0000!keep:5 antic0001!keep:5 antic0002!keep:5 ";
    internal const float LungeWallClear = 1.4f;
    internal const float WallCutBrake = 0.7f;
    internal const float StandaloneOfferTo = 13.5f;
    /// <summary>
    /// Frame count once unrolled: 1 + 30 × 2 + 3 = 64.
    /// </summary>
    internal const string ChargeLand = "antic0002!keep+face+slow=0:1 [ antic0002!keep+land:2 ]x30 antic0002!keep+sfx=Vespa_land,1.2,0.3:3 ";
    internal const string ChargeHang = "jump0002!keep:5 ";
    internal const string ChainedRecipe = "vespa.charge.chain";
    /// <summary>
    /// Names the same recipe as ChainedRecipe in its fx part.
    /// </summary>
    internal const string ChainedCharge = "fx=vespa.charge.chain,depth+voice=charge.call+sflash=0.32,0.15,30";
    /// <summary>
    /// Filled by the static constructor; ChargeLeap is the only entry set here.
    /// </summary>
    public static readonly Dictionary<string, string> Presets = new Dictionary<string, string>();
    private const string DoubleSlashFloorBridge = "tele_slash0015!keep+brake=0.7,1+grav=1+lock:3 tele_slash0016!keep:2 antic0002!keep+rot=0:2 antic0001!keep:2 tele_in0004!keep+rot=0:2";
    private const string DoubleSlashAirBridge = "tele_slash0015!keep+grav=0+brake=0.75,0.75+lock:3 tele_slash0016!keep:2 tele_in0004!keep+rot=0:6";
    private const string DoubleSlashAirFall = "tele_slash0015!keep+brake=0.7,1+grav=1+fall=regular:6";
    private const int CornerInFrames = 12;
    internal static float DashFireY = float.NaN;
    private ConfigEntry<float> stage;
    private const float ArcLaunch = 0.4f;
    private const float HopLiftX = 0.0579f;
    private const float HopLiftY = 0.2092f;
    private const float ExitClear = 4f;
    private static readonly Vector3 VolleyFoot = new Vector3(-0.15f, -2.03f, 0f);
    private static readonly Dictionary<string, float> ArcRises = new Dictionary<string, float>
    {
        ["tele_in0000"] = 8.6f, ["tele_in0001"] = 10.2f, ["tele_in0002"] = 14.7f, ["tele_in0003"] = 14.5f
    };
    internal const float StingNearest = 3f;
    /// <summary>
    /// Same shape as FallLoop but with the ddfall drawings and a wider near value of 0.3. It ends
    /// in a three-beat landing instead of handing off to fall=regular.
    /// </summary>
    private const string NoFollowFall = "[ ddfall0!keep+near=0.3:3 ddfall1!keep+near=0.3:3 ddfall2!keep+near=0.3:3 ]x12 " +
        "antic0002!keep+brake=0.7,1+sfx=Vespa_land,1.2,0.3:3 antic0001+push=0,0,0:3 antic0000:3";
    private static readonly (string name, MultihitTypes type, bool rehit)[] CatchBoxes =
    {
        ("Cut 0008", MultihitTypes.Spin, false), ("Cut 0009", MultihitTypes.Spin, false), ("Cut 0013", MultihitTypes.Spin, false), ("Cut 0014", MultihitTypes.Spin, false),
        ("DP Spin", MultihitTypes.Blade, true)
    };
    private static readonly Vector2[] LancePoints = { new Vector2(-0.26f, 0.67f), new Vector2(0.8f, -2f), new Vector2(4.43f, -0.48f) };
    private static readonly float[] SlamRows = { 16.433f, 11.085f, 11.085f, 9.0688f, 6.0459f, 3.0229f };
    private const int SlamStun = 30;
    private const int SlamRise = 5;
    /// <summary>
    /// The largest x among LancePoints, 4.43.
    /// </summary>
    private static readonly float SlamLanceTip = LancePoints.Max(p => p.x);
    /// <summary>
    /// The smallest x is -0.26, so this is 0.26.
    /// </summary>
    private static readonly float SlamLanceTop = -LancePoints.Min(p => p.x);
    private static string[] sharedDrawings;
    private static string sharedFor;
    private static readonly HashSet<string> missingSaid = new HashSet<string>();
    public override string Label => "Sequence Lab";
    public override string Event => "SEQUENCE LAB";
    public override string Kind => "workbench";
    protected override bool DefaultOn => false;
    public override float StageAt => 4f;
    /// <summary>
    /// Returns the configured script when it has any non-whitespace text, else a single 5-frame
    /// antic0000 beat.
    /// </summary>
    protected virtual string Source(Kit k) => !string.IsNullOrWhiteSpace(script.Value) ? script.Value : "antic0000:5";
    protected virtual string RunName => "Sequence";
    protected virtual void Prepared(Kit k) { }


    /// <summary>
    /// The charge slash's strike sequence. The charge argument names the effect that fxstop ends on
    /// the release beat. The sequence closes with fall=regular, so no landing is written here. The
    /// ChargeLeap preset passes vespa.charge.idle, the effect its first beat starts.
    /// </summary>
    internal static string ChargeStrikes(string charge) =>
        "tele_slash0004!keep:4 tele_slash0005!keep:4 tele_slash0006!keep:4 tele_slash0007!keep:2 " +
        $"tele_slash0007!keep+fxstop={charge}+sfx=hornet_needle_art_release_burst,1,1+voice=charge.strike:3 " +
        "tele_slash0008c!keep+carc=1:3 tele_slash0009c!keep:2 tele_slash0010!keep:3 tele_slash0011!keep:1 tele_slash0011!keep+sfx=hornet_needle_art_release_burst,1,1:1 " +
        "tele_slash0012!keep:2 tele_slash0013c!keep+carc=2,s6:3 tele_slash0014c!keep:2 tele_slash0014c!keep+push=-10,10,1+grav=1:6 fall=regular";

    /// <summary>
    /// Builds shared script text and registers it in Flow.Entries, Flow.Links and Presets. Each
    /// link is keyed to a seam name that scripts raise with seam=.
    /// </summary>
    static SequenceLab()
    {
        // One release beat of a sting shot. %STING% stays a placeholder that Parse later swaps for
        // Volley.StingPart. The pitch argument lands as the second sfx value.
        string Release(string pitch, string relock) =>
            "sting_shot0005+%STING%" + relock + "+fx=vespa.sting.puff.stay,turn+push=-7,0,0.6+sfx=lace_sword_02," + pitch + ",0.7";
        // Adds !keep after every sting_shotNNNN drawing that is followed by '+' or ':'. For
        // example, "sting_shot0005+%STING%" becomes "sting_shot0005!keep+%STING%".
        string Perched(string beats) => Regex.Replace(beats, @"(sting_shot\d{4})(?=[+:])", "$1!keep");

        string tell = "sting_shot0001!keep+aimto=0.4,-1,90,0+sfx=Vespa_talk_02,1.05,0.6:1 sting_shot0001!keep+aimto=0.7,-1,90,0:1 sting_shot0001!keep+aim=-1,90,0,spike,lock:1 %TELL% ";
        // Stored with %STOCK% and %ENDLOW% still unexpanded; they resolve whenever Parse reads
        // this entry.
        Flow.Entries["shoot.low"] = "%STOCK% " + Perched(Release("1.3", "")) + ":5 %ENDLOW%";
        Flow.Entries["shoot.air"] = "%STOCK% " + Perched(Release("1.3", "")) + ":5 %ENDAIR%";
        Flow.Links.Add(new Flow.Link
        {
            Key = "DPPeak", Seam = "dp.crest", Fixed = true,
            About = "The DP's top: the charge slash chained on its roll, else her air throw with Hornet inside its angles, else a coin, her air shot or her air throw (DPMove.Peak).",
            Script = (k, now) => DPMove.Peak(k, now)
        });
        Flow.Links.Add(new Flow.Link
        {
            Key = "VolleyCrossUp", Seam = "volley.cross", Fixed = true,
            About = "The aerial volley, on curl 1's last tuck (before shot 2): Hornet 4 u or more behind her, the tuck turns her and shots 2 and 3 go the other way.",
            Script = (k, now) => Volley.CrossUp(k)
        });
        Flow.Links.Add(new Flow.Link
        {
            Key = "VolleyGroundCrossUp", Seam = "volley.gcross", Fixed = true,
            About = "The grounded volley, out of her flip onto shot 3's line: Hornet 2 u or more behind her, she turns and shot 3 goes her way.",
            Script = (k, now) => Volley.GroundCrossUp(k)
        });
        string airOut = ":5 %ENDAIR%";
        string airRelease = Perched(Release("1.3", ""));
        Flow.Links.Add(new Flow.Link
        {
            Key = "DoubleSlashShot", Seam = "ds.end", Fixed = true,
            About = "After both cuts of her double slash miss, her air shot into her regular fall, every time (the floor shot near the floor only with FloorShot).",
            Script = (k, now) =>
            {
                // True when her feet are more than DoubleSlashAirFrom above the floor. Air is also
                // forced whenever FloorShot is off.
                bool high = k.FeetY > k.Floor + Flow.DoubleSlashAirFrom.Value;
                bool air = high || !DoubleSlashMove.FloorShot;
                // On a hit, only a high position gets a follow-up (the braked air fall); a low one
                // returns null.
                if (now.Hurt)
                {
                    return high ? DoubleSlashAirFall : null;
                }
                // Flow.Entries is looked up each time this runs, not when the link is built, so a
                // later change to the entry is picked up.
                return air ? DoubleSlashAirBridge + " " + Flow.Entries["shoot.air"] : DoubleSlashFloorBridge + " " + Flow.Entries["shoot.low"];
            }
        });
        Flow.Links.Add(new Flow.Link
        {
            Key = "ChargeWay", Seam = "charge.way", Fixed = true,
            About = "The chained charge slash, before its hop: Hornet more than 10 u off, her step in, then the hop; under 3 u, her evade, then the hop; else the hop at once.",
            Script = (k, now) => ChargeSlash.Way(k)
        });
        Flow.Links.Add(new Flow.Link
        {
            Key = "DoubleSlashChargeFall", Seam = "ds.chargefall", Fixed = true,
            About = "Both cuts of her double slash missed with her charge lit, up in the air: her regular fall into the chained landing and the charge slash.",
            Script = (k, now) => DoubleSlashMove.ChargeFall(k)
        });
        Flow.Links.Add(new Flow.Link
        {
            Key = "DoubleSlashCharge", Seam = "ds.recock", Fixed = true,
            About = "Cut 1 of her double slash missed: with Hornet unhurt and within the aimed hop's reach of where she'll land, on the charge slash's roll, her charge lit on the re-cock; both missed, the hop aimed at Hornet and the charge slash's strikes.",
            Script = (k, now) => DoubleSlashMove.Recock(k, now)
        });
        Flow.Links.Add(new Flow.Link
        {
            Key = "DashJumpShot", Seam = "dd.gather", Into = "shoot.air", Fixed = true,
            About = "Her grounded dash, then her jump into another aerial dash or a shot. At her gather, if Hornet's beyond the second dash's reach (17 u along it) or too far over its path (AirDashAbandonAbove), her shot instead.",
            Bridge = "ddspin6!keep+grav=0+brake=0.75,0.75+lock:6 somoutb!keep:2 tele_in0004!keep+rot=0:2",
            Gate = (k, now) => !now.Hurt && DashMove.AirDashOut(k)
        });
        Flow.Links.Add(new Flow.Link
        {
            Key = "DashHitQuickOff", Seam = "dd.hit", Fixed = true,
            About = "Her floor lunge's hit, held through Hornet's freeze, then her quick off into her rest.",
            Gate = (k, now) => now.Hurt,
            Script = (k, now) => "reb=1:1 " + QuickOff.Spring
        });
        Flow.Links.Add(new Flow.Link
        {
            Key = "AerialDashHitQuickOff", Seam = "dd.air", Fixed = true,
            About = "Her aerial dash's hit, held through Hornet's freeze, then her quick off into her rest.",
            Gate = (k, now) => now.Hurt,
            Script = (k, now) => "reb=1:1 " + QuickOff.Spring
        });
        Flow.Links.Add(new Flow.Link
        {
            Key = "AerialDashShot", Seam = "dd.air", Fixed = true,
            About = "Her aerial dash missed: from her cone her flat body, a hang as she turns upright, her regular wind-up, a shot from the air.",
            Gate = (k, now) => !now.Hurt,
            Script = (k, now) => AerialDashMiss(k, now, tell, airRelease, airOut)
        });
        // Starts the vespa.charge.idle effect on its first beat; the ChargeStrikes call at the end
        // stops that same effect.
        Presets["ChargeLeap"] = "flourish_idle0006+face+fx=vespa.charge.idle,depth+voice=charge.call:5 flourish_idle0007!keep:5 flourish_idle0008!keep:5 " +
            "flourish_idle0006!keep:5 flourish_idle0007!keep:5 flourish_idle0008!keep:5 flourish_idle0006!keep:5 flourish_idle0007!keep:4 " +
            "flourish_idle0007!keep+sflash=0.32,0.15:1 flourish_idle0008!keep:5 flourish_idle0006!keep:5 " +
            ChargeWayStanding + ChargeHang + ChargeStrikes("vespa.charge.idle");
    }

    /// <summary>
    /// Mostly true. It is false for conduct_bees drawings while ConductFacesRight is off, and for
    /// tele_slash drawings numbered 3 or higher. The number is the run of digits after the
    /// ten-letter prefix: tele_slash0002 gives 2 and true, tele_slash0008c gives 8 and false. A
    /// tele_slash drawing with no digits gives true.
    /// </summary>
    private static bool DrawnRight(string d) => d.StartsWith("conduct_bees") && !NeedleConduction.ConductFacesRight ? false
        : !d.StartsWith("tele_slash") || !int.TryParse(new string(d.Substring(10).TakeWhile(char.IsDigit).ToArray()), out int i) || i < 3;

    protected override void BindMore(ConfigFile c)
    {
        script = c.Bind(Section, "Script", "", "");
        BindStage(c);
    }

    private static bool InView(Vector2 at)
    {
        Camera cam = Camera.main;
        if (cam == null)
        {
            return true;
        }

        // Depth equal to minus the camera's z makes the viewport corners land on the world plane z
        // = 0.
        float depth = -cam.transform.position.z;
        Vector3 low = cam.ViewportToWorldPoint(new Vector3(0f, 0f, depth));
        Vector3 high = cam.ViewportToWorldPoint(new Vector3(1f, 1f, depth));
        // Keeps a margin of 1.5 from each side and 2.5 from the top, with none at the bottom. A
        // missing camera counts as in view.
        return at.x > low.x + 1.5f && at.x < high.x - 1.5f && at.y > low.y && at.y < high.y - 2.5f;
    }

    protected void BindStage(ConfigFile c) => stage = F(c, "StageForFilm", -1f, "Films only: before each run she is put " +
        "this far from Hornet, on her side, on the floor (a jump cut). Below 0: she starts where she stands.");
    protected virtual bool StagesOnRun => true;
    protected virtual bool KeepsMotionOnRun => false;

    /// <summary>
    /// Jump-cuts her onto the floor stage units from Hornet, on the side she already stands on. If
    /// that point is within 1.2 of either wall, the other side is used. For example, with Hornet at
    /// x 10, her at 5, stage 6 and Left 3: 10 − 6 = 4 is under 4.2, so she goes to 16.
    /// </summary>
    protected void StageNow(Kit k)
    {
        if (stage == null || stage.Value < 0f)
        {
            return;
        }

        // Standing level with Hornet counts as her left side.
        float side = k.Self.transform.position.x <= k.HeroPos.x ? -1f : 1f;
        float at = k.HeroPos.x + side * stage.Value;
        if (at < k.Left + 1.2f || at > k.Right - 1.2f)
        {
            at = k.HeroPos.x - side * stage.Value;
        }
        k.PlaceOnFloor(at);
    }

    internal static bool HeroAirborne(Kit k)
    {
        HeroController hero = HeroController.instance;
        // The height test stands on its own. If Hornet's feet are more than 2.6 above the floor,
        // the result is true even when the controller is missing or reports ground.
        return hero != null && !hero.cState.onGround || k.HeroPos.y - k.Floor > 2.6f;
    }

    /// <summary>
    /// Returns aim unchanged when the downward angle from from to aim is no steeper than
    /// AimSteepest. Otherwise it keeps aim's height and slides x outward until the line sits
    /// exactly on the limit. For example, with a limit of 45, from (0,0) and aim (1,−4), the wanted
    /// angle is about 76, so the result is (4,−4). wanted reports the unclamped angle, measured
    /// below the horizontal.
    /// </summary>
    internal static Vector3 ShotLine(Vector2 from, Vector3 aim, float facing, out float wanted)
    {
        float ax = aim.x - from.x, ay = aim.y - from.y;
        float limit = NeedleThrow.AimSteepest;
        wanted = Mathf.Atan2(-ay, Mathf.Abs(ax)) * Mathf.Rad2Deg;
        if (wanted <= limit)
        {
            return aim;
        }
        // When the target is almost straight above or below, facing picks the side.
        float side = Mathf.Abs(ax) > 0.05f ? Mathf.Sign(ax) : facing;
        return new Vector3(from.x + side * -ay / Mathf.Tan(limit * Mathf.Deg2Rad), aim.y, aim.z);
    }

    /// <summary>
    /// Aims the sting, whose tip sits 1.5 × scale.x along the arm and 0.48 × scale.y below it,
    /// mirrored by side. The arm angle is chosen so the line from the tip, not from the pivot,
    /// passes through aim. The returned point lies on that line. pushed marks a point moved out to
    /// 3 units from the tip. behind marks a target the tip cannot line up with. wanted reports the
    /// chosen angle, or 90 when behind.
    /// </summary>
    internal static Vector3 StingLine(Vector2 pivot, Vector2 scale, Vector3 aim, float facing, out float wanted, out bool pushed, out bool behind, float steepest = -1f)
    {
        float side = Mathf.Abs(aim.x - pivot.x) > 0.05f ? Mathf.Sign(aim.x - pivot.x) : (facing >= 0f ? 1f : -1f);
        float limit = steepest >= 0f ? steepest : NeedleThrow.AimSteepest;
        float sx = Mathf.Abs(scale.x), sy = Mathf.Abs(scale.y);
        Vector2 Sting(float deg)
        {
            float rad = deg * Mathf.Deg2Rad;
            return pivot + new Vector2(side * (1.5f * sx * Mathf.Cos(rad) - 0.48f * sy * Mathf.Sin(rad)), -1.5f * sx * Mathf.Sin(rad) - 0.48f * sy * Mathf.Cos(rad));
        }
        Vector2 Dir(float deg)
        {
            float rad = deg * Mathf.Deg2Rad;
            return new Vector2(side * Mathf.Cos(rad), -Mathf.Sin(rad));
        }
        float d = ((Vector2)aim - pivot).magnitude;
        wanted = Mathf.Atan2(-((Vector2)aim - pivot).y, ((Vector2)aim - pivot).x * side) * Mathf.Rad2Deg;
        // Clamps the forward distance to zero, so a target behind her reads as straight up or
        // straight down.
        float ahead = Mathf.Atan2(-((Vector2)aim - pivot).y, Mathf.Max(0f, ((Vector2)aim - pivot).x * side)) * Mathf.Rad2Deg;
        ahead = Mathf.Clamp(ahead, -89f, 89f);
        float onLine = float.NaN;

        if (d > 0.48f * sy)
        {
            // Tilt corrects for the tip sitting below the arm line. For example, with scale.y 1
            // and a distance of 4, tilt is asin(0.12), about 6.9, so a wanted angle of 20 gives an
            // arm angle of about 13.1.
            float tilt = Mathf.Asin(0.48f * sy / d) * Mathf.Rad2Deg;
            float deg = wanted - tilt;
            // The solution only counts when the target lies beyond the tip along the line; here 4
            // × cos 6.9 is about 3.97, which is more than 1.5.
            if (deg >= -89f && deg <= 89f && d * Mathf.Cos(tilt * Mathf.Deg2Rad) > 1.5f * sx)
            {
                onLine = deg;
            }
        }
        behind = float.IsNaN(onLine);
        wanted = behind ? 90f : onLine;
        pushed = false;
        if (behind)
        {
            // With no line through the target, the throw goes 3 units out at the forward angle,
            // capped at the limit.
            float deg = Mathf.Min(ahead, limit);
            pushed = true;
            Vector2 p = Sting(deg) + Dir(deg) * 3f;
            return new Vector3(p.x, p.y, aim.z);
        }
        if (onLine > limit)
        {
            float eb = limit * Mathf.Deg2Rad;
            Vector2 stingAt = Sting(limit);
            // Length along the capped line needed to reach aim's height, never less than 3. pushed
            // is set only when that floor of 3 was used.
            float back = Mathf.Max(3f, (stingAt.y - aim.y) / Mathf.Sin(eb));
            pushed = back <= 3.0001f;
            Vector2 p = stingAt + Dir(limit) * back;
            return new Vector3(p.x, p.y, aim.z);
        }
        // A target at least 3 units from the tip is hit exactly; a nearer one is pushed out to 3
        // units along the same line.
        if (((Vector2)aim - Sting(onLine)).magnitude >= 3f)
        {
            return aim;
        }
        pushed = true;
        Vector2 q = Sting(onLine) + Dir(onLine) * 3f;
        return new Vector3(q.x, q.y, aim.z);
    }

    /// <summary>
    /// Wind-up whose frames always add up to the charge. The charge is ChargeSetting × 60, rounded,
    /// at least 25, with 0.55 used when no setting exists. Four 5-frame beats come first, then
    /// sting_shot0004 holds for the remaining charge − 20 frames, split into 5 and the rest. For
    /// example, 0.55 gives 33, so the tail is 5 + 8. first, when given, is added as an extra part
    /// on the first beat.
    /// </summary>
    internal static string StockWindup(string first = "") =>
        $"sting_shot0000+voice=shot.windup{(first.Length > 0 ? "+" + first : "")}:5 " +
        $"sting_shot0001!keep+{Volley.LockPart}+aimto=1,-1,90,0:5 sting_shot0002!keep:5 " +
        $"sting_shot0003!keep+aim=-1,90,0,spike,lock:5 sting_shot0004!keep+aim=-1,90,0,spike,lock:{Mathf.Min(5, Mathf.Max(25, Mathf.RoundToInt((StingerShot.ChargeSetting?.Value ?? 0.55f) * 60f)) - 25 + 5)} " +
        (Mathf.Max(25, Mathf.RoundToInt((StingerShot.ChargeSetting?.Value ?? 0.55f) * 60f)) - 25 + 5 > 5 ?
        $"sting_shot0004!keep:{Mathf.Max(25, Mathf.RoundToInt((StingerShot.ChargeSetting?.Value ?? 0.55f) * 60f)) - 25 + 5 - 5} " : "");

    /// <summary>
    /// Turns script text into beats. Placeholders are replaced first so that their text also goes
    /// through bracket unrolling and tokenising.
    /// </summary>
    private static List<Beat> Parse(string src)
    {
        if (src.Contains("%STOCK"))
        {
            // %STOCK% calls StockWindup with no argument, and %STOCK:x% passes x as its first-beat
            // part.
            src = Regex.Replace(src, @"%STOCK(?::([^%]*))?%", m => StockWindup(m.Groups[1].Value));
        }

        if (src.Contains("%STING%"))
        {
            src = src.Replace("%STING%", Volley.StingPart);
        }
        if (src.Contains("%ENDLOW%"))
        {
            src = src.Replace("%ENDLOW%", "sting_shot0009!keep+rotby=0.5+seam=end:10 antic0002!keep+rot=0:5 antic0001:4 antic0000:5");
        }
        if (src.Contains("%ENDAIR%"))
        {
            src = src.Replace("%ENDAIR%", "sting_shot0005!keep+seam=end:1 fall=regular");
        }
        var flat = new List<string>();
        var stack = new Stack<List<string>>();
        var current = flat;
        // Tokens are split on any whitespace. "[" opens a group, and "]xN" closes it into the
        // enclosing list N times. For example, "[ a:1 b:1 ]x2" gives a b a b, and N = 0 drops the
        // group. A "]x" token that fails to parse, or comes with no open group, is kept as an
        // ordinary token.
        foreach (string raw in src.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (raw == "[")
            {
                stack.Push(current);
                current = new List<string>();
            }
            else if (raw.StartsWith("]x") && stack.Count > 0 && int.TryParse(raw.Substring(2), out int n))
            {
                List<string> group = current;
                current = stack.Pop();
                for (int i = 0; i < n; i++)
                {
                    current.AddRange(group);
                }
            }
            else
            {
                current.Add(raw);
            }
        }
        var beats = new List<Beat>();
        foreach (string item3 in flat)
        {
            // A '#' marker becomes a zero-frame label beat.
            if (item3.StartsWith("#"))
            {
                beats.Add(new Beat { Frames = 0f, Parts = { new Part { Key = "label", Args = new[] { item3.Substring(1) } } } });
                continue;
            }
            var beat = new Beat();
            string text = item3;
            // The last colon is used, so ':' inside part arguments before it is allowed. Frame
            // counts under 1 are raised to 1. A token with no parsable count, such as
            // "fall=regular", keeps Beat's default frames.
            int colon = item3.LastIndexOf(':');
            if (colon > 0 && float.TryParse(item3.Substring(colon + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float frames))
            {
                beat.Frames = Mathf.Max(1f, frames);
                text = item3.Substring(0, colon);
            }
            foreach (string raw2 in text.Split('+'))
            {
                var part = new Part();
                // A part is key=args when it contains '=' after its first character, with the args
                // split on commas. A bare word from the list becomes a key with no args. Anything
                // else is a drawing.
                int eq = raw2.IndexOf('=');
                if (eq > 0)
                {
                    part.Key = raw2.Substring(0, eq);
                    part.Args = raw2.Substring(eq + 1).Split(',');
                }
                else if (raw2 == "hide" || raw2 == "smooth" || raw2 == "sting" || raw2 == "needle" || raw2 == "land" || raw2 == "idlenow" || raw2 == "faceheld" || raw2 == "nofall" || raw2 == "grab" || raw2 == "here" || raw2 == "mask2" || raw2 == "steep" || raw2 == "end" || raw2 == "lock" || raw2 == "sync" || raw2 == "syncall" || raw2 == "woundnow" || raw2 == "snap" || raw2 == "face" || raw2 == "free" || raw2 == "sfxcut" || raw2 == "aimread" || raw2 == "dust" || raw2 == "windup")
                {
                    part.Key = raw2;
                }
                else
                {
                    part.Key = "draw";
                    // Drawing syntax is name!flag!flag@x,y. The name gets its flags, and @ gives
                    // an offset. A missing or unparsable y is 0, and an unparsable x becomes 0
                    // through TryParse.
                    string[] at = raw2.Split('@');
                    string[] flags = at[0].Split('!');
                    part.Drawing = flags[0];
                    for (int i = 1; i < flags.Length; i++)
                    {
                        part.Flags.Add(flags[i]);
                    }
                    if (at.Length > 1)
                    {
                        string[] xy = at[1].Split('!')[0].Split(',');
                        float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float px);
                        float py = 0f;
                        if (xy.Length > 1)
                        {
                            float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out py);
                        }
                        part.At = new Vector2(px, py);
                    }
                }
                beat.Parts.Add(part);
            }
            beats.Add(beat);
        }
        return beats;
    }

    /// <summary>
    /// Builds an inactive trigger box that deals 2 damage to Hornet, on layer 22. It is switched
    /// off whenever the move is interrupted, and a DestroyWith on her object points at it.
    /// </summary>
    private static GameObject LooseHit(Kit k, string name)
    {
        var go = new GameObject("Hit " + name);
        go.SetActive(false);
        go.layer = 22;
        ((Collider2D)go.AddComponent<BoxCollider2D>()).isTrigger = true;
        DamageHero hit = go.AddComponent<DamageHero>();
        hit.damageDealt = 2;
        hit.hazardType = HazardType.NON_HAZARD;
        hit.canClashTink = false;
        Body.FillEvents(hit);
        k.OnInterrupt(() => { if (go != null) { go.SetActive(false); } });
        k.Self.AddComponent<DestroyWith>().Other = go;
        return go;
    }

    /// <summary>
    /// Reads argument i as an invariant-culture float, falling back to d when it is absent or
    /// unparsable.
    /// </summary>
    private static float Num(string[] a, int i, float d) => a.Length > i && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : d;

    /// <summary>
    /// The third argument "ds" takes DoubleSlashMove.LandPast; otherwise it is read as a number,
    /// defaulting to 5.35.
    /// </summary>
    private static float HopAcross(string[] a) => a.Length > 2 && a[2] == "ds" ? DoubleSlashMove.LandPast : Num(a, 2, 5.35f);

}
