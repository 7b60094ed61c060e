// Stand-in for the console's configuration app, which talks to the service over the duplex named
// pipe: it connects, calls RegisterForServiceMessages, sends each line of its standard input as
// ApplicationToServiceMessage (the JSON {"command":"...","data":"..."} the service parses) and
// prints each ServiceMessageCallback. It waits for the service when it is not up, and connects
// again when the service went away or dropped the connection, e.g. for a message over the size
// limit.
using System;
using System.Threading;
using System.ServiceModel;
using EvmeLor;

namespace Zalbevan
{
    class Program : IConfigApplicationCallback
    {
        private static readonly object ConsoleLock = new object();

        public void ServiceMessageCallback(string message)
        {
            lock (ConsoleLock)
            {
                Console.WriteLine(message.TrimEnd('\n'));
                Console.Out.Flush();
            }
        }

        static void Main()
        {
            IZalbevanDuplex service = Connect();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A line the service went away from is sent once more on a new connection.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try
                    {
                        service.ApplicationToServiceMessage(line);
                        break;
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("not sent: " + e.Message);
                        service = Connect();
                    }
                }
            }
            // With no more input the stand-in goes on printing until it is stopped.
            Thread.Sleep(Timeout.Infinite);
        }

        private static IZalbevanDuplex Connect()
        {
            NetNamedPipeBinding binding = new NetNamedPipeBinding();
            binding.MaxBufferPoolSize = Constants.MAX_BUFFER_POOL_SIZE;
            binding.MaxBufferSize = Constants.MAX_BUFFER_SIZE;
            binding.MaxReceivedMessageSize = Constants.MAX_RECEIVED_MESSAGE_SIZE;

            while (true)
            {
                try
                {
                    IZalbevanDuplex service = new DuplexChannelFactory<IZalbevanDuplex>(new Program(), binding, Constants.ENDPOINT_ADDRESS).CreateChannel();
                    service.RegisterForServiceMessages();
                    Console.Error.WriteLine("connected to " + Constants.ENDPOINT_ADDRESS);
                    return service;
                }
                catch (Exception)
                {
                    Console.Error.WriteLine("waiting for the service at " + Constants.ENDPOINT_ADDRESS);
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
