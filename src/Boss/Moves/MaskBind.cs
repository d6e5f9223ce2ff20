/*
 * Adds the Mask Bind attack to the boss, which binds the player in the needles' glass cell. The
 * move is offered only while six needle counters are out and the player is below full health.
 * BindMore registers the timing, size, volume and ember settings. Build makes one FSM state with
 * three actions: entry sets her stance, a per-frame action starts the bind through the needle
 * conductor and ticks it to its end, and exit releases her wind-up. The state's closures share
 * run, staged and wait, and an interrupt drops the run so the next entry starts fresh.
 */
using BossKit.Core;
using BossKit.Entities;
using BossKit.World;
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;

namespace Vespa.Boss.Moves
{
    internal sealed class MaskBind : Move
    {
        /// <summary>
        /// These are bound once in BindMore and read again on every start of the bind, when they
        /// are copied into a BindSettings, so edits apply from the next use.
        /// </summary>
        private ConfigEntry<float> scale, exit, up, upAir, shapeHold, faceBehind, flashScale,
            glowSeconds, glowEnd, thunkAt, curseAfter, thunkVolume, curseVolume,
            needleVolume, closeBlurMid, closeBlurSmall, closeAlphaMid, closeAlphaSmall, emberBorn,
            emberSpeedMin, emberSpeedMax, emberDrag, emberRise, emberLifeMin, emberLifeMax, emberSizeMin, emberSizeMax,
            emberAlpha, recoveryLean, plinthFace, plinthRim;
        /// <summary>
        /// Integer settings whose ranges are kept by their AcceptableValueRange: StagePins -1 to 6,
        /// PlinthBand 4 to 60, Embers 0 to 120.
        /// </summary>
        private ConfigEntry<int> stagePins, plinthBand, embers;

        public override string Label => "Mask Bind";
        public override string Event => "MASK BIND";
        public override string Kind => "mashed: her six stuck pins into a hex on Hornet";
        public override float StageAt => 8f;

