/*
 * Writes battery-management configuration assembled from the window's hex text fields to the
 * device, then reads back its fault flags. WriteSOCClick builds byte blocks from label texts and
 * hands the first four to WriteSOCAsync, which writes and reads back each one in turn, stopping at
 * the first mismatch. The click handler then writes the log-15 block and, when that text is
 * present, a 77-byte OCV block ending in a CRC, sets the pre-charge port, waits and sends a reset.
 * After the reset it makes sure m_batteryDetail and m_Result exist, because GetCANWarningAsync
 * records into both when it decodes the CMD16 response. A failure during the write sequence goes
 * to GotoFailBMSOffline and leaves the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.IO.Ports;
using GMap.NET;

using TorvaVex.Functions;
using static TorvaVex.Functions.TestCourse;
using static DBLib.VehiclesDBAccess;
using Newtonsoft.Json;
using ServerPlatform;

namespace TorvaVex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 1.2 读取SOC，设置SOC

        #region 展示CAN警告
        private async Task<bool> GetCANWarningAsync(ProgressHandler progress, CancellationToken cancelToken, TorvaVex.Functions.TestCourse.TestPointClass TestPointDefinition)
        {
            // Starts true and becomes false only when the freshly decoded warning text is
            // non-empty and equals the stored CMD16Data string.
            var success = true;
            string strCANWarning = string.Empty;
            // These defaults are chosen so that nothing is flagged when the response is too short
            // to fill a field. The single bits start at 0, the two-bit fields at 1 (only 2 is
            // flagged), and the byte-15 counter at 10 (only values above 10 are flagged).
            int b0 = 0, b1 = 0, b2 = 0, b3 = 0, b4 = 0, b5 = 0, b6 = 0;
            int b7 = 0, b8 = 0, b9 = 0, b10 = 0, b11 = 0, b12 = 0, b13 = 0, b14 = 0;
            int b15 = 10;
            int regb11 = 1, regb13 = 1, regb13_4 = 1, regb13_2 = 1, regb13_1 = 1;
            progress.Report("GetCANWarning", null);
            lCANWarning.Text = ""; string CANWarningLog = "";
            // The device is queried only when CMD16Data already holds text; otherwise the log
            // stays empty and an empty warning is recorded.
            if (CMD16Data != "")
            {
                byte[] cmd16data = await myCommonCommands2.GetCMD16Async(progress, cancelTokenSource.Token);
                // A null response skips all decoding, leaving CANWarningLog empty.
                if (cmd16data != null)
                {
                    // Each length check guards the highest index its block reads, so a short
                    // response simply leaves the later fields at their defaults.
                    if (cmd16data.Length > 6)
                    {
                        // Each set bit of byte 6 adds its name followed by a carriage return. For
                        // example, byte 6 = 0x05 sets b0 and b2 and appends
                        // "CHG_OT_Err\rDSG_OT_Err\r".
                        b0 = (cmd16data[6] >> 0) & 0x01; CANWarningLog += ((b0 == 1) ? "CHG_OT_Err\r" : ""); //b0
                        b1 = (cmd16data[6] >> 1) & 0x01; CANWarningLog += ((b1 == 1) ? "CHG_OV_Err\r" : ""); //b1
                        b2 = (cmd16data[6] >> 2) & 0x01; CANWarningLog += ((b2 == 1) ? "DSG_OT_Err\r" : ""); //b2
                        b3 = (cmd16data[6] >> 3) & 0x01; CANWarningLog += ((b3 == 1) ? "DSG_UV_Err\r" : ""); //b3
                        b4 = (cmd16data[6] >> 4) & 0x01; CANWarningLog += ((b4 == 1) ? "VoltSample_Err\r" : ""); //b4
                        b5 = (cmd16data[6] >> 5) & 0x01; CANWarningLog += ((b5 == 1) ? "CurSample_Err\r" : ""); //b5
                        b6 = (cmd16data[6] >> 6) & 0x01; CANWarningLog += ((b6 == 1) ? "TempSample_Err\r" : ""); //b6
                        b7 = (cmd16data[6] >> 7) & 0x01; CANWarningLog += ((b7 == 1) ? "MOSCHGErr\r" : ""); //b7
                    }
                    if (cmd16data.Length > 7)
                    {
                        // Byte 7 uses bits 0 to 6 the same way; bit 7 is not examined.
                        b8 = (cmd16data[7] >> 0) & 0x01; CANWarningLog += ((b8 == 1) ? "MOSDSGErr\r" : ""); //b8
                        b9 = (cmd16data[7] >> 1) & 0x01; CANWarningLog += ((b9 == 1) ? "OV_Logic_Err\r" : ""); //b9
                        b10 = (cmd16data[7] >> 2) & 0x01; CANWarningLog += ((b10 == 1) ? "UV_Logic_Err\r" : ""); //b10
                        b11 = (cmd16data[7] >> 3) & 0x01; CANWarningLog += ((b11 == 1) ? "OC_Logic_Err\r" : ""); //b11
                        b12 = (cmd16data[7] >> 4) & 0x01; CANWarningLog += ((b12 == 1) ? "SC_Logic_Err\r" : ""); //b12
                        b13 = (cmd16data[7] >> 5) & 0x01; CANWarningLog += ((b13 == 1) ? "IIC_Err\r" : ""); //b13
                        b14 = (cmd16data[7] >> 6) & 0x01; CANWarningLog += ((b14 == 1) ? "MCU_Err\r" : ""); //b14
                    }
                    if (cmd16data.Length > 11)
                    {
                        // Byte 11 holds two-bit fields, and only the value 2 is reported. For
                        // example, 0x0A gives (0x0A & 3) = 2 for adc_check_status and ((0x0A >> 2)
                        // & 3) = 2 for afe_check_status, while 1 or 3 would add nothing.
                        regb11 = (cmd16data[11] >> 0) & 0x03; CANWarningLog += ((regb11 == 2) ? "adc_check_status\r" : ""); //b11
                        regb13 = (cmd16data[11] >> 2) & 0x03; CANWarningLog += ((regb13 == 2) ? "afe_check_status\r" : ""); //b13
                    }
                    if (cmd16data.Length > 13)
                    {
                        // Byte 13 packs three two-bit fields at bits 0–1, 2–3 and 4–5, each
                        // reported only when it equals 2.
                        regb13_4 = cmd16data[13] & 0x03; CANWarningLog += ((regb13_4 == 2) ? "mos_chg_err\r" : ""); //b13
                        regb13_2 = (cmd16data[13] >> 2) & 0x03; CANWarningLog += ((regb13_2 == 2) ? "mos_dhg_err\r" : ""); //b13.2
                        regb13_1 = (cmd16data[13] >> 4) & 0x03; CANWarningLog += ((regb13_1 == 2) ? "fuse\r" : ""); //b13.1
                    }
                    if (cmd16data.Length > 15)
                    {
                        // The whole byte is read as a counter and flagged above 10: a value of 11
                        // adds the entry, while 10 does not.
                        b15 = cmd16data[15]; CANWarningLog += ((b15 > 10) ? "selftest_soft_reset_cnt\r" : ""); //b15
                    }
                }
            }
            //判断当前数据与上次是否相同
            if (CMD16Data == CANWarningLog && CMD16Data != "")
                success = false;
            //无论异常与否都添加子项
            m_Result.AddExtendedResult(TestPointDefinition, 1, ValueTypes.CANBatteryWarning, CANWarningLog);
            // The label shows the entries separated by carriage returns, in the order in which the
            // bits were tested.
            lCANWarning.Text = CANWarningLog;
            // An unchanged non-empty result fetches an explanation text from the nominal values
            // for this test point and value type.
            if (!success)
            {
                m_batteryDetail.CANBatteryWarningExplanation = GetBMSNominalValue(TestPointDefinition, ValueTypes.CANBatteryWarning);
            }
            // A zero SuggestionID replaces the suggestion with "OK"; any other ID keeps whatever
            // Suggestion already holds.
            if (m_batteryDetail.SuggestionID == 0)
            {
                m_batteryDetail.Suggestion = "OK";
            }
            // The suggestion and the current battery-tips label text are stored as further
            // extended results under the same test point and index 1.
            m_Result.AddExtendedResult(TestPointDefinition, 1, ValueTypes.Suggestion, m_batteryDetail.Suggestion);
            m_Result.AddExtendedResult(TestPointDefinition, 1, ValueTypes.BatteryTips, lblBatteryTips.Text);
            return success;
        }
        #endregion
        #region 写入SOC值
        /// <summary>
        /// Writes each block with a Set call and immediately reads it back with the matching Get
        /// call. Only a fixed leading number of bytes is compared: 14, 12, 4 and 2 for the four
        /// blocks. Any null read, mismatch or exception shows the same error box and returns false,
        /// so later blocks are not written.
        /// </summary>
        private async Task<bool> WriteSOCAsync(string[] dataString, ProgressHandler progress, CancellationToken cancelToken)
        {
            try
            {
                List<byte[]> dataarry = new List<byte[]>();
                foreach (var item in dataString)
                {
                    // Every hex string loses its first four and last four bytes. For example, a
                    // 20-byte string yields the 12 bytes from offset 4. A string under 8 bytes
                    // gives a negative length, which throws and lands in the catch below.
                    byte[] data = new byte[Util.HexStringToByteArray(item).Length - 8];
                    Buffer.BlockCopy(Util.HexStringToByteArray(item), 4, data, 0, Util.HexStringToByteArray(item).Length - 8);
                    dataarry.Add(data);
                }
                // Only dataarry[0] to dataarry[3] are sent here; the remaining strings in the
                // array are converted but not written by this method.
                progress.Report("SetEEV_DCMP", null);
                await myCommonCommands2.SetEEV_DCMPAsync(dataarry[0], progress, cancelTokenSource.Token);
                byte[] RevData = await myCommonCommands2.GetEEV_DCMPAsync(progress, cancelTokenSource.Token);
                if (RevData == null)
                {
                    MessageBox.Show("SOC " + Ot.Gtt(Tg.Common,"WriteError","Write Failed！"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                // If the read-back or the stripped block is shorter than 14 bytes, the indexing
                // throws, and the catch reports the write as failed.
                for (int i = 0; i < 14; i++)
                {
                    if (RevData[i] != dataarry[0][i])
                    {
                        MessageBox.Show("SOC "+Ot.Gtt(Tg.Common,"WriteError","Write Failed！"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
                progress.Report("SetEEV_CEDV", null);
                await myCommonCommands2.SetEEV_CEDVAsync(dataarry[1], progress, cancelTokenSource.Token);
                RevData = await myCommonCommands2.GetEEV_CEDVAsync(progress, cancelTokenSource.Token);
                if (RevData == null)
                {
                    MessageBox.Show("SOC "+Ot.Gtt(Tg.Common,"WriteError","Write Failed！"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                // The CEDV block is checked over its first 12 bytes.
                for (int i = 0; i < 12; i++)
                {
                    if (RevData[i] != dataarry[1][i])
                    {
                        MessageBox.Show("SOC "+Ot.Gtt(Tg.Common,"WriteError","Write Failed！"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
                progress.Report("SetEEV_ACMP", null);
                await myCommonCommands2.SetEEV_ACMPAsync(dataarry[2], progress, cancelTokenSource.Token);
                RevData = await myCommonCommands2.GetEEV_ACMPAsync(progress, cancelTokenSource.Token);
                if (RevData == null)
                {
                    MessageBox.Show("SOC " + Ot.Gtt(Tg.Common, "WriteError", "Write Failed！"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                // The ACMP block is checked over its first 4 bytes.
                for (int i = 0; i < 4; i++)
                {
                    if (RevData[i] != dataarry[2][i])
                    {
                        MessageBox.Show("SOC " + Ot.Gtt(Tg.Common, "WriteError", "Write Failed！"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
                progress.Report("SetEEV_FUNTION_PARAS", null);
                await myCommonCommands2.SetEEV_FUNTION_PARASAsync(dataarry[3], progress, cancelTokenSource.Token);
                RevData = await myCommonCommands2.GetEEV_FUNTION_PARASAsync(progress, cancelTokenSource.Token);
                if (RevData == null)
                {
                    MessageBox.Show("SOC " + Ot.Gtt(Tg.Common, "WriteError", "Write Failed！"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                // The function-parameter block is checked over its first 2 bytes.
                for (int i = 0; i < 2; i++)
                {
                    if (RevData[i] != dataarry[3][i])
                    {
                        MessageBox.Show("SOC " + Ot.Gtt(Tg.Common, "WriteError", "Write Failed！"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged before the generic error box, since the box text does
                // not say which step failed.
                Util.ErrorLogTxt(e);
                MessageBox.Show("SOC " + Ot.Gtt(Tg.Common, "WriteError", "Write Failed！"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }
        #endregion

        private async void WriteSOCClick(object sender, MouseButtonEventArgs e)
        {
            Border[] ColBorders = { BMSVoltage, BMSVoltageExtend, BMSVACurrent, ValueRange, Status, Config, fVoltage, f2EntrySOC, f3EntrySOC, f4EntrySOC, f5EntrySOC, f6EntrySOC, bCurrent0, bCurrent12, bCharge, bDischarge, bEnd, 
                f2MOCV, f3MOCV, f4MOCV, f5MOCV, f1R2, f1R3, f1R4, f1R5, f1R6, f2R3, f3R4, f4R5, f5R6, f2R4, f3R5, f4R6, f1TR1, f1TR2, f1TR3, f1TR4, f1TR5, f2TRC1, f2TRC2, f2TRC3, f2TRC4, f3TRC1, f3TRC2, f3TRC3,
                f1ERR2,f1ERR3,f1ERR4,f1ERR5,f1ERR6,f2ERR3,f3ERR4,f4ERR5,f5ERR6,f2ERR4,f3ERR5,f4ERR6};
            // Controls stay disabled through the whole write, reset and read-back sequence.
            SetControlUnEnable();
            // The order in which the label texts are joined sets the byte layout of each block.
            // Each label must therefore supply whole hex byte pairs, or the parts after it shift.
            byte[] dataWriteSOC = Util.HexStringToByteArray(leModelNbr.Text + lFWCode.Text + lHWCode.Text + lCell.Text + lCurrent.Text + lVoltDiff.Text + lMosCurRat.Text + cbChemistryVoltage.Text + lNetCapacity.Text + lRelax1.Text + lRelax2.Text + lSOHC.Text + lChargeCount.Text + lDischargeCount.Text + lRelax1Time.Text + lRelax2Time.Text + lErrorNum.Text);
            byte[] dataWriteASOC = Util.HexStringToByteArray(lCUVCharge.Text + lCUVDischarge.Text + lCOVCharge.Text + lCOVDischarge.Text + lChgOverTemperature.Text + lChgUnderTemperature.Text + lDchgOverTemperature.Text + lDchgUnderTemperature.Text + lOCD.Text + lOCC.Text + lRSOC.Text + lCycles.Text + lBatteryStage.Text + lAutoTerminateVoltage.Text);
            byte[] dataWriteVSOC = Util.HexStringToByteArray(lMaxPackTemperature.Text + lMinPackTemperature.Text + lCPow_CHGSCChgingMaxCurrent.Text + lCPow_DSGSCChgingMaxCurrent.Text + lMaxMOSCurrent.Text);
            // The log-15 text is captured before any await, so the value written later is the one
            // shown at the time of the click.
            string CstrLog_15 = SOC_Log_15.Text;
            // Fixed hex prefixes ("00" here, "FE00" on the next blocks) become the leading bytes
            // of these blocks.
            byte[] dataWriteMOS_PARA = Util.HexStringToByteArray("00"+onrate.Text+lControl.Text+lWarningVoltage.Text+ lDPREER.Text);
            byte[] dataWriteSOH_Param = Util.HexStringToByteArray("FE00" + lRestPackageCapacity.Text + lBatteryPackageCapacity.Text);
            byte[] dataWritePOW_DsgPowerMin = Util.HexStringToByteArray(Process_POW_DsgPowerMin.Text + lPackRuntimeSC.Text);
            byte[] dataWriteSEAL_STATE = Util.HexStringToByteArray("FE00" + lSafeRestPercent.Text + lSafeRuntime.Text);
            byte[] dataWriteCEDV_CELL_LOW_TEMP = Util.HexStringToByteArray(lVal10.Text + lVal9.Text + lVal8.Text);
            byte[] dataWriteCEDV_CELL_HIGH_TEMP = Util.HexStringToByteArray(lVal7.Text + lVal6.Text + lVal5.Text);
            byte[] dataWriteCEDV_VOLAGE_LOW_TEMP = Util.HexStringToByteArray(lVal4.Text + lVal3.Text + lVal2.Text);
            byte[] dataWriteCEDV_VOLAGE_HIGH_TEMP = Util.HexStringToByteArray(lVal1.Text + lVal0.Text + lTemperature.Text);

            HelperPro.Info.Show(ServerPlatform.Properties.Resources.WRITE_THEBATTERYINFO,true);
            string ProFuncName = "WriteSOC";
            ProgressHandler progress = new ProgressHandler();
            // This synthetic test point, with fixed IDs 999 and 2, is the key under which the
            // post-write warning and read-back results are recorded.
            var TestPointDefinition = new TorvaVex.Functions.TestCourse.TestPointClass
            {
                TestPointDataID = 999,
                TestItemID = 2,
                Code = "MainWindow",
                TestPointName = "ReadSOC",
                Description = "WriteSOC",
                TestRunOrderNumber = 999,
                Attribute = 4,
            };
            var sw = new ContextSwitcher { Owner = this };
            var success = true;
            progress.Report(ProFuncName, null);
            try
            {
                // The blocks go back into hex strings because WriteSOCAsync takes strings and
                // removes four bytes from each end. That means the first and last four bytes built
                // from the fields are not sent.
                string[] dataString =new string[] { byteArray2HexString(dataWriteSOC), byteArray2HexString(dataWriteASOC), byteArray2HexString(dataWriteVSOC),
                    byteArray2HexString(dataWriteMOS_PARA),byteArray2HexString(dataWriteSOH_Param),byteArray2HexString(dataWritePOW_DsgPowerMin),byteArray2HexString(dataWriteSEAL_STATE),
                    byteArray2HexString(dataWriteCEDV_CELL_LOW_TEMP),byteArray2HexString(dataWriteCEDV_CELL_HIGH_TEMP),byteArray2HexString(dataWriteCEDV_VOLAGE_LOW_TEMP),
                    byteArray2HexString(dataWriteCEDV_VOLAGE_HIGH_TEMP) };
                success = await WriteSOCAsync (dataString, progress, cancelTokenSource.Token);
                // A failed block write ends the sequence before the log, the OCV block or the
                // reset are sent.
                if (success == false)
                {
                    GotoFailBMSOffline();
                    return;
                }
                // The log-15 block is written as-is, without a read-back comparison.
                await myCommonCommands2.SetEEV_Log15Async(Util.HexStringToByteArray(CstrLog_15), progress, cancelTokenSource.Token);
                //00 FE 00 00 84 00 D1 07 D0 07 19 07 19 03 F7 40 C1 34 3A 3A B8 7A B8 88 13 88 13 13 88 60 E3 16 2D 03 27 03 21 03 1F 04 00 17 70 17 70 17 70 17 70 17 70 0B 02
                byte[] dataSOC = new byte[77];
                // The OCV configuration is sent only when the log-15 text box is non-empty.
                if (SOC_Log_15.Text != "")
                {
                    byte[] dataVer = Util.HexStringToByteArray("0001");
                    byte[] dataWriteControl = Util.HexStringToByteArray("FE00");
                    byte[] dataOCV1 = Util.HexStringToByteArray(lFWCode.Text);
                    byte[] dataOCV2 = Util.HexStringToByteArray(lHWCode.Text);
                    byte[] dataHighTempOCVRelax = Util.HexStringToByteArray(lOCV_ChargeVoltage.Text);
                    byte[] dataLowTempOCV2 = Util.HexStringToByteArray(lOCV_IdleCurrent.Text);
                    byte[] dataLowTempOCVRelax = Util.HexStringToByteArray(lOCV_CurrAfterCharge.Text);
                    byte[] TQFCount = Util.HexStringToByteArray(lOCV_TQF15_WorkCurrent.Text);
                    byte[] TQECount = Util.HexStringToByteArray(lOCV_TQE15_IdleCurrent.Text);
                    byte[] TQFC = Util.HexStringToByteArray(lOCV_TQF_OCV1.Text);
                    byte[] TQEC = Util.HexStringToByteArray(lOCV_TQE_OCV1.Text);
                    byte[] Revend= Util.HexStringToByteArray(lOCV_TQEOverTimeLimit.Text);
                    byte[] TOC = Util.HexStringToByteArray(lOCV_OVER15_OCV1.Text+ lOCV_DFC_FWCode.Text+ lOCV_DFC_HWCode.Text);
                    byte[] TEC3 = Util.HexStringToByteArray(lOCV_BEK_BOOTCode.Text);
                    byte[] TEC4 = Util.HexStringToByteArray(lOCV_PF_BLK_A1.Text);
                    byte[] label1 = Util.HexStringToByteArray(lOCV_AFE1.Text);
                    byte[] label2 = Util.HexStringToByteArray(lOCV_AFE2.Text);

                    // Two zero bytes reserve the CRC slot, so the concatenated array already has
                    // its final length: 75 data bytes plus 2 CRC bytes.
                    byte[] crcdata = new byte[2];
                    dataSOC = dataVer.Concat(dataWriteControl).Concat(dataOCV1).Concat(dataOCV2).Concat(dataHighTempOCVRelax).Concat(dataLowTempOCV2).Concat(dataLowTempOCVRelax).Concat(TQFCount).Concat(TQECount)
                        .Concat(TQFC).Concat(TQEC).Concat(Revend).Concat(TOC).Concat(TEC3).Concat(TEC4).Concat(label1).Concat(label2)
                        .Concat(crcdata).ToArray().Clone() as byte[];
                    //数量不对
                    if (dataSOC.Length != 77)
                    {
                        // A length other than 77 means some field held the wrong number of hex
                        // digits, so nothing is sent and the write is treated as failed.
                        GotoFailBMSOffline();
                        return;
                    }
                    // The CRC covers bytes 0 to 74 and is stored high byte first. For example, a
                    // CRC of 0x1234 gives dataSOC[75] = 0x12 and dataSOC[76] = 0x34.
                    UInt16 CRC = Util.CalculateCrc(dataSOC, dataSOC.Length - 2);
                    dataSOC[75] = (byte)(CRC >> 8);
                    dataSOC[76] = (byte)CRC;
                    await myCommonCommands2.SetEEV_OCV_CONFIGAsync(dataSOC, progress, cancelTokenSource.Token);
                }
                // Port value 0x10 is sent with the OpenFirsttChg user setting before the end of
                // the sequence.
                myCommonCommands2.SetPreChgPort((byte)0x10, ServerPlatform.Properties.Settings.Default.OpenFirsttChg, progress, cancelTokenSource.Token);
                progress.Report("EndCmd", null);
                // The configured pause comes before the reset command is sent.
                await Task.Delay(Pro.WaitingForGetResultTime);
                progress.Report("SendResetCmd", null);
                // The reset is the last command of the write sequence; the read-back below runs
                // only after it returns.
                await myCommonCommands2.SendResetCmdAsync(0, progress, cancelTokenSource.Token);
            }
            catch (Exception ex)
            {
                // Any exception from building the strings through the reset is logged and treated
                // as a failed write.
                Util.ErrorLogTxt(ex);
                GotoFailBMSOffline();
                return;
            }
            // The success notice is shown before the flags are read, so a warning found afterwards
            // does not withdraw it.
            HelperPro.Info.Show(ServerPlatform.Properties.Resources.WRITE_THEBATTERYINFOSUCC, true);
            // The fault flags are read after the reset, so they reflect the board's state after
            // the new settings. The read records into the battery diagnosis' report and results;
            // with no diagnosis run before, it gets empty ones.
            if (m_batteryDetail == null) m_batteryDetail = new BatteryDetail();
            if (m_Result == null) m_Result = new TestResult();
            // The fault flags are decoded under the synthetic test point, and success is set to
            // that call's result.
            success = await GetCANWarningAsync(progress, cancelTokenSource.Token, TestPointDefinition);
            HelperPro.Info.Show(ServerPlatform.Properties.Resources.READING_BATTERYINFO, true);
            // After the flags, the battery data is read again under the same test point.
            await ReadSOCAfterWriteAsync(progress, cancelTokenSource.Token, TestPointDefinition);
            // Re-enabling happens here, after the read-back has finished.
            SetControlEnable();
        }
    }
    #endregion

}
