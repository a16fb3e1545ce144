/*
 * Holds the settings and running state of one timed transition of a DXObjectState: per-property
 * ranges with an optional start value and a target, relative deltas for center and angle, values
 * that switch only at the end, a visibility override and a sound. The Advance logic of the same
 * partial class reads these fields and keeps elapsed time in _CurrentTime. The Started flag lets
 * it tell the first call of a run from later ones. A run goes from time zero up to Duration;
 * ResetTiming rewinds it, and the pool hooks clear it entirely.
 */
using System;
using System.Drawing;

namespace CyvaNex
{
    public sealed partial class DXTransition : ICloneable, IDXPoolable
    {
        /// <summary>
        /// Packs boolean state into one byte; SoundLoop and Started each own one bit, set and
        /// cleared through the properties below.
        /// </summary>
        [Flags]
        enum TFlags : byte
        {
            None = 0,
            SoundLoop = 1,
            Started = 4,
            Flag3 = 8,
            Flag4 = 16,
            Flag5 = 32,
            Flag6 = 64,
            Flag7 = 128,
        }

        /// <summary>
        /// OnPoolFree sets this to None, which also clears Started.
        /// </summary>
        TFlags _Flags;

        /// <summary>
        /// Length of the run, in the same time units as the advance argument of Advance; zero makes
        /// FactorByTime return 1, so the first step jumps straight to the end values.
        /// </summary>
        internal int _Duration;

        /// <summary>
        /// Curve exponent for FactorByTime: 0 is linear, positive values start slow and speed up,
        /// negative values start fast and slow down; GetInverse negates it.
        /// </summary>
        private float _Aceleration;

        /// <summary>
        /// Elapsed time, increased by each Advance call only after the new state is built; Finished
        /// compares it to _Duration.
        /// </summary>
        private double _CurrentTime;

        /// <summary>
        /// Each DXRange field supplies First as an optional start value and Last as the target;
        /// when First is empty, Advance copies the object's own value at time zero into TempValue,
        /// and a null range or an empty Last leaves that property untouched.
        /// </summary>
        DXRange<RectangleF?> _RangeArea;

        DXRange<RectangleF?> _RangeImageArea;

        /// <summary>
        /// Not interpolated: set on the object only on the step that reaches Duration, as is
        /// _ImageAreaFactor.
        /// </summary>
        RectangleF? _ImageArea;

        RectangleF? _ImageAreaFactor;




        DXRange<SizeF?> _RangeSize;

        DXRange<float?> _RangeScalingXY;

        DXRange<PointF?> _RangeLocation;

        DXRange<PointF?> _RangeCenter;

        DXRange<PointF?> _RangeTileOffset;

        DXRange<SizeF?> _RangeScaling;

        DXRange<SizeF?> _RangeShear;

        /// <summary>
        /// Interpolated with InterpolateAngle rather than the plain Interpolate used for the other
        /// ranges.
        /// </summary>
        DXRange<float?> _RangeAngle;

        DXRange<float?> _RangeBright;

        DXRange<float?> _RangeContrast;

        DXRange<float?> _RangeSaturation;

        DXRange<float?> _RangeBlur;

        DXRange<SizeF?> _RangeBlurOffset;

        DXRange<float?> _RangeOpacity;

        DXRange<Color?> _RangeHue;

        DXRange<float?> _RangeHueRotation;

        /// <summary>
        /// Relative offset added to the object's center over the whole run, in slices sized by how
        /// far the factor moved each step; _DeltaAngle works the same way for the angle.
        /// </summary>
        PointF? _DeltaCenter;

        float? _DeltaAngle;

        /// <summary>
        /// When set, overrides the object's Visible on every Advance call, not only at the end.
        /// </summary>
        bool? _Visible;

        /// <summary>
        /// Played through DXSoundSystem on the first Advance call while time is zero, looping when
        /// SoundLoop is set.
        /// </summary>
        string _Sound;

        /// <summary>
        /// Like _FlipY, _Image and _ImageArea, applied only on the last frame.
        /// </summary>
        bool? _FlipX;


        bool? _FlipY;

        DXImage _Image;

        /// <summary>
        /// Curve factor reached by the most recent step that applied values; Advance subtracts it
        /// from the new factor to size the delta increments and resets it to 0 whenever Started is
        /// false.
        /// </summary>
        float _LastFactor;

        public Boolean SoundLoop
        {
            get
            {
                return (_Flags & TFlags.SoundLoop) == TFlags.SoundLoop;
            }

            set
            {
                if (value)
                    _Flags |= TFlags.SoundLoop;
                else
                    _Flags &= ~TFlags.SoundLoop;
            }
        }

        /// <summary>
        /// Set by the first Advance call; clearing it makes the next Advance a first frame again,
        /// resetting _LastFactor and, when CurrentTime is 0, playing the sound again.
        /// </summary>
        public Boolean Started
        {
            get
            {
                return (_Flags & TFlags.Started) == TFlags.Started;
            }

            set
            {
                if (value)
                    _Flags |= TFlags.Started;
                else
                    _Flags &= ~TFlags.Started;
            }
        }

        /// <summary>
        /// Called at the start of every Advance with the incoming state and the step length, before
        /// any property of that state is changed.
        /// </summary>
        public Action<DXObjectState, double> OnAdvance { get; set; }

        public bool? FlipX
        {
            get
            {
                return _FlipX;
            }

            set
            {
                _FlipX = value;
            }
        }


        public bool? FlipY
        {
            get
            {
                return _FlipY;
            }

            set
            {
                _FlipY = value;
            }
        }

        public String Sound
        {
            get
            {
                return _Sound;
            }

            set
            {
                _Sound = value;
            }
        }

