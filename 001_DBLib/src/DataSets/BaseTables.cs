/*
 * Holds an in-memory DataSet with one typed DataTable for each database table, plus one table for
 * rows of a join, and each table has a fixed list of column names and .NET types. The constructor
 * creates all of these tables in one fixed order. Every table derives from TypedTable, which
 * builds its columns from name/type pairs and plugs in a row factory, so rows made by NewRow, an
 * adapter's Fill or Load are instances of that table's own row class. Every row class derives from
 * TypedRow and reads columns through Get<T>, which turns DBNull into the type's default; its
 * setters write straight into the column.
 */
using System;
using System.Data;

namespace DBLib.DataSets
{
    /// <summary>
    /// Typed tables of the database, one XDataTable and XRow per table. Column order follows the
    /// database tables (Schema.sql), since callers also read rows by position.
    /// </summary>
    public class BaseTables : DataSet
    {
        /// <summary>
        /// Every new BaseTables holds its own fresh set of 22 empty tables, each with its columns
        /// already defined, so separate instances share no rows.
        /// </summary>
        public BaseTables()
        {
            DataSetName = "BaseTables";
            // Tables are stored in the order listed, so Tables[0] is USER and Tables[21] is
            // PROGFILES. A DataSet rejects two tables with the same name, so a table added here
            // needs a name not used before.
            Tables.AddRange(new DataTable[] {
                new USERDataTable(), new ROLEDataTable(), new ROLE_PERMISSIONDataTable(), new USER_ROLEDataTable(), new PERMISSIONDataTable(),
                new VEHICLESDataTable(), new VEHICLES_TESTDataTable(), new VEHICLES_TESTRESULTDataTable(), new VEHICLES_TESTRESULTEXTENTEDDataTable(),
                new ADVANCEDTESTRESULTDataTable(), new VEHICLES_TESTTYPEDataTable(), new VEHICLES_TESTPOINTDataTable(), new VEHICLES_NOMINALVALUESDataTable(),
                new VEHICLES_SUGGESTIONDataTable(), new VEHICLES_TESTCLASSDataTable(), new VEHICLES_REPORTDataTable(), new VEHICLES_BINDINGDataTable(),
                new OPERATION_LOGDataTable(), new BATTERY_IMAGESDataTable(), new BATTERY_INPUT_IMAGESDataTable(), new BATTERY_CMDDataTable(), new PROGFILESDataTable() });
        }

        /// <summary>
        /// A table whose rows are TRow. Columns are given as name/type pairs.
        /// </summary>
        public abstract class TypedTable<TRow> : DataTable where TRow : DataRow
        {
            /// <summary>
            /// Called by NewRowFromBuilder for every row the table creates. It is readonly and set
            /// once in the constructor, so a table never changes the class of the rows it makes.
            /// </summary>
            private readonly Func<DataRowBuilder, TRow> CreateRow;

            /// <summary>
            /// Columns arrive as a flat list of pairs in which a string name is followed by its
            /// Type. For example, ("UID", typeof(long), "ACCOUNT", typeof(string)) adds UID as
            /// column 0 and ACCOUNT as column 1, so a column's ordinal is its pair index and
            /// positional reads depend on this order.
            /// </summary>
            protected TypedTable(string name, Func<DataRowBuilder, TRow> createRow, params object[] columns) : base(name)
            {
                CreateRow = createRow;
                // The loop steps by two and stops once i reaches the list length. With an odd
                // number of arguments, the last name has no type, and columns[i + 1] throws. A
                // name given twice makes Columns.Add throw a duplicate-name error.
                for (int i = 0; i < columns.Length; i += 2)
                    Columns.Add((string)columns[i], (Type)columns[i + 1]);
            }

            /// <summary>
            /// Gives positional access to rows without casting at the call site. The cast always
            /// succeeds because the factory creates every row, and an index outside 0..Count-1
            /// throws as DataRowCollection does.
            /// </summary>
            public TRow this[int index] { get { return (TRow)Rows[index]; } }

            /// <summary>
            /// Counts every row in the Rows collection, including a row marked Deleted until its
            /// changes are accepted, so a loop up to Count can reach rows whose values can no
            /// longer be read.
            /// </summary>
            public int Count { get { return Rows.Count; } }

            /// <summary>
            /// NewRow goes through NewRowFromBuilder, so the cast to TRow holds. The row that comes
            /// back is detached and stays out of the table until it is passed to Rows.Add.
            /// </summary>
            protected TRow NewTypedRow() { return (TRow)NewRow(); }

            /// <summary>
            /// Tells DataTable which class its rows have, so arrays of rows that DataTable builds,
            /// such as those returned by Select, are typed TRow[] rather than plain DataRow[].
            /// </summary>
            protected override Type GetRowType() { return typeof(TRow); }

            /// <summary>
            /// DataTable calls this hook whenever it creates a row, whether from NewRow or from an
            /// adapter filling the table, so every row is a TRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return CreateRow(builder); }
        }

        /// <summary>
        /// A row with typed access to its columns. A null column reads as the type's default.
        /// </summary>
        public abstract class TypedRow : DataRow
        {
            protected TypedRow(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// Reads the current value of the named column. DBNull becomes default(T): 0 for int,
            /// long and byte, false for bool, DateTime.MinValue for DateTime, and null for string
            /// and byte[]. A stored 0 and a null column therefore read the same, and the IsXNull
            /// methods exist to tell the two apart.
            /// </summary>
            protected T Get<T>(string column)
            {
                object value = this[column];
                // The cast is an unbox, so T must be exactly the column's DataType. For instance,
                // Get<int> on a long column throws InvalidCastException. Every getter below uses
                // its column's type, and any new property must do the same.
                return value == DBNull.Value ? default(T) : (T)value;
            }
        }

