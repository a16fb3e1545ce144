/*
 * Copies color, blend, layout and shader settings from the template configuration onto the
 * entity's scene object. It then adds per-entity random variation to hue, contrast, saturation and
 * brightness, drawn from a DXRandom seeded with the entity ID. The style is applied when the scene
 * object is created, when the entity joins the scene and when the configuration changes.
 */
using System.Linq;
using System.Drawing;
using System.ComponentModel;

namespace CyvaNex
{
    public class DXComponentDefaultVisualState : DXComponent
    {      
        [CyvaNex.Serialization.ExcludeFromSerialization]
        [Browsable(false)]
        public TTemplateConfiguration TemplateConfiguration
        {
            get { return base.TemplateConfiguration as TTemplateConfiguration; }
        }

        protected override void OnEntityAttached()
        {
            base.OnEntityAttached();
        }
       
        /// <summary>
        /// Fixed order value of 100 for this component.
        /// </summary>
        public override int Order
        {
            get { return 100; }
        }
        protected override internal void OnCreateSceneObject(DXObjectState state)
        {
            ApplyStyle(Entity.SceneObject);
        }
        /// <summary>
        /// Each configured property is reset from the configuration before the random offsets are
        /// added. Repeated calls therefore add onto the configured values, not onto earlier random
        /// results.
        /// </summary>
        public void ApplyStyle(DXObject o)
        {
            var conf = TemplateConfiguration;

            o.Contrast = conf.Contrast;
            o.Brightness = conf.Brightness;
            o.Saturation = conf.Saturation;
            o.HueRotation = conf.HueRotation;
            o.ColorHue = conf.ColorHue;
            o.BlendMode = conf.BlendMode;
            o.Opacity = conf.Opacity;
            o.ImageStyle = conf.ImageStyle;
            o.TileSize = conf.TileSize;
            o.TileOffset = conf.TileOffset;
            o.ShaderEffect = conf.ShaderEffect;
            //

            DXRandom random = new DXRandom((int)Entity.ID);

            // Width is the lower bound and Height the upper bound of the hue offset. A Size of
            // (-10, 10) adds between -10 and 10. A Size of (0, 0) is empty and skips it.
            if (conf.RandomHueRotation.IsEmpty == false)
            {
                o.HueRotation += random.NextFloat(conf.RandomHueRotation.Width, conf.RandomHueRotation.Height);
            }
            //
            if (conf.RandomContrast != 0)
            {
                // A symmetric range around the configured value. With the default contrast of 1
                // and RandomContrast 0.2, the result lies between 0.8 and 1.2. Zero disables it;
                // the same pattern follows for saturation and brightness.
                o.Contrast += random.NextFloat(-conf.RandomContrast, conf.RandomContrast);
            }
            if (conf.RandomSaturation != 0)
            {
                o.Saturation += random.NextFloat(-conf.RandomSaturation, conf.RandomSaturation);
            }
            if (conf.RandomBrightness != 0)
            {
                o.Brightness += random.NextFloat(-conf.RandomBrightness, conf.RandomBrightness);
            }
        }

        void Entity_EventOnUpdateSceneObjectParallel()
        {
            // Reapplies the full style to the entity's current scene object.
            var o = Entity.SceneObject;
            //
            ApplyStyle(o);
        }

        protected override internal void OnConfigurationChanged()
        {
            ApplyStyle(Entity.SceneObject);
        }

        protected override internal void OnSceneAdded()
        {
            ApplyStyle(Entity.SceneObject);
        }

        public class TTemplateConfiguration : DXTemplateConfiguration
        {
            [Category("Color")]
            public int HueRotation { get; set; }

            [Category("Color")]
            public Color ColorHue { get; set; }

            [Category("Color")]
            public float Brightness { get; set; }

            [Category("Color")]
            public float Contrast { get; set; }

            [Category("Color")]
            public float Opacity { get; set; }

            [Category("Color")]
            public float Saturation { get; set; }

            [Category("Color")]
            public float RandomSaturation { get; set; }

            [Category("Color")]
            public float RandomContrast { get; set; }
            
            [Category("Color")]
            public float RandomBrightness { get; set; }

            /// <summary>
            /// Width and Height are the minimum and maximum of the random hue offset, not a size.
            /// </summary>
            [Category("Color")]
            public Size RandomHueRotation { get; set; }

            [Category("Blending")]
            public DXObject.TBlendMode BlendMode { get; set; }

            [Category("Layout")]
            public DXObjectState.TImageStyle ImageStyle { get; set; }

            [Category("Layout")]
            public SizeF TileSize { get; set; }

            [Category("Layout")]
            public PointF TileOffset { get; set; }  

            /// <summary>
            /// RefreshProperties.All makes a property grid reload all properties after a change, so
            /// ShaderEffect reflects the new type.
            /// </summary>
            [Category("Shader Effect")]
            [RefreshProperties(RefreshProperties.All)]
            public DXTypeOfShaderEffect TypeOfShaderEffect
            {
                get { return _TypeOfShaderEffect; }
                set
                {
                    // None drops the effect. Another type creates a new effect only if there is
                    // none or it is of a different type, so existing settings of the same type are
                    // kept.
                    if (_TypeOfShaderEffect == value)
                        return;
                    //
                    _TypeOfShaderEffect = value;
                    //
                    if(_TypeOfShaderEffect==DXTypeOfShaderEffect.None)
                    {
                        _ShaderEffect = null;
                        return;
                    }
                    //
                    if(_ShaderEffect == null || _ShaderEffect.TypeOfShaderEffect != _TypeOfShaderEffect)
                    {
                        _ShaderEffect = DXShaderEffect.New(_TypeOfShaderEffect);
                    }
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
                    // A direct assignment leaves TypeOfShaderEffect unchanged.
                    _ShaderEffect = value;
                }
            }

            DXTypeOfShaderEffect _TypeOfShaderEffect;
            DXShaderEffect _ShaderEffect;

            /// <summary>
            /// Neutral defaults: full opacity, unit brightness, saturation and contrast, no hue
            /// rotation, white tint, stretched image.
            /// </summary>
            public TTemplateConfiguration()
            {
                Opacity = 1f;
                Brightness = 1f;
                Saturation = 1f;
                Contrast = 1f;
                ColorHue = Color.White;
                HueRotation = 0;

                BlendMode = DXObject.TBlendMode.Normal;
                ImageStyle = DXObjectState.TImageStyle.Stretch;
                TileSize = new SizeF(100, 100);
            }
        }
    }
};
