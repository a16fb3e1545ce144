/*
 * Drives a transition one step at a time. Advance takes the object's state and a time step, maps
 * the elapsed time through an easing curve to a factor, and writes values between each range's
 * start and target into the state. At time zero it captures start values for ranges without an
 * explicit First, and on the first call it plays the sound; on the step that reaches Duration it
 * also applies the values that switch only at the end. Finish advances by the time remaining, and
 * FromObjectState builds a transition whose targets come from a given state, ranging only over
 * properties that differ from an optional previous state.
 */
using System;
using System.Drawing;

namespace CyvaNex
{
    public sealed partial class DXTransition // Actions
    {
        /// <summary>
        /// Maps a time to a progress factor: time / Duration is held between 0 and 1 and then
        /// shaped by the acceleration. With Duration 1000 and time 500, fBase is 0.5: acceleration
        /// 0 gives 0.5, 1 gives 0.25, 2 gives 0.125, and -1 gives 1 - 0.5² = 0.75.
        /// </summary>
        internal float FactorByTime(float time)
        {
            // A zero duration would divide by zero, so it counts as already complete.
            if (_Duration == 0)
                return 1;

            // time is a float, so the division is floating-point even though _Duration is an int.
            float fBase = DXMath.Limit(0, time / _Duration, 1);

            if (_Aceleration != 0)
            {
                // Same result as Math.Pow(fBase, 2), done with a plain multiply.
                if (_Aceleration == 1)
                    return fBase * fBase;
                if (_Aceleration > 0)
                    return (float)Math.Pow(fBase, 1 + _Aceleration);
                else
                    return (float)(1 - Math.Pow(1 - fBase, 1 - _Aceleration));
            }
            return fBase;
        }

        /// <summary>
        /// Advances by the time left until Duration, so the target time handed to FactorByTime is
        /// Duration and the last-frame values are applied in this same call.
        /// </summary>
        internal DXObjectState Finish(DXObjectState eOriginal)
        {
            return Advance(eOriginal, _Duration - _CurrentTime);
        }

