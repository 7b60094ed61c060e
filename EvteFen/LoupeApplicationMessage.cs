/*
 * Carries a command plus a string payload between a config app and a plug-in, converting between
 * enum values and the strings used on the wire in both directions. Outgoing messages are built
 * from an enum command and either a message enum, looked up in a string table, or free text, then
 * rendered by ToJson as a one-line JSON object. Incoming JSON text is matched against three reply
 * shapes in turn and reduced to a command and a data string. A byte-array constructor instead just
 * holds raw bytes. All instances share one static serializer and two lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Diagnostics;

using System.Web.Script.Serialization;

namespace EvteFen
{
    public class LoupeApplicationMessage
    {
        /// <summary>
        /// Set only by the byte-array constructor and null after every other constructor; ToJson
        /// reads properties, not fields, so these bytes never appear in its output.
        /// </summary>
        public readonly byte[] AllData;

        // commands exchanged between the Zalbevan config app and the Lightroom plug-in.
        public enum EApplicationCommands
        {
            // nothing to do
            None = 0,

            // Bring Zalbevan configuration application to the front.
            ShowConfigApp,

            // Bring Lightroom app to the front.
            ShowLightroom,

            Web,

            ConfigControl,

            Play,

            Pause,

            GetPresets,

            GetExports,

            AllPresets,

            ExportPresets,

            UserID,

            RegistryUpdate,

            Ping,

            LRSocketConnected,

            LRSocketDisconnected,

            LRSupportInfo,

            OpenLRSocketByRequest,

            CloseLRSocketByRequest,

            ZalbevanConnectionStatus,

            ZalbevanButtonPressed,

            LightroomKeyboardShortcut,

            DialControl,

            SetDoubleSpeed,

            SetNormalSpeed,

            /// <summary>
            /// Its wire string is "SocketStatusRequest", not its own name, so incoming text with
            /// that string maps here and outgoing JSON carries that string.
            /// </summary>
            RequestLRSocketStatus,

            CropModeResponse
        }

        // message values carried in the data portion of a LoupeApplicationMessage
        public enum EApplicationMessages
        {
            /// <summary>
            /// Maps to an empty string in the message table, so a constructor given the default
            /// appMsg leaves data as "".
            /// </summary>
            None = 0,

            // Bring Zalbevan configuration application to the front.
            ShowConfigApp,
            cycleInfoMode,
            fullscreenPreview,
            cycleScreenMode,
            fullscreen,
            clipping,
            exportDialog,
            autoWB,
            graduatedFilter,
            radialFilter,
            spotRemoval,
            filterAll,
            filterNone,
            rotateLeft,
            rotateRight,
            ShowLightroom,
            addQuickCollection,
            maskOverlay,
            autoTone,
            loupeGridView,
            sendImageToPhotoshop,
            lightsOutMode,

            ZalbevanButtonPressed,
            ZalbevanConnected,
            ZalbevanDisconnected,

            LightroomConnected,
            LightroomDisconnected,

            ArrowUp,
            ArrowDown,
            ArrowLeft,
            ArrowRight,

            MergeHDR,
            MergePanorama,
            Print,

            ExportWithPrevious,

            nextMod,
            prevMod
        }

        // string value to pass for each message value
        public static Dictionary<EApplicationMessages, string> applicationMessageDictionary = new Dictionary<EApplicationMessages, string>
        {
            {EApplicationMessages.ShowConfigApp,            "ShowConfigApp"},
            { EApplicationMessages.cycleInfoMode ,           "cycleInfoMode"},
            { EApplicationMessages.fullscreenPreview ,       "fullscreenPreview"},
            { EApplicationMessages.cycleScreenMode ,         "cycleScreenMode"},
            { EApplicationMessages.fullscreen ,              "fullscreen"},
            { EApplicationMessages.clipping ,                "clipping"},
            { EApplicationMessages.exportDialog ,            "exportDialog"},
            { EApplicationMessages.autoWB ,                  "autoWB"},
            { EApplicationMessages.graduatedFilter ,         "graduatedFilter"},
            { EApplicationMessages.radialFilter ,            "radialFilter"},
            { EApplicationMessages.spotRemoval ,             "spotRemoval"},
            { EApplicationMessages.filterAll ,               "filterAll"},
            { EApplicationMessages.filterNone ,              "filterNone"},
            { EApplicationMessages.rotateLeft ,              "rotateLeft"},
            { EApplicationMessages.rotateRight ,             "rotateRight"},
            { EApplicationMessages.addQuickCollection ,      "addQuickCollection"},
            { EApplicationMessages.maskOverlay ,             "maskOverlay"},
            { EApplicationMessages.autoTone ,                "autoTone"},
            { EApplicationMessages.loupeGridView ,           "loupeGridView"},
            { EApplicationMessages.sendImageToPhotoshop ,    "sendImageToPhotoshop"},
            { EApplicationMessages.lightsOutMode ,           "lightsOutMode"},

            {EApplicationMessages.ZalbevanButtonPressed,   "ZalbevanButtonPressed"},
            { EApplicationMessages.ShowLightroom,           "ShowLightroom"},
            {EApplicationMessages.ZalbevanConnected,   "ZalbevanConnected"},
            {EApplicationMessages.ZalbevanDisconnected,   "ZalbevanDisconnected"},

            {EApplicationMessages.LightroomConnected,   "LightroomConnected"},
            {EApplicationMessages.LightroomDisconnected,   "LightroomDisconnected"},

            {EApplicationMessages.ArrowUp,   "ArrowUp"},
            {EApplicationMessages.ArrowDown,   "ArrowDown"},
            {EApplicationMessages.ArrowLeft,   "ArrowLeft"},
            {EApplicationMessages.ArrowRight,   "ArrowRight"},

            {EApplicationMessages.MergeHDR,   "MergeHDR"},
            {EApplicationMessages.MergePanorama,   "MergePanorama"},
            {EApplicationMessages.Print,   "Print"},

            { EApplicationMessages.ExportWithPrevious, "ExportWithPrevious" },

            { EApplicationMessages.nextMod,                 "nextMod"},
            { EApplicationMessages.prevMod,                 "prevMod"},

            {EApplicationMessages.None,                     ""}
        };


        // used for encoding the command strings for Lightroom
        private static Dictionary<EApplicationCommands, string> appControlCommands = new Dictionary<EApplicationCommands, string>
        {
            {EApplicationCommands.Web, "Web"},
            {EApplicationCommands.ShowConfigApp, "ShowConfigApp"},
            {EApplicationCommands.ShowLightroom, "ShowLightroom"},
            {EApplicationCommands.ConfigControl, "ConfigControl"},
            {EApplicationCommands.Play, "Play"},
            {EApplicationCommands.Pause, "Pause"},
            {EApplicationCommands.GetPresets, "GetPresets"},
            {EApplicationCommands.GetExports, "GetExports"},
            {EApplicationCommands.AllPresets, "AllPresets"},
            {EApplicationCommands.ExportPresets, "ExportPresets"},
            {EApplicationCommands.UserID, "UserID"},
            {EApplicationCommands.RegistryUpdate, "RegistryUpdate"},
            {EApplicationCommands.Ping, "Ping"},
            {EApplicationCommands.LRSocketConnected, "LRSocketConnected"},
            {EApplicationCommands.LRSocketDisconnected, "LRSocketDisconnected"},
            {EApplicationCommands.LRSupportInfo, "LRSupportInfo"},
            {EApplicationCommands.OpenLRSocketByRequest, "OpenLRSocketByRequest"},
            {EApplicationCommands.CloseLRSocketByRequest, "CloseLRSocketByRequest"},
            {EApplicationCommands.ZalbevanConnectionStatus, "ZalbevanConnectionStatus"},
            {EApplicationCommands.ZalbevanButtonPressed, "ZalbevanButtonPressed" },
            {EApplicationCommands.LightroomKeyboardShortcut, "LightroomKeyboardShortcut"},
            {EApplicationCommands.DialControl, "DialControl"},
            {EApplicationCommands.SetDoubleSpeed, "SetDoubleSpeed"},
            {EApplicationCommands.SetNormalSpeed, "SetNormalSpeed"},
            {EApplicationCommands.RequestLRSocketStatus, "SocketStatusRequest"},
            {EApplicationCommands.CropModeResponse, "CropModeResponse"}
        };

        /// <summary>
        /// ToJson finds this property by its enum type and writes its wire string, so a command
        /// without an entry in the command table, None included, makes ToJson fall into its catch.
        /// </summary>
        public EApplicationCommands command { get; set; }
        public string data { get; set; }

        /// <summary>
        /// One static instance is shared by the JSON constructor and ToJson.
        /// </summary>
        private static JavaScriptSerializer iJsonHandle = new JavaScriptSerializer();

        /// <summary>
        /// An unknown command string yields None. Every named message value has a table entry, but
        /// an integer cast to the enum outside those values throws KeyNotFoundException.
        /// </summary>
        public LoupeApplicationMessage(string command, LoupeApplicationMessage.EApplicationMessages appMsg)
        {
            // convert the command string to a key value and store it.
            this.command = convertStringToCommandType(command);

            // convert the message ID to a string value
            this.data = LoupeApplicationMessage.applicationMessageDictionary[appMsg];
        }

        /// <summary>
        /// Data is stored as given, with no check or conversion.
        /// </summary>
        public LoupeApplicationMessage(string command, string data)
        {
            // convert the command string to a key value and store it.
            this.command = convertStringToCommandType(command);

            this.data = data;
        }

        /// <summary>
        /// With the default argument data becomes "", so new
        /// LoupeApplicationMessage(EApplicationCommands.Ping) serializes as
        /// {"command":"Ping","data":""} followed by a newline.
        /// </summary>
        public LoupeApplicationMessage(EApplicationCommands command, EApplicationMessages appMsg = EApplicationMessages.None)
        {
            this.command = command;

            // convert the message ID to a string value
            this.data = LoupeApplicationMessage.applicationMessageDictionary[appMsg];
        }

        public LoupeApplicationMessage(EApplicationCommands command, string data)
        {
            this.command = command;
            this.data = data;
        }
        /// <summary>
        /// Shape of a plain command packet; the JSON constructor tries it first and treats a
        /// present command key as a match.
        /// </summary>
        public class CommandMessage
        {
            public string command { get; set; }
            public string data { get; set; }
        }

        public class Items
        {
            public int currentValue { get; set; }
            public int maxValue { get; set; }
            public int minValue { get; set; }
        }

        /// <summary>
        /// Shape of a reply for one numeric property, with its current, maximum and minimum values
        /// nested in items.
        /// </summary>
        public class SinglePropertyResponse
        {
            public Items items { get; set; }
            public string propertyName { get; set; }
        }

        // in order to parse JSON packets from LR, we need a class that
        // represents the JSON we're looking for.
        public class CropModeResp
        {
            public string method { get; set; }
            public string propertyName { get; set; }
            public string value { get; set; }
        }

        public class Preset
        {
            public string name { get; set; }
            public string uuid { get; set; }
        }

        public class Item
        {
            public string name { get; set; }
            public List<Preset> presets { get; set; }
        }

        /// <summary>
        /// Item groups presets under a category name; this holds the list of categories and the
        /// property name that the JSON constructor reads as the command.
        /// </summary>
        public class AllPresetsResponse
        {
            public List<Item> items { get; set; }
            public string propertyName { get; set; }
        }

        // JSON constructor...
        public LoupeApplicationMessage(string jsonMsg)
        {
            // treat zero-length JSON message as an unintialized struct
            if (jsonMsg.Length == 0)
                return;

            // try CommandMessage first.
            CommandMessage cm = iJsonHandle.Deserialize<CommandMessage>(jsonMsg);
            // JavaScriptSerializer leaves members absent from the text null, so a null command
            // means the text is not this shape. Malformed JSON throws from Deserialize and nothing
            // here catches it. An empty jsonMsg has already returned, leaving command None and
            // data null.
            if (cm.command != null)
            {
                // A command string not in the table gives None while data is still kept.
                this.command = convertStringToCommandType(cm.command);
                this.data = cm.data;
            }
            else
            {
                // The same text is parsed again as a crop-mode reply; for example
                // {"method":"CropModeResponse","propertyName":"crop","value":"on"} has no command
                // key, so it lands here and gets command CropModeResponse.
                CropModeResp cr = iJsonHandle.Deserialize<CropModeResp>(jsonMsg);
                if (cr.method != null)
                {
                    this.command = convertStringToCommandType(cr.method);
                    // The whole JSON text is kept as data so the receiver can read propertyName
                    // and value from it itself.
                    this.data = jsonMsg;
                }
                else
                {
                    // Last shape tried; here propertyName names the command, such as "AllPresets",
                    // and the full text again becomes data for later parsing of the preset lists.
                    AllPresetsResponse apr = iJsonHandle.Deserialize<AllPresetsResponse>(jsonMsg);
                    if (apr.propertyName != null)
                    {
                        this.command = convertStringToCommandType(apr.propertyName);
                        this.data = jsonMsg;
                    }
                    else
                    {
                        // no recognized packets
                        this.data = String.Empty;
                        // Text that is valid JSON but matches none of the three shapes ends here
                        // with an empty, non-null data.
                        this.command = EApplicationCommands.None;
                    }
                }
            }
        }

        // keeps the raw bytes of a binary message.
        public LoupeApplicationMessage(byte[] data)
        {
            // Command stays None and data null, since only AllData is set.
            this.AllData = data;
        }

        /// <summary>
        /// Renders each category on its own line. Example: a category "Color" with one preset named
        /// "Warm" and uuid "u1" gives "category: Color, \tpresets: [ name: Warm, uuid: u1 ]\n".
        /// Null names or uuids are left out, but each item's presets list must be non-null.
        /// </summary>
        protected string presetListToString(List<Item> presets)
        {
            StringBuilder sb = new StringBuilder();

            foreach (Item item in presets)
            {
                sb.Append("category: " + item.name + ", ");
                sb.Append("\tpresets: [ ");

                foreach (Preset preset in item.presets)
                {
                    if (preset.name != null)
                        sb.Append("name: " + preset.name + ", ");
                    if (preset.uuid != null)
                        sb.Append("uuid: " + preset.uuid);
                }
                sb.Append(" ]\n");
            }

            return sb.ToString();
        }


        /// <summary>
        /// Same value as reading the command property.
        /// </summary>
        public EApplicationCommands getCommand()
        {
            return command;
        }

        public string getData()
        {
            return data;
        }

        /// <summary>
        /// FirstOrDefault scans the table by value; when no entry matches, a null cmd included, it
        /// returns a default KeyValuePair whose Key is the enum's zero value, None. Example:
        /// "SocketStatusRequest" gives RequestLRSocketStatus, while "RequestLRSocketStatus" gives
        /// None.
        /// </summary>
        protected EApplicationCommands convertStringToCommandType(string cmd)
        {
            return appControlCommands.FirstOrDefault(x => x.Value == cmd).Key;
        }

        /// <summary>
        /// Reflection visits the public properties, command and data; AllData is a field and is
        /// skipped. The enum property is written through the command table, any other through the
        /// serializer, and the trailing comma is trimmed. Any exception, such as a command with no
        /// table entry, makes the whole result an empty string rather than partial JSON.
        /// </summary>
        public string ToJson()
        {
            string json = "{";

            try
            {
                var props = this.GetType().GetProperties();
                foreach (var x in props)
                {
                    // Both checks test only the property's type; the value written always comes
                    // from this.command, not from x.
                    if ((x.PropertyType == typeof(EApplicationCommands)) || // non-nullable enum type
                        (Nullable.GetUnderlyingType(x.PropertyType) == typeof(EApplicationCommands))) // nullable enum type)
                    {
                        json += "\"" + x.Name + "\":\"" + LoupeApplicationMessage.appControlCommands[this.command] + "\",";
                    }
                    else
                    {
                        // A null data value throws on ToString and, through the catch, also gives
                        // "". The serializer quotes the value and escapes quotes and backslashes,
                        // such as those of a crop-mode reply kept whole.
                        json += "\"" + x.Name + "\":" + iJsonHandle.Serialize(x.GetValue(this, null).ToString()) + ",";
                    }
                }

                // clean up any final comma and close JSON before returning
                json = json.TrimEnd(',');
                // The closing brace is followed by a newline, so every non-empty result ends in
                // "\n".
                json += "}\n";
                return json;
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// ProcessName holds the executable name without its .exe extension, and the comparison is
        /// exact and case-sensitive; the first match returns at once.
        /// </summary>
        bool isProcessOpen(string name)
        {
            foreach (Process clsProcess in Process.GetProcesses())
            {
                if (clsProcess.ProcessName == name)
                {
                    return true;
                }
            }
            return false;
        }

        // sending is allowed only while the Zalbevan app is running
        public bool allowSending()
        {
            // The answer reflects the process list at call time, so each call rescans all running
            // processes for one named "Zalbevan".
            return this.isProcessOpen("Zalbevan");
        }
    }
}
