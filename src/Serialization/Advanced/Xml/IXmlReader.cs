/*
 * Contract for reading serialized data from XML opened from a stream. ReadElement returns a string
 * and ReadSubElements enumerates strings. The GetAttributeAs* members read one named attribute as
 * a string, Type, int, int array, or an object of an expected type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using _Type = System.Type;


namespace CyvaNex.Serialization.Advanced.Xml
{
    public interface IXmlReader
    {
        string ReadElement();

        IEnumerable<string> ReadSubElements();

        string GetAttributeAsString(string attributeName);

        _Type GetAttributeAsType(string attributeName);

        int GetAttributeAsInt(string attributeName);

        int[] GetAttributeAsArrayOfInt(string attributeName);

        object GetAttributeAsObject(string attributeName, _Type expectedType);

        void Open(Stream stream);

        void Close();

        void Dispose();
    }
}
