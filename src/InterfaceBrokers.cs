/*
 * Bundles one interface broker for each module that ulogi calls touch: licenses, logmonitor,
 * datetime, systemconfig and ulogi itself. Each broker is built once in the constructor and held
 * in a get-only property. One object can then be handed wherever any of the implemented module
 * broker interfaces is expected, and the marshallers read brokers.Ulogi from it.
 */
namespace Ixvera.IFace.Ulogi
{
    public class InterfaceBrokers: IInterfaceBrokers, Ixvera.IFace.Licenses.IInterfaceBrokers, Ixvera.IFace.Logmonitor.IInterfaceBrokers, Ixvera.IFace.Datetime.IInterfaceBrokers, Ixvera.IFace.Systemconfig.IInterfaceBrokers
    {
        public InterfaceBrokers()
        {
            Licenses = new Ixvera.IFace.Licenses.InterfaceBroker();
            Logmonitor = new Ixvera.IFace.Logmonitor.InterfaceBroker();
            Datetime = new Ixvera.IFace.Datetime.InterfaceBroker();
            Systemconfig = new Ixvera.IFace.Systemconfig.InterfaceBroker();
            Ulogi = new InterfaceBroker();
        }
        public Ixvera.IFace.Licenses.InterfaceBroker Licenses { get; }
        public Ixvera.IFace.Logmonitor.InterfaceBroker Logmonitor { get; }
        public Ixvera.IFace.Datetime.InterfaceBroker Datetime { get; }
        public Ixvera.IFace.Systemconfig.InterfaceBroker Systemconfig { get; }
        public InterfaceBroker Ulogi { get; }

    }
}
