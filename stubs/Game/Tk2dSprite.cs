// Stand-in for the 2D Toolkit sprite classes the game draws with: a sprite collection
// (tk2dSpriteCollectionData) holds drawings (tk2dSpriteDefinition: name, mesh, uvs, bounds,
// material), and a sprite (tk2dBaseSprite / tk2dSprite) shows one drawing of a collection on its
// object's MeshRenderer, tinted and scaled. No mesh is built; the sprite only keeps which drawing
// it shows and hands the drawing's material to the renderer.
// tk2dCamera is the toolkit camera the game hangs effects under.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>One drawing of a collection: its mesh (positions, uvs, indices), bounds and material.</summary>
public class tk2dSpriteDefinition
{
    public enum FlipMode { None, Tk2d, TPackerCW }

    public string name = "";
    /// <summary>[0] is the centre of the drawn (trimmed) part, [1] its size.</summary>
    public Vector3[] boundsData = { Vector3.zero, Vector3.zero };
    /// <summary>As boundsData, for the whole untrimmed drawing.</summary>
    public Vector3[] untrimmedBoundsData = { Vector3.zero, Vector3.zero };
    /// <summary>World units per texel of the sheet.</summary>
    public Vector2 texelSize;
    public Vector3[] positions = new Vector3[0];
    public Vector2[] uvs = new Vector2[0];
    public Vector3[] normals = new Vector3[0];
    public Vector4[] tangents = new Vector4[0];
    public int[] indices = new int[0];
    public Material material;
    public Material materialInst;
    public int materialId;
    public FlipMode flipped;

    public bool Valid => !string.IsNullOrEmpty(name);
}

/// <summary>A sheet of drawings, looked up by index (sprite id) or by name.</summary>
public class tk2dSpriteCollectionData : MonoBehaviour
{
    public string spriteCollectionName = "";
    public tk2dSpriteDefinition[] spriteDefinitions = new tk2dSpriteDefinition[0];
    public Material[] materials = new Material[0];

    /// <summary>Drawing index by name, built by InitDictionary; null until then.</summary>
    public Dictionary<string, int> spriteNameLookupDict;

    public int Count => spriteDefinitions.Length;

    /// <summary>Builds the name lookup from the drawings; the first drawing of a name wins.</summary>
    public void InitDictionary()
    {
        spriteNameLookupDict = new Dictionary<string, int>();
        for (int i = 0; i < spriteDefinitions.Length; i++)
            if (spriteDefinitions[i] != null && !spriteNameLookupDict.ContainsKey(spriteDefinitions[i].name))
                spriteNameLookupDict[spriteDefinitions[i].name] = i;
    }

    /// <summary>The index of the first drawing with this name, or -1.</summary>
    public int GetSpriteIdByName(string name) => GetSpriteIdByName(name, -1);

    /// <summary>The index of the first drawing with this name, or <paramref name="defaultValue"/>;
    /// through the name lookup once it is built.</summary>
    public int GetSpriteIdByName(string name, int defaultValue)
    {
        if (spriteNameLookupDict != null)
            return name != null && spriteNameLookupDict.TryGetValue(name, out int found) ? found : defaultValue;
        for (int i = 0; i < spriteDefinitions.Length; i++)
            if (spriteDefinitions[i] != null && spriteDefinitions[i].name == name) return i;
        return defaultValue;
    }

    /// <summary>The drawing with this name, or null.</summary>
    public tk2dSpriteDefinition GetSpriteDefinition(string name)
    {
        int id = GetSpriteIdByName(name, -1);
        return id < 0 ? null : spriteDefinitions[id];
    }

    public bool IsValidSpriteId(int id) => id >= 0 && id < spriteDefinitions.Length;

    /// <summary>The collection itself: this stand-in has no platform-specific copies.</summary>
    public tk2dSpriteCollectionData inst => this;
}

/// <summary>
/// A sprite showing one drawing of a collection, with a colour, a scale and flips. Setting the
/// drawing hands its material to the object's MeshRenderer.
/// </summary>
public class tk2dBaseSprite : MonoBehaviour
{
    private tk2dSpriteCollectionData collection;
    private int _spriteId;
    private Color _color = Color.white;
    private Vector3 _scale = Vector3.one;

    /// <summary>Raised after the shown drawing changes.</summary>
    public event Action<tk2dBaseSprite> SpriteChanged;

