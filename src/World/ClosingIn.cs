/*
 * Plays a borrowed memory-entry animation over an inventory slot on real time, then hands off to
 * the scene load. Begin builds a single ClosingIn, kept in the static current, and Build fits the
 * prefab copy to the slot's HUD camera by flattening its perspective depth, mutes unwanted sounds
 * and retimes its particles. Update then scrubs the paused Animator along an eased run-up.
 * LateUpdate fades the rumble, follows the slot and drives the vignette. Held ends the run-up: it
 * stops the rumble and lets the clip play on from the pop with pop sounds and motes, after which
 * StopOnLoad or Stop removes everything, and LateUpdate has a timeout if neither comes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Vespa.World
{
    /// <summary>
    /// The lines shown when the memory item is taken. The game's Deep Memory Enter Black is borrowed, fitted to the inventory slot
    /// and driven in real time through an eased run-up. At the pop it plays on at its own speed, with the pop sounds and honey motes,
    /// and the black is held until the way into the memory follows.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    internal sealed class ClosingIn : MonoBehaviour
    {
        public const string Prefab = "Deep Memory Enter Black";
        public const string PrefabFile = "localpoolprefabs_assets_areamemory_";
        /// <summary>
        /// Clip length in seconds; every clip time is divided by it to get the Animator's
        /// normalized time, so clip 5.571 becomes 0.696.
        /// </summary>
        private const float ClipLength = 8f;
        /// <summary>
        /// Clip time reached when the hold ends, where ClipAt and RealAt switch from the eased
        /// run-up to linear playback; since 1.5 × 3.714 = 5.571, every later clip time equals real
        /// seconds × Speed.
        /// </summary>
        private const float FadeFrom = 5.571f;
        /// <summary>
        /// Real seconds of the eased run-up; the rumble volume from RumbleVolume is also zero from
        /// this point on.
        /// </summary>
        public const float HoldSeconds = 1.5f;
        /// <summary>
        /// Clip seconds per real second after the hold; also divides non-constant particle start
        /// delays in Build.
        /// </summary>
        public const float Speed = 3.714f;
        /// <summary>
        /// Exponent of the ease-out in Ramp: Ramp(0.5) = 0.823, so most of the run-up's clip span
        /// passes in its first half.
        /// </summary>
        private const float RampPower = 2.5f;
        /// <summary>
        /// Only written into the log line in Held.
        /// </summary>
        private const float FadeWhole = 0f;
        /// <summary>
        /// Clip time Pop jumps to, normalized 6.143 / 8 = 0.768.
        /// </summary>
        private const float FadeEnd = 6.143f;
        /// <summary>
        /// Animator speed after the pop; 1 lets the clip run at its own pace.
        /// </summary>
        private const float FadeSpeed = 1f;
        public const string PopSound = "red_memory_room_enter_2d";
        public const string PopSoundFile = "sfxstatic_assets_areamemoryareatutorial";
        public const string PunchSound = "memory_orb_oath_plaque";
        public const string PunchSoundFile = "sfxstatic_assets_areaclover_";
        private const float PunchVolume = 0.9f;
        public const string Motes = "hive_drip_particles";
        public const string MotesFile = "localpoolprefabs_assets_shared_";
        private const float MoteRadius = 0.35f;
        private const float MoteDrag = 4f;
        private const float MoteSize = 3f;
        /// <summary>
        /// False puts the motes one sorting order under the black, true one above it.
        /// </summary>
        private const bool MotesOverBlack = false;
        /// <summary>
        /// Clip time shown at real time zero; the clip before it is skipped, and non-looping
        /// particle systems that end before it never emit.
        /// </summary>
        private const float RunUpFrom = 2.6f;
        /// <summary>
        /// Seconds each emitting system is advanced from a restart before it plays.
        /// </summary>
        private const float ThreadsAhead = 0.08f;
        /// <summary>
        /// Vignette alpha reached at the end of the hold, scaled by the same eased value as its
        /// size.
        /// </summary>
        private const float VignetteAlphaTo = 0.702f;
        private const float RumbleFadeIn = 0.5f;
        /// <summary>
        /// Gain in decibels for the heard sounds; 10^(-6 / 20) gives a factor of 0.501.
        /// </summary>
        private const float RumbleGainDb = -6f;
        private const float RumbleFadeOut = 0.5f;

        public static readonly string[] PrefabNeeds = new string[]
        {
            "animations_assets_areamemory_",
            "vignette.spriteatlas_",
            "materials_assets_areacradle_",
            "sfxstatic_assets_antareacloverareacoralareamemoryareashellwood_".Replace("sfxstatic_assets_ant", "sfxstatic_assets_areaant"),
            "sfxstatic_assets_boss_",
            "sfxstatic_assets_ui_",
            "textures_assets__"
        };
        /// <summary>
        /// Direct children of the motes prefab that are kept; MoteCounts gives the burst size for
        /// the name at the same index, 9 for the first and 7 for the second.
        /// </summary>
        private static readonly string[] MoteSystems = new string[] { "immediate_BG (1)", "immediate_BG (2)" };
        private static readonly int[] MoteCounts = new int[] { 9, 7 };
        /// <summary>
        /// Each of these ranges is a random pick between x and y per particle; speed and rise are
        /// also multiplied by rootScale.
        /// </summary>
        private static readonly Vector2 MoteSpeed = new Vector2(1.2f, 3.2f);
        private static readonly Vector2 MoteLife = new Vector2(0.8f, 1.25f);
        private static readonly Vector2 MoteRise = new Vector2(2.8f, 4.2f);
        /// <summary>
        /// Children removed from the copy by name, at any depth under it.
        /// </summary>
        private static readonly string[] LeftOut = new string[] { "Roar Wave Emitter", "Roar Wave Emitter (1)", "Wave" };
        /// <summary>
        /// Vignette scales lerped over the run-up, before vignetteRatio is applied.
        /// </summary>
        private static readonly Vector3 VignetteFrom = new Vector3(5.202f, 7.804f, 5.202f);
        private static readonly Vector3 VignetteTo = new Vector3(3.838f, 4.726f, 3.15f);
        /// <summary>
        /// Only sources on objects with these names stay audible; every other source in the copy is
        /// muted.
        /// </summary>
        private static readonly string[] Heard = new string[] { "Audio Player wipe 3" };
        /// <summary>
        /// Real seconds after the start at which Update logs sound volumes, each threshold once.
        /// </summary>
        private static readonly float[] SoundLogAt = new float[] { 0.05f, 0.2f, 0.4f, 0.8f, 1.2f };

        /// <summary>
        /// The one live effect: Begin replaces it, while Stop and OnDestroy clear it.
        /// </summary>
        private static ClosingIn current;

        /// <summary>
        /// Mixer group of a UI audio player found in Build; heard sounds and pop sounds are routed
        /// to it when it is found.
        /// </summary>
        private AudioMixerGroup uiGroup;
        private Transform slot;
        private Camera main;
        private Camera hud;
        private Animator animator;
        private Transform vignette;
        private SpriteRenderer vignetteDrawing;
        private Vector3 vignetteSet;
        /// <summary>
        /// Time.unscaledTime at Build; every timing reads against it, so time scale and game pauses
        /// do not slow the effect.
        /// </summary>
        private float started;
        private bool stopping;
        /// <summary>
        /// Set once by Pop; it ends the scrubbing in Update and the eased vignette in LateUpdate.
        /// </summary>
        private bool popped;
        /// <summary>
        /// Id of the last sorting layer in the list, drawn over the others; every renderer of the
        /// copy and the motes is moved onto it.
        /// </summary>
        private int topLayer;
        private int nextSoundLog;
        private readonly List<AudioSource> sounds = new List<AudioSource>();
        /// <summary>
        /// Perspective ratio of the Vignette child, reapplied on top of each scale the animator
        /// writes.
        /// </summary>
        private float vignetteRatio = 1f;
        /// <summary>
        /// HUD units per main-camera world unit at the camera's depth, set in Build.
        /// </summary>
        private float rootScale = 1f;
        /// <summary>
        /// Lowest sorting order among the Vignette and White Blanker renderers; falls back to 1000
        /// in Build when neither exists.
        /// </summary>
        private int blackOrder = int.MaxValue;

        private static float Ramp(float x)
        {
            // Ease-out from 0 to 1; the clamp keeps the Pow base in 0..1, so inputs past 1 give 1
            // and below 0 give 0.
            return 1f - Mathf.Pow(1f - Mathf.Clamp01(x), RampPower);
        }

        private static float RampInverse(float u)
        {
            // Inverse of Ramp on 0..1: RampInverse(0.823) = 0.5.
            return 1f - Mathf.Pow(1f - Mathf.Clamp01(u), 1f / RampPower);
        }

        // Real seconds since the start at which the clip reaches the given time.
        private static float RealAt(float clip)
        {
            // Past the fade point the mapping is linear: clip 8 gives 1.5 + 2.429 / 3.714 = 2.154
            // s. Before it the ease is inverted: clip 4 gives 1.5 × RampInverse(1.4 / 2.971 =
            // 0.471) = 0.338 s, and any clip before 2.6 clamps to 0.
            if (!(clip <= FadeFrom))
            {
                return HoldSeconds + (clip - FadeFrom) / Speed;
            }
            return HoldSeconds * RampInverse((clip - RunUpFrom) / (FadeFrom - RunUpFrom));
        }

        // Clip time shown after the given real seconds.
        private static float ClipAt(float real)
        {
            // Inverse of RealAt on both branches: ClipAt(0.75) = 2.6 + 2.971 × Ramp(0.5) = 5.046,
            // and ClipAt(2.0) = 5.571 + 0.5 × 3.714 = 7.428.
            if (!(real <= HoldSeconds))
            {
                return FadeFrom + (real - HoldSeconds) * Speed;
            }
            return RunUpFrom + (FadeFrom - RunUpFrom) * Ramp(real / HoldSeconds);
        }

        private static AnimationCurve Warp(AnimationCurve curve, float delay, float duration, float newDelay, float newDuration)
        {
            // Resamples a rate curve from its old life (delay, duration in clip time) onto its new
            // real-time life, with 33 evenly spaced keys.
            AnimationCurve warped = new AnimationCurve();
            for (int step = 0; step <= 32; step++)
            {
                float t = step / 32f;
                // Each key's normalized time is turned into real seconds within the new life, then
                // into clip time, then into the old curve's normalized time, clamped to 0..1.
                float clip = ClipAt(newDelay + t * newDuration);
                warped.AddKey(t, curve.Evaluate(Mathf.Clamp01((clip - delay) / duration)));
            }
            return warped;
        }

        private static float RumbleVolume(float since)
        {
            // Gain × a squared fade-in × a linear fade-out: at 0.25 s it is 0.501 × 0.25 × 1 =
            // 0.125; at 1.25 s it is 0.501 × 1 × 0.5 = 0.251; from 1.5 s it is 0.
            return Mathf.Pow(10f, RumbleGainDb / 20f) * Mathf.Pow(Mathf.Clamp01(since / RumbleFadeIn), 2f) * Mathf.Clamp01((HoldSeconds - since) / RumbleFadeOut);
        }

        public static void Begin(Transform slot)
        {
            // Only one effect lives at a time; the old one's sounds are not carried over.
            Stop("a new hold", false);
            GameObject prefab = BossKit.World.Borrow.Get<GameObject>(Prefab);
            if (prefab == null)
            {
                VespaPlugin.Log.LogWarning("memory item: no Deep Memory Enter Black (borrow), no lines");
                return;
            }
            Camera mainCamera = GameCameras.instance != null ? GameCameras.instance.mainCamera : Camera.main;
            // The camera that draws the slot's layer is needed to scale the copy to the inventory.
            Camera hudCamera = HudFor(slot);
            if (mainCamera == null || hudCamera == null)
            {
                VespaPlugin.Log.LogWarning("memory item: no main or inventory camera, no lines");
                return;
            }
            // current is set before Build, so a Build that throws partway still leaves a holder
            // that Stop can destroy.
            try
            {
                GameObject holder = new GameObject("Vespa memory item: closing in");
                current = holder.AddComponent<ClosingIn>();
                current.Build(prefab, slot, mainCamera, hudCamera);
            }
            catch (Exception e)
            {
                VespaPlugin.Log.LogWarning(string.Format("memory item: lines not made ({0})", e));
                Stop("an error", false);
            }
        }

        public static void Held()
        {
            if (current == null)
            {
                return;
            }
            // Logs each heard sound's state at the hold's end before stopping it.
            StringBuilder state = new StringBuilder();
            foreach (AudioSource sound in current.sounds)
            {
                if (sound != null)
                {
                    state.Append(string.Format("; {0} {1} at {2:0.00} s, volume {3:0.00}{4}", sound.gameObject.name.Trim(), sound.isPlaying ? "playing" : "not playing", sound.time, sound.volume, sound.mute ? ", muted" : ""));
                }
            }
            VespaPlugin.Log.LogInfo(string.Format("memory item: hold done at {0:0.000} s: the fade to black from here, whole in {1:0.00} s{2}", Time.unscaledTime - current.started, FadeWhole, state));
            // The rumble is cut so that only the pop sounds play from here on.
            foreach (AudioSource sound in current.sounds)
            {
                if (sound != null)
                {
                    sound.Stop();
                }
            }
            // Pop first, so the animator is already running on when the sounds and motes start.
            current.Pop();
            current.PlayPop(PopSound, 1f);
            current.PlayPop(PunchSound, PunchVolume);
            current.PuffMotes();
        }

        private void PlayPop(string name, float volume)
        {
            // Tries the borrow lookup first, then the loaded-sound lookup.
            AudioClip clip = BossKit.World.Borrow.Get<AudioClip>(name) ?? BossKit.Core.Sound.Loaded(name);
            if (clip == null)
            {
                VespaPlugin.Log.LogWarning("memory item: no " + name + " (borrow), not heard at the pop");
                return;
            }
            GameObject holder = new GameObject("Vespa memory item: pop sound " + name);
            // The pop sound outlives a scene load; RealTimeEnd removes it when the clip is over.
            Object.DontDestroyOnLoad(holder);
            AudioSource source = holder.AddComponent<AudioSource>();
            source.spatialBlend = 0f;
            source.playOnAwake = false;
            // Keeps playing while the AudioListener is paused.
            source.ignoreListenerPause = true;
            AudioMixerGroup group = uiGroup;
            // Without a UI group, the first heard sound that has a mixer group lends its group.
            if (group == null)
            {
                foreach (AudioSource sound in sounds)
                {
                    if (sound != null && sound.outputAudioMixerGroup != null)
                    {
                        group = sound.outputAudioMixerGroup;
                        break;
                    }
                }
            }
            source.outputAudioMixerGroup = group;
            // Reads a GameManager field by name through reflection, only for the log; if the field
            // is missing or not a float, -1 is logged.
            object fadeDownValue = HarmonyLib.AccessTools.Field(typeof(GameManager), "sceneTransitionActorFadeDown")?.GetValue(GameManager.instance);
            float fadeDown = fadeDownValue is float value ? value : -1f;
            VespaPlugin.Log.LogInfo(string.Format("memory item: pop sound on mixer group {0}; the scene change fades Actors down over {1:0.00} s", group != null ? group.name + " (" + group.audioMixer?.name + ")" : "none", fadeDown));
            source.clip = clip;
            source.volume = volume;
            source.Play();
            // Removed 0.1 real seconds after the clip's length has passed.
            holder.AddComponent<RealTimeEnd>().At = Time.unscaledTime + clip.length + 0.1f;
            VespaPlugin.Log.LogInfo(string.Format("memory item: pop sound {0} ({1:0.00} s, volume {2:0.00}) at {3:0.000} s", clip.name, clip.length, volume, Time.unscaledTime - started));
        }

        private void PuffMotes()
        {
            GameObject prefab = BossKit.World.Borrow.Get<GameObject>(Motes);
            if (prefab == null)
            {
                VespaPlugin.Log.LogWarning("memory item: no hive_drip_particles (borrow), no motes at the pop");
                return;
            }
            try
            {
                // Under an inactive holder the copy stays inactive in the hierarchy, so its
                // children are pruned and its systems reconfigured before any of them run.
                GameObject hold = new GameObject("hold");
                hold.SetActive(false);
                hold.transform.SetParent(transform, false);
                GameObject motes = Object.Instantiate(prefab, hold.transform);
                motes.name = "Vespa memory item: honey motes";
                // Active in itself but still inactive in the hierarchy until it is moved under the
                // active root.
                motes.SetActive(true);
                motes.transform.localPosition = Vector3.zero;
                motes.transform.localScale = Vector3.one;
                // Removes every direct child not named in MoteSystems; DestroyImmediate keeps the
                // next pass from seeing them.
                foreach (Transform child in motes.GetComponentsInChildren<Transform>(true))
                {
                    if (child != null && child.parent == motes.transform && Array.IndexOf(MoteSystems, child.name.Trim()) < 0)
                    {
                        Object.DestroyImmediate(child.gameObject);
                    }
                }
                StringBuilder made = new StringBuilder();
                foreach (Transform child in motes.GetComponentsInChildren<Transform>(true))
                {
                    if (child == null || child == motes.transform)
                    {
                        continue;
                    }
                    // Index into MoteSystems, which also picks the burst size from MoteCounts.
                    int index = Array.IndexOf(MoteSystems, child.name.Trim());
                    if (index < 0)
                    {
                        continue;
                    }
                    child.localPosition = Vector3.zero;
                    child.localRotation = Quaternion.identity;
                    child.localScale = Vector3.one;
                    // On the slot's layer, so the HUD camera draws the motes.
                    child.gameObject.layer = gameObject.layer;
                    ParticleSystem system = child.GetComponent<ParticleSystem>();
                    if ((object)system == null)
                    {
                        continue;
                    }
                    system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.MainModule settings = system.main;
                    settings.useUnscaledTime = true;
                    settings.loop = false;
                    // With looping off and a 0.1 s duration, the single burst at time 0 is the
                    // only emission.
                    settings.duration = 0.1f;
                    settings.startDelay = 0f;
                    // playOnAwake starts each system when the motes become active in the hierarchy
                    // at the reparent below.
                    settings.playOnAwake = true;
                    // World space leaves emitted motes where they were born while the root follows
                    // the slot.
                    settings.simulationSpace = ParticleSystemSimulationSpace.World;
                    settings.startSizeMultiplier *= rootScale * MoteSize;
                    settings.startLifetime = new ParticleSystem.MinMaxCurve(MoteLife.x, MoteLife.y);
                    settings.startSpeed = new ParticleSystem.MinMaxCurve(MoteSpeed.x * rootScale, MoteSpeed.y * rootScale);
                    // Falls back to 9.81 when gravity is near zero, so the division below stays
                    // finite.
                    float gravity = Mathf.Abs(Physics.gravity.y) > 0.01f ? Mathf.Abs(Physics.gravity.y) : 9.81f;
                    // The modifier multiplies gravity, and a negative value pushes up: at
                    // rootScale 1 and g 9.81, -2.8 × 4 / 9.81 = -1.14 to -1.71, an upward 11.2 to
                    // 16.8 units/s².
                    settings.gravityModifier = new ParticleSystem.MinMaxCurve(-MoteRise.x * rootScale * 4f / gravity, -MoteRise.y * rootScale * 4f / gravity);
                    ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
                    if (velocity.enabled)
                    {
                        velocity.xMultiplier *= rootScale;
                        velocity.yMultiplier *= rootScale;
                        // No z velocity keeps the motes in the screen plane.
                        velocity.zMultiplier = 0f;
                    }
                    ParticleSystem.LimitVelocityOverLifetimeModule limit = system.limitVelocityOverLifetime;
                    // A cap of 1000 with no dampening, so the module acts through its drag.
                    limit.enabled = true;
                    limit.limitMultiplier = 1000f;
                    limit.dampen = 0f;
                    limit.drag = MoteDrag;
                    limit.multiplyDragByParticleSize = false;
                    limit.multiplyDragByParticleVelocity = false;
                    ParticleSystem.ShapeModule shape = system.shape;
                    shape.enabled = true;
                    // Spawns across the whole sphere volume, since radiusThickness is 1.
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = MoteRadius;
                    shape.radiusThickness = 1f;
                    shape.rotation = Vector3.zero;
                    shape.scale = Vector3.one;
                    ParticleSystem.EmissionModule emission = system.emission;
                    // No steady rate; only the burst emits.
                    emission.rateOverTime = 0f;
                    emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, (short)MoteCounts[index]) });
                    ParticleSystemRenderer drawing = child.GetComponent<ParticleSystemRenderer>();
                    if ((object)drawing != null)
                    {
                        drawing.sortingLayerID = topLayer;
                        drawing.sortingOrder = MotesOverBlack ? blackOrder + 1 : blackOrder - 1;
                    }
                    made.Append(string.Format("{0} x{1}; ", child.name.Trim(), MoteCounts[index]));
                }
                // Moving the motes under the active root activates them, which starts the systems.
                motes.transform.SetParent(transform, false);
                Object.Destroy(hold);
                VespaPlugin.Log.LogInfo(string.Format("memory item: honey motes at {0:0.000} s ({1}sorting {2} {3}, {4} the black)", Time.unscaledTime - started, made, SortingLayer.IDToName(topLayer), MotesOverBlack ? blackOrder + 1 : blackOrder - 1, MotesOverBlack ? "over" : "under"));
            }
            catch (Exception e)
            {
                VespaPlugin.Log.LogWarning(string.Format("memory item: motes not made ({0})", e));
            }
        }

        private void Pop()
        {
            // Pop works once; later calls do nothing.
            if (popped)
            {
                return;
            }
            popped = true;
            if (animator == null)
            {
                return;
            }
            // Restarts the current state at normalized 0.768 and lets it run at FadeSpeed from
            // there.
            animator.Play(animator.GetCurrentAnimatorStateInfo(0).fullPathHash, 0, FadeEnd / ClipLength);
            animator.speed = FadeSpeed;
        }

        private void Update()
        {
            // After the pop the animator runs by itself.
            if (popped || animator == null)
            {
                return;
            }
            // Real time is capped at the hold, so between the hold's end and Held the pose stays
            // at clip 5.571; over the run-up the normalized time goes from 0.325 to 0.696.
            float clip = ClipAt(Mathf.Min(Time.unscaledTime - started, HoldSeconds));
            animator.Play(animator.GetCurrentAnimatorStateInfo(0).fullPathHash, 0, clip / ClipLength);
            float since = Time.unscaledTime - started;
            // At most one threshold is passed per frame.
            if (nextSoundLog < SoundLogAt.Length && since >= SoundLogAt[nextSoundLog])
            {
                nextSoundLog++;
                foreach (AudioSource sound in sounds)
                {
                    if (sound != null)
                    {
                        VespaPlugin.Log.LogInfo(string.Format("memory item: at {0:0.00} s (clip {1:0.00} s) {2} volume {3:0.00}, {4}", since, ClipAt(since), sound.gameObject.name.Trim(), sound.volume, sound.isPlaying ? "playing" : "not playing"));
                    }
                }
            }
        }

        public static void Stop(string why, bool soundsPlayOn = false)
        {
            if (current == null)
            {
                return;
            }
            VespaPlugin.Log.LogInfo(string.Format("memory item: lines stopped ({0}) at {1:0.000} s", why, Time.unscaledTime - current.started));
            if (soundsPlayOn)
            {
                current.LetSoundsPlayOn();
            }
            // current is nulled at once, so a Begin right after sees no effect; OnDestroy would
            // clear it only when the destroy happens later in the frame.
            Object.Destroy(current.gameObject);
            current = null;
        }

        public static void StopOnLoad(string why)
        {
            if (current == null)
            {
                return;
            }
            // Sounds are detached now, while the black itself stays until the scene change.
            current.LetSoundsPlayOn();
            VespaPlugin.Log.LogInfo("memory item: black held over the inventory's close until her memory is in (" + why + ")");
            UnityAction<Scene, Scene> handler = null;
            // Runs on every active-scene change: while the effect lives and the new scene is not
            // "Memory_Red" it waits; otherwise it unsubscribes and stops, which also clears the
            // handler when the effect was already stopped elsewhere.
            handler = (Scene _, Scene now) =>
            {
                if (now.name != "Memory_Red" && current != null)
                {
                    return;
                }
                SceneManager.activeSceneChanged -= handler;
                Stop(why, false);
            };
            SceneManager.activeSceneChanged += handler;
        }

        private void LetSoundsPlayOn()
        {
            GameObject holder = null;
            float longest = 0f;
            foreach (AudioSource sound in sounds)
            {
                // Only playing sources with a clip are carried, so sources Held has stopped are
                // left.
                if (sound == null || !sound.isPlaying || sound.clip == null)
                {
                    continue;
                }
                if (holder == null)
                {
                    holder = new GameObject("Vespa memory item: sounds playing on");
                    Object.DontDestroyOnLoad(holder);
                }
                // Every Animator above the source is turned off before the source is moved out.
                foreach (Animator parentAnimator in sound.GetComponentsInParent<Animator>())
                {
                    parentAnimator.enabled = false;
                }
                // Keeps its world position under the holder that survives loads.
                sound.transform.SetParent(holder.transform, true);
                // Remaining real seconds: a 4 s clip at 1 s with pitch 1.5 gives (4 - 1) / 1.5 = 2
                // s; pitch is floored at 0.01 to avoid dividing by zero.
                longest = Mathf.Max(longest, (sound.clip.length - sound.time) / Mathf.Max(0.01f, Mathf.Abs(sound.pitch)));
            }
            if (holder == null)
            {
                return;
            }
            VespaPlugin.Log.LogInfo(string.Format("memory item: sounds play on for {0:0.00} s", longest));
            holder.AddComponent<RealTimeEnd>().At = Time.unscaledTime + longest + 0.1f;
        }

        private void Build(GameObject prefab, Transform slot, Camera main, Camera hud)
        {
            this.slot = slot;
            this.main = main;
            this.hud = hud;
            started = Time.unscaledTime;
            // Distance of the main camera from the z = 0 plane; 38.1 is used when it is closer
            // than 1.
            float depth = Mathf.Abs(main.transform.position.z);
            if (depth < 1f)
            {
                depth = 38.1f;
            }
            float tanHalfFov = Mathf.Tan(main.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Half the HUD view's height at the slot: the orthographic size, or for a perspective
            // camera the slot's depth × tan(fov / 2).
            float hudHalfHeight = hud.orthographic ? hud.orthographicSize : Mathf.Abs(slot.position.z - hud.transform.position.z) * Mathf.Tan(hud.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Maps main-camera world units at that depth to HUD units: an orthographic size of 8.5
            // with a fov of 30 and depth 38.1 gives 8.5 / (38.1 × 0.268) = 0.833.
            rootScale = hudHalfHeight / (depth * tanHalfFov);
            int layer = slot.gameObject.layer;
            gameObject.layer = layer;
            SortingLayer[] sortingLayers = SortingLayer.layers;
            // An empty layer list gives id 0.
            topLayer = sortingLayers.Length != 0 ? sortingLayers[sortingLayers.Length - 1].id : 0;
            transform.position = slot.position;
            transform.localScale = new Vector3(rootScale, rootScale, 1f);

            // Same inactive-holder pattern as the motes, so the copy runs nothing until it is set
            // up.
            GameObject hold = new GameObject("hold");
            hold.SetActive(false);
            hold.transform.SetParent(transform, false);
            GameObject black = Object.Instantiate(prefab, hold.transform);
            black.name = Prefab;
            black.transform.localPosition = Vector3.zero;
            black.transform.localScale = Vector3.one;

            // These components are removed or switched off while the copy is still inactive.
            foreach (FollowTransform follow in black.GetComponentsInChildren<FollowTransform>(true))
            {
                Object.DestroyImmediate(follow);
            }
            foreach (CameraControlAnimationEvents cameraEvents in black.GetComponentsInChildren<CameraControlAnimationEvents>(true))
            {
                cameraEvents.IsActive = false;
            }
            foreach (CaptureAnimationEvent capture in black.GetComponentsInChildren<CaptureAnimationEvent>(true))
            {
                capture.SetMute(true);
            }

            StringBuilder heardLog = new StringBuilder();
            // FindObjectsOfTypeAll also sees inactive objects and assets; the first UI player with
            // a mixer group wins.
            foreach (AudioSource player in Resources.FindObjectsOfTypeAll<AudioSource>())
            {
                if (player != null && player.name.StartsWith("Audio Player UI") && player.outputAudioMixerGroup != null)
                {
                    uiGroup = player.outputAudioMixerGroup;
                    break;
                }
            }
            foreach (AudioSource sound in black.GetComponentsInChildren<AudioSource>(true))
            {
                // Unlisted sources are both muted and set to zero volume.
                if (Array.IndexOf(Heard, sound.gameObject.name.Trim()) < 0)
                {
                    sound.mute = true;
                    sound.volume = 0f;
                    continue;
                }
                // Fully 2D, so the source's position has no effect on what is heard.
                sound.spatialBlend = 0f;
                string before = sound.outputAudioMixerGroup != null ? sound.outputAudioMixerGroup.name : "none";
                if (uiGroup != null)
                {
                    sound.outputAudioMixerGroup = uiGroup;
                }
                heardLog.Append("[" + before + " > " + (sound.outputAudioMixerGroup != null ? sound.outputAudioMixerGroup.name : "none") + "] ");
                // Both the distance-driven low-pass components and the filters themselves are
                // turned off.
                foreach (LowPassDistance lowPass in sound.GetComponents<LowPassDistance>())
                {
                    lowPass.enabled = false;
                }
                foreach (AudioLowPassFilter filter in sound.GetComponents<AudioLowPassFilter>())
                {
                    filter.enabled = false;
                }
                sounds.Add(sound);
                heardLog.Append(sound.gameObject.name.Trim() + " (" + (sound.clip != null ? sound.clip.name : "no clip") + "); ");
            }
            if (heardLog.Length > 0)
            {
                VespaPlugin.Log.LogInfo(string.Format("memory item: heard: {0}", heardLog));
            }

            foreach (Transform child in black.GetComponentsInChildren<Transform>(true))
            {
                if (child != null && child != black.transform && Array.IndexOf(LeftOut, child.name.Trim()) >= 0)
                {
                    // DestroyImmediate keeps the scaling pass below from visiting removed
                    // children.
                    Object.DestroyImmediate(child.gameObject);
                }
            }

            StringBuilder scaleLog = new StringBuilder();
            foreach (Transform child in black.GetComponentsInChildren<Transform>(true))
            {
                // Every object of the copy, the root included, moves to the slot's layer before
                // the root is skipped.
                child.gameObject.layer = layer;
                if (child == black.transform)
                {
                    continue;
                }
                Vector3 position = child.localPosition;
                // Flattens depth: with depth 38.1, a child at z -8.1 sits 30 away, so its x, y and
                // scale grow by 1.27 and z becomes 0; at z 10 the ratio is 0.792; at 0.5 or closer
                // the ratio stays 1.
                float distance = depth + position.z;
                float ratio = distance > 0.5f ? depth / distance : 1f;
                child.localPosition = new Vector3(position.x * ratio, position.y * ratio, 0f);
                Vector3 scale = child.localScale;
                child.localScale = new Vector3(scale.x * ratio, scale.y * ratio, scale.z);
                // Total on-screen factor for this child, applied to particle size and speed.
                float seen = rootScale * ratio;
                ParticleSystem system = child.GetComponent<ParticleSystem>();
                if ((object)system != null)
                {
                    ParticleSystem.MainModule settings = system.main;
                    settings.startSizeMultiplier *= seen;
                    settings.startSpeedMultiplier *= seen;
                    ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
                    if (velocity.enabled)
                    {
                        velocity.xMultiplier *= seen;
                        velocity.yMultiplier *= seen;
                        velocity.zMultiplier *= seen;
                    }
                }
                // Exact name match with no trim, unlike the other name checks.
                if (child.name == "Vignette")
                {
                    vignette = child;
                    vignetteRatio = ratio;
                    vignetteDrawing = child.GetComponent<SpriteRenderer>();
                }
                scaleLog.Append(string.Format("{0} x{1:0.000}; ", child.name.Trim(), seen));
            }

            foreach (Renderer drawing in black.GetComponentsInChildren<Renderer>(true))
            {
                // Everything is lifted above the game's drawing while keeping layer order: order 5
                // on the default layer becomes 1005, and on any other layer 1105.
                bool raised = drawing.sortingLayerID != 0;
                drawing.sortingLayerID = topLayer;
                drawing.sortingOrder = 1000 + (raised ? 100 : 0) + drawing.sortingOrder;
                string drawingName = drawing.gameObject.name.Trim();
                if (drawingName == "Vignette" || drawingName == "White Blanker")
                {
                    blackOrder = Mathf.Min(blackOrder, drawing.sortingOrder);
                }
            }
            if (blackOrder == int.MaxValue)
            {
                blackOrder = 1000;
            }

            int systems = 0;
            foreach (ParticleSystem system in black.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Each system is visited separately, so children are not stopped here.
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule settings = system.main;
                settings.useUnscaledTime = true;
                float delay = settings.startDelay.mode == ParticleSystemCurveMode.Constant ? settings.startDelay.constant : 0f;
                float duration = settings.duration;
                // A non-looping system that ends before clip 2.6 would have emitted only in the
                // skipped part, so its emission is turned off.
                if (delay + duration <= RunUpFrom && !settings.loop)
                {
                    ParticleSystem.EmissionModule emission = system.emission;
                    emission.enabled = false;
                    systems++;
                }
                else
                {
                    // Retimes into real seconds: delay 3 and duration 2 give newDelay 0.08 and
                    // newEnd max(0.73, 5 / 3.714 = 1.35), so the new duration is 1.27; the 0.05
                    // floor keeps it positive.
                    float newDelay = RealAt(delay);
                    float newEnd = Mathf.Max(RealAt(delay + duration), (delay + duration) / Speed);
                    float newDuration = Mathf.Max(0.05f, newEnd - newDelay);
                    if (settings.startDelay.mode == ParticleSystemCurveMode.Constant)
                    {
                        // Curve-mode delays cannot be mapped point by point, so they are only
                        // divided by Speed.
                        settings.startDelay = new ParticleSystem.MinMaxCurve(newDelay);
                    }
                    else
                    {
                        settings.startDelayMultiplier /= Speed;
                    }
                    settings.duration = newDuration;
                    ParticleSystem.EmissionModule emission = system.emission;
                    ParticleSystem.MinMaxCurve rate = emission.rateOverTime;
                    // Only curve rates are warped; constant rates stay as they are.
                    if (rate.mode == ParticleSystemCurveMode.Curve)
                    {
                        emission.rateOverTime = new ParticleSystem.MinMaxCurve(rate.curveMultiplier, Warp(rate.curve, delay, duration, newDelay, newDuration));
                    }
                    else if (rate.mode == ParticleSystemCurveMode.TwoCurves)
                    {
                        emission.rateOverTime = new ParticleSystem.MinMaxCurve(rate.curveMultiplier, Warp(rate.curveMin, delay, duration, newDelay, newDuration), Warp(rate.curveMax, delay, duration, newDelay, newDuration));
                    }
                    systems++;
                }
            }

            animator = black.GetComponent<Animator>();
            if (animator != null)
            {
                animator.updateMode = AnimatorUpdateMode.UnscaledTime;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Speed 0 leaves the pose to the Play calls in Update.
                animator.speed = 0f;
            }
            // Reparenting under the active root activates the copy.
            black.transform.SetParent(transform, false);
            Object.Destroy(hold);
            foreach (ParticleSystem system in black.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Systems disabled above keep their emission off and are not started.
                if (system.emission.enabled)
                {
                    system.Simulate(ThreadsAhead, false, true, false);
                    system.Play(false);
                }
            }
            // Screen position of the slot, only for the log.
            Vector3 viewport = hud.WorldToViewportPoint(slot.position);
            VespaPlugin.Log.LogInfo(string.Format("memory item: lines begin on {0} at {1:0.000},{2:0.000} of the screen ({3}, layer {4}, sorting {5}, {6} systems, run-up over {7} s eased ^{8}, fade x{9:0.00} (whole {10:0.00} s after the pop); main fov {11:0.0} at {12:0.0}, inventory {13} half-height {14:0.00}, root x{15:0.000}; {16})", new object[] { slot.name, viewport.x, viewport.y, hud.name, layer, SortingLayer.IDToName(topLayer), systems, HoldSeconds, RampPower, FadeSpeed, FadeWhole, main.fieldOfView, depth, hud.orthographic ? "flat" : "deep", hudHalfHeight, rootScale, scaleLog }));
        }

        private void LateUpdate()
        {
            foreach (AudioSource sound in sounds)
            {
                if (sound != null)
                {
                    // Volume follows RumbleVolume on real time, reaching zero from 1.5 s.
                    sound.volume = RumbleVolume(Time.unscaledTime - started);
                }
            }
            // The effect follows the slot while it is active and otherwise stays where it last
            // was.
            if (slot != null && slot.gameObject.activeInHierarchy)
            {
                transform.position = slot.position;
            }
            if (!popped && vignette != null)
            {
                float eased = Ramp((Time.unscaledTime - started) / HoldSeconds);
                // Eased scale × the flattening ratio, remembered in vignetteSet so later frames
                // can tell whether the animator has written a new scale.
                vignette.localScale = vignetteSet = Vector3.Lerp(VignetteFrom, VignetteTo, eased) * vignetteRatio;
                if (vignetteDrawing != null)
                {
                    Color color = vignetteDrawing.color;
                    color.a = VignetteAlphaTo * eased;
                    vignetteDrawing.color = color;
                }
            }
            else if (vignette != null && vignette.localScale != vignetteSet)
            {
                Vector3 scale = vignette.localScale;
                vignette.localScale = vignetteSet = new Vector3(scale.x * vignetteRatio, scale.y * vignetteRatio, scale.z);
            }
            // Timeout at 1.5 + 2.429 / 3.714 + 8 = 10.154 real seconds; stopping keeps it from
            // firing twice.
            if (Time.unscaledTime - started > HoldSeconds + (ClipLength - FadeFrom) / Speed + 8f && !stopping)
            {
                stopping = true;
                VespaPlugin.Log.LogWarning("memory item: lines outlived their window (no way in followed); taken away");
                Stop("timeout", false);
            }
        }

        private static Camera HudFor(Transform slot)
        {
            Camera found = null;
            // Bit of the slot's layer in a culling mask.
            int mask = 1 << slot.gameObject.layer;
            foreach (Camera camera in Camera.allCameras)
            {
                if (camera != null && (camera.cullingMask & mask) != 0)
                {
                    // Among the cameras that draw the slot's layer, the one with the highest depth
                    // wins.
                    if (found == null || camera.depth > found.depth)
                    {
                        found = camera;
                    }
                }
            }
            // The game's HUD camera is the fallback when none matches.
            if (found == null && GameCameras.instance != null)
            {
                found = GameCameras.instance.hudCamera;
            }
            return found;
        }

        private void OnDestroy()
        {
            // Clears only when this is the current effect, so destroying an old effect leaves a
            // newer one in place.
            if (current == this)
            {
                current = null;
            }
        }

        /// <summary>
        /// Destroys its own object once Time.unscaledTime reaches At; used for the pop sounds and
        /// for sounds that play on.
        /// </summary>
        private sealed class RealTimeEnd : MonoBehaviour
        {
            public float At;

            private void Update()
            {
                if (Time.unscaledTime >= At)
                {
                    Object.Destroy(gameObject);
                }
            }
        }
    }
}
