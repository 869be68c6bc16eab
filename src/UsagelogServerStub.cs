using Ixvera.IFace.Licenses;
using Ixvera.IFace.Logmonitor;
using Ixvera.IFace.Datetime;
using Ixvera.IFace.Systemconfig;
using Ixvera.Proglibs.Ipc2;
using Ixvera.Proglibs.Dus;


namespace Ixvera.IFace.Ulogi
{
    // Stub for the Usagelog service.
    internal class UsagelogServerStub : IStub
    {
        // The module ID is fetched once when the service object is created.
        private readonly byte mModuleId;

        // The event loop we are in.
        private readonly ConnectionHandler mConnection;

        // The broker bundle.
        private readonly IInterfaceBrokers mBrokers;

    	// The server version transmitted in the connection handshake.
		private const string SERVER_VERSION = "1.0.0";

        // The reference count, meaningful only within the server
        // process.
        private int mReferenceCount = 1;

        // Our constructor.
        // Instance is the service object in the server process.
        internal UsagelogServerStub(object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IUsagelogServer instance)
        {
            mModuleId = ch.GetModuleId("ulogi");
            this.Key = key;
            this.Id = id;
            mConnection = ch;
            mBrokers = brokers;
            this.Instance = instance;
        }

        // Returns the service object in the server process.  Used internally by the dispatch
        // process to call the service object directly, and by service methods for callbacks.
        internal IUsagelogServer Instance
        {
            get;
        }

    	
        // This stub's id number, meaningful only within the server
        // process.
        public int Id
        {
            get;
        }


        // This service object's key.
        public object Key
        {
            get;
        }

        public bool LogCall(int methodId)
        {
            return true;
        }


        // Receive()
        // This is where the work is actually done within a
        // server.  e.g. a network stub might send data
        // to a skeleton.  In this example we actually do
        // the work here.  We might also do some more work
        // in ConnectionHandler's dispatch().

        // We're given two arguments, a ConnectionHandler and
        // incoming arguments from a byte stream.  We want to take
        // the incoming buffer and deserialize the arguments, run
        // the call, take the return value and serialize it,
        // and return a buffer to dispatch() with the return value
        // in it.  
        public ByteStream Receive(ByteStream data, ConnectionHandler ch)
    	{
        // Stays null only when the default branch runs; Dus.Fatal is expected not to return,
        // otherwise the caller receives null.
        ByteStream res = null;

        // Decode the module ID and discard it.
        ByteMarshaller.Decode(data.Reader, ch);

        // Figure out which method ID is being called.
        int methodId = IntMarshaller.Decode(data.Reader, ch);
        // The cast accepts any integer, so an id with no enum member reaches the default branch
        // rather than failing here.
        FunctionID method = (FunctionID)methodId;

        // Invoke the method on the service object.
        switch (method)
        {

        case FunctionID.USAGELOGSERVER__CONNECT:
            {
                // Sizes are summed before allocating so the reply buffer is exactly as large as
                // what is written into it; adding a field means adding its SizeOf here too.
                int sizeOfResult = 0;
                sizeOfResult += UsagelogServerMarshaller.SizeOf(this.Instance);
                sizeOfResult += StringMarshaller.SizeOf(SERVER_VERSION);

                res = ch.Allocate(sizeOfResult);
                // The request buffer is released before encoding because nothing more is read from
                // it.
                ch.Free(data);

                UsagelogServerMarshaller.Encode(res.Writer, this.Instance, ch, mBrokers);
                StringMarshaller.Encode(res.Writer, SERVER_VERSION, ch);
                break;
            }


        case FunctionID.USAGELOGSERVER__REMOVE_REF:
            {
                // The amount comes from the caller and is applied as is; a value larger than the
                // current count drives the count negative and trips the assert in
                // DecreaseReferenceCount.
                int amount = IntMarshaller.Decode(data.Reader, ch);

                this.DecreaseReferenceCountLocked(amount);

                res = ch.Allocate(0);
                ch.Free(data);
                break;
            }

        case FunctionID.USAGELOGSERVER_REGISTER_CLIENT:
            {
                string name = StringMarshaller.Decode(data.Reader, ch);

                // The name is fully decoded first, so the request buffer can be released before
                // the service call runs.
                ch.Free(data);
            
                IServerSession session = this.Instance.RegisterClient(name);
            
                int sizeOfResult = 0;
                sizeOfResult += ServerSessionMarshaller.SizeOf(session);
                // The result is sized after the call returns, since the session object to encode
                // only exists then.
                res = ch.Allocate(sizeOfResult);
                ServerSessionMarshaller.Encode(res.Writer, session, ch, this.mBrokers);
                break;
            }

        case FunctionID.USAGELOGSERVER_FLUSH:
            {



                // Flush takes no arguments, so the request buffer is released before the call.
                ch.Free(data);

                this.Instance.Flush();

            
                // A zero-length reply still goes back, so the caller can tell the flush has
                // finished.
                res = ch.Allocate(0);
                break;
            }


		default:
            // Only the USAGELOGSERVER ids are handled here; the SERVERSESSION ids fall through to
            // this branch as well.
            Dus.Fatal("Unsupported method: " + methodId);
            break;
        }

        return res;
    	}

        // Increment our reference count.
        // Used only on the server side.
        public void IncreaseReferenceCount()
        {
            mReferenceCount += 1;
        }


        // Decrement our reference count.
        // Retval is the new reference count, usually ignored.
        // Used only on the server side.
        public int DecreaseReferenceCount(int amount)
        {
            // No lower bound is enforced beyond the assert, so the returned value can be negative
            // if the assert does not stop execution.
            mReferenceCount -= amount;
            Dus.Assert(mReferenceCount >= 0, "Negative reference count");
            return mReferenceCount;
        }

        // Calls through to ConnectionHandler.DecreaseStubReferenceCount, but locks the connection via the stub mutex to ensure that
        // we (a) send the correct refcount, calculated after we lock the handler connection, and (b) don't allow the return message
        // to mess up a future method call on a re-created connection.
        private void DecreaseReferenceCountLocked(int amount)
        {
            // Passing the interface type lets the connection handler know which interface this
            // stub serves when it drops the count.
            mConnection.DecreaseStubReferenceCount(this, amount, typeof(IUsagelogServer));
        }
    }
}
