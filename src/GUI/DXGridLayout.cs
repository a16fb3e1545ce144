/*
 * Arranges DXObjects in a grid of columns and rows. Each Row holds one Cell per column, and
 * AddCol, AddRow, DeleteCol and DeleteRow keep that count in step because the layout indexes
 * row.Cells[c] for every column. On every scene pre-render, cell objects that have no parent are
 * attached to the grid as children. OnRender then sizes the columns and rows: DynamicGrow adds up
 * their sizes and resizes the grid, while Fixed splits the grid's current size by weights. It then
 * places each object inside its cell by alignment. The mouse index and area queries read the
 * positions stored by the last OnRender, and Update runs both steps at once.
 */
using System.Drawing;
using System.Collections.Generic;
using System;
using System.Linq;

namespace CyvaNex.GUI
{
    public class DXGridLayout : DXGUIObject
    {
        /// <summary>
        /// Shared instance that the constructor assigns to every new grid; replacing it only
        /// affects grids built afterwards.
        /// </summary>
        public static DXImage DefaultBackgroundImage = DXImage.FromColor(System.Drawing.Color.Transparent);
        public static DXShaderEffect_Border DefaultBorder = new DXShaderEffect_Border(System.Drawing.Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels, DXShaderEffect_Border.TBorderType.Frame);

        /// <summary>
        /// Values are distinct bits, but OnRender compares them with exact case labels, so a
        /// combined value matches no case and the object is left where it is.
        /// </summary>
        public enum TAlignment
        {
            TopLeft = 1 << 0, 
            TopCenter = 1 << 1, 
            TopRight = 1 << 2, 
            MiddleLeft = 1 << 4, 
            MiddleCenter = 1 << 5, 
            MiddleRight = 1 << 6,
            BottomLeft = 1 << 8, 
            BottomCenter = 1 << 9, 
            BottomRight = 1 << 10,
            Fill = 1 << 11,
        }
        /// <summary>
        /// Fixed divides the grid's current Width or Height among columns or rows; DynamicGrow sums
        /// their sizes and writes the total back to Width or Height.
        /// </summary>
        public enum TSize
        {
            Fixed,
            DynamicGrow,
        }

        /// <summary>
        /// A null setting falls back to the grid's defaults. Width is an absolute size under
        /// DynamicGrow but a relative weight under Fixed.
        /// </summary>
        public class Col : ICloneable
        {
            public TAlignment? Align { get; set; }
            public float? Width { get; set; }
            public bool? FitToContent { get; set; }

            /// <summary>
            /// Written by OnRender; until the first render these placeholders are what GetColArea
            /// and MouseColIndex see.
            /// </summary>
            internal float _ComputedWidth = 1.0f;
            internal float _ComputedX = 1.0f;

            public Col()
            {
            }

            public Col(TAlignment align)
            {
                this.Align = align;
            }

            public Col(TAlignment align, bool fitToContent)
            {
                this.Align = align;
                this.FitToContent = fitToContent;
            }

            public Col(TAlignment align, float width)
            {
                this.Align = align;
                this.Width = width;
            }

            /// <summary>
            /// Copies only the user settings; the computed width and position are left at their
            /// initial values.
            /// </summary>
            public object Clone()
            {
                var r = new Col()
                {
                    Align = this.Align,
                    Width = this.Width,
                    FitToContent = this.FitToContent
                };

                return r;
            }
        }
        public class Row
        {
            /// <summary>
            /// Replacing the list must keep exactly one cell per column, since OnRender indexes it
            /// for every column.
            /// </summary>
            public List<Cell> Cells { get { return _Cells; } set { _Cells = value; } }
            public TAlignment? Align { get; set; }
            public float? Height { get; set; }
            public bool? FitToContent { get; set; }

            /// <summary>
            /// Written by OnRender; MouseRowIndex and GetRowArea depend on them.
            /// </summary>
            internal float _ComputedHeight = 1.0f;
            internal float _ComputedY = 1.0f;

            private List<Cell> _Cells = new List<Cell>();

            public Row()
            {
            }

            public Row(TAlignment align)
            {
                this.Align = align;
            }

            public Row(TAlignment align, bool fitToContent)
            {
                this.Align = align;
                this.FitToContent = fitToContent;
            }

            public Row(TAlignment align, float height)
            {
                this.Align = align;
                this.Height = height;
            }
        }
        public class Cell
        {
            public TAlignment? Align { get; set; }

