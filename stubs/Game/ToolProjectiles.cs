// Stand-in for the game's thrown tools and projectiles: ToolPin (a thrown pin that can be
// deflected, tinked or broken), ToolBoomerang, ToolRing, EnemyBullet, SimpleProjectile,
// FSMBreakOnContact (a machine-driven tool broken by an event), ToolBreakRangeHandler and
// TrackTriggerObjects (the objects inside a trigger).
// Private fields stand for the game's own; the plug-in reaches them by name.
#pragma warning disable CS0169, CS0414, CS0649
using System.Collections.Generic;
using UnityEngine;

/// <summary>Stops a projectile's flight and switches its object off.</summary>
internal static class ProjectileBreak
{
    public static void Stop(GameObject go)
    {
        Rigidbody2D rb = go.GetComponent<Rigidbody2D>();
        if (rb != null) rb.linearVelocity = Vector2.zero;
        go.SetActive(false);
    }
}

/// <summary>A thrown pin. A parry deflects it back; a clashing blade tinks it; Break ends it.</summary>
public class ToolPin : MonoBehaviour
{
    private bool wasDeflected;
    private bool tinked;
    private bool isBroken;

    /// <summary>Touching a damager the needle clashes with tinks the pin.</summary>
    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other == null || isBroken) return;
        DamageHero blade = other.GetComponent<DamageHero>();
        if (blade != null && blade.canClashTink) tinked = true;
    }

    /// <summary>Sends the pin back the way it came, once.</summary>
    public void Deflect()
    {
        if (wasDeflected || isBroken) return;
        wasDeflected = true;
        Rigidbody2D rb = GetComponent<Rigidbody2D>();
        if (rb != null) rb.linearVelocity = -rb.linearVelocity;
    }

    /// <summary>Breaks the pin: its flight stops and its object goes off.</summary>
    public void Break()
    {
        if (isBroken) return;
        isBroken = true;
        ProjectileBreak.Stop(gameObject);
    }
}

/// <summary>A thrown claw that flies out and back; Break ends it.</summary>
public class ToolBoomerang : MonoBehaviour
{
    public void Break() => ProjectileBreak.Stop(gameObject);
}

/// <summary>A thrown ring; Break ends it.</summary>
public class ToolRing : MonoBehaviour
{
    public void Break() => ProjectileBreak.Stop(gameObject);
}

/// <summary>An enemy's shot; Break ends it.</summary>
public class EnemyBullet : MonoBehaviour
{
    public void Break() => ProjectileBreak.Stop(gameObject);
}

/// <summary>A plain flying projectile; Break ends it.</summary>
public class SimpleProjectile : MonoBehaviour
{
    public void Break() => ProjectileBreak.Stop(gameObject);
}

/// <summary>A tool run by its machine; Break sends the machine its break event.</summary>
public class FSMBreakOnContact : MonoBehaviour
{
    public string breakEvent = "BREAK";

    public void Break() => FSMUtility.SendEventToGameObject(gameObject, breakEvent, false);
}

/// <summary>Marks a tool that breaks when it leaves its range.</summary>
public class ToolBreakRangeHandler : MonoBehaviour
{
}

/// <summary>Keeps the objects inside its trigger.</summary>
public class TrackTriggerObjects : MonoBehaviour
{
    /// <summary>The objects inside now.</summary>
    public List<GameObject> insideObjectsList = new List<GameObject>();

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (other != null && !insideObjectsList.Contains(other.gameObject)) insideObjectsList.Add(other.gameObject);
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        if (other != null) insideObjectsList.Remove(other.gameObject);
    }

    private void OnDisable() => insideObjectsList.Clear();
}
