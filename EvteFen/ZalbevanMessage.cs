using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using TellaTra.MidiIO.Definitions;


namespace EvteFen
{
    /// <summary>
    /// This entity is created every time you press a button, rotate a dial or scroll on the Zalbevan.
    /// </summary>
    class ZalbevanMessage
    {
        /// <summary>
        /// This is the default step you want lightroom to execute when you rotate the dials. it is not used for scrolling.
        /// </summary>
        const int DEFAULT_STEP = 5;


        /// <summary>
        /// These define whether the current control requires to be enabled or disabled..
        /// </summary>
        const int DISABLED = 0;
        const int ENABLED = 1;


        /// <summary>
        /// This is just the first index.
        /// </summary>
        const int FIRST_INDEX = 0;

        const long EMPTY = 0L;
        const int ROTATE_DEFAULT = 1;
        const int ROTATE_MULTIPLY = 16;


        /// <summary>
        /// This translates the lightroom methods to zalbevan compatible controls.
        /// </summary>
        public static readonly Dictionary<ELoupeButtons, string> lightroomControlTypes = new Dictionary<ELoupeButtons, string>
        {
            { ELoupeButtons.ButtonColorHue1, "HueAdjustmentRed" },
            { ELoupeButtons.ButtonColorHue2, "HueAdjustmentOrange" },
            { ELoupeButtons.ButtonColorHue3, "HueAdjustmentYellow" },
            { ELoupeButtons.ButtonColorHue4, "HueAdjustmentGreen" },
            { ELoupeButtons.ButtonColorHue5, "HueAdjustmentAqua" },
            { ELoupeButtons.ButtonColorHue6, "HueAdjustmentBlue" },
            { ELoupeButtons.ButtonColorHue7, "HueAdjustmentPurple" },
            { ELoupeButtons.ButtonColorHue8, "HueAdjustmentMagenta" },
            { ELoupeButtons.ButtonColorSat1, "SaturationAdjustmentRed" },
            { ELoupeButtons.ButtonColorSat2, "SaturationAdjustmentOrange" },
            { ELoupeButtons.ButtonColorSat3, "SaturationAdjustmentYellow" },
            { ELoupeButtons.ButtonColorSat4, "SaturationAdjustmentGreen" },
            { ELoupeButtons.ButtonColorSat5, "SaturationAdjustmentAqua" },
            { ELoupeButtons.ButtonColorSat6, "SaturationAdjustmentBlue" },
            { ELoupeButtons.ButtonColorSat7, "SaturationAdjustmentPurple" },
            { ELoupeButtons.ButtonColorSat8, "SaturationAdjustmentMagenta" },
            { ELoupeButtons.ButtonColorLum1, "LuminanceAdjustmentRed" },
            { ELoupeButtons.ButtonColorLum2, "LuminanceAdjustmentOrange" },
            { ELoupeButtons.ButtonColorLum3, "LuminanceAdjustmentYellow" },
            { ELoupeButtons.ButtonColorLum4, "LuminanceAdjustmentGreen" },
            { ELoupeButtons.ButtonColorLum5, "LuminanceAdjustmentAqua" },
            { ELoupeButtons.ButtonColorLum6, "LuminanceAdjustmentBlue" },
            { ELoupeButtons.ButtonColorLum7, "LuminanceAdjustmentPurple" },
            { ELoupeButtons.ButtonColorLum8, "LuminanceAdjustmentMagenta" },
            { ELoupeButtons.ButtonColorBw1, "GrayMixerRed" },
            { ELoupeButtons.ButtonColorBw2, "GrayMixerOrange" },
            { ELoupeButtons.ButtonColorBw3, "GrayMixerYellow" },
            { ELoupeButtons.ButtonColorBw4, "GrayMixerGreen" },
            { ELoupeButtons.ButtonColorBw5, "GrayMixerAqua" },
            { ELoupeButtons.ButtonColorBw6, "GrayMixerBlue" },
            { ELoupeButtons.ButtonColorBw7, "GrayMixerPurple" },
            { ELoupeButtons.ButtonColorBw8, "GrayMixerMagenta" },
            { ELoupeButtons.ButtonExposure,        "Exposure" },
            { ELoupeButtons.ButtonBlacks,          "Blacks" },
            { ELoupeButtons.ButtonWhites,          "Whites" },
            { ELoupeButtons.ButtonSaturation,      "Saturation"},
            { ELoupeButtons.ButtonVibrance,        "Vibrance"},
            { ELoupeButtons.ButtonWhiteBalance,     "Temperature"},
            { ELoupeButtons.ButtonTint,            "Tint" },
            { ELoupeButtons.ButtonHighLights,      "Highlights"},
            { ELoupeButtons.ButtonShadows,         "Shadows"},
            { ELoupeButtons.ButtonClarity,         "Clarity"},
            { ELoupeButtons.ButtonContrast,        "Contrast"},
            { ELoupeButtons.ButtonC1,          ""},
            { ELoupeButtons.ButtonC2,         ""},
            { ELoupeButtons.ButtonC3,         ""},
            { ELoupeButtons.ButtonRotateCrop,       "straightenAngle"},
            { ELoupeButtons.ButtonStarColorSelect,         "Rating"},
            { ELoupeButtons.ButtonStarColor1,         "Rating"},
            { ELoupeButtons.ButtonStarColor2,         "Rating"},
            { ELoupeButtons.ButtonStarColor3,         "Rating"},
            { ELoupeButtons.ButtonStarColor4,         "Rating"},
            { ELoupeButtons.ButtonStarColor5,         "Rating"},

            { ELoupeButtons.ButtonArrowUp,         "ArrowUp"},
            { ELoupeButtons.ButtonArrowDown,       "ArrowDown"},
            { ELoupeButtons.ButtonArrowLeft,       "ArrowLeft"},
            { ELoupeButtons.ButtonArrowRight,      "ArrowRight"},
            { ELoupeButtons.ButtonPreset1 ,           "Preset" },
            { ELoupeButtons.ButtonPreset2 ,           "Preset" },
            { ELoupeButtons.ButtonPreset3 ,          "Preset" },
            { ELoupeButtons.ButtonPreset4 ,           "Preset" },
            { ELoupeButtons.ButtonPreset5 ,          "Preset" },
            { ELoupeButtons.ButtonPreset6 ,          "Preset" },
            { ELoupeButtons.ButtonPreset7 ,          "Preset" },
            { ELoupeButtons.ButtonPreset8 ,          "Preset" },
            { ELoupeButtons.ButtonDevelop ,         "Export" },
            { ELoupeButtons.ButtonZoomLeft ,         "Zoom" },
            { ELoupeButtons.ButtonZoomRight ,        "Zoom" },
            { ELoupeButtons.ButtonPick ,        "Pick" },
            { ELoupeButtons.ButtonCopy ,           "Copy" },
            { ELoupeButtons.ButtonPaste ,          "Paste" },
            { ELoupeButtons.ButtonBrush ,          "Brush" },
            { ELoupeButtons.ButtonUndo ,          "Undo" },
            { ELoupeButtons.ButtonRedo ,          "Redo" },
            { ELoupeButtons.ButtonFullScreen ,     "FullScreen" },
            { ELoupeButtons.ButtonChooseHue ,            "Hue"},
            { ELoupeButtons.ButtonChooseSat,     "Saturation"},
            { ELoupeButtons.ButtonChooseLum,       "Luminance"},
            { ELoupeButtons.ButtonChooseClrBw ,           "Gray"},
            { ELoupeButtons.ButtonBeforeAfter,          "Before"},
            
            {ELoupeButtons.AllPresets,              "AllPresets"  },
            
            {ELoupeButtons.PingEvent,         "PingEvent" },

            {ELoupeButtons.Script,           "Script" },

            {ELoupeButtons.PostCropVignetteAmount, "PostCropVignetteAmount" },
            {ELoupeButtons.Sharpness,              "Sharpness" },
            {ELoupeButtons.LuminanceSmoothing,     "LuminanceSmoothing"},
            {ELoupeButtons.Dehaze,                 "Dehaze"},
            {ELoupeButtons.Mode,                   "Mode"},
            {ELoupeButtons.PerspectiveVertical,    "PerspectiveVertical"},
            {ELoupeButtons.PerspectiveHorizontal,  "PerspectiveHorizontal"},
            {ELoupeButtons.FeatureDisabled,               "Disabled"},
            {ELoupeButtons.Quick,                  "Quick"},
            {ELoupeButtons.ExportPresets,          "ExportPresets"},
            {ELoupeButtons.EnableProfile,          "EnableProfile"},
            {ELoupeButtons.UpRightAuto,            "UprightAuto"},

            { ELoupeButtons.Unknown, "Unknown" },
        };


