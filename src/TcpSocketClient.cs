/*
 * Connects to a fixed endpoint over IPv4 TCP and, once connected, starts the inherited receive
 * loop. StartClient blocks its caller. It begins an asynchronous connect and polls its completion
 * every 100 ms until ConnectTimeOut seconds have passed, then waits on ConnectDone for
 * ConnectCallback. ConnectCallback completes the connect, starts receiving, raises
 * ConnectSuccessEvent and sets ConnectDone. On failure it raises UnConnectEvent and also sets
 * ConnectDone.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SocketLibs
{
    /// <summary>
    /// TCPソケット通信を提供するクラスです。
    /// </summary>
    public class TcpSocketClient : TcpSocket
    {
        private readonly IPAddress _IPAddress;
        private readonly int _Port;
        ManualResetEvent ConnectDone = new ManualResetEvent(false);

        /// <summary>
        /// In seconds. With the default of 5, StartClient polls about 50 times at 100 ms before
        /// giving up.
        /// </summary>
        public int ConnectTimeOut = 5;

        /// <summary>
        /// TCPソケット通信クラスのコンストラクタです
        /// </summary>
        /// <param name="IPAddress">接続するIPアドレスを指定します</param>
        /// <param name="Port">接続するポートを指定します</param>
        public TcpSocketClient(IPAddress IPAddress, int Port)
        {
            _IPAddress = IPAddress;
            _Port = Port;
        }

        /// <summary>
        /// TCPソケット通信クラスのコンストラクタです
        /// </summary>
        /// <param name="IPString">接続するIPアドレスを指定します</param>
        /// <param name="Port">接続するポートを指定します</param>
        public TcpSocketClient(string IPString, int Port)
        {
            // IPAddress.Parse throws on text that is not an address, so a bad string fails here in
            // the constructor.
            _IPAddress = IPAddress.Parse(IPString);
            _Port = Port;
        }

        public event Action UnConnectEvent;
        public event Action ConnectSuccessEvent;

        /// <summary>
        /// TCP通信を開始します
        /// </summary>
        public void StartClient()
        {
            try
            {
                //ネット接続
                Console.WriteLine("Connect...");
                var ipe = new IPEndPoint(_IPAddress, _Port);
                _Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                _Socket.SendTimeout = 3000;
                _Socket.ReceiveTimeout = 3000;
                var result = _Socket.BeginConnect(ipe, new AsyncCallback(ConnectCallback), null);

                // For example, ConnectTimeOut of 5 sets a deadline 5 seconds from now, checked
                // after each 100 ms sleep.
                DateTime TimeOutDate = DateTime.Now.AddSeconds(ConnectTimeOut);
                while (!result.IsCompleted)
                {
                    if (DateTime.Now > TimeOutDate)
                    {
                        if (UnConnectEvent != null)
                            UnConnectEvent();

                        // Returns without waiting on ConnectDone, and the pending connect is not
                        // cancelled, so ConnectCallback may still run later and raise its events.
                        return;
                    }

                    Thread.Sleep(100);
                }

                // This waits up to 10 seconds for ConnectCallback to finish its work after the
                // connect completes.
                ConnectDone.WaitOne(TimeSpan.FromSeconds(10));
                return;
            }
            catch (Exception e)
            {
                if (UnConnectEvent != null)
                    UnConnectEvent();

                Console.WriteLine(e.ToString());
            }
        }

        void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                _Socket.EndConnect(ar);

                // Receiving starts before ConnectSuccessEvent is raised.
                Receive();

                if (ConnectSuccessEvent != null)
                    ConnectSuccessEvent();

                ConnectDone.Set();
            }
            catch (Exception e)
            {
                if (UnConnectEvent != null)
                    UnConnectEvent();

                Console.WriteLine(e.ToString());
                // StartClient need not wait for a connect that has failed.
                ConnectDone.Set();
            }
        }
    }
}
