using System;
using TellaTra.MidiIO.Data;

namespace TellaTra.MidiIO
{
    /// <summary>
    /// One opened MIDI output port that sends short messages.
    /// </summary>
    public class OutputDevice
    {
        private IntPtr iHandle;

        public OutputDevice(int index)
        {
            NativeMethods.Check(NativeMethods.midiOutOpen(out iHandle, index, IntPtr.Zero, IntPtr.Zero, NativeMethods.CALLBACK_NULL), "midiOutOpen");
        }

        /// <summary>
        /// Packs up to three bytes, status first, into one short message.
        /// </summary>
        public void Send(MidiEvent ev)
        {
            int packed = 0;
            for (int i = 0; i < ev.AllData.Length && i < 3; i++)
                packed |= ev.AllData[i] << (8 * i);

            NativeMethods.Check(NativeMethods.midiOutShortMsg(iHandle, packed), "midiOutShortMsg");
        }

        public void Close()
        {
            NativeMethods.midiOutReset(iHandle);
            NativeMethods.midiOutClose(iHandle);
        }
    }
}
