/*
 * Exercises four boss rules against a small game world: the attempt record kept in scene data, the
 * mask restriction on Hornet's live max health, the weighted move pick with run caps and overdue
 * debts, and the multiplier on needle hits. World gives PlayerData 5 max health, a GameManager in
 * Memory_Red and a HeroController. Every object goes through Make into made, so Dispose can
 * destroy them, then clear the game singletons and delete the config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BossKit.Fight;
using GlobalEnums;
using HarmonyLib;
using HutongGames.PlayMaker;
using UnityEngine;
using Vespa.Boss;
using Xunit;
using Object = UnityEngine.Object;
using Record = Vespa.Boss.Record;

namespace Vespa.Tests;

public class RulesTests : IDisposable
{
    readonly string cfg = Path.Combine(Path.GetTempPath(), "vespa-rules-" + Guid.NewGuid().ToString("N") + ".cfg");
    readonly List<GameObject> made = new();

    /// <summary>
    /// A logger is set only if none is set yet, so one ManualLogSource serves every test.
    /// </summary>
    public RulesTests() => VespaPlugin.Log ??= new ManualLogSource("Vespa");

    public void Dispose()
    {
        foreach (var go in made) Object.Destroy(go);
        SceneData.instance = null;
        PlayerData.instance = null;
        File.Delete(cfg);
    }

    GameObject Make(string name) { var go = new GameObject(name); made.Add(go); return go; }

    (PlayerData, GameManager, HeroController) World()
    {
        var pd = PlayerData.instance = new PlayerData { maxHealth = 5, health = 5 };
        var gm = Make("GM").AddComponent<GameManager>();
        gm.sceneName = "Memory_Red";
        return (pd, gm, Make("Hero").AddComponent<HeroController>());
    }

    [Fact]
    public void Record_keeps_the_first_clear_and_takes_a_new_best_only_for_fewer_hits_or_as_few_in_less_time()
    {
        SceneData.instance = new SceneData();
        var (pd, gm, hero) = World();
        // At 100 health, the 15 hits taken over all attempts leave her alive.
        pd.health = 100;
        // Each saved stat is a persistent int of Memory_Red, keyed by its label inside the mod's
        // key text.
        int Saved(string what) => SceneData.instance.PersistentInts.GetValueOrDefault("Memory_Red", $"Vespa {what} (io.github.garlero.vespa)");
        // One attempt runs a frame before Begin, then the hits, then frames of 0.1 s each, so 10
        // frames come to about one second. Won is called only when won is true.
        void Attempt(int hits, int frames, bool won = true)
        {
            PlayerLoop.RunFrame(0.1f);
            Record.Begin();
            for (int i = 0; i < hits; i++) hero.TakeQuickDamage(1, false);
            for (int i = 0; i < frames; i++) PlayerLoop.RunFrame(0.1f);
            if (won) Record.Won();
        }

        Attempt(3, 10);
        // Attempt 1 is both the first clear and the best so far, with 3 hits.
        Assert.Equal((1, 3, 1, 3), (Saved("First Clear Attempt"), Saved("First Clear Hits"), Saved("Best Attempt"), Saved("Best Hits")));
        // About 10 frames of 0.1 s, so the time falls between 1000 and 1200 ms.
        int firstMs = Saved("First Clear Ms");
        Assert.InRange(firstMs, 1000, 1200);

        Attempt(4, 2);                                   // more hits, though faster
        Attempt(3, 20);                                  // as many hits, slower
        // Attempt 2 loses on hits (4 against 3), and attempt 3 ties on hits but is slower, so the
        // best stays attempt 1 at firstMs.
        Assert.Equal((1, firstMs), (Saved("Best Attempt"), Saved("Best Ms")));

        Attempt(3, 5);                                   // as many hits, faster
        Assert.Equal(4, Saved("Best Attempt"));
        Assert.True(Saved("Best Ms") < firstMs);

        Attempt(2, 30);                                  // fewer hits, however slow
        Assert.Equal((5, 2), (Saved("Best Attempt"), Saved("Best Hits")));

        // Attempt 6 begins but is not won. Won called after the scene changes is not counted, so
        // the best stays attempt 5, while Attempts still reads 6.
        Attempt(0, 1, won: false);                       // hitless but left the arena: no win
        gm.sceneName = "Elsewhere";
        PlayerLoop.RunFrame(0.1f);
        Record.Won();
        Assert.Equal((6, 5, 2), (Saved("Attempts"), Saved("Best Attempt"), Saved("Best Hits")));
        // The first-clear fields stay as attempt 1 left them.
        Assert.Equal((1, 3, firstMs), (Saved("First Clear Attempt"), Saved("First Clear Hits"), Saved("First Clear Ms")));
    }

    [Fact]
    public void Restrict_lowers_the_live_max_by_hits_to_a_floor_of_1_caps_heals_and_Lift_gives_the_max_back()
    {
        Restrict.Init(new Harmony("tests.restrict"));
        var (pd, _, hero) = World();
        var k = new Kit(Make("Boss").AddComponent<PlayMakerFSM>());

        // Each call lowers the live max further: 5 - 1 = 4, then 4 - 2 = 2, then 2 - 3 = -1, which
        // floors at 1. Health follows the max down.
        Restrict.Masks(k, 0);
        Assert.False(Restrict.On);
        Restrict.Masks(k, 1);
        Assert.Equal((4, 4), (pd.CurrentMaxHealth, pd.health));
        Restrict.Masks(k, 2);
        Assert.Equal((2, 2), (pd.CurrentMaxHealth, pd.health));
        // A heal of 3 stops at the lowered max of 2.
        pd.AddHealth(3);
        Assert.Equal(2, pd.health);
        Assert.Equal(5, new PlayerData { maxHealth = 5 }.CurrentMaxHealth);   // only the game's own data is capped
        Restrict.Masks(k, 3);
        Assert.Equal(1, pd.CurrentMaxHealth);
        Assert.Equal(5, pd.maxHealth);                                          // the saved value is never written

        // Hornet's death lifts the restriction and gives back the max of 5, so a heal from 1 by 3
        // reaches 4 uncapped.
        hero.Die();
        Assert.False(Restrict.On);
        Assert.Equal(5, pd.CurrentMaxHealth);
        pd.AddHealth(3);
        Assert.Equal(4, pd.health);
    }

    [Fact]
    public void Pick_never_offers_a_row_at_its_run_cap_or_of_weight_0_weighs_the_rest_and_takes_the_most_overdue_first()
    {
        // With SaveOnConfigSet off, setting values does not write the temp file on each change.
        var config = new ConfigFile(cfg, false) { SaveOnConfigSet = false };
        Brain.Bind(config);
        var weights = new Dictionary<string, float> { ["DP"] = 1f, ["Dash"] = 1f, ["Volley"] = 3f, ["Double Slash"] = 0f, ["Somersault"] = 0f, ["Needle Throw"] = 0f };
        foreach (var (move, w) in weights)
        {
            // In BepInEx, binding an existing section and key returns that entry, so these values
            // set the weights the pick reads.
            config.Bind("5. Brain pick: " + move, "Weight", 1f).Value = w;
            Brain.Moves.First(m => m.Label == move).On.Value = true;
        }
        var k = new Kit(Make("Boss").AddComponent<PlayMakerFSM>());
        k.Began("Dash"); k.Began("Dash");               // Dash at its cap of 2 in a row
        // Roll is a private static method of BrainList, reached by reflection and called with the
        // kit and null. Pick reads the Move field of the returned row, or gives null if Roll
        // returns null.
        var roll = typeof(BrainList).GetMethod("Roll", BindingFlags.NonPublic | BindingFlags.Static);
        string Pick()
        {
            object row = roll.Invoke(null, new object[] { k, null });
            return (string)row?.GetType().GetField("Move").GetValue(row);
        }

        // The fixed seed makes the 400 rolls repeatable. Only DP (weight 1) and Volley (weight 3)
        // can come up, because Dash is capped and the rest weigh 0. Volley's expected share is 3 /
        // 4 of 400, which is 300, and the range allows 40 either way.
        UnityEngine.Random.InitState(7);
        var picks = Enumerable.Range(0, 400).Select(_ => Pick()).ToList();
        Assert.Equal(new[] { "DP", "Volley" }, picks.Distinct().OrderBy(m => m));
        Assert.InRange(picks.Count(m => m == "Volley"), 260, 340);

        // Debts then outweigh weights. DP, owed 6, wins every roll, while Dash (9, capped) and
        // Needle Throw (7, weight 0) are passed over. Once Volley is owed 7, more than DP's 6, it
        // wins every roll.
        for (int i = 0; i < 9; i++) k.Owed.Skipped("Dash");      // most overdue, but still capped
        for (int i = 0; i < 7; i++) k.Owed.Skipped("Needle Throw"); // overdue, but weight 0
        for (int i = 0; i < 6; i++) k.Owed.Skipped("DP");
        Assert.All(Enumerable.Range(0, 50).Select(_ => Pick()), m => Assert.Equal("DP", m));
        for (int i = 0; i < 7; i++) k.Owed.Skipped("Volley");    // more overdue than the DP
        Assert.All(Enumerable.Range(0, 50).Select(_ => Pick()), m => Assert.Equal("Volley", m));
    }

    [Fact]
    public void Needle_hits_take_their_levels_multiplier_other_hits_and_unreadable_curves_stay_whole()
    {
        // Took returns the hp that one hit removed.
        int Took(HealthManager h, int damage, AttackTypes type = AttackTypes.Nail)
        {
            int was = h.hp;
            h.Hit(new HitInstance { DamageDealt = damage, AttackType = type });
            return was - h.hp;
        }
        // Each dummy gets 10000 hp, so no hit here kills it, before NeedleScale applies the curve
        // text.
        HealthManager Dummy(string curve)
        {
            var h = Make("Needle Dummy").AddComponent<HealthManager>();
            h.hp = 10000;
            BossBody.NeedleScale(h, curve);
            return h;
        }

        var boss = Dummy("0.1, 2, 1, 0.25, 3");
        var flat = Dummy("2");                           // a second curve: patched once, not twice
        // Damages 5, 9, 13, 17 and 21 meet the curve entries in turn: 5 x 0.1 = 0.5 gives 1, 9 x 2
        // = 18, 13 x 1 = 13, 17 x 0.25 = 4.25 gives 4, and 21 x 3 = 63.
        Assert.Equal(new[] { 1, 18, 13, 4, 63 }, new[] { 5, 9, 13, 17, 21 }.Select(d => Took(boss, d)));   // 5 x 0.1 floors at 1
        Assert.Equal(42, Took(flat, 21));                // past the curve's end: its last entry
        // A spell hit is not a needle hit, so it keeps its full 9.
        Assert.Equal(9, Took(boss, 9, AttackTypes.Spell));
        // A curve with an unreadable entry, or with a 0 entry, leaves the hit whole at 9.
        Assert.Equal(9, Took(Dummy("1, x, 2"), 9));
        Assert.Equal(9, Took(Dummy("2, 0, 2"), 9));
    }
}