        public int Duration
        {
            get
            {
                return _Duration;
            }

            set
            {
                _Duration = value;
            }
        }

        /// <summary>
        /// Writing this does not recapture start values by itself: Advance captures them only while
        /// CurrentTime is 0.
        /// </summary>
        public double CurrentTime
        {
            get
            {
                return _CurrentTime;
            }

            set
            {
                _CurrentTime = value;
            }
        }

        public float Aceleration
        {
            get
            {
                return _Aceleration;
            }

            set
            {
                _Aceleration = value;
            }
        }

        public DXRange<RectangleF?> RangeArea
        {
            get
            {
                return _RangeArea;
            }

            set
            {
                _RangeArea = value;
            }
        }

        public DXRange<RectangleF?> RangeImageArea
        {
            get
            {
                return _RangeImageArea;
            }

            set
            {
                _RangeImageArea = value;
            }
        }

        public RectangleF? ImageArea
        {
            get
            {
                return _ImageArea;
            }

            set
            {
                _ImageArea = value;
            }
        }

        public RectangleF? ImageAreaFactor
        {
            get
            {
                return _ImageAreaFactor;
            }

            set
            {
                _ImageAreaFactor = value;
            }
        }




        public DXRange<SizeF?> RangeSize
        {
            get
            {
                return _RangeSize;
            }

            set
            {
                _RangeSize = value;
            }
        }

        public DXRange<float?> RangeScalingXY
        {
            get
            {
                return _RangeScalingXY;
            }

            set
            {
                _RangeScalingXY = value;
            }
        }

        public DXRange<PointF?> RangeLocation
        {
            get
            {
                return _RangeLocation;
            }

            set
            {
                _RangeLocation = value;
            }
        }

        public DXRange<PointF?> RangeCenter
        {
            get
            {
                return _RangeCenter;
            }

            set
            {
                _RangeCenter = value;
            }
        }

        public DXRange<PointF?> RangeTileOffset
        {
            get
            {
                return _RangeTileOffset;
            }

            set
            {
                _RangeTileOffset = value;
            }
        }

        public DXRange<SizeF?> RangeScaling
        {
            get
            {
                return _RangeScaling;
            }

            set
            {
                _RangeScaling = value;
            }
        }

        public DXRange<SizeF?> RangeShear
        {
            get
            {
                return _RangeShear;
            }

            set
            {
                _RangeShear = value;
            }
        }

        public DXRange<float?> RangeAngle
        {
            get
            {
                return _RangeAngle;
            }

            set
            {
                _RangeAngle = value;
            }
        }

        public DXRange<float?> RangeBrightness
        {
            get
            {
                return _RangeBright;
            }

            set
            {
                _RangeBright = value;
            }
        }

        public DXRange<float?> RangeSaturation
        {
            get
            {
                return _RangeSaturation;
            }

            set
            {
                _RangeSaturation = value;
            }
        }

        public DXRange<float?> RangeBlur
        {
            get
            {
                return _RangeBlur;
            }

            set
            {
                _RangeBlur = value;
            }
        }

        public DXRange<SizeF?> RangeBlurOffset
        {
            get
            {
                return _RangeBlurOffset;
            }

            set
            {
                _RangeBlurOffset = value;
            }
        }

        public DXRange<float?> RangeContrast
        {
            get
            {
                return _RangeContrast;
            }

            set
            {
                _RangeContrast = value;
            }
        }

        public DXRange<float?> RangeOpacity
        {
            get
            {
                return _RangeOpacity;
            }

            set
            {
                _RangeOpacity = value;
            }
        }

        public DXRange<Color?> RangeHue
        {
            get
            {
                return _RangeHue;
            }

            set
            {
                _RangeHue = value;
            }
        }

        public DXRange<float?> RangeHueRotation
        {
            get
            {
                return _RangeHueRotation;
            }

            set
            {
                _RangeHueRotation = value;
            }
        }

        public PointF? DeltaCenter
        {
            get
            {
                return _DeltaCenter;
            }

            set
            {
                _DeltaCenter = value;
            }
        }

        public float? DeltaAngle
        {
            get
            {
                return _DeltaAngle;
            }

            set
            {
                _DeltaAngle = value;
            }
        }

        public DXImage Image
        {
            get
            {
                return _Image;
            }

            set
            {
                _Image = value;
            }
        }

        public object Tag { get; set; }

        /// <summary>
        /// When false, Advance skips all range and delta work except on the last frame, so the
        /// object jumps to the end values in one step; ResetTiming and OnPoolFree set it back to
        /// true.
        /// </summary>
        public bool Interpolate { get; set; } = true;

        public bool? Visible
        {
            get
            {
                return _Visible;
            }

            set
            {
                _Visible = value;
            }
        }

        /// <summary>
        /// True only once Advance has run and elapsed time has reached Duration, so an unstarted
        /// transition is never finished, even with Duration 0.
        /// </summary>
        internal bool Finished
        {
            get
            {
                return Started && _CurrentTime >= _Duration;
            }
        }

        /// <summary>
        /// Rewinds for another run: with time at zero and Started off, the next Advance captures
        /// fresh start values, resets _LastFactor and plays the sound again. Ranges and the other
        /// settings are kept.
        /// </summary>
        internal void ResetTiming()
        {
            _CurrentTime = 0;
            Started = false;
            Interpolate = true;
        }

        /// <summary>
        /// Defaults to a duration of 1000 with linear timing.
        /// </summary>
        public DXTransition() : this(1000, 0)
        {
        }

        public DXTransition(int duration) : this(duration, 0)
        {
        }

        public DXTransition(int duration, float aceleration)
        {
            _Duration = duration;
            _Aceleration = aceleration;
        }
    }
}