            public DXObject Object
            {
                get { return _Object; }
                // Assigning a different object detaches the previous one from its parent; the new
                // object is attached on the next pre-render, not here.
                set 
                {
                    if (_Object != null && value != _Object)
                        _Object.RemoveFromParent();

                    _Object = value; 
                }
            }

            internal System.Drawing.RectangleF _ComputedArea;

            private DXObject _Object;

            public Cell()
            {
            }

            /// <summary>
            /// Sets the field directly, so the detach logic of the setter is skipped (a new cell
            /// has nothing to detach).
            /// </summary>
            public Cell(DXObject o)
            {
                _Object = o;
            }
        }

        /// <summary>
        /// The internal setters swap the whole list without adjusting any row's cells.
        /// </summary>
        internal List<Col> Cols {
            get { return _Cols; }
            set { _Cols = value; }
        }
        internal List<Row> Rows
        {
            get { return _Rows; }
            set { _Rows = value; }
        }
        private List<Col> _Cols = new List<Col>();
        private List<Row> _Rows = new List<Row>();

        /// <summary>
        /// These defaults apply only where the Col, Row or Cell value is null.
        /// </summary>
        public TAlignment DefaultAlign { get; set; }
        public SizeF DefaultCellSpacing { get; set; }
        /// <summary>
        /// Used as four margins: X is left, Y is top, Width is right and Height is bottom, as the
        /// area and layout math subtract them that way.
        /// </summary>
        public RectangleF GridMargin { get; set; }
        public float DefaultColWidth { get; set; }
        public float DefaultRowHeight { get; set; }
        public bool DefaultRowFitToContent { get; set; }
        public bool DefaultColFitToContent { get; set; }
        public TSize WidthAutoSize { get; set; }
        public TSize HeightAutoSize { get; set; }

        /// <summary>
        /// Column index comes first; out-of-range indices throw from the list indexer, unlike
        /// GetCellArea.
        /// </summary>
        public Cell this[int nCol, int nRow]
        {
            get { return _Rows[nRow].Cells[nCol]; }
        }

        public int NRows
        {
            get { return _Rows.Count; }
        }
        public int NCols
        {
            get { return _Cols.Count; }
        }
        public Row FirstRow
        {
            get 
            {
                if (_Rows.Count <= 0) return null;
                return _Rows[0];
            }
        }
        public Col FirstCol
        {
            get
            {
                if (_Cols.Count <= 0) return null;
                return _Cols[0];
            }
        }
        public Row LastRow
        {
            get
            {
                if (_Rows.Count <= 0) return null;
                return _Rows[_Rows.Count - 1];
            }
        }
        public Col LastCol
        {
            get 
            {
                if (_Cols.Count <= 0) return null;
                return _Cols[_Cols.Count - 1];
            }
        }

        /// <summary>
        /// Returns -1 when the mouse is outside the grid. Otherwise it returns the last column
        /// whose computed start is at or left of the mouse, so spacing between columns counts
        /// toward the left one. Example: starts 0, 100, 200 and mouse X 150 stop at column 2 (150
        /// &lt; 200) and return 1. With no columns it also returns -1.
        /// </summary>
        public int MouseColIndex
        {
            get
            {
                if (!IsMouseOverOwnArea) return -1;

                float mousePosX = this.MousePosition.X;

                for (int nCol = 1; nCol < _Cols.Count; nCol++)
                {
                    var c = _Cols[nCol];
                    if (mousePosX < c._ComputedX)
                    {
                        return nCol - 1;
                    }
                }

                return _Cols.Count - 1;
            }
        }
        /// <summary>
        /// Same scan as MouseColIndex, over row starts and the mouse Y.
        /// </summary>
        public int MouseRowIndex
        {
            get
            {
                if (!IsMouseOverOwnArea) return -1;

                float mousePosY = this.MousePosition.Y;

                for (int nRow = 1; nRow < _Rows.Count; nRow++)
                {
                    var r = _Rows[nRow];
                    if (mousePosY < r._ComputedY)
                    {
                        return nRow - 1;
                    }
                }

                return _Rows.Count - 1;
            }
        }

        public System.Drawing.Point MouseCellIndex
        {
            get
            {
                // X holds the column index and Y the row index, each -1 when the mouse is outside.
                return new System.Drawing.Point(this.MouseColIndex, this.MouseRowIndex);
            }
        }