        #region USER, ROLE, PERMISSION
        public class USERDataTable : TypedTable<USERRow>
        {
            /// <summary>
            /// This declares 12 columns. By position, UID is 0, ACCOUNT is 1, LOGIN_TIME is 3 and
            /// DIVISION_UID is 11. Id-like columns here are long, unlike the int ids of the vehicle
            /// tables.
            /// </summary>
            public USERDataTable() : base("USER", b => new USERRow(b), "UID", typeof(long), "ACCOUNT", typeof(string),
                "CREATE_TIME", typeof(DateTime), "LOGIN_TIME", typeof(DateTime), "OPERATOR", typeof(string), "PASSWORD", typeof(string),
                "REMARK", typeof(string), "STATUS", typeof(long), "TOKEN", typeof(string), "UPDATE_TIME", typeof(DateTime),
                "VERSION", typeof(long), "DIVISION_UID", typeof(long)) { }
            /// <summary>
            /// The new row holds DBNull in every column until it is set, so its getters return
            /// defaults such as 0 or null until values are assigned.
            /// </summary>
            public USERRow NewUSERRow() { return NewTypedRow(); }
            /// <summary>
            /// The row must come from this table and must not have been added yet; Rows.Add throws
            /// otherwise. After the call, the row has the Added state that an adapter's Update uses
            /// to choose INSERT.
            /// </summary>
            public void AddUSERRow(USERRow row) { Rows.Add(row); }
        }

        public class USERRow : TypedRow
        {
            internal USERRow(DataRowBuilder builder) : base(builder) { }
            public long UID { get { return Get<long>("UID"); } set { this["UID"] = value; } }
            public string ACCOUNT { get { return Get<string>("ACCOUNT"); } set { this["ACCOUNT"] = value; } }
            public DateTime CREATE_TIME { get { return Get<DateTime>("CREATE_TIME"); } set { this["CREATE_TIME"] = value; } }
            /// <summary>
            /// A user with no login time stored reads as DateTime.MinValue, not null, because the
            /// column type is a value type.
            /// </summary>
            public DateTime LOGIN_TIME { get { return Get<DateTime>("LOGIN_TIME"); } set { this["LOGIN_TIME"] = value; } }
            public string OPERATOR { get { return Get<string>("OPERATOR"); } set { this["OPERATOR"] = value; } }
            public string PASSWORD { get { return Get<string>("PASSWORD"); } set { this["PASSWORD"] = value; } }
            public string REMARK { get { return Get<string>("REMARK"); } set { this["REMARK"] = value; } }
            public long STATUS { get { return Get<long>("STATUS"); } set { this["STATUS"] = value; } }
            public string TOKEN { get { return Get<string>("TOKEN"); } set { this["TOKEN"] = value; } }
            public DateTime UPDATE_TIME { get { return Get<DateTime>("UPDATE_TIME"); } set { this["UPDATE_TIME"] = value; } }
            public long VERSION { get { return Get<long>("VERSION"); } set { this["VERSION"] = value; } }
            public long DIVISION_UID { get { return Get<long>("DIVISION_UID"); } set { this["DIVISION_UID"] = value; } }
        }

        public class ROLEDataTable : TypedTable<ROLERow>
        {
            /// <summary>
            /// Same long UID and long VERSION layout as USER, with ROLE_NAME at position 3 rather
            /// than 1.
            /// </summary>
            public ROLEDataTable() : base("ROLE", b => new ROLERow(b), "UID", typeof(long), "CREATE_TIME", typeof(DateTime),
                "REMARK", typeof(string), "ROLE_NAME", typeof(string), "UPDATE_TIME", typeof(DateTime), "VERSION", typeof(long)) { }
            public ROLERow NewROLERow() { return NewTypedRow(); }
            public void AddROLERow(ROLERow row) { Rows.Add(row); }
        }

        public class ROLERow : TypedRow
        {
            internal ROLERow(DataRowBuilder builder) : base(builder) { }
            public long UID { get { return Get<long>("UID"); } set { this["UID"] = value; } }
            public DateTime CREATE_TIME { get { return Get<DateTime>("CREATE_TIME"); } set { this["CREATE_TIME"] = value; } }
            public string REMARK { get { return Get<string>("REMARK"); } set { this["REMARK"] = value; } }
            public string ROLE_NAME { get { return Get<string>("ROLE_NAME"); } set { this["ROLE_NAME"] = value; } }
            public DateTime UPDATE_TIME { get { return Get<DateTime>("UPDATE_TIME"); } set { this["UPDATE_TIME"] = value; } }
            public long VERSION { get { return Get<long>("VERSION"); } set { this["VERSION"] = value; } }
        }

        public class ROLE_PERMISSIONDataTable : TypedTable<ROLE_PERMISSIONRow>
        {
            /// <summary>
            /// This is a link table with three columns. The row class exposes only the two foreign
            /// keys, so UID can be read only through the DataRow indexer, by name or as position 0.
            /// </summary>
            public ROLE_PERMISSIONDataTable() : base("ROLE_PERMISSION", b => new ROLE_PERMISSIONRow(b), "UID", typeof(long),
                "PERMISSION_UID", typeof(long), "ROLE_UID", typeof(long)) { }
            public ROLE_PERMISSIONRow NewROLE_PERMISSIONRow() { return NewTypedRow(); }
            public void AddROLE_PERMISSIONRow(ROLE_PERMISSIONRow row) { Rows.Add(row); }
        }

