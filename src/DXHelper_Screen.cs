using System.Drawing;

namespace CyvaNex
{
    public static class DXHelper_Screen
    {
        /// <summary>
        /// Resolution of the first monitor as the running game's platform reports it, or 800x600
        /// (the default display mode) when no game or platform is up. WinForms Screen is not used
        /// because it throws without a display.
        /// </summary>
        public static Size ScreenSize
        {
            get
            {
                return DXGame.Current?.Platform?.GetMonitorResolution(0) ?? new Size(800, 600);
            }
        }
    }
}
