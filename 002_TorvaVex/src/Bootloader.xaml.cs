/*
 * Dialog that sends a firmware byte buffer to a device through a delegate supplied by its creator,
 * and closes the serial port when dismissed. For the three mode types, Control and Display,
 * Window_Loaded starts the update at once when online. For online battery firmware, choosing a
 * list entry replaces the buffer with that entry's file, padded to whole 128-byte packets. A
 * successful online update closes the window by raising btnClose's click, which reuses its port
 * cleanup.
 */
using TorvaVex.Functions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace TorvaVex
{
    /// <summary>
    /// Interaktionslogik für BootLoader.xaml
    /// </summary>
    public partial class BootLoader : Window
    {
        /// <summary>
        /// Delegate that performs the transfer; its result decides whether the window closes itself
        /// afterwards.
        /// </summary>
        public delegate Task<bool> RunBootLoader(byte[] buffer);
        /// <summary>
        /// Must be assigned by whoever creates the window before ButtonUpdate_Click runs, since
        /// that handler awaits it directly.
        /// </summary>
        public RunBootLoader bootloader;

        private string FilePath = "";
        /// <summary>
        /// Buffer passed to bootloader; starts as the constructor argument and is replaced by
        /// cbxInfo_SelectionChanged for battery firmware.
        /// </summary>
        private byte[] NewBuffer = null;
        private bool online = false;

        private CommunicationPortFunctions thePortFunction;

        private FirmwareType fy;

        /// <summary>
        /// Holds the entries listed in cbxInfo in the same order as its items, so a selected index
        /// maps straight to an entry.
        /// </summary>
        private List<Firmware.FirmwareData> data = new List<Firmware.FirmwareData>();

        public BootLoader(FirmwareType FY, bool IsOnline, string filepath, byte[] buffer, CommunicationPortFunctions portFunction)
        {
            InitializeComponent();
            WpfTranslatorSupport.TranslateWindow(Tg.CE_UI, this);
            FilePath = filepath;
            NewBuffer = buffer;

            thePortFunction = portFunction;

            online = IsOnline;
            fy = FY;

            // Only the three mode types show the instruction block; there, literal backslash-n
            // sequences in the translated text become real line breaks.
            switch (FY)
            {
                case FirmwareType.ControlMode:
                case FirmwareType.DynamicMode:
                case FirmwareType.StandardMode:
                    brInstruction.Visibility = System.Windows.Visibility.Visible;
                    lInstruction.Text = lInstruction.Text.Replace("\\n", "\n");
                    break;
                case FirmwareType.Battery:
                    // Offline battery updates keep the plain text box showing FilePath; online
                    // ones swap in a list of the known battery firmware files.
                    if (IsOnline == true)
                    {
                        cbxInfo.Visibility = System.Windows.Visibility.Visible;
                        TextBoxInfo.Visibility = System.Windows.Visibility.Collapsed;

                        List<string> ul = new List<string>();

                        data = Firmware.Firmware.GetFirmwareData(FirmwareType.Battery);
                        for (int i = 0; i < data.Count; i++)
                        {
                            ul.Add(data[i].ProgFileName);
                            cbxInfo.Items.Add(data[i].ProgFileName);
                        }

                        if (!String.IsNullOrEmpty(cbxInfo.Text))
                        {
                            int index = ul.IndexOf(cbxInfo.Text);
                            if (index >= 0) cbxInfo.SelectedIndex = index;
                        }
                    }
                    break;
            }
            
            
            // Lets the window height follow whichever controls were made visible above.
            SizeToContent = SizeToContent.Height;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Bafang = false;
            // The port is closed only if open, so closing after a cancel does nothing extra.
            if (thePortFunction.mySerialPort.IsOpen) thePortFunction.mySerialPort.Close();
            Close();
        }

        private async void ButtonUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Disabling update during the transfer keeps it from being started twice; cancel is
            // enabled only while a transfer runs.
            ButtonUpdate.IsEnabled = false;
            ButtonCancel.IsEnabled = true;
            // The window closes only on success while online; offline, or on failure, the buttons
            // return to their idle state.
            if (await bootloader(NewBuffer) == true && online == true)
            {
                RoutedEventArgs aa = new RoutedEventArgs();
                aa.RoutedEvent = Button.ClickEvent;
                btnClose.RaiseEvent(aa);
            }
            else
            {
                ButtonUpdate.IsEnabled = true;
                ButtonCancel.IsEnabled = false;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TextBoxInfo.Text = FilePath;
            cbxInfo.Text = FilePath;
            // Control and Display start automatically here even though the constructor shows no
            // instruction block for them.
            if ((fy == FirmwareType.ControlMode || fy == FirmwareType.DynamicMode || fy == FirmwareType.StandardMode || fy == FirmwareType.Control || fy == FirmwareType.Display) &&
                online == true)
            {
                RoutedEventArgs a = new RoutedEventArgs();
                a.RoutedEvent = Button.ClickEvent;
                ButtonUpdate.RaiseEvent(a);
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Bafang = false;
            // Cancel closes the port but leaves the window open, so the running transfer's result
            // still comes back through ButtonUpdate_Click.
            if (thePortFunction.mySerialPort.IsOpen) thePortFunction.mySerialPort.Close();
        }

        private void cbxInfo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (data.Count > 0 && cbxInfo.SelectedIndex >= 0)
            {
                // Rounds the file length up to whole 128-byte packets: 300 bytes gives 2 full
                // blocks with remainder 44, so 3 packets and a 384-byte buffer whose last 84 bytes
                // stay zero; 256 bytes gives exactly 2.
                uint sizeInblock = Convert.ToUInt32(data[cbxInfo.SelectedIndex].ProgrammerFileAsbyteArray.Length / 128);
                int dref = (data[cbxInfo.SelectedIndex].ProgrammerFileAsbyteArray.Length % 128);
                uint PacketCount = (dref != 0) ? sizeInblock + 1 : sizeInblock;
                NewBuffer = new byte[PacketCount * 128];
                // The rounded packet count is also published to MainWindow.PAGE_NUM.
                MainWindow.PAGE_NUM = PacketCount;
                Buffer.BlockCopy(data[cbxInfo.SelectedIndex].ProgrammerFileAsbyteArray, 0, NewBuffer, 0, data[cbxInfo.SelectedIndex].ProgrammerFileAsbyteArray.Length);
            }
        }
    }
}
