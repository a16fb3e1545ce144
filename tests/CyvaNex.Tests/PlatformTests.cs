/*
 * Drives TestGame through a desktop platform loaded from DXPlatform_Desktop.dll, checking
 * rendering, scripted mouse and keyboard input, cursors, screen parameters and aspect ratio,
 * editor handle dragging, running as a hosted control, and rendering objects to bitmaps.
 * TestGame's OnLoad builds a fixed scene (a black root, blue at Z 1, clickable red at Z 5) and
 * logs every input hook it receives, and the tests compare that log and captured pixels. Run
 * switches to a shared temp folder, sets the frame count and the per-frame callback, and in
 * finally unloads physics, sound and GPU images before restoring the directory.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CyvaNex;
using Xunit;

namespace CyvaNex.Tests
{
    /// <summary>Games run through the real loop of the desktop platform stand-in (stubs/DXPlatform_Desktop).</summary>
    public class PlatformTests
    {
        /// <summary>
        /// Red covers 10–110 × 10–60 and Blue 60–160 × 20–70; where they overlap Red is drawn,
        /// being higher in Z. Loaded runs after these are built, so tests may change Red and Blue.
        /// </summary>
        class TestGame : DXGame
        {
            public readonly List<string> Log = new List<string>();
            public Action<TestGame> Loaded;
            public DXObject Red, Blue;

            protected override void OnLoad()
            {
                Log.Add("load");
                Scene.AddObject(new DXObject("ROOT", DXImage.FromColor(Color.Black)) { Area = new RectangleF(0, 0, 320, 240) });
                Scene.AddObject(Blue = new DXObject("BLUE", DXImage.FromColor(Color.Blue)) { Area = new RectangleF(60, 20, 100, 50), Z = 1 });
                Scene.AddObject(Red = new DXObject("RED", DXImage.FromColor(Color.Red)) { Area = new RectangleF(10, 10, 100, 50), Z = 5, MouseClickInteractionEnabled = true });
                Red.MouseLeftDown += o => Log.Add("down " + o.ID);
                Red.MouseLeftUp += o => Log.Add("up " + o.ID);
                Loaded?.Invoke(this);
            }

            protected override void OnShow() => Log.Add("show");
            protected override bool OnKeyDown(DXKeys key) { Log.Add("key " + key); return true; }
            protected override bool OnInputChar(char c) { Log.Add("char " + c); return true; }
            protected override bool OnMouseDoubleClick() { Log.Add("double"); return true; }
            protected override void OnMouseEnter() => Log.Add("enter");
            protected override void OnMouseLeave() => Log.Add("leave");
            protected override void OnStartFrame() { }
            protected override void OnFinishFrame() { }
        }

        /// <summary>
        /// One folder shared by every test in this class; it is created when needed and not
        /// deleted.
        /// </summary>
        static readonly string TempDir = Path.Combine(Path.GetTempPath(), "cyvanex-platform-tests");

        /// <summary>Runs a game for some frames in a temp folder (Show writes its .cfg there) and stops its threads.</summary>
        static TestGame Run(int frames, Action<TestGame> load = null, Action<DXPlatform_Desktop, TestGame, int> beforeFrame = null, DXScreenParameters sp = null)
        {
            var cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Directory.CreateDirectory(TempDir).FullName;
            // The platform is loaded from the dll beside the test assembly and cast to its
            // concrete type to reach the scripted input and frame members.
            var platform = (DXPlatform_Desktop)DXPlatform.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DXPlatform_Desktop.dll"));
            platform.StopAfterFrames = frames;
            var game = new TestGame { Loaded = load };
            platform.BeforeFrame = n => beforeFrame?.Invoke(platform, game, n);
            try
            {
                game.Run(platform, sp ?? new DXScreenParameters_Window(new Rectangle(0, 0, 320, 240)));
            }
            finally
            {
                game.UnloadPhysics();
                DXSoundSystem.Dispose();
                DXImage.ClearGPU(); // unload while this game's platform is current, before a finalizer would
                Environment.CurrentDirectory = cwd;
            }
            return game;
        }

        /// <summary>
        /// Rebuilt from ARGB so the result compares by value with colours read from other bitmaps.
        /// </summary>
        static Color Pixel(Bitmap b, int x, int y) => Color.FromArgb(b.GetPixel(x, y).ToArgb());

        /// <summary>
        /// Gives a bitmap-backed image, which tests find at the same offsets and scale as images
        /// made from a colour.
        /// </summary>
        static Bitmap Filled(Color color, int side)
        {
            var bitmap = new Bitmap(side, side);
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(color);
            return bitmap;
        }

        [Fact]
        public void Run_ShowsOnceThenRendersEachFrameInTheWindow()
        {
            var sizes = new List<Size>();
            // The client area is read before each of the five frames.
            var game = Run(5, beforeFrame: (p, g, n) => sizes.Add(p.GetWindowClientArea().Size));

            Assert.Equal(new[] { "load", "show" }, game.Log);
            Assert.Equal(5, game.Scene.Render_Iteration);
            Assert.All(sizes, s => Assert.Equal(new Size(320, 240), s));
        }

        [Fact]
        public void Scene_DrawsObjectsInZOrderAtTheirAreas_ClippedChildCutAtItsParent()
        {
            var game = Run(3, g =>
            {
                var parent = new DXObject("GREEN", DXImage.FromColor(Color.Lime)) { Area = new RectangleF(200, 100, 50, 50), Clip = true };
                g.Scene.AddObject(parent);
                parent.AddObject(new DXObject("YELLOW", DXImage.FromColor(Color.Yellow)) { Area = new RectangleF(30, 30, 60, 60) });
            });

            var frame = game.CaptureScreen();
            // (80, 40) lies in both Red and Blue, (150, 60) in Blue only.
            Assert.Equal(Color.Red.ToArgb(), Pixel(frame, 80, 40).ToArgb());     // RED (Z 5) over BLUE (Z 1)
            Assert.Equal(Color.Blue.ToArgb(), Pixel(frame, 150, 60).ToArgb());
            Assert.Equal(Color.Lime.ToArgb(), Pixel(frame, 210, 110).ToArgb());
            // The child is at (30, 30) inside its parent at (200, 100), so it spans 230–290 ×
            // 130–190 on screen; the parent clips it at x 250.
            Assert.Equal(Color.Yellow.ToArgb(), Pixel(frame, 240, 140).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), Pixel(frame, 270, 140).ToArgb()); // the child past its parent's edge
            Assert.Equal(Color.Black.ToArgb(), Pixel(frame, 5, 5).ToArgb());
        }

        [Fact]
        public void Input_ScriptedClickKeyAndCharReachTheObjectAndTheGame()
        {
            int heard = 0;
            var game = Run(12, g =>
            {
                // Each listener lies away from Red and returns false, so one key press must reach
                // all 2000 and then the game itself, logged as "key A".
                for (int i = 0; i < 2000; i++) // root children gathered for the keys in parallel
                {
                    var listener = new DXObject { Area = new RectangleF(300, 200, 1, 1), KeyboardInteractionEnabled = true };
                    listener.KeyDown += (o, k) => { heard++; return false; };
                    g.Scene.AddObject(listener);
                }
            }, beforeFrame: (p, g, n) =>
            {
                if (n == 0) p.MousePosition = new Point(50, 30);
                // With the mouse on Red since frame 0, a press here and a release at frame 2 make
                // the first click.
                if (n == 1) p.Buttons.Add(DXMouseState.TButton.Left);
                if (n == 2) p.Buttons.Clear();
                if (n == 3) { p.Keys.Add(DXKeys.A); p.Chars.Enqueue('a'); }
                if (n == 4) p.Keys.Clear();
                if (n == 5) Thread.Sleep(600); // past the double-click time, then a triple click: one double click
                // Presses at frames 5, 7 and 9 and releases at 6, 8 and 10 make three clicks; the
                // log shows one "double", between the first and the second.
                if (n >= 5 && n <= 10) { if (n % 2 == 1) p.Buttons.Add(DXMouseState.TButton.Left); else p.Buttons.Clear(); }
            });

            Assert.Equal(new[] { "load", "show", "down RED", "up RED", "key A", "char a",
                "down RED", "up RED", "double", "down RED", "up RED", "down RED", "up RED" }, game.Log);
            Assert.Equal(2000, heard);
            var pad = new[] { DXGamepadState.TButton.A, DXGamepadState.TButton.B, DXGamepadState.TButton.X, DXGamepadState.TButton.Y };
            // The platform's text for the four face buttons, in order A, B, X, Y.
            Assert.Equal(new[] { "×", "○", "□", "△" }, Array.ConvertAll(pad, game.Platform.GetTextForGamepadButton));
        }

        [Fact]
        public void Cursors_NativeCursorOfTheObjectUnderTheMouse_ObjectCursorFollowsTheMouseMinusItsHotSpot()
        {
            var native = new List<Cursor>();
            var game = Run(8, g => { g.Red.Cursor = DXDefaultCursors.Hand; g.Blue.MouseClickInteractionEnabled = true; }, (p, g, n) =>
            {
                // Each reading shows the cursor set by the frames before it: Red until frame 2,
                // Blue (no cursor) at frames 3 and 4, then Red with the cursor hidden from frame
                // 5.
                native.Add(p.View.Cursor);
                p.MousePosition = n < 3 || n > 4 ? new Point(50, 30) : new Point(130, 60); // RED, then BLUE (no cursor), then RED hidden
                if (n == 5) g.CursorVisible = false;
            });
            // Showing the cursor again after the run, before its readings are checked.
            game.CursorVisible = true;
            Assert.Equal(Cursors.Hand, native[3]);
            Assert.Equal(Cursors.Default, native[5]);
            Assert.Same(DXHelper_Cursor.InvisibleCursor, native[7]);

            var cursor = new DXObjectCursor("ARROW", new Bitmap(8, 8), new Size(8, 8), new Point(4, 2));
            var hand = new DXObjectCursor("HAND", new Bitmap(8, 8), new Size(8, 8), Point.Empty);
            try
            {
                Run(5, g => { g.UseObjectCursors = true; g.DefaultSceneCursor = cursor; g.Red.Cursor = hand; g.Blue.MouseClickInteractionEnabled = true; },
                    (p, g, n) => p.MousePosition = n < 2 ? new Point(50, 30) : new Point(130, 60));
                Assert.Same(cursor, DXObjectCursor.CurrentCursor);
                // The mouse ends on Blue, which has no cursor, so the scene's default applies,
                // placed at the mouse minus its hot spot: (130 − 4, 60 − 2) = (126, 58).
                Assert.Equal(new PointF(126, 58), cursor.Location);
            }
            finally
            {
                DXObjectCursor.CurrentCursor = null;
            }
        }

        [Fact]
        public void ScreenParameters_RenderAreaFitsTheAspectRatio_AndAChangeResizesTheWindow()
        {
            var previous = DXGame.Current;
            DXGame.Current = null; // full-screen parameters made before any game exists
            // Made with no current game, it has no size yet.
            var fullScreen = new DXScreenParameters_FullScreen(16 / 9f);
            DXGame.Current = previous;
            Assert.Equal(Size.Empty, fullScreen.Size);

            Rectangle renderArea = Rectangle.Empty;
            Point offset = Point.Empty, mouse = Point.Empty;
            Bitmap frame = null;
            var xs = new[] { 100, 30, 100, 380, 100 }; // window x: in the view, left of it, in, right of it, in
            var game = Run(8, g =>
            {
                g.Red.Area = new RectangleF(0, 0, 10, 10);
                g.Blue.Area = new RectangleF(100, 50, 300, 100); // past the render area's right edge
                g.Scene.AddObject(new DXObject("LIME", Filled(Color.Lime, 20)) { Area = new RectangleF(200, 150, 20, 20), Z = 6 });
            }, (p, g, n) =>
            {
                // Frames past 4 keep the last x, 100.
                p.MousePosition = new Point(xs[Math.Min(n, 4)], 100);
                if (n != 5) return;
                renderArea = g.ScreenParameters.RenderArea;
                offset = g.ScreenParameters.RenderOffset;
                mouse = g.InputState.Mouse.Position;
                frame = g.CaptureScreen();
                g.SetScreenParameters(new DXScreenParameters_Window(new Rectangle(0, 0, 300, 300), 1f));
            }, new DXScreenParameters_Window(new Rectangle(0, 0, 400, 200), 4 / 3f));

            // A 400x200 window at 4:3 gets a render area 200 high and 200 × 4/3 ≈ 266.7, rounded
            // to 267, wide, offset by (400 − 267) / 2 = 66.5, taken as 66.
            Assert.Equal(new Size(267, 200), renderArea.Size);
            Assert.Equal(new Point(66, 0), offset);
            // Window x 100 minus the offset 66 gives 34; the window x 30 falls left of the area
            // and 380 right of its end at 333, hence the leave and enter entries.
            Assert.Equal(new Point(34, 100), mouse);
            Assert.Equal(new[] { "load", "show", "leave", "enter", "leave", "enter" }, game.Log);
            Assert.Equal(Color.Red.ToArgb(), Pixel(frame, 66, 5).ToArgb()); // drawn at the offset the mouse is mapped by
            Assert.Equal(Color.Black.ToArgb(), Pixel(frame, 76, 5).ToArgb());
            // Lime at scene (200, 150) appears at (266, 150), 20 px wide, so (276, 160) is inside
            // it.
            Assert.Equal(Color.Lime.ToArgb(), Pixel(frame, 276, 160).ToArgb()); // a bitmap at the same offset
            // Blue spans scene x 100–400, screen 166–466, but is cut at the render area's edge at
            // 333.
            Assert.Equal(Color.Blue.ToArgb(), Pixel(frame, 320, 100).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), Pixel(frame, 340, 100).ToArgb()); // the bar stays the back colour
            Assert.Equal(new Size(300, 300), game.Platform.GetWindowClientArea().Size);
            Assert.Equal(new Size(300, 300), game.CaptureScreen().Size);

            game = Run(3, beforeFrame: (p, g, n) => { if (n == 2) frame = g.CaptureScreen(); }, sp: fullScreen);
            // 16:9 across a 1280-wide screen gives 720 rows, centred: (1024 − 720) / 2 = 152.
            Assert.Equal(new Rectangle(0, 152, 1280, 720), game.ScreenParameters.RenderArea);
            Assert.Equal(new Size(1280, 1024), frame.Size);
            Assert.Equal(Color.Red.ToArgb(), Pixel(frame, 50, 182).ToArgb());
        }

        [Fact]
        public void Editor_DraggingTheBottomRightHandleResizes_UndoRestores()
        {
            SizeF resized = SizeF.Empty;
            var game = Run(9, g => { g.Editable = true; g.Blue.Editable = true; }, (p, g, n) =>
            {
                // Blue's bottom-right corner is (160, 70), where the drag starts.
                if (n == 0) g.EditObject = g.Blue;
                if (n == 1) p.MousePosition = new Point(160, 70);
                if (n == 2) p.Buttons.Add(DXMouseState.TButton.Left);
                if (n == 3) p.MousePosition = new Point(165, 75);
                if (n == 4) p.MousePosition = new Point(170, 80);
                if (n == 5) p.Buttons.Clear();
                if (n == 7) { resized = g.Blue.Size; g.UndoChanges(); }
            });

            // Dragging by (10, 10) grows Blue from 100x50 to 110x60; undo then brings back the
            // size before the drag.
            Assert.Equal(new SizeF(110, 60), resized);
            Assert.Equal(new SizeF(100, 50), game.Blue.Size);
        }

        [Fact]
        public void RunAsControl_ShowsTheGame_RendersIntoTheHostedControl()
        {
            var cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Directory.CreateDirectory(TempDir).FullName;
            var platform = new DXPlatform_Desktop { StopAfterFrames = 5 };
            var game = new TestGame();
            // Cleared so the count read below comes from the system made for this game.
            LoopJobTests.FrameCounter.Last = null;
            try
            {
                var control = Control.FromHandle(game.RunAsControl(platform));
                using (var host = new Form { ClientSize = new Size(200, 100) })
                {
                    control.Dock = DockStyle.Fill;
                    host.Controls.Add(control);
                    host.Show();
                    // Runs the message loop until five frames are drawn or 10 seconds pass.
                    for (var end = DateTime.Now.AddSeconds(10); platform.FrameCount < 5 && DateTime.Now < end; Thread.Sleep(1))
                        Application.DoEvents();

                    Assert.Equal(5, platform.FrameCount);
                    Assert.Equal(new[] { "load", "show" }, game.Log);
                    Assert.Equal(5, LoopJobTests.FrameCounter.Last.StartFrames);
                    var frame = game.CaptureScreen();
                    Assert.Equal(new Size(200, 100), frame.Size);
                    // The control docks to the 200x100 client area, and (50, 30) falls on Red.
                    Assert.Equal(Color.Red.ToArgb(), Pixel(frame, 50, 30).ToArgb());
                }
            }
            finally
            {
                game.UnloadPhysics();
                DXSoundSystem.Dispose();
                DXImage.ClearGPU(); // unload while this game's platform is current, before a finalizer would
                platform.Dispose();
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void RenderObjectToBitmap_AndCaptureScreen_GiveThePixels()
        {
            Bitmap rendered = null, image = null;
            DXScene current = null;
            var game = Run(2, beforeFrame: (p, g, n) =>
            {
                if (n != 1) return;
                var o = new DXObject("O", DXImage.FromColor(Color.Red)) { Area = new RectangleF(300, 500, 200, 100) }; // not at the origin
                o.AddObject(new DXObject("RIGHT", DXImage.FromColor(Color.Blue)) { Area = new RectangleF(100, 0, 100, 100) });
                o.AddObject(new DXObject("LIME", Filled(Color.Lime, 40)) { Area = new RectangleF(0, 0, 40, 40) });
                // The 200x100 object is rendered 256 wide, a scale of 1.28, so 256x128.
                rendered = DXScene.RenderObjectToBitmap(o, 256);
                image = p.Renderer.BitmapFromTexture(DXScene.RenderObjectToImage(o, 256));
                current = DXScene.Current;
            });

            Assert.Same(game.Scene, current);
            Assert.Equal(Color.Red.ToArgb(), Pixel(image, 60, 64).ToArgb());

            Assert.Equal(new Size(256, 128), rendered.Size);
            // (60, 64) maps back to (46.9, 50) in the object, in Red but past the 40-wide Lime
            // corner; (200, 64) maps to (156, 50), in the blue child from x 100.
            Assert.Equal(Color.Red.ToArgb(), Pixel(rendered, 60, 64).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), Pixel(rendered, 200, 64).ToArgb());
            Assert.Equal(Color.Lime.ToArgb(), Pixel(rendered, 46, 46).ToArgb()); // a bitmap at the target's scale, 1.28
            var half = game.CaptureScreen(new Size(160, 120));
            Assert.Equal(new Size(160, 120), half.Size);
            // A half-size capture: (20, 10) maps back to (40, 20), inside Red.
            Assert.Equal(Color.Red.ToArgb(), Pixel(half, 20, 10).ToArgb());
        }
    }
}
