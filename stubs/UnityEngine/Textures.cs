// Stand-in for UnityEngine textures: Texture, Texture2D and RenderTexture keep real pixel buffers; PNG encode/decode.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public partial class Texture : Object
    {
        internal int m_Width, m_Height;
        internal Color[] m_Pixels;
        public virtual int width { get { return m_Width; } set { throw new NotImplementedException(); } }
        public virtual int height { get { return m_Height; } set { throw new NotImplementedException(); } }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
        public float mipMapBias { get; set; }
        public IntPtr GetNativeTexturePtr() { return IntPtr.Zero; }
        internal Color[] Buffer()
        {
            int n = Math.Max(0, m_Width) * Math.Max(0, m_Height);
            if (m_Pixels == null || m_Pixels.Length != n) m_Pixels = new Color[n];
            return m_Pixels;
        }
        internal Color Sample(int x, int y)
        {
            var b = Buffer(); if (b.Length == 0) return Color.clear;
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height; }
            else { x = Mathf.Clamp(x, 0, m_Width - 1); y = Mathf.Clamp(y, 0, m_Height - 1); }
            return b[y * m_Width + x];
        }
        internal void Fill(Color c) { var b = Buffer(); for (int i = 0; i < b.Length; i++) b[i] = c; }
        internal void CopyScaledFrom(Texture src)
        {
            var d = Buffer(); var s = src.Buffer();
            if (src.m_Width <= 0 || src.m_Height <= 0) return;
            for (int y = 0; y < m_Height; y++)
            {
                int sy = Math.Min(src.m_Height - 1, (int)((y + 0.5f) * src.m_Height / m_Height));
                for (int x = 0; x < m_Width; x++)
                {
                    int sx = Math.Min(src.m_Width - 1, (int)((x + 0.5f) * src.m_Width / m_Width));
                    d[y * m_Width + x] = s[sy * src.m_Width + sx];
                }
            }
        }
        internal override Object CloneObject()
        {
            var t = (Texture)base.CloneObject();
            if (m_Pixels != null) t.m_Pixels = (Color[])m_Pixels.Clone();
            return t;
        }
    }

    public sealed partial class Texture2D : Texture
    {
        TextureFormat m_Format;
        bool m_MipChain;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap) : this(width, height, format, mipmap, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap, bool linear)
        {
            if (width < 0 || height < 0) throw new UnityException("Failed to create texture because of invalid parameters.");
            m_Width = width; m_Height = height; m_Format = format; m_MipChain = mipmap;
            Fill(HasAlpha ? new Color(1f, 1f, 1f, 1f) : Color.white);
        }
        public override int width { get { return m_Width; } set { throw new UnityException("Texture2D.width is read-only"); } }
        public override int height { get { return m_Height; } set { throw new UnityException("Texture2D.height is read-only"); } }
        public TextureFormat format { get { return m_Format; } }
        public int mipmapCount { get { if (!m_MipChain) return 1; int n = 1, s = Math.Max(m_Width, m_Height); while (s > 1) { s >>= 1; n++; } return n; } }
        public bool alphaIsTransparency { get; set; }
        bool HasAlpha { get { return m_Format != TextureFormat.RGB24 && m_Format != TextureFormat.RGB565 && m_Format != TextureFormat.DXT1 && m_Format != TextureFormat.R16 && m_Format != TextureFormat.RHalf && m_Format != TextureFormat.RFloat && m_Format != TextureFormat.RGHalf && m_Format != TextureFormat.RGFloat; } }
        bool Is8Bit { get { return m_Format == TextureFormat.RGB24 || m_Format == TextureFormat.RGBA32 || m_Format == TextureFormat.ARGB32 || m_Format == TextureFormat.BGRA32 || m_Format == TextureFormat.Alpha8; } }
        Color Store(Color c)
        {
            if (!HasAlpha) c.a = 1f;
            if (m_Format == TextureFormat.Alpha8) c = new Color(1f, 1f, 1f, c.a);
            if (Is8Bit) c = (Color32)c;
            return c;
        }

        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.Fill(Color.white); return t; } }
        public static Texture2D blackTexture { get { var t = new Texture2D(4, 4); t.Fill(new Color(0f, 0f, 0f, 0f)); return t; } }

        public Color GetPixel(int x, int y) { return Sample(x, y); }
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * m_Width - 0.5f, fy = v * m_Height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy); float tx = fx - x0, ty = fy - y0;
            return Color.Lerp(Color.Lerp(Sample(x0, y0), Sample(x0 + 1, y0), tx), Color.Lerp(Sample(x0, y0 + 1), Sample(x0 + 1, y0 + 1), tx), ty);
        }
        public Color[] GetPixels() { return (Color[])Buffer().Clone(); }
        public Color[] GetPixels(int miplevel) { return GetPixels(); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            var r = new Color[blockWidth * blockHeight]; var b = Buffer();
            for (int j = 0; j < blockHeight; j++) Array.Copy(b, (y + j) * m_Width + x, r, j * blockWidth, blockWidth);
            return r;
        }
        public Color32[] GetPixels32() { var b = Buffer(); var r = new Color32[b.Length]; for (int i = 0; i < b.Length; i++) r[i] = b[i]; return r; }
        public Color32[] GetPixels32(int miplevel) { return GetPixels32(); }
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            Buffer()[y * m_Width + x] = Store(color);
        }
        public void SetPixels(Color[] colors) { SetPixels(0, 0, m_Width, m_Height, colors); }
        public void SetPixels(Color[] colors, int miplevel) { SetPixels(colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            var b = Buffer();
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) b[(y + j) * m_Width + x + i] = Store(colors[j * blockWidth + i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel) { SetPixels(x, y, blockWidth, blockHeight, colors); }
        public void SetPixels32(Color32[] colors)
        {
            var b = Buffer();
            if (colors == null || colors.Length < b.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < b.Length; i++) b[i] = Store(colors[i]);
        }
        public void SetPixels32(Color32[] colors, int miplevel) { SetPixels32(colors); }
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            var c = new Color[colors.Length]; for (int i = 0; i < c.Length; i++) c[i] = colors[i];
            SetPixels(x, y, blockWidth, blockHeight, c);
        }
        void CheckBlock(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > m_Width || y + h > m_Height)
                throw new ArgumentException(string.Format("Texture rectangle is out of bounds ({0},{1},{2},{3}) for {4}x{5}", x, y, w, h, m_Width, m_Height));
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Resize(int width, int height) { m_Width = width; m_Height = height; m_Pixels = null; Buffer(); return true; }
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) { m_Format = format; m_MipChain = hasMipMap; return Resize(width, height); }
        public void Compress(bool highQuality) { }

        public void ReadPixels(Rect source, int destX, int destY) { ReadPixels(source, destX, destY, true); }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            int sx0 = Mathf.RoundToInt(source.x), sy0 = Mathf.RoundToInt(source.y), w = Mathf.RoundToInt(source.width), h = Mathf.RoundToInt(source.height);
            var b = Buffer();
            for (int j = 0; j < h; j++)
            {
                int dy = destY + j, sy = sy0 + j; if (dy < 0 || dy >= m_Height) continue;
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i, sx = sx0 + i; if (dx < 0 || dx >= m_Width) continue;
                    Color c = Color.black;
                    if (IsAlive(rt) && sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height) c = rt.Buffer()[sy * rt.width + sx];
                    b[dy * m_Width + dx] = Store(c);
                }
            }
        }

        public byte[] EncodeToPNG()
        {
            var b = Buffer(); var px = new Color32[b.Length];
            for (int i = 0; i < b.Length; i++) px[i] = b[i];
            return PngCodec.Encode(px, m_Width, m_Height, HasAlpha);
        }
        public bool LoadImage(byte[] data) { return LoadImage(data, false); }
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            int w, h; Color32[] px; bool alpha;
            if (!PngCodec.Decode(data, out w, out h, out px, out alpha)) return false;
            m_Width = w; m_Height = h; m_Format = alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            m_Pixels = new Color[w * h];
            for (int i = 0; i < px.Length; i++) m_Pixels[i] = px[i];
            return true;
        }
        public byte[] GetRawTextureData()
        {
            var b = Buffer(); var r = new byte[b.Length * 4];
            for (int i = 0; i < b.Length; i++) { Color32 c = b[i]; r[i * 4] = c.r; r[i * 4 + 1] = c.g; r[i * 4 + 2] = c.b; r[i * 4 + 3] = c.a; }
            return r;
        }
    }

    public partial class RenderTexture : Texture
    {
        static RenderTexture s_Active;
        bool m_Created;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            m_Width = width; m_Height = height; this.depth = depth; this.format = format; sRGB = readWrite != RenderTextureReadWrite.Linear; antiAliasing = 1;
        }
        public override int width { get { return m_Width; } set { if (value != m_Width) { m_Width = value; m_Pixels = null; } } }
        public override int height { get { return m_Height; } set { if (value != m_Height) { m_Height = value; m_Pixels = null; } } }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool sRGB { get; private set; }
        public int antiAliasing { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
        public static RenderTexture active { get { return IsAlive(s_Active) ? s_Active : null; } set { s_Active = value; } }
        public bool Create() { m_Created = true; Buffer(); return true; }
        public void Release() { m_Created = false; m_Pixels = null; }
        public bool IsCreated() { return m_Created; }
        public void DiscardContents() { }
        public void MarkRestoreExpected() { }
        internal override void OnDestroyInternal() { m_Pixels = null; if ((object)s_Active == this) s_Active = null; base.OnDestroyInternal(); }

        public static RenderTexture GetTemporary(int width, int height) { return GetTemporary(width, height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default, RenderTextureReadWrite.Default, 1); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default, 1); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) { return GetTemporary(width, height, depthBuffer, format, readWrite, 1); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite, int antiAliasing)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { antiAliasing = antiAliasing };
            rt.name = "TempBuffer"; rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (IsAlive(temp)) DestroyImmediate(temp); }
    }

    internal static class PngCodec
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] s_Crc;
        static uint Crc(byte[] data, int off, int len, uint crc)
        {
            if (s_Crc == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
                s_Crc = t;
            }
            for (int i = 0; i < len; i++) crc = s_Crc[(crc ^ data[off + i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
        static void WriteBE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static uint ReadBE(byte[] b, int o) { return ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3]; }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var all = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) all[i] = (byte)type[i];
            Array.Copy(data, 0, all, 4, data.Length);
            WriteBE(s, (uint)data.Length); s.Write(all, 0, all.Length);
            WriteBE(s, Crc(all, 0, all.Length, 0xFFFFFFFFu) ^ 0xFFFFFFFFu);
        }

        // pixels: Unity order (row 0 = bottom). PNG rows go top-down.
        public static byte[] Encode(Color32[] px, int w, int h, bool alpha)
        {
            int bpp = alpha ? 4 : 3, stride = w * bpp;
            var raw = new byte[(stride + 1) * h];
            for (int row = 0; row < h; row++)
            {
                int src = (h - 1 - row) * w, o = row * (stride + 1) + 1;
                for (int x = 0; x < w; x++)
                {
                    var c = px[src + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; if (alpha) raw[o++] = c.a;
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            var deflated = new MemoryStream();
            using (var ds = new DeflateStream(deflated, CompressionMode.Compress, true)) ds.Write(raw, 0, raw.Length);
            var d = deflated.ToArray(); z.Write(d, 0, d.Length);
            uint a = 1, b2 = 0;
            foreach (var by in raw) { a = (a + by) % 65521; b2 = (b2 + a) % 65521; }
            WriteBE(z, (b2 << 16) | a);

            var ms = new MemoryStream();
            ms.Write(Signature, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)w); WriteBE(ihdr, (uint)h);
            ihdr.WriteByte(8); ihdr.WriteByte((byte)(alpha ? 6 : 2)); ihdr.WriteByte(0); ihdr.WriteByte(0); ihdr.WriteByte(0);
            Chunk(ms, "IHDR", ihdr.ToArray());
            Chunk(ms, "IDAT", z.ToArray());
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }

        public static bool Decode(byte[] data, out int w, out int h, out Color32[] px, out bool alpha)
        {
            w = h = 0; px = null; alpha = false;
            try { return DecodeCore(data, out w, out h, out px, out alpha); }
            catch (Exception) { w = h = 0; px = null; return false; }
        }
        static bool DecodeCore(byte[] data, out int w, out int h, out Color32[] px, out bool alpha)
        {
            w = h = 0; px = null; alpha = false;
            if (data == null || data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int pos = 8, bitDepth = 0, colorType = -1, interlace = 0;
            byte[] palette = null, trns = null; var idat = new MemoryStream(); bool seenEnd = false;
            while (pos + 8 <= data.Length)
            {
                int len = (int)ReadBE(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int d = pos + 8;
                if (len < 0 || d + len + 4 > data.Length) return false;
                if (type == "IHDR")
                {
                    w = (int)ReadBE(data, d); h = (int)ReadBE(data, d + 4);
                    bitDepth = data[d + 8]; colorType = data[d + 9]; interlace = data[d + 12];
                    if (data[d + 10] != 0 || data[d + 11] != 0) return false;
                }
                else if (type == "PLTE") { palette = new byte[len]; Array.Copy(data, d, palette, 0, len); }
                else if (type == "tRNS") { trns = new byte[len]; Array.Copy(data, d, trns, 0, len); }
                else if (type == "IDAT") idat.Write(data, d, len);
                else if (type == "IEND") { seenEnd = true; break; }
                pos = d + len + 4;
            }
            if (!seenEnd && idat.Length == 0) return false;
            if (w <= 0 || h <= 0 || bitDepth != 8 || interlace != 0) return false;
            int channels;
            switch (colorType) { case 0: channels = 1; break; case 2: channels = 3; break; case 3: channels = 1; break; case 4: channels = 2; break; case 6: channels = 4; break; default: return false; }
            if (colorType == 3 && palette == null) return false;
            var z = idat.ToArray();
            if (z.Length < 2 || (z[0] & 0x0F) != 8 || (z[1] & 0x20) != 0 || ((z[0] << 8) | z[1]) % 31 != 0) return false;
            int stride = w * channels;
            var raw = new byte[(stride + 1) * h];
            using (var ds = new DeflateStream(new MemoryStream(z, 2, z.Length - 2), CompressionMode.Decompress))
            {
                int read = 0;
                while (read < raw.Length) { int n = ds.Read(raw, read, raw.Length - read); if (n <= 0) break; read += n; }
                if (read < raw.Length) return false;
            }
            var cur = new byte[stride]; var prev = new byte[stride];
            px = new Color32[w * h];
            alpha = colorType == 4 || colorType == 6 || trns != null;
            for (int row = 0; row < h; row++)
            {
                int o = row * (stride + 1); int filter = raw[o];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[o + 1 + i], a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    switch (filter)
                    {
                        case 0: break;
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) >> 1; break;
                        case 4: { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); x += (pa <= pb && pa <= pc) ? a : (pb <= pc ? b : c); break; }
                        default: return false;
                    }
                    cur[i] = (byte)x;
                }
                int dst = (h - 1 - row) * w;
                for (int xx = 0; xx < w; xx++)
                {
                    Color32 col; int s = xx * channels;
                    switch (colorType)
                    {
                        case 0: { byte g = cur[s]; byte al = 255; if (trns != null && trns.Length >= 2 && ((trns[0] << 8) | trns[1]) == g) al = 0; col = new Color32(g, g, g, al); break; }
                        case 2:
                            {
                                byte al = 255;
                                if (trns != null && trns.Length >= 6 && ((trns[0] << 8) | trns[1]) == cur[s] && ((trns[2] << 8) | trns[3]) == cur[s + 1] && ((trns[4] << 8) | trns[5]) == cur[s + 2]) al = 0;
                                col = new Color32(cur[s], cur[s + 1], cur[s + 2], al); break;
                            }
                        case 3:
                            {
                                int idx = cur[s]; if (idx * 3 + 2 >= palette.Length) return false;
                                byte al = trns != null && idx < trns.Length ? trns[idx] : (byte)255;
                                col = new Color32(palette[idx * 3], palette[idx * 3 + 1], palette[idx * 3 + 2], al); break;
                            }
                        case 4: col = new Color32(cur[s], cur[s], cur[s], cur[s + 1]); break;
                        default: col = new Color32(cur[s], cur[s + 1], cur[s + 2], cur[s + 3]); break;
                    }
                    px[dst + xx] = col;
                }
                var t = prev; prev = cur; cur = t;
            }
            return true;
        }
    }
}
