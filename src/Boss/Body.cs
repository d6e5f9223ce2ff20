/*
 * Builds the boss body from code and pre-loads the assets the fight needs. Want requests the
 * animation library, the pooled prefabs, the hit-effect profile, the audio clips and a material
 * ahead of time. Spawn reads them back once loaded and throws if the library is absent, so Ready
 * is the check to make first. Spawn creates the object inactive under the arena's wave and adds
 * the sprite, animator, physics, collider, hit reactions, health and an empty "Control" PlayMaker
 * machine. It then hands the object to Wiring.Root and finally activates it. Private component
 * fields are written by name through Set.
 */
using System;
using BossKit.Core;
using BossKit.Fight;
using BossKit.World;
using BepInEx.Configuration;
using HarmonyLib;
using HutongGames.PlayMaker.Actions;
using Silksong.FsmUtil;
using UnityEngine;
using UnityEngine.Events;

namespace Vespa.Boss
{
    /// <summary>
    /// Her body, built from code: sprite and animator, physics, hit effects, health and the control machine.
    /// </summary>
    internal static class Body
    {
        /// <summary>
        /// Name given to the GameObject that Spawn creates.
        /// </summary>
        public const string ObjectName = "Vespa";
        public const string TitleKey = "Vespa";

        /// <summary>The Library key of her sheet.</summary>
        public const string LibraryName = "Vespa Boss Anim";

        /// <summary>The sound bundle her own voice lines are borrowed from.</summary>
        public const string SoundFile = "sfxstatic_assets_areamemoryareatutorial";

        /// <summary>Her feet's rest height over the floor.</summary>
        public const float FeetBelow = 2f;

        /// <summary>
        /// Profile cached across spawns, so once one lookup finds it, later spawns skip both
        /// lookups; while it stays null, each spawn searches again.
        /// </summary>
        static EnemyHitEffectsProfile hitProfile;

        /// <summary>
        /// Asks ahead of time for the assets the fight uses.
        /// </summary>
        public static void Want()
        {
            // Only requests are made here; Spawn fetches each asset back by the same name and
            // bundle, so a name changed on one side and not the other makes that lookup come back
            // null.
            BossKit.Core.Library.Ask(LibraryName);
            Borrow.Ask<GameObject>("Block Hit", "globalpoolprefabs_assets_all");
            Catcher.Ask();
            Borrow.Ask<GameObject>("Slash Impact R", "globalpoolprefabs_assets_all");
            Borrow.Ask<GameObject>("Dust Land Small R", "globalpoolprefabs_assets_all");
            Borrow.Ask<GameObject>("Dust Hit Med Down R", "globalpoolprefabs_assets_all");
            Borrow.Ask<EnemyHitEffectsProfile>("Unthreaded Enemy Hit Effect", "profiles");
            // Her own voice lines all come from the single SoundFile bundle.
            foreach (string line in new[] { "Vespa_attack_01", "Vespa_attack_02", "Vespa_attack_03", "Vespa_land", "Vespa_clash_voices", "Vespa_talk_01", "Vespa_talk_02", "Vespa_talk_03" })
            {
                Borrow.Ask<AudioClip>(line, SoundFile);
            }
            foreach (string evt in new[] { "lace_sword_01", "lace_sword_02", "lace_sword_03", "lace_horizontal_dash", "lace_back_or_forward_step_1", "lace_back_or_forward_step_2", "hornet_parry" })
            {
                Borrow.Ask<AudioClip>(evt, "sfxstatic_assets_laceboss");
            }
            Borrow.Ask<AudioClip>("mantis_lord_misc_jump_2", "sfxstatic_assets_areasong");
            Borrow.Ask<AudioClip>("grasshopper_slasher_dash_1", "sfxstatic_assets_areaclover");
            Borrow.Ask<AudioClip>("hornet_parry_prepare", "sfxstatic_assets_shared");
            Borrow.Ask<AudioClip>("sword_hit_reject", "sfxstatic_assets_shared");
            foreach (string evt in new[] { "phantom_throw_attack_throw", "phantom_needle_hit_wall", "phantom_throw_attack_dash", "phantom_throw_attack_grab", "phantom_teleport_out", "phantom_teleport_in" })
            {
                Borrow.Ask<AudioClip>(evt, "sfxstatic_assets_areaorgan");
            }
            // These clips live in different bundles, so each name is paired with its own bundle.
            foreach ((string name, string dir) in new (string, string)[] {
                ("hero_nail_art_cyclone_slash_short", "herosfxstatic_assets_all"),
                ("lace_little_spin_better", "sfxstatic_assets_laceboss"),
                ("silk_boss_needle_throw_1", "sfxstatic_assets_areacradle_"),
                ("silk_boss_needle_throw_2", "sfxstatic_assets_areacradle_"),
                ("lace_multi_slash", "sfxstatic_assets_laceboss"),
                ("clover_dancer_sword", "sfxstatic_assets_areacloverareacog"),
                ("seth_spin_attack", "sfxstatic_assets_seth"),
            })
            {
                Borrow.Ask<AudioClip>(name, dir);
            }
            foreach (string evt in new[] { "lace_sword_04", "lace_multi_stab", "lace_multi_slash_prepare" })
            {
                Borrow.Ask<AudioClip>(evt, "sfxstatic_assets_laceboss");
            }
            Borrow.Ask<AudioClip>("song_knight_spinning_sword_attack_sharpness_add_to_existing_sound", "sfxstatic_assets_areahangareasong");
            Borrow.Ask<AudioClip>("CD_memory_disappear", "sfxstatic_assets_areacloverareacog");
            Borrow.Ask<AudioClip>("hero_dash", "herosfxstatic_assets_all");
            Borrow.Ask<AudioClip>("shakra_land_normal", "sfxstatic_assets_mapper");
            Voice.Want();
            Borrow.Ask<Material>("Particle_generic_small_chunk", "materials_assets_shared");
        }