        /// <summary>
        /// These are the required properties for sendin to the plugin.
        /// </summary>
        public ELoupeMethods method { get; set; }
        public ELoupeButtons property { get; set; }
        private ELoupeMessageType messageType { get; set; }
        private ELoupeActionType actionType { get; set; }
        private string uuid { get; set; }
        private string value { get; set; }

        /// <summary>
        /// This is not part of the message itself, it is used for a combined key press.
        /// </summary>
        private bool fnKeyPressed { get; set; }


        
        /// <summary>
        /// These are in the same unit as creationTime. Two events closer together than this count
        /// as fast turning.
        /// </summary>
        private static long TIMEOUT_DIALS = 100;
        private static int RING_BUFFER_SIZE_DIALS = 10;

        private static long TIMEOUT_SCROLLS = 100;
        private static int RING_BUFFER_SIZE_SCROLLS = 10;

        /// <summary>
        /// These toggles start true, so the first flip makes them false and the first event after
        /// start-up is always sent.
        /// </summary>
        private static bool ignoreDialMessage = true;
        private static bool ignoreScrollMessage = true;

        private static long[] iRingBufferDials = new long[RING_BUFFER_SIZE_DIALS];
        private static long[] iRingBufferScrolls = new long[RING_BUFFER_SIZE_SCROLLS];

