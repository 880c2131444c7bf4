/*
 * Loads one test course from the vehicles database and keeps it in memory: the test type, its test
 * points keyed by run order, and for each point its nominal values with result text and
 * suggestion. Either ReadTestPointValuesFromDatabase overload clears the current contents and
 * opens the shared connection. It fills typed data tables through ZRDataAdapter, builds a
 * TestPointClass per point row and a NominalValueClass per nominal value row, and adds each point
 * through AddTestpointDefinition, which rejects repeated run order numbers and names. Callers then
 * find points by name and read nominal values by ValueTypes through the typed GetNominalValue
 * overloads, which parse the stored string back into the requested type. Most methods report
 * failure as a false return with the error text in an out string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using DBLib;
using static DBLib.DataSets.BaseTables;

namespace TorvaVex.Functions
{
    /// <summary>
    /// An instance is tied to the primary database connection for its whole life; the read methods
    /// open that connection at the start and close it before every return, including the exception
    /// path once the open has succeeded.
    /// </summary>
    public class TestCourse
    {
        /// <summary>
        /// Taken once in the constructor from DbBasis.PrimaryDB; it supplies both the connection
        /// and every adapter the reads create.
        /// </summary>
        private DbBasis MyVehiclesDbBasis;
        private IDbConnection MyVehiclesDbConnection;
        /// <summary>
        /// Replaced by a new adapter for each query a read runs, so it only ever holds the adapter
        /// of the latest query.
        /// </summary>
        private ZRDataAdapter MyVehiclesDbDataAdapter;

        /// <summary>
        /// Copied from the first matching VEHICLES_TESTTYPE row by a successful lookup;
        /// InitializeTestCourse resets it to 0 before each read.
        /// </summary>
        public int TestTypeID;
        public string TestName;
        public string TestDescription;
        /// <summary>
        /// Set to the point table's row count, which includes rows later rejected as duplicates.
        /// InitializeTestCourse does not reset it, so after a read that finds no test type it still
        /// holds the count from the previous read.
        /// </summary>
        public int NumberOfTestPoints;

        /// <summary>
        /// Because the key is the run order, iterating Values always yields points in run order:
        /// points stored with run orders 3, 1 and 2 come out as 1, 2, 3. Duplicate keys are kept
        /// out by AddTestpointDefinition.
        /// </summary>
        public SortedList<int, TestPointClass> TheTestPointList; //<TestRunOrderNumber, TestPointClass> not sorted by test number!

        /// <summary>
        /// Only takes the connection here; it is opened later, in the read methods, and the course
        /// starts empty.
        /// </summary>
        public TestCourse()
        {
            //Initialisation of variables
            MyVehiclesDbBasis = DbBasis.PrimaryDB;
            MyVehiclesDbConnection = MyVehiclesDbBasis.GetDbConnection();
            InitializeTestCourse();
        }

        /// <summary>
        /// Called at the start of each read so that a reload never merges with the points of an
        /// earlier course; the list is replaced, not cleared, so a list reference a caller kept
        /// from before still holds the old points.
        /// </summary>
        private void InitializeTestCourse()
        {
            TestTypeID = 0;
            TestName = string.Empty;
            TestDescription = string.Empty;
            TheTestPointList = new SortedList<int, TestPointClass>();
        }

        /// <summary>
        /// Loads the course whose TESTTYPE_ID equals the argument. Returns true only when the type
        /// exists and every point and every nominal value was added. On a failure partway through,
        /// the points added before it stay in TheTestPointList, and Fehlerstring holds the reason.
        /// </summary>
        internal bool ReadTestPointValuesFromDatabase(int TestTypeId, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            // Becomes true only after Open succeeds, so the catch block closes the connection only
            // when this method actually opened it.
            var Connectiondb = false;

            try
            {
                //Initialisation of variables
                InitializeTestCourse();
                // The single connection stays open across all the queries below, one per point
                // plus the suggestion table, and is closed on each return path.
                MyVehiclesDbConnection.Open();
                Connectiondb = true;
                // The id is an int, so the concatenation inserts only digits, for example "...
                // WHERE TESTTYPE_ID = 12".
                var TESTTYPE_Query = "SELECT * FROM VEHICLES_TESTTYPE WHERE TESTTYPE_ID = " + TestTypeId;
                var VEHICLES_TESTTYPETable = new VEHICLES_TESTTYPEDataTable();
                MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(TESTTYPE_Query, MyVehiclesDbConnection);
                MyVehiclesDbDataAdapter.Fill(VEHICLES_TESTTYPETable);

                // Only row 0 is used; with no row the else branch reports the course as not found.
                if (VEHICLES_TESTTYPETable.Rows.Count > 0)
                {
                    TestTypeID = VEHICLES_TESTTYPETable[0].TESTTYPE_ID;
                    TestName = VEHICLES_TESTTYPETable[0].TESTNAME;
                    TestDescription = VEHICLES_TESTTYPETable[0].TESTDESCRIPTION;

                    // Uses the id read back from the row, which equals the argument here. The
                    // ORDER BY makes rows arrive in run order, although the SortedList would order
                    // them by key in any case.
                    var TESTPOINTDATA_Query = "SELECT * FROM VEHICLES_TESTPOINT WHERE TESTTYPE_ID = " + TestTypeID +
                                              " ORDER BY VEHICLES_TESTPOINT.TEST_RUN_ORDER_NR ASC";
                    var VEHICLES_TESTPOINTTable = new VEHICLES_TESTPOINTDataTable();
                    MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(TESTPOINTDATA_Query, MyVehiclesDbConnection);
                    MyVehiclesDbDataAdapter.Fill(VEHICLES_TESTPOINTTable);
                    NumberOfTestPoints = VEHICLES_TESTPOINTTable.Rows.Count;
                    for (var i = 0; i < VEHICLES_TESTPOINTTable.Rows.Count; i++)
                    {
                        var NewTestPointClass = new TestPointClass();
                        NewTestPointClass.TestPointDataID = VEHICLES_TESTPOINTTable[i].TESTPOINTDATA_ID;
                        NewTestPointClass.TestRunOrderNumber = VEHICLES_TESTPOINTTable[i].TEST_RUN_ORDER_NR;
                        NewTestPointClass.TestPointName = VEHICLES_TESTPOINTTable[i].TEST_POINT_NAME;
                        NewTestPointClass.Description = VEHICLES_TESTPOINTTable[i].DESCRIPTION;

                        // One nominal value query per point, keyed by the point's
                        // TESTPOINTDATA_ID.
                        var NOMINALVALUES_Query = "SELECT * FROM VEHICLES_NOMINALVALUES WHERE TESTPOINTDATA_ID = " +
                                                  NewTestPointClass.TestPointDataID;
                        var VEHICLES_NOMINALVALUESTable = new VEHICLES_NOMINALVALUESDataTable();
                        MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(NOMINALVALUES_Query, MyVehiclesDbConnection);
                        MyVehiclesDbDataAdapter.Fill(VEHICLES_NOMINALVALUESTable);


                        // The query does not depend on the point, so every point receives the same
                        // full suggestion table, and that table's row count becomes the
                        // SuggestionCount of each of its nominal values.
                        var NOMINALVALUES_Query1 = "SELECT * FROM VEHICLES_SUGGESTION order by SUGGESTION_ID";

                        var VEHICLES_SUGGESTIONTable = new VEHICLES_SUGGESTIONDataTable();
                        MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(NOMINALVALUES_Query1, MyVehiclesDbConnection);
                        MyVehiclesDbDataAdapter.Fill(VEHICLES_SUGGESTIONTable);


                        for (var j = 0; j < VEHICLES_NOMINALVALUESTable.Rows.Count; j++)
                        {
                            // Casting an int to the enum never fails, so an id with no named
                            // ValueTypes member is still stored, as its bare number.
                            var NominalValueID = (VehiclesDBAccess.ValueTypes)VEHICLES_NOMINALVALUESTable[j].NOMINAL_VALUE_ID;
                            var NominalValue = VEHICLES_NOMINALVALUESTable[j].NOMINAL_VALUE;
                            var NominalDescription = VEHICLES_NOMINALVALUESTable[j].VALUE_DESCRIPTION;
                            var Resultstring = VEHICLES_NOMINALVALUESTable[j].RESULT;
                            // The suggestion is looked up by its SUGGESTION_ID. A value saved with
                            // no suggestion (-1) gets an empty text.
                            var SuggestionRows = VEHICLES_SUGGESTIONTable.Select("SUGGESTION_ID = " + VEHICLES_NOMINALVALUESTable[j].SUGGESTION_ID);
                            var SuggestionEnglishRE = SuggestionRows.Length > 0 ? SuggestionRows[0]["SUGGESTION_ENGLISH"].ToString() : string.Empty;
                            var SuggestionID = VEHICLES_NOMINALVALUESTable[j].SUGGESTION_ID;

                            // The first nominal value that cannot be added, because its ValueTypes
                            // repeats within the point or its value cannot be formatted, ends the
                            // whole read with false.
                            if (
                                !NewTestPointClass.AddNominalValue(VEHICLES_SUGGESTIONTable.Rows.Count, NominalValue, NominalValueID, NominalDescription,
                                    Resultstring, SuggestionEnglishRE, SuggestionID, out Fehlerstring))
                            {
                                MyVehiclesDbConnection.Close();
                                return false;
                            }
                        }
                        // A second point with an already used run order or name, for example two
                        // rows both with run order 5, ends the read here; points added earlier
                        // remain in the list.
                        if (!AddTestpointDefinition(NewTestPointClass, out Fehlerstring))
                        {
                            MyVehiclesDbConnection.Close();
                            return false;
                        }
                    }
                    MyVehiclesDbConnection.Close();
                    return true;
                }
                else
                {
                    MyVehiclesDbConnection.Close();
                    // The message quotes the requested id, since no row was found to take a name
                    // from.
                    Fehlerstring = "Testcourse '" + TestTypeId + "' not found in database!";
                    return false;
                }
            }
            catch (Exception ex)
            {
                // ex.ToString() gives the exception type, message and stack trace, not just the
                // message.
                Fehlerstring = ex.ToString();
                if (Connectiondb)
                {
                    MyVehiclesDbConnection.Close();
                }
                return false;
            }
        }

        /// <summary>
        /// Same load as the id overload, but selects the type by its TESTCLASS text. When several
        /// types share that class, the descending ORDER BY plus taking row 0 picks the highest id:
        /// ids 4, 7 and 9 give 9.
        /// </summary>
        internal bool ReadTestPointValuesFromDatabase(string TestName, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            var Connectiondb = false;
            try
            {
                //Initialisation of variables
                InitializeTestCourse();
                MyVehiclesDbConnection.Open();
                Connectiondb = true;
                // A null name becomes empty, and each single quote is doubled so the text stays
                // inside the SQL literal: O'Brien becomes 'O''Brien'.
                var TESTTYPE_Query = "SELECT * FROM VEHICLES_TESTTYPE WHERE TESTCLASS = '" + (TestName ?? string.Empty).Replace("'", "''") + "' order by TESTTYPE_ID desc";
                var VEHICLES_TESTTYPETable = new VEHICLES_TESTTYPEDataTable();
                MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(TESTTYPE_Query, MyVehiclesDbConnection);
                MyVehiclesDbDataAdapter.Fill(VEHICLES_TESTTYPETable);

                if (VEHICLES_TESTTYPETable.Rows.Count > 0)
                {
                    TestTypeID = VEHICLES_TESTTYPETable[0].TESTTYPE_ID;
                    // The parameter TestName hides the field of the same name, so "this." is
                    // required to store the name read from the database.
                    this.TestName = VEHICLES_TESTTYPETable[0].TESTNAME;
                    TestDescription = VEHICLES_TESTTYPETable[0].TESTDESCRIPTION;

                    var TESTPOINTDATA_Query = "SELECT * FROM VEHICLES_TESTPOINT WHERE TESTTYPE_ID = " + TestTypeID +
                                              " ORDER BY VEHICLES_TESTPOINT.TEST_RUN_ORDER_NR ASC";
                    var VEHICLES_TESTPOINTTable = new VEHICLES_TESTPOINTDataTable();
                    MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(TESTPOINTDATA_Query, MyVehiclesDbConnection);
                    MyVehiclesDbDataAdapter.Fill(VEHICLES_TESTPOINTTable);
                    NumberOfTestPoints = VEHICLES_TESTPOINTTable.Rows.Count;
                    for (var i = 0; i < VEHICLES_TESTPOINTTable.Rows.Count; i++)
                    {
                        var NewTestPointClass = new TestPointClass();
                        NewTestPointClass.TestPointDataID = VEHICLES_TESTPOINTTable[i].TESTPOINTDATA_ID;
                        NewTestPointClass.TestRunOrderNumber = VEHICLES_TESTPOINTTable[i].TEST_RUN_ORDER_NR;
                        NewTestPointClass.TestPointName = VEHICLES_TESTPOINTTable[i].TEST_POINT_NAME;
                        NewTestPointClass.Description = VEHICLES_TESTPOINTTable[i].DESCRIPTION;

                        var NOMINALVALUES_Query = "SELECT * FROM VEHICLES_NOMINALVALUES WHERE TESTPOINTDATA_ID = " +
                                                  NewTestPointClass.TestPointDataID;
                        var VEHICLES_NOMINALVALUESTable = new VEHICLES_NOMINALVALUESDataTable();
                        MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(NOMINALVALUES_Query, MyVehiclesDbConnection);
                        MyVehiclesDbDataAdapter.Fill(VEHICLES_NOMINALVALUESTable);


                        var NOMINALVALUES_Query1 = "SELECT * FROM VEHICLES_SUGGESTION order by SUGGESTION_ID";

                        var VEHICLES_SUGGESTIONTable = new VEHICLES_SUGGESTIONDataTable();
                        MyVehiclesDbDataAdapter = MyVehiclesDbBasis.ZRDataAdapter(NOMINALVALUES_Query1, MyVehiclesDbConnection);
                        MyVehiclesDbDataAdapter.Fill(VEHICLES_SUGGESTIONTable);


                        for (var j = 0; j < VEHICLES_NOMINALVALUESTable.Rows.Count; j++)
                        {
                            var NominalValueID = (VehiclesDBAccess.ValueTypes)VEHICLES_NOMINALVALUESTable[j].NOMINAL_VALUE_ID;
                            var NominalValue = VEHICLES_NOMINALVALUESTable[j].NOMINAL_VALUE;
                            var NominalDescription = VEHICLES_NOMINALVALUESTable[j].VALUE_DESCRIPTION;
                            var Resultstring = VEHICLES_NOMINALVALUESTable[j].RESULT;
                            // DataTable.Select returns an empty array when no row matches, so row
                            // 0 is read only when the length check below passes.
                            var SuggestionRows = VEHICLES_SUGGESTIONTable.Select("SUGGESTION_ID = " + VEHICLES_NOMINALVALUESTable[j].SUGGESTION_ID);
                            var SuggestionEnglishRE = SuggestionRows.Length > 0 ? SuggestionRows[0]["SUGGESTION_ENGLISH"].ToString() : string.Empty;
                            var SuggestionID = VEHICLES_NOMINALVALUESTable[j].SUGGESTION_ID;

                            if (
                                !NewTestPointClass.AddNominalValue(VEHICLES_SUGGESTIONTable.Rows.Count, NominalValue, NominalValueID, NominalDescription,
                                    Resultstring, SuggestionEnglishRE, SuggestionID, out Fehlerstring))
                            {
                                MyVehiclesDbConnection.Close();
                                return false;
                            }
                        }
                        // Same duplicate rules as in the id overload: a repeated run order or name
                        // stops the read with false.
                        if (!AddTestpointDefinition(NewTestPointClass, out Fehlerstring))
                        {
                            MyVehiclesDbConnection.Close();
                            return false;
                        }
                    }
                    MyVehiclesDbConnection.Close();
                    return true;
                }
                else
                {
                    MyVehiclesDbConnection.Close();
                    // Here TestName is the parameter, so the message shows the class text that was
                    // searched for, not a name from the database.
                    Fehlerstring = "Testcourse '" + TestName + "' not found in database!";
                    return false;
                }
            }
            catch (Exception ex)
            {
                Fehlerstring = ex.ToString();
                if (Connectiondb)
                {
                    MyVehiclesDbConnection.Close();
                }
                return false;
            }
        }

        /// <summary>
        /// Adds a point only if neither its run order nor its name is already present. The name
        /// check ignores case and surrounding spaces, so " Brake " and "BRAKE" count as the same
        /// name. A null TestPointName throws inside the loop, and the catch turns that into false
        /// with the exception text.
        /// </summary>
        private bool AddTestpointDefinition(TestPointClass TheTestPointDefinition, out string ErrorString)
        {
            ErrorString = string.Empty;
            try
            {
                if (TheTestPointList.Keys.Contains(TheTestPointDefinition.TestRunOrderNumber))
                {
                    ErrorString = "TestRunOrderNumber '" + TheTestPointDefinition.TestRunOrderNumber + "exists already in list!";
                    return false;
                }
                foreach (var ExistingTestPointDefinition in TheTestPointList.Values)
                {
                    if (ExistingTestPointDefinition.TestPointName.ToUpper().Trim() == TheTestPointDefinition.TestPointName.ToUpper().Trim())
                    {
                        ErrorString = "TestPintName '" + TheTestPointDefinition.TestPointName + "exists already in list!";
                        return false;
                    }
                }
                // Cannot throw on a duplicate key here, because the key was checked just above.
                TheTestPointList.Add(TheTestPointDefinition.TestRunOrderNumber, TheTestPointDefinition);
                return true;
            }
            catch (Exception ex)
            {
                ErrorString = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// An exact, case-sensitive match with no trimming, unlike the duplicate check in
        /// AddTestpointDefinition: "brake" is not found when the list holds "Brake". It scans the
        /// values linearly, in run order.
        /// </summary>
        public bool ContainsTestPointName(string TheName)
        {
            foreach (var ExistingTestPointDefinition in TheTestPointList.Values)
            {
                if (ExistingTestPointDefinition.TestPointName == TheName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the TestPointDataID of the first point, in run order, whose name matches
        /// exactly. When no point matches, the id stays 0, the method returns false and
        /// Fehlerstring explains why.
        /// </summary>
        internal bool GetTestPointDataID(string TheTestPointName, out int TheTestPointDataID, out string Fehlerstring)
        {
            TheTestPointDataID = 0;
            Fehlerstring = string.Empty;
            foreach (var ExistingTestPointDefinition in TheTestPointList.Values)
            {
                if (ExistingTestPointDefinition.TestPointName == TheTestPointName)
                {
                    TheTestPointDataID = ExistingTestPointDefinition.TestPointDataID;
                    return true;
                }
            }
            Fehlerstring = "Test point name not found!";
            return false;

        }


        /// <summary>
        /// One test point and its nominal values; AddNominalValue keeps at most one entry per
        /// ValueTypes in TheNominalValues.
        /// </summary>
        public class TestPointClass
        {
            public int TestPointDataID;
            public int TestRunOrderNumber;
            public string TestPointName;
            public string Description;
            /// <summary>
            /// Filled only through AddNominalValue; entries hold the value as a formatted string,
            /// not the original object.
            /// </summary>
            public List<NominalValueClass> TheNominalValues;
            // Set only for the point MainWindow's SOC write tags its results with; not stored.
            public int TestItemID;
            /// <summary>
            /// Code and Attribute are not set by the shown reads or the constructor, so they keep
            /// their defaults, null and 0, unless a caller assigns them.
            /// </summary>
            public string Code;
            public int Attribute;

            public TestPointClass()
            {
                //Initialisation of variables
                TestPointDataID = 0;
                TestRunOrderNumber = 0;
                TestPointName = string.Empty;
                Description = string.Empty;
                TheNominalValues = new List<NominalValueClass>();
            }

            /// <summary>
            /// Rejects a ValueTypes that the point already holds, then converts TheValue to a
            /// string with Util.GetZRFormatedStringFromValue and stores that string.
            /// GetNominalValueFromObject later parses the same string back. The count argument is
            /// stored unchanged as SuggestionCount.
            /// </summary>
            public bool AddNominalValue(int count, object TheValue, VehiclesDBAccess.ValueTypes TheValueType, string TheDescription,
                string TheResult, string TheSuggestionEnglish, int TheSuggestionID, out string ErrorString)
            {
                ErrorString = string.Empty;
                try
                {
                    foreach (var ExistingNominalValue in TheNominalValues)
                    {
                        if (ExistingNominalValue.MyNominalValueID == TheValueType)
                        {
                            ErrorString = "Nominal value '" + TheValueType + " exists already in list!";
                            return false;
                        }
                    }
                    var NewNominalValue = new NominalValueClass();
                    string NominalValue;
                    // On a failed conversion nothing is added, and ErrorString carries the
                    // converter's message.
                    if (!Util.GetZRFormatedStringFromValue(TheValue, out NominalValue, out ErrorString))
                    {
                        return false;
                    }
                    NewNominalValue.MyNominalValueID = TheValueType;
                    NewNominalValue.MyNominalValue = NominalValue;
                    NewNominalValue.MyDescription = TheDescription;

                    NewNominalValue.MyResult = TheResult;
                    NewNominalValue.MySuggestionEnglish = TheSuggestionEnglish;
                    NewNominalValue.MySuggestionID = TheSuggestionID;
                    NewNominalValue.SuggestionCount = count;

                    TheNominalValues.Add(NewNominalValue);
                    return true;
                }
                catch (Exception ex)
                {
                    ErrorString = ex.ToString();
                    return false;
                }
            }

            /// <summary>
            /// Each typed overload follows one pattern: box a zero of the target type into r, let
            /// GetNominalValueFromObject fill r through ref, then unbox it. Unboxing needs r to
            /// hold exactly this type; any other type throws InvalidCastException to the caller,
            /// because these overloads have no catch. On failure the out value stays 0.
            /// </summary>
            public bool GetNominalValue(out Byte TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                TheValue = 0;
                var r = (object)TheValue;
                if (GetNominalValueFromObject(ref r, TheValueType, out ErrorString))
                {
                    TheValue = (Byte)r;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Same pattern as the Byte overload, with a boxed SByte zero as the starting object
            /// and the expected type of the result.
            /// </summary>
            public bool GetNominalValue(out SByte TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                TheValue = 0;
                var r = (object)TheValue;
                if (GetNominalValueFromObject(ref r, TheValueType, out ErrorString))
                {
                    TheValue = (SByte)r;
                    return true;
                }
                return false;
            }

            public bool GetNominalValue(out Int16 TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                TheValue = 0;
                var r = (object)TheValue;
                if (GetNominalValueFromObject(ref r, TheValueType, out ErrorString))
                {
                    TheValue = (Int16)r;
                    return true;
                }
                return false;
            }

            public bool GetNominalValue(out int TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                TheValue = 0;
                var r = (object)TheValue;
                if (GetNominalValueFromObject(ref r, TheValueType, out ErrorString))
                {
                    TheValue = (int)r;
                    return true;
                }
                return false;
            }

            public bool GetNominalValue(out long TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                TheValue = 0;
                var r = (object)TheValue;
                if (GetNominalValueFromObject(ref r, TheValueType, out ErrorString))
                {
                    // long and Int64 are the same type, so this unbox matches the boxed zero
                    // created above.
                    TheValue = (Int64)r;
                    return true;
                }
                return false;
            }

            public bool GetNominalValue(out UInt16 TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                TheValue = 0;
                var r = (object)TheValue;
                if (GetNominalValueFromObject(ref r, TheValueType, out ErrorString))
                {
                    TheValue = (UInt16)r;
                    return true;
                }
                return false;
            }

            public bool GetNominalValue(out UInt32 TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                TheValue = 0;
                var r = (object)TheValue;
                if (GetNominalValueFromObject(ref r, TheValueType, out ErrorString))
                {
                    TheValue = (UInt32)r;
                    return true;
                }
                return false;
            }

            public bool GetNominalValue(out UInt64 TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                TheValue = 0;
                var r = (object)TheValue;
                if (GetNominalValueFromObject(ref r, TheValueType, out ErrorString))
                {
                    TheValue = (UInt64)r;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Same pattern; the float zero makes r start as a boxed Single rather than a Double.
            /// </summary>
            public bool GetNominalValue(out Single TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                TheValue = 0;
                var r = (object)TheValue;
                if (GetNominalValueFromObject(ref r, TheValueType, out ErrorString))
                {
                    TheValue = (Single)r;
                    return true;
                }
                return false;
            }

            public bool GetNominalValue(out Double TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                TheValue = 0;
                var r = (object)TheValue;
                if (GetNominalValueFromObject(ref r, TheValueType, out ErrorString))
                {
                    TheValue = (Double)r;
                    return true;
                }
                return false;
            }

            public bool GetNominalValue(out Decimal TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                TheValue = 0;
                var r = (object)TheValue;
                if (GetNominalValueFromObject(ref r, TheValueType, out ErrorString))
                {
                    TheValue = (Decimal)r;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// string is a reference type, so r starts as the empty string instead of a boxed zero,
            /// and the cast back is a reference cast.
            /// </summary>
            public bool GetNominalValue(out string TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                TheValue = string.Empty;
                var r = (object)TheValue;
                if (GetNominalValueFromObject(ref r, TheValueType, out ErrorString))
                {
                    TheValue = (string)r;
                    return true;
                }
                return false;
            }


            /// <summary>
            /// Finds the stored string for the requested ValueTypes and parses it into TheValue
            /// with Util.GetValueFromZRFormatedString. The loop does not stop at a match, so if
            /// duplicates ever existed the last one would win; AddNominalValue prevents them. A
            /// missing type gives false with "Nominal value not available!".
            /// </summary>
            private bool GetNominalValueFromObject(ref object TheValue, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                ErrorString = string.Empty;
                try
                {
                    var TheNominalValueString = string.Empty;
                    var NominalValueFound = false;
                    foreach (var ThenominalValue in TheNominalValues)
                    {
                        if (ThenominalValue.MyNominalValueID == TheValueType)
                        {
                            TheNominalValueString = ThenominalValue.MyNominalValue;
                            NominalValueFound = true;
                        }
                    }
                    if (!NominalValueFound)
                    {
                        ErrorString = "Nominal value not available!";
                        return false;
                    }

                    if (!Util.GetValueFromZRFormatedString(TheNominalValueString, ref TheValue, out ErrorString))
                    {
                        return false;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    ErrorString = ex.ToString();
                    return false;
                }
            }

            /// <summary>
            /// Looks up only the description of one nominal value, with the same scan as the value
            /// lookup; on a miss TheDescription stays empty and the method returns false.
            /// </summary>
            public bool GetNominalValueDescription(out string TheDescription, VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                ErrorString = string.Empty;
                TheDescription = string.Empty;
                try
                {
                    var NominalValueFound = false;
                    foreach (var ThenominalValue in TheNominalValues)
                    {
                        if (ThenominalValue.MyNominalValueID == TheValueType)
                        {
                            TheDescription = ThenominalValue.MyDescription;
                            NominalValueFound = true;
                        }
                    }
                    if (!NominalValueFound)
                    {
                        ErrorString = "Nominal value not available!";
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    ErrorString = ex.ToString();
                    return false;
                }
            }

            /// <summary>
            /// Returns the result text, suggestion id and suggestion text of the matching nominal
            /// value. When the list is empty or has no match, it returns false with the id and
            /// count at 0.
            /// </summary>
            public bool GetNominalValueResult(out string TheResult, out int TheSuggestionID, out string TheSuggestionEnglish, out int SuggestionCount, 
                VehiclesDBAccess.ValueTypes TheValueType, out string ErrorString)
            {
                ErrorString = string.Empty;
                TheResult = string.Empty;
                TheSuggestionEnglish = string.Empty;
                TheSuggestionID = 0;
                SuggestionCount = 0;
                try
                {
                    var NominalValueFound = false;
                    foreach (var ThenominalValue in TheNominalValues)
                    {
                        if (ThenominalValue.MyNominalValueID == TheValueType)
                        {
                            TheResult = ThenominalValue.MyResult;
                            TheSuggestionEnglish = ThenominalValue.MySuggestionEnglish;
                            TheSuggestionID = ThenominalValue.MySuggestionID;
                            NominalValueFound = true;
                        }

                        // Assigned for every entry, matching or not, so it ends with the last
                        // entry's count. The reads give all entries of one point the same
                        // suggestion-table row count, so for loaded points this is that count.
                        SuggestionCount = ThenominalValue.SuggestionCount;
                    }
                    if (!NominalValueFound)
                    {
                        ErrorString = "Nominal value not available!";
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    ErrorString = ex.ToString();
                    return false;
                }
            }
        }


        /// <summary>
        /// Holds one nominal value of a test point: its ValueTypes key, the value as a formatted
        /// string, the description, and the result and suggestion data copied from the database
        /// row.
        /// </summary>
        public class NominalValueClass
        {
            public VehiclesDBAccess.ValueTypes MyNominalValueID;
            public string MyNominalValue;
            public string MyDescription;

            public string MyResult;
            public string MySuggestionEnglish;
            /// <summary>
            /// Copied from the row's SUGGESTION_ID, even when no suggestion row matched and
            /// MySuggestionEnglish is therefore empty.
            /// </summary>
            public int MySuggestionID;
            /// <summary>
            /// The number of rows in the whole suggestion table when the point was loaded, the same
            /// for every entry of that point.
            /// </summary>
            public int SuggestionCount;

            public NominalValueClass()
            {
                //Initialisation of variables
                MyNominalValueID = default(VehiclesDBAccess.ValueTypes);
                MyNominalValue = string.Empty;
                MyDescription = string.Empty;

                MyResult = string.Empty;
                MySuggestionEnglish = string.Empty;
                MySuggestionID = 0;
                SuggestionCount = 0;
            }
        }
    }

}
