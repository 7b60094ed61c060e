/*
 * Drives the service through the config app's pipe commands and checks what the plug-in peer and
 * the config app peer print in return. Most tests start a Rig, link both peers with StartLinked,
 * read a peer's Mark and wait from that mark, so each check sees only lines printed after the step
 * under test. The value a WaitFor returns becomes the start of the next wait, which makes the
 * expected lines ordered. SendAndWait follows a command that has no reply with a Ping, so the
 * command has been handled before the test presses console keys.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace EvteFen.Tests
{
    /// <summary>
    /// The config app's commands over the pipe, sent by the config-app stand-in.
    /// </summary>
    public class ConfigAppTests
    {
        /// <summary>
        /// Plain concatenation with no escaping, so command and data must not hold quotes or
        /// backslashes; Command("Ping") gives {"command":"Ping","data":""}, the same line the tests
        /// wait for as the Ping answer.
        /// </summary>
        private static string Command(string command, string data = "")
        {
            return "{\"command\":\"" + command + "\",\"data\":\"" + data + "\"}";
        }

        /// <summary>
        /// Sends a command that has no answer, then a Ping, and waits for the Ping's answer: the
        /// service takes the config app's messages one after another, so the command is done.
        /// </summary>
        private static void SendAndWait(Peer app, string command, string data = "")
        {
            // The mark is taken before sending, so an older Ping answer already in the app's
            // output cannot satisfy the wait.
            int a = app.Mark;
            app.Send(Command(command, data));
            app.Send(Command("Ping"));
            app.WaitFor(Command("Ping"), a);
        }

        [Fact]
        public void AStopRightAfterTheStartStillClosesThePipe()
        {
            // Uses the singleton directly, with no Rig: Stop called right after Start must still
            // close the pipe, or a config app started a second later would connect.
            AppMessageService.Instance.Start();
            AppMessageService.Instance.Stop();
            Thread.Sleep(1000);
            using (Peer app = new Peer(Path.Combine(Rig.Bin, "Zalbevan"), ""))
            {
                app.WaitFor("net.pipe://");
                // The first line the app prints must be the waiting message; a "connected to" line
                // here would mean the pipe outlived Stop.
                Assert.StartsWith("waiting for the service", app.Since(0)[0]);
            }
        }

        [Fact]
        public void GetPresetsAndGetExportsAskThePluginAndItsAnswerComesBack()
        {
            using (Rig rig = new Rig())
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                // Both marks are taken before any command, so the waits cover only this test's
                // output.
                int p = plugin.Mark, a = app.Mark;

                app.Send(Command("GetPresets"));
                // The next wait starts where this one ended, so the ExportPresets request has to
                // follow the AllPresets one.
                p = plugin.WaitFor("{\"method\":\"Get\",\"property\":\"AllPresets\"}", p);
                app.Send(Command("GetExports"));
                plugin.WaitFor("{\"method\":\"Get\",\"property\":\"ExportPresets\"}", p);

                const string answer = "{\"propertyName\":\"AllPresets\",\"items\":[{\"name\":\"Color\",\"presets\":[{\"name\":\"Warm\",\"uuid\":\"4F1A\"}]}]}";
                // The plug-in's answer reaches the config app unchanged, as the exact line
                // awaited.
                plugin.Send(answer);
                app.WaitFor(answer, a);
            }
        }

        [Fact]
        public void UserIdReadsThatUsersConfigurationAndAnInvalidSidKeepsThePreviousUser()
        {
            // A SID other than the Rig's own user, whose registry branch holds a different
            // ButtonPreset1.
            const string other = "S-1-5-21-1000-2000-3000-1002";
            using (Rig rig = new Rig())
            {
                rig.SetConfiguration("ButtonPreset1", "Name=Mine", "Uuid=mine");
                rig.SetKey(@"HKEY_USERS\" + other + @"\Software\Zalbevan\Configuration\ButtonPreset1", "Name=Theirs", "Uuid=theirs");
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark;

                // With the starting user, the preset key sends its number 1 followed by the uuid
                // "mine".
                Assert.True(rig.Press("80 50 00"));
                p = plugin.WaitFor("{\"method\":\"Preset\",\"value\":\"1mine\"}", p);
                // After UserID, the same key reads the other user's configuration, so the value
                // becomes 1theirs.
                SendAndWait(app, "UserID", other);
                Assert.True(rig.Press("80 50 00"));
                p = plugin.WaitFor("{\"method\":\"Preset\",\"value\":\"1theirs\"}", p);

                // A SID that does not parse leaves the user unchanged: the press still gives
                // 1theirs, not 1mine.
                SendAndWait(app, "UserID", "not a SID");
                Assert.True(rig.Press("80 50 00"));
                plugin.WaitFor("{\"method\":\"Preset\",\"value\":\"1theirs\"}", p);
            }
        }

        [Fact]
        public void RegistryUpdateReadsTheConfigurationAgain()
        {
            using (Rig rig = new Rig())
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark;

                // Written after the service has loaded its configuration, so the press sends only
                // the number 2 with no uuid.
                rig.SetConfiguration("ButtonPreset2", "Name=Added", "Uuid=added");
                Assert.True(rig.Press("80 51 00"));
                p = plugin.WaitFor("{\"method\":\"Preset\",\"value\":\"2\"}", p);

                // RegistryUpdate reloads the configuration, and the same key now appends the uuid.
                SendAndWait(app, "RegistryUpdate");
                Assert.True(rig.Press("80 51 00"));
                plugin.WaitFor("{\"method\":\"Preset\",\"value\":\"2added\"}", p);
            }
        }

        [Fact]
        public void DialControlReadsTheDialSettingsAgain()
        {
            using (Rig rig = new Rig())
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark;

                // Three quick turns with the default dial settings; the test waits for a step of 2
                // among them.
                Assert.True(rig.Press("B0 21 01", "B0 21 01", "B0 21 01"));
                p = plugin.WaitFor("{\"method\":\"StepUp\",\"property\":\"Exposure\",\"value\":\"2\"}", p);

                // Settings with a dial ring buffer of 4 apply only after DialControl; the same
                // three turns must then reach a step of 5.
                rig.SetKey(@"HKEY_USERS\" + Rig.Sid + @"\Software\Zalbevan", Rig.DialSettings(ringBufferSizeDials: 4));
                SendAndWait(app, "DialControl");
                Thread.Sleep(200);
                Assert.True(rig.Press("B0 21 01", "B0 21 01", "B0 21 01"));
                plugin.WaitFor("{\"method\":\"StepUp\",\"property\":\"Exposure\",\"value\":\"5\"}", p);
            }
        }

        [Fact]
        public void SpeedCommandsSendThePassKeyAndTheSpeedToTheConsole()
        {
            using (Rig rig = new Rig())
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                // The console output length before the commands; both waits start from it, so the
                // second expects the first pair of triples still followed by the second.
                int sent = rig.ConsoleOutput.Length;

                app.Send(Command("SetDoubleSpeed"));
                rig.WaitForConsoleOutput(sent, "B1 68 31", "B1 40 05");
                app.Send(Command("SetNormalSpeed"));
                rig.WaitForConsoleOutput(sent, "B1 68 31", "B1 40 05", "B1 68 31", "B1 40 06");
            }
        }

        [Fact]
        public void StatusRequestsAreAnsweredAndEmptyOrUnknownCommandsIgnored()
        {
            using (Rig rig = new Rig())
            {
                // The app starts before the service, so it waits first and connects once the pipe
                // appears.
                Peer app = rig.StartConfigApp();
                rig.StartService();
                app.WaitFor("connected to");
                int a = app.Mark;

                app.Send(Command("Ping"));
                a = app.WaitFor(Command("Ping"), a);
                app.Send(Command("SocketStatusRequest"));
                // With no plug-in running, SocketStatusRequest is answered as
                // LightroomDisconnected under the ZalbevanConnectionStatus command.
                a = app.WaitFor(Command("ZalbevanConnectionStatus", "LightroomDisconnected"), a);
                app.Send(Command("ZalbevanConnectionStatus"));
                a = app.WaitFor(Command("ZalbevanConnectionStatus", "ZalbevanConnected"), a);

                // An empty line and an unknown command give no output: Since(a) holds only the
                // Ping answer.
                app.Send("");
                app.Send(Command("NoSuchCommand"));
                app.Send(Command("Ping"));
                app.WaitFor(Command("Ping"), a);
                Assert.Equal(new[] { Command("Ping") }, app.Since(a));

                // Starting the plug-in makes the service push LightroomConnected without a
                // request, and a later SocketStatusRequest reports the same.
                rig.StartPlugin();
                a = app.WaitFor(Command("ZalbevanConnectionStatus", "LightroomConnected"), a);
                app.Send(Command("SocketStatusRequest"));
                app.WaitFor(Command("ZalbevanConnectionStatus", "LightroomConnected"), a);
            }
        }
    }
}
