using System;
using System.Drawing;

namespace CyvaNex
{
    /// <summary>
    /// Point and vector helpers. Angles are in degrees in the convention of DXObject.Angle: 0 looks
    /// along +X and +90 along +Y (down on screen).
    /// </summary>
    public static class DXHelper_Point
    {
        /// <summary>
        /// Offsets of the 8 neighbour cells.
        /// </summary>
        public static readonly Point[] Directions =
        {
            new Point(-1, -1), new Point(0, -1), new Point(1, -1), new Point(1, 0),
            new Point(1, 1), new Point(0, 1), new Point(-1, 1), new Point(-1, 0)
        };

        /// <summary>
        /// Length of the vector.
        /// </summary>
        public static float VModule(PointF v) { return (float)Math.Sqrt(v.X * v.X + v.Y * v.Y); }

        public static float Distance(PointF a, PointF b) { return (float)Math.Sqrt(Distance2(a, b)); }

        /// <summary>
        /// Squared distance, for comparisons without the square root.
        /// </summary>
        public static float Distance2(PointF a, PointF b)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            return dx * dx + dy * dy;
        }

        /// <summary>
        /// Each coordinate goes to the nearest multiple of the grid cell side.
        /// </summary>
        public static PointF RoundToMultipleOf(PointF p, Size grid)
        {
            return new PointF((float)Math.Round(p.X / grid.Width) * grid.Width, (float)Math.Round(p.Y / grid.Height) * grid.Height);
        }

        /// <summary>
        /// Unit direction from one point to another; (0,0) when they coincide.
        /// </summary>
        public static SizeF Inclination(PointF from, PointF to)
        {
            var v = Normalize(new PointF(to.X - from.X, to.Y - from.Y));
            return new SizeF(v.X, v.Y);
        }

        /// <summary>
        /// Unit vector with the same direction; a zero vector stays zero.
        /// </summary>
        public static PointF Normalize(PointF v)
        {
            float l = VModule(v);
            return l == 0 ? v : new PointF(v.X / l, v.Y / l);
        }

        /// <summary>
        /// The angle to give an object at from so that it faces to. initialAngle is the direction
        /// the object's image already looks at when its angle is 0.
        /// </summary>
        public static float AngleToLookAt(PointF from, PointF to, float initialAngle)
        {
            return (float)(Math.Atan2(to.Y - from.Y, to.X - from.X) * DXMath.PI_DIV_180_INV) - initialAngle;
        }

        public static PointF Scale(PointF p, float factor) { return new PointF(p.X * factor, p.Y * factor); }

        /// <summary>
        /// The circle is the one inscribed in the rectangle (radius Width / 2).
        /// </summary>
        public static bool IsPointInCircle(RectangleF circle, PointF p)
        {
            float r = circle.Width / 2;
            return Distance2(new PointF(circle.X + r, circle.Y + circle.Height / 2), p) <= r * r;
        }

        /// <summary>
        /// The point of the circumference that lies toward p.
        /// </summary>
        public static PointF NearestPointInCircleToPoint(RectangleF circle, PointF p)
        {
            float r = circle.Width / 2;
            var c = new PointF(circle.X + r, circle.Y + circle.Height / 2);
            var u = Normalize(new PointF(p.X - c.X, p.Y - c.Y));
            return new PointF(c.X + u.X * r, c.Y + u.Y * r);
        }

        /// <summary>
        /// Moves p by distance along the normal of the line a-b; the sign of distance picks the side.
        /// </summary>
        public static PointF GetPointPerpendicularToLine(PointF p, PointF a, PointF b, float distance)
        {
            var u = Normalize(new PointF(b.X - a.X, b.Y - a.Y));
            return new PointF(p.X - u.Y * distance, p.Y + u.X * distance);
        }

        /// <summary>
        /// The point at distance from origin in the direction of angle (degrees).
        /// </summary>
        public static PointF From(PointF origin, float angle, float distance)
        {
            double a = angle * DXMath.PI_DIV_180;
            return new PointF(origin.X + (float)Math.Cos(a) * distance, origin.Y + (float)Math.Sin(a) * distance);
        }
    }
}