        private static long iTimePreviousDials = 0;
        private static long iTimePreviousScrolls = 0;

        private static int iMultiplierDials = 1;
        private static int iTotalCounterDials = 0;

        private static int iMultiplierScrolls = 1;
        private static int iTotalCounterScrolls = 0;


        /// <summary>
        /// This detects if an event is the same as the previous, if not, it simply resets the counters.
        /// </summary>
        private static ELoupeMethods iPreviousMethodDials;
        private static ELoupeButtons iPreviousPropertyDials;

        private static ELoupeMethods iPreviousMethodScrolls;
        private static ELoupeButtons iPreviousPropertyScrolls;

        /// <summary>
        /// This decides whether button down/up maps to the accelerated or the fixed-step method. It
        /// is set before the method is derived.
        /// </summary>
        private bool iUseAcceleration;

        /// <summary>
        /// This is a very important timestamp, it is the time at which your rotated the dials or the time at which you scrolled. Essentially, this is the time at which the event happened on the zalbevan. Using this timestamp, we can calculate whether we should activate hardware acceleration.
        /// </summary>
        private long iTimeNow;

        private int pickMode, beforeAfterMode;

        /// <summary>
        /// This contructor is used when you simply want to set a property to a value.
        /// </summary>
        /// <param name="method">This is the method identifier to send this command on.</param>
        /// <param name="control">This is the control you want to set a value to.</param>
        public ZalbevanMessage(ELoupeMethods method, ELoupeButtons control, ELoupeMessageType msgType)
        {
            this.method = method;
            messageType = msgType;
            property = control;
        }

        /// <summary>
        /// This constructor is used when you want to trigger an event over midi.
        /// </summary>
        /// <param name="method">This is the method identifier to send this command on.</param>
        public ZalbevanMessage(ELoupeMethods method, ELoupeButtons prop, ELoupeMessageType msgType, string uuid, bool fnKeyState)
        {
            this.method = method;
            property = prop;
            messageType = msgType;
            this.uuid = uuid;
            fnKeyPressed = fnKeyState;
        }

