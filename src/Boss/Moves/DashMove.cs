/*
 * Her dash: the grounded lance lunge, her flip and gather, then the aerial dash or, past its reach
 * or with Hornet too far over its path, her shot (SequenceLab's DashJumpShot link). The script is
 * SequenceLab's own; this move plays it and holds the numbers the brain and the runner read: the
 * room the dash needs ahead, the flip's height and the aerial dash's limits.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// The dash: the wind-back, the lunge with the lance, the flip to her gather and the aerial
/// dash from it.
/// </summary>
internal sealed class DashMove : ScriptMove
{
    public override string Label => "Dash";
    public override string Event => "DASH";
    public override string Kind => "her dash: the lance lunge, the flip, the aerial dash or her shot";

    /// <summary>How far the aerial dash reaches along its path (u across).</summary>
    public const float AirDashReach = 17f;

    private static ConfigEntry<float> wallRoom, sameWayRoom, airDashHeight, abandonAbove;

    /// <summary>The room (u) the dash needs ahead of her toward Hornet.</summary>
    public static float WallRoom => wallRoom?.Value ?? 8f;
    /// <summary>Below this room ahead after the lunge, her flip keeping her way jumps instead.</summary>
    public static float SameWayRoom => sameWayRoom?.Value ?? 4f;
    /// <summary>How high over her floor line the flip sets the aerial dash (u).</summary>
    public static float AirDashHeight => airDashHeight?.Value ?? 2.7f;
    /// <summary>Hornet more than this over the aerial dash's path (u) and she shoots instead.</summary>
    public static float AbandonAbove => abandonAbove?.Value ?? 3f;

    protected override void BindMore(ConfigFile c)
    {
        base.BindMore(c);
        wallRoom = F(c, "WallRoom", 8f, "The room (u) to the wall ahead, toward Hornet, the dash needs from where she starts.");
        sameWayRoom = F(c, "SameWayRoom", 4f, "After the lunge, with Hornet still ahead: less room than this (u) to the wall and she jumps instead of flipping on.");
        airDashHeight = F(c, "AirDashHeight", 2.7f, "How high over her floor line (u) her flip sets the aerial dash.");
        abandonAbove = F(c, "AirDashAbandonAbove", 3f, "Hornet more than this (u) over the aerial dash's path at her gather: her shot instead.");
    }

    protected override string Source(Kit k) => DashSource;

    /// <summary>The room from <paramref name="x"/> to the wall on Hornet's side.</summary>
    public static float RoomAhead(Kit k, float x) => k.HeroPos.x >= x ? k.Right - x : x - k.Left;

    /// <summary>How far Hornet is over the aerial dash's path: the height her flip set, else her own.</summary>
    public static float HornetAbovePath(Kit k)
    {
        float path = float.IsNaN(DashFireY) ? k.Self.transform.position.y : DashFireY;
        return k.HeroPos.y - path;
    }

    /// <summary>Whether the aerial dash is given up at her gather: Hornet past its reach or too
    /// far over its path.</summary>
    public static bool AirDashOut(Kit k) => Mathf.Abs(k.DX) > AirDashReach || HornetAbovePath(k) > AbandonAbove;
}
