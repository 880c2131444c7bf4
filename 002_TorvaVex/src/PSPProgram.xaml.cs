/*
 * These MainWindow methods move the battery, controller and display into or out of PSP mode
 * through myEbikeCommands2, reporting each stage to progress before awaiting its command. The IN
 * methods and both Bafang methods return true only when every awaited call gave a non-null array
 * or a true flag. Every method catches any exception, logs it with Util.ErrorLogTxt, shows it in
 * an error box and returns false. The Bafang variants pair a battery command with the mode
 * command, which they call with cancelTokenSource.Token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TorvaVex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// OUT
        /// </summary>
        private async Task<bool> OutPSPModeAsync(ProgressHandler progress, CancellationToken cancelToken)
        {
            // Success here depends only on all three calls finishing without throwing; the
            // returned arrays are never checked, so a null reply still yields true.
            try
            {
                byte[] battery_data;
                byte[] Control_data;
                byte[] Display_data;
                // 发送OUT数据
                progress.Report("OUTBattery", null);
                // The calls run strictly in sequence (battery, then controller, then display), and
                // each progress.Report comes first so the UI names the stage in flight.
                battery_data = await myEbikeCommands2.BatteryOutPSPModeAsync(progress, cancelToken);
                progress.Report("OUTControl", null);
                Control_data = await myEbikeCommands2.ControlOutPSPModeAsync(progress, cancelToken);
                progress.Report("OUTDisplay", null);
                Display_data = await myEbikeCommands2.DisplayOutPSPModeAsync(progress, cancelToken);

                return true;
            }
            catch (Exception  ex)
            {
                // A throw from any stage lands here and the remaining stages are skipped.
                Util.ErrorLogTxt(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

        }

        /// <summary>
        /// IN
        /// </summary>
        private async Task<bool> InPSPModeAsync(ProgressHandler progress, CancellationToken cancelToken)
        {
            // Each flag records whether its component answered with non-null data; all three must
            // be set for a true result.
            bool battery_status = false;
            bool control_status = false;
            bool display_status = false;

            byte[] battery_data;
            byte[] Control_data;
            byte[] Display_data;
            try
            {
                progress.Report("InBattery", null);
                // 获取PSP电池序列号
                battery_data = await myEbikeCommands2.BatteryInPSPModeAsync(progress, cancelToken);
                // A null reply marks the battery as failed but does not stop the sequence, so the
                // controller and display are still queried.
                if (battery_data != null)
                {
                    battery_status = true;
                }
                progress.Report("InControl", null);
                // 获取PSP控制器序列号
                Control_data = await myEbikeCommands2.ControlInPSPModeAsync(progress, cancelToken);
                if (Control_data != null)
                {
                    control_status = true;
                }
                progress.Report("InDisplay", null);
                // 获取PSP显示屏序列号
                Display_data = await myEbikeCommands2.DisplayInPSPModeAsync(progress, cancelToken);
                if (Display_data != null)
                {
                    display_status = true;
                }

                // For example, if the battery and display reply but the controller returns null,
                // the result is false and no error box is shown.
                if (battery_status && control_status && display_status)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception  ex)
            {
                Util.ErrorLogTxt(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// "SET BAFANG PSP MODE"
        /// </summary>
        private async Task<bool> InBafangPSPModeAsync(ProgressHandler progress, CancellationToken cancelToken)
        {
            bool data_status = false;
            bool CommandMode_status = false;
            bool battery_status = false;

            byte[] battery_data;

            try
            {
                progress.Report("SETBafangPSPMode", null);
                // 进入PSP电池模式
               bool ss = await myEbikeCommands2.InPSPModeAsync(progress, cancelTokenSource.Token);
                if (ss) 
                {
                    CommandMode_status = true;
                    battery_status = true;
                }

                // The battery query runs even when entering the mode returned false, though the
                // overall result will then be false.
                battery_data = await myEbikeCommands2.BatteryInPSPModeAsync(progress, cancelToken);
                if (battery_data != null)
                {
                    data_status = true;
                }

                // True only when the mode command returned true and the battery returned non-null
                // data.
                if (data_status && CommandMode_status && battery_status)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception  ex)
            {
                Util.ErrorLogTxt(ex);

                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
        /// <summary>
        /// "OUT BAFANG PSP MODE"
        /// </summary>
        private async Task<bool> OutBafangPSPModeAsync(ProgressHandler progress, CancellationToken cancelToken)
        {
            bool battery_status = false;
            bool CommandMode_status = false;
            bool out_status = false;


            byte[] battery_data;
            try
            {
                progress.Report("OutBafangPSPMode", null);
                // 发送OUT数据
                battery_data = await myEbikeCommands2.BatteryOutPSPModeAsync(progress, cancelToken);
                if (battery_data != null)
                {
                    battery_status = true;
                }
                // As on entry, this call uses cancelTokenSource.Token, and its result alone sets
                // both CommandMode_status and out_status.
                bool ss = await myEbikeCommands2.OutPSPModeAsync(progress, cancelTokenSource.Token);
                if (ss) 
                { 
                    CommandMode_status = true;
                    out_status = true;
                }

                // Example: a null battery reply with a true mode exit still gives false, without
                // an error box.
                if (battery_status && CommandMode_status && out_status)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception  ex)
            {  Util.ErrorLogTxt(ex);

                // Only exceptions reach the error box; a plain false from a command returns
                // quietly.
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        

    }
}
