using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace SocketLibs.Tests
{
    /// <summary>
    /// Runs a real TcpSocketServer and real TcpSocketClients on 127.0.0.1, on ports picked free
    /// at run time. Every wait for an event is bounded.
    /// </summary>
    public class TcpSocketTests
    {
        static readonly TimeSpan _Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Records what one end hears: the bytes in the order they came, and its disconnect.
        /// </summary>
        class Recorder
        {
            readonly List<byte> _Bytes = new List<byte>();
            public readonly ManualResetEventSlim Disconnected = new ManualResetEventSlim(false);

            public Recorder(TcpSocket Socket)
            {
                Socket.ReceiveDataEvent += Data => { lock (_Bytes) _Bytes.AddRange(Data); };
                Socket.DisconnectEvent += () => Disconnected.Set();
            }

            /// <summary>
            /// Waits until Count bytes have come, however they were split, and takes them.
            /// </summary>
            public string Take(int Count)
            {
                Assert.True(SpinWait.SpinUntil(() => { lock (_Bytes) return _Bytes.Count >= Count; }, _Wait));
                lock (_Bytes)
                {
                    var Text = Encoding.UTF8.GetString(_Bytes.Take(Count).ToArray());
                    _Bytes.RemoveRange(0, Count);
                    return Text;
                }
            }
        }

        /// <summary>
        /// A server and a client connected to it, with a recorder on each end.
        /// </summary>
        class Connection
        {
            public readonly int Port = FreePort();
            public TcpSocketServer Server;
            public TcpSocketClient Client;
            public TcpSocket Accepted;
            public Recorder ServerSide;
            public Recorder ClientSide;

            public Connection(Func<int, TcpSocketClient> MakeClient)
            {
                var AcceptDone = new ManualResetEventSlim(false);
                var Connected = new ManualResetEventSlim(false);
                Server = StartServer(Port);
                // The handler runs before the socket starts receiving, so its recorder misses
                // nothing.
                Server.ClientAcceptEvent += Socket =>
                {
                    Accepted = Socket;
                    ServerSide = new Recorder(Socket);
                    AcceptDone.Set();
                };

                Client = MakeClient(Port);
                ClientSide = new Recorder(Client);
                Client.ConnectSuccessEvent += () => Connected.Set();
                Client.StartClient();

                Assert.True(Connected.Wait(_Wait));
                Assert.True(AcceptDone.Wait(_Wait));
            }
        }

        static int FreePort()
        {
            var Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Listener.Stop();
            return Port;
        }

        /// <summary>
        /// Runs StartListening on a background thread, as it blocks, and waits until the port
        /// listens.
        /// </summary>
        static TcpSocketServer StartServer(int Port)
        {
            var Server = new TcpSocketServer(IPAddress.Loopback, Port);
            new Thread(Server.StartListening) { IsBackground = true }.Start();
            Assert.True(SpinWait.SpinUntil(
                () => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == Port), _Wait));
            return Server;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ClientConnectsAndBothEndsKnowEachOther(bool FromString)
        {
            var Ends = new Connection(Port => FromString
                ? new TcpSocketClient("127.0.0.1", Port)
                : new TcpSocketClient(IPAddress.Loopback, Port));

            var ClientEnd = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Single(c => c.RemoteEndPoint.Port == Ends.Port).LocalEndPoint;
            Assert.Equal("127.0.0.1:" + Ends.Port, Ends.Client.GetRemoteIP);
            Assert.Equal("127.0.0.1:" + ClientEnd.Port, Ends.Accepted.GetRemoteIP);
        }

        [Fact]
        public void MessagesGoBothWaysWholeAndInOrder()
        {
            var Ends = new Connection(Port => new TcpSocketClient(IPAddress.Loopback, Port));
            IEnumerable<byte> Kept = null;
            Ends.Accepted.ReceiveDataEvent += Data => Kept = Kept ?? Data;

            foreach (var Message in new[] { "first message", "second" })
            {
                Ends.Client.Send(Encoding.UTF8.GetBytes(Message));
                Assert.Equal(Message, Ends.ServerSide.Take(Message.Length));

                Ends.Accepted.Send(Encoding.UTF8.GetBytes("re: " + Message));
                Assert.Equal("re: " + Message, Ends.ClientSide.Take(Message.Length + 4));
            }
            // Data kept by a handler still holds its own message after later ones came.
            Assert.Equal("first message", Encoding.UTF8.GetString(Kept.ToArray()));
        }

        [Fact]
        public void DisconnectClosesBothEnds()
        {
            var Ends = new Connection(Port => new TcpSocketClient(IPAddress.Loopback, Port));

            Ends.Client.Disconnect();

            Assert.True(Ends.ClientSide.Disconnected.Wait(_Wait));
            Assert.Equal("", Ends.Client.GetRemoteIP);
            Assert.True(Ends.ServerSide.Disconnected.Wait(_Wait));
            // The server drops the closed client from its private list.
            var Clients = (List<TcpSocket>)typeof(TcpSocketServer)
                .GetField("Clients", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Ends.Server);
            Assert.True(SpinWait.SpinUntil(() => { lock (Clients) return Clients.Count == 0; }, _Wait));

            // A peer that resets the connection closes this end too.
            var Listener = new TcpListener(IPAddress.Loopback, 0);
            Listener.Start();
            var Client = new TcpSocketClient(IPAddress.Loopback, ((IPEndPoint)Listener.LocalEndpoint).Port);
            var ClientSide = new Recorder(Client);
            Client.StartClient();
            using (var Peer = Listener.AcceptSocket())
                Peer.LingerState = new LingerOption(true, 0);
            Listener.Stop();
            Assert.True(ClientSide.Disconnected.Wait(_Wait));
            Assert.Equal("", Client.GetRemoteIP);
        }

        [Fact]
        public void ConnectWithNothingListeningFails()
        {
            var Client = new TcpSocketClient(IPAddress.Loopback, FreePort());
            var Failed = new ManualResetEventSlim(false);
            bool Connected = false;
            Client.UnConnectEvent += () => Failed.Set();
            Client.ConnectSuccessEvent += () => Connected = true;
            Client.StartClient();

            Assert.True(Failed.Wait(_Wait));
            Assert.False(Connected);

            // Disconnect on the socket that never connected still closes it.
            var ClientSide = new Recorder(Client);
            Client.Disconnect();
            Assert.True(ClientSide.Disconnected.Wait(_Wait));
        }

        [Fact]
        public void ConnectTimeoutAndWrongAddressFamilyFail()
        {
            // Linux queues backlog + 1 connections, so with a backlog of 0 one filler fills it
            // and the next connect is never answered.
            using var Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            Listener.Listen(0);
            using var Filler = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Filler.Connect(Listener.LocalEndPoint);

            var Clients = new[]
            {
                new TcpSocketClient(IPAddress.Loopback, ((IPEndPoint)Listener.LocalEndPoint).Port) { ConnectTimeOut = 1 },
                new TcpSocketClient("::1", FreePort()),
            };
            foreach (var Client in Clients)
            {
                bool Failed = false;
                Client.UnConnectEvent += () => Failed = true;
                Client.StartClient();
                Assert.True(Failed);
            }
        }

        [Fact]
        public void ServerEndsWhenItsPortIsTakenOrItIsStopped()
        {
            int Port = FreePort();
            var First = StartServer(Port);
            var Ended = new ManualResetEventSlim(false);
            First.EndServerEvent += () => Ended.Set();

            var Second = new TcpSocketServer(IPAddress.Loopback, Port);
            var SecondEnded = new ManualResetEventSlim(false);
            Second.EndServerEvent += () => SecondEnded.Set();
            var SecondThread = new Thread(Second.StartListening) { IsBackground = true };
            SecondThread.Start();
            Assert.True(SecondThread.Join(_Wait));
            Assert.True(SecondEnded.IsSet);

            // StopServer ends the server and frees its port with no client connecting.
            First.StopServer();
            Assert.True(Ended.Wait(_Wait));
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners(), e => e.Port == Port);
        }
    }
}
