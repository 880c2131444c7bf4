/*
 * Tests two static helpers: PSP_BAFANG.Close, which writes the session results as CSV lines to
 * SessionLog.csv and clears them, and TheCommon.FirmwareCheck, which reads a package header for
 * its version and identify values and accepts only controller packages.
 */
using System;
using System.IO;
using System.Linq;
using DBLib;
using TorvaVex.Functions;
using Xunit;

namespace TorvaVex.Tests
{
    public class MainWindowPartsTests
    {
        [Fact]
        public void SessionClosesIntoOneCsvLinePerLog()
        {
            string file = Path.Combine(Util.WorkingPath, "SessionLog.csv");
            // Deleting first leaves the file holding only the lines this Close writes.
            File.Delete(file);
            Assert.Equal("", PSP_BAFANG.ERROR_Log.SessionResult[Error_SessionData.Enum_BikeReadinessCheck_CMDB1_CDR]);
            PSP_BAFANG.CMD_function_Log.SessionResult[Command_Function_SessionData.Enum_xxx_Value] = "Mode \"C\"";
            PSP_BAFANG.Close();
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(3, lines.Length);
            // Fields are quoted CSV with inner quotes doubled, so Mode "C" is written as "Mode
            // ""C""".
            Assert.EndsWith(",\"\",\"Mode \"\"C\"\"\",\"\"", lines[2]);
            Assert.Equal("", PSP_BAFANG.CMD_function_Log.SessionResult[Command_Function_SessionData.Enum_xxx_Value]);
        }

        [Fact]
        public void FirmwareCheckTakesControllerPackagesOnly()
        {
            string file = Path.GetTempFileName();
            // A 32-byte package: bytes 0 and 1 give the version 01-02, and bytes 2 and 3 give the
            // identify value 0x1234.
            byte[] package = new byte[0x20];
            package[0] = 0x01; package[1] = 0x02; package[2] = 0x12; package[3] = 0x34;
            File.WriteAllBytes(file, package);
            short version, identify;
            Assert.True(TheCommon.FirmwareCheck(file, out version, out identify));
            Assert.Equal("01-02", version.upInt_ToHexString("-"));
            Assert.Equal("1234", identify.upInt_ToHexString());
            package[2] = 0x13;
            File.WriteAllBytes(file, package);
            // Header byte 0x13 is rejected, and so is a file cut to 16 bytes.
            Assert.False(TheCommon.FirmwareCheck(file, out version, out identify));
            File.WriteAllBytes(file, package.Take(0x10).ToArray());
            Assert.False(TheCommon.FirmwareCheck(file, out version, out identify));
            File.Delete(file);
        }
    }
}
