/*
 * Her stagger: after HitMax hits the stun counter sends STUN, and she is knocked back with her
 * look's KnockGravity, lands, lies dazed for a while and rises. A hit while dazed plays the look's
 * Hit clip and cuts the daze short. The look names each clip; Make builds those she lacks.
 */
using System;
using BepInEx.Configuration;
using BossKit.Core;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;

namespace Vespa.Boss;

/// <summary>
/// Her stun: knocked down, dazed, then up again, with the clips its look names.
/// </summary>
internal sealed class Stagger : Part<Kit>
{
    /// <summary>The clips and numbers a stagger plays with.</summary>
    public sealed class Look
    {
        public string Down, Air, Land, Dazed, Rise, Hit;
        /// <summary>Gravity scale while she is knocked through the air.</summary>
        public float KnockGravity = 1f;
        /// <summary>Where the daze mark sits, from her body.</summary>
        public Vector3 DazedAt;
        /// <summary>Builds the clips the look needs on her rig.</summary>
        public Action<Kit> Make;
    }

    readonly string section;
    readonly Look look;
    ConfigEntry<bool> on;
    ConfigEntry<int> hitMax;
    ConfigEntry<float> dazed;
    ConfigEntry<float> knock;

    public Stagger(string section, Look look)
    {
        this.section = section;
        this.look = look;
    }

    public override string Name => "Stagger";

    /// <summary>Whether she can be staggered.</summary>
    public bool On => on != null && on.Value;

    /// <summary>The hits that stagger her.</summary>
    public int HitMax => hitMax != null ? hitMax.Value : int.MaxValue;

    public override void Bind(ConfigFile config)
    {
        on = config.Bind(section, "Enabled", true, "Her stagger after enough hits.");
        hitMax = config.Bind(section, "HitMax", 12, new ConfigDescription("Hits that stagger her.", new AcceptableValueRange<int>(1, 100)));
        dazed = config.Bind(section, "DazedSeconds", 2f, "How long she lies dazed.");
        knock = config.Bind(section, "KnockSpeed", 8f, "How fast the stagger knocks her away from the Knight.");
    }

    public override void Prepare(Kit k) => look.Make?.Invoke(k);

    public override void Build(Kit k)
    {
        var down = k.New(Name, "Stun Knock");
        var land = k.New(Name, "Stun Landing");
        var daze = k.New(Name, "Stun Daze");
        var hit = k.New(Name, "Stun Struck");
        var rise = k.New(Name, "Stun Up");
        float gravity = 1f;
        down.AddAction(new Do
        {
            What = "Knocked away from the Knight, falling with the look's gravity.",
            Enter = () =>
            {
                k.Interrupt();
                k.AllHitsOff();
                k.FaceHero();
                k.Play(k.Grounded ? look.Down : look.Air);
                if (k.Body != null)
                {
                    gravity = k.Body.gravityScale;
                    k.Body.gravityScale = look.KnockGravity;
                    k.Body.linearVelocity = new Vector2(-k.HeroSide * knock.Value, knock.Value);
                }
            },
            Update = () =>
            {
                if (k.Body == null || (k.Body.linearVelocity.y <= 0f && k.Grounded)) k.Fsm.SendEvent("FINISHED");
            },
            Exit = () => { if (k.Body != null) k.Body.gravityScale = gravity; },
        });
        down.AddTransition("FINISHED", land.Name);
        land.AddAction(new Do
        {
            What = "She hits the floor.",
            Enter = () =>
            {
                k.Mover.Stop();
                k.Grounding();
                k.Dust(big: true);
                k.Play(look.Land);
            },
        });
        land.AddAction(Steps.After(() => 0.25f));
        land.AddTransition("FINISHED", daze.Name);
        daze.AddAction(new Do { What = "Dazed on the floor.", Enter = () => k.Play(look.Dazed) });
        daze.AddAction(Steps.After(() => dazed.Value));
        daze.AddTransition("FINISHED", rise.Name);
        daze.AddTransition("TOOK DAMAGE", hit.Name);
        hit.AddAction(new Do { What = "Struck while dazed: the daze is cut short.", Enter = () => k.Play(look.Hit) });
        hit.AddAction(Steps.After(() => 0.2f));
        hit.AddTransition("FINISHED", rise.Name);
        rise.AddAction(new Do { What = "Back on her feet.", Enter = () => k.Play(look.Rise) });
        rise.AddAction(Steps.After(() => 0.5f));
        rise.AddTransition("FINISHED", k.MoveEnd.Name);
        k.Global("STUN", down);
    }
}
