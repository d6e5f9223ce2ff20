/*
 * Builds the boss's three-shot volley as one script string of beats, each written as
 * "drawing!flags+parts:frames" and separated by spaces, with every number formatted through N in
 * the invariant culture. BindMore binds the settings into static entries and copies the sting
 * break delay and cross box to StingerShot. Every builder reads the settings with fallbacks, so it
 * also runs before binding. Plan picks the form and the aerial way and stores them with the time
 * in planned; Source takes that plan once, or plans again when it is stale, then calls Grounded or
 * the aerial builders. Grounded and CurlVolley each also store a turned-about tail, which
 * GroundCrossUp or CrossUp hands out once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;


namespace Vespa.Boss.Moves;


/// <summary>
/// Source returns the script. Every field except two is static, so a plan or a stored tail is
/// shared by all instances.
/// </summary>
internal sealed class Volley : ScriptMove
{
    /// <summary>
    /// Read by StingPart and the aim properties; while these entries are still unbound they are
    /// null and the getters use the stock values.
    /// </summary>
    private static ConfigEntry<float> stingSpeed, stingGravity, stingAbove, stingFrom, stingAirOffset;
    /// <summary>
    /// Kept per instance; ApplyStings copies both to StingerShot's statics, clamped to zero or
    /// more, now and again on each change.
    /// </summary>
    private ConfigEntry<float> stingBreakFrom;
    private ConfigEntry<float> stingStuckCross;
    private static ConfigEntry<float> spotHighest;

    /// <summary>
    /// Ready-made endings in the same beat syntax the builders write: a held release drawing closed
    /// by seam=end, then fall=regular.
    /// </summary>
    internal const string AirEnding = "sting_shot0005!keep+seam=end:1 fall=regular";
    internal const string FloorEnding = "sting_shot0009!keep+rotby=0.5+seam=end:10 antic0002!keep+rot=0:5 antic0001:4 antic0000:5";

    private static ConfigEntry<string> form;
    private static ConfigEntry<bool> airDouble;
    private static ConfigEntry<float> airFallGravity, airFloorBrake, airStartAcross, curlHeight;
    private static ConfigEntry<int> airPost, curlWindFirst;
    private static ConfigEntry<float> gA1, gA2, gKb1, gKb2, gFb, gJu, gFg, gA3, gK3b, gK3u, gFlipBack, gFallG, gFallFrom;
    private static ConfigEntry<int> gGap, gTko, gFs, gFt, gAim, gPost;
    private static ConfigEntry<bool> gAimH;

    /// <summary>
    /// Flags for the wind-up's first beat when the aerial volley starts at her somersault's top:
    /// the same push=0,0,1 that Halt writes for a zero brake, which the AimBrake setting calls a
    /// dead stop.
    /// </summary>
    private const string TopFlags = "!keep+push=0,0,1";

    // The form and way the last plan chose, and when.
    private static (string, string, float)? planned;

    /// <summary>
    /// Grounded firing range in u. Plan fires at once when Hornet's distance is from 3 to 7
    /// inclusive, and otherwise brings her into that range first.
    /// </summary>
    internal const float GroundFrom = 3f;
    internal const float GroundTo = 7f;
    /// <summary>
    /// HopTo appears only in Plan's note text.
    /// </summary>
    internal const float HopTo = 7f;
    /// <summary>
    /// If the room behind her is under this many u, Plan and AerialWay treat the wall as close.
    /// </summary>
    internal const float NearWall = 5f;
    /// <summary>
    /// Aerial way from the floor: at 9 u or more a step comes first, and at 4 u or more she faces
    /// front.
    /// </summary>
    internal const float AirStepFrom = 9f;
    internal const float AirFrontFrom = 4f;
    /// <summary>
    /// How far, in u, she must be past Hornet along her facing before CrossUp (aerial) or
    /// GroundCrossUp (grounded) hands out its turned tail.
    /// </summary>
    internal const float AirTurnBehind = 4f;
    internal const float GroundTurnBehind = 2f;
    /// <summary>
    /// A planned way with this value is replaced by AerialWay's choice when the volley starts.
    /// </summary>
    internal const string OldRulesWay = "Rules";
    /// <summary>
    /// Written into each grounded floor release as plant=.
    /// </summary>
    internal const float ReleasePlant = 0.246f;
    /// <summary>
    /// Frames added to grounded shot 1's wind-up, cycled over cells 2 to 4 in chunks of at most
    /// five.
    /// </summary>
    internal const int GroundShot1ExtraHold = 8;

    /// <summary>
    /// Turned-about tails from the latest Grounded and CurlVolley builds; each build overwrites its
    /// tail, and handing a tail out clears it.
    /// </summary>
    private static string groundCrossTail;
    private static string crossTail;

    /// <summary>
    /// Per-shot aerial keys, filled in BindMore. Index 2 leaves the flip, brake and aim entries
    /// null, and AirShot never reads those for shot 3.
    /// </summary>
    private static readonly AirKeys[] air = new AirKeys[3];

    /// <summary>
    /// For each drawing, Item1 is the angle its art already shows and Item2 is a point in it. Curl
    /// subtracts Item1 from the wanted body angle to get the turn, and rotates Item2 by that turn
    /// to seat the cells along the flip.
    /// </summary>
    private static readonly Dictionary<string, (float, Vector2)> CurlPose = new()
    {
        ["sting_shot0003"] = (93.5f, new Vector2(0.043f, 0.232f)),
        ["sting_shot0004"] = (94f, new Vector2(0.044f, 0.237f)),
        ["sting_shot0005"] = (91.6f, new Vector2(-0.59f, 0.403f)),
        ["sting_shot0007"] = (99.6f, new Vector2(-0.655f, 0.436f)),
        ["somersault0003"] = (116.6f, new Vector2(0.195f, 0.047f)),
        ["somersault0002"] = (-132.4f, new Vector2(0.472f, 0.212f)),
        ["somersault0001"] = (-19.7f, new Vector2(0.026f, 0.534f)),
        ["somersault0004"] = (-10.2f, new Vector2(-0.22f, 0.412f)),
    };
    /// <summary>
    /// One somersault turn's cells in order; Curl repeats them once per turn.
    /// </summary>
    private static readonly string[] CurlTucks = { "somersault0003", "somersault0002", "somersault0001", "somersault0004" };
    /// <summary>
    /// Fallbacks by shot index when air[i] is unbound. AirFlip and AirAim have only two entries
    /// because only shots 1 and 2 flip and aim.
    /// </summary>
    private static readonly float[] AirAngle = { 75f, 15f, 1f };
    private static readonly float[] AirKickUp = { 8f, 2f, 0f };
    private static readonly int[] AirFlip = { 5, 4 };
    private static readonly int[] AirAim = { 4, 6 };
    /// <summary>
    /// Sound pitch per shot index, rising from shot to shot.
    /// </summary>
    private static readonly string[] AirPitch = { "1.3", "1.4", "1.5" };

    public override string Label => "Volley";
    public override string Event => "VOLLEY";
    public override string Kind => "her shot, three times";
    public override float StageAt => 10f;

    /// <summary>
    /// Each aim property falls back to its stock value while its entry is unbound.
    /// </summary>
    internal static float StingAirOffset =>
        stingAirOffset?.Value ?? 0f;

    internal static float StingAbove =>
        stingAbove?.Value ?? 1.05f;

    internal static float SpotHighest =>
        spotHighest?.Value ?? 8.75f;

    /// <summary>
    /// With the stock 1.05 this reads "lock=body,1.05".
    /// </summary>
    internal static string LockPart =>
        "lock=body," + StingAbove.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// With stock settings this yields "sting=34,0,lock,0.2,tick,0.04". The invariant culture keeps
    /// the decimal separator a dot whatever the system locale.
    /// </summary>
    internal static string StingPart
    {
        get
        {
            var c = CultureInfo.InvariantCulture;
            return
                $"sting={(stingSpeed?.Value ?? 34f).ToString("0.###", c)},0,lock," +
                $"{(stingGravity?.Value ?? 0.2f).ToString("0.###", c)},tick," +
                $"{(stingFrom?.Value ?? 0.04f).ToString("0.###", c)}";
        }
    }


    protected override void BindMore(ConfigFile c)
    {
        // Binds the base's and StingerShot's own settings before this move's.
        base.BindMore(c);
        StingerShot.Bind(c);

        // Hands the break delay and the stuck cross box on to the stings.
        void ApplyStings()
        {
            // Negative values are clamped to zero before they reach the stings.
            StingerShot.BreakFrom = Mathf.Max(0f, stingBreakFrom.Value);
            StingerShot.StuckCross = Mathf.Max(0f, stingStuckCross.Value);
        }

        stingSpeed = F(c, "StingSpeed", 34f,
            "Every shot of hers: her stings' speed (u/s). 34: her stock sting's.");
        stingFrom = F(c, "StingGravityFrom", 0.04f,
            "Every shot of hers: how long her stings fly straight before StingGravity starts " +
            "(s). 0.04 (two physics steps): level shots land from 7.5 to 27 u (from the start: " +
            "6 to 25.5; the room's extreme about 28.5 u); later costs the near shots (0.06: a " +
            "first shot from 8 u flies over Hornet's head). 0: from the release.");
        stingGravity = F(c, "StingGravity", 0.20f,
            "Every shot of hers: her stings' gravity, of the world's 60 u/s^2 (0: straight). " +
            "0.2: the Bone Spitter's with its 20 u/s; at that speed the turn is about 0.69 " +
            "degrees a physics step at level flight (0.25 at 16 u/s: 1.07).");
        stingAbove = F(c, "StingAimAbove", 1.05f,
            "Every aimed shot of hers: how far above Hornet's locked point (her column at chest " +
            "height) the stings aim and her body turns, one offset for every spot and distance " +
            "(u), set for StingSpeed and StingGravity. 1.05: their point between Hornet's horns, " +
            "about 0.97 u over her origin (her hurt box's top 0.75), at 34 u/s and gravity 0.2 " +
            "from StingGravityFrom. At 20 u/s and gravity 0.2, 1.25 still lands on a standing " +
            "Hornet, while a first shot from 8 u flies over her head from 1.35. 0: at her.");
        stingAirOffset = F(c, "StingAimAirOffset", 0f,
            "Where every aimed shot of hers aims at a Hornet in the air: this far over Hornet's " +
            "origin, the middle of her drawing (u; -0.14: her air hurt box's centre). On the " +
            "ground StingAimAbove applies.");
        stingBreakFrom = F(c, "StingBreakFrom", 0f,
            "How long after its release a sting of hers can be broken (s). 0: from the " +
            "release; the Spine Floater's spine waits 0.1.");
        stingStuckCross = F(c, "StingStuckCross", LungeWallClear,
            "A stuck sting's box across its shaft, at the middle of the part out of the " +
            "terrain, this long (u; half the sting's 2.83). Beside its own box along the " +
            "shaft. With it every crest's standing slash reaches a sting lying flat (without " +
            "it the Reaper's, Wanderer's and Architect's don't). 0: no cross box.");
        // Runs once both entries exist, and the two handlers run it again on each change, so
        // StingerShot holds the current values.
        ApplyStings();
        stingBreakFrom.SettingChanged += (_, _) => ApplyStings();
        stingStuckCross.SettingChanged += (_, _) => ApplyStings();
        spotHighest = F(c, "SpotHighest", 8.75f,
            "The highest her hops in to an air spot put her, her pivot over the floor (u). 8.75: " +
            "her top (at most 2.3 u over her pivot on a spot, her launch jump0001) 0.21 u under " +
            "the HUD's lowest edge (the tool ring under the silk spool, 11.26 u over the floor; " +
            "the camera's height never changes in her room). Her head meets the ceiling's " +
            "tips (13.1 u) at about 10.8-11.1 u.");

        // Which volley she takes: Mix (a coin), Grounded, or Aerial.
        form = c.Bind(Section, "Form", "Mix",
            new ConfigDescription("", new AcceptableValueList<string>("Mix", "Grounded", "Aerial")));

        // The aerial volley: three sting shots at fixed angles below level, toward where she faces.
        air[0] = new AirKeys
        {
            Angle = F(c, "AirShot1Angle", 75f,
                "The aerial volley: shot 1's fixed line, degrees below level, toward where she faces."),
            Pose = c.Bind(Section, "AirShot1PoseFrames", 3, new ConfigDescription("", new AcceptableValueRange<int>(1, 12))),
            KickBack = F(c, "AirShot1KickBack", 13f,
                "The aerial volley: shot 1's kick back (away from where she faces), u/s: her speed set to it at the release."),
            KickUp = F(c, "AirShot1KickUp", 8f,
                "The aerial volley: shot 1's kick up, u/s."),
            ArcGravity = F(c, "AirShot1ArcGravity", 0.5f,
                "The aerial volley: shot 1's gravity share through its arc (hers: 2 x the world's 60 u/s^2), set at the release."),
            GravityDelay = c.Bind(Section, "AirShot1GravityDelay", 0, new ConfigDescription("", new AcceptableValueRange<int>(0, 30))),
            Drag = F(c, "AirShot1Drag", 0.95f,
                "The aerial volley: shot 1's speed across kept each physics step through its " +
                "arc (1: none taken)."),
            FlipFrames = c.Bind(Section, "AirShot1FlipFrames", 5, new ConfigDescription("", new AcceptableValueRange<int>(1, 10))),
            FlipTurns = c.Bind(Section, "AirShot1FlipTurns", 1, new ConfigDescription("", new AcceptableValueRange<int>(1, 2))),
            AimBrake = F(c, "AirShot1AimBrake", 0.77f,
                "The aerial volley: shot 1's aim: her speed kept each physics step on both axes " +
                "from it to the next shot, her gravity off (0: a dead stop)."),
            AimFrames = c.Bind(Section, "AirShot1AimFrames", 4, new ConfigDescription("", new AcceptableValueRange<int>(1, 30))),
        };
        air[1] = new AirKeys
        {
            Angle = F(c, "AirShot2Angle", 15f,
                "The aerial volley: shot 2's fixed line, degrees below level, toward where she faces."),
            Pose = c.Bind(Section, "AirShot2PoseFrames", 3, new ConfigDescription("", new AcceptableValueRange<int>(1, 12))),
            KickBack = F(c, "AirShot2KickBack", 13f,
                "The aerial volley: shot 2's kick back (away from where she faces), u/s: her speed set to it at the release."),
            KickUp = F(c, "AirShot2KickUp", 2f,
                "The aerial volley: shot 2's kick up, u/s."),
            ArcGravity = F(c, "AirShot2ArcGravity", 0.5f,
                "The aerial volley: shot 2's gravity share through its arc (hers: 2 x the world's 60 u/s^2), set at the release."),
            GravityDelay = c.Bind(Section, "AirShot2GravityDelay", 0, new ConfigDescription("", new AcceptableValueRange<int>(0, 30))),
            Drag = F(c, "AirShot2Drag", 0.95f,
                "The aerial volley: shot 2's speed across kept each physics step through its " +
                "arc (1: none taken)."),
            FlipFrames = c.Bind(Section, "AirShot2FlipFrames", 4, new ConfigDescription("", new AcceptableValueRange<int>(1, 10))),
            FlipTurns = c.Bind(Section, "AirShot2FlipTurns", 1, new ConfigDescription("", new AcceptableValueRange<int>(1, 2))),
            AimBrake = F(c, "AirShot2AimBrake", 0.77f,
                "The aerial volley: shot 2's aim: her speed kept each physics step on both axes " +
                "from it to the next shot, her gravity off (0: a dead stop); with AirDoubleShot " +
                "on, none: her arc runs on."),
            AimFrames = c.Bind(Section, "AirShot2AimFrames", 6, new ConfigDescription("", new AcceptableValueRange<int>(1, 30))),
        };
        // Shot 3 binds no flip, brake or aim keys, because only the fall follows it.
        air[2] = new AirKeys
        {
            Angle = F(c, "AirShot3Angle", 1f,
                "The aerial volley: shot 3's fixed line, degrees below level, toward where she faces."),
            Pose = c.Bind(Section, "AirShot3PoseFrames", 3, new ConfigDescription("", new AcceptableValueRange<int>(1, 12))),
            KickBack = F(c, "AirShot3KickBack", 13f,
                "The aerial volley: shot 3's kick back (away from where she faces), u/s: her speed set to it at the release."),
            KickUp = F(c, "AirShot3KickUp", 0f,
                "The aerial volley: shot 3's kick up, u/s."),
            ArcGravity = F(c, "AirShot3ArcGravity", 0.5f,
                "The aerial volley: shot 3's gravity share through its arc (hers: 2 x the world's 60 u/s^2), set at the release."),
            GravityDelay = c.Bind(Section, "AirShot3GravityDelay", 0, new ConfigDescription("", new AcceptableValueRange<int>(0, 30))),
            Drag = F(c, "AirShot3Drag", 0.95f,
                "The aerial volley: shot 3's speed across kept each physics step through its " +
                "arc (1: none taken) and her fall."),
        };
        // When on, shot 3 follows shot 2's aim directly with no flip between them, and shots 2 and
        // 3 carry the floor brake.
        airDouble = c.Bind(Section, "AirDoubleShot", true, "");

        // The volley's timings and speeds: the aerial fall and floor brake, the curl's
        // wind-up and start height, and the grounded volley's lines, timings and kicks.
        airPost = c.Bind(Section, "AirPostShotFrames", 3, new ConfigDescription("", new AcceptableValueRange<int>(1, 12)));
        // CurlVolley applies this Pose+5 frames after shot 3's release.
        airFallGravity = F(c, "AirFallGravity", 0.51f,
            "The aerial volley: her gravity's share from 5 frames after shot 3's release (her " +
            "fall), set once as it starts.");
        airFloorBrake = F(c, "AirFloorBrake", 0.8f,
            "The aerial volley: the double shot: from shot 2 on, her speed across kept each " +
            "physics step while her feet are on the floor (the tuner's floor brake), whatever her " +
            "air drag is.");
        curlWindFirst = c.Bind(Section, "CurlWindupFirstFrames", 3, new ConfigDescription("", new AcceptableValueRange<int>(1, 5)));
        curlHeight = F(c, "CurlStartHeight", 8.3f,
            "Her volleys: her pivot over the floor where her hop in sets her for the wind-up, u " +
            "(in the air already; from the floor her somersault's top).");
        airStartAcross = F(c, "AirStartAcross", 6.5f,
            "The aerial volley: in the air already: her hop in sets her this far across from " +
            "Hornet on her own side, u (from the floor: her somersault's top).");
        gA1 = F(c, "GroundShot1Angle", 0f,
            "Her volleys: grounded, shot 1's line, degrees up from level (after her stock wind-up; " +
            "her body leans along it about her planted foot).");
        gA2 = F(c, "GroundShot2Angle", 10f,
            "Her volleys: grounded, shot 2's line, degrees up from level.");
        // Grounded splits this into shot 1's follow-through, shot 2's wind-up and its hold. The
        // floor of 6 leaves each part at least two frames.
        gGap = c.Bind(Section, "GroundGapFrames", 15, new ConfigDescription("", new AcceptableValueRange<int>(6, 30)));
        gKb1 = F(c, "GroundKickBack1", StandaloneOfferTo, "Her volleys: grounded, shot 1's kick back along the floor, u/s: her speed back set to it.");
        gKb2 = F(c, "GroundKickBack2", 25f, "Her volleys: grounded, shot 2's kick back, u/s: her speed back set to it.");
        gFb = F(c, "GroundFloorBrake", 0.8f, "Her volleys: grounded, her speed kept each physics step on the floor (Team Cherry's DecelerateXY): her skids after shots 1 and 2 and after her landing.");
        // Grounded splits this between shot 2's follow-through and the crouch before the jump.
        gTko = c.Bind(Section, "GroundTakeOffFrames", 10, new ConfigDescription("", new AcceptableValueRange<int>(1, 30)));
        gFlipBack = F(c, "GroundFlipBack", 7.5f, "Her volleys: grounded, her take-off sets her speed back to this, u/s (the same every run). 7.5: shot 3's own kick back, so she drifts at one speed from the take-off to the landing.");
        gJu = F(c, "GroundJumpUp", 15.7f, "Her volleys: grounded, her jump's speed up, u/s.");
        gFg = F(c, "GroundFlipGravity", 0.28f, "Her volleys: grounded, her gravity's share through the flip and her aim (hers: 2 x the world's 60 u/s^2).");
        gFallG = F(c, "GroundFallGravity", 0.5f,
            "Her volleys: grounded, her gravity's share from shot 3 to her landing (1: her own).");
        gFs = c.Bind(Section, "GroundFlipFrames", 4, new ConfigDescription("", new AcceptableValueRange<int>(1, 10)));
        gFt = c.Bind(Section, "GroundFlipTurns", 1, new ConfigDescription("", new AcceptableValueRange<int>(1, 2)));
        gAim = c.Bind(Section, "GroundAimFrames", 7, new ConfigDescription("", new AcceptableValueRange<int>(1, 30)));
        // When on, shot 3 picks its line with an aim= part at Hornet; when off, it flies on
        // GroundShot3Angle.
        gAimH = c.Bind(Section, "GroundAimAtHornet", false, "");
        gA3 = F(c, "GroundShot3Angle", 7f, "Her volleys: grounded, shot 3's fixed line, degrees down from level.");
        gPost = c.Bind(Section, "GroundPostShotFrames", 5, new ConfigDescription("", new AcceptableValueRange<int>(1, 12)));
        gFallFrom = F(c, "GroundFallDrawingFrom", 0.75f,
            "Her volleys: grounded, her follow-through cut short and her fall drawing shown once her feet come " +
            "within this of the floor, u (0.75: about 3 frames of fall drawing before she lands).");
        gK3b = F(c, "GroundShot3KickBack", 7.5f, "Her volleys: grounded, shot 3's kick back, u/s (her speed set to it); then she falls on her own gravity.");
        gK3u = F(c, "GroundShot3KickUp", 0f, "Her volleys: grounded, shot 3's kick up, u/s.");
    }


    // The next Volley plays this form and way.
    internal static void Force(string form, string way) => planned =
        (form, way, Time.time);


    // Picks the volley's form (grounded or aerial), what move comes first to bring her
    // in range, and the aerial way; the pick is kept for the move itself.
    internal static Before Plan(Kit k, bool canStep, bool canEvade,
        out bool hopFar, out string note)
    {
        // Inclusive check of the grounded range, 3 to 7 u.
        static bool In(float l) => l >= GroundFrom && l <= GroundTo;
        var menu = form?.Value ?? "Mix";
        var abs = Mathf.Abs(k.DX);
        var behind = Evade.RoomBehind(k);
        var grounded = k.Grounded;
        var nearWall = behind < NearWall;
        hopFar = false;
        string how, coinWhy;
        // In the air the form is always aerial, whatever the menu says.
        if (!grounded)
        {
            how = "aerial";
            coinWhy = "she is in the air";
        }
        else if (menu == "Grounded")
        {
            how = "grounded";
            coinWhy = "Form Grounded";
        }
        else if (menu == "Aerial")
        {
            how = "aerial";
            coinWhy = "Form Aerial";
        }
        else
        {
            // Mix: an even coin between the two forms.
            how = UnityEngine.Random.value < 0.5f ? "grounded" : "aerial";
            coinWhy = "the coin";
        }
        // What must run first; None means she fires from where she is.
        var want = Before.None;
        string way = "Coin", reach;
        // Grounded: fire if Hornet is in range; otherwise evade back if that lands in range, else
        // step in if that does, else hop.
        if (how == "grounded")
        {
            if (In(abs)) reach = $"Hornet {abs:0.0} u off: she fires";
            else if (abs < GroundFrom && canEvade && In(abs + Evade.Reach))
            {
                want = Before.Evade;
                reach = $"Hornet {abs:0.0} u off: her evade back first (to " +
                    $"about {abs + Evade.Reach:0.0} u)";
            }
            else if (abs > GroundTo && canStep && In(Mathf.Max(StepForward.Guard, abs - 6.5f)))
            {
                // The step counts as 6.5 u closer but never nearer than StepForward.Guard. From 12
                // u it lands at 5.5, which is in range unless Guard is above 7.
                want = Before.Step;
                reach = $"Hornet {abs:0.0} u off: one step in first (to " +
                    $"about {Mathf.Max(StepForward.Guard, abs - 6.5f):0.0} u)";
            }
            else
            {
                // With the wall under 5 u behind her, the hop goes to Hornet's far side.
                want = Before.Hop;
                hopFar = nearWall;
                reach = $"Hornet {abs:0.0} u off, {behind:0.0} u behind her: neither " +
                    $"her evade nor her step puts her in {GroundFrom:0.#}-" +
                    $"{GroundTo:0.#} u: her hop to {HopTo:0.#} u, " +
                    $"{(nearWall ? $"Hornet's far side (the wall under {NearWall:0.#} u behind her)" : "her own side")}";
            }
        }
        else if (!grounded)
            reach = "her hop in";
        else if (nearWall)
        {
            // Aerial from the floor: a close wall or a distant Hornet sets the way to Forward, and
            // from 9 u on a step comes first when allowed.
            way = "Forward";
            reach = $"the wall {behind:0.0} u behind her, under {NearWall:0.#}: front";
        }
        else if (abs >= AirStepFrom)
        {
            way = "Forward";
            want = canStep ? Before.Step : Before.None;
            reach = $"Hornet {abs:0.0} u off, {AirStepFrom:0.#} or more: " +
                (canStep ? "one step in, then front" : "her step can't fire: front");
        }
        else if (abs >= AirFrontFrom)
        {
            way = "Forward";
            reach = $"Hornet {abs:0.0} u off, {AirFrontFrom:0.#} or more: front";
        }
        else
            reach = $"Hornet {abs:0.0} u off, under {AirFrontFrom:0.#}: front or back on a coin";
        // Stored with the time so Source can drop a plan more than three seconds old.
        planned = (how, way, Time.time);
        note = $"the {how} volley ({coinWhy}); {reach}";
        return want;
    }


    // The aerial way when none was asked for: front with a wall close behind her or
    // Hornet far enough off, else a coin.
    internal static string AerialWay(Kit k)
    {
        var abs = Mathf.Abs(k.DX);
        var behind = Evade.RoomBehind(k);
        // Same rules as Plan's aerial branch from the floor, without the step. For example, Hornet
        // 3 u off with 6 u of room behind gives "Coin".
        if (behind < NearWall)
            return "Forward";
        return abs >= AirFrontFrom ? "Forward"
            : "Coin";
    }

    // Takes the volley the plan named: a hop in to an air spot, else the planned form
    // (planned afresh when there is none or it is over three seconds old).
    protected override string Source(Kit k)
    {
        // A hop-in kept for this move overrides any plan: the plan is dropped and the volley
        // starts from that hop.
        var kept = TPOut.TakeIn(Label, "air");
        if (kept != null)
        {
            planned = null;
            return CurlVolley(false, TPOut.AirIn(kept.X, kept.Up));
        }
        // A missing or stale plan is made again with step and evade disallowed, and only its form
        // and way are used here.
        if (planned is not (var how, var way, var at) || Time.time - at > 3f)
        {
            Plan(k, false, false, out _, out _);
            (how, way, _) = planned!.Value;
        }
        // Cleared so that each plan feeds only one volley.
        planned = null;
        // The grounded form also needs her on the floor now. Otherwise the aerial volley runs with
        // the planned way, or with AerialWay's choice when the plan says "Rules".
        return how == "grounded" && k.Grounded ? Grounded() : AerialIn(
            k,
            way == OldRulesWay ? AerialWay(k) : way);
    }

    // From the floor she takes off first and the curl opens at the top; in the air it
    // opens with her hop in.
    private static string AerialIn(Kit k, string way) =>
        k.Grounded ? SomersaultMove.TakeOffForVolley(k, way) + CurlVolley(true) : CurlVolley();

    /// <summary>
    /// For example, 0.2463 gives "0.246" and 10 gives "10".
    /// </summary>
    private static string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    // The wind-up: the sting-shot cells up to the release, the last one held for the
    // charge setting's frames past 25, then any extra hold cycling cells 2 to 4.
    private static string Windup(float body, string turnFlags,
        string first, string firstFlags = "", int firstFrames = 5, int extraHold = 0)
    {
        // The wind-up's cells take at least 25 frames, or the charge setting times 60 if that is
        // more. The stock 0.42 gives 25.2, so 25 frames and no hold; 0.6 gives 36, so
        // sting_shot0004 is held 5+11 = 16 frames.
        int total = Mathf.Max(25, Mathf.RoundToInt((StingerShot.ChargeSetting?.Value ?? 0.42f) * 60f));
        int hold = total - 25;

        string charged = "";
        int extra = extraHold;
        int i = 0;
        // The extra hold is split into chunks of up to five frames on cells 2, 3, 4, 2 and so on.
        // Eight frames give sting_shot0002 for 5, then sting_shot0003 for 3.
        while (extra > 0)
        {
            int n = Mathf.Min(5, extra);
            charged += $"sting_shot{2 + i % 3:D4}!keep:{n} ";
            extra -= n;
            i++;
        }
        // The first beat takes firstFlags right after its drawing and `first` after the turn
        // flags. The body turn is written twice, with 0.5 and then 1 as its second value.
        return $"sting_shot0000{firstFlags}+turn={N(body)},0.5{turnFlags}{first}:{firstFrames} "
            + $"sting_shot0001!keep+turn={N(body)},1{turnFlags}:5 sting_shot0002!keep:5 "
            + $"sting_shot0003!keep:5 sting_shot0004!keep:{5 + hold} " + charged;
    }

    // A line shot's release beat.
    private static string LineFire(float line, string sting, string kick, string pitch, string vol, int frames) =>
        $"sting_shot0005!keep+lock=line,{N(line)}+{sting}+fx=vespa.sting.puff.stay,turn+{kick}"
        + $"+sfx=lace_sword_02,{pitch},{vol}:{frames} ";

    // The grounded volley: two shots on the floor with their skids, the take-off and
    // flip, shot 3 in the air and her fall to the landing.
    internal static string Grounded()
    {
        // Shot 3's setting counts degrees down, so it is negated to match the up-positive lines of
        // shots 1 and 2.
        float a1 = gA1?.Value ?? 0f, a2 = gA2?.Value ?? 10f, a3 = -(gA3?.Value ?? 7f);
        float fb = gFb?.Value ?? 0.8f;
        // A floor release: planted, locked on its line, and kicked back along the floor with the
        // floor brake fb.
        string FloorFire(float line, float kick, string pitch, int frames) =>
            $"sting_shot0005!keep+plant={N(ReleasePlant)}+lock=line,{N(line)}+{StingPart}+fx=vespa.sting.puff.stay,turn+push=-{N(kick)},0,{N(fb)}"
            + $"+sfx=lace_sword_02,{pitch},0.7:{frames} ";

        int gap = gGap?.Value ?? 15, tko = Mathf.Max(1, gTko?.Value ?? 10);
        int fs = gFs?.Value ?? 4, ft = gFt?.Value ?? 1, aim = gAim?.Value ?? 7, post = gPost?.Value ?? 5;
        // The gap split into shot 1's follow-through, shot 2's wind-up and its hold.
        int follow1 = Mathf.Max(1, Mathf.FloorToInt(gap / 3f + 0.5f));
        // Worked example: a gap of 15 gives follow1 5, windup2 4 and hold2 6, which add up to the
        // gap.
        int windup2 = Mathf.Max(1, Mathf.FloorToInt(gap / 4f + 0.5f));
        int hold2 = Mathf.Max(1, gap - follow1 - windup2);
        // follow2 plus crouch always equals tko+1. For example, tko 10 gives 8 and 3, and tko 2
        // gives 1 and 2.
        int follow2 = Mathf.Max(1, tko - 2);
        int crouch = tko + 1 - follow2;

        // Shot 1's body sits one degree above its line; every later body turn does the same.
        string p = Windup(a1 + 1, ",foot", "+voice=volley.windup", "", 5, GroundShot1ExtraHold);
        p += FloorFire(a1, gKb1?.Value ?? StandaloneOfferTo, "1.3", follow1);
        // Shot 2's wind-up starts at cell 3 rather than cell 0.
        p += $"sting_shot0003!keep+turn={N(a2 + 1)},1,foot+voice=shot.windup:{windup2} sting_shot0004!keep:{hold2} ";
        p += FloorFire(a2, gKb2?.Value ?? 25f, "1.4", follow2);

        // Jump-up and flip.
        string flipParts = $"push=-{N(gFlipBack?.Value ?? 7.5f)},{N(gJu?.Value ?? 15.7f)},1" + $"+grav=1,{N(gFg?.Value ?? 0.28f)}" + "+dust+sfx=mantis_lord_misc_jump_2,1,0.6";
        // The take-off kick sits on the crouch's last frame, after crouch-1 held frames. A
        // one-frame crouch carries the kick alone.
        if (crouch > 1) p += $"antic0002!keep+turn=0,1,floor:{crouch - 1} antic0002!keep+{flipParts}:1 ";
        else p += "antic0002!keep+turn=0,1,floor+" + flipParts + ":1 ";
        p += "evade0002!keep+turn=0,1:3 ";
        // After evade0002's 3 frames, each flip turn plays four spin cells of fs frames each, 16
        // frames a turn with the stock 4.
        for (int i = 0; i < ft; i++) p += $"spin1!keep:{fs} spin3!keep:{fs} spin5!keep:{fs} ball4!keep:{fs} ";

        // Shot 3: aimed at Hornet or on its fixed line, then the follow-through and fall.
        string rise = p;
        // The tail from shot 3 on is built apart from the rise, so it can also be stored turned
        // about.
        p = "";
        // Aim split: an aim of 7 gives cell 3 for 3 frames, then cell 4 for 4. An aim of 1 gives a
        // single cell-4 beat.
        int sk = Mathf.Min(3, aim - 1);
        string kbk = $"push=-{N(gK3b?.Value ?? 7.5f)},{N(gK3u?.Value ?? 0f)},1+grav=1,{N(gFallG?.Value ?? 0.5f)}";
        float body3 = a3 + 1;
        if (gAimH?.Value == true)
        {
            // The body locks level and the aim part picks the line, so this release has no
            // lock=line.
            const string aimAt = "+aim=-1,90,0,spike,lock";
            p += sk > 0
                ? $"sting_shot0003!keep+lock=body,0{aimAt}+voice=shot.windup:{sk} sting_shot0004!keep{aimAt}:{aim - sk} "
                : $"sting_shot0004!keep+lock=body,0{aimAt}+voice=shot.windup:{aim} ";
            p += $"sting_shot0005!keep+{StingPart}+fx=vespa.sting.puff.stay,turn+{kbk}+sfx=lace_sword_02,1.5,0.7:{post} ";
        }
        else
        {
            p += sk > 0
                ? $"sting_shot0003!keep+turn={N(body3)},1+voice=shot.windup:{sk} sting_shot0004!keep:{aim - sk} "
                : $"sting_shot0004!keep+turn={N(body3)},1+voice=shot.windup:{aim} ";
            p += LineFire(a3, StingPart, kbk, "1.5", "0.7", post);
        }
        string near = "+near=" + N(gFallFrom?.Value ?? 0.75f);
        // The follow-through turns the body back to level in thirds. A line of -7 gives a body of
        // -6, then -4, -2 and 0. Each beat carries the near distance that cuts it short close to
        // the floor.
        p += $"sting_shot0006!keep+turn={N(body3 * 2f / 3f)},1+seam=end{near}:{post} sting_shot0007!keep+turn={N(body3 / 3f)},1{near}:{post} "
            + $"sting_shot0008!keep+turn=0,1{near}:{post} sting_shot0009!keep{near}:{2 * post} ";
        // Up to twelve rounds of the three fall cells, ended by the landing, then the floor brake
        // and the rise cells.
        string tail = p + "[ fall0!keep+land:3 fall1!keep+land:3 fall2!keep+land:3 ]x12 antic0002!keep+brake=" + N(fb)
            + ",1+sfx=Vespa_land,1.2,0.3:3 antic0001!keep:3 antic0000!keep:3";
        // The position just past the tail's first "!keep", which belongs to shot 3's first aim
        // beat.
        int at = tail.IndexOf("!keep", StringComparison.Ordinal) + "!keep".Length;
        // The stored copy turns her about at that beat, while the played copy marks the same beat
        // with seam=volley.gcross.
        groundCrossTail = tail.Insert(at, "+face");
        return rise + tail.Insert(at, "+seam=volley.gcross");
    }

    // The grounded volley's tail from shot 3 on, turned about, when she has crossed
    // Hornet far enough; once only.
    internal static string GroundCrossUp(Kit k)
    {
        var tail = groundCrossTail;
        // The tail is taken and cleared at once, so it goes out at most once per build, even when
        // the distance check below fails.
        groundCrossTail = null;
        if (tail == null) return null;
        // Distance past Hornet along her facing: with facing 1, her at x 10 and Hornet at 7 give
        // 3, which is enough; Hornet at 9 gives 1, which is too little.
        if (-(k.HeroPos.x - k.Self.transform.position.x) * k.Facing < GroundTurnBehind) return null;
        return tail;
    }

    /// <summary>
    /// Rotates v counter-clockwise by deg degrees: (1,0) turned by 90 gives (0,1).
    /// </summary>
    private static Vector2 Turned(Vector2 v, float deg)
    {
        float r = deg * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
        return new Vector2(v.x * c - v.y * s, v.x * s + v.y * c);
    }

    /// <summary>
    /// Wraps an angle into -180 to 180: 270 becomes -90.
    /// </summary>
    private static float Norm(float a) => Mathf.DeltaAngle(0, a);

    // One beat of the aerial volley: a drawing, its parts and its frames.
    private sealed class AirBeat(string d, string parts, int frames)
    {
        public readonly string D = d;
        /// <summary>
        /// Parts and Frames stay mutable because At splits and extends beats after they are listed.
        /// </summary>
        public string Parts = parts;
        public int Frames = frames;
    }

    private sealed class AirKeys
    {
        public ConfigEntry<float> Angle, KickBack, KickUp, ArcGravity, Drag;
        public ConfigEntry<int> Pose, GravityDelay;
        public ConfigEntry<float> AimBrake;
        public ConfigEntry<int> FlipFrames, FlipTurns, AimFrames;
    }

    private readonly struct AirShot
    {
        public readonly float Line, KickBack, KickUp, Gravity, Drag, Brake;
        public readonly int Pose, Delay, FlipFrames, FlipTurns, Aim;
        public AirShot(int i)
        {
            var a = air[i];
            // Negated from the setting's degrees below level.
            Line = -(a?.Angle.Value ?? AirAngle[i]);
            Pose = Mathf.Max(1, a?.Pose.Value ?? 3);
            KickBack = a?.KickBack.Value ?? 13f;
            KickUp = a?.KickUp.Value ?? AirKickUp[i];
            Gravity = a?.ArcGravity.Value ?? 0.5f;
            Delay = Mathf.Max(0, a?.GravityDelay.Value ?? 0);
            Drag = a?.Drag.Value ?? 0.95f;
            // Shot 3 gets zero flip and aim values and a brake of 1.
            FlipFrames = i < 2 ? Mathf.Max(1, a?.FlipFrames?.Value ?? AirFlip[i]) : 0;
            FlipTurns = i < 2 ? Mathf.Max(1, a?.FlipTurns?.Value ?? 1) : 0;
            Brake = i < 2 ? a?.AimBrake?.Value ?? 0.77f : 1;
            Aim = i < 2 ? Mathf.Max(1, a?.AimFrames?.Value ?? AirAim[i]) : 0;
        }
    }

    private static string Write(IEnumerable<AirBeat> bs)
    {
        var sb = new StringBuilder();
        foreach (var x in bs)
        {
            // Every beat is written with !keep and followed by a space.
            sb.Append($"{x.D}!keep{x.Parts}:{x.Frames}");
            sb.Append(' ');
        }
        return sb.ToString();
    }

    // Adds a part at a frame offset counted from beat `from`, splitting the beat there;
    // false when the offset lies past the last beat.
    private static bool At(List<AirBeat> bs, int from, int offset, string part)
    {
        // s counts the frames before beat i, starting from beat `from`.
        int s = 0;
        for (int i = from; i < bs.Count; i++)
        {
            var b = bs[i];
            if (offset < s + b.Frames)
            {
                if (offset == s) b.Parts += part;
                else
                {
                    // Worked example: with beats of 3 and 9 frames, offset 5 cuts the 9 to 2 and
                    // inserts a 7-frame beat with the same drawing but only `part`. Offset 3
                    // appends to the second beat, and offset 12 or more returns false.
                    bs.Insert(i + 1, new AirBeat(b.D, part, b.Frames - (offset - s)));
                    b.Frames = offset - s;
                }
                return true;
            }
            s += b.Frames;
        }
        return false;
    }

    // The flip between two shots: her somersault cells turned evenly from one shot's
    // line to the next and seated along the way; `turned` is the last cell mirrored.
    private static AirBeat Curl(List<AirBeat> bs, float L, float next, int fs, int turns, out AirBeat turned)
    {
        var seq = new List<string> { "sting_shot0007" };
        for (int i = 0; i < turns; i++) seq.AddRange(CurlTucks);
        // One turn gives five cells (sting_shot0007, then four tucks); two turns give nine.
        int k = seq.Count;
        float p0 = CurlPose["sting_shot0005"].Item1 + L;
        // The body angles are spread evenly over k+1 steps, from the release pose to the next
        // shot's aim pose plus the full turns. With the stock shots 1 and 2 and one turn: L -74,
        // next -14, p0 91.6-74 = 17.6, end 94-14+360 = 440, step 70.4.
        float step = (CurlPose["sting_shot0004"].Item1 + next + 360f * turns - p0) / (k + 1);
        float rot7 = Norm(p0 + step - CurlPose["sting_shot0007"].Item1);
        var b7 = Turned(CurlPose["sting_shot0007"].Item2, rot7);
        var bH = Turned(CurlPose["sting_shot0003"].Item2, next);
        AirBeat head = null;
        for (int i = 0; i < k; i++)
        {
            string d = seq[i];
            // Cell i sits at p0+(i+1)*step; its turn is that angle minus its drawing's own angle,
            // wrapped. For the first cell: 17.6+70.4-99.6 = -11.6.
            float rot = Norm(p0 + (i + 1) * step - CurlPose[d].Item1);
            if (i == 0)
                bs.Add(new AirBeat(d, $"+turn={N(rot)},1", fs));
            else
            {
                // The point marked by each cell's Item2 moves in a straight line from the first
                // flip cell's point to the aim pose's, and the seat shifts each cell to put it
                // there.
                var seat = Vector2.Lerp(b7, bH, (float)i / k) - Turned(CurlPose[d].Item2, rot);
                // head ends up as the last cell's beat, which CurlVolley uses for the crossing.
                head = new AirBeat(d, $"+turn={N(rot)},1+seat={N(seat.x)},{N(seat.y)}", fs);
                bs.Add(head);
            }
        }
        int m = k - 1;
        string dm = seq[m];
        // am is p0+m*step, one step short of the last cell's angle. pg is the aim pose's angle
        // mirrored, with the same full turns.
        float am = p0 + m * step;
        float pg = 180f - CurlPose["sting_shot0004"].Item1 - next + 360f * turns;
        float midH = (am + pg) / 2;
        float rotM = Norm(180f - midH - CurlPose[dm].Item1);
        // The mirrored cell's angle is 180 minus the mean of am and pg, and its seat is
        // interpolated from the first cell's point mirrored in x.
        var aimV = Vector2.Lerp(new Vector2(-b7.x, b7.y), bH, (float)m / k) - Turned(CurlPose[dm].Item2, rotM);
        // +face turns her about on this beat.
        turned = new AirBeat(dm, $"+face+turn={N(rotM)},1+seat={N(aimV.x)},{N(aimV.y)}", fs);
        return head;
    }

    // The aim before the next shot: her body turned to its line, braked or not.
    private static void AimOut(List<AirBeat> bs, float next, int aim, string halt)
    {
        // An aim of 4 gives 2 and 2 frames, and an aim of 6 gives 3 and 3. Under 4, a single
        // cell-4 beat takes all the frames.
        int sk = aim >= 4 ? Mathf.Min(3, aim - 2) : 0;
        string chase = $"+turn={N(next)},1+seat=0,0{halt}+voice=shot.windup";
        if (sk > 0)
        {
            bs.Add(new AirBeat("sting_shot0003", chase, sk));
            bs.Add(new AirBeat("sting_shot0004", "", aim - sk));
        }
        else
            bs.Add(new AirBeat("sting_shot0004", chase, aim));
    }

    /// <summary>
    /// A brake above zero keeps that share of her speed on both axes each step; zero or less pushes
    /// her to a stop. Gravity goes off either way. For example, 0.77 gives
    /// "+brake=0.77,0.77+grav=0".
    /// </summary>
    private static string Halt(float br) => br > 0 ? $"+brake={N(br)},{N(br)}+grav=0" : "+push=0,0,1+grav=0";

    // An aerial shot's release beat with its kick, drag and arc gravity.
    private static AirBeat Fire(AirShot q, int i, string floor) =>
        new("sting_shot0005",
            $"+lock=line,{N(q.Line)}+{StingPart}+fx=vespa.sting.puff.stay,turn+push=-{N(q.KickBack)},{N(q.KickUp)},1"
            + $"+brake={N(q.Drag)},1+grav={(q.Delay > 0 ? "0" : "1," + N(q.Gravity))}{floor}"
            + $"+sfx=lace_sword_02,{AirPitch[i]},0.7", q.Pose);

    // The aerial volley's tail from the first flip on, turned about, when she has
    // crossed Hornet far enough; once only.
    internal static string CrossUp(Kit k)
    {
        var tail = crossTail;
        // Taken and cleared at once, like the grounded tail.
        crossTail = null;
        if (tail == null) return null;
        // The same test as GroundCrossUp, but she must be 4 u past Hornet.
        if (-(k.HeroPos.x - k.Self.transform.position.x) * k.Facing < AirTurnBehind) return null;
        return tail;
    }

    // The aerial volley: her hop in (unless she starts at the top), the wind-up, three
    // shots with the flips and aims between them, and her fall to the landing.
    internal static string CurlVolley(bool fromTop = false, string hopIn = null)
    {
        // Settings are read once per build, so a change applies from the next volley.
        var sh = new[] { new AirShot(0), new AirShot(1), new AirShot(2) };
        bool dbl = airDouble?.Value ?? true;
        float fallGravity = airFallGravity?.Value ?? 0.51f;
        int post = Mathf.Max(1, airPost?.Value ?? 3);

        // The floor brake goes only on shots 2 and 3, and only in the double shot.
        string bk = dbl ? $"+floorbrake={N(airFloorBrake?.Value ?? 0.8f)}" : "";
        // From the top there is no hop-in. A kept hop-in string replaces the default one-frame
        // jump0001 hop to AirInAcross and AirInUp.
        string intro = fromTop ? "" : hopIn ?? $"jump0001+airhop=diag,near,{N(AirInAcross)},{N(AirInUp)}:1 ";
        // Gravity goes off for the wind-up; when starting from the top, its first beat also
        // carries TopFlags.
        intro += Windup(sh[0].Line + 1, "", "+grav=0+voice=volley.windup", fromTop ? TopFlags : "",
            curlWindFirst?.Value ?? 3);

        var bs = new List<AirBeat>();
        // A shot's delayed arc gravity, when it starts inside the shot's own arc.
        void ArcGravityAt(int from, AirShot s, int arc)
        {
            // With a delay of zero, gravity is already on the release beat. A delay at or past the
            // arc's end adds nothing here.
            if (s.Delay > 0 && s.Delay < arc)
                At(bs, from, s.Delay, $"+grav=1,{N(s.Gravity)}");
        }

        // segStart is the index of the shot's release beat, so At offsets count from it.
        int segStart = bs.Count;
        bs.Add(Fire(sh[0], 0, ""));
        var cross = Curl(bs, sh[0].Line + 1, sh[1].Line + 1, sh[0].FlipFrames, sh[0].FlipTurns, out var turned);
        AimOut(bs, sh[1].Line + 1, sh[0].Aim, Halt(sh[0].Brake));
        // Records cross's parts before any arc gravity is added, so the tail can copy only what is
        // added later.
        string crossParts = cross.Parts;
        // Shot 1's arc covers its release and the k flip cells: with stock values, 3 + 5*5 = 28
        // frames.
        ArcGravityAt(segStart, sh[0], sh[0].Pose + (1 + 4 * sh[0].FlipTurns) * sh[0].FlipFrames);

        int segStart1 = bs.Count;
        bs.Add(Fire(sh[1], 1, bk));
        if (dbl)
        {
            // Double shot: the aim gets no halt, so the arc runs on through it. Its arc is
            // Pose+Aim, 9 frames with stock values.
            AimOut(bs, sh[2].Line + 1, sh[1].Aim, "");
            ArcGravityAt(segStart1, sh[1], sh[1].Pose + sh[1].Aim);
        }
        else
        {
            Curl(bs, sh[1].Line + 1, sh[2].Line + 1, sh[1].FlipFrames, sh[1].FlipTurns, out _);
            AimOut(bs, sh[2].Line + 1, sh[1].Aim, Halt(sh[1].Brake));
            ArcGravityAt(segStart1, sh[1], sh[1].Pose + (1 + 4 * sh[1].FlipTurns) * sh[1].FlipFrames);
        }

        int segStart2 = bs.Count;
        // post3 is Pose+5, the frame after shot 3's release where her fall gravity and drag start.
        int post3 = sh[2].Pose + 5;
        // Gravity stays off there when shot 3's own delay runs past it.
        string trust3 = $"+grav={(sh[2].Delay > post3 ? "0" : "1," + N(fallGravity))}+brake={N(sh[2].Drag)},1";
        string recover = "";
        string land;
        if (dbl)
        {
            float body3 = sh[2].Line + 1;
            bs.Add(Fire(sh[2], 2, bk));
            bs.Add(new AirBeat("sting_shot0006", $"+turn={N(body3 * 2f / 3f)},1+seam=end", post));
            bs.Add(new AirBeat("sting_shot0007", $"+turn={N(body3 / 3f)},1", post));
            bs.Add(new AirBeat("sting_shot0008", "+turn=0,1", post));
            // Shot 3 and its follow-through take Pose+5*post frames, 3+15 = 18 with stock values.
            bs.Add(new AirBeat("sting_shot0009", "", 2 * post));
            // With post at 1 the beats end exactly at post3, so At returns false and these parts
            // go on the first fall beat instead.
            if (!At(bs, segStart2, post3, trust3))
                recover += trust3;
            // A delayed gravity start is placed at its offset, with the shot's arc gravity, or
            // with the fall's when the delay is at or past post3. If it falls past the last beat,
            // the fall gravity goes to the first fall beat.
            if (sh[2].Delay > 0 && !At(bs, segStart2, sh[2].Delay, $"+grav=1,{N(sh[2].Delay >= post3 ? fallGravity : sh[2].Gravity)}"))
                recover += $"+grav=1,{N(fallGravity)}";
            bs[bs.Count - 1].Parts += "+idlenow";
            land = $"fall0!keep{recover}+near=0.25:3 fall1!keep+near=0.25:3 fall2!keep+near=0.25:3 "
                + "[ fall0!keep+near=0.25:3 fall1!keep+near=0.25:3 fall2!keep+near=0.25:3 ]x12 "
                + "antic0002!keep+brake=0.7,1+sfx=Vespa_land,1.2,0.3:3 antic0001+push=0,0,0:3 antic0000:3";
        }
        else
        {
            var last = Fire(sh[2], 2, "");
            // The release's Pose+4 frames plus the one-frame seam beat end exactly at post3, so
            // the landing beat's trust3 starts the fall on time.
            last.Frames = sh[2].Pose + 4;
            bs.Add(last);
            bs.Add(new AirBeat("sting_shot0005", "+seam=end", 1));
            if (sh[2].Delay > 0 && sh[2].Delay < post3)
                At(bs, segStart2, sh[2].Delay, $"+grav=1,{N(sh[2].Gravity)}");
            else if (sh[2].Delay > post3)
                trust3 = $"+grav=1,{N(fallGravity)}+brake={N(sh[2].Drag)},1";
            land = $"tele_in0004+rot=0+free{trust3}+near=0.25:3 "
                + "[ fall0!keep+near=0.25:3 fall1!keep+near=0.25:3 fall2!keep+near=0.25:3 ]x12 "
                + "antic0002!keep+brake=0.7,1+sfx=Vespa_land,1.2,0.3:3 antic0001+push=0,0,0:3 antic0000:3";
        }

        int crossAt = bs.IndexOf(cross);
        // The cross tail starts with the mirrored last flip cell, which carries whatever At added
        // to cross after Curl built it, and uses cross's frames as they now stand. Every beat
        // after cross follows.
        var up = new List<AirBeat> { new AirBeat(turned.D, turned.Parts + cross.Parts.Substring(crossParts.Length), cross.Frames) };
        up.AddRange(bs.Skip(crossAt + 1));
        // The seam is added after the copy, so only the played script carries it.
        cross.Parts += "+seam=volley.cross";
        // Both scripts end with the same landing.
        crossTail = Write(up) + land;
        return intro + Write(bs) + land;
    }

    internal static float AirInAcross => airStartAcross?.Value ?? 6.5f;
    internal static float AirInUp => curlHeight?.Value ?? 8.3f;

    /// <summary>
    /// The aerial volley from a somersault's top, with no hop-in.
    /// </summary>
    public static string FromTop() => CurlVolley(true);

    /// <summary>
    /// What Plan asks to run before the volley.
    /// </summary>
    internal enum Before
    {
        None = 0,
        Step = 1,
        Evade = 2,
        Hop = 3,
    }
}