        public class ROLE_PERMISSIONRow : TypedRow
        {
            internal ROLE_PERMISSIONRow(DataRowBuilder builder) : base(builder) { }
            public long PERMISSION_UID { get { return Get<long>("PERMISSION_UID"); } set { this["PERMISSION_UID"] = value; } }
            public long ROLE_UID { get { return Get<long>("ROLE_UID"); } set { this["ROLE_UID"] = value; } }
        }

        public class USER_ROLEDataTable : TypedTable<USER_ROLERow>
        {
            /// <summary>
            /// Same three-column link layout as ROLE_PERMISSION: UID, then ROLE_UID at position 1
            /// and USER_UID at position 2.
            /// </summary>
            public USER_ROLEDataTable() : base("USER_ROLE", b => new USER_ROLERow(b), "UID", typeof(long),
                "ROLE_UID", typeof(long), "USER_UID", typeof(long)) { }
            public USER_ROLERow NewUSER_ROLERow() { return NewTypedRow(); }
            public void AddUSER_ROLERow(USER_ROLERow row) { Rows.Add(row); }
        }

        public class USER_ROLERow : TypedRow
        {
            internal USER_ROLERow(DataRowBuilder builder) : base(builder) { }
            public long ROLE_UID { get { return Get<long>("ROLE_UID"); } set { this["ROLE_UID"] = value; } }
            public long USER_UID { get { return Get<long>("USER_UID"); } set { this["USER_UID"] = value; } }
        }

        public class PERMISSIONDataTable : TypedTable<PERMISSIONRow>
        {
            /// <summary>
            /// The column order differs from ROLE and USER: CREATE_TIME sits at position 3 and
            /// REMARK comes last at position 6, so positional reads must follow this list rather
            /// than the other tables.
            /// </summary>
            public PERMISSIONDataTable() : base("PERMISSION", b => new PERMISSIONRow(b), "UID", typeof(long),
                "PERMISSION_NAME", typeof(string), "PERMISSION_IDENTIFY", typeof(string), "CREATE_TIME", typeof(DateTime),
                "UPDATE_TIME", typeof(DateTime), "VERSION", typeof(long), "REMARK", typeof(string)) { }
            public PERMISSIONRow NewPERMISSIONRow() { return NewTypedRow(); }
            public void AddPERMISSIONRow(PERMISSIONRow row) { Rows.Add(row); }
        }

        public class PERMISSIONRow : TypedRow
        {
            internal PERMISSIONRow(DataRowBuilder builder) : base(builder) { }
            public string PERMISSION_NAME { get { return Get<string>("PERMISSION_NAME"); } set { this["PERMISSION_NAME"] = value; } }
            public string PERMISSION_IDENTIFY { get { return Get<string>("PERMISSION_IDENTIFY"); } set { this["PERMISSION_IDENTIFY"] = value; } }
            public DateTime CREATE_TIME { get { return Get<DateTime>("CREATE_TIME"); } set { this["CREATE_TIME"] = value; } }
            public DateTime UPDATE_TIME { get { return Get<DateTime>("UPDATE_TIME"); } set { this["UPDATE_TIME"] = value; } }
            public long VERSION { get { return Get<long>("VERSION"); } set { this["VERSION"] = value; } }
            public string REMARK { get { return Get<string>("REMARK"); } set { this["REMARK"] = value; } }
        }
        #endregion

        #region Vehicles, tests and results
        public class VEHICLESDataTable : TypedTable<VEHICLESRow>
        {
            /// <summary>
            /// Its ids are int, not long, so code that copies ids between these tables and the user
            /// tables has to convert them.
            /// </summary>
            public VEHICLESDataTable() : base("VEHICLES", b => new VEHICLESRow(b), "VEHICLES_ID", typeof(int),
                "SERIALNR", typeof(string), "TEST_DATE", typeof(DateTime)) { }
            public VEHICLESRow NewVEHICLESRow() { return NewTypedRow(); }
            public void AddVEHICLESRow(VEHICLESRow row) { Rows.Add(row); }
        }

        public class VEHICLESRow : TypedRow
        {
            internal VEHICLESRow(DataRowBuilder builder) : base(builder) { }
            public int VEHICLES_ID { get { return Get<int>("VEHICLES_ID"); } set { this["VEHICLES_ID"] = value; } }
            public string SERIALNR { get { return Get<string>("SERIALNR"); } set { this["SERIALNR"] = value; } }
            public DateTime TEST_DATE { get { return Get<DateTime>("TEST_DATE"); } set { this["TEST_DATE"] = value; } }
        }

        public class VEHICLES_TESTDataTable : TypedTable<VEHICLES_TESTRow>
        {
            /// <summary>
            /// This table has no typed New method. Rows still come out as VEHICLES_TESTRow through
            /// the inherited NewRow or through Fill, because the factory builds each one.
            /// </summary>
            public VEHICLES_TESTDataTable() : base("VEHICLES_TEST", b => new VEHICLES_TESTRow(b), "VEHICLESTEST_ID", typeof(int),
                "TEST_START_DATE", typeof(DateTime), "TEST_END_DATE", typeof(DateTime), "TESTTYPE_ID", typeof(int),
                "TEST_PASSED", typeof(byte), "ACCOUNT", typeof(string)) { }
            public void AddVEHICLES_TESTRow(VEHICLES_TESTRow row) { Rows.Add(row); }
        }

