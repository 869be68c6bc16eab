// Stand-in for the maker's IPC runtime Ixvera.Proglibs.Ipc2, which no registry serves: the buffer,
// the proxy and stub interfaces and the plain marshallers, with only the members that src/ calls.
// ConnectionHandler.cs and Connector.cs beside this file hold the rest of it.
using System;
using System.IO;
using System.Text;

namespace Ixvera.Proglibs.Ipc2
{
    /// <summary>
    /// A fixed-size buffer: the writer cannot grow it, and the reader starts at its beginning.
    /// </summary>
    public class ByteStream : IDisposable
    {
        internal ByteStream(byte[] buffer)
        {
            Buffer = buffer;
            Writer = new BinaryWriter(new MemoryStream(buffer, true));
            Reader = new BinaryReader(new MemoryStream(buffer, false));
        }
        internal byte[] Buffer { get; }
        public BinaryWriter Writer { get; }
        public BinaryReader Reader { get; }

        public void Dispose()
        {
            Writer.Dispose();
            Reader.Dispose();
        }
    }

    public interface IProxy
    {
        int StubId { get; }
        void IncreaseReferenceCount();
    }

    public interface IStub
    {
        int Id { get; }
        object Key { get; }
        ByteStream Receive(ByteStream data, ConnectionHandler ch);
        void IncreaseReferenceCount();
        int DecreaseReferenceCount(int amount);
    }

    public static class IntMarshaller
    {
        public static void Encode(BinaryWriter toSend, int value, ConnectionHandler ch) => toSend.Write(value);

        public static int Decode(BinaryReader data, ConnectionHandler ch) => data.ReadInt32();
    }

    public static class ByteMarshaller
    {
        public static void Encode(BinaryWriter toSend, byte value, ConnectionHandler ch) => toSend.Write(value);

        public static byte Decode(BinaryReader data, ConnectionHandler ch) => data.ReadByte();
    }

    /// <summary>
    /// A 4-byte length (-1 for null) followed by the UTF-8 bytes.
    /// </summary>
    public static class StringMarshaller
    {
        public static int SizeOf(string value) => 4 + (value == null ? 0 : Encoding.UTF8.GetByteCount(value));

        public static void Encode(BinaryWriter toSend, string value, ConnectionHandler ch)
        {
            if (value == null)
            {
                toSend.Write(-1);
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(value);
            toSend.Write(bytes.Length);
            toSend.Write(bytes);
        }

        public static string Decode(BinaryReader data, ConnectionHandler ch)
        {
            int length = data.ReadInt32();
            return length < 0 ? null : Encoding.UTF8.GetString(data.ReadBytes(length));
        }
    }
}
