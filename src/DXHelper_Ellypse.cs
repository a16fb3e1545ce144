using System;
using System.Drawing;

namespace CyvaNex
{
    /// <summary>
    /// An ellipse is given by its bounding rectangle.
    /// </summary>
    public static class DXHelper_Ellypse
    {
        /// <summary>
        /// True when the ellipse overlaps the rectangle; only touching an edge does not count. Both
        /// are scaled so that the ellipse becomes the unit circle.
        /// </summary>
        public static bool IntersectWithRectangle(RectangleF ellipse, RectangleF rect)
        {
            float rx = ellipse.Width / 2, ry = ellipse.Height / 2;
            float cx = ellipse.X + rx, cy = ellipse.Y + ry;
            float dx = Math.Max(rect.Left - cx, Math.Max(0, cx - rect.Right)) / rx;
            float dy = Math.Max(rect.Top - cy, Math.Max(0, cy - rect.Bottom)) / ry;
            return dx * dx + dy * dy < 1;
        }
    }
}
