using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace CyvaNex
{
	/// <summary>
	/// A plain stand-in for the desktop platform layer, which we don't have: a WinForms window (or a
	/// child control) shows the frames of a GDI+ renderer stand-in (DXRenderer_GDI); mouse and
	/// keyboard events are kept as held state for ReadInputState; cursors, clipboard and message
	/// boxes go through WinForms; sound is a silent stand-in (DXSoundPlayer_Silent); video a zip-of-frames one (DXVideo_ZipFrames).
	/// One monitor, the primary screen. Tests set StopAfterFrames and the held input (BeforeFrame)
	/// and Run returns without disposing the game.
	/// </summary>
	public class DXPlatform_Desktop : DXPlatform
	{
		/// <summary>Control the frames are shown on and the input comes from.</summary>
		public Control View { get; private set; }
		public Form Form { get; private set; }
		public readonly DXRenderer_GDI Renderer = new DXRenderer_GDI();
		public readonly DXSoundPlayer_Silent SoundPlayer = new DXSoundPlayer_Silent();
		public readonly DXVideo_ZipFrames Video = new DXVideo_ZipFrames();
		readonly CursorManager _Cursors;
		readonly ClipboardManager _Clipboard = new ClipboardManager();

		/// <summary>Frames after which the loop stops without disposing the game; 0 runs until the window closes.</summary>
		public int StopAfterFrames;
		public int FrameCount { get; private set; }
		/// <summary>Called before each frame with its number (from 0), e.g. to script the held input.</summary>
		public Action<int> BeforeFrame;

		/// <summary>Held input: mouse in View client pixels, buttons and keys held, wheel since the last read, typed chars.</summary>
		public Point MousePosition;
		public readonly List<DXMouseState.TButton> Buttons = new List<DXMouseState.TButton>();
		public readonly HashSet<DXKeys> Keys = new HashSet<DXKeys>();
		public float Wheel;
		public readonly Queue<char> Chars = new Queue<char>();
		// Pressed since the last read: a press and release between two reads is still reported once.
		readonly List<DXMouseState.TButton> _ButtonsPressed = new List<DXMouseState.TButton>();
		readonly HashSet<DXKeys> _KeysPressed = new HashSet<DXKeys>();

		DXScreenParameters _Applied;
		System.Windows.Forms.Timer _Timer;
		Form _TaskForm;

		public DXPlatform_Desktop()
		{
			_Cursors = new CursorManager(this);
		}

		class ViewControl : Control
		{
			public ViewControl()
			{
				SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque, true);
			}

			protected override bool IsInputKey(System.Windows.Forms.Keys keyData) => true;
		}

		public override void Init(DXScreenParameters screenParameters)
		{
			if (View == null)
			{
				// Sized from the start: the scene sets its camera from the render area when it loads.
				View = new ViewControl { Size = (screenParameters as DXScreenParameters_Window)?.WindowArea.Size ?? Size.Empty };
				View.Paint += (s, e) => { if (Renderer.LastFrame != null) e.Graphics.DrawImage(Renderer.LastFrame, 0, 0, Renderer.LastFrame.Width, Renderer.LastFrame.Height); };
				View.MouseMove += (s, e) => MousePosition = e.Location;
				View.MouseDown += (s, e) =>
				{
					View.Focus();
					MousePosition = e.Location;
					foreach (var b in ToButtons(e.Button).Where(b => !Buttons.Contains(b)))
					{
						Buttons.Add(b);
						_ButtonsPressed.Add(b);
					}
				};
				View.MouseUp += (s, e) => { foreach (var b in ToButtons(e.Button)) Buttons.Remove(b); };
				View.MouseWheel += (s, e) => Wheel += e.Delta;
				View.KeyDown += (s, e) => { Keys.Add((DXKeys)e.KeyCode); _KeysPressed.Add((DXKeys)e.KeyCode); };
				View.KeyUp += (s, e) => Keys.Remove((DXKeys)e.KeyCode);
				View.KeyPress += (s, e) => Chars.Enqueue(e.KeyChar);
				View.LostFocus += (s, e) => Keys.Clear();
			}
			Renderer.InitRenderer(View);
		}

		static IEnumerable<DXMouseState.TButton> ToButtons(MouseButtons b)
		{
			if (b.HasFlag(MouseButtons.Left)) yield return DXMouseState.TButton.Left;
			if (b.HasFlag(MouseButtons.Right)) yield return DXMouseState.TButton.Right;
			if (b.HasFlag(MouseButtons.Middle)) yield return DXMouseState.TButton.Middle;
		}

		/// <summary>
		/// Opens the window, calls the game's Show, then OnRender each frame from the message loop
		/// until the window closes (then the game's Dispose) or StopAfterFrames is reached.
		/// </summary>
		public override void Run(DXScreenParameters screenParameters)
		{
			Init(screenParameters);
			Form = new Form { Text = GameWindow.Name ?? GameWindow.GetType().Name, StartPosition = FormStartPosition.Manual };
			View.Dock = DockStyle.Fill;
			Form.Controls.Add(View);
			Apply(screenParameters);
			bool closed = false;
			Form.FormClosed += (s, e) => closed = true;
			Form.Show();
			View.Focus();
			GameWindow.Show();

			var clock = Stopwatch.StartNew();
			while (!closed && (StopAfterFrames == 0 || FrameCount < StopAfterFrames))
			{
				Application.DoEvents();
				if (closed)
					break;
				Frame();
				var wait = 16 - (int)clock.ElapsedMilliseconds;
				if (wait > 0)
					Thread.Sleep(wait);
				clock.Restart();
			}
			if (closed)
				GameWindow.Dispose();
			else
				Dispose();
		}

		void Frame()
		{
			BeforeFrame?.Invoke(FrameCount);
			GameWindow.OnRender();
			FrameCount++;
		}

		/// <summary>
		/// The game already ran Init and Show; a timer on the message loop of the host renders
		/// each frame into the returned control.
		/// </summary>
		public override IntPtr RunAsControl()
		{
			_Timer = new System.Windows.Forms.Timer { Interval = 16 };
			_Timer.Tick += (s, e) =>
			{
				if (StopAfterFrames > 0 && FrameCount >= StopAfterFrames)
					_Timer.Stop();
				else
					Frame();
			};
			_Timer.Start();
			return View.Handle;
		}

		/// <summary>Sizes the window to new screen parameters (not on a mere resize of the window).</summary>
		public override void OnScreenParametersChanged()
		{
			Apply(GameWindow.ScreenParameters);
		}

		void Apply(DXScreenParameters sp)
		{
			if (Form == null || sp == _Applied)
				return;
			_Applied = sp;
			sp.Check(); // fills full-screen parameters made before the platform was there
			if (sp is DXScreenParameters_Window w)
			{
				Form.FormBorderStyle = FormBorderStyle.Sizable;
				Form.Location = w.WindowArea.Location;
				Form.ClientSize = w.WindowArea.Size;
			}
			else
			{
				Form.FormBorderStyle = FormBorderStyle.None;
				Form.Bounds = new Rectangle(Point.Empty, ((DXScreenParameters_FullScreen)sp).Size);
			}
		}

		public override IntPtr WindowHandle => Form?.Handle ?? View?.Handle ?? IntPtr.Zero;

		public override string Name => "Desktop";

		public override void ReadInputState(DXInputState state)
		{
			var offset = GameWindow.ScreenParameters.RenderOffset;
			state.Mouse.Position = new Point(MousePosition.X - offset.X, MousePosition.Y - offset.Y);
			state.Mouse.Buttons.AddRange(Buttons.Union(_ButtonsPressed));
			_ButtonsPressed.Clear();
			state.Mouse.Wheel = Wheel;
			Wheel = 0;
			state.Keys.AddRange(Keys.Union(_KeysPressed));
			_KeysPressed.Clear();
			if (InputChar == null && Chars.Count > 0)
				InputChar = Chars.Dequeue();
		}

		public override void Dispose()
		{
			_Timer?.Dispose();
			Form?.Dispose();
			Form = null;
		}

		public override bool SupportsRenderingAsChildControl => true;

		public override bool SupportsRenderingAsWindow => true;

		public override IDXRenderer GetRenderer() => Renderer;

		public override DXSoundPlayer GetSoundPlayer() => SoundPlayer;

		public override IDXNativeCursorManager GetCursorManager() => _Cursors;

		public override IDXVideo GetVideoInterface() => Video;

		public override int GetNMonitorsAvailable() => 1;

		public override string GetMonitorName(int n) => "Screen";

		public override string GetMonitorsInfo() => GetMonitorName(0) + ": " + GetMonitorResolution(0);

		public override Size GetMonitorResolution(int n) => Screen.PrimaryScreen.Bounds.Size;

		public override DXScreenParameters_FullScreen GetCurrentScreenParameters(int nScreen)
		{
			return new DXScreenParameters_FullScreen(GetMonitorResolution(nScreen), 60, nScreen);
		}

		public override IDXClipboardManager GetClipboardManager() => _Clipboard;

		public override Rectangle GetWindowClientArea()
		{
			return View == null ? Rectangle.Empty : new Rectangle(Point.Empty, View.ClientSize);
		}

		public override char? InputChar { get; set; }

		public override void ConsoleWriteLine(string text, object[] parameters)
		{
			Console.WriteLine(text, parameters);
		}

		public override void MessageBoxShowOK(TMessageBox type, string title, string text)
		{
			var icon = type == TMessageBox.Error ? MessageBoxIcon.Error : type == TMessageBox.Warning ? MessageBoxIcon.Warning : MessageBoxIcon.Information;
			MessageBox.Show(Form, text, title, MessageBoxButtons.OK, icon);
		}

		public override bool MessageBoxShowYesNo(string title, string text)
		{
			return MessageBox.Show(Form, text, title, MessageBoxButtons.YesNo) == DialogResult.Yes;
		}

		public override bool? MessageBoxShowYesNoCancel(string title, string text)
		{
			var r = MessageBox.Show(Form, text, title, MessageBoxButtons.YesNoCancel);
			return r == DialogResult.Cancel ? (bool?)null : r == DialogResult.Yes;
		}

		public override bool MessageBoxAskForTextOKCancel(string title, string text, ref string editText)
		{
			using (var f = new Form { Text = title, ClientSize = new Size(320, 90), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent })
			{
				var box = new TextBox { Text = editText, Bounds = new Rectangle(10, 30, 300, 20) };
				var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(150, 60, 75, 23) };
				var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(235, 60, 75, 23) };
				f.Controls.AddRange(new Control[] { new Label { Text = text, Bounds = new Rectangle(10, 8, 300, 20) }, box, ok, cancel });
				f.AcceptButton = ok;
				f.CancelButton = cancel;
				if (f.ShowDialog(Form) != DialogResult.OK)
					return false;
				editText = box.Text;
				return true;
			}
		}

		public override void MessageBoxStartTask(string title, string text)
		{
			MessageBoxFinishTask();
			_TaskForm = new Form { Text = title, ControlBox = false, FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new Size(320, 60), StartPosition = FormStartPosition.CenterScreen };
			_TaskForm.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
			_TaskForm.Show(Form);
			_TaskForm.Refresh();
		}

		public override void MessageBoxFinishTask()
		{
			_TaskForm?.Close();
			_TaskForm = null;
		}

		/// <summary>The point is relative to the render area.</summary>
		public override void SetMousePosition(Point value)
		{
			var offset = GameWindow.ScreenParameters.RenderOffset;
			MousePosition = new Point(value.X + offset.X, value.Y + offset.Y);
			if (View != null && View.IsHandleCreated)
				Cursor.Position = View.PointToScreen(MousePosition);
		}

		/// <summary>WinForms cursors on the view; DXDefaultCursors values are mapped as they come.</summary>
		class CursorManager : IDXNativeCursorManager
		{
			readonly DXPlatform_Desktop _Platform;
			bool _Visible = true;

			public CursorManager(DXPlatform_Desktop platform)
			{
				_Platform = platform;
			}

			public bool SupportNativeCursors => true;

			public object GetDefaultNativeCursor(DXDefaultCursors c)
			{
				switch (c)
				{
					case DXDefaultCursors.None: return CreateNativeInvisibleCursor();
					case DXDefaultCursors.Help: return Cursors.Help;
					case DXDefaultCursors.Cross:
					case DXDefaultCursors.Target: return Cursors.Cross;
					case DXDefaultCursors.Busy: return Cursors.WaitCursor;
					case DXDefaultCursors.Hand:
					case DXDefaultCursors.HandPoint:
					case DXDefaultCursors.HandGrab: return Cursors.Hand;
					case DXDefaultCursors.SizeAll:
					case DXDefaultCursors.DragMove: return Cursors.SizeAll;
					case DXDefaultCursors.SizeNESW: return Cursors.SizeNESW;
					case DXDefaultCursors.SizeNS: return Cursors.SizeNS;
					case DXDefaultCursors.SizeNWSE: return Cursors.SizeNWSE;
					case DXDefaultCursors.SizeWE: return Cursors.SizeWE;
					case DXDefaultCursors.VSplit: return Cursors.VSplit;
					case DXDefaultCursors.HSplit: return Cursors.HSplit;
					case DXDefaultCursors.DragCopy: return Cursors.UpArrow;
					case DXDefaultCursors.NoDrop: return Cursors.No;
					default: return Cursors.Default;
				}
			}

			public void SetNativeCursor(object nativeCursor)
			{
				if (nativeCursor is DXDefaultCursors d)
					nativeCursor = GetDefaultNativeCursor(d);
				if (_Platform.View != null)
					_Platform.View.Cursor = nativeCursor as Cursor ?? Cursors.Default;
			}

			public object LoadNativeCursorFromFile(string archivo)
			{
				try
				{
					return new Cursor(archivo);
				}
				catch
				{
					return null;
				}
			}

			/// <summary>Written as a 32-bit .cur file, the one bitmap form with a hot spot that WinForms (and Mono) read.</summary>
			public object CreateNativeCursorFromBitmap(Bitmap bmp, Size size, Point point)
			{
				try
				{
					using (var b = new Bitmap(bmp, size))
					{
						var ms = new MemoryStream();
						var w = new BinaryWriter(ms);
						int maskRow = (size.Width + 31) / 32 * 4, data = size.Width * size.Height * 4 + maskRow * size.Height;
						w.Write((short)0); w.Write((short)2); w.Write((short)1);
						w.Write((byte)size.Width); w.Write((byte)size.Height); w.Write((short)0); w.Write((short)point.X); w.Write((short)point.Y); w.Write(40 + data); w.Write(22);
						w.Write(40); w.Write(size.Width); w.Write(size.Height * 2); w.Write((short)1); w.Write((short)32); w.Write(0); w.Write(data); w.Write(0L); w.Write(0L);
						for (int y = size.Height - 1; y >= 0; y--)
							for (int x = 0; x < size.Width; x++)
								w.Write(b.GetPixel(x, y).ToArgb());
						for (int y = size.Height - 1; y >= 0; y--)
						{
							var row = new byte[maskRow];
							for (int x = 0; x < size.Width; x++)
								if (b.GetPixel(x, y).A < 128)
									row[x / 8] |= (byte)(0x80 >> (x % 8));
							w.Write(row);
						}
						ms.Position = 0;
						return new Cursor(ms);
					}
				}
				catch
				{
					return null;
				}
			}

			public object CreateNativeInvisibleCursor()
			{
				return CreateNativeCursorFromBitmap(new Bitmap(1, 1), new Size(16, 16), Point.Empty);
			}

			public bool Visible
			{
				get { return _Visible; }
				set
				{
					if (value == _Visible)
						return;
					_Visible = value;
					if (value)
						Cursor.Show();
					else
						Cursor.Hide();
				}
			}
		}

		class ClipboardManager : IDXClipboardManager
		{
			public Bitmap GetClipboardImage()
			{
				var image = Clipboard.GetImage();
				return image == null ? null : image as Bitmap ?? new Bitmap(image);
			}
		}
	}
}
