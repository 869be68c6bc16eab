using System;

namespace Ixvera.IFace.Ulogi
{
    class UsagelogServerProxy : IUsagelogServer, Ixvera.Proglibs.Ipc2.IProxy
    {
        /// <summary>
        /// Set before the release message goes out, so the finalizer will not release again.
        /// </summary>
        bool mDisposed;
        Ixvera.Proglibs.Ipc2.ConnectionHandler mConnectionHandler;
        readonly IInterfaceBrokers mBrokers;
        byte mModuleId;
        public int StubId { get; }
        /// <summary>
        /// Starts at 1 and is sent in full as the decrease amount when references are released.
        /// </summary>
        int mReferenceCount = 1;
        internal UsagelogServerProxy(int stubId, Ixvera.Proglibs.Ipc2.ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
        {
            StubId = stubId;
            mConnectionHandler = connectionHandler;
            mBrokers = brokers;
            mModuleId = mConnectionHandler.GetModuleId("ulogi");
        }
        ~UsagelogServerProxy()
        {
            // Failures are swallowed because an exception leaving a finalizer ends the process.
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
            mDisposed = true;
            if (mConnectionHandler.IsConnected)
            {
                // The 9-byte header plus the 4-byte count.
                var data = mConnectionHandler.Allocate(13);
                Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
                Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
                Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.USAGELOGSERVER__REMOVE_REF, mConnectionHandler);
                Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, mReferenceCount, mConnectionHandler);
                var receiveData = mConnectionHandler.Send(data, true);
                mConnectionHandler.Free(receiveData);
            }
            // Removed from the handler even when disconnected and nothing was sent.
            mConnectionHandler.RemoveProxy(StubId);
        }
        public void IncreaseReferenceCount()
        {
            lock (this) {
                mReferenceCount++;
            }
        }
        public Ixvera.Proglibs.Ipc2.ConnectionHandler GetConnectionHandler()
        {
            return mConnectionHandler;
        }
        public IServerSession RegisterClient(string name)
        {
            int size = 9;
            // Request length is the 9-byte header plus whatever StringMarshaller reports for the
            // name.
            size += Ixvera.Proglibs.Ipc2.StringMarshaller.SizeOf(name);
            var data = mConnectionHandler.Allocate(size);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.USAGELOGSERVER_REGISTER_CLIENT, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.StringMarshaller.Encode(data.Writer, name, mConnectionHandler);
            var receiveData = mConnectionHandler.Send(data, true);
            // A reply is needed to decode the returned session, so a lost connection, seen as a
            // null reply, is caught here before Decode would read from it.
            Ixvera.Proglibs.Dus.Dus.Assert(receiveData!=null, "The connection was lost unexpectedly during method call but 'UsagelogServer.RegisterClient' has a return value or out params!");
            // On the client this yields a proxy for the session stub that the server created or
            // reused for this call.
            IServerSession ret = ServerSessionMarshaller.Decode(receiveData.Reader, mConnectionHandler, mBrokers);
            mConnectionHandler.Free(receiveData);
            // Keeps the proxy alive until the reply is decoded, so finalization cannot release the
            // server stub mid-call.
            GC.KeepAlive(this);
            return ret;
            
        }

        public void Flush()
        {
            var data = mConnectionHandler.Allocate(9);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, StubId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.ByteMarshaller.Encode(data.Writer, mModuleId, mConnectionHandler);
            Ixvera.Proglibs.Ipc2.IntMarshaller.Encode(data.Writer, (int)FunctionID.USAGELOGSERVER_FLUSH, mConnectionHandler);
            var receiveData = mConnectionHandler.Send(data, true);
            mConnectionHandler.Free(receiveData);
            GC.KeepAlive(this);
            
            
        }

    }
}