        /// <summary>
        /// Two equal-weight columns under Fixed width, so each gets half the inner width. The first
        /// column is right-aligned against the second, left-aligned one, and the height grows with
        /// the rows.
        /// </summary>
        public static DXGridLayout NewFormLayout(float width, int nRows = 0, bool fitToContent = false)
        {
            DXGridLayout gl = new DXGridLayout(nRows, 2);

            gl.Width = width;

            // A weight here: with Width 400, no margins or spacing, the weights sum to 1.0 and
            // each column gets 400 × 0.5 / 1.0 = 200.
            gl._Cols[0].Width = 0.5f;
            gl._Cols[0].Align = DXGridLayout.TAlignment.TopRight; 
            gl._Cols[1].Width = 0.5f;
            gl._Cols[1].Align = DXGridLayout.TAlignment.TopLeft;
            gl.WidthAutoSize = TSize.Fixed;
            gl.HeightAutoSize = TSize.DynamicGrow;

            // Only sets the grid default; row heights then follow the tallest object in each row.
            if (fitToContent)
            {
                gl.DefaultRowFitToContent = true;  
            }

            return gl;
        }

        /// <summary>
        /// One column filling the fixed width; rows stack downward and the height grows.
        /// </summary>
        public static DXGridLayout NewVerticalFlowLayout(float width, int nRows = 0, bool fitToContent = false)
        {
            DXGridLayout gl = new DXGridLayout(nRows, 1);

            gl.Width = width;

            gl._Cols[0].Width = 1.0f;
            gl._Cols[0].Align = DXGridLayout.TAlignment.Fill;
            gl.WidthAutoSize = TSize.Fixed;
            gl.HeightAutoSize = TSize.DynamicGrow;

            if (fitToContent)
            {
                gl.DefaultRowFitToContent = true;
            }

            return gl;
        }

        /// <summary>
        /// One row filling the fixed height; columns extend rightward and the width grows.
        /// </summary>
        public static DXGridLayout NewHorizontalFlowLayout(float height, int nCols = 0, bool fitToContent = false)
        {
            DXGridLayout gl = new DXGridLayout(1, nCols);

            gl.Height = height;

            gl._Rows[0].Height = 1.0f;
            gl._Rows[0].Align = DXGridLayout.TAlignment.Fill;
            gl.WidthAutoSize = TSize.DynamicGrow;
            gl.HeightAutoSize = TSize.Fixed;

            if (fitToContent)
            {
                gl.DefaultColFitToContent = true;
            }

            return gl;
        }

        /// <summary>
        /// DefaultColWidth 100 and DefaultRowHeight 30 are only used when DynamicGrow sizes a
        /// column or row with no Width or Height.
        /// </summary>
        public DXGridLayout(int nRows = 0, int nCols = 0)
        {
            this.Image = DXGridLayout.DefaultBackgroundImage;
            this.Border = DXGridLayout.DefaultBorder; 

            this.DefaultAlign = DXGridLayout.TAlignment.MiddleCenter;
            this.DefaultCellSpacing = new SizeF(0.0f, 0.0f);
            this.GridMargin = new System.Drawing.RectangleF(0.0f, 0.0f, 0.0f, 0.0f);
            this.DefaultColWidth = 100;
            this.DefaultRowHeight = 30;
            this.WidthAutoSize = TSize.DynamicGrow;
            this.HeightAutoSize = TSize.DynamicGrow;

            Init(nRows, nCols);
        }
        
        /// <summary>
        /// Drops any existing rows and columns before building empty cells for the new size.
        /// </summary>
        public void Init(int nRows, int nCols)
        {
            this.Clear();

            for (int i = 0; i < nCols; i++)
                this.AddCol();

            for (int i = 0; i < nRows; i++)
                this.AddRow();                      
        }

        /// <summary>
        /// Only empties the lists; objects already attached as children are not detached.
        /// </summary>
        public void Clear()
        {
            _Rows.Clear();
            _Cols.Clear();
        }
            
        /// <summary>
        /// The i-th object goes into row i of the new column; extra objects are ignored and missing
        /// ones leave empty cells.
        /// </summary>
        public Col AddCol(params DXObject[] objects)
        {
            return AddCol(new Col(), objects);
        }
        public Col AddCol(Col col, params DXObject[] objects)
        {
            _Cols.Add(col);

            for (int i = 0; i < _Rows.Count; i++)
            {
                if (objects != null && objects.Length > i)
                    _Rows[i].Cells.Add(new Cell(objects[i]));
                else
                    _Rows[i].Cells.Add(new Cell());
            }

            return col;
        }
   
        public Row AddRow(params DXObject[] objects)
        {
            return this.AddRow(new Row(), objects);
        }

