/*
 * Recolours to a target hue with the original saturation and value, and scales alpha, capped at
 * 255.
 */
using UnityEngine;



namespace Vespa.Boss.Moves;



/// <summary>
/// Turns a colour to the given hue, keeping its saturation and value, and scales
/// its alpha.
/// </summary>
internal static class HueTurn
{
    public static Color32 Of(Color32 c, float hue01, float alphaGain = 1)
    {
        // The input hue is discarded, and alpha is forced opaque for the conversion.
        Color.RGBToHSV(new Color32(c.r, c.g, c.b, 255), out _, out float s, out float v);
        Color r = Color.HSVToRGB(hue01, s, v);
        return new Color32(
            (byte)Mathf.RoundToInt(r.r * 255), (byte)Mathf.RoundToInt(r.g * 255),
            (byte)Mathf.RoundToInt(r.b * 255), (byte)Mathf.Min(255, Mathf.RoundToInt(c.a * alphaGain)));
    }
}
