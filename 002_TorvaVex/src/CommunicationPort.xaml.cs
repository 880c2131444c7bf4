/*
 * A WPF window that shows and edits the serial settings held by the CommunicationPortFunctions
 * object it receives: cell number, port name, baud rate, parity, data bits and stop bits. The
 * constructor fills the combo boxes, subscribes to the port object's events and shows the open or
 * closed state. Only after that does it clear controlInit, so the selection handlers then write
 * each change straight into the port object. While the port is open the settings panel is
 * disabled. The close button stores the settings in SysConfig.xml and sets
 * OtherValues.BatteryVoltage before closing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO.Ports;
using System.Xml;
using Util = DBLib.Util;
using TorvaVex.Functions;
using TorvaVex.Entities;



namespace TorvaVex {
    /// <summary>
    /// Interaction logic for CommunicationPort.xaml
    /// </summary>
    public partial class CommunicationPort : Window {

        /// <summary>
        /// The shared settings and port object; every handler reads or writes its properties, and
        /// it is never replaced after construction.
        /// </summary>
        private CommunicationPortFunctions PortFunction;

        /// <summary>
        /// Stays true until the constructor ends, so SelectionChanged events raised while ShowUART
        /// sets the initial texts are not written back into PortFunction.
        /// </summary>
        bool controlInit = true;

        /// <summary>
        /// Display strings of the CELLNR enum; cbxCellNr_SelectionChanged maps the chosen string
        /// back to its value with Util.GetEnumName.
        /// </summary>
        List<string> CellNrTable = Util.ToArrayList(typeof(CELLNR));

        /// <summary>
        /// The selection handlers parse these strings back: baud rate and data bits with int.Parse,
        /// parity and stop bits as Parity and StopBits member names.
        /// </summary>
        List<string> BaudrateTable = Constants.GetAvailableUARTBaudrates();
        List<string> ParityTable = Constants.GetAvailableParity();
        List<string> dataBitsTable    = Constants.GetAvailableDataBits();
        List<string> stopBitsTable    = Constants.GetAvailableStopBits();

        public CommunicationPort(CommunicationPortFunctions myFunctions) {
            InitializeComponent();
            WpfTranslatorSupport.TranslateWindow(Tg.Port_UI, this);

            PortFunction = myFunctions;
            ShowUART();
            PortFunction.OnAliveEvent += AliveEventReceived;
            PortFunction.OnMessageEvent += MessageEventReceived;
            // The port object outlives this window, so its handlers are removed when it closes.
            Closed += delegate {
                PortFunction.OnAliveEvent -= AliveEventReceived;
                PortFunction.OnMessageEvent -= MessageEventReceived;
            };

            ShowCurrentState();
            controlInit = false;
        }

        /// <summary>
        /// Clears every combo box, fills each from its table and sets its text to the current value
        /// in PortFunction. The port box gets only the current port name here; the list of
        /// available ports is read when its drop-down opens.
        /// </summary>
        private void ShowUART() {
            cbxCellNr.Items.Clear();

            cbxPort.Items.Clear();
            cbxBaudrate.Items.Clear();
            cbxParity.Items.Clear();
            cbxDataBits.Items.Clear();
            cbxStopBits.Items.Clear();

            for (int i = 0; i < CellNrTable.Count; i++) {
                cbxCellNr.Items.Add(CellNrTable[i]);
            }
            cbxCellNr.Text = Util.GetDescription((CELLNR)PortFunction.CellNr);
            ShowPort();
            for (int i = 0; i < BaudrateTable.Count; i++)
            {
                cbxBaudrate.Items.Add(BaudrateTable[i]);
            }
            cbxBaudrate.Text = PortFunction.Baudrate.ToString();
            for (var i = 0; i < ParityTable.Count; i++)
            {
                cbxParity.Items.Add(ParityTable[i]);
            }
            cbxParity.Text = PortFunction.Parity.ToString();

            for (int i = 0; i < dataBitsTable.Count; i++) {
                cbxDataBits.Items.Add(dataBitsTable[i]);
            }
            cbxDataBits.Text = PortFunction.DataBits.ToString();
            for (int i = 0; i < stopBitsTable.Count; i++) {
                cbxStopBits.Items.Add(stopBitsTable[i]);
            }
            cbxStopBits.Text = PortFunction.StopBits.ToString();
          
        }

        /// <summary>
        /// When raised on another thread, the handler posts itself to the UI thread through
        /// Dispatcher.BeginInvoke, and any exception from that call is ignored.
        /// </summary>
        private void AliveEventReceived(object sender, int aliveCounter) {
            if (this.Dispatcher.Thread != System.Threading.Thread.CurrentThread) {
                try {
                    EventHandler<int> d = AliveEventReceived;
                    this.Dispatcher.BeginInvoke(d, new object[] { sender, aliveCounter });
                }
                catch {}
            }
        }

        /// <summary>
        /// A call from a worker thread is re-posted to the UI thread, where the button and panel
        /// are refreshed to match PortFunction.IsOpen.
        /// </summary>
        private void MessageEventReceived(object sender, string theMessage) {
            if (this.Dispatcher.Thread != System.Threading.Thread.CurrentThread) {
                try {
                    EventHandler<string> d = MessageEventReceived;
                    this.Dispatcher.BeginInvoke(d, new object[] { sender, theMessage });
                }
                catch {}
            }
            else {
                ShowCurrentState();
            }
        }

        /// <summary>
        /// The button label doubles as the state that btnOpen_Click reads. The setup panel is
        /// disabled while the port is open, so settings can only be changed on a closed port.
        /// </summary>
        private void ShowCurrentState() {
            if (PortFunction.IsOpen) {
                btnOpen.Content = "CLOSE";
            }
            else {
                btnOpen.Content = "OPEN";
            }

            StackPanelSetup.IsEnabled = !PortFunction.IsOpen;

        }

        /// <summary>
        /// Selects the entry equal to PortFunction.Port. If no entry matches, the name is appended
        /// and index 0 is selected, which is that name when the list was empty, as it is after
        /// ShowUART clears it. A null entry ends the search without selecting anything.
        /// </summary>
        private void ShowPort() {
            if (PortFunction == null) return;
            string ss = PortFunction.Port;

            for (int i = 0; i < cbxPort.Items.Count; i++) {
                Object item = cbxPort.Items[i];
                if (item == null) return;
                if (item.ToString() == ss) 
                {
                    cbxPort.SelectedIndex = i;
                    return;
                }
            }

            cbxPort.Items.Add(ss);
            cbxPort.SelectedIndex = 0;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) {
            // Every "V" is removed from the cell number description, so a description of "12V"
            // gives "12".
            OtherValues.BatteryVoltage = Util.GetDescription((CELLNR)PortFunction.CellNr).Replace("V", "");
            SavePort(PortFunction.CellNr, PortFunction.Port, PortFunction.Baudrate, PortFunction.Parity.ToString(), PortFunction.DataBits, PortFunction.StopBits.ToString());
            this.Close();
        }

        /// <summary>
        /// Loads SysConfig.xml from the application folder, overwrites the text of the first
        /// element with each of the six tag names and saves. Any exception, such as a missing file
        /// or a missing element, is caught, and then nothing is saved and no message is shown.
        /// </summary>
        private void SavePort(int cellNr, string port, int baudrate, string parity, int dataBits, string stopBits) {
            try {
                string configPath = AppDomain.CurrentDomain.BaseDirectory + "SysConfig.xml";
                XmlDocument doc = new XmlDocument();
                doc.Load(configPath);
                if (doc != null) {
                    XmlNodeList nodes = doc.GetElementsByTagName("Port");
                    nodes[0].InnerText = port;
                    nodes = doc.GetElementsByTagName("CellNr");
                    nodes[0].InnerText = cellNr.ToString();
                    nodes = doc.GetElementsByTagName("Baudrate");
                    nodes[0].InnerText = baudrate.ToString();
                    nodes = doc.GetElementsByTagName("Parity");
                    nodes[0].InnerText = parity;
                    nodes = doc.GetElementsByTagName("DataBits");
                    nodes[0].InnerText = dataBits.ToString();
                    nodes = doc.GetElementsByTagName("StopBits");
                    nodes[0].InnerText = stopBits;
                    doc.Save(configPath);
                }
            }
            catch (Exception) {
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e) {
            if (e.LeftButton == MouseButtonState.Pressed) {
                this.DragMove();
            }
        }

        /// <summary>
        /// sError stays empty when closing, so a message box appears only when Open reports a
        /// non-empty error text.
        /// </summary>
        private void btnOpen_Click(object sender, RoutedEventArgs e) {
            string sError = string.Empty;
            
            if (btnOpen.Content.ToString() == "OPEN") {
                PortFunction.Open(out sError);
            }
            else PortFunction.Close();

            // The state is refreshed before the message box, so the label is already correct while
            // the box is showing.
            ShowCurrentState();

            if (sError != "")
                System.Windows.MessageBox.Show(sError, "Open", MessageBoxButton.OK, MessageBoxImage.Hand);

        }

        /// <summary>
        /// Reads the available ports each time the list opens. Items must be empty before
        /// ItemsSource is assigned, so the entries added by ShowPort are cleared the first time.
        /// The previous choice is then reselected, by the selected item or else by the typed text,
        /// if it is still in the new list.
        /// </summary>
        private void cbxPort_DropDownOpened(object sender, EventArgs e) {
            string selectedText = cbxPort.Text;

            List<string> ports = Entities.Constants.GetAvailableComPorts();

            if (cbxPort.ItemsSource == null) cbxPort.Items.Clear();
            cbxPort.ItemsSource = ports;

            if (cbxPort.SelectedItem != null) {
                int idx = ports.FindIndex((string item) => item == cbxPort.SelectedItem.ToString());
                if (idx >= 0) cbxPort.SelectedIndex = idx;
            } else if (!string.IsNullOrEmpty(selectedText)) {
                int idx = ports.FindIndex((string item) => item == selectedText);
                if (idx >= 0) cbxPort.SelectedIndex = idx;
            }
        }

        /// <summary>
        /// A selected index with no item falls back to ShowPort, which reselects PortFunction.Port.
        /// </summary>
        private void cbxPort_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (controlInit) return;

            if (cbxPort.SelectedIndex < 0) return;
            if (cbxPort.SelectedItem != null) {
                PortFunction.Port = cbxPort.SelectedItem.ToString();
            }
            else ShowPort();
        }

        private void cbxBaudrate_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (controlInit) return;
            if (cbxBaudrate.SelectedItem == null) return;
            if (PortFunction == null) return;
            PortFunction.Baudrate = int.Parse(cbxBaudrate.SelectedItem.ToString());
        }

        private void cbxParity_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (controlInit) return;
            if (cbxParity.SelectedItem == null) return;
            if (PortFunction == null) return;

            // Enum.Parse needs the entry to be a Parity member name, for example "None" or "Even".
            PortFunction.Parity = (Parity)Enum.Parse(typeof(Parity), cbxParity.SelectedItem.ToString());
        }

        private void cbxDataBits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (controlInit) return;
            if (cbxDataBits.SelectedItem == null) return;
            if (PortFunction == null) return;
            PortFunction.DataBits = int.Parse(cbxDataBits.SelectedItem.ToString());
        }

        private void cbxStopBits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (controlInit) return;
            if (cbxStopBits.SelectedItem == null) return;
            if (PortFunction == null) return;
            PortFunction.StopBits = (StopBits)Enum.Parse(typeof(StopBits), cbxStopBits.SelectedItem.ToString());
        }


        private void cbxCellNr_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (controlInit) return;
            if (cbxCellNr.SelectedItem == null) return;
            if (PortFunction == null) return;

            // Util.GetEnumName reverses the Util.GetDescription call in ShowUART, turning the
            // shown description back into the CELLNR value.
            PortFunction.CellNr = (int)Util.GetEnumName<CELLNR>(cbxCellNr.SelectedItem.ToString());
        }
    }
}
