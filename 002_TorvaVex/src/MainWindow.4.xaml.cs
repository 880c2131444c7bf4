/*
 * Manages battery-to-controller bindings and shows a device's position on a map. Each binding
 * action posts a short plain-text body to an API on the configured web server at port 8080 and
 * matches the reply text exactly; on success it updates the two binding list boxes and sets the
 * matching vehicles' binding state in the local vehicle database. The two position handlers send
 * the same request, centre the map on the GPS coordinates, and fall back to base-station
 * coordinates when the GPS pair is unusable. The fence handlers share startpoint, drawingPoints
 * and drawingPolygon: a left press records the start point and, in polygon mode, adds a vertex; a
 * left release uses that start point to add a rectangle or circle; a right press finishes the
 * polygon.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Media;
using Microsoft.Win32;
using GMap.NET;
using GMap.NET.MapProviders;
using GMap.NET.WindowsPresentation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorvaVex.Service;
using TorvaVex.Model;
using TorvaVex.DataCenter;
using Config;
using static TorvaVex.StringNumerical;
using DBLib;

namespace TorvaVex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Fetches every battery/controller binding from the server as a SortedList from battery SN
        /// to controller SN. The token is not read. A network failure returns an empty list. A
        /// parse failure reports through progress and returns whatever entries were added before
        /// the failure.
        /// </summary>
        private async Task<SortedList<string, int>> GetBindInfo(ProgressHandler progress, CancellationToken token)
        {
            SortedList<string, int> resultInfo = new SortedList<string, int>();

            string serverAddr = GlobalConfig._HostConfig._ServerPlatformConfigInfo.WebServerIP;
            string port = "8080"; 
            string apiName = "GetBindBatteryAndControlSN_API";
            var url = $"http://{serverAddr}:{port}/{apiName}";

            // request被服务器识别为了post请求
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "post";
            request.ContentType = "text/plain";
            // 14 is the byte length of the ASCII body "ClientSide_API" written below, so the
            // declared length and the bytes sent agree.
            request.ContentLength = 14;

            string response;

            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    //指定发送的编码格式
                    byte[] requsetBytes = Encoding.ASCII.GetBytes("ClientSide_API");
                    //开始发送
                    stream.Write(requsetBytes, 0, requsetBytes.Length);
                }

                using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = httpResponse.GetResponseStream())
                    {
                        //解码响应回来的数据
                        StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                        response = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // A server that cannot be reached or answers with an error (a timeout, a refused
                // connection, an unknown host, an HTTP error) returns an empty list, whatever the
                // language of the framework's messages; every other exception propagates to the
                // caller.
                if (ex is WebException)
                {
                    request.Abort();
                    return resultInfo;
                }
                else
                {
                    throw ex;
                }
            }

            // The percentage treats 20000 characters as a full transfer. For example, a
            // 5000-character reply gives 5000*100/20000.0 = 25.00. A reply longer than 20000
            // characters reports more than 100.
            if (progress != null)
            {
                // 报告进度，65%
                double percent = response.Length * 100 / 20000.0;
                progress.OnProgress(new ProgressArg((int)percent, DateTime.Now.ToString() + " 获取绑定信息,传输数据大小:" + FormatDataSizeToString(response.Length)+" 已完成:"
                                 + percent.ToString("f2") + "%"));
            }

            try
            {
                // 动态数组
                List<object> jsonObjs = JsonConvert.DeserializeObject<List<object>>(response);

                // Each array element is cast to JObject and must carry BatteryManageSN and a
                // ControlSN that parses as Int32. SortedList.Add throws on a repeated battery SN,
                // and the catch below ends the loop at that point.
                foreach (JObject jobj in jsonObjs)
                {
                    resultInfo.Add(jobj["BatteryManageSN"].ToString().Trim(), Convert.ToInt32(jobj["ControlSN"].ToString().Trim()));
                }

                // 报告进度，100%
                if (progress != null)
                {
                    progress.OnProgress(new ProgressArg(100, "获取绑定信息完成"));
                }
            }
            catch (Exception ex)
            {
                // The exception is reported through progress only. Entries added before the
                // failure stay in resultInfo and are still returned.
                if (progress != null)
                {
                    progress.Report("获取绑定信息失败," + ex.Message);
                }
            }

            return resultInfo;
        }

        /// <summary>
        /// 移除电池绑定关系
        /// </summary>
        private async void btnBatteryUnbind_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens on the server until a row is selected in the battery list.
            if (lbBatteryBindingList.SelectedIndex == -1)
            {
                MessageBox.Show("请先选择要解绑的电池", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The list items are KeyValuePair<string,int> of battery SN to controller SN, as added
            // by btnReadSN_Click and btnBindBattery_Click.
            var selectValues = lbBatteryBindingList.SelectedItem as KeyValuePair<string, int>?;

            string serverAddr = GlobalConfig._HostConfig._ServerPlatformConfigInfo.WebServerIP;  
            string port = "8080";
            string apiName = "UnBindBatteryByBatteryManageSN_API";
            string url = $"http://{serverAddr}:{port}/{apiName}";

            // The body has the form "BatteryManageSN:<sn>&". For example, a selected battery B01
            // sends "BatteryManageSN:B01&".
            string postDataStr = $"BatteryManageSN:{selectValues.Value.Key}" + "&";

            //建立一个请求，通过该请求请求API
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = Encoding.UTF8.GetBytes(postDataStr).Length;

            try
            {
                //发送请求
                using (Stream stream = request.GetRequestStream())
                {
                    //指定发送的编码格式
                    byte[] requsetBytes = Encoding.UTF8.GetBytes(postDataStr);
                    //开始发送
                    stream.Write(requsetBytes, 0, requsetBytes.Length);
                }

                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = httpResponse.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                        string webServerResponse = reader.ReadToEnd();
                        // The reply is compared whole and without trimming against the server's
                        // fixed words. Any other text, including the failure word, falls to the
                        // generic failure message.
                        if (webServerResponse == "空")
                        {
                            MessageBox.Show("没有与当前电池关联的记录", "删除失败", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        if (webServerResponse == "成功")
                        {
                            // Boxing the nullable boxes the KeyValuePair inside it, so Remove
                            // matches the first list item whose key and value are equal.
                            lbBatteryBindingList.Items.Remove(selectValues);
                            // 更新相应绑定过的车辆的状态为DisBind
                            string controlSN = selectValues.Value.Value.ToString("d9");
                            List<Vehicle> rt = VehicleProcess_DB.QueryDbVehicle("Control_SN=" + SqlValue(controlSN));
                            // Battery_Bind_State is updated only when a vehicle with that
                            // controller exists locally. A server-side unbind with no local
                            // vehicle just removes the list entry.
                            if (rt.Count > 0)
                            {
                                VehicleProcess_DB.UpdateDbVehicle(
                                        "`Control_SN`" + "=" + SqlValue(controlSN), false,
                                        "`Battery_Bind_State`" + "=" + SqlValue((int)CommonHelper.VehicleBindingState.DisBind));

                            }
                            MessageBox.Show("删除当前电池绑定记录成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else if (webServerResponse == "失败")
                        {
                            MessageBox.Show("删除绑定记录失败", "删除失败", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            MessageBox.Show("删除绑定记录失败", "删除失败", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, " 提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }


        /// <summary>
        /// 解绑控制器绑定
        /// </summary>
        private async void btnControlUnbind_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Works like the battery unbind, but keys the server request on the selected entry's
            // controller SN instead of its battery SN.
            if (lbControlBindingList.SelectedIndex == -1)
            {
                MessageBox.Show("请先选择要解绑的控制器", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var selectValues = lbControlBindingList.SelectedItem as KeyValuePair<string, int>?;

            string serverAddr = GlobalConfig._HostConfig._ServerPlatformConfigInfo.WebServerIP;
            string port = "8080";
            string apiName = "UnBindBatteryByControlSN_API";
            string url = $"http://{serverAddr}:{port}/{apiName}";

            // For example, controller 1234 sends "ControlSN:000001234&". The body is ASCII-only,
            // so the UTF-8 length set below equals the ASCII bytes written.
            string postDataStr = $"ControlSN:{selectValues.Value.Value.ToString("d9")}" + "&";

            //建立一个请求，通过该请求请求API
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = Encoding.UTF8.GetBytes(postDataStr).Length;


            try
            {
                //发送请求
                using (Stream stream = request.GetRequestStream())
                {
                    //指定发送的编码格式
                    byte[] requsetBytes = Encoding.ASCII.GetBytes(postDataStr);
                    //开始发送
                    stream.Write(requsetBytes, 0, requsetBytes.Length);
                }

                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = httpResponse.GetResponseStream())
                    {
                        StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                        string webServerResponse = reader.ReadToEnd();
                        if (webServerResponse == "空")
                        {
                            MessageBox.Show("没有与当前控制器关联的记录", "删除失败", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        if (webServerResponse == "成功")
                        {
                            // Only the controller list is updated here. The same binding stays in
                            // lbBatteryBindingList until the lists are reloaded.
                            lbControlBindingList.Items.Remove(selectValues);
                            // 更新相应绑定过的车辆的状态为DisBind
                            string controlSN = selectValues.Value.Value.ToString("d9");
                            List<Vehicle> rt = VehicleProcess_DB.QueryDbVehicle("Control_SN=" + SqlValue(controlSN));
                            if (rt.Count > 0)
                            {
                                VehicleProcess_DB.UpdateDbVehicle(
                                        "`Control_SN`" + "=" + SqlValue(controlSN), false,
                                        "`Battery_Bind_State`" + "=" + SqlValue((int)CommonHelper.VehicleBindingState.DisBind));
                            }
                            MessageBox.Show("删除控制器绑定记录成功", "提示", MessageBoxButton.OK, MessageBoxImage.Information);

                        }
                        else if (webServerResponse == "失败")
                        {
                            MessageBox.Show("删除绑定记录失败", "删除失败", MessageBoxButton.OK, MessageBoxImage.Information);

                        }
                        else
                        {
                            MessageBox.Show("删除绑定记录失败", "删除失败", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, " 提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }

        }

        /// <summary>
        /// 绑定新的电池
        /// </summary>
        private async void btnBindBattery_Click(object sender, RoutedEventArgs e)
        {
            // A new hidden read-only TextBox is created on every click and replaces whatever was
            // in ControlSNBinding.Tag. Nothing in this handler writes the server reply into it.
            var tbServerMessage = new TextBox();
            tbServerMessage.IsReadOnly = true;
            tbServerMessage.AppendText("绑定结果：");
            tbServerMessage.Visibility = Visibility.Hidden;
            ControlSNBinding.Tag = tbServerMessage;

            string batteryManageSN = txtBatteryManageSN.Text;
            string controlSN = txtControlSN.Text;

            string serverAddr = GlobalConfig._HostConfig._ServerPlatformConfigInfo.WebServerIP;
            string port = "8080";
            string apiName = "BindBatteryAndControlSN_API";
            var url = $"http://{serverAddr}:{port}/{apiName}";

            // The body joins both SNs with ';' and ends with '&'. For example, battery B01 and
            // controller 7 give "BatteryManageSN:B01;ControlSN:7&".
            var postDataStr = $"BatteryManageSN:{batteryManageSN}" + ";" + $"ControlSN:{controlSN}" + "&";

            //建立一个请求，通过该请求请求API
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = Encoding.UTF8.GetBytes(postDataStr).Length;


            try
            {
                //发送请求
                using (Stream stream = request.GetRequestStream())
                {
                    //指定发送的编码格式
                    byte[] requsetBytes = Encoding.ASCII.GetBytes(postDataStr);
                    //开始发送
                    stream.Write(requsetBytes, 0, requsetBytes.Length);
                }

                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = httpResponse.GetResponseStream())
                    {
                        var reader = new StreamReader(stream, Encoding.UTF8);
                        string webServerResponse = reader.ReadToEnd();
                        if (webServerResponse == "空")
                        {
                            MessageBox.Show("请先输入电池编号以及控制器编号", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        if (webServerResponse == "成功")
                        {
                            // Convert.ToInt32 throws FormatException when the typed controller SN
                            // is not an integer. This happens after the server has accepted the
                            // binding, and the catch below shows the exception message.
                            lbBatteryBindingList.Items.Add(new KeyValuePair<string, int>(batteryManageSN, Convert.ToInt32(controlSN)));

                            // 更新相应绑定过的车辆的状态为Bind
                            List<Vehicle> rt = VehicleProcess_DB.QueryDbVehicle("Control_SN=" + SqlValue(controlSN));
                            if(rt.Count>0)
                            {
                                VehicleProcess_DB.UpdateDbVehicle(
                                        "`Control_SN`" + "=" + SqlValue(controlSN), false,
                                        "`Battery_Bind_State`" + "=" + SqlValue((int)CommonHelper.VehicleBindingState.Bind));

                            }


                            MessageBox.Show("绑定成功", "绑定结果", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else if (webServerResponse == "失败")
                        {
                            MessageBox.Show("绑定失败", "绑定结果", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            // A reply other than the fixed words is shown to the user verbatim as
                            // a warning.
                            MessageBox.Show(webServerResponse, "绑定结果", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, " 提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }


        }
        /// <summary>
        /// 读取服务器数据库中BindBattery  InBindControl 中的数据
        /// </summary>
        private async void btnReadSN_Click(object sender, RoutedEventArgs e)
        {
            SortedList<string, int> resultInfo = new SortedList<string, int>();
            // progress is the window's shared progress handler, and the new CancellationToken can
            // never be cancelled. The SortedList built on the line above is discarded in favour of
            // the returned one.
            resultInfo = await GetBindInfo(progress, new CancellationToken());

            // Entries are appended without clearing the list first, so reading twice lists each
            // binding twice. Both lists get each binding: one is unbound by battery, the other by
            // controller.
            foreach (var item in resultInfo.ToList())
            {
                lbBatteryBindingList.Items.Add(new KeyValuePair<string, int>(item.Key, Convert.ToInt32(item.Value)));
                lbControlBindingList.Items.Add(new KeyValuePair<string, int>(item.Key, Convert.ToInt32(item.Value)));
            }
            // The count is that of the server reply, even though the lists may already hold
            // earlier entries.
            MessageBox.Show($"获取到绑定信息{resultInfo.Count}条", "提示", MessageBoxButton.OK, MessageBoxImage.Information);

        }
        /// <summary>
        /// 解绑所有控制器
        /// </summary>
        private async void btnUnBindAll_Click(object sender, RoutedEventArgs e)
        {
            // Posts "UnBindAllBC" without setting ContentType or ContentLength. On success, both
            // lists are emptied and every vehicle known to VehicleDataProvider is marked DisBind.
            string serverAddr = GlobalConfig._HostConfig._ServerPlatformConfigInfo.WebServerIP;
            string port = "8080";
            string apiName = "UnBindAllBatteryAndControl_API";

            var url = $"http://{serverAddr}:{port}/{apiName}";
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "post";

            string response;
            try
            {
                using (Stream stream = request.GetRequestStream())
                {
                    ////指定发送的编码格式
                    byte[] requsetBytes = Encoding.ASCII.GetBytes("UnBindAllBC");
                    //开始发送
                    stream.Write(requsetBytes, 0, requsetBytes.Length);
                }
                using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = httpResponse.GetResponseStream())
                    {
                        //解码响应回来的数据
                        StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                        response = reader.ReadToEnd();
                        if (response == "空")
                        {
                            MessageBox.Show("无效操作", "解绑失败", MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        if (response == "成功")
                        {
                            lbBatteryBindingList.Items.Clear();
                            lbControlBindingList.Items.Clear();
                            // 更新服务器数据库中这部分控制器绑定车辆的状态parm:DisBind
   
                            foreach (var vehicle in DataCenter.VehicleDataProvider.Instance().Vehicles)
                            {
                                VehicleProcess_DB.UpdateDbVehicle(
                                        "`Control_SN`" + "=" + SqlValue(vehicle.ControlSn), false,
                                        "`Battery_Bind_State`" + "=" + SqlValue((int)CommonHelper.VehicleBindingState.DisBind));
                            }
                            MessageBox.Show("解绑成功", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else if (response == "失败")
                        {
                            MessageBox.Show("解绑失败", "失败", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        else
                        {
                            MessageBox.Show("解绑失败", "失败", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception, network failures included, ends the handler without any
                // message.
                return;
            }
        }


        private void ControlSNBinding_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit to the controller SN text re-enables the bind button.
            btnBindBattery.IsEnabled = true;
        }


        #region 定位
        private async void imgPostion_MouseDown(object sender, MouseButtonEventArgs e)
        {
            string serverAddr = GlobalConfig._HostConfig._ServerPlatformConfigInfo.WebServerIP;
            string port = "8080";
            string apiName = "GetBatteryPostion_API";
            var url = $"http://{serverAddr}:{port}/{apiName}";

            // request被服务器识别为了post请求
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Five seconds is the limit for both GetRequestStream and GetResponse. The fence
            // handler sends the same request without setting this limit.
            request.Timeout = 5000;
            request.Method = "post";
            request.ContentType = "text/plain";
            request.ContentLength = Encoding.ASCII.GetBytes("GetPostion").Length;

            string response;
            try
            {
                //发送请求
                using (Stream stream = request.GetRequestStream())
                {
                    //指定发送的编码格式
                    byte[] requsetBytes = Encoding.ASCII.GetBytes("GetPostion");
                    //开始发送
                    stream.Write(requsetBytes, 0, requsetBytes.Length);
                }

                using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = httpResponse.GetResponseStream())
                    {
                        //解码响应回来的数据
                        StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                        response = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                // The prefixes are the framework's Chinese-language messages for a timeout and for
                // a refused connection; in those two cases the request is aborted and the handler
                // returns quietly. Any other message text, including the same errors in another UI
                // language, is shown in a box.
                if (ex.Message.StartsWith("操作超时") || ex.Message.StartsWith("由于目标计算机积极拒绝"))
                {
                    request.Abort();
                    return;
                }
                else
                {
                    MessageBox.Show(ex.Message, "失败",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            JObject positions = new JObject();
            double gpsLng = 0;
            double gpsLat = 0;
            double station_Lng = 0;
            double station_Lat = 0;
            double station_mn = 0;
            double station_mcc = 0;
            double station_LacTac = 0;
            double station_CellId = 0;
            double station_CellId1 = 0;
            // The reply must be a JSON object with "GPS-Lng-Lat" and "BStation-Lng-Lat" strings of
            // the form "lng,lat". The Mnc, Mcc, LacTac and CellId fields are read only on the
            // base-station path.
            positions = (JObject)JsonConvert.DeserializeObject(response);
            var strGPSLngLat = positions["GPS-Lng-Lat"].ToString().Trim().Split(',').ToList();
            var strStationLngLat = positions["BStation-Lng-Lat"].ToString().Trim().Split(',').ToList();
            // GPS is used only when the string splits into exactly two numbers and both are above
            // zero. For example, "113.9,22.5" centres the map at lat 22.5, lng 113.9, while "0,0"
            // or a three-part string falls through to the base station.
            if (strGPSLngLat.Count == 2 && Double.TryParse(strGPSLngLat[0], out gpsLng) && Double.TryParse(strGPSLngLat[1], out gpsLat) && gpsLat > 0 && gpsLng > 0)
            {
                // PointLatLng takes latitude first, the reverse of the "Lng-Lat" order of the
                // response fields.
                mapControl.Position = new PointLatLng(gpsLat, gpsLng);
            }
            else if (strStationLngLat.Count == 2 && Double.TryParse(strStationLngLat[0], out station_Lng) && Double.TryParse(strStationLngLat[1], out station_Lat) && station_Lat > 0 && station_Lng > 0)
            {
                // The map moves to the station before the station fields are validated, so it
                // stays there even when the message below is shown.
                mapControl.Position = new PointLatLng(station_Lat, station_Lng);
                // CellId holds one or two comma-separated numbers, for example "1234,5678". When
                // there is no second part, ElementAtOrDefault yields null, TryParse returns false,
                // and the failure message is shown.
                if (double.TryParse(positions["Mnc"].ToString().Trim(), out station_mn)
                              && double.TryParse(positions["Mcc"].ToString().Trim(), out station_mcc)
                              && double.TryParse(positions["LacTac"].ToString().Trim(), out station_LacTac)
                              &&
                              double.TryParse(positions["CellId"].ToString().Trim().Split(',')[0],
                                  out station_CellId) && double.TryParse(
                                  positions["CellId"].ToString().Trim().Split(',').ElementAtOrDefault(1),
                                  out station_CellId1))
                {
                    // The arguments are passed as Mcc then Mnc, the reverse of the order in which
                    // they were parsed.
                    physicWorldToolBar.SetFancyStationInfo(station_mcc, station_mn,
                                    station_LacTac, station_CellId, station_CellId1,
                                    station_Lng, station_Lat);
                }
                else
                {
                    MessageBox.Show("无法定位该飞行器", "失败", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("无法定位该飞行器", "失败", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        private void imgBatteryStatus_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Switches the view to the battery status panel. Hiding the map and fence and
            // unchecking polygon mode stops map clicks from adding vertices.
            this.rbtnPoly.IsChecked = false;
            fence.Visibility = Visibility.Collapsed;
            Tips.Visibility = Visibility.Collapsed;
            mapControl.Visibility = Visibility.Collapsed;
            this.BatteryStatus.Visibility = Visibility.Visible;
        }
        #endregion

        #region 围栏
        /// <summary>
        /// The map, fence panel and tips are shown before the request, so they stay visible even
        /// when the request fails. The rest matches imgPostion_MouseDown except that no five-second
        /// timeout is set.
        /// </summary>
        private async void imgFence_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Tips.Visibility = Visibility.Visible;
            mapControl.Visibility = Visibility.Visible;
            fence.Visibility = Visibility.Visible;

            string serverAddr = GlobalConfig._HostConfig._ServerPlatformConfigInfo.WebServerIP;
            string port = "8080";
            string apiName = "GetBatteryPostion_API";
            var url = $"http://{serverAddr}:{port}/{apiName}";

            // request被服务器识别为了post请求
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "post";
            request.ContentType = "text/plain";
            request.ContentLength = Encoding.ASCII.GetBytes("GetPostion").Length;

            string response;

            try
            {
                //发送请求
                using (Stream stream = request.GetRequestStream())
                {
                    //指定发送的编码格式
                    byte[] requsetBytes = Encoding.ASCII.GetBytes("GetPostion");
                    //开始发送
                    stream.Write(requsetBytes, 0, requsetBytes.Length);
                }

                using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = httpResponse.GetResponseStream())
                    {
                        //解码响应回来的数据
                        StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                        response = reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.StartsWith("操作超时") || ex.Message.StartsWith("由于目标计算机积极拒绝"))
                {
                    request.Abort();
                    return;
                }
                else
                {
                    MessageBox.Show(ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }

            JObject positions = new JObject();
            double gpsLng = 0;
            double gpsLat = 0;
            double station_Lng = 0;
            double station_Lat = 0;
            double station_mn = 0;
            double station_mcc = 0;
            double station_LacTac = 0;
            double station_CellId = 0;
            double station_CellId1 = 0;
            positions = (JObject)JsonConvert.DeserializeObject(response);
            var strGPSLngLat = positions["GPS-Lng-Lat"].ToString().Trim().Split(',').ToList();
            var strStationLngLat = positions["BStation-Lng-Lat"].ToString().Trim().Split(',').ToList();
            // Uses the same GPS-then-base-station rule as the position handler, with both
            // coordinates required to be positive.
            if (strGPSLngLat.Count == 2 && Double.TryParse(strGPSLngLat[0], out gpsLng) && Double.TryParse(strGPSLngLat[1], out gpsLat) && gpsLat > 0 && gpsLng > 0)
            {
                mapControl.Position = new PointLatLng(gpsLat, gpsLng);
            }
            else if (strStationLngLat.Count == 2 && Double.TryParse(strStationLngLat[0], out station_Lng) && Double.TryParse(strStationLngLat[1], out station_Lat) && station_Lat > 0 && station_Lng > 0)
            {
                mapControl.Position = new PointLatLng(station_Lat, station_Lng);
                // When CellId has a single part, the second TryParse fails and the failure message
                // is shown, even though the map has already moved to the station.
                if (double.TryParse(positions["Mnc"].ToString().Trim(), out station_mn)
                              && double.TryParse(positions["Mcc"].ToString().Trim(), out station_mcc)
                              &&
                              double.TryParse(positions["LacTac"].ToString().Trim(), out station_LacTac)
                              && double.TryParse(positions["CellId"].ToString().Trim().Split(',')[0], out station_CellId)
                              && double.TryParse(positions["CellId"].ToString().Trim().Split(',').ElementAtOrDefault(1), out station_CellId1)
                           )
                {
                    physicWorldToolBar.SetFancyStationInfo(station_mcc, station_mn,
                                    station_LacTac, station_CellId, station_CellId1,
                                    station_Lng, station_Lat);
                }
                else
                {
                    MessageBox.Show("无法定位该飞行器", "失败", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("无法定位该飞行器", "失败", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the shared points and nulling the polygon makes the next polygon-mode click
            // start a new shape. Clearing Markers removes every drawn rectangle, circle and
            // polygon.
            drawingPoints.Clear();
            drawingPolygon = null;
            mapControl.Markers.Clear();
        }

        private void mapControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // startpoint is a shared field. MouseLeftButtonUp converts it as one corner of a
            // rectangle or as a circle's centre, so this handler must run first.
            startpoint = e.GetPosition((IInputElement)sender);
            if (rbtnPoly.IsChecked == true)
            {
                // In polygon mode the left button is also the drag button. In rectangle and circle
                // modes dragging moves to the right button, so a left drag can outline a shape
                // instead.
                mapControl.DragButton = MouseButton.Left;
                // Screen pixels are truncated to ints before conversion. For example, a click at
                // (120.7, 40.2) is converted from (120, 40).
                drawingPoints.Add(mapControl.FromLocalToLatLng((int)startpoint.X, (int)startpoint.Y));

                if (drawingPolygon == null)
                {
                    // The first vertex creates the polygon and puts it on the map once. Later
                    // vertices reuse the same object.
                    drawingPolygon = new GMapPolygon(drawingPoints);
                    mapControl.Markers.Add(drawingPolygon);
                }
                else
                {
                    drawingPolygon.Points.Clear();
                    drawingPolygon.Points.AddRange(drawingPoints);
                    // Markers can be empty after btnClear_Click or other clearing, and the polygon
                    // is then put back on the map. Otherwise only its shape is rebuilt from the
                    // updated points.
                    if (mapControl.Markers.Count == 0)
                    {
                        mapControl.Markers.Add(drawingPolygon);
                    }
                    else
                    {
                        mapControl.RegenerateShape(drawingPolygon);
                    }
                }
            }
            else if (rbtnRec.IsChecked == true)
            {
                mapControl.DragButton = MouseButton.Right;
            }
            else if (rbtnRound.IsChecked == true)
            {
                mapControl.DragButton = MouseButton.Right;
            }
        }

        private void mapControl_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right press ends the current polygon. It stays on the map, and the next left press
            // in polygon mode starts a new one from an empty point list.
            if (rbtnPoly.IsChecked == true && drawingPolygon != null)
            {
                // The first left click already put the polygon on the map.
                if (!mapControl.Markers.Contains(drawingPolygon))
                    mapControl.Markers.Add(drawingPolygon);
                drawingPolygon = null;
                drawingPoints.Clear();
            }
        }

        private void mapControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Both the press point stored in startpoint and this release point are truncated to
            // ints and converted to map coordinates. Nothing is added unless rectangle or circle
            // mode is checked.
            Point pend = e.GetPosition((IInputElement)sender);
            PointLatLng lpend = mapControl.FromLocalToLatLng((int)startpoint.X, (int)startpoint.Y);
            PointLatLng epend = mapControl.FromLocalToLatLng((int)pend.X, (int)pend.Y);


            if (rbtnRec.IsChecked == true)
            {
                // The corners are listed in order around the rectangle: press corner, press
                // latitude with release longitude, release corner, release latitude with press
                // longitude. A click without dragging adds a rectangle whose four corners
                // coincide.
                List<PointLatLng> mylocalArea = new List<PointLatLng>();
                mylocalArea.Add(lpend);
                mylocalArea.Add(new PointLatLng(lpend.Lat, epend.Lng));
                mylocalArea.Add(epend);
                mylocalArea.Add(new PointLatLng(epend.Lat, lpend.Lng));
                GMapPolygon tempPlogan = new GMapPolygon(mylocalArea);
                mapControl.Markers.Add(tempPlogan);
            }
            else if (rbtnRound.IsChecked == true)
            {
                // The circle is centred on the press point. Its size comes from the on-screen
                // pixel distance, not from a distance in map units.
                GMapMarker circleTemp = new GMapMarker(lpend);
                //计算半径
                double QX = Math.Abs(startpoint.X - pend.X);
                double QY = Math.Abs(startpoint.Y - pend.Y);
                // For example, a drag of 30 pixels across and 40 down gives a radius of 50, and
                // 100 is passed to CircleVisual.
                double radius = Math.Sqrt(QX * QX + QY * QY);
                circleTemp.Shape = new CircleVisual(circleTemp, radius * 2, Brushes.White);
                mapControl.Markers.Add(circleTemp);
            }
        }

        #endregion
    }
}
