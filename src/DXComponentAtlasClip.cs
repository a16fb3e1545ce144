/*
 * Plays a sprite-sheet animation from a DXAtlas on the entity's scene object. On load it resolves
 * the atlas and frame list named by the template configuration and caches its layout values. On
 * scene add it sets the full atlas image and stamps a start time on the chosen clock; looping
 * clips are shifted back by a random amount so instances run out of phase. Each parallel update
 * turns elapsed time into a frame factor, picks the frame, fades opacity and positions the object.
 * The normal update tests the same elapsed time for completion and runs the configured finish
 * action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using System.ComponentModel;

namespace CyvaNex
{
    public class DXComponentAtlasClip : DXComponent
    {
        /// <summary>
        /// True measures time with DXGame.Current.GameTimeInt, false with
        /// DXScene.Current.VirtualTimeInt. OnSceneAdded and both update handlers read this flag, so
        /// TimeAnimationStart and "now" come from the same clock.
        /// </summary>
        public bool FollowGameSpeed { get; set; } = true;

        DXAtlas _Atlas;
        List<DXAtlasImageInfo> _Frames;
        /// <summary>
        /// Last frame applied. Image area and height are recomputed only when the selected frame
        /// changes.
        /// </summary>
        DXAtlasImageInfo _CurrentFrame;
        /// <summary>
        /// Position in the animation as returned by GetFactorFrame, from 0 to 1.
        /// </summary>
        internal float _CurrentFactorFrame = 0;

        PointF _SceneOffsetFactor;

        float _SceneScalingFactor = 1;
        /// <summary>
        /// Scene width of the sprite: entity width × √2 (1.4142135) × SceneScalingFactor. A width
        /// of 64 with factor 1 gives about 90.5.
        /// </summary>
        float _OriginalWidth = 1;
        /// <summary>
        /// Scene height of the sprite: the current frame's OriginalRatioY times _OriginalWidth.
        /// </summary>
        float _OriginalHeight = 1;      

        TTemplateConfiguration _TemplateConfiguration;

        [CyvaNex.Serialization.ExcludeFromSerialization]
        [Browsable(false)]
        public TTemplateConfiguration TemplateConfiguration
        {
            get { return base.TemplateConfiguration as TTemplateConfiguration; }
        }

        [Category("Animation")]
        public int TimeAnimationStart { get; set; }

        /// <summary>
        /// Needs a TTemplateConfiguration whose File and Name identify the atlas and the frame
        /// group.
        /// </summary>
        public void LoadAtlas()
        {
            _TemplateConfiguration = TemplateConfiguration;

            _Atlas = DXAtlas.GetAtlas(_TemplateConfiguration.File);
            _Frames = _Atlas.GetFrames(_TemplateConfiguration.Name);
        }
        protected override internal void OnReset()
        {
            base.OnReset();
            _CurrentFrame = null;
            _CurrentFactorFrame = 0;
            TimeAnimationStart = 0;
            FollowGameSpeed = true;
        }

        protected override void OnEntityAttached()
        {
            Entity.EventOnUpdateSceneObjectParallel += new Action(OnUpdateSceneObjectParallel);
            Entity.EventOnLoad += new Action(Entity_EventOnLoad);
            Entity.EventOnUpdate += new Action(Entity_EventOnUpdate);
        }

        protected override internal void OnInitInstance()
        {
            base.OnInitInstance();
        }
        //
        private void Entity_EventOnLoad()
        {
            // Must run before OnSceneAdded and the updates, which use _Atlas, _Frames and
            // _TemplateConfiguration.
            LoadAtlas();

            _SceneOffsetFactor = _TemplateConfiguration.SceneOffsetFactor;
            _SceneScalingFactor = _TemplateConfiguration.SceneScalingFactor;
            _OriginalWidth = Entity.Width * 1.4142135F * _TemplateConfiguration.SceneScalingFactor;
        }
        /// <summary>
        /// Empty on purpose, so nothing from the base runs here. The atlas image is assigned in
        /// OnSceneAdded.
        /// </summary>
        protected override internal void OnCreateSceneObject(DXObjectState defaultState)
        {
        }
        protected override internal void OnSceneAdded()
        {
            // The whole atlas image is set once; individual frames are chosen later through
            // ImageArea.
            Entity.SceneObject.Image = _Atlas.FullImage;

            if (FollowGameSpeed)
            {
                TimeAnimationStart = DXGame.Current.GameTimeInt;
            }
            else
            {
                TimeAnimationStart = DXScene.Current.VirtualTimeInt;
            }
            //
            if (_TemplateConfiguration.Loop)
            {
                // Moves the start into the past by a random amount. With Duration 1000 and an
                // offset of 400, the clip starts 40% of the way through.
                TimeAnimationStart -= DXRandom.Global.Next(_TemplateConfiguration.Duration);
            }
        }        
        void Entity_EventOnUpdate()
        {
            if (Entity.Disposed)
                return;

            // Finishing is checked against the same clock that the frames follow.
            int now = FollowGameSpeed ? DXGame.Current.GameTimeInt : DXScene.Current.VirtualTimeInt;
            // IsFinished is never true for looping clips. With ActionOnFinish None, Finish is
            // reached on every later update and returns at once.
            if(_TemplateConfiguration.IsFinished(now - TimeAnimationStart))
            {
                Finish();
            }
        }

        public void OnUpdateSceneObjectParallel()
        {
            var o = Entity.SceneObject;
            o.Angle = Entity.Angle;
            if (FollowGameSpeed)
            {
                // Elapsed time since TimeAnimationStart on the chosen clock is mapped to a frame
                // factor.
                _CurrentFactorFrame = _TemplateConfiguration.GetFactorFrame(DXGame.Current.GameTimeInt - TimeAnimationStart);
            }
            else
            {
                _CurrentFactorFrame = _TemplateConfiguration.GetFactorFrame(DXScene.Current.VirtualTimeInt - TimeAnimationStart);
            }
            //
            DXAtlasImageInfo frame = null;
            //
            if(_TemplateConfiguration.VanishFactorTime != null)
            {
                if(_CurrentFactorFrame> _TemplateConfiguration.VanishFactorTime.Value)
                {
                    // Past VanishFactorTime, opacity falls linearly to 0 at factor 1. With
                    // threshold 0.8 and factor 0.9: 0.1 / 0.2 = 0.5. Math.Min keeps the fade from
                    // raising a lower opacity already set.
                    o.Opacity= Math.Min(o.Opacity, (1F - _CurrentFactorFrame) / (1F - _TemplateConfiguration.VanishFactorTime.Value));
                }
                else
                {
                    // Before the threshold, opacity is put back to full, which also covers a
                    // looped clip restarting.
                    o.Opacity = 1;
                }
            }
            //
            if (_TemplateConfiguration.Loop)
            {
                // Loop picks between the looped and the plain frame lookup over the same frame
                // list.
                frame = _Atlas.GetFrameLooped(_Frames, _CurrentFactorFrame);
            }
            else
            {
                frame = _Atlas.GetFrame(_Frames, _CurrentFactorFrame);
            }
            //
            if (_CurrentFrame != frame)
            {
                // The frame is dereferenced below, so the lookup has to return one.
                _CurrentFrame = frame;
                //

                o.ImageArea = _CurrentFrame.ImageArea;
                o.State.ImageAreaFactor = _CurrentFrame.ImageAreaFactor;

                if (DXGame.IsInDesigner)
                {
                    // In the designer the width is recomputed from the current entity width, not
                    // the value cached at load.
                    _OriginalWidth = Entity.Width * 1.4142135F * _SceneScalingFactor;
                }
                
                _OriginalHeight = _CurrentFrame.OriginalRatioY * _OriginalWidth;
            }
            //
            if (Entity.Template.PerspectiveType == DXEntityTemplate.TypeOfPerspective.Isometric)
            {
                //
                if (DXGame.IsInDesigner)
                {
                    // In the designer the configuration is reread on every pass, so edited arrange
                    // values show up.
                    _TemplateConfiguration = TemplateConfiguration;
                    _SceneOffsetFactor = _TemplateConfiguration.SceneOffsetFactor;
                    _SceneScalingFactor = _TemplateConfiguration.SceneScalingFactor;
                    _OriginalWidth = Entity.Width * 1.4142135F * _TemplateConfiguration.SceneScalingFactor;
                }
                //
                if (Entity.Template.DrawingLayer != DXEntityTemplate.TypeOfDrawingLayer.Object)
                {
                    // Layers other than Object cover the entity area, then are shifted by Entity.H
                    // on both X and Y.
                    o.Area = Entity.Area;
                    o.Y -= Entity.H;
                    o.X -= Entity.H;
                }
                else
                {

                    // Object-layer sprites keep their own size from the atlas frame, not the
                    // entity's.
                    o.Width = _OriginalWidth;
                    o.Height = _OriginalHeight;

                    var p = DXWorldGrid.ScenePointFromWorldPoint(Entity.BottomRight);
                    p.X += _SceneOffsetFactor.X * _OriginalWidth;
                    p.Y += _SceneOffsetFactor.Y * _OriginalHeight;
                    // Anchors the sprite's bottom center at the scene point of the entity's
                    // BottomRight, plus offsets scaled by sprite size. An offset factor Y of -0.1
                    // with height 120 lifts it by 12.
                    o.BottomCenter = p;

                    if (Entity.H != 0)
                    {
                        o.Y -= Entity.H * 1;
                    }
                }
            }
            else
            {
                // Without isometric perspective the object simply follows the entity area.
                o.Area = Entity.Area;                                
            }
        }
        
        /// <summary>
        /// Skipped in the designer. The pool branch checks Disposed so an entity that is already
        /// gone is not freed again.
        /// </summary>
        void Finish()
        {
            if (DXGame.IsInDesigner)
                return;

            if (_TemplateConfiguration.ActionOnFinish == TActionOnFinish.None)
                return;

            if (_TemplateConfiguration.ActionOnFinish == TActionOnFinish.DisposeEntity)
            {
                Entity.Dispose();
                return;
            }

            if (_TemplateConfiguration.ActionOnFinish == TActionOnFinish.DisposeEntityInPool)
            {
                if (Entity.Disposed == false)
                    DXEntityPool.Free(Entity);
                return;
            }
        }      

        public class TTemplateConfiguration : DXTemplateConfiguration
        {     
            [Category("Resource")]
            public string File {get;set;}

            [Category("Resource")]
            public string Name { get; set; }

            [Category("Resource")]
            [CyvaNex.Serialization.ExcludeFromSerialization]
            [Browsable(false)]
            public DXAtlas Atlas { get; set; }

            [Category("Resource")]
            public TActionOnFinish ActionOnFinish { get; set; }            

            /// <summary>
            /// A field rather than a property, so the X and Y wrappers below can assign its struct
            /// members in place.
            /// </summary>
            [Category("Arrange")]
            [Browsable(false)]
            public PointF SceneOffsetFactor;

            [Category("Arrange")]
            public float SceneOffsetFactorX { get { return SceneOffsetFactor.X; } set { SceneOffsetFactor.X = value; } }
            [Category("Arrange")]
            public float SceneOffsetFactorY { get { return SceneOffsetFactor.Y; } set { SceneOffsetFactor.Y = value; } }

            [Category("Arrange")]
            public float SceneScalingFactor { get; set; }

            /// <summary>
            /// Milliseconds per cycle. It is used as the divisor and modulus in GetFactorFrame, so
            /// it must not be zero.
            /// </summary>
            [Category("Timming")]
            public int Duration { get; set; }

            [Category("Timming")]
            public bool Reverse { get; set; }

            [Category("Timming")]
            public bool BackToBeginning { get; set; }

            [Category("Timming")]
            public bool Loop { get; set; }

            /// <summary>
            /// Null turns fading off. Otherwise it is the frame factor after which opacity starts
            /// to fall.
            /// </summary>
            [Category("Vanish")]
            public float? VanishFactorTime { get; set; }

            public TTemplateConfiguration()
            {
                SceneScalingFactor = 1;
                Duration = 1000;
                Reverse = false;
                BackToBeginning = false;
                Loop = true;
                ActionOnFinish = TActionOnFinish.None;
            }

            /// <summary>
            /// Without looping, a time past Duration holds the last frame, or 0 when reversed or
            /// ping-ponging. Duration 1000 at time 2300: wraps to 300, Reverse gives 700 (0.7), and
            /// BackToBeginning then folds 700 to 300 (0.3). BackToBeginning alone never goes above
            /// 0.5. The designer always loops.
            /// </summary>
            public float GetFactorFrame(int time)
            {
                bool loop = Loop;
                if (DXGame.IsInDesigner)
                    loop = true;

                if(loop==false && (time >= Duration))
                {
                    return (Reverse || BackToBeginning) ? 0 : 1;
                }

                time %= Duration;

                if(Reverse)
                {
                    time = Duration - time;
                }
                //
                if(BackToBeginning)
                {
                    if (time <= (Duration / 2))
                        time = time;
                    else
                        time = Duration - time;
                }

                return ((float)time) / ((float)Duration);
            }
            /// <summary>
            /// Looping clips never finish; others finish once elapsed time reaches Duration.
            /// </summary>
            public bool IsFinished(int time)
            {
                if (Loop)
                    return false;
                //
                if (BackToBeginning)
                    return time >= Duration;
                //
                return time >= Duration;
            }
        };

        public enum TActionOnFinish
        {
            None,
            DisposeEntity,
            DisposeEntityInPool
        }
    };
};
