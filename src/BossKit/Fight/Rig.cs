/*
 * The base of a boss's rig: what every state of a PlayMaker-driven boss reaches for. It holds the
 * boss's object, machine, body, health and animator, plays and holds clips, adds the boss's own
 * states and global transitions, and keeps the interrupt callbacks that a cut-short move runs.
 * It also keeps the brain's running record: the last move and its streak, what each move is owed
 * for being passed over, the neutral moves, the phase, and a move queued to follow. Teardown hooks
 * are handed to the kit and run when the plug-in goes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;

namespace BossKit.Fight;

abstract class Rig
{
    /// <summary>The boss's object, the owner of its machine.</summary>
    public readonly GameObject Self;
    /// <summary>The machine the rig builds into.</summary>
    public readonly PlayMakerFSM Fsm;
    public readonly Rigidbody2D Body;
    public readonly HealthManager Health;
    public readonly tk2dSpriteAnimator Anim;
    /// <summary>Which way the boss's art is drawn; the subclass sets it.</summary>
    protected bool DrawnFacingLeft;

    private readonly List<Action> interrupts = new();

    protected Rig(PlayMakerFSM fsm)
    {
        Fsm = fsm;
        Self = fsm.gameObject;
        Body = Self.GetComponent<Rigidbody2D>();
        Health = Self.GetComponent<HealthManager>();
        Anim = Self.GetComponent<tk2dSpriteAnimator>();
    }

    /// <summary>The kit's log.</summary>
    public static ManualLogSource Log => Kit.Log;

    /// <summary>Runs <paramref name="undo"/> when the plug-in goes; <paramref name="what"/> names it in the log.</summary>
    public static void OnTeardown(string what, Action undo)
    {
        if (undo != null) Kit.Teardowns.Add((what, undo));
    }

    /// <summary>Hero x less the boss's x: positive while the hero is to the right; zero with no hero.</summary>
    public float DX => HeroController.instance ? HeroController.instance.transform.position.x - Self.transform.position.x : 0f;

    /* ---------- clips ---------- */

    public void Play(string clip)
    {
        if (Anim == null) return;
        Anim.Resume();
        Anim.Play(clip);
    }

    public void PlayFrom(string clip, int frame)
    {
        if (Anim == null) return;
        Anim.Resume();
        Anim.PlayFromFrame(clip, frame);
    }

    /// <summary>Shows one frame of a clip and keeps it there until the next Play.</summary>
    public void Hold(string clip, int frame)
    {
        if (Anim == null) return;
        Anim.PlayFromFrame(clip, frame);
        Anim.Pause();
    }

    /* ---------- machine ---------- */

    /// <summary>The state that picks the next move.</summary>
    public FsmState Decide;
    /// <summary>Where every move's last state goes on FINISHED.</summary>
    public FsmState MoveEnd;
    /// <summary>State name to the move (or piece) that owns it.</summary>
    public readonly Dictionary<string, string> MoveOf = new();

    /// <summary>A new state of the boss's machine, recorded as <paramref name="owner"/>'s.</summary>
    public FsmState New(string owner, string name)
    {
        var s = Fsm.AddState(name);
        MoveOf[name] = owner;
        return s;
    }

    /// <summary><paramref name="evt"/> leads to <paramref name="to"/> from any state.</summary>
    public void Global(string evt, FsmState to) =>
        Fsm.Fsm.GlobalTransitions = Fsm.Fsm.GlobalTransitions.Append(new FsmTransition
        {
            FsmEvent = FsmEvent.GetFsmEvent(evt),
            ToState = to.Name,
            ToFsmState = to,
        }).ToArray();

    /// <summary>Logs each owner with its states.</summary>
    public void TellMoves()
    {
        foreach (var g in MoveOf.GroupBy(p => p.Value))
            Kit.Note($"rig: {g.Key}: {string.Join(", ", g.Select(p => p.Key))}");
    }

    /// <summary>Called, in order, whenever a move is cut short.</summary>
    public void OnInterrupt(Action a)
    {
        if (a != null) interrupts.Add(a);
    }

    /// <summary>Cuts short whatever runs: each interrupt callback once, a failing one logged.</summary>
    public void Interrupt()
    {
        foreach (var a in interrupts.ToArray())
        {
            try { a(); }
            catch (Exception e) { Log.LogError($"rig: an interrupt failed: {e}"); }
        }
    }

    /* ---------- the brain's record ---------- */

    /// <summary>The event of a move queued to follow; Decide takes it first.</summary>
    public string ForcedNext;
    public string LastMove;
    /// <summary>How many times in a row LastMove ran.</summary>
    public int Streak;
    /// <summary>The fight's phase, from 1.</summary>
    public int Phase = 1;
    /// <summary>Moves that are no attack: they neither count as a pick nor clear a throw.</summary>
    public readonly HashSet<string> Neutral = new();
    public readonly Debt Owed = new();

    /// <summary>Records a move's start: its streak grows when it repeats.</summary>
    public void Began(string move)
    {
        Streak = move == LastMove ? Streak + 1 : 1;
        LastMove = move;
    }

    /// <summary>Whether <paramref name="move"/> may run again: not when it already ran <paramref name="inARow"/> times in a row.</summary>
    public bool Allows(string move, int inARow) => move != LastMove || Streak < inARow;

    /// <summary>What each move is owed: how often it was passed over since it last began.</summary>
    public sealed class Debt
    {
        private readonly Dictionary<string, int> missed = new();

        public int Missed(string move) => missed.TryGetValue(move, out var n) ? n : 0;

        public void Skipped(string move) => missed[move] = Missed(move) + 1;

        public void Began(string move) => missed[move] = 0;
    }
}
