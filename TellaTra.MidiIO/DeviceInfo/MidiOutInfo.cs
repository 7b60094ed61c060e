using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TellaTra.MidiIO.DeviceInfo
{
    /// <summary>
    /// Name and index of one MIDI output port, read from the driver on every use of Informations.
    /// </summary>
    public class MidiOutInfo
    {
        public int DeviceIndex { get; private set; }
        public string ProductName { get; private set; }

        public static List<MidiOutInfo> Informations
        {
            get
            {
                List<MidiOutInfo> infos = new List<MidiOutInfo>();
                int count = NativeMethods.midiOutGetNumDevs();
                for (int i = 0; i < count; i++)
                {
                    MidiOutCaps caps = new MidiOutCaps();
                    if (NativeMethods.midiOutGetDevCaps((IntPtr)i, ref caps, Marshal.SizeOf(typeof(MidiOutCaps))) == 0)
                        infos.Add(new MidiOutInfo { DeviceIndex = i, ProductName = caps.name });
                }
                return infos;
            }
        }
    }
}
