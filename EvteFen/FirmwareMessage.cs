/*
 * Sends three-byte short MIDI events to the output device whose product name is Zalbevan. Each
 * public send first runs the device lookup, which opens the device on first use and keeps it open.
 * Any exception from the lookup or the send is swallowed, so a missing device or a failed send is
 * silent. The device stays held until ReleaseOutputDevice closes it, which LRSocketManager calls
 * right after SendPassKey and SendHue.
 */
using System;
using TellaTra.MidiIO;
using TellaTra.MidiIO.Data;
using TellaTra.MidiIO.Definitions;
using TellaTra.MidiIO.DeviceInfo;

namespace EvteFen {
    class FirmwareMessage {
        #region SINGLETON
        private static Object syncLock = new Object();
        private FirmwareMessage() { }

        static FirmwareMessage _instance;
        public static FirmwareMessage Instance {
            get {
                if (_instance == null) {
                    lock (syncLock) {
                        if (_instance == null)
                            _instance = new FirmwareMessage();
                    }
                }
                return _instance;
            }
        }
        #endregion // SINGLETON

        /// <summary>
        /// Opened lazily by IsLoupeOutputMidiDeviceAvailable and shared by every send method; null
        /// means no device is held.
        /// </summary>
        private OutputDevice iOutputDevice;
        private int iOutputDevIndex;
        public void SendDoubleSpeedReq() {
            var evt = new MidiEvent(new byte[] { 177, 64, 5 }, EMidiEventType.Short);
            try {
                if (IsLoupeOutputMidiDeviceAvailable()) {
                    iOutputDevice.Send(evt);
                }
            } catch (Exception) { }
        }

        public void SendNormalSpeedReq() {
            var evt = new MidiEvent(new byte[] { 177, 64, 6 }, EMidiEventType.Short);
            try {
                if (IsLoupeOutputMidiDeviceAvailable()) {
                    iOutputDevice.Send(evt);
                }
            } catch (Exception) { }
        }

        public void SendHue() {
            var evt = new MidiEvent(new byte[] { 177, 64, 1 }, EMidiEventType.Short);
            try {
                if (IsLoupeOutputMidiDeviceAvailable()) {
                    iOutputDevice.Send(evt);
                }
            } catch (Exception) { }
        }

        public void SendPassKey() {
            var evt = new MidiEvent(new byte[] { 177, 104, 49 }, EMidiEventType.Short);
            try {
                if (IsLoupeOutputMidiDeviceAvailable()) {
                    iOutputDevice.Send(evt);
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// The device check runs once for the whole batch; an empty array sends nothing but still
        /// opens the device, and an exception stops the remaining events.
        /// </summary>
        public void SendEvents(MidiEvent[] events) {
            try {
                if (IsLoupeOutputMidiDeviceAvailable()) {
                    foreach (var evt in events) {
                        iOutputDevice.Send(evt);
                    }
                }
            } catch (Exception) { }
        }

        /// <summary>
        /// Searches the MIDI outputs for a product named exactly "Zalbevan" and opens it only if
        /// no device is held. An already-open device is kept even if the index has changed.
        /// </summary>
        private bool IsLoupeOutputMidiDeviceAvailable()
        {
            // -1 marks that no matching output was found in this scan; only the first match is
            // taken.
            iOutputDevIndex = -1;

            foreach (var midiOutDevice in MidiOutInfo.Informations) {
                if (midiOutDevice.ProductName == "Zalbevan") {
                    iOutputDevIndex = midiOutDevice.DeviceIndex;
                    
                    if (iOutputDevice == null) {
                        iOutputDevice = new OutputDevice(iOutputDevIndex);
                    }
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Returns at once when nothing is held; after closing, the next send opens the device
        /// again.
        /// </summary>
        public void ReleaseOutputDevice() {
            if (iOutputDevice == null) { return; }
            iOutputDevice.Close();
            iOutputDevice = null;
        }
    }
}
