/*
 * Writes the riding mode picked by three checkboxes to the e-bike, or flashes the firmware for
 * that mode. The button handler first pauses the COM polling timer. For the Ananda port type it
 * then sends a six-byte debug-info packet whose fifth byte holds the mode. For other port types it
 * opens a BootLoader dialog and gives it one of the three mode bootloader methods as its callback.
 * Each bootloader runs its whole command sequence up to three times and streams the image through
 * SendRedRecAsync, which needs an OK reply after every block. A finally block turns the timer back
 * on.
 */
using GMap.NET;
using GMap.NET.MapProviders;
using GMap.NET.WindowsPresentation;
using NLog;
using TorvaVex.Functions;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using static TorvaVex.Functions.CommunicationPortFunctions;
using DBLib;
using System.Timers;
using System.Drawing.Printing;
using System.Windows.Media.Effects;

namespace TorvaVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs on the UI thread, so the timer is switched off before any port traffic and only
        /// switched back on in the finally block. That keeps polling from interleaving with the
        /// setting or flash exchange on the same port.
        /// </summary>
        private async void btnWriteRiding_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            byte[] bytes = null;
            bool IsUcsTypeChange = false;

            if (COM_timer != null)
            {
                IsTimer = false;
                COM_timer.IsEnabled = false;          // Disable the timer here !! When using DBLib to send data, dont stop the timer, else the timer will block the flow
            }

            try
            {
                // The port type is found by parsing the enum member named "Ananda" from text and
                // comparing it with the current port type. Only that type takes the short
                // debug-info path; every other type goes through the bootloader dialog.
                if (thePortFunction.PortType == (CommunicationPortFunctions.PortTypes)Enum.Parse(typeof(CommunicationPortFunctions.PortTypes), "Ananda"))
                {
                    if (progress6 != null)
                    {
                        // Sets the progress handler up with two steps, which matches the two
                        // Report calls below.
                        progress6.Reset(1, "");
                        progress6.SplitByCountPlusInit(2);
                    }
                    progress6.Report("RidingSetting", null);
                    await Task.Delay(10);                                    //Wait until the timer task is done

                    // Six zeroed bytes, of which only index 4 is set: 1 for Control, 2 for
                    // Standard, 3 for Dynamic. It stays 0 when no box is checked.
                    byte[] buff = new byte[6];
                    if ((bool)cbxControl.IsChecked)
                        buff[4] = 1;
                    else if ((bool)cbxStandard.IsChecked)
                        buff[4] = 2;
                    else if ((bool)cbxDynamic.IsChecked)
                        buff[4] = 3;

                    
                    progress6.Report("RidingSetting", null);
                    // A null reply or a first byte other than OK leaves IsUcsTypeChange false.
                    // That case shows the failure message instead of fully resetting the progress.
                    bytes = await myEbikeCommands2.SetDebugInfoAsync(buff, progress6, cancelTokenSource.Token);
                    if (bytes != null)
                        if (bytes[0] == (int)EbikeCommands.CommCommand.OK)
                            IsUcsTypeChange = true;

                    if (!IsUcsTypeChange)
                    {
                        System.Windows.MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "RidingSettingsFail", "Riding Settings Fail!"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        progress6.Reset(1, "");
                    }
                    else
                        progress6.FullReset("");
                }
                else
                {
                    FirmwareType firmType;

                    // The checkboxes are tested in order Control, Standard, then Dynamic. Dynamic
                    // is the fallback when neither of the first two is checked, unlike the Ananda
                    // path, which then sends 0.
                    if ((bool)cbxControl.IsChecked)
                        firmType = FirmwareType.ControlMode;
                    else if ((bool)cbxStandard.IsChecked)
                        firmType = FirmwareType.StandardMode;
                    else
                        firmType = FirmwareType.DynamicMode;

                    if (ControlFullName == "")
                        throw new Exception("Can not read Control name!");

                    // Only the text before the first dot of the control name picks the firmware.
                    // For example, "XY12.3" looks up "XY12".
                    var firm = Firmware.Firmware.GetFirmwareData(firmType, ControlFullName.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries)[0]); // Get the Bootloader code and the array of Bootloader tho use
                    bootLdrcl = new BootLoader(firmType, true, firm.ProgFileName, firm.ProgrammerFileAsbyteArray, thePortFunction);   // Control Ebike

                    // The delegate chosen here must match firmType, because each bootloader speaks
                    // a different command set to the device.
                    if (firmType == FirmwareType.ControlMode)
                        bootLdrcl.bootloader = ControlModeBootloader;                  // Call the bootlader
                    else if (firmType == FirmwareType.StandardMode)
                        bootLdrcl.bootloader = StandardModeBootloader;                  // Call the bootlader
                    else
                        bootLdrcl.bootloader = DynamicModeBootloader;                  // Call the bootlader

                    // ShowDialog is modal. The finally block, and so the timer restart, waits
                    // until the dialog is closed.
                    bootLdrcl.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Any failure in either path, including the missing control name, ends up here. It
                // is logged, shown to the user, and progress6 is reset to its one-step state.
                Util.ErrorLogTxt(ex);
                System.Windows.MessageBox.Show(ex.Message, "Error Riding Settings", MessageBoxButton.OK, MessageBoxImage.Hand);
                progress6.Reset(1, "");
            }
            finally
            {
                if (COM_timer != null)
                {
                    IsTimer = true;
                    COM_timer.IsEnabled = true;
                }
            }
        }

        #region Update Firmware method

        /// <summary>
        /// Returns true once the database file has been streamed. It returns false at once on a
        /// user cancel, or after three failed attempts. Only the third failure reports an error
        /// through progress; earlier failures are just logged and retried.
        /// </summary>
        private async Task<bool> DynamicModeBootloader(ProgressHandler progress, CancellationToken cancelToken, byte[] buffToProgram)
        {
            for (int attempt = 0; attempt <= 2; attempt++)
            {
                try
                {                                                                               // Errors return a null array 
                    byte[] sendProg = null;
                    byte[] data;

                    // 1.Quit if there is some back ground reading!!!!data from the COM port !!!
                    data = await thePortFunction.SendUntilAnswerAsync(PollingCommand.QuitPolling, DataDrivenCommands.MaxRespSizeRedCapable, cancelToken, true);
                    // The reply's first byte must be OK before the download command is sent. A
                    // null reply counts as a failure.
                    if (data == null || data[0] != (int)EbikeCommands.CommCommand.OK)                                           //Quit PollingCommand 
                    {
                        progress.Report("ERROR", new ProgressArg("Communication Error with Ebike"));
                        throw new Exception("Error Communication Programm Start");
                    }

                    //3. Download DB file
                    sendProg = new byte[] { 0, 0, 0, 0 };
                    // The start address is packed big-endian into bytes 1 to 3, and byte 0 stays
                    // 0. For example, 0x012345 gives { 0x00, 0x01, 0x23, 0x45 }.
                    sendProg[1] = (byte)((bootLdrcl.DlCodeAddresStart >> 16) & 0xFF);
                    sendProg[2] = (byte)((bootLdrcl.DlCodeAddresStart >> 8) & 0xFF);
                    sendProg[3] = (byte)((bootLdrcl.DlCodeAddresStart) & 0xFF);

                    data = FirmwareUpdate.MakeCrt5ProgrammingCommand(FirmwareUpdate.commExt7.DownLoadDBfileCmd, sendProg);
                    thePortFunction.SendData(data);
                    data = await thePortFunction.ReceiveAsync(DataDrivenCommands.MaxRespSizeRedCapable, cancelToken);
                    // This command is acknowledged by echoing the command byte itself as the first
                    // reply byte, not by OK as in the other two modes.
                    if (data == null || data[0] != (byte)FirmwareUpdate.commExt7.DownLoadDBfileCmd)
                    {
                        progress.Report("ERROR", new ProgressArg("Communication Error with Ebike"));
                        throw new Exception("Error Communication Programm Start");
                    }

                    GC.Collect();

                    // 4a. Wait until Eebike is read for getting the DB File
                    // 4b. Send the DB program using   thePortFunction.SendUntilDes(array) sends within the LoopAlgo and wait for a Port.Read()
                    // 5. Return when prog is done
                    byte[] answer = await SendRedRecAsync(DataDrivenCommands.EndOfProgAC_And500C, buffToProgram, progress, cancelToken);
                    // The reply from the block transfer is not checked here. Success rests on
                    // SendRedRecAsync not having thrown.
                    return true;

                }
                catch (OperationCanceledException ex)
                {
                    Util.ErrorLogTxt(ex);

                    // A cancelled token ends the retry loop with false. A timeout-style cancel
                    // without the token set falls through to the next attempt.
                    if (cancelToken.IsCancellationRequested)
                    {
                        return false;  // User canceled
                    }
                    else if (attempt == 2)
                    {
                        progress.Report("ERROR", new ProgressArg("Timeout Exception - FLASH prog stopped!"));
                    }
                }
                catch (Exception ex)
                {
                    Util.ErrorLogTxt(ex);

                    if (cancelToken.IsCancellationRequested)
                    {
                        return false;  // User canceled
                    }
                    else if (attempt == 2)
                    {
                        progress.Report("ERROR", new ProgressArg(ex.Message));
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Has the same three-attempt shape as DynamicModeBootloader. It sends the image in
        /// 128-byte blocks and then a second transfer for the main application.
        /// </summary>
        private async Task<bool> ControlModeBootloader(ProgressHandler progress, CancellationToken cancelToken, byte[] buffToProgram)
        {
            for (int attempt = 0; attempt <= 2; attempt++)
            {
                try
                {
                    byte[] data;
                    byte[] sendProg = null;

                    // 1.Quit if there is some back ground reading!!!!data from the COM port !!!
                    data = await thePortFunction.SendUntilAnswerAsync(PollingCommand.QuitPolling, DataDrivenCommands.MaxRespSizeRedCapable, cancelToken, true);
                    // Stops background polling on the device before any programming command.
                    if (data == null || data[0] != (int)EbikeCommands.CommCommand.OK)
                    {                                          //Quit PollingCommand 
                        progress.Report("ERROR", new ProgressArg("Communication Error with Ebike"));
                        throw new Exception("Error Communication Quit Polling");
                    }
                    /// Download bootloader part 
                    //3. Send the 128 byte programmer N times untill file is '0xFF then send a search blank command 
                    //1st program block is start at 0x0400  and endat 0x0480
                    sendProg = new byte[] { 0, 0, 0, 0 };
                    // The address is packed the same way as in DynamicModeBootloader.
                    sendProg[1] = (byte)((bootLdrcl.DlCodeAddresStart >> 16) & 0xFF);
                    sendProg[2] = (byte)((bootLdrcl.DlCodeAddresStart >> 8) & 0xFF);
                    sendProg[3] = (byte)((bootLdrcl.DlCodeAddresStart) & 0xFF);
                    data = FirmwareUpdate.MakeCrt5ProgrammingCommand(FirmwareUpdate.commExt6C.DownloadNcodeCmd, sendProg);
                    thePortFunction.SendData(data);
                    data = await thePortFunction.ReceiveAsync(DataDrivenCommands.MaxRespSizeRedCapable, cancelToken);
                    // The acknowledgement must be exactly one byte long and equal OK. A longer
                    // reply fails even if it starts with OK.
                    if (data == null || data.Length != 1 || data[0] != (int)EbikeCommands.CommCommand.OK)
                    {
                        progress.Report("ERROR", new ProgressArg("Communication Error with Ebike"));
                        throw new Exception("Error Communication Programm Start");
                    }
                    /////////// Progran update step, send the 128 bytes file to update
                    byte[] answer = await SendRedRecAsync(128, buffToProgram, progress, cancelToken);

                    // 4. Update the Main prog
                    data = FirmwareUpdate.MakeCrt5ProgrammingCommand(FirmwareUpdate.commExt6C.DownLoadCarelevoAppl);
                    // After the application command, the data streamed is the last reply returned
                    // by the 128-byte transfer, sent in blocks of EndOfProgAC_And500C bytes.
                    thePortFunction.SendData(data);
                    answer = await SendRedRecAsync(DataDrivenCommands.EndOfProgAC_And500C, answer, progress, cancelToken);

                    return true;
                }
                catch (OperationCanceledException ex)
                {
                    Util.ErrorLogTxt(ex);

                    if (cancelToken.IsCancellationRequested)
                    {
                        return false;  // User canceled
                    }
                    else if (attempt == 2)
                    {
                        progress.Report("ERROR", new ProgressArg("Timeout Exception - FLASH prog stopped!"));
                    }
                }
                catch (Exception ex)
                {
                    Util.ErrorLogTxt(ex);

                    if (cancelToken.IsCancellationRequested)
                    {
                        return false;  // User canceled
                    }
                    else if (attempt == 2)
                    {
                        progress.Report("ERROR", new ProgressArg(ex.Message));
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the other two modes, this one sends no quit-polling command first, and it builds
        /// its start command by hand rather than through MakeCrt5ProgrammingCommand.
        /// </summary>
        private async Task<bool> StandardModeBootloader(ProgressHandler progress, CancellationToken cancelToken, byte[] buffToProgram)
        {

            for (int attempt = 0; attempt <= 2; attempt++)
            {
                try
                {
                    byte[] data;
                    byte[] sendProg = null;

                    /// Download bootloader part 
                    //3. Send the 128 byte programmer N times untill file is '0xFF then send a search blank command 
                    //1st program block is start at 0x0400  and endat 0x0480
                    sendProg = new byte[] { (byte)FirmwareUpdate.commExt6CR.DownloadNcodeCmd, 0x04, 0x00, 0x00 };
                    // Four raw bytes: the command code, then the fixed address 0x04 0x00 0x00
                    // instead of DlCodeAddresStart.
                    thePortFunction.SendData(sendProg);
                    data = await thePortFunction.ReceiveAsync(DataDrivenCommands.MaxRespSizeRedCapable, cancelToken);                            //Wait for a respons ACK
                    // As in control mode, only a single-byte OK reply is accepted.
                    if (data == null || data.Length != 1 || data[0] != (int)EbikeCommands.CommCommand.OK)
                    {
                        progress.Report("ERROR", new ProgressArg("Communication Error with Ebike"));
                        throw new Exception("Error Communication Programm Start");
                    }

                    /////////// Progran update step, send the 128 bytes file to update
                    byte[] answer = await SendRedRecAsync(128, buffToProgram, progress, cancelToken);

                    // 4. Update the Main prog
                    data = FirmwareUpdate.MakeCrt5ProgrammingCommand(FirmwareUpdate.commExt6CR.DownLoadCarelevoAppl);
                    // The follow-up transfer streams the last block reply, as in control mode.
                    thePortFunction.SendData(data);
                    answer = await SendRedRecAsync(DataDrivenCommands.EndOfProgAC_And500C, answer, progress, cancelToken);

                    return true;
                }
                catch (OperationCanceledException ex)
                {
                    Util.ErrorLogTxt(ex);

                    // On cancel or on a third failure the result is false. Only the third failure
                    // reports through progress.
                    if (cancelToken.IsCancellationRequested)
                    {
                        return false;  // User canceled
                    }
                    else if (attempt == 2)
                    {
                        progress.Report("ERROR", new ProgressArg("Timeout Exception - FLASH prog stopped!"));
                    }
                }
                catch (Exception ex)
                {
                    Util.ErrorLogTxt(ex);

                    if (cancelToken.IsCancellationRequested)
                    {
                        return false;  // User canceled
                    }
                    else if (attempt == 2)
                    {
                        progress.Report("ERROR", new ProgressArg(ex.Message));
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends data in blocks of blockSize bytes (the last one may be shorter) and waits after
        /// each block for the e-bike's answer, which must start with OK. Returns the last answer;
        /// a missing or refused answer throws, so the caller's attempt starts over.
        /// </summary>
        private async Task<byte[]> SendRedRecAsync(int blockSize, byte[] data, ProgressHandler progress, CancellationToken cancelToken)
        {
            byte[] answer = null;
            // Ceiling division. For example, 300 bytes in 128-byte blocks gives (300 + 127) / 128
            // = 3 blocks of 128, 128 and 44 bytes. Empty data gives 0 blocks, so the loop never
            // runs and null is returned.
            int blocks = (data.Length + blockSize - 1) / blockSize;
            progress.SplitByCountPlusInit(blocks);
            for (int offset = 0; offset < data.Length; offset += blockSize)
            {
                // Cancellation is checked before each block, so a cancel takes effect between
                // blocks rather than only at the port read.
                cancelToken.ThrowIfCancellationRequested();
                // Take returns fewer bytes at the end of the array, which makes the last block
                // short without any extra bounds check.
                thePortFunction.SendData(data.Skip(offset).Take(blockSize).ToArray());
                answer = await thePortFunction.ReceiveAsync(DataDrivenCommands.MaxRespSizeRedCapable, cancelToken);
                // Only the first reply byte is checked. Any other content of the answer is passed
                // back through the return value.
                if (answer == null || answer[0] != (int)EbikeCommands.CommCommand.OK)
                    throw new Exception("No answer to block at " + offset);
                // One report per block, matching the step count set by SplitByCountPlusInit above.
                progress.Report("Programming");
            }
            return answer;
        }

        /// <summary>
        /// The flash steps of the three riding modes, started by ControlModeBootloader,
        /// StandardModeBootloader and DynamicModeBootloader(byte[]): the image is the chosen file
        /// when path is given, else buffer (from the firmware store).
        /// </summary>
        private Task<bool> henshintolol_CONTROL(string path, byte[] buffer = null)
        {
            // The method is not async, so a failing File.ReadAllBytes throws straight to the
            // caller before any port traffic starts. If both path and buffer are null, each
            // attempt fails when the block transfer reads the image length.
            return ControlModeBootloader(progress5, cancelTokenSource.Token, path != null ? File.ReadAllBytes(path) : buffer);
        }

        private Task<bool> henshintolol_DISPLAY(string path, byte[] buffer = null)
        {
            // Uses progress5 and the shared cancellation token, the same as the control variant.
            return StandardModeBootloader(progress5, cancelTokenSource.Token, path != null ? File.ReadAllBytes(path) : buffer);
        }

        private Task<bool> henshintolol_MOTOR(string path, byte[] buffer = null)
        {
            // This variant reports through progress4, while the other two use progress5.
            return DynamicModeBootloader(progress4, cancelTokenSource.Token, path != null ? File.ReadAllBytes(path) : buffer);
        }

        #endregion

    }
}
