using System;
using System.Runtime.InteropServices;

namespace TellaTra.MidiIO.DeviceInfo
{
    /// <summary>
    /// Layout must match the native MIDIOUTCAPS structure field for field, like MidiInCaps;
    /// technology holds an EMidiDeviceTechnology code.
    /// </summary>
    internal struct MidiOutCaps
    {
        public Int16 mid;
        public Int16 pid;
        public Int32 driverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public String name;
        public Int16 technology;
        public Int16 voices;
        public Int16 notes;
        public Int16 channelMask;
        public Int32 support;
    }
}
