/*
 * A scrollable list built from two grid layouts with matching columns: _GridCols holds the one
 * header row, _GridRows holds the data rows inside a masked panel that the vertical scrollbar
 * shifts. Mouse handlers on that panel turn the pointer into a row index to track the lit row and
 * the selected row, and raise RowActivated on click or double-click according to ActivationMode.
 * OnRender lays out header, panel and scrollbar, clamps both indices to the row count and moves
 * the selector and illuminator overlays onto their rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CyvaNex.GUI
{
	public class DXListView : DXGUIObjectInteractive
	{
		public enum ActivationModeType
		{
			ActivateOnDoubleClick,
			ActivationOnClick
		}

		private DXVerticalScrollbar _VerticalScrollbar = new DXVerticalScrollbar();
		private DXMaskPanel _RowsPanel = new DXMaskPanel();
		private DXGridLayout _GridRows = new DXGridLayout(0, 0);
		private DXGridLayout _GridCols = new DXGridLayout(0, 0);
		private DXObject _OIluminator = new DXObject();
		private DXObject _OSelector = new DXObject();
		/// <summary>
		/// -1 means no selected row; _IluminatedIndex uses -1 for no lit row.
		/// </summary>
		private int _SelectedIndex = -1;
		private int _IluminatedIndex = -1;

		public DXVerticalScrollbar VerticalScrollbar
		{
			get { return (_VerticalScrollbar); }
		}
		public DXGridLayout GridRows
		{
			get
			{
				return (_GridRows);
			}
		}

		public DXGridLayout GridCols
		{
			get
			{
				return (_GridCols);
			}
		}

		public List<DXGridLayout.Row> Rows
		{
			get { return (_GridRows.Rows); }
		}

		/// <summary>
		/// These are the data grid's columns; the header's own copies are in ColsInHeader.
		/// </summary>
		public List<DXGridLayout.Col> Cols
		{
			get { return (_GridRows.Cols); }
		}

		public List<DXGridLayout.Col> ColsInHeader
		{
			get { return (_GridCols.Cols); }
		}

		public event Action<DXListView> RowActivated;
		public event Action<DXListView> SelectedItemChanged;

		public DXMaskPanel RowsPanel
		{
			get
			{
				return (_RowsPanel);
			}
			private set
			{
				_RowsPanel = value;
			}
		}

		public bool ColumnsRowVisible { get; set; }
		public ActivationModeType ActivationMode { get; set; }
		public float ColumnsRowHeight { get; set; }

		public DXListView()
		{
			Image = DXImage.FromColor(Color.Transparent);
			Border = new DXShaderEffect_Border(Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels, DXShaderEffect_Border.TBorderType.Outside);

			ColumnsRowHeight = 30.0f;
			ColumnsRowVisible = true;
			ActivationMode = ActivationModeType.ActivateOnDoubleClick;

			_RowsPanel.Image = DXImage.FromColor(Color.Transparent);
			_RowsPanel.MouseClickInteractionEnabled = true;
			_RowsPanel.MouseMove += _RowsPanel_MouseMove;
			_RowsPanel.MouseLeave += _RowsPanel_MouseLeave;
			_RowsPanel.MouseEnter += _RowsPanel_MouseEnter;
			_RowsPanel.MouseLeftDown += _RowsPanel_MouseLeftDown;
			_RowsPanel.MouseDoubleClick += _RowsPanel_MouseDoubleClick;

			AddObject(_VerticalScrollbar);
			AddObject(_RowsPanel);
			AddObject(_GridCols);

			// The row grid sits in the mask panel's content, so moving the panel's PositionY
			// scrolls it under the mask.
			_RowsPanel.Content.AddObject(_GridRows);

			_VerticalScrollbar.PositionChanged += _VerticalScrollbar_PositionChanged;

			// The illuminator is a lighter overlay than the selector; both live in the row grid
			// and are placed over row areas in OnRender, the illuminator at Z -10 and the selector
			// at -5.
			OIluminator.Image = DXImage.FromColor(Color.FromArgb(64, Color.RoyalBlue));
			_OSelector.Image = DXImage.FromColor(Color.FromArgb(128, Color.RoyalBlue));
			OIluminator.Z = -10;
			OIluminator.Visible = false;
			_OSelector.Visible = false;
			OIluminator.PixelVisibilityMode = TPixelVisibilityMode.Invisible;
			_OSelector.PixelVisibilityMode = TPixelVisibilityMode.Invisible;
			_OSelector.Z = -5;
			_GridRows.AddObject(OIluminator);
			_GridRows.AddObject(_OSelector);

			// The header grid gets its one row now so AddColumn(DXObject) can put the header
			// object into FirstRow's last cell.
			_GridCols.AddRow();
			_GridCols.WidthAutoSize = DXGridLayout.TSize.Fixed;
			_GridCols.HeightAutoSize = DXGridLayout.TSize.Fixed;
			_GridCols.DefaultColFitToContent = false;
			_GridCols.Border = null;
			_GridCols.DefaultAlign = DXGridLayout.TAlignment.Fill;
			_GridCols.GridMargin = new RectangleF(1, 1, 1, 1);

			_GridRows.WidthAutoSize = DXGridLayout.TSize.Fixed;
			// The row grid grows in height with its rows; OnRender takes the scroll range from
			// that height.
			_GridRows.HeightAutoSize = DXGridLayout.TSize.DynamicGrow;
			_GridRows.DefaultColFitToContent = false;
			_GridRows.DefaultRowFitToContent = false;
			_GridRows.Border = null;
			_GridRows.DefaultAlign = DXGridLayout.TAlignment.Fill;
			_GridRows.GridMargin = new RectangleF(1, 1, 1, 1);

			MouseWheelInteractionEnabled = true;
		}

		private void _RowsPanel_MouseDoubleClick(DXObject obj)
		{
			if (Enabled == false)
				return;
			int nRow = _GridRows.MouseRowIndex;
			if (nRow < 0)
				return;
			// The setter raises SelectedItemChanged only on a change; the event fires only in the
			// mode chosen by ActivationMode.
			SelectedIndex = nRow;
			if (_SelectedIndex >= 0 && _SelectedIndex < _GridRows.Rows.Count)
				if (ActivationMode == ActivationModeType.ActivateOnDoubleClick)
					if (RowActivated != null)
						RowActivated(this);
		}

		private void _RowsPanel_MouseLeftDown(DXObject obj)
		{
			if (Enabled == false)
				return;
			int nRow = _GridRows.MouseRowIndex;
			if (nRow < 0)
				return;
			SelectedIndex = nRow;
			if (_SelectedIndex >= 0 && _SelectedIndex < _GridRows.Rows.Count)
				if (ActivationMode == ActivationModeType.ActivationOnClick)
					if (RowActivated != null)
						RowActivated(this);
		}

		private void _RowsPanel_MouseEnter(DXObject obj)
		{
			if (Enabled == false)
				return;
			int nRow = _GridRows.MouseRowIndex;
			if (nRow < 0)
			{
				IluminatedIndex = -1;
				return;
			}
			IluminatedIndex = nRow;
		}

		private void _RowsPanel_MouseLeave(DXObject obj)
		{
			if (Enabled == false)
				return;
			// Written to the field directly, bypassing the property.
			_IluminatedIndex = -1;
		}

		private void _RowsPanel_MouseMove(DXObject obj)
		{
			if (Enabled == false)
				return;
			int nRow = _GridRows.MouseRowIndex;
			if (nRow < 0)
			{
				IluminatedIndex = -1;
				return;
			}
			IluminatedIndex = nRow;
		}

		private void _VerticalScrollbar_PositionChanged(DXVerticalScrollbar sb)
		{
			// The scrollbar position is used as the panel's vertical offset.
			_RowsPanel.PositionY = _VerticalScrollbar.Position;
		}

		public void AddColumn(DXObject o)
		{
			DXGridLayout.Col Col = new DXGridLayout.Col();
			AddColumn(Col);
			_GridCols.FirstRow.Cells.Last().Object = o;
		}

		public void AddColumn(DXGridLayout.Col col)
		{
			_GridRows.AddCol(col);
			_GridCols.AddCol(col.Clone() as DXGridLayout.Col);
		}

		public void DeleteColumn(DXGridLayout.Col col)
		{
			int nIndex = _GridRows.Cols.IndexOf(col);
			if (nIndex < 0)
				return;
			_GridRows.DeleteCol(nIndex);
			_GridCols.DeleteCol(nIndex);
		}

		public DXGridLayout.Row AddRow(params DXObject[] objects)
		{
			_GridRows.AddRow(objects);
			return (_GridRows.LastRow);
		}

		public void DeleteRow(int nRow)
		{
			_GridRows.DeleteRow(nRow);
		}

		public void DeleteRow(DXGridLayout.Row row)
		{
			int nIndex = _GridRows.Rows.IndexOf(row);
			if (nIndex < 0)
				return;
			DeleteRow(nIndex);
		}

		public int SelectedIndex
		{
			get
			{
				return (_SelectedIndex);
			}
			set
			{
				if (_SelectedIndex == value)
					return;
				_SelectedIndex = value;
				if (SelectedItemChanged != null)
					SelectedItemChanged(this);
			}
		}
		public int IluminatedIndex
		{
			get
			{
				return (_IluminatedIndex);
			}
			set
			{
				if (value == _IluminatedIndex)
					return;
				_IluminatedIndex = value;
			}
		}

		public DXObject OIluminator
		{
			get { return (_OIluminator); }
		}
		public DXObject OSelector
		{
			get { return (_OSelector); }
		}

		protected override void OnSceneAdded()
		{
			Scene.EventPreRender += Scene_EventPreRender;
		}

		protected override void OnSceneRemoved()
		{
			Scene.EventPreRender -= Scene_EventPreRender;
		}

		/// <summary>
		/// Runs a layout pass outside normal rendering: updates panel and grids, runs the OnRender
		/// layout, then updates the panel again so it sees the sizes OnRender set.
		/// </summary>
		public void Update()
		{
			Scene_EventPreRender();
			_RowsPanel.Update();
			_GridCols.Update();
			_GridRows.Update();
			OnRender();
			_RowsPanel.Update();
		}

		private void Scene_EventPreRender()
		{
		}

		protected override void OnRender()
		{
			_RowsPanel.Width = Width;
			_GridCols.Height = ColumnsRowHeight;
			_GridCols.Visible = ColumnsRowVisible;
			if (ColumnsRowVisible)
			{
				_RowsPanel.Y = _GridCols.Height;
				_RowsPanel.Height = Height - _GridCols.Height;
			}
			else
			{
				_RowsPanel.Y = 0;
				_RowsPanel.Height = Height;
			}
			_GridRows.Update();
			_VerticalScrollbar.Right = Width;
			_VerticalScrollbar.Height = Height;
			// Example: grid height 500 in a 200-high panel gives range 300 and a visible
			// scrollbar; grid height 150 gives 0 and hides it.
			_VerticalScrollbar.Range = Math.Max(0, _GridRows.Height - _RowsPanel.Height);
			_VerticalScrollbar.Visible = _VerticalScrollbar.Range > 0;
			_VerticalScrollbar.Enabled = Enabled;
			// With the scrollbar shown, header and rows narrow by its width so they do not run
			// under it.
			if (_VerticalScrollbar.Visible)
			{
				_GridCols.Width = Width - _VerticalScrollbar.Width;
				_GridRows.Width = Width - _VerticalScrollbar.Width;
			}
			else
			{
				_GridCols.Width = Width;
				_GridRows.Width = Width;
			}
			_RowsPanel.Width = _GridRows.Width;
			// Clamped to -1..Count-1 through the field, so no SelectedItemChanged is raised; with
			// 3 rows an index of 5 becomes 2, and with no rows it becomes -1.
			_SelectedIndex = DXMath.Limit(-1, _SelectedIndex, _GridRows.Rows.Count - 1);
			if (Enabled && _SelectedIndex >= 0)
			{
				_OSelector.Visible = true;
				_OSelector.Area = _GridRows.GetRowArea(_SelectedIndex);
			}
			else
				_OSelector.Visible = false;

			_IluminatedIndex = DXMath.Limit(-1, _IluminatedIndex, _GridRows.Rows.Count - 1);
			if (Enabled && _IluminatedIndex >= 0)
			{
				OIluminator.Visible = true;
				OIluminator.Area = _GridRows.GetRowArea(_IluminatedIndex);
			}
			else
				OIluminator.Visible = false;
		}

		/// <summary>
		/// Update runs first so the grid's bottom reflects the current rows and widths.
		/// </summary>
		public float ComputeTotalHeight()
		{
			Update();
			return (_GridRows.Bottom);
		}

		protected internal override bool OnMouseWheel(float delta)
		{
			// Example: delta 1 moves the position back by 0.2 screen virtual units; a negative
			// delta scrolls the other way.
			_VerticalScrollbar.Position -= delta * DXScene.ScreenVirtualUnit * 0.2f;
			return (true);
		}
	}
}
