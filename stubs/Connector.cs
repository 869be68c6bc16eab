// Stand-in for the maker's IPC runtime Ixvera.Proglibs.Ipc2 (see Ipc2.cs): the connector base. A
// server listens on TCP at the port that the environment variable IPC2_PORT gives (47110 when it is
// unset), on 127.0.0.1 unless remote clients are allowed, and serves each connection on a thread of
// its own. A connection opens with a handshake that carries the service name and the protocol
// checksum.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixvera.Proglibs.Ipc2
{
    public class Connector
    {
        const int DEFAULT_PORT = 47110;
        string mProtocolChksum;
        TcpListener mListener;

        static int Port => int.TryParse(Environment.GetEnvironmentVariable("IPC2_PORT"), out var port) ? port : DEFAULT_PORT;

        public void SetProtocolChksum(string chksum)
        {
            mProtocolChksum = chksum;
        }

        public void RegisterServerImpl(string name, bool allowRemote, Type type, object instance, Func<object, int, ConnectionHandler, IStub> makeStub, List<string> modules)
        {
            var listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, Port);
            listener.Start();
            mListener = listener;
            string chksum = mProtocolChksum;
            StartThread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ch = new ConnectionHandler(listener.AcceptTcpClient(), true, modules);
                        StartThread(() => ch.Serve(name, chksum, type, instance, makeStub));
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // The listener was stopped.
                }
            });
        }

        public void UnregisterServerImpl()
        {
            mListener?.Stop();
            mListener = null;
        }

        /// <summary>
        /// A null host is this machine. Throws when the server refuses the handshake.
        /// </summary>
        public ConnectionHandler ConnectImpl(string name, string host, List<string> modules)
        {
            var ch = new ConnectionHandler(new TcpClient(host ?? "localhost", Port), false, modules);
            var hello = ch.Allocate(StringMarshaller.SizeOf(name) + StringMarshaller.SizeOf(mProtocolChksum));
            StringMarshaller.Encode(hello.Writer, name, ch);
            StringMarshaller.Encode(hello.Writer, mProtocolChksum, ch);
            var answer = ch.Send(hello, true);
            string refusal = answer == null ? "connection lost" : StringMarshaller.Decode(answer.Reader, ch);
            ch.Free(answer);
            if (refusal != null)
            {
                ch.Close();
                throw new IOException("Connection to " + name + " refused: " + refusal);
            }
            return ch;
        }

        public void DisconnectImpl(ConnectionHandler handler)
        {
            handler.Close();
        }

        static void StartThread(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }
    }
}