        public class VEHICLES_TESTRow : TypedRow
        {
            internal VEHICLES_TESTRow(DataRowBuilder builder) : base(builder) { }
            public int VEHICLESTEST_ID { get { return Get<int>("VEHICLESTEST_ID"); } set { this["VEHICLESTEST_ID"] = value; } }
            public DateTime TEST_START_DATE { get { return Get<DateTime>("TEST_START_DATE"); } set { this["TEST_START_DATE"] = value; } }
            public DateTime TEST_END_DATE { get { return Get<DateTime>("TEST_END_DATE"); } set { this["TEST_END_DATE"] = value; } }
            public int TESTTYPE_ID { get { return Get<int>("TESTTYPE_ID"); } set { this["TESTTYPE_ID"] = value; } }
            /// <summary>
            /// A null TEST_PASSED reads as 0, the same as a stored 0, so the getter alone cannot
            /// tell "not set" from 0.
            /// </summary>
            public byte TEST_PASSED { get { return Get<byte>("TEST_PASSED"); } set { this["TEST_PASSED"] = value; } }
            public string ACCOUNT { get { return Get<string>("ACCOUNT"); } set { this["ACCOUNT"] = value; } }
            /// <summary>
            /// TEST_END_DATE reads as DateTime.MinValue when null, so callers check this first to
            /// tell a missing end date from a stored value.
            /// </summary>
            public bool IsTEST_END_DATENull() { return IsNull("TEST_END_DATE"); }
        }

        public class VEHICLES_TESTRESULTDataTable : TypedTable<VEHICLES_TESTRESULTRow>
        {
            /// <summary>
            /// Each row links one VEHICLES_ID and one VEHICLESTEST_ID to a test point, and
            /// TEST_RUN_ORDER_NR and TESTSTATE are held next to that link.
            /// </summary>
            public VEHICLES_TESTRESULTDataTable() : base("VEHICLES_TESTRESULT", b => new VEHICLES_TESTRESULTRow(b),
                "TESTRESULT_ID", typeof(int), "VEHICLES_ID", typeof(int), "VEHICLESTEST_ID", typeof(int),
                "TESTPOINTDATA_ID", typeof(int), "TEST_RUN_ORDER_NR", typeof(int), "TESTSTATE", typeof(byte)) { }
            public void AddVEHICLES_TESTRESULTRow(VEHICLES_TESTRESULTRow row) { Rows.Add(row); }
        }

        public class VEHICLES_TESTRESULTRow : TypedRow
        {
            internal VEHICLES_TESTRESULTRow(DataRowBuilder builder) : base(builder) { }
            public int TESTRESULT_ID { get { return Get<int>("TESTRESULT_ID"); } set { this["TESTRESULT_ID"] = value; } }
            public int VEHICLES_ID { get { return Get<int>("VEHICLES_ID"); } set { this["VEHICLES_ID"] = value; } }
            public int VEHICLESTEST_ID { get { return Get<int>("VEHICLESTEST_ID"); } set { this["VEHICLESTEST_ID"] = value; } }
            public int TESTPOINTDATA_ID { get { return Get<int>("TESTPOINTDATA_ID"); } set { this["TESTPOINTDATA_ID"] = value; } }
            public int TEST_RUN_ORDER_NR { get { return Get<int>("TEST_RUN_ORDER_NR"); } set { this["TEST_RUN_ORDER_NR"] = value; } }
            public byte TESTSTATE { get { return Get<byte>("TESTSTATE"); } set { this["TESTSTATE"] = value; } }
        }

        public class VEHICLES_TESTRESULTEXTENTEDDataTable : TypedTable<VEHICLES_TESTRESULTEXTENTEDRow>
        {
            /// <summary>
            /// Holds extra string values per TESTRESULT_ID, keyed by RESULTVALUE_ID. Neither the
            /// table nor the database enforces that a pair is unique.
            /// </summary>
            public VEHICLES_TESTRESULTEXTENTEDDataTable() : base("VEHICLES_TESTRESULTEXTENTED", b => new VEHICLES_TESTRESULTEXTENTEDRow(b),
                "TESTRESULT_ID", typeof(int), "RESULTVALUE_ID", typeof(int), "RESULTVALUE", typeof(string)) { }
            public void AddVEHICLES_TESTRESULTEXTENTEDRow(VEHICLES_TESTRESULTEXTENTEDRow row) { Rows.Add(row); }
        }

        public class VEHICLES_TESTRESULTEXTENTEDRow : TypedRow
        {
            internal VEHICLES_TESTRESULTEXTENTEDRow(DataRowBuilder builder) : base(builder) { }
            public int TESTRESULT_ID { get { return Get<int>("TESTRESULT_ID"); } set { this["TESTRESULT_ID"] = value; } }
            public int RESULTVALUE_ID { get { return Get<int>("RESULTVALUE_ID"); } set { this["RESULTVALUE_ID"] = value; } }
            public string RESULTVALUE { get { return Get<string>("RESULTVALUE"); } set { this["RESULTVALUE"] = value; } }
            /// <summary>
            /// The RESULTVALUE getter returns null for DBNull, and this check reads the null state
            /// directly without going through Get.
            /// </summary>
            public bool IsRESULTVALUENull() { return IsNull("RESULTVALUE"); }
        }

