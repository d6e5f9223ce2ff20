// Stand-in for the game's managers: GameManager (the scene, pause and transition state, with
// public methods the host calls to raise its pause and scene events),
// EventRegister (named broadcast events), FSMUtility, ScreenFaderUtils and DarknessRegion.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GlobalEnums;
using UnityEngine;

/// <summary>The game's manager of scenes, pausing and saving.</summary>
public class GameManager : MonoBehaviour
{
    static GameManager current;

    /// <summary>The live manager, or null.</summary>
    public static GameManager instance => current != null ? current : null;

    public static GameManager UnsafeInstance => instance;

    public PlayerData playerData;
    public AudioManager AudioManager;
    public GameState GameState = GameState.PLAYING;
    public string sceneName = "";
    public string nextSceneName = "";
    public string entryGateName = "";
    public bool isPaused;
    public bool IsInSceneTransition;
    public bool RespawningHero;
    public bool sceneTransitionActorFadeDown;

    /// <summary>Raised with the new pause state.</summary>
    public event Action<bool> GamePausedChange;

    /// <summary>Raised when a scene transition begins, with its load info.</summary>
    public event Action<SceneLoadInfo> SceneTransitionBegan;

    /// <summary>Raised when the player returns to the main menu.</summary>
    public event Action ReturnedToMainMenu;

    /// <summary>Raised by SaveGame with the saved data.</summary>
    public event Action<PlayerData> GameSaved;

    public enum SceneLoadVisualizations { Default, Custom, Dream, ColosseumEnter, ThreadMemory }

    public class SceneLoadInfo
    {
        public string SceneName;
        public string EntryGateName;
        public SceneLoadVisualizations Visualization;
        public bool PreventCameraFadeOut;
        public float EntryDelay;
    }

    void Awake()
    {
        current = this;
        if (playerData == null) playerData = PlayerData.instance ?? (PlayerData.instance = new PlayerData());
    }

    void OnDestroy()
    {
        if (current == this) current = null;
    }

    public string GetSceneNameString() => sceneName;

    public bool IsMenuScene() => sceneName == "Menu_Title" || GameState == GameState.MAIN_MENU;

    /// <summary>True in a memory scene: their names start with "Memory_".</summary>
    public bool IsMemoryScene() => sceneName != null && sceneName.StartsWith("Memory_", StringComparison.Ordinal);

    /// <summary>Pauses or unpauses the game and raises GamePausedChange. Called by the host.</summary>
    public void SetPaused(bool paused)
    {
        if (isPaused == paused) return;
        isPaused = paused;
        GameState = paused ? GameState.PAUSED : GameState.PLAYING;
        GamePausedChange?.Invoke(paused);
    }

    /// <summary>Starts a transition: records the target, marks the transition on and raises
    /// SceneTransitionBegan. The host loads the scene and then calls FinishSceneTransition.</summary>
    public void BeginSceneTransition(SceneLoadInfo info)
    {
        if (info == null) return;
        nextSceneName = info.SceneName ?? "";
        entryGateName = info.EntryGateName ?? "";
        IsInSceneTransition = true;
        GameState = GameState.EXITING_LEVEL;
        if (HeroController.instance != null) HeroController.instance.LeaveScene();
        SceneTransitionBegan?.Invoke(info);
    }

    /// <summary>Ends a transition: the next scene becomes the current one. Called by the host.</summary>
    public void FinishSceneTransition()
    {
        sceneName = nextSceneName;
        IsInSceneTransition = false;
        RespawningHero = false;
        GameState = GameState.PLAYING;
    }

    /// <summary>The scene and marker the hero respawns at: the non-lethal respawn when one is set,
    /// else the save's respawn.</summary>
    public void GetRespawnInfo(out string scene, out string marker)
    {
        PlayerData pd = playerData ?? PlayerData.instance;
        if (pd == null) { scene = ""; marker = ""; return; }
        bool nonLethal = !string.IsNullOrEmpty(pd.nonLethalRespawnScene);
        scene = nonLethal ? pd.nonLethalRespawnScene : pd.respawnScene;
        marker = nonLethal ? pd.nonLethalRespawnMarker : pd.respawnMarkerName;
    }

