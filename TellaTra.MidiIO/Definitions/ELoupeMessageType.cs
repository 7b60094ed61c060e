namespace TellaTra.MidiIO.Definitions
{
    /// <summary>
    /// High nibble of a MIDI status byte; the low nibble carries the channel, so mask with 0xF0
    /// before comparing.
    /// </summary>
    public enum ELoupeMessageType
    {
        None = 0,
        /// <summary>
        /// Marks a message that must not be sent; 1 is no status nibble, since Status &amp; 0xF0
        /// only gives multiples of 16.
        /// </summary>
        ENota = 0x01,
        ButtonUp = 0x80,
        ButtonDown = 0x90,
        PolyphonicAfterTouch = 0xA0,
        ControlChange = 0xB0,
        ProgramChange = 0xC0,
        ChannelAfterTouch = 0xD0,
        PitchWheel = 0xE0
    }
}
