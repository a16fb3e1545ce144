// A plain stand-in for CodeAndWeb's TexturePacker command line (commercial, not available here),
// doing only what DXTexturePackerApp.CreateAtlas asks of it:
//   TexturePacker <imagesFolder> DXTemplate.tps|DXTemplateNoTrim.tps --data <x{n1}{v}.xml> --sheet <x{n1}{v}.png> [--force-publish]
// The images of the folder (not its subfolders) are shelf-packed, never rotated, 3 pixels apart
// (no less than the engine grows each sprite's .trans, so no sprite reads opaque in another),
// into sheets of at most 2048x2048 numbered from 1 ({n1}), once per variant {v}: _HQ (scale 1),
// _MQ (0.5) and _LQ (0.25), the qualities DXAtlas loads. Beside each sheet it writes the data file
// in TexturePacker's "Generic XML" format. DXTemplate.tps trims fully transparent borders
// (oX, oY, oW, oH are written for trimmed sprites); DXTemplateNoTrim.tps keeps images whole. The
// .tps files are not read, and the sheets are always published (--force-publish changes nothing).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;

namespace TexturePackerStandIn
{
    static class Program
    {
        const int MaxSize = 2048, Padding = 3;

        static readonly string[] Extensions = { ".png", ".bmp", ".gif", ".jpg", ".jpeg", ".tif", ".tiff" };

        class Sprite
        {
            public string Name;
            public int[] Pixels;
            public Size Original;
            public Rectangle Trimmed;
            public Point Place;
        }

        static int Main(string[] args)
        {
            string data = args[Array.IndexOf(args, "--data") + 1], sheet = args[Array.IndexOf(args, "--sheet") + 1];
            bool trim = !args.Any(a => Path.GetFileName(a) == "DXTemplateNoTrim.tps");
            var files = Directory.GetFiles(args[0]).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.Ordinal).ToList();
            foreach (var variant in new[] { ("_HQ", 1f), ("_MQ", 0.5f), ("_LQ", 0.25f) })
            {
                List<List<Sprite>> sheets = Pack(files.Select(f => Load(f, variant.Item2, trim)));
                for (int n = 0; n < sheets.Count; n++)
                {
                    string png = sheet.Replace("{n1}", (n + 1).ToString()).Replace("{v}", variant.Item1);
                    Size size = Write(sheets[n], png);
                    WriteXml(sheets[n], data.Replace("{n1}", (n + 1).ToString()).Replace("{v}", variant.Item1), Path.GetFileName(png), size);
                }
            }
            return 0;
        }

        /// <summary>
        /// The image scaled (at least 1x1) and, when asked, cut to the box of its pixels with alpha above 0.
        /// </summary>
        static Sprite Load(string file, float scale, bool trim)
        {
            using (var source = new Bitmap(new MemoryStream(File.ReadAllBytes(file))))
            using (var scaled = scale == 1 ? null : new Bitmap(Math.Max(1, (int)Math.Round(source.Width * scale)), Math.Max(1, (int)Math.Round(source.Height * scale)), PixelFormat.Format32bppArgb))
            {
                if (scaled != null)
                    using (var g = Graphics.FromImage(scaled))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.DrawImage(source, new Rectangle(0, 0, scaled.Width, scaled.Height));
                    }
                Bitmap b = scaled ?? source;
                var s = new Sprite { Name = Path.GetFileName(file), Original = b.Size, Trimmed = new Rectangle(Point.Empty, b.Size), Pixels = Read(b) };
                if (trim)
                {
                    int x0 = b.Width, y0 = b.Height, x1 = -1, y1 = -1;
                    for (int y = 0; y < b.Height; y++)
                        for (int x = 0; x < b.Width; x++)
                            if ((s.Pixels[y * b.Width + x] >> 24) != 0)
                            {
                                x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                            }
                    s.Trimmed = x1 < 0 ? new Rectangle(0, 0, 1, 1) : Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1);
                }
                return s;
            }
        }

        /// <summary>
        /// Shelves left to right, tallest sprites first; a sprite that does not fit below the last
        /// shelf starts a new sheet (one larger than MaxSize gets a sheet of its own).
        /// </summary>
        static List<List<Sprite>> Pack(IEnumerable<Sprite> sprites)
        {
            var sheets = new List<List<Sprite>>();
            int x = 0, y = 0, shelf = 0;
            foreach (var s in sprites.OrderByDescending(s => s.Trimmed.Height).ThenBy(s => s.Name, StringComparer.Ordinal))
            {
                if (sheets.Count > 0 && x > Padding && x + s.Trimmed.Width + Padding > MaxSize)
                {
                    x = Padding; y += shelf + Padding; shelf = 0;
                }
                if (sheets.Count == 0 || (y > Padding && y + s.Trimmed.Height + Padding > MaxSize))
                {
                    sheets.Add(new List<Sprite>());
                    x = y = Padding; shelf = 0;
                }
                s.Place = new Point(x, y);
                sheets[sheets.Count - 1].Add(s);
                x += s.Trimmed.Width + Padding;
                shelf = Math.Max(shelf, s.Trimmed.Height);
            }
            return sheets;
        }

        static Size Write(List<Sprite> sprites, string png)
        {
            int w = sprites.Max(s => s.Place.X + s.Trimmed.Width) + Padding, h = sprites.Max(s => s.Place.Y + s.Trimmed.Height) + Padding;
            var px = new int[w * h];
            foreach (var s in sprites)
                for (int y = 0; y < s.Trimmed.Height; y++)
                    Array.Copy(s.Pixels, (s.Trimmed.Y + y) * s.Original.Width + s.Trimmed.X, px, (s.Place.Y + y) * w + s.Place.X, s.Trimmed.Width);
            using (var b = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                var d = b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < h; y++)
                    Marshal.Copy(px, y * w, d.Scan0 + y * d.Stride, w);
                b.UnlockBits(d);
                b.Save(png, ImageFormat.Png);
            }
            return new Size(w, h);
        }

        static void WriteXml(List<Sprite> sprites, string xml, string imagePath, Size size)
        {
            using (var o = XmlWriter.Create(xml, new XmlWriterSettings { Indent = true }))
            {
                o.WriteStartElement("TextureAtlas");
                o.WriteAttributeString("imagePath", imagePath);
                o.WriteAttributeString("width", size.Width.ToString());
                o.WriteAttributeString("height", size.Height.ToString());
                foreach (var s in sprites.OrderBy(s => s.Name, StringComparer.Ordinal))
                {
                    o.WriteStartElement("sprite");
                    o.WriteAttributeString("n", s.Name);
                    foreach (var a in new[] { ("x", s.Place.X), ("y", s.Place.Y), ("w", s.Trimmed.Width), ("h", s.Trimmed.Height) })
                        o.WriteAttributeString(a.Item1, a.Item2.ToString());
                    o.WriteAttributeString("pX", "0.5");
                    o.WriteAttributeString("pY", "0.5");
                    if (s.Trimmed.Size != s.Original)
                        foreach (var a in new[] { ("oX", s.Trimmed.X), ("oY", s.Trimmed.Y), ("oW", s.Original.Width), ("oH", s.Original.Height) })
                            o.WriteAttributeString(a.Item1, a.Item2.ToString());
                    o.WriteEndElement();
                }
                o.WriteEndElement();
            }
        }

        static int[] Read(Bitmap b)
        {
            var d = b.LockBits(new Rectangle(Point.Empty, b.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var px = new int[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++)
                Marshal.Copy(d.Scan0 + y * d.Stride, px, y * b.Width, b.Width);
            b.UnlockBits(d);
            return px;
        }
    }
}
