/*
 * Runs single battery test points for the main window. TestPoint_handle picks a check by the test
 * point's name, and each check reads data from the battery through myCommonCommands2, retrying up
 * to three times with a 500 ms pause before each read. Each check shows the values in labels,
 * records them in m_Result, and fills the m_batteryDetail explanations from the test point's
 * nominal values when it fails. The version check also sets HardwareType from the battery's
 * hardware and firmware type strings, and the BMS status check reads that field to choose which
 * status bit means a balance fault. A null reply on a check's last attempt clears
 * IsCommunicationInDiagnosis.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using HexStr = System.Byte[];
using DBLib;
using System.Text.RegularExpressions;
using System.Security;
using TorvaVex.Functions;
using static TorvaVex.Functions.TestCourse;
using System.Xml.Serialization;
namespace TorvaVex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Dispatches on the exact test point name and returns the check's pass or fail result. Any
        /// exception is logged and turned into false, including those the checks throw when a
        /// nominal value cannot be read.
        /// </summary>
        async Task<bool> TestPoint_handle(Functions.TestCourse.TestPointClass TestPointDefinition, ProgressHandler progress, CancellationToken cancelToken)
        {
            bool bRet = false;
            try
            {
                switch (TestPointDefinition.TestPointName)
                {
                    case "CheckTemperature":
                        bRet = await TS_CheckTemperature(TestPointDefinition, progress, cancelToken);
                        break;
                    // StandbyCurrent passes without reading anything from the battery.
                    case "StandbyCurrent":
                        bRet = true;
                        break;
                    case "WarrantyPeriod":
                        bRet = await TS_WarrantyPeriod(TestPointDefinition, progress, cancelToken);
                        break;
                    case "BMSStatus":
                        bRet = await TS_BMSStatus(TestPointDefinition, progress, cancelToken);
                        break;
                    case "CellVoltage":
                        bRet = await TS_CellVoltage(TestPointDefinition, progress, cancelToken);
                        break;
                    case "CheckSOC":
                        bRet = await TS_CheckSOC(TestPointDefinition, progress, cancelToken);
                        break;
                    case "CheckSOH":
                        bRet = await TS_CheckSOH(TestPointDefinition, progress, cancelToken);
                        break;
                    case "CheckFCC":
                        bRet = await TS_CheckFCC(TestPointDefinition, progress, cancelToken);
                        break;
                    case "ReadOtherParas":
                        bRet = await TS_ReadOtherParas(TestPointDefinition, progress, cancelToken);
                        break; 
                    case "ReadCANBatteryWarning":
                        bRet = await TS_ReadCANWarning(TestPointDefinition, progress, cancelToken);
                        break;
                    case "CheckVersion":
                        bRet = await TS_CheckVersion(TestPointDefinition, progress, cancelToken);
                        break;
                    case "BatterySerial":
                        bRet = await TS_BatterySerial(TestPointDefinition, progress, cancelToken);
                        break;
                    // A name not listed here leaves bRet false, so an unknown test point fails.
                    default:
                        break;
                }
            }
            catch (System.ApplicationException ex)
            {
                Util.ErrorLogTxt(ex);
                bRet = false;
            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// CheckVersion
        /// </summary>
        /// <param name="TestPointDefinition"></param>
        /// <param name="progress"></param>
        /// <param name="cancelToken"></param>
        /// <returns></returns>
        async Task<bool> TS_CheckVersion(Functions.TestCourse.TestPointClass TestPointDefinition, ProgressHandler progress, CancellationToken cancelToken)
        {
            bool bRet = false;

            string sRet = string.Empty;
            ushort FWVersion = 0;
            // The nominal firmware version is kept under BMS_VersionBuild and the hardware version
            // under BMS_VersionMajor. If either cannot be read, the method throws with the
            // returned message.
            if (!TestPointDefinition.GetNominalValue(out FWVersion, DBLib.VehiclesDBAccess.ValueTypes.BMS_VersionBuild, out sRet))
            {
                throw new Exception(sRet);
            }
            ushort HWVersion = 0;
            if (!TestPointDefinition.GetNominalValue(out HWVersion, DBLib.VehiclesDBAccess.ValueTypes.BMS_VersionMajor, out sRet))
            {
                throw new Exception(sRet);
            }

            HexStr hexversion = null;
            int readtimes = 0;

            progress.Report("GetVersion");
            // Up to three attempts are made; the check at the top of the loop ends it once an
            // earlier attempt has passed. The hardware type is read again on every attempt,
            // including those that fail.
            for (readtimes = 0; readtimes < 3; readtimes++)
            {
                if (bRet)
                {
                    break;
                }
                // The labels are cleared on each attempt, so after the loop they show only what
                // the last reply produced.
                lblBatteryFW.Content = "";
                lblBatteryHW.Content = "";
                Thread.Sleep(500);
                hexversion = await myCommonCommands2.GetVersionAsync(progress, cancelTokenSource.Token);
                if (hexversion == null)
                {
                    m_batteryDetail.FWExplanation = "The FirmwareVersion is null!";
                    m_batteryDetail.HWExplanation = "The HardwareVersion is null!";
                    bRet = false;
                }
                else if (hexversion.Length == 1)
                {
                    m_batteryDetail.FWExplanation = "The FirmwareVersion is null!";
                    m_batteryDetail.HWExplanation = "The HardwareVersion is null!";
                    bRet = false;
                }
                else if (hexversion.Length == 2)
                {
                    lblBatteryFW.Content = "V" + hexversion[1];
                    lblBatteryHW.Content = "V" + hexversion[0];
                    // A nominal firmware version of 0 accepts any version.
                    if (FWVersion == 0)
                        bRet = true;
                    else
                    {
                        if (FWVersion == hexversion[1])
                            bRet = true;
                    }
                }
                else if (hexversion.Length >= 3)
                {
                    lblBatteryFW.Content = "V" + hexversion[1];
                    lblBatteryHW.Content = "V" + hexversion[2];
                    if (FWVersion == 0)
                        bRet = true;
                    else
                    {
                        if (FWVersion == hexversion[1] && HWVersion == hexversion[2])
                            bRet = true;
                    }
                }

                HexStr hexHWType = await myCommonCommands2.GetHWTypeAsync(progress, cancelTokenSource.Token);
                if (hexHWType != null)
                {
                    // The reply is decoded as ASCII and every character outside A–Z, a–z and 0–9
                    // is removed, so padding or separators do not affect the prefix test. Only the
                    // first six characters are tested; Contains on a six-character slice with a
                    // six-character pattern is an exact match.
                    string sHWType = Regex.Replace(Encoding.ASCII.GetString(hexHWType), "[^a-zA-Z0-9]", "");
                    if (sHWType.Length >= 6)
                    {
                        // For the BPTSAA and BPTSD1 prefixes, the firmware type string picks the
                        // hardware type. If that read returns null, HardwareType keeps whatever
                        // value it had before.
                        if (sHWType.Substring(0, 6).Contains("BPTSAA") || sHWType.Substring(0, 6).Contains("BPTSD1"))
                        {
                            HexStr hexFWType = await myCommonCommands2.GetFWTypeAsync(progress, cancelTokenSource.Token);
                            if (hexFWType != null)
                            {
                                string sFWType = Regex.Replace(Encoding.ASCII.GetString(hexFWType), "[^a-zA-Z0-9]", "");
                                if (sFWType == "TLEAB1")
                                    HardwareType = "SR20-shimano";
                                else if(sFWType == "TLEAA2")
                                    HardwareType = "Yinyu";
                                else
                                    HardwareType = "SR20";
                            }
                        }
                        else if(sHWType.Substring(0, 6).Contains("BPTSA1"))
                        {
                            HexStr hexFWType = await myCommonCommands2.GetFWTypeAsync(progress, cancelTokenSource.Token);
                            if (hexFWType != null)
                            {
                                string sFWType = Regex.Replace(Encoding.ASCII.GetString(hexFWType), "[^a-zA-Z0-9]", "");
                                // Under the BPTSA1 prefix, only the exact firmware string
                                // TLEAD1100 maps to SR20, and any other non-null string maps to
                                // DT12.
                                if (sFWType == "TLEAD1100")
                                    HardwareType = "SR20";
                                else
                                    HardwareType = "DT12";
                            }
                            else
                            {
                                HardwareType = ""; ;
                            }
                        }
                        else
                        {
                            // A missing, short or unknown hardware type clears HardwareType.
                            // TS_BMSStatus then reads its balance fault from the alternate status
                            // byte.
                            HardwareType = "";
                        }
                    }
                    else
                    {
                        HardwareType = "";
                    }
                }
                else
                {
                    HardwareType = "";
                }
            }

            // hexversion holds only the last attempt's reply. If that reply is null, the link is
            // marked as lost and nothing is recorded. A one-byte reply does not stop here.
            if (hexversion == null)
            {
                IsCommunicationInDiagnosis = false;
                return false;
            }
            // The label texts are recorded as shown, so they are empty when the last reply had
            // fewer than two bytes.
            m_Result.AddExtendedResult(TestPointDefinition, 1, DBLib.VehiclesDBAccess.ValueTypes.BMS_VersionBuild, lblBatteryFW.Content);
            m_Result.AddExtendedResult(TestPointDefinition, 1, DBLib.VehiclesDBAccess.ValueTypes.BMS_VersionMajor, lblBatteryHW.Content);
            m_Result.AddExtendedResult(TestPointDefinition, 1, DBLib.VehiclesDBAccess.ValueTypes.BMS_SoftwareVersion, Util.SoftwareVersion);
            if (!bRet)
            {
                if (hexversion == null)
                {
                    m_batteryDetail.FWExplanation = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_VersionBuild);
                    m_batteryDetail.HWExplanation = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_VersionMajor);
                }
                else
                {
                    // For replies of three or more bytes, only the mismatching part gets the
                    // nominal explanation. For shorter replies both explanations are set, because
                    // the hardware byte is either not compared or absent.
                    if (hexversion.Length > 2)
                    {
                        if (FWVersion != hexversion[1])
                        {
                            m_batteryDetail.FWExplanation = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_VersionBuild);
                        }
                        if (HWVersion != hexversion[2])
                        {
                            m_batteryDetail.HWExplanation = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_VersionMajor);
                        }
                    }
                    else
                    {
                        m_batteryDetail.FWExplanation = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_VersionBuild);
                        m_batteryDetail.HWExplanation = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_VersionMajor);
                    }
                }
            }

            return bRet;
        }

        /// <summary>
        /// BMSStatus
        /// </summary>
        /// <param name="TestPointDefinition"></param>
        /// <param name="progress"></param>
        /// <param name="cancelToken"></param>
        /// <returns></returns>
        async Task<bool> TS_BMSStatus(Functions.TestCourse.TestPointClass TestPointDefinition, ProgressHandler progress, CancellationToken cancelToken)
        {
            bool bRet = false;
            System.Text.StringBuilder sResult = new StringBuilder();

            // Each alarm starts at a nonzero value, which means raised. If no attempt produces a
            // seven-byte reply, every alarm stays raised and the failure path lists them all.
            int HighTempAlarm = 1;
            int LowTempAlarm = 1;
            int OverCurrentAlarm = 1;
            int ShortCircuitAlarm = 1;
            int LowPowerAlarm = 1;
            int FullyCharged = 1;
            int BalanceAlarm = 1;
           
            progress.Report("GetBMSStatus");
            HexStr hexBMSStatus = null;
            // Up to three reads; the loop stops early once an attempt passes.
            for (int readtimes = 0; readtimes < 3; readtimes++)
            {
                if (bRet)
                {
                    break;
                }
                lblBMSStatus.Text = "";
                Thread.Sleep(500);
                hexBMSStatus = await myCommonCommands2.GetBMSStatusAsync(progress, cancelTokenSource.Token);
                if (hexBMSStatus == null)
                {
                    // sResult is never cleared between attempts, so the explanation can repeat
                    // this message once per failed attempt, and the alarm texts are appended after
                    // it.
                    sResult.Append("The BMSStatus is null!");
                    m_batteryDetail.BMSStatusExplanation = sResult.ToString();
                    bRet = false;
                }
                else if (hexBMSStatus.Length >= 7)
                {
                    lblBMSStatus.Text = "";
                    // When the version check found a hardware type, the balance fault is bit 0x40
                    // of byte 1. Otherwise it is bit 0x04 of byte 6 and is shown as a bad cell.
                    if (this.HardwareType != "")
                    {
                        BalanceAlarm = (hexBMSStatus[1] & 0xFF) & 0x40;
                        lblBMSStatus.AppendText(BalanceAlarm == 0 ? "" : "Cell Volt Diff;");
                    }
                    else
                    {
                        BalanceAlarm = (hexBMSStatus[6] & 0xFF) & 0x04;
                        lblBMSStatus.AppendText(BalanceAlarm == 0 ? "" : "Bad Cell;");
                    }
                    HighTempAlarm = (hexBMSStatus[1] & 0xFF) & 0x20;
                    lblBMSStatus.AppendText(HighTempAlarm == 0 ? "" : "Over Temperature;");
                    OverCurrentAlarm = (hexBMSStatus[1] & 0xFF) & 0x10;
                    lblBMSStatus.AppendText(OverCurrentAlarm == 0 ? "" : "Over Discharge Current;");
                    LowTempAlarm = (hexBMSStatus[1] & 0xFF) & 0x08;
                    lblBMSStatus.AppendText(LowTempAlarm == 0 ? "" : "Low Temperature;");
                    ShortCircuitAlarm = (hexBMSStatus[1] & 0xFF) & 0x04;
                    lblBMSStatus.AppendText(ShortCircuitAlarm == 0 ? "" : "Over Charge Current;");
                    LowPowerAlarm = (hexBMSStatus[1] & 0xFF) & 0x02;
                    lblBMSStatus.AppendText(LowPowerAlarm == 0 ? "" : "Low Cell Voltage;");
                    FullyCharged = (hexBMSStatus[1] & 0xFF) & 0x01;
                    lblBMSStatus.AppendText(FullyCharged == 0 ? "" : Ot.Gtm(Tg.CE_Errors, "FullCharge", "The battery is fully charged.") + ";");
                    // With no bits set, the label ends in "OK" and the check passes. For example,
                    // byte 1 = 0x21 raises over temperature along with full charge, so the check
                    // fails.
                    if (HighTempAlarm == 0 && OverCurrentAlarm == 0 && LowTempAlarm == 0 && ShortCircuitAlarm == 0 && LowPowerAlarm == 0 && FullyCharged == 0 && BalanceAlarm == 0)
                    {
                        lblBMSStatus.AppendText("OK");
                        bRet = true;
                    }
                    else if (HighTempAlarm == 0 && OverCurrentAlarm == 0 && LowTempAlarm == 0 && ShortCircuitAlarm == 0 && LowPowerAlarm == 0 && FullyCharged != 0 && BalanceAlarm == 0)
                    {
                        bRet = true;
                    }
                }
                else
                {
                    sResult.Append("The BMSStatus is null!");
                    m_batteryDetail.BMSStatusExplanation = sResult.ToString();
                    bRet = false;
                }
            }
            // Only a null reply on the last attempt counts as lost communication; the check then
            // returns without recording a result.
            if (hexBMSStatus == null)
            {
                IsCommunicationInDiagnosis = false;
                return false;
            }
            m_Result.AddExtendedResult(TestPointDefinition, 1, DBLib.VehiclesDBAccess.ValueTypes.BMS_Status, lblBMSStatus.Text);
            // Each alarm that is still raised adds its nominal value text. The fully-charged bit
            // adds nothing because it never causes a failure on its own. Both balance-bit layouts
            // map to the same explanation key.
            if (!bRet)
            {
                if (HighTempAlarm != 0)
                {
                    string sRet = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_HighTempAlarm);
                    sResult.Append(sRet + ";");
                }
                if (OverCurrentAlarm != 0)
                {
                    string sRet = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_OverCurrentAlarm);
                    sResult.Append(sRet + ";");
                }
                if (LowTempAlarm != 0)
                {
                    string sRet = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_LowTempAlarm);
                    sResult.Append(sRet + ";");
                }
                if (ShortCircuitAlarm != 0)
                {
                    string sRet = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_ShortCircuitAlarm);
                    sResult.Append(sRet + ";");
                }
                if (LowPowerAlarm != 0)
                {
                    string sRet = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_LowPowerAlarm);
                    sResult.Append(sRet + ";");
                }
                if (BalanceAlarm != 0)
                {
                    string sRet = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_BatteryBalalnceAlarm);
                    sResult.Append(sRet + ";");
                }
                m_batteryDetail.BMSStatusExplanation = sResult.ToString();
            }
            return bRet;
        }

        /// <summary>
        /// BatterySerial
        /// </summary>
        /// <param name="TestPointDefinition"></param>
        /// <param name="progress"></param>
        /// <param name="cancelToken"></param>
        /// <returns></returns>
        async Task<bool> TS_BatterySerial(Functions.TestCourse.TestPointClass TestPointDefinition, ProgressHandler progress, CancellationToken cancelToken)
        {
            bool bRet = false;
            progress.Report("GetBarcode");

            string sRet = string.Empty;

            ushort MinChar = 0;
            // A failed read of the serial-length nominal value throws, and TestPoint_handle turns
            // that into a failure.
            if (!TestPointDefinition.GetNominalValue(out MinChar, DBLib.VehiclesDBAccess.ValueTypes.BMS_SN_Length, out sRet))
            {
                throw new Exception(sRet);
            }
            // Up to three reads; the loop stops early once an attempt passes.
            for (int readtimes = 0; readtimes < 3; readtimes++)
            {
                if (bRet)
                {
                    break;
                }
                Thread.Sleep(500);
                // The serial is reset before each read, so a null or empty reply shows as "N/A"
                // rather than keeping a previous value.
                m_TestInfo.SerialNumber = "";
                HexStr SerialNumber = await myCommonCommands2.GetFinishedCodeAsync(progress, cancelTokenSource.Token);
                if (SerialNumber != null)
                    m_TestInfo.SerialNumber = Encoding.ASCII.GetString(SerialNumber);
                if (m_TestInfo.SerialNumber == "")
                    m_TestInfo.SerialNumber = "N/A";
                // A 16-character serial passes on any attempt.
                if (m_TestInfo.SerialNumber != "N/A" && m_TestInfo.SerialNumber.Length == 16)// 只取前16个字符
                {
                    bRet = true;
                }
                else if (m_TestInfo.SerialNumber != "N/A" && m_TestInfo.SerialNumber.Length > 16 && readtimes == 2)
                {
                    bRet = true;
                }
            }
            // Only the label is cut to 16 characters; m_TestInfo.SerialNumber keeps the whole
            // string. Shorter values, including "N/A", are shown as they are.
            if (m_TestInfo.SerialNumber.Length >= 16)
                lblBatterySerial.Content = m_TestInfo.SerialNumber.Substring(0, 16);
            else
                lblBatterySerial.Content = m_TestInfo.SerialNumber;
            // A failed serial check uses the nominal serial-length text as its explanation.
            if (!bRet)
            {
                string sRetTemp = GetBMSNominalValue(TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes.BMS_SN_Length);
                m_batteryDetail.SNExplanation = sRetTemp;
            }
            return bRet;
        }
    }
}
