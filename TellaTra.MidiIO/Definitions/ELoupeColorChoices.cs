/*
 * Hue, saturation and luminance choice codes, the same numbers as these entries in
 * ELoupeControlButtons.
 */
namespace TellaTra.MidiIO.Definitions
{
    public enum ELoupeColorChoices
    {
        ButtonChooseHue = 98,
        ButtonChooseSat = 99,
        ButtonChooseLum = 100,
    }
}
