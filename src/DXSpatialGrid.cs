/*
 * Buckets elements into a 2-D array of hash sets, each bucket covering step by step cells, so
 * lookups scan only the buckets involved. Buckets are created on first Add and dropped by Clear.
 * An element's bucket comes from its Cell at call time, so after changing Cell a caller must call
 * Move with the previous cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CyvaNex
{
	public class DXSpatialGrid
	{
		private Rectangle _Area;
		public Rectangle Area => _Area;
		private int _GridWidth;
		public int GridWidth => _GridWidth;
		private int _GridHeight;
		public int GridHeight => _GridHeight;
		private HashSet<IDXSpatialGridElement>[,] _Grid;

		private HashSet<IDXSpatialGridElement> _EmptySlot = new HashSet<IDXSpatialGridElement>();
		private int _Step = 1;

		public DXSpatialGrid(Rectangle area, int step = 1)
		{
			this._Area = area;
			this._Step = step;
			// For example, width 10 with step 4 gives ceil(2.5) = 3 columns.
			this._GridWidth = (int)Math.Ceiling((double)area.Width / step);
			this._GridHeight = (int)Math.Ceiling((double)area.Height / step);
			this._Grid = new HashSet<IDXSpatialGridElement>[this._GridWidth, this._GridHeight];
		}

		public void Clear()
		{
			for (var x = 0; x < _GridWidth; x++)
				for (var y = 0; y < _GridHeight; y++)
					_Grid[x, y] = null;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private Point SlotPerCell(Point cell) => new Point(DXMath.Limit(0, cell.X / _Step, _GridWidth - 1), DXMath.Limit(0, cell.Y / _Step, _GridHeight - 1));

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Add(IDXSpatialGridElement element)
		{
			var slot = SlotPerCell(element.Cell);
			var l = _Grid[slot.X, slot.Y];
			if (l == null)
			{
				l = new HashSet<IDXSpatialGridElement>();
				_Grid[slot.X, slot.Y] = l;
			}
			l.Add(element);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Remove(IDXSpatialGridElement element)
		{
			var slot = SlotPerCell(element.Cell);
			_Grid[slot.X, slot.Y]?.Remove(element);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Move(IDXSpatialGridElement element, Point oldCell)
		{
			var slot = SlotPerCell(oldCell);
			_Grid[slot.X, slot.Y]?.Remove(element);
			Add(element);
		}

		public IEnumerable<IDXSpatialGridElement> GetElementsAtCell(Point cell)
		{
			var slot = SlotPerCell(cell);
			var l = _Grid[slot.X, slot.Y];
			if (l == null)
				return _EmptySlot;
			// A bucket spans several cells, so entries are filtered to the exact cell; the result
			// is lazy and reads the live set.
			return l.Where(e => e.Cell == cell);
		}

		public List<IDXSpatialGridElement> GetElementsAtCellArea(Rectangle cellArea)
		{
			var es = new List<IDXSpatialGridElement>();
			var slotA = SlotPerCell(cellArea.Location);
			var slotB = SlotPerCell(cellArea.GetBottomRight());
			for (var x = slotA.X; x <= slotB.X; x++)
				for (var y = slotA.Y; y <= slotB.Y; y++)
				{
					var l = _Grid[x, y];
					if (l != null)
						es.AddRange(l.Where(e => cellArea.Contains(e.Cell)));
				}
			return es;
		}
	}
}
