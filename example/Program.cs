/*
 * Runs a loopback demo with the host and port from args[0] and args[1]: a SocketServer answers
 * each complete message with "got " plus its text, and a SocketClient sends each remaining
 * argument as a length-prefixed frame. The client waits for the reply to each message before
 * sending the next. Every wait is capped at five seconds. The client is disposed first, and the
 * server only after it has seen that disconnect.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using CoreLibDaemon;

// 用法: dotnet run --project example -- 127.0.0.1 9000 hello world
var timeout = TimeSpan.FromSeconds(5);
string payload = "";
var serverDisconnected = new ManualResetEventSlim();
var server = new SocketServer(args[0], int.Parse(args[1]));
server.OnConnect = endPoint => Console.WriteLine($"server OnConnect: {endPoint}");
server.OnReceive = (e, total, bytes) =>
{
    Console.WriteLine($"server OnReceive: total {total}, {e.BytesTransferred} bytes in this read");
    // Trailing '\0' characters are trimmed before the text is stored. payload is shared with
    // OnReceiveComplete, which sends back the last value stored here.
    payload = Encoding.UTF8.GetString(bytes).TrimEnd('\0');
};
server.OnReceiveComplete = e =>
{
    Console.WriteLine("server OnReceiveComplete");
    e.AcceptSocket.Send(Encoding.UTF8.GetBytes("got " + payload));
};
server.OnDisconnected = e => { Console.WriteLine("server OnDisconnected"); serverDisconnected.Set(); };
server.Start();

var connected = new ManualResetEventSlim();
var replied = new AutoResetEvent(false);
var client = new SocketClient(1024);
client.OnConnected = socket => { Console.WriteLine($"client OnConnected: {socket.RemoteEndPoint}"); connected.Set(); };
client.OnSent = e => Console.WriteLine($"client OnSent: {e.BytesTransferred} bytes");
client.OnReceive = e =>
{
    Console.WriteLine("client OnReceive: " + Encoding.UTF8.GetString(e.Buffer, e.Offset, e.BytesTransferred));
    replied.Set();
};
client.OnDisconnected = endPoint => Console.WriteLine($"client OnDisconnected: {endPoint}");
client.Connect(IPAddress.Parse(args[0]), int.Parse(args[1]));
// Sending starts only after OnConnected has fired, or after five seconds if it never does.
connected.Wait(timeout);

foreach (var message in args[2..])
{
    // The frame is "[" + byte count + "]\r\n" + text. The count is in UTF-8 bytes, not chars, so
    // "héllo" is sent as "[6]\r\nhéllo".
    client.Send($"[{Encoding.UTF8.GetByteCount(message)}]\r\n{message}");
    // AutoResetEvent resets itself after each wait, so every message waits for its own reply.
    replied.WaitOne(timeout);
}

client.Dispose();
serverDisconnected.Wait(timeout);
server.Dispose();
