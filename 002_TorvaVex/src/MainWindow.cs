/// <summary>
/// MainWindow.cs
/// 这个文件想着应该是写第一个窗口的逻辑的
/// </summary>

using System;
using System.Collections.Generic;  // List<>
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;  // Task
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;  // CancelEventArgs

using System.Threading;
using DBLib;  // VehiclesDBAccess;

using System.IO.Ports;
using TorvaVex.Functions;

namespace TorvaVex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 快速诊断的逻辑
        /// 获取电池和控制器的SN号，以及电池、控制器和显示器的故障信息，保存测试结果并生成报表
        /// (Bafang; btnRunQuick_Click runs it for every PortType but Ananda)
        /// </summary>
        private async Task<bool> RunBafang(ProgressHandler progress, CancellationToken token)
        {
            m_PSPDetail = new PSPDetail();
            if (progress != null)
            {
                // Progress reporting is optional, so every progress call in this method is guarded
                // by a null check. The split count of 4 matches the four
                // progress.Report("QuickDiagnosis2") calls made further down.
                progress.Reset(1, "");
                progress.SplitByCountPlusInit(4);
            }

            bool ret = false;
            string strTemp = String.Empty;
            m_TestInfo = new TestInfo();

            m_TestCourse = new TestCourse();
            // The test points are read from the "Vehicles" table before anything else; on failure
            // the reason in strTemp is shown and the run stops before any result is created or
            // written.
            if (m_TestCourse.ReadTestPointValuesFromDatabase("Vehicles", out strTemp) == false)
            {
                MessageBox.Show(strTemp, "ERROR load Test Point", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            if (progress != null)
                progress.Report("QuickDiagnosis2", null);
            await Task.Delay(1000);

            // 初始化测试结果
            m_Result = new TestResult(m_TestCourse);

            // 增加测试阶段，假设只测试控制器
            // 为控制器获取结果（SN号，版本号等）
            int vehiclesID = 1;
            // Two IDs are in play: vehiclesID is a constant 1 passed as the vehicle index to
            // AddVehicles, AddExtendedResult and SetTestState, while indexID comes from
            // GetNewVehiclesID and becomes the database key.
            int indexID = 0;   // 主键存储位置
            if (TestFunction.GetNewVehiclesID( out indexID, out strTemp) == false)
            {
                MessageBox.Show(strTemp, @"ERROR AddVehicles", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // This stored key decides the database write at the end: results are written only when
            // it is greater than zero, otherwise the run fails with a message.
            m_TestInfo.VehiclesID = indexID;
            // 增加测试阶段（需要VehiclesID为主键）
            if (m_Result.AddVehicles(vehiclesID, m_TestInfo.VehiclesID, out strTemp) == false)
            {
                MessageBox.Show(strTemp, @"ERROR AddVehicles", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // 结果写入数据库
            if (m_Result.Initialize(out strTemp) == false)
            {
                MessageBox.Show(strTemp, "ERROR Initialize", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // The account and start date are set only after Initialize succeeds, so a run that
            // fails earlier records neither.
            m_Result.Account = UserManager.currentPermission.Account;
            m_Result.SetTestStartDate(DateTime.Now);


            // Test step 1, SN+version
            {
                // Entry 1 of the loaded test point list is the single step whose state and
                // extended results this run records; all results below are attached to ts1.
                TestCourse.TestPointClass ts1 = m_TestCourse.TheTestPointList[1];   // 读取SN和Version的步骤，从数据库中
                if (m_Result.ResetTestPointResults(ts1, out strTemp) == false)
                {
                    MessageBox.Show(String.Format("Test step '{0}': Could not reset test point result: {1}", ts1.TestPointName, strTemp), "", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                // Starts as failed and becomes TestOK only when the tips box reads exactly "OK" at
                // the end of the step.
                TestResult.TestStates ts1State = TestResult.TestStates.TestFailed;

                // 显示器用到的蓝牙开机指令
                if (progress != null)
                    progress.Report("QuickDiagnosis2", null);
                // The returned value of the boot-mode call is not used; the ReadError call that
                // follows alone decides the controller and display state.
                await myEbikeCommands2.setBootModeAsync(new byte[] { 0x05, 0xFF, 0x30, 0x05 }, progress, token);


                if (progress != null)
                    progress.Report("QuickDiagnosis2", null);
                // 编程报错，检测控制器和显示器状态获取故障码
                var result = await myEbikeCommands2.ReadError(progress, token);
                if (result != null)
                {
                    // ReadError maps each Manufacturer_ID to a bool where true means a fault or no
                    // communication, and the four branches cover every combination. For example,
                    // controller true and display false gives "Error" for the controller and "OK"
                    // for the display. AppendText adds to whatever each box already holds, so the
                    // later equality check against "OK" can only pass if the boxes were empty
                    // before this run.
                    if (!result[Manufacturer_ID.DP_controller] && !result[Manufacturer_ID.DP_display])
                    {
                        //显示器和控制器都OK，两处报错都显示OK
                        this.lblControlError.AppendText("OK");
                        this.lblDisplayError.AppendText("OK");
                    }
                    else if (result[Manufacturer_ID.DP_controller] && !result[Manufacturer_ID.DP_display])
                    {
                        //控制器有故障或控制器通讯不上，显示器OK，在控制器那一栏显示alarm，显示器OK
                        this.lblControlError.AppendText("Error");
                        this.lblDisplayError.AppendText("OK");
                    }
                    else if (!result[Manufacturer_ID.DP_controller] && result[Manufacturer_ID.DP_display])
                    {
                        //控制器OK，显示器有故障或显示器通讯不上，控制器报OK，显示器返回alarm
                        this.lblControlError.AppendText("OK");
                        this.lblDisplayError.AppendText("Error");
                    }
                    else
                    {
                        //控制器和显示器都有故障或通讯不上，显示器都为alarm
                        this.lblControlError.AppendText("Error");
                        this.lblDisplayError.AppendText("Error");
                    }
                }
                else
                {
                    //无法获取报错信息的情况
                    MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "DataError", "Data is null!"), "Fail to Diagnose", MessageBoxButton.OK, MessageBoxImage.Error);
                    // A null error map ends the run here. The result was already initialized, but
                    // no test state, end date or report is written.
                    return false;
                }

                // 获取报错信息
                if (progress != null)
                    progress.Report("QuickDiagnosis2", null);
                //获取电池BMS错误信息并+=到BatteryError里面，如果有电池通讯失败，直接报错
                String BatteryError = "";
                // Trace of the retry rule: the read at i = 0 always happens. At i = 1 and i = 2, a
                // new read is made only if the previous read produced text. So if the first read
                // reports "Over Temperature;" and the second reads clean, the third pass is
                // skipped. BatteryError is cleared before each read, so only the last read's text
                // survives.
                for (int i = 0; i < 3; i++)
                {
                    if (BatteryError == "" && i != 0)
                    {
                        continue;
                    }
                    else
                    {
                        // BMS状态最多读取3次，有故障时重新读取
                        BatteryError = "";
                        byte[] handleBMSCmd = await myCommonCommands2.GetBMSStatusAsync(progress, token);
                        if (handleBMSCmd != null)
                        {
                            // A reply shorter than 7 bytes is a failed read, retried like a
                            // missing one; a null reply is treated as lost communication.
                            if (handleBMSCmd.Length >= 7)
                            {   //如果电池数据长度大于=7，说明开始和电池通讯了，然后开始检测那7位的故障
                                //Alarm集合   
                                BatteryError += (handleBMSCmd[1] & 0xFF & 0x20) == 0 ? "" : "Over Temperature;";
                                BatteryError += (handleBMSCmd[1] & 0xFF & 0x10) == 0 ? "" : "Over Discharge Current;";
                                BatteryError += (handleBMSCmd[1] & 0xFF & 0x08) == 0 ? "" : "Low Temperature;";
                                BatteryError += (handleBMSCmd[1] & 0xFF & 0x04) == 0 ? "" : "Over Charge Current;";
                                BatteryError += (handleBMSCmd[1] & 0xFF & 0x02) == 0 ? "" : "Low Cell Voltage;";
                                BatteryError += (handleBMSCmd[1] & 0xFF & 0x01) == 0 ? "" : "Over Cell Voltage;";
                                BatteryError += (handleBMSCmd[6] & 0xFF & 0x04) == 0 ? "" : "Bad Cell;";
                            }
                            else
                            {
                                // A non-null reply that is too short is reported as a
                                // communication-tool problem rather than a missing battery.
                                BatteryError = Ot.Gtm(Tg.CE_Errors, "CommunicationError", "Please check if the communication tool is connected normally.");
                            }
                        }
                        else
                        {
                            //如果BMS数据返回NULL的话，说明和电池通讯不上，写“error”
                            BatteryError = Ot.Gtm(Tg.CE_Errors, "NoCommunication", "No communication, please check if the battery is connected.") + "\r" + Ot.Gtm(Tg.CE_Errors, "CommunicationError", "Please check if the communication tool is connected normally.");
                        }
                    }
                }
                // 在电池Alarm栏显示具体报了什么信息
                if (BatteryError == "")
                {
                    // An empty BatteryError means the last read found no alarm bits set, so the
                    // battery box shows plain "OK". Any alarm or communication text makes the
                    // overall verdict fail.
                    this.lblBatteryError.AppendText("OK");
                }
                else
                {
                    this.lblBatteryError.AppendText(BatteryError);
                }

                // 三个TEXTBOX都报OK的时候才写OK，否则判失败
                if (this.lblControlError.Text == "OK" && this.lblBatteryError.Text == "OK" && this.lblDisplayError.Text == "OK")
                    this.lblTips.AppendText("OK");


                // 向后台添加结果
                if (OtherValues.BatterySN != null) this.lblBatterySN.Content = Regex.Replace(Encoding.ASCII.GetString(OtherValues.BatterySN), "[^a-zA-Z0-9]", "");
                // The controller SN is decoded as ASCII without the alphanumeric filter applied to
                // the battery SN just above. When either byte array is null, that label's Content
                // is left as it was.
                if (OtherValues.ControlSN != null) this.lblControlSN.Content = Encoding.ASCII.GetString(OtherValues.ControlSN);
                // This path never reads a display SN, so the label is fixed to "N/A".
                this.lblDisplaySN.Content = "N/A";

                // The stored values are taken from the labels and text boxes just filled, so the
                // database holds exactly what the screen shows.
                m_Result.AddExtendedResult(ts1, vehiclesID, VehiclesDBAccess.ValueTypes.BatterySN, lblBatterySN.Content.ToString());
                m_Result.AddExtendedResult(ts1, vehiclesID, VehiclesDBAccess.ValueTypes.BatteryError, lblBatteryError.Text);
                m_Result.AddExtendedResult(ts1, vehiclesID, VehiclesDBAccess.ValueTypes.ControlSN, lblControlSN.Content.ToString());
                m_Result.AddExtendedResult(ts1, vehiclesID, VehiclesDBAccess.ValueTypes.ControlError, lblControlError.Text);
                m_Result.AddExtendedResult(ts1, vehiclesID, VehiclesDBAccess.ValueTypes.DisplayError, lblDisplayError.Text);


                // lblTips receives "OK" only when all three error boxes read exactly "OK". Any
                // other content, including a leftover value, sets TestPassed to 0, and that flag
                // is later stored with the report.
                if (this.lblTips.Text == "OK")
                {
                    m_Result.TestPassed = 1;
                    ts1State = TestResult.TestStates.TestOK;
                }
                else
                {
                    m_Result.TestPassed = 0;
                    ts1State = TestResult.TestStates.TestFailed;
                }

                // A failure to set the step state stops the run before the end date and the
                // database write.
                if (m_Result.SetTestState(ts1, vehiclesID, ts1State, out strTemp) == false)
                {
                    MessageBox.Show(String.Format("Could not set test state: {0}", strTemp), "", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }

            // 结束测试阶段，把所有结果写入数据库并保存下载
            if (m_TestInfo.VehiclesID > 0)
            {
                // The end date must be set before WriteTestResultsIntoDatabase so it is included
                // in the written result.
                m_Result.SetTestEndDate(DateTime.Now);
                if (m_Result.WriteTestResultsIntoDatabase(out strTemp) == false)
                {
                    MessageBox.Show("ERROR while writing test result to data base.", "", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            else
            {
                // This path is reached when GetNewVehiclesID returned a key of zero or less.
                MessageBox.Show(String.Format("Test cannot be written to data base, VehiclesID is invalid: {0}", m_TestInfo.VehiclesID), "", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            // 保存测试结果
            m_Result.Save(m_TestInfo.VehiclesID, OtherValues.FrameNr);



            // Test step 6, binding
            // 根据控制器和电池的SN获取绑定时间
            {
                // The binding time is looked up by frame number, controller SN, an empty third
                // value and battery SN. When the lookup fails, no message is shown and BindingTime
                // stays unassigned on the new PSPDetail.
                if (TheUniversalBinding.ReadBindingTimeFromDatabase(OtherValues.FrameNr, lblControlSN.Content.ToString(), "", lblBatterySN.Content.ToString(), out strTemp))
                {
                    // Only the first binding returned is used for the report.
                    m_PSPDetail.BindingTime = TheUniversalBinding.TheBindings[0].BindingTime.ToString("yyyy/MM/dd HH:mm:ss");
                }
            }


            //生成报表
            {
                //就是一堆赋值，把打印界面的值赋上去
                m_PSPDetail.UserName = UserManager.currentPermission.Account;
                // Report fields that this path has no data for are set to empty strings below, so
                // the report shows blanks rather than values from an earlier run.
                m_PSPDetail.ReportTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                m_PSPDetail.FrameNr = OtherValues.FrameNr;
                // The suggestion is the tips box text, which is "OK" on a pass and whatever the
                // box held otherwise.
                m_PSPDetail.Suggestion = lblTips.Text;
                m_PSPDetail.BatterySN = lblBatterySN.Content.ToString();
                m_PSPDetail.ControlSN = lblControlSN.Content.ToString();
                m_PSPDetail.DisplaySN = "";
                m_PSPDetail.BatteryVersion = "";
                m_PSPDetail.ControlVersion = "";
                m_PSPDetail.DisplayVersion = "";
                m_PSPDetail.BatteryError = lblBatteryError.Text;
                m_PSPDetail.ControlError = lblControlError.Text;
                m_PSPDetail.DisplayError = lblDisplayError.Text;
                m_PSPDetail.BatteryRatedVolt = "";
                m_PSPDetail.BatteryNomiCap = "";
                m_PSPDetail.ControlVoltage = "";
                m_PSPDetail.ControlCurrent = "";
                m_PSPDetail.DisplayVoltage = "";
                m_PSPDetail.DisplayLevelNr = "";

                // The flow document resource is rendered with m_PSPDetail, so every field above
                // must be assigned before this call.
                pspdoc = PrintPreviewWindow.LoadDocumentAndRender("/TorvaVex;component/PSPFlowDocument.xaml", m_PSPDetail);
                await Task.Delay(10);



                // 保存报表
                string reportName = String.Format("{0:yyyyMMddHHmmssfff}", DateTime.Now);
                // The rendered document is saved as XPS bytes, which are zipped when passed to
                // SaveReport below.
                byte[] compressedFile = TestFunction.SaveXPSData(pspdoc).ToArray();
                // The SN key joins battery and controller SNs, each followed by a semicolon, for
                // example "B123;C456;".
                string bssn = lblBatterySN.Content.ToString() + ";" + lblControlSN.Content.ToString() + ";";
                
                // The report name is the current time formatted to seventeen digits, from the
                // four-digit year down to milliseconds. A failed save stops the run with false
                // even though the test result is already in the database.
                if (ReportManager.SaveReport(ZipUnzip.GetZipedBytes(compressedFile), reportName, DateTime.Now, OtherValues.FrameNr, bssn, "", Functions.UserManager.currentPermission.Account, m_Result.TestPassed, out strTemp) == false)
                {
                    MessageBox.Show(string.Format("Could not save report to database: {0}", strTemp), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            // True is reached only after the results and the report have both been saved.
            ret = true;
            return ret;
        }
















        /// <summary>
        /// The first 0x10 bytes of buffer are treated as a header, and versionStr receives
        /// everything after it. A buffer shorter than 16 bytes makes the array length negative, and
        /// the allocation throws before any update starts.
        /// </summary>
        private async Task<bool> RunUpdateBAFANGControlFirst(byte[] buffer)
        {
            this.ProgressBar6.IsEnabled = true;

            string strMsg = string.Empty;
            bool ret = false;

            byte[] versionStr = new byte[buffer.Length - 0x10];
            Buffer.BlockCopy(buffer, 0x0010, versionStr, 0, versionStr.Length);

            // The file is accepted only when the low four bits of byte 2 equal 2. For example,
            // 0x12 passes because 0x12 & 0x0F is 2, while 0x13 is rejected.
            if ((byte)(buffer[0x0002] & 0x000F) == 0x000002)
            {
                bool res = await RunUpdateBAFANGControl(buffer, versionStr, this.progress6, this.cancelTokenSource.Token);
                ret = res;
            }
            else
            {
                // strMsg is set only for a rejected file. When RunUpdateBAFANGControl itself
                // fails, the message shows the generic text alone.
                strMsg = Ot.Gtm(Tg.CE_Errors, "FileError", "Wrong file!");
                ret = false;
            }

            if (!ret)
            {
                // 退出，报告进度
                MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "RidingSettingsFail", "Riding Settings Fail!") + strMsg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // progress6 gets Reset on failure and FullReset on success. ProgressBar6 was
                // enabled at the start and is not disabled here.
                this.progress6.Reset();
            }
            else
                this.progress6.FullReset();

            return ret;
        }
        /// <summary>
        /// Same steps as RunUpdateBAFANGControlFirst: it strips the 16-byte header, checks the low
        /// four bits of byte 2 for 2, and runs RunUpdateBAFANGControl. It shares progress6 and the
        /// token of cancelTokenSource with that method.
        /// </summary>
        private async Task<bool> RunUpdateBAFANGControlSecond(byte[] buffer)
        {
            this.ProgressBar6.IsEnabled = true;

            string strMsg = string.Empty;
            bool ret = false;

            byte[] versionStr = new byte[buffer.Length - 0x10];
            Buffer.BlockCopy(buffer, 0x0010, versionStr, 0, versionStr.Length);

            if ((byte)(buffer[0x0002] & 0x000F) == 0x000002)
            {
                bool res = await RunUpdateBAFANGControl(buffer, versionStr, this.progress6, this.cancelTokenSource.Token);
                ret = res;
            }
            else
            {
                strMsg = Ot.Gtm(Tg.CE_Errors, "FileError", "Wrong file!");
                ret = false;
            }

            if (!ret)
            {
                // 退出，报告进度
                MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "RidingSettingsFail", "Riding Settings Fail!") + strMsg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.progress6.Reset();
            }
            else
                this.progress6.FullReset();

            return ret;
        }
        /// <summary>
        /// Same steps as the other two update methods, including the 16-byte header split and the
        /// byte 2 check. Cancelling cancelTokenSource affects it as well, since the token is read
        /// from that shared source when RunUpdateBAFANGControl is called.
        /// </summary>
        private async Task<bool> RunUpdateBAFANGControlThird(byte[] buffer)
        {
            this.ProgressBar6.IsEnabled = true;

            string strMsg = string.Empty;
            bool ret = false;

            byte[] versionStr = new byte[buffer.Length - 0x10];
            Buffer.BlockCopy(buffer, 0x0010, versionStr, 0, versionStr.Length);

            if ((byte)(buffer[0x0002] & 0x000F) == 0x000002)
            {
                bool res = await RunUpdateBAFANGControl(buffer, versionStr, this.progress6, this.cancelTokenSource.Token);
                ret = res;
            }
            else
            {
                strMsg = Ot.Gtm(Tg.CE_Errors, "FileError", "Wrong file!");
                ret = false;
            }

            if (!ret)
            {
                // 退出，报告进度
                MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "RidingSettingsFail", "Riding Settings Fail!") + strMsg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // On failure the error box is shown first, then progress6 is reset.
                this.progress6.Reset();
            }
            else
                this.progress6.FullReset();

            return ret;
        }
    }
}
