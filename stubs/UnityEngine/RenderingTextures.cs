// Stand-in for the engine (Unity): textures and sprites, which hold their pixels, and PNG loading.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Bilinear }

    public partial class Texture : Object
    {
        protected int m_width;
        protected int m_height;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode = TextureWrapMode.Repeat;

        public int width => m_width;
        public int height => m_height;
    }

    // Pixels are held row by row from the bottom row up, as the engine counts them.
    public partial class Texture2D : Texture
    {
        private Color[] m_pixels;
        public TextureFormat format;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = Math.Max(0, width);
            m_height = Math.Max(0, height);
            format = textureFormat;
            // The mipChain argument is ignored: only one level of pixels is held, where Unity
            // would also keep mip levels.
            m_pixels = new Color[m_width * m_height];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length)
            {
                throw new ArgumentException("SetPixels needs " + m_pixels.Length + " colours for a " + m_width + "x" + m_height + " texture");
            }
            m_pixels = (Color[])colors.Clone();
        }

        // Nothing is uploaded anywhere: the pixels held are what there is.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Takes a decoded image's size and pixels (used by loading).
        internal void Replace(int width, int height, Color[] pixels)
        {
            m_width = width;
            m_height = height;
            m_pixels = pixels;
        }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;                                // in pixels from the rect's corner

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            };
        }
    }

    public static partial class ImageConversion
    {
        // Decodes a PNG (8 bits per channel, grey, grey-alpha, palette, RGB or RGBA, not interlaced)
        // into the texture, which takes its size. False, and the texture unchanged, otherwise.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null)
            {
                return false;
            }
            try
            {
                // Only PNG is read here; Unity's LoadImage also reads JPG, which gives false here.
                if (!Png.Decode(data, out int width, out int height, out Color[] pixels))
                {
                    return false;
                }
                // markNonReadable is ignored and the pixels stay held, whereas Unity would mark
                // the texture as no longer readable.
                tex.Replace(width, height, pixels);
                tex.format = TextureFormat.RGBA32;
                return true;
            }
            catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException || e is EndOfStreamException)
            {
                return false;
            }
        }
    }

    // A small PNG reader: the file format, nothing of the engine's.
    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static bool Decode(byte[] data, out int width, out int height, out Color[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data.Length < 8)
            {
                return false;
            }
            for (int i = 0; i < 8; i++)
            {
                if (data[i] != Signature[i])
                {
                    return false;
                }
            }
            int depth = 0, colourType = -1, interlace = 0;
            byte[] palette = null, paletteAlpha = null;
            MemoryStream compressed = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int length = ReadInt(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (length < 0 || body + length > data.Length)
                {
                    return false;
                }
                if (type == "IHDR")
                {
                    width = ReadInt(data, body);
                    height = ReadInt(data, body + 4);
                    depth = data[body + 8];
                    colourType = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (type == "PLTE")
                {
                    palette = new byte[length];
                    Array.Copy(data, body, palette, 0, length);
                }
                else if (type == "tRNS")
                {
                    paletteAlpha = new byte[length];
                    Array.Copy(data, body, paletteAlpha, 0, length);
                }
                else if (type == "IDAT")
                {
                    compressed.Write(data, body, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                pos = body + length + 4;                     // the chunk's CRC is not checked
            }
            int channels = colourType == 0 ? 1 : colourType == 2 ? 3 : colourType == 3 ? 1 : colourType == 4 ? 2 : colourType == 6 ? 4 : 0;
            if (width <= 0 || height <= 0 || depth != 8 || channels == 0 || interlace != 0 || (colourType == 3 && palette == null))
            {
                return false;
            }

            byte[] raw = Inflate(compressed.ToArray());
            int stride = width * channels;
            if (raw.Length < height * (stride + 1))
            {
                return false;
            }
            byte[] rows = Unfilter(raw, width, height, channels);

            pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            {
                int target = (height - 1 - y) * width;      // the file's first row is the top one
                for (int x = 0; x < width; x++)
                {
                    int s = y * stride + x * channels;
                    byte r, g, b, a = 255;
                    switch (colourType)
                    {
                        case 0:
                            r = g = b = rows[s];
                            break;
                        case 4:
                            r = g = b = rows[s];
                            a = rows[s + 1];
                            break;
                        case 3:
                            int index = rows[s];
                            r = palette[index * 3];
                            g = palette[index * 3 + 1];
                            b = palette[index * 3 + 2];
                            if (paletteAlpha != null && index < paletteAlpha.Length)
                            {
                                a = paletteAlpha[index];
                            }
                            break;
                        case 2:
                            r = rows[s];
                            g = rows[s + 1];
                            b = rows[s + 2];
                            break;
                        default:
                            r = rows[s];
                            g = rows[s + 1];
                            b = rows[s + 2];
                            a = rows[s + 3];
                            break;
                    }
                    pixels[target + x] = new Color(r / 255f, g / 255f, b / 255f, a / 255f);
                }
            }
            return true;
        }

        private static int ReadInt(byte[] data, int at)
        {
            return (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
        }

        // zlib: a two-byte header, then deflate data (the trailing checksum is not checked).
        private static byte[] Inflate(byte[] zlib)
        {
            if (zlib.Length < 2 || (zlib[0] & 0x0F) != 8 || ((zlib[0] << 8) | zlib[1]) % 31 != 0)
            {
                throw new InvalidDataException("not zlib data");
            }
            using (MemoryStream input = new MemoryStream(zlib, 2, zlib.Length - 2))
            using (DeflateStream inflate = new DeflateStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                inflate.CopyTo(output);
                return output.ToArray();
            }
        }

        // Undoes each row's filter (none, sub, up, average, Paeth); gives the rows without filter bytes.
        private static byte[] Unfilter(byte[] raw, int width, int height, int bpp)
        {
            int stride = width * bpp;
            byte[] rows = new byte[stride * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                int src = y * (stride + 1) + 1;
                int dst = y * stride;
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= bpp ? rows[dst + i - bpp] : 0;
                    int up = y > 0 ? rows[dst - stride + i] : 0;
                    int upLeft = y > 0 && i >= bpp ? rows[dst - stride + i - bpp] : 0;
                    int value = raw[src + i];
                    switch (filter)
                    {
                        case 0:
                            break;
                        case 1:
                            value += left;
                            break;
                        case 2:
                            value += up;
                            break;
                        case 3:
                            value += (left + up) >> 1;
                            break;
                        case 4:
                            value += Paeth(left, up, upLeft);
                            break;
                        default:
                            throw new InvalidDataException("unknown PNG row filter " + filter);
                    }
                    rows[dst + i] = (byte)value;
                }
            }
            return rows;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc)
            {
                return a;
            }
            return pb <= pc ? b : c;
        }
    }
}
