// Stand-in for the game's scene-level components: BattleScene (a scene's fight, started and
// completed), BossSceneController (present in a boss statue's fight), AreaTitle (the area name
// card) and MemoryHeartBeat (a memory scene's heartbeat).
// Private fields stand for the game's own; the plug-in reaches them by name.
#pragma warning disable CS0169, CS0414, CS0649
using UnityEngine;

/// <summary>A scene's fight: started when it begins, completed when it is won.</summary>
public class BattleScene : MonoBehaviour
{
    private bool started;
    private bool completed;
}

/// <summary>Runs a boss statue's fight; present only in one.</summary>
public class BossSceneController : MonoBehaviour
{
    static BossSceneController current;

    public static BossSceneController Instance => current != null ? current : null;

    /// <summary>Whether a boss statue's fight is running.</summary>
    public static bool IsBossScene => Instance != null;

    private void Awake() => current = this;

    private void OnDestroy()
    {
        if (current == this) current = null;
    }
}

/// <summary>The area name card; its object is active while the card shows.</summary>
public class AreaTitle : ManagerSingleton<AreaTitle>
{
}

/// <summary>A memory scene's heartbeat of sound and light.</summary>
public class MemoryHeartBeat : MonoBehaviour
{
}
