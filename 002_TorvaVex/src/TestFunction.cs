/*
 * Static helpers for loading firmware, storing images and commands in the database, and converting
 * images. Firmware bytes are read from a file or fetched as battery firmware, then padded into
 * 128-byte pages, with the page count left in MainWindow.PAGE_NUM for the caller. The Save methods
 * get new keys from the shared MainDBAccess ID generator and use them to insert rows inside a
 * transaction on a fresh connection. The image helpers convert between GDI+ bitmaps, byte arrays
 * and WPF image sources, freeing each HBITMAP once WPF has copied it. A flow document can be
 * written to an in-memory XPS package, and that stream can then be converted to a PDF file.
 */
using DBLib;
using static DBLib.DataSets.BaseTables;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using System.Windows.Xps;
using System.Printing;
using System.Windows.Documents.Serialization;
using System.Windows.Media;
using System.Drawing;
using Firmware;
using TorvaVex;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Data.Common;

namespace TorvaVex
{
    static class TestFunction
    {
        /// <summary>
        /// Concatenates a then b into a new array whose length is a.Length + b.Length. For example,
        /// 3 and 2 bytes give 5 bytes, with b starting at index 3. A null argument throws on
        /// .Length.
        /// </summary>
        public static byte[] copybyte(byte[] a, byte[] b)
        {
            byte[] c = new byte[a.Length + b.Length];
            a.CopyTo(c, 0);
            b.CopyTo(c, a.Length);
            return c;
        }
        /// <summary>
        /// Returns the firmware image padded with zero bytes up to a whole number of 128-byte
        /// pages, and sets MainWindow.PAGE_NUM to that page count. Offline it reads the file at
        /// path. Online it asks for battery firmware matching hardwareType and ignores path.
        /// </summary>
        public static byte[] LoadDataList(string path, bool IsOnline,string hardwareType)
        {
            // Reset first so that every null return leaves PAGE_NUM at 0 rather than a count from
            // an earlier load.
            MainWindow.PAGE_NUM = 0;
            byte[] LoadFileValue = null;
            if (!IsOnline)
            {
                LoadFileValue = System.IO.File.ReadAllBytes(path);
            }else  {
                FirmwareData firmwareData = Firmware.Firmware.GetFirmwareData(FirmwareType.Battery,hardwareType);
                if (firmwareData != null) {
                    LoadFileValue = firmwareData.ProgrammerFileAsbyteArray;
                }
            }
            // Reached when no firmware matches online; a missing offline file throws from
            // ReadAllBytes instead.
            if (LoadFileValue == null) {
                return null;
            }

                // Rounds up: 300 bytes give 2 full pages with 44 bytes left over, so PAGE_NUM is 3
                // and the buffer is 384 bytes, with its last 84 bytes zero. An empty file gives 0
                // pages and an empty array.
                uint loopcount_uint = Convert.ToUInt32(LoadFileValue.Length / (128));
                int remainderCount = LoadFileValue.Length % 128;
            MainWindow.PAGE_NUM = (remainderCount != 0) ? loopcount_uint + 1 : loopcount_uint;
                

            //바이트 크기를 초기화 해서
            byte[] data = new byte[MainWindow.PAGE_NUM * 128];

            // Copies the whole input to the start; the tail past its length keeps the zeros that a
            // new array holds.
            Buffer.BlockCopy(LoadFileValue, 0, data, 0, LoadFileValue.Length);
            return data;
        }


        /// <summary>
        /// Applies the same paging as LoadDataList to a buffer the caller already has. A null
        /// buffer yields null, with PAGE_NUM left at 0.
        /// </summary>
        public static byte[] LoadOnLineDataList(byte[] buffer)
        {
            MainWindow.PAGE_NUM = 0;
            if (buffer == null)
            {
                return null;
            }

            uint loopcount_uint = Convert.ToUInt32(buffer.Length / (128));
            int remainderCount = buffer.Length % 128;
            MainWindow.PAGE_NUM = (remainderCount != 0) ? loopcount_uint + 1 : loopcount_uint;


            //바이트 크기를 초기화 해서
            byte[] data = new byte[MainWindow.PAGE_NUM * 128];
            Buffer.BlockCopy(buffer, 0, data, 0, buffer.Length);
            return data;
        }

