/*
 * Builds the level's world surface as a square of NCells by NCells tiles, sized through
 * DXWorldGrid. It stacks four base layers (bottom, middle, above, top), each at its own Z band,
 * and each base holds a grid child rotated 45 degrees. The bases are flattened vertically, which
 * turns the rotated grids into an isometric diamond. The constructor registers itself as Current,
 * rebuilds the world configuration and grid, then notifies DXGame, and scene add and remove send
 * notifications too. Each render copies the level's color settings and picks the floor's cell
 * bitmap from the camera width.
 */
using CyvaNex;
using CyvaNex.Serialization;
using System;
using System.Drawing;

namespace CyvaNex
{
    #region DXGridExtensions

    public class DXIsometricGridObject : DXObject
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently built grid.
        /// </summary>
        public static DXIsometricGridObject Current = null;

        public DXLevel Level { get; set; }

        public int NCells { get; private set; } = 0;


        /// <summary>
        /// Six square bitmaps, 10 to 100 pixels, that OnRender swaps onto the floor grid as the
        /// camera zooms.
        /// </summary>
        public static DXImage CellImage0 = DXImageBitmap.From(DXHelper_Image.RectBitmap(new Size(10, 10), Color.FromArgb(0, 255, 255, 255), Color.White),"CellImage0");
        public static DXImage CellImage1 = DXImageBitmap.From(DXHelper_Image.RectBitmap(new Size(16, 16), Color.FromArgb(0, 255, 255, 255), Color.White), "CellImage1");
        public static DXImage CellImage2 = DXImageBitmap.From(DXHelper_Image.RectBitmap(new Size(24, 24), Color.FromArgb(0, 255, 255, 255), Color.White), "CellImage2");
        public static DXImage CellImage3 = DXImageBitmap.From(DXHelper_Image.RectBitmap(new Size(36, 36), Color.FromArgb(0, 255, 255, 255), Color.White), "CellImage3");
        public static DXImage CellImage4 = DXImageBitmap.From(DXHelper_Image.RectBitmap(new Size(72, 72), Color.FromArgb(0, 255, 255, 255), Color.White), "CellImage4");
        public static DXImage CellImage5 = DXImageBitmap.From(DXHelper_Image.RectBitmap(new Size(100, 100), Color.FromArgb(0, 255, 255, 255), Color.White), "CellImage5");

        public static DXImage RootImage = DXImageBitmap.From(DXHelper_Image.RectBitmap(new Size(80, 80), Color.Transparent, Color.Yellow), "RootImage");
        public static DXImage BaseImage = DXImageBitmap.From(DXHelper_Image.RectBitmap(new Size(80, 80), Color.Transparent, Color.White), "BaseImage");

        DXObject _OBaseBottom = null;
        DXObject _OGridBottom = null;

        DXObject _OBaseMiddle = null;
        DXObject _OGridMiddle = null;

        DXObject _OBaseAbove = null;
        DXObject _OGridAbove = null;

        DXObject _OBaseTop = null;
        DXObject _OGridTop = null;

        DXObject _OGridFloor = null;

        DXObject _OCameraArea = null;



        /// <summary>
        /// Shows or hides only the drawn floor lines; the four grid layers and their contents are
        /// unaffected.
        /// </summary>
        public bool GridVisible { get { return _OGridFloor.Visible; } set { _OGridFloor.Visible = value; } }

        public DXObject IsometricMiddle{ get { return _OGridMiddle; } }
        public DXObject IsometricBottom { get { return _OGridBottom; } }
        public DXObject IsometricAbove { get { return _OGridAbove; } }
        public DXObject IsometricTop { get { return _OGridTop; } }

        public DXObject BaseAbove{ get { return _OBaseAbove; } }

        public static Bitmap BMPVisibleCircle = null;

        /// <summary>
        /// The outline is created in the constructor but not attached, so the getter stays false
        /// until it has been shown once.
        /// </summary>
        public bool CameraAreaVisible
        {
            get
            {
                return _OCameraArea.Parent != null && _OCameraArea.Visible;
            }
            set
            {
                // Attaches the outline on the first true only, with Z int.MaxValue so it draws
                // over the other children; setting false later hides it but leaves it attached.
                if (value && _OCameraArea.Parent == null)
                {
                    _OCameraArea.Z = int.MaxValue;
                    AddObject(_OCameraArea);
                }

                _OCameraArea.Visible = value;

                // Uses DXLevel.Current rather than Level, so the outline follows whichever level
                // is current.
                _OCameraArea.Area = DXLevel.Current.PlayableArea;
            }
        }

