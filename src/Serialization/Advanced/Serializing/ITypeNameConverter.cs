/*
 * Converts between Type objects and their string names, in both directions.
 */
using System;

namespace CyvaNex.Serialization.Advanced.Serializing
{
    public interface ITypeNameConverter
    {
        string ConvertToTypeName(Type type);

        Type ConvertToType(string typeName);
    }
}