        /// <summary>
        /// Cells are appended to the given row's own list, one per current column, before the row
        /// joins the grid.
        /// </summary>
        public Row AddRow(Row row, params DXObject[] objects)
        {
            for (int i = 0; i < _Cols.Count; i++)
            {
                if (objects != null && objects.Length > i)
                    row.Cells.Add(new Cell(objects[i]));
                else
                    row.Cells.Add(new Cell());
            }
            _Rows.Add(row);               
            return row;
        }

        /// <summary>
        /// Takes a row instance rather than an index, and calls RemoveFromScene on its objects,
        /// whereas DeleteRow calls RemoveFromParent.
        /// </summary>
        public void RemoveRow(Row row)
        {
            foreach (var cell in row.Cells)
            {
                cell.Object?.RemoveFromScene();
            }

            this.Rows.Remove(row);
        }

        /// <summary>
        /// Out-of-range indices are ignored. The column is removed, then each row's cell at that
        /// index, after its object is detached.
        /// </summary>
        public void DeleteCol(int nCol)
        {
            if (nCol < 0 || nCol >= _Cols.Count)
                return;

            _Cols.RemoveAt(nCol);

            for (int r = 0; r < _Rows.Count; r++)
            {
                var o = _Rows[r].Cells[nCol].Object;
                if (o != null)
                    o.RemoveFromParent();

                _Rows[r].Cells.RemoveAt(nCol);
            }
        }

        /// <summary>
        /// Out-of-range indices are ignored; the row's objects are detached before the row is
        /// removed.
        /// </summary>
        public void DeleteRow(int nRow)
        {
            if (nRow < 0 || nRow >= _Rows.Count)
                return;

            for (int c = 0; c < _Cols.Count; c++)
            {
                var o = _Rows[nRow].Cells[c].Object;
                if (o != null)
                    o.RemoveFromParent();
            }

            _Rows.RemoveAt(nRow);
        }

        /// <summary>
        /// Returns null instead of throwing when the index is out of range; GetCol does the same.
        /// </summary>
        public Row GetRow(int nRow)
        {
            if (nRow < 0 || nRow >= _Rows.Count)
                return null;

            return _Rows[nRow];
        }

        public Col GetCol(int nCol)
        {
            if (nCol < 0 || nCol >= _Cols.Count)
                return null;

            return _Cols[nCol];
        }

        /// <summary>
        /// Spans the inner width between the left and right margins and uses the row's top and
        /// height from the last render; an invalid index gives an empty rectangle.
        /// </summary>
        public RectangleF GetRowArea(int nRow)
        {
            if (nRow < 0 || nRow >= _Rows.Count)
                return Rectangle.Empty;

            var r = _Rows[nRow];

            float x = this.GridMargin.X;
            float y = r._ComputedY;
            float w = this.Width - this.GridMargin.X - this.GridMargin.Width;
            float h = r._ComputedHeight;

            return new RectangleF(x, y, w, h);
        }
        
        /// <summary>
        /// Spans the inner height between the top and bottom margins and uses the column's start
        /// and width from the last render.
        /// </summary>
        public RectangleF GetColArea(int nCol)
        {
            if (nCol < 0 || nCol >= _Cols.Count)
                return Rectangle.Empty;

            var c = _Cols[nCol];

            float x = c._ComputedX;
            float y = this.GridMargin.Y;
            float w = c._ComputedWidth;
            float h = this.Height - this.GridMargin.Y - this.GridMargin.Height;

            return new RectangleF(x, y, w, h);
        }

        /// <summary>
        /// Returns the cell rectangle stored by the last OnRender, or an empty rectangle if either
        /// index is invalid.
        /// </summary>
        public RectangleF GetCellArea(int nCol, int nRow)
        {
            if (nRow < 0 || nRow >= _Rows.Count)
                return Rectangle.Empty;

            var r = _Rows[nRow];
            if (nCol < 0 || nCol >= _Cols.Count)
                return Rectangle.Empty;

            return r.Cells[nCol]._ComputedArea;
        }

        /// <summary>
        /// Subscribing here makes every pre-render attach cell objects that were set since the last
        /// frame.
        /// </summary>
        protected override void OnSceneAdded()
        {
            this.Scene.EventPreRender += this.Scene_EventPreRender;
        }

        /// <summary>
        /// Detaches the same handler that OnSceneAdded registered.
        /// </summary>
        protected override void OnSceneRemoved()
        {
            this.Scene.EventPreRender -= this.Scene_EventPreRender;
        }

