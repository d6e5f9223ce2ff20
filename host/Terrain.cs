/*
 * Memory_Red's terrain, as the game lays it and only what the plug-in reads of it: the floor her
 * room stands on (its top at y 711) and the walls whose inner faces her room keeps between
 * (x 849.45 and 879.95), solid colliders on the game's terrain layer (8), which her shots cast
 * against and her blades thunk off. The floor carries the player's eye on it: each sting of hers
 * that comes to rest in the terrain is told once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

static partial class Game
{
    public const int TerrainLayer = 8;

    /// <summary>The floor and the two walls, each a box 10 u thick on the terrain layer.</summary>
    static void LayTerrain()
    {
        Solid("Memory Floor", new Vector2(864.7f, 706f), new Vector2(50.5f, 10f)).AddComponent<StingWatch>();
        Solid("Memory Wall L", new Vector2(844.45f, 721f), new Vector2(10f, 40f));
        Solid("Memory Wall R", new Vector2(884.95f, 721f), new Vector2(10f, 40f));
    }

    static GameObject Solid(string name, Vector2 at, Vector2 size)
    {
        var go = new GameObject(name) { layer = TerrainLayer };
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>().size = size;
        return go;
    }
}

/// <summary>Her stings at rest: one that stayed still over a physics step, with terrain ahead of it within its length, is stuck.</summary>
sealed class StingWatch : MonoBehaviour
{
    readonly Dictionary<GameObject, Vector3> was = new();
    readonly HashSet<GameObject> told = new();

    void FixedUpdate()
    {
        foreach (var sting in FindObjectsByType<Rigidbody2D>(FindObjectsSortMode.None).Select(b => b.gameObject).Where(g => g.name == "Vespa Sting"))
        {
            var at = sting.transform.position;
            bool still = was.TryGetValue(sting, out var before) && before == at;
            was[sting] = at;
            var wall = still ? Physics2D.Raycast(at, sting.transform.right, 2.5f, 1 << Game.TerrainLayer) : default;
            if (wall && told.Add(sting)) Console.WriteLine($"host: her sting stuck in {wall.collider.name} at {at.x:0.##}, {at.y:0.##}");
        }
    }
}
