// Stand-in for the game's ManagerSingleton<T>: the base of its one-per-game managers (the
// collectable item manager, the hero's charge effects, the area title ...). The first awake
// instance is the one Instance and UnsafeInstance give; it is let go when destroyed.
using UnityEngine;

public abstract class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
{
    private static T current;

    /// <summary>The live manager, or null when there is none.</summary>
    public static T Instance => current != null ? current : null;

    /// <summary>As Instance: the live manager or null, without any check or log.</summary>
    public static T UnsafeInstance => current != null ? current : null;

    protected virtual void Awake()
    {
        if (current == null) current = (T)this;
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(current, this)) current = null;
    }
}
