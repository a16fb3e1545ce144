/*
 * Converts simple values to text and back, given the target Type.
 */
using System;
using _Type = System.Type;

namespace CyvaNex.Serialization.Advanced.Xml
{
    public interface ISimpleValueConverter
    {
        string ConvertToString(object value);
        object ConvertFromString(string text, _Type type);
    }
}
