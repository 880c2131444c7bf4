/*
 * A WPF window that copies rows of four tables (ROLE, ROLE_PERMISSION, USER, USER_ROLE) from the
 * primary database to the secondary one. On load it shows both connections and fills the table
 * combo. Refresh reads the selected table from both databases into tables cloned from the
 * BaseTables schema and binds them to the two grids. Transfer, for one table or all four, appends
 * the source rows past the target's row count and writes them to the secondary database. The
 * shared fields PrimDB_Table and SecDB_Table hold the last rows read, and the grid bindings are
 * what a single transfer reads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using DBLib;
using DBLib.DataSets;
using System.Data;
using System.Data.Common;
using System.Printing;
using PdfSharp.Xps;

namespace TorvaVex
{
    /// <summary>
    /// TransferDataWindow.xaml 的交互逻辑
    /// </summary>
    public partial class TransferDataWindow : Window
    {
        /// <summary>
        /// Rows last read for one table. RefreshTables and buttonAllTransfer_Click replace both,
        /// and the selection handler resets them to empty tables.
        /// </summary>
        DataTable PrimDB_Table;
        DataTable SecDB_Table;

        /// <summary>
        /// The primary connection is the source and the secondary the target of every transfer.
        /// Both are taken from DbBasis once, when the window is built.
        /// </summary>
        private BaseDbConnection MyPrimDb = DbBasis.PrimaryDB.BaseDbConnection;
        private BaseDbConnection MySecDb = DbBasis.SecondaryDB.BaseDbConnection;

        /// <summary>
        /// Supplies the schema of each table. The matching table is cloned before every read, and
        /// Fill maps columns by name into it, so the column order comes from this dataset. The
        /// transfer methods index columns by that position.
        /// </summary>
        BaseTables MyAdditionalDataset = new BaseTables();

        public TransferDataWindow()
        {
            InitializeComponent();
        }

        private void FillTableNamesCombo()
        {
            try
            {
                // WPF throws if ItemsSource is set while Items still holds entries, so the list is
                // emptied first.
                comboBoxTableNames.Items.Clear();
                comboBoxTableNames.ItemsSource = new string[] {  "ROLE", "ROLE_PERMISSION", "USER", "USER_ROLE" };
                // Selects ROLE, which fires the selection handler and binds empty views to both
                // grids.
                comboBoxTableNames.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                string exstr = ex.ToString();
                MessageBox.Show(exstr);
            }

        }

        private string GetTableSelectString(BaseDbConnection db)
        {

            string table = "";
            // USER is a reserved word in T-SQL, so on SQL Server the name is bracketed. Other
            // database types and the other tables use the plain name.
            if (comboBoxTableNames.Text == "USER")
            {
                if (db.ConnectionInfo.DbType == BatteryDbTypes.SQLServer)
                {
                    table = "[USER]";
                }
            }
            // Whatever is in the text box is appended after the table name. For example, ROLE with
            // "where VERSION > 1" gives "Select * from ROLE where VERSION > 1". The refresh button
            // only calls this path with an empty box, but the transfer error handlers call it with
            // the box as it stands.
            if (table == "") return "Select * from " + comboBoxTableNames.Text + " " + textBoxSelectString.Text.Trim();
            else return "Select * from " + table + " " + textBoxSelectString.Text.Trim();

        }


        private void RefreshTables()
        {
            try
            {
                PrimDB_Table = new DataTable();
                SecDB_Table = new DataTable();
                PrimDB_Table.Clear();
                SecDB_Table.Clear();

                bool blank = false;

                if (blank == false)
                {
                    // Looks for the dataset table named like the combo text. If none matches, the
                    // fields hold empty tables while the grids keep their earlier views.
                    foreach (DataTable DT in MyAdditionalDataset.Tables)
                    {
                        if (comboBoxTableNames.Text == DT.TableName)
                        {
                            PrimDB_Table = new DataTable();
                            // Clone copies columns and constraints but no rows, so Fill loads the
                            // data into the dataset's typed schema.
                            PrimDB_Table = DT.Clone();

                            SecDB_Table = new DataTable();
                            SecDB_Table = DT.Clone();


                            // Each database is read through its own connection, which is disposed
                            // right after the fill.
                            using (DbConnection conn = MyPrimDb.GetNewConnection())
                            {
                                var adapter = MyPrimDb.GetDataAdapter(GetTableSelectString(MyPrimDb), conn);
                                adapter.Fill(PrimDB_Table);
                            }
                            using (DbConnection conn = MySecDb.GetNewConnection())
                            {
                                var adapter = MySecDb.GetDataAdapter(GetTableSelectString(MySecDb), conn);
                                adapter.Fill(SecDB_Table);
                            }

                            // A single transfer casts these ItemsSource values back to DataView,
                            // so they must stay DataViews.
                            dataGridViewSource.ItemsSource = PrimDB_Table.AsDataView();
                            dataGridViewDestination.ItemsSource = SecDB_Table.AsDataView();

                            break;
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                string exstr = ex.ToString();
                MessageBoxResult result = MessageBox.Show(exstr, "Refresh tables", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Only the Exit button is toggled. The work runs synchronously on the UI thread between
        /// the lock and the release.
        /// </summary>
        private void LockAllControls()
        {
            this.btnExit.IsEnabled = false;

        }
        private void GiveAllControlsFree()
        {

            this.btnExit.IsEnabled = true;

        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            using (IDisposeBase iDispose = new IDisposeBase())
            {

            }
            this.Close();
        }

        /// <summary>
        /// Expects both grids to hold DataViews, as set by RefreshTables or the selection handler.
        /// Each transfer unbinds the destination grid, so Refresh must run before another transfer.
        /// An unknown table name does nothing.
        /// </summary>
        private void buttonTransfer_Click(object sender, RoutedEventArgs e)
        {
            LockAllControls();

            if (comboBoxTableNames.Text == "USER")
                TransferUSERRows((DataView)dataGridViewSource.ItemsSource, (DataView)dataGridViewDestination.ItemsSource);
            else if (comboBoxTableNames.Text == "ROLE")
                TransferROLERows((DataView)dataGridViewSource.ItemsSource, (DataView)dataGridViewDestination.ItemsSource);
            else if (comboBoxTableNames.Text == "ROLE_PERMISSION")
                TransferROLE_PERMISSIONRows((DataView)dataGridViewSource.ItemsSource, (DataView)dataGridViewDestination.ItemsSource);
            else if (comboBoxTableNames.Text == "USER_ROLE")
                TransferUSER_ROLERows((DataView)dataGridViewSource.ItemsSource, (DataView)dataGridViewDestination.ItemsSource);

            // Each transfer method catches its own exceptions, so this line is reached after a
            // failed transfer too.
            GiveAllControlsFree();
        }

        private void buttonAllTransfer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PrimDB_Table = new DataTable();
                SecDB_Table = new DataTable();
                PrimDB_Table.Clear();
                SecDB_Table.Clear();

                bool blank = false;

                if (blank == false)
                {
                    // Tables are processed in the order the dataset lists them, not the order of
                    // the name checks. Each table is read in full, and the text box is ignored.
                    foreach (DataTable DT in MyAdditionalDataset.Tables)
                    {
                        if (DT.TableName == "USER" || DT.TableName == "USER_ROLE" || DT.TableName == "ROLE" || DT.TableName == "ROLE_PERMISSION")
                        {
                            PrimDB_Table = new DataTable();
                            PrimDB_Table = DT.Clone();

                            SecDB_Table = new DataTable();
                            SecDB_Table = DT.Clone();


                            using (DbConnection conn = MyPrimDb.GetNewConnection())
                            {
                                string tableName = DT.TableName;
                                // Same bracketing rule as GetTableSelectString, applied per
                                // database because the two can be of different types.
                                if (DT.TableName == "USER")
                                {
                                    if (MyPrimDb.ConnectionInfo.DbType == BatteryDbTypes.SQLServer)
                                    {
                                        tableName = "[USER]";
                                    }
                                }
                                else
                                    tableName = DT.TableName;

                                var adapter = MyPrimDb.GetDataAdapter("Select * from " + tableName, conn);
                                adapter.Fill(PrimDB_Table);
                            }
                            using (DbConnection conn = MySecDb.GetNewConnection())
                            {
                                string tableName = DT.TableName;
                                if (DT.TableName == "USER")
                                {
                                    if (MySecDb.ConnectionInfo.DbType == BatteryDbTypes.SQLServer)
                                    {
                                        tableName = "[USER]";
                                    }
                                }
                                else
                                    tableName = DT.TableName;


                                var adapter = MySecDb.GetDataAdapter("Select * from " + tableName, conn);
                                adapter.Fill(SecDB_Table);
                            }

                            // A failing transfer catches its own error and the loop moves on to
                            // the next table. Only a read failure ends the loop through the outer
                            // catch.
                            if (DT.TableName == "USER")
                                TransferUSERRows(PrimDB_Table.AsDataView(), SecDB_Table.AsDataView());
                            else if (DT.TableName == "ROLE")
                                TransferROLERows(PrimDB_Table.AsDataView(), SecDB_Table.AsDataView());
                            else if (DT.TableName == "ROLE_PERMISSION")
                                TransferROLE_PERMISSIONRows(PrimDB_Table.AsDataView(), SecDB_Table.AsDataView());
                            else if (DT.TableName == "USER_ROLE")
                                TransferUSER_ROLERows(PrimDB_Table.AsDataView(), SecDB_Table.AsDataView());
                        }


                    }
                }
            }
            catch (Exception ex)
            {
                string exstr = ex.ToString();
                MessageBox.Show(exstr, "Refresh tables", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {

            LockAllControls();
            // With any text in the box, the button does nothing. The filtered select in
            // GetTableSelectString is reached only from the transfer error handlers.
            if (textBoxSelectString.Text.Trim() == string.Empty)
            {
                RefreshTables();
            }
            GiveAllControlsFree();

        }

        /// <summary>
        /// Clears both grids when the table changes, so rows of another table are not shown. A
        /// transfer before Refresh then loops from 0 to 0 and copies nothing.
        /// </summary>
        private void comboBoxTableNames_SelectedIndexChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            PrimDB_Table = new DataTable();
            SecDB_Table = new DataTable();
            dataGridViewSource.ItemsSource = PrimDB_Table.AsDataView();
            dataGridViewDestination.ItemsSource = SecDB_Table.AsDataView();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The primary connection is used without a null check. If reading it throws, the
                // catch shows the connection message and the window stays open.
                textBoxSourceDb.Text = MyPrimDb.ConnectionInfo.DatabaseName + "  " + MyPrimDb.ConnectionInfo.DbType.ToString() + " " + MyPrimDb.ConnectionInfo.UrlOrPath.ToString();

                if (MySecDb != null)
                {

                    textBoxDestinationDb.Text = MySecDb.ConnectionInfo.DatabaseName + "  " + MySecDb.ConnectionInfo.DbType.ToString() + "  " + MySecDb.ConnectionInfo.UrlOrPath.ToString();

                    // Only UrlOrPath is compared, not DatabaseName, and only the secondary side is
                    // trimmed. For example, a secondary "db1 " matches a primary "db1", but not
                    // the reverse.
                    if (MySecDb.ConnectionInfo.UrlOrPath.ToString().Trim() == MyPrimDb.ConnectionInfo.UrlOrPath.ToString())
                    {
                        MessageBox.Show("The source and target database is the same. Please check you connection settings.");
                        this.Close();
                    }

                    FillTableNamesCombo();
                }

                else
                {
                    MessageBox.Show("The secondary database is not available. Please check you connection settings.");
                    this.Close();
                }
            }
            catch
            {
                MessageBox.Show("Faild to connect to you database. Please check you connection settings.");
            }

        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // WPF's DragMove throws unless the left button is down, so it is called only after
            // this check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove(); // Drags the window depending on its mode.
            }

        }

        /// <summary>
        /// Builds a fresh typed USER table holding only the rows to add. Rows added with AddUSERRow
        /// are in the Added state, so the adapter's Update sends them as inserts.
        /// </summary>
        private void TransferUSERRows(DataView dataViewSource, DataView dataViewDestination)
        {
            string exstr;

            try
            {
                exstr = string.Empty;

                BaseTables.USERDataTable dataTable = new BaseTables.USERDataTable();
                BaseTables.USERRow dest_row;

                // Copies only source rows whose index is at or past the target's row count, so the
                // first N rows of both tables are taken to be the same records, in the same order.
                // Rows are taken in the order they were read, not the order a sorted grid shows.
                // With 12 source rows and 9 target rows, indices 9, 10 and 11 are appended; with
                // an equal or larger target nothing is copied.
                for (int i = dataViewDestination.Count; i < dataViewSource.Count; i++)
                {

                    dest_row = dataTable.NewUSERRow();
                    DataRow sourceRow = PrimDB_Table.NewRow();
                    sourceRow = dataViewSource.Table.Rows[i];

                    // Columns are read by position 1 to 11, following the dataset schema the
                    // source was filled into, and column 0 is never read. A DBNull in any copied
                    // column fails its cast before Update runs, so none of that batch is written.
                    dest_row.ACCOUNT = (string)sourceRow.ItemArray[1];
                    dest_row.CREATE_TIME = (DateTime)sourceRow.ItemArray[2];
                    dest_row.LOGIN_TIME = (DateTime)sourceRow.ItemArray[3];
                    dest_row.OPERATOR = (string)sourceRow.ItemArray[4];
                    dest_row.PASSWORD = (string)sourceRow.ItemArray[5];
                    dest_row.REMARK = (string)sourceRow.ItemArray[6];
                    dest_row.STATUS = (Int64)sourceRow.ItemArray[7];
                    dest_row.TOKEN = (string)sourceRow.ItemArray[8];
                    dest_row.UPDATE_TIME = (DateTime)sourceRow.ItemArray[9];
                    dest_row.VERSION = (Int64)sourceRow.ItemArray[10];
                    dest_row.DIVISION_UID = (Int64)sourceRow.ItemArray[11];


                    dataTable.AddUSERRow(dest_row);
                }

                // After a successful write the destination grid stays unbound until the next
                // Refresh, so the new rows are not shown.
                dataGridViewDestination.ItemsSource = null;


                using (DbConnection conn = MySecDb.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    string tableName = "";
                    // The select text names the target table for the adapter and command builder
                    // from GetDataAdapter. USER is bracketed on SQL Server as in the reads.
                    if (MySecDb.ConnectionInfo.DbType == BatteryDbTypes.SQLServer)
                    {
                        tableName = "[USER]";
                    }
                    else
                        tableName = "USER";

                    var adapter = MySecDb.GetDataAdapter("Select * from " + tableName, conn, out builder);
                    adapter.Update(dataTable);
                }
            }
            catch (Exception e)
            {
                exstr = e.ToString();
                MessageBox.Show(exstr, "Transfer USER rows", MessageBoxButton.OK, MessageBoxImage.Error);

                // Reloads the table selected in the combo, which during a transfer of all tables
                // may not be the one that failed.
                RefreshTables();
            }
        }
        /// <summary>
        /// Same scheme as TransferUSERRows, for ROLE columns 1 to 5. For example, a source of 4
        /// rows and a target of 4 rows leaves the loop unrun, and Update is given an empty table.
        /// </summary>
        private void TransferROLERows(DataView dataViewSource, DataView dataViewDestination)
        {
            string exstr;

            try
            {
                exstr = string.Empty;

                BaseTables.ROLEDataTable dataTable = new BaseTables.ROLEDataTable();
                BaseTables.ROLERow dest_row;

                for (int i = dataViewDestination.Count; i < dataViewSource.Count; i++)
                {

                    dest_row = dataTable.NewROLERow();
                    DataRow sourceRow = PrimDB_Table.NewRow();
                    sourceRow = dataViewSource.Table.Rows[i];

                    dest_row.CREATE_TIME = (DateTime)sourceRow.ItemArray[1];
                    dest_row.REMARK = (string)sourceRow.ItemArray[2];
                    dest_row.ROLE_NAME = (string)sourceRow.ItemArray[3];
                    dest_row.UPDATE_TIME = (DateTime)sourceRow.ItemArray[4];
                    dest_row.VERSION = (Int64)sourceRow.ItemArray[5];

                    dataTable.AddROLERow(dest_row);
                }

                dataGridViewDestination.ItemsSource = null;


                using (DbConnection conn = MySecDb.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    // ROLE is never bracketed, whatever the database type.
                    var adapter = MySecDb.GetDataAdapter("Select * from ROLE", conn, out builder);
                    adapter.Update(dataTable);
                }
            }
            catch (Exception e)
            {
                exstr = e.ToString();
                MessageBox.Show(exstr, "Transfer ROLE rows", MessageBoxButton.OK, MessageBoxImage.Error);

                RefreshTables();
            }
        }
        /// <summary>
        /// Copies only columns 1 and 2, PERMISSION_UID and ROLE_UID, from each source row past the
        /// target's count. Column 0 of the source is not read.
        /// </summary>
        private void TransferROLE_PERMISSIONRows(DataView dataViewSource, DataView dataViewDestination)
        {
            string exstr;

            try
            {
                exstr = string.Empty;

                BaseTables.ROLE_PERMISSIONDataTable dataTable = new BaseTables.ROLE_PERMISSIONDataTable();
                BaseTables.ROLE_PERMISSIONRow dest_row;

                for (int i = dataViewDestination.Count; i < dataViewSource.Count; i++)
                {

                    dest_row = dataTable.NewROLE_PERMISSIONRow();
                    DataRow sourceRow = PrimDB_Table.NewRow();
                    sourceRow = dataViewSource.Table.Rows[i];

                    // The values are cast as Int64, so a source column of any other numeric type
                    // throws here. The error is then shown and the tables are refreshed.
                    dest_row.PERMISSION_UID = (Int64)sourceRow.ItemArray[1];
                    dest_row.ROLE_UID = (Int64)sourceRow.ItemArray[2];
                    dataTable.AddROLE_PERMISSIONRow(dest_row);
                }

                dataGridViewDestination.ItemsSource = null;


                using (DbConnection conn = MySecDb.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    var adapter = MySecDb.GetDataAdapter("Select * from ROLE_PERMISSION", conn, out builder);
                    adapter.Update(dataTable);
                }
            }
            catch (Exception e)
            {
                exstr = e.ToString();
                MessageBox.Show(exstr, "Transfer RolePermissionTable rows", MessageBoxButton.OK, MessageBoxImage.Error);
                RefreshTables();
            }
        }
        /// <summary>
        /// Same scheme for USER_ROLE. Source column 1 goes to ROLE_UID and column 2 to USER_UID, so
        /// this positional order must match the dataset schema.
        /// </summary>
        private void TransferUSER_ROLERows(DataView dataViewSource, DataView dataViewDestination)
        {
            string exstr;

            try
            {
                exstr = string.Empty;

                BaseTables.USER_ROLEDataTable dataTable = new BaseTables.USER_ROLEDataTable();
                BaseTables.USER_ROLERow dest_row;

                for (int i = dataViewDestination.Count; i < dataViewSource.Count; i++)
                {

                    dest_row = dataTable.NewUSER_ROLERow();
                    DataRow sourceRow = PrimDB_Table.NewRow();
                    sourceRow = dataViewSource.Table.Rows[i];


                    dest_row.ROLE_UID = (Int64)sourceRow.ItemArray[1];
                    dest_row.USER_UID = (Int64)sourceRow.ItemArray[2];

                    dataTable.AddUSER_ROLERow(dest_row);
                }

                dataGridViewDestination.ItemsSource = null;


                using (DbConnection conn = MySecDb.GetNewConnection())
                {
                    DbCommandBuilder builder;
                    var adapter = MySecDb.GetDataAdapter("Select * from USER_ROLE", conn, out builder);
                    adapter.Update(dataTable);
                }
            }
            catch (Exception e)
            {
                exstr = e.ToString();
                // The caption reads "Transfer USER rows" here as well, so a USER_ROLE failure
                // shows the same caption as a USER failure.
                MessageBox.Show(exstr, "Transfer USER rows", MessageBoxButton.OK, MessageBoxImage.Error);
                RefreshTables();
            }
        }
    }
}
