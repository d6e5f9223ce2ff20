/*
 * Reads a texture's pixels back from the graphics card, for sheets the game keeps unreadable on
 * the CPU side. Draw copies a whole texture into a temporary render texture; a caller may instead
 * blit just the part it wants into one of its own (linear, half-float, from GetTemporary).
 * ReadNow reads such a render texture back at once and hands it back to the pool, giving the
 * pixels as bytes, row by row from the bottom. Encode tells ReadNow how the source stored its
 * colours: a linear copy of a colour (sRGB) sheet holds its colours decoded, and ReadNow encodes
 * them again, so the bytes are the sheet's own.
 */
using UnityEngine;

namespace BossKit.Core;

static class GpuCopy
{
    /// <summary>How the source of a copy stored its colours.</summary>
    public readonly struct Encoding
    {
        /// <summary>The copy holds decoded (linear) colours of a colour sheet: ReadNow encodes them back.</summary>
        public readonly bool Srgb;

        public Encoding(bool srgb) => Srgb = srgb;
    }

    /// <summary>
    /// How <paramref name="source"/>'s colours come out in a linear copy: decoded when the game
    /// renders in linear space and the texture holds colour (sRGB) data.
    /// </summary>
    public static Encoding Encode(Texture source) =>
        new(source != null && QualitySettings.activeColorSpace == ColorSpace.Linear && source.isDataSRGB);

    /// <summary>
    /// The whole of <paramref name="source"/> copied into a temporary linear half-float render
    /// texture of its size, for ReadNow (which gives it back to the pool).
    /// </summary>
    public static RenderTexture Draw(Texture source)
    {
        var rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        Graphics.Blit(source, rt);
        return rt;
    }

    /// <summary>
    /// Reads <paramref name="rt"/> back now, row-major from the bottom row, as bytes, and releases
    /// it to the temporary pool. The active render texture is left as it was.
    /// </summary>
    public static Color32[] ReadNow(RenderTexture rt, Encoding encoding)
    {
        if (rt == null) return new Color32[0];
        using (Clock.Time($"read back {rt.width}x{rt.height}"))
        {
            var w = rt.width;
            var h = rt.height;
            var was = RenderTexture.active;
            Color[] pixels;
            try
            {
                RenderTexture.active = rt;
                // Half floats keep the copy's precision until the one rounding below.
                var read = new Texture2D(w, h, TextureFormat.RGBAHalf, false);
                read.ReadPixels(new Rect(0f, 0f, w, h), 0, 0);
                read.Apply(false);
                pixels = read.GetPixels();
                Object.Destroy(read);
            }
            finally
            {
                RenderTexture.active = was;
                RenderTexture.ReleaseTemporary(rt);
            }
            var bytes = new Color32[pixels.Length];
            for (var i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                if (encoding.Srgb)
                {
                    c.r = Mathf.LinearToGammaSpace(c.r);
                    c.g = Mathf.LinearToGammaSpace(c.g);
                    c.b = Mathf.LinearToGammaSpace(c.b);
                }
                bytes[i] = new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
            }
            return bytes;
        }
    }

    /// <summary>0..1 to 0..255, rounded to nearest; 0.5 becomes 128.</summary>
    static byte Byte(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
}
