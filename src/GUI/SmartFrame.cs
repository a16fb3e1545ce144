/*
 * Builds a resizable frame from one image by cutting it into a three-by-three grid and showing
 * each cell as a child that displays only that part of the image. By the anchors each child
 * receives, the corner cells keep their size, the edge cells stretch along one axis and the center
 * stretches both ways. Every child starts at the same spot in the frame that its cell has in the
 * image.
 */
using System.Drawing;

namespace CyvaNex.GUI
{    public class DXSmartFrame : DXObject
    {
        DXObject _OTL;
        DXObject _OTC;
        DXObject _OTR;
        DXObject _OBL;
        DXObject _OBC;
        DXObject _OBR;
        DXObject _OML;
        DXObject _OMR;
        DXObject _OC;

        public DXSmartFrame(DXImage image) 
        {
            // The frame starts at the image's size, so each child's first Area can reuse its
            // ImageArea rectangle unchanged.
            this.Size = image.Size;
            

            // Corners take a quarter of each dimension and the middle takes the remaining half;
            // e.g. a 64 by 32 image gives 16 by 8 corners and a 32 by 16 center.
            float unitWidthAndHeight = 0.25f;
            float unitWidth = this.Width * unitWidthAndHeight;
            float unitHeight = this.Height * unitWidthAndHeight;
            float innerWidth = this.Width - 2 * unitWidth;
            float innerHeight = this.Height - 2 * unitHeight;

            _OTL = new DXObject(image);
            _OTL.ImageArea = new RectangleF(0, 0, unitWidth, unitHeight);
            _OTL.State.Anchors = DXObjectState.TAnchor.Left | DXObjectState.TAnchor.Top;
            // ImageArea has to be assigned first, since Area is copied from its value; the other
            // cells follow the same order.
            _OTL.Area = _OTL.ImageArea.Value;
            AddObject(_OTL);

            _OTR = new DXObject(image);
            _OTR.ImageArea = new RectangleF(this.Width - unitWidth, 0, unitWidth, unitHeight);
            _OTR.State.Anchors = DXObjectState.TAnchor.Right | DXObjectState.TAnchor.Top;
            _OTR.Area = _OTR.ImageArea.Value;
            AddObject(_OTR);

            _OBL = new DXObject(image);
            _OBL.ImageArea = new RectangleF(0, this.Height - unitHeight, unitWidth, unitHeight);
            _OBL.State.Anchors = DXObjectState.TAnchor.Left | DXObjectState.TAnchor.Bottom;
            _OBL.Area = _OBL.ImageArea.Value;
            AddObject(_OBL);

            _OBR = new DXObject(image);
            _OBR.ImageArea = new RectangleF(this.Width - unitWidth, this.Height - unitHeight, unitWidth, unitHeight);
            _OBR.State.Anchors = DXObjectState.TAnchor.Right | DXObjectState.TAnchor.Bottom;
            _OBR.Area = _OBR.ImageArea.Value;
            AddObject(_OBR);

            _OC = new DXObject(image);
            _OC.ImageArea = new RectangleF(unitWidth, unitHeight, innerWidth, innerHeight);
            _OC.State.Anchors = DXObjectState.TAnchor.All;
            _OC.Area = _OC.ImageArea.Value;
            AddObject(_OC);

            _OTC = new DXObject(image);
            _OTC.ImageArea = new RectangleF(unitWidth, 0, innerWidth, unitHeight);
            _OTC.State.Anchors = DXObjectState.TAnchor.Left | DXObjectState.TAnchor.Top | DXObjectState.TAnchor.Right;
            _OTC.Area = _OTC.ImageArea.Value;
            AddObject(_OTC);

            _OBC = new DXObject(image);
            _OBC.ImageArea = new RectangleF(unitWidth, this.Height - unitHeight, innerWidth, unitHeight);
            _OBC.State.Anchors = DXObjectState.TAnchor.Left | DXObjectState.TAnchor.Bottom | DXObjectState.TAnchor.Right;
            _OBC.Area = _OBC.ImageArea.Value;
            AddObject(_OBC);

            _OML = new DXObject(image);
            _OML.ImageArea = new RectangleF(0, unitHeight, unitWidth, innerHeight);
            _OML.State.Anchors = DXObjectState.TAnchor.Left | DXObjectState.TAnchor.Top | DXObjectState.TAnchor.Bottom;
            _OML.Area = _OML.ImageArea.Value;
            AddObject(_OML);

            _OMR = new DXObject(image);
            _OMR.ImageArea = new RectangleF(this.Width - unitWidth, unitHeight, unitWidth, innerHeight);
            _OMR.State.Anchors = DXObjectState.TAnchor.Right | DXObjectState.TAnchor.Top | DXObjectState.TAnchor.Bottom;
            _OMR.Area = _OMR.ImageArea.Value;
            AddObject(_OMR);

            // The frame and each of the nine children skip rendering and animation while they are
            // off screen.
            this.Optimization = DXObject.TOptimization.NoRenderOrAnimateIfNotInScreen;
            foreach(var o in this.Children)
            {
                o.Optimization = DXObject.TOptimization.NoRenderOrAnimateIfNotInScreen;
            }
        }
    }
}
