/*
 * Holds a demo slide animation and a quick diagnosis run for the main window. The diagnosis loads
 * test points and creates a vehicle record, then reads control and battery status from the bike
 * through async device commands and writes its findings into labels. Those label texts then drive
 * the pass/fail decision, the stored extended results and the printed report, so the labels serve
 * as the state shared between steps. Results go into the database, and a rendered flow document is
 * saved as zipped XPS bytes. Every failure shows a message box and returns false.
 */
namespace TorvaVex {
    using System;
    using System.Drawing;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Threading;
    using GMap.NET;
    using GMap.NET.MapProviders;
    using GMap.NET.WindowsPresentation;
    using NLog;
    using NLog.Layouts;
    using DBLib;
    using TorvaVex.Functions;
    using MessageBox = System.Windows.MessageBox;
    using PdfSharp.Xps;
    using Newtonsoft.Json;

    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window {

        #region demo animation

        /// <summary>
        /// Slides ImgDiagnosis to the right. The animation has no From, so X starts at its current
        /// base value, 0 for a fresh transform, and reaches 600 over the 4-second Duration.
        /// </summary>
        private async void ToDemoAnimationAsync() {
            TranslateTransform translateTransform = new TranslateTransform();
            DoubleAnimation doubleAnimation = new DoubleAnimation();
            doubleAnimation.Duration = TimeSpan.FromSeconds(4);
            this.ImgDiagnosis.RenderTransform = translateTransform;
            translateTransform.Y = 0;
            doubleAnimation.To = 600;
            translateTransform.BeginAnimation(TranslateTransform.XProperty, doubleAnimation);
            // The wait matches the 4-second Duration, so the second BeginAnimation call comes
            // after the slide has finished.
            await Task.Delay(4000);        //回傳 Task，表示經過時間
            doubleAnimation.BeginTime = null;
            // In WPF, applying an animation whose BeginTime is null removes the running animation
            // and holds the property at its current value, so the image stays where the slide left
            // it.
            translateTransform.BeginAnimation(TranslateTransform.XProperty, doubleAnimation);
        }

        #endregion

        #region Quick Diagnosis Workflow Test
        /// <summary>
        /// Runs the whole quick diagnosis and returns true only after the report is stored.
        /// progress may be null, and token is passed only to the two device reads. The AppendText
        /// calls add to the existing label text, and the checks compare whole texts to "OK", so the
        /// error labels must be empty before the call.
        /// </summary>
        private async Task<bool> API_TestPointQuickDiagnosis2_IMM(ProgressHandler progress, CancellationToken token) {
            m_PSPDetail = new PSPDetail();
            if (progress != null) {
                progress.Reset(1, "");
                // The method later calls Report three times, matching this split count of 3.
                progress.SplitByCountPlusInit(3);
            }
            string errorstring = string.Empty;
            m_TestInfo = new TestInfo();
            m_TestCourse = new TorvaVex.Functions.TestCourse();
            // Test point definitions for "Vehicles" must load first, because m_Result and the
            // point lookup below are built from m_TestCourse.
            if (m_TestCourse.ReadTestPointValuesFromDatabase("Vehicles", out errorstring) == false) {
                MessageBox.Show(errorstring, "ERROR load Test Point", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (progress != null)
                progress.Report("QuickDiagnosis2");//Calling Data Center...

            await Task.Delay(1000);
            //Result Record
            m_Result = new TorvaVex.Functions.TestResult(m_TestCourse);
            // MID is passed to AddVehicles, AddExtendedResult and SetTestState, so every result
            // row in this run uses the same value, 1.
            const int MID = 1;
            //Get frame number
            int vehiclesID = 0;
            // The order matters: a new vehicles ID is obtained, registered with AddVehicles, and
            // only then is m_Result initialised. Any failing step stops the run.
            if (TestFunction.GetNewVehiclesID(out vehiclesID, out errorstring) == false) {
                MessageBox.Show(errorstring, "ERROR AddVehicles", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            m_TestInfo.VehiclesID = vehiclesID;
            if (m_Result.AddVehicles(MID, m_TestInfo.VehiclesID, out errorstring) == false) {
                MessageBox.Show(errorstring, "ERROR AddVehicles", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (m_Result.Initialize(out errorstring) == false) {
                MessageBox.Show(errorstring, "ERROR Initialize", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            m_Result.Account = UserManager.currentPermission.Account;
            m_Result.SetTestStartDate(DateTime.Now);

            //Step2 : Diagnose
            const int COMMS_TID = 1;
            {
                // Takes the entry at index 1 of TheTestPointList. Its results are reset before
                // anything is recorded for it.
                TestCourse.TestPointClass thisTestPoint = m_TestCourse.TheTestPointList[COMMS_TID];
                if (m_Result.ResetTestPointResults(thisTestPoint, out errorstring) == false) {
                    MessageBox.Show(string.Format("Test step '{0}': Could not reset test point result: {1}", thisTestPoint.TestPointName, errorstring), "", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                // The state starts as failed and becomes OK only when lblTips reads exactly "OK".
                TorvaVex.Functions.TestResult.TestStates testState = TorvaVex.Functions.TestResult.TestStates.TestFailed;

                //Check Control Buttom
                if (progress != null)
                    progress.Report("QuickDiagnosis2");

                // Byte 5 of the control reply selects the outcome. 0 marks both labels OK. 0x60
                // marks the display as in error. Any other value is written in hex to the control
                // label, for example 31 becomes "1f".
                byte[] data = await myEbikeCommands2.GetControlData2Async(progress, token);
                byte[] data2 = data;
                if (data2 != null) {//CombinationSwitch & Throttle 異常偵測
                    if (data2[5] == 0) {
                        lblControlError.AppendText("OK");
                        lblDisplayError.AppendText("OK");
                    }
                    else if (data2[5] == 0x60) {
                        lblControlError.AppendText("OK");
                        lblDisplayError.AppendText("Error");
                    }
                    else {
                        lblControlError.AppendText(Convert.ToString(data2[5], 16));
                        lblDisplayError.AppendText("OK");
                    }
                }
                else {
                    MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "DataError", "Data is null!"), "Fail to Diagnose", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                if (progress != null)
                    progress.Report("QuickDiagnosis2");
                //Check If Faults
                string strState3 = "";
                // Up to three BMS reads. From the second pass on, the loop skips once a pass
                // produced an empty string, so a clean read ends the retries, while faults, short
                // replies and missing replies are read again. Only the last pass's text is kept.
                for (int i = 0; i < 3; i++) {
                    if (strState3 == "" && i != 0) continue;
                    // Cleared each pass so text from earlier attempts never accumulates.
                    strState3 = "";
                    byte[] temp = await myCommonCommands2.GetBMSStatusAsync(progress, token);
                    byte[] B = temp;
                    if (B != null) {
                        // A reply too short to hold the status bytes is a failed read, retried
                        // like a missing one.
                        if (B.Length <7) { strState3 = Ot.Gtm(Tg.CE_Errors, "CommunicationError", "Please check if the communication tool is connected normally."); continue; }
                        // Each set bit adds one fault name. For example, B[1] = 0x24 gives "Over
                        // Temperature;Over Charge Current;". Bit 0x04 of B[6] adds "Bad Cell;".
                        strState3 += ((B[1] & 0xFF & 0x20) == 0) ? "" : "Over Temperature;";
                        strState3 += ((B[1] & 0xFF & 0x10) == 0) ? "" : "Over Discharge Current;";
                        strState3 += ((B[1] & 0xFF & 0x08) == 0) ? "" : "Low Temperature;";
                        strState3 += ((B[1] & 0xFF & 0x04) == 0) ? "" : "Over Charge Current;";
                        strState3 += ((B[1] & 0xFF & 0x02) == 0) ? "" : "Low Cell Voltage;";
                        strState3 += ((B[1] & 0xFF & 0x01) == 0) ? "" : "Over Cell Voltage;";
                        strState3 += ((B[6] & 0xFF & 0x04) == 0) ? "" : "Bad Cell;";
                    }
                    else {
                        // A null reply sets both messages, joined with a carriage return, and the
                        // loop tries again.
                        strState3 = Ot.Gtm(Tg.CE_Errors, "NoCommunication", "No communication, please check if the battery is connected.") + "\r" + Ot.Gtm(Tg.CE_Errors, "CommunicationError", "Please check if the communication tool is connected normally.");
                        continue;
                    }
                }

                if (strState3 == "") {
                    lblBatteryError.AppendText("OK");
                }
                else {
                    lblBatteryError.AppendText(strState3);
                }
                // lblTips gets "OK" only when all three error labels read exactly "OK". Otherwise
                // it keeps its prior text and the test fails.
                if (lblControlError.Text == "OK" && lblBatteryError.Text == "OK" && lblDisplayError.Text == "OK")
                    lblTips.AppendText("OK");
                //診斷結果
                if (OtherValues.BatterySN != null)
                    lblBatterySN.Content = Regex.Replace(Encoding.ASCII.GetString(OtherValues.BatterySN), "[^a-zA-Z0-9]", "");
                // The battery SN is shown as its ASCII text with every non-alphanumeric character
                // removed. The controller SN is shown as a hex string.
                if (OtherValues.ControlSN != null)
                    lblControlSN.Content = Util.ByteArrayToHexString(OtherValues.ControlSN);
                lblDisplaySN.Content = "N/A";
                // Extended results are taken from the label contents, so the database records
                // exactly what is on screen.
                m_Result.AddExtendedResult(thisTestPoint, MID, VehiclesDBAccess.ValueTypes.BatterySN, lblBatterySN.Content.ToString());
                m_Result.AddExtendedResult(thisTestPoint, MID, VehiclesDBAccess.ValueTypes.BatteryError, lblBatteryError.Text);
                m_Result.AddExtendedResult(thisTestPoint, MID, VehiclesDBAccess.ValueTypes.ControllerSN, lblControlSN.Content.ToString());
                m_Result.AddExtendedResult(thisTestPoint, MID, VehiclesDBAccess.ValueTypes.ControllerError, lblControlError.Text);
                m_Result.AddExtendedResult(thisTestPoint, MID, VehiclesDBAccess.ValueTypes.DisplayError, lblDisplayError.Text);

                // TestPassed (1 or 0) is set here and later passed to SaveReport as well.
                if (this.lblTips.Text == "OK") {
                    m_Result.TestPassed = 1;
                    testState = TorvaVex.Functions.TestResult.TestStates.TestOK;
                }
                else {
                    m_Result.TestPassed = 0;
                    testState = TorvaVex.Functions.TestResult.TestStates.TestFailed;
                }
                if (m_Result.SetTestState(thisTestPoint, MID, testState, out errorstring) == false) {
                    MessageBox.Show(string.Format("Could not set test state: {0}", errorstring), "", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // Results are written only for a positive VehiclesID. Any other ID is reported as
                // an error and ends the run.
                if (m_TestInfo.VehiclesID > 0) {
                    m_Result.SetTestEndDate(DateTime.Now);
                    if (m_Result.WriteTestResultsIntoDatabase(out errorstring) == false) {
                        MessageBox.Show("ERROR while writing test result to data base.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
                else {
                    MessageBox.Show(string.Format("Test cannot be written to data base, VehiclesID is invalid: {0}", m_TestInfo.VehiclesID), "", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                m_Result.Save(m_TestInfo.VehiclesID, OtherValues.FrameNr);
                // The binding time is looked up only when a frame number exists and the lookup
                // succeeds. It uses the first entry of TheBindings, formatted as year/month/day
                // and 24-hour time.
                if (OtherValues.FrameNr != "" && TheUniversalBinding.ReadBindingTimeFromDatabase(OtherValues.FrameNr, lblControlSN.Content.ToString(), "", lblBatterySN.Content.ToString(), out errorstring))
                    this.m_PSPDetail.BindingTime = TheUniversalBinding.TheBindings[0].BindingTime.ToString("yyyy/MM/dd HH:mm:ss");
                this.m_PSPDetail.UserName = UserManager.currentPermission.Account;
                this.m_PSPDetail.ReportTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                this.m_PSPDetail.FrameNr = OtherValues.FrameNr;
                //診斷結果
                this.m_PSPDetail.Suggestion = lblTips.Text;
                this.m_PSPDetail.BatterySN = lblBatterySN.Content.ToString();
                this.m_PSPDetail.ControlSN = lblControlSN.Content.ToString();
                // This workflow does not read display SN, versions, ratings or voltages, so those
                // report fields are left empty.
                this.m_PSPDetail.DisplaySN = "";
                this.m_PSPDetail.BatteryVersion = "";
                this.m_PSPDetail.ControlVersion = "";
                this.m_PSPDetail.DisplayVersion = "";
                this.m_PSPDetail.BatteryError = lblBatteryError.Text;
                this.m_PSPDetail.ControlError = lblControlError.Text;
                this.m_PSPDetail.DisplayError = lblDisplayError.Text;
                this.m_PSPDetail.BatteryRatedVolt = "";
                this.m_PSPDetail.BatteryNomiCap = "";
                this.m_PSPDetail.ControlVoltage = "";
                this.m_PSPDetail.ControlCurrent = "";
                this.m_PSPDetail.DisplayVoltage = "";
                this.m_PSPDetail.DisplayLevelNr = "";
                // Renders the report flow document from m_PSPDetail. The same document is
                // serialised to XPS below.
                this.pspdoc = PrintPreviewWindow.LoadDocumentAndRender("/TorvaVex;component/PSPFlowDocument.xaml", this.m_PSPDetail);

                await Task.Delay(10);
                // The report name is the current time from year to milliseconds, which gives 17
                // digits.
                string name = string.Format("{0:yyyyMMddHHmmssfff}", DateTime.Now);
                var xpsdata = TestFunction.SaveXPSData(pspdoc).ToArray();
                // Both serial numbers are joined with a trailing semicolon, as in "SN1;SN2;".
                string otherinfo = lblBatterySN.Content.ToString() + ";" + lblControlSN.Content.ToString() + ";";
                // The XPS bytes are zipped before saving. A failed save returns false even though
                // the test results are already in the database.
                if (ReportManager.SaveReport(ZipUnzip.GetZipedBytes(xpsdata), name, DateTime.Now, OtherValues.FrameNr, otherinfo, "", UserManager.currentPermission.Account, m_Result.TestPassed, out errorstring) == false) {
                    MessageBox.Show(string.Format("Could not save report to database: {0}", errorstring), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                return true;
            }
        }
        #endregion
    }
}
