namespace TellaTra.MidiIO.Definitions
{
    /// <summary>
    /// Third byte of a console message: 1 is a dial step up, 127 (-1 in seven-bit two's
    /// complement) a dial step down, 64 a pressed knob and 65 a step of the crop dial.
    /// </summary>
    public enum ELoupeActionType
    {
        EButtonDown = 1,
        EButtonUp = 127,
        CTRL_PRESSED = 64,
        ECropAngle = 65
    }
}