        public DXIsometricGridObject(DXLevel level)
        {
            DXIsometricGridObject.Current = this;

            Level = level;

            DXWorldConfiguration.Current = new DXWorldConfiguration();
            // DXWorldGrid must be created before Size is computed from DXWorldGrid.NCells below.
            DXWorldGrid.Create(level.NCells);
            NCells = level.NCells;

            PixelVisibilityMode = TPixelVisibilityMode.ObjectArea;

            ID = "GRID";

            // Transparent filler with a 2-pixel red inside border, drawn as the outline of the
            // playable area.
            _OCameraArea = new DXObject("CAMERA_AREA", DXImage.FromColor(Color.Transparent));
            _OCameraArea.Border = new DXShaderEffect_Border(Color.Red, 2, DXShaderEffect_Border.TBorderUnit.InPixels, DXShaderEffect_Border.TBorderType.Inside);
            _OCameraArea.PixelVisibilityMode = TPixelVisibilityMode.Invisible;

            ImageStyle = DXObjectState.TImageStyle.TileXY;

            // A 1 by 1 tile size makes each tile one world cell, so the floor bitmap repeats once
            // per cell.
            TileSize = new SizeF(1f, 1f);

            Size = DXWorldGrid.SizeFromCellSize(new Size(DXWorldGrid.NCells, DXWorldGrid.NCells));

            _OBaseBottom = new DXObject("BASE_BOTTOM");
            _OBaseBottom.ImageStyle = ImageStyle;
            _OBaseBottom.TileSize = TileSize;
            _OBaseBottom.Size = Size;

            // Z bands: bottom Bottom_Grid, middle Middle_Grid, above Above_Grid, top Top_Grid. This fixes the
            // stacking order of the four layers.
            _OBaseBottom.Z = DXWorldGrid.GetZ(DXTypeOfLevelZ.Bottom_Grid, new PointF(0f, 0f));
            // Centers the base on this object's inner area, and the clones below inherit this
            // position.
            _OBaseBottom.Center = InnerCenter;

            // Divides vertical scale by about 1.414, so a scale of 1 becomes about 0.707; with the
            // 45-degree grid children this yields the flattened diamond.
            _OBaseBottom.ScalingY /= (float)Math.Sqrt(2);
            // The factor is 1.4142135 over sqrt(2), about 1, so horizontal scale stays effectively
            // unchanged.
            _OBaseBottom.ScalingX *= 1.4142135f / (float)Math.Sqrt(2);

            AddObject(_OBaseBottom);

            // Cloning copies size, tiling, center and scaling from the bottom base; only the
            // image, ID and Z band are replaced.
            _OBaseMiddle = (DXObject)_OBaseBottom.Clone();
            _OBaseMiddle.Image = null;
            _OBaseMiddle.ID = "BASE_Middle";
            _OBaseMiddle.Z = DXWorldGrid.GetZ(DXTypeOfLevelZ.Middle_Grid, new PointF(0f, 0f));
            AddObject(_OBaseMiddle);

            _OBaseAbove = (DXObject)_OBaseBottom.Clone();
            _OBaseAbove.Image = null;
            _OBaseAbove.ID = "BASE_ABOVE";
            _OBaseAbove.Z = DXWorldGrid.GetZ(DXTypeOfLevelZ.Above_Grid, new PointF(0f, 0f));
            AddObject(_OBaseAbove);

            _OBaseTop = (DXObject)_OBaseBottom.Clone();
            _OBaseTop.Image = null;
            _OBaseTop.ID = "BASE_TOP";
            _OBaseTop.Z = DXWorldGrid.GetZ(DXTypeOfLevelZ.Top_Grid, new PointF(0f, 0f));
            AddObject(_OBaseTop);

            _OGridBottom = new DXObject("GRID_BOTTOM");
            _OGridBottom.ImageStyle = ImageStyle;
            _OGridBottom.TileSize = TileSize;
            _OGridBottom.Size = Size;
            _OGridBottom.Angle = 45;
            _OGridBottom.Image = null;
            // int.MinValue keeps this grid below any other child of the bottom base.
            _OGridBottom.Z = int.MinValue;
            _OBaseBottom.AddObject(_OGridBottom);

            _OGridFloor = new DXObject("GRID_DRAW");
            _OGridFloor.ImageStyle = ImageStyle;
            _OGridFloor.TileSize = TileSize;
            _OGridFloor.Size = Size;
            _OGridFloor.Angle = 45;
            // int.MaxValue draws the floor lines over everything else in the middle base,
            // including the middle grid at Z 0.
            _OGridFloor.Z = int.MaxValue;
            _OGridFloor.ImageFilter = TImageFilter.Linear;
            _OBaseMiddle.AddObject(_OGridFloor);

            _OGridAbove = (DXObject)_OGridBottom.Clone();
            _OGridAbove.Image = null;
            _OGridAbove.ID = "GRID_Above";
            _OGridAbove.Z = 0;
            _OBaseAbove.AddObject(_OGridAbove);

            _OGridTop = (DXObject)_OGridBottom.Clone();
            _OGridTop.Image = null;
            _OGridTop.ID = "GRID_TOP";
            _OGridTop.Z = 0;
            _OBaseTop.AddObject(_OGridTop);

            _OGridMiddle = (DXObject)_OGridBottom.Clone();
            _OGridMiddle.Image = null;
            _OGridMiddle.ID = "GRID_Middle";
            _OGridMiddle.Z = 0;
            _OBaseMiddle.AddObject(_OGridMiddle);

            // Set on each layer by itself once all clones exist; the root and the floor drawing
            // are not in this list.
            _OBaseMiddle.PixelVisibilityMode = TPixelVisibilityMode.Invisible;
            _OGridMiddle.PixelVisibilityMode = TPixelVisibilityMode.Invisible;
            _OGridBottom.PixelVisibilityMode = TPixelVisibilityMode.Invisible;
            _OBaseBottom.PixelVisibilityMode = TPixelVisibilityMode.Invisible;
            _OGridAbove.PixelVisibilityMode = TPixelVisibilityMode.Invisible;
            _OBaseAbove.PixelVisibilityMode = TPixelVisibilityMode.Invisible;
            _OGridTop.PixelVisibilityMode = TPixelVisibilityMode.Invisible;
            _OBaseTop.PixelVisibilityMode = TPixelVisibilityMode.Invisible;

            // Sent only after every layer is built, so listeners can reach the grid layers.
            DXGame.Current.NotifyWorldCreated();
        }


