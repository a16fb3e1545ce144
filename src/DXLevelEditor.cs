/*
 * Provides editor overlays that show one value per map cell as one colored bitmap pixel, plus the
 * level-extension base class. A painter subclass supplies its pencils, the value of each cell
 * (`GetValue`) and the write-back of a painted value (`OnPaint`). `UpdateLevel` must run before
 * `Paint` or `AddToScene`, since it builds the bitmap and scene object that both use.
 * `DXLevelExtension` keeps only the ID of its level when serialized and finds the level again
 * through the current project.
 */
using CyvaNex.Serialization;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace CyvaNex
{
    /// <summary>
    /// A brush choice pairing a value written to painted cells with the color that shows it.
    /// </summary>
    public class DXLevelEditorPencil
    {
        public string Name { get; set; }
        public Color Color { get; set; }

        public object Value { get; set; }

        public DXLevelEditorPencil()
        {

        }

        public DXLevelEditorPencil(string name, object value, Color color)
        {
            Name = name;
            Value = value;
            Color = color;
        }
    }

    public abstract class DXLevelEditorPainter
    {
        #region Types

        public enum ShapeType { Square, Circle }

        #endregion
        #region Abstract

        public abstract string Name { get; }
        public abstract int Order { get; }
        public abstract List<DXLevelEditorPencil> Pencils { get; }

        /// <summary>
        /// Returns the bitmap's pixel's value of the painter for the given cell. Should be used when Painting.
        /// Colors them and sets to the painter when creating bitmap
        /// </summary>
        public abstract object GetValue(int x, int y);

        /// <summary>
        /// Should update OnPaint of the level, when painting
        /// </summary>
        public abstract void OnPaint(int x, int y, DXLevelEditorPencil pencil);

        #endregion

        DXObject _SceneObject;
        Bitmap _Bitmap;
        public DXLevel Level { get { return _Level; } }
        private DXLevel _Level;

        public Bitmap Bitmap { get { return _Bitmap; } }
        public DXObject SceneObject { get { return _SceneObject; } }

        /// <summary>
        /// If null, the pixel is dynamic
        /// </summary>
        public virtual int? GetPincelFixedWidth(DXLevelEditorPencil pencil)
        {
            return null;
        }        

        /// <summary>
        /// Paints level grid cell, which has a radius
        /// </summary>
        public void Paint(int x, int y, ShapeType shape, int radius, DXLevelEditorPencil pencil)
        {
            // Clicks on cells that do not exist are ignored.
            if (!DXWorldGrid.ExistCell(x,y))
            {
                return;
            }

            var fix = GetPincelFixedWidth(pencil);
            if (fix != null)
            {
                var bmpLock = new DXHelper_Image.LockBitmap(_Bitmap);
                bmpLock.LockBits();
                // The cell is snapped to the block grid. With width 4 and cell (10, 7), the
                // rectangle starts at (8, 4) and is 4 by 4.
                var r = new Rectangle(fix.Value * (x / fix.Value), fix.Value * (y / fix.Value), fix.Value, fix.Value);
                DXHelper_Rectangle.ProcessCells(r, Level.NCells, (n, m) =>
                {
                    bmpLock.SetPixel(n, m, pencil.Color);
                    OnPaint(n, m, pencil);
                });
                bmpLock.UnlockBits();
            }
            else
            {
                // A radius of 1 or less sets a single pixel and skips the bitmap lock.
                if (radius <= 1)
                {
                    Bitmap.SetPixel(x, y, pencil.Color);
                    OnPaint(x, y, pencil);
                }
                else {
                    var bmpLock = new DXHelper_Image.LockBitmap(_Bitmap);
                    bmpLock.LockBits();
                    if (shape == ShapeType.Square)
                    {
                        // The square is centered on the cell. A radius of 5 gives a rectangle
                        // starting at (x-2, y-2) that is 4 by 4.
                        DXHelper_Rectangle.ProcessCells(new Rectangle(x - (radius + 1) / 2 + 1, y - (radius + 1) / 2 + 1, radius - 1, radius - 1), Level.NCells, (n, m) =>
                        {
                            bmpLock.SetPixel(n, m, pencil.Color);
                            OnPaint(n, m, pencil);
                        });
                    }
                    else if (shape == ShapeType.Circle)
                    {
                        DXHelper_Circle.ProcessCells(new Point(x, y), radius, Level.NCells, (n, m) =>
                        {
                            bmpLock.SetPixel(n, m, pencil.Color);
                            OnPaint(n, m, pencil);
                        });
                    }
                    bmpLock.UnlockBits();
                }
            }
            // Every path that changes pixels ends here, so the changed bitmap is uploaded to the
            // GPU again.
            SceneObject.Image.ReLoadInGPU();
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// The bitmap is recreated, with the old one disposed, only when it is missing or its width
        /// differs from the cell count. Each cell takes the color of the first pencil whose value
        /// equals the cell's value, and is transparent when no pencil matches. The work grows with
        /// the number of cells times the number of pencils.
        /// </summary>
        public Bitmap GetBitmap()
        {
            int nCells = _Level.NCells;
            var list = Pencils;
            if (_Bitmap == null || _Bitmap.Width != Level.NCells)
            {
                if (_Bitmap != null)
                {
                    _Bitmap.Dispose();
                }
                _Bitmap = new Bitmap(nCells, nCells, PixelFormat.Format32bppArgb);
            }
            var bmpLock = new DXHelper_Image.LockBitmap(_Bitmap);
            bmpLock.LockBits();
            {
                for (int x = 0; x < nCells; x++)
                {
                    for (int y = 0; y < nCells; y++)
                    {
                        var item = list.FirstOrDefault(p => p.Value.Equals(GetValue(x, y)));
                        if (item != null)
                        {
                            bmpLock.SetPixel(x, y, item.Color);
                        }
                        else
                        {
                            bmpLock.SetPixel(x, y, Color.Transparent);
                        }
                    }
                }
            }
            bmpLock.UnlockBits();
            return _Bitmap;
        }

        /// <summary>
        /// The scene object is created only once, with its name, tag and Z order set then. Size,
        /// image and filter are set again on every call, so a resized level keeps one pixel per
        /// cell across the grid.
        /// </summary>
        public void UpdateLevel(DXLevel level)
        {
            _Level = level;
            _Bitmap = GetBitmap();
            if (_SceneObject == null)
            {
                _SceneObject = new DXObject("DXLevelEditorPainter - " + Name, _Bitmap);
                _SceneObject.Tag = this;
                _SceneObject.ImageFilter = DXObject.TImageFilter.Point;
                _SceneObject.Z = Order;
            }
            _SceneObject.Size = _Level.GridSize;
            _SceneObject.Image = _Bitmap;
            _SceneObject.ImageFilter = DXObject.TImageFilter.Point;
            _SceneObject.Image.ReLoadInGPU();
        }

        public void AddToScene()
        {
            // The check on `Parent` keeps the overlay from being added to the bottom layer twice.
            if (SceneObject.Parent == null)
            {
                DXIsometricGridObject.Current.IsometricBottom.AddObject(SceneObject);
            }
        }

        public void UpdateImage()
        {
            _Bitmap = GetBitmap();
            SceneObject.Image = _Bitmap;
            SceneObject.Image.ReLoadInGPU();
        }
    }

    /// <summary>
    /// Base for per-level extensions. Only `IDLevel` is serialized, so after loading, the level is
    /// found by ID the first time `Level` is read.
    /// </summary>
    public abstract class DXLevelExtension
    {
        private DXLevel _Level;

        [Serialization.ExcludeFromSerialization]
        [System.ComponentModel.Browsable(false)]
        public DXLevel Level
        {
            get
            {
                if (_Level == null)
                {
                    // An ID of 0 means no level and gives null without asking the project.
                    if (IDLevel == 0)
                    {
                        return null;
                    }
                    _Level = DXProject.Current.LevelFromID(IDLevel);
                }
                return _Level;
            }
            set
            {
                // Setting the level keeps `IDLevel` in step with it, and setting null resets the
                // ID to 0.
                if (value == null)
                {
                    _Level = null;
                    IDLevel = 0;
                }
                else
                {
                    _Level = value;
                    IDLevel = value.ID;
                }
            }
        }

        public ulong IDLevel { get; set; }

        public DXLevelExtension() { }
        public DXLevelExtension(DXLevel level)
        {
            Level = level;
        }

        public abstract void UpdateLevel();

        public virtual void Check()
        {

        }
    }
}