        public ZalbevanMessage(ELoupeMethods method, ELoupeButtons prop, ELoupeMessageType msgType, string uuid)
        {
            this.method = method;
            property = prop;
            messageType = msgType;
            this.uuid = uuid;
        }

        public ZalbevanMessage(ELoupeMethods method, ELoupeButtons prop, ELoupeMessageType msgType, bool fnKeyState)
        {
            this.method = method;
            property = prop;
            messageType = msgType;
            fnKeyPressed = fnKeyState;
        }

        /// <summary>
        /// This constructor forces an empty uuid, and the message type is the enum's default value.
        /// </summary>
        public ZalbevanMessage(ELoupeMethods method, ELoupeButtons prop, bool fnKeyState = false)
        {
            this.method = method;
            property = prop;
            messageType = default(ELoupeMessageType);
            this.uuid = "";
            fnKeyPressed = fnKeyState;
            
        }

        public ZalbevanMessage(ELoupeButtons prop, ELoupeMessageType msg, ELoupeActionType action, long creationTime, bool fnKeyState, DialController dc, bool useAccelerateEvents = true)
        {
            this.property = prop;
            this.messageType = msg;
            this.actionType = action;
            this.uuid = "";
            fnKeyPressed = fnKeyState;


            if (Enum.IsDefined(typeof(ELoupeWheelButtons), (int)property))
            {
                // The buffer settings are static and are read from each DialController on every
                // message. Resizing preserves old timestamps but can cut the counter's modulo
                // range; for example, shrinking the buffer while iTotalCounterScrolls is large is
                // still safe, because the index is taken modulo the new size.
                if(dc.ringBufferSizeScrolls != RING_BUFFER_SIZE_SCROLLS)
                {
                    RING_BUFFER_SIZE_SCROLLS = dc.ringBufferSizeScrolls;
                    Array.Resize(ref iRingBufferScrolls, RING_BUFFER_SIZE_SCROLLS);
                }

                if(dc.timeoutBetweenEventsScrolls != TIMEOUT_SCROLLS)
                {
                    TIMEOUT_SCROLLS = dc.timeoutBetweenEventsScrolls;
                }

                // With only dial acceleration enabled, every other scroll event is turned into
                // ENota, so AllowSend rejects it. This halves the scroll rate. The flag is static,
                // so parity carries over between controls.
                if (dc.useHardwareAccelerationScrolls == DISABLED && dc.useHardwareAccelerationDials == ENABLED)
                {
                    ignoreScrollMessage = !ignoreScrollMessage;

                    // Crop angle events are never dropped, even when their turn to be ignored
                    // comes up.
                    if (ignoreScrollMessage && actionType != ELoupeActionType.ECropAngle)
                    {
                        messageType = ELoupeMessageType.ENota;
                    }
                }
            }
            else
            {
                if (dc.ringBufferSizeDials != RING_BUFFER_SIZE_DIALS)
                {
                    RING_BUFFER_SIZE_DIALS = dc.ringBufferSizeDials;
                    Array.Resize(ref iRingBufferDials, RING_BUFFER_SIZE_DIALS);
                }

                if(dc.timeoutBetweenEventsDials != TIMEOUT_DIALS)
                {
                    TIMEOUT_DIALS = dc.timeoutBetweenEventsDials;
                }

                // This is the mirror image of the scroll case: with only scroll acceleration on,
                // every second dial event is suppressed.
                if (dc.useHardwareAccelerationScrolls == ENABLED && dc.useHardwareAccelerationDials == DISABLED)
                {
                    ignoreDialMessage = !ignoreDialMessage;

                    if (ignoreDialMessage && actionType != ELoupeActionType.ECropAngle)
                    {
                        messageType = ELoupeMessageType.ENota;
                    }
                }

                if (dc.useHardwareAccelerationDials == ENABLED)
                {
                    // With dial acceleration on, these three controls also drop every other event.
                    // This shares the same ignoreDialMessage toggle as the check above, so both
                    // can flip it for one message and cancel out.
                    if (property == ELoupeButtons.ButtonTint ||
                         property == ELoupeButtons.ButtonWhiteBalance ||
                         property == ELoupeButtons.ButtonRotateCrop)
                    {
                        ignoreDialMessage = !ignoreDialMessage;

                        if (ignoreDialMessage && actionType != ELoupeActionType.ECropAngle)
                        {
                            messageType = ELoupeMessageType.ENota;
                        }
                    }
                }

                
            }

           
            


            iTimeNow = creationTime;

            iUseAcceleration = useAccelerateEvents;


            // The method is derived last, because ActionTypesToMethods reads iUseAcceleration,
            // which must already be set.
            method = ActionTypesToMethods(action);
        }