        protected override void OnSceneAdded()
        {
            // In the designer, the playable-area outline is shown as soon as the grid enters a
            // scene.
            DXGame.Current.NotifyWorldAddedToScene();

            if(DXGame.IsInDesigner)
            {
                this.CameraAreaVisible = true;
            }
        }

        protected override void OnSceneRemoved()
        {
            DXGame.Current.NotifyWorldRemovedFromScene();
        }

        protected override void OnRender()
        {
            base.OnRender();

            // Copied every frame, so changes to the level's color settings show up without any
            // other call.
            this.Contrast = Level.Contrast;
            this.Brightness = Level.Brightness;
            this.Saturation = Level.Saturation;
            this.ColorHue = Level.ColorHue;
            this.HueRotation = Level.HueRotation;
            this.ShaderEffect = Level.ShaderEffect;

            // A wider view gets a smaller cell bitmap: width 300 gives CellImage0 (10 px), width
            // 100 gives CellImage3 (36 px), and width 35 or less gives CellImage5 (100 px).
            if (Scene.CameraArea.Width > 250)
                _OGridFloor.Image = CellImage0;
            else
            if (Scene.CameraArea.Width > 220)
                _OGridFloor.Image = CellImage1;
            else
            if (Scene.CameraArea.Width > 110)
                _OGridFloor.Image = CellImage2;
            else
            if (Scene.CameraArea.Width > 70)
                _OGridFloor.Image = CellImage3;
            else
            if (Scene.CameraArea.Width > 35)
                _OGridFloor.Image = CellImage4;
            else
                _OGridFloor.Image = CellImage5;

            // Keeps the outline in step with the playable area only while it is shown.
            if (CameraAreaVisible == true)
            {
                _OCameraArea.Area = DXLevel.Current.PlayableArea;
            }

        }
    }

    #endregion
}
