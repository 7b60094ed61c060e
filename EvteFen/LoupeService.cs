/*
 * Runs as a Windows service that turns MIDI input from a USB control surface into JSON commands
 * for a socket peer (LRSocketManager) and into keyboard-shortcut requests for a desktop companion
 * app (AppMessageService). OnStart starts a WMI watcher for sound-device arrival and removal,
 * starts both message channels, opens the MIDI input if the device is already plugged in, and
 * loads per-user button and preset settings from HKEY_USERS under the current user's SID. MIDI
 * events pass through OnMidiEventHandle into HandleMidiMsg, which tracks the Fn modifier and reads
 * the cached settings before sending. Session, power, app and USB events refresh the user, reload
 * settings or restart MIDI.
 */
using System;
using Microsoft.Win32;
using System.Text;
using System.ServiceProcess;
using System.ServiceModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TellaTra.MidiIO;
using TellaTra.MidiIO.Data;
using TellaTra.MidiIO.Definitions;
using TellaTra.MidiIO.DeviceInfo;
using System.Reflection;
using System.Management;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Linq;

namespace EvteFen
{
    public partial class LoupeService : ServiceBase
    {
        /// <summary>
        /// Compared exactly, case-sensitively, with MIDI port product names and with the names of
        /// running processes.
        /// </summary>
        private const string TELLATRA_DEVICE_NAME = "Zalbevan";

        /// <summary>
        /// Opened in StartLoupeMidi and disposed in StopLoupeMidi; null after a stop that disposed
        /// it.
        /// </summary>
        private InputDevice iInputDevice;
        private JavaScriptSerializer iJsonHandle;

        /// <summary>
        /// MIDI port indexes found by product name; each is reset to -1
        /// (ZALBEVAN_DEVICE_INDEX_NOT_SET) at the start of its search and stays there when the
        /// search fails.
        /// </summary>
        private int iInputDevIndex;
        private int iOutputDevIndex;

        /// <summary>
        /// Matched as a substring of USB and sound device IDs, not compared with a whole ID.
        /// </summary>
        private const string ZALBEVAN_USB_ID = @"USB\VID_2EC2&PID_0001";
        private const int ZALBEVAN_DEVICE_INDEX_NOT_SET = -1;

        /// <summary>
        /// Watches sound-device arrivals and removals; created in InitializeUsbWatcher and stopped,
        /// disposed and nulled in OnStop.
        /// </summary>
        private ManagementEventWatcher iUsbSoundDeviceWatcher = null;
        private ManagementEventWatcher iLoupeRegistryWatcher = null;

        /// <summary>
        /// Static, so one lock is shared by every instance of the class; it serializes
        /// ReadLoupeRegistry, which is reached from startup, session changes and app messages.
        /// </summary>
        private static Object syncLock = new object();

        /// <summary>
        /// One flag per MIDI channel 0–15, indexed by the low nibble of a short message's status
        /// byte.
        /// </summary>
        private readonly bool[] iChannelListeners = new bool[]
            { true, true, true, true, true, true, true, true, true,
              true, true, true, true, true, true, true };

        /// <summary>
        /// Instance lock held by StopLoupeMidi across its one-second sleep and the disposal.
        /// </summary>
        private object midiLock = new Object();

        /// <summary>
        /// SID string naming the HKEY_USERS hive that holds the settings; written from the startup,
        /// session, power and app-message paths.
        /// </summary>
        private String iCurrentUser = "";

        /// <summary>
        /// True between a successful input Start and the next StopLoupeMidi, or a failed start.
        /// </summary>
        private bool iLoupeMidiConnected;

        /// <summary>
        /// Set and cleared by the Fn button's own down/up messages, and read by every other button
        /// to pick its Fn variant.
        /// </summary>
        private bool isFnKeyPressed;

        private bool isWindows7;

        /// <summary>
        /// Scratch record filled while reading a preset subkey; the dictionary maps registry subkey
        /// names, with or without an "Fn" suffix, to the stored records.
        /// </summary>
        private CustomPreset iCustomPreset;
        private Dictionary<String, CustomPreset> customPresetDictionary = new Dictionary<string, CustomPreset>();

        //Custom buttons
        private CustomButtonC1 iCustomButtonC1;
        /// <summary>
        /// Keys are the registry subkey names, e.g. "ButtonC1" and "ButtonC1Fn"; ReadLoupeRegistry
        /// clears and refills these dictionaries.
        /// </summary>
        private Dictionary<String, CustomButtonC1> customButtonC1Dictionary = new Dictionary<string, CustomButtonC1>();

        private CustomButtonC2 iCustomButtonC2;
        private Dictionary<String, CustomButtonC2> customButtonC2Dictionary = new Dictionary<string, CustomButtonC2>();

        private CustomButtonC3 iCustomButtonC3;
        private Dictionary<String, CustomButtonC3> customButtonC3Dictionary = new Dictionary<string, CustomButtonC3>();

        private CustomButtonExport iCustomButtonExport;
        private Dictionary<String, CustomButtonExport> customButtonExportDictionary = new Dictionary<string, CustomButtonExport>();


        //Fn custom buttons
        private CustomButtonC1 iCustomButtonC1Fn;

        /// <summary>
        /// Fn variants of the button records; they are stored in the same dictionaries as the plain
        /// ones, under names ending in "Fn".
        /// </summary>
        private CustomButtonC2 iCustomButtonC2Fn;

        private CustomButtonC3 iCustomButtonC3Fn;

        private CustomButtonExport iCustomButtonExportFn;

        /// <summary>
        /// One-shot timer created on each ButtonDown and disposed on the next MIDI event or when it
        /// fires.
        /// </summary>
        private Timer LongPressTimer;

        /// <summary>
        /// Milliseconds, since it is passed as the due time of System.Threading.Timer.
        /// </summary>
        private const int LONG_PRESS_THRESHOLD = 2500;

        private ELoupeButtons LongPressButtonStillDown = (ELoupeButtons)SPECIAL_BUTTONS.NONE;


        //Show Lightroom FN button handling
        private static long fnPressedDownTime = 0;
        /// <summary>
        /// fnPressedDownTime holds the CreationTime of the last Fn press, or 0 when none is
        /// pending; a Fn release sooner than this threshold, in the same units as CreationTime,
        /// asks the app to show the target window.
        /// </summary>
        const long SHORT_KEYPRESS_THRESHOLD = 450;

        /// <summary>
        /// The session and power flags are set here, before the service runs, because ServiceBase
        /// delivers OnSessionChange and OnPowerEvent only when they are true; InitializeComponent
        /// then sets the service name.
        /// </summary>
        public LoupeService()
        {
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
            InitializeComponent();
        }

        /// <summary>
        /// Startup order matters: the USB watcher starts first so a device plugged in later still
        /// triggers StartLoupeMidi, the socket manager and message service start before the MIDI
        /// check so the status update and ConnectSocket below reach running services, and
        /// isWindows7 is computed before getCurrentUser because that method chooses its registry
        /// value from it.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // The log writer listens only when ServiceLogWriter.ShouldRun reports true.
            if (ServiceLogWriter.ShouldRun())
            {
                ServiceLogWriter.Instance.StartListening();
            }

