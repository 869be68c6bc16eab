using System;
using System.Collections.Generic;

namespace Ixvera.IFace.Ulogi
{
    class ServerSessionProxy : IServerSession, Ixvera.Proglibs.Ipc2.IProxy
    {
        /// <summary>
        /// Set at the start of ReleaseReferences so the finalizer does not release the same
        /// references a second time.
        /// </summary>
        bool mDisposed;
        Ixvera.Proglibs.Ipc2.ConnectionHandler mConnectionHandler;
        readonly IInterfaceBrokers mBrokers;
        /// <summary>
        /// Looked up once by name from the connection handler and sent in every request header.
        /// </summary>
        byte mModuleId;
        public int StubId { get; }
        /// <summary>
        /// Starts at 1, grows through IncreaseReferenceCount and is sent in full by
        /// ReleaseReferences; for example, three increments lead to 4 references being released in
        /// one message.
        /// </summary>
        int mReferenceCount = 1;
        internal ServerSessionProxy(int stubId, Ixvera.Proglibs.Ipc2.ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("ulogi");
        }
        /// <summary>
        /// An exception escaping a finalizer ends the process, so any failure while releasing from
        /// here is swallowed.
        /// </summary>
        ~ServerSessionProxy()
        {
            try
            {
                if (!mDisposed)
                {
                    ReleaseReferences();
                }
            }
            catch (System.Exception)
            {
            }
        }
        public void ReleaseReferences()
        {
            // Marked before sending, so a later finalizer run skips the release even if the send
            // below throws.
            mDisposed = true;
            // When the connection is gone nothing is sent, but the proxy is still dropped from the
            // handler below.
            if (mConnectionHandler.IsConnected)
            {
                // 13 bytes: the 9-byte header of stub id, module byte and function id, plus the
                // int reference count.
                var data = mConnectionHandler.Allocate(13);
                Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
                Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
                Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.SERVERSESSION__REMOVE_REF, mConnectionHandler);
                // Sends the whole accumulated count, which the stub hands on as one decrease
                // instead of one per reference.
                Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, mReferenceCount, mConnectionHandler);
                var receiveData = mConnectionHandler.Send(data, true);
                mConnectionHandler.Free(receiveData);
            }
            mConnectionHandler.RemoveProxy(StubId);
        }
        public void IncreaseReferenceCount()
        {
            // The lock keeps concurrent increments from losing counts.
            lock (this) {
                mReferenceCount++;
            }
        }

        public void Unregister()
        {
            // Calls with no arguments need only the 9-byte header.
            var data = mConnectionHandler.Allocate(9);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.SERVERSESSION_UNREGISTER, mConnectionHandler);
            var receiveData = mConnectionHandler.Send(data, true);
            mConnectionHandler.Free(receiveData);
            // Keeps this proxy reachable until Send has returned; otherwise the finalizer could
            // send the remove-ref message while the call is still pending.
            GC.KeepAlive(this);
            
            
        }

        public void LogPrestart(Ixvera.IFace.Logmonitor.LogMessage prestartEvent)
        {
            // Size is the 9-byte header plus the encoded message; for example, a message that
            // encodes to 40 bytes gives 9 + 40 = 49.
            int size = 9;
            size += Ixvera.IFace.Logmonitor.LogMessageMarshaller.SizeOf(prestartEvent);
            var data = mConnectionHandler.Allocate(size);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.SERVERSESSION_LOG_PRESTART, mConnectionHandler);
            // The argument follows the header, in the order that the stub's matching case decodes
            // it.
            Ixvera.IFace.Logmonitor.LogMessageMarshaller.Encode(data.Writer, prestartEvent, mConnectionHandler, mBrokers);
            var receiveData = mConnectionHandler.Send(data, true);
            mConnectionHandler.Free(receiveData);
            GC.KeepAlive(this);
            
            
        }

        public void LogLicenses(List<Ixvera.IFace.Licenses.LicenseName> licenses)
        {
            int size = 9;
            // SizeOf is taken before any byte is written, so Allocate gets the full request length
            // up front.
            size += LicenseListMarshaller.SizeOf(licenses);
            var data = mConnectionHandler.Allocate(size);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.SERVERSESSION_LOG_LICENSES, mConnectionHandler);
            LicenseListMarshaller.Encode(data.Writer, licenses, mConnectionHandler, mBrokers);
            var receiveData = mConnectionHandler.Send(data, true);
            mConnectionHandler.Free(receiveData);
            GC.KeepAlive(this);
            
            
        }

        public void LogSettings(List<string> settings)
        {
            int size = 9;
            // Uses SettingsListMarshaller, while LogProductInformation sends the same list type
            // with its own marshaller; each must stay paired with the decoder that the stub uses
            // for that function id.
            size += SettingsListMarshaller.SizeOf(settings);
            var data = mConnectionHandler.Allocate(size);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.SERVERSESSION_LOG_SETTINGS, mConnectionHandler);
            SettingsListMarshaller.Encode(data.Writer, settings, mConnectionHandler, mBrokers);
            var receiveData = mConnectionHandler.Send(data, true);
            mConnectionHandler.Free(receiveData);
            GC.KeepAlive(this);
            
            
        }

        public void LogAccessoiries(List<Ixvera.IFace.Systemconfig.ModuleType> accessories)
        {
            int size = 9;
            size += AccessoiryListMarshaller.SizeOf(accessories);
            var data = mConnectionHandler.Allocate(size);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
            // The function id selects the stub's switch case and must match the value that the
            // stub decodes for LogAccessoiries.
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.SERVERSESSION_LOG_ACCESSOIRIES, mConnectionHandler);
            AccessoiryListMarshaller.Encode(data.Writer, accessories, mConnectionHandler, mBrokers);
            var receiveData = mConnectionHandler.Send(data, true);
            mConnectionHandler.Free(receiveData);
            GC.KeepAlive(this);
            
            
        }

        public void LogProductInformation(List<string> productInformation)
        {
            int size = 9;
            // ProductInformationListMarshaller must stay in step with the decoder that the stub's
            // product-information case uses.
            size += ProductInformationListMarshaller.SizeOf(productInformation);
            var data = mConnectionHandler.Allocate(size);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.SERVERSESSION_LOG_PRODUCT_INFORMATION, mConnectionHandler);
            ProductInformationListMarshaller.Encode(data.Writer, productInformation, mConnectionHandler, mBrokers);
            var receiveData = mConnectionHandler.Send(data, true);
            mConnectionHandler.Free(receiveData);
            GC.KeepAlive(this);
            
            
        }

        public void LogInstallationInformation(InstallationInformation installationInformation)
        {
            int size = 9;
            size += InstallationInformationMarshaller.SizeOf(installationInformation);
            var data = mConnectionHandler.Allocate(size);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
            // The stub converts this int back to FunctionID and switches on it.
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.SERVERSESSION_LOG_INSTALLATION_INFORMATION, mConnectionHandler);
            InstallationInformationMarshaller.Encode(data.Writer, installationInformation, mConnectionHandler, mBrokers);
            var receiveData = mConnectionHandler.Send(data, true);
            mConnectionHandler.Free(receiveData);
            GC.KeepAlive(this);
            
            
        }

        public void LogWorkflowInformation(WorkflowInformation workflowInformation)
        {
            int size = 9;
            size += WorkflowInformationMarshaller.SizeOf(workflowInformation);
            var data = mConnectionHandler.Allocate(size);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.SERVERSESSION_LOG_WORKFLOW_INFORMATION, mConnectionHandler);
            WorkflowInformationMarshaller.Encode(data.Writer, workflowInformation, mConnectionHandler, mBrokers);
            var receiveData = mConnectionHandler.Send(data, true);
            mConnectionHandler.Free(receiveData);
            GC.KeepAlive(this);
            
            
        }

        /// <summary>
        /// Each UI action goes out as its own request; the proxy queues nothing.
        /// </summary>
        public void LogUiAction(UiAction uiAction)
        {
            int size = 9;
            size += UiActionMarshaller.SizeOf(uiAction);
            var data = mConnectionHandler.Allocate(size);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.SERVERSESSION_LOG_UI_ACTION, mConnectionHandler);
            UiActionMarshaller.Encode(data.Writer, uiAction, mConnectionHandler, mBrokers);
            var receiveData = mConnectionHandler.Send(data, true);
            mConnectionHandler.Free(receiveData);
            GC.KeepAlive(this);
            
            
        }

        /// <summary>
        /// Sends only the header; the proxy keeps no buffered data of its own, so any flushing
        /// happens on the remote side.
        /// </summary>
        public void Flush()
        {
            var data = mConnectionHandler.Allocate(9);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.SERVERSESSION_FLUSH, mConnectionHandler);
            var receiveData = mConnectionHandler.Send(data, true);
            mConnectionHandler.Free(receiveData);
            GC.KeepAlive(this);
            
            
        }

    }
}
