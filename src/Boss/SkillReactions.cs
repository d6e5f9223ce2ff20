/*
 * Queues a timed read whenever Hornet starts a silk skill, then answers due reads from the boss's
 * free states. HookHornet puts an action at the front of each skill's start state in Hornet's Silk
 * Specials, and of each cast nail's aim state; that action is Started, which adds a Read. Tick
 * runs in the free states and takes the first due read whose skill still reaches her. Respond then
 * sends LeaveEvent with the first spot that fits, which leads into the teleport, or sends
 * DeflectEvent with the skill's guard hold, which leads into the riposte. Bind must run before
 * ReadSeconds reads the config, and Build must run once the boss's moves exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BossKit.Core;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;
using Vespa.Boss.Moves;

namespace Vespa.Boss;

internal static class SkillReactions {
    /// <summary>
    /// Until Bind has run, the entry is null and the delay falls back to 0.15 s.
    /// </summary>
    public static float ReadSeconds => readSeconds?.Value ?? 0.15f;

    private static ConfigEntry<float> readSeconds;

    public static void Bind(ConfigFile config) {
        readSeconds = config.Bind("3. Boss", "SkillReadSeconds", 0.15f,
            new ConfigDescription(
                "How long, in seconds, after Hornet starts a silk skill (Thread Storm, Silkspear, Sharpdart; Pale Nails from each nail's aim) Vespa answers it, the clock running whatever she is doing; busy, she answers once her move ends, if it still reaches her.",
                new AcceptableValueRange<float>(0f, 1f)));
    }

    /// <summary>
    /// Respond sends these global events on her FSM; Build points each one at its own state.
    /// </summary>
    public const string LeaveEvent = "SKILL LEAVE";
    public const string DeflectEvent = "SKILL DEFLECT";

    /// <summary>
    /// Starts names the state whose entry queues a read. Reaches is checked only when the read
    /// falls due. Spots lists candidate floor x positions in order of preference, and an empty list
    /// means parry. OnNails means the start state sits on a nail's Control FSM rather than on Silk
    /// Specials.
    /// </summary>
    private sealed class Skill {
        public string Name = "";
        public string Starts = "";
        public bool OnNails;
        public Func<Kit, PlayMakerFSM, bool> Reaches = (_, _) => false;
        public Func<Kit, float[]> Spots = _ => Parries;
        public Func<bool> HoldGuardUntil;
    }
    /// <summary>
    /// Due is measured in Time.time. Nail is null except for reads that come from a nail's aim.
    /// </summary>
    private sealed class Read {
        public Skill Skill;
        public PlayMakerFSM Nail;
        public float Due;
    }

    /// <summary>
    /// Fits keeps each spot this far inside the arena's left and right edges.
    /// </summary>
    private const float WallMargin = 2f;
    private const float LandingHalf = 1.08f;
    private const float StepMargin = 0.17f;
    // How far Thread Storm's centre sits off Hornet's position, against her scale x.
    private const float StormCentre = 0.03f;
    // How close to the storm's centre her box must come for the storm to reach her.
    private const float StormBall = 6.498f;
    /// <summary>
    /// StormSpot and BehindSpot are distances from Hornet's x, used through Away.
    /// </summary>
    private const float StormSpot = 7.7780004f;
    private const float BehindSpot = 4.4700003f;

    /// <summary>
    /// The storm reaches her only while Silk Specials is in one of these states, so a read that
    /// falls due after the storm has ended is dropped.
    /// </summary>
    private static readonly string[] StormStates = {
        "A Sphere Antic", "A Sphere Zap?", "A Sphere Start", "A Sphere", "Extend", "A Sphere Repeat",
    };

    /// <summary>
    /// The reach is horizontal, measured ahead of Hornet. Low and high are heights above the bottom
    /// of Hornet's collider.
    /// </summary>
    private const float SpearReach = 14.9f;
    private const float SpearLow = 0.2f;
    private const float SpearHigh = 2.3f;
    private static readonly string[] SpearStates = {
        "N Throw Start", "N Throw Antic G", "N Throw Antic A", "Silkspear Zap FX", "Start Throw",
        "Damager L", "Damager R", "Needle Return",
    };

    private const float TipSpot = 16.15f;

    private const float DartReach = 9.66f;
    private const float DartLow = -0.55f;
    private const float DartHigh = 3.04f;
    private static readonly string[] DartStates = {
        "Silk Charge Begin", "Silk Charge Kick Up?", "Silk Charge Antic", "Silk Charge Zap FX", "Silk Charge Start", "Silk Charge",
    };

    /// <summary>
    /// NailStates decides whether a nail reaches her. LiveNailStates is the longer set that keeps
    /// the guard held.
    /// </summary>
    private static readonly string[] NailStates = { "Fire Antic", "Get Target", "Fire", "Launch" };
    private static readonly string[] LiveNailStates = {
        "Follow HeroFacingLeft", "Follow HeroFacingRight", "Set Top 1", "Set Inverses", "Set Mid 1", "Set Bot 1", "Get Offset Y",
        "Zap FX", "Notify Buddies", "Fire Antic", "Get Target", "Fire", "Launch", "Launch NoTarget", "Fire Straight",
    };
    // No spot to step to: she parries instead.
    private static readonly float[] Parries = new float[0];
    /// <summary>
    /// The start action is inserted only once per nail FSM, however many casts reuse that nail.
    /// </summary>
    private static readonly HashSet<PlayMakerFSM> hookedNails = [];
    /// <summary>
    /// Each BossNeedle Cast entry refills this list, so it always holds the latest cast's nails.
    /// </summary>
    private static readonly List<PlayMakerFSM> castNails = [];

    /// <summary>
    /// HookNail takes the one entry with OnNails, and HookHornet skips that entry.
    /// </summary>
    private static readonly Skill[] Skills = {
        new() {
            Name = "Thread Storm",
            Starts = "A Sphere Antic",
            Reaches = (k, _) => SpecialsIn(StormStates) && StormDistance(k) <= StormBall,
            // Hornet's far side from her first, then her near side.
            Spots = k => new[] { Away(k, StormSpot, Across(k)), Away(k, StormSpot, -Across(k)) },
        },
        new() {
            Name = "Silkspear",
            Starts = "N Throw Start",
            Reaches = (k, _) => SpecialsIn(SpearStates) && Ahead(k, SpearReach, SpearLow, SpearHigh),
            // Hornet's back first, then beyond the spear's tip.
            Spots = k => new[] { Away(k, BehindSpot, -Travel()), Away(k, TipSpot, Travel()) },
        },
        new() {
            Name = "Sharpdart",
            Starts = "Silk Charge Begin",
            Reaches = (k, _) => SpecialsIn(DartStates) && Ahead(k, DartReach, DartLow, DartHigh),
            // Hornet's back on a coin flip, else no spot: she parries.
            Spots = k => Coin() ? new[] { Away(k, BehindSpot, -Travel()) } : Parries,
        },
        new() {
            Name = "Pale Nails",
            Starts = "Fire Antic",
            OnNails = true,
            Reaches = (k, nail) => NailOnHer(k, nail),
            // The guard holds until none of the cast nails is still flying.
            HoldGuardUntil = () => !castNails.Any(NailLive),
        },
    };

    /// <summary>
    /// A repeat nail returns its FSM without a second insert, so it can still join castNails. A
    /// null object, or one with no Control FSM, gives null.
    /// </summary>
    private static PlayMakerFSM HookNail(GameObject nail) {
        PlayMakerFSM fsm = nail != null ? PlayMakerFSM.FindFsmOnGameObject(nail, "Control") : null;
        if (fsm == null || !hookedNails.Add(fsm)) return fsm;
        var aim = Skills.First(s => s.OnNails);
        var start = fsm.Fsm.GetState(aim.Starts);
        if (start == null) return fsm;
        start.InsertAction(new Do { What = "", Enter = () => Started(aim, fsm) }, 0);
        return fsm;
    }

    /// <summary>
    /// Once hooked equals specials, a later Build skips the inserts and cannot double them. The
    /// cross-stitch hook and the unhook component are still added on every Build.
    /// </summary>
    private static PlayMakerFSM specials;
    private static PlayMakerFSM hooked;
    // When each skill was last answered: a new start within one cast of it is ignored.
    private static readonly Dictionary<string, float> answered = [];
    private const float OneCast = 1f;
    private static readonly List<Read> reads = [];
    private static float leaveTo;
    private static Func<bool> deflectHold;
    private static Kit kit;
    private static Tele tele;
    private static Riposte riposte;

    /// <summary>
    /// Build clears the reads and answer times left from before. A Tele move must exist, because
    /// First throws without one. Riposte is optional; without it no deflect state is made.
    /// </summary>
    public static void Build(Kit k, params FsmState[] free) {
        kit = k;
        CrossStitchBreak.Kit = k;
        tele = Brain.Moves.OfType<Tele>().First();
        riposte = Brain.Moves.OfType<Riposte>().FirstOrDefault();
        reads.Clear();
        answered.Clear();

        // The leave state sets the teleport's target and floor flag, then moves into the
        // teleport's first state through the transition below.
        var leave = k.New("Skill Leave", "Skill Leave");
        leave.AddAction(new Do {
            What = "",
            Enter = () => {
                Ready(k);
                tele.Target = leaveTo;
                tele.ToFloor = true;
                k.Fsm.SendEvent(tele.Event);
            },
        });
        // Without this transition, the event sent on entry would not move her on.
        leave.AddTransition(tele.Event, tele.First.Name);
        k.Global(LeaveEvent, leave);

        if (riposte != null) {
            var deflect = k.New("Skill Deflect", "Skill Deflect");
            deflect.AddAction(new Do {
                What = "",
                Enter = () => {
                    Ready(k);
                    riposte.HoldGuardUntil = deflectHold;
                    riposte.FromSkill = true;
                    k.Fsm.SendEvent(riposte.Event);
                },
            });
            deflect.AddTransition(riposte.Event, riposte.First.Name);
            k.Global(DeflectEvent, deflect);
        }

        // The reads are checked on entering and on each update of these states.
        foreach (var s in free) {
            s.AddAction(new Do {
                What = "",
                Enter = () => Tick(k),
                Update = () => Tick(k),
            });
        }

        HookHornet(k);
    }

    // What both answers need of her before they are sent: her move stopped, hits off, shown and standing.
    private static void Ready(Kit k) {
        k.Interrupt();
        k.AllHitsOff();
        k.Show();
        k.Mover.Stop();
        k.ForcedNext = null;
    }

    /// <summary>
    /// With no hero, or no Silk Specials FSM, nothing is hooked and no reads are ever queued.
    /// </summary>
    private static void HookHornet(Kit k) {
        HeroController hc = HeroController.instance;
        specials = hc != null ? PlayMakerFSM.FindFsmOnGameObject(hc.gameObject, "Silk Specials") : null;
        if (specials == null) {
            VespaPlugin.Log.LogWarning("skill reactions: Hornet's Silk Specials not found: no reactions");
            return;
        }
        var sp = specials;
        CrossStitchBreak.Hook(sp);
        // The cross-stitch hook is undone when she is destroyed.
        k.Self.AddComponent<UnhookOnGone>().Sp = sp;
        if (specials == hooked) return;
        hooked = specials;

        var found = new List<string>();
        foreach (var s in Skills) {
            if (s.OnNails) continue;
            var start = sp.Fsm.GetState(s.Starts);
            if (start == null) continue;
            found.Add(s.Starts);
            // Inserting at index 0 runs Started before the state's own actions.
            start.InsertAction(new Do { What = "", Enter = () => Started(s, null) }, 0);
        }
        var cast = sp.Fsm.GetState("BossNeedle Cast");
        if (cast != null) {
            cast.AddAction(new Do {
                What = "",
                Enter = () => {
                    castNails.Clear();
                    // Each nail gets its aim hook through HookNail. A nail whose variable is
                    // missing or empty is left out.
                    foreach (var obj in new[] { "Projectile A", "Projectile B", "Projectile C" }) {
                        var n = HookNail(sp.FsmVariables.FindFsmGameObject(obj)?.Value);
                        if (n != null) castNails.Add(n);
                    }
                },
            });
        }
        VespaPlugin.Log.LogInfo("skill reactions: Hornet's Silk Specials hooked (" +
            string.Join(", ", found) + "; BossNeedle Cast " + (cast != null) + ")");
    }

    private sealed class UnhookOnGone : MonoBehaviour {
        public PlayMakerFSM Sp;
        private void OnDestroy() => CrossStitchBreak.Unhook(Sp, gameObject);
    }

    // A read of the skill, due ReadSeconds after it started.
    private static void Started(Skill s, PlayMakerFSM nail) {
        Kit k = kit;
        // Nothing is queued while she is absent or inactive, or within OneCast of the last answer
        // to the same skill. Example: answered at 10.0, so a start at 10.6 is ignored and one at
        // 11.2 is queued.
        if (k == null || k.Self == null || !k.Self.activeInHierarchy) return;
        if (answered.TryGetValue(s.Name, out float done) && Time.time - done < OneCast) return;
        reads.Add(new Read { Skill = s, Nail = nail, Due = Time.time + ReadSeconds });
    }

    /// <summary>
    /// Returns false if she is inactive or dead, if Hornet is missing or dead, if she is in an idle
    /// state or one of the listed moves, or if her torso renderer is off. No renderer counts as
    /// shown.
    /// </summary>
    private static bool MayLeave(Kit k) {
        HeroController hc = HeroController.instance;
        if (!k.Self.activeInHierarchy || k.Health.hp <= 0 || hc == null || hc.cState.dead) return false;
        string idle = k.Fsm.ActiveStateName;
        if (idle == "State 1" || idle == "Dormant") return false;
        // Not while she is in one of these moves.
        if (k.MoveOf.TryGetValue(idle, out var move) && move is "Tele" or "Smear Tele" or "Queen's Verdict" or "Mask Bind"
            or "Death" or "Skill Leave" or "Skill Deflect") return false;
        var torso = k.Self.GetComponent<MeshRenderer>();
        return torso == null || torso.enabled;
    }

    /// <summary>
    /// Every due read is removed, whether or not it is answered. idx-- keeps the loop from skipping
    /// the next read. At most one read is answered per call; that answer also drops the same
    /// skill's other reads, such as the other nails of one cast.
    /// </summary>
    private static void Tick(Kit k) {
        if (reads.Count == 0) return;
        float now = Time.time;
        for (int idx = 0; idx < reads.Count; idx++) {
            Read r = reads[idx];
            if (now < r.Due) continue;
            reads.RemoveAt(idx--);
            string late = (now - r.Due + ReadSeconds).ToString("0.00") + " s after it started";
            if (MayLeave(k) && r.Skill.Reaches(k, r.Nail)) {
                // The spots are filtered by Fits and cast to float? so that FirstOrDefault gives
                // null when none fits. Null means parry.
                Respond(k, r.Skill, late, r.Skill.Spots(k).Where(x => Fits(k, x)).Select(x => (float?)x).FirstOrDefault());
                reads.RemoveAll(x => x.Skill == r.Skill);
                answered[r.Skill.Name] = now;
                return;
            }
        }
    }

    // A step to the spot when one fits; otherwise the deflect, held for the skill's own length.
    private static void Respond(Kit k, Skill s, string late, float? spot) {
        VespaPlugin.Log.LogInfo("skill reactions: " + s.Name + " answered " + late + ": " + (spot != null ? "Skill Leave to " + spot.Value.ToString("0.00") : riposte != null ? "Skill Deflect" : "nothing (no riposte)"));
        if (spot != null) {
            leaveTo = spot.Value;
            k.Fsm.SendEvent(LeaveEvent);
        } else if (riposte != null) {
            deflectHold = s.HoldGuardUntil;
            k.Fsm.SendEvent(DeflectEvent);
        }
    }

    // A floor point offset from Hornet to the given side.
    private static float Away(Kit k, float dist, float side) => k.HeroPos.x + side * dist;
    // The side of Hornet away from her.
    private static float Across(Kit k) => k.Self.transform.position.x >= k.HeroPos.x ? -1f : 1f;
    // Hornet's facing: 1 right, -1 left.
    private static float Travel() => HeroController.instance != null && HeroController.instance.cState.facingRight ? 1f : -1f;

    // Whether her box lies ahead of Hornet within reach, between low and high over Hornet's feet.
    private static bool Ahead(Kit k, float reach, float low, float high) {
        HeroController hc = HeroController.instance;
        BoxCollider2D box = Box(k);
        Collider2D ground = hc != null ? hc.GetComponent<Collider2D>() : null;
        if (hc == null || box == null || ground == null) return false;
        var a = box.bounds;
        float hx = hc.transform.position.x, fy = ground.bounds.min.y;
        bool right = hc.cState.facingRight;
        float nearest = right ? a.min.x - hx : hx - a.max.x;
        return (right ? a.max.x - hx : hx - a.min.x) > 0f && nearest <= reach && a.max.y >= fy + low && a.min.y <= fy + high;
    }

    /// <summary>
    /// Example: Left 0 and Right 30 accept spots from 2 to 28.
    /// </summary>
    private static bool Fits(Kit k, float x) => x >= k.Left + WallMargin && x <= k.Right - WallMargin;
    private static bool Coin() => UnityEngine.Random.value < 0.5f;
    // Whether Hornet's Silk Specials is in one of these states.
    private static bool SpecialsIn(string[] states) =>
        specials != null && states.Contains(specials.ActiveStateName);
    // Her own box collider.
    private static BoxCollider2D Box(Kit k) => k.Self.GetComponent<BoxCollider2D>();
    // From her box, or her position when it is off, to the storm's centre: Hornet's position nudged against her scale x.
    private static float StormDistance(Kit k) {
        Vector2 torso = k.Self.transform.position;
        BoxCollider2D box = Box(k);
        HeroController hc = HeroController.instance;
        // With positive scale x the centre moves 0.03 to the left, and with negative scale 0.03 to
        // the right.
        Vector2 centre = (Vector2)k.HeroPos + Vector2.left * (hc != null ? StormCentre * Mathf.Sign(hc.transform.localScale.x) : 0f);
        // ClosestPoint returns the centre itself when the centre lies inside the box, so the
        // distance is then zero.
        return box != null && box.enabled ? Vector2.Distance(box.ClosestPoint(centre), centre)
            : Vector2.Distance(torso, centre);
    }
    // A nail still in one of its live states.
    private static bool NailLive(PlayMakerFSM nail) =>
        nail != null && nail.gameObject.activeInHierarchy && LiveNailStates.Contains(nail.ActiveStateName);
    // A firing nail whose triggers hold her or a child of hers.
    private static bool NailOnHer(Kit k, PlayMakerFSM nail) {
        if (nail == null || !nail.gameObject.activeInHierarchy || !NailStates.Contains(nail.ActiveStateName)) return false;
        // Every TrackTriggerObjects on the nail or its children is checked, and one match is
        // enough.
        foreach (var track in nail.GetComponentsInChildren<TrackTriggerObjects>()) {
            if (track.insideObjectsList.Any(go => go != null && (go == k.Self || go.transform.IsChildOf(k.Self.transform)))) return true;
        }
        return false;
    }
}
