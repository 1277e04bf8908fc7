using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SocketLibs
{
    /// <summary>
    /// TCP通信用のサーバ側の機能をまとめたクラスです
    /// </summary>
    public class TcpSocketServer
    {
        private readonly IPAddress _IPAddress;
        private readonly int _Port;
        private Socket _Listener;
        private bool IsStarting;

        public event Action<TcpSocket> ClientAcceptEvent;
        public event Action EndServerEvent;

        public ManualResetEvent allDone = new ManualResetEvent(false);
        List<TcpSocket> Clients = new List<TcpSocket>();

        /// <summary>
        /// TCP通信用のサーバ機能をまとめたクラスのコンストラクタです
        /// </summary>
        /// <param name="IPAddress">IPアドレスを指定します</param>
        /// <param name="Port">利用ポートを指定します</param>
        public TcpSocketServer(IPAddress IPAddress, int Port)
        {
            _IPAddress = IPAddress;
            _Port = Port;
        }

        /// <summary>
        /// サーバソケットの受信を開始します
        /// </summary>
        public void StartListening()
        {
            var LocalEndPoint = new IPEndPoint(_IPAddress, _Port);
            _Listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                _Listener.Bind(LocalEndPoint);
                // The backlog of 1000 limits how many pending connections the OS queues before
                // accept picks them up.
                _Listener.Listen(1000);

                IsStarting = true;
                while (IsStarting)
                {
                    allDone.Reset();
                    // BeginAccept returns at once; the callback signals allDone so this loop can
                    // post the next accept. The IsStarting flag is checked again once a client has
                    // been accepted or StopServer has closed the listener.
                    _Listener.BeginAccept(new AsyncCallback(AcceptCallback), _Listener);
                    allDone.WaitOne();
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            finally
            {
                // Raised on both normal exit and failure, for example when Bind fails because the
                // port is in use.
                if (EndServerEvent != null)
                    EndServerEvent();
            }
        }

        /// <summary>
        /// サーバソケットの受信を終了します
        /// </summary>
        public void StopServer()
        {
            IsStarting = false;
            // Closing the listener ends the pending accept, so the listening loop wakes and ends.
            if (_Listener != null)
                _Listener.Close();
        }

        /// <summary>
        /// クライアント側から接続を受け付けたときに起動するメソッドです
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {
            // Signalled first so the listening loop can post the next accept while this client is
            // being set up.
            allDone.Set();

            TcpSocket client;
            try
            {
                client = new TcpSocket(_Listener.EndAccept(ar));
            }
            catch (Exception e)
            {
                // Reached when the accept fails, for example after StopServer closed the listener.
                Console.WriteLine(e.ToString());
                return;
            }

            if (ClientAcceptEvent != null)
                ClientAcceptEvent(client);

            // The handler runs before receiving starts, so it can subscribe to ReceiveDataEvent
            // without missing data.
            // Accept callbacks can run at the same time, so the list is locked.
            lock (Clients)
                Clients.Add(client);
            client.DisconnectEvent += () =>
            {
                lock (Clients)
                    Clients.Remove(client);
            };

            client.Receive();
        }
    }
}
