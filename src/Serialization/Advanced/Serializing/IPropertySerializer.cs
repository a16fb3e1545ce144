/*
 * Mirror of the deserializer contract: it writes Property objects to the stream passed to Open,
 * with Close and Dispose to finish.
 */
using System.IO;

using CyvaNex.Serialization.Core;
using CyvaNex.Serialization.Advanced.Binary;

namespace CyvaNex.Serialization.Advanced.Serializing
{
    public interface IPropertySerializer
    {
        void Open(Stream stream);

        void Serialize(Serialization.Core.Property property);

        void Close();

        void Dispose();
    }
}
