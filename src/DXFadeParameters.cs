using System;
using System.Linq;

namespace CyvaNex
{
    /// <summary>
    /// Provides info of a sound fade.
    /// </summary>
    public class DXFadeParameters
    {
        #region Properties

        /// <summary>
        /// Determines if the fade must be fade in or fade out.
        /// </summary>
        internal bool FadeIn { get { return _FadeIn; } set { _FadeIn = value; } }
        /// <summary>
        /// Defaults to fading in.
        /// </summary>
        private bool _FadeIn = true;

        /// <summary>
        /// The duration of the fade.
        /// </summary>
        internal double _Duration = 200;
        /// <summary>
        /// Gets if the sound fade finished playing or fading.
        /// </summary>
        public bool Finished { get { return _CurrentTime >= _Duration; } }

        /// <summary>
        /// Upper bound of the fade. Fade in climbs to this value, and fade out starts from it.
        /// </summary>
        internal float _MaxVolume = 1; //Por si se vuelve a querer volver al volumen que tenía antes.

        /// <summary>
        /// Gets the current volume of the fade depending on the configured fade.
        /// </summary>
        public float Volume
        {
            // Linear in time. Example: max 1, duration 200, time 50 gives 0.25 when fading in and
            // 0.75 when fading out. Clamping keeps the result within 0 and max after the duration
            // ends.
            get
            {
                double ratio = _Duration == 0 ? 1 : _CurrentTime / _Duration;
                if (_FadeIn)
                    return Math.Min(_MaxVolume, _MaxVolume * (float)ratio);
                else
                    return Math.Max(0, _MaxVolume - _MaxVolume * (float)ratio);
            }
        }

        /// <summary>
        /// Internal time that has happened by playing. It is used to know
        /// how much the sound must be fade in.
        /// </summary>
        internal double _CurrentTime;

        /// <summary>
        /// Determines if the sound must be removed. For example when the fade is created to fade out and stop a sound, and not
        /// just mute or stop it.
        /// </summary>
        public bool ShouldRemove;

        #endregion
        #region Constructors
        /// <summary>
        /// A duration of 0 counts as a completed fade. A fade in then gives max, and a
        /// fade out gives 0.
        /// </summary>
        public DXFadeParameters(bool fadeIn, double duration, float maxVolume = 1)
        {
            _FadeIn = fadeIn;
            _Duration = duration;
            _MaxVolume = maxVolume;
        }
        #endregion

        #region Methods
        internal void Invert()
        {
            // Mirrors the elapsed time so the volume continues from its current level without
            // jumping. Example: fade in at 50 of 200, which is 0.25, becomes fade out at 150,
            // still 0.25.
            _FadeIn = !_FadeIn;
            _CurrentTime = _Duration - Math.Min(_CurrentTime, _Duration);
        }
        #endregion
    }
}
