/*
 * Holds an animation clip as a time-keyed sorted list of frames and an ID-keyed list of objects,
 * where each frame stores the per-object instance states set at that time. To read an object at a
 * given time, the clip finds the key frames around that time and interpolates between their
 * states. Editing methods shift, copy and prune frames, and keep Z order and frame instances in
 * line with the object list. Objects may themselves be nested clips, so duration, sound and GIF
 * usage, and the gallery image all recurse into them. Two helpers map an object's first-frame area
 * into a scene, measured against a reference object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Drawing;
using System.ComponentModel;

namespace CyvaNex
{
    public class DXProjectClip : DXProjectElement
    {
        public Color BackgroundColor{get;set;}

        public Size    Size{get;set;}

        /// <summary>
        /// Keys are times in the same units as Duration. Duration calls Max over these keys, which
        /// throws on an empty list, so at least one frame must stay present.
        /// </summary>
        [Browsable(false)]
        public SortedList<int, DXProjectFrame> Frames{get;set;}

        /// <summary>
        /// Keyed by object ID; each frame's ObjectInstances uses the same IDs, and
        /// RemoveObjectInstancesNotUsed keeps the two in step.
        /// </summary>
        [Browsable(false)]
        public SortedList<ulong, DXProjectObject> Objects { get; set; }

        [Category("Duration and Timming")]
        public int?    MaxDuration{get;set;}

        
        [Category("Duration and Timming")]
        public int     Duration
        {
            get
            {
                int duration                = Frames.Keys.Max();

                foreach(DXProjectObject_Clip po in Objects.Values.OfType<DXProjectObject_Clip>())
                    duration                = Math.Max(duration, GetStartingTimeForObject(po) + po.Clip.Duration);

                return duration;
            }
        }

        [Category("Duration and Timming")]
        public int     StartingTime{get;set;}

        public TTypeOfClip TypeOfClip { get; set; }
        [Category("Sound"), TypeConverter(typeof(DXConverter_Sound))]
        public string    Sound{get;set;}
        [Category("Sound")]
        public bool       SoundLoop{get;set;}
        [Category("Sound")]
        public bool       Sound3D { get; set; }
        public bool IsKeyFrame(int time){
            return Frames.ContainsKey(time);
        }

        /// <summary>
        /// Uses the numeric ID cast to int, so two clips with the same ID hash alike.
        /// </summary>
        public override int GetHashCode()
        {
 	         return (int)ID;
        }
        /// <summary>
        /// Acts as a one-shot scale command rather than a stored value. The getter always reports
        /// 1, so each value set is a factor relative to the current size: setting 2 twice enlarges
        /// by 4. Setting 1, or any value below 0 or above 100, changes nothing. Otherwise the
        /// factor scales every non-null instance state in every frame, and then the clip Size.
        /// </summary>
        [Category("Special"), Serialization.ExcludeFromSerialization]
        public float Scale_Interface
        {
            get
            {
                return 1;
            }
            set
            {
                if (value == 1)
                    return;
                if (value < 0)
                    return;
                if (value > 100)
                    return;
                foreach(DXProjectFrame pf in this.Frames.Values)
                {
                    foreach(DXProjectObjectInstance poi in pf.ObjectInstances.Values)
                    {
                        if (poi.State != null)
                            poi.State.Scale(value);
                    }
                }
                this.Size = DXHelper_Size.Scale(this.Size, value);
            }
        }

        /// <summary>
        /// Seeds a key frame at time 0 so that Duration and first-frame lookups always find a key.
        /// The clip starts at 960x540 on white, named with a fresh GUID string.
        /// </summary>
        public DXProjectClip(){
            BackgroundColor  = Color.White;
            Frames          = new SortedList<int, DXProjectFrame>();
            Frames.Add(0, new DXProjectFrame());
            Size            = new Size(960, 540);
            Objects         = new SortedList<ulong, DXProjectObject>();
            TypeOfClip      = TTypeOfClip.Animation;
            Name            = DXGuid.New().ToString();
        }

        /// <summary>
        /// Returns the first object with that exact name, searched in ascending ID order, or null
        /// when none matches.
        /// </summary>
        public DXProjectObject ObjectByName(string name)
        {
            return this.Objects.Values.FirstOrDefault(o => o.Name == name);
        }
        /// <summary>
        /// Builds the object's state at a time. It finds the nearest key frame holding the object
        /// at or before the time, and the nearest one at or after it, then interpolates their
        /// states by the fraction of the gap already passed. The animation mode is taken from the
        /// earlier key. Null is returned for a null object or one not in this clip.
        /// </summary>
        public DXProjectObjectInstance GetObjectInstance(DXProjectObject po, int time){
            if (po == null)
                return null;
            if (!this.Objects.ContainsKey(po.ID))
                return null;
            // Wraps only times past the end: with Duration 300, time 350 becomes 50, while time
            // 300 itself stays 300.
            if (time > Duration && Duration > 0)
                time                            %= Duration;

            var ret                             = new DXProjectObjectInstance();

            var keysWithIt                      = from f in this.Frames 
                                                  where f.Value.ObjectInstances.ContainsKey(po.ID) 
                                                  select f;

            if (time < 0)
                time                            = 0;

            // With no key frame holding the object, the result is a new instance whose State was
            // never assigned.
            if (keysWithIt.Count() == 0)
                return ret;
            // Before the object's first key frame, use its state at that first key frame; this
            // recursion ends because that time is itself a key frame holding the object.
            if (keysWithIt.Select(f => f.Key).Where(t => t <= time).Count() == 0)
                return GetObjectInstance(po, keysWithIt.Select(f => f.Key).Min());

            // After the checks above, at least one key holding the object lies at or before time.
            int keyBeging                       = keysWithIt.Select(f => f.Key).Where(t => t <= time).Max();
            int keyNext                         = keyBeging;

            // When time is past the last key holding the object, no later key exists, so keyNext
            // stays equal to keyBeging and the last state is held.
            var keyAfter                        = keysWithIt.Select(f => f.Key).Where(t => t >= time).ToList();
            if (keyAfter.Count > 0)
                keyNext                         = keyAfter.Min();

            var oiBegin                         = this.Frames[keyBeging].ObjectInstances[po.ID];
            var oiNext                          = this.Frames[keyNext].ObjectInstances[po.ID];

            ret.AnimationMode                   = oiBegin.AnimationMode;

            // With keys 100 and 200 and time 150, progress is 0.5. When time sits exactly on a
            // key, or past the last one, both keys match and progress is 0.
            var progress                        = keyBeging == keyNext ? 0 : ((float)time - keyBeging) / (keyNext - keyBeging);
            ret.State                           = DXHelper_Interpolator.Interpolate(oiBegin.State, oiNext.State, progress);
            
            return ret;
        }

        /// <summary>
        /// Inserts room for one frame after the given time by moving every key later than it up by
        /// 100. For example, keys 0, 100, 200 with time 100 become 0, 100, 300. A new list is
        /// built, so the Frames property is replaced, not edited in place.
        /// </summary>
        public void CreateNormalFrame(int time){
            SortedList<int, DXProjectFrame> framesNewList   = new SortedList<int, DXProjectFrame>();
            foreach (KeyValuePair<int, DXProjectFrame> p in this.Frames)
                if (p.Key <= time)
                    framesNewList.Add(p.Key, p.Value);
                else
                    framesNewList.Add(p.Key + 100, p.Value);
            this.Frames                                     = framesNewList;
        }
        /// <summary>
        /// Moves every key at or after the given time down by 100, so keys 0, 100, 300 with time
        /// 200 become 0, 100, 200.
        /// </summary>
        public void RemoveNormalFrame(int time){
            SortedList<int, DXProjectFrame> framesNewList   = new SortedList<int, DXProjectFrame>();
            foreach (KeyValuePair<int, DXProjectFrame> p in this.Frames)
                if (p.Key < time)
                    framesNewList.Add(p.Key, p.Value);
                else
                    framesNewList.Add(p.Key - 100, p.Value);
            this.Frames                                     = framesNewList;
        }
        /// <summary>
        /// Makes the destination a fresh frame, created or replacing what was there, then gives it
        /// the origin's acceleration and a Clone of each origin instance under the same object ID.
        /// </summary>
        public void CopyKeyFrame(int timeOrigin, int timeDestiny){
            if (!this.IsKeyFrame(timeDestiny))
                    this.Frames.Add(timeDestiny, new DXProjectFrame());
            else
                this.Frames[timeDestiny]                    = new DXProjectFrame();

            this.Frames[timeDestiny].Aceleration            = Frames[timeOrigin].Aceleration;
            foreach (KeyValuePair<ulong, DXProjectObjectInstance> p in this.Frames[timeOrigin].ObjectInstances)
                this.Frames[timeDestiny].ObjectInstances.Add(p.Key, (DXProjectObjectInstance)p.Value.Clone());              
        }
        /// <summary>
        /// Strips trailing digits, then tries suffixes 1, 2, 3 and so on until no object has that
        /// name. For example, "Box12" becomes "Box"; if "Box1" is taken, the result is "Box2".
        /// </summary>
        public string GenerateNameForObject(string baseName){
            int n       = 0;
            baseName    = baseName.TrimEnd(new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
            string name;
            do
            {
                n++;
                name    = baseName + n.ToString(); 
            } while (ObjectByName(name) != null);
            return name;
        }

        #region Z Order


        /// <summary>
        /// Swaps the object with its neighbour one step above in Z order, then renumbers every
        /// object's PositionZ to its list index 0..n-1. The object already on top is left as it is.
        /// </summary>
        public void MoveUpObject(DXProjectObject po)
        {
            if (!this.Objects.ContainsKey(po.ID))
                return;
            // OrderBy is stable, so objects with equal PositionZ keep their ascending-ID order,
            // and renumbering turns such ties into distinct values.
            var order                               = Objects.OrderBy(o => o.Value.PositionZ).Select(o => o.Key).ToList();
            int zOld                                = order.IndexOf(po.ID);
            if(zOld == this.Objects.Count - 1)
                return;
            order.RemoveAt(zOld);
            order.Insert(zOld + 1, po.ID);
            foreach(DXProjectObject po2 in this.Objects.Values)
                po2.PositionZ                       = order.IndexOf(po2.ID);
        }

        /// <summary>
        /// The mirror of MoveUpObject: swaps one step down and renumbers all PositionZ from 0. The
        /// bottom object is left as it is.
        /// </summary>
        public void MoveDownObject(DXProjectObject po)
        {
            if (!this.Objects.ContainsKey(po.ID))
                return;
            var order                               = Objects.OrderBy(o => o.Value.PositionZ).Select(o => o.Key).ToList();
            int zOld                                = order.IndexOf(po.ID);
            if (zOld         == 0)
                return;
            order.RemoveAt(zOld);
            order.Insert(zOld - 1, po.ID);
            foreach (DXProjectObject po2 in this.Objects.Values)
                po2.PositionZ                       = order.IndexOf(po2.ID);
        }

        #endregion

        #region StartingTimeObjectOf.

        /// <summary>
        /// Returns the earliest key frame time where the object has an instance whose animation
        /// mode is not Disabled, or 0 when there is none. The default pair from FirstOrDefault has
        /// a null Value, and that marks the no-match case.
        /// </summary>
        public int GetStartingTimeForObject(DXProjectObject poChild){
            var item = Frames.FirstOrDefault(f => f.Value.ObjectInstances.ContainsKey(poChild.ID) && (!(f.Value.ObjectInstances[poChild.ID].AnimationMode == DXProjectObjectInstance.TypeOfAnimationMode.Disabled)));
            if (item.Value == null)
                return 0;
            return item.Key;
        }

        #endregion



        #region GetDXObject

        /// <summary>
        /// Both overloads hand the clip to Project.GetDXObjectFromClip, one with a target size and
        /// one with a scale factor, at the given time.
        /// </summary>
        public DXObject_ProjectClip GetDXObject(SizeF? size = null, int time = 0)
        {
            return Project.GetDXObjectFromClip(this, size, time);
        }

        public DXObject_ProjectClip GetDXObject(float scale = 1, int time = 0)
        {
            return Project.GetDXObjectFromClip(this, scale, time);
        }

        #endregion

        #region Usage

        /// <summary>
        /// Sound names set on this clip's frames, joined with those of nested clips, searched
        /// recursively; each name appears once.
        /// </summary>
        public IEnumerable<string> SoundsUsed
        {
            get
            {
                return (from f in Frames where f.Value.Sound != null select f.Value.Sound).Union(Objects.Values.OfType<DXProjectObject_Clip>().SelectMany(o => o.Clip.SoundsUsed)).Distinct();
            }
        }
        /// <summary>
        /// GIFs used directly by GIF objects, plus those inside nested clips, searched recursively,
        /// with duplicates removed.
        /// </summary>
        public IEnumerable<DXProjectGIF> GIFsUsed
        {
            get
            {
                return Objects.Values.OfType<DXProjectObject_GIF>().Select(o => o.GIF).Union(Objects.Values.OfType<DXProjectObject_Clip>().SelectMany(o => o.Clip.GIFsUsed)).Distinct();
            }
        }
        /// <summary>
        /// After the object is dropped, every frame's instances are pruned, so no instance keeps
        /// pointing at the removed ID.
        /// </summary>
        public void RemoveObject(DXProjectObject po)
        {
            this.Objects.Remove(po.ID);
            RemoveObjectInstancesNotUsed();
        }
        public void RemoveObjectInstancesNotUsed(){

            foreach(var fp in this.Frames){
                // Iterates over a copy so entries can be removed from the live collection during
                // the loop.
                foreach(var fpoi in fp.Value.ObjectInstances.ToList())
                    if (!this.Objects.ContainsKey(fpoi.Key))
                        fp.Value.ObjectInstances.Remove(fpoi.Key);
            }
        }

        #endregion

        #region Galery Image

        public bool HasCamera
        {
            get
            {
                return Objects.Any(o => o.Value.IsCamera);
            }
        }

        #endregion

        /// <summary>
        /// Chooses a thumbnail in priority order. First an image object whose name contains
        /// "IMAGE", then an image with Normal blend, then any image. After that comes the first
        /// GIF's first frame, then the first nested clip's own gallery image, searched recursively.
        /// The empty image is the last resort. Each search follows ascending object ID.
        /// </summary>
        [XmlIgnore, Browsable(false)]
        public DXImage GalleryImage
        {
            get
            {
                var it = Objects.Values.OfType<DXProjectObject_Image>().FirstOrDefault(o => o.Name != null && o.Name.Contains("IMAGE"));
                if (it != null)
                    return it.Image;
                it = Objects.Values.OfType<DXProjectObject_Image>().FirstOrDefault(o => o.BlendMode == DXObject.TBlendMode.Normal);
                if (it != null)
                    return it.Image;
                it = Objects.Values.OfType<DXProjectObject_Image>().FirstOrDefault();
                if (it != null)
                    return it.Image;
                var git = Objects.Values.OfType<DXProjectObject_GIF>().FirstOrDefault();
                if (git != null)
                    return (DXImage)git.GIF.Image;
                var clip= Objects.Values.OfType<DXProjectObject_Clip>().FirstOrDefault();
                if (clip != null)
                    return clip.Clip.GalleryImage;
                return (DXImage)DXHelper_Image.EmptyImage;
            }
        }

        /// <summary>
        /// Maps the cloned object's area in the first key frame (lowest time) into scene
        /// coordinates, scaled by how the reference object's clip area maps to its scene area.
        /// Example: reference at X 100 width 50 and clone at X 80 width 20, with the reference
        /// shown at X 300 width 100. The factor is 2, so the result has width 40 and X = 300 - (100
        /// - 80) * 2 = 260. Throws when either name is not in the clip.
        /// </summary>
        public RectangleF GetAreaProportionaTo(string idObjectToClone, string idReferenceObject, RectangleF referencedObjectAreaInScene, bool fliped = false)
        {
            var oCloned                                 = ObjectByName(idObjectToClone);
            if (oCloned == null)
                throw new Exception("The object: '" + idObjectToClone + "' is not in the clip " + this.Name + ".");

            var oReference                              = ObjectByName(idReferenceObject);
            if (oReference == null)
                throw new Exception("The object: '" + idReferenceObject + "' is not in the clip " + this.Name + ".");

            var frameBegin                              = Frames.Values[0];
            var oiRef                                   = frameBegin.ObjectInstances[oReference.ID];
            var oiCloned                                = frameBegin.ObjectInstances[oCloned.ID];

            var ret                                     = oiCloned.State.Area;
            ret.Width                                   *= referencedObjectAreaInScene.Width / oiRef.State.Width;
            ret.Height                                  *= referencedObjectAreaInScene.Height / oiRef.State.Height;

            ret.X                                       = referencedObjectAreaInScene.X - (oiRef.State.X - oiCloned.State.X) * referencedObjectAreaInScene.Width  / oiRef.State.Width;
            ret.Y                                       = referencedObjectAreaInScene.Y - (oiRef.State.Y - oiCloned.State.Y) * referencedObjectAreaInScene.Height / oiRef.State.Height;
            // Mirrors the result about the reference's scene X. In the example, the centre 280
            // lies 20 left of 300, so X moves by 40 to 300, putting the centre at 320.
            if (fliped)
                ret.X -= 2.0f * (ret.X + ret.Width / 2.0f - referencedObjectAreaInScene.X);
            return ret;
        }

        /// <summary>
        /// Same mapping as GetAreaProportionaTo, but applied to a new DXObject built from the
        /// object at time 0, with no flip option. The object's own position and size are used in
        /// place of a stored first-frame area.
        /// </summary>
        public DXObject CloneObjectProportionalTo(string idObjectToClone, string idReferenceObject, DXObject oReferenceInScene)
        {
            var oCloned                                 = ObjectByName(idObjectToClone);
            if(oCloned == null)
                throw new Exception("The object: '" + idObjectToClone + "' is not in the clip " + this.Name + ".");

            var oReference                              = ObjectByName(idReferenceObject);
            if(oReference == null)
                throw new Exception("The object: '" + idReferenceObject + "' is not in the clip " + this.Name + ".");
            
            var oiRef                                   = Frames.Values[0].ObjectInstances[oReference.ID];
                        
            var oCloneInScene                           = oCloned.CreateDXObject(this, 0);


            oCloneInScene.Width                         *= oReferenceInScene.Width / oiRef.State.Width;
            oCloneInScene.Height                        *= oReferenceInScene.Height / oiRef.State.Height;
            oCloneInScene.X                             = oReferenceInScene.X - (oiRef.State.X - oCloneInScene.X) * oReferenceInScene.Width  / oiRef.State.Width;
            oCloneInScene.Y                             = oReferenceInScene.Y - (oiRef.State.Y - oCloneInScene.Y) * oReferenceInScene.Height / oiRef.State.Height;
            return oCloneInScene;
        }

        public enum TTypeOfClip
        {
            Animation,
            Interface,
            Scene
        }
    }
}
