/*
 * Shows a project clip as the entity's scene object and runs its script. OnCreateSceneObject
 * starts from the template clip and may swap in a randomly picked clip whose name starts with
 * RandomClipName, or the clip named by IDSpecificClip. It builds the clip object with a random
 * starting time and replaces the entity's scene object with it. The script starts at the next
 * frame start after scene add when AutoStart is set. It restarts after area or configuration
 * changes through the _StartScript flag, which the scene-object update consumes. The nullable
 * Clip* properties override the matching template values when set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.ComponentModel;

namespace CyvaNex
{
    public class DXComponentClip : DXComponentVisual
    {
        [CyvaNex.Serialization.ExcludeFromSerialization]
        [Browsable(false)]
        public TTemplateConfiguration TemplateConfiguration
        {
            get { return base.TemplateConfiguration as TTemplateConfiguration; }
        }

        [Category("Clip Properties")]
        public int? ClipStartingTime { get; set; } = null;

        [Category("Clip Properties")]
        public int? ClipDelay { get; set; } = null;

        [Category("Clip Properties")]
        public float? ClipSpeed { get; set; } = null;

        [Category("Clip Properties")]
        public float? ClipTileParametersScaling { get; set; } = null;

        [Category("Clip Properties")]
        [TypeConverter(typeof(DXConverter_CLIP))]
        public ulong? IDSpecificClip { get; set; } 

        public override string Name
        {
            get
            {                
                if(TemplateConfiguration.ProjectClip != null)
                {
                    return "Clip - " + TemplateConfiguration.ProjectClip.Name;
                }
                return "Clip - (Empty)";
            }
        }

        /// <summary>
        /// Null whenever the scene object is not a project clip, for instance when no clip was
        /// configured.
        /// </summary>
        DXObject_ProjectClip OClip
        {
            get { return Entity.SceneObject as DXObject_ProjectClip; }
        }

        /// <summary>
        /// Picked once at creation and reused by every later StartScript call.
        /// </summary>
        int _StartingTime = 0;
        /// <summary>
        /// Restart request set by area or configuration changes. It is consumed in the scene-object
        /// update.
        /// </summary>
        bool _StartScript = false;
        
        protected override void OnEntityAttached()
        {
            base.OnEntityAttached();
            Entity.EventOnUpdateSceneObject += Entity_EventOnUpdateSceneObject;
        }
       
        void Entity_EventOnUpdateSceneObject()
        {
            // The flag is cleared even when there is no script, so such a request is dropped
            // rather than retried.
            if (_StartScript)
            {
                if (OClip?.CurrentScript != null)
                    StartScript();
                _StartScript = false;
            }
        }
        protected override internal void OnCreateSceneObject(DXObjectState defaultState)
        {
            base.OnCreateSceneObject(defaultState);

            // The base scene object. Only its area is carried over to the clip object that
            // replaces it.
            DXObject o = Entity.SceneObject;

            var template = Entity.Template;
            var conf = TemplateConfiguration;

            DXProjectClip cp = TemplateConfiguration.ProjectClip;

            // Without a template clip the base object stays. The random and IDSpecificClip choices
            // below are then never reached.
            if (cp == null)
                return;
            //
            var randomMode = TemplateConfiguration.RandomMode;
            if(randomMode != TRandomMode.None)
            {
                string randomName = TemplateConfiguration.RandomClipName;

                if(string.IsNullOrEmpty(randomName) == false)
                {
                    // Candidates share the entity template's category and start with the given
                    // name prefix.
                    List<DXProjectClip> sources = DXProject.Current.Clips.Values.Where(i => i.Category == Entity.Template.Category && i.Name.StartsWith(randomName)).ToList();
                    
                    if(sources.Count > 0)
                    {
                        int hash = 0;

                        if (randomMode == TRandomMode.Random)
                        {
                            hash = Entity.HashCode;
                        }
                        else
                        if (randomMode == TRandomMode.GridOneCell)
                        {
                            // Grid modes make neighbouring cells pick predictably. With 4
                            // candidates, cell (3,5) gives 3 + 5 × 2 = 13, and 13 % 4 = 1, so
                            // sources[1]. The two-, three- and four-cell modes group cells by
                            // integer division, so a 2×2, 3×3 or 4×4 block shares one pick.
                            hash = Entity.CellX + Entity.CellY * (sources.Count / 2);
                        }
                        else
                        if (randomMode == TRandomMode.GridTwoCells)
                        {
                            hash = Entity.CellX / 2 + Entity.CellY / 2;
                        }
                        else
                        if (randomMode == TRandomMode.GridThreeCells)
                        {
                            hash = Entity.CellX / 3 + Entity.CellY / 3;
                        }
                        else
                        if (randomMode == TRandomMode.GridFourCells)
                        {
                            hash = Entity.CellX / 4 + Entity.CellY / 4;
                        }
                        //
                        hash = hash % sources.Count;
                        cp = sources[hash];
                    }
                }
            }
            //
            if (IDSpecificClip.HasValue)
            {
                cp = DXProject.Current.ClipFromID(IDSpecificClip.Value);
            }
            //
            _StartingTime = DXRandom.Global.Next(0, TemplateConfiguration.RandomStartingTime);
            DXObject_ProjectClip op = cp.GetDXObject(1.0f, _StartingTime);
            op.ResizeTileParameters = conf.AutoResizeTileParameters;
            op.TileParametersScaling = ClipTileParametersScaling.HasValue ? ClipTileParametersScaling.Value : conf.ClipTileParametersScaling;

            if (defaultState != null)            
            {
                op.State = defaultState;
            }

            // The new object takes over the area of the object it replaces.
            op.Area = o.Area;

            // After this swap, OClip resolves to the clip object.
            Entity.SceneObject = op;
        }
        protected override internal void OnSceneAdded()
        {
            // Started at the next frame start rather than inside scene add.
            if(TemplateConfiguration.AutoStart)
                DXGame.Current.InvokeOnStartFrame(StartScript);
        }        
        public override DXImage GetGalleryImage()
        {
            return TemplateConfiguration.ProjectClip?.GalleryImage;
        }
        /// <summary>
        /// Ends any running script, reapplies tile settings that may have changed, then restarts
        /// with the per-instance overrides or the template values.
        /// </summary>
        public void StartScript()
        {
            if (OClip == null)
                return;
            //
            OClip.FinishScript();
            //
            var conf = TemplateConfiguration;
            OClip.ResizeTileParameters = conf.AutoResizeTileParameters;
            OClip.TileParametersScaling = ClipTileParametersScaling.HasValue ? ClipTileParametersScaling.Value : conf.ClipTileParametersScaling;
            //
            OClip.StartScript((ClipDelay.HasValue ? ClipDelay.Value : conf.Delay), conf.Loop, (ClipSpeed.HasValue ? ClipSpeed.Value : conf.Speed), false, (ClipStartingTime.HasValue ? ClipStartingTime.Value : _StartingTime));
        }
        
        /// <summary>
        /// Uses the clip's pixel size; null when no template clip is set.
        /// </summary>
        public override SizeF? GetAspectRatio()
        {
            Size? sc = TemplateConfiguration.ProjectClip?.Size;
            if (sc.HasValue == false)
                return null;
            //
            return sc.Value;
        }
        protected override void OnUpdateArea()
        {
            // Only flags the restart, which happens on the next scene-object update.
            _StartScript = true;
        }
        protected override internal void OnConfigurationChanged()
        {
            base.OnConfigurationChanged();
            _StartScript = true;
        }
        public class TTemplateConfiguration : SceneResourceTemplateConfiguration
        {
            [Category("Clip")]
            [DefaultValue(true)]
            public bool AutoStart { get; set; }

            [Category("Clip")]
            [DefaultValue(0)]
            public int RandomStartingTime { get; set; } 

            [Category("Clip")]
            [DefaultValue(true)]
            public bool Loop { get; set; }

            [Category("Clip")]
            [DefaultValue(1.0f)]
            public float Speed { get; set; }

            [Category("Clip")]
            [DefaultValue(1.0f)]
            public int Delay { get; set; }                                    

            [Category("Clip")]
            public float ClipTileParametersScaling { get; set; }

            [Category("Clip")]
            public bool AutoResizeTileParameters { get; set; }

            /// <summary>
            /// Serialized clip reference; ProjectClip resolves it through DXProject.Current on each
            /// read.
            /// </summary>
            [Category("Resource")]
            [TypeConverter(typeof(DXConverter_CLIP))]
            public ulong? IDClip { get; set; }

            [Category("Random Clip")]
            public string RandomClipName { get; set; }

            [Category("Random Clip")]
            public TRandomMode RandomMode { get; set; }
            
            [CyvaNex.Serialization.ExcludeFromSerialization]
            [Category("Resource")]
            [Browsable(false)]
            public DXProjectClip ProjectClip
            {
                get
                {
                    if (IDClip.HasValue == false)
                        return null;
                    //
                    return DXProject.Current.ClipFromID(IDClip.Value);
                }
                set
                {
                    IDClip = value.ID;
                }
            }

            public TTemplateConfiguration()
            {
                AutoStart = true;
                Loop = true;
                RandomStartingTime = 0;
                Speed = 1.0f;
                Delay = 0; 
                ClipTileParametersScaling = 1.0f;
                AutoResizeTileParameters = true;
            }
        }  
        
        /// <summary>
        /// Controls how a clip is chosen among the name-prefix candidates.
        /// </summary>
        public enum TRandomMode
        {
            None,
            Random,
            GridOneCell,
            GridTwoCells,
            GridThreeCells,
            GridFourCells
        }
    }
};
