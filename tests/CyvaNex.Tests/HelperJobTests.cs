/*
 * Checks the engine's pure-code helpers with xUnit facts: noise layers and integer and bool grids
 * for procedural maps, GDI+ path widening and outline tracing, scrolling masks, shader material
 * keys, colour conversion, designer property grids and converters, parallel For helpers and
 * delayed actions, table and text parsing, geometry, a spatial grid, an object pool and LINQ
 * extensions. Each fact builds its input in memory, calls the helpers and asserts exact results.
 * The mask-scroll and delayed-action facts also play frames through GuiJobTests.Run. Facts that
 * change static state (current and last-loaded project, core counts, pool settings) save it first
 * and set it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;
using CyvaNex;
using Xunit;

namespace CyvaNex.Tests
{
    /// <summary>
    /// Tests of the jobs that run in pure code (jobs.md 23, 24, 27, 29, 30): procedural maps, paths
    /// and masks, designer grids, task helpers (delayed actions in a running game), text/number/table helpers.
    /// </summary>
    public class HelperJobTests
    {
        /// <summary>
        /// Enumerates every cell of an n-by-n grid row by row: index i becomes column i % n and row
        /// i / n, so for n = 3 index 5 gives (2, 1).
        /// </summary>
        static IEnumerable<Point> Cells(int n) => Enumerable.Range(0, n * n).Select(i => new Point(i % n, i / n));

        /// <summary>
        /// Builds an n-sized noise layer with each given point set to 1. The shape and filter
        /// checks count its cells through TotalValue.
        /// </summary>
        static DXNoyseLayer Layer(int n, params Point[] ones)
        {
            var layer = new DXNoyseLayer(n);
            foreach (var p in ones)
                layer[p.X, p.Y] = 1;
            return layer;
        }

        // Job 23
        [Fact]
        public void ProceduralMap_NoiseFillsIn01_CombinesWithShapes_ThresholdsIntoBitmapsAndRectangles()
        {
            // Seed 0 with frequencies 0.1 is generated twice further down, and the two layers must
            // match cell for cell.
            var ground = new DXNoyseLayer(64);
            ground.FillWithNoyse(0, 0.1, 0.1);
            Assert.All(Cells(64), c => Assert.InRange(ground[c.X, c.Y], 0, 1));
            // The 0.35–0.65 mean and a spread over 0.5 reject a layer that is constant or pushed
            // to one end, which the per-cell range check alone would pass.
            Assert.InRange(ground.MeanValue, 0.35, 0.65);
            Assert.True(ground.MaxValue - ground.MinValue > 0.5);
            var again = new DXNoyseLayer(64);
            again.FillWithNoyse(0, 0.1, 0.1);
            // The 2D Cells arrays are flattened so the whole field is compared in one assertion.
            Assert.Equal(ground.Cells.Cast<double>(), again.Cells.Cast<double>());
            // Seed 5 and the extra arguments must give a different field.
            again.FillWithNoyse(5, 0.1, 0.1, 0, 0, 3);
            Assert.NotEqual(ground.Cells.Cast<double>(), again.Cells.Cast<double>());

            // An island: noise kept only inside a soft disc; the operands stay unchanged.
            var disc = new DXNoyseLayer(64);
            // The disc is 0 at the corner (0,0) and 1 at the centre (32,32), as the two island
            // checks show.
            disc.AddCircle(32, 32, 20);
            // Comparing totals before and after proves that * and + return a new layer and leave
            // ground unchanged.
            var before = ground.TotalValue;
            // Cells are multiplied pairwise, then 0.2 is added and the result clamped to [0,1]; a
            // centre value of 0.9 gives Limit(0, 1.1, 1) = 1.
            var island = ground * disc + 0.2;
            Assert.Equal(before, ground.TotalValue);
            Assert.Equal(0.2, island[0, 0], 6);
            Assert.Equal(DXMath.Limit(0, ground[32, 32] + 0.2, 1), island[32, 32], 6);

            // Every cell ends at 0 or 1. With the threshold rule of the next fact the cut is 1 -
            // 0.4 = 0.6, so the 0.2 corner cells fall to 0.
            island.TruncateTo01(0.4);
            Assert.All(Cells(64), c => Assert.Contains(island[c.X, c.Y], new[] { 0.0, 1.0 }));
            var land = Cells(64).Where(c => island[c.X, c.Y] == 1).ToList();
            Assert.NotEmpty(land);
            // Pixel by pixel, land must have red 255 and water red 0, one pixel per cell.
            var bmp = island.GetBitmap();
            Assert.Equal(new Size(64, 64), bmp.Size);
            Assert.All(Cells(64), c => Assert.Equal(island[c.X, c.Y] == 1 ? 255 : 0, bmp.GetPixel(c.X, c.Y).R));

            // The rectangles tile the land exactly once; the boxes contain it all.
            var rects = island.GetMinRectanglesToFillReion();
            Assert.Equal(land.Count, rects.Sum(r => r.Width * r.Height));
            Assert.All(land, c => Assert.Single(rects, r => r.Contains(c)));
            // Containing boxes only need to cover the land. They may reach into water, so no area
            // sum is checked.
            var boxes = island.GetMinRectanglesToContainRegion();
            Assert.All(land, c => Assert.Contains(boxes, r => r.Contains(c)));

            // A terrain grid takes the land where the noise passes the threshold, and masks it.
            var terrain = new DXGridInt(64);
            // Adding the island with value 2 writes 2 where the island is 1, so the number of 2s
            // equals the land count.
            terrain.Add(island, 2);
            Assert.Equal(land.Count, Cells(64).Count(c => terrain[c.X, c.Y] == 2));
            // The mask is white on cells holding 2 and black elsewhere. (0,0) is water because its
            // island value was 0.2.
            var mask = terrain.GetMaskBitmapForValue(2);
            Assert.Equal(Color.White.ToArgb(), mask.GetPixel(land[0].X, land[0].Y).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), mask.GetPixel(0, 0).ToArgb());
            var table = new List<KeyValuePair<float, Color>> { new KeyValuePair<float, Color>(0, Color.Black), new KeyValuePair<float, Color>(1, Color.White) };
            // GetColor blends between the table's keys: 0.25 between black at 0 and white at 1
            // gives red near 0.25 * 255 = 63.75, so both roundings pass. A key of 2 lies past the
            // last entry and yields white.
            Assert.InRange(DXNoyse.GetColor(0.25f, table).R, 63, 64);
            Assert.Equal(Color.White, DXNoyse.GetColor(2f, table));
        }

        [Fact]
        public void NoiseLayer_ClampsEveryWrite_AndItsShapesAndFiltersFollowTheirRules()
        {
            var layer = new DXNoyseLayer(8);
            // Every write is clamped to [0,1]: 3 stores 1 and -1 stores 0.
            layer[0, 0] = 3;
            layer[1, 0] = -1;
            Assert.Equal(new[] { 1.0, 0.0 }, new[] { layer[0, 0], layer[1, 0] });
            layer[2, 0] = 0.25;
            // Invert maps v to 1 - v, so 1, 0 and 0.25 become 0, 1 and 0.75.
            layer.Invert();
            Assert.Equal(new[] { 0.0, 1.0, 0.75 }, new[] { layer[0, 0], layer[1, 0], layer[2, 0] });
            // Every cell starts at 0.7, and contrast 2 moves it away from the middle to 0.9.
            layer.Clear(0.7);
            layer.SetContrast(2);
            Assert.Equal(0.9, layer[3, 3], 6);
            // The divisor layer is 1 only at (3,3). That cell ends at 0, while (4,4), where the
            // divisor is 0, keeps 0.9. Rounding absorbs float noise.
            layer.DivideBy(Layer(8, new Point(3, 3)));
            Assert.Equal(new[] { 0.0, 0.9 }, new[] { layer[3, 3], Math.Round(layer[4, 4], 6) });

            // An ellipse adds power*(1-d) strictly inside its rim.
            var e = new DXNoyseLayer(9);
            // Centre (4,4) gets 1, (6,4) two cells out gets 0.75 and (8,4) on the rim gets 0. The
            // 0.75 matches d = (2/4)² = 0.25.
            e.AddCircle(4, 4, 4);
            Assert.Equal(new[] { 1.0, 0.75, 0.0 }, new[] { e[4, 4], e[6, 4], e[8, 4] });
            // The last argument 0.5 takes the centre from 1 down to 0.5.
            e.SubstractCircle(4, 4, 4, 0, 0.5);
            Assert.Equal(0.5, e[4, 4], 6);

            // Enlarge grows by the radius in one pass; alone cells are wiped, diagonal pairs kept.
            var grow = Layer(9, new Point(4, 4));
            // A lone cell grown by radius 1 fills its whole 3x3 window: total 9.
            grow.Enlarge(1);
            Assert.Equal(9, grow.TotalValue);
            // At an edge the window is cut, not shifted: a right-edge cell grows into 2x3 cells, and
            // a cell two columns from the left edge does not reach column 0.
            var atRight = Layer(5, new Point(4, 2));
            var nearLeft = Layer(5, new Point(2, 2));
            atRight.Enlarge(1);
            nearLeft.Enlarge(1);
            // (4,2) on the right edge of a 5-wide layer fills columns 3–4 over rows 1–3, which is
            // 6 cells. (2,2) keeps its full 3x3 window of 9 cells, which stays inside columns 1–3.
            Assert.Equal(new[] { 6.0, 9.0 }, new[] { atRight.TotalValue, nearLeft.TotalValue });
            var alone = Layer(5, new Point(0, 0), new Point(2, 2), new Point(3, 3));
            // (0,0) has no neighbour and is cleared. (2,2) and (3,3) touch only diagonally and
            // both stay, so diagonal neighbours count.
            alone.DeleteAloneCells();
            Assert.Equal(new[] { 0.0, 1.0, 1.0 }, new[] { alone[0, 0], alone[2, 2], alone[3, 3] });

            // Thresholds keep cells >= 1 - threshold; tiles of 2 then take their mean.
            var t = new DXNoyseLayer(4);
            t[0, 0] = 0.8; t[1, 0] = 0.9; t[1, 1] = 0.6; t[3, 3] = 0.8;
            // Threshold 0.3 cuts at 0.7, so 0.8, 0.9 and 0.8 pass and 0.6 fails: 3 ones. Threshold
            // 0.5 cuts at 0.5, so all four set cells pass.
            Assert.Equal(3, t.TruncateToInt(0.3).Cast<int>().Sum());
            Assert.Equal(4, t.GetAsBoolGrid(0.5).Cast<bool>().Count(b => b));
            // After the cut, the top-left 2x2 tile holds two ones and all its cells end at 1. The
            // bottom-right tile holds one and ends at 0, as does the empty tile at (2,0).
            t.TruncateTo01(0.3, 2);
            Assert.Equal(new[] { 1.0, 1.0, 0.0, 0.0 }, new[] { t[1, 1], t[0, 1], t[3, 3], t[2, 0] });
        }

        [Fact]
        public void BoolGridRectangles_TileOrBoundTheCells_AndDropSmallBoxes()
        {
            // The cells form a 3x2 block at the top left, an L of (5,2), (4,3) and (5,3), and a
            // lone cell at (2,5).
            var cells = new bool[6, 6];
            foreach (var p in new[] { new Point(0, 0), new Point(1, 0), new Point(2, 0), new Point(0, 1), new Point(1, 1), new Point(2, 1), new Point(5, 2), new Point(4, 3), new Point(5, 3), new Point(2, 5) })
                cells[p.X, p.Y] = true;
            var block = new Rectangle(0, 0, 3, 2);
            // The order is fixed: the block, the lone cell, then the L split into a 2x1 row at
            // (4,3) and a 1x1 cell at (5,2).
            Assert.Equal(new[] { block, new Rectangle(2, 5, 1, 1), new Rectangle(4, 3, 2, 1), new Rectangle(5, 2, 1, 1) }, DXNoyseLayer.GetMinRectanglesToFillBoolGrid(cells));
            // With arguments true and 4, the L comes back as one 2x2 square at (4,2), which also
            // covers the empty cell (4,2).
            Assert.Equal(new[] { block, new Rectangle(2, 5, 1, 1), new Rectangle(4, 2, 2, 2) }, DXNoyseLayer.GetMinSquaresToFillBoolGrid(cells, true, 4));
            // Boxes grow over empty cells next to matching ones; boxes under minSize are dropped.
            Assert.Equal(new[] { block, new Rectangle(2, 5, 1, 1), new Rectangle(4, 2, 2, 2) }, DXNoyseLayer.GetMinRectanglesToContainBoolGrid(cells));
            // With minSize 2 the 1x1 box at (2,5) is dropped, while the 3x2 block and the 2x2 box
            // stay.
            Assert.Equal(new[] { block, new Rectangle(4, 2, 2, 2) }, DXNoyseLayer.GetMinRectanglesToContainBoolGrid(cells, true, false, 2));
        }

        [Fact]
        public void EnumGrid_FindsBlocksRegionsAndRadii_AndScalesDown()
        {
            // The grid starts filled with 1. Adding 4 over the 2x3 area at (2,2) makes those cells
            // 5, so Add sums onto the current values.
            var g = new DXGridInt(8, 1);
            g.Add(new Rectangle(2, 2, 2, 3), 4);
            // The exact 2x3 block of 5s is found. With the extra Point (3, 0) none is returned,
            // and a 3x3 block never fits.
            Assert.Equal(new Rectangle(2, 2, 2, 3), g.FindBlockWithValue(new Size(2, 3), 5));
            Assert.Null(g.FindBlockWithValue(new Size(2, 3), 5, new Point(3, 0)));
            Assert.Null(g.FindBlockWithValue(new Size(3, 3), 5));
            Assert.True(g.IsAllAreaWithValue(new Rectangle(2, 2, 2, 3), 5));
            Assert.False(g.IsAllAreaWithValue(new Rectangle(1, 2, 2, 3), 5));
            Assert.True(g.HasCellValue(0, 0, 7, 1));
            // The Safe variant returns false for x = -1, which lies outside the grid.
            Assert.False(g.HasCellValueSafe(-1, 0, 1));

            // 4-connected regions, each once, with a mask the size of its box.
            g[6, 6] = 5;
            // Regions come in a fixed order, each with its bounding area. The 5 at (6,6) shares no
            // edge with the block, so it forms its own 1x1 region.
            var regions = g.GetIndependentSubRegionsWithValue(5);
            Assert.Equal(new[] { new Rectangle(2, 2, 2, 3), new Rectangle(6, 6, 1, 1) }, regions.Select(r => r.Area));
            Assert.True(regions[1].Contains(6, 6));
            // Only the diagonal cells of this 2x2 sub-region are set. A match needs 5 only under
            // set cells, so the block's corner (2,2) matches first.
            var diagonal = new DXSubRegion(new Rectangle(0, 0, 2, 2));
            diagonal.SetCell(0, 0, true);
            diagonal.SetCell(1, 1, true);
            Assert.Equal(new Rectangle(2, 2, 2, 2), g.FindBlockWithSubRegion(diagonal, 5));
            // Areas reach the grid's last row and column, and a block fits at the last position.
            var whole = new DXGridInt(10);
            // Filling the full 10x10 area must reach row and column 9. Clearing (9,9) then makes
            // the full-area check fail, which shows the last cell is read.
            whole.SetArea(new Rectangle(0, 0, 10, 10), 3);
            Assert.All(Cells(10), c => Assert.Equal(3, whole[c.X, c.Y]));
            whole[9, 9] = 0;
            Assert.False(whole.IsAllAreaWithValue(new Rectangle(0, 0, 10, 10), 3));
            whole.SetArea(new Rectangle(8, 8, 2, 2), 5);
            // Only (8,8)–(9,9) holds 5, so the sub-region must be found at the very last position.
            Assert.Equal(new Rectangle(8, 8, 2, 2), whole.FindBlockWithSubRegion(diagonal, 5));
            // Areas wholly right of or below the grid touch no cell.
            var outside = new DXGridInt(10);
            outside.SetArea(new Rectangle(12, 2, 3, 3), 1);
            outside.SetArea(new Rectangle(2, 10, 3, 3), 1);
            Assert.All(Cells(10), c => Assert.Equal(0, outside[c.X, c.Y]));
            outside[9, 3] = 1;
            // (9,3) is 1, but the checked area starts at column 12. It covers no cell, so the
            // check reports true.
            Assert.True(outside.IsAllAreaWithValue(new Rectangle(12, 2, 3, 3), 0));

            var open = new DXGridBool(9, true);
            open[4, 1] = false;
            // From (4,4), radius 2 reaches row 2, and radius 3 would reach the false cell at
            // (4,1), so the answer is 2. Starting on the false cell gives 0.
            Assert.Equal(2, open.GetMaxRadiusWithValue(new Point(4, 4), true));
            Assert.Equal(0, open.GetMaxRadiusWithValue(new Point(4, 1), true));
            Assert.True(open.Clone()[4, 4]);

            // Scaling samples the top-left cell of each 2x2 block.
            var small = g.GetBoolGridForValue(2, 5);
            Assert.Equal(4, small.NCells);
            Assert.Equal(new[] { new Point(1, 1), new Point(1, 2), new Point(3, 3) }, Cells(4).Where(c => small[c.X, c.Y]).OrderBy(c => c.X).ThenBy(c => c.Y));
        }

        // Job 24
        [Fact]
        public void Paths_WidenAnOutline_TraceAnImage_AndSoftMasksFadeToTheEdge()
        {
            var rect = new GraphicsPath();
            rect.AddRectangle(new Rectangle(10, 20, 100, 50));
            // A 4-wide pen widens the outline by 2 on each side: the 100x50 rectangle grows to
            // 104x54 from (8,18). The result is only the stroke band, so the edge point (10,45) is
            // inside and the middle (60,45) is not.
            var wide = DXHelper_GraphicsPath.Widen(rect, new Pen(Color.Black, 4));
            Assert.Equal(new RectangleF(8, 18, 104, 54), wide.GetBounds());
            Assert.True(wide.IsVisible(10, 45));
            Assert.False(wide.IsVisible(60, 45));

            var bmp = new Bitmap(20, 20);
            using (var g = Graphics.FromImage(bmp))
                g.FillEllipse(Brushes.Red, 2, 3, 14, 12);
            // The expected bounds are the extremes of pixels with nonzero alpha. The +1 on the
            // maxima is there because each pixel covers a unit square.
            var opaque = Cells(20).Where(c => bmp.GetPixel(c.X, c.Y).A != 0).ToList();
            var traced = DXHelper_GraphicsPath.FromImage(bmp);
            Assert.Equal(RectangleF.FromLTRB(opaque.Min(c => c.X), opaque.Min(c => c.Y), opaque.Max(c => c.X) + 1, opaque.Max(c => c.Y) + 1), traced.GetBounds());
            Assert.True(traced.IsVisible(9, 9));

            // A copy: the image made from a bitmap disposes it when collected, and the cached mask is shared.
            var mask = new DXObject { MaskImage = (Bitmap)DXHelper_Mask.BMPCircleSoft.Clone() };
            Assert.Equal(DXGPUOptimizationType.To8BitsAlpha, mask.MaskImage.GPUOptimization);
            Assert.True(mask.MaskImage.IsOpaque(64, 64));
            Assert.False(mask.MaskImage.IsOpaque(1, 1));
        }

        [Fact]
        public void OutlineTrace_ClosesWherePixelsTouchOnlyAtACorner_AndIsEmptyForBlankImages()
        {
            // A column with a foot, and a pixel touching the foot's corner: the walk keeps to the
            // pixels joined by edges (it used to circle the corner pixel for ever).
            foreach (var mirror in new[] { false, true })
            {
                // A column at x = 0 over rows 0–3, with a foot at (1,3) and (2,2) touching the
                // foot only at a corner. The mirror run maps x to 3 - x so both walk directions
                // are tried. The expected bounds cover only the column and foot.
                var bmp = new Bitmap(6, 6);
                foreach (var p in new[] { new Point(0, 0), new Point(0, 1), new Point(0, 2), new Point(0, 3), new Point(1, 3), new Point(2, 2) })
                    bmp.SetPixel(mirror ? 3 - p.X : p.X, p.Y, Color.Red);
                var expected = mirror ? new RectangleF(2, 0, 2, 4) : new RectangleF(0, 0, 2, 4);
                Assert.Equal(expected, DXHelper_GraphicsPath.FromImage(bmp).GetBounds());
            }
            // The seed fixes 200 random 8x8 images. Each call must return, and each image has set
            // pixels, so its path needs at least the 4 corners of one pixel.
            var random = new Random(3);
            for (int n = 0; n < 200; n++)
            {
                var bmp = new Bitmap(8, 8);
                foreach (var c in Cells(8).Where(c => random.Next(2) == 0))
                    bmp.SetPixel(c.X, c.Y, Color.Red);
                Assert.True(DXHelper_GraphicsPath.FromImage(bmp).PointCount >= 4);
            }
            // A blank bitmap has no opaque pixel and traces to an empty path.
            Assert.Equal(0, DXHelper_GraphicsPath.FromImage(new Bitmap(4, 4)).PointCount);
        }

        [Fact]
        public void MaskObject_ScrollsOverItsContent_AndPicksTheFirstAndLastVisibleItems()
        {
            // A 100x200 view over four 120-high items at y 0, 120, 240 and 380. The content ends
            // at 500, so it can scroll 500 - 200 = 300.
            var list = new DXMaskObject { Area = new RectangleF(0, 0, 100, 200) };
            int changes = 0;
            list.MaskLocationChanged += m => changes++;
            var items = new[] { 0, 120, 240, 380 }.Select(y => new DXObject { Area = new RectangleF(0, y, 100, 120) }).ToList();
            items.ForEach(list.AddObject);
            // Items are placed under one inner child with ID MASK_CONTENT, not directly under the
            // mask.
            Assert.Equal("MASK_CONTENT", list.Children.Single().ID);
            Assert.Equal(new RectangleF(0, 0, 100, 500), list.InnerBounds);
            Assert.Equal(300, list.ScrollRange);

            // At a scroll of 100 the asserts pin items[1] as the first visible item and items[2]
            // as the last.
            list.MaskLocationY = 100;
            Assert.Same(items[1], list.FirstVisibleObjectY);
            Assert.Same(items[2], list.LastVisibleObjectY);
            // Making items[3] (380–500) the last visible item scrolls to 500 - 200 = 300.
            list.LastVisibleObjectY = items[3];
            Assert.Equal(new PointF(0, 300), list.MaskLocation);
            // Setting the same location again raises no event, so the count is 2: the scroll to
            // 100 and the scroll to 300.
            list.MaskLocation = new PointF(0, 300);
            Assert.Equal(2, changes);
            // Drawn in a game, the content moves up by 300: the last row is in view, the first out.
            GuiJobTests.Run(g => g.Root.AddObject(list), GuiJobTests.Wait);
            Assert.False(list.ClipObject(items[3]));
            Assert.True(list.ClipObject(items[0]));
            // With no children left there is nothing to scroll, so the range drops to 0.
            list.RemoveAllChildren();
            Assert.Equal(0, list.ScrollRange);
        }

        [Fact]
        public void ShaderEffects_EqualSettingsShareAMaterialKey()
        {
            // a and b differ only in position and big only in width, which shows the key ignores
            // position but depends on size.
            var a = new DXObject { Area = new RectangleF(0, 0, 10, 10), ShaderEffect = new DXShaderEffect_Border(Color.Black, 1) };
            var b = new DXObject { Area = new RectangleF(5, 5, 10, 10), ShaderEffect = new DXShaderEffect_Border(Color.Black, 1) };
            var big = new DXObject { Area = new RectangleF(0, 0, 20, 10), ShaderEffect = new DXShaderEffect_Border(Color.Black, 1) };
            // The key for a 10x10 black border of width 1 is pinned to an exact value, and b gets
            // the same one.
            Assert.Equal(-16757214, a.ShaderEffect.UpdateIDMaterial(a));
            Assert.Equal(a.ShaderEffect.ID, b.ShaderEffect.UpdateIDMaterial(b));
            // A width of 20 instead of 10 gives the key plus 10000.
            Assert.Equal(a.ShaderEffect.ID + 10000, big.ShaderEffect.UpdateIDMaterial(big));
            a.Border.Type = DXShaderEffect_Border.TBorderType.Frame;
            a.Border.Unit = DXShaderEffect_Border.TBorderUnit.InObjectPercentaje;
            // Changing type and unit leaves ID as it was until UpdateIDMaterial runs again.
            // Together they then add 1 + 100000.
            Assert.Equal(-16757214, a.ShaderEffect.ID);
            Assert.Equal(-16757214 + 1 + 100000, a.ShaderEffect.UpdateIDMaterial(a));

            a.ShaderEffect = new DXShaderEffect_Bloom();
            Assert.Equal(5102, a.ShaderEffect.UpdateIDMaterial(a));
            var water = new DXShaderEffect_Water();
            // Water keys match across positions. With RandomOffsetTime they differ per object.
            Assert.Equal(water.UpdateIDMaterial(a), water.UpdateIDMaterial(b));
            water.RandomOffsetTime = true;
            Assert.NotEqual(water.UpdateIDMaterial(a), water.UpdateIDMaterial(b));
        }

        [Fact]
        public void Colors_ChangeLightnessSaturationAndHue_KeepingAlpha()
        {
            // Half-transparent gray. Brightness 2 must keep alpha 128 and keep the channels equal,
            // so it is still gray, above 190.
            var gray = Color.FromArgb(128, 100, 100, 100);
            var light = DXHelper_Color.ModifyBrightness(gray, 2);
            Assert.Equal(128, light.A);
            Assert.True(light.R > 190 && light.R == light.G && light.G == light.B);
            // Hue is a 0–1 fraction: a third of the way round from red is pure green, and zero
            // saturation turns red into mid gray 127.
            Assert.Equal(Color.FromArgb(0, 255, 0).ToArgb(), DXHelper_Color.SetHue(Color.Red, 1 / 3f).ToArgb());
            Assert.Equal(Color.FromArgb(127, 127, 127).ToArgb(), DXHelper_Color.SetSaturation(Color.Red, 0).ToArgb());
            // Brightness 1.5 on blue saturates to white.
            Assert.Equal(Color.White.ToArgb(), DXHelper_Color.SetBrightness(Color.Blue, 1.5f).ToArgb());
            // Primaries, secondaries, black and white must survive the RGB→HSL→RGB round trip
            // exactly.
            foreach (var c in new[] { Color.Red, Color.Lime, Color.Blue, Color.Yellow, Color.Black, Color.White })
                Assert.Equal(c.ToArgb(), DXHelper_Color.HSL_to_RGB(DXHelper_Color.RGB_to_HSL(c)).ToArgb());
        }

        // Job 27
        [Fact]
        public void DesignerGrid_ListsOnePropertyPerComponent_AndConvertersMapIDsToNames()
        {
            // Both project statics are saved because the fact installs its own project as
            // LastLoaded.
            var current = DXProject.Current;
            var last = DXProject.LastLoaded;
            try
            {
                var project = new DXProject();
                DXProject.LastLoaded = project;
                var tree = new DXProjectImage { Name = "tree" };
                var rock = new DXProjectImage { Name = "rock" };
                // The gallery is keyed by image ID. The IDImage converter below shows these names
                // and lists these IDs.
                project.ImageGallery.Add(tree.ID, tree);
                project.ImageGallery.Add(rock.ID, rock);
                var template = new DXEntityTemplate("forest");
                var image = (DXComponentImage)template.AddComponent(new DXComponentImage());
                template.AddComponent(new DXComponentClip());
                // This is the template's configuration for the image component. Setting IDImage to
                // tree's ID makes its grid row read "Image - tree".
                var config = (DXComponentImage.TTemplateConfiguration)template.GetComponentTemplateConfiguration(image);
                config.IDImage = tree.ID;

                var grid = template.ComponentManager;
                // With browsable properties only, there is one row per component, named after its
                // type and chosen image, or "(Empty)" when nothing is chosen.
                var props = TypeDescriptor.GetProperties(grid, new Attribute[] { BrowsableAttribute.Yes });
                Assert.Equal(new[] { "Image - tree", "Clip - (Empty)" }, props.Cast<PropertyDescriptor>().Select(p => p.DisplayName));
                Assert.IsType<DXEditorComponentForEntityTemplate>(props[0].GetValue(grid));
                var instanceGrid = template.Entity.ComponentsForDesigner;
                // After this add and remove the grid still holds two properties, Clip then Image.
                // Setting the second through its descriptor writes to instanceGrid[1].
                instanceGrid.Add(new CustomProperty("Image - tree", 5, false, true));
                instanceGrid.Remove("Image - tree");
                var instanceProps = TypeDescriptor.GetProperties(instanceGrid, null);
                Assert.Equal(new[] { "Clip - (Empty)", "Image - tree" }, instanceProps.Cast<PropertyDescriptor>().Select(p => p.Name));
                instanceProps[1].SetValue(instanceGrid, 6);
                Assert.Equal(6, instanceGrid[1].Value);

                // The image ID shows as the image's name; a chosen name is stored as its ID.
                var id = TypeDescriptor.GetProperties(config)["IDImage"];
                Assert.IsType<DXConverter_Image>(id.Converter);
                Assert.Equal("tree", id.Converter.ConvertToString(id.GetValue(config)));
                // Standard values start with 0, which shows as "(None)", followed by the two
                // gallery IDs.
                Assert.Equal(new object[] { 0UL, rock.ID, tree.ID }, id.Converter.GetStandardValues().Cast<object>());
                Assert.Equal("(None)", id.Converter.ConvertToString(0UL));
                // Choosing "rock" stores rock's ID and renames the row to "Image - rock". "(None)"
                // converts back to null.
                id.SetValue(config, id.Converter.ConvertFromString("rock"));
                Assert.Equal(rock.ID, config.IDImage);
                Assert.Equal("Image - rock", template.ComponentManager[0].Name);
                Assert.Null(id.Converter.ConvertFromString("(None)"));

                // The ClassType converter lists entity types by name. An unknown name falls back
                // to DXEntity.
                var classType = TypeDescriptor.GetProperties(template)["ClassType"].Converter;
                Assert.Contains(typeof(DXEntity), classType.GetStandardValues().Cast<Type>());
                Assert.Equal("DXEntity", classType.ConvertToString(typeof(DXEntity)));
                Assert.Equal(typeof(DXEntity), classType.ConvertFromString("NoSuchEntity"));
            }
            finally
            {
                DXProject.Current = current;
                DXProject.LastLoaded = last;
            }
        }

        // Job 29
        [Fact]
        public void TaskHelpers_SumInParallel_WithEveryOverloadCoreLimitAndThreshold()
        {
            int cores = Environment.ProcessorCount;
            // Each entry runs one For overload of one of the three helpers over 0..999. min is the
            // threshold, max the core limit, add is called per index, and slot receives the worker
            // number when the overload gives one.
            var runs = new List<Action<int, int, Action<int>, Action<int>>>
            {
                (min, max, add, slot) => DXHelper_Task.For(0, 1000, add, min, max),
                (min, max, add, slot) => DXHelper_Task.For(0, 1000, (a, b) => { for (int i = a; i < b; i++) add(i); }, min, max),
                (min, max, add, slot) => DXHelper_Task.For(0, 1000, (a, b, n) => { slot(n); for (int i = a; i < b; i++) add(i); }, min, max),
                (min, max, add, slot) => DXHelper_TaskNew.For(0, 1000, add, min, max),
                (min, max, add, slot) => DXHelper_TaskNew.For(0, 1000, (a, b) => { for (int i = a; i < b; i++) add(i); }, min, max),
                (min, max, add, slot) => DXHelper_TaskNew.For(0, 1000, (a, b, n) => { slot(n); for (int i = a; i < b; i++) add(i); }, min, max),
                (min, max, add, slot) => DXHelper_TaskReuse.For(0, 1000, add, min, max),
                (min, max, add, slot) => DXHelper_TaskReuse.For(0, 1000, (a, b) => { for (int i = a; i < b; i++) add(i); }, min, max),
                (min, max, add, slot) => DXHelper_TaskReuse.For(0, 1000, (a, b, n) => { slot(n); for (int i = a; i < b; i++) add(i); }, min, max),
            };
            // No limit, two cores, and a threshold above the range (then it runs on this thread).
            foreach (var limits in new[] { new[] { 0, 0 }, new[] { 0, 2 }, new[] { 5000, 0 } })
                foreach (var run in runs)
                {
                    // The sum of 0..999 is 999 * 1000 / 2 = 499500, so a skipped or repeated index
                    // shows in the total. otherThreads counts calls made off the calling thread.
                    long total = 0;
                    int maxSlot = -1, otherThreads = 0, caller = Thread.CurrentThread.ManagedThreadId;
                    run(limits[0], limits[1], i =>
                    {
                        Interlocked.Add(ref total, i);
                        if (Thread.CurrentThread.ManagedThreadId != caller) Interlocked.Increment(ref otherThreads);
                    }, n => { lock (runs) maxSlot = Math.Max(maxSlot, n); });
                    Assert.Equal(499500, total);
                    // Reported worker numbers must stay below the core count, or below min(cores,
                    // 2) when the limit is 2.
                    Assert.True(maxSlot < (limits[1] == 0 ? cores : Math.Min(cores, 2)));
                    // With a threshold of 5000 over a 1000-item range, every index must run on the
                    // caller.
                    if (limits[0] > 1000)
                        Assert.Equal(0, otherThreads);
                }

            // The core count changed at run time, up and then down, on a thread that has its tasks.
            try
            {
                foreach (var run in runs)
                {
                    long total = 0;
                    // Each overload runs with more cores than the machine has, then with 1, on the
                    // same thread. The helpers must cope with the count growing and then shrinking
                    // between calls, and both runs together sum to 2 * 499500.
                    DXHelper_Task.NCores = DXHelper_TaskNew.NCores = DXHelper_TaskReuse.NCores = cores + 2;
                    run(0, 0, i => Interlocked.Add(ref total, i), n => { });
                    DXHelper_Task.NCores = DXHelper_TaskNew.NCores = DXHelper_TaskReuse.NCores = 1;
                    run(0, 0, i => Interlocked.Add(ref total, i), n => { });
                    Assert.Equal(2 * 499500, total);
                }
            }
            finally
            {
                // Puts all three helpers back to the machine's processor count for later facts.
                DXHelper_Task.NCores = DXHelper_TaskNew.NCores = DXHelper_TaskReuse.NCores = cores;
            }

            // A throw at one index comes out of For wrapped in an AggregateException that holds
            // only that exception.
            var error = Assert.Throws<AggregateException>(() => DXHelper_Task.For(0, 10, i => { if (i == 7) throw new InvalidOperationException(); }));
            Assert.IsType<InvalidOperationException>(error.InnerExceptions.Single());
        }

        [Fact]
        public void DelayedActions_InARunningGame_RunOnceTheirDelayHasPassed_ALaterCallWithTheSameIdReplacesTheEarlier_ThrottledOnesWait()
        {
            var ran = new Dictionary<string, int>(); // the scene time each action ran at; a second run would throw
            // Records VirtualTimeInt when the action runs, so each delay can be measured from the
            // frame that scheduled it.
            Action<string> run = name => ran.Add(name, DXScene.Current.VirtualTimeInt);
            int start = 0, restart = 0;
            var tries = new List<Tuple<int, bool>>();
            int runs = 0;
            Action throttled = () => runs++;
            // Forty frames. Each one calls ExecuteOnlyAfterTime with 100 and records the scene
            // time and whether throttled ran during that call.
            var script = Enumerable.Range(0, 40).Select(n => (Action<DXPlatform_Desktop>)(p =>
            {
                int before = runs;
                DXHelper_Task.ExecuteOnlyAfterTime(throttled, 100);
                tries.Add(Tuple.Create(DXScene.Current.VirtualTimeInt, runs > before));
            })).ToArray();
            // Frame 2 schedules the delayed actions. += appends them after the throttling step
            // already in that frame.
            script[2] += p =>
            {
                start = DXScene.Current.VirtualTimeInt;
                DXHelper_Task.ExecuteWithDelay(100, () => run("a"));
                DXHelper_TaskNew.ExecuteWithDelay(150, () => run("b"));
                DXHelper_TaskReuse.ExecuteWithDelay("c", 30, () => run("c"));
                // Two calls with id "once" in one frame: only once2 may run, because the later
                // call replaces the earlier.
                DXHelper_Task.ExecuteWithDelay("once", 50, () => run("once1"));
                DXHelper_Task.ExecuteWithDelay("once", 50, () => run("once2")); // in the same frame
                DXHelper_Task.ExecuteWithDelay("hint", 200, () => run("hint1"));
            };
            // Frame 3 schedules "hint" again, so hint1 never runs and hint2 waits 200 from frame
            // 3's time.
            script[3] += p =>
            {
                restart = DXScene.Current.VirtualTimeInt;
                DXHelper_Task.ExecuteWithDelay("hint", 200, () => run("hint2")); // the delay starts again
            };
            // The setup is empty; the script plays one entry per frame.
            GuiJobTests.Run(g => { }, script);

            // The ordered keys prove exactly these five ran. once1 and hint1 were replaced.
            Assert.Equal(new[] { "a", "b", "c", "hint2", "once2" }, ran.Keys.OrderBy(k => k));
            // Each delay is a lower bound measured from the frame-2 time.
            Assert.All(new[] { Tuple.Create("a", 100), Tuple.Create("b", 150), Tuple.Create("c", 30), Tuple.Create("once2", 50) }, d => Assert.True(ran[d.Item1] - start >= d.Item2, d.Item1));
            Assert.True(ran["hint2"] - restart >= 200);
            // The first throttled call runs at once. After that, a call runs exactly when its time
            // is more than 100 past the last run, and last tracks that run.
            Assert.True(tries[0].Item2);
            int last = tries[0].Item1;
            foreach (var t in tries.Skip(1))
            {
                Assert.Equal(t.Item1 > last + 100, t.Item2);
                if (t.Item2)
                    last = t.Item1;
            }
            // At least two runs means the 100 window passed at least once within the 40 frames.
            Assert.True(runs >= 2);
        }

        // Job 30
        [Fact]
        public void Table_ReadsTypedValuesByRowAndColumn_AndTimeSpansRoundTrip()
        {
            // Columns map a name to its index in insertion order. Rows map a key to its cell
            // strings.
            var table = new DXTable { Name = "units" };
            foreach (var col in new[] { "HP", "Speed", "Flying", "Tint", "Respawn", "Drops", "Size", "Quality", "Lore" })
                table.Cols.Add(col, table.Cols.Count);
            // The cells mix decimal comma and dot, "FALSE" and "SI" for booleans, colours as R;G;B
            // or by name, times with a unit letter or as bare seconds, and lists split on ';' and
            // ','.
            table.Rows.Add("orc", new[] { "120", "2,5", "FALSE", "255;0;0", "2H", "1;2,3", "32", "MQ", "big green brute" });
            table.Rows.Add("bat", new[] { "15", "7.25", "SI", "Purple", "90", "", "16;8", "", "small" });
            table.Rows.Add("imp", new[] { "", "", "", "", "30,5", "", "0.5M", "", "" });
            Assert.Equal(120, table.GetAsInt("orc", "HP"));
            Assert.Equal(new[] { 2.5f, 7.25f }, new[] { table.GetAsFloat("orc", "Speed"), table.GetAsFloat("bat", "Speed") });
            Assert.Equal(new bool?[] { false, true, null }, new[] { table.GetAsBoolOrNull("orc", "Flying"), table.GetAsBoolOrNull("bat", "Flying"), table.GetAsBoolOrNull("bat", "Drops") });
            Assert.Equal(Color.Red.ToArgb(), table.GetAsColor("orc", "Tint", Color.White).ToArgb());
            Assert.Equal(Color.Purple.ToArgb(), table.GetAsColor("bat", "Tint", Color.White).ToArgb());
            // "2H" is 2 * 3600 = 7200 seconds, and a bare 90 is seconds.
            Assert.Equal(new[] { 7200f, 90f }, new[] { table.GetAsTimeInSeconds("orc", "Respawn"), table.GetAsTimeInSeconds("bat", "Respawn") });
            // "30,5" reads as 30.5 seconds. "0.5M" is half a minute, 30.
            Assert.Equal(new[] { 30.5f, 30f }, new[] { table.GetAsTimeInSeconds("imp", "Respawn"), table.GetAsTimeInSeconds("imp", "Size") });
            Assert.Equal(new[] { 1, 2, 3 }, table.GetAsList<int>("orc", "Drops"));
            // An empty cell gives a null list, not an empty one.
            Assert.Null(table.GetAsList<int>("bat", "Drops"));
            Assert.Equal(new Size(32, 32), table.GetAsSize("orc", "Size"));
            Assert.Equal(new SizeF(16, 8), table.GetAsSizeF("bat", "Size"));
            Assert.Equal(DXAtlasQualityType.MQ, table.GetAsEnum<DXAtlasQualityType>("orc", "Quality"));
            // An empty Quality cell falls back to the supplied LQ. A word that is not an enum name
            // throws.
            Assert.Equal(DXAtlasQualityType.LQ, table.GetAsEnum("bat", "Quality", DXAtlasQualityType.LQ));
            Assert.Throws<Exception>(() => table.GetAsEnum<DXAtlasQualityType>("orc", "Lore"));
            // "big green brute" (3) plus "small" (1) gives 4. The lower-case column name still
            // matches "Lore".
            Assert.Equal(4, table.GetWordsCount("lore"));
            // A missing row or column gives null, and typed reads then fall back to the default.
            Assert.Null(table["orc", "Armor"]);
            // A missing column, a missing row "42" and an empty cell all give the default 9.
            Assert.Equal(9, table.GetAsInt("orc", "Armor", 9));
            Assert.Equal(9, table.GetAsInt("42", "HP", 9));
            Assert.Equal(9, table.GetAsInt("bat", "Drops", 9));

            // 90061 = 86400 + 3600 + 60 + 1, one of each unit.
            Assert.Equal("1d 1h 1m 1s", DXParser.SecondsToStringTimeSpan(90061));
            foreach (var n in new[] { 0, 59, 60, 61, 3600, 3661, 90061, 200000 })
                Assert.Equal(n, DXParser.FromTimeSpanInSeconds(DXParser.SecondsToStringTimeSpan(n)));
            // A leading minus negates the whole sum: -(3600 + 1800) = -5400.
            Assert.Equal(-5400, DXParser.FromTimeSpanInSeconds("-1h 30m"));
            // "1d 2h 30m" is 26.5 hours, returned as 26.
            Assert.Equal(26, DXParser.FromTimeSpanInHours("1d 2h 30m"));
            // 90999 ms is 90.999 s, shown as "1m 30s" with the fraction dropped.
            Assert.Equal("1m 30s", DXParser.MsToStringTimeSpan(90999));
            Assert.Equal("attack", DXParser.GetFunctionName(" attack (3) "));
            // The argument runs from the first '(' to the first ')', so the nested call is cut
            // after "a(b".
            Assert.Equal("a(b", DXParser.GetFunctionArgument("f(a(b))"));
            // A word without parentheses gets 0. The key selector here is the identity.
            Assert.Equal(new Dictionary<string, int> { { "gold", 5 }, { "gem", 0 } }, DXParser.GetDictionaryInt("gold(5), gem", w => w));
            Assert.Equal(new[] { 1, 2, 3 }, DXParser.GetList("1, 2;3", int.Parse));
            var range = DXParser.GetRangeInt("3-5");
            Assert.Equal(new[] { 3, 5 }, new[] { range.A, range.B });
        }

        [Fact]
        public void TextAndNumberHelpers_FormatAndParseByTheirRules()
        {
            // Zero has no Roman form and gives an empty string.
            Assert.Equal(new[] { "XIV", "XXXIX", "" }, new[] { 14, 39, 0 }.Select(DXHelper_Text.RomanNumberFrom));
            // Signs are always shown except on zero, which is formatted "0 %" with a space.
            Assert.Equal(new[] { "+25%", "-5%", "0 %" }, new[] { 0.25f, -0.05f, 0f }.Select(DXHelper_Text.StringFromSignedPercentaje));
            Assert.Equal(new[] { "+3", "-3", "0" }, new[] { 3, -3, 0 }.Select(DXHelper_Text.StringFromSigned));
            Assert.Equal(3.25f, DXHelper_Text.ParseFloat("3,25"));
            // In "1.234,5" the dot groups thousands and the comma is the decimal point.
            Assert.Equal(1234.5, DXHelper_Text.ParseDouble("1.234,5"));
            Assert.Equal(new[] { 7, 0 }, new[] { DXHelper_Text.ParseInt("seven", 7), DXHelper_Text.ParseInt("") });
            Assert.Equal(1.5f, DXHelper_Text.ParseFloat(null, 1.5f));
            var random = new Random(1);
            // With seed 1, 60 draws must hit each of 3, 4 and 5 and nothing else, and must keep
            // the name before the parentheses.
            var gold = Enumerable.Range(0, 60).Select(i => DXHelper_Text.ParseStringRandomValue("Gold(3-5)", 0, random)).ToList();
            Assert.All(gold, v => Assert.Equal("Gold", v.String));
            Assert.Equal(new[] { 3, 4, 5 }, gold.Select(v => v.Value).Distinct().OrderBy(v => v));
            // 0,25 becomes the description " (25%)", with a leading space.
            Assert.Equal(new KeyValuePair<string, string>("Armor", " (25%)"), DXHelper_Text.ParseStringValueAsDescription("Armor(0,25)"));
            var hit = DXHelper_Text.ParseStringRangeValue("Hit(2-4)", 0);
            Assert.Equal(new[] { 2, 4 }, new[] { hit.Value1, hit.Value2 });
            var slots = DXHelper_Text.ParseStringRangeInt("1;5");
            var named = DXHelper_Text.ParseStringRangeInt("Slots(2;6)");
            Assert.Equal(new[] { 1, 5, 2, 6 }, new[] { slots.First, slots.Last, named.First, named.Last });
            Assert.Equal(3, DXHelper_Text.GetWordsCount("one two,three"));
            // Comparison ignores case and accents. "no-one" equals "NOONE", so the hyphen is
            // dropped, but the prefix "no" does not match.
            Assert.True(DXHelper_Text.CompareWords("Canción", "CANCION"));
            Assert.Equal(new[] { true, false }, new[] { DXHelper_Text.CompareWords("no-one", "NOONE"), DXHelper_Text.CompareWords("no-one", "no") });
            // Each word gets a capital first letter and lower case after it. The leading space is
            // removed and the double inner space kept.
            Assert.Equal(new[] { "Hello World", "Hello  World" }, new[] { "hELLO wORLD", " hELLO  wORLD" }.Select(DXHelper_Text.FirstCharacterInCapitalInAllWords));
            // The leading quote is kept and a closing quote appended.
            Assert.Equal("\"a \"b\"", DXHelper_Text.PutCommas("\"a \"b"));

            // Three significant digits remain: 1234 → 1230 and -1234 → -1230, while 10050 rounds
            // up to 10100.
            Assert.Equal(new[] { 1230, -1230, 10100 }, new[] { 1234, -1234, 10050 }.Select(DXHelper_Number.SimplifyNumber));
            // The hard variant keeps two digits: 1234 → 1200.
            Assert.Equal(1200, DXHelper_Number.SimplifyNumberHard(1234));
            // Rounds up to a power of two, 5 → 8, and a power stays as it is.
            Assert.Equal(new[] { 8f, 8f, 1f }, new[] { 5f, 8f, 1f }.Select(DXHelper_Number.NearestPower2));
            Assert.Equal(new[] { true, false, false }, new[] { 64, 0, 6 }.Select(DXHelper_Number.IsPower2));
            // The result is never negative: -2 mod 10 gives 8.
            Assert.Equal(8, DXHelper_Number.PositiveMod(-2, 10));
            // Rounds to the nearest multiple: 8 → 10 and 7 → 5, for ints and floats alike.
            Assert.Equal(new[] { 10, 5 }, new[] { 8, 7 }.Select(n => DXHelper_Number.RoundToMultipleOf(n, 5)));
            Assert.Equal(new[] { 10f, 5f }, new[] { 8.1f, 7.3f }.Select(n => DXHelper_Number.RoundToMultipleOf(n, 5)));
            Assert.Equal(new[] { 3.25f, -3.25f, -0.5f, 12f }, new[] { "3,25", "-3,25", "-0.5", "12" }.Select(DXHelper_Number.ParseFloat));
            Assert.Equal(1234.5f, DXHelper_Number.ParseSpanishFloat("1.234,5"));
        }

        [Fact]
        public void GeometryHelpers_AgreeOnScreenAnglesFramesAndSegments()
        {
            // Mod keeps the result in [0, 360), so -90 becomes 270.
            Assert.Equal(270, DXMath.Mod(-90, 360));
            // Cos takes degrees: cos(-90°) is 0.
            Assert.Equal(0, DXMath.Cos(-90), 5);
            Assert.Equal(105, DXMath.Variate(100.0, 10, .75), 6);
            Assert.Equal(new[] { 3, 5 }, new[] { DXMath.Max(1, 3, 2), DXMath.Limit(0, 9, 5) });

            // Screen angles: 0 looks right, 90 down, 180 left, 270 up; named trajectories agree.
            var origin = new PointF(10, 10);
            var named = new[] { DXHelper_Trajectory.LinealTrajectory.Lineal_Right, DXHelper_Trajectory.LinealTrajectory.Lineal_Down, DXHelper_Trajectory.LinealTrajectory.Lineal_Left, DXHelper_Trajectory.LinealTrajectory.Lineal_Up };
            for (int k = 0; k < 4; k++)
            {
                // The two overloads take count and distance in different argument orders. Both
                // must give the same 4 points along each screen direction.
                var byAngle = DXHelper_Trajectory.Lineal(4, origin, 90 * k, 8);
                var byName = DXHelper_Trajectory.Lineal(named[k], origin, 8, 4);
                for (int i = 0; i < 4; i++)
                {
                    Assert.Equal(byName[i].X, byAngle[i].X, 3);
                    Assert.Equal(byName[i].Y, byAngle[i].Y, 3);
                }
            }
            // A parabolic arc rises with the squared step and reaches the distance at its last point.
            var arc = DXHelper_Trajectory.Parabolic(10, PointF.Empty, 10, 0, 1);
            Assert.Equal(new[] { 0.1f, 10f }, new[] { arc[0].Y, arc[9].Y }.Select(y => (float)Math.Round(y, 3)));

            // The matrices prepend or append as GDI+ does: an appended scale or shear moves the offset
            // too, and RotateAt keeps its pivot fixed in both orders.
            foreach (var order in new[] { MatrixOrder.Prepend, MatrixOrder.Append })
            {
                // GDI+ Matrix is the reference. DXMatrixOld is compared in both orders, DXMatrix3
                // and the array-based DXMatrix only in Append.
                var gdi = new Matrix(1, 0.5f, 0, 2, 3, 4);
                var old = new DXMatrixOld(gdi.Elements);
                var m3 = new DXMatrix3(1, 0.5f, 0, 2, 3, 4);
                // Elements returns a new array, so m keeps the starting values for the array-based
                // helpers.
                var m = gdi.Elements;
                gdi.RotateAt(30, new PointF(5, 6), order);
                gdi.Scale(2, 3, order);
                gdi.Shear(0.5f, 0.25f, order);
                old.RotateAt(30, new PointF(5, 6), (DXMatrixOld.MatrixOrder)order);
                old.Scale(2, 3, (DXMatrixOld.MatrixOrder)order);
                old.Shear(0.5f, 0.25f, (DXMatrixOld.MatrixOrder)order);
                // Rounding to 3 decimals absorbs float error between the implementations.
                Func<float[], IEnumerable<double>> round = e => e.Select(v => Math.Round(v, 3));
                Assert.Equal(round(gdi.Elements), round(old.Elements));
                if (order == MatrixOrder.Append)
                {
                    DXMatrix3.M3_RotateAt(m3, 30, new PointF(5, 6), DXMatrix3.MatrixOrder.Append);
                    DXMatrix3.M3_Scale(m3, 2, 3, DXMatrix3.MatrixOrder.Append);
                    DXMatrix3.M3_Shear(m3, 0.5f, 0.25f, DXMatrix3.MatrixOrder.Append);
                    DXMatrix.M3_RotateAt(m, 30, new PointF(5, 6), DXMatrix.MatrixOrder.Append);
                    DXMatrix.M3_Scale(m, 2, 3, DXMatrix.MatrixOrder.Append);
                    DXMatrix.M3_Shear(m, 0.5f, 0.25f, DXMatrix.MatrixOrder.Append);
                    Assert.Equal(round(gdi.Elements), round(new[] { m3.A1, m3.A2, m3.B1, m3.B2, m3.C1, m3.C2 }));
                    Assert.Equal(round(gdi.Elements), round(m));
                }
            }

            // A rectangle maps between frames; fitting keeps the aspect, centred.
            RectangleF area = new RectangleF(0, 0, 100, 50), screen = new RectangleF(10, 20, 200, 100);
            // The area is 100x50 and the screen 200x100 at (10,20), a scale of 2, so (50,25,10,5)
            // maps to (10+100, 20+50, 20, 10).
            Assert.Equal(new RectangleF(110, 70, 20, 10), DXHelper_Rectangle.ChangeCoordinates(new RectangleF(50, 25, 10, 5), area, screen));
            // 200x100 fitted into 100x100 scales by 0.5 to 100x50 and is centred vertically at y
            // 25.
            Assert.Equal(new RectangleF(0, 25, 100, 50), DXHelper_Rectangle.FitWithoutDeformation(new RectangleF(0, 0, 200, 100), new RectangleF(0, 0, 100, 100)));

            // A segment meets a rectangle when it crosses or touches an edge.
            var box = new RectangleF(4, 4, 2, 2);
            Assert.True(DXHelper_Rectangle.IntersectWithSegment(box, new PointF(0, 5), new PointF(10, 5)));
            // A segment that starts on the corner (6,6) counts as touching.
            Assert.True(DXHelper_Rectangle.IntersectWithSegment(box, new PointF(6, 6), new PointF(10, 10)));
            // This segment keeps y ≤ 1, clear of the box's rows 4–6.
            Assert.False(DXHelper_Rectangle.IntersectWithSegment(box, new PointF(0, 0), new PointF(10, 1)));
        }

        /// <summary>
        /// A minimal grid element. The grid reads its Cell, so tests move it by changing Cell and
        /// passing the old value to Move.
        /// </summary>
        class Unit : IDXSpatialGridElement { public Point Cell { get; set; } }

        /// <summary>
        /// Counts the pool callbacks so the asserts can see when the pool created or took back this
        /// object.
        /// </summary>
        class Shot : IDXPoolable
        {
            public int News, Frees;
            public void OnPoolNew() => News++;
            public void OnPoolFree() => Frees++;
        }

        [Fact]
        public void SpatialGridPoolAndLinq_FindReuseAndPickElements()
        {
            // A 100x100 area with cell size 10. (5,5) and (6,5) are different lookups, so cell
            // queries match exact cells.
            var grid = new DXSpatialGrid(new Rectangle(0, 0, 100, 100), 10);
            Unit a = new Unit { Cell = new Point(5, 5) }, b = new Unit { Cell = new Point(5, 5) }, c = new Unit { Cell = new Point(55, 40) };
            foreach (var u in new[] { a, b, c })
                grid.Add(u);
            Assert.Equal(2, grid.GetElementsAtCell(new Point(5, 5)).Intersect(new[] { a, b }).Count());
            Assert.Empty(grid.GetElementsAtCell(new Point(6, 5)));
            Assert.Equal(new[] { c }, grid.GetElementsAtCellArea(new Rectangle(50, 30, 10, 20)));
            var old = c.Cell;
            c.Cell = new Point(5, 6);
            // Move is given the old cell. After it, c no longer shows up in the (50,30) area.
            grid.Move(c, old);
            Assert.Empty(grid.GetElementsAtCellArea(new Rectangle(50, 30, 10, 20)));
            grid.Remove(a);
            // b at (5,5) and c at (5,6) remain in the top-left area.
            Assert.Equal(2, grid.GetElementsAtCellArea(new Rectangle(0, 0, 10, 10)).Count);
            // The area does not start at the origin, so lookups must use its (100,100) corner as
            // the offset.
            var far = new DXSpatialGrid(new Rectangle(100, 100, 50, 50), 10);
            far.Add(new Unit { Cell = new Point(120, 130) });
            Assert.Single(far.GetElementsAtCell(new Point(120, 130)));
            Assert.Single(far.GetElementsAtCellArea(new Rectangle(110, 125, 20, 10)));

            var maxItems = DXPool.MaxItems;
            try
            {
                // With the pool off, Free does not call OnPoolFree and New returns a different
                // object.
                var loose = DXPool.New<Shot>();
                DXPool.Free(loose);
                Assert.Equal(0, loose.Frees);
                Assert.NotSame(loose, DXPool.New<Shot>());
                DXPool.Enabled = true;
                DXPool.Clear();
                var shot = DXPool.New<Shot>();
                DXPool.Free(shot);
                // Once enabled, a freed Shot comes back from the next New, after one OnPoolNew and
                // one OnPoolFree.
                Assert.Same(shot, DXPool.New<Shot>());
                Assert.Equal(new[] { 1, 1 }, new[] { shot.News, shot.Frees });
                // The pool is empty again, so New creates a fresh object.
                Assert.NotSame(shot, DXPool.New<Shot>());
                // Initialize creates 2 Shots up front, and Summary lists the type with that count.
                DXPool.Initialize<Shot>(2);
                Assert.Contains("Shot (2)", DXPool.Summary);
                // With MaxItems 2 and two Shots already held, freeing shot is refused, so
                // OnPoolFree is not called again.
                DXPool.MaxItems = 2;
                DXPool.Free(shot);
                Assert.Equal(1, shot.Frees);
            }
            finally
            {
                // Disables and empties the pool and restores MaxItems so later facts start with
                // the pool off.
                DXPool.Enabled = false;
                DXPool.MaxItems = maxItems;
                DXPool.Clear();
            }

            var words = new[] { "bb", "a", "cc", "d" };
            // MinBy and MaxBy return the first element with the extreme key: "a", and "bb" rather
            // than "cc".
            Assert.Equal(new[] { "a", "bb" }, new[] { words.MinBy(w => w.Length), words.MaxBy(w => w.Length) });
            // DistinctBy keeps the first element of each length.
            Assert.Equal(new[] { "bb", "a" }, words.DistinctBy(w => w.Length));
            // With a fixed seed, the shuffle keeps every element but changes the order.
            var shuffled = Enumerable.Range(0, 20).Shuffle(new Random(2)).ToList();
            Assert.Equal(Enumerable.Range(0, 20), shuffled.OrderBy(x => x));
            Assert.NotEqual(Enumerable.Range(0, 20), shuffled);
            // Two calls with 4 return the same element.
            Assert.Equal(words.RandomElement(4), words.RandomElement(4));
            Assert.Equal("[1], [2]", new[] { 1, 2 }.ToFullString(", ", "[", "]"));
            Assert.Equal(6, new[] { 1, 2, 3 }.SumFast());
            // The cast selects the extension Reverse that returns a sequence, instead of
            // List<int>.Reverse, which returns void.
            Assert.Equal(new[] { 3, 2, 1 }, ((IList<int>)new List<int> { 1, 2, 3 }).Reverse());
        }
    }
}
