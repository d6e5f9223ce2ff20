/*
 * The boss's own drawings: the sprite collection her body wears, seated here as she is built.
 * Names lists its drawings; SpriteOf gives one of them as a plain engine Sprite (its sheet, its
 * rectangle on the sheet, its pivot and its size in units), for code that cuts or reads drawings
 * the way it reads the game's sprites. Reseat seats another collection and forgets the sprites
 * made from the last one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BossKit.Core;

static class Drawings
{
    static tk2dSpriteCollectionData seated;
    static readonly Dictionary<string, Sprite> made = new();

    /// <summary>Seats <paramref name="collection"/> as the drawings the boss wears.</summary>
    public static void Reseat(tk2dSpriteCollectionData collection)
    {
        if (collection == seated && collection != null) return;
        seated = collection;
        foreach (var s in made.Values) if (s != null) Object.Destroy(s);
        made.Clear();
        Kit.Note($"drawings: {(collection != null ? collection.name : "none")} seated, {Count()} drawing(s)");
    }

    /// <summary>The names of the seated drawings, each once, in the collection's order.</summary>
    public static IEnumerable<string> Names
    {
        get
        {
            var seen = new HashSet<string>();
            if (seated == null || seated.spriteDefinitions == null) yield break;
            foreach (var def in seated.spriteDefinitions)
                if (def != null && !string.IsNullOrEmpty(def.name) && seen.Add(def.name))
                    yield return def.name;
        }
    }

    static int Count()
    {
        var n = 0;
        foreach (var _ in Names) n++;
        return n;
    }

    /// <summary>
    /// The seated drawing <paramref name="name"/> as a Sprite, made once; null when no such
    /// drawing is seated, or when it is stored turned on its sheet (a Sprite cannot say that).
    /// </summary>
    public static Sprite SpriteOf(string name)
    {
        if (name == null || seated == null || seated.spriteDefinitions == null) return null;
        if (made.TryGetValue(name, out var known)) return known;
        Sprite sprite = null;
        foreach (var def in seated.spriteDefinitions)
        {
            if (def == null || def.name != name) continue;
            sprite = Make(def);
            break;
        }
        return made[name] = sprite;
    }

    static Sprite Make(tk2dSpriteDefinition def)
    {
        var mat = def.materialInst != null ? def.materialInst : def.material;
        var sheet = mat != null ? mat.mainTexture as Texture2D : null;
        var pos = def.positions;
        var uvs = def.uvs;
        if (sheet == null || pos == null || uvs == null || pos.Length < 3 || uvs.Length != pos.Length) return null;
        Vector2 lo = uvs[0], hi = uvs[0];
        float minX = pos[0].x, maxX = pos[0].x, minY = pos[0].y, maxY = pos[0].y;
        for (var i = 0; i < pos.Length; i++)
        {
            lo = Vector2.Min(lo, uvs[i]);
            hi = Vector2.Max(hi, uvs[i]);
            minX = Mathf.Min(minX, pos[i].x); maxX = Mathf.Max(maxX, pos[i].x);
            minY = Mathf.Min(minY, pos[i].y); maxY = Mathf.Max(maxY, pos[i].y);
        }
        var rect = new Rect(lo.x * sheet.width, lo.y * sheet.height, (hi.x - lo.x) * sheet.width, (hi.y - lo.y) * sheet.height);
        float wide = maxX - minX, tall = maxY - minY;
        if (rect.width < 1f || rect.height < 1f || wide <= 0f || tall <= 0f) return null;
        // Pixels per unit across and up agree for a drawing stored upright; a turned one's do not.
        float ppuX = rect.width / wide, ppuY = rect.height / tall;
        if (Mathf.Abs(ppuX - ppuY) > 0.05f * Mathf.Max(ppuX, ppuY))
        {
            Kit.Note($"drawings: {def.name} is stored turned on its sheet; no sprite made");
            return null;
        }
        var sprite = Sprite.Create(sheet, rect, new Vector2(-minX / wide, -minY / tall), ppuX);
        sprite.name = def.name;
        return sprite;
    }
}
