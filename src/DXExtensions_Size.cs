/*
 * Size extensions for adding, scaling and taking the longer side; both Scale overloads hand the
 * work to DXHelper_Size.
 */
using System;
using System.Drawing;

namespace CyvaNex
{
    public static class DXExtensions_Size
    {
        /// <summary>
        /// Adds widths and heights separately: 10x5 plus 2x3 gives 12x8.
        /// </summary>
        public static SizeF Add(this SizeF This, SizeF s) { return new SizeF(This.Width + s.Width, This.Height + s.Height); }
        public static float GetMaxDimension(this SizeF This) { return Math.Max(This.Width, This.Height); }
        /// <summary>
        /// For a 300x120 size this returns 300, the width.
        /// </summary>
        public static int GetMaxDimension(this Size This) { return Math.Max(This.Width, This.Height); }
        public static SizeF Scale(this SizeF This, float factor) { return DXHelper_Size.Scale(This, factor); }

        /// <summary>
        /// The scaled size is rounded to whole pixels: 512x256 at 0.5 gives 256x128.
        /// </summary>
        public static Size Scale(this Size This, float factor) { return DXHelper_Size.Scale(This, factor); }
    }
}
