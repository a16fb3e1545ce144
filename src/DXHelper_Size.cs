using System;
using System.Drawing;

namespace CyvaNex
{
    public static class DXHelper_Size
    {
        public static SizeF Scale(SizeF s, float factor) { return new SizeF(s.Width * factor, s.Height * factor); }

        /// <summary>
        /// The scaled size is rounded to whole pixels.
        /// </summary>
        public static Size Scale(Size s, float factor) { return new Size((int)Math.Round(s.Width * factor), (int)Math.Round(s.Height * factor)); }

        /// <summary>
        /// Each dimension goes to the nearest multiple of the grid cell side.
        /// </summary>
        public static SizeF RoundToMultipleOf(SizeF s, Size grid)
        {
            return new SizeF((float)Math.Round(s.Width / grid.Width) * grid.Width, (float)Math.Round(s.Height / grid.Height) * grid.Height);
        }

        /// <summary>
        /// The largest size with the aspect ratio of original that fits inside frame.
        /// </summary>
        public static SizeF FitWithoutDeformation(SizeF original, SizeF frame)
        {
            float factor = Math.Min(frame.Width / original.Width, frame.Height / original.Height);
            return Scale(original, factor);
        }

        /// <summary>
        /// Scales the size, keeping its aspect ratio, so that its larger side becomes max.
        /// </summary>
        public static Size SetMaxDimension(Size s, int max)
        {
            return Scale(s, (float)max / Math.Max(s.Width, s.Height));
        }
    }
}
