/*
 * Checks that the service follows the console being plugged and unplugged, starting and stopping
 * MIDI and the plug-in link, and that it shuts down on TERM. The first two tests start the peers
 * and the service in different orders and switch the console through the Rig. The last calls the
 * private CreateDynamicLightroomPortList on the LRSocketManager singleton through reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace EvteFen.Tests
{
    public class ConsolePluggingTests
    {
        [Fact]
        public void PluggingTheConsoleInStartsMidiAndTheLinkAndUnpluggingStopsThem()
        {
            using (Rig rig = new Rig(pluggedIn: false))
            {
                Peer plugin = rig.StartPlugin();
                Peer app = rig.StartConfigApp();
                Peer service = rig.StartService();
                app.WaitFor("connected to");
                // While the console is unplugged, Press returns false.
                Assert.False(rig.Press("B0 21 01"));

                rig.PlugIn();
                // Plugging in tells the app ZalbevanConnected and sends the plug-in a Reset before
                // the first turn goes through.
                int a = app.WaitFor("ZalbevanConnected");
                int p = plugin.WaitFor("\"method\":\"Reset\"");
                Assert.True(rig.Press("B0 21 01"));
                p = plugin.WaitFor("{\"method\":\"StepUp\",\"property\":\"Exposure\",\"value\":\"1\"}", p);

                rig.Unplug();
                app.WaitFor("ZalbevanDisconnected", a);
                // Both waits start at p, so the client and server closes may come in either order.
                plugin.WaitFor("client connection closed", p);
                p = plugin.WaitFor("server connection closed", p);
                Assert.False(rig.Press("B0 21 01"));

                rig.PlugIn();
                p = plugin.WaitFor("\"method\":\"Reset\"", p);
                Assert.True(rig.Press("B0 21 7F"));
                p = plugin.WaitFor("{\"method\":\"StepDown\",\"property\":\"Exposure\",\"value\":\"1\"}", p);

                // On TERM the process must exit within the wait and close both plug-in
                // connections, after which presses are refused.
                service.Signal("TERM");
                Assert.True(service.WaitForExit(30));
                plugin.WaitFor("client connection closed", p);
                plugin.WaitFor("server connection closed", p);
                Assert.False(rig.Press("B0 21 01"));
            }
        }

        [Fact]
        public void AnUnplugWithNoLinkUnderWayHoldsUpNeitherTheNextLinkNorTheStop()
        {
            using (Rig rig = new Rig())
            {
                // The console is listed but has no MIDI port yet, so the service starts no link.
                File.WriteAllText(Path.Combine(rig.State, "midi-ports"), "");
                Peer app = rig.StartConfigApp();
                Peer service = rig.StartService();
                app.WaitFor("connected to");

                // The unplug comes with no link started; ZalbevanDisconnected must still arrive,
                // and after the port file names a port the next plug-in gives ZalbevanConnected.
                rig.Unplug();
                int a = app.WaitFor("ZalbevanDisconnected");
                File.WriteAllText(Path.Combine(rig.State, "midi-ports"), "Zalbevan\n");
                rig.PlugIn();
                app.WaitFor("ZalbevanConnected", a);
                // The editor comes after the console: the service goes on looking for it.
                Peer plugin = rig.StartPlugin();
                plugin.WaitFor("\"method\":\"Reset\"");

                // The service must still stop in time after an unplug that had no link.
                service.Signal("TERM");
                Assert.True(service.WaitForExit(30));
            }
        }

        [Fact]
        public void ThePortListComesFromTheTcpTableWhenTheEditorListensOnAKnownPort()
        {
            // A private instance method, so it is fetched with NonPublic and Instance and invoked
            // on the singleton with a socket type.
            MethodInfo portList = typeof(LRSocketManager).GetMethod("CreateDynamicLightroomPortList", BindingFlags.NonPublic | BindingFlags.Instance);
            // Something listening on one of the known ports that is not the plug-in.
            TcpListener notTheEditor = new TcpListener(IPAddress.Loopback, 23529);
            notTheEditor.Start();
            try
            {
                // Only the test host listens on a known pair: every known port is tried.
                Assert.Equal(new List<int> { 23515, 23517, 23519, 23529, 23549 }, portList.Invoke(LRSocketManager.Instance, new object[] { LRSocket.SOCKET_TYPE.CLIENT }));

                using (Rig rig = new Rig())
                {
                    // With the plug-in listening on 23519, the client list narrows to it and the
                    // server list to 23520.
                    rig.StartPlugin(23519);
                    Assert.Equal(new List<int> { 23519 }, portList.Invoke(LRSocketManager.Instance, new object[] { LRSocket.SOCKET_TYPE.CLIENT }));
                    Assert.Equal(new List<int> { 23520 }, portList.Invoke(LRSocketManager.Instance, new object[] { LRSocket.SOCKET_TYPE.SERVER }));
                }
            }
            finally
            {
                // In finally, so the port is freed even when an assertion fails.
                notTheEditor.Stop();
            }
        }
    }
}
