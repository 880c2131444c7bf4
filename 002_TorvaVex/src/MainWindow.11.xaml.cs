/*
 * Reads cell voltages, temperature, relative charge, health and capacity figures from the battery
 * through myCommonCommands2 and checks each against limits read from the test point definition.
 * Each reading is shown in a window label, recorded in m_Result, and on failure explained in
 * m_batteryDetail with text from GetBMSNominalValue. Every method reads its limits first and
 * throws if any is missing. All but GetFCCAsync poll up to three times with a 500 ms pause and
 * stop early once a reading passes. A null final reply clears IsCommunicationInDiagnosis and
 * returns false before anything is recorded.
 */
#pragma warning disable 1591

namespace TorvaVex
{
    using System;
    using System.Drawing.Printing;
    using System.Linq.Expressions;
    using System.Net.NetworkInformation;
    using System.Reflection.Emit;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Threading;
    using DBLib;
    using Newtonsoft.Json;
    using NLog;
    using static TorvaVex.Functions.TestCourse;
    using System.Windows.Markup;
    using System.Data.SqlClient;


    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Passes when, on some attempt, the highest cell is at most the MaxCellVolt limit, the
        /// lowest is at least the service minimum, and their spread is below the difference limit;
        /// commands receive this.cancelTokenSource.Token, not cancelToken.
        /// </summary>
        private async Task<bool> GetBMSOperationalParametersAsync(Functions.TestCourse.TestPointClass TestPointDefinition, ProgressHandler progress, CancellationToken cancelToken)
        {
            bool complete = false;

            // MaxCellThreshold (MaxCellVoltThreshold) only decides which cells count toward
            // HighGear, while CellMaxThreshold (MaxCellVolt) is the pass limit for the highest
            // cell.
            ushort MaxCellThreshold, MinCellThreshold, CellMaxThreshold, CellMinThresholdInFactory, CellMinThresholdInService, V1V15Threshold;
            int GetCellVStep = 0;
            string err = string.Empty;
            // GetNominalValue reports a missing or unreadable limit through err, and each such
            // failure is rethrown so the test point stops before any command is sent.
            if (TestPointDefinition.GetNominalValue(out MaxCellThreshold, VehiclesDBAccess.ValueTypes.MaxCellVoltThreshold, out err) == false)
            {
                throw new Exception(err);
            }
            if (TestPointDefinition.GetNominalValue(out CellMaxThreshold, VehiclesDBAccess.ValueTypes.MaxCellVolt, out err) == false)
            {
                throw new Exception(err);
            }
            if (TestPointDefinition.GetNominalValue(out CellMinThresholdInFactory, VehiclesDBAccess.ValueTypes.MinCellVolt, out err) == false)
            {
                throw new Exception(err);
            }
            if (TestPointDefinition.GetNominalValue(out CellMinThresholdInService, VehiclesDBAccess.ValueTypes.MinCellMinVoltThreshold_Service, out err) == false)
            {
                throw new Exception(err);
            }
            if (TestPointDefinition.GetNominalValue(out V1V15Threshold, VehiclesDBAccess.ValueTypes.CellV1andV15DifferenceThreshold, out err) == false)
            {
                throw new Exception(err);
            }
            if (TestPointDefinition.GetNominalValue(out MinCellThreshold, VehiclesDBAccess.ValueTypes.MinCellVoltThreshold, out err) == false)
            {
                throw new Exception(err);
            }
            ushort MinCellVolt = 0, MaxCellVolt = 0, V1V15diff = 0, TotalCellVoltage = 0;
            byte[] MaxCellVoltArr = null, MinCellVoltArr = null;
            // Only the first CellNr slots are scanned, so values left from an earlier attempt
            // beyond the bytes received in this one still count.
            ushort[] CellVolt = new ushort[255];
            // HighGear is not reset between attempts, so two high cells seen on each of three
            // attempts add up to 6.
            int HighGear = 0;

            progress.Report("GetCellVCMD");
            // Once complete is set, the remaining iterations fall through via continue without
            // sleeping or sending commands.
            for (GetCellVStep = 0; GetCellVStep < 3; GetCellVStep++)
            {
                if (complete)
                {
                    continue;
                }
                // Thread.Sleep blocks the calling thread for the pause rather than awaiting a
                // delay.
                Thread.Sleep(500);
                MaxCellVoltArr = await this.myCommonCommands2.GetCellVCMD1Async(progress, this.cancelTokenSource.Token);
                if (MaxCellVoltArr != null)
                {
                    for (int i = 0; i < (MaxCellVoltArr.Length / 2); i++)
                    {
                        // Each cell is two bytes, low byte first: bytes 0x10 and 0x0E give 0x0E10,
                        // which is 3600.
                        CellVolt[i] = (ushort)(MaxCellVoltArr[i * 2] + (MaxCellVoltArr[i * 2 + 1] << 8));
                        if(CellVolt[i] > MaxCellThreshold)
                        {
                            HighGear++;
                        }
                    }
                }
                else
                {
                    this.m_batteryDetail.MinCellExplanation = "The Voltage is null!";
                    complete = false;
                }

                MinCellVoltArr = await this.myCommonCommands2.GetCellVCMD2Async(progress, this.cancelTokenSource.Token);
                if(MinCellVoltArr != null)
                {
                    // The second reply is written from index 7 on, so its first pair becomes cell
                    // 7 and overwrites anything the first reply put there.
                    for (int i = 7; i < (7+(MinCellVoltArr.Length / 2)); i++)
                    {
                        CellVolt[i] = (ushort)(MinCellVoltArr[(i - 7) * 2] + (MinCellVoltArr[(i - 7) * 2 + 1] << 8));
                        if (CellVolt[i] > MaxCellThreshold)
                        {
                            HighGear++;
                        }
                    }
                }
                else
                {
                    this.m_batteryDetail.MinCellExplanation = "The Voltage is null!";
                    complete = false;
                }

                // Seeding from cell 0 means a zero in slot 0, as after a null first reply, becomes
                // the minimum.
                MinCellVolt = CellVolt[0];
                MaxCellVolt = CellVolt[0];
                for (int i = 0; i < this.thePortFunction.CellNr; i++)
                {
                    // MaxCellVolt and MinCellVolt are reseeded from cell 0 each attempt, so the
                    // limits are checked on this attempt's cells alone.
                    MaxCellVolt = MaxCellVolt > CellVolt[i] ? MaxCellVolt : CellVolt[i];
                    MinCellVolt = MinCellVolt < CellVolt[i] ? MinCellVolt : CellVolt[i];
                    TotalCellVoltage += CellVolt[i];
                }
                // The spread covers the highest and lowest of all CellNr cells: 3700 and 3600 give
                // 100.
                V1V15diff = (ushort)Math.Abs(MaxCellVolt - MinCellVolt);
                // With limits 3650 for the highest cell, 3000 for the service minimum and 51 for
                // the spread, cells 3600, 3600 and 3620 pass, while 3600, 3600 and 3700 fail on
                // both the highest cell and the spread.
                if (MaxCellVolt <= CellMaxThreshold && MinCellVolt >= CellMinThresholdInService && V1V15diff < V1V15Threshold)
                    complete = true;
            }
            // Only the first command's reply from the last attempt sent decides this early exit; a
            // null second reply still leads on to recording.
            if(MaxCellVoltArr == null)
            {
                this.IsCommunicationInDiagnosis = false;
                return false;
            }
            // Labels and results show the last attempt's figures, whether or not the test passed.
            this.lblMaxCellVolt.Content = MaxCellVolt;
            this.lblMinCellVolt.Content = MinCellVolt;
            this.m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.MaxCellVolt, MaxCellVolt);
            this.m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.MinCellVolt, MinCellVolt);
            this.m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.CellVoltDifference, V1V15diff);

            // Explanations are chosen in order, and the spread check below may overwrite what the
            // two earlier checks wrote.
            if (!complete)
            {
                // A highest cell below the factory minimum means every cell is that low, and this
                // case takes priority over the HighGear and limit cases.
                if(MaxCellVolt < CellMinThresholdInFactory)
                {
                    this.m_batteryDetail.MaxCellExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.MaxCellMaxVoltThreshold);
                }
                else if(HighGear >= 6)
                {
                    this.m_batteryDetail.MaxCellExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.MaxCellVoltThreshold);
                }
                else if (MaxCellVolt > CellMaxThreshold)
                {
                    this.m_batteryDetail.MaxCellExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.MaxCellVolt);
                }


                // Cells between the factory and service minimums get the service text; those below
                // the factory minimum get the MinCellVolt text.
                if (MinCellVolt < CellMinThresholdInFactory)
                {
                    this.m_batteryDetail.MinCellExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.MinCellVolt);
                }
                else if (MinCellVolt < CellMinThresholdInService && MinCellVolt >= CellMinThresholdInFactory)
                {
                    this.m_batteryDetail.MinCellExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.MinCellMinVoltThreshold_Service);
                }


                // When the spread is too wide, each extreme that lies at least half the limit from
                // the mean is blamed, so one or both explanations may be replaced.
                if (V1V15diff >= V1V15Threshold)
                {
                    ushort Avarage=0;
                    // The mean is taken over the same CellNr cells, summed into a ushort and
                    // divided as a double below.
                    for (int i = 0; i < this.thePortFunction.CellNr; i++)
                    {
                        Avarage += CellVolt[i];
                    }
                    // Integer division halves the threshold, so 51 gives 25. For cells 3600, 3600
                    // and 3700, the average is 3633.3 and the maximum lies 66.7 above it.
                    if (Math.Abs(MaxCellVolt - (double)Avarage / (double)this.thePortFunction.CellNr) >= V1V15Threshold / 2)
                        this.m_batteryDetail.MaxCellExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.CellV1andV15DifferenceThreshold);
                    // For cells 3600, 3600 and 3700, the minimum lies 33.3 below the mean, which
                    // with a limit of 51 is also at least 25, so both explanations are set.
                    if (Math.Abs(MinCellVolt - (double)Avarage / (double)this.thePortFunction.CellNr) >= V1V15Threshold / 2)
                        this.m_batteryDetail.MinCellExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.CellV1andV15DifferenceThreshold);
                }
            }


            return complete;
        }



        /// <summary>
        /// Passes when some attempt yields a temperature within MinTemp and MaxTemp inclusive; the
        /// label always shows the last decoded value.
        /// </summary>
        private async Task<bool> GetTempAsync(Functions.TestCourse.TestPointClass TestPointDefinition, ProgressHandler progress, CancellationToken cancelToken)
        {
            bool complete = false;
            double Temp = 0;
            byte[] TempArr = null;

            double MaxTemp, MinTemp;
            string err = string.Empty;
            if (TestPointDefinition.GetNominalValue(out MaxTemp, VehiclesDBAccess.ValueTypes.MaxTempThreshold, out err) == false)
            {
                throw new Exception(err);
            }
            if (TestPointDefinition.GetNominalValue(out MinTemp, VehiclesDBAccess.ValueTypes.MinTempThreshold, out err) == false)
            {
                throw new Exception(err);
            }

            progress.Report("GetTemp");
            for (int i = 0; i < 3; i++)
            {
                if (complete)
                {
                    continue;
                }
                Thread.Sleep(500);
                TempArr = await this.myCommonCommands2.GetTempAsync(progress, this.cancelTokenSource.Token);
                // A null reply blanks the label, so a final null leaves nothing to record and the
                // method returns below.
                if (TempArr == null)
                {
                    this.lblBatteryTemp.Content = "";
                    this.m_batteryDetail.TempExplanation = "The Temperature is null!";
                    complete = false;
                }
                else
                {
                    // A one-byte reply is taken as the temperature itself, e.g. 30 gives 30.0.
                    if (TempArr.Length == 1)
                    {
                        Temp = TempArr[0];
                        this.lblBatteryTemp.Content = Temp.ToString("0.0");
                        if (Temp <= MaxTemp && Temp >= MinTemp)
                            complete = true;
                    }
                    else if(TempArr.Length >= 2)
                    {
                        // Two or more bytes are read as a signed 16-bit value in host byte order,
                        // and 2731 is subtracted before dividing by ten: a raw value of 2981 gives
                        // (2981 - 2731) / 10 = 25.0.
                        Temp = Convert.ToDouble((BitConverter.ToInt16(TempArr, 0) - 2731) / 10.0);
                        this.lblBatteryTemp.Content = Temp.ToString("0.0");
                        if (Temp <= MaxTemp && Temp >= MinTemp)
                            complete = true;
                    }
                }
            }
            if(TempArr == null)
            {
                this.IsCommunicationInDiagnosis = false;
                return false;
            }

            // The label text, not Temp, is what gets stored, so the result carries the value
            // already formatted to one decimal.
            this.m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.Temp, this.lblBatteryTemp.Content);

            if (complete == false)
            {
                // Only an out-of-range temperature gets a threshold text; if the last reply was
                // empty, no explanation is written.
                if (Temp > MaxTemp)
                {
                    this.m_batteryDetail.TempExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.MaxTempThreshold);
                }
                else if (Temp < MinTemp)
                {
                    this.m_batteryDetail.TempExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.MinTempThreshold);
                }
            }

            return complete;
        }

        /// <summary>
        /// Passes when the reading is at or below RelativeSOCThreshold; CorrectRelativeSOC is only
        /// used to choose the failure explanation.
        /// </summary>
        private async Task<bool> GetRelativeSOCAsync(Functions.TestCourse.TestPointClass TestPointDefinition, ProgressHandler progress, CancellationToken cancelToken)
        {
            bool complete = false;
            int RelativeSOC = 0;
            byte[] RelativeSOCArr = null;

            int CorrectRelativeSOC, RelativeSOCThreshold;
            string err = string.Empty;
            if (TestPointDefinition.GetNominalValue(out CorrectRelativeSOC, VehiclesDBAccess.ValueTypes.RelativeSOCCorrectValue, out err) == false)
            {
                throw new Exception(err);
            }
            if (TestPointDefinition.GetNominalValue(out RelativeSOCThreshold, VehiclesDBAccess.ValueTypes.RelativeSOCThreshold, out err) == false)
            {
                throw new Exception(err);
            }


            progress.Report("GetRelativeSOC");
            for (int i = 0; i < 3; i++)
            {
                if (complete)
                {
                    continue;
                }
                Thread.Sleep(500);
                RelativeSOCArr = await this.myCommonCommands2.GetRelativeSOCAsync(progress, this.cancelTokenSource.Token);
                if (RelativeSOCArr == null)
                {
                    this.lblRelativeSOC.Content = "";
                    this.m_batteryDetail.SOCExplanation = "The RelativeSOC is null!";
                    complete = false;
                }
                else
                {
                    // A one-byte reply is the value; otherwise the first two bytes are read as an
                    // unsigned 16-bit value in host byte order.
                    if (RelativeSOCArr.Length == 1)
                    {
                        RelativeSOC = RelativeSOCArr[0];
                        this.lblRelativeSOC.Content = RelativeSOC.ToString();
                        if (RelativeSOC <= RelativeSOCThreshold)
                            complete = true;
                    }
                    else
                    {
                        RelativeSOC = BitConverter.ToUInt16(RelativeSOCArr, 0);
                        this.lblRelativeSOC.Content = RelativeSOC.ToString();
                        if (RelativeSOC <= RelativeSOCThreshold)
                            complete = true;
                    }
                }
            }
            if (RelativeSOCArr == null)
            {
                this.IsCommunicationInDiagnosis = false;
                return false;
            }

            this.m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.RelativeSOC, this.lblRelativeSOC.Content);
            // A failing reading above CorrectRelativeSOC gets the threshold text and one below it
            // the correct-value text; a reading equal to it gets neither.
            if (complete == false)
            {
                if (RelativeSOC < CorrectRelativeSOC)
                {
                    this.m_batteryDetail.SOCExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.RelativeSOCCorrectValue);
                }
                else if (RelativeSOC > CorrectRelativeSOC)
                {
                    this.m_batteryDetail.SOCExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.RelativeSOCThreshold);
                }
            }

            return complete;
        }

        /// <summary>
        /// Passes when the first byte of any of up to three replies is at least SOHThreshold;
        /// longer replies use only that first byte.
        /// </summary>
        private async Task<bool> GetSOHAsync(Functions.TestCourse.TestPointClass TestPointDefinition, ProgressHandler progress, CancellationToken cancelToken)
        {
            bool complete = false;
            int SOH = 0;
            byte[] SOHArr = null;

            int SOHThreshold;
            string err = string.Empty;
            if (TestPointDefinition.GetNominalValue(out SOHThreshold, VehiclesDBAccess.ValueTypes.SOHThreshold, out err) == false)
            {
                throw new Exception(err);
            }

            progress.Report("GetSOH");
            for (int i = 0; i < 3; i++)
            {
                if (complete)
                {
                    continue;
                }
                Thread.Sleep(500);
                SOHArr = await this.myCommonCommands2.GetSOHAsync(progress, this.cancelTokenSource.Token);
                if (SOHArr == null)
                {
                    this.lblBatterySOH.Content = "";
                    this.m_batteryDetail.SOHExplanation = "The SOH is null!";
                    complete = false;
                }
                else
                {
                    SOH = SOHArr[0];
                    this.lblBatterySOH.Content = SOH.ToString();
                    if (SOH >= SOHThreshold)
                        complete = true;
                }
            }
            // Reaching the code below means the last reply was non-null, so a failure here always
            // has SOH below the threshold.
            if (SOHArr == null)
            {
                this.IsCommunicationInDiagnosis = false;
                return false;
            }

            this.m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.SOH, this.lblBatterySOH.Content);

            if (complete == false)
            {
                if (SOH < SOHThreshold)
                {
                    this.m_batteryDetail.SOHExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.SOHThreshold);
                }
            }

            return complete;
        }

        /// <summary>
        /// Reads the capacity once, with no pause and no retries, and passes when it is at least
        /// FCCThreshold.
        /// </summary>
        private async Task<bool> GetFCCAsync(Functions.TestCourse.TestPointClass TestPointDefinition, ProgressHandler progress, CancellationToken cancelToken)
        {
            bool complete = false;
            int FCC = 0;
            byte[] FCCArr = null;

            int FCCThreshold;
            string err = string.Empty;
            if (TestPointDefinition.GetNominalValue(out FCCThreshold, VehiclesDBAccess.ValueTypes.FCCThreshold, out err) == false)
            {
                throw new Exception(err);
            }

            progress.Report("GetFCC");
            FCCArr = await this.myCommonCommands2.GetFCCAsync(progress, this.cancelTokenSource.Token);
            // A null reply does not end the method: FCC stays 0, an empty label text is recorded,
            // and IsCommunicationInDiagnosis is left unchanged.
            if (FCCArr == null)
            {
                this.lblFCC.Content = "";
                this.m_batteryDetail.FullCapExplanation = "The FCC is null!";
                complete = false;
            }
            else
            {
                // One byte is the value; otherwise the first two bytes are read as an unsigned
                // 16-bit value, e.g. 0x10 and 0x27 give 10000 on little-endian hardware.
                if (FCCArr.Length == 1)
                {
                    FCC = FCCArr[0];
                    this.lblFCC.Content = FCC.ToString();
                }
                else
                {
                    FCC = BitConverter.ToUInt16(FCCArr, 0);
                    this.lblFCC.Content = FCC.ToString();
                }
            }

            this.m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.FCC, this.lblFCC.Content);

            // With a null reply and a positive threshold, the 0 left in FCC fails here and the
            // threshold text replaces the null message written above.
            if (FCC >= FCCThreshold)
                complete = true;
            if (complete == false)
            {
                if (FCC < FCCThreshold)
                {
                    this.m_batteryDetail.FullCapExplanation = this.GetBMSNominalValue(TestPointDefinition, VehiclesDBAccess.ValueTypes.FCCThreshold);
                }
            }

            return complete;
        }
    }
}
#pragma warning restore 1591