        protected override void BindMore(ConfigFile c)
        {
            exit = F(c, "ExitSeconds", 0.2f, "After the trigger, from 0.067 s on, the cell's lift over Hornet steps down to 0.25 u over her middle in four held steps over this long (s), closing into her; the cell is removed 2 frames after that.");
            scale = F(c, "CellScale", 2f, "Her room's glass cell at this scale round Hornet (0 or under: 2.4); at 2 its drawn hexagon is about 1.55 times her height, her horns inside its inner rim.");
            up = F(c, "CellUp", 0.9f, "The cell's middle at most this far over Hornet's collider's middle (u), standing: her horns inside its inner rim. Its lift follows her drawn pose: her drawing's top over her middle less 1.41 u.");
            upAir = F(c, "CellUpAir", 0.3f, "The cell's middle at least this far over her collider's middle (u): her compact poses (in the air, her dash), where the standing lift would sit high over her.");
            // Only -1 leaves the run unstaged; any value from 0 to 6 sets staged in the entry
            // action and is passed to StageBind.
            stagePins = c.Bind(Section, "StagePins", -1, new ConfigDescription("at her trigger less this many seconds: that many of the conduct's six pins already on her (1-5 early, 6 on top), from #54's own waiting line; -1: the default, none staged", new AcceptableValueRange<int>(-1, 6)));
            shapeHold = F(c, "ShapeHold", 0.16666667f, "From the shape whole to its trigger (s): her backswing conduct_bees0004 and 0005 (at the default, at her clip's own 12 a second), her hands moving only once it's whole; then her fling 0006, arms flung wide, and it triggers.");
            faceBehind = F(c, "FaceBehind", 0.58f, "The glass's face drawn behind Hornet too, at this share of the one over her: she is inside it.");
            flashScale = F(c, "FlashScale", 1.6f, "The flash on her fling: the cell's whole drawing on Screen at this many times the cell (white 2 frames, then honey to nothing by 0.12 s, drifting 2 % in).");
            glowSeconds = F(c, "GlowSeconds", 0.43333334f, "The flash's light lingering as a soft glow from its third frame, this long (s), spreading and fading out.");
            glowEnd = F(c, "GlowEnd", 1.9f, "The lingering glow spreads from the flash's last size (1.57 times the cell at FlashScale 1.6) to this many times the cell.");
            thunkAt = F(c, "ThunkAt", 0.15f, "The lock's thunk this long after her fling (s); at 0.15 the cell has fully closed into her (its three held steps of 3 frames).");
            curseAfter = F(c, "CurseAfter", 0.1f, "The HUD's curse rising this long after the thunk (s, from its own onset).");
            thunkVolume = F(c, "ThunkVolume", 0.74f, "The thunk's volume.");
            curseVolume = F(c, "CurseVolume", 2f, "The curse's volume (over 1 it plays twice on one player: at most 2).");
            needleVolume = F(c, "NeedleVolume", 1f, "The needles' throws and impacts at this many times their mix (0.25-0.34).");
            // The two clips are requested by name and bundle here: the lock hit used for the thunk
            // and the cursed HUD spool used for the curse.
            Borrow.Ask<AudioClip>("understore_big_plate_gate_lock_hit_ground", "sfxstatic_assets_areaunderstore");
            Borrow.Ask<AudioClip>("ui_hud_change_cursed_spool", "sfxstatic_assets_ui");
            closeBlurMid = F(c, "CloseBlurMid", 3f, "The softness of the close's 0.4 step (texels of the cell's 137 x 213; at 3 about 2.9 px on screen at that size).");
            closeBlurSmall = F(c, "CloseBlurSmall", 9f, "The softness of the close's 0.2 step (texels of the cell's 137 x 213; at 9 about 4.3 px on screen at that size).");
            closeAlphaMid = F(c, "CloseAlphaMid", 0.5f, "The alpha of the close's 0.4 step.");
            closeAlphaSmall = F(c, "CloseAlphaSmall", 0.22f, "The alpha of the close's 0.2 step.");
            embers = c.Bind(Section, "Embers", 28, new ConfigDescription("how many embers (Needle Conduction's own pool; 0: none)", new AcceptableValueRange<int>(0, 120)));
            emberBorn = F(c, "EmberBorn", 1.4f, "The embers are born anywhere inside this far from the cell's middle (u): over Hornet's body.");
            emberSpeedMin = F(c, "EmberSpeedMin", 2f, "The slowest an ember is thrown out from the cell's middle (u/s); with EmberDrag 2.5 it carries its speed / 2.5.");
            emberSpeedMax = F(c, "EmberSpeedMax", 5f, "The fastest an ember is thrown out from the cell's middle (u/s); at 5 with EmberDrag 2.5, 2 u out at most, about the cell's own half-width.");
            emberDrag = F(c, "EmberDrag", 2.5f, "The embers' drag (speed lost a second, as a share of itself).");
            emberRise = F(c, "EmberRise", 0.15f, "The embers' lift (set as their gravity, negative: at 0.15 with EmberDrag 2.5 about 0.6 u/s up once the burst has slowed).");
            emberLifeMin = F(c, "EmberLifeMin", 1.6f, "The shortest an ember lives (s), fading in over a tenth of it and out at its end, shrinking.");
            emberLifeMax = F(c, "EmberLifeMax", 2.4f, "The longest an ember lives (s).");
            emberSizeMin = F(c, "EmberSizeMin", 0.5f, "The smallest ember's size (her TP wave's are 0.6-0.9; the default is a step down).");
            emberSizeMax = F(c, "EmberSizeMax", 0.8f, "The biggest ember's size.");
            emberAlpha = F(c, "EmberAlpha", 0.85f, "The embers' alpha in her TP wave's gold (1, 0.82, 0.45).");
            recoveryLean = F(c, "RecoveryLean", 5f, "Frames (60 a second, at least 1) her slight crouch (antic0000) holds in her recovery after her arms wide. 5: one drawing at her clips' 12 a second, as her idle's own bridge shows it.");
            plinthFace = F(c, "PlinthFace", 0.15f, "The honey plinth glass: its swirl's alpha over Hornet; behind her FaceBehind of it.");
            plinthRim = F(c, "PlinthRim", 0.65f, "The honey plinth glass: its outline and bevel's alpha.");
            plinthBand = c.Bind(Section, "PlinthBand", 19, new ConfigDescription("its pixel band: its bevel's width in its own drawing's pixels (76 x 64: the plate's own proportions), trimmed as a disc inside the cell's rim so it never reads as a square", new AcceptableValueRange<int>(4, 60)));
        }

