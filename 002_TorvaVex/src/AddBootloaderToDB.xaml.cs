/*
 * A dialog for keeping bootloader .bin files for one firmware type in the PROGFILES table,
 * showing, adding, replacing and removing them. The constructor fixes the firmware type name and
 * the user, and every query filters on that type name. Window_Loaded fills the grid through
 * LoadDataFromDatabase. Selecting a grid row copies its values into the text boxes, and
 * UpdateStatus then relabels the import button. Its click handler reads that label to choose
 * between a new import and a change of the selected file. Import and change both zip the file,
 * store it, read it back and compare the unzipped bytes with the original before reporting
 * success.
 */
using DBLib;
using static DBLib.DataSets.BaseTables;
using Microsoft.Win32;
using Newtonsoft.Json;
using TorvaVex.Functions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace TorvaVex
{
    /// <summary>
    /// Interaction logic for AddBootloaderToDB.xaml
    /// </summary>
    public partial class AddBootloaderToDB : Window
    {
        /// <summary>
        /// One grid row, filled by position from the first four PROGFILES columns. It is a struct,
        /// so each Add in LoadDataFromDatabase stores a copy, and reusing one variable in the loop
        /// is harmless.
        /// </summary>
        public struct listfile
        {
            public int MapID { get; set; }
            public string ProgFileName { get; set; }
            public string FirmwareVersion { get; set; }
            public string HardwareVersion { get; set; }
        };

        /// <summary>
        /// The enum member name of the firmware type. It is put into every WHERE clause and also
        /// selects which file-name pattern the version parsing uses.
        /// </summary>
        string Firmware = "";
        /// <summary>
        /// Written to the ACCOUNT column of each row that is imported or changed.
        /// </summary>
        string User = "";

        /// <summary>
        /// The grid's item source. It is rebuilt on each reload.
        /// </summary>
        List<listfile> infolist = new List<listfile>();

        public AddBootloaderToDB(string user, FirmwareType FY)
        {
            InitializeComponent();

            User = user;
            Firmware = Enum.GetName(typeof(FirmwareType), FY);
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, for example A'B
        /// becomes A''B. A null input is returned as null.
        /// </summary>
        static string SqlText(string value)
        {
            if (value == null)
                return value;
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Rebuilds infolist from every PROGFILES row of the current firmware type and binds it to
        /// the grid. It then clears the detail boxes, so the import button returns to its "Import"
        /// label.
        /// </summary>
        private void LoadDataFromDatabase()
        {
            infolist = new List<listfile>();
            TextBoxInfo.Content = "";

            try
            {
                using (var threadConnection = DbBasis.PrimaryDB.BaseDbConnection.GetNewConnection())
                {
                    DataTable dtempdevicen = new DataTable();

                    string securesql = "SELECT * FROM PROGFILES WHERE FIRMWARETYPE = '" + Firmware + "'";

                    using (IDbConnection DBcon = DbBasis.PrimaryDB.GetDbConnection())
                    {
                        DBcon.Open();
                        ZRDataAdapter da = DbBasis.PrimaryDB.ZRDataAdapter(securesql, DBcon);
                        // Fill runs the query on the connection opened just above, and the using
                        // block closes that connection after the rows are copied into the table.
                        da.Fill(dtempdevicen);
                    }

                    listfile ls = new listfile();

                    if (dtempdevicen.Rows.Count > 0)
                    {
                        for (int i = 0; i < dtempdevicen.Rows.Count; i++)
                        {
                            // Reading is by column position, not by name. A first column that is
                            // not a boxed Int32 makes the cast throw, and the catch below reports
                            // that.
                            ls.MapID = (Int32)dtempdevicen.Rows[i][0];
                            ls.ProgFileName = dtempdevicen.Rows[i][1].ToString();
                            ls.FirmwareVersion = dtempdevicen.Rows[i][2].ToString();
                            ls.HardwareVersion = dtempdevicen.Rows[i][3].ToString();
                            infolist.Add(ls);
                        }
                    }
                    else
                    {
                        // With no rows the grid is still rebound further down, to the empty list,
                        // and this label explains why it is empty.
                        TextBoxInfo.Content = "No required Program files in Database.";
                    }
                }
            }
            catch (Exception mye)
            {
                MessageBox.Show(mye.ToString(), "Load Progfiles Error", MessageBoxButton.OK, MessageBoxImage.Error);

                // The early return skips the rebinding, so after a load error the grid keeps the
                // rows from the previous load.
                return;
            }

            DataGridOverview.ItemsSource = infolist;
            TextBoxProgFilesProgFileName.Text = "";
            TextBoxProgFilesFWVersion.Text = "";
            TextBoxProgFilesHWVersion.Text = "";

            UpdateStatus();
        }

        /// <summary>
        /// Derives the import button label from whether a file name is shown.
        /// ButtonImportProgrammerFile_Click compares these exact strings, so a change to either
        /// text must be made in both places.
        /// </summary>
        void UpdateStatus()
        {
            if (TextBoxProgFilesProgFileName.Text != "")
            {
                ButtonImportProgrammerFile.Content = "Change programer file";
            }
            else
            {
                ButtonImportProgrammerFile.Content = "Import programer file";
            }
        }

        void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Lets the window be dragged by any point where a left-button press reaches this
                // handler.
                this.DragMove();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadDataFromDatabase();
        }

        private void ButtonClearSelection_Click(object sender, RoutedEventArgs e)
        {
            ClearSelect();
        }

        /// <summary>
        /// Drops the selection and the detail values and hides the delete button. The "Import"
        /// label comes back through UpdateStatus because the name box is now empty.
        /// </summary>
        void ClearSelect()
        {
            DataGridOverview.UnselectAll();

            TextBoxProgFilesFWVersion.Text = "";
            TextBoxProgFilesProgFileName.Text = "";
            TextBoxProgFilesHWVersion.Text = "";
            ButtonDeleteProgrammerFile.Visibility = Visibility.Collapsed;

            UpdateStatus();
        }

        private void ButtonDeleteProgrammerFile_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult m = MessageBox.Show("Do really want to Delete the programer file?", "Warning", MessageBoxButton.YesNo);
            if (m == MessageBoxResult.Yes)
            {
                DeleteProgrammerFile();
                // The reload runs even when the delete failed, and the grid then shows what the
                // table really holds.
                LoadDataFromDatabase();
                ButtonDeleteProgrammerFile.Visibility = Visibility.Collapsed;
            }
        }

        private void DataGridOverview_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectedItem is null after UnselectAll or a reload, and skipping that case keeps the
            // boxes as they were cleared.
            if (DataGridOverview.SelectedItem != null)
            {
                // The unboxing cast holds because ItemsSource is always a List<listfile>.
                listfile ls = (listfile)DataGridOverview.SelectedItem;
                TextBoxProgFilesProgFileName.Text = ls.ProgFileName;
                TextBoxProgFilesFWVersion.Text = ls.FirmwareVersion;
                TextBoxProgFilesHWVersion.Text = ls.HardwareVersion;
                ButtonDeleteProgrammerFile.Visibility = Visibility.Visible;

                UpdateStatus();
            }
        }

        private void ButtonImportProgrammerFile_Click(object sender, RoutedEventArgs e)
        {
            // The button label chooses the action. Neither action changes the label, so at most
            // one of the two branches runs.
            if (ButtonImportProgrammerFile.Content.ToString() == "Import programer file")
                ImportProgrammerFile();

            if (ButtonImportProgrammerFile.Content.ToString() == "Change programer file")
                ChangeProgrammerFile();

            // Runs on every click, including a cancelled dialog or a failed import.
            LoadDataFromDatabase();
        }

        /// <summary>
        /// Adds a new file or overwrites a stored one of the same name and type. It reads the
        /// chosen file, parses the versions from its name, saves the row, then reads it back to
        /// verify. Any failure is logged and shown, and DialogResult stays unset.
        /// </summary>
        void ImportProgrammerFile()
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "BootLoader(*.bin)|*.bin";          //Choose File Filter
                openFileDialog.FilterIndex = 1;
                openFileDialog.RestoreDirectory = true;                     //Memory Path

                // ShowDialog returns a nullable bool. .Value is read directly, and a cancelled
                // dialog gives false, which skips the import.
                if (openFileDialog.ShowDialog().Value == true)
                {
                    FileStream filestream = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read);
                    BinaryReader streamreader = new BinaryReader(filestream, Encoding.UTF8);
                    int fleng = (int)filestream.Length;                     //Get the length of file

                    byte[] filebuffer = new byte[fleng];
                    streamreader.Read(filebuffer, 0, filebuffer.Length);
                    filestream.Close();

                    // The stored name has no folder and no extension. It is the key used with the
                    // firmware type, and it is also the text the versions are parsed from.
                    string progfilename = System.IO.Path.GetFileNameWithoutExtension(openFileDialog.FileName);

                    using (var threadConnection = DbBasis.PrimaryDB.BaseDbConnection.GetNewConnection())
                    {
                        string securesql = "SELECT * FROM PROGFILES WHERE FIRMWARETYPE = '" + Firmware + "' AND PROGFILENAME = '" + SqlText(progfilename) + "'";

                        DbCommandBuilder cmb;
                        DbDataAdapter da = DbBasis.PrimaryDB.BaseDbConnection.GetDataAdapter(securesql, threadConnection, out cmb);
                        PROGFILESDataTable ldt = new PROGFILESDataTable();
                        da.Fill(ldt);

                        PROGFILESRow lr;
                        // A row with the same firmware type and name is reused, so importing the
                        // same name again overwrites that row instead of adding a second one.
                        if (ldt.Count > 0)
                        {
                            lr = ldt[0];
                        }
                        else
                        {
                            lr = ldt.NewPROGFILESRow();
                            ldt.AddPROGFILESRow(lr);
                        }

                        // The file is stored zipped. Further down, the same bytes are unzipped
                        // again from the database to prove the round trip.
                        lr.BINTEXT = ZipUnzip.GetZipedBytes(filebuffer);
                        lr.ACCOUNT = User;
                        lr.FIRMWARETYPE = Firmware;
                        lr.PROGFILENAME = progfilename;
                        //1st version of file name like 'ProgrammerFO4HC_V1.0_V1.15'

                        if (Firmware == "ControlMode" || Firmware == "StandardMode" || Firmware == "DynamicMode")
                        {
                            // Splits on dots, dashes and underscores and takes the second piece.
                            // For Prog_V1.2 the pieces are Prog, V1, 2, so the firmware version is
                            // V1. A name with only one piece throws an index error, which is
                            // reported by the catch.
                            lr.FIRMWAREVERSION = progfilename.Split(new string[] { ".", "-", "_" }, StringSplitOptions.RemoveEmptyEntries)[1];
                            lr.HARDWAREVERSION = "-";
                        }
                        else if (Firmware == "FennevelControl")
                        {
                            // Expects Name_FW_HW. For Boot_12_3 the firmware version is 12 and the
                            // hardware version is 3. Fewer than three pieces throws.
                            lr.FIRMWAREVERSION = progfilename.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries)[1];
                            lr.HARDWAREVERSION = progfilename.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries)[2];
                        }
                        else
                        {
                            // The default pattern splits on "_V". For Prog_V12_V3 the pieces are
                            // Prog, 12, 3, giving V12 and V3. Each piece must be digits only,
                            // otherwise the import stops with the localized version error.
                            if (progfilename.IndexOf("V") >= 0)
                            {
                                string[] strArray = progfilename.Split(new string[] { "_V" }, StringSplitOptions.RemoveEmptyEntries);
                                if (strArray.Length >= 2)
                                {
                                    lr.FIRMWAREVERSION = "V" + strArray[1];
                                    Match vmatch = Regex.Match(strArray[1], @"^[0-9]+$");
                                    if (!vmatch.Success)
                                        throw new Exception(Ot.Gtm(Tg.CE_Errors, "WrongFileVersion", "Please add the version into file name!"));
                                }
                                if (strArray.Length >= 3)
                                {
                                    lr.HARDWAREVERSION = "V" + strArray[2];
                                    Match vmatch = Regex.Match(strArray[2], @"^[0-9]+$");
                                    if (!vmatch.Success)
                                        throw new Exception(Ot.Gtm(Tg.CE_Errors, "WrongFileVersion", "Please add the version into file name!"));
                                }
                            }
                        }

                        // A name that gives only a firmware version leaves the hardware version
                        // unset on a new row, and this check rejects it. A reused row keeps its
                        // earlier versions when the name gives none, and so passes.
                        if (string.IsNullOrEmpty(lr.FIRMWAREVERSION) || string.IsNullOrEmpty(lr.HARDWAREVERSION))
                        {
                            throw new Exception(Ot.Gtm(Tg.CE_Errors, "WrongFileVersion", "Please add the version into file name!"));
                        }

                        // Writes the insert or update through the adapter made with the command
                        // builder for this SELECT.
                        da.Update(ldt);

                        // Reads the row again by the same key, so the comparison below uses what
                        // the database actually returned, not the in-memory row.
                        securesql = "SELECT * FROM PROGFILES WHERE FIRMWARETYPE = '" + Firmware + "' AND PROGFILENAME = '" + SqlText(progfilename) + "'";
                        da = DbBasis.PrimaryDB.BaseDbConnection.GetDataAdapter(securesql, threadConnection, out cmb);
                        ldt = new PROGFILESDataTable();
                        da.Fill(ldt);

                        //Veriy
                        byte[] verfyBuffer = ZipUnzip.GetBytesFromZipedBytes(ldt[0].BINTEXT);
                        // The loop names the first differing byte. A shorter unzipped copy ends in
                        // an index error, which the catch below reports like a mismatch; a longer
                        // one fails after the loop.
                        if (!verfyBuffer.SequenceEqual(filebuffer))
                        {
                            for (int i = 0; i < filebuffer.Length; i++)
                            {
                                if (verfyBuffer[i] != filebuffer[i])
                                    throw new Exception("Zip-Unzip VERIFY creates an error" + i);
                            }
                            throw new Exception("Zip-Unzip VERIFY creates an error" + filebuffer.Length);
                        }
                    }
                    // Reached only after the read-back matched, because any mismatch throws into
                    // the catch before this point.
                    MessageBox.Show("Programer file Imported");
                    // Setting DialogResult closes the dialog, once the file is stored.
                    DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                Util.ErrorLogTxt(ex);
                MessageBox.Show(ex.Message, "Import programmer file error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Replaces the file of the row chosen in the grid with a new file. The row is found by the
        /// name in the text box, and its name and versions are then taken from the new file's name,
        /// so the stored row is renamed when the two names differ.
        /// </summary>
        void ChangeProgrammerFile()
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "BootLoader(*.bin)|*.bin";          //Choose File Filter
                openFileDialog.FilterIndex = 1;
                openFileDialog.RestoreDirectory = true;                     //Memory Path

                if (openFileDialog.ShowDialog().Value == true)
                {
                    FileStream filestream = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read);
                    BinaryReader streamreader = new BinaryReader(filestream, Encoding.UTF8);
                    int fleng = (int)filestream.Length;                     //Get the length of file

                    byte[] filebuffer = new byte[fleng];
                    streamreader.Read(filebuffer, 0, filebuffer.Length);
                    filestream.Close();

                    string progfilename = System.IO.Path.GetFileNameWithoutExtension(openFileDialog.FileName);

                    using (var threadConnection = DbBasis.PrimaryDB.BaseDbConnection.GetNewConnection())
                    {
                        // The key is the trimmed name shown in the text box, not the new file's
                        // name. It must match a stored row exactly.
                        string securesql = "SELECT * FROM PROGFILES WHERE FIRMWARETYPE = '" + Firmware + "' AND PROGFILENAME = '" + SqlText(TextBoxProgFilesProgFileName.Text.Trim()) + "'";

                        DbCommandBuilder cmb;
                        DbDataAdapter da = DbBasis.PrimaryDB.BaseDbConnection.GetDataAdapter(securesql, threadConnection, out cmb);
                        PROGFILESDataTable ldt = new PROGFILESDataTable();
                        da.Fill(ldt);

                        PROGFILESRow lr;
                        // Assumes the selected row still exists. An empty result throws here, and
                        // the catch clears the selection and shows the error.
                        lr = ldt[0];

                        lr.BINTEXT = ZipUnzip.GetZipedBytes(filebuffer);
                        lr.FIRMWARETYPE = Firmware;
                        lr.ACCOUNT = User;
                        // Setting the new name on the found row turns the update into a rename.
                        lr.PROGFILENAME = progfilename;     //1st version of file name like 'ProgrammerFO4HC_V1.0_V1.15'

                        // Version parsing follows the same per-type file-name patterns as
                        // ImportProgrammerFile, so the two copies must be changed together.
                        if (Firmware == "ControlMode" || Firmware == "StandardMode" || Firmware == "DynamicMode")
                        {
                            lr.FIRMWAREVERSION = progfilename.Split(new string[] { ".", "-", "_" }, StringSplitOptions.RemoveEmptyEntries)[1];
                            lr.HARDWAREVERSION = "-";
                        }
                        else if (Firmware == "FennevelControl")
                        {
                            lr.FIRMWAREVERSION = progfilename.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries)[1];
                            lr.HARDWAREVERSION = progfilename.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries)[2];
                        }
                        else
                        {
                            if (progfilename.IndexOf("V") >= 0)
                            {
                                string[] strArray = progfilename.Split(new string[] { "_V" }, StringSplitOptions.RemoveEmptyEntries);
                                if (strArray.Length >= 2)
                                {
                                    lr.FIRMWAREVERSION = "V" + strArray[1];
                                    Match vmatch = Regex.Match(strArray[1], @"^[0-9]+$");
                                    if (!vmatch.Success)
                                        throw new Exception(Ot.Gtm(Tg.CE_Errors, "WrongFileVersion", "Please add the version into file name!"));
                                }
                                if (strArray.Length >= 3)
                                {
                                    lr.HARDWAREVERSION = "V" + strArray[2];
                                    Match vmatch = Regex.Match(strArray[2], @"^[0-9]+$");
                                    if (!vmatch.Success)
                                        throw new Exception(Ot.Gtm(Tg.CE_Errors, "WrongFileVersion", "Please add the version into file name!"));
                                }
                            }
                        }

                        if (string.IsNullOrEmpty(lr.FIRMWAREVERSION) || string.IsNullOrEmpty(lr.HARDWAREVERSION))
                        {
                            throw new Exception(Ot.Gtm(Tg.CE_Errors, "WrongFileVersion", "Please add the version into file name!"));
                        }

                        da.Update(ldt);

                        // Verification looks the row up under the new file's name, because that is
                        // the name the update just stored.
                        securesql = "SELECT * FROM PROGFILES WHERE FIRMWARETYPE = '" + Firmware + "' AND PROGFILENAME = '" + SqlText(progfilename) + "'";
                        da = DbBasis.PrimaryDB.BaseDbConnection.GetDataAdapter(securesql, threadConnection, out cmb);
                        ldt = new PROGFILESDataTable();
                        da.Fill(ldt);

                        //Veriy
                        byte[] verfyBuffer = ZipUnzip.GetBytesFromZipedBytes(ldt[0].BINTEXT);
                        // The same comparison as in ImportProgrammerFile.
                        if (!verfyBuffer.SequenceEqual(filebuffer))
                        {
                            for (int i = 0; i < filebuffer.Length; i++)
                            {
                                if (verfyBuffer[i] != filebuffer[i])
                                    throw new Exception("Zip-Unzip VERIFY creates an error" + i);
                            }
                            throw new Exception("Zip-Unzip VERIFY creates an error" + filebuffer.Length);
                        }
                    }
                    MessageBox.Show("Programer file changed");
                    DialogResult = true;
                }
            }
            catch (Exception ex)
            {
                // Clearing on failure empties the name box, so after the reload the button offers
                // "Import" again.
                ClearSelect();
                MessageBox.Show(ex.Message, "Change programmer file error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Removes the row of the selected name and type. It first checks that the row exists, then
        /// sends the DELETE, then selects again and reports success only when no row is left. The
        /// result shows up through message boxes and is not returned.
        /// </summary>
        void DeleteProgrammerFile()
        {
            try
            {
                using (DbConnection threadConnection = DbBasis.PrimaryDB.BaseDbConnection.GetNewConnection())
                {
                    string securesql = "SELECT * FROM PROGFILES WHERE FIRMWARETYPE = '" + Firmware + "' AND PROGFILENAME = '" + SqlText(TextBoxProgFilesProgFileName.Text.Trim()) + "'";

                    DbCommandBuilder cmb;
                    DbDataAdapter da = DbBasis.PrimaryDB.BaseDbConnection.GetDataAdapter(securesql, threadConnection, out cmb);
                    PROGFILESDataTable ldt = new PROGFILESDataTable();
                    da.Fill(ldt);

                    if (ldt.Count > 0)
                    {
                        // This DELETE text is handed to the same adapter factory that the other
                        // methods give SELECTs to. Fill and Update then run with a fresh, empty
                        // table.
                        securesql = "DELETE FROM PROGFILES WHERE FIRMWARETYPE = '" + Firmware + "' AND PROGFILENAME = '" + SqlText(TextBoxProgFilesProgFileName.Text.Trim()) + "'";

                        da = DbBasis.PrimaryDB.BaseDbConnection.GetDataAdapter(securesql, threadConnection, out cmb);
                        ldt = new PROGFILESDataTable();
                        da.Fill(ldt);
                        da.Update(ldt);

                        // Checks the outcome. A row that is still there produces no message at
                        // all, not an error.
                        securesql = "SELECT * FROM PROGFILES WHERE FIRMWARETYPE = '" + Firmware + "' AND PROGFILENAME = '" + SqlText(TextBoxProgFilesProgFileName.Text.Trim()) + "'";

                        da = DbBasis.PrimaryDB.BaseDbConnection.GetDataAdapter(securesql, threadConnection, out cmb);
                        ldt = new PROGFILESDataTable();
                        da.Fill(ldt);


                        if (ldt.Count == 0)
                        {
                            MessageBox.Show("Programer file Deleted");
                        }

                    }
                    else
                    {
                        // Shown when the name in the text box matches no stored row of this type,
                        // for example when it was typed in or the row was already removed.
                        MessageBox.Show("Programer file not exited");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Delete programmer file error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
