/*
 * The host example: does BepInEx's part and no more. It lays out a BepInEx folder (plugins,
 * config) under the directory given as the first argument, or a new temporary one, puts
 * Vespa.dll in the plugins folder and loads it as that plug-in file, creates each BaseUnityPlugin that
 * carries BepInPlugin on a GameObject, as BepInEx's chainloader does, runs frames, plays the
 * game and the player's part (Game.cs), destroys it and prints what it did. Further arguments "Section/Key=value" are written into the plug-in's .cfg
 * before it loads, as a player sets them. A plug-in whose hard dependency is not installed is skipped; the
 * FsmUtil stand-in in stubs/ counts as the installed plug-in org.silksong-modding.fsmutil, unless
 * --without-fsmutil is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

static class Program
{
    const int Frames = 3;

    static int Main(string[] args)
    {
        bool noFsmUtil = args.Contains("--without-fsmutil");
        string folder = args.FirstOrDefault(a => !a.Contains('=') && a != "--without-fsmutil");
        string root = folder != null ? Path.GetFullPath(folder) : Path.Combine(Path.GetTempPath(), "vespa-host-" + Guid.NewGuid().ToString("N"));
        Paths.PluginPath = Path.Combine(root, "BepInEx", "plugins");
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        string pluginDir = Path.Combine(Paths.PluginPath, "Vespa");
        Directory.CreateDirectory(pluginDir);
        Directory.CreateDirectory(Paths.ConfigPath);
        Console.WriteLine($"host: BepInEx folder {Path.Combine(root, "BepInEx")}");

        string dll = Path.Combine(pluginDir, "Vespa.dll");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Vespa.dll"), dll, true);
        string recipes = Path.Combine(AppContext.BaseDirectory, "Recipes");
        if (Directory.Exists(recipes))
        {
            Directory.CreateDirectory(Path.Combine(pluginDir, "Recipes"));
            foreach (var f in Directory.GetFiles(recipes)) File.Copy(f, Path.Combine(pluginDir, "Recipes", Path.GetFileName(f)), true);
        }
        Assembly assembly = Assembly.LoadFrom(dll);
        Console.WriteLine($"host: loaded {dll}");

        if (!noFsmUtil) Chainloader.PluginInfos["org.silksong-modding.fsmutil"] = new PluginInfo { Metadata = new BepInPlugin("org.silksong-modding.fsmutil", "FsmUtil", "0.3.0") };

        var types = assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
            .ToList();
        if (types.Count == 0)
        {
            Console.WriteLine("host: no plug-in was found in Vespa.dll");
            return 0;
        }

        Game.Make();
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (var type in types)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var missing = type.GetCustomAttributes<BepInDependency>()
                .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                Console.WriteLine($"host: skipped {meta.Name} {meta.Version}: missing {string.Join(", ", missing)}");
                continue;
            }
            // Settings from the command line, as a player writes them into the .cfg before the game starts.
            var settings = args.Select(a => a.Split('=', 2)).Where(kv => kv.Length == 2 && kv[0].Contains('/')).ToList();
            if (settings.Count > 0)
                File.WriteAllLines(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), settings.GroupBy(kv => kv[0].Substring(0, kv[0].LastIndexOf('/')))
                    .SelectMany(g => new[] { $"[{g.Key}]" }.Concat(g.Select(kv => $"{kv[0].Substring(kv[0].LastIndexOf('/') + 1)} = {kv[1]}"))));
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = dll };
            var plugin = (BaseUnityPlugin)manager.AddComponent(type);
            Console.WriteLine($"host: created {meta.Name} {meta.Version} ({meta.GUID}), config {plugin.Config.ConfigFilePath}");
        }

        for (int i = 0; i < Frames; i++) PlayerLoop.RunFrame();
        Console.WriteLine($"host: ran {Frames} frames");

        Player.Journey();

        UnityEngine.Object.Destroy(manager);
        Console.WriteLine("host: destroyed the plug-ins' object");
        return 0;
    }
}
