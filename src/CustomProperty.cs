namespace CyvaNex
{
	/// <summary>
	/// A named value that DXDesignerClass shows in a property grid as if it were a property.
	/// </summary>
	public class CustomProperty
	{
		public string Name { get; private set; }
		public object Value { get; set; }
		public bool ReadOnly { get; private set; }
		public bool Visible { get; private set; }

		public CustomProperty(string name, object value, bool readOnly, bool visible)
		{
			Name = name;
			Value = value;
			ReadOnly = readOnly;
			Visible = visible;
		}
	}
}
