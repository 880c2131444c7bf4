/*
 * Holds one test course in memory and moves it between these fields and the VEHICLES_TESTTYPE,
 * VEHICLES_TESTPOINT, VEHICLES_NOMINALVALUES and VEHICLES_SUGGESTION tables. The course consists
 * of its type record, its test points with their nominal values, and the shared list of
 * suggestions. ReadNominalValuesFromDatabase clears the object and loads a course by name, and the
 * Get methods then search the loaded test points by name or by TestPointDataID. GetTestPointDataID
 * instead uses the name-to-ID list that the read or the write builds.
 * WriteNominalValueDataIntoDatabase stores the current fields as a new course under fresh IDs, and
 * WriteSuggestionDataIntoDatabase merges TheSuggestions into its table; failures come back as
 * false with text in Fehlerstring.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using DBLib;
using static TorvaVex.Entities.FullFormates;

namespace TorvaVex.Functions
{
    public class UniversalTestCourse
    {

        public int TestTypeID;
        public string TestName;
        public string TestDescription;
        public string TestClass;

        /// <summary>
        /// ReadNominalValuesFromDatabase sets this to the number of test point rows read, and the
        /// Get methods scan only the first NumberOfTestPoints entries of TheTestPoints.
        /// </summary>
        public int NumberOfTestPoints;
        public int NumberOfSuggestions;

        /// <summary>
        /// NominalValueID is the key the Get methods look a value up by within a test point.
        /// NominalValue is kept as text and parsed only by the typed getters below.
        /// </summary>
        public struct NominalValuesStruct
        {
            public VehiclesDBAccess.ValueTypes NominalValueID;
            public string NominalValue;
            public string ValueDescription;
            public string Result;
            public int SuggestionID;
        }

        public struct TestPointsStruct
        {
            public int TestPointDataID;
            public int TestRunOrderNumber;
            public string TestPointName;
            public string Description;
            /// <summary>
            /// This is a reference list, so a copied TestPointsStruct still shares it with the
            /// stored one; the read depends on this when it adds values through a copy.
            /// </summary>
            public List<NominalValuesStruct> TheNominalValues;
        }

        public struct SuggestionStruct
        {
            public string SuggestionEnglish;
            public int SuggestionID;
        }

        public List<TestPointsStruct> TheTestPoints;

        public List<SuggestionStruct> TheSuggestions;

        /// <summary>
        /// Maps each test point name to its TestPointDataID for GetTestPointDataID; the read fills
        /// it and the write rebuilds it. Its keys are matched case-sensitively, without the
        /// upper-casing the scanning lookups use.
        /// </summary>
        private SortedList<string, int> MyTestPointNameTestPointDataIDList;

        public UniversalTestCourse()
        {
            Initialize();
        }

        /// <summary>
        /// Resets the name, class, description, ID and the three collections. NumberOfTestPoints
        /// and NumberOfSuggestions keep their values.
        /// </summary>
        private void Initialize()
        {
            TestTypeID = 0;
            TestName = String.Empty;
            TestClass = String.Empty;
            TestDescription = String.Empty;
            TheTestPoints = new List<TestPointsStruct>();
            TheSuggestions = new List<SuggestionStruct>();
            MyTestPointNameTestPointDataIDList = new SortedList<string, int>();
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside a quoted SQL literal, e.g. a'b becomes
        /// a''b; null stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Reads the Nominal Values of the given Testcourse from the database
        /// </summary>
        public bool ReadNominalValuesFromDatabase(string TestName, out string Fehlerstring)
        {
            Fehlerstring = String.Empty;
            try
            {
                // The catch handles failures in reaching DbBasis.PrimaryDB before the internal
                // overload runs.
                return ReadNominalValuesFromDatabase(DbBasis.PrimaryDB.BaseDbConnection, TestName, out Fehlerstring);
            }
            catch (Exception e)
            {
                Fehlerstring = e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Loads the course named TestName with four queries on one connection: its type row, all
        /// suggestions, its test points, then a join of test points and nominal values. Only the
        /// first matching type row is used. Any exception, such as a duplicate key or an unparsable
        /// number, returns false with the exception text and leaves the object partly filled.
        /// </summary>
        internal bool ReadNominalValuesFromDatabase(BaseDbConnection MyDb, string TestName, out string Fehlerstring)
        {
            Fehlerstring = String.Empty;
            MyTestPointNameTestPointDataIDList  = new SortedList<string, int>();
            try
            {
                if (MyDb == null)
                {
                    throw new ArgumentNullException("Database");
                }
                // Clearing first means a failed read, including one for an unknown TestName,
                // leaves empty lists rather than the previous course.
                Initialize();
                
                using (var connection = MyDb.GetNewConnection())
                {
                    var FsqlCommand = "Select * from VEHICLES_TESTTYPE where " +
                                      "TESTNAME = '" + EscapeSql(TestName) + "'";

                    var ExistingTestTypes = new DBLib.DataSets.BaseTables.VEHICLES_TESTTYPEDataTable();

                    var DataAdapter = MyDb.GetDataAdapter(FsqlCommand, connection);
                    DataAdapter.Fill(ExistingTestTypes);

                    if (ExistingTestTypes.Rows.Count <= 0)
                    {
                        Fehlerstring = "Testcourse '" + TestName + "' not found in database!";
                        return false;
                    }
                    TestTypeID = ExistingTestTypes[0].TESTTYPE_ID;
                    this.TestName = ExistingTestTypes[0].TESTNAME;
                    TestDescription = ExistingTestTypes[0].TESTDESCRIPTION;
                    TestClass = ExistingTestTypes[0].TESTCLASS;

                    FsqlCommand = "Select * from VEHICLES_SUGGESTION order by SUGGESTION_ID Asc";

                    var TheExistingSuggestions = new DBLib.DataSets.BaseTables.VEHICLES_SUGGESTIONDataTable();

                    DataAdapter = MyDb.GetDataAdapter(FsqlCommand, connection);
                    DataAdapter.Fill(TheExistingSuggestions);
                    NumberOfSuggestions = TheExistingSuggestions.Rows.Count;

                    // Keyed by SUGGESTION_ID, so a duplicate ID throws in Add and the read returns
                    // false.
                    var MyDictSuggestions = new SortedList<int, SuggestionStruct>();

                    for (var i = 0; i < TheExistingSuggestions.Rows.Count; i++)
                    {
                        var TS = new SuggestionStruct
                        {
                            SuggestionID = TheExistingSuggestions[i].SUGGESTION_ID,
                            SuggestionEnglish = TheExistingSuggestions[i].SUGGESTION_ENGLISH
                        };
                        MyDictSuggestions.Add(TS.SuggestionID, TS);
                    }

                    // TestTypeID is an int taken from the type row, so it is concatenated without
                    // quotes.
                    FsqlCommand = "Select * from VEHICLES_TESTPOINT where " +
                                  "TESTTYPE_ID = " + TestTypeID + 
                                  " order by VEHICLES_TESTPOINT.TEST_RUN_ORDER_NR Asc";

                    var TheExistingTestPoints = new DBLib.DataSets.BaseTables.VEHICLES_TESTPOINTDataTable();

                    DataAdapter = MyDb.GetDataAdapter(FsqlCommand, connection);
                    DataAdapter.Fill(TheExistingTestPoints);
                    NumberOfTestPoints = TheExistingTestPoints.Rows.Count;

                    // MyDict sorts by TestPointDataID, so TheTestPoints ends up in ID order, not
                    // in the TEST_RUN_ORDER_NR order of the query. For example, ID 15 with order 1
                    // and ID 12 with order 2 come out as 12 then 15, and the run order remains in
                    // TestRunOrderNumber.
                    var MyDict = new SortedList<int, TestPointsStruct>();
                    
                    for (var i = 0; i < TheExistingTestPoints.Rows.Count; i++)
                    {
                        var TP = new TestPointsStruct
                        {
                            TestPointDataID = TheExistingTestPoints[i].TESTPOINTDATA_ID, 
                            TestRunOrderNumber = TheExistingTestPoints[i].TEST_RUN_ORDER_NR,
                            TestPointName = TheExistingTestPoints[i].TEST_POINT_NAME, 
                            Description = TheExistingTestPoints[i].DESCRIPTION,
                            TheNominalValues = new List<NominalValuesStruct>()
                        };
                        MyDict.Add(TP.TestPointDataID, TP);
                        // A repeated test point name throws here, and the read returns false.
                        MyTestPointNameTestPointDataIDList.Add(TP.TestPointName, TP.TestPointDataID);
                    }

                    DataTable TestPointNominalValue = new DataTable();
                    // The WHERE clause joins the two tables, so each row is one nominal value of a
                    // test point of this course. Every TESTPOINTDATA_ID it returns is therefore a
                    // key in MyDict.
                    string TestPointNominalValueSQLQuery = "SELECT " +
                        "VEHICLES_TESTPOINT.TESTTYPE_ID, " +
                        "VEHICLES_TESTPOINT.TESTPOINTDATA_ID, " +
                        "VEHICLES_NOMINALVALUES.NOMINAL_VALUE_ID, " +
                        "VEHICLES_NOMINALVALUES.NOMINAL_VALUE, " +
                        "VEHICLES_NOMINALVALUES.VALUE_DESCRIPTION, " +
                        "VEHICLES_NOMINALVALUES.RESULT, " +
                        "VEHICLES_NOMINALVALUES.SUGGESTION_ID " +
                        "FROM VEHICLES_TESTPOINT, VEHICLES_NOMINALVALUES " +
                        "WHERE (" +
                        "(VEHICLES_TESTPOINT.TESTTYPE_ID=" + TestTypeID + ") " +
                        "and VEHICLES_TESTPOINT.TESTPOINTDATA_ID = VEHICLES_NOMINALVALUES.TESTPOINTDATA_ID " +
                        ")";
                    DataAdapter = MyDb.GetDataAdapter(TestPointNominalValueSQLQuery, connection);
                    DataAdapter.Fill(TestPointNominalValue);
                    foreach (DataRow i in TestPointNominalValue.Rows)
                    {
                        // Columns are read as text and then parsed. A NULL number column becomes
                        // empty text, int.Parse throws, and the whole read returns false.
                        var TN = new NominalValuesStruct()
	                    {
                            NominalValueID = (VehiclesDBAccess.ValueTypes)int.Parse(i["NOMINAL_VALUE_ID"].ToString()),
                            NominalValue = i["NOMINAL_VALUE"].ToString(),
                            ValueDescription = i["VALUE_DESCRIPTION"].ToString(),
		                    Result = i["RESULT"].ToString(),
                            SuggestionID = int.Parse(i["SUGGESTION_ID"].ToString())
	                    };
                        int TestPointDataID = int.Parse(i["TESTPOINTDATA_ID"].ToString());
                        // MyDict's indexer returns a copy of the struct, but the copy's
                        // TheNominalValues is the same list, so the Add reaches the stored test
                        // point.
                        MyDict[TestPointDataID].TheNominalValues.Add(TN);
                    }

                    // TheTestPoints and TheSuggestions are rebuilt from the sorted maps only after
                    // every query has succeeded.
                    TheTestPoints = new List<TestPointsStruct>();
                    foreach (var item in MyDict.Values)
                    {
                        TheTestPoints.Add(item);
                    }

                    TheSuggestions = new List<SuggestionStruct>();
                    foreach (var item in MyDictSuggestions.Values)
                    {
                        TheSuggestions.Add(item);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Fehlerstring = e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Set and write the Nominal Values of the testcouse into the database
        /// </summary>
        public bool WriteNominalValueDataIntoDatabase(out string Fehlerstring)
        {
            // Stores the in-memory course as a new one. TestName must not exist yet, TestTypeID
            // and every TestPointDataID are replaced by fresh IDs, and the type, points and
            // nominal values are then inserted in one transaction. SuggestionID values are copied
            // as they are, while the suggestions themselves are written by
            // WriteSuggestionDataIntoDatabase.
            Fehlerstring = string.Empty;
            MyTestPointNameTestPointDataIDList = new SortedList<string, int>();
            try
            {
                var primaryDB = DbBasis.PrimaryDB.BaseDbConnection;
                if (primaryDB == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }

                // The name check runs on its own connection and outside the transaction.
                var FsqlCommand = "Select * from VEHICLES_TESTTYPE where ((TESTNAME = '" + EscapeSql(TestName) + "'))";

                var ExistingTestTypes = new DBLib.DataSets.BaseTables.VEHICLES_TESTTYPEDataTable();
                using (var connection = primaryDB.GetNewConnection())
                {
                    var DataAdapter = primaryDB.GetDataAdapter(FsqlCommand, connection);

                    DataAdapter.Fill(ExistingTestTypes);
                    // An existing name ends the write before any ID is drawn. Past this point
                    // ExistingTestTypes is empty, and later it holds only the new type row.
                    if (ExistingTestTypes.Rows.Count > 0)
                    {
                        Fehlerstring = "The testcouse '" + TestName + "' exists already in database!";
                        return false;
                    }
                }
                TestTypeID = primaryDB.GetNewId("VEHICLES_TESTTYPE");
                // Draws one ID per test point, and the loop below hands them out in list order
                // through GetNextID.
                var TestPointIds = primaryDB.GetNewIds("VEHICLES_TESTPOINT", TheTestPoints.Count);

                // Indexing a List returns a copy of the struct, so each element is taken out,
                // given its new ID and put back at the same index. Assigning to
                // TheTestPoints[j].TestPointDataID directly would not compile.
                for(var j = 0; j < TheTestPoints.Count; j++)
                {
                    var tmp = TheTestPoints[j];
                    TheTestPoints.RemoveAt(j);
                    tmp.TestPointDataID = TestPointIds.GetNextID();
                    TheTestPoints.Insert(j, tmp);
                }

                var TT = ExistingTestTypes.NewVEHICLES_TESTTYPERow();
                TT.TESTTYPE_ID = TestTypeID;
                TT.TESTNAME = TestName;
                TT.TESTDESCRIPTION = TestDescription;
                TT.TESTCLASS = TestClass;
                ExistingTestTypes.AddVEHICLES_TESTTYPERow(TT);

                var TestPointData = new DBLib.DataSets.BaseTables.VEHICLES_TESTPOINTDataTable();
                var TestPointNominalValueData = new DBLib.DataSets.BaseTables.VEHICLES_NOMINALVALUESDataTable();

                // All rows are built in memory first. A repeated test point name throws at the
                // name list Add and returns false before anything reaches the database.
                for (var i = 0; i < TheTestPoints.Count; i++)
                {
                    var TP = TestPointData.NewVEHICLES_TESTPOINTRow();
                    TP.TESTTYPE_ID = TestTypeID;
                    TP.TESTPOINTDATA_ID = TheTestPoints[i].TestPointDataID;
                    TP.TEST_RUN_ORDER_NR = TheTestPoints[i].TestRunOrderNumber;
                    TP.TEST_POINT_NAME = TheTestPoints[i].TestPointName;
                    TP.DESCRIPTION = TheTestPoints[i].Description;
                    TestPointData.AddVEHICLES_TESTPOINTRow(TP);
                    MyTestPointNameTestPointDataIDList.Add(TP.TEST_POINT_NAME, TP.TESTPOINTDATA_ID);

                    // A test point with a null value list is still written, just without nominal
                    // value rows.
                    if (TheTestPoints[i].TheNominalValues == null) continue;
                    for (var j = 0; j < TheTestPoints[i].TheNominalValues.Count; j++)
                    {
                        var NV = TestPointNominalValueData.NewVEHICLES_NOMINALVALUESRow();
                        NV.TESTPOINTDATA_ID = TP.TESTPOINTDATA_ID;
                        // The enum value is stored as its number.
                        NV.NOMINAL_VALUE_ID = (long) TheTestPoints[i].TheNominalValues[j].NominalValueID;
                        NV.NOMINAL_VALUE = TheTestPoints[i].TheNominalValues[j].NominalValue;
                        NV.VALUE_DESCRIPTION = TheTestPoints[i].TheNominalValues[j].ValueDescription;
                        NV.RESULT = TheTestPoints[i].TheNominalValues[j].Result;
                        NV.SUGGESTION_ID = TheTestPoints[i].TheNominalValues[j].SuggestionID;
                        TestPointNominalValueData.AddVEHICLES_NOMINALVALUESRow(NV);
                    }
                }

                // Rows are inserted parent first: the type row, then its test points, then their
                // nominal values. Each table goes through an adapter on the same transaction, so
                // an error before Commit leaves none of them committed.
                using (var connection = primaryDB.GetNewConnection())
                {
                    connection.Open();
                    var transaction = connection.BeginTransaction();

                    DbCommandBuilder cmdBuilder;
                    DbDataAdapter DataAdapter;
                    DataAdapter = primaryDB.GetDataAdapter("Select * from VEHICLES_TESTTYPE",
                        connection, transaction, out cmdBuilder);
                    DataAdapter.Update(ExistingTestTypes);
                    DataAdapter = primaryDB.GetDataAdapter("Select * from VEHICLES_TESTPOINT",
                        connection, transaction, out cmdBuilder);
                    DataAdapter.Update(TestPointData);
                    DataAdapter = primaryDB.GetDataAdapter("Select * from VEHICLES_NOMINALVALUES",
                        connection, transaction, out cmdBuilder);
                    DataAdapter.Update(TestPointNominalValueData);

                    transaction.Commit();
                    connection.Close();
                }

                return true;
            }
            catch (Exception e)
            {
                Fehlerstring = e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Write the Suggestion to the database
        /// </summary>
        public bool WriteSuggestionDataIntoDatabase(out string Fehlerstring)
        {
            // Updates suggestion texts in place and appends the suggestions whose ID the table
            // does not hold yet.
            Fehlerstring = string.Empty;
            try
            {
                var primaryDB = DbBasis.PrimaryDB.BaseDbConnection;
                if (primaryDB == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }

                var FsqlCommand = "Select * from VEHICLES_SUGGESTION";

                var ExistingSuggestions = new DBLib.DataSets.BaseTables.VEHICLES_SUGGESTIONDataTable();
                // The existing suggestions are read on a separate connection and then edited in
                // memory. Rows that TheSuggestions does not mention stay unchanged and are not
                // removed.
                using (var connection = primaryDB.GetNewConnection())
                {
                    var DataAdapter = primaryDB.GetDataAdapter(FsqlCommand, connection);
                    DataAdapter.Fill(ExistingSuggestions);
                }
                
                // Existing rows get the text of the suggestion with the same ID.
                for(var i=0; i< ExistingSuggestions.Rows.Count; i++)
                {
                    var Index = TheSuggestions.FindIndex(x => x.SuggestionID == ExistingSuggestions[i].SUGGESTION_ID);
                    if (Index >= 0)
                        ExistingSuggestions[i].SUGGESTION_ENGLISH = TheSuggestions[Index].SuggestionEnglish;
                }

                // A suggestion whose ID is not in the table yet is added under that ID, the one
                // the editor showed and the nominal values refer to.
                foreach (var TheSuggestion in TheSuggestions)
                {
                    // DataTable.Select filters the loaded rows by ID; when ID 7 is found, the loop
                    // above has already copied its text.
                    if (ExistingSuggestions.Select("SUGGESTION_ID = " + TheSuggestion.SuggestionID).Length > 0) continue;
                    var TO = ExistingSuggestions.NewVEHICLES_SUGGESTIONRow();

                    TO.SUGGESTION_ID = TheSuggestion.SuggestionID;
                    TO.SUGGESTION_ENGLISH = TheSuggestion.SuggestionEnglish;

                    ExistingSuggestions.AddVEHICLES_SUGGESTIONRow(TO);
                }


                using (var connection = primaryDB.GetNewConnection())
                {
                    connection.Open();
                    var transaction = connection.BeginTransaction();

                    DbCommandBuilder cmdBuilder;
                    var DataAdapter = primaryDB.GetDataAdapter("Select * from VEHICLES_SUGGESTION",
                        connection, transaction, out cmdBuilder);
                    // Update sends changed rows as updates and added rows as inserts, and sends
                    // nothing for unchanged rows.
                    DataAdapter.Update(ExistingSuggestions);

                    transaction.Commit();
                    connection.Close();
                }

                return true;
            }
            catch (Exception e)
            {
                Fehlerstring = e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Compares names after trimming and upper-casing both sides, so " Motor " matches "MOTOR".
        /// Returns the text of the first value with the requested ID, trying every point of that
        /// name in list order. Gives false and empty text when no point matches or none of them
        /// holds the value.
        /// </summary>
        public bool GetNominalValue(string TestPointName, VehiclesDBAccess.ValueTypes NominalValueID, out string NominalValue)
        {
            NominalValue = String.Empty;
            for (var i = 0; i < NumberOfTestPoints; i++)
            {
                if (TheTestPoints[i].TestPointName.ToUpper().Trim() == TestPointName.ToUpper().Trim())
                {
                    for (var j = 0; j < TheTestPoints[i].TheNominalValues.Count; j++)
                    {
                        if (TheTestPoints[i].TheNominalValues[j].NominalValueID == NominalValueID)
                        {
                            NominalValue = TheTestPoints[i].TheNominalValues[j].NominalValue;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same search as GetNominalValue but returns the whole struct, including Result
        /// and SuggestionID. On false the struct holds default values.
        /// </summary>
        public bool GetNominalValueStructure(string TestPointName, VehiclesDBAccess.ValueTypes NominalValueID, out NominalValuesStruct TheStructure)
        {
            TheStructure = new NominalValuesStruct();
            for (var i = 0; i < NumberOfTestPoints; i++)
            {
                if (TheTestPoints[i].TestPointName.ToUpper().Trim() == TestPointName.ToUpper().Trim())
                {
                    for (var j = 0; j < TheTestPoints[i].TheNominalValues.Count; j++)
                    {
                        if (TheTestPoints[i].TheNominalValues[j].NominalValueID == NominalValueID)
                        {
                            TheStructure = TheTestPoints[i].TheNominalValues[j];
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same search, but the test point is found by TestPointDataID instead of by name.
        /// </summary>
        public bool GetNominalValueStructure(int TestPointDataID, VehiclesDBAccess.ValueTypes NominalValueID, out NominalValuesStruct TheStructure)
        {
            TheStructure = new NominalValuesStruct();
            for (var i = 0; i < NumberOfTestPoints; i++)
            {
                if (TheTestPoints[i].TestPointDataID == TestPointDataID)
                {
                    for (var j = 0; j < TheTestPoints[i].TheNominalValues.Count; j++)
                    {
                        if (TheTestPoints[i].TheNominalValues[j].NominalValueID == NominalValueID)
                        {
                            TheStructure = TheTestPoints[i].TheNominalValues[j];
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the description of the first test point whose trimmed, upper-cased name matches.
        /// </summary>
        public bool GetTestPointDescription(string TestPointName, out string TestPointDescription)
        {
            TestPointDescription = String.Empty;
            for (var i = 0; i < NumberOfTestPoints; i++)
            {
                if (TheTestPoints[i].TestPointName.ToUpper().Trim() == TestPointName.ToUpper().Trim())
                {
                    TestPointDescription = TheTestPoints[i].Description;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the name list instead of scanning TheTestPoints. Only the argument is trimmed, so
        /// its case must match the stored name; a missing name throws KeyNotFoundException, which
        /// the catch turns into false with ID 0.
        /// </summary>
        public bool GetTestPointDataID(string TestPointName, out int TestPointDataID)
        {
            TestPointDataID = 0;
            try
            {
                TestPointDataID = MyTestPointNameTestPointDataIDList[TestPointName.Trim()];
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns TestRunOrderNumber of the first test point whose trimmed, upper-cased name
        /// matches, or 0 and false.
        /// </summary>
        public bool GetTestRunOrderNr(string TestPointName, out int TestRunOrderNr)
        {
            TestRunOrderNr = 0;
            for (var i = 0; i < NumberOfTestPoints; i++)
            {
                if (TheTestPoints[i].TestPointName.ToUpper().Trim() == TestPointName.ToUpper().Trim())
                {
                    TestRunOrderNr = TheTestPoints[i].TestRunOrderNumber;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The returned struct is a copy, but its TheNominalValues list is shared with the stored
        /// test point.
        /// </summary>
        public bool GetTestPoint(string TheTestPointName, out TestPointsStruct TheTestPoint)
        {
            TheTestPoint = new TestPointsStruct();
            for (var i = 0; i < NumberOfTestPoints; i++)
            {
                if (TheTestPoints[i].TestPointName.ToUpper().Trim() == TheTestPointName.ToUpper().Trim())
                {
                    TheTestPoint = TheTestPoints[i];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same lookup as the name overload, matched by TestPointDataID; the returned copy shares
        /// TheNominalValues in the same way.
        /// </summary>
        public bool GetTestPoint(int TestPointDataID, out TestPointsStruct TheTestPoint)
        {
            TheTestPoint = new TestPointsStruct();
            for (var i = 0; i < NumberOfTestPoints; i++)
            {
                if (TheTestPoints[i].TestPointDataID == TestPointDataID)
                {
                    TheTestPoint = TheTestPoints[i];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses with TheFormates.NumberFormat, so the decimal separator follows that format
        /// rather than the current culture. The two messages tell a missing value apart from one
        /// that does not parse.
        /// </summary>
        public bool GetDoubleNominalValue(string TheTestPointName, 
            VehiclesDBAccess.ValueTypes TheValueType, out double TheValue, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            TheValue = 0;
            string NominalValue;
            if (!GetNominalValue(TheTestPointName, TheValueType, out NominalValue))
            {
                Fehlerstring = "NominalValue " + TheValueType + " not found!";
                return false;
            }
            try
            {
                TheValue = double.Parse(NominalValue, TheFormates.NumberFormat);
                return true;
            }
            catch
            {
                Fehlerstring = "NominalValue " + TheValueType + " has wrong format!";
                return false;
            }
        }

        /// <summary>
        /// int.Parse accepts whole numbers only, so a stored value such as 12.5 gives the
        /// wrong-format message.
        /// </summary>
        public bool GetIntNominalValue(string TheTestPointName,
            VehiclesDBAccess.ValueTypes TheValueType, out int TheValue, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            TheValue = 0;
            string NominalValue;
            if (!GetNominalValue(TheTestPointName, TheValueType, out NominalValue))
            {
                Fehlerstring = "NominalValue " + TheValueType + " not found!";
                return false;
            }
            try
            {
                TheValue = int.Parse(NominalValue, TheFormates.NumberFormat);
                return true;
            }
            catch
            {
                Fehlerstring = "NominalValue " + TheValueType + " has wrong format!";
                return false;
            }
        }

        /// <summary>
        /// No conversion is done, so any value that is found returns true, even empty text.
        /// </summary>
        public bool GetStringNominalValue(string TheTestPointName,
            VehiclesDBAccess.ValueTypes TheValueType, out string TheValue, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            if (!GetNominalValue(TheTestPointName, TheValueType, out TheValue))
            {
                Fehlerstring = "NominalValue " + TheValueType + " not found!";
                return false;
            }
            return true;
        }
    }
}
