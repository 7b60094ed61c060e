namespace TellaTra.MidiIO.Definitions
{
    /// <summary>
    /// High nibble of a MIDI status byte; the low nibble carries the channel, so mask with 0xF0
    /// before comparing.
    /// </summary>
    public enum ELoupeMessageType
    {
        None = 0,
        ButtonUp = 0x80,
        ButtonDown = 0x90,
        PolyphonicAfterTouch = 0xA0,
        ControlChange = 0xB0,
        ProgramChange = 0xC0,
        ChannelAfterTouch = 0xD0,
        PitchWheel = 0xE0
    }
}
