using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TellaTra.MidiIO.DeviceInfo
{
    /// <summary>
    /// Name and index of one MIDI input port, read from the driver on every use of Informations.
    /// </summary>
    public class MidiInInfo
    {
        public int DeviceIndex { get; private set; }
        public string ProductName { get; private set; }

        public static List<MidiInInfo> Informations
        {
            get
            {
                List<MidiInInfo> infos = new List<MidiInInfo>();
                int count = NativeMethods.midiInGetNumDevs();
                for (int i = 0; i < count; i++)
                {
                    MidiInCaps caps = new MidiInCaps();
                    if (NativeMethods.midiInGetDevCaps((IntPtr)i, ref caps, Marshal.SizeOf(typeof(MidiInCaps))) == 0)
                        infos.Add(new MidiInInfo { DeviceIndex = i, ProductName = caps.name });
                }
                return infos;
            }
        }
    }
}