        private ELoupeMethods ActionTypesToMethods(ELoupeActionType action)
        {
            // Unmapped actions leave the method at 0 (the default ELoupeMethods value). ToJson
            // then takes its generic EPreset/other branch.
            ELoupeMethods val = 0;

            switch (action)
            {
                case ELoupeActionType.EButtonDown:
                    if (iUseAcceleration)
                        val = ELoupeMethods.StepUp;
                    else
                        val = ELoupeMethods.Increase;
                    break;
                case ELoupeActionType.EButtonUp:
                    if (iUseAcceleration)
                        val = ELoupeMethods.StepDown;
                    else
                        val = ELoupeMethods.Decrease;
                    break;
                case ELoupeActionType.ECropAngle:
                    val = ELoupeMethods.CheckCropMode;
                    break;
                default:
                    break;
            }

            return val;
        }

        /// <summary>
        /// This property simply calculates the value required for a rating. 1 star = 1, 2 stars = 2, and so on.
        /// </summary>
        private int GetRatingValue
        {
            get{

                int ratingStar = 0;

                switch (property)
                {
                    case ELoupeButtons.ButtonStarColorSelect:
                        ratingStar = 0;
                        break;
                    case ELoupeButtons.ButtonStarColor1:
                        ratingStar = 1;
                        break;
                    case ELoupeButtons.ButtonStarColor2:
                        ratingStar = 2;
                        break;
                    case ELoupeButtons.ButtonStarColor3:
                        ratingStar = 3;
                        break;
                    case ELoupeButtons.ButtonStarColor4:
                        ratingStar = 4;
                        break;
                    case ELoupeButtons.ButtonStarColor5:
                        ratingStar = 5;
                        break;
                }

                return ratingStar;
            }
        }

