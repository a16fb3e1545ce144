/*
 * Tests the GUI controls by running a real game loop on the desktop platform with a scripted input
 * sequence, one step per frame. Run builds a Game whose OnLoad puts a black 320x240 root in the
 * scene and then calls the test's load callback. It sets StopAfterFrames to the script's length
 * and applies step n before frame n. The step helpers build single steps, and Steps flattens them
 * and arrays such as Click into one script. After the run, tests assert on values that Then steps
 * captured mid-run, or on the controls themselves. Run swaps the working directory for a temp
 * folder and restores it, with the physics, sound and GPU images cleared, in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using CyvaNex;
using CyvaNex.GUI;
using Xunit;

namespace CyvaNex.Tests
{
	/// <summary>
	/// Job 22, GUI controls, run through the real loop of the desktop platform stand-in with scripted
	/// mouse and keys (a 320×240 window, so mouse pixels are scene units); then the rules they rest on,
	/// and a level's entities in a running scene. Run is shared with AtlasJobTests.
	/// </summary>
	public class GuiJobTests
	{
		/// <summary>
		/// OnLoad creates Root before it calls Loaded, so load callbacks can attach controls to it.
		/// </summary>
		internal class Game : DXGame
		{
			public Action<Game> Loaded;
			public DXObject Root;

			protected override void OnLoad()
			{
				// The root covers the whole window in black, so captured pixels where nothing else
				// is drawn read as black; the atlas test relies on this.
				Scene.AddObject(Root = new DXObject("ROOT", DXImage.FromColor(Color.Black)) { Area = new RectangleF(0, 0, 320, 240) });
				Loaded?.Invoke(this);
			}

			/// <summary>
			/// The per-frame hooks do nothing; all input comes from the script through BeforeFrame.
			/// </summary>
			protected override void OnStartFrame() { }
			protected override void OnFinishFrame() { }
		}

		/// <summary>
		/// The same folder name is used by every run and is created if it is missing.
		/// </summary>
		static readonly string TempDir = Path.Combine(Path.GetTempPath(), "cyvanex-gui-tests");

		/// <summary>
		/// Runs a game whose load adds the controls; frame n first applies script[n] to the held input
		/// (the last step of a script runs on the last frame).
		/// </summary>
		internal static Game Run(Action<Game> load, params Action<DXPlatform_Desktop>[] script)
		{
			var cwd = Environment.CurrentDirectory;
			// The previous directory is kept in cwd so the finally block can restore it even when
			// the game throws.
			Environment.CurrentDirectory = Directory.CreateDirectory(TempDir).FullName;
			// One frame per step: a script made of one Click runs exactly five frames.
			var platform = new DXPlatform_Desktop { StopAfterFrames = script.Length };
			var game = new Game { Loaded = load };
			// A null step (Wait) just lets the frame run with the held input unchanged.
			platform.BeforeFrame = n => script[n]?.Invoke(platform);
			try
			{
				game.Run(platform, new DXScreenParameters_Window(new Rectangle(0, 0, 320, 240)));
			}
			finally
			{
				// These cleanups are in finally so a failing run does not leave physics, sound or
				// GPU images behind for the next test.
				game.UnloadPhysics();
				DXSoundSystem.Dispose();
				DXImage.ClearGPU();
				Environment.CurrentDirectory = cwd;
			}
			// The game is returned after its loop has ended, so callers can still call
			// CaptureScreen on it.
			return game;
		}

		// Script steps: each is one frame.
		static Action<DXPlatform_Desktop> At(int x, int y) => p => p.MousePosition = new Point(x, y);
		/// <summary>
		/// The left button stays held until Up clears every button, so a drag is made of At steps
		/// placed between Down and Up.
		/// </summary>
		static readonly Action<DXPlatform_Desktop> Down = p => p.Buttons.Add(DXMouseState.TButton.Left);
		static readonly Action<DXPlatform_Desktop> Up = p => p.Buttons.Clear();
		/// <summary>
		/// Internal so AtlasJobTests can pad its scripts with idle frames.
		/// </summary>
		internal static readonly Action<DXPlatform_Desktop> Wait = null;
		/// <summary>
		/// Keys stay held until a NoKey step clears them all.
		/// </summary>
		static Action<DXPlatform_Desktop> Key(DXKeys k) => p => p.Keys.Add(k);
		static readonly Action<DXPlatform_Desktop> NoKey = p => p.Keys.Clear();
		static Action<DXPlatform_Desktop> Wheel(float d) => p => p.Wheel = d;
		/// <summary>
		/// Runs any action at that frame, typically to read control state while the scene is still
		/// live.
		/// </summary>
		static Action<DXPlatform_Desktop> Then(Action a) => p => a();

		/// <summary>A click at (x, y): move there, render, press, release, render.</summary>
		static Action<DXPlatform_Desktop>[] Click(int x, int y) => new[] { At(x, y), Wait, Down, Up, Wait };

		/// <summary>
		/// A null step (Wait) is not an array, so it becomes a one-element array holding null and
		/// still counts as a frame.
		/// </summary>
		static Action<DXPlatform_Desktop>[] Steps(params object[] steps) =>
			steps.SelectMany(s => s as Action<DXPlatform_Desktop>[] ?? new[] { (Action<DXPlatform_Desktop>)s }).ToArray();

		// Job 22
		[Fact]
		public void Form_ScriptedClicksActivateTheButton_ToggleTheCheckBox_AndADragMovesTheSlider()
		{
			DXTextButton ok = null;
			DXCheckBox box = null;
			DXSlider slider = null;
			int activated = 0, changed = 0;
			var game = Run(g =>
			{
				g.Root.AddObject(ok = new DXTextButton("OK") { Location = new PointF(10, 10) });
				g.Root.AddObject(box = new DXCheckBox { Location = new PointF(10, 50) });
				g.Root.AddObject(slider = new DXSlider { Location = new PointF(10, 100) });
				ok.Activated += b => activated++;
				box.CheckedChanged += b => changed++;
			}, Steps(Click(50, 25), Click(50, 60),
				// The knob of 100 sits at x 4 + 149 = 153 in the slider, at its top; dragged to 78.5 it snaps to 50.
				At(163, 108), Wait, Down, At(120, 108), At(88, 108), Up, Wait));

			// Only the click at (50, 25) lands on the button.
			Assert.Equal(1, activated);
			// The label is drawn on the button (dark blue, inside its white border).
			var frame = game.CaptureScreen();
			Assert.Contains(from x in Enumerable.Range(12, 196) from y in Enumerable.Range(12, 26) select frame.GetPixel(x, y).ToArgb(), c => c != Color.DarkBlue.ToArgb());
			Assert.True(box.Checked);
			Assert.Equal(1, changed);
			// After the click the checked box stays in its pressed look.
			Assert.True(box.Pressed);
			Assert.Equal(50, slider.Value);
			Assert.Equal("50 %", slider.OText.Text);
			Assert.Equal(78.5f, slider.OSlider.CenterX);
		}

		[Fact]
		public void Button_ActivatesOnlyWhenPressAndReleaseAreOnIt_HoverLights_DisabledIsGreyAndDead()
		{
			var a = new DXButton { Location = new PointF(10, 10) };
			var b = new DXButton { Location = new PointF(10, 150), Enabled = false };
			var box = new DXCheckBox();
			int activated = 0;
			bool lit = false;
			float contrast = 0;
			a.Activated += o => activated++;
			b.Activated += o => activated++;
			// Pressing on a and releasing at (50, 100), off the button, must not activate it; the
			// click at (50, 160) falls on the disabled b.
			Run(g => { g.Root.AddObject(a); g.Root.AddObject(b); },
				Steps(At(50, 25), Wait, Then(() => { lit = a.Iluminated; contrast = a.Contrast; }),
					Down, At(50, 100), Wait, Up, Wait, Click(50, 160)));

			Assert.True(lit);
			// Hovering raises the contrast to 1.3, and it drops back to 1 once the mouse has left.
			Assert.Equal(1.3f, contrast);
			Assert.False(a.Iluminated);
			Assert.Equal(1f, a.Contrast);
			Assert.Equal(0, activated);
			// Disabled shows as grey with saturation 0.
			Assert.Equal(0f, b.Saturation);
			Assert.Equal(1f, a.Saturation);

			var changes = new List<bool>();
			box.CheckedChanged += c => changes.Add(c.Checked);
			// Each Activate toggles Checked and raises CheckedChanged with the new state.
			box.Activate();
			box.Activate();
			Assert.Equal(new[] { true, false }, changes);
		}

		[Fact]
		public void ComboBox_ClickOpensTheListUnderIt_APickSelectsAndCloses_AClickOutsideOrOnTheComboCloses()
		{
			var combo = new DXTextComboBox(new SizeF(200, 30), "A", "B", "C") { Location = new PointF(10, 10) };
			DXObject parent = null;
			PointF location = PointF.Empty;
			float height = 0;
			int changed = 0;
			bool openAfterOutside = true, openAfterCombo = true;
			string text = null;
			combo.SelectedIndexChanged += c => changed++;
			Run(g => g.Root.AddObject(combo),
				Steps(Click(50, 25), Then(() => { parent = combo.ListView.Parent; location = combo.ListView.Location; height = combo.ListView.Height; }),
					// Row 1 of the list (1 + 30 per row) at y 46 in it.
					Click(50, 86), Then(() => text = combo.Children.OfType<DXTextObject>().Single().Text),
					Click(50, 25), Click(250, 200), Then(() => openAfterOutside = combo.ListView.Scene != null),
					Click(50, 25), Click(50, 25), Then(() => openAfterCombo = combo.ListView.Scene != null)));

			Assert.Same(combo.Parent, parent);
			Assert.Equal(combo.BottomLeft, location);
			Assert.Equal(92f, height);
			Assert.Equal(1, combo.SelectedIndex);
			Assert.Equal(1, changed);
			Assert.Equal("B", text);
			// A click at (250, 200) is outside both the combo and its list, and it closes the
			// list.
			Assert.False(openAfterOutside);
			// A second click on the combo closes the list it has just opened.
			Assert.False(openAfterCombo);
		}

		/// <summary>
		/// Helper: a 300x200 list view with two default columns and the given number of rows of
		/// empty objects.
		/// </summary>
		static DXListView List(int rows)
		{
			var lv = new DXListView { Size = new SizeF(300, 200) };
			lv.AddColumn(new DXGridLayout.Col());
			lv.AddColumn(new DXGridLayout.Col());
			for (int i = 0; i < rows; i++)
				lv.AddRow(new DXObject(), new DXObject());
			return lv;
		}

		[Fact]
		public void ListView_RowsOverflowIntoTheScrollRange_ClickSelects_WheelScrolls_DoubleClickActivates_SelectionClampsToTheRows()
		{
			var sized = List(20);
			sized.Update();
			// 602 is 20 rows of 30 plus 2.
			Assert.Equal(602f, sized.GridRows.Height);
			Assert.Equal(602f, sized.ComputeTotalHeight());
			// The header takes 30 of 200: 602 - 170 hidden.
			Assert.Equal(432f, sized.VerticalScrollbar.Range);
			Assert.True(sized.VerticalScrollbar.Visible);
			var fits = List(5);
			fits.Update();
			// Five rows need far less than the 170 left below the header, so no scrollbar is
			// shown.
			Assert.False(fits.VerticalScrollbar.Visible);

			var lv = List(20);
			lv.Location = new PointF(10, 10);
			var selected = new List<int>();
			var activated = new List<int>();
			// -2 is used as "never read", distinct from -1.
			int hover = -2, clamped = -2;
			float position = 0, panelY = 0;
			lv.SelectedItemChanged += l => selected.Add(l.SelectedIndex);
			lv.RowActivated += l => activated.Add(l.SelectedIndex);
			// Row 2 starts at 10 + 30 (header) + 1 + 2 × 30 = 101.
			Run(g => g.Root.AddObject(lv),
				Steps(At(50, 116), Wait, Then(() => hover = lv.IluminatedIndex),
					Wheel(-120), Wait, Down, Up, Down, Up, Wait,
					Then(() => { position = lv.VerticalScrollbar.Position; panelY = lv.RowsPanel.PositionY; while (lv.Rows.Count > 3) lv.DeleteRow(0); }), Wait, Then(() => clamped = lv.SelectedIndex)));

			Assert.Equal(2, hover);
			// -120 wheel units scroll by 24, the 0.2 per unit also seen in the panel test.
			Assert.Equal(24f, position);
			Assert.Equal(24f, panelY);
			// Scrolled by 24, the same point is on row 3; the second press is a double click.
			Assert.Equal(new[] { 3 }, selected);
			Assert.Equal(new[] { 3 }, activated);
			// Three rows left: no range, and the selection clamps to the last row.
			Assert.Equal(2, clamped);
			Assert.Equal(0f, lv.VerticalScrollbar.Position);
		}

		[Fact]
		public void ListViewOld_ColumnsShareTheWidthByFactor_RowsAreFixedHeight_AClickBelowTheLastRowClampsToIt()
		{
			var lv = new DXListViewOld { Size = new SizeF(400, 230), Location = new PointF(10, 10) };
			var cols = new[] { 1f, 2f, 1f }.Select(f => new DXListViewColumn(new DXObject(), f)).ToList();
			cols.ForEach(lv.AddColumn);
			lv.AddRow(new DXObject(), new DXObject(), new DXObject());
			lv.AddRow(new DXObject(), new DXObject(), new DXObject());
			lv.Update();
			// Weights 1:2:1 over 400 give widths 100, 200 and 100, placed at 0, 100 and 300.
			Assert.Equal(new[] { 0f, 100f, 300f }, cols.Select(c => c.Object.X));
			Assert.Equal(new[] { 100f, 200f, 100f }, cols.Select(c => c.Object.Width));
			Assert.Equal(new[] { 0f, 30f }, lv.Rows.Select(r => r.Objects[1].Y));

			var selected = new List<int>();
			lv.SelectedItemChanged += l => selected.Add(l.SelectedIndex);
			// Row y 35 in the rows panel (under the 30 high header) is row 1; y 100 would be row 3 of 2.
			Run(g => g.Root.AddObject(lv), Steps(Click(50, 75), Click(60, 140)));
			// Click y 140 is 140 - 10 - 30 = 100 in the rows panel; 100 / 30 gives row 3, which
			// the event reports, while SelectedIndex reads back as the last row, 1.
			Assert.Equal(new[] { 1, 3 }, selected);
			Assert.Equal(1, lv.SelectedIndex);

			for (int i = 0; i < 8; i++)
				lv.AddRow(new DXObject());
			lv.Update();
			// 10 rows of 30 in the 200 high rows panel.
			Assert.Equal(100f, lv.Children.OfType<DXVerticalScrollbar>().Single().Range);
		}

		[Fact]
		public void GridLayout_FormSplitsTheWidthByWeight_DynamicGrowSumsMarginsSpacingAndWidths_FillTakesTheCell_MouseFindsTheCell()
		{
			var form = DXGridLayout.NewFormLayout(400, 2);
			var o = Enumerable.Range(0, 4).Select(i => new DXObject { Size = new SizeF(50, 20) }).ToArray();
			for (int i = 0; i < 4; i++)
				form[i % 2, i / 2].Object = o[i];
			form.Update();
			// The form splits 400 into two columns of 200: first-column objects end at x 200,
			// second-column objects start there.
			Assert.Equal(new[] { 200f, 250f, 200f, 250f }, o.Select(x => x.Right));
			Assert.Equal(new[] { 0f, 0f, 30f, 30f }, o.Select(x => x.Y));
			// Two rows of 30.
			Assert.Equal(60f, form.Height);
			Assert.Same(form, o[3].Parent);

			var grow = new DXGridLayout(1, 0) { GridMargin = new RectangleF(5, 0, 5, 0), DefaultCellSpacing = new SizeF(2, 0) };
			grow.AddCol(new DXGridLayout.Col(DXGridLayout.TAlignment.Fill, 100));
			grow.AddCol(new DXGridLayout.Col(DXGridLayout.TAlignment.Fill, 50), new DXObject());
			grow.Update();
			// 162 = margin 5 + 100 + spacing 2 + 50 + margin 5.
			Assert.Equal(162f, grow.Width);
			// The second column starts at 5 + 100 + 2 = 107.
			Assert.Equal(new RectangleF(107, 0, 50, 30), grow[1, 0].Object.Area);

			var weights = new DXGridLayout(1, 0) { WidthAutoSize = DXGridLayout.TSize.Fixed, Width = 300 };
			weights.AddCol(new DXGridLayout.Col());
			weights.AddCol(new DXGridLayout.Col(DXGridLayout.TAlignment.Fill, 2), new DXObject());
			weights.Update();
			// With the width fixed at 300, weights 1 and 2 give widths of 100 and 200.
			Assert.Equal(new RectangleF(100, 0, 200, 30), weights.GetCellArea(1, 0));

			Point cell = Point.Empty;
			form.Location = new PointF(10, 10);
			// With the form at (10, 10), the mouse at (260, 45) is (250, 35) inside it: past the
			// 200 column edge and below the 30-high first row, so cell (1, 1).
			Run(g => g.Root.AddObject(form), At(260, 45), Wait, Then(() => cell = form.MouseCellIndex));
			Assert.Equal(new Point(1, 1), cell);
		}

		[Fact]
		public void ScrollablePanel_KeysAndWheelScrollWithinTheRange_AModalAboveBlocksClicksAndKeysButNotTheWheel_UntilRemoved()
		{
			var panel = new DXScrollablePanel { Area = new RectangleF(10, 10, 200, 100) };
			var rows = Enumerable.Range(0, 3).Select(i => new DXObject { Size = new SizeF(50, 50) }).ToList();
			rows.ForEach(panel.AddContentObjectToTheEnd);
			Assert.Equal(new[] { 0f, 50f, 100f }, rows.Select(o => o.Y));
			panel.Update();
			// Three 50-high rows make 150 of content in a 100-high panel, so the range is 50.
			Assert.Equal(50f, panel.Scrollbar.Range);
			Assert.True(panel.Scrollbar.Visible);

			var button = new DXButton { Location = new PointF(10, 150) };
			var dialog = new DXObject { Area = new RectangleF(220, 150, 80, 50) };
			var positions = new List<float>();
			bool inModal = false;
			int activated = 0, dialogZ = 0;
			// Records the scrollbar position as it stands at that frame.
			Action<DXPlatform_Desktop> position = p => positions.Add(panel.Scrollbar.Position);
			button.Activated += b => activated++;
			Run(g => { g.Root.AddObject(panel); g.Root.AddObject(button); },
				Steps(At(50, 50), Wait, Key(DXKeys.Down), NoKey, position, Key(DXKeys.Next), NoKey, position, Wheel(120), position,
					Then(() => { DXModalScreen.AddModal(dialog, button.Parent); inModal = DXModalScreen.IsInModal; dialogZ = dialog.Z; }),
					At(50, 50), Wait, Key(DXKeys.Up), NoKey, position, Click(50, 160), At(50, 50), Wheel(-120), position,
					Then(() => DXModalScreen.RemoveModal(dialog)), Wait, Click(50, 160)));

			// Down steps 20, PageDown 80 (clamped to 50), the wheel 0.2 per unit up; under the modal
			// Up does nothing and the wheel still scrolls.
			Assert.Equal(new[] { 20f, 50f, 26f, 26f, 50f }, positions);
			Assert.Equal(-50f, panel.Content.Y);
			Assert.True(inModal);
			// The modal is lifted to int.MaxValue - 1000 so it sorts above the other objects.
			Assert.Equal(int.MaxValue - 1000, dialogZ);
			Assert.False(DXModalScreen.IsInModal);
			Assert.Empty(dialog.Children);
			// The click made under the modal is blocked; only the click after RemoveModal
			// activates the button.
			Assert.Equal(1, activated);
		}

		[Fact]
		public void TabControl_AButtonSelectsItsPage_OnlyThatPanelShowsFillingTheControl_IndexClamps_DisabledButtonsDoNothing()
		{
			var tabs = new DXTabControl { Area = new RectangleF(10, 10, 300, 150) };
			var pages = Enumerable.Range(0, 2).Select(i => new DXTabPage(new DXButton { Area = new RectangleF(10 + 110 * i, 170, 100, 30) }, new DXObject())).ToList();
			int changed = 0;
			pages.ForEach(tabs.AddPage);
			Assert.Equal(0, tabs.SelectedIndex);
			tabs.PageSelectedChanged += () => changed++;
			Run(g => { g.Root.AddObject(tabs); pages.ForEach(p => g.Root.AddObject(p.Button)); },
				Steps(Click(150, 180), Then(() => tabs.Enabled = false), Wait, Click(50, 180)));

			Assert.Equal(1, tabs.SelectedIndex);
			Assert.Equal(1, changed);
			Assert.False(pages[0].Panel.Visible);
			Assert.True(pages[1].Panel.Visible);
			Assert.Equal(tabs.InnerArea, pages[1].Panel.Area);
			Assert.True(pages[1].Button.Pressed);
			Assert.False(pages[0].Button.Pressed);
			// An out-of-range index clamps to the last page.
			tabs.SelectedIndex = 7;
			Assert.Equal(1, tabs.SelectedIndex);
		}

		[Fact]
		public void VerticalScrollbar_PositionClampsToTheRange_TrackClickJumps_DraggedKnobFollowsTheCursor()
		{
			var events = new List<float>();
			var sb = new DXVerticalScrollbar();
			sb.PositionChanged += s => events.Add(s.Position);
			// 120 clamps to 100 and raises one event; setting the same value again raises none,
			// and a range of 50 pulls the position down to 50.
			sb.Position = 120;
			sb.Position = 120;
			sb.Range = 50;
			Assert.Equal(new[] { 100f, 50f }, events);

			// Height 100, knob 30: the knob centre runs from 15 to 85 for 0 to 100.
			var bar = new DXVerticalScrollbar { Location = new PointF(10, 10) };
			float clicked = 0;
			// The bar sits at (10, 10), so y 60 is 50 inside it, midway on the 15 to 85 run,
			// giving 50. Dragging to y 81 puts the centre at 71: (71 - 15) / 70 × 100 = 80.
			Run(g => g.Root.AddObject(bar),
				Steps(Click(15, 60), Then(() => clicked = bar.Position), Down, At(15, 70), At(15, 81), Up, Wait));
			Assert.Equal(50f, clicked);
			Assert.Equal(80f, bar.Position);
		}

		[Fact]
		public void Slider_TrackClicksSetTheValueOrItsEnds_TheTextColumnIgnoresClicks_AHandlerGivesTheText()
		{
			var slider = new DXSlider { Location = new PointF(10, 100) };
			var values = new List<int>();
			Action<DXPlatform_Desktop> value = p => values.Add(slider.Value);
			// The handler's return value becomes the slider's text.
			slider.ValueChanged += s => "v" + s.Value;
			// Clicks below the knob (at the top): text column, left of the bar, at 37 of the bar's 149.
			Run(g => g.Root.AddObject(slider),
				Steps(Click(190, 120), value, Click(12, 120), value, Click(51, 120), value));
			Assert.Equal(new[] { 100, 0, 25 }, values);
			Assert.Equal("v25", slider.OText.Text);
		}

		[Fact]
		public void SmartFrame_CornersKeepTheirSizeEdgesAndCentreStretch_AndDrawTheirSlicesOfTheImage()
		{
			// Left half red and right half blue, so each slice's colour shows which part of the
			// image it draws.
			var bitmap = new Bitmap(200, 100);
			using (var gr = Graphics.FromImage(bitmap))
			{
				gr.FillRectangle(Brushes.Red, 0, 0, 100, 100);
				gr.FillRectangle(Brushes.Blue, 100, 0, 100, 100);
			}
			var image = DXImageBitmap.From(bitmap);
			var frame = new DXSmartFrame(image);
			// Nine slices: four corners, four edges and the centre.
			Assert.Equal(9, frame.Children.Count());
			frame.SetSizeApplyingAnchors(new SizeF(400, 200));
			var areas = frame.Children.Select(o => o.Area).ToList();
			foreach (var corner in new[] { new PointF(0, 0), new PointF(350, 0), new PointF(0, 175), new PointF(350, 175) })
				Assert.Contains(new RectangleF(corner, new SizeF(50, 25)), areas);
			// At 400x200 the corners keep 50x25, so the centre stretches to 400 - 100 by 200 - 50.
			Assert.Contains(new RectangleF(50, 25, 300, 150), areas);

			var shown = new DXSmartFrame(image) { Location = new PointF(10, 10) };
			Bitmap screen = null;
			// The frame is resized between frames to check that the slices are laid out again
			// during a live run.
			Run(g => g.Root.AddObject(shown), Wait, Then(() => shown.Size = new SizeF(300, 150)), Wait, p => screen = DXGame.Current.CaptureScreen());
			Assert.Contains(new RectangleF(250, 125, 50, 25), shown.Children.Select(o => o.Area));
			// Corners from each half; the centre slice (50 to 150 of the image) stretched over 50 to 250.
			foreach (var (x, y, c) in new[] { (35, 22, Color.Red), (285, 147, Color.Blue), (110, 85, Color.Red), (210, 85, Color.Blue) })
				Assert.Equal(c.ToArgb(), screen.GetPixel(x, y).ToArgb());
		}

		// Entities (job 12) in a running scene.
		[Fact]
		public void LevelEntity_EntersTheRunningScene_AndARefFindsItByIDWhileItIsThere()
		{
			DXEntity rock = null;
			DXScene scene = null;
			DXEntityRef found = default, gone = default;
			try
			{
				var game = Run(g =>
				{
					var level = new DXLevel { NCells = 16 };
					rock = level.CreateEntity(new DXEntityTemplate("Rock") { Size = new SizeF(2, 2) }, new Point(3, 4));
					g.Root.AddObject(level.CreateSceneObject());
				}, Wait, Then(() => { scene = rock.SceneObject.Scene; found.IDEntity = rock.ID; }), Then(() => rock.RemoveFromScene()), Then(() => gone.IDEntity = rock.ID));
				Assert.Same(game.Scene, scene);
				Assert.Same(rock, found.Entity);
				Assert.Null(gone.Entity);
			}
			finally
			{
				// These static currents are cleared so later tests do not see this level.
				DXLevel.Current = null;
				DXIsometricGridObject.Current = null;
			}
		}
	}
}
