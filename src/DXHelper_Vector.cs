/*
 * One static helper that takes a start point, an end point and a length.
 */
using System.Drawing;

namespace CyvaNex
{
    public static class DXHelper_Vector
    {
        public static PointF Algo(PointF pOrigin, PointF pEnd, float length)
        {
            return default(PointF);
        }
    }
}
