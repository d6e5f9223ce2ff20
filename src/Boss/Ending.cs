/*
 * Plays the boss ending in one of two ways, each as a coroutine started on BossKit.World.Runner.
 * Play and PlayStock return at once while the shared running flag is set. Sequence, started by
 * Play, is scripted: a sorted list of timed beats fires sounds, wipes and dialogue off an
 * elapsed-seconds clock, and Tick also poses Vespa and a Hornet puppet from the Fling table and
 * flashes the White ramp. Stock, started by PlayStock, instead runs the room's own
 * PlayableDirector after SampleStock logs how its objects change. Both hold and hide the hero and
 * HUD, then restore them, switch tools back and call Room.Won.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMProOld;
using UnityEngine;
using UnityEngine.Playables;

namespace Vespa.Boss;

internal static class Ending
{
    /// <summary>
    /// The three &lt;page&gt; marks split these words into pages; EndTalk.OnNewLineStarted counts
    /// the non-player lines it is given against its four-entry Lines array to voice them.
    /// </summary>
    public const string Words = "...Good... Good...<page>...My needle sharpens yours no longer...<page>...Those who fear your nature,\nand those seeking to claim it...<page>...Let them come...\nYour sting is swift and sudden, Hornet...";

    /// <summary>
    /// Seconds cut from the start of the memory's clashes. Room.Clashes is given this value, and
    /// Clash shifts the grunt times by the same amount so they stay in step.
    /// </summary>
    private const float ClashSkip = 0.133f;
    /// <summary>
    /// Timeline seconds at which Sequence's elapsed clock starts. At subtracts it and Tick adds it
    /// back, so timeline 6.133 is elapsed 1.867.
    /// </summary>
    private const float Lead = 4.266f;
    /// <summary>
    /// Vespa's standing y in the later rows of the Fling table. Tick subtracts it so only the
    /// table's rise above standing is added to her own floor height.
    /// </summary>
    private const float MemoryVespaStandY = 712.97f;
    /// <summary>
    /// Equals Fling's final Hornet x, and HornetY equals the settled Hornet y in Fling.
    /// </summary>
    private const float HornetHeldX = 869.53f;
    private const float HornetY = 712.56f;
    /// <summary>
    /// Where the hidden hero is parked, at HeroStandY, while the puppet stands in.
    /// </summary>
    private const float MiddleX = 864.68f;
    private const float HeroStandY = 712.36f;
    private const string LandClip = "Ending Land";
    private const string HoldClip = "Ending Hold";

    /// <summary>
    /// Set at the start of Stock and Sequence and cleared at their ends; while it is set, Play and
    /// PlayStock do nothing.
    /// </summary>
    private static bool running;

    /// <summary>
    /// Converts a timeline time to Sequence's elapsed clock, so At(8f) is 3.734, when the words
    /// begin.
    /// </summary>
    private static float At(float timeline)
    {
        return timeline - Lead;
    }

    /// <summary>
    /// Converts a time into the uncut clashes to elapsed time once ClashSkip is cut, so Hornet's
    /// first grunt at 0.25 lands at 0.117.
    /// </summary>
    private static float Clash(float into)
    {
        return into - ClashSkip;
    }

    public static void Play(Kit k)
    {
        if (running)
            return;
        BossKit.World.Runner.Run(Sequence(k));
    }

    public static void PlayStock(Kit k)
    {
        if (running)
            return;
        BossKit.World.Runner.Run(Stock(k));
    }

    /// <summary>
    /// Holds the hero and hides Vespa, then plays the director from 3.4 until it reaches 9 s or
    /// stops. It then fades to black and restores everything.
    /// </summary>
    private static IEnumerator Stock(Kit k)
    {
        running = true;
        var hero = HeroController.instance;
        // Only a living hero is held, and only a held hero is given back animation and control at
        // the end.
        var heroHeld = hero != null && !hero.cState.dead;
        var heroMesh = hero != null ? hero.GetComponent<MeshRenderer>() : null;
        // Vespa is hidden and made kinematic with zero velocity, so physics does not move her
        // during the scene.
        k.Hide();
        if (k.Body != null)
        {
            k.Body.linearVelocity = Vector2.zero;
            k.Body.bodyType = RigidbodyType2D.Kinematic;
        }
        if (heroHeld && hero != null)
        {
            hero.RelinquishControl();
            hero.StopAnimationControl();
            if (heroMesh != null)
                heroMesh.enabled = false;
            hero.transform.position = new Vector3(MiddleX, HeroStandY, hero.transform.position.z);
            if (hero.GetComponent<Rigidbody2D>() is Rigidbody2D body)
                body.linearVelocity = Vector2.zero;
        }
        HudOutInstant();
        var timeline = Vespa.World.Room.Resident();
        var director = timeline != null ? timeline.GetComponent<PlayableDirector>() : null;
        // Without the timeline the coroutine stops here and clears running, so a later request can
        // start again.
        if (timeline == null || director == null)
        {
            VespaPlugin.Log.LogWarning("stock ending: no hive_memory Timeline");
            running = false;
            yield break;
        }
        timeline.SetActive(true);
        director.enabled = true;
        if (timeline.GetComponent<Animator>() is Animator animator)
            animator.enabled = true;
        // Logs the timeline's curves first. This leaves director.time at 3.5 + 276/60, so the time
        // is set again below before playing.
        SampleStock(timeline, director);
        director.time = 3.4;
        director.Play();
        // Polls once a frame and leaves early if the director stops playing on its own before 9 s.
        while (director.time < 9d)
        {
            if (director.state != PlayState.Playing)
                break;
            yield return null;
        }
        director.Pause();
        // The fade takes 1 s, and the 1.5 s wait lets it finish before the timeline is switched
        // off.
        ScreenFaderUtils.Fade(Color.clear, Color.black, 1f);
        yield return new WaitForSeconds(1.5f);
        timeline.SetActive(false);
        if (heroHeld && hero != null)
        {
            if (heroMesh != null)
                heroMesh.enabled = true;
            hero.StartAnimationControl();
        }
        if (GameCameras.instance != null)
            GameCameras.instance.HUDIn();
        ToolsInCutscene(false);
        // Marks the fight won only after the hero, HUD and tools are restored.
        Vespa.World.Room.Won();
        // When Entry.Hers is false, Vespa's object is switched off behind the black and the screen
        // fades back. Control returns only to a hero that is still alive.
        if (!Vespa.World.Entry.Hers)
        {
            yield return new WaitForSeconds(1f);
            k.Self.SetActive(false);
            ScreenFaderUtils.Fade(Color.black, Color.clear, 1f);
            if (heroHeld && hero != null && !hero.cState.dead)
                hero.RegainControl();
        }
        running = false;
    }

    /// <summary>
    /// Logs how the stock cutscene behaves. First it logs which children of a muted copy of
    /// vespa_pre_memory_cutscene switch on or off across three seconds of animator steps. Then it
    /// logs each watched object's position, scale and sprite as the director is evaluated from 3.5
    /// to 8.1 s.
    /// </summary>
    private static void SampleStock(GameObject timeline, PlayableDirector director)
    {
        var watched = new List<Transform>();
        foreach (var t in timeline.GetComponentsInChildren<Transform>(true))
        {
            // Matches by exact name for Hive Queen, Hornet and vespa_pre_memory_cutscene, and by
            // prefix for the white_solid, Audio Player and Soft Land Effect objects.
            if (t.name == "Hive Queen" || t.name == "Hornet" || t.name.StartsWith("white_solid") || t.name == "vespa_pre_memory_cutscene" || t.name.StartsWith("Audio Player") || t.name.StartsWith("Soft Land Effect"))
                watched.Add(t);
        }
        var cutscene = timeline.transform.Find("vespa_pre_memory_cutscene");
        if (cutscene != null)
        {
            // The copy, not the timeline's own object, is stepped below, so the original's
            // animators do not advance. Passing true keeps the copy's world placement under the
            // same parent.
            var copy = UnityEngine.Object.Instantiate(cutscene.gameObject, cutscene.parent, true);
            // Muted and kept from playing on awake, so activating and stepping the copy makes no
            // sound.
            foreach (var source in copy.GetComponentsInChildren<AudioSource>(true))
            {
                source.mute = true;
                source.playOnAwake = false;
            }
            copy.SetActive(true);
            // Records each child's starting activeSelf so that only changes are logged.
            var children = copy.GetComponentsInChildren<Transform>(true).Where(x => x != copy.transform).ToList();
            var active = children.ToDictionary(x => x, x => x.gameObject.activeSelf);
            var animators = copy.GetComponentsInChildren<Animator>();
            // 180 manual steps of 1/60 s cover three seconds; frame 12 is logged as 0.200.
            for (var frame = 1; frame <= 180; frame++)
            {
                foreach (var animator in animators)
                    animator.Update(1f / 60f);
                foreach (var child in children)
                {
                    if (child != null && child.gameObject.activeSelf != active[child])
                    {
                        active[child] = child.gameObject.activeSelf;
                        VespaPlugin.Log.LogInfo(string.Format("stock curve: clashes {0:0.000} {1}: {2}", frame / 60f, child.name, active[child] ? "on" : "off"));
                    }
                }
            }
            // Unity defers Destroy to the end of the frame, so the copy stays in the hierarchy
            // until then.
            UnityEngine.Object.Destroy(copy);
        }
        VespaPlugin.Log.LogInfo("stock curve: watching " + string.Join(", ", watched.Select(w => w.name)));
        var last = new Dictionary<Transform, string>();
        // 277 steps from 3.5 s at 1/60 s each, ending at 3.5 + 276/60 = 8.1 s.
        for (var step = 0; step <= 276; step++)
        {
            // Computed from the step count rather than accumulated, so the sampled times carry no
            // drift.
            var time = 3.5 + step / 60d;
            director.time = time;
            director.Evaluate();
            foreach (var t in watched)
            {
                var sr = t.GetComponent<SpriteRenderer>();
                var line = string.Format("{0} pos {1:0.000},{2:0.000} scale {3:0.00},{4:0.00}", t.gameObject.activeInHierarchy ? "on" : "off", t.position.x, t.position.y, t.lossyScale.x, t.lossyScale.y)
                    + (sr != null ? string.Format(" sr {0} {1} flip {2} col {3:0.00},{4:0.00},{5:0.00},{6:0.00}", sr.enabled ? "on" : "off", sr.sprite != null ? sr.sprite.name : "-", sr.flipX, sr.color.r, sr.color.g, sr.color.b, sr.color.a) : "");
                // A line is logged the first time an object is seen and afterwards only when its
                // text differs, so objects that do not change stay quiet.
                if (!last.TryGetValue(t, out var before) || before != line)
                {
                    last[t] = line;
                    VespaPlugin.Log.LogInfo(string.Format("stock curve: t {0:0.000} {1}: {2}", time, t.name, line));
                }
            }
        }
    }

    /// <summary>
    /// Both endings call this with false once the hero is given back; the log records which state
    /// was asked for.
    /// </summary>
    public static void ToolsInCutscene(bool on)
    {
        ToolItemManager.SetIsInCutscene(on);
        VespaPlugin.Log.LogInfo("ending: Hornet's tools " + (on ? "in their Cutscene state" : "active again"));
    }

    /// <summary>
    /// Takes the HUD out through its slide-out FSM. It uses the OUT INSTANT event when the FSM
    /// defines one and GameCameras.HUDOut otherwise.
    /// </summary>
    private static void HudOutInstant()
    {
        var hud = GameCameras.instance != null ? GameCameras.instance.hudCanvasSlideOut : null;
        // With no camera or no slide-out FSM the HUD is left as it is, and Restrict.Lift is still
        // called, with false.
        if (hud == null)
        {
            VespaPlugin.Log.LogWarning("ending: no HUD machine to take the HUD out");
            Restrict.Lift("her death, no HUD machine", false);
            return;
        }
        // Searches the FSM's event list by name, skipping null entries, before sending, since the
        // event may be absent.
        var instant = hud.FsmEvents.Any(ev => ev != null && ev.Name == "OUT INSTANT");
        if (instant)
            hud.SendEvent("OUT INSTANT");
        else
            GameCameras.instance.HUDOut();
        VespaPlugin.Log.LogInfo("ending: the HUD out " + (instant ? "at once (OUT INSTANT)" : "by its slide (no OUT INSTANT on it)") + " on " + hud.gameObject.name + " / " + hud.FsmName);
        Restrict.Lift("her death, the HUD out", true);
    }

    /// <summary>
    /// Collects every loaded sprite whose name starts with hornet_heart_grab_land or
    /// death_cutscene_hornet, keyed by name. When several sprites share a name, the first one found
    /// is kept.
    /// </summary>
    private static Dictionary<string, Sprite> HornetSprites()
    {
        var sprites = new Dictionary<string, Sprite>();
        foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
        {
            if (sprite == null)
                continue;
            if ((sprite.name.StartsWith("hornet_heart_grab_land") || sprite.name.StartsWith("death_cutscene_hornet")) && !sprites.ContainsKey(sprite.name))
                sprites[sprite.name] = sprite;
        }
        // Finding fewer than 11 only logs a warning listing the names found. Tick then skips any
        // frame whose sprite is missing and leaves the puppet's current sprite up.
        if (sprites.Count < 11)
            VespaPlugin.Log.LogWarning(string.Format("ending: only {0} of Hornet's memory drawings found ({1})", sprites.Count, string.Join(", ", sprites.Keys.OrderBy(n => n))));
        return sprites;
    }

    /// <summary>
    /// Only these four keys make a sound. PlayIf and VespaGrunt return for any other key, such as
    /// "voices" or "dash 1st", and Room.Clashes is given false for "clash yells".
    /// </summary>
    private static readonly HashSet<string> Plays = new HashSet<string> { "hornet thud", "vespa thud", "hornet grunts", "vespa grunts" };

    /// <summary>
    /// Seconds into the uncut clashes, each with the clip it plays at the hero's position; Clash
    /// shifts every time by ClashSkip when the beats are built.
    /// </summary>
    private static readonly (float at, string clip)[] HornetGrunts =
    {
        (0.25f, "a14"),
        (0.7f, "a16"),
        (1.2f, "a18"),
        (1.967f, "a22"),
    };

    /// <summary>
    /// Vespa's grunt lines with their times into the uncut clashes, spoken through Voice.Say under
    /// the ending.clash key.
    /// </summary>
    private static readonly (float at, string clip)[] VespaGrunts =
    {
        (0.233f, "Last_Judge_short_grunt_08"),
        (0.723f, "Last_Judge_short_grunt_09"),
        (1.223f, "Last_Judge_short_grunt_08"),
        (1.543f, "Last_Judge_short_grunt_05"),
        (1.923f, "Last_Judge_short_grunt_13"),
        (2.383f, "Greyroot_attack_03"),
    };

    /// <summary>
    /// Alpha of the white flash for each 1/60 s from timeline 6.0. The 12 steps span 6.0 to 6.2, so
    /// timeline 6.05 gives step 3 and alpha 0.77.
    /// </summary>
    private static readonly float[] White = { 0.02f, 0.16f, 0.47f, 0.77f, 0.91f, 0.87f, 0.77f, 0.62f, 0.46f, 0.29f, 0.14f, 0.04f };

    // Per frame: Vespa x, y, Hornet x, y.
    private static readonly float[,] Fling =
    {
        { 864.1f, 714.39f, 864.15f, 714.62f },
        { 863.925f, 714.329f, 864.365f, 714.531f },
        { 863.461f, 714.168f, 864.934f, 714.298f },
        { 862.803f, 713.941f, 865.74f, 713.968f },
        { 862.046f, 713.68f, 866.667f, 713.59f },
        { 861.283f, 713.419f, 867.599f, 713.212f },
        { 860.608f, 713.192f, 868.421f, 712.882f },
        { 860.116f, 713.031f, 869.017f, 712.649f },
        { 859.9f, 712.97f, 869.27f, 712.56f },
        { 859.857f, 712.97f, 869.311f, 712.56f },
        { 859.819f, 712.97f, 869.348f, 712.56f },
        { 859.786f, 712.97f, 869.38f, 712.56f },
        { 859.759f, 712.97f, 869.408f, 712.56f },
        { 859.735f, 712.97f, 869.433f, 712.56f },
        { 859.716f, 712.97f, 869.454f, 712.56f },
        { 859.701f, 712.97f, 869.472f, 712.56f },
        { 859.689f, 712.97f, 869.487f, 712.56f },
        { 859.68f, 712.97f, 869.499f, 712.56f },
        { 859.674f, 712.97f, 869.509f, 712.56f },
        { 859.671f, 712.97f, 869.516f, 712.56f },
        { 859.67f, 712.97f, 869.522f, 712.56f },
        { 859.67f, 712.97f, 869.526f, 712.56f },
        { 859.67f, 712.97f, 869.528f, 712.56f },
        { 859.67f, 712.97f, 869.53f, 712.56f },
    };

    /// <summary>
    /// Plays a loaded clip at a world position at volume and pitch 1, but only when the key is in
    /// Plays and the clip is found.
    /// </summary>
    internal static void PlayIf(string key, string name, Vector3 at)
    {
        if (!Plays.Contains(key))
            return;
        var clip = BossKit.Core.Sound.Loaded(name);
        if (clip != null)
            BossKit.Core.Sound.Play(clip, at, 1f, 1f);
    }

    /// <summary>
    /// A short-lived NPC control that gives the farewell dialogue a speaker. It does not end itself
    /// or let the player be moved, and it voices Vespa's lines by their count.
    /// </summary>
    private sealed class EndTalk : NPCControlBase
    {
        /// <summary>
        /// Clip names indexed by Vespa's line count. The null leaves the third line unvoiced, and
        /// lines past the fourth are silent.
        /// </summary>
        private static readonly string[] Lines = { "Vespa_talk_01", "Vespa_talk_02", null, "Vespa_talk_03" };

        private RandomAudioClipTable voice;
        /// <summary>
        /// Counts the Vespa lines seen so far, so the n-th line takes Lines[n].
        /// </summary>
        private int box;

        public override bool AutoEnd
        {
            get { return false; }
        }

        public override bool AllowMovePlayer
        {
            get { return false; }
        }

        /// <summary>
        /// Builds the speaker under Vespa's object and starts the conversation. Once the
        /// conversation has ended, it calls done and destroys the speaker.
        /// </summary>
        public static void Say(Kit k, string words, Action done)
        {
            var go = new GameObject("Vespa Ending Talk");
            // Kept inactive while the component is added and its marker and voice are set, so both
            // are in place before Unity wakes the component on activation.
            go.SetActive(false);
            go.transform.SetParent(k.Self.transform, false);
            var marker = new GameObject("Prompt Marker");
            marker.transform.SetParent(go.transform, false);
            var talk = go.AddComponent<EndTalk>();
            talk.PromptMarker = marker.transform;
            // Searches all loaded RandomAudioClipTable objects for one named Vespa_talk. Only its
            // pitch and volume are used; the clips come from Sound.Loaded by name.
            talk.voice = Resources.FindObjectsOfTypeAll<RandomAudioClipTable>().FirstOrDefault(r => r != null && r.name == "Vespa_talk");
            if (talk.voice == null)
                VespaPlugin.Log.LogWarning("ending: no Vespa_talk voice in memory");
            go.SetActive(true);
            talk.DisableInteraction();
            var options = new DialogueBox.DisplayOptions
            {
                ShowDecorators = false,
                Alignment = TextAlignmentOptions.Center,
                OffsetY = 2f,
                StopOffsetY = 0f,
                TextColor = Color.white,
            };
            // The finish callback first ends the conversation, then calls done (which sets
            // Sequence's talked flag) before the object is destroyed.
            DialogueBox.StartConversation(words, talk, false, options, () =>
            {
                DialogueBox.EndConversation(false, () =>
                {
                    done();
                    UnityEngine.Object.Destroy(go);
                });
            }, null);
        }

        /// <summary>
        /// Player lines, or a missing voice table, return before box advances, so only Vespa's
        /// lines are counted.
        /// </summary>
        public override void OnNewLineStarted(DialogueBox.DialogueLine line)
        {
            if (line.IsPlayer || voice == null)
                return;
            var index = box++;
            var name = index < Lines.Length ? Lines[index] : null;
            var clip = name == null ? null : BossKit.Core.Sound.Loaded(name);
            if (clip != null)
                BossKit.Core.Sound.Play(clip, transform.position, voice.SelectPitch(), voice.SelectVolume());
        }
    }

    /// <summary>
    /// Sets up the clips and a sorted beat list, then ticks once a frame through the beats, the
    /// dialogue, a white fade and a black fade. It then restores the hero, HUD and tools, and the
    /// finally block restores them too when the ending stops early.
    /// </summary>
    private static IEnumerator Sequence(Kit k)
    {
        running = true;
        var hero = HeroController.instance;
        var heroHeld = hero != null && !hero.cState.dead;
        var heroMesh = hero != null ? hero.GetComponent<MeshRenderer>() : null;
        var herMesh = k.Self.GetComponent<MeshRenderer>();
        var puppet = Vespa.World.Room.CopyOf("Hornet");
        var puppetSprite = puppet != null ? puppet.GetComponent<SpriteRenderer>() : null;
        var sprites = HornetSprites();
        // Vespa's standing y, 2.02 above k.Floor, onto which the Fling rise is added.
        var vespaY = k.Floor + 2f + 0.02f;
        // talked is set by the dialogue callback, shown by the beat at timeline 6.133, whiteOff
        // once the flash is cleared, gone when Vespa's object is destroyed, and finished only when
        // every step completes.
        var talked = false;
        var shown = false;
        var whiteOff = false;
        var gone = false;
        var finished = false;
        // The finally block runs when the iterator ends by any route, including the yield breaks
        // taken when gone is set.
        try
        {
            // LandClip holds 13 drawings at 15 fps, about 0.87 s.
            BossKit.Core.Clips.Splice(k.Self, LandClip, 15f, false, new[]
            {
                new BossKit.Core.Clips.Segment
                {
                    Drawings = new[] { "evade0002", "evade0000", "antic0002", "antic0001", "flourish_idle0000", "flourish_idle0001", "flourish_idle0002", "flourish_idle0003", "flourish_idle0004", "flourish_idle0005", "flourish_idle0006", "flourish_idle0007", "flourish_idle0008" },
                    Fps = 15f,
                },
            });
            // HoldClip repeats the last four flourish drawings at 14 fps, the same count and rate
            // as the puppet's held cycle in Tick.
            BossKit.Core.Clips.Splice(k.Self, HoldClip, 14f, true, new[]
            {
                new BossKit.Core.Clips.Segment
                {
                    Drawings = new[] { "flourish_idle0005", "flourish_idle0006", "flourish_idle0007", "flourish_idle0008" },
                    Fps = 14f,
                },
            });

            // Vespa's grunts go through Voice.Say instead of PlayIf, still gated on the "vespa
            // grunts" key.
            void VespaGrunt(string line)
            {
                if (!Plays.Contains("vespa grunts"))
                    return;
                Voice.Say(k, "ending.clash", line, false);
            }

            // Each beat's time is on the elapsed clock: At converts timeline times and Clash
            // converts clash times. So Hornet's first grunt is at 0.117, Vespa's first at 0.1, and
            // the words at 3.734.
            var beats = new List<(float at, string what, Action act)>
            {
                (0f, "the red wipe; Hornet held and hidden, the HUD out; Vespa hidden", () =>
                {
                    // The red wipe is applied before anything is hidden, so the hero, Vespa and
                    // HUD go out behind it.
                    Vespa.World.Room.Wipe(Vespa.World.Room.MemoryRed);
                    k.Hide();
                    if (k.Body != null)
                    {
                        k.Body.linearVelocity = Vector2.zero;
                        k.Body.bodyType = RigidbodyType2D.Kinematic;
                    }
                    if (heroHeld && hero != null)
                    {
                        hero.RelinquishControl();
                        hero.StopAnimationControl();
                        if (heroMesh != null)
                            heroMesh.enabled = false;
                        hero.transform.position = new Vector3(MiddleX, HeroStandY, hero.transform.position.z);
                        if (hero.GetComponent<Rigidbody2D>() is Rigidbody2D body)
                            body.linearVelocity = Vector2.zero;
                    }
                    HudOutInstant();
                }),
                (0f, "the memory's clashes, started with the red", () =>
                {
                    // Starts the clashes with ClashSkip cut off; a false return only logs a
                    // warning.
                    if (!Vespa.World.Room.Clashes(ClashSkip, Plays.Contains("clash yells")))
                        VespaPlugin.Log.LogWarning("ending: no clashes kept");
                }),
                (0f, "Vespa_clash_voices", () => PlayIf("voices", "Vespa_clash_voices", k.HeroPos)),
                (Clash(HornetGrunts[0].at), "Hornet's grunt 1", () => PlayIf("hornet grunts", HornetGrunts[0].clip, k.HeroPos)),
                (Clash(HornetGrunts[1].at), "Hornet's grunt 2", () => PlayIf("hornet grunts", HornetGrunts[1].clip, k.HeroPos)),
                (Clash(HornetGrunts[2].at), "Hornet's grunt 3", () => PlayIf("hornet grunts", HornetGrunts[2].clip, k.HeroPos)),
                (Clash(HornetGrunts[3].at), "Hornet's grunt 4", () => PlayIf("hornet grunts", HornetGrunts[3].clip, k.HeroPos)),
                (Clash(VespaGrunts[0].at), "Vespa's grunt 1", () => VespaGrunt(VespaGrunts[0].clip)),
                (Clash(VespaGrunts[1].at), "Vespa's grunt 2", () => VespaGrunt(VespaGrunts[1].clip)),
                (Clash(VespaGrunts[2].at), "Vespa's grunt 3", () => VespaGrunt(VespaGrunts[2].clip)),
                (Clash(VespaGrunts[3].at), "Vespa's grunt 4", () => VespaGrunt(VespaGrunts[3].clip)),
                (Clash(VespaGrunts[4].at), "Vespa's grunt 5", () => VespaGrunt(VespaGrunts[4].clip)),
                (Clash(VespaGrunts[5].at), "Vespa's grunt 6", () => VespaGrunt(VespaGrunts[5].clip)),
                (0.067f, "the red wipe off (the clashes' own backing over it, 4 frames' overlap as the memory's)", () =>
                {
                    // Clears the wipe 0.067 s in, once the clashes show their own backing.
                    Vespa.World.Room.Wipe(null);
                }),
                (At(6.133f), "the clashes gone: both shown, flung from the middle; dash", () =>
                {
                    // Setting shown lets Tick start posing Vespa and the puppet from Fling on this
                    // same tick, because beats fire before the posing.
                    shown = true;
                    k.Face(1f, true);
                    k.Play(LandClip);
                    if (herMesh != null)
                        herMesh.enabled = true;
                    if (puppet != null)
                        puppet.SetActive(true);
                    PlayIf("dash 1st", "grasshopper_slasher_dash_3", k.HeroPos);
                }),
                (At(6.2f), "dash", () => PlayIf("dash 2nd", "grasshopper_slasher_dash_2", k.HeroPos)),
                (At(6.267f), "Hornet lands, Vespa lands crouched", () =>
                {
                    // Hornet's landing sounds play at a fixed point near her settled place in
                    // Fling, not at the hero.
                    var at = new Vector3(869.63f, 712.22f, 0f);
                    PlayIf("hornet land", "hornet_wall_land", at);
                    PlayIf("hornet thud", "hornet_land_hard_surface", at);
                    BossKit.Core.Shake.Do("EnemyKillShake", k.Self);
                }),
                (At(6.333f), "Vespa's landing thud", () =>
                {
                    PlayIf("vespa thud", "hornet_land_hard_surface", new Vector3(859.06f, 712.22f, 0f));
                }),
                (At(6.533f), "swipe sounds", () =>
                {
                    PlayIf("swipe dash", "grasshopper_slasher_dash_1", k.HeroPos);
                    PlayIf("swipe slash", "crowman_actual_wildslash_3", k.HeroPos);
                    BossKit.Core.Shake.Do("EnemyKillShake", k.Self);
                }),
                (At(7f), "the held poses", () => k.Play(HoldClip)),
                (At(8f), "her words", () => EndTalk.Say(k, Words, () => talked = true)),
            };
            // OrderBy is stable, so the three beats at 0 keep their listed order: the wipe and
            // hiding, then the clashes, then the voices.
            beats = beats.OrderBy(b => b.at).ToList();
            // elapsed counts seconds since the first tick; next indexes the first beat not yet
            // fired.
            var elapsed = 0f;
            var next = 0;

            // Runs one frame of the scene. It stops for good if Vespa's object is gone, fires due
            // beats, draws the white flash, then poses Vespa and the puppet once shown is set.
            void Tick()
            {
                if (gone)
                    return;
                // Unity's null check is true for a destroyed object, so a room unload sets gone
                // and every later tick and loop exits.
                if (k.Self == null)
                {
                    gone = true;
                    VespaPlugin.Log.LogWarning(string.Format("ending: the room went at {0:0.000} s (a reload, a death or a quit): cut short", elapsed));
                    return;
                }
                // Fires every beat whose time has passed, so a long frame fires several beats in
                // order instead of skipping any.
                while (next < beats.Count && elapsed >= beats[next].at)
                {
                    // Each beat is caught on its own, so a beat that throws is logged and skipped
                    // while the rest still fire.
                    try
                    {
                        beats[next].act();
                    }
                    catch (Exception ex)
                    {
                        VespaPlugin.Log.LogError(string.Format("ending: {0} threw: {1}", beats[next].what, ex));
                    }
                    next++;
                }
                // Converts back to timeline time: elapsed 1.734 is timeline 6.0, where the white
                // flash begins.
                var timeline = elapsed + Lead;
                if (timeline >= 6f && timeline < 6.2f)
                {
                    // Timeline 6.125 gives floor(7.5) = 7 and alpha 0.62; the clamp keeps the
                    // index inside the 12 entries.
                    var step = Mathf.Clamp(Mathf.FloorToInt((timeline - 6f) * 60f), 0, White.Length - 1);
                    Vespa.World.Room.Wipe(new Color(1f, 1f, 1f, White[step]));
                }
                else if (timeline >= 6.2f && !whiteOff)
                {
                    // whiteOff makes Wipe(null) run once instead of on every later frame.
                    whiteOff = true;
                    Vespa.World.Room.Wipe(null);
                }
                if (!shown)
                    return;
                // Fling rows are 1/60 s apart from timeline 6.133 and clamp at row 23, so after
                // about 6.517 both figures hold the last row. Timeline 6.2 gives frame 4.02, which
                // blends rows 4 and 5 by 0.02.
                var frame = Mathf.Clamp((timeline - 6.133f) * 60f, 0f, Fling.GetLength(0) - 1);
                var from = Mathf.FloorToInt(frame);
                var to = Mathf.Min(from + 1, Fling.GetLength(0) - 1);
                var part = frame - from;
                var vespaX = Mathf.Lerp(Fling[from, 0], Fling[to, 0], part);
                var flungY = Mathf.Lerp(Fling[from, 1], Fling[to, 1], part);
                var heroX = Mathf.Lerp(Fling[from, 2], Fling[to, 2], part);
                var heroY = Mathf.Lerp(Fling[from, 3], Fling[to, 3], part);
                // Vespa's x comes from the table, her y is her own floor plus the table's rise
                // above MemoryVespaStandY, and her z is kept.
                k.Self.transform.position = new Vector3(vespaX, vespaY + (flungY - MemoryVespaStandY), k.Self.transform.position.z);
                if (puppet != null)
                    puppet.transform.position = new Vector3(heroX, heroY, puppet.transform.position.z);
                if (puppetSprite != null)
                {
                    // Puppet drawings by timeline: two death_cutscene frames until 6.267, land
                    // frames 0 to 9 at 15 fps until 6.933, frame 6 until 7, then frames 5 to 8
                    // looping at 14 fps. Timeline 7.2, for example, gives 5 + 2 = land0007.
                    var name = timeline < 6.2f ? "death_cutscene_hornet0000"
                        : timeline < 6.267f ? "death_cutscene_hornet0001"
                        : timeline < 6.933f ? string.Format("hornet_heart_grab_land{0:0000}", Mathf.Clamp(Mathf.FloorToInt((timeline - 6.267f) * 15f), 0, 9))
                        : timeline < 7f ? "hornet_heart_grab_land0006"
                        : string.Format("hornet_heart_grab_land{0:0000}", 5 + Mathf.FloorToInt((timeline - 7f) * 14f) % 4);
                    // Only a sprite that is found and differs is assigned; a missing name leaves
                    // the previous drawing up.
                    if (sprites.TryGetValue(name, out var sprite) && puppetSprite.sprite != sprite)
                        puppetSprite.sprite = sprite;
                }
            }

            // Ticks before each yield and adds the frame's time after it, so the first tick runs
            // at elapsed 0 and fires the three beats at 0.
            while (next < beats.Count && !gone)
            {
                Tick();
                yield return null;
                elapsed += Time.deltaTime;
            }
            // After the last beat the scene keeps posing until the dialogue callback sets talked.
            while (!talked && !gone)
            {
                Tick();
                yield return null;
                elapsed += Time.deltaTime;
            }
            if (gone)
                yield break;
            // The white fade takes 0.3 s inside a 1.3 s wait, and Tick keeps the poses in place
            // throughout.
            ScreenFaderUtils.Fade(Color.clear, Color.white, 0.3f);
            var waited = 0f;
            while (waited < 1.3f && !gone)
            {
                Tick();
                yield return null;
                elapsed += Time.deltaTime;
                waited += Time.deltaTime;
            }
            if (gone)
                yield break;
            // A 3 s fade to black inside a 4.5 s wait, so the screen is black before anything is
            // restored.
            ScreenFaderUtils.Fade(Color.white, Color.black, 3f);
            waited = 0f;
            while (waited < 4.5f && !gone)
            {
                Tick();
                yield return null;
                elapsed += Time.deltaTime;
                waited += Time.deltaTime;
            }
            if (gone)
                yield break;
            if (puppet != null)
                UnityEngine.Object.Destroy(puppet);
            if (heroHeld && hero != null)
            {
                if (heroMesh != null)
                    heroMesh.enabled = true;
                hero.StartAnimationControl();
            }
            if (GameCameras.instance != null)
                GameCameras.instance.HUDIn();
            ToolsInCutscene(false);
            // Won is called only on this completed path; the early-exit cleanup in the finally
            // block does not call it.
            Vespa.World.Room.Won();
            // Same as in Stock, but with a 2 s pause behind the black before Vespa's object is
            // switched off.
            if (!Vespa.World.Entry.Hers)
            {
                yield return new WaitForSeconds(2f);
                if (k.Self != null)
                    k.Self.SetActive(false);
                ScreenFaderUtils.Fade(Color.black, Color.clear, 1f);
                if (heroHeld && hero != null && !hero.cState.dead)
                    hero.RegainControl();
            }
            // Set last so the finally block knows the restore above has already run.
            finished = true;
        }
        finally
        {
            // Cleared on every exit so that a later Play or PlayStock can run.
            running = false;
            if (!finished)
            {
                if (puppet != null)
                    UnityEngine.Object.Destroy(puppet);
                if (heroHeld && hero != null)
                {
                    if (heroMesh != null)
                        heroMesh.enabled = true;
                    hero.StartAnimationControl();
                }
                // On an early end, the HUD comes back only when GameManager reports a scene that
                // is not a menu scene.
                if (GameCameras.instance != null && GameManager.instance != null && !GameManager.instance.IsMenuScene())
                    GameCameras.instance.HUDIn();
                ToolsInCutscene(false);
                VespaPlugin.Log.LogInfo("ending: cut short" + (gone ? "" : " (it threw)") + ": Hornet shown, her animation, the HUD and her tools put back");
            }
        }
    }
}
