/*
 * Plays hit feedback at the hero's current position. Contact and ContactStrike combine sound
 * clips, a pooled effect and a voice from a clip table. Spawn and Voice resolve assets by name and
 * cache them in static dictionaries. Now and HurtNow evaluate animators at zero time so a fresh
 * effect shows its pose immediately. OnHer filters the pool's spawned copies of a prefab down to
 * those at one spot.
 */
using System.Collections.Generic;
using BossKit;
using BossKit.Core;
using BossKit.World;
using UnityEngine;

namespace Vespa.Boss;

// The hit effects and sounds laid on the hero as she is struck through a multi hit:
// the damage sound, the health hit effect, Hornet's wound voice and the stab sounds,
// all laid where the hero stands.
internal static class MultiHit
{
    // Prefabs are found by name and kept; a name that was not found is looked up again
    // the next time it is asked for.
    private static readonly Dictionary<string, GameObject> prefabs = new();
    /// <summary>
    /// Single list reused by every OnHer call, so a caller keeping it sees it refilled by the next
    /// call.
    /// </summary>
    private static readonly List<GameObject> live = new();

    public static GameObject Spawn(string name, Vector3 at)
    {
        if (!prefabs.TryGetValue(name, out GameObject prefab) || prefab == null)
        {
            // what the pool holds under this name
            prefab = null;
            // Pool entries are searched first, and the first name match wins.
            foreach ((GameObject go, _) in ObjectPool.EnumerateAllPooledCounts())
                if (go != null && go.name == name) { prefab = go; break; }

            // else a loaded object of that name that stands in no scene and has no parent
            if (prefab == null)
                foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                    if (go != null && go.name == name)
                        if (!go.scene.IsValid() && go.transform.parent == null) { prefab = go; break; }

            // A miss is cached as null. The null check above then searches again and logs a
            // warning on each request for that name.
            prefabs[name] = prefab;
            if (prefab == null) Kit.Log.LogWarning($"multi hit: no \"{name}\" to spawn");
        }

        // Returns null when nothing was found; Now accepts null.
        return prefab != null ? ObjectPool.Spawn(prefab, at) : null;
    }

    // Evaluate an effect's animator at once, so it shows its pose the frame it appears.
    public static void Now(GameObject go)
    {
        if (go == null) return;
        Animator an = go.GetComponent<Animator>();
        // Update(0f) evaluates the current state without advancing time.
        if (an != null && an.isActiveAndEnabled) an.Update(0f);
    }

    // Evaluate the animators of the hero's take-hit effects standing on her, so they
    // show the frame they appear.
    public static void HurtNow(HeroController hero)
    {
        GameObject pfx = hero.takeHitSingleEffectPrefab;
        if (pfx == null) return;

        // Matches copies by the hero's position at this call, so effects spawned elsewhere or
        // already moved are skipped.
        foreach (GameObject go in OnHer(pfx, hero.transform.position))
            foreach (Animator an in go.GetComponentsInChildren<Animator>())
                if (an.isActiveAndEnabled) an.Update(0f);
    }

    // The spawned copies of that prefab standing on that spot; the list is shared and
    // refilled on each call.
    public static List<GameObject> OnHer(GameObject prefab, Vector3 at)
    {
        ObjectPool.GetSpawned(prefab, live, false);
        // Keeps copies within 0.1 units: the squared distance limit is 0.01. The cast to Vector2
        // ignores z.
        live.RemoveAll(go => go == null || ((Vector2)(go.transform.position - at)).sqrMagnitude >= 0.01f);
        return live;
    }

    private static void Clip(string name, Vector3 at, float pitch, float volume = 1f)
    {
        // A borrowed clip of that name is tried first, then Sound.Loaded. If both give null,
        // nothing plays.
        AudioClip clip = Borrow.Get<AudioClip>(name) ?? Sound.Loaded(name);
        if (clip != null) Sound.Play(clip, at, pitch, volume);
    }

    // Voice tables are found by name and kept; one not found is looked up again the
    // next time it is asked for.
    private static readonly Dictionary<string, RandomAudioClipTable> tables = new();

    private static void Voice(string table, Vector3 at)
    {
        if (!tables.TryGetValue(table, out RandomAudioClipTable tab) || tab == null)
        {
            tab = Borrow.Get<RandomAudioClipTable>(table);

            // else a loaded table of that name
            if (tab == null)
                foreach (RandomAudioClipTable t in Resources.FindObjectsOfTypeAll<RandomAudioClipTable>())
                    if (t != null && t.name == table) { tab = t; break; }

            // Misses are cached as null and looked up again, as with prefabs.
            tables[table] = tab;
            if (tab == null) Kit.Log.LogWarning($"multi hit: no voice table \"{table}\"");
        }

        AudioClip clip = tab != null ? tab.SelectClip(true) : null;
        // Pitch and volume come from the table, not from the caller.
        if (clip != null) Sound.Play(clip, at, tab.SelectPitch(), tab.SelectVolume());
    }

    // A hit on the hero: the damage sound, the health hit effect, her voice and the
    // stab sound, laid on her.
    public static void Contact(HeroController hero)
    {
        Vector3 at = hero.transform.position;
        Clip("hero_damage", at, 1.2f);
        // Each effect lands at the same captured position, even if the hero moves while they are
        // made.
        Now(Spawn("standard_health_hit", at));
        Voice("Wound Hornet Voice", at);
        Clip("lace_multi_stab_hornet_damaging", at, 1.5f);
    }

    // A hit on the hero without the voice and the stab sound.
    public static void ContactStrike(HeroController hero)
    {
        Vector3 at = hero.transform.position;
        Clip("hero_damage", at, 1.2f);
        Now(Spawn("standard_health_hit", at));
    }

    // the slash effect laid on the hero
    public static void Slash(HeroController hero)
    {
        Spawn("Thread Sphere Slash", hero.transform.position);
    }

    // the last hit's own sample
    public static void Final(HeroController hero)
    {
        Clip("lace_multi_stab_hornet_damaging_final_hit", hero.transform.position, 1f);
    }

    /// <summary>
    /// Same sample as above at a caller-chosen volume.
    /// </summary>
    public static void Final(HeroController hero, float volume)
    {
        Clip("lace_multi_stab_hornet_damaging_final_hit", hero.transform.position, 1f, volume);
    }
}
