using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using CyvaNex;
using Xunit;

namespace CyvaNex.Tests
{
    /// <summary>
    /// Job 9, atlases: a folder of images packed by the TexturePacker stand-in (which the test build
    /// puts at the engine's relative WindowsDevTools\TexturePacker\bin\TexturePacker.exe in the output
    /// folder, the working directory here as a game's would be), then read back as the engine does.
    /// </summary>
    public class AtlasJobTests : IDisposable
    {
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "AtlasJobTests" + Guid.NewGuid().ToString("N"));
        readonly string _WorkingDirectory = Environment.CurrentDirectory;
        readonly Dictionary<string, Bitmap> _Images = new Dictionary<string, Bitmap>();

        /// <summary>
        /// Three 20x30 frames (two with transparent borders, one opaque), an unnumbered image sharing
        /// their prefix and a tree, saved as PNGs in the folder that also takes the atlas, as a project
        /// category does.
        /// </summary>
        public AtlasJobTests()
        {
            Directory.CreateDirectory(_Dir);
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Add("hero_01", 20, 30, (x, y) => x >= 5 && x < 15 && y >= 4 && y < 24 ? Color.Red : Color.Transparent);
            Add("hero_02", 20, 30, (x, y) => x >= 2 && x < 10 && y >= 6 && y < 14 ? Color.FromArgb(0, 10 * x, 10 * y) : Color.Transparent);
            Add("hero_03", 20, 30, (x, y) => Color.FromArgb(10 * x, 8 * y, 100));
            Add("hero_shadow", 8, 4, (x, y) => Color.Gray);
            Add("tree", 16, 16, (x, y) => Color.Blue);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _WorkingDirectory;
            DXAtlas.Quality = DXAtlasQualityType.HQ;
            foreach (var b in _Images.Values)
                b.Dispose();
            Directory.Delete(_Dir, true);
        }

        void Add(string name, int w, int h, Func<int, int, Color> color)
        {
            var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                    b.SetPixel(x, y, color(x, y));
            b.Save(Path.Combine(_Dir, name + ".png"), ImageFormat.Png);
            _Images.Add(name, b);
        }

        string InDir(string name) => Path.Combine(_Dir, name);

        /// <summary>
        /// DXAtlas.GetAtlas as a game calls it, in a game running on the desktop stand-in: it uploads
        /// the sheet's .dat, compressed first as DXProjectCategory.UpdateAtlas does after packing.
        /// </summary>
        static DXAtlas Load(string dxatlas)
        {
            DXHelper_Image.CompressTexture(Path.ChangeExtension(dxatlas, ".png"), "DXT5");
            DXAtlas atlas = null;
            GuiJobTests.Run(g => atlas = DXAtlas.GetAtlas(dxatlas), GuiJobTests.Wait);
            return atlas;
        }

        // Job 9
        [Fact]
        public void Atlas_FolderBecomesSheetDataTransparencyAndTexture_FramesFoundByNameWithTheirPixels()
        {
            DXTexturePackerApp.CreateAtlas(_Dir, _Dir, "Atlas", true, true);
            foreach (var ext in new[] { ".png", ".xml", ".dxatlas", ".trans" })
                Assert.True(File.Exists(InDir("Atlas1_HQ" + ext)), ext);
            DXAtlas atlas = Load(InDir("Atlas1_HQ.dxatlas"));
            Assert.Equal(new[] { "hero", "hero_shadow", "tree" }, atlas.AllEntities.OrderBy(n => n));
            Assert.Equal(_Images.Keys.OrderBy(n => n), atlas.AllImages.OrderBy(n => n));
            List<DXAtlasImageInfo> frames = atlas.GetFrames("hero");
            Assert.Equal(3, frames.Count);
            Assert.Equal(new Rectangle(0, 0, 20, 30), frames[0].OriginalArea);
            Assert.Equal(new Point(5, 4), frames[0].Offset);
            Assert.Equal(new Size(10, 20), frames[0].ImageArea.Size);
            Assert.Equal(new RectangleF(0.25f, 4 / 30f, 0.5f, 20 / 30f), frames[0].ImageAreaFactor);
            Assert.Equal(new Rectangle(0, 0, 20, 30), frames[2].AreaInParent);

            // A frame on an object as DXProjectSprite.SetImageFor puts it, drawn twice its size over
            // the black root: the source's red in the middle, nothing over its trimmed border.
            Bitmap screen = null;
            GuiJobTests.Run(g => g.Root.AddObject(new DXObject { Area = new RectangleF(100, 100, 40, 60), Image = atlas.FullImage, ImageArea = frames[0].ImageArea, ImageAreaFactor = frames[0].ImageAreaFactor }),
                GuiJobTests.Wait, p => screen = DXGame.Current.CaptureScreen());
            Assert.Equal(_Images["hero_01"].GetPixel(10, 14).ToArgb(), screen.GetPixel(120, 128).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), screen.GetPixel(105, 105).ToArgb());

