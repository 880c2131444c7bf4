/*
 * Drives the main window of a service tool that talks to bike parts over one shared serial port.
 * The constructor uses the user's permissions to hide tabs, gauges and fields. Without the
 * dashboard permission the window runs in battery-only mode: a one-second DispatcherTimer calls
 * COM_timer_Poll, which reads SOC, load, torque and cadence, clears two error codes and records
 * each outcome in the log array. QuickRunAnimation waits until one poll tick has filled all six
 * slots, then turns them into green or red status dots and CSV session entries. The display,
 * controller and battery versions that ReadVersion caches in OtherValues gate several paths: the
 * poll does nothing until all three are in, and tabs 5 and 6 read them again when needed. The
 * riding-mode handlers flash firmware from a checked .bin file or a given buffer, and the
 * remaining handlers cover window chrome, logout, frame number saving and report export.
 */
using GMap.NET;
using GMap.NET.WindowsPresentation;
using Microsoft.Win32;
using TorvaVex.Functions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;

namespace TorvaVex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region global variable 
        private ushort[] Read_All_CellV = new ushort[255];
        private int UpdateIndex = 3;

        FlowDocumentPageViewer batterydoc = null;
        BatteryDetail m_batteryDetail = null;
        FlowDocumentPageViewer pspdoc = null;
        PSPDetail m_PSPDetail = null;

        private Boolean IsOnlyBattery = false;

        /// <summary>
        /// One slot per tab, in TabControl order: slot i holds i+1 while tab i is visible, and the
        /// constructor zeroes it when a permission hides that tab. Window_Loaded then picks the
        /// first visible tab by finding the first non-zero slot and subtracting one.
        /// </summary>
        private int[] dataIndex = new int[] {1,2,3,4,5,6,7,8,9,10};

        /// <summary>
        /// Brush parsed once from an ARGB hex string; ColorConverter returns an object, hence the
        /// cast to Color.
        /// </summary>
        private SolidColorBrush usercolor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF687F9C"));
        //GMap
        private List<PointLatLng> drawingPoints = new List<PointLatLng>();
        private GMapPolygon drawingPolygon = null;
        private string HardwareType = "";
        private string AnandaHardwareType = "";

        /// <summary>
        /// Gate for COM_timer_Poll: while false, a tick returns at once. btnSave_Click clears it
        /// for the duration of a frame-number save and sets it back afterwards, so the poll is
        /// paused meanwhile.
        /// </summary>
        private bool IsTimer = true;

        private string ControlFullName = "";
        private int bindCount = 0;

        private string CMD16Data = "";

        /// <summary>
        /// Starts true. COM_timer_Poll sets it false once a single tick has filled all six result
        /// slots of log, and QuickRunAnimation keeps waiting until then.
        /// </summary>
        private bool IsCommunicationInDiagnosis = true;
        /// <summary>
        /// Result slots of the current poll tick, recreated on every tick that gets past the
        /// version check: 0 SOC, 1 load, 2 torque, 3 cadence, 4 clearing of the B4 error, 5
        /// clearing of the B1 error. A slot holds the localized Success text or stays null; the
        /// poll writes none of slots 6 to 9.
        /// </summary>
        private string[] log = null;
        /// <summary>
        /// Set only when the user holds both the firmwareupgrade and SOCWrite permissions;
        /// COM_timer_Poll reads nothing while it is false.
        /// </summary>
        private bool showGroupBoxSOC = false;

        // Set by the language change and by logout; the program then starts again (App.2.xaml.cs).
        public static bool RestartProgram = false;

        /// <summary>
        /// The port wrapper handed in by the caller; both command objects are built on its
        /// mySerialPort, so every read in this window goes through that one port.
        /// </summary>
        private CommunicationPortFunctions thePortFunction;
        private EbikeCommands myEbikeCommands2;
        private BatteryCommands myCommonCommands2;
        /// <summary>
        /// progress feeds the version reads; progress1 and progress6 set ProgressBar1 and
        /// ProgressBar6, while progress4 and progress5 carry the bootloader start messages.
        /// </summary>
        private ProgressHandler progress, progress1, progress2, progress3, progress4, progress5, progress6;
        /// <summary>
        /// One source for the window's lifetime; every device read here takes its token.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;
        private UniversalBinding TheUniversalBinding;
        // Created in Window_Loaded only in battery-only mode; null otherwise.
        private DispatcherTimer COM_timer;

        private TestInfo m_TestInfo;
        private TestCourse m_TestCourse;
        private TestResult m_Result;
        private TestStepResult theResult = new TestStepResult();
        private List<string> BatteryTestResultList = new List<string>();
        private string TestStateCode;

        private System.Collections.ObjectModel.ObservableCollection<myDataRow> localDataSource;
        private Dictionary<string, string> ListTextkey;
        // Controller SN -> its length in bytes (4 hex, 8 ASCII) of the bindings the battery holds (GetSystemIDlist).
        private SortedList<string, int> dic = new SortedList<string, int>();
        // Where the left button went down on the map (fence drawing).
        private Point startpoint;
        // The BootLoader window of the riding-mode change; the flash steps read its start address.
        private BootLoader bootLdrcl;
        #endregion

        #region Constructor
        /// <summary>
        /// Builds both command objects on the given port and resets the cached part versions, so
        /// ReadVersion runs again for this session. It then applies the user's permissions to tabs,
        /// gauges and fields before the test course list is loaded.
        /// </summary>
        public MainWindow(CommunicationPortFunctions PortFunction)
        {
            InitializeComponent();

            // Runs after InitializeComponent, once the window's named elements exist.
            WpfTranslatorSupport.TranslateWindow(Tg.PSP_UI, this);

            thePortFunction = PortFunction;
            myEbikeCommands2 = new EbikeCommands(thePortFunction.mySerialPort);
            myCommonCommands2 = new BatteryCommands(thePortFunction.mySerialPort);

            progress = new ProgressHandler(OnProgress);
            cancelTokenSource = new CancellationTokenSource();

            lblUser.Content = UserManager.currentPermission.Account;


            //reset vairable
            RestartProgram = false;
            // Empty versions mean not yet read: COM_timer_Poll and tabs 5 and 6 test for empty
            // strings to decide whether to wait or to call ReadVersion.
            OtherValues.DisplayVersion = "";
            OtherValues.ControlVersion = "";
            OtherValues.BatteryVersion = "";

            progress1 = new ProgressHandler(OnProgress1);
            progress2 = new ProgressHandler(OnProgress2);
            progress3 = new ProgressHandler(OnProgress3);
            progress4 = new ProgressHandler(OnProgress4);
            progress5 = new ProgressHandler(OnProgress5);
            progress6 = new ProgressHandler(OnProgress6);

            TheUniversalBinding = new UniversalBinding();

            //权限管理
            if (!UserManager.currentPermission.Permission_identify.Contains("dashboard"))
            {
                IsOnlyBattery = true;
                imgConnect.Visibility = Visibility.Visible;
            }

            // Counts the visible gauges out of three; each of the three permissions below that is
            // not granted hides a border and rectangle pair and takes one off.
            int showcann = 3;
            if (!UserManager.currentPermission.Permission_identify.Contains("ucapacity"))//容量
            {
                brBattery.Visibility = Visibility.Collapsed;
                recBattery.Visibility = Visibility.Collapsed;
                --showcann;
            }

            if (!UserManager.currentPermission.Permission_identify.Contains("ushift"))//挡位
            {
                brDisplay.Visibility = Visibility.Collapsed;
                recDisplay.Visibility = Visibility.Collapsed;
                --showcann;
            }

            if (!UserManager.currentPermission.Permission_identify.Contains("ucurrent"))//电流
            {
                brControl.Visibility = Visibility.Collapsed;
                recControl.Visibility = Visibility.Collapsed;
                --showcann;
            }

            // With exactly one gauge left, its border and rectangle move to grid column 1.
            // Example: only ucurrent granted gives showcann 1, so brControl and recControl move to
            // column 1. With none, two or three visible, the XAML columns stay as they are.
            if (showcann == 1)
            {
                Border[] brArray = { brDisplay, brControl, brBattery };
                foreach (Border br in brArray)
                {
                    if (br.Visibility == Visibility.Visible)
                        Grid.SetColumn(br, 1);
                }

                Rectangle[] recArray = { recDisplay, recControl, recBattery };
                foreach (Rectangle rec in recArray)
                {
                    if (rec.Visibility == Visibility.Visible)
                        Grid.SetColumn(rec, 1);
                }
            }

            // Each hidden tab also zeroes its dataIndex slot. For example, hiding the dashboard
            // clears slot 0, which held 1.
            if (!UserManager.currentPermission.Permission_identify.Contains("dashboard"))
            {
                tabStart.Visibility = Visibility.Collapsed;
                Array.Clear(dataIndex, 0, 1);
            }

            if (!UserManager.currentPermission.Permission_identify.Contains("bikediagnosis"))
            {
                tabDiagnosis.Visibility = Visibility.Collapsed;
                Array.Clear(dataIndex, 1, 1);
            }

            if (!UserManager.currentPermission.Permission_identify.Contains("batteryinfo"))
            {
                tabBatteryInfo.Visibility = Visibility.Collapsed;
                Array.Clear(dataIndex, 2, 1);
            }

            if (!UserManager.currentPermission.Permission_identify.Contains("batterydiagnosis"))
            {
                tabBatteryDiagnosis.Visibility = Visibility.Collapsed;
                Array.Clear(dataIndex, 3, 1);
            }

            if (!UserManager.currentPermission.Permission_identify.Contains("unitcommissioning"))
            {
                tabRiding.Visibility = Visibility.Collapsed;
                Array.Clear(dataIndex, 4, 1);
            }

            if (!UserManager.currentPermission.Permission_identify.Contains("unitmanagement"))
            {
                tabBinding.Visibility = Visibility.Collapsed;
                Array.Clear(dataIndex, 5, 1);
            }

            if (!UserManager.currentPermission.Permission_identify.Contains("firmwareupgrade"))
            {
                tabFirmwareUpdate.Visibility = Visibility.Collapsed;
                Array.Clear(dataIndex, 6, 1);
            }
            else {
                // The SOC write permission counts only for users who also have firmware upgrade,
                // and it is the flag COM_timer_Poll requires.
                if (UserManager.currentPermission.Permission_identify.Contains("SOCWrite")) showGroupBoxSOC = true;
            }

            if (!UserManager.currentPermission.Permission_identify.Contains("batterystatus"))
            {
                tabBatteryStatus.Visibility = Visibility.Collapsed;
                Array.Clear(dataIndex, 7, 1);
            }

            if (!UserManager.currentPermission.Permission_identify.Contains("checkhistory"))
            {
                tabRecords.Visibility = Visibility.Collapsed;
                Array.Clear(dataIndex, 8, 1);
            }

            if (!UserManager.currentPermission.Permission_identify.Contains("usermanagement"))
            {
                tabUserManager.Visibility = Visibility.Collapsed;
                Array.Clear(dataIndex, 9, 1);
            }

            if (!UserManager.currentPermission.Permission_identify.Contains("checkdatetime"))//Check Date Time
                dckDateTime.Visibility = Visibility.Collapsed;

            if (!UserManager.currentPermission.Permission_identify.Contains("writeFrameNumber"))//Frame Number
                gridFrame.Visibility = Visibility.Collapsed;

            //Test Courses
            LoadTestCoursesList();
        }
        #endregion

        #region Title Bar

        //Drag Window
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Drags only on the left button; WPF's DragMove throws when it is called without the
            // left button pressed.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }
        //Minimize Window
        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        //Maximaize and Normal Window 
        private void btnMaximize_Click(object sender, RoutedEventArgs e)
        {
            // Only Maximized and Normal are toggled, so a minimized window is left as is. The
            // glyph shows the state the next click switches to.
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
                btnMaximize.Content = "☐";
                DisplayImages(stackPanel, -4);
            }
            else if (this.WindowState == WindowState.Normal)
            {
                this.WindowState = WindowState.Maximized;
                btnMaximize.Content = "❐";
                DisplayImages(stackPanel, 5);
            }
        }
        #endregion

        #region window method
        //window loaded
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Battery-only mode hides the frame number field and starts the one-second COM_timer.
            // In full mode no timer is created, so COM_timer stays null and every user of it tests
            // for null first.
            if (IsOnlyBattery == true)
            {
                lframe.Visibility = Visibility.Collapsed;
                txtframe.Visibility = Visibility.Collapsed;
                sample.IsChecked = false;


                COM_timer = new DispatcherTimer();

                //set timer properties
                COM_timer.Interval = TimeSpan.FromSeconds(1);
                COM_timer.IsEnabled = true;
                COM_timer.Tick += COM_timer_Tick;

                //start the timer
                COM_timer.Start();
            }
            else
            {
                lframe.Visibility = Visibility.Visible;
                txtframe.Visibility = Visibility.Visible;
                sample.IsChecked = true;
            }



            // Bike type 1 swaps the home and commissioning pictures; every other type keeps the
            // XAML images.
            if (LoginWindow.BikeType == 1)//ANANDA
            {
                HomeBikeImg.Source = new BitmapImage(new Uri("Images/homelink_MB_light.png", UriKind.Relative));
                CommissionImg.Source = new BitmapImage(new Uri("Images/motor1.png", UriKind.Relative));
            }

            // Opens on the first visible tab. Example: without dashboard and bikediagnosis,
            // dataIndex starts {0,0,3,...}, Find returns 3 and index 2 is selected. If every tab
            // is hidden, Find returns 0 and SelectedIndex becomes -1, so no tab is selected.
            TabControl1.SelectedIndex = Array.Find(dataIndex, t => t != 0) - 1;
        }

        // The display, controller and battery versions, each read from its part on the window's
        // progress and token; true when all three answered.
        async private Task<bool> ReadVersion()
        {
            // The three reads are awaited one after another on the same port, never in parallel.
            OtherValues.DisplayVersion = PartVersion(await myEbikeCommands2.GETDisplayAsync(progress, cancelTokenSource.Token));
            OtherValues.ControlVersion = PartVersion(await myEbikeCommands2.GETControlAsync(progress, cancelTokenSource.Token));
            OtherValues.BatteryVersion = PartVersion(await myEbikeCommands2.GETBatteryAsync(progress, cancelTokenSource.Token));
            // An empty version means its part gave no answer. The callers here ignore this result,
            // and the poll retests the cached strings on each tick instead.
            return OtherValues.DisplayVersion != "" && OtherValues.ControlVersion != "" && OtherValues.BatteryVersion != "";
        }

        // The battery-only poll; COM_timer_Tick (MainWindow.5) runs it after its connection check.
        async private Task COM_timer_Poll()
        {
            // The checks run in order: a paused poll does nothing, a pending restart ends the
            // process at once, and only battery-only mode reads anything.
            if (!IsTimer) return;
            if (MainWindow.RestartProgram == true)
            {
                Environment.Exit(0);
            }

            if (!IsOnlyBattery) return;

            // Nothing is read until all three versions are cached and the SOC permission flag is
            // set, so ReadVersion must have succeeded before the poll does any work.
            if (OtherValues.DisplayVersion == "" || OtherValues.ControlVersion == "" || OtherValues.BatteryVersion == "" || showGroupBoxSOC == false) return;

            string errorInfo = string.Empty;
            myCommonCommands2.DataReceivedMode = false;
            // A fresh array per tick, so slots filled on an earlier tick never count toward the
            // six-slot check at the end.
            log = new string[10];
            Array.Clear(log, 0, log.Length);

            lbQSPort.Content = UserManager.NS;

            // A one-second pause before the reads, on top of the timer's own one-second interval.
            await Task.Delay(1000);
            //Capacity Bar.
            //2022/04/08實測普通鋰電有效距離，如下
            //1. 100%: 32.8
            //2. 80%: 27.7
            //3. 60%: 20.1
            //4. 40%: 14.8
            //5. 20%: 11.35
            //6. 0%: 9.75
            string cmd08 = null;
            // The blocking command runs on the thread pool so the UI thread stays free; the raw
            // frame comes back in cmd08 for the error check below.
            var soc = await Task.Run(() => myEbikeCommands2.CMD_08_READ_SOC(out cmd08, out errorInfo));
            if (string.IsNullOrEmpty(errorInfo))
            {
                log[0] = Ot.Gtm(Tg.Common, "Success", "Success");

                lblBattery.Tag = $@"{soc} %";

                // Range is linear in SOC against the 32.8 km full-charge figure above. Example:
                // SOC 50 gives 32.8 / 100 * 50 = 16.4 km, shown as "16.4 km".
                var range = (double)32.8 / 100 * soc;
                lblRange.Content = $@"{Math.Round(range, 1)} km";
            }
            else
            {
                // On a failed read both labels are blanked rather than left with stale values.
                lblBattery.Tag = "";
                lblRange.Content = "";
            }
            // If the read produced no raw frame, the previous frame stays in recBattery.Tag. The
            // error-code checks below and QuickRunAnimation read that Tag, so they never lose the last
            // known frame.
            cmd08 = cmd08 == null ? recBattery.Tag.ToString() : cmd08;
            recBattery.Tag = cmd08;




            //Load Level
            string cmd33 = null;
            {
                decimal capacityLimitTemp = 0;
                string loadTag = null;
                var brightValue = await Task.Run(() => myEbikeCommands2.CMD_33_READ_LOAD(out loadTag, out cmd33, out capacityLimitTemp, out errorInfo));
                // Load level 0 to 3 comes from the returned voltage, checked against
                // Constant.BatteryVoltages from index 5 down: at or above index 5 gives 3, index 4
                // gives 2, index 3 gives 1, anything lower gives 0. The level is set even when the
                // read reported an error, from whatever voltage came back.
                if (capacityLimitTemp >= Constant.BatteryVoltages[5])
                {
                    lblLoadLevel.Tag = 3;
                }
                else if (capacityLimitTemp >= Constant.BatteryVoltages[4])
                {
                    lblLoadLevel.Tag = 2;
                }
                else if (capacityLimitTemp >= Constant.BatteryVoltages[3])
                {
                    lblLoadLevel.Tag = 1;
                }
                else
                {
                    lblLoadLevel.Tag = 0;
                }


                if (string.IsNullOrEmpty(errorInfo))
                {
                    // For battery vendors 1 and 2, a positive current is shown negated, so 2.5
                    // becomes "-2.5 A"; zero and negative values are shown as read.
                    var value = (OtherValues.BatteryVendor == 1 || OtherValues.BatteryVendor == 2) && (brightValue > 0) ? -brightValue : brightValue;
                    var current = $@"{value} A";
                    var voltage = $@"{capacityLimitTemp} V";
                    recControl.ToolTip = $@"{current}/{voltage}";

                    log[1] = Ot.Gtm(Tg.Common, "Success", "Success");
                }

                // As with cmd08, when the read returns no frame, the previous one kept in
                // recControl.Tag is used again.
                cmd33 = cmd33 == null ? recControl.Tag.ToString() : cmd33;
                recControl.Tag = cmd33;
            }


            //Auto Zero Error Entry
            {
                // If the B4 check finds no error text in the load frame, the B4 error is cleared
                // on the device and slot 4 records success. If it does find text, that text goes
                // to errorInfo and slot 4 stays null, so the connection stays marked as not yet
                // established.
                if (!string.IsNullOrEmpty(cmd33))
                { 
                    var errorDesc = myEbikeCommands2.Check_CMD33_ErrorCode_B4(cmd33);
                    if (string.IsNullOrEmpty(errorDesc))
                    {
                        var temp = await Task.Run(() => myCommonCommands2.Clear_Bafang_Error(0xB4, out errorInfo));
                        if (string.IsNullOrEmpty(errorInfo) && temp)
                        {
                            log[4] = Ot.Gtm(Tg.Common, "Success", "Success");
                        }
                    }
                    else
                    {
                        errorInfo = errorDesc;
                    }
                }

                // The same rule applies to the SOC frame, with the B1 check and slot 5.
                if (!string.IsNullOrEmpty(cmd08))
                {
                    var errorDesc = myEbikeCommands2.Check_CMD08_ErrorCode_B1(cmd08);
                    if (string.IsNullOrEmpty(errorDesc))
                    {
                        var temp = await Task.Run(() => myCommonCommands2.Clear_Bafang_Error(0xB1, out errorInfo));
                        if (string.IsNullOrEmpty(errorInfo) && temp)
                        {
                            log[5] = Ot.Gtm(Tg.Common, "Success", "Success");
                        }
                    }
                    else
                    {
                        errorInfo = errorDesc;
                    }
                }
            }

            //Torque Bar
            double torqueMax = 0;
            // Each sensor read passes 5000 as its last argument and returns the current value,
            // with the maximum in an out parameter; the maximum goes to the label's Tag.
            var torque = await Task.Run(() => myEbikeCommands2.Read_Sensor("TORQUE", out torqueMax, out errorInfo, 5000));
            if (string.IsNullOrEmpty(errorInfo))
            {
                lblTorque.Content = torque.ToString("0.00");
                lblTorque.Tag = torqueMax;

                log[2] = Ot.Gtm(Tg.Common, "Success", "Success");
            }

            //Cadende Bar
            double cadenceMax = 0;
            var cadence = await Task.Run(() => myEbikeCommands2.Read_Sensor("CADENCE", out cadenceMax, out errorInfo, 5000));
            if (string.IsNullOrEmpty(errorInfo))
            {
                // Cadence is truncated, not rounded: 72.9 shows as 72.
                lblCadence.Content = ((int)cadence).ToString();
                lblCadence.Tag = cadenceMax;

                log[3] = Ot.Gtm(Tg.Common, "Success", "Success");
            }


            // Communication counts as established only when all six slots were filled during this
            // tick. QuickRunAnimation keeps retrying until IsCommunicationInDiagnosis is false.
            if(log[0] != null && log[1] != null && log[2] != null && log[3] != null && log[4] != null && log[5] != null)
            {
                // Hiding imgConnect is the visible sign that one complete tick has happened.
                imgConnect.Visibility = Visibility.Collapsed;
                IsCommunicationInDiagnosis = false;
            }
        }


        //Page Load method
        private async void TabControl1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tabs, such as lists and combo
            // boxes. Only events raised by the TabControl itself reload a page.
            if (e.Source is TabControl)
            {
                // Closes the shared port and reads the device data of tabs 4-6 (MainWindow.5), before
                // the tab's own reads below use the same port.
                await TabControl1_LoadPageData(sender, e);

                switch (TabControl1.SelectedIndex)
                {
                    case 0:
                        btnSaveReport.Visibility = Visibility.Collapsed;
                        btnPrintReport.Visibility = Visibility.Collapsed;
                        lblMsgDashboard.Visibility = Visibility.Hidden;
                        break;
                    case 1:
                        // The quick diagnosis report is saved and printed from this tab only.
                        btnSaveReport.Visibility = Visibility.Visible;
                        btnPrintReport.Visibility = Visibility.Visible;

                        // Every status image is reset to the spinner before the run, so
                        // QuickRunAnimation's green or red dots show only this run's results.
                        foreach (var imag in StatusPanel.Children)
                        {
                            if (imag is Image)
                            {
                                Image newImg = (Image)imag;
                                newImg.Source = new BitmapImage(new Uri("Images/spinner.png", UriKind.Relative));
                            }
                        }

                        Run_QuickDiagnosis();
                        break;
                    case 2:
                        btnSaveReport.Visibility = Visibility.Collapsed;
                        btnPrintReport.Visibility = Visibility.Collapsed;
                        LoadBattery_MFG_Information();
                        break;
                    case 3:
                        btnSaveReport.Visibility = Visibility.Collapsed;
                        btnPrintReport.Visibility = Visibility.Collapsed;
                        break;
                    case 4:
                        btnSaveReport.Visibility = Visibility.Collapsed;
                        btnPrintReport.Visibility = Visibility.Collapsed;
                        break;
                    case 5:
                        btnSaveReport.Visibility = Visibility.Collapsed;
                        btnPrintReport.Visibility = Visibility.Collapsed;
                        lblDisplayVendor.Visibility = Visibility.Hidden;//BBSHhidden


                        // An empty display version means ReadVersion has not yet succeeded, so the
                        // binding images go back to spinners and the versions are read once more.
                        if (OtherValues.DisplayVersion == "")
                        {
                            foreach (var imag in BindingPanel.Children)
                            {
                                if (imag is Image)
                                {
                                    Image newImg = (Image)imag;
                                    newImg.Source = new BitmapImage(new Uri("Images/spinner.png", UriKind.Relative));
                                }
                            }

                            // The tab's own reads wait until the versions are in: one reader on the port.
                            TabControl1.IsEnabled = false;
                            await ReadVersion();
                            TabControl1.IsEnabled = true;
                        }
                        break;
                    case 6:
                        btnSaveReport.Visibility = Visibility.Collapsed;
                        btnPrintReport.Visibility = Visibility.Collapsed;


                        // Firmware update needs all three versions, so any empty one triggers a
                        // fresh read.
                        if (OtherValues.DisplayVersion == "" || OtherValues.ControlVersion == "" || OtherValues.BatteryVersion == "")
                        {
                            TabControl1.IsEnabled = false;
                            await ReadVersion();
                            TabControl1.IsEnabled = true;
                        }
                        break;
                    case 7:
                        btnSaveReport.Visibility = Visibility.Collapsed;
                        btnPrintReport.Visibility = Visibility.Collapsed;

                        break;
                    case 8:
                        btnSaveReport.Visibility = Visibility.Collapsed;
                        btnPrintReport.Visibility = Visibility.Collapsed;

                        break;
                    case 9:
                        btnSaveReport.Visibility = Visibility.Collapsed;
                        btnPrintReport.Visibility = Visibility.Collapsed;
                        // A new UserManagement loads users and permissions each time the tab
                        // opens. lblAccountMange_MouseDown is then called with null arguments, so
                        // it must not use its sender or event args.
                        UserManagement myUserManagement = new UserManagement();
                        myUserManagement.LoadUserData();
                        myUserManagement.LoadPermissions();
                        lblAccountMange_MouseDown(null, null);
                        break;
                }
            }
        }


        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Only bike type 0 has a PSP_BAFANG session to close. A failure there is only logged,
            // and the window still closes.
            switch (LoginWindow.BikeType)
            {
                case 0: //Bafang 
                    try
                    {
                        PSP_BAFANG.Close();
                    }
                    catch (Exception ex)
                    {
                        Util.ErrorLogTxt(ex);
                    }
                    break;
            }

            //Clear Dataset
            OtherValues.DisplayVersion = "";
            OtherValues.ControlVersion = "";
            OtherValues.BatteryVersion = "";

            OtherValues.CurrentUserDataset.Clear();
            OtherValues.Equipment_Faults_Historylist.Clear();
            OtherValues.Process_Action_Historylist.Clear();
            OtherValues.Equipment_Action_Historylist.Clear();
            OtherValues.Candence_Speed_Data.Clear();
            OtherValues.Current_Voltage_PowerData.Clear();
            OtherValues.BfCapacityIndicatorData.Clear();

            // Leaves BikeType at -1, outside the 0 and 1 cases this window handles.
            LoginWindow.BikeType = -1;

            this.Close();
        }
        #endregion

        #region Settig Method
        private void btnLogout_MouseDown(object sender, MouseButtonEventArgs e)
        {
            string myErrorMessage = string.Empty;

            // A failure while closing the port is only logged; the finally block still flags the
            // restart and closes the window.
            try
            {
                ////We need to shut down serial port now
                if(thePortFunction.IsOpen)
                    thePortFunction.Close();
            }
            catch (Exception ex)
            {
                //仅记录Log，不显示错误消息，程序仍继续往下走
                Util.ErrorLogTxt(ex);
            }
            finally
            {
                // Set before Close, so Window_Closing leaves the process running for the login.
                RestartProgram = true;
                this.Close();
            }
        }

        //Communication Port Click method [Event]
        private void imgComSetting_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The poll stops while the modal port dialog is open, so no tick uses the port during
            // reconfiguration, and it restarts after the dialog closes. COM_timer exists only in
            // battery-only mode, hence the null checks.
            if (COM_timer != null)
                COM_timer.Stop();

            CommunicationPort myport = new CommunicationPort(thePortFunction);
            myport.ShowDialog();
            if (COM_timer != null)
                COM_timer.Start();
        }

        //Save the Frame Number of Control [Event] 
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string myErrorMessage = string.Empty;
            // The text is trimmed, so blanks alone count as empty and only put the required-field
            // message into txtframeNr.Tag.
            if (txtframeNr.Text.Trim() != "")
            {
                // Pauses the poll through both the timer and IsTimer for the whole save.
                if (COM_timer != null)
                {
                    IsTimer = false;
                    COM_timer.IsEnabled = false;
                }

                bool success;

                success = true;
                // The frame number is kept in OtherValues and mirrored to the home and diagnosis
                // labels.
                OtherValues.FrameNr = txtframeNr.Text.Trim();
                lblHomeFrame.Content = OtherValues.FrameNr;
                lblDiagFrame.Content = OtherValues.FrameNr;

                if (!success)
                {
                    MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "WriteFrameNumberFail", "Fail to Write Frame Number!"), "Save Frame Number", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    if (OtherValues.FrameNr != "")
                    {
                        // The binding state comes from a database lookup on the battery and
                        // controller serial numbers in the labels: ON when the lookup returns
                        // true, OFF otherwise.
                        if (TheUniversalBinding.ReadBindingBatteryFromDatabase(lblBatterySN1.Content.ToString(), lblControlSN1.Content.ToString(), out myErrorMessage))
                        {
                            lblBind.Content = "ON";
                        }
                        else
                        {
                            lblBind.Content = "OFF";
                        }
                    }


                }

                // Resumes the poll through the same two flags that paused it.
                if (COM_timer != null)
                {
                    IsTimer = true;
                    COM_timer.IsEnabled = true;
                }
            }
            else
            {
                txtframeNr.Tag = Ot.Gtm(Tg.Common, "FrameNumberRequire", "Frame Number Required!");
            }
        }

        #endregion

        #region Start Diagnosis
        //Battery Details [Event]
        private void OnProgress1(ProgressArg obj)
        {
            if (!this.CheckAccess())//判断调用是否在UI线程. CheckAccess为真时 是UI线程
            {
                // Dispatcher.Invoke is synchronous, so the worker waits until the bar is updated
                // and the reports arrive in order.
                Action action = () => OnProgress1(obj);
                this.Dispatcher.Invoke(action);//如果是副线程则用Dispatcher.调用action
                return;
            }
            else
            {
                this.ProgressBar1.Value = obj.ProgressPercentage;
            }
        }


        //Quick Diagnosis Run [Method]: tab 1 and the Run button start the same diagnosis
        private void Run_QuickDiagnosis()
        {
            // btnRunQuick is passed as the sender, so the handler sees the same arguments as a
            // real click.
            btnRunQuick_Click(btnRunQuick, new RoutedEventArgs());
        }
        #endregion

        #region  Diagnosis Function
        //Quick Run Animation 
        async private void QuickRunAnimation()
        {
            // Turns the poll's result slots into status dots and CSV session entries, but only
            // once the poll has filled all six. Until then it waits three seconds and calls itself
            // again, with no retry limit.
            if (IsCommunicationInDiagnosis == false)
            {
                var errMsg = string.Empty;
                //1. Battery Status
                while (lblBattery.Content.ToString() == "****")//do not assign "" until load and wait 20s, don't know why
                {
                    await Task.Delay(990);
                }
                // Slots are compared with the same localized "Success" text that COM_timer_Poll
                // stores. Both places must use the same Ot.Gtm key.
                if (log[0] == Ot.Gtm(Tg.Common, "Success", "Success"))
                {
                    newImag0.Source = new BitmapImage(new Uri("Images/dotgreen.png", UriKind.Relative));
                    // The SOC that the poll put in lblBattery.Tag goes into the CSV battery
                    // capacity entry.
                    OtherValues.UserCSV_Log.SessionResult[CSV_SessionData.Enum_BatteryCapacity] = UserManager.YES + " " + UserManager.SOC + "=" + lblBattery.Tag.ToString();////Writing Log

                    // 使用工具字查ERROR CODE
                    var info = myEbikeCommands2.Check_CMD08_ErrorCode_B1(recBattery.Tag.ToString());
                    // Here the B1 check runs on the last SOC frame kept in recBattery.Tag.
                    // Non-empty text leads to a clear request, and the outcome is appended to the
                    // B1 entry of the error log; no text sets that entry to a fixed cleared
                    // message.
                    if (!string.IsNullOrWhiteSpace(info))
                    {
                        var result = await Task.Run(() => myCommonCommands2.Clear_Bafang_Error(0xB1, out errMsg));
                        if (result)
                        {
                            PSP_BAFANG.ERROR_Log.SessionResult[Error_SessionData.Enum_BikeReadinessCheck_CMDB1_CDR] = PSP_BAFANG.ERROR_Log.SessionResult[Error_SessionData.Enum_BikeReadinessCheck_CMDB1_CDR] + " " + info + " Cleared Errors.";
                        }
                        else
                        {
                            PSP_BAFANG.ERROR_Log.SessionResult[Error_SessionData.Enum_BikeReadinessCheck_CMDB1_CDR] = $"{PSP_BAFANG.ERROR_Log.SessionResult[Error_SessionData.Enum_BikeReadinessCheck_CMDB1_CDR]} Failed to Clear Error.";
                            Util.ErrorLogTxt(new Exception(errMsg));
                        }
                    } else
                    {
                        PSP_BAFANG.ERROR_Log.SessionResult[Error_SessionData.Enum_BikeReadinessCheck_CMDB1_CDR] = "YES. Error Code Cleared";
                    }
                }
                else
                    newImag0.Source = new BitmapImage(new Uri("Images/dotred.png", UriKind.Relative));

                //2. Load Level
                while (lblLoadLevel.Content.ToString() == "****")//do not assign "" until load and wait 20s, don't know why
                {
                    await Task.Delay(990);
                }

                if (log[1] == Ot.Gtm(Tg.Common, "Success", "Success"))
                {
                    newImag1.Source = new BitmapImage(new Uri("Images/dotgreen.png", UriKind.Relative));
                    OtherValues.UserCSV_Log.SessionResult[CSV_SessionData.Enum_LoadLevel] = UserManager.YES;////Writing Log
                }
                else
                    newImag1.Source = new BitmapImage(new Uri("Images/dotred.png", UriKind.Relative));

                //3. Torque
                if (log[2] == Ot.Gtm(Tg.Common, "Success", "Success"))
                {
                    newImag2.Source = new BitmapImage(new Uri("Images/dotgreen.png", UriKind.Relative));
                    OtherValues.UserCSV_Log.SessionResult[CSV_SessionData.Enum_Torque] = UserManager.YES;////Writing Log
                }
                else
                    newImag2.Source = new BitmapImage(new Uri("Images/dotred.png", UriKind.Relative));

                //4. Cadence
                if (log[3] == Ot.Gtm(Tg.Common, "Success", "Success"))
                {
                    newImag3.Source = new BitmapImage(new Uri("Images/dotgreen.png", UriKind.Relative));
                    OtherValues.UserCSV_Log.SessionResult[CSV_SessionData.Enum_Cadence] = UserManager.YES;////Writing Log
                }
                else
                    newImag3.Source = new BitmapImage(new Uri("Images/dotred.png", UriKind.Relative));

                //5. Error Code
                if (log[4] == Ot.Gtm(Tg.Common, "Success", "Success"))
                {
                    // Slot 4 stores the localized Success text itself as the brake sensor entry,
                    // not UserManager.YES as the other slots do.
                    newImag4.Source = new BitmapImage(new Uri("Images/dotgreen.png", UriKind.Relative));
                    OtherValues.UserCSV_Log.SessionResult[CSV_SessionData.Enum_BrakeSensor] = log[4]; ////Writing Log
                }
                else
                    newImag4.Source = new BitmapImage(new Uri("Images/dotred.png", UriKind.Relative));

                if (log[5] == Ot.Gtm(Tg.Common, "Success", "Success"))
                {
                    newImag5.Source = new BitmapImage(new Uri("Images/dotgreen.png", UriKind.Relative));
                    OtherValues.UserCSV_Log.SessionResult[CSV_SessionData.Enum_GeneralFault] = UserManager.YES_GENERAL; ////Writing Log
                }
                else
                    newImag5.Source = new BitmapImage(new Uri("Images/dotred.png", UriKind.Relative));

                // Restores the cursor, the tab control and the run button, now labelled for a
                // rerun, once all six dots are set.
                Mouse.OverrideCursor = Cursors.Arrow;
                TabControl1.IsEnabled = true;
                btnRunQuick.Content = Ot.Gtm(Tg.CE_RerunDiagnosis, "Rerun Diagnosis");
                btnRunQuick.IsEnabled = true;
            }
            else
            {
                await Task.Delay(3000);
                // Not awaited: each retry is a new async void call, so the current call returns
                // while the next attempt waits.
                QuickRunAnimation();
            }
        }


        //Quick Diagnosis for Sales [Method]
        async private Task<bool> RunAnanda(ProgressHandler progress, CancellationToken token)
        {
            // Forwards the caller's progress handler and token unchanged and returns that
            // diagnosis result.
            return await API_TestPointQuickDiagnosis2_IMM(progress, token);
        }


        //Switch to Control Bootloader [Event] Yoco4.0
        private void lControlRiding_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Without the ControlMode permission the click does nothing. With it, a modal
            // AddBootloaderToDB dialog opens for the user's account and the ControlMode firmware
            // type.
            if (UserManager.currentPermission.Permission_identify.Contains("ControlMode"))
            {
                AddBootloaderToDB applyBootloader = new AddBootloaderToDB(UserManager.currentPermission.Account, FirmwareType.ControlMode);

                applyBootloader.ShowDialog();

                return;
            }
        }


        //Switch to Standard Bootloader [Event] Lycia3.0
        private void lStandardRiding_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Same as the control mode handler, gated on the StandardMode permission.
            if (UserManager.currentPermission.Permission_identify.Contains("StandardMode"))
            {
                AddBootloaderToDB applyBootloader = new AddBootloaderToDB(UserManager.currentPermission.Account, FirmwareType.StandardMode);
                applyBootloader.ShowDialog();
                return;
            }
        }


        //Switch to Dynamic Bootloader [Event] Darknite2.6
        private void lDynamicRiding_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Same as the control mode handler, gated on the DynamicMode permission.
            if (UserManager.currentPermission.Permission_identify.Contains("DynamicMode"))
            {
                AddBootloaderToDB applyBootloader = new AddBootloaderToDB(UserManager.currentPermission.Account, FirmwareType.DynamicMode);

                applyBootloader.ShowDialog();

                return;
            }
        }


        //Switch Mode Selection Check Box [Event] 
        private void cbx_Checked(object sender, RoutedEventArgs e)
        {
            // Any checked mode box enables commissioning; cbx_Unchecked disables it again once no
            // box is checked.
            btnCommission.IsEnabled = true;
        }
        private void cbx_Click(object sender, RoutedEventArgs e)
        {
            CheckBox[] cbxArray = { cbxControl, cbxStandard, cbxDynamic };
            CheckBox cbx = (CheckBox)sender;

            // Checking one box unchecks the other two (!true is false), so clicks keep at most one
            // mode selected. Unchecking a box leaves the others alone.
            if (cbx.IsChecked == true)
            {
                foreach (CheckBox c in cbxArray)
                {
                    if (c != cbx)
                        c.IsChecked = !cbx.IsChecked;
                }
            }
        }

        private void cbx_Unchecked(object sender, RoutedEventArgs e)
        {
            if (cbxControl.IsChecked == false && cbxStandard.IsChecked == false && cbxDynamic.IsChecked == false)
            {
                btnCommission.IsEnabled = false;
            }
        }

        //Update Mode [Event]
        async private void btnCommission_Click(object sender, RoutedEventArgs e)
        {
            // Runs the handler of the first checked box, in the order control, standard, dynamic,
            // with null arguments. Each handler still checks its own permission.
            if (cbxControl.IsChecked == true)
            {
                lControlRiding_MouseDown(null, null);
            }
            else if (cbxStandard.IsChecked == true)
            {
                lStandardRiding_MouseDown(null, null);
            }
            else if (cbxDynamic.IsChecked == true)
            {
                lDynamicRiding_MouseDown(null, null);
            }
        }

        /// <summary>
        /// All three text boxes route to SetVisibilityFromState.
        /// </summary>
        private void txtframe_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetVisibilityFromState();
        }

        private void txtBarcode_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetVisibilityFromState();
        }

        private void txtbatteryType_TextChanged(object sender, TextChangedEventArgs e)
        {
            SetVisibilityFromState();
        }


        //Control Mode with Bootloading [Method]
        async public Task<bool> ControlModeBootloader(byte[] buffer)
        {
            // Sets the log entries and start time first, then takes one of two paths. With no
            // buffer, the user confirms and picks a .bin file that must pass
            // TheCommon.FirmwareCheck; with a buffer, the dialogs are skipped and the bytes go
            // straight to henshintolol_CONTROL.
            CancellationToken cancelToken = cancelTokenSource.Token;

            // The start time is taken before any dialog is shown.
            OtherValues.BootLoadModeStart = DateTime.Now;

            PSP_BAFANG.CMD_function_Log.SessionResult[Command_Function_SessionData.Enum_xxx_CommandFunctionCMD] = Ot.Gtm(Tg.PSP_UI, "ri05", "YocO Mode Status (CMD C0)"); //EnterRidingModel
            PSP_BAFANG.CMD_function_Log.SessionResult[Command_Function_SessionData.Enum_xxx_Value] = Ot.Gtm(Tg.PSP_UI, "ri06", "YocO Mode"); //YocOModel
            PSP_BAFANG.CMD_function_Log.SessionResult[Command_Function_SessionData.Enum_xxx_Function] = Ot.Gtm(Tg.PSP_UI, "ri07", "Bootload Into YocO"); //Bootload Into Yoco

            if (buffer == null)
            {
                var result = CommonHelper.Get_UserResponse(Ot.Gtm(Tg.PSP_UI, "ri07", "Bootload Into YocO"));
                // Declining the confirmation returns false without touching the device.
                if (result == false) return result;

                var open = new OpenFileDialog();
                var checkFirmware = false;
                var firmwareName = string.Empty;

                // Loops until a file passes the check. After a failed check, both OK and Cancel in
                // the message box lead back to the file dialog; only closing the file dialog
                // without a choice leaves, returning false.
                while (checkFirmware == false)
                {
                    open.Filter = "Source code (*.bin)(*.bin)|*.bin";
                    open.InitialDirectory = Util.WorkingPath + "Firmware\\";

                    var fileResult = open.ShowDialog();

                    //如果没选文件，直接返回！
                    if (!fileResult.GetValueOrDefault()) return false;

                    firmwareName = open.FileName;

                    //2. 验证固件包是否正确
                    short fileversion, fileidentify;
                    // The check also returns the file's version and identify words, which the
                    // message shows in hex.
                    if (!TheCommon.FirmwareCheck(firmwareName, out fileversion, out fileidentify))
                    {
                        var r = MessageBox.Show(string.Format("{0}{1}{2}{3}{4}({5}：{6}，{7}：{8} ).", //"您选择的文件包并非当前装置固件包, 请选择正确的固件" +"（{0}）" 将被忽略！
                            Ot.Gtm(Tg.CE_ChoosedPackageNotBelongThisDevice, "Your selected file package is not for the current device."),
                            Ot.Gtm(Tg.P_PleaseChooseTheRightPackage, "Please DO choose the correct file:"),
                            firmwareName,
                            Ot.Gtm(Tg.P_WillBeIgnored, "will NOT be used."),
                            Ot.Gtm(Tg.P_IgnoreChooseAnother, "To ignore the current selection, and try again"),
                            Ot.Gtm(Tg.CE_Version, "Version"), fileversion.upInt_ToHexString("-"),
                            Ot.Gtm(Tg.CE_VersionIdentify, "Version Identify"), fileidentify.upInt_ToHexString()
                        ), Ot.Gtm(Tg.CE_FirmwarePackageError, "Firmware package error."), MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);

                        if (r == MessageBoxResult.Cancel)
                        {
                            checkFirmware = false;
                        }
                        else if (r == MessageBoxResult.OK)//重新选择固件
                        {
                            checkFirmware = false;
                            continue;
                        }
                    }
                    else
                    {
                        checkFirmware = true;
                    }
                }

                //3. Start Control Bootloading 
                progress5.OnProgress(new ProgressArg(0, Ot.Gtm(Tg.CE_DisToBootload, "Switching to Bootloader Mode") + "... ", MyCommon.ModeType.UpdateControlUnit));
                return await henshintolol_CONTROL(open.FileName);
            } else
            {
                //3. Start Control Bootloading
                progress5.OnProgress(new ProgressArg(0, Ot.Gtm(Tg.CE_DisToBootload, "Switching to Bootloader Mode") + "... ", MyCommon.ModeType.UpdateControlUnit));
                return await henshintolol_CONTROL(null, buffer);
            }
        }


        //Standard Mode with BootLoading [Method]
        async public Task<bool> StandardModeBootloader(byte[] buffer)
        {
            // Same flow as ControlModeBootloader, with the standard-mode log texts and
            // henshintolol_DISPLAY, and no progress report before the switch.
            CancellationToken cancelToken = cancelTokenSource.Token;

            OtherValues.BootLoadModeStart = DateTime.Now;

            PSP_BAFANG.CMD_function_Log.SessionResult[Command_Function_SessionData.Enum_xxx_CommandFunctionCMD] = Ot.Gtm(Tg.PSP_UI, "ri08", "Standard Mode (CMD C4)"); //StandardMode
            PSP_BAFANG.CMD_function_Log.SessionResult[Command_Function_SessionData.Enum_xxx_Value] = Ot.Gtm(Tg.PSP_UI, "ri09", "Standard Mode"); //StandardMode
            PSP_BAFANG.CMD_function_Log.SessionResult[Command_Function_SessionData.Enum_xxx_Function] = Ot.Gtm(Tg.PSP_UI, "ri10", "Bootload Into Lycia"); //Bootload Into Lycia

            if (buffer == null)
            {
                var result = CommonHelper.Get_UserResponse(Ot.Gtm(Tg.PSP_UI, "ri10", "Bootload Into Lycia"));
                if (result == false) return result;

                var open = new OpenFileDialog();
                var checkFirmware = false;
                var firmwareName = string.Empty;

                while (checkFirmware == false)
                {
                    open.Filter = "Source code (*.bin)(*.bin)|*.bin";
                    open.InitialDirectory = Util.WorkingPath + "Firmware\\";

                    var fileResult = open.ShowDialog();

                    //如果没选文件，直接返回！
                    if (!fileResult.GetValueOrDefault()) return false;

                    firmwareName = open.FileName;

                    //2. 验证固件包是否正确
                    short fileversion, fileidentify;
                    if (!TheCommon.FirmwareCheck(firmwareName, out fileversion, out fileidentify))
                    {
                        var r = MessageBox.Show(string.Format("{0}{1}{2}{3}{4}({5}：{6}，{7}：{8} ).", //"您选择的文件包并非当前装置固件包, 请选择正确的固件" +"（{0}）" 将被忽略！
                            Ot.Gtm(Tg.CE_ChoosedPackageNotBelongThisDevice, "Your selected file package is not for the current device."),
                            Ot.Gtm(Tg.P_PleaseChooseTheRightPackage, "Please DO choose the correct file:"),
                            firmwareName,
                            Ot.Gtm(Tg.P_WillBeIgnored, "will NOT be used."),

                            Ot.Gtm(Tg.P_IgnoreChooseAnother, "To ignore the current selection, and try again"),
                            Ot.Gtm(Tg.CE_Version, "Version"), fileversion.upInt_ToHexString("-"),
                            Ot.Gtm(Tg.CE_VersionIdentify, "Version Identify"), fileidentify.upInt_ToHexString()
                        ), Ot.Gtm(Tg.CE_FirmwarePackageError, "Firmware package error."), MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);

                        if (r == MessageBoxResult.Cancel)
                        {
                            checkFirmware = false;
                        }
                        else if (r == MessageBoxResult.OK)//重新选择固件
                        {
                            checkFirmware = false;
                            continue;
                        }
                    }
                    else
                    {
                        checkFirmware = true;
                    }
                }

                //3. Start Standard Bootloading 
                return await henshintolol_DISPLAY(open.FileName);
            } else
            {
                //3. Start Standard Bootloading 
                return await henshintolol_DISPLAY(null, buffer);
            }
        }


        //Dynamic Mode with BootLoading [Method]
        async public Task<bool> DynamicModeBootloader(byte[] buffer)
        {
            // Same flow again for dynamic mode, reporting the start on progress4 and flashing
            // through henshintolol_MOTOR.
            CancellationToken cancelToken = cancelTokenSource.Token;

            OtherValues.BootLoadModeStart = DateTime.Now;

            PSP_BAFANG.CMD_function_Log.SessionResult[Command_Function_SessionData.Enum_xxx_CommandFunctionCMD] = Ot.Gtm(Tg.PSP_UI, "ri11", "Dynamic Mode (CMD C5)"); //DynamicMode
            PSP_BAFANG.CMD_function_Log.SessionResult[Command_Function_SessionData.Enum_xxx_Value] = Ot.Gtm(Tg.PSP_UI, "ri12", "Dynamic Mode"); //DynamicMode
            PSP_BAFANG.CMD_function_Log.SessionResult[Command_Function_SessionData.Enum_xxx_Function] = Ot.Gtm(Tg.PSP_UI, "ri13", "Bootload Into Darknite"); //Bootload Into Darknite

            if (buffer == null)
            {
                var result = CommonHelper.Get_UserResponse(Ot.Gtm(Tg.PSP_UI, "ri13", "Bootload Into Darknite"));
                if (result == false) return result;

                var open = new OpenFileDialog();
                var checkFirmware = false;
                var firmwareName = string.Empty;

                while (checkFirmware == false)
                {
                    open.Filter = "Source code (*.bin)(*.bin)|*.bin";
                    open.InitialDirectory = Util.WorkingPath + "Firmware\\";

                    var fileResult = open.ShowDialog();

                    //如果没选文件，直接返回！
                    if (!fileResult.GetValueOrDefault()) return false;

                    firmwareName = open.FileName;

                    //2. 验证固件包是否正确
                    short fileversion, fileidentify;
                    if (!TheCommon.FirmwareCheck(firmwareName, out fileversion, out fileidentify))
                    {
                        var r = MessageBox.Show(string.Format("{0}{1}{2}{3}{4}({5}：{6}，{7}：{8} ).", //"您选择的文件包并非当前装置固件包, 请选择正确的固件" +"（{0}）" 将被忽略！
                            Ot.Gtm(Tg.CE_ChoosedPackageNotBelongThisDevice, "Your selected file package is not for the current device."),
                            Ot.Gtm(Tg.P_PleaseChooseTheRightPackage, "Please DO choose the correct file:"),
                            firmwareName,
                            Ot.Gtm(Tg.P_WillBeIgnored, "will NOT be used."),
                            Ot.Gtm(Tg.P_IgnoreChooseAnother, "To ignore the current selection, and try again"),
                            Ot.Gtm(Tg.CE_Version, "Version"), fileversion.upInt_ToHexString("-"),
                            Ot.Gtm(Tg.CE_VersionIdentify, "Version Identify"), fileidentify.upInt_ToHexString()
                        ), Ot.Gtm(Tg.CE_FirmwarePackageError, "Firmware package error."), MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);

                        if (r == MessageBoxResult.Cancel)
                        {
                            checkFirmware = false;
                        }
                        else if (r == MessageBoxResult.OK)//重新选择固件
                        {
                            checkFirmware = false;
                            continue;
                        }
                    }
                    else
                    {
                        checkFirmware = true;
                    }
                }

                //3. Start Dynamic Bootloading
                progress4.OnProgress(new ProgressArg(0, Ot.Gtm(Tg.CE_DisToBootload, "Switching to Bootloader Mode") + "... "));
                return await henshintolol_MOTOR(open.FileName);
            }
            else
            {
                //3. Start Dynamic Bootloading
                progress4.OnProgress(new ProgressArg(0, Ot.Gtm(Tg.CE_DisToBootload, "Switching to Bootloader Mode") + "... "));
                return await henshintolol_MOTOR(null, buffer);
            }
        }

        #region Print / Save Report

        //Save PDF [Method]:pdoc
        private void btnSaveReport_Click(object sender, RoutedEventArgs e)
        {
            // Errors from the dialog, the XPS capture or the PDF conversion are all logged and
            // shown in one message box.
            try
            {
                string path = string.Empty;

                // The frame number is the suggested file name, with .pdf added by default.
                Microsoft.Win32.SaveFileDialog SaveReportDialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = OtherValues.FrameNr,
                    DefaultExt = ".pdf",
                    Filter = "PDF Documents(.pdf)|*.pdf"
                };

                if (SaveReportDialog.ShowDialog().GetValueOrDefault())
                {
                    path = SaveReportDialog.FileName;

                    // pspdoc is captured to an in-memory XPS stream, which is then converted to a
                    // PDF at the chosen path. Cancelling the dialog writes nothing.
                    MemoryStream myMemoryStream = TestFunction.SaveXPSData(pspdoc);

                    TestFunction.MemoryStreamToPDF(myMemoryStream, path);
                }
            }

            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                System.Windows.MessageBox.Show(string.Format("Could not save report locally: {0}", ex.Message), "", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void btnPrintReport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The preview loads the flow document from the assembly's component resource and
                // is given m_PSPDetail. Owning it by this window keeps it in front while it is
                // modal, and it stays out of the taskbar.
                PrintPreviewWindow ppw = new PrintPreviewWindow("/TorvaVex;component/PSPFlowDocument.xaml", m_PSPDetail);
                ppw.Owner = this;
                ppw.ShowInTaskbar = false;
                ppw.ShowDialog();
            }

            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                System.Windows.MessageBox.Show(string.Format("Could not print report locally: {0}", ex.Message), "", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DoPrint(PrintDialog pdlg, DocumentPaginator paginator)
        {
            // Prints the paginated document as one job named Flow Document.
            pdlg.PrintDocument(paginator, "Flow Document");
        }

        #endregion
        #endregion

        #region Update
        //Control Firmware Update 
        private void OnProgress6(ProgressArg obj)
        {
            // Same thread hop as OnProgress1, here for ProgressBar6.
            if (!this.CheckAccess())//判断调用是否在UI线程. CheckAccess为真时 是UI线程
            {
                Action action = () => OnProgress6(obj);
                this.Dispatcher.Invoke(action);//如果是副线程则用Dispatcher.调用action
                return;
            }
            else
            {
                this.ProgressBar6.Value = obj.ProgressPercentage;
            }

        }


        #endregion
    }
}
