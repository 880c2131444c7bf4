/*
 * Runs the battery diagnosis screen of the main window. It resets the battery readouts, offers the
 * test course, opens dialogs for battery input, bound info, nominal values and firmware records,
 * and prints or saves the battery report. The TS_ steps read a value over the port, record it, and
 * fold any nominal-value suggestion into m_batteryDetail and the tips box. Other handlers load a
 * SOC log and start SOC updates from that file, from a local or online SOC.zip, or as a version
 * check. Each dialog or update handler first pauses the port polling through IsTimer and
 * COM_timer, then turns it back on once the modal dialog closes or the awaited work ends, so
 * polling does not overlap it.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using NLog;
using System.Threading.Tasks;
using TorvaVex.Functions;
using static TorvaVex.Functions.CommunicationPortFunctions;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Linq;
using static DBLib.VehiclesDBAccess;
using static TorvaVex.Functions.TestCourse;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;

namespace TorvaVex
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the battery panel to its idle look. A fresh 255-entry cell voltage buffer
        /// replaces the old one, which drops the earlier readings, and each label listed here shows
        /// "N/A".
        /// </summary>
        private void SetStopState()
        {
            Read_All_CellV = new ushort[255];
            lblBatteryInfoSN.Content = "N/A";
            lblManuName.Content = "N/A";
            lblBatteryInfoFW.Content = "N/A";
            lblBatteryInfoUTP.Content = "N/A";
            lblBatteryInfoUVP.Content = "N/A";
            lblBatteryInfoDOCP.Content = "N/A";
            lblBatteryInfoUBP.Content = "N/A";
            lblBatteryInfoHW.Content = "N/A";
            lblBatteryInfoOTP.Content = "N/A";
            lblBatteryInfoOVP.Content = "N/A";
            lblBatteryInfoCOCP.Content = "N/A";
            lblBatteryInfoSOH.Content = "N/A";
            lblBatteryInfoSOC.Content = "N/A";
            lblBatteryInfoCycleCount.Content = "N/A";
            lblBatteryInfoVol.Content = "N/A";
            lblBatteryInfoRemainSOC.Content = "N/A";
            lblBatteryInfoRatingCap.Content = "N/A";
            lblBatteryInfoCur.Content = "N/A";
            lblBatteryInfoTemp.Content = "N/A";
            lblBatteryInfoFCC.Content = "N/A";
        }

        private bool LoadTestCoursesList()
        {
            try
            {
                ComboBoxLoad.Items.Clear();
                // Only one course, "BatteryNoLoad", is offered, and it is selected right away, so
                // a course is chosen without user input.
                ComboBoxLoad.ItemsSource = new string[] { "BatteryNoLoad" };
                ComboBoxLoad.SelectedIndex = 0;

                return true;
            }
            catch (Exception ex)
            {
                // An exception is logged and reported as false instead of reaching the caller.
                Util.ErrorLogTxt(ex);
                return false;
            }
        }

        private void ComboBoxLoad_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Marking the event handled stops it from routing further up the element tree.
            e.Handled = true;
        }

        /// <summary>
        /// Opens the battery input dialog with the current hardware type and the serial shown in
        /// lblBatterySerial. ShowDialog blocks until the dialog closes, so polling stays off for
        /// that whole time. The null checks skip the pause and resume when no port timer exists.
        /// </summary>
        private void btnBatteryBasic_Click(object sender, RoutedEventArgs e)
        {
            if (COM_timer != null)
            {
                this.IsTimer = false;
                COM_timer.IsEnabled = false;
            }
            BatteryInputWindow BatteryInputPage = new BatteryInputWindow(HardwareType, lblBatterySerial.Content.ToString());
            BatteryInputPage.ShowDialog();
            if (COM_timer != null)
            {
                this.IsTimer = true;
                COM_timer.IsEnabled = true;
            }
        }

        private void BatteryBoundInfo_Click(object sender, RoutedEventArgs e)
        {
            if (COM_timer != null)
            {
                this.IsTimer = false;
                COM_timer.IsEnabled = false;
            }
            // The dialog gets the shared port object, the shown serial and the logged-in account,
            // so it can talk to the battery itself while polling is paused.
            BatteryBoundInfo batteryBoundInfo = new BatteryBoundInfo(thePortFunction, lblBatterySerial.Content.ToString(),
                UserManager.currentPermission.Account);
            batteryBoundInfo.ShowDialog();
            if (COM_timer != null)
            {
                this.IsTimer = true;
                COM_timer.IsEnabled = true;
            }
        }

        /// <summary>
        /// Any exception from the course is logged and turned into false, so the caller always gets
        /// a result instead of a faulted task.
        /// </summary>
        private async Task<bool> StartTest(ProgressHandler progress, CancellationToken cancelToken)
        {
            try
            {
                // Results from a previous run are cleared before a new test starts; the course
                // itself runs in startTestFunction (MainWindow.9).
                BatteryTestResultList.Clear();
                return await startTestFunction(progress, cancelToken);
            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                return false;
            }
        }

        private async Task<bool> ExecuteTeststep(TestPointClass TestPointDefinition,
            ProgressHandler progress, CancellationToken cancelToken)
        {
            // TestPoint_handle (MainWindow.10) runs the step named by the test point.
            return await TestPoint_handle(TestPointDefinition, progress, cancelToken);
        }

        private void ImgBatteryStatus_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only users whose permission identifiers contain "BatteryThreshold" can open the
            // nominal value editor by clicking the status image. For anyone else the click does
            // nothing.
            if (UserManager.currentPermission.Permission_identify.Contains("BatteryThreshold"))
            {
                EditNominalValues theWindow = new EditNominalValues();
                theWindow.ShowDialog();
            }
        }

        private void btnPrintBatteryReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The preview binds the BatteryFlowDocument resource to m_batteryDetail. Setting
                // Owner keeps the preview above this window, and it is hidden from the taskbar.
                PrintPreviewWindow previewWindow = new PrintPreviewWindow("/TorvaVex;component/BatteryFlowDocument.xaml", m_batteryDetail);
                previewWindow.Owner = this;
                previewWindow.ShowInTaskbar = false;
                previewWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                MessageBox.Show(string.Format("Could not print report locally: {0}", ex.Message), "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void btnSaveBatteryReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string fileName = string.Empty;
                Microsoft.Win32.SaveFileDialog sfg = new Microsoft.Win32.SaveFileDialog();
                // The report is named after the shown battery serial by default. If the dialog is
                // cancelled, nothing is written.
                sfg.FileName = this.lblBatterySerial.Content.ToString();
                sfg.DefaultExt = ".pdf";
                sfg.Filter = "PDF Documents(.pdf)|*.pdf";
                if (sfg.ShowDialog() == true)
                {
                    string selectedFilePath = sfg.FileName;
                    // batterydoc is first serialized to XPS data in memory, and that stream is
                    // then converted to a PDF at the chosen path. A failure in either step lands
                    // in the catch below.
                    TestFunction.MemoryStreamToPDF(TestFunction.SaveXPSData(batterydoc), selectedFilePath);
                }
            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                MessageBox.Show(string.Format("Could not save report locally: {0}", ex.Message), "",
                    MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public async Task<bool> TS_WarrantyPeriod(TestPointClass TestPointDefinition,
            ProgressHandler progress, CancellationToken cancelToken)
        {
            // The battery is within its warranty while its cycle count stays at or below the
            // nominal WarrantyPeriod. A missing nominal value throws, which fails the step.
            int WarrantyCycles;
            string err = string.Empty;
            if (!TestPointDefinition.GetNominalValue(out WarrantyCycles, ValueTypes.WarrantyPeriod, out err))
            {
                throw new Exception(err);
            }
            progress.Report("GetCycleCount");
            // A null reply means the read failed. The diagnosis is then flagged as no longer
            // communicating, and the step fails.
            byte[] CycleArr = await myCommonCommands2.GetCycleCountAsync(progress, cancelToken);
            if (CycleArr == null)
            {
                IsCommunicationInDiagnosis = false;
                return false;
            }
            // A one-byte reply is the count itself. Otherwise the first two bytes are read as a
            // UInt16 in machine byte order, which is little-endian on x86/x64. For example, {0x2C,
            // 0x01} gives 300, and with a nominal WarrantyPeriod of 500 the step passes.
            int Cycles = CycleArr.Length == 1 ? CycleArr[0] : BitConverter.ToUInt16(CycleArr, 0);
            lblCycleCount.Content = Cycles.ToString();
            // The count is recorded before the warranty is judged, so it is stored whether the
            // step passes or fails.
            m_Result.AddExtendedResult(TestPointDefinition, 1, ValueTypes.CycleTimes, Cycles);
            if (Cycles <= WarrantyCycles)
                return true;
            // Out of warranty: the nominal value's result text goes to the tips and suggestion.
            GetBMSNominalValue(TestPointDefinition, ValueTypes.WarrantyPeriod);
            return false;
        }

        /// <summary>
        /// Looks up the result text, suggestion ID, description and suggestion count stored for the
        /// nominal value, and returns the text. If the lookup fails, it throws with strValue as the
        /// message.
        /// </summary>
        private string GetBMSNominalValue(TestPointClass TestPointDefinition, DBLib.VehiclesDBAccess.ValueTypes valueType)
        {
            string strValue = string.Empty;
            string message = string.Empty;
            string Description = string.Empty;
            int SuggestionID = 0;
            int SuggestionCount = 0;

            if (!TestPointDefinition.GetNominalValueResult(out message, out SuggestionID, out Description, out SuggestionCount, valueType, out strValue))
            {
                throw new Exception(strValue);
            }
            // Only a higher suggestion ID replaces the current one. For example, with 2 stored, a
            // 3 takes over and a 1 is ignored, so the report keeps the most severe suggestion
            // seen.
            if (SuggestionID > m_batteryDetail.SuggestionID)
            {
                m_batteryDetail.SuggestionID = SuggestionID;
                // The description is passed through Ot.Gtm under Tg.Common and used as the
                // fallback as well.
                m_batteryDetail.Suggestion = Ot.Gtm(Tg.Common, Description, Description);
            }
            // A message is added to the tips only once, and never when its suggestion ID is 1.
            // Each entry ends with ";".
            if (!lblBatteryTips.Text.Contains(message) && SuggestionID != 1)
                lblBatteryTips.AppendText(message + ";");
            // Unlike the suggestion itself, the count is overwritten on every call with the latest
            // lookup.
            m_batteryDetail.SuggestionCount = SuggestionCount;
            return message;
        }

        #region 电芯电压
        public async Task<bool> TS_CellVoltage(TestPointClass TestPointDefinition,
            ProgressHandler progress, CancellationToken cancelToken)
        {
            // The TS_ steps below pass the test point, progress and token straight to a reader
            // method, and its result becomes the step's result.
            return await GetBMSOperationalParametersAsync(TestPointDefinition, progress, cancelToken);
        }
        #endregion

        #region 电池温度
        public async Task<bool> TS_CheckTemperature(TestPointClass TestPointDefinition,
            ProgressHandler progress, CancellationToken cancelToken)
        {
            return await GetTempAsync(TestPointDefinition, progress, cancelToken);
        }
        #endregion

        #region 电池电量检测
        public async Task<bool> TS_CheckSOC(TestPointClass TestPointDefinition,
            ProgressHandler progress, CancellationToken cancelToken)
        {
            return await GetRelativeSOCAsync(TestPointDefinition, progress, cancelToken);
        }
        #endregion

        #region 电池健康状态
        public async Task<bool> TS_CheckSOH(TestPointClass TestPointDefinition,
            ProgressHandler progress, CancellationToken cancelToken)
        {
            return await GetSOHAsync(TestPointDefinition, progress, cancelToken);
        }
        #endregion

        #region 电池满充容量
        public async Task<bool> TS_CheckFCC(TestPointClass TestPointDefinition,
            ProgressHandler progress, CancellationToken cancelToken)
        {
            return await GetFCCAsync(TestPointDefinition, progress, cancelToken);
        }
        #endregion

        public async Task<bool> TS_ReadOtherParas(TestPointClass TestPointDefinition, ProgressHandler progress, CancellationToken cancelToken)
        {
            // The cancellation token is not passed on; only the test point and progress reach
            // SaveCurrentTestResult.
            return await SaveCurrentTestResult(TestPointDefinition, progress);
        }

        public async Task<bool> TS_ReadCANWarning(TestPointClass TestPointDefinition, ProgressHandler progress, CancellationToken cancelToken)
        {
            // GetCANWarningAsync (MainWindow.13) reads, shows and records the fault flags; the step
            // fails when the faults found at the start of the diagnosis are still there.
            bool success = await GetCANWarningAsync(progress, cancelToken, TestPointDefinition);
            // "N/A" means no CAN warning was read. Only that case marks theResult as passed.
            if (m_batteryDetail.CANBatteryWarning != "N/A")
            {
                // In this branch theResult.Result keeps whatever value it already had; only the
                // message is set.
                theResult.ExceptionMessage = Flow.Common.ValueError;
            }
            else
            {
                theResult.Result = true;
                theResult.ExceptionMessage = Flow.Common.ValueNormal;
            }
            return success;
        }

        private void ButtonSelectSOCFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                Filter = "SOC|*.log"
            };
            // RestoreDirectory puts the process's current directory back after the dialog, so
            // picking a log does not change where relative paths resolve.
            openFileDialog.RestoreDirectory = true;
            if (openFileDialog.ShowDialog() == true)
            {
                TextBoxSOCName.Text = openFileDialog.FileName;
                string path = TextBoxSOCName.Text.Trim();
                if (File.Exists(path))
                {
                    // The parsed lines are kept in log for border_MouseDown to pass to the SOC
                    // update.
                    log = ReadLog(path);
                    // border_MouseDown writes only a file whose name stands here.
                    LableYQName.Content = log == null ? "" : Path.GetFileName(path);
                    if (log == null)
                    {
                        MessageBox.Show("The SOC File is Wrong!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the file as UTF-8 and drops empty lines. Lines holding only whitespace stay in.
        /// With at least nine lines left, it returns the lines at indices 2, 4, 6 and 8, that is
        /// the third, fifth, seventh and ninth non-empty lines. With fewer lines, or on any read
        /// error, it returns null. A read error is also logged and shown.
        /// </summary>
        internal string[] ReadLog(string path)
        {
            try
            {
                string[] strs = new string[4];
                string[] totalStrs = File.ReadAllLines(path, Encoding.UTF8);
                totalStrs = Array.FindAll(totalStrs, line => (!string.IsNullOrEmpty(line)));
                if (totalStrs.Length >= 9)
                {
                    strs[0] = totalStrs[2];
                    strs[1] = totalStrs[4];
                    strs[2] = totalStrs[6];
                    strs[3] = totalStrs[8];
                    return strs;
                }
            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                MessageBox.Show(ex.Message);
            }
            return null;
        }

        private async Task<bool> writeSOCPara(string[] dataString, ProgressHandler progress, CancellationToken cancelToken)
        {
            ushort nowCap;
            ushort fullCap;
            string rawDataForShow = "";

            // Each marker is found by substring match, and the first line that matches wins. A
            // marker that is not found gives -1.
            int nowCapLocate = Array.FindIndex(dataString, line => line.Contains("FCC_SR state="));
            int fullCapLocate = Array.FindIndex(dataString, line => line.Contains("BMS Design Capacity"));
            int cycleCountLocate = Array.FindIndex(dataString, line => line.Contains("BMS Cycle Count="));
            int Q_ResultLocate = Array.FindIndex(dataString, line => line.Contains("Qmax QMFilter...-> Saved in"));
            // Both the current and the design capacity markers are required; the cycle count and Q
            // result markers are optional.
            if (nowCapLocate == -1 || fullCapLocate == -1)
            {
                return false;
            }
            // Takes the digits right after "state=" that are followed by whitespace,
            // case-insensitively. For example, "FCC_SR state=4200 mAh" gives 4200.
            nowCap = ushort.Parse(Regex.Match(dataString[nowCapLocate], @"(?i)(?<=state=)\d+(?=\s)").Value);
            // The design capacity value is read from the third line after its marker and must be a
            // bare number.
            fullCap = ushort.Parse(dataString[fullCapLocate + 3]);
            // A current capacity above the design capacity rejects the log. For example, 4300
            // against 4200 returns false.
            if (nowCap > fullCap)
            {
                return false;
            }
            if (cycleCountLocate != -1)
            {
                // The count is the digits after "value=" plus one whitespace character, on the
                // line after the marker.
                ushort cycleC = ushort.Parse(Regex.Match(dataString[cycleCountLocate + 1], @"(?i)(?<=value=\s)\d+").Value);
                rawDataForShow = rawDataForShow + " Cycle_Count:" + cycleC;
            }
            if (Q_ResultLocate != -1)
            {
                // The Q result comes from the RelativeStateOfCharge digits four lines before the
                // "Saved in" marker.
                string Q_Result = "Q_SOC_Result:" + Regex.Match(dataString[Q_ResultLocate - 4], @"(?i)(?<=RelativeStateOfCharge=\s)\d+").Value;
                rawDataForShow = rawDataForShow + " " + Q_Result;
            }
            return true;
        }

        private async void border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!File.Exists(TextBoxSOCName.Text.Trim()))
            {
                MessageBox.Show("The SOC File Not Exist!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // An empty file name label means ReadLog rejected the chosen file, so no update is
            // started.
            if (string.IsNullOrEmpty(LableYQName.Content.ToString()))
            {
                MessageBox.Show("The SOC File is Wrong!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (COM_timer != null)
            {
                this.IsTimer = false;
                COM_timer.IsEnabled = false;
            }
            // If no state code has been set yet, it defaults to "INIT" before any SOC update runs.
            if (string.IsNullOrEmpty(TestStateCode))
                TestStateCode = "INIT";
            // The parsed lines and the full path both go to the update, with progress reported
            // through ProgressUpdateSOC.
            await StartTestSOC(log, TextBoxSOCName.Text, ProgressUpdateSOC);
            if (COM_timer != null)
            {
                this.IsTimer = true;
                COM_timer.IsEnabled = true;
            }
        }

        private async void btnUpdateOnline_Click(object sender, RoutedEventArgs e)
        {
            // BaseDirectory ends with a directory separator, so the package is looked for directly
            // in the application folder.
            if (!File.Exists(System.AppDomain.CurrentDomain.BaseDirectory + @"SOC.zip"))
            {
                MessageBox.Show("The SOC Zip Not Exist!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (COM_timer != null)
            {
                this.IsTimer = false;
                COM_timer.IsEnabled = false;
            }
            if (string.IsNullOrEmpty(TestStateCode))
                TestStateCode = "INIT";

            await StartTestSOCOnline(ProgressUpdateSOC);
            if (COM_timer != null)
            {
                this.IsTimer = true;
                COM_timer.IsEnabled = true;
            }
        }

        private async void btnUpdateLocal_Click(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(System.AppDomain.CurrentDomain.BaseDirectory + @"SOC.zip"))
            {
                MessageBox.Show("The SOC Zip Not Exist!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (COM_timer != null)
            {
                this.IsTimer = false;
                COM_timer.IsEnabled = false;
            }
            if (string.IsNullOrEmpty(TestStateCode))
                TestStateCode = "INIT";

            await StartTestSOCLocal(ProgressUpdateSOC);
            if (COM_timer != null)
            {
                this.IsTimer = true;
                COM_timer.IsEnabled = true;
            }
        }

        private async void btnConnectVersion_Click(object sender, RoutedEventArgs e)
        {
            if (COM_timer != null)
            {
                this.IsTimer = false;
                COM_timer.IsEnabled = false;
            }
            if (string.IsNullOrEmpty(TestStateCode))
                TestStateCode = "INIT";
            // Unlike the online and local updates, this path needs no SOC.zip.
            await StartTestSOCVersion(ProgressUpdateSOC);
            if (COM_timer != null)
            {
                this.IsTimer = true;
                COM_timer.IsEnabled = true;
            }
        }

        private void OnProgress2(ProgressArg obj)
        {
            // CheckAccess is false when called off the UI thread. Dispatcher.Invoke then sets the
            // bar on the UI thread and blocks the caller until that is done.
            if (!this.CheckAccess())
            {
                this.Dispatcher.Invoke(() =>
                {
                    ProgressBar2.Value = obj.ProgressPercentage;
                });
            }
            else
            {
                ProgressBar2.Value = obj.ProgressPercentage;
            }
        }

        /// <summary>
        /// A reply is acknowledged when its first byte is 0; any further bytes are not looked at.
        /// </summary>
        private bool IsAckOK(byte[] retVal)
        {
            if (retVal[0] == 0) {
                return true;
            }
            return false;
        }

        private void lblLatestVersion_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The firmware type that gets recorded depends on the update page. Index 2 needs
            // "ControlVersion" and adds control firmware, index 3 needs "BatteryVersion" and adds
            // battery firmware, and any other index does nothing.
            if (UpdateIndex == 2)
            {
                if (UserManager.currentPermission.Permission_identify.Contains("ControlVersion"))
                {
                    AddBootloaderToDB SearchDBwindow = new AddBootloaderToDB(UserManager.currentPermission.Account, FirmwareType.AnandaControl);
                    SearchDBwindow.ShowDialog();
                    if (thePortFunction.PortType == (PortTypes)Enum.Parse(typeof(PortTypes), "Ananda"))
                    {

                    }
                }
            }
            else if (UpdateIndex == 3)
            {

                if (UserManager.currentPermission.Permission_identify.Contains("BatteryVersion"))
                {
                    AddBootloaderToDB SearchDBwindow = new AddBootloaderToDB(UserManager.currentPermission.Account, FirmwareType.Battery);
                    SearchDBwindow.ShowDialog();
                }

            }
        }




        /// <summary>
        /// Same thread handling as OnProgress2, applied to ProgressBar3.
        /// </summary>
        private void OnProgress3(ProgressArg obj)
        {
            if (!this.CheckAccess())
            {
                this.Dispatcher.Invoke(() =>
                {
                    ProgressBar3.Value = obj.ProgressPercentage;
                });
            }
            else
            {
                ProgressBar3.Value = obj.ProgressPercentage;
            }
        }


    

    
    }
}
