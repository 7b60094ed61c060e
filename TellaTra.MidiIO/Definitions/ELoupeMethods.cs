namespace TellaTra.MidiIO.Definitions
{
    public enum ELoupeMethods
    {
        /// <summary>
        /// None is zero, so a default-initialised field reads as None.
        /// </summary>
        None = 0,
        /// <summary>
        /// Operation codes run from 1 to 11.
        /// </summary>
        StepUp = 1,
        StepDown = 2,
        Increase = 3,
        Decrease = 4,
        Preset = 5,
        Get = 6,
        Control = 7,
        SocketControl = 8,
        Reset = 9,
        Connected = 10,
        CheckCropMode = 11,
    }
}
