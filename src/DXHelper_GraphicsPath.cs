/*
 * Builds and reshapes GDI+ paths. It traces the outline of a bitmap's non-transparent pixels into
 * a closed polygon, tests two paths for shared area through a Region, and builds rectangles with
 * any chosen corners rounded. It also widens a path into an outline as wide as a pen. Widening
 * flattens a clone of the path, offsets each subpath outward and inward with ClipperLib on integer
 * coordinates, and turns the rings back into float points with PathToPointFArray.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace CyvaNex
{
    public static class DXHelper_GraphicsPath
    {
        private const int scale = 10000;

        /// <summary>
        /// Walks pixel borders from the first non-transparent pixel the Pixelator scan finds until
        /// it gets back to the starting point, adding one vertex at each change of direction. If
        /// every pixel is transparent it returns an empty path; if a point has no border to follow
        /// it throws.
        /// </summary>
        public static GraphicsPath FromImage(Bitmap imagen)
        {
			double sw0=DXHelper_Environment.Ticks;
			// Works on a same-size copy, so locking bits never touches the caller's bitmap.
			Bitmap bmp = new Bitmap(imagen, new Size(imagen.Width, imagen.Height));
			GraphicsPath path = new GraphicsPath();
			int imageWidth = bmp.Width;
			int imageHeight = bmp.Height;

			// Blanco = empieza a ser figura
			// Negro = empieza a ser fondo

			// Posiciones iniciales

			int pixelsInterval = 4;
			// The bits stay locked for as long as the Pixelator reads them through Scan0 and
			// Stride, and both returns unlock them first.
			System.Drawing.Imaging.BitmapData data1 = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp.PixelFormat);

            DXHelper_Pixelator.Pixelator pixeles = new DXHelper_Pixelator.Pixelator(bmp.Size, data1.Scan0, data1.Stride, pixelsInterval);

			// p and t must end with equal lengths, because the GraphicsPath constructor pairs each
			// point with its type. The capacity is only a perimeter-sized guess.
			List<Point> p = new List<Point>(2 * (bmp.Width + bmp.Height));
			List<byte> t = new List<byte>(2 * (bmp.Width + bmp.Height));
			Point punto = new Point(0, 0);

			// Encuentra el primer punto blanco
			Point? puntoPivot = new Point(0, 0);
			// Steps through pixels in the order Pixelator.Next gives until one has non-zero alpha.
			// Next returning null means no such pixel exists.
			do
			{
				if (pixeles.Alfa(puntoPivot.Value) != 0) break;
				puntoPivot = pixeles.Next(puntoPivot.Value);
			}
			while (puntoPivot.HasValue);

			if (!puntoPivot.HasValue)
			{
				bmp.UnlockBits(data1);
				return path;
			}

			// Primer punto = punto blanco.
			Point puntoInicial = new Point(puntoPivot.Value.X, puntoPivot.Value.Y + 1);
			// The first edge runs from the point just below the found pixel up to that pixel, as a
			// Start vertex then a Line vertex, and the walk continues from the second point.
			t.Add((byte)PathPointType.Start);

			Point puntoInicial2 = new Point(puntoPivot.Value.X, puntoPivot.Value.Y);
			t.Add((byte)PathPointType.Line);


			// The loop stops when the walk returns to the path's very first point, which completes
			// the outline.
			Point puntoInicial3 = puntoInicial;

			// Los añado.
			p.Add(puntoInicial);
			p.Add(puntoInicial2);


			// dirPrev holds the direction of the last step and dirPrevIni its opposite. The
			// opposite is skipped so the walk never steps straight back.
			DXHelper_Pixelator.Pixelator.Direction dirPrevIni = DXHelper_Pixelator.Pixelator.Direction.Up, dirPrev = DXHelper_Pixelator.Pixelator.Direction.Down;
			punto = puntoInicial2;

			double sw1=DXHelper_Environment.Ticks;


            // Encuentra un vecino e intenta hacer lo mismo. Termina cuando el punto final es igual al inicial.
            while (punto != puntoInicial3)
			{
				// De donde he venido
				if (dirPrev == DXHelper_Pixelator.Pixelator.Direction.Up) dirPrevIni = DXHelper_Pixelator.Pixelator.Direction.Down;
					if (dirPrev == DXHelper_Pixelator.Pixelator.Direction.Down) dirPrevIni = DXHelper_Pixelator.Pixelator.Direction.Up;
					if (dirPrev == DXHelper_Pixelator.Pixelator.Direction.Left) dirPrevIni = DXHelper_Pixelator.Pixelator.Direction.Right;
					if (dirPrev == DXHelper_Pixelator.Pixelator.Direction.Right) dirPrevIni = DXHelper_Pixelator.Pixelator.Direction.Left;
			bool encontrado = false;


                // Busca puntos blancos a su alrededor, que no sean por el que ha llegado al actual.
                foreach (DXHelper_Pixelator.Pixelator.Direction dirPosible in DXHelper_Pixelator.Pixelator.TurnsFrom(dirPrev))
				{
					// Turning right first keeps to one pixel's outline where two touch at a corner, so
					// every border edge has one successor and the walk gets back to its start.
					if (dirPosible == dirPrevIni) continue;
					// Takes the first candidate direction in which the Pixelator reports a border
					// and moves the point one step that way.
					if(pixeles.IsBorder(punto,dirPosible))
					{
						// A step in the same direction as before only slides the last vertex
						// forward, so a straight run stays one segment; a turn adds a new Line
						// vertex.
						punto= pixeles.Next(punto,dirPosible);

						// Si es la misma dirección -> cambia el ultimo punto.
						if (dirPosible == dirPrev) p[p.Count - 1] = punto;
						// Sinó              -> añade uno nuevo.
						else
                        {
							p.Add(punto);
							t.Add((byte)PathPointType.Line);
						}
						dirPrev = dirPosible;
						encontrado = true;
						break;
					}
				}

				// No border in any allowed direction leaves the walk with nowhere to go, so it
				// stops with an exception.
				if (!encontrado)
					throw new Exception("Error! no se ha encontrado borde");

			}

			bmp.UnlockBits(data1);

			// Rebuilds the path from the collected arrays, replacing the empty one made earlier;
			// CloseFigure joins the last vertex back to the first.
			path = new GraphicsPath(p.ToArray(), t.ToArray());
			path.CloseFigure();

			return path;
        }

        /// <summary>
        /// Builds a Region from gp1, intersects it with gp2, then gets its scan rectangles with an
        /// identity matrix. The result is true exactly when that list is empty, that is, when the
        /// two paths share no area.
        /// </summary>
        public static bool Intersect(GraphicsPath gp1, GraphicsPath gp2)
        {
            // Created region
            Region r1 = new Region(gp1);
            r1.Intersect(gp2);

            // Now to check .. first project into a matrix     
			Bitmap bmp = new Bitmap(1, 1); // Generales más económicas
			Graphics g = Graphics.FromImage(bmp);
            // Scanning the region requires a transform matrix.
            Matrix m = new Matrix();

            RectangleF[] rectList = r1.GetRegionScans(m);

            // if this is 0, then no intersection, otherwise, its an intersection, easily check the area too if need be
            return (rectList.Length == 0);
        }

        /// <summary>
        /// Flags combine with |, so TopLeft | BottomRight rounds only those two corners, and All
        /// sets all four bits.
        /// </summary>
        public enum RectangleCorners
        {
            None = 0,
            TopLeft = 1,
            TopRight = 2,
            BottomLeft = 4,
            BottomRight = 8,
            All = TopLeft | TopRight | BottomLeft | BottomRight,
        }

        /// <summary>
        /// Goes clockwise from the top-left corner. Each corner is either a 90 degree arc in a
        /// 2*radius square or two lines through the sharp corner, and both forms start and end at
        /// the same points, so the straight edges join them. For x=0, y=0, width=100, height=50 and
        /// radius=5, the top edge runs from 5 to 95 and the top-right arc sits in the box
        /// (90,0,10,10).
        /// </summary>
        public static GraphicsPath CreateRoundedRectangle(int x, int y, int width, int height, int radius, RectangleCorners corners)
        {
            int xw = x + width;
            int yh = y + height;
            int xwr = xw - radius;
            int yhr = yh - radius;
            int xr = x + radius;
            int yr = y + radius;
            int r2 = radius * 2;
            int xwr2 = xw - r2;
            int yhr2 = yh - r2;

            GraphicsPath p = new GraphicsPath();
            p.StartFigure();

            //Top Left Corner         
            if ((RectangleCorners.TopLeft & corners) == RectangleCorners.TopLeft)
                p.AddArc(x, y, r2, r2, 180, 90);
            else
            {
                p.AddLine(x, yr, x, y);
                p.AddLine(x, y, xr, y);
            }
            //Top Edge               
            p.AddLine(xr, y, xwr, y);

            //Top Right Corner                 
            if ((RectangleCorners.TopRight & corners) == RectangleCorners.TopRight)
                p.AddArc(xwr2, y, r2, r2, 270, 90);
            else
            {
                p.AddLine(xwr, y, xw, y);
                p.AddLine(xw, y, xw, yr);
            }
            //Right Edge               
            p.AddLine(xw, yr, xw, yhr);

            //Bottom Right Corner                 
            if ((RectangleCorners.BottomRight & corners) == RectangleCorners.BottomRight)
                p.AddArc(xwr2, yhr2, r2, r2, 0, 90);
            else
            {
                p.AddLine(xw, yhr, xw, yh);
                p.AddLine(xw, yh, xwr, yh);
            }
            //Bottom Edge               
            p.AddLine(xwr, yh, xr, yh);

            //Bottom Left Corner                 
            if ((RectangleCorners.BottomLeft & corners) == RectangleCorners.BottomLeft)
                p.AddArc(x, yhr2, r2, r2, 90, 90);
            else
            {
                p.AddLine(xr, yh, x, yh);
                p.AddLine(x, yh, x, yhr);
            }
            //Left Edge         
            p.AddLine(x, yhr, x, yr);

            p.CloseFigure();
            return p;
        }

        public static GraphicsPath CreateRoundedRectangle(Rectangle rect, int radius, RectangleCorners corners)
        {
            return CreateRoundedRectangle(rect.X, rect.Y, rect.Width, rect.Height, radius, corners);
        }

        public static GraphicsPath CreateRoundedRectangle(int x, int y, int width, int height, int radius)
        {
            return CreateRoundedRectangle(x, y, width, height, radius, RectangleCorners.All);
        }

        public static GraphicsPath CreateRoundedRectangle(Rectangle rect, int radius)
        {
            return CreateRoundedRectangle(rect.X, rect.Y, rect.Width, rect.Height, radius);
        }

        public static GraphicsPath CreateRoundedRectangle(int x, int y, int width, int height)
        {
            // Overloads without a radius use 5 and round all four corners; Create uses the same
            // defaults.
            return CreateRoundedRectangle(x, y, width, height, 5);
        }

        public static GraphicsPath Create(Rectangle rect)
        {
            return CreateRoundedRectangle(rect.X, rect.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// An empty path gives an empty rectangle. Otherwise the rectangle containing all path
        /// points is passed to FromInflation with 2 and 2.
        /// </summary>
        public static RectangleF GetBounds(GraphicsPath path)
        {
            if (path.PointCount == 0)
                return new RectangleF();

            return DXHelper_Rectangle.FromInflation(DXHelper_Rectangle.RectContaining(path.PathPoints.ToArray()), 2, 2);
        }

        public static GraphicsPath Widen(GraphicsPath path, Pen pen)
        {
            return Widen(path, pen, null);
        }

        public static GraphicsPath Widen(GraphicsPath path, Pen pen, Matrix matrix)
        {
            return Widen(path, pen, matrix, 0.25f);
        }

        /// <summary>
        /// A path of at most one point comes back as the same instance, not a copy. Otherwise a
        /// clone is flattened so curves become line segments that can be offset, and the original
        /// stays unchanged. The shorter overloads pass a null matrix and a flatness of 0.25.
        /// </summary>
        public static GraphicsPath Widen(GraphicsPath path, Pen pen, Matrix matrix, float flatness)
        {
            if (pen == null)
            {
                throw new ArgumentNullException("pen");
            }
            if (path.PathPoints.Count() <= 1) return path;
            GraphicsPath clone = (GraphicsPath)path.Clone();
            clone.Flatten(matrix, flatness);
            List<PointF> widePoints;
            List<byte> wideTypes;
            WidenPath(clone, pen, out widePoints, out wideTypes);
            // Winding fill matters here. Each outer ring and its reversed inner ring turn opposite
            // ways, so the area inside the inner ring cancels and only the band around the
            // original line is filled.
            return new GraphicsPath(widePoints.ToArray(), wideTypes.ToArray(), FillMode.Winding);
        }

        /// <summary>
        /// Offsets every subpath by half the pen width to each side and writes each resulting ring
        /// into widePoints and wideTypes as a closed figure.
        /// </summary>
        private static void WidenPath(GraphicsPath path, Pen pen, out List<PointF> widePoints, out List<byte> wideTypes)
        {
            widePoints = new List<PointF>();
            wideTypes = new List<byte>();

            PathData pathData = path.PathData;
            GraphicsPathIterator pathIterator = new GraphicsPathIterator(path);

            int subpathsCount = pathIterator.SubpathCount;
            int subpathStart = 0;
            int subpathEnd = 0;
            bool subpathClosed = false;

            List<List<ClipperLib.IntPoint>> points = new List<List<ClipperLib.IntPoint>>();
            List<List<ClipperLib.IntPoint>> wide_points = new List<List<ClipperLib.IntPoint>>();

            // Clipper works on integers, so coordinates are multiplied by 10000 here and divided
            // back in PathToPointFArray. A pen of width 4 gives w = 2 * 10000 = 20000.
            const float scale = 10000f;

            var w = pen.Width / 2.0f * scale;
            var ml = pen.MiterLimit * scale;

            var join = ClipperLib.JoinType.jtMiter;
            // Bevel maps to Clipper's square join and Round to its round join. Every other
            // LineJoin uses the miter join, limited by the pen's scaled miter limit.
            switch (pen.LineJoin)
            {
                case LineJoin.Bevel:
                    join = ClipperLib.JoinType.jtSquare;
                    break;
                case LineJoin.Round:
                    join = ClipperLib.JoinType.jtRound;
                    break;
                default:
                    join = ClipperLib.JoinType.jtMiter;
                    break;
            }

            for (int i = 0; i < subpathsCount; i++)
            {
                // NextSubpath returns the subpath's point count and start index, which select its
                // points from the PathData read once before the loop.
                int pointsCount = pathIterator.NextSubpath(out subpathStart, out subpathEnd, out subpathClosed);
                var subpathPoints = pathData.Points.Skip(subpathStart).Take(pointsCount).ToArray();

                // Cleared each time so OffsetPaths sees only the current subpath.
                points.Clear();
                points.Add(ClipperLib.Clipper.PointFArrayToIntArray(subpathPoints, scale));

                // The positive offset grows the polygon and the negative one shrinks it, and
                // either may give several rings or none.
                var cl_left = ClipperLib.Clipper.OffsetPaths(points, w, join, ClipperLib.EndType_.etClosed, ml);
                var cl_right = ClipperLib.Clipper.OffsetPaths(points, -w, join, ClipperLib.EndType_.etClosed, ml);

                wide_points.AddRange(cl_left);
                ClipperLib.Clipper.ReversePaths(cl_right);
                wide_points.AddRange(cl_right);
            }

            foreach (var t in wide_points)
            {
                // Empty rings are skipped; every other ring becomes a Start point followed by Line
                // points.
                if (t.Count < 1) continue;
                var pts = PathToPointFArray(t, scale);
                // first point
                byte fp = (byte)PathPointType.Start;
                widePoints.Add(pts[0]);
                wideTypes.Add(fp);

                fp = (byte)PathPointType.Line;
                for (int j = 1; j < t.Count; j++)
                {
                    widePoints.Add(pts[j]);
                    wideTypes.Add(fp);
                }
                // Setting bit 0x80, PathPointType.CloseSubpath, on the ring's last point closes
                // that ring instead of joining it to the next one.
                if (widePoints.Count > 0)
                    wideTypes[wideTypes.Count - 1] = (byte)((int)wideTypes[wideTypes.Count - 1] | 0x80);
            }
        }

        /// <summary>
        /// Undoes the integer scaling by dividing each IntPoint by scale, so (12345, 20000) with
        /// scale 10000 gives (1.2345, 2.0).
        /// </summary>
        internal static PointF[] PathToPointFArray(List<ClipperLib.IntPoint> pg, float scale)
        {
            PointF[] result = new PointF[pg.Count];
            for (int i = 0; i < pg.Count; i++)
            {
                result[i].X = pg[i].X / scale;
                result[i].Y = pg[i].Y / scale;
            }
            return result;
        }
    }
}
