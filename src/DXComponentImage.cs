/*
 * Shows one project gallery image on its entity's scene object. The image, drawing style, blend
 * mode, soft border and tile size come from the shared template configuration, and tile scaling
 * and an optional mask image come from the per-instance component configuration. UpdateImage
 * applies both to the scene object cached by the visual base class. It runs when the scene object
 * is created, when the component enters a scene and when configuration changes. The image size
 * also serves as the aspect ratio that the base class uses for sizing.
 */
using CyvaNex.Serialization;
using System.ComponentModel;
using System.Drawing;

namespace CyvaNex
{
    public class DXComponentImage : DXComponentVisual
    {
        public class TTemplateConfiguration : SceneResourceTemplateConfiguration
        {
            [Category("Resource")]
            [TypeConverter(typeof(DXConverter_Image))]
            public ulong? IDImage { get; set; }

            [ExcludeFromSerialization]
            [Category("Resource")]
            [Browsable(false)]
            public DXProjectImage ProjectImage
            {
                // Resolved from the current project's gallery on each read instead of being
                // cached; the setter stores only the ID.
                get { return IDImage == null ? null : DXProject.Current.ImageGalleryFromID((ulong)IDImage); }
                set { IDImage = value.ID; }
            }

            [Category("Drawing")]
            public DXObjectState.TImageStyle Style { get; set; }

            [Category("Drawing")]
            public DXObject.TBlendMode BlendMode { get; set; }

            [Category("Drawing")]
            public DXObject.TSoftBorderFilter SoftBorderFilter { get; set; }

            [Category("Drawing")]
            public SizeF TileSize { get; set; }

            public TTemplateConfiguration()
            {
                // Defaults: stretched, normal blending, no soft border and a unit tile size.
                Style = DXObjectState.TImageStyle.Stretch;
                BlendMode = DXObject.TBlendMode.Normal;
                SoftBorderFilter = DXObject.TSoftBorderFilter.None;
                TileSize = new SizeF(1, 1);
            }
        }        

        public class TComponentConfiguration : DXComponentConfiguration
        {
            [Category("Drawing")]
            public float TileScaling { get; set; }

            [Category("Resource")]
            [TypeConverter(typeof(DXConverter_Image))]
            public ulong? IDMaskImage { get; set; }

            [ExcludeFromSerialization]
            [Category("Resource")]
            [Browsable(false)]
            public DXProjectImage MaskImage
            {
                get { return IDMaskImage == null ? null : DXProject.Current.ImageGalleryFromID((ulong)IDMaskImage); }
                set { IDMaskImage = value.ID; }
            }

            public TComponentConfiguration()
            {
                // A factor of 1 keeps the template's tile size.
                TileScaling = 1;
            }
        }

        [ExcludeFromSerialization]
        [Browsable(false)]
        public TTemplateConfiguration TemplateConfiguration
        {
            get { return base.TemplateConfiguration as TTemplateConfiguration; }
        }

        protected override void OnEntityAttached()
        {
            base.OnEntityAttached();
        }

        protected internal override void OnCreateSceneObject(DXObjectState defaultState)
        {
            // The base call caches _SceneObject and sizes it, and UpdateImage relies on that
            // cached object.
            base.OnCreateSceneObject(defaultState);
            UpdateImage();
        }

        protected internal override void OnSceneAdded()
        {
            base.OnSceneAdded();
            UpdateImage();
        }        

        private void UpdateImage()
        {
            TTemplateConfiguration tc = TemplateConfiguration;
            TComponentConfiguration cc = ComponentConfiguration as TComponentConfiguration;

            // Without a resolved image nothing is applied, neither blend mode nor mask.
            if (tc.ProjectImage == null) { return; }

            tc.ProjectImage.SetImageFor(_SceneObject);

            _SceneObject.BlendMode = tc.BlendMode;
            _SceneObject.State.ImageStyle = tc.Style;

            _SceneObject.TileSize = tc.TileSize.Scale(cc.TileScaling);

            _SceneObject.SoftBorderFilter = tc.SoftBorderFilter;

            // In the designer the mask is always synced, so removing it clears the scene object's
            // mask; at run time a missing mask leaves any mask the scene object already has.
            if (DXGame.IsInDesigner)
            {
                _SceneObject.MaskImage = cc.MaskImage != null ? cc.MaskImage.Image : null;
            }
            else
            {
                if (cc.MaskImage != null) { _SceneObject.MaskImage = cc.MaskImage.Image; }
            }
        }

        protected internal override void OnConfigurationChanged()
        {
            base.OnConfigurationChanged();
            
            UpdateImage();
        }

        public override DXImage GetGalleryImage()
        { 
            try
            {
                DXProjectImage pin = TemplateConfiguration.ProjectImage;
                if (pin == null) { return DXImage.Empty; }
                return pin.Image;
            }
            catch when (!DXGame.IsDebuggerAttached)
            {
                return DXImage.Empty;
            }
        }

        public override SizeF? GetAspectRatio()
        {
            try
            {
                // Null when there is no template configuration or no image, which the base class
                // treats as a 1:1 ratio.
                return TemplateConfiguration?.ProjectImage?.Size;
            }
            catch when (!DXGame.IsDebuggerAttached)
            {
                return new SizeF(1, 1);
            }
        }

        public override string Name
        {
            get
            {
                // Gives "Image - " plus the gallery name, or "Image - (Empty)" when no image
                // resolves.
                if (TemplateConfiguration != null && TemplateConfiguration.ProjectImage != null)
                {
                    return "Image - " + TemplateConfiguration.ProjectImage.Name;
                }
                return "Image - (Empty)";
            }
        }
    }
}