        /// <summary>
        /// Builds the state for the time this step reaches, CurrentTime + advance. The order is:
        /// capture start values at time zero, interpolate, apply the last-frame values, then move
        /// the timing forward.
        /// </summary>
        internal DXObjectState Advance(DXObjectState eOriginal, double advance)
        {
            // On the first call of a run no delta has been applied yet, so the increments start
            // from a factor of 0.
            if (!Started)
                _LastFactor = 0;

            bool bFirstFrame = !Started;
            Started = true;
            // Decided before time moves; when true, this step interpolates even with Interpolate
            // off and also applies the last-frame values.
            bool bLastFrame = _CurrentTime + advance >= _Duration;

            // Sees eOriginal before any change made below.
            if (OnAdvance != null)
                OnAdvance(eOriginal, advance);

            // DXObjectState is a reference type (FromObjectState gives it a null default), so
            // eState is the same object as eOriginal and every assignment below changes the
            // caller's object.
            DXObjectState eState = eOriginal;

            // Applied on every step, independent of Interpolate.
            if (_Visible.HasValue)
                eState.Visible = _Visible.Value;


            // Start values are captured only while no time has elapsed, so they reflect the object
            // as the run begins; a step with advance 0 leaves time at 0, and the next call
            // captures them again.
            if (_CurrentTime == 0)
            {
                // The sound starts only on the call that sets Started, not on later zero-time
                // calls.
                if (bFirstFrame)
                {
                    if (_Sound != null)
                        DXSoundSystem.PlaySound(_Sound, SoundLoop, 0);
                }

            
                #region Verify Ranges
                // For each range, TempValue becomes First when it is set, otherwise the object's
                // current value, and the interpolation below always starts from TempValue. For
                // example, a _RangeOpacity with no First and Last 0, on an object at opacity 1,
                // captures TempValue 1 and fades from 1 to 0.
                try
                {
                    if (_RangeArea != null)
                    {
                        if (!_RangeArea.First.HasValue)
                            _RangeArea.TempValue = eOriginal.Area;
                    }
                    if (_RangeArea != null)
                    {
                        if (_RangeArea.First.HasValue)
                            _RangeArea.TempValue = _RangeArea.First;
                    }
                    if (_RangeImageArea != null)
                    {
                        if (!_RangeImageArea.First.HasValue)
                        {
                            _RangeImageArea.TempValue = eOriginal.ImageArea;
                        }
                    }
                    if (_RangeImageArea != null)
                    {
                        if (_RangeImageArea.First.HasValue)
                            _RangeImageArea.TempValue = _RangeImageArea.First;
                    }
                    if (_RangeScalingXY != null)
                    {
                        if (!_RangeScalingXY.First.HasValue)
                            _RangeScalingXY.TempValue = eOriginal.ScalingXY;
                    }
                    if (_RangeScalingXY != null)
                    {
                        if (_RangeScalingXY.First.HasValue)
                            _RangeScalingXY.TempValue = _RangeScalingXY.First;
                    }
                    if (_RangeSize != null)
                    {
                        if (!_RangeSize.First.HasValue)
                            _RangeSize.TempValue = eOriginal.Size;
                    }
                    if (_RangeSize != null)
                    {
                        if (_RangeSize.First.HasValue)
                            _RangeSize.TempValue = _RangeSize.First;
                    }
                    if (_RangeLocation != null)
                    {
                        if (!_RangeLocation.First.HasValue)
                            _RangeLocation.TempValue = eOriginal.Location;
                    }
                    if (_RangeLocation != null)
                    {
                        if (_RangeLocation.First.HasValue)
                            _RangeLocation.TempValue = _RangeLocation.First;
                    }
                    if (_RangeCenter != null)
                    {
                        if (!_RangeCenter.First.HasValue)
                            _RangeCenter.TempValue = eOriginal.Center;
                    }
                    if (_RangeCenter != null)
                    {
                        if (_RangeCenter.First.HasValue)
                            _RangeCenter.TempValue = _RangeCenter.First;
                    }
                    if (_RangeTileOffset != null)
                    {
                        if (!_RangeTileOffset.First.HasValue)
                            _RangeTileOffset.TempValue = eOriginal.TileOffset;
                    }
                    if (_RangeTileOffset != null)
                    {
                        if (_RangeTileOffset.First.HasValue)
                            _RangeTileOffset.TempValue = _RangeTileOffset.First;
                    }
                    if (_RangeScaling != null)
                    {
                        if (!_RangeScaling.First.HasValue)
                            _RangeScaling.TempValue = eOriginal.Scaling;
                    }
                    if (_RangeScaling != null)
                    {
                        if (_RangeScaling.First.HasValue)
                            _RangeScaling.TempValue = _RangeScaling.First;
                    }
                    if (_RangeShear != null)
                    {
                        if (!_RangeShear.First.HasValue)
                            _RangeShear.TempValue = eOriginal.Shear;
                    }
                    if (_RangeShear != null)
                    {
                        if (_RangeShear.First.HasValue)
                            _RangeShear.TempValue = _RangeShear.First;
                    }
                    if (_RangeAngle != null)
                    {
                        if (!_RangeAngle.First.HasValue)
                            _RangeAngle.TempValue = eOriginal.Angle;
                    }
                    if (_RangeAngle != null)
                    {
                        if (_RangeAngle.First.HasValue)
                            _RangeAngle.TempValue = _RangeAngle.First;
                    }
                    if (_RangeBright != null)
                    {
                        if (!_RangeBright.First.HasValue)
                            _RangeBright.TempValue = eOriginal.Brightness;
                    }
                    if (_RangeBright != null)
                    {
                        if (_RangeBright.First.HasValue)
                            _RangeBright.TempValue = _RangeBright.First;
                    } 
                    if (_RangeSaturation != null)
                    {
                        if (!_RangeSaturation.First.HasValue)
                            _RangeSaturation.TempValue = eOriginal.Saturation;
                    }
                    if (_RangeSaturation != null)
                    {
                        if (_RangeSaturation.First.HasValue)
                            _RangeSaturation.TempValue = _RangeSaturation.First;
                    }
                    if (_RangeBlur != null)
                    {
                        if (!_RangeBlur.First.HasValue)
                            _RangeBlur.TempValue = eOriginal.Blur;
                    }
                    if (_RangeBlur != null)
                    {
                        if (_RangeBlur.First.HasValue)
                            _RangeBlur.TempValue = _RangeBlur.First;
                    }
                    if (_RangeBlurOffset != null)
                    {
                        if (!_RangeBlurOffset.First.HasValue)
                            _RangeBlurOffset.TempValue = eOriginal.BlurOffset;
                    }
                    if (_RangeBlurOffset != null)
                    {
                        if (_RangeBlurOffset.First.HasValue)
                            _RangeBlurOffset.TempValue = _RangeBlurOffset.First;
                    }
                    if (_RangeContrast != null)
                    {
                        if (!_RangeContrast.First.HasValue)
                            _RangeContrast.TempValue = eOriginal.Contrast;
                    }
                    if (_RangeContrast != null)
                    {
                        if (_RangeContrast.First.HasValue)
                            _RangeContrast.TempValue = _RangeContrast.First;
                    }
                    if (_RangeOpacity != null)
                    {
                        if (!_RangeOpacity.First.HasValue)
                            _RangeOpacity.TempValue = eOriginal.Opacity;
                    }
                    if (_RangeOpacity != null)
                    {
                        if (_RangeOpacity.First.HasValue)
                            _RangeOpacity.TempValue = _RangeOpacity.First;
                    }
                    if (_RangeHue != null)
                    {
                        if (!_RangeHue.First.HasValue)
                            _RangeHue.TempValue = eOriginal.ColorHue;
                    }
                    if (_RangeHue != null)
                    {
                        if (_RangeHue.First.HasValue)
                            _RangeHue.TempValue = _RangeHue.First;
                    }                    
                    if (_RangeHueRotation != null)
                    {
                        if (!_RangeHueRotation.First.HasValue)
                            _RangeHueRotation.TempValue = eOriginal.HueRotation;
                    }
                    if (_RangeHueRotation != null)
                    {
                        if (_RangeHueRotation.First.HasValue)
                            _RangeHueRotation.TempValue = _RangeHueRotation.First;
                    }                    
                }
                catch (Exception) when (!DXGame.IsDebuggerAttached)
                {

                }
                #endregion
            }



            // Factor for the time this step reaches, not the time it starts from; CurrentTime 250
            // plus advance 250 with Duration 1000 and no acceleration gives 0.5.
            float factor = FactorByTime((float)_CurrentTime + (float)advance);

            // With Interpolate off, intermediate steps change nothing here, and the last step
            // jumps to the end values.
            if (Interpolate || bLastFrame)
            {
                #region Interpolation
                #region Values
                // An exception ends the remaining assignments in this block for this step; the
                // filter lets it propagate only while a debugger is attached.
                try
                {
                    // Each block runs only when the range has a Last, and it needs TempValue
                    // filled by the time-zero capture, because reading TempValue.Value on an empty
                    // value throws.
                    if (_RangeArea != null && _RangeArea.Last.HasValue)
                    {
                        RectangleF eFirst = eOriginal.Area;
                        eState.Area = DXHelper_Interpolator.Interpolate(_RangeArea.TempValue.Value, _RangeArea.Last.Value, factor);
                    }
                    if (_RangeImageArea != null && _RangeImageArea.Last.HasValue)
                    {
                        // ImageArea is interpolated only when the object already has one;
                        // otherwise it stays empty until the last frame may set _ImageArea.
                        if (eOriginal.ImageArea.HasValue)
                        {
                            RectangleF eFirst = eOriginal.ImageArea.Value;
                            eState.ImageArea = DXHelper_Interpolator.Interpolate(_RangeImageArea.TempValue.Value, _RangeImageArea.Last.Value, factor);
                        }
                    }
                    if (_RangeScalingXY != null && _RangeScalingXY.Last.HasValue)
                    {
                        float eFirst = eOriginal.ScalingXY;
                        eState.ScalingXY = DXHelper_Interpolator.Interpolate(_RangeScalingXY.TempValue.Value, _RangeScalingXY.Last.Value, factor);
                    }
                    if (_RangeSize != null && _RangeSize.Last.HasValue)
                    {
                        SizeF eFirst = eOriginal.Size;
                        eState.Size = DXHelper_Interpolator.Interpolate(_RangeSize.TempValue.Value, _RangeSize.Last.Value, factor);
                    }
                    if (_RangeLocation != null && _RangeLocation.Last.HasValue)
                    {
                        PointF eFirst = eOriginal.Location;
                        eState.Location = DXHelper_Interpolator.Interpolate(_RangeLocation.TempValue.Value, _RangeLocation.Last.Value, factor);
                    }
                    if (_RangeCenter != null && _RangeCenter.Last.HasValue)
                    {
                        PointF eFirst = eOriginal.Center;
                        eState.Center = DXHelper_Interpolator.Interpolate(_RangeCenter.TempValue.Value, _RangeCenter.Last.Value, factor);
                    }
                    if (_RangeTileOffset != null && _RangeTileOffset.Last.HasValue)
                    {
                        PointF eFirst = eOriginal.TileOffset;
                        eState.TileOffset = DXHelper_Interpolator.Interpolate(_RangeTileOffset.TempValue.Value, _RangeTileOffset.Last.Value, factor);
                    }
                    if (_RangeScaling != null && _RangeScaling.Last.HasValue)
                    {
                        SizeF eFirst = eOriginal.Scaling;
                        eState.Scaling = DXHelper_Interpolator.Interpolate(_RangeScaling.TempValue.Value, _RangeScaling.Last.Value, factor);
                    }
                    if (_RangeShear != null && _RangeShear.Last.HasValue)
                    {
                        SizeF eFirst = eOriginal.Shear;
                        eState.Shear = DXHelper_Interpolator.Interpolate(_RangeShear.TempValue.Value, _RangeShear.Last.Value, factor);
                    }
                    if (_RangeAngle != null && _RangeAngle.Last.HasValue)
                    {
                        float eFirst = eOriginal.Angle;
                        eState.Angle = DXHelper_Interpolator.InterpolateAngle(_RangeAngle.TempValue.Value, _RangeAngle.Last.Value, factor);
                    }
                    if (_RangeBright != null && _RangeBright.Last.HasValue)
                    {
                        float eFirst = eOriginal.Brightness;
                        eState.Brightness = DXHelper_Interpolator.Interpolate(_RangeBright.TempValue.Value, _RangeBright.Last.Value, factor);
                    }
                    if (_RangeSaturation != null && _RangeSaturation.Last.HasValue)
                    {
                        float eFirst = eOriginal.Saturation;
                        eState.Saturation = DXHelper_Interpolator.Interpolate(_RangeSaturation.TempValue.Value, _RangeSaturation.Last.Value, factor);
                    }
                    if (_RangeBlur != null && _RangeBlur.Last.HasValue)
                    {
                        float eFirst = eOriginal.Blur;
                        eState.Blur = DXHelper_Interpolator.Interpolate(_RangeBlur.TempValue.Value, _RangeBlur.Last.Value, factor);
                    }
                    if (_RangeBlurOffset != null && _RangeBlurOffset.Last.HasValue)
                    {
                        SizeF eFirst = eOriginal.BlurOffset;
                        eState.BlurOffset = DXHelper_Interpolator.Interpolate(_RangeBlurOffset.TempValue.Value, _RangeBlurOffset.Last.Value, factor);
                    }
                    if (_RangeContrast != null && _RangeContrast.Last.HasValue)
                    {
                        float eFirst = eOriginal.Contrast;
                        eState.Contrast = DXHelper_Interpolator.Interpolate(_RangeContrast.TempValue.Value, _RangeContrast.Last.Value, factor);
                    }
                    if (_RangeOpacity != null && _RangeOpacity.Last.HasValue)
                    {
                        float eFirst = eOriginal.Opacity;
                        eState.Opacity = DXHelper_Interpolator.Interpolate(_RangeOpacity.TempValue.Value, _RangeOpacity.Last.Value, factor);
                    }
                    if (_RangeHue != null && _RangeHue.Last.HasValue)
                    {
                        Color eFirst = eOriginal.ColorHue;
                        eState.ColorHue = DXHelper_Interpolator.Interpolate(_RangeHue.TempValue.Value, _RangeHue.Last.Value, factor);
                    }
                    if (_RangeHueRotation != null && _RangeHueRotation.Last.HasValue)
                    {
                        Color eFirst = eOriginal.ColorHue;
                        eState.HueRotation = DXHelper_Interpolator.Interpolate(_RangeHueRotation.TempValue.Value, _RangeHueRotation.Last.Value, factor);
                    }
                    // Deltas are added, not assigned: each step passes factor - _LastFactor as its
                    // interpolation factor. For step factors 0.25 and then 1, these are 0.25 and
                    // 0.75, which sum to 1 over the run.
                    if (_DeltaCenter.HasValue)
                    {
                        eState.CenterX += DXHelper_Interpolator.Interpolate(0, _DeltaCenter.Value.X, factor - _LastFactor);
                        eState.CenterY += DXHelper_Interpolator.Interpolate(0, _DeltaCenter.Value.Y, factor - _LastFactor);
                    }
                    if (_DeltaAngle.HasValue)
                    {
                        // Added after the _RangeAngle assignment, so when both are set the delta
                        // lands on top of the interpolated angle.
                        eState.Angle += DXHelper_Interpolator.Interpolate(0, _DeltaAngle.Value, factor - _LastFactor);
                    }
                }
                catch (Exception) when (!DXGame.IsDebuggerAttached)
                {

                }
                #endregion
            }

            // These values are not interpolated; they switch once, on the step that reaches
            // Duration.
            if (bLastFrame)
            {
                #region Last Frame
                if (_Image != null)
                {
                    eState.Image = _Image;
                }
                if (_ImageArea.HasValue)
                {
                    eState.ImageArea = _ImageArea;
                }
                if (_ImageAreaFactor.HasValue)
                {
                    eState.ImageAreaFactor = _ImageAreaFactor;
                }
                if (_FlipX.HasValue)
                {
                    eState.FlipX = _FlipX.Value;
                }
                if (_FlipY.HasValue)
                {
                    eState.FlipY = _FlipY.Value;
                }
                #endregion
            }

            #endregion

            // Time and factor are updated only after the state is built, so the next call measures
            // its delta from the last step that applied one.
            _CurrentTime += advance;
            // If Interpolate is off for a step from factor 0.2 to 0.5, _LastFactor stays 0.2, so a
            // later interpolating step that reaches 0.7 adds a delta slice of 0.5.
            if (Interpolate || bLastFrame)
                _LastFactor = factor;
            // This is the object passed in as eOriginal, now updated.
            return eState;
        }

