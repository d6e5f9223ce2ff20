/*
 * The room a boss fights in, as a component on the room's root: the floor's height, the inner
 * walls she keeps between, where she is placed, the parent her objects are spawned under, and
 * whether the fight has started. The room that stages it sets StartNow, which starts the fight
 * from wherever it is called (a challenge, a wake-up), naming why.
 */
using System;
using UnityEngine;

namespace BossKit.World;

sealed class Arena : MonoBehaviour
{
    public float Floor;
    public float InnerLeft;
    public float InnerRight;
    /// <summary>Where the boss is placed on the floor.</summary>
    public float PlaceX;
    /// <summary>The parent her spawned objects go under, so they leave with the room.</summary>
    public Transform Wave;
    /// <summary>Set once the fight has begun.</summary>
    public bool Started;
    /// <summary>Begins the fight; the reason is logged.</summary>
    public Action<string> StartNow;
}
