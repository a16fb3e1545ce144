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
    /// Job 9, atlases: a project category's images packed by DXProjectCategory.UpdateAtlas with the
    /// TexturePacker stand-in (which the test build puts at the engine's relative
    /// WindowsDevTools\TexturePacker\bin\TexturePacker.exe in the output folder, the working directory
    /// here as a game's would be), then read back as the engine does.
    /// </summary>
    public class AtlasJobTests : IDisposable
    {
        readonly string _Top = Path.Combine(Path.GetTempPath(), "AtlasJobTests" + Guid.NewGuid().ToString("N"));
        readonly string _WorkingDirectory = Environment.CurrentDirectory;
        readonly Dictionary<string, Bitmap> _Images = new Dictionary<string, Bitmap>();
        readonly DXProject _Project = new DXProject();
        // Atlases are cached by their folder's name, so each test's category has its own.
        readonly DXProjectCategory _Sprites = new DXProjectCategory("Sprites" + Guid.NewGuid().ToString("N")) { OptimizeImagesInAtlas = true };
        string _Dir => _Sprites.ImageFolder;

        /// <summary>
        /// Three 20x30 frames (two with transparent borders, one opaque), an unnumbered image sharing
        /// their prefix and a tree, images of a category of a project in a dotted folder (my.game_Data),
        /// saved as PNGs in the category's folder, which also takes the atlas.
        /// </summary>
        public AtlasJobTests()
        {
            _Project.Name = Path.Combine(_Top, "my.game");
            DXProject.LoadedProjects.Add(_Project.ID, _Project);
            _Project.Categories.Add(_Sprites);
            _Project.UpdateCategoryFolders(new List<string>());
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
            DXProject.LoadedProjects.Remove(_Project.ID);
            DXProject.Current = null;
            foreach (var b in _Images.Values)
                b.Dispose();
            Directory.Delete(_Top, true);
        }

        void Add(string name, int w, int h, Func<int, int, Color> color)
        {
            var b = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                    b.SetPixel(x, y, color(x, y));
            var image = new DXProjectImage { Project = _Project, Name = name, Category = _Sprites };
            image.Bitmap = b;
            _Project.ImageGallery.Add(image.ID, image);
            _Images.Add(name, b);
        }

        string InDir(string name) => Path.Combine(_Dir, name);

        /// <summary>
        /// DXAtlas.GetAtlas as a game calls it, in a game running on the desktop stand-in: it uploads
        /// the sheet's .dat, which DXProjectCategory.UpdateAtlas compressed after packing.
        /// </summary>
        static DXAtlas Load(string dxatlas)
        {
            DXAtlas atlas = null;
            GuiJobTests.Run(g => atlas = DXAtlas.GetAtlas(dxatlas), GuiJobTests.Wait);
            return atlas;
        }

        // Job 9
        [Fact]
        public void Atlas_FolderBecomesSheetDataTransparencyAndTexture_FramesFoundByNameWithTheirPixels()
        {
            _Sprites.UpdateAtlas();
            foreach (var ext in new[] { ".png", ".xml", ".dxatlas", ".trans", ".dat" })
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
        }

        [Fact]
        public void UpdateAtlas_ClearsEarlierFilesOfTheName_KeepsTransparentCornersClear_PicksTheQualityInDottedFolders_AndNeedsThePacker()
        {
            // A sheet left from an earlier, larger pack would otherwise be converted again.
            File.WriteAllText(InDir("Atlas7_HQ.xml"), "stale");
            _Sprites.AutoTrimAtlas = false;
            _Sprites.UpdateAtlas();
            Assert.False(File.Exists(InDir("Atlas7_HQ.xml")));
            Assert.Equal(5, Directory.GetFiles(_Dir, "*.png").Count(f => !Path.GetFileName(f).StartsWith("Atlas")));
            DXAtlas atlas = Load(InDir("Atlas1_HQ.dxatlas"));

            // Hit tests read the sheet's .trans, each sprite's opaque pixels grown by 3: still, every
            // untrimmed sprite's corners read as in its image, transparent ones too, beside an opaque
            // neighbour.
            foreach (var image in _Images)
                foreach (var c in new[] { new Point(0, 0), new Point(image.Value.Width - 1, 0), new Point(0, image.Value.Height - 1), new Point(image.Value.Width - 1, image.Value.Height - 1) })
                    Assert.Equal(image.Value.GetPixel(c.X, c.Y).A > 0, atlas.FullImage.IsOpaque(atlas[image.Key].ImageArea.X + c.X, atlas[image.Key].ImageArea.Y + c.Y));

            // A sprite names its atlas without the quality: the game's (HQ here) picks the variant's
            // files, the dotted folder kept as it is, else the name as given.
            Assert.Equal(InDir("Atlas1_HQ.dat"), ((DXCompressedTexture)Load(InDir("Atlas1")).FullImage).FileName);
            // A sheet unloaded and its texture collected is loaded again.
            DXAtlas.UnLoadAll();
            DXCompressedTexture.DicFileImage[InDir("Atlas1_HQ.dat")].Target = null;
            Assert.NotNull(Load(InDir("Atlas1")).FullImage);
            DXAtlas.Quality = DXAtlasQualityType.MQ;
            Assert.Equal(InDir("Atlas1_MQ.dxatlas"), DXAtlas.GetFileNameWithQuality(InDir("Atlas1.dxatlas")));
            Assert.Equal(InDir("Atlas2.dxatlas"), DXAtlas.GetFileNameWithQuality(InDir("Atlas2.dxatlas")));

            // With no packer at the engine's path, packing fails.
            Environment.CurrentDirectory = _Dir;
            Assert.Throws<Win32Exception>(() => _Sprites.UpdateAtlas(true));
        }

        [Fact]
        public void Frames_AreNumberedImagesInNameOrder_OrTheImageItself_AndFactorsPickOrWrap()
        {
            _Sprites.UpdateAtlas();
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