            LoupeServiceEventSource.Log.ApplicationStarting();

            InitializeUsbWatcher();

            iJsonHandle = new JavaScriptSerializer();

            LRSocketManager.Instance.Start();
            AppMessageService.Instance.Start();
            // App messages are subscribed after AppMessageService has started; each one is handled
            // in ApplicationMessageReceived.
            AppMessageService.Instance.onApplicationMessage += new AppMessageService.ApplicationMessageHandler(ApplicationMessageReceived);

            // Clearing the flag before StartLoupeMidi keeps that method from running StopLoupeMidi
            // and its one-second sleep on a first start.
            iLoupeMidiConnected = false;
            isFnKeyPressed = false;

            if (IsZalbevanConnected())
            {
                //Try to start Zalbevan connection immediately when service starts
                //if Zalbevan is not present, the USB watcher will launch this when Zalbevan is connected later on
                StartLoupeMidi();
            }
            // The flag is true here only when StartLoupeMidi opened and started the input without
            // an exception; the socket client is connected only then, and otherwise the watcher's
            // creation event connects it later.
            if (iLoupeMidiConnected)
            {
                AppMessageService.Instance.updateZalbevanConnectionStatus(true, false);
                LRSocketManager.Instance.ConnectSocket(LRSocket.SOCKET_TYPE.CLIENT); //Connect only if Zalbevan is connected
            }

            //Read registry
            isWindows7 = isWindows7OperatingSystem();
            // The SID read here becomes the first segment of the HKEY_USERS path used by both
            // registry readers below.
            iCurrentUser = getCurrentUser();
            LoupeServiceEventSource.Log.currentUserSID(iCurrentUser);
            ReadLoupeRegistry();
            DialController.Instance.readLoupeDialControlRegistry(iCurrentUser);

            LoupeServiceEventSource.Log.ApplicationStarted();
        }

        /// <summary>
        /// Every power status is logged and passed on to the base class, but only ResumeSuspend
        /// triggers any work.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            //Workaround to get a user change from within a Windows Service; after a resume from suspend
            LoupeServiceEventSource.Log.currentUserChanged(powerStatus.ToString());

            if (powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                // The work runs 10000 ms later as a thread-pool continuation, so OnPowerEvent
                // returns at once; StartLoupeMidi stops an open input before reopening, so the old
                // handle is replaced rather than kept alongside a new one.
                Task.Delay(10000).ContinueWith(t =>
                {
                    iCurrentUser = getCurrentUser();
                    LoupeServiceEventSource.Log.currentUserSID(iCurrentUser);
                    DialController.Instance.readLoupeDialControlRegistry(iCurrentUser);
                    StartLoupeMidi();
                });
            }

            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Only unlock and logon refresh state; lock, logoff and other reasons are ignored. Unlike
        /// the resume path, this reloads the button and preset dictionaries as well as the dial
        /// settings, but does not restart MIDI.
        /// </summary>
        protected override void OnSessionChange(SessionChangeDescription desc)
        {
            if (desc.Reason == SessionChangeReason.SessionUnlock || desc.Reason == SessionChangeReason.SessionLogon)
            {
                LoupeServiceEventSource.Log.currentUserChanged(desc.Reason.ToString());
                iCurrentUser = getCurrentUser();
                LoupeServiceEventSource.Log.currentUserSID(iCurrentUser);
                ReadLoupeRegistry();
                DialController.Instance.readLoupeDialControlRegistry(iCurrentUser);
            }
        }

        /// <summary>
        /// MIDI is stopped only if connected, which includes the one-second sleep in StopLoupeMidi.
        /// Each watcher is stopped before Dispose and then nulled, so a repeated OnStop skips it.
        /// </summary>
        protected override void OnStop()
        {
            if (iLoupeMidiConnected)
            {
                StopLoupeMidi();
            }

            if (iUsbSoundDeviceWatcher != null)
            {
                iUsbSoundDeviceWatcher.Stop();
                iUsbSoundDeviceWatcher.Dispose();
                iUsbSoundDeviceWatcher = null;
                LoupeServiceEventSource.Log.USBWatcherStopped();
            }


            if (iLoupeRegistryWatcher != null)
            {
                iLoupeRegistryWatcher.Stop();
                iLoupeRegistryWatcher.Dispose();
                iLoupeRegistryWatcher = null;
            }

            LRSocketManager.Instance.Stop();
            AppMessageService.Instance.Stop();

            LoupeServiceEventSource.Log.ApplicationStopped();
        }

        //Checks from the USB device list if a Zalbevan is connected. Returns true if the device is found, else returns false.
        private bool IsZalbevanConnected()
        {
            // Contains matches any device ID that includes the constant, so extra segments before
            // or after it still count; the first match ends the loop and an empty list returns
            // false.
            List<USBDeviceInfo> usbDeviceList = USBDeviceInfo.GetUSBDevices();
            bool returnValue = false;

            foreach (USBDeviceInfo device in usbDeviceList)
            {
                if (device.DeviceID.Contains(ZALBEVAN_USB_ID))
                {
                    returnValue = true;
                    break;
                }
            }

            return returnValue;
        }


        //IsLoupeMidiDeviceAvailable() reads the input and output devices directly from the driver.
        //If Zalbevan is found, both functions return true, otherwise they return false.
        private bool IsLoupeInputMidiDeviceAvailable()
        {
            // Resetting first means a failed search leaves ZALBEVAN_DEVICE_INDEX_NOT_SET rather
            // than a stale index from an earlier connection; the first input whose ProductName
            // equals the name wins.
            iInputDevIndex = ZALBEVAN_DEVICE_INDEX_NOT_SET;

            foreach (MidiInInfo inInfo in MidiInInfo.Informations)
            {
                if (inInfo.ProductName == TELLATRA_DEVICE_NAME)
                {
                    iInputDevIndex = inInfo.DeviceIndex;

                    return true;
                }
            }
            return false;
        }

        private bool IsLoupeOutputMidiDeviceAvailable()
        {
            // Same search over MIDI outputs; iOutputDevIndex is recorded here, while
            // StartLoupeMidi opens only the input device.
            iOutputDevIndex = ZALBEVAN_DEVICE_INDEX_NOT_SET;

            foreach (MidiOutInfo outInfo in MidiOutInfo.Informations)
            {
                if (outInfo.ProductName == TELLATRA_DEVICE_NAME)
                {
                    iOutputDevIndex = outInfo.DeviceIndex;
                    return true;
                }
            }
            return false;
        }

