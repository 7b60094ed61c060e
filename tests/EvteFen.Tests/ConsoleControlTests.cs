/*
 * Sends console key and dial events through the Rig as MIDI byte triples and checks the JSON lines
 * the service passes to the plug-in and the shortcut commands it passes to the config app. Each
 * test first sets dial settings or registry keys, then links both peers and takes a mark. It then
 * waits for the last expected line and compares everything printed since the mark. This checks the
 * order of the lines and also that nothing extra was sent. FN_DOWN and FN_UP bracket the events
 * that should take their Fn mapping.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace EvteFen.Tests
{
    /// <summary>
    /// Console messages in through the console stand-in, the plug-in's and the config app's lines
    /// out through theirs. Status bytes: B0 for a dial, 90 for a press, 80 for a release; the
    /// third byte of a dial is 01 up, 7F down, 40 pressed, 41 a crop step.
    /// </summary>
    public class ConsoleControlTests
    {
        /// <summary>
        /// Fn press and release; events sent between these two triples are read with their Fn
        /// mapping, as the expected lists below show.
        /// </summary>
        private const string FN_DOWN = "90 6E 7F", FN_UP = "80 6E 00";

        /// <summary>
        /// The value is written as a quoted string: Step("StepUp","Exposure",5) gives
        /// {"method":"StepUp","property":"Exposure","value":"5"}.
        /// </summary>
        private static string Step(string method, string property, int value)
        {
            return "{\"method\":\"" + method + "\",\"property\":\"" + property + "\",\"value\":\"" + value + "\"}";
        }

        /// <summary>
        /// The line the config app receives for a shortcut: a LightroomKeyboardShortcut command
        /// with the shortcut name as data.
        /// </summary>
        private static string Shortcut(string data)
        {
            return "{\"command\":\"LightroomKeyboardShortcut\",\"data\":\"" + data + "\"}";
        }

        [Fact]
        public void DialsSendStepsToThePlugin()
        {
            using (Rig rig = new Rig())
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark;

                // A third byte of 01 turns up and gives StepUp; 7F on the next dial turns down and
                // gives StepDown, each with a step of 1 for a single turn.
                Assert.True(rig.Press("B0 21 01"));
                p = plugin.WaitFor(Step("StepUp", "Exposure", 1), p);
                Assert.True(rig.Press("B0 01 7F"));
                plugin.WaitFor(Step("StepDown", "HueAdjustmentRed", 1), p);
            }
        }

        [Fact]
        public void FastTurnsAccelerateAsTheDialSettingsSayAndASlowTurnStartsAgain()
        {
            // Ring buffers of 4 for dials and 8 for scrolls, which the expected steps of 5 and 3
            // below depend on.
            using (Rig rig = new Rig(dialSettings: Rig.DialSettings(ringBufferSizeDials: 4, ringBufferSizeScrolls: 8)))
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark;

                // Per the expected list, the first two turns of a quick run step by 1 and the
                // third and fourth by 5.
                Assert.True(rig.Press("B0 21 01", "B0 21 01", "B0 21 01", "B0 21 01"));
                // The pause breaks the run, so the next turn goes out at 1 again.
                Thread.Sleep(300);
                Assert.True(rig.Press("B0 21 01"));
                Assert.True(rig.Press("B0 01 01", "B0 01 01", "B0 01 01"));
                // Waits for the third hue step, value 3, before comparing the whole list.
                plugin.WaitFor("HueAdjustmentRed\",\"value\":\"3\"", p);

                // The hue dial follows the same pattern with its own value: 1, 1, then 3.
                Assert.Equal(new[]
                {
                    Step("StepUp", "Exposure", 1), Step("StepUp", "Exposure", 1), Step("StepUp", "Exposure", 5), Step("StepUp", "Exposure", 5),
                    Step("StepUp", "Exposure", 1),
                    Step("StepUp", "HueAdjustmentRed", 1), Step("StepUp", "HueAdjustmentRed", 1), Step("StepUp", "HueAdjustmentRed", 3)
                }, plugin.Since(p));
            }
        }

        [Fact]
        public void WithOnlyDialAccelerationOnEveryOtherColourDialAndKnobEventIsDropped()
        {
            // Scroll acceleration off, dial acceleration on with the default settings.
            using (Rig rig = new Rig(dialSettings: Rig.DialSettings(accelerateScrolls: false)))
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark;

                Assert.True(rig.Press("B0 01 01", "B0 01 01", "B0 01 01", "B0 01 01"));
                Assert.True(rig.Press("B0 26 01", "B0 26 01", "B0 26 01", "B0 26 01"));
                Assert.True(rig.Press("B0 21 01", "B0 21 01"));
                Assert.True(rig.Press("B0 30 41", "B0 30 41"));
                Assert.True(rig.Press("90 5B 7F", "80 5B 00"));
                // The Pick release at the end marks the end of the run: once its line is there,
                // every earlier line is there too.
                plugin.WaitFor("\"property\":\"Pick\"", p);

                var lines = plugin.Since(p);
                // Four turns on 01 and four on 26 give two lines each, while two Exposure turns
                // and two crop steps also give two each, so only the first two controls lose
                // events.
                Assert.Equal(2, lines.Count(l => l.Contains("HueAdjustmentRed")));
                Assert.Equal(2, lines.Count(l => l.Contains("Temperature")));
                Assert.Equal(2, lines.Count(l => l.Contains("Exposure")));
                Assert.Equal(2, lines.Count(l => l.Contains("CheckCropMode")));
            }
        }

        [Fact]
        public void WithOnlyScrollAccelerationOnEveryOtherToneDialEventIsDropped()
        {
            // Dial acceleration off, scroll acceleration on.
            using (Rig rig = new Rig(dialSettings: Rig.DialSettings(accelerateDials: false)))
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark;

                Assert.True(rig.Press("B0 21 01", "B0 21 01", "B0 21 01", "B0 21 01"));
                Assert.True(rig.Press("B0 01 01", "B0 01 01"));
                // The inner wait returns the position after the first HueAdjustmentRed line and
                // the outer one starts there, so this waits for the second.
                plugin.WaitFor("HueAdjustmentRed", plugin.WaitFor("HueAdjustmentRed", p));

                var lines = plugin.Since(p);
                // Now the four Exposure turns give two lines, while the two hue turns keep both.
                Assert.Equal(2, lines.Count(l => l.Contains("Exposure")));
                Assert.Equal(2, lines.Count(l => l.Contains("HueAdjustmentRed")));
            }
        }

        [Fact]
        public void TheCropDialTurnsSixteenStepsOrOneWithFnAndItsCropStepsCheckTheCropMode()
        {
            // Both kinds of acceleration are off, so the step sizes come from the crop dial's own
            // handling.
            using (Rig rig = new Rig(dialSettings: Rig.DialSettings(accelerateDials: false, accelerateScrolls: false)))
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark;

                // Per the expected list, the two plain turns step straightenAngle by 1 and then
                // 16, and the turn with Fn held steps by 1.
                Assert.True(rig.Press("B0 30 01", "B0 30 01", FN_DOWN, "B0 30 01", FN_UP));
                // A crop step (third byte 41) sends CheckCropMode with no value; with Fn held, the
                // same step adds the value ResetCrop.
                Assert.True(rig.Press("B0 30 41", FN_DOWN, "B0 30 41", FN_UP));
                plugin.WaitFor("ResetCrop", p);

                Assert.Equal(new[]
                {
                    Step("StepUp", "straightenAngle", 1), Step("StepUp", "straightenAngle", 16), Step("StepUp", "straightenAngle", 1),
                    "{\"method\":\"CheckCropMode\",\"property\":\"straightenAngle\"}",
                    "{\"method\":\"CheckCropMode\",\"property\":\"straightenAngle\",\"value\":\"ResetCrop\"}"
                }, plugin.Since(p));
            }
        }

        [Fact]
        public void FnChangesWhatTheScrollAndTheKnobsDo()
        {
            using (Rig rig = new Rig())
            {
                // C1 set to Exposure normally and to Contrast under Fn.
                rig.SetConfiguration("ButtonC1", "Method=Exposure", "Value=");
                rig.SetConfiguration("ButtonC1Fn", "Method=Contrast", "Value=");
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark, a = app.Mark;

                // Control 2F follows the C1 keys; 2D steps Clarity without Fn and
                // LuminanceSmoothing with it, though no registry key here names them.
                Assert.True(rig.Press("B0 2F 01", FN_DOWN, "B0 2F 01", FN_UP));
                Assert.True(rig.Press("B0 2D 01", FN_DOWN, "B0 2D 01", FN_UP));
                plugin.WaitFor("LuminanceSmoothing", p);
                Assert.Equal(new[]
                {
                    Step("StepUp", "Exposure", 1), Step("StepUp", "Contrast", 1),
                    Step("StepUp", "Clarity", 1), Step("StepUp", "LuminanceSmoothing", 1)
                }, plugin.Since(p));

                // A third byte of 40 is a dial press; with Fn held, 26 and 27 both send autoWB,
                // and the second wait starts after the first, so two separate messages are needed.
                Assert.True(rig.Press(FN_DOWN, "80 26 40", FN_UP));
                a = app.WaitFor(Shortcut("autoWB"), a);
                Assert.True(rig.Press(FN_DOWN, "80 27 40", FN_UP));
                app.WaitFor(Shortcut("autoWB"), a);
            }
        }

        [Fact]
        public void KeypadKeysSendTheirPropertyOnReleaseWithTheirFnValues()
        {
            using (Rig rig = new Rig())
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark;

                // Each key goes out only after its release, and the Fn round gives the alternate
                // value: Pick 0 then 1, Copy empty then virtual, Undo empty then All, Rating 3
                // then Selection 3.
                Assert.True(rig.Press("90 5B 7F", "80 5B 00", FN_DOWN, "90 5B 7F", "80 5B 00", FN_UP));
                Assert.True(rig.Press("90 5C 7F", "80 5C 00", FN_DOWN, "90 5C 7F", "80 5C 00", FN_UP));
                Assert.True(rig.Press("90 5F 7F", "80 5F 00", FN_DOWN, "90 5F 7F", "80 5F 00", FN_UP));
                Assert.True(rig.Press("90 44 7F", "80 44 00", FN_DOWN, "90 44 7F", "80 44 00", FN_UP));
                // Key 66 gets no Fn round; its Before line is the one awaited.
                Assert.True(rig.Press("90 66 7F", "80 66 00"));
                plugin.WaitFor("Before", p);

                Assert.Equal(new[]
                {
                    "{\"method\":\"Control\",\"property\":\"Pick\",\"value\":\"0\"}",
                    "{\"method\":\"Control\",\"property\":\"Pick\",\"value\":\"1\"}",
                    "{\"method\":\"Control\",\"property\":\"Copy\",\"value\":\"\"}",
                    "{\"method\":\"Control\",\"property\":\"Copy\",\"value\":\"virtual\"}",
                    "{\"method\":\"Control\",\"property\":\"Undo\",\"value\":\"\"}",
                    "{\"method\":\"Control\",\"property\":\"Undo\",\"value\":\"All\"}",
                    "{\"method\":\"Control\",\"property\":\"Rating\",\"value\":\"3\"}",
                    "{\"method\":\"Control\",\"property\":\"Selection\",\"value\":\"3\"}",
                    "{\"method\":\"Control\",\"property\":\"Before\",\"value\":\"0\"}"
                }, plugin.Since(p));
            }
        }

        [Fact]
        public void ArrowsGoOutOnPressOnlyWhileTheConfigAppRuns()
        {
            using (Rig rig = new Rig())
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark;

                Assert.True(rig.Press("90 4E 7F", "80 4E 00", FN_DOWN, "90 4F 7F", "80 4F 00", FN_UP));
                // p now points past the Select line, so Since(p - 2) is exactly the last two
                // lines.
                p = plugin.WaitFor("Select", p);
                Assert.Equal(new[]
                {
                    "{\"method\":\"Control\",\"property\":\"ArrowLeft\"}",
                    "{\"method\":\"Control\",\"property\":\"ArrowRight\",\"value\":\"Select\"}"
                }, plugin.Since(p - 2));

                // Disposing the app peer ends the config app; the same arrow press then gives a
                // Control Unknown line and no ArrowLeft.
                app.Dispose();
                Assert.True(rig.Press("90 4E 7F"));
                plugin.WaitFor("{\"method\":\"Control\",\"property\":\"Unknown\"}", p);
                Assert.DoesNotContain(plugin.Since(p), l => l.Contains("ArrowLeft"));
            }
        }

        [Fact]
        public void ShortcutKeysGoToTheConfigApp()
        {
            using (Rig rig = new Rig())
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                int a = app.Mark;

                // With Fn held, keys 4C, 4D and 5E give filterAll, filterNone and radialFilter; 58
                // gives nextMod plainly and prevMod with Fn.
                Assert.True(rig.Press(FN_DOWN, "90 4C 7F", "80 4C 00", "90 4D 7F", "80 4D 00", "90 5E 7F", "80 5E 00", FN_UP));
                Assert.True(rig.Press("90 58 7F", "80 58 00", FN_DOWN, "90 58 7F", "80 58 00", FN_UP));
                app.WaitFor(Shortcut("prevMod"), a);

                // An exact match: shortcuts sent to the config app bring no ZalbevanButtonPressed
                // lines with them.
                Assert.Equal(new[] { Shortcut("filterAll"), Shortcut("filterNone"), Shortcut("radialFilter"), Shortcut("nextMod"), Shortcut("prevMod") },
                    app.Since(a));
            }
        }

        [Fact]
        public void CustomKeysRouteByTheirRegistryTarget()
        {
            using (Rig rig = new Rig())
            {
                // Target picks the receiver: Export with Lightroom goes to the plug-in, while
                // Script with Lightroom and a shortcut with OS both go to the config app.
                rig.SetConfiguration("ButtonC2", "Method=Export", "Target=Lightroom", "Value=JPEG full size");
                rig.SetConfiguration("ButtonC2Fn", "Method=Script", "Target=Lightroom", "Value=cycleInfoMode");
                rig.SetConfiguration("ButtonC3", "Method=LightroomKeyboardShortcut", "Target=OS", "Value=autoTone");
                rig.SetConfiguration("ButtonC3Fn", "Method=Pick", "Target=Nowhere", "Value=");
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark, a = app.Mark;

                Assert.True(rig.Press("90 67 7F", "80 67 00", FN_DOWN, "90 67 7F", "80 67 00", FN_UP));
                Assert.True(rig.Press("90 68 7F", "80 68 00", FN_DOWN, "90 68 7F", "80 68 00", FN_UP));
                Assert.True(rig.Press("90 5B 7F", "80 5B 00"));
                plugin.WaitFor("Pick", p);

                // Only Export and the plain Pick from 5B reach the plug-in; the C3 Fn entry with
                // Target Nowhere sends nothing.
                Assert.Equal(new[] { "{\"method\":\"Control\",\"property\":\"Export\",\"value\":\"JPEG full size\"}", "{\"method\":\"Control\",\"property\":\"Pick\",\"value\":\"0\"}" },
                    plugin.Since(p));
                // The filter drops the ZalbevanButtonPressed copies the app gets of plug-in
                // messages, leaving the two shortcuts in press order.
                Assert.Equal(new[] { Shortcut("cycleInfoMode"), Shortcut("autoTone") },
                    app.Since(a).Where(l => l.Contains("LightroomKeyboardShortcut\",\"data\":\"") && !l.Contains("ZalbevanButtonPressed")));
            }
        }

        [Fact]
        public void ACustomKeyIsReadOnlyWithAllItsValues()
        {
            using (Rig rig = new Rig())
            {
                // C2 has no Value entry and C3 has all three, and only C3 sends anything.
                rig.SetConfiguration("ButtonC2", "Method=Pick", "Target=Lightroom");
                rig.SetConfiguration("ButtonC3", "Method=Pick", "Target=Lightroom", "Value=");
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark;

                Assert.True(rig.Press("90 67 7F", "80 67 00", "90 68 7F", "80 68 00"));
                plugin.WaitFor("Pick", p);

                // The single Pick line is C3's, with the same text a plain 5B press gives
                // elsewhere.
                Assert.Equal(new[] { "{\"method\":\"Control\",\"property\":\"Pick\",\"value\":\"0\"}" }, plugin.Since(p));
            }
        }

        [Fact]
        public void APresetKeySendsItsNumberAndTheUuidStoredForIt()
        {
            using (Rig rig = new Rig())
            {
                // The Fn variant is stored under its own key with the Fn suffix.
                rig.SetConfiguration("ButtonPreset3", "Name=Warm", "Uuid=4F1A-warm");
                rig.SetConfiguration("ButtonPreset3Fn", "Name=Cool", "Uuid=77B0-cool");
                rig.StartLinked(out Peer plugin, out Peer app);
                int p = plugin.Mark;

                Assert.True(rig.Press("90 52 7F", "80 52 00", FN_DOWN, "90 52 7F", "80 52 00", FN_UP));
                // Preset 4 has no uuid configured: only its number goes out.
                Assert.True(rig.Press("90 53 7F", "80 53 00"));
                // The closing quote in the pattern makes it match only a value of exactly 4, not
                // 34F1A-warm.
                plugin.WaitFor("\"value\":\"4\"", p);

                // The value is the preset number with the uuid appended directly: 3 and 4F1A-warm
                // give 34F1A-warm.
                Assert.Equal(new[] { "{\"method\":\"Preset\",\"value\":\"34F1A-warm\"}", "{\"method\":\"Preset\",\"value\":\"377B0-cool\"}", "{\"method\":\"Preset\",\"value\":\"4\"}" },
                    plugin.Since(p));
            }
        }

        [Fact]
        public void AShortFnTapShowsTheEditorButAHoldOrAnotherKeyBetweenDoesNot()
        {
            const string SHOW = "{\"command\":\"ShowLightroom\",\"data\":\"ShowLightroom\"}";
            using (Rig rig = new Rig())
            {
                rig.StartLinked(out Peer plugin, out Peer app);
                int a = app.Mark;

                // A 100 ms tap with nothing between the two triples sends ShowLightroom.
                Assert.True(rig.Press(FN_DOWN));
                Thread.Sleep(100);
                Assert.True(rig.Press(FN_UP));
                a = app.WaitFor(SHOW, a);

                Assert.True(rig.Press(FN_DOWN));
                // A 600 ms hold sends nothing, and neither does a short tap with key 5B pressed
                // during it.
                Thread.Sleep(600);
                Assert.True(rig.Press(FN_UP));
                Assert.True(rig.Press(FN_DOWN, "90 5B 7F", "80 5B 00"));
                Thread.Sleep(100);
                Assert.True(rig.Press(FN_UP));
                // The config app hears of each message sent to the plug-in.
                Assert.True(rig.Press("90 5C 7F", "80 5C 00"));
                plugin.WaitFor("Copy");
                // Two ZalbevanButtonPressed lines after a, for the Pick and the Copy, mean both Fn
                // releases are already behind in the app's output.
                app.WaitFor("ZalbevanButtonPressed", app.WaitFor("ZalbevanButtonPressed", a));

                Assert.DoesNotContain(SHOW, app.Since(a));
            }
        }
    }
}
