// Stand-in for the game's camera classes: GameCameras (the camera rig: its cameras, its
// controller and the HUD it slides in and out), CameraController (the lock areas that bound it),
// the lock area's position space, CameraShakeTarget, CameraControlAnimationEvents and
// LightBlurredBackground.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>The game's camera rig: the main, HUD and tk2d cameras, the controller and the HUD.</summary>
public class GameCameras : MonoBehaviour
{
    static GameCameras current;

    /// <summary>The live rig, or null.</summary>
    public static GameCameras instance => current != null ? current : null;

    public Camera mainCamera;
    public Camera hudCamera;
    public tk2dCamera tk2dCam;
    public CameraController cameraController;
    /// <summary>The HUD's slide machine: it takes "IN" and "OUT".</summary>
    public PlayMakerFSM hudCanvasSlideOut;

    /// <summary>Whether the HUD is in.</summary>
    public bool IsHudVisible { get; private set; } = true;

    void Awake() => current = this;

    void OnDestroy()
    {
        if (current == this) current = null;
    }

    /// <summary>Slides the HUD in.</summary>
    public void HUDIn()
    {
        IsHudVisible = true;
        if (hudCanvasSlideOut != null) hudCanvasSlideOut.SendEvent("IN");
    }

    /// <summary>Slides the HUD out.</summary>
    public void HUDOut()
    {
        IsHudVisible = false;
        if (hudCanvasSlideOut != null) hudCanvasSlideOut.SendEvent("OUT");
    }
}

/// <summary>Moves the camera, bounded by the lock area of highest priority it is locked to.</summary>
public class CameraController : MonoBehaviour
{
    private readonly List<CameraLockArea> lockZoneList = new List<CameraLockArea>();

    /// <summary>The live, active lock area of highest priority, or null.</summary>
    public CameraLockArea CurrentLockArea
    {
        get
        {
            lockZoneList.RemoveAll(a => a == null);
            return lockZoneList.Where(a => a.isActiveAndEnabled).OrderByDescending(a => a.priority).FirstOrDefault();
        }
    }

    /// <summary>Adds the area to those that bound the camera.</summary>
    public void LockToArea(CameraLockArea lockArea)
    {
        if (lockArea != null && !lockZoneList.Contains(lockArea)) lockZoneList.Add(lockArea);
    }

    /// <summary>Puts the camera at once at that x and y, kept inside the current area's limits.</summary>
    public void SnapTo(float x, float y)
    {
        CameraLockArea area = CurrentLockArea;
        if (area != null)
        {
            if (area.cameraXMin >= 0f && x < area.cameraXMin) x = area.cameraXMin;
            if (area.cameraXMax >= 0f && x > area.cameraXMax) x = area.cameraXMax;
            if (area.cameraYMin >= 0f && y < area.cameraYMin) y = area.cameraYMin;
            if (area.cameraYMax >= 0f && y > area.cameraYMax) y = area.cameraYMax;
        }
        transform.position = new Vector3(x, y, transform.position.z);
    }
}

public partial class CameraLockArea
{
    /// <summary>Whether the limits are world positions or relative to the area's object.</summary>
    public Space positionSpace = Space.World;
}

/// <summary>A camera shake; DoShake records each shake and its source.</summary>
public class CameraShakeTarget
{
    public float Magnitude;
    public float Duration;

    /// <summary>How many times it has shaken.</summary>
    public int Shakes { get; private set; }
    /// <summary>The object the last shake came from.</summary>
    public Object LastSource { get; private set; }

    public void DoShake(Object source, bool shouldFreeze = true)
    {
        Shakes++;
        LastSource = source;
    }
}

/// <summary>Camera moves an animation asks for; none while not active.</summary>
public class CameraControlAnimationEvents : MonoBehaviour
{
    public bool IsActive { get; set; } = true;
}

/// <summary>The camera's blur of the far background, drawn in groups of passes.</summary>
public class LightBlurredBackground : MonoBehaviour
{
    public int PassGroupCount { get; set; }
}
