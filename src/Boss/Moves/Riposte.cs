/*
 * Builds her parry as a chain of PlayMaker states: a raise that is open to a hit, a guard stance,
 * the clang on a blocked hit, an optional hold, and then the run that plays the slam answer; a
 * stance that is never struck falls through to a drop. The config entries bound in BindMore are
 * read by SlamAnswer, which formats them into the script that Source hands back. The states share
 * Ready, Struck, FromSkill, HoldGuardUntil and her guarded and invincible flags. GuardDown clears
 * those flags whichever way the move ends: on leaving the run, on the drop, or on an interrupt.
 */
using BepInEx.Configuration;
using BossKit.Core;
using HutongGames.PlayMaker;
using Silksong.FsmUtil;
using UnityEngine;

namespace Vespa.Boss.Moves;

// Her parry: a guard stance; a blocked hit freezes the moment, and her answer is the slamdown.
internal sealed class Riposte : ScriptMove
{
    public override string Label => "Riposte";

    public override string Event => "RIPOSTE";

    public override string Kind => "stock guard, the ultimate's slamdown as its answer";

    public override float StageAt => 2.5f;

    /// <summary>
    /// The raise clip's speed; the end clip's two drawings at EndFps last about 0.17 s.
    /// </summary>
    const float RaiseFps = 15f;
    const float StanceSeconds = 0.6f;
    const float EndFps = 12f;
    /// <summary>
    /// Another caller sets this; it is cleared on the raise it affects, so it applies to one raise
    /// only.
    /// </summary>
    public bool FromSkill;
    const string GuardUp = "GUARD UP";
    /// <summary>
    /// Its last token has no duration; SlamAnswer appends "+rig=..." and ":1" to it, so the rig
    /// starts on that frame.
    /// </summary>
    const string OpeningFlourish = "block0005!keep+pass=0+grav=0:4 flourish_idle0002!keep:3 flourish_idle0003!keep+push=0,0,0+sfx=lace_sword_01,1.2,0.5:2 flourish_idle0004!keep:3 flourish_idle0005!keep:2 flourish_idle0005!keep+here+push=0,0,0";
    public bool Struck { get; private set; }
    /// <summary>
    /// These are read anew each time SlamAnswer runs, so changed values reach the next script it
    /// builds.
    /// </summary>
    ConfigEntry<string> slamHitbox;
    ConfigEntry<int> slamLockLate, slamHitLate;
    ConfigEntry<float> slamColumnHalf;
    ConfigEntry<string> slamAimAt;
    ConfigEntry<int> slamGap, slamDive, slamGroundFrames, slamStruckFrames;
    ConfigEntry<float> slamPushback;
    ConfigEntry<float> slamPushbackBrake;
    ConfigEntry<float> slamGroundHalf, slamGroundTall;
    ConfigEntry<float> slamDiveHalf;

