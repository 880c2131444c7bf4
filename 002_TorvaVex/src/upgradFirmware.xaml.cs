/*
 * Lets the user pick a .bin or .mot firmware file and flash it to the battery, controller or
 * display, depending on whether UpdateIndex is 3, 2 or 1. Each flash opens a modal BootLoader
 * window that is given the file bytes, the port and a callback that does the flashing. After a
 * battery or controller flash, the current version is read back over the port and shown in
 * lblCurrentVersion; readCurrentVersion_Click does that read on its own. Both click handlers stop
 * COM_timer (IsTimer false, timer disabled) before any device work and start it again at the end.
 */
using System;
using System.Runtime.CompilerServices;
using DBLib;
using Microsoft.Win32;
using NLog;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Threading.Tasks;
using GMap.NET.WindowsPresentation;
using TorvaVex;
using TorvaVex.Functions;
using TorvaVex.Model;



namespace TorvaVex
{
    public partial class MainWindow : Window
    {
        private async void btnBrow_Click(object sender, RoutedEventArgs e)
        {
            // The timer can be null, so it is paused only if it exists; the matching block at the
            // end of the handler restarts it.
            if(COM_timer!=null)
            {
                IsTimer = false;
                COM_timer.IsEnabled = false;
            }
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "BootLoader|*.bin;*.mot";
            openFileDialog.RestoreDirectory = true;
            // ShowDialog returns a nullable bool, and GetValueOrDefault turns a cancelled or null
            // result into false, so cancelling goes straight to the timer restart.
            if(openFileDialog.ShowDialog().GetValueOrDefault())
            {
                string fileName = openFileDialog.FileName;
                // If the file is missing, nothing happens and no message is shown, but the timer
                // is still re-enabled below.
                if (File.Exists(fileName))
                {
                    if (UpdateIndex == 3) //Battery Update Flashing Mode
                    {
                        // Battery images are loaded through TestFunction.LoadDataList with
                        // HardwareType, while the controller and display branches pass the raw
                        // file bytes.
                        byte[] arrData = TestFunction.LoadDataList(fileName, false, HardwareType);
                        BootLoader win = new BootLoader(FirmwareType.Battery, false, fileName, arrData, thePortFunction);
                        // btnUpdate_Click (byte[] in, Task<bool> out) is the flashing routine the
                        // battery BootLoader calls.
                        win.bootloader = btnUpdate_Click;
                        // ShowDialog blocks until the bootloader window closes, so the label below
                        // is updated only after flashing ends.
                        win.ShowDialog();
                        // The label shows the battery version the flash read again.
                        lblCurrentVersion.Content = OtherValues.BatteryVersion;
                    }
                    else if (UpdateIndex == 2)  // Control Flashing Mode
                    {
                        byte[] arrData = File.ReadAllBytes(fileName);
                        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                        //-------to check wether control has knews for upgrading,"Control","StandardMode","DynamicMode"
                        if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(CommunicationPortFunctions.PortTypes) ,"Bafang"))
                        {
                            // This default is kept when the file name has no '.', e.g. "ABC.bin"
                            // gives "ABC" and selects the "Control" firmware type.
                            string controlMode = "Control";
                            //Bafang System
                            if (fileNameWithoutExtension.Contains("."))
                            {
                                // The second dot-separated part of the file name, with its digits
                                // stripped, picks the mode by its first letter. For example,
                                // "XY.S12" gives "S", which selects StandardMode; "XY.12" has no
                                // letter and selects DynamicMode.
                                string versionMode = Regex.Replace(fileNameWithoutExtension.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries)[1], "[0-9]", "", RegexOptions.IgnoreCase);
                                // These prefix checks are case-sensitive, so a lowercase "s" falls
                                // through to DynamicMode. The 'C' case gives "ControlMode", not
                                // the default "Control".
                                if (versionMode.StartsWith('C'))
                                    controlMode = "ControlMode";
                                else if (versionMode.StartsWith('S'))
                                    controlMode = "StandardMode";
                                else
                                    controlMode = "DynamicMode";
                            }

                            // Enum.Parse matches by name, so every controlMode string above must
                            // be a FirmwareType member name.
                            BootLoader win = new BootLoader((FirmwareType)Enum.Parse(typeof(FirmwareType), controlMode), false, fileName, arrData, thePortFunction);
                            // Both controller branches flash through UpdateControlFirmware; only
                            // the FirmwareType differs.
                            win.bootloader = UpdateControlFirmware;
                            win.ShowDialog();
                            
                            // The controller version is read again after flashing, using the same
                            // cancellation token source as the flash.
                            byte[] buffer = await myEbikeCommands2.ReadBafangFVAsync(progress, cancelTokenSource.Token); //Read Control Ver
                            if (buffer != null)
                            {
                                ControlFullName = Encoding.ASCII.GetString(buffer);          
                                if(ControlFullName=="")
                                {
                                    OtherValues.ControlVersion = "";
                                }
                                else
                                {
                                    // The second dot-separated field is shown as firmware. Bafang
                                    // gives no hardware value, hence "-". For example,
                                    // "AB1234.V05" becomes "FW:V05 HW:-"; a name without a '.' shows "FW: HW:-".
                                    OtherValues.ControlVersion = "FW:" + ControlFullName.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries).ElementAtOrDefault(1) + " HW:-";
                                }
                            }
                            else
                                OtherValues.ControlVersion = "";
                            lblCurrentVersion.Content = OtherValues.ControlVersion;

                        }   //Annada System
                        else if(thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(CommunicationPortFunctions.PortTypes),"Ananda"))
                        {
                            // The Ananda path always uses AnandaControl, whatever the file name.
                            BootLoader win = new BootLoader(FirmwareType.AnandaControl, false, fileName, arrData, thePortFunction);
                            win.bootloader = UpdateControlFirmware;
                            win.ShowDialog();

                            // HW is filled from GetControlFW1Async and goes after "FW:" in the
                            // label.
                            string HW = "";
                            // The hardware type is cleared first, so a failed read cannot leave
                            // the previous controller's value in place.
                            AnandaHardwareType = "";
                            byte[] buffer = await myEbikeCommands2.GetControlHW1Async(progress, cancelTokenSource.Token);  //Read hardware Type
                            if (buffer != null)
                            {
                                // Everything except ASCII letters and digits is removed, so
                                // padding and separators disappear; e.g. "A1-2" becomes "A12".
                                AnandaHardwareType = Regex.Replace(Encoding.ASCII.GetString(buffer), "[^a-zA-Z0-9]", "");

                                // The firmware read is tried only if the hardware read returned
                                // data. If it returns null, HW stays empty and the label reads
                                // e.g. "FW: HW:A12".
                                buffer = await myEbikeCommands2.GetControlFW1Async(progress, cancelTokenSource.Token); //Read Control Ver
                                if (buffer != null)
                                    HW = Regex.Replace(Encoding.ASCII.GetString(buffer), "[^a-zA-Z0-9]", "");
                                OtherValues.ControlVersion = "FW:" + HW + " HW:" + AnandaHardwareType;

                            }
                            else
                                OtherValues.ControlVersion = "";
                            lblCurrentVersion.Content = OtherValues.ControlVersion;
                        }


                    }//------Display Flashing Mode
                    else if (UpdateIndex == 1)
                    {
                        // Display flashing passes the raw bytes to RunUpdateAnandaDisplay, and no
                        // version is read back afterwards.
                        byte[] arrData = File.ReadAllBytes(fileName);
                        BootLoader win = new BootLoader(FirmwareType.Display, false, fileName, arrData, thePortFunction);
                        win.bootloader = RunUpdateAnandaDisplay;
                        win.ShowDialog();
                    }
                }
            }

            // This runs on every path, including cancel and a missing file, so polling always
            // resumes.
            if (COM_timer != null)
            {
                IsTimer = true;
                COM_timer.IsEnabled = true;
            }

        }
        /// <summary>
        /// Reads and shows the current version of the part UpdateIndex selects, without flashing
        /// anything.
        /// </summary>
        async private void readCurrentVersion_Click(object sender, RoutedEventArgs e)
        {
            if (COM_timer != null)
            {
                IsTimer = false;
                COM_timer.IsEnabled = false;
            }

            // The finally block restarts the timer even if a device read throws. The empty catch
            // swallows the error, so the label may keep its old text.
            try
            {
                // There is no display version read; the value and the label are just cleared.
                if (UpdateIndex == 1)
                {
                    OtherValues.DisplayVersion = "";
                    lblCurrentVersion.Content = OtherValues.DisplayVersion;
                }
                    
                else if (UpdateIndex == 2) //Different for different bikes
                {
                    if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Bafang"))
                    {
                        byte[] buffer = await myEbikeCommands2.ReadBafangFVAsync(progress, cancelTokenSource.Token);
                        if (buffer != null)
                        {
                            // If the Bafang read returns null, ControlVersion is left as it was,
                            // unlike the Ananda branch, which clears it.
                            ControlFullName = Encoding.ASCII.GetString(buffer);

                            if (ControlFullName != "")
                            {
                                // The last four characters of the first dot-separated part go to
                                // lBControlName. For example, "AB1234.V05" shows "1234" and
                                // "FW:V05 HW:-".
                                string modeName = ControlFullName.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries)[0];
                                lBControlName.Content = modeName.Substring(modeName.Length - 4, 4);
                                OtherValues.ControlVersion = "FW:" + ControlFullName.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries)[1] + " HW:-";
                            }
                            else
                            {
                                OtherValues.ControlVersion = "";
                            }
                        }

                    }   //Annada System
                    else if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(CommunicationPortFunctions.PortTypes),"Ananda"))
                    {
                        string HW = "";
                        byte[] buffer = await myEbikeCommands2.GetControlHW1Async(progress, cancelTokenSource.Token);
                        if (buffer != null)
                        {
                            // This is the same hardware-then-firmware read as after an Ananda
                            // flash, but AnandaHardwareType is not cleared beforehand.
                            AnandaHardwareType = Regex.Replace(Encoding.ASCII.GetString(buffer), "[^a-zA-Z0-9]", "");

                            buffer = await myEbikeCommands2.GetControlFW1Async(progress, cancelTokenSource.Token);
                            if (buffer != null)
                                HW = Regex.Replace(Encoding.ASCII.GetString(buffer), "[^a-zA-Z0-9]", "");
                            OtherValues.ControlVersion = "FW:" + HW + " HW:" + AnandaHardwareType;
                        }
                        else
                            OtherValues.ControlVersion = "";
                    }
                    else
                    {
                        // Any other port type has no controller version read, so the value is
                        // cleared.
                        OtherValues.ControlVersion = "";
                    }
                    lblCurrentVersion.Content = OtherValues.ControlVersion;
                }

                else if (UpdateIndex == 3) //Battery Update
                {
                    // OtherValues.BatteryVersion, shown next, is what the label displays after
                    // this call.
                    bool bl = await GetFirmwareVersionList();   //Read Battery version
                    lblCurrentVersion.Content = OtherValues.BatteryVersion;
                }
            }
            catch { }
            finally
            {
                if (COM_timer != null)
                {
                    IsTimer = true;
                    COM_timer.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// The battery flashing callback given to BootLoader. It enables ProgressBar2, runs
        /// UpdateBatteryFirmware with progress2 and the shared token, then reports the result in a
        /// message box.
        /// </summary>
        async private Task<bool> btnUpdate_Click(byte[] buffer)
        {
            ProgressBar2.IsEnabled = true;
            bool isComplete = await UpdateBatteryFirmware(buffer, progress2, cancelTokenSource.Token);
            if (!isComplete)
            {
                // The failure text comes from Ot.Gtm with tag Tg.CE_Errors and key "UpdateError",
                // along with the English wording.
                System.Windows.MessageBox.Show(
                   Ot.Gtm(Tg.CE_Errors, "UpdateError", "Fail to Firmware Update"),
                    "Error",
                         MessageBoxButton.OK,
                             MessageBoxImage.Hand);
                // After a failure, progress2 is reset with 1 and an empty string.
                progress2.Reset(1, "");
            }
            else
            {
                System.Windows.MessageBox.Show("File Successfully Updated");
            }
            // The result is true whether or not the update succeeded, so the caller cannot tell
            // the outcome from the return value.
            return true;
        }
    }

}
