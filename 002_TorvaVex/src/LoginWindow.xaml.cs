/*
 * Runs the login dialog of a WPF app and, once the login is accepted, brings the firmware of a
 * device on the serial port up to date before the dialog closes. The constructor loads serial,
 * language and bike settings from SysConfig.xml. The login button then checks the inputs, connects
 * the database chosen in ComboBoxDB, test-opens the port, checks the credentials through
 * UserManager, saves the settings and awaits ENBootLoader. ENBootLoader compares the device's
 * reported version with the packaged firmware and, when needed, runs RunUpdateInOneRushEN, InIAP
 * and ReadBatteryVersionEN, which share myCommonCommands2, progress and the expected version
 * string. A separate path, for one account name, copies user and role rows between two databases
 * through the PrimDB_Table and SecDB_Table fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using DBLib;
using DBLib.DataSets;
using TorvaVex.Entities;
using TorvaVex.Functions;

namespace TorvaVex
{
    /// <summary>
    /// LoginWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LoginWindow
    {
        /// <summary>
        /// Serial settings and the SerialPort that this window shares with the port settings
        /// dialog. The constructor fills defaults that LoadPort then overrides from the XML file.
        /// The login sequence both opens the port and changes its baud rate.
        /// </summary>
        public CommunicationPortFunctions PortFunction;

        /// <summary>
        /// Static, so it can be read without this window. It is set to the bike combo index only
        /// after the credentials are accepted.
        /// </summary>
        public static int BikeType = 0;

        /// <summary>
        /// Trimmed account name, set once the credentials pass. ENBootLoader compares it to decide
        /// whether a failed update still lets the login go on.
        /// </summary>
        public string User = "";

        /// <summary>
        /// Every read and write of settings uses this one XML file beside the executable. Each
        /// method loads it anew, changes tags and saves the whole document.
        /// </summary>
        private string filePath = AppDomain.CurrentDomain.BaseDirectory + "SysConfig.xml";
        /// <summary>
        /// Created in ENBootLoader on the port's SerialPort. RunUpdateInOneRushEN, InIAP and
        /// ReadBatteryVersionEN use it, so they may only run after ENBootLoader has set it.
        /// </summary>
        private BatteryCommands myCommonCommands2;
        /// <summary>
        /// Forwards to OnProgress. The update methods report the name of each step through it.
        /// </summary>
        private ProgressHandler progress;
        /// <summary>
        /// Its token is passed to every device command in the update sequence.
        /// </summary>
        private CancellationTokenSource cancelTokenSource;

        /// <summary>
        /// Filled together with SecDB_Table by TransferData and read by the Transfer*Rows methods,
        /// so those must run only after TransferData has loaded the current table.
        /// </summary>
        private DataTable PrimDB_Table;

        private DataTable SecDB_Table;
        /// <summary>
        /// Built in Window_Loaded. The language handlers look cultures up in it by display name, so
        /// they rely on Window_Loaded having run first.
        /// </summary>
        private List<CultureInfo> SupportedCulturesList;

        /// <summary>
        /// Version text shared by ENBootLoader and ReadBatteryVersionEN. It first holds the
        /// device's reported version; before flashing it is replaced by the expected one, which the
        /// read-back must equal.
        /// </summary>
        private string version = "";

        /// <summary>
        ///   构造函数
        /// </summary>
        public LoginWindow()
        {
            // InitializeComponent must come first, since it creates every control referenced
            // below.
            InitializeComponent();

            // Defaults used when SysConfig.xml lacks a value or cannot be read. LoadPort below
            // overwrites each value it finds.
            PortFunction = new CommunicationPortFunctions();
            PortFunction.mySerialPort = new SerialPort();
            PortFunction.CellNr = 10;
            PortFunction.Baudrate = 9600;
            PortFunction.Port = "COM1";
            PortFunction.Parity = (Parity)Enum.Parse(typeof(Parity), "None");
            PortFunction.DataBits = 8;
            PortFunction.StopBits = (StopBits)Enum.Parse(typeof(StopBits), "One");
            PortFunction.PortType = (CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Others");
            tx_userPwd.Focus();
            // LoadPort must run after the defaults and before showports, which copies
            // PortFunction.Port into the port combo.
            LoadPort();
            showports();
            // Device commands report progress through this handler, possibly from other threads;
            // OnProgress moves the update onto the UI thread.
            progress = new ProgressHandler(OnProgress);
            cancelTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        ///   鼠标左键按下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the drag starts only for a left
            // press.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        // any thread
        private void OnProgress(ProgressArg obj)
        {
            // Any failure while updating the bar, including one from Invoke, is swallowed, so a
            // progress report cannot break the update sequence.
            try
            {
                // When called off the UI thread, the same method is re-run through
                // Dispatcher.Invoke, which blocks until the UI thread has set the bar. The nested
                // call then passes this check.
                if (!this.CheckAccess())
                {
                    this.Dispatcher.Invoke(() => OnProgress(obj));
                    return;
                }

                ProgressBar1.Value = obj.ProgressPercentage;
            }
            catch
            {
            }
        }

        /// <summary>
        ///   上下还原最大化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnMaximize_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal and swaps the button glyph. A minimized window
            // matches neither branch and is left unchanged.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                btnMaximize.Content = "☐";
            }
            else if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
                btnMaximize.Content = "❐";
            }
        }

        /// <summary>
        ///   最小化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        ///   关闭程序
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole process with exit code 0 rather than closing only this dialog.
            Environment.Exit(0);
        }

        /// <summary>
        /// Each time the list opens it is rebuilt from the ports present at that moment. The
        /// previously shown port is kept selected when it is still present.
        /// </summary>
        private void ComboBoxPort_DropDownOpened(object sender, EventArgs e)
        {
            string SelectedPort = ComboBoxPort.Text;
            ComboBoxPort.Text = "";
            // ItemsSource is cleared before Items.Clear because WPF does not allow changing Items
            // while ItemsSource is set.
            ComboBoxPort.ItemsSource = null;
            ComboBoxPort.Items.Clear();
            List<string> PortsList = Constants.GetAvailableComPorts();
            List<string> PortsListUP = new List<string>();
            for (int i = 0; i < PortsList.Count; i++)
            {
                PortsListUP.Add(PortsList[i]);
                ComboBoxPort.Items.Add(PortsList[i]);
            }
            int iIndex;
            if (ComboBoxPort.SelectedItem != null)
            {
                iIndex = PortsListUP.IndexOf(ComboBoxPort.SelectedItem.ToString());
                if (iIndex >= 0)
                    ComboBoxPort.SelectedIndex = iIndex;
            }
            else if (!string.IsNullOrEmpty(SelectedPort))
            {
                // PortFunction.Port takes the previous text even when that port is absent now;
                // only the combo selection depends on it being found. E.g. "COM3" among COM1 and
                // COM3 gives index 1.
                PortFunction.Port = SelectedPort;
                iIndex = PortsListUP.IndexOf(SelectedPort);
                if (iIndex >= 0)
                    ComboBoxPort.SelectedIndex = iIndex;
            }
        }

        private void ComboBoxPort_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selecting an item, by the user or by setting SelectedIndex in code, updates the port
            // name that Open later uses.
            if (ComboBoxPort.SelectedItem != null)
                PortFunction.Port = ComboBoxPort.SelectedItem.ToString();
        }

        /// <summary>
        ///   登陆Click事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Holds the message from whichever step failed last; InitDatabase, Open and
            // SetCurrentUser each write to it.
            string ErrorString = string.Empty;
            try
            {
                // Inputs are checked in the order account, password, port. The first empty one
                // gets a warning and the focus, and nothing else runs.
                if (tx_userID.Text.Trim() == string.Empty) //判断用户名和密码输入
                {
                    MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "InputUserError", "Please input the user!"), "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    tx_userID.Focus();
                    return;
                }

                if (tx_userPwd.Password == string.Empty)
                {
                    MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "InputPasswordError", "Please input the password!"), "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    tx_userPwd.Focus();
                    return;
                }

                if (ComboBoxPort.Text.Trim() == "")
                {
                    MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "InputPortError", "Please select the port!"), "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    ComboBoxPort.Focus();
                    return;
                }

                {
                    // Showing the label and awaiting a short delay lets WPF render it before
                    // InitDatabase blocks the UI thread with its synchronous connection attempts.
                    lLoading.Visibility = Visibility.Visible;
                    await Task.Delay(10);
                }

                // ComboBoxDB's index picks the configuration passed to DatabaseConnection;
                // LoadPort sets it to 1 at start.
                if (!InitDatabase(ComboBoxDB.SelectedIndex, out ErrorString))
                {
                    lLoading.Visibility = Visibility.Hidden;
                    MessageBox.Show(ErrorString, btnLogin.Content.ToString(), MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                {
                    lLoading.Visibility = Visibility.Hidden;
                    await Task.Delay(10);
                }


                // Opening and at once closing the port checks that it is available, and a
                // non-empty ErrorString from Open stops the login. When PortFunction already
                // reports the port open, the check is skipped.
                if (!PortFunction.IsOpen)
                {
                    PortFunction.Open(out ErrorString);
                    if (ErrorString != "")
                    {
                        MessageBox.Show(ErrorString, "Open", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    PortFunction.Close();
                }
                // The settings are saved only after the credentials pass, so a failed login leaves
                // SysConfig.xml untouched.
                if (UserManager.SetCurrentUser(tx_userID.Text, tx_userPwd.Password, true, out ErrorString))
                {
                    User = tx_userID.Text.Trim();
                    SaveLoginName(User);
                    BikeType = ComboBoxBike.SelectedIndex;
                    // The configured rate is kept because ENBootLoader switches the SerialPort to
                    // 57600 for the device commands. It is put back only when ENBootLoader returns
                    // true.
                    int Baudrate = PortFunction.Baudrate;
                    SavePort(PortFunction.CellNr, ComboBoxPort.Text, PortFunction.Baudrate,
                        PortFunction.Parity.ToString(), PortFunction.DataBits, PortFunction.StopBits.ToString());
                    // ENBootLoader disables the login button itself while the device commands run.
                    bool Res = await ENBootLoader(progress, cancelTokenSource.Token);
                    if (Res)
                    {
                        PortFunction.mySerialPort.BaudRate = Baudrate;
                        // Setting DialogResult closes a window opened with ShowDialog and hands
                        // true to its caller.
                        DialogResult = true;
                    }
                    else
                    {
                        // On failure the window stays open with the progress bar hidden, so the
                        // user can try again.
                        stackProgressBar.Visibility = Visibility.Hidden;
                    }
                }
                else
                {
                    // A non-empty ErrorString from SetCurrentUser is reported as a database
                    // connection failure. An empty one is reported as wrong credentials, which
                    // also clears the password field.
                    if (ErrorString != "")
                        MessageBox.Show(
                            Ot.Gtm(Tg.CE_Errors, "ConnectDatabaseError",
                                "Fail to connect the database! Please try again."), "Error", MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    else
                    {
                        MessageBox.Show(
                            Ot.Gtm(Tg.CE_Errors, "WrongUser", "Wrong User or Password! Please input again."), "Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        tx_userPwd.Clear();
                        tx_userPwd.Focus();
                    }

                    return;
                }
            }
            catch (Exception ex)
            {
                // A throw from ENBootLoader leaves the button it disabled; enable it for another try.
                btnLogin.IsEnabled = true;
                MessageBox.Show(ex.Message, "Login in", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }

        /// <summary>
        ///   保存串口配置
        /// </summary>
        private void SavePort(int cellNr, string port, int baudrate, string parity, int dataBits, string stopBits)
        {
            // The first occurrence of each tag gets the new text. A missing tag throws on
            // nodeList[0]; the exception is swallowed and nothing is written, since Save comes
            // last.
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(filePath);
                if (xmlDoc != null)
                {
                    XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Port");
                    nodeList[0].InnerText = port;
                    nodeList = xmlDoc.GetElementsByTagName("CellNr");
                    nodeList[0].InnerText = cellNr.ToString();
                    nodeList = xmlDoc.GetElementsByTagName("Baudrate");
                    nodeList[0].InnerText = baudrate.ToString();
                    nodeList = xmlDoc.GetElementsByTagName("Parity");
                    nodeList[0].InnerText = parity;
                    nodeList = xmlDoc.GetElementsByTagName("DataBits");
                    nodeList[0].InnerText = dataBits.ToString();
                    nodeList = xmlDoc.GetElementsByTagName("StopBits");
                    nodeList[0].InnerText = stopBits;

                    xmlDoc.Save(filePath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///   保存登录名、语言和车型配置
        /// </summary>
        private void SaveLoginName(string loginName)
        {
            // Up to three separate Saves may happen, one per changed setting. A missing tag throws
            // and is swallowed, leaving every later setting unsaved while earlier ones are already
            // on disk.
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(filePath);
                if (xmlDoc != null)
                {

                    // The login name is written only when "remember" is ticked; otherwise the
                    // stored name stays as it was rather than being cleared.
                    if (chkRemember.IsChecked == true)
                    {
                        XmlNodeList nodeList1 = xmlDoc.GetElementsByTagName("LoginName");
                        if (nodeList1[0].InnerText != loginName)
                        {
                            nodeList1[0].InnerText = loginName;
                            xmlDoc.Save(filePath);
                        }
                    }

                    XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Language");
                    string CultureName = ((System.Windows.Controls.ComboBoxItem)(ComboBoxLanguage.SelectedItem)).Content.ToString();
                    // The combo shows display names, so the culture is found by DisplayName. It is
                    // saved only when it differs from the current UI culture, which LoadPort took
                    // from the file.
                    foreach (CultureInfo Culture in SupportedCulturesList)
                    {
                        if (Culture.DisplayName == CultureName)
                        {
                            if (Culture.TwoLetterISOLanguageName !=
                                Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName)
                            {
                                nodeList[0].InnerText = Culture.TwoLetterISOLanguageName;
                                xmlDoc.Save(filePath);
                            }
                        }
                    }

                    // Bike
                    XmlNodeList nodeList2 = xmlDoc.GetElementsByTagName("Bike");
                    // Saved as the combo index text, which LoadPort reads back with int.Parse.
                    if (nodeList2[0].InnerText != ComboBoxBike.SelectedIndex.ToString())
                    {
                        nodeList2[0].InnerText = ComboBoxBike.SelectedIndex.ToString();
                        xmlDoc.Save(filePath);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///   加载串口配置
        /// </summary>
        private void LoadPort()
        {
            // Runs from the constructor, before Window_Loaded, so the UI culture set here is in
            // place when the window is translated. Any exception, such as a missing tag or an
            // unparsable number, shows a message and stops reading, leaving the later settings at
            // the constructor defaults.
            try
            {
                // Load CountryCulture
                var xmlDoc = new XmlDocument();
                xmlDoc.Load(filePath);
                if (xmlDoc != null)
                {
                    XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Language");
                    // Holds a two-letter code as SaveLoginName writes it; e.g. "zh" sets the UI
                    // culture to neutral Chinese unless it already is.
                    if (nodeList[0].InnerText != "")
                    {
                        if (Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName != nodeList[0].InnerText)
                            Thread.CurrentThread.CurrentUICulture = new CultureInfo(nodeList[0].InnerText);
                    }

                    XmlNodeList nodeList1 = xmlDoc.GetElementsByTagName("LoginName");
                    if (nodeList1[0].InnerText != "")
                    {
                        tx_userID.Text = nodeList1[0].InnerText;
                    }

                    // The database combo always starts on index 1, whatever was chosen last time;
                    // no setting stores it.
                    ComboBoxDB.SelectedIndex = 1;

                    XmlNodeList nodeList2 = xmlDoc.GetElementsByTagName("Bike");
                    if (nodeList2[0].InnerText != "")
                    {
                        ComboBoxBike.SelectedIndex = int.Parse(nodeList2[0].InnerText);
                    }


                    XmlNodeList nodeList3 = xmlDoc.GetElementsByTagName("Port");
                    if (nodeList3[0].InnerText != "")
                    {
                        PortFunction.Port = nodeList3[0].InnerText;
                        ComboBoxPort.Text = PortFunction.Port;
                    }

                    XmlNodeList nodeList4 = xmlDoc.GetElementsByTagName("CellNr");
                    if (nodeList4[0].InnerText != "")
                    {
                        // The cell count also sets OtherValues.BatteryVoltage from the description
                        // of the matching CELLNR member, with every "V" removed.
                        PortFunction.CellNr = int.Parse(nodeList4[0].InnerText);
                        OtherValues.BatteryVoltage =
                            ((CELLNR)(uint)PortFunction.CellNr).GetDescription().Replace("V", "");
                    }

                    XmlNodeList nodeList5 = xmlDoc.GetElementsByTagName("Baudrate");
                    if (nodeList5[0].InnerText != "")
                    {
                        PortFunction.Baudrate = int.Parse(nodeList5[0].InnerText);
                    }

                    XmlNodeList nodeList6 = xmlDoc.GetElementsByTagName("Parity");
                    if (nodeList6[0].InnerText != "")
                    {
                        // Enum.Parse needs the member name, e.g. "None" or "Even", which is the
                        // form SavePort writes with ToString.
                        PortFunction.Parity = (Parity)Enum.Parse(typeof(Parity), nodeList6[0].InnerText);
                    }

                    XmlNodeList nodeList7 = xmlDoc.GetElementsByTagName("DataBits");
                    if (nodeList7[0].InnerText != "")
                    {
                        PortFunction.DataBits = int.Parse(nodeList7[0].InnerText);
                    }

                    XmlNodeList nodeList8 = xmlDoc.GetElementsByTagName("StopBits");
                    if (nodeList8[0].InnerText != "")
                    {
                        PortFunction.StopBits = (StopBits)Enum.Parse(typeof(StopBits), nodeList8[0].InnerText);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "Load Port", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        ///   打开串口配置界面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void imgComSetting_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The settings dialog receives this window's PortFunction. Afterwards showports shows
            // whatever PortFunction.Port then holds in the combo.
            var port = new CommunicationPort(PortFunction);
            port.ShowDialog();
            showports();
        }

        /// <summary>
        ///   加载可用串口名称并显示到combobox中
        /// </summary>
        private void showports()
        {
            // With an empty list, the port name becomes the only item and is selected. Otherwise a
            // matching item is selected, and if none matches, the combo text is set to the name.
            if (PortFunction == null) return;
            string selectPort = PortFunction.Port;
            if (ComboBoxPort.Items.Count == 0)
            {
                ComboBoxPort.Items.Add(selectPort);
                ComboBoxPort.SelectedIndex = 0;
            }
            else
            {
                for (int i = 0; i < ComboBoxPort.Items.Count; i++)
                {
                    if (ComboBoxPort.Items[i].ToString() == selectPort)
                    {
                        ComboBoxPort.SelectedIndex = i;
                        return;
                    }

                    ComboBoxPort.Text = selectPort;
                }
            }
        }

        /// <summary>
        ///   初始化数据库连接
        /// </summary>
        /// <param name="i">
        ///   0 : SQLite
        ///   1 : MSSql
        ///   2 : MsAccess
        /// </param>
        private bool InitDatabase(int i, out string ErrorString)
        {
            // DbBasis.PrimaryDB is reset and passed by ref to VehiclesDBAccess, and
            // DatabaseConnection.MainDBAccess is replaced. Every call therefore rebuilds these
            // shared database objects for configuration i.
            ErrorString = string.Empty;

            DbBasis.PrimaryDB = null;
            var Config = new DatabaseConnection(i, "MainDataBase");
            DatabaseConnection.MainDBAccess =
                new VehiclesDBAccess(Config.ConnectionInfo, ref DbBasis.PrimaryDB);

            bool ConnectionIsOpen = false;

            // Makes up to two connection attempts; after the first success the second pass is
            // skipped. ErrorString keeps the last failure text, so it may be non-empty even when
            // the result is true.
            for (int j = 0; j < 2; j++)
            {
                if (!ConnectionIsOpen)
                {
                    try
                    {
                        string Ret = DatabaseConnection.MainDBAccess.myDB.BaseDbConnection.ConnectDatabase();
                        ConnectionIsOpen = true;
                    }
                    catch (Exception ex)
                    {
                        ErrorString = ex.Message;
                        ConnectionIsOpen = false;
                    }
                }
            }

            return ConnectionIsOpen;

        }

        #region 多语言

        /// <summary>
        /// Choosing a language other than the current UI culture writes its two-letter code, shows
        /// a restart notice, sets MainWindow.RestartProgram and closes the dialog with false.
        /// Picking the current language does nothing, so the item preselected in Window_Loaded
        /// never triggers this.
        /// </summary>
        private void ComboBoxLanguage_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            string CultureName = ((System.Windows.Controls.ComboBoxItem)(ComboBoxLanguage.SelectedItem)).Content.ToString();
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(filePath);
            if (xmlDoc != null)
            {
                XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Language");
                foreach (CultureInfo Culture in SupportedCulturesList)
                {
                    if (Culture.DisplayName == CultureName)
                    {
                        if (Culture.TwoLetterISOLanguageName != Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName)
                        {
                            nodeList[0].InnerText = Culture.TwoLetterISOLanguageName;
                            xmlDoc.Save(filePath);
                            MessageBox.Show("PSP will restart!", "Attention", MessageBoxButton.OK, MessageBoxImage.Information);
                            MainWindow.RestartProgram = true;
                            DialogResult = false;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Configuration 0 is connected here regardless of ComboBoxDB; the login later reconnects
        /// with the combo's choice.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Display languages
            string ErrorString = string.Empty;
            // If this fails, the window is not translated; the language list is built anyway.
            if (!InitDatabase(0, out ErrorString))
            {
                MessageBox.Show(ErrorString, "Login in", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            string[] SupportedCultureName = { "en", "zh" };
            // Only neutral cultures whose names have no hyphen are kept. "zh-Hans" is neutral but
            // dropped, so "zh" remains as the one Chinese entry.
            CultureInfo[] AllCulturesInfo = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
            SupportedCulturesList = new List<CultureInfo>();
            foreach (CultureInfo Culture in AllCulturesInfo)
            {
                if (!Culture.IsNeutralCulture)
                {
                    continue;
                }

                if (Culture.Name.Contains("-"))
                {
                    continue;
                }
                SupportedCulturesList.Add(Culture);
            }

            // The combo gets one item per culture whose two-letter code is "en" or "zh". Each item
            // shows the culture's DisplayName, which is also the key the language handlers match
            // on, and the item for the current UI language starts selected.
            foreach (CultureInfo Culture in SupportedCulturesList)
            {
                for (int i = 0; i < SupportedCultureName.Length; i++)
                {
                    if (Culture.TwoLetterISOLanguageName == SupportedCultureName[i])
                    {
                        var item = new System.Windows.Controls.ComboBoxItem();
                        item.Content = Culture.DisplayName;
                        item.IsSelected = Culture.TwoLetterISOLanguageName ==
                                          Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
                        ComboBoxLanguage.Items.Add(item);
                        break;
                    }
                }
            }

            WpfTranslatorSupport.TranslateWindow(Tg.Login_UI, this);
            // Display version
            imgVersion.ToolTip = Util.SoftwareVersion;
        }

        #endregion 多语言

        #region Upload firmware

        #region JXB Driver

        /// <summary>
        ///   打开电源升级
        /// </summary>
        /// <returns></returns>
        private async Task<bool> ENBootLoader(ProgressHandler progress, CancellationToken token)
        {
            // The device commands run at 57600 baud on the shared SerialPort; btnLogin_Click
            // restores the configured rate only when this method returns true.
            PortFunction.mySerialPort.BaudRate = 57600;
            myCommonCommands2 = new BatteryCommands(PortFunction.mySerialPort);
            // Without firmware data the method stops before sending anything to the device.
            Firmware.FirmwareData SelectedFirmwareData = Firmware.Firmware.GetFirmwareData(FirmwareType.EN, "");
            if (SelectedFirmwareData == null)
            {
                MessageBox.Show(
                    Ot.Gtm(Tg.CE_Errors, "GetFirmwareError", "Get Firmware Error"), "Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }


            // ArrayToFlash is what InIAP sends in 128-byte pages, so it must hold at least
            // PAGE_NUM × 128 bytes.
            byte[] ArrayToFlash = TestFunction.LoadOnLineDataList(SelectedFirmwareData.ProgrammerFileAsbyteArray);
            #region Get Firmware Version
            btnLogin.IsEnabled = false;
            // The reply's length selects the layout. Two bytes give FW from byte 1 and HW from
            // byte 0; three or more give FW from byte 1 and HW from byte 2. E.g. [3, 7, 2] gives
            // "FW:V7 HW:V2", while no reply or one byte gives "FW: HW:".
            byte[] Rsp2 = await myCommonCommands2.GetVersionENAsync(progress, cancelTokenSource.Token);
            if (Rsp2 != null)
            {
                if (Rsp2.Length == 1)
                {
                    version = "FW: HW:";
                }
                else if (Rsp2.Length == 2)
                {
                    version = "FW:V" + Rsp2[1] + " HW:V" + Rsp2[0];
                }
                else if (Rsp2.Length >= 3)
                {
                    version = "FW:V" + Rsp2[1] + " HW:V" + Rsp2[2];
                }
            }
            else
            {
                version = "FW: HW:";
            }
            #endregion

            // The first character of FirmwareVersion is dropped and the rest must parse as a byte,
            // e.g. "V7" gives 7. An update happens only when this is above the tool's byte 1, or
            // when the reply has no byte 1.
            if ((Rsp2 != null) && Rsp2.Length > 1 && byte.Parse(SelectedFirmwareData.FirmwareVersion.Remove(0, 1)) <= Rsp2[1])
            {
                // The device firmware is current, so the button is re-enabled and the login goes
                // on without flashing. A FirmwareVersion whose remainder is not a byte makes
                // byte.Parse throw out of this method to btnLogin_Click.
                btnLogin.IsEnabled = true;
                return true;
            }
            else
            {
                // Before flashing, version becomes the packaged firmware's text, and
                // ReadBatteryVersionEN must later read back exactly this. E.g. FirmwareVersion
                // "V7" and HardwareVersion "V2" require a reply that formats as "FW:V7 HW:V2".
                version = "FW:" + SelectedFirmwareData.FirmwareVersion + " HW:" +
                          SelectedFirmwareData.HardwareVersion;
            }

            stackProgressBar.Visibility = Visibility.Visible;
            btnLogin.IsEnabled = false;
            // The button stays disabled and the progress bar visible for the whole update.
            var Res = await RunUpdateInOneRushEN(ArrayToFlash);
            if (Res)
            {
                stackProgressBar.Visibility = Visibility.Hidden;
                btnLogin.IsEnabled = true;
                return true;
            }
            // PortFunction.Baudrate is the configured rate, not the 57600 set above. With 9600
            // configured and one of the three listed accounts, a failed update still returns true
            // and the login proceeds; all other cases show an error and return false.
            if (PortFunction.Baudrate == 9600 &&
                (User == "battery" || User == "TorlerioBattery" || User == "batterySOC"))
            {
                stackProgressBar.Visibility = Visibility.Hidden;
                btnLogin.IsEnabled = true;
                return true;
            }
            else
            {
                MessageBox.Show(
                    Ot.Gtm(Tg.CE_Errors, "UpdateToolDriverFail", "Fail to update tool driver"),
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                btnLogin.IsEnabled = true;
                return false;
            }
        }

        /// <summary>
        /// Expected values of reply bytes: byte 1 of a CHECK_IN_IAP reply is compared with the
        /// first two, and byte 0 of an IAP_ACTIVE reply with the third.
        /// </summary>
        private const int CHECK_IN_IAP_CONDITIONAL = 1;
        private const int CHECK_IN_IAP_UNCONDITIONAL = 0;
        private const int IAP_ACTIVE_OK = 0;

        /// <summary>
        ///   1. Get Version                       ( Always OK because in run )
        ///   2. Check_In_IAP (unconditional)      ( Always OK because in run )
        ///   3. Program new firmware into the tool
        ///   4. Get_PN                            ( Always OK because in run )
        ///   5. IAP_START                         ( FIRST SECONDS WITHOUT RESPONCE !!!!!!!!   )
        ///   6. IAP_TX_ DATAn  ( n = 1 ... Pn )   ( CHECK WHILE IAP enabled!!  )
        ///   7. IAP_ACTIVE
        ///   8. Starts by itself
        ///   9. CHECK firmware version            ( Always OK because in run )
        /// </summary>
        /// <param name="ArrayToFlash"></param>
        /// <returns></returns>
        private async Task<bool> RunUpdateInOneRushEN(byte[] ArrayToFlash)
        {
            // Any exception, including one from a short ArrayToFlash, ends in false rather than
            // reaching the caller.
            bool retVal;
            try
            {
                byte[] readBackValue = null;
                if (progress != null)
                {
                    // Resets the progress and reports the active task name.
                    progress.Reset(1, "");
                    /*
                     *  5
                     *  +PN
                     *  +HEADERPLUSERASE +
                     *  (byte) PN_PAGES_LEN
                     *  + PN_PAGES_START
                     */
                    progress.SplitByCountPlusInit(5 + (int)MainWindow.PAGE_NUM);
                }

                // A CHECK_IN_IAP reply counts only if it passes IsAckOK and has exactly two bytes,
                // with byte 1 equal to one of the two constants. Any other reply aborts with
                // false.
                bool IsInIAPMode = false;
                progress.Report("CHECK_IN_IAP", null);
                readBackValue = await myCommonCommands2.CHECK_IN_IAP_ENAsync(progress, cancelTokenSource.Token);
                if (!IsAckOK(readBackValue)) return false;
                if (readBackValue.Length == 2 && readBackValue[1] == CHECK_IN_IAP_CONDITIONAL) IsInIAPMode = true;
                else if (readBackValue.Length == 2 && readBackValue[1] == CHECK_IN_IAP_UNCONDITIONAL) IsInIAPMode = false;
                else return false;

                await Task.Delay(1);
                // A device already in IAP mode is written at once. One that is not gets GET_PN and
                // IAP_START first and must then report IAP mode on the recheck.
                if (IsInIAPMode)
                {
                    if (!await InIAP(ArrayToFlash)) return false;
                    if (!await ReadBatteryVersionEN()) return false;
                }
                else
                {
                    progress.Report("GET PN", null);
                    readBackValue = await myCommonCommands2.GET_PNAsync(progress, cancelTokenSource.Token);
                    if (!IsAckOK(readBackValue)) return false;
                    progress.Report("IAP START", null);
                    // The IAP_START payload is the page count's low byte, then its high byte, then
                    // 0x80, with byte 3 left 0. E.g. a PAGE_NUM of 300 gives 0x2C, 0x01, 0x80,
                    // 0x00.
                    byte LengthH =
                        (byte)(MainWindow.PAGE_NUM >> 8);
                    byte LengthL = (byte)(MainWindow.PAGE_NUM & 0xFF);
                    byte[] Bytes_to_write = new byte[4];
                    Bytes_to_write[0] = LengthL;
                    Bytes_to_write[1] = LengthH;
                    Bytes_to_write[2] = 0x80;
                    readBackValue = await myCommonCommands2.IAP_STARTAsync(Bytes_to_write, progress, cancelTokenSource.Token);
                    if (!IsAckOK(readBackValue)) return false;

                    // Waits two seconds on the calling thread before the mode is checked again.
                    // After the awaits above, that thread is the UI thread.
                    Thread.Sleep(2000);
                    #region CHECK IN IAP
                    readBackValue = await myCommonCommands2.CHECK_IN_IAP_ENAsync(progress, cancelTokenSource.Token);
                    if (!IsAckOK(readBackValue)) return false;
                    if (readBackValue.Length == 2 && readBackValue[1] == CHECK_IN_IAP_CONDITIONAL) IsInIAPMode = true;
                    else if (readBackValue.Length == 2 && readBackValue[1] == CHECK_IN_IAP_UNCONDITIONAL) IsInIAPMode = false;
                    else return false;
                    #endregion

                    if (IsInIAPMode)
                    {
                        #region WRITE
                        if (!await InIAP(ArrayToFlash)) return false;
                        #region READ VERSION
                        if (!await ReadBatteryVersionEN()) return false;
                        #endregion
                        #endregion
                    }
                    // Still not in IAP mode after IAP_START: nothing was flashed.
                    else return false;
                }

                retVal = true;
            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Sends PAGE_NUM pages of 128 bytes from ArrayToFlash in order, each prefixed by its page
        /// index, then sends IAP_ACTIVE. The first missing or refused reply stops it with false.
        /// </summary>
        private async Task<bool> InIAP(byte[] ArrayToFlash)
        {
            byte[] ArrayTemp;
            uint Address = 0;
            int iCnt = 0;
            while (iCnt < MainWindow.PAGE_NUM)
            {
                ArrayTemp = new byte[128];
                // Page n starts at offset n × 128. If ArrayToFlash is shorter than PAGE_NUM × 128
                // bytes, BlockCopy throws ArgumentException, which RunUpdateInOneRushEN catches.
                Buffer.BlockCopy(ArrayToFlash, (int)Address, ArrayTemp, 0, 128);
                Address = Address + 128;
                // The index goes low byte first; e.g. page 260 is sent as 0x04, 0x01.
                byte Byte_r1 = (byte)(iCnt >> 8);
                byte Byte_r2 = (byte)(iCnt & 0xFF);
                progress.Report("IAP_TX_DATA" + (iCnt + 1), null);
                byte[] StartValue = await myCommonCommands2.IAP_TX_DATAAsync(TestFunction.copybyte(new byte[2]
                    {
                                Byte_r2,
                                Byte_r1
                    }, ArrayTemp), progress, cancelTokenSource.Token);
                if (StartValue == null) return false;
                if (!IsAckOK(StartValue)) return false;
                iCnt++;
            }
            // Pauses one second on the calling thread after the last page, before IAP_ACTIVE.
            Thread.Sleep(1000);
            progress.Report("IAP ACTIVE", null);
            byte[] readBackValue = await myCommonCommands2.IAP_ACTIVEAsync(progress, cancelTokenSource.Token);
            if (!IsAckOK(readBackValue)) return false;
            // Byte 0 has to satisfy both IsAckOK and IAP_ACTIVE_OK.
            if (readBackValue[0] != IAP_ACTIVE_OK) return false;

            return true;
        }

        /// <summary>
        /// Reads the version after flashing and formats it the same way ENBootLoader does. It
        /// succeeds only when the text equals the expected version set there.
        /// </summary>
        private async Task<bool> ReadBatteryVersionEN()
        {
            bool retVal;
            try
            {
                byte[] _readBackValue = null;

                progress.Report("GET VERSION", null);
                _readBackValue = await myCommonCommands2.GetVersionENAsync(progress, cancelTokenSource.Token);
                string Versionsstring = "";
                if (_readBackValue != null)
                {
                    // A one-byte reply or no reply fails at once, so "FW: HW:" is never compared
                    // with the expected text.
                    if (_readBackValue.Length == 1)
                    {
                        Versionsstring = "FW: HW:";
                        return false;
                    }
                    if (_readBackValue.Length == 2)
                    {
                        Versionsstring = "FW:V" + _readBackValue[1] + " HW:V" + _readBackValue[0];
                    }
                    else if (_readBackValue.Length >= 3)
                    {
                        Versionsstring = "FW:V" + _readBackValue[1] + " HW:V" + _readBackValue[2];
                    }
                }
                else
                {
                    Versionsstring = "FW: HW:";
                    return false;
                }
                if (Versionsstring != version)
                {
                    return false;
                }

                retVal = true;

            }
            catch (Exception)
            {
                retVal = false;
            }
            return retVal;

        }


        /// <summary>
        ///   检验应答内容
        /// </summary>
        /// <returns></returns>
        private bool IsAckOK(byte[] retVal)
        {
            // Null means no reply and fails. Otherwise only byte 0 counts, and an empty array
            // throws IndexOutOfRangeException.
            if (retVal == null) return false;
            else if (retVal[0] == (byte)COMMAND_ACK.COMMAND_OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion JXB Driver

        #endregion Upload firmware

        // ---------------- Copy Table --------------
        private bool TransferData()
        {
            // Copies the four user and role tables from DbBasis.PrimaryDB to DbBasis.SecondaryDB,
            // which must both be set; other tables of BaseTables are skipped. An exception here
            // stops the loop, is shown and returns false. Failures inside the Transfer*Rows
            // methods are shown there and do not stop it.
            try
            {
                BaseDbConnection MyPrimDb = DbBasis.PrimaryDB.BaseDbConnection;
                BaseDbConnection MySecDb = DbBasis.SecondaryDB.BaseDbConnection;

                BaseTables BaseTables1 = new BaseTables();
                foreach (DataTable table in BaseTables1.Tables)
                {
                    if (table.TableName == "USER" || table.TableName == "USER_ROLE" ||
                        table.TableName == "ROLE" || table.TableName == "ROLE_PERMISSION")
                    {
                        // Clone copies the schema only, so each pass starts with empty tables that
                        // have the right columns. The Transfer*Rows call below then reads these
                        // fields.
                        PrimDB_Table = new DataTable();
                        PrimDB_Table = table.Clone();
                        SecDB_Table = new DataTable();
                        SecDB_Table = table.Clone();
                        using (DbConnection conn = MyPrimDb.GetNewConnection())
                        {
                            string TableName = "";
                            // USER is a reserved word in SQL Server, so it is bracketed there and
                            // used bare for other database types.
                            if (table.TableName == "USER")
                            {
                                if (MyPrimDb.ConnectionInfo.DbType == BatteryDbTypes.MSSQL)
                                {
                                    TableName = "[USER]";
                                }
                                else TableName = "USER";
                            }
                            else TableName = table.TableName;
                            DbDataAdapter oda = MyPrimDb.GetDataAdapter("Select * from " + TableName, conn);
                            oda.Fill(PrimDB_Table);
                        }

                        using (DbConnection conn = MySecDb.GetNewConnection())
                        {
                            string TableName = "";
                            if (table.TableName == "USER")
                            {
                                if (MySecDb.ConnectionInfo.DbType == BatteryDbTypes.MSSQL)
                                {
                                    TableName = "[USER]";
                                }
                                else TableName = "USER";
                            }
                            else TableName = table.TableName;
                            DbDataAdapter oda = MySecDb.GetDataAdapter("Select * from " + TableName, conn);
                            oda.Fill(SecDB_Table);
                        }

                        if (table.TableName  == "USER")
                        TransferUSERRows(MySecDb, PrimDB_Table.AsDataView(), SecDB_Table.AsDataView());
                        else if (table.TableName  == "ROLE")
                            TransferROLERows(MySecDb, PrimDB_Table.AsDataView(), SecDB_Table.AsDataView());
                        else if (table.TableName  == "ROLE_PERMISSION")
                            TransferROLE_PERMISSIONRows(MySecDb, PrimDB_Table.AsDataView(), SecDB_Table.AsDataView());
                        else if (table.TableName  == "USER_ROLE")
                         TransferUSER_ROLERows(MySecDb, PrimDB_Table.AsDataView(), SecDB_Table.AsDataView());
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                string ErrorString = ex.ToString();
                MessageBox.Show(ErrorString, "TransferData", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Appends the source rows that lie beyond the destination's row count; e.g. source 12 and
        /// destination 9 copies rows 9 to 11. It relies on the destination holding the first rows
        /// of the source in the same order, and column 0 is not copied.
        /// </summary>
        private void TransferUSERRows(BaseDbConnection MySecDb, DataView dataViewSource, DataView dataViewDestination)
        {
            try
            {
                string ErrorString = string.Empty;
                BaseTables.USERDataTable ca = new BaseTables.USERDataTable();
                DataRow PrimDB_NewRow = PrimDB_Table.NewRow();
                for (int iCntSource = dataViewDestination.Count; iCntSource < dataViewSource.Count; iCntSource++)
                {
                    BaseTables.USERRow caRow = ca.NewUSERRow();
                    PrimDB_NewRow = dataViewSource[iCntSource].Row;
                    // Positions 1 to 11 must match the source column order. A DBNull or a
                    // different type fails the cast, and that exception ends the copy of this
                    // table with a message.
                    caRow.ACCOUNT = (string)PrimDB_NewRow.ItemArray[1];
                    caRow.CREATE_TIME = (DateTime)PrimDB_NewRow.ItemArray[2];
                    caRow.LOGIN_TIME = (DateTime)PrimDB_NewRow.ItemArray[3];
                    caRow.OPERATOR = (string)PrimDB_NewRow.ItemArray[4];
                    caRow.PASSWORD = (string)PrimDB_NewRow.ItemArray[5];
                    caRow.REMARK = (string)PrimDB_NewRow.ItemArray[6];
                    caRow.STATUS = (long)PrimDB_NewRow.ItemArray[7];
                    caRow.TOKEN = (string)PrimDB_NewRow.ItemArray[8];
                    caRow.UPDATE_TIME = (DateTime)PrimDB_NewRow.ItemArray[9];
                    caRow.VERSION = (long)PrimDB_NewRow.ItemArray[10];

                    caRow.DIVISION_UID = (long)PrimDB_NewRow.ItemArray[11];

                    ca.AddUSERRow(caRow);
                }
                using (DbConnection conn = MySecDb.GetNewConnection())
                {
                    string TableName = "";
                    // Same bracketing of USER for SQL Server as in TransferData.
                    if (MySecDb.ConnectionInfo.DbType == BatteryDbTypes.MSSQL)
                    {
                        TableName = "[USER]";
                    }
                    else TableName = "USER";
                    DbCommandBuilder ocmdBuilder;
                    DbDataAdapter oda = MySecDb.GetDataAdapter("Select * from " + TableName, conn, out ocmdBuilder);
                    // Every row in ca is in the Added state, so Update issues inserts only,
                    // through the adapter built on the same table.
                    oda.Update(ca);
                }
            }
            catch (Exception ex)
            {
                string ErrorString = ex.ToString();
                MessageBox.Show(ErrorString, "Transfer USER rows", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Same append rule as TransferUSERRows, copying ROLE columns 1 to 5.
        /// </summary>
        private void TransferROLERows(BaseDbConnection MySecDb, DataView dataViewSource, DataView dataViewDestination)
        {
            try
            {
                string ErrorString = string.Empty;
                BaseTables.ROLEDataTable ca = new BaseTables.ROLEDataTable();
                DataRow PrimDB_NewRow = PrimDB_Table.NewRow();
                for (int iCntSource = dataViewDestination.Count; iCntSource < dataViewSource.Count; iCntSource++)
                {
                    BaseTables.ROLERow caRow = ca.NewROLERow();
                    PrimDB_NewRow = dataViewSource[iCntSource].Row;
                    caRow.CREATE_TIME = (DateTime)(PrimDB_NewRow.ItemArray[1]);
                    caRow.REMARK = (string)(PrimDB_NewRow.ItemArray[2]);
                    caRow.ROLE_NAME = (string)(PrimDB_NewRow.ItemArray[3]);
                    caRow.UPDATE_TIME = (DateTime)(PrimDB_NewRow.ItemArray[4]);
                    caRow.VERSION = (long)(PrimDB_NewRow.ItemArray[5]);

                    ca.AddROLERow(caRow);
                }
                using (DbConnection conn = MySecDb.GetNewConnection())
                {
                    DbCommandBuilder ocmdBuilder;
                    DbDataAdapter oda = MySecDb.GetDataAdapter("Select * from ROLE", conn, out ocmdBuilder);
                    oda.Update(ca);
                }
            }
            catch (Exception ex)
            {
                string ErrorString = ex.ToString();
                MessageBox.Show(ErrorString, "Transfer ROLE rows", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Same append rule, copying column 1 as PERMISSION_UID and column 2 as ROLE_UID.
        /// </summary>
        private void TransferROLE_PERMISSIONRows(BaseDbConnection MySecDb, DataView dataViewSource, DataView dataViewDestination)
        {
            try
            {
                string ErrorString = string.Empty;
                BaseTables.ROLE_PERMISSIONDataTable ca = new BaseTables.ROLE_PERMISSIONDataTable();
                DataRow PrimDB_NewRow = PrimDB_Table.NewRow();
                for (int iCntSource = dataViewDestination.Count; iCntSource < dataViewSource.Count; iCntSource++)
                {
                    BaseTables.ROLE_PERMISSIONRow caRow = ca.NewROLE_PERMISSIONRow();
                    PrimDB_NewRow = dataViewSource[iCntSource].Row;
                    caRow.PERMISSION_UID = (long)(PrimDB_NewRow.ItemArray[1]);
                    caRow.ROLE_UID = (long)(PrimDB_NewRow.ItemArray[2]);

                    ca.AddROLE_PERMISSIONRow(caRow);
                }
                using (DbConnection conn = MySecDb.GetNewConnection())
                {
                    DbCommandBuilder ocmdBuilder;
                    DbDataAdapter oda = MySecDb.GetDataAdapter("Select * from ROLE_PERMISSION", conn, out ocmdBuilder);
                    oda.Update(ca);
                }
            }
            catch (Exception ex)
            {
                string ErrorString = ex.ToString();
                MessageBox.Show(ErrorString, "Transfer RolePermissionTable rows", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same append rule for USER_ROLE, copying column 1 as ROLE_UID and column 2 as USER_UID.
        /// </summary>
        private void TransferUSER_ROLERows(BaseDbConnection MySecDb, DataView dataViewSource, DataView dataViewDestination)
        {
            try
            {
                string ErrorString = string.Empty;
                BaseTables.USER_ROLEDataTable ca = new BaseTables.USER_ROLEDataTable();
                DataRow PrimDB_NewRow = PrimDB_Table.NewRow();
                for (int iCntSource = dataViewDestination.Count; iCntSource < dataViewSource.Count; iCntSource++)
                {
                    BaseTables.USER_ROLERow caRow = ca.NewUSER_ROLERow();
                    PrimDB_NewRow = dataViewSource[iCntSource].Row;
                    caRow.ROLE_UID = (long)(PrimDB_NewRow.ItemArray[1]);
                    caRow.USER_UID = (long)(PrimDB_NewRow.ItemArray[2]);

                    ca.AddUSER_ROLERow(caRow);
                }
                using (DbConnection conn = MySecDb.GetNewConnection())
                {
                    DbCommandBuilder ocmdBuilder;
                    DbDataAdapter oda = MySecDb.GetDataAdapter("Select * from USER_ROLE", conn, out ocmdBuilder);
                    oda.Update(ca);
                }
            }
            catch (Exception ex)
            {
                string ErrorString = ex.ToString();
                MessageBox.Show(ErrorString, "Transfer USER rows", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void tx_userPwd_KeyDown(object sender, KeyEventArgs e)
        {
            // Console.CapsLock reads the keyboard's Caps Lock state. It is checked on every key
            // press in the password box to show or hide the hint popup.
            if (Console.CapsLock)
            {
                pop1.IsOpen = true;
            }
            else
            {
                pop1.IsOpen = false;
            }
        }

        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only for the name "admin". The credentials are checked against the selected database
            // before the bootloader dialog opens, or, with the right button, the transfer of the
            // users and roles to the database not chosen.
            if (tx_userID.Text.Trim() == "admin")
            {
                string ErrorString = string.Empty;
                // Connects with the chosen configuration on each click. A failed credential check
                // below shows nothing.
                if (!InitDatabase(ComboBoxDB.SelectedIndex, out ErrorString))
                {
                    MessageBox.Show(ErrorString, "Login in", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (UserManager.SetCurrentUser(tx_userID.Text, tx_userPwd.Password, true, out ErrorString))
                {
                    if (e.ChangedButton == MouseButton.Right)
                    {
                        // The other configuration is 1 minus the current index: 0 gives 1 and 1
                        // gives 0.
                        DbBasis.SecondaryDB = DbBasis.getDbObject(new DatabaseConnection(1 - ComboBoxDB.SelectedIndex, "MainDataBase").ConnectionInfo);
                        new TransferDataWindow().ShowDialog();
                        return;
                    }
                    // Any button other than the right one opens the bootloader dialog with the
                    // account name and the EN firmware type.
                    AddBootloaderToDB Add_Bootloader = new AddBootloaderToDB(tx_userID.Text.Trim(),FirmwareType.EN);
                    Add_Bootloader.ShowDialog();
                }
            }
        }
    }
}
