// Stand-in for the game's localisation (TeamCherry.Localization: Language, its sheets of keyed
// texts, and LocalisedString, a sheet and key read in the current language), its random text
// collections (LocalisedTextCollectionData, picked from through LocalisedTextCollectionField),
// and its nested fade groups (TeamCherry.NestedFadeGroup: an alpha that a group hands down to a
// renderer).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TeamCherry.Localization;
using UnityEngine;

namespace TeamCherry.Localization
{
    /// <summary>
    /// The texts of the current language, kept as sheets of key to text. A missing text reads
    /// as "!!sheet/key!!", so a gap shows on screen.
    /// </summary>
    public static class Language
    {
        private static readonly Dictionary<string, Dictionary<string, string>> sheets =
            new Dictionary<string, Dictionary<string, string>>();

        /// <summary>The language in use, as its code.</summary>
        public static string CurrentLanguage { get; set; } = "EN";

        public static bool HasSheet(string sheetTitle) => sheetTitle != null && sheets.ContainsKey(sheetTitle);

        public static bool Has(string key, string sheetTitle) =>
            key != null && sheetTitle != null && sheets.TryGetValue(sheetTitle, out var sheet) && sheet.ContainsKey(key);

        /// <summary>The text of <paramref name="key"/> in <paramref name="sheetTitle"/>.</summary>
        public static string Get(string key, string sheetTitle)
        {
            if (Has(key, sheetTitle)) return sheets[sheetTitle][key];
            return "!!" + sheetTitle + "/" + key + "!!";
        }

        /// <summary>The keys of a sheet (none for a missing sheet). The plug-in patches this.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<string> GetKeys(string sheetTitle)
        {
            if (sheetTitle == null || !sheets.TryGetValue(sheetTitle, out var sheet)) return new string[0];
            return new List<string>(sheet.Keys);
        }

        /// <summary>Sets the text of a key, making the sheet when it is new (as a loaded sheet does).</summary>
        public static void SetEntry(string sheetTitle, string key, string text)
        {
            if (!sheets.TryGetValue(sheetTitle, out var sheet)) sheets[sheetTitle] = sheet = new Dictionary<string, string>();
            sheet[key] = text;
        }
    }

    /// <summary>A sheet and a key: its text in the current language.</summary>
    [Serializable]
    public struct LocalisedString : IEquatable<LocalisedString>
    {
        public string Sheet;
        public string Key;

        public LocalisedString(string sheet, string key)
        {
            Sheet = sheet;
            Key = key;
        }

        public bool IsEmpty => string.IsNullOrEmpty(Sheet) || string.IsNullOrEmpty(Key);

        public bool Exists => !IsEmpty && Language.Has(Key, Sheet);

        /// <summary>The text, or "" when no sheet or key is set.</summary>
        public override string ToString() => IsEmpty ? "" : Language.Get(Key, Sheet);

        public static implicit operator string(LocalisedString s) => s.ToString();

        public bool Equals(LocalisedString other) => Sheet == other.Sheet && Key == other.Key;

        public override bool Equals(object obj) => obj is LocalisedString other && Equals(other);

        public override int GetHashCode() => ((Sheet ?? "") + "/" + (Key ?? "")).GetHashCode();
    }
}

namespace TeamCherry.NestedFadeGroup
{
    /// <summary>
    /// An alpha that multiplies down a hierarchy: a group's own AlphaSelf times its parent
    /// group's alpha gives its AlphaTotal, which the concrete groups hand to what they draw.
    /// </summary>
    public abstract class NestedFadeGroupBase : MonoBehaviour
    {
        private float alphaSelf = 1f;

        public float AlphaSelf
        {
            get => alphaSelf;
            set
            {
                alphaSelf = value;
                Apply();
            }
        }

        /// <summary>This group's alpha times that of the nearest group above it.</summary>
        public float AlphaTotal
        {
            get
            {
                float alpha = alphaSelf;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    var above = t.GetComponent<NestedFadeGroupBase>();
                    if (above != null) return alpha * above.AlphaTotal;
                }
                return alpha;
            }
        }

        protected virtual void Awake() => Apply();

        /// <summary>Hands the current total alpha to what this group draws.</summary>
        public void Apply() => OnAlphaChanged(AlphaTotal);

        protected abstract void OnAlphaChanged(float alpha);
    }

    /// <summary>A fade group that sets its SpriteRenderer's alpha.</summary>
    public class NestedFadeGroupSpriteRenderer : NestedFadeGroupBase
    {
        protected override void OnAlphaChanged(float alpha)
        {
            var sr = gameObject != null ? GetComponent<SpriteRenderer>() : null;
            if (sr == null) return;
            Color c = sr.color;
            c.a = alpha;
            sr.color = c;
        }
    }
}

/// <summary>A set of texts to pick from: keys under one base key of a sheet.</summary>
public class LocalisedTextCollectionData : ScriptableObject
{
    private static readonly System.Random Dice = new System.Random();

    private LocalisedString template;
    private LocalisedString[] strings = new LocalisedString[0];

    public LocalisedTextCollectionData() { }

    /// <summary>The texts are the template's key numbered _1, _2 ... that the sheet has, or the
    /// template's own key when it has none of those.</summary>
    public LocalisedTextCollectionData(LocalisedString template)
    {
        this.template = template;
    }

    public LocalisedString Template => template;

    private LocalisedString[] Strings()
    {
        if (strings.Length > 0 || template.IsEmpty) return strings;
        var found = new List<LocalisedString>();
        for (int i = 1; Language.Has(template.Key + "_" + i, template.Sheet); i++)
            found.Add(new LocalisedString(template.Sheet, template.Key + "_" + i));
        return found.Count > 0 ? found.ToArray() : new[] { template };
    }

    /// <summary>One of the texts, at random. The plug-in patches this for its own order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public LocalisedString GetRandom()
    {
        var all = Strings();
        return all.Length == 0 ? default : all[Dice.Next(all.Length)];
    }
}

/// <summary>A text field that reads either one string or a collection to pick from.</summary>
[Serializable]
public class LocalisedTextCollectionField
{
    private LocalisedString text;
    private LocalisedTextCollectionData customData;

    public LocalisedString GetRandom() => customData != null ? customData.GetRandom() : text;

    public bool IsEmpty => customData == null && text.IsEmpty;
}
