/*
 * Server-side endpoint for one IServerSession object. Receive reads the module byte and function
 * id, decodes that method's arguments, frees the request, calls the wrapped instance and returns
 * an empty reply buffer. Each case mirrors a proxy method, so encoders and decoders must read and
 * write fields in the same order. The stub also keeps a reference count that remote proxies lower
 * through remove-ref messages, and the actual decrease is routed through the connection handler.
 */
namespace Ixvera.IFace.Ulogi
{
    class ServerSessionStub : Ixvera.Proglibs.Ipc2.IStub
    {
        readonly byte mModuleId;
        readonly Ixvera.Proglibs.Ipc2.ConnectionHandler mConnection;
        readonly IInterfaceBrokers mBrokers;
        /// <summary>
        /// Starts at 1; DecreaseReferenceCount subtracts whole batches, so a count of 3 minus a
        /// release of 3 gives 0.
        /// </summary>
        int mReferenceCount = 1;
        internal ServerSessionStub(object key, int id, Ixvera.Proglibs.Ipc2.ConnectionHandler ch, IInterfaceBrokers brokers, IServerSession instance)
        {
            mModuleId = ch.GetModuleId("ulogi");
            this.Key = key;
            this.Id = id;
            this.mConnection = ch;
            this.mBrokers = brokers;
            this.Instance = instance;
        }
        internal IServerSession Instance { get; }
        public int Id { get; }
        public object Key { get; }
        /// <summary>
        /// Returns true for every method id, remove-ref and unregister included.
        /// </summary>
        public bool LogCall(int methodId)
        {
            return true;
        }
        public Ixvera.Proglibs.Ipc2.ByteStream Receive(Ixvera.Proglibs.Ipc2.ByteStream data, Ixvera.Proglibs.Ipc2.ConnectionHandler ch)
        {
            Ixvera.Proglibs.Ipc2.ByteStream res = null;
            // The stub id that the proxy writes first is not read here, so the reader must already
            // be past it; the module byte is read only to advance the stream.
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Decode(data.Reader, ch);
            var methodId = Ixvera.Proglibs.Ipc2.IntMarshaller.Decode(data.Reader, ch);
            var method = (FunctionID)methodId;
            switch (method)
            {
                case FunctionID.SERVERSESSION__REMOVE_REF: {
                    // This is the count that the proxy accumulated, for example 4 after three
                    // increments.
                    var decreaseAmount = Ixvera.Proglibs.Ipc2.IntMarshaller.Decode(data.Reader, ch);
                    DecreaseReferenceCountLocked(decreaseAmount);
                    res = ch.Allocate(0);
                    ch.Free(data);
                    break;
                }
                case FunctionID.SERVERSESSION_UNREGISTER: {
                    ch.Free(data);
                    // Unregister is only forwarded to the instance; the stub's own registration
                    // and count are left untouched.
                    Instance.Unregister();
                    res = ch.Allocate(0);
                    break;
                }
                case FunctionID.SERVERSESSION_LOG_PRESTART: {
                    var prestartEvent = Ixvera.IFace.Logmonitor.LogMessageMarshaller.Decode(data.Reader, ch, mBrokers);
                    // Arguments are decoded before the request buffer is freed, since the reader
                    // reads from it; freeing before the call releases the buffer while the
                    // instance runs.
                    ch.Free(data);
                    Instance.LogPrestart(prestartEvent);
                    // Every method returns void, so the reply is an empty buffer.
                    res = ch.Allocate(0);
                    break;
                }
                case FunctionID.SERVERSESSION_LOG_LICENSES: {
                    var licenses = LicenseListMarshaller.Decode(data.Reader, ch, mBrokers);
                    ch.Free(data);
                    Instance.LogLicenses(licenses);
                    res = ch.Allocate(0);
                    break;
                }
                case FunctionID.SERVERSESSION_LOG_SETTINGS: {
                    var settings = SettingsListMarshaller.Decode(data.Reader, ch, mBrokers);
                    ch.Free(data);
                    Instance.LogSettings(settings);
                    res = ch.Allocate(0);
                    break;
                }
                case FunctionID.SERVERSESSION_LOG_ACCESSOIRIES: {
                    var accessories = AccessoiryListMarshaller.Decode(data.Reader, ch, mBrokers);
                    ch.Free(data);
                    Instance.LogAccessoiries(accessories);
                    res = ch.Allocate(0);
                    break;
                }
                case FunctionID.SERVERSESSION_LOG_PRODUCT_INFORMATION: {
                    var productInformation = ProductInformationListMarshaller.Decode(data.Reader, ch, mBrokers);
                    ch.Free(data);
                    Instance.LogProductInformation(productInformation);
                    res = ch.Allocate(0);
                    break;
                }
                case FunctionID.SERVERSESSION_LOG_INSTALLATION_INFORMATION: {
                    var installationInformation = InstallationInformationMarshaller.Decode(data.Reader, ch, mBrokers);
                    ch.Free(data);
                    Instance.LogInstallationInformation(installationInformation);
                    res = ch.Allocate(0);
                    break;
                }
                case FunctionID.SERVERSESSION_LOG_WORKFLOW_INFORMATION: {
                    var workflowInformation = WorkflowInformationMarshaller.Decode(data.Reader, ch, mBrokers);
                    ch.Free(data);
                    Instance.LogWorkflowInformation(workflowInformation);
                    res = ch.Allocate(0);
                    break;
                }
                case FunctionID.SERVERSESSION_LOG_UI_ACTION: {
                    var uiAction = UiActionMarshaller.Decode(data.Reader, ch, mBrokers);
                    ch.Free(data);
                    Instance.LogUiAction(uiAction);
                    res = ch.Allocate(0);
                    break;
                }
                case FunctionID.SERVERSESSION_FLUSH: {
                    ch.Free(data);
                    // The stub only forwards Flush; any flushing work happens in the
                    // implementation.
                    Instance.Flush();
                    res = ch.Allocate(0);
                    break;
                }
                default: {
                      // An unknown id leaves res null, which is what Receive then returns.
                      Ixvera.Proglibs.Dus.Dus.Fatal("Unsupported method: " + methodId);
                    break;
                }
            }
            return res;
        }
        public void IncreaseReferenceCount()
        {
            ++mReferenceCount;
        }
        public int DecreaseReferenceCount(int amount)
        {
            // Returns the count after subtraction, for example 2 - 2 = 0; a result below zero
            // fails the assertion.
            mReferenceCount -= amount;
           Ixvera.Proglibs.Dus.Dus.Assert(mReferenceCount >= 0, "Negative reference count");
            return mReferenceCount;
        }
        void DecreaseReferenceCountLocked(int amount)
        {
            // Hands the decrease to the connection handler, passing this stub and its interface
            // type, instead of changing the count directly.
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IServerSession));
        }
    }
}
