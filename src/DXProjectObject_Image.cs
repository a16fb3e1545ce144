/*
 * Property-grid type converters let a ulong ID field be picked from a drop-down of named project
 * resources, and the file also holds the image scene object that uses one of them. Each converter
 * reads its collection in DXProject.LastLoaded. GetStandardValues lists the keys sorted by display
 * text, ConvertTo turns an ID into that text, and ConvertFrom maps text back to the first key
 * whose value prints the same. DXProjectObject_Image stores its image and mask as IDs and looks
 * them up in the project when needed. In CreateDXObject it copies its settings, shader effect and
 * per-time instance state onto a pooled DXObject.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;

namespace CyvaNex
{
	public class DXConverter_TextTemplate : ReferenceConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		/// <summary>
		/// Exclusive standard values make the grid show a closed drop-down limited to the listed
		/// IDs.
		/// </summary>
		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return true;
		}

		public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			List<ulong> list = new List<ulong>();
			list.AddRange(DXProject.LastLoaded.TextTemplates.OrderBy(c => c.Value.ToString()).Select(p => p.Key));
			return new TypeConverter.StandardValuesCollection(list);
		}
		/// <summary>
		/// Accepts any source type. ConvertFrom resolves only strings by name and passes other
		/// values to the base converter.
		/// </summary>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return true;
		}

		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			// IDs that are not in the template table fall back to the base conversion instead of
			// showing a template name.
			if (value != null && DXProject.LastLoaded.TextTemplates.ContainsKey((ulong)value))
				return DXProject.LastLoaded.TextTemplates[(ulong)value].ToString();
			else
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
				var image = DXProject.LastLoaded.TextTemplates.FirstOrDefault(c =>
				{
					return c.Value.ToString() == value.ToString();
				});
				// FirstOrDefault on a dictionary yields a default pair with Key 0 when no name
				// matches, so 0 means "not found" and the text goes on to the base converter.
				if (image.Key != 0)
					return image.Key;
			}
			return base.ConvertFrom(context, culture, value);
		}
		public DXConverter_TextTemplate() : base(typeof(ulong))
		{
		}
	}

	public class DXConverter_Image : ReferenceConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return true;
		}

		public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			// Zero is placed first as the "no image" choice, and ConvertTo shows it as (None).
			List<ulong> list = new List<ulong>() { 0 /*none*/};
			list.AddRange(DXProject.LastLoaded.ImageGallery.OrderBy(c => c.Value.ToString()).Select(p => p.Key));
			return new TypeConverter.StandardValuesCollection(list);
		}
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return true;
		}

		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			// Each failure path shows (None): a null value, zero, an ID missing from the gallery,
			// or any exception, such as a value that does not unbox to ulong.
			if (value != null)
			{
				if ((ulong)value == 0)
					return "(None)";
				try
				{
					DXProjectImage pimage = null;
					if (!DXProject.LastLoaded.ImageGallery.TryGetValue((ulong)value, out pimage))
						return "(None)";
					return pimage.ToString();
				}
				catch
				{
					return "(None)";
				}
			}
			else
				return "(None)";
		}
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return true;
		}
		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			if (value.GetType() == typeof(string))
			{
				var image = DXProject.LastLoaded.ImageGallery.FirstOrDefault(c => 
				{ 
					return c.Value.ToString() == value.ToString(); 
				});
				if (image.Key != 0)
					return image.Key;
				// Unlike the other converters, this one returns null for unmatched text rather
				// than using the base conversion.
				return null;
			}
			return base.ConvertFrom(context, culture, value);
		}
		public DXConverter_Image() : base(typeof(ulong))
		{
		}
	}

	public class DXConverter_GIF : ReferenceConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return true;
		}

		public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			List<ulong> list = new List<ulong>();
			list.AddRange(DXProject.LastLoaded.GIFs.OrderBy(c => c.Value.ToString()).Select(p => p.Key));
			return new TypeConverter.StandardValuesCollection(list);
		}
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return true;
		}

		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			if (value != null)
				return DXProject.LastLoaded.GIFs[(ulong)value].ToString();
			else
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
				var image = DXProject.LastLoaded.GIFs.FirstOrDefault(c =>
				{
					return c.Value.ToString() == value.ToString();
				});
				if (image.Key != 0)
					return image.Key;
			}
			return base.ConvertFrom(context, culture, value);
		}
		public DXConverter_GIF() : base(typeof(ulong))
		{
		}
	}

	public class DXConverter_Sprite : ReferenceConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return true;
		}

		public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			List<ulong> list = new List<ulong>();
			list.AddRange(DXProject.LastLoaded.Sprites.OrderBy(c => c.Value.ToString()).Select(p => p.Key));
			return new TypeConverter.StandardValuesCollection(list);
		}
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return true;
		}

		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			try
			{
				if (value != null)
				{
					DXProjectSprite pimage = null;
					// A missing sprite leaves pimage null. That case, like any exception here,
					// falls back to the base conversion.
					DXProject.LastLoaded.Sprites.TryGetValue((ulong)value, out pimage);
					if (pimage == null)
						return base.ConvertTo(context, culture, value, destinationType);
					return pimage.ToString();
				}
				else
					return base.ConvertTo(context, culture, value, destinationType);
			}
			catch
			{
				return base.ConvertTo(context, culture, value, destinationType);
			}
		}
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
		{
			return true;
		}
		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			if (value.GetType() == typeof(string))
			{
				var image = DXProject.LastLoaded.Sprites.FirstOrDefault(c =>
				{
					return c.Value.ToString() == value.ToString();
				});
				if (image.Key != 0)
					return image.Key;
			}
			return base.ConvertFrom(context, culture, value);
		}
		public DXConverter_Sprite() : base(typeof(ulong))
		{
		}
	}

	public class DXConverter_AVI : ReferenceConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			return true;
		}

		public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			List<ulong> list = new List<ulong>();
			list.AddRange(DXProject.LastLoaded.AVIs.OrderBy(c => c.Value.ToString()).Select(p => p.Key));
			return new TypeConverter.StandardValuesCollection(list);
		}
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return true;
		}

		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			if(value != null)
				return DXProject.LastLoaded.AVIs[(ulong)value].ToString();
			else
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
				var image = DXProject.LastLoaded.AVIs.FirstOrDefault(c =>
				{
					return c.Value.ToString() == value.ToString();
				});
				if (image.Key != 0)
					return image.Key;
			}
			return base.ConvertFrom(context, culture, value);
		}
		public DXConverter_AVI() : base(typeof(ulong))
		{
		}
	}

	/// <summary>
	/// Scene object that draws one gallery image, which can also be masked, bordered and
	/// shader-processed.
	/// </summary>
	public class DXProjectObject_Image : DXProjectObject
	{
		[TypeConverter(typeof(DXConverter_Image))]
		public ulong IDImage { get; set; }

		/// <summary>
		/// La búsqueda de la imagen es dinámica, directamente en la galería de imágenes del proyecto.
		/// Esto evita problemas a la hora de reemplazar la imagen de la galería.
		/// </summary>
		[XmlIgnore, Browsable(false)]
		public DXImage Image
		{
			get
			{
				// When IDImage is not in the gallery, the first gallery entry is substituted and
				// IDImage is rewritten to point to it, so reading this property can change the
				// stored ID.
				if (Project.ImageGallery.ContainsKey(IDImage))
					return Project.ImageGallery[IDImage].Image;
				else
				{
					DXHelper_Console.Debug_WriteLine("DXProjectObject_Image: IMAGE NOT FOUND: ID=" + Name);
					DXProjectImage first = Project.ImageGallery.First().Value;

					IDImage = first.ID;
					return first.Image;
				}
			}
		}

		[TypeConverter(typeof(DXConverter_Image))]
		public ulong? IDAlphaImage { get; set; }

		[Category("Base Parameters")]
		public DXObject.TBlendMode BlendMode { get; set; }

		[Category("Base Parameters")]
		public DXObject.TSoftBorderFilter SoftBorderFilter { get; set; }

		[Category("Base Parameters")]
		public bool AlignTiling { get; set; }

		[Category("Base Parameters")]
		public bool HasBorder
		{
			get => Border != null;
			set
			{
				// A null Border is the off state. Setting true creates a default border only if
				// none exists and keeps an existing one; setting false discards it.
				if (value && Border == null)
					Border = new DXShaderEffect_Border();
				if (!value)
					Border = null;
			}
		}

		/// <summary>
		/// Borde.
		/// </summary>
		[Category("Base Parameters")]
		public DXShaderEffect_Border Border { get; set; }

		private DXTypeOfShaderEffect _TypeOfShaderEffect;
		[Category("Shader Effect")]
		[RefreshProperties(RefreshProperties.All)]
		public DXTypeOfShaderEffect TypeOfShaderEffect
		{
			get => _TypeOfShaderEffect;
			set
			{
				// Changing the type keeps ShaderEffect in step. None drops the effect; any other
				// type reuses the current effect if it already has that type and otherwise creates
				// a new one through DXShaderEffect.New. RefreshProperties.All makes the grid
				// reload so the expanded effect matches.
				if (_TypeOfShaderEffect == value)
					return;
				_TypeOfShaderEffect = value;
				if (_TypeOfShaderEffect == DXTypeOfShaderEffect.None)
					_ShaderEffect = null;
				else if (_ShaderEffect == null || _ShaderEffect.TypeOfShaderEffect != _TypeOfShaderEffect)
					_ShaderEffect = DXShaderEffect.New(_TypeOfShaderEffect);
			}
		}

		private DXShaderEffect _ShaderEffect;
		[Category("Shader Effect")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		public DXShaderEffect ShaderEffect
		{
			get => _ShaderEffect;
			// Assigning directly here does not change TypeOfShaderEffect.
			set
			{
				_ShaderEffect = value;
			}
		}

		public override DXObject CreateDXObject(DXProjectClip clip, int time)
		{
			var obj = DXPool.New<DXObject>();
			// The runtime object is identified by this object's Name, not by its numeric ID.
			obj.ID = Name;
			obj.Z = PositionZ;

			// Pixel visibility and mouse click settings are applied only outside the designer.
			// When OpaqueToMouse is false, MouseClickInteractionEnabled is left untouched.
			if(!DXGame.IsInDesigner)
			{
				if (PixelVisibilityMode != null)
					obj.PixelVisibilityMode = PixelVisibilityMode.Value;
				if (OpaqueToMouse)
					obj.MouseClickInteractionEnabled = true;
			}

			// State and visibility come from the clip's instance of this object at the given time.
			var instance = clip.GetObjectInstance(this, time);

			obj.ShaderEffect = this.ShaderEffect;
			obj.State = instance.State;

			// The main image is looked up through DXProject.Current, and a null result means this
			// call sets no image on the object.
			DXProject.Current.ImageGalleryFromID(IDImage)?.SetImageFor(obj);
			obj.BlendMode = BlendMode;
			obj.SoftBorderFilter = SoftBorderFilter;
			// A null Visible on the instance counts as visible; only an explicit false hides the
			// object.
			obj.Visible = !instance.Visible.HasValue || instance.Visible.Value;
			// Shader effects must be at the last, because there are some parameters that been changed by previous parameters
			obj.ShaderEffect = this.ShaderEffect;

			// The mask is taken from the project in IDProject and is set to null explicitly when
			// no alpha image ID is given.
			if (IDAlphaImage.HasValue)
				obj.MaskImage = Project.ImageFromID(IDAlphaImage.Value);
			else
				obj.MaskImage = null;


			return obj;
		}

		public DXProjectObject_Image() : base()
		{
			BlendMode = DXObject.TBlendMode.Normal;
			SoftBorderFilter = DXObject.TSoftBorderFilter.None;
			IsCamera = false;
		}
	}
}
