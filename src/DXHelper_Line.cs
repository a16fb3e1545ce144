using System;
using System.Drawing;

namespace CyvaNex
{
    public static class DXHelper_Line
    {
        /// <summary>
        /// True when segment a1-a2 and segment b1-b2 share a point; touching counts.
        /// </summary>
        public static bool IntersectSegments(PointF a1, PointF a2, PointF b1, PointF b2)
        {
            float d1 = Cross(b1, b2, a1), d2 = Cross(b1, b2, a2);
            float d3 = Cross(a1, a2, b1), d4 = Cross(a1, a2, b2);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
            return (d1 == 0 && OnSegment(b1, b2, a1)) || (d2 == 0 && OnSegment(b1, b2, a2))
                || (d3 == 0 && OnSegment(a1, a2, b1)) || (d4 == 0 && OnSegment(a1, a2, b2));
        }

        /// <summary>
        /// Sign tells on which side of the line a-b the point p lies.
        /// </summary>
        static float Cross(PointF a, PointF b, PointF p) { return (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X); }

        /// <summary>
        /// For a point already on the line a-b: true when it is within the segment.
        /// </summary>
        static bool OnSegment(PointF a, PointF b, PointF p)
        {
            return Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X) && Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y);
        }
    }
}