        /// <summary>
        /// Finds .bmp files anywhere under the application base directory and returns their full
        /// paths. Returns null rather than an empty array when there are none.
        /// </summary>
        public static string[] GetImages()
        {
            const string pattern = "\\.(bmp)$";
            const bool recurse = true;

            // Obtain all files in the application startup folder
            string[] filez = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.bmp", recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

            if (filez.Length == 0)
                return null;

            // If pattern string is null or empty: return all the files found
            if (String.IsNullOrEmpty(pattern))
                return filez;

            // Otherwise, filter by RegEx pattern
            Regex re = new Regex(pattern, RegexOptions.IgnoreCase);

            // The anchored, case-insensitive pattern keeps only paths that end in .bmp, so any
            // path the wildcard search returned that ends otherwise is dropped here.
            List<string> matches = new List<string>(filez.Length);

            foreach (string filePath in filez)
                if (re.IsMatch(filePath))
                    matches.Add(filePath);

            // An empty match list is reported as null, the same as finding no files.
            return (matches.Count == 0) ? null : matches.ToArray();
        }

        /// <summary>
        /// Gets the next VEHICLES_ID from the shared ID generator. When the generator reports
        /// anything but ALL_OK, it returns false with the generator's ErrorString, and
        /// TheNewVehiclesID stays 0.
        /// </summary>
        public static bool GetNewVehiclesID(out int TheNewVehiclesID, out string ErrorString)
        {
            TheNewVehiclesID = 0;
            ErrorString = string.Empty;

            // The cache size is set to 1 before every request; GetNewImageID and GetNewCMDID do
            // the same.
            DatabaseConnection.MainDBAccess.setIDCachSize(1);
            long TheNewID = 0;
            int iRetVal = DatabaseConnection.MainDBAccess.getNewID("VEHICLES", "VEHICLES_ID", ref TheNewID, ref ErrorString);
            if (iRetVal != DBLib.Errors.ErrorCode.ALL_OK)
            {
                return false;
            }

            TheNewVehiclesID = (int)TheNewID;

            return true;
        }
        /// <summary>
        /// Works like GetNewVehiclesID, but the table comes from the caller and the key column is
        /// IMAGE_ID. It is used for BATTERY_IMAGES and BATTERY_INPUT_IMAGES.
        /// </summary>
        public static bool GetNewImageID(string tableName, out int TheNewImageID, out string ErrorString)
        {
            TheNewImageID = 0;
            ErrorString = string.Empty;

            DatabaseConnection.MainDBAccess.setIDCachSize(1);
            long TheNewID = 0;
            int iRetVal = DatabaseConnection.MainDBAccess.getNewID(tableName, "IMAGE_ID", ref TheNewID, ref ErrorString);
            if (iRetVal != DBLib.Errors.ErrorCode.ALL_OK)
            {
                return false;
            }

            TheNewImageID = (int)TheNewID;

            return true;
        }

        /// <summary>
        /// Shows the newest known firmware for hardwareType in labelLast as "FW:x HW:y" and the
        /// last four characters of hardwareType in lBControlLast. Returns true only when
        /// labelLast's text equals label's text exactly. An empty hardwareType, or no firmware
        /// record, clears labelLast and returns false without touching lBControlLast.
        /// </summary>
        public static bool UpdateVersion(FirmwareType FY, string hardwareType, Label labelLast, Label label, Label lBControlLast)
        {
            bool bIsLatestFirmware = false;

            if (hardwareType != "")
            {
                FirmwareData firmwareData = Firmware.Firmware.GetFirmwareData(FY, hardwareType);
                if (firmwareData != null)
                {
                    labelLast.Content = "FW:" + firmwareData.FirmwareVersion + " HW:" + firmwareData.HardwareVersion;
                    // A hardwareType shorter than four characters makes Substring throw
                    // ArgumentOutOfRangeException.
                    lBControlLast.Content = hardwareType.Substring(hardwareType.Length - 4, 4);
                    // This is a plain string comparison, so label must hold the installed version
                    // in the same "FW:... HW:..." layout, down to spacing and case.
                    if (labelLast.Content.ToString() == label.Content.ToString())
                        bIsLatestFirmware = true;
                    else
                        bIsLatestFirmware = false;
                }
                else
                {
                    labelLast.Content = "";
                    return bIsLatestFirmware;
                }
            }
            else
            {
                labelLast.Content = "";
                return bIsLatestFirmware;
            }

            return bIsLatestFirmware;
        }
        /// <summary>
        /// Works like the overload above, without the hardware-suffix label.
        /// </summary>
        public static bool UpdateVersion(FirmwareType FY, string hardwareType, Label labelLast, Label label)
        {
            bool bIsLatestFirmware = false;

            if (hardwareType != "")
            {
                FirmwareData firmwareData = Firmware.Firmware.GetFirmwareData(FY, hardwareType);
                if (firmwareData != null)
                {
                    labelLast.Content = "FW:" + firmwareData.FirmwareVersion + " HW:" + firmwareData.HardwareVersion;
                    if (labelLast.Content.ToString() == label.Content.ToString())
                        bIsLatestFirmware = true;
                    else
                        bIsLatestFirmware = false;
                }
                else
                {
                    labelLast.Content = "";
                    return bIsLatestFirmware;
                }
            }
            else
            {
                labelLast.Content = "";
                return bIsLatestFirmware;
            }

            return bIsLatestFirmware;
        }
        /// <summary>
        /// Writes the viewer's flow document, paged by its paginator, into an XPS package held in a
        /// new MemoryStream, which is the form MemoryStreamToPDF takes.
        /// </summary>
        public static MemoryStream SaveXPSData(FlowDocumentPageViewer m_doc)
        {
            MemoryStream lMemoryStream = new MemoryStream();
            System.IO.Packaging.Package package = System.IO.Packaging.Package.Open(lMemoryStream, FileMode.Create);

            XpsDocument doc = new XpsDocument(package);

            XpsDocumentWriter writer = XpsDocument.CreateXpsDocumentWriter(doc);
            writer.Write(m_doc.Document.DocumentPaginator);
            // The document and package are closed before returning so that their parts are written
            // out to the stream.
            doc.Close();
            package.Close();
            return lMemoryStream;
        }

