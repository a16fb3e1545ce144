using System;
using System.ComponentModel;

namespace CyvaNex
{
	/// <summary>
	/// Property descriptor that reads and writes the value of a CustomProperty, whatever the component.
	/// </summary>
	public class CustomPropertyDescriptor : PropertyDescriptor
	{
		private CustomProperty _Property;

		public CustomPropertyDescriptor(ref CustomProperty property, Attribute[] attrs)
			: base(property.Name, attrs)
		{
			_Property = property;
		}

		public override Type ComponentType { get { return null; } }
		public override bool IsReadOnly { get { return _Property.ReadOnly; } }
		public override bool IsBrowsable { get { return _Property.Visible; } }
		/// <summary>
		/// The type of the current value, so a value with an expandable converter shows expandable.
		/// </summary>
		public override Type PropertyType { get { return _Property.Value.GetType(); } }

		public override bool CanResetValue(object component) { return false; }
		public override void ResetValue(object component) { }
		public override bool ShouldSerializeValue(object component) { return false; }
		public override object GetValue(object component) { return _Property.Value; }
		public override void SetValue(object component, object value) { _Property.Value = value; }
	}
}