    protected override void BindMore(BepInEx.Configuration.ConfigFile c)
    {
        base.BindMore(c);
        // Counted in 60ths of a second by the clang's timer in Build.
        slamStruckFrames = c.Bind(Section, "SlamStruckFrames", 4, new ConfigDescription("", new AcceptableValueRange<int>(1, 30)));
        slamPushback = F(c, "SlamPushback", 30f, "Her parry's slamdown, its start-up: her pushback from the clang, u/s, away from Hornet, starting as the freeze lets go and carrying her back through her struck pose, block0005 and the raised needle; what is left stops on the swirl's first frame. 30: the Second Sentinel's Parry Hit shove's speed (30 u/s, x0.825). 0: none.");
        // Whatever this entry holds, the clang clamps it to 0.5–0.99 before use.
        slamPushbackBrake = F(c, "SlamPushbackBrake", WallCutBrake, "Her parry's slamdown: the pushback's speed kept each physics step. 0.7: the Sentinel's 30 u/s eased to almost nothing by the swirl, 11 frames after the freeze, about 1.3-1.5 u.");
        slamGap = c.Bind(Section, "SlamGap", 24, new ConfigDescription("", new AcceptableValueRange<int>(0, 60)));
        slamDive = c.Bind(Section, "SlamDive", 6, new ConfigDescription("", new AcceptableValueRange<int>(1, 60)));
        slamAimAt = c.Bind(Section, "SlamAimAt", "Appear", new ConfigDescription("", new AcceptableValueList<string>("Appear", "TeleOut")));
        slamGroundHalf = F(c, "SlamGroundHalf", 0f, "Her parry's slamdown: a ground box on her landing, its half width either side of her middle, u. 0 (the single column alone): none. 1.6: a 3.2 u shock. Deals 2 masks, as every strike.");
        slamHitbox = c.Bind(Section, "SlamHitbox", "Whole", new ConfigDescription("", new AcceptableValueList<string>("Whole", "Falling")));
        slamHitLate = c.Bind(Section, "SlamHitLate", 2, new ConfigDescription("", new AcceptableValueRange<int>(0, 10)));
        slamColumnHalf = F(c, "SlamColumnHalf", 4f, "Her parry's slamdown, SlamHitbox Whole: the column's half width, u. 4: 8 u wide, floor to top. 0: SlamDiveHalf's.");
        // This is the only slam entry that may be negative, and it reaches the rig unclamped.
        slamLockLate = c.Bind(Section, "SlamLockLate", -4, new ConfigDescription("", new AcceptableValueRange<int>(-20, 5)));
        slamGroundTall = F(c, "SlamGroundTall", 1.5f, "Her parry's slamdown: the ground box's height from the floor, u (with SlamGroundHalf over 0).");
        slamGroundFrames = c.Bind(Section, "SlamGroundFrames", 4, new ConfigDescription("", new AcceptableValueRange<int>(1, 60)));
        slamDiveHalf = F(c, "SlamDiveHalf", 0.95f, "Her parry's slamdown, SlamHitbox Falling: the falling shape's hit, its half width either side of her x, u (1.9 u wide); also the column's when SlamColumnHalf is 0. 0: her dash's own lance box (the ultimate's).");
    }

