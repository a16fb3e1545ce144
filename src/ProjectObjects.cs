/*
 * Describes animated GIF and video objects at the project level and turns them into display
 * objects. Each object resolves its media by ID from its Project. CreateDXObject then builds a
 * display object for a given clip and time. It takes state and visibility from the clip's instance
 * and picks a frame from the time, the delay and the loop flags. The GIF object can also build a
 * DXClip of timed transitions: one per frame, optionally reshaped by acceleration, mirrored for
 * inverse loop, padded with pauses and rotated by starting time. The video object's clip holds a
 * single transition that starts playback, and DXProjectObjectInstance carries the per-clip state
 * both read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Xml.Serialization;

namespace CyvaNex {
    public class DXProjectObject_GIF : DXProjectObject {
        [TypeConverter(typeof(DXConverter_GIF))]
        public ulong IDGIF { get; set; }
        [XmlIgnore]
        [Browsable(false)]
        public DXProjectGIF GIF {
            get {
                try {
                    // Any exception from the lookup makes the getter return null instead of
                    // throwing.
                    return Project.GIFs[IDGIF];
                } catch {
                    return null;
                }
            }
            set {
                // Only the ID is kept, and IDGIF is what gets serialized, since GIF is marked
                // XmlIgnore and is looked up again on each read.
                IDGIF = value.ID;
            }
        }
        public Boolean Loop { get; set; }
        public Boolean InverseLoop { get; set; }
        public Int32 Delay { get; set; }
        public Int32 DelayOnInverse { get; set; }
        public Int32 FrameTime { get; set; }
        public Int32 StartingTime { get; set; }
        public Boolean KeepInvisbleUntilExecution { get; set; }
        public Single Aceleration { get; set; }
        public Boolean? MiniMode { get; set; }

        [Category("Base Parameters")]
        public DXObject.TBlendMode BlendMode { get; set; }
        [Category("Base Parameters")]
        public DXObject.TSoftBorderFilter SoftBorder { get; set; }
        [TypeConverter(typeof(DXConverter_Image))]
        public ulong? IDAlphaImage { get; set; }


        DXTypeOfShaderEffect _TypeOfShaderEffect;
        [Category("Shader Effect")]
        [RefreshProperties(RefreshProperties.All)]
        public DXTypeOfShaderEffect TypeOfShaderEffect {
            get {
                return _TypeOfShaderEffect;
            }
            set {
                // Equal values return early so an existing effect keeps its parameters; None drops
                // the effect, and any other type builds a new one only when the current effect is
                // missing or of another type.
                if (_TypeOfShaderEffect == value) return;
                _TypeOfShaderEffect = value;
                if (_TypeOfShaderEffect == DXTypeOfShaderEffect.None) {
                    _ShaderEffect = null;
                    return;
                }
                if (_ShaderEffect == null || _ShaderEffect.TypeOfShaderEffect != _TypeOfShaderEffect)
                    _ShaderEffect = DXShaderEffect.New(_TypeOfShaderEffect);
            }
        }
        DXShaderEffect _ShaderEffect;
        [Category("Shader Effect")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public DXShaderEffect ShaderEffect {
            get {
                return _ShaderEffect;
            }
            set {
                _ShaderEffect = value;
            }
        }

        [XmlIgnore]
        public Int32 Duration {
            get {
                // Example: 10 frames, FrameTime 33 and InverseLoop give 2 * 33 * 10 = 660, and
                // Delay and DelayOnInverse are added to that.
                return (InverseLoop ? 2 : 1) * FrameTime * GIF.NFrames + Delay + DelayOnInverse;                
            }
        }

        public DXProjectObject_GIF() {
            Loop = false;
            InverseLoop = false;
            Delay = 0;
            KeepInvisbleUntilExecution = false;
            FrameTime = 33;
            BlendMode = DXObject.TBlendMode.Normal;
            SoftBorder = DXObject.TSoftBorderFilter.OnePixel;
        }

        public override DXObject CreateDXObject(DXProjectClip clip, Int32 time) {
            DXObject o = DXPool.New<DXObject>();
            o.ID = Name;
            o.Z = PositionZ;
            o.SoftBorderFilter = SoftBorder;

            // Pixel visibility and mouse interaction are copied only when not running in the
            // designer.
            if (!DXGame.IsInDesigner) {
                if (this.PixelVisibilityMode != null) o.PixelVisibilityMode = PixelVisibilityMode.Value;
                if (this.OpaqueToMouse) o.MouseClickInteractionEnabled = true;
            }

            // The clip's instance for this object at this time supplies the state and visibility,
            // and a null Visible counts as visible.
            DXProjectObjectInstance instance = clip.GetObjectInstance(this, time);
            o.State = instance.State;
            o.Visible = instance.Visible == null || instance.Visible.Value;
            o.BlendMode = BlendMode;
            o.ShaderEffect = ShaderEffect;

            if (IDAlphaImage != null)
                o.MaskImage = DXProject.Current.ImageFromID((UInt64)IDAlphaImage);

            // Adding StartingTime shifts the playhead forward, so the animation shows as if it had
            // already been running that long.
            time += StartingTime;
            // A zero FrameTime is reset before the division below, and the reset stays on the
            // object.
            if (FrameTime == 0) FrameTime = 33;
            int frame = 0;
            // Until Delay has passed, the first frame is shown, and the object is hidden only if
            // KeepInvisbleUntilExecution is set.
            if (time < Delay) {
                frame = 0;
                if (KeepInvisbleUntilExecution)
                    o.Visible = false;
            } else {
                o.Visible = instance.Visible == null || instance.Visible.Value;
                frame = (int)Math.Round((float)time / (float)FrameTime);
                // Example with 10 frames and frame 12: no looping clamps to 9; Loop gives 12 % 10
                // = 2; InverseLoop alone gives 20 - 12 - 1 = 7; both give 12 % 20 = 12, which
                // folds to 7.
                if (frame >= GIF.NFrames) {
                    if (!Loop && !InverseLoop) frame = GIF.NFrames - 1;
                    if (Loop && !InverseLoop) frame = frame % GIF.NFrames;
                    if (!Loop && InverseLoop) {
                        if (frame < GIF.NFrames * 2)
                            frame = GIF.NFrames * 2 - frame - 1;
                        else
                            frame = 0;
                    }
                    if (Loop && InverseLoop) {
                        frame = frame % (GIF.NFrames * 2);
                        if (frame >= GIF.NFrames) frame = GIF.NFrames * 2 - frame - 1;
                    }
                }
            }

            // The frame image is marked to stay on the GPU, unlike the video path, which lets it
            // be discarded.
            o.Image = (DXImage)GIF.GetFrame(frame);
            o.Image.GPULife = DXImage.TGPULife.KeepAlways;
            return o;
        }

        public DXClip GetClip() {
            DXClip clip = new DXClip("GIF");

            clip.Loop = Loop;

            // Each frame becomes one visible transition of FrameTime length, and its bitmap is
            // marked to be kept.
            for (int i = 0; i < GIF.NFrames; i++) {
                DXTransition t = new DXTransition(this.FrameTime);
                t.Visible = true;
                t.Image = (DXImage)GIF.GetFrame(i);
                t.Image.BitmapLife = DXImage.TBitmapLife.KeepAlways;
                clip.Transitions.Add(t);
            }

            // Durations are reshaped into a geometric series with ratio q, scaled so they sum to
            // the clip's total read before the change, up to rounding. Example: 3 frames,
            // Aceleration 1, total 70: q = 2, vs = 7, d0 = 10, giving 10, 20 and 40.
            if (Aceleration != 0) {
                float tad = clip.TotalDuration;
                float q = 1 + Math.Abs(Aceleration);
                float vs = 0;
                for (int i = 0; i < clip.Transitions.Count; i++) {
                    vs += (float)Math.Pow(q, i);
                }
                float d0 = (float)tad / vs;
                for (int i = 0; i < clip.Transitions.Count; i++) {
                    int ii = i;
                    // A negative Aceleration assigns the series in reverse, so early frames get
                    // the longest durations instead of the last ones.
                    if (Aceleration < 0) ii = clip.Transitions.Count - i - 1;
                    clip.Transitions[ii].Duration = (int)Math.Round(d0 * (float)Math.Pow(q, i));
                }
            }

            // Reverse frames reuse the durations of their forward twins, and the last frame
            // appears twice in a row at the turn.
            if (InverseLoop) {
                for (int i = 0; i < GIF.NFrames; i++) {
                    DXTransition t = new DXTransition(clip.Transitions[GIF.NFrames - i - 1].Duration);
                    t.Visible = true;
                    t.Image = (DXImage)GIF.GetFrame(GIF.NFrames - i - 1);
                    clip.Transitions.Add(t);
                }
            }

            // The leading pause shows the first frame's image and becomes invisible when
            // KeepInvisbleUntilExecution is set.
            if (Delay > 0) {
                DXTransition t = new DXTransition(Delay);
                t.Image = clip.Transitions[0].Image;
                clip.Transitions.Insert(0, t);
                if (KeepInvisbleUntilExecution) t.Visible = false;
            }

            if (DelayOnInverse > 0 && InverseLoop) {
                DXTransition t = new DXTransition(DelayOnInverse);
                // k is the index just after the last forward frame, so the pause shows that
                // frame's image between the forward and reverse runs. Example: 5 frames with a
                // Delay give k = 6.
                int k = GIF.NFrames + (Delay > 0 ? 1 : 0);
                t.Image = clip.Transitions[k - 1].Image;
                // The leading Delay transition, if present, is counted in the insert position.
                clip.Transitions.Insert(k, t);
            }

            // Rotation counts whole transitions, not time. Example: StartingTime 100 and FrameTime
            // 30 give d = 3, so with 8 transitions the list starts at old index 3 and wraps.
            int d = StartingTime / FrameTime;
            d = d % clip.Transitions.Count;
            if (d > 0 && clip.Transitions.Count > 1) {
                List<DXTransition> nts = new List<DXTransition>(clip.Transitions.Count);
                for (int i = 0; i < clip.Transitions.Count; i++) {
                    nts.Add(clip.Transitions[(i + d) % clip.Transitions.Count]);
                }
                clip.Transitions = nts;
            }

            return clip;            
        }

        /// <summary>
        /// Builds a throwaway object with the given settings and returns its clip; StartingTime is
        /// left at zero, so no rotation happens.
        /// </summary>
        public static DXClip GetClip(DXProjectGIF gif, Boolean loop = true, Boolean inverseLoop = true, Int32 frameTime = 30, Single aceleration = 0, Int32 delay = 0, Int32 delayOnInverse = 0) {
            return new DXProjectObject_GIF() { Project = gif.Project, IDGIF = gif.ID, Loop = loop, InverseLoop = inverseLoop, FrameTime = frameTime, Aceleration = aceleration, Delay = delay, DelayOnInverse = delayOnInverse }.GetClip();
        }
    }

    public class DXProjectObject_AVI : DXProjectObject {

        [TypeConverter(typeof(DXConverter_AVI))]
        public ulong IDAVI { get; set; }
        [XmlIgnore]
        [Browsable(false)]
        public DXProjectAVI AVI {
            get {
                try {
                    return Project.AVIs[IDAVI];
                } catch {
                    return null;
                }
            }
            set {
                IDAVI = value.ID;
            }
        }
        public Boolean Loop { get; set; }
        public Int32 Delay { get; set; }
        public Single Speed { get; set; }
        public Int32 StartingTime { get; set; }
        public Boolean KeepInvisbleUntilExecution { get; set; }

        [Category("Base Parameters")]
        public DXObject.TBlendMode BlendMode { get; set; }
        [Category("Base Parameters")]
        public DXObject.TSoftBorderFilter SoftBorder { get; set; }

        [XmlIgnore]
        public Int32 Duration {
            get {
                // Always zero for video; the real length comes from the video object's
                // TotalDuration in GetClip.
                return 0;
            }
        } 

        public DXProjectObject_AVI() {
            Loop = false;
            Speed = 1;
            Delay = 0;
            KeepInvisbleUntilExecution = false;
            BlendMode = DXObject.TBlendMode.Normal;
            SoftBorder = DXObject.TSoftBorderFilter.OnePixel;
        }

        public override DXObject CreateDXObject(DXProjectClip clip, Int32 time) {
            // The frame time and frame count used below come from this video object, opened from
            // the AVI file name.
            DXVideoObject o = new DXVideoObject(Name, AVI.FileName);
            o.Z = PositionZ;
            o.SoftBorderFilter = SoftBorder;

            if (!DXGame.IsInDesigner) {
                if (this.PixelVisibilityMode != null) o.PixelVisibilityMode = PixelVisibilityMode.Value;
                if (this.OpaqueToMouse) o.MouseClickInteractionEnabled = true;
            }

            DXProjectObjectInstance instance = clip.GetObjectInstance(this, time);
            o.State = instance.State;
            o.Visible = instance.Visible == null || instance.Visible.Value;
            o.BlendMode = BlendMode;

            time += StartingTime;
            
            double ft = o.FrameTime;
            int frame = 0;
            if (time < Delay) {
                frame = 0;
                if (KeepInvisbleUntilExecution)
                    o.Visible = false;
            } else {
                o.Visible = instance.Visible == null || instance.Visible.Value;                
                // Example: time 250 and frame time 40 give frame 6; past the last frame, Loop
                // wraps it with a modulo and otherwise it stays on the final frame.
                frame = (int)Math.Round((float)(time) / (float)ft);
                if (frame >= o.NFrames) {
                    if (!Loop) frame = o.NFrames - 1;
                    else frame = frame % o.NFrames;
                }
            }

            o.SelectFrame(frame);
            // The video frame may be dropped from the GPU when not in use, unlike GIF frames.
            o.Image.GPULife = DXImage.TGPULife.DiscardWhenNotUsed;
           return o;
        }
    
        /// <summary>
        /// Speed and StartingTime are pushed onto the video object, and the clip holds a single
        /// transition lasting its total duration. When the clip starts, playback begins from zero.
        /// </summary>
        internal DXClip GetClip(DXVideoObject o) {
            DXClip clip = new DXClip(o.ID + "_PLAYING") { Loop = Loop };
            o.Speed = Speed;
            o.StartingTime = StartingTime;
            clip.OnStarted += (c) => {
                o.Play(0, false);
            };
            clip.NewTransition(o.TotalDuration);
            return clip;
        }
    }

    /// <summary>
    /// State and visibility of an object within one clip, read by CreateDXObject through
    /// clip.GetObjectInstance.
    /// </summary>
    public class DXProjectObjectInstance : ICloneable {
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public DXObjectState State { get; set; }
        public enum TypeOfAnimationMode { Normal, Loop, Disabled }
        public TypeOfAnimationMode AnimationMode { get; set; }

        public Boolean? Visible { get; set; }

        public DXProjectObjectInstance() {
            State = new DXObjectState();
            AnimationMode = TypeOfAnimationMode.Normal;
        }

        public object Clone() {
            // MemberwiseClone shares references, so State is cloned separately to keep the copy's
            // state independent.
            DXProjectObjectInstance p = (DXProjectObjectInstance)MemberwiseClone();
            p.State = (DXObjectState)State.Clone();
            return p;
        }

    }
}
