using System.ComponentModel;

namespace CyvaNex
{
	/// <summary>
	/// Designer wrapper shown for each component of an entity template: the component, its
	/// template-level settings and its default instance settings.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class DXEditorComponentForEntityTemplate
	{
		public DXEditorComponentForEntityTemplate(DXComponent component)
		{
			Component = component;
		}

		public DXComponent Component { get; private set; }

		public DXTemplateConfiguration TemplateConfiguration
		{
			get { return Component.Entity.Template.GetComponentTemplateConfiguration(Component); }
		}

		public DXComponentConfiguration ComponentConfiguration
		{
			get { return Component.ComponentConfiguration; }
			set { Component.ComponentConfiguration = value; }
		}

		public override string ToString()
		{
			return Component.Name;
		}
	}
}
