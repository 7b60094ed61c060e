/*
 * Checks that ZalbevanMessage turns a button event into the plug-in's JSON line, and that its
 * lightroomControlTypes table holds only defined ELoupeButtons keys.
 */
using System;
using System.Linq;
using TellaTra.MidiIO.Definitions;
using Xunit;

namespace EvteFen.Tests
{
    public class ZalbevanMessageTests
    {
        [Fact]
        public void DialEventGivesThePluginsJson()
        {
            ZalbevanMessage message = new ZalbevanMessage(ELoupeButtons.ButtonExposure, ELoupeMessageType.ControlChange,
                ELoupeActionType.EButtonDown, 1000, false, DialController.Instance);

            Assert.Equal("{\"method\":\"StepUp\",\"property\":\"Exposure\",\"value\":\"1\"}\n", message.ToJson());
        }

        [Fact]
        public void EveryControlHasOneEntryInTheControlTypes()
        {
            // A repeated key would make the class fail to load.
            Assert.Equal(ZalbevanMessage.lightroomControlTypes.Count, ZalbevanMessage.lightroomControlTypes.Keys.Distinct().Count());
            // Enum.IsDefined fails for any key that is not a named ELoupeButtons member.
            Assert.All(ZalbevanMessage.lightroomControlTypes.Keys, button => Assert.True(Enum.IsDefined(typeof(ELoupeButtons), button)));
        }
    }
}