            using (var sheet = new Bitmap(InDir("Atlas1_HQ.png")))
            {
                for (int k = 0; k < 3; k++)
                {
                    DXAtlasImageInfo f = frames[k];
                    for (int x = 0; x < f.ImageArea.Width; x++)
                        for (int y = 0; y < f.ImageArea.Height; y++)
                            Assert.Equal(_Images["hero_0" + (k + 1)].GetPixel(f.Offset.X + x, f.Offset.Y + y), sheet.GetPixel(f.ImageArea.X + x, f.ImageArea.Y + y));
                }

                // The texture GetAtlas makes: its size and hit tests come from the .trans, which is the
                // sheet's alpha above 32 grown by 3 pixels (4-neighbour steps).
                var texture = DXCompressedTexture.FromFile(InDir("Atlas1_HQ.dat"));
                Assert.Equal(sheet.Size, texture.Size);
                int opaque = 0;
                for (int x = 0; x < sheet.Width; x++)
                    for (int y = 0; y < sheet.Height; y++)
                    {
                        bool near = false;
                        for (int dx = -3; dx <= 3; dx++)
                            for (int dy = Math.Abs(dx) - 3; dy <= 3 - Math.Abs(dx); dy++)
                                near |= x + dx >= 0 && y + dy >= 0 && x + dx < sheet.Width && y + dy < sheet.Height && sheet.GetPixel(x + dx, y + dy).A > 32;
                        Assert.Equal(near, texture.IsOpaque(x, y));
                        opaque += near ? 1 : 0;
                    }
                Assert.InRange(opaque, 1, sheet.Width * sheet.Height - 1);

                // The .dat beside it is a DDS with DXT5 blocks of the sheet's size.
                byte[] dat = File.ReadAllBytes(InDir("Atlas1_HQ.dat"));
                Assert.Equal("DDS ", System.Text.Encoding.ASCII.GetString(dat, 0, 4));
                Assert.Equal(sheet.Height, BitConverter.ToInt32(dat, 12));
                Assert.Equal(sheet.Width, BitConverter.ToInt32(dat, 16));
                Assert.Equal("DXT5", System.Text.Encoding.ASCII.GetString(dat, 84, 4));
                Assert.Equal(128 + (sheet.Width + 3) / 4 * ((sheet.Height + 3) / 4) * 16, dat.Length);
            }
        }

        [Fact]
        public void CreateAtlas_ClearsEarlierFilesOfTheName_TrimsOnlyWhenAsked_NamesQualities_AndNeedsThePacker()
        {
            // A sheet left from an earlier, larger pack would otherwise be converted again.
            File.WriteAllText(InDir("Atlas7_HQ.xml"), "stale");
            DXTexturePackerApp.CreateAtlas(_Dir, _Dir, "Atlas", false, false);
            Assert.False(File.Exists(InDir("Atlas7_HQ.xml")));
            Assert.Equal(5, Directory.GetFiles(_Dir, "*.png").Count(f => !Path.GetFileName(f).StartsWith("Atlas")));
            DXAtlasImageInfo whole = Load(InDir("Atlas1_HQ.dxatlas"))["hero_01"];
            Assert.Equal(new Rectangle(0, 0, 20, 30), whole.OriginalArea);
            Assert.Equal(new Size(20, 30), whole.ImageArea.Size);
            Assert.Equal(new RectangleF(0, 0, 1, 1), whole.ImageAreaFactor);

            // The game's texture quality picks the variant's files, else the name as given.
            DXAtlas.Quality = DXAtlasQualityType.MQ;
            Assert.Equal(InDir("Atlas1_MQ.dxatlas"), DXAtlas.GetFileNameWithQuality(InDir("Atlas1.dxatlas")));
            Assert.Equal(new Size(10, 15), Load(InDir("Atlas1_MQ.dxatlas"))["hero_01"].OriginalArea.Size);
            Assert.Equal(InDir("Atlas2.dxatlas"), DXAtlas.GetFileNameWithQuality(InDir("Atlas2.dxatlas")));

            // With no packer at the engine's path, packing fails.
            Environment.CurrentDirectory = _Dir;
            Assert.Throws<Win32Exception>(() => DXTexturePackerApp.CreateAtlas(_Dir, _Dir, "Atlas"));
        }

        [Fact]
        public void Frames_AreNumberedImagesInNameOrder_OrTheImageItself_AndFactorsPickOrWrap()
        {
            DXTexturePackerApp.CreateAtlas(_Dir, _Dir, "Atlas", true, true);
            DXAtlas atlas = Load(InDir("Atlas1_HQ.dxatlas"));
            var hero = new[] { atlas["hero_01"], atlas["hero_02"], atlas["hero_03"] };
            Assert.Equal(hero, atlas.GetFrames("hero"));
            Assert.Equal(new[] { atlas["tree"] }, atlas.GetFrames("tree"));
            Assert.Empty(atlas.GetFrames("rock"));
            Assert.Null(atlas.GetFrame("rock", 0.5f));
            Assert.Null(atlas.GetFrameLooped("rock", 0.5f));

            Assert.Equal(new[] { 0, 0, 1, 2, 2, 2 }, new[] { -1f, 0f, 0.5f, 0.9f, 1f, 5f }.Select(f => Array.IndexOf(hero, atlas.GetFrame("hero", f))));
            Assert.Equal(new[] { 1, 2, 0, 0, 0 }, new[] { 1.5f, -0.25f, 2f, -1f, -3f }.Select(f => Array.IndexOf(hero, atlas.GetFrameLooped("hero", f))));
        }
    }
}
