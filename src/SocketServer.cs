/*
 * Accepts TCP clients on one IPv4 endpoint and reads from each client with its own
 * ReceiveEventArgs. A read that is a message-length header starts a message; later reads fill it
 * until the byte count matches. StartAccept and ProcessAccept form an accept loop. ProcessAccept
 * starts each client's receive chain, and ProcessReceive reposts the receive after every chunk. A
 * message boundary is checked only when no more bytes are waiting on the socket. At that point
 * OnReceiveComplete is raised and Reset prepares the state for the next header. A failed read or
 * an empty read ends the client through CloseClient.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Text;

namespace CoreLibDaemon
{
    public class SocketServer : IDisposable
    {
        private Socket serverSocket;
        private IPEndPoint endPoint;
        private SocketAsyncEventArgs accetpEventArgs;
        private SocketAsyncEventArgs receiveEventArgs;
        private SocketAsyncEventArgs sendEventArgs;

		public Action<SocketAsyncEventArgs, long, byte[]> OnReceive;
        public Action<EndPoint> OnConnect;
		public Action<SocketAsyncEventArgs> OnReceiveComplete;
        public Action<SocketAsyncEventArgs> OnDisconnected;

        /// <summary>
        /// 1024 * 32 - 1 = 32767 bytes is the size of each receive buffer and of each chunk array
        /// passed to OnReceive.
        /// </summary>
        private int bufferSize = 1024 * 32 - 1;

        //每个连接各自的接收参数与解析状态
        private class ReceiveEventArgs : SocketAsyncEventArgs
        {
            /// <summary>
            /// count numbers the reads within one message, and 0 marks the header read. curIndexTmp
            /// counts the payload bytes taken so far, and totalLen is the length that the header
            /// declares.
            /// </summary>
            public int count = 0;
            public int curTmp = 0;
            public long curIndexTmp = 0;
            public long totalLen = 0;
            public byte[] byteTotal;
        }

        public SocketServer(string ipAddress, int port){
            endPoint = new IPEndPoint(IPAddress.Parse(ipAddress), port);
            serverSocket = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp);
        }

        public void Start() {
            // Bind and listen errors are swallowed here, so a failure shows up only later, when
            // the accept starts.
            try
            {
                serverSocket.Bind(endPoint);
                serverSocket.Listen(20);
            }
            catch (ArgumentNullException)
            {
            }
            catch (SocketException)
            {
            }
            StartAccept(null);
        }

        public void StartAccept(SocketAsyncEventArgs e) {
            try{
                if (accetpEventArgs == null){
                    accetpEventArgs = new SocketAsyncEventArgs();
                    accetpEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(accetpEventArgs_Completed);
                }
                else {
                    // The same accept args are reused for every accept, so the previous client's
                    // socket must be cleared first.
                    accetpEventArgs.AcceptSocket = null;
                }
                // A synchronous accept is handled inline, because the Completed event does not
                // fire in that case.
                if (!serverSocket.AcceptAsync(accetpEventArgs)){
                    ProcessAccept(accetpEventArgs);
                }
            }
            catch (InvalidOperationException)
            {
                throw new Exception("请绑定本机IP地址");
            }
        }

        public void accetpEventArgs_Completed(object sender, SocketAsyncEventArgs e) {
            if (e.SocketError == SocketError.Success)
                ProcessAccept(e);
        }

        public void ProcessAccept(SocketAsyncEventArgs e) {
            if (OnConnect != null)
                OnConnect(e.AcceptSocket.RemoteEndPoint);

            // Each client gets its own state object; the field only ever holds the most recently
            // accepted one.
            receiveEventArgs = new ReceiveEventArgs();
            receiveEventArgs.SetBuffer(new byte[bufferSize], 0, bufferSize);
            receiveEventArgs.UserToken = e.AcceptSocket;
            receiveEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(receiveEventArgs_Completed);
            if (!e.AcceptSocket.ReceiveAsync(receiveEventArgs))
                ProcessReceive(receiveEventArgs);
            // The accept is reposted only after the new client's first receive has been issued.
            StartAccept(e);
        }

        public void ProcessReceive( SocketAsyncEventArgs e ){
            ReceiveEventArgs state = (ReceiveEventArgs)e;
            if(e.BytesTransferred > 0 && e.SocketError == SocketError.Success){
                e.AcceptSocket = e.UserToken as Socket;
                // Available being 0 means that nothing more is buffered, so this is the only point
                // where the message is checked for completeness.
                if(e.AcceptSocket.Available == 0){
                    StreamDataCheck(e);
                    // Reaching totalLen ends the message. For example, with totalLen 100, a
                    // 60-byte first chunk and a 40-byte second chunk give 60 + 40 = 100.
                    if(state.curIndexTmp == state.totalLen)
                    {
                        if (OnReceiveComplete != null) {
                            OnReceiveComplete(e);
                        }
                        Reset(e);
                    }
                }else{
                	StreamDataCheck(e);
                }
                // After Reset sets count to -1, this increment brings it back to 0, so the next
                // read is parsed as a new header.
                state.count++;
                // The receive is reposted the same way as for an accept, recursing inline on
                // synchronous completion.
                if(!e.AcceptSocket.ReceiveAsync(e))
                {
                    ProcessReceive(e);
                }
            }else{
            	CloseClient(e);
            }
        }

        public void Reset(SocketAsyncEventArgs e){
            ReceiveEventArgs state = (ReceiveEventArgs)e;
        	// -1 rather than 0 is used because ProcessReceive increments count right after Reset.
        	state.count = -1;
            state.curTmp = 0;
            state.curIndexTmp = 0;
            state.byteTotal = null;
        }

        //数据流检查
        private void StreamDataCheck(SocketAsyncEventArgs e){
            ReceiveEventArgs state = (ReceiveEventArgs)e;
    		// The first run of ASCII digits in the read becomes totalLen; a read with no digits
    		// gives 0. For example, "1500" yields totalLen 1500.
    		if(state.count == 0){
                //转换\解析器
    			string dataCountStr = Encoding.ASCII.GetString(e.Buffer,e.Offset,e.BytesTransferred);
                var match = System.Text.RegularExpressions.Regex.Match(dataCountStr, @"[0-9]+");
                int parsedLen;
                state.totalLen = match.Success && int.TryParse(match.Value, out parsedLen) ? parsedLen : 0;

                //转换存储子节流
                state.byteTotal = new byte[bufferSize];
                // The header is taken to be the number of digits plus 4 bytes. For example, 1500
                // has 4 digits, so the payload starts at byte 8.
                int dataCountStrLen = state.totalLen.ToString().Length + 4;
                if(e.BytesTransferred > dataCountStrLen){
                    // Payload bytes that arrived together with the header are passed on as the
                    // first chunk, placed at index 0 of a fresh array.
                    Buffer.BlockCopy(e.Buffer,dataCountStrLen,state.byteTotal,0,e.BytesTransferred - dataCountStrLen);
                    state.curTmp = e.BytesTransferred - dataCountStrLen;
                    state.curIndexTmp = state.curTmp;
                    if(OnReceive != null){
                        OnReceive(e,state.totalLen,state.byteTotal);
                    }
                    // A new array follows every OnReceive, so a handler may keep the array it was
                    // given without later chunks writing into it.
                    state.byteTotal = new byte[bufferSize];
                }
    		}else{
                if(state.count > 0){
                    // When the read holds exactly the remaining bytes, only those are counted;
                    // otherwise the whole read is added to the running total.
                    var difference = state.totalLen - state.curIndexTmp;
                    if(difference == e.BytesTransferred){
                        Buffer.BlockCopy(e.Buffer,e.Offset,state.byteTotal,0,(int)difference);
                        state.curIndexTmp  += difference;
                    }else{
                        Buffer.BlockCopy(e.Buffer,e.Offset,state.byteTotal,0,e.BytesTransferred);
                        state.curIndexTmp  += e.BytesTransferred;
                    }
                    if(OnReceive != null){
                        OnReceive(e,state.totalLen,state.byteTotal);
                    }
                    state.byteTotal = new byte[bufferSize];
                }
    		}
        }

        //发送
        public void ProcessSend(SocketAsyncEventArgs e){
            // On success, a fixed ASCII string is sent to the client using new send args, which
            // the send handler disposes.
            if(e.SocketError == SocketError.Success){
                string reqStr = "Hello world!";
                byte[] byteReq = Encoding.ASCII.GetBytes(reqStr);
                sendEventArgs = new SocketAsyncEventArgs();
                sendEventArgs.SetBuffer(byteReq, 0, byteReq.Length);
                sendEventArgs.UserToken = e.AcceptSocket;
                sendEventArgs.Completed += new EventHandler<SocketAsyncEventArgs>(sendEventArgs_Completed);
                if (!e.AcceptSocket.SendAsync(sendEventArgs)){
                    sendEventArgs_Completed(this, sendEventArgs);
                }
            }else{
            	CloseClient(e);
            }
        }
        public void sendEventArgs_Completed(object sender, SocketAsyncEventArgs e) {
            Console.WriteLine("send.");
            e.Dispose();
        }

        //接收完毕回调
        public void receiveEventArgs_Completed(object sender, SocketAsyncEventArgs e) {
            if (e.BytesTransferred > 0 && e.SocketError == SocketError.Success){
                // The receive args complete only receives, so in practice the Receive branch is
                // the one this handler takes.
                switch (e.LastOperation){
                    case SocketAsyncOperation.Receive:
                        ProcessReceive(e);
                        break;
                    case SocketAsyncOperation.Send:
                        ProcessSend(e);
                        break;
                }
            }else{
                CloseClient(e);
            }
        }

		/// <summary>
        /// 释放
        /// </summary>
        /// <param name="e"></param>
        public void CloseClient(SocketAsyncEventArgs e){
            // UserToken holds the client socket set in ProcessAccept. Shutdown errors are
            // rethrown, but the socket is still closed in the finally block.
            Socket clientSocket = e.UserToken as Socket;
            if (clientSocket != null){
                if (clientSocket.Connected){
                    try
                    {
                        clientSocket.Shutdown(SocketShutdown.Both);
                    }
                    catch (SocketException socketError)
                    {
                        throw new SocketException(socketError.ErrorCode);
                    }
                    catch (ObjectDisposedException objDisposed)
                    {
                        throw new ObjectDisposedException(objDisposed.Message);
                    }
                    finally
                    {
                        clientSocket.Close();
                    }
                }
                else
                {
                    clientSocket.Close();
                }
                if (OnDisconnected != null){
                    OnDisconnected(e);
                }
                // The args are disposed after OnDisconnected returns, so the handler must not keep
                // them.
                e.Dispose();
            }
        }

		#region Dispose
        /// <summary>
        /// Only the listening socket is closed here; connections that are already accepted stay
        /// open.
        /// </summary>
        public void Dispose() {
            serverSocket.Close();
			GC.SuppressFinalize(this);
		}
        #endregion
    }
}
