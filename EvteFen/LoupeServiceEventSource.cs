/*
 * Defines one event provider for the whole service: each public method writes a single structured
 * event whose ID, severity level, task, opcode and keyword come from its Event attribute. Callers
 * reach the provider only through the static Log property, which creates the single instance on
 * first use. Every method first asks IsEnabled for its own level and keyword, so when no trace
 * session or listener has subscribed to that combination the call returns without building a
 * payload. Keywords split events by component, tasks by activity and opcodes by step, so a session
 * can filter down to, for example, socket errors alone.
 */
using System;
using System.Diagnostics.Tracing;


namespace EvteFen
{

    /// <summary>
    /// Trace sessions and EventListeners subscribe to the provider by this name and GUID, so
    /// changing either stops existing collection setups from receiving these events. The runtime
    /// builds the event manifest from this class by reflection, so every attribute must stay
    /// consistent with its method's signature.
    /// </summary>
    [EventSource(Name = "LoupeServiceSource", Guid = "b2f8ce48-f77e-5c70-0dc8-06ce26634cbd")]
    internal class LoupeServiceEventSource : EventSource
    {

        /// <summary>
        /// Lazy with its default constructor is thread-safe, so concurrent first reads of Log still
        /// create exactly one instance. A second EventSource with the same name and GUID would
        /// compete for the same provider registration.
        /// </summary>
        private static readonly Lazy<LoupeServiceEventSource> source = new Lazy<LoupeServiceEventSource>(() => new LoupeServiceEventSource());

        /// <summary>
        /// Private so no other code can construct a second provider; all callers go through Log.
        /// </summary>
        private LoupeServiceEventSource() {}

        /// <summary>
        /// The first read constructs and registers the source; every later read returns that same
        /// object.
        /// </summary>
        public static LoupeServiceEventSource Log => source.Value;


        /// <summary>
        /// Keywords are bit flags, so each is a distinct power of two and a session enables several
        /// by OR-ing them: 1 | 8 = 9 turns on ServiceApplication and LRSocket events together. A
        /// new keyword would take the next free bit, 128.
        /// </summary>
        public static class Keywords
        {
            /// <summary>
            /// Keywords for ServiceApplication events
            /// </summary>
            public const EventKeywords ServiceApplication = (EventKeywords)1L;
            public const EventKeywords USBWatcher = (EventKeywords)2L;
            public const EventKeywords TellaTra = (EventKeywords)4L;
            public const EventKeywords LRSocket = (EventKeywords)8L;
            /// <summary>
            /// 16 and 64 have no L suffix but convert to the same EventKeywords values, so they
            /// behave like the other entries.
            /// </summary>
            public const EventKeywords AppMessageManager = (EventKeywords)16;
            public const EventKeywords NamedPipeConnection = (EventKeywords)32L;
            public const EventKeywords LRSocketManager = (EventKeywords)64;
        }

        /// <summary>
        /// Opcode values 0 to 10 are reserved for the standard opcodes such as Info, Start and
        /// Stop, so custom ones must be 11 or higher; these start at 20. They are grouped in tens:
        /// the 20s for lifecycle steps, the 30s for connection state, 40 for sending and 50 for
        /// receiving.
        /// </summary>
        public static class Opcodes
        {
            public const EventOpcode Start = (EventOpcode)20;
            public const EventOpcode Finish = (EventOpcode)21;
            public const EventOpcode Error = (EventOpcode)22;
            public const EventOpcode Starting = (EventOpcode)23;
            public const EventOpcode Warning = (EventOpcode)24;

            /// <summary>
            /// Connection-state opcodes; Connected and Disconnected are shared by the USB and
            /// socket events, so an opcode filter spans both components.
            /// </summary>
            public const EventOpcode Connecting = (EventOpcode)30;
            public const EventOpcode Connected = (EventOpcode)31;
            public const EventOpcode ConnectionFailed = (EventOpcode)32;
            public const EventOpcode Disconnected = (EventOpcode)33;
            public const EventOpcode Reconnecting = (EventOpcode)34;
            public const EventOpcode Waiting = (EventOpcode)35;

