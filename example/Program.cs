using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using SocketLibs;

// Usage: dotnet run --project example -- PORT MESSAGE...
// An echo server and a client on 127.0.0.1: each message goes to the server and back.
int Port = int.Parse(args[0]);
var Wait = TimeSpan.FromSeconds(5);

var Server = new TcpSocketServer(IPAddress.Loopback, Port);
var ServerDisconnected = new ManualResetEvent(false);
Server.ClientAcceptEvent += Socket =>
{
    Socket.ReceiveDataEvent += Data => Socket.Send(Data.ToArray());
    Socket.DisconnectEvent += () =>
    {
        Console.WriteLine("server: client disconnected");
        ServerDisconnected.Set();
    };
};
// StartListening blocks, so it runs on its own thread; the client starts once the port listens.
new Thread(Server.StartListening) { IsBackground = true }.Start();
SpinWait.SpinUntil(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == Port), Wait);

var Client = new TcpSocketClient(IPAddress.Loopback, Port);
var Received = new List<byte>();
var ClientDisconnected = new ManualResetEvent(false);
Client.ReceiveDataEvent += Data => { lock (Received) Received.AddRange(Data); };
Client.DisconnectEvent += () =>
{
    Console.WriteLine("client: disconnected");
    ClientDisconnected.Set();
};
Client.StartClient();

foreach (var Message in args.Skip(1))
{
    var Bytes = Encoding.UTF8.GetBytes(Message);
    Client.Send(Bytes);
    // One receive may hold part of the echo, so wait until all of it is there.
    SpinWait.SpinUntil(() => { lock (Received) return Received.Count >= Bytes.Length; }, Wait);
    lock (Received)
    {
        Console.WriteLine("echo: " + Encoding.UTF8.GetString(Received.ToArray()));
        Received.Clear();
    }
}

Client.Disconnect();
WaitHandle.WaitAll(new WaitHandle[] { ClientDisconnected, ServerDisconnected }, Wait);
