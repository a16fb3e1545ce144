using System;
using System.Collections.Generic;
using System.Drawing;

namespace CyvaNex
{
    public static class DXHelper_Curve
    {
        /// <summary>
        /// The point at fraction t of the cardinal spline through points, each segment between two
        /// consecutive points taking an equal share of t. Tension as in GDI+ DrawCurve: 0.5 is its
        /// default (a Catmull-Rom curve) and 0 gives straight lines. An open curve clamps t to 0..1;
        /// a closed one joins the last point to the first and wraps t.
        /// </summary>
        public static PointF GetPoint(IList<PointF> points, float t, bool closed, float tension)
        {
            int n = points.Count;
            int segments = closed ? n : n - 1;
            t = closed ? t - (float)Math.Floor(t) : Math.Max(0, Math.Min(1, t));
            float s = t * segments;
            int i = Math.Min((int)s, segments - 1);
            float u = s - i;

            Func<int, PointF> p = k => closed ? points[(k % n + n) % n] : points[Math.Max(0, Math.Min(n - 1, k))];
            PointF p0 = p(i - 1), p1 = p(i), p2 = p(i + 1), p3 = p(i + 2);

            // Hermite form: the tangent at each point is tension times the chord of its neighbours.
            float u2 = u * u, u3 = u2 * u;
            float h00 = 2 * u3 - 3 * u2 + 1, h10 = u3 - 2 * u2 + u, h01 = 3 * u2 - 2 * u3, h11 = u3 - u2;
            return new PointF(
                h00 * p1.X + h10 * tension * (p2.X - p0.X) + h01 * p2.X + h11 * tension * (p3.X - p1.X),
                h00 * p1.Y + h10 * tension * (p2.Y - p0.Y) + h01 * p2.Y + h11 * tension * (p3.Y - p1.Y));
        }
    }
}
