/*
 * Hornet's silk skills in the host's Silk Specials, as the game has them: Thread Storm, Silkspear
 * and Sharpdart, each a run of states from its start state back to Idle, and Pale Nails' cast
 * (BossNeedle Cast), which fires its three nails (Projectile A, B, C), each aiming by its Control
 * machine from Fire Antic to Launch. The scripted player uses Thread Storm beside her while she
 * rests, and takes the talk she offers as she kneels.
 */
using System;
using System.Linq;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;

static partial class Game
{
    /// <summary>The skills on <paramref name="sp"/>, each started from Idle by its own event.</summary>
    static void Skills(PlayMakerFSM sp)
    {
        Run(sp, "THREAD STORM", "A Sphere Antic", "A Sphere Zap?", "A Sphere Start", "A Sphere", "Extend", "A Sphere Repeat");
        Run(sp, "SILKSPEAR", "N Throw Start", "N Throw Antic G", "Silkspear Zap FX", "Start Throw", "Damager R", "Needle Return");
        Run(sp, "SHARPDART", "Silk Charge Begin", "Silk Charge Kick Up?", "Silk Charge Antic", "Silk Charge Zap FX", "Silk Charge Start", "Silk Charge");
        var nails = new[] { "Projectile A", "Projectile B", "Projectile C" }.Select(name =>
        {
            var control = Keep(new GameObject(name)).AddComponent<PlayMakerFSM>();
            control.FsmName = "Control";
            control.AddState("Ready");
            Run(control, "FIRE", "Fire Antic", "Get Target", "Fire", "Launch");
            return control;
        }).ToList();
        Run(sp, "PALE NAILS", "BossNeedle Cast");
        ((Lasts)sp.Fsm.GetState("BossNeedle Cast").Actions[0]).Then = () => nails.ForEach(n => n.SendEvent("FIRE"));
        sp.FsmVariables.GameObjectVariables = sp.FsmVariables.GameObjectVariables.Concat(nails.Select(n => new FsmGameObject(n.name) { Value = n.gameObject })).ToArray();
    }

    /// <summary>States <paramref name="states"/> of <paramref name="fsm"/>, entered by <paramref name="evt"/> from its first state, each lasting 0.2 s, then back to the first.</summary>
    static void Run(PlayMakerFSM fsm, string evt, params string[] states)
    {
        var rest = fsm.Fsm.States[0];
        rest.AddTransition(evt, states[0]);
        for (int i = 0; i < states.Length; i++)
        {
            var s = fsm.AddState(states[i]);
            s.AddAction(new Lasts());
            s.AddTransition("FINISHED", i + 1 < states.Length ? states[i + 1] : rest.Name);
        }
    }
}

/// <summary>A skill's beat: it lasts 0.2 s, then <see cref="Then"/> runs.</summary>
sealed class Lasts : FsmStateAction
{
    public Action Then;
    float left;

    public override void OnEnter() => left = 0.2f;

    public override void OnUpdate()
    {
        if ((left -= Time.deltaTime) > 0f) return;
        Then?.Invoke();
        Finish();
    }
}

static partial class Player
{
    /// <summary>Once she rests shown in Idle, uses Thread Storm beside her and prints her answer.</summary>
    public static void Skill(float seconds)
    {
        var sp = Game.Hero.GetComponents<PlayMakerFSM>().First(f => f.FsmName == "Silk Specials");
        if (!Game.RunUntil(() => WatchHer()?.GetComponent<MeshRenderer>()?.enabled == true && herState == "Idle", seconds))
        {
            Console.WriteLine("host: she never rests: no skill used");
            return;
        }
        var body = GameObject.Find("Vespa").transform.Find("Body Damager")?.GetComponent<Collider2D>();
        if (body != null) Game.Hero.transform.position = body.bounds.center + new Vector3(-0.6f, 0f, 0f);
        Console.WriteLine("host: the player uses Thread Storm beside her");
        sp.SendEvent("THREAD STORM");
        float from = Time.time;
        Game.RunUntil(() => WatchHer() == null || herState != "Idle", 2f);
        Console.WriteLine($"host: she answers {(Time.time - from):0.00} s after it: {herState}");
        Game.RunUntil(() => { WatchHer(); return false; }, 3f);
    }

    /// <summary>Walks up to a talk she offers and takes it; her states are printed while she is there.</summary>
    public static void TakeTalk()
    {
        if (GameObject.Find("Vespa") != null) WatchHer();
        var talk = UnityEngine.Object.FindObjectsByType<InteractableBase>(FindObjectsSortMode.None)
            .FirstOrDefault(i => i.InteractLabel == InteractableBase.PromptLabels.Talk && i.IsInteractable);
        if (talk == null) return;
        Game.Hero.transform.position = talk.transform.position;
        Console.WriteLine($"host: the player talks to her at {talk.name}");
        talk.TryInteract();
    }
}