        /// <summary>
        /// Becomes true once the library can be fetched; until then Spawn throws.
        /// </summary>
        public static bool Ready => BossKit.Core.Library.Get(LibraryName) != null;

        public static GameObject Spawn(Arena arena)
        {
            // Fails loudly instead of building a body with no animations.
            var lib = BossKit.Core.Library.Get(LibraryName) ?? throw new InvalidOperationException("Vespa Boss Anim is not loaded");
            // Her starting drawing is the last frame of her Flourish clip.
            var flourish = lib.GetClipByName("Flourish") ?? throw new InvalidOperationException("her Flourish clip is missing");
            // Index Length - 1 picks the closing drawing of Flourish, which becomes her resting
            // stance.
            var stance = flourish.frames[flourish.frames.Length - 1];
            var go = new GameObject(ObjectName);
            // Built inactive so that Unity defers the Awake of each added component until
            // SetActive(true) below, after every field has been set.
            go.SetActive(false);
            go.layer = 11;
            go.transform.SetParent(arena.Wave, false);
            // Height = floor + 2 + 0.05; with a floor at 10 she starts at 12.05. With the box
            // below, her collider bottom sits 0.05 above the floor.
            go.transform.position = new Vector3(arena.PlaceX, arena.Floor + FeetBelow + 0.05f, 0.006f);

            Drawings.Reseat(stance.spriteCollection);
            tk2dBaseSprite.AddComponent<tk2dSprite>(go, stance.spriteCollection, stance.spriteId);
            var animator = go.AddComponent<tk2dSpriteAnimator>();
            animator.Library = lib;
            animator.playAutomatically = false;

            var body = go.AddComponent<Rigidbody2D>();
            body.bodyType = RigidbodyType2D.Dynamic;
            body.gravityScale = Settings.Gravity.Value;
            body.mass = 1f;
            body.freezeRotation = true;
            body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            // The BodyUnsmoothed setting turns Unity's interpolation off; otherwise her rendered
            // position is smoothed between physics steps.
            body.interpolation = Settings.BodyUnsmoothed.Value ? RigidbodyInterpolation2D.None : RigidbodyInterpolation2D.Interpolate;

            var box = go.AddComponent<BoxCollider2D>();
            box.size = BoxSize;
            box.offset = BoxOffset;

            go.AddComponent<HurtBox>();
            go.AddComponent<FloorCatch>();

            // FillNulls runs before any Set so that the fields not set here are filled first.
            Added.FillNulls(go.AddComponent<SpriteFlash>());
            var recoil = go.AddComponent<Recoil>();
            Added.FillNulls(recoil);
            // Knock-back speed comes from settings; recoil lasts 0.15 s, and IsUpBlocked stops
            // upward recoil.
            Set(recoil, "recoilSpeedBase", Settings.KnockBack.Value);
            Set(recoil, "recoilDuration", 0.15f);
            Set(recoil, "IsUpBlocked", true);

            var effects = go.AddComponent<EnemyHitEffectsRegular>();
            Added.FillNulls(effects);
            // Tries the borrowed copy first, then any loaded object with that exact name.
            hitProfile ??= Borrow.Get<EnemyHitEffectsProfile>("Unthreaded Enemy Hit Effect") ?? Find<EnemyHitEffectsProfile>("Unthreaded Enemy Hit Effect");
            if (hitProfile != null) Set(effects, "profile", hitProfile);
            else VespaPlugin.Log.LogWarning("body: no hit effect profile (Unthreaded Enemy Hit Effect): her hits flash only");
            Set(effects, "effectOrigin", new Vector3(0f, -0.3f, 0f));
            Set(effects, "sendDamageFlashEvent", true);

            HurtBox.MakeTouch(go);

            var health = go.AddComponent<HealthManager>();
            Added.FillNulls(health);
            health.hp = Settings.Health.Value;
            health.hasSpecialDeath = true;
            Set(health, "preventDeathAfterHero", true);
            Set(health, "enemyType", HealthManager.EnemyTypes.Regular);
            Set(health, "effectOrigin", new Vector3(0f, -0.2f, 0f));
            Set(health, "invulnerableTime", 0f);
            Set(health, "dontDropMeat", true);
            Set(health, "dontSendTinkToDamager", true);
            var block = Borrow.Get<GameObject>("Block Hit");
            // The prefab is assigned only when borrowed; otherwise the warning below is logged.
            if (block != null) Set(health, "blockHitPrefab", block);
            else VespaPlugin.Log.LogWarning("body: no Block Hit prefab borrowed: a blocked hit would throw; her guard stays off");
            var slash = Borrow.Get<GameObject>("Slash Impact R");
            if (slash != null) Set(health, "slashImpactPrefab", slash);
            // The needle scale setting is passed along to BossBody.NeedleScale.
            BossBody.NeedleScale(health, Settings.NeedleScale.Value);

            var fsm = go.AddComponent<PlayMakerFSM>();
            // Reset gives the freshly added machine default contents before it is named "Control",
            // the name Brain's log reports.
            fsm.Reset();
            fsm.FsmName = "Control";
            go.AddComponent<Motion>();
            go.AddComponent<PauseWithGame>();
            Wiring.Root(go, arena);

            // Play is called after activation, once the animator's deferred Awake has run.
            go.SetActive(true);
            animator.Play("Flourish");
            VespaPlugin.Log.LogInfo($"body: Vespa made from scratch at x {go.transform.position.x:0.0} (floor {arena.Floor:0.0}), health {health.hp}, {(hitProfile != null ? hitProfile.name : "no profile")}");
            return go;
        }

