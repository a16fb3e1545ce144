/*
 * Holds a display mode as pixel size, refresh rate and desktop flag; the constructors chain down
 * to the two-argument one, defaulting to 800x600 at 60.
 */
using System.Drawing;

namespace CyvaNex
{
	public class DXDisplayMode
	{
		public static DXDisplayMode DesktopDisplayMode
		{
			get
			{
				return new DXDisplayMode() { Size = DXHelper_Screen.ScreenSize, RefreshRate = 60.0f, Desktop = true };
			}
		}

		public Size Size { get; set; }
		public float RefreshRate { get; set; }
		public bool Desktop { get; set; }

		public DXDisplayMode()
			: this(new Size(800, 600))
		{
		}

		public DXDisplayMode(Size size)
			: this(size, 60.0f)
		{
		}
		public DXDisplayMode(Size size, float refreshRate)
		{
			Size = size;
			RefreshRate = refreshRate;
		}

		public override string ToString()
		{
			// Only the size is shown, e.g. "1024 X 768".
			return Size.Width + " X " + Size.Height;
		}
	}
}