    // Her answer after the clang: the opening flourish, then the slam rig with its settings.
    string SlamAnswer()
    {
        // Invariant culture keeps '.' as the decimal mark. For example, 0.95 gives "0.95", 4 gives
        // "4" and 1.23456 gives "1.235". This local F hides the member F used in BindMore.
        string F(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        const string alwaysOn = "hide";
        // Any value other than "TeleOut" becomes "appear".
        string aim = slamAimAt.Value == "TeleOut" ? "teleout" : "appear";
        int gap = Mathf.Max(0, slamGap.Value), dive = slamDive.Value;
        int ground = Mathf.Max(0, slamGroundFrames.Value);
        // The rig's slots are gap, dive, aim, ground half, ground height, ground frames, "hide",
        // dive half, hitbox mode, lock late, hit late and column half. With the defaults this
        // gives "+rig=slam,24,6,appear,0,1.5,4,hide,0.95,whole,-4,2,4:1", followed by two
        // three-frame antic drawings.
        string head = OpeningFlourish + string.Format("+rig=slam,{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11}:1 antic0001!keep:3 antic0000!keep:3",
            gap, dive, aim, F(Mathf.Max(0f, slamGroundHalf.Value)), F(Mathf.Max(0f, slamGroundTall.Value)), ground, alwaysOn,
            F(Mathf.Max(0f, slamDiveHalf.Value)), slamHitbox.Value == "Falling" ? "falling" : "whole",
            slamLockLate.Value, Mathf.Clamp(slamHitLate.Value, 0, 10), F(Mathf.Max(0f, slamColumnHalf.Value)));
        return head;
    }

    protected override string Source(Kit k) => SlamAnswer();

    protected override bool StagesOnRun => false;

    protected override void Prepared(Kit k) => k.Neutral.Add(Label);

    /// <summary>
    /// Her motion is kept into the run only when there is a pushback, so the shove started in the
    /// clang can carry on through it.
    /// </summary>
    protected override bool KeepsMotionOnRun => slamPushback.Value > 0f;

    /// <summary>
    /// Only Build sets this true here; the raise clears it.
    /// </summary>
    public bool Ready = true;

    // When set, she holds after the clang until this turns true.
    public System.Func<bool> HoldGuardUntil;

    public override void Build(Kit k)
    {
        base.Build(k);
        // A rebuild makes the parry pickable again.
        Ready = true;

        Clips.Splice(k.Self, "Guard Antic", RaiseFps, false, new[] { new Clips.Segment { Drawings = new[] { "block0000" }, Fps = RaiseFps } });
        // A single drawing at 2 fps; the clang's own timer below decides when that state leaves.
        Clips.Splice(k.Self, "Guard Struck Quick", 2f, false, new[] { new Clips.Segment { Drawings = new[] { "block0004" }, Fps = 2f } });
        Clips.Splice(k.Self, "Guard End", EndFps, false, new[] { new Clips.Segment { Drawings = new[] { "block0000", "antic0000" }, Fps = EndFps } });

        var antic = S(k, "Guard Antic");
        var stance = S(k, "Guard Stance");
        var hit = S(k, "Guard Clash");
        var drop = S(k, "Guard Drop");
        var flash = k.Self.GetComponent<SpriteFlash>();

        // This is called on run exit, on the drop and on interrupt, so she is never left guarded
        // or invincible after the move.
        void GuardDown()
        {
            k.Guarded = false;
            k.Health.IsInvincible = false;
        }

        // On the FromSkill path she becomes invincible and GuardUp jumps straight to the stance,
        // skipping the rest of the raise.
        Move.Code(antic, "her raise: open to a hit; against a skill her guard is up at once; no second parry until her next pick",
            () =>
            {
                Begin(k);
                StageNow(k); Ready = false; Struck = false;
                k.FaceHero(true);
                k.Mover.Stop();
                Voice.Say(k, "guard.stance");
                if (FromSkill)
                {
                    FromSkill = false;
                    k.Health.IsInvincible = true;
                    k.Fsm.SendEvent(GuardUp);
                }
            });
        antic.AddAction(new PlayClip { K = k, Clip = () => "Guard Antic", Seconds = () => -1f });
        // An unblocked hit during the raise ends the move, while a blocked one goes straight to
        // the clang.
        antic.AddTransition("TOOK DAMAGE", k.MoveEnd.Name);
        antic.AddTransition("BLOCKED HIT", hit.Name);
        antic.AddTransition(GuardUp, stance.Name);
        Move.Then(antic, stance);

        Move.Code(stance, "her stance: unhittable from every side, the click, the flashes",
            () =>
            {
                // This is set again here so that both the skill path and the normal path reach the
                // stance invincible.
                k.Health.IsInvincible = true;
                k.Sfx("hornet_parry_prepare");
                GuardFlash.On(k.Self).Fire(k.Facing > 0);
                flash?.flashFocusHeal();
            });
        stance.AddAction(new Do { What = "", Update = () => k.FaceHero(true) });   // keeps facing Hornet
        // This plays Block from its second drawing for StanceSeconds; if no blocked hit comes
        // before Move.Then fires, she drops her guard.
        stance.AddAction(new PlayClip { K = k, Clip = () => "Block", FromNow = () => 1, Seconds = () => StanceSeconds });
        stance.AddTransition("BLOCKED HIT", hit.Name);
        Move.Then(stance, drop);

        Move.Code(hit, "the clang: turned to Hornet, the Sentinel's freeze, the clang's sounds and star, her cry",
            () =>
            {
                Struck = true;
                k.FaceHero(true);
                // FaceHero has just pointed Facing at Hornet, so pushing at -Facing sends her away
                // from her. A brake entry of 0.3 is used as 0.5.
                k.Health.IsInvincible = true;
                // pushed away from Hornet
                if (slamPushback.Value > 0f) k.Mover.Push(-k.Facing * slamPushback.Value, 0f,
                    Mathf.Clamp(slamPushbackBrake.Value, 0.5f, 0.99f), 1f);
                GameManager.instance?.FreezeMoment(GlobalEnums.FreezeMomentTypes.HeroDamage, null);
                k.Sfx("hornet_parry"); k.Sfx("sword_hit_reject");
                Voice.Say(k, "guard.clash", null, true);
                // Other voice lines are held off for 2.5 s after the cry; an interrupt resets this
                // to -1.
                k.VoiceNextUntil = Time.time + 2.5f;
                BossKit.Core.Recipe.Play("vespa.parry.clash", k.Self.transform, k.Facing > 0);
            });
        hit.AddAction(new PlayClip { K = k, Clip = () => "Guard Struck Quick" });
        hit.AddAction(new Do { What = "", Enter = () => SlamLook.DimOnClash(k), Update = SlamLook.DimStep });
        // These locals are captured by the closures and shared by every clang, so Enter must reset
        // them each time.
        float moving = 0, sinceClang = 0;
        bool froze = false;
        hit.AddAction(new Do
        {
            What = "",
            Enter = () =>
            {
                froze = false;
                moving = 0f;
                sinceClang = 0f;
            },
            // waits out the freeze, then her last struck frames
            Update = () =>
            {
                // Unscaled time keeps counting while the freeze has game time stopped; a deltaTime
                // at or near zero marks the freeze.
                var t = Time.unscaledDeltaTime;
                sinceClang += t;
                if (Time.deltaTime <= 1e-6f)
                {
                    froze = true;
                    return;
                }
                // If no freeze is seen within 1/6 s, she goes on anyway. Otherwise the struck
                // frames only count once time runs again.
                if (!froze && sinceClang < 1f / 6f)
                    return;
                moving += t;
                // There is a half-frame margin. With 4 frames she leaves after 3.5/60 ≈ 0.058 s of
                // running time, so frame jitter cannot push her a frame late.
                if (moving >= (Mathf.Max(1, slamStruckFrames.Value) - 0.5f) / 60f)
                    k.Fsm.SendEvent("FINISHED");
            }
        });

        var hold = S(k, "Guard Hold");
        hit.AddTransition("FINISHED", hold.Name);
        System.Action release = () =>
        {
            // This is checked on Enter and on every Update. With no condition she releases at
            // once, and the condition is cleared after use so it covers one clang.
            if (HoldGuardUntil != null && !HoldGuardUntil()) return;
            HoldGuardUntil = null;
            k.Fsm.SendEvent("FINISHED");
        };
        hold.AddAction(new Do { What = "", Enter = release, Update = release });
        hold.AddTransition("FINISHED", Run.Name);
        // Every way out of the run drops the guard and ends the slam look.
        Run.AddAction(new Do { What = "", Exit = () => { GuardDown(); SlamLook.EndCurrent(); } });

        Move.Code(drop, "unstruck: her guard down, block0000 then antic0000, and on",
            () =>
            {
                // No clang used the hold condition, so it is cleared here so it cannot carry over
                // to the next parry.
                HoldGuardUntil = null;
                GuardDown();
            });
        drop.AddAction(new PlayClip { K = k, Clip = () => "Guard End" });
        Move.End(k, drop);

        // An interrupt clears all the shared state at once: the hold condition, FromSkill, the
        // guard, the slam look, the voice hold and the flash.
        k.OnInterrupt(() => { HoldGuardUntil = null; FromSkill = false; GuardDown();
            SlamLook.EndCurrent(); k.VoiceNextUntil = -1f; GuardFlash.On(k.Self).Stop(); });
        SlamLook.Warm();
        // The raise is the move's entry state.
        First = antic;
    }
}
