/*
 * Shared enums and Windows interop types: status codes that LRSocket hands to its manager handler,
 * plus layouts that mirror the IP Helper owner-PID TCP tables and rows for IPv4 and IPv6. In the
 * structs, field order and the fixed array sizes set the native memory layout. Reordering or
 * resizing any of them would misread the table that Windows fills in.
 */
using System;

namespace EvteFen
{
    #region -> Internal Enum/Struct/Const

    /// <summary>
    /// LRSocket passes these to OnLRSocketManagerHandler and picks the CLIENT_ or SERVER_ member of
    /// each pair from its socket type; the values are implicit ordinals starting at 0.
    /// </summary>
    public enum SOCKET_STATUS_MESSAGE
    {
        CLIENT_SOCKET_CONNECTION_FAILED,
        SERVER_SOCKET_CONNECTION_FAILED,
        CLIENT_SOCKET_CLOSED_DUE_LIGHTROOM_SHUTDOWN,
        SERVER_SOCKET_CLOSED_DUE_LIGHTROOM_SHUTDOWN,
        CLIENT_SOCKET_RELEASED_DUE_LIGHTROOM_SHUTDOWN,
        SERVER_SOCKET_RELEASED_DUE_LIGHTROOM_SHUTDOWN,
        CLIENT_SOCKET_CONNECTED,
        SERVER_SOCKET_CONNECTED,
        /// <summary>
        /// A client socket raises this when it connects, and the alive timer raises it each time
        /// the static ping counter passes 4. That is every fifth tick, about every 10 s at the 2000
        /// ms interval.
        /// </summary>
        CLIENT_SOCKET_SEND_PING
    }

    /// <summary>
    /// Button markers that are no console control; NONE is 0, which no ELoupeButtons code uses.
    /// </summary>
    public enum SPECIAL_BUTTONS
    {
        NONE = 0
    }

    public enum LIGHTROOM_SOCKET_CONNECTION_STATUS
    {
        CONNECTED,
        DISCONNECTED
    }

    #region -> Windows API

    // Enumeration for TCP_TABLE_CLASS
    public enum TCP_TABLE_CLASS
    {
        /// <summary>
        /// The implicit values 0 to 8 follow this order, and the native table-class argument
        /// depends on it; the OWNER_PID classes return the row structs below.
        /// </summary>
        TCP_TABLE_BASIC_LISTENER,
        TCP_TABLE_BASIC_CONNECTIONS,
        TCP_TABLE_BASIC_ALL,
        TCP_TABLE_OWNER_PID_LISTENER,
        TCP_TABLE_OWNER_PID_CONNECTIONS,
        TCP_TABLE_OWNER_PID_ALL,
        TCP_TABLE_OWNER_MODULE_LISTENER,
        TCP_TABLE_OWNER_MODULE_CONNECTIONS,
        TCP_TABLE_OWNER_MODULE_ALL
    }

    // Enumeration for MIB_TCP_STATE
    public enum MIB_TCP_STATE
    {
        MIB_TCP_STATE_CLOSED,
        MIB_TCP_STATE_LISTEN,
        MIB_TCP_STATE_SYN_SENT,
        MIB_TCP_STATE_SYN_RCVD,
        MIB_TCP_STATE_ESTAB,
        MIB_TCP_STATE_FIN_WAIT1,
        MIB_TCP_STATE_FIN_WAIT2,
        MIB_TCP_STATE_CLOSE_WAIT,
        MIB_TCP_STATE_CLOSING,
        MIB_TCP_STATE_LAST_ACK,
        MIB_TCP_STATE_TIME_WAIT,
        MIB_TCP_STATE_DELETE_TCB
    }

    // Structure for IPv4 connections
    public struct MIB_TCPROW_OWNER_PID
    {
        public uint state;
        /// <summary>
        /// localAddr and remoteAddr hold IPv4 addresses in network byte order.
        /// </summary>
        public uint localAddr;
        /// <summary>
        /// Four bytes, of which the first two hold the port big-endian: bytes 0x1F, 0x90 give (0x1F
        /// &lt;&lt; 8) | 0x90 = 8080.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] localPort;
        public uint remoteAddr;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] remotePort;
        public uint owningPid;
    }

    // Structure for IPv6 connections
    public struct MIB_TCP6ROW_OWNER_PID
    {
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] localAddr;
        public uint localScopeId;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] localPort;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] remoteAddr;
        public uint remoteScopeId;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] remotePort;
        public uint state;
        public uint owningPid;
    }

    // Structure for IPv4 TCP Table
    public struct MIB_TCPTABLE_OWNER_PID
    {
        public uint dwNumEntries;
        /// <summary>
        /// SizeConst = 1 marshals only the first row; the other rows, dwNumEntries in all, follow
        /// it in native memory and must be read by offset.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = System.Runtime.InteropServices.UnmanagedType.Struct)]
        public MIB_TCPROW_OWNER_PID[] table;
    }

    // Structure for IPv6 TCP Table
    public struct MIB_TCP6TABLE_OWNER_PID
    {
        public uint dwNumEntries;
        /// <summary>
        /// The same one-row marshaling rule as the IPv4 table applies here.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = System.Runtime.InteropServices.UnmanagedType.Struct)]
        public MIB_TCP6ROW_OWNER_PID[] table;
    }

    #endregion

    #endregion
}
