/*
 * Declares the named-pipe duplex contract for a config application: it calls the two one-way
 * operations, and the service answers through ServiceMessageCallback on the callback channel of
 * the same required session.
 */
using System.ServiceModel;

namespace EvmeLor
{
    internal static class Constants
    {
        /// <summary>
        /// Sizes are in bytes: a 2 MiB (0x200000) buffer pool, and 1 MiB (0x100000) caps on single
        /// buffers and on received messages.
        /// </summary>
        public const long MAX_BUFFER_POOL_SIZE = 0x200000L;
        public const int MAX_BUFFER_SIZE = 0x100000;
        public const long MAX_RECEIVED_MESSAGE_SIZE = 0x100000L;
        public const string ENDPOINT_ADDRESS = "net.pipe://localhost/Zalbevan/ConfigAppMessage";
    }

    [ServiceContract(
        Namespace = "http://Zalbevan.ConfigAppMessageService",
        SessionMode = SessionMode.Required,
        CallbackContract = typeof(IConfigApplicationCallback)
    )]
    public interface IZalbevanDuplex
    {
        [OperationContract(IsOneWay = true)]
        void ApplicationToServiceMessage(string message);

        [OperationContract(IsOneWay = true)]
        void RegisterForServiceMessages();
    }

    public interface IConfigApplicationCallback
    {
        [OperationContract(IsOneWay = true)]
        void ServiceMessageCallback(string message);
    }
}
