using System;
using System.Collections.Generic;
using System.Drawing;

namespace CyvaNex.Algorithms
{
    /// <summary>
    /// Estimate of the remaining cost used by PathFinderFast.
    /// </summary>
    public enum HeuristicFormula
    {
        /// <summary>
        /// Integer distance over the allowed moves: octile with diagonals, Manhattan without.
        /// </summary>
        Fast,
    }

    /// <summary>
    /// A cell of a path found by PathFinderFast.
    /// </summary>
    public struct PathFinderNode
    {
        public int X, Y;
    }

    /// <summary>
    /// A* search over a grid indexed [x, y] and kept by reference. The grid is only read, so it may
    /// change between and during searches. A cell is passable when (grid[x, y] &amp; mask) == 0; cells
    /// outside the grid never are. One instance serves one thread at a time.
    /// </summary>
    public class PathFinderFast
    {
        private const int StepCost = 10, HeavyDiagonalCost = 14, NoDirection = 255;
        // The first four moves are straight, the last four diagonal.
        private static readonly int[] DX = { 1, 0, -1, 0, 1, -1, -1, 1 };
        private static readonly int[] DY = { 0, 1, 0, -1, 1, 1, -1, -1 };

        private readonly uint[,] _Grid;
        private readonly int _Width, _Height;
        // Per cell, allocated on the first search: cost from the start, move that reached it, and a
        // mark that equals _Run while open and _Run + 1 once closed, so nothing is cleared per search.
        private int[] _G, _Mark;
        private byte[] _Dir;
        private int _Run;
        // Open list: binary min-heap on F; stale entries are skipped when popped.
        private int[] _HeapCell = new int[1024], _HeapF = new int[1024];
        private int _HeapCount;

        public bool Diagonals { get; set; }
        /// <summary>
        /// Diagonal steps cost 1.4 straight steps instead of one.
        /// </summary>
        public bool HeavyDiagonals { get; set; }
        /// <summary>
        /// Each turn costs one extra straight step.
        /// </summary>
        public bool PunishChangeDirection { get; set; }
        /// <summary>
        /// Raises the estimate by 0.1% so equal-cost cells nearer the end are expanded first.
        /// </summary>
        public bool TieBreaker { get; set; }
        public HeuristicFormula Formula { get; set; }
        /// <summary>
        /// The most cells expanded before a search gives up.
        /// </summary>
        public int SearchLimit { get; set; }

        public PathFinderFast(uint[,] grid)
        {
            _Grid = grid;
            _Width = grid.GetLength(0);
            _Height = grid.GetLength(1);
        }

        /// <summary>
        /// Returns the path with end as item 0 and start as the last item, each item 8-adjacent to the
        /// next, or null when end is not reached within SearchLimit expanded cells. With nearPath, the
        /// path to the expanded cell nearest to end is returned instead of null. The start cell is not
        /// tested; diagonal steps past a blocked corner are refused.
        /// </summary>
        public List<PathFinderNode> FindPath(Point start, Point end, uint mask, bool nearPath)
        {
            if (start.X < 0 || start.Y < 0 || start.X >= _Width || start.Y >= _Height)
                return null;
            if (_G == null)
            {
                _G = new int[_Width * _Height];
                _Mark = new int[_G.Length];
                _Dir = new byte[_G.Length];
            }
            if (_Run >= int.MaxValue - 2)
            {
                Array.Clear(_Mark, 0, _Mark.Length);
                _Run = 0;
            }
            _Run += 2;
            int open = _Run, closed = _Run + 1;
            int directions = Diagonals ? 8 : 4, diagonalCost = HeavyDiagonals ? HeavyDiagonalCost : StepCost;

            int s = start.Y * _Width + start.X;
            _G[s] = 0;
            _Dir[s] = NoDirection;
            _Mark[s] = open;
            _HeapCount = 0;
            Push(s, Heuristic(start.X, start.Y, end, diagonalCost));

            int found = -1, best = s, bestH = int.MaxValue, expanded = 0;
            while (_HeapCount > 0)
            {
                int n = Pop();
                if (_Mark[n] == closed)
                    continue;
                _Mark[n] = closed;
                int x = n % _Width, y = n / _Width;
                if (x == end.X && y == end.Y)
                {
                    found = n;
                    break;
                }
                int h = Heuristic(x, y, end, diagonalCost);
                if (h < bestH || (h == bestH && _G[n] < _G[best]))
                {
                    best = n;
                    bestH = h;
                }
                if (expanded++ >= SearchLimit)
                    break;

                for (int d = 0; d < directions; d++)
                {
                    int nx = x + DX[d], ny = y + DY[d];
                    if (!IsPassable(nx, ny, mask) || (d >= 4 && (!IsPassable(nx, y, mask) || !IsPassable(x, ny, mask))))
                        continue;
                    int m = ny * _Width + nx;
                    if (_Mark[m] == closed)
                        continue;
                    int g = _G[n] + (d < 4 ? StepCost : diagonalCost);
                    if (PunishChangeDirection && _Dir[n] != NoDirection && _Dir[n] != d)
                        g += StepCost;
                    if (_Mark[m] == open && g >= _G[m])
                        continue;
                    _G[m] = g;
                    _Dir[m] = (byte)d;
                    _Mark[m] = open;
                    int hm = Heuristic(nx, ny, end, diagonalCost);
                    if (TieBreaker)
                        hm += hm / 1000;
                    Push(m, g + hm);
                }
            }

            if (found < 0)
            {
                if (!nearPath)
                    return null;
                found = best;
            }
            var path = new List<PathFinderNode>();
            for (int i = found; ; i -= DY[_Dir[i]] * _Width + DX[_Dir[i]])
            {
                path.Add(new PathFinderNode() { X = i % _Width, Y = i / _Width });
                if (_Dir[i] == NoDirection)
                    break;
            }
            return path;
        }

        private bool IsPassable(int x, int y, uint mask)
        {
            return x >= 0 && y >= 0 && x < _Width && y < _Height && (_Grid[x, y] & mask) == 0;
        }

        private int Heuristic(int x, int y, Point end, int diagonalCost)
        {
            int dx = Math.Abs(x - end.X), dy = Math.Abs(y - end.Y);
            if (!Diagonals)
                return StepCost * (dx + dy);
            return StepCost * Math.Max(dx, dy) + (diagonalCost - StepCost) * Math.Min(dx, dy);
        }

        private void Push(int cell, int f)
        {
            if (_HeapCount == _HeapCell.Length)
            {
                Array.Resize(ref _HeapCell, _HeapCount * 2);
                Array.Resize(ref _HeapF, _HeapCount * 2);
            }
            int i = _HeapCount++;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (_HeapF[parent] <= f)
                    break;
                _HeapCell[i] = _HeapCell[parent];
                _HeapF[i] = _HeapF[parent];
                i = parent;
            }
            _HeapCell[i] = cell;
            _HeapF[i] = f;
        }

        private int Pop()
        {
            int top = _HeapCell[0];
            int cell = _HeapCell[--_HeapCount], f = _HeapF[_HeapCount], i = 0;
            while (true)
            {
                int child = 2 * i + 1;
                if (child >= _HeapCount)
                    break;
                if (child + 1 < _HeapCount && _HeapF[child + 1] < _HeapF[child])
                    child++;
                if (_HeapF[child] >= f)
                    break;
                _HeapCell[i] = _HeapCell[child];
                _HeapF[i] = _HeapF[child];
                i = child;
            }
            _HeapCell[i] = cell;
            _HeapF[i] = f;
            return top;
        }
    }
}