            public const EventOpcode Sending = (EventOpcode)40;
            public const EventOpcode MessageReceived = (EventOpcode)50;
        }
        /// <summary>
        /// Specific Tasks for the events
        /// </summary>
        public static class Tasks
        {
            /// <summary>
            /// EventTask 0 means no task, so these start at 1. Several components share a task, for
            /// example Initialize appears on application, USB watcher, socket and named pipe
            /// events, and the keyword is what tells them apart.
            /// </summary>
            public const EventTask Initialize = (EventTask)1;
            public const EventTask SocketConnection = (EventTask)2;
            public const EventTask UsbConnection = (EventTask)3;
            public const EventTask MidiConnection = (EventTask)4;
            public const EventTask LightroomMessaging = (EventTask)5;
            public const EventTask ConfigAppMessaging = (EventTask)6;
            public const EventTask Cleanup = (EventTask)7;
        }

        #region EvteFenApplication

        /// <summary>
        /// IDs are grouped by component: 11–19 application, 21–27 USB watcher, 41–46 MIDI, 81–92
        /// and 200 socket, 321–322 app messages, 1900–1908 named pipe. Each ID must be unique in
        /// the class and equal the number passed to WriteEvent in the body, because the runtime
        /// looks up the attribute metadata by that number.
        /// </summary>
        [Event(11, Level = EventLevel.Verbose, Message = "EvteFen Application Starting", Task = Tasks.Initialize, Keywords = Keywords.ServiceApplication, Opcode=Opcodes.Starting
            )]
        public void ApplicationStarting()
        {
            // IsEnabled is checked with the same level and keyword as the attribute; a session
            // collecting ServiceApplication at Informational skips this Verbose event but still
            // receives ApplicationStarted.
            if (IsEnabled(EventLevel.Verbose, Keywords.ServiceApplication))
                WriteEvent(11);
        }

        /// <summary>
        /// Shares the Initialize task with ApplicationStarting; because this one is Informational,
        /// a session at that level sees only the completion and not the Verbose start.
        /// </summary>
        [Event(12, Level = EventLevel.Informational, Message = "EvteFen Application Started", Task = Tasks.Initialize, Keywords = Keywords.ServiceApplication, Opcode = Opcodes.Start
            )]
        public void ApplicationStarted()
        {
            if (IsEnabled(EventLevel.Informational, Keywords.ServiceApplication))
                WriteEvent(12);
        }

        /// <summary>
        /// Cleanup task and Finish opcode match the stop events of the USB watcher, MIDI, socket
        /// and named pipe components, so shutdown events can be filtered together.
        /// </summary>
        [Event(13, Level = EventLevel.Informational, Message = "EvteFen Application Stopped", Task = Tasks.Cleanup, Keywords = Keywords.ServiceApplication, Opcode = Opcodes.Finish
            )]
        public void ApplicationStopped()
        {
            if (IsEnabled(EventLevel.Informational, Keywords.ServiceApplication))
                WriteEvent(13);
        }

        /// <summary>
        /// Error events reach any session enabled at Error or a more verbose level. The single
        /// string payload binds to the WriteEvent(int, string) overload.
        /// </summary>
        [Event(14, Level = EventLevel.Error, Message = "OnLightroomMessageReceived Exception, Message: {0}", Task = Tasks.LightroomMessaging, Keywords = Keywords.ServiceApplication, Opcode = Opcodes.Error
            )]
        public void OnLightroomMessageReceivedException(string message)
        {
            if (IsEnabled(EventLevel.Error, Keywords.ServiceApplication))
                WriteEvent(14, message);
        }

