// Stand-in for UnityEngine textures: Texture, Texture2D and RenderTexture keep real pixel buffers; PNG encode/decode.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1 }

    public partial class Texture : Object
    {
        internal int m_Width, m_Height;
        internal Color[] m_Pixels;
        public int width { get { return m_Width; } }
        public int height { get { return m_Height; } }
        internal Color[] Buffer()
        {
            int n = Math.Max(0, m_Width) * Math.Max(0, m_Height);
            if (m_Pixels == null || m_Pixels.Length != n) m_Pixels = new Color[n];
            return m_Pixels;
        }
        internal Color Sample(int x, int y)
        {
            var b = Buffer(); if (b.Length == 0) return Color.clear;
            // GetPixel always wraps out-of-range coordinates in this stub, so x = -1 on a width of
            // 4 reads x = 3; Unity clamps or repeats according to the texture's wrapMode.
            x = ((x % m_Width) + m_Width) % m_Width; y = ((y % m_Height) + m_Height) % m_Height;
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
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            if (width < 0 || height < 0) throw new UnityException("Failed to create texture because of invalid parameters.");
            m_Width = width; m_Height = height; m_Format = format;
            Fill(HasAlpha ? new Color(1f, 1f, 1f, 1f) : Color.white);
        }
        bool HasAlpha { get { return m_Format != TextureFormat.RGB24; } }
        Color Store(Color c)
        {
            if (!HasAlpha) c.a = 1f;
            c = (Color32)c;
            return c;
        }

        public Color GetPixel(int x, int y) { return Sample(x, y); }
        public Color[] GetPixels() { return (Color[])Buffer().Clone(); }
        public void SetPixels(Color[] colors) { SetPixels(0, 0, m_Width, m_Height, colors); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            var b = Buffer();
            for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) b[(y + j) * m_Width + x + i] = Store(colors[j * blockWidth + i]);
        }
        public void SetPixels32(Color32[] colors)
        {
            var b = Buffer();
            if (colors == null || colors.Length < b.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < b.Length; i++) b[i] = Store(colors[i]);
        }
        void CheckBlock(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > m_Width || y + h > m_Height)
                throw new ArgumentException(string.Format("Texture rectangle is out of bounds ({0},{1},{2},{3}) for {4}x{5}", x, y, w, h, m_Width, m_Height));
        }
        /// <summary>
        /// Empty in this stub, since pixel writes already land in the buffer that every read uses;
        /// in Unity, Apply uploads the changes to the GPU and they are not rendered before it.
        /// </summary>
        public void Apply() { }

        public void ReadPixels(Rect source, int destX, int destY)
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
        /// <summary>
        /// Only 8-bit, non-interlaced PNG decodes in this stub; Unity also reads JPG and other PNG
        /// bit depths and interlacing.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            int w, h; Color32[] px; bool alpha;
            if (!PngCodec.Decode(data, out w, out h, out px, out alpha)) return false;
            m_Width = w; m_Height = h; m_Format = alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            m_Pixels = new Color[w * h];
            for (int i = 0; i < px.Length; i++) m_Pixels[i] = px[i];
            return true;
        }
    }

    public partial class RenderTexture : Texture
    {
        static RenderTexture s_Active;
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        /// <summary>
        /// The depth and format arguments are ignored in this stub, so every RenderTexture keeps
        /// float Color pixels; Unity allocates storage in the requested format with the requested
        /// depth buffer.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width; m_Height = height;
        }
        public static RenderTexture active { get { return IsAlive(s_Active) ? s_Active : null; } set { s_Active = value; } }
        internal override void OnDestroyInternal() { m_Pixels = null; if ((object)s_Active == this) s_Active = null; base.OnDestroyInternal(); }
        /// <summary>
        /// Each call makes a fresh texture named TempBuffer in this stub; Unity may hand back a
        /// pooled texture that still holds earlier contents.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { return GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var rt = new RenderTexture(width, height, depthBuffer, format);
            rt.name = "TempBuffer";
            return rt;
        }
        /// <summary>
        /// Destroys the texture outright in this stub, whereas Unity returns it to the pool for
        /// later reuse.
        /// </summary>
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