        /// <summary>
        /// This is the essential property that calculates the hardware acceleration. It's not really designed for anything else to use, except for internal calculations.
        /// </summary>
        private int CalculateValueDials
        {
            get
            {
                int index = 0; //this is simply the latest value that was calculated.

                // All of the acceleration state is static and shared by every message and thread,
                // so messages must be serialized one at a time. Any JSON built in between for
                // another control resets the streak.
                if (method == iPreviousMethodDials && property == iPreviousPropertyDials)
                {

                    // The crop angle skips the ring buffer. It sends 16 steps per event, or 1
                    // while the function key is held for fine adjustment.
                    if (property == ELoupeButtons.ButtonRotateCrop)
                    {
                        if (fnKeyPressed)
                            iMultiplierDials = ROTATE_DEFAULT;
                        else
                            iMultiplierDials = ROTATE_MULTIPLY;
                    }
                    else
                    {
                        // RING_BUFFER_SIZE_DIALS comes from the DialController. A size of 0 throws
                        // DivideByZeroException here, and that is swallowed by the catch in
                        // ToJson.
                        index = iTotalCounterDials % RING_BUFFER_SIZE_DIALS; //this value increases from 0 to RING_BUFFER_SIZE-1 and resets back to 0.  If ring buffer size = 4, values will be (0, 1, 2, 3) (0, 1, 2, 3) (0, 1, 2, 3) etc...

                        iRingBufferDials[index] = iTimeNow;

                        if (index == FIRST_INDEX)
                        {
                            //SELECT RING BUFFER VALUES SO THAT THE TIME DIFFERENCE WILL ALWAYS BE CALCULATED FROM A POSITIVE VALUE INSTEAD OF 0 OR NULL.
                            iTimePreviousDials = iRingBufferDials[RING_BUFFER_SIZE_DIALS - 1];
                        }
                        else
                        {
                            //SELECT RING BUFFER VALUE FROM BEFORE THE CURRENT INDEX.
                            iTimePreviousDials = iRingBufferDials[index - 1];
                        }

                        // The previous slot is still zero after a clear, so the first event of a
                        // streak always gets multiplier 1 and only advances the counter.
                        if (iTimePreviousDials == EMPTY) //true when ring buffer value is default.
                        {
                            iTotalCounterDials++;
                            iMultiplierDials = 1;
                        }
                        else if ((iTimeNow - iTimePreviousDials) < TIMEOUT_DIALS) // rotating fast
                        {
                            // This multiplier depends only on the buffer size, not on how fast the
                            // control turns. With size 10 it is (12-10)/2+1 = 2, with size 4 it is
                            // 5, and with size 12 or more it is 1 (for 13 integer division gives
                            // 0+1). Sizes of 14 or more make the value 0 or negative.
                            iMultiplierDials = ((12 - RING_BUFFER_SIZE_DIALS) / 2) + 1;
                            iTotalCounterDials++;
                        }
                        else //rotating slow, or similar events on the zalbevan control some time apart from one another.
                        {
                            // One gap at or above the timeout resets the whole streak, so
                            // acceleration starts again from 1.
                            Array.Clear(iRingBufferDials, FIRST_INDEX, RING_BUFFER_SIZE_DIALS);
                            iTotalCounterDials = 0;
                            iMultiplierDials = 1;
                        }
                    }

                }
                else //it's a different control from the previous and should not be calculated the same.  use default delta.
                {
                    Array.Clear(iRingBufferDials, FIRST_INDEX, RING_BUFFER_SIZE_DIALS);

                    iTotalCounterDials = 0;
                    iMultiplierDials = 1;
                }

                iPreviousMethodDials = method; //save this event for next time.
                iPreviousPropertyDials = property;

                return iMultiplierDials;
            }
        }

        private int CalculateValueScrolls
        {
            get
            {
                int index = 0; //this is simply the latest value that was calculated.

                if (method == iPreviousMethodScrolls && property == iPreviousPropertyScrolls)
                {

                    index = iTotalCounterScrolls % RING_BUFFER_SIZE_SCROLLS; //this value increases from 0 to RING_BUFFER_SIZE-1 and resets back to 0.  If ring buffer size = 4, values will be (0, 1, 2, 3) (0, 1, 2, 3) (0, 1, 2, 3) etc...

                    iRingBufferScrolls[index] = iTimeNow;

                    if (index == FIRST_INDEX)
                    {
                        //SELECT RING BUFFER VALUES SO THAT THE TIME DIFFERENCE WILL ALWAYS BE CALCULATED FROM A POSITIVE VALUE INSTEAD OF 0 OR NULL.
                        iTimePreviousScrolls = iRingBufferScrolls[RING_BUFFER_SIZE_SCROLLS - 1];
                    }
                    else
                    {
                        //SELECT RING BUFFER VALUE FROM BEFORE THE CURRENT INDEX.
                        iTimePreviousScrolls = iRingBufferScrolls[index - 1];
                    }

                    if (iTimePreviousScrolls == EMPTY) //true when ring buffer value is default.
                    {
                        iTotalCounterScrolls++;
                        iMultiplierScrolls = 1;
                    }
                    else if ((iTimeNow - iTimePreviousScrolls) < TIMEOUT_SCROLLS) // rotating fast
                    {
                        // This is the same size-only formula as for dials: size 10 gives 2. There
                        // is no distinct fixed-step path for scrolls.
                        iMultiplierScrolls = ((12 - RING_BUFFER_SIZE_SCROLLS) / 2) + 1;
                        iTotalCounterScrolls++;
                    }
                    else //rotating slow, or similar events on the zalbevan control some time apart from one another.
                    {
                        Array.Clear(iRingBufferScrolls, FIRST_INDEX, RING_BUFFER_SIZE_SCROLLS);
                        iTotalCounterScrolls = 0;
                        iMultiplierScrolls = 1;
                    }

                }
                else //it's a different control from the previous and should not be calculated the same.  use default delta.
                {
                    Array.Clear(iRingBufferScrolls, FIRST_INDEX, RING_BUFFER_SIZE_SCROLLS);
                    iTotalCounterScrolls = 0;
                    iMultiplierScrolls = 1;
                }

                iPreviousMethodScrolls = method; //save this event for next time.
                iPreviousPropertyScrolls = property;

                return iMultiplierScrolls;
            }
        }

