/*
 * Runs her defeat as a chain of machine states: the ZERO HP event is tied to the finishing hit,
 * which after 0.2 s goes either to the farewell ending (Clash or Stock) or to a fall, a kneel and
 * a fade. Bind creates the Ending settings and asks for borrowed effects and sounds. Bind must run
 * before Build, because Build reads the ending setting while it wires the route. The kneel waits
 * out the room's clashes, gives the hero back control, and then either offers a talk, whose end
 * sends TALKED, or waits out a hold. The fade then dissolves her and marks the room won. A watcher
 * component sends HORNET DEAD if the hero dies while she idles, which moves her into a stand-down.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using BossKit;
using BossKit.Core;
using BossKit.Game;
using BossKit.Fight;
using BossKit.Movement;
using BossKit.World;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;
using Vespa;
using Vespa.World;

namespace Vespa.Boss;

/// <summary>
/// What happens after her health is gone: the finishing blow, then either the farewell
/// ending or a fall to her knees where she waits, may speak when the hero comes to her,
/// and fades out to end the fight. If the hero dies first, she stands down instead.
/// </summary>
internal sealed class Death : Part<Kit>
{
    public override string Name => "Death";

    /// <summary>
    /// All entries sit under the "7. Ending" section, and the borrowed assets asked for here are
    /// fetched by name later with Borrow.Get, which can return null.
    /// </summary>
    public override void Bind(ConfigFile config)
    {
        hold = config.Bind("7. Ending", "DeathHoldSeconds", 1.6f, "How long the victory hold lasts when the close is a plain hold.");
        fade = config.Bind("7. Ending", "FadeSeconds", 1.2f, "How long the memory winds down into light.");
        winShake = config.Bind("7. Ending", "WinShake", true, "The big shake on the final blow.");
        winTalk = config.Bind("7. Ending", "WinTalk", true, "Let Hornet speak before it fades.");
        winClashes = config.Bind("7. Ending", "WinClashes", true, "The tools clash their farewell before Hornet leaves.");
        winFlash = config.Bind("7. Ending", "WinFlash", true, "The white flash on the final blow.");
        hornetDown = config.Bind("7. Ending", "HornetDown", "Flourish", new ConfigDescription("", new AcceptableValueList<string>("Flourish", "Idle", "Off")));
        ending = config.Bind("7. Ending", "Ending", "Clash", new ConfigDescription(
            "Hornet offers her farewell by reaching her needle at Vespa, and the close " +
            "follows only if Vespa receives it with her own needle - a second reaching " +
            "back, her weapon drawn with Hornet's and an answering ring. Vespa stands to " +
            "do so and her knees give way again no sooner than the clash begins: both in " +
            "glossary value terms her note-4 overlay (reading glossary) or, without it, " +
            "her plain 8-frame stand cycle. Kneel is the pre-farewell close and Stock can " +
            "never clash - she holds her sword out and waits while Hornet goes.",
            new AcceptableValueList<string>("Clash", "Kneel", "Stock")));
        Wiring.Bind(config);
        Borrow.Ask<GameObject>("Boss Death FinalHit", "sharedeffects_assets_all");
        Borrow.Ask<AudioClip>("boss_death_pt_1", "sfxstatic_assets_shared");
        Borrow.Ask<AudioClip>("red_memory_character_dissapear", "sfxstatic_assets_areamemoryareatutorial");
    }

    public override void Build(Kit k)
    {
        // Each state is created under this part's Name.
        var hit = k.New(Name, "Death Hit");
        var fall = k.New(Name, "Death Fall");
        var kneel = k.New(Name, "Death Kneel");
        var fade = k.New(Name, "Death Fade");

        // The finishing blow is the game's: the burst where she stood, and the shake
        // and flash that only ever land on a boss being beaten.
        FsmUtil.AddAction(hit, new Do
        {
            What = "",

            Enter = () =>
            {
                k.Interrupt();
                k.AllHitsOff();
                k.Show();
                // Her contact damage is zeroed, and she is made invincible with the invincible
                // effect and shake suppressed, so hits landing during the ending neither hurt her
                // nor react.
                if (k.Touch != null) k.Touch.damageDealt = 0;   // nothing more to deal
                k.Health.IsInvincible = true;
                Body.Set(k.Health, "preventInvincibleEffect", true);
                Body.Set(k.Health, "preventInvincibleShake", true);
                // The HUD is held out only for the Clash and Stock endings, the same two that also
                // put tools into the cutscene.
                Restrict.HoldForHudOut(ending.Value == "Clash" || ending.Value == "Stock");
                if (ending.Value == "Clash" || ending.Value == "Stock")
                {
                    Ending.ToolsInCutscene(true);
                }

                // Her death is sent once per health component, and the fight is marked
                // beaten and recorded with it.
                if (firedFor != k.Health.GetInstanceID())
                {
                    // Remembering the health component's instance ID means a second ZERO HP for
                    // the same component skips the death event, the beaten mark and the record,
                    // while a new component fires them again.
                    firedFor = k.Health.GetInstanceID();
                    // A throw from the death event is logged rather than passed on, so marking
                    // beaten, stopping music and the burst still happen.
                    try { k.Health.SendDeathEvent(); }
                    catch (Exception e)
                    {
                        VespaPlugin.Log.LogError($"death: a clean-up on her death threw: {e}");
                    }

                    Wiring.MarkBeaten();
                    Record.Won();
                }

                Wiring.StopMusic();

                // The burst is skipped if the borrowed prefab was not found.
                var burst = Borrow.Get<GameObject>("Boss Death FinalHit");
                if (burst != null)
                {
                    UnityEngine.Object.Instantiate(burst, k.Self.transform.position, Quaternion.identity)
                        .SetActive(true);
                }
                if (winShake.Value) Shake.Do("BigShake", k.Self);
                if (winFlash.Value) k.Self.GetComponent<SpriteFlash>()?.FlashBossFinalHit();
                k.Sfx("boss_death_pt_1", pitch: 1f);

                if (ending.Value == "Clash" || ending.Value == "Stock")
                {
                    // For the farewell endings a one-drawing clip of evade0002 at 12 fps is
                    // spliced in under DeathEvadeClip before it is played. The kneeling route
                    // staggers instead.
                    Clips.Splice(k.Self, DeathEvadeClip, 12f, false, [
                        new Clips.Segment { Drawings = ["evade0002"], Fps = 12f },
                    ]);
                    k.Play(DeathEvadeClip);
                }
                else k.Play("Stun Stagger");
                k.Grounding();
                // She is pushed opposite to k.Facing, with a speed of 6.
                k.Mover.Push(-k.Facing * 6f, 12f, 0.95f, 1f);
            }
        });
        // After 0.2 s the hit state finishes and the transition below picks the next state.
        FsmUtil.AddAction(hit, Steps.After(() => 0.2f));
        var farewell = k.New(Name, "Ending Clash");
        FsmUtil.AddAction(farewell, new Do
        {
            What = "",

            Enter = () =>
            {
                if (ending.Value == "Stock") Ending.PlayStock(k);
                else Ending.Play(k);
            }
        });
        // The route is fixed from the setting's value at build time, whereas the Enter steps above
        // read ending.Value again each time they run.
        FsmUtil.AddTransition(hit, "FINISHED",
            (ending.Value == "Clash" || ending.Value == "Stock") ? farewell.Name : fall.Name);

        // These locals are shared by the fall, the kneel and ReleaseHero through their closures.
        // revealAt of 0 means there is no clash reveal to wait for.
        var revealAt = 0f;
        var heroHeld = false;
        var offered = false;

        // Gives the hero back the control taken for the reveal, if it was taken.
        void ReleaseHero()
        {
            if (!heroHeld) return;
            heroHeld = false;
            // Control is only handed back to a living hero. A dead hero is left as it is.
            if (HeroController.instance is { cState.dead: false } hero) hero.RegainControl();
        }

        FsmUtil.AddAction(fall, new Do
        {
            What = "",

            Enter = () =>
            {
                k.Mover.Free();
                k.Play("Stun Fall");
                revealAt = 0f;
                offered = false;
                if (winClashes.Value && Room.Clashes())
                {
                    // For example, entering the fall at time 10 sets revealAt to 11.975. The offer
                    // in the kneel waits until then.
                    revealAt = Time.time + ClashReveal;
                    // The hero is held still while the room's clashes play out.
                    if (HeroController.instance is { cState.dead: false } hero)
                    {
                        hero.RelinquishControl();
                        heroHeld = true;
                    }
                }
            }
        });
        FsmUtil.AddAction(fall, new UntilLanded
        {
            K = k,
            Failsafe = 2f,
            MinSeconds = 0.1f,
        });
        FsmUtil.AddTransition(fall, "FINISHED", kneel.Name);

        // The body is set down by hand: stopped, on a kinematic body so she stays where set.
        // The offer is raised in Update, once the reveal is past.
        FsmUtil.AddAction(kneel, new Do
        {
            What = "",

            Enter = () =>
            {
                k.Mover.Stop();
                if (k.Body != null)
                {
                    k.Body.linearVelocity = Vector2.zero;
                    // On a kinematic body, physics no longer moves her, so she stays where she
                    // landed.
                    k.Body.bodyType = RigidbodyType2D.Kinematic;
                }
                // And the blade off before the kneel.
                var blade = k.Self.GetComponent<BoxCollider2D>();
                if (blade is not null) blade.enabled = false;
                k.Play("Stun Land");
                k.Sfx("Vespa_land", pitch: 0.95f, volume: 0.8f);
            },

            Update = () =>
            {
                // With no clashes, revealAt is 0, so this passes on the first update after the
                // kneel begins. offered keeps the release and the offer to once per kneel.
                if (offered || Time.time < revealAt) return;
                offered = true;
                ReleaseHero();
                if (winTalk.Value) Talker.Offer(k, TalkLines, () =>
                {
                    // The callback only acts if she is still kneeling, so a talk that ends after
                    // she has left that state sends nothing.
                    if (k.Fsm != null && k.Fsm.ActiveStateName == "Death Kneel")
                        k.Fsm.SendEvent(TalkedEvent);
                });
            },

            // Any exit gives the hero back control.
            Exit = ReleaseHero,
        });

        // With talking on she waits for the line to end; otherwise the declared hold,
        // counted from the reveal when there is one.
        FsmUtil.AddAction(kneel, Steps.After(() =>
            winTalk.Value ? 1_000_000f : Mathf.Max(hold.Value, revealAt - Time.time + hold.Value)));
        // With talking off, the wait is Max(hold, revealAt - now + hold). For example, kneeling
        // 0.5 s into a 1.975 s reveal with a 1.6 s hold waits 1.475 + 1.6 = 3.075 s, while with no
        // reveal it is just 1.6 s. With talking on, the huge wait leaves TALKED as the way out.
        FsmUtil.AddTransition(kneel, "FINISHED", fade.Name);
        FsmUtil.AddTransition(kneel, TalkedEvent, fade.Name);

        FsmUtil.AddAction(fade, new Do
        {
            What = "",

            Enter = () =>
            {
                k.Sfx("red_memory_character_dissapear", volume: 0.9f);
                Room.Dissolve(k.Self.transform.position);
                // this.fade is needed because the local state variable named fade hides the
                // setting here.
                Runner.Run(Fade(k, this.fade.Value));
            }
        });

        k.Global("ZERO HP", hit);

        // Her stand-down when the hero dies while she is still fighting.
        var down = k.New(Name, "Hornet Down");
        FsmUtil.AddAction(down, new Do
        {
            What = "",

            Enter = () =>
            {
                k.AllHitsOff();
                k.Mover.Stop();
                k.FaceHero(true);
                // Any value other than Flourish plays Idle from frame 3. Off never reaches here,
                // because the watcher sends nothing in that mode.
                if (hornetDown.Value == "Flourish") k.Play("Flourish");
                else
                {
                    k.PlayFrom("Idle", 3);
                }
            }
        });
        k.Global(HornetDeadEvent, down);

        {
            // An existing watcher is reused, so building again on the same object does not add a
            // second one.
            var watch = k.Self.GetComponent<HornetDownWatch>() ?? k.Self.AddComponent<HornetDownWatch>();
            watch.K = k;
            // The mode is read through a lambda, so the watcher sees the setting's current value
            // on each frame.
            watch.Mode = () => hornetDown.Value;
        }

        Wiring.Build(k);
    }

    public const string HornetDeadEvent = "HORNET DEAD";

    private ConfigEntry<float> hold = null!;
    private ConfigEntry<float> fade = null!;
    private ConfigEntry<bool> winShake = null!;
    private ConfigEntry<bool> winFlash = null!;
    private ConfigEntry<bool> winTalk = null!;
    private ConfigEntry<bool> winClashes = null!;
    public const string TalkedEvent = "TALKED";
    private ConfigEntry<string> hornetDown = null!;
    private ConfigEntry<string> ending = null!;
    private int firedFor;
    private const float ClashReveal = 1.975f;

    // What she says when the hero comes to her.
    private const string TalkLines =
        "So... the student strikes true at last.<page>" +
        "I held nothing back. Not this time.<hpage>" +
        "You taught me well.<page>" +
        "Then go, little spider. This memory is mine to keep.";

    private const string DeathEvadeClip = "Death Evade";

    /// <summary>Tells her machine once that the hero is dead, while she is idle and alive.</summary>
    private sealed class HornetDownWatch : MonoBehaviour
    {
        public Kit K = null!;
        public Func<string> Mode = null!;
        private bool sent;

        /// <summary>
        /// The watcher keeps checking every frame until one frame finds her in Idle with hp above 0
        /// while the hero is dead. Only then does it send, and sent stops any repeat for this
        /// component's life.
        /// </summary>
        private void Update()
        {
            if (sent || K == null || K.Fsm == null || Mode == null || Mode() == "Off") return;
            var hero = HeroController.instance;
            if (hero == null || !hero.cState.dead) return;

            if (K.Fsm.ActiveStateName != "Idle" || K.Health.hp <= 0) return;
            sent = true;
            K.Fsm.SendEvent(HornetDeadEvent);
        }
    }

    /// <summary>A silent dissolve into light: key the memory out so the room shows through.</summary>
    private static IEnumerator Fade(Kit k, float seconds)
    {
        // Without a tk2dSprite the loop is skipped and she vanishes at once.
        tk2dSprite sprite = k.Self.GetComponent<tk2dSprite>();
        float t = 0;
        while (t < seconds && sprite != null)
        {
            t += Time.deltaTime;
            // Alpha falls linearly. With 1.2 s, it is 0.5 at t = 0.6 and 0 from t = 1.2 on. A
            // seconds of 0 or less skips the loop entirely.
            Color c = sprite.color; c.a = 1f - Mathf.Clamp01(t / seconds);
            sprite.color = c;
            yield return null;
        }
        // Her going ends the fight at the room.
        if (k.Self == null) yield break;
        Room.Won();
        k.Self.SetActive(false);
    }

    /// <summary>
    /// A talk trigger left where she fell, which speaks when the hero comes to her and
    /// calls back once the line ends. The prompt sits above the box, over her head.
    /// </summary>
    private sealed class Talker : NPCControlBase
    {
        private const int DetectorLayer = 13;
        private const float Reach = 3f;            // the reach on each side of her
        private const float ReachUp = 3.2f;        // how far up the box reaches
        private const float PromptAbove = 3.4f;    // the prompt's lift above her foot - over head height

        public override bool AllowMovePlayer => false;

        public static void Offer(Kit k, string lines, Action done)
        {
            var box = new GameObject("Vespa Talk") { layer = DetectorLayer };
            // The box stays inactive while it is built, so Unity delays the Talker's Awake until
            // the lines, callback and marker are set and the box is activated at the end.
            box.SetActive(false);
            box.transform.SetParent(k.Self.transform, false);
            // The box stands at her x on the floor height, not at her body's y, so the trigger
            // starts at ground level.
            box.transform.position = new Vector3(k.Self.transform.position.x, k.Floor, k.Self.transform.position.z);
            var col = box.AddComponent<BoxCollider2D>();
            col.isTrigger = true;
            // The box is 6 wide and 3.2 tall, and offsetting it by half its height puts its bottom
            // edge on the floor.
            col.size = new Vector2(Reach * 2, ReachUp);
            col.offset = new Vector2(0, ReachUp / 2);

            var marker = new GameObject("Prompt Marker");
            marker.transform.SetParent(box.transform, false);
            // The marker sits 3.4 above the floor, just over the box's top at 3.2.
            marker.transform.localPosition = new Vector3(0, PromptAbove, 0);

            var talk = box.AddComponent<Talker>();
            talk.lines = lines;
            talk.done = done;
            talk.InteractLabel = InteractableBase.PromptLabels.Talk;
            talk.PromptMarker = marker.transform;
            box.SetActive(true);
        }
        public override void OnStartDialogue()
        {
            // Interaction is disabled before the conversation starts, so the talk cannot be opened
            // a second time.
            base.DisableInteraction();
            DialogueBox.StartConversation(lines, this);
        }
        /// <summary>
        /// done is cleared before it is invoked, so the callback runs at most once even if the
        /// dialogue end is reported again.
        /// </summary>
        public override void OnEndDialogue() { var d = done; done = null; d?.Invoke(); }

        private string lines = "";
        private Action? done;
    }

}
