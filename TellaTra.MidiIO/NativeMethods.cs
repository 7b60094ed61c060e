/*
 * Declares the winmm.dll functions used to list MIDI input and output ports, open them, start,
 * stop and close input, and send short messages on output. InputDevice opens with a callback, then
 * starts, and on Dispose stops, resets and closes. OutputDevice opens with no callback, then
 * resets and closes. Check turns a failed result into an exception.
 */
using System;
using System.Runtime.InteropServices;
using TellaTra.MidiIO.DeviceInfo;

namespace TellaTra.MidiIO
{
    /// <summary>
    /// The Windows MIDI API in winmm.dll; every call returns an MMRESULT, 0 on success.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// InputDevice drops every callback whose wMsg is not this value, so only short messages
        /// reach it.
        /// </summary>
        internal const int MIM_DATA = 0x3C3;
        internal const int CALLBACK_NULL = 0;
        internal const int CALLBACK_FUNCTION = 0x30000;

        /// <summary>
        /// The delegate is marshalled to a native function pointer, so its caller must keep it
        /// referenced while the port is open.
        /// </summary>
        internal delegate void MidiInProc(IntPtr hMidiIn, int wMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2);

        [DllImport("winmm.dll")]
        internal static extern int midiInGetNumDevs();

        /// <summary>
        /// The ANSI entry point matches the default ANSI marshalling of the caps struct's
        /// 32-character name.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "midiInGetDevCapsA")]
        internal static extern int midiInGetDevCaps(IntPtr uDeviceID, ref MidiInCaps caps, int cbMidiInCaps);

        [DllImport("winmm.dll")]
        internal static extern int midiInOpen(out IntPtr lphMidiIn, int uDeviceID, MidiInProc dwCallback, IntPtr dwCallbackInstance, int dwFlags);

        [DllImport("winmm.dll")]
        internal static extern int midiInStart(IntPtr hMidiIn);

        [DllImport("winmm.dll")]
        internal static extern int midiInStop(IntPtr hMidiIn);

        [DllImport("winmm.dll")]
        internal static extern int midiInReset(IntPtr hMidiIn);

        [DllImport("winmm.dll")]
        internal static extern int midiInClose(IntPtr hMidiIn);

        [DllImport("winmm.dll")]
        internal static extern int midiOutGetNumDevs();

        [DllImport("winmm.dll", EntryPoint = "midiOutGetDevCapsA")]
        internal static extern int midiOutGetDevCaps(IntPtr uDeviceID, ref MidiOutCaps caps, int cbMidiOutCaps);

        [DllImport("winmm.dll")]
        internal static extern int midiOutOpen(out IntPtr lphMidiOut, int uDeviceID, IntPtr dwCallback, IntPtr dwCallbackInstance, int dwFlags);

        [DllImport("winmm.dll")]
        internal static extern int midiOutShortMsg(IntPtr hMidiOut, int dwMsg);

        [DllImport("winmm.dll")]
        internal static extern int midiOutReset(IntPtr hMidiOut);

        [DllImport("winmm.dll")]
        internal static extern int midiOutClose(IntPtr hMidiOut);

        /// <summary>
        /// Any nonzero result throws with the call's name. Dispose and Close call no Check, so
        /// their failures pass silently.
        /// </summary>
        internal static void Check(int mmResult, string call)
        {
            if (mmResult != 0)
                throw new InvalidOperationException(call + " failed with MMRESULT " + mmResult);
        }
    }
}
