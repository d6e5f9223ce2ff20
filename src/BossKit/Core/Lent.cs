/*
 * What the kit lends the host for as long as its plug-in is there: the scene-load hooks handed to
 * the engine through Kit.OnSceneLoaded. The engine's event outlives the plug-in (a hot reload
 * destroys the plug-in and loads a new one beside the old assembly), so its hooks must be given
 * back when the plug-in goes. Init takes the plug-in's Harmony instance: the plug-in removes its
 * patches as it goes (UnpatchSelf), and a keeper object watches for that each frame; when the
 * patches are gone it takes every lent hook back and removes itself.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BossKit.Core;

static class Lent
{
    /// <summary>The keeper watching the plug-in's patches; null before Init and after the hand-back.</summary>
    static Keeper keeper;

    /// <summary>
    /// Starts watching <paramref name="harmony"/>'s patches; call it once they are applied. A
    /// second call watches the newer instance instead.
    /// </summary>
    public static void Init(Harmony harmony)
    {
        if (harmony == null) return;
        if (keeper == null)
        {
            var go = new GameObject(Kit.Name + " lent");
            Object.DontDestroyOnLoad(go);
            keeper = go.AddComponent<Keeper>();
        }
        keeper.Id = harmony.Id;
        keeper.Armed = Harmony.HasAnyPatches(harmony.Id);
    }

    /// <summary>Takes back every scene hook the kit handed the engine.</summary>
    static void HandBack()
    {
        foreach (var hook in Kit.SceneHooks) SceneManager.sceneLoaded -= hook;
        var count = Kit.SceneHooks.Count;
        Kit.SceneHooks.Clear();
        foreach (var (what, undo) in Kit.Teardowns)
        {
            try { undo(); }
            catch (System.Exception e) { Kit.Log.LogError($"lent: undoing {what} failed: {e}"); }
        }
        Kit.Teardowns.Clear();
        Kit.Log.LogInfo($"lent: the plug-in's patches are gone; {count} scene hook(s) taken back");
    }

    sealed class Keeper : MonoBehaviour
    {
        public string Id;
        /// <summary>Set once the patches have been seen, so a plug-in patching late is not taken for gone.</summary>
        public bool Armed;

        void Update()
        {
            if (Id == null) return;
            var patched = Harmony.HasAnyPatches(Id);
            if (!Armed)
            {
                Armed = patched;
                return;
            }
            if (patched) return;
            HandBack();
            keeper = null;
            Destroy(gameObject);
        }
    }
}
