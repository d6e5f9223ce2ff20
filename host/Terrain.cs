/*
 * Memory_Red's terrain, as the game lays it and only what the plug-in reads of it: the floor her
 * room stands on (its top at y 711) and the walls whose inner faces her room keeps between
 * (x 849.45 and 879.95), solid colliders on the game's terrain layer (8), which her shots cast
 * against and her blades thunk off.
 */
using UnityEngine;

static partial class Game
{
    const int TerrainLayer = 8;

    /// <summary>The floor and the two walls, each a box 10 u thick on the terrain layer.</summary>
    static void LayTerrain()
    {
        Solid("Memory Floor", new Vector2(864.7f, 706f), new Vector2(50.5f, 10f));
        Solid("Memory Wall L", new Vector2(844.45f, 721f), new Vector2(10f, 40f));
        Solid("Memory Wall R", new Vector2(884.95f, 721f), new Vector2(10f, 40f));
    }

    static void Solid(string name, Vector2 at, Vector2 size)
    {
        var go = new GameObject(name) { layer = TerrainLayer };
        go.transform.position = at;
        go.AddComponent<BoxCollider2D>().size = size;
    }
}
