/*
 * Builds a live display object from a designed project clip, creating a child object for each of
 * the clip's root objects and their direct children. It also turns the clip's keyframes into a
 * DXScript of per-object animations. The constructor builds the children and then sizes the
 * object; scene clips keep their children at design size and rescale them later in OnRender.
 * GetScript converts the frames in which each child has an instance into transitions, appends GIF,
 * sprite or AVI clips, and recurses into nested clip objects, either nesting their scripts or
 * merging their animations. StartScript records its parameters and builds the script at once when
 * attached to a scene, otherwise on the next pre-render event. Cached ID lookups let callers swap
 * images, text or whole objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;

namespace CyvaNex
{
    public class DXObject_ProjectClip : DXObject
    {
        DXProject _Project;
        DXProjectClip _Clip;       
        /// <summary>
        /// Frame time passed to CreateDXObject for every project object built by Update; it is
        /// fixed at construction.
        /// </summary>
        int _Time;
        /// <summary>
        /// Pending-start flag: StartScript sets it and PerformStartScript clears it, so a start
        /// requested before the object is in a scene runs on the first pre-render.
        /// </summary>
        bool _StartScript;
        int _StartScriptDelay;
        bool _StartScriptLoop;
        int _StartScriptStartingTime;
        bool _StartScriptRemoveWhenFinish;
        /// <summary>
        /// When true, ChangeCoordinates and RestoreCoordinates scale tile offset and tile size
        /// together with the area.
        /// </summary>
        bool _ResizeTileParameters = true;
        float _StartScriptSpeed = 1;
        /// <summary>
        /// Multiplier for tile size and tile offset ranges in GetScript; each nested clip
        /// multiplies its own value by this one, so scaling compounds down the hierarchy.
        /// </summary>
        float _TileParametersScaling = 1;
        /// <summary>
        /// Ratios of current width and height to the designed clip size, refreshed in OnRender and
        /// RestoreCoordinates; the divide-back helpers use them, and the initial 1 makes those
        /// helpers leave values unchanged before the first render.
        /// </summary>
        float _LastFWidth = 1;
        float _LastFHeight = 1;
        SizeF _LastSizeChildren;

        public bool FollowGameSpeed { get; set; }
        public DXProjectClip CurrentClip { get { return _Clip; } }

        /// <summary>
        /// Process-wide switch: when true GetScript returns a wrapper script holding this clip's
        /// own animation and each nested clip's script as children, instead of merging everything
        /// into one script.
        /// </summary>
        public static bool MODE_SCRIPT = false;

        public float TileParametersScaling
        {
            get { return _TileParametersScaling; }
            set { _TileParametersScaling = value; }
        }

        public bool ResizeTileParameters
        {
            get { return _ResizeTileParameters; }
            set { _ResizeTileParameters = value; }
        }

        /// <summary>
        /// Cache of GetObjectFromID results keyed by the exact ID string the caller passed.
        /// </summary>
        Dictionary<string, DXObject> _ObjectsIDs = new Dictionary<string, DXObject>();

        /// <summary>
        /// Uses time 0 and the clip's own designed size, so the non-scene branch of the main
        /// constructor never rescales.
        /// </summary>
        public DXObject_ProjectClip(DXProject project, DXProjectClip clip)
            : this(project, clip, 0, clip.Size)
        {

        }

        /// <summary>
        /// Children are built by Update before Size is assigned, so the non-scene rescale has
        /// children to act on; for example, an interface clip designed at 800x600 and created at
        /// 400x300 gets its children rescaled to half.
        /// </summary>
        public DXObject_ProjectClip(DXProject project, DXProjectClip clip, int time, SizeF size)
        {
            _Project = project;
            _Clip = clip;
            // NameID appends this object's hash code, so two instances of the same clip get
            // different IDs; FinishScript and IsScriptRunning find scripts by this ID.
            ID = NameID;

            // Must be set before Update, which passes it to every CreateDXObject call.
            _Time = time;
            Update();

            Size = clip.Size;
            if (clip.TypeOfClip == DXProjectClip.TTypeOfClip.Scene)
            {
                Size = size;
            }
            else
            {
                if (size != this.Size)
                {
                    SetSizeReScalingChildren(size);
                }
                this.State.SetCurrentAreaForAnchorChilds();
            }
            // Copied from the clip; OnPreRender plays or stops this sound each frame according to
            // visibility.
            Sound = _Clip.Sound;
            Sound3D = _Clip.Sound3D;
            SoundLoop = _Clip.SoundLoop;
            // This is the size the children are laid out for, and OnRender compares against it to
            // detect a resize: a scene clip's children still have the designed size.
            _LastSizeChildren = clip.TypeOfClip == DXProjectClip.TTypeOfClip.Scene ? clip.Size : Size;
        }

        /// <summary>
        /// Size already holds the new value when OnRender calls this, so it is set back to the
        /// laid-out size first and the children are rescaled from there; for example, 800x600 to
        /// 400x300 halves every child, and 400x300 is then recorded.
        /// </summary>
        private void UpdateSize(SizeF size)
        {
            Size = _LastSizeChildren;
            SetSizeReScalingChildren(size);
            _LastSizeChildren = Size;
        }

        /// <summary>
        /// Clears and rebuilds the children from the clip's root objects, those without a parent
        /// ID.
        /// </summary>
        private void Update()
        {
            RemoveAllChildren();
            foreach (DXProjectObject po in _Clip.Objects.Values.Where(o => !o.IDParent.HasValue))
            {
                // Designer-only objects are skipped at run time, except cameras, which are always
                // kept.
                if (!po.OnlyVisibleInDesigner || DXProject.IsInDesigner || po.IsCamera)
                {
                    if (po is DXProjectObject_Clip)
                    {
                        (po as DXProjectObject_Clip).TileParametersScaling *= TileParametersScaling;
                    }
                    AddProjectObject(po);
                }
            }
        }

        /// <summary>
        /// TagInternal links each created object to its design data; GetScript reads the tag to
        /// find frames, and objects without it get no animation.
        /// </summary>
        private void AddProjectObject(DXProjectObject po)
        {
            DXObject o = po.CreateDXObject(_Clip, _Time);
            o.TagInternal = po;
            AddObject(o);
            o.Parent.ObjectAreaToObjectArea(o, o.InnerArea, false);

            // This loop adds only the direct children of the root object, each built with the same
            // clip and time.
            foreach (DXProjectObject poChild in po.Children)
            {
                DXObject oChild = poChild.CreateDXObject(_Clip, _Time);
                oChild.TagInternal = poChild;
                o.AddObject(oChild);
            }
        }

        public string NameID
        {
            get
            {
                // Null when there is no clip; otherwise, for a clip named Intro with ID 3, the
                // result reads Intro_3- followed by the hash code.
                if (_Clip == null)
                    return null;
                return _Clip.Name + "_" + _Clip.ID + "-" + GetHashCode();
            }
        }

        public DXScript GetScript()
        {
            return GetScript(0, false);
        }

        public DXScript GetScript(int delay)
        {
            return GetScript(delay, false);
        }

        /// <summary>
        /// Builds one animation per tagged child from the clip's frames, adds the extra media
        /// clips, and handles nested clips. The delay is applied to every keyframe clip and carried
        /// into nested scripts. Loop marks the keyframe clips and forces the media clips to loop.
        /// </summary>
        public DXScript GetScript(int delay, bool loop)
        {
            DXScript script = null;
            DXScript superScript = null;

            // In this mode the wrapper carries StartingTime and FollowGameSpeed, and this clip's
            // own animations go into its child script; MaxDuration is not copied from the clip
            // here.
            if (MODE_SCRIPT)
            {
                superScript = new DXScript(NameID);
                script = new DXScript(NameID + "_OWN_ANIMATION");
                superScript.StartingTime = _Clip.StartingTime;
                superScript.AddChild(script);
                superScript.FollowGameSpeed = FollowGameSpeed;
            }
            else
            {
                script = new DXScript(NameID);
                script.StartingTime = _Clip.StartingTime;
                script.MaxDuration = _Clip.MaxDuration;
                script.FollowGameSpeed = FollowGameSpeed;
            }

            bool first = true;
            // Interface clips contribute only their nested clip children, each through its own
            // GetScript with that child's Loop flag; other children get no animation and no frames
            // are read.
            if (_Clip.TypeOfClip == DXProjectClip.TTypeOfClip.Interface)
            {
                foreach (DXObject_ProjectClip osc in Children.OfType<DXObject_ProjectClip>())
                {
                    try
                    {
                        // An exception from one nested clip is swallowed unless a debugger is
                        // attached, so the remaining nested clips are still added.
                        script.AddChild(osc.GetScript(delay, (osc.TagInternal as DXProjectObject_Clip).Loop));
                    } catch when (!DXGame.IsDebuggerAttached) {}                    
                }
                if (MODE_SCRIPT)
                {
                    return superScript;
                }
                return script;
            }

            foreach (DXObject o in Children)
            {
                DXProjectObject po = o.TagInternal as DXProjectObject;
                if (po != null)
                {
                    DXAnimation anim = new DXAnimation();
                    DXClip clip = new DXClip();

                    // When several children are cameras, the last one visited becomes the script's
                    // camera.
                    if (po.IsCamera)
                    {
                        script.CameraObject = o;
                    }

                    anim = new DXAnimation();
                    clip = anim.NewClip(o.ID, false, false);
                    clip.Loop = loop;
                    // acc carries the acceleration of the previous keyframe into the transition
                    // that leaves it, and lastFrame turns frame keys into durations: instances at
                    // frames 0, 10 and 25 give durations 0, 10 and 15.
                    float acc = 0;
                    int lastFrame = 0;
                    int? lastNonAnimatedFrame = null;
                    clip.Trajectory = po.Trayectory;
                    clip.InitialAngleOrientation = po.InitialAngleOrientation;
                    clip.AutoRotateWithTrayectory = po.AutoRotateWithTrayectory;
                    clip.Delay = delay;
                    bool firstFrame = true;
                    DXProjectObjectInstance oiC, oiL = null;
                    DXProjectFrame pfL = null;
                    bool? lastVisible = null;
                    // Durations are key differences, so they are non-negative only when the frames
                    // are visited in increasing key order.
                    foreach (KeyValuePair<int, DXProjectFrame> kvpf in _Clip.Frames)
                    {
                        // A frame without an instance of this object is skipped and lastFrame is
                        // not moved, so that gap is folded into the next transition; a first
                        // instance at frame 5 gets duration 5.
                        oiC = _Clip.GetObjectInstance(po, kvpf.Key);

                        if (oiC != null)
                        {
                            if (firstFrame)
                            {
                                // The tile size comes only from the first instance found, scaled
                                // by this clip's tile scaling.
                                o.TileSize = oiC.State.TileSize.Scale(_TileParametersScaling);
                            }

                            DXObjectState oldState = oiL != null ? oiL.State : null;
                            DXTransition trans = DXTransition.FromObjectState(oiC.State, kvpf.Key - lastFrame, oldState);
                            
                            trans.Aceleration = acc;
                            // Sprite frames are driven by the sprite clip appended later, so the
                            // keyframe transitions must not animate the image area.
                            if (po is DXProjectObject_Sprite)
                            {
                                trans.RangeImageArea = null;
                                trans.ImageAreaFactor = null;
                            }

                            // With several frames, each transition after the first takes the
                            // visibility of the previous instance. The first one takes its own
                            // visibility because lastVisible starts null.
                            if (_Clip.Frames.Count > 1)
                            {
                                if (oiL != null)
                                {
                                    trans.Visible = oiL.Visible;
                                    lastVisible = oiL.Visible;
                                }
                                else
                                {
                                    if (oiC.Visible != lastVisible)
                                    {
                                        trans.Visible = oiC.Visible;
                                        lastVisible = oiC.Visible;
                                    }
                                    else
                                    {
                                        trans.Visible = null;
                                    }
                                }
                            }

                            // Both ends of the tile offset range are scaled the same way as the
                            // tile size.
                            if (trans.RangeTileOffset != null)
                            {
                                if (trans.RangeTileOffset.First.HasValue)
                                    trans.RangeTileOffset.First = trans.RangeTileOffset.First.Value.Scale(_TileParametersScaling);
                                if (trans.RangeTileOffset.Last.HasValue)
                                    trans.RangeTileOffset.Last = trans.RangeTileOffset.Last.Value.Scale(_TileParametersScaling);
                            }
                            clip.Transitions.Add(trans);

                            // A designer-only camera is kept for its position but forced
                            // invisible.
                            if (po.IsCamera && po.OnlyVisibleInDesigner)
                            {
                                trans.Visible = false;
                            }

                            acc = kvpf.Value.Aceleration;
                            lastFrame = kvpf.Key;

                            // first stays true only while the first tagged child is processed, so
                            // frame sounds are attached once. A frame's sound goes on the
                            // transition that leaves that frame, or on the only transition when
                            // there is a single frame.
                            if (pfL != null && first && !string.IsNullOrEmpty(pfL.Sound))
                            {
                                trans.Sound = pfL.Sound;
                                trans.SoundLoop = pfL.SoundLoop;
                            }
                            else if (_Clip.Frames.Count == 1)
                            {
                                trans.Sound = kvpf.Value.Sound;
                                trans.SoundLoop = kvpf.Value.SoundLoop;
                            }

                            firstFrame = false;

                            // Records the first frame whose instance has animation disabled, only
                            // when not looping; it caps media and nested durations, for example
                            // frame 40 with delay 10 gives MaxDuration 50.
                            if (!lastNonAnimatedFrame.HasValue)
                            {
                                if (oiC.AnimationMode == DXProjectObjectInstance.TypeOfAnimationMode.Disabled && !loop)
                                {
                                    lastNonAnimatedFrame = kvpf.Key;
                                }
                            }

                            oiL = oiC;
                            pfL = kvpf.Value;
                        }
                    }

                    script.Animations.Add(o, anim);

                    // The GIF clip becomes a second clip of the same animation; loop can only
                    // switch its looping on, never off.
                    if (po is DXProjectObject_GIF)
                    {
                        DXClip gifClip = (po as DXProjectObject_GIF).GetClip();
                        if (loop)
                        {
                            gifClip.Loop = loop;
                        }
                        anim.Clips.Add(gifClip);
                        if (lastNonAnimatedFrame.HasValue)
                        {
                            anim.MaxDuration = lastNonAnimatedFrame.Value + delay;
                        }
                    }

                    if (po is DXProjectObject_Sprite)
                    {
                        DXClip spriteClip = (po as DXProjectObject_Sprite).GetClip();
                        if (spriteClip != null)
                        {
                            if (loop)
                            {
                                spriteClip.Loop = loop;
                            }
                            // Clips[0] is the keyframe clip; clearing its image areas leaves the
                            // sprite clip in control of the displayed frame.
                            foreach (DXTransition transition in anim.Clips[0].Transitions)
                            {
                                transition.ImageArea = null;
                            }                           
                            anim.Clips.Add(spriteClip);
                            if (lastNonAnimatedFrame.HasValue)
                            {
                                anim.MaxDuration = lastNonAnimatedFrame.Value + delay;
                            }
                        }
                    }

                    if (po is DXProjectObject_AVI)
                    {
                        DXClip aviClip = (po as DXProjectObject_AVI).GetClip(o as DXVideoObject);
                        if (loop)
                        {
                            aviClip.Loop = loop;
                        }
                        anim.Clips.Add(aviClip);
                        if (lastNonAnimatedFrame.HasValue)
                        {
                            anim.MaxDuration = lastNonAnimatedFrame.Value + delay;
                        }
                    }

                    // Nested clip objects get their tile scaling compounded and their script built
                    // from the child's starting time plus this delay plus the child's computed
                    // delay.
                    if (po is DXProjectObject_Clip)
                    {
                        if (MODE_SCRIPT)
                        {
                            (o as DXObject_ProjectClip).TileParametersScaling *= TileParametersScaling;
                            int newStartingTime = _Clip.GetStartingTimeForObject(po);
                            int cDelay = (po as DXProjectObject_Clip).ComputeDelay();
                            var childScript = (o as DXObject_ProjectClip).GetScript(newStartingTime + delay + cDelay, (po as DXProjectObject_Clip).Loop);
                            childScript.ChangeSpeed((po as DXProjectObject_Clip).Speed);
                            // The nested script is a child of the wrapper; its MaxDuration is
                            // capped by the disabled frame without adding delay.
                            superScript.AddChild(childScript);

                            if (lastNonAnimatedFrame.HasValue)
                            {
                                superScript.MaxDuration = lastNonAnimatedFrame.Value;
                            }

                            foreach (DXAnimation anims in childScript.AllAnimations)
                            {
                                foreach (DXClip clips in anims.Clips)
                                {
                                    // When the nested clip loops, every clip in every nested
                                    // animation is forced to loop.
                                    if ((po as DXProjectObject_Clip).Loop)
                                    {
                                        clips.Loop = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            (o as DXObject_ProjectClip).TileParametersScaling *= TileParametersScaling;
                            int newStartingTime = _Clip.GetStartingTimeForObject(po);
                            int cDelay = (po as DXProjectObject_Clip).ComputeDelay();
                            // The combined delay is multiplied by the child's Speed before
                            // ChangeSpeed runs: start 20, delay 0, computed delay 10 and speed 2
                            // pass 60.
                            var childScript = (o as DXObject_ProjectClip).GetScript((int)((newStartingTime + delay + cDelay) * (po as DXProjectObject_Clip).Speed), (po as DXProjectObject_Clip).Loop);
                            childScript.ChangeSpeed((po as DXProjectObject_Clip).Speed);
                            // The nested clip's starting time is divided by Speed and the object's
                            // own starting time is added the same way: 30 and 8 at speed 2 give 15
                            // + 4 = 19.
                            childScript.StartingTime = (int)Math.Round(childScript.StartingTime / (po as DXProjectObject_Clip).Speed);
                            childScript.StartingTime += (int)Math.Round((po as DXProjectObject_Clip).StartingTime / (po as DXProjectObject_Clip).Speed);
                            int initialTime = childScript.StartingTime;
                            
                            // A positive start time advances every nested animation by that amount
                            // against its object's state, so the nested clip begins part way
                            // through.
                            if (initialTime > 0)
                            {
                                foreach (KeyValuePair<DXObject, DXAnimation> kvpa in childScript.Animations)
                                {
                                    kvpa.Value.Advance(kvpa.Key, kvpa.Key.State, initialTime);
                                }
                            }

                            // With a pending delay, the nested clip object starts hidden, and its
                            // animation in this clip gets an extra empty clip and the
                            // MakeObjectVisible flag.
                            if ((po as DXProjectObject_Clip).KeepInvisbleUntilExecution && cDelay > 0)
                            {
                                o.Visible = false;
                                anim.NewClip("KeepInvisbleUntilExecution", false, false);
                                anim.MakeObjectVisible = true;
                            }

                            foreach (KeyValuePair<DXObject, DXAnimation> kvpa in childScript.Animations)
                            {

                                // For a looping nested clip, a transition of DelayOnLoop length is
                                // added to the first clip of each nested animation.
                                if ((po as DXProjectObject_Clip).Loop && (po as DXProjectObject_Clip).DelayOnLoop > 0)
                                {
                                    kvpa.Value.Clips[0].NewTransition((po as DXProjectObject_Clip).DelayOnLoop);
                                }

                                if (lastNonAnimatedFrame.HasValue)
                                {
                                    kvpa.Value.MaxDuration = lastNonAnimatedFrame.Value + delay;
                                }                                
                                // Nested animations are merged straight into this script, keyed by
                                // their own objects.
                                script.Animations.Add(kvpa.Key, kvpa.Value);

                                // When this clip loops but the nested one does not, the nested
                                // animation is padded to this object's keyframe length and then
                                // looped: 100 against 70 adds 30.
                                if (loop && !(po as DXProjectObject_Clip).Loop && kvpa.Value.Clips.Count > 0)
                                {
                                    if (clip.TotalDuration - kvpa.Value.TotalDuration > 0)
                                    {
                                        kvpa.Value.Clips[0].NewTransition(clip.TotalDuration - kvpa.Value.TotalDuration);
                                    }
                                    kvpa.Value.Clips[0].Loop = true;
                                }
                            }
                        }
                    }

                    first = false;
                }
            }

            if (MODE_SCRIPT)
            {
                return superScript;
            }
            return script;
        }

        /// <summary>
        /// Any running script of this object is removed first. The delay goes to the script's Delay
        /// rather than into GetScript, and building waits for a scene.
        /// </summary>
        public void StartScript(int delay = 0, bool loop = false, float speed = 1, bool removeWhenFinish = false, int startingTime = 0)
        {
            FinishScript();
            _StartScript = true;
            _StartScriptDelay = delay;
            _StartScriptLoop = loop;
            _StartScriptSpeed = speed;
            _StartScriptRemoveWhenFinish = removeWhenFinish;
            _StartScriptStartingTime = startingTime;
            if (this.Scene != null)
            {
                PerformStartScript();
            }
        }

        /// <summary>
        /// Does nothing without a current scene. It removes the script this object started, or
        /// otherwise every script in the current scene whose ID equals NameID; it works on
        /// DXScene.Current rather than this object's scene.
        /// </summary>
        public void FinishScript()
        {
            if (DXScene.Current == null)
                return;
            if (_CurrentScript != null)
            {
                DXScene.Current.Scripts.Remove(_CurrentScript);
                _CurrentScript = null;
                return;
            }
            DXScene.Current.Scripts.RemoveAll(s => s.ID == NameID);
        }

        public bool IsScriptRunning
        {
            get
            {
                // Looks the script up by NameID in the current scene, so it also sees scripts
                // added under this ID by other code.
                return DXScene.Current.ScriptFromID(NameID, false) != null;
            }
        }

        public Bitmap GetClipBitmap(int width)
        {            
            // A preview source is picked in ascending Z order: first a descendant with an image
            // whose ID contains IMAGE in any case. Failing that, the largest visible normal-blend
            // image, then the largest visible image, and finally an empty image.
            DXObject firstFullImg = DescendantsZAscending.FirstOrDefault(o => o.ID != null && o.Image != null && o.ID.ToUpper().Contains("IMAGE"));
            if (firstFullImg == null)
            {
                firstFullImg = DescendantsZAscending.Where(o => o.BlendMode == TBlendMode.Normal && o.Visible && o.Image != null).OrderByDescending(o => o.Width * o.Height).FirstOrDefault();
                if (firstFullImg == null)
                {
                    firstFullImg = DescendantsZAscending.Where(o => o.Visible && o.Image != null).OrderByDescending(o => o.Width * o.Height).FirstOrDefault();
                    if (firstFullImg == null)
                    {
                        return DXHelper_Image.EmptyImage;
                    }
                }
            }
            // The height keeps the clip's aspect ratio: width 200 for an 800x600 clip gives 150.
            return DXHelper_Image.FromImage(firstFullImg.Image.GetBitmap(), new Size(width, (width * _Clip.Size.Height) / _Clip.Size.Width), false);
        }

        /// <summary>
        /// Divides by the last render factors, turning rendered coordinates back into design
        /// coordinates: factor 0.5 turns X 100 into 200.
        /// </summary>
        public void RescaleObject(DXObject o)
        {
            o.X /= _LastFWidth;
            o.Y /= _LastFHeight;
            o.Width /= _LastFWidth;
            o.Height /= _LastFHeight;
        }

        /// <summary>
        /// Scene clips only; it undoes RestoreCoordinates on every child using the factors that
        /// were stored last.
        /// </summary>
        public void ChangeCoordinates()
        {
            if (_Clip.TypeOfClip == DXProjectClip.TTypeOfClip.Scene)
            {
                foreach (DXObject o in Children)
                {
                    o.X /= _LastFWidth;
                    o.Y /= _LastFHeight;
                    o.Width /= _LastFWidth;
                    o.Height /= _LastFHeight;

                    if (_ResizeTileParameters)
                    {
                        o.TileOffsetX /= _LastFWidth;
                        o.TileOffsetY /= _LastFHeight;
                        o.TileSize = new SizeF(o.TileSize.Width / _LastFWidth, o.TileSize.Height / _LastFHeight);
                    }
                }
            }
        }

        /// <summary>
        /// Single-object form of ChangeCoordinates; scene clips only.
        /// </summary>
        public void ChangeCoordinates(DXObject o)
        {
            if (_Clip.TypeOfClip == DXProjectClip.TTypeOfClip.Scene)
            {                
                o.X /= _LastFWidth;
                o.Y /= _LastFHeight;
                o.Width /= _LastFWidth;
                o.Height /= _LastFHeight;

                if (_ResizeTileParameters)
                {
                    o.TileOffsetX /= _LastFWidth;
                    o.TileOffsetY /= _LastFHeight;
                    o.TileSize = new SizeF(o.TileSize.Width / _LastFWidth, o.TileSize.Height / _LastFHeight);
                }
            }
        }

        /// <summary>
        /// Scene clips only. It scales every child's area, and tiles when enabled, by current size
        /// over design size, for example width 400 over 800 gives 0.5. The factors are stored so
        /// ChangeCoordinates can reverse them.
        /// </summary>
        public void RestoreCoordinates()
        {
            if (_Clip.TypeOfClip == DXProjectClip.TTypeOfClip.Scene)
            {
                float fwidth = this.Width / _Clip.Size.Width;
                float fheight = this.Height / _Clip.Size.Height;

                foreach (DXObject o in Children)
                {
                    o.Area = DXHelper_Rectangle.Scale(o.Area, fwidth, fheight, false);

                    if (_ResizeTileParameters)
                    {
                        o.TileOffsetX *= fwidth;
                        o.TileOffsetY *= fheight;
                        o.TileSize = new SizeF(o.TileSize.Width * fwidth, o.TileSize.Height * fheight);
                    }
                }
                _LastFWidth = fwidth;
                _LastFHeight = fheight;
            }
        }

        /// <summary>
        /// Single-object form that scales with the current factors but does not store them.
        /// </summary>
        public void RestoreCoordinates(DXObject o)
        {
            if (_Clip.TypeOfClip == DXProjectClip.TTypeOfClip.Scene)
            {
                float fwidth = this.Width / _Clip.Size.Width;
                float fheight = this.Height / _Clip.Size.Height;
                o.Area = DXHelper_Rectangle.Scale(o.Area, fwidth, fheight, false);
                if (_ResizeTileParameters)
                {
                    o.TileOffsetX *= fwidth;
                    o.TileOffsetY *= fheight;
                    o.TileSize = new SizeF(o.TileSize.Width * fwidth, o.TileSize.Height * fheight);
                }
            }
        }

        /// <summary>
        /// Subscribes to pre-render; OnSceneRemoved unsubscribes, so the two must stay paired.
        /// </summary>
        protected override void OnSceneAdded()
        {
            Scene.EventPreRender += OnPreRender;
        }

        /// <summary>
        /// Script started by PerformStartScript; FinishScript removes it and clears it.
        /// </summary>
        DXScript _CurrentScript = null;
        public DXScript CurrentScript
        {
            get
            {
                return _CurrentScript;
            }
        }

        /// <summary>
        /// Speed, delay, starting time and game-speed following are set after GetScript, so they
        /// replace what GetScript put in. The script is started and then added to this object's
        /// scene, if any.
        /// </summary>
        void PerformStartScript()
        {
            _StartScript = false;
            FinishScript();
            _CurrentScript = GetScript(0, _StartScriptLoop);
            _CurrentScript.ChangeSpeed(_StartScriptSpeed);
            _CurrentScript.Delay = _StartScriptDelay;
            _CurrentScript.StartingTime = _StartScriptStartingTime;
            _CurrentScript.FollowGameSpeed = FollowGameSpeed;
            _CurrentScript.Start();
            if (_StartScriptRemoveWhenFinish)
            {
                // With removeWhenFinish this object is registered for removal from its parent
                // through the script.
                _CurrentScript.AddObjectRemovable(this, Parent, false);
            }
            this.Scene?.Scripts.Add(_CurrentScript);
        }

        /// <summary>
        /// Runs a deferred start first, then makes the clip sound follow the computed visibility
        /// every frame.
        /// </summary>
        protected void OnPreRender()
        {
            if (_StartScript)
            {
                PerformStartScript();
            }

            if (!PreComputedVisible)
            {
                StopSound();
            }
            else
            {
                PlaySound();
            }
        }
        
        /// <summary>
        /// Scene clips re-lay out their children whenever Size differs from the last laid-out size;
        /// the factors are refreshed on every render for all clip types.
        /// </summary>
        protected override void OnRender()
        {
            if (_Clip.TypeOfClip == DXProjectClip.TTypeOfClip.Scene)
            {
                if (Size != _LastSizeChildren)
                {
                    UpdateSize(Size);
                }
            }

            float fwidth = this.Width / _Clip.Size.Width;
            float fheight = this.Height / _Clip.Size.Height;
            _LastFWidth = fwidth;
            _LastFHeight = fheight;
        }

        /// <summary>
        /// Returns the child's area scaled by current size over design size without changing the
        /// child; it computes fresh factors instead of using the stored ones.
        /// </summary>
        public RectangleF GetRealChildArea(DXObject o)
        {
            RectangleF area = o.Area;
            
            float fwidth = this.Width / _Clip.Size.Width;
            float fheight = this.Height / _Clip.Size.Height;
            
            area.X *= fwidth;
            area.Y *= fheight;
            area.Width *= fwidth;
            area.Height *= fheight;

            return area;            
        }
        
        protected override void OnSceneRemoved()
        {
            Scene.EventPreRender -= OnPreRender;
            FinishScript();
        }               
                
        public DXObject GetObjectFromID(string idObject, bool throwException = true)
        {            
            // Lookups are cached by the exact string passed in, but the search itself ignores
            // case. A cached object swapped out by ChangeObjectBy is replaced in the cache.
            if (_ObjectsIDs.ContainsKey(idObject))
            {
                return _ObjectsIDs[idObject];
            }
            // The match ignores case and the first descendant in ascending Z order wins; a failed
            // lookup is not cached, so it is searched again next time.
            DXObject o = DescendantsZAscending.FirstOrDefault(o2 => (o2.ID != null) ? (o2.ID.ToUpper() == idObject.ToUpper()) : false);
            if (o == null)
            {
                if (throwException)
                {
                    // The message ends with every distinct descendant ID, sorted, to show what is
                    // available.
                    throw new Exception("GetObjectFromID:\n- The object " + idObject + " does not exits in the clip." + StringObjectIDList);
                }
                return null;
            }
            _ObjectsIDs.Add(idObject, o);
            return o;
        }

        public void ChangeObjectImage(string idObject, DXImage image)
        {
            DXObject o = GetObjectFromID(idObject, true);
            if (o == null)
                return;
            o.Image = image;
        }

        public void ChangeObjectImage(string idObject, DXProjectImage image)
        {
            DXObject o = GetObjectFromID(idObject, true);
            if (o == null)
                return;
            if (image == null)
            {
                o.Image = null;
                return;
            }
            image.SetImageFor(o);
        }

        /// <summary>
        /// The object must be a DXTextObject; otherwise the cast gives null and setting Text
        /// throws.
        /// </summary>
        public void ChangeObjectText(string idObject, string text)
        {
            DXObject o = GetObjectFromID(idObject, true);
            if (o == null)
                return;
            (o as DXTextObject).Text = text;
        }

        /// <summary>
        /// Puts newObject in place of the object found by ID: newObject is detached from any
        /// parent, takes the ID, joins the old parent, and copies area, anchors, flips, angle, area
        /// style and Z. Later lookups under any cached key return it.
        /// </summary>
        public DXObject ChangeObjectBy(string idObject, DXObject newObject)
        {
            if (newObject.Parent != null)
            {
                newObject.Parent.RemoveObject(newObject);
            }

            DXObject o = GetObjectFromID(idObject, true);
            if (o == null)
                return null;
            newObject.ID = idObject;

            DXObject parent = o.Parent;
            parent.RemoveObject(o);
            parent.AddObject(newObject);
            // The keys are copied to a list before values are reassigned, so the dictionary is not
            // written while it is enumerated.
            foreach (string key in _ObjectsIDs.Where(kv => kv.Value == o).Select(kv => kv.Key).ToList())
                _ObjectsIDs[key] = newObject;

            newObject.State.Area = o.State.Area;
            newObject.State.Anchors = o.State.Anchors;
            newObject.State.FlipX = o.State.FlipX;
            newObject.State.FlipY = o.State.FlipY;
            newObject.State.Angle = o.State.Angle;
            newObject.State.AreaStyle = o.State.AreaStyle;
            newObject.Z = o.Z;
            return newObject;
        }

        string StringObjectIDList
        {
            get
            {
                string result = "\n\nOBJECT LIST:";
                foreach (var s in DescendantsZAscending.Select(o => o.ID).Distinct().OrderBy(s => s))
                {
                    result += "\n- " + s;
                }
                return result;
            }
        }

        #region Preload

        /// <summary>
        /// Loads images into the GPU before use: nested clips recurse, other objects load their own
        /// image and every descendant's, and text objects are skipped together with their
        /// descendants.
        /// </summary>
        public void PreLoad()
        {
            foreach (DXObject o in Children)
            {
                if (o is DXObject_ProjectClip)
                {
                    (o as DXObject_ProjectClip).PreLoad();
                }
                else if (!(o is DXTextObject))
                {
                    if (o.Image != null)
                    {
                        o.Image.LoadInGPU();
                    }
                    
                    foreach (DXObject c in o.DescendantsZAscending)
                    {
                        if (c.Image != null)
                        {
                            c.Image.LoadInGPU();
                        }
                    }
                }
            }
        }

        #endregion
    }
}
