/*
 * Tests the database-backed parts of the program: bindings and their operation log, reports and
 * their search, raw battery replies, pictures, stored firmware and translations. Each test runs
 * inside a TestDatabase scope that is disposed when its using block ends. StoreFirmware and Select
 * go to DbBasis.PrimaryDB directly, one to insert PROGFILES rows and one to read tables back to
 * check what the code under test wrote.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Threading;
using DBLib;
using TorvaVex.Functions;
using Xunit;
using static DBLib.DataSets.BaseTables;

namespace TorvaVex.Tests
{
    public class RecordsTests
    {
        [Fact]
        public void WritesAndReadsBindingsAndTheOperationLog()
        {
            using (new TestDatabase())
            {
                string error;
                var binding = new UniversalBinding();
                // Writes a bound row, then an unbound row for the same frame, controller, display
                // and battery.
                Assert.True(binding.WriteBindingBatteryIntoDatabase("F1", "C1", "D1", "B1", true, out error), error);
                Assert.True(binding.ReadBindingBatteryFromDatabase("B1", "C1", out error), error);
                Assert.True(binding.WriteBindingBatteryIntoDatabase("F1", "C1", "D1", "B1", false, out error), error);
                // Once the pair is unbound the read returns false but leaves error "", so a
                // missing binding is not treated as a failure.
                Assert.False(binding.ReadBindingBatteryFromDatabase("B1", "C1", out error));
                Assert.Equal("", error);
                Assert.True(binding.ReadBindingTimeFromDatabase("F1", "C1", "D1", "B1", out error), error);
                Assert.True(Assert.Single(binding.TheBindings).BindStatus);

                Assert.True(binding.WriteBindingOperationIntoDatabase("admin", UniversalBinding.Type.UnBind, UniversalBinding.Operation.BindBattery, out error), error);
                DataTable log = Select("SELECT ACCOUNT, MODEL, OPERATION, TYPE FROM OPERATION_LOG");
                // MODEL comes out as BindingModel although it isn't passed in; the enums are
                // stored by their names.
                Assert.Equal(new object[] { "admin", "BindingModel", "BindBattery", "UnBind" }, ((DataRow)Assert.Single(log.Rows)).ItemArray);
            }
        }

        [Fact]
        public void SavesAReportAndFindsItByTheSearchFilters()
        {
            using (new TestDatabase())
            {
                string error;
                UserManager.GetUserPermission("admin", out error);
                byte[] xps = { 1, 2, 3, 4, 5 };
                // Two reports, one passed (1) and one failed (0). The serials are a
                // semicolon-separated list, and only the second report carries T48.
                Assert.True(ReportManager.SaveReport(ZipUnzip.GetZipedBytes(xps), "R1", DateTime.Now, "FR100", "BAT1;CTL1;", "", "admin", 1, out error), error);
                Assert.True(ReportManager.SaveReport(ZipUnzip.GetZipedBytes(xps), "R2", DateTime.Now, "XX100", "BAT2;CTL2;", "T48", "admin", 0, out error), error);

                // The filters match on part of a value: FR1 finds FR100 and BAT1 finds the list
                // BAT1;CTL1;, inside a one-hour window either side of now.
                Assert.True(ReportManager.LoadReport("FR1", "BAT1", "", DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1), out error), error);
                ReportInfo report = Assert.Single(ReportManager.ReportInfoList);
                Assert.Equal(new object[] { "R1", "FR100", (byte)1 }, new object[] { report.ReportName, report.FrameNr, report.IsPassed });
                // The loaded data equals the unzipped bytes, not the zipped ones that were saved.
                Assert.Equal(xps, report.TheData);
                Assert.True(ReportManager.LoadReport("", "", "T4", DateTime.MinValue, DateTime.MaxValue, out error), error);
                Assert.Equal("R2", Assert.Single(ReportManager.ReportInfoList).ReportName);
                // With empty text filters only the time window applies, and a window in the future
                // finds nothing.
                Assert.True(ReportManager.LoadReport("", "", "", DateTime.Now.AddHours(1), DateTime.Now.AddHours(2), out error), error);
                Assert.Empty(ReportManager.ReportInfoList);
            }
        }

        [Fact]
        public void RawBatteryRepliesAreStoredAsCommandRows()
        {
            using (new TestDatabase())
            {
                // Each saved row gets its own id.
                Assert.True(TestFunction.SaveCMD("0A0B", "BREEZE_DEBUG_CMD1", out int first, out string error), error);
                Assert.True(TestFunction.SaveCMD("[]", "ProtectRecords", out int second, out error), error);
                Assert.NotEqual(first, second);
                DataTable rows = Select("SELECT NAME, DATA FROM BATTERY_CMD WHERE CMD_ID = " + second);
                Assert.Equal(new object[] { "ProtectRecords", "[]" }, ((DataRow)Assert.Single(rows.Rows)).ItemArray);
            }
        }

        [Fact]
        public void IntakePhotosAndModelPicturesAreStored()
        {
            using (new TestDatabase())
            {
                // A model picture saved again under its name replaces the first one.
                Assert.True(TestFunction.SaveBatteryImages(new byte[] { 1 }, "SR20", out string error), error);
                Assert.True(TestFunction.SaveBatteryImages(new byte[] { 2 }, "SR20", out error), error);
                Assert.True(TestFunction.SaveBatteryImages(new byte[] { 3 }, "DT12", out error), error);
                var pictures = TestFunction.LoadImages();
                // The expected key order is by name, not by save order, and SR20 appears once.
                Assert.Equal(new[] { "DT12", "SR20" }, pictures.Keys);
                Assert.Equal(new byte[] { 2 }, pictures["SR20"]);
                // Each intake photo gets an id of its own.
                Assert.True(TestFunction.SaveOtherImages(new byte[] { 4 }, "QC Label", out int photo1, out error), error);
                Assert.True(TestFunction.SaveOtherImages(new byte[] { 5 }, "QC Label", out int photo2, out error), error);
                Assert.NotEqual(photo1, photo2);
            }
        }

        [Fact]
        public void GetsStoredFirmwareBackByTypeAndHardwareKey()
        {
            using (new TestDatabase())
            {
                byte[] sr20 = { 0x10, 0x20, 0x30 };
                StoreFirmware("Battery", "SR20_V12_V3", "V12", "V3", sr20);
                StoreFirmware("Battery", "SR20-shimano_V5_V2", "V5", "V2", new byte[] { 0x60 });
                StoreFirmware("Battery", "TB36_V13_V4", "V13", "V4", new byte[] { 0x40 });
                StoreFirmware("EN", "Tool_V2_V1", "V2", "V1", new byte[] { 0x50 });

                // The stored file is zipped, yet the data comes back as the original bytes.
                Firmware.FirmwareData data = Firmware.Firmware.GetFirmwareData(FirmwareType.Battery, "SR20");
                Assert.Equal(sr20, data.ProgrammerFileAsbyteArray);
                Assert.Equal(new[] { "SR20_V12_V3", "V12", "V3" }, new[] { data.ProgFileName, data.FirmwareVersion, data.HardwareVersion });
                // A longer family that starts with the key is another file.
                Assert.Equal("SR20-shimano_V5_V2", Firmware.Firmware.GetFirmwareData(FirmwareType.Battery, "SR20-shimano").ProgFileName);
                // With an empty key the test expects TB36_V13_V4, while a key with no file, or a
                // type with none stored, gives null.
                Assert.Equal("TB36_V13_V4", Firmware.Firmware.GetFirmwareData(FirmwareType.Battery, "").ProgFileName);
                Assert.Null(Firmware.Firmware.GetFirmwareData(FirmwareType.Battery, "TB52"));
                Assert.Null(Firmware.Firmware.GetFirmwareData(FirmwareType.Display, ""));
                // The one-argument form lists all three Battery rows and leaves out the EN row.
                Assert.Equal(3, Firmware.Firmware.GetFirmwareData(FirmwareType.Battery).Count);
            }
        }

        [Fact]
        public void TranslatesAKeyAndFallsBackToTheDefault()
        {
            // The UI culture is saved and put back in the finally block, so the de-DE culture set
            // below can't leak into other tests.
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                using (new TestDatabase())
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                    // Lookups under de-DE use the de entries. Adding the same key a second time
                    // replaces the text.
                    Assert.True(Ot.AddOrChangeOnlineTranslation("de", Tg.Login_UI, "btnLogin", "Anmelden", false));
                    Assert.Equal("Anmelden", Ot.Gtm(Tg.Login_UI, "btnLogin", "Login"));
                    Assert.True(Ot.AddOrChangeOnlineTranslation("de", Tg.Login_UI, "btnLogin", "Einloggen", false));
                    Assert.Equal("Einloggen", Ot.Gtm(Tg.Login_UI, "btnLogin", "Login"));
                    // A key with no entry, or the same key in another group, falls back to the
                    // default text.
                    Assert.Equal("Password", Ot.Gtm(Tg.Login_UI, "lblPassword", "Password"));
                    Assert.Equal("Login", Ot.Gtm(Tg.CE_Errors, "btnLogin", "Login"));
                }
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
        }

        /// <summary>
        /// Adds a PROGFILES row the way AddBootloaderToDB's import does.
        /// </summary>
        private static void StoreFirmware(string type, string name, string fw, string hw, byte[] file)
        {
            // The filtered SELECT gives the adapter the PROGFILES schema and lets the command
            // builder make the INSERT that Update runs for the added row. The file goes in zipped.
            BaseDbConnection db = DbBasis.PrimaryDB.BaseDbConnection;
            using (DbConnection connection = db.GetNewConnection())
            {
                DbCommandBuilder cmb;
                DbDataAdapter da = db.GetDataAdapter("SELECT * FROM PROGFILES WHERE FIRMWARETYPE = '" + type + "' AND PROGFILENAME = '" + name + "'", connection, out cmb);
                PROGFILESDataTable ldt = new PROGFILESDataTable();
                da.Fill(ldt);
                PROGFILESRow lr = ldt.NewPROGFILESRow();
                ldt.AddPROGFILESRow(lr);
                lr.BINTEXT = ZipUnzip.GetZipedBytes(file);
                lr.ACCOUNT = "admin";
                lr.FIRMWARETYPE = type;
                lr.PROGFILENAME = name;
                lr.FIRMWAREVERSION = fw;
                lr.HARDWAREVERSION = hw;
                da.Update(ldt);
            }
        }

        /// <summary>
        /// A fresh connection per query; the adapter's Fill opens and closes a closed connection by
        /// itself.
        /// </summary>
        private static DataTable Select(string sql)
        {
            BaseDbConnection db = DbBasis.PrimaryDB.BaseDbConnection;
            using (DbConnection connection = db.GetNewConnection())
            {
                DataTable table = new DataTable();
                db.GetDataAdapter(sql, connection).Fill(table);
                return table;
            }
        }
    }
}
