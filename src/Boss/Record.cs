/*
 * Keeps per-save fight records as persistent ints in SceneData, filed under the arena scene. Begin
 * raises the saved attempt count, hooks the hero's damage event to count hits, and runs Tick,
 * which adds unpaused time and ends the attempt without a win if the scene changes. Won stores the
 * first clear and any new best. Text renders both as TextMeshPro rich text, calling Ready to find
 * the heading font, separator and divider sprite from the live inventory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMProOld;
using UnityEngine;

namespace Vespa.Boss;

/// <summary>
/// Counts attempts at the fight in the save, times them and counts hits taken, and keeps the first
/// clear and the best attempt; renders them as styled text for the inventory.
/// </summary>
internal static class Record
{
    /// <summary>
    /// This suffix is appended to every ID so these entries stay apart from other values saved
    /// under the same scene.
    /// </summary>
    private const string Mod = " (io.github.garlero.vespa)";
    private const string Attempts = "Vespa Attempts" + Mod;
    private const string FirstAttempt = "Vespa First Clear Attempt" + Mod;
    private const string FirstHits = "Vespa First Clear Hits" + Mod;
    private const string FirstMs = "Vespa First Clear Ms" + Mod;
    private const string BestAttempt = "Vespa Best Attempt" + Mod;
    private const string BestHits = "Vespa Best Hits" + Mod;
    private const string BestMs = "Vespa Best Ms" + Mod;

    /// <summary>
    /// Every value is saved under this scene name, and Tick treats leaving this scene as the end of
    /// the attempt.
    /// </summary>
    private const string Scene = "Memory_Red";

    public const string Gold = "#ECCA7A";
    public const string TitleFont = "TrajanPro-Bold SDF";
    public const string DividerSprite = "Inv_0017_divider";
    public const string DividerAsset = "VespaRecordDivider";

    private static bool running;
    private static int attempt;
    private static int hits;
    private static int visit;
    private static float seconds;
    private static HeroController hooked;

    private const int HeadingSize = 62;
    private const int DividerSize = 60;
    private const float DividerEms = 5.3f;

    private static bool tried;
    /// <summary>
    /// Ready searches at most once per frame; tried turns true once a body font is found, even if
    /// the later steps fail.
    /// </summary>
    private static int lastTry = -1;
    private static bool titleReady;
    private static bool dividerReady;
    private static string sep = "   ";

    private static readonly FieldInfo DescriptionText =
        AccessTools.Field(typeof(InventoryItemManager), "descriptionText");

    /// Starts counting an attempt: bumps the saved count, resets hits and time, and watches the hero.
    public static void Begin()
    {
        if (SceneData.instance is null)
        {
            VespaPlugin.Log.LogWarning("record: no scene data: this attempt isn't counted");
            return;
        }
        // Get returns 0 when nothing is stored, so the first attempt is numbered 1.
        attempt = Get(Attempts) + 1;
        Set(Attempts, attempt);
        hits = 0;
        seconds = 0f;
        running = true;
        Hook();
        // Each Tick receives its own visit number, so an earlier coroutine stops once a newer
        // Begin moves visit on and time is never added twice.
        BossKit.World.Runner.Run(Tick(++visit));
        VespaPlugin.Log.LogInfo($"record: attempt {attempt} begins");
    }

    private static void Hook()
    {
        // Unhooking first keeps Hit from being subscribed twice when Begin runs again.
        Unhook();
        hooked = HeroController.instance;
        if (hooked != null) hooked.OnTakenDamage += Hit;
    }

    private static void Unhook()
    {
        if (hooked != null) hooked.OnTakenDamage -= Hit;
        hooked = null;
    }

    private static void Hit()
    {
        if (!running) return;
        hits++;
        VespaPlugin.Log.LogInfo($"record: Hornet hit ({hits} this attempt, at {seconds:0.00} s)");
    }

    /// Adds unpaused time while the attempt runs; leaving the arena ends it without a win.
    private static IEnumerator Tick(int thisVisit)
    {
        while (running && thisVisit == visit)
        {
            GameManager gm = GameManager.instance;
            if (gm == null || gm.sceneName != Scene)
            {
                running = false;
                Unhook();
                VespaPlugin.Log.LogInfo($"record: attempt {attempt} ended without a win ({hits} hits, {seconds:0.00} s)");
                yield break;
            }
            // Unscaled time ignores time-scale changes, and paused frames are skipped.
            if (!gm.isPaused) seconds += Time.unscaledDeltaTime;
            yield return null;
        }
    }

    /// The fight was won: saves the first clear if there is none yet, and the best if this beats it
    /// (fewer hits, or as few in less time).
    public static void Won()
    {
        if (!running) return;
        running = false;
        Unhook();
        // For example, 83.4567 s becomes 83457 ms.
        int ms = Mathf.RoundToInt(seconds * 1000f);
        string note = "";
        if (Get(FirstAttempt) <= 0)
        {
            Set(FirstAttempt, attempt);
            Set(FirstHits, hits);
            Set(FirstMs, ms);
            note += ", the first clear";
        }
        int bestAttempt = Get(BestAttempt);
        int bestHits = Get(BestHits);
        int bestMs = Get(BestMs);
        // For example, against a best of 2 hits in 90000 ms, 2 hits in 85000 ms or 1 hit in any
        // time replaces it. With no best saved, any win replaces it.
        if (bestAttempt <= 0 || hits < bestHits || (hits == bestHits && ms < bestMs))
        {
            Set(BestAttempt, attempt);
            Set(BestHits, hits);
            Set(BestMs, ms);
            note += ", the best";
        }
        CollectableItemManager.IncrementVersion();
        VespaPlugin.Log.LogInfo($"record: attempt {attempt} won: {hits} hits, {Clock(ms)} ({ms} ms){note}");
    }

    private static int Shown(string id) => Get(id);

    private static int Get(string id)
    {
        SceneData data = SceneData.instance;
        if (data is null) return 0;
        return data.PersistentInts.GetValueOrDefault(Scene, id);
    }

    private static void Set(string id, int value)
    {
        SceneData.instance?.PersistentInts.SetValue(new PersistentItemData<int>
        {
            SceneName = Scene,
            ID = id,
            Value = value,
            IsSemiPersistent = false
        });
    }

    private static string Clock(int ms)
    {
        // For example, 83457 ms gives 83 s and "1:23". Negative values clamp to 0, and minutes are
        // not split into hours, so 3700 s gives "61:40".
        int s = Mathf.Max(0, ms) / 1000;
        return $"{s / 60}:{s % 60:00}";
    }

    private static string Hits(int n)
    {
        switch (n)
        {
            case 1: return "1 hit";
            case 0: return "Hitless";
        }
        return $"{n} hits";
    }

    /// The record section, or null before the first clear.
    public static string Text()
    {
        int first = Shown(FirstAttempt);
        // Returns null until a first clear is saved.
        if (first <= 0) return null;
        int best = Shown(BestAttempt);
        int bestHits = Shown(BestHits);
        Ready();
        string d = sep;
        string firstLine = $"Attempt {first}{d}{Hits(Shown(FirstHits))}{d}{Clock(Shown(FirstMs))}";
        string bestLine = $"Attempt {best}{d}{Hits(bestHits)}{d}{Clock(Shown(BestMs))}";
        // The best line turns gold only when it was hitless.
        if (bestHits == 0) bestLine = "<color=" + Gold + ">" + bestLine + "</color>";
        // Without the divider sprite, a blank line separates the two sections.
        string divider = dividerReady
            ? $"<size={DividerSize}%><sprite=\"{DividerAsset}\" index=0></size>\n"
            : "\n";
        return "<align=center>" + Heading("FIRST CLEAR") + "\n" + firstLine + "\n" + divider
            + Heading("BEST ATTEMPT") + "\n" + bestLine + "</align>";
    }

    private static string Heading(string text)
    {
        if (!titleReady)
            return $"<size={HeadingSize}%><color=#AFAFAF><cspace=0.12em>{text}</cspace></color></size>";
        return $"<font=\"{TitleFont}\"><size={HeadingSize}%><color=#AFAFAF><cspace=0.12em>{text}</cspace></color></size></font>";
    }

    /// Once per frame until it succeeds: finds the inventory's description font, then the heading font,
    /// the divider sprite and whether the font has a middle dot for the separator.
    private static void Ready()
    {
        if (tried || Time.frameCount == lastTry) return;
        lastTry = Time.frameCount;
        TextMeshPro description = null;
        foreach (InventoryItemManager manager in UnityEngine.Object.FindObjectsByType<InventoryItemManager>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            TextMeshPro text = DescriptionText?.GetValue(manager) as TextMeshPro;
            // The null check is written twice: once for the reference itself and once for Unity's
            // destroyed-object equality.
            if (text is not null && text != null)
            {
                description = text;
                break;
            }
        }
        TMP_FontAsset body = description != null ? description.font : null;
        // tried stays false here, so the search repeats on a later frame until an inventory
        // description exists.
        if (body == null) return;
        // tried is set before the try, so if anything throws, the fallback looks stay for the rest
        // of the session.
        tried = true;
        try
        {
            // With this glyph present, the separator becomes a spaced dot instead of three spaces.
            if (body.characterDictionary != null && body.characterDictionary.ContainsKey(183))
                sep = "  ·  ";
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (font == null || font.name != TitleFont) continue;
                // A font with no hash gets one computed from its name before it is registered.
                if (font.hashCode == 0) font.hashCode = TMP_TextUtilities.GetSimpleHashCode(font.name);
                MaterialReferenceManager.AddFontAsset(font);
                titleReady = true;
                break;
            }
            dividerReady = MakeDivider(body);
            VespaPlugin.Log.LogInfo("record: the section's looks: lines in " + body.name
                + ", headings " + (titleReady ? "in TrajanPro-Bold SDF" : "in the lines' font (TrajanPro-Bold SDF not found)")
                + ", divider " + (dividerReady ? DividerSprite : "none (Inv_0017_divider not found)")
                + ", separator " + (sep.Trim().Length > 0 ? "a middle dot" : "spaces"));
        }
        catch (Exception e)
        {
            VespaPlugin.Log.LogWarning("record: the section's looks fell back (" + e.Message + ")");
        }
    }

    /// Builds (or refreshes) a sprite asset holding the inventory's divider, sized to the body font.
    private static bool MakeDivider(TMP_FontAsset body)
    {
        Sprite sprite = null;
        Color tint = new Color(1f, 1f, 1f, 0f);
        foreach (SpriteRenderer r in UnityEngine.Object.FindObjectsByType<SpriteRenderer>(
                     FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (r != null && r.sprite != null && r.sprite.name == DividerSprite)
            {
                // Among renderers showing the divider, the most opaque one supplies the tint; its
                // alpha is then forced to 1.
                if (sprite == null || r.color.a > tint.a)
                {
                    sprite = r.sprite;
                    tint = r.color;
                }
            }
        }
        tint.a = 1f;
        if (sprite == null)
        {
            // As a fallback, any loaded sprite with that name is used, untinted white.
            foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (s != null && s.name == DividerSprite)
                {
                    sprite = s;
                    tint = Color.white;
                    break;
                }
            }
        }
        if (sprite == null) return false;

        Rect rect = sprite.textureRect;
        Shader shader = Shader.Find("TextMeshPro/Sprite") ?? Shader.Find("Sprites/Default");
        // With no usable shader or an empty sprite rect, no divider is built and the section uses
        // a blank line instead.
        if (shader == null || rect.width <= 0f || rect.height <= 0f) return false;

        FaceInfo face = body.fontInfo;
        float width = rect.width;
        float height = rect.height;
        float size = 0.6f;
        // For example, with PointSize 60, Ascender 50 and a 400×20 sprite: scale =
        // 5.3/0.6×60×20/(400×50) ≈ 0.53, unit = 50/20×0.53 ≈ 1.325, and yOffset ≈
        // 0.33/0.6×60/1.325 + 10 − Baseline ≈ 34.9 − Baseline.
        float scale = DividerEms / size * face.PointSize * height / (width * face.Ascender);
        float unit = face.Ascender / height * scale;
        TMP_Sprite entry = new TMP_Sprite
        {
            id = 0,
            name = DividerSprite,
            hashCode = TMP_TextUtilities.GetSimpleHashCode(DividerSprite),
            sprite = sprite,
            x = rect.x,
            y = rect.y,
            width = width,
            height = height,
            xOffset = 0f,
            xAdvance = width,
            scale = scale,
            pivot = new Vector2(0.5f, 0.5f),
            yOffset = 0.33f / size * face.PointSize / unit + height / 2f - face.Baseline
        };

        int hash = TMP_TextUtilities.GetSimpleHashCode(DividerAsset);
        // An already registered asset with a material is reused and refreshed, so repeated builds
        // do not register duplicates; only a new asset is registered and kept across scene loads.
        bool exists = MaterialReferenceManager.TryGetSpriteAsset(hash, out TMP_SpriteAsset existing)
            && existing != null && existing.material != null;
        TMP_SpriteAsset asset = exists ? existing : ScriptableObject.CreateInstance<TMP_SpriteAsset>();
        Material material = exists ? asset.material : new Material(shader);
        material.shader = shader;
        material.name = DividerAsset;
        material.mainTexture = sprite.texture;
        material.color = tint;
        // DontUnloadUnusedAsset keeps the material and asset alive through
        // Resources.UnloadUnusedAssets.
        material.hideFlags = HideFlags.DontUnloadUnusedAsset;
        asset.name = DividerAsset;
        asset.hideFlags = HideFlags.DontUnloadUnusedAsset;
        asset.spriteSheet = sprite.texture;
        asset.spriteInfoList = new List<TMP_Sprite> { entry };
        asset.material = material;
        asset.hashCode = hash;
        asset.materialHashCode = hash;
        if (!exists)
        {
            UnityEngine.Object.DontDestroyOnLoad(asset);
            MaterialReferenceManager.AddSpriteAsset(hash, asset);
        }
        return true;
    }
}
