/*
 * Reads a fixed series of battery values through async commands and shows each one in a label on
 * the battery-info tab. LoadBattery_MFG_Information calls SetStopState and then awaits
 * ReadPowerDataTask, passing progress5 and the token of the shared cancelTokenSource.
 * ReadPowerDataTask reports a step name before each command. A null reply shows "N/A", a one-byte
 * reply is usually shown as is, and longer replies are decoded as 16-bit values. Cell voltages go
 * into the shared Read_All_CellV array and are then drawn by DisplayImages. Any exception stops
 * the sequence, is logged, and makes the task return false.
 */
using NLog;
using System;
using System.Data;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.IO.Ports;

namespace TorvaVex
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Battery-info tab: clears the labels and reads them again from the battery.
        /// </summary>
        private async void LoadBattery_MFG_Information()
        {
            // SetStopState runs before the first command is sent, and the read itself is awaited.
            SetStopState();
            await ReadPowerDataTask(progress5, cancelTokenSource.Token);
        }

        private async Task<bool> ReadPowerDataTask(ProgressHandler progress, CancellationToken cancelToken)
        {
            try
            {
                // Scratch value reused for each masked status bit below.
                int i32Temp;
                progress.Report("GetManufactureName");
                byte[] bManuName = await myCommonCommands2.GetManufactureNameAsync(progress, cancelTokenSource.Token);
                // A single byte is shown as its number. Longer replies keep only letters, digits
                // and '/', so the bytes "AB-1" followed by a zero byte show as "AB1".
                if (bManuName == null)
                    lblManuName.Content = "N/A";
                else if (bManuName.Length == 1)
                    lblManuName.Content = bManuName[0].ToString();
                else
                    lblManuName.Content = Regex.Replace(Encoding.ASCII.GetString(bManuName), "[^a-zA-Z0-9/]", "");
                // Each short await lets the dispatcher run queued work, such as redrawing the
                // label just set, before the next command.
                await Task.Delay(1);

                progress.Report("GetBarcode");
                byte[] bBarcode = await myCommonCommands2.GetFinishedCodeAsync(progress, cancelTokenSource.Token);
                // Unlike the name, the barcode is decoded as ASCII without any filtering.
                if (bBarcode == null)
                    lblBatteryInfoSN.Content = "N/A";
                else
                    lblBatteryInfoSN.Content = Encoding.ASCII.GetString(bBarcode);
                await Task.Delay(1);

                progress.Report("GetCellVCMD1");
                byte[] bCellVMD;
                // Tries up to three times; setting i to 3 ends the loop after the first non-null
                // reply. Each value is low byte first, so bytes 0x10,0x0E give 16 + 14*256 = 3600.
                // A trailing odd byte is ignored.
                for (int i = 0; i < 3; i++)
                {
                    bCellVMD = await myCommonCommands2.GetCellVCMD1Async(progress, cancelToken);
                    if (bCellVMD != null)
                    {
                        i = 3;
                        for (int j = 0; j < bCellVMD.Length / 2; j++)
                        {
                            Read_All_CellV[j] = (UInt16)((bCellVMD[j * 2] + bCellVMD[j * 2 + 1] * 256));
                        }
                    }
                }
                progress.Report("GetCellVCMD2");
                // The second command fills from index 7 on, so a 12-byte reply writes
                // Read_All_CellV[7] to [12]. If both tries fail, earlier values stay in place.
                for (short i = 0; i < 3; i++)
                {
                    bCellVMD = await myCommonCommands2.GetCellVCMD2Async(progress, cancelToken);
                    if (bCellVMD != null)
                    {
                        i = 3;
                        for (int j = 7; j < 7 + bCellVMD.Length / 2; j++)
                        {
                            Read_All_CellV[j] = (UInt16)((bCellVMD[(j - 7) * 2] + bCellVMD[(j - 7) * 2 + 1] * 256));
                        }
                    }
                }
                // The argument passed to DisplayImages depends only on whether the window is
                // maximized.
                if (WindowState != WindowState.Maximized)
                    DisplayImages(stackPanel, -4);
                else
                    DisplayImages(stackPanel, 5);
                await Task.Delay(1);

                progress.Report("GetVersion");
                byte[] bVersion = await myCommonCommands2.GetVersionAsync(progress, cancelToken);
                // A null or one-byte reply shows "N/A" for both labels. With two bytes, byte 1 is
                // firmware and byte 0 is hardware. With three or more, byte 2 is hardware and byte
                // 0 is not used.
                if (bVersion == null)
                {
                    lblBatteryInfoFW.Content = "N/A";
                    lblBatteryInfoHW.Content = "N/A";
                }
                else if (bVersion.Length == 1)
                {
                    lblBatteryInfoFW.Content = "N/A";
                    lblBatteryInfoHW.Content = "N/A";
                }
                else if (bVersion.Length == 2)
                {
                    lblBatteryInfoFW.Content = "V" + bVersion[1];
                    lblBatteryInfoHW.Content = "V" + bVersion[0];
                }
                else if (bVersion.Length >= 3)
                {
                    lblBatteryInfoFW.Content = "V" + bVersion[1];
                    lblBatteryInfoHW.Content = "V" + bVersion[2];
                }
                await Task.Delay(1);

                progress.Report("GetBMSStatus");
                byte[] BMSStatus = await myCommonCommands2.GetBMSStatusAsync(progress, cancelToken);
                // Needs at least seven bytes because byte 6 may be read. Shorter replies leave
                // these labels unchanged.
                if (BMSStatus != null && BMSStatus.Length >= 7)
                {
                    // With a non-empty HardwareType, bit 0x40 of byte 1 is tested; otherwise bit
                    // 0x4 of byte 6 is used. The & 0xFF has no effect on a byte.
                    if (HardwareType!="")
                        i32Temp = BMSStatus[1] & 0xFF & 0x40;
                    else
                        i32Temp = BMSStatus[6] & 0xFF & 0x4;
                    // GetName returns the ProtectActive member whose value equals the masked
                    // result, 0 or the bit. It returns null if no member has that value.
                    lblBatteryInfoUBP.Content = Enum.GetName(typeof(ProtectActive), i32Temp);

                    // The remaining flags are single bits of byte 1, from 0x20 down to 0x1, each
                    // shown in its own label.
                    i32Temp = BMSStatus[1] & 0xFF & 0x20;
                    lblBatteryInfoOTP.Content = Enum.GetName(typeof(ProtectActive), i32Temp);

                    i32Temp = BMSStatus[1] & 0xFF & 0x10;
                    lblBatteryInfoDOCP.Content = Enum.GetName(typeof(ProtectActive), i32Temp);

                    i32Temp = BMSStatus[1] & 0xFF & 0x8;
                    lblBatteryInfoUTP.Content = Enum.GetName(typeof(ProtectActive), i32Temp);

                    i32Temp = BMSStatus[1] & 0xFF & 0x4;
                    lblBatteryInfoCOCP.Content = Enum.GetName(typeof(ProtectActive), i32Temp);

                    i32Temp = BMSStatus[1] & 0xFF & 0x2;
                    lblBatteryInfoUVP.Content = Enum.GetName(typeof(ProtectActive), i32Temp);

                    i32Temp = BMSStatus[1] & 0xFF & 0x1;
                    lblBatteryInfoOVP.Content = Enum.GetName(typeof(ProtectActive), i32Temp);
                }
                await Task.Delay(1);

                progress.Report("GetTemp");
                byte[] bTemp = await myCommonCommands2.GetTempAsync(progress, cancelToken);
                if (bTemp == null)
                {
                    lblBatteryInfoTemp.Content = "N/A";
                }
                else if (bTemp.Length == 1)
                {
                    lblBatteryInfoTemp.Content = bTemp[0] + "℃";
                }
                else if (bTemp.Length >= 2)
                {
                    // Read as a signed value in tenths of a kelvin. For example, 2981 gives (2981
                    // - 2731) / 10.0 = 25.0℃.
                    lblBatteryInfoTemp.Content = Convert.ToDouble((BitConverter.ToInt16(bTemp, 0) - 2731) / 10.0).ToString("0.0") + "℃";
                }
                await Task.Delay(1);

                progress.Report("GetBattV");
                byte[] bBattV = await myCommonCommands2.GetBattVAsync(progress, cancelToken);
                if (bBattV == null)
                {
                    lblBatteryInfoVol.Content = "N/A";
                }
                else if (bBattV.Length == 1)
                {
                    lblBatteryInfoVol.Content = bBattV[0] + "mV";
                }
                else if (bBattV.Length >= 2)
                {
                    // An unsigned millivolt value in host byte order; on a little-endian host,
                    // bytes 0x10,0x27 show "10000mV".
                    lblBatteryInfoVol.Content = Convert.ToString(BitConverter.ToUInt16(bBattV, 0)) + "mV";
                }
                await Task.Delay(1);

                progress.Report("GetCurrent");
                byte[] bCurrent = await myCommonCommands2.GetCurrentAsync(progress, cancelToken);
                if (bCurrent == null)
                    lblBatteryInfoCur.Content = "N/A";
                else if (bCurrent.Length == 1)
                    lblBatteryInfoCur.Content = bCurrent[0] + "A";
                else
                {
                    // Signed milliamps converted to amps, so bytes 0x18,0xFC on a little-endian
                    // host give -1000, shown as -1A. An empty reply throws here and goes to the
                    // catch.
                    Int16 temp3 = BitConverter.ToInt16(bCurrent, 0);
                    lblBatteryInfoCur.Content = Convert.ToDouble(temp3 / 1000.0) + "A";
                }
                await Task.Delay(1);

                progress.Report("GetSOH");
                byte[] bSOH = await myCommonCommands2.GetSOHAsync(progress, cancelToken);
                // Only the first byte is used; an empty reply throws in the else branch.
                if (bSOH == null)
                {
                    lblBatteryInfoSOH.Content = "N/A";
                }
                else
                    lblBatteryInfoSOH.Content = bSOH[0] + "%";
                await Task.Delay(1);

                progress.Report("GetRelativeSOC");
                byte[] bSOC = await myCommonCommands2.GetRelativeSOCAsync(progress, cancelToken);
                // Two or more bytes are read as an unsigned percentage.
                if (bSOC == null)
                    lblBatteryInfoSOC.Content = "N/A";
                else if (bSOC.Length == 1)
                    lblBatteryInfoSOC.Content = bSOC[0] + "%";
                else
                    lblBatteryInfoSOC.Content = Convert.ToString(BitConverter.ToUInt16(bSOC, 0)) + "%";
                await Task.Delay(1);

                progress.Report("GetFCC");
                byte[] bFCC = await myCommonCommands2.GetFCCAsync(progress, cancelToken);
                // Capacity arrives in mAh and is shown in Ah with two decimals, so 5200 shows
                // "5.20Ah". The remaining-capacity and DC readings below use the same scaling.
                if (bFCC == null)
                    lblBatteryInfoFCC.Content = "N/A";
                else if (bFCC.Length == 1)
                    lblBatteryInfoFCC.Content = (bFCC[0] / 1000.0).ToString("0.00") + "Ah";
                else
                    lblBatteryInfoFCC.Content = (BitConverter.ToUInt16(bFCC, 0) / 1000.0).ToString("0.00") + "Ah";
                await Task.Delay(1);

                progress.Report("GetCycleCount");
                byte[] bCycleCount = await myCommonCommands2.GetCycleCountAsync(progress, cancelToken);
                // Two or more bytes are read as an unsigned count.
                if (bCycleCount == null)
                    lblBatteryInfoCycleCount.Content = "N/A";
                else if (bCycleCount.Length == 1)
                    lblBatteryInfoCycleCount.Content = bCycleCount[0].ToString();
                else
                    lblBatteryInfoCycleCount.Content = Convert.ToString(BitConverter.ToUInt16(bCycleCount, 0));
                await Task.Delay(1);

                progress.Report("GetRemainSOC");
                byte[] bRemainSOC = await myCommonCommands2.GetRemainSOCAsync(progress, cancelToken);
                if (bRemainSOC == null)
                    lblBatteryInfoRemainSOC.Content = "N/A";
                else if (bRemainSOC.Length == 1)
                    lblBatteryInfoRemainSOC.Content = (bRemainSOC[0] / 1000.0).ToString("0.00") + "Ah";
                else
                    lblBatteryInfoRemainSOC.Content = (BitConverter.ToUInt16(bRemainSOC, 0) / 1000.0).ToString("0.00") + "Ah";
                await Task.Delay(1);

                progress.Report("GetDC");
                byte[] bRatingCap = await myCommonCommands2.GetDCAsync(progress, cancelToken);
                if (bRatingCap == null)
                    lblBatteryInfoRatingCap.Content = "N/A";
                else if (bRatingCap.Length == 1)
                    lblBatteryInfoRatingCap.Content = (bRatingCap[0] / 1000.0).ToString("0.00") + "Ah";
                else
                    lblBatteryInfoRatingCap.Content = (BitConverter.ToUInt16(bRatingCap, 0) / 1000.0).ToString("0.00") + "Ah";
                await Task.Delay(1);
                // Progress is reset only when every step finished without an exception.
                progress.Reset(1);
                return true;
            }
            catch (Exception Ex)
            {
                // Any exception from a command or from decoding is logged here and skips the
                // remaining reads. Labels already set keep their new values.
                Util.ErrorLogTxt(Ex);
                return false;
            }
        }

    }
}
