/*
 * Holds a square grid of double cells and changes it in place: scalar or per-layer arithmetic,
 * ellipse stamps, contrast, dilation, simplex noise fills and thresholding. Readers then turn the
 * grid into booleans, rectangle covers or a grayscale bitmap. Every per-cell write goes through
 * the one indexer, so all methods share its bound. Loops take their extent from NCells, so any
 * second layer or replacement array must be at least NCells by NCells. The operators clone the
 * left layer and run the matching in-place method on the copy, leaving both operands unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace CyvaNex
{
    public class DXNoyseLayer
    {
        /// <summary>
        /// Indexed [x, y] with x as the column (the bitmap x) and y as the row.
        /// </summary>
        private double[,] _Cells;

        /// <summary>
        /// Replacing the array does not update NCells, and every loop keeps using the old count, so
        /// the new array must be at least that large in both directions.
        /// </summary>
        public double[,] Cells
        {
            get { return this._Cells; }
            set { this._Cells = value; }
        }

        public int NCells { get; private set; }

        public double TotalValue
        {
            get
            {
                double total = 0;
                for (int x = 0; x < NCells; x++)
                    for (int y = 0; y < NCells; y++)
                        total += this[x, y];
                return total;
            }
        }

        public double MeanValue
        {
            // With NCells 0 both the total and the divisor are zero; the division is done in
            // double, so the result is NaN rather than an exception.
            get { return this.TotalValue / (this.NCells * this.NCells); }
        }

        public double MaxValue
        {
            get
            {
                // -1000 is only a starting floor; with NCells 0 no cell is read and -1000 is
                // returned as is.
                double max = -1000;
                for (int x = 0; x < NCells; x++)
                    for (int y = 0; y < NCells; y++)
                        if (this[x, y] > max)
                            max = this[x, y];
                return max;
            }
        }

        public double MinValue
        {
            get
            {
                // Mirror of MaxValue: an empty layer returns the starting value 1000.
                double min = 1000;
                for (int x = 0; x < NCells; x++)
                    for (int y = 0; y < NCells; y++)
                        if (this[x, y] < min)
                            min = this[x, y];
                return min;
            }
        }

        #region Constructor

        /// <summary>
        /// No array is allocated, so indexer access fails until Cells is assigned; NCells stays 0,
        /// so the whole-grid loops run zero times.
        /// </summary>
        public DXNoyseLayer()
        {
            NCells = 0;
            _Cells = null;
        }

        public DXNoyseLayer(int nCells)
        {
            NCells = nCells;
            // A new double array starts at all zeros, so a fresh layer reads 0 everywhere.
            _Cells = new double[NCells, NCells];
        }

        public DXNoyseLayer Clone()
        {
            var n = new DXNoyseLayer();
            n.NCells = this.NCells;
            // Array.Clone gives a separate array of doubles, so later edits to the copy never
            // reach this layer.
            n._Cells = (double[,]) this._Cells.Clone();
            return n;
        }

        public void Clear(double value = 0)
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    this[x, y] = value;
        }

        public double this[int x, int y]
        {
            get { return _Cells[x, y]; }
            // Every write, including the +=, *= and /= updates in the other methods, is passed
            // through DXMath.Limit(0, value, 1) before it is stored; reads return the stored value
            // untouched.
            set { _Cells[x, y] = DXMath.Limit(0, value, 1); }
        }

        #endregion

        #region OPERATORS

        public static DXNoyseLayer operator *(DXNoyseLayer layer1, double value)
        {
            var n = layer1.Clone();
            n.MultiplyWith(value);
            return n;
        }

        public static DXNoyseLayer operator +(DXNoyseLayer layer1, double value)
        {
            var n = layer1.Clone();
            n.Add(value);
            return n;
        }

        public static DXNoyseLayer operator -(DXNoyseLayer layer1, double value)
        {
            var n = layer1.Clone();
            n.Substract(value);
            return n;
        }

        public static DXNoyseLayer operator /(DXNoyseLayer layer1, double value)
        {
            var n = layer1.Clone();
            n.DivideBy(value);
            return n;
        }

        public static DXNoyseLayer operator *(DXNoyseLayer layer1, DXNoyseLayer layer2)
        {
            var n = layer1.Clone();
            n.MultiplyWith(layer2);
            return n;
        }

        public static DXNoyseLayer operator +(DXNoyseLayer layer1, DXNoyseLayer layer2)
        {
            var n = layer1.Clone();
            n.Add(layer2);
            return n;
        }

        public static DXNoyseLayer operator -(DXNoyseLayer layer1, DXNoyseLayer layer2)
        {
            var n = layer1.Clone();
            n.Substract(layer2);
            return n;
        }

        public static DXNoyseLayer operator /(DXNoyseLayer layer1, DXNoyseLayer layer2)
        {
            var n = layer1.Clone();
            n.DivideBy(layer2);
            return n;
        }

        #endregion

        #region Shape & Contrast

        /// <summary>
        /// Stretches each cell around 0.5 by the factor value. Example with value 2: 0.7 becomes
        /// 2*0.2+0.5 = 0.9 and 0.2 becomes -0.1, which then goes through the indexer's Limit call.
        /// A value of 0 sets every cell to 0.5.
        /// </summary>
        public void SetContrast(double value)
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    this[x, y] = value*(this[x, y] - .5) + .5;
        }


        /// <summary>
        /// Walks the bounding box of offsets -rx..rx by -ry..ry around (cx, cy) and adds power
        /// scaled by how close each offset lies to the centre. rx and ry divide px and py, so they
        /// are expected to be nonzero.
        /// </summary>
        public void AddEllipse(int cx, int cy, int rx, int ry, double factorSoften = 0, double power = 1)
        {
            for (int x = -rx; x <= rx; x++)
            {
                var xabs = Math.Abs(x);
                var px = ((double) x*(double) x)/((double) rx*(double) rx);
                for (int y = -ry; y <= ry; y++)
                {
                    // Offsets that land outside the grid are skipped, so an ellipse may overlap
                    // the edge.
                    if (!IsValidCell(cx + x, cy + y))
                        continue;
                    var py = ((double) y*(double) y)/((double) ry*(double) ry);
                    // Only cells strictly inside the normalised ellipse (px + py < 1) change;
                    // cells on the rim get nothing.
                    if (px + py >= 1)
                        continue;
                    var yabs = Math.Abs(y);

                    // The added amount falls from power at the centre to 0 at the rim. Example
                    // with rx = ry = 2 and offset (1, 0): px = 0.25, py = 0, so 0.75*power is
                    // added.
                    var val = power*(1 - (px + py));
                    this[cx + x, cy + y] += val;
                }
            }
        }

        /// <summary>
        /// Reuses AddEllipse with the power negated, so the same falloff is subtracted.
        /// </summary>
        public void SubstractEllipse(int cx, int cy, int rx, int ry, double factorSoften = 0, double power = 1)
        {
            AddEllipse(cx, cy, rx, ry, factorSoften, -power);
        }

        public void AddCircle(int cx, int cy, int radius, double factorSoften = 0, double power = 1)
        {
            AddEllipse(cx, cy, radius, radius, factorSoften, power);
        }

        public void SubstractCircle(int cx, int cy, int radius, double factorSoften = 0, double power = 1)
        {
            AddEllipse(cx, cy, radius, radius, factorSoften, -power);
        }

        /// <summary>
        /// Covers columns Left..Right-1 and rows Top..Bottom-1 with no bounds check, so a rectangle
        /// reaching past the grid makes the array access throw.
        /// </summary>
        public void SetRectangle(Rectangle rectangle, double value)
        {
            for (int x = rectangle.Left; x < rectangle.Right; x++)
                for (int y = rectangle.Top; y < rectangle.Bottom; y++)
                    this[x, y] = value;
        }

        /// <summary>
        /// Sets a cell that is not already 1 to value when its left neighbour equals 1. The scan
        /// runs with increasing x and writes in place, so with value 1 each newly set cell counts
        /// as a 1 for the cell to its right and the rest of the row fills.
        /// </summary>
        private void Enlarge(double value  = 1)
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    if (this[x, y] != 1)
                    {
                        if (x > 0 && this[x - 1, y] == 1)
                            this[x, y] = value;
                        if (x > 0 && this[x - 1, y] == 1)
                            this[x, y] = value;
                    }
        }

        public void Enlarge(int radius, double value  = 1)
        {

            // The snapshot keeps reads independent of writes made during the scan; without it a
            // newly raised cell would spread further than radius.
            var src = Clone();
            for(int x = 0; x < NCells; x++)
            	for(int y = 0; y < NCells; y++)
            	{
		            // Cells already at or above value are left as they are; this method never
		            // lowers a cell.
		            if (src[x, y] >= value) continue;
		            // Square window of side 2*radius+1 clipped to the grid: left = max(0,
		            // x-radius), width = min(x+radius+1, NCells) - left. With NCells 10 and radius
		            // 2, x = 1 gives columns 0..3 and x = 9 gives columns 7..9.
		            var maxvalue = src.GetMaxValueOnArea(Math.Max(0, x - radius), Math.Max(0, y - radius), Math.Min(x + radius + 1, NCells) - Math.Max(0, x - radius), Math.Min(y + radius + 1, NCells) - Math.Max(0, y - radius));
		            // Any cell in the window reaching value lifts this cell to value, which grows
		            // regions at or above value by radius cells in each direction.
		            if (maxvalue >= value)
			            this[x, y] = value;
            	}
        }

        #endregion


        #region Manage Layers

        /// <summary>
        /// Each layer-with-layer method walks this layer's NCells square and reads layer at the
        /// same [x, y]. Example: 0.5 times 0.4 stores 0.2.
        /// </summary>
        public void MultiplyWith(DXNoyseLayer layer)
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    this[x, y] *= layer[x, y];
        }

        public void Add(DXNoyseLayer layer)
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    this[x, y] += layer[x, y];
        }

        public void Substract(DXNoyseLayer layer)
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    this[x, y] -= layer[x, y];
        }

        /// <summary>
        /// Scales each cell by one minus the other layer's cell, so a 1 in layer zeroes the cell
        /// and a 0 leaves it. Example: 0.8 with a layer cell of 0.25 becomes 0.6.
        /// </summary>
        public void DivideBy(DXNoyseLayer layer)
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    this[x, y] *= (1 - layer[x, y]);
        }

        public void MultiplyWith(double value)
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    this[x, y] *= value;
        }

        public void Add(double value)
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    this[x, y] += value;
        }

        public void Substract(double value)
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    this[x, y] -= value;
        }

        /// <summary>
        /// A value of 0 turns positive cells into infinity and zero cells into NaN before the
        /// indexer's Limit call receives them.
        /// </summary>
        public void DivideBy(double value)
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    this[x, y] /= value;
        }

        #endregion

        #region Invert and Limit

        /// <summary>
        /// Mirrors each cell around 0.5, for example 0.2 becomes 0.8.
        /// </summary>
        public void Invert()
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    this[x, y] = 1 - this[x, y];
        }

        /// <summary>
        /// The clamped value is then written through the indexer, which applies DXMath.Limit(0,
        /// value, 1) on top of these bounds.
        /// </summary>
        public void Limit(double minValue = 0, double maxValue = 1)
        {
            for (int x = 0; x < NCells; x++)
                for (int y = 0; y < NCells; y++)
                    this[x, y] = DXMath.Limit(minValue, this[x, y], maxValue);
        }

        #endregion

        #region Noyse & Truncate

        public void FillWithNoyse(double z = 0, double fx = 1, double fy = 1, double dx = 0, double dy = 0, int octaves = 0)
        {
            // The lambda writes only columns tx from x1 up to x2 exclusive, so work split by
            // column ranges touches distinct cells.
            DXHelper_Task.For(0, NCells, (x1, x2) =>
            {
                for (int tx = x1; tx < x2; tx++)
                    for (int ty = 0; ty < NCells; ty++)
                        this[tx, ty] = DXNoyse.GetSimplexNoyse(dx + fx*tx, dy + fy*ty, z, octaves);
            });
        }

        public void AddNoyse(double z = 0, double fx = 1, double fy = 1, double dx = 0, double dy = 0, int octaves = 0)
        {
            DXHelper_Task.For(0, NCells, (x1, x2) =>
            {
                for (int tx = x1; tx < x2; tx++)
                    for (int ty = 0; ty < NCells; ty++)
                        this[tx, ty] += DXNoyse.GetSimplexNoyse(dx + fx*tx, dy + fy*ty, z, octaves);
            });
        }

        /// <summary>
        /// A cell becomes 1 when it is at least 1 - threshold, otherwise 0, so a larger threshold
        /// keeps more cells. Example: threshold 0.3 gives a cutoff of 0.7; 0.7 becomes 1 and 0.69
        /// becomes 0.
        /// </summary>
        public void TruncateTo01(double threshold, int tileSize = 1)
        {
            DXHelper_Task.For(0, NCells, (x1, x2) =>
            {
                for (int tx = x1; tx < x2; tx++)
                    for (int ty = 0; ty < NCells; ty++)
                        if (this[tx, ty] >= 1 - threshold)
                            this[tx, ty] = 1;
                        else
                            this[tx, ty] = 0;
            });

            // Runs after the per-cell pass, so the tiles average cells that are already 0 or 1.
            if (tileSize > 1)
                SetTileSize(tileSize, threshold);
        }

        public bool[,] GetAsBoolGrid(double threshold)
        {
            // Uses the same cutoff as TruncateTo01 (value >= 1 - threshold). Only true is written;
            // the false default of a new bool array covers the rest.
            var bGrid = new bool[NCells, NCells];
            DXHelper_Task.For(0, NCells, (x1, x2) =>
            {
                for (int tx = x1; tx < x2; tx++)
                    for (int ty = 0; ty < NCells; ty++)
                        if (this[tx, ty] >= 1 - threshold)
                            bGrid[tx, ty] = true;
            });
            return bGrid;
        }

        public bool[,] TruncateToBool(double threshold = .5)
        {
            // Gives the same grid as GetAsBoolGrid, assigning both outcomes explicitly.
            var bGrid = new bool[NCells, NCells];
            DXHelper_Task.For(0, NCells, (x1, x2) =>
            {
                for (int tx = x1; tx < x2; tx++)
                    for (int ty = 0; ty < NCells; ty++)
                        bGrid[tx, ty] = this[tx, ty] >= 1 - threshold;
            });
            return bGrid;
        }

        public uint[,] TruncateToUint(double threshold = .5)
        {
            // Like GetAsBoolGrid, it writes only the 1s and relies on the new array's default of
            // 0; TruncateToInt below does the same.
            var bGrid = new uint[NCells, NCells];
            DXHelper_Task.For(0, NCells, (x1, x2) =>
            {
                for (int tx = x1; tx < x2; tx++)
                    for (int ty = 0; ty < NCells; ty++)
                        if (this[tx, ty] >= 1 - threshold)
                            bGrid[tx, ty] = 1;
            });
            return bGrid;
        }

        public int[,] TruncateToInt(double threshold = .5)
        {
            var bGrid = new int[NCells, NCells];
            DXHelper_Task.For(0, NCells, (x1, x2) =>
            {
                for (int tx = x1; tx < x2; tx++)
                    for (int ty = 0; ty < NCells; ty++)
                        if (this[tx, ty] >= 1 - threshold)
                            bGrid[tx, ty] = 1;
            });
            return bGrid;
        }

        /// <summary>
        /// Turns each width by width tile into all 1 or all 0 by its mean. Only NCells/width whole
        /// tiles per axis are handled: with NCells 10 and width 4, tiles cover 0..7 and columns and
        /// rows 8..9 keep their per-cell values.
        /// </summary>
        private void SetTileSize(int width, double threshold)
        {
            for (int x = 0; x < NCells/width; x++)
            {
                for (int y = 0; y < NCells/width; y++)
                {
                    var value = GetMeanValueOnArea(x*width, y*width, width, width);

                    for (int cx = (x*width); cx < (x + 1)*width; cx++)
                    {
                        for (int cy = (y*width); cy < (y + 1)*width; cy++)
                        {
                            // The mean is compared with threshold itself, not 1 - threshold.
                            // Example: 6 ones in a 4x4 tile give 0.375, so threshold 0.3 fills the
                            // tile with 1.
                            if (value >= threshold)
                                this[cx, cy] = 1;
                            else
                                this[cx, cy] = 0;
                        }
                    }
                }
            }
        }

        #endregion

        #region Image

        public Bitmap GetBitmap()
        {
            var bitmap = new Bitmap(NCells, NCells, PixelFormat.Format24bppRgb);
            var image = new DXHelper_Image.LockBitmap(bitmap);
            image.LockBits();
            for (int x = 0; x < NCells; x++)
            {
                for (int y = 0; y < NCells; y++)
                {
                    // Maps 0..1 to a gray level. Example: 0.5 gives 127.5, which Math.Round rounds
                    // to the even 128. The Limit call keeps col within 0..255.
                    int col = (int) Math.Round(this[x, y]*255);
                    col = DXMath.Limit(0, col, 255);
                    image.SetPixel(x, y, Color.FromArgb(col, col, col));
                }
            }

            // Pixel writes happen between LockBits and UnlockBits, and the bitmap is returned only
            // after unlocking.
            image.UnlockBits();
            return bitmap;
        }

        #endregion

        #region Getter

        public double GetTotalValueOnArea(Rectangle area)
        {
            return GetTotalValueOnArea(area.Left, area.Top, area.Width, area.Height);
        }

        /// <summary>
        /// Half-open area from (l, t) of size w by h with no bounds check; it must lie inside the
        /// grid.
        /// </summary>
        public double GetTotalValueOnArea(int l, int t, int w, int h)
        {
            double total = 0;
            for (int x = l; x < l + w; x++)
                for (int y = t; y < t + h; y++)
                    total += this[x, y];
            return total;
        }

        public double GetMinValueOnArea(int l, int t, int w, int h)
        {
            // Starts at 1, so an area with zero width or height returns 1.
            double min = 1;
            for (int x = l; x < l + w; x++)
                for (int y = t; y < t + h; y++)
                    min = Math.Min(min, this[x, y]);
            return min;
        }

        public double GetMinValueOnArea(Rectangle r)
        {
            return GetMinValueOnArea(r.Left, r.Top, r.Width, r.Height);
        }

        public double GetMaxValueOnArea(int l, int t, int w, int h)
        {
            // Starts at 0, so an empty area returns 0.
            double min = 0;
            for (int x = l; x < l + w; x++)
                for (int y = t; y < t + h; y++)
                    min = Math.Max(min, this[x, y]);
            return min;
        }

        public double GetMeanValueOnArea(int l, int t, int w, int h)
        {
            // An area with zero width or height divides 0 by 0 in double and yields NaN.
            return GetTotalValueOnArea(l, t, w, h)/(w*h);
        }

        /// <summary>
        /// Slides a width by height rectangle over the candidate centres from NearPoints(true), in
        /// the order they come, and returns the first placement whose lowest cell reaches minValue.
        /// </summary>
        public Rectangle? GetAreaNearPoint(int cx, int cy, int width, int height, double minValue)
        {
            var r = new Rectangle(0, 0, width, height);
            foreach (var p in new Point(cx, cy).NearPoints(true))
            {
                r = r.SetCenter(p.X, p.Y);
                // The first candidate whose rectangle does not fit inside the grid ends the search
                // with null; later candidates are not tried.
                if (!IsValidArea(r))
                    return null;

                if (GetMinValueOnArea(r.Left, r.Top, r.Width, r.Height) >= minValue)
                    return r;
            }

            return null;
        }

        public Point? GetCellNearPoint(int cx, int cy, double minValue)
        {
            // A 1x1 area holds a single cell, so its Location is the cell that was found.
            var r = GetAreaNearPoint(cx, cy, 1, 1, minValue);
            if (r == null)
                return null;
            return r.Value.Location;
        }

        public bool IsValidCell(int x, int y)
        {
            if (x < 0 || x >= NCells)
                return false;
            if (y < 0 || y >= NCells)
                return false;
            return true;
        }

        public bool IsValidArea(Rectangle r)
        {
            // Right and Bottom are exclusive, so with NCells 8 a rectangle at X 6 with Width 2
            // (Right 8) still fits.
            if (r.X < 0 || r.Right > NCells) return false;
            if (r.Y < 0 || r.Bottom > NCells) return false;
            return true;
        }

        #endregion

        #region Grid

        /// <summary>
        /// Greedily covers the cells equal to value with rectangles. cells is read as s by s, where
        /// s is its first dimension. The scan goes column by column, then row by row; each free
        /// matching cell seeds a rectangle that grows right along its row and then down one row at
        /// a time.
        /// </summary>
        public static List<Rectangle> GetMinRectanglesToFillBoolGrid(bool[,] cells,
            bool value = true,
            bool allowOverlap = false)
        {
            var s = cells.GetLength(0);
            var filled = new bool[s, s];
            var results = new List<Rectangle>();
            var rBase = new Rectangle();
            for (int x = 0; x < s; x++)
            {
                for (int y = 0; y < s; y++)
                {
                    // Seeds skip filled cells even when allowOverlap is true; overlap only lets
                    // extensions run across cells that earlier rectangles already cover.
                    if (cells[x, y] != value || filled[x, y])
                        continue;

                    rBase.X = x;
                    rBase.Y = y;
                    rBase.Width = 1;
                    rBase.Height = 1;
                    filled[x, y] = true;
                    //EXTEND ON X
                    int c = x + 1;
                    // c ends one past the last matching column, so the width is c - x.
                    for (; c < s; c++)
                    {
                        if (cells[c, y] != value || filled[c, y] && !allowOverlap)
                            break;
                        filled[c, y] = true;
                    }
                    rBase.Width = c - x;

                    //EXTEND ON Y
                    int cy = y + 1;
                    // A row is added only if every cell across columns x..c-1 matches, so the
                    // rectangle stays solid.
                    for (; cy < s; cy++)
                    {
                        var rowFits = true;
                        for (int cx = x; cx < c; cx++)
                        {
                            if (cells[cx, cy] != value || (filled[cx, cy] && !allowOverlap))
                            {
                                rowFits = false;
                                break;
                            }
                        }

                        if (!rowFits)
                            break;

                        for (int cx = x; cx < c; cx++)
                            filled[cx, cy] = true;
                    }
                    // Example: a 3x3 all-true grid seeds at (0,0), extends to c = 3, then takes
                    // rows 1 and 2, giving one 3x3 rectangle.
                    rBase.Height = cy - y;
                    results.Add(rBase);
                }
            }

            return results;
        }


        /// <summary>
        /// Splits the grid into squareWidth by squareWidth blocks and, for each block holding a
        /// matching cell, returns the tight bounding box of those cells inside the block.
        /// squareWidth must be positive; with 0 the loops never advance.
        /// </summary>
        public static List<Rectangle> GetMinSquaresToFillBoolGrid(bool[,] cells,
            bool value = true,
            int squareWidth = 4)
        {
            var s = cells.GetLength(0);
            var results = new List<Rectangle>();
            var rBase = new Rectangle();
            for (int x = 0; x < s; x += squareWidth)
            {
                for (int y = 0; y < s; y += squareWidth)
                {
                    var found = false;
                    var fl = 100000;
                    var fr = -100000;

                    var ft = 100000;
                    var fb = -100000;

                    for (int cx = x; cx < x + squareWidth; cx++)
                    {
                        for (int cy = y; cy < y + squareWidth; cy++)
                        {
                            // Blocks along the last row or column can reach past s; those
                            // positions are skipped.
                            if (cx >= s || cy >= s)
                                continue;
                            if (cells[cx, cy] != value)
                                continue;

                            found = true;
                            fl = Math.Min(fl, cx);
                            fr = Math.Max(fr, cx);
                            ft = Math.Min(ft, cy);
                            fb = Math.Max(fb, cy);
                        }
                    }

                    if (found)
                    {
                        // Bounds are inclusive, hence the +1. Example: a block at (4,0) with
                        // matches at (5,1) and (6,3) gives X 5, Y 1, Width 2, Height 3.
                        rBase = Rectangle.FromLTRB(fl, ft, fr + 1, fb + 1);
                        results.Add(rBase);
                    }
                }
            }

            return results;
        }

        public List<Rectangle> GetMinRectanglesToFillReion(double threshold = .5)
        {
            // Cells count when they are at least 1 - threshold, as in GetAsBoolGrid.
            return GetMinRectanglesToFillBoolGrid(GetAsBoolGrid(threshold), true);
        }

        /// <summary>
        /// Grows a bounding rectangle from each matching cell not yet inside a result, so a
        /// rectangle may enclose non-matching cells. Unless overlap is allowed, the results are
        /// then merged until none intersect.
        /// </summary>
        public static List<Rectangle> GetMinRectanglesToContainBoolGrid(bool[,] cells,
            bool value = true,
            bool allowOverlap = false, int minSize = 1)
        {
            var s = cells.GetLength(0);
            var results = new List<Rectangle>();
            var rBase = new Rectangle();
            for (int x = 0; x < s; x++)
            {
                for (int y = 0; y < s; y++)
                {
                    if (cells[x, y] != value)
                        continue;
                    // Cells already covered by a kept rectangle start no new one.
                    if (results.Any(w => w.Contains(x, y)))
                        continue;

                    rBase.X = x;
                    rBase.Y = y;
                    rBase.Width = 1;
                    rBase.Height = 1;

                    // Each pass grows by one in the first direction that has a matching cell right
                    // beside the current edge: below, then above, then right, then left. It stops
                    // when none has one. Example: matches at (2,2), (2,3) and (3,3) grow to X 2, Y
                    // 2, Width 2, Height 2, which also covers the non-matching (3,2).
                    while (true)
                    {
                        bool found = false;
                        if (rBase.Bottom <= s - 1)
                        {
                            for (int cx = rBase.Left; cx < rBase.Right; cx++)
                            {
                                if (cells[cx, rBase.Bottom] == value)
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }

                        if (found)
                            rBase.Height += 1;
                        else
                        {
                            if (rBase.Top - 1 >= 0)
                            {
                                for (int cx = rBase.Left; cx < rBase.Right; cx++)
                                {
                                    if (cells[cx, rBase.Top - 1] == value)
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                            }

                            if (found)
                            {
                                rBase.Y -= 1;
                                rBase.Height += 1;
                            }
                            else
                            {
                                if (rBase.Right <= s - 1)
                                {
                                    for (int cy = rBase.Top; cy < rBase.Bottom; cy++)
                                    {
                                        if (cells[rBase.Right, cy] == value)
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }

                                if (found)
                                    rBase.Width += 1;
                                else
                                {
                                    if (rBase.Left - 1 >= 0)
                                    {
                                        for (int cy = rBase.Top; cy < rBase.Bottom; cy++)
                                        {
                                            if (cells[rBase.Left - 1, cy] == value)
                                            {
                                                found = true;
                                                break;
                                            }
                                        }
                                    }
                                    if (found)
                                    {
                                        rBase.X -= 1;
                                        rBase.Width += 1;
                                    }
                                    else if (found == false)
                                        break;
                                }
                            }
                        }
                    }

                    // Rectangles narrower or shorter than minSize are dropped and not added to
                    // results.
                    if (rBase.Width < minSize || rBase.Height < minSize)
                        continue;
                    results.Add(rBase);
                }
            }

            //Clean results to have no repetition

            if (!allowOverlap)
            {
                bool didClean;
                do
                {
                    didClean = false;
                    // Removes every rectangle that lies inside a different one first, so the
                    // merging below handles fewer pairs.
                    results.RemoveAll((a) => results.Exists((b) => a != b && b.Contains(a)));

                    for (int ar1 = results.Count - 1; ar1 >= 0; ar1--)
                    {
                        int ar2 = -1;

                        for (int i = 0; i < results.Count; i++)
                        {
                            if (ar1 == i)
                                continue;
                            if (results[i].IntersectsWith(results[ar1]))
                            {
                                ar2 = i;
                                break;
                            }
                        }

                        if (ar2 >= 0)
                        {
                            // Replaces the intersecting partner with its Join with the later
                            // rectangle, then drops the later one. Removing at ar1 while counting
                            // down leaves the indexes still to be visited in place. A merged
                            // rectangle can reach new ones, so passes repeat until a pass merges
                            // nothing.
                            results[ar2] = results[ar1].Join(results[ar2]);
                            results.RemoveAt(ar1);
                            didClean = true;
                        }
                    }
                } while (didClean);
            }
            return results;
        }

        public List<Rectangle> GetMinRectanglesToContainRegion(double threshold = .5, bool overlap = false, int minSize = 1)
        {
            return GetMinRectanglesToContainBoolGrid(GetAsBoolGrid(threshold), true, overlap, minSize);
        }

        /// <summary>
        /// Zeroes cells below minValue and also zeroes every cell with none of its eight neighbours
        /// at or above minValue; positions outside the grid count as absent. Writing in place does
        /// not change the outcome: a neighbour zeroed earlier for being alone had no qualifying
        /// neighbour, so this cell was below minValue and never reaches the count.
        /// </summary>
        public void DeleteAloneCells(double minValue = .5)
        {
            for (int x = 0; x < NCells; x++)
            {
                for (int y = 0; y < NCells; y++)
                {
                    if (this[x, y] < minValue)
                    {
                        this[x, y] = 0;
                        continue;
                    }

                    var total = 0;

                    if (IsValidCell(x - 1, y - 1) && this[x - 1, y - 1] >= minValue)
                        total++;

                    if (IsValidCell(x - 1, y) && this[x - 1, y] >= minValue)
                        total++;

                    if (IsValidCell(x - 1, y + 1) && this[x - 1, y + 1] >= minValue)
                        total++;

                    if (IsValidCell(x + 1, y - 1) && this[x + 1, y - 1] >= minValue)
                        total++;

                    if (IsValidCell(x + 1, y) && this[x + 1, y] >= minValue)
                        total++;

                    if (IsValidCell(x + 1, y + 1) && this[x + 1, y + 1] >= minValue)
                        total++;

                    if (IsValidCell(x, y - 1) && this[x, y - 1] >= minValue)
                        total++;

                    if (IsValidCell(x, y + 1) && this[x, y + 1] >= minValue)
                        total++;

                    if (total == 0)
                        this[x, y] = 0;
                }
            }
        }

        #endregion
    }
}
