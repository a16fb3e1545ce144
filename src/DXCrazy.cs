/*
 * Holds the 2D math and grid tools for generating and querying a square map: a six-value affine
 * transform, a generic square grid of cell values, a shape mask called a subregion, int and bool
 * grid variants, and noise and color-table lookups. The transform maps points as row vectors, so
 * each call either prepends or appends a step to the current matrix. A grid is filled from a
 * default, an area or a noise layer. It can then be queried for exact values, fully matching areas
 * or circles, free blocks, flood-filled 4-connected regions, and boolean or bitmap masks. Regions
 * found by the flood fill are DXSubRegion objects, and FindBlockWithSubRegion can search the grid
 * for a place where such a shape fits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using static System.Math;

namespace CyvaNex
{
    /// <summary>
    /// Affine transform applied to row vectors: x' = x*a1 + y*b1 + c1 and y' = x*a2 + y*b2 + c2. So
    /// (a1,a2) is where the x axis goes, (b1,b2) is where the y axis goes, and (c1,c2) is the
    /// offset. Being a struct, it is copied on assignment.
    /// </summary>
    public struct DXMatrixOld
    {
        public const float SQRT_2 = 1.4142137F;
        public const float SQRT_3 = 1.7320508F;

        /// <summary>
        /// The three weights sum to exactly 1.0, so a weighted sum of three equal channel values
        /// returns that same value.
        /// </summary>
        public const float RWGT = 0.3086F;
        public const float GWGT = 0.6094F;
        public const float BWGT = 0.0820F;

        /// <summary>
        /// Equals pi/180. Rotate and RotateAt take degrees and convert them with this.
        /// </summary>
        public const Single RadiansPerDegree = 0.017453292519943295f;

        public float a1, a2, b1, b2, c1, c2;

        /// <summary>
        /// The flag is never read, so passing true or false gives the same identity matrix.
        /// </summary>
        public DXMatrixOld(bool identity)
        {
            a1 = 1;
            a2 = 0;
            b1 = 0;
            b2 = 1;
            c1 = 0;
            c2 = 0;
        }

        public DXMatrixOld(float a1, float a2, float b1, float b2, float c1, float c2)
        {
            this.a1 = a1;
            this.a2 = a2;
            this.b1 = b1;
            this.b2 = b2;
            this.c1 = c1;
            this.c2 = c2;
        }

        /// <summary>
        /// Reads the first six entries in the same order that Elements returns, so the two
        /// round-trip. An array shorter than six throws.
        /// </summary>
        public DXMatrixOld(float[] v) : this(v[0], v[1], v[2], v[3], v[4], v[5])
        {
        }

        public void Reset()
        {
            a1 = 1;
            a2 = 0;
            b1 = 0;
            b2 = 1;
            c1 = 0;
            c2 = 0;
        }

        /// <summary>
        /// Uses exact float equality, so a matrix that is only identity up to rounding (for example
        /// after rotating by 360 degrees in steps) reports false.
        /// </summary>
        public bool IsIdentity
        {
            get { return a1 == 1 && a2 == 0 && b1 == 0 && b2 == 1 && c1 == 0 && c2 == 0; }
        }

        public float OffsetX
        {
            get { return c1; }
        }

        public float OffsetY
        {
            get { return c2; }
        }

        /// <summary>
        /// Builds a fresh array on every call, so writing into it does not change the matrix.
        /// </summary>
        public float[] Elements
        {
            get { return new [] { a1, a2, b1, b2, c1, c2 }; }
        }

        /// <summary>
        /// Computes this × matrix: the current transform runs first, then the argument. Example:
        /// this translates by (5,0) and matrix scales by 2. Then c1 = 5*2 = 10, so (0,0) maps to
        /// (10,0).
        /// </summary>
        public void MultiplyAppend(DXMatrixOld matrix)
        {
            var e0 = a1 * matrix.a1 + a2 * matrix.b1;
            var e1 = a1 * matrix.a2 + a2 * matrix.b2;
            var e2 = b1 * matrix.a1 + b2 * matrix.b1;
            var e3 = b1 * matrix.a2 + b2 * matrix.b2;
            var e4 = c1 * matrix.a1 + c2 * matrix.b1 + matrix.c1;
            var e5 = c1 * matrix.a2 + c2 * matrix.b2 + matrix.c2;
            a1 = e0;
            a2 = e1;
            b1 = e2;
            b2 = e3;
            c1 = e4;
            c2 = e5;
        }

        /// <summary>
        /// Computes matrix × this: the argument runs first, then the current transform. With the
        /// same values as the MultiplyAppend example, c1 stays 5 and a1 becomes 2, so (0,0) maps to
        /// (5,0).
        /// </summary>
        public void MultiplyPrepend(DXMatrixOld matrix)
        {
            var e0 = a1 * matrix.a1 + b1 * matrix.a2;
            var e1 = a2 * matrix.a1 + b2 * matrix.a2;
            var e2 = a1 * matrix.b1 + b1 * matrix.b2;
            var e3 = a2 * matrix.b1 + b2 * matrix.b2;
            var e4 = a1 * matrix.c1 + b1 * matrix.c2 + c1;
            var e5 = a2 * matrix.c1 + b2 * matrix.c2 + c2;
            a1 = e0;
            a2 = e1;
            b1 = e2;
            b2 = e3;
            c1 = e4;
            c2 = e5;
        }

        /// <summary>
        /// Prepend is the default for the one-argument overloads of Multiply, Translate, Scale,
        /// Shear, Rotate and RotateAt.
        /// </summary>
        public void Multiply(DXMatrixOld matrix)
        {
            Multiply(matrix, MatrixOrder.Prepend);
        }

        public void Multiply(DXMatrixOld matrix, MatrixOrder order)
        {
            if (order == MatrixOrder.Prepend)
            {
                MultiplyPrepend(matrix);
            }
            else
            {
                MultiplyAppend(matrix);
            }
        }

        public void Translate(float dx, float dy)
        {
            Translate(dx, dy, MatrixOrder.Prepend);
        }

        /// <summary>
        /// Append adds the offset after everything else. Prepend first pushes (dx,dy) through the
        /// linear part. Example: with a1 = 2 and b1 = 0, Translate(3,0) prepended raises c1 by 6,
        /// not 3.
        /// </summary>
        public void Translate(float dx, float dy, MatrixOrder order)
        {
            if (order == MatrixOrder.Append)
            {
                c1 += dx;
                c2 += dy;
            }
            else
            {
                c1 += a1 * dx + b1 * dy;
                c2 += a2 * dx + b2 * dy;
            }
        }

        public void Scale(float dx, float dy)
        {
            Scale(dx, dy, MatrixOrder.Prepend);
        }

        /// <summary>
        /// Append scales every x output term (a1,b1,c1) by dx and every y output term by dy,
        /// including the offset. Prepend scales the input axes, rows (a1,a2) by dx and (b1,b2) by
        /// dy, and leaves the offset untouched.
        /// </summary>
        public void Scale(float dx, float dy, MatrixOrder order)
        {
            if (order == MatrixOrder.Append)
            {
                a1 *= dx;
                a2 *= dy;
                b1 *= dx;
                b2 *= dy;
                c1 *= dx;
                c2 *= dy;
            }
            else
            {
                a1 *= dx;
                a2 *= dx;
                b1 *= dy;
                b2 *= dy;
            }
        }

        public void Shear(float dx, float dy)
        {
            Shear(dx, dy, MatrixOrder.Prepend);
        }

        /// <summary>
        /// Equivalent to multiplying by the shear matrix (1, dy, dx, 1, 0, 0), which gives x' = x +
        /// y*dx and y' = x*dy + y. Append puts it after the current transform, Prepend before.
        /// </summary>
        public void Shear(float dx, float dy, MatrixOrder order)
        {
            // These copies are needed because some fields are overwritten before a later line
            // reads them. For example, a2 must use a1 as it was before the update, and b2 must use
            // the original b1.
            float oa1 = a1, oa2 = a2, ob1 = b1, oc1 = c1;
            if (order == MatrixOrder.Append)
            {
                a1 = a1 + a2 * dx;
                a2 = a2 + oa1 * dy;
                b1 = b1 + b2 * dx;
                b2 = b2 + ob1 * dy;
                c1 = c1 + c2 * dx;
                c2 = c2 + oc1 * dy;
            }
            else
            {
                a1 = a1 + b1 * dy;
                a2 = a2 + b2 * dy;
                b1 = b1 + oa1 * dx;
                b2 = b2 + oa2 * dx;
            }
        }
        
        public void Rotate(float angle)
        {
            Rotate(angle, MatrixOrder.Prepend);
        }
        
        /// <summary>
        /// Builds a pure rotation (cos, sin, -sin, cos). At 90 degrees it sends (1,0) to (0,1).
        /// </summary>
        public void Rotate(float angle, MatrixOrder order)
        {
            var radAngle = RadiansPerDegree * angle;
            var rotation = new DXMatrixOld(true);
            rotation.a1 = (float)Cos(radAngle);
            rotation.a2 = (float)Sin(radAngle);
            rotation.b1 = -rotation.a2;
            rotation.b2 = rotation.a1;
            if (order == MatrixOrder.Append)
            {
                MultiplyAppend(rotation);
            }else
            {
                // Computes rotation × this, the same product MultiplyPrepend(rotation) would give.
                // The result is then copied back over the whole struct.
                rotation.MultiplyAppend(this);
                this = rotation;
            }
        }

        public void RotateAt(float angle, PointF point)
        {
            RotateAt(angle, point, MatrixOrder.Prepend);
        }

        public void RotateAt(float angle, PointF point, MatrixOrder order)
        {
            var radAngle = RadiansPerDegree * angle;
            var rotation = new DXMatrixOld(true);
            rotation.a1 = (float)Cos(radAngle);
            rotation.a2 = (float)Sin(radAngle);
            rotation.b1 = -rotation.a2;
            rotation.b2 = rotation.a1;
            // Append moves the pivot to the origin, rotates, and moves it back, all after the
            // current transform. Example: 90 degrees about (1,1) sends (2,1) to (1,0), then (0,1),
            // then (1,2).
            if (order == MatrixOrder.Append)
            {
                Translate(-point.X, -point.Y, MatrixOrder.Append);
                MultiplyAppend(rotation);
                Translate(point.X, point.Y, MatrixOrder.Append);
                return;
            }
            // The rotation is framed by a move to the pivot and back, and only then combined
            // with the current matrix, so the given point is the fixed point of the rotation.
            rotation.Translate(-point.X, -point.Y, MatrixOrder.Prepend);
            // Here rotation's offset becomes p - R·p, since R is still the bare rotation when the
            // prepended translate runs.
            rotation.Translate(point.X, point.Y, MatrixOrder.Append);
            rotation.MultiplyAppend(this);
            this = rotation;
        }

        /// <summary>
        /// Returns a new point from the same row-vector formula used everywhere in this struct.
        /// </summary>
        public PointF TransformPoint(PointF point)
        {
            return new PointF(point.X * a1 + point.Y * b1 + c1,
                point.X * a2 + point.Y * b2 + c2);
        }

        /// <summary>
        /// Overwrites the array in place. X and Y are read into locals first, so the new Y is
        /// computed from the original X, not the already transformed one.
        /// </summary>
        public void TransformPoints(PointF[] points)
        {
            float x, y;
            for (var i = 0; i < points.Length; i++)
            {
                x = points[i].X;
                y = points[i].Y;
                points[i].X = x * a1 + y * b1 + c1;
                points[i].Y = x * a2 + y * b2 + c2;
            }
        }

        /// <summary>
        /// Prepends a mirror that negates the input x, which flips the signs of a1 and a2 and
        /// leaves the offset alone. FlipY does the same for b1 and b2.
        /// </summary>
        public void FlipX()
        {
            Multiply(new DXMatrixOld(-1, 0, 0, 1, 0, 0));
        }

        public void FlipY()
        {
            Multiply(new DXMatrixOld(1, 0, 0, -1, 0, 0));
        }

        /// <summary>
        /// Closed-form 2×3 inverse; the variable det actually holds the reciprocal of the
        /// determinant. Example: a1 = 2, b2 = 2, c1 = 4 gives det 0.25, a1' 0.5 and c1' -2, so 8
        /// maps back to 2. A zero determinant gives float infinity, so no exception is thrown and
        /// the entries become infinite or NaN.
        /// </summary>
        public void Invert()
        {
            if (IsIdentity)
            {
                return;
            }
            var det = 1 / (a1 * b2 - a2 * b1);
            var e0 = b2 * det;
            var e1 = -a2 * det;
            var e2 = -b1 * det;
            var e3 = a1 * det;
            var e4 = (b1 * c2 - b2 * c1) * det;
            var e5 = (a2 * c1 - a1 * c2) * det;
            a1 = e0;
            a2 = e1;
            b1 = e2;
            b2 = e3;
            c1 = e4;
            c2 = e5;
            
        }

        /// <summary>
        /// The struct is returned by value, so the caller gets an independent copy.
        /// </summary>
        public DXMatrixOld Clone()
        {
            return this;
        }

        public enum MatrixOrder
        {
            Prepend = 0,
            Append = 1
        }

        /// <summary>
        /// Each of the six entries is uniform in [0,1), drawn from the shared DXScene.GlobalRandom.
        /// Nothing keeps the result invertible or free of distortion.
        /// </summary>
        public static DXMatrixOld DXRandom()
        {
            return new DXMatrixOld((float)DXScene.GlobalRandom.NextDouble(), (float)DXScene.GlobalRandom.NextDouble(), (float)DXScene.GlobalRandom.NextDouble(), (float)DXScene.GlobalRandom.NextDouble(), (float)DXScene.GlobalRandom.NextDouble(), (float)DXScene.GlobalRandom.NextDouble());
        }
    }

    /// <summary>
    /// Square NCells × NCells grid indexed [x,y]. The parameterless constructor leaves Cells null
    /// and NCells 0. In that state the loops do nothing, but the indexer throws.
    /// </summary>
    public class DXGridLayerEnum<T> where T : struct, IConvertible
    {
        T[,] _Cells;

        public T[,] Cells
        {
            get
            {
                return _Cells;
            }
            private set
            {
                _Cells = value;
            }
        }

        public int NCells { get; private set; }

        public DXGridLayerEnum()
        {
        }

        public DXGridLayerEnum(int nCells, T defaultValue = default(T))
        {
            NCells = nCells;
            Cells = new T[nCells, nCells];
            Fill(defaultValue);
        }

        /// <summary>
        /// Has no bounds check, so out-of-range indices throw. The Safe methods and ExistsCell
        /// check the bounds first.
        /// </summary>
        public T this[int x, int y]
        {
            get { return Cells[x, y]; }
            set { Cells[x, y] = value; }
        }

        public bool HasCellValueSafe(int x, int y, T value)
        {
            if (!ExistsCell(x, y))
            {
                return false;
            }
            return value.Equals(this[x, y]);
        }

        public bool HasCellValueSafe(Point cell, T value)
        {
            if (!ExistsCell(cell.X, cell.Y))
            {
                return false;
            }
            return value.Equals(this[cell.X, cell.Y]);
        }

        public bool ExistsCell(int x, int y)
        {
            return x >= 0 && x < NCells && y >= 0 && y < NCells;
        }

        public bool HasCellValue(int x, int y, T value)
        {
            return value.Equals(this[x, y]);
        }

        /// <summary>
        /// Scans in x-major order and stops at the first match. A grid with no match costs NCells²
        /// comparisons.
        /// </summary>
        public bool HasValue(T value)
        {
            for (var x = 0; x < NCells; x++)
            {
                for (var y = 0; y < NCells; y++)
                {
                    if (HasCellValue(x, y, value))
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Returns true when the cell equals value or any of the extra values.
        /// </summary>
        public bool HasCellValue(int x, int y, T value, params T[] values)
        {
            if (value.Equals(this[x, y]))
            {
                return true;
            }
            return values.Contains(this[x, y]);
        }

        /// <summary>
        /// Which cells get visited, and within what limits, is left to
        /// DXHelper_Rectangle.ProcessCells, which receives NCells.
        /// </summary>
        public void SetArea(Rectangle area, T value)
        {
            DXHelper_Rectangle.ProcessCells(area, NCells, (x, y) =>
            {
                this[x, y] = value;
            }
            );
        }

        public void Fill(T value)
        {
            for (var i = 0; i < NCells; i++)
            {
                for (var j = 0; j < NCells; j++)
                {
                    this[i, j] = value;
                }
            }
        }

        /// <summary>
        /// Downsamples by reading only the top-left cell of each scaling × scaling block. Example:
        /// NCells 10 and scaling 3 give a 3×3 grid sampled at 0, 3 and 6; row and column 9 are
        /// dropped. A scaling of 0 divides by zero and throws.
        /// </summary>
        public DXGridBool GetBoolGridForValue(int scaling, params T[] values)
        {
            var grid = new DXGridBool(NCells / scaling);
            var length = (NCells / scaling) * scaling;
            for (var i = 0; i < length; i += scaling)
            {
                for (var j = 0; j < length; j += scaling)
                {
                    if (values.Contains(this[i, j]))
                    {
                        grid[i / scaling, j / scaling] = true;
                    }else
                    {
                        grid[i / scaling, j / scaling] = false;
                    }
                }
            }
            return grid;
        }

        /// <summary>
        /// Full-resolution form: each result cell is true exactly when its source cell matches one
        /// of the values.
        /// </summary>
        public DXGridBool GetBoolGridForValue(params T[] values)
        {
            var grid = new DXGridBool(NCells);
            for (var i = 0; i < NCells; i++)
            {
                for (var j = 0; j < NCells; j++)
                {
                    if (values.Contains(this[i, j]))
                    {
                        grid[i, j] = true;
                    }
                    else
                    {
                        grid[i, j] = false;
                    }
                }
            }
            return grid;
        }

        /// <summary>
        /// Pixel (i,j) is white where cell [i,j] matches one of the values and black otherwise.
        /// Writes go through the locked buffer, so UnlockBits must run before the bitmap is
        /// returned. The caller owns the returned Bitmap.
        /// </summary>
        public Bitmap GetMaskBitmapForValue(params T[] values)
        {
            var bitmap = new Bitmap(NCells, NCells, PixelFormat.Format24bppRgb);
            var lockBitmap = new DXHelper_Image.LockBitmap(bitmap);
            lockBitmap.LockBits();
            for (var i = 0; i < NCells; i++)
            {
                for (var j = 0; j < NCells; j++)
                {
                    if (values.Contains(this[i, j]))
                    {
                        lockBitmap.SetPixel(i, j, Color.White);
                    }
                    else
                    {
                        lockBitmap.SetPixel(i, j, Color.Black);
                    }
                }
            }
            lockBitmap.UnlockBits();
            return bitmap;
        }

        /// <summary>
        /// Stamps value where the noise layer at the same [i,j] is at least 1 - threshold; other
        /// cells keep their value. A larger threshold covers more cells: 0.5 accepts noise of 0.5
        /// or more, while 0.2 accepts only 0.8 or more.
        /// </summary>
        public void Add(DXNoyseLayer layer, T value, double threshold = 0.5)
        {
            for (var i = 0; i < NCells; i++)
            {
                for (var j = 0; j < NCells; j++)
                {
                    if (layer[i, j] >= 1.0 - threshold)
                    {
                        this[i, j] = value;
                    }
                }
            }
        }


        /// <summary>
        /// isAll is cleared at the first mismatch, and the lambda's return value reports whether
        /// the cell matched. If ProcessCells visits no cells, the result stays true.
        /// </summary>
        public bool IsAllAreaWithValue(Rectangle area, T value)
        {
            bool isAll = true;

            DXHelper_Rectangle.ProcessCells(area, NCells, (x, y) =>
            {
                if (this[x, y].Equals(value))
                {
                    return true;
                }
                isAll = false;
                return false;
            }
            );

            return isAll;
        }

        /// <summary>
        /// Same check as IsAllAreaWithValue, but over the cells that DXHelper_Circle.ProcessCells
        /// yields for this center and radius.
        /// </summary>
        public bool IsAllCircleWithValue(Point cell, int radius, T value)
        {
            bool isAll = true;

            DXHelper_Circle.ProcessCells(cell, radius, NCells,(x, y) =>
            {
                if (this[x, y].Equals(value))
                {
                    return true;
                }
                isAll = false;
                return false;
            }
            );

            return isAll;
        }

        /// <summary>
        /// Grows the radius from 1 and returns one less than the first radius whose circle contains
        /// a non-matching cell. Example: radius 1 all matches and radius 2 fails, so the result is
        /// 1. A non-matching center and a failure at radius 1 both return 0. If every radius up to
        /// NCells - 1 passes, the result is NCells.
        /// </summary>
        public int GetMaxRadiusWithValue(Point cell, T value)
        {
            if (!this[cell.X, cell.Y].Equals(value))
            {
                return 0;
            }
            
            for (int i = 1; i < NCells; i++)
            {
                if (!IsAllCircleWithValue(cell, i, value))
                {
                    return i - 1;
                }
            }
            return NCells;
        }


        /// <summary>
        /// Slides the subregion's bounding box over every origin that keeps it inside the grid, in
        /// x-major order. A placement fits when every cell marked true in sb.Cells lands on value;
        /// unmarked cells are ignored. Returns the first fitting rectangle, or null if none fits.
        /// </summary>
        public Rectangle? FindBlockWithSubRegion(DXSubRegion sb, T value)
        {
            Rectangle rect = new Rectangle(0, 0, sb.Area.Width, sb.Area.Height);
            for (int x = 0; x < NCells; x++)
            {
                if (x <= NCells - rect.Width)
                {
                    rect.X = x;
                    for (int y = 0; y < NCells; y++)
                    {
                        if (y <= NCells - rect.Height)
                        {
                            bool found = true;
                            rect.Y = y;
                            DXHelper_Rectangle.ProcessCells(rect, NCells, (cx, cy) =>
                            {
                                // cx - x and cy - y turn grid coordinates back into the
                                // subregion's local mask coordinates.
                                if (!sb.Cells[cx - x, cy - y] || this[cx, cy].Equals(value))
                                {
                                    return true;
                                }
                                found = false;
                                return false;
                            });
                            if (found)
                            {
                                return rect;
                            }
                        }
                    }
                }
            }
            return null;
        }

        public Rectangle? FindBlockWithValue(Size size, T value)
        {
            return FindBlockWithValue(size, value, new Point());
        }

        /// <summary>
        /// Tries origins column by column and returns the first block of size whose cells all equal
        /// value. startingCell.Y restarts every column, not just the first, so origins with y below
        /// it are never tried. Blocks that would run past the grid edge are rejected.
        /// </summary>
        public Rectangle? FindBlockWithValue(Size size, T value, Point startingCell)
        {
            for (var x = startingCell.X; x < NCells; x++)
            {
                for (var y = startingCell.Y; y < NCells; y++)
                {
                    var fits = true;
                    // The inner break only leaves the j loop. The && fits condition is what then
                    // stops the i loop.
                    for (var i = x; i < x + size.Width && fits; i++)
                    {
                        if (i >= NCells)
                        {
                            fits = false;
                            break;
                        }
                        for (var j = y; j < y + size.Height; j++)
                        {
                            if (j >= NCells || !this[i, j].Equals(value))
                            {
                                fits = false;
                                break;
                            }
                        }
                    }
                    if (fits)
                    {
                        return new Rectangle(x, y, size.Width, size.Height);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds a new grid of the same size and copies the values over one cell at a time.
        /// </summary>
        public DXGridLayerEnum<T> Clone()
        {
            var grd = new DXGridLayerEnum<T>(NCells);
            for (var i = 0; i < NCells; i++)
            {
                for (var j = 0; j < NCells; j++)
                {
                    grd[i, j] = this[i, j];
                }
            }
            return grd;
        }

        /// <summary>
        /// For each matching cell not already in a found region, flood-fills its 4-connected
        /// neighbours and saves them as a subregion sized to their bounding box. Diagonal contact
        /// alone does not join two regions, so every matching cell ends up in exactly one region.
        /// listCells is reused, which is why it is cleared before each fill.
        /// </summary>
        public List<DXSubRegion> GetIndependentSubRegionsWithValue(T value)
        {
            var sbs = new List<DXSubRegion>();
            var listCells = new List<Point>();
            for (var x = 0; x < NCells; x++)
            {
                for (var y = 0; y < NCells; y++)
                {
                    if (this[x, y].Equals(value) && !sbs.Any(sb => sb.Contains(x, y)))
                    {
                        listCells.Clear();
                        listCells.Add(new Point(x, y));
                        IncludeAllNeighbourgs(value, new Point(x, y), listCells);
                        var sb = new DXSubRegion(DXHelper_Rectangle.RectContaining(listCells.ToArray()));
                        foreach (var cell in listCells)
                        {
                            sb.SetCell(cell.X, cell.Y, true);
                        }
                        sbs.Add(sb);
                    }
                }
            }
            return sbs;
        }

        /// <summary>
        /// Recursive depth-first fill that tries right, down, left and up. includedCells is both
        /// the result and the visited set. Because pt is a struct copy, moving it never changes
        /// cell.
        /// </summary>
        void IncludeAllNeighbourgs(T value, Point cell, List<Point> includedCells)
        {
            Point pt = cell;
            pt.X = cell.X + 1;
            pt.Y = cell.Y;
            if (!includedCells.Contains(pt) && HasCellValueSafe(pt, value)){
                includedCells.Add(pt);
                IncludeAllNeighbourgs(value, pt, includedCells);
            }
            pt.X = cell.X;
            pt.Y = cell.Y + 1;
            if (!includedCells.Contains(pt) && HasCellValueSafe(pt, value))
            {
                includedCells.Add(pt);
                IncludeAllNeighbourgs(value, pt, includedCells);
            }
            pt.X = cell.X - 1;
            pt.Y = cell.Y;
            if (!includedCells.Contains(pt) && HasCellValueSafe(pt, value))
            {
                includedCells.Add(pt);
                IncludeAllNeighbourgs(value, pt, includedCells);
            }
            pt.X = cell.X;
            pt.Y = cell.Y - 1;
            if (!includedCells.Contains(pt) && HasCellValueSafe(pt, value))
            {
                includedCells.Add(pt);
                IncludeAllNeighbourgs(value, pt, includedCells);
            }
        }
    }

    /// <summary>
    /// Shape mask stored in local coordinates. Cells[0,0] corresponds to grid cell (Area.X,
    /// Area.Y), and the array is Area.Width by Area.Height.
    /// </summary>
    public class DXSubRegion
    {
        public bool[,] Cells { get; set; }
        public Rectangle Area { get; set; }

        public DXSubRegion(Rectangle area)
        {
            Area = area;
            Cells = new bool[area.Width, area.Height];
        }

        /// <summary>
        /// Returns false outside Area instead of throwing. SetCell and GetCell do not check this
        /// and throw for cells outside the area.
        /// </summary>
        public bool Contains(int x, int y)
        {
            if (!Area.Contains(x, y))
            {
                return false;
            }
            return Cells[x - Area.X, y - Area.Y];
        }

        public void SetCell(int x, int y, bool value)
        {
            Cells[x - Area.X, y - Area.Y] = value;
        }

        public override string ToString()
        {
            return "SubRegion - " + Area.ToString();
        }

        public bool GetCell(int x, int y)
        {
            return Cells[x - Area.X, y - Area.Y];
        }
    }


    public class DXGridInt : DXGridLayerEnum<int>
    {
        public DXGridInt()
        {
        }

        public DXGridInt(int nCells, int defaultValue = 0) : base(nCells, defaultValue)
        {
        }

        /// <summary>
        /// Adds value to every cell of area with no clipping, so an area that reaches past the grid
        /// throws.
        /// </summary>
        public void Add(Rectangle area, int value)
        {
            for (var i = area.X; i < area.Right; i++)
            {
                for (var j = area.Y; j < area.Bottom; j++)
                {
                    Cells[i, j] += value;
                }
            }
        }
    }

    public class DXGridBool : DXGridLayerEnum<bool>
    {
        public DXGridBool()
        {
        }

        public DXGridBool(int nCells, bool defaultValue = false) : base(nCells, defaultValue)
        {
        }

        /// <summary>
        /// Hides the base Clone so the copy comes back as a DXGridBool. Through a base-typed
        /// reference, the base Clone runs instead.
        /// </summary>
        public new DXGridBool Clone()
        {
            var grid = new DXGridBool(NCells);
            for (var i = 0; i < NCells; i++)
            {
                for (var j = 0; j < NCells; j++)
                {
                    grid[i, j] = this[i, j];
                }
            }
            return grid;
        }
    }

    public static class DXNoyse
    {

        /// <summary>
        /// Zero or negative octaves take a single noise sample; a positive count uses the octave
        /// form.
        /// </summary>
        public static float GetSimplexNoyse(double x, double y, double z, int octaves = 0)
        {
            if (octaves <= 0)
            {
                return Noise.GetNoise(x, y, z);
            }
            return Noise.GetOctaveNoise(x, y, z, octaves);
        }

        /// <summary>
        /// Expects colorTable sorted by ascending key. An exact key returns its color, and f below
        /// the first key clamps to the first color. Between two keys the colors are blended by the
        /// fraction (f - previous) / (next - previous): keys 0 and 1 with f = 0.25 give 0.25. Above
        /// the last key the last color is returned, and an empty table throws from Last().
        /// </summary>
        public static Color GetColor(float f, List<KeyValuePair<float, Color>> colorTable)
        {
            // This default pair is only read when i > 0, and by then the loop has always replaced
            // it with the previous entry.
            KeyValuePair<float, Color> previous = new KeyValuePair<float, Color>();
            for (var i = 0; i < colorTable.Count; i++)
            {
                var c = colorTable[i];
                if (c.Key == f)
                {
                    return c.Value;
                }
                if (c.Key > f)
                {
                    if (i == 0)
                    {
                        return c.Value;
                    }
                    return DXHelper_Interpolator.Interpolate(previous.Value, c.Value, (f - previous.Key) / (c.Key - previous.Key));
                }
                previous = c;
            }
            return colorTable.Last().Value;
        }
    }
}
