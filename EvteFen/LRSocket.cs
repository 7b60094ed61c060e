using System;
using System.Threading;
using System.ServiceProcess;
using System.Net.Sockets;
using System.Net;
using System.Text;

namespace EvteFen
{
    /// <summary>
    /// Per-receive state passed through BeginReceive; the same instance is reused for every
    /// follow-up receive on one connection, so sb carries text across chunks until a message is
    /// dispatched.
    /// </summary>
    public class StateObject
    {
        // Client socket.
        public Socket workSocket = null;
        // Size of receive buffer.
        public const int BufferSize = 1024;
        // Receive buffer.
        public byte[] buffer = new byte[BufferSize];
        // Received data string.
        public StringBuilder sb = new StringBuilder();
    }

    /// <summary>
    /// Wraps one loopback TCP connection to the application's plug-in; despite SOCKET_TYPE, both
    /// kinds connect out with BeginConnect and differ only in which status messages they raise.
    /// </summary>
    public class LRSocket
    {
        #region Enum Definition (Public)

        public enum SHUTDOWN_REASON
        {
            LIGHTROOM_CLOSED,          // 0
            ZALBEVAN_DISCONNECTED,    // 1
            OTHER                      // 2
        }

        public enum SOCKET_TYPE
        {
            SERVER,
            CLIENT
        }

        #endregion

        #region Delegate/Event Definition (Public)

        public delegate void LRSocketManagerHandler(SOCKET_STATUS_MESSAGE msg);
        public LRSocketManagerHandler OnLRSocketManagerHandler { get; set; }

        public delegate void LightroomMessageHandler(LightroomMessage msg);
        public LightroomMessageHandler OnLightroomMessage { get; set; }

        #endregion

        #region Private constants

        /// <summary>
        /// The alive timer fires every 2000 ms; ReleaseSocket can block for up to one such interval
        /// waiting for it or for a pending connect.
        /// </summary>
        private const int ALIVE_TIMER_INTERVAL = 2000; // 2 sec

        #endregion

        #region Private/Static variables

        /// <summary>
        /// These events are static, so every LRSocket instance shares them; two sockets sending,
        /// receiving or releasing at once can signal or reset each other's waits.
        /// </summary>
        private static ManualResetEvent sendDone = new ManualResetEvent(false);
        private static ManualResetEvent receiveDone = new ManualResetEvent(false);
        private static ManualResetEvent cancelConnectionDone = new ManualResetEvent(false);
        private static ManualResetEvent waitAliveTimerExpiration = new ManualResetEvent(false);
        private Socket iSocket;
        private SOCKET_TYPE iSocketType;
        private IPEndPoint iRemoteEP;
        private readonly System.Timers.Timer iSocketAliveTimer;
        private bool IsSocketReleased;
        private bool iForceCancelConnection;
        private bool iSocketConnected;
        /// <summary>
        /// Static like the events, so all client instances advance one shared ping count and each
        /// constructor resets it to 0.
        /// </summary>
        private static int pingRetryCounter = 0;
        private object thisLock = new object();
        private bool iSocketReleaseOtherCalled;

        #endregion

        #region Public methods

        public LRSocket(SOCKET_TYPE type)
        {
            LoupeServiceEventSource.Log.LRSocketStarting();
            iSocketType = type;
            iSocketAliveTimer = new System.Timers.Timer(ALIVE_TIMER_INTERVAL);
            iSocketAliveTimer.Elapsed += OnSocketAliveTimerElapsed;
            IsSocketReleased = false;
            iForceCancelConnection = false;
            pingRetryCounter = 0;
            iSocketReleaseOtherCalled = false;
        }
        
