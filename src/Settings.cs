/*
 * Declares every option of the mod as a static BepInEx config entry and binds them all to one
 * config file in a single call. Each field stays null until Bind runs, so Bind must come before
 * any read of a Value, and the plugin calls it once during start-up. Sections carry a number
 * prefix so the file lists them as General, Arena, Boss, then Development. Ranges and value lists
 * on the entries make BepInEx clamp or replace an out-of-bounds value as it loads, and one
 * development entry is mirrored into the kit's clock flag.
 */
using BepInEx.Configuration;
namespace Vespa;

/// <summary>
/// Static, so every entry is shared across the process, and internal, so only this assembly reads
/// them. Nothing here caches a Value, so a reader that asks again sees any later edit.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Read through the kit's Enabled delegate, which the plugin points at this entry's Value, so
    /// the kit sees the current setting on every call rather than the start-up one.
    /// </summary>
    public static ConfigEntry<bool> Enabled;

    // the battle's stage and fighter
    public static ConfigEntry<bool> AlwaysHere;
    public static ConfigEntry<bool> NoTitleCard;
    public static ConfigEntry<float> PlaceAt;
    public static ConfigEntry<float> StartDelay;
    public static ConfigEntry<float> Gravity;
    public static ConfigEntry<float> RecoilSpeed;
    public static ConfigEntry<float> KnockBack;
    public static ConfigEntry<bool> KnockBackInWindUps;
    public static ConfigEntry<bool> BodyUnsmoothed;
    public static ConfigEntry<float> IdleLoopFps;
    public static ConfigEntry<int> Health;
    /// <summary>
    /// Free text, not a number list: BepInEx accepts any string here, and the five comma-separated
    /// values are only the shape of the default.
    /// </summary>
    public static ConfigEntry<string> NeedleScale;
    public static ConfigEntry<string> Light;            // how her pocket of the Red Memory is lit: "Memory" MemoryWide Level0 Both Open OpenSoft OpenFull AsShipped
    public static ConfigEntry<string> LightLab;
    public static ConfigEntry<string> HurtBox;
    public static ConfigEntry<bool> FloorCatch;
    public static ConfigEntry<bool> WallSpark;
    public static ConfigEntry<bool> SethTouch;
    public static ConfigEntry<bool> Calm;               // off the memory's silk/soul particles, its heartbeat bloom flash, and its own bloom region
    public static ConfigEntry<bool> Walls;              // visible walls at her arena's edges, from the memory's own Hive wall
    public static ConfigEntry<bool> CombEdges;          // the honeycomb's pale rims, drawn in its own gold
    public static ConfigEntry<bool> Ceiling;            // the Hive door hall's top over her room
    public static ConfigEntry<bool> Lamps;              // one pair of the hall's lit posts, at the floor's back, left
    public static ConfigEntry<bool> Motes;              // a few amber motes, behind the fighters
    // the room's dressing
    public static ConfigEntry<float> CeilingGrey;       // the ceiling's draw level
    public static ConfigEntry<float> CeilingFrontGrey;  // the front row's chevrons' and rafters' draw level
    public static ConfigEntry<float> WallFarGrey;       // the far column's draw level, past the blur plane
    public static ConfigEntry<float> CeilingRaise;      // how far the whole ceiling is raised, in u as seen at the fighters' depth
    public static ConfigEntry<float> CeilingHoneyRaise; // the drips' further raise
    public static ConfigEntry<float> CameraY;           // the camera's height over her room
    public static ConfigEntry<float> SolidCeiling;      // her room's solid roof, the underside's height above the floor: bodies and shots stop on it
    public static ConfigEntry<string> WallStyle;        // "Over": the walls stand behind the fighters; "TeamCherry": a hair in front of them, its black panel too
    public static ConfigEntry<float> WallNudge;         // WallStyle TeamCherry: how far the invisible walls move in from the wall's face, in u
    public static ConfigEntry<string> CombTint;         // the combs' four cells' colour, red green blue
    public static ConfigEntry<string> CeilingLook;      // HazedSpikes / SoftSpikes / HazedBand / R23, as the spikes and drips stand against the blur plane
    public static ConfigEntry<string> CeilingWall;      // FarWall / FarWallBeam / CombWall / Off: spikes on her room's back wall
    public static ConfigEntry<string> StudyLook;        // Hive_01's study, Team Cherry's table, two chairs and books: HollowKnight / Memory / Off
    public static ConfigEntry<string> Ambience;         // the room's moving particles, Hive's own, a comma list
    public static ConfigEntry<string> MemorySound;      // the Red Memory's own loop and ambience atmos during her battle
    public static ConfigEntry<float> CeilingWallGrey;   // the back wall's spikes' draw level
    public static ConfigEntry<float> CombNear;          // how much the combs' four cells stand nearer, so larger as seen
    public static ConfigEntry<int> FarBlur;             // the blur group of everything past the blur plane: Team Cherry's own count (2 as shipped, 1 what their Low step runs), put back as she leaves
    public static ConfigEntry<bool> Pins;               // the two needles shown at the study, placed resting
    /// <summary>
    /// Read through the kit's LiveRecipes delegate, so the kit gets the current Value each time it
    /// asks.
    /// </summary>
    public static ConfigEntry<bool> LiveRecipes;
    public static ConfigEntry<bool> LogNotes;     // BepInEx cfg: [9. Development] LogNotes
    /// <summary>
    /// Read through StunCounter.AnyHitStuns, a delegate the plugin sets, so each check sees the
    /// current Value.
    /// </summary>
    public static ConfigEntry<bool> AnyHitStuns;
    public static ConfigEntry<bool> LogHitches; // between-call gaps; see BossKit.Core.Clock
    public static ConfigEntry<int> FilmLeadIn;    // BepInEx cfg: [9. Development] FilmLeadIn
    /// <summary>
    /// Declared among the development fields but bound in the Arena section. Where an entry appears
    /// in the file follows the section name passed to Bind, not the order of these declarations.
    /// </summary>
    public static ConfigEntry<bool> ShowHud;
    public static ConfigEntry<bool> ToolsActive;

    /// <summary>
    /// Binding a key already in the file keeps its stored value, and a key not yet there is created
    /// with the default given here. The plugin turns SaveOnConfigSet off around this call, so new
    /// keys reach the disk in its one save rather than one write per entry.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        // A bool with no validator, so the entry takes whatever true or false the file holds.
        Enabled = config.Bind("1. General", "Enabled", true,
            "Vespa waits in her pocket of the Red Memory. Off = the game as shipped (takes effect on the next room load).");
        // The range clamps on load: a file value of 1.2 becomes 0.9 and 0.1 becomes 0.3, so she
        // never stands nearer than three tenths of the way across or further than nine tenths.
        PlaceAt = config.Bind("2. Arena", "PlaceAt", 0.7f,
            new ConfigDescription("Where she stands, as a share of the way across the pocket from the side you wake on.", new AcceptableValueRange<float>(0.3f, 0.9f)));
        // 0 starts the battle as soon as you have control. 5 is the ceiling, and larger values
        // clamp down to it.
        StartDelay = config.Bind("2. Arena", "StartDelay", 0.6f,
            new ConfigDescription("Seconds from you waking in control to the battle's start.", new AcceptableValueRange<float>(0f, 5f)));
        ShowHud = config.Bind("2. Arena", "ShowHud", true,
            "Her pocket of the memory leaves the game's HUD slid out (your masks and spool off the screen); on, the HUD slides in as the battle starts, so your masks and her restrictions show. Off: as the memory leaves it.");
        // Works with ShowHud: both change the memory's state only as the battle starts. With this
        // off no hit costs health, so the duel can't be lost.
        ToolsActive = config.Bind("2. Arena", "ToolsActive", true,
            "Her pocket of the memory keeps your tools in its Cutscene state, in which no hit takes your health and your tools don't work. On, they're set Active as the battle starts: her hits cost masks, you can die, your tools work, as in any fight. Off: as the memory leaves them (no hit hurts you).");

        // A value not in the list, such as a misspelling, is replaced by the first listed, Memory,
        // not by the default OpenFull, so a typo gives a different look from the default.
        Light = config.Bind("2. Arena", "Light", "OpenFull",
            new ConfigDescription("How her pocket is lit (takes effect on the next room load): Memory (the memory's own light over the pocket, which its skipped cutscene switches on), MemoryWide (that light widened over the whole screen), Level0 (your own vignette opened), Both (MemoryWide and Level0), Open (the memory's veils, contrast and fog off and your vignette all but gone: the lit honeycomb behind her), OpenSoft (the veils at half strength, your vignette opened), OpenFull (Open, and the black curtains round the pocket off: the whole honeycomb), AsShipped (dark, as first built).",
                new AcceptableValueList<string>("Memory", "MemoryWide", "Level0", "Both", "Open", "OpenSoft", "OpenFull", "AsShipped")));
        Calm = config.Bind("2. Arena", "Calm", true,
            "On: the memory's silk and soul particles off, its heartbeat's bloom flash off (the heartbeat's sound kept), its own bloom region off so the camera's softer bloom stops the honeycomb's shared edges clipping to white. Takes effect on the next room load.");
        Walls = config.Bind("2. Arena", "Walls", true,
            "Visible walls at her arena's edges, Team Cherry's own Hive wall from the same memory's shaft, standing behind the floor where the invisible walls stand. Takes effect on the next room load.");
        // An unknown value falls back to the first listed, Over, not to the default. Its
        // description has WallNudge apply only with the other style.
        WallStyle = config.Bind("2. Arena", "WallStyle", "TeamCherry",
            new ConfigDescription("How her walls stand against the fighters. TeamCherry (the default): as Team Cherry's boss rooms, the wall's face a hair in front of the fighters, its black panel too, the walls' look unchanged, the invisible walls nudged in by WallNudge so Hornet on the wall touches the column. Over: the walls behind both fighters and everything they draw. Takes effect on the next room load.",
                new AcceptableValueList<string>("Over", "TeamCherry")));
        // Ranges from 0 to 1 u. The description's figures trace it: with no nudge the cloak tucks
        // 0.43 u under the column, and a nudge of 0.15 leaves 0.43 − 0.15 = 0.28 u.
        WallNudge = config.Bind("2. Arena", "WallNudge", 0.15f,
            new ConfigDescription("WallStyle TeamCherry: how far each invisible wall moves in from the wall's face, in u. 0.15: Hornet on the wall (her cling, her slide) has her hand on the column's edge; standing against it, the back of her cloak tucks 0.28 u under the column (0.43 with no nudge, as in Team Cherry's rooms). 0.38: her cloak standing just meets the edge, but on the wall she stands about 0.2 u off it. 0: where the face is. Takes effect on the next room load.",
                                 new AcceptableValueRange<float>(0f, 1f)));
        // Ranges from 0.1 to 1. Larger is brighter, so 1 draws the far column at full level and
        // 0.1 all but hides it.
        WallFarGrey = config.Bind("2. Arena", "WallFarGrey", 0.85f,
            new ConfigDescription("How dim the far column behind her walls is drawn: the blur plane spreads its thin rims into the dark round them, so it needs more than it looks (the shaft's own 0.43 left only a faint shape). Takes effect on the next room load.",
                new AcceptableValueRange<float>(0.1f, 1f)));
        CombEdges = config.Bind("2. Arena", "CombEdges", false,
            "Prototype: the honeycomb's pale upper rims (the ones that turn near-white where two cells meet, under your light) drawn in the gold of its lower rims, nothing else changed. Takes effect on the next room load.");
        Ceiling = config.Bind("2. Arena", "Ceiling", true,
            "The Hive door hall's top over her room: chevrons, honey drips, rafters, behind the memory's blur plane. Takes effect on the next room load.");
        CeilingGrey = config.Bind("2. Arena", "CeilingGrey", 0.85f,
            new ConfigDescription("How dim the ceiling is drawn: the blur plane brightens what's behind it x1.8 and spreads its thin rims into the dark round them. 0.55 shows the whole about as drawn but its rims are lost; 0.85 keeps its shapes. Takes effect on the next room load.",
                new AcceptableValueRange<float>(0.2f, 1f)));
        // The front row stands in front of the blur plane and so gets no x1.8 brightening. That is
        // why its default sits below CeilingGrey's, 0.62 against 0.85.
        CeilingFrontGrey = config.Bind("2. Arena", "CeilingFrontGrey", 0.62f,
            new ConfigDescription("How dim the ceiling's front row is drawn (5 chevrons and 2 rafters, in front of the blur plane, sharp). 0.50 if it reads too near. Takes effect on the next room load.",
                new AcceptableValueRange<float>(0.2f, 1f)));
        // CeilingRaise lifts the whole ceiling, and CeilingHoneyRaise adds to it for the drips
        // alone. At the defaults the drips stand 0.8 + 1.4 = 2.2 u higher and the rest 0.8 u
        // higher.
        CeilingRaise = config.Bind("2. Arena", "CeilingRaise", 0.8f,
            new ConfigDescription("How far the whole ceiling is raised, in u as seen at the fighters' depth. Takes effect on the next room load.",
                new AcceptableValueRange<float>(0f, 5f)));
        CeilingHoneyRaise = config.Bind("2. Arena", "CeilingHoneyRaise", 1.4f,
            new ConfigDescription("How much further the honey drips are raised on top of CeilingRaise: they hang lowest. Takes effect on the next room load.",
                new AcceptableValueRange<float>(0f, 5f)));
        // Tied to CeilingRaise: raising the ceiling without raising the camera pushes the
        // ceiling's tips out of view. The lower bound is the memory's own height, so the camera
        // can't go below it.
        CameraY = config.Bind("2. Arena", "CameraY", 717.4f,
            new ConfigDescription("The camera's height over her room: raised with the ceiling, or its tips leave the view. 716.2 is the memory's own. Above 720 only to look at what's over the room: the floor leaves the view at 719.1. Takes effect on the next room load.",
                new AcceptableValueRange<float>(716.2f, 732f)));
        // 0 turns the solid roof off. At the default 16 it sits 1.5 u over the screen's top at
        // 14.5 u. The upper bound of 22 u keeps it under the memory's own roof at 22.9 u.
        SolidCeiling = config.Bind("2. Arena", "SolidCeiling", 16f,
            new ConfigDescription("Her room's solid ceiling, an invisible Terrain box across it between her walls, its underside this many u over the floor (16: within the height of the drawn spikes and band, 13.1-17.3 u, and over the screen's top, 14.5 u, as the duel rooms' roofs are). Bodies and shots stop on it as on a wall; her teleports' streaks pass, her box off. 0: none (only the memory's own roof, 22.9 u). Takes effect on the next room load.",
                new AcceptableValueRange<float>(0f, 22f)));
        // An unknown value falls back to the first listed, HazedSpikes, which is also the default.
        // Only R23 drops CeilingHoneyRaise, and CeilingWall set to anything but Off takes the
        // spikes over.
        CeilingLook = config.Bind("2. Arena", "CeilingLook", "HazedSpikes",
            new ConfigDescription("Where the spikes and the drips stand against the blur plane. HazedSpikes: the spikes still sharp but dimmed and part see-through, the drips soft, nearer and larger behind them. SoftSpikes: the spikes soft just behind the plane, the drips sharp just in front. HazedBand: HazedSpikes with a dark roof behind the spikes. R23: spikes and drips at their own depths, the drips without CeilingHoneyRaise. Takes effect on the next room load.",
                new AcceptableValueList<string>("HazedSpikes", "SoftSpikes", "HazedBand", "R23")));
        // Plain text with no validator: BepInEx stores whatever the file holds, and the three
        // comma-separated numbers are only the shape of the default.
        CombTint = config.Bind("2. Arena", "CombTint", "0.58, 0.52, 0.40",
            "The honeycomb's four cells' colour, red, green, blue. The blur plane brightens them x1.8, so red and green stay clipped above 0.56 and only blue moves. 1, 1, 1 is the art as shipped. Takes effect on the next room load.");
        Lamps = config.Bind("2. Arena", "Lamps", true,
            "One pair of the hall's lit posts at the floor's back, bottom left, in front of the dark space beside the honeycomb. Takes effect on the next room load.");
        Motes = config.Bind("2. Arena", "Motes", false,
            "A few slow amber motes, from the memory's own particle, behind the fighters. Takes effect on the next room load.");
        // An unknown value falls back to FarWall, the first listed, not to the default
        // FarWallBeam. Off hands the spikes back to CeilingLook.
        CeilingWall = config.Bind("2. Arena", "CeilingWall", "FarWallBeam",
            new ConfigDescription("Where the spikes hang, all soft past the blur plane, none see-through. FarWall: an unbroken row just behind the far columns, its ends running in behind them. FarWallBeam: the same, hanging from a dark beam across the top. CombWall: on the honeycomb's own plane: it moves with the back wall. Off: CeilingLook decides. Takes effect on the next room load.",
                new AcceptableValueList<string>("FarWall", "FarWallBeam", "CombWall", "Off")));
        // Sets dimness only. As its description says, no value makes these spikes see-through,
        // because past the plane everything is brightened x1.8.
        CeilingWallGrey = config.Bind("2. Arena", "CeilingWallGrey", 0.6f,
            new ConfigDescription("How dim the spikes on the back wall are drawn. Past the blur plane everything is x1.8, so this is dimness, never see-through. Takes effect on the next room load.",
                new AcceptableValueRange<float>(0.2f, 1f)));
        // An unknown value falls back to the first listed, which is also the default.
        StudyLook = config.Bind("2. Arena", "StudyLook", "HollowKnight",
            new ConfigDescription("The study: Team Cherry's table, two chairs and books as they stand in Hollow Knight's Hive_01. HollowKnight: its clean art, from the pack. Memory: Silksong's copies in this same scene, webs drawn in, its one chair mirrored. Off: none. Takes effect on the next room load.",
                new AcceptableValueList<string>("HollowKnight", "Memory", "Off")));
        // Measured in z toward the camera from the cells' 36.3. 0 leaves them where the memory
        // puts them, and 15 is the most.
        CombNear = config.Bind("2. Arena", "CombNear", 3f,
            new ConfigDescription("How much nearer the honeycomb's four cells stand than the memory has them (z 36.3), so how much larger as seen. 0 is as shipped; 3 is 4 % larger. Takes effect on the next room load.",
                new AcceptableValueRange<float>(0f, 15f)));
        // An integer clamped to 1–2, so 0 loads as 1 and 3 loads as 2. The blur covers everything
        // past the plane as one picture, which is why a single value serves every far piece.
        FarBlur = config.Bind("2. Arena", "FarBlur", 1,
            new ConfigDescription("How blurred everything past the blur plane is, in her room: Team Cherry's own count of blur groups. 2 is as shipped, about 4 px at 720p; 1, what their Low shader quality runs, about 2.8 px. The blur is one picture, so it can't be set for one far piece. Put back as she leaves. Takes effect on the next room load.",
                new AcceptableValueRange<int>(1, 2)));
        Pins = config.Bind("2. Arena", "Pins", true,
            "Hornet's needle and hers, resting at the study, in its light. Takes effect on the next room load.");
        // A comma list stored as free text with no validator. Empty is the token for no particles.
        Ambience = config.Bind("2. Arena", "Ambience", "Motes,Drips,Beads",
            "What moves in the room behind the fighters, a comma list; Team Cherry's own Hive particles, all past the blur plane but LampDust. Motes: far gold motes rising. Drips: honey dropping off her drips. DripsFast: the same at Team Cherry's own gravity. Beads: honey beads floating up. LampDust: a few motes at her lamps. Bees: the memory's far bees crossing. Empty: none. Takes effect on the next room load.");
        // An unknown value falls back to NoChant, which is both first listed and the default.
        // Unlike most Arena entries, this one takes effect on the next visit, not the next room
        // load.
        MemorySound = config.Bind("2. Arena", "MemorySound", "NoChant",
            new ConfigDescription("The Red Memory's own background sound on a visit by her item, through the game's own atmos cue. NoChant: its cue without its chant layer (atmos_web_memory), its low cave layer and the hive's own hum kept. Memory: as the memory has it. Silent: no atmos at all. Takes effect on the next visit.",
                new AcceptableValueList<string>("NoChant", "Memory", "Silent")));
        // Bound under the key MaxHealth, so the field Health appears by that name in the file.
        // Clamped to 100–4000, so a file value of 50 loads as 100.
        Health = config.Bind("3. Boss", "MaxHealth", 1800,
            new ConfigDescription("Her health (Lost Lace's). Replaces Health, no longer read.", new AcceptableValueRange<int>(100, 4000)));
        // Bound under the key NeedleDamageCurve. It holds five comma-separated multipliers, one
        // per needle level in the order 5, 9, 13, 17 and 21 damage, stored as free text with no
        // validator.
        NeedleScale = config.Bind("3. Boss", "NeedleDamageCurve", "1.70, 1.25, 1.10, 1.05, 0.95",
                                  "How much of a needle hit she takes at each needle level (5 / 9 / 13 / 17 / 21 damage). Lost Lace's curve. Replaces NeedleDamageScale, no longer read.");
        Gravity = config.Bind("3. Boss", "Gravity", 2.0f,
            new ConfigDescription("Her body's gravity scale (Lace 1 and 2: 2.0; Phantom 2.5).", new AcceptableValueRange<float>(0.5f, 4f)));
        RecoilSpeed = config.Bind("3. Boss", "RecoilSpeed", 15f,
            new ConfigDescription("Not read (KnockBack sets her push): how far a needle hit knocked her back (Lace's and Phantom's Recoil: 15).", new AcceptableValueRange<float>(0f, 30f)));
        // A speed held over a 0.15 s recoil: 10 × 0.15 = 1.5 u a hit at the default and 30 × 0.15
        // = 4.5 u at the top of the range. 0 gives no push.
        KnockBack = config.Bind("3. Boss", "KnockBack", 10f,
            new ConfigDescription("How hard a needle hit pushes her, her Recoil's speed over its 0.15 s (10: about 1.5 u a hit; Karmelita's, the Second Sentinel's, Lost Lace's, Seth's; Lace and Phantom 15). None from a wind-up's first frame to its strike (KnockBackInWindUps).", new AcceptableValueRange<float>(0f, 30f)));
        // Read when her body is built, so a change reaches her only on her next visit.
        BodyUnsmoothed = config.Bind("3. Boss", "BodyUnsmoothed", true,
            "Her body drawn where the physics puts it each 0.02 s step, unsmoothed, as every Team Cherry boss's (all 47 Silksong boss roots with a Rigidbody2D: interpolation None). Off: smoothed between steps (Interpolate). Takes effect when she's next made (her next visit).");
        // With three drawings looped, 12 a second makes one pass take 0.25 s, about 0.083 s a
        // drawing, and 6 makes it 0.5 s, about 0.167 s a drawing. The 2–12 range means the loop
        // never runs faster than the default.
        IdleLoopFps = config.Bind("3. Boss", "IdleLoopFps", 12f,
            new ConfigDescription("Her rest loop's speed, drawings a second (flourish_idle0006, 0007, 0008, looped forward). 12: the default. Lower: each drawing held longer (6: twice as long). Only her rest loop; her bridge into it (antic0002-0000) stays at 12. Takes effect when she's next made (her next visit).",
                                  new AcceptableValueRange<float>(2f, 12f)));
        // Off by default. Then the KnockBack push is suspended from a wind-up's first frame to its
        // strike, so only hits outside those spans move her.
        KnockBackInWindUps = config.Bind("3. Boss", "KnockBackInWindUps", false,
            "Whether a needle hit pushes her in her wind-ups. Off: from an attack's first frame, and from each later wind-up (its wind-up line), to its strike (a hit box, a catch, a sting, her needle, her lunge, her charged cut), a hit doesn't push her, as in Lace's Cross Slash antic, Phantom's antics and throws (recoil speed 0) and the Sentinel's (2). On: pushed as in her idle.");
        // Bound under the key HurtBoxMode. An unknown value falls back to PerDrawing, which is
        // both first listed and the default.
        HurtBox = config.Bind("3. Boss", "HurtBoxMode", "PerDrawing",
            new ConfigDescription("Her body box (where the needle strikes her, her contact, her body on the floor). PerDrawing: resized to each drawing as Team Cherry's duelists' are, fitted to her body by the Pinstress's boundaries, one box per pose. Fixed: one 1.0 x 2.9 box on every drawing.", new AcceptableValueList<string>("PerDrawing", "Fixed")));
        // Bound under the key WallSparkOnce. As its description says, each blade box reads it when
        // made, so a change needs a reload.
        WallSpark = config.Bind("3. Boss", "WallSparkOnce", true,
            "Her clashing blades (the lance, the double slash's cuts, the charge slash's strokes, the DP's ring) spark against a wall and knock her back a little, as Team Cherry's duelists' blades and spins all do, once a strike (no rattle). Off: quiet. Read as each box is made: a change takes a reload.");
        // Bound under the key FloorCatchOn.
        FloorCatch = config.Bind("3. Boss", "FloorCatchOn", true,
            "On: with her box on, her pivot never goes under her standing height (Phantom's and Lost Lace's floor catch), so an airborne drawing's shorter box never sinks her and a standing one's never pops her. Off: the physics alone (Team Cherry's pop at a landing).");
        // Bound under the key SethTouchBox. With a 1.0 × 2.9 outer box, the fallback touch box
        // works out at 0.82 × 2.146 u (0.82 × 1.0 and 0.74 × 2.9), its top 0.07 u below the outer
        // box's top.
        SethTouch = config.Bind("3. Boss", "SethTouchBox", true,
            "Her contact damage comes from a touch box inside the box your hits land on, as Seth's Body Damager inside his body box: fitted to her body on each drawing, and on a drawing with no fitted box 0.82 the outer box's width, its top 0.07 u lower, 0.74 its height. Off: her whole box hurts on touch.");

        // The development entries carry an empty description, so the file lists them with no
        // comment text.
        AlwaysHere = config.Bind("9. Development", "AlwaysHere", false, "");
        NoTitleCard = config.Bind("9. Development", "NoTitleCard", false, "");
        LiveRecipes = config.Bind("9. Development", "LiveRecipes", false, "");
        LogNotes = config.Bind("9. Development", "LogNotes", false, "");
        LogHitches = config.Bind("9. Development", "LogHitches", false, "");
        // Copies the loaded value into the kit's clock flag now, and the next line repeats the
        // copy on each change. The flag therefore matches the entry from start-up on, not only
        // after the first edit.
        BossKit.Core.Clock.On = LogHitches.Value;
        LogHitches.SettingChanged += (_, _) => BossKit.Core.Clock.On = LogHitches.Value;
        AnyHitStuns = config.Bind("9. Development", "AnyHitStuns", false, "");
        LightLab = config.Bind("9. Development", "LightLab", "", "");
        // An integer clamped to 0–120. An out-of-range value in the file loads as the nearer
        // bound.
        FilmLeadIn = config.Bind("9. Development", "FilmLeadIn", 0,
            new ConfigDescription("", new AcceptableValueRange<int>(0, 120)));
    }
}
