using System;
using System.Drawing;

namespace CyvaNex
{
    /// <summary>
    /// A circle is given by its bounding rectangle: the centre is the rectangle's centre and the
    /// radius is Width / 2, as for DXEntity.Radius.
    /// </summary>
    public static class DXHelper_Circle
    {
        /// <summary>
        /// True when the circle overlaps the rectangle; only touching an edge does not count.
        /// </summary>
        public static bool IntersectWithRectangle(RectangleF circle, RectangleF rect)
        {
            float r = circle.Width / 2;
            return DistanceToRectangleCenter(circle, rect) < r * r;
        }

        /// <summary>
        /// The gap between the two circumferences; 0 when the circles overlap.
        /// </summary>
        public static float Distance(RectangleF circle1, RectangleF circle2)
        {
            var d = DXHelper_Point.Distance(Center(circle1), Center(circle2));
            return Math.Max(0, d - circle1.Width / 2 - circle2.Width / 2);
        }

        /// <summary>
        /// The gap between the circumference and the rectangle; 0 when they overlap.
        /// </summary>
        public static float DistanceToRectangle(RectangleF circle, RectangleF rect)
        {
            return Math.Max(0, (float)Math.Sqrt(DistanceToRectangleCenter(circle, rect)) - circle.Width / 2);
        }

        /// <summary>
        /// p itself when it lies in the circle, otherwise the point of the circumference toward p.
        /// </summary>
        public static PointF GetNearestPointTo(RectangleF circle, PointF p)
        {
            return DXHelper_Point.IsPointInCircle(circle, p) ? p : DXHelper_Point.NearestPointInCircleToPoint(circle, p);
        }

        /// <summary>
        /// Calls action(x, y) for each grid cell whose distance to center is radius or less, within
        /// 0 to nCells - 1 on both axes.
        /// </summary>
        public static void ProcessCells(Point center, int radius, int nCells, Action<int, int> action)
        {
            ProcessCells(center, radius, nCells, (x, y) => { action(x, y); return true; });
        }

        /// <summary>
        /// As the Action overload; returning false stops the walk.
        /// </summary>
        public static void ProcessCells(Point center, int radius, int nCells, Func<int, int, bool> action)
        {
            int left = Math.Max(0, center.X - radius), right = Math.Min(nCells - 1, center.X + radius);
            int top = Math.Max(0, center.Y - radius), bottom = Math.Min(nCells - 1, center.Y + radius);
            for (int x = left; x <= right; x++)
            {
                for (int y = top; y <= bottom; y++)
                {
                    int dx = x - center.X, dy = y - center.Y;
                    if (dx * dx + dy * dy <= radius * radius && !action(x, y)) return;
                }
            }
        }

        static PointF Center(RectangleF r) { return new PointF(r.X + r.Width / 2, r.Y + r.Height / 2); }

        /// <summary>
        /// Squared distance from the circle's centre to the nearest point of the rectangle.
        /// </summary>
        static float DistanceToRectangleCenter(RectangleF circle, RectangleF rect)
        {
            var c = Center(circle);
            float dx = Math.Max(rect.Left - c.X, Math.Max(0, c.X - rect.Right));
            float dy = Math.Max(rect.Top - c.Y, Math.Max(0, c.Y - rect.Bottom));
            return dx * dx + dy * dy;
        }
    }
}
