/*
 * Implements a vertical scrollbar whose Position stays between 0 and Range and is shown by a
 * slider child placed between two arrow children. Clicking the track, dragging the slider and
 * pressing either arrow all go through the Position setter. That setter clamps the value and
 * raises PositionChanged only when the stored value really changes. OnRender lays out the children
 * on each frame, turning Position into a slider center through AreaSliding and the two conversion
 * methods.
 */
using System;
using System.Drawing;

namespace CyvaNex.GUI
{
    /// <summary>
    /// Position is between 0 and Range.
    /// </summary>
    public class DXVerticalScrollbar : DXGUIObjectInteractive
    {
        public event Action<DXVerticalScrollbar> PositionChanged;

        #region Content
        public DXObject OArrowUp { get; private set; }
        public DXObject OArrowDown { get; private set; }
        public DXObject OSlider { get; private set; }
        public float Range
        {
            get { return _Range; }
            set 
            {
                if (_Range == value)
                {
                    return;
                }
                _Range = value;
                // Assigning through the Position setter clamps the old value into the new range
                // and fires PositionChanged if that moves it; e.g. Position 80 becomes 50 when
                // Range is lowered to 50.
                this.Position = DXMath.Limit(0, this.Position, _Range);
            }
        } float _Range = 100;
        public float ArrowHeight { get; set; }
        public float SliderHeight { get; set; }
        public float FactorPositionWhenArrowPressed { get; set; }
        public float Position
        {
            get { return _Position; }
            set 
            {
                if(_Position == value)
                {
                    return;
                }
                // The clamp can map a new value back onto the current one, e.g. 120 with Range 100
                // while Position is already 100, so equality is checked again after clamping.
                value = DXMath.Limit(0, value, this.Range);

                if(value == _Position)
                {
                    return;
                }

                _Position = value;

                if (this.PositionChanged != null)
                {
                    this.PositionChanged(this);
                }
            }
        } float _Position;
        /// <summary>
        /// Band in local coordinates that the slider center may travel in, from half a slider below
        /// the up arrow to half a slider above the down arrow, so the whole slider stays between
        /// the arrows. With the defaults (Height 100 units, ArrowHeight 0, SliderHeight 30) it
        /// starts at Y 15 and is 70 high.
        /// </summary>
        RectangleF AreaSliding
        {
            get
            {
                return new RectangleF(
                    0, this.ArrowHeight + this.SliderHeight / 2, this.Width, this.Height - 2 * this.ArrowHeight - 2 * this.SliderHeight / 2);

            }
        }

        /// <summary>
        /// Linear map from Position to slider center; with Range 100 and the default band, Position
        /// 50 gives 15 + 0.5 * 70 = 50 units. A zero Range parks the slider in the middle of the
        /// band.
        /// </summary>
        float PositionToSliderCenterY(float position)
        {
            RectangleF rectSliding = this.AreaSliding;
            if (this.Range == 0)
            {
                return rectSliding.GetCenter().Y;
            }
            return rectSliding.Y + (position / this.Range) * rectSliding.Height;
        }

        /// <summary>
        /// Inverse of PositionToSliderCenterY; callers clamp centerY into AreaSliding first, so the
        /// result lies in 0..Range. A zero Range yields 0.
        /// </summary>
        float SliderCenterYToPosition(float centerY)
        {
            RectangleF rectSliding = this.AreaSliding;
            if (this.Range == 0)
            {
                return 0;
            }
            return this.Range * (centerY - rectSliding.Y) / rectSliding.Height;
        }

