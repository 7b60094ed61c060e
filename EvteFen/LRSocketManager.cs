/*
 * Keeps a client and a server TCP connection to a local process named by LIGHTROOM_PROCESSNAME and
 * relays data between it and the application service. ConnectSocket picks ports from those the
 * process is listening on, read from the Windows TCP table, or from fixed fallback lists. The
 * socket status events handled in OnLRSocketMessageDispatcher drive everything else: retrying the
 * next port after a second, connecting the server 500 ms after the client, reconnecting after the
 * process shuts down, and, on server connect, updating the status, notifying AppMessageService and
 * sending firmware messages. Data received on the server socket is forwarded to
 * AppMessageService.Send.
 */
using System;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Security.Principal;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;
using TellaTra.MidiIO.Definitions;

namespace EvteFen {
    class LRSocketManager {
        #region SINGLETON
        private static object syncLock = new Object();
        private LRSocketManager() { }

        private static LRSocketManager _instance;
        public static LRSocketManager Instance {
            get {
                if (_instance == null) {
                    lock (syncLock) {
                        if (_instance == null)
                            _instance = new LRSocketManager();
                    }
                }
                return _instance;
            }
        }
        public delegate void LRSocketMessageManagerHandler(SOCKET_STATUS_MESSAGE msg);

        public LRSocketMessageManagerHandler onLRSocketManagerMessage { get; set; }
        #endregion // SINGLETON

        #region PRIVATE_VARIABLES
        private const String LIGHTROOM_PROCESSNAME = "Lightroom"; // this is the process name without extension .exe
        /// <summary>
        /// Candidate ports; CreateDynamicLightroomPortList keeps only listening ports found in
        /// these lists and falls back to the whole list, as the same instance, when none is found.
        /// </summary>
        private List<int> LR_CLIENT_PORT_DEFAULT_LIST = new List<int>() { 23515, 23517, 23519, 23529, 23549 };
        private List<int> LR_SERVER_PORT_DEFAULT_LIST = new List<int>() { 23516, 23518, 23520, 23530, 23550 };
        private const int LOCAL_IP = 0x0100007f; // define the local IP address 

        /// <summary>
        /// The port list, index and last index are shared by both socket types: ConnectSocket for
        /// one type replaces the list and resets the index that the other type's retries advance
        /// through.
        /// </summary>
        private List<int> iPortList;
        private int iPortIndex = 0;
        private int iMaxNumberOfPorts;

        private LRSocket iClientSocket;
        private LRSocket iServerSocket;

        /// <summary>
        /// Set to CONNECTED only when the server socket connects, and to DISCONNECTED only when it
        /// is released after the process shut down; client events do not change it.
        /// </summary>
        private LIGHTROOM_SOCKET_CONNECTION_STATUS LRSocketConnectionStatus = LIGHTROOM_SOCKET_CONNECTION_STATUS.DISCONNECTED;
        #endregion // PRIVATE_VARIABLES

        #region PUBLIC_FUNCTIONS__USED_BY_CLR
        /// <summary>
        /// Only the server socket forwards received data to OnLightroomMessageReceived, so incoming
        /// data arrives on the server connection while Send writes on the client one; both sockets
        /// report status to the dispatcher. This must run before ConnectSocket and Send, which
        /// dereference the sockets.
        /// </summary>
        public void Start()
        {
            iServerSocket = new LRSocket(LRSocket.SOCKET_TYPE.SERVER);
            iServerSocket.OnLightroomMessage += OnLightroomMessageReceived;
            iServerSocket.OnLRSocketManagerHandler += OnLRSocketMessageDispatcher;

            iClientSocket = new LRSocket(LRSocket.SOCKET_TYPE.CLIENT);
            iClientSocket.OnLRSocketManagerHandler += OnLRSocketMessageDispatcher;
        }

