/*
 * Scroll button codes, most of them implicit: each entry is one more than the entry before it.
 */
namespace TellaTra.MidiIO.Definitions
{
    public enum ELoupeScrollButtons
    {
        /// <summary>
        /// From here the colour groups take 1–8, 9–16, 17–24 and 25–32, the same as
        /// ELoupeWheelButtons.
        /// </summary>
        ButtonColorHue1 = 1,
        ButtonColorHue2,
        ButtonColorHue3,
        ButtonColorHue4,
        ButtonColorHue5,
        ButtonColorHue6,
        ButtonColorHue7,
        ButtonColorHue8,
        ButtonColorSat1,
        ButtonColorSat2,
        ButtonColorSat3,
        ButtonColorSat4,
        ButtonColorSat5,
        ButtonColorSat6,
        ButtonColorSat7,
        ButtonColorSat8,
        ButtonColorLum1,
        ButtonColorLum2,
        ButtonColorLum3,
        ButtonColorLum4,
        ButtonColorLum5,
        ButtonColorLum6,
        ButtonColorLum7,
        ButtonColorLum8,
        ButtonColorBw1,
        ButtonColorBw2,
        ButtonColorBw3,
        ButtonColorBw4,
        ButtonColorBw5,
        ButtonColorBw6,
        ButtonColorBw7,
        ButtonColorBw8,
        /// <summary>
        /// Exposure through HighLights continue at 33 to 40.
        /// </summary>
        ButtonExposure,
        ButtonBlacks,
        ButtonWhites,
        ButtonSaturation,
        ButtonVibrance,
        ButtonWhiteBalance,
        ButtonTint,
        ButtonHighLights,
        /// <summary>
        /// The explicit value skips 41 to 43, so the next four entries become 45 to 48; removing it
        /// would shift all five down by three.
        /// </summary>
        ButtonShadows = 44,
        ButtonClarity,
        ButtonContrast,
        ButtonC1,
        ButtonRotateCrop
    }
}
