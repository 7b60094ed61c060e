/*
 * Eight preset button codes, 80 to 87, filling the gap in ELoupeControlButtons.
 */
namespace TellaTra.MidiIO.Definitions
{
    public enum ELoupePresetButtons
    {
        ButtonPreset1 = 80,
        ButtonPreset2 = 81,
        ButtonPreset3 = 82,
        ButtonPreset4 = 83,
        ButtonPreset5 = 84,
        ButtonPreset6 = 85,
        ButtonPreset7 = 86,
        ButtonPreset8 = 87,
    }
}
