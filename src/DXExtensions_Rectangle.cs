/*
 * Extension methods for System.Drawing rectangles and points: fitting a rectangle into a square of
 * side n or into another rectangle, reading edge and center anchor points, scaling, enlarging,
 * joining, recentring and converting float rectangles to int ones. Rectangles are structs passed
 * by value, so each method works on its own copy and the caller sees a change only by using the
 * returned value. Grid helpers treat a Point as a cell. GetAdjacentCells lists the ring of cells
 * just outside a rectangle, and GetNearestAdjacentCellTo picks one of them. NearPoints and the
 * ProcessNearPoints family walk square rings of growing radius around a cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using CyvaNex;


namespace CyvaNex
{
    public static class DXExtensions_Rectangle
    {
        /// <summary>
        /// The origin is moved first so the size cap below is measured from the final X and Y. For
        /// example, with n = 10, X = 8 and Width = 5, X stays 8 because it is already within 0..9,
        /// and Width becomes min(5, 10 - 8) = 2, so Right ends at 10.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle FitTo(this Rectangle This, int n)
        {
            This.X = DXMath.Limit(0, This.X, n -1);
            This.Y = DXMath.Limit(0, This.Y, n -1);

            // The size is capped so that Right, which is exclusive, is at most n. A Width that is
            // already negative stays negative.
            This.Width = System.Math.Min(This.Width, n - This.X);
            This.Height = System.Math.Min(This.Height, n - This.Y);
            return This;
        }

        /// <summary>
        /// Same order of steps as the square overload, with r's edges in place of 0 and n. For r =
        /// (10, 10, 20, 20) and This = (25, 5, 10, 10), Y is raised to 10 and Width is cut to 30 -
        /// 25 = 5, giving (25, 10, 5, 10).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle FitTo(this Rectangle This, Rectangle r) 
        {
            // The position is clamped into r with Right and Bottom treated as exclusive, and the
            // size is then cut so that the result ends at r.Right and r.Bottom at most.
            This.X = DXMath.Limit(r.Left, This.X, r.Right - 1);
            This.Y = DXMath.Limit(r.Top, This.Y, r.Bottom -1);

            This.Width = System.Math.Min(This.Width, r.Right - This.X);
            This.Height = System.Math.Min(This.Height, r.Bottom - This.Y);
            return This;
        }        
        
        /// <summary>
        /// The integer anchors halve Width and Height with integer division, so odd sizes land left
        /// of or above the middle: X = 0 with Width = 5 gives a center column of 2. The right and
        /// bottom anchors sit at X + Width and Y + Height, the exclusive edge, not the last pixel
        /// inside.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point GetTopCenter(this Rectangle This) { return new Point(This.X + This.Width / 2, This.Y); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point GetMiddleCenter(this Rectangle This) { return new Point(This.X + This.Width / 2, This.Y + This.Height/2); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point GetBottomCenter(this Rectangle This) { return new Point(This.X + This.Width / 2, This.Y + This.Height); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point GetTopRight(this Rectangle This) { return new Point(This.X + This.Width, This.Y); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point GetMiddleRight(this Rectangle This) { return new Point(This.X + This.Width, This.Y + This.Height/2); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point GetBottomRight(this Rectangle This) { return new Point(This.X + This.Width, This.Y + This.Height); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point GetTopLeft(this Rectangle This) { return new Point(This.X, This.Y); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point GetMiddleLeft(this Rectangle This) { return new Point(This.X, This.Y + This.Height / 2); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point GetBottomLeft(this Rectangle This) { return new Point(This.X, This.Y + This.Height); }


        /// <summary>
        /// The float anchors keep the half exactly, so a Width of 5 gives an offset of 2.5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF GetTopCenter(this RectangleF This) { return new PointF(This.X + This.Width / 2, This.Y); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF GetMiddleCenter(this RectangleF This) { return new PointF(This.X + This.Width / 2, This.Y + This.Height / 2); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF GetBottomCenter(this RectangleF This) { return new PointF(This.X + This.Width / 2, This.Y + This.Height); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF GetTopRight(this RectangleF This) { return new PointF(This.X + This.Width, This.Y); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF GetMiddleRight(this RectangleF This) { return new PointF(This.X + This.Width, This.Y + This.Height / 2); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF GetBottomRight(this RectangleF This) { return new PointF(This.X + This.Width, This.Y + This.Height); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF GetTopLeft(this RectangleF This) { return new PointF(This.X, This.Y); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF GetMiddleLeft(this RectangleF This) { return new PointF(This.X, This.Y + This.Height / 2); }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF GetBottomLeft(this RectangleF This) { return new PointF(This.X, This.Y + This.Height); }

        /// <summary>
        /// DXRandom.Global is used when no generator is given. The bounds passed are X to Right and
        /// Y to Bottom; whether Right and Bottom themselves can come back depends on DXRandom.Next.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point GetRandomPoint(this Rectangle This, DXRandom rand = null)
        {
            if (rand == null) rand = DXRandom.Global;
            return new Point(rand.Next(This.X, This.Right), rand.Next(This.Y, This.Bottom));
        }

        /// <summary>
        /// margin is taken off every side before sampling, so margin 2 on a rectangle from Left 0
        /// to Right 10 draws X between 2 and 10 - 2 = 8.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF GetRandomPoint(this RectangleF This, float margin = 0, DXRandom rand = null)
        {
            if (rand == null) rand = DXRandom.Global;
            return new PointF(rand.NextFloat(This.Left + margin, This.Right - margin), rand.NextFloat(This.Top + margin, This.Bottom - margin));
        }

        /// <summary>
        /// The cells come in a fixed order: top and bottom cells column by column, then left and
        /// right cells row by row, then the four corners. For Rectangle(0, 0, 2, 1) that is (0,-1),
        /// (0,1), (1,-1), (1,1), (-1,0), (2,0), and with corners also (-1,-1), (-1,1), (2,-1),
        /// (2,1), ten points in all.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static List<Point> GetAdjacentCells(this Rectangle This, bool includeCorners = true)
        {
            // The capacity matches the exact count, 2W + 2H plus 4 for corners. If it comes out
            // below zero, as for a Width or Height negative enough, the List constructor throws
            // ArgumentOutOfRangeException.
            var r = new List<Point>(This.Width * 2 + This.Height * 2 + (includeCorners ? 4 : 0));
            // p advances along X in the first loop; X is not reset afterwards because the second
            // loop overwrites it on every step.
            var p = new Point(This.X, This.Y);
            for (var i = 0; i < This.Width; i++)
            {
                p.Y = This.Y - 1;
                r.Add(p);
                p.Y = This.Bottom;
                r.Add(p);
                p.X += 1;
            }

            // Side cells start at the rectangle's own top row and stop at its last row, so the
            // corners, added only in the block below, are not produced twice.
            p.Y = This.Y;
            for (var i = 0; i < This.Height; i++)
            {
                p.X = This.X - 1;
                r.Add(p);
                p.X = This.Right;
                r.Add(p);
                p.Y += 1;
            }

            // Corners are the diagonal neighbours, added in the order top-left, bottom-left,
            // top-right, bottom-right.
            if (includeCorners == true)
            {
                p.X = This.X - 1;
                p.Y = This.Y - 1;
                r.Add(p);

                p.X = This.X - 1;
                p.Y = This.Bottom;
                r.Add(p);

                p.X = This.Right;
                p.Y = This.Y - 1;
                r.Add(p);

                p.X = This.Right;
                p.Y = This.Bottom;
                r.Add(p);
            }

            return r;
        }

        /// <summary>
        /// Scans GetAdjacentCells in its order and keeps the cell with the smallest value from
        /// point.Distance2To. The comparison is strict, so on ties the earliest cell in that order
        /// wins.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point GetNearestAdjacentCellTo(this Rectangle This, Point point, bool includeCorners = true)
        {
            var adjacentCells = This.GetAdjacentCells(includeCorners);

            // If the list is empty, as with includeCorners false and a Width and Height of zero,
            // no cell beats int.MaxValue and default(Point), (0, 0), is returned.
            var minD = int.MaxValue;
            Point bestP = default(Point);
            var d = 0;
            for (var i = 0; i < adjacentCells.Count; i++)
            {
                var p = adjacentCells[i];
                d = point.Distance2To(p);
                // A distance of zero or less cannot be beaten, so the scan stops early and returns
                // that cell.
                if (d <= 0) return adjacentCells[i];
                else if (d < minD)
                {
                    minD = d;
                    bestP = p;
                }
            }

            return bestP;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float MaxDimension(this RectangleF This) { return System.Math.Max(This.Width, This.Height); }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int MaxDimension(this Rectangle This) { return System.Math.Max(This.Width, This.Height); }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int MinDimension(this Rectangle This) { return System.Math.Min(This.Width, This.Height); }

        /// <summary>
        /// Each component is rounded on its own with Math.Round's default midpoint-to-even rule, so
        /// 2.5 becomes 2 and 3.5 becomes 4. Because Width is not derived from the rounded edges, X
        /// = 0.4 with Width 0.4 gives X 0 and Width 0, although the float Right of 0.8 would round
        /// to 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle Round(this RectangleF This) { return new Rectangle((int)System.Math.Round(This.X), (int)System.Math.Round(This.Y), (int)System.Math.Round(This.Width), (int)System.Math.Round(This.Height)); }

        /// <summary>
        /// Each component is raised separately, so position and size both move up: X = 0.2 with
        /// Width 1.2 gives X 1 and Width 2, a Right of 3 against the float Right of 1.4.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle Ceiling(this RectangleF This) 
        { 
            return new Rectangle((int)System.Math.Ceiling(This.X), (int)System.Math.Ceiling(This.Y), 
                (int)System.Math.Ceiling(This.Width), (int)System.Math.Ceiling(This.Height)); 
        }

        /// <summary>
        /// Without keepCenter the top-left corner stays put and only the size changes. With
        /// keepCenter the old center is read first and the scaled rectangle is moved back onto it;
        /// for (0, 0, 10, 10) and factor 2 the result is (-5, -5, 20, 20).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RectangleF Scale(this RectangleF This, float factor, bool keepCenter = false)
        {
            if (keepCenter == true)
            {
                var center = This.GetCenter();
                return new RectangleF(This.X, This.Y, This.Width * factor, This.Height * factor).SetCenter(center);
            }
            return new RectangleF(This.X, This.Y, This.Width * factor, This.Height * factor);
        }

        /// <summary>
        /// The scaled size is rounded midpoint-to-even, so a Width of 5 times 0.5 becomes 2. With
        /// keepCenter, GetCenter halves by division and SetCenter by shifting: (0, 0, 4, 4) times
        /// 1.5 has center (2, 2) and size 6, so X becomes 2 - 3 = -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle Scale(this Rectangle This, float factor, bool keepCenter = false)
        {
            if (keepCenter == true)
            {
                var center = This.GetCenter();
                return new Rectangle(This.X, This.Y, (int)System.Math.Round(This.Width * factor), (int)System.Math.Round(This.Height * factor)).SetCenter(center);
            }
            return new Rectangle(This.X, This.Y, (int)System.Math.Round(This.Width * factor), (int)System.Math.Round(This.Height * factor));
        }

        /// <summary>
        /// Separate factors for each axis; otherwise the same as the single-factor overload.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RectangleF Scale(this RectangleF This, float factorX, float factorY, bool keepCenter = false) 
        {
            if (keepCenter == true)
            {
                var center = This.GetCenter();
                return new RectangleF(This.X, This.Y, This.Width * factorX, This.Height * factorY).SetCenter(center);
            }
            return new RectangleF(This.X, This.Y, This.Width * factorX, This.Height * factorY);            
        }

        /// <summary>
        /// Treats rFactor as a sub-rectangle given in fractions of This: its X and Y are offsets in
        /// units of This's Width and Height, and its size is a fraction of This's size. This = (10,
        /// 20, 100, 50) with rFactor = (0.1, 0.2, 0.5, 0.5) gives (20, 30, 50, 25).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RectangleF Scale(this RectangleF This, RectangleF rFactor)
        {
            return new RectangleF(This.X + rFactor.X * This.Width, This.Y + rFactor.Y * This.Height, rFactor.Width * This.Width, rFactor.Height * This.Height);
        }

        /// <summary>
        /// Same rounding and recentring as the single-factor int overload, applied per axis.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle Scale(this Rectangle This, float factorX, float factorY, bool keepCenter = false) 
        {
            if (keepCenter == true)
            {
                var center = This.GetCenter();
                return new Rectangle(This.X, This.Y, 
                    (int)System.Math.Round(This.Width * factorX), (int)System.Math.Round(This.Height * factorY)).SetCenter(center);
            }
            return new Rectangle(This.X, This.Y, 
                (int)System.Math.Round(This.Width * factorX), (int)System.Math.Round(This.Height * factorY)); 
        }

        /// <summary>
        /// Moves every edge outward by radius, so the size grows by twice radius: (10, 10, 4, 4)
        /// with radius 2 becomes (8, 8, 8, 8). A negative radius shrinks the rectangle the same way
        /// and can drive the size below zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RectangleF Enlarge(this RectangleF This, float radius)
        {
            return new RectangleF(This.X - radius, This.Y - radius, This.Width + 2 * radius, This.Height + 2 * radius);
        }
        /// <summary>
        /// radiusX and radiusY act on their own axes only.
        /// </summary>
        public static RectangleF Enlarge(this RectangleF This, float radiusX, float radiusY)
        {
            return new RectangleF(This.X - radiusX, This.Y - radiusY, This.Width + 2 * radiusX, This.Height + 2 * radiusY);
        }

        /// <summary>
        /// Integer form of the same growth; radius 3 adds 6 to Width and Height.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle Enlarge(this Rectangle This, int radius)
        {
            return new Rectangle(This.X - radius, This.Y - radius, This.Width + 2 * radius, This.Height + 2 * radius);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle Enlarge(this Rectangle This, int radiusX, int radiusY)
        {
            return new Rectangle(This.X - radiusX, This.Y - radiusY, This.Width + 2 * radiusX, This.Height + 2 * radiusY);
        }

        /// <summary>
        /// Builds the smallest rectangle covering both from the minimum Left and Top and the
        /// maximum Right and Bottom. Empty rectangles are not skipped: joining (5, 5, 2, 2) with an
        /// empty rectangle at (0, 0) yields (0, 0, 7, 7).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle Join(this Rectangle This, Rectangle r)
        {
            return Rectangle.FromLTRB(System.Math.Min(This.X, r.X), System.Math.Min(This.Y, r.Y), System.Math.Max(This.Right, r.Right), System.Math.Max(This.Bottom, r.Bottom));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF GetCenter(this RectangleF This) { return new PointF(This.X + This.Width / 2, This.Y + This.Height / 2); }
        
        /// <summary>
        /// Integer division truncates toward zero, so an odd size puts the center left of the
        /// middle: (0, 0, 5, 5) gives (2, 2).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point GetCenter(this Rectangle This) { return new Point(This.X + This.Width / 2, This.Y + This.Height / 2); }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RectangleF SetCenter(this RectangleF This, PointF center) { return new RectangleF(center.X - This.Width / 2, center.Y - This.Height / 2, This.Width, This.Height); }

        /// <summary>
        /// The shift halves by flooring, which equals GetCenter's division for non-negative sizes,
        /// so SetCenter(GetCenter()) keeps X: X 1 and Width 5 give center 3 and back 3 - 2 = 1. For
        /// a negative odd size the two differ, as -3 &gt;&gt; 1 is -2 while -3 / 2 is -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle SetCenter(this Rectangle This, Point center) { return new Rectangle(center.X - (This.Width >> 1), center.Y - (This.Height >> 1), This.Width, This.Height);}

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle SetCenter(this Rectangle This, int x, int y) { return new Rectangle(x - (This.Width >> 1), y - (This.Height >> 1), This.Width, This.Height);}
        
        /// <summary>
        /// Moves the rectangle so its exclusive Right equals x, keeping the size; SetBottom does
        /// the same with Bottom.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle SetRight(this Rectangle This, int x) { return new Rectangle(x - This.Width, This.Y, This.Width, This.Height); }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RectangleF SetRight(this RectangleF This, float x) { return new RectangleF(x - This.Width, This.Y, This.Width, This.Height); }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle SetBottom(this Rectangle This, int y) { return new Rectangle(This.X, y - This.Height, This.Width, This.Height);}

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RectangleF SetBottom(this RectangleF This, float y) { return new RectangleF(This.X, y - This.Height, This.Width, This.Height); }

        /// <summary>
        /// example:
        /// 0  0  0
        /// 0  1  0
        /// 0  0  0
        /// </summary>
        public static List<Point> GetNeighbourPoints(this Point This, bool includeCorners = true)
        {
            // The first four entries are the edge neighbours, Y - 1, Y + 1, X + 1 and X - 1 in
            // that order; the diagonals follow as top-left, bottom-left, top-right, bottom-right.
            var r = new List<Point>(includeCorners ? 8 : 4);
            r.Add(new Point(This.X, This.Y - 1));
            r.Add(new Point(This.X, This.Y + 1));
            r.Add(new Point(This.X + 1, This.Y));
            r.Add(new Point(This.X - 1, This.Y));

            if (includeCorners == true)
            {
                r.Add(new Point(This.X - 1, This.Y - 1));
                r.Add(new Point(This.X - 1, This.Y + 1));
                r.Add(new Point(This.X + 1, This.Y - 1));
                r.Add(new Point(This.X + 1, This.Y + 1));
            }
            return r;
        }

        /// <summary>
        /// Spirals out to the T, R, B, and L of a Touch starting at an inner ring and incrementing the ring.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Point> NearPoints(this Point This, bool includeSelf = false)    
        {
            // The sequence never ends, so a caller must stop it, for example with Take or a break.
            // Ring r yields each cell at Chebyshev distance r once, 8r cells, starting at offset
            // (0, r): along the y = +r row with x rising, the x = +r column with y falling, the y
            // = -r row with x falling, the x = -r column with y rising, then the y = +r row from x
            // = -r to -1. For r = 1 that is (0,1), (1,1), (1,0), (1,-1), (0,-1), (-1,-1), (-1,0),
            // (-1,1).
            if (includeSelf == true) yield return This;

            for (var r = 1; ; r++)
            {
                // The y = +r row is split between the first and last loops so the walk starts at x
                // = 0; the corners fall only in the first, third and fifth loops, so none repeats.
                for (var x = 0; x <= r; x++) yield return new Point(This.X + x, This.Y + r);
                for (var y = r - 1; y >= -r + 1; y--) yield return new Point(This.X + r, This.Y + y);
                for (var x = r; x >= -r; x--) yield return new Point(This.X + x, This.Y - r);
                for (var y = -r + 1; y <= r - 1; y++) yield return new Point(This.X - r, This.Y + y);
                for (var x = -r; x < 0; x++) yield return new Point(This.X + x, This.Y + r);
            }
        }

        /// <summary>
        /// Spirals out to the T, R, B, and L of a Touch starting at an inner ring and incrementing the ring.
        /// Param is (X, Y) screen-coordinate point, iteration terminates when action == false;
        /// </summary>
        public static void ProcessNearPoints(this Point This, bool includeSelf, Func<Point, bool> action)
        {
            // Visits the same cells in the same order as NearPoints but calls action instead of
            // yielding. The only exit is action returning false; an action that always returns
            // true keeps the loop going without end.
            if (includeSelf == true)
            {
                if(action(This) == false) return;
            }
            for (var r = 1; ; r++)
            {
                for (var x = 0; x <= r; x++) if(action(new Point(This.X + x, This.Y + r)) == false) return;
                for (var y = r - 1; y >= -r + 1; y--) if(action(new Point(This.X + r, This.Y + y)) == false) return;
                for (var x = r; x >= -r; x--) if(action(new Point(This.X + x, This.Y - r)) == false) return;
                for (var y = -r + 1; y <= r - 1; y++) if(action(new Point(This.X - r, This.Y + y)) == false) return;
                for (var x = -r; x < 0; x++) if(action(new Point(This.X + x, This.Y + r)) == false) return;
            }
        }

        /// <summary>
        /// Spirals out to the T, R, B, and L of a Touch starting at an inner ring and incrementing the ring.
        /// Param is (X, Y) screen-coordinate point, iteration terminates when action == false;
        /// </summary>
        public static void ProcessNearPoints(this Point This, bool includeSelf, Func<int, int, bool> action)
        {
            // Same walk as the Point overload, with the coordinates passed as two ints.
            if (includeSelf == true)
            {
                if(action(This.X, This.Y) == false) return;
            }
            for (var r = 1; ; r++)
            {
                for (var x = 0; x <= r; x++) if(action(This.X + x, This.Y + r) == false) return;
                for (var y = r - 1; y >= -r + 1; y--) if(action(This.X + r, This.Y + y) == false) return;
                for (var x = r; x >= -r; x--) if(action(This.X + x, This.Y - r) == false) return;
                for (var y = -r + 1; y <= r - 1; y++) if(action(This.X - r, This.Y + y) == false) return;
                for (var x = -r; x < 0; x++) if(action(This.X + x, This.Y + r) == false) return;
            }
        }

        /// <summary>
        /// Spirals out to the T, R, B, and L of a Touch starting at an inner ring and incrementing the ring.
        /// Param is (X, Y) screen-coordinate point, iteration terminates when action == false;
        /// </summary>
        public static void ProcessNearPointsInArea(this Point This, int nCells, bool includeSelf, Func<int, int, bool> action)
        {
            // Confines the spiral to the square 0..nCells-1 on both axes, assuming This lies
            // inside it. includeSelf calls action on This without checking it against the area.
            if (includeSelf == true)
            {
                if(action(This.X, This.Y) == false) return;
            }

            // These bound the allowed offsets from This: an offset x is kept when LMax <= x <=
            // RMax, the same as 0 <= X + x <= nCells - 1. With nCells 4 and This at (0, 0), LMax
            // and TMax are 0 while RMax and BMax are 3.
            var LMax = -This.X;
            var TMax = -This.Y;
            var RMax = nCells - This.X - 1;
            var BMax = nCells - This.Y - 1;

            // r stays below nCells, since no ring farther out can reach a cell of an area that
            // This lies in.
            for (var r = 1; r < nCells; r++)
            {
                var nothingDone = true;

                // Each side is walked only when its row or column lies inside the area, and the
                // offset tests clip the other axis. With nCells 4 and This (0, 0) at r = 1, this
                // row gives (0, 1) and (1, 1), the right column gives (1, 0), the top row and left
                // column are skipped, and the last loop skips offset -1 as it is below LMax, so
                // three cells are visited.
                if (This.Y + r < nCells)
                {
                    nothingDone = false;
                    for (var x = 0; x <= r; x++) 
                    {
                        if (x > RMax) continue;
                        if (x < LMax) continue;
                        if(action(This.X + x, This.Y + r) == false) return; 
                    }
                }

                if (This.X + r < nCells)
                {
                    nothingDone = false;
                    for (var y = r - 1; y >= -r + 1; y--) 
                    {
                        if (y > BMax) continue;
                        if (y < TMax) continue;
                        if(action(This.X + r, This.Y + y) == false) return; 
                    }
                }

                if (This.Y - r >= 0)
                {
                    nothingDone = false;
                    for (var x = r; x >= -r; x--)
                    {
                        if (x > RMax) continue;
                        if (x < LMax) continue;
                        if(action(This.X + x, This.Y - r) == false) return;
                    }
                }

                if (This.X - r >= 0)
                {
                    nothingDone = false;
                    for (var y = -r + 1; y <= r - 1; y++)
                    {
                        if (y > BMax) continue;
                        if (y < TMax) continue;
                        if(action(This.X - r, This.Y + y) == false) return;
                    }
                }

                if (This.Y + r < nCells)
                {
                    nothingDone = false;
                    for (var x = -r; x < 0; x++)
                    {
                        if (x > RMax) continue;
                        if (x < LMax) continue;
                        if(action(This.X + x, This.Y + r) == false) return;
                    }
                }

                // When no side lay inside the area, every farther ring lies outside too, so the
                // walk can end before r reaches nCells.
                if (nothingDone == true) return;
            }
        }

        /// <summary>
        /// Exclusive Int Cover approach. Not Pixel.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle ToMaxRectangle(this RectangleF This)
        {
            // Left and Top are cast to int, which truncates toward zero, while Right and Bottom
            // are rounded up: (0.5, 0.5, 2, 2) becomes L 0, T 0, R 3, B 3, a 3 by 3 rectangle
            // covering the float one. For a negative Left the cast moves the edge right, so -1.5
            // becomes -1.
            return Rectangle.FromLTRB((int)This.Left, (int)This.Top, (int)System.Math.Ceiling(This.Right), (int)System.Math.Ceiling(This.Bottom));
        }

        /// <summary>
        /// Inclusive Int Cover approach?. Pixel +1
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle ToMinRectangle(this RectangleF This)
        {
            // Position is rounded midpoint-to-even while the size is truncated and raised to at
            // least 1: (0.6, 0, 2.9, 0.3) becomes (1, 0, 2, 1), so the result is never empty even
            // when the float rectangle is.
            return new Rectangle((int)System.Math.Round(This.Left), (int)System.Math.Round(This.Top),
                System.Math.Max(1, (int)This.Width), System.Math.Max(1, (int)This.Height));
        }
    }
}