        /// <summary>
        /// Not a database table: the rows of the VEHICLES / VEHICLES_TESTRESULT join TestResult reads.
        /// </summary>
        public class ADVANCEDTESTRESULTDataTable : TypedTable<ADVANCEDTESTRESULTRow>
        {
            /// <summary>
            /// Seven columns in the order SERIALNR, TESTRESULT_ID, VEHICLES_ID, VEHICLESTEST_ID,
            /// TESTPOINTDATA_ID, TEST_RUN_ORDER_NR, TESTSTATE. Fill matches columns by name, so the
            /// query's column names must match these names.
            /// </summary>
            public ADVANCEDTESTRESULTDataTable() : base("ADVANCEDTESTRESULT", b => new ADVANCEDTESTRESULTRow(b),
                "SERIALNR", typeof(string), "TESTRESULT_ID", typeof(int), "VEHICLES_ID", typeof(int), "VEHICLESTEST_ID", typeof(int),
                "TESTPOINTDATA_ID", typeof(int), "TEST_RUN_ORDER_NR", typeof(int), "TESTSTATE", typeof(byte)) { }
        }

        public class ADVANCEDTESTRESULTRow : TypedRow
        {
            internal ADVANCEDTESTRESULTRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// These properties are read-only, and only four of the seven columns have one. The
            /// remaining columns are read through the DataRow indexer.
            /// </summary>
            public string SERIALNR { get { return Get<string>("SERIALNR"); } }
            public int TESTRESULT_ID { get { return Get<int>("TESTRESULT_ID"); } }
            public int VEHICLES_ID { get { return Get<int>("VEHICLES_ID"); } }
            public byte TESTSTATE { get { return Get<byte>("TESTSTATE"); } }
            /// <summary>
            /// SERIALNR comes from VEHICLES in the joined rows, so it can be null when no matching
            /// row exists, and its getter would then return null.
            /// </summary>
            public bool IsSERIALNRNull() { return IsNull("SERIALNR"); }
        }
        #endregion

        #region Test courses
        public class VEHICLES_TESTTYPEDataTable : TypedTable<VEHICLES_TESTTYPERow>
        {
            /// <summary>
            /// TESTCLASS is stored as a plain string here; nothing in the table ties it to the
            /// VEHICLES_TESTCLASS rows.
            /// </summary>
            public VEHICLES_TESTTYPEDataTable() : base("VEHICLES_TESTTYPE", b => new VEHICLES_TESTTYPERow(b), "TESTTYPE_ID", typeof(int),
                "TESTNAME", typeof(string), "TESTDESCRIPTION", typeof(string), "TESTCLASS", typeof(string)) { }
            public VEHICLES_TESTTYPERow NewVEHICLES_TESTTYPERow() { return NewTypedRow(); }
            public void AddVEHICLES_TESTTYPERow(VEHICLES_TESTTYPERow row) { Rows.Add(row); }
        }

        public class VEHICLES_TESTTYPERow : TypedRow
        {
            internal VEHICLES_TESTTYPERow(DataRowBuilder builder) : base(builder) { }
            public int TESTTYPE_ID { get { return Get<int>("TESTTYPE_ID"); } set { this["TESTTYPE_ID"] = value; } }
            public string TESTNAME { get { return Get<string>("TESTNAME"); } set { this["TESTNAME"] = value; } }
            public string TESTDESCRIPTION { get { return Get<string>("TESTDESCRIPTION"); } set { this["TESTDESCRIPTION"] = value; } }
            public string TESTCLASS { get { return Get<string>("TESTCLASS"); } set { this["TESTCLASS"] = value; } }
        }

        public class VEHICLES_TESTPOINTDataTable : TypedTable<VEHICLES_TESTPOINTRow>
        {
            /// <summary>
            /// Each test point belongs to one TESTTYPE_ID, and TEST_RUN_ORDER_NR records its place
            /// in that test's run order.
            /// </summary>
            public VEHICLES_TESTPOINTDataTable() : base("VEHICLES_TESTPOINT", b => new VEHICLES_TESTPOINTRow(b), "TESTPOINTDATA_ID", typeof(int),
                "TESTTYPE_ID", typeof(int), "TEST_RUN_ORDER_NR", typeof(int), "TEST_POINT_NAME", typeof(string), "DESCRIPTION", typeof(string)) { }
            public VEHICLES_TESTPOINTRow NewVEHICLES_TESTPOINTRow() { return NewTypedRow(); }
            public void AddVEHICLES_TESTPOINTRow(VEHICLES_TESTPOINTRow row) { Rows.Add(row); }
        }

        public class VEHICLES_TESTPOINTRow : TypedRow
        {
            internal VEHICLES_TESTPOINTRow(DataRowBuilder builder) : base(builder) { }
            public int TESTPOINTDATA_ID { get { return Get<int>("TESTPOINTDATA_ID"); } set { this["TESTPOINTDATA_ID"] = value; } }
            public int TESTTYPE_ID { get { return Get<int>("TESTTYPE_ID"); } set { this["TESTTYPE_ID"] = value; } }
            public int TEST_RUN_ORDER_NR { get { return Get<int>("TEST_RUN_ORDER_NR"); } set { this["TEST_RUN_ORDER_NR"] = value; } }
            public string TEST_POINT_NAME { get { return Get<string>("TEST_POINT_NAME"); } set { this["TEST_POINT_NAME"] = value; } }
            public string DESCRIPTION { get { return Get<string>("DESCRIPTION"); } set { this["DESCRIPTION"] = value; } }
        }

