// Stand-in for the photo editor's plug-in, the host program the service's loopback TCP link talks
// to. It listens on 127.0.0.1 on a client/server port pair (23515/23516, or the client port given
// as the first argument and the next one up): it prints each line the service sends on the first
// (command) connection and sends each line of its standard input to the service on the second.
// On each connection it first sends one line, as the plug-in does, since the service waits for a
// first message before it checks that the connection is alive.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lightroom
{
    static class Program
    {
        private static readonly object ConsoleLock = new object();
        private static volatile StreamWriter toService;

        static void Main(string[] args)
        {
            int clientPort = args.Length > 0 ? int.Parse(args[0]) : 23515;
            TcpListener commands = new TcpListener(IPAddress.Loopback, clientPort);
            TcpListener messages = new TcpListener(IPAddress.Loopback, clientPort + 1);
            commands.Start();
            messages.Start();
            Print("listening on 127.0.0.1:" + clientPort + " and :" + (clientPort + 1));

            new Thread(() => Accept(commands, false)) { IsBackground = true }.Start();
            new Thread(() => Accept(messages, true)) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                StreamWriter writer = toService;
                if (writer == null)
                {
                    Print("not connected: " + line);
                    continue;
                }
                try
                {
                    writer.Write(line + "\n");
                }
                catch (IOException)
                {
                    Print("not connected: " + line);
                }
            }
            // With no more input the stand-in goes on serving until it is stopped.
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Accept(TcpListener listener, bool sendsToService)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, sendsToService)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client, bool sendsToService)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamWriter writer = new StreamWriter(stream) { AutoFlush = true };
                writer.Write("{\"method\":\"Connected\"}\n");
                if (sendsToService) toService = writer;
                Print((sendsToService ? "server" : "client") + " connection from the service");

                StreamReader reader = new StreamReader(stream);
                string line;
                try
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (!sendsToService && line.Length > 0) Print(line);
                    }
                }
                catch (IOException) { }

                if (toService == writer) toService = null;
                Print((sendsToService ? "server" : "client") + " connection closed");
            }
        }

        private static void Print(string line)
        {
            lock (ConsoleLock)
            {
                Console.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}
