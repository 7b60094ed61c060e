using System;
using TellaTra.MidiIO.Data;
using TellaTra.MidiIO.Definitions;

namespace TellaTra.MidiIO
{
    /// <summary>
    /// One opened MIDI input port. Short messages arrive on the driver's thread and are handed to
    /// OnMidiEvent with the driver's time stamp.
    /// </summary>
    public class InputDevice : IDisposable
    {
        public delegate void MidiEventHandler(MidiEvent ev);
        public event MidiEventHandler OnMidiEvent;

        private IntPtr iHandle;
        // Kept in a field so the delegate lives as long as the driver may call it.
        private readonly NativeMethods.MidiInProc iCallback;

        public bool IsDisposed { get; private set; }

        public InputDevice(int index)
        {
            iCallback = MidiInCallback;
            NativeMethods.Check(NativeMethods.midiInOpen(out iHandle, index, iCallback, IntPtr.Zero, NativeMethods.CALLBACK_FUNCTION), "midiInOpen");
        }

        public void Start()
        {
            NativeMethods.Check(NativeMethods.midiInStart(iHandle), "midiInStart");
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            NativeMethods.midiInStop(iHandle);
            NativeMethods.midiInReset(iHandle);
            NativeMethods.midiInClose(iHandle);
            IsDisposed = true;
        }

        private void MidiInCallback(IntPtr hMidiIn, int wMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2)
        {
            if (wMsg != NativeMethods.MIM_DATA) return;

            // dwParam1 packs the status byte in its lowest byte, then data 1 and data 2.
            long packed = dwParam1.ToInt64();
            MidiEvent ev = new MidiEvent(new byte[] { (byte)packed, (byte)(packed >> 8), (byte)(packed >> 16) }, EMidiEventType.Short);
            ev.CreationTime = dwParam2.ToInt64();

            OnMidiEvent?.Invoke(ev);
        }
    }
}
