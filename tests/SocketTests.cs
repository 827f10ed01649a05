/*
 * xUnit tests that run SocketServer and SocketClient over loopback and check which callbacks fire
 * and what data they carry. Each test starts a server on a port the OS reports as free and
 * connects clients to it. Callbacks run outside the test thread, so tests use reset events or
 * semaphores to wait for them, each capped by Timeout. Messages use the "[length]\r\n" + body
 * framing. The assertions cover how the server reassembles messages and how each side sees the
 * peer disconnect.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CoreLibDaemon.Tests
{
    public class SocketTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// 在系统给出的空闲端口上启动服务端
        /// </summary>
        private static SocketServer Serve(out int port)
        {
            // Port 0 makes the OS pick a free port. The listener is stopped right away so
            // SocketServer can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = new SocketServer("127.0.0.1", port);
            server.Start();
            return server;
        }

        private static SocketClient ConnectTo(int port)
        {
            var client = new SocketClient(1024);
            var connected = new ManualResetEventSlim();
            client.OnConnected = socket => connected.Set();
            client.Connect(IPAddress.Loopback, port);
            // Fails the test if OnConnected has not fired within Timeout.
            Assert.True(connected.Wait(Timeout));
            return client;
        }

        /// <summary>
        /// 记下每次传输的字节（按 ASCII），并发出信号
        /// </summary>
        private static Action<SocketAsyncEventArgs> Record(List<string> texts, SemaphoreSlim signal)
        {
            return e =>
            {
                // Transfers from different threads can add to the same list, so each add is
                // locked.
                lock (texts)
                {
                    texts.Add(Encoding.ASCII.GetString(e.Buffer, e.Offset, e.BytesTransferred));
                }
                // One release per transfer lets a test wait once for each send or receive it
                // expects.
                signal.Release();
            };
        }

        /// <summary>
        /// 服务端在收完一条消息后回复 "reply"，客户端记下收到的每一段
        /// </summary>
        private static SocketClient ConnectToReplyingServer(SocketServer server, int port, List<string> received)
        {
            // The reply handler is installed before the client connects, so the first complete
            // message gets answered.
            server.OnReceiveComplete = e => e.AcceptSocket.Send(Encoding.ASCII.GetBytes("reply"));
            var gotReply = new SemaphoreSlim(0);
            var client = ConnectTo(port);
            client.OnReceive = Record(received, gotReply);
            client.Send("[5]\r\nhello");
            Assert.True(gotReply.Wait(Timeout));
            return client;
        }

        [Fact]
        public void ServerAcceptsClientAndRefusesSecondServerOnSamePort()
        {
            using var server = Serve(out int port);
            EndPoint accepted = null;
            var serverSaw = new ManualResetEventSlim();
            server.OnConnect = endPoint => { accepted = endPoint; serverSaw.Set(); };
            using var client = new SocketClient(1024);
            Socket connectedSocket = null;
            var clientSaw = new ManualResetEventSlim();
            client.OnConnected = socket => { connectedSocket = socket; clientSaw.Set(); };

            client.Connect(IPAddress.Loopback, port);

            Assert.True(serverSaw.Wait(Timeout));
            Assert.True(clientSaw.Wait(Timeout));
            // The endpoint the server reports is the client socket's local endpoint.
            Assert.Equal(connectedSocket.LocalEndPoint, accepted);
            Assert.True(client.IsConnected());

            using var second = new SocketServer("127.0.0.1", port);
            // Assert.Throws matches the exact type, so a plain Exception with this message is
            // expected, not a subclass.
            var error = Assert.Throws<Exception>(() => second.Start());
            Assert.Equal("请绑定本机IP地址", error.Message);
        }

        [Fact]
        public void ServerReassemblesFramedMessagesOneAfterAnother()
        {
            using var server = Serve(out int port);
            var reads = new List<(long, string)>();
            var completed = new SemaphoreSlim(0);
            server.OnReceive = (e, total, bytes) =>
            {
                lock (reads)
                {
                    // total is the length from the frame header, and bytes holds the reassembled
                    // body. "[5]\r\nhello" is expected to give (5, "hello").
                    reads.Add((total, Encoding.ASCII.GetString(bytes, 0, (int)total)));
                }
            };
            server.OnReceiveComplete = e => completed.Release();
            using var client = ConnectTo(port);

            client.Send("[5]\r\nhello");
            Assert.True(completed.Wait(Timeout));
            client.Send("[3]\r\nabc");
            Assert.True(completed.Wait(Timeout));

            Assert.Equal(new List<(long, string)> { (5, "hello"), (3, "abc") }, reads);
        }

        [Fact]
        public void ServerKeepsTheMessagesOfTwoClientsApart()
        {
            using var server = Serve(out int port);
            var totals = new List<long>();
            var readOne = new SemaphoreSlim(0);
            var completed = new SemaphoreSlim(0);
            server.OnReceive = (e, total, bytes) =>
            {
                lock (totals)
                {
                    totals.Add(total);
                }
                readOne.Release();
            };
            server.OnReceiveComplete = e => completed.Release();
            using var first = ConnectTo(port);
            using var second = ConnectTo(port);

            // The first client sends the header and only 2 of its 5 bytes. The second client then
            // sends a whole message before the first sends "llo". Totals 5, 3, 5 show that the
            // server tracks each connection's partial message separately.
            first.Send("[5]\r\nhe");
            Assert.True(readOne.Wait(Timeout));
            second.Send("[3]\r\nabc");
            Assert.True(completed.Wait(Timeout));
            first.Send("llo");
            Assert.True(completed.Wait(Timeout));

            Assert.Equal(new List<long> { 5, 3, 5 }, totals);
        }

        [Fact]
        public void ServerReassemblesMessageLongerThanItsBuffer()
        {
            using var server = Serve(out int port);
            var totals = new List<long>();
            long bytesRead = 0;
            int completions = 0;
            var completed = new SemaphoreSlim(0);
            server.OnReceive = (e, total, bytes) =>
            {
                lock (totals)
                {
                    totals.Add(total);
                    bytesRead += e.BytesTransferred;
                }
            };
            server.OnReceiveComplete = e => { Interlocked.Increment(ref completions); completed.Release(); };
            using var client = ConnectTo(port);

            // The header "[100000]\r\n" is 10 bytes. The test expects more than one read, each
            // reporting total 100000, with BytesTransferred adding up to 100010.
            client.Send("[100000]\r\n" + new string('x', 100000));
            Assert.True(completed.Wait(Timeout));
            Assert.True(totals.Count > 1);
            Assert.All(totals, total => Assert.Equal(100000, total));
            Assert.Equal(10 + 100000, bytesRead);

            // After a long message completes, a short one gives exactly one read with total 3.
            // That shows the per-message state starts fresh after each completion.
            totals.Clear();
            client.Send("[3]\r\nabc");
            Assert.True(completed.Wait(Timeout));
            Assert.Equal(new List<long> { 3 }, totals);
            Assert.Equal(2, completions);
        }

        [Fact]
        public void ClientSendsStringsAndBytesOnlyWhenConnectedAndNotEmpty()
        {
            using var server = Serve(out int port);
            using var unconnected = new SocketClient(1024);
            // Sending before any connection throws SocketException.
            Assert.Throws<SocketException>(() => unconnected.Send("[5]\r\nhello"));
            using var client = ConnectTo(port);
            var sent = new List<string>();
            var sentOne = new SemaphoreSlim(0);
            client.OnSent = Record(sent, sentOne);

            client.Send("[5]\r\nhello");
            Assert.True(sentOne.Wait(Timeout));
            client.Send(Encoding.ASCII.GetBytes("[3]\r\nabc"));
            Assert.True(sentOne.Wait(Timeout));
            // An empty array gives no OnSent callback, so the list still holds only the two
            // earlier sends.
            client.Send(new byte[0]);

            Assert.Equal(new List<string> { "[5]\r\nhello", "[3]\r\nabc" }, sent);

            // 第一次发送尚未完成时再次发送
            client.Send("[16777216]\r\n" + new string('x', 16777216));
            client.Send("[3]\r\nabc");
            Assert.True(sentOne.Wait(Timeout));
            Assert.True(sentOne.Wait(Timeout));
            Assert.Equal(4, sent.Count);
        }

        [Fact]
        public void ClientReceivesWhatServerWritesBack()
        {
            using var server = Serve(out int port);
            var received = new List<string>();

            // Once the first "reply" arrives, the client records into the same list. The server
            // then answers the next message through ProcessSend, which the assertion expects to
            // reach the client as "Hello world!".
            using var client = ConnectToReplyingServer(server, port, received);
            var gotHello = new SemaphoreSlim(0);
            client.OnReceive = Record(received, gotHello);
            server.OnReceiveComplete = e => server.ProcessSend(e);
            client.Send("[3]\r\nabc");

            Assert.True(gotHello.Wait(Timeout));
            Assert.Equal(new List<string> { "reply", "Hello world!" }, received);
        }

        [Fact]
        public void ClientDisconnectsAfterReceivingAndServerSeesIt()
        {
            using var server = Serve(out int port);
            var serverSaw = new ManualResetEventSlim();
            server.OnDisconnected = e => serverSaw.Set();
            var received = new List<string>();
            // There is no using here, because the test disposes the client itself and then checks
            // Disposed.
            var client = ConnectToReplyingServer(server, port, received);
            EndPoint disconnectedFrom = null;
            client.OnDisconnected = endPoint => disconnectedFrom = endPoint;

            // 在收到回复的回调中断开
            client.OnReceive = e => client.Disconnect();
            client.Send("[3]\r\nabc");
            Assert.True(serverSaw.Wait(Timeout));
            client.Dispose();

            // OnDisconnected reports the server's endpoint.
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, port), disconnectedFrom);
            Assert.False(client.IsConnected());
            Assert.True(client.Disposed);
            // ManualResetEventSlim stays set, so a second wait returns at once.
            Assert.True(serverSaw.Wait(Timeout));
            Assert.Single(received);
        }

        [Fact]
        public void EachSideClosesWhenThePeerCloses()
        {
            using var server = Serve(out int port);
            var serverSaw = new ManualResetEventSlim();
            server.OnDisconnected = e => serverSaw.Set();
            using var peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            peer.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
            peer.Connect(IPAddress.Loopback, port);
            // Shutting down only the send side gives the server end-of-stream. The server must
            // then fire OnDisconnected and close its side, so Receive returns 0. ReceiveTimeout
            // keeps Receive from blocking forever if it does not.
            peer.Shutdown(SocketShutdown.Send);
            Assert.True(serverSaw.Wait(Timeout));
            Assert.Equal(0, peer.Receive(new byte[1]));

            // In the reverse case, a bare listener accepts the client and closes the socket at
            // once, and the client must report the disconnect.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using var client = ConnectTo(((IPEndPoint)listener.LocalEndpoint).Port);
            var clientSaw = new ManualResetEventSlim();
            client.OnDisconnected = endPoint => clientSaw.Set();
            listener.AcceptSocket().Close();
            listener.Stop();
            Assert.True(clientSaw.Wait(Timeout));
            Assert.False(client.IsConnected());
        }

        [Fact]
        public void DisposedServerFreesItsPortForANewServer()
        {
            // A new server can bind the port right after the first one is disposed, and it accepts
            // a connection.
            Serve(out int port).Dispose();
            using var server = new SocketServer("127.0.0.1", port);
            var serverSaw = new ManualResetEventSlim();
            server.OnConnect = endPoint => serverSaw.Set();

            server.Start();
            using var client = ConnectTo(port);

            Assert.True(serverSaw.Wait(Timeout));
        }
    }
}
