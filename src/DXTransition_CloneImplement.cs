/*
 * Copies transitions and builds reverse ones. Clone starts from a shallow memberwise copy and then
 * gives the copy its own DXRange objects, so running the copy rewrites only its own captured start
 * values. GetInverse builds on Clone by replacing each range with its Inverse() and negating the
 * acceleration and both deltas.
 */
using System.Drawing;

namespace CyvaNex
{
    public sealed partial class DXTransition // Clone Implement
    {

        public object Clone()
        {
            DXTransition _Result;
            // Shallow copy: reference fields still point at this instance's objects until they are
            // replaced below.
            _Result = (DXTransition)MemberwiseClone();
            _Result._Duration = this._Duration;
            _Result._Aceleration = this._Aceleration;
            _Result._CurrentTime = this._CurrentTime;
            _Result.Started = this.Started;
            _Result.Interpolate = this.Interpolate;
            // Ranges hold the per-run TempValue, so a shared range would let one running copy
            // overwrite the start values another copy captured; each non-null range is therefore
            // cloned.
            if (_RangeArea != null)            
                _Result._RangeArea = (DXRange<RectangleF?>)_RangeArea.Clone();            
            if (_RangeImageArea != null)            
                _Result._RangeImageArea = (DXRange<RectangleF?>)_RangeImageArea.Clone();            
            if (_RangeSize != null)            
                _Result._RangeSize = (DXRange<SizeF?>)_RangeSize.Clone();            
            if (_RangeScalingXY != null)            
                _Result._RangeScalingXY = (DXRange<float?>)_RangeScalingXY.Clone();            
            if (_RangeLocation != null)            
                _Result._RangeLocation = (DXRange<PointF?>)_RangeLocation.Clone();            
            if (_RangeCenter != null)            
                _Result._RangeCenter = (DXRange<PointF?>)_RangeCenter.Clone();            
            if (_RangeTileOffset != null)            
                _Result._RangeTileOffset = (DXRange<PointF?>)_RangeTileOffset.Clone();            
            if (_RangeScaling != null)            
                _Result._RangeScaling = (DXRange<SizeF?>)_RangeScaling.Clone();            
            if (_RangeShear != null)            
                _Result._RangeShear = (DXRange<SizeF?>)_RangeShear.Clone();            
            if (_RangeAngle != null)            
                _Result._RangeAngle = (DXRange<float?>)_RangeAngle.Clone();            
            if (_RangeBright != null)            
                _Result._RangeBright = (DXRange<float?>)_RangeBright.Clone();            
            if (_RangeContrast != null)            
                _Result._RangeContrast = (DXRange<float?>)_RangeContrast.Clone();            
            if (_RangeSaturation != null)            
                _Result._RangeSaturation = (DXRange<float?>)_RangeSaturation.Clone();            
            if (_RangeOpacity != null)            
                _Result._RangeOpacity = (DXRange<float?>)_RangeOpacity.Clone();            
            if (_RangeHue != null)            
                _Result._RangeHue = (DXRange<Color?>)_RangeHue.Clone();            
            if (_RangeHueRotation != null)            
                _Result._RangeHueRotation = (DXRange<float?>)_RangeHueRotation.Clone();            
            if (_RangeBlur != null)
                _Result._RangeBlur = (DXRange<float?>)_RangeBlur.Clone();
            if (_RangeBlurOffset != null)
                _Result._RangeBlurOffset = (DXRange<SizeF?>)_RangeBlurOffset.Clone();
            _Result._DeltaCenter = _DeltaCenter;
            _Result._DeltaAngle = _DeltaAngle;
            _Result.Visible = _Visible;
            // The image is shared with the original, not duplicated.
            _Result._Image = _Image;
            _Result._ImageArea = _ImageArea;
            _Result._ImageAreaFactor = _ImageAreaFactor;
            _Result._FlipX = _FlipX;
            _Result._FlipY = _FlipY;         
            // The same delegate instance is shared with the original.
            _Result.OnAdvance = OnAdvance;
            return _Result;
        }

        /// <summary>
        /// Restituisce una trasformazione che può far ritornare a stato originale la trasformazione corrente.
        /// </summary>
        /// <returns>Restituisce la trasformazione inversa.</returns>
        public DXTransition GetInverse()
        {
            DXTransition _Result;
            // Starts from a full clone, so timing state such as CurrentTime and Started is carried
            // over too.
            _Result = (DXTransition)Clone();
            // For a > 0, FactorByTime gives t^(1+a), and with -a it gives 1-(1-t)^(1+a), the same
            // curve run backwards: with a = 1 at t = 0.25, this gives 1 - 0.75² = 0.4375, which
            // equals 1 minus the forward value at 0.75 (0.5625).
            _Result.Aceleration = -_Aceleration;
            if (_RangeArea != null)            
                _Result._RangeArea = _RangeArea.Inverse();
            if (_RangeImageArea != null)            
                _Result._RangeImageArea = _RangeImageArea.Inverse();            
            if (_RangeSize != null)            
                _Result._RangeSize = _RangeSize.Inverse();
            if (_RangeScalingXY != null)            
                _Result._RangeScalingXY = _RangeScalingXY.Inverse();            
            if (_RangeLocation != null)            
                _Result._RangeLocation = _RangeLocation.Inverse();
            if (_RangeCenter != null)            
                _Result._RangeCenter =  _RangeCenter.Inverse();
            if (_RangeTileOffset != null)            
                _Result._RangeTileOffset = _RangeTileOffset.Inverse();
            if (_RangeScaling != null)            
                _Result._RangeScaling = _RangeScaling.Inverse();
            if (_RangeShear != null)            
                _Result._RangeShear = _RangeShear.Inverse();
            if (_RangeAngle != null)            
                _Result._RangeAngle = _RangeAngle.Inverse();
            if (_RangeBright != null)            
                _Result._RangeBright = _RangeBright.Inverse();
            if (_RangeContrast != null)
                _Result._RangeContrast = _RangeContrast.Inverse();
            if (_RangeSaturation != null)
                _Result._RangeSaturation = _RangeSaturation.Inverse();
            if (_RangeOpacity != null)            
                _Result._RangeOpacity = _RangeOpacity.Inverse();
            if (_RangeHue != null)            
                _Result._RangeHue = _RangeHue.Inverse();
            if (_RangeHueRotation != null)            
                _Result._RangeHueRotation = _RangeHueRotation.Inverse();
            if (_RangeBlur != null)            
                _Result._RangeBlur = _RangeBlur.Inverse();
            if (_RangeBlurOffset != null)            
                _Result._RangeBlurOffset = _RangeBlurOffset.Inverse();
            // The negated deltas take away the same offsets the original adds.
            if (_DeltaCenter.HasValue)
                _Result._DeltaCenter = new PointF(-_DeltaCenter.Value.X, -_DeltaCenter.Value.Y);
            if (_DeltaAngle.HasValue)
                _Result._DeltaAngle = -_DeltaAngle.Value;            
            _Result.OnAdvance = OnAdvance;        
            return _Result;                    
        }
    }
}
