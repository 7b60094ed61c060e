using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace EvteFen.Tests
{
    public class PluginLinkTests
    {
        [Fact]
        public void TheLinkSetsUpTheConsolePingsAndComesBackAfterThePluginRestarts()
        {
            using (Rig rig = new Rig())
            {
                Peer plugin = rig.StartPlugin();
                Peer app = rig.StartConfigApp();
                rig.StartService();

                int p = plugin.WaitFor("{\"method\":\"None\",\"property\":\"PingEvent\"}");
                p = plugin.WaitFor("{\"method\":\"Reset\",\"property\":\"Unknown\"}", p);
                int a = app.WaitFor("{\"command\":\"ZalbevanConnectionStatus\",\"data\":\"LightroomConnected\"}");
                rig.WaitForConsoleOutput(0, "B1 68 31", "B1 40 01");
                // The plug-in's first line on the second connection goes on to the config app.
                app.WaitFor("{\"method\":\"Connected\"}");
                plugin.WaitFor("PingEvent", p, 15);

                plugin.Dispose();
                a = app.WaitFor("{\"command\":\"ZalbevanConnectionStatus\",\"data\":\"LightroomDisconnected\"}", a);

                plugin = rig.StartPlugin();
                plugin.WaitFor("\"method\":\"Reset\"");
                app.WaitFor("LightroomConnected", a);
                plugin.Send("{\"propertyName\":\"ExportPresets\",\"items\":[]}");
                app.WaitFor("{\"propertyName\":\"ExportPresets\",\"items\":[]}", a);
            }
        }

        [Fact]
        public void WithoutTheEditorsPortsInTheTcpTableTheClientTriesTheNextKnownPort()
        {
            // The test host is not named Lightroom, so its ports are not in the list the service
            // builds from the TCP table.
            using (Rig rig = new Rig())
            using (FakePlugin plugin = new FakePlugin(23517))
            {
                rig.StartService();
                plugin.WaitForLine("{\"method\":\"None\",\"property\":\"PingEvent\"}");
                plugin.WaitForLine("{\"method\":\"Reset\",\"property\":\"Unknown\"}");
                Assert.Equal(2, plugin.Connections);
            }
        }

        /// <summary>
        /// A plug-in on a port pair in the test host itself: it greets each connection and keeps
        /// the lines of the first.
        /// </summary>
        private sealed class FakePlugin : IDisposable
        {
            private readonly List<TcpListener> iListeners = new List<TcpListener>();
            private readonly List<string> iLines = new List<string>();
            private int iConnections;

            public FakePlugin(int clientPort)
            {
                foreach (int port in new[] { clientPort, clientPort + 1 })
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                    listener.Start();
                    iListeners.Add(listener);
                    bool keepLines = port == clientPort;
                    new Thread(() => Serve(listener, keepLines)) { IsBackground = true }.Start();
                }
            }

            public int Connections => iConnections;

            public void WaitForLine(string line)
            {
                DateTime end = DateTime.Now.AddSeconds(20);
                lock (iLines)
                    while (!iLines.Contains(line))
                    {
                        if (DateTime.Now > end) throw new TimeoutException("no " + line + " in:\n" + string.Join("\n", iLines));
                        Monitor.Wait(iLines, 200);
                    }
            }

            public void Dispose()
            {
                foreach (TcpListener listener in iListeners)
                    listener.Stop();
            }

            private void Serve(TcpListener listener, bool keepLines)
            {
                try
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Interlocked.Increment(ref iConnections);
                    StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                    writer.Write("{\"method\":\"Connected\"}\n");
                    StreamReader reader = new StreamReader(client.GetStream());
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        if (keepLines)
                            lock (iLines)
                            {
                                iLines.Add(line);
                                Monitor.PulseAll(iLines);
                            }
                }
                catch (Exception) { }
            }
        }
    }
}
