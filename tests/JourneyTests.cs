/*
 * Runs the host's game and scripted player once inside the test process, captures everything
 * printed to the console, and then checks that log for the lines each stage of the run prints.
 * Journey is an xUnit class fixture, built once and shared by every test in JourneyTests, so the
 * tests only read its Log, Config and PatchedAfter and never drive the game themselves. The
 * assembly-wide attribute turns off parallel tests, because Journey replaces the process-wide
 * Console.Out and sets static paths and the Chainloader's plugin table.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vespa.Tests;

/// <summary>The host's game and scripted player, once: the plug-in loaded, her item used, the challenge taken, she struck down, the plug-in destroyed.</summary>
public sealed class Journey
{
    public readonly string Log;
    public readonly string Config;
    public readonly bool PatchedAfter;

    public Journey()
    {
        // A fresh temp folder for each run keeps one run's config and plugins from being read by
        // another.
        var root = Path.Combine(Path.GetTempPath(), "vespa-tests-" + Guid.NewGuid().ToString("N"));
        Paths.PluginPath = Path.Combine(root, "plugins");
        Paths.ConfigPath = Path.Combine(root, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // The config file is written before the plugin is added, so the plugin starts with
        // Staggers = true; the stagger and Cross Stitch checks below rely on it.
        File.WriteAllLines(Path.Combine(Paths.ConfigPath, VespaPlugin.Id + ".cfg"), new[] { "[4. Stagger]", "Staggers = true" });
        // An entry under this id in the Chainloader's table makes that plugin appear loaded to
        // anything that looks it up there.
        Chainloader.PluginInfos["org.silksong-modding.fsmutil"] = new PluginInfo { Metadata = new BepInPlugin("org.silksong-modding.fsmutil", "FsmUtil", "0.3.0") };
        var was = Console.Out;
        var log = new StringWriter();
        // The finally restores the previous writer even if the run throws; Log is set only after
        // that, so a throw leaves no fixture at all.
        Console.SetOut(log);
        try
        {
            Game.Make();
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            Config = manager.AddComponent<VespaPlugin>().Config.ConfigFilePath;
            // A condition that is never true makes RunUntil run for the whole 0.1 before the
            // scripted player begins.
            Game.RunUntil(() => false, 0.1f);
            Player.Journey();
            UnityEngine.Object.Destroy(manager);
            // One more frame lets the deferred Destroy take effect before the patch check.
            PlayerLoop.RunFrame();
            PatchedAfter = Harmony.HasAnyPatches(VespaPlugin.Id);
        }
        finally { Console.SetOut(was); }
        Log = log.ToString();
    }
}

public class JourneyTests : IClassFixture<Journey>
{
    readonly Journey j;
    public JourneyTests(Journey journey) => j = journey;

    /// <summary>
    /// Each line only has to appear somewhere in the log; their order is not checked.
    /// </summary>
    void Saw(params string[] lines)
    {
        foreach (var line in lines) Assert.Contains(line, j.Log);
    }

    [Fact]
    public void Starts_with_its_settings_written_its_voice_table_and_recipes_read()
    {
        Saw("Vespa 1.0.1 loaded", "voice: the table read", "recipes: 11 read");
        Assert.Contains("MaxHealth = 1800", File.ReadAllText(j.Config));
    }

    [Fact]
    public void The_memory_item_is_listed_its_use_goes_into_Memory_Red_and_a_death_there_wakes_her_where_she_used_it() =>
        Saw("memory item: in the inventory's list", "memory item: the pop: her memory now", "entry: into her memory", "host: now in Memory_Red",
            "entry: Hornet died in her memory: she wakes at Bellhart by Bench", "host: Hornet wakes in Bellhart");

    [Fact]
    public void Her_room_is_staged_and_Hornet_wakes_in_it() =>
        Saw("room Memory_Red: staged", "body: Vespa made from scratch", "room: the Hive memory's wake-up cut short", "host: Hornet is awake in her memory");

    [Fact]
    public void The_challenge_starts_the_fight_her_title_and_her_moves()
    {
        Saw("challenge: taken", "room Memory_Red: the fight starts", "title: Vespa's title shown (MENTOR / VESPA)", "brain: Vespa's Control machine built from code", "record: Hornet hit");
        Assert.Matches("her Control machine: [A-Za-z ]+ Seq", j.Log);
    }

    [Fact]
    public void Her_share_of_a_hit_follows_the_tool_share_and_the_needle_curve_enough_hits_stagger_her_and_she_breaks_Cross_Stitch() =>
        Saw("a red tool strike of 21 took 10", "a needle strike of 21 took 20", "her Control machine: Stun Knock",
            "Cross Stitch struck: Bonk", "Silk Specials: Vespa Guard Broken");

    [Fact]
    public void Her_music_plays_and_the_Needolin_draws_her_lines_in_turn()
    {
        Saw("wiring: her music: Cloak Battle", "host: the music plays Cloak Battle");
        // Carriage returns are dropped so the pattern's \n matches any line ending; the pattern
        // needs the three lines in this order, with any lines between them.
        Assert.Matches("draws from her: Cease your weaving!\\n(.*\\n)*.*draws from her: Fight!\\n(.*\\n)*.*draws from her: Do you mock me, Child\\?", j.Log.Replace("\r", ""));
    }

    [Fact]
    public void Her_defeat_is_recorded_as_the_first_clear() =>
        Saw("her Control machine: Death Hit", "record: attempt 1 won", "the first clear, the best", "wiring: beaten, saved", "entry: her win: out to Hornet's respawn", "host: ends in Bellhart");

    [Fact]
    public void Destroying_the_plugin_takes_its_patches_back() => Assert.False(j.PatchedAfter);
}
