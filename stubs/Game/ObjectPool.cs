// Stand-in for the game's ObjectPool: spawned copies of a prefab are kept per prefab, and a copy
// that has been switched off (recycled) is used again by the next spawn of that prefab.
// ObjectPoolExtensions gives the prefab.Spawn(...) form.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Spawns copies of prefabs, reusing the copies that were switched off.</summary>
public static class ObjectPool
{
    private static readonly Dictionary<GameObject, List<GameObject>> copies = new Dictionary<GameObject, List<GameObject>>();

    /// <summary>The live copies of the prefab (dead ones dropped).</summary>
    private static List<GameObject> Of(GameObject prefab)
    {
        if (!copies.TryGetValue(prefab, out List<GameObject> list)) copies[prefab] = list = new List<GameObject>();
        list.RemoveAll(go => go == null);
        return list;
    }

    /// <summary>A copy of the prefab at that position, turned that way and switched on: a recycled
    /// copy when there is one, else a new one. Null for no prefab.</summary>
    public static GameObject Spawn(GameObject prefab, Transform parent, Vector3 position, Quaternion rotation)
    {
        if (prefab == null) return null;
        List<GameObject> list = Of(prefab);
        GameObject copy = list.FirstOrDefault(go => !go.activeSelf);
        if (copy == null)
        {
            copy = Object.Instantiate(prefab, position, rotation, parent);
            list.Add(copy);
        }
        else
        {
            if (parent != null) copy.transform.SetParent(parent, true);
            copy.transform.SetPositionAndRotation(position, rotation);
        }
        copy.SetActive(true);
        return copy;
    }

    public static GameObject Spawn(GameObject prefab, Vector3 position) => Spawn(prefab, null, position, Quaternion.identity);

    public static GameObject Spawn(GameObject prefab) => prefab == null ? null : Spawn(prefab, null, prefab.transform.position, prefab.transform.rotation);

    /// <summary>Fills the list with the prefab's copies that are switched on; appendList keeps what
    /// the list held.</summary>
    public static void GetSpawned(GameObject prefab, List<GameObject> list, bool appendList)
    {
        if (!appendList) list.Clear();
        if (prefab == null) return;
        list.AddRange(Of(prefab).Where(go => go.activeSelf));
    }

    /// <summary>Each prefab spawned so far, with the number of its copies held.</summary>
    public static IEnumerable<(GameObject prefab, int count)> EnumerateAllPooledCounts()
    {
        foreach (GameObject prefab in copies.Keys.ToList())
            if (prefab != null) yield return (prefab, Of(prefab).Count);
    }
}

/// <summary>The prefab.Spawn(...) form of ObjectPool.Spawn.</summary>
public static class ObjectPoolExtensions
{
    public static GameObject Spawn(this GameObject prefab) => ObjectPool.Spawn(prefab);

    public static GameObject Spawn(this GameObject prefab, Vector3 position) => ObjectPool.Spawn(prefab, position);
}