        private void InitializeUsbWatcher()
        {
            LoupeServiceEventSource.Log.InitUSBWatcherStarting();
            // Query for USB device insertion and removal events
            try
            {
                // WQL with WITHIN 1 polls once per second for creation, modification and deletion
                // of Win32_SoundDevice instances; the particular device is filtered by DeviceID in
                // the handler, not in the query.
                iUsbSoundDeviceWatcher = new ManagementEventWatcher(@"SELECT * FROM __InstanceOperationEvent WITHIN 1 " +
                                                                  "WHERE TargetInstance ISA 'Win32_SoundDevice'");

                iUsbSoundDeviceWatcher.EventArrived += new EventArrivedEventHandler(UsbSoundDeviceWatcherEventArrived);
                iUsbSoundDeviceWatcher.Start();
                LoupeServiceEventSource.Log.InitUSBWatcherStarted();
            }
            catch (System.Exception e)
            {
                // A failure to create or start the watcher is logged and swallowed, so the service
                // keeps running without plug and unplug detection. The format puts the message
                // ({2}) first, then the HRESULT in hex ({0:X}) and the stack trace ({1}).
                LoupeServiceEventSource.Log.InitUSBWatcherException(string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}",
                                              e.HResult, e.StackTrace, e.Message));
            }
        }


        // Handle Zalbevan Midi connections
        private void UsbSoundDeviceWatcherEventArrived(object sender, EventArrivedEventArgs e)
        {
            LoupeServiceEventSource.Log.USBWatcherMessageCaught();

            // The handler runs on a WMI thread. The event class name (__InstanceCreationEvent,
            // __InstanceModificationEvent or __InstanceDeletionEvent) chooses the action, and
            // TargetInstance is the sound device the event concerns.
            string className = e.NewEvent.ClassPath.ClassName;
            var theSoundInstance = e.NewEvent.Properties["TargetInstance"].Value as ManagementBaseObject;

            // Events for any other sound device are ignored by this substring test.
            if (((string)theSoundInstance.Properties["DeviceID"].Value).Contains(ZALBEVAN_USB_ID))
            {
                switch (className)
                {
                    case "__InstanceCreationEvent":
                        LoupeServiceEventSource.Log.USBWatcherDeviceConnected();

                        // On arrival the order is: open MIDI, report the connection to the app,
                        // then connect the socket client; modification events for the device do
                        // nothing.
                        StartLoupeMidi();
                        AppMessageService.Instance.updateZalbevanConnectionStatus(true, true);
                        LRSocketManager.Instance.ConnectSocket(LRSocket.SOCKET_TYPE.CLIENT); //Connect only if Zalbevan is connected
                        break;

                    case "__InstanceModificationEvent":
                        break;

                    case "__InstanceDeletionEvent":
                        LoupeServiceEventSource.Log.USBWatcherDeviceDisconnected();

                        // On removal the app is told first, then StopLoupeMidi waits a second
                        // before disposing the input, and both the client and the server sockets
                        // are released with the same reason.
                        AppMessageService.Instance.updateZalbevanConnectionStatus(false, true);
                        StopLoupeMidi();
                        LRSocketManager.Instance.ReleaseSocket(LRSocket.SOCKET_TYPE.CLIENT, LRSocket.SHUTDOWN_REASON.ZALBEVAN_DISCONNECTED);
                        LRSocketManager.Instance.ReleaseSocket(LRSocket.SOCKET_TYPE.SERVER, LRSocket.SHUTDOWN_REASON.ZALBEVAN_DISCONNECTED);
                        break;
                }
            }
        }


        /// <summary>
        /// Empty strings are dropped before logging or parsing; anything else is parsed by
        /// LoupeApplicationMessage and dispatched on its command, and a command not listed below
        /// passes through the switch with no effect.
        /// </summary>
        private void ApplicationMessageReceived(string msg)
        {
            if (msg == "")
            {
                return;
            }

            LoupeServiceEventSource.Log.ConfigAppMessageReceived(msg);

            LoupeApplicationMessage applicationMsg = new LoupeApplicationMessage(msg);


            switch (applicationMsg.getCommand())
            {
                case LoupeApplicationMessage.EApplicationCommands.GetPresets:
                        // Preset and export lists are requested from the socket peer with a Get
                        // message through GetProperties; no reply is awaited here.
                        GetProperties(ELoupeButtons.AllPresets);
                        break;
                case LoupeApplicationMessage.EApplicationCommands.GetExports:
                        GetProperties(ELoupeButtons.ExportPresets);
                        break;
                case LoupeApplicationMessage.EApplicationCommands.UserID:
                    {
                        string userSid;
                        // A malformed SID leaves iCurrentUser unchanged, yet the registry is still
                        // reloaded, so such a message just re-reads the current user's settings.
                        if (TryGetSidString(applicationMsg.getData(), out userSid))
                        {
                            iCurrentUser = userSid;
                        }
                        ReadLoupeRegistry();
                        break;
                    }

                case LoupeApplicationMessage.EApplicationCommands.RegistryUpdate:
                        ReadLoupeRegistry();
                    break;

                case LoupeApplicationMessage.EApplicationCommands.ZalbevanConnectionStatus:
                    AppMessageService.Instance.sendZalbevanConnectionStatus();
                    break;

                case LoupeApplicationMessage.EApplicationCommands.Ping:
                    AppMessageService.Instance.sendPing();
                    break;

                case LoupeApplicationMessage.EApplicationCommands.DialControl:
                    DialController.Instance.readLoupeDialControlRegistry(iCurrentUser);
                    break;

                case LoupeApplicationMessage.EApplicationCommands.SetDoubleSpeed:
                    // Each speed change is the same three-step firmware exchange, in this order:
                    // send the pass key, send the speed request, then release the output device.
                    FirmwareMessage.Instance.SendPassKey();
                    FirmwareMessage.Instance.SendDoubleSpeedReq();
                    FirmwareMessage.Instance.ReleaseOutputDevice();
                    break;

                case LoupeApplicationMessage.EApplicationCommands.SetNormalSpeed:
                    FirmwareMessage.Instance.SendPassKey();
                    FirmwareMessage.Instance.SendNormalSpeedReq();
                    FirmwareMessage.Instance.ReleaseOutputDevice();
                    break;
                #region LR Socket

                //******* LR Socket
                case LoupeApplicationMessage.EApplicationCommands.RequestLRSocketStatus:
                    // Any socket status other than DISCONNECTED is reported to the app as
                    // LightroomConnected.
                    if (LRSocketManager.Instance.getLRSocketStatus() == LIGHTROOM_SOCKET_CONNECTION_STATUS.DISCONNECTED)
                    {
                        AppMessageService.Instance.sendZalbevanStatusNotification(LoupeApplicationMessage.EApplicationMessages.LightroomDisconnected);
                    }
                    else
                    {
                        AppMessageService.Instance.sendZalbevanStatusNotification(LoupeApplicationMessage.EApplicationMessages.LightroomConnected);
                    }
                    break;
                #endregion
            }
        }

        /// <summary>
        /// Null or empty input returns false before parsing. The SecurityIdentifier constructor
        /// parses SID text and throws ArgumentException on a bad string, mapped here to false; on
        /// success sid holds the text from Value. Exceptions of other types still propagate.
        /// </summary>
        private static bool TryGetSidString(string value, out string sid)
        {
            sid = null;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }
            try
            {
                sid = new SecurityIdentifier(value).Value;
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// ProcessName has no file extension, and the comparison with each running process is exact
        /// and case-sensitive; the first match returns true.
        /// </summary>
        private bool isProcessOpen(string name)
        {
            foreach (Process process in Process.GetProcesses())
            {
                if (process.ProcessName == name)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Returns true only when a process named TELLATRA_DEVICE_NAME is running. Otherwise it
        /// sends a still-open check over the socket, when AllowSend permits, and returns false so
        /// the caller drops the arrow key.
        /// </summary>
        private bool allowArrowKeySending() //Prevent arrow keys when scrolling with Scroll Left/Right
        {
            if (isProcessOpen(TELLATRA_DEVICE_NAME))
            {
                return true;
            }


            ZalbevanMessage msg = new ZalbevanMessage(ELoupeMethods.Control, ELoupeButtons.Unknown, false); //Special case for checking Zalbevan gui is running
            if (msg.AllowSend())
            {
                LRSocketManager.Instance.Send(msg.ToJson());
            }

            return false;
        }


        /// <summary>
        /// Short messages are filtered by channel: the low nibble of Status, 0–15, indexes
        /// iChannelListeners, e.g. status 0x93 gives channel 3. With every entry true as
        /// initialised, no channel is dropped; other event types skip the filter entirely.
        /// </summary>
        private void OnMidiEventHandle(MidiEvent ev)
        {
            if (ev.MidiEventType == EMidiEventType.Short)
            {
                if (!iChannelListeners[ev.Status & 0x0F]) return;
            }
            HandleMidiMsg(ev);
        }

        private void StartLoupeMidi()
        {
            LoupeServiceEventSource.Log.StartLoupeMidiStarted();
            // In case Zalbevan is connected before the service started, try to find it
            if (!IsLoupeInputMidiDeviceAvailable() & !IsLoupeOutputMidiDeviceAvailable()) //Possibly redundant, if Zalbevan were not connected, this code should not run
            {
                LoupeServiceEventSource.Log.TellaTraDeviceNotFound();
                return;
            }

            // A live connection is stopped first, so a restart after resume or re-plug does not
            // leave the previous InputDevice open.
            if (iLoupeMidiConnected)
                StopLoupeMidi();

            try
            {
                // The handler is attached before Start so that no event arrives unhandled, and the
                // connected flag is set only after Start returns without throwing.
                iInputDevice = new InputDevice(iInputDevIndex);
                iInputDevice.OnMidiEvent += OnMidiEventHandle;
                iInputDevice.Start();

                iLoupeMidiConnected = true;
                LoupeServiceEventSource.Log.StartLoupeMidiOK();

            }
            catch (System.Exception e)
            {
                LoupeServiceEventSource.Log.StartLoupeMidiError(string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}",
                                              e.HResult, e.StackTrace, e.Message));
                // A device that opened but did not start is closed, as the next start skips
                // StopLoupeMidi.
                iInputDevice?.Dispose();
                iLoupeMidiConnected = false;
            }
        }

        /// <summary>
        /// midiLock serializes concurrent stops, e.g. a USB removal racing OnStop. The IsDisposed
        /// check avoids disposing twice; the field is nulled only in that branch, while the flag is
        /// cleared in every case.
        /// </summary>
        private void StopLoupeMidi()
        {
            lock (midiLock)
            {
                Thread.Sleep(1000); //Wait a moment to give the notification windows time to read status messages
                if (iInputDevice != null)
                {
                    if (!iInputDevice.IsDisposed)
                    {
                        iInputDevice.Dispose();
                        iInputDevice = null;
                    }
                }
                iLoupeMidiConnected = false;
                LoupeServiceEventSource.Log.StopLoupeMidiOK();
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread 2500 ms after a ButtonDown, unless the next MIDI event
        /// disposed the timer first; it disposes the timer and clears the long-press marker.
        /// </summary>
        private void LongPressTimerElapsed(object ButtonObject)
        {
            if (LongPressTimer != null)
                LongPressTimer.Dispose();

            LongPressButtonStillDown = (ELoupeButtons)SPECIAL_BUTTONS.NONE; //Reset this, so it won't be sent to Lightroom
        }

        /// <summary>
        /// Decodes one MIDI message: AllData[1] is the button, the high nibble of Status is the
        /// message type (e.g. 0x93 &amp; 0xF0 = 0x90), and AllData[2] is the action type. Steps run
        /// in fixed order: cancel the long-press timer, update Fn state, start a new timer on
        /// ButtonDown, then the first of the scroll, keypad or preset groups whose enum defines the
        /// raw button number handles it and returns.
        /// </summary>
        private void HandleMidiMsg(MidiEvent ev)
        {
            if (ev.AllData.Length == 0)
            {
                return;
            }

            ELoupeButtons tellaTraButton = (ELoupeButtons)ev.AllData[1];
            ELoupeMessageType msgType = (ELoupeMessageType)(ev.Status & 0xF0);

            ELoupeActionType actionType = (ELoupeActionType)ev.AllData[2];



            // Any new event, including the release of the same button, cancels the pending timer
            // and clears LongPressButtonStillDown, so the timer fires only when nothing arrives
            // for 2500 ms.
            if (LongPressTimer != null)
            {
                LongPressTimer.Dispose();
                LongPressButtonStillDown = (ELoupeButtons)SPECIAL_BUTTONS.NONE;
            }


            // isFnKeyPressed follows the Fn button's own down and up messages and then modifies
            // every other button until Fn is released.
            if (tellaTraButton == ELoupeButtons.ButtonFn)
            {
                isFnKeyPressed = msgType == ELoupeMessageType.ButtonDown;
                if (isFnKeyPressed)
                {
                    fnPressedDownTime = ev.CreationTime;
                }
                else
                {
                    // The press length is the difference of CreationTime stamps, e.g. down at 1000
                    // and up at 1300 gives 300, below 450, so the show command is sent; 450 or
                    // more, or zero or less, sends nothing. The down time is cleared either way.
                    long fnReleaseTime = ev.CreationTime - fnPressedDownTime;
                    fnPressedDownTime = 0;
                    if (fnReleaseTime < SHORT_KEYPRESS_THRESHOLD && fnReleaseTime > 0)
                    {
                        sendShowLightroomCommand(new LoupeApplicationMessage(LoupeApplicationMessage.EApplicationCommands.ShowLightroom, LoupeApplicationMessage.EApplicationMessages.ShowLightroom));
                    }
                }
            }
            else //In case the user released the Fn button between messages
            {
                // Any other button clears the Fn down time to 0, so a later Fn release computes
                // CreationTime minus 0, which exceeds 450 unless CreationTime itself is below 450,
                // and the show command is suppressed.
                if (fnPressedDownTime != 0)
                    fnPressedDownTime = 0;
            }


            if (msgType == ELoupeMessageType.ButtonDown)
            {
                // Timeout.Infinite as the period makes the timer fire once after
                // LONG_PRESS_THRESHOLD ms; the previous timer was already disposed above, so at
                // most one is pending.
                LongPressTimer = new Timer(LongPressTimerElapsed, tellaTraButton, LONG_PRESS_THRESHOLD, Timeout.Infinite);
            }
            else
              if (msgType == ELoupeMessageType.ButtonUp && LongPressButtonStillDown == tellaTraButton)
            {
                // A release matching the long-press marker is consumed here without any message,
                // and clearing the marker first lets a later release of that button take the
                // normal path.
                LongPressButtonStillDown = (ELoupeButtons)SPECIAL_BUTTONS.NONE;
                return;
            }


            //Adjustment sliders
            if (Enum.IsDefined(typeof(ELoupeScrollButtons), (int)tellaTraButton))
            {
                // Within the scroll group a non-release event carrying CTRL_PRESSED is dropped;
                // releases always continue.
                if (msgType != ELoupeMessageType.ButtonUp && actionType == ELoupeActionType.CTRL_PRESSED)
                {
                    return; //Attempt at having the button spring back after using a control
                }


                // C1 is mapped through its registry Method, the Fn variant when Fn is held, to an
                // ELoupeButtons value by convertPropertyToInternalFormat; when no control type
                // matches, the enum's zero value is sent.
                if (tellaTraButton == ELoupeButtons.ButtonC1) //Scroll Left/Right
                {
                    ELoupeButtons leftRightButtonMethod = convertPropertyToInternalFormat(getCustomButtonC1Property(tellaTraButton.ToString(), "Method", isFnKeyPressed));
                    SendLightroomMessage(new ZalbevanMessage(leftRightButtonMethod,
                                              msgType, actionType, ev.CreationTime, isFnKeyPressed, DialController.Instance, true)); //Skip duplicate message hander always with SCROLL BUTTONS
                }
                else
                {
                    // Fn plus CTRL on White Balance or Tint replaces the slider message with the
                    // autoWB shortcut and ends handling.
                    if (tellaTraButton == ELoupeButtons.ButtonWhiteBalance || tellaTraButton == ELoupeButtons.ButtonTint)
                    {
                        if (isFnKeyPressed && actionType == ELoupeActionType.CTRL_PRESSED)
                        {
                            SendKeyboardShortcut(new LoupeApplicationMessage(LoupeApplicationMessage.EApplicationCommands.LightroomKeyboardShortcut, LoupeApplicationMessage.EApplicationMessages.autoWB));
                            return;
                        }
                    }

                    //If Fn is pressed to change between Sharpen/Noise Reduction, select the second one
                    if (tellaTraButton == ELoupeButtons.ButtonClarity && isFnKeyPressed)
                    {
                        tellaTraButton = ELoupeButtons.LuminanceSmoothing; //same as CMD_SET_KNOB_C1, but the direction of scroll is reversed
                    }

                    // Remaining scroll buttons forward the message type, action, timestamp, Fn
                    // state and the DialController singleton to ZalbevanMessage.
                    SendLightroomMessage(new ZalbevanMessage(tellaTraButton,
                                         msgType, actionType, ev.CreationTime, isFnKeyPressed, DialController.Instance));
                }

                return;
            }


            //Keypad buttons
            if (Enum.IsDefined(typeof(ELoupeControlButtons), (int)tellaTraButton))
            {
                // C1, C2 and C3 act only on release and read their settings through
                // getCustomButtonC2C3ExportProperty, which returns string.Empty for names other
                // than C2, C3, Export or Develop; a Target of neither "Lightroom" nor "OS" sends
                // nothing.
                if (tellaTraButton == ELoupeButtons.ButtonC1 || tellaTraButton == ELoupeButtons.ButtonC2 || tellaTraButton == ELoupeButtons.ButtonC3)
                {
                    if (msgType != ELoupeMessageType.ButtonUp)
                    {
                        return; //Only send a command when the button is released
                    }

                    string buttonTarget = getCustomButtonC2C3ExportProperty(tellaTraButton.ToString(), "Target", isFnKeyPressed);

                    if (buttonTarget == "Lightroom")
                    {
                        ELoupeButtons lightroomCommand = convertPropertyToInternalFormat(getCustomButtonC2C3ExportProperty(tellaTraButton.ToString(), "Method", isFnKeyPressed));
                        string lightroomCommandValue = getCustomButtonC2C3ExportProperty(tellaTraButton.ToString(), "Value", isFnKeyPressed);

                        // A Script method sends the configured Value to the app as a
                        // keyboard-shortcut request instead of to the socket; other methods go to
                        // the socket, with Value attached only when it is non-empty.
                        if (lightroomCommand == ELoupeButtons.Script)
                        {
                            SendKeyboardShortcut(new LoupeApplicationMessage(LoupeApplicationMessage.EApplicationCommands.LightroomKeyboardShortcut, lightroomCommandValue));
                        }
                        else
                        {
                            if (lightroomCommandValue != "")
                            {
                                SendLightroomMessage(new ZalbevanMessage(
                                                        ELoupeMethods.Control,
                                                        lightroomCommand, msgType,
                                                        lightroomCommandValue));
                            }
                            else
                            {
                                SendLightroomMessage(new ZalbevanMessage(
                                                        ELoupeMethods.Control,
                                                        lightroomCommand, msgType));
                            }
                        }
                    }
                    else if (buttonTarget == "OS")
                    {
                        // For the OS target the stored Method and Value become the command and
                        // message of the app request.
                        SendKeyboardShortcut(new LoupeApplicationMessage(getCustomButtonC2C3ExportProperty(tellaTraButton.ToString(), "Method", isFnKeyPressed),
                                                                         getCustomButtonC2C3ExportProperty(tellaTraButton.ToString(), "Value", isFnKeyPressed)));
                    }
                }
                else if (tellaTraButton == ELoupeButtons.ButtonDevelop)  //Develop button
                {
                    if (msgType != ELoupeMessageType.ButtonUp)
                    {
                        return; //Only send a command when the button is released
                    }

                    // Develop acts on release: the next-module shortcut normally, the
                    // previous-module shortcut with Fn held.
                    SendKeyboardShortcut(new LoupeApplicationMessage(LoupeApplicationMessage.EApplicationCommands.LightroomKeyboardShortcut, isFnKeyPressed ? LoupeApplicationMessage.EApplicationMessages.prevMod : LoupeApplicationMessage.EApplicationMessages.nextMod));
                }
                else if (tellaTraButton == ELoupeButtons.ButtonArrowUp && isFnKeyPressed) //Collections
                {
                    // The Fn variants of Arrow Up, Arrow Down and Brush are tested before the
                    // plain arrow branches below, so with Fn held those two arrows never reach the
                    // undo and redo path.
                    if (msgType != ELoupeMessageType.ButtonUp)
                    {
                        return; //Only send a command when the button is released
                    }

                    SendKeyboardShortcut(new LoupeApplicationMessage(LoupeApplicationMessage.EApplicationCommands.LightroomKeyboardShortcut, LoupeApplicationMessage.EApplicationMessages.filterAll));
                }
                else if (tellaTraButton == ELoupeButtons.ButtonArrowDown && isFnKeyPressed) //Quick develop
                {
                    if (msgType != ELoupeMessageType.ButtonUp)
                    {
                        return; //Only send a command when the button is released
                    }

                    SendKeyboardShortcut(new LoupeApplicationMessage(LoupeApplicationMessage.EApplicationCommands.LightroomKeyboardShortcut, LoupeApplicationMessage.EApplicationMessages.filterNone));
                }
                else if (tellaTraButton == ELoupeButtons.ButtonBrush && isFnKeyPressed) //Radial filter button
                {
                    if (msgType != ELoupeMessageType.ButtonUp)
                    {
                        return; //Only send a command when the button is released
                    }

                    SendKeyboardShortcut(new LoupeApplicationMessage(LoupeApplicationMessage.EApplicationCommands.LightroomKeyboardShortcut, LoupeApplicationMessage.EApplicationMessages.radialFilter));
                }
                else
                {
                    // Plain Arrow Up and Down, and Left and Right without Fn, act on press rather
                    // than release and are forwarded only while allowArrowKeySending returns true,
                    // which scans every running process on each press.
                    if (tellaTraButton == ELoupeButtons.ButtonArrowUp) //Undo
                    {
                        if (msgType != ELoupeMessageType.ButtonDown)
                        {
                            return; //Only react to pressing down
                        }
                        if (allowArrowKeySending())
                        {
                            SendLightroomMessage(new ZalbevanMessage(ELoupeMethods.Control, tellaTraButton, false));
                        }
                    }
                    else if (tellaTraButton == ELoupeButtons.ButtonArrowDown) //Redo
                    {
                        if (msgType != ELoupeMessageType.ButtonDown)
                        {
                            return; //Only react to pressing down
                        }
                        if (allowArrowKeySending())
                        {
                            SendLightroomMessage(new ZalbevanMessage(ELoupeMethods.Control, tellaTraButton, false));
                        }
                    }
                    else if (tellaTraButton == ELoupeButtons.ButtonArrowLeft && !isFnKeyPressed) //Left rotation
                    {
                        if (msgType != ELoupeMessageType.ButtonDown)
                        {
                            return; //Only react to pressing down
                        }
                        if (allowArrowKeySending())
                        {
                            SendLightroomMessage(new ZalbevanMessage(ELoupeMethods.Control, tellaTraButton, false));
                        }
                    }
                    else if (tellaTraButton == ELoupeButtons.ButtonArrowRight && !isFnKeyPressed) //Right rotation
                    {
                        if (msgType != ELoupeMessageType.ButtonDown)
                        {
                            return; //Only react to pressing down
                        }
                        if (allowArrowKeySending())
                        {
                            SendLightroomMessage(new ZalbevanMessage(ELoupeMethods.Control, tellaTraButton, false));
                        }
                    }
                    else
                    {
                        // Every other keypad button, including Left and Right with Fn held, is
                        // sent on release together with the Fn flag.
                        if (msgType != ELoupeMessageType.ButtonUp)
                        {
                            return; //Normally just send a '1' when the button is released
                        }

                        SendLightroomMessage(new ZalbevanMessage(ELoupeMethods.Control,
                                                                  tellaTraButton, msgType, isFnKeyPressed));
                    }
                }

                return;
            }

            //Preset buttons
            if (Enum.IsDefined(typeof(ELoupePresetButtons), (int)tellaTraButton))
            {
                // Preset buttons act on release.
                if (msgType != ELoupeMessageType.ButtonUp)
                {
                    return; //Only send a command when the button is released
                }

                // The last character of the enum name is prefixed to the preset UUID; e.g. a name
                // ending in "4", with Fn held, is looked up with "Fn" appended and sends "4"
                // followed by that UUID.
                string zalbevanButtonName = tellaTraButton.ToString();
                StringBuilder presetValue = new StringBuilder();
                presetValue.Append(zalbevanButtonName[zalbevanButtonName.Length - 1]);
                if (isFnKeyPressed)
                {
                    zalbevanButtonName = zalbevanButtonName + "Fn";
                }

                string uuid = getCustomPresetUUID(zalbevanButtonName);

                uuid = presetValue + uuid;

                SendLightroomMessage(new ZalbevanMessage(ELoupeMethods.Preset,
                                                          tellaTraButton, msgType, uuid));

                return;

            }
        }

        private void SendLightroomMessage(ZalbevanMessage msg)
        {
            // Nothing is sent unless msg.AllowSend permits; then the app is notified of a button
            // press, if it accepts messages, and the JSON command is logged and sent over the
            // socket.
            if (msg.AllowSend())
            {
                //Send message to GUI if application is running
                LoupeApplicationMessage guiMessage = new LoupeApplicationMessage(LoupeApplicationMessage.EApplicationCommands.LightroomKeyboardShortcut, LoupeApplicationMessage.EApplicationMessages.ZalbevanButtonPressed);
                if (guiMessage.allowSending())
                {
                    AppMessageService.Instance.Send(guiMessage.ToJson());
                }

                //Send keyboard shortcut command to Lightroom Classic
                string lightRoomCommand = msg.ToJson();
                LoupeServiceEventSource.Log.OnSendLightroomMessage(lightRoomCommand);
                LRSocketManager.Instance.Send(lightRoomCommand);
            }
        }

        /// <summary>
        /// The app channel is preferred; when the app message cannot be sent, the shortcut is
        /// dropped and a still-open check goes over the socket instead.
        /// </summary>
        private void SendKeyboardShortcut(LoupeApplicationMessage msg) //Send OS keyboard shortcuts
        {
            if (msg.allowSending())
            {
                AppMessageService.Instance.Send(msg.ToJson());
            }
            else
            {
                //still-open-check
                ZalbevanMessage lightRoomMessage = new ZalbevanMessage(ELoupeMethods.Control, ELoupeButtons.Unknown, false); //Special case for checking Zalbevan gui is running
                if (lightRoomMessage.AllowSend())
                {
                    LRSocketManager.Instance.Send(lightRoomMessage.ToJson());
                }
            }
        }

        /// <summary>
        /// Unlike SendKeyboardShortcut, a refused message is dropped with no socket check.
        /// </summary>
        private void sendShowLightroomCommand(LoupeApplicationMessage msg)
        {
            if (msg.allowSending())
            {
                AppMessageService.Instance.Send(msg.ToJson());
            }
        }


        /// <summary>
        /// Reverse lookup in ZalbevanMessage.lightroomControlTypes: returns the first key whose
        /// value equals the registry string. With no match FirstOrDefault yields a default
        /// KeyValuePair, so the result is default(ELoupeButtons), the enum's zero value.
        /// </summary>
        private ELoupeButtons convertPropertyToInternalFormat(string property)
        {
            return ZalbevanMessage.lightroomControlTypes.FirstOrDefault(x => x.Value == property).Key;
        }

        /// <summary>
        /// Builds a Get message for the given button and sends it over the socket only when
        /// AllowSend permits; otherwise nothing is sent.
        /// </summary>
        public void GetProperties(ELoupeButtons propertyName)
        {

            LoupeServiceEventSource.Log.InGetPropertiesService();
            var getPresetsMessage = new ZalbevanMessage(ELoupeMethods.Get, propertyName, false);
            if (getPresetsMessage.AllowSend())
            {
                LRSocketManager.Instance.Send(getPresetsMessage.ToJson());
            }
            else
            {
                getPresetsMessage = null;
            }
        }

        /// <summary>
        /// Walks a registry tree depth-first: for each subkey it dispatches every value on the
        /// subkey's name, then recurses into that subkey and closes it. The countdowns are fresh
        /// locals in each call; a button record is added once its expected number of values has
        /// been read, 2 for C1 and 3 for C2, C3 and Export, e.g. ButtonC2 holding Method, Target
        /// and Value counts 3, 2, 1, 0 and is added after the third value.
        /// </summary>
        private void updateCustomValuesFromRegistry(RegistryKey SubKey)
        {
            RegistryKey rk = Registry.Users; //Start at wrong depth to avoid swtich crash
            int presetCountdown = 2;
            int c1CustomButtonCountdown = 2;
            int c1CustomButtonCountdownFn = 2;
            int c2CustomButtonCountdown = 3;
            int c3CustomButtonCountdown = 3;
            int exportCustomButtonCountdown = 3;
            int exportCustomButtonCountdownFn = 3;
            int c2CustomButtonCountdownFn = 3;
            int c3CustomButtonCountdownFn = 3;

            if (SubKey != null)
            {
                string[] SubKeyNames = SubKey.GetSubKeyNames();
                foreach (string Name in SubKeyNames)
                {
                    rk = SubKey.OpenSubKey(Name, false);
                    // Value names other than Method (and Target, for the three-field buttons) are
                    // stored as Value, whatever they are called.
                    foreach (string keyName in rk.GetValueNames())
                    {
                        switch (Name)
                        {
                            case "ButtonC1":

                                if (keyName == "Method")
                                {
                                    iCustomButtonC1.Method = rk.GetValue(keyName).ToString();
                                }
                                else
                                {
                                    iCustomButtonC1.Value = rk.GetValue(keyName).ToString();
                                }

                                c1CustomButtonCountdown--;

                                if (c1CustomButtonCountdown == 0)
                                {
                                    customButtonC1Dictionary.Add(Name, iCustomButtonC1);
                                }
                                break;
                            case "ButtonC1Fn":
                                if (keyName == "Method")
                                {
                                    iCustomButtonC1Fn.Method = rk.GetValue(keyName).ToString();
                                }
                                else
                                {
                                    iCustomButtonC1Fn.Value = rk.GetValue(keyName).ToString();
                                }

                                c1CustomButtonCountdownFn--;

                                if (c1CustomButtonCountdownFn == 0)
                                {
                                    customButtonC1Dictionary.Add(Name, iCustomButtonC1Fn);
                                }
                                break;
                            case "ButtonC2":
                                if (keyName == "Method")
                                {
                                    iCustomButtonC2.Method = rk.GetValue(keyName).ToString();
                                }
                                else if (keyName == "Target")
                                {
                                    iCustomButtonC2.Target = rk.GetValue(keyName).ToString();
                                }
                                else
                                {
                                    iCustomButtonC2.Value = rk.GetValue(keyName).ToString();
                                }

                                c2CustomButtonCountdown--;
                                if (c2CustomButtonCountdown == 0)
                                {
                                    customButtonC2Dictionary.Add(Name, iCustomButtonC2);
                                }
                                break;
                            case "ButtonC2Fn":
                                if (keyName == "Method")
                                {
                                    iCustomButtonC2Fn.Method = rk.GetValue(keyName).ToString();
                                }
                                else if (keyName == "Target")
                                {
                                    iCustomButtonC2Fn.Target = rk.GetValue(keyName).ToString();
                                }
                                else
                                {
                                    iCustomButtonC2Fn.Value = rk.GetValue(keyName).ToString();
                                }

                                c2CustomButtonCountdownFn--;

                                if (c2CustomButtonCountdownFn == 0)
                                {
                                    customButtonC2Dictionary.Add(Name, iCustomButtonC2Fn);
                                }
                                break;
                            case "ButtonC3":
                                if (keyName == "Method")
                                {
                                    iCustomButtonC3.Method = rk.GetValue(keyName).ToString();
                                }
                                else if (keyName == "Target")
                                {
                                    iCustomButtonC3.Target = rk.GetValue(keyName).ToString();
                                }
                                else
                                {
                                    iCustomButtonC3.Value = rk.GetValue(keyName).ToString();
                                }

                                c3CustomButtonCountdown--;
                                if (c3CustomButtonCountdown == 0)
                                {
                                    customButtonC3Dictionary.Add(Name, iCustomButtonC3);
                                }
                                break;
                            case "ButtonC3Fn":
                                if (keyName == "Method")
                                {
                                    iCustomButtonC3Fn.Method = rk.GetValue(keyName).ToString();
                                }
                                else if (keyName == "Target")
                                {
                                    iCustomButtonC3Fn.Target = rk.GetValue(keyName).ToString();
                                }
                                else
                                {
                                    iCustomButtonC3Fn.Value = rk.GetValue(keyName).ToString();
                                }

                                c3CustomButtonCountdownFn--;
                                if (c3CustomButtonCountdownFn == 0)
                                {
                                    customButtonC3Dictionary.Add(Name, iCustomButtonC3Fn);
                                }
                                break;
                            case "ButtonExport":
                                if (keyName == "Method")
                                {
                                    iCustomButtonExport.Method = rk.GetValue(keyName).ToString();
                                }
                                else if (keyName == "Target")
                                {
                                    iCustomButtonExport.Target = rk.GetValue(keyName).ToString();
                                }
                                else
                                {
                                    iCustomButtonExport.Value = rk.GetValue(keyName).ToString();
                                }

                                exportCustomButtonCountdown--;
                                if (exportCustomButtonCountdown == 0)
                                {
                                    customButtonExportDictionary.Add(Name, iCustomButtonExport);
                                }
                                break;
                            case "ButtonExportFn":
                                if (keyName == "Method")
                                {
                                    iCustomButtonExportFn.Method = rk.GetValue(keyName).ToString();
                                }
                                else if (keyName == "Target")
                                {
                                    iCustomButtonExportFn.Target = rk.GetValue(keyName).ToString();
                                }
                                else
                                {
                                    iCustomButtonExportFn.Value = rk.GetValue(keyName).ToString();
                                }
                                exportCustomButtonCountdownFn--;
                                if (exportCustomButtonCountdownFn == 0)
                                {
                                    customButtonExportDictionary.Add(Name, iCustomButtonExportFn);
                                }
                                break;
                            default: //case "PresetX":
                                // Any subkey name not listed above, at any depth, is treated as a
                                // preset: a value named Uuid fills Uuid and any other value fills
                                // Name.
                                if (keyName == "Uuid")
                                {
                                    iCustomPreset.Uuid = rk.GetValue(keyName).ToString();
                                }
                                else
                                {
                                    iCustomPreset.Name = rk.GetValue(keyName).ToString();
                                }
                                presetCountdown--;
                                if (presetCountdown == 0)
                                {
                                    // The preset countdown is shared by all preset subkeys in one
                                    // call and resets after each add, so each preset key is
                                    // expected to hold exactly two values; Dictionary.Add throws
                                    // ArgumentException if the same name is added twice, which
                                    // ends the reload.
                                    customPresetDictionary.Add(Name, iCustomPreset);
                                    presetCountdown = 2;
                                }
                                break;
                        }
                    }
                    // Recursion descends into the subkey just read, so deeper keys use the same
                    // name dispatch, and the subkey is closed after its whole subtree is done.
                    updateCustomValuesFromRegistry(rk);
                    rk.Close();
                }
            }
        }

        /// <summary>
        /// Appends "Fn" when Fn is held, then returns Method, or Value for any other aProp, from
        /// the C1 dictionary; on a miss TryGetValue leaves aKey at its type's default.
        /// </summary>
        private String getCustomButtonC1Property(String aButton, String aProp, bool fn)
        {
            CustomButtonC1 aKey;
            string retVal = string.Empty;

            if (fn)
            {
                aButton = aButton + "Fn";
            }

            customButtonC1Dictionary.TryGetValue(aButton, out aKey);

            if (aProp == "Method")
            {
                retVal = aKey.Method;
            }
            else
            {
                retVal = aKey.Value;
            }
            return retVal;
        }


        /// <summary>
        /// Develop shares the Export settings, and the Fn suffix is added after that mapping, e.g.
        /// ("ButtonDevelop", "Target", true) reads the Target of ButtonExportFn. An aProp other
        /// than Method, Target or Value returns string.Empty.
        /// </summary>
        private String getCustomButtonC2C3ExportProperty(String aButton, String aProp, bool fn)
        {
            CustomButtonC2 aC2Key = new CustomButtonC2();
            CustomButtonC3 aC3Key = new CustomButtonC3();
            CustomButtonExport aExportKey = new CustomButtonExport();
            string retVal = string.Empty;

            if (aButton == "ButtonDevelop") //Use Export button values for Develop button also
            {
                aButton = "ButtonExport";
            }

            if (fn)
            {
                aButton = aButton + "Fn";
            }

            if (aButton == "ButtonC2" || aButton == "ButtonC2Fn")
            {
                customButtonC2Dictionary.TryGetValue(aButton, out aC2Key);
            }
            else if (aButton == "ButtonC3" || aButton == "ButtonC3Fn")
            {
                customButtonC3Dictionary.TryGetValue(aButton, out aC3Key);
            }
            else if (aButton == "ButtonExport" || aButton == "ButtonExportFn")
            {
                customButtonExportDictionary.TryGetValue(aButton, out aExportKey);
            }

            switch (aProp)
            {
                case "Method":
                    if (aButton == "ButtonC2" || aButton == "ButtonC2Fn")
                    {
                        retVal = aC2Key.Method;
                    }
                    else if (aButton == "ButtonC3" || aButton == "ButtonC3Fn")
                    {
                        retVal = aC3Key.Method;
                    }
                    else if (aButton == "ButtonExport" || aButton == "ButtonExportFn")
                    {
                        retVal = aExportKey.Method;
                    }
                    break;
                case "Target":
                    if (aButton == "ButtonC2" || aButton == "ButtonC2Fn")
                    {
                        retVal = aC2Key.Target;
                    }
                    else if (aButton == "ButtonC3" || aButton == "ButtonC3Fn")
                    {
                        retVal = aC3Key.Target;
                    }
                    else if (aButton == "ButtonExport" || aButton == "ButtonExportFn")
                    {
                        retVal = aExportKey.Target;
                    }
                    break;
                case "Value":
                    if (aButton == "ButtonC2" || aButton == "ButtonC2Fn")
                    {
                        retVal = aC2Key.Value;
                    }
                    else if (aButton == "ButtonC3" || aButton == "ButtonC3Fn")
                    {
                        retVal = aC3Key.Value;
                    }
                    else if (aButton == "ButtonExport" || aButton == "ButtonExportFn")
                    {
                        retVal = aExportKey.Value;
                    }
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Looks up the preset record by the exact name given, including any "Fn" suffix the caller
        /// appended, and returns its Uuid.
        /// </summary>
        private String getCustomPresetUUID(String presetButton)
        {
            CustomPreset aKey;

            customPresetDictionary.TryGetValue(presetButton, out aKey);

            return aKey.Uuid;
        }

        private void ReadLoupeRegistry()
        {
            // All five dictionaries are cleared before reading, under the static lock, so a
            // missing configuration key leaves them empty rather than holding the previous user's
            // values; the key is opened read-only under HKEY_USERS.
            lock (syncLock)
            {
                string configKeyPath = iCurrentUser + @"\Software\Zalbevan\Configuration";
                customPresetDictionary.Clear();
                customButtonC1Dictionary.Clear();
                customButtonC2Dictionary.Clear();
                customButtonC3Dictionary.Clear();
                customButtonExportDictionary.Clear();
                RegistryKey rk = Registry.Users; //Start at wrong depth to avoid swtich crash
                rk = rk.OpenSubKey(configKeyPath, false);
                if (rk != null)
                {
                    updateCustomValuesFromRegistry(rk);
                    rk.Close();
                }
            }
        }

        /// <summary>
        /// Writes one value and reports any exception as false instead of throwing.
        /// </summary>
        public bool saveValueToRegistry(RegistryKey regKey, string valueName, string value)
        {
            try
            {
                regKey.SetValue(valueName, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the last logged-on user from the LogonUI key under HKLM in the 64-bit registry
        /// view, so a 32-bit process still sees the 64-bit key. On Windows 7 the stored account
        /// name is translated to a SID; otherwise the stored SID is returned as it is. A missing
        /// key or any exception returns "" or whatever was read so far.
        /// </summary>
        private String getCurrentUser()
        {
            string retVal = "";

            string subKey = @"SOFTWARE\Microsoft\Windows\Currentversion\Authentication\LogonUI";

            RegistryKey rkBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            RegistryKey rkTemp = rkBase.OpenSubKey(subKey, false);
            // The base key is closed at once; the subkey handle opened from it stays valid and is
            // closed in finally.
            rkBase.Close();
            try
            {
                if (rkTemp != null)
                {
                    if (isWindows7)
                    {
                        retVal = GetSIDFromUsername((string)rkTemp.GetValue("LastLoggedOnUser"));
                    }
                    else
                    {
                        retVal = (string)rkTemp.GetValue("LastLoggedOnUserSID"); //Windows 10
                    }
                }

                return retVal;
            }
            catch (Exception e)
            {
                return retVal;
            }
            finally
            {
                rkTemp?.Close();
            }
        }

        private bool isWindows7OperatingSystem()
        {
            // Windows 7 reports version 6.1; any other major and minor pair counts as not Windows
            // 7.
            var version = Environment.OSVersion.Version;

            if (version.Major == 6 && version.Minor == 1) //Windows 7 == 6.1
            {
                return true;
            }

            return false;
        }

        private string GetSIDFromUsername(string username)
        {
            if (username == string.Empty || username == null)
            {
                return "";
            }

            try
            {
                //if the user has specified a format of "domain\username" only get the username portion
                const char Slash = '\\';
                if (username.Contains(Slash))
                {
                    int startIndex = username.LastIndexOf(Slash);
                    if (startIndex >= 0)
                    {
                        startIndex++;   //move off of the slash
                        username = username.Substring(startIndex, username.Length - startIndex);
                    }
                }

                NTAccount account = new NTAccount(username);
                SecurityIdentifier sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                return sid.ToString();
            }
            catch (Exception e)
            {
                return "";
            }
        }
    }
}
