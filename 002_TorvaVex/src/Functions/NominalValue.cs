/*
 * Holds one test course in memory as two DataTables: test points, and the nominal values that
 * point to them through a matching TestPointName. Rows are added, changed and removed only through
 * this class, and every method returns true or false and fills Fehlerstring with a message or the
 * caught exception's text. Rows are found with filters built by TestPointFilter. The tables
 * themselves keep no keys, so duplicate names, run order numbers or IDs are caught only by the
 * Check methods. ChangeNominalValueEntry is a delete followed by an add, so the changed row moves
 * to the end of the table.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace TorvaVex.Functions
{
    /// <summary>
    /// Keeps one test course in memory while it is edited: its test points and their nominal
    /// values. Nominal value rows are joined to their test point by TestPointName.
    /// </summary>
    public class NominalValue
    {
        //--------------------------------------------------------------------------------
        // " TABLES IN CLASS
        //--------------------------------------------------------------------------------
        internal System.Data.DataTable TabTestPoints;
        /// <summary>
        /// One row per nominal value. Within a test point an entry is found by NominalValueID, but
        /// the table does not enforce that IDs are unique; CheckNominalValueIDExists finds a taken
        /// ID before a row is added.
        /// </summary>
        internal System.Data.DataTable TabNominalValues;

        /// <summary>
        /// Header data of the course. The constructor sets 0 and empty strings, and nothing in this
        /// class reads or changes them.
        /// </summary>
        internal int TestTypeID;
        internal string TestName;
        internal string TestDescription;
        internal string TestClass;

        public NominalValue()
        {
            // Column names and types must match the structs and the Add/Change methods, which set
            // cells by column name. A name that differs throws when the cell is set, and that
            // error comes back through Fehlerstring.
            TabTestPoints = new System.Data.DataTable("TabTestPoints");
            TabTestPoints.Columns.Add("TestPointName", System.Type.GetType("System.String"));
            TabTestPoints.Columns.Add("TestRunOrderNr", System.Type.GetType("System.Int32"));
            TabTestPoints.Columns.Add("Description", System.Type.GetType("System.String"));

            // SuggestionID and NominalValueID are Int32 columns, so the int fields of
            // NominalValueStruct are stored without conversion.
            TabNominalValues = new System.Data.DataTable("TabNominalValues");
            TabNominalValues.Columns.Add("TestPointName", System.Type.GetType("System.String"));
            TabNominalValues.Columns.Add("NominalValueID", System.Type.GetType("System.Int32"));
            TabNominalValues.Columns.Add("NominalValueName", System.Type.GetType("System.String"));
            TabNominalValues.Columns.Add("NominalValue", System.Type.GetType("System.String"));
            TabNominalValues.Columns.Add("ValueDescription", System.Type.GetType("System.String"));
            TabNominalValues.Columns.Add("Result", System.Type.GetType("System.String"));
            TabNominalValues.Columns.Add("SuggestionID", System.Type.GetType("System.Int32"));

            TestTypeID = 0;
            TestName = string.Empty;
            TestDescription = string.Empty;
            TestClass = string.Empty;
        }

        //--------------------------------------------------------------------------------
        // " INTERNAL VARIABLES
        //--------------------------------------------------------------------------------
        //[STRUCTURES]
        public struct TestPointStruct
        {
            /// <summary>
            /// One field per TabTestPoints column; AddTestPointRow copies them across in the same
            /// order.
            /// </summary>
            public string TestPointName;
            public int TestRunOrderNr;
            public string Description;
        };

        public struct NominalValueStruct
        {
            /// <summary>
            /// One field per TabNominalValues column. TestPointName must equal the owning point's
            /// name, or the Select filters will not find the row.
            /// </summary>
            public string TestPointName;
            public int NominalValueID;
            public string NominalValueName;
            public string NominalValue;
            public string ValueDescription;
            public string Result;
            public int SuggestionID;
        };

        /// <summary>
        /// Filter of the rows of one test point; single quotes are doubled for the filter syntax.
        /// </summary>
        private static string TestPointFilter(string TestPointName)
        {
            // Example: O'Brien gives TestPointName = 'O''Brien'. Null is treated as an empty name,
            // so it matches rows whose name is empty.
            return "TestPointName = '" + (TestPointName ?? string.Empty).Replace("'", "''") + "'";
        }

        //--------------------------------------------------------------------------------
        // " Check for double test point names
        //--------------------------------------------------------------------------------
        //[FUNCTION]
        internal bool CheckDoubleTestpointNames(out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {
                // Compared like TestCourse does when it loads the course: upper case, trimmed.
                List<string> Names = new List<string>();
                // Example: "TP1 " and "tp1" both become "TP1", so the second is reported. The
                // message shows its name as stored. A DBNull name becomes "", so two empty names
                // also count as doubles.
                foreach (DataRow Zeile in TabTestPoints.Rows)
                {
                    string Name = Zeile["TestPointName"].ToString().ToUpper().Trim();
                    if (Names.Contains(Name))
                    {
                        Fehlerstring = "Test point name '" + Zeile["TestPointName"] + "' exists more than once!";
                        return false;
                    }
                    Names.Add(Name);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                // An exception while reading the rows is not a duplicate. The result is still
                // false, with the exception text in place of a message.
                Fehlerstring = ex.ToString();
                return false;
            }
        }

        //--------------------------------------------------------------------------------
        // " Check for double run order numbers
        //--------------------------------------------------------------------------------
        //[FUNCTION]
        internal bool CheckDoubleRunOrderNumbers(out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {
                List<int> Numbers = new List<int>();
                foreach (DataRow Zeile in TabTestPoints.Rows)
                {
                    // The cast throws InvalidCastException on a DBNull run order. The catch turns
                    // that into false with the exception text, so an empty cell fails the check.
                    int Number = (int)Zeile["TestRunOrderNr"];
                    if (Numbers.Contains(Number))
                    {
                        Fehlerstring = "Test run order number " + Number + " exists more than once!";
                        return false;
                    }
                    Numbers.Add(Number);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }
        }

        //--------------------------------------------------------------------------------
        // " Check if test point name exists
        //--------------------------------------------------------------------------------
        internal bool CheckTestPointNameExists(string TestPointName, out bool NameAlreadyExists, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            NameAlreadyExists = false;
            try
            {
                // True only says the query ran; whether the name is taken comes back in
                // NameAlreadyExists. A name with a quote still works because TestPointFilter
                // doubles the quote.
                if (TabTestPoints.Select(TestPointFilter(TestPointName)).Length > 0)
                {
                    NameAlreadyExists = true;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }
        }

        //--------------------------------------------------------------------------------
        // " Check if NominalValueID exists for a test point
        //--------------------------------------------------------------------------------
        internal bool CheckNominalValueIDExists(string TestPointName, int NominalValueID, out bool IDAlreadyExists, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            IDAlreadyExists = false;
            try
            {
                // The ID is appended as a number, so the filter matches this test point's rows
                // whose NominalValueID equals it.
                if (TabNominalValues.Select(TestPointFilter(TestPointName) + " AND NominalValueID = " + NominalValueID.ToString()).Length > 0)
                {
                    IDAlreadyExists = true;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }
        }

        //--------------------------------------------------------------------------------
        // " Nominal values of one test point
        //--------------------------------------------------------------------------------
        /// <summary>
        /// Fills TheTable with copies of the nominal value rows of the test point; edits go through
        /// the methods of this class, not through that table.
        /// </summary>
        internal bool GetActualNominalValueTable(ref DataTable TheTable, string TestPointName, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {
                // Clone copies only the schema. ImportRow then copies each row's values and state
                // into the new table, so changes made there never reach TabNominalValues.
                DataTable ActualTable = TabNominalValues.Clone();
                foreach (DataRow Zeile in TabNominalValues.Select(TestPointFilter(TestPointName)))
                {
                    ActualTable.ImportRow(Zeile);
                }
                // The caller's reference is replaced by the new table; the object it held before
                // is left as it was. If the point has no values, the table is empty and the result
                // is still true.
                TheTable = ActualTable;
                return true;
            }
            catch (System.Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }
        }

        //--------------------------------------------------------------------------------
        // " Add test point Table-Row
        //--------------------------------------------------------------------------------
        //[SUBROUTINE]
        internal bool AddTestPointRow(TestPointStruct TestPointData, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {
                // No duplicate check is made here. A second row with the same name or run order is
                // accepted and shows up only in CheckDoubleTestpointNames or
                // CheckDoubleRunOrderNumbers.
                System.Data.DataRow TestPointRow = TabTestPoints.NewRow();
                TestPointRow["TestPointName"] = TestPointData.TestPointName;
                TestPointRow["TestRunOrderNr"] = TestPointData.TestRunOrderNr;
                TestPointRow["Description"] = TestPointData.Description;
                TabTestPoints.Rows.Add(TestPointRow);
                return true;
            }
            catch (System.Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }
        }

        //--------------------------------------------------------------------------------
        // " Change test point data
        //--------------------------------------------------------------------------------
        /// <summary>
        /// The name is the key of a test point and stays; run order and description change.
        /// </summary>
        internal bool ChangeTestpointData(TestPointStruct TestPointData, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {
                // Every row with this name is updated, so run order and description are set on
                // duplicates too.
                DataRow[] tableSelectRow = TabTestPoints.Select(TestPointFilter(TestPointData.TestPointName));
                // No match is an error, unlike the Check methods, which return true and report the
                // result in their out flag.
                if (tableSelectRow.Length == 0)
                {
                    Fehlerstring = "Test point '" + TestPointData.TestPointName + "' not found!";
                    return false;
                }
                foreach (DataRow Zeile in tableSelectRow)
                {
                    Zeile["TestRunOrderNr"] = TestPointData.TestRunOrderNr;
                    Zeile["Description"] = TestPointData.Description;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }
        }

        //--------------------------------------------------------------------------------
        // " Add Nominalvalue Table-Row
        //--------------------------------------------------------------------------------
        //[SUBROUTINE]
        internal bool AddNominalValueRow(NominalValueStruct NominalValueData, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {
                System.Data.DataRow NominalValueRow = TabNominalValues.NewRow();
                NominalValueRow["TestPointName"] = NominalValueData.TestPointName;
                NominalValueRow["NominalValueID"] = NominalValueData.NominalValueID;
                NominalValueRow["NominalValueName"] = NominalValueData.NominalValueName;
                NominalValueRow["NominalValue"] = NominalValueData.NominalValue;
                NominalValueRow["ValueDescription"] = NominalValueData.ValueDescription;
                NominalValueRow["Result"] = NominalValueData.Result;
                NominalValueRow["SuggestionID"] = NominalValueData.SuggestionID;
                TabNominalValues.Rows.Add(NominalValueRow);
                return true;
            }
            catch (System.Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }
        }

        //--------------------------------------------------------------------------------
        // " Change Nominalvalue entry
        //--------------------------------------------------------------------------------
        /// <summary>
        /// The entry of the test point with the old ID is replaced by the new data.
        /// </summary>
        internal bool ChangeNominalValueEntry(NominalValueStruct NominalValueData, int OldNominalValueID, out string Fehlerstring)
        {
            // Both steps use NominalValueData.TestPointName, so the entry stays with the same test
            // point. If OldNominalValueID is missing, nothing is added and the delete's message is
            // returned.
            if (!DeleteNominalValueEntry(NominalValueData.TestPointName, OldNominalValueID, out Fehlerstring))
            {
                return false;
            }
            // The new row goes to the end of TabNominalValues. If adding fails, the old row is
            // already removed and is not restored.
            return AddNominalValueRow(NominalValueData, out Fehlerstring);
        }

        //--------------------------------------------------------------------------------
        // " Delete all nominal values of a test point
        //--------------------------------------------------------------------------------
        internal bool DeleteNominalValueTable(string TestPointName, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {
                // Select returns an array that does not change as rows are removed, so the loop
                // can remove rows while it runs. A point with no values gives true and leaves the
                // table as it was.
                foreach (DataRow Zeile in TabNominalValues.Select(TestPointFilter(TestPointName)))
                {
                    TabNominalValues.Rows.Remove(Zeile);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }
        }

        //--------------------------------------------------------------------------------
        // " Delete one nominal value of a test point
        //--------------------------------------------------------------------------------
        internal bool DeleteNominalValueEntry(string TestPointName, int NominalValueID, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {
                // Duplicate IDs are possible, so every matching row of the point is removed, not
                // just the first.
                DataRow[] tableSelectRow = TabNominalValues.Select(TestPointFilter(TestPointName) + " AND NominalValueID = " + NominalValueID.ToString());
                if (tableSelectRow.Length == 0)
                {
                    // The name is shown as given, not quoted as it is in the filter.
                    Fehlerstring = "NominalValueID " + NominalValueID + " not found for testpoint " + TestPointName + "!";
                    return false;
                }
                foreach (DataRow Zeile in tableSelectRow)
                {
                    TabNominalValues.Rows.Remove(Zeile);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                Fehlerstring = ex.ToString();
                return false;
            }
        }
    }
}
