/*
 * Property-grid type converter for choosing an entity class from a fixed drop-down. The list comes
 * from DXProject.EntityTypes, and each type is shown by its Name. Text typed into the grid is
 * turned back into a type by DXProject.EntityTypeFromString.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace CyvaNex
{
	/// <summary>
	/// Entity class picker: lists the project's entity types by name, or only DXEntity before a
	/// project is loaded.
	/// </summary>
	public class DXConverter_EntityType : TypeConverter
	{
		public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
		{
			return true;
		}

		public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
		{
			// Exclusive, so the grid accepts only listed types and never free text.
			return true;
		}

		public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
		{
			var types = DXProject.EntityTypes;
			// When EntityTypes is null, the list falls back to DXEntity alone.
			return new TypeConverter.StandardValuesCollection(types == null ? new Type[] { typeof(DXEntity) } : types.ToArray());
		}
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
		{
			// Any other value or target type goes to the base converter.
			if (destinationType == typeof(string) && value is Type)
				return ((Type)value).Name;
			return base.ConvertTo(context, culture, value, destinationType);
		}
		public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
		{
			if (value is string)
				return DXProject.EntityTypeFromString((string)value);
			return base.ConvertFrom(context, culture, value);
		}
	}
}