        /// <summary>
        /// Creates a transition of the given duration whose targets come from state. Without
        /// lastState, ranges are built from state's values alone; with lastState, a range from
        /// lastState's value to state's value is made only where the two differ, so Advance leaves
        /// unchanged properties alone.
        /// </summary>
        public static DXTransition FromObjectState(DXObjectState state, int duration, DXObjectState lastState = null)
        {
            DXTransition result = new DXTransition(duration);

            // The target has no image area, so there is nothing to animate for it.
            if (!state.ImageArea.HasValue)
            {
                result._ImageArea = null;
            }
            else if (lastState == null || !lastState.ImageArea.HasValue || state.ImageArea.Value != lastState.ImageArea.Value)
            {
                // A previous image area exists and differs, so the range runs between the two
                // areas.
                if (lastState != null && lastState.ImageArea.HasValue)
                {
                    // Caso in animazione tra immagini di destinazione diverse
                    result._RangeImageArea = new DXRange<RectangleF?>(lastState.ImageArea, state.ImageArea);
                }
                else
                {
                    // Caso animazioni
                    result._RangeImageArea = new DXRange<RectangleF?>(state.ImageArea);
                }
            }

            // Stored whether or not a range was made, so the last step sets ImageArea to state's
            // area whenever state has one.
            result._ImageArea = state.ImageArea;            
            result._ImageAreaFactor = state.ImageAreaFactor;
            

            // No previous state: ranges are built for each of these properties even if the object
            // already holds those values.
            if (lastState == null)
            {
                result._RangeArea = new DXRange<RectangleF?>(state.Area);
                result._RangeTileOffset = new DXRange<PointF?>(state.TileOffset);
                result._RangeAngle = new DXRange<float?>(state.Angle);
                result._RangeScaling = new DXRange<SizeF?>(state.Scaling);
                result._RangeShear = new DXRange<SizeF?>(state.Shear);
                result._RangeBlur = new DXRange<float?>(state.Blur);
                result._RangeBlurOffset = new DXRange<SizeF?>(state.BlurOffset);
                result._RangeBright = new DXRange<float?>(state.Brightness);
                result._RangeContrast = new DXRange<float?>(state.Contrast);
                result._RangeOpacity = new DXRange<float?>(state.Opacity);
                result._RangeHue = new DXRange<Color?>(state.ColorHue);
                result._RangeHueRotation = new DXRange<float?>(state.HueRotation);
                result._FlipX = state.FlipX;
            }
            else
            {
                // Compared with each type's equality operator; equal values get no range, so
                // Advance does not touch them.
                if (state.Area != lastState.Area)
                    result._RangeArea = new DXRange<RectangleF?>(lastState.Area, state.Area);
                if (state.TileOffset != lastState.TileOffset)
                    result._RangeTileOffset = new DXRange<PointF?>(lastState.TileOffset, state.TileOffset);
                if (state.Angle != lastState.Angle)
                    result._RangeAngle = new DXRange<float?>(lastState.Angle, state.Angle);
                if (state.Scaling != lastState.Scaling)
                    result._RangeScaling = new DXRange<SizeF?>(lastState.Scaling, state.Scaling);
                if (state.Shear != lastState.Shear)
                    result._RangeShear = new DXRange<SizeF?>(lastState.Shear, state.Shear);
                if (state.ColorHue != lastState.ColorHue)
                    result._RangeHue = new DXRange<Color?>(lastState.ColorHue, state.ColorHue);
                if (state.HueRotation != lastState.HueRotation)
                    result._RangeHueRotation = new DXRange<float?>(lastState.HueRotation, state.HueRotation);
                if (state.Contrast != lastState.Contrast)
                    result._RangeContrast = new DXRange<float?>(lastState.Contrast, state.Contrast);
                if (state.Opacity != lastState.Opacity)
                    result._RangeOpacity = new DXRange<float?>(lastState.Opacity, state.Opacity);
                if (state.Brightness != lastState.Brightness)
                    result._RangeBright = new DXRange<float?>(lastState.Brightness, state.Brightness);
                if (state.Blur != lastState.Blur)
                    result._RangeBlur = new DXRange<float?>(lastState.Blur, state.Blur);
                if (state.BlurOffset != lastState.BlurOffset)
                    result._RangeBlurOffset = new DXRange<SizeF?>(lastState.BlurOffset, state.BlurOffset);
                // Flip values are not interpolated; they are copied only when they change and take
                // effect on the last frame.
                if (state.FlipX != lastState.FlipX)
                    result._FlipX = state.FlipX;
                if (state.FlipY != lastState.FlipY)
                    result._FlipY = state.FlipY;
            }
            return result;
        }
    }
}