        /// <summary>
        /// The sockets are set to null after release, so a later ConnectSocket or Send needs Start
        /// to run again first.
        /// </summary>
        public void Stop()
        {
            if (iClientSocket != null)
            {
                iClientSocket.ReleaseSocket(LRSocket.SHUTDOWN_REASON.OTHER);
                iClientSocket = null;
            }

            if (iServerSocket != null)
            {
                iServerSocket.ReleaseSocket(LRSocket.SHUTDOWN_REASON.OTHER);
                iServerSocket = null;
            }
        }

        public void ConnectSocket(LRSocket.SOCKET_TYPE socketType)
        {

            // A connect request for a socket that is already connected is ignored, so repeated
            // dispatcher events do not restart the port search.
            if (iClientSocket.isSocketConnected() && socketType == LRSocket.SOCKET_TYPE.CLIENT) { return; }
            else if (iServerSocket.isSocketConnected() && socketType == LRSocket.SOCKET_TYPE.SERVER) { return; }

            iPortList = CreateDynamicLightroomPortList(socketType);
            iPortIndex = 0;
            // Index of the last entry, for example 4 for a five-port default list, or 0 when one
            // port was found.
            iMaxNumberOfPorts = iPortList.Count - 1;

            if (socketType == LRSocket.SOCKET_TYPE.CLIENT)
            {
                // Only the first port is tried here; a failure event leads to ReconnectSocket,
                // which moves on through tryNextPort.
                iClientSocket.ConnectSocket(iPortList[iPortIndex]);
            }
            else
            {
                iServerSocket.ConnectSocket(iPortList[iPortIndex]);
            }
        }

        /// <summary>
        /// Unlike ConnectSocket, this tolerates a socket already set to null by Stop.
        /// </summary>
        public void ReleaseSocket(LRSocket.SOCKET_TYPE socketType, LRSocket.SHUTDOWN_REASON reason)
        {
            if (socketType == LRSocket.SOCKET_TYPE.CLIENT)
            {
                if (iClientSocket != null)
                {
                    iClientSocket.ReleaseSocket(reason);
                }
            }
            else
            {
                if (iServerSocket != null)
                {
                    iServerSocket.ReleaseSocket(reason);
                }
            }
        }

        /// <summary>
        /// Outgoing messages go over the client socket only.
        /// </summary>
        public void Send(string message)
        {
            iClientSocket.Send(message);
        }

        public LIGHTROOM_SOCKET_CONNECTION_STATUS getLRSocketStatus() { return LRSocketConnectionStatus; }

        /// <summary>
        /// Called from the dispatcher one second after a failed connect; it advances to the next
        /// port rather than retrying the same one.
        /// </summary>
        private void ReconnectSocket(LRSocket.SOCKET_TYPE socketType)
        {
            if (socketType == LRSocket.SOCKET_TYPE.CLIENT)
            {
                iClientSocket.ConnectSocket(tryNextPort());
            }
            else
            {
                iServerSocket.ConnectSocket(tryNextPort());
            }
        }

        // this function implements a dynamic default port list based on the running Lightroom instances and the open server and client ports
        // usually the dynamic list should have maximum 2 entries
        private List<int> CreateDynamicLightroomPortList(LRSocket.SOCKET_TYPE socketType)
        {
            // The port list is built fresh on each ConnectSocket from the listening localhost
            // ports owned by the named process, kept in table order and filtered to the default
            // list of the requested type; for example, a process listening on 23515 and 40000
            // gives [23515] for CLIENT.
            int portTmp = 0;
            List<int> outputList = new List<int>();
            List<MIB_TCPROW_OWNER_PID> allTCPConnections = GetAllTCPConnections(LIGHTROOM_PROCESSNAME);

            if (socketType == LRSocket.SOCKET_TYPE.CLIENT) // fill list with Lightroom client ports [23515, 23517, 23519, 23529, 23549]
            {
                foreach (MIB_TCPROW_OWNER_PID connection in allTCPConnections)
                {
                    // SwapBytes exchanges each byte pair and BitConverter reads little-endian on
                    // Windows, so a port held high byte first, for example 5B DB, becomes 0x5BDB =
                    // 23515.
                    portTmp = BitConverter.ToInt32(SwapBytes(connection.localPort), 0);

                    if (LR_CLIENT_PORT_DEFAULT_LIST.Contains(portTmp))
                    { outputList.Add(portTmp); }
                }
                // With no match, the field list itself becomes the result, so the caller must not
                // modify it.
                if (outputList.Count < 1)
                { outputList = LR_CLIENT_PORT_DEFAULT_LIST; } // fix to default
            }
            else // fill list with Lightroom server ports [23516, 23518, 23520, 23530, 23550]
            {
                foreach (MIB_TCPROW_OWNER_PID connection in allTCPConnections)
                {
                    portTmp = BitConverter.ToInt32(SwapBytes(connection.localPort), 0);

                    if (LR_SERVER_PORT_DEFAULT_LIST.Contains(portTmp))
                    { outputList.Add(portTmp); }
                }
                if (outputList.Count < 1)
                { outputList = LR_SERVER_PORT_DEFAULT_LIST; } // fix to default
            }

            return outputList;
        }
        #endregion // PUBLIC_FUNCITONS