    /// <summary>Starts the respawn: a transition into the respawn scene at its marker.</summary>
    public void ReadyForRespawn(bool isFirstLevelForPlayer)
    {
        GetRespawnInfo(out string scene, out string marker);
        RespawningHero = true;
        BeginSceneTransition(new SceneLoadInfo { SceneName = scene, EntryGateName = marker });
    }

    /// <summary>Writes the save: runs PlayerData.OnBeforeSave, raises GameSaved, reports success.</summary>
    public void SaveGame(Action<bool> callback)
    {
        PlayerData pd = playerData ?? PlayerData.instance;
        if (pd == null) { callback?.Invoke(false); return; }
        pd.OnBeforeSave();
        GameSaved?.Invoke(pd);
        callback?.Invoke(true);
    }

    /// <summary>Leaves for the main menu.</summary>
    public void ReturnToMainMenu()
    {
        nextSceneName = "Menu_Title";
        sceneName = "Menu_Title";
        GameState = GameState.MAIN_MENU;
        ReturnedToMainMenu?.Invoke();
    }

    /// <summary>The timings (ramp down, wait, ramp up, target speed) of each freeze kind.</summary>
    public static readonly Dictionary<FreezeMomentTypes, (float down, float wait, float up, float speed)> FreezeTimings =
        new Dictionary<FreezeMomentTypes, (float, float, float, float)>
        {
            { FreezeMomentTypes.HeroDamage, (0f, 0.1f, 0.05f, 0f) },
        };

    /// <summary>The freeze of that kind, run on this manager with its timings from FreezeTimings;
    /// a kind without timings freezes nothing and calls onComplete at once.</summary>
    public void FreezeMoment(FreezeMomentTypes type, Action onComplete = null)
    {
        if (!FreezeTimings.TryGetValue(type, out var t) || !isActiveAndEnabled) { onComplete?.Invoke(); return; }
        StartCoroutine(FreezeMoment(t.down, t.wait, t.up, t.speed, onComplete));
    }

    /// <summary>Slows time down to targetSpeed over rampDown seconds, holds it for waitTime,
    /// brings it back up over rampUp seconds, then calls onComplete. Real time is used.</summary>
    public IEnumerator FreezeMoment(float rampDownTime, float waitTime, float rampUpTime, float targetSpeed, Action onComplete = null)
    {
        float start = Time.timeScale;
        for (float t = 0f; t < rampDownTime; t += Time.unscaledDeltaTime)
        {
            Time.timeScale = Mathf.Lerp(start, targetSpeed, t / rampDownTime);
            yield return null;
        }
        Time.timeScale = targetSpeed;
        for (float t = 0f; t < waitTime; t += Time.unscaledDeltaTime) yield return null;
        for (float t = 0f; t < rampUpTime; t += Time.unscaledDeltaTime)
        {
            Time.timeScale = Mathf.Lerp(targetSpeed, 1f, t / rampUpTime);
            yield return null;
        }
        Time.timeScale = 1f;
        onComplete?.Invoke();
    }
}

/// <summary>Named events broadcast to every register listening for that name.</summary>
public enum EventRegisterEvents { InventoryCancel, FsmCancel, HealthUpdate, HudFrameChanged }

/// <summary>A listener for one named event; SendEvent reaches every live listener of that name.</summary>
public class EventRegister : MonoBehaviour
{
    static readonly List<EventRegister> all = new List<EventRegister>();

    public string subscribedEvent = "";

    /// <summary>Raised each time the event is sent.</summary>
    public event Action ReceivedEvent;

    void Awake() { if (!all.Contains(this)) all.Add(this); }

    void OnDestroy() => all.Remove(this);

    /// <summary>The register on that object for that event, added when missing.</summary>
    public static EventRegister GetRegisterGuaranteed(GameObject go, string eventName)
    {
        EventRegister found = all.FirstOrDefault(r => r != null && r.gameObject == go && r.subscribedEvent == eventName);
        if (found != null) return found;
        EventRegister reg = go.AddComponent<EventRegister>();
        reg.subscribedEvent = eventName;
        return reg;
    }

