/*
 * Part of the main window that shows command progress, reads the battery's firmware and hardware
 * identity over the serial link, polls the connection on a timer, fills certain tab pages when
 * they are selected, and takes the device out of PSP mode before the window closes. Progress
 * reports can arrive on any thread and are moved to the UI thread before the bar is touched.
 * GetFirmwareVersionList fills OtherValues.BatteryVersion and HardwareType, and the loader for tab
 * index 6 shows the version it leaves behind. The timer tick turns the timer off for its whole
 * async run, so no new tick starts while an earlier one is still awaiting.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TorvaVex.Functions;

namespace TorvaVex
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        public static uint PAGE_NUM = 0;

        /// <summary>
        /// Applies one progress report to UcProcessBar. The label is the command type's text when
        /// CmdType is set, otherwise the percent description, followed by "...". For example,
        /// Percent 40 with a null CmdType and the description "Reading" shows "Reading..." with the
        /// bar visible. A percent of 100 or more resets the bar's timer and hides the bar.
        /// </summary>
        private void OnProgress(ProgressArg obj)
        {
            // The bar is a UI element, so a call from another thread takes the Invoke branch
            // below, which runs the same steps synchronously on the dispatcher thread. Any change
            // to one branch must also be made in the other.
            if (Dispatcher.CheckAccess())
            {
                UcProcessBar.WorkName = (obj.CmdType?.ToString() ?? obj.PercentDescription) + "...";
                UcProcessBar.ProgressPercent = obj.Percent;
                UcProcessBar.ProgressValue = obj.Percent; // 加上動畫效果，感覺會跳動

                if (UcProcessBar.ProgressPercent >= 100)
                {
                    UcProcessBar.ResetTimer();
                    UcProcessBar.Visibility = Visibility.Hidden;
                }
                else
                {
                    UcProcessBar.Visibility = Visibility.Visible;
                }
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    UcProcessBar.WorkName = (obj.CmdType?.ToString() ?? obj.PercentDescription) + "...";
                    UcProcessBar.ProgressPercent = obj.Percent;
                    UcProcessBar.ProgressValue = obj.Percent; // 加上動畫效果，感覺會跳動

                    if (UcProcessBar.ProgressPercent >= 100)
                    {
                        UcProcessBar.ResetTimer();
                        UcProcessBar.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        UcProcessBar.Visibility = Visibility.Visible;
                    }
                });
            }
        }
        public static bool Bafang = true;


        /// <summary>
        /// Reads the battery version, asking a second time only if the first reply gave no version,
        /// then works out HardwareType from the cleaned HW and FW type strings. It returns whether
        /// a version was read. HardwareType is set to an empty string whenever a reply is null, the
        /// HW string is too short, or no known prefix matches.
        /// </summary>
        public async Task<bool> GetFirmwareVersionList()
        {
            byte[] Battery_Hardware;
            byte[] FW;
            string kkk;
            // j counts passes, and the loop always makes exactly two. The second pass sends a
            // request only if the first pass did not set bBringBatteryVersion.
            int j = 0;

            bool bBringBatteryVersion = false;
            byte[] temp;
            //目的是為了跳開未收到回應導致程式失去反應。

            while (j < 2)
            {
                if (bBringBatteryVersion == false)
                {
                    temp = await myCommonCommands2.GetVersionAsync(progress, cancelTokenSource.Token); //第一次失敗 第二次就蹦給他過 

                    Battery_Hardware = temp;
                    if (Battery_Hardware == null)
                    {
                        // A null reply clears the version. A reply of 0 or 1 bytes matches no
                        // branch, so it leaves the previous BatteryVersion in place and does not
                        // count as success.
                        OtherValues.BatteryVersion = "";
                    }
                    else if (Battery_Hardware.Length == 2)
                    {
                        // A two-byte reply puts FW in byte 1 and HW in byte 0. For example, {3, 5}
                        // gives "FW:V5 HW:V3".
                        OtherValues.BatteryVersion = "FW:V" + Battery_Hardware[1] + " HW:V" + Battery_Hardware[0];
                        bBringBatteryVersion = true;
                    }
                    else if (Battery_Hardware.Length >= 3)
                    {
                        // With three or more bytes, HW is taken from byte 2 instead and byte 0 is
                        // ignored. For example, {9, 5, 3} gives "FW:V5 HW:V3".
                        OtherValues.BatteryVersion = "FW:V" + Battery_Hardware[1] + " HW:V" + Battery_Hardware[2];
                        bBringBatteryVersion = true;
                    }
                }

                j++;
            }

            //若FW有回應則再去讀HW版本
            if (bBringBatteryVersion)
            {
                Battery_Hardware = await myCommonCommands2.GetHWTypeAsync(progress, cancelTokenSource.Token);
                if (Battery_Hardware != null)
                {
                    // The reply is decoded as ASCII and every character that is not a letter or
                    // digit is removed, so padding and separators do not affect the prefix test.
                    // If fewer than six characters remain, no hardware type is set.
                    kkk = Regex.Replace(Encoding.ASCII.GetString(Battery_Hardware), "[^a-zA-Z0-9]", "");

                    //針對SR20
                    if (kkk.Length >= 6)
                    {
                        // Each code tested here is six characters long, so Contains on the
                        // six-character prefix works as an exact prefix comparison.
                        if (kkk.Substring(0, 6).Contains("BPTSAA") || kkk.Substring(0, 6).Contains("BPTSD1"))
                        {
                            FW = await myCommonCommands2.GetFWTypeAsync(progress, cancelTokenSource.Token);
                            if (FW != null)
                            {
                                string fff = Regex.Replace(Encoding.ASCII.GetString(FW), "[^a-zA-Z0-9]", "");

                                // The FW type is cleaned the same way and must match exactly. Any
                                // other FW string under these two prefixes falls back to "SR20".
                                if (fff == "TLEAB1")
                                    HardwareType = "SR20-shimano";
                                else if (fff == "TLEAA2")
                                    HardwareType = "Yinyu";
                                else
                                    HardwareType = "SR20";
                            }
                            else
                            {
                                HardwareType = "";
                            }
                        }
                        else if (kkk.Substring(0, 6).Contains("BPTSA1"))
                        {
                            FW = await myCommonCommands2.GetFWTypeAsync(progress, cancelTokenSource.Token);
                            if (FW != null)
                            {
                                string fff = Regex.Replace(Encoding.ASCII.GetString(FW), "[^a-zA-Z0-9]", "");

                                // Under BPTSA1, only an exact "TLEAD1100" gives "SR20". Every
                                // other cleaned FW string, including an empty one, gives "DT12".
                                if (fff == "TLEAD1100")
                                    HardwareType = "SR20";
                                else
                                    HardwareType = "DT12";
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
            else
            {
                HardwareType = "";
            }
            return bBringBatteryVersion;
        }

        /// <summary>
        /// All three catch blocks do the same thing: they show the disconnected icon and turn the
        /// timer back on under the same IsTimer condition. Because of this, a port error inside
        /// this async void handler neither escapes to the dispatcher nor stops the polling.
        /// </summary>
        private async void COM_timer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Turning the timer off first means no further tick is raised while the awaits
                // below are pending.
                COM_timer.IsEnabled = false;

                // A version read and the connection icon update happen only in battery-only mode.
                // In other modes the tick only runs the poll.
                if (IsOnlyBattery)
                {
                    var xxx = await ReadVersion();
                    bool Connect = xxx;
                    if (Connect)
                    {
                        imgConnect.Source = new BitmapImage(new Uri("Images/connected.PNG", UriKind.Relative));
                    }
                    else
                    {
                        imgConnect.Source = new BitmapImage(new Uri("Images/disconnect.PNG", UriKind.Relative));
                    }
                }
                // The poll (MainWindow.xaml.cs) runs after the check, while the timer is still off.
                await COM_timer_Poll();
                // The timer is turned back on only when IsTimer is set. Otherwise it stays stopped
                // after this tick.
                if (IsTimer)
                    COM_timer.IsEnabled = true;
            }
            catch (InvalidOperationException)
            {
                imgConnect.Source = new BitmapImage(new Uri("Images/disconnect.PNG", UriKind.Relative));
                if (IsTimer)
                    COM_timer.IsEnabled = true;
            }
            catch (UnauthorizedAccessException)
            {
                imgConnect.Source = new BitmapImage(new Uri("Images/disconnect.PNG", UriKind.Relative));
                if (IsTimer)
                    COM_timer.IsEnabled = true;
            }
            catch (Exception)
            {
                imgConnect.Source = new BitmapImage(new Uri("Images/disconnect.PNG", UriKind.Relative));
                if (IsTimer)
                    COM_timer.IsEnabled = true;
            }
        }

        /// <summary>
        /// Loads data for tab indices 4, 5 and 6. Any other index only closes the port. Every
        /// exception is written to the error log and not rethrown, so a page keeps whatever it had
        /// set before the failure.
        /// </summary>
        private async Task TabControl1_LoadPageData(object sender, SelectionChangedEventArgs e)
        {
            // 所有封包共用 serial port，在跳頁時先關閉不必要的 serial port
            try
            {
                this.thePortFunction.mySerialPort.Close();

                #region DebugDiag control riding setting
                if (TabControl1.SelectedIndex == 4)
                {
                    byte[] Battery_Hardware;
                    bool bBringBatteryVersion = false;

                    Battery_Hardware = null;
                    int i = 0;
                    // On the Ananda port type, the riding setting comes from byte 4 of the debug
                    // info. On any other port type, it comes from the last character of the FV
                    // string.
                    if (this.thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda")))
                    {
                        Battery_Hardware = null;
                        var x1 = await myEbikeCommands2.GetDebugInfoAsync(progress, cancelTokenSource.Token);
                        Battery_Hardware = x1;
                        if (Battery_Hardware != null)
                        {
                            // A missing reply or one shorter than five bytes leaves i at 0.
                            if (Battery_Hardware.Length >= 5)
                                i = Battery_Hardware[4];
                        }
                    }
                    else
                    {
                        Battery_Hardware = null;
                        var x1 = await myEbikeCommands2.ReadBafangFVAsync(progress, cancelTokenSource.Token);
                        Battery_Hardware = x1;
                        if (Battery_Hardware != null)
                        {
                            ControlFullName = Encoding.ASCII.GetString(Battery_Hardware);
                            if (ControlFullName != "")
                            {
                                // A last character of C, S or D maps to 1, 2 or 3. For example, a
                                // string ending in "S" gives 2. Any other ending keeps 0.
                                if (ControlFullName.Substring(ControlFullName.Length - 1, 1) == "C")
                                {
                                    i = 1;
                                }
                                else if (ControlFullName.Substring(ControlFullName.Length - 1, 1) == "S")
                                {
                                    i = 2;
                                }
                                else if (ControlFullName.Substring(ControlFullName.Length - 1, 1) == "D")
                                {//Dynamix
                                    i = 3;
                                }
                            }
                        }

                    }

                    // All three boxes are cleared first so that at most one ends up checked. If i,
                    // cast to RidingSetting, matches none of the three cases, all three stay
                    // unchecked.
                    cbxControl.IsChecked = false;
                    cbxStandard.IsChecked = false;
                    cbxDynamic.IsChecked = false;
                    switch ((RidingSetting)i)
                    {
                        case RidingSetting.Control:
                            cbxControl.IsChecked = true;
                            bBringBatteryVersion = true;
                            break;
                        case RidingSetting.Standard:
                            cbxStandard.IsChecked = true;
                            bBringBatteryVersion = true;
                            break;
                        case RidingSetting.Dynamic:
                            cbxDynamic.IsChecked = true;
                            bBringBatteryVersion = true;
                            break;
                    }

                }
                #endregion

                #region Battery and control SN binding

                else if (TabControl1.SelectedIndex == 5)
                {
                    // If no battery SN has been read, both SN labels keep their previous content.
                    if (OtherValues.BatterySN != null)
                    {
                        lblBatterySN2.Content = Regex.Replace(Encoding.ASCII.GetString(OtherValues.BatterySN), "[^a-zA-Z0-9]", "");
                        // The battery's slot shows its SN as hex, the form UnBindBatteryEvent sends.
                        BatterySNBinding1.Content = Util.ByteArrayToHexString(OtherValues.BatterySN);
                    }
                    frameNr.Content = OtherValues.FrameNr;

                    // On Ananda the control SN is shown as hex, and on Bafang as ASCII text. On
                    // any other port type the text box is left unchanged.
                    if (this.thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda")))
                    {
                        ControlSNBinding.Text = Util.ByteArrayToHexString(OtherValues.ControlSN);
                    }
                    else if (this.thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Bafang")))
                    {
                        ControlSNBinding.Text = Encoding.ASCII.GetString(OtherValues.ControlSN);
                    }

                    // dic is replaced with the freshly read system ID list each time this tab is
                    // opened.
                    dic = await GetSystemIDlist(progress, cancelTokenSource.Token);
                    await Task.Delay(10);
                }
                #endregion

                else if (TabControl1.SelectedIndex == 6)
                {
                    // Page 6 reads versions only when UpdateIndex is 3.
                    if ((UpdateIndex == 3))
                    {
                        if (showGroupBoxSOC)
                            GroupBoxSOC.Visibility = Visibility.Visible;
                        bool succeed = await GetFirmwareVersionList();
                        bool BMSisverified = succeed;
                        // The label shows whatever GetFirmwareVersionList left in BatteryVersion.
                        // That is empty after a null reply, or the earlier value if the replies
                        // were too short.
                        lblCurrentVersion.Content = OtherValues.BatteryVersion;  // 讀電池的 BMS
                    }

                }
            }
            catch (Exception ee)
            {
                Util.ErrorLogTxt(ee);
            }
        }

        /// <summary>
        /// Before window close
        /// </summary>
        private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The timer is stopped first so that no further tick starts while the PSP commands
            // below run.
            if (this.COM_timer != null)
                this.COM_timer.Stop();

            // ---------------------------  EBIKE  -------------------------------
            if (!IsOnlyBattery)
            {
                // Outside battery-only mode, the device is asked whether it is in PSP mode and is
                // told to leave only if it answers yes. The Ananda or Bafang command pair is
                // chosen by port type.
                if (this.thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda")))
                {
                    if (await InPSPModeAsync(progress, cancelTokenSource.Token))
                    {
                        await OutPSPModeAsync(progress, cancelTokenSource.Token);
                    }
                }
                else
                {
                    if (await InBafangPSPModeAsync(progress, cancelTokenSource.Token))
                    {
                        await OutBafangPSPModeAsync(progress, cancelTokenSource.Token);
                    }
                }
            }
            // ---------------------------  END  -------------------------------
            // After a logout or a language change the program goes back to the login, with the
            // port the PSP commands above opened again closed for the login's own port.
            if (!RestartProgram)
                Environment.Exit(0);
            else
                thePortFunction.Close();
        }
    }
}
