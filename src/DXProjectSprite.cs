/*
 * Exposes one named sprite from a texture atlas file. The atlas and its frame list are resolved
 * lazily and cached. Changing the atlas file clears both caches, while changing the sprite name
 * clears only the frames. Without a debugger attached, lookup failures yield null or 0 rather than
 * exceptions. Frame regions are then applied to DXObjects, either once or as an animation clip.
 */
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;
using CyvaNex.Serialization;
namespace CyvaNex
{
    public class DXProjectSprite : DXProjectElement
    {
        DXAtlas _Atlas;
        string _AtlasFileName;
        string _SpriteName;
        List<DXAtlasImageInfo> _Frames;

        [Category("Sprite")]
        public string AtlasFileName{
            get
            {
                return _AtlasFileName;
            }
            set
            {
                // Resetting both caches makes the next read load the new atlas and look the sprite
                // up in it again.
                _AtlasFileName = value;
                _Atlas = null;
                _Frames = null;
            }
        }
        [Category("Sprite")]
        public string SpriteName{
            get
            {
                return _SpriteName;
            }
            set
            {
                _SpriteName = value;
                _Frames = null;
            }
        }
        [ExcludeFromSerialization]
        public DXAtlas Atlas
        {
            get
            {
                // The exception filter rethrows while a debugger is attached; otherwise a failed
                // atlas load is cached as null.
                try
                {
                    if (_Atlas == null)
                    {
                        if (this.AtlasFileName == null)
                            _Atlas = null;
                        else
                            _Atlas = DXAtlas.GetAtlas(this.AtlasFileName);
                    }
                }
                catch when (!DXGame.IsDebuggerAttached)
                {
                    _Atlas                      = null;
                }
                return _Atlas;
            }
        }
        /// <summary>
        /// Null when there is no atlas; otherwise the atlas's frames for SpriteName, cached until
        /// either name changes.
        /// </summary>
        [ExcludeFromSerialization]
        public List<DXAtlasImageInfo> Frames
        {
            get
            {
                try
                {
                    if (_Frames == null)
                    {
                        if (this.Atlas == null)
                            _Frames = null;
                        else
                            _Frames = this.Atlas.GetFrames(this.SpriteName);
                    }
                }
                catch when (!DXGame.IsDebuggerAttached)
                {
                    _Frames                     = null;
                }
                return _Frames;
            }
        }
        [ExcludeFromSerialization]
        public int NFrames
        {
            get
            {
                try
                {
                    if (this.Frames == null)
                        return 0;
                    return this.Frames.Count;
                }
                catch when (!DXGame.IsDebuggerAttached)
                {
                    return 0;
                }
            }

        }

        /// <summary>
        /// Falls back to 100x100 when no frames are available; otherwise uses the original area
        /// size of the first frame.
        /// </summary>
        [ExcludeFromSerialization]
        public SizeF DefaultSize
        {
            get
            {
                if (this.Frames == null)
                    return new System.Drawing.SizeF(100, 100);
                return this.Frames[0].OriginalArea.Size;
            }
        }
        

        /// <summary>
        /// Builds an object that shows frame 0 from the atlas's full image and carries an animation
        /// clip that steps through the frames. The timing arguments pass straight to
        /// DXProjectObject_Sprite.GetClip.
        /// </summary>
        public DXObject CreateObject(bool loop = true, bool randomStart = false, int frameTime = 30, int delay = 0)
        {
            var ret                             = new DXObject()
            {
                Size                            = this.DefaultSize,
                Image                           = this.Atlas.FullImage,
                ImageArea                       = this.Frames[0].ImageArea,
                Optimization                    = DXObject.TOptimization.NoRenderNorUpdateSceneObject
            };

            var c                               = DXProjectObject_Sprite.GetClip(this, loop, randomStart, frameTime, false, 0, delay);

            ret.Animation.Clips.Add(c);

            return ret;
        }

        /// <summary>
        /// Points the object at the atlas image and at the given frame's region and area factor.
        /// </summary>
        public void SetImageFor(DXObject o, int nFrame)
        {
            var frame                           = this.Frames[nFrame];
            o.Image                             = this.Atlas.FullImage;
            o.ImageArea                         = frame.ImageArea;
            o.ImageAreaFactor                   = frame.ImageAreaFactor;
        }
    }
}