    /// <summary>Makes a sprite of type T on <paramref name="go"/> showing drawing <paramref name="spriteId"/>,
    /// with a MeshRenderer beside it.</summary>
    public static T AddComponent<T>(GameObject go, tk2dSpriteCollectionData spriteCollection, int spriteId) where T : tk2dBaseSprite
    {
        if (go.GetComponent<MeshRenderer>() == null) go.AddComponent<MeshRenderer>();
        T sprite = go.AddComponent<T>();
        sprite.SetSprite(spriteCollection, spriteId);
        return sprite;
    }

    /// <summary>As the other AddComponent, with the drawing given by name.</summary>
    public static T AddComponent<T>(GameObject go, tk2dSpriteCollectionData spriteCollection, string spriteName) where T : tk2dBaseSprite
        => AddComponent<T>(go, spriteCollection, spriteCollection != null ? spriteCollection.GetSpriteIdByName(spriteName, 0) : 0);

    public tk2dSpriteCollectionData Collection
    {
        get => collection;
        set { collection = value; Refresh(); }
    }

    public int spriteId
    {
        get => _spriteId;
        set { if (value != _spriteId) { _spriteId = value; Refresh(); } }
    }

    /// <summary>The drawing shown, or null when the collection or the id is missing.</summary>
    public tk2dSpriteDefinition CurrentSprite =>
        collection != null && collection.IsValidSpriteId(_spriteId) ? collection.spriteDefinitions[_spriteId] : null;

    public Color color { get => _color; set => _color = value; }

    public Vector3 scale { get => _scale; set => _scale = value; }

    /// <summary>Mirrors in x: a negative x scale.</summary>
    public bool FlipX
    {
        get => _scale.x < 0f;
        set { if (value != FlipX) _scale.x = -_scale.x; }
    }

    /// <summary>Mirrors in y: a negative y scale.</summary>
    public bool FlipY
    {
        get => _scale.y < 0f;
        set { if (value != FlipY) _scale.y = -_scale.y; }
    }

    public void SetSprite(int newSpriteId) => spriteId = newSpriteId;

    /// <summary>Shows the drawing of this name in the current collection; false when it has none.</summary>
    public bool SetSprite(string spriteName)
    {
        int id = collection != null ? collection.GetSpriteIdByName(spriteName, -1) : -1;
        if (id >= 0) SetSprite(id);
        return id >= 0;
    }

    public void SetSprite(tk2dSpriteCollectionData newCollection, int newSpriteId)
    {
        collection = newCollection;
        _spriteId = newSpriteId;
        Refresh();
    }

    public bool SetSprite(tk2dSpriteCollectionData newCollection, string spriteName)
    {
        int id = newCollection != null ? newCollection.GetSpriteIdByName(spriteName, -1) : -1;
        if (id >= 0) SetSprite(newCollection, id);
        return id >= 0;
    }

    /// <summary>The shown drawing's trimmed bounds in local space, scaled by the sprite's scale.</summary>
    public Bounds GetBounds() => Scaled(CurrentSprite?.boundsData);

    /// <summary>The shown drawing's untrimmed bounds in local space, scaled by the sprite's scale.</summary>
    public Bounds GetUntrimmedBounds() => Scaled(CurrentSprite?.untrimmedBoundsData);

    private Bounds Scaled(Vector3[] data)
    {
        if (data == null || data.Length < 2) return new Bounds(Vector3.zero, Vector3.zero);
        Vector3 c = Vector3.Scale(data[0], _scale);
        Vector3 s = Vector3.Scale(data[1], _scale);
        return new Bounds(c, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
    }

    /// <summary>Rebuilds the sprite: hands the drawing's material to the renderer.</summary>
    public void Build() => Refresh();

    public void ForceBuild() => Refresh();

    private void Refresh()
    {
        var def = CurrentSprite;
        if (def != null && gameObject != null)
        {
            var mr = GetComponent<MeshRenderer>();
            var mat = def.materialInst != null ? def.materialInst : def.material;
            if (mr != null && mat != null) mr.sharedMaterial = mat;
        }
        SpriteChanged?.Invoke(this);
    }
}

/// <summary>The plain sprite: one quad per drawing.</summary>
public class tk2dSprite : tk2dBaseSprite
{
}

/// <summary>The toolkit's camera: the game parents its ambient effects under it.</summary>
public class tk2dCamera : MonoBehaviour
{
}