        public class VEHICLES_NOMINALVALUESDataTable : TypedTable<VEHICLES_NOMINALVALUESRow>
        {
            /// <summary>
            /// NOMINAL_VALUE_ID is long while the other ids here are int. Its getter and setter use
            /// long, so an int passed to the setter is widened implicitly, and reading it into an
            /// int needs a cast.
            /// </summary>
            public VEHICLES_NOMINALVALUESDataTable() : base("VEHICLES_NOMINALVALUES", b => new VEHICLES_NOMINALVALUESRow(b),
                "TESTPOINTDATA_ID", typeof(int), "NOMINAL_VALUE_ID", typeof(long), "NOMINAL_VALUE", typeof(string),
                "VALUE_DESCRIPTION", typeof(string), "RESULT", typeof(string), "SUGGESTION_ID", typeof(int)) { }
            public VEHICLES_NOMINALVALUESRow NewVEHICLES_NOMINALVALUESRow() { return NewTypedRow(); }
            public void AddVEHICLES_NOMINALVALUESRow(VEHICLES_NOMINALVALUESRow row) { Rows.Add(row); }
        }

        public class VEHICLES_NOMINALVALUESRow : TypedRow
        {
            internal VEHICLES_NOMINALVALUESRow(DataRowBuilder builder) : base(builder) { }
            public int TESTPOINTDATA_ID { get { return Get<int>("TESTPOINTDATA_ID"); } set { this["TESTPOINTDATA_ID"] = value; } }
            public long NOMINAL_VALUE_ID { get { return Get<long>("NOMINAL_VALUE_ID"); } set { this["NOMINAL_VALUE_ID"] = value; } }
            public string NOMINAL_VALUE { get { return Get<string>("NOMINAL_VALUE"); } set { this["NOMINAL_VALUE"] = value; } }
            public string VALUE_DESCRIPTION { get { return Get<string>("VALUE_DESCRIPTION"); } set { this["VALUE_DESCRIPTION"] = value; } }
            public string RESULT { get { return Get<string>("RESULT"); } set { this["RESULT"] = value; } }
            /// <summary>
            /// A null SUGGESTION_ID reads as 0, so code that looks up a suggestion by this value
            /// should expect 0 when none is linked.
            /// </summary>
            public int SUGGESTION_ID { get { return Get<int>("SUGGESTION_ID"); } set { this["SUGGESTION_ID"] = value; } }
        }

        public class VEHICLES_SUGGESTIONDataTable : TypedTable<VEHICLES_SUGGESTIONRow>
        {
            public VEHICLES_SUGGESTIONDataTable() : base("VEHICLES_SUGGESTION", b => new VEHICLES_SUGGESTIONRow(b),
                "SUGGESTION_ID", typeof(int), "SUGGESTION_ENGLISH", typeof(string)) { }
            public VEHICLES_SUGGESTIONRow NewVEHICLES_SUGGESTIONRow() { return NewTypedRow(); }
            public void AddVEHICLES_SUGGESTIONRow(VEHICLES_SUGGESTIONRow row) { Rows.Add(row); }
        }

        public class VEHICLES_SUGGESTIONRow : TypedRow
        {
            internal VEHICLES_SUGGESTIONRow(DataRowBuilder builder) : base(builder) { }
            public int SUGGESTION_ID { get { return Get<int>("SUGGESTION_ID"); } set { this["SUGGESTION_ID"] = value; } }
            public string SUGGESTION_ENGLISH { get { return Get<string>("SUGGESTION_ENGLISH"); } set { this["SUGGESTION_ENGLISH"] = value; } }
        }

        public class VEHICLES_TESTCLASSDataTable : TypedTable<VEHICLES_TESTCLASSRow>
        {
            /// <summary>
            /// This table has one column and no typed New or Add methods; its rows are read only
            /// through the TESTCLASS getter.
            /// </summary>
            public VEHICLES_TESTCLASSDataTable() : base("VEHICLES_TESTCLASS", b => new VEHICLES_TESTCLASSRow(b), "TESTCLASS", typeof(string)) { }
        }

        public class VEHICLES_TESTCLASSRow : TypedRow
        {
            internal VEHICLES_TESTCLASSRow(DataRowBuilder builder) : base(builder) { }
            public string TESTCLASS { get { return Get<string>("TESTCLASS"); } }
        }
        #endregion

        #region Reports, bindings, log, images, commands, firmware
        public class VEHICLES_REPORTDataTable : TypedTable<VEHICLES_REPORTRow>
        {
            /// <summary>
            /// This table has nine columns, with the binary REPORTDATA at position 3 and the byte
            /// PASSED last at position 8.
            /// </summary>
            public VEHICLES_REPORTDataTable() : base("VEHICLES_REPORT", b => new VEHICLES_REPORTRow(b), "REPORTID", typeof(int),
                "CREATETIME", typeof(DateTime), "REPORTNAME", typeof(string), "REPORTDATA", typeof(byte[]), "FRAMENUMBER", typeof(string),
                "BARCODE", typeof(string), "BATTERYTYPE", typeof(string), "OPERATOR", typeof(string), "PASSED", typeof(byte)) { }
            public VEHICLES_REPORTRow NewVEHICLES_REPORTRow() { return NewTypedRow(); }
            public void AddVEHICLES_REPORTRow(VEHICLES_REPORTRow row) { Rows.Add(row); }
        }