        /// <summary>
        /// Reads the XPS package from the stream and writes it as a PDF to pdffilename through
        /// PdfSharp's XPS converter.
        /// </summary>
        public static void MemoryStreamToPDF(MemoryStream lMemoryStream, string pdffilename)
        {
            PdfSharp.Xps.XpsModel.XpsDocument xpsdocument = PdfSharp.Xps.XpsModel.XpsDocument.Open(lMemoryStream);
            PdfSharp.Xps.XpsConverter.Convert(xpsdocument, pdffilename, 0);
        }

        /// <summary>
        /// Encodes the bitmap in BMP format and returns the encoded file bytes, header included.
        /// </summary>
        public static byte[] ConvertToByte(System.Drawing.Bitmap bp)
        {
            MemoryStream stream = new MemoryStream();
            bp.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
            byte[] datas = stream.ToArray();
            return datas;
        }

        /// <summary>
        /// Decodes image bytes. The MemoryStream stays open because the returned image reads from
        /// it for as long as the image lives.
        /// </summary>
        public static System.Drawing.Image ReturnImage(byte[] streamByte)
        {
            MemoryStream ms = new MemoryStream(streamByte);
            System.Drawing.Image returnImage = System.Drawing.Image.FromStream(ms);
            return returnImage;
        }
        /// <summary>
        /// Stores data under name in BATTERY_IMAGES. When exactly one row has that name, its
        /// IMAGEDATA is replaced; otherwise a new row with a fresh IMAGE_ID is added. Returns false
        /// with ErrorString set when no ID can be had or any step throws.
        /// </summary>
        public static bool SaveBatteryImages(byte[] data, string name, out string ErrorString)
        {
            ErrorString = string.Empty;
            
            try
            {
                BaseDbConnection DBConn = DbBasis.PrimaryDB.BaseDbConnection;
                using (DbConnection TheConnection = DBConn.GetNewConnection())
                {
                    TheConnection.Open();
                    // The select, the insert or update, and the commit share this transaction, so
                    // the change is stored only when Commit runs.
                    DbTransaction upgradeTransaction = TheConnection.BeginTransaction();

                    // Single quotes are doubled so that the name stays one SQL string literal; a
                    // null name is searched as the empty string.
                    string safeName = (name ?? string.Empty).Replace("'", "''");
                    DbDataAdapter TheAdapter = DBConn.GetDataAdapter("SELECT * FROM BATTERY_IMAGES WHERE NAME = '"+ safeName + "'", TheConnection, upgradeTransaction);
                    BATTERY_IMAGESDataTable SqlTable = new BATTERY_IMAGESDataTable();
                    TheAdapter.Fill(SqlTable);

                    // Zero matches take the insert branch, and so do two or more matches.
                    if (SqlTable.Rows.Count != 1)
                    {
                        int imageId = 0;
                        // Returning here skips Commit, so nothing is written; the using block
                        // still disposes the connection.
                        if (!GetNewImageID("BATTERY_IMAGES", out imageId, out ErrorString))
                        {
                            return false;
                        }

                        BATTERY_IMAGESRow TheRow = SqlTable.NewBATTERY_IMAGESRow();
                        TheRow.IMAGE_ID = imageId;
                        TheRow.NAME = name;
                        TheRow.IMAGEDATA = data;
                        
                        SqlTable.AddBATTERY_IMAGESRow(TheRow);
                        // Update sees the new row as added and issues an insert; in the else
                        // branch, the changed row is sent as an update.
                        TheAdapter.Update(SqlTable);
                    }
                    else
                    {
                        SqlTable[0].IMAGEDATA = data;
                        TheAdapter.Update(SqlTable);
                    }
                    upgradeTransaction.Commit();
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Inserts a new BATTERY_INPUT_IMAGES row with a fresh IMAGE_ID and returns that ID in
        /// mImageID. No existing row is looked up by name.
        /// </summary>
        public static bool SaveOtherImages(byte[] data, string name, out int mImageID, out string ErrorString)
        {
            mImageID = 0;
            ErrorString = string.Empty;

            try
            {
                BaseDbConnection DBConn = DbBasis.PrimaryDB.BaseDbConnection;
                using (DbConnection TheConnection = DBConn.GetNewConnection())
                {
                    TheConnection.Open();
                    DbTransaction upgradeTransaction = TheConnection.BeginTransaction();

                    // The query ties the adapter to the table and fills at most the row with
                    // IMAGE_ID 1; the code below adds a row whatever this returned.
                    DbDataAdapter TheAdapter = DBConn.GetDataAdapter("SELECT * FROM BATTERY_INPUT_IMAGES WHERE IMAGE_ID = 1", TheConnection, upgradeTransaction);
                    BATTERY_INPUT_IMAGESDataTable SqlTable = new BATTERY_INPUT_IMAGESDataTable();
                    TheAdapter.Fill(SqlTable);

                    {
                        if (!GetNewImageID("BATTERY_INPUT_IMAGES", out mImageID, out ErrorString))
                        {
                            return false;
                        }

                        BATTERY_INPUT_IMAGESRow TheRow = SqlTable.NewBATTERY_INPUT_IMAGESRow();
                        TheRow.IMAGE_ID = mImageID;
                        TheRow.NAME = name;
                        TheRow.IMAGEDATA = data;

                        SqlTable.AddBATTERY_INPUT_IMAGESRow(TheRow);
                        TheAdapter.Update(SqlTable);
                    }
                    upgradeTransaction.Commit();
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reads every BATTERY_IMAGES row into a list keyed and sorted by NAME. Any failure returns
        /// null rather than a partial list.
        /// </summary>
        public static SortedList<string, byte[]> LoadImages()
        {
            SortedList< string, byte[] > imageList = new SortedList<string, byte[]>();
            try
            {
                BaseDbConnection DBConn = DbBasis.PrimaryDB.BaseDbConnection;
                var lSelectSqlTable = new BATTERY_IMAGESDataTable();
                var SelectString = new StringBuilder();
                SelectString.Append("Select * from BATTERY_IMAGES");
                using (DbConnection lDbConnection = DBConn.GetNewConnection())
                {
                    // Fill opens the closed connection for the read and closes it again
                    // afterwards.
                    DbDataAdapter lSelectDataAdapter = DBConn.GetDataAdapter(SelectString.ToString(), lDbConnection);
                    var lRecordsFilled = lSelectDataAdapter.Fill(lSelectSqlTable);
                }
               
                foreach (BATTERY_IMAGESRow lSelime in lSelectSqlTable.Rows)
                {
                    // SortedList.Add throws on a duplicate name, and the catch turns that into a
                    // null result.
                    imageList.Add(lSelime.NAME, lSelime.IMAGEDATA);
                }
                return imageList;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// Frees a GDI object such as the HBITMAP that GetHbitmap creates.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Copies the GDI image into a new Bitmap and hands its HBITMAP to WPF, which copies the
        /// pixels; the HBITMAP and the Bitmap are freed afterwards.
        /// </summary>
        public static System.Windows.Media.ImageSource ImageGDIToWpf(System.Drawing.Image image)
        {
            using (Bitmap bitmap = new Bitmap(image))
            {
                var hBitmap = bitmap.GetHbitmap();
                var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                DeleteObject(hBitmap);
                return source;
            }
        }
        /// <summary>
        /// GDI+ reads an image from its stream for as long as the image lives, so a copy that
        /// does not need the stream is returned.
        /// </summary>
        public static System.Drawing.Bitmap byteArrayToBitmapImage(byte[] bytelist)
        {
        MemoryStream ms = new MemoryStream(bytelist);
            System.Drawing.Image streamImage = System.Drawing.Image.FromStream(ms);
            System.Drawing.Bitmap bitmapImage = new System.Drawing.Bitmap(streamImage);
            streamImage.Dispose();
            ms.Close();
            return bitmapImage;
        }

        /// <summary>
        /// Encodes the WPF image as BMP into a MemoryStream and decodes that with GDI+. The stream
        /// is left open because the returned image reads from it.
        /// </summary>
        static System.Drawing.Image ImageWpfToGDI(System.Windows.Media.ImageSource image)
        {
            // Convert the WPF image (Image.Source) back to a System.Drawing.Image
            MemoryStream ms = new MemoryStream();
            var encoder = new System.Windows.Media.Imaging.BmpBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(
                                image as System.Windows.Media.Imaging.BitmapSource));
            encoder.Save(ms);
            ms.Flush();
            return System.Drawing.Image.FromStream(ms);
        }

        /// <summary>
        /// Redraws the whole of bmp, stretched into a newWidth by newHeight canvas with bicubic
        /// filtering, and returns it as a WPF source. The aspect ratio is not kept, so 200x100
        /// resized to 50x50 halves the height but quarters the width. Any exception, such as one
        /// from a zero or negative size, yields null.
        /// </summary>
        public static System.Windows.Media.ImageSource ResizeImage(Bitmap bmp, int newWidth, int newHeight)
        {
            try
            {
                using (Bitmap bmap = new Bitmap(newWidth, newHeight))
                {
                    Graphics g = Graphics.FromImage(bmap);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(bmp, new Rectangle(0, 0, newWidth, newHeight), new Rectangle(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel);
                    g.Dispose();
                    // WPF copies the pixels from the HBITMAP, so the HBITMAP is deleted right
                    // after, while bmap is still alive.
                    IntPtr hBitmap = bmap.GetHbitmap();
                    System.Windows.Media.ImageSource source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    DeleteObject(hBitmap);
                    return source;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Inserts a new BATTERY_CMD row holding name and data under a fresh CMD_ID, returns that
        /// ID in CMD_ID, and commits. As in SaveOtherImages, the select only shapes the adapter.
        /// Failures are also written to the error log before returning false.
        /// </summary>
        public static bool SaveCMD(string data, string name, out int CMD_ID, out string ErrorString)
        {
            CMD_ID = 0;
            ErrorString = string.Empty;

            try
            {
                BaseDbConnection DBConn = DbBasis.PrimaryDB.BaseDbConnection;
                using (DbConnection TheConnection = DBConn.GetNewConnection())
                {
                    TheConnection.Open();
                    DbTransaction upgradeTransaction = TheConnection.BeginTransaction();

                    DbDataAdapter TheAdapter = DBConn.GetDataAdapter("SELECT * FROM BATTERY_CMD WHERE CMD_ID = 1", TheConnection, upgradeTransaction);
                    BATTERY_CMDDataTable SqlTable = new BATTERY_CMDDataTable();
                    TheAdapter.Fill(SqlTable);

                    {
                        if (!GetNewCMDID("BATTERY_CMD", out CMD_ID, out ErrorString))
                        {
                            return false;
                        }

                        BATTERY_CMDRow TheRow = SqlTable.NewBATTERY_CMDRow();
                        TheRow.CMD_ID = CMD_ID;
                        TheRow.NAME = name;
                        TheRow.DATA = data;

                        SqlTable.AddBATTERY_CMDRow(TheRow);
                        TheAdapter.Update(SqlTable);
                    }
                    upgradeTransaction.Commit();
                }
                return true;
            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                ErrorString = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Works like GetNewImageID, but for the CMD_ID column of the caller's table.
        /// </summary>
        public static bool GetNewCMDID(string tableName, out int TheNewCMDID, out string ErrorString)
        {
            TheNewCMDID = 0;
            ErrorString = string.Empty;

            DatabaseConnection.MainDBAccess.setIDCachSize(1);
            long TheNewID = 0;
            int iRetVal = DatabaseConnection.MainDBAccess.getNewID(tableName, "CMD_ID", ref TheNewID, ref ErrorString);
            if (iRetVal != DBLib.Errors.ErrorCode.ALL_OK)
            {
                return false;
            }

            TheNewCMDID = (int)TheNewID;

            return true;
        }
    }

}
