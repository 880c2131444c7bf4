/*
 * Two button-driven workflows run on the window, a connect/test run and a battery diagnosis, and
 * each pauses the COM_timer polling while it runs. The battery diagnosis reads a CMD16 response
 * and turns its fault bits into the CMD16Data text. It then awaits StartTest with progress4, and
 * on success copies the result labels into m_batteryDetail, renders and zips an XPS report, and
 * saves it. startTestFunction loads the test points for the ComboBoxLoad selection and creates a
 * vehicle record and a TestResult. It then runs each point through ExecuteTeststep in run order
 * and writes the results to the database. It also appends tip and suggestion text to the battery
 * labels.
 */
using TorvaVex.Functions;
using System;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TorvaVex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region method StartStopConnect

        /// <summary>
        /// Does no communication work itself; it yields once through a 1 ms delay and then
        /// completes with true.
        /// </summary>
        private async Task<bool> InitCommunication()
        {
            await Task.Delay(1);
            return true;
        }

        #endregion

        #region btnStartConnect1_Click

        /// <summary>
        /// Locks all three connect buttons and pauses the timer for the length of the run, then
        /// runs startTestFunction with progress5 and restores both afterwards.
        /// </summary>
        private async void btnStartConnect1_Click(object sender, RoutedEventArgs e)
        {
            #region RevertCommunicationStatus

            btnStartConnect1.IsEnabled = false;
            btnStartConnect2.IsEnabled = false;
            btnStartConnect3.IsEnabled = false;
            if (COM_timer != null)
            {
                // IsTimer is cleared as well as COM_timer.IsEnabled, so both flags show the paused
                // state while the run is in progress.
                IsTimer = false;
                COM_timer.IsEnabled = false;
            }

            SetStopState();
            #endregion

            #region InitCommunication
                       
            // Awaiting here returns control to the dispatcher once before the run starts, so
            // pending UI work such as the disabled buttons can be processed.
            await Task.Delay(1);

            #endregion
         
            if (progress5 != null)
            {
                // progress5 is reset and split with a count of 15 before the run, and only when it
                // exists; startTestFunction still receives it when it is null.
                progress5.Reset(1, "");
                progress5.SplitByCountPlusInit(15);
            }

            // The shared cancelTokenSource token is passed through, so cancelling that source
            // affects this run.
            var IsPassed = await startTestFunction(progress5, cancelTokenSource.Token);


            // Polling is resumed only after the awaited run has finished, which keeps timer ticks
            // out of the whole test sequence.
            if (COM_timer != null)
            {
                IsTimer = true;
                COM_timer.IsEnabled = true;
            }
            btnStartConnect1.IsEnabled = true;
            btnStartConnect2.IsEnabled = true;
            btnStartConnect3.IsEnabled = true;
            return;
        }
        #endregion

        #region OnProgress4

        /// <summary>
        /// Pushes a progress update onto the UI thread through btnStartConnect1's dispatcher. Each
        /// Invoke blocks the caller until the value is applied, and the inner Invoke already runs
        /// on the UI thread, where it executes directly.
        /// </summary>
        private void OnProgress4(ProgressArg obj)
        {
            // The (int) cast drops any fractional part of Percent before it is assigned to the
            // bar.
            btnStartConnect1.Dispatcher.Invoke((Action)(() => btnStartConnect1.Dispatcher.Invoke((Action)(() => ProgressBarValue.Value = (int)obj.Percent))));
            btnStartConnect1.Dispatcher.Invoke((Action)(() => btnStartConnect1.Dispatcher.Invoke((Action)(() => ProgressDescription.Text = obj.PercentDescription))));
        }

        #endregion

        #region btnBatteryDiagnosis_Click

        /// <summary>
        /// Runs one battery diagnosis: read CMD16, decode fault bits, run StartTest with progress4,
        /// then build and store the report. The finally block restores the timer on every exit,
        /// including the early returns.
        /// </summary>
        private async void btnBatteryDiagnosis_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string Message = string.Empty;
                if (COM_timer != null)
                {
                    IsTimer = false;
                    COM_timer.IsEnabled = false;
                }
                // The diagnosis image is swapped in and the report and info buttons are locked, so
                // no report can be saved or printed while the labels are being refilled.
                ImgBatteryDiagnosis.Visibility = Visibility.Visible;
                ImgBatteryStatus.Visibility = Visibility.Hidden;
                lblBatteryTips.Text = "";
                btnBatteryDiagnosis.IsEnabled = false;
                btnSaveBatteryReport.IsEnabled = false;
                btnPrintBatteryReport.IsEnabled = false;
                btnBatteryBindInfo.IsEnabled = false;
                btnBatteryBasic.IsEnabled = false;
                // While this flag is true, startTestFunction keeps running later steps after a
                // failed one. The no-communication message after StartTest is also skipped.
                IsCommunicationInDiagnosis = true;

            
                // Every result label is emptied because the report fields are later read back from
                // these same labels. Without this, values from a previous battery would be copied
                // into the new report.
                lblBatterySerial.Content = "";
                lblBatteryHW.Content = "";
                lblBatteryFW.Content = "";
                lblBatteryTemp.Content = "";
                lblBatterySOH.Content = "";
                lblRelativeSOC.Content = "";
                lblFCC.Content = "";
                lblRatingCap.Content = "";
                lblCycleCount.Content = "";
                lblMaxCellVolt.Content = "";
                lblMinCellVolt.Content = "";
                lblBMSStatus.Text = "";
                lblBatteryTips.Text = "";
                lblBatteryAdvices.Text = "";
                btnBatteryDiagnosis.IsEnabled = false;

                // A fresh BatteryDetail per run keeps report data from the previous battery out of
                // this one.
                m_batteryDetail = new BatteryDetail();

                // A null reply is treated as a communication failure. The handler then shows a
                // warning, restores the status image, re-enables only the diagnosis button and
                // returns.
                byte[] cmd = await myCommonCommands2.GetCMD16Async(progress, cancelTokenSource.Token);                
                if (cmd == null)
                {
                    MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "CommunicationError", "Please check if the communication tool is connected normally."), "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    ImgBatteryStatus.Visibility = Visibility.Visible;
                    ImgBatteryDiagnosis.Visibility = Visibility.Hidden;
                    btnBatteryDiagnosis.IsEnabled = true;
                    progress4.Reset(1, "");
                    return;
                }
                // The fault bytes are decoded only when HardwareType is non-empty; otherwise
                // CMD16Data is left untouched.
                if (HardwareType != "")
                {
                #region Diagnose Software And Hardware Errors
                    // The one-bit flags start at 0, meaning no fault. The two-bit status fields
                    // start at 1 and the reset count at 10, values the checks below do not flag. A
                    // reply too short to contain a byte therefore adds no fault text for it.
                    int ret_chg_ot_err = 0;
                    int ret_chg_ov_err = 0;
                    int ret_dhg_ot_err = 0;
                    int ret_dhg_uv_err = 0;
                    int ret_vol_err = 0;
                    int ret_cur_err = 0;
                    int ret_temp_err = 0;
                    int ret_chgmoserr = 0;
                    int ret_dhgmoserr = 0;
                    int ret_ovlogic_err = 0;
                    int ret_uvlogic_err = 0;
                    int ret_ololic_err = 0;
                    int ret_solic_err = 0;
                    int ret_ubic_err = 0;
                    int ret_mcu_err = 0;
                    int check_adc_err = 1;
                    int check_afe_err = 1;
                    int check_mos_chg_err = 1;
                    int check_mos_dhg_err = 1;
                    int fuse_err = 1;
                    int selftest_soft_reset_cnt = 10;
                    // Each flagged fault appends its name followed by "\r". For example, byte 6 =
                    // 0x05 sets bits 0 and 2 and yields "CHG_OT_Err\rDSG_OT_Err\r".
                    CMD16Data = "";

                    // Each guard checks that the indexed byte exists: cmd[6] is read only when
                    // Length is at least 7. All eight bits of byte 6 are single-fault flags.
                    if (cmd.Length > 6)
                    {
                         ret_chg_ot_err = cmd[6] & 0x01;
                         CMD16Data += ret_chg_ot_err == 1 ? "CHG_OT_Err\r" : "";
                         ret_chg_ov_err = (cmd[6] >> 1) & 0x01;
                         CMD16Data += ret_chg_ov_err == 1 ? "CHG_OV_Err\r" : "";
                         ret_dhg_ot_err = (cmd[6] >> 2) & 0x01;
                         CMD16Data += ret_dhg_ot_err == 1 ? "DSG_OT_Err\r" : "";
                         ret_dhg_uv_err = (cmd[6] >> 3) & 0x01;
                         CMD16Data += ret_dhg_uv_err == 1 ? "DSG_UV_Err\r" : "";
                         ret_vol_err = (cmd[6] >> 4) & 0x01;
                         CMD16Data += ret_vol_err == 1 ? "VoltSample_Err\r" : "";
                         ret_cur_err = (cmd[6] >> 5) & 0x01;
                         CMD16Data += ret_cur_err == 1 ? "CurSample_Err\r" : "";
                         ret_temp_err = (cmd[6] >> 6) & 0x01;
                         CMD16Data += ret_temp_err == 1 ? "TempSample_Err\r" : "";
                         ret_chgmoserr = (cmd[6] >> 7) & 0x01;
                         CMD16Data += ret_chgmoserr == 1 ? "MOSCHGErr\r" : "";
                    }
                    // Bits 0 to 6 of byte 7 are single-fault flags; bit 7 is not read.
                    if (cmd.Length > 7)
                    {
                         ret_dhgmoserr = cmd[7] & 0x01;
                         CMD16Data += ret_dhgmoserr == 1 ? "MOSDSGErr\r" : "";
                         ret_ovlogic_err = (cmd[7] >> 1) & 0x01;
                         CMD16Data += ret_ovlogic_err == 1 ? "OV_Logic_Err\r" : "";
                         ret_uvlogic_err = (cmd[7] >> 2) & 0x01;
                         CMD16Data += ret_uvlogic_err == 1 ? "UV_Logic_Err\r" : "";
                         ret_ololic_err = (cmd[7] >> 3) & 0x01;
                         CMD16Data += ret_ololic_err == 1 ? "OC_Logic_Err\r" : "";
                         ret_solic_err = (cmd[7] >> 4) & 0x01;
                         CMD16Data += ret_solic_err == 1 ? "SC_Logic_Err\r" : "";
                         ret_ubic_err = (cmd[7] >> 5) & 0x01;
                         CMD16Data += ret_ubic_err == 1 ? "IIC_Err\r" : "";
                         ret_mcu_err = (cmd[7] >> 6) & 0x01;
                         CMD16Data += ret_mcu_err == 1 ? "MCU_Err\r" : "";
                    }
                    // Byte 11 holds two-bit fields in bits 0-1 and 2-3, and only the value 2 is
                    // reported. For example, 0x09 gives 1 for the low field and 2 for the next
                    // field, so only "afe_check_status" is added.
                    if (cmd.Length > 11)
                    {
                         check_adc_err = cmd[11] & 0x03;
                         CMD16Data += check_adc_err == 2 ? "adc_check_status\r" : "";
                         check_afe_err = (cmd[11] >> 2) & 0x03;
                         CMD16Data += check_afe_err == 2 ? "afe_check_status\r" : "";
                    }
                    // Byte 13 holds three two-bit fields in bits 0-1, 2-3 and 4-5. As with byte
                    // 11, only a field value of 2 adds text.
                    if (cmd.Length > 13)
                    {
                        check_mos_chg_err = cmd[13] & 0x03;
                        CMD16Data += check_mos_chg_err == 2 ? "mos_chg_err\r" : "";
                         check_mos_dhg_err = (cmd[13] >> 2) & 0x03;
                         CMD16Data += check_mos_dhg_err == 2 ? "mos_dhg_err\r" : "";
                         fuse_err = (cmd[13] >> 4) & 0x03;
                         CMD16Data += fuse_err == 2 ? "fuse\r" : "";
                    }
                    // The whole of byte 15 is a count and is reported only above 10: 11 is
                    // flagged, 10 is not.
                    if (cmd.Length > 15)
                    {
                         selftest_soft_reset_cnt = cmd[15];
                         CMD16Data += selftest_soft_reset_cnt > 10 ? "selftest_soft_reset_cnt\r" : "";
                    }

                    #endregion
                }

                // progress4 is reset and split with a count of 33 before StartTest, but only when
                // it is non-null.
                if (progress4 != null)
                {
                    progress4.Reset(1, "");
                    progress4.SplitByCountPlusInit(33);
                }

                bool IsPassed = await StartTest(progress4, cancelTokenSource.Token);
                // The warning path needs both a failed StartTest and a cleared diagnosis flag.
                // Since the flag was set true above, a failed result otherwise falls through to
                // building the report.
                if (!IsPassed && !IsCommunicationInDiagnosis)
                {
                    MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "NoCommunication", "No communication, please check if the battery is connected."), "Warning",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    ImgBatteryStatus.Visibility = Visibility.Visible;
                    ImgBatteryDiagnosis.Visibility = Visibility.Hidden;
                    btnBatteryDiagnosis.IsEnabled = true;
                    progress4.Reset(1, "");
                    return;
                }
                else
                {

               
                // Report fields come from the label contents left after StartTest. Any label that
                // was not refilled is stored as the empty string set at the start.
                ImgBatteryDiagnosis.Visibility = Visibility.Hidden;
                ImgBatteryStatus.Visibility = Visibility.Visible;
                btnSaveBatteryReport.IsEnabled = true;
                btnPrintBatteryReport.IsEnabled = true;
                btnBatteryDiagnosis.IsEnabled = true;
                btnBatteryBindInfo.IsEnabled = true;
                btnBatteryBasic.IsEnabled = true;
                m_batteryDetail.UserName = UserManager.currentPermission.Account;
                m_batteryDetail.ReportTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                m_batteryDetail.SN = lblBatterySerial.Content.ToString();
                m_batteryDetail.FirmwareVersion = lblBatteryFW.Content.ToString();
                m_batteryDetail.HardwareVersion = lblBatteryHW.Content.ToString();
                m_batteryDetail.MaxCellVoltage = lblMaxCellVolt.Content.ToString();
                m_batteryDetail.MinCellVoltage = lblMinCellVolt.Content.ToString();
                m_batteryDetail.Temperature = lblBatteryTemp.Content.ToString();
                m_batteryDetail.RelativeSOC = lblRelativeSOC.Content.ToString();
                m_batteryDetail.BatterySOH = lblBatterySOH.Content.ToString();
                m_batteryDetail.FullCapacity = lblFCC.Content.ToString();
                m_batteryDetail.RatingCapacity = lblRatingCap.Content.ToString();
                m_batteryDetail.CycleCount = lblCycleCount.Content.ToString();
                // Removing "\r\n" pairs joins a multi-line BMS status into one line for the
                // report.
                m_batteryDetail.BMSStatus = lblBMSStatus.Text.Replace("\r\n", "");
                // An empty CAN warning text is stored as "OK".
                m_batteryDetail.CANBatteryWarning = lCANWarning.Text == "" ? "OK" : lCANWarning.Text;
                // Loads the BatteryFlowDocument resource and renders it with m_batteryDetail; the
                // result is kept in batterydoc.
                batterydoc = PrintPreviewWindow.LoadDocumentAndRender("/TorvaVex;component/BatteryFlowDocument.xaml", m_batteryDetail);
                await Task.Delay(10);

                // The rendered document is serialized to XPS bytes and zipped before saving. The
                // SN is passed in two argument positions, and the pass flag is read from m_Result,
                // the field that startTestFunction assigns.
                var XPSData = TestFunction.SaveXPSData(batterydoc).ToArray();
                string SerialNumber = lblBatterySerial.Content.ToString();
                if (!ReportManager.SaveReport(ZipUnzip.GetZipedBytes(XPSData), m_batteryDetail.SN, DateTime.Now, "", m_batteryDetail.SN, "", UserManager.currentPermission.Account, m_Result.TestPassed, out Message))
                {
                    // A failed save is only reported. The report buttons stay enabled and the
                    // handler still finishes normally.
                    System.Windows.MessageBox.Show(string.Format("Could not save report to database: {0}", Message), "", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                progress4.FullReset("");
                await Task.Delay(10);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and shown, and the save, print and info buttons are
                // locked so a partly filled m_batteryDetail is not offered for output.
                Util.ErrorLogTxt(ex);
                MessageBox.Show(string.Format("Fail to diagnosis: {0}", ex.Message), "", MessageBoxButton.OK, MessageBoxImage.Error);
                ImgBatteryStatus.Visibility = Visibility.Visible;
                ImgBatteryDiagnosis.Visibility = Visibility.Hidden;
                btnBatteryDiagnosis.IsEnabled = true;
                btnSaveBatteryReport.IsEnabled = false;
                btnPrintBatteryReport.IsEnabled = false;
                btnBatteryBindInfo.IsEnabled = false;
                btnBatteryBasic.IsEnabled = false;
                progress4.Reset(1, "");
            }
            finally
            {
                // Runs after success, early return or exception alike, so polling is never left
                // paused by this handler.
                if (COM_timer != null)
                {
                    IsTimer = true;
                    COM_timer.IsEnabled = true;
                }
            }
        }

        #endregion

        #region startTestFunction

        /// <summary>
        /// Runs one complete test course and returns false, after showing a message, when loading,
        /// vehicle creation, result setup, reset, state saving or the database write fails. It
        /// returns true once results are written and saved.
        /// </summary>
        public async Task<bool> startTestFunction(ProgressHandler progress, CancellationToken cancelToken)
        {
            string Message = string.Empty;
            int NumberOfErrors = 0;

            m_TestInfo = new TestInfo();

            m_TestCourse = new TestCourse();

            // Test points are loaded by the name currently shown in ComboBoxLoad.
            if (!m_TestCourse.ReadTestPointValuesFromDatabase(ComboBoxLoad.Text, out Message))
            {
                MessageBox.Show(Message, "ERROR load Test Point", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            #region Get Run Table

            int TestRunOrderNumbersListIndex = 0;
            int[] TestRunOrderNumbersList = new int[m_TestCourse.TheTestPointList.Count];
            // Collects each point's TestRunOrderNumber in Values enumeration order. The loops
            // below use only the first and last entries as range bounds. With no points the array
            // is empty, and indexing it at Length - 1 throws.
            foreach (TestCourse.TestPointClass TestPointItem in m_TestCourse.TheTestPointList.Values) TestRunOrderNumbersList[TestRunOrderNumbersListIndex++] = TestPointItem.TestRunOrderNumber;

            #endregion

            m_Result = new TestResult(m_TestCourse);

            int TestID = 1;
            int VehiclesID = 0;

            // A new vehicle ID is obtained and then registered on m_Result under the fixed TestID
            // of 1.
            if (!TestFunction.GetNewVehiclesID(out VehiclesID, out Message))
            {
                MessageBox.Show(Message, "ERROR AddVehicles", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            m_TestInfo.VehiclesID = VehiclesID;

            if (!m_Result.AddVehicles(TestID, m_TestInfo.VehiclesID, out Message))
            {
                MessageBox.Show(Message, "ERROR AddVehicles", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (!m_Result.Initialize(out Message))
            {
                MessageBox.Show(Message, "ERROR Initialize", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // update personell and date/time
            m_Result.Account = UserManager.currentPermission.Account;
            m_Result.SetTestStartDate(DateTime.Now);
     
            // Clear Test Results
            for (int i = 1; i <= TestRunOrderNumbersList[TestRunOrderNumbersList.Length - 1]; i++)
            {
                TestCourse.TestPointClass tp = m_TestCourse.TheTestPointList[i];
                if (!m_Result.ResetTestPointResults(tp, out Message))
                {
                    MessageBox.Show(string.Format("Test step '{0}': Could not reset test point result: {1}", tp.TestPointName, Message), "", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }

            TestResult.TestStates TestState = TestResult.TestStates.TestFailed;
            bool TestsPassed = false;
            // Runs the points whose keys lie between the first and last run order numbers, looking
            // each one up by its integer key.
            for (int i = TestRunOrderNumbersList[0]; i <= TestRunOrderNumbersList[TestRunOrderNumbersList.Length - 1]; i++)
            {
                #region Run Tests in a Loop until Stop-Event
                TestCourse.TestPointClass tp = m_TestCourse.TheTestPointList[i];
                // A point whose reset fails is marked TestNotDone and skipped; continue also
                // bypasses SetTestState for it.
                if (!m_Result.ResetTestPointResults(tp, out Message))
                {
                    TestState = TestResult.TestStates.TestNotDone;
                    continue;
                }
                TestsPassed = await ExecuteTeststep(tp, progress, cancelToken);
                if (TestsPassed)
                    TestState = TestResult.TestStates.TestOK;
                else
                {
                    NumberOfErrors += 1;
                    TestState = TestResult.TestStates.TestFailed;

                    // Outside diagnosis mode, the first failed step ends the run at once, before
                    // its state or any results are written.
                    if(!IsCommunicationInDiagnosis)
                    {
                        return false;
                    }
                }

                if (!m_Result.SetTestState(tp, TestID, TestState, out Message))
                {
                    MessageBox.Show(string.Format("Could not set test state: {0}", Message), "", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }                  
                
                #endregion
            }

            // TestPassed is 1 only when no step failed; for example, two failures give 0.
            m_Result.TestPassed = (byte)(NumberOfErrors > 0 ? 0 : 1);
            // Save Result
            if (m_TestInfo.VehiclesID > 0)
            {
                m_Result.SetTestEndDate(DateTime.Now);
                if (!m_Result.WriteTestResultsIntoDatabase(out Message))
                {
                    MessageBox.Show("ERROR while writing test result to data base.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            else
            {
                MessageBox.Show(string.Format("Test cannot be written to data base, VehiclesID is invalid: {0}", m_TestInfo.VehiclesID), "", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            #region Print battery errors and suggestions

            if (NumberOfErrors > 0)
            {
                // With errors, "NO ERRORS" is still appended when SuggestionID is below
                // SuggestionCount - 2. For example, a count of 5 and an ID of 2 gives 2 < 3, so
                // the text is added. Both branches disable the diagnosis button.
                if (m_batteryDetail.SuggestionID < m_batteryDetail.SuggestionCount - 2) lblBatteryTips.AppendText("NO ERRORS");
                btnBatteryDiagnosis.IsEnabled = false;
            }
            else
            {
                lblBatteryTips.AppendText("NO ERRORS");
                btnBatteryDiagnosis.IsEnabled = false;
            }

            #endregion

            // The current suggestion text from m_batteryDetail is appended to the advice box
            // whether or not any step failed.
            lblBatteryAdvices.AppendText(m_batteryDetail.Suggestion);

            // Stores the result under the vehicle ID and serial number. The method then reports
            // true regardless of whether any step failed.
            m_Result.Save(m_TestInfo.VehiclesID, m_TestInfo.SerialNumber);
            return true;
        }

        #endregion

    }
}