        public class VEHICLES_REPORTRow : TypedRow
        {
            internal VEHICLES_REPORTRow(DataRowBuilder builder) : base(builder) { }
            public int REPORTID { get { return Get<int>("REPORTID"); } set { this["REPORTID"] = value; } }
            public DateTime CREATETIME { get { return Get<DateTime>("CREATETIME"); } set { this["CREATETIME"] = value; } }
            public string REPORTNAME { get { return Get<string>("REPORTNAME"); } set { this["REPORTNAME"] = value; } }
            /// <summary>
            /// A null REPORTDATA reads as null, so callers must check for null before using the
            /// array's length or contents.
            /// </summary>
            public byte[] REPORTDATA { get { return Get<byte[]>("REPORTDATA"); } set { this["REPORTDATA"] = value; } }
            public string FRAMENUMBER { get { return Get<string>("FRAMENUMBER"); } set { this["FRAMENUMBER"] = value; } }
            public string BARCODE { get { return Get<string>("BARCODE"); } set { this["BARCODE"] = value; } }
            public string BATTERYTYPE { get { return Get<string>("BATTERYTYPE"); } set { this["BATTERYTYPE"] = value; } }
            public string OPERATOR { get { return Get<string>("OPERATOR"); } set { this["OPERATOR"] = value; } }
            public byte PASSED { get { return Get<byte>("PASSED"); } set { this["PASSED"] = value; } }
        }

        public class VEHICLES_BINDINGDataTable : TypedTable<VEHICLES_BINDINGRow>
        {
            /// <summary>
            /// BINDSTATUS is the only bool column in the dataset, and a null BINDSTATUS reads as
            /// false.
            /// </summary>
            public VEHICLES_BINDINGDataTable() : base("VEHICLES_BINDING", b => new VEHICLES_BINDINGRow(b), "BINDING_ID", typeof(int),
                "BINDINGTIME", typeof(DateTime), "FRAMENR", typeof(string), "BATTERYSN", typeof(string), "CONTROLSN", typeof(string),
                "DISPLAYSN", typeof(string), "BINDSTATUS", typeof(bool)) { }
            public VEHICLES_BINDINGRow NewVEHICLES_BINDINGRow() { return NewTypedRow(); }
            public void AddVEHICLES_BINDINGRow(VEHICLES_BINDINGRow row) { Rows.Add(row); }
        }

        public class VEHICLES_BINDINGRow : TypedRow
        {
            internal VEHICLES_BINDINGRow(DataRowBuilder builder) : base(builder) { }
            public int BINDING_ID { get { return Get<int>("BINDING_ID"); } set { this["BINDING_ID"] = value; } }
            public DateTime BINDINGTIME { get { return Get<DateTime>("BINDINGTIME"); } set { this["BINDINGTIME"] = value; } }
            public string FRAMENR { get { return Get<string>("FRAMENR"); } set { this["FRAMENR"] = value; } }
            public string BATTERYSN { get { return Get<string>("BATTERYSN"); } set { this["BATTERYSN"] = value; } }
            public string CONTROLSN { get { return Get<string>("CONTROLSN"); } set { this["CONTROLSN"] = value; } }
            public string DISPLAYSN { get { return Get<string>("DISPLAYSN"); } set { this["DISPLAYSN"] = value; } }
            public bool BINDSTATUS { get { return Get<bool>("BINDSTATUS"); } set { this["BINDSTATUS"] = value; } }
        }

        public class OPERATION_LOGDataTable : TypedTable<OPERATION_LOGRow>
        {
            /// <summary>
            /// UID is int here, while the user tables use long UIDs. VERSION keeps the long type
            /// those tables use.
            /// </summary>
            public OPERATION_LOGDataTable() : base("OPERATION_LOG", b => new OPERATION_LOGRow(b), "UID", typeof(int), "ACCOUNT", typeof(string),
                "MODEL", typeof(string), "TIME", typeof(DateTime), "OPERATION", typeof(string), "TYPE", typeof(string), "VERSION", typeof(long)) { }
            public OPERATION_LOGRow NewOPERATION_LOGRow() { return NewTypedRow(); }
            public void AddOPERATION_LOGRow(OPERATION_LOGRow row) { Rows.Add(row); }
        }

        public class OPERATION_LOGRow : TypedRow
        {
            internal OPERATION_LOGRow(DataRowBuilder builder) : base(builder) { }
            public int UID { get { return Get<int>("UID"); } set { this["UID"] = value; } }
            public string ACCOUNT { get { return Get<string>("ACCOUNT"); } set { this["ACCOUNT"] = value; } }
            public string MODEL { get { return Get<string>("MODEL"); } set { this["MODEL"] = value; } }
            public DateTime TIME { get { return Get<DateTime>("TIME"); } set { this["TIME"] = value; } }
            public string OPERATION { get { return Get<string>("OPERATION"); } set { this["OPERATION"] = value; } }
            public string TYPE { get { return Get<string>("TYPE"); } set { this["TYPE"] = value; } }
            public long VERSION { get { return Get<long>("VERSION"); } set { this["VERSION"] = value; } }
        }

        public class BATTERY_IMAGESDataTable : TypedTable<BATTERY_IMAGESRow>
        {
            /// <summary>
            /// Holds a name and raw image bytes per IMAGE_ID. A null IMAGEDATA reads as a null
            /// array.
            /// </summary>
            public BATTERY_IMAGESDataTable() : base("BATTERY_IMAGES", b => new BATTERY_IMAGESRow(b), "IMAGE_ID", typeof(int),
                "NAME", typeof(string), "IMAGEDATA", typeof(byte[])) { }
            public BATTERY_IMAGESRow NewBATTERY_IMAGESRow() { return NewTypedRow(); }
            public void AddBATTERY_IMAGESRow(BATTERY_IMAGESRow row) { Rows.Add(row); }
        }

