/*
 * Patches StunCounter in, then drives a dummy with 100 hp and a Control machine that goes from
 * Idle to Stunned on STUN and back on GO. The dummy is tracked with a limit of 3 hits and a switch
 * that the test flips.
 */
using BossKit;
using BossKit.Fight;
using HarmonyLib;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;
using Xunit;

namespace Vespa.Tests;

public class StunCounterTests
{
    [Fact]
    public void Stuns_at_the_limit_start_again_any_hit_stuns_while_asked_and_a_killing_hit_never()
    {
        new Harmony("tests.stun").PatchAll(typeof(StunCounter));
        var body = new GameObject("Stun Dummy");
        var health = body.AddComponent<HealthManager>();
        health.hp = 100;
        var fsm = body.AddComponent<PlayMakerFSM>();
        fsm.FsmName = "Control";
        fsm.AddState("Idle").AddTransition("STUN", "Stunned");
        fsm.AddState("Stunned").AddTransition("GO", "Idle");
        fsm.SetState("Idle");
        bool on = true;
        // Three hits stun. One hit with stuns off restarts the count, so two hits before it and
        // two after never reach 3.
        StunCounter.Track("Stun Dummy", () => 3, () => on, "Control", "STUN");
        void Hit() => health.Hit(new HitInstance { DamageDealt = 1 });

        Hit(); Hit();
        Assert.Equal("Idle", fsm.ActiveStateName);
        Hit();
        Assert.Equal("Stunned", fsm.ActiveStateName);

        fsm.SendEvent("GO");
        Hit(); Hit();
        on = false; Hit();                      // stuns off: the count starts again
        on = true; Hit(); Hit();
        Assert.Equal("Idle", fsm.ActiveStateName);

        // AnyHitStuns makes a single hit stun, except a hit that takes hp to 0, which leaves the
        // state at Idle. The finally block puts the default back even if an assert fails.
        StunCounter.AnyHitStuns = () => true;
        try
        {
            Hit();
            Assert.Equal("Stunned", fsm.ActiveStateName);
            fsm.SendEvent("GO");
            health.hp = 1; Hit();                   // the killing hit: her death, no stun
            Assert.Equal("Idle", fsm.ActiveStateName);
        }
        finally { StunCounter.AnyHitStuns = () => false; }
    }
}