        /// <summary>
        /// Speaks the bind.tell voice line, and returns without a sound while the boss has no Self.
        /// </summary>
        internal static void SayLine(Kit k, string when)
        {
            if (k.Self == null) return;
            Voice.Say(k, "bind.tell", null, false);
        }

        /// <summary>
        /// Needs the base checks, at least six conductor counters and a hurt player. With five
        /// needles out, or at full health, the move is not offered.
        /// </summary>
        public override bool Offered(Kit k)
        {
            return base.Offered(k) && NeedleConduction.CountersNow(k) >= 6 && HornetMissing();
        }

        /// <summary>
        /// False when PlayerData has no instance; otherwise true only below current maximum health,
        /// so 4 of 5 masks gives true and 5 of 5 gives false.
        /// </summary>
        internal static bool HornetMissing()
        {
            return PlayerData.instance != null
                && PlayerData.instance.health < PlayerData.instance.CurrentMaxHealth;
        }

        /// <summary>
        /// Runs once, at build time: it warms assets and wires the state, while the closures below
        /// run on each entry.
        /// </summary>
        public override void Build(Kit k)
        {
            var state = S(k, "Bind Conduct");
            NeedleConduction.BindRun run = null;
            bool staged = false;
            float wait = 0f;
            VoiceLines.Warm("Vespa_talk_03");
            using (Clock.Time("warm the MASK BIND's plinth and its close's glass"))
            {
                // WarmBind is handed the plinth band and both close blurs as they stand now, at
                // build time, not at each bind.
                NeedleConduction.WarmBind(plinthBand.Value, closeBlurMid.Value, closeBlurSmall.Value);
            }
            // Entry stops her, sets her wind-up stance facing the hero the way the conduct faces,
            // and holds Sig Frames at 0.
            Move.Code(state, "her Conduct: the six pins to a hexagon on Hornet, tracking, locked, activated", () =>
            {
                Begin(k);
                k.Mover.Stop();
                k.WindUp(true);
                k.FaceHero(NeedleConduction.ConductFacesRight);
                k.Hold("Sig Frames", 0);
                // Cleared on each entry so the Update below starts a new bind rather than ticking
                // one left from an earlier use.
                run = null;
                wait = 0f;
                staged = stagePins.Value >= 0;            // mashed from mid-summon: the rest of the six to draw and hit too
                if (staged)
                {
                    // Conductor may be null; then no pins are staged, and the Update below ends
                    // the move when StartBind cannot run.
                    NeedleConduction c = Conductor();
                    c?.StageBind(stagePins.Value);
                }
            });
            FsmUtil.AddAction(state, new BossKit.Core.Do
            {
                Update = () =>
                {
                    // run is null until the bind starts, so this block runs only until a run
                    // exists.
                    if (run == null)
                    {
                        // mashed from mid-summon, the needles still drawing in: play the bind after them
                        if (staged && NeedleConduction.CountersNow(k) < 6)
                        {
                            // A staged bind waits for the six counters, but for no more than 0.5 s
                            // of summed frame time. At 60 fps that is 30 frames, after which it
                            // starts with whatever is out. An unstaged bind never waits.
                            if ((wait += Time.deltaTime) < 0.5f) return;
                        }
                        NeedleConduction c = Conductor();
                        // Built per run from the current config values, so one run's settings
                        // never change partway.
                        var args = new BindSettings
                        {
                            Scale = scale.Value,
                            Exit = exit.Value,
                            Up = up.Value,
                            UpAir = upAir.Value,
                            ShapeHold = shapeHold.Value,
                            FaceBehind = faceBehind.Value,
                            FlashScale = flashScale.Value,
                            GlowSeconds = glowSeconds.Value,
                            GlowEnd = glowEnd.Value,
                            ThunkAt = thunkAt.Value,
                            CurseAfter = curseAfter.Value,
                            ThunkVolume = thunkVolume.Value,
                            CurseVolume = curseVolume.Value,
                            NeedleVolume = needleVolume.Value,
                            CloseBlurMid = closeBlurMid.Value,
                            CloseBlurSmall = closeBlurSmall.Value,
                            CloseAlphaMid = closeAlphaMid.Value,
                            CloseAlphaSmall = closeAlphaSmall.Value,
                            Embers = embers.Value,
                            EmberBorn = emberBorn.Value,
                            EmberSpeedMin = emberSpeedMin.Value,
                            EmberSpeedMax = emberSpeedMax.Value,
                            EmberDrag = emberDrag.Value,
                            EmberRise = emberRise.Value,
                            EmberLifeMin = emberLifeMin.Value,
                            EmberLifeMax = emberLifeMax.Value,
                            EmberSizeMin = emberSizeMin.Value,
                            EmberSizeMax = emberSizeMax.Value,
                            EmberAlpha = emberAlpha.Value,
                            RecoveryLean = recoveryLean.Value,
                            PlinthFace = plinthFace.Value,
                            PlinthRim = plinthRim.Value,
                            PlinthBand = plinthBand.Value,
                        };
                        run = c?.StartBind(k, args);
                        // With no conductor, or when StartBind gives no run, the state finishes at
                        // once and run stays null.
                        if (run == null) { k.Fsm.SendEvent("FINISHED"); return; }
                        // Said once per bind, since run is non-null from here on.
                        SayLine(k, "raise");
                    }
                    // The run's own clock advances by the frame time, and T is checked against its
                    // Fire and End times below.
                    run.Tick(Time.deltaTime);
                    if (run.T >= run.Fire) k.WindUp(false);   // her stances hold past the trigger: over at the fire
                    // Finishing needs both the end time passed and the run reporting Done. If Done
                    // lags, the run gets 1.5 s more, so with End at 2 s it is dropped at T 3.5.
                    if (run.T >= run.End && run.Done)
                    {
                        run = null;
                        k.Fsm.SendEvent("FINISHED");
                    }
                    else if (run.T >= run.End + 1.5f)
                    {
                        // a release that never finished (a dropped coroutine, say): move on rather than
                        // sitting forever
                        run.Drop("past its end");
                        run = null;
                        k.Fsm.SendEvent("FINISHED");
                    }
                },
            });
            // A separate Exit action releases her wind-up whenever the state is left, whichever
            // path leaves it.
            FsmUtil.AddAction(state, new BossKit.Core.Do
            {
                Exit = () => k.WindUp(false),
            });
            Move.End(k, state);
            // An interrupt drops any live run and clears it, so re-entering starts a new bind
            // instead of ticking a dropped one.
            k.OnInterrupt(() => { run?.Drop("cut short"); run = null; k.WindUp(false); });
            // The move's first state is the single state built here.
            First = state;
        }

        /// <summary>
        /// Returns Brain.Conductor, which the callers above treat as possibly null.
        /// </summary>
        internal static NeedleConduction Conductor() => Brain.Conductor;
    }
}
