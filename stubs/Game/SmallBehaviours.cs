// Stand-in for the game's small helper components and utilities: ConstrainPosition (keeps its
// object inside limits), ComponentToggleTimer (switches a component off for one step now and
// then), RandomRotation, DeactivateAfterDelay, FollowTransform, CaptureAnimationEvent,
// LowPassDistance, PlayRandomAudioEvent, NonSlider, DirectionUtils and StaticVariableList.
// Private fields stand for the game's own; the plug-in reaches them by name.
#pragma warning disable CS0169, CS0414, CS0649
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>Keeps its object's position inside the limits of each constrained axis.</summary>
public class ConstrainPosition : MonoBehaviour
{
    public bool constrainX;
    public float xMin, xMax;
    public bool constrainY;
    public float yMin, yMax;
    /// <summary>Raised each time the position was pulled back inside.</summary>
    public UnityEvent OnConstrained;

    private void LateUpdate()
    {
        Vector3 p = transform.position;
        Vector3 kept = p;
        if (constrainX) kept.x = Mathf.Clamp(p.x, xMin, xMax);
        if (constrainY) kept.y = Mathf.Clamp(p.y, yMin, yMax);
        if (kept.x == p.x && kept.y == p.y) return;
        transform.position = kept;
        OnConstrained?.Invoke();
    }
}

/// <summary>Holds a component at its initial state and, every betweenDelay seconds, switches it
/// the other way for one step (a physics step when isPhysics); after totalCount switches it stops
/// (0: never stops).</summary>
public class ComponentToggleTimer : MonoBehaviour
{
    private Behaviour component;
    private bool initialState;
    private bool isPhysics;
    private float betweenDelay;
    private int totalCount;

    private float elapsed;
    private int count;
    private bool switched;

    private void OnEnable()
    {
        if (component != null) component.enabled = initialState;
        elapsed = 0f;
        count = 0;
        switched = false;
    }

    private void OnDisable()
    {
        if (component != null) component.enabled = initialState;
    }

    private void Update() { if (!isPhysics) Step(Time.deltaTime); }

    private void FixedUpdate() { if (isPhysics) Step(Time.fixedDeltaTime); }

    private void Step(float dt)
    {
        if (component == null) return;
        if (switched)
        {
            component.enabled = initialState;
            switched = false;
            count++;
            return;
        }
        if (totalCount > 0 && count >= totalCount) return;
        elapsed += dt;
        if (elapsed < betweenDelay) return;
        elapsed -= betweenDelay;
        component.enabled = !initialState;
        switched = true;
    }
}

/// <summary>Turns its object to a random angle each time it is switched on.</summary>
public class RandomRotation : MonoBehaviour
{
    private void OnEnable()
    {
        Vector3 e = transform.localEulerAngles;
        transform.localEulerAngles = new Vector3(e.x, e.y, Random.Range(0f, 360f));
    }
}

/// <summary>Switches its object off time seconds after it was switched on.</summary>
public class DeactivateAfterDelay : MonoBehaviour
{
    public float time;

    private float onAt;

    private void OnEnable() => onAt = Time.time;

    private void Update()
    {
        if (Time.time - onAt >= time) gameObject.SetActive(false);
    }
}

/// <summary>Keeps its object at the target's x and y.</summary>
public class FollowTransform : MonoBehaviour
{
    public Transform Target;

    private void LateUpdate()
    {
        if (Target == null) return;
        Vector3 t = Target.position;
        transform.position = new Vector3(t.x, t.y, transform.position.z);
    }
}

/// <summary>Plays the sounds its animation's events ask for, unless muted.</summary>
public class CaptureAnimationEvent : MonoBehaviour
{
    private bool muted;

    public void SetMute(bool value) => muted = value;
}

/// <summary>Muffles its audio source with distance from the listener.</summary>
public class LowPassDistance : MonoBehaviour
{
}

/// <summary>Plays one of its audio events when switched on.</summary>
public class PlayRandomAudioEvent : MonoBehaviour
{
}

/// <summary>Marks a wall the hero cannot cling to or slide down.</summary>
public class NonSlider : MonoBehaviour
{
}

/// <summary>Directions by angle.</summary>
public static class DirectionUtils
{
    public const int Right = 0, Up = 1, Left = 2, Down = 3;

    /// <summary>The nearest of right (0), up (1), left (2) and down (3) to the angle in degrees.</summary>
    public static int GetCardinalDirection(float degrees)
    {
        float d = ((degrees % 360f) + 360f) % 360f;
        if (d < 45f || d >= 315f) return Right;
        if (d < 135f) return Up;
        if (d < 225f) return Left;
        return Down;
    }
}

/// <summary>Named values kept across scenes, each for a number of scene transitions (0: until changed).</summary>
public static class StaticVariableList
{
    private static readonly Dictionary<string, (object value, int sceneTransitionsLimit)> values =
        new Dictionary<string, (object, int)>();

    /// <summary>Sets the named value; null clears it.</summary>
    public static void SetValue(string variableName, object value, int sceneTransitionsLimit)
    {
        if (value == null) values.Remove(variableName);
        else values[variableName] = (value, sceneTransitionsLimit);
    }
}
