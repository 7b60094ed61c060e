/*
 * Wheel button codes for four colour groups of eight, written out explicitly. Their names and
 * numbers equal the first 32 entries of ELoupeScrollButtons.
 */
namespace TellaTra.MidiIO.Definitions
{
    public enum ELoupeWheelButtons
    {
        ButtonColorHue1 = 1,
        ButtonColorHue2 = 2,
        ButtonColorHue3 = 3,
        ButtonColorHue4 = 4,
        ButtonColorHue5 = 5,
        ButtonColorHue6 = 6,
        ButtonColorHue7 = 7,
        ButtonColorHue8 = 8,
        ButtonColorSat1 = 9,
        ButtonColorSat2 = 10,
        ButtonColorSat3 = 11,
        ButtonColorSat4 = 12,
        ButtonColorSat5 = 13,
        ButtonColorSat6 = 14,
        ButtonColorSat7 = 15,
        ButtonColorSat8 = 16,
        ButtonColorLum1 = 17,
        ButtonColorLum2 = 18,
        ButtonColorLum3 = 19,
        ButtonColorLum4 = 20,
        ButtonColorLum5 = 21,
        ButtonColorLum6 = 22,
        ButtonColorLum7 = 23,
        ButtonColorLum8 = 24,
        /// <summary>
        /// The Bw group ends at 32, and nothing here matches the scroll codes from 33 upward.
        /// </summary>
        ButtonColorBw1 = 25,
        ButtonColorBw2 = 26,
        ButtonColorBw3 = 27,
        ButtonColorBw4 = 28,
        ButtonColorBw5 = 29,
        ButtonColorBw6 = 30,
        ButtonColorBw7 = 31,
        ButtonColorBw8 = 32,
    }
}
