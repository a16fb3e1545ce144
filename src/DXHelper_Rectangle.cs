/*
 * Static geometry helpers for System.Drawing rectangles: building rectangles from centers,
 * factors, points or other rectangles, scaling and fitting them while keeping aspect ratio,
 * constraining them or remapping them between frames, and measuring distances and nearest points.
 * Grid helpers treat Rectangle coordinates as cell indices and either walk the cells a rectangle
 * covers or list the ring of cells around it. Apart from ProcessCells, which calls back into the
 * caller, the methods only compute and return values. Rectangles are structs passed by value, so
 * writing to a parameter's fields never changes the caller's copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CyvaNex
{
    public static class DXHelper_Rectangle
    {
        /// <summary>
        /// Procesa las celdas en base del fragmento de lienzo especificado.
        /// </summary>
        /// <param name="rect">Fragmento de lienzo del que se debe obtener las celdas a procesar</param>
        /// <param name="nCells">Número de celdas en cada dimensión (ancho y alto)</param>
        /// <param name="action">Acción que se ejecutará por cada celda contenida en el
        /// lienzo especificado</param>
        public static void ProcessCells(Rectangle rect, int nCells, Action<int, int> action)
        {
            // All edges are clamped to nCells, so the loops stop at the last row or column (index
            // nCells-1) and a rectangle wholly outside the grid touches no cell.
            int left = DXMath.Limit(0, rect.X, nCells);
            int top = DXMath.Limit(0, rect.Y, nCells);
            int right = DXMath.Limit(0, rect.Right, nCells);
            int bottom = DXMath.Limit(0, rect.Bottom, nCells);
            // The outer loop variable walks x and the inner one walks y, so the action receives
            // (x, y).
            for (int row = left; row < right; row++)
            {
                for (int col = top; col < bottom; col++)
                {
                    action(row, col);
                }
            }
        }

        public static void ProcessCells(Rectangle rect, int nCells, Func<int, int, bool> action)
        {
            // Same clamping as the Action overload.
            int left = DXMath.Limit(0, rect.X, nCells);
            int top = DXMath.Limit(0, rect.Y, nCells);
            int right = DXMath.Limit(0, rect.Right, nCells);
            int bottom = DXMath.Limit(0, rect.Bottom, nCells);
            for (int row = left; row < right; row++)
            {
                for (int col = top; col < bottom; col++)
                {
                    // A false return ends the whole scan, not just the current row.
                    if (!action(row, col)) return;
                }
            }
        }

        public static Rectangle Round(RectangleF r)
        {
            // On Mono, a NaN field is replaced by int.MinValue before rounding; elsewhere NaN goes
            // to Rectangle.Round unchanged.
            if (DXHelper_Environment.IsMono)
            {
                if (float.IsNaN(r.X)) r.X = int.MinValue;
                if (float.IsNaN(r.Width)) r.Width = int.MinValue;
                if (float.IsNaN(r.Y)) r.Y = int.MinValue;
                if (float.IsNaN(r.Height)) r.Height = int.MinValue;
            }
            return Rectangle.Round(r);
        }

        /// <summary>
        /// Determina si la recta formada por el segmento a-b interseca con el rectángulo especificado.
        /// </summary>
        /// <param name="r">Rectangulo que se examina.</param>
        /// <param name="a">Punto inicial de la recta.</param>
        /// <param name="b">Punto final de la recta.</param>
        public static bool IntersectWithSegment(RectangleF r, PointF a, PointF b)
        {
            // RectangleF.Contains excludes the right and bottom edges, so an endpoint lying on
            // them is caught by the edge tests below instead.
            if (r.Contains(a) || r.Contains(b))
            {
                return true;
            }

            //Intersección del segmento ab con los bordes del rectangulo r
            var p1 = r.GetTopLeft();
            var p2 = r.GetTopRight();
            if (DXHelper_Line.IntersectSegments(p1, p2, a, b)) return true;

            // The edges go top, right, bottom and left, and each step keeps one corner from the
            // previous step.
            p1 = r.GetBottomRight();
            if (DXHelper_Line.IntersectSegments(p1, p2, a, b)) return true;

            p2 = r.GetBottomLeft();
            if (DXHelper_Line.IntersectSegments(p1, p2, a, b)) return true;

            p1 = r.GetTopLeft();
            if (DXHelper_Line.IntersectSegments(p1, p2, a, b)) return true;

            return false;
        }

        public static RectangleF FromTopLeft(RectangleF sourceRect, float factorX, float factorY, float factorWidth, float factorHeight)
        {
            // The factors are fractions of the source size: source (10,20,100,50) with factors
            // 0.5, 0, 0.2, 1 gives (60,20,20,50).
            var p = new PointF(sourceRect.X + factorX * sourceRect.Width, sourceRect.Y + factorY * sourceRect.Height);
            var s = new SizeF(sourceRect.Width * factorWidth, sourceRect.Height * factorHeight);
            return new RectangleF(p, s);
        }

        public static RectangleF FromCenter(RectangleF sourceRect, float factorX, float factorY, float factorWidth, float factorHeight)
        {
            var p = new PointF(sourceRect.X + factorX * sourceRect.Width, sourceRect.Y + factorY * sourceRect.Height);
            var s = new SizeF(sourceRect.Width * factorWidth, sourceRect.Height * factorHeight);

            // The same factor point becomes the center, not the corner: the example above gives
            // (50,20,20,50).
            return new RectangleF(new PointF(p.X - s.Width / 2, p.Y - s.Height / 2), s);
        }

        public static RectangleF FromCenter(PointF pCenter, float width, float height)
        {
            return new RectangleF(pCenter.X - width / 2, pCenter.Y - height / 2, width, height);
        }

        public static RectangleF FromCenter(PointF pCenter, float dimension)
        {
            return new RectangleF(pCenter.X - dimension / 2, pCenter.Y - dimension / 2, dimension, dimension);
        }

        public static Rectangle FromCenter(Point pCenter, int dimension)
        {
            // Integer division: dimension 5 gives an offset of 2, so cells X-2 to X+2 are covered.
            return new Rectangle(pCenter.X - dimension / 2, pCenter.Y - dimension / 2, dimension, dimension);
        }

        public static RectangleF FromFactorRectangleCenter(RectangleF sourceRect, float factorWidth, float factorHeight)
        {
            return FromCenter(sourceRect, 0.5f, 0.5f, factorWidth, factorHeight);
        }

        public static RectangleF FromInflation(RectangleF sourceRect, float inflationX, float inflationY)
        {
            RectangleF r = sourceRect;
            // Inflate grows both sides, so the width grows by 2 * inflationX.
            r.Inflate(inflationX, inflationY);
            return r;
        }

        public static Rectangle RectContaining(params Point[] points)
        {
            int len = points.Length;
            // An empty list gives the all-zero rectangle.
            if (len == 0) return new Rectangle();
            int minX = points[0].X;
            int maxX = points[0].X;
            int minY = points[0].Y;
            int maxY = points[0].Y;

            foreach (Point p in points)
            {
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
            }
            // The +1 makes every point a covered cell under Rectangle's exclusive right and
            // bottom: (1,2) and (4,7) give (1,2,4,6).
            return Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
        }


        public static RectangleF RectContaining(params PointF[] points)
        {
            int len = points.Length;
            if (len == 0) return new RectangleF();
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;
            for (int i = 0; i < len; i++)
            {
                float x = points[i].X;
                float y = points[i].Y;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            // There is no +1 here, so the extreme points lie exactly on Right and Bottom.
            return RectangleF.FromLTRB(minX, minY, maxX, maxY);
        }

        public static RectangleF RectContaining(params RectangleF[] rects)
        {
            // Each rectangle adds two points, its top-left and its (Right, Bottom); an empty array
            // gives the all-zero rectangle.
            PointF[] plist = new PointF[rects.Length * 2];
            int np = 0;
            foreach (RectangleF rect in rects)
            {
                plist[np] = rect.Location;
                np++;
                plist[np].X = rect.Right;
                plist[np].Y = rect.Bottom;
                np++;
            }
            return RectContaining(plist);
        }

        public static RectangleF RectConstrainedTo(RectangleF originalRect, RectangleF rect)
        {
            // Max runs before Min, so when originalRect is larger than rect the right or bottom
            // edges line up and the left or top spill out. Within (0,0,100,100), (90,-5,20,20)
            // becomes (80,0,20,20). The size never changes.
            originalRect.X = Math.Max(originalRect.X, rect.Left);
            originalRect.X = Math.Min(originalRect.X, rect.Right - originalRect.Width);
            originalRect.Y = Math.Max(originalRect.Y, rect.Top);
            originalRect.Y = Math.Min(originalRect.Y, rect.Bottom - originalRect.Height);
            return originalRect;
        }

        public static Rectangle RectConstrainedTo(Rectangle originalRect, Rectangle rect)
        {
            originalRect.X = Math.Max(originalRect.X, rect.Left);
            originalRect.X = Math.Min(originalRect.X, rect.Right - originalRect.Width);
            originalRect.Y = Math.Max(originalRect.Y, rect.Top);
            originalRect.Y = Math.Min(originalRect.Y, rect.Bottom - originalRect.Height);
            return originalRect;
        }

        public static RectangleF RectConstrainedTo(RectangleF originalRect, SizeF size)
        {
            return RectConstrainedTo(originalRect, new RectangleF(new PointF(0, 0), size));
        }

        public static RectangleF ChangeCoordinates(RectangleF originalFrame, RectangleF area, RectangleF newFrame)
        {
            // Maps originalFrame from area's coordinates into newFrame's coordinates. With area
            // (0,0,100,100), newFrame (10,10,50,50) and original (20,40,10,10) the factor is 0.5,
            // giving (20,30,5,5). A zero-size area gives infinity or NaN, not an exception.
            float factorW = newFrame.Width / area.Width;
            float factorH = newFrame.Height / area.Height;
            return new RectangleF(
                newFrame.X + factorW * (originalFrame.X - area.Left),
                newFrame.Y + factorH * (originalFrame.Y - area.Top),
                factorW * originalFrame.Width,
                factorH * originalFrame.Height);
        }

        public static Rectangle FitWithoutDeformation(Rectangle original, Rectangle newRect)
        {
            return Rectangle.Round(FitWithoutDeformation((RectangleF)original, newRect));
        }

        public static RectangleF FitWithoutDeformation(RectangleF original, RectangleF newRect)
        {

            // The fitted size comes from DXHelper_Size and is then centered in newRect.
            var newSize = DXHelper_Size.FitWithoutDeformation(original.Size, newRect.Size);
            return new RectangleF(
                   newRect.X + (newRect.Width - newSize.Width) / 2,
                   newRect.Y + (newRect.Height - newSize.Height) / 2,
                   newSize.Width,
                   newSize.Height);
        }

        public static RectangleF RoundToMultipleOf(RectangleF rect, Size GridSize)
        {
            return new RectangleF(
                DXHelper_Point.RoundToMultipleOf(rect.Location, GridSize),
                DXHelper_Size.RoundToMultipleOf(rect.Size, GridSize));
        }

        public static List<Point> GetNeighbourPoints(Rectangle rectangle, bool orderByDistanceToCenter = false, bool allowDiagonas = true)
        {
            List<Point> neighbourCells = new List<Point>();
            for (int row = rectangle.Left - 1; row < rectangle.Right + 1; row++)
            {
                // When diagonals are off, the two corner columns are skipped, so a 1x1 cell gets 4
                // neighbours instead of 8.
                if (allowDiagonas || (row != rectangle.Left - 1 && row != rectangle.Right))
                {
                    neighbourCells.Add(new Point(row, rectangle.Top - 1));
                    neighbourCells.Add(new Point(row, rectangle.Bottom));
                }
            }
            // The side columns cover only Top..Bottom-1, because the rows above already hold the
            // corners.
            for (int col = rectangle.Top; col < rectangle.Bottom; col++)
            {
                neighbourCells.Add(new Point(rectangle.Left - 1, col));
                neighbourCells.Add(new Point(rectangle.Right, col));
            }
            if (orderByDistanceToCenter)
            {
                var center = GetCenter(rectangle);
                // OrderBy is stable, so points at equal distance keep their insertion order.
                return neighbourCells.OrderBy(p => DXHelper_Point.Distance2(center, p)).ToList();
            }
            else
            {
                return neighbourCells;
            }
        }

        public static List<Point> GetNeighbourPoints(Rectangle rectangle, Point nearCell, bool allowDiagonas = true)
        {
            List<Point> neighbourCells = new List<Point>();
            for (int row = rectangle.Left - 1; row < rectangle.Right + 1; row++)
            {
                if (allowDiagonas || (row != rectangle.Left - 1 && row != rectangle.Right))
                {
                    neighbourCells.Add(new Point(row, rectangle.Top - 1));
                    neighbourCells.Add(new Point(row, rectangle.Bottom));
                }
            }
            for (int col = rectangle.Top; col < rectangle.Bottom; col++)
            {
                neighbourCells.Add(new Point(rectangle.Left - 1, col));
                neighbourCells.Add(new Point(rectangle.Right, col));
            }

            // This overload always orders, using nearCell in place of the center.
            return neighbourCells.OrderBy(p => DXHelper_Point.Distance2(nearCell, p)).ToList();
        }


        public static RectangleF Scale(RectangleF rect, float factor, bool keepCenter = false)
        {
            return Scale(rect, factor, factor, keepCenter);
        }
        public static RectangleF Scale(RectangleF rect, float fX, float fY, bool keepCenter = false)
        {
            if (keepCenter)
            {
                // keepCenter grows around the middle: (10,10,20,20) at factor 2 becomes
                // (0,0,40,40); without it every coordinate is scaled from the origin and gives
                // (20,20,40,40).
                return new RectangleF(rect.X - rect.Width * (fX - 1) / 2, rect.Y - rect.Height * (fY - 1) / 2, rect.Width * fX, rect.Height * fY);
            }
            else
            {
                return new RectangleF(rect.X * fX, rect.Y * fY, rect.Width * fX, rect.Height * fY);
            }
        }

        public static RectangleF ScaleKeepingPivotPoint(RectangleF rect, float factor, PointF p)
        {
            // p is taken relative to the top-left corner, so the absolute point X + p.X stays
            // fixed: (10,10,20,20) with p (10,10) at factor 2 becomes (0,0,40,40), keeping
            // (20,20).
            return new RectangleF(rect.X - p.X * (factor - 1), rect.Y - p.Y * (factor - 1), rect.Width * factor, rect.Height * factor);
        }


        public static RectangleF FitInsideWithoutDeformation(RectangleF rect, RectangleF rFrame)
        {
            // The result uses coordinates local to the frame and ignores rFrame's X and Y. A
            // 100x100 rect in a 200x100 frame takes the first branch and gives (50,0,100,100).
            float frameRatio = rFrame.Width / rFrame.Height;
            float ratio = rect.Width / rect.Height;
            if (frameRatio > ratio)
            {
                float newWidth = rFrame.Height * ratio;
                return new RectangleF((rFrame.Width - newWidth) / 2, 0, newWidth, rFrame.Height);
            }
            else
            {
                float newHeight = rFrame.Width / ratio;
                float topY = (rFrame.Height - newHeight) / 2;
                return new RectangleF(0, topY, rFrame.Width, newHeight);
            }
        }

        public static RectangleF FitOutsideWithoutDeformation(RectangleF rect, RectangleF rFrame)
        {
            // Scaling is uniform around the center and only grows. Width is covered first, then
            // height, if still short.
            if (rect.Width < rFrame.Width)
            {
                rect = Scale(rect, rFrame.Width / rect.Width, true);
            }
            if (rect.Height < rFrame.Height)
            {
                rect = Scale(rect, rFrame.Height / rect.Height, true);
            }
            // The rect is then moved so that it starts at or before 0 and reaches the frame's
            // right and bottom. A 50x50 rect at the origin in a (0,0,100,50) frame becomes
            // (-25,-25,100,100) and then (0,-25,100,100).
            rect.X = Math.Min(0, rect.X);
            rect.Y = Math.Min(0, rect.Y);
            if (rect.Right < rFrame.Right)
            {
                rect.X += rFrame.Right - rect.Right;
            }
            if (rect.Bottom < rFrame.Bottom)
            {
                rect.Y += rFrame.Bottom - rect.Bottom;
            }
            return rect;


        }

        public static RectangleF SetMinWidthWithoutDeformation(RectangleF rect, float width)
        {
            if (rect.Width < width)
            {
                // The other side scales by the same ratio and the top-left stays put: 50x20 with a
                // minimum width of 100 becomes 100x40.
                return new RectangleF(rect.X, rect.Y, width, rect.Height * width / rect.Width);
            }
            else
            {
                return rect;
            }
        }

        public static RectangleF SetMinHeightWithoutDeformation(RectangleF rect, float height)
        {
            if (rect.Height < height)
            {
                return new RectangleF(rect.X, rect.Y, rect.Width * height / rect.Height, height);
            }
            else
            {
                return rect;
            }
        }

        public static RectangleF SetMaxWidthWithoutDeformation(RectangleF rect, float width)
        {
            if (rect.Width > width)
            {
                return new RectangleF(rect.X, rect.Y, width, rect.Height * width / rect.Width);
            }
            else
            {
                return rect;
            }
        }

        public static RectangleF SetMaxHeightWithoutDeformation(RectangleF rect, float height)
        {
            if (rect.Height > height)
            {
                return new RectangleF(rect.X, rect.Y, rect.Width * height / rect.Height, height);
            }
            else
            {
                return rect;
            }
        }

        public static Point GetCenter(Rectangle r)
        {
            // Integer division truncates, so a width of 5 puts the center at X+2.
            return new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        }

        public static PointF GetCenter(RectangleF r)
        {
            return new PointF(r.X + r.Width / 2, r.Y + r.Height / 2);
        }

        public static RectangleF SetCenter(RectangleF r, PointF p)
        {
            return new RectangleF(p.X - r.Width / 2, p.Y - r.Height / 2, r.Width, r.Height);
        }

        public static RectangleF GetSubRectangle(RectangleF rectangle, float leftFactor, float topFactor, float rightFactor, float bottomFactor)
        {
            // Each factor is a margin taken off that side as a fraction of the size: left 0.1 and
            // right 0.2 leave 0.7 of the width.
            return new RectangleF(
                rectangle.X + leftFactor * rectangle.Width,
                rectangle.Y + topFactor * rectangle.Height,
                (1 - rightFactor - leftFactor) * rectangle.Width,
                (1 - topFactor - bottomFactor) * rectangle.Height);
        }

        public static float Distance(RectangleF r1, RectangleF r2)
        {
            // IntersectsWith is false for rectangles that only touch, and they get 0 through the
            // gap tests below.
            if (r1.IntersectsWith(r2)) return 0;
            float deltaX = Math.Min(Math.Abs(r1.X - r2.X), Math.Abs(r1.Right - r2.Right));
            deltaX = Math.Min(deltaX, Math.Abs(r1.X - r2.Right));
            deltaX = Math.Min(deltaX, Math.Abs(r1.Right - r2.X));

            float deltaY = Math.Min(Math.Abs(r1.Y - r2.Y), Math.Abs(r1.Bottom - r2.Bottom));
            deltaY = Math.Min(deltaY, Math.Abs(r1.Y - r2.Bottom));
            deltaY = Math.Min(deltaY, Math.Abs(r1.Bottom - r2.Y));

            // Spans overlapping on one axis, whichever rectangle is wider, leave the gap on the other.
            if (r1.Top <= r2.Bottom && r2.Top <= r1.Bottom) return deltaX;

            if (r1.Left <= r2.Right && r2.Left <= r1.Right) return deltaY;


            // Spans that are apart on both axes give the corner gap: (0,0,10,10) and (20,30,5,5)
            // give deltaX 10 and deltaY 20, so the result is sqrt(500), about 22.36.
            return (float)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        }

        public static PointF GetNearestPointTo(RectangleF r, PointF p)
        {
            float Qx;
            float Qy;

            // Each coordinate is clamped into the rectangle's span, edges included.
            if (p.X >= r.Right) Qx = r.Right;
            else if (p.X <= r.Left) Qx = r.Left;
            else Qx = p.X;

            if (p.Y >= r.Bottom) Qy = r.Bottom;
            else if (p.Y <= r.Top) Qy = r.Top;
            else Qy = p.Y;

            return new PointF(Qx, Qy);
        }

        public static Point GetNearestPointTo(Rectangle r, Point p)
        {
            int Qx;
            int Qy;

            // Right - 1 and Bottom - 1 are the last covered cells, so (0,0,10,10) and (15,-3) give
            // (9,0).
            if (p.X >= r.Right) Qx = r.Right - 1;
            else if (p.X <= r.Left) Qx = r.Left;
            else Qx = p.X;

            if (p.Y >= r.Bottom) Qy = r.Bottom - 1;
            else if (p.Y <= r.Top) Qy = r.Top;
            else Qy = p.Y;

            return new Point(Qx, Qy);
        }
    }
}
