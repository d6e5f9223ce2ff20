/*
 * Effects written as data. Each recipe is a JSON file, Recipes/<name>.json in the plug-in's
 * folder, read by Load at start-up; with the LiveRecipes setting on, Tick re-reads a file that has
 * changed, one at a time, so an effect can be tuned while the game runs. Play starts a recipe at a
 * transform, facing one way, and hands back its Player: an object that follows the transform,
 * starts each part at its delay, and ends after the recipe's life, when Stop is called, or when
 * the transform is gone.
 *
 * A recipe:  { "life": seconds (0 or none: until stopped), "follow": true, "linger": seconds,
 *              "parts": [ part, ... ] }
 * A part:    { "name": its object is "Recipe <name>", "delay": seconds, "at": [x, y] (x mirrored
 *              when facing left, both turned with BaseTurn),
 *              "spray": a Spray spec, "emit": a burst on start, "layer": a sorting layer name,
 *              "order": the sorting order (without "layer": an offset from the played-on
 *              object's own), "body": spray from the played-on object's drawing,
 *              "borrow": a game object to copy in (World.Borrow), "bundle": where Borrow finds it,
 *              "sound": a clip name, "pitch" and "volume": a number or a [min, max] pair,
 *              "shake": a camera shake's name }
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace BossKit.Core;

static class Recipe
{
    /// <summary>The folder under the plug-in's own that holds the recipe files.</summary>
    public const string Folder = "Recipes";

    /// <summary>Seconds between looks at the files while LiveRecipes is on.</summary>
    const float LookEvery = 0.5f;

    static string folder;
    static readonly Dictionary<string, JObject> recipes = new();
    static readonly Dictionary<string, DateTime> written = new();
    static readonly HashSet<string> warned = new();
    static float lookedAt = -LookEvery;

    /// <summary>Reads every recipe file in <paramref name="pluginDir"/>'s Recipes folder.</summary>
    public static void Load(string pluginDir)
    {
        folder = Path.Combine(pluginDir ?? "", Folder);
        recipes.Clear();
        written.Clear();
        if (!Directory.Exists(folder))
        {
            Kit.Log.LogWarning($"recipes: no folder {folder}; effects are left out");
            return;
        }
        foreach (var file in Directory.GetFiles(folder, "*.json"))
            Read(file);
        Kit.Log.LogInfo($"recipes: {recipes.Count} read from {folder}");
    }

    /// <summary>Reads one recipe file; a file that does not parse keeps the recipe it had.</summary>
    static bool Read(string file)
    {
        var name = Path.GetFileNameWithoutExtension(file);
        try
        {
            written[name] = File.GetLastWriteTimeUtc(file);
            var recipe = JObject.Parse(File.ReadAllText(file));
            recipes[name] = recipe;
            warned.Remove(name);
            Want(recipe);
            return true;
        }
        catch (Exception e) when (e is IOException || e is JsonException || e is UnauthorizedAccessException)
        {
            Kit.Log.LogError($"recipes: {name} not read: {e.Message}");
            return false;
        }
    }

    /// <summary>Asks ahead for the game objects a recipe borrows.</summary>
    static void Want(JObject recipe)
    {
        if (recipe["parts"] is not JArray parts) return;
        foreach (var p in parts)
            if (p is JObject part && (string)part["borrow"] is string borrow && (string)part["bundle"] is string bundle)
                World.Borrow.Ask<GameObject>(borrow, bundle);
    }

    /// <summary>
    /// Each frame: while LiveRecipes is on, looks at the files twice a second and re-reads the
    /// first one found changed (or new).
    /// </summary>
    public static void Tick()
    {
        if (folder == null || !Kit.LiveRecipes()) return;
        var now = Time.realtimeSinceStartup;
        if (now - lookedAt < LookEvery) return;
        lookedAt = now;
        if (!Directory.Exists(folder)) return;
        foreach (var file in Directory.GetFiles(folder, "*.json"))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            var at = File.GetLastWriteTimeUtc(file);
            if (written.TryGetValue(name, out var was) && was == at) continue;
            if (Read(file)) Kit.Log.LogInfo($"recipes: {name} re-read");
            return;
        }
    }

    /// <summary>
    /// Starts recipe <paramref name="name"/> at <paramref name="at"/>, facing right or left; null
    /// when the kit is off or there is no such recipe (said once).
    /// </summary>
    public static Player Play(string name, Transform at, bool facingRight)
    {
        if (name == null || at == null || !Kit.Enabled()) return null;
        if (!recipes.TryGetValue(name, out var recipe))
        {
            if (warned.Add(name)) Kit.Log.LogWarning($"recipes: no recipe {name}; left out");
            return null;
        }
        var go = new GameObject("Recipe " + name);
        go.transform.position = at.position;
        var player = go.AddComponent<Player>();
        player.Begin(name, recipe, at, facingRight);
        return player;
    }

    /// <summary>A number, or a random one between a [min, max] pair, or the fallback.</summary>
    static float Number(JToken t, float fallback)
    {
        if (t is JArray a && a.Count >= 2) return UnityEngine.Random.Range((float)a[0], (float)a[1]);
        if (t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer)) return (float)t;
        return fallback;
    }

    /// <summary>One playing of a recipe.</summary>
    public sealed class Player : MonoBehaviour
    {
        /// <summary>The effect's turn about z, in degrees: its parts' offsets and turned sprays follow it.</summary>
        public float BaseTurn;

        string recipeName;
        JObject recipe;
        Transform target;
        bool facingRight;
        bool follow;
        float life;
        float linger;
        float age;
        bool stopped;
        float endAt;
        readonly List<JObject> waiting = new();
        readonly List<Spray> sprays = new();
        readonly List<GameObject> borrowed = new();

        internal void Begin(string name, JObject spec, Transform at, bool right)
        {
            recipeName = name;
            recipe = spec;
            target = at;
            facingRight = right;
            follow = spec["follow"]?.ToObject<bool?>() ?? true;
            life = Mathf.Max(0f, spec["life"]?.ToObject<float?>() ?? 0f);
            linger = Mathf.Max(0f, spec["linger"]?.ToObject<float?>() ?? 1f);
            if (spec["parts"] is JArray parts)
                foreach (var p in parts)
                    if (p is JObject part) waiting.Add(part);
            Place();
            // Parts with no delay start at once, the frame the recipe is played.
            StartDue();
        }

        /// <summary>
        /// Ends the effect: sprays stop making particles, borrowed objects go, and the player
        /// goes once the particles made have had time to fade.
        /// </summary>
        public void Stop()
        {
            if (stopped) return;
            stopped = true;
            waiting.Clear();
            foreach (var s in sprays) if (s != null) s.Emitting = false;
            foreach (var b in borrowed) if (b != null) Destroy(b);
            borrowed.Clear();
            endAt = age + linger;
        }

        void Update()
        {
            age += Time.deltaTime;
            if (stopped)
            {
                if (age >= endAt) Destroy(gameObject);
                return;
            }
            // The object it was played on is gone: so is the effect.
            if (follow && target == null)
            {
                Stop();
                return;
            }
            StartDue();
            if (life > 0f && age >= life) Stop();
        }

        void LateUpdate()
        {
            if (!stopped) Place();
        }

        /// <summary>Onto the target (while following) and turned by BaseTurn.</summary>
        void Place()
        {
            if (follow && target != null) transform.position = target.position;
            transform.rotation = Quaternion.Euler(0f, 0f, BaseTurn);
        }

        void StartDue()
        {
            for (var i = 0; i < waiting.Count; i++)
            {
                var part = waiting[i];
                if ((part["delay"]?.ToObject<float?>() ?? 0f) > age) continue;
                waiting.RemoveAt(i--);
                try { StartPart(part); }
                catch (Exception e) { Kit.Log.LogError($"recipes: {recipeName}: a part failed: {e.Message}"); }
            }
        }

        void StartPart(JObject part)
        {
            var side = facingRight ? 1f : -1f;
            var name = (string)part["name"] ?? recipeName;
            var go = new GameObject("Recipe " + name);
            go.transform.SetParent(transform, false);
            if (part["at"] is JArray at && at.Count >= 2)
                go.transform.localPosition = new Vector3((float)at[0] * side, (float)at[1], 0f);
            var drawn = target != null ? target.GetComponent<Renderer>() : null;

            if (part["spray"] is JObject spec)
            {
                var order = part["order"]?.ToObject<int?>();
                int layer, sortOrder;
                if ((string)part["layer"] is string layerName)
                {
                    layer = SortingLayer.NameToID(layerName);
                    sortOrder = order ?? 0;
                }
                else
                {
                    layer = drawn != null ? drawn.sortingLayerID : 0;
                    sortOrder = (drawn != null ? drawn.sortingOrder : 0) + (order ?? 1);
                }
                var body = part["body"]?.ToObject<bool?>() ?? false;
                var spray = Spray.Make(go, spec, side, layer, sortOrder, body ? drawn : null);
                if (spray != null)
                {
                    sprays.Add(spray);
                    var emit = part["emit"]?.ToObject<int?>() ?? 0;
                    if (emit > 0) spray.Emit(emit);
                }
            }
            if ((string)part["borrow"] is string borrow)
            {
                var prefab = World.Borrow.Get<GameObject>(borrow);
                if (prefab == null)
                {
                    if (warned.Add(recipeName + "/" + borrow)) Kit.Log.LogWarning($"recipes: {recipeName}: {borrow} is not borrowed; left out");
                }
                else
                {
                    var copy = Instantiate(prefab);
                    copy.name = prefab.name;
                    copy.transform.SetParent(go.transform, false);
                    copy.transform.localPosition = Vector3.zero;
                    var s = copy.transform.localScale;
                    copy.transform.localScale = new Vector3(Mathf.Abs(s.x) * side, s.y, s.z);
                    copy.SetActive(true);
                    borrowed.Add(copy);
                }
            }
            if ((string)part["sound"] is string sound)
                Sound.Play(Sound.Pick(sound), go.transform.position, Number(part["pitch"], 1f), Number(part["volume"], 1f));
            if ((string)part["shake"] is string shake)
                Shake.Do(shake, target != null ? target.gameObject : go);
        }
    }
}
