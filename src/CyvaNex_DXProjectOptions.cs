/*
 * Provides a property-grid converter that lets a ulong clip ID be picked from, and shown as, the
 * display names of clips in DXProject.LastLoaded. Also provides the text project object, which
 * builds pooled DXTextObjects from a text template. The converter maps IDs to each clip's ToString
 * and back. The text object shares, clones or replaces its template's renderer before applying
 * per-instance state from the clip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using System.ComponentModel;


namespace CyvaNex
{
    public class DXConverter_CLIP : ReferenceConverter
    {
        public DXConverter_CLIP()
            : base(typeof(ulong))
        {
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return true;
        }
        /// <summary>
        /// Offers every clip key of the last loaded project, sorted by the clip's display string;
        /// because GetStandardValuesExclusive returns true, the grid allows only these choices.
        /// </summary>
        public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            List<ulong> refs = new List<ulong>();

            refs.AddRange(DXProject.LastLoaded.Clips.OrderBy(c => c.Value.ToString()).Select(p => p.Key));

            return new StandardValuesCollection(refs);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return true;
        }
        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            // Shows the clip's display string instead of the raw ID; a null value falls through to
            // the base converter.
            if (value != null) return DXProject.LastLoaded.Clips[(ulong)value].ToString();

            return base.ConvertTo(context, culture, value, destinationType);
        }
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return true;
        }
        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value.GetType() == typeof(string))
            {
                // Matches by display string; when names repeat, the first entry in dictionary
                // order wins. FirstOrDefault returns a default pair with Key 0 when nothing
                // matches, so 0 is treated as no match and the base converter handles the value.
                var kp = DXProject.LastLoaded.Clips.FirstOrDefault(c => c.Value.ToString() == value.ToString());

                if (kp.Key != 0) return kp.Key;
            }

            return base.ConvertFrom(context, culture, value);
        }
    }


    public class DXProjectObject_Text : DXProjectObject
    {
        private DXTypeOfShaderEffect _TypeOfShaderEffect;
        private DXShaderEffect _ShaderEffect;
        private string _Text;

        [ReadOnly(false)]
        [TypeConverter(typeof(DXConverter_TextTemplate))]
        public ulong IDTextTemplate { get; set; }

        [XmlIgnore]
        [Browsable(false)]
        [Category("Text Parameters")]
        public DXProjectTextTemplate TextTemplate
        {
            get
            {
                try
                {
                    return Project.TextTemplates[IDTextTemplate];
                }
                catch
                {
                    return null;
                }
            }
        }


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
                // Same rules as the sprite setter: the same type does nothing, None clears the
                // effect, and another type makes a new effect only if the current one is missing
                // or differs.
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

        [Category("Text Parameters")]
        public string Text
        {
            get
            {
                return _Text;
            }
            set
            {
                // Replaces each two-character sequence of a backslash followed by n with a newline
                // character, so a single-line entered value can carry line breaks.
                _Text = value.Replace("\\n", "\n");
            }
        }

        [Category("Text Parameters")]
        public float FontScale { get; set; }
        [Category("Text Parameters")]
        public ContentAlignment? TextAlign { get; set; }


        public DXProjectObject_Text()
            : base()
        {
            this.BlendMode = DXObject.TBlendMode.Normal;
            this.SoftBorder = DXObject.TSoftBorderFilter.None;
            // A FontScale of 1 lets CreateDXObject share the template's renderer unscaled.
            this.FontScale = 1f;
        }

        public override DXObject CreateDXObject(DXProjectClip clip, int time)
        {
            var nobj = DXPool.New<DXTextObject>();

            if (!DXGame.IsInDesigner)
            {
                if (PixelVisibilityMode.HasValue) nobj.PixelVisibilityMode = PixelVisibilityMode.Value;
                if (OpaqueToMouse) nobj.MouseClickInteractionEnabled = true; // Forces the DXObject to have the MouseClickInteraction and also every parent will, to prevent lower objects from receiving mouse events
            }

            nobj.ID = this.Name;
            nobj.Z = this.PositionZ;
            nobj.ShaderEffect = this.ShaderEffect;

            // With no template, a default renderer is created. Because && binds tighter than ||,
            // the clone branch runs when FontScale is positive and not 1, or when TextAlign is
            // set; cloning keeps the Scale and TextAlign changes off the template's shared
            // renderer. Otherwise the template's renderer instance is used as it is, so a
            // FontScale of 0 or below behaves like 1.
            if (TextTemplate == null) nobj.TextRenderer = new DXTextRenderer();
            else if (FontScale != 1f && FontScale > 0 || TextAlign.HasValue)
            {
                nobj.TextRenderer = (DXTextRenderer)this.TextTemplate.TextRenderer.Clone();

                if (FontScale != 1f && FontScale > 0) nobj.TextRenderer.Scale(FontScale);
                if (TextAlign.HasValue) nobj.TextRenderer.TextAlign = TextAlign.Value;
            }
            else nobj.TextRenderer = TextTemplate.TextRenderer;

            DXProjectObjectInstance instance = clip.GetObjectInstance(this, time);

            nobj.BlendMode = this.BlendMode;
            nobj.SoftBorderFilter = this.SoftBorder;
            nobj.State = instance.State;
            nobj.Image = null;
            // A null Visible on the instance counts as visible.
            nobj.Visible = (instance.Visible.HasValue) ? instance.Visible.Value : true;
            nobj.Text = Text;

            return nobj;
        }
    }
}
