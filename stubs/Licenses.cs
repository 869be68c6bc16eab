// Stand-in for the maker's interface module Ixvera.IFace.Licenses, which no registry serves: the
// broker, the broker set and the license name with its marshaller, as src/ calls them.
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Licenses
{
    public class InterfaceBroker
    {
    }

    public interface IInterfaceBrokers
    {
        InterfaceBroker Licenses { get; }
    }

    public record LicenseName(string Name);

    public static class LicenseNameMarshaller
    {
        public static int SizeOf(LicenseName value) => StringMarshaller.SizeOf(value.Name);

        public static void Encode(BinaryWriter toSend, LicenseName value, ConnectionHandler ch) => StringMarshaller.Encode(toSend, value.Name, ch);

        public static LicenseName Decode(BinaryReader data, ConnectionHandler ch) => new LicenseName(StringMarshaller.Decode(data, ch));
    }
}