        private void SendInfoClientSocketConnected(SOCKET_STATUS_MESSAGE msg)
        {
            _instance.onLRSocketManagerMessage?.Invoke(msg);
        }

        /// <summary>
        /// Cycles through the current list: with two ports the index goes 0, 1, 0, 1, so failed
        /// connects keep alternating until one succeeds.
        /// </summary>
        private int tryNextPort()
        {
            if (iPortIndex < iMaxNumberOfPorts) { iPortIndex = iPortIndex + 1; }
            else { iPortIndex = 0; }

            return iPortList[iPortIndex];
        }

        /// <summary>
        /// A ping requested by the client socket; AllowSend can drop it, and it is logged only
        /// after it has been sent.
        /// </summary>
        private void sendPing()
        {
           var appMsg = new ZalbevanMessage(
                ELoupeMethods.None, 
                ELoupeButtons.PingEvent, 
                false);

            string msg = appMsg.ToJson();

            if (appMsg.AllowSend())
            {
                Instance.Send(msg);
                LoupeServiceEventSource.Log.OnSendLightroomMessage(msg);
            }
        }

        // runs inside a thread of the socket --> avoid any user input use other threads when hanlding input
        // otherwise the socket thread maybe waits for the event end to be able to respond to operating system events
        private void OnLRSocketMessageDispatcher(SOCKET_STATUS_MESSAGE msg)
        {
            LoupeServiceEventSource.Log.LRSocketManagerMessageReceived(msg);

            // Connections are made client first, then server 500 ms after the client connects;
            // only the server connect marks the link up and notifies the application.
            switch (msg)
            {
                // A refused loopback connect takes Windows about a second and fails at once
                // elsewhere, so the next port is tried a second later, not in a busy loop.
                case SOCKET_STATUS_MESSAGE.CLIENT_SOCKET_CONNECTION_FAILED:
                    Task.Delay(1000).ContinueWith(t => { ReconnectSocket(LRSocket.SOCKET_TYPE.CLIENT); });
                    break;
                case SOCKET_STATUS_MESSAGE.SERVER_SOCKET_CONNECTION_FAILED:
                    Task.Delay(1000).ContinueWith(t => { ReconnectSocket(LRSocket.SOCKET_TYPE.SERVER); });
                    break;
                // The RELEASED_DUE_LIGHTROOM_SHUTDOWN cases below react to the release: the client
                // side starts a new port search, and the server side reports the disconnect.
                case SOCKET_STATUS_MESSAGE.CLIENT_SOCKET_CLOSED_DUE_LIGHTROOM_SHUTDOWN:
                    ReleaseSocket(LRSocket.SOCKET_TYPE.CLIENT, LRSocket.SHUTDOWN_REASON.LIGHTROOM_CLOSED);
                    break;
                case SOCKET_STATUS_MESSAGE.SERVER_SOCKET_CLOSED_DUE_LIGHTROOM_SHUTDOWN:
                    ReleaseSocket(LRSocket.SOCKET_TYPE.SERVER, LRSocket.SHUTDOWN_REASON.LIGHTROOM_CLOSED);
                    break;
                case SOCKET_STATUS_MESSAGE.CLIENT_SOCKET_RELEASED_DUE_LIGHTROOM_SHUTDOWN:
                    // Builds a fresh port list from the ports now listening and starts again at
                    // its first entry, retrying every second through the failure case while
                    // nothing listens.
                    ConnectSocket(LRSocket.SOCKET_TYPE.CLIENT);
                    break;
                case SOCKET_STATUS_MESSAGE.SERVER_SOCKET_RELEASED_DUE_LIGHTROOM_SHUTDOWN:
                    LRSocketConnectionStatus = LIGHTROOM_SOCKET_CONNECTION_STATUS.DISCONNECTED;
                    AppMessageService.Instance.sendZalbevanStatusNotification(LoupeApplicationMessage.EApplicationMessages.LightroomDisconnected);
                    break;
                case SOCKET_STATUS_MESSAGE.CLIENT_SOCKET_CONNECTED:
                    Task.Delay(500).ContinueWith(t => { ConnectSocket(LRSocket.SOCKET_TYPE.SERVER); }); // give the client a little break				                        
                    break;
                case SOCKET_STATUS_MESSAGE.CLIENT_SOCKET_SEND_PING:
                    sendPing();
                    break;
                case SOCKET_STATUS_MESSAGE.SERVER_SOCKET_CONNECTED:
                    LRSocketConnectionStatus = LIGHTROOM_SOCKET_CONNECTION_STATUS.CONNECTED;
                    AppMessageService.Instance.sendZalbevanStatusNotification(LoupeApplicationMessage.EApplicationMessages.LightroomConnected);
                    // The pass key and hue go to the device before its output is released; the
                    // reset message then goes out over the client socket, gated by AllowSend.
                    FirmwareMessage.Instance.SendPassKey();
                    FirmwareMessage.Instance.SendHue();
                    FirmwareMessage.Instance.ReleaseOutputDevice();
                    var resetMsg = new ZalbevanMessage (
                        ELoupeMethods.Reset,
                        ELoupeButtons.Unknown,
                        false);

                    if (resetMsg.AllowSend())
                    {
                        string initializationMsg = resetMsg.ToJson();
                        LoupeServiceEventSource.Log.OnSendLightroomMessage(initializationMsg);
                        Instance.Send(initializationMsg);
                    }

                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Decodes the bytes as ASCII, so non-ASCII bytes become '?', and forwards the text
        /// unchanged to the application; empty data is dropped and a send exception is only logged.
        /// </summary>
        private void OnLightroomMessageReceived(LightroomMessage msg)
        {
            String data = Encoding.ASCII.GetString(msg.AllData);
            if (data == String.Empty) { return; }

            try
            {
                AppMessageService.Instance.Send(data);
            }
            catch (Exception e)
            {
                LoupeServiceEventSource.Log.OnLightroomMessageReceivedException(
                         string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", e.HResult, e.StackTrace, e.Message));
            }

            // Clears only the local parameter; the caller's reference is untouched.
            msg = null;
        }

        #region WIN32_API
        // This part is required to get the port numbers used by Lightroom
        #region IPHLPAPI_PINVOKE

        [DllImport("iphlpapi.dll", SetLastError = true)]
        static extern uint GetExtendedTcpTable (IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, TCP_TABLE_CLASS tblClass, uint reserved = 0);
        /// <summary>
        /// Address family values passed as ipVersion to GetExtendedTcpTable.
        /// </summary>
        const int AF_INET = 2;
        public const int AF_INET6 = 23;
        #endregion

        /// <summary>
        /// Gets the listening localhost TCP rows of the given process for IP V4
        /// </summary>
        /// <returns>A generic list of MIB_TCPROW_OWNER_PID objects containing all the information</returns>
        private static List<MIB_TCPROW_OWNER_PID> GetAllTCPConnections(string processName)
        {
            return GetTCPConnections<MIB_TCPROW_OWNER_PID, MIB_TCPTABLE_OWNER_PID>(AF_INET, processName);
        }

        private static List<MIB_TCP6ROW_OWNER_PID> GetAllTCPv6Connections(string processName)
        {
            return GetTCPConnections<MIB_TCP6ROW_OWNER_PID, MIB_TCP6TABLE_OWNER_PID>(AF_INET6, processName);
        }

        /// <summary>
        /// Calls GetExtendedTcpTable twice, first with no buffer to learn the size into buffSize,
        /// then into an unmanaged buffer that finally frees even on an early return. A nonzero
        /// result gives an empty list.
        /// </summary>
        private static List<IPR> GetTCPConnections<IPR, IPT>(int ipVersion, string processName)
        { //IPR = Row Type, IPT = Table Type

            IPR[] tableRows;
            int buffSize = 0;

            //Uses reflecton to get around the fact that usTable is defined first in both TCPTable Classes
            var dwNumEntriesField = typeof(IPT).GetField("dwNumEntries");

            //Get entire table size
            var ret = GetExtendedTcpTable(IntPtr.Zero, ref buffSize, true, ipVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_LISTENER);

            //Get actual data
            IntPtr tcpTableRecordsPtr = Marshal.AllocHGlobal(buffSize);
            try
            {
                ret = GetExtendedTcpTable(tcpTableRecordsPtr, ref buffSize, true, ipVersion, TCP_TABLE_CLASS.TCP_TABLE_OWNER_PID_LISTENER);
                if (ret != 0)
                {
                    return new List<IPR>();
                }

                //Get number of entries in the table
                IPT table = (IPT)Marshal.PtrToStructure(tcpTableRecordsPtr, typeof(IPT));
                int rowStructSize = Marshal.SizeOf(typeof(IPR));
                uint numRows = (uint)dwNumEntriesField.GetValue(table);

                //buffer we will be returning
                tableRows = new IPR[numRows];

                //Get pointer to first row
                IntPtr rowPtr = (IntPtr)((long)tcpTableRecordsPtr + 4);
                int i = 0;
                uint processLR = 0;
                MIB_TCPROW_OWNER_PID tcpRow;
                bool detectedLRLocalhost = false;

                // The table was requested sorted, so localhost rows come together; after the first
                // one, the next row with another address ends the scan. Localhost rows owned by
                // other processes are skipped but do not end it.
                for (ulong row = 0; row < numRows; row++) {
                    IPR rowData = (IPR)Marshal.PtrToStructure (rowPtr, typeof (IPR));
                    tcpRow = (MIB_TCPROW_OWNER_PID)Marshal.PtrToStructure(rowPtr, typeof(MIB_TCPROW_OWNER_PID));
                    if (tcpRow.localAddr == LOCAL_IP) {
                        detectedLRLocalhost = true;
                        processLR = tcpRow.owningPid;
                        // A pid whose process has exited gives null, which never equals the name.
                        if (processName.Equals(getProcessNameByPid(processLR))) {
                            tableRows [i] = rowData;
                            i++;
                        }
                    }
                    else if (detectedLRLocalhost) { break; } // no need to check anything more, localhost is always listed first

                    rowPtr = (IntPtr)((long) rowPtr + rowStructSize); //move to next entry
                }
                // Trims the array to the i rows kept; for example, 12 rows read and 2 matched
                // gives 2 entries.
                Array.Resize<IPR>(ref tableRows, i);
            }
            finally
            {
                //Free the memory.
                Marshal.FreeHGlobal(tcpTableRecordsPtr);
            }

            return tableRows != null ? tableRows.ToList<IPR>() : new List<IPR>();
        }

        private static string getProcessNameByPid(uint pid)
        {
            // ProcessName has no ".exe", which is why the constant omits it. A process that has
            // already exited has no name.
            try { return Process.GetProcessById((int)pid).ProcessName; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Expects an even length, since each step reads value[i+1].
        /// </summary>
        private static byte[] SwapBytes(byte[] value) {
            byte[] result = new byte[value.Length];
            for (int i = 0; i < value.Length; i+=2) {
                result[i] = value[i+1];
                result[i+1] = value[i];
            }
            return result;
        }
        #endregion
    }

}
