using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using EvmeLor;
using TellaTra.MidiIO;

namespace EvteFen
{
    /// <summary>
    /// WCF uses one service object for every client, so the callback and handler stored here are
    /// shared by all connected config apps.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class AppMessageService : IZalbevanDuplex
    {
        #region SINGLETON
        private static object syncLock = new Object();
        static AppMessageService _instance;
        private AppMessageService() 
        {
            // The event starts unsignalled so the host thread blocks until Stop sets it.
            try { ActivelyListening = new ManualResetEvent(false); serviceHost = null; }
            catch { /* Do not report about exceptions while creation 'cause logging may not be initialized at this moment */}
        }

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, the
        /// inner test stops two threads that both saw null from each creating one.
        /// </summary>
        public static AppMessageService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (syncLock)
                    {
                        if (_instance == null)
                            _instance = new AppMessageService();
                    }
                }
                return _instance;
            }
        }
        #endregion // SINGLETON

        #region PRIVATE_VARIABLES
        private ManualResetEvent ActivelyListening;
        /// <summary>
        /// Holds only the most recently registered config app; an earlier one is dropped when
        /// another registers.
        /// </summary>
        private IConfigApplicationCallback ConfigAppCallbackCurrent;
        private ServiceHost serviceHost;
        public delegate void ApplicationMessageHandler(String msg);
        public ApplicationMessageHandler onApplicationMessage { get; set; }
        private bool iZalbevanConnection;
        #endregion // PRIVATE_VARIABLES

        /// <summary>
        /// The host runs on its own thread because StartHost blocks until Stop is called.
        /// </summary>
        public void Start()
        {
            // Reset here rather than on the host thread, so a Stop that comes before the host has
            // opened still ends it.
            ActivelyListening.Reset();
            Thread appMessageServiceHostThread = new Thread(StartHost);
            appMessageServiceHostThread.Start();
        }

        /// <summary>
        /// Releases the wait in StartHost so the host closes and the thread ends.
        /// </summary>
        public void Stop()
        {
            ActivelyListening.Set();
        }

        /// <summary>
        /// Opens the named-pipe endpoint and blocks until Stop is signalled; any failure while
        /// opening or closing is logged, not thrown.
        /// </summary>
        private void StartHost()
        {
            LoupeServiceEventSource.Log.NamedPipeHostStarting();
            Uri baseAddress = new Uri("net.pipe://localhost/EvteFen");

            // The host is stored in serviceHost so Send can tell whether a host has been created;
            // the using block disposes it when the thread leaves.
            using (ServiceHost host = serviceHost = new ServiceHost(typeof(AppMessageService), baseAddress))
            {
                // Setup the binding
                NetNamedPipeBinding binding = new NetNamedPipeBinding();
                binding.MaxBufferPoolSize = Constants.MAX_BUFFER_POOL_SIZE;
                binding.MaxBufferSize = Constants.MAX_BUFFER_SIZE;
                binding.MaxReceivedMessageSize = Constants.MAX_RECEIVED_MESSAGE_SIZE;

                // Bind the service to the pipe address
                serviceHost.AddServiceEndpoint(typeof(IZalbevanDuplex), binding, Constants.ENDPOINT_ADDRESS);

                try
                {
                    // Open this service
                    serviceHost.Open();
                    LoupeServiceEventSource.Log.NamedPipeHostStarted();

                    // Wait until "stop service" signal is accepted
                    ActivelyListening.WaitOne();

                    // Close this service host with all connected clients dropped.
                    serviceHost.Close();
                    LoupeServiceEventSource.Log.NamedPipeHostStopped();
                }
                catch (Exception e)
                {
                    LoupeServiceEventSource.Log.NamedPipeHostStartException(string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", e.HResult, e.StackTrace, e.Message));
                    // The failure leaves the host faulted, and the Close that disposing it calls
                    // would throw again; Abort closes it without throwing.
                    serviceHost.Abort();
                }
            }
        }

        /// <summary>
        /// Does nothing when no config app has registered or no host exists; the message is still
        /// logged as being sent.
        /// </summary>
        public void Send(string message)
        {
            LoupeServiceEventSource.Log.NamedPipeMessageSending(message);
            if (ConfigAppCallbackCurrent != null && serviceHost != null)
            {
                try
                {
                    LoupeServiceEventSource.Log.NamedPipeMessageSend(message);
                    ConfigAppCallbackCurrent.ServiceMessageCallback(message);
                }
                catch (Exception exSend)
                {
                    // A failed callback drops the app, so later sends are skipped until it
                    // registers again.
                    ConfigAppCallbackCurrent = null;
                    LoupeServiceEventSource.Log.NamedPipeHostSendException(string.Format("{2}\n\rHRESULT: 0x{0:X}\n\rSTACKTRACE: {1}", exSend.HResult, exSend.StackTrace, exSend.Message));
                }
            }
        }

        /// <summary>
        /// Called by the config app over the pipe; the message goes to whichever handler is
        /// registered, or nowhere if none is.
        /// </summary>
        public void ApplicationToServiceMessage(string message)
        {
            //if someone wants to send something to the Evtefen ... then if delegate is register it will be done
            LoupeServiceEventSource.Log.NamedPipeMessageReceive(message);
            _instance.onApplicationMessage?.Invoke(message);
        }

        public void RegisterForServiceMessages()
        {
            // Only valid inside a WCF call, because OperationContext.Current is null outside one.
            IConfigApplicationCallback callback = OperationContext.Current.GetCallbackChannel<IConfigApplicationCallback>();
            if (callback != null)
            {
                LoupeServiceEventSource.Log.NamedPipeCallbackReceive();
                _instance.AddCallback(callback);
            }
        }

        /// <summary>
        /// The application that fired this function most recently will be called back in case of a message
        /// </summary>
        /// <param name="callback"></param>
        public void AddCallback(IConfigApplicationCallback callback)
        {
            ConfigAppCallbackCurrent = callback;
        }
 
        public void sendLRSocketConnectedNotification()
        {
            // allowSending decides whether this message goes out at all, so a repeated
            // notification may be skipped.
            var appMessage = new LoupeApplicationMessage(LoupeApplicationMessage.EApplicationCommands.LRSocketConnected, LoupeApplicationMessage.EApplicationMessages.None);
            // this avoids too frequent and therefore useless messages
            if (appMessage.allowSending()) { Send(appMessage.ToJson()); }
        }
      
        public void sendLRSocketDisconnectedNotification()
        {
            var appMessage = new LoupeApplicationMessage(LoupeApplicationMessage.EApplicationCommands.LRSocketDisconnected, LoupeApplicationMessage.EApplicationMessages.None);
            if (appMessage.allowSending()) { Send(appMessage.ToJson()); }
        }

        public void sendZalbevanStatusNotification(LoupeApplicationMessage.EApplicationMessages appMsg)
        {
            var appMessage = new LoupeApplicationMessage(LoupeApplicationMessage.EApplicationCommands.ZalbevanConnectionStatus, appMsg);
            // this avoids too frequent and therefore useless messages
            if (appMessage.allowSending()) { Send(appMessage.ToJson()); }
        }

        internal void sendPing()
        {
            var appMessage = new LoupeApplicationMessage(LoupeApplicationMessage.EApplicationCommands.Ping, LoupeApplicationMessage.EApplicationMessages.None);
            // this avoids too frequent and therefore useless messages
            if (appMessage.allowSending()) { Send(appMessage.ToJson()); }
        }

        /// <summary>
        /// With autoSend false the status is only stored, to be sent later by
        /// sendZalbevanConnectionStatus.
        /// </summary>
        public void updateZalbevanConnectionStatus(bool status, bool autoSend)
        {
            iZalbevanConnection = status;

            if (autoSend) { sendZalbevanConnectionStatus(); }
        }

        public void sendZalbevanConnectionStatus()
        {
            var statusMessage = (iZalbevanConnection ? LoupeApplicationMessage.EApplicationMessages.ZalbevanConnected : LoupeApplicationMessage.EApplicationMessages.ZalbevanDisconnected);
            sendZalbevanStatusNotification(statusMessage);
        }
    }
}
