/*
 * Keeps the square world grid of an isometric game. It holds per-cell blocking bitmasks for
 * several mover sizes, background pathfinding workers, line-of-sight walks, world/scene coordinate
 * transforms and a per-cell index of entities. Create must run first: it sets NCells, builds one
 * grid and one PathFinderFast per worker for each size, starts the worker tasks, and allocates one
 * entity list per cell and one read-write lock per column. SetCell and UpdateAccesibility stamp
 * blocking bits into every size grid. FindPathConcurrent queues a request and releases the
 * semaphore; a worker runs FindPath with its own pathfinder, calls back on its own thread, and
 * successful results feed the RecentPaths cache. Entity queries lock one column at a time, and
 * many return a per-thread reused list that the next such call on the same thread overwrites.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CyvaNex.Algorithms;

namespace CyvaNex
{
    public static partial class DXWorldGrid
    {
        #region Properties static
        /// <summary>
        /// Serialises Create and UpdateVisibleCells, so VisibleCells and NCells are not read by the
        /// visibility update while Create is replacing them.
        /// </summary>
        private static DXSimpleLock _LockWorldCreation = new DXSimpleLock();

        /// <summary>
        /// Side length of the square world set by Create. Every grid, VisibleCells and the entity
        /// arrays are NCells by NCells, and ExistCell accepts indices 0 to NCells-1 on both axes.
        /// </summary>
        public static int NCells { get; private set; }
        /// <summary>
        /// Integer half of NCells, so 101 gives 50.
        /// </summary>
        public static int NCellsDiv2 { get; private set; }
        /// <summary>
        /// NCells as a float, kept so float math needs no conversion at each call.
        /// </summary>
        public static float NCellsF { get; private set; }
        /// <summary>
        /// Exact half of NCells (101 gives 50.5); the scene transforms without an nCells argument
        /// add this as the horizontal offset.
        /// </summary>
        public static float NCellsDiv2F { get; private set; }

        /// <summary>
        /// Capacity of RecentPaths. FindPath removes one oldest entry each time an insert pushes
        /// the count above this value.
        /// </summary>
        public const int MaxRecentPaths = 2000;
        
        /// <summary>
        /// Number of worker tasks and of pathfinders per cell size. Create overwrites it before
        /// starting workers, and each worker indexes its pathfinder with its own number from 0 to
        /// this value minus 1.
        /// </summary>
        private static int _NThreads = 2;
        /// <summary>
        /// Number of size grids, keyed 1 through this value. Create keeps the previous value when
        /// passed 0, so a size count set once persists across later Create calls.
        /// </summary>
        private static int _NCellSizes = 3;

        /// <summary>
        /// Offset from a cell's corner to its centre. It is also the default sampling step of
        /// IsPointVisibleFrom.
        /// </summary>
        public const float HalfCellWidthF = 0.5f;
        /// <summary>
        /// Grid values are bitmasks, and 0 means no bit blocks the cell. Blocked is only the value
        /// 1, while SetCell can set any bits, so code that compares a cell with Blocked exactly
        /// matches only cells whose whole value is 1.
        /// </summary>
        public const byte Available = 0, Blocked = 1;
        
        /// <summary>
        /// Starts with no permits, so workers block in ProcessOrder. Each queued request releases
        /// one permit, and Dispose releases one per worker so each can see the end flag.
        /// </summary>
        private static System.Threading.Semaphore Semaphore_ProcessOrder = new Semaphore(0, int.MaxValue);
        /// <summary>
        /// One blocking grid per mover size, keyed from 1. Because SetCell spreads each blocker
        /// over a footprint that grows with the size, the grid for size s marks the cells where a
        /// mover of that footprint cannot stand.
        /// </summary>
        private static Dictionary<int, uint[,]> Grids = new Dictionary<int, uint[,]>();
        /// <summary>
        /// For each size, one PathFinderFast per worker, indexed by worker number, so two workers
        /// never run on the same instance.
        /// </summary>
        private static Dictionary<int, PathFinderFast[]> PathFinders = new Dictionary<int, PathFinderFast[]>();
        
        /// <summary>
        /// Counts every call of the pathfinding FindPath, including ones that end without a path.
        /// </summary>
        public static int NPathsComputed = 0;
        /// <summary>
        /// Read only when CreatePathFinder builds a pathfinder, so changing it later affects only
        /// pathfinders created afterwards.
        /// </summary>
        public static int DefaultSearchLimit = 200000;
        /// <summary>
        /// Recently completed requests whose Path is not null. FindPath reuses one when a new
        /// request has the same size and mask, a destiny close to the cached one and a nearby
        /// origin.
        /// </summary>
        public static ConcurrentQueue<PathFindingRequest> RecentPaths = new ConcurrentQueue<PathFindingRequest>();
        /// <summary>
        /// Normal-priority requests. Workers take from it only when the high-priority queue yields
        /// no live request.
        /// </summary>
        private static ConcurrentQueue<PathFindingRequest> _Queue = new ConcurrentQueue<PathFindingRequest>();
        /// <summary>
        /// Requests that workers try first on every wake-up.
        /// </summary>
        private static ConcurrentQueue<PathFindingRequest> _QueueHighPriority = new ConcurrentQueue<PathFindingRequest>();
        /// <summary>
        /// Null when no workers are running. Create fills it only when it is null, and Dispose sets
        /// it back to null.
        /// </summary>
        private static Task[] _Tasks = null;
        /// <summary>
        /// Written by Dispose and read by every worker right after it wakes; volatile keeps the
        /// workers from reading a stale value.
        /// </summary>
        private static volatile bool _EndTasks = false;

        public const float IsometricTileWidth = 1.4142135f;                  //sqrt(2)
        public const float IsometricTileHeight = 1f;
        public const float IsometricTileWidthHalf = IsometricTileWidth / 2;
        public const float IsometricTileHeightHalf = IsometricTileHeight / 2;
        public const float IsometricTileRatioY = 0.707106769F;               //sqrt(2) / 2
        public const float IsometricTileRatioX = 1.4142135f;                 // 1f /  0.707106769f;
        /// <summary>
        /// Width is IsometricTileRatioX (√2) and height is 1, the same proportions as one projected
        /// cell.
        /// </summary>
        public static readonly SizeF IsometricTileSize = new SizeF(IsometricTileRatioX, IsometricTileHeight);

        public static uint[,] Grid
        {
            // Needs the size-1 grid, which Create builds only when usePathFinding is true. Without
            // it the dictionary lookup throws KeyNotFoundException.
            get { return Grids[1]; }
        }

        public static bool Initialized
        {
            // True only after Create has built grids with pathfinding enabled. After Clear, or
            // after Create with usePathFinding false, it reads false even though NCells is set.
            get { return Grids.Count > 0; }
        }

        public static int PendingPathfindingCount
        {
            // Counts only the normal-priority queue, not the high-priority one.
            get { return _Queue?.Count ?? 0; }            
        }
        #endregion

        #region Points, Cells & Areas
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF PointFromCell(Point cell)
        {
            // The implicit Point to PointF conversion gives the cell's corner: cell (3,4) becomes
            // (3.0,4.0).
            return cell;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF PointFromCell_Center(Point cell)
        {
            // Cell (3,4) becomes (3.5,4.5), the middle of the unit square.
            return new PointF(cell.X + HalfCellWidthF, cell.Y + HalfCellWidthF);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF PointFromCell_Center(int x, int y)
        {
            return new PointF(x + HalfCellWidthF, y + HalfCellWidthF);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point CellFromPoint(PointF point)
        {
            // Point.Truncate cuts toward zero: (3.9,4.2) gives (3,4), and (-0.5,2) gives (0,2), so
            // small negative coordinates land in row or column 0 rather than outside the grid.
            return Point.Truncate(point);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point CellFromPoint(float x, float y)
        {
            // The int casts truncate toward zero, as in the PointF overload.
            return new Point((int)x, (int)y);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point CellFromPoint_Center(PointF point)
        {
            return CellFromPoint_Center(point.X, point.Y);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Point CellFromPoint_Center(float x, float y)
        {
            // Adds half a cell, then truncates, which picks the nearest grid corner index: 3.4
            // gives 3 and 3.6 gives 4.
            return new Point((int)(x + HalfCellWidthF), (int)(y + HalfCellWidthF));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle CellAreaFromArea(RectangleF r)
        {
            // Rectangle.Round rounds X, Y, Width and Height independently: (8.9, 8.9, 3, 3)
            // becomes (9, 9, 3, 3), covering cells 9 to 11 on both axes.
            return Rectangle.Round(new RectangleF(r.X, r.Y, r.Width, r.Height));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle MaxCellAreaFromArea(RectangleF r)
        {
            return r.ToMaxRectangle();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle MinCellAreaFromArea(RectangleF r)
        {
            return r.ToMinRectangle();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static SizeF SizeFromCellSize(Size size)
        {
            return new SizeF(size.Width, size.Height);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Size CellSizeFromSize(SizeF size)
        {
            // Truncates each dimension, so a 2.9 by 1.2 size becomes 2 by 1.
            return Size.Truncate(size);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RectangleF AreaFromCellArea(Rectangle area)
        {
            return new RectangleF(area.X, area.Y, area.Width, area.Height);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RectangleF AreaFromCell(Point cell)
        {
            // The world area of one cell is the unit square at its corner.
            return new RectangleF(cell.X, cell.Y, 1, 1);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void EnsureCellInGrid(ref PointF point)
        {
            // Clamps each coordinate to the range 0 to NCells. The upper bound is inclusive, so a
            // clamped coordinate equal to NCells truncates to cell index NCells, which ExistCell
            // rejects.
            point.X = Math.Max(0, point.X);
            point.X = Math.Min(DXWorldGrid.NCells, point.X);
            point.Y = Math.Max(0, point.Y);
            point.Y = Math.Min(DXWorldGrid.NCells, point.Y);
        }
        #endregion
        #region Transformations

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF ScenePointFromWorldPoint(PointF point)
        {
            // Projects world to scene: scene X = (x − y)·√2/2 + NCells/2 and scene Y = (x + y)/2.
            // With NCells 100, world (10,4) gives (6·0.7071 + 50, 14·0.5) = (54.24, 7).
            return new PointF((point.X - point.Y) * IsometricTileWidthHalf + NCellsDiv2F, (point.X + point.Y) * IsometricTileHeightHalf);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF ScenePointFromWorldPoint(PointF point, int nCells)
        {
            // Uses the integer half of nCells, so for odd sizes the offset is truncated: nCells
            // 101 adds 50.
            return new PointF((point.X - point.Y) * IsometricTileWidthHalf + (nCells >> 1), (point.X + point.Y) * IsometricTileHeightHalf);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF ScenePointFromWorldPoint(float x, float y)
        {
            // Same projection as the PointF overload, with coordinates passed separately.
            return new PointF((x - y) * IsometricTileWidthHalf + NCellsDiv2F, (x + y) * IsometricTileHeightHalf);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF ScenePointFromWorldPoint(float x, float y, int nCells)
        {
            // nCells / 2 is integer division here, which gives the same value as the shift in the
            // PointF overload for non-negative sizes.
            return new PointF((x - y) * IsometricTileWidthHalf + nCells / 2, (x + y) * IsometricTileHeightHalf);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF ScenePointFromWorldCell(Point point)
        {
            // Projects the cell centre: cell (10,4) is projected as world point (10.5,4.5).
            return ScenePointFromWorldPoint(new PointF(point.X + HalfCellWidthF, point.Y + HalfCellWidthF));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF ScenePointFromWorldCell(int x, int y)
        {
            return ScenePointFromWorldPoint(x + HalfCellWidthF, y + HalfCellWidthF);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF ScenePointFromWorldCell(int x, int y, int nCells)
        {
            return ScenePointFromWorldPoint(x + HalfCellWidthF, y + HalfCellWidthF, nCells);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF WorldPointFromScenePoint(PointF pIso)
        {
            // Inverts ScenePointFromWorldPoint. x recovers world x − y and y recovers x + y; half
            // their sum is world x and the rest is world y. Scene (54.24, 7) with NCells 100 gives
            // x = 6 and y = 14, so newY = 10 and newX = 4. The returned point (newY, newX) is
            // world (10,4): despite the local names, the result is in world x, y order.
            var nCellsDiv2 = NCellsDiv2F;
            var x = (pIso.X - nCellsDiv2) / IsometricTileWidthHalf;
            var y = pIso.Y / IsometricTileHeightHalf;
            var newY = 0.5f * (x + y);
            var newX = y - newY;
            return new PointF(newY, newX);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF WorldPointFromScenePoint(int nCells, PointF pIso)
        {
            // Uses the exact float half of nCells, 50.5 for 101, rather than an integer half.
            var nCellsDiv2 = nCells / 2.0f;
            var x = (pIso.X - nCellsDiv2) / IsometricTileWidthHalf;
            var y = pIso.Y / IsometricTileHeightHalf;
            var newY = 0.5f * (x + y);
            var newX = y - newY;
            return new PointF(newY, newX);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF WorldPointFromScenePoint(float x, float y)
        {
            var nCellsDiv2 = NCellsDiv2F;
            // Same inverse as the PointF overload, with scene coordinates passed separately.
            var newX = (x - nCellsDiv2) / IsometricTileWidthHalf;
            var newY = y / IsometricTileHeightHalf;
            var newYY = 0.5f * (newX + newY);
            var newXX = newY - newYY;
            return new PointF(newYY, newXX);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF ScenePointFromWorldPoint(PointF point, float h)
        {
            return ScenePointFromWorldPoint(point.X, point.Y, h);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF ScenePointFromWorldPoint(float x, float y, float h)
        {
            // Projects at ground level first; the height then only moves the result vertically.
            var p = ScenePointFromWorldPoint(x, y);
            // Raises the point on screen by h scene units: world (10,4) with h = 2 projects to
            // scene Y 7 − 2 = 5.
            p.Y -= h * IsometricTileHeight;
            return p;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF ScenePointFromWorldCell(Point point, float h)
        {
            // Projects the cell centre raised by h.
            return ScenePointFromWorldPoint(point.X + HalfCellWidthF, point.Y + HalfCellWidthF, h);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static PointF ScenePointFromWorldCell(int x, int y, float h)
        {
            return ScenePointFromWorldPoint(x + HalfCellWidthF, y + HalfCellWidthF, h);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RectangleF WorldAreaContainingSceneArea(RectangleF area)
        {
            // Scene rectangles map to rotated diamonds in world space, so all four corners are
            // mapped back and their axis-aligned bounding box is returned.
            var p1 = WorldPointFromScenePoint(area.GetTopLeft());
            var p2 = WorldPointFromScenePoint(area.GetBottomLeft());
            var p3 = WorldPointFromScenePoint(area.GetTopRight());
            var p4 = WorldPointFromScenePoint(area.GetBottomRight());
            var x1 = DXMath.Min(p1.X, p2.X, p3.X, p4.X);
            var y1 = DXMath.Min(p1.Y, p2.Y, p3.Y, p4.Y);
            var x2 = DXMath.Max(p1.X, p2.X, p3.X, p4.X);
            var y2 = DXMath.Max(p1.Y, p2.Y, p3.Y, p4.Y);
            return RectangleF.FromLTRB(x1, y1, x2, y2);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RectangleF SceneAreaFromWorldArea(RectangleF area)
        {
            var result = area;
            // Scales the world size by 0.7 with a minimum of 1 per side, then places the result
            // around the projected world centre. The size is not projected, only the centre.
            result.Width = Math.Max(1, area.Width * 0.7f);
            result.Height = Math.Max(1, area.Height * 0.7f);
            var center = ScenePointFromWorldPoint(area.GetCenter());
            result = result.SetCenter(center);
            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Rectangle SceneAreaFromWorldArea(Rectangle area)
        {
            var result = area;
            // Integer variant: each side is scaled by 0.8 and rounded, with a minimum of 1. The
            // centre cell is projected through ScenePointFromWorldCell, which adds half a cell,
            // and Point.Round snaps the result.
            result.Width = Math.Max(1, (int)Math.Round(area.Width * 0.8f));
            result.Height = Math.Max(1, (int)Math.Round(area.Height * 0.8f));
            var center = Point.Round(ScenePointFromWorldCell(area.GetCenter()));
            result = result.SetCenter(center);
            return result;
        }        
        #endregion
        #region Cells available & origin at destiny

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ExistCell(Point cell)
        {
            // A cell exists when both indices are within 0 to NCells-1.
            if (cell.X < 0 || cell.Y < 0 || cell.X >= NCells || cell.Y >= NCells)
                return false;

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ExistCell(Point cell, int margin)
        {
            // Checks the whole (2·margin+1) square around the cell: margin 1 tests 9 cells. A
            // negative margin runs no iterations and returns true.
            for (var y = -margin; y <= margin; y++)
                for (var x = -margin; x <= margin; x++)
                    if (!ExistCell(cell.X + x, cell.Y + y))
                        return false;

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ExistCell(int x, int y)
        {
            if (x < 0 || y < 0 || x >= NCells || y >= NCells)
                return false;

            return true;
        }

        /// <summary>
        /// Tests whether a mover of cellSize can stand at a sub-cell position. Odd sizes also need
        /// the neighbour cells on the side of the cell the position leans toward.
        /// </summary>
        public static bool IsPositionAvailable(int cellSize, PointF position)
        {
            // The position's own cell, by truncation.
            var cell = Point.Truncate(position);
            // Even sizes are checked only on their cell, in the grid of the next odd size (size 2
            // uses grid 3), with no half-cell neighbour test.
            if (cellSize % 2 == 0)
                return IsCellAvailable(cellSize+1, cell);

            // Odd sizes first need their own cell free in their own grid.
            if (!IsCellAvailable(cellSize, cell))
                return false;

            var grid = Grids[cellSize];
            // area is originated on cell
            var firstMedioY = (position.Y - cell.Y) < 0.5f;
            var firstMedioX = (position.X - cell.X) < 0.5f;

            // try to see if adjacents cells are available to move
            if (firstMedioY)
            {
                // These three checks cover the row above when the position is in the upper half of
                // its cell. A neighbour outside the grid, or holding any bit, makes the position
                // unavailable.
                if (!ExistCell(cell.X, cell.Y - 1) || grid[cell.X, cell.Y - 1] != Available) return false;
            }
            if (firstMedioY)
            {
                if (!ExistCell(cell.X - 1, cell.Y - 1) || grid[cell.X - 1, cell.Y - 1] != Available) return false;
            }
            if (firstMedioY)
            {
                if (!ExistCell(cell.X + 1, cell.Y - 1) || grid[cell.X + 1, cell.Y - 1] != Available) return false;
            }
            // Lower half: the three cells of the row below must exist and be fully clear.
            if (!firstMedioY)
            {
                if (!ExistCell(cell.X, cell.Y + 1) || grid[cell.X, cell.Y + 1] != Available) return false;
            }
            if (!firstMedioY)
            {
                if (!ExistCell(cell.X - 1, cell.Y + 1) || grid[cell.X - 1, cell.Y + 1] != Available) return false;
            }
            if (!firstMedioY)
            {
                if (!ExistCell(cell.X + 1, cell.Y + 1) || grid[cell.X + 1, cell.Y + 1] != Available) return false;
            }
            // Same test along X: left-hand column when the position is in the left half,
            // right-hand column otherwise. Corner cells can be tested twice, once for each axis.
            if (firstMedioX)
            {
                if (!ExistCell(cell.X - 1, cell.Y - 1) || grid[cell.X - 1, cell.Y - 1] != Available) return false;
            }
            if (firstMedioX)
            {
                if (!ExistCell(cell.X - 1, cell.Y) || grid[cell.X - 1, cell.Y] != Available) return false;
            }
            if (firstMedioX)
            {
                if (!ExistCell(cell.X - 1, cell.Y + 1) || grid[cell.X - 1, cell.Y + 1] != Available) return false;
            }
            if (!firstMedioX)
            {
                if (!ExistCell(cell.X + 1, cell.Y - 1) || grid[cell.X + 1, cell.Y - 1] != Available) return false;
            }
            if (!firstMedioX)
            {
                if (!ExistCell(cell.X + 1, cell.Y) || grid[cell.X + 1, cell.Y] != Available) return false;
            }
            if (!firstMedioX)
            {
                if (!ExistCell(cell.X + 1, cell.Y + 1) || grid[cell.X + 1, cell.Y + 1] != Available) return false;
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCellAvailable(Point cell)
        {
            if (!ExistCell(cell))
                return false;

            // Uses the size-1 grid, where any set bit makes the cell unavailable.
            if (Grid[cell.X, cell.Y] == Available)
                return true;

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCellAvailable(int x, int y)
        {
            if (!ExistCell(x, y))
                return false;

            if (Grid[x, y] == Available)
                return true;

            return false;
        }

        public static bool IsCellAreaAvailable(Rectangle cellArea)
        {
            // Half-open rectangle: Right and Bottom are excluded, and an empty rectangle returns
            // true.
            for (var x = cellArea.Left; x < cellArea.Right; x++)
                for (var y = cellArea.Top; y < cellArea.Bottom; y++)
                    if (!IsCellAvailable(x, y))
                        return false;

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCellAvailable(Point cell, uint mask)
        {
            if (!ExistCell(cell))
                return false;

            // Only the bits in mask count: a cell value of 6 with mask 1 is available, and with
            // mask 2 it is not.
            if ((Grid[cell.X, cell.Y] & mask) == Available)
                return true;

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCellAvailable(int x, int y, uint mask)
        {
            if (!ExistCell(x, y))
                return false;

            if ((Grid[x, y] & mask) == Available)
                return true;

            return false;
        }        

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCellAreaAvailable(Rectangle cellArea, uint mask)
        {
            // Same half-open scan as the unmasked overload, testing only the masked bits.
            for (var x = cellArea.Left; x < cellArea.Right; x++)
                for (var y = cellArea.Top; y < cellArea.Bottom; y++)
                    if (!IsCellAvailable(x, y, mask))
                        return false;

            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCellAvailable(int cellSize, Point cell)
        {
            return IsCellAvailable(cellSize, cell.X, cell.Y);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCellAvailable(int cellSize, int x, int y)
        {
            // Cells outside the grid are never available, whatever their size.
            if (!ExistCell(x, y))
                return false;

            // Even sizes read the grid of the next odd size, so size 2 reads grid 3. The grid for
            // the bumped size must be present in Grids.
            if (cellSize % 2 == 0)
                cellSize++;

            if (Grids[cellSize][x, y] == Available)
                return true;

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCellAreaAvailable(int cellSize, Rectangle cellArea)
        {
            // Half-open scan in the grid chosen for cellSize; an empty rectangle returns true.
            for (var x = cellArea.Left; x < cellArea.Right; x++)
                for (var y = cellArea.Top; y < cellArea.Bottom; y++)
                    if (!IsCellAvailable(cellSize, x, y))
                        return false;

            return true;
        }        

        /// <summary>
        /// Walks the line from origin to destiny and returns false at the first cell that has any
        /// opaqueMask bit. Both end cells are included, so an opaque origin also fails. There is no
        /// bounds check: both endpoints must lie in the grid, and the walked cells stay within
        /// their bounding box.
        /// </summary>
        public static bool IsCellVisibleFrom(Point cellOrigin, Point cellDestiny, uint opaqueMask)
        {            
            /* Por cada una de las líneas verticales que atravieza generada por la recta von origen a destino:
             * En ese paso recorremos las celdas de raya en la cuál se encuentra la recta.
             * Miraremos si en ese paso existe alguna celda que no contiene "mask" en su mascara
               *    Si exite alguna con esas caracteristicas hay objeto opaco y por tanto el origen no ve al destino al completo.
               *    De lo contraio recorremos la siguiente linea, si llegamos al destino, significa que se han recorrido todas las lineas y el origen si ve el destino.
            */

            // Method based on the Bresenham line algorithm
            // Please, look at
            //  https://www.codeproject.com/Articles/15604/Ray-casting-in-a-2D-tile-based-environment
            //

            var grid = Grid;
            var x0 = cellOrigin.X;
            var y0 = cellOrigin.Y;
            var x1 = cellDestiny.X;
            var y1 = cellDestiny.Y;

            var dx = x1 - x0;
            var dy = y1 - y0;

            // xinc1/yinc1 give the diagonal step used when the error term overflows; xinc2/yinc2
            // give the straight step along the longer axis.
            var xinc1 = 0;
            var yinc1 = 0;

            var xinc2 = 0;
            var yinc2 = 0;
            var num = 0;

            // The x-values are increasing
            if (dx < 0)
                xinc1 = -1;
            else if (dx > 0)
                xinc1 = 1;

            // The y-values are increasing
            if (dy < 0)
                yinc1 = -1;
            else if (dy > 0)
                yinc1 = 1;

            // The x-values are increasing
            if (dx < 0)
                xinc2 = -1;
            else if (dx > 0)
                xinc2 = 1;

                // The absolute value of the distance between the two points
            var width = Math.Abs(dx);
            var height = Math.Abs(dy);

            // if height > width then swap the height and width and initialize yinc2.
            if (width <= height)
            {
                // Swap width and height variables
                width = Math.Abs(dy);
                height = Math.Abs(dx);

                // The y-values are increasing
                if (dy < 0)
                    yinc2 = -1;
                else if (dy > 0)
                    yinc2 = 1;
                xinc2 = 0;
            }
            // The error starts at half the major length. Tracing (0,0) to (4,2) gives width 4,
            // height 2, num 2 and visits (0,0), (1,1), (2,1), (3,2), (4,2), alternating diagonal
            // and straight steps.
            num = width >> 1;
            // method as in the original 2D ray for loop
            for (var i = 0; i <= width; i++)
            {
                // The current cell is tested before stepping, so iteration 0 tests the origin and
                // iteration width tests the destiny. The step taken after the last test is never
                // read. Equal endpoints test only the origin.
                if ((grid[x0, y0] & opaqueMask) != 0)
                    return false;

                num += height;
                if (num >= width)
                {
                    num -= width;
                    x0 += xinc1;
                    y0 += yinc1;
                }
                else
                {
                    x0 += xinc2;
                    y0 += yinc2;
                }
            }

            // returns visibility info
            return true;
        }

        /// <summary>
        /// Same line walk as IsCellVisibleFrom, but it tolerates opaque cells that run on to the
        /// destiny. A run of clear cells followed by opaque ones up to the end is visible, such as
        /// a wall seen from in front; a clear cell after any opaque cell returns false. Endpoints
        /// outside the grid return false.
        /// </summary>
        public static bool IsCellVisibleThoughOpaqueFrom(Point cellOrigin, Point cellDestiny, uint opaqueMask)
        {
            // If origin and destiny cells are not in grid, then all cells are out of union visible area
            if (!ExistCell(cellOrigin)) return false;
            if (!ExistCell(cellDestiny)) return false;

            // Becomes true at the first opaque cell and never resets, so any later clear cell ends
            // the walk as not visible.
            bool opaque = false;
            var grid = Grid;
            var x0 = cellOrigin.X;
            var y0 = cellOrigin.Y;
            var x1 = cellDestiny.X;
            var y1 = cellDestiny.Y;

            var dx = x1 - x0;
            var dy = y1 - y0;

            var xinc1 = 0;
            var yinc1 = 0;

            var xinc2 = 0;
            var yinc2 = 0;
            var num = 0;

            // The x-values are increasing
            if (dx < 0)
                xinc1 = -1;
            else if (dx > 0)
                xinc1 = 1;

            // The y-values are increasing
            if (dy < 0)
                yinc1 = -1;
            else if (dy > 0)
                yinc1 = 1;

            // The x-values are increasing
            if (dx < 0)
                xinc2 = -1;
            else if (dx > 0)
                xinc2 = 1;

            // The absolute value of the distance between the two points
            var width = Math.Abs(dx);
            var height = Math.Abs(dy);

            // if height > width then swap the height and width and initialize yinc2.
            if (width <= height)
            {
                // Swap width and height variables
                width = Math.Abs(dy);
                height = Math.Abs(dx);

                // The y-values are increasing
                if (dy < 0)
                    yinc2 = -1;
                else if (dy > 0)
                    yinc2 = 1;
                xinc2 = 0;
            }
            num = width >> 1;
            // method as in the original 2D ray for loop
            for (var i = 0; i <= width; i++)
            {
                // Checked on every step, so the walk never indexes outside the grid.
                if (!ExistCell(x0, y0))
                    return false;
                // With origin (0,0) and destiny (3,0), cells clear, clear, opaque, opaque return
                // true; cells clear, opaque, clear, opaque return false on the third cell.
                if ((grid[x0, y0] & opaqueMask) != 0)
                {
                    // Remaining visible, when not over the visible area
                    if (!opaque)
                        opaque = true; // Yes, watch out! We are collitioning a opaque entity
                }
                else // not visibility cell, then if opaque thow the entire vision return invisible
                {
                    // Remaining visible, when not over the visible area
                    if (opaque)
                        return false; // No, watch out! We are collitioning a opaque entity and suddenly we are not av
                }

                num += height;
                if (num >= width)
                {
                    num -= width;
                    x0 += xinc1;
                    y0 += yinc1;
                }
                else
                {
                    x0 += xinc2;
                    y0 += yinc2;
                }
            }

            // returns visibility info
            return true;
        }

        /// <summary>
        /// Line walk that also tests the side cell the segment crosses when it changes row or
        /// column, and both side cells when it passes exactly through a corner. The origin itself
        /// is not tested, but the destiny is. There is no bounds check, so both endpoints must be
        /// in the grid.
        /// </summary>
        public static bool IsCellVisibleCheckingAllCellsFrom(Point cellOrigin, Point cellDestiny, uint opaqueMask)
        {
            // Idea de la corrección de la recta, (muchas comprobciones de las células vecinas con respecto a la original)

            var grid = Grid;
            var x0 = cellOrigin.X;
            var y0 = cellOrigin.Y;
            var x1 = cellDestiny.X;
            var y1 = cellDestiny.Y;

            int i, dy, dx;
            int stepy, stepx;
            int frac;
            int d;

            int y = y0;
            int x = x0;

            int pdy;
            int pdx;

            // Calculamos la pendiente
            dy = y1 - y0;
            dx = x1 - x0;
            if (dy < 0)
            {
                // Step directions come from the signs, and dy and dx become magnitudes.
                stepy = -1; dy = -dy;
            }
            else
                stepy = 1;
            if (dx < 0)
            {
                stepx = -1; dx = -dx;
            }
            else
                stepx = 1;
            // Doubled deltas keep the error term an integer and allow an exact corner test.
            pdy = 2 * dy;
            pdx = 2 * dx;

            // Entonces la entrada del raster pasa en la línea el último punto en el cuál se consulto.
            if (pdx >= pdy)
            {
                // d keeps the previous error. Comparing frac + d with pdx tells whether the
                // segment left the cell through its side, through its top or bottom, or exactly
                // through the corner.
                d = frac = dx;
                for (i = 0; i < dx; i++)
                {
                    // El puntero a la celda donde hay que consultar en este paso
                    x += stepx;
                    frac += pdy;
                    // Miramos si frac es mayor que el ancho de la recta y comprobamos hacía donde expandirnos
                    if (frac > pdx)
                    {
                        y += stepy;
                        frac -= pdx;
                        if (frac + d < pdx)
                        {
                            // Comprobación de la celda que hemos saltado en vertical
                            if ((grid[x, y - stepy] & opaqueMask) != 0) return false;
                        }
                        else if (frac + d > pdx)
                        {
                            // Comprobación de la celda que hemos saltado en horizontal
                            if ((grid[x - stepx, y] & opaqueMask) != 0) return false;
                        }
                        else
                        {
                            // Comprobación de las dos celdas
                            if ((grid[x, y - stepy] & opaqueMask) != 0) return false;
                            if ((grid[x - stepx, y] & opaqueMask) != 0) return false;
                        }
                    }
                    // La comprobación en la línea
                    if ((grid[x, y] & opaqueMask) != 0)
                        return false;
                    // Remembers this step's error for the next corner comparison.
                    d = frac;
                }
            }
            else
            {
                // y-major walk, mirroring the branch above with the axes exchanged.
                d = frac = dy;
                for (i = 0; i < dy; i++)
                {
                    y += stepy;
                    frac += pdx;
                    if (frac > pdy)
                    {
                        x += stepx;
                        frac -= pdy;
                        if (frac + d < pdy)
                        {
                            // Comprobación de la celda que hemos saltado en horizontal
                            if ((grid[x - stepx, y] & opaqueMask) != 0) return false;
                        }
                        else if (frac + d > pdy)
                        {
                            // Comprobación de la celda que hemos saltado en vertical
                            if ((grid[x, y - stepy] & opaqueMask) != 0) return false;
                        }
                        else
                        {
                            // Comprobación de las dos celdas 
                            if ((grid[x, y - stepy] & opaqueMask) != 0) return false;
                            if ((grid[x - stepx, y] & opaqueMask) != 0) return false;
                        }
                    }
                    // The consultation to grid
                    if ((grid[x, y] & opaqueMask) != 0)
                        return false;
                    // Remembers this step's error for the next corner comparison.
                    d = frac;
                }
            }

            // Si no hemos encontrado paredes devolvemos visible
            return true;
        }
        
        /// <summary>
        /// Samples points along the segment from pOrigin to pDestiny and fails at the first sample
        /// whose cell holds any opaqueMask bit or lies outside the grid. The origin is not sampled,
        /// and the walk succeeds once a sample is within step of the destiny on both axes.
        /// </summary>
        public static bool IsPointVisibleFrom(PointF pOrigin, PointF pDestiny, uint opaqueMask, float step = HalfCellWidthF)
        {
            var grid = Grid;
            var distance = pDestiny.DistanceMaxAxis(pOrigin);
            // Points within 1 of each other are visible without sampling, even across an opaque
            // cell.
            if (distance <= 1)
                return true;
            // Each sample advances step/distance of the offset: if DistanceMaxAxis returns 3 and
            // step is 0.5, every sample covers one sixth of the way.
            var distance_inc = step / distance;
            var inc_x = distance_inc * (pDestiny.X - pOrigin.X);
            var inc_y = distance_inc * (pDestiny.Y - pOrigin.Y);
            var intX = pOrigin.X;
            var intY = pOrigin.Y;
            var destinyX = pDestiny.X;
            var destinyY = pDestiny.Y;
            do
            {
                intX += inc_x;
                intY += inc_y;
                // Leaving the grid counts as not visible.
                if (!ExistCell((int)intX, (int)intY))
                    return false;
                // Checked before the opacity test, so the destiny's own cell is never required to
                // be clear.
                if (Math.Abs(intX - destinyX) <= step && Math.Abs(intY - destinyY) <= step)
                    return true;
            } while
                ((grid[(int) intX, (int) intY] & opaqueMask) == 0);
            return false;
        }

        #endregion
        #region Object in Cell

        public static DXEntity GetObjectAt(Point cell, DXEntity differentThanThis)
        {
            if (!ExistCell(cell))
                return null;

            // EntitiesAtCell fills this thread's reusable list. The filter compares by reference
            // and returns the first other entity, or null when there is none or the cell is
            // outside the grid.
            return EntitiesAtCell(cell).Where(o => o != differentThanThis).FirstOrDefault();
        }
        #endregion
        #region GenericPathFinder process orders (with protection to be concurrent).

        // This function will be concurrent called on method Create, using as many threads as the value stored into _NThreads.
        private static void ProcessOrder(object data)
        {
            // The worker number chosen in Create, used to pick this worker's own pathfinder for
            // each size.
            var nThread = (int)data;

            // Names the thread so each worker can be told apart in a debugger or thread list.
            Thread.CurrentThread.Name = "PathFinding Thread " + nThread;

            // NOTE: If we dont include CPU semaphore we have to be carringe this tecnique of waiting for order signal,
            // because CPU semaphores are shared with others threads and therefore CPU semaphores are slower.
            while (true)
            {
                // Each permit matches one queued request; Dispose also releases permits to wake
                // workers for shutdown.
                Semaphore_ProcessOrder.WaitOne();
                // Checked right after waking, so requests still queued at shutdown are left
                // unprocessed.
                if (_EndTasks) return;

                PathFindingRequest pfRequest = null;

                // High priority first. A dequeued request that is cancelled is dropped without a
                // callback, and the else branch then also takes one normal request on the same
                // wake-up; a later wake that finds both queues empty does nothing.
                if (_QueueHighPriority.TryDequeue(out pfRequest) && !pfRequest.Cancel)
                {
                    FindPath(pfRequest, PathFinders[pfRequest.CellSize][nThread]);
                    // The callback runs on this worker thread, and Path may be null when no route
                    // was found.
                    pfRequest.OnPathFound(pfRequest.Origin, pfRequest.Destiny, pfRequest.Path);
                }
                else
                {
                    // Normal requests that are cancelled are dropped silently, with no callback.
                    if (_Queue.TryDequeue(out pfRequest))
                    {
                        if (!pfRequest.Cancel)
                        {
                            FindPath(pfRequest, PathFinders[pfRequest.CellSize][nThread]);
                            pfRequest.OnPathFound(pfRequest.Origin, pfRequest.Destiny, pfRequest.Path);
                        }
                    }
                }
            }
        }
            
        /// <summary>
        /// Fills pr.Path, first from the RecentPaths cache when allowed, otherwise by running pf.
        /// Only newly computed non-null paths are added to the cache.
        /// </summary>
        public static void FindPath(DXWorldGrid.PathFindingRequest pr, PathFinderFast pf)
        {
            // Try to get path from cached requests
            if (pr.UseCache)
            {
                // The cache search radius grows with the trip length: with DXMath.Limit bounds of
                // 1 and 12, a distance of 50 gives 5, anything under 20 gives 1, and 120 or more
                // gives 12.
                var maxDistance = DXMath.Limit(1, pr.Origin.DistanceFast(pr.Destiny) / 10, 12);
                if (!pr.UseCache)
                    maxDistance = 1;
                var distance = maxDistance;
                PathFindingRequest cacheRequest = null;
                
                // Enumerating a ConcurrentQueue works on a snapshot, so entries added or removed
                // by other workers during the scan are not seen.
                foreach (var pr2 in RecentPaths)
                {
                    // Only paths computed for the same mover size and the same blocking mask are
                    // reusable.
                    if (pr2.CellSize == pr.CellSize) 
                    {
                        if (pr2.Mask == pr.Mask)
                        {
                            // And destiny is near to our cached path?
                            if (pr2.Destiny.InRange(pr.Destiny, maxDistance))
                            {
                                var px = pr2.Origin.DistanceFast(pr.Origin);
                                // Return inmediatily if found exact origin that entity requested, 
                                if (px <= 1)
                                {
                                    cacheRequest = pr2;
                                    break;
                                }
                                else
                                if (px < distance)
                                {
                                    distance = px;
                                    cacheRequest = pr2;
                                }
                            }
                        }
                    }
                }

                if (cacheRequest != null)
                {
                    // maybe we are not in the same world origin cell as requester requested
                    // so.. just ensure we can see that path's first waypoint from our origin
                    if (IsCellVisibleFrom(pr.Origin, cacheRequest.Path[0], pr.Mask))
                    {
                        // Assigns the same list object as the cached request, so a change made to
                        // one path shows in both.
                        pr.Path = cacheRequest.Path;
                        return;
                    }
                }
            }

            // Computed with the pathfinder the caller passed, normally this worker's instance for
            // pr.CellSize.
            pr.Path = FindPath(pr.CellSize, pf, pr.Origin, pr.Destiny, pr.Mask, pr.NearPath, pr.MaxNodes, pr.UseCache);

            if (pr.Path != null)
            {
                // The whole request is stored, with its callback and UserData, not just its path.
                RecentPaths.Enqueue(pr);

                if (RecentPaths.Count > DXWorldGrid.MaxRecentPaths)
                {
                    // Spins until exactly one entry is removed, the oldest one. The out argument
                    // overwrites the local pr, which is not used afterwards.
                    do
                    {
                    } while (!RecentPaths.TryDequeue(out pr));
                }
            }
        }
        
        /// <summary>
        /// Stops the worker tasks started by Create and waits for them to finish. Queues, grids and
        /// caches are left as they are.
        /// </summary>
        public static void Dispose()
        {
            if (_Tasks != null)
            {
                // Each worker wakes once more, sees the flag and ends, so its task can be disposed.
                _EndTasks = true;
                // One permit per worker, so each wakes once more and sees the end flag.
                Semaphore_ProcessOrder.Release(_Tasks.Length);
                Task.WaitAll(_Tasks);
                foreach (var task in _Tasks)
                {
                    task.Dispose();
                }

                _Tasks = null;
                // Cleared so a later Create can start a new set of workers.
                _EndTasks = false;
            }
        }
        #endregion
        #region General Methods

        /// <summary>
        /// Empties the grids, pathfinders, path cache, queues and entity index. Worker tasks and
        /// VisibleCells are left alone.
        /// </summary>
        public static void Clear()
        {
            PathFinders.Clear();            
            Grids.Clear();
            RecentPaths.Clear();
            _Queue.Clear();
            _QueueHighPriority.Clear();
            // With these set to null, ClearCellFor returns early, while the other entity queries
            // index the arrays directly, so Create must run again before they are used.
            _EntitiesAtCell = null;
            _LocksEntitiesAtCell = null;
            // Empties each thread's reusable result list, as registered in _ThreadStaticLists.
            foreach (var entitys in _ThreadStaticLists)
                entitys.Clear();
        }

        /// <summary>
        /// Rebuilds the world for nCells by nCells. It sets the thread and size counts, starts
        /// workers once, resets the coordinate fields and caches, and builds a grid and pathfinders
        /// for each size from 1 to _NCellSizes when pathfinding is enabled. It also allocates the
        /// per-cell entity lists and per-column locks. Everything runs under _LockWorldCreation.
        /// </summary>
        public static void Create(int nCells, int nThreads = 0, int nCellSizes = 0, bool usePathFinding = true)
        {
            // Held for the whole rebuild, so UpdateVisibleCells cannot run halfway through it.
            _LockWorldCreation.Enter();

            if (nThreads > 0)
                _NThreads = nThreads;
            else
                _NThreads = DXMath.Limit(1, DXHelper_Task.NCores-2, 4);
            if (nCellSizes > 0)
                _NCellSizes = nCellSizes;            

            //
            // Initialize tasks for path factories
            //
            if (usePathFinding && _Tasks == null)
            {
                _Tasks = new Task[_NThreads];

                for (int i = 0; i < _NThreads; i++)
                {
                    // LongRunning asks for dedicated threads because each worker loops, blocked
                    // on the semaphore, until Dispose.
                    _Tasks[i] = new Task(ProcessOrder, i, TaskCreationOptions.LongRunning);
                    _Tasks[i].Start();
                }            
            }


            //
            // Set grid world defaults
            //
            NCells = nCells;
            // Fills the size fields that the transforms and bound checks read.
            NCellsDiv2 = nCells >> 1;
            NCellsF = nCells;
            NCellsDiv2F = nCells / 2f;
            // VisibleCells is reallocated and the camera cache reset, so the next
            // UpdateVisibleCells recomputes it.
            VisibleCells = new bool[nCells, nCells];            
            _LastCameraForVisibleCells = RectangleF.Empty;
            // Cached paths and queued requests all refer to the previous world, so they are
            // discarded here.
            PathFinders.Clear();            
            Grids.Clear();
            RecentPaths.Clear();
            _Queue.Clear();
            _QueueHighPriority.Clear();

            if (usePathFinding)
            {
                //
                // Create multiple cells grids, for rows and columns sizes
                //
                for (int cellSize = 0; cellSize < _NCellSizes; cellSize++)
                {
                    //
                    // Create and initializate Grid for the current cell size
                    //
                    var grid = new uint[NCells, NCells];
                    Grids.Add(cellSize + 1, grid);
                    // Every cell starts as Available, the zero value.
                    for (var x = 0; x < NCells; x++)
                        for (var y = 0; y < NCells; y++)
                            grid[x, y] = DXWorldGrid.Available;

                    //
                    //  Create pathfinders, for rows and columns sizes
                    //
                    PathFinderFast[] pathFinders = new PathFinderFast[_NThreads];
                    PathFinders.Add(cellSize + 1, pathFinders);
                    // One pathfinder per worker on this size's grid, so the array index equals the
                    // worker number ProcessOrder uses.
                    for (var nThread = 0; nThread < _NThreads; nThread++)
                        pathFinders[nThread] = CreatePathFinder(grid);
                }
            }
            

            var r = DXWorldGrid.GetSceneSquareArea(0, 1f).Enlarge(0 + 10f);

            // One entity list per cell, and one read-write lock per x column that guards every
            // list in that column.
            _EntitiesAtCell = new List<DXEntity>[nCells, nCells];            
            _LocksEntitiesAtCell = new DXSimpleReadWriteLock[nCells];
            for (var x = 0; x < nCells; x++)
            {
                _LocksEntitiesAtCell[x] = new DXSimpleReadWriteLock();
                for (var y = 0; y < nCells; y++)
                    _EntitiesAtCell[x, y] = new List<DXEntity>();
            }

            _LockWorldCreation.Exit();
        }

        /// <summary>
        /// Builds a pathfinder over the given grid with the options below. SearchLimit takes
        /// DefaultSearchLimit at this moment.
        /// </summary>
        public static PathFinderFast CreatePathFinder(uint[,] grid)
        {
            return
                new PathFinderFast(grid)                
                    {
                        HeavyDiagonals = true,
                        Diagonals = true,
                        PunishChangeDirection = false,
                        TieBreaker = false,
                        Formula = HeuristicFormula.Fast, // MUY IMPORTANTE.
                        SearchLimit = DXWorldGrid.DefaultSearchLimit
                    };
            }
        
        public static void UpdateAccesibility()
        {
            // Grids are rebuilt from scratch here, so cached paths may no longer be valid.
            DXWorldGrid.ResetPathsCached();

            // Zeroes every size grid, making all cells Available.
            foreach (var grid in DXWorldGrid.Grids.Values)
                Array.Clear(grid, 0, grid.Length);

            // Blocks the outer ring with all bits. SetCell spreads this inward in bigger grids: in
            // the size-3 grid, cell (1,5) is blocked because of border cell (0,5).
            for (var x = 0; x < DXWorldGrid.NCells; x++)
                for (var y = 0; y < DXWorldGrid.NCells; y++)
                    if (x == 0 || y == 0 || x == DXWorldGrid.NCells - 1 || y == DXWorldGrid.NCells - 1)
                        SetCell(x, y, uint.MaxValue, false);

            // Entities with a non-zero PathfindingBlockMask stamp themselves back through
            // UpdateWorldGrid(true).
            foreach (var o in DXGame.Current.Entities)
            {
                if (o.PathfindingBlockMask > 0)
                {
                    o.UpdateWorldGrid(true);
                }
            }
        }

        /// <summary>
        /// Sets (available false) or clears (available true) mask bits around (x, y) in every size
        /// grid. The stamped square grows with the size, so each grid marks where a mover of that
        /// size would overlap the cell.
        /// </summary>
        public static void SetCell(int x, int y, uint mask, bool available)
        {
            for (var size = 1; size <= _NCellSizes; size++)
            {
                // Offsets run from minC up to, but not including, maxC: size 1 covers only the
                // cell, size 2 covers x..x+1, and size 3 covers x−1..x+1, with the same on y.
                var minC = -((size - 1) >> 1);
                var maxC = 1 + (size >> 1);
                var grid = Grids[size];
                for (var r = minC; r < maxC; r++)
                {
                    var cy = y + r;

                    // Rows outside the grid are skipped, so blockers on the edge stamp only their
                    // in-grid part.
                    if (cy < 0 || cy >= NCells)
                        continue;

                    for (var c = minC; c < maxC; c++)
                    {
                        var cx = x + c;

                        // Columns outside the grid are skipped.
                        if (cx < 0 || cx >= NCells)
                            continue;

                        // Clearing removes these bits no matter which call set them; bits outside
                        // mask are kept in both directions.
                        if (available)                        
                            grid[cx, cy] &= ~mask;                                                
                        else                        
                            grid[cx, cy] |= mask;                        
                    }
                }
            }
        }

        /// <param name="radius">The maximum number of cells around the point. Represents the Grid distance</param>
        public static PointF? GetNearestAvailablePosition(int cellSize, Point cellOrigin, PointF pDestiny, int radius, bool includeSelf = true)
        {
            // The exact target wins when it is allowed and fits, sub-cell neighbours included.
            if (includeSelf && IsPositionAvailable(cellSize, pDestiny))
            {
                return pDestiny;
            }

            // Even sizes search from the target's cell without testing the target itself, then
            // move 0.45 of a cell from the found cell's centre toward the target.
            if (cellSize % 2 == 0)
            {
                // La celda mas cercana
                var oldCellDestiny = DXWorldGrid.GetNearestAvailableCell(cellSize, cellOrigin, Point.Truncate(pDestiny), radius, false);

                if (!oldCellDestiny.HasValue)
                    return null;

                // La posición por defecto sería el centro de esa celda
                var defaultPos = DXWorldGrid.PointFromCell_Center(oldCellDestiny.Value);

                // Found centre (10.5,10.5) with target (12.5,10.5) gives direction (1,0), which
                // with a unit Normalize yields (10.95,10.5).
                var disToDown = pDestiny.Minus(defaultPos);
                disToDown = disToDown.Normalize();
                disToDown = disToDown.Multiply(0.45f);                

                // Dejamos un sigo dirigido a su destino
                return defaultPos.Add(disToDown);
            }
            else
            {
                // La celda mas cercana
                var newCellDestiny = DXWorldGrid.GetNearestAvailableCell(cellSize, cellOrigin, Point.Truncate(pDestiny), radius);

                if (!newCellDestiny.HasValue)
                    return null;

                // If the target cell itself fits, its centre is used.
                if (newCellDestiny.Value == Point.Truncate(pDestiny))
                    return DXWorldGrid.PointFromCell_Center(newCellDestiny.Value);

                // Celda mas cercana para el tamaño superior
                newCellDestiny = DXWorldGrid.GetNearestAvailableCell(Math.Min(cellSize + 2, _NCellSizes), cellOrigin, Point.Truncate(pDestiny), radius);

                if (!newCellDestiny.HasValue)
                    return null;

                // La posición por defecto sería el centro de esa celda
                var defaultPos = DXWorldGrid.PointFromCell_Center(newCellDestiny.Value);
                
                // Vector que une su centro con la posición destino    
                var disToDown = pDestiny.Minus(defaultPos);
                disToDown = disToDown.Normalize();
                // A 0.95 offset from that roomier cell's centre: with unit direction (1,0) from
                // (10.5,10.5) the result is (11.45,10.5).
                disToDown = disToDown.Multiply(0.95f);
                
                // Dejamos un sigo dirigido a su destino
                return defaultPos.Add(disToDown);
            }
            
        }
        /// <summary>
        /// Searches growing rings around cellDestiny for a cell free for cellSize and returns the
        /// first one found, or null after maxDistance rings. A maxDistance of 0 only tests the
        /// destiny itself.
        /// </summary>
        public static Point? GetNearestAvailableCell(int cellSize, Point cellOrigin, Point cellDestiny, int maxDistance, bool includeSelf = true)
        {
            if (includeSelf && IsCellAvailable(cellSize, cellDestiny))
                return cellDestiny;

            // NEW CODE APROACH
            var rect = new Rectangle(cellDestiny.X, cellDestiny.Y, 1, 1);            

            for (var d = 1; d <= maxDistance; d++)
            {
                // Expand two cells for each radio (one for edge and following one for optimizating the edge)
                foreach (var p in DXHelper_Rectangle.GetNeighbourPoints(rect, cellOrigin, true))
                {
                    if (IsCellAvailable(cellSize, p))
                        return p;
                }

                // Grows by one cell on every side: after the first ring the rectangle is 3 by 3
                // around the destiny.
                rect.X--;
                rect.Y--;
                rect.Width += 2;
                rect.Height += 2;
            }

            return null;
        }
        /// <summary>
        /// Looks around area for the free cell closest to cellDestiny, trying wider borders on
        /// later passes. It returns at the first pass that finds any free cell, and returns null
        /// when radius is 0.
        /// </summary>
        public static Point? GetNearestAvailableCellAroundArea(int cellSize, Rectangle area, Point cellDestiny, int radius = 1)
        {            
            for (int i = 0; i < radius; i++)
            {
                // The enlargement is applied to the already enlarged area, so growth accumulates:
                // 1 on the second pass, then 1 + 2 on the third.
                if (i > 0)
                    area = area.Enlarge(i);

                var cellsToTest = area.GetAdjacentCells(true);
                var distance = int.MaxValue;
                int nearTest = -1; // will test originalyl the outside border cells
                for (int p = 0; p < cellsToTest.Count; p++)
                {
                    var c = cellsToTest[p];
                    if (IsCellAvailable(cellSize, c))
                    {
                        // Squared distance to the destiny; ties keep the candidate found first.
                        var px = c.Distance2To(cellDestiny);
                        if (px < distance)
                        {
                            nearTest = p;
                            distance = px;
                        }
                    }
                }

                if (nearTest >= 0)
                    return cellsToTest[nearTest];
            }

            return null;
        }                
        #endregion
        #region PathFindings (old code)
        public static void CheckPath(List<Point> _Path)
        {
            for (int i = 0; i < _Path.Count - 1; i++)
            {
                // Each consecutive pair of waypoints is passed to DXPhysicWorld.IsFreePath as cell
                // centres.
                DXPhysicWorld.IsFreePath(DXWorldGrid.PointFromCell_Center(_Path[i]), DXWorldGrid.PointFromCell_Center(_Path[i + 1]), 0f, 1);                                                
            }
        }

        public static void ResetPathsCached()
        {
            // Drops every cached path, so the next requests are computed afresh.
            DXWorldGrid.RecentPaths.Clear();
        }


        public static List<Point> FindPath(int cellSize, Point p1, Point p2, uint mask, bool nearPath = false, int? maxNodes = null)
        {
            // Uses the pathfinder at index 0 for this size, the same instance the first worker
            // thread is given.
            return FindPath(cellSize, PathFinders[cellSize][0], p1, p2, mask, nearPath, maxNodes, true);
        }

        /// <summary>
        /// Runs pf from p1 to p2 and returns a compressed list of waypoints. It keeps the corners
        /// where the direction changes and ends with the destination, or with the nearest reached
        /// cell when the destination cannot be reached. It returns null when pf returns null.
        /// </summary>
        public static List<Point> FindPath(int cellSize, PathFinderFast pf, Point p1, Point p2, uint mask, bool nearPath = false, int? maxNodes = null, bool useCache = true)
        {
            // Start time, used in the finally block to add this call's duration to the game total.
            double ticks = DXHelper_Environment.Ticks;
            List<Point> path = null;
            try
            {
                // maxNodes overrides the search limit for this call only, and the previous limit
                // is restored right after the search.
                var tempSearchLimit = pf.SearchLimit;
                if (maxNodes != null)
                    pf.SearchLimit = maxNodes.Value;
                // The result is ordered end first: pftemp[0] is the reached end and the last entry
                // is the start.
                var pftemp = pf.FindPath(p1, p2, mask, nearPath);
                pf.SearchLimit = tempSearchLimit;

                if (pftemp == null)
                    return null;

                // Esta adapatción es necesaria por que puede ser que en destino no haya camino válido y astar devuelve
                // la ruta al punto más cercano al destino (y ese no es el destino, en tal caso hacemos esta adaptación, 
                // en todo caso devolvemos el ultimo punto visitado.
                if (!(pftemp.Count > 0 && pftemp[0].X == p2.X && pftemp[0].Y == p2.Y))
                {
                    // No existe camino real hasta destino, debemos devolver el camino real mas corto hasta el destino
                    p2.X = pftemp[0].X;
                    p2.Y = pftemp[0].Y;
                }

                path = new List<Point>(pftemp.Count);
                // A one-node result keeps that node as the whole path.
                if (pftemp.Count == 1)
                    path.Add(new Point(pftemp[0].X, pftemp[0].Y));
                else
                {
                    // New efficient Path recording
                    var pDirection = new Point(pftemp[pftemp.Count - 1].X, pftemp[pftemp.Count - 1].Y);
                    var pCurrent = new Point(pftemp[pftemp.Count - 2].X, pftemp[pftemp.Count - 2].Y);

                    for (int i = pftemp.Count - 2; i >= 0; i--)
                    {                            
                        // Add origin
                        if (i == 0)
                        {
                            path.Add(new Point(pftemp[i].X, pftemp[i].Y));
                            break;
                        }

                        var pNext = pCurrent;
                        pCurrent.X = pftemp[i - 1].X;
                        pCurrent.Y = pftemp[i - 1].Y;

                        // A node is kept when the direction into it differs from the direction out
                        // of it.
                        if (pCurrent.X - pNext.X != pNext.X - pDirection.X || pCurrent.Y - pNext.Y != pNext.Y - pDirection.Y)
                            path.Add(new Point(pftemp[i].X, pftemp[i].Y));
                        pDirection = pNext;
                    }
                }

                // Adds p2 when the path does not already end on it.
                if (path.Count > 0 && path[path.Count - 1] != p2)
                    path.Add(p2);                    
            }
            finally
            {
                // Runs even when the search returns null or throws, so every attempt is counted
                // and timed.
                NPathsComputed++;
                DXGame.Current._TotalTimeInPathFinding += DXHelper_Environment.Ticks - ticks;
            }
                        
            return path;
        }

        /// <summary>
        /// Queues a normal-priority request and wakes one worker. Requests are served only while
        /// workers started by Create are running, and the callback then runs on a worker thread.
        /// </summary>
        public static void FindPathConcurrent(int cellSize, Point p1, Point p2, uint mask, bool nearPath, PathFindingRequest.OnPathFoundDelegate onPathFound, object userData, int? maxNodes = null, bool useCache = true)
        {
            _Queue.Enqueue(new PathFindingRequest(cellSize, p1, p2, mask, nearPath, onPathFound, userData, maxNodes, useCache));
            // One permit per request keeps the semaphore count in step with the queued work.
            Semaphore_ProcessOrder.Release();
        }

        public static void FindPathConcurrentWithHighPriority(int cellSize, Point p1, Point p2, uint mask, bool nearPath, PathFindingRequest.OnPathFoundDelegate onPathFound, object userData, int? maxNodes = null, bool useCache = true)
        {
            _QueueHighPriority.Enqueue(new PathFindingRequest(cellSize, p1, p2, mask, nearPath, onPathFound, userData, maxNodes, useCache));
            // One permit for this request, as in the normal queue.
            Semaphore_ProcessOrder.Release();
        }
		
        /// <summary>
        /// Flags every queued request whose UserData is this same object, compared by reference. A
        /// request already taken by a worker still completes and calls back, and cached entries in
        /// RecentPaths are not touched.
        /// </summary>
        public static void CancelPathFindingFor(object userData)
        {
            foreach (var pfr in _Queue)
            {
                if (pfr.UserData == userData)
                    pfr.Cancel = true;                
            }
            foreach (var pfr in _QueueHighPriority)
            {
                if (pfr.UserData == userData)
                    pfr.Cancel = true;
            }
        }


        /// <summary>
        /// One pathfinding job: inputs, cancel flag, callback and the resulting Path. Workers fill
        /// Path, and FindPath may keep the object in RecentPaths.
        /// </summary>
        public class PathFindingRequest
        {
            public Point Origin { get; set; }
            public Point Destiny { get; set; }
            public uint Mask { get; set; }
            public bool NearPath { get; set; }            
            public int? MaxNodes { get; set; }
            public OnPathFoundDelegate OnPathFound;
            public object UserData { get; set; }
            /// <summary>
            /// Read by ProcessOrder when the request is dequeued; setting it later has no effect.
            /// </summary>
            public bool Cancel { get; set; }
            public int CellSize { get; set; }

            /// <summary>
            /// Set by FindPath, and null when no route was found. It may be a list shared with a
            /// cached request.
            /// </summary>
            public List<Point> Path { get; set; }
            public bool UseCache { get; set; }

            /// <summary>
            /// Defaults to the smallest mover size and a mask of all bits, so any blocked bit
            /// counts.
            /// </summary>
            public PathFindingRequest()
            {
                CellSize = 1;
                Mask = uint.MaxValue;
            }

            public PathFindingRequest(int cellSize, Point origin, Point destiny, uint mask, bool nearPath, OnPathFoundDelegate onPathFound, object userData,
                int? maxNodes = null, bool useCache = true)
            {
                CellSize = cellSize;
                Origin = origin;
                Destiny = destiny;
                Mask = mask;
                NearPath = nearPath;
                MaxNodes = maxNodes;
                OnPathFound = onPathFound;
                UserData = userData;
                UseCache = useCache;
            }

            /// <summary>
            /// Receives the request's origin, destiny and path; the path may be null.
            /// </summary>
            public delegate void OnPathFoundDelegate(Point origin, Point destiny, List<Point> path);
        }
        #endregion
        #region Find entities
        #region Template/Category/Type/Mask based methods
        public static IEnumerable<DXEntity> GetObjectsCollidingWith(DXEntity o, PointF? position = null)
        {
            // Lazily filters every entity in the game through CollidesWith, so the scan is
            // repeated on each enumeration.
            return DXGame.Current.Entities.Where(c => o.CollidesWith(c, position));
        }

        public static bool IsAnyObjectCollidingWith(DXEntity o, PointF? position = null)
        {
            return GetObjectsCollidingWith(o, position).Any();
        }

        public static DXEntity NearestObjectCollidingWith(DXEntity o, PointF? position = null)
        {
            if (position == null)
                position = o.Position;
            // Sorts all colliding entities by distance to the position, which defaults to
            // o.Position, and takes the nearest, or null.
            return GetObjectsCollidingWith(o, position).OrderBy(c => c.DistanceTo(position.Value)).FirstOrDefault();
        }

        /// <summary>
        /// Returns targetPosition, or the centre of a nearby free cell when the target's cell does
        /// not fit cellSize. A target next to a blocked cell is snapped to its cell centre.
        /// </summary>
        public static PointF GetAvailablePosition(int cellSize, Point cellOrigin, PointF targetPosition)
        {
            var targetCell = Point.Truncate(targetPosition);
            // The search covers up to 100 rings around the target; if nothing is found the target
            // is returned unchanged.
            var nearCell = GetNearestAvailableCell(cellSize, cellOrigin, targetCell, 100);
            if (nearCell == null)
                return targetPosition;

            if (targetCell != nearCell)
                return DXWorldGrid.PointFromCell_Center(nearCell.Value);

            // NEW CODE APROACH
            foreach (var direction in DXHelper_Point.Directions)
                if (DXWorldGrid.Grid[nearCell.Value.X + direction.X, nearCell.Value.Y + direction.Y] == DXWorldGrid.Blocked)
                    return DXWorldGrid.PointFromCell_Center(nearCell.Value);

            return targetPosition;

        }

        public static PointF? GetAvailablePositionInRange(int cellSize, PointF origin, PointF target, float range)
        {
            // The point at distance range from target, toward origin: target (10,10), origin
            // (20,10) and range 3 give (13,10) with a unit Normalize.
            var pCamino = origin.Minus(target).Normalize().Multiply(range).Add(target);
            var cCamino = CellFromPoint(pCamino);

            // Tested in the size-1 grid, whatever cellSize is.
            if (IsCellAvailable(cCamino))
                return pCamino;

            // Thresholds are squared cell distances truncated to int: range 3 gives 9 and a stop
            // at 36, and range 2.5 gives 6 and 24.
            var maxDistance = (int)(range * range);
            var stopSearchDistance = maxDistance * 4;
            var targetCell = CellFromPoint(target);
            PointF? res = null;
            // The callback returns false to end the search once a free cell within range is found,
            // or once a free cell is too far. Blocked cells always continue, so the stop distance
            // is only checked on free cells.
            cCamino.ProcessNearPoints(false, cell =>
            {
                if (IsCellAvailable(cell))
                {
                    var dc = cell.Distance2To(targetCell);
                    if (dc <= maxDistance)
                    {
                        res = PointFromCell_Center(cell);
                        return false;
                    }
                    else if (dc >= stopSearchDistance)
                        return false;
                }
                return true;
            });

            // Null when no free cell within range was found.
            return res;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetZ(float x, float y, float h = 0)
        {
            // Draw-order key from world x + y; h is ignored. (3.2, 4.1) gives (int)(5·7.3) = 36,
            // shifted to 72.
            return (int)(5 * (x + y)) << 1;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetZ(PointF position, float h = 0)
        {
            return GetZ(position.X, position.Y, h);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetZ(DXTypeOfLevelZ levelZ, PointF position, float h = 0, int zLevelOffset = 0, int zOffset = 0)
        {
            // Each level is offset by one million: a level value of 2 with no offsets at (3.2,
            // 4.1) gives 2,000,072. Levels stay apart while 10·(x+y) plus zOffset stays under one
            // million.
            return (((short)levelZ + zLevelOffset) * 1000000) + zOffset + GetZ(position.X, position.Y, h);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetZ(DXTypeOfLevelZ levelZ, float x, float y, float h = 0, int zLevelOffset = 0, int zOffset = 0)
        {
            return (((short)levelZ + zLevelOffset) * 1000000) + zOffset + GetZ(x, y, h);
        }

        public static void WriteToConsole()
        {
            // Prints the size-1 grid row by row (y outer), with two characters per cell, "[]" for
            // any set bit.
            System.Console.WriteLine("\n----- WORLD GRID ----------");
            for (var y = 0; y < NCells; y++)
            {
                for (var x = 0; x < NCells; x++)
                {
                    if (Grid[x, y] == Available)
                        System.Console.Write("  ");
                    else
                        System.Console.Write("[]");
                }
                System.Console.WriteLine("");
            }
        }

        /// <summary>
        /// Finds the largest square, centred in scene space, whose top-left corner still maps back
        /// inside the world square scaled by factor. nCells 0 means the current NCells.
        /// </summary>
        public static RectangleF GetSceneSquareArea(int nCells = 0, float factor = 1f)
        {
            if (nCells == 0)
                nCells = NCells;
            // Centre from integer halves, so an odd nCells is centred on the lower half.
            var c = new PointF(nCells / 2, nCells / 2);
            var r = new RectangleF(c.X - 1, c.Y - 1, 2, 2);
            RectangleF limits = new Rectangle(0, 0, nCells, nCells).Scale(factor, true);

            // Grows the square by one unit per side each pass and stops at the first corner that
            // leaves the limits, returning the last square that fit.
            for (int i = 2; i < nCells / 2; i++)
            {
                var p = new PointF(c.X - i, c.Y - i);
                var rp = WorldPointFromScenePoint(nCells, p);

                if (!limits.Contains(rp))
                {
                    return r.Enlarge(0, 0);
                }

                r.X = p.X;
                r.Y = p.Y;
                r.Width = 2 * i;
                r.Height = r.Width;
            }

            return r.Enlarge(0, 0);
        }

        #region Visible Cells for Cull behaivor purpouses

        /// <summary>
        /// True for cells whose scene position falls inside the last camera rectangle plus a
        /// margin. It is null until Create allocates it, and UpdateVisibleCells does nothing while
        /// it is null.
        /// </summary>
        public static bool[,] VisibleCells = null;
        /// <summary>
        /// Last camera rectangle processed; an identical rectangle skips the recompute.
        /// </summary>
        static RectangleF _LastCameraForVisibleCells;

        public static void UpdateVisibleCells(RectangleF rCamera, int extraMarginCells = 1)
        {
            if (VisibleCells == null)
                return;

            // Compared before taking the lock, so repeated calls with an unchanged camera cost
            // almost nothing.
            if (_LastCameraForVisibleCells == rCamera)
                return;
            _LastCameraForVisibleCells = rCamera;
           

            _LockWorldCreation.Enter();

            // The margin used is twice the argument: extraMarginCells 1 widens the area by 2
            // cells.
            var initialExtraMarginCells = 2*extraMarginCells;
            // Computing only needed cells     
            // 1) Left point in the playARea (to the left)
            var pl = Point.Round(WorldPointFromScenePoint(rCamera.X, rCamera.Y));
             
            var pl_x1 = Math.Max(0, pl.X - initialExtraMarginCells);
            var pl_y1 = Math.Min(NCells - 1, pl.Y - initialExtraMarginCells);
            // left and rigth bound x + y (top and bottom of the camera), while up and bottom bound
            // y − x and x − y (left and right sides), each widened by the margin.
            var left = pl.X + pl.Y - initialExtraMarginCells;
            var up = pl.Y - pl.X + initialExtraMarginCells;

            // 2) Right in the PlayArea
            var ps = Point.Round(WorldPointFromScenePoint(rCamera.Right, rCamera.Bottom));
            var pr_x2 = Math.Min(NCells - 1, ps.X + initialExtraMarginCells);
            var pr_y2 = Math.Min(NCells - 1, ps.Y + initialExtraMarginCells);
            var rigth = ps.X + ps.Y + initialExtraMarginCells;
            var bottom = ps.X - ps.Y + initialExtraMarginCells;

            // 3) Top
            var pt = Point.Round(WorldPointFromScenePoint(rCamera.Right, rCamera.Y));
            var pt_y1 = Math.Max(0, pt.Y - initialExtraMarginCells);

            // 4) Bottom
            var pb = Point.Round(WorldPointFromScenePoint(rCamera.X, rCamera.Bottom));
            var pb_y2 = Math.Min(NCells - 1, pb.Y + initialExtraMarginCells);

            // Reset to all aviable cells
            System.Array.Clear(VisibleCells, 0, VisibleCells.Length);
          
            // Scans the clamped bounding box and marks only the cells that pass all four diamond
            // bounds.
            for (int x = pl_x1; x <= pr_x2; x++)
                for (int y = pt_y1; y <= pb_y2; y++)                
                    if ((x + y >= left) && (x + y <= rigth) && (y - x <= up) && (x - y <= bottom))
                        VisibleCells[x, y] = true;

            _LockWorldCreation.Exit();
        }
        #endregion
        #region Checking for optimization cell on playable area as well
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCellOnPlayableArea(Point cell)
        {
            return IsCellOnPlayableArea(cell.X, cell.Y);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsCellOnPlayableArea(int x, int y)
        {
            // Delegates to the current level, which owns the playable-area definition.
            return DXLevel.Current.IsCellInPlayableArea(x, y);
        }
        #endregion
        #endregion        
        #region Entity ar Cell methods query

        // FOR OPTIMIZATION PURPOUSES, THIS IS A WAY NOT TO CREATE NEW OBJECTS ON UPDATE AND DRAW LOOP
        [ThreadStatic]
        static List<DXEntity> _CurrentEntitiesAtCellList = null;

        // FOR OPTIMIZATION PURPOUSES, THIS IS A WAY NOT TO CREATE NEW OBJECTS ON UPDATE AND DRAW LOOP
        [ThreadStatic]
        static List<DXEntity> _CurrentEntitiesAtRandomVisibleEntityAtPoint = null;

        // FOR OPTIMIZATION PURPOUSES, THIS IS A WAY NOT TO CREATE NEW OBJECTS ON UPDATE AND DRAW LOOP
        [ThreadStatic]
        static List<DXEntity> _CurrentEntitiesAtCircle = null;

        /// <summary>
        /// Guards _ThreadStaticLists while threads register their per-thread buffers, which are the
        /// [ThreadStatic] lists above.
        /// </summary>
        static DXSimpleLock _LockThreadStaticLists= new DXSimpleLock();
        /// <summary>
        /// Every per-thread buffer ever created, kept so Clear can empty all of them from one
        /// thread.
        /// </summary>
        static List<List<DXEntity>> _ThreadStaticLists = new List<List<DXEntity>>();

        /// <summary>
        /// The first call on a thread creates and registers its buffer. Later calls clear it, which
        /// empties any list a previous call on this thread returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InitThreadStaticEntitiesAtCellList()
        {
            if (_CurrentEntitiesAtCellList == null)
            {
                _CurrentEntitiesAtCellList = new List<DXEntity>();
                _LockThreadStaticLists.Enter();
                _ThreadStaticLists.Add(_CurrentEntitiesAtCellList);
                _LockThreadStaticLists.Exit();
            }
            else
                _CurrentEntitiesAtCellList.Clear();
        }

        /// <summary>
        /// Same per-thread create-or-clear scheme, for the buffer used by
        /// GetRandomVisibleEntityAtPoint.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InitThreadStaticEntitiesAtRandomVisibleEntityAtPoint()
        {
            if (_CurrentEntitiesAtRandomVisibleEntityAtPoint == null)
            {
                _CurrentEntitiesAtRandomVisibleEntityAtPoint = new List<DXEntity>();
                _LockThreadStaticLists.Enter();
                _ThreadStaticLists.Add(_CurrentEntitiesAtRandomVisibleEntityAtPoint);
                _LockThreadStaticLists.Exit();

            }
            else
                _CurrentEntitiesAtRandomVisibleEntityAtPoint.Clear();
        }

        /// <summary>
        /// Same per-thread create-or-clear scheme, for the buffer shared by the circle queries.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void InitThreadStaticEntitiesAtCircle()
        {
            if (_CurrentEntitiesAtCircle == null)
            {
                _CurrentEntitiesAtCircle = new List<DXEntity>();
                _LockThreadStaticLists.Enter();
                _ThreadStaticLists.Add(_CurrentEntitiesAtCircle);
                _LockThreadStaticLists.Exit();

            }
            else
                _CurrentEntitiesAtCircle.Clear();
        }

        /// <summary>
        /// Removes the entity from the cell lists it is registered in. Multi-cell entities are
        /// removed from every cell of CellArea, and others from their _Cell.
        /// </summary>
        public static void ClearCellFor(DXEntity entity)
        {
            // Null after Clear, in which case there is nothing to remove.
            if (_LocksEntitiesAtCell == null)
                return;

            if (!DXWorldGrid.ExistCell(entity._Cell))
                return;

            // Entities wider or taller than one cell are listed in every cell they cover.
            if (entity.Size.GetMaxDimension() > 1)
            {
                var cellArea = DXWorldGrid.FixCellArea(entity.CellArea);
                for (var x = cellArea.X; x < cellArea.Right; x++)
                {
                    // Write-locks one column at a time, so readers of other columns are not
                    // blocked.
                    _LocksEntitiesAtCell[x].EnterWriteLock();
                    for (var y = cellArea.Y; y < cellArea.Bottom; y++)
                    {                        
                        if (DXWorldGrid.ExistCell(x, y))
                            _EntitiesAtCell[x, y].Remove(entity);
                    }
                    _LocksEntitiesAtCell[x].ExitWriteLock();
                }
            }
            else
            {
                // Single-cell entities use only their _Cell, under that column's write lock.
                _LocksEntitiesAtCell[entity._Cell.X].EnterWriteLock();
                _EntitiesAtCell[entity._Cell.X, entity._Cell.Y].Remove(entity);
                _LocksEntitiesAtCell[entity._Cell.X].ExitWriteLock();
            }
        }
       
        private static Rectangle FixCellArea(Rectangle cellArea)
        {
            // Fits the area to the grid through FitTo with NCells before its cells are indexed.
            return cellArea.FitTo(NCells);
        }

        /// <summary>
        /// Adds the entity to the cell lists for its current _Cell or CellArea, mirroring
        /// ClearCellFor.
        /// </summary>
        public static void SetNewCellFor(DXEntity entity)
        {
            if (!DXWorldGrid.ExistCell(entity._Cell))
                return;

            if (entity.Size.GetMaxDimension() > 1)
            {
                var cellArea = DXWorldGrid.FixCellArea(entity.CellArea);
                for (var x = cellArea.X; x < cellArea.Right; x++)
                {
                    _LocksEntitiesAtCell[x].EnterWriteLock();
                    for (var y = cellArea.Y; y < cellArea.Bottom; y++)
                    {
                        if (ExistCell(x, y))
                            _EntitiesAtCell[x, y].Add(entity);
                    }
                    _LocksEntitiesAtCell[x].ExitWriteLock();
                }
            }
            else
            {
                _LocksEntitiesAtCell[entity._Cell.X].EnterWriteLock();
                _EntitiesAtCell[entity._Cell.X, entity._Cell.Y].Add(entity);
                _LocksEntitiesAtCell[entity._Cell.X].ExitWriteLock();
            }
        }

        /// <summary>
        /// Moves the entity's registration from its current cells to those of newPosition. Nothing
        /// happens when either cell is outside the grid, or when the cell does not change, even if
        /// a multi-cell entity's area shifts. _Cell and CellArea are only read here, not written.
        /// </summary>
        public static void SetNewCellFor(DXEntity entity, PointF newPosition)
        {
            if (!DXWorldGrid.ExistCell(entity._Cell))
                return;

            var newCell = DXWorldGrid.CellFromPoint(newPosition);

            if (!DXWorldGrid.ExistCell(newCell))
                return;


            if (newCell == entity._Cell)
                return;

            if (entity.Size.GetMaxDimension() > 1)
            {
                // Removes from the current area first, using CellArea.
                var cellArea = DXWorldGrid.FixCellArea(entity.CellArea);
                for (var x = cellArea.X; x < cellArea.Right; x++)
                {
                    _LocksEntitiesAtCell[x].EnterWriteLock();
                    for (var y = cellArea.Y; y < cellArea.Bottom; y++)
                    {
                        if (ExistCell(x, y))
                            _EntitiesAtCell[x, y].Remove(entity);
                    }
                    _LocksEntitiesAtCell[x].ExitWriteLock();
                }

                // The new area is centred on newPosition: a 3 by 3 entity at (10.4,10.4) gives
                // (8.9, 8.9, 3, 3), rounded to cells 9..11.
                cellArea = DXWorldGrid.FixCellArea(
                    DXWorldGrid.CellAreaFromArea(new RectangleF(newPosition.X - entity.Width / 2f,
                        newPosition.Y - entity.Height / 2f, entity.Width, entity.Height)));
                for (var x = cellArea.X; x < cellArea.Right; x++)
                {
                    _LocksEntitiesAtCell[x].EnterWriteLock();
                    for (var y = cellArea.Y; y < cellArea.Bottom; y++)
                    {
                        if (ExistCell(x, y))
                            _EntitiesAtCell[x, y].Add(entity);
                    }
                    _LocksEntitiesAtCell[x].ExitWriteLock();
                }
            }
            else
            {
                // Added to the new cell before being removed from the old one, so a concurrent
                // reader can briefly see it in both.
                _LocksEntitiesAtCell[newCell.X].EnterWriteLock();
                _EntitiesAtCell[newCell.X, newCell.Y].Add(entity);
                _LocksEntitiesAtCell[newCell.X].ExitWriteLock();

                _LocksEntitiesAtCell[entity._Cell.X].EnterWriteLock();
                _EntitiesAtCell[entity._Cell.X, entity._Cell.Y].Remove(entity);
                _LocksEntitiesAtCell[entity._Cell.X].ExitWriteLock();
            }
        }

        #region FirstEntityAtCell


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T FirstEntityAtCell<T>(Point cell)
            where T : DXEntity
        {
            // Delegates to the x, y overload.
            return DXWorldGrid.FirstEntityAtCell<T>(cell.X, cell.Y);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T FirstEntityAtCell<T>(int x, int y)
            where T : DXEntity
        {
            // Cells outside the grid hold no entities.
            if (!DXWorldGrid.ExistCell(x, y))
                return null;

            // Read lock on the column; it is released on both return paths below.
            _LocksEntitiesAtCell[x].EnterReadLock();
            var entities = _EntitiesAtCell[x, y];
            for (var e = 0; e < entities.Count; e++)
                if (entities[e] is T)
                {
                    _LocksEntitiesAtCell[x].ExitReadLock();
                    // The read lock is released before the cast, so the return does not hold the
                    // column.
                    return (T)entities[e];
                }
            _LocksEntitiesAtCell[x].ExitReadLock();

            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DXEntity FirstEntityAtCell(Point cell, uint mask)
        {
            // Delegates to the x, y overload.
            return FirstEntityAtCell(cell.X, cell.Y, mask);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static DXEntity FirstEntityAtCell(int x, int y, uint mask)
        {
            if (!DXWorldGrid.ExistCell(x, y))
                return null;

            _LocksEntitiesAtCell[x].EnterReadLock();
            var entities = _EntitiesAtCell[x, y];
            for (var e = 0; e < entities.Count; e++)
                if (mask <= 0 || (entities[e].BodyCategoryMask & mask) != 0)
                {
                    var entity = entities[e];
                    _LocksEntitiesAtCell[x].ExitReadLock();
                    return entity;
                }
            _LocksEntitiesAtCell[x].ExitReadLock();

            return null;
        }
        #endregion

        #region EntitiesAtCell

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static List<DXEntity> EntitiesAtCell(Point cell)
        {
            // Delegates to the x, y overload.
            return EntitiesAtCell(cell.X, cell.Y);
        }

        /// <summary>
        /// Copies the cell's entities into this thread's reusable list and returns that list. The
        /// caller must finish with it before calling any method that uses the same buffer again on
        /// this thread.
        /// </summary>
        public static List<DXEntity> EntitiesAtCell(int x, int y)
        {            
            InitThreadStaticEntitiesAtCellList();

            // OPTIMIZATION, RETURN EMPTY CELL

            if (!DXWorldGrid.ExistCell(x, y))
                return _CurrentEntitiesAtCellList;

            // LOCK TO READ
            _LocksEntitiesAtCell[x].EnterReadLock();
            // Copying under the read lock lets callers iterate without holding the column lock.
            _CurrentEntitiesAtCellList.AddRange(_EntitiesAtCell[x, y]);
            _LocksEntitiesAtCell[x].ExitReadLock();

            return _CurrentEntitiesAtCellList;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static List<DXEntity> EntitiesAtCell(Point cell, uint mask)
        {
            // Delegates to the x, y overload.
            return EntitiesAtCell(cell.X, cell.Y, mask);
        }

        /// <summary>
        /// Same as the unmasked overload, keeping only entities that match mask; a zero mask keeps
        /// all.
        /// </summary>
        public static List<DXEntity> EntitiesAtCell(int x, int y, uint mask)
        {
            InitThreadStaticEntitiesAtCellList();

            // Optimization, return empty cell
            if (!DXWorldGrid.ExistCell(x, y))
                return _CurrentEntitiesAtCellList;

            // Lock to read
            _LocksEntitiesAtCell[x].EnterReadLock();
            var entitiesList = _EntitiesAtCell[x, y];
            for (var e = 0; e < entitiesList.Count; e++)
                if (mask <= 0 || (entitiesList[e].BodyCategoryMask & mask) != 0)
                    _CurrentEntitiesAtCellList.Add(entitiesList[e]);
            _LocksEntitiesAtCell[x].ExitReadLock();            

            // Return list
            return _CurrentEntitiesAtCellList;
        }
            //try to find entitys with big size. (maybe detect in other better way if they are big). let s see

        public static List<DXEntity> EntitiesAtCellArea(
        Rectangle cellArea,
        uint mask
        )
        {
        
            // Collects matching entities from every cell of the half-open area into this thread's
            // reusable list. When no debugger is attached, an exception ends the scan and the list
            // gathered so far is returned.
            InitThreadStaticEntitiesAtCellList();
            try
            {
                // Verify cell is in grid
                int minX = Math.Max(0, cellArea.X);
                int maxX = Math.Min(DXWorldGrid.NCells - 1, cellArea.Right - 1);
                int minY = Math.Max(0, cellArea.Y);
                int maxY = Math.Min(DXWorldGrid.NCells - 1, cellArea.Bottom - 1);
                for (int x = minX; x <= maxX; x++)
                {
                    _LocksEntitiesAtCell[x].EnterReadLock();
                    for (int y = minY; y <= maxY; y++)
                    {
                        List<DXEntity> l = _EntitiesAtCell[x, y];
                        for (int e = 0; e < l.Count; e++)
                        {
                            var entity = l[e];
                            // The else belongs to the inner if: an entity that passes the mask is
                            // added unless it is wider than one cell and already listed, because
                            // multi-cell entities appear in several cells.
                            if (mask <= 0 || (entity.BodyCategoryMask & mask) != 0)
                                if (entity.Width > 1 && _CurrentEntitiesAtCellList.Contains(entity))
                                    continue;
                                else
                                    _CurrentEntitiesAtCellList.Add(entity);
                        }
                    }
                    _LocksEntitiesAtCell[x].ExitReadLock();
                }
            }
            catch when (!DXGame.IsDebuggerAttached) {}

            // Return list
            return _CurrentEntitiesAtCellList;
        }

        #endregion

        public static bool AnyEntityAtCell(Point cell)
        {
            // Delegates to the x, y overload.
            return AnyEntityAtCell(cell.X, cell.Y);
        }

        /// <summary>
        /// True when the cell lists any entity; cells outside the grid give false.
        /// </summary>
        public static bool AnyEntityAtCell(int x, int y)
        {
            // Optimization, return empty cell
            if (!DXWorldGrid.ExistCell(x, y))
                return false;

            _LocksEntitiesAtCell[x].EnterReadLock();
            // The read lock is released on both paths before returning.
            if (_EntitiesAtCell[x, y].Count > 0)
            {
                _LocksEntitiesAtCell[x].ExitReadLock();
                return true;
            }
            _LocksEntitiesAtCell[x].ExitReadLock();

            // Return list
            return false;
        }

        public static bool AnyEntityAtCell(Point cell, uint mask)
        {
            // Delegates to the x, y overload.
            return AnyEntityAtCell(cell.X, cell.Y, mask);
        }

        /// <summary>
        /// True when the cell lists an entity that matches mask; a zero mask accepts any entity.
        /// </summary>
        public static bool AnyEntityAtCell(int x, int y, uint mask)
        {
            // Optimization, return empty cell
            if (!DXWorldGrid.ExistCell(x, y))
                return false;
            
            _LocksEntitiesAtCell[x].EnterReadLock();
            //Lista local de entitys para llamadas a funciones sin Linq, directo sobre lista array
            List<DXEntity> entitysList = _EntitiesAtCell[x, y];
            for (var e = 0; e < entitysList.Count; e++)
                if (mask <= 0 || (entitysList[e].BodyCategoryMask & mask) != 0)
                {
                    _LocksEntitiesAtCell[x].ExitReadLock();
                    return true;
                }
            _LocksEntitiesAtCell[x].ExitReadLock();

            // Return list
            return false;
        }

        /// <summary>
        /// Searches the lists of the area for this entity by reference. The loop bounds include
        /// Right and Bottom, so the column and row just past the rectangle are scanned too.
        /// </summary>
        public static bool IsEntityInCellArea(DXEntity entity, Rectangle cellArea)
        {
            for (var x = Math.Max(0, cellArea.X); x <= Math.Min(DXWorldGrid.NCells - 1, cellArea.Right); x++)
            {
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = Math.Max(0, cellArea.Y); y <= Math.Min(DXWorldGrid.NCells - 1, cellArea.Bottom); y++)
                    if (_EntitiesAtCell[x, y].Contains(entity))
                    {
                        _LocksEntitiesAtCell[x].ExitReadLock();
                        return true;
                    }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }
            return false;
        }

        /// <summary>
        /// Calls f for entities in the cells whose squared distance from cell is within radius²,
        /// and stops as soon as f returns false. A multi-cell entity is passed once for each
        /// covered cell in range.
        /// </summary>
        public static void ProcessEntitiesAtCell(Point cell, int radius, Func<DXEntity, bool> f)
        {
            // OPTIMIZATION, NO ANGULOS etc... Y MISMO ORIGEN
            var x1 = cell.X;
            var y1 = cell.Y;
            // First optimization, not get all areas
            // Cull first and last cel area
            int x0 = Math.Max(0, x1 - radius), x2 = Math.Min(DXWorldGrid.NCells - 1, x1 + radius);
            int y0 = Math.Max(0, y1 - radius), y2 = Math.Min(DXWorldGrid.NCells - 1, y1 + radius);

            // Expand
            radius *= radius;
            for (var x = x0; x <= x2; x++)
            {
                var dx = x1 - x;
                var ddx = dx * dx;
                for (var y = y0; y <= y2; y++)
                {
                    dx = (y1 - y) * (y1 - y);
                    if (ddx + dx <= radius)
                    {
                        // This is the thread's shared EntitiesAtCell buffer, so f must not call
                        // EntitiesAtCell or GetObjectAt on the same thread, or the list being
                        // iterated is cleared.
                        var l = DXWorldGrid.EntitiesAtCell(x, y);   
                        for (var e = 0; e < l.Count; e++)
                        {
                            var o = l[e];
                            if (!f(o))
                                return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Calls f for matching entities within radius of p, scanning the square of cells that
        /// bounds the circle, and stops when f returns false.
        /// </summary>
        public static void ProcessEntitiesAtPoint(PointF p, float radius, uint mask, Func<DXEntity, bool> f)
        {
            // p (5.5,5.5) with radius 1.2 scans x and y from floor(4.3) = 4 to ceil(6.7) = 7,
            // clamped to the grid.
            int x1 = Math.Max(0, (int)Math.Floor(p.X - radius));
            int x2 = Math.Min(DXWorldGrid.NCells - 1, (int)Math.Ceiling(p.X + radius));
            int y1 = Math.Max(0, (int)Math.Floor(p.Y - radius));
            int y2 = Math.Min(DXWorldGrid.NCells - 1, (int)Math.Ceiling(p.Y + radius));

            radius *= radius;
            for (var x = x1; x <= x2; x++)
            {
                for (var y = y1; y <= y2; y++)
                {
                    // Uses the thread's EntitiesAtCell buffer, so f must not call EntitiesAtCell
                    // on this thread.
                    var l = DXWorldGrid.EntitiesAtCell(x, y);
                    for (var e = 0; e < l.Count; e++)
                    {
                        var o = l[e];
                        if (mask <= 0 || (o.BodyCategoryMask & mask) != 0)
                            if (o.Width > 1 || p.Distance2To(o.Position) <= radius)
                                if (!f(o))
                                    return;
                    }
                }
            }
        }

        /// <summary>
        /// Picks a random entity from the cell circle, or null when there is none.
        /// </summary>
        public static DXEntity GetRandomEntityAtCell(Point cell, int radius, uint mask)
        {
            // This is the thread's circle buffer, which is overwritten by the next circle query on
            // this thread.
            var l = GetEntitiesInCircle(cell, radius, mask);
            if (l.Count == 0)
                return null;
            return l.RandomElement();
        }

        /// <summary>
        /// Returns the matching entity whose cell is nearest to cell by squared cell distance,
        /// within radius. Entity positions inside their cells are not used.
        /// </summary>
        public static DXEntity GetNearestEntityAtCell(Point cell, int radius, uint mask, Func<DXEntity, bool> wherePredicate = null)
        {
            DXEntity nearestEntity = null;
            var nearestDistance = int.MaxValue;            

            //buscar en nCells alrededor

            var x1 = cell.X;
            var y1 = cell.Y;
            // First optimization, not get all areas
            // Cull first and last cel area
            int minX = Math.Max(0, x1 - radius), maxX = Math.Min(DXWorldGrid.NCells - 1, x1 + radius);
            int minY = Math.Max(0, y1 - radius), maxY = Math.Min(DXWorldGrid.NCells - 1, y1 + radius);

            radius *= radius;
            for (var x = minX; x <= maxX; x++)
            {
                var d = x1 - x;
                var dd = d * d;
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = minY; y <= maxY; y++)
                {
                    // Squared cell distance: offset (1,2) gives 1 + 4 = 5.
                    d = (y1 - y) * (y1 - y);
                    var distance = dd + d;
                    if (distance <= radius)
                    {
                        var l = _EntitiesAtCell[x, y];
                        for (var e = 0; e < l.Count; e++)
                        {
                            var o = l[e];

                            if (o == null)
                                continue;

                            if (mask > 0 && (o.BodyCategoryMask & mask) == 0)
                                continue;

                            if (wherePredicate != null)
                            {
                                if (!wherePredicate(o))
                                    continue;
                            }

                            // Strictly closer only, so ties keep the entity found first; an entity
                            // in the centre cell (distance 0) is returned at once.
                            if (distance < nearestDistance)
                            {
                                if (distance <= 0.5f)
                                {
                                    _LocksEntitiesAtCell[x].ExitReadLock();
                                    return o;
                                }
                                nearestDistance = distance;
                                nearestEntity = o;
                            }
                        }
                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }

            return nearestEntity;
        }

        /// <summary>
        /// Returns the nearest matching entity around p, using cell distance from p's cell as a
        /// coarse filter and the entity's exact squared distance as a tiebreak.
        /// </summary>
        public static DXEntity GetNearestEntityAtPoint(PointF p, float radius, uint mask)
        {
            var cell = DXWorldGrid.CellFromPoint(p);
            DXEntity nearestEntity = null;

            var x1 = cell.X;
            var y1 = cell.Y;
            // First optimization, not get all areas
            // Cull first and last cel area
            int minX = Math.Max(0, (int)Math.Floor(p.X - radius)), maxX = Math.Min(DXWorldGrid.NCells - 1, (int)Math.Ceiling(p.X + radius));
            int minY = Math.Max(0, (int)Math.Floor(p.Y - radius)), maxY = Math.Min(DXWorldGrid.NCells - 1, (int)Math.Ceiling(p.Y + radius));


            // NOTE: we could make an optimization detecting when player is inside the cell, and in that case,
            //       p is the same as roundPoint(p), therefore, the origin and the center of the cell are in the same point.
            radius *= radius;

            float nearestDistance = int.MaxValue;
            // Cell-distance limit from the squared radius, rounded up: radius 2.5 gives 6.25, so
            // the limit is 7.
            int nearestDistance2 = (int)Math.Ceiling(radius);

            for (var x = minX; x <= maxX; x++)
            {
                var d = x1 - x;
                var dd = d * d;
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = minY; y <= maxY; y++)
                {
                    d = (y1 - y) * (y1 - y);
                    var distance = dd + d;
                    // Cells beyond the current limit are skipped; the limit moves to the distance
                    // of the last chosen entity's cell.
                    if (distance <= nearestDistance2)
                    {
                        var l = _EntitiesAtCell[x, y];
                        for (var e = 0; e < l.Count; e++)
                        {
                            var o = l[e];

                            if (o == null)
                                continue;

                            if (mask > 0 && (o.BodyCategoryMask & mask) == 0)
                                continue;

                            // A candidate replaces the current one when its cell is strictly
                            // nearer, or when its exact squared distance to p is smaller than the
                            // current best.
                            if (distance < nearestDistance2 || o.Distance2To(p) < nearestDistance)
                            {
                                nearestDistance2 = distance;
                                nearestEntity = o;
                                nearestDistance = nearestEntity.Distance2To(p);
                            }
                        }
                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }
            return nearestEntity;
        }    

        /// <summary>
        /// Returns the nearest matching entity within radius of p that has a scene object, lies at
        /// or beyond minRange, stands in the playable area and is visible from p through
        /// IsPointVisibleFrom.
        /// </summary>
        public static DXEntity GetNearestVisibleEntityAtPoint(PointF p, float radius, uint mask, uint opaqueMask, float minRange = 0f)
        {
            // Seguro que podemos hacer aqui una mejora de velocidad muy grande.
            // filtrando primero por distancia y luego viendo las que son visibles
            var cell = DXWorldGrid.CellFromPoint(p);
            DXEntity nearestEntity = null;

            var x1 = cell.X;
            var y1 = cell.Y;

            int minX = Math.Max(0, (int)Math.Floor(p.X - radius)), maxX = Math.Min(DXWorldGrid.NCells - 1, (int)Math.Ceiling(p.X + radius));
            int minY = Math.Max(0, (int)Math.Floor(p.Y - radius)), maxY = Math.Min(DXWorldGrid.NCells - 1, (int)Math.Ceiling(p.Y + radius));

            // Cell window of (ceil(radius) + 1)²: radius 4.5 gives 36, leaving room for entities
            // near a cell edge.
            int nearestDistance2 = (int)Math.Ceiling(radius) + 1;
            nearestDistance2 *= nearestDistance2;
            radius *= radius;
            var nearestDistance = radius;
            // Squared minimum range, truncated: minRange 2.5 gives 6, so cells at squared cell
            // distance under 6 are skipped.
            var minDistance = (int)(minRange * minRange);
            // The column whose read lock is held, so an exception still releases it.
            var lockedX = -1;
            try
            {
                for (var x = minX; x <= maxX; x++)
                {
                    var dd = x1 - x;
                    var ddd = dd * dd;
                    _LocksEntitiesAtCell[x].EnterReadLock();
                    lockedX = x;
                    for (var y = minY; y <= maxY; y++)
                    {
                        // Cells outside the level's playable area are skipped before any distance
                        // math.
                        if (!DXLevel.Current.IsCellInPlayableArea(x, y))
                            continue;
                        dd = (y1 - y) * (y1 - y);
                        var d2 = ddd + dd;
                        // After a hit the window shrinks to that entity's cell distance, so later
                        // cells farther out are skipped.
                        if (d2 > nearestDistance2)
                            continue;
                        if (d2 < minDistance)
                            continue;
                        var l = _EntitiesAtCell[x, y];
                        for (var e = 0; e < l.Count; e++)
                        {
                            var o = l[e];

                            if (o == null)
                                continue;

                            if (mask > 0 && (o.BodyCategoryMask & mask) == 0)
                                continue;

                            var distance = o.Distance2To(p);

                            // Exact squared distance must beat the best so far, which starts at
                            // radius².
                            if (distance >= nearestDistance)
                                continue;

                            if (o.SceneObject == null)
                                continue;

                            // Important
                            if (!DXWorldGrid.IsPointVisibleFrom(p, o.Position, opaqueMask))
                                continue;

                            nearestDistance2 = d2;
                            nearestEntity = o;
                            nearestDistance = distance;
                        }
                    }
                    _LocksEntitiesAtCell[x].ExitReadLock();
                    lockedX = -1;
                }
                return nearestEntity;
            }
            catch when (!DXGame.IsDebuggerAttached)
            {
                // Releases the column still locked when the exception happened, then returns the
                // best entity found so far. With a debugger attached the exception propagates
                // instead.
                if (lockedX >= 0)
                    _LocksEntitiesAtCell[lockedX].ExitReadLock();
                return nearestEntity;
            }
        }

        /// <summary>
        /// Collects every matching entity strictly within radius of p and visible from p into this
        /// thread's buffer, and returns a random one.
        /// </summary>
        public static DXEntity GetRandomVisibleEntityAtPoint(PointF p, float radius, uint mask, uint opaqueMask)
        {
            // Clears the buffer left by this thread's previous call.
            InitThreadStaticEntitiesAtRandomVisibleEntityAtPoint();
            // Seguro que podemos hacer aqui una mejora de velocidad muy grande.
            // filtrando primero por distancia y luego viendo las que son visibles
            var cell = DXWorldGrid.CellFromPoint(p);

            var x1 = cell.X;
            var y1 = cell.Y;

            int minX = Math.Max(0, (int)Math.Floor(p.X - radius)), maxX = Math.Min(DXWorldGrid.NCells - 1, (int)Math.Ceiling(p.X + radius));
            int minY = Math.Max(0, (int)Math.Floor(p.Y - radius)), maxY = Math.Min(DXWorldGrid.NCells - 1, (int)Math.Ceiling(p.Y + radius));

            radius *= radius;
            for (var x = minX; x <= maxX; x++)
            {
                var d = x1 - x;
                var dd = d * d;
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = minY; y <= maxY; y++)
                {
                    d = (y1 - y) * (y1 - y);
                    var l = _EntitiesAtCell[x, y];
                    for (var e = 0; e < l.Count; e++)
                    {
                        var o = l[e];

                        if (o == null)
                            continue;

                        if (mask > 0 && (o.BodyCategoryMask & mask) == 0)
                            continue;

                        // This is VERY IMPORTANT!! restrict the distances, for optimitation purpouses
                        if (o.Distance2To(p) >= radius)
                            continue;

                        // Each candidate within range gets its own line-of-sight walk.
                        if (!DXWorldGrid.IsPointVisibleFrom(p, o.Position, opaqueMask))
                            continue;

                        _CurrentEntitiesAtRandomVisibleEntityAtPoint.Add(o);
                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }

            // The pick comes from the per-thread buffer, which this same method clears on its next
            // call on this thread.
            return _CurrentEntitiesAtRandomVisibleEntityAtPoint.RandomElement();
            
        }

        /// <summary>
        /// Scans the square of cells around p under each column's read lock.
        /// </summary>
        public static DXEntity GetNearestEntityAtPointOld(PointF p, float radius, uint mask)
        {
            DXEntity nearestEntity = null;
            float nearestDistance = 0;

            int minX = Math.Max(0, (int)Math.Floor(p.X - radius)), maxX = Math.Min(DXWorldGrid.NCells - 1, (int)Math.Ceiling(p.X + radius));
            int minY = Math.Max(0, (int)Math.Floor(p.Y - radius)), maxY = Math.Min(DXWorldGrid.NCells - 1, (int)Math.Ceiling(p.Y + radius));

            radius *= radius;
            float nearestDistance2 = radius + 0.1f;

            // Optimization consts
            int px = (int)Math.Round(p.X);
            int py = (int)Math.Round(p.Y);

            // NOTE: we could make an optimization detecting when player is inside the cell, and in that case,
            //       p is the same as roundPoint(p), therefore, the origin and the cell center are in the same point.
            bool dontCullThisOne = false;

            for (var x = minX; x <= maxX; x++)
            {
                var d = px - x;
                var dd = d * d;
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = minY; y <= maxY; y++)
                {
                    var l = _EntitiesAtCell[x, y];
                    for (var e = 0; e < l.Count; e++)
                    {
                        var o = l[e];

                        if (mask > 0 && (o.BodyCategoryMask & mask) == 0)
                            continue;

                        if (dontCullThisOne)
                        {
                            dontCullThisOne = false;
                            d = (py - y) * (py - y);

                            nearestDistance = dd + d;
                            if (nearestDistance > nearestDistance2)
                                break; // Do not cull all, because for others y or x indices the distance colud be correct
                        }

                        // Candidates passing the mask fold their squared distance to p into
                        // nearestDistance with Math.Min. An entity is kept when that value is
                        // below nearestDistance2, which starts at radius² + 0.1 and takes each
                        // kept value.
                        nearestDistance = System.Math.Min(nearestDistance, p.Distance2To(o.Position));

                        if (nearestDistance >= nearestDistance2) continue;


                        nearestDistance2 = nearestDistance;
                        nearestEntity = o;

                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }

            return nearestEntity;
        }

        /// <summary>
        /// Lists matching entities in the cell circle that are visible from the circle's centre
        /// cell. The result goes into the caller's list, which is cleared first, or into this
        /// thread's circle buffer.
        /// </summary>
        public static List<DXEntity> GetVisibleEntitiesInCircle(Point cell, int radius, uint mask, uint opaqueMask, List<DXEntity> entities = null)
        {
            if (entities == null)
            {
                InitThreadStaticEntitiesAtCircle();
                entities = _CurrentEntitiesAtCircle;
            }
            else
                entities.Clear();

            var x1 = cell.X;
            var y1 = cell.Y;
            // First optimization, not get all areas
            // Cull first and last cel area
            int minX = Math.Max(0, x1 - radius), maxX = Math.Min(DXWorldGrid.NCells - 1, x1 + radius);
            int minY = Math.Max(0, y1 - radius), maxY = Math.Min(DXWorldGrid.NCells - 1, y1 + radius);

            radius *= radius;

            var pointForwardCell = new Point(-1, -1);
            for (var x = minX; x <= maxX; x++)
            {
                var d = x1 - x;
                var dd = d * d;
                pointForwardCell.X = x;
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = minY; y <= maxY; y++)
                {
                    d = y1 - y;
                    // Squared cell distance beyond radius² skips the cell.
                    if (dd + d * d > radius)
                        continue;
                    pointForwardCell.Y = y;
                    var l = _EntitiesAtCell[x, y];
                    
                    for (var e = 0; e < l.Count; e++)
                    {
                        var o = l[e];

                        if (mask > 0 && (o.BodyCategoryMask & mask) == 0)
                            continue;
                        // Sight is tested from the circle centre cell's corner.
                        if (!DXWorldGrid.IsPointVisibleFrom(cell, o.Position, opaqueMask))
                            continue;
                        // Multi-cell entities are checked for duplicates, because they are listed
                        // in every cell they cover.
                        if (o.Width > 1 && entities.Contains(o))
                            continue;

                        // Add
                        entities.Add(o);
                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }

            // Return list
            return entities;
        }
        /// <summary>
        /// Lists matching entities in the cells within radius of cell, by squared cell distance,
        /// into the caller's cleared list or this thread's circle buffer.
        /// </summary>
        public static List<DXEntity> GetEntitiesInCircle(Point cell, int radius, uint mask, List<DXEntity> entities = null)
        {
            if (entities == null)
            {
                InitThreadStaticEntitiesAtCircle();
                entities = _CurrentEntitiesAtCircle;
            }
            else
                entities.Clear();


            // OPTIMIZATION, NO ANGULOS etc... Y MISMO ORIGEN
            var x1 = cell.X;
            var y1 = cell.Y;
            // First optimization, not get all areas
            // Cull first and last cel area
            int x0 = Math.Max(0, x1 - radius), x2 = Math.Min(DXWorldGrid.NCells - 1, x1 + radius);
            int y0 = Math.Max(0, y1 - radius), y2 = Math.Min(DXWorldGrid.NCells - 1, y1 + radius);

            // Expand
            radius *= radius;
            for (var x = x0; x <= x2; x++)
            {
                var d = x1 - x;
                var dd = d * d;
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = y0; y <= y2; y++)
                {
                    d = y1 - y;
                    if (dd + d * d <= radius)
                    {
                        var l = _EntitiesAtCell[x, y];
                        for (var e = 0; e < l.Count; e++)
                        {
                            var o = l[e];

                            if (mask <= 0 || (o.BodyCategoryMask & mask) != 0)
                            {
                                // Only multi-cell entities can appear in several cells, so only
                                // they are checked for duplicates.
                                if (o.Width > 1 && entities.Contains(o))
                                    continue;
                                entities.Add(o);
                            }                                
                        }
                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }

            // Return list
            return entities;
        }
        /// <summary>
        /// Lists matching entities whose bodies reach within radius of p, scanning the square of
        /// cells around the circle.
        /// </summary>
        public static List<DXEntity> GetEntitiesInCircle(PointF p, float radius, uint mask, List<DXEntity> entities = null)
        {
            if (entities == null)
            {
                InitThreadStaticEntitiesAtCircle();
                entities = _CurrentEntitiesAtCircle;
            }
            else
                entities.Clear();

            // The bounding square of the circle, rounded outward before clamping to the grid.
            var x1 = (int)Math.Floor(p.X - radius);
            var x2 = (int)Math.Ceiling(p.X + radius);
            var y1 = (int)Math.Floor(p.Y - radius);
            var y2 = (int)Math.Ceiling(p.Y + radius);

            int x0 = Math.Max(0, x1), x3 = Math.Min(DXWorldGrid.NCells - 1, x2);
            int y0 = Math.Max(0, y1), y3 = Math.Min(DXWorldGrid.NCells - 1, y2);
            for (var x = x0; x <= x3; x++)
            {
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = y0; y <= y3; y++)
                {
                    var l = _EntitiesAtCell[x, y];
                    for (var e = 0; e < l.Count; e++)
                    {
                        var o = l[e];

                        if (mask <= 0 || (o.BodyCategoryMask & mask) != 0)
                        {
                            // Multi-cell entities are added without a distance test, once.
                            if (o.Width > 1)
                            {
                                if (entities.Contains(o))
                                    continue;
                            }
                            else
                            {
                                // Single-cell entities count when their radius reaches the circle:
                                // p (5,5), radius 2, entity at (7.5,5) with Radius 0.6 gives 6.25
                                // ≤ 2.6² = 6.76, so it is kept.
                                if (p.Distance2To(o.Position) > (radius + o.Radius) * (radius + o.Radius))
                                    continue;
                            }

                            entities.Add(o);
                        }
                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }

            return entities;
        }

        /// <summary>
        /// True when any matching entity is listed in a cell within radius of cell, by squared cell
        /// distance.
        /// </summary>
        public static bool AnyEntityInCellCircle(Point cell, int radius, uint mask)
        {
            var x1 = cell.X;
            var y1 = cell.Y;
            // First optimization, not get all areas
            // Cull first and last cel area
            int minX = Math.Max(0, x1 - radius), maxX = Math.Min(DXWorldGrid.NCells - 1, x1 + radius);
            int minY = Math.Max(0, y1 - radius), maxY = Math.Min(DXWorldGrid.NCells - 1, y1 + radius);

            radius *= radius;
            for (var x = minX; x <= maxX; x++)
            {
                var d = x1 - x;
                var dd = d * d;
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = minY; y <= maxY; y++)
                {
                    d = (y1 - y) * (y1 - y);
                    if (dd + d > radius)
                        continue;
                    var l = _EntitiesAtCell[x, y];
                    
                    for (var e = 0; e < l.Count; e++)
                    {
                        var o = l[e];

                        if (mask <= 0 || (o.BodyCategoryMask & mask) != 0)                        
                        {
                            // Releases the column lock before the early return.
                            _LocksEntitiesAtCell[x].ExitReadLock();
                            return true;
                        }
                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }

            return false;
        }

        /// <summary>
        /// True when a matching entity's position lies within radius of p; entity sizes are not
        /// considered.
        /// </summary>
        public static bool AnyEntityInCircle(PointF p, float radius, uint mask)
        {
            var x1 = (int)Math.Floor(p.X - radius);
            var x2 = (int)Math.Ceiling(p.X + radius);
            var y1 = (int)Math.Floor(p.Y - radius);
            var y2 = (int)Math.Ceiling(p.Y + radius);

            int x0 = Math.Max(0, x1), x3 = Math.Min(DXWorldGrid.NCells - 1, x2);
            int y0 = Math.Max(0, y1), y3 = Math.Min(DXWorldGrid.NCells - 1, y2);

            radius *= radius;
            // A small slack on the squared radius: radius 2 accepts squared distances below 4.1.
            float radius2 = radius + 0.1f;
            for (var x = x0; x <= x3; x++)
            {
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = y0; y <= y3; y++)
                {
                    var l = _EntitiesAtCell[x, y];
                    for (var e = 0; e < l.Count; e++)
                    {
                        var o = l[e];

                        if (mask <= 0 || (o.BodyCategoryMask & mask) != 0)
                        {
                            if (p.Distance2To(o.Position) >= radius2)
                                continue;

                            _LocksEntitiesAtCell[x].ExitReadLock();
                            return true;
                        }
                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }

            return false;
        }

        /// <summary>
        /// True when a matching entity's position lies inside area.
        /// </summary>
        public static bool AnyEntityInArea(RectangleF area, uint mask)
        {
            var x1 = (int)Math.Floor(area.X);
            // Covers every cell the area overlaps: area (2.5, 3, 2, 1) scans x 2..4 and y 3..3.
            var x2 = (int)Math.Ceiling(area.Right) - 1;
            var y1 = (int)Math.Floor(area.Y);
            var y2 = (int)Math.Ceiling(area.Bottom) - 1;

            int x0 = Math.Max(0, x1), x3 = Math.Min(DXWorldGrid.NCells - 1, x2);
            int y0 = Math.Max(0, y1), y3 = Math.Min(DXWorldGrid.NCells - 1, y2);
            for (var x = x0; x <= x3; x++)
            {
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = y0; y <= y3; y++)
                {
                    var l = _EntitiesAtCell[x, y];
                    for (var e = 0; e < l.Count; e++)
                    {
                        var o = l[e];

                        if (mask <= 0 || (o.BodyCategoryMask & mask) != 0)
                        {                            
                            // RectangleF.Contains includes the left and top edges and excludes the
                            // right and bottom edges.
                            if (area.Contains(o.Position))
                            {
                                _LocksEntitiesAtCell[x].ExitReadLock();
                                return true;
                            }
                        }
                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }

            return false;
        }

        /// <summary>
        /// True when any matching entity is listed in the area's cells. The bounds include Right
        /// and Bottom, so the column and row just past the rectangle are scanned as well.
        /// </summary>
        public static bool AnyEntityInCellArea(Rectangle cellArea, uint mask)
        {

            int x1 = Math.Max(0, cellArea.X);
            int x2 = Math.Min(DXWorldGrid.NCells - 1, cellArea.Right);
            int y1 = Math.Max(0, cellArea.Y);
            int y2 = Math.Min(DXWorldGrid.NCells - 1, cellArea.Bottom);
        
            for (var x = x1; x <= x2; x++)
            {
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = y1; y <= y2; y++)
                {
                    var l = _EntitiesAtCell[x, y];
                    for (var e = 0; e < l.Count; e++)
                    {
                        var o = l[e];

                        if (mask <= 0 || (o.BodyCategoryMask & mask) != 0)
                        {
                            _LocksEntitiesAtCell[x].ExitReadLock();
                            return true;
                        }
                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }

            return false;
        }        


        /// <summary>
        /// Counts matching list entries in the cells within radius of cell.
        /// </summary>
        public static int CountEntitiesInCircle(Point cell, int radius, uint mask)
        {
            int count = 0;

            var x1 = cell.X;
            var y1 = cell.Y;
            // First optimization, not get all areas
            // Cull first and last cel area
            int minX = Math.Max(0, x1 - radius), maxX = Math.Min(DXWorldGrid.NCells - 1, x1 + radius);
            int minY = Math.Max(0, y1 - radius), maxY = Math.Min(DXWorldGrid.NCells - 1, y1 + radius);

            // Expand
            radius *= radius;
            for (var x = minX; x <= maxX; x++)
            {
                var d = x1 - x;
                var dd = d * d;
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = minY; y <= maxY; y++)
                {
                    d = (y1 - y) * (y1 - y);
                    if (dd + d <= radius)
                    {
                        var l = _EntitiesAtCell[x, y];                        
                        for (var e = 0; e < l.Count; e++)
                        {
                            var o = l[e];

                            if (mask <= 0 || (o.BodyCategoryMask & mask) != 0)
                            {
                                // Each list entry counts, so a multi-cell entity counts once for
                                // each covered cell in range.
                                count++; 
                            }
                        }
                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }

            // Return count
            return count;
        }        

        /// <summary>
        /// Counts every list entry in the cells within radius of cell, with no mask filter.
        /// </summary>
        public static int CountEntitiesInCircle(Point cell, int radius)
        {
            int count = 0;
            
            // OPTIMIZATION, NO ANGULOS etc... Y MISMO ORIGEN
            var x1 = cell.X;
            var y1 = cell.Y;
            // First optimization, not get all areas
            // Cull first and last cel area
            int x0 = Math.Max(0, x1 - radius), x2 = Math.Min(DXWorldGrid.NCells - 1, x1 + radius);
            int y0 = Math.Max(0, y1 - radius), y2 = Math.Min(DXWorldGrid.NCells - 1, y1 + radius);
            
            // Expand
            radius *= radius;
            for (var x = x0; x <= x2; x++)
            {
                var d = x1 - x;
                var dd = d * d;
                _LocksEntitiesAtCell[x].EnterReadLock();
                for (var y = y0; y <= y2; y++)
                {
                    d = (y1 - y) * (y1 - y);
                    if (dd + d <= radius)
                    {
                        // Uses the list sizes directly, so multi-cell entities count once per
                        // covered cell.
                        count += DXWorldGrid._EntitiesAtCell[x, y].Count;
                    }
                }
                _LocksEntitiesAtCell[x].ExitReadLock();
            }

            // Return count
            return count;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsAnyEntityOfTemplateAtCell(Point cell, DXEntityTemplate template)
        {
            // Delegates to the x, y overload.
            return IsAnyEntityOfTemplateAtCell(cell.X, cell.Y, template);
        }

        /// <summary>
        /// True when an entity with this exact template object is listed in the cell. There is no
        /// ExistCell check, so x and y must lie in the grid.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsAnyEntityOfTemplateAtCell(int x, int y, DXEntityTemplate template)
        {
            _LocksEntitiesAtCell[x].EnterReadLock();
            // try/finally releases the read lock on both the early return and the fall-through.
            try
            {
                // OPTIMIZATION, NO ANGULOS etc... Y MISMO ORIGEN
                var l = _EntitiesAtCell[x, y];
                for (var e = 0; e < l.Count; e++)
                {
                    var o = l[e];
                    if (o.Template == template)
                        return true;
                }
                return false;
            }
            finally
            {
                _LocksEntitiesAtCell[x].ExitReadLock();
            }
        }
        #endregion
        /// <summary>
        /// Entities registered per cell by SetNewCellFor. Every access locks the matching column in
        /// _LocksEntitiesAtCell. The array is null until Create and after Clear.
        /// </summary>
        static List<DXEntity>[,] _EntitiesAtCell = null;
        /// <summary>
        /// One read-write lock per x column, so queries on different columns do not block each
        /// other.
        /// </summary>
        static DXSimpleReadWriteLock[] _LocksEntitiesAtCell = null;
        #endregion       
    }
}
