// A small stand-in for the part of Angus Johnson's Clipper 6 API (namespace ClipperLib) that the
// engine calls (DXHelper_GraphicsPath.cs, src/ClipperLib/PolyTree.cs). Clipper 6 is not served as
// a package, so the offsetting is handed to its successor, the Clipper2 NuGet package.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Clipper2Lib;

namespace ClipperLib
{
    /// <summary>A point on Clipper's integer grid.</summary>
    public struct IntPoint
    {
        public long X;
        public long Y;

        public IntPoint(long x, long y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>A node of a clipping result tree (only what PolyTree uses).</summary>
    public class PolyNode
    {
        internal List<PolyNode> m_Childs = new List<PolyNode>();
    }

    public enum JoinType { jtSquare, jtRound, jtMiter }

    /// <summary>Clipper 6's older end type; only closed polygons are offset here.</summary>
    public enum EndType_ { etClosed }

    public static class Clipper
    {
        /// <summary>Scales each point by scale and rounds it onto the integer grid.</summary>
        public static List<IntPoint> PointFArrayToIntArray(PointF[] points, float scale)
        {
            return points.Select(p => new IntPoint((long)Math.Round(p.X * scale), (long)Math.Round(p.Y * scale))).ToList();
        }

        /// <summary>
        /// Grows (delta &gt; 0) or shrinks (delta &lt; 0) closed polygons by delta, as Clipper 6's
        /// OffsetPaths: limit is both the miter limit (in multiples of delta, 2 at least) and the
        /// arc tolerance of round joins (at most a quarter of |delta|).
        /// </summary>
        public static List<List<IntPoint>> OffsetPaths(List<List<IntPoint>> polys, double delta, JoinType jointype, EndType_ endtype, double limit)
        {
            var join = jointype == JoinType.jtRound ? Clipper2Lib.JoinType.Round : jointype == JoinType.jtSquare ? Clipper2Lib.JoinType.Square : Clipper2Lib.JoinType.Miter;
            var input = new Paths64(polys.Select(p => new Path64(p.Select(q => new Point64(q.X, q.Y)))));
            var offset = new ClipperOffset(Math.Max(2, limit), Math.Min(limit, 0.25 * Math.Abs(delta)));
            offset.AddPaths(input, join, EndType.Polygon);
            var solution = new Paths64();
            offset.Execute(delta, solution);
            return solution.Select(p => p.Select(q => new IntPoint(q.X, q.Y)).ToList()).ToList();
        }

        /// <summary>Reverses the point order of every path, in place.</summary>
        public static void ReversePaths(List<List<IntPoint>> polys)
        {
            foreach (var poly in polys) poly.Reverse();
        }
    }
}
