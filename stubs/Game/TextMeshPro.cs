// Stand-in for the text renderer the game uses (namespace TMProOld): text components
// (TMP_Text, TextMeshPro) with their font, text, colour, size and alignment; font assets with
// their face metrics and glyph table; sprite assets for inline sprites; the text utilities'
// name hash; and MaterialReferenceManager, the registry that rich-text tags such as
// <font="..."> and <sprite="..."> look fonts and sprite assets up in by that hash.
using System.Collections.Generic;
using UnityEngine;

namespace TMProOld
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, TopJustified,
        Left, Center, Right, Justified,
        BottomLeft, Bottom, BottomRight, BottomJustified,
        BaselineLeft, Baseline, BaselineRight, BaselineJustified,
        MidlineLeft, Midline, MidlineRight, MidlineJustified,
        CaplineLeft, Capline, CaplineRight, CaplineJustified,
    }

    /// <summary>A font face's metrics, in the font's own units.</summary>
    public class FaceInfo
    {
        public string Name = "";
        public float PointSize;
        public float Scale = 1f;
        public int CharacterCount;
        public float LineHeight;
        public float Baseline;
        public float Ascender;
        public float CapHeight;
        public float Descender;
        public float CenterLine;
        public float SuperscriptOffset;
        public float SubscriptOffset;
        public float SubSize;
        public float Underline;
        public float UnderlineThickness;
        public float TabWidth;
        public float Padding;
        public float AtlasWidth;
        public float AtlasHeight;
    }

    /// <summary>A glyph's place in the atlas and its metrics.</summary>
    public class TMP_Glyph
    {
        public int id;
        public float x, y, width, height, xOffset, yOffset, xAdvance, scale = 1f;
    }

    /// <summary>Something looked up by a hash of its name.</summary>
    public abstract class TMP_Asset : ScriptableObject
    {
        public int hashCode;
        public Material material;
        public int materialHashCode;
    }

    /// <summary>A font: its face metrics and its glyphs by character code.</summary>
    public class TMP_FontAsset : TMP_Asset
    {
        public FaceInfo fontInfo = new FaceInfo();
        public Dictionary<int, TMP_Glyph> characterDictionary = new Dictionary<int, TMP_Glyph>();
        public Texture2D atlas;

        public bool HasCharacter(int character) => characterDictionary != null && characterDictionary.ContainsKey(character);
    }

    /// <summary>One inline sprite of a sprite asset: its rect in the sheet and how it sits on the line.</summary>
    public class TMP_Sprite : TMP_Glyph
    {
        public string name = "";
        public int hashCode;
        public int unicode;
        public Vector2 pivot;
        public Sprite sprite;
    }

    /// <summary>A sheet of inline sprites for <sprite="asset" name="..."> tags.</summary>
    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_Sprite> spriteInfoList = new List<TMP_Sprite>();

        /// <summary>The index of the sprite with this name hash, or -1.</summary>
        public int GetSpriteIndexFromHashcode(int hash)
        {
            for (int i = 0; i < spriteInfoList.Count; i++)
                if (spriteInfoList[i] != null && spriteInfoList[i].hashCode == hash) return i;
            return -1;
        }

        public int GetSpriteIndexFromName(string name) => GetSpriteIndexFromHashcode(TMP_TextUtilities.GetSimpleHashCode(name));
    }

    public static class TMP_TextUtilities
    {
        /// <summary>A case-sensitive hash of a name, by which assets are registered and found.</summary>
        public static int GetSimpleHashCode(string s)
        {
            int hash = 0;
            if (s == null) return hash;
            unchecked
            {
                foreach (char c in s) hash = hash * 31 + c;
            }
            return hash;
        }
    }

    /// <summary>The registry of fonts and sprite assets that rich-text tags name.</summary>
    public class MaterialReferenceManager
    {
        private static readonly Dictionary<int, TMP_FontAsset> fonts = new Dictionary<int, TMP_FontAsset>();
        private static readonly Dictionary<int, TMP_SpriteAsset> spriteAssets = new Dictionary<int, TMP_SpriteAsset>();
        private static readonly Dictionary<int, Material> materials = new Dictionary<int, Material>();

        /// <summary>Registers a font under its hashCode (and its material under its materialHashCode).</summary>
        public static void AddFontAsset(TMP_FontAsset fontAsset)
        {
            if (fontAsset == null || fonts.ContainsKey(fontAsset.hashCode)) return;
            fonts[fontAsset.hashCode] = fontAsset;
            if (fontAsset.material != null) materials[fontAsset.materialHashCode] = fontAsset.material;
        }

        public static void AddSpriteAsset(TMP_SpriteAsset spriteAsset) =>
            AddSpriteAsset(spriteAsset != null ? spriteAsset.hashCode : 0, spriteAsset);

        /// <summary>Registers a sprite asset under <paramref name="hashCode"/>; a taken hash keeps its first asset.</summary>
        public static void AddSpriteAsset(int hashCode, TMP_SpriteAsset spriteAsset)
        {
            if (spriteAsset == null || spriteAssets.ContainsKey(hashCode)) return;
            spriteAssets[hashCode] = spriteAsset;
            if (spriteAsset.material != null) materials[spriteAsset.materialHashCode] = spriteAsset.material;
        }

        public static bool TryGetFontAsset(int hashCode, out TMP_FontAsset fontAsset) => fonts.TryGetValue(hashCode, out fontAsset);

        public static bool TryGetSpriteAsset(int hashCode, out TMP_SpriteAsset spriteAsset) => spriteAssets.TryGetValue(hashCode, out spriteAsset);

        public static bool TryGetMaterial(int hashCode, out Material material) => materials.TryGetValue(hashCode, out material);
    }

    /// <summary>A text: its string, font, colour, size and alignment. Nothing is drawn.</summary>
    public class TMP_Text : MonoBehaviour
    {
        private string m_text = "";

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public TMP_FontAsset font { get; set; }
        public Color color { get; set; } = Color.white;
        public float alpha
        {
            get => color.a;
            set { Color c = color; c.a = value; color = c; }
        }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
    }

    /// <summary>A text drawn in the world on a MeshRenderer.</summary>
    public class TextMeshPro : TMP_Text
    {
    }

    /// <summary>A text drawn on a UI canvas.</summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }
}
