using System;
using System.Collections;
using System.ComponentModel;

namespace CyvaNex
{
	public class DXDesignerClass : CollectionBase, ICustomTypeDescriptor
	{
		public void Add(CustomProperty Value)
		{
			base.List.Add(Value);
		}

		/// <summary>
		/// Removes only the first property whose Name matches exactly; if none matches, the list is
		/// left unchanged.
		/// </summary>
		public void Remove(string Name)
		{
			foreach (CustomProperty Item in base.List)
				if (Item.Name == Name)
				{
					// The break is required: continuing the foreach after removing from the list
					// would make the enumerator throw InvalidOperationException.
					base.List.Remove(Item);
					break;
				}
		}

		public CustomProperty this[int index]
		{
			get { return ((CustomProperty)base.List[index]); }
			set { base.List[index] = value; }
		}

		public string GetClassName() { return TypeDescriptor.GetClassName(this, true); }
		public AttributeCollection GetAttributes() { return TypeDescriptor.GetAttributes(this, true); }
		public string GetComponentName() { return TypeDescriptor.GetComponentName(this, true); }
		public TypeConverter GetConverter() { return TypeDescriptor.GetConverter(this, true); }
		public EventDescriptor GetDefaultEvent() { return TypeDescriptor.GetDefaultEvent(this, true); }
		public PropertyDescriptor GetDefaultProperty() { return TypeDescriptor.GetDefaultProperty(this, true); }
		public object GetEditor(Type editorBaseType) { return TypeDescriptor.GetEditor(this, editorBaseType, true); }
		public EventDescriptorCollection GetEvents(Attribute[] attributes) { return TypeDescriptor.GetEvents(this, attributes, true); }
		public EventDescriptorCollection GetEvents() { return TypeDescriptor.GetEvents(this, true); }

		/// <summary>
		/// Presents each stored CustomProperty, in list order, as its own property descriptor
		/// instead of the class's reflected members, and an empty collection yields an empty set.
		/// The caller's attribute filter is handed to each descriptor, not applied here.
		/// </summary>
		public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			// Create a new collection object PropertyDescriptorCollection
			PropertyDescriptorCollection pds = new PropertyDescriptorCollection(null);

			// Iterate the list of CustomProperty objects
			for (int i = 0; i < this.Count; i++)
			{
				CustomProperty cp = this[i];

				// For each CustomProperty create a PropertyDescriptor object
				var pd = new CustomPropertyDescriptor(ref cp, attributes);
				pds.Add(pd);

			}
			return pds;
		}

		/// <summary>
		/// Passing true bypasses this class's own descriptor, so this overload returns the class's
		/// reflected members, not the CustomProperty entries.
		/// </summary>
		public PropertyDescriptorCollection GetProperties() { return TypeDescriptor.GetProperties(this, true); }
		/// <summary>
		/// Every descriptor reports this collection as its owner.
		/// </summary>
		public object GetPropertyOwner(PropertyDescriptor pd) { return this; }
	}
}
