/*
 * Enums for MIDI device technology, port status and event type. Only EMidiDeviceTechnology fixes
 * its numbers.
 */
namespace TellaTra.MidiIO.Definitions
{
    public enum EMidiDeviceTechnology
    {
        Unknown = 0,
        MidiPort = 1,
        Synth = 2,
        SqSynth = 3,
        FmSynth = 4,
        Mapper = 5
    }

    public enum EMidiPortStatus
    {
        /// <summary>
        /// Being zero, Uninitialised is the default value of a status field.
        /// </summary>
        Uninitialised,
        Closed,
        Opened,
        Error
    }

    public enum EMidiEventType
    {
        Empty,
        Short,
        Sysex,
        Meta,
        Unknown
    }
}
