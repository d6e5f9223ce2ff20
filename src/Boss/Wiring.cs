/*
 * Wires her fight into the game through static state. Bind must run first: it creates the setting
 * entries the other methods read, registers her Needolin texts and borrowed music, and applies the
 * game patches once per process. Build gives her body a Needolin speaker and keeps its text data
 * in a static field. The InOrder patch recognises that exact object and serves her lines in turn,
 * while SheetKeys lists her keys in the Song sheet. Root tags and clamps her body, the music
 * methods drive the game's audio manager by cue and mixer snapshot, and the picture methods build
 * sprites once and keep them.
 */
using System.Collections;
using BepInEx.Configuration;
using BossKit;
using BossKit.Phase;
using BossKit.World;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using static Vespa.Boss.Moves.Machinery;
using Vespa.Boss.Moves;

namespace Vespa.Boss
{
    internal static class Wiring
    {
        // Her Needolin texts: keys of her own in the game's "Song" sheet.
        public const string Sheet = "Song";
        public const string NeedolinKey = "VSP_NEEDOLIN";

        // Her win, saved as a persistent bool on her memory's scene record.
        private const string BeatenId = "Vespa Beaten (io.github.garlero.vespa)";

        private const bool NeedolinStartOver = true;

        /// <summary>
        /// Set once the patches and the memory entry are bound, so a later Bind call only rebinds
        /// settings and texts.
        /// </summary>
        private static bool patched;

        /// <summary>
        /// The text data Build made for her speaker. InOrder matches it by reference, so only this
        /// exact object gets her lines, and each new Build replaces it.
        /// </summary>
        private static LocalisedTextCollectionData hers;
        /// <summary>
        /// Index into NeedolinLines of the line served next; it wraps to 0 after the last.
        /// </summary>
        private static int nextLine;
        /// <summary>
        /// Holds what the last GetNewText call on the Needolin box passed as isFirst. InOrder reads
        /// it to decide between restarting and advancing.
        /// </summary>
        private static bool boxFirstAsk;

        /// <summary>
        /// False until Bind has created the entry, so rematch counts as off before set-up.
        /// </summary>
        public static bool Rematch => rematch != null && rematch.Value;
        private static ConfigEntry<bool> rematch;
        private static ConfigEntry<bool> music;
        private static ConfigEntry<bool> needolin;
        private const string MusicCueName = "Cloak Battle";
        private const string MusicClip = "Cloak Rescue";
        private static ConfigEntry<bool> needolinOnlyHers;
        private static ConfigEntry<bool> clamp;
        private static ConfigEntry<float> needolinRange;

        /// <summary>
        /// Binds her settings, borrows her music, sets her Needolin lines and her memory item,
        /// and applies her patches once.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // BepInEx hands back the existing entry for a section and key already bound, so a
            // repeated Bind keeps the stored values.
            rematch = config.Bind("3. Boss", "Rematch", true,
                "On: she can be fought again. Your win is still saved, but after you beat her she is back on every visit and the Hive Tile can still be used. " +
                "Off: beaten, she is gone for good on that save, like any boss: the Hive pocket is the memory's own again and the Hive Tile's use is greyed.");
            needolin = config.Bind("3. Boss", "NeedolinLines", true,
                "While Hornet plays her Needolin near her, her thoughts pop up in the Needolin's box, as Team Cherry's bosses' do. " +
                "Only the speech: she isn't affected physically and fights on.");
            needolinOnlyHers = config.Bind("3. Boss", "NeedolinOnlyHers", true,
                "On her visits the memory's own Needolin line (\"Watch... Wait... Pray...\") is switched off, so only her thoughts show " +
                "(with both, the game's box crossed them, garbled). Off: both.");
            // AcceptableValueRange holds the value between 2 and 30; BepInEx clamps a stored value
            // outside that range.
            needolinRange = config.Bind("3. Boss", "NeedolinRange", 8f, new ConfigDescription(
                "How near Hornet's Needolin must reach for her thoughts to show, in units (Lace 2 reacts within 8).",
                new AcceptableValueRange<float>(2f, 30f)));
            music = config.Bind("3. Boss", "Music", true,
                "Her fight plays Hornet's theme from the Slab's cloak battle (\"Cloak Rescue\", the game's \"Cloak Battle\" cue), from the battle's start until her death hit, " +
                "which silences it as Team Cherry's boss deaths do. " +
                "Off: the memory's own sound.");

