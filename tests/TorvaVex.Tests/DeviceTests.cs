/*
 * xUnit tests that drive the program's serial command classes, EbikeCommands, BatteryCommands and
 * CommunicationPortFunctions, against a Devices object that answers on a serial port as a bike,
 * battery or tool would. Each test builds a Bench, which creates the device, opens the port on it
 * and hands that port to both command objects; disposing the Bench closes the port and then the
 * device. Tests change device properties such as faults, frame gaps, silence or corrupt replies
 * before a call. They then check both the returned bytes and what the device recorded, such as the
 * last request, reset counts and flashed images.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DBLib;
using DeviceStandIn;
using TorvaVex.Functions;
using Xunit;

namespace TorvaVex.Tests
{
    /// <summary>The device stand-in on a pseudo-terminal, opened as the program opens its port.</summary>
    sealed class Bench : IDisposable
    {
        /// <summary>
        /// Built in its field initializer, which runs before the constructor body, so
        /// Device.PortName already names the port the constructor opens.
        /// </summary>
        public readonly Devices Device = new Devices();
        public readonly CommunicationPortFunctions Port;
        public readonly EbikeCommands Ebike;
        public readonly BatteryCommands Battery;
        public readonly ProgressHandler Progress = new ProgressHandler();
        /// <summary>
        /// None never cancels, so bench calls wait on their own timeouts; the cancellation test
        /// passes its own token instead.
        /// </summary>
        public readonly CancellationToken Token = CancellationToken.None;

        /// <summary>
        /// The port is opened at 9600 baud, 8N1, before the two command objects take its
        /// mySerialPort. Device.Bike can still be changed later on the open port, as the version
        /// test does.
        /// </summary>
        public Bench(Bike bike = Bike.Bafang)
        {
            Device.Bike = bike;
            Port = new CommunicationPortFunctions { Port = Device.PortName, Baudrate = 9600, Parity = Parity.None, DataBits = 8, StopBits = StopBits.One };
            Port.Open();
            Ebike = new EbikeCommands(Port.mySerialPort);
            Battery = new BatteryCommands(Port.mySerialPort);
        }

        /// <summary>
        /// Two routes are passed: BESST to MC with the read command, then MC back to BESST with the
        /// start command, followed by the index and SN subindex. The Ananda test expects null here
        /// when the bike gives no answer.
        /// </summary>
        public Task<byte[]> BafangSN()
        {
            return Ebike.ReadMitevikSNAsync(Manufacturer_ID.BESST_0x05, Manufacturer_ID.MC_0x02, Manufacturer_CMD.ReadCMD_0x01, Manufacturer_ID.MC_0x02, Manufacturer_ID.BESST_0x05, Manufacturer_CMD.StartCMD_0x04, Manufacturer_Index.Index_0x60, Manufacturer_SubIndex.SN_0x03, Progress, Token);
        }

        /// <summary>
        /// The port is closed before the device it talks to is disposed.
        /// </summary>
        public void Dispose()
        {
            Port.Close();
            Device.Dispose();
        }
    }

    public class IdentifyBafangTests
    {
        [Fact]
        public async Task BafangBikeAnswersTheSerialProbeAndShowsItsFirmwareAndRidingMode()
        {
            using var b = new Bench(Bike.Bafang);
            var sn = await b.BafangSN();
            // Only the last 8 bytes of the reply are read as the serial, so any bytes ahead of it
            // are ignored.
            Assert.Equal("CT123456", Encoding.ASCII.GetString(sn.Skip(sn.Length - 8).Take(8).ToArray()));
            Assert.NotNull(await b.Ebike.BatteryInPSPModeAsync(b.Progress, b.Token));
            // The finished code equals the device's default BatterySN. The frame test unbinds with
            // those same 16 bytes.
            Assert.Equal("BT0123456789ABCD", Encoding.ASCII.GetString(await b.Battery.GetFinishedCodeAsync(b.Progress, b.Token)));
            // Controller firmware name, its riding mode in the last letter.
            Assert.Equal("CR10S250.V21S", Encoding.ASCII.GetString(await b.Ebike.ReadBafangFVAsync(b.Progress, b.Token)));
        }

        [Fact]
        public async Task ALongReadWhosePacketsComeOverSeveralPollsIsJoinedWhole()
        {
            using var b = new Bench(Bike.Bafang);
            // 20 bytes: a count frame, then packets 0 and 1 (0x2D) and 2 (0x2E), 150 ms apart.
            b.Device.BatterySN = "BT0123456789ABCDEFGH";
            // With 150 ms between frames the reply can't arrive in one read, yet the result must
            // still be the whole 20-byte SN.
            b.Device.FrameGapMs = 150;
            Assert.Equal("BT0123456789ABCDEFGH", Encoding.ASCII.GetString(await b.Ebike.BatteryInPSPModeAsync(b.Progress, b.Token)));
            // Checks that the first DeviceTable_Reset entry still carries these reCANId bytes
            // after the long read.
            Assert.Equal(new byte[] { 0x02, 0x60, 0x2C, 0x04 }, HardwareAndVersion.DeviceTable_Reset[0].reCANId);
        }
    }

    public class IdentifyAnandaTests
    {
        [Fact]
        public async Task AnandaBikeFailsTheBafangProbeAndAnswersThroughTheDisplay()
        {
            using var b = new Bench(Bike.Ananda);
            // On an Ananda bike the Bafang probe yields null rather than throwing, and the display
            // and controller answers are used instead.
            Assert.Null(await b.BafangSN());
            Assert.NotNull(await b.Ebike.DisplayInPSPModeAsync(b.Progress, b.Token));
            Assert.NotNull(await b.Ebike.ControlInPSPModeAsync(b.Progress, b.Token));
            var data6 = await b.Ebike.GetControlData6Async(b.Progress, b.Token);
            // The last four bytes of control data 6, read as hex, give the same ID that the
            // binding test binds in its 4-byte form.
            Assert.Equal("12345678", Util.ByteArrayToHexString(data6.Skip(data6.Length - 4).Take(4).ToArray()));
        }
    }

    public class AnandaControllerTests
    {
        [Fact]
        public async Task VersionsAndRidingModeReadAndWrite()
        {
            using var b = new Bench(Bike.Ananda);
            var hw = await b.Ebike.GetControlHW1Async(b.Progress, b.Token);
            var fw = await b.Ebike.GetControlFW1Async(b.Progress, b.Token);
            // Non-alphanumeric characters are stripped before comparing, so padding or separators
            // in the version replies don't count.
            Assert.Equal("HWAN01", Regex.Replace(Encoding.ASCII.GetString(hw), "[^a-zA-Z0-9]", ""));
            Assert.Equal("FWAN0203", Regex.Replace(Encoding.ASCII.GetString(fw), "[^a-zA-Z0-9]", ""));

            // Only byte 4 of the six-byte block is non-zero (3); the read-back checks that same
            // offset.
            var set = await b.Ebike.SetDebugInfoAsync(new byte[] { 0, 0, 0, 0, 3, 0 }, b.Progress, b.Token);
            Assert.Equal((int)EbikeCommands.CommCommand.OK, set[0]);
            Assert.Equal(3, (await b.Ebike.GetDebugInfoAsync(b.Progress, b.Token))[4]);

            // ReadVersion's reads: [ack, FW, HW] from each part, on both bikes; a silent bike gives none.
            foreach (var bike in new[] { Bike.Ananda, Bike.Bafang })
            {
                // The bike is switched on the already open port. Each part is expected to give the
                // same three bytes on either bike.
                b.Device.Bike = bike;
                Assert.Equal(new byte[] { 0, 5, 1 }, await b.Ebike.GETDisplayAsync(b.Progress, b.Token));
                Assert.Equal(new byte[] { 0, 21, 1 }, await b.Ebike.GETControlAsync(b.Progress, b.Token));
                Assert.Equal(new byte[] { 0, 7, 3 }, await b.Ebike.GETBatteryAsync(b.Progress, b.Token));
            }
            // With Silent set nothing answers, and the read returns null instead of hanging.
            b.Device.Silent = true;
            Assert.Null(await b.Ebike.GETDisplayAsync(b.Progress, b.Token));
        }

        [Fact]
        public async Task ReadErrorReportsAControllerFault()
        {
            using var b = new Bench(Bike.Ananda);
            // Fault 0x21 is expected under Manufacturer_ID.Control only, while the Display entry
            // stays false.
            b.Device.ControllerFault = 0x21;
            var errors = await b.Ebike.ReadError(b.Progress, b.Token);
            Assert.True(errors[Manufacturer_ID.Control]);
            Assert.False(errors[Manufacturer_ID.Display]);
        }
    }

    public class DashboardTests
    {
        [Fact]
        public void ChargeLoadAndSensorsAreReadAndErrorCodesCleared()
        {
            // Uses the default bike. ErrorB1 0x11 makes the CMD 08 reply carry a B1 error code,
            // which the check turns into a non-empty message.
            using var b = new Bench();
            b.Device.ErrorB1 = 0x11;
            string cmd08, cmd33, load, error;
            // SOC 80 matches the battery's relative SOC in the battery test. The error text is ""
            // on success.
            Assert.Equal(80, b.Ebike.CMD_08_READ_SOC(out cmd08, out error));
            Assert.Equal("", error);
            Assert.NotEqual("", b.Ebike.Check_CMD08_ErrorCode_B1(cmd08));
            // The SOC is read again after clearing, so the now empty check shows the device itself
            // dropped the code, not just the old cmd08 string.
            Assert.True(b.Battery.Clear_Bafang_Error(0xB1, out error), error);
            b.Ebike.CMD_08_READ_SOC(out cmd08, out error);
            Assert.Equal("", b.Ebike.Check_CMD08_ErrorCode_B1(cmd08));

            // Load -1 and 36.1 V match the battery test's current of -1000 read as -1.0 and its
            // 36100 voltage reading.
            Assert.Equal(-1m, b.Ebike.CMD_33_READ_LOAD(out load, out cmd33, out decimal volts, out error));
            Assert.Equal(36.1m, volts);
            Assert.Equal("", b.Ebike.Check_CMD33_ErrorCode_B4(cmd33));
            // Torque 12.5 comes with max 80.0. Cadence is compared after an int cast, so any
            // fraction is dropped.
            Assert.Equal(12.5, b.Ebike.Read_Sensor("TORQUE", out double max, out error, 5000));
            Assert.Equal(80.0, max);
            Assert.Equal(71, (int)b.Ebike.Read_Sensor("CADENCE", out max, out error, 5000));
        }
    }

    public class QuickDiagnosisTests
    {
        [Fact]
        public async Task AnandaControllerDataCarriesTheFaultCode()
        {
            // RunAnanda reads byte 5: 0 all well, 0x60 the display, else the controller's code.
            // (RunBafang's ReadError: AnandaControllerTests; DP_controller/DP_display are Control/Display.)
            using var b = new Bench(Bike.Ananda);
            // btnConnect_Click and every tab change leave the port closed; the pass-through opens it.
            b.Port.Close();
            Assert.Equal(0, (await b.Ebike.GetControlData2Async(b.Progress, b.Token))[5]);
            b.Device.DisplayFault = 0x07;
            // Any display fault, here 0x07, shows in byte 5 as 0x60 and not as its own code.
            Assert.Equal(0x60, (await b.Ebike.GetControlData2Async(b.Progress, b.Token))[5]);
        }

        [Fact]
        public async Task NoAnswerAmidFaultReportsEndingInAStartByteGivesNull()
        {
            // A Bafang controller gives no pass-through answer, while its fault reports (code 0xDA,
            // whose frame ends in 3A) keep coming, so the buffer ends with a start byte.
            using var b = new Bench(Bike.Bafang);
            b.Device.ControllerFault = 0xDA;
            Assert.Null(await b.Ebike.GetControlData2Async(b.Progress, b.Token));
        }
    }

    public class BindingTests
    {
        [Fact]
        public async Task ControllersAreListedBoundAndUnboundInTheBattery()
        {
            using var b = new Bench();
            // Before anything is bound the list is empty rather than null.
            Assert.Empty(await b.Ebike.GetBatteryBindInfoAsync(b.Progress, b.Token));
            var ascii = Encoding.ASCII.GetBytes("CT123456");
            var hex = Util.HexStringToByteArray("12345678");
            // Two serials of different lengths are bound: 8 ASCII bytes and 4 bytes made from hex.
            // Each reply carries 0 in byte 0.
            Assert.Equal(0, (await b.Ebike.SetBindSystemIDAsync(ascii, b.Progress, b.Token))[0]);
            Assert.Equal(0, (await b.Ebike.SetBindSystemIDAsync(hex, b.Progress, b.Token))[0]);
            var list = await b.Ebike.GetBatteryBindInfoAsync(b.Progress, b.Token);
            // The list keeps bind order. An 8-byte entry is shown as ASCII and any other length as
            // hex.
            Assert.Equal(new[] { "CT123456", "12345678" }, list.Select(s => s.Length == 8 ? Encoding.ASCII.GetString(s) : Util.ByteArrayToHexString(s)));

            Assert.Equal(0, (await b.Ebike.SetUnbindSystemIDAsync(ascii, b.Progress, b.Token))[0]);
            // Unbinding the ASCII serial leaves only the 4-byte one.
            Assert.Single(await b.Ebike.GetBatteryBindInfoAsync(b.Progress, b.Token));
            // Unbinding with the battery's own SN removes every remaining controller.
            Assert.Equal(0, (await b.Ebike.SETBatteryUnbindControl(Encoding.ASCII.GetBytes(b.Device.BatterySN), b.Progress, b.Token))[0]);
            Assert.Empty(await b.Ebike.GetBatteryBindInfoAsync(b.Progress, b.Token));
        }

        [Fact]
        public async Task AListWhoseFramesComeOneByOneIsReadWhole()
        {
            using var b = new Bench();
            // Five 4-byte serials, 12 34 56 01 through 12 34 56 05.
            var serials = Enumerable.Range(1, 5).Select(i => new byte[] { 0x12, 0x34, 0x56, (byte)i }).ToList();
            b.Device.BoundControllers.AddRange(serials);
            // A 40 ms gap before each frame means the list read has to keep waiting until all five
            // have come.
            b.Device.FrameGapMs = 40;
            var list = await b.Ebike.GetBatteryBindInfoAsync(b.Progress, b.Token);
            Assert.NotNull(list);
            Assert.Equal(serials.Select(Util.ByteArrayToHexString), list.Select(Util.ByteArrayToHexString));
        }
    }

    public class BatteryTests
    {
        [Fact]
        public async Task BatteryInfoValuesReadAsTheTabShowsThem()
        {
            using var b = new Bench();
            // Sets bit 0x20 of status byte 1. The checks below mask 0x20, which is set, and 0x10,
            // which is clear.
            b.Device.BMSStatus[1] = 0x20;
            var bat = b.Battery;
            Assert.Equal("TORVA", Encoding.ASCII.GetString(await bat.GetManufactureNameAsync(b.Progress, b.Token)));
            var version = await bat.GetVersionAsync(b.Progress, b.Token);
            // Version byte 1 is the firmware and byte 2 the hardware, formatted as the tab shows
            // them.
            Assert.Equal("FW:V7 HW:V3", "FW:V" + version[1] + " HW:V" + version[2]);
            var cells1 = await bat.GetCellVCMD1Async(b.Progress, b.Token);
            var cells2 = await bat.GetCellVCMD2Async(b.Progress, b.Token);
            // The two cell replies are joined and read as little-endian 16-bit millivolts, e.g.
            // bytes 10 0E give 0x0E10 = 3600, and must equal CellMillivolts in order.
            Assert.Equal(b.Device.CellMillivolts, cells1.Concat(cells2).Chunk(2).Select(c => (ushort)(c[0] + c[1] * 256)));
            var status = await bat.GetBMSStatusAsync(b.Progress, b.Token);
            // 0x20 masks to the name Active_0x20, while the clear 0x10 bit masks to 0, which the
            // test expects to be named Normal.
            Assert.Equal("Active_0x20", Enum.GetName(typeof(ProtectActive), status[1] & 0x20));
            Assert.Equal("Normal", Enum.GetName(typeof(ProtectActive), status[1] & 0x10));
            // The raw value minus 2731 is in tenths of a degree, so 25.0 needs a raw value of
            // 2981.
            Assert.Equal(25.0, (BitConverter.ToInt16(await bat.GetTempAsync(b.Progress, b.Token), 0) - 2731) / 10.0);
            Assert.Equal(36100, BitConverter.ToUInt16(await bat.GetBattVAsync(b.Progress, b.Token), 0));
            // Signed current divided by 1000: a raw -1000 gives -1.0.
            Assert.Equal(-1.0, BitConverter.ToInt16(await bat.GetCurrentAsync(b.Progress, b.Token), 0) / 1000.0);
            Assert.Equal(95, (await bat.GetSOHAsync(b.Progress, b.Token))[0]);
            Assert.Equal(80, (await bat.GetRelativeSOCAsync(b.Progress, b.Token))[0]);
            // A remaining 8000 of a full 10000 is 80%, the same as the relative SOC just read.
            Assert.Equal(10000, BitConverter.ToUInt16(await bat.GetFCCAsync(b.Progress, b.Token), 0));
            Assert.Equal(8000, BitConverter.ToUInt16(await bat.GetRemainSOCAsync(b.Progress, b.Token), 0));
            Assert.Equal(12, BitConverter.ToUInt16(await bat.GetCycleCountAsync(b.Progress, b.Token), 0));
        }

        [Fact]
        public async Task SocBlocksAreWrittenReadBackAndTheBmsIsReset()
        {
            using var b = new Bench();
            var bat = b.Battery;
            // Blocks of 14, 12, 4 and 2 bytes, each counting up in sevens; the 4-byte block is 7,
            // 14, 21, 28.
            var blocks = new[] { 14, 12, 4, 2 }.Select(n => Enumerable.Range(1, n).Select(i => (byte)(i * 7)).ToArray()).ToArray();
            await bat.SetEEV_DCMPAsync(blocks[0], b.Progress, b.Token);
            await bat.SetEEV_CEDVAsync(blocks[1], b.Progress, b.Token);
            await bat.SetEEV_ACMPAsync(blocks[2], b.Progress, b.Token);
            await bat.SetEEV_FUNTION_PARASAsync(blocks[3], b.Progress, b.Token);
            // Each Get must return exactly the bytes its Set wrote.
            Assert.Equal(blocks[0], await bat.GetEEV_DCMPAsync(b.Progress, b.Token));
            Assert.Equal(blocks[1], await bat.GetEEV_CEDVAsync(b.Progress, b.Token));
            Assert.Equal(blocks[2], await bat.GetEEV_ACMPAsync(b.Progress, b.Token));
            Assert.Equal(blocks[3], await bat.GetEEV_FUNTION_PARASAsync(b.Progress, b.Token));

            // The OCV block carries its CRC high byte first at 75/76, as WriteSOCClick builds it.
            var ocv = new byte[77];
            ocv[1] = 1;
            // The CRC covers bytes 0 to 74, so the two CRC bytes stored after them are not part of
            // it.
            ushort crc = Util.CalculateCrc(ocv, 75);
            ocv[75] = (byte)(crc >> 8);
            ocv[76] = (byte)crc;
            Assert.Equal((byte)COMMAND_ACK.COMMAND_OK, (await bat.SetEEV_OCV_CONFIGAsync(ocv, b.Progress, b.Token))[0]);
            // Called without await; its effect is checked only after the reset.
            bat.SetPreChgPort(0x10, true, b.Progress, b.Token);
            await bat.SendResetCmdAsync(0, b.Progress, b.Token);
            // Port 0x10 must be marked true and exactly one reset counted.
            Assert.True(b.Device.PreChargePorts[0x10]);
            Assert.Equal(1, b.Device.Resets);
        }

        [Fact]
        public async Task DiagnosisReadsSelfTestFlagsAndHistoryRecords()
        {
            using var b = new Bench();
            var bat = b.Battery;
            b.Device.SelfTest[6] = 0x05;
            b.Device.SelfTest[15] = 11;
            // The CMD16 reply carries the self-test bytes at the same offsets, 6 and 15, where
            // they were set.
            var selfTest = await bat.GetCMD16Async(b.Progress, b.Token);
            Assert.Equal(new byte[] { 0x05, 11 }, new[] { selfTest[6], selfTest[15] });

            // SaveCurrentTestResult keeps record n of a type when byte 0 (records stored) covers n
            // and byte 1 echoes it.
            b.Device.Records[8] = new System.Collections.Generic.List<byte[]> { new byte[] { 1, 2 }, new byte[] { 3, 4 } };
            // Request 8, 2 asks for type 8, record 2. The reply gives 2 stored, echoes 2, then
            // holds {3, 4}, the second record, so numbering starts at 1.
            Assert.Equal(new byte[] { 2, 2, 3, 4 }, await bat.GetFirstUsedTimeAsync(new byte[] { 8, 2 }, b.Progress, b.Token));
            var beyond = await bat.GetFirstUsedTimeAsync(new byte[] { 8, 3 }, b.Progress, b.Token);
            // With two records stored, a request for record 3 must not pass the keep rule.
            Assert.False(3 <= beyond[0] && 3 == beyond[1]);
        }

        [Fact]
        public async Task ToolFirmwareIsFlashedPageByPage()
        {
            using var b = new Bench();
            var bat = b.Battery;
            // 384 bytes whose values run 0 to 255 and then 0 to 127.
            var image = Enumerable.Range(0, 3 * 128).Select(i => (byte)i).ToArray();
            var check = await bat.CHECK_IN_IAP_ENAsync(b.Progress, b.Token);
            // Before IAP_START the second byte is 0; afterwards the same check gives 1.
            Assert.Equal(new byte[] { 0, 0 }, check);
            Assert.Equal(0, (await bat.GET_PNAsync(b.Progress, b.Token))[0]);
            // The 3 and the 0x80 match the three 128-byte pages sent below.
            Assert.Equal(0, (await bat.IAP_STARTAsync(new byte[] { 3, 0, 0x80, 0 }, b.Progress, b.Token))[0]);
            Assert.Equal(new byte[] { 0, 1 }, await bat.CHECK_IN_IAP_ENAsync(b.Progress, b.Token));
            for (int page = 0; page < 3; page++)
            {
                // Each page is prefixed with its page number and a 0 byte.
                var data = new byte[] { (byte)page, 0 }.Concat(image.Skip(page * 128).Take(128)).ToArray();
                Assert.Equal(0, (await bat.IAP_TX_DATAAsync(data, b.Progress, b.Token))[0]);
            }
            Assert.Equal(new byte[] { 0 }, await bat.IAP_ACTIVEAsync(b.Progress, b.Token));
            // The whole image must land in the tool, while the battery's image stays null.
            Assert.Equal(image, b.Device.Tool.Image);
            Assert.Null(b.Device.Battery.Image);
        }

        [Fact]
        public async Task ControllerFirmwareGoesOverBtInNumberedBlocks()
        {
            using var b = new Bench(Bike.Ananda);
            var image = Enumerable.Range(0, 2500).Select(i => (byte)(i * 31)).ToArray();
            // A non-zero first byte from ControlBT is taken as the controller having accepted.
            Assert.NotEqual(0, (await b.Ebike.ControlBT(b.Progress, b.Token))[0]);
            // 2500 is 0x0009C4, so on a little-endian machine the three length bytes are C4 09 00,
            // followed by the bytes of the image's CRC.
            var size = BitConverter.GetBytes(image.Length).Take(3).Concat(BitConverter.GetBytes(Util.GetCRC16Str(image))).ToArray();
            Assert.Equal(1, (await b.Ebike.ToControlBT(size, b.Progress, b.Token))[0]);
            // 2500 bytes in 1024-byte blocks gives 1024, 1024 and 452. Each block is numbered from
            // 1, and the reply echoes that number.
            for (int i = 1; i <= 3; i++)
            {
                var block = new[] { (byte)i }.Concat(image.Skip((i - 1) * 1024).Take(1024)).ToArray();
                Assert.Equal(i, (await b.Ebike.ControlBTData(block, b.Progress, b.Token))[0]);
            }
            Assert.Equal(1, (await b.Ebike.ExitControlBT(b.Progress, b.Token))[0]);
            // The device assembles the three blocks under key 0x61.
            Assert.Equal(image, b.Device.BtFlashes[0x61].Image);
        }
    }

    public class FrameTests
    {
        [Fact]
        public async Task RequestsCarryTheFrameLayoutAndBothLengthForms()
        {
            using var b = new Bench();
            // One-byte length: 3A 53 50 FC FCC LEN DATA, CRC-16/MODBUS low byte first.
            await b.Battery.GetFirstUsedTimeAsync(new byte[] { 5, 1 }, b.Progress, b.Token);
            // Splits as 3A 53 50, FC 10, FCC 19, LEN 02, data 05 01 (the argument), then CRC D1
            // 9A.
            Assert.Equal(Util.HexStringToByteArray("3A53501019020501D19A"), b.Device.LastRequest);
            // FCC 0x31 takes a two-byte length, low byte first, and is still answered.
            var sn = Encoding.ASCII.GetBytes(b.Device.BatterySN);
            Assert.NotNull(await b.Ebike.SETBatteryUnbindControl(sn, b.Progress, b.Token));
            // 16 is the length of the default BatterySN, sent as low byte 16 then high byte 0.
            Assert.Equal(new byte[] { 0x80, 0x31, 16, 0 }, b.Device.LastRequest.Skip(3).Take(4));
            // Its CRC covers both length bytes: 53 50 80 31 01 00 00.
            await b.Ebike.SETBatterysUnbindControl(b.Progress, b.Token);
            // The length 01 00 is followed by the single data byte 00 and then CRC 2A B7.
            Assert.Equal(Util.HexStringToByteArray("3A535080310100002AB7"), b.Device.LastRequest);
        }

        [Fact]
        public async Task AnAcknowledgementWithAnEmptyPayloadIsNoFailure()
        {
            using var b = new Bench();
            // With EmptyAcks the device acknowledges without payload bytes; the reset must still
            // report {0} and take effect.
            b.Device.EmptyAcks = true;
            Assert.Equal(new byte[] { 0 }, await b.Battery.SendResetCmdAsync(0, b.Progress, b.Token));
            Assert.Equal(1, b.Device.Resets);
        }

        [Fact]
        public async Task ACancelledWaitForAReplyEndsAtOnce()
        {
            using var b = new Bench();
            b.Device.Silent = true;
            // The token fires after 300 ms while the silent device never answers.
            using var cancel = new CancellationTokenSource(300);
            var watch = Stopwatch.StartNew();
            // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => b.Ebike.SetBatteryBind(b.Progress, cancel.Token));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2));
        }

        [Fact]
        public async Task BadCrcRepliesAndSilenceGiveNullWithoutHanging()
        {
            using var b = new Bench();
            // With bad CRCs the read gives null. The next clean read must succeed, so a corrupt
            // reply leaves nothing behind that spoils it.
            b.Device.CorruptReplies = true;
            Assert.Null(await b.Battery.GetVersionAsync(b.Progress, b.Token));
            b.Device.CorruptReplies = false;
            Assert.NotNull(await b.Battery.GetVersionAsync(b.Progress, b.Token));

            b.Device.Silent = true;
            var watch = Stopwatch.StartNew();
            Assert.Null(await b.Battery.GetVersionAsync(b.Progress, b.Token));
            // On silence the clear returns false and sets a message.
            Assert.False(b.Battery.Clear_Bafang_Error(0xB1, out string error));
            Assert.NotEqual("", error);
            // Both silent calls together must finish within 5 s.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
        }
    }
}
