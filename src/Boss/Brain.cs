/*
 * Builds and drives her PlayMaker control machine and holds the settings that steer which move
 * comes next. Bind must run first: it creates the config entries, the phase gates and every part's
 * settings that the built actions read when they fire. Build adds the loop State 1 → Dormant →
 * Idle → Decide, plus Move End and Pin Wait. It then lets every part Prepare, then Build, and
 * wires each move to Decide. On each pass, Decide defers to a Pin hold, then a queued forced move,
 * then Practice, then the Cycle order, and otherwise hands Random order to BRAIN LIST. IdleLook
 * picks her resting clip from the drawing she currently shows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BossKit.Core;
using BossKit.Fight;
using BossKit.World;
using BepInEx.Configuration;
using Vespa.Boss.Moves;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using UnityEngine;

namespace Vespa.Boss
{
    /// <summary>
    /// Her control machine: rest, decide and the moves, with the settings that steer the pick.
    /// </summary>
    internal static class Brain
    {
        public const string Idle = "Idle";

        /// <summary>
        /// Stays null until Bind, so Staggers reads false before then.
        /// </summary>
        static ConfigEntry<bool> staggers;
        internal static bool Staggers => staggers != null && staggers.Value;

        /// <summary>
        /// One-shot flag: Idle reads it and clears it on entry, and when it was set she skips
        /// IdleLook on that pass.
        /// </summary>
        internal static bool IdleShown;

        /// <summary>
        /// Array order matters: Cycle walks it in this order, Practice lists moves in this order,
        /// and each move's event is mapped to its first state.
        /// </summary>
        public static readonly Move[] Moves = new Move[]
        {
            new Riposte(),
            new Evade(),
            new StepForward(),
            new QueensVerdict(),
            new Tele(),
            new SequenceLab(),
            new NeedleThrow(),
            new Volley(),
            new SomersaultMove(),
            new DPMove(),
            new DashMove(),
            new DoubleSlashMove(),
            new MaskBind(),
            new ChargeSlash(),
            new GroundCombo(),
        };

        /// <summary>The moves the Cycle order picks from, in menu order.</summary>
        public static readonly string[] FinalSet = new[]
        {
            "DP", "Dash", "Double Slash", "Volley", "Needle Throw", "Somersault", "Evade", "Riposte", "Mask Bind", "Charge Slash", "Queen's Verdict",
        };

        /// <summary>
        /// Practice gets a (Label, Event) pair for each move, in Moves order.
        /// </summary>
        public static readonly Practice Practice = new Practice("0. Practice", Moves.Select(m => (m.Label, m.Event)).ToArray());
        public static readonly Stagger Stagger = new Stagger("4. Stagger", new Stagger.Look
        {
            Down = "Stun Stagger", Air = "Stun Stagger", Land = "Stun Land", Dazed = "Stun Dazed", Rise = "Stun Rise", Hit = "Stun Hit", KnockGravity = 2f,
            DazedAt = new Vector3(0.2f, 1.1f, -0.1f),
            Make = r =>
            {
                // Stun Dazed reuses frames 1 to 3 of Stun Land, and Stun Rise is assembled from
                // three named drawings.
                r.Self.Splice("Stun Dazed", 12, true, new Clips.Segment { Clip = "Stun Land", From = 1, To = 3 });
                r.Self.Splice("Stun Rise", 12, false, new Clips.Segment { Drawings = new[] { "stun0003", "stun0007", "stun0008" }, Fps = 12 });
            },
        });
        public static readonly Death Death = new Death();
        public static readonly FlourishParry FlourishParry = new FlourishParry();
        public static readonly TackSweep TackSweep = new TackSweep();
        public static readonly BladeBreak BladeBreak = new BladeBreak();
        public static readonly NeedleConduction Conductor = new NeedleConduction();

        /// <summary>Her phase marks, at 75% and 40% of her health.</summary>
        public static PhaseGates Gates = null;

        static ConfigEntry<string> order;
        static ConfigEntry<bool> stage;
        static ConfigEntry<bool> idleOnly;

        /// <summary>
        /// Bind, Prepare and Build all visit the parts in this order: Practice, each move, then the
        /// conductor, stagger, death and the remaining specials.
        /// </summary>
        static IEnumerable<IPart<Kit>> Parts()
        {
            yield return Practice;
            foreach (var m in Moves) yield return m;
            yield return Conductor;
            yield return Stagger;
            yield return Death;
            yield return FlourishParry;
            yield return TackSweep;
            yield return BladeBreak;
        }

        /// <summary>Binds every owner's settings. Called by VespaPlugin.Bind.</summary>
        public static void Bind(ConfigFile config)
        {
            // Only "Random" or "Cycle" is accepted; Decide compares against these exact strings.
            order = config.Bind("5. Sandbox", "Order", "Random", new ConfigDescription("", new AcceptableValueList<string>("Random", "Cycle")));
            // When on, Idle's timer becomes 600 seconds, so in practice she never leaves rest.
            idleOnly = config.Bind("5. Sandbox", "IdleOnly", false, "On resets her to Idle-only forever: 'A possible setting. Feel free to ignore'.");
            stage = config.Bind("5. Sandbox", "StageForFilm", false, "Places her on the arena floor at her move's range before it fires, despite her walk.");
            Flow.Bind(config);
            QuickOff.Bind(config);
            RestCuts.Bind(config);
            BrainList.Bind(config);
            CrossStitchBreak.Bind(config);
            SkillReactions.Bind(config);
            staggers = config.Bind("4. Stagger", "Staggers", false, "Her drop and the air one: broken her own wrong way, and her own loop's point worth off each time.");
            // Gates at 75% and 40% of health; Practice is given the same instance.
            Gates = new PhaseGates(config, "6. Phase marks", new float[] { 0.75f, 0.4f });
            Practice.Gates = Gates;
            // Parts bind after the Brain's own entries, so the gates exist when Practice binds.
            foreach (var part in Parts()) part.Bind(config);
        }

        public static void Build(PlayMakerFSM fsm)
        {
            // Makes Build idempotent: a machine that already has an Idle state is left untouched.
            if (fsm.Fsm.GetState(Idle) != null) return;
            var k = new Kit(fsm);
            k.Self.OwnLibrary();
            // Idle and Idle Loop both take Flourish frames 6 to 8 at the IdleLoopFps setting;
            // IdleLook starts Idle at a block index inside this clip.
            k.Self.Splice("Idle", 12, true, 3, new Clips.Segment { Clip = "Recover" }, new Clips.Segment { Clip = "Flourish", From = 6, To = 8, Fps = Settings.IdleLoopFps.Value });
            k.Self.Splice("Idle Loop", 12, true, 0, new Clips.Segment { Clip = "Flourish", From = 6, To = 8, Fps = Settings.IdleLoopFps.Value });
            k.Self.Splice("Flourish Pose", 12, true, 9, new Clips.Segment { Clip = "Recover" }, new Clips.Segment { Clip = "Flourish" });

            // Reuses an existing State 1 if the machine has one, and only adds it otherwise.
            var disperse = fsm.Fsm.GetState("State 1");
            disperse ??= fsm.AddState("State 1");
            var dormant = fsm.AddState("Dormant");
            var idle = fsm.AddState(Idle);
            var decide = fsm.AddState("Decide");
            var moveEnd = fsm.AddState("Move End");
            var pinWait = fsm.AddState("Pin Wait");
            // The kit holds Move End and Decide before any part builds, so moves can route back to
            // them.
            k.MoveEnd = moveEnd;
            k.Decide = decide;
            // An interrupt clears a pending flourish, so the next IdleLook plays plain Idle.
            k.OnInterrupt(() => { k.FlourishNext = false; });
            // Contact damage is set to 2 only when the kit has a touch hitbox.
            if (k.Touch != null) k.Touch.damageDealt = 2;
            disperse.AddTransition("FINISHED", dormant.Name);
            dormant.AddAction(new Do
            {
                What = $"{Idle} rests the body on the Idle pose; beats then yield BATTLE START (graph-verified, BossScene).",
                Enter = () =>
                {
                    k.PlayFrom(Idle, 3);
                    k.FaceHero();
                },
            });
            dormant.AddTransition("BATTLE START", idle.Name);
            idle.AddAction(new Do
            {
                What = "At a rest stop Idle loops her look-around instead of waiting it out.",
                Enter = () =>
                {
                    // While teleported out she stays hidden with hits off; if BrainList does not
                    // take over, she reappears 8 units from the Knight. With the Knight at 20 and
                    // her at 15, side is -1 and she lands at 12.
                    if (TPOut.Gone)
                    {
                        k.Hide();
                        k.AllHitsOff();
                        if (BrainList.HandsOver(k))
                        {
                            k.LastWasAttack = false;
                            return;
                        }
                        else
                        {
                            // Teleport back in on the far side of the Knight.
                            TPOut.CameIn();
                            float side = k.HeroPos.x >= k.Self.transform.position.x ? -1f : 1f;
                            k.PlaceOnFloor(k.HeroPos.x + side * 8f);
                            k.Show();
                            k.Grounding();
                        }
                    }
                    k.Show();
                    k.Grounding();
                    k.Mover.Stop();
                    k.AllHitsOff();
                    // The flag is read and then cleared, so it affects only this one entry.
                    bool shown = IdleShown;
                    IdleShown = false;
                    if (BrainList.HandsOver(k))
                    {
                        k.LastWasAttack = false;
                    }
                    else if (shown) k.LastWasAttack = false;
                    else IdleLook(k);
                },
            });
            // The delay is evaluated on each entry, so a changed setting applies at the next rest.
            idle.AddAction(Steps.After(() => idleOnly.Value ? 600f : BrainList.RestSeconds));
            idle.AddTransition("FINISHED", decide.Name);
            moveEnd.AddAction(new Do
            {
                What = "Wind-down at the rest stop: scrape the last frame's facing, arm the trimmed AM if it was a Sword, then pick.",
                Enter = () =>
                {
                    k.AllHitsOff();
                    if (TPOut.Gone) k.Hide();
                    else
                    {
                        k.Show();
                        k.Grounding();
                    }
                },
            });
            moveEnd.AddTransition("FINISHED", idle.Name);
            // Hits that deal damage while she is not invincible play her hurt voice; a damaging
            // hit taken while she is in Idle is reported to RestCuts.
            Machines.OnHit(((UnityEngine.Object)k.Self).name, (hm, hit) =>
            {
                if (hit.DamageDealt > 0 && !hm.IsInvincible) Voice.Hurt();
                if (fsm.ActiveStateName == Idle && hit.DamageDealt > 0) RestCuts.StruckResting();
            });

            // Every part's Prepare runs before any part's Build, and moves are wired only after
            // all builds.
            foreach (var part in Parts()) part.Prepare(k);
            foreach (var part in Parts()) part.Build(k);
            foreach (var move in Moves) move.Wire(k);

            // Captured by the Decide closure, so the Cycle position persists from one decision to
            // the next.
            var next = 0;
            decide.AddAction(new Do
            {
                What = "Fire the toggled move for her pick of the rotation.",
                Enter = () =>
                {
                    // While Pin holds, Decide only diverts to Pin Wait, and the queued move stays
                    // in place.
                    if (Pin.Active)
                    {
                        k.Fsm.SendEvent("WAIT PIN");
                        return;
                    }
                    // A forced move is consumed once; if Remeasure rejects it, the choice falls
                    // through to Practice.
                    var go = k.ForcedNext;
                    k.ForcedNext = null;
                    // A queued move that is out of reach by now is dropped.
                    if (go != null && !BrainList.Remeasure(k, go)) go = null;
                    go ??= Practice.Pick();
                    if (go == null && order.Value == "Cycle")
                    {
                        // Starts at next and wraps around. With 15 moves and next = 14, it checks
                        // 14, 0, 1 and so on, takes the first that is on and in FinalSet, and sets
                        // next to the index after it. If no move qualifies, go stays null.
                        for (int i = 0; i < Moves.Length && go == null; i++)
                        {
                            var m = Moves[(next + i) % Moves.Length];
                            if (!m.On.Value || !InSet(m)) continue;
                            go = m.Event;
                            next = (Array.IndexOf(Moves, m) + 1) % Moves.Length;
                            if (stage.Value)
                            {
                                float heroX = k.HeroPos.x;
                                // She stages on the side of the Knight with more room: with Left
                                // 0, Right 40 and the Knight at 10, the right gap is 30 ≥ 10, so
                                // she is placed at 10 + StageAt.
                                float stageSide = k.Right - heroX >= heroX - k.Left ? 1f : -1f;
                                k.PlaceOnFloor(heroX + stageSide * m.StageAt);
                                k.FaceHero();
                            }
                        }
                    }
                    // In Cycle order with nothing eligible, no event is sent here.
                    if (go != null) k.Fsm.SendEvent(go);
                    else if (order.Value == "Random") k.Fsm.SendEvent("BRAIN LIST");
                },
            });
            // Each move's event leads straight into that move's first state.
            foreach (var m in Moves) decide.AddTransition(m.Event, m.First.Name);
            decide.AddTransition("WAIT PIN", pinWait.Name);
            pinWait.AddAction(new Do
            {
                What = "Nothing happens until Pin is clear: her hold at the Switching boss's staircase.",
                Enter = () => { k.Mover.Stop(); k.AllHitsOff(); },
                Update = () => { if (!Pin.Active) k.Fsm.SendEvent("FINISHED"); },
            });
            pinWait.AddTransition("FINISHED", idle.Name);
            decide.AddTransition("FINISHED", idle.Name);

            // Any mode other than plain Random play counts as busy for the rest logic.
            Func<bool> restBusy = () => idleOnly.Value || order.Value != "Random" || Practice.Spamming != "Off" || Pin.Active;
            RestCuts.Build(k, decide, idle, restBusy);
            BrainList.Build(k, decide, idle, restBusy);
            SkillReactions.Build(k, new[] { idle });

            // Death interrupts whatever move is running.
            k.Health.OnDeath += () => k.Interrupt();

            k.TellMoves();
            VespaPlugin.Log.LogInfo($"brain: {((UnityEngine.Object)k.Self).name}'s {fsm.FsmName} machine built from code: {fsm.Fsm.States.Length} states, {k.MoveOf.Count} mapped to {Moves.Length} prototypes ({Moves.Count(m => m.On.Value)} on, order {order.Value})");
        }

        /// <summary>
        /// Her look between moves: picks the idle, flourish or flourish-pose clip and its starting block
        /// from the drawing she currently shows, facing the Knight.
        /// </summary>
        internal static void IdleLook(Kit k)
        {
            // Any missing link in the chain yields an empty name, which leads to block 0.
            string here = k.Anim != null && k.Anim.Sprite != null && k.Anim.Sprite.CurrentSprite != null ? k.Anim.Sprite.CurrentSprite.name : "";
            // The antic drawings map to blocks 3, 2 and 1 in reverse order; the checks below
            // override this value.
            int block = here == "antic0000" ? 3 : here == "antic0001" ? 2 : here == "antic0002" ? 1 : 0;
            if (here.StartsWith("flourish_idle")) block = 2;
            if (here == "tele_in0004") block = 2;
            if (here == "block0000" || here == "block0001") block = 3;
            k.FaceHero();
            // Frames 5 to 8 of flourish_idle mean she is already in her look-around loop.
            bool spare = here == "flourish_idle0005" || here == "flourish_idle0006" || here == "flourish_idle0007" || here == "flourish_idle0008";
            if (spare)
            {
                k.LastWasAttack = false;
                // Below 12 fps the slowed Idle Loop clip is played; otherwise Flourish resumes
                // from frame 6.
                if (Settings.IdleLoopFps.Value < 11.99f)
                {
                    k.Play("Idle Loop");
                }
                else k.PlayFrom("Flourish", 6);
            }
            else if (k.FlourishNext)
            {
                k.FlourishNext = false;
                k.LastWasAttack = false;
                // A late block or a flourish_idle drawing restarts the full Flourish; otherwise
                // Flourish Pose resumes at that block.
                if (block >= 3 || here.StartsWith("flourish_idle")) k.Play("Flourish");
                else k.PlayFrom("Flourish Pose", block);
            }
            else
            {
                k.LastWasAttack = false;
                k.PlayFrom(Idle, block);
            }
        }

        /// <summary>
        /// Matches by Label, so a move whose label is not in FinalSet never comes up in Cycle
        /// order.
        /// </summary>
        public static bool InSet(Move m) => Array.IndexOf(FinalSet, m.Label) >= 0;
    }
}
