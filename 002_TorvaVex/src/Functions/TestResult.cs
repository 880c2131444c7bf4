/*
 * Holds the outcome of one vehicle test as a grid of cells, one for each test point and place,
 * where each cell has a state and typed extra values stored as strings. A live test starts with
 * the TestCourse constructor, registers places with AddVehicles, builds the empty grid with
 * Initialize, fills cells with SetTestState and AddExtendedResult, sets TestPassed through
 * CalculateAllPassedState and saves with WriteTestResultsIntoDatabase. A stored test is loaded
 * with the parameterless constructor and one of the GetTest…FromDatabase methods, which rebuild
 * the same lists and mark the result so it cannot be written again. Most methods do not throw:
 * they catch exceptions and return false with the exception text in an out string. Save is
 * separate from the grid and writes a serial number into the VEHICLES table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using static DBLib.DatabaseConnection;
using DBLib.DataSets;
using static DBLib.DataSets.BaseTables;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Data.Common;


namespace TorvaVex.Functions
{
    /// <summary>
    /// This class contains all results of a test.
    /// </summary>
    public class TestResult
    {
        /// <summary>
        /// Zero until a load copies it from its argument or a write assigns a newly fetched
        /// database id.
        /// </summary>
        private Int32 TestID;
        /// <summary>
        /// Set from the place count by Initialize, or from a row count during a load; the write
        /// multiplies it by the test point count to decide how many result ids to fetch.
        /// </summary>
        private Int32 NumberOfVehicles;

        /// <summary>
        /// Both dates are kept in local time here; the write converts them to UTC and the load
        /// converts them back with ToLocalTime.
        /// </summary>
        private DateTime TestStartDate;
        private DateTime TestEndDate;

        /// <summary>
        /// Copied from the test course in Initialize or from the VEHICLES_TEST row in a load, and
        /// stored as TESTTYPE_ID.
        /// </summary>
        public Int32 TestTypeID;
        /// <summary>
        /// 1 for passed and 0 for failed or not yet computed; only CalculateAllPassedState or a
        /// load changes it from 0, and the write stores it as TEST_PASSED.
        /// </summary>
        public Byte TestPassed;

        /// <summary>
        /// Empty after Initialize and Reset; a load fills it from the ACCOUNT column, and the write
        /// stores whatever it holds.
        /// </summary>
        public String Account;

        /// <summary>
        /// Keyed by the test run order number; each entry holds that test point's cells keyed by
        /// place. It is public, so callers can change it directly.
        /// </summary>
        public SortedList<Int32, TestPointResultClass> TheTestPointResultList;
        /// <summary>
        /// Supplies the test point definitions that Initialize and a load iterate, and
        /// NumberOfTestPoints for the write. After Reset it is a new TestCourse that a load fills
        /// through ReadTestPointValuesFromDatabase.
        /// </summary>
        private TestCourse MyTestCourse;

        // Defined for database access
        internal DBLib.DbBasis MyVehiclesDbBasis;
        /// <summary>
        /// One connection shared by the load and write methods; each of them opens it and closes it
        /// again on every return path.
        /// </summary>
        internal IDbConnection MyVehiclesDbConnection;
        /// <summary>
        /// Replaced by a new adapter for every query, so it only holds the adapter of the last
        /// statement run.
        /// </summary>
        internal DBLib.ZRDataAdapter MyVehiclesDbDataAdapter;

        // Array_start_with_zero <--> vehiclesID
        private SortedList<Int32, Int32> MyPlaceVehiclesList;

        /// <summary>
        /// Set at the start of a load and checked by the write, which refuses results read from the
        /// database; only Reset sets it back to false.
        /// </summary>
        private Boolean IsResultFromDatabase;

        #region external functions

        /// <summary>
        /// Use this constructor to read test results from the database.
        /// </summary>
        public TestResult()
        {
            // Reset runs first so the lists and an empty TestCourse exist before a load fills
            // them.
            Reset();
            MyVehiclesDbBasis = DbBasis.PrimaryDB;
            MyVehiclesDbConnection = MyVehiclesDbBasis.GetDbConnection();
        }

        /// <summary>
        /// Use this constructor to create new test results. You have to analyze the vehicles during the
        /// test by yourself. The results are not written in this class, but in the db using the SQLTestResult
        /// constructor.
        /// </summary>
        /// <param name="TheTestcourse"></param>
        public TestResult(TestCourse TheTestcourse)
        {
            // Unlike the parameterless constructor this one skips Reset, so TheTestPointResultList
            // stays null until Initialize runs; calls that touch it before then throw, and most of
            // them catch this and return false.
            MyVehiclesDbBasis = DbBasis.PrimaryDB;
            MyVehiclesDbConnection = MyVehiclesDbBasis.GetDbConnection();
            MyTestCourse = TheTestcourse;
            MyPlaceVehiclesList = new SortedList<Int32, Int32>();
        }

        /// <summary>
        /// Initialize the test result. Params: out string as error code
        /// </summary>
        public Boolean Initialize(out String ErrorString)
        {
            // Call this after every AddVehicles call: the cells for each test point are built from
            // MyPlaceVehiclesList once, so a place added later gets no cells. Example: with places
            // 1 and 2 and three test points, it builds three test point entries with two cells
            // each, six cells in all, every one in TestNotDone.
            ErrorString = String.Empty;

            try
            {
                TestID = 0;
                // The place count is fixed here and later sizes the block of result ids the write
                // requests.
                NumberOfVehicles = MyPlaceVehiclesList.Count;
                TestTypeID = MyTestCourse.TestTypeID;
                TestPassed = 0;
                Account = String.Empty;

                TheTestPointResultList = new SortedList<Int32, TestPointResultClass>();

                // A second definition with the same TestRunOrderNumber makes the Add below throw;
                // the catch turns this into a false return.
                foreach (TestCourse.TestPointClass TheTestPointDefinition in MyTestCourse.TheTestPointList.Values)
                {
                    TestPointResultClass TheTestPointResult = new TestPointResultClass();

                    TheTestPointResult.TestPointDataID = TheTestPointDefinition.TestPointDataID;
                    TheTestPointResult.TestRunOrderNr = TheTestPointDefinition.TestRunOrderNumber;
                    TheTestPointResult.TestPointName = TheTestPointDefinition.TestPointName;
                    TheTestPointResult.Description = TheTestPointDefinition.Description;
                    // Each test point gets its own list and its own cell objects, so a state set
                    // at one test point does not show at another.
                    TheTestPointResult.TheVehiclesResultsList = new SortedList<Int32, VehiclesResultsClass>();

                    foreach (KeyValuePair<Int32, Int32> TheEntry in MyPlaceVehiclesList)
                    {
                        VehiclesResultsClass TheVehiclesResult = new VehiclesResultsClass();
                        // The cell is keyed by place (TheEntry.Key) and carries the vehicles id
                        // registered for that place.
                        TheVehiclesResult.VehiclesID = TheEntry.Value;
                        TheVehiclesResult.SerialNumber = String.Empty;
                        TheVehiclesResult.TestResultID = 0;
                        TheVehiclesResult.TestState = TestStates.TestNotDone;
                        TheVehiclesResult.TheExtendedResultsList = new SortedList<DBLib.VehiclesDBAccess.ValueTypes, string>();

                        TheTestPointResult.TheVehiclesResultsList.Add(TheEntry.Key, TheVehiclesResult);
                    }

                    // The key matches the one SetTestState, AddExtendedResult and GetTestState use
                    // to find the test point again.
                    TheTestPointResultList.Add(TheTestPointDefinition.TestRunOrderNumber, TheTestPointResult);
                }

                return true;
            }
            catch (Exception TheException)
            {
                // On failure the grid may be half built: the test points added before the
                // exception stay in the list.
                ErrorString = TheException.ToString();
                return false;
            }
        }

        /// <summary>
        /// Reset the test result
        /// </summary>
        internal void Reset()
        {
            // Drops the test data, the places and the test course; used by the parameterless
            // constructor and at the start of every load.
            IsResultFromDatabase = false;
            TestID = 0;
            NumberOfVehicles = 0;
            TestTypeID = 0;
            TestPassed = 0;
            Account = String.Empty;

            TheTestPointResultList = new SortedList<Int32, TestPointResultClass>();
            // This replaces any course given to the other constructor, so after Reset, Initialize
            // works on an empty course until a load fills it.
            MyTestCourse = new TestCourse();
            MyPlaceVehiclesList = new SortedList<Int32, Int32>();
        }

        #region initialization functions

        /// <summary>
        /// Use this function if you want to retest. The old test will override.
        /// </summary>
        public Boolean ResetTestPointResults(TestCourse.TestPointClass TheTestPointDefinition, out String ErrorString)
        {
            // Clears state and extra values of every place at this test point only, so a retest
            // can add extended results again without duplicate key errors; other test points keep
            // their cells.
            ErrorString = String.Empty;

            try
            {
                // An unknown run order number throws KeyNotFoundException, which is returned as
                // false with the exception text.
                foreach (VehiclesResultsClass TheVehiclesResult in TheTestPointResultList[TheTestPointDefinition.TestRunOrderNumber].TheVehiclesResultsList.Values)
                {
                    TheVehiclesResult.ResetResults();
                }

                return true;
            }
            catch (Exception TheException)
            {
                ErrorString = TheException.ToString();
                return false;
            }
        }

        /// <summary>
        /// Changes the vehicles id of a place. Params: in int ThePlace, in int TheVehiclesID,out string as error code
        /// </summary>
        public Boolean ChangeVehiclesID(Int32 ThePlace, Int32 TheVehiclesID, out String ErrorString)
        {
            ErrorString = String.Empty;

            try
            {
                // The place must be registered already; this method never adds a place.
                if (!MyPlaceVehiclesList.Keys.Contains(ThePlace))
                {
                    ErrorString = "The place is not registered!";
                    return false;
                }

                // Change vehicles id in the list
                MyPlaceVehiclesList[ThePlace] = TheVehiclesID;

                // Change vehicles id in the results
                foreach (TestPointResultClass TheTestPointResult in TheTestPointResultList.Values)
                {
                    foreach (KeyValuePair<Int32, VehiclesResultsClass> TheList in TheTestPointResult.TheVehiclesResultsList)
                    {
                        if (TheList.Key == ThePlace)
                        {
                            TheList.Value.VehiclesID = TheVehiclesID;
                        }
                    }
                }

                return true;
            }
            catch (Exception TheException)
            {
                ErrorString = TheException.ToString();
                return false;
            }
        }

        /// <summary>
        /// Add a device to a test. Params: Int32 ThePlace, int TheVehiclesID, out string as error code
        /// </summary>
        public Boolean AddVehicles(Int32 ThePlace, Int32 TheVehiclesID, out String ErrorString)
        {
            ErrorString = String.Empty;

            try
            {
                // validate input
                if (MyPlaceVehiclesList.Keys.Contains(ThePlace))
                {
                    ErrorString = "The place is already registered!";
                    return false;
                }

                // Checking the values is a linear search over all registered places.
                if (MyPlaceVehiclesList.Values.Contains(TheVehiclesID))
                {
                    ErrorString = "The VehiclesID is already registered!";
                    return false;
                }

                // Places added after Initialize are only in this map, not in the grid.
                MyPlaceVehiclesList.Add(ThePlace, TheVehiclesID);

                return true;
            }
            catch (Exception TheException)
            {
                ErrorString = TheException.ToString();
                return false;
            }
        }

        /// <summary>
        /// Save extended results to the results list. Params: TestPointClass TheTestPointDefinition, int ThePlaceID, ValueTypes TheValueType,object TheValue
        /// </summary>
        public Boolean AddExtendedResult(TestCourse.TestPointClass TheTestPointDefinition, Int32 ThePlaceID, DBLib.VehiclesDBAccess.ValueTypes TheValueType, object TheValue)
        {
            // There is no out parameter here, so the error text stays local and a caller only sees
            // false.
            String ErrorString = String.Empty;

            try
            {
                String ZRFormatedString;
                // The value is turned into a string by Util before storing, since every extended
                // value is held and written as a string.
                if (!(Util.GetZRFormatedStringFromValue(TheValue, out ZRFormatedString, out ErrorString)))
                {
                    // Thrown so the catch below handles a failed conversion the same way as a
                    // failed lookup.
                    throw (new Exception(ErrorString));
                }

                // Fails with KeyNotFoundException for an unknown run order number or place, and
                // with ArgumentException if this value type was already stored for the cell; both
                // come back as false.
                TheTestPointResultList[TheTestPointDefinition.TestRunOrderNumber].TheVehiclesResultsList[ThePlaceID].TheExtendedResultsList.Add(TheValueType, ZRFormatedString);

                return true;
            }
            catch (Exception TheException)
            {
                ErrorString = TheException.ToString();
                return false;
            }
        }

        /// <summary>
        /// The time is stored without conversion; the write calls ToUniversalTime on it, which
        /// treats a time whose kind is not UTC as local.
        /// </summary>
        public void SetTestStartDate(DateTime TheTimePoint)
        {
            TestStartDate = TheTimePoint;
        }

        public void SetTestEndDate(DateTime TheTimePoint)
        {
            TestEndDate = TheTimePoint;
        }

        /// <summary>
        /// Writes the test state of a vehicles into the test result. Params: TestPointClass TheTestPointDefinition, int ThePlaceID, TestStates TheState, out string Fehlerstring
        /// </summary>
        public Boolean SetTestState(TestCourse.TestPointClass TheTestPointDefinition, Int32 ThePlaceID, TestStates TheState, out String ErrorString)
        {
            ErrorString = String.Empty;

            try
            {
                // Overwrites any earlier state of the cell; an unknown test point or place throws
                // and comes back as false.
                TheTestPointResultList[TheTestPointDefinition.TestRunOrderNumber].TheVehiclesResultsList[ThePlaceID].TestState = TheState;

                return true;
            }
            catch (Exception TheException)
            {
                ErrorString = TheException.ToString();
                return false;
            }
        }

        #endregion


        #region get result functions

        public DateTime GetTestStartDate()
        {
            return TestStartDate;
        }

        public DateTime GetTestEndDate()
        {
            return TestEndDate;
        }

        /// <summary>
        /// Returns the Test ID. In case of null, always zero is returned.
        /// </summary>
        public int GetTestID()
        {
            // Zero until a load or a successful write sets it; after a write it holds the new
            // VEHICLESTEST_ID.
            return TestID;
        }

        /// <summary>
        /// Returns the vehicles ID
        /// </summary>
        public Int32 GetVehiclesID(Int32 TherPlace)
        {
            // An unknown place throws KeyNotFoundException, which is turned into 0.
            try
            {
                return MyPlaceVehiclesList[TherPlace];
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the number of test places
        /// </summary>
        public Int32 GetNumberOfVehicles()
        {
            // Only valid after Initialize or a load; before either it is 0.
            return NumberOfVehicles;
        }

        /// <summary>
        /// Returns the state of the test. Params: TestPointClass TheTestPointDefinition, int ThePlaceID, out TestStates TheState, out string as error code
        /// </summary>
        public Boolean GetTestState(TestCourse.TestPointClass TheTestPointDefinition, Int32 ThePlaceID, out TestStates TheState, out String ErrorString)
        {
            ErrorString = String.Empty;
            // Preset so the caller gets TestNotDone whenever the lookup fails.
            TheState = TestStates.TestNotDone;

            try
            {
                TheState = TheTestPointResultList[TheTestPointDefinition.TestRunOrderNumber].TheVehiclesResultsList[ThePlaceID].TestState;

                return true;
            }
            catch (Exception TheException)
            {
                ErrorString = TheException.ToString();
                return false;
            }
        }

        /// <summary>
        /// Returns the state of the test. Params: TestPointClass TheTestPointDefinition, int ThePlaceID, out TestStates TheState
        /// </summary>
        public void GetTestState(TestCourse.TestPointClass TheTestPointDefinition, Int32 ThePlaceID, out TestStates TheState)
        {
            // Same lookup as the overload above, but a failure is swallowed and only shows as
            // TestNotDone.
            TheState = TestStates.TestNotDone;

            try
            {
                TheState = TheTestPointResultList[TheTestPointDefinition.TestRunOrderNumber].TheVehiclesResultsList[ThePlaceID].TestState;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the state of a test. Params: TestRunOrderNumber, ThePlace, out TestState, out string as error cod
        /// </summary>
        public Boolean GetTestState(Int32 TestRunOrderNumber, Int32 ThePlaceID, out TestStates TheState, out String ErrorString)
        {
            // Takes the run order number directly, for callers that have no TestPointClass at
            // hand.
            ErrorString = String.Empty;
            TheState = TestStates.TestNotDone;

            try
            {
                TheState = TheTestPointResultList[TestRunOrderNumber].TheVehiclesResultsList[ThePlaceID].TestState;

                return true;
            }
            catch (Exception TheException)
            {
                ErrorString = TheException.ToString();
                return false;
            }
        }

        /// <summary>
        /// Returns the state of a test. Params: TestRunOrderNumber, ThePlace, out TestState
        /// </summary>
        public void GetTestState(Int32 TestRunOrderNumber, Int32 ThePlaceID, out TestStates TheState)
        {
            // Silent form of the run order number lookup; an unknown key leaves TestNotDone.
            TheState = TestStates.TestNotDone;

            try
            {
                TheState = TheTestPointResultList[TestRunOrderNumber].TheVehiclesResultsList[ThePlaceID].TestState;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Provide the test point results for the given test point name over all places. Params: string TheTestPointName, out VehiclesResultsClass TheResult, out string as error code
        /// </summary>
        public Boolean GetVehiclesResults(String TheTestPointName, out VehiclesResultsClass TheResult, out String ErrorString)
        {
            // The result is a new object, so it is filled even when no test point matches.
            ErrorString = String.Empty;
            TheResult = new VehiclesResultsClass();

            try
            {
                // Test points are visited in run order, and only the first one with this name is
                // used.
                foreach (TestPointResultClass TheTestPointResult in TheTestPointResultList.Values)
                {
                    if (TheTestPointResult.TestPointName == TheTestPointName)
                    {
                        // Every place is copied into the same TheResult: the id, serial number,
                        // result id and state end with the values of the last place by key, and
                        // the extended values of all places go into one list. If two places hold
                        // the same value type, the Add throws and the method returns false.
                        foreach (VehiclesResultsClass TheVehiclesResult in TheTestPointResult.TheVehiclesResultsList.Values)
                        {
                            TheResult.VehiclesID = TheVehiclesResult.VehiclesID;
                            TheResult.SerialNumber = TheVehiclesResult.SerialNumber;
                            TheResult.TestResultID = TheVehiclesResult.TestResultID;
                            TheResult.TestState = TheVehiclesResult.TestState;
                            foreach (KeyValuePair<DBLib.VehiclesDBAccess.ValueTypes, String> TheEntry in TheVehiclesResult.TheExtendedResultsList)
                            {
                                TheResult.TheExtendedResultsList.Add(TheEntry.Key, TheEntry.Value);
                            }
                        }

                        // Returns right after the first matching test point.
                        return true;
                    }
                }

                // An unknown name also returns true, with a default result whose VehiclesID is 0
                // and whose state is TestNotDone.
                return true;
            }
            catch (Exception TheException)
            {
                ErrorString = TheException.ToString();
                return false;
            }
        }

        /// <summary>
        /// Provide the test point results for the given test point name over all places. The function will only copy the first result,thus if you expect only one result use this function to not loop through all results. Params: string TheTestPointName, out VehiclesResultsClass TheResult, out string as error code
        /// </summary>
        public Boolean GetVehiclesResultsIfSingleResult(String TheTestPointName, out VehiclesResultsClass TheResult, out String ErrorString)
        {
            // Same search as GetVehiclesResults, but it reads only the first cell instead of
            // merging them.
            ErrorString = String.Empty;
            TheResult = new VehiclesResultsClass();

            try
            {
                foreach (TestPointResultClass TheTestPointResult in TheTestPointResultList.Values)
                {
                    if (TheTestPointResult.TestPointName == TheTestPointName)
                    {
                        // More than one place is rejected. A test point with no places makes
                        // Values[0] throw, which also comes back as false.
                        if (TheTestPointResult.TheVehiclesResultsList.Count > 1)
                        {
                            ErrorString = "This is not a single Vehicles result!";
                            return false;
                        }

                        // The scalar fields are copied, and the extended entries are added below
                        // into the new object's own list, so adding to the caller's copy does not
                        // change the stored cell.
                        TheResult.VehiclesID = TheTestPointResult.TheVehiclesResultsList.Values[0].VehiclesID;
                        TheResult.SerialNumber = TheTestPointResult.TheVehiclesResultsList.Values[0].SerialNumber;
                        TheResult.TestResultID = TheTestPointResult.TheVehiclesResultsList.Values[0].TestResultID;
                        TheResult.TestState = TheTestPointResult.TheVehiclesResultsList.Values[0].TestState;
                        foreach (KeyValuePair<DBLib.VehiclesDBAccess.ValueTypes, String> TheEntry in TheTestPointResult.TheVehiclesResultsList.Values[0].TheExtendedResultsList)
                        {
                            TheResult.TheExtendedResultsList.Add(TheEntry.Key, TheEntry.Value);
                        }

                        return true;
                    }
                }

                return true;
            }
            catch (Exception TheException)
            {
                ErrorString = TheException.ToString();
                return false;
            }
        }


        /// <summary>
        /// Provide the test point results for the given test point name over all places. Params: string TheTestPointName, out VehiclesResultsClass TheResult, out string as error code
        /// </summary>
        public Boolean GetTestPointResults(String TheTestPointName, out TestPointResultClass TheResult, out String ErrorString)
        {
            // The default TestPointResultClass has a null TheVehiclesResultsList, which is what a
            // caller gets when the name is not found.
            ErrorString = String.Empty;
            TheResult = new TestPointResultClass();

            try
            {
                foreach (TestPointResultClass TheTestPointResult in TheTestPointResultList.Values)
                {
                    if (TheTestPointResult.TestPointName == TheTestPointName)
                    {
                        // The stored object itself is handed out, not a copy, so changes made
                        // through it change this test result.
                        TheResult = TheTestPointResult;

                        return true;
                    }
                }

                // An unknown name also returns true, so a caller has to check the returned object
                // to tell the cases apart.
                return true;
            }
            catch (Exception TheException)
            {
                ErrorString = TheException.ToString();
                return false;
            }
        }

        #endregion

        #region functions which do data processing

        public Boolean CalculateAllPassedState(out TestStates TheState, out String ErrorString)
        {
            // Starts at TestOK and TestPassed = 1, so a grid with no cells counts as passed.
            TheState = TestStates.TestOK;
            ErrorString = String.Empty;
            try
            {
                // Call this before the write, because TEST_PASSED is stored from this field.
                TestPassed = 1;
                foreach (TestPointResultClass TheTestPointResult in TheTestPointResultList.Values)
                {
                    foreach (VehiclesResultsClass TheVehiclesResult in TheTestPointResult.TheVehiclesResultsList.Values)
                    {
                        // Only TestFailed and TestNotDone count as a failure. TestRunning and
                        // TestNotRequired let the state stay TestOK. The break leaves only the
                        // inner loop; the outer loop goes on, but TheState and TestPassed stay
                        // failed once set.
                        if ((TheVehiclesResult.TestState == TestStates.TestFailed) || (TheVehiclesResult.TestState == TestStates.TestNotDone))
                        {
                            TheState = TestStates.TestFailed;
                            TestPassed = 0;
                            break;
                        }
                    }
                }

                return true;
            }
            catch (Exception TheException)
            {
                ErrorString = TheException.ToString();
                // After an exception TestPassed may already be set to 0 or 1, while the state
                // handed out is TestNotDone.
                TheState = TestStates.TestNotDone;

                return false;
            }
        }

        #endregion

        #region database access functions

        /// <summary>
        /// Complete test results must be requested if you want to call the WriteTestResultsIntoDatabase function!
        /// </summary>
        public Boolean GetCompleteTestResultsFromDatabase(Int32 TestID, out String Fehlerstring)
        {
            // Loads every place at every test point; according to the summary this is the form to
            // use before calling the write.
            return GetTestResultsFromDatabase(TestID, ResultsTypes.Complete, 0, String.Empty, out Fehlerstring);
        }

        /// <summary>
        /// Only the result for a single vehicles is requested.
        /// </summary>
        public Boolean GetTestResultsForSingleDeviceFromDatabase(Int32 TestID, Int32 VehiclesID, out String Fehlerstring)
        {
            // Filters the result rows on VEHICLES_ID in both joined tables.
            return GetTestResultsFromDatabase(TestID, ResultsTypes.SingleDeviceByVehiclesID, VehiclesID, String.Empty, out Fehlerstring);
        }

        /// <summary>
        /// Only the result for a single vehicles is requested.
        /// </summary>
        public Boolean GetTestResultsForSingleDeviceFromDatabase(Int32 TestID, String SerialNumber, out String Fehlerstring)
        {
            // Filters the result rows on the serial number in the VEHICLES table.
            return GetTestResultsFromDatabase(TestID, ResultsTypes.SingleDeviceBySerialNumber, 0, SerialNumber, out Fehlerstring);
        }

       /// <summary>
        /// Reads the test data from the database. Complete test results must be requested if you want to call the WriteTestResultsIntoDatabase function!
       /// </summary>
        private Boolean GetTestResultsFromDatabase(Int32 TestID, ResultsTypes TheResultType, Int32 VehiclesID, String SerialNumber, out String Fehlerstring)
        {
            // Clears the object and fills it from VEHICLES_TEST, VEHICLES_TESTRESULT joined with
            // VEHICLES, and VEHICLES_TESTRESULTEXTENTED, in that order.
            Fehlerstring = String.Empty;
            // Set only after Open succeeds, so the catch closes the connection only if it was
            // opened.
            Boolean TheConnectionRequestedFlag = false;

            // The command is made before the try, so an exception here reaches the caller instead
            // of turning into false.
            IDbCommand MyDbCommand = MyVehiclesDbBasis.DbCommand(MyVehiclesDbConnection);
            try
            {
                // The earlier content is dropped before any query, so a failed load leaves a
                // partly filled or empty object rather than the old data.
                Reset();

                // Set before any query runs, so even a failed load blocks a later write.
                IsResultFromDatabase = true;
                this.TestID = TestID;

                MyVehiclesDbConnection.Open();
                TheConnectionRequestedFlag = true;
                // Timeout of 300 seconds, for the command object that holds each query text below.
                MyDbCommand.CommandTimeout = 300;

                // loop over all test points
                // first read all testresults from database
                // read test common data from table VEHICLES_TEST
                String sql = "Select * from VEHICLES_TEST where VEHICLESTEST_ID = " + this.TestID.ToString();
                VEHICLES_TESTDataTable TheVEHICLESTESTDataTable = new VEHICLES_TESTDataTable();

                MyDbCommand.CommandText = sql;
                MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(MyDbCommand.CommandText, MyVehiclesDbConnection);
                MyVehiclesDbDataAdapter.Fill(TheVEHICLESTESTDataTable);
                if (TheVEHICLESTESTDataTable.Rows.Count > 0)
                {
                    // Dates are stored in UTC by the write and converted back to local time here.
                    this.TestStartDate = TheVEHICLESTESTDataTable[0].TEST_START_DATE.ToLocalTime();
                    if (!TheVEHICLESTESTDataTable[0].IsTEST_END_DATENull())
                    {
                        this.TestEndDate = TheVEHICLESTESTDataTable[0].TEST_END_DATE.ToLocalTime();
                    }
                    else
                    {
                        // A missing end date is replaced by the start date, so the test shows a
                        // duration of zero.
                        this.TestEndDate = this.TestStartDate;
                    }
                    this.TestTypeID = TheVEHICLESTESTDataTable[0].TESTTYPE_ID;
                    this.TestPassed = TheVEHICLESTESTDataTable[0].TEST_PASSED;
                    this.Account = TheVEHICLESTESTDataTable[0].ACCOUNT;

                    // Loads the test point definitions for the stored test type into the course
                    // that Reset created; on failure Fehlerstring comes from that call.
                    if (!MyTestCourse.ReadTestPointValuesFromDatabase(TestTypeID, out Fehlerstring))
                    {
                        MyVehiclesDbConnection.Close();
                        return false;
                    }

                    // Only the first test point with rows fills MyPlaceVehiclesList; later test
                    // points add their cells to the grid but not to the place map.
                    Boolean TheFirstValuesFlag = false;
                    // loop over all testpointids
                    foreach (KeyValuePair<Int32, TestCourse.TestPointClass> entry in MyTestCourse.TheTestPointList)
                    {
                        TestPointResultClass TheTestPointResult = new TestPointResultClass();

                        TheTestPointResult.TestPointDataID = entry.Value.TestPointDataID;
                        TheTestPointResult.TestRunOrderNr = entry.Value.TestRunOrderNumber;
                        TheTestPointResult.TestPointName = entry.Value.TestPointName;
                        TheTestPointResult.Description = entry.Value.Description;
                        TheTestPointResult.TheVehiclesResultsList = new SortedList<Int32, VehiclesResultsClass>();

                        // read test results from table VEHICLESTESTRESULT
                        StringBuilder TheStringBuilder = new StringBuilder("SELECT  VEHICLES.SERIALNR,VEHICLES_TESTRESULT.TESTRESULT_ID,VEHICLES_TESTRESULT.VEHICLES_ID,VEHICLES_TESTRESULT.VEHICLESTEST_ID,VEHICLES_TESTRESULT.TESTPOINTDATA_ID,VEHICLES_TESTRESULT.TEST_RUN_ORDER_NR,VEHICLES_TESTRESULT.TESTSTATE FROM VEHICLES_TESTRESULT,VEHICLES where ((VEHICLESTEST_ID = " + this.TestID.ToString() + ")");
                        if (TheResultType == ResultsTypes.SingleDeviceByVehiclesID)
                        {
                            TheStringBuilder.Append(" and (VEHICLES.VEHICLES_ID = " + VehiclesID.ToString() + ")");
                            TheStringBuilder.Append(" and (VEHICLES_TESTRESULT.VEHICLES_ID = " + VehiclesID.ToString() + ")");
                        }
                        else if (TheResultType == ResultsTypes.SingleDeviceBySerialNumber)
                        {
                            // The serial number is trimmed and every single quote is doubled, the
                            // SQL escaping for a quote inside a string literal.
                            TheStringBuilder.Append(" and (VEHICLES.SERIALNR = '" + SerialNumber.Trim().Replace("'", "''") + "')");
                        }
                        TheStringBuilder.Append(" and (TESTPOINTDATA_ID = " + TheTestPointResult.TestPointDataID.ToString() + ") and (VEHICLES.VEHICLES_ID = VEHICLES_TESTRESULT.VEHICLES_ID))");
                        ADVANCEDTESTRESULTDataTable TheADVANCEDTESTRESULTDataTable = new ADVANCEDTESTRESULTDataTable();

                        MyDbCommand.CommandText = TheStringBuilder.ToString();
                        MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(MyDbCommand.CommandText, MyVehiclesDbConnection);
                        MyVehiclesDbDataAdapter.Fill(TheADVANCEDTESTRESULTDataTable);
                        // Overwritten for every test point, so after the loop it holds the row
                        // count of the last test point read.
                        NumberOfVehicles = TheADVANCEDTESTRESULTDataTable.Rows.Count;

                        if (TheADVANCEDTESTRESULTDataTable.Rows.Count > 0)
                        {
                            // loop over all vehicles ids for a testpoint id
                            for (Int32 i = 0; i < TheADVANCEDTESTRESULTDataTable.Rows.Count; i++)
                            {
                                VehiclesResultsClass TheVehiclesResult = new VehiclesResultsClass();

                                TheVehiclesResult.VehiclesID = TheADVANCEDTESTRESULTDataTable[i].VEHICLES_ID;
                                if (TheADVANCEDTESTRESULTDataTable[i].IsSERIALNRNull())
                                {
                                    TheVehiclesResult.SerialNumber = String.Empty;
                                }
                                else
                                {
                                    TheVehiclesResult.SerialNumber = TheADVANCEDTESTRESULTDataTable[i].SERIALNR;
                                }
                                TheVehiclesResult.TestResultID = TheADVANCEDTESTRESULTDataTable[i].TESTRESULT_ID;
                                // The stored number is cast back to TestStates, so it relies on
                                // the enum values matching what the write stored.
                                TheVehiclesResult.TestState = (TestStates)TheADVANCEDTESTRESULTDataTable[i].TESTSTATE;

                                // read extended result
                                sql = "SELECT * FROM VEHICLES_TESTRESULTEXTENTED where TESTRESULT_ID = " + TheVehiclesResult.TestResultID.ToString();
                                VEHICLES_TESTRESULTEXTENTEDDataTable TheVEHICLES_TESTRESULTEXTENTEDDataTable = new VEHICLES_TESTRESULTEXTENTEDDataTable();

                                MyDbCommand.CommandText = sql;
                                MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(MyDbCommand.CommandText, MyVehiclesDbConnection);
                                MyVehiclesDbDataAdapter.Fill(TheVEHICLES_TESTRESULTEXTENTEDDataTable);
                                for (Int32 j = 0; j < TheVEHICLES_TESTRESULTEXTENTEDDataTable.Rows.Count; j++)
                                {
                                    String TheResultValue = String.Empty;
                                    // A null value is kept as an empty string instead of skipping
                                    // the entry.
                                    if (!TheVEHICLES_TESTRESULTEXTENTEDDataTable[j].IsRESULTVALUENull())
                                    {
                                        TheResultValue = TheVEHICLES_TESTRESULTEXTENTEDDataTable[j].RESULTVALUE;
                                    }
                                    DBLib.VehiclesDBAccess.ValueTypes TheResultValueID = (DBLib.VehiclesDBAccess.ValueTypes)TheVEHICLES_TESTRESULTEXTENTEDDataTable[j].RESULTVALUE_ID;
                                    // Two stored rows with the same RESULTVALUE_ID for one result
                                    // make this Add throw, and the load returns false.
                                    TheVehiclesResult.TheExtendedResultsList.Add(TheResultValueID, TheResultValue);
                                }

                                // In a load, cells are keyed by TESTRESULT_ID rather than by a
                                // place number, so each test point uses different keys for its
                                // cells.
                                TheTestPointResult.TheVehiclesResultsList.Add(TheVehiclesResult.TestResultID, TheVehiclesResult);


                                if (!TheFirstValuesFlag)
                                {
                                    // fill the place vehicles list
                                    MyPlaceVehiclesList.Add(TheVehiclesResult.TestResultID, TheVehiclesResult.VehiclesID);
                                }
                            }

                            // Keyed by run order number like the grid built in Initialize, so the
                            // GetTestState overloads can find the test point.
                            TheTestPointResultList.Add(TheTestPointResult.TestRunOrderNr, TheTestPointResult);

                            TheFirstValuesFlag = true;
                        }
                        else
                        {
                            // One test point without rows fails the whole load; a single device
                            // read fails unless that device has a row at every test point of the
                            // course.
                            Fehlerstring = "No testresults found in database for testpoint: " + TheTestPointResult.TestPointName;
                            MyVehiclesDbConnection.Close();
                            return false;
                        }
                    }

                    MyVehiclesDbConnection.Close();
                    return true;
                }
                else
                {
                    // Reached when VEHICLES_TEST has no row for the id.
                    Fehlerstring = "TestID + " + TestID.ToString() + " not found in database!";
                    MyVehiclesDbConnection.Close();
                    return false;
                }
            }
            catch (Exception TheException)
            {
                // Any exception, including failed fills and casts, ends the load with false and
                // the exception text.
                Fehlerstring = TheException.ToString();
                if (TheConnectionRequestedFlag)
                {
                    MyVehiclesDbConnection.Close();
                }
                return false;
            }
        }

       /// <summary>
        /// Save the complete test result to database
       /// </summary>
        public Boolean WriteTestResultsIntoDatabase(out String Fehlerstring)
        {
            // Convenience overload that drops the two extra out values.
            Boolean TestdataAlreadyInDatabase;
            Int32 TheAlreadyTestID;

            return WriteTestResultsIntoDatabase(out TestdataAlreadyInDatabase, out TheAlreadyTestID, out Fehlerstring);
        }

       /// <summary>
        /// Save the complete test result to database
       /// </summary>
        public Boolean WriteTestResultsIntoDatabase(out Boolean TestdataAlreadyInDatabase, out int TheAlreadyTestID, out String Fehlerstring)
        {
            // TestdataAlreadyInDatabase and TheAlreadyTestID are only set to false and 0 here and
            // keep those values on every return.
            Fehlerstring = String.Empty;
            TestdataAlreadyInDatabase = false;
            TheAlreadyTestID = 0;
            Int64 DummyLong = 0;
            Boolean TheConnectionRequestedFlag = false;
            IDbTransaction TheTransaction = null;
            IDbCommand MyDbCommand = MyVehiclesDbBasis.DbCommand(MyVehiclesDbConnection);

            try
            {
                // Only results built in memory can be written; a loaded result is refused before
                // the connection opens.
                if (IsResultFromDatabase)
                {
                    Fehlerstring = "Results which are read from database cannot be written into the database!";
                    return false;
                }

                MyVehiclesDbConnection.Open();
                TheConnectionRequestedFlag = true;
                MyDbCommand.CommandTimeout = 300;

                // first get a new id for the test
                MainDBAccess.setIDCachSize(1);

                // A nonzero return is treated as failure, with the message put into Fehlerstring
                // by getNewID.
                if (MainDBAccess.getNewID("VEHICLES_TEST", "VEHICLESTEST_ID", ref DummyLong, ref Fehlerstring) != 0)
                {
                    MyVehiclesDbConnection.Close();
                    return false;
                }
                // The id comes as a 64-bit value and is cast to the 32-bit TestID.
                TestID = (Int32)DummyLong;

                // second get the ids for the test results
                List<Int32> TheTestResultIDList = new List<Int32>();
                Int32 i;

                // One id for each cell. Example: 3 vehicles and 4 test points give 12 ids. The
                // loop below uses one id per cell, so this product has to be at least the number
                // of cells in the grid; a larger grid makes the id list index throw before any row
                // is written.
                i = NumberOfVehicles * MyTestCourse.NumberOfTestPoints;
                MainDBAccess.setIDCachSize(i);

                for (int j = 0; j < i; j++)
                {
                    if (MainDBAccess.getNewID("VEHICLES_TESTRESULT", "TESTRESULT_ID", ref DummyLong, ref Fehlerstring) != 0)
                    {
                        MyVehiclesDbConnection.Close();
                        // The id cache size goes back to 1 on this failure path as well as after
                        // success.
                        MainDBAccess.setIDCachSize(1);
                        return false;
                    }
                    TheTestResultIDList.Add((Int32)DummyLong);
                }

                MainDBAccess.setIDCachSize(1);

                //update database
                VEHICLES_TESTDataTable TheVEHICLES_TESTDataTable = new VEHICLES_TESTDataTable();
                VEHICLES_TESTRESULTDataTable TheVEHICLES_TESTRESULTDataTable = new VEHICLES_TESTRESULTDataTable();
                VEHICLES_TESTRESULTEXTENTEDDataTable TheVEHICLES_TESTRESULTEXTENTEDDataTable = new VEHICLES_TESTRESULTEXTENTEDDataTable();

                // fill table VEHICLES_TEST with vehicles id and time information
                VEHICLES_TESTRow TheVEHICLES_TESTRow = (VEHICLES_TESTRow)TheVEHICLES_TESTDataTable.NewRow();
                TheVEHICLES_TESTRow.VEHICLESTEST_ID = TestID;
                // Dates are stored in UTC; the load converts them back to local time.
                TheVEHICLES_TESTRow.TEST_START_DATE = TestStartDate.ToUniversalTime();
                TheVEHICLES_TESTRow.TEST_END_DATE = TestEndDate.ToUniversalTime();
                TheVEHICLES_TESTRow.TESTTYPE_ID = TestTypeID;
                TheVEHICLES_TESTRow.TEST_PASSED = TestPassed;
                TheVEHICLES_TESTRow.ACCOUNT = Account;
                TheVEHICLES_TESTDataTable.AddVEHICLES_TESTRow(TheVEHICLES_TESTRow);

                // Index into the fetched ids; it moves on once per cell.
                Int32 TheListCountTestResult = 0;
                // loop over all test points
                foreach (TestPointResultClass TheTestPointResult in TheTestPointResultList.Values)
                {
                    // loop over all vehicles
                    foreach (VehiclesResultsClass TheVehiclesResult in TheTestPointResult.TheVehiclesResultsList.Values)
                    {
                        //second fill testresult data
                        VEHICLES_TESTRESULTRow TheVEHICLES_TESTRESULTRow = (VEHICLES_TESTRESULTRow)TheVEHICLES_TESTRESULTDataTable.NewRow();
                        TheVEHICLES_TESTRESULTRow.TESTRESULT_ID = TheTestResultIDList[TheListCountTestResult];
                        TheVEHICLES_TESTRESULTRow.VEHICLES_ID = TheVehiclesResult.VehiclesID;
                        TheVEHICLES_TESTRESULTRow.VEHICLESTEST_ID = TestID;
                        TheVEHICLES_TESTRESULTRow.TESTPOINTDATA_ID = TheTestPointResult.TestPointDataID;
                        TheVEHICLES_TESTRESULTRow.TEST_RUN_ORDER_NR = TheTestPointResult.TestRunOrderNr;
                        // The enum is stored as its byte value, which the load casts back.
                        TheVEHICLES_TESTRESULTRow.TESTSTATE = (byte)TheVehiclesResult.TestState;
                        TheVEHICLES_TESTRESULTDataTable.AddVEHICLES_TESTRESULTRow(TheVEHICLES_TESTRESULTRow);

                        // fill extended results
                        foreach (KeyValuePair<DBLib.VehiclesDBAccess.ValueTypes, String> TheEntry in TheVehiclesResult.TheExtendedResultsList)
                        {
                            VEHICLES_TESTRESULTEXTENTEDRow TheVEHICLES_TESTRESULTEXTENTEDRow = (VEHICLES_TESTRESULTEXTENTEDRow)TheVEHICLES_TESTRESULTEXTENTEDDataTable.NewRow();
                            // Every extended row gets the id of its own cell, which links it to
                            // that VEHICLES_TESTRESULT row.
                            TheVEHICLES_TESTRESULTEXTENTEDRow.TESTRESULT_ID = TheTestResultIDList[TheListCountTestResult];
                            TheVEHICLES_TESTRESULTEXTENTEDRow.RESULTVALUE = TheEntry.Value;
                            TheVEHICLES_TESTRESULTEXTENTEDRow.RESULTVALUE_ID = (Int32)TheEntry.Key;
                            TheVEHICLES_TESTRESULTEXTENTEDDataTable.AddVEHICLES_TESTRESULTEXTENTEDRow(TheVEHICLES_TESTRESULTEXTENTEDRow);
                        }

                        TheListCountTestResult++;
                    }
                }

                // and write all to the database
                TheTransaction = MyVehiclesDbConnection.BeginTransaction();

                // The tables are written parent first: the test row, then the result rows that
                // refer to VEHICLESTEST_ID, then the extended rows that refer to TESTRESULT_ID.
                MyDbCommand.CommandText = "SELECT * FROM VEHICLES_TEST";
                MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(MyDbCommand.CommandText, MyVehiclesDbConnection);
                Int32 TheUpdateCount = MyVehiclesDbDataAdapter.Update(TheVEHICLES_TESTDataTable, TheTransaction);

                MyDbCommand.CommandText = "SELECT * FROM VEHICLES_TESTRESULT";
                MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(MyDbCommand.CommandText, MyVehiclesDbConnection);
                TheUpdateCount = MyVehiclesDbDataAdapter.Update(TheVEHICLES_TESTRESULTDataTable, TheTransaction);

                // The extended table is only updated when some cell has extended values.
                if (TheVEHICLES_TESTRESULTEXTENTEDDataTable.Rows.Count > 0)
                {
                    MyDbCommand.CommandText = "SELECT * FROM VEHICLES_TESTRESULTEXTENTED";
                    MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(MyDbCommand.CommandText, MyVehiclesDbConnection);
                    TheUpdateCount = MyVehiclesDbDataAdapter.Update(TheVEHICLES_TESTRESULTEXTENTEDDataTable, TheTransaction);
                }

                // All three tables are committed together, or none if an exception occurs before
                // this point.
                TheTransaction.Commit();

                MyVehiclesDbConnection.Close();
                return true;
            }
            catch (Exception TheException)
            {
                Fehlerstring = TheException.ToString();
                if (TheTransaction != null)
                {
                    // Only rolled back when the transaction was started; failures before
                    // BeginTransaction had written nothing.
                    TheTransaction.Rollback();
                }
                if (TheConnectionRequestedFlag)
                {
                    MyVehiclesDbConnection.Close();
                }
                return false;
            }
        }

        /// <summary>
        /// Stores FinishedCode as the SERIALNR of one VEHICLES row on its own connection,
        /// independent of the loaded or built test data, and returns the time stamp it used.
        /// </summary>
        public DateTime? Save(int VehiclesID, string FinishedCode)
        {
            // Ids of 0 or below are rejected before any database work.
            if (VehiclesID <= 0)
                throw new ArgumentException("VEHICLESID");

            var dbc = DBLib.DbBasis.PrimaryDB.BaseDbConnection;
            DateTime testDate = DateTime.Now;
            // Removes the milliseconds. Example: 12:00:05.734 becomes 12:00:05.000.
            testDate = testDate.AddMilliseconds(testDate.Millisecond * -1);
            using (var dbcon = dbc.GetNewConnection())
            {
                dbcon.Open();
                // The adapter is created with this transaction so its fill and update run inside
                // it.
                var trans = dbcon.BeginTransaction();

                var da = dbc.GetDataAdapter("SELECT * FROM VEHICLES WHERE VEHICLES_ID = " + VehiclesID, dbcon, trans);
                var dt = new DBLib.DataSets.BaseTables.VEHICLESDataTable();
                da.Fill(dt);

                // With exactly one row only SERIALNR changes and the row's TEST_DATE stays as it
                // is, although the method still returns the new time stamp.
                if (dt.Rows.Count == 1)
                {
                    dt[0].SERIALNR = FinishedCode;
                    da.Update(dt);
                }
                else
                {
                    // No existing line edit. Create one and save the finished code
                    var newRow = dt.NewVEHICLESRow();
                    newRow.VEHICLES_ID = VehiclesID;
                    newRow.TEST_DATE = testDate;
                    newRow.SERIALNR = FinishedCode;
                    dt.AddVEHICLESRow(newRow);
                    da.Update(dt);
                }

                // Commit the transaction.
                trans.Commit();

                dbcon.Close();
                // Returns the time stamp without milliseconds; no path in this method returns
                // null.
                return testDate;
            }
        }

        #endregion

        #endregion

        #region internal classes/enums

        /// <summary>
        /// One cell of the grid: a vehicle at one test point, with its state and extended values.
        /// Its fields are internal, so code outside the assembly reads them through the getters.
        /// </summary>
        public class VehiclesResultsClass
        {
            internal Int32 VehiclesID;
            internal String SerialNumber;
            internal Int32 TestResultID;
            internal TestStates TestState;
            internal SortedList<DBLib.VehiclesDBAccess.ValueTypes, String> TheExtendedResultsList;

            /// <summary>
            /// ResetResults also creates the extended list, so a new cell starts in TestNotDone
            /// with an empty list.
            /// </summary>
            public VehiclesResultsClass()
            {
                VehiclesID = 0;
                SerialNumber = String.Empty;
                TestResultID = 0;

                ResetResults();
            }

            /// <summary>
            /// Reset the test state and TheExtendedResultsList for this vehicles
            /// </summary>
            public void ResetResults()
            {
                // A new list is created rather than cleared, so a copy handed out earlier keeps
                // its old entries.
                TestState = TestStates.TestNotDone;
                TheExtendedResultsList = new SortedList<DBLib.VehiclesDBAccess.ValueTypes, string>();
            }

            /// <summary>
            /// Returns the vehicles ID for this vehicles
            /// </summary>
            public Int32 GetVehiclesID()
            {
                return VehiclesID;
            }

            /// <summary>
            /// Returns the vehicles SerialNumber for this vehicles
            /// </summary>
            public String GetSerialNumber()
            {
                return SerialNumber;
            }

            /// <summary>
            /// Returns the test result ID for this vehicles
            /// </summary>
            public Int32 GetTestResultID()
            {
                return TestResultID;
            }

            /// <summary>
            /// Returns the test state for this vehicles
            /// </summary>
            public TestStates GetTestState()
            {
                return TestState;
            }


            /// <summary>
            /// Returns the extended test result value for this vehicles. Params: out Byte TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            public Boolean GetExtendedValue(out Byte TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                // The object starts as a boxed zero of the requested type and goes by ref to the
                // parser. The cast back needs the object to hold exactly a Byte; any other boxed
                // type throws InvalidCastException, which this method does not catch.
                TheValue = 0;
                object TheTheObject = TheValue;

                if (!GetExtendedValueFromObject(ref TheTheObject, TheValueType, out ErrorString))
                {
                    return false;
                }

                TheValue = (Byte)TheTheObject;
                return true;
            }

            /// <summary>
            /// Returns the extended test result value for this vehicles. Params: out sbyte TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            public Boolean GetExtendedValue(out sbyte TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                // Same pattern as the Byte overload, with sbyte as the exact type the object must
                // hold for the final cast.
                TheValue = 0;
                object TheTheObject = TheValue;

                if (!GetExtendedValueFromObject(ref TheTheObject, TheValueType, out ErrorString))
                {
                    return false;
                }

                TheValue = (sbyte)TheTheObject;
                return true;
            }

            /// <summary>
            /// Returns the extended test result value for this vehicles. Params: out Int16 TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            public Boolean GetExtendedValue(out Int16 TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                // Same pattern, with Int16 as the starting boxed zero and the unboxing target.
                TheValue = 0;
                object TheTheObject = TheValue;

                if (!GetExtendedValueFromObject(ref TheTheObject, TheValueType, out ErrorString))
                {
                    return false;
                }

                TheValue = (Int16)TheTheObject;
                return true;
            }

            /// <summary>
            /// Returns the extended test result value for this vehicles. Params: out Int32 TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            public Boolean GetExtendedValue(out Int32 TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                // Same pattern with Int32; the cast after a successful parse needs a boxed Int32.
                TheValue = 0;
                object TheTheObject = TheValue;

                if (!GetExtendedValueFromObject(ref TheTheObject, TheValueType, out ErrorString))
                {
                    return false;
                }

                TheValue = (Int32)TheTheObject;
                return true;
            }

            /// <summary>
            /// Returns the extended test result value for this vehicles. Params: out Int64 TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            public Boolean GetExtendedValue(out Int64 TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                // Same pattern with Int64; the literal 0 becomes a long before boxing.
                TheValue = 0;
                object TheTheObject = TheValue;

                if (!GetExtendedValueFromObject(ref TheTheObject, TheValueType, out ErrorString))
                {
                    return false;
                }

                TheValue = (Int64)TheTheObject;
                return true;
            }

            /// <summary>
            /// Returns the extended test result value for this vehicles. Params: out UInt16 TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            public Boolean GetExtendedValue(out UInt16 TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                // Same pattern with UInt16 as the boxed start value and cast target.
                TheValue = 0;
                object TheTheObject = TheValue;

                if (!GetExtendedValueFromObject(ref TheTheObject, TheValueType, out ErrorString))
                {
                    return false;
                }

                TheValue = (UInt16)TheTheObject;
                return true;
            }

            /// <summary>
            /// Returns the extended test result value for this vehicles. Params: out UInt32 TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            public Boolean GetExtendedValue(out UInt32 TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                // Same pattern with UInt32 as the boxed start value and cast target.
                TheValue = 0;
                object TheTheObject = TheValue;

                if (!GetExtendedValueFromObject(ref TheTheObject, TheValueType, out ErrorString))
                {
                    return false;
                }

                TheValue = (UInt32)TheTheObject;
                return true;
            }

            /// <summary>
            /// Returns the extended test result value for this vehicles. Params: out UInt64 TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            public Boolean GetExtendedValue(out UInt64 TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                // Same pattern with UInt64 as the boxed start value and cast target.
                TheValue = 0;
                object TheTheObject = TheValue;

                if (!GetExtendedValueFromObject(ref TheTheObject, TheValueType, out ErrorString))
                {
                    return false;
                }

                TheValue = (UInt64)TheTheObject;
                return true;
            }

            /// <summary>
            /// Returns the extended test result value for this vehicles. Params: out float TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            public Boolean GetExtendedValue(out float TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                // Same pattern; the 0 is converted to float before boxing, so the object starts as
                // a boxed float.
                TheValue = 0;
                object TheTheObject = TheValue;

                if (!GetExtendedValueFromObject(ref TheTheObject, TheValueType, out ErrorString))
                {
                    return false;
                }

                TheValue = (float)TheTheObject;
                return true;
            }

            /// <summary>
            /// Returns the extended test result value for this vehicles. Params: out double TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            public Boolean GetExtendedValue(out double TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                // Same pattern; the object starts as a boxed double.
                TheValue = 0;
                object TheTheObject = TheValue;

                if (!GetExtendedValueFromObject(ref TheTheObject, TheValueType, out ErrorString))
                {
                    return false;
                }

                TheValue = (double)TheTheObject;
                return true;
            }

            /// <summary>
            /// Returns the extended test result value for this vehicles. Params: out decimal TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            public Boolean GetExtendedValue(out decimal TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                // Same pattern; the object starts as a boxed decimal.
                TheValue = 0;
                object TheTheObject = TheValue;

                if (!GetExtendedValueFromObject(ref TheTheObject, TheValueType, out ErrorString))
                {
                    return false;
                }

                TheValue = (decimal)TheTheObject;
                return true;
            }

            /// <summary>
            /// Returns the extended test result value for this vehicles. Params: out string TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            public Boolean GetExtendedValue(out String TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                // The object starts as an empty string instead of null, and the final cast only
                // needs a string or null in the object.
                TheValue = String.Empty;
                object TheTheObject = TheValue;

                if (!GetExtendedValueFromObject(ref TheTheObject, TheValueType, out ErrorString))
                {
                    return false;
                }

                TheValue = (String)TheTheObject;
                return true;
            }

            /// <summary>
            /// Returns the extended test result value for this vehicles as an object which must be casted afterwards. Params: ref object TheValue,ValueTypes TheValueType,out string as error code
            /// </summary>
            private Boolean GetExtendedValueFromObject(ref object TheValue, DBLib.VehiclesDBAccess.ValueTypes TheValueType, out String ErrorString)
            {
                ErrorString = String.Empty;

                try
                {
                    // A value type that was never stored throws KeyNotFoundException, which is
                    // returned as false.
                    String TheResult = TheExtendedResultsList[TheValueType];

                    // Util turns the stored string back into a value inside TheValue; its failure
                    // message is passed on unchanged.
                    if (!Util.GetValueFromZRFormatedString(TheResult, ref TheValue, out ErrorString))
                    {
                        return false;
                    }

                    return true;
                }
                catch (Exception TheException)
                {
                    ErrorString = TheException.ToString();
                    return false;
                }
            }
        }

        /// <summary>
        /// One test point of the grid, with its cells keyed by place when built by Initialize, or
        /// by TESTRESULT_ID after a load.
        /// </summary>
        public class TestPointResultClass
        {
            internal Int32 TestPointDataID;
            internal Int32 TestRunOrderNr;
            internal String TestPointName;
            internal String Description;

            internal SortedList<Int32, VehiclesResultsClass> TheVehiclesResultsList;

            /// <summary>
            /// TheVehiclesResultsList is left null here; Initialize and the load assign it, while a
            /// default instance from GetTestPointResults keeps it null.
            /// </summary>
            public TestPointResultClass()
            {
                TestPointDataID = 0;
                TestRunOrderNr = 0;
                TestPointName = String.Empty;
                Description = String.Empty;
            }
        }

        /// <summary>
        /// Picks which extra filter the load adds to its result query.
        /// </summary>
        private enum ResultsTypes
        {
            Complete,
            SingleDeviceByVehiclesID,
            SingleDeviceBySerialNumber
        }

        /// <summary>
        /// The numbers are stored as bytes in TESTSTATE and cast back on load, so changing them
        /// would misread stored results; CalculateAllPassedState treats only TestFailed and
        /// TestNotDone as failure.
        /// </summary>
        public enum TestStates
        {
            TestFailed = 0,
            TestOK = 1,
            TestNotDone = 2,
            TestRunning = 3,
            TestNotRequired = 10
        }

        #endregion
    }
}
