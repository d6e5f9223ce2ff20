/*
 * Builds and caches a gold copy of her flame material. Of reads the hue setting, takes the shared
 * material of the "Flame" child's particle renderer, reads its texture back from the GPU, turns
 * each pixel's hue and wraps the result in a clone of that material. Results are kept per source
 * material and hue step, so later calls return the same material. StartColour then uses white for
 * a gold sheet and Tint when there is none.
 */
using BepInEx.Configuration;
using BossKit.Core;
using UnityEngine;

namespace Vespa.Boss.Moves;

/// <summary>
/// Her flames recoloured gold: a hue-turned copy of the Flame sheet's texture, made once per
/// sheet and hue step and kept.
/// </summary>
internal static class EmberGold
{
  internal static readonly Color Tint = new(1f, 0.82f, 0.45f, 1f);
  internal static ConfigEntry<float> Hue;
  internal static float Degrees => Hue == null ? 0f : Hue.Value;

  public static Material Of(Kit k, Transform signis, string who)
  {
    float hue = Degrees;
    // A hue of zero or below means no recolour, and a null result leaves the caller on the plain
    // sheet.
    if (hue <= 0f) return null;
    Material sheet = signis && signis.Find("Flame") is { } f
      && f.GetComponent<ParticleSystemRenderer>() is { } r ? r.sharedMaterial : null;
    Texture key = sheet ? sheet.mainTexture : null;
    if (!sheet || !key) return null;
    // Tenths of a degree after wrapping, so 45.26 gives 452.6, rounded to 453, and a turn of
    // 453/3600 of the full circle.
    int steps = Mathf.RoundToInt(Mathf.Repeat(hue, 360f) * 10f);
    // A cached material that Unity has since destroyed fails the truth test, so it is rebuilt and
    // overwritten below.
    if (made.TryGetValue((sheet, steps), out Material have) && have) return have;
    Color32[] shown = GpuCopy.ReadNow(GpuCopy.Draw(key), GpuCopy.Encode(key));
    float turn = steps / 3600f;
    for (int i = 0; i < shown.Length; i++) shown[i] = HueTurn.Of(shown[i], turn, 1f);
    Texture2D gold = new(key.width, key.height, TextureFormat.RGBA32, false)
    { name = key.name + " gold", filterMode = key.filterMode,
      wrapModeU = key.wrapModeU, wrapModeV = key.wrapModeV, anisoLevel = key.anisoLevel };
    gold.SetPixels32(shown);
    // No mipmaps are built and the CPU copy is released, so the pixels can't be read back from
    // this texture afterwards.
    gold.Apply(false, true);
    Material m = new(sheet) { name = sheet.name + " gold", mainTexture = gold };
    made[(sheet, steps)] = m;
    return m;
  }

  /// <summary>A gold sheet's own original colours, where Tint would darken them again.</summary>
  public static Color StartColour(Material gold) => gold ? Color.white : Tint;

  private static readonly System.Collections.Generic.Dictionary<(Material, int), Material> made = new();
}
