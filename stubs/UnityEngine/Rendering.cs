// Stand-in for UnityEngine's rendering side: Texture, Texture2D, RenderTexture, Graphics,
// ImageConversion, Sprite, Shader, Material, MaterialPropertyBlock, Renderer, SpriteRenderer,
// MeshRenderer, SpriteMask, Camera and SortingLayer, with the enums they take. Nothing is drawn:
// textures keep their pixels in memory (row 0 at the bottom, as in the engine), Blit and
// ReadPixels are plain pixel copies with bilinear sampling, LoadImage decodes a PNG and
// EncodeToPNG writes one; materials keep their properties in dictionaries; a camera only maps
// points between world, viewport and screen; renderers keep their settings and bounds.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public enum SpritePackingMode { Tight = 0, Rectangle = 1 }
    public enum SpriteMaskInteraction { None = 0, VisibleInsideMask = 1, VisibleOutsideMask = 2 }

    /// <summary>A texture: its size, sampling settings and the pixels it holds.</summary>
    public class Texture : Object
    {
        internal int w, h;
        internal Color[] pixels = new Color[0];
        /// <summary>True for formats of 8 bits a channel, whose stored values are rounded to 1/255.</summary>
        internal bool bytes = true;

        public virtual int width { get => w; set => Resize(value, h); }
        public virtual int height { get => h; set => Resize(w, value); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        /// <summary>True when the stored colours are sRGB-encoded (the default for imported art).</summary>
        public bool isDataSRGB { get; set; } = true;
        /// <summary>Both axes' wrap mode (reads the horizontal one).</summary>
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; } = TextureWrapMode.Repeat;
        public TextureWrapMode wrapModeV { get; set; } = TextureWrapMode.Repeat;
        /// <summary>Anisotropic filtering level; kept only, as sampling here is plain bilinear.</summary>
        public int anisoLevel { get; set; } = 1;

        internal void Resize(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("A texture's size can't be negative");
            w = width; h = height;
            pixels = new Color[width * height];
        }

        internal Color Store(Color c)
        {
            if (!bytes) return c;
            return new Color(Q(c.r), Q(c.g), Q(c.b), Q(c.a));
            static float Q(float v) => (float)Math.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;
        }

        internal Color Texel(int x, int y)
        {
            x = Wrap(x, w, wrapModeU); y = Wrap(y, h, wrapModeV);
            return pixels[y * w + x];
        }

        static int Wrap(int i, int n, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat: i %= n; return i < 0 ? i + n : i;
                case TextureWrapMode.Mirror:
                    {
                        int p = ((i % (2 * n)) + 2 * n) % (2 * n);
                        return p < n ? p : 2 * n - 1 - p;
                    }
                case TextureWrapMode.MirrorOnce: i = i < 0 ? -i - 1 : i; return Math.Min(i, n - 1);
                default: return Math.Clamp(i, 0, n - 1);
            }
        }

        /// <summary>The colour at normalized (u, v), bilinear or nearest after the filter mode.</summary>
        internal Color Sample(float u, float v)
        {
            if (w == 0 || h == 0) return default;
            float x = u * w - 0.5f, y = v * h - 0.5f;
            // Trilinear takes this same bilinear path because these textures hold no mip levels;
            // in Unity, Trilinear also blends between mip levels.
            if (filterMode == FilterMode.Point) return Texel((int)Math.Floor(x + 0.5f), (int)Math.Floor(y + 0.5f));
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Texel(x0, y0), b = Texel(x0 + 1, y0), c = Texel(x0, y0 + 1), d = Texel(x0 + 1, y0 + 1);
            return Mix(Mix(a, b, fx), Mix(c, d, fx), fy);
        }

        static Color Mix(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    /// <summary>A texture whose pixels scripts read and write.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            // Only the rounding depends on the format. Every format keeps all four channels, so an
            // RGB24 texture gives back the alpha written to it, where Unity reads that alpha back
            // as 1.
            bytes = textureFormat != TextureFormat.RGBAHalf && textureFormat != TextureFormat.RGBAFloat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        void Readable()
        {
            if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable");
        }

        public Color GetPixel(int x, int y) { Readable(); return Texel(x, y); }

        public Color GetPixelBilinear(float u, float v) { Readable(); return Sample(u, v); }

        public void SetPixel(int x, int y, Color color)
        {
            Readable();
            // Coordinates off the texture are dropped here. Unity's SetPixel instead clamps or
            // repeats them after the texture's wrap mode, as GetPixel does here through Texel.
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            pixels[y * w + x] = Store(color);
        }

        public Color[] GetPixels() { Readable(); return (Color[])pixels.Clone(); }

        public Color32[] GetPixels32()
        {
            Readable();
            var result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels needs one colour for each pixel");
            for (int i = 0; i < colors.Length; i++) pixels[i] = Store(colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("SetPixels32 needs one colour for each pixel");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>
        /// Copies the block <paramref name="source"/> of the active render texture to
        /// (destX, destY) of this texture; pixels outside either texture are skipped.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Readable();
            var from = RenderTexture.active;
            // With no active render texture this throws, where Unity's ReadPixels reads from the
            // screen's back buffer.
            if (from == null) throw new InvalidOperationException("ReadPixels needs an active render texture");
            int sx = (int)Math.Round(source.x), sy = (int)Math.Round(source.y);
            int sw = (int)Math.Round(source.width), sh = (int)Math.Round(source.height);
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.w || fy >= from.h) continue;
                    if (tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    pixels[ty * w + tx] = Store(from.pixels[fy * from.w + fx]);
                }
        }

        public bool Reinitialize(int width, int height)
        {
            Readable();
            Resize(width, height);
            return true;
        }

        /// <summary>
        /// The engine uploads the pixels to the graphics card here; this texture's pixels are
        /// already what it shows, so only the readable flag changes.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    /// <summary>A texture that Graphics.Blit draws into and ReadPixels reads from.</summary>
    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.depth = depth;
            this.format = format;
            this.readWrite = readWrite;
            bytes = format == RenderTextureFormat.ARGB32 || format == RenderTextureFormat.Default;
            Resize(width, height);
        }

        /// <summary>The render texture ReadPixels reads; null stands for the screen.</summary>
        public static RenderTexture active { get; set; }

        public int depth { get; }
        public RenderTextureFormat format { get; }
        public RenderTextureReadWrite readWrite { get; }
        internal bool inUse;

        /// <summary>A pooled render texture of that size and format, cleared to transparent black.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var rt = pool.FirstOrDefault(p => !p.inUse && !p.destroyed && p.w == width && p.h == height
                && p.depth == depthBuffer && p.format == format && p.readWrite == readWrite);
            if (rt == null)
            {
                rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer " + pool.Count };
                pool.Add(rt);
            }
            else Array.Clear(rt.pixels, 0, rt.pixels.Length);
            rt.inUse = true;
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp is null) return;
            temp.inUse = false;
            if (ReferenceEquals(active, temp)) active = null;
        }

        /// <summary>
        /// This always returns true and allocates nothing. In Unity, Create makes the render
        /// texture on the graphics card and can fail.
        /// </summary>
        public bool Create() => true;

        /// <summary>
        /// Unity's Release frees the texture's memory on the graphics card. Here the buffer and
        /// size stay, and the pixels are only cleared to transparent black.
        /// </summary>
        public void Release() => Array.Clear(pixels, 0, pixels.Length);
    }

    /// <summary>The draw calls the code uses, done as pixel copies.</summary>
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, new Vector2(1f, 1f), new Vector2(0f, 0f));

        /// <summary>
        /// Fills <paramref name="dest"/> by sampling <paramref name="source"/> at uv * scale +
        /// offset for each destination pixel centre, then makes dest the active render texture.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            // Unity takes a null destination as the screen and draws there; this stub throws
            // instead.
            if (dest is null) throw new ArgumentNullException(nameof(dest), "Blitting to the screen is not kept");
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                {
                    float u = (x + 0.5f) / dest.w * scale.x + offset.x;
                    float v = (y + 0.5f) / dest.h * scale.y + offset.y;
                    dest.pixels[y * dest.w + x] = dest.Store(source.Sample(u, v));
                }
            RenderTexture.active = dest;
        }

        /// <summary>Copies the whole of one texture into another of the same size.</summary>
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src.w != dst.w || src.h != dst.h) throw new ArgumentException("CopyTexture needs textures of the same size");
            for (int i = 0; i < src.pixels.Length; i++) dst.pixels[i] = dst.Store(src.pixels[i]);
        }
    }

    /// <summary>PNG reading and writing for textures.</summary>
    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Replaces the texture's size and pixels with those of the PNG in <paramref name="data"/>;
        /// false, leaving the texture as it was, when the data is not a PNG this can read.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex is null || data == null) return false;
            Color[] decoded;
            int width, height;
            try
            {
                // Only PNG data decodes here; Unity's LoadImage also reads JPG.
                if (!Png.Decode(data, out width, out height, out decoded)) return false;
            }
            catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException || e is EndOfStreamException)
            {
                return false;
            }
            // Only the size and pixels change: the texture's format and its rounding stay as they
            // were. Unity loads a PNG into ARGB32, so the format can change there.
            tex.Resize(width, height);
            for (int i = 0; i < decoded.Length; i++) tex.pixels[i] = tex.Store(decoded[i]);
            tex.Apply(false, markNonReadable);
            return true;
        }

        /// <summary>The texture as an 8-bit RGBA PNG.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            // This writes the pixels with no readable check, so it also encodes a texture made
            // unreadable by Apply, where Unity refuses a texture that is not readable.
            int w = tex.w, h = tex.h;
            var raw = new byte[h * (w * 4 + 1)];
            int o = 0;
            for (int row = 0; row < h; row++)
            {
                raw[o++] = 0;                                   // filter: none
                int y = h - 1 - row;                            // PNG rows run from the top
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.pixels[y * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);

            var png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            var head = new byte[13];
            BigEndian(head, 0, (uint)w);
            BigEndian(head, 4, (uint)h);
            head[8] = 8; head[9] = 6;                           // 8 bits, RGBA
            Chunk(png, "IHDR", head);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] body)
        {
            var len = new byte[4];
            BigEndian(len, 0, (uint)body.Length);
            s.Write(len, 0, 4);
            var typed = new byte[4 + body.Length];
            Encoding.ASCII.GetBytes(type, 0, 4, typed, 0);
            Array.Copy(body, 0, typed, 4, body.Length);
            s.Write(typed, 0, typed.Length);
            var crc = new byte[4];
            BigEndian(crc, 0, Png.Crc32(typed));
            s.Write(crc, 0, 4);
        }

        static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }
    }

    /// <summary>A PNG decoder: every colour type and bit depth, interlaced or not, with tRNS.</summary>
    internal static class Png
    {
        static uint[] crcTable;

        internal static uint Crc32(byte[] data)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        static uint U32(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

        /// <summary>Decodes to pixels with row 0 at the bottom; false when the data is no PNG.</summary>
        internal static bool Decode(byte[] data, out int width, out int height, out Color[] pixels)
        {
            width = height = 0; pixels = null;
            if (data.Length < 8 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
            int depth = 0, type = 0, interlace = 0;
            byte[] palette = null, alphas = null;
            var idat = new MemoryStream();
            int at = 8;
            bool header = false;
            while (at + 8 <= data.Length)
            {
                int len = (int)U32(data, at);
                string kind = Encoding.ASCII.GetString(data, at + 4, 4);
                int body = at + 8;
                if (len < 0 || body + len > data.Length) return false;
                switch (kind)
                {
                    case "IHDR":
                        width = (int)U32(data, body); height = (int)U32(data, body + 4);
                        depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12];
                        header = true;
                        break;
                    case "PLTE": palette = new byte[len]; Array.Copy(data, body, palette, 0, len); break;
                    case "tRNS": alphas = new byte[len]; Array.Copy(data, body, alphas, 0, len); break;
                    case "IDAT": idat.Write(data, body, len); break;
                }
                at = body + len + 4;
                if (kind == "IEND") break;
            }
            if (!header || width <= 0 || height <= 0) return false;
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || (type == 3 && palette == null)) return false;

            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] bytes = raw.ToArray();

            int bitsPerPixel = channels * depth;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            var result = new Color[width * height];
            int offset = 0;
            // Adam7 passes: start x, start y, step x, step y; one pass covering all when not interlaced.
            int[][] passes = interlace == 1
                ? new[] { new[] { 0, 0, 8, 8 }, new[] { 4, 0, 8, 8 }, new[] { 0, 4, 4, 8 }, new[] { 2, 0, 4, 4 }, new[] { 0, 2, 2, 4 }, new[] { 1, 0, 2, 2 }, new[] { 0, 1, 1, 2 } }
                : new[] { new[] { 0, 0, 1, 1 } };
            foreach (var p in passes)
            {
                int pw = (width - p[0] + p[2] - 1) / p[2], ph = (height - p[1] + p[3] - 1) / p[3];
                if (pw <= 0 || ph <= 0) continue;
                int stride = (pw * bitsPerPixel + 7) / 8;
                var prev = new byte[stride];
                var line = new byte[stride];
                for (int r = 0; r < ph; r++)
                {
                    int filter = bytes[offset++];
                    Array.Copy(bytes, offset, line, 0, stride);
                    offset += stride;
                    Unfilter(filter, line, prev, bpp);
                    int y = p[1] + r * p[3];
                    for (int c = 0; c < pw; c++)
                    {
                        int x = p[0] + c * p[2];
                        result[(height - 1 - y) * width + x] = Pixel(line, c, depth, type, palette, alphas);
                    }
                    var swap = prev; prev = line; line = swap;
                }
            }
            pixels = result;
            return true;
        }

        static void Unfilter(int filter, byte[] line, byte[] prev, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int add = filter switch
                {
                    0 => 0,
                    1 => a,
                    2 => b,
                    3 => (a + b) >> 1,
                    4 => Paeth(a, b, c),
                    _ => throw new InvalidDataException("Unknown PNG filter " + filter),
                };
                line[i] = (byte)(line[i] + add);
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        /// <summary>Sample i of the line (one channel), at its bit depth.</summary>
        static int Sample(byte[] line, int i, int depth)
        {
            switch (depth)
            {
                case 16: return line[i * 2] << 8 | line[i * 2 + 1];
                case 8: return line[i];
                default:
                    {
                        int bit = i * depth, shift = 8 - depth - bit % 8;
                        return (line[bit / 8] >> shift) & ((1 << depth) - 1);
                    }
            }
        }

        static Color Pixel(byte[] line, int x, int depth, int type, byte[] palette, byte[] alphas)
        {
            float max = (1 << depth) - 1;
            switch (type)
            {
                case 0:
                    {
                        int g = Sample(line, x, depth);
                        bool clear = alphas != null && alphas.Length >= 2 && g == (alphas[0] << 8 | alphas[1]);
                        return new Color(g / max, g / max, g / max, clear ? 0f : 1f);
                    }
                case 2:
                    {
                        int r = Sample(line, x * 3, depth), g = Sample(line, x * 3 + 1, depth), b = Sample(line, x * 3 + 2, depth);
                        bool clear = alphas != null && alphas.Length >= 6
                            && r == (alphas[0] << 8 | alphas[1]) && g == (alphas[2] << 8 | alphas[3]) && b == (alphas[4] << 8 | alphas[5]);
                        return new Color(r / max, g / max, b / max, clear ? 0f : 1f);
                    }
                case 3:
                    {
                        int i = Sample(line, x, depth);
                        if (i * 3 + 2 >= palette.Length) throw new InvalidDataException("PNG palette index out of range");
                        float a = alphas != null && i < alphas.Length ? alphas[i] / 255f : 1f;
                        return new Color(palette[i * 3] / 255f, palette[i * 3 + 1] / 255f, palette[i * 3 + 2] / 255f, a);
                    }
                case 4:
                    {
                        int g = Sample(line, x * 2, depth), a = Sample(line, x * 2 + 1, depth);
                        return new Color(g / max, g / max, g / max, a / max);
                    }
                default:
                    return new Color(Sample(line, x * 4, depth) / max, Sample(line, x * 4 + 1, depth) / max,
                        Sample(line, x * 4 + 2, depth) / max, Sample(line, x * 4 + 3, depth) / max);
            }
        }
    }

    /// <summary>
    /// A sprite: a rect of a texture with a pivot and a pixels-per-unit scale, and the mesh drawn
    /// for it (a quad over the rect until OverrideGeometry replaces it).
    /// </summary>
    public class Sprite : Object
    {
        Vector2[] verts;
        ushort[] tris;

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            if (pixelsPerUnit <= 0f) throw new ArgumentException("pixelsPerUnit must be above zero");
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width + 0.001f || rect.y + rect.height > texture.height + 0.001f)
                throw new ArgumentException($"Sprite rect {rect.x},{rect.y} {rect.width}x{rect.height} lies outside texture {texture.width}x{texture.height}");
            var s = new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                packingMode = meshType == SpriteMeshType.FullRect ? SpritePackingMode.Rectangle : SpritePackingMode.Tight,
            };
            // The mesh is always this full-rect quad, even for the default Tight mesh type, and
            // extrude is never read. In Unity, Tight builds a mesh fitted to the texture's visible
            // pixels, padded by extrude.
            s.SetGeometry(new[] { new Vector2(0f, 0f), new Vector2(rect.width, 0f), new Vector2(rect.width, rect.height), new Vector2(0f, rect.height) },
                new ushort[] { 0, 3, 2, 2, 1, 0 });
            return s;
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>The pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        /// <summary>Where the sprite sits in its texture; a sprite made by Create is not packed, so this is its rect.</summary>
        public Rect textureRect => rect;
        public Vector2 textureRectOffset => new Vector2(0f, 0f);
        public bool packed => false;
        public SpritePackingMode packingMode { get; private set; }
        /// <summary>The mesh's vertices in local units (pixels less the pivot, over pixels per unit).</summary>
        public Vector2[] vertices => (Vector2[])verts.Clone();
        public ushort[] triangles => (ushort[])tris.Clone();
        public Vector2[] uv
        {
            get
            {
                var result = new Vector2[verts.Length];
                for (int i = 0; i < verts.Length; i++)
                {
                    float px = verts[i].x * pixelsPerUnit + pivot.x + rect.x, py = verts[i].y * pixelsPerUnit + pivot.y + rect.y;
                    result[i] = new Vector2(px / texture.width, py / texture.height);
                }
                return result;
            }
        }

        /// <summary>The box around the mesh in local units.</summary>
        public Bounds bounds
        {
            get
            {
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                foreach (var v in verts)
                {
                    x0 = Math.Min(x0, v.x); y0 = Math.Min(y0, v.y); x1 = Math.Max(x1, v.x); y1 = Math.Max(y1, v.y);
                }
                return new Bounds(new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, 0f), new Vector3(x1 - x0, y1 - y0, 0.2f));
            }
        }

        /// <summary>
        /// Replaces the mesh; <paramref name="vertices"/> are in pixels from the rect's
        /// bottom-left corner and must lie inside the rect.
        /// </summary>
        public void OverrideGeometry(Vector2[] vertices, ushort[] triangles)
        {
            if (vertices == null || triangles == null) throw new ArgumentNullException(vertices == null ? nameof(vertices) : nameof(triangles));
            foreach (var v in vertices)
                if (v.x < -0.001f || v.y < -0.001f || v.x > rect.width + 0.001f || v.y > rect.height + 0.001f)
                    throw new ArgumentException($"Vertex {v.x},{v.y} lies outside the sprite rect {rect.width}x{rect.height}");
            if (triangles.Length % 3 != 0) throw new ArgumentException("Triangles come in threes");
            foreach (var t in triangles)
                if (t >= vertices.Length) throw new ArgumentException($"Triangle index {t} past the {vertices.Length} vertices");
            SetGeometry(vertices, triangles);
        }

        void SetGeometry(Vector2[] pixelVerts, ushort[] triangles)
        {
            verts = new Vector2[pixelVerts.Length];
            for (int i = 0; i < pixelVerts.Length; i++)
                verts[i] = new Vector2((pixelVerts[i].x - pivot.x) / pixelsPerUnit, (pixelVerts[i].y - pivot.y) / pixelsPerUnit);
            tris = (ushort[])triangles.Clone();
        }
    }

    /// <summary>A shader, known by name.</summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();

        Shader() { }

        /// <summary>
        /// The shader of that name. The stand-in has no shader files, so every name is taken as
        /// one; the same name gives the same shader.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!known.TryGetValue(name, out var s) || s.destroyed) known[name] = s = new Shader { name = name };
            return s;
        }
    }

    /// <summary>A material: a shader and the properties set on it.</summary>
    public class Material : Object
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        internal readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        /// <summary>A copy of <paramref name="source"/>: its shader and every property.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
            renderQueue = source.renderQueue;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// A fresh material here reads -1 until something sets it, where Unity's getter reports the
        /// shader's queue when the material does not override it.
        /// </summary>
        public int renderQueue { get; set; } = -1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>
        /// Only properties that were set on this material count here. Unity asks the shader, so a
        /// property the shader declares counts even before any value is set.
        /// </summary>
        public bool HasProperty(string name) => floats.ContainsKey(name) || colors.ContainsKey(name) || vectors.ContainsKey(name) || textures.ContainsKey(name);
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetInt(string name, int value) => floats[name] = value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var v) ? v : new Color(0f, 0f, 0f, 0f);
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public Vector4 GetVector(string name) => vectors.TryGetValue(name, out var v) ? v : new Vector4(0f, 0f, 0f, 0f);
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var v) ? v : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    /// <summary>Per-renderer property overrides, kept by name.</summary>
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        internal readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public bool isEmpty => floats.Count == 0 && colors.Count == 0 && textures.Count == 0;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out var v) ? v : new Color(0f, 0f, 0f, 0f);
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var v) ? v : null;

        public void Clear()
        {
            floats.Clear(); colors.Clear(); textures.Clear();
        }

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            Clear();
            foreach (var kv in other.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in other.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in other.textures) textures[kv.Key] = kv.Value;
        }
    }

    /// <summary>A sorting layer: the project's list, which the host fills through Define.</summary>
    public struct SortingLayer
    {
        static readonly List<SortingLayer> all = new List<SortingLayer> { new SortingLayer { id = 0, name = "Default", value = 0 } };
        static int nextId = 1;

        public int id { get; private set; }
        public string name { get; private set; }
        /// <summary>The layer's place in draw order.</summary>
        public int value { get; private set; }

        public static SortingLayer[] layers => all.ToArray();

        /// <summary>Adds a layer after the others (host set-up; the engine reads them from the project).</summary>
        public static SortingLayer Define(string name)
        {
            int found = all.FindIndex(l => l.name == name);
            if (found >= 0) return all[found];
            var layer = new SortingLayer { id = nextId++, name = name, value = all.Count };
            all.Add(layer);
            return layer;
        }

        public static int NameToID(string name)
        {
            int found = all.FindIndex(l => l.name == name);
            return found >= 0 ? all[found].id : 0;
        }

        public static string IDToName(int id)
        {
            int found = all.FindIndex(l => l.id == id);
            return found >= 0 ? all[found].name : "<unknown layer>";
        }

        public static bool IsValid(int id) => all.Exists(l => l.id == id);

        public static int GetLayerValueFromID(int id)
        {
            int found = all.FindIndex(l => l.id == id);
            return found >= 0 ? all[found].value : 0;
        }
    }

    /// <summary>What draws an object: its materials, sorting and bounds.</summary>
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        bool ownMaterial;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        /// <summary>
        /// This only checks the renderer's own flags and its object's activity. Unity's isVisible
        /// is true only when some camera actually sees the renderer.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get => SortingLayer.IDToName(sortingLayerID); set => sortingLayerID = SortingLayer.NameToID(value); }
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => shared.Length > 0 ? shared[0] : null;
            set { shared = value is null ? new Material[0] : new[] { value }; ownMaterial = false; }
        }

        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = value ?? new Material[0]; ownMaterial = false; } }

        /// <summary>This renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (shared.Length == 0) return null;
                if (!ownMaterial)
                {
                    shared[0] = new Material(shared[0]) { name = shared[0].name + " (Instance)" };
                    ownMaterial = true;
                }
                return shared[0];
            }
            set => sharedMaterial = value;
        }

        /// <summary>The box the renderer covers in world space.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, new Vector3(0f, 0f, 0f));

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) block.Clear();
            else block.CopyFrom(properties);
        }

        /// <summary>World bounds of a local box, through the transform.</summary>
        internal Bounds World(Bounds local)
        {
            Vector3 lo = local.min, hi = local.max;
            var b = new Bounds(transform.TransformPoint(lo), new Vector3(0f, 0f, 0f));
            b.Encapsulate(transform.TransformPoint(new Vector3(hi.x, lo.y, lo.z)));
            b.Encapsulate(transform.TransformPoint(new Vector3(lo.x, hi.y, lo.z)));
            b.Encapsulate(transform.TransformPoint(new Vector3(hi.x, hi.y, lo.z)));
            b.Encapsulate(transform.TransformPoint(new Vector3(lo.x, lo.y, hi.z)));
            b.Encapsulate(transform.TransformPoint(new Vector3(hi.x, lo.y, hi.z)));
            b.Encapsulate(transform.TransformPoint(new Vector3(lo.x, hi.y, hi.z)));
            b.Encapsulate(transform.TransformPoint(hi));
            return b;
        }
    }

    /// <summary>Draws a sprite, tinted and flipped.</summary>
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }

        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, new Vector3(0f, 0f, 0f));
                var local = sprite.bounds;
                var c = local.center;
                if (flipX) c.x = -c.x;
                if (flipY) c.y = -c.y;
                local.center = c;
                return World(local);
            }
        }
    }

    /// <summary>Draws the object's mesh; the stand-in has no meshes, so its bounds are its position.</summary>
    public class MeshRenderer : Renderer { }

    /// <summary>Hides or shows sprites that interact with masks, through its sprite's shape.</summary>
    public class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }

        public override Bounds bounds => sprite == null ? base.bounds : World(sprite.bounds);
    }

    /// <summary>
    /// A camera looking along +z, without rotation: it maps points between world, viewport
    /// (0..1, z the distance in front) and screen pixels, orthographic or with perspective.
    /// </summary>
    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();

        public Camera() { cameras.Add(this); }

        /// <summary>
        /// A camera counts here when it is enabled on an active object. Camera.main then takes the
        /// first such camera without the MainCamera tag that Unity's Camera.main requires.
        /// </summary>
        static IEnumerable<Camera> Live()
        {
            cameras.RemoveAll(c => c.destroyed);
            return cameras.Where(c => c.owner != null && c.enabled && c.gameObject.activeInHierarchy);
        }

        /// <summary>The first enabled camera on an active object, in the order they were made.</summary>
        public static Camera main => Live().FirstOrDefault();

        public static Camera[] allCameras => Live().ToArray();
        public static int allCamerasCount => Live().Count();

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        /// <summary>
        /// Without a target texture the height is fixed at 1080 and the width follows from aspect.
        /// Unity uses the real screen's pixel size here.
        /// </summary>
        public int pixelHeight => targetTexture != null ? targetTexture.height : 1080;
        public int pixelWidth => targetTexture != null ? targetTexture.width : (int)Math.Round(pixelHeight * aspect);

        /// <summary>Half the view's height at a distance in front of the camera.</summary>
        float HalfHeight(float distance) => orthographic ? orthographicSize : distance * (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var eye = transform.position;
            float d = position.z - eye.z;
            float hh = HalfHeight(d), hw = hh * aspect;
            if (hh == 0f) return new Vector3(0.5f, 0.5f, d);
            return new Vector3((position.x - eye.x) / (2f * hw) + 0.5f, (position.y - eye.y) / (2f * hh) + 0.5f, d);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var eye = transform.position;
            float hh = HalfHeight(position.z), hw = hh * aspect;
            return new Vector3(eye.x + (position.x - 0.5f) * 2f * hw, eye.y + (position.y - 0.5f) * 2f * hh, eye.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) =>
            ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));

        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);

        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
    }
}
