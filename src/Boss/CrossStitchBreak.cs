/*
 * Decides how Vespa's strikes on Hornet's Cross Stitch stance play out, and dresses the moment of
 * contact. Bind registers the mode setting and asks for the break sound; until it runs, Mode reads
 * Bonk. At contact, AtContact resets the stance's HeroBox, spawns a spark through Spark and plays
 * the sound. Spark puts the spark on Hornet's needle through OnNeedle, or falls back to Contact's
 * point on her HeroBox, which StrikePoint and PolygonInBox derive from the overlap with Vespa's
 * live DamageHero colliders. The static Kit is read by Unhook, Overpowers and all of the placement
 * code, and Unhook puts the Silk Specials FSM back on the stock parry path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HutongGames.PlayMaker;
using UnityEngine;
using BossKit.Bundle;
using Silksong.FsmUtil;
using Object = UnityEngine.Object;

namespace Vespa.Boss;

internal static class CrossStitchBreak
{
    public const string Stock = "Stock";
    public const string Bonk = "Bonk";
    public const string Riposte = "Riposte";

    // Hornet's own Silk Specials
    private const string ClashState = "Vespa Clash?";
    private const string CheckState = "Vespa Overpowered?";
    private const string SkipState = "Vespa Skip Riposte";
    private const string SkipEvent = "VESPA SKIP RIPOSTE";
    private const string BonkState = "Vespa Guard Broken";
    private const string BonkEvent = "VESPA GUARD BROKEN";
    private const string ContactState = "Vespa Guard Contact";
    private const string ContactEvent = "VESPA GUARD CONTACT";
    private const string ContactEndEvent = "VESPA CONTACT END";
    /// <summary>
    /// Bonk's push-off, per the setting's own text: 35 u/s back, times 0.9 a step.
    /// </summary>
    private const float BonkSpeed = 35f;
    private const float BonkDecel = 0.9f;

    // ---- Vespa causes the break: the sound and the sparks ----
    public const string BrokenSound = "sword_hit_reject";       // the game's own: the whiff, from its shared sound bundle
    private const string BrokenSoundFile = "sfxdynamic_assets_shared";
    public const string FxNone = "None";
    public const string FxBlockHit = "BlockHit";                // the game's Block Hit effect
    public const string FxNailClashS = "NailClashS";            // the game's small nail-clash parry effect, laid on her needle
    public const string FxDefault = "Default";
    public const string TurnDefault = "Default";                // no turn: the sprite's own drawing
    public const string TurnLaid = "Laid";                      // along her blade, facing Vespa's
    public const string TurnRandom = "Random";                  // any way round: the turn her own RandomRotation picks
    private const float SliverAngle = 65.5f;                    // the prefab's own drawn angle, taken off so the spark lies along the blade
    private const float SliverLeft = 0.055f;                    // nudged off the blade's face, to the side Vespa is on

    // ---- the contact drawing Hornet holds while the clash stops time ----
    public const string CtDefault = "Default";                  // Parry Clash, frame 0
    public const string CtNone = "None";                        // no contact drawing
    public const string CtParryClash1 = "ParryClash1";          // Parry Clash, frame 0
    public const string CtParryClash2 = "ParryClash2";          // Parry Clash, frame 1
    public const string CtParryClash3 = "ParryClash3";          // Parry Clash, frame 2
    public const string CtBonkFirst = "BonkFirst";              // her broken guard as it is: Sprint Bonk's first drawing
    private const float ContactFallback = 1f;

    /// <summary>
    /// Null until Bind runs; Mode reads it through a null check.
    /// </summary>
    private static ConfigEntry<string> mode;
    /// <summary>
    /// Set from outside. A null Kit or a gone Self makes Overpowers false and lets Unhook act on
    /// any body.
    /// </summary>
    public static Kit Kit;                                      // Vespa's kit

    private static bool overpowered;
    /// <summary>
    /// These are fixed values. With ClashTurn at Laid and HitEffect at NailClashS, Spark always
    /// takes the needle path and lays the spark along the blade whenever a needle is known.
    /// </summary>
    public static string ClashTurn => TurnLaid;
    public static string HitEffect => FxNailClashS;
    public static string ContactDrawing => CtParryClash1;
    private static bool HoldInPlace => true;                    // keep her toes where they were when the drawing changes
    private static bool contacted;                              // the contact drawing has been shown

    /// <summary>
    /// Keys are tk2d sprite names. InPlace takes the difference of two entries to keep her toes
    /// still, and a drawing missing here makes it move nothing.
    /// </summary>
    private static readonly Dictionary<string, float> Cloaks = new()
    {
        // per drawing: where her toes lie, in sprite-local x
        // the attack stances
        ["attack_counter0000"] = 0.26f, ["attack_counter0001"] = 0.43f, ["attack_counter0002"] = 0.45f, ["attack_counter0003"] = 0.46f, ["attack_counter0004"] = 0.47f,
        // the guard
        ["Hornet_parry_grounded_block0000"] = 0.29f, ["Hornet_parry_grounded_block0001"] = 0.33f, ["Hornet_parry_grounded_block0002"] = 0.34f, ["Hornet_parry_grounded_block0003"] = 0.35f,
        // the clash drawings
        ["attack_counter0005"] = 1.29f, ["attack_counter0006"] = 1.29f, ["attack_counter0007"] = 1.96f,
        // her sprint (Bonk's first drawing)
        ["Hornet_sprint_wall_bounce0000"] = 0.33f,
    };

    // each drawing's needle, both ends, sprite-local: grip at her back foot, point where the blade ends
    private static readonly Dictionary<string, (Vector2 point, Vector2 eye)> Needles = new()
    {
        // the attack stances
        ["attack_counter0000"] = (new Vector2(-0.622f, -0.829f), new Vector2(0.859f, 0.546f)),
        ["attack_counter0001"] = (new Vector2(-0.845f, -0.995f), new Vector2(0.892f, 1.322f)),
        ["attack_counter0002"] = (new Vector2(-0.738f, -1.063f), new Vector2(0.918f, 1.412f)),
        ["attack_counter0003"] = (new Vector2(-0.74f, -1.062f), new Vector2(0.918f, 1.412f)),
        ["attack_counter0004"] = (new Vector2(-0.74f, -1.066f), new Vector2(0.918f, 1.416f)),
        // the guard: her toes to the blade's point
        ["Hornet_parry_grounded_block0000"] = (new Vector2(-1.187f, -1.18f), new Vector2(1.246f, 0.427f)),
        ["Hornet_parry_grounded_block0001"] = (new Vector2(-1.114f, -1.213f), new Vector2(1.293f, 0.583f)),
        ["Hornet_parry_grounded_block0002"] = (new Vector2(-1.117f, -1.197f), new Vector2(1.293f, 0.604f)),
        ["Hornet_parry_grounded_block0003"] = (new Vector2(-1.112f, -1.21f), new Vector2(1.292f, 0.582f)),
        // the clash drawings: her toes to the blade's point
        ["attack_counter0005"] = (new Vector2(0.037f, -1.481f), new Vector2(2.57f, 0.31f)),
        ["attack_counter0006"] = (new Vector2(0.16f, -1.538f), new Vector2(2.615f, 0.298f)),
        ["attack_counter0007"] = (new Vector2(0.504f, -1.715f), new Vector2(2.309f, 0.728f)),
        // her sprint: her back foot to the blade's point
        ["Hornet_sprint_wall_bounce0000"] = (new Vector2(-1.99f, 0.402f), new Vector2(1.151f, -0.541f)),
    };

    /// <summary>
    /// Builds one log line of the hero's parry flags and parry i-frame timer, the timer to two
    /// decimals.
    /// </summary>
    private static string Flags(HeroController hero) => $"parrying {hero.cState.parrying}, parryAttack {hero.cState.parryAttack}, i-frames {hero.parryInvulnTimer:0.00} s";

    /// <summary>
    /// Maps a contact-drawing setting to a tk2d clip and frame. Only ParryClash2, ParryClash3 and
    /// BonkFirst are matched; every other string, Default, None and ParryClash1 included, lands on
    /// Parry Clash frame 0.
    /// </summary>
    private static (string clip, int frame) ContactFrame(string ct)
    {
        switch (ct)
        {
            case CtParryClash2: return ("Parry Clash", 1);
            case CtParryClash3: return ("Parry Clash", 2);
            case CtBonkFirst: return ("Sprint Bonk", 0);
            default: return ("Parry Clash", 0);                   // Parry Clash's first frame
        }
    }

    /// <summary>
    /// Before Bind this reads Bonk, so only a bound Riposte setting makes Overpowers false by mode.
    /// </summary>
    public static string Mode => mode?.Value ?? Bonk;

    public static void Bind(ConfigFile config)
    {
        // Section, key and default Bonk; the AcceptableValueList keeps the value to Stock, Bonk or
        // Riposte.
        mode = config.Bind("3. Boss", "CrossStitchGuard", Bonk,
            new ConfigDescription("Vespa overpowers Hornet's Cross Stitch: Hornet only gets the hit stopped. Any of Vespa's attacks struck in its stance (her blades, her sting, her catches): no damage, no riposte; Vespa carries on with her move. Bonk (the default), a broken guard with Cross Stitch's own i-frames: no Parry Clash, Hornet out of her stance into one contact drawing held by the blade-clash time stop with the needle's ring off a blade (sword_hit_reject) and a small clash spark on her needle where Vespa's blade meets it (Nail Clash Effect S), then her Sprint Bonk (0.2 s, 35 u/s back, x0.9 a step); safe throughout by the game's own parry flags, then Team Cherry's own Parry End (Cross Stitch's 0.35 s) and control back. Stock: a real Cross Stitch without Hornet's attack, straight into her recovery and i-frames: Team Cherry's own Parry Clash with its freeze, then their own Parry Catch skid and Parry End, no cross slash. Riposte: the game's own riposte, as Team Cherry's bosses take it.",
            new AcceptableValueList<string>(Stock, Bonk, Riposte)));
        // Asks for the break clip by name from its shared bundle at bind time, ahead of AtContact
        // looking it up by the same name through Borrow.Get.
        BossKit.World.Borrow.Ask<AudioClip>(BrokenSound, BrokenSoundFile);
    }

    /// <summary>
    /// AtContact splits this on '+', so one value could name several clips; with the single name
    /// here the loop plays one clip at most.
    /// </summary>
    private static string BrokenClips() => BrokenSound;

    // takes Hornet's Silk Specials off the game's own path: Parry Stance to Vespa Overpowered?, which sends Bonk to the contact and
    // Sprint Bonk, and the rest to Parry Clash; after the clash Vespa Clash? skips the riposte of a stance she overpowered (Stock)
    public static void Hook(PlayMakerFSM sp)
    {
        var stance = sp?.Fsm?.GetState("Parry Stance");
        var clash = sp?.Fsm?.GetState("Parry Clash");
        var facing = sp?.Fsm?.GetState("Change Facing?");
        var end = sp?.Fsm?.GetState("Parry End");
        if (stance == null || clash == null || facing == null || end == null) { VespaPlugin.Log.LogWarning("Cross Stitch overpowered: Silk Specials' parry states not found: her stance is left to the game"); return; }
        if (sp.Fsm.GetState(CheckState) == null)
        {
            var hero = sp.GetComponent<HeroController>();
            var check = sp.AddState(CheckState);
            check.AddAction(new BossKit.Core.Do { What = "Cross Stitch: overpowered?", Enter = () =>
            {
                overpowered = Overpowers();
                VespaPlugin.Log.LogInfo($"Cross Stitch struck: {(overpowered ? Mode : "not overpowered")} ({Flags(hero)})");
                if (overpowered && Mode == Bonk) sp.SendEvent(ContactEvent);
            } });
            check.AddTransition("FINISHED", clash.Name);
            check.AddTransition(ContactEvent, ContactState);

            var after = sp.AddState(ClashState);
            after.AddAction(new BossKit.Core.Do { What = "Cross Stitch: skip the riposte?", Enter = () => { if (overpowered) sp.SendEvent(SkipEvent); } });
            after.AddTransition("FINISHED", facing.Name);
            after.AddTransition(SkipEvent, SkipState);
            sp.AddState(SkipState).AddTransition("FINISHED", (sp.Fsm.GetState("Parry Catch") ?? end).Name);

            // the contact drawing, spark and ring, held by the clash's own freeze
            var contact = sp.AddState(ContactState);
            contact.AddAction(new BossKit.Core.Do { What = "Cross Stitch: guard contact", Enter = () =>
            {
                hero.cState.parrying = true;
                Face(hero, Kit);
                var before = Drawing(hero);
                var now = ContactDrawing == CtNone ? before : ShowContact(hero, ContactDrawing);
                if (HoldInPlace) InPlace(hero, before, now, Kit);
                contacted = now != before;
                AtContact(sp, hero, Kit);
                var freeze = clash.Actions.OfType<HutongGames.PlayMaker.Actions.SendMessage>().FirstOrDefault(m => m.functionCall?.FunctionName == "FreezeMoment");
                if (freeze?.functionCall.Parameter is FsmInt type && GameManager.instance != null)
                    GameManager.instance.FreezeMoment((GlobalEnums.FreezeMomentTypes)type.Value, () => sp.SendEvent(ContactEndEvent));
                else sp.SendEvent(ContactEndEvent);
            } });
            contact.AddTransition(ContactEndEvent, BonkState);

            // Sprint Bonk: pushed back from Vespa at BonkSpeed, slowed by BonkDecel a step, for 0.2 s
            var bonk = sp.AddState(BonkState);
            float left = 0f, push = 0f;
            bonk.AddAction(new BossKit.Core.Do { What = "Cross Stitch: guard broken", Enter = () =>
            {
                left = 0.2f;
                var self = Kit != null && Kit.Self != null ? Kit.Self.transform.position.x : hero.transform.position.x - hero.transform.localScale.x;
                push = BonkSpeed * (hero.transform.position.x >= self ? 1f : -1f);
                hero.GetComponent<tk2dSpriteAnimator>()?.Play("Sprint Bonk");
            }, Update = () =>
            {
                var body = hero.GetComponent<Rigidbody2D>();
                if (body != null) body.linearVelocity = new Vector2(push, body.linearVelocity.y);
                push *= BonkDecel;
                left -= Time.deltaTime;
                if (left <= 0f) sp.SendEvent(BonkEvent);
            }, Exit = () =>
            {
                // The push is over: she stops where it left her.
                var body = hero.GetComponent<Rigidbody2D>();
                if (body != null) body.linearVelocity = new Vector2(0f, body.linearVelocity.y);
            } });
            bonk.AddTransition(BonkEvent, end.Name);
        }
        stance.ChangeTransition("PARRIED", CheckState);
        clash.ChangeTransition("FINISHED", ClashState);
        VespaPlugin.Log.LogInfo($"Cross Stitch overpowered: Hornet's Silk Specials hooked ({Mode})");
    }

    // puts Hornet's Silk Specials back on the game's own path: Parry Stance to Parry Clash (its freeze on) to Change Facing?
    public static void Unhook(PlayMakerFSM sp, GameObject body)
    {
        // Proceeds when Kit or its Self is null, and returns when Kit belongs to a live boss body
        // other than the one given.
        if (sp == null || sp.Fsm == null || (Kit != null && Kit.Self != null && Kit.Self != body)) return;     // someone else's stance running: keep hands off
        var stance = sp.Fsm.GetState("Parry Stance");
        var clash = sp.Fsm.GetState("Parry Clash");
        var facing = sp.Fsm.GetState("Change Facing?");
        // All three states must exist; otherwise nothing is rewired, so no partial change is made.
        if (stance == null || clash == null || facing == null) return;
        stance.ChangeTransition("PARRIED", clash.Name);
        clash.ChangeTransition("FINISHED", facing.Name);
        // Finds the first SendMessage in Parry Clash that calls FreezeMoment and turns it back on,
        // so the stock clash freeze plays. If there is no such action, the transitions are still
        // rewired.
        var guard = clash.Actions.FirstOrDefault(a => a is HutongGames.PlayMaker.Actions.SendMessage m && m.functionCall?.FunctionName == "FreezeMoment");
        if (guard != null) guard.Enabled = true;
        VespaPlugin.Log.LogInfo("Cross Stitch overpowered: Hornet's Silk Specials back to the game's own parry seam (her fight is gone)");
    }

    // the stance's HeroBox back to normal
    private static void CleanStance(PlayMakerFSM sp)
    {
        // The HeroBox is read from the stance FSM's own variable. A missing variable, value or
        // component only logs a warning.
        var box = sp.FsmVariables.FindFsmGameObject("HeroBox")?.Value;
        var parry = box != null ? box.GetComponent<HeroBox>() : null;
        if (parry != null) parry.HeroBoxNormal();
        else VespaPlugin.Log.LogWarning("Cross Stitch overpowered: Silk Specials' HeroBox not found: her stance's box left as it is");
    }

    /// <summary>
    /// Turns Hornet toward Vespa by x alone. Equal x faces her left, and no live Kit leaves her
    /// facing as it is.
    /// </summary>
    private static void Face(HeroController hero, Kit k)
    {
        if (k != null && k.Self != null)
        {
            if (k.Self.transform.position.x > hero.transform.position.x) hero.FaceRight();
            else hero.FaceLeft();
        }
    }

    private static string Drawing(HeroController hero)
    {
        // Returns the current tk2d sprite name, or ? when the sprite or its definition is missing;
        // ShowContact and InPlace use these names.
        var sp = hero.GetComponent<tk2dSprite>()?.CurrentSprite;
        return sp?.name ?? "?";
    }

    // the contact: her stance's box reset, the spark laid, and the break's sound unless the spark rings it itself
    private static void AtContact(PlayMakerFSM sp, HeroController hero, Kit k)
    {
        // Order matters: the box is reset and the flash cancelled first, and the spark is spawned
        // before the sounds so its own audio can be checked.
        CleanStance(sp);
        // cancel any flash on her sprite
        hero.GetComponent<SpriteFlash>()?.CancelSingleFlash();
        var w = Spark(sp, hero, k);
        // own is true only when the spark carries an enabled PlayRandomAudioEvent and an
        // AudioSource. Then the loop skips BrokenSound so the whiff is not played twice.
        var own = w != null ? w.GetComponent<PlayRandomAudioEvent>() is { } a && a.enabled && w.GetComponent<AudioSource>() != null : false;
        foreach (var clip in BrokenClips().Split('+'))
        {
            var c = clip.Trim();
            if (own && c == BrokenSound) continue;
            // Looks in the borrowed assets first, then the sound loader; a name found in neither
            // is skipped without a log.
            var ac = BossKit.World.Borrow.Get<AudioClip>(c) ?? BossKit.Core.Sound.Loaded(c);
            if (ac != null) BossKit.Core.Sound.Play(ac, hero.transform.position);
        }
    }

    // shows the chosen contact frame, held; returns the drawing now on screen
    private static string ShowContact(HeroController hero, string ct)
    {
        var (clip, frame) = ContactFrame(ct);
        var anim = hero.GetComponent<tk2dSpriteAnimator>();
        var c = anim != null ? anim.GetClipByName(clip) : null;
        // A missing animator or clip, or a frame past the clip's end, changes nothing and returns
        // the drawing already shown.
        if (anim == null || c == null || c.frames == null || frame >= c.frames.Length) return Drawing(hero);
        // Playing from the chosen frame and stopping at once holds that single frame on screen.
        anim.PlayFromFrame(c, frame);
        anim.Stop();
        return Drawing(hero);
    }

    // moves Hornet so her toes stay where they were across the change of drawing, short of any wall; returns the move
    private static Vector3 InPlace(HeroController hero, string before, string now, Kit k)
    {
        // Reads her toe x in both drawings; if either name is missing, Hornet is not moved.
        if (!Cloaks.TryGetValue(before, out var b) || !Cloaks.TryGetValue(now, out var n)) return Vector3.zero;
        // TransformVector applies her scale, so a flip reverses the sign. Example: from
        // Hornet_parry_grounded_block0000 (0.29) to attack_counter0005 (1.29), b - n is -1.0, so
        // dx is -1.0 at scale x 1 and +1.0 at scale x -1.
        var dx = hero.transform.TransformVector(new Vector3(b - n, 0f, 0f)).x;       // the difference in sprite-local x, in her own turn
        // Shifts under 0.01 units are not made.
        if (Mathf.Abs(dx) < 0.01f) return Vector3.zero;
        var edge = hero.GetComponent<Collider2D>();
        // Half her collider's width keeps her edge, not her centre, short of a wall; without a
        // collider, 0.4 is used.
        var body = edge != null ? edge.bounds.extents.x : 0.4f;
        // The ray covers the move plus that half width, on layer mask 256 only.
        var wall = Physics2D.Raycast(hero.transform.position, new Vector2(Mathf.Sign(dx), 0f), Mathf.Abs(dx) + body, 256);
        // A hit cuts the move to the gap less the half width, never below zero. Example: dx -1.0,
        // body 0.4 and a wall at 0.9 give dx -0.5.
        if (wall.collider != null) dx = Mathf.Sign(dx) * Mathf.Max(0, wall.distance - body);
        var d = new Vector3(dx, 0, 0);
        hero.transform.position += d;
        return d;
    }

    // the spark at the contact: on her needle and laid along it, or the Block Hit effect on her box's struck side
    private static GameObject Spark(PlayMakerFSM sp, HeroController hero, Kit k)
    {
        // None spawns nothing and returns null; NailClashS takes the needle path; any other value,
        // Default included, takes the Block Hit path.
        var style = HitEffect;
        if (style == FxNone) return null;
        var h = hero.transform.position;                                             // Hornet's own position
        // Contact runs for both styles: its point is the Block Hit spot, and also the fallback
        // when her drawing has no known needle.
        var contact = Contact(sp, hero, k, out var spot, out var angle, out var dir, out var height);
        if (style == FxNailClashS)
        {
            var prefab = GlobalSettings.Effects.NailClashParryEffectSmall;          // the game's small nail-clash parry effect
            if (prefab == null) return null;
            var needle = OnNeedle(hero, k, out var on, out var grip, out var eye);
            var spark = needle ?? spot;
            // Laid is used only when a needle is known, the turn is Laid and the needle is longer
            // than 0.1 units (squared length over 0.01). Otherwise the prefab is spawned untouched
            // at the point, at Hornet's z.
            if (needle != null && ClashTurn == TurnLaid && (eye - grip).sqrMagnitude > 0.01f) return Laid(prefab, spark, grip, eye, h, k, on);
            return prefab.Spawn(new Vector3(spark.x, spark.y, h.z));
        }
        // Block Hit is fetched from the borrowed assets; if it is missing, there is no spark and
        // the result is null.
        var block = BossKit.World.Borrow.Get<GameObject>("Block Hit");               // the game's Block Hit effect, turned to the struck side
        if (block == null) return null;
        var go = block.Spawn();
        go.transform.position = spot;
        go.transform.eulerAngles = new Vector3(0, 0, angle);
        return go;
    }

    // the small parry effect laid along her blade, its drawn face toward Vespa (mirrored when she is on the other side); its random turn off
    private static GameObject Laid(GameObject prefab, Vector2 spot, Vector2 point, Vector2 eye, Vector3 h, Kit k, string onNeedle)
    {
        // along runs from grip to point, and cross is that direction turned a quarter to the left.
        // The sign of along's 2D cross product with toward tells which face of the blade Vespa is
        // on.
        var along = (eye - point).normalized;
        var cross = new Vector2(-along.y, along.x);                                   // her blade's own face
        // Without a live Vespa, toward is a horizontal unit vector opposite the sign of the hero's
        // scale x.
        var toward = k != null && k.Self != null ? (Vector2)k.Self.transform.position - spot : new Vector2(-Mathf.Sign(HeroController.instance.transform.localScale.x), 0);
        var reversed = along.x * toward.y - along.y * toward.x < 0;
        // 114.5 is 180 minus SliverAngle, the mirrored counterpart paired with the negative x
        // scale below. Example: along (1, 0) with Vespa straight above gives a cross of 1, so it
        // is not reversed and degrees is -65.5, wrapped to 294.5 below.
        var degrees = Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg - (reversed ? 114.5f : SliverAngle);
        // Example continued: cross is (0, 1), so the spark sits 0.055 above the hit point; when
        // reversed, the shift goes the other way along cross.
        var a = spot + cross * (reversed ? -SliverLeft : SliverLeft);                                 // nudged off the blade's face, the sign picked above
        var go = Object.Instantiate(prefab, new Vector3(a.x, a.y, h.z), Quaternion.identity);
        var spin = go.GetComponent<RandomRotation>();
        // RandomRotation is switched off so it does not replace the chosen turn.
        if (spin != null) spin.enabled = false;
        // The double modulo wraps negative angles into 0 to 360.
        go.transform.localEulerAngles = new Vector3(0, 0, (degrees % 360 + 360) % 360);
        var scale = prefab.transform.localScale;
        go.transform.localScale = new Vector3(reversed ? -Mathf.Abs(scale.x) : Mathf.Abs(scale.x), scale.y, scale.z);
        // This copy is made with Instantiate, not Spawn, and is destroyed after 3 seconds.
        Object.Destroy(go, 3f);
        return go;
    }

    // the strike on Hornet's needle: the middle of where Vespa's boxes cross it, else the point nearest them; null when her drawing has no known needle
    private static Vector2? OnNeedle(HeroController hero, Kit k, out string how, out Vector2 p0, out Vector2 p1)
    {
        // The needle is keyed on the current sprite name. No name or no entry returns null with
        // how explaining why, and p0 and p1 stay zero.
        var name = hero.GetComponent<tk2dSprite>()?.CurrentSprite?.name;
        p0 = p1 = Vector2.zero;
        if (name == null || !Needles.TryGetValue(name, out var needle)) { how = $"on her guard's edge: no needle known for her drawing {name ?? "?"}"; return null; }
        p0 = hero.transform.TransformPoint(needle.point);                           // the needle, at Hornet's own position
        p1 = hero.transform.TransformPoint(needle.eye);
        var length = Vector2.Distance(p0, p1);
        // Enabled colliders on enabled, active DamageHero children are sorted: any child other
        // than Kit.Touch goes into own, and Kit.Touch's go into blade.
        var own = new List<Collider2D>();                                           // her blades (Vespa's DamageHero children other than her ground touch)
        var blade = new List<Collider2D>();
        if (k != null && k.Self != null)
            foreach (var child in k.Self.GetComponentsInChildren<DamageHero>(false))
            {
                if (!child.enabled) continue;
                foreach (var c in child.GetComponents<Collider2D>())
                    if (c.enabled) (child != k.Touch ? own : blade).Add(c);         // her ground touch is none of her blades
            }
        // own is searched when it has any collider, blade only otherwise; with neither, the
        // needle's middle is returned.
        var faces = own.Count > 0 ? own : blade;                                    // her blade colliders if any are live; else her ground touch
        if (faces.Count == 0) { how = $"on her needle's middle ({name}): none of her strikes live"; return Vector2.Lerp(p0, p1, 0.5f); }
        Physics2D.SyncTransforms();                                                 // the overlap tests read this frame's transforms
        var first = -1; var last = -1; var who = "";
        // 48 steps give 49 sample points, both ends included.
        const int Steps = 48;
        // Records the first and last samples that fall inside any collider; the midpoint is taken
        // between those two, whatever lies between them.
        for (var i = 0; i <= Steps; i++)
        {
            var p = Vector2.Lerp(p0, p1, (float)i / Steps);
            foreach (var c in faces)
                if (c.OverlapPoint(p))
                {
                    if (first < 0) { first = i; who = c.name; }
                    last = i;
                    break;
                }
        }
        // Example: first 10 and last 25 give mid 17 by integer division, the point 17/48 of the
        // way from p0, and how reports length * 17/48.
        if (first >= 0)
            // the middle of the crossing along the needle
            { var mid = (first + last) / 2; how = $"on her needle ({name}) where {who} crosses it, {length * mid / Steps:0.00} u from its point"; return Vector2.Lerp(p0, p1, (float)mid / Steps); }
        // no crossing: the point on the needle nearest any of her boxes
        var best = 0; var gap = float.MaxValue; var near = "";
        // With no overlap, each sample is measured to each collider's closest point; the strict
        // less-than keeps the earliest sample on ties.
        for (var i = 0; i <= Steps; i++)
        {
            var p = Vector2.Lerp(p0, p1, (float)i / Steps);
            foreach (var c in faces)
            {
                var d = Vector2.Distance(c.ClosestPoint(p), p);
                if (d < gap) { gap = d; best = i; near = c.name; }
            }
        }
        how = $"on her needle ({name}) nearest {near} ({gap:0.00} u short), {length * best / Steps:0.00} u from its point";
        return Vector2.Lerp(p0, p1, (float)best / Steps);
    }

    // the strike on Hornet's HeroBox: the side Vespa strikes from (cardinal), the point on that side and the effect's angle; false when the stance has no box
    private static bool Contact(PlayMakerFSM sp, HeroController hero, Kit k, out Vector2 at, out float angle, out int dir, out string height)
    {
        // dir starts at -1 and stays so when the stance has no BoxCollider2D; that case returns
        // Hornet's position, angle 0 and false.
        var h = hero.transform.position;
        // her stance's box off the FSM's own variable
        var box = sp.FsmVariables.FindFsmGameObject("HeroBox")?.Value;
        var parry = box != null ? box.GetComponent<BoxCollider2D>() : null;
        dir = -1;
        if (parry == null) { at = h; angle = 0; height = "none"; return false; }
        // The rect is the box's world position plus the collider offset, with the collider size
        // taken as given.
        var cx = box.transform.position.x + parry.offset.x;
        var cy = box.transform.position.y + parry.offset.y;
        var left = cx - parry.size.x * 0.5f; var right = cx + parry.size.x * 0.5f;
        var bottom = cy - parry.size.y * 0.5f; var top = cy + parry.size.y * 0.5f;
        // the point aimed at: where Vespa's boxes overlap Hornet's, else her box's middle
        var p = StrikePoint(k, new Rect(left, bottom, right - left, top - bottom), out height);
        // Without a live Vespa, the strike point itself stands in for her position in the
        // direction.
        var self = k != null && k.Self != null ? k.Self.transform.position : (Vector3)p;
        // The cardinal direction comes from the angle of the line from Vespa to Hornet.
        dir = DirectionUtils.GetCardinalDirection(Mathf.Atan2(h.y - self.y, h.x - self.x) * Mathf.Rad2Deg);
        // 0 sets the point on the left edge at the strike's height, angle 0. 2 sets it on the
        // right edge, angle 180. 1 sets it at the strike's x and no lower than the bottom, angle
        // 90. Any other value sets it on the top with x clamped into the rect, angle 270.
        switch (dir)
        {
            case 0: at = new Vector2(left, p.y); angle = 0; break;
            case 2: at = new Vector2(right, p.y); angle = 180; break;
            case 1: at = new Vector2(p.x, Mathf.Max(p.y, bottom)); angle = 90; break;
            default: at = new Vector2(Mathf.Clamp(p.x, left, right), Mathf.Min(p.y, top)); angle = 270; break;
        }
        return true;
    }


    // the point aimed at: the middle of the overlap of Hornet's box with one of Vespa's live DamageHero boxes, her blades preferred over her ground touch; else Hornet's box's middle
    private static Vector2 StrikePoint(Kit k, Rect hb, out string how)
    {
        // Starts at the rect's centre, which is returned unchanged when there is no live Vespa or
        // nothing overlaps.
        var mid = hb.center;
        how = "Hornet's box middle";
        if (k == null || k.Self == null) return mid;
        var own = false; var any = false;
        foreach (var child in k.Self.GetComponentsInChildren<DamageHero>(false))
        {
            if (!child.enabled) continue;
            var blade = child != k.Touch;
            // own marks that a point was taken, and any that it came from a blade. After a blade
            // hit every later child is skipped; after a ground-touch hit only later blades are
            // still tried.
            if (own && (any || !blade)) continue;                                   // once found: only a blade may still replace a ground touch
            foreach (var c in child.GetComponents<Collider2D>())
            {
                if (!c.enabled) continue;
                var r = c.bounds;
                // Bounds that miss the rect are skipped before any polygon work.
                if (r.max.x < hb.xMin || r.min.x > hb.xMax || r.max.y < hb.yMin || r.min.y > hb.yMax) continue;
                if (c is PolygonCollider2D poly)
                {
                    // A polygon whose clipped area is zero lets the child's next collider be
                    // tried.
                    if (!PolygonInBox(poly, hb, out var inBox)) continue;          // no overlap area: next shape
                    mid = inBox;
                    how = $"{c.name}'s shape";
                }
                else
                {
                    // Other shapes use the middle of the intersection of their bounds with the
                    // rect. Example: rect x 0 to 1 and bounds x 0.6 to 2 give x 0.8.
                    mid = new Vector2((Mathf.Max(r.min.x, hb.xMin) + Mathf.Min(r.max.x, hb.xMax)) * 0.5f, (Mathf.Max(r.min.y, hb.yMin) + Mathf.Min(r.max.y, hb.yMax)) * 0.5f);
                    how = $"{c.name}'s bounds";
                }
                own = true; any = blade;
                // One point per child: the first collider that qualifies ends that child's search.
                break;
            }
        }
        return mid;
    }

    // the overlap of a polygon with a rect, its centroid by shoelace after clipping each path by the rect's edges (Sutherland-Hodgman); false when the overlap has no area
    private static bool PolygonInBox(PolygonCollider2D poly, Rect r, out Vector2 mid)
    {
        double twice = 0, cx = 0, cy = 0;                                         // twice the signed area, and the area times 3 * the centroid (shoelace)
        // Every path adds into the same sums, so the centroid covers the clipped area of all paths
        // together.
        for (var i = 0; i < poly.pathCount; i++)
        {
            var raw = poly.GetPath(i);
            var pts = new List<Vector2>(raw.Length);
            foreach (var pt in raw) pts.Add(poly.transform.TransformPoint(pt + poly.offset));  // into world space
            // Four passes clip the path against the rect's left, right, bottom and top edges in
            // turn; a path wholly outside ends empty and adds nothing.
            pts = Clip(pts, v => v.x >= r.xMin, (a, b) => Cross(a, b, r.xMin, true));
            pts = Clip(pts, v => v.x <= r.xMax, (a, b) => Cross(a, b, r.xMax, true));
            pts = Clip(pts, v => v.y >= r.yMin, (a, b) => Cross(a, b, r.yMin, false));
            pts = Clip(pts, v => v.y <= r.yMax, (a, b) => Cross(a, b, r.yMax, false));
            for (var k = 0; k < pts.Count; k++)
            {
                var a = pts[k]; var b = pts[(k + 1) % pts.Count];
                var c = (double)a.x * b.y - (double)b.x * a.y;
                twice += c; cx += (a.x + b.x) * c; cy += (a.y + b.y) * c;
            }
        }
        // Example: the unit square (0,0) (1,0) (1,1) (0,1) gives twice 2 and both centroid sums 3,
        // so the centroid is 3 / 6 = (0.5, 0.5). A near-zero area returns the rect's centre and
        // false.
        if (Math.Abs(twice) < 1e-6) { mid = r.center; return false; }
        mid = new Vector2((float)(cx / (3 * twice)), (float)(cy / (3 * twice)));
        return true;
    }

    /// <summary>
    /// One Sutherland-Hodgman pass over a closed path, with the last point wrapping to the first.
    /// </summary>
    private static List<Vector2> Clip(List<Vector2> pts, Func<Vector2, bool> inside, Func<Vector2, Vector2, Vector2> cross)
    {
        var o = new List<Vector2>(pts.Count + 4);
        for (var i = 0; i < pts.Count; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % pts.Count];
            var ain = inside(a);
            var bin = inside(b);
            if (ain) o.Add(a);
            // An inside vertex is kept, and an edge that crosses the boundary adds its crossing
            // point, so the output stays in order and closed; an empty input gives an empty
            // output.
            if (ain != bin) o.Add(cross(a, b));
        }
        return o;
    }

    /// <summary>
    /// Finds where segment a to b meets the line x = at (vertical) or y = at. Clip calls it only
    /// when the ends lie on opposite sides, so their coordinates differ and the divisor is not
    /// zero.
    /// </summary>
    private static Vector2 Cross(Vector2 a, Vector2 b, float at, bool vertical)
    {
        var t = vertical ? (at - a.x) / (b.x - a.x) : (at - a.y) / (b.y - a.y);
        return Vector2.Lerp(a, b, t);
    }

    // Vespa overpowers the stance unless the mode is Riposte or she is gone or dead
    private static bool Overpowers()
    {
        var k = Kit;
        // Stock and Bonk both overpower. Riposte, a missing or inactive Vespa, or hp of zero or
        // less return false.
        return Mode != Riposte && k != null && k.Self != null && k.Self.activeInHierarchy && k.Health.hp > 0;
    }
}
