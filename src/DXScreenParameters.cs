using CyvaNex;
using System.Drawing;
namespace CyvaNex
{
	/// <summary>
	/// Represent the render area distribution in the window platform.
	/// The render area is centered inside the window or screen bounds.
	/// </summary>
	public abstract class DXScreenParameters
	{
		public static DXScreenParameters Current
		{
			get
			{
				return DXGame.Current.ScreenParameters;
			}
		}

		/// <summary>
		/// The GPU monitor index to use
		/// </summary>
		public int NScreen
		{
			get; set;
		}

		/// <summary>
		/// A 4/3 * 1280/1024 * 16/9 fixed aspect ration where the rendering area can be maximized
		/// </summary>
		public float? FixedAspectRatio
		{
			get; set;
		}

		public Rectangle ViewArea
		{
			get
			{
				return new Rectangle(0, 0, RenderArea.Width, RenderArea.Height);
			}
		}

		public Point RenderOffset
		{
			get
			{
				Rectangle bounds = Bounds;
				Rectangle a = RenderArea;
				// The offset is half the free space on each axis. A 1920 wide bound with a 1440
				// wide render area gives X = 240.
				return new Point((bounds.Width - a.Width) / 2, (bounds.Height - a.Height) / 2);
			}
		}

		/// <summary>
		/// Check the parameters against the current platform values
		/// </summary>
		public abstract void Check();

		public abstract Rectangle RenderArea
		{
			get;
		}

		public abstract Rectangle Bounds
		{
			get;
		}
	}

	/// <summary>
	/// Windowed mode: its bounds come from the platform's current client area on every read, not
	/// from WindowArea.
	/// </summary>
	public class DXScreenParameters_Window : DXScreenParameters
	{

		public static new DXScreenParameters_Window Current
		{
			get
			{
				if (DXScreenParameters.Current is DXScreenParameters_Window w)
				{
					return w;
				}
				else
				{
					return null;
				}
			}
		}

		public DXScreenParameters_Window(Rectangle windowArea, float? fixedAspectRatio = null)
		{
			WindowArea = windowArea;
			FixedAspectRatio = fixedAspectRatio;
		}

		public override void Check()
		{
		}

		/// <summary>
		/// Window as child where the window view area is defined by another external window (usually modern control form in the editor)
		/// </summary>
		public System.IntPtr Window { get; set; }

		/// <summary>
		/// The area of the window
		/// </summary>
		public Rectangle WindowArea
		{
			get;
			set;
		}

		public Rectangle ClientArea
		{
			get
			{
				return DXPlatform.Current.GetWindowClientArea();
			}
		}

		public override Rectangle RenderArea
		{
			get
			{
				if (FixedAspectRatio.HasValue == false)
				{
					return new Rectangle(0, 0, ClientArea.Width, ClientArea.Height);
				}

				// A rectangle with the ratio as width and 1 as height is scaled to fit the client
				// area. A ratio of 1.333 in 1920x1080 gives about 1440x1080.
				return Rectangle.Round(DXHelper_Rectangle.FitInsideWithoutDeformation(new RectangleF(0, 0, FixedAspectRatio.Value, 1), ClientArea));
			}
		}

		public override Rectangle Bounds
		{
			get
			{
				return ClientArea;
			}
		}

		public override string ToString()
		{
			return "Monitor: " + NScreen + ", Window Mode: " + WindowArea;
		}

		public bool FullBorderless
		{
			get; set;
		}
	}

	/// <summary>
	/// Fullscreen mode: Bounds is the screen size at origin 0,0, so Offset only moves the render
	/// area.
	/// </summary>
	public class DXScreenParameters_FullScreen : DXScreenParameters
	{
		public static new DXScreenParameters_FullScreen Current
		{
			get
			{
				if (DXScreenParameters.Current is DXScreenParameters_FullScreen w)
				{
					return w;
				}
				else
				{
					return null;
				}
			}
		}

		public override string ToString()
		{
			return "Monitor: " + NScreen + ", FullScreen Mode: " + Size + ", " + RefreshRate + "hz";
		}

		/// <summary>
		/// Rate in hz for fullscreen
		/// </summary>
		public double RefreshRate
		{
			get; set;
		}

		public Size Size { get; set; }

		public Point Offset { get; set; }


		public override Rectangle RenderArea
		{
			get
			{
				if (this.FixedAspectRatio.HasValue == false)
				{
					return new Rectangle(Offset.X, Offset.Y, Size.Width, Size.Height);
				}


				// When fitting to a fixed ratio, the offset only positions the shape rectangle,
				// and its effect depends on FitInsideWithoutDeformation.
				return Rectangle.Round(DXHelper_Rectangle.FitInsideWithoutDeformation(
					new RectangleF(Offset.X, Offset.Y, FixedAspectRatio.Value, 1), ScreenBounds));
			}
		}

		public DXScreenParameters_FullScreen(float? fixedAspectRatio = null)
		{
			FixedAspectRatio = fixedAspectRatio;
			SetDefault();
		}

		public DXScreenParameters_FullScreen(Size size, double refreshRate, int nScreen, float? fixedAspectRatio = null)
		{
			Size = size;
			RefreshRate = refreshRate;
			NScreen = nScreen;
			FixedAspectRatio = fixedAspectRatio;
		}

		/// <summary>
		/// NScreen is assigned before SetDefault, so the defaults are read for that monitor.
		/// </summary>
		public DXScreenParameters_FullScreen(int nScreen, float? fixedAspectRatio = null)
		{
			FixedAspectRatio = fixedAspectRatio;
			NScreen = nScreen;
			SetDefault();
		}

		public Rectangle ScreenBounds
		{
			get
			{
				return new Rectangle(0, 0, Size.Width, Size.Height);
			}
		}

		public void SetDefault()
		{
			// In the beginning, when ScreenSurface is not set..
			if (DXPlatform.Current == null)
			{
				return;
			}

			var sp = DXPlatform.Current.GetCurrentScreenParameters(NScreen);

			Size = sp.Size;
			RefreshRate = sp.RefreshRate;
		}

		/// <summary>
		/// Only an empty size or a zero refresh rate is replaced by the monitor defaults, but
		/// Offset is always overwritten.
		/// </summary>
		public override void Check()
		{
			var def = DXPlatform.Current.GetCurrentScreenParameters(NScreen);

			if (Size.IsEmpty)
			{
				Size = def.Size;
			}

			if (RefreshRate == 0)
			{
				RefreshRate = def.RefreshRate;
			}

			Offset = def.Offset;
		}

		public override Rectangle Bounds
		{
			get
			{
				return ScreenBounds;
			}
		}
	}
}
