/*
 * Wraps a connected socket with an asynchronous receive loop, sends that return before they
 * finish, and a disconnect path that closes the socket and raises DisconnectEvent. Receive posts a
 * read into the shared buffer, and ReceiveCallback copies the received bytes, raises
 * ReceiveDataEvent and then posts the next read. A zero-length read or a failed read calls
 * Disconnect, whose callback or catch block reaches CloseSocket. Errors are written to the console
 * instead of thrown, except those from BeginSend in Send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SocketLibs
{
    /// <summary>
    /// TcpSocketの基底クラスです。クライアントとサーバで通信する際は、
    /// TcpSocketServerクラスと、TcpSocketClientクラスを使用してください
    /// </summary>
    public class TcpSocket
    {
        /// <summary>
        /// Static, so one setting covers every instance; when true, Send logs each payload length.
        /// </summary>
        public static bool DebugMode = false;

        //接続用SocketClass
        protected Socket _Socket;

        private const int _BufferMaxSize = 65535;
        /// <summary>
        /// Every read writes into this same array, so received bytes must be copied out before the
        /// next read is posted.
        /// </summary>
        private byte[] _Buffer = new byte[_BufferMaxSize];

        //送信フラグ
        ManualResetEvent _SendDone = new ManualResetEvent(false);

        public event Action<IEnumerable<byte>> ReceiveDataEvent;
        public event Action DisconnectEvent;

        public string GetRemoteIP
        {
            get
            {
                if (_Socket == null)
                    return "";

                // The result has the form address, colon, port.
                var remote = (IPEndPoint)_Socket.RemoteEndPoint;
                return remote.Address.ToString() + ":" + remote.Port;
            }
        }

        protected TcpSocket() { }

        public TcpSocket(Socket Socket)
        {
            _Socket = Socket;
        }

        /// <summary>
        /// 非同期でデータの受信を開始します。
        /// </summary>
        public void Receive()
        {
            try
            {
                _Socket.BeginReceive(_Buffer, 0, _BufferMaxSize, 0,
                                            new AsyncCallback(ReceiveCallback), null);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // A count of zero means the peer closed its side, so the connection is taken down.
                int RecvDatalength = _Socket.EndReceive(ar);

                if (RecvDatalength == 0)
                {
                    Disconnect();
                }
                else
                {
                    //通信受信
                    var Buf = _Buffer.Take(RecvDatalength).ToArray();

                    // The handler runs on the callback thread before the next read is posted, so a
                    // slow handler delays further receiving.
                    if (ReceiveDataEvent != null)
                        ReceiveDataEvent(Buf);

                    //再受信
                    Receive();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // A failed receive, such as a reset by the peer, closes the connection too.
                Disconnect();
            }
        }

        /// <summary>
        /// 指定したデータを送信します
        /// </summary>
        /// <param name="Data">送信するデータを指定します</param>
        public void Send(byte[] Data)
        {
            if (DebugMode)
                Console.WriteLine("Send Length:{0}", Data.Length);

            // No try block here, so an exception from BeginSend reaches the caller, unlike the
            // other methods.
            _Socket.BeginSend(Data, 0, Data.Length, 0,
                                    new AsyncCallback(SendCallback), null);
        }

        void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Failures completing the send are only logged, so the caller is not told.
                _Socket.EndSend(ar);
                _SendDone.Set();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// 非同期で接続しているソケットを切断します。
        /// 切断完了時はDisconnectEvent(Action)が発生します。
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // Passing false means the socket is not reused. If the socket was already closed
                // and nulled, this call throws, and the catch reaches CloseSocket, which returns
                // early, so repeated calls are harmless.
                _Socket.BeginDisconnect(false, new AsyncCallback(DisconnectCallback), null);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                CloseSocket();
            }
        }

        void DisconnectCallback(IAsyncResult ar)
        {
            try
            {
                _Socket.EndDisconnect(ar);
                CloseSocket();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // Closing on failure as well means DisconnectEvent is still raised when the
                // graceful disconnect fails.
                CloseSocket();
            }
        }

        /// <summary>
        /// Closes the socket and raises DisconnectEvent, only once however many paths get here.
        /// </summary>
        void CloseSocket()
        {
            // Set to null before Close so GetRemoteIP does not touch a disposed socket. Any
            // later Send or Receive throws.
            var Socket = Interlocked.Exchange(ref _Socket, null);
            // Only the caller that swapped out the live socket continues, so Close and the event
            // run once.
            if (Socket == null)
                return;

            Socket.Close();
            // The event runs on whichever thread reached this point, often a socket callback
            // thread.
            if (DisconnectEvent != null)
                DisconnectEvent();
        }
    }
}
