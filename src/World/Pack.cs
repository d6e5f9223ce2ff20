/*
 * Pictures shipped beside the plug-in rather than inside it: Sprite reads
 * <plug-in folder>/packs/<pack>/<name>.png once, makes a sprite of it at the packs' pixels per
 * unit with a centred pivot, keeps it through scene loads and hands the same one back after.
 * A missing or unreadable picture gives null, said once.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Vespa.World;

/// <summary>
/// Art packs beside the plug-in, one folder of PNGs a pack, read on first use and kept.
/// </summary>
internal static class Pack
{
    /// <summary>The packs' pictures are drawn at 64 pixels a unit, the art's own scale.</summary>
    public const float Ppu = 64f;

    /// <summary>Pack and name to its sprite; a miss is kept as null so it is not read again.</summary>
    private static readonly Dictionary<string, Sprite> made = new();

    /// <summary>The folder the packs sit in, beside the plug-in's assembly.</summary>
    private static string Root => Path.Combine(Path.GetDirectoryName(typeof(Pack).Assembly.Location) ?? "", "packs");

    /// <summary>Picture <paramref name="name"/> of pack <paramref name="pack"/>, or null.</summary>
    public static Sprite Sprite(string pack, string name)
    {
        string key = pack + "/" + name;
        // A destroyed sprite fails the engine's truth test and is read again; a kept miss is not.
        if (made.TryGetValue(key, out var s) && (ReferenceEquals(s, null) || s)) return s;
        string file = Path.Combine(Root, pack, name + ".png");
        made[key] = null;
        if (!File.Exists(file))
        {
            VespaPlugin.Log.LogWarning($"pack: no {file}");
            return null;
        }
        var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Vespa pack " + key, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        if (!ImageConversion.LoadImage(t, File.ReadAllBytes(file)))
        {
            VespaPlugin.Log.LogWarning($"pack: {file} not read");
            return null;
        }
        Object.DontDestroyOnLoad(t);
        s = UnityEngine.Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(0.5f, 0.5f), Ppu, 0, SpriteMeshType.FullRect);
        s.name = name;
        Object.DontDestroyOnLoad(s);
        return made[key] = s;
    }
}
