namespace CyvaNex
{
//##################################################################################################
using System.ComponentModel;

/// <summary>
/// Base class for configuration of the entity template.
/// </summary>
[TypeConverter(typeof(ExpandableObjectConverter))]
public class DXTemplateConfiguration
{

}
//##################################################################################################
}
