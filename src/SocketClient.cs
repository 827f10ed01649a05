/*
 * Maintains one outgoing TCP connection over IPv4 and raises callbacks as it connects, sends,
 * receives and disconnects. Connect starts an asynchronous connect. On success, ConnectCompleted
 * starts a receive loop on the shared receive args. The loop raises OnReceive for each chunk and
 * posts the next receive while the socket is still connected. A zero-byte read or a socket error
 * ends the loop through Disconnect. disconnectLock is shared by the receive loop and Disconnect,
 * so that a receive is never reposted while the socket is being shut down and cleared.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CoreLibDaemon
{
    public class SocketClient : IDisposable
    {

        /// <summary>
        /// Disconnect sets this to null, and IsConnected treats null as not connected.
        /// </summary>
        private Socket socket;

        private EndPoint endPoint;

        private SocketAsyncEventArgs connectArgs;

        private SocketAsyncEventArgs sendArgs;

        /// <summary>
        /// This one instance is reused for every receive, so its buffer is overwritten by each
        /// read; OnReceive handlers must copy the data they need before they return.
        /// </summary>
        private SocketAsyncEventArgs receiveArgs;

        public Action<Socket> OnConnected;

        public Action<EndPoint> OnDisconnected;

        public Action<SocketAsyncEventArgs> OnSent;

        public Action<SocketAsyncEventArgs> OnReceive;

        private bool disposed = false;

        /// <summary>
        /// The lock is reentrant on the same thread, so Receive_Completed can call Disconnect while
        /// it already holds it.
        /// </summary>
        private readonly object disconnectLock = new object();

        public SocketClient(int bufferSize)
        {
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            connectArgs = new SocketAsyncEventArgs();
            connectArgs.Completed += ConnectCompleted;
            connectArgs.UserToken = socket;

            sendArgs = new SocketAsyncEventArgs();
            sendArgs.Completed += Send_Completed;
            sendArgs.UserToken = socket;

            receiveArgs = new SocketAsyncEventArgs();
            receiveArgs.Completed += Receive_Completed;
            // The receive buffer is allocated once, so each read returns at most bufferSize bytes.
            receiveArgs.SetBuffer(new byte[bufferSize], 0, bufferSize);
            receiveArgs.UserToken = socket;
        }

        /// <summary>
        /// 发送指定数据
        /// </summary>
        /// <param name="message">需要发送的数据，如果反序列化的话，client和server的格式需要一致</param>
        public void Send(string message)
        {
            Send(Encoding.UTF8.GetBytes(message));
        }

        /// <summary>
        /// 发送指定数据
        /// </summary>
        /// <param name="buffer"></param>
        public void Send(byte[] buffer)
        {
            // A send on a closed or never-opened socket fails at once instead of being queued.
            if (!IsConnected())
            {
                throw new SocketException();
            }

            if (buffer.Length <= 0)
            {
                return;
            }

            // Each send gets its own args, which Send_Completed disposes, so an earlier send still
            // in flight keeps its own buffer.
            sendArgs = new SocketAsyncEventArgs();
            sendArgs.Completed += Send_Completed;
            sendArgs.SetBuffer(buffer, 0, buffer.Length);
            // SendAsync returns false when the send completed synchronously; the Completed event
            // is not raised then, so the handler is called here directly.
            if (!socket.SendAsync(sendArgs))
            {
                Send_Completed(this, sendArgs);
            }
        }

        private void ConnectCompleted(object sender, SocketAsyncEventArgs e)
        {

            // On a failed connect nothing is raised, and no receive is started.
            if (e.SocketError == SocketError.Success)
            {
                // The receive loop is started before OnConnected runs, so data that arrives during
                // the handler is already being read.
                StartReceive(receiveArgs);
                if (OnConnected != null)
                {
                    OnConnected(socket);
                }
            }
        }

        private void Send_Completed(object sender, SocketAsyncEventArgs e)
        {
            if (OnSent != null)
            {
                OnSent(e);
            }
            // The args are disposed right after OnSent returns, so the handler must not keep a
            // reference to them.
            e.Dispose();
        }

        private void Receive_Completed(object sender, SocketAsyncEventArgs e)
        {
            // A zero-byte read means the peer closed the connection. When this end called
            // Disconnect first, IsConnected is already false and no second shutdown happens.
            if (e.BytesTransferred == 0 || e.SocketError != SocketError.Success)
            {
                //服务端关闭了连接；由本端 Disconnect 引起时已不再连接
                lock (disconnectLock)
                {
                    if (IsConnected())
                    {
                        Disconnect();
                    }
                }
                return;
            }

            if (OnReceive != null)
            {
                OnReceive(e);
            }

            //OnReceive 中或另一线程可能已断开，不再接收
            lock (disconnectLock)
            {
                // Checking under the lock stops a receive from being reposted on a socket that
                // Disconnect is closing.
                if (IsConnected())
                {
                    StartReceive(e);
                }
            }
        }

        /// <summary>
        /// 开始接受
        /// </summary>
        /// <param name="e"></param>
        private void StartReceive(SocketAsyncEventArgs e)
        {
            if (!IsConnected())
            {
                throw new SocketException();
            }
            // This is the same synchronous-completion pattern as in Send; each synchronous read
            // recurses once into Receive_Completed.
            if (!socket.ReceiveAsync(e))
            {
                Receive_Completed(this, e);
            }
        }

        /// <summary>
        /// 检测是否连接
        /// </summary>
        /// <returns>Ture表示连接，False则反之</returns>
        public bool IsConnected()
        {
            bool isConnected = false;

            if (socket != null)
            {
                if (socket.Connected)
                {
                    isConnected = true;
                }
            }

            return isConnected;
        }

        /// <summary>
        /// 连接
        /// </summary>
        /// <param name="address"></param> 
        /// <param name="port"></param>
        public void Connect(IPAddress address, int port)
        {
            // The socket and connect args are rebuilt here only when a previous Disconnect has
            // cleared them.
            if (socket == null)
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                connectArgs = new SocketAsyncEventArgs();
                connectArgs.Completed += ConnectCompleted;
            }
            endPoint = new IPEndPoint(address, port);
            connectArgs.RemoteEndPoint = endPoint;
            if (!socket.ConnectAsync(connectArgs))
            {
                ConnectCompleted(this, connectArgs);
            }
        }

        /// <summary>
        /// 与服务端断开连接
        /// </summary>
        public void Disconnect()
        {
            // Shutdown, close and clearing the socket happen under the lock, so a concurrent
            // receive completion sees either a live socket or none.
            lock (disconnectLock)
            {
                if (IsConnected())
                {
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                    socket = null;
                    connectArgs.Dispose();
                    connectArgs = null;
                }
            }

            // OnDisconnected is raised outside the lock, and it is raised even when the socket was
            // already disconnected.
            if (OnDisconnected != null)
            {
                OnDisconnected(endPoint);
            }
        }

        ~SocketClient()
        {
            Dispose(false);
        }

        #region IDisposable

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool Disposed
        {
            get { return disposed; }
        }

        /// <summary>
        /// Managed cleanup runs only for an explicit Dispose; the finalizer passes false and only
        /// marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Disconnect();
                    if (connectArgs != null)
                    {
                        connectArgs.Dispose();
                        connectArgs = null;
                    }
                    if (sendArgs != null)
                    {
                        sendArgs.Dispose();
                        sendArgs = null;
                    }
                    if (receiveArgs != null)
                    {
                        receiveArgs.Dispose();
                        receiveArgs = null;
                    }
                }
            }

            disposed = true;
        }
        #endregion

    }
}