    /// <summary>The event's name: the enum value's words, upper case, spaced ("FsmCancel" is "FSM CANCEL").</summary>
    public static string EventName(EventRegisterEvents e)
    {
        string s = e.ToString();
        var b = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0 && char.IsUpper(s[i])) b.Append(' ');
            b.Append(char.ToUpperInvariant(s[i]));
        }
        return b.ToString();
    }

    public static void SendEvent(EventRegisterEvents e, GameObject excludeGameObject = null) => SendEvent(EventName(e), excludeGameObject);

    /// <summary>Raises ReceivedEvent on each register of that name and sends the event to the
    /// machines on its object, skipping the excluded object.</summary>
    public static void SendEvent(string eventName, GameObject excludeGameObject = null)
    {
        foreach (EventRegister reg in all.ToArray())
        {
            if (reg == null || reg.subscribedEvent != eventName) continue;
            if (excludeGameObject != null && reg.gameObject == excludeGameObject) continue;
            reg.ReceivedEvent?.Invoke();
            FSMUtility.SendEventToGameObject(reg.gameObject, eventName, false);
        }
    }
}

/// <summary>Helpers over the PlayMaker machines on an object.</summary>
public static class FSMUtility
{
    /// <summary>The machine of that name on the object, or null.</summary>
    public static PlayMakerFSM LocateMyFSM(GameObject go, string fsmName) => PlayMakerFSM.FindFsmOnGameObject(go, fsmName);

    public static PlayMakerFSM GetFSM(GameObject go) => go == null ? null : go.components.OfType<PlayMakerFSM>().FirstOrDefault();

    /// <summary>Sends the event to every machine on the object, and on its children when recursive.</summary>
    public static void SendEventToGameObject(GameObject go, string eventName, bool isRecursive = false)
    {
        if (go == null) return;
        foreach (PlayMakerFSM fsm in go.components.OfType<PlayMakerFSM>().ToArray()) fsm.SendEvent(eventName);
        if (!isRecursive) return;
        for (int i = 0; i < go.transform.childCount; i++) SendEventToGameObject(go.transform.GetChild(i).gameObject, eventName, true);
    }
}

/// <summary>The screen fader: its colour, faded over time by the host.</summary>
public static class ScreenFaderUtils
{
    static Color from = Color.clear, to = Color.clear;
    static float startTime, duration;

    /// <summary>The fader's colour now.</summary>
    public static Color GetColour()
    {
        if (duration <= 0f) return to;
        return Color.Lerp(from, to, (Time.unscaledTime - startTime) / duration);
    }

    /// <summary>Fades from one colour to another over that many seconds (real time).</summary>
    public static void Fade(Color startColour, Color endColour, float seconds)
    {
        from = startColour;
        to = endColour;
        startTime = Time.unscaledTime;
        duration = seconds;
    }
}

/// <summary>The scene's darkness: the level the regions set.</summary>
public class DarknessRegion : MonoBehaviour
{
    /// <summary>The darkness level now (-1 lighter, 0 normal, higher darker).</summary>
    public static int DarknessLevel { get; private set; }

    public static void SetDarknessLevel(int level) => DarknessLevel = level;
}

/// <summary>Where an item's text is shown.</summary>
public enum ReadSource { Inventory, Shop, GetPopup, TakePopup, Tiny }

/// <summary>A trigger area that sets the ground's environment (footstep sounds and dust) by priority.</summary>
public class EnviroRegion : MonoBehaviour
{
    public GlobalEnums.EnvironmentTypes EnvironmentType;
    public int Priority;
}

/// <summary>A trigger area that bounds the camera while the hero is inside; the highest priority wins.</summary>
public partial class CameraLockArea : MonoBehaviour
{
    public float cameraXMin = -1f, cameraXMax = -1f, cameraYMin = -1f, cameraYMax = -1f;
    public float lookYMin, lookYMax;
    public bool preventLookUp, preventLookDown;
    public int priority;
}
