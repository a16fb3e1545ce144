using System.Collections.Generic;
using System.Linq;

using System.Drawing;

namespace CyvaNex
{
    /// <summary>
    /// A selector by area is a DXObject that represents a square that can start from a 
    /// point and be resized to the desired area. It allows to use this area to interact with the
    /// scene.
    /// </summary>
    public class DXSelectorByArea : DXObject
    {

        /// <summary>
        /// Area is kept in pixels, so the rectangle is set directly from screen points. withBorder
        /// is ignored, and the border is always 1 pixel wide and drawn outside.
        /// </summary>
        public DXSelectorByArea(SizeF size, float withBorder, Color borderColor, Color backColor)
        {
            ID = "DXSelectorByArea";
            Image = DXImage.FromColor(backColor);
            Size = size;
            State.AreaStyle = DXObjectState.TAreaStyle.AreaInPixels;

            ShaderEffect = new DXShaderEffect_Border(borderColor, 1, DXShaderEffect_Border.TBorderUnit.InPixels, DXShaderEffect_Border.TBorderType.Outside);

        }

        #region Properties

        /// <summary>
        /// Stored in the parent's object coordinates and converted to pixels when drawn.
        /// </summary>
        private PointF _Origin;
        /// <summary>
        /// The origin of the area.
        /// </summary>
        public PointF Origin { get { return _Origin; } set { _Origin = value; } }

        #endregion

        #region Methods

        /// <summary>
        /// Sets the origin of the selector.
        /// </summary>
        public void SetOrigin(PointF p1)
        {
            _Origin = p1;
        }

        /// <summary>
        /// Draws the selector with the selected parent to the current screen mouse pointer position.
        /// </summary>
        public void DrawToMousePoint(PointF p, DXObject parent = null, int z = int.MaxValue)
        {

            // Defaults to the current scene's root.
            if (parent == null)
                parent = DXScene.Current.RootObject;

            //If it is in another parent, remove from current one before adding to the new one.
            if (this._Parent != parent && _Parent != null)
                _Parent.RemoveObject(this);

            //If it is not in any scene, add it to the parent.
            if (this.Scene == null)
                parent.AddObject(this);

            // The rectangle spans the origin and p in either direction, so dragging up or left
            // also works.
            Area = DXHelper_Rectangle.RectContaining(new PointF[] { _Parent.ObjectPointToPixelPoint(_Origin), p });

            // int.MaxValue by default keeps the selector drawn above other objects.
            Z = z;

        }

        /// <summary>
        /// Removes the selector from the scene
        /// </summary>
        public void Hide()
        {
            this.RemoveFromScene();
        }

        /// <summary>
        /// Gets all objects there are in the area of the selector.
        /// </summary>
        public IEnumerable<T> GetObjectsInArea<T>() where T : DXObject
        {
            // Only visible objects of type T under the same parent are tested, because the area is
            // in that parent's coordinates. This needs the selector to be shown, since _Parent
            // must be set.
            var selectorArea = _Parent.PixelAreaToObjectArea(Area);
            return DXScene.Current.Objects.OfType<T>().Where(o => o.Parent == _Parent && o.Visible && selectorArea.IntersectsWith(o.Area));
        }

        public RectangleF WorldArea
        {
            get
            {
                return _Parent.PixelAreaToObjectArea(Area);
            }
        }
        #endregion

    }
}
