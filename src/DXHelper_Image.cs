using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace CyvaNex
{
    /// <summary>
    /// Bitmap helpers: creation, copies and conversions, mipmaps, block-compressed textures,
    /// fast pixel access and per-pixel transparency maps. Every bitmap made here is 32bppArgb
    /// unless the name says otherwise.
    /// </summary>
    public static class DXHelper_Image
    {
        public enum TypeOfFill { Solid, Gradient }

        public enum TypeOfBorder { None, Solid, Gradient }

        public enum TypeOfShape { Rectangle, Circle }

        /// <summary>
        /// Shared 1x1 transparent bitmap; never dispose it.
        /// </summary>
        public static Bitmap EmptyImage { get; } = new Bitmap(1, 1, PixelFormat.Format32bppArgb);

        public static Bitmap FromColor(Color color)
        {
            var b = new Bitmap(1, 1, PixelFormat.Format32bppArgb);
            b.SetPixel(0, 0, color);
            return b;
        }

        /// <summary>
        /// New bitmap of the given size (rounded) with the source drawn scaled into it; the source is left as it is.
        /// </summary>
        public static Bitmap FromImage(Image source, SizeF size, bool grayScale = false)
        {
            var b = Draw(source, (int)Math.Round(size.Width), (int)Math.Round(size.Height));
            if (grayScale)
                GrayScaleBitmap(b);
            return b;
        }

        /// <summary>
        /// Loads an image from memory so the file is not kept locked.
        /// </summary>
        public static Image FromFile(string fileName)
        {
            return Image.FromStream(new MemoryStream(File.ReadAllBytes(fileName)));
        }

        public static Bitmap[] ExtractFramesFromGIF(Image gif)
        {
            int n = Array.IndexOf(gif.FrameDimensionsList, FrameDimension.Time.Guid) < 0 ? 1 : gif.GetFrameCount(FrameDimension.Time);
            var frames = new Bitmap[n];
            for (int i = 0; i < n; i++)
            {
                if (n > 1)
                    gif.SelectActiveFrame(FrameDimension.Time, i);
                frames[i] = Draw(gif, gif.Width, gif.Height);
            }
            return frames;
        }

        /// <summary>
        /// 8bpp indexed copy. Palette entry 0 is transparent; colours are kept exactly while there
        /// are at most 255 of them, otherwise mapped to a 6x7x6 colour cube (alpha below 128 becomes
        /// transparent).
        /// </summary>
        public static Bitmap CompressTo8Bit(Bitmap source, bool disposeSource)
        {
            int w = source.Width, h = source.Height;
            int[] px = GetPixels(source);
            var index = new byte[px.Length];
            var palette = new List<int> { 0 };
            var lookup = new Dictionary<int, byte> { { 0, 0 } };
            for (int i = 0; i < px.Length; i++)
            {
                int c = (px[i] >> 24) == 0 ? 0 : px[i];
                if (!lookup.TryGetValue(c, out byte k))
                {
                    if (palette.Count == 256) { palette = null; break; }
                    lookup[c] = k = (byte)palette.Count;
                    palette.Add(c);
                }
                index[i] = k;
            }
            if (palette == null)
            {
                palette = new List<int> { 0 };
                for (int r = 0; r < 6; r++)
                    for (int g = 0; g < 7; g++)
                        for (int bl = 0; bl < 6; bl++)
                            palette.Add(Color.FromArgb(r * 255 / 5, g * 255 / 6, bl * 255 / 5).ToArgb());
                for (int i = 0; i < px.Length; i++)
                {
                    var c = Color.FromArgb(px[i]);
                    index[i] = c.A < 128 ? (byte)0 : (byte)(1 + (c.R * 5 + 127) / 255 * 42 + (c.G * 6 + 127) / 255 * 6 + (c.B * 5 + 127) / 255);
                }
            }
            var b = new Bitmap(w, h, PixelFormat.Format8bppIndexed);
            var pal = b.Palette;
            for (int i = 0; i < pal.Entries.Length; i++)
                pal.Entries[i] = i < palette.Count ? Color.FromArgb(palette[i]) : Color.Transparent;
            b.Palette = pal;
            // Graphics.FromImage rejects indexed bitmaps, so the indices are written directly.
            var data = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            for (int y = 0; y < h; y++)
                Marshal.Copy(index, y * w, data.Scan0 + y * data.Stride, w);
            b.UnlockBits(data);
            if (disposeSource)
                source.Dispose();
            return b;
        }

        public static Bitmap ConvertFrom8bppTo32bpp(Bitmap source, bool disposeSource)
        {
            var b = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            SetPixels(b, GetPixels(source));
            if (disposeSource)
                source.Dispose();
            return b;
        }

        /// <summary>
        /// Turns the bitmap grey in place (luminance), keeping alpha.
        /// </summary>
        public static void GrayScaleBitmap(Bitmap bitmap)
        {
            int[] px = GetPixels(bitmap);
            for (int i = 0; i < px.Length; i++)
            {
                var c = Color.FromArgb(px[i]);
                int l = (int)Math.Round(0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
                px[i] = Color.FromArgb(c.A, l, l, l).ToArgb();
            }
            SetPixels(bitmap, px);
        }

        public static Bitmap RectBitmap(Size size, Color fill)
        {
            return RectBitmap(size, fill, fill);
        }

        /// <summary>
        /// Filled rectangle with a 1 pixel border inside its bounds.
        /// </summary>
        public static Bitmap RectBitmap(Size size, Color fill, Color border)
        {
            var b = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b))
                g.Clear(fill);
            for (int x = 0; x < size.Width; x++)
            {
                b.SetPixel(x, 0, border);
                b.SetPixel(x, size.Height - 1, border);
            }
            for (int y = 0; y < size.Height; y++)
            {
                b.SetPixel(0, y, border);
                b.SetPixel(size.Width - 1, y, border);
            }
            return b;
        }

        public static Bitmap CircleBitmap(Size size, TypeOfFill fill, Color fill1, Color fill2)
        {
            return ShapeBitmap(TypeOfShape.Circle, size, fill, fill1, fill2, TypeOfBorder.None, Color.Empty, Color.Empty, 0);
        }

        public static Bitmap CircleBitmap(Size size, TypeOfFill fill, Color fill1, Color fill2, TypeOfBorder border, Color border1, Color border2, int borderWidth)
        {
            return ShapeBitmap(TypeOfShape.Circle, size, fill, fill1, fill2, border, border1, border2, borderWidth);
        }

        /// <summary>
        /// Anti-aliased shape filling the bitmap on a transparent background. Solid uses the first
        /// colour; Gradient goes from the first colour (top) to the second (bottom).
        /// </summary>
        public static Bitmap ShapeBitmap(TypeOfShape shape, Size size, TypeOfFill fill, Color fill1, Color fill2, TypeOfBorder border, Color border1, Color border2, int borderWidth = 1)
        {
            var b = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            float bw = border == TypeOfBorder.None ? 0 : borderWidth;
            var r = new RectangleF(bw / 2, bw / 2, size.Width - bw, size.Height - bw);
            using (var g = Graphics.FromImage(b))
            using (var brush = Brush(fill == TypeOfFill.Gradient, r, fill1, fill2))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (shape == TypeOfShape.Circle) g.FillEllipse(brush, r); else g.FillRectangle(brush, r);
                if (bw > 0)
                    using (var pb = Brush(border == TypeOfBorder.Gradient, r, border1, border2))
                    using (var pen = new Pen(pb, bw))
                    {
                        if (shape == TypeOfShape.Circle) g.DrawEllipse(pen, r); else g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
                    }
            }
            return b;
        }

        /// <summary>
        /// New bitmap scaled down uniformly so both sides fit in max (never scaled up).
        /// </summary>
        public static Bitmap ResizeBitmapToFitIn(Bitmap bitmap, Size max)
        {
            double f = Math.Min(1, Math.Min((double)max.Width / bitmap.Width, (double)max.Height / bitmap.Height));
            return Draw(bitmap, Math.Max(1, (int)(bitmap.Width * f)), Math.Max(1, (int)(bitmap.Height * f)));
        }

        /// <summary>
        /// Mipmap chain, each level half the previous one (at least 1 pixel), until 1x1 or maxLevels
        /// levels counting level 0. Level 0 is the bitmap itself and is left out when includeLevel0 is false.
        /// </summary>
        public static List<Bitmap> CreateMipmaps(Bitmap bitmap, bool includeLevel0, int maxLevels)
        {
            var list = new List<Bitmap>();
            if (includeLevel0)
                list.Add(bitmap);
            var level = bitmap;
            for (int n = 1; n < maxLevels && (level.Width > 1 || level.Height > 1); n++)
            {
                level = Draw(level, Math.Max(1, level.Width / 2), Math.Max(1, level.Height / 2));
                list.Add(level);
            }
            return list;
        }

        /// <summary>
        /// Makes nearly invisible pixels (alpha below 16) fully transparent, in place.
        /// </summary>
        public static void ClearAlphaValues(Bitmap bitmap)
        {
            int[] px = GetPixels(bitmap);
            for (int i = 0; i < px.Length; i++)
                if (((px[i] >> 24) & 255) < 16)
                    px[i] = 0;
            SetPixels(bitmap, px);
        }

        /// <summary>
        /// Writes the PNG as a DDS file with the same name and extension ".dat", block-compressed as
        /// "DXT1" (1 bit alpha), "DXT3" (explicit 4 bit alpha) or "DXT5" (interpolated alpha). No mipmaps.
        /// </summary>
        public static void CompressTexture(string pngFile, string type)
        {
            int w, h;
            int[] px;
            using (var b = new Bitmap(new MemoryStream(File.ReadAllBytes(pngFile))))
            {
                w = b.Width; h = b.Height;
                px = GetPixels(b);
            }
            bool dxt1 = type == "DXT1", dxt3 = type == "DXT3";
            int bw = Math.Max(1, (w + 3) / 4), bh = Math.Max(1, (h + 3) / 4);
            using (var o = new BinaryWriter(File.Create(Path.ChangeExtension(pngFile, ".dat"))))
            {
                o.Write(0x20534444); // "DDS "
                o.Write(124); o.Write(0x81007); o.Write(h); o.Write(w); o.Write(bw * bh * (dxt1 ? 8 : 16));
                for (int i = 0; i < 13; i++) o.Write(0); // depth, mipmap count, reserved
                o.Write(32); o.Write(4); o.Write((dxt1 ? "DXT1" : dxt3 ? "DXT3" : "DXT5").ToCharArray());
                for (int i = 0; i < 5; i++) o.Write(0); // bit count and masks
                o.Write(0x1000); // DDSCAPS_TEXTURE
                for (int i = 0; i < 4; i++) o.Write(0);
                var block = new Color[16];
                for (int by = 0; by < bh; by++)
                    for (int bx = 0; bx < bw; bx++)
                    {
                        for (int i = 0; i < 16; i++)
                            block[i] = Color.FromArgb(px[Math.Min(by * 4 + i / 4, h - 1) * w + Math.Min(bx * 4 + i % 4, w - 1)]);
                        if (dxt3)
                            for (int i = 0; i < 16; i += 2)
                                o.Write((byte)((block[i].A + 8) / 17 | (block[i + 1].A + 8) / 17 << 4));
                        else if (!dxt1)
                            WriteAlphaBlock(o, block);
                        WriteColorBlock(o, block, dxt1);
                    }
            }
        }

        /// <summary>
        /// DXT colour block: the bounding box corners of the block's colours as the two endpoints.
        /// In DXT1, a block with pixels of alpha below 128 uses the 3-colour mode with index 3 transparent.
        /// </summary>
        static void WriteColorBlock(BinaryWriter o, Color[] block, bool dxt1)
        {
            bool transparent = false;
            int[] min = { 255, 255, 255 }, max = { 0, 0, 0 };
            foreach (var c in block)
            {
                if (dxt1 && c.A < 128) { transparent = true; continue; }
                int[] v = { c.R, c.G, c.B };
                for (int k = 0; k < 3; k++) { min[k] = Math.Min(min[k], v[k]); max[k] = Math.Max(max[k], v[k]); }
            }
            int c0 = To565(max), c1 = To565(min);
            if (c0 < c1 != transparent) { int t = c0; c0 = c1; c1 = t; }
            var p = new int[4][];
            p[0] = From565(c0); p[1] = From565(c1);
            p[2] = new int[3]; p[3] = new int[3];
            for (int k = 0; k < 3; k++)
            {
                p[2][k] = transparent ? (p[0][k] + p[1][k]) / 2 : (2 * p[0][k] + p[1][k]) / 3;
                p[3][k] = (p[0][k] + 2 * p[1][k]) / 3;
            }
            uint bits = 0;
            for (int i = 0; i < 16; i++)
            {
                int best = 3;
                if (!transparent || block[i].A >= 128)
                {
                    best = 0;
                    for (int j = 1; j < (transparent ? 3 : 4); j++)
                        if (Dist(block[i], p[j]) < Dist(block[i], p[best])) best = j;
                }
                bits |= (uint)best << (2 * i);
            }
            o.Write((ushort)c0); o.Write((ushort)c1); o.Write(bits);
        }

        /// <summary>
        /// DXT5 alpha block: maximum and minimum alpha as endpoints, 8-value mode, 3-bit indices.
        /// </summary>
        static void WriteAlphaBlock(BinaryWriter o, Color[] block)
        {
            int a0 = 0, a1 = 255;
            foreach (var c in block) { a0 = Math.Max(a0, c.A); a1 = Math.Min(a1, c.A); }
            ulong bits = 0;
            for (int i = 0; i < 16 && a0 > a1; i++)
            {
                int best = 0, bestD = int.MaxValue;
                for (int j = 0; j < 8; j++)
                {
                    int v = j == 0 ? a0 : j == 1 ? a1 : ((8 - j) * a0 + (j - 1) * a1) / 7;
                    if (Math.Abs(block[i].A - v) < bestD) { bestD = Math.Abs(block[i].A - v); best = j; }
                }
                bits |= (ulong)best << (3 * i);
            }
            o.Write((byte)a0); o.Write((byte)a1);
            for (int i = 0; i < 6; i++) o.Write((byte)(bits >> (8 * i)));
        }

        static int To565(int[] c) { return (c[0] * 31 + 127) / 255 << 11 | (c[1] * 63 + 127) / 255 << 5 | (c[2] * 31 + 127) / 255; }

        static int[] From565(int c) { return new[] { (c >> 11) * 255 / 31, (c >> 5 & 63) * 255 / 63, (c & 31) * 255 / 31 }; }

        static int Dist(Color c, int[] p) { return (c.R - p[0]) * (c.R - p[0]) + (c.G - p[1]) * (c.G - p[1]) + (c.B - p[2]) * (c.B - p[2]); }

        public static Bitmap ResizeImage(this Bitmap bitmap, int width, int height)
        {
            return Draw(bitmap, width, height);
        }

        static Brush Brush(bool gradient, RectangleF r, Color c1, Color c2)
        {
            return gradient ? new LinearGradientBrush(r, c1, c2, 90f) : (Brush)new SolidBrush(c1);
        }

        /// <summary>
        /// New 32bppArgb bitmap of w x h with the image drawn scaled into it (high quality, no faded edges).
        /// </summary>
        static Bitmap Draw(Image source, int w, int h)
        {
            var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b))
            using (var attr = new ImageAttributes())
            {
                g.CompositingMode = CompositingMode.SourceCopy;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                attr.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(source, new Rectangle(0, 0, w, h), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel, attr);
            }
            return b;
        }

        /// <summary>
        /// Pixels as ARGB ints, row by row (any pixel format, converted by LockBits).
        /// </summary>
        static int[] GetPixels(Bitmap b)
        {
            var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var px = new int[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++)
                Marshal.Copy(d.Scan0 + y * d.Stride, px, y * b.Width, b.Width);
            b.UnlockBits(d);
            return px;
        }

        static void SetPixels(Bitmap b, int[] px)
        {
            var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < b.Height; y++)
                Marshal.Copy(px, y * b.Width, d.Scan0 + y * d.Stride, b.Width);
            b.UnlockBits(d);
        }

        /// <summary>
        /// Fast pixel writes: LockBits copies the pixels to memory, SetPixel changes that copy and
        /// UnlockBits puts it back. 24bppRgb bitmaps are kept as they are; others are handled as 32bppArgb.
        /// </summary>
        public class LockBitmap
        {
            readonly Bitmap _Bitmap;
            BitmapData _Data;
            byte[] _Bytes;
            int _Depth;

            public LockBitmap(Bitmap bitmap)
            {
                _Bitmap = bitmap;
            }

            public void LockBits()
            {
                var format = _Bitmap.PixelFormat == PixelFormat.Format24bppRgb ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb;
                _Depth = Image.GetPixelFormatSize(format) / 8;
                _Data = _Bitmap.LockBits(new Rectangle(0, 0, _Bitmap.Width, _Bitmap.Height), ImageLockMode.ReadWrite, format);
                _Bytes = new byte[_Data.Stride * _Bitmap.Height];
                Marshal.Copy(_Data.Scan0, _Bytes, 0, _Bytes.Length);
            }

            public void UnlockBits()
            {
                Marshal.Copy(_Bytes, 0, _Data.Scan0, _Bytes.Length);
                _Bitmap.UnlockBits(_Data);
                _Data = null;
                _Bytes = null;
            }

            /// <summary>
            /// Byte order in memory is B, G, R (, A).
            /// </summary>
            public void SetPixel(int x, int y, Color color)
            {
                int i = y * _Data.Stride + x * _Depth;
                _Bytes[i] = color.B;
                _Bytes[i + 1] = color.G;
                _Bytes[i + 2] = color.R;
                if (_Depth == 4)
                    _Bytes[i + 3] = color.A;
            }
        }

        /// <summary>
        /// Per-pixel opacity map of an image, used for hit tests. Saved beside packed textures as ".trans".
        /// </summary>
        public class TransparencyData
        {
            BitArray _Bits;
            bool _Constant;

            public Size OriginalSize { get; private set; }

            public DateTime CreationTime { get; private set; }

            /// <summary>
            /// Every pixel opaque.
            /// </summary>
            public static TransparencyData Opaque { get; } = new TransparencyData { _Constant = true };

            /// <summary>
            /// Every pixel transparent.
            /// </summary>
            public static TransparencyData Empty { get; } = new TransparencyData();

            /// <summary>
            /// Opaque where the channel's value is above threshold; the opaque area is then grown by
            /// borderPixels pixels (4-neighbour steps).
            /// </summary>
            public static TransparencyData From(Bitmap bitmap, DXRGBChannel channel, int borderPixels = 0, int threshold = 0)
            {
                int w = bitmap.Width, h = bitmap.Height;
                int shift = channel == DXRGBChannel.Alpha ? 24 : channel == DXRGBChannel.Red ? 16 : channel == DXRGBChannel.Green ? 8 : 0;
                int[] px = GetPixels(bitmap);
                var bits = new BitArray(px.Length);
                for (int i = 0; i < px.Length; i++)
                    bits[i] = ((px[i] >> shift) & 255) > threshold;
                for (int k = 0; k < borderPixels; k++)
                {
                    var grown = new BitArray(bits);
                    for (int y = 0, i = 0; y < h; y++)
                        for (int x = 0; x < w; x++, i++)
                            if (!bits[i] && ((x > 0 && bits[i - 1]) || (x < w - 1 && bits[i + 1]) || (y > 0 && bits[i - w]) || (y < h - 1 && bits[i + w])))
                                grown[i] = true;
                    bits = grown;
                }
                return new TransparencyData { _Bits = bits, OriginalSize = new Size(w, h), CreationTime = DateTime.Now };
            }

            /// <summary>
            /// Pixels outside the image are not opaque.
            /// </summary>
            public bool IsOpaque(int x, int y)
            {
                if (_Bits == null)
                    return _Constant;
                return x >= 0 && y >= 0 && x < OriginalSize.Width && y < OriginalSize.Height && _Bits[y * OriginalSize.Width + x];
            }

            /// <summary>
            /// File format: "DXTD", width, height, creation time ticks, then one bit per pixel row by row.
            /// </summary>
            public void SaveToFile(string fileName)
            {
                var bytes = new byte[(_Bits.Length + 7) / 8];
                _Bits.CopyTo(bytes, 0);
                using (var o = new BinaryWriter(File.Create(fileName)))
                {
                    o.Write("DXTD".ToCharArray());
                    o.Write(OriginalSize.Width); o.Write(OriginalSize.Height); o.Write(CreationTime.Ticks);
                    o.Write(bytes);
                }
            }

            public static TransparencyData FromFile(string fileName)
            {
                using (var r = new BinaryReader(File.OpenRead(fileName)))
                {
                    if (new string(r.ReadChars(4)) != "DXTD")
                        throw new InvalidDataException("Not a transparency data file: " + fileName);
                    var size = new Size(r.ReadInt32(), r.ReadInt32());
                    var time = new DateTime(r.ReadInt64());
                    var bits = new BitArray(r.ReadBytes((size.Width * size.Height + 7) / 8)) { Length = size.Width * size.Height };
                    return new TransparencyData { _Bits = bits, OriginalSize = size, CreationTime = time };
                }
            }
        }
    }
}
