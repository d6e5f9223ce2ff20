/*
 * Runs the kit's coroutines on one hidden object that survives scene loads, so a coroutine
 * started by a static part, or by an object about to go, keeps running.
 */
using System.Collections;
using UnityEngine;

namespace BossKit.World;

static class Runner
{
    static Host host;

    public static Coroutine Run(IEnumerator routine)
    {
        if (routine == null) return null;
        if (host == null)
        {
            var go = new GameObject(Kit.Name + " runner") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            host = go.AddComponent<Host>();
        }
        return host.StartCoroutine(routine);
    }

    sealed class Host : MonoBehaviour
    {
    }
}
