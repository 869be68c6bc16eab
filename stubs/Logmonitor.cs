// Stand-in for the maker's interface module Ixvera.IFace.Logmonitor, which no registry serves: the
// broker, the broker set and the log message with its marshaller, as src/ calls them.
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Logmonitor
{
    public class InterfaceBroker
    {
    }

    public interface IInterfaceBrokers
    {
        InterfaceBroker Logmonitor { get; }
    }

    public record LogMessage(string Text);

    public static class LogMessageMarshaller
    {
        public static int SizeOf(LogMessage value) => StringMarshaller.SizeOf(value.Text);

        public static void Encode(BinaryWriter toSend, LogMessage value, ConnectionHandler ch, IInterfaceBrokers brokers) => StringMarshaller.Encode(toSend, value.Text, ch);

        public static LogMessage Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers) => new LogMessage(StringMarshaller.Decode(data, ch));
    }
}
