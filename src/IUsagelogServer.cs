/*
 * Defines the records carried by the usage-log remote interface and their binary wire encoding.
 * InstallationInformation, WorkflowInformation and UiAction each wrap one Description string and
 * compare by value, and their marshallers size, write and read only that string through
 * StringMarshaller. Each list marshaller writes an Int32 count followed by every element in order,
 * and decodes by reading the count and then that many elements, so Encode and Decode must keep the
 * same order. SizeOf adds up the same pieces Encode writes, so a caller can size a buffer before
 * encoding into it. FunctionID numbers the remote methods; the stub reads an Int32 from the
 * incoming stream and casts it to this enum to pick the call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;
using Ixvera.IFace.Licenses;
using Ixvera.IFace.Logmonitor;
using Ixvera.IFace.Datetime;
using Ixvera.IFace.Systemconfig;

namespace Ixvera.IFace.Ulogi
{
    /// <summary>
    /// Argument of IServerSession.LogInstallationInformation; equality, hashing and text form
    /// depend only on Description.
    /// </summary>
    public class InstallationInformation
    {
        /// <summary>
        /// Starts as an empty string rather than null, but a caller may still assign null; the
        /// hash, equality and ToString code below all handle a null Description.
        /// </summary>
        public string Description { get; set; } = "";

        public InstallationInformation()
        {
        }

        /// <summary>
        /// Copy constructor; copies the Description reference, which is enough because strings are
        /// immutable. A null orig throws NullReferenceException when its Description is read.
        /// </summary>
        public InstallationInformation(InstallationInformation orig)
        {
            this.Description = orig.Description;
        }
    
        public override int GetHashCode()
        {
            // A null Description hashes to 0; otherwise the result is the string's own hash, so
            // two objects that are equal under == always get the same hash.
            int code = 0;
            if (this.Description != null) {
                code ^= this.Description.GetHashCode();
            }
            return code;
        }

        public override bool Equals(Object obj)
        {
        // Uses the == operator after the type test, so a null obj or an object of another type
        // gives false.
        return obj is InstallationInformation && this == (InstallationInformation)obj;
        }

        /// <summary>
        /// Compares by content: two separate instances with the same Description are equal, and so
        /// are two instances whose Description is null.
        /// </summary>
        public static bool operator ==(InstallationInformation lhs, InstallationInformation rhs)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(lhs, rhs))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)lhs == null) || ((object)rhs == null))
            {
                return false;
            }

            // String == is an ordinal, case-sensitive comparison, so "Lab" and "lab" are not
            // equal.
            return lhs.Description == rhs.Description;
        }

        public static bool operator !=(InstallationInformation lhs, InstallationInformation rhs)
        {
            // Defined as the negation of == so the two operators can never disagree.
            return !(lhs == rhs);
        }

        /// <summary>
        /// Produces text such as "InstallationInformation; description=Lab A", or
        /// "description='none'" when Description is null; an empty Description gives "description="
        /// with nothing after it.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("InstallationInformation");
            if (this.Description != null) {
                sb.Append("; description=");
                sb.Append(this.Description);
            }
            else {
                sb.Append("; description='none'");
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// The wire form is the Description string alone, with no type tag or field count before it.
    /// </summary>
    public static class InstallationInformationMarshaller
    {
        /// <summary>
        /// The size is only the encoded Description, which is exactly what Encode writes.
        /// </summary>
        public static int SizeOf(InstallationInformation value)
        {
            int size = 0;
            size += StringMarshaller.SizeOf(value.Description);
            return size;
        }
    
        public static void Encode(System.IO.BinaryWriter toSend, InstallationInformation item, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            StringMarshaller.Encode(toSend, item.Description, ch);
        }

        /// <summary>
        /// Builds a new object and replaces its "" default with whatever string is decoded, reading
        /// fields in the order Encode wrote them.
        /// </summary>
        public static InstallationInformation Decode(System.IO.BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            InstallationInformation obj = new InstallationInformation();
            obj.Description = StringMarshaller.Decode(data, ch);
            return obj;
        }
    }

    /// <summary>
    /// Same shape, equality and text rules as InstallationInformation; it is the argument of
    /// IServerSession.LogWorkflowInformation.
    /// </summary>
    public class WorkflowInformation
    {
        public string Description { get; set; } = "";

        public WorkflowInformation()
        {
        }

        public WorkflowInformation(WorkflowInformation orig)
        {
            this.Description = orig.Description;
        }
    
        public override int GetHashCode()
        {
            int code = 0;
            if (this.Description != null) {
                code ^= this.Description.GetHashCode();
            }
            return code;
        }

        public override bool Equals(Object obj)
        {
        return obj is WorkflowInformation && this == (WorkflowInformation)obj;
        }

        public static bool operator ==(WorkflowInformation lhs, WorkflowInformation rhs)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(lhs, rhs))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)lhs == null) || ((object)rhs == null))
            {
                return false;
            }

            return lhs.Description == rhs.Description;
        }

        public static bool operator !=(WorkflowInformation lhs, WorkflowInformation rhs)
        {
            return !(lhs == rhs);
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("WorkflowInformation");
            if (this.Description != null) {
                sb.Append("; description=");
                sb.Append(this.Description);
            }
            else {
                sb.Append("; description='none'");
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Same one-string wire form as InstallationInformationMarshaller, so the two records cannot be
    /// told apart on the wire by their bytes alone.
    /// </summary>
    public static class WorkflowInformationMarshaller
    {
        public static int SizeOf(WorkflowInformation value)
        {
            int size = 0;
            size += StringMarshaller.SizeOf(value.Description);
            return size;
        }
    
        public static void Encode(System.IO.BinaryWriter toSend, WorkflowInformation item, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            StringMarshaller.Encode(toSend, item.Description, ch);
        }

        public static WorkflowInformation Decode(System.IO.BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            WorkflowInformation obj = new WorkflowInformation();
            obj.Description = StringMarshaller.Decode(data, ch);
            return obj;
        }
    }

    /// <summary>
    /// Same shape, equality and text rules as InstallationInformation; it is the argument of
    /// IServerSession.LogUiAction.
    /// </summary>
    public class UiAction
    {
        public string Description { get; set; } = "";

        public UiAction()
        {
        }

        public UiAction(UiAction orig)
        {
            this.Description = orig.Description;
        }
    
        public override int GetHashCode()
        {
            int code = 0;
            if (this.Description != null) {
                code ^= this.Description.GetHashCode();
            }
            return code;
        }

        public override bool Equals(Object obj)
        {
        return obj is UiAction && this == (UiAction)obj;
        }

        public static bool operator ==(UiAction lhs, UiAction rhs)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(lhs, rhs))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)lhs == null) || ((object)rhs == null))
            {
                return false;
            }

            return lhs.Description == rhs.Description;
        }

        public static bool operator !=(UiAction lhs, UiAction rhs)
        {
            return !(lhs == rhs);
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("UiAction");
            if (this.Description != null) {
                sb.Append("; description=");
                sb.Append(this.Description);
            }
            else {
                sb.Append("; description='none'");
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Encodes a UiAction as its Description string only.
    /// </summary>
    public static class UiActionMarshaller
    {
        public static int SizeOf(UiAction value)
        {
            int size = 0;
            size += StringMarshaller.SizeOf(value.Description);
            return size;
        }
    
        public static void Encode(System.IO.BinaryWriter toSend, UiAction item, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            StringMarshaller.Encode(toSend, item.Description, ch);
        }

        public static UiAction Decode(System.IO.BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            UiAction obj = new UiAction();
            obj.Description = StringMarshaller.Decode(data, ch);
            return obj;
        }
    }

    /// <summary>
    /// Wire layout is an Int32 count followed by each LogMessage as LogMessageMarshaller writes it;
    /// an empty list is just the 4-byte count 0.
    /// </summary>
    public static class LogListMarshaller
    {
        public static int SizeOf(List<LogMessage> value)
        {
            // Starts at 4 for the Int32 count; for example, two messages of 20 and 30 bytes give 4
            // + 20 + 30 = 54.
            int size = 4;

            foreach (var logMessage in value)
            {
                size += LogMessageMarshaller.SizeOf(logMessage);
            }

            return size;
        }


        public static void Encode(BinaryWriter toSend, List<LogMessage> logList, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // Copies the list first so the count and the elements written both come from one fixed
            // copy; changes to the caller's list after this point do not reach the stream. A null
            // list throws ArgumentNullException here.
            var snapshot = new List<LogMessage>(logList);

            var length = snapshot.Count;
            // BinaryWriter writes the count as a 4-byte little-endian Int32, which Decode reads
            // back with ReadInt32.
            toSend.Write(length);
            foreach (var logMessage in snapshot)
            {
                // Unlike the other list marshallers, this one also passes brokers on to the
                // element marshaller.
                LogMessageMarshaller.Encode(toSend, logMessage, ch, brokers);
            }
        }

        public static List<LogMessage> Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // If the stream ends before four bytes are available, ReadInt32 throws
            // EndOfStreamException.
            var length = data.ReadInt32();
            // A negative count can only come from malformed data; a count of zero returns an empty
            // list, and a positive count reads exactly that many elements.
            if (length < 0)
            {
                throw new InvalidDataException("Negative list length: " + length);
            }
            // No capacity is reserved from the decoded count, so the list grows only as elements
            // are actually decoded.
            var ret = new List<LogMessage>();
            for (var i = 0; i < length; i++)
            {
                ret.Add(LogMessageMarshaller.Decode(data, ch, brokers));
            }
            return ret;
        }
    }

    /// <summary>
    /// Same count-prefixed layout as LogListMarshaller, with each element written and read by
    /// LicenseNameMarshaller.
    /// </summary>
    public static class LicenseListMarshaller
    {
        public static int SizeOf(List<LicenseName> value)
        {
            // 4 bytes for the count plus the sum of each license name's size.
            int size = 4;

            foreach (var licenseName in value)
            {
                size += LicenseNameMarshaller.SizeOf(licenseName);
            }

            return size;
        }


        public static void Encode(BinaryWriter toSend, List<LicenseName> licenseList, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // A snapshot for the same reason as in LogListMarshaller: the count written must match
            // the elements that follow.
            var snapshot = new List<LicenseName>(licenseList);

            var length = snapshot.Count;
            toSend.Write(length);
            foreach (var licenseName in snapshot)
            {
                LicenseNameMarshaller.Encode(toSend, licenseName, ch);
            }
        }

        public static List<LicenseName> Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            var length = data.ReadInt32();
            if (length < 0)
            {
                throw new InvalidDataException("Negative list length: " + length);
            }
            var ret = new List<LicenseName>();
            for (var i = 0; i < length; i++)
            {
                ret.Add(LicenseNameMarshaller.Decode(data, ch));
            }
            return ret;
        }
    }

    /// <summary>
    /// Count-prefixed list of strings, each written by StringMarshaller; it has the same layout as
    /// ProductInformationListMarshaller, so the two produce identical bytes for the same list.
    /// </summary>
    public static class SettingsListMarshaller
    {
        public static int SizeOf(List<string> value)
        {
            // For example, an empty settings list has size 4, the count alone.
            int size = 4;

            foreach (var setting in value)
            {
                size += StringMarshaller.SizeOf(setting);
            }

            return size;
        }


        public static void Encode(BinaryWriter toSend, List<string> settingsList, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            var snapshot = new List<string>(settingsList);

            var length = snapshot.Count;
            toSend.Write(length);
            foreach (var setting in snapshot)
            {
                StringMarshaller.Encode(toSend, setting, ch);
            }
        }

        public static List<string> Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            var length = data.ReadInt32();
            if (length < 0)
            {
                throw new InvalidDataException("Negative list length: " + length);
            }
            var ret = new List<string>();
            for (var i = 0; i < length; i++)
            {
                ret.Add(StringMarshaller.Decode(data, ch));
            }
            return ret;
        }
    }

    /// <summary>
    /// Count-prefixed list of ModuleType values for LogAccessoiries, each element handled by
    /// ModuleTypeMarshaller.
    /// </summary>
    public static class AccessoiryListMarshaller
    {
        public static int SizeOf(List<ModuleType> value)
        {
            int size = 4;

            foreach (var moduleType in value)
            {
                size += ModuleTypeMarshaller.SizeOf(moduleType);
            }

            return size;
        }


        public static void Encode(BinaryWriter toSend, List<ModuleType> accessoiryList, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // A snapshot keeps the count and the elements consistent, as in the other list
            // encoders.
            var snapshot = new List<ModuleType>(accessoiryList);

            var length = snapshot.Count;
            toSend.Write(length);
            foreach (var moduleType in snapshot)
            {
                ModuleTypeMarshaller.Encode(toSend, moduleType, ch);
            }
        }

        public static List<ModuleType> Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            var length = data.ReadInt32();
            if (length < 0)
            {
                throw new InvalidDataException("Negative list length: " + length);
            }
            var ret = new List<ModuleType>();
            for (var i = 0; i < length; i++)
            {
                ret.Add(ModuleTypeMarshaller.Decode(data, ch));
            }
            return ret;
        }
    }

    /// <summary>
    /// Count-prefixed list of product strings for LogProductInformation, laid out exactly like the
    /// settings list.
    /// </summary>
    public static class ProductInformationListMarshaller
    {
        public static int SizeOf(List<string> value)
        {
            int size = 4;

            foreach (var productInformation in value)
            {
                size += StringMarshaller.SizeOf(productInformation);
            }

            return size;
        }


        public static void Encode(BinaryWriter toSend, List<string> productInformationList, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            var snapshot = new List<string>(productInformationList);

            var length = snapshot.Count;
            toSend.Write(length);
            foreach (var productInformation in snapshot)
            {
                StringMarshaller.Encode(toSend, productInformation, ch);
            }
        }

        public static List<string> Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
        {
            // As in the other decoders, a negative count throws InvalidDataException before any
            // element is read.
            var length = data.ReadInt32();
            if (length < 0)
            {
                throw new InvalidDataException("Negative list length: " + length);
            }
            var ret = new List<string>();
            for (var i = 0; i < length; i++)
            {
                ret.Add(StringMarshaller.Decode(data, ch));
            }
            return ret;
        }
    }

    // Remote interface to the server.
    public interface IUsagelogServer
    {
        // Method RegisterClient
        IServerSession RegisterClient(string name);

        // Method Flush
        void Flush();
    }

    /// <summary>
    /// Method ids sent on the wire after the module id. Ids 0 to 3 address the server object and 4
    /// to 14 address a session, so the values must stay in step with the other end; an unknown id
    /// reaches the stub's default branch.
    /// </summary>
    public enum FunctionID
    {
        // Function ids for class USAGELOGSERVER.
        USAGELOGSERVER__CONNECT = 0,
        /// <summary>
        /// The stub reads an Int32 amount for this call and lowers its reference count by that
        /// amount.
        /// </summary>
        USAGELOGSERVER__REMOVE_REF = 1,
        /// <summary>
        /// The request carries the client name, and the reply holds the encoded session returned by
        /// RegisterClient.
        /// </summary>
        USAGELOGSERVER_REGISTER_CLIENT = 2,
        /// <summary>
        /// Takes no arguments and is answered with an empty reply.
        /// </summary>
        USAGELOGSERVER_FLUSH = 3,

        // Function ids for class SERVERSESSION.
        SERVERSESSION__REMOVE_REF = 4,
        /// <summary>
        /// Session ids continue after the server's ids, so no number is shared between the two
        /// groups.
        /// </summary>
        SERVERSESSION_UNREGISTER = 5,
        SERVERSESSION_LOG_PRESTART = 6,
        SERVERSESSION_LOG_LICENSES = 7,
        SERVERSESSION_LOG_SETTINGS = 8,
        SERVERSESSION_LOG_ACCESSOIRIES = 9,
        SERVERSESSION_LOG_PRODUCT_INFORMATION = 10,
        SERVERSESSION_LOG_INSTALLATION_INFORMATION = 11,
        SERVERSESSION_LOG_WORKFLOW_INFORMATION = 12,
        SERVERSESSION_LOG_UI_ACTION = 13,
        /// <summary>
        /// The last id; any new method needs a value that is not yet used above.
        /// </summary>
        SERVERSESSION_FLUSH = 14,
    }

    // The broker bundle for this interface and the interfaces it depends on.
    public interface IInterfaceBrokers : Ixvera.IFace.Licenses.IInterfaceBrokers, Ixvera.IFace.Logmonitor.IInterfaceBrokers, Ixvera.IFace.Datetime.IInterfaceBrokers, Ixvera.IFace.Systemconfig.IInterfaceBrokers
    {
        /// <summary>
        /// Broker for this module, added to those inherited from the Licenses, Logmonitor, Datetime
        /// and Systemconfig bundles that this interface imports.
        /// </summary>
        InterfaceBroker Ulogi { get; }
    }
}

internal struct Defines
{
    /// <summary>
    /// Module name held as a constant string for this interface.
    /// </summary>
    public const string ModuleName = "ULOGI";
}