            // Her music's clip and cue, borrowed from the game's bundles.
            Borrow.Ask<UnityEngine.AudioClip>(MusicClip, "sfxstatic_assets_areaslab_");
            // The cue is looked for in two bundles and the clip in one. StartMusic fetches the cue
            // later and warns and stays silent when it is missing.
            Borrow.Ask<MusicCue>(MusicCueName, "audiocuesdynamic_assets_areaslab_", "sfxstatic_assets_areaslab_");
            clamp = config.Bind("3. Boss", "ArenaClamp", true,
                "The game's own position clamp on her body, as every Team Cherry duelist has (Phantom's: x within his arena, y over its floor): " +
                "with her box off (a teleport, a pass through Hornet) she can't leave her room. " +
                "Off: only her walls and floor stop her.");

            // Her three lines are set on every Bind call, ahead of the once-only guard below.
            foreach (var line in NeedolinLines) Words.Set(Sheet, line.Key, line.Text);
            // A failed memory item set-up is logged and swallowed, so the patches and the rest of
            // the set-up still follow.
            try
            {
                Vespa.World.MemoryItem.Bind(config);
            }
            catch (System.Exception ex)
            {
                VespaPlugin.Log.LogError($"wiring: her memory item's set-up failed ({ex.GetType().Name}: {ex.Message}); the rest starts without it");
            }
            // The flag is set before patching, so a patch that fails is not retried on a later
            // call.
            if (patched) return;
            Vespa.World.Entry.Bind();
            patched = true;
            var harmony = new Harmony("io.github.garlero.vespa");
            // Each patch class is applied on its own. One that fails to match the game loses only
            // its own feature, with a warning, and the rest still patch.
            foreach (var type in new[] { typeof(Words), typeof(SheetKeys), typeof(InOrder), typeof(Vespa.World.MemoryItem.List), typeof(Vespa.World.MemoryItem.Greyed), typeof(Vespa.World.MemoryItem.FastTrip), typeof(Vespa.World.MemoryItem.Dot), typeof(Vespa.World.Entry.Deaths) })
            {
                try
                {
                    harmony.PatchAll(type);
                }
                catch (System.Exception ex)
                {
                    VespaPlugin.Log.LogWarning($"wiring: {type.Name} could not be patched ({ex.Message})");
                }
            }
            Vespa.World.MemoryItem.AddTo(ManagerSingleton<CollectableItemManager>.UnsafeInstance);
        }
        public static void Build(Kit k)
        {
            // No speaker is made when the setting is off, and a body that already has one keeps
            // it, so none is added twice.
            if (!needolin.Value || k.Self.GetComponent<NeedolinTextOwner>() != null) return;
            try
            {
                var speaker = k.Self.AddComponent<NeedolinTextOwner>();
                BossKit.Core.Added.FillNulls(speaker);
                // These fields are private, so they are set by reflection. A missing field makes
                // GetField return null and SetValue throw; the catch turns that into a warning,
                // and she has no lines.
                speaker.GetType().GetField("rangeCheck", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(speaker, NeedolinTextOwner.NeedolinRangeCheckTypes.CustomRange);
                speaker.GetType().GetField("customRange", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(speaker, needolinRange.Value);
                var text = new LocalisedTextCollectionField();
                // Her data names only the base key VSP_NEEDOLIN. The line keys actually shown come
                // from InOrder, which intercepts GetRandom on this very object.
                hers = new LocalisedTextCollectionData(new TeamCherry.Localization.LocalisedString(Sheet, NeedolinKey));
                text.GetType().GetField("customData", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(text, hers);
                speaker.GetType().GetField("text", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).SetValue(speaker, text);
            }
            catch (System.Exception ex)
            {
                VespaPlugin.Log.LogWarning($"wiring: her Needolin box could not be made ({ex.Message}); the Needolin shows nothing of hers");
            }
        }

        /// <summary>
        /// Switches off the memory's own Needolin boxes in the scene, so only hers play.
        /// </summary>
        public static void QuietRoomNeedolin(Scene scene)
        {
            // Does nothing when the setting is off, when Bind has not run yet, or for an invalid
            // scene.
            if (needolinOnlyHers == null || !needolinOnlyHers.Value || !scene.IsValid()) return;
            int off = 0;
            // The search includes inactive objects, so boxes on objects switched off at the time
            // are quieted as well.
            foreach (var root in scene.GetRootGameObjects())
                foreach (var line in root.GetComponentsInChildren<NeedolinTextOwner>(true))
                {
                    // Boxes already disabled are skipped, so the logged count holds only those
                    // this call switched off.
                    if (!line.enabled) continue;
                    // Her box is matched by object name only: any object named Vespa keeps its
                    // box.
                    if (line.gameObject.name == "Vespa") continue;          // hers, her box's own
                    line.enabled = false;
                    off++;
                }
            if (off > 0) VespaPlugin.Log.LogInfo($"wiring: the memory's own Needolin lines quieted ({off})");
        }

        public static void Root(UnityEngine.GameObject body, Arena arena)
        {
            // Assigning a tag Unity does not define throws, so a missing Boss tag is only logged
            // and the clamp still goes on.
            try { body.tag = "Boss"; }
            catch (System.Exception ex) { VespaPlugin.Log.LogWarning($"wiring: no \"Boss\" tag in this game ({ex.Message})"); }
            // Skipped when the setting is off or Bind has not run, and never added twice to one
            // body.
            if (clamp == null || !clamp.Value || body.GetComponent<ConstrainPosition>() != null) return;
            var c = body.AddComponent<ConstrainPosition>();
            // Half her box width comes off each side, so her whole box stays inside and not just
            // her centre. With a box 2 wide and a Nudge of 0.5, x runs from 849.45 + 0.5 + 1 =
            // 850.95 to 879.95 - 0.5 - 1 = 878.45.
            float half = Body.BoxSize.x * 0.5f;
            c.constrainX = true;
            c.xMin = 849.45f + Vespa.World.Room.Nudge + half;              // her room's own gap, her half in
            c.xMax = 879.95f - Vespa.World.Room.Nudge - half;
            c.constrainY = true;
            // Her centre may go no lower than 1.9 over the floor, so a floor at 10 gives 11.9. It
            // may go up to 300 over it.
            c.yMin = arena.Floor + 2f - 0.1f;                  // over her floor
            c.yMax = arena.Floor + 300f;                       // the top open
            if (c.OnConstrained == null) c.OnConstrained = new UnityEngine.Events.UnityEvent();
            VespaPlugin.Log.LogInfo($"wiring: her arena clamp x {c.xMin:0.00}-{c.xMax:0.00}, y over {c.yMin:0.00}");
        }
        // Her Needolin lines, in the order she speaks them.
        private static readonly (string Key, string Text)[] NeedolinLines =
        {
            ("VSP_NEEDOLIN_01", "Cease your weaving!"),
            ("VSP_NEEDOLIN_02", "Fight!"),
            ("VSP_NEEDOLIN_03", "Do you mock me, Child?"),
        };

        /// <summary>
        /// Gives direct access to the audio manager's private musicMixer field, which Snapshot uses
        /// to find mixes by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<AudioManager, AudioMixer> MusicMixer = AccessTools.FieldRefAccess<AudioManager, AudioMixer>("musicMixer");

        /// <summary>
        /// Cached sprites. DontDestroyOnLoad keeps them alive across scene loads, so the caches
        /// stay valid.
        /// </summary>
        private static UnityEngine.Sprite picture, icon;

        public const string IconAtlas = "Memory";
        public const string IconAtlasFile = "memory.spriteatlas";    // its packed file in the atlas bundle
        public const string IconSprite = "hive_scenery_0018_h";    // the memory's own hive art
        public const float IconLongSide = 1.45f;                   // the icon's long side, in units
        /// <summary>
        /// The scale her icon is drawn at when it stays the game's packed sprite (1 when cut to its own rectangle).
        /// </summary>
        public static float IconScale { get; private set; } = 1f;
        /// <summary>
        /// The fallback icon cut from her picture. It is kept apart from icon, so each later call
        /// still tries the atlas art first and switches to it once it is found.
        /// </summary>
        private static UnityEngine.Sprite head;

        /// <summary>
        /// The two prefixes share boxFirstAsk: the box's GetNewText records whether it is a first
        /// ask, and the next GetRandom on her data reads it.
        /// </summary>
        [HarmonyPatch]
        private static class InOrder
        {
            // The box's first ask starts her lines over from the first one.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(NeedolinMsgBox), "GetNewText")]
            private static void Ask(bool isFirst) { boxFirstAsk = isFirst; }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(LocalisedTextCollectionData), "GetRandom")]
            private static bool Line(LocalisedTextCollectionData __instance, ref TeamCherry.Localization.LocalisedString __result)
            {
                // Any other text collection runs the game's own GetRandom. Hers skips it by
                // returning false with the chosen key.
                if (!ReferenceEquals(__instance, hers)) return true;
                if (boxFirstAsk) nextLine = 0;
                int i = nextLine;
                __result = new TeamCherry.Localization.LocalisedString(Sheet, NeedolinLines[i].Key);
                nextLine = i + 1 < NeedolinLines.Length ? i + 1 : 0;
                return false;
            }
        }

        [HarmonyPatch]
        private static class SheetKeys
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(TeamCherry.Localization.Language), "GetKeys", new[] { typeof(string) })]
            private static void Keys(string __0, ref System.Collections.Generic.IEnumerable<string> __result)
            {
                // Only the Song sheet is touched, and a null result is left as it is.
                if (__0 != Sheet || __result == null) return;
                // The keys are copied into a list, and hers are appended only where missing, so a
                // key the game already lists is not doubled.
                var keys = new System.Collections.Generic.List<string>(__result);
                foreach (var line in NeedolinLines)
                    if (!keys.Contains(line.Key)) keys.Add(line.Key);
                __result = keys;
            }
        }
        public static bool Beaten()
        {
            var data = SceneData.instance;
            // Looked up under scene Memory_Red with her own ID. The result is false when no scene
            // data exists.
            return data != null && data.PersistentBools.GetValueOrDefault("Memory_Red", BeatenId);
        }
        public static void MarkBeaten()
        {
            var data = SceneData.instance;
            if (data == null) { VespaPlugin.Log.LogWarning("wiring: no scene data: her win not saved"); return; }
            // Saved with IsSemiPersistent false, as a lasting record on the Memory_Red scene.
            data.PersistentBools.SetValue(new PersistentItemData<bool>
            {
                SceneName = "Memory_Red",
                ID = BeatenId,
                Value = true,
                IsSemiPersistent = false
            });
            CollectableItemManager.IncrementVersion();
            VespaPlugin.Log.LogInfo($"wiring: beaten, saved on this save's Memory_Red record ({(Rematch ? "Rematch on: she'll be back" : "she won't be back")})");
        }

        /// <summary>
        /// Her item's icon: the hive art from the game's Memory atlas, or, without it, her head
        /// cut from her picture. Made once and kept.
        /// </summary>
        public static UnityEngine.Sprite Icon()
        {
            // Once a sprite has been made from the atlas, it is returned on every later call.
            if (icon != null) return icon;
            var atlas = Borrow.Get<UnityEngine.U2D.SpriteAtlas>(IconAtlas);
            Sprite sprite = atlas != null ? atlas.GetSprite(IconSprite) : null;
            string missing = atlas == null ? $"no atlas {IconAtlas}" : $"atlas {IconAtlas} has no {IconSprite}";
            if (sprite != null)
            {
                Rect rect = new Rect();
                // A tightly packed atlas sprite has no plain texture rectangle, so rect stays
                // zero-sized and the packed sprite is used as it is. A failing read is logged and
                // handled the same way.
                try { if (!sprite.packed || sprite.packingMode != SpritePackingMode.Tight) rect = sprite.textureRect; } catch (System.Exception ex) { VespaPlugin.Log.LogInfo($"wiring: {IconSprite} has no plain rectangle ({ex.Message})"); }
                if (rect.width > 0)
                {
                    // Pixels per unit are chosen so the long side spans IconLongSide units: a 290
                    // x 200 px rectangle gets 290 / 1.45 = 200 per unit and draws 1.45 units wide.
                    icon = Sprite.Create(sprite.texture, rect, new Vector2(0.5f, 0.5f), Mathf.Max(rect.width, rect.height) / IconLongSide);
                    IconScale = 1f;
                }
                else
                {
                    icon = sprite;                                       // the game's own sprite, drawn scaled to IconLongSide
                    // The scale brings the long side to IconLongSide units. A 290 px long side at
                    // 100 per unit is 2.9 units, so IconScale is 1.45 / 2.9 = 0.5. The 0.01 floor
                    // avoids dividing by zero for an empty sprite.
                    IconScale = IconLongSide / Mathf.Max(0.01f, Mathf.Max(sprite.rect.width, sprite.rect.height) / sprite.pixelsPerUnit);
                }
                icon.name = "Vespa Memory Icon";
                UnityEngine.Object.DontDestroyOnLoad(icon);
                VespaPlugin.Log.LogInfo($"wiring: her item's icon is {IconSprite} ({sprite.rect.width:0} x {sprite.rect.height:0} px, " +
                    (rect.width > 0 ? "its rectangle" : $"as packed, drawn x{IconScale:0.###}") + ")");
                return icon;
            }
            // Without atlas art, the head cut is made once and reused. With no picture at all,
            // there is no icon (null).
            if (head != null) return head;
            VespaPlugin.Log.LogWarning($"wiring: no {IconSprite} for her item's icon ({missing}); her head instead");
            var picture = Picture();
            if (picture == null) return null;
            var tex = picture.texture;
            // The cut is taken from the top of the texture, whose origin is bottom-left, and
            // shrinks for small images. A 400 x 300 picture gives 150 x 115 px at x 95, y 185; a
            // 200 x 100 one gives 105 x 100 at x 95, y 0.
            float headW = Mathf.Min(150f, tex.width - 95f), headH = Mathf.Min(115f, tex.height);
            var r = new Rect(Mathf.Min(95f, tex.width - headW), tex.height - headH, headW, headH);
            // Its long side is drawn 1.1 units.
            head = Sprite.Create(tex, r, new Vector2(0.5f, 0.5f), Mathf.Max(r.width, r.height) / 1.1f);
            head.name = "Vespa Memory Icon (her head)";
            UnityEngine.Object.DontDestroyOnLoad(head);
            return head;
        }

        // Her picture, read once and kept.
        public static UnityEngine.Sprite Picture()
        {
            // A null result is not kept, so a failed read is tried again on the next call.
            if (picture != null) return picture;
            return picture = Portrait();
        }

        // Her picture: her idle pose, read from the image embedded in the mod.
        private static UnityEngine.Sprite Portrait()
        {
            byte[] bytes = null;
            // Read in a loop because Stream.Read may return fewer bytes than asked for. A missing
            // resource leaves bytes null.
            try { using (var s = typeof(Wiring).Assembly.GetManifestResourceStream("Vespa.repaint.flourish_idle0008.png")) if (s != null) { bytes = new byte[s.Length]; int i = 0, n; while (i < bytes.Length && (n = s.Read(bytes, i, bytes.Length - i)) > 0) i += n; } }
            catch (System.Exception ex) { VespaPlugin.Log.LogWarning($"wiring: her picture could not be read ({ex.Message})"); }
            if (bytes == null) { VespaPlugin.Log.LogWarning("wiring: no picture for her"); return null; }
            // LoadImage replaces the 2 x 2 starting size with the image's own size.
            var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.RGBA32, false) { name = "Vespa Journal" };
            // An image that fails to load returns null without a warning.
            if (!UnityEngine.ImageConversion.LoadImage(tex, bytes)) return null;
            tex.filterMode = UnityEngine.FilterMode.Bilinear;
            UnityEngine.Object.DontDestroyOnLoad(tex);
            // The whole texture becomes the sprite, pivoted at its centre at 64 pixels per unit.
            var pic = UnityEngine.Sprite.Create(tex, new UnityEngine.Rect(0, 0, tex.width, tex.height), new UnityEngine.Vector2(0.5f, 0.5f), 64f); pic.name = "Vespa Journal"; 
            UnityEngine.Object.DontDestroyOnLoad(pic);
            return pic;
        }

        private static AudioMixerSnapshot Snapshot(string name)
        {
            var audio = GameManager.instance == null ? null : GameManager.instance.AudioManager;
            var mixer = audio == null ? null : MusicMixer(audio);
            // Null when the game manager, audio manager or mixer is missing, or when no snapshot
            // has that name. Callers then skip the mix change.
            return mixer == null ? null : mixer.FindSnapshot(name);
        }

        /// <summary>
        /// Her theme (on): the game's own battle cue and mix. The cue is a MusicCue asset
        /// borrowed from the game's bundles; the mix is an AudioMixerSnapshot looked up in the
        /// game's music mixer.
        /// </summary>
        public static void StartMusic()
        {
            if (!music.Value) return;
            var audio = GameManager.instance == null ? null : GameManager.instance.AudioManager;
            var cue = Borrow.Get<MusicCue>(MusicCueName);
            // A missing cue or audio manager leaves the fight silent with a warning.
            if (audio == null || cue == null)
            {
                VespaPlugin.Log.LogWarning("wiring: her music (Cloak Battle) was not loaded; the fight is silent");
                return;
            }
            // The cue is applied, then the Normal mix at once. Without a Normal snapshot only the
            // cue changes.
            audio.ApplyMusicCue(cue, 0f, 0f, false);
            var snapshot = Snapshot("Normal");
            if (snapshot != null) audio.ApplyMusicSnapshot(snapshot, 0f, 0f);
            VespaPlugin.Log.LogInfo($"wiring: her music: {cue.name} (Cloak Rescue), mix Normal");
        }

        /// <summary>
        /// Fades the music Hornet came with to the Silent mix over two seconds, on her way into
        /// the memory.
        /// </summary>
        public static void FadeOutForMemory()
        {
            // Runs whatever the Music setting says, since it fades the music Hornet brings with
            // her and not her own theme.
            var audio = GameManager.instance == null ? null : GameManager.instance.AudioManager;
            var silent = audio == null ? null : Snapshot("Silent");
            if (silent == null) { VespaPlugin.Log.LogWarning("wiring: no Silent music mix; the music Hornet came with plays on into her memory"); return; }
            // Only the mix goes silent over 2 s; the cue itself is not cleared here.
            audio.ApplyMusicSnapshot(silent, 0f, 2f);
            VespaPlugin.Log.LogInfo($"wiring: the music Hornet came with ({(audio.CurrentMusicCue != null ? audio.CurrentMusicCue.name : "none")}) faded out over 2 s, into her memory");
        }

        /// <summary>
        /// Her theme's end (on): the Silent mix at once, then the cue cleared a moment later.
        /// </summary>
        public static void StopMusic()
        {
            if (!music.Value) return;
            var audio = GameManager.instance == null ? null : GameManager.instance.AudioManager;
            // Only her own cue is stopped, matched by name, so other music playing at her death
            // hit is left alone.
            if (audio == null || audio.CurrentMusicCue == null || audio.CurrentMusicCue.name != MusicCueName) return;   // only her own cue
            var silent = Snapshot("Silent");
            // The mix drops to Silent within 0.1 s, and ClearAfter clears the cue 0.5 s later.
            if (silent != null) audio.ApplyMusicSnapshot(silent, 0f, 0.1f);
            Runner.Run(ClearAfter(audio, 0.5f));
            VespaPlugin.Log.LogInfo("wiring: her music silenced (her death hit)");
        }

        /// <summary>
        /// The cue name is checked again after the wait, so music that started in the meantime is
        /// not cleared.
        /// </summary>
        private static IEnumerator ClearAfter(AudioManager audio, float seconds)
        {
            yield return new UnityEngine.WaitForSeconds(seconds);
            if (audio != null && audio.CurrentMusicCue != null && audio.CurrentMusicCue.name == MusicCueName) audio.StopAndClearMusic();
        }
    }
}
