/*
 * Binds and unbinds controller serial numbers on the battery module, and sets up a map view. The
 * bind and unbind handlers pause the COM_timer poll and send a command through myEbikeCommands2,
 * reporting into progress3 under the shared cancellation token. They then record the result with
 * TheUniversalBinding in a binding table and an operation table, and resume the poll. Both share
 * dic, the bound-serial list that GetSystemIDlist refreshes, and bindCount, which unbinding resets
 * to zero and binding checks against eight. The read handler only refreshes dic, and the map
 * handler sets up the GMap control and its single marker.
 */
using DBLib;
using GMap.NET.MapProviders;
using GMap.NET.WindowsPresentation;
using Microsoft.Win32;
using NLog;
using Newtonsoft.Json;
using TorvaVex.Functions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO.Ports;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace TorvaVex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Unbinds every controller from the battery module with one command, then updates the
        /// database slot by slot. Success needs a 0x00 reply and every row write to succeed;
        /// otherwise the Unbind Error box is shown and progress3 is reset to one step.
        /// </summary>
        private async void button3_NotBindControlSN_Click(object sender, RoutedEventArgs e)
        {
            string message = string.Empty;
            // Pauses the serial poll while the unbind runs; it is turned back on at the end of the
            // method whatever the outcome.
            if (COM_timer != null)
            {
                IsTimer = false;
                COM_timer.IsEnabled = false;
            }
            bool broadCastUnBind = false;
            if (progress3 != null)
            {
                // Prepares the progress reporter for a single step before the command reports into
                // it.
                progress3.Reset(1);
                progress3.SplitByCountPlusInit(1);
            }
            progress3.Report("ControlUnBind");
            // The payload is one zero byte. A null reply or a first byte other than 0x00 leaves
            // broadCastUnBind false, so no rows are written, no panels are hidden and the error
            // box follows.
            byte[] cmdResult = await myEbikeCommands2.SetUnbindSystemIDAsync(
                new byte[1], progress3, cancelTokenSource.Token);
            if (cmdResult != null)
            {
                if (cmdResult[0] == 0x00)
                {
                    broadCastUnBind = true;
                    // Clearing bindCount and dic means the next bind in b1_Click takes its
                    // bindCount 0 path, which unbinds the module again before binding.
                    bindCount = 0;
                    dic = new SortedList<string, int>();
                }
            }
            // Walks the eight label slots ControlSNBinding1 to ControlSNBinding8; a missing label
            // or one with null content is skipped, so only slots that show a serial are written
            // and hidden.
            for (int i = 0; i < 8; i++)
            {
                Label lbl = dckControl.FindName("ControlSNBinding" + (i + 1)) as Label;
                if (lbl != null)
                {
                    if (cmdResult != null && cmdResult[0] == 0x00 && lbl.Content != null)
                    {
                        // Runs for every shown slot once the device has unbound them all. The fifth
                        // argument is false here, while the bind path passes true.
                        if (!TheUniversalBinding.WriteBindingBatteryIntoDatabase(
                                OtherValues.FrameNr,
                                lbl.Content.ToString(),
                                string.Empty,
                                lblBatterySN2.Content.ToString(),
                                false,
                                out message))
                            broadCastUnBind = false;
                        // The slot's panel dckControl1 to dckControl8 is hidden even when its row
                        // write failed.
                        DockPanel panel
                            = dckControl.FindName(
                                "dckControl" + (i + 1)) as DockPanel;
                        panel.Visibility = Visibility.Collapsed;
                    }
                }
            }
            // broadCastUnBind is false if the device rejected the command or any single row write
            // failed.
            if (!broadCastUnBind)
            {
                MessageBox.Show("Unbind Error", "", MessageBoxButton.OK, MessageBoxImage.Error);
                progress3.Reset(1);
            }
            else
            {
                //写入操作记录表TBL_BindingOperation
                if (!TheUniversalBinding.WriteBindingOperationIntoDatabase(
                        UserManager.currentPermission.Account,
                        UniversalBinding.Type.UnBind,
                        UniversalBinding.Operation.BindControl,
                        out message))
                {
                    // A failed operation log only adds this box; the Unbind OK box below is still
                    // shown and progress3 still fully reset.
                    MessageBox.Show(
                        message,
                        "Unbind Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                MessageBox.Show("Unbind OK!", "Unbind", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                progress3.FullReset();
            }
            if (COM_timer != null)
            {
                IsTimer = true;
                COM_timer.IsEnabled = true;
            }
        }

        /// <summary>
        /// Switches the view to the map and configures it on every click.
        /// </summary>
        private async void rbtnFence_Click(object sender, MouseButtonEventArgs e)
        {
            rbtnPoly.IsChecked = false;
            fence.Visibility = Visibility.Collapsed;
            Tips.Visibility = Visibility.Collapsed;
            BatteryStatus.Visibility = Visibility.Collapsed;
            mapControl.Visibility = Visibility.Visible;
            // Yields 10 ms so the visibility changes can take effect before the synchronous DNS
            // lookup below.
            await Task.Delay(10);
            try
            {
                // Only whether the lookup throws matters; its result is unused. On failure the map
                // is set to read tiles from its local cache only.
                System.Net.IPHostEntry localhost = Dns.GetHostEntry("ditu.google.cn"); //判断网络是否正常的方法
            }
            catch (Exception ex)
            {
                mapControl.Manager.Mode = GMap.NET.AccessMode.CacheOnly;
                Util.ErrorLogTxt(ex);
            }
            // Tiles are cached in a GMapCache folder under the current working directory, so the
            // folder used depends on where the program was started.
            mapControl.CacheLocation = System.Environment.CurrentDirectory + "\\GMapCache\\";//缓存文件位置
            mapControl.MapProvider = GoogleChinaMapProvider.Instance;    // 谷歌中国地图控件版本
            // Zoom is limited to levels 5 through 20 and starts at 10; the centre is reset on
            // every click.
            mapControl.MinZoom = 5;  //最小比例
            mapControl.MaxZoom = 20;  //最大比例
            mapControl.Zoom = 10;  //当前比例
            mapControl.ShowCenter = false; //不显示中心十字点  
            mapControl.Position = new GMap.NET.PointLatLng(31.346890, 120.612370);  //地图中心位置
            mapControl.DragButton = MouseButton.Left;

            // The marker is created only on the first click; later clicks keep the existing marker
            // instead of adding another.
            if (mapControl.Markers.Count == 0)
            {
                GMapMarker marker = new GMapMarker(mapControl.Position);
                marker.Shape = new CustomMarkerRed(this, marker);
                // Shifts the shape 15 pixels left and up from the map point.
                marker.Offset = new Point(-15, -15);
                marker.ZIndex = int.MaxValue;
                mapControl.Markers.Add(marker);
            }
        }

        /// <summary>
        /// Binds the serial typed in ControlSNBinding. In order it validates the text, refreshes
        /// the battery SN, checks the slot limit and duplicates, checks the database, builds a
        /// port-specific payload, sends the bind, re-reads dic, and writes the binding and
        /// operation rows. Every return sits inside the try, so the finally always resumes the
        /// poll.
        /// </summary>
        private async void b1_Click(object sender, RoutedEventArgs e)
        {
            if (COM_timer != null)
            {
                IsTimer = false;
                COM_timer.IsEnabled = false;
            }
            string message = string.Empty;
            try
            {
                // Only letters and digits pass; an empty box fails here too, since + needs at
                // least one character.
                Match match = Regex.Match(ControlSNBinding.Text, "^[a-zA-Z0-9]+$");
                if (!match.Success)
                {
                    MessageBox.Show(
                        Ot.Gtm(Tg.CE_Errors, "WrongControlSN", "Wrong ControlSN"),
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                bool broadCastBind = false; //是否广播绑定
                int j = 0;
                // Reads the battery SN up to three times. A 16-character read sets j to 2, so the
                // j++ ends the loop after that pass. Example: reads of 10, 10 and 16 characters
                // take three passes, while a first read of 16 takes one. On the third pass j is 2
                // anyway, so that read reaches the check below whatever its length.
                while (j < 3) //查询3次蓝牙模块的电池SN
                {
                    byte[] byte8 = await myCommonCommands2.GetFinishedCodeAsync(progress, cancelTokenSource.Token);
                    if (byte8 != null)
                    {
                        // Drops every non-alphanumeric character before the length test and the
                        // comparison with the shown SN.
                        string strBatterySN = Regex.Replace(
                            Encoding.ASCII.GetString(byte8), "[^a-zA-Z0-9]", "");
                        if (strBatterySN.Length == 16)
                            j = 2;
                        // Only a battery SN different from the one shown refreshes dic and both
                        // battery labels; an unchanged SN keeps the current dic.
                        if (strBatterySN != lblBatterySN2.Content.ToString() && j == 2)
                        {
                            //将蓝牙模块新的电池SN读到dic字典
                            dic = await GetSystemIDlist(progress, cancelTokenSource.Token);

                            //将查询到的新蓝牙模块内电池SN显示在界面
                            OtherValues.BatterySN = byte8;
                            lblBatterySN2.Content = strBatterySN;
                            BatterySNBinding1.Content = Util.ByteArrayToHexString(byte8);

                            //等10ms
                            await Task.Delay(TimeSpan.FromMilliseconds(10));
                        }
                    }
                    j++;
                }

                //绑定电池SN
                if (bindCount == 8)
                {
                    // Eight is the limit, matching the eight label slots the unbind handler walks.
                    MessageBox.Show(
                        Ot.Gtm(Tg.CE_Errors, "MaxControlSNCount", "The number of bindings has reached the upper limit."),
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                // With nothing counted as bound, the module is unbound first with up to two tries;
                // a 0x00 reply sets i to 2 so the loop ends and dic is emptied. If both tries
                // fail, the bind still goes ahead.
                if (bindCount == 0)
                {
                    int i = 0;
                    while (i < 2) //解绑两次，确保蓝牙电池SN为0
                    {
                        byte[] cmdResult = await myEbikeCommands2.SetUnbindSystemIDAsync(
                            new byte[1], progress, cancelTokenSource.Token);
                        if (cmdResult != null)
                        {
                            if (cmdResult[0] == 0x00)
                            {
                                i = 2;
                                dic = new SortedList<string, int>();
                            }
                        }
                        i++;
                    }
                }
                else
                {
                    // Otherwise a serial already among dic's keys is refused; the match is exact
                    // and case-sensitive.
                    foreach (var item in dic)
                    {
                        if (item.Key.Equals(ControlSNBinding.Text))
                        {
                            MessageBox.Show(
                                string.Format(
                                    Ot.Gtm(Tg.CE_UI, "ControlBound", "The ControlSN {0} has been already bound!"),
                                    ControlSNBinding.Text),
                                "Warning",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }
                    }
                }
                // A new UniversalBinding is made for each bind, and the unbind handler uses
                // whichever instance this field holds at that time.
                TheUniversalBinding = new UniversalBinding();
                // A true result is treated as the pair already being bound, so nothing is sent to
                // the device.
                if (TheUniversalBinding.ReadBindingBatteryFromDatabase(
                    Regex.Replace(
                        Encoding.ASCII.GetString(OtherValues.BatterySN), "[^a-zA-Z0-9]", ""),
                    ControlSNBinding.Text, out message))
                {
                    MessageBox.Show(
                        string.Format(
                            Ot.Gtm(Tg.CE_UI, "ControlBound", "The ControlSN {0} has been already bound!"),
                            ControlSNBinding.Text),
                        "Database Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                //绑定控制器SN
                byte[] controlSNBindCmd = null;
                // The payload depends on the port type. Ananda converts the text with
                // HexStringToByteArray and needs exactly 4 bytes back. Bafang sends the text's
                // ASCII bytes, so it needs exactly 8 characters, e.g. ABCD1234. Any other port
                // type gets the connection checklist and stops.
                if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda"))
                {
                    if (ControlSNBinding.Text == "" || lblBatterySN2.Content.ToString() == "")
                    {
                        MessageBox.Show(
                            Ot.Gtm(Tg.CE_Errors, "SNIsNull", "ControlSN and BatterySN must be IsNull"),
                            "Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                    controlSNBindCmd = Util.HexStringToByteArray(ControlSNBinding.Text);
                    if (controlSNBindCmd.Length != 4)
                    {
                        MessageBox.Show(
                            Ot.Gtm(Tg.CE_Errors, "WrongControlSN", "Wrong ControlSN"),
                            "Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                }
                else if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Bafang"))
                {
                    if (ControlSNBinding.Text == "" || lblBatterySN2.Content.ToString() == "")
                    {
                        MessageBox.Show(
                            Ot.Gtm(Tg.CE_Errors, "SNIsNull", "ControlSN and BatterySN must be IsNull"),
                            "Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                    controlSNBindCmd = Encoding.ASCII.GetBytes(ControlSNBinding.Text);
                    if (controlSNBindCmd.Length != 8)
                    {
                        MessageBox.Show(
                            Ot.Gtm(Tg.CE_Errors, "WrongControlSN", "Wrong ControlSN"),
                            "Warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }
                }
                else
                {
                    string message1 = Ot.Gtm(Tg.CE_Errors, "ConnectError1", "1. Check if the vehicle has electricity.") + "\r" +
                        Ot.Gtm(Tg.CE_Errors, "ConnectError2", "2. Check if the meter USB is in communication mode.") + "\r" +
                        Ot.Gtm(Tg.CE_Errors, "ConnectError3", "3. Check if the communication tool is connected.") + "\r" +
                        Ot.Gtm(Tg.CE_Errors, "ConnectError4", "4. You can turn on the vehicle power again or re-plug the communication tool to the PC.");
                    MessageBox.Show(
                        message1,
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                
                // Set to true so the binding row below is written with true, where the unbind path
                // passes false.
                broadCastBind = true;
                
                //执行绑定
                if (progress3 != null)
                {
                    progress3.Reset(1);
                    progress3.SplitByCountPlusInit(1);
                }
                progress3.Report("BatteryBind");
                // A null reply or a first byte other than 0x00 is reported as a battery version
                // problem, and nothing is written to the database.
                byte[] cmdResult1 = await myEbikeCommands2.SetBindSystemIDAsync(
                    controlSNBindCmd, progress3, cancelTokenSource.Token);
                if (cmdResult1 != null)
                {//读查绑定数据
                    if (cmdResult1[0] == 0x00)
                    {
                        try
                        {
                            // The body runs once: i goes from 0 to 500 and the test then fails.
                            // Thread.Sleep blocks the calling thread for 500 ms before the bound
                            // list is read back.
                            for (int i = 0; i < 500; i += 500)
                            {
                                Thread.Sleep(500);
                                //将绑定控制器后获取的蓝牙模块绑定情况刷新显示到界面
                                dic = await GetSystemIDlist(progress3, cancelTokenSource.Token);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The device has bound, so the binding row below is still written.
                            Util.ErrorLogTxt(ex);
                            MessageBox.Show(ex.Message, "Bind Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "CheckBatteryVersion", "Please check the battery version!"),
                            "Bind Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "CheckBatteryVersion", "Please check the battery version!"),
                        "Bind Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                //绑定记录写入数据库
                if (!TheUniversalBinding.WriteBindingBatteryIntoDatabase(
                        OtherValues.FrameNr,
                        ControlSNBinding.Text,
                        string.Empty,
                        lblBatterySN2.Content.ToString(),
                        broadCastBind,
                        out message))
                    broadCastBind = false;
                // broadCastBind turns false only when the binding row write fails, and that
                // write's message is shown.
                if (!broadCastBind)
                {
                    MessageBox.Show(message, "Bind Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    progress3.Reset(1);
                }
                else
                {
                    //写入操作记录表TBL_BindingOperation
                    if (!TheUniversalBinding.WriteBindingOperationIntoDatabase(
                        UserManager.currentPermission.Account,
                        UniversalBinding.Type.Bind,
                        UniversalBinding.Operation.BindControl,
                        out message))
                    {
                        // As in unbind, a failed operation log shows an error but progress3 is
                        // still fully reset.
                        MessageBox.Show(
                            message,
                            "Bind Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    progress3.FullReset();
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions from any step above, including the device commands and
                // GetSystemIDlist.
                Util.ErrorLogTxt(ex);
                MessageBox.Show(
                    ex.Message,
                    "Fail to Bind",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                progress3.Reset(1);
            }
            finally
            {
                // Runs on every return, so each early exit above still resumes the serial poll.
                if (COM_timer != null)
                {
                    IsTimer = true;
                    COM_timer.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Re-reads the bound serial list into dic without pausing the poll; on an exception dic
        /// keeps its previous value.
        /// </summary>
        private async void btnRead_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                dic = await GetSystemIDlist(progress, cancelTokenSource.Token); //返回2AA7指令中获得的绑定电池SN
            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                MessageBox.Show(ex.Message, "Fail to Read", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
