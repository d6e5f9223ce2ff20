/*
 * Covers two terrain behaviours. A host run with Mask Bind on six stuck stings lowers Hornet's max
 * health, lays chained masks over the lost orbs, and gives the health back on either death.
 * OneThunk lets one of her blades thunk off the floor once per strike. A Harmony postfix on
 * GenerateTerrainThunk counts the thunks while the blade is moved into a layer-8 floor frame by
 * frame.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Vespa.Boss;
using Xunit;
using Object = UnityEngine.Object;

namespace Vespa.Tests;

public class TerrainTests : IDisposable
{
    readonly List<GameObject> made = new();
    /// <summary>
    /// Static, because Harmony calls the static postfix Thunked, which has no test instance.
    /// </summary>
    static int thunks;

    public TerrainTests() => VespaPlugin.Log ??= new ManualLogSource("Vespa");

    public void Dispose() { foreach (var go in made) Object.Destroy(go); }

    [Fact]
    public void Mask_Bind_on_six_stuck_stings_seals_Hornets_missing_health_under_chained_masks_and_her_defeat_gives_it_back()
    {
        var log = HostRun.With("0. Practice/Spam=Mask Bind", "Proto: Mask Bind/StagePins=6").Replace("\r", "");
        Assert.Matches("host: her sting stuck in Memory Floor", log);
        Assert.Matches("host: her sting stuck in Vespa Wall R", log);
        // A max in the 90s against her own 100 shows the chained masks covering the orbs from that
        // max up to 100.
        Assert.Matches("her Control machine: Bind Conduct\n(.*\n)*host: the HUD: Hornet's max health 9\\d \\(her own 100\\)\nhost: the HUD: \\d chained masks laid over her orbs 9\\d-100", log);
        Assert.Matches("restrict: off \\(her death, no HUD machine\\) masks(.*\n)*host: the HUD: Hornet's max health 100 \\(her own 100\\)", log);
        Assert.Matches("restrict: off \\(Hornet's death\\) masks", log);
    }

    /// <summary>
    /// Harmony binds __result to the patched method's return value, and only a non-zero vector is
    /// counted as a thunk.
    /// </summary>
    static void Thunked(Vector2 __result) { if (__result != Vector2.zero) thunks++; }

    [Fact]
    public void A_blade_of_hers_thunks_off_terrain_once_a_strike_and_again_once_off_for_NewStrike_seconds()
    {
        var h = new Harmony("tests.thunk");
        OneThunk.Init(h);
        h.Patch(AccessTools.Method(typeof(TerrainThunkUtils), "GenerateTerrainThunk"), postfix: new HarmonyMethod(typeof(TerrainTests), nameof(Thunked)));
        var floor = new GameObject("Floor") { layer = 8 };
        floor.AddComponent<BoxCollider2D>().size = new Vector2(20f, 1f);
        var blade = new GameObject("Blade");
        made.AddRange(new[] { floor, blade });
        blade.AddComponent<Rigidbody2D>().gravityScale = 0f;
        blade.AddComponent<BoxCollider2D>();
        blade.AddComponent<DamageHero>();
        blade.AddComponent<OneThunk>();
        void Strike(float off = 0f)
        {
            // Deactivating the blade over a frame of the given length keeps it out of play that
            // long. Half of NewStrike keeps it the same strike, and 1.5 times NewStrike starts a
            // new one.
            if (off > 0f) { blade.SetActive(false); PlayerLoop.RunFrame(off); blade.SetActive(true); }
            // At y 3, the blade's 1 x 1 box is clear of the 20 x 1 floor, whose top is at 0.5. At
            // 0.9 its bottom edge sits at 0.4, overlapping the floor.
            blade.transform.position = new Vector3(0f, 3f, 0f);
            PlayerLoop.RunFrame(0.05f);
            blade.transform.position = new Vector3(0f, 0.9f, 0f);    // meets the floor's top
            PlayerLoop.RunFrame(0.05f);
        }
        try
        {
            thunks = 0;
            Strike();
            Strike();                                  // the same strike meets it again
            Strike(OneThunk.NewStrike / 2f);           // off too briefly: still the same strike
            Assert.Equal(1, thunks);
            Strike(OneThunk.NewStrike * 1.5f);         // a new strike
            Assert.Equal(2, thunks);
        }
        finally { h.UnpatchAll("tests.thunk"); }
    }
}
