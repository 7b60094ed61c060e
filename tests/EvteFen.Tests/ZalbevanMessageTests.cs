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
    }
}
