// Stand-in for Mono.Android: Android.Graphics (Color, Bitmap with a real PNG encoder, Canvas, ImageFormatType) and Android.Graphics.Drawables.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Android.Graphics.Drawables;

namespace Android.Graphics
{
    public struct Color
    {
        private readonly uint argb;

        public Color(int r, int g, int b, int a)
        {
            argb = ((uint)(a & 0xFF) << 24) | ((uint)(r & 0xFF) << 16) | ((uint)(g & 0xFF) << 8) | (uint)(b & 0xFF);
        }

        public Color(byte r, byte g, byte b, byte a) : this((int)r, g, b, a) { }

        public byte A => (byte)(argb >> 24);
        public byte R => (byte)(argb >> 16);
        public byte G => (byte)(argb >> 8);
        public byte B => (byte)argb;

        public static implicit operator int(Color color) => (int)color.argb;

        internal string ToHex() => "#" + R.ToString("X2") + G.ToString("X2") + B.ToString("X2");
    }

    public enum ImageFormatType
    {
        Yuv420888 = 35,
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        public sealed class Config : Java.Lang.Object
        {
            private Config() { }
            public static Config Argb8888 { get; } = new Config();
        }

        public sealed class CompressFormat : Java.Lang.Object
        {
            private CompressFormat() { }
            public static CompressFormat Png { get; } = new CompressFormat();
        }

        internal readonly int Width, Height;
        internal readonly int[] Pixels; // ARGB, row by row

        private Bitmap(int width, int height)
        {
            Width = width;
            Height = height;
            Pixels = new int[width * height];
        }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            // Android throws IllegalArgumentException for a width or height of zero or less. This
            // stub throws the more general RuntimeException, so a catch for
            // IllegalArgumentException will not see it.
            if (width <= 0 || height <= 0) throw new Java.Lang.RuntimeException("width and height must be > 0");
            return new Bitmap(width, height);
        }

        /// <summary>Writes the bitmap as a PNG (8-bit RGBA; PNG is lossless, so quality is ignored).</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + Width * 4];
                for (int y = 0; y < Height; y++)
                {
                    for (int x = 0; x < Width; x++)
                    {
                        int p = Pixels[y * Width + x];
                        row[1 + x * 4] = (byte)(p >> 16);
                        row[2 + x * 4] = (byte)(p >> 8);
                        row[3 + x * 4] = (byte)p;
                        row[4 + x * 4] = (byte)(p >> 24);
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            var header = new byte[13];
            WriteBigEndian(header, 0, Width);
            WriteBigEndian(header, 4, Height);
            header[8] = 8;  // bit depth
            header[9] = 6;  // RGBA
            stream.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            WriteChunk(stream, "IHDR", header);
            WriteChunk(stream, "IDAT", raw.ToArray());
            WriteChunk(stream, "IEND", new byte[0]);
            return true;
        }

        private static void WriteBigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteBigEndian(head, 0, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++) crc = Crc(crc, head[i]);
            foreach (byte b in data) crc = Crc(crc, b);
            var tail = new byte[4];
            WriteBigEndian(tail, 0, (int)~crc);
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            s.Write(tail, 0, 4);
        }

        private static uint Crc(uint crc, byte b)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            return crc;
        }
    }

    public class Canvas : Java.Lang.Object
    {
        private readonly Bitmap bitmap;
        public Canvas(Bitmap bitmap) { this.bitmap = bitmap; }

        internal void FillRect(int left, int top, int right, int bottom, int argb)
        {
            // Pixels are overwritten rather than blended with what is already there, as Android's
            // drawing does for a translucent colour; the rectangle is clipped to the bitmap's
            // edges.
            for (int y = Math.Max(0, top); y < Math.Min(bitmap.Height, bottom); y++)
                for (int x = Math.Max(0, left); x < Math.Min(bitmap.Width, right); x++)
                    bitmap.Pixels[y * bitmap.Width + x] = argb;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
        internal virtual void Draw(Canvas canvas, int width, int height) { }
    }

    public class GradientDrawable : Drawable
    {
        private int color, strokeColor, strokeWidth;
        private float cornerRadius;

        public void SetColor(int argb) => color = argb;
        public void SetStroke(int width, Color color) { strokeWidth = width; strokeColor = color; }
        /// <summary>
        /// The radius is stored but never drawn, whereas Android rounds the shape's corners by it.
        /// </summary>
        public void SetCornerRadius(float radius) => cornerRadius = radius;

        /// <summary>Fills with the colour and draws the stroke along the edges (corners left square).</summary>
        internal override void Draw(Canvas canvas, int width, int height)
        {
            canvas.FillRect(0, 0, width, height, color);
            if (strokeWidth <= 0) return;
            canvas.FillRect(0, 0, width, strokeWidth, strokeColor);
            canvas.FillRect(0, height - strokeWidth, width, height, strokeColor);
            canvas.FillRect(0, 0, strokeWidth, height, strokeColor);
            canvas.FillRect(width - strokeWidth, 0, width, height, strokeColor);
        }
    }
}