        /// <summary>
        /// Makes sure every clash event and the damaged-hero event on the given DamageHero exist.
        /// </summary>
        public static void FillEvents(DamageHero hurt)
        {
            // Each ??= creates only what is missing, so listeners already attached to an existing
            // event are kept.
            hurt.ClashEvents ??= new DamageHero.ClashEventsWrapper();
            hurt.ClashEvents.OnClashUp ??= new UnityEvent();
            hurt.ClashEvents.OnClashDown ??= new UnityEvent();
            hurt.ClashEvents.OnClashLeft ??= new UnityEvent();
            hurt.ClashEvents.OnClashRight ??= new UnityEvent();
            hurt.OnDamagedHero ??= new UnityEvent();
        }

        /// <summary>
        /// Reflection setter for fields by name; AccessTools.Field also finds non-public fields. A
        /// name that does not exist only logs a warning and leaves the target unchanged, while a
        /// value of the wrong type makes SetValue throw.
        /// </summary>
        public static void Set(object target, string field, object value)
        {
            var fieldInfo = AccessTools.Field(target.GetType(), field);
            if (fieldInfo == null)
            {
                VespaPlugin.Log.LogWarning($"body: no field {field} on {target.GetType().Name}");
                return;
            }
            fieldInfo.SetValue(target, value);
        }

        /// <summary>
        /// Scans every loaded object of type T, including assets not placed in a scene, and returns
        /// the first whose name matches exactly, or null.
        /// </summary>
        static T Find<T>(string name) where T : UnityEngine.Object
        {
            foreach (var loaded in Resources.FindObjectsOfTypeAll<T>())
            {
                if (loaded != null && loaded.name == name) return loaded;
            }
            return null;
        }

        /// <summary>
        /// Half height 1.45 with offset -0.55 gives a box from 2.0 below her pivot to 0.9 above it,
        /// so its bottom lines up with FeetBelow.
        /// </summary>
        public static readonly Vector2 BoxSize = new Vector2(1f, 2.9f);
        public static readonly Vector2 BoxOffset = new Vector2(0f, -0.55f);
    }
}
