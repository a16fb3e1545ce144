/*
 * Builds clipped, scrollable panels and a column-based list view on the DX GUI object tree.
 * DXMaskPanel scrolls one inner content object by moving that object's Y to the negative of the
 * scroll offset, and it sizes that object to its children's extent on each render.
 * DXScrollablePanel puts a mask panel beside a vertical scrollbar: the mask's scroll range goes to
 * the scrollbar, and scrollbar position, keys and the mouse wheel move the mask. DXListViewOld
 * keeps columns and rows as parallel lists, with one cell slot per column in each row. Before each
 * scene render it attaches unparented header and cell objects, and in OnRender it lays them out on
 * a fixed-height row grid and places the hover and selection bars.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CyvaNex.GUI
{
    public class DXMaskPanel : DXGUIObject
    {
        /// <summary>
        /// The inner object that holds every scrolled child; it is created in the constructor and
        /// never replaced, so Content is not null after construction.
        /// </summary>
        private DXObject _OContent;
        public DXObject Content
        {
            get
            {
                return _OContent;
            }
        }

        /// <summary>
        /// How far the content can scroll: content height minus visible height, floored at zero.
        /// For example, content 500 tall in a 200 tall panel gives 300, and content shorter than
        /// the panel gives 0.
        /// </summary>
        public float ScrollRangeY
        {
            get
            {
                return Math.Max(0, _OContent.Height - Height);
            }
        }

        /// <summary>
        /// The scroll offset as a positive number, stored as the negated Y of the content, so
        /// setting 120 moves the content up to Y = -120.
        /// </summary>
        public float PositionY
        {
            get
            {
                return -_OContent.Y;
            }
            set
            {
                _OContent.Y = -value;
            }
        }

        public DXMaskPanel()
        {
            Clip = true;
            _OContent = new DXGUIObject();
            _OContent.CanBeCliped = false;
            AddObject(_OContent);
        }

        /// <summary>
        /// Sizes the content object to the right and bottom edges of its furthest children,
        /// measured from the content origin; with no children it becomes 0 by 0. ScrollRangeY reads
        /// this size, so this must run before the range is read.
        /// </summary>
        public void Update()
        {
            float maxY = 0;
            float maxX = 0;
            foreach (var v in _OContent.Children)
            {
                maxX = Math.Max(maxX, v.Right);
                maxY = Math.Max(maxY, v.Bottom);
            }
            _OContent.Width = maxX;
            _OContent.Height = maxY;
        }

        protected override void OnRender()
        {
            Update();
        }
    }

    /// <summary>
    /// The scrollbar's Position is the single source of the scroll offset; key and wheel input
    /// change Position, and its PositionChanged handler moves the mask.
    /// </summary>
    public class DXScrollablePanel : DXGUIObject
    {
        private DXMaskPanel _MaskObject;
        private DXVerticalScrollbar _Scrollbar;

        /// <summary>
        /// Read as four insets: Location (X, Y) gives the left and top offsets, Width is subtracted
        /// as the right inset and Height as the bottom inset.
        /// </summary>
        private RectangleF _Margin;

        /// <summary>
        /// A multiplier applied to both the key steps and the wheel steps.
        /// </summary>
        public float WheelSrollingFactor { get; set; } = 1;

        /// <summary>
        /// When true, Update stretches every direct child of Content to the current mask width.
        /// </summary>
        public bool AutoSizeContentWidth { get; set; }

        public RectangleF Margin
        {
            get { return _Margin; }
            set
            {
                _Margin = value;
            }
        }

        public DXObject Content
        {
            get { return _MaskObject.Content; }
        }

        /// <summary>
        /// The width left for content after the scrollbar and the left and right insets; it uses
        /// the same formula that Update uses for the mask width.
        /// </summary>
        public float ContentWidth
        {
            get
            {
                return Width - _Scrollbar.Width - Margin.Left - Margin.Width;
            }
        }

        /// <summary>
        /// The lowest bottom edge among Content's children, or 0 when there are none; the raw
        /// _Children list is checked first, so Max never runs on an empty sequence.
        /// </summary>
        public float ContentBottomY
        {
            get
            {
                if (Content._Children == null || Content._Children.Count == 0)
                {
                    return 0;
                }
                return Content.Children.Max(o => o.Bottom);
            }
        }

        public DXVerticalScrollbar Scrollbar
        {
            get { return _Scrollbar; }
        }

        public DXScrollablePanel()
        {
            Image = DXImage.FromColor(Color.Transparent);
            Border = new DXShaderEffect_Border(Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels, DXShaderEffect_Border.TBorderType.Inside);
            _MaskObject = new DXMaskPanel();
            AddObject(_MaskObject);
            _Scrollbar = new DXVerticalScrollbar();
            _Scrollbar.PositionChanged += _Scrollbar_PositionChanged;

            MouseWheelInteractionEnabled = true;
            KeyboardInteractionEnabled = true;
            AddObject(_Scrollbar);
        }

        /// <summary>
        /// Wraps a single content object: it is placed at the content origin and given Content's
        /// current width, and AutoSizeContentWidth then keeps it matched to the mask width on each
        /// Update.
        /// </summary>
        public DXScrollablePanel(RectangleF area, DXObject content)
            : this()
        {
            Area = area;
            Content.AddObject(content);
            AutoSizeContentWidth = true;
            content.Location = new PointF(0, 0);
            content.Width = Content.Width;

            MouseWheelInteractionEnabled = true;
            KeyboardInteractionEnabled = true;
        }

        #region Scrollbar
        /// <summary>
        /// Copies the scrollbar position into the mask offset; this handler is the only path from
        /// the scrollbar to the content.
        /// </summary>
        void _Scrollbar_PositionChanged(DXVerticalScrollbar sb)
        {
            _MaskObject.PositionY = _Scrollbar.Position;
        }
        void _MaskObject_MaskLocationChanged(DXMaskObject obj)
        {
        }
        /// <summary>
        /// Up and Down move by 20 virtual units times the factor, and Prior and Next (page keys) by
        /// four times that. With ScreenVirtualUnit 1 and factor 1, Down adds 20 and Next adds 80.
        /// The method returns true to mark the key as handled and passes other keys to the base
        /// class.
        /// </summary>
        protected internal override bool OnKeyPressed(DXKeys key)
        {
            float step = 20;
            if (key == DXKeys.Up)
            {
                Scrollbar.Position -= DXScene.ScreenVirtualUnit * step * WheelSrollingFactor;
                return true;
            }
            if (key == DXKeys.Down)
            {
                Scrollbar.Position += DXScene.ScreenVirtualUnit * step * WheelSrollingFactor;
                return true;
            }
            if (key == DXKeys.Prior)
            {
                Scrollbar.Position -= DXScene.ScreenVirtualUnit * step * 4 * WheelSrollingFactor;
                return true;
            }
            if (key == DXKeys.Next)
            {
                Scrollbar.Position += DXScene.ScreenVirtualUnit * step * 4 * WheelSrollingFactor;
                return true;
            }
            return base.OnKeyPressed(key);
        }

        #endregion

        /// <summary>
        /// Order matters here: the mask gets its margin position and height, and its content size
        /// is refreshed before ScrollRangeY is read into the scrollbar range. The mask width is set
        /// after the range is computed.
        /// </summary>
        public void Update()
        {
            _MaskObject.Location = _Margin.Location;
            _Scrollbar.Right = Width;
            _Scrollbar.Height = Height;
            _MaskObject.Height = Height - _Margin.Y - _Margin.Height;
            _MaskObject.Update();
            _Scrollbar.Range = _MaskObject.ScrollRangeY;
            // A range of 1 or less hides the scrollbar, so tiny overflows show no scrollbar.
            _Scrollbar.Visible = _Scrollbar.Range > 1;
            _MaskObject.Width = Width - _Scrollbar.Width - _Margin.X - _Margin.Width;

            // The children are resized after the mask width is set so they take the new width; the
            // content size reflects their new widths only at the next Update.
            if (AutoSizeContentWidth)
            {
                foreach (var o in _MaskObject.Content.Children)
                {
                    o.Width = _MaskObject.Width;
                }
            }
        }

        protected override void OnRender()
        {
            Update();
        }

        /// <summary>
        /// The wheel delta is scaled by 0.2 and subtracted, so a positive delta scrolls toward the
        /// top. For example, delta 120 with unit 1 and factor 1 subtracts 24 from Position.
        /// </summary>
        protected internal override bool OnMouseWheel(float delta)
        {
            Scrollbar.Position -= delta * DXScene.ScreenVirtualUnit * 0.2f * WheelSrollingFactor;
            return true;
        }

        public void AddContentObject(DXObject o)
        {
            Content.AddObject(o);
        }

        /// <summary>
        /// Stacks the object below the current lowest child by setting its Y before adding it; its
        /// X is left unchanged.
        /// </summary>
        public void AddContentObjectToTheEnd(DXObject o)
        {
            o.Y = ContentBottomY;
            Content.AddObject(o);
        }
    }

    /// <summary>
    /// A header object plus a relative width weight; each column gets FactorWidth divided by the
    /// sum of all factors of the header width.
    /// </summary>
    public class DXListViewColumn
    {
        public float FactorWidth { get; set; }
        public DXObject Object { get; set; }

        public DXListViewColumn(DXObject obj, float factorWidth = 1)
        {
            FactorWidth = factorWidth;
            Object = obj;
        }
    }

    /// <summary>
    /// One object slot per column, in column order; a null slot leaves that cell empty.
    /// </summary>
    public class DXListViewRow
    {
        public List<DXObject> Objects { get; set; }

        public DXListViewRow()
        {
            Objects = new List<DXObject>();
        }
    }

    /// <summary>
    /// Rows have a fixed height and sit at index times DefaultRowHeight inside the rows panel
    /// content; a mouse position maps back to a row index by the same division.
    /// </summary>
    public class DXListViewOld : DXGUIObjectInteractive
    {
        public enum ActivationModeType
        {
            ActivateOnDoubleClick,
            ActivationOnClick
        }

        public DXMaskPanel RowsPanel
        {
            get { return _RowsPanel; }
            private set { _RowsPanel = value; }
        }

        /// <summary>
        /// Both events pass the list itself; handlers read SelectedIndex or Rows to find the row.
        /// </summary>
        public event Action<DXListViewOld> RowActivated;
        public event Action<DXListViewOld> SelectedItemChanged;

        public float ColumnsRowHeight { get; set; }
        public float DefaultRowHeight { get; set; }

        private DXVerticalScrollbar _VerticalScrollbar = new DXVerticalScrollbar();

        private DXMaskPanel _RowsPanel = new DXMaskPanel();
        private DXObject _ColumnsPanel = new DXGUIObject();

        public bool ColumnsRowVisible { get; set; }

        private List<DXListViewColumn> _Columns = new List<DXListViewColumn>();
        private List<DXListViewRow> _Rows = new List<DXListViewRow>();

        /// <summary>
        /// The hover and selection bars live inside the rows content, so they scroll with the rows;
        /// their negative Z values (-10 hover, -5 selection) order them against the cells.
        /// </summary>
        DXObject _OIluminator = new DXObject();
        DXObject _OSelector = new DXObject();

        /// <summary>
        /// -1 means no row.
        /// </summary>
        private Int32 _SelectedIndex = -1;
        private Int32 _IluminatedIndex = -1;

        public ActivationModeType ActivationMode { get; set; }

        public List<DXListViewRow> Rows { get { return _Rows; } }

        /// <summary>
        /// The setter raises SelectedItemChanged only when the value changes and does not
        /// range-check it; OnRender later clamps the field without raising the event.
        /// </summary>
        public Int32 SelectedIndex
        {
            get { return _SelectedIndex; }
            set
            {
                if (_SelectedIndex == value) { return; }
                _SelectedIndex = value;
                if (SelectedItemChanged != null)
                {
                    SelectedItemChanged(this);
                }
            }
        }
        /// <summary>
        /// Unlike SelectedIndex, changing this raises no event; OnRender reads it to place the
        /// hover bar.
        /// </summary>
        public Int32 IluminatedIndex
        {
            get { return _IluminatedIndex; }
            set
            {
                if (value == _IluminatedIndex)
                {
                    return;
                }
                _IluminatedIndex = value;
            }
        }

        public DXListViewOld()
        {
            Image = DXImage.FromColor(Color.Transparent);
            ColumnsRowHeight = 30;
            DefaultRowHeight = 30;
            ColumnsRowVisible = true;
            ActivationMode = ActivationModeType.ActivateOnDoubleClick;

            _RowsPanel.Image = DXImage.FromColor(Color.Transparent);
            _RowsPanel.Border = new DXShaderEffect_Border(Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels, DXShaderEffect_Border.TBorderType.Inside);
            _RowsPanel.MouseClickInteractionEnabled = true;
            // All row hit-testing goes through these rows panel handlers; the cells themselves get
            // no handlers here.
            _RowsPanel.MouseMove += _RowsPanel_MouseMove;
            _RowsPanel.MouseLeave += _RowsPanel_MouseLeave;
            _RowsPanel.MouseEnter += _RowsPanel_MouseEnter;
            _RowsPanel.MouseLeftDown += _RowsPanel_MouseLeftDown;
            _RowsPanel.MouseDoubleClick += _RowsPanel_MouseDoubleClick;

            _ColumnsPanel.Border = new DXShaderEffect_Border(Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels, DXShaderEffect_Border.TBorderType.Inside);
            _ColumnsPanel.Image = DXImage.FromColor(Color.Transparent);


            AddObject(_VerticalScrollbar);
            AddObject(_RowsPanel);
            AddObject(_ColumnsPanel);

            _VerticalScrollbar.PositionChanged += _VerticalScrollbar_PositionChanged;

            _OIluminator.Image = DXImage.FromColor(Color.FromArgb(64, Color.RoyalBlue));
            _OSelector.Image = DXImage.FromColor(Color.FromArgb(128, Color.RoyalBlue));
            _OIluminator.Z = -10;
            _OIluminator.Visible = false;
            _OSelector.Visible = false;
            _OIluminator.PixelVisibilityMode = DXObject.TPixelVisibilityMode.Invisible;
            _OSelector.PixelVisibilityMode = DXObject.TPixelVisibilityMode.Invisible;
            _OSelector.Z = -5;

            _RowsPanel.Content.AddObject(_OIluminator);
            _RowsPanel.Content.AddObject(_OSelector);
        }


        /// <summary>
        /// The index comes from the content-relative mouse Y, so the scroll offset is included. For
        /// example, Y 95 with row height 30 gives row 3. A click below the last row still sets
        /// SelectedIndex but activates nothing, and OnRender clamps it afterwards.
        /// </summary>
        private void _RowsPanel_MouseDoubleClick(DXObject obj)
        {
            if (!Enabled)
            {
                return;
            }
            SelectedIndex = (int)(_RowsPanel.Content.MousePosition.Y / DefaultRowHeight);
            if ((_SelectedIndex >= 0) && (_SelectedIndex < _Rows.Count) && (ActivationMode == ActivationModeType.ActivateOnDoubleClick) && (RowActivated != null))
            {
                RowActivated(this);
            }
        }

        /// <summary>
        /// Selection also happens here on press, so in double-click mode the row is already
        /// selected before the double-click handler runs.
        /// </summary>
        private void _RowsPanel_MouseLeftDown(DXObject obj)
        {
            if (!Enabled)
            {
                return;
            }
            SelectedIndex = (int)(_RowsPanel.Content.MousePosition.Y / DefaultRowHeight);
            if ((_SelectedIndex >= 0) && (_SelectedIndex < _Rows.Count) && (ActivationMode == ActivationModeType.ActivationOnClick) && (RowActivated != null))
            {
                RowActivated(this);
            }
        }

        private void _RowsPanel_MouseEnter(DXObject obj)
        {
            if (!Enabled)
            {
                return;
            }
            IluminatedIndex = (int)(_RowsPanel.Content.MousePosition.Y / DefaultRowHeight);
        }

        /// <summary>
        /// Writes the field directly instead of the property, so the hover bar hides at the next
        /// OnRender.
        /// </summary>
        private void _RowsPanel_MouseLeave(DXObject obj)
        {
            if (!Enabled)
            {
                return;
            }
            _IluminatedIndex = -1;
        }

        private void _RowsPanel_MouseMove(DXObject obj)
        {
            if (!Enabled)
            {
                return;
            }
            IluminatedIndex = (int)(_RowsPanel.Content.MousePosition.Y / DefaultRowHeight);
        }



        /// <summary>
        /// Keeps the rows panel offset equal to the scrollbar position.
        /// </summary>
        void _VerticalScrollbar_PositionChanged(DXVerticalScrollbar sb)
        {
            _RowsPanel.PositionY = _VerticalScrollbar.Position;
        }

        /// <summary>
        /// Appends a null slot to every existing row so each row keeps one slot per column.
        /// </summary>
        public void AddColumn(DXListViewColumn col)
        {
            _Columns.Add(col);
            foreach (var r in _Rows)
            {
                r.Objects.Add(null);
            }
        }

        /// <summary>
        /// Detaches each row's cell in that column and removes the slot, so the rows stay aligned
        /// with _Columns; unknown columns are ignored.
        /// </summary>
        public void DeleteColumn(DXListViewColumn col)
        {
            int index = _Columns.IndexOf(col);
            if (index < 0) { return; }
            _Columns.RemoveAt(index);
            foreach (var r in _Rows)
            {
                var robj = r.Objects[index];
                if (robj != null)
                {
                    robj.RemoveFromParent();
                }
                r.Objects.RemoveAt(index);
            }
        }

        /// <summary>
        /// Extra objects beyond the column count are dropped, and missing ones become null. With 3
        /// columns and 2 objects the row holds [a, b, null]. The objects are attached later by
        /// Scene_EventPreRender, not here.
        /// </summary>
        public DXListViewRow AddRow(params DXObject[] objects)
        {
            var row = new DXListViewRow();
            _Rows.Add(row);

            for (int i = 0; i < _Columns.Count; i++)
            {
                if (objects.Length > i)
                {
                    row.Objects.Add(objects[i]);
                }
                else
                {
                    row.Objects.Add(null);
                }
            }
            return row;
        }

        /// <summary>
        /// An index outside the row list makes the List indexer throw. Cells are detached before
        /// the row is removed, and rows below move up at the next OnRender.
        /// </summary>
        public void DeleteRow(int nRow)
        {
            var r = _Rows[nRow];
            for (int c = 0; c < _Columns.Count; c++)
            {
                var o = r.Objects[c];
                if (o != null) { o.RemoveFromParent(); }
            }
            _Rows.RemoveAt(nRow);
        }

        /// <summary>
        /// Rows not in the list are ignored.
        /// </summary>
        public void DeleteRow(DXListViewRow row)
        {
            int index = _Rows.IndexOf(row);
            if (index < 0) { return; }
            DeleteRow(index);
        }

        /// <summary>
        /// The pre-render hook is unsubscribed in OnSceneRemoved, so only the current scene drives
        /// attachment.
        /// </summary>
        protected override void OnSceneAdded()
        {
            Scene.EventPreRender += Scene_EventPreRender;
        }

        protected override void OnSceneRemoved()
        {
            Scene.EventPreRender -= Scene_EventPreRender;
        }

        /// <summary>
        /// Forces a layout without waiting for a frame: attach objects, size the content, lay out,
        /// then size the content again so it reflects the new cell positions.
        /// </summary>
        public void Update()
        {
            Scene_EventPreRender();
            _RowsPanel.Update();
            OnRender();
            _RowsPanel.Update();
        }

        /// <summary>
        /// Attaches each unparented header (when headers are visible) and each unparented cell to
        /// the matching panel; objects that already have a parent are left where they are. When
        /// headers are hidden, they are detached instead.
        /// </summary>
        void Scene_EventPreRender()
        {
            int nColumn = 0;
            foreach (DXListViewColumn c in _Columns)
            {
                if (ColumnsRowVisible)
                {
                    if (c.Object != null)
                    {
                        if (c.Object.Parent == null)
                        {
                            _ColumnsPanel.AddObject(c.Object);
                        }
                    }
                }
                else
                {
                    if (c.Object != null)
                    {
                        c.Object.RemoveFromParent();
                    }
                }

                float itemY = 0;
                foreach (DXListViewRow r in _Rows)
                {
                    DXObject o = r.Objects[nColumn];
                    if (o != null)
                    {
                        if (o.Parent == null)
                        {
                            _RowsPanel.Content.AddObject(o);
                        }
                    }
                    itemY += DefaultRowHeight;
                }
                nColumn++;
            }
        }

        protected override void OnRender()
        {
            // This uses the columns panel width from the previous OnRender, because
            // _ColumnsPanel.Width is assigned further down.
            _RowsPanel.Width = _ColumnsPanel.Width;

            _ColumnsPanel.Height = ColumnsRowHeight;
            _ColumnsPanel.Visible = ColumnsRowVisible;

            if (ColumnsRowVisible)
            {
                _RowsPanel.Y = _ColumnsPanel.Height;
                _RowsPanel.Height = Height - _ColumnsPanel.Height;
            }
            else
            {
                _RowsPanel.Y = 0;
                _RowsPanel.Height = Height;
            }

            _VerticalScrollbar.Right = Width;
            _VerticalScrollbar.Height = Height;

            // The range is based on row count times row height, not on the content size. For
            // example, 10 rows of 30 in a 200 tall panel give 100, which makes the scrollbar
            // visible.
            _VerticalScrollbar.Range = Math.Max(0, DefaultRowHeight * _Rows.Count - _RowsPanel.Height);
            _VerticalScrollbar.Visible = _VerticalScrollbar.Range > 0;
            _VerticalScrollbar.Enabled = Enabled;

            if (_VerticalScrollbar.Visible)
            {
                // The header width shrinks by the scrollbar width only while the scrollbar is
                // shown, and the column widths below are derived from it.
                _ColumnsPanel.Width = Width - _VerticalScrollbar.Width;
            }
            else
            {
                _ColumnsPanel.Width = Width;
            }

            int nColumn = 0;
            float x = 0;
            // The sum of all width weights; with no columns the loop below does not run.
            float sumFactorWidth = _Columns.SumFast(c => c.FactorWidth);

            Int32 c_total_count = 0;

            foreach (DXListViewColumn c in _Columns)
            {
                // For example, a width of 300 with factors 1 and 2 gives widths 100 and 200, and x
                // moves from 0 to 100 for the second column.
                float widthC = _ColumnsPanel.Width * c.FactorWidth / sumFactorWidth;
                if (ColumnsRowVisible)
                {
                    if (c.Object != null)
                    {
                        c.Object.X = x;
                        c.Object.Width = widthC;
                        c.Object.Height = ColumnsRowHeight;
                    }
                }
                else
                {
                    if (c.Object != null)
                    {
                        c.Object.RemoveFromParent();
                    }
                }

                float itemY = 0;
                // Each cell in this column gets the column's x and width, and a Y of its row index
                // times DefaultRowHeight.
                foreach (DXListViewRow r in _Rows)
                {
                    DXObject o = r.Objects[nColumn];
                    if (o != null)
                    {
                        o.X = x;
                        o.Y = itemY;
                        o.Width = widthC;
                        o.Height = DefaultRowHeight;
                    }

                    itemY += DefaultRowHeight;
                    c_total_count += 1;
                }
                nColumn++;
                x += widthC;
            }

            // Both indices are clamped to the range -1 to Count - 1 on their fields, so no change
            // event fires; with no rows both become -1.
            _SelectedIndex = DXMath.Limit(-1, _SelectedIndex, _Rows.Count - 1);
            // The bars span the full rows panel width and one row height, and they are shown only
            // while the list is enabled and the index is 0 or more.
            _OSelector.Width = _RowsPanel.Width;
            _OSelector.Height = DefaultRowHeight;
            if ((Enabled) && (_SelectedIndex >= 0))
            {
                _OSelector.Visible = true;
                _OSelector.Y = _SelectedIndex * DefaultRowHeight;
            }
            else
            {
                _OSelector.Visible = false;
            }

            _IluminatedIndex = DXMath.Limit(-1, _IluminatedIndex, _Rows.Count - 1);
            _OIluminator.Width = _RowsPanel.Width;
            _OIluminator.Height = DefaultRowHeight;
            if ((Enabled) && (_IluminatedIndex >= 0))
            {
                _OIluminator.Visible = true;
                _OIluminator.Y = _IluminatedIndex * DefaultRowHeight;
            }
            else
            {
                _OIluminator.Visible = false;
            }
        }
    }
}
