// Stand-in for the maker's interface module Ixvera.IFace.Systemconfig, which no registry serves:
// the broker, the broker set and the module type with its marshaller, as src/ calls them.
using System.IO;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Systemconfig
{
    public class InterfaceBroker
    {
    }

    public interface IInterfaceBrokers
    {
        InterfaceBroker Systemconfig { get; }
    }

    public record ModuleType(string Name);

    public static class ModuleTypeMarshaller
    {
        public static int SizeOf(ModuleType value) => StringMarshaller.SizeOf(value.Name);

        public static void Encode(BinaryWriter toSend, ModuleType value, ConnectionHandler ch) => StringMarshaller.Encode(toSend, value.Name, ch);

        public static ModuleType Decode(BinaryReader data, ConnectionHandler ch) => new ModuleType(StringMarshaller.Decode(data, ch));
    }
}
