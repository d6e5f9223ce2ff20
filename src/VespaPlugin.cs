/*
 * The entry point BepInEx loads. On Awake it binds all settings and registers the boss's
 * behaviour, room, moves, stun tracking and title card with the shared kit. It then installs the
 * game patches through one Harmony instance. Each frame it calls Recipe.Tick, and on destroy it
 * calls Restrict.Lift and Pin.End before removing its patches.
 */
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using BossKit;
using BossKit.Core;
using BossKit.Fight;
using BossKit.World;
using Vespa.Boss;
using Kit = BossKit.Kit;

namespace Vespa;

/// <summary>
/// The hard dependency makes BepInEx skip this plugin when the named plugin isn't installed.
/// </summary>
[BepInPlugin(Id, "Vespa", "1.0.1"), BepInDependency("org.silksong-modding.fsmutil", BepInDependency.DependencyFlags.HardDependency)]
public class VespaPlugin : BaseUnityPlugin
{
    public const string Id = "io.github.garlero.vespa";
    public static string Name => "Vespa";
    /// <summary>
    /// Name and Version repeat the attribute's values by hand, so editing one without the other
    /// makes the load log line disagree with the attribute.
    /// </summary>
    public static string Version => "1.0.1";
    /// <summary>
    /// Null until Awake assigns it.
    /// </summary>
    internal static ManualLogSource Log;

    /// <summary>
    /// Stays null if Load throws before the patcher is made, which is why OnDestroy calls it
    /// through ?. .
    /// </summary>
    Harmony harmony;

    void Awake()
    {
        Log = Logger;
        var sw = Stopwatch.StartNew();
        Config.SaveOnConfigSet = false;     // the binds below write nothing until they return; one save at the end
        // The finally block saves and restores auto-save even when Load throws, so entries bound
        // before the failure still reach the file. The exception then skips both log lines below.
        try { Load(); } finally { Config.Save(); Config.SaveOnConfigSet = true; }
        Log.LogInfo($"start-up: {sw.ElapsedMilliseconds} ms (her settings bound, then written once)");
        Log.LogInfo($"{Name} {Version} loaded");
    }

    void Load()
    {
        Kit.Init(Logger, "Vespa");               // first: what follows logs through the kit
        Settings.Bind(Config);
        // Delegates rather than values, so the kit reads each entry's current Value whenever it
        // asks.
        Kit.Enabled = () => Settings.Enabled.Value;
        Kit.LiveRecipes = () => Settings.LiveRecipes.Value;
        Kit.LogNotes = () => Settings.LogNotes.Value;
        Brain.Bind(Config);
        Wiring.Bind(Config);
        // Falls back to the plugins folder when the assembly's location yields no directory.
        Recipe.Load(Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath);

        Body.Want();
        World.Dress.Want();                                                 // her room, once the memory scene exists
        Boss.Moves.NeedleConduction.PrinceLane.Want();
        Boss.Moves.QueensVerdict.Want();
        Boss.Moves.SlamLook.Want();

        Machines.On("Vespa", "Control", _ => Brain.Build(_));                     // her boss FSM

        // Both delegates are evaluated on demand, so the stun limit and on-switch follow the
        // boss's state at the time of each check.
        StunCounter.Track("Vespa", () => Brain.Stagger.HitMax,
            () => Brain.Stagger.On && Brain.Staggers, "Control", "STUN");

        StunCounter.AnyHitStuns = () => Settings.AnyHitStuns.Value;
        Title.Set("Vespa", "MENTOR", "VESPA");
        Title.WantBig();

        ResidentRoom.Add(World.Room.Make());                                // her pocket of the Red Memory
        Machines.On("door_wakeInRedMemory Hive", "Wake Up", World.Room.WakeUp);

        harmony = new Harmony(Id);
        // This instance carries the plugin's Id and is also handed to the Init calls below, and
        // UnpatchSelf in OnDestroy removes whatever was patched through it.
        harmony.PatchAll(typeof(Machines));
        harmony.PatchAll(typeof(StunCounter));
        harmony.PatchAll(typeof(Title));

        Lent.Init(harmony);
        ResidentRoom.Init(harmony);
        Shelf.Init(harmony, Config, "1. General");
        Restrict.Bind(Config);
        Restrict.Init(harmony);
        ToolHalf.Bind(Config);
        ToolHalf.Init(harmony);
        OneThunk.Init(harmony);

        // Added to the plugin's own object, so it lives and dies with the plugin.
        gameObject.AddComponent<BossKit.Core.Clock.Hitches>();   // FSM-gap log line when LogHitches is on (gated there)
    }

    void Update()
    {
        Recipe.Tick();
    }

    void OnDestroy()
    {
        Restrict.Lift("hot reload", true);
        Pin.End("gone", true);
        harmony?.UnpatchSelf();
    }
}
