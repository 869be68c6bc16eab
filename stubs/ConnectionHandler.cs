// Stand-in for the maker's IPC runtime Ixvera.Proglibs.Ipc2 (see Ipc2.cs): one handler at each end
// of a TCP connection, over which frames (a 4-byte length, then that many bytes) pass one request
// and its reply at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace Ixvera.Proglibs.Ipc2
{
    public class ConnectionHandler
    {
        readonly TcpClient mClient;
        readonly BinaryReader mReader;
        readonly BinaryWriter mWriter;
        readonly List<string> mModules;
        // Guards the stub and proxy tables; Send has a lock of its own so that no request and reply
        // of one thread interleave with another's (a proxy's finalizer sends too).
        readonly object mLock = new object();
        readonly object mSendLock = new object();
        readonly Dictionary<int, (IStub Stub, Type Type)> mStubs = new Dictionary<int, (IStub, Type)>();
        readonly Dictionary<int, WeakReference<IProxy>> mProxies = new Dictionary<int, WeakReference<IProxy>>();
        int mNextStubId = 1;
        volatile bool mConnected = true;

        internal ConnectionHandler(TcpClient client, bool isServer, List<string> modules)
        {
            mClient = client;
            mClient.NoDelay = true;
            mReader = new BinaryReader(client.GetStream());
            mWriter = new BinaryWriter(new BufferedStream(client.GetStream()));
            IsServer = isServer;
            mModules = modules;
        }

        public bool IsServer { get; }
        public bool IsConnected => mConnected;

        /// <summary>
        /// The module's place in the list this end was given.
        /// </summary>
        public byte GetModuleId(string name) => (byte)mModules.IndexOf(name);

        public ByteStream Allocate(int size) => new ByteStream(new byte[size]);

        public void Free(ByteStream stream) => stream?.Dispose();

        /// <summary>
        /// Sends the request and returns the reply, or null once the connection is lost. Every
        /// request is answered, so the reply is always awaited.
        /// </summary>
        public ByteStream Send(ByteStream data, bool waitForReply)
        {
            lock (mSendLock)
            {
                try
                {
                    if (mConnected)
                    {
                        WriteFrame(data.Buffer);
                        var reply = ReadFrame();
                        if (reply != null)
                        {
                            return new ByteStream(reply);
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                }
                finally
                {
                    Free(data);
                }
                Close();
                return null;
            }
        }

        /// <summary>
        /// One stub per key and type: an existing one gains a reference, else make builds it.
        /// </summary>
        public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> make)
        {
            lock (mLock)
            {
                foreach (var entry in mStubs.Values)
                {
                    if (ReferenceEquals(entry.Stub.Key, key) && entry.Type == type)
                    {
                        entry.Stub.IncreaseReferenceCount();
                        return entry.Stub;
                    }
                }
                var stub = make(key, mNextStubId++, this);
                mStubs[stub.Id] = (stub, type);
                return stub;
            }
        }

        public IStub GetStub(int id)
        {
            lock (mLock)
            {
                return mStubs.TryGetValue(id, out var entry) ? entry.Stub : null;
            }
        }

        /// <summary>
        /// Drops the stub once its count reaches zero.
        /// </summary>
        public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
        {
            lock (mLock)
            {
                if (stub.DecreaseReferenceCount(amount) <= 0 && mStubs.TryGetValue(stub.Id, out var entry) && entry.Type == type)
                {
                    mStubs.Remove(stub.Id);
                }
            }
        }

        /// <summary>
        /// One proxy per stub id while it lives: an existing one gains a reference. Proxies are
        /// held weakly, so an unused one can be finalized and release its references.
        /// </summary>
        public IProxy GetOrCreateProxy(int id, Func<int, ConnectionHandler, IProxy> make)
        {
            lock (mLock)
            {
                if (mProxies.TryGetValue(id, out var weak) && weak.TryGetTarget(out var proxy))
                {
                    proxy.IncreaseReferenceCount();
                    return proxy;
                }
                proxy = make(id, this);
                mProxies[id] = new WeakReference<IProxy>(proxy);
                return proxy;
            }
        }

        public void RemoveProxy(int id)
        {
            lock (mLock)
            {
                mProxies.Remove(id);
            }
        }

        /// <summary>
        /// The server end: after the handshake each request names its stub, whose reply goes back.
        /// Stub 0 is the registered server's. Whatever fails ends this connection only.
        /// </summary>
        internal void Serve(string name, string chksum, Type type, object instance, Func<object, int, ConnectionHandler, IStub> makeStub)
        {
            try
            {
                var hello = new ByteStream(ReadFrame());
                string clientName = StringMarshaller.Decode(hello.Reader, this);
                string clientChksum = StringMarshaller.Decode(hello.Reader, this);
                string refusal = null;
                if (clientName != name)
                {
                    refusal = "no service " + clientName;
                }
                else if (chksum != null && clientChksum != null && chksum != clientChksum)
                {
                    refusal = "protocol checksum differs";
                }
                else
                {
                    lock (mLock)
                    {
                        mStubs[0] = (makeStub(instance, 0, this), type);
                    }
                }
                var answer = Allocate(StringMarshaller.SizeOf(refusal));
                StringMarshaller.Encode(answer.Writer, refusal, this);
                WriteFrame(answer.Buffer);
                if (refusal != null)
                {
                    return;
                }
                for (var request = ReadFrame(); request != null; request = ReadFrame())
                {
                    var data = new ByteStream(request);
                    var reply = GetStub(IntMarshaller.Decode(data.Reader, this)).Receive(data, this);
                    WriteFrame(reply.Buffer);
                    Free(reply);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Connection ended: " + e.Message);
            }
            finally
            {
                Close();
            }
        }

        internal void Close()
        {
            mConnected = false;
            mClient.Close();
        }

        byte[] ReadFrame()
        {
            try
            {
                int length = mReader.ReadInt32();
                var frame = mReader.ReadBytes(length);
                return frame.Length == length ? frame : null;
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }

        void WriteFrame(byte[] frame)
        {
            mWriter.Write(frame.Length);
            mWriter.Write(frame);
            mWriter.Flush();
        }
    }
}
