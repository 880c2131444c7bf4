/*
 * Tests the firmware and mode paths on a Bench: Bafang controller and display images sent over BT
 * in numbered blocks, a riding-mode image sent raw over the port, and entering and leaving PSP
 * mode on both bikes. Each transfer opens with a request and a length, continues with blocks each
 * acknowledged by the device, and ends with the device holding the image, checked against what was
 * sent.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DBLib;
using DeviceStandIn;
using TorvaVex.Functions;
using Xunit;

namespace TorvaVex.Tests
{
    public class FirmwareTests
    {
        /// <summary>
        /// The Bafang controller (RunUpdateBAFANGControl) and display (RunUpdateBAFANGDisplay)
        /// routines: the request from the package header, the length as hex digits, numbered blocks.
        /// </summary>
        [Fact]
        public async Task BafangControllerAndDisplayImagesGoOverTheirBtFamilies()
        {
            using var b = new Bench(Bike.Bafang);
            var image = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
            // Convert.ToString(2500, 16) gives the hex digits 9c4, which are then turned into
            // bytes.
            var length = Util.HexStringToByteArray(Convert.ToString(image.Length, 16));
            // The third byte is the low nibble of the package header byte: 0x12 gives 2 for the
            // controller and 0x13 gives 3 for the display. FirmwareCheck accepts only 0x12.
            Assert.NotEqual(0, (await b.Ebike.BafangControlBT(new byte[] { 1, 2, 0x12 & 0x0F, 0 }, b.Progress, b.Token))[0]);
            Assert.Equal(1, (await b.Ebike.ToBafangControlBT(length, b.Progress, b.Token))[0]);
            Assert.NotEqual(0, (await b.Ebike.BafangDisplayBT(new byte[] { 1, 2, 0x13 & 0x0F, 0 }, b.Progress, b.Token))[0]);
            Assert.Equal(1, (await b.Ebike.ToBafangDisplayBT(length, b.Progress, b.Token))[0]);
            // Controller and display blocks are interleaved, yet each ends up whole under its own
            // key, 0x63 and 0x64; every reply echoes the block number.
            for (int i = 1; i <= 3; i++)
            {
                var block = new[] { (byte)i }.Concat(image.Skip((i - 1) * 1024).Take(1024)).ToArray();
                Assert.Equal(i, (await b.Ebike.BafangControlBTData((byte)i, block, b.Progress, b.Token))[0]);
                Assert.Equal(i, (await b.Ebike.BafangDisplayBTData(block, b.Progress, b.Token))[0]);
            }
            Assert.Equal(image, b.Device.BtFlashes[0x63].Image);
            Assert.Equal(image, b.Device.BtFlashes[0x64].Image);
        }

        /// <summary>
        /// A Bafang riding mode is a controller image sent as ControlModeBootloader sends it; the
        /// controller's name then ends in the new mode's letter.
        /// </summary>
        [Fact]
        public async Task ControlModeImageIsSentInBlocksAndTheControllerRunsIt()
        {
            using var b = new Bench(Bike.Bafang);
            var port = b.Port;
            // The largest reply each receive here will accept.
            int max = DataDrivenCommands.MaxRespSizeRedCapable;
            var image = Enumerable.Range(0, 300).Select(i => (byte)(i * 13)).ToArray();
            // Polling is stopped first, and the reply must start with 0.
            Assert.Equal(0, (await port.SendUntilAnswerAsync(CommunicationPortFunctions.PollingCommand.QuitPolling, max, b.Token, true))[0]);
            port.SendData(FirmwareUpdate.MakeCrt5ProgrammingCommand(FirmwareUpdate.commExt6C.DownloadNcodeCmd, new byte[] { 0, 4, 0, 0 }));
            Assert.Equal(new byte[] { 0 }, await port.ReceiveAsync(max, b.Token));
            // 300 bytes go out as 128, 128 and 44, each answered with 0 before the next is sent.
            for (int offset = 0; offset < image.Length; offset += 128)
            {
                port.SendData(image.Skip(offset).Take(128).ToArray());
                Assert.Equal(0, (await port.ReceiveAsync(max, b.Token))[0]);
            }
            // The apply command and a lone 0 byte are both sent before the single acknowledgement
            // is read.
            port.SendData(FirmwareUpdate.MakeCrt5ProgrammingCommand(FirmwareUpdate.commExt6C.DownLoadCarelevoAppl));
            port.SendData(new byte[] { 0 });
            Assert.Equal(0, (await port.ReceiveAsync(max, b.Token))[0]);
            Assert.Equal(image, b.Device.SerialImage);
            // The name ended in S in the identify test; after this image it must end in C.
            Assert.EndsWith("C", Encoding.ASCII.GetString(await b.Ebike.ReadBafangFVAsync(b.Progress, b.Token)));
        }

        /// <summary>PSPProgram's in and out steps, as Window_Closing runs them for each bike.</summary>
        [Fact]
        public async Task BikesGoIntoAndOutOfPspMode()
        {
            using (var b = new Bench(Bike.Bafang))
            {
                // The Bafang bike enters PSP with a bool result and leaves it after the battery's
                // in and out. The Ananda bike has no such step and instead takes the battery,
                // controller and display out.
                Assert.True(await b.Ebike.InPSPModeAsync(b.Progress, b.Token));
                Assert.NotNull(await b.Ebike.BatteryInPSPModeAsync(b.Progress, b.Token));
                Assert.NotNull(await b.Ebike.BatteryOutPSPModeAsync(b.Progress, b.Token));
                Assert.True(await b.Ebike.OutPSPModeAsync(b.Progress, b.Token));
            }
            using (var b = new Bench(Bike.Ananda))
            {
                Assert.NotNull(await b.Ebike.BatteryInPSPModeAsync(b.Progress, b.Token));
                Assert.NotNull(await b.Ebike.BatteryOutPSPModeAsync(b.Progress, b.Token));
                Assert.NotNull(await b.Ebike.ControlOutPSPModeAsync(b.Progress, b.Token));
                Assert.NotNull(await b.Ebike.DisplayOutPSPModeAsync(b.Progress, b.Token));
            }
        }
    }
}
