/*
 * Turns two kinds of stored project objects into runtime DXObjects for a given clip and time. One
 * kind embeds another project clip and the other shows frames of a sprite atlas. Both look up
 * their asset by ID through Project, get null when the lookup fails, and read position, state and
 * visibility from clip.GetObjectInstance at the requested time. The clip object hands the building
 * of its nested object to Project.GetDXObjectFromClip, using a time shifted by its own and the
 * embedded clip's starting times. The sprite object either picks one frame for a point in time in
 * CreateDXObject, or builds a whole frame-by-frame DXClip in GetClip, which the static GetClip
 * runs on a temporary pooled instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace CyvaNex
{
    public class DXProjectObject_Clip : DXProjectObject
    {
        [TypeConverter(typeof(DXConverter_CLIP))]
        [Category("Basic")]
        public ulong IDClip { get; set; }

        /// <summary>
        /// Read through Clip, so it only has a value when IDClip resolves in the current Project.
        /// </summary>
        [Category("Basic")]
        [ReadOnly(true)]
        public int BaseDuration { get { return Clip.Duration; } }


        [Category("Delays")]
        public bool KeepInvisbleUntilExecution { get; set; }
        [Category("Delays")]
        public int Delay { get; set; }
        [Category("Delays")]
        public bool RandomDelay { get; set; }
        [Category("Delays")]
        public int DelayOnLoop { get; set; }


        [Category("Execution")]
        public float Speed { get; set; }
        [Category("Execution")]
        public bool Loop { get; set; }
        [Category("Execution")]
        public bool ClipChildren { get; set; }
        [Category("Execution")]
        public int StartingTime { get; set; }
        [Category("Execution")]
        public bool FollowGameSpeed { get; set; }

        /// <summary>
        /// Backing fields default to resizing enabled and a scaling factor of 1; CreateDXObject
        /// copies both onto the created object and scales TileSize by the factor.
        /// </summary>
        bool _ResizeTileParameters = true;
        float _TileParametersScaling = 1;
        [Category("Tile Parameters")]
        public bool ResizeTileParameters { get { return _ResizeTileParameters; } set { _ResizeTileParameters = value; } }
        [Category("Tile Parameters")]
        public float TileParametersScaling { get { return _TileParametersScaling; } set { _TileParametersScaling = value; } }


        /// <summary>
        /// Resolved again on every read from Project.Clips; any exception from the lookup, such as
        /// an unknown IDClip, is swallowed and yields null. XmlIgnore keeps only IDClip in
        /// serialized data.
        /// </summary>
        [XmlIgnore]
        [Category("Basic")]
        public DXProjectClip Clip
        {
            get
            {
                try
                {
                    return Project.Clips[IDClip];
                }
                catch
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// When set, CreateDXObject overwrites BlendMode on every descendant of the created object;
        /// null leaves the embedded clip's own modes untouched.
        /// </summary>
        [Category("Basic")]
        public DXObject.TBlendMode? ForceBlendMode { get; set; }

        /// <summary>
        /// Inits a new instance of DXProjectObject_Clip
        /// </summary>
        public DXProjectObject_Clip()
            : base()
        {
            this.Speed = 1;
            this.KeepInvisbleUntilExecution = true;
        }

        /// <summary>
        /// Static, so every instance shares the generator taken from DXScene.GlobalRandom; only
        /// ComputeDelay uses it.
        /// </summary>
        static Random _Random = DXScene.GlobalRandom;

        public override DXObject CreateDXObject(DXProjectClip clip, int time)
        {
            // Shifts the requested time by this object's StartingTime and the embedded clip's
            // rounded StartingTime, then subtracts when this object starts inside the parent clip,
            // so the nested clip runs on its own timeline. Example: time 500, StartingTime 100,
            // Clip.StartingTime 0 and defTime 200 give 400.
            time += StartingTime;
            time += (int)Math.Round((float)Clip.StartingTime);

            int defTime = clip.GetStartingTimeForObject(this);

            DXObject_ProjectClip nobj = null;

            // Passes the embedded clip's own design Size, before the per-instance state below
            // replaces the object's state.
            nobj = this.Project.GetDXObjectFromClip(this.Clip, (System.Drawing.SizeF?)this.Clip.Size, time - defTime);
            nobj.FollowGameSpeed = this.FollowGameSpeed;

            if (!DXGame.IsInDesigner)
            {
                if (PixelVisibilityMode.HasValue) nobj.PixelVisibilityMode = PixelVisibilityMode.Value;
                if (OpaqueToMouse) nobj.MouseClickInteractionEnabled = true; // Forces the DXObject to have the MouseClickInteraction and also every parent will, to prevent lower objects from receiving mouse events
            }


            // Walks all descendants so the override reaches nested objects and not just the root.
            if (this.ForceBlendMode.HasValue)
                foreach (var childObj in nobj.DescendantsZAscending)
                    childObj.BlendMode = this.ForceBlendMode.Value;


            nobj.ResizeTileParameters = _ResizeTileParameters;
            nobj.TileParametersScaling = _TileParametersScaling;


            nobj.ID = this.Name;
            nobj.Z = this.PositionZ;

            if (ClipChildren) nobj.Clip = true;

            // Looked up with the shifted time, which includes StartingTime and the embedded clip's
            // starting time but not the subtraction of defTime.
            DXProjectObjectInstance instance = clip.GetObjectInstance(this, time);

            // Assigned before the interface branch below, which calls
            // SetCurrentAreaForAnchorChilds on this state.
            nobj.State = instance.State;

            nobj.TileSize = DXHelper_Size.Scale(nobj.TileSize, this._TileParametersScaling);


            /// If its an interface we need to cretae the layout to that frame, and attribute the positions of AnchorLeft, AnchorRigth and co correctly
            if (Clip.TypeOfClip == DXProjectClip.TTypeOfClip.Interface)
            {
                // Sets the design size first so anchor areas are computed against the clip as
                // authored, then restores the instance size; doing the restore before the anchor
                // call would anchor children to the instance size instead.
                System.Drawing.SizeF size = instance.State.Size;
                nobj.Size = (System.Drawing.SizeF)this.Clip.Size;
                nobj.State.SetCurrentAreaForAnchorChilds();
                nobj.Size = size;
            }

            // A null Visible on the instance means visible; only an explicit false hides the
            // object.
            nobj.Visible = (!instance.Visible.HasValue || instance.Visible.Value);

            return nobj;
        }


        /// <summary>
        /// Computes the delay, randomly if RandomDelay is set
        /// </summary>
        public int ComputeDelay()
        {
            // A zero or negative Delay means no delay. With RandomDelay, Next(Delay + 1) returns a
            // value from 0 to Delay inclusive; e.g. Delay 100 yields 0 to 100.
            if (Delay <= 0) return 0;
            if (RandomDelay) return _Random.Next(Delay + 1);
            return Delay;
        }
    }


    /// <summary>
    /// Implements IDXPoolable so the static GetClip can borrow a temporary instance from DXPool and
    /// hand it back.
    /// </summary>
    public class DXProjectObject_Sprite : DXProjectObject, IDXPoolable
    {
        DXTypeOfShaderEffect _TypeOfShaderEffect;
        DXShaderEffect _ShaderEffect;

        [TypeConverter(typeof(DXConverter_Sprite))]
        public ulong IDSprite { get; set; }

        /// <summary>
        /// Looked up on each read like Clip, returning null on a failed lookup; the setter stores
        /// only the sprite's ID.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public DXProjectSprite Sprite
        {
            get
            {
                try
                {
                    return Project.Sprites[IDSprite];
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                IDSprite = value.ID;
            }
        }

        [TypeConverter(typeof(DXConverter_Image))]
        [Category("Mask")]
        public ulong? IDAlphaImage { get; set; }

        [Category("Animation")]
        public bool Loop { get; set; }
        [Category("Animation")]
        public bool InverseLoop { get; set; }
        [Category("Animation")]
        public int Delay { get; set; }
        [Category("Animation")]
        public int DelayOnInverse { get; set; }
        [Category("Animation")]
        public int FrameTime { get; set; }
        [Category("Animation")]
        public int StartingTime { get; set; }
        [Category("Animation")]
        public bool KeepInvisbleUntilExecution { get; set; }
        [Category("Animation")]
        public float Aceleration { get; set; }
        [Category("Animation")]
        public bool RandomStart { get; set; }

        [Category("Base Parameters")]
        public DXObject.TBlendMode BlendMode { get; set; }

        [Category("Base Parameters")]
        public DXObject.TSoftBorderFilter SoftBorder { get; set; }

        [Category("Shader Effect")]
        [RefreshProperties(RefreshProperties.All)] // Used so ShaderEffect properties can be refreshed on the MVViewport control proprties window
        public DXTypeOfShaderEffect TypeOfShaderEffect
        {
            get
            {
                return _TypeOfShaderEffect;
            }
            set
            {
                // Reassigning the same type does nothing, so the current effect keeps its
                // settings. None drops the effect; any other type creates a fresh effect only if
                // the current one is missing or of a different type.
                if (_TypeOfShaderEffect == value) return;

                _TypeOfShaderEffect = value;

                if (_TypeOfShaderEffect == DXTypeOfShaderEffect.None)
                {
                    _ShaderEffect = null;
                    return;
                }

                if (_ShaderEffect == null || _ShaderEffect.TypeOfShaderEffect != _TypeOfShaderEffect) _ShaderEffect = DXShaderEffect.New(_TypeOfShaderEffect);
            }
        }

        [Category("Shader Effect")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public DXShaderEffect ShaderEffect
        {
            get
            {
                return _ShaderEffect;
            }
            set
            {
                _ShaderEffect = value;
            }
        }

        [XmlIgnore]
        public int Duration
        {
            get
            {
                // The forward pass, doubled for ping-pong, plus both delays; e.g. 10 frames at
                // FrameTime 30 with InverseLoop and Delay 100 give 2*30*10+100 = 700. Returns 0
                // when the sprite cannot be resolved.
                if (Sprite == null) return 0;

                return (InverseLoop ? 2 : 1) * FrameTime * Sprite.NFrames + Delay + DelayOnInverse;
            }
        }

        public DXProjectObject_Sprite()
            : base()
        {
            this.Loop = false;
            this.InverseLoop = false;
            this.Delay = 0;
            this.KeepInvisbleUntilExecution = false;
            this.FrameTime = 30;
            this.BlendMode = DXObject.TBlendMode.Normal;
            this.SoftBorder = DXObject.TSoftBorderFilter.None;
        }

        public override DXObject CreateDXObject(DXProjectClip clip, int time)
        {
            DXProjectObjectInstance instance = clip.GetObjectInstance(this, time);

            DXObject nobj = DXPool.New<DXObject>();

            if (IDAlphaImage.HasValue) nobj.MaskImage = Project.ImageFromID(IDAlphaImage.Value);

            nobj.ID = this.Name;
            nobj.Z = this.PositionZ;
            nobj.State = instance.State;
            nobj.Visible = (!instance.Visible.HasValue || instance.Visible.Value);
            nobj.BlendMode = this.BlendMode;
            nobj.SoftBorderFilter = this.SoftBorder;
            nobj.ShaderEffect = this.ShaderEffect;

            if (!DXGame.IsInDesigner)
            {
                if (PixelVisibilityMode.HasValue) nobj.PixelVisibilityMode = PixelVisibilityMode.Value;
                if (OpaqueToMouse) nobj.MouseClickInteractionEnabled = true; // Forces the DXObject to have the MouseClickInteraction and also every parent will, to prevent lower objects from receiving mouse events
            }

            DXProjectSprite sprite = Sprite;

            // A missing sprite or frame list yields a solid red image instead of a frame and
            // returns before any frame indexing.
            if (sprite == null)
            {
                nobj.Image = DXImage.FromColor(System.Drawing.Color.Red);
                return nobj;
            }

            List<DXAtlasImageInfo> sframes = sprite.Frames;

            if (sframes == null)
            {
                nobj.Image = DXImage.FromColor(System.Drawing.Color.Red);
                return nobj;
            }

            // Time is shifted by StartingTime before both the delay test and the frame
            // calculation.
            time += StartingTime;

            // A zero FrameTime is replaced with 33 on the object itself, so the division below has
            // a nonzero divisor and the new value stays for later calls.
            if (FrameTime == 0) FrameTime = 33;

            int currentFrame = 0;

            // Before Delay has passed, frame 0 is shown, hidden if KeepInvisbleUntilExecution is
            // set. After that the frame index is time / FrameTime rounded to nearest, counted from
            // time zero.
            if (time < Delay)
            {
                currentFrame = 0;
                if (KeepInvisbleUntilExecution) nobj.Visible = false;
            }
            else
            {
                nobj.Visible = (!instance.Visible.HasValue || instance.Visible.Value);

                currentFrame = (int)Math.Round((float)time / (float)FrameTime);

                // Past the last frame, the Loop/InverseLoop combination picks the index. Example
                // with 10 frames, FrameTime 30 and time 400, giving 13: no looping holds frame 9;
                // Loop alone gives 13 % 10 = 3; InverseLoop alone mirrors to 20 - 13 - 1 = 6 and
                // stays at 0 from index 20 on; both together wrap by 20 first, so 13 gives 6 and
                // 23 wraps to 3.
                if (currentFrame >= sprite.NFrames)
                {
                    if (!Loop && !InverseLoop) currentFrame = sprite.NFrames - 1;
                    if (Loop && !InverseLoop) currentFrame = currentFrame % sprite.NFrames;
                    if (!Loop && InverseLoop)
                    {
                        if (currentFrame < sprite.NFrames * 2) currentFrame = (sprite.NFrames * 2) - currentFrame - 1;
                        else currentFrame = 0;
                    }
                    if (Loop && InverseLoop)
                    {
                        currentFrame = currentFrame % (sprite.NFrames * 2);

                        if (currentFrame >= sprite.NFrames) currentFrame = (sprite.NFrames * 2) - currentFrame - 1;
                    }
                }
            }

            // Every frame draws from the shared atlas image through its ImageArea and
            // ImageAreaFactor, the latter written straight into _State.
            nobj.Image = sprite.Atlas.FullImage;
            nobj.ImageArea = (System.Drawing.RectangleF?)sframes[currentFrame].ImageArea;
            nobj._State._ImageAreaFactor = (System.Drawing.RectangleF?)sframes[currentFrame].ImageAreaFactor;

            return nobj;
        }

        /// <summary>
        /// Transition order: an optional leading delay, the forward frames, an optional pause and
        /// the reversed frames, then a rotation for the start offset.
        /// </summary>
        public DXClip GetClip()
        {
            DXClip nclip = new DXClip("SPRITE");

            nclip.Loop = Loop;

            DXProjectSprite sprite = Sprite;
            // Returns null, not an empty clip, when the sprite cannot be resolved; a resolved
            // sprite without frames gives the empty clip with only Loop set.
            if (sprite == null) return null;

            List<DXAtlasImageInfo> sframes = sprite.Frames;
            if (sframes == null) return nclip;

            System.Drawing.SizeF originalSize = (System.Drawing.SizeF)sprite.DefaultSize;

            DXImage img = sprite.Atlas.FullImage;

            for (int i = 0; i < Sprite.NFrames; i++)
            {
                DXAtlasImageInfo sframe = sframes[i];

                // One non-interpolated transition per frame, each lasting FrameTime, so frames
                // switch without blending.
                DXTransition trans = new DXTransition(this.FrameTime);
                trans.Interpolate = false;
                trans.ImageArea = (System.Drawing.RectangleF?)sframe.ImageArea;
                trans.ImageAreaFactor = (System.Drawing.RectangleF?)sframe.ImageAreaFactor;

                nclip.Transitions.Add(trans);
            }

            // Spreads the clip's total duration over the frames with geometric weights (1 +
            // |Aceleration|)^i. Example: 3 frames totalling 90 with Aceleration 1 give weights 1,
            // 2 and 4 summing to 7, a unit of about 12.86 and durations 13, 26 and 51, so the
            // frames slow down; a negative value assigns the same durations in reverse order, so
            // they speed up.
            if (Aceleration != 0)
            {
                float duration = nclip.TotalDuration;
                float aceleration = 1f + Math.Abs(Aceleration);
                float totalWeights = 0;
                for (int i = 0; i < nclip.Transitions.Count; i++) totalWeights += (float)Math.Pow(aceleration, i);
                float pdura = duration / totalWeights;

                for (int i = 0; i < nclip.Transitions.Count; i++)
                {
                    int ii = i;
                    if (Aceleration < 0) ii = nclip.Transitions.Count - i - 1;

                    nclip.Transitions[ii].Duration = (int)Math.Round(pdura * (float)Math.Pow(aceleration, i));
                }
            }

            // Appends the frames again in reverse, each reusing the duration of its forward
            // counterpart, so acceleration mirrors on the way back; the last frame appears twice
            // in a row at the turn.
            if (InverseLoop)
            {
                for (int i = 0; i < Sprite.NFrames; i++)
                {
                    DXTransition trans = new DXTransition(nclip.Transitions[Sprite.NFrames - i - 1].Duration);
                    trans.Interpolate = false;
                    trans.ImageArea = (System.Drawing.RectangleF?)sframes[sframes.Count - i - 1].ImageArea;
                    trans.ImageAreaFactor = (System.Drawing.RectangleF?)sframes[sframes.Count - i - 1].ImageAreaFactor;

                    nclip.Transitions.Add(trans);
                }
            }

            // A hold on frame 0 at the front shifts every later transition index by one; with
            // KeepInvisbleUntilExecution the hold is hidden.
            if (Delay > 0)
            {
                DXTransition trans = new DXTransition(Delay);
                trans.ImageArea = (System.Drawing.RectangleF?)sframes[0].ImageArea;
                trans.ImageAreaFactor = (System.Drawing.RectangleF?)sframes[0].ImageAreaFactor;

                nclip.Transitions.Insert(0, trans);

                if (KeepInvisbleUntilExecution) trans.Visible = false;
            }

            if (DelayOnInverse > 0 && InverseLoop)
            {
                DXTransition trans = new DXTransition(DelayOnInverse);
                // Count/2-1 is the last frame of sframes with or without the leading delay; the
                // insert position counts that delay transition, if present.
                trans.ImageArea = (System.Drawing.RectangleF?)sframes[nclip.Transitions.Count / 2 - 1].ImageArea;
                trans.ImageAreaFactor = (System.Drawing.RectangleF?)sframes[nclip.Transitions.Count / 2 - 1].ImageAreaFactor;

                // Goes between the forward and reverse runs; e.g. 10 frames with a leading delay
                // insert it at index 11.
                nclip.Transitions.Insert(Sprite.NFrames + (Delay > 0 ? 1 : 0), trans);
            }

            // Rotates the transitions so playback starts StartingTime / FrameTime steps in,
            // wrapped by the transition count; e.g. StartingTime 90, FrameTime 30 and 10
            // transitions start at the old index 3. RandomStart replaces this with a random index
            // across all transitions.
            int randomStart = (this.StartingTime / this.FrameTime) % nclip.Transitions.Count;

            if (RandomStart) randomStart = DXRandom.Global.Next(nclip.Transitions.Count);

            if (randomStart > 0 && nclip.Transitions.Count > 1)
            {
                List<DXTransition> ntransitions = new List<DXTransition>(nclip.Transitions.Count);

                for (int i = 0; i < nclip.Transitions.Count; i++) ntransitions.Add(nclip.Transitions[(i + randomStart) % nclip.Transitions.Count]);

                nclip.Transitions = ntransitions;
            }

            // The atlas image goes on whichever transition ends up first after the rotation.
            if (nclip.Transitions.Count > 0) nclip.Transitions[0].Image = img;

            return nclip;
        }


        /// <summary>
        /// Sets up a pooled temporary sprite object with the given options, builds its clip, then
        /// frees the object back to DXPool while the returned clip is kept.
        /// </summary>
        public static DXClip GetClip(DXProjectSprite sprite, bool loop = true, bool randomStart = false, int frameTime = 30, bool inverseLoop = false, float aceleration = 0f, int delay = 0, int delayOnInverse = 0)
        {
            DXProjectObject_Sprite psprite = DXPool.New<DXProjectObject_Sprite>();

            psprite.Project = sprite.Project;
            psprite.IDSprite = sprite.ID;
            psprite.Loop = loop;
            psprite.InverseLoop = inverseLoop;
            psprite.FrameTime = frameTime;
            psprite.Aceleration = aceleration;
            psprite.Delay = delay;
            psprite.DelayOnInverse = delayOnInverse;
            psprite.RandomStart = randomStart;

            DXClip nclip = psprite.GetClip();

            DXPool.Free(psprite);

            return nclip;
        }

        public void OnPoolFree()
        {
        }

        /// <summary>
        /// Called when this instance is taken from the pool, and gets reused
        /// </summary>
        public void OnPoolNew()
        {
        }
    }
}
