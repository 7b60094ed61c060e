using TellaTra.MidiIO.Definitions;

namespace TellaTra.MidiIO.Data
{
    /// <summary>
    /// One MIDI message as its raw bytes; a short message is status, data 1, data 2.
    /// </summary>
    public class MidiEvent
    {
        /// <summary>
        /// Holds the caller's array as given, like LightroomMessage.
        /// </summary>
        public readonly byte[] AllData;

        public EMidiEventType MidiEventType { get; private set; }

        /// <summary>
        /// The device's time stamp in milliseconds since its input was started; 0 for an event
        /// built here to be sent.
        /// </summary>
        public long CreationTime { get; internal set; }

        public byte Status
        {
            get { return AllData[0]; }
        }

        public MidiEvent(byte[] data, EMidiEventType type)
        {
            AllData = data;
            MidiEventType = type;
        }
    }
}
