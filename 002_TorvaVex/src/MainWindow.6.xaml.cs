/*
 * Connects to the bike and runs the quick diagnosis from two buttons of the main window. The
 * connect button probes over the communication port to learn which protocol family the bike speaks
 * (Bafang or Ananda) and reads serial numbers. The quick-diagnosis button runs the test routine
 * for that family and shows a pass or fail picture. Both handlers clear IsTimer and disable
 * COM_timer on entry and restore both in finally, so the timer is off while a probe or test uses
 * the port. The connect handler leaves thePortFunction.PortType set, and the diagnosis handler
 * reads it to pick RunAnanda or RunBafang, while serial numbers and voltage pass through the
 * shared OtherValues fields.
 */
using DBLib;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using TorvaVex.Functions;
using System;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace TorvaVex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Parameterless delegate used to hand Animation to Dispatcher.BeginInvoke in the
        /// quick-diagnosis handler.
        /// </summary>
        public delegate void UpdateDelegate();
        /// <summary>
        /// The button caption doubles as the connection state: a click on the "Connected" caption
        /// disconnects, and any other caption probes the bike and sets the caption to "Connected"
        /// only when display, controller and protocol probe all succeed.
        /// </summary>
        private async void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Pause the poll first; the finally block turns it back on at every exit,
                // including the early returns inside the try.
                if (COM_timer != null)
                {
                    IsTimer = false;
                    COM_timer.IsEnabled = false;
                }
                String strOpenCom = "";
                // The status icon starts at fail and switches to ok only at the end of a fully
                // successful probe.
                imgOKStatus.Source = new BitmapImage(new Uri("Images/fail.PNG", UriKind.Relative));
                // The caption is compared against the localized "Connected" text, so this check
                // follows the same Common text group used when setting it.
                if (btnConnect.Content.ToString() == (Ot.Gtm(Tg.Common, "Connected", "已连接")))
                {
                    btnConnect.Content = (Ot.Gtm(Tg.Common, "Connect", "连接"));
                    lblHomeFrame.Content = "";
                    lblDiagFrame.Content = "";
                    lblBind.Content = "";
                    lblTips1.Text = "";
                    lblDisplaySN1.Content = "";
                    lblDisplayVoltage1.Content = "";
                    lblControlSN1.Content = "";
                    lblControlVoltage1.Content = "";
                    lblBatterySN1.Content = "";
                    lblBatteryVoltage1.Content = "";
                    // Disconnect path: all connection labels are cleared above, then the port is
                    // closed.
                    thePortFunction.Close();
                }
                else
                {
                    ImgConnectLoad.Visibility = Visibility.Visible;
                    // Open reports a problem through the out string; an empty string means the
                    // port opened.
                    thePortFunction.Open(out strOpenCom);
                    if (strOpenCom == "")
                    {
                        bool isDisplayOnline = false;
                        bool isControlOnline = false;
                        bool isSearchOK = false;
                        // Cleared before probing so a value from an earlier connection does not
                        // survive a failed probe.
                        OtherValues.ControlSN = null;
                        // First probe asks the motor controller for its serial number; any reply
                        // identifies the Bafang family and also proves the controller is online.
                        byte[] RXdata = await myEbikeCommands2.ReadMitevikSNAsync(Manufacturer_ID.BESST_0x05, Manufacturer_ID.MC_0x02, Manufacturer_CMD.ReadCMD_0x01, Manufacturer_ID.MC_0x02, Manufacturer_ID.BESST_0x05, Manufacturer_CMD.StartCMD_0x04, Manufacturer_Index.Index_0x60, Manufacturer_SubIndex.SN_0x03, progress, cancelTokenSource.Token);

                        if (RXdata != null)
                        {
                            // Keeps the last 8 bytes as the serial, e.g. a 20-byte reply gives
                            // bytes 12 to 19; a reply shorter than 8 bytes gives Skip a negative
                            // count, which LINQ treats as zero, so the whole reply is kept.
                            OtherValues.ControlSN = RXdata.Skip(RXdata.Length - 8).Take(8).ToArray();
                            // Enum.Parse looks the member up by name at run time; a name missing
                            // from PortTypes would throw and land in the catch below.
                            thePortFunction.PortType = (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Bafang"));
                            isControlOnline = true;
                            isSearchOK = true;
                        }
                        else
                        {
                            // Second probe: with no controller reply, try switching the display
                            // into PSP mode; a reply means the Ananda family, but the controller
                            // is not yet known to be online.
                            byte[] LCDdata = await myEbikeCommands2.DisplayInPSPModeAsync(progress, cancelTokenSource.Token);
                            if (LCDdata != null)
                            {
                                thePortFunction.PortType = (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda"));
                                isSearchOK = true;
                            }
                            else
                            {
                                // Troubleshooting hints from the CE_Errors text group, joined by
                                // carriage returns into one dialog message.
                                string tips = (Ot.Gtm(Tg.CE_Errors, "ConnectError1", "1. Check if the vehicle has electricity.")) + "\r" +
                                (Ot.Gtm(Tg.CE_Errors, "ConnectError2", "2. Check if the meter USB is in communication mode.")) + "\r" +
                                (Ot.Gtm(Tg.CE_Errors, "ConnectError3", "3. Check if the communication tool is connected.")) + "\r" +
                                (Ot.Gtm(Tg.CE_Errors, "ConnectError4", "4. You can turn on the vehicle power again or re-plug the communication tool to the PC."));
                                MessageBoxResult dr = MessageBox.Show(tips, "Fail to connect", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                                // OK retries both probes once, in the same order; Cancel, or a
                                // second failure, hides the spinner and closes the port before
                                // returning.
                                if (dr == MessageBoxResult.OK)
                                {
                                    RXdata = await myEbikeCommands2.ReadMitevikSNAsync(Manufacturer_ID.BESST_0x05, Manufacturer_ID.MC_0x02, Manufacturer_CMD.ReadCMD_0x01, Manufacturer_ID.MC_0x02, Manufacturer_ID.BESST_0x05, Manufacturer_CMD.StartCMD_0x04, Manufacturer_Index.Index_0x60, Manufacturer_SubIndex.SN_0x03, progress, cancelTokenSource.Token);

                                    if (RXdata != null)
                                    {
                                        OtherValues.ControlSN = RXdata.Skip(RXdata.Length - 8).Take(8).ToArray();
                                        thePortFunction.PortType = (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Bafang"));
                                        isControlOnline = true;
                                        isSearchOK = true;
                                    }
                                    else
                                    {
                                        LCDdata = await myEbikeCommands2.DisplayInPSPModeAsync(progress, cancelTokenSource.Token);
                                        if (LCDdata != null)
                                        {
                                            thePortFunction.PortType = (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda"));
                                            isSearchOK = true;
                                        }
                                        else
                                        {
                                            ImgConnectLoad.Visibility = Visibility.Hidden;
                                            thePortFunction.Close();
                                            return;
                                        }

                                    }

                                }
                                else
                                {
                                    ImgConnectLoad.Visibility = Visibility.Hidden;
                                    thePortFunction.Close();
                                    return;
                                }
                            }
                        }
                        // Ananda: the controller is probed here on its own, since the display
                        // probe above did not show it is online.
                        if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda")))
                        {
                            byte[] RXdata1 = await myEbikeCommands2.ControlInPSPModeAsync(progress, cancelTokenSource.Token);
                            if (RXdata1 != null)
                            {
                                isControlOnline = true;
                                byte[] RXdata2 = await myEbikeCommands2.GetControlData6Async(progress, cancelTokenSource.Token);

                                if (RXdata2 != null)
                                {
                                    // The Ananda controller serial is the last 4 bytes of the
                                    // data-6 reply; with no reply it becomes four zero bytes,
                                    // which later display as zeros in hex.
                                    OtherValues.ControlSN = RXdata2.Skip(RXdata2.Length - 4).Take(4).ToArray();
                                }
                                else
                                {
                                    OtherValues.ControlSN = new byte[4];
                                }
                            }

                            // A battery reply in PSP mode, or failing that a version reply, sets
                            // isDisplayOnline, the flag that gates the finished-code read and the
                            // final success check.
                            byte[] RXdata3 = await myEbikeCommands2.BatteryInPSPModeAsync(progress, cancelTokenSource.Token);
                            if (RXdata3 != null)
                            {
                                isDisplayOnline = true;
                            }
                            else
                            {
                                RXdata3 = await myCommonCommands2.GetVersionAsync(progress, cancelTokenSource.Token);
                                if (RXdata3 != null)
                                {
                                    isDisplayOnline = true;
                                }

                            }
                        }
                        else if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Bafang")))
                        {

                            // Bafang: the controller is already online from the first probe, so
                            // only the battery/version check remains.
                            byte[] RXdata3 = await myEbikeCommands2.BatteryInPSPModeAsync(progress, cancelTokenSource.Token);
                            if (RXdata3 != null)
                            {
                                isDisplayOnline = true;
                            }
                            else
                            {
                                RXdata3 = await myCommonCommands2.GetVersionAsync(progress, cancelTokenSource.Token);
                                if (RXdata3 != null)
                                {
                                    isDisplayOnline = true;
                                }

                            }

                        }
                        if (isDisplayOnline)
                        {
                            byte[] RXdata3 = null;
                            // Up to three reads of the finished code: a 16-byte reply ends the
                            // loop, a reply of another length is kept and retried, and a missing
                            // reply stores six zero bytes, so the outcome of the last attempt made
                            // is what stays.
                            for (int k = 0; k < 3; k++)
                            {
                                RXdata3 = await myCommonCommands2.GetFinishedCodeAsync(progress, cancelTokenSource.Token);

                                if (RXdata3 != null)
                                {
                                    OtherValues.BatterySN = RXdata3;
                                    if (RXdata3.Length == 16)
                                        break;
                                }
                                else
                                {
                                    OtherValues.BatterySN = new byte[6];
                                }
                            }


                        }

                        // Labels are filled only when all three flags are true; otherwise the
                        // caption stays "Connect" and the icon stays at fail, with no message to
                        // the user.
                        if (isDisplayOnline && isControlOnline && isSearchOK)
                        {
                            // AppendText adds to whatever text is already there; the disconnect
                            // path is what clears it.
                            lblTips1.AppendText("OK");

                            lblDisplaySN1.Content = "N/A";
                            // All three voltage labels show the same OtherValues.BatteryVoltage
                            // value.
                            lblDisplayVoltage1.Content = OtherValues.BatteryVoltage;

                            // Ananda's 4-byte serial is shown as hex; Bafang's 8-byte serial is
                            // shown as ASCII text.
                            if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda")))
                            {
                                lblControlSN1.Content = Util.ByteArrayToHexString(OtherValues.ControlSN);
                            }
                            else if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Bafang")))
                            {
                                lblControlSN1.Content = Encoding.ASCII.GetString(OtherValues.ControlSN);
                            }
                            lblControlVoltage1.Content = OtherValues.BatteryVoltage;

                            // Every character outside a-z, A-Z and 0-9, including the zero bytes
                            // of the fallback, is stripped, so six zero bytes display as an empty
                            // string.
                            lblBatterySN1.Content = Regex.Replace(Encoding.ASCII.GetString(OtherValues.BatterySN), "[^a-zA-Z0-9]", "");
                            lblBatteryVoltage1.Content = OtherValues.BatteryVoltage;
                            btnConnect.Content = (Ot.Gtm(Tg.Common, "Connected", "已连接"));
                            imgOKStatus.Source = new BitmapImage(new Uri("Images/ok.PNG", UriKind.Relative));

                        }
                        ImgConnectLoad.Visibility = Visibility.Hidden;
                        // The port is closed after probing on success too; the connected state
                        // lives on only in the caption, icon and labels.
                        thePortFunction.Close();
                    }
                    else
                    {
                        // The text returned by Open is itself the error shown to the user.
                        MessageBox.Show(strOpenCom, "Open", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                // A probe that throws leaves neither the opened port nor the spinner behind.
                ImgConnectLoad.Visibility = Visibility.Hidden;
                thePortFunction.Close();
                MessageBox.Show(ex.Message, "Connect", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally 
            {
                // Runs after success, failure, early return or exception alike, so the poll is
                // always resumed when COM_timer exists.
                if (COM_timer != null)
                {
                    IsTimer = true;
                    COM_timer.IsEnabled = true;
                }
            }
        }
        /// <summary>
        /// Run the quick diagnosis and detect the vehicle component after user press the quick diagnosis button
        /// </summary>
        private async void btnRunQuick_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (COM_timer != null)
                {
                    IsTimer = false;
                    COM_timer.IsEnabled = false;
                }

                // Put the window into the running state: progress reset, result labels cleared and
                // all three buttons disabled until the run ends.
                progress1.Reset(1, "");
                ImgDiagnosis.Visibility = Visibility.Visible;
                ImgStatus.Visibility = Visibility.Hidden;
                lblDisplaySN.Content = "";
                lblDisplayError.Text = "";
                lblControlSN.Content = "";
                lblControlError.Text = "";
                lblBatterySN.Content = "";
                lblBatteryError.Text = "";
                lblTips.Text = "";
                btnRunQuick.IsEnabled = false;
                btnPrintReport.IsEnabled = false;
                btnSaveReport.IsEnabled = false;
                // Queues Animation on the dispatcher and awaits it, so the shaking icon has
                // started before the test begins.
                await Dispatcher.BeginInvoke(new UpdateDelegate(Animation));
                // The result dots wait for what the battery-only poll (COM_timer_Poll) reads.
                if (IsOnlyBattery)
                    QuickRunAnimation();

                bool bRetData = false;

                // Any port type other than Ananda, including one never set by a successful
                // connect, goes to RunBafang.
                if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)(Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda")))
                {
                    bRetData = await RunAnanda(progress1, cancelTokenSource.Token);
                }
                else
                {
                    bRetData = await RunBafang(progress1, cancelTokenSource.Token);
                }

                // False means the run did not complete: error picture, only the run button
                // re-enabled, and no report can be saved or printed.
                if (!bRetData)
                {
                    ImgDiagnosis.Visibility = Visibility.Hidden;
                    ImgStatus.Visibility = Visibility.Visible;
                    ImgStatus.Source = new BitmapImage(new Uri("Images/bike_error.PNG", UriKind.Relative));
                    btnRunQuick.IsEnabled = true;
                    btnSaveReport.IsEnabled = false;
                    btnPrintReport.IsEnabled = false;
                    progress1.Reset(1, "");
                }
                else
                {
                    // The progress bar is filled before the result picture replaces the animated
                    // icon.
                    progress1.FullReset("");
                    //wait 0.01s for UI refresh
                    await Task.Delay(10);
                    ImgDiagnosis.Visibility = Visibility.Hidden;
                    // A completed run can still be a failure, and a missing m_Result also counts
                    // as a failure.
                    if (m_Result != null)
                    {
                        //result = 1 is pass
                        if (m_Result.TestPassed == 1)
                            ImgStatus.Source = new BitmapImage(new Uri("Images/bike_ok.PNG", UriKind.Relative));
                        else
                            ImgStatus.Source = new BitmapImage(new Uri("Images/bike_error.PNG", UriKind.Relative));
                    }
                    else
                    {
                        ImgStatus.Source = new BitmapImage(new Uri("Images/bike_error.PNG", UriKind.Relative));
                    }

                    ImgStatus.Visibility = Visibility.Visible;
                    btnRunQuick.IsEnabled = true;
                    // Report buttons are enabled only here, after a completed run, whatever its
                    // pass or fail outcome.
                    btnSaveReport.IsEnabled = true;
                    btnPrintReport.IsEnabled = true;
                }

            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                // The dialog shows the stack trace ahead of the message; the window then returns
                // to the same state as an incomplete run.
                MessageBox.Show((ex.StackTrace + ex.Message), "Fail to Diagnose", MessageBoxButton.OK, MessageBoxImage.Error);
                ImgDiagnosis.Visibility = Visibility.Hidden;
                ImgStatus.Visibility = Visibility.Visible;
                ImgStatus.Source = new BitmapImage(new Uri("Images/bike_error.PNG", UriKind.Relative));
                btnRunQuick.IsEnabled = true;
                btnSaveReport.IsEnabled = false;
                btnPrintReport.IsEnabled = false;
                progress1.Reset(1, "");
            }
            finally
            {
                if (COM_timer != null)
                {
                    IsTimer = true;
                    COM_timer.IsEnabled = true;
                }
            }
        }


        /// <summary>
        /// Starts two animations on the diagnosis icon: a one-second fade of opacity from 1 to 0,
        /// which WPF's default fill behaviour holds at 0 afterwards, and a horizontal shake between
        /// -1 and 5 pixels that reverses every 0.1 s and repeats forever. Though marked async it
        /// has no await, so it runs to completion synchronously.
        /// </summary>
        private async void Animation()
        {
            try
            {
                ImgDiagnosis.RenderTransform = new TranslateTransform(0, 0);
                DoubleAnimation btnRunQuickDisappear = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromSeconds(1)));
                ImgDiagnosis.BeginAnimation(UIElement.OpacityProperty, btnRunQuickDisappear);
                ImgDiagnosis.Margin = new Thickness(0, 0, 0, 0);
                DoubleAnimation doubleAnimation = new DoubleAnimation(-1, 5, new Duration(TimeSpan.FromSeconds(0.1)));
                doubleAnimation.AutoReverse = true;
                doubleAnimation.RepeatBehavior = RepeatBehavior.Forever;
                // A fresh TranslateTransform replaces the one set at the top, so the shake
                // animates this new instance.
                ImgDiagnosis.RenderTransform = new TranslateTransform();
                ImgDiagnosis.RenderTransform.BeginAnimation(TranslateTransform.XProperty, doubleAnimation);
            }
            catch (Exception ex)
            {
                // Failures here are logged and shown, but are not rethrown to the diagnosis
                // handler.
                Util.ErrorLogTxt(ex);
                MessageBox.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }



    }
}
