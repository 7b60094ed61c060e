/*
 * Checks the service's TCP link to a plug-in, with real peer processes started by Rig or with
 * FakePlugin, a listener pair inside the test host. Each test builds a fresh Rig, starts the
 * peers, then waits on their output. The int marks that WaitFor returns make each later wait look
 * only past an earlier match, so the order of the waits is the order of events checked. Disposing
 * the Rig kills every peer it started.
 */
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

                // The plug-in must see a ping first; p marks the line after it, so the Reset below
                // must come after that ping.
                int p = plugin.WaitFor("{\"method\":\"None\",\"property\":\"PingEvent\"}");
                p = plugin.WaitFor("{\"method\":\"Reset\",\"property\":\"Unknown\"}", p);
                // a marks the config app's output after this status, so the later disconnect and
                // reconnect must be new lines.
                int a = app.WaitFor("{\"command\":\"ZalbevanConnectionStatus\",\"data\":\"LightroomConnected\"}");
                // The console's whole output, from its first line, must be exactly these two lines
                // in this order within ten seconds.
                rig.WaitForConsoleOutput(0, "B1 68 31", "B1 40 01");
                // The plug-in's first line on the second connection goes on to the config app.
                app.WaitFor("{\"method\":\"Connected\"}");
                // A second PingEvent past the first one's mark shows that pings repeat; it gets 15
                // s instead of the default 20.
                plugin.WaitFor("PingEvent", p, 15);

                // Peer.Dispose kills the plug-in process; Rig.Dispose later skips it because it
                // has already exited.
                plugin.Dispose();
                a = app.WaitFor("{\"command\":\"ZalbevanConnectionStatus\",\"data\":\"LightroomDisconnected\"}", a);

                // The new plug-in uses the same default port 23515, and its own lines start at 0.
                // So the Reset below can only come from the new connection.
                plugin = rig.StartPlugin();
                plugin.WaitFor("\"method\":\"Reset\"");
                app.WaitFor("LightroomConnected", a);
                // A line given to the plug-in process's input must reach the config app word for
                // word, after mark a.
                plugin.Send("{\"propertyName\":\"ExportPresets\",\"items\":[]}");
                app.WaitFor("{\"propertyName\":\"ExportPresets\",\"items\":[]}", a);
            }
        }

        /// <summary>
        /// Port 23517 is not the default 23515, so the service reaches it only by moving on.
        /// Connections is 2 when both 23517 and 23518 were accepted.
        /// </summary>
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
        /// With greets false, the service gets no line from the plug-in yet still sends Reset. It
        /// must then exit on SIGTERM within 30 s.
        /// </summary>
        [Fact]
        public void TheServiceStopsBeforeThePluginHasSaidAnything()
        {
            using (Rig rig = new Rig())
            using (FakePlugin plugin = new FakePlugin(23515, greets: false))
            {
                Peer service = rig.StartService();
                plugin.WaitForLine("{\"method\":\"Reset\",\"property\":\"Unknown\"}");
                service.Signal("TERM");
                Assert.True(service.WaitForExit(30));
            }
        }

        [Fact]
        public void APluginThatClosesItsConnectionDoesNotKeepTheServiceBusy()
        {
            using (Rig rig = new Rig())
            using (FakePlugin plugin = new FakePlugin(23515, closeAfterGreeting: true))
            {
                Peer service = rig.StartService();
                // Measuring starts after the first accepted connection, which FakePlugin closes
                // right after its greeting, so the 2.5 s come after the close.
                plugin.WaitForConnections(1);
                long before = service.CpuTicks;
                Thread.Sleep(2500);
                // Clock ticks are hundredths of a second: under one second of the 2.5.
                Assert.InRange(service.CpuTicks - before, 0, 100);
            }
        }

        /// <summary>
        /// A plug-in on a port pair in the test host itself: it greets each connection, or says
        /// nothing, and keeps the lines of the first, or closes it after the greeting.
        /// </summary>
        private sealed class FakePlugin : IDisposable
        {
            /// <summary>
            /// Kept so that Dispose can stop both listeners. A stopped listener makes its blocked
            /// AcceptTcpClient throw, and Serve swallows the throw. Each listener accepts one
            /// client, so iConnections reaches 2 at most.
            /// </summary>
            private readonly List<TcpListener> iListeners = new List<TcpListener>();
            private readonly List<string> iLines = new List<string>();
            private int iConnections;

            private readonly bool iGreets;
            private readonly bool iCloseAfterGreeting;

            public FakePlugin(int clientPort, bool greets = true, bool closeAfterGreeting = false)
            {
                iGreets = greets;
                iCloseAfterGreeting = closeAfterGreeting;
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

            public void WaitForConnections(int connections)
            {
                DateTime end = DateTime.Now.AddSeconds(20);
                while (iConnections < connections)
                {
                    if (DateTime.Now > end) throw new TimeoutException(iConnections + " connections");
                    Thread.Sleep(50);
                }
            }

            /// <summary>
            /// Matches whole lines, unlike the substring match in Peer.WaitFor. Monitor.Wait
            /// releases the lock so Serve can add lines, and its 200 ms limit rechecks the 20 s
            /// deadline.
            /// </summary>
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
                    if (iGreets) writer.Write("{\"method\":\"Connected\"}\n");
                    if (iCloseAfterGreeting)
                    {
                        client.Close();
                        return;
                    }
                    StreamReader reader = new StreamReader(client.GetStream());
                    string line;
                    // Reads until the service closes the connection and ReadLine gives null;
                    // errors from a closed socket end the thread through the catch.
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
