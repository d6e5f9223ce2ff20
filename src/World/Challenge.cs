/*
 * Stages and runs the challenge that opens the boss fight in one room. Stage bumps the visit
 * counter, starts a watch that keeps the boss hidden and invincible while the room waits, and lays
 * a trigger strip with a prompt, a taunt-event listener and a watch that sets the hero FSM's
 * region bool from her x. The prompt, the taunt event or the Ready timer all call Go, which acts
 * once per staging and starts Sequence. Sequence plays the hero's taunt, then either lets the
 * battle start at once or plays a frame-by-frame teleport arrival and flourish, calls Started and
 * hands control back. Ready, the two watches, Sequence and the title coroutine capture the visit
 * number when they start and stop once a newer staging changes it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BossKit.Core;
using BossKit.Fight;
using BossKit.World;
using HutongGames.PlayMaker;
using Vespa.Boss;
using Vespa.Boss.Moves;
using UnityEngine;

namespace Vespa.World;

// Presents the boss's room.
//
// The player challenges at the strip's prompt, or by taunting inside the room's taunt region.
// For testing, ChallengeAfter makes the challenge start by itself after that many seconds.
//
// The challenge: Hornet's taunt voice (the Beast crest's when it is equipped, the plain one
// otherwise), her taunt animation with the crest's slash effect at its event, and a cloak
// sound at the end. Then the boss either comes in with her first move, or teleports onto her
// place and plays her flourish before the battle starts. The player's controls come back once
// the battle has started.

internal static class Challenge
{
    // The strip (room coordinates) the player stands on to challenge.
    private const float StripX = 866f;
    /// <summary>
    /// With StripHalf 2.5 the trigger is 5 units wide, so it spans x 863.5 to 868.5, as the log in
    /// Lay reports.
    /// </summary>
    private const float StripHalf = 2.5f;
    /// <summary>
    /// The collider is offset up by half this height, so its bottom edge sits on the strip's y and
    /// it reaches 3 units above it.
    /// </summary>
    private const float StripUp = 3f;
    // The prompt's anchor, this far above the strip.
    private const float PromptAbove = 3.4f;
    // The detector's layer.
    private const int DetectorLayer = 13;

    // Her teleport arrival clip and the splice built from its frames.
    private const string HopClip = "lltp-h1-up";
    /// <summary>
    /// Clip name that Clips.Splice registers on her sprite in Arrive and that k.Hold later looks up
    /// by frame index.
    /// </summary>
    private const string Splice = "Vespa Arrival Frames";

    /// <summary>
    /// Both names go through Table; the Beast table is tried only when that crest is equipped, and
    /// the fallback is used when it is missing too.
    /// </summary>
    private const string BeastVoice = "hornet_taunt_beast";
    private const string VoiceFallback = "Taunt Hornet Voice";

    /// <summary>
    /// Must run before Ready reads the entry, since after is null until then.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        // The default of -1 turns the self-challenge off; Ready treats any negative value that
        // way.
        after = config.Bind("9. Development", "ChallengeAfter", -1f, "");
    }

    private static ConfigEntry<float> after;

    /// <summary>
    /// Shared state for the current staging: arena and strip come from the latest Stage, going
    /// blocks a second Go, and waiting stays true until the boss starts to appear, which ends both
    /// watches.
    /// </summary>
    private static Arena arena;
    private static GameObject strip;
    private static bool going, waiting;
    private static int visit;

    public static bool Presented => Entry.Hers && !Settings.AlwaysHere.Value;

    // Set at the room's staging: her watch holding her hidden, and the prompt.
    public static void Stage(Arena a)
    {
        arena = a;
        going = false;
        waiting = true;
        // Incremented before the watch starts, so coroutines from an earlier staging see a
        // different number and stop.
        ++visit;
        Runner.Run(KeepHidden(a, visit));
        // Lay reads visit after the increment, so the region watch shares this staging's number.
        Lay(a);
    }

    // The ChallengeAfter self challenge: with a negative value the prompt waits for the player.
    public static IEnumerator Ready(Arena a)
    {
        // Captured so that a restaging during the wait cancels it; with ChallengeAfter 5 and a new
        // Stage at 3 s, v no longer matches and Go is skipped.
        int v = visit;
        VespaPlugin.Log.LogInfo(after.Value >= 0
            ? $"challenge: Hornet challenges by herself in {after.Value:0.0} s (ChallengeAfter)"
            : "challenge: the room is empty; waiting for Hornet's challenge");
        // Negative means the player must challenge; zero still passes through a zero-length wait
        // before Go.
        if (after.Value < 0) yield break;
        yield return new WaitForSeconds(after.Value);
        if (v == visit && a != null) Go("the test's challenge (ChallengeAfter)");
    }

    // Waits up to 20 s for her body, then keeps her hidden and invincible until the challenge.
    private static IEnumerator KeepHidden(Arena a, int v)
    {
        // Real time, so the 20 s deadline is not stretched or shortened by the game's time scale.
        float until = Time.realtimeSinceStartup + 20;
        Kit k = null;
        while (v == visit && Time.realtimeSinceStartup < until && (k = Her(a)) == null) yield return null;
        // k stays null both when the 20 s run out and when a newer staging ends the loop; both
        // cases log this warning.
        if (k == null) { VespaPlugin.Log.LogWarning("challenge: her body never came; she stands as staged"); yield break; }
        // The first hide is the expected one and is logged as info; any later re-hide means her
        // renderer was enabled again and is logged as a warning.
        bool told = false;
        while (v == visit && waiting && a != null && k.Self != null)
        {
            var mr = k.Self.GetComponent<MeshRenderer>();
            if (mr != null && mr.enabled)
            {
                if (told) VespaPlugin.Log.LogWarning("challenge: something showed her before her teleport; hidden again");
                told = true;
                k.Hide();
                k.Health.IsInvincible = true;
                VespaPlugin.Log.LogInfo($"challenge: she waits unseen on her place, x {k.Self.transform.position.x:0.0}");
            }
            yield return null;
        }
    }

    // Her body, but only while it still belongs to this room's children.
    private static Kit Her(Arena a)
    {
        var k = Kit.Current;
        // Rejects a body left over from another room or not parented under this arena, so stale
        // bodies are never hidden or moved.
        if (k == null || k.Self == null || a == null || !k.Self.transform.IsChildOf(a.transform)) return null;
        return k;
    }

    // The prompt on the strip, the taunt event's listener, and the taunt region's watch.
    private const string SpecialChallenge = "SPECIAL CHALLENGE";
    private static void Lay(Arena a)
    {
        // The detector is moved into the arena's scene so it is unloaded along with that scene.
        var go = new GameObject("Vespa Challenge") { layer = DetectorLayer };
        UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(go, a.gameObject.scene);
        // The collider's offset puts its bottom edge on this y.
        go.transform.position = new Vector3(StripX, 711f, 0f);
        var coll = go.AddComponent<BoxCollider2D>();
        coll.isTrigger = true;
        coll.size = new Vector2(StripHalf * 2, StripUp);
        coll.offset = new Vector2(0f, StripUp / 2);
        var marker = new GameObject("Prompt Marker");
        marker.transform.SetParent(go.transform, false);
        marker.transform.localPosition = new Vector3(0f, PromptAbove, 0f);
        // The prompt's Interact calls Go, which is why the strip can start the challenge.
        var p = go.AddComponent<Prompt>();
        p.InteractLabel = InteractableBase.PromptLabels.Challenge;
        p.PromptMarker = marker.transform;
        strip = go;
        VespaPlugin.Log.LogInfo(
            $"challenge: the prompt laid, x {StripX - StripHalf:0.0} to {StripX + StripHalf:0.0}");
        // Go ignores repeats, so a taunt after the prompt has been used does nothing.
        EventRegister.GetRegisterGuaranteed(go, SpecialChallenge).ReceivedEvent += () => Go("Hornet's taunt");
        Runner.Run(TauntRegion(a, visit));
    }

    // The hero's Silk Specials FSM lets her taunt challenge while one bool, In Challenge Region,
    // is set; it is driven here from her position.
    private const string InRegion = "In Challenge Region";
    /// <summary>
    /// Runs each frame while the room waits: finds the bool once, then mirrors whether the hero's x
    /// lies in the region.
    /// </summary>
    private static IEnumerator TauntRegion(Arena a, int v)
    {
        FsmBool inRegion = null;
        bool was = false;
        while (v == visit && waiting && !going && a != null)
        {
            var hero = HeroController.instance;
            // The FSM is looked up once; without the bool the watch ends and only the prompt or
            // timer can start the challenge.
            if (inRegion == null && hero != null)
            {
                var fsm = PlayMakerFSM.FindFsmOnGameObject(hero.gameObject, "Silk Specials");
                inRegion = fsm != null ? fsm.FsmVariables.FindFsmBool(InRegion) : null;
                if (inRegion == null) { VespaPlugin.Log.LogWarning("challenge: no In Challenge Region in Hornet's Silk Specials; her taunt can't challenge"); yield break; }
            }
            if (hero != null && inRegion != null)
            {
                float x = hero.transform.position.x;
                // Open interval, so x 860 is inside while a hero standing exactly on either bound
                // is not.
                bool now = x > 849.45f && x < 879.95f; // the taunt region's span
                // Logs only on entering or leaving, not every frame.
                if (now != was) VespaPlugin.Log.LogInfo($"challenge: Hornet {(now ? "in" : "out of")} her room's taunt region at x {x:0.0}");
                was = now;
                inRegion.Value = now;
            }
            yield return null;
        }
        // The loop also ends when Go sets going, and the bool is cleared then so it isn't left set
        // after the watch stops.
        if (inRegion != null) inRegion.Value = false;
    }

    // Called by the prompt, the taunt or the timer; one challenge per fight.
    public static void Go(string why)
    {
        // arena is null before any Stage, so an early call is dropped.
        if (going || arena == null) return;
        going = true;
        // Deactivates the prompt and its trigger so the challenge prompt can't be offered again
        // during the sequence.
        if (strip != null)
        {
            var p = strip.GetComponent<Prompt>();
            if (p != null) p.Deactivate(false);
            var c = strip.GetComponent<Collider2D>();
            if (c != null) c.enabled = false;
        }
        VespaPlugin.Log.LogInfo($"challenge: taken ({why})");
        Runner.Run(Sequence(arena, visit));
    }

    // The whole challenge: the hero's taunt first, then either the battle with her first move
    // bringing her in, or her teleport arrival and flourish; the player's controls come back
    // once the battle has started.
    private static IEnumerator Sequence(Arena a, int v)
    {
        var hero = HeroController.instance;
        var k = Her(a);
        // Without both hero and boss the battle starts with no taunt; control was not taken, so
        // none needs returning.
        if (hero == null || k == null)
        {
            VespaPlugin.Log.LogWarning("challenge: no Hornet or no Vespa; the battle starts plain");
            Started(a);
            yield break;
        }

        // Control is taken here and given back only at the end, after the battle starts or 10 s
        // pass.
        hero.RelinquishControl();
        hero.StopAnimationControl();
        // Face her place.
        if (a.PlaceX < hero.transform.position.x) hero.FaceLeft();
        else hero.FaceRight();

        // Her voice: the Beast crest's when it is equipped, the plain taunt otherwise.
        var warrior = GlobalSettings.Gameplay.WarriorCrest;
        // Because of ??, a missing Beast table falls back to the plain voice even when the crest
        // is equipped.
        var quip = (warrior != null && warrior.IsEquipped ? Table(BeastVoice) : null)
                   ?? Table(VoiceFallback);
        if (quip != null)
            Sound.Play(quip.SelectClip(true), hero.transform.position, quip.SelectPitch(), quip.SelectVolume());
        else VespaPlugin.Log.LogWarning("challenge: no taunt voice in memory");
        // A second sound is played on top of the table's clip.
        Sound.Play(Sound.Loaded("hornet_taunt"), hero.transform.position, 1f, 1f);

        // The taunt animation: the Beast crest's clip, or her own, whose event frame sets when
        // the crest's slash effect shows.
        var crest = warrior != null ? warrior.HeroConfig : null;
        var anim = hero.GetComponent<tk2dSpriteAnimator>();
        // The crest's clip is preferred; the hero animator's own Taunt clip is used only when the
        // crest has none.
        var taunt = crest != null ? crest.GetAnimationClip("Taunt") : null;
        string tauntWhere = "the Beast crest's";
        if (taunt == null && anim != null)
        {
            taunt = anim.GetClipByName("Taunt");
            tauntWhere = "her plain (no Beast crest clip found)";
        }
        // Defaults used when there is no clip or its fps is zero.
        float toEvent = 0.33f, length = 0.96f;
        if (anim != null && taunt != null)
        {
            anim.Play(taunt);
            // FindIndex gives -1 when no frame has an event, and toEvent then keeps its default.
            int shown = System.Array.FindIndex(taunt.frames, f => f.triggerEvent); // the event's frame, if any
            if (taunt.fps > 0)
            {
                // For example 24 frames at 25 fps give 0.96 s, and an event on frame 8 gives 0.32
                // s.
                length = taunt.frames.Length / taunt.fps;
                if (shown >= 0) toEvent = shown / taunt.fps;
            }
        }
        else VespaPlugin.Log.LogWarning("challenge: Hornet has no Taunt clip");
        VespaPlugin.Log.LogInfo($"challenge: Hornet's taunt ({(quip != null ? quip.name : "no voice")}; {tauntWhere} Taunt, {length:0.00} s, its event {toEvent:0.00} s in)");

        // Her title opens a beat before the taunt ends.
        if (!Settings.NoTitleCard.Value && Boss.BrainList.OpensFromGone) Runner.Run(TitleBefore(v, toEvent + Mathf.Max(0.6f, length - toEvent)));

        // The sword sound and crest slash are timed to the event frame.
        yield return new WaitForSeconds(toEvent);
        Sound.Play(Sound.Loaded("sword_5"), hero.transform.position, 1f, 1f);
        var slash = CrestSlash(hero);
        // Waits the rest of the clip but at least 0.6 s: length 0.96 with event at 0.32 waits
        // 0.64, while an event at 0.8 still waits 0.6. TitleBefore gets the same total.
        yield return new WaitForSeconds(Mathf.Max(0.6f, length - toEvent));
        if (slash != null) UnityEngine.Object.Destroy(slash);

        // The cloak sound at the end of the taunt.
        var cloak = Table("small_movement_cloak");
        if (cloak != null && HeroController.instance is { } heroAtCloak)
            Sound.Play(cloak.SelectClip(true), heroAtCloak.transform.position, cloak.SelectPitch(), cloak.SelectVolume());

        // The taunt's clip plays out (for at most a second more), then to idle.
        if (anim != null && taunt != null)
        {
            // Lets the clip finish, capped at one more second in case it loops or is replaced.
            float tauntCap = Time.time + 1f;
            while (v == visit && anim != null && anim.CurrentClip == taunt && anim.Playing && Time.time < tauntCap)
                yield return null;
        }
        // The instance is fetched again because it may have changed across the waits.
        if (HeroController.instance is { } heroToIdle)
        {
            heroToIdle.StartAnimationControlToIdle();
            VespaPlugin.Log.LogInfo("challenge: Hornet's taunt done: to idle");
        }
        if (v != visit || a == null) yield break;

        // Either her first move brings her in, or she teleports onto her place and flourishes.
        if (Boss.BrainList.OpenFromGone(k))
        {
            // When OpenFromGone(k) returns true the battle starts at once and no teleport or
            // flourish is played here.
            VespaPlugin.Log.LogInfo("challenge: complete; the battle starts, her first move brings her in");
            // Clearing waiting ends the hidden watch, so it won't hide her again once she appears.
            waiting = false;
            Started(a);
        }
        else
        {
            VespaPlugin.Log.LogInfo("challenge: complete; her teleport in");
            // Cleared before Arrive, which shows her; otherwise the watch would hide her frame by
            // frame.
            waiting = false;
            yield return Arrive(k, a);
            if (v != visit || a == null) yield break;
            yield return Flourish(k);
            if (v != visit || a == null) yield break;

            Started(a);
        }

        // Control comes back once the arena reports started, after at most 10 s of real time, or
        // when a newer staging ends the wait.
        float until = Time.realtimeSinceStartup + 10f;
        while (v == visit && a != null && !a.Started && Time.realtimeSinceStartup < until) yield return null;

        if (HeroController.instance is { } heroInControl)
        {
            heroInControl.StartAnimationControl();
            heroInControl.RegainControl();
            VespaPlugin.Log.LogInfo("challenge: Hornet's control back");
        }
    }

    // The title card shows this long before the battle's start.
    private const float TitleLead = 0.54f;
    /// <summary>
    /// The visit whose title card was shown.
    /// </summary>
    private static int titleVisit;

    /// <summary>
    /// True only for the staging in which TitleBefore actually showed the card.
    /// </summary>
    public static bool TitleShown => Presented && titleVisit == visit;

    private static IEnumerator TitleBefore(int v, float toStart)
    {
        // toStart is the taunt's full time, so 0.96 s waits 0.42 s; anything under 0.54 s shows
        // the card at once.
        float wait = toStart - TitleLead;
        if (wait > 0) yield return new WaitForSeconds(wait);
        if (v != visit) yield break;
        titleVisit = v;
        VespaPlugin.Log.LogInfo($"challenge: her title card, {TitleLead:0.00} s before the battle's start");
        Title.ShowBig("Vespa");
    }

    // The moment the battle starts.
    private static void Started(Arena a)
    {
        // Also set here so the plain-start path ends the watches.
        waiting = false;
        Room.ChallengeDone(a, "the challenge");
    }

    // Her crest's taunt slash: cloned, parented to the hero, its damage disabled, and shown.
    // Returns it; null when the crest has none.
    private static GameObject CrestSlash(HeroController hero)
    {
        var config = hero.CurrentConfigGroup;
        string crestName = config?.Config != null ? config.Config.name : "none";
        var slash = config?.TauntSlash;
        if (slash == null) { VespaPlugin.Log.LogInfo($"challenge: her crest ({crestName}) has no taunt slash"); return null; }
        // Cloned under the hero while keeping the source's world position and rotation; its local
        // scale is copied from the source.
        var fx = UnityEngine.Object.Instantiate(slash, slash.transform.position, slash.transform.rotation, hero.transform);
        fx.transform.localScale = slash.transform.localScale;
        fx.name = "Vespa Challenge Taunt Slash";
        // The true argument includes inactive children, so no part of the effect can damage
        // enemies.
        foreach (var hit in fx.GetComponentsInChildren<DamageEnemies>(true)) hit.enabled = false;
        fx.SetActive(true); // after the edits
        VespaPlugin.Log.LogInfo($"challenge: her crest's ({crestName}) taunt slash ({slash.name}) on");
        return fx;
    }

    // A loaded RandomAudioClipTable by its asset name, or null.
    private static RandomAudioClipTable Table(string name)
        => Resources.FindObjectsOfTypeAll<RandomAudioClipTable>().FirstOrDefault(t => t != null && t.name == name);

    // Her closing flourish: she faces the hero and the clip plays through at its own rate.
    private static IEnumerator Flourish(Kit k)
    {
        var clip = k.Anim != null ? k.Anim.GetClipByName("Flourish") : null;
        // A zero fps would make the length division meaningless, so such a clip is treated as
        // missing.
        if (clip == null || clip.fps <= 0)
        {
            VespaPlugin.Log.LogWarning("challenge: she has no Flourish clip");
            yield break;
        }
        float length = clip.frames.Length / clip.fps;
        k.FaceHero(true);
        k.Play(nameof(Flourish));
        VespaPlugin.Log.LogInfo($"challenge: her flourish ({clip.frames.Length} frames at {clip.fps:0} a second, {length:0.00} s, {clip.wrapMode})");
        yield return new WaitForSeconds(length);
    }

    // Her teleport arrival: the clip's frames from the teleport's start to its end, played at
    // 60 fps and placed relative to her place, then she stands on her place facing the hero.
    private sealed class ArriveFrame
    {
        /// <summary>
        /// The loaded clip, the world x of her place, the mirroring sign, the clip's final boss row
        /// and the world y she stands at.
        /// </summary>
        public AttackClip c;
        public float mark;
        public float sIn;
        public AttackClip.Row rl;   // her stand in the clip's own space
        public float standY;
        public string Drawing(int f) => c.Boss[f].Drawing;
        /// <summary>
        /// Offsets from the final row are mirrored by sIn in x only, so the final frame lands
        /// exactly on (mark, standY); a row 3 units right of it with sIn -1 lands at mark - 3.
        /// </summary>
        public Vector2 Pos(int f) => new(
            mark + sIn * (c.Boss[f].X - rl.X),
            standY + (c.Boss[f].Y - rl.Y));
        /// <summary>
        /// A frame counts as landed within 0.5 above her standing height.
        /// </summary>
        public bool Landed(Vector2 q) => q.y <= standY + 0.5f;
    }

    private static IEnumerator Arrive(Kit k, Arena a)
    {
        var d = new ArriveFrame { c = AttackClip.Load("tp." + HopClip, _ => { }), standY = k.Floor + 2f + 0.02f, mark = a.PlaceX };
        var move = k.Self.transform;
        // The scale's magnitude is kept so the per-frame scales and the final reset keep her size.
        float baseMag = Mathf.Abs(move.localScale.x);
        // Without at least two frames she simply appears on her place, visible and hittable,
        // facing the hero.
        if (d.c == null || d.c.Frames < 2)
        {
            VespaPlugin.Log.LogWarning($"challenge: her hop's clip {HopClip} isn't built in; she appears on her place");
            k.Show();
            k.Health.IsInvincible = false;
            k.PlaceOnFloor(d.mark);
            k.FaceHero(true);
            yield break;
        }
        var (tele, final) = Tele.MoveSpan(d.c);
        int gap = Tele.GapEnd(d.c, tele, final);
        int start = gap >= 0 ? gap + 1 : tele; // tele_in first
        d.rl = d.c.Boss[final];
        // Which side of Hornet the boss ends on in the clip; 1 when the clip has no Hornet row for
        // that frame or the sides coincide.
        float dir = d.c.Hornet.Length > final ? Mathf.Sign(d.rl.X - d.c.Hornet[final].X) : 1f;
        if (dir == 0) dir = 1f;
        float tgt = Mathf.Sign(d.mark - k.HeroPos.x);
        if (tgt == 0) tgt = 1f;
        // A clip ending right of Hornet (dir 1) with the place left of the hero (tgt -1) gives sIn
        // -1, mirroring every offset, rotation and facing.
        d.sIn = tgt * dir;
        // Non-null drawings in order of first use; a drawing's index here is its frame index in
        // the splice that Hold uses.
        string[] drawings = Enumerable.Range(start, final - start + 1).Select(d.Drawing).Where(dr => dr != null).Distinct().ToArray();
        // The splice is built to be held on chosen frames rather than played.
        Clips.Splice(k.Self, Splice, 60f, false, new[] { new Clips.Segment { Drawings = drawings, Fps = 60f } });
        // Frames showing these drawings make her passable and invincible.
        var white = new HashSet<string> { "tele_in0000", "tele_in0001",
                                          "tele_in0002", "sting_shot0010" };
        tk2dSprite sprite = k.Self.GetComponent<tk2dSprite>();
        float hold = 0f;
        for (int f = start; f <= final; f++)
        {
            var row = d.c.Boss[f];
            Vector2 at = d.Pos(f);
            // A blank frame hides her and keeps her invincible, while still updating her position
            // and sounds below.
            if (row.Drawing == null) // a blank frame: empty a beat
            {
                k.Hide();
                k.Health.IsInvincible = true;
            }
            else
            {
                bool gone = white.Contains(row.Drawing);
                k.Show();
                k.Pass(gone);
                k.Health.IsInvincible = gone;
                if (k.Body != null)
                {
                    // Zero gravity and velocity so physics doesn't move her between the positions
                    // set each frame.
                    k.Body.gravityScale = 0f;
                    k.Body.linearVelocity = Vector2.zero;
                }
                int si = System.Array.IndexOf(drawings, row.Drawing);
                if (si >= 0) k.Hold(Splice, si);
                move.rotation = Quaternion.Euler(0f, 0f, d.sIn * row.Rot);
                move.localScale = new Vector3(d.sIn * row.Face * row.Sx * baseMag, row.Sy * baseMag, 1f);
                if (sprite != null) sprite.color = Color.white;
                // Dust only on the first landed frame, when the previous one was blank or still in
                // the air.
                if (d.Landed(at) && f > start && !(d.c.Boss[f - 1].Drawing != null && d.Landed(d.Pos(f - 1))))
                    k.Dust(0f, false); // the landing dust
            }
            move.position = new Vector3(at.x, at.y, move.position.z);
            // The body is moved too so the rigidbody agrees with the transform.
            if (k.Body != null) k.Body.position = at;
            // Sound cues fire on the clip frame index they name.
            foreach (var cue in d.c.Sounds) if (cue.At == f) k.Sfx(cue.Name, cue.Rate, cue.Vol);
            // Each clip frame owes 1/60 s, repaid by real frame times; at 30 fps one yield pays
            // about two clip frames, so the arrival keeps its length.
            hold -= 1f / 60f;
            while (hold < 0f)
            {
                yield return null;
                hold += Time.deltaTime;
            }
        }
        // Rotation and scale are reset, keeping only her facing sign.
        move.rotation = Quaternion.identity;
        move.localScale = new Vector3(Mathf.Sign(move.localScale.x) * baseMag, baseMag, 1f);
        k.Show();
        k.Pass(false);
        k.Health.IsInvincible = false;
        // The final pose is placed exactly on her place at standing height, whatever the clip's
        // last offset.
        move.position = new Vector3(d.mark, d.standY, move.position.z);
        if (k.Body != null)
        {
            k.Body.position = move.position;
            k.Body.linearVelocity = Vector2.zero;
        }
        k.FaceHero(true);
        Voice.Say(k, "teleport.arrive", null, false);
    }

    private sealed class Prompt : InteractableBase
    {
        public override void Interact() => Challenge.Go("Hornet's challenge");
    }
}
