// Stand-in for the maker's interface module Ixvera.IFace.Datetime, which no registry serves: src/
// uses only its broker and broker set.
namespace Ixvera.IFace.Datetime
{
    public class InterfaceBroker
    {
    }

    public interface IInterfaceBrokers
    {
        InterfaceBroker Datetime { get; }
    }
}