        /// <summary>
        /// Attaches pending objects and runs the layout immediately, so sizes and cell areas can be
        /// read before the next scene render.
        /// </summary>
        public void Update()
        {
            this.Scene_EventPreRender();
            this.OnRender();
        }

        /// <summary>
        /// Objects already parented elsewhere are skipped; only parentless ones become children of
        /// this grid.
        /// </summary>
        private void Scene_EventPreRender()
        {
            for (int r = 0; r < _Rows.Count; r++)
            {
                var cells = _Rows[r].Cells;

                for (int c = 0; c < _Cols.Count; c++)
                {
                    var o = cells[c].Object;
                    if (o != null && o.Parent == null)
                        this.AddObject(o);
                }
            }
        }

        /// <summary>
        /// Runs three passes in order: column widths, then row heights, then positions and object
        /// placement, which depend on the first two.
        /// </summary>
        protected override void OnRender()
        {
            float x, y;

            // Example: margins 5 left and right, spacing 4, and columns of Width null and 50 give
            // 5 + 100 + 4 + 50 + 5 = 164, which becomes the grid Width.
            if (this.WidthAutoSize == TSize.DynamicGrow)
            {
                x = this.GridMargin.X;
                for (int c = 0; c < _Cols.Count; c++)
                {
                    var col = _Cols[c];

                    if (c > 0)
                        x += this.DefaultCellSpacing.Width;

                    float width = col.Width ?? this.DefaultColWidth;
                    // Fit-to-content ignores Width and takes the widest object in the column, with
                    // empty cells counting 0. A column FitToContent of false cannot switch off a
                    // true DefaultColFitToContent.
                    if (col.FitToContent == true || this.DefaultColFitToContent)
                    {
                        width = 0.0f;

                        for (int r = 0; r < _Rows.Count; r++)
                        {
                            var row = _Rows[r];
                            var o = row.Cells[c].Object;

                            width = Math.Max(width, o != null ? o.Width : 0.0f);
                        }
                    }

                    x += width;
                    col._ComputedWidth = width;
                }
                x += this.GridMargin.Width;

                // The grid's own width changes on every render in this mode.
                this.Width = x;
            }
            else if (this.WidthAutoSize == TSize.Fixed)
            {
                float minWidth = 0.0f;
                
                // Inner width minus the gaps between columns, clamped at zero. Fixed mode ignores
                // FitToContent and DefaultColWidth.
                float totalWidth = Math.Max(minWidth, this.Width - this.GridMargin.X - this.GridMargin.Width - (_Cols.Count - 1) * this.DefaultCellSpacing.Width);
                // Sums the weights: a null Width counts 1 and negative widths count 0. Example:
                // Width 300, no margins, weights null and 2.0 give 1 + 2 = 3, so the columns get
                // 100 and 200.
                float nWidthAuto = 0.0f;

                for(int c = 0; c < _Cols.Count; c++)
                {
                    var col = _Cols[c];
                    if (col.Width == null)
                        nWidthAuto++;
                    else
                        nWidthAuto += Math.Max(0.0f, col.Width.Value);
                }

                for (int c = 0; c < _Cols.Count; c++)
                {
                    var col = _Cols[c];
                    if (col.Width == null)
                        col._ComputedWidth = totalWidth * 1.0f / nWidthAuto;
                    else
                        col._ComputedWidth = totalWidth * Math.Max(0.0f, col.Width.Value) / nWidthAuto;
                }
            }

            // Mirrors the width pass for rows, setting Height when growing.
            if (this.HeightAutoSize == TSize.DynamicGrow)
            {
                y = this.GridMargin.Y;
                for (int r = 0; r < _Rows.Count; r++)
                {
                    var row = _Rows[r];

                    if (r > 0)
                        y += this.DefaultCellSpacing.Height;

                    float height = row.Height ?? this.DefaultRowHeight;

                    // As with columns, a row FitToContent of false cannot override a true
                    // DefaultRowFitToContent.
                    if (row.FitToContent == true || this.DefaultRowFitToContent)
                    {
                        height = 0.0f;

                        for (int c = 0; c < _Cols.Count; c++)
                        {                            
                            var o = row.Cells[c].Object;

                            height = Math.Max(height, o != null ? o.Height : 0.0f);
                        }
                    }

                    y += height;
                    row._ComputedHeight = height;
                }
                y += this.GridMargin.Height;

                this.Height = y;
            }
            else if (this.HeightAutoSize == TSize.Fixed)
            {
                float minHeight = 0.0f;

                // Inner height minus the gaps between rows, clamped at zero; rows are then
                // weighted like columns.
                float totalHeight = Math.Max(minHeight, this.Height - this.GridMargin.Y - this.GridMargin.Height - (_Rows.Count - 1) * this.DefaultCellSpacing.Height);
                float nHeightAuto = 0.0f;

                for (int r = 0; r < _Rows.Count; r++)
                {
                    var row = _Rows[r];
                    if (row.Height == null)
                        nHeightAuto++;
                    else
                        nHeightAuto += Math.Max(0.0f, row.Height.Value);
                }

                for (int r = 0; r < _Rows.Count; r++)
                {
                    var row = _Rows[r];
                    if (row.Height == null)
                        row._ComputedHeight = totalHeight * 1.0f / nHeightAuto;
                    else
                        row._ComputedHeight = totalHeight * Math.Max(0.0f, row.Height.Value) / nHeightAuto;
                }
            }

            // Column starts are recomputed for every row but come out the same each time, because
            // widths do not change within the pass.
            x = this.GridMargin.X;
            y = this.GridMargin.Y;
            for (int r = 0; r < _Rows.Count; r++)
            {
                if (r > 0)
                    y += this.DefaultCellSpacing.Height;

                x = this.GridMargin.X;

                var row = _Rows[r];

                row._ComputedY = y;
                y += row._ComputedHeight;

                for (int c = 0; c < _Cols.Count; c++)
                {
                    var cell = row.Cells[c];

                    var col = _Cols[c];

                    if (c > 0)
                        x += this.DefaultCellSpacing.Width;

                    col._ComputedX = x;
                    x += col._ComputedWidth;

                    // _ComputedArea is a struct field, so its members can be set in place through
                    // the cell reference.
                    cell._ComputedArea.X = col._ComputedX;
                    cell._ComputedArea.Y = row._ComputedY;
                    cell._ComputedArea.Width = col._ComputedWidth;
                    cell._ComputedArea.Height = row._ComputedHeight;

                    if (cell.Object != null)
                    {
                        // Precedence is cell, then row, then column, then DefaultAlign.
                        DXGridLayout.TAlignment align = this.DefaultAlign;
                        if (cell.Align != null)
                            align = cell.Align.Value;
                        else if (row.Align != null)
                            align = row.Align.Value;
                        else if (col.Align != null)
                            align = col.Align.Value;

                        // Fill sets the whole Area and resizes the object; the other cases only
                        // move it, keeping its size even when it is larger than the cell.
                        switch (align)
                        {
                            case DXGridLayout.TAlignment.Fill:
                                cell.Object.Area = cell._ComputedArea;
                                break;
                            case DXGridLayout.TAlignment.TopLeft:
                                cell.Object.X = cell._ComputedArea.X;
                                cell.Object.Y = cell._ComputedArea.Y;
                                break;
                            case DXGridLayout.TAlignment.TopCenter:
                                cell.Object.CenterX = cell._ComputedArea.GetCenter().X;
                                cell.Object.Y = cell._ComputedArea.Y;
                                break;
                            case DXGridLayout.TAlignment.TopRight:
                                cell.Object.Right = cell._ComputedArea.Right;
                                cell.Object.Y = cell._ComputedArea.Y;
                                break;
                            case DXGridLayout.TAlignment.BottomLeft:
                                cell.Object.X = cell._ComputedArea.X;
                                cell.Object.Bottom = cell._ComputedArea.Bottom;
                                break;
                            case DXGridLayout.TAlignment.BottomCenter:
                                cell.Object.CenterX = cell._ComputedArea.GetCenter().X;
                                cell.Object.Bottom = cell._ComputedArea.Bottom;
                                break;
                            case DXGridLayout.TAlignment.BottomRight:
                                cell.Object.Right = cell._ComputedArea.Right;
                                cell.Object.Bottom = cell._ComputedArea.Bottom;
                                break;
                            case DXGridLayout.TAlignment.MiddleLeft:
                                cell.Object.X = cell._ComputedArea.X;
                                cell.Object.CenterY = cell._ComputedArea.GetCenter().Y;
                                break;
                            case DXGridLayout.TAlignment.MiddleCenter:
                                cell.Object.Center = cell._ComputedArea.GetCenter();
                                break;
                            case DXGridLayout.TAlignment.MiddleRight:
                                cell.Object.Right = cell._ComputedArea.Right;
                                cell.Object.CenterY = cell._ComputedArea.GetCenter().Y;
                                break;
                        }
                    }
                }
            }
        }


    }
}
