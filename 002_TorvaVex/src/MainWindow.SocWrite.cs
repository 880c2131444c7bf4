using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TorvaVex.Functions;

namespace TorvaVex
{
    /// <summary>
    /// The SOC group (GroupBoxSOC): writing the SOC blocks of a log file to the battery and what
    /// the write needs around it.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>The SOC writes report on the firmware tab's second bar.</summary>
        private ProgressHandler ProgressUpdateSOC
        {
            get { return progress2; }
        }

        /// <summary>
        /// Writes the four blocks that ReadLog took from the chosen SOC file and reads each back.
        /// </summary>
        private async Task<bool> StartTestSOC(string[] socLog, string path, ProgressHandler progress)
        {
            return await WriteSOCAsync(socLog, progress, cancelTokenSource.Token);
        }

        /// <summary>Writes the SOC file held in SOC.zip beside the program.</summary>
        private async Task<bool> StartTestSOCOnline(ProgressHandler progress)
        {
            return await WriteSOCZipAsync(progress);
        }

        /// <summary>Writes the SOC file held in SOC.zip beside the program.</summary>
        private async Task<bool> StartTestSOCLocal(ProgressHandler progress)
        {
            return await WriteSOCZipAsync(progress);
        }

        /// <summary>Reads the battery's version and type and shows the version.</summary>
        private async Task<bool> StartTestSOCVersion(ProgressHandler progress)
        {
            bool succeed = await GetFirmwareVersionList();
            lblCurrentVersion.Content = OtherValues.BatteryVersion;
            return succeed;
        }

        /// <summary>
        /// The first .log entry of SOC.zip is read as ReadLog reads a chosen file and written.
        /// </summary>
        private async Task<bool> WriteSOCZipAsync(ProgressHandler progress)
        {
            string tempFile = Path.GetTempFileName();
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(AppDomain.CurrentDomain.BaseDirectory + "SOC.zip"))
                {
                    ZipArchiveEntry entry = zip.Entries.FirstOrDefault(en => en.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase));
                    if (entry == null)
                    {
                        MessageBox.Show("The SOC Zip holds no SOC File!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        return false;
                    }
                    entry.ExtractToFile(tempFile, true);
                }
                string[] socLog = ReadLog(tempFile);
                if (socLog == null)
                {
                    MessageBox.Show("The SOC File is Wrong!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
                return await WriteSOCAsync(socLog, progress, cancelTokenSource.Token);
            }
            finally
            {
                File.Delete(tempFile);
            }
        }

        /// <summary>After a SOC write the battery's values are read again.</summary>
        private async Task ReadSOCAfterWriteAsync(ProgressHandler progress, CancellationToken cancelToken, TestCourse.TestPointClass TestPointDefinition)
        {
            await ReadPowerDataTask(progress, cancelToken);
        }

        /// <summary>A failed SOC write: the battery did not take it or went offline.</summary>
        private void GotoFailBMSOffline()
        {
            MessageBox.Show(Ot.Gtm(Tg.CE_Errors, "NoCommunication", "No communication, please check if the battery is connected."), "SOC", MessageBoxButton.OK, MessageBoxImage.Error);
            SetControlEnable();
        }

        /// <summary>The tabs are locked while the SOC is written.</summary>
        private void SetControlUnEnable()
        {
            TabControl1.IsEnabled = false;
        }

        private void SetControlEnable()
        {
            TabControl1.IsEnabled = true;
        }

        private string byteArray2HexString(byte[] data)
        {
            return Util.ByteArrayToHexString(data);
        }
    }
}
