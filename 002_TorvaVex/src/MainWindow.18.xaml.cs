/*
 * Drives three device jobs over myEbikeCommands2 from the main window: flashing a display image in
 * 1024-byte packets that the device acknowledges one by one, reading controller bind serials into
 * up to eight numbered rows, and unbinding a battery or a controller picked by the digits in a
 * clicked text block's name. GetSystemIDlist returns each serial with a size tag, 8 for ASCII text
 * and 4 for hex. UnBindControlEvent reads the same tags from dic to turn the shown text back into
 * bytes. Both unbind handlers stop the COM_timer polling before talking to the device, and on
 * success they write a binding row and an operation log row to the database.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System;
using System.Windows.Threading;
using System.Linq;
using TorvaVex.Functions;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using GMap.NET.WindowsPresentation;
using GMap.NET;
using GMap.NET.MapProviders;
using System.Diagnostics;
using PdfSharp.Xps;
using System.Text;
using NLog;

namespace TorvaVex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region FlashBootloader

        /// <summary>
        /// Returns true only after the handshake, the length exchange and every packet have been
        /// acknowledged; any null reply, unexpected reply or exception returns false.
        /// </summary>
        private async Task<bool> RunUpdateBAFANGDisplay(byte[] buffer, byte[] ArrayToFlash, ProgressHandler progress, CancellationToken cancelToken)
        {
            try
            {
                // The handshake loop below keeps retrying only while Bafang stays true, so
                // clearing it elsewhere ends the retries.
                Bafang = true;
                #region Display
                // Packet count is rounded up, for example a 2500-byte image gives 2 full packets
                // plus one of 452 bytes, so 3.
                ulong packagenumber = Convert.ToUInt32(ArrayToFlash.Length / 1024);
                int packagemod = ArrayToFlash.Length % 1024;
                if (packagemod != 0)
                {
                    packagenumber++;
                }

                if (progress2 != null)
                {
                    progress2.Reset(progressBarCount: 1, completeText: "");
                    // Progress is split into 6 fixed steps plus one per packet.
                    progress2.SplitByCountPlusInit(6 + (int)packagenumber);
                }
                progress.Report("DisplayBootLoader");
                byte[] res = null;
                while (res == null && Bafang)
                {
                    // The handshake sends the first two bytes of buffer, the low nibble of the
                    // third, and a zero byte, waiting 50 ms between attempts until some reply
                    // arrives.
                    res = await myEbikeCommands2.BafangDisplayBT(new byte[] { buffer[0], buffer[1], (byte)(buffer[2] & 0x0F), 0 }, progress, cancelToken);
                    System.Threading.Thread.Sleep(50);
                }
                progress.Report("DisplayBootLoader");
                if (res == null)
                {
                    return false;
                }
                // A first reply byte of zero means the display refused to enter the bootloader.
                if (res[0] == 0)//!=0 means success
                {
                    return false;
                }
                // The image length is written as hexadecimal text and converted to bytes, so 2500
                // goes out as the bytes for "9c4"; the display must answer 1.
                res = await myEbikeCommands2.ToBafangDisplayBT(Util.HexStringToByteArray(Convert.ToString(ArrayToFlash.Length, 16)), progress, cancelToken);
                if (res == null)
                {
                    return false;
                }
                if (res[0] != 1)
                {
                    return false;
                }

                progress.Report("Send DataLength");
                // sn is the read offset into ArrayToFlash and advances by each packet's length.
                int sn = 0;
                for (ulong k = 1; k <= packagenumber; k++)
                {
                    int datalen;
                    // Only the last packet is shorter, and only when the length is not a multiple
                    // of 1024.
                    if (k == packagenumber && packagemod != 0)
                    {
                        datalen = packagemod;
                    }
                    else
                    {
                        datalen = 1024;
                    }
                    byte[] data = new byte[datalen];
                    Buffer.BlockCopy(ArrayToFlash, sn, data, 0, datalen);

                    sn = sn + datalen;

                    // The payload combines the one-byte packet number k with the data; the
                    // display's first reply byte must echo that number.
                    res = await myEbikeCommands2.BafangDisplayBTData(TestFunction.copybyte(new byte[] { (byte)k }, data), progress, cancelToken);
                    if (res == null)
                    {
                        return false;
                    }
                    if (res[0] != k)
                    {
                        return false;
                    }
                    progress.Report("TX_DATA" + k);

                }

                // After a complete transfer the progress is cleared and the cached display version
                // is emptied.
                progress.FullReset("");
                OtherValues.DisplayVersion = "";
                #endregion Display
            }
            catch (Exception x)
            {
                // Any exception is logged and reported as a failed flash.
                Util.ErrorLogTxt(x);
                return false;
            }
            return true;

        }
        #endregion FlashBootloader


        /// <summary>
        /// Keys are the serials as shown in the labels; values record how they were encoded so they
        /// can be rebuilt as bytes later.
        /// </summary>
        private async Task<SortedList<string, int>> GetSystemIDlist(ProgressHandler progress, CancellationToken token)
        {
            SortedList<string, int> dicTemp = new SortedList<string, int>();
            List<byte[]> SerialNumbers = await myEbikeCommands2.GetBatteryBindInfoAsync(progress, token);
            if (SerialNumbers != null)
            {
                if (SerialNumbers.Count != 0)
                {
                    // Rows are found by name, so the window must define dckControlN,
                    // ControlSNBindingN and LineControlN for each index from 1.
                    dckControl.Visibility = Visibility.Visible;
                    for (int i = 0; i < SerialNumbers.Count; i++)
                    {
                        DockPanel controlDock;
                        if ((controlDock = dckControl.FindName("dckControl" + (i + 1)) as DockPanel) != null) controlDock.Visibility = Visibility.Visible;

                        Label controlSNLabel;
                        if ((controlSNLabel = dckControl.FindName("ControlSNBinding" + (i + 1)) as Label) != null)
                        {
                            // An 8-byte serial is shown as ASCII text and a 4-byte one as hex;
                            // other lengths leave the label unchanged and add no entry.
                            if (SerialNumbers[i].Length == 8)
                            {
                                controlSNLabel.Content = Encoding.ASCII.GetString(SerialNumbers[i].Skip(SerialNumbers[i].Length - 8).Take(8).ToArray());
                                // SortedList.Add throws on a duplicate key, so two identical
                                // serials raise an exception here.
                                dicTemp.Add(controlSNLabel.Content.ToString(), 8);
                            }
                            else if (SerialNumbers[i].Length == 4)
                            {
                                controlSNLabel.Content = Util.ByteArrayToHexString(SerialNumbers[i].Skip(SerialNumbers[i].Length - 4).Take(4).ToArray());
                                dicTemp.Add(controlSNLabel.Content.ToString(), 4);
                            }
                        }
                        TextBlock controlLine = dckControl.FindName("LineControl" + (i + 1)) as TextBlock;
                        controlLine.Visibility = Visibility.Visible;
                    }
                    // Rows after the last serial, up to row 8, are hidden, for example 3 serials
                    // hide rows 4 through 8.
                    for (int i = SerialNumbers.Count + 1; i <= 8; i++)
                    {
                        DockPanel controlDock = dckControl.FindName("dckControl" + i) as DockPanel;
                        controlDock.Visibility = Visibility.Collapsed;
                    }

                }
                else
                {
                    dckControl.Visibility = Visibility.Collapsed;

                }
                // bindCount holds the number of serials the device reported, or 0 when the reply
                // is null.
                bindCount = SerialNumbers.Count;

            }
            else
            {
                dckControl.Visibility = Visibility.Collapsed;
                bindCount = 0;

            }

            return dicTemp;
        }


        //解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除解除
        private async void UnBindBatteryEvent(object sender, MouseButtonEventArgs e)
        {
            // This message is shown if the device call fails and the database write never replaces
            // it.
            string Msg = "Unbind Error!";

            // Timer polling is switched off before the unbind command is sent.
            if (COM_timer != null)
            {
                IsTimer = false;
                COM_timer.IsEnabled = false;
            }
            bool MsgSuccessIndicator = false;
            TextBlock ClickedBlock = sender as TextBlock;

            // Keeps only the digits of the clicked block's name, so a name ending in 3 selects the
            // battery row 3.
            string myTextBlockIndex = Regex.Replace(ClickedBlock.Name, "[^0-9]+", "");
            Label BatterySNBinding;
            // If no matching label is found, the BatterySN already held in OtherValues is sent.
            if ((BatterySNBinding = dckBattery.FindName("BatterySNBinding" + myTextBlockIndex) as Label) != null) OtherValues.BatterySN = Util.HexStringToByteArray(BatterySNBinding.Content.ToString());
            byte[] sendData = await myEbikeCommands2.SETBatteryUnbindControl(OtherValues.BatterySN, progress3, cancelTokenSource.Token);
            if (sendData != null)
            {
                // A first reply byte of 0 means the device accepted the unbind.
                if (sendData[0] == 0)
                {
                    MsgSuccessIndicator = true;

                }
            }
            // The row is written only after the device unbind; a failed database write turns a
            // device success into an error.
            if (MsgSuccessIndicator && !TheUniversalBinding.WriteBindingBatteryIntoDatabase(OtherValues.FrameNr, ControlSNBinding.Text, "", lblBatterySN2.Content.ToString(), false, out Msg))
            {
                MsgSuccessIndicator = false;
            }
            if (!MsgSuccessIndicator)
            {
                MessageBox.Show(Msg, "Unbind Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            else
            {
                #region InsertLog
                // The operation log is written only after both the device and the binding row
                // succeed; a failure here only shows a message.
                if (!TheUniversalBinding.WriteBindingOperationIntoDatabase(UserManager.currentPermission.Account, UniversalBinding.Type.UnBind, UniversalBinding.Operation.BindBattery, out Msg))
                {
                    MessageBox.Show(Msg, "BindingOperation Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                #endregion InsertLog

                // Hiding the row and enabling the bind button happen even if the log write failed.
                DockPanel BorderedDock = dckBattery.FindName("dckBattery" + myTextBlockIndex) as DockPanel;
                BorderedDock.Visibility = Visibility.Collapsed;
                ///btn_Bind用於電池找開關
                btnBindBattery.IsEnabled = true;
            }
        }
        //解除控制器解除控制器解除控制器解除控制器解除控制器解除控制器解除控制器解除控制器解除控制器解除控制器解除控制器解除控制器
        private async void UnBindControlEvent(object sender, MouseButtonEventArgs e)
        {
            // Stays empty unless the serial lookup or the device call fails.
            string Msg = string.Empty;

            if (COM_timer != null)
            {
                IsTimer = false;
                COM_timer.IsEnabled = false;
            }
            TextBlock ClickedBlock = sender as TextBlock;
            string myTextBlockIndex = Regex.Replace(ClickedBlock.Name, "[^0-9]+", "");
            Label ControlSNBinding = dckControl.FindName("ControlSNBinding" + myTextBlockIndex) as Label;

            bool MsgSuccessIndicator = false;
            byte[] SerialNumber = null;

            // Matches the clicked row's label text to a dic key; a 4 tag rebuilds the bytes from
            // hex, an 8 tag from ASCII text, and a missing key leaves SerialNumber null.
            foreach (var c in dic)
            {
                if (c.Key.Equals(ControlSNBinding.Content.ToString()))
                {
                    if (c.Value == 4)
                        SerialNumber = Util.HexStringToByteArray(ControlSNBinding.Content.ToString());
                    else if (c.Value == 8)
                        SerialNumber = Encoding.ASCII.GetBytes(ControlSNBinding.Content.ToString());
                    else
                        Msg = "Unbind Error!";
                }
            }

            if (progress3 != null)
            {
                progress3.Reset(1, "");
                // One progress step covers the single controller being unbound.
                progress3.SplitByCountPlusInit(1);//解除一個控制器
            }

            progress3.Report("ControlUnBind");
            byte[] sendData = await myEbikeCommands2.SetUnbindSystemIDAsync(SerialNumber, progress3, cancelTokenSource.Token);
            // As with unbind-all, only a reply whose first byte is 0x00 counts as success, and that
            // serial is dropped from dic.
            if (sendData != null && sendData[0] == 0x00)
            {
                MsgSuccessIndicator = true;
                dic.Remove(ControlSNBinding.Content.ToString());
            }
            else
            {
                Msg = "Unbind Error!";
            }

            if (!MsgSuccessIndicator)
            {
                MessageBox.Show(Msg, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                progress3.Reset(1, "");

            }
            else
            {
                // Unlike the battery handler, a failed binding row write only shows a message; the
                // row is still hidden and the log still written.
                if (!TheUniversalBinding.WriteBindingBatteryIntoDatabase(OtherValues.FrameNr, ControlSNBinding.Content.ToString(), "", lblBatterySN2.Content.ToString(), false, out Msg))
                {
                    MessageBox.Show(Msg, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                #region InsertLog
                if (!TheUniversalBinding.WriteBindingOperationIntoDatabase(UserManager.currentPermission.Account, UniversalBinding.Type.UnBind, UniversalBinding.Operation.BindControl, out Msg))
                {
                    MessageBox.Show(Msg, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                #endregion InsertLog

                DockPanel BorderedDock = dckControl.FindName("dckControl" + myTextBlockIndex) as DockPanel;
                BorderedDock.Visibility = Visibility.Collapsed;

                progress3.FullReset("");

            }
            // Polling resumes whether the unbind succeeded or not.
            if (COM_timer != null)
            {
                IsTimer = true;
                COM_timer.IsEnabled = true;
            }
        }

    }
}