        /// <summary>
        /// These will always push a message.
        /// These are not excluded from use when hardwareacceleation is off.
        /// </summary>
        public Boolean AllowSend()
        {
            // Default is up to the caller to decide based on it's own switches
            Boolean sendChange = true;

            // ENota is set by the constructor for events thinned out during single-sided
            // acceleration.
            if (messageType == ELoupeMessageType.ENota)
            {
                sendChange = false;
            }

            return sendChange;
        }

        static string previousChoice = null;
        static string currentChoice = "Hue";
        List<string> choices = new List<string>
        {
           "Saturation","Hue", "Luminance"
        };

        /// <summary>
        /// This method takes the entity and creates json from it.  This is what is later parsed on the zalbevanplugin and used as message to lightroom.
        /// </summary>
        public string ToJson()
        {
            string msg = "{";

            try{
                // Only public instance properties are serialized: method and property. The private
                // message type, action, uuid, value and fn key flag never reach the JSON.
                foreach (PropertyInfo prop in this.GetType().GetProperties())
                {
                    if ((Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType) == typeof(ELoupeButtons))
                    {
                        // A button with no entry in lightroomControlTypes throws
                        // KeyNotFoundException here, and the catch below then returns an empty
                        // string instead of a command.
                        msg += "\"" + prop.Name + "\":\"" + lightroomControlTypes[property] + "\",";
                    }
                    else
                    {
                        // The enum name, for example "EPreset", is written as the string value.
                        // Renaming an ELoupeMethods member changes what the plugin receives.
                        msg += "\"" + prop.Name + "\":\"" + prop.GetValue(this, null).ToString() + "\",";
                    }

                }


                // Fixed-step methods always send DEFAULT_STEP, which is 5.
                if (method == ELoupeMethods.Decrease || method == ELoupeMethods.Increase)
                {
                    msg += "\"value\":\"" + DEFAULT_STEP + "\",";
                }
                else if (method == ELoupeMethods.StepDown || method == ELoupeMethods.StepUp)
                {
                    // Wheel controls and dials keep separate ring buffers and timeouts, chosen by
                    // whether the property value is also a defined ELoupeWheelButtons value.
                    if (Enum.IsDefined(typeof(ELoupeWheelButtons), (int)property))
                    {
                        msg += "\"value\":\"" + CalculateValueScrolls + "\",";
                    }
                    else
                    {
                        msg += "\"value\":\"" + CalculateValueDials + "\",";
                    }
                }
                else if (method == ELoupeMethods.Preset)
                {
                    // This keeps everything up to and including the first comma, which is just the
                    // "method" pair. The property pair is dropped and the uuid is sent as the
                    // value.
                    msg = msg.Substring(0, msg.IndexOf(",") + 1);
                    msg += "\"value\":\"" + uuid + "\",";          
                }
                else
                {


                    // Fn plus ArrowUp on the preset method replaces the whole message with a fixed
                    // selection command. It returns early with its own trailing newline.
                    if (method == ELoupeMethods.Control && fnKeyPressed == true && property == ELoupeButtons.ButtonArrowUp)
                    {
                        msg = "{\"method\":\"Control\",\"property\":\"Selection\",\"value\":\"Any\"}" + "\n";
                        return msg;
                    }
                    else if (method == ELoupeMethods.Control && lightroomControlTypes[property] == "Rating")
                    {
                        // With Fn held, the rating becomes a selection filter. The first-comma cut
                        // keeps only "method" and replaces the property with "Selection".
                        if (fnKeyPressed == true)
                        {
                            msg = msg.Substring(0, msg.IndexOf(",") + 1);
                            msg += "\"property\":\"Selection\",";
                            msg += "\"value\":\"" + GetRatingValue + "\",";
                        }
                        else
                        {
                            msg += "\"value\":\"" + GetRatingValue + "\",";
                        }
                    }
                    else if (method == ELoupeMethods.Control && lightroomControlTypes[property] == "Pick")
                    {
                        // Fn selects pick mode 1, otherwise 0. The field is set afresh on every
                        // call, so no earlier state leaks in.
                        if (fnKeyPressed == true)
                        {
                            pickMode = 1;
                        }
                        else
                        {
                            pickMode = 0;
                        }
                        msg += "\"value\":\"" + pickMode.ToString() + "\",";
                    }
                    else if (method == ELoupeMethods.Control && lightroomControlTypes[property] == "Before")
                    {
                        if (fnKeyPressed == true)
                        {
                            beforeAfterMode = 1;
                        }
                        else
                        {
                            beforeAfterMode = 0;
                        }
                        msg += "\"value\":\"" + beforeAfterMode.ToString() + "\",";
                    }
                    else if (method == ELoupeMethods.Control && lightroomControlTypes[property] == "Export")
                    {
                        msg += "\"value\":\"" + uuid + "\",";
                    }
                    else if (method == ELoupeMethods.Control && lightroomControlTypes[property] == "Gray")
                    {
                        // Only the "method" pair is kept, and the property is replaced by the
                        // computed insert. No value is sent.
                        msg = msg.Substring(0, msg.IndexOf(",") + 1);
                        String insert = "Gray";
                        if (lightroomControlTypes[property] == currentChoice) {
                            // previousChoice starts as null. Gray pressed twice with no colour
                            // button before it concatenates null, which gives an empty property
                            // string.
                            insert = previousChoice;
                        }
                        previousChoice = currentChoice;
                        if (lightroomControlTypes[property] == currentChoice) {
                            currentChoice = "Hue";
                        }
                        else {
                            currentChoice = "Gray";
                        }
                        msg += "\"property\":\"" +  insert + "\",";
                    }
                    else if (method == ELoupeMethods.Control && choices.Contains(lightroomControlTypes[property])) {
                        previousChoice = currentChoice;
                        currentChoice = lightroomControlTypes[property];
                    }
                    else if (method == ELoupeMethods.Control && (lightroomControlTypes[property] == "Paste" || lightroomControlTypes[property] == "Undo"))
                    {
                        string mode = "";

                        // Fn widens Paste or Undo to "All". Without Fn the value is sent as an
                        // empty string.
                        if (fnKeyPressed == true)
                        {
                            mode = "All";

                        }
                        msg += "\"value\":\"" + mode + "\",";

                    }
                    else if(method == ELoupeMethods.Control && (lightroomControlTypes[property] == "Copy"))
                    {
                        string mode = "";

                        if (fnKeyPressed == true)
                        {
                            mode = "virtual";

                        }
                        msg += "\"value\":\"" + mode + "\",";
                    }
                    else if (method == ELoupeMethods.CheckCropMode && lightroomControlTypes[property] == "straightenAngle" && fnKeyPressed == true)
                    {
                        msg += "\"value\":\"ResetCrop\",";
                    }
                    else if (method == ELoupeMethods.Control && (lightroomControlTypes[property] == "ArrowLeft" || lightroomControlTypes[property] == "ArrowRight"))
                    {
                        // Without Fn, the arrows send no value pair at all.
                        if (fnKeyPressed == true)
                        {
                            msg += "\"value\":\"Select\",";
                        }
                    }
                    
                    

                }


                // Each branch appends a trailing comma, and this trim removes the last one before
                // closing the object.
                msg = msg.TrimEnd(',');
                // Each command ends with a newline, which suggests the receiver reads one JSON
                // object per line.
                msg += "}" + "\n";

                return msg;

            }catch(Exception ignored)
            {
                // Any exception, including a missing dictionary key, produces an empty string.
                // Callers must treat "" as nothing to send.
                return "";
            }

            
        }
    }
}
