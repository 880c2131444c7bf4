/*
 * Handles the firmware update button for the device chosen by UpdateIndex: 3 is the battery, 2 the
 * controller and 1 the display. Each branch first gets an image. It comes either from bundled
 * firmware through Firmware.GetFirmwareData or, for a battery, from TestFunction.LoadDataList. The
 * branch then flashes it over thePortFunction, either through a modal BootLoader dialog or by
 * awaiting an update routine directly. COM_timer polling is paused while this runs and TabControl1
 * is disabled. Where possible, the new version is read back into OtherValues and shown in
 * lblCurrentVersion.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using TorvaVex.Functions;
using Firmware;
using Microsoft.Win32;


namespace TorvaVex
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Async void event handler, so exceptions from the awaited device calls are not caught
        /// here. The shared fields HardwareType, AnandaHardwareType, ControlFullName and PAGE_NUM
        /// are both read and rewritten by the branches below.
        /// </summary>
        private async void btnFirmwareUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Battery branch. Unlike the other two branches, it pauses polling before any check,
            // so each early return below must restart COM_timer itself.
            if (UpdateIndex == 3)
            {
                if (COM_timer != null)
                {
                    // Clearing IsTimer and disabling the timer keeps periodic port traffic from
                    // interleaving with the hardware and firmware type queries and the flashing
                    // that follow.
                    IsTimer = false;
                    COM_timer.IsEnabled = false;
                }
                // Stays empty unless the device answers with a recognised hardware prefix. Every
                // failed read or unknown prefix below leaves it, or sets it, to "".
                string Battery_FileName = "";

                byte[] HardwareType0 = await myCommonCommands2.GetHWTypeAsync(progress, cancelTokenSource.Token);
                string str = null;
                if (HardwareType0 != null)
                {
                    // Non-alphanumeric bytes are stripped before matching, so trailing padding or
                    // separators in the reply do not affect the comparison.
                    str = Regex.Replace(Encoding.ASCII.GetString(HardwareType0), "[^a-zA-Z0-9]", "");
                    // Replies shorter than six characters after stripping cannot hold a prefix and
                    // fall through to an empty name.
                    if (str.Length >= 6)
                    {
                        // For these two prefixes, the firmware type reply picks one of three
                        // names, with "SR20" as the fallback for any other answer.
                        if (str.Substring(0, 6).Contains("BPTSAA") || str.Substring(0, 6).Contains("BPTSD1"))
                        {
                            byte[] HardwareType1 = await myCommonCommands2.GetFWTypeAsync(progress, cancelTokenSource.Token);
                            if (HardwareType1 != null)
                            {
                                string batteryname = Regex.Replace(Encoding.ASCII.GetString(HardwareType1), "[^a-zA-Z0-9]", "");

                                if (batteryname == "TLEAB1")
                                    Battery_FileName = "SR20-shimano";
                                else if (batteryname == "TLEAA2")
                                    Battery_FileName = "Yinyu";
                                else
                                    Battery_FileName = "SR20";
                            }
                        }
                        else if (str.Substring(0, 6).Contains("BPTSA1"))
                        {
                            // For this prefix, the only choice is between two names, and "DT12" is
                            // used for any answer other than the one checked.
                            byte[] HardwareType1 = await myCommonCommands2.GetFWTypeAsync(progress, cancelTokenSource.Token);
                            if (HardwareType1 != null)
                            {
                                string batteryname = Regex.Replace(Encoding.ASCII.GetString(HardwareType1), "[^a-zA-Z0-9]", "");
                                if (batteryname == "TLEAD1100")
                                    Battery_FileName = "SR20";
                                else
                                    Battery_FileName = "DT12";
                            }
                            else
                                Battery_FileName = "";
                        }
                        else Battery_FileName = "";
                    }
                    else Battery_FileName = "";
                }
                else Battery_FileName = "";

                // The name derived from the device must equal the HardwareType field, including
                // the case where both are empty. A mismatch stops the update and resumes polling.
                if (Battery_FileName != HardwareType)
                {
                    MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "BatteryTypeError", "The battery type does not match, and the local import upgrade is the same as the original."), "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    if (COM_timer != null)
                        COM_timer.Start();
                    return;
                }

                // An empty HardwareType takes the bundled-firmware path through a BootLoader
                // dialog. Any other value loads flash data through TestFunction.LoadDataList and
                // flashes it directly.
                if (HardwareType == "")
                {
                    FirmwareData Hex = Firmware.Firmware.GetFirmwareData(FirmwareType.Battery, HardwareType);

                    if (Hex == null)
                    {
                        MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "GetFirmwareError", "Get Firmware Error"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        if (COM_timer != null)
                            COM_timer.Start();
                        return;
                    }
                    // The image is split into 128-byte pages and rounded up. For example, a
                    // 300-byte file gives 2 full pages with remainder 44, so PAGE_NUM is 3.
                    uint progNumOrder = Convert.ToUInt32(Hex.ProgrammerFileAsbyteArray.Length / 128);
                    uint rem = (uint)(Hex.ProgrammerFileAsbyteArray.Length % 128);
                    PAGE_NUM = (rem != 0) ? (progNumOrder + 1) : progNumOrder;
                    // The buffer is PAGE_NUM * 128 bytes, 384 in the example. The bytes after the
                    // copied image stay zero, as new arrays are zero-filled.
                    byte[] Data = new byte[PAGE_NUM * 128];
                    Buffer.BlockCopy(Hex.ProgrammerFileAsbyteArray, 0, Data, 0, Hex.ProgrammerFileAsbyteArray.Length);

                    // ShowDialog blocks until the dialog is closed, and the dialog is given
                    // btnUpdate_Click as its bootloader handler.
                    BootLoader boo = new BootLoader(FirmwareType.Battery, true, Hex.ProgFileName, Data, thePortFunction);
                    boo.bootloader = btnUpdate_Click;
                    boo.ShowDialog();

                }
                else
                {
                    byte[] FlashContent = TestFunction.LoadDataList("", true, HardwareType);

                    if (FlashContent == null)
                    {
                        MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "GetFirmwareError", "Get Firmware Error"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        if (COM_timer != null)
                            COM_timer.Start();
                        return;
                    }
                    // The tabs stay disabled for the whole awaited update so the user cannot leave
                    // the page while the battery is being written.
                    TabControl1.IsEnabled = false;
                    if (await UpdateBatteryFirmware(FlashContent, progress2, cancelTokenSource.Token))
                        lblCurrentVersion.Content = OtherValues.BatteryVersion;
                    else
                    {
                        // On failure, the progress display and shown version are reset.
                        // HardwareType is also cleared, so the next battery update expects an
                        // empty device name and takes the bundled-image path.
                        MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "UpdateError", "Fail to Firmware Update"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        progress2.Reset(1, "");
                        lblCurrentVersion.Content = "";
                        HardwareType = "";
                    }

                    // Polling is not resumed here; the shared block at the end of the method does
                    // that.
                    TabControl1.IsEnabled = true;
                }
            }
            else if (UpdateIndex == 2)
            {
                // Controller branch. Polling is paused only after an image is found, so the early
                // return below does not need to restart the timer.
                string SaveNewFirmwareText = string.Empty;
                byte[] buffer = null;
                byte[] f_code = null;
                string sfirmware_type = "Control";

                FirmwareData Hex = null;

                // The port type is compared with the PortTypes member parsed from its name.
                // Enum.Parse throws if no member has that name.
                if (thePortFunction.PortType == (Functions.CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(Functions.CommunicationPortFunctions.PortTypes), "Bafang"))
                {
                    sfirmware_type = "DynamicMode";
                    if (ControlFullName != "")
                    {
                        // The last character of ControlFullName selects the mode. For example,
                        // "XY12.34C" ends in 'C' and gives ControlMode, while an unmatched ending
                        // keeps the DynamicMode default.
                        if (ControlFullName.Substring(ControlFullName.Length - 1, 1) == "C")
                            sfirmware_type = "ControlMode";
                        else if (ControlFullName.Substring(ControlFullName.Length - 1, 1) == "S")
                            sfirmware_type = "StandardMode";
                        else if (ControlFullName.Substring(ControlFullName.Length - 1, 1) == "D")
                            sfirmware_type = "DynamicMode";
                        else
                        {
                            // This one full name has no mode letter at the end but is still mapped
                            // to StandardMode.
                            if (ControlFullName == "CRS10RC3615i102005")
                                sfirmware_type = "StandardMode";
                        }
                        FirmwareType type = (FirmwareType)Enum.Parse(typeof(FirmwareType), sfirmware_type);

                        // The firmware key is the text before the first '.', so "XY12.34C" looks
                        // up "XY12". A name made only of dots would leave the split empty and
                        // throw here.
                        Hex = Firmware.Firmware.GetFirmwareData(type, ControlFullName.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries)[0]);

                        if (Hex != null)
                        {
                            f_code = Hex.ProgrammerFileAsbyteArray;
                            // The first 16 bytes of the image are skipped into buffer. An image
                            // shorter than 16 bytes would give a negative array size and throw.
                            buffer = new byte[f_code.Length - 16];
                            Buffer.BlockCopy(f_code, 16, buffer, 0, buffer.Length);
                        }
                    }
                }
                else if (thePortFunction.PortType == (Functions.CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(Functions.CommunicationPortFunctions.PortTypes), "Ananda"))
                {
                    // An empty AnandaHardwareType, for instance after a failed read-back below,
                    // means no controller image is looked up and the error message is shown.
                    if (AnandaHardwareType != "")
                    {
                        Hex = Firmware.Firmware.GetFirmwareData(FirmwareType.AnandaControl, AnandaHardwareType);
                        if (Hex != null)
                        {
                            // If the image ends in a fixed six-byte trailer, those bytes are
                            // dropped before flashing, so a 1006-byte file becomes 1000 bytes.
                            // Shorter arrays never match and are used whole.
                            if (Hex.ProgrammerFileAsbyteArray.Skip(Hex.ProgrammerFileAsbyteArray.Length - 6).Take(6).ToArray().SequenceEqual(new byte[] { 0x4c, 0x6f, 0x63, 0x6b, 0x65, 0x64 }))
                                f_code = Hex.ProgrammerFileAsbyteArray.Take(Hex.ProgrammerFileAsbyteArray.Length - 6).ToArray();
                            else
                                f_code = Hex.ProgrammerFileAsbyteArray;
                        }
                    }
                }

                // Covers every way of getting no image: an unknown port type, an empty name, or a
                // lookup that returned null.
                if (f_code == null)
                {
                    MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "GetFirmwareError", "Get Firmware Error"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (COM_timer != null)
                {
                    IsTimer = false;
                    COM_timer.IsEnabled = false;
                }
                TabControl1.IsEnabled = false;
                ProgressBar2.IsEnabled = true;

                if (thePortFunction.PortType == (Functions.CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(Functions.CommunicationPortFunctions.PortTypes), "Bafang"))
                {
                    // The low four bits of the third image byte must equal 2 for a controller
                    // image. Otherwise only the wrong-file text is set and nothing is flashed.
                    if ((f_code[2] & 0x0F) == 2)
                    {
                        // Hex is non-null here because f_code is only set from it. The dialog gets
                        // the full image, header included, and UpdateControlFirmware as its
                        // handler.
                        BootLoader boo1 = new BootLoader((FirmwareType)Enum.Parse(typeof(FirmwareType), sfirmware_type), true, Hex.ProgFileName, f_code, thePortFunction);
                        boo1.bootloader = UpdateControlFirmware;
                        boo1.ShowDialog();

                        // This runs after the modal dialog closes, reading the new version string
                        // back from the controller.
                        byte[] tmp_ControlFullName = await myEbikeCommands2.ReadBafangFVAsync(progress, cancelTokenSource.Token);
                        if (tmp_ControlFullName != null)
                        {
                            ControlFullName = Encoding.ASCII.GetString(tmp_ControlFullName);
                            if (ControlFullName != "")
                            {
                                string control_name = ControlFullName.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries)[0];
                                // A name without a '.' has no firmware part and shows "FW: HW:-".
                                OtherValues.ControlVersion = "FW:" + ControlFullName.Split(new[] { "." }, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) + " HW:-";
                            }
                            else
                            {
                                OtherValues.ControlVersion = "";
                            }
                        }
                    }
                    else
                        SaveNewFirmwareText = Ot.Gtm(Tg.CE_Errors, "FileError", "Wrong file!");
                }
                else if (thePortFunction.PortType == (Functions.CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(Functions.CommunicationPortFunctions.PortTypes), "Ananda"))
                {
                    // RunUpdateAnandaControl receives the image with any trailer already removed,
                    // and reports connection or write failure as false.
                    if (await RunUpdateAnandaControl(f_code, progress2, cancelTokenSource.Token) == false)//連線不成功或燒錄失敗
                    {
                        MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "UpdateError", "Fail to Firmware Update") + SaveNewFirmwareText, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        progress2.Reset(1, "");
                    }
                    else
                    {
                        string strci = "";
                        // The field is cleared before the read-back. If the hardware query fails,
                        // the next controller update finds no image instead of using the old type.
                        AnandaHardwareType = "";
                        // Inside this block, HardwareType and FirmwareType name local byte arrays,
                        // not the field and enum used elsewhere in the method.
                        byte[] HardwareType = await myEbikeCommands2.GetControlHW1Async(progress, cancelTokenSource.Token);
                        if (HardwareType != null)
                        {
                            AnandaHardwareType = Regex.Replace(Encoding.ASCII.GetString(HardwareType), "[^a-zA-Z0-9]", "");

                            byte[] FirmwareType = await myEbikeCommands2.GetControlFW1Async(progress, cancelTokenSource.Token);
                            if (FirmwareType != null)
                                strci = Regex.Replace(Encoding.ASCII.GetString(FirmwareType), "[^a-zA-Z0-9]", "");
                            // When the firmware query fails, strci stays empty and the label reads
                            // "FW: HW:" followed by the hardware type.
                            OtherValues.ControlVersion = "FW:" + strci + " HW:" + AnandaHardwareType;
                        }
                        else
                            OtherValues.ControlVersion = "";
                    }
                }

                // Shown for both port types. If the Bafang file check failed, it shows the version
                // already held in OtherValues.
                lblCurrentVersion.Content = OtherValues.ControlVersion;
                TabControl1.IsEnabled = true;
            }
            else if (UpdateIndex == 1)
            {
                // Display branch. Like the controller branch, it only pauses polling once an image
                // has been prepared.
                string SaveNewFirmwareText = string.Empty;
                byte[] buffer = null;
                byte[] f_code = null;

                // The display image is looked up with an empty hardware name, so every display
                // uses the same bundled firmware.
                FirmwareData Hex = Firmware.Firmware.GetFirmwareData(FirmwareType.Display, "");
                if (Hex != null)
                {
                    if (thePortFunction.PortType == (Functions.CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(Functions.CommunicationPortFunctions.PortTypes), "Bafang"))
                    {
                        // For Bafang ports, f_code keeps the full image for the bootloader and
                        // buffer holds it without its first 16 bytes, so a non-null buffer also
                        // means f_code is set.
                        f_code = Hex.ProgrammerFileAsbyteArray;
                        buffer = new byte[f_code.Length - 16];
                        Buffer.BlockCopy(f_code, 16, buffer, 0, buffer.Length);
                    }
                    else if (thePortFunction.PortType == (Functions.CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(Functions.CommunicationPortFunctions.PortTypes), "Ananda"))
                    {
                        // The same six-byte trailer check as in the controller branch strips the
                        // trailer before an Ananda port flashes the display.
                        if (Hex.ProgrammerFileAsbyteArray.Skip(Hex.ProgrammerFileAsbyteArray.Length - 6).Take(6).ToArray().SequenceEqual(new byte[] { 0x4c, 0x6f, 0x63, 0x6b, 0x65, 0x64 }))
                            buffer = Hex.ProgrammerFileAsbyteArray.Take(Hex.ProgrammerFileAsbyteArray.Length - 6).ToArray();
                        else
                            buffer = Hex.ProgrammerFileAsbyteArray;
                    }
                }
                // Checks buffer rather than f_code because buffer is the value set on both port
                // types.
                if (buffer == null)
                {
                    MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "GetFirmwareError", "Get Firmware Error"), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (COM_timer != null)
                {
                    IsTimer = false;
                    COM_timer.IsEnabled = false;
                }
                TabControl1.IsEnabled = false;
                ProgressBar2.IsEnabled = true;

                if (thePortFunction.PortType == (Functions.CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(Functions.CommunicationPortFunctions.PortTypes), "Bafang"))
                {
                    // A display image must carry 3 in the low four bits of its third byte.
                    if ((f_code[2] & 0x0F) == 3)
                    {
                        // The display dialog gets false as its second argument, where the battery
                        // and controller dialogs get true, and RunUpdateAnandaDisplay as its
                        // handler.
                        BootLoader boo1 = new BootLoader(FirmwareType.Display, false, Hex.ProgFileName, f_code, thePortFunction);
                        boo1.bootloader = RunUpdateAnandaDisplay;
                        boo1.ShowDialog();
                    }
                    else
                        SaveNewFirmwareText = Ot.Gtm(Tg.CE_Errors, "FileError", "Wrong file!");
                }
                else if (thePortFunction.PortType == (Functions.CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(Functions.CommunicationPortFunctions.PortTypes), "Ananda"))
                {
                    // Only this path checks the result. On success, the label shows
                    // OtherValues.DisplayVersion.
                    if (await RunUpdateAnandaDisplay(buffer, progress2, cancelTokenSource.Token) == false)//連線不成功或燒錄失敗
                    {
                        MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "UpdateError", "Fail to Firmware Update") + SaveNewFirmwareText, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        progress2.Reset(1, "");
                    }
                    else
                    {
                        lblCurrentVersion.Content = OtherValues.DisplayVersion;
                    }
                }

                TabControl1.IsEnabled = true;
            }

            // Runs after every branch that reaches the end, and also when UpdateIndex matches none
            // of them. It turns polling back on whether the update succeeded or failed.
            if (COM_timer != null)
            {
                IsTimer = true;
                COM_timer.IsEnabled = true;
            }
        }
    }
}