        public class BATTERY_IMAGESRow : TypedRow
        {
            internal BATTERY_IMAGESRow(DataRowBuilder builder) : base(builder) { }
            public int IMAGE_ID { get { return Get<int>("IMAGE_ID"); } set { this["IMAGE_ID"] = value; } }
            public string NAME { get { return Get<string>("NAME"); } set { this["NAME"] = value; } }
            public byte[] IMAGEDATA { get { return Get<byte[]>("IMAGEDATA"); } set { this["IMAGEDATA"] = value; } }
        }

        public class BATTERY_INPUT_IMAGESDataTable : TypedTable<BATTERY_INPUT_IMAGESRow>
        {
            /// <summary>
            /// Same three-column layout as BATTERY_IMAGES, kept as a separate table under its own
            /// name.
            /// </summary>
            public BATTERY_INPUT_IMAGESDataTable() : base("BATTERY_INPUT_IMAGES", b => new BATTERY_INPUT_IMAGESRow(b), "IMAGE_ID", typeof(int),
                "NAME", typeof(string), "IMAGEDATA", typeof(byte[])) { }
            public BATTERY_INPUT_IMAGESRow NewBATTERY_INPUT_IMAGESRow() { return NewTypedRow(); }
            public void AddBATTERY_INPUT_IMAGESRow(BATTERY_INPUT_IMAGESRow row) { Rows.Add(row); }
        }

        public class BATTERY_INPUT_IMAGESRow : TypedRow
        {
            internal BATTERY_INPUT_IMAGESRow(DataRowBuilder builder) : base(builder) { }
            public int IMAGE_ID { get { return Get<int>("IMAGE_ID"); } set { this["IMAGE_ID"] = value; } }
            public string NAME { get { return Get<string>("NAME"); } set { this["NAME"] = value; } }
            public byte[] IMAGEDATA { get { return Get<byte[]>("IMAGEDATA"); } set { this["IMAGEDATA"] = value; } }
        }

        public class BATTERY_CMDDataTable : TypedTable<BATTERY_CMDRow>
        {
            /// <summary>
            /// DATA is stored as a string, not bytes, unlike the binary columns of the image and
            /// firmware tables.
            /// </summary>
            public BATTERY_CMDDataTable() : base("BATTERY_CMD", b => new BATTERY_CMDRow(b), "CMD_ID", typeof(int),
                "NAME", typeof(string), "DATA", typeof(string)) { }
            public BATTERY_CMDRow NewBATTERY_CMDRow() { return NewTypedRow(); }
            public void AddBATTERY_CMDRow(BATTERY_CMDRow row) { Rows.Add(row); }
        }

        public class BATTERY_CMDRow : TypedRow
        {
            internal BATTERY_CMDRow(DataRowBuilder builder) : base(builder) { }
            public int CMD_ID { get { return Get<int>("CMD_ID"); } set { this["CMD_ID"] = value; } }
            public string NAME { get { return Get<string>("NAME"); } set { this["NAME"] = value; } }
            public string DATA { get { return Get<string>("DATA"); } set { this["DATA"] = value; } }
        }

        public class PROGFILESDataTable : TypedTable<PROGFILESRow>
        {
            /// <summary>
            /// Seven columns with MAPID first. The binary BINTEXT sits at position 5, between
            /// FIRMWARETYPE and ACCOUNT.
            /// </summary>
            public PROGFILESDataTable() : base("PROGFILES", b => new PROGFILESRow(b), "MAPID", typeof(int), "PROGFILENAME", typeof(string),
                "FIRMWAREVERSION", typeof(string), "HARDWAREVERSION", typeof(string), "FIRMWARETYPE", typeof(string),
                "BINTEXT", typeof(byte[]), "ACCOUNT", typeof(string)) { }
            public PROGFILESRow NewPROGFILESRow() { return NewTypedRow(); }
            public void AddPROGFILESRow(PROGFILESRow row) { Rows.Add(row); }
        }

        public class PROGFILESRow : TypedRow
        {
            internal PROGFILESRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// The row class has no MAPID property, so MAPID is read through the DataRow indexer,
            /// by name or as position 0.
            /// </summary>
            public string PROGFILENAME { get { return Get<string>("PROGFILENAME"); } set { this["PROGFILENAME"] = value; } }
            public string FIRMWAREVERSION { get { return Get<string>("FIRMWAREVERSION"); } set { this["FIRMWAREVERSION"] = value; } }
            public string HARDWAREVERSION { get { return Get<string>("HARDWAREVERSION"); } set { this["HARDWAREVERSION"] = value; } }
            public string FIRMWARETYPE { get { return Get<string>("FIRMWARETYPE"); } set { this["FIRMWARETYPE"] = value; } }
            /// <summary>
            /// A null BINTEXT reads as a null array, and a zero-length array stored here is a
            /// different value that Get&lt;byte[]&gt; returns as is.
            /// </summary>
            public byte[] BINTEXT { get { return Get<byte[]>("BINTEXT"); } set { this["BINTEXT"] = value; } }
            public string ACCOUNT { get { return Get<string>("ACCOUNT"); } set { this["ACCOUNT"] = value; } }
        }
        #endregion
    }
}
