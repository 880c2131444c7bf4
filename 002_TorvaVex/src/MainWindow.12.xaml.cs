/*
 * Reads a fixed series of values from a connected device and records each one against a test point
 * in m_Result, as one long async method on the main window. Single values are decoded here from
 * raw byte arrays, and three of them are retried and shown in labels. Block readings are turned
 * into hex text and passed to TestFunction.SaveCMD, and the integer it returns is what gets
 * stored. When HardwareType is non-empty, six record tables are then read entry by entry and saved
 * as JSON through the same call. The first SaveCMD failure shows its message and returns false,
 * and reaching the end returns true.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using NLog;
using NLog.Config;
using NLog.Targets;
using DBLib;
using GMap.NET.MapProviders;
using TorvaVex.Functions;
using System.Threading;
using Newtonsoft.Json;
using System.Windows.Media.Animation;
using System.Printing;
using PdfSharp.Xps;
using System.Windows.Xps.Packaging;
using MediaPlayer = System.Windows.Media.MediaPlayer;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorvaVex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs every read in a fixed order, reporting a stage name to progress before each one and
        /// passing the same cancellation token to each device call. It writes to WPF labels, so it
        /// must run on the thread that owns them. Only SaveCMD failures end it early with false.
        /// Failed or short plain reads are stored as an empty string, and the method continues.
        /// </summary>
        async Task<bool> SaveCurrentTestResult(TestCourse.TestPointClass TestPointDefinition, ProgressHandler progress)
        {
            // These two out targets are shared by every SaveCMD call below, and each call
            // overwrites them. strMsg is shown only when a call reports failure.
            string strMsg = "";
            int rtnInt = 0;

            progress.Report("GetFCC");
            // Clearing the label ensures the loop below makes at least one attempt. The label's
            // text then serves both as the retry flag and as the value that gets stored.
            lblFCC.Content = "";
            // Up to three attempts. The loop stops as soon as a read leaves non-empty text in the
            // label.
            for (int icount = 0; icount < 3; icount++)
            {
                if (lblFCC.Content.ToString() == "")
                {
                    // Blocks the calling thread for 500 ms before every attempt, including the
                    // first, so three failures cost about 1.5 s plus the read time.
                    Thread.Sleep(500);
                    byte[] bReadFCC = await myCommonCommands2.GetFCCAsync(progress, cancelTokenSource.Token);
                    // A null reply leaves the text empty so the loop tries again. One byte is
                    // shown as its decimal value. Longer replies use the first two bytes as an
                    // unsigned 16-bit value in the machine's byte order: {0x10, 0x27} gives
                    // "10000" on little-endian hardware.
                    if (bReadFCC == null) lblFCC.Content = "";
                    else if (bReadFCC.Length == 1) lblFCC.Content = bReadFCC[0].ToString();
                    else lblFCC.Content = Convert.ToString(BitConverter.ToUInt16(bReadFCC, 0));
                }
                else break;
            }
            // Stores whatever the label holds after the loop, so it is "" when all three attempts
            // returned null.
            m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.fcc, lblFCC.Content);

            progress.Report("GetDC");
            lblRatingCap.Content = "";
            // Same three-try pattern as above, using lblRatingCap as both the flag and the stored
            // value.
            for (int icount=0;icount<3;icount++)
            {
                if (lblRatingCap.Content.ToString() == "") { 
                    Thread.Sleep(500);
                    byte[] bReadRatingCap = await myCommonCommands2.GetDCAsync(progress, cancelTokenSource.Token);
                    if (bReadRatingCap == null) lblRatingCap.Content = "";
                    else if (bReadRatingCap.Length == 1) lblRatingCap.Content = bReadRatingCap[0].ToString();
                    else lblRatingCap.Content = Convert.ToString(BitConverter.ToUInt16(bReadRatingCap, 0));
                }
                else break;
            }
            m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.ratingcap, lblRatingCap.Content);

            progress.Report("GetCycleCount");
            lblCycleCount.Content = "";
            // Same three-try pattern again, for the cycle count label.
            for (int icount=0;icount<3;icount++)
            {
                if (lblCycleCount.Content.ToString() == "") { 
                    Thread.Sleep(500);
                    byte[] bReadCycleCount = await myCommonCommands2.GetCycleCountAsync(progress, cancelTokenSource.Token);
                    if (bReadCycleCount == null) lblCycleCount.Content = "";
                    else if (bReadCycleCount.Length == 1) lblCycleCount.Content = bReadCycleCount[0].ToString();
                    else lblCycleCount.Content = Convert.ToString(BitConverter.ToUInt16(bReadCycleCount, 0));
                }
                else break;
            }
            m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.cyclecount, lblCycleCount.Content);

            progress.Report("GetLastChgInter");
            // Single attempt with no retry. Unlike the three values above, the decoded number is
            // stored as a byte or ushort rather than as label text, and a null reply stores "".
            byte[] bLastChgInter = await myCommonCommands2.GetLastChgInterAsync(progress, cancelTokenSource.Token);
            if (bLastChgInter == null) m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.LastChgInter, ""); 
            else if (bLastChgInter.Length == 1) m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.LastChgInter, bLastChgInter[0]);
            else m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.LastChgInter, BitConverter.ToUInt16(bLastChgInter, 0));

            progress.Report("GetMaxChgInter");
            // Same single-attempt decoding as the previous read, stored under MaxChgInter.
            byte[] bMaxChgInter = await myCommonCommands2.GetMaxChgInterAsync(progress, cancelTokenSource.Token);
            if (bMaxChgInter == null) m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.MaxChgInter, ""); 
            else if (bMaxChgInter.Length == 1) m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.MaxChgInter, bMaxChgInter[0]);
            else m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.MaxChgInter, BitConverter.ToUInt16(bMaxChgInter, 0));

            progress.Report("GetCurrent");
            byte[] bReadCurrent = await myCommonCommands2.GetCurrentAsync(progress, cancelTokenSource.Token);
            if (bReadCurrent == null) m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.current, ""); 
            else if (bReadCurrent.Length == 1) m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.current, bReadCurrent[0]);
            else
            {
                // Reads the first two bytes as a signed value, so bytes {0xDC, 0x05} give 1500 on
                // little-endian hardware.
                Int16 HexCurrent = BitConverter.ToInt16(bReadCurrent, 0);
                // A reading above 4095 is rebuilt explicitly with byte 1 as the high byte and byte
                // 0 as the low byte.
                if (HexCurrent > 4095) HexCurrent = Convert.ToInt16(bReadCurrent[1] * 256 + bReadCurrent[0]);
                // The raw value is divided by 1000.0 and stored as a double: 1500 becomes 1.5, and
                // -250 becomes -0.25.
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.current,
                    Convert.ToDouble(HexCurrent / 1000.0));
            }

            progress.Report("GetRTC");
            byte[] bReadRTC = await myCommonCommands2.GetRTCAsync(progress, cancelTokenSource.Token);
            // Any reply shorter than seven bytes, or null, is stored as empty text rather than
            // risking an index past the end.
            if (bReadRTC == null || bReadRTC.Length < 7) m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.RTC, "");
            else
            {
                // The first seven bytes are passed to SystemTime in order, with the fourth cast to
                // DayOfWeek. Its ToString text is what gets stored.
                SystemTime rtcTime = new SystemTime(bReadRTC[0], bReadRTC[1], bReadRTC[2], (DayOfWeek)bReadRTC[3], bReadRTC[4], bReadRTC[5], bReadRTC[6]);
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.RTC, rtcTime.ToString());
            }

            progress.Report("GetBattV");
            byte[] bReadBattV = await myCommonCommands2.GetBattVAsync(progress, cancelTokenSource.Token);
            // Replies of two to seven bytes hold a single value. Eight or more hold three values,
            // and only bytes 0 to 5 are read.
            if (bReadBattV == null || bReadBattV.Length < 2) m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.BattV, "");
            else if (bReadBattV.Length >= 2 && bReadBattV.Length < 8)
            {
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.BattV, BitConverter.ToUInt16(bReadBattV, 0));
            }
            else if (bReadBattV.Length >= 8)
            {
                // Three unsigned 16-bit values at offsets 0, 2 and 4 are joined with semicolons,
                // for example "3700;3710;3695".
                string strBattV1 = Convert.ToString(BitConverter.ToUInt16(bReadBattV, 0));
                string strBattV2 = Convert.ToString(BitConverter.ToUInt16(bReadBattV, 2));
                string strBattV3 = Convert.ToString(BitConverter.ToUInt16(bReadBattV, 4));
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.BattV, strBattV1 + ";" + strBattV2 + ";" + strBattV3);
            }

            progress.Report("GetTemp");
            byte[] bReadTemp = await myCommonCommands2.GetTempAsync(progress, cancelTokenSource.Token);
            // Two to five bytes give one reading, and six or more give three. Null or a single
            // byte stores "".
            if (bReadTemp == null || bReadTemp.Length < 2) m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.temperature, "");
            else if (bReadTemp.Length >= 2 && bReadTemp.Length < 6)
            {
                // Subtracts 2731 from the signed raw value and divides by 10.0, then formats to
                // one decimal place. A raw 2985 gives 254 / 10.0, which is "25.4", and a raw 2700
                // gives "-3.1".
                string strBattTemp = Convert.ToDouble((BitConverter.ToInt16(bReadTemp, 0) - 2731) / 10.0).ToString("0.0");
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.temperature, strBattTemp);
            }
            else if (bReadTemp.Length >= 6)
            {
                // Same conversion applied at offsets 0, 2 and 4, with the three results joined by
                // semicolons.
                string strBattTemp1 = Convert.ToDouble((BitConverter.ToInt16(bReadTemp, 0) - 2731) / 10.0).ToString("0.0");
                string strBattTemp2 = Convert.ToDouble((BitConverter.ToInt16(bReadTemp, 2) - 2731) / 10.0).ToString("0.0");
                string strBattTemp3 = Convert.ToDouble((BitConverter.ToInt16(bReadTemp, 4) - 2731) / 10.0).ToString("0.0");
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.temperature, strBattTemp1 + ";" + strBattTemp2 + ";" + strBattTemp3);
            }

            progress.Report("BREEZE_DEBUG_CMD1");
            // From here on each block reply is not decoded locally. Its bytes are converted to hex
            // text and given to SaveCMD with a tag string, and the integer that SaveCMD returns
            // through rtnInt is stored.
            byte[] bResultVariable = await myCommonCommands2.BREEZE_DEBUG_CMD1Async(progress, cancelTokenSource.Token);
            if (TestFunction.SaveCMD(Util.ByteArrayToHexString(bResultVariable), "BREEZE_DEBUG_CMD1", out rtnInt, out strMsg))
            {
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.MVolt, rtnInt);
            }
            else
            {
                // On failure the user sees SaveCMD's message and the method returns false at once.
                // Later reads are skipped, and results already added to m_Result are not removed
                // here.
                MessageBox.Show(strMsg);
                return false;
            }

            progress.Report("BREEZE_DEBUG_CMD2");
            byte[] bResultVariable2 = await myCommonCommands2.BREEZE_DEBUG_CMD2Async(progress, cancelTokenSource.Token); 
            // Same save-or-abort pattern. rtnInt now holds this call's result, stored under
            // MCurrent.
            if (TestFunction.SaveCMD(Util.ByteArrayToHexString(bResultVariable2), "BREEZE_DEBUG_CMD2", out rtnInt, out strMsg))
            {
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.MCurrent, rtnInt);
            }
            else
            {
                MessageBox.Show(strMsg);
                return false;
            }

            progress.Report("BREEZE_DEBUG_CMD3");
            byte[] bResultVariable3 = await myCommonCommands2.BREEZE_DEBUG_CMD3Async(progress, cancelTokenSource.Token); 
            // Same pattern again, stored under MFCC.
            if (TestFunction.SaveCMD(Util.ByteArrayToHexString(bResultVariable3), "BREEZE_DEBUG_CMD3", out rtnInt, out strMsg))
            {
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.MFCC, rtnInt);
            }
            else
            {
                MessageBox.Show(strMsg);
                return false;
            }

            progress.Report("BREEZE_DEBUG_CMD4");
            byte[] bResultVariable4 = await myCommonCommands2.BREEZE_DEBUG_CMD4Async(progress, cancelTokenSource.Token); 
            if (TestFunction.SaveCMD(Util.ByteArrayToHexString(bResultVariable4), "BREEZE_DEBUG_CMD4", out rtnInt, out strMsg))
            {
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.MDC, rtnInt);
            }
            else
            {
                MessageBox.Show(strMsg);
                return false;
            }

            progress.Report("BREEZE_DEBUG_CMD5");
            // The fifth and sixth debug commands follow the same pattern, stored under MDesignCap
            // and MStateofCharge.
            byte[] bResultVariable5 = await myCommonCommands2.BREEZE_DEBUG_CMD5Async(progress, cancelTokenSource.Token); 
            if (TestFunction.SaveCMD(Util.ByteArrayToHexString(bResultVariable5), "BREEZE_DEBUG_CMD5", out rtnInt, out strMsg))
            {
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.MDesignCap, rtnInt);
            }
            else
            {
                MessageBox.Show(strMsg);
                return false;
            }

            progress.Report("BREEZE_DEBUG_CMD6");
            byte[] bResultVariable6 = await myCommonCommands2.BREEZE_DEBUG_CMD6Async(progress, cancelTokenSource.Token); 
            if (TestFunction.SaveCMD(Util.ByteArrayToHexString(bResultVariable6), "BREEZE_DEBUG_CMD6", out rtnInt, out strMsg))
            {
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.MStateofCharge, rtnInt);
            }
            else
            {
                MessageBox.Show(strMsg);
                return false;
            }

            progress.Report("GetEEV_DCMPA");
            byte[] bResultVariable7 = await myCommonCommands2.GetEEV_DCMPAsync(progress, cancelTokenSource.Token);
            // The tag passed to SaveCMD is "EEV_DCMPA", which is not the same text as the progress
            // stage name above.
            if (TestFunction.SaveCMD(Util.ByteArrayToHexString(bResultVariable7), "EEV_DCMPA", out rtnInt, out strMsg))
            {
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.EEV_DC_MP_A, rtnInt);
            }
            else
            {
                MessageBox.Show(strMsg);
                return false;
            }

            progress.Report("GetEEV_CEDV");
            byte[] bResultVariable8 = await myCommonCommands2.GetEEV_CEDVAsync(progress, cancelTokenSource.Token);
            // Same save-or-abort pattern, tagged "EEV_CEDV".
            if (TestFunction.SaveCMD(Util.ByteArrayToHexString(bResultVariable8), "EEV_CEDV", out rtnInt, out strMsg))
            {
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.EEV_CEDV, rtnInt);
            }
            else
            {
                MessageBox.Show(strMsg);
                return false;
            }


            progress.Report("GetEEV_ACMP");
            byte[] bResultVariable9 = await myCommonCommands2.GetEEV_ACMPAsync(progress, cancelTokenSource.Token);
            // Same save-or-abort pattern, tagged "EEV_ACMP".
            if (TestFunction.SaveCMD(Util.ByteArrayToHexString(bResultVariable9), "EEV_ACMP", out rtnInt, out strMsg))
            {
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.EEV_ACMP, rtnInt);
            }
            else
            {
                MessageBox.Show(strMsg);
                return false;
            }


            progress.Report("GetEEV_FUNTION_PARAS");
            byte[] bResultVariable10 = await myCommonCommands2.GetEEV_FUNTION_PARASAsync(progress, cancelTokenSource.Token);
            // Last of the block reads. A failure here still returns false before any record tables
            // are read.
            if (TestFunction.SaveCMD(Util.ByteArrayToHexString(bResultVariable10), "EEV_FUNTION_PARAS", out rtnInt, out strMsg))
            {
                m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.EEV_FUNTION_PARAS, rtnInt);
            }
            else
            {
                MessageBox.Show(strMsg);
                return false;
            }


            // Record tables are read only when HardwareType is not the empty string. Otherwise the
            // method goes straight to returning true.
            if (HardwareType != "")
            {
                progress.Report("ProtectRecords");
                // Each request is two bytes: byte 0 selects the table (5 here, then 6 to 10
                // below), and byte 1 is the record number, starting at 1.
                Byte[] SendData = new Byte[2];
                SendData[0] = 5;
                List<CMD19_10> CMD19_10s = new List<CMD19_10>();
                // Asks for records 1 to 30 of this table.
                for (int recordNo = 1; recordNo < 31; recordNo++)
                {
                    // The same array is changed and resent on each pass. That is safe because each
                    // call is awaited before the next change.
                    SendData[1] = (byte)recordNo;
                    byte[] bResultVariable11 = await myCommonCommands2.GetFirstUsedTimeAsync(SendData,progress,cancelTokenSource.Token);
                    // A null reply ends the walk by setting recordNo to the bound. After the
                    // loop's increment it is 32, which fails the condition. A non-null reply that
                    // fails the check below is skipped, and the loop goes on to the next number.
                    if (bResultVariable11 != null)
                    {
                        // A record is kept only when the reply's byte 0 is at least the requested
                        // number and byte 1 equals it. For record 4 with reply {7, 4, ...} it is
                        // kept. With {3, 3, ...} it is not, and the loop continues.
                        if (recordNo <= bResultVariable11[0] && recordNo == bResultVariable11[1])
                        {
                            // Each kept record stores its number and the whole reply as hex text,
                            // including the two leading check bytes.
                            CMD19_10s.Add(new CMD19_10
                            {
                                NO = recordNo,
                                DATA = Util.ByteArrayToHexString(bResultVariable11)
                            });

                        }
                    }
                    else
                        recordNo = 31;
                }
                // The list is serialized to a JSON array of NO and DATA objects, and an empty list
                // becomes "[]". That text goes to SaveCMD tagged "ProtectRecords", with the same
                // abort-on-failure rule as the block reads.
                if (TestFunction.SaveCMD(JsonConvert.SerializeObject(CMD19_10s), "ProtectRecords", out rtnInt, out strMsg))
                {
                    m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.ProtectRecords, rtnInt);
                }
                else
                {
                    MessageBox.Show(strMsg);
                    return false;
                }

                progress.Report("BrokenRecords");
                // A new request array and list are made for each table, so no entries carry over
                // from the previous one.
                SendData = new Byte[2];
                SendData[0] = 6;
                CMD19_10s = new List<CMD19_10>();
                // Table 6 asks for records 1 to 8, and a null reply ends the loop at the bound 9.
                for (int recordNo = 1; recordNo < 9; recordNo++)
                {
                    SendData[1] = (byte)recordNo;
                    byte[] bResultVariable11 = await myCommonCommands2.GetFirstUsedTimeAsync(SendData, progress, cancelTokenSource.Token);
                    if (bResultVariable11 != null)
                    {
                        if (recordNo <= bResultVariable11[0] && recordNo == bResultVariable11[1])
                        {
                            CMD19_10s.Add(new CMD19_10
                            {
                                NO = recordNo,
                                DATA = Util.ByteArrayToHexString(bResultVariable11)
                            });

                        }
                    }
                    else
                        recordNo = 9;
                }
                if (TestFunction.SaveCMD(JsonConvert.SerializeObject(CMD19_10s), "BrokenRecords", out rtnInt, out strMsg))
                {
                    m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.BrokenRecords, rtnInt);
                }
                else
                {
                    MessageBox.Show(strMsg);
                    return false;
                }

                // Table 7 follows the same walk over records 1 to 10.
                progress.Report("ResetRecords");
                SendData = new Byte[2];
                SendData[0] = 7;
                CMD19_10s = new List<CMD19_10>();
                for (int recordNo = 1; recordNo < 11; recordNo++)
                {
                    SendData[1] = (byte)recordNo;
                    byte[] bResultVariable11 = await myCommonCommands2.GetFirstUsedTimeAsync(SendData, progress, cancelTokenSource.Token);
                    if (bResultVariable11 != null)
                    {
                        if (recordNo <= bResultVariable11[0] && recordNo == bResultVariable11[1])
                        {
                            CMD19_10s.Add(new CMD19_10
                            {
                                NO = recordNo,
                                DATA = Util.ByteArrayToHexString(bResultVariable11)
                            });

                        }
                    }
                    else
                        recordNo = 11;
                }
                if (TestFunction.SaveCMD(JsonConvert.SerializeObject(CMD19_10s), "ResetRecords", out rtnInt, out strMsg))
                {
                    m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.ResetRecords, rtnInt);
                }
                else
                {
                    MessageBox.Show(strMsg);
                    return false;
                }

                // Table 8 walks records 1 to 30, the same count as table 5.
                progress.Report("ChargeRecords");
                SendData = new Byte[2];
                SendData[0] = 8;
                CMD19_10s = new List<CMD19_10>();
                for (int recordNo = 1; recordNo < 31; recordNo++)
                {
                    SendData[1] = (byte)recordNo;
                    byte[] bResultVariable11 = await myCommonCommands2.GetFirstUsedTimeAsync(SendData, progress, cancelTokenSource.Token);
                    if (bResultVariable11 != null)
                    {
                        if (recordNo <= bResultVariable11[0] && recordNo == bResultVariable11[1])
                        {
                            CMD19_10s.Add(new CMD19_10
                            {
                                NO = recordNo,
                                DATA = Util.ByteArrayToHexString(bResultVariable11)
                            });

                        }
                    }
                    else
                        recordNo = 31;
                }
                if (TestFunction.SaveCMD(JsonConvert.SerializeObject(CMD19_10s), "ChargeRecords", out rtnInt, out strMsg))
                {
                    m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.ChargeRecords, rtnInt);
                }
                else
                {
                    MessageBox.Show(strMsg);
                    return false;
                }

                // Table 9 walks only records 1 to 5.
                progress.Report("First5ChargeRecords");
                SendData = new Byte[2];
                SendData[0] = 9;
                CMD19_10s = new List<CMD19_10>();
                for (int recordNo = 1; recordNo < 6; recordNo++)
                {
                    SendData[1] = (byte)recordNo;
                    byte[] bResultVariable11 = await myCommonCommands2.GetFirstUsedTimeAsync(SendData, progress, cancelTokenSource.Token);
                    if (bResultVariable11 != null)
                    {
                        if (recordNo <= bResultVariable11[0] && recordNo == bResultVariable11[1])
                        {
                            CMD19_10s.Add(new CMD19_10
                            {
                                NO = recordNo,
                                DATA = Util.ByteArrayToHexString(bResultVariable11)
                            });

                        }
                    }
                    else
                        recordNo = 6;
                }
                if (TestFunction.SaveCMD(JsonConvert.SerializeObject(CMD19_10s), "First5ChargeRecords", out rtnInt, out strMsg))
                {
                    m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.First5ChargeRecords, rtnInt);
                }
                else
                {
                    MessageBox.Show(strMsg);
                    return false;
                }

                // Table 10 walks records 1 to 20 and is the last table read.
                progress.Report("PoweroffRecords");
                SendData = new Byte[2];
                SendData[0] = 10;
                CMD19_10s = new List<CMD19_10>();
                for (int recordNo = 1; recordNo < 21; recordNo++)
                {
                    SendData[1] = (byte)recordNo;
                    byte[] bResultVariable11 = await myCommonCommands2.GetFirstUsedTimeAsync(SendData, progress, cancelTokenSource.Token);
                    if (bResultVariable11 != null)
                    {
                        if (recordNo <= bResultVariable11[0] && recordNo == bResultVariable11[1])
                        {
                            CMD19_10s.Add(new CMD19_10
                            {
                                NO = recordNo,
                                DATA = Util.ByteArrayToHexString(bResultVariable11)
                            });

                        }
                    }
                    else
                        recordNo = 21;
                }
                if (TestFunction.SaveCMD(JsonConvert.SerializeObject(CMD19_10s), "PoweroffRecords", out rtnInt, out strMsg))
                {
                    m_Result.AddExtendedResult(TestPointDefinition, 1, VehiclesDBAccess.ValueTypes.PoweroffRecords, rtnInt);
                }
                else
                {
                    MessageBox.Show(strMsg);
                    return false;
                }
            }
            // Reached only when every SaveCMD call succeeded, or when HardwareType is empty and
            // all block saves succeeded. Empty single-value reads do not prevent true.
            return true;
        }
    }
}
