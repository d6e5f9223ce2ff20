/*
 * The kit's front door. The plug-in calls Init first of all, handing over its log and its name;
 * every part of the kit then logs through Kit.Log. The plug-in also points three switches at its
 * settings: Enabled (the kit stands aside while it is false), LiveRecipes (recipe files are
 * re-read as they change) and LogNotes (the kit's own notes reach the log). They are delegates,
 * read again on each use, so a setting changed in the middle of a session takes effect at once.
 * OnSceneLoaded hands a callback every scene load, through the engine's sceneLoaded event.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine.SceneManagement;

namespace BossKit;

/// <summary>
/// Static: one kit serves the one plug-in loaded in the process.
/// </summary>
static class Kit
{
    /// <summary>
    /// The plug-in's log until Init runs; before that, a log of the kit's own so nothing is lost.
    /// </summary>
    public static ManualLogSource Log { get; private set; } = Logger.CreateLogSource("BossKit");

    /// <summary>The name the plug-in gave in Init: it heads the kit's own objects' names.</summary>
    public static string Name { get; private set; } = "BossKit";

    /// <summary>
    /// Whether the kit works at all. Read on each use; until the plug-in sets it, the kit is on.
    /// </summary>
    public static Func<bool> Enabled = () => true;

    /// <summary>Whether changed recipe files are re-read while the game runs. Off until set.</summary>
    public static Func<bool> LiveRecipes = () => false;

    /// <summary>Whether the kit's notes (what it built, what it re-read) reach the log. Off until set.</summary>
    public static Func<bool> LogNotes = () => false;

    /// <summary>
    /// The scene hooks handed to the engine, kept so Lent can take them back when the plug-in
    /// goes.
    /// </summary>
    internal static readonly List<UnityEngine.Events.UnityAction<Scene, LoadSceneMode>> SceneHooks = new();

    /// <summary>What the plug-in's parts undo when it goes, run by Lent in the order given.</summary>
    internal static readonly List<(string what, Action undo)> Teardowns = new();

    /// <summary>
    /// First of all: the kit logs through <paramref name="log"/> from here on, and names its own
    /// objects after <paramref name="name"/>.
    /// </summary>
    public static void Init(ManualLogSource log, string name)
    {
        if (log != null) Log = log;
        if (!string.IsNullOrEmpty(name)) Name = name;
        // The spray reports a missing material or an unreadable drawing as a warning.
        Core.Spray.Log = m => Log.LogWarning(m);
    }

    /// <summary>
    /// Calls <paramref name="loaded"/> on every scene load from now on. An exception in it is
    /// logged and does not stop the other hooks or the engine's load.
    /// </summary>
    public static void OnSceneLoaded(Action<Scene, LoadSceneMode> loaded)
    {
        if (loaded == null) return;
        UnityEngine.Events.UnityAction<Scene, LoadSceneMode> hook = (scene, mode) =>
        {
            try { loaded(scene, mode); }
            catch (Exception e) { Log.LogError($"scene {scene.name}: a load hook failed: {e}"); }
        };
        SceneHooks.Add(hook);
        SceneManager.sceneLoaded += hook;
    }

    /// <summary>
    /// A line for the log only while LogNotes is on: what the kit did, for whoever tunes it.
    /// </summary>
    internal static void Note(string line)
    {
        if (LogNotes()) Log.LogInfo(line);
    }
}