        #endregion
        public DXVerticalScrollbar()
        {
            this.Size = new SizeF(10 * DXScene.ScreenVirtualUnit, 100 * DXScene.ScreenVirtualUnit);
            
            // A zero arrow height collapses both arrows, so the sliding band uses the full height.
            this.ArrowHeight = 0 * DXScene.ScreenVirtualUnit;
            this.SliderHeight = 30 * DXScene.ScreenVirtualUnit;
            this.Range = 100;
            this.FactorPositionWhenArrowPressed = 0.1f;

            this.MouseClickInteractionEnabled = true;
            this.MouseLeftDown += DXVerticalScrollbar_MouseLeftDown;
       

            this.Image = DXImage.FromColor(Color.Black);
            this.Border = new DXShaderEffect_Border(Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels);

            this.OArrowUp = new DXObject("OArrowUp", DXImage.FromColor(Color.Gray));
            this.OArrowUp.Border = new DXShaderEffect_Border(Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels);
            this.OArrowUp.MouseClickInteractionEnabled = true;
            this.OArrowUp.MouseLeftDown += OArrowUp_MouseLeftDown;
            this.AddObject(this.OArrowUp);

            this.OArrowDown = new DXObject("OArrowDown", DXImage.FromColor(Color.Gray));
            this.OArrowDown.Border = new DXShaderEffect_Border(Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels);
            this.OArrowDown.MouseClickInteractionEnabled = true;
            this.OArrowDown.MouseLeftDown += OArrowDown_MouseLeftDown;
            this.AddObject(this.OArrowDown);

            this.OSlider = new DXObject("OSlider", DXImage.FromColor(Color.LightGray));
            this.OSlider.Border = new DXShaderEffect_Border(Color.White, 1, DXShaderEffect_Border.TBorderUnit.InPixels);
            this.AddObject(this.OSlider);

            this.OSlider.MouseDragEnabled = true;
            this.OSlider.MouseClickInteractionEnabled = true;
            this.OSlider.MouseDragBegin += OSlider_MouseDragBegin;
            this.OSlider.MouseDragFinish += OSlider_MouseDragFinish;
            this.OSlider.MouseDrag += OSlider_MouseDrag;

            this.Range = 100;
        }

        void DXVerticalScrollbar_MouseLeftDown(DXObject obj)
        {
            if (this.Enabled == false)
            {
                return;
            }

            // The mouse Y, moved into local coordinates and clamped to the sliding band, becomes
            // the new slider center, so a click on the track makes the slider jump there.
            PointF mouse = this.PixelPointToObjectPoint(DXMouseState.Current.Position);
            mouse.X = 0;
            RectangleF slidingArea = this.AreaSliding;
            mouse.Y = DXMath.Limit(slidingArea.Y, mouse.Y, slidingArea.Bottom);
            this.Position = this.SliderCenterYToPosition(mouse.Y);
        }

        void OArrowDown_MouseLeftDown(DXObject obj)
        {
            if (this.Enabled == false)
            {
                return;
            }
            // Each press moves by a fixed share of Range, e.g. 0.1 * 100 = 10; the setter stops it
            // at Range, and at 0 for the up arrow.
            this.Position += this.Range * this.FactorPositionWhenArrowPressed;
        }

        void OArrowUp_MouseLeftDown(DXObject obj)
        {
            if (this.Enabled == false)
            {
                return;
            }
            this.Position -= this.Range * this.FactorPositionWhenArrowPressed;
        }

        void OSlider_MouseDrag(DXObject o, Point pOrigin, Point pLast)
        {
            if (this.Enabled == false)
            {
                return;
            }
            // Reads the current mouse position rather than the drag points passed in and clamps it
            // as a track click does, so the slider center follows the cursor.
            PointF mouse = this.PixelPointToObjectPoint(DXMouseState.Current.Position);
            mouse.X = 0;
            RectangleF slidingArea = this.AreaSliding;
            mouse.Y = DXMath.Limit(slidingArea.Y, mouse.Y, slidingArea.Bottom);
            this.Position = this.SliderCenterYToPosition(mouse.Y);
        }

        void OSlider_MouseDragFinish(DXObject o, Point p)
        {
            if (this.Enabled == false)
            {
                return;
            }
        }

        void OSlider_MouseDragBegin(DXObject o, Point p)
        {
            if (this.Enabled == false)
            {
                return;
            }
        }

        /// <summary>
        /// Layout is recomputed on every render, so changes to Width, ArrowHeight, SliderHeight or
        /// Position show on the next frame.
        /// </summary>
        protected override void OnRender()
        {
            this.OArrowUp.Width = this.Width;
            this.OArrowUp.Height = this.ArrowHeight;

            this.OArrowDown.Width = this.Width;
            this.OArrowDown.Height = this.ArrowHeight;
            this.OArrowDown.BottomCenter = this.InnerBottomCenter;

            this.OSlider.Width = this.Width;
            this.OSlider.Height = this.SliderHeight;
            this.OSlider.CenterY = this.PositionToSliderCenterY(this._Position);
        }
    }
}
