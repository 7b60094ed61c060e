/*
 * Control button codes from 65 to 104. The range skips 80 to 87, which ELoupePresetButtons holds,
 * and 98 to 100 repeat ELoupeColorChoices.
 */
namespace TellaTra.MidiIO.Definitions
{
    public enum ELoupeControlButtons
    {
        ButtonStarColorSelect = 65,
        ButtonStarColor1 = 66,
        ButtonStarColor2 = 67,
        ButtonStarColor3 = 68,
        ButtonStarColor4 = 69,
        ButtonStarColor5 = 70,
        /// <summary>
        /// Codes 71 to 75 have no name, so the arrow buttons start at 76.
        /// </summary>
        ButtonArrowUp = 76,
        ButtonArrowDown = 77,
        ButtonArrowLeft = 78,
        ButtonArrowRight = 79,
        ButtonDevelop = 88,
        ButtonZoomLeft = 89,
        ButtonZoomRight = 90,
        ButtonPick = 91,
        ButtonCopy = 92,
        ButtonPaste = 93,
        ButtonBrush = 94,
        ButtonUndo = 95,
        ButtonRedo = 96,
        ButtonFullScreen = 97,
        ButtonChooseHue = 98,
        ButtonChooseSat = 99,
        ButtonChooseLum = 100,
        ButtonChooseClrBw = 101,
        ButtonBeforeAfter = 102,
        ButtonC2 = 103,
        ButtonC3 = 104
    }
}
