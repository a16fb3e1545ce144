/*
 * Exercises the engine's core classes directly through xUnit facts: object geometry and z-order,
 * settings files, the log, images and mipmaps, text drawing, animation clips and scripts,
 * ready-made effects, and serialization. Each test instance gets its own temporary folder. The
 * constructor creates it and Dispose deletes it with all its contents, so files written by one
 * fact never meet another. Facts that change static engine state (the current game, atlas quality)
 * save the old value and put it back in a finally block. Facts that need a running game go through
 * GuiJobTests.Run; the rest build objects and call their methods directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CyvaNex;
using CyvaNex.Serialization;
using Xunit;

namespace CyvaNex.Tests
{
    /// <summary>
    /// First tests of the engine's core jobs (numbers from jobs.md), run through the engine's own
    /// classes without a platform, window or renderer.
    /// </summary>
    public class CoreJobTests : IDisposable
    {
        /// <summary>
        /// A new folder name per test instance, made unique by a GUID without dashes, so separate
        /// runs do not share files.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "CoreJobTests" + Guid.NewGuid().ToString("N"));

        public CoreJobTests() { Directory.CreateDirectory(_Dir); }

        /// <summary>
        /// Deletes recursively because the facts leave subfolders (a, b, sub) and files behind.
        /// xUnit disposes each test class instance after its fact.
        /// </summary>
        public void Dispose() { Directory.Delete(_Dir, true); }

        /// <summary>
        /// A game constructed but never run: its settings file goes to the test folder.
        /// </summary>
        class SettingsGame : DXGame
        {
            readonly string _Folder;
            public SettingsGame(string folder) { _Folder = folder; }
            public override string ConfigurationFolder => _Folder;
            protected override void OnStartFrame() { }
            protected override void OnFinishFrame() { }
            protected override void OnLoad() { }
        }

        /// <summary>
        /// Counts the pixels for which match is true by reading every x,y with GetPixel. Callers
        /// compare the count with a small floor instead of exact colour totals.
        /// </summary>
        static int Count(Bitmap b, Func<Color, bool> match)
        {
            int n = 0;
            for (int x = 0; x < b.Width; x++)
                for (int y = 0; y < b.Height; y++)
                    if (match(b.GetPixel(x, y)))
                        n++;
            return n;
        }

        // Job 2
        [Fact]
        public void ObjectTree_MapsChildPointsThroughParentGeometry_KeepsZOrder_AndClonesWithNewIDs()
        {
            // The parent spans (100,100)-(300,200). The child's area is in the parent's
            // coordinates, so its origin lands at (100+10, 100+10) = (110,110).
            var parent = new DXObject("parent") { Area = new RectangleF(100, 100, 200, 100) };
            var child = new DXObject("child") { Area = new RectangleF(10, 10, 20, 20) };
            parent.AddObject(child);
            Assert.Equal(new PointF(110, 110), child.ObjectPointToPixelPoint(PointF.Empty));

            // Scaling and rotation act around the parent's centre (200,150); screen Y points down.
            parent.Scaling = new SizeF(2, 2);
            // Doubling around the centre (200,150): the child's corner at (110,110) is (-90,-40)
            // from the centre, which becomes (-180,-80) and gives (20,70). The 20×20 size becomes
            // 40×40.
            Assert.Equal(new RectangleF(20, 70, 40, 40), child.PixelArea);
            parent.Scaling = new SizeF(1, 1);
            parent.Angle = 90;
            // A 90° turn with Y pointing down sends the offset (-90,-40) to (40,-90), so the
            // child's origin lands at (240,60).
            var p = child.ObjectPointToPixelPoint(PointF.Empty);
            Assert.Equal(240, p.X, 3);
            Assert.Equal(60, p.Y, 3);
            // An unequal scaling of the turned parent keeps its centre in place.
            parent.Scaling = new SizeF(2, 1);
            // (100,50) is the centre of the parent's own 200×100 area, so it must stay at
            // (200,150) whatever the scaling and angle.
            p = parent.ObjectPointToPixelPoint(new PointF(100, 50));
            Assert.Equal(200, p.X, 3);
            Assert.Equal(150, p.Y, 3);
            parent.Scaling = new SizeF(1, 1);

            // Children are added with Z 5, 1 and 3. The first child keeps its default Z and sorts
            // before them.
            foreach (var z in new[] { 5, 1, 3 })
                parent.AddObject(new DXObject("z" + z) { Z = z });
            Assert.Equal(new[] { "child", "z1", "z3", "z5" }, parent.ChildrenOrderedZAscending.Select(o => o.ID));
            // Raising z1's Z after it was added must reorder the listing, so the ordering is not
            // fixed at insertion time.
            parent.Children.First(o => o.ID == "z1").Z = 10;
            Assert.Equal(new[] { "child", "z3", "z5", "z1" }, parent.ChildrenOrderedZAscending.Select(o => o.ID));

            // The clone must keep the z-order and point each copied child at the clone as parent.
            // Every copied object gets a new GUID. Meanwhile the original keeps its four children,
            // and the first child keeps its parent.
            var clone = (DXObject)parent.Clone();
            Assert.Equal(parent.ChildrenOrderedZAscending.Select(o => o.ID), clone.ChildrenOrderedZAscending.Select(o => o.ID));
            Assert.All(clone.Children, o => Assert.Same(clone, o.Parent));
            var ids = parent.Children.Concat(new[] { parent }).Select(o => o.GUID).ToList();
            Assert.Empty(clone.Children.Concat(new[] { clone }).Select(o => o.GUID).Intersect(ids));
            Assert.Equal(4, parent.Children.Count());
            Assert.Same(parent, child.Parent);
        }

        // Job 6
        [Fact]
        public void Settings_AreWrittenToGameCfg_AndReadBackByTheNextGame()
        {
            // Whatever game was current before is put back in finally, so the current game seen by
            // later facts is unchanged.
            var previous = DXGame.Current;
            try
            {
                // A broken file gives default settings.
                var file = Path.Combine(_Dir, "SettingsGame.cfg");
                // Unreadable content must fall back to the defaults (15 textures, no reboot)
                // instead of failing construction.
                File.WriteAllText(file, "not a settings file");
                var game = new SettingsGame(_Dir);
                var cfg = game.Configuration;
                // The expected file name is the folder plus the game class name, so it matches the
                // broken file written above.
                Assert.Equal(file, game.ConfigurationFileName);
                Assert.Equal(15, cfg.MaxTextures);
                Assert.False(cfg.NeedReboot);

                // A change to MaxTextures is not visible at once: the old 15 stays readable and
                // NeedReboot turns on. The later value 4 is the one that gets saved.
                cfg.MaxTextures = 20;
                Assert.Equal(15, cfg.MaxTextures);
                Assert.True(cfg.NeedReboot);
                cfg.MaxTextures = 4;
                cfg.Resolution = new Size(1024, 768);
                cfg.VSync = false;
                cfg.TextureQuality = DXAtlasQualityType.MQ;
                // NeedReboot is runtime state and must not appear in the saved text.
                game.SaveConfiguration();
                Assert.DoesNotContain("NeedReboot", File.ReadAllText(file));

                // A second game reading the same folder gets a new settings object that holds
                // every saved value.
                var read = new SettingsGame(_Dir).Configuration;
                Assert.NotSame(cfg, read);
                Assert.Equal(4, read.MaxTextures);
                Assert.Equal(new Size(1024, 768), read.Resolution);
                Assert.False(read.VSync);
                Assert.Equal(DXAtlasQualityType.MQ, read.TextureQuality);
            }
            finally
            {
                DXGame.Current = previous;
            }
        }

        // Job 7
        [Fact]
        public void Log_StartsEmpty_AppendsTimedLines_AndAnObjectSerialized()
        {
            // The file starts with text from an earlier run. DXLog.Start must replace it, not
            // append to it.
            var file = Path.Combine(_Dir, "game.log");
            File.WriteAllText(file, "old run");
            DXLog.Start(file);
            DXLog.Write("hi");
            DXLog.Write("  ");
            DXLog.WriteObjectSerialized("range", new DXRange<float?>(1f, 2f));

            var text = File.ReadAllText(file);
            Assert.DoesNotContain("old run", text);
            // The lazy [^\r\n]+? stops at the first ' - ' after a line break, so each line is
            // counted at most once. Four such entries are expected.
            var entries = Regex.Matches(text, "\r\n[^\r\n]+? - ").Count;
            Assert.Equal(4, entries);
            Assert.Contains(" - hi\r\n", text);
            // The label line ends with a colon. The serialized object follows on its own timed
            // line, starting with a <Complex element.
            Assert.Matches(" - range:\r\n[^\r\n]+ - <Complex", text);
            // The range's upper bound 2f must appear as a serialized member named Last.
            Assert.Contains("name=\"Last\" value=\"2\"", text);
        }

        // Job 8
        [Fact]
        public void Images_LoadWithTheirSize_AnswerIsOpaquePerPixel_AndHalveIntoMipmaps()
        {
            // Pixel (0,0) is opaque red, (1,0) is red with alpha 0, and (2,0) is white. The rest
            // stay as a new Bitmap leaves them.
            var bmp = new Bitmap(8, 4);
            bmp.SetPixel(0, 0, Color.Red);
            bmp.SetPixel(1, 0, Color.FromArgb(0, 255, 0, 0));
            bmp.SetPixel(2, 0, Color.White);
            // Same-named files in two folders: each keeps its own mipmap cache.
            var file = Path.Combine(Directory.CreateDirectory(Path.Combine(_Dir, "a")).FullName, "img.png");
            bmp.Save(file);
            var otherFile = Path.Combine(Directory.CreateDirectory(Path.Combine(_Dir, "b")).FullName, "img.png");
            new Bitmap(2, 2).Save(otherFile);

            var image = DXImage.FromFile(file);
            Assert.Equal(new Size(8, 4), image.Size);
            Assert.True(image.IsOpaque(0, 0));
            Assert.False(image.IsOpaque(1, 0));
            // x = 8 is one past the 8-pixel width, so an out-of-range coordinate answers false.
            Assert.False(image.IsOpaque(8, 0));

            // Masks (8-bit alpha) are hit by their colour, not by their alpha.
            DXImage mask = (Bitmap)bmp.Clone();
            // The clone reaches DXImage through an implicit conversion from Bitmap. It differs
            // from the file image only in its optimization type.
            mask.GPUOptimization = DXGPUOptimizationType.To8BitsAlpha;
            Assert.False(mask.IsOpaque(0, 0));
            Assert.True(mask.IsOpaque(2, 0));

            var other = DXImage.FromFile(otherFile);
            // This is a deferred LINQ query, so the cache paths are built only when the finally
            // block enumerates them. Each path is DXImage.MipMapsFolder plus the image's
            // UniqueName, which must differ for the two same-named files.
            var caches = new[] { image, other }.Select(i => Path.Combine(DXImage.MipMapsFolder, i.UniqueName));
            try
            {
                // The second call reads the cached chain.
                for (int n = 0; n < 2; n++)
                    Assert.Equal(new[] { new Size(8, 4), new Size(4, 2), new Size(2, 1), new Size(1, 1) }, image.GetMipmaps().Select(b => b.Size));
                // 2×2 gives only 2×2 and 1×1. This shows the b folder's file did not reuse the a
                // folder's cache.
                Assert.Equal(new[] { new Size(2, 2), new Size(1, 1) }, other.GetMipmaps().Select(b => b.Size));

                // In a game: a drawn image keeps giving its bitmap, and a missing file draws as a
                // copy of DXImage.Empty, which later frames still draw.
                Color pixel = Color.Empty;
                Bitmap level0 = null;
                DXObject root = null;
                var game = GuiJobTests.Run(g =>
                {
                    root = g.Root;
                    root.AddObject(new DXObject { Image = image, Area = new RectangleF(0, 0, 8, 4) });
                    root.AddObject(new DXObject { Image = DXImage.FromFile(Path.Combine(_Dir, "missing.png")), Area = new RectangleF(0, 10, 8, 4) });
                }, GuiJobTests.Wait, p =>
                {
                    pixel = image.GetPixel(0, 0);
                    level0 = image.GetMipmaps()[0];
                    // Two objects are added while the game runs: Empty above the missing-file
                    // object (Z 1), and a lime block at (100,100) whose pixel (102,102) the screen
                    // capture checks.
                    root.AddObject(new DXObject { Image = DXImage.Empty, Area = new RectangleF(0, 20, 8, 4), Z = 1 });
                    root.AddObject(new DXObject { Image = DXImage.FromColor(Color.Lime), Area = new RectangleF(100, 100, 8, 4), Z = 2 });
                });
                // The red pixel read during the game shows that the drawn image still answers
                // GetPixel from its bitmap.
                Assert.Equal(Color.Red.ToArgb(), pixel.ToArgb());
                Assert.Equal(new Size(8, 4), level0.Size);
                Assert.Equal(Color.Lime.ToArgb(), game.CaptureScreen().GetPixel(102, 102).ToArgb());
            }
            finally
            {
                // Cache files live under DXImage.MipMapsFolder, so they are deleted here
                // explicitly, even when an assertion has failed.
                foreach (var cache in caches)
                    File.Delete(cache);
            }
        }

        [Fact]
        public void ImageFile_ScaledWithGameQuality_HalvesAtMediumQuality()
        {
            // DXAtlas.Quality is static. It is restored in finally so other facts see the previous
            // value.
            var previous = DXAtlas.Quality;
            var file = Path.Combine(_Dir, "big.png");
            new Bitmap(200, 100).Save(file);
            try
            {
                DXAtlas.Quality = DXAtlasQualityType.MQ;
                // At MQ, a file that opts into ScaleWithGameQuality reports half size (200×100
                // becomes 100×50). Without the flag it reports the file's own size.
                Assert.Equal(new Size(100, 50), new DXImageFile(file) { ScaleWithGameQuality = true }.Size);
                Assert.Equal(new Size(200, 100), new DXImageFile(file).Size);
            }
            finally
            {
                DXAtlas.Quality = previous;
            }
        }

        // Job 10
        [Fact]
        public void TextObject_DrawsItsTextWithColourBorderShadowAndAlignment()
        {
            // Red text with a 4-pixel blue border and a lime shadow offset by 4,4, right-aligned
            // and centred vertically on a 200×60 image.
            var renderer = new DXTextRenderer
            {
                ColorText = Color.Red,
                BorderWidth = 4,
                ColorBorder = Color.Blue,
                ColorBottomShadow = Color.Lime,
                SizeBottomShadow = new SizeF(4, 4),
                TextAlign = ContentAlignment.MiddleRight
            };
            var text = new DXTextObject { Text = "Hello", TextRenderer = renderer, Width = 200, Height = 60 };
            text.Create(new Size(200, 60));

            var bmp = text.Image.GetBitmap();
            Assert.Equal(new Size(200, 60), bmp.Size);
            // Each colour check counts strongly saturated pixels: more than 20 red, more than 20
            // blue, and more than 5 lime.
            Assert.True(Count(bmp, c => c.R > 200 && c.G < 60 && c.B < 60) > 20);
            Assert.True(Count(bmp, c => c.B > 200 && c.R < 60 && c.G < 60) > 20);
            Assert.True(Count(bmp, c => c.G > 200 && c.R < 60 && c.B < 60) > 5);
            // Right alignment leaves the left half empty.
            for (int x = 0; x < 100; x++)
                for (int y = 0; y < 60; y++)
                    Assert.Equal(0, bmp.GetPixel(x, y).A);

            // A narrow width wraps the words into more lines.
            text.Text = "Hello world again";
            // At width 40 the three words need more lines than at width 1000, so the computed
            // height grows.
            Assert.True(text.ComputeHeight(40) > text.ComputeHeight(1000));

            // Rich text in a game: runs of two sizes share the first line's baseline, each wrapped
            // piece is sized by its own text, and a run whose first word doesn't fit starts a line
            // without leaving an empty piece.
            var rich = new DXRichTextObject("RICH", null, 200) { LineHeight = 30 };
            var big = new DXTextRenderer { ColorText = Color.Red, Font = new Font(FontFamily.GenericSansSerif, 20) };
            rich.AddText(big, "Big ");
            var small = new DXTextRenderer { ColorText = Color.Lime };
            rich.AddText(small, "small words wrap here and there again ");
            rich.AddText(big, "Overflowing");
            rich.AddText(small, "ab cdefghijklmnop");
            GuiJobTests.Run(g => g.Root.AddObject(rich), GuiJobTests.Wait);
            var pieces = rich.Children.Cast<DXTextObject>().ToList();
            // Six pieces with LineHeight 30. Bottoms of 30, 30, 60, 90, 90 and 120 mean two pieces
            // on the first and third lines and one on the second and fourth.
            Assert.Equal(new[] { 30f, 30f, 60f, 90f, 90f, 120f }, pieces.Select(t => t.Bottom).OrderBy(b => b));
            // Each piece's width is its own text as measured by its renderer, plus one pixel, to
            // two decimals.
            Assert.All(pieces, t => Assert.Equal(t.TextRenderer.ComputeSize(t.Text).Width + 1, t.Width, 2));

            // Lines that hold one word: a line break that doesn't fit still ends its line, and each
            // moved word leaves room for the next only if both fit.
            Func<string, string> lines = words =>
            {
                // The box is the measured width of "aaa bbb" minus an amount scaled by the font
                // size and one more pixel, so two words do not fit on one line. Each call builds
                // and runs its own game.
                var narrow = new DXRichTextObject("NARROW", null, small.ComputeSize("aaa bbb").Width - small.Font.Size * 0.30769232f - 1) { LineHeight = 30 };
                narrow.AddText(small, words);
                GuiJobTests.Run(g => g.Root.AddObject(narrow), GuiJobTests.Wait);
                return string.Join("|", narrow.Children.Cast<DXTextObject>().OrderBy(t => t.Bottom).Select(t => t.Bottom + ":" + t.Text));
            };
            // The newline after bbb ends its line, so ccc starts the third line. The space after
            // aaa stays in its piece.
            Assert.Equal("30:aaa |60:bbb|90:ccc", lines("aaa bbb\nccc"));
            Assert.Equal("30:aaa |60:bbb |90:ccc |120:ddd", lines("aaa bbb ccc ddd"));

            // A texture smaller than 64x64 fills the letters.
            var texture = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(texture))
                g.Clear(Color.Red);
            // Texture drawing with a 16×16 solid red bitmap. The count checks for more than 20
            // visible red pixels in the letters.
            text = new DXTextObject { Text = "Hello", TextRenderer = new DXTextRenderer { TextDrawing = DXTextRenderer.TTypeOfTextDrawing.Texture, Texture = texture }, Width = 200, Height = 60 };
            text.Create(new Size(200, 60));
            Assert.True(Count(text.Image.GetBitmap(), c => c.A > 0 && c.R > 200 && c.G < 60) > 20);
        }

        // Job 11
        [Fact]
        public void Transition_MovesObjectStateWithEasing_AndCarriesTimeIntoTheNext()
        {
            // A 10×10 object, so its centre starts at (5,5).
            var o = new DXObject { Area = new RectangleF(0, 0, 10, 10) };
            var clip = o.Animation.NewClip();
            // The first transition fades opacity from 0 to 1 over 1000 ms with an easing argument
            // of 2. The second moves the centre to (55,5) over 100 ms.
            clip.NewTransition(1000, 2).RangeOpacity = new DXRange<float?>(0f, 1f);
            clip.NewTransition(100).RangeCenter = new PointF(55, 5);
            int finished = 0;
            o.Animation.OnFinished += a => finished++;

            // Halfway through the eased fade, opacity is 0.125 rather than the linear 0.5.
            o.Animation.Advance(o, o.State, 500);
            Assert.Equal(0.125f, o.Opacity, 4);
            // 500 + 550 = 1050 ms. The fade ends at 1000, and the extra 50 ms carry into the 100
            // ms move, halfway from x 5 to 55, which gives x 30.
            o.Animation.Advance(o, o.State, 550);
            Assert.Equal(1f, o.Opacity);
            Assert.Equal(new PointF(30, 5), o.Center);
            // Another 100 ms finishes the move. The advance after that is when the handler's count
            // is checked: one call so far.
            o.Animation.Advance(o, o.State, 100);
            Assert.Equal(new PointF(55, 5), o.Center);
            Assert.True(o.Animation.Finished);
            o.Animation.Advance(o, o.State, 100);
            Assert.Equal(1, finished);

            // On a curve, an auto-rotating object faces along its path (down the screen: 90).
            var fall = o.Animation.NewClip();
            // Three 100 ms steps straight down at x 55. After 150 ms the object is partway along
            // the second step.
            foreach (var y in new[] { 50, 100, 150 })
                fall.NewTransition(100).RangeCenter = new PointF(55, y);
            fall.Trajectory = DXClip.TypeOfTrayectory.Curve;
            fall.AutoRotateWithTrayectory = true;
            o.Animation.Advance(o, o.State, 150);
            Assert.Equal(90f, o.Angle, 2);

            // A maximum duration ends the animation once, as its last clip's end does.
            var capped = new DXObject();
            // A 1000 ms fade capped at 100 ms. The first advance ends it, and the next two must
            // not fire OnFinished again. The shared counter already held 1 from the first object,
            // hence 2.
            capped.Animation.NewClip().NewTransition(1000).RangeOpacity = new DXRange<float?>(0f, 1f);
            capped.Animation.MaxDuration = 100;
            capped.Animation.OnFinished += a => finished++;
            for (int i = 0; i < 3; i++)
                capped.Animation.Advance(capped, capped.State, 100);
            Assert.Equal(2, finished);

            // A loop whose last step takes no time starts over from its first step.
            var pulse = new DXObject();
            // After 100 ms the fade and the 0 ms step are done. The next 50 ms start over at the
            // fade's midpoint, giving 0.5.
            var loop = pulse.Animation.NewClip(true);
            loop.NewTransition(100).RangeOpacity = new DXRange<float?>(0f, 1f);
            loop.NewTransition(0);
            pulse.Animation.Advance(pulse, pulse.State, 100);
            pulse.Animation.Advance(pulse, pulse.State, 50);
            Assert.Equal(0.5f, pulse.Opacity, 3);

            // Without interpolation a turn is applied whole at the end.
            var turn = new DXObject();
            // Four 25 ms advances add up to the 100 ms duration, which is when the whole 90°
            // appears.
            var step = turn.Animation.NewClip().NewTransition(100);
            step.Interpolate = false;
            step.DeltaAngle = 90;
            for (int i = 0; i < 4; i++)
                turn.Animation.Advance(turn, turn.State, 25);
            Assert.Equal(90f, turn.Angle, 3);
        }

        [Fact]
        public void Script_AdvancesItsObjectFromTheFirstFrame_ThenRunsTheNextScript()
        {
            var o = new DXObject { Area = new RectangleF(0, 0, 10, 10) };
            var fade = new DXAnimation();
            fade.NewClip().NewTransition(100).RangeOpacity = new DXRange<float?>(0f, 1f);
            var move = new DXAnimation();
            move.NewClip().NewTransition(100).RangeCenter = new PointF(105, 5);
            // Both scripts drive the same object. The first fades it in over 100 ms; the next
            // moves its centre from (5,5) to (105,5) over 100 ms.
            var first = new DXScript("a", 0, o, fade);
            var next = new DXScript("b", 0, o, move) { CameraObject = o }; // a camera in no scene
            first.NextScript = next;
            var log = new List<string>();
            // Each script logs its start, the end of its own animation and its finish, so the
            // order of events across the chain can be checked.
            foreach (var s in new[] { first, next })
            {
                s.OnScriptStarted += x => log.Add(x.ID + " started");
                s.OnOwnAnimationFinished += x => log.Add(x.ID + " animated");
                s.OnScriptFinished += x => log.Add(x.ID + " finished");
            }

            first.Start();
            // 50 of 100 ms puts the opacity halfway.
            first.Advance(50, true);
            Assert.Equal(0.5f, o.Opacity, 4);
            // The frame that ends the first script's animation starts the next one with the same advance.
            first.Advance(50, true);
            // Opacity reaches 1, and the move gets the same 50 ms, halfway from x 5 to 105. The
            // first script counts as unfinished while the next one runs.
            Assert.Equal(1f, o.Opacity);
            Assert.Equal(new PointF(55, 5), o.Center);
            Assert.False(first.Finished);
            first.Advance(50, true);
            Assert.Equal(new PointF(105, 5), o.Center);
            Assert.True(first.Finished);
            // Only b logs a finish, even though first.Finished is true.
            Assert.Equal(new[] { "a started", "a animated", "b started", "b animated", "b finished" }, log);
        }

        /// <summary>
        /// A class with a two-dimensional array property, used for the serialization round trip
        /// below.
        /// </summary>
        public class Grid { public int[,] Cells { get; set; } }

        [Fact]
        public void ReadyMadeEffects_AnExplodeInARunningGameFinishesAndRemovesItsObject_MotionBlurSkipsSingleValueSteps()
        {
            // Rock and stone occupy the same 200×100 area at (60,60).
            var rock = new DXObject("rock", DXImage.FromColor(Color.Red)) { Area = new RectangleF(60, 60, 200, 100) };
            var stone = new DXObject("stone", DXImage.FromColor(Color.Gray)) { Area = new RectangleF(60, 60, 200, 100) };
            DXObject root = null;
            DXScript boom = null;
            int pieces = 0;
            var mask = Size.Empty;
            // Frame steps by index. Only 1, 20 and 22 are set here; the rest are left null.
            var frames = new Action<DXPlatform_Desktop>[24];
            // The mask image of the first pieces is disposed, as its finalizer does once they are
            // collected; a second explode's pieces still get the default mask.
            frames[1] = p => rock.Children.First().MaskImage.Dispose();
            // Frame 20 starts an explode with default parameters on stone. Frame 22 reads the mask
            // size of its first piece.
            frames[20] = p =>
            {
                root.AddObject(stone);
                root.Scene.StartScript(DXHelper_Script.ExplodeObject(stone, new DXHelper_Script.DXExplodeParameters()));
            };
            frames[22] = p => mask = stone.Children.First().MaskImage.Size;
            GuiJobTests.Run(g =>
            {
                (root = g.Root).AddObject(rock);
                // A 100 ms explode that removes the rock when done. Its script holds one animation
                // per piece.
                boom = DXHelper_Script.ExplodeObject(rock, new DXHelper_Script.DXExplodeParameters { Duration = 100, RemoveObject = true });
                pieces = boom.Animations.Count;
                g.Scene.StartScript(boom);
            }, frames);
            // 5 × 3 pieces. By the end the rock has no parent and no children.
            Assert.Equal(5 * 3, pieces);
            Assert.True(boom.Finished);
            Assert.Null(rock.Parent);
            Assert.Empty(rock.Children);
            // Disposing the first explode's mask must not affect the second: its pieces still get
            // BMPCircleSoft's size.
            Assert.Equal(DXHelper_Mask.BMPCircleSoft.Size, mask);

            // A fade in during a removing fade out keeps the object, and the reverse removes it.
            var faded = new DXObject();
            // A removing fade out, half done at 50 ms, is overtaken by a fade in. After 200 ms
            // more, the removal flag is off.
            DXHelper_Clip.FadeOut(faded, 100, true);
            faded.Animation.Advance(faded, faded.State, 50);
            DXHelper_Clip.FadeIn(faded, 100);
            faded.Animation.Advance(faded, faded.State, 200);
            Assert.False(faded.Animation.RemoveObject);
            // This object starts at opacity 0, and the removing fade out comes second, so removal
            // stays requested.
            var shown = new DXObject { Opacity = 0 };
            DXHelper_Clip.FadeIn(shown, 100);
            shown.Animation.Advance(shown, shown.State, 50);
            DXHelper_Clip.FadeOut(shown, 100, true);
            shown.Animation.Advance(shown, shown.State, 200);
            Assert.True(shown.Animation.RemoveObject);

            // Each vibration step back to the centre is a single-value range: no blur there.
            var shake = DXHelper_Clip.VibrationHorizontal(new RectangleF(0, 0, 10, 10), 4, 1, 100, false);
            // Motion blur must reach the moving steps, such as step 1, whose blur offset ends at
            // (-10,0). Step 3 must keep a null RangeBlur.
            DXHelper_Clip.ApplyMotionBlur(shake);
            Assert.Equal(5, shake.Transitions.Count);
            Assert.Equal(new SizeF(-10, 0), shake.Transitions[1].RangeBlurOffset.Last);
            Assert.Null(shake.Transitions[3].RangeBlur);
        }

        // Job 19
        [Fact]
        public void Clip_ClonesDeeply_SkipsExcludedProperties_AndRoundTripsThroughZipAndXml()
        {
            // A clip with one image object and one frame at time 500, whose instance state
            // includes an Image.
            var clip = new DXProjectClip { Name = "walk", Sound = "step.wav", MaxDuration = 900 };
            var hero = new DXProjectObject_Image { Name = "hero", IDImage = 5, HasBorder = true, TypeOfShaderEffect = DXTypeOfShaderEffect.Bloom };
            clip.Objects.Add(hero.ID, hero);
            var state = new DXObjectState { Area = new RectangleF(1, 2, 30, 40), Opacity = 0.5f, ColorHue = Color.Red, Image = DXImage.FromColor(Color.Green) };
            var frame = new DXProjectFrame { Aceleration = 2 };
            frame.ObjectInstances.Add(hero.ID, new DXProjectObjectInstance { State = state, Visible = false });
            clip.Frames.Add(500, frame);

            // Clone must copy deeply: the frame, the state and the border all come back as new
            // objects.
            var copy = (DXProjectClip)SharpSerializer.Clone(clip);
            Assert.NotSame(frame, copy.Frames[500]);
            var copyState = copy.Frames[500].ObjectInstances[hero.ID].State;
            Assert.NotSame(state, copyState);
            Assert.Equal(state.Area, copyState.Area);
            Assert.Equal(Color.Red.ToArgb(), copyState.ColorHue.ToArgb());
            // The state's Image does not survive cloning.
            Assert.Null(copyState.Image);
            var copyHero = Assert.IsType<DXProjectObject_Image>(copy.Objects[hero.ID]);
            Assert.NotSame(hero.Border, copyHero.Border);
            // The shader type set through TypeOfShaderEffect is read back through ShaderEffect
            // after cloning.
            Assert.Equal(DXTypeOfShaderEffect.Bloom, copyHero.ShaderEffect.TypeOfShaderEffect);

            // The sub folder is not created here, yet ZipSerializer.Write is expected to write
            // into it.
            var zip = Path.Combine(_Dir, "sub", "walk.clip");
            ZipSerializer.Write(zip, clip);
            var xml = Path.Combine(_Dir, "walk.xml");
            SharpSerializer.SerializeToFileXML(clip, xml);
            // The original's serialized text is the yardstick. The clone, the zip copy and the XML
            // copy must all serialize to exactly the same string.
            var expected = SharpSerializer.SerializeToString(clip);
            Assert.Equal(expected, SharpSerializer.SerializeToString(copy));
            Assert.Equal(expected, SharpSerializer.SerializeToString(ZipSerializer.Read(zip)));
            Assert.Equal(expected, SharpSerializer.SerializeToString(SharpSerializer.DeserializeFromFileXML(xml)));

            // A two-dimensional array keeps its lengths and cells.
            var grid = new Grid { Cells = new[,] { { 1, 2, 3 }, { 4, 5, 6 } } };
            // The same zip and XML paths are overwritten with the grid.
            ZipSerializer.Write(zip, grid);
            SharpSerializer.SerializeToFileXML(grid, xml);
            foreach (var copied in new[] { SharpSerializer.Clone(grid), ZipSerializer.Read(zip), SharpSerializer.DeserializeFromFileXML(xml) })
            {
                var cells = ((Grid)copied).Cells;
                // 2 rows by 3 columns and every cell must survive all three routes.
                Assert.Equal(new[] { 2, 3 }, new[] { cells.GetLength(0), cells.GetLength(1) });
                Assert.Equal(grid.Cells, cells);
            }
        }
    }
}
