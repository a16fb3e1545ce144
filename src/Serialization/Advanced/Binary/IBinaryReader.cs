/*
 * Contract for a binary reader over a stream given to Open. It reads element ids, types, numbers,
 * names and typed values, and finishes with Close and Dispose.
 */
using System;
using System.IO;
using CyvaNex.Serialization.Core;

namespace CyvaNex.Serialization.Advanced.Binary
{
    public interface IBinaryReader
    {
        byte ReadElementId();
        Type ReadType();

        int ReadNumber();
        int[] ReadNumbers();
        string ReadName();

        object ReadValue(Type expectedType);

        void Open(Stream stream);

        void Close();

        void Dispose();
    }
}
