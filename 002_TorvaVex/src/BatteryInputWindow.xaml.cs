/*
 * Windows form for recording a battery inspection: the user enters model and serial number, ticks
 * one box of each Y/N pair, attaches four photos and an optional complaint, then commits. Ticking
 * the confirmation box runs the completeness checks in cbxDeclaim_Checked, and only a clean pass
 * enables Commit. Commit loads the BatteryInput test point and allocates a vehicle ID. It then
 * derives pass or fail from the ticked answers, stores a zipped report, optionally writes a local
 * copy, saves the four photos and writes every answer as an extended result before the test
 * record. Save and Load write the form to a text config file and read it back through GetInput,
 * GetSetting and ParametersSetting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TorvaVex.Functions;
using System.Threading;
using DBLib;
using System.IO;
using System.Drawing;

namespace TorvaVex
{
    /// <summary>
    /// BatteryInputWindow.xaml 的交互逻辑
    /// </summary>
    public partial class BatteryInputWindow : Window
    {
        /// <summary>
        /// Test point definitions read from the database; every Commit replaces this with a new
        /// instance.
        /// </summary>
        private TestCourse m_TestCourse;
        /// <summary>
        /// Result record built from m_TestCourse during a commit; it collects the extended results,
        /// test state and dates before being written to the database.
        /// </summary>
        private TestResult m_Result;
        /// <summary>
        /// Holds the vehicle ID allocated for the current commit; a value of zero or less blocks
        /// the final database write.
        /// </summary>
        private TestInfo m_TestInfo;
        /// <summary>
        /// Wired to OnProgress in the constructor; commit resets it, splits it into five steps and
        /// reports once per step.
        /// </summary>
        private ProgressHandler progress;
        private CancellationTokenSource cancelTokenSource;
        /// <summary>
        /// Raw key/value pairs read from the BatteryInput section by GetSetting; null until a file
        /// is loaded, and ParametersSetting turns them into typed entries.
        /// </summary>
        public SortedList<string, string> SettingsList = null;
        /// <summary>
        /// Read into the model text box after the picture selection dialog returns true; being
        /// static, it is shared by every instance of this window.
        /// </summary>
        public static string BatteryModel = "";
        /// <summary>
        /// One detail object per window, overwritten field by field on each commit and handed to
        /// the report template for rendering.
        /// </summary>
        BatteryInfoDetail m_batteryDetail = new BatteryInfoDetail();
        
        /// <summary>
        /// Path of the text config file last chosen in Load or Save; GetSetting reads from it.
        /// </summary>
        private string configFileName = "";
        /// <summary>
        /// Section name under which every form value is written to and read from the config file.
        /// </summary>
        private string MyNameSpace = "BatteryInput";
        /// <summary>
        /// Shared by Save and Load; Save reads the existing file into it before updating values, so
        /// keys already in the file are kept.
        /// </summary>
        private WriteConfig config = new WriteConfig();
        /// <summary>
        /// Full paths of the four chosen photos. The previews show resized copies, but commit
        /// reloads each full image from its path, and Save stores only the paths, so a reloaded
        /// form needs the files to still be there.
        /// </summary>
        private string imgChgPortPath = "";
        private string imgLEDLightPath = "";
        private string imgDischgPortPath = "";
        private string imgQCLabelPath = "";

        /// <summary>
        /// Fills model and serial number from the caller; when the model is an empty string the
        /// button for picking a model by picture is shown.
        /// </summary>
        public BatteryInputWindow(string batteryModel,string serialNumber)
        {
            InitializeComponent();
            WpfTranslatorSupport.TranslateWindow(Tg.CE_UserControl, this);
            txtBatteryModel.Text = batteryModel;
            txtBatterySN.Text = serialNumber;
            if (batteryModel == "") btnLoadBatteryImage.Visibility = Visibility.Visible;
            progress = new ProgressHandler(OnProgress);
            cancelTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Updates the progress bar from any thread: a call off the UI thread re-invokes itself
        /// synchronously through the Dispatcher, and the UI-thread call sets the bar value. Any
        /// exception raised here is swallowed.
        /// </summary>
        private void OnProgress(ProgressArg obj)
        {
            try
            {
                if (!this.CheckAccess())
                {
                    this.Dispatcher.Invoke(() => OnProgress(obj));
                }
                else
                {
                    ProgressBar1.Value = obj.ProgressPercentage;
                    return;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// 设置窗口全局移动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be moved by dragging from any point; DragMove is only valid while
            // the left button is down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        /// <summary>
        /// 点击关闭按钮  退出窗口事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 录入系统项
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnCommit_Click(object sender, RoutedEventArgs e)
        {
            string msg = string.Empty;
            // Commit is disabled at once so a second click cannot start another commit while the
            // awaits below yield; the finally block unticks the confirmation, which keeps it
            // disabled.
            btnCommit.IsEnabled = false;
            try
            {
                m_TestInfo = new TestInfo();
                //数据库获取测试项录入结果
                m_TestCourse = new TestCourse();
                // Loads the test point values for BatteryInput; on failure the message is shown
                // and the method returns before anything is written.
                if (!m_TestCourse.ReadTestPointValuesFromDatabase("BatteryInput", out msg))
                {
                    MessageBox.Show(msg, "Error load Test Point", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                m_Result = new TestResult(m_TestCourse);
                ///数据库获取车辆信息
                int id = 0;
                // A new vehicle ID is allocated, registered on the result, and the result is
                // initialised, in this order, before any test point result can be reset.
                if (!TestFunction.GetNewVehiclesID(out id, out msg))
                {
                    MessageBox.Show(msg, "Error GetNewVehicles", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                m_TestInfo.VehiclesID = id;
                if (!m_Result.AddVehicles(1, m_TestInfo.VehiclesID, out msg))
                {
                    MessageBox.Show(msg, "ERROR AddVehicles", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (!m_Result.Initialize(out msg))
                {
                    MessageBox.Show(msg, "ERROR Initialize", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Stamps the result with the logged-in account and the start time.
                m_Result.Account = UserManager.currentPermission.Account;
                m_Result.SetTestStartDate(DateTime.Now);
                // Every answer of this window is recorded against the test point at 1 in
                // TheTestPointList, and every AddExtendedResult and SetTestState call below passes
                // 1 as its second argument.
                TestCourse.TestPointClass thisTestPoint = m_TestCourse.TheTestPointList[1];
                if (!m_Result.ResetTestPointResults(thisTestPoint, out msg))
                {
                    MessageBox.Show(
                        string.Format("Test step '{0}': Could not reset test point result: {1}",
                        thisTestPoint.TestPointName, msg),
                        "",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                TestResult.TestStates stateResult = TestResult.TestStates.TestFailed;
                // Copies the whole form into m_batteryDetail so the report template and the result
                // rows below read the same values.
                m_batteryDetail.UserName = UserManager.currentPermission.Account;
                m_batteryDetail.ReportTime = DateTime.Now.ToString();
                m_batteryDetail.BatteryType = txtBatteryModel.Text;
                m_batteryDetail.SN = txtBatterySN.Text;
                m_batteryDetail.QCPass = cbxQCY.IsChecked.Value;
                m_batteryDetail.NOQCPass = cbxQCN.IsChecked.Value;
                m_batteryDetail.BatteryCase = cbxCasingY.IsChecked.Value;
                m_batteryDetail.NOBatteryCase = cbxCasingN.IsChecked.Value;
                m_batteryDetail.BatteryImmersion = cbxWaterY.IsChecked.Value;
                m_batteryDetail.NOBatteryImmersion = cbxWaterN.IsChecked.Value;
                m_batteryDetail.LightBoard = cbxLEDY.IsChecked.Value;
                m_batteryDetail.NOLightBoard = cbxLEDN.IsChecked.Value;
                m_batteryDetail.NewBattery = cbxBatteryY.IsChecked.Value;
                m_batteryDetail.NONewBattery = cbxBatteryN.IsChecked.Value;
                m_batteryDetail.Charge = cbxChargeY.IsChecked.Value;
                m_batteryDetail.NOCharge = cbxChargeN.IsChecked.Value;
                m_batteryDetail.DisplayOnPower = cbxDisplayOnPowerY.IsChecked.Value;
                m_batteryDetail.NODisplayOnPower = cbxDisplayOnPowerN.IsChecked.Value;
                m_batteryDetail.DisplayShowPower = cbxDisplayShowPowerY.IsChecked.Value;
                m_batteryDetail.NODisplayShowPower = cbxDisplayShowPowerN.IsChecked.Value;
                m_batteryDetail.Complain = txtComplain.Text.Trim();
                // The resized preview images, not the original files, are what appear in the
                // report.
                m_batteryDetail.ChgPortExplanation = (ImageSource)imgChgPort.Source;
                m_batteryDetail.DischgPortExplanation = (ImageSource)imgDischgPort.Source;
                m_batteryDetail.LEDLightExplanation = (ImageSource)imgLEDLight.Source;
                m_batteryDetail.QCLabelExplanation = (ImageSource)imgQCLabel.Source;
              
                //测试结果       
                if (m_batteryDetail.QCPass && 
                    m_batteryDetail.NOBatteryCase && 
                    m_batteryDetail.NOBatteryImmersion && 
                    m_batteryDetail.LightBoard && 
                    m_batteryDetail.NewBattery && 
                    m_batteryDetail.Charge && 
                    m_batteryDetail.DisplayOnPower && 
                    m_batteryDetail.DisplayShowPower)
                {
                    // TestPassed (1 or 0) goes to SaveReport below, while stateResult is applied
                    // later through SetTestState.
                    m_Result.TestPassed = 1;
                    stateResult = TestResult.TestStates.TestOK;
                }
                else
                {
                    m_Result.TestPassed = 0;
                    stateResult = TestResult.TestStates.TestFailed;
                }

                FlowDocumentPageViewer fdocument;
                // Renders the report template with m_batteryDetail as its data. After a 10 ms
                // yield to the dispatcher, SaveXPSData serialises the rendered document into a
                // memory stream, whose bytes are zipped for the database.
                fdocument = PrintPreviewWindow.LoadDocumentAndRender(
                    "/TorvaVex;component/BatteryInputFlowDocument.xaml", m_batteryDetail);
                MemoryStream streamPdf = new MemoryStream();

                await Task.Delay(10);
                streamPdf = TestFunction.SaveXPSData(fdocument);
                byte[] bytesPDF = streamPdf.ToArray();
                //数据库保存报告 
                if (!ReportManager.SaveReport(ZipUnzip.GetZipedBytes(bytesPDF),
                    m_batteryDetail.SN,
                    DateTime.Now,
                    "",
                    m_batteryDetail.SN,
                    m_batteryDetail.BatteryType,
                    m_batteryDetail.UserName,
                    m_Result.TestPassed, out msg))
                {
                    MessageBox.Show(String.Format("Could not save report to database: {0}", msg),
                        "",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                //本地保存pdf
                var saveAs = new Microsoft.Win32.SaveFileDialog();
                saveAs.FileName = m_batteryDetail.SN;
                saveAs.DefaultExt = ".pdf";
                saveAs.Filter = "PDF Documents(.pdf)|*.pdf";
                if (saveAs.ShowDialog() == true)
                {
                    string WriteFileName = saveAs.FileName;
                    TestFunction.MemoryStreamToPDF(streamPdf, WriteFileName);
                }
                // Five steps match the five Report calls that follow: one before the extended
                // results, one after each of the first three photo saves and one after the test
                // state is set.
                if (progress != null)
                {
                    progress.Reset(1, "");
                    progress.SplitByCountPlusInit(5);
                }
                progress.Report("WriteResults", null);
                await Task.Delay(100);

                // Each answer goes into its own ValueTypes slot as "OK" or "NOK". Casing and
                // immersion are inverted so that "OK" means the N box was ticked, matching the
                // pass rule; the model text goes into the TypeNumeric slot.
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.TypeNumeric, m_batteryDetail.BatteryType);
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.ReceiveOK, m_batteryDetail.QCPass ? "OK" : "NOK");
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.SendOK, m_batteryDetail.BatteryCase ? "NOK" : "OK");
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.ServerName, m_batteryDetail.BatteryImmersion ? "NOK" : "OK");
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.ModuleID, m_batteryDetail.LightBoard ? "OK" : "NOK");
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.VersionCode, m_batteryDetail.NewBattery ? "OK" : "NOK");
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.EncryptionCode, m_batteryDetail.Charge ? "OK" : "NOK");
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.TypeOfActivationAccount, m_batteryDetail.DisplayOnPower ? "OK" : "NOK");
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.ActivationAccount, m_batteryDetail.DisplayShowPower ? "OK" : "NOK");
                // The complaint, already trimmed, is stored only when it is not empty.
                if (m_batteryDetail.Complain != "")
                    m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.Message, m_batteryDetail.Complain);

                // Each photo is reloaded at full size from its stored path, converted to bytes and
                // saved on its own, and the returned image ID is recorded in the result. A failed
                // save stops the commit here, after the report is stored but before the test state
                // and the result are written.
                int imageID = 0;
                if (!TestFunction.SaveOtherImages(TestFunction.ConvertToByte(new Bitmap(imgChgPortPath)), "Charging Port", out imageID, out msg))
                {
                    MessageBox.Show(msg);
                    return;
                }
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.Messages, imageID);
                progress.Report("WriteResults", null);
                await Task.Delay(100);
                if (!TestFunction.SaveOtherImages(TestFunction.ConvertToByte(new Bitmap(imgDischgPortPath)), "Discharging Port", out imageID, out msg))
                {
                    MessageBox.Show(msg);
                    return;
                }
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.MessagesReceivedFragmented, imageID);
                progress.Report("WriteResults", null);
                await Task.Delay(100);
                if (!TestFunction.SaveOtherImages(TestFunction.ConvertToByte(new Bitmap(imgLEDLightPath)), "LED Light", out imageID, out msg))
                {
                    MessageBox.Show(msg);
                    return;
                }
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.Messages_Received_Error, imageID);
                progress.Report("WriteResults", null);
                await Task.Delay(100);
                if (!TestFunction.SaveOtherImages(TestFunction.ConvertToByte(new Bitmap(imgQCLabelPath)), "QC Label", out imageID, out msg))
                {
                    MessageBox.Show(msg);
                    return;
                }
                m_Result.AddExtendedResult(thisTestPoint, 1, VehiclesDBAccess.ValueTypes.Messages_Sent, imageID);

                // Applies the pass or fail state computed from the answers; a failure stops before
                // the result is written.
                if (!m_Result.SetTestState(thisTestPoint, 1, stateResult, out msg))
                {
                    MessageBox.Show(
                        string.Format("Could not set test state: {0}", msg),
                        "",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error); 
                    return;
                }
                progress.Report("WriteResults", null);
                await Task.Delay(100);


                
                // The end date is set and the result written only for a positive vehicle ID;
                // otherwise an error is shown and nothing more is written, although the report and
                // photos are already stored.
                if (m_TestInfo.VehiclesID > 0)
                {
                    m_Result.SetTestEndDate(DateTime.Now);

                    if (!m_Result.WriteTestResultsIntoDatabase(out msg))
                    {
                        MessageBox.Show(
                            "ERROR while writing test result to data base.",
                            "",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    MessageBox.Show(
                        string.Format("Test cannot be written to data base, VehiclesID is invalid: {0}", m_TestInfo.VehiclesID),
                        "",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }


                // After the database write the result is also saved with vehicle ID and serial
                // number, and the progress bar is cleared; an early return or exception skips this
                // reset.
                m_Result.Save(m_TestInfo.VehiclesID, m_batteryDetail.SN);
                progress.FullReset("");
            }
            catch (Exception ex)
            {
                // Any exception, such as a photo file that can no longer be opened, is logged and
                // shown; the message text speaks of saving locally whichever step failed.
                Util.ErrorLogTxt(ex);
                MessageBox.Show(String.Format("Could not save report locally: {0}", ex.Message),
                    "",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The confirmation is unticked on every exit, including early returns and
                // exceptions, so Commit stays disabled until a new tick passes the checks again.
                cbxDeclaim.IsChecked = false;
            }
        }

        /// <summary>
        /// 用户选择通过读取配置文件 并显示在窗体上面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only .txt files are offered; GetSetting clears the form and refills it from the
                // chosen file, and any error text it returns is shown.
                string ErrorString = string.Empty;
                ///打开一个对话框  获取文件路径
                var openfile = new Microsoft.Win32.OpenFileDialog() { Filter = "Text Files(*.txt)|*.txt" };
                if (openfile.ShowDialog() == true)
                {
                    configFileName = openfile.FileName;
                    GetSetting(out ErrorString);
                    if (ErrorString != string.Empty)
                        MessageBox.Show(ErrorString);
                }
            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// 保存当前录入配置信息 为文本文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string ErrorString = string.Empty;
                Dictionary<string, string> theDict = new Dictionary<string, string>();
                var saveAs = new Microsoft.Win32.SaveFileDialog() { Filter = "Text Files(*.txt)|*.txt" };
                // The default file name is the trimmed serial number when one is entered.
                if (txtBatterySN.Text.Trim() != "") saveAs.FileName = txtBatterySN.Text.Trim();
                if (saveAs.ShowDialog() == true)
                {
                    configFileName = Path.GetFullPath(saveAs.FileName);

                    // A new file is created and seeded before ReadConfig so there is content to
                    // parse; an existing file is read in and its other keys are kept.
                    if (!File.Exists(configFileName))
                    {
                        //create file 
                        FileStream f = File.Create(configFileName);
                        f.Close();
                        //write empty xml 
                        config.SaveXml(configFileName);
                    }
                    config.ReadConfig(configFileName);

                    // Values from the three input areas are collected with keys derived from
                    // control names and written under MyNameSpace; these keys match
                    // ParametersSettings names, so GetSetting can read them back.
                    GetInput(gdBasicInfo.Children, ref theDict);
                    foreach (KeyValuePair<string, string> pair in theDict)
                    {
                        config.SetOrUpdateValue(0, MyNameSpace, pair.Key, pair.Value);
                    }

                    GetInput(gdFaultInfo.Children, ref theDict);
                    foreach (KeyValuePair<string, string> pair in theDict)
                    {
                        config.SetOrUpdateValue(0, MyNameSpace, pair.Key, pair.Value);
                    }

                    GetInput(gdEnd.Children, ref theDict);
                    foreach (KeyValuePair<string, string> pair in theDict)
                    {
                        config.SetOrUpdateValue(0, MyNameSpace, pair.Key, pair.Value);
                    }

                    // The four photo paths are stored under their ParametersSettings names, then
                    // the whole configuration is written to the file.
                    config.SetOrUpdateValue(0, MyNameSpace, ParametersSettings.imgChgPortPath.ToString(), imgChgPortPath);
                    config.SetOrUpdateValue(0, MyNameSpace, ParametersSettings.imgDischgPortPath.ToString(), imgDischgPortPath);
                    config.SetOrUpdateValue(0, MyNameSpace, ParametersSettings.imgLEDLightPath.ToString(), imgLEDLightPath);
                    config.SetOrUpdateValue(0, MyNameSpace, ParametersSettings.imgQCLabelPath.ToString(), imgQCLabelPath);
                    config.WriteConfigFile(configFileName);
                }
            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                MessageBox.Show(String.Format("Could not save : {0}", ex.Message),
                        "",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Keeps the QC pair mutually exclusive: the other box takes the opposite of the clicked
        /// box's state. Example: ticking cbxQCY unticks cbxQCN, and unticking cbxQCY ticks cbxQCN,
        /// so after any click exactly one of the pair is ticked.
        /// </summary>
        private void cbx1_Click(object sender, RoutedEventArgs e)
        {
            CheckBox[] controls = { cbxQCY, cbxQCN };
            CheckBox cbxclick = sender as CheckBox;
            foreach (CheckBox cbx in controls)
            {
                if (cbx != cbxclick)
                {
                    cbx.IsChecked = !cbxclick.IsChecked;
                }
            }
        }
        /// <summary>
        /// Same exclusivity rule for the casing pair.
        /// </summary>
        private void cbx2_Click(object sender, RoutedEventArgs e)
        {
            CheckBox[] controls = { cbxCasingY, cbxCasingN };
            CheckBox cbxclick = sender as CheckBox;
            foreach (CheckBox cbx in controls)
            {
                if (cbx != cbxclick)
                {
                    cbx.IsChecked = !cbxclick.IsChecked;
                }
            }
        }
        /// <summary>
        /// Same exclusivity rule for the water pair.
        /// </summary>
        private void cbx3_Click(object sender, RoutedEventArgs e)
        {
            CheckBox[] controls = { cbxWaterY, cbxWaterN };
            CheckBox cbxclick = sender as CheckBox;
            foreach (CheckBox cbx in controls)
            {
                if (cbx != cbxclick)
                {
                    cbx.IsChecked = !cbxclick.IsChecked;
                }
            }
        }
        /// <summary>
        /// Same exclusivity rule for the LED pair.
        /// </summary>
        private void cbx4_Click(object sender, RoutedEventArgs e)
        {
            CheckBox[] controls = { cbxLEDY, cbxLEDN };
            CheckBox cbxclick = sender as CheckBox;
            foreach (CheckBox cbx in controls)
            {
                if (cbx != cbxclick)
                {
                    cbx.IsChecked = !cbxclick.IsChecked;
                }
            }
        }
        /// <summary>
        /// Same exclusivity rule for the new battery pair.
        /// </summary>
        private void cbx5_Click(object sender, RoutedEventArgs e)
        {
            CheckBox[] controls = { cbxBatteryY, cbxBatteryN };
            CheckBox cbxclick = sender as CheckBox;
            foreach (CheckBox cbx in controls)
            {
                if (cbx != cbxclick)
                {
                    cbx.IsChecked = !cbxclick.IsChecked;
                }
            }
        }
        /// <summary>
        /// Same exclusivity rule for the charge pair.
        /// </summary>
        private void cbx6_Click(object sender, RoutedEventArgs e)
        {
            CheckBox[] controls = { cbxChargeY, cbxChargeN };
            CheckBox cbxclick = sender as CheckBox;
            foreach (CheckBox cbx in controls)
            {
                if (cbx != cbxclick)
                {
                    cbx.IsChecked = !cbxclick.IsChecked;
                }
            }
        }
        /// <summary>
        /// Same exclusivity rule for the display-on-power pair.
        /// </summary>
        private void cbx7_Click(object sender, RoutedEventArgs e)
        {
            CheckBox[] controls = { cbxDisplayOnPowerY, cbxDisplayOnPowerN };
            CheckBox cbxclick = sender as CheckBox;
            foreach (CheckBox cbx in controls)
            {
                if (cbx != cbxclick)
                {
                    cbx.IsChecked = !cbxclick.IsChecked;
                }
            }
        }
        /// <summary>
        /// Same exclusivity rule for the display-shows-power pair.
        /// </summary>
        private void cbx8_Click(object sender, RoutedEventArgs e)
        {
            CheckBox[] controls = { cbxDisplayShowPowerY, cbxDisplayShowPowerN };
            CheckBox cbxclick = sender as CheckBox;
            foreach (CheckBox cbx in controls)
            {
                if (cbx != cbxclick)
                {
                    cbx.IsChecked = !cbxclick.IsChecked;
                }
            }
        }

        /// <summary>
        /// Shows the stored battery images for selection; on confirmation the static BatteryModel
        /// is copied into the model box, and cancelling leaves the box unchanged.
        /// </summary>
        private void btnLoadBatteryImage_Click(object sender, RoutedEventArgs e)
        {
            SortedList<string, byte[]> list = TestFunction.LoadImages();
            SelectByPictureWindow window = new SelectByPictureWindow(list);

            if (window.ShowDialog() == true)
            {
                txtBatteryModel.Text = BatteryModel;
            }

        }
        /// <summary>
        /// The path is stored before the image is opened, so a file that fails to load still
        /// replaces the previous path while the old preview stays. A loaded file is shown as a 400
        /// by 400 resized preview.
        /// </summary>
        private void btnUpLoadChgPort_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var theDlg = new Microsoft.Win32.OpenFileDialog();

                if (theDlg.ShowDialog() == true)
                {
                    imgChgPortPath = theDlg.FileName;
                    Bitmap bmp = new Bitmap(theDlg.FileName);
                    imgChgPort.Source = TestFunction.ResizeImage(bmp, 400, 400);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, this.Name, MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Same handling as the charging port photo, for the discharging port.
        /// </summary>
        private void btnUpLoadDischgPort_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var theDlg = new Microsoft.Win32.OpenFileDialog();

                if (theDlg.ShowDialog() == true)
                {
                    imgDischgPortPath = theDlg.FileName;
                    Bitmap bmp = new Bitmap(theDlg.FileName);
                    imgDischgPort.Source = TestFunction.ResizeImage(bmp, 400, 400);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, this.Name, MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Same handling as the charging port photo, for the LED light.
        /// </summary>
        private void btnUpLoadLEDLight_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var theDlg = new Microsoft.Win32.OpenFileDialog();

                if (theDlg.ShowDialog() == true)
                {
                    imgLEDLightPath = theDlg.FileName;
                    Bitmap bmp = new Bitmap(theDlg.FileName);
                    imgLEDLight.Source = TestFunction.ResizeImage(bmp, 400, 400);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, this.Name, MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Same handling as the charging port photo, for the QC label.
        /// </summary>
        private void btnUpLoadQCLabel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var theDlg = new Microsoft.Win32.OpenFileDialog();

                if (theDlg.ShowDialog() == true)
                {
                    imgQCLabelPath = theDlg.FileName;
                    Bitmap bmp = new Bitmap(theDlg.FileName);
                    imgQCLabel.Source = TestFunction.ResizeImage(bmp, 400, 400);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, this.Name, MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Validates the form when the confirmation box is ticked. The first failing check writes
        /// its message and unticks the box, and only a clean pass enables Commit. A pair check
        /// fails when both boxes share a state: Y ticked and N unticked gives true != true, which
        /// is false and passes, while both unticked gives false != true, which is true and fails.
        /// </summary>
        private void cbxDeclaim_Checked(object sender, RoutedEventArgs e)
        {
            txtWarning.Text = "";
            if (txtBatteryModel.Text == string.Empty)
                txtWarning.Text = "No.1 cannot be null!";
            else if (txtBatterySN.Text == string.Empty)
                txtWarning.Text = "No.2 cannot be null!";
            else if (txtBatterySN.Text.Trim().Length != 16)
                txtWarning.Text = "Battery S/N is wrong!";
            else if (cbxQCY.IsChecked.Value != !cbxQCN.IsChecked.Value)
                txtWarning.Text = "No.3 cannot be null!";
            else if (cbxCasingY.IsChecked.Value != !cbxCasingN.IsChecked.Value)
                txtWarning.Text = "No.4 cannot be null!";
            else if (cbxWaterY.IsChecked.Value != !cbxWaterN.IsChecked.Value)
                txtWarning.Text = "No.5 cannot be null!";
            else if (cbxLEDY.IsChecked.Value != !cbxLEDN.IsChecked.Value)
                txtWarning.Text = "No.6 cannot be null!";
            else if (cbxBatteryY.IsChecked.Value != !cbxBatteryN.IsChecked.Value)
                txtWarning.Text = "No.7 cannot be null!";
            else if (cbxChargeY.IsChecked.Value != !cbxChargeN.IsChecked.Value)
                txtWarning.Text = "No.8 cannot be null!";
            else if (cbxDisplayOnPowerY.IsChecked.Value != !cbxDisplayOnPowerN.IsChecked.Value)
                txtWarning.Text = "No.9 cannot be null!";
            else if (cbxDisplayShowPowerY.IsChecked.Value != !cbxDisplayShowPowerN.IsChecked.Value)
                txtWarning.Text = "No.10 cannot be null!";
            else if (imgChgPort.Source == null || imgDischgPort.Source == null || imgLEDLight.Source == null || imgQCLabel.Source == null)
                txtWarning.Text = "No.12 cannot be null!";

            if (txtWarning.Text == "")
                btnCommit.IsEnabled = true;
            else
                cbxDeclaim.IsChecked = false;
        }

        /// <summary>
        /// Raised by the user, by a failed check and by the finally block of commit; each of these
        /// leaves Commit disabled.
        /// </summary>
        private void cbxDeclaim_Unchecked(object sender, RoutedEventArgs e)
        {
            btnCommit.IsEnabled = false;
        }

        /// <summary>
        /// Only users whose permission identifiers contain BatteryInput can add a picture by
        /// clicking this label; for others the click does nothing. The picture is stored under the
        /// chosen file's name without its extension.
        /// </summary>
        private void Label_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (UserManager.currentPermission.Permission_identify.Contains("BatteryInput"))
            {
                try
                {
                    string msg = string.Empty;
                    var theDlg = new Microsoft.Win32.OpenFileDialog();
                    
                    if (theDlg.ShowDialog() == true)
                    {
                        Bitmap bmp = new Bitmap(theDlg.FileName);
                        byte[] byteImgs = TestFunction.ConvertToByte(bmp);
                        if (!TestFunction.SaveBatteryImages(byteImgs, Path.GetFileNameWithoutExtension(theDlg.FileName), out msg))
                        {
                            MessageBox.Show(msg);
                            return;
                        }
                        MessageBox.Show("Save OK!");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, this.Name, MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Walks a control tree depth-first, recursing into Grid, DockPanel and StackPanel
        /// children, and adds one entry per TextBox and CheckBox. Each key drops the first three
        /// characters of the control name, so txtBatterySN gives BatterySN and cbxQCY gives QCY;
        /// text is trimmed, and checkboxes give "True" or "False".
        /// </summary>
        private void GetInput(UIElementCollection uiControls, ref Dictionary<string, string> ret)
        {
            foreach (UIElement ui in uiControls)
            {
                //递归调用
                if (ui is Grid)
                    GetInput((ui as Grid).Children, ref ret);
                if (ui is DockPanel)
                    GetInput((ui as DockPanel).Children, ref ret);
                if (ui is StackPanel)
                    GetInput((ui as StackPanel).Children, ref ret);
                //处理本层
                if (ui is TextBox)
                {
                    TextBox tb = ui as TextBox;
                    ret.Add(tb.Name.Remove(0, 3), tb.Text.Trim());
                }
                if (ui is CheckBox)
                {
                    CheckBox cb = ui as CheckBox;
                    ret.Add(cb.Name.Remove(0, 3), cb.IsChecked.Value.ToString());
                }
            }
        }

        /// <summary>
        /// Uses the same traversal as GetInput, clearing every TextBox and unticking every CheckBox
        /// it reaches.
        /// </summary>
        private void SetInputClear(UIElementCollection uiControls)
        {
            foreach (UIElement ui in uiControls)
            {
                //递归调用
                if (ui is Grid)
                    SetInputClear((ui as Grid).Children);
                if (ui is DockPanel)
                    SetInputClear((ui as DockPanel).Children);
                if (ui is StackPanel)
                    SetInputClear((ui as StackPanel).Children);
                //处理本层
                if (ui is TextBox)
                {
                    TextBox tb = ui as TextBox;
                    tb.Clear();
                }
                if (ui is CheckBox)
                {
                    CheckBox cb = ui as CheckBox;
                    cb.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Reads configFileName, clears the three input areas and all four previews, then applies
        /// each recognised setting in ParametersSettings order rather than file order. Any
        /// exception, such as a value that is not "True" or "False" or a missing image path, stops
        /// the loop and its message is returned, and settings applied before it stay on the form.
        /// </summary>
        private void GetSetting(out string ErrorString)
        {
            try
            {
                ErrorString = string.Empty;
                config.ReadConfig(configFileName);
                //Load Setting from configFileName.
                SettingsList = config.LoadConfigList(0, MyNameSpace);
                // A missing section sets the error text but does not stop; ParametersSetting then
                // yields nothing, so the form is left cleared.
                if (SettingsList == null)
                    ErrorString = "SettingsList is null";
                SetInputClear(gdBasicInfo.Children);
                SetInputClear(gdFaultInfo.Children);
                SetInputClear(gdEnd.Children);
                imgChgPort.Source = null;
                imgDischgPort.Source = null;
                imgLEDLight.Source = null;
                imgQCLabel.Source = null;
                foreach (var para in ParametersSetting)
                {
                    switch (para.Key)
                    {
                        case ParametersSettings.BatteryModel:
                            txtBatteryModel.Text = para.Value.ToString();
                            break;
                        case ParametersSettings.BatterySN:
                            txtBatterySN.Text = para.Value.ToString();
                            break;
                        case ParametersSettings.QCY:
                            cbxQCY.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.QCN:
                            cbxQCN.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.CasingY:
                            cbxCasingY.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.CasingN:
                            cbxCasingN.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.WaterY:
                            cbxWaterY.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.WaterN:
                            cbxWaterN.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.LEDY:
                            cbxLEDY.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.LEDN:
                            cbxLEDN.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;

                        case ParametersSettings.BatteryY:
                            cbxBatteryY.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.BatteryN:
                            cbxBatteryN.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.ChargeY:
                            cbxChargeY.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.ChargeN:
                            cbxChargeN.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.DisplayOnPowerY:
                            cbxDisplayOnPowerY.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.DisplayOnPowerN:
                            cbxDisplayOnPowerN.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.DisplayShowPowerY:
                            cbxDisplayShowPowerY.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.DisplayShowPowerN:
                            cbxDisplayShowPowerN.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;
                        case ParametersSettings.Complain:
                            txtComplain.Text = para.Value.ToString();
                            break;

                        // The stored path is kept and the image reopened from it; if the file no
                        // longer exists the Bitmap constructor throws and the remaining settings
                        // are not applied.
                        case ParametersSettings.imgChgPortPath:
                            imgChgPortPath = para.Value.ToString();
                            imgChgPort.Source = TestFunction.ResizeImage(new Bitmap(para.Value.ToString()), 400, 400);
                            break;
                        case ParametersSettings.imgDischgPortPath:
                            imgDischgPortPath = para.Value.ToString();
                            imgDischgPort.Source = TestFunction.ResizeImage(new Bitmap(para.Value.ToString()), 400, 400);
                            break;
                        case ParametersSettings.imgLEDLightPath:
                            imgLEDLightPath = para.Value.ToString();
                            imgLEDLight.Source = TestFunction.ResizeImage(new Bitmap(para.Value.ToString()), 400, 400);
                            break;
                        case ParametersSettings.imgQCLabelPath:
                            imgQCLabelPath = para.Value.ToString();
                            imgQCLabel.Source = TestFunction.ResizeImage(new Bitmap(para.Value.ToString()), 400, 400);
                            break;
                        // Setting an unticked box to true raises cbxDeclaim_Checked, which
                        // validates the form as filled so far.
                        case ParametersSettings.Declaim:
                            cbxDeclaim.IsChecked = Convert.ToBoolean(para.Value.ToString());
                            break;

                        default:
                            break;
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorString = ex.Message;
            }
        }

        #region 配置信息
        /// <summary>
        /// 获取参数字典
        /// </summary>
        private SortedList<ParametersSettings, object> ParametersSetting
        {
            // Builds a typed list from SettingsList. Only keys that exactly match a
            // ParametersSettings name are kept, because Contains is case-sensitive; each is parsed
            // to its enum value and paired with its string value. Unknown keys are dropped, and a
            // null SettingsList yields an empty list. Sorting by enum value sets the order in
            // which GetSetting applies the entries.
            get
            {
                SortedList<ParametersSettings, object> retList = new SortedList<ParametersSettings, object>();
                //检查 KEY 是否存在在配置 List 中
                if (SettingsList != null)
                {
                    List<string> theItems = new List<string>(Util.GetNamesOfEnum(typeof(ParametersSettings)));
                    foreach (KeyValuePair<string, string> item in SettingsList)
                    {
                        //如果枚举中有这个项目  加载到列表
                        if (theItems.Contains(item.Key))
                        {
                            //校验
                            ParametersSettings setting = (ParametersSettings)Enum.Parse(typeof(ParametersSettings), item.Key, true);
                            string value = item.Value;
                            //加载设置值
                            retList.Add(setting, value);
                        }
                    }
                }

                return retList;
            }
        }

        #endregion

    }
}
