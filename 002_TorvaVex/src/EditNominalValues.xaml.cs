/*
 * Edits test courses in a WPF window. The user picks a test class and then a test name from two
 * combo boxes. The chosen course is read from the primary database into in-memory tables, and its
 * test points, nominal values and suggestions are changed through dialog windows before being
 * written back. The class selection handler fills the name combo, and the name selection handler
 * loads the course. All edits go through the shared MyNominalValue and MySuggestionValue objects,
 * whose DataTables the grids show directly, while ActualNominalValueTable holds the rows currently
 * listed in the nominal value grid. Saving a course validates the input, refuses names already
 * present in VEHICLES_TESTTYPE, and hands the rows to a UniversalTestCourse that does the write;
 * suggestions are saved separately in the same way.
 */
using DBLib;
using DBLib.DataSets;
using static DBLib.DataSets.BaseTables;
using TorvaVex.Functions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorvaVex
{
    /// <summary>
    /// Vehicles Factory - Set and change the nominal values of all testpoints
    /// Interaktionslogik für EditNominalValues.xaml
    /// </summary>
    public partial class EditNominalValues : Window
    {

        /// <summary>
        /// Rows currently listed in the nominal value grid: either the whole TabNominalValues of
        /// MyNominalValue or a table that GetActualNominalValueTable fills for one test point. The
        /// change and delete handlers look up the selected row by index in this table, so it must
        /// stay the table that dGNominalValues is bound to.
        /// </summary>
        private DataTable ActualNominalValueTable;

        /// <summary>
        /// Course being edited. The test point and nominal value grids are bound to its tables, and
        /// LoadTestCourse and ClearTestCourse replace the whole object rather than its contents.
        /// </summary>
        private NominalValue MyNominalValue;
        /// <summary>
        /// Suggestion list shown in dGVSuggestionList and handed to the nominal value and
        /// suggestion dialogs. It is replaced on each course load and is written to the database
        /// only through SaveSuggestion.
        /// </summary>
        private SuggestionValue MySuggestionValue;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public EditNominalValues()
        {
            // Must run first, because LoadTestCoursesList below fills cmbTestClass, which exists
            // only after the XAML is loaded.
            InitializeComponent();

            // Empty objects, so the handlers have tables to work on before any course has been
            // loaded.
            MyNominalValue = new NominalValue();
            MySuggestionValue = new SuggestionValue();

            // When the selection handler is attached, selecting the first class in here raises
            // cmbTestClass_SelectionChanged. That handler loads the test names and then the first
            // course, so the window may already show a course when the constructor returns.
            LoadTestCoursesList();
            
        }

        /// <summary>
        /// Sperrt alle Bearbeitungsmöglichkeiten des Fensters
        /// </summary>
        private void SperreAlleControls()
        {
            // Disables the grids, the test type area and the save button, so no edit can start
            // while a load rewrites the tables they show.
            dGNominalValues.IsEnabled = false;
            dGVTestPointList.IsEnabled = false;
            gdTestType.IsEnabled = false;
            btnSave.IsEnabled = false; 
        }

        /// <summary>
        /// Gibt alle Bearbeitungsmöglichkeiten des Fensters frei
        /// </summary>
        private void GebeAlleControlsFrei()
        {
            // Counterpart of the lock above. The selection handlers call it after every load,
            // including a failed one, because the load methods catch their own errors.
            dGNominalValues.IsEnabled = true;
            dGVTestPointList.IsEnabled = true;
            gdTestType.IsEnabled = true;
            btnSave.IsEnabled = true; 
        }

        /// <summary>
        /// Load the data of the selected test course
        /// </summary>
        private void LoadTestCourse()        
        {
            // Error text, filled either by LoadTestCourseFromDatabase or by the catch below.
            string Fehlerstring;           

            try
            {
                // The course is read into new local objects first, so a failed read leaves the
                // course already on screen untouched.
                NominalValue LoadedTestCourse = new NominalValue();
                SuggestionValue LoadedTestCourseSuggestionValue = new SuggestionValue();

                // SelectedValue is the test name string that LoadTestNamesList added to the combo;
                // cmbTestName_SelectionChanged only calls this method when it is not null.
                if (!LoadTestCourseFromDatabase(cmbTestName.SelectedValue.ToString(), ref LoadedTestCourse, ref LoadedTestCourseSuggestionValue, out Fehlerstring))
                {
                    MessageBox.Show(Fehlerstring, "Load testcourse", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Clear the test corse 
                ClearTestCourse();
               
                // ClearTestCourse has just bound the nominal value grid to the empty table of an
                // object that is now discarded. That grid stays empty until a test point is
                // selected, while the loaded objects take over the fields here.
                MyNominalValue = LoadedTestCourse;
                MySuggestionValue = LoadedTestCourseSuggestionValue;

                // Fills the text boxes that GetTestTypeData reads back when saving. The name must
                // be changed before a save, because CheckTestCourse refuses names that already
                // exist in the database.
                txtTestDescription.Text = MyNominalValue.TestDescription;
                txtTestName.Text = MyNominalValue.TestName;

                // Rebinding to the default views of the new tables makes the grids show the loaded
                // rows; edits made in the grids write straight into these tables.
                dGVTestPointList.ItemsSource = MyNominalValue.TabTestPoints.DefaultView;
                dGVSuggestionList.ItemsSource = MySuggestionValue.TabSuggestion.DefaultView;
            }
            catch (Exception exc)
            {
                // Any exception, such as a column missing from a table, is shown with its full
                // text, including the stack trace.
                Fehlerstring = exc.ToString();
                MessageBox.Show(Fehlerstring, "Load testcourse", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Load the specified test course from the database
        /// </summary>
        /// <param name="TestName">Testname</param>
        /// <param name="TheTestCourse">Testcourse to be loaded</param>
        /// <param name="Fehlerstring">Errorstring</param>
        /// <returns>true=success; fals=error</returns>
        public bool LoadTestCourseFromDatabase(string TestName, ref NominalValue TheTestCourse, ref SuggestionValue TheSuggestion, out string Fehlerstring)
        {
            // Flattens the UniversalTestCourse structures into rows. It creates one TabTestPoints
            // row per test point, one TabNominalValues row per nominal value (tagged with its test
            // point's name), and one TabSuggestion row per suggestion.
            Fehlerstring = string.Empty;

            try
            {
                // Both ref arguments are replaced before reading, so rows from an earlier call
                // never mix with the new ones. After a failure the caller may hold empty or partly
                // filled objects.
                TheTestCourse = new NominalValue();
                TheSuggestion = new SuggestionValue();
                UniversalTestCourse MyTestCourse = new UniversalTestCourse();

                // All database reading happens in this call; the loops below only copy what it
                // produced. A false return passes its error text to the caller.
                if (!MyTestCourse.ReadNominalValuesFromDatabase(TestName, out Fehlerstring))
                {
                    return false;
                }

                // TestType
                TheTestCourse.TestTypeID = MyTestCourse.TestTypeID;
                TheTestCourse.TestName = MyTestCourse.TestName;
                TheTestCourse.TestDescription = MyTestCourse.TestDescription;
                TheTestCourse.TestClass = MyTestCourse.TestClass;

                DataRow DatenZeile;

                // Testpoints
                foreach (UniversalTestCourse.TestPointsStruct MyTestPoint in MyTestCourse.TheTestPoints)
                {
                    // The test point name is the only link between a nominal value row and its
                    // test point. CheckTestCourse runs CheckDoubleTestpointNames on it before a
                    // save.
                    DatenZeile = TheTestCourse.TabTestPoints.NewRow();

                    DatenZeile["TestPointName"] = MyTestPoint.TestPointName;
                    DatenZeile["TestRunOrderNr"] = MyTestPoint.TestRunOrderNumber;
                    DatenZeile["Description"] = MyTestPoint.Description;

                    TheTestCourse.TabTestPoints.Rows.Add(DatenZeile);

                    // Nominal values
                    foreach(UniversalTestCourse.NominalValuesStruct MyNomiValue in MyTestPoint.TheNominalValues)
                    {
                        DatenZeile = TheTestCourse.TabNominalValues.NewRow();

                        DatenZeile["TestPointName"] = MyTestPoint.TestPointName;
                        // The enum ID is stored as its int value, which the change and delete
                        // handlers parse back with int.Parse.
                        DatenZeile["NominalValueID"] = (int)MyNomiValue.NominalValueID;
                        // The enum member's name as text, for display. The change handler copies
                        // it into the struct it hands to the dialog.
                        DatenZeile["NominalValueName"] = MyNomiValue.NominalValueID.ToString();

                        DatenZeile["NominalValue"] = MyNomiValue.NominalValue;
                        DatenZeile["ValueDescription"] = MyNomiValue.ValueDescription;
                        DatenZeile["Result"] = MyNomiValue.Result;
                        DatenZeile["SuggestionID"] = MyNomiValue.SuggestionID;

                        TheTestCourse.TabNominalValues.Rows.Add(DatenZeile);
                    }
                }

                // Suggestion
                foreach (UniversalTestCourse.SuggestionStruct MySuggestion in MyTestCourse.TheSuggestions)
                {
                    // Suggestions are not tied to test points; nominal value rows refer to them
                    // only through their SuggestionID column.
                    DatenZeile = TheSuggestion.TabSuggestion.NewRow();

                    DatenZeile["SuggestionID"] = MySuggestion.SuggestionID;
                    DatenZeile["SuggestionEnglish"] = MySuggestion.SuggestionEnglish;

                    TheSuggestion.TabSuggestion.Rows.Add(DatenZeile);
                }

                return true;
            }
            catch (Exception exc)
            {
                Fehlerstring = exc.ToString();
                return false;
            }
        }

        /// <summary>
        /// List with test curse classes
        /// </summary>
        private bool LoadTestCoursesList()
        {
            // Reads every row of VEHICLES_TESTCLASS and lists its TESTCLASS values in
            // cmbTestClass. Any error is shown in a message box and reported as false.
            try
            {
                string Update;
                BaseDbConnection DBTestCourse;

                // Uses the primary database's connection object to create a new connection, which
                // is disposed at the end of the using block below.
                DBTestCourse = DbBasis.PrimaryDB.BaseDbConnection;
                if (DBTestCourse == null)
                {
                    // The text names the database rather than a parameter; the catch below shows
                    // it through exc.Message.
                    throw new ArgumentNullException("Primary Database");
                }

                Update = "Select * from VEHICLES_TESTCLASS";
                VEHICLES_TESTCLASSDataTable localtesttypetabelle = new VEHICLES_TESTCLASSDataTable();

                using (DbConnection con = DBTestCourse.GetNewConnection())
                {
                    DbDataAdapter ad = DBTestCourse.GetDataAdapter(Update, con);
                    // Fill loads every column of every row, but only TESTCLASS is used afterwards.
                    ad.Fill(localtesttypetabelle);

                    // With no rows, the combo keeps whatever it listed before and no selection
                    // event follows.
                    if (localtesttypetabelle.Rows.Count > 0)
                    {
                        // Clearing removes the current selection, which raises SelectionChanged
                        // with a null SelectedValue; cmbTestClass_SelectionChanged skips that
                        // case.
                        cmbTestClass.Items.Clear();
                        for (int i = 0; i < localtesttypetabelle.Rows.Count; i++)
                            cmbTestClass.Items.Add(localtesttypetabelle[i].TESTCLASS);

                        // Selecting the first class raises cmbTestClass_SelectionChanged. Filling
                        // this list therefore also loads that class's test names and, through
                        // them, its first course.
                        cmbTestClass.SelectedIndex = 0;
                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "Load testcourse", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

        }

        /// <summary>
        /// List with test curse names by TestClass
        /// </summary>
        private bool LoadTestNamesList(string testclass)
        {
            // Same pattern as LoadTestCoursesList, but restricted to the VEHICLES_TESTTYPE rows of
            // the given class, whose TESTNAME values fill cmbTestName.
            try
            {
                string Update;
                BaseDbConnection DBTestCourse;

                DBTestCourse = DbBasis.PrimaryDB.BaseDbConnection;
                if (DBTestCourse == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }

                // Single quotes in the class name are doubled so the value stays one SQL string
                // literal; for example, A'B is sent as 'A''B'. A null class becomes an empty
                // literal.
                Update = "Select * from VEHICLES_TESTTYPE where TESTCLASS = '" + (testclass ?? string.Empty).Replace("'", "''") + "'";
                VEHICLES_TESTTYPEDataTable localtesttypetabelle = new VEHICLES_TESTTYPEDataTable();

                using (DbConnection con = DBTestCourse.GetNewConnection())
                {
                    DbDataAdapter ad = DBTestCourse.GetDataAdapter(Update, con);
                    ad.Fill(localtesttypetabelle);

                    // When the class has no test types, cmbTestName keeps the names of the
                    // previously selected class, and the course on screen is not reloaded.
                    if (localtesttypetabelle.Rows.Count>0)
                    {
                        cmbTestName.Items.Clear();
                        for (int i = 0; i < localtesttypetabelle.Rows.Count; i++)
                            cmbTestName.Items.Add(localtesttypetabelle[i].TESTNAME);

                        // Selecting index 0 raises cmbTestName_SelectionChanged, which loads the
                        // first course of this class.
                        cmbTestName.SelectedIndex = 0;
                    }
                }

                return true;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "Load testcourse", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// Clears all data fields of the test course.
        /// </summary>
        private void ClearTestCourse()
        {
            // Replaces the course with an empty one and rebinds both grids.
            // ActualNominalValueTable is pointed at the new object's full nominal value table, so
            // later index lookups use the table the grid shows. Only the description box is
            // cleared; the test name box and both combo selections keep their values.
            MyNominalValue = new NominalValue();

            dGVTestPointList.ItemsSource = MyNominalValue.TabTestPoints.DefaultView;
            ActualNominalValueTable = MyNominalValue.TabNominalValues;
            dGNominalValues.ItemsSource = ActualNominalValueTable.DefaultView;

            txtTestDescription.Text = string.Empty;
        }

        /// <summary>
        /// Create testtype data
        /// </summary>
        /// <param name="Fehlerstring">Error string</param>
        /// <returns>true=success; false=error</returns>
        private bool GetTestTypeData(out string Fehlerstring)
        {
            // Copies the trimmed test name and description from the text boxes, and the class text
            // from cmbTestClass, into MyNominalValue. An empty or whitespace-only name or
            // description is refused with a message naming the field.
            Fehlerstring = string.Empty;

            try
            {
                // Testname
                string tmpTestName = txtTestName.Text.Trim();
                if (tmpTestName == string.Empty)
                {
                    // The check stops at the first empty field, so a missing name hides a missing
                    // description until the name is filled in.
                    Fehlerstring = "Wrong input for 'Test name'";
                    return false;
                }

                // Testdescription
                string tmpTestDescription = txtTestDescription.Text.Trim();
                if (tmpTestDescription == string.Empty)
                {
                    Fehlerstring = "Wrong input for 'Test Description'";
                    return false;
                }

                // Create entry into structure
                MyNominalValue.TestName = tmpTestName;
                MyNominalValue.TestDescription = tmpTestDescription;
                // The class comes from the combo's current text, not from the course that was
                // loaded.
                MyNominalValue.TestClass = cmbTestClass.Text;

                return true;
            }
            catch (Exception exc)
            {
                Fehlerstring = exc.ToString();
                return false;
            }
        }

        /// <summary>
        /// Check the test course for correct creation.
        /// </summary>
        /// <param name="Fehlerstring">Error string</param>
        /// <returns>true=success; false=error</returns>
        private bool CheckTestCourse(out string Fehlerstring)
        {
            // Runs the checks in a fixed order and returns the first failure. The course needs at
            // least one test point, unique test point names and unique run order numbers, and then
            // a database lookup must find no course with the same name. The database query runs
            // last, so it only happens once the in-memory checks pass.
            Fehlerstring = string.Empty;
            bool TestNameExists = false;

            if (MyNominalValue.TabTestPoints.Rows.Count < 1)
            {
                Fehlerstring = "No testpoints defined!";
                return false;
            }

            // This check and the next one live in NominalValue and write their own error text into
            // Fehlerstring.
            if (!MyNominalValue.CheckDoubleTestpointNames(out Fehlerstring))
            {
                return false;
            }

            if (!MyNominalValue.CheckDoubleRunOrderNumbers(out Fehlerstring))
            {
                return false;
            }

            if (!CheckTestnameExists(MyNominalValue.TestName, out TestNameExists, out Fehlerstring))
            {
                return false;
            }

            // Any existing name is refused, so a course loaded from the database can only be saved
            // under a new name; loading course X and saving it without renaming fails here.
            if (TestNameExists)
            {
                Fehlerstring = "Testname already exists!";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check whether the testname already exists
        /// </summary>
        /// <param name="TestName">Testname</param>
        /// <param name="TestNameExists">true = testname already exists; false = testname doesn't exist</param>
        /// <param name="Fehlerstring">Errorstring</param>
        /// <returns>True = Function succesfull; False = Error</returns>
        public bool CheckTestnameExists(string TestName, out bool TestNameExists, out string Fehlerstring)
        {
            // Looks for an exact TESTNAME match in VEHICLES_TESTTYPE. The return value only tells
            // whether the query ran; TestNameExists carries the answer and stays false on error.
            Fehlerstring = string.Empty;
            TestNameExists = false;

            DbBasis Con = DbBasis.PrimaryDB;
            System.Data.IDbConnection myconnection = Con.GetDbConnection();
            ZRDataAdapter DataAdapter;
            bool Opened = false;

            try
            {
                // The connection is opened explicitly, so it has to be closed on both paths;
                // Opened tells the catch block whether there is anything to close.
                myconnection.Open();
                Opened = true;

                string SelectString;
                // Doubling single quotes keeps the name inside one SQL literal; for example, A'B
                // is sent as 'A''B'.
                SelectString = "Select TESTNAME from VEHICLES_TESTTYPE where TESTNAME = '" + (TestName ?? string.Empty).Replace("'", "''") + "'";

                DataTable GelesenesDatenTabelle = new DataTable("TabTestNames");
                DataAdapter = Con.ZRDataAdapter(SelectString, myconnection);
                DataAdapter.Fill(GelesenesDatenTabelle);

                // One or more matching rows means the name is taken; the number of duplicates
                // makes no difference.
                if (GelesenesDatenTabelle.Rows.Count > 0)
                {
                    TestNameExists = true;
                }
                // Closing here releases the connection on success. A query error jumps to the
                // catch instead, which closes the connection only if Open had succeeded.
                myconnection.Close();
                return true;
            }
            catch (Exception exc)
            {
                Fehlerstring = exc.ToString();
                if (Opened)
                {
                    myconnection.Close();
                }
                return false;
            }
        }

        /// <summary>
        /// Save the complete testcourse
        /// </summary>
        /// <param name="Fehlerstring">Error String</param>
        /// <returns>True = No Error</returns>
        private bool SaveTestCourse(out string Fehlerstring)
        {
            // Order matters here. GetTestTypeData must copy the text boxes into MyNominalValue
            // before CheckTestCourse looks up its TestName, and nothing is written unless both
            // succeed. The first failing step's error text is returned unchanged.
            Fehlerstring = string.Empty;

            // Get Testtype and nominal values from the user interface
            if (!GetTestTypeData(out Fehlerstring))
            {
                return false;
            }

            // Check the test course
            if (!CheckTestCourse(out Fehlerstring))
            {
                return false;
            }

            // Write test course into database
            if (!SaveTestCourseIntoDatabase(MyNominalValue, out Fehlerstring))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Save the testcourse into the database
        /// </summary>
        /// <param name="TheTestCourse">Testcourse sturcture</param>
        /// <param name="Fehlerstring">Error String</param>
        /// <returns>true=success; false=error</returns>
        public bool SaveTestCourseIntoDatabase(NominalValue TheTestCourse, out string Fehlerstring)
        {
            // Rebuilds the nested UniversalTestCourse structure from the flat tables, the reverse
            // of LoadTestCourseFromDatabase. WriteNominalValueDataIntoDatabase then does the
            // writing.
            Fehlerstring = string.Empty;

            try
            {
                UniversalTestCourse MyTestCourse = new UniversalTestCourse();

                MyTestCourse.TestName = TheTestCourse.TestName;
                MyTestCourse.TestClass = TheTestCourse.TestClass;
                MyTestCourse.TestDescription = TheTestCourse.TestDescription;

                // Test points are handed over in table row order; the run order number travels as
                // a separate field.
                MyTestCourse.NumberOfTestPoints = TheTestCourse.TabTestPoints.Rows.Count;
                MyTestCourse.TheTestPoints = new List<UniversalTestCourse.TestPointsStruct>();

                for (int i = 0; i < MyTestCourse.NumberOfTestPoints; i++)
                {
                    UniversalTestCourse.TestPointsStruct MyTestPoint = new UniversalTestCourse.TestPointsStruct();
                    // Every test point is handed over with TestPointDataID set to 0.
                    MyTestPoint.TestPointDataID = 0;
                    // The cast unboxes the cell directly, so the column must hold an int. A DBNull
                    // or another type throws InvalidCastException, which the catch turns into
                    // error text.
                    MyTestPoint.TestRunOrderNumber = (int)TheTestCourse.TabTestPoints.Rows[i]["TestRunOrderNr"];
                    MyTestPoint.TestPointName = TheTestCourse.TabTestPoints.Rows[i]["TestPointName"].ToString();
                    MyTestPoint.Description = TheTestCourse.TabTestPoints.Rows[i]["Description"].ToString();

                    MyTestPoint.TheNominalValues = new List<UniversalTestCourse.NominalValuesStruct>();
                    // Nominal values are collected per test point with a DataTable filter on the
                    // name, in which single quotes are doubled; a point named A'B gives the filter
                    // TestPointName = 'A''B'. A nominal value row whose name matches no test point
                    // is not handed over.
                    DataRow[] TestpointData = TheTestCourse.TabNominalValues.Select("TestPointName = '" + MyTestPoint.TestPointName.Replace("'", "''") + "'");

                    for (int j = 0; j < (TestpointData.Length); j++)
                    {
                        UniversalTestCourse.NominalValuesStruct MyNominalValue = new UniversalTestCourse.NominalValuesStruct();

                        MyNominalValue.ValueDescription = TestpointData[j]["ValueDescription"].ToString();
                        MyNominalValue.NominalValue = TestpointData[j]["NominalValue"].ToString();
                        // The stored int is unboxed back into the ValueTypes enum that
                        // LoadTestCourseFromDatabase converted it from.
                        MyNominalValue.NominalValueID = (VehiclesDBAccess.ValueTypes)TestpointData[j]["NominalValueID"];
                        MyNominalValue.Result = TestpointData[j]["Result"].ToString();
                        MyNominalValue.SuggestionID = ((int)TestpointData[j]["SuggestionID"]);

                        MyTestPoint.TheNominalValues.Add(MyNominalValue);
                    }
                    MyTestCourse.TheTestPoints.Add(MyTestPoint);
                }

                // Errors from the write are passed up unchanged.
                if (!MyTestCourse.WriteNominalValueDataIntoDatabase(out Fehlerstring))
                {
                    return false;
                }

                return true;
            }
            catch (Exception exc)
            {
                Fehlerstring = exc.ToString();
                return false;
            }
        }

        /// <summary>
        /// Anzeigen der nominalValuesen nach certain Test point - listenbox als trigger
        /// </summary>
        private void dGVTestPointList_SelectionChanged(object sender, EventArgs e)
        {
            // Shows only the selected test point's nominal values. The selected grid item is
            // mapped back to its DataRow, its name is read, and GetActualNominalValueTable refills
            // ActualNominalValueTable for that name. While the course has no nominal values at
            // all, nothing changes and the grid keeps its current rows.
            if (MyNominalValue.TabNominalValues.Rows.Count > 0)
            {
                if (dGVTestPointList.SelectedItem != null)
                {
                    string TestPointName, Fehlerstring;

                    // ContainerFromItem gives the row generated for the selected item; its
                    // DataContext is the DataRowView the grid was bound to.
                    DataGridRow row = dGVTestPointList.ItemContainerGenerator.ContainerFromItem(dGVTestPointList.SelectedItem) as DataGridRow;

                    // Get all cells of the selected row
                    DataRowView rowView = (DataRowView)row.DataContext;
                    DataRow Zeile = rowView.Row;

                    // Get the index of the selected cell
                    int SelectedCellInDataTableIndex = MyNominalValue.TabTestPoints.Rows.IndexOf(Zeile);

                    // Get the test point name of the selected cell
                    TestPointName = MyNominalValue.TabTestPoints.Rows[SelectedCellInDataTableIndex]["TestPointName"].ToString();

                    // Get the nominal values of the selected test point
                    if (!MyNominalValue.GetActualNominalValueTable(ref ActualNominalValueTable, TestPointName, out Fehlerstring))
                    {
                        MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // Update the representation
                        dGNominalValues.ItemsSource = ActualNominalValueTable.DefaultView;
                    }
                }
            }
        }

        /// <summary>
        /// Add Testpoint
        /// </summary>
        private void btAddTestPoint_Click(object sender, EventArgs e)
        {

            String Fehlerstring;
            // The dialog receives the current course. When it is accepted, AddTestPointRow adds
            // its TestPointData to TabTestPoints, whose default view the test point grid already
            // shows.
            EditTestPoint AddTestPointForm = new EditTestPoint(MyNominalValue);
            AddTestPointForm.ShowDialog();

            // A cancelled dialog leaves the course unchanged.
            if (AddTestPointForm.DataAccepted)
            {
                if (!MyNominalValue.AddTestPointRow(AddTestPointForm.TestPointData, out Fehlerstring))
                {
                    MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Add Nominal values
        /// </summary>
        private void btAddNomiValues_Click(object sender, RoutedEventArgs e)
        {
            String Fehlerstring;
            string TestPointName=string.Empty;
            
            // Adds a nominal value to the selected test point, then refreshes the nominal value
            // grid for that point so the new row appears.
            if (dGVTestPointList.SelectedItem == null)
            {
                MessageBox.Show("Please select the Test Point!", "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (MyNominalValue.TabTestPoints.Rows.Count > 0)
            {
                DataGridRow row = dGVTestPointList.ItemContainerGenerator.ContainerFromItem(dGVTestPointList.SelectedItem) as DataGridRow;

                // Get all cells of the selected row
                DataRowView rowView = (DataRowView)row.DataContext;
                DataRow Zeile = rowView.Row;

                // Get the index of the selected cell
                int SelectedCellInDataTableIndex = MyNominalValue.TabTestPoints.Rows.IndexOf(Zeile);
                // IndexOf returns -1 when the selected row is not in TabTestPoints, for example a
                // row from a view of a course that has since been replaced; the handler then does
                // nothing.
                if (SelectedCellInDataTableIndex < 0) return;

                // Get the test point name of the selected cell
                TestPointName = MyNominalValue.TabTestPoints.Rows[SelectedCellInDataTableIndex]["TestPointName"].ToString();

                // The dialog gets the course, the target test point name and the suggestion list,
                // and returns the new entry in NominalValueData.
                EditNominalValue EditNominalValue = new EditNominalValue(MyNominalValue, TestPointName, MySuggestionValue);
                EditNominalValue.ShowDialog();

                if (EditNominalValue.DataAccepted)
                {
                    if (!MyNominalValue.AddNominalValueRow(EditNominalValue.NominalValueData, out Fehlerstring))
                    {
                        MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // Get the nominal values of the selected test point
                        if (!MyNominalValue.GetActualNominalValueTable(ref ActualNominalValueTable, TestPointName, out Fehlerstring))
                        {
                            MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            // Update the representation
                            dGNominalValues.ItemsSource = ActualNominalValueTable.DefaultView;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Change Test point data
        /// </summary>
        private void btChangeTestPoint_Click(object sender, EventArgs e)
        {
            // Copies the selected test point's cells into a TestPointStruct for the dialog. When
            // the dialog is accepted, ChangeTestpointData applies the edited copy to the course.
            if (dGVTestPointList.SelectedItem == null)
            {
                MessageBox.Show("Please select the Test Point!", "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (MyNominalValue.TabTestPoints.Rows.Count > 0)
            {
                String Fehlerstring;

                DataGridRow row = dGVTestPointList.ItemContainerGenerator.ContainerFromItem(dGVTestPointList.SelectedItem) as DataGridRow;

                // Get all cells of the selected row
                DataRowView rowView = (DataRowView)row.DataContext;
                DataRow Zeile = rowView.Row;

                // Get the index of the selected cell
                int SelectedCellInDataTableIndex = MyNominalValue.TabTestPoints.Rows.IndexOf(Zeile);

                NominalValue.TestPointStruct MyTestPointData = new NominalValue.TestPointStruct();

                // Get the test point data of the selected cell
                MyTestPointData.TestPointName = MyNominalValue.TabTestPoints.Rows[SelectedCellInDataTableIndex]["TestPointName"].ToString();
                // The run order number is read through its text; a cell holding 3 gives "3", which
                // parses to 3.
                MyTestPointData.TestRunOrderNr = int.Parse(MyNominalValue.TabTestPoints.Rows[SelectedCellInDataTableIndex]["TestRunOrderNr"].ToString());
                MyTestPointData.Description = MyNominalValue.TabTestPoints.Rows[SelectedCellInDataTableIndex]["Description"].ToString();

                EditTestPoint ChangeTestPointForm = new EditTestPoint(MyNominalValue, MyTestPointData);
                ChangeTestPointForm.ShowDialog();

                if (ChangeTestPointForm.DataAccepted)
                {
                    if (!MyNominalValue.ChangeTestpointData(ChangeTestPointForm.TestPointData, out Fehlerstring))
                    {
                        MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Change Nominal Values
        /// </summary>
        private void btChangeNomiValues_Click(object sender, RoutedEventArgs e)
        {
            // Works on ActualNominalValueTable, the table the nominal value grid shows, so the
            // index from IndexOf refers to that table and not to TabNominalValues.
            if (dGNominalValues.SelectedItem == null)
            {
                MessageBox.Show("Please select the nominal value!", "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (ActualNominalValueTable.Rows.Count > 0)
            {
                string Fehlerstring;
                NominalValue.NominalValueStruct MyNominalValueData = new NominalValue.NominalValueStruct();

                DataGridRow row = dGNominalValues.ItemContainerGenerator.ContainerFromItem(dGNominalValues.SelectedItem) as DataGridRow;

                // Get all cells of the selected row
                DataRowView rowView = (DataRowView)row.DataContext;
                DataRow Zeile = rowView.Row;

                // Get the index of the selected cell
                int SelectedCellInDataTableIndex = ActualNominalValueTable.Rows.IndexOf(Zeile);

                // Get the nominal value data of the selected cell
                MyNominalValueData.TestPointName = ActualNominalValueTable.Rows[SelectedCellInDataTableIndex]["TestPointName"].ToString();
                // The ID read here is kept as the key of the entry being changed.
                MyNominalValueData.NominalValueID = int.Parse(ActualNominalValueTable.Rows[SelectedCellInDataTableIndex]["NominalValueID"].ToString());
                MyNominalValueData.NominalValueName = ActualNominalValueTable.Rows[SelectedCellInDataTableIndex]["NominalValueName"].ToString();
                MyNominalValueData.NominalValue = ActualNominalValueTable.Rows[SelectedCellInDataTableIndex]["NominalValue"].ToString();
                MyNominalValueData.ValueDescription = ActualNominalValueTable.Rows[SelectedCellInDataTableIndex]["ValueDescription"].ToString();
                MyNominalValueData.Result = ActualNominalValueTable.Rows[SelectedCellInDataTableIndex]["Result"].ToString();
                MyNominalValueData.SuggestionID = int.Parse(ActualNominalValueTable.Rows[SelectedCellInDataTableIndex]["SuggestionID"].ToString());

                EditNominalValue ChangeNominalValueForm = new EditNominalValue(MyNominalValue, MyNominalValueData, MySuggestionValue);
                ChangeNominalValueForm.ShowDialog();

                if (ChangeNominalValueForm.DataAccepted)
                {
                    // The ID read before the dialog opened is passed separately from the edited
                    // data, which may carry a different ID.
                    if (!MyNominalValue.ChangeNominalValueEntry(ChangeNominalValueForm.NominalValueData, MyNominalValueData.NominalValueID, out Fehlerstring))
                    {
                        MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // Get the nominal values of the selected test point
                        if (!MyNominalValue.GetActualNominalValueTable(ref ActualNominalValueTable, MyNominalValueData.TestPointName, out Fehlerstring))
                        {
                            MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            // Update the representation
                            dGNominalValues.ItemsSource = ActualNominalValueTable.DefaultView;
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Delete Testpoint
        /// </summary>
        private void btDeleteTestPoint_Click(object sender, EventArgs e)
        {
            string Fehlerstring;

            try
            {
                // Removes a test point together with its nominal values. The whole body runs
                // inside the try, so any failure ends in a message box.
                if (dGVTestPointList.SelectedItem == null)
                {
                    MessageBox.Show("Please select the test point!", "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (MyNominalValue.TabTestPoints.Rows.Count > 0)
                {
                    DataGridRow row = dGVTestPointList.ItemContainerGenerator.ContainerFromItem(dGVTestPointList.SelectedItem) as DataGridRow;

                    // Get all cells of the selected row
                    DataRowView rowView = (DataRowView)row.DataContext;
                    DataRow Zeile = rowView.Row;

                    // Get the index of the selected cell
                    int SelectedCellInDataTableIndex = MyNominalValue.TabTestPoints.Rows.IndexOf(Zeile);

                    // Get the test point name of the selected cell
                    string TestPointName = MyNominalValue.TabTestPoints.Rows[SelectedCellInDataTableIndex]["TestPointName"].ToString();

                    // Delete the data of the test point
                    if (!MyNominalValue.DeleteNominalValueTable(TestPointName, out Fehlerstring))
                    {
                        MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // Refresh the nominal value view
                        ActualNominalValueTable = MyNominalValue.TabNominalValues;
                        // After the deletion the grid shows the course's full nominal value table
                        // rather than a per-point table, since the selected point is about to
                        // disappear.
                        dGNominalValues.ItemsSource = ActualNominalValueTable.DefaultView;

                        // The test point row is removed only after its nominal values are deleted,
                        // so a failed deletion keeps the point. Zeile came from TabTestPoints
                        // itself, so Remove finds it.
                        MyNominalValue.TabTestPoints.Rows.Remove(Zeile);
                    }
                }
            }
            catch (Exception exc)
            {
                Fehlerstring = exc.ToString();
                MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Delete Nominal values
        /// </summary>
        private void btDeleteNomiValues_Click(object sender, RoutedEventArgs e)
        {
            String Fehlerstring;

            try
            {
                // Deletes the selected nominal value, passing its test point name and
                // NominalValueID, then refills the grid with the remaining values of that point.
                if (dGNominalValues.SelectedItem == null)
                {
                    MessageBox.Show("Please select the nominal value!", "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                if (ActualNominalValueTable.Rows.Count > 0)
                {
                    DataGridRow row = dGNominalValues.ItemContainerGenerator.ContainerFromItem(dGNominalValues.SelectedItem) as DataGridRow;

                    // Get all cells of the selected row
                    DataRowView rowView = (DataRowView)row.DataContext;
                    DataRow Zeile = rowView.Row;

                    // Get the index of the selected cell
                    int SelectedCellInDataTableIndex = ActualNominalValueTable.Rows.IndexOf(Zeile);

                    // Get the test point name and the nominal value ID of the selected cell
                    string NominalTestPointName = ActualNominalValueTable.Rows[SelectedCellInDataTableIndex]["TestPointName"].ToString();
                    // The ID is read through its text with int.Parse, as in the change handler.
                    int NominalValueIndex = int.Parse(ActualNominalValueTable.Rows[SelectedCellInDataTableIndex]["NominalValueID"].ToString());

                    // Delete the nominal value
                    if (!MyNominalValue.DeleteNominalValueEntry(NominalTestPointName, NominalValueIndex, out Fehlerstring))
                    {
                        MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // Get the nominal values of the selected test point
                        if (!MyNominalValue.GetActualNominalValueTable(ref ActualNominalValueTable, NominalTestPointName, out Fehlerstring))
                        {
                            MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            // Update the representation
                            dGNominalValues.ItemsSource = ActualNominalValueTable.DefaultView;
                        }

                    }
                }
            }
            catch (Exception exc)
            {
                Fehlerstring = exc.ToString();
                MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Save Nominal value structure
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btSave_Click(object sender, RoutedEventArgs e)
        {
            String Fehlerstring;

            // Only the course is saved here; suggestion edits need btnSaveSuggestion. On success
            // the window closes, and all in-memory state goes with it.
            if (!SaveTestCourse(out Fehlerstring))
            {
                MessageBox.Show(Fehlerstring, "Vehicles Factory - Save NominalValues", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show("Test course succesfully saved!", "Vehicles Factory - Save test course", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.Close();
            }
        }

        /// <summary>
        /// Clear the test course
        /// </summary>
        private void btClear_Click(object sender, RoutedEventArgs e)
        {
            ClearTestCourse();
        }

        /// <summary>
        /// Drag the window
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {

            // DragMove only works while the left mouse button is down, so presses of other buttons
            // are ignored.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void btnMaximize_Click(object sender, RoutedEventArgs e)
        {
            // Each state change also swaps the button glyph; a minimized window matches neither
            // branch and is left as it is.
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
                this.btnMaximize.Content = "☐";
            }
            else if (this.WindowState == WindowState.Normal)
            {
                this.WindowState = WindowState.Maximized;
                this.btnMaximize.Content = "❐";
            }
        }

        /// <summary>
        /// Load test course
        /// </summary>
        private void cmbTestName_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing cmbTestName's items leaves no selection and raises this handler with a null
            // value, which is skipped. Controls are locked for the load and unlocked afterwards
            // whatever the outcome, because LoadTestCourse catches its own errors.
            if (cmbTestName.SelectedValue != null)
            {
                SperreAlleControls();
                
                LoadTestCourse();

                GebeAlleControlsFrei();                
            }
        }

        /// <summary>
        /// Load test names
        /// </summary>
        private void cmbTestClass_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Loading the names can select the first name and so run cmbTestName_SelectionChanged
            // within this call; that handler locks and unlocks the controls itself before this one
            // unlocks them again.
            if (cmbTestClass.SelectedValue != null)
            {
                SperreAlleControls();

                LoadTestNamesList(cmbTestClass.SelectedValue.ToString());

                GebeAlleControlsFrei();
            }
        }

        private void btChangeSuggestion_Click(object sender, RoutedEventArgs e)
        {
            // Copies the selected suggestion's ID and English text into the struct that the
            // EditSuggestion dialog edits. When the dialog is accepted, ChangeSuggestionData
            // applies it to MySuggestionValue, whose table the suggestion grid shows.
            if (dGVSuggestionList.SelectedItem == null)
            {
                MessageBox.Show("Please select the Test Point!", "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (MySuggestionValue.TabSuggestion.Rows.Count > 0)
            {
                String Fehlerstring;

                DataGridRow row = dGVSuggestionList.ItemContainerGenerator.ContainerFromItem(dGVSuggestionList.SelectedItem) as DataGridRow;

                // Get all cells of the selected row
                DataRowView rowView = (DataRowView)row.DataContext;
                DataRow Zeile = rowView.Row;

                // Get the index of the selected cell
                int SelectedCellInDataTableIndex = MySuggestionValue.TabSuggestion.Rows.IndexOf(Zeile);

                SuggestionValue.NominalValueStruct MyTestPointData = new SuggestionValue.NominalValueStruct();

                // Get the suggestion data of the selected cell
                MyTestPointData.SuggestionID = int.Parse(MySuggestionValue.TabSuggestion.Rows[SelectedCellInDataTableIndex]["SuggestionID"].ToString());
                MyTestPointData.SuggestionEnglish = MySuggestionValue.TabSuggestion.Rows[SelectedCellInDataTableIndex]["SuggestionEnglish"].ToString();

                EditSuggestion ChangeTestPointForm = new EditSuggestion(MySuggestionValue, MyTestPointData);
                ChangeTestPointForm.ShowDialog();

                if (ChangeTestPointForm.DataAccepted)
                {
                    if (!MySuggestionValue.ChangeSuggestionData(ChangeTestPointForm.NominalValueData, out Fehlerstring))
                    {
                        MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void btAddSuggestion_Click(object sender, RoutedEventArgs e)
        {
            String Fehlerstring;

            // A new suggestion is kept only in MySuggestionValue; it reaches the database through
            // btnSaveSuggestion, not through the course save.
            EditSuggestion AddTestPointForm = new EditSuggestion(MySuggestionValue);
            AddTestPointForm.ShowDialog();

            if (AddTestPointForm.DataAccepted)
            {
                if (!MySuggestionValue.AddSuggestionRow(AddTestPointForm.NominalValueData, out Fehlerstring))
                {
                    MessageBox.Show(Fehlerstring, "Vehicles Factory", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void btnSaveSuggestion_Click(object sender, RoutedEventArgs e)
        {            
            String Fehlerstring;

            // Saving suggestions does not depend on the course save, and the window stays open
            // afterwards.
            if (!SaveSuggestion(out Fehlerstring))
            {
                MessageBox.Show(Fehlerstring, "Vehicles Factory - Save Suggestions", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show("Suggestion succesfully saved!", "Vehicles Factory - Save Suggestion", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Save suggestion list into database
        /// </summary>
        /// <param name="Fehlerstring">Error String</param>
        /// <returns>True = No Error</returns>
        private bool SaveSuggestion(out string Fehlerstring)
        {
            // Copies every suggestion row, in table order, into a UniversalTestCourse that serves
            // only as a carrier for WriteSuggestionDataIntoDatabase; none of its test course
            // fields are set.
            Fehlerstring = string.Empty;

            try
            {

                UniversalTestCourse Suggestions = new UniversalTestCourse();

                Suggestions.NumberOfSuggestions = MySuggestionValue.TabSuggestion.Rows.Count;
                Suggestions.TheSuggestions = new List<UniversalTestCourse.SuggestionStruct>();
                
                for (int i = 0; i < Suggestions.NumberOfSuggestions; i++)
                {
                    UniversalTestCourse.SuggestionStruct MySuggestion = new UniversalTestCourse.SuggestionStruct();

                    // SuggestionID is unboxed directly, so the cell must hold an int; any other
                    // type throws, and the catch reports it.
                    MySuggestion.SuggestionID = (int)MySuggestionValue.TabSuggestion.Rows[i]["SuggestionID"];
                    MySuggestion.SuggestionEnglish = MySuggestionValue.TabSuggestion.Rows[i]["SuggestionEnglish"].ToString();
                    
                    Suggestions.TheSuggestions.Add(MySuggestion);
                }

                // Errors from the write are passed up unchanged.
                if (!Suggestions.WriteSuggestionDataIntoDatabase(out Fehlerstring))
                {
                    return false;
                }

                return true;
            }
            catch (Exception exc)
            {
                Fehlerstring = exc.ToString();
                return false;
            }
        }
    }
}