        /// <summary>
        /// Filed under ServiceApplication; config messages logged through event 321 carry the
        /// AppMessageManager keyword instead, so a session needs the matching keyword to see each
        /// one.
        /// </summary>
        [Event(15, Level = EventLevel.Verbose, Message = "ConfigApp Message: {0}", Task = Tasks.ConfigAppMessaging, Keywords = Keywords.ServiceApplication, Opcode = Opcodes.MessageReceived
            )]
        public void ConfigAppMessageReceived(string message)
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.ServiceApplication))
                WriteEvent(15, message);
        }

        /// <summary>
        /// No payload: only the fact that the call happened is recorded.
        /// </summary>
        [Event(16, Level = EventLevel.Verbose, Message = "GetProperties service", Task = Tasks.LightroomMessaging, Keywords = Keywords.ServiceApplication, Opcode = Opcodes.Starting
            )]
        public void InGetPropertiesService()
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.ServiceApplication))
                WriteEvent(16);
        }

        /// <summary>
        /// The parameter name becomes the payload field name in the manifest, so renaming type
        /// changes the field that trace consumers see.
        /// </summary>
        [Event(17, Level = EventLevel.Informational, Message = "SessionChange event caught: {0}", Task = Tasks.LightroomMessaging, Keywords = Keywords.ServiceApplication, Opcode = Opcodes.Starting
            )]
        public void currentUserChanged(string type)
        {
            if (IsEnabled(EventLevel.Informational, Keywords.ServiceApplication))
                WriteEvent(17, type);
        }

        /// <summary>
        /// Logs new connected user SID
        /// </summary>
        [Event(18, Level = EventLevel.Verbose, Message = "New user detected SID: {0}", Task = Tasks.LightroomMessaging, Keywords = Keywords.ServiceApplication, Opcode = Opcodes.Starting
            )]
        public void currentUserSID(string sid)
        {
            // Verbose while the session change event 17 is Informational, so the SID is recorded
            // only by sessions that opt into Verbose.
            if (IsEnabled(EventLevel.Verbose, Keywords.ServiceApplication))
                WriteEvent(18, sid);
        }


        /// <summary>
        /// Verbose, so per-message tracing costs only the IsEnabled check unless a session asks for
        /// verbose ServiceApplication output.
        /// </summary>
        [Event(19, Level = EventLevel.Verbose, Message ="Send Lightroom Message: {0}", Task = Tasks.LightroomMessaging, Keywords = Keywords.ServiceApplication, Opcode = Opcodes.MessageReceived
            )]
        public void OnSendLightroomMessage(string message)
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.ServiceApplication))
                WriteEvent(19, message);
        }



        #endregion
        #region USBWatcher

        /// <summary>
        /// Events 21 to 27 all carry the USBWatcher keyword (2), so a session enabling only that
        /// bit gets this component's setup, device changes, errors and shutdown.
        /// </summary>
        [Event(21, Level = EventLevel.Verbose, Message = "Initializing USB Watcher", Task = Tasks.Initialize, Keywords = Keywords.USBWatcher, Opcode = Opcodes.Starting
            )]
        public void InitUSBWatcherStarting()
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.USBWatcher))
                WriteEvent(21);
        }

        [Event(22, Level = EventLevel.Informational, Message = "USB Watcher started", Task = Tasks.Initialize, Keywords = Keywords.USBWatcher, Opcode = Opcodes.Start
            )]
        public void InitUSBWatcherStarted()
        {
            if (IsEnabled(EventLevel.Informational, Keywords.USBWatcher))
                WriteEvent(22);
        }

        /// <summary>
        /// Error level with the exception text as its only payload field.
        /// </summary>
        [Event(23, Level = EventLevel.Error, Message = "Exception in USB watcher init. Message: {0}", Task = Tasks.Initialize, Keywords = Keywords.USBWatcher, Opcode = Opcodes.Error
            )]
        public void InitUSBWatcherException(string exceptionMessage)
        {
            if (IsEnabled(EventLevel.Error, Keywords.USBWatcher))
                WriteEvent(23, exceptionMessage);
        }

        /// <summary>
        /// Verbose and without payload, unlike the Informational connect and disconnect events that
        /// follow.
        /// </summary>
        [Event(24, Level = EventLevel.Verbose, Message = "USB Watcher event caught", Task = Tasks.UsbConnection, Keywords = Keywords.USBWatcher, Opcode = Opcodes.MessageReceived
            )]
        public void USBWatcherMessageCaught()
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.USBWatcher))
                WriteEvent(24);
        }

        [Event(25, Level = EventLevel.Informational, Message = "USB Device connected", Task = Tasks.UsbConnection, Keywords = Keywords.USBWatcher, Opcode = Opcodes.Connected
            )]
        public void USBWatcherDeviceConnected()
        {
            if (IsEnabled(EventLevel.Informational, Keywords.USBWatcher))
                WriteEvent(25);
        }

        /// <summary>
        /// Uses the Disconnected opcode (33), the same one socket event 88 uses.
        /// </summary>
        [Event(26, Level = EventLevel.Informational, Message = "USB Device disconnected", Task = Tasks.UsbConnection, Keywords = Keywords.USBWatcher, Opcode = Opcodes.Disconnected
            )]
        public void USBWatcherDeviceDisconnected()
        {
            if (IsEnabled(EventLevel.Informational, Keywords.USBWatcher))
                WriteEvent(26);
        }

        [Event(27, Level = EventLevel.Informational, Message = "USB Watcher stopped", Task = Tasks.Cleanup, Keywords = Keywords.USBWatcher, Opcode = Opcodes.Finish
            )]
        public void USBWatcherStopped()
        {
            if (IsEnabled(EventLevel.Informational, Keywords.USBWatcher))
                WriteEvent(27);
        }

        #endregion
        #region LoupeMidi

        /// <summary>
        /// The MIDI events are filtered by the TellaTra keyword (4) and all use the MidiConnection
        /// task, including setup and shutdown, rather than Initialize and Cleanup.
        /// </summary>
        [Event(41, Level = EventLevel.Verbose, Message = "Starting Midi connection", Task = Tasks.MidiConnection, Keywords = Keywords.TellaTra, Opcode = Opcodes.Starting
            )]
        public void StartLoupeMidiStarted()
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.TellaTra))
                WriteEvent(41);
        }

        [Event(42, Level = EventLevel.Informational, Message = "Midi connection started OK", Task = Tasks.MidiConnection, Keywords = Keywords.TellaTra, Opcode = Opcodes.Start
            )]
        public void StartLoupeMidiOK()
        {
            if (IsEnabled(EventLevel.Informational, Keywords.TellaTra))
                WriteEvent(42);
        }

        [Event(43, Level = EventLevel.Informational, Message = "Midi connection stopped OK", Task = Tasks.MidiConnection, Keywords = Keywords.TellaTra, Opcode = Opcodes.Finish
            )]
        public void StopLoupeMidiOK()
        {
            if (IsEnabled(EventLevel.Informational, Keywords.TellaTra))
                WriteEvent(43);
        }

        [Event(44, Level = EventLevel.Error, Message = "Exception in Midi connection start. Message: {0}", Task = Tasks.MidiConnection, Keywords = Keywords.TellaTra, Opcode = Opcodes.Error
            )]
        public void StartLoupeMidiError(string exceptionMessage)
        {
            if (IsEnabled(EventLevel.Error, Keywords.TellaTra))
                WriteEvent(44, exceptionMessage);
        }

        /// <summary>
        /// Warning level without payload: recorded by any session at Warning or a more verbose
        /// level.
        /// </summary>
        [Event(45, Level = EventLevel.Warning, Message = "Zalbevan input/output midi device not found", Task = Tasks.MidiConnection, Keywords = Keywords.TellaTra, Opcode = Opcodes.Warning
            )]
        public void TellaTraDeviceNotFound()
        {
            if (IsEnabled(EventLevel.Warning, Keywords.TellaTra))
                WriteEvent(45);
        }

        /// <summary>
        /// Verbose, carrying each message string as its payload.
        /// </summary>
        [Event(46, Level = EventLevel.Verbose, Message = "MIDI Message: {0}", Task = Tasks.MidiConnection, Keywords = Keywords.TellaTra, Opcode = Opcodes.MessageReceived
            )]
        public void TellaTraMessageLog(string message)
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.TellaTra))
                WriteEvent(46, message);
        }

        #endregion

        #region LRSocket

        /// <summary>
        /// LRSocket events use the LRSocket keyword (8); creation and send events use the
        /// Initialize task, while connection events use SocketConnection.
        /// </summary>
        [Event(81, Level = EventLevel.Verbose, Message = "Creating Socket", Task = Tasks.Initialize, Keywords = Keywords.LRSocket, Opcode = Opcodes.Starting
            )]
        public void LRSocketStarting()
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.LRSocket))
                WriteEvent(81);
        }

        /// <summary>
        /// SOCKET_TYPE is an enum with no implicit conversion to int, so this call binds to the
        /// WriteEvent(int, params object[]) overload, which boxes both arguments into an array; the
        /// IsEnabled check keeps that allocation off the path when nobody listens.
        /// </summary>
        [Event(82, Level = EventLevel.Informational, Message = "Trying to start socket. Type {0}, Port {1}", Task = Tasks.Initialize, Keywords = Keywords.LRSocket, Opcode = Opcodes.Start
            )]
        public void LRStartSocket(LRSocket.SOCKET_TYPE socketType, int port)
        {
            if(IsEnabled(EventLevel.Informational, Keywords.LRSocket))
                WriteEvent(82, socketType, port);
        }

        /// <summary>
        /// Verbose with the Cleanup task and Finish opcode, so it is grouped with the other
        /// components' shutdown events.
        /// </summary>
        [Event(83, Level = EventLevel.Verbose, Message = "Disposing socket", Task = Tasks.Cleanup, Keywords = Keywords.LRSocket, Opcode = Opcodes.Finish
            )]
        public void LRSocketStopped()
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.LRSocket))
                WriteEvent(83);
        }

        [Event(84, Level = EventLevel.Warning, Message = "OnSocketAliveTimerElapsed: {0}", Task = Tasks.SocketConnection, Keywords = Keywords.LRSocket, Opcode = Opcodes.Warning
            )]
        public void LRSocketAliveTimerElapsedWarning(string message)
        {
            if (IsEnabled(EventLevel.Warning, Keywords.LRSocket))
                WriteEvent(84, message);
        }

        /// <summary>
        /// Records two string fields, message and exceptionMessage, through the WriteEvent(int,
        /// string, string) overload.
        /// </summary>
        [Event(85, Level = EventLevel.Error, Message = "LRSocket Exception", Task = Tasks.SocketConnection, Keywords = Keywords.LRSocket, Opcode = Opcodes.Error
            )]
        public void LRSocketLogException(string message, string exceptionMessage)
        {
            if (IsEnabled(EventLevel.Error, Keywords.LRSocket))
                WriteEvent(85, message, exceptionMessage);
        }

        /// <summary>
        /// The template is only {0}, so the formatted message is exactly the caller's string.
        /// </summary>
        [Event(86, Level = EventLevel.Warning, Message = "{0}", Task = Tasks.SocketConnection, Keywords = Keywords.LRSocket, Opcode = Opcodes.Warning
            )]
        public void LRSocketAlreadyTerminated(string message)
        {
            if (IsEnabled(EventLevel.Warning, Keywords.LRSocket))
                WriteEvent(86, message);
        }

        /// <summary>
        /// {0} is rendered from the socket type and {1} from message; the enum argument makes this
        /// call use the object array overload, as event 82 does.
        /// </summary>
        [Event(87, Level = EventLevel.Informational, Message = "{0} Socket Connected to {1}", Task = Tasks.SocketConnection, Keywords = Keywords.LRSocket, Opcode = Opcodes.Connected
            )]
        public void LRSocketConnected(LRSocket.SOCKET_TYPE type, string message)
        {
            if (IsEnabled(EventLevel.Informational, Keywords.LRSocket))
                WriteEvent(87, type, message);
        }

        /// <summary>
        /// Both arguments are enums, so they are boxed into the object array before writing.
        /// </summary>
        [Event(88, Level = EventLevel.Informational, Message = "{0} Socket Disconnected due to {1}", Task = Tasks.SocketConnection, Keywords = Keywords.LRSocket, Opcode = Opcodes.Disconnected
            )]
        public void LRSocketDisconnected(LRSocket.SOCKET_TYPE type, LRSocket.SHUTDOWN_REASON reason)
        {
            if (IsEnabled(EventLevel.Informational, Keywords.LRSocket))
                WriteEvent(88, type, reason);
        }

        [Event(89, Level = EventLevel.Verbose, Message = "Connection Refused", Task = Tasks.SocketConnection, Keywords = Keywords.LRSocket, Opcode = Opcodes.ConnectionFailed
            )]
        public void LRSocketConnectionRefused(string message)
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.LRSocket))
                WriteEvent(89, message);
        }

        /// <summary>
        /// Events 90 and 91 bracket a send with no payload; both are Verbose, so sessions at a less
        /// verbose level skip them.
        /// </summary>
        [Event(90, Level = EventLevel.Verbose, Message = "SOCKET SEND START", Task = Tasks.Initialize, Keywords = Keywords.LRSocket, Opcode = Opcodes.Starting
            )]
        public void LRSocketSendingStart()
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.LRSocket))
                WriteEvent(90);
        }

        [Event(91, Level = EventLevel.Verbose, Message = "SOCKET SEND COMPLETED", Task = Tasks.Initialize, Keywords = Keywords.LRSocket, Opcode = Opcodes.Starting
            )]
        public void LRSocketSendingCompleted()
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.LRSocket))
                WriteEvent(91);
        }

        /// <summary>
        /// Warning level, so unlike the Verbose send events above it reaches sessions collecting
        /// LRSocket at Warning.
        /// </summary>
        [Event(92, Level = EventLevel.Warning, Message = "CLIENT SOCKET RECEIVED DATA: {0}", Task = Tasks.SocketConnection, Keywords = Keywords.LRSocket, Opcode = Opcodes.Warning
            )]
        public void LRClientSocketMessageReceived(string message)
        {
            if (IsEnabled(EventLevel.Warning, Keywords.LRSocket))
                WriteEvent(92, message);
        }

        /// <summary>
        /// Its payload is a SOCKET_STATUS_MESSAGE value formatted into {0}; whatever is passed here
        /// must be a type EventSource can serialize.
        /// </summary>
        [Event(200, Level = EventLevel.Informational, Message = "LRSocketManagerMessage received. {0}", Task = Tasks.Initialize, Keywords = Keywords.LRSocket, Opcode = Opcodes.Start
            )]
        public void LRSocketManagerMessageReceived(SOCKET_STATUS_MESSAGE message)
        {
            if (IsEnabled(EventLevel.Informational, Keywords.LRSocket))
                WriteEvent(200, message);
        }
        #endregion

        #region AppMessageManager

        /// <summary>
        /// Events 321 and 322 carry the AppMessageManager keyword (16), so they can be enabled
        /// separately from the ServiceApplication config event 15.
        /// </summary>
        [Event(321, Level = EventLevel.Verbose, Message = "Config App Message: {0}", Task = Tasks.ConfigAppMessaging, Keywords = Keywords.AppMessageManager, Opcode = Opcodes.MessageReceived
            )]
        public void AppMessageManagerMessageReceived(string message)
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.AppMessageManager))
                WriteEvent(321, message);
        }

        [Event(322, Level = EventLevel.Verbose, Message = "App socket message send: {0}", Task = Tasks.ConfigAppMessaging, Keywords = Keywords.AppMessageManager, Opcode = Opcodes.MessageReceived
            )]
        public void AppMessageManagerMessageSend(string message)
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.AppMessageManager))
                WriteEvent(322, message);
        }
        #endregion



        #region NamedPipeConnection
        /// <summary>
        /// Named pipe events 1900–1908 carry the NamedPipeConnection keyword (32); setup uses
        /// Initialize, messaging uses ConfigAppMessaging and shutdown uses Cleanup.
        /// </summary>
        [Event(1900, Level = EventLevel.Verbose, Message = "Creating named pipe connection", Task = Tasks.Initialize, Keywords = Keywords.NamedPipeConnection, Opcode = Opcodes.Starting
            )]
        public void NamedPipeHostStarting()
        {
            if (IsEnabled(EventLevel.Verbose, Keywords.NamedPipeConnection))
                WriteEvent(1900);
        }

        [Event(1901, Level = EventLevel.Informational, Message = "Named pipe host started", Task = Tasks.Initialize, Keywords = Keywords.NamedPipeConnection, Opcode = Opcodes.Start
            )]
        public void NamedPipeHostStarted()
        {
            if (IsEnabled(EventLevel.Informational, Keywords.NamedPipeConnection))
                WriteEvent(1901);
        }

        /// <summary>
        /// Error level with the message string as payload.
        /// </summary>
        [Event(1902, Level = EventLevel.Error, Message = "Named pipe host creation failed Exception",Task = Tasks.Initialize, Keywords = Keywords.NamedPipeConnection, Opcode = Opcodes.Error
            )]
        public void NamedPipeHostStartException(string message)
        {
            if (IsEnabled(EventLevel.Error, Keywords.NamedPipeConnection))
                WriteEvent(1902, message);
        }

        /// <summary>
        /// Event 1908 marks the start of a send and this event the send itself; both carry the
        /// message at Informational level, so enabling this keyword at Informational records the
        /// contents of every pipe message sent.
        /// </summary>
        [Event(1903, Level = EventLevel.Informational, Message = "Named pipe message sending", Task = Tasks.ConfigAppMessaging, Keywords = Keywords.NamedPipeConnection, Opcode = Opcodes.Sending
            )]
        public void NamedPipeMessageSend(string message)
        {
            if (IsEnabled(EventLevel.Informational, Keywords.NamedPipeConnection))
                WriteEvent(1903, message);
        }

        /// <summary>
        /// Informational with the received message as payload, so incoming pipe traffic is recorded
        /// at the same level as outgoing.
        /// </summary>
        [Event(1904, Level = EventLevel.Informational, Message = "Named pipe message received", Task = Tasks.ConfigAppMessaging, Keywords = Keywords.NamedPipeConnection, Opcode = Opcodes.MessageReceived
            )]
        public void NamedPipeMessageReceive(string message)
        {
            if (IsEnabled(EventLevel.Informational, Keywords.NamedPipeConnection))
                WriteEvent(1904, message);
        }

        /// <summary>
        /// Error level with the message string as payload.
        /// </summary>
        [Event(1905, Level = EventLevel.Error, Message = "Named pipe connection send failed Exception",Task = Tasks.ConfigAppMessaging, Keywords = Keywords.NamedPipeConnection, Opcode = Opcodes.Sending
            )]
        public void NamedPipeHostSendException(string message)
        {
            if (IsEnabled(EventLevel.Error, Keywords.NamedPipeConnection))
                WriteEvent(1905, message);
        }

        /// <summary>
        /// No payload: only the arrival of the callback request is recorded.
        /// </summary>
        [Event(1906, Level = EventLevel.Informational, Message = "Named pipe callback request received",Task = Tasks.ConfigAppMessaging, Keywords = Keywords.NamedPipeConnection, Opcode = Opcodes.MessageReceived
            )]
        public void NamedPipeCallbackReceive()
        {
            if (IsEnabled(EventLevel.Informational, Keywords.NamedPipeConnection))
                WriteEvent(1906);
        }

        /// <summary>
        /// Cleanup task and Finish opcode, matching the other components' stop events.
        /// </summary>
        [Event(1907, Level = EventLevel.Informational, Message = "Named pipe host stopped",Task = Tasks.Cleanup, Keywords = Keywords.NamedPipeConnection, Opcode = Opcodes.Finish
            )]
        public void NamedPipeHostStopped()
        {
            if (IsEnabled(EventLevel.Informational, Keywords.NamedPipeConnection))
                WriteEvent(1907);
        }

        [Event(1908, Level = EventLevel.Informational, Message = "Named pipe message sending start",Task = Tasks.ConfigAppMessaging, Keywords = Keywords.NamedPipeConnection, Opcode = Opcodes.Starting
            )]
        public void NamedPipeMessageSending(string message)
        {
            if (IsEnabled(EventLevel.Informational, Keywords.NamedPipeConnection))
                WriteEvent(1908, message);
        }

        #endregion

    }
}
