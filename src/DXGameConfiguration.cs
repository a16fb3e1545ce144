/*
 * Holds the display, texture, language and sound settings, and tracks whether a change needs a
 * restart. Most setters return early when the value is unchanged; otherwise they store it and, for
 * settings that change the device or its resources, set NeedReboot. ScreenParameters turns the
 * stored settings into a new window or full-screen description. UpdateScreenParameters copies
 * values back from the active mode. GetNameOf gives display names for the quality enums.
 */
using CyvaNex.Serialization;
using System;
using System.Drawing;

namespace CyvaNex {
    public class DXGameConfiguration {
        private int _Monitor;
        private Size? _Resolution;
        /// <summary>
        /// Used only for full-screen modes; UpdateScreenParameters resets it to 60 whenever the
        /// active mode is windowed.
        /// </summary>
        private float _Frequency = 60f;
        private bool _VSync = true;
        private bool _WindowMode;
        private bool _FullWindowBorderless;
        private bool _WindowTopMost;
        /// <summary>
        /// Starts at Medium, while the other enum fields start at their default values.
        /// </summary>
        private DXQuality4Type _ShaderQuality = DXQuality4Type.Medium;
        private DXAtlasQualityType _TextureQuality;
        private DXLanguageType _Language;
        private int _MaxTextures = 15;
        public int Monitor {
            get { return _Monitor; }
            set {
                if (_Monitor==value) return;
                _Monitor = value;
                NeedReboot = true;
            }
        }
        public Size? Resolution {
            get { return _Resolution; }
            set {
                if (_Resolution==value) return;
                _Resolution = value;
                NeedReboot = true;
            }
        }
        public float Frequency {
            get { return _Frequency; }
            set {
                if (_Frequency==value) return;
                _Frequency = value;
                NeedReboot = true;
            }
        }
        /// <summary>
        /// Unlike most settings here, changing VSync or WindowTopMost does not set NeedReboot.
        /// </summary>
        public bool VSync {
            get { return _VSync; }
            set {
                if (_VSync==value) return;
                _VSync = value;
            }
        }
        public bool LockMouseOnScreen { get; set; } = false;
        public bool WindowMode {
            get { return _WindowMode; }
            set {
                if (_WindowMode==value) return;
                _WindowMode = value;
                NeedReboot = true;
            }
        }
        public bool FullWindowBorderless {
            get { return _FullWindowBorderless; }
            set {
                if (_FullWindowBorderless==value) return;
                _FullWindowBorderless = value;
                NeedReboot = true;
            }
        }
        public bool WindowTopMost {
            get { return _WindowTopMost; }
            set {
                if (_WindowTopMost==value) return;
                _WindowTopMost = value;
            }
        }
        /// <summary>
        /// Assigns without an equality check and never sets NeedReboot, so a new shader quality is
        /// never flagged as needing a restart.
        /// </summary>
        public DXQuality4Type ShaderQuality {
            get { return _ShaderQuality; }
            set {
                _ShaderQuality = value;
            }
        }
        public DXAtlasQualityType TextureQuality {
            get { return _TextureQuality; }
            set {
                if (_TextureQuality==value) return;
                _TextureQuality = value;
                NeedReboot = true;
            }
        }
        /// <summary>
        /// Runtime-only flag: excluded from serialization, so a reloaded configuration starts with
        /// it false.
        /// </summary>
        [ExcludeFromSerialization]
        public bool NeedReboot { get; set; }
        public DXLanguageType Language {
            get { return _Language; }
            set {
                if (_Language==value) return;
                _Language = value;
                NeedReboot = true;
            }
        }
        /// <summary>
        /// Clamped to 1..15 on both read and write: setting 20 stores 15, and setting 0 stores 1.
        /// </summary>
        public int MaxTextures {
            get {
                // Clamping the stored field on read corrects any out-of-range value held in the
                // field before it is returned.
                _MaxTextures = DXMath.Limit(1, _MaxTextures, 15);
                return _MaxTextures;
            }
            set {
                // Compares the raw value before clamping, so an out-of-range value that clamps to
                // the current limit still gets stored and sets NeedReboot.
                if (value==_MaxTextures) return;
                _MaxTextures = DXMath.Limit(1, value, 15);
                NeedReboot = true;
            }
        }
        /// <summary>
        /// The sound settings are excluded from serialization, so they revert to these defaults
        /// (-1, 2000, 100) on each load.
        /// </summary>
        [ExcludeFromSerialization]
        public int SoundDeviceID { get; set; } = -1;
        [ExcludeFromSerialization]
        public int SoundBufferSize { get; set; } = 2000;
        [ExcludeFromSerialization]
        public int SoundUpdatePeriod { get; set; } = 100;
        public DXScreenParameters ScreenParameters {
            get {
                // A null Resolution means the desktop's current display-mode size, for example
                // 1920x1080 if that is the desktop mode.
                var size = _Resolution == null ? DXDisplayMode.DesktopDisplayMode.Size : _Resolution.Value;
                // Borderless is checked first, so it wins even when WindowMode is also true; both
                // windowed cases place the window at the origin.
                if (FullWindowBorderless) return new DXScreenParameters_Window(new Rectangle(0, 0, size.Width, size.Height)) { FullBorderless=true, NScreen=Monitor};
                if (_WindowMode) return new DXScreenParameters_Window(new Rectangle(0, 0, size.Width, size.Height)) { NScreen=Monitor};
                // Each read builds a new parameters object; nothing is cached.
                return new DXScreenParameters_FullScreen(size, Frequency, Monitor);
            }
        }
        public virtual string GetNameOf(DXQuality4Type value) {
            switch (value) {
            case DXQuality4Type.High:
                return "High";
            case DXQuality4Type.Medium:
                return "Medium";
            case DXQuality4Type.Low:
                return "Low";
            case DXQuality4Type.VeryLow:
                return "Very Low";
            default:
                // Enum values outside the listed cases are rejected with ArgumentException.
                throw new ArgumentException();
            }
        }
        public virtual string GetNameOf(DXQuality3Type value) {
            switch (value) {
            case DXQuality3Type.High:
                return "High";
            case DXQuality3Type.Medium:
                return "Medium";
            case DXQuality3Type.Low:
                return "Low";
            default:
                throw new ArgumentException();
            }
        }
        public virtual string GetNameOf(DXQuality2Type value) {
            switch (value) {
            case DXQuality2Type.High:
                return "High";
            case DXQuality2Type.Medium:
                return "Medium";
            default:
                throw new ArgumentException();
            }
        }
        public virtual string GetNameOf(DXAtlasQualityType value) {
            switch (value) {
            case DXAtlasQualityType.HQ:
                return "High";
            case DXAtlasQualityType.MQ:
                return "Medium";
            case DXAtlasQualityType.LQ:
                return "Low";
            default:
                throw new ArgumentException();
            }
        }
        /// <summary>
        /// Only Monitor goes through its property and so can set NeedReboot; frequency, resolution
        /// and window mode are written to the fields directly, so syncing from the active mode
        /// never flags a restart.
        /// </summary>
        public void UpdateScreenParameters(DXScreenParameters screenParameters) {
            Monitor = screenParameters.NScreen;
            if (screenParameters is DXScreenParameters_FullScreen) {
                // Reads the static Current mode rather than the argument; the argument only
                // selects the branch and the monitor.
                _Frequency = (float)DXScreenParameters_FullScreen.Current.RefreshRate;
                _Resolution = DXScreenParameters_FullScreen.Current.Size;
                _WindowMode = false;
            } else {
                // FullWindowBorderless is left unchanged in both branches.
                _Frequency = 60f;
                _Resolution = DXScreenParameters_Window.Current.WindowArea.Size;
                _WindowMode = true;
            }
        }
    }
}
