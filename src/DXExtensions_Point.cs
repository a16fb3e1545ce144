using System;
using System.Drawing;

namespace CyvaNex
{
    /// <summary>
    /// Vector arithmetic and distances on Point and PointF.
    /// </summary>
    public static class DXExtensions_Point
    {
        public static PointF Add(this PointF This, PointF p) { return new PointF(This.X + p.X, This.Y + p.Y); }
        public static PointF Minus(this PointF This, PointF p) { return new PointF(This.X - p.X, This.Y - p.Y); }
        public static PointF Multiply(this PointF This, float f) { return new PointF(This.X * f, This.Y * f); }
        public static PointF Divide(this PointF This, float f) { return new PointF(This.X / f, This.Y / f); }
        public static PointF Scale(this PointF This, float f) { return DXHelper_Point.Scale(This, f); }
        public static PointF Normalize(this PointF This) { return DXHelper_Point.Normalize(This); }
        public static float Length(this PointF This) { return DXHelper_Point.VModule(This); }
        public static float DistanceTo(this PointF This, PointF p) { return DXHelper_Point.Distance(This, p); }

        /// <summary>
        /// Squared distance.
        /// </summary>
        public static float Distance2To(this PointF This, PointF p) { return DXHelper_Point.Distance2(This, p); }

        /// <summary>
        /// Squared distance in cells.
        /// </summary>
        public static int Distance2To(this Point This, Point p)
        {
            int dx = p.X - This.X, dy = p.Y - This.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Cheap estimate of the distance in cells without a square root: the longer axis plus half
        /// the shorter one (at most about 12% off).
        /// </summary>
        public static int DistanceFast(this Point This, Point p)
        {
            int dx = Math.Abs(p.X - This.X), dy = Math.Abs(p.Y - This.Y);
            return dx > dy ? dx + (dy >> 1) : dy + (dx >> 1);
        }

        /// <summary>
        /// The larger of the distances along X and along Y.
        /// </summary>
        public static float DistanceMaxAxis(this PointF This, PointF p) { return Math.Max(Math.Abs(p.X - This.X), Math.Abs(p.Y - This.Y)); }

        /// <summary>
        /// True when p is at distance range or less.
        /// </summary>
        public static bool InRange(this Point This, Point p, int range) { return This.Distance2To(p) <= range * range; }
        public static bool InRange(this PointF This, PointF p, float range) { return This.Distance2To(p) <= range * range; }

        /// <summary>
        /// Maps the point from area's coordinate space into newFrame's, as
        /// DXHelper_Rectangle.ChangeCoordinates does for rectangles.
        /// </summary>
        public static PointF ChangeCoordinates(this PointF This, RectangleF area, RectangleF newFrame)
        {
            return new PointF(newFrame.X + newFrame.Width / area.Width * (This.X - area.X),
                              newFrame.Y + newFrame.Height / area.Height * (This.Y - area.Y));
        }
    }
}
