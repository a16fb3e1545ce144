/*
 * Contract that reads Property objects from a stream given to Open, with Close and Dispose to
 * finish.
 */
using System.IO;

using CyvaNex.Serialization.Core;
using CyvaNex.Serialization.Advanced.Binary;

namespace CyvaNex.Serialization.Advanced.Deserializing
{
    public interface IPropertyDeserializer
    {
        void Open(Stream stream);
        Serialization.Core.Property Deserialize();
        void Close();
        void Dispose();
    }
}