        /// <summary>
        /// Returns false only when Poll reports readable with nothing available, which is how a
        /// peer's orderly close shows; a null socket counts as alive.
        /// </summary>
        private bool IsSocketAlive(Socket socket, SOCKET_TYPE socketType)
        {
            try
            {
                if (socket == null) return true;

                // Periodic ping if socket is client
                if (socketType == SOCKET_TYPE.CLIENT)
                {
                    // The timer ticks every 2 s and a ping goes out on the 5th tick, so a client
                    // pings about every 10 s.
                    pingRetryCounter++;

                    if (pingRetryCounter > 4)
                    {
                        if (OnLRSocketManagerHandler != null)
                            OnLRSocketManagerHandler(SOCKET_STATUS_MESSAGE.CLIENT_SOCKET_SEND_PING);
                        pingRetryCounter = 0;
                    }
                }
                // Poll waits 1 microsecond; readable plus Available == 0 means the remote end
                // closed.
                return !(socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (SocketException SE)
            {
                LoupeServiceEventSource.Log.LRSocketLogException("SocketException --> LRSocket::IsSocketAlive", string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", SE.HResult, SE.StackTrace, SE.Message));

                return false;
            }
        }

        /// <summary>
        /// Timer Expiration is outside the socket thread so it has its own try catch
        /// </summary>
        /// 
        private void OnSocketAliveTimerElapsed(Object sender, System.EventArgs e)
        {
            // A release may have nulled iSocket before it clears iSocketConnected; the null check
            // below covers that.
            if (!iSocketConnected || iSocket?.Connected == false)
            {
                LoupeServiceEventSource.Log.LRSocketAliveTimerElapsedWarning("Alive timer expired but socket already terminated");
                // Every exit path sets this event because ReleaseSocket(OTHER) blocks on it while
                // connected.
                waitAliveTimerExpiration.Set();
                return;
            }

            if (iSocket == null)
            {
                LoupeServiceEventSource.Log.LRSocketAliveTimerElapsedWarning("Alive timer expired but socket is null");
                waitAliveTimerExpiration.Set();
                return;
            }

            // Client is alive. Update local socket status
            if (!IsSocketAlive(iSocket, iSocketType))
            {
                iSocketAliveTimer.Stop();
                waitAliveTimerExpiration.Set();

                // IsSocketReleased is the inverse of iSocketConnected, so the closed-by-shutdown
                // message goes out only while the socket still counts as connected.
                if (!IsSocketReleased)
                {
                    if (iSocketType == SOCKET_TYPE.CLIENT && OnLRSocketManagerHandler != null)
                        OnLRSocketManagerHandler(SOCKET_STATUS_MESSAGE.CLIENT_SOCKET_CLOSED_DUE_LIGHTROOM_SHUTDOWN);
                    else if (iSocketType == SOCKET_TYPE.SERVER && OnLRSocketManagerHandler != null)
                        OnLRSocketManagerHandler(SOCKET_STATUS_MESSAGE.SERVER_SOCKET_CLOSED_DUE_LIGHTROOM_SHUTDOWN);
                }
            }

            waitAliveTimerExpiration.Set();
        }

        /// <summary>
        /// Keeps iSocketConnected and IsSocketReleased as exact opposites; always change them
        /// through here.
        /// </summary>
        private void updateSocketStatus(bool value)
        {
            iSocketConnected = value;
            IsSocketReleased = !value;
        }

        public bool isSocketConnected()
        {
            return iSocketConnected;
        }

        /// <summary>
        /// All three release paths close and null iSocket and mark it disconnected; thisLock
        /// serialises concurrent releases, and any exception is logged, not rethrown.
        /// </summary>
        public void ReleaseSocket(SHUTDOWN_REASON shutDownReason)
        {
            lock (thisLock)
            {
                try
                {
                    // 1) --> Managed by SocketAliveTimer because Lightroom is Closed
                    if (shutDownReason == SHUTDOWN_REASON.LIGHTROOM_CLOSED)
                    {
                        if (iSocket != null)
                        {
                            iSocket.Close();
                            iSocket = null;
                        }

                        updateSocketStatus(false);

                        // In case Lightroom is restarted while EvteFen is still Connected
                        if (!iSocketReleaseOtherCalled)
                        {
                            iSocketReleaseOtherCalled = false;

                            if (iSocketType == SOCKET_TYPE.CLIENT && OnLRSocketManagerHandler != null)
                                OnLRSocketManagerHandler(SOCKET_STATUS_MESSAGE.CLIENT_SOCKET_RELEASED_DUE_LIGHTROOM_SHUTDOWN);
                            else if (iSocketType == SOCKET_TYPE.SERVER && OnLRSocketManagerHandler != null)
                                OnLRSocketManagerHandler(SOCKET_STATUS_MESSAGE.SERVER_SOCKET_RELEASED_DUE_LIGHTROOM_SHUTDOWN);
                        }
                    }
                    // 2) --> Lightroom busy: Client has been disconnected. Release Socket
                    else if (shutDownReason == SHUTDOWN_REASON.ZALBEVAN_DISCONNECTED)
                    {
                        iSocketAliveTimer.Stop();

                        // iSocketAliveTimer Timer could've generate a ConnectionRefuse Socket exception --> iSocket will be null
                        if (!iSocketConnected && iSocketType == SOCKET_TYPE.CLIENT)
                        {
                            cancelConnectionDone.Reset();
                            iForceCancelConnection = true; // Will be reset by ConnectCallback because will generate ConnectionRefuted Exception
                            // With no connect pending nothing signals, so the wait ends after one
                            // alive-timer interval and the next connect reports its failures again.
                            if (!cancelConnectionDone.WaitOne(ALIVE_TIMER_INTERVAL))  // Wait for signal from ConnectCallback
                                iForceCancelConnection = false;
                        }
                        // 1st ReleaseSocket on EvteFen shutdown Iteration
                        if (iSocket != null)
                        {
                            iSocket.Close();
                            iSocket = null;
                        }

                        updateSocketStatus(false);
                    }
                    // Release Connection Intentionally - 3) --> Shutting down application
                    else if (shutDownReason == SHUTDOWN_REASON.OTHER)
                    {
                        // Set before closing so a pending ConnectCallback that fails with
                        // ConnectionRefused stays silent instead of reporting a connection
                        // failure.
                        iForceCancelConnection = true; // Will be reset by ConnectCallback because will generate ConnectionRefuted Exception

                        // Managed if a second ReleaseSocket is called after a first one
                        // Wait for expiration of AliveTimer (2 sec) in case socket already Open
                        if (iSocketConnected)
                        {
                            iSocketReleaseOtherCalled = true;
                            // Reset then wait: the next alive-timer tick (within about 2 s) is the
                            // only thing that sets this event, so the release lets an in-flight
                            // liveness check finish before closing. The timer runs only after the
                            // peer's first message, so the wait ends after one interval.
                            waitAliveTimerExpiration.Reset();
                            waitAliveTimerExpiration.WaitOne(ALIVE_TIMER_INTERVAL);   // Wait for Signal released from OnSocketAliveTimerElapsed
                            iSocketAliveTimer.Stop();
                        }

                        if (iSocket != null)
                        {
                            iSocket.Close();
                            iSocket = null;
                        }

                        updateSocketStatus(false);
                    }

                    LoupeServiceEventSource.Log.LRSocketDisconnected(iSocketType, shutDownReason);
                    
                    // Restarts the ping cadence from zero for the next connection.
                    pingRetryCounter = 0;
                    return;
                }
                catch (Exception e)
                {
                    LoupeServiceEventSource.Log.LRSocketLogException("LRSocket::ReleaseSocket()", string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", e.HResult, e.StackTrace, e.Message));
                }
            }
        }
        
        public void ConnectSocket(int port)
        {
            iRemoteEP = new IPEndPoint(IPAddress.Parse("127.0.0.1"), port);

            LoupeServiceEventSource.Log.LRStartSocket(iSocketType, port);
            
            try
            {
                if (iSocket == null)
                    iSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                
                try
                {
                    iSocket.BeginConnect(iRemoteEP, new AsyncCallback(ConnectCallback), iSocket);
                }
                catch (Exception connectException)
                {
                    LoupeServiceEventSource.Log.LRSocketLogException("LRSocket::BeginConnect()", string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", connectException.HResult, connectException.StackTrace, connectException.Message));
                }
            }
            catch (Exception e)
            {
                LoupeServiceEventSource.Log.LRSocketLogException("LRSocket::ConnectSocket() --> New iSocket", string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", e.HResult, e.StackTrace, e.Message));
            }
        }
        
        /// <summary>
        /// Runs on an I/O thread; blocks until the first full message arrives, or the connection
        /// ends, before starting the alive timer, so liveness checks only begin after that.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;
                client.EndConnect(ar);

                LoupeServiceEventSource.Log.LRSocketConnected(iSocketType, client.RemoteEndPoint.ToString());

                // Marked connected before the handlers run, because Send returns early while
                // iSocketConnected is false and the ping goes out from the handler.
                updateSocketStatus(true);

                // Send initial Ping message when connected (Dummy message Lightroom cannot process!!!)
                if (iSocketType == SOCKET_TYPE.CLIENT)
                {
                    if (OnLRSocketManagerHandler != null)
                        OnLRSocketManagerHandler(SOCKET_STATUS_MESSAGE.CLIENT_SOCKET_SEND_PING);

                    // For Updating Zalbevan Connectivity
                    if (OnLRSocketManagerHandler != null)
                        OnLRSocketManagerHandler(SOCKET_STATUS_MESSAGE.CLIENT_SOCKET_CONNECTED);
                }

                // For Updating Zalbevan Connectivity
                if (iSocketType == SOCKET_TYPE.SERVER)
                {
                    if (OnLRSocketManagerHandler != null)
                        OnLRSocketManagerHandler(SOCKET_STATUS_MESSAGE.SERVER_SOCKET_CONNECTED);
                }

                Receive(client);

                receiveDone.WaitOne();

                iSocketReleaseOtherCalled = false;

                // Starting Alive Timer when Socket Connected
                iSocketAliveTimer.Start();
            }
            catch (SocketException SE)
            {
                LoupeServiceEventSource.Log.LRSocketConnectionRefused(SE.Message);

                updateSocketStatus(false);

                // A socket whose connect failed is not connected again; the next try gets a new one.
                Socket failed = (Socket)ar.AsyncState;
                failed.Close();
                if (iSocket == failed) iSocket = null;

                // Only ConnectionRefused is reported; other socket errors just leave the socket
                // marked disconnected.
                if (SE.SocketErrorCode == SocketError.ConnectionRefused)
                {
                    if (iForceCancelConnection)
                    {
                        iForceCancelConnection = false;
                        // Releases ReleaseSocket(ZALBEVAN_DISCONNECTED), which waits on this event.
                        cancelConnectionDone.Set(); // Unlock ConnectionRefuse cancellation
                    }
                    else
                    {
                        try
                        {
                            if (iSocketType == SOCKET_TYPE.CLIENT && OnLRSocketManagerHandler != null)
                                OnLRSocketManagerHandler(SOCKET_STATUS_MESSAGE.CLIENT_SOCKET_CONNECTION_FAILED);
                            else if (iSocketType == SOCKET_TYPE.SERVER && OnLRSocketManagerHandler != null)
                                OnLRSocketManagerHandler(SOCKET_STATUS_MESSAGE.SERVER_SOCKET_CONNECTION_FAILED);
                        }
                        catch (SocketException)
                        {
                            // Do nothing here because during the connection make a LOT of incoming connect request exceptions
                        }
                        catch (Exception)
                        {
                            // do nothing here because during the connection make a LOT of incoming connect request exceptions
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoupeServiceEventSource.Log.LRSocketLogException("LRSocket::ConnectCallback()", string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", e.HResult, e.StackTrace, e.Message));
            }
        }

        /// <summary>
        /// Resets receiveDone before starting, so ConnectCallback's wait covers this receive and
        /// the first message it completes.
        /// </summary>
        private void Receive(Socket client)
        {
            receiveDone.Reset();

            try
            {
                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = client;

                // Begin receiving the data.
                client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
            }
            catch (Exception e)
            {
                LoupeServiceEventSource.Log.LRSocketLogException("LRSocket::Receive()::BeginReceive()", string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", e.HResult, e.StackTrace, e.Message));
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            // Retrieve the state object and the handler socket
            // from the asynchronous state object.
            StateObject state = (StateObject)ar.AsyncState;

            Socket client = state.workSocket;
            
            // After a release the pending receive completes here; returning without re-arming ends
            // the receive loop for that socket. receiveDone is set on every path so that
            // ConnectCallback never waits for a message that cannot come.
            if ((!iSocketConnected) || (!client.Connected))
            {
                LoupeServiceEventSource.Log.LRSocketAlreadyTerminated("ReceiveCallback socket already terminated --> !iSocketConnected / !client.Connected");
                receiveDone.Set();
                return;
            }

            // Read data from the remote device.
            try
            {
                int bytesRead = client.EndReceive(ar);

                // Zero bytes is the peer's orderly close: nothing more comes, and the alive timer
                // reports the close.
                if (bytesRead == 0)
                {
                    receiveDone.Set();
                    return;
                }

                // Available > 0 is taken as "message continues"; a message split across TCP
                // segments with a gap between them is dispatched as two messages.
                if (client.Available > 0)
                {
                    // There  might be more data, so store the data received so far.
                    state.sb.Append(Encoding.ASCII.GetString(state.buffer, 0, bytesRead));
                    // Get the rest of the data.
                    client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                }
                else
                {
                    // All the data has arrived; put it in response.
                    state.sb.Append(Encoding.ASCII.GetString(state.buffer, 0, bytesRead));

                    // Signal that all bytes have been received.
                    if (OnLightroomMessage != null)
                        OnLightroomMessage(new LightroomMessage(Encoding.ASCII.GetBytes(state.sb.ToString())));

                    state.sb.Clear();

                    // For Sockets which wait for a response
                    receiveDone.Set();

                    // Get the rest of the data even if it's empty
                    if (client.Connected)
                    {
                        // Re-arms with the same state, whose sb was just cleared, so the next
                        // message starts empty.
                        client.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                    }
                }
            }
            catch (Exception e)
            {
                LoupeServiceEventSource.Log.LRSocketLogException("LRSocket::ReceiveCallback()", string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", e.HResult, e.StackTrace, e.Message));
                receiveDone.Set();
            }
        }

        /// <summary>
        /// Blocks the caller until SendCallback signals; silently does nothing while disconnected.
        /// Text is ASCII-encoded, so non-ASCII characters become '?'.
        /// </summary>
        public void Send(string data)
        {
            if (!iSocketConnected)
                return;

            // Convert the string data to byte data using ASCII encoding.
            byte[] byteData = Encoding.ASCII.GetBytes(data);

            try
            {
                sendDone.Reset(); // For BeginSend Async operation

                // Begin sending the data to the remote device.
                iSocket.BeginSend(byteData, 0, byteData.Length, 0, new AsyncCallback(SendCallback), iSocket);

                sendDone.WaitOne(); // Signaled by SendCallback Async end
            }
            catch (SocketException SE)
            {
                LoupeServiceEventSource.Log.LRSocketLogException("LRSocket::BeginSend() SOCKET EXCEPTION!!", string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", SE.HResult, SE.StackTrace, SE.Message));
            }
            catch (Exception e)
            {
                LoupeServiceEventSource.Log.LRSocketLogException("LRSocket::BeginSend()", string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", e.HResult, e.StackTrace, e.Message));
            }
        }

        private void SendCallback(IAsyncResult ar) // Different Thread
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket handler = (Socket)ar.AsyncState;

                if ((!handler.Connected) || (!iSocketConnected))
                {
                    LoupeServiceEventSource.Log.LRSocketAlreadyTerminated("SendCallback--> socket already terminated --> !iSocketConnected");
                    // Must set the event on every path or Send waits forever.
                    sendDone.Set(); // Otherwise block
                    return;
                }

                // Complete sending the data to the remote device.
                handler.EndSend(ar);

                // Signal that all bytes have been sent.
                sendDone.Set(); // To terminate implicit SEND synchronous behaviour
            }
            catch (Exception e)
            {
                LoupeServiceEventSource.Log.LRSocketLogException("LRSocket::SendCallback()", string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", e.HResult, e.StackTrace, e.Message));
                sendDone.Set();
            }
        }

        #endregion
    }
}
