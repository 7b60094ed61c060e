/*
 * Tests LoupeApplicationMessage on its own: parsing a line into a command and data by whichever
 * field it carries, and writing a message back with ToJson. They also check allowSending, which
 * turns true only once a config app process is running.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using static EvteFen.LoupeApplicationMessage;

namespace EvteFen.Tests
{
    public class LoupeApplicationMessageTests
    {
        [Fact]
        public void PacketsAreParsedByTheFieldTheyCarry()
        {
            LoupeApplicationMessage command = new LoupeApplicationMessage("{\"command\":\"SocketStatusRequest\",\"data\":\"x\"}");
            // The wire name SocketStatusRequest maps to RequestLRSocketStatus, and the data field
            // becomes the data.
            Assert.Equal(EApplicationCommands.RequestLRSocketStatus, command.getCommand());
            Assert.Equal("x", command.getData());

            const string crop = "{\"method\":\"CropModeResponse\",\"propertyName\":\"straightenAngle\",\"value\":\"1\"}";
            // A line whose method is CropModeResponse, or whose propertyName is ExportPresets, is
            // kept whole as the data.
            LoupeApplicationMessage cropMode = new LoupeApplicationMessage(crop);
            Assert.Equal(EApplicationCommands.CropModeResponse, cropMode.getCommand());
            Assert.Equal(crop, cropMode.getData());

            const string presets = "{\"propertyName\":\"ExportPresets\",\"items\":[{\"name\":\"User\",\"presets\":[{\"name\":\"JPEG\",\"uuid\":\"9\"}]}]}";
            LoupeApplicationMessage presetList = new LoupeApplicationMessage(presets);
            Assert.Equal(EApplicationCommands.ExportPresets, presetList.getCommand());
            Assert.Equal(presets, presetList.getData());

            // An unknown command name and a line with none of the fields both give None; the
            // latter's data is an empty string.
            LoupeApplicationMessage unknownCommand = new LoupeApplicationMessage("{\"command\":\"Teleport\",\"data\":\"x\"}");
            Assert.Equal(EApplicationCommands.None, unknownCommand.getCommand());

            LoupeApplicationMessage unrecognised = new LoupeApplicationMessage("{\"value\":\"1\"}");
            Assert.Equal(EApplicationCommands.None, unrecognised.getCommand());
            Assert.Equal("", unrecognised.getData());
        }

        [Fact]
        public void ToJsonWritesTheWireNamesAndNothingForAMessageItCannotWrite()
        {
            // ToJson writes the wire name, not the enum name, and ends the line with a newline.
            Assert.Equal("{\"command\":\"SocketStatusRequest\",\"data\":\"LightroomConnected\"}\n",
                new LoupeApplicationMessage(EApplicationCommands.RequestLRSocketStatus, EApplicationMessages.LightroomConnected).ToJson());
            Assert.Equal("", new LoupeApplicationMessage(EApplicationCommands.None).ToJson());
            // A reply kept whole is written with its quotes escaped, so the receiver can read it.
            Assert.Equal("{\"command\":\"CropModeResponse\",\"data\":\"{\\\"method\\\":\\\"CropModeResponse\\\",\\\"value\\\":\\\"1\\\"}\"}\n",
                new LoupeApplicationMessage("{\"method\":\"CropModeResponse\",\"value\":\"1\"}").ToJson());
            // Null data gives empty output, the same as None.
            Assert.Equal("", new LoupeApplicationMessage(EApplicationCommands.Ping, (string)null).ToJson());
        }

        [Fact]
        public void MessagesMayBeSentOnlyWhileTheConfigAppRuns()
        {
            LoupeApplicationMessage message = new LoupeApplicationMessage(EApplicationCommands.Ping);
            // Refused with no config app running; once one starts, the value is polled for up to
            // ten seconds while the app connects.
            Assert.False(message.allowSending());

            using (new Peer(Path.Combine(Rig.Bin, "Zalbevan"), ""))
            {
                DateTime end = DateTime.Now.AddSeconds(10);
                while (!message.allowSending() && DateTime.Now < end)
                    Thread.Sleep(100);
                Assert.True(message.allowSending());
            }
        }
    }
}
