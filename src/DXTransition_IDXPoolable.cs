/*
 * Pool hooks for reusing transitions. OnPoolFree clears the flags, the timing, the delegate, every
 * range, both deltas and all end values, and sets Interpolate back to true. Duration becomes 0
 * rather than the constructor default of 1000, so a reused instance finishes on its first Advance
 * unless a duration is set again.
 */
namespace CyvaNex
{
    public sealed partial class DXTransition
    {
        public void OnPoolFree()
        {
            Interpolate = true;
            _Flags = TFlags.None;
            OnAdvance  = null;
            _Duration = 0;
            _Aceleration = 0;
            _CurrentTime = 0;
            _RangeArea = null;
            _RangeImageArea = null;
            _ImageArea = null;
            _ImageAreaFactor = null;
            _RangeSize = null;
            _RangeScalingXY = null;
            _RangeLocation = null;
            _RangeCenter = null;
            _RangeTileOffset = null;
            _RangeScaling = null;
            _RangeShear = null;
            _RangeAngle = null;
            _RangeBright = null;
            _RangeContrast = null;
            _RangeSaturation = null;
            _RangeBlur = null;
            _RangeBlurOffset = null;
            _RangeOpacity = null;
            _RangeHue = null;
            _RangeHueRotation = null;
            _DeltaCenter = null;
            _DeltaAngle = null;
            _Visible = null;
            _Sound = null;
            _FlipX = null;
            _FlipY = null;
            _Image = null;
        }

        public void OnPoolNew()
        {
 
        }
    }
}
