/*
 * Holds MIDI input device capabilities for interop; the name is marshalled inline as 32
 * characters.
 */
using System;
using System.Runtime.InteropServices;

namespace TellaTra.MidiIO.DeviceInfo
{
    internal struct MidiInCaps
    {
        public Int16 mid;
        public Int16 pid;
        public Int32 driverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String name;
        public Int32 support;
    }
}
