/*
 * Reads and appends rows of the VEHICLES_BINDING table, which pairs a frame number with control,
 * display and battery serial numbers and a bind flag, and appends entries to OPERATION_LOG. Every
 * text value placed into SQL passes through EscapeSql before it is concatenated or formatted into
 * the statement. The reads go through internal overloads that take a BaseDbConnection, and their
 * public overloads pass DbBasis.PrimaryDB.BaseDbConnection; the writes use the primary database
 * directly inside a transaction. Each method reports failure by returning false and putting the
 * exception text into Fehlerstring rather than throwing. ReadBindingTimeFromDatabase is the only
 * method that fills TheBindings, and it replaces the list's earlier content.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using DBLib;

namespace TorvaVex.Functions
{
    public class UniversalBinding
    {

        /// <summary>
        /// One VEHICLES_BINDING row in memory, field for field as ReadBindingTimeFromDatabase
        /// copies it from the data table.
        /// </summary>
        public struct BindingStruct
        {
            public DateTime BindingTime;
            public string FrameNr;
            public string ControlSN;
            public string DisplaySN;
            public string BatterySN;
            public bool BindStatus;
        }

        /// <summary>
        /// Filled only by ReadBindingTimeFromDatabase, which clears it first and then adds one
        /// entry per matching bound row.
        /// </summary>
        public List<BindingStruct> TheBindings;

        /// <summary>
        /// WriteBindingOperationIntoDatabase stores the name of the value, not its number, in
        /// OPERATION_LOG.OPERATION; for example, BindBattery is stored as the text BindBattery.
        /// </summary>
        public enum Operation
        {
            AddUser = 0,
            BindBattery = 1,
            BindControl = 2
        }

        /// <summary>
        /// Its name goes into OPERATION_LOG.MODEL, and this class always writes BindingModel there.
        /// </summary>
        private enum OperationModel
        {
            UserModel = 0,
            BindingModel = 1
        }

        /// <summary>
        /// Inside this class the name Type means this enum, not System.Type, so typeof(Type) below
        /// yields names such as UnBind.
        /// </summary>
        public enum Type
        {
            Bind = 0,
            UnBind = 1
        }

        public UniversalBinding()
        {
            Initialize();
        }

        private void Initialize()
        {
            TheBindings = new List<BindingStruct>();
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil. Null stays null, and string.Format or concatenation then inserts it as
        /// empty text.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Reads the last Binding Status from a given Battery and Control from the  database
        /// </summary>
        public bool ReadBindingBatteryFromDatabase(string batterySN, string controlSN, out string Fehlerstring)
        {
            Fehlerstring = String.Empty;
            try
            {
                // The catch handles failures in reaching DbBasis.PrimaryDB itself; unlike failures
                // in the internal overload, these are not written to the error log.
                return ReadBindingBatteryFromDatabase(DbBasis.PrimaryDB.BaseDbConnection, batterySN, controlSN, out Fehlerstring);
            }
            catch (Exception e)
            {
                Fehlerstring = e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Returns the BINDSTATUS of the newest VEHICLES_BINDING row for the given battery and
        /// control. A false result means there is no such row, the latest row is unbound, or an
        /// error occurred; only an error fills Fehlerstring and the error log.
        /// </summary>
        internal bool ReadBindingBatteryFromDatabase(BaseDbConnection MyDb, string batterySN, string controlSN, out string Fehlerstring) 
        {
            Fehlerstring = String.Empty;
            // Ordering by BINDING_ID descending makes row 0 the entry with the highest ID for this
            // battery and control pair.
            const string FsqlCommand = "Select BINDSTATUS from VEHICLES_BINDING where BATTERYSN = '{0}' and CONTROLSN= '{1}' order by BINDING_ID desc";
            var TheVehiclesBinding = new DBLib.DataSets.BaseTables.VEHICLES_BINDINGDataTable();
            try
            {
                if (MyDb == null)
                {
                    throw new ArgumentNullException("Database");
                }
                // The connection is not opened here, because DataAdapter.Fill opens and closes a
                // closed connection on its own.
                using (var connection = MyDb.GetNewConnection())
                {
                    var SqlCommand = string.Format(FsqlCommand, EscapeSql(batterySN), EscapeSql(controlSN));
                    var DataAdapter = MyDb.GetDataAdapter(SqlCommand, connection);
                    DataAdapter.Fill(TheVehiclesBinding);
                    if (TheVehiclesBinding.Rows.Count > 0)
                    {
                        if (TheVehiclesBinding[0].BINDSTATUS)
                            return true;
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                Fehlerstring = ex.ToString();
                Util.ErrorLogTxt(ex);
                return false;
            }
        }

        public bool WriteBindingBatteryIntoDatabase(string FrameNr, string ControlSN,
            string DisplaySN, string BatterySN, bool BindStatus, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {

                var primaryDB = DbBasis.PrimaryDB.BaseDbConnection;
                if (primaryDB == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }

                // Loads the existing rows for this frame and battery. They stay Unchanged after
                // Fill, so the Update below inserts only the new row and leaves the loaded ones as
                // they are.
                var FsqlCommand = "Select * from VEHICLES_BINDING where ((FRAMENR = '" + EscapeSql(FrameNr) + "') and " +
                                  "BATTERYSN = '" + EscapeSql(BatterySN) + "')";

                var TheVehiclesBinding = new DBLib.DataSets.BaseTables.VEHICLES_BINDINGDataTable();
                using (var connection = primaryDB.GetNewConnection())
                {
                    // BeginTransaction needs an open connection, unlike the plain Fill in the read
                    // methods.
                    connection.Open();
                    var transaction = connection.BeginTransaction();
                    var DataAdapter = primaryDB.GetDataAdapter(FsqlCommand, connection, transaction);

                    DataAdapter.Fill(TheVehiclesBinding);
                    var TO = TheVehiclesBinding.NewVEHICLES_BINDINGRow();

                    // Every call appends a row with a fresh ID and the current UTC time, so
                    // binding or unbinding adds a row instead of editing an old one.
                    // ReadBindingBatteryFromDatabase treats the row with the highest BINDING_ID as
                    // the current one.
                    TO.BINDING_ID = primaryDB.GetNewId("VEHICLES_BINDING");
                    TO.BINDINGTIME = DateTime.UtcNow;
                    TO.FRAMENR = FrameNr;
                    TO.BATTERYSN = BatterySN;
                    TO.CONTROLSN = ControlSN;
                    TO.DISPLAYSN = DisplaySN;
                    TO.BINDSTATUS = BindStatus;
                    TheVehiclesBinding.AddVEHICLES_BINDINGRow(TO);

                    DataAdapter.Update(TheVehiclesBinding);

                    // An exception before Commit skips it, so the insert is not committed and the
                    // catch returns false.
                    transaction.Commit();
                    connection.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                Fehlerstring = e.ToString();
                Util.ErrorLogTxt(e);
                return false;
            }
        }

        /// <summary>
        /// Appends one OPERATION_LOG row for the given account. The enum arguments are stored by
        /// name and MODEL is always BindingModel; for example, (Bind, BindControl) gives TYPE Bind
        /// and OPERATION BindControl.
        /// </summary>
        public bool WriteBindingOperationIntoDatabase(string account, Type operationType, Operation operation, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {

                var primaryDB = DbBasis.PrimaryDB.BaseDbConnection;
                if (primaryDB == null)
                {
                    throw new ArgumentNullException("Primary Database");
                }

                // Loads at most the row with UID 1. Like any filled row it stays Unchanged, so
                // Update inserts just the new row.
                var FsqlCommand = "Select * from OPERATION_LOG where UID = 1";

                var TheVehiclesBinding = new DBLib.DataSets.BaseTables.OPERATION_LOGDataTable();
                using (var connection = primaryDB.GetNewConnection())
                {
                    connection.Open();
                    var transaction = connection.BeginTransaction();
                    var DataAdapter = primaryDB.GetDataAdapter(FsqlCommand, connection, transaction);

                    DataAdapter.Fill(TheVehiclesBinding);
                    var TO = TheVehiclesBinding.NewOPERATION_LOGRow();

                    TO.UID = primaryDB.GetNewId("OPERATION_LOG");
                    TO.ACCOUNT = account;
                    TO.MODEL = Enum.GetName(typeof(OperationModel), OperationModel.BindingModel);
                    TO.TIME = DateTime.UtcNow;
                    TO.OPERATION = Enum.GetName(typeof(Operation), operation);
                    TO.TYPE = Enum.GetName(typeof(Type), operationType);
                    TO.VERSION = 0;
                    TheVehiclesBinding.AddOPERATION_LOGRow(TO);

                    DataAdapter.Update(TheVehiclesBinding);

                    transaction.Commit();
                    connection.Close();
                }
                return true;
            }
            catch (Exception e)
            {
                Fehlerstring = e.ToString();
                Util.ErrorLogTxt(e);
                return false;
            }
        }

        public bool ReadBindingTimeFromDatabase(string frameNr, string ControlSN,
            string DisplaySN, string BatterySN, out string Fehlerstring)
        {
            Fehlerstring = string.Empty;
            try
            {
                return ReadBindingTimeFromDatabase(DbBasis.PrimaryDB.BaseDbConnection, frameNr, ControlSN,
                    DisplaySN, BatterySN, out Fehlerstring);
            }
            catch (Exception e)
            {
                Fehlerstring = e.ToString();
                return false;
            }
        }
        
        /// <summary>
        /// Returns true only when at least one row has BINDSTATUS true and matches the frame and
        /// all three serials. TheBindings then holds one entry per such row, in the order the
        /// database returns them.
        /// </summary>
        internal bool ReadBindingTimeFromDatabase(BaseDbConnection MyDb, string frameNr, string ControlSN,
            string DisplaySN, string BatterySN, out string Fehlerstring) 
        {
            Fehlerstring = string.Empty;
            try
            {
                if (MyDb == null)
                {
                    throw new ArgumentNullException("Database");
                }
                // Clears TheBindings so results from an earlier call are not kept, also when this
                // call finds nothing or fails.
                Initialize();

                using (var connection = MyDb.GetNewConnection())
                {
                    var command = "Select * from VEHICLES_BINDING where " +
                                  "FRAMENR = '" + EscapeSql(frameNr) + "' and " +
                                  "BATTERYSN = '" + EscapeSql(BatterySN) + "' and " +
                                  "CONTROLSN = '" + EscapeSql(ControlSN) + "' and " + 
                                  "DISPLAYSN = '" + EscapeSql(DisplaySN) + "' and " + 
                                  "BINDSTATUS = true";

                    var TheVehiclesBinding = new DBLib.DataSets.BaseTables.VEHICLES_BINDINGDataTable();

                    var DataAdapter = MyDb.GetDataAdapter(command, connection);
                    DataAdapter.Fill(TheVehiclesBinding);

                    if (TheVehiclesBinding.Rows.Count <= 0)
                    {
                        return false;
                    }

                    for (var i = 0; i < TheVehiclesBinding.Rows.Count; i++)
                    {
                        var TB = new BindingStruct
                        {
                            BindingTime = TheVehiclesBinding[i].BINDINGTIME, 
                            FrameNr = TheVehiclesBinding[i].FRAMENR,
                            BatterySN = TheVehiclesBinding[i].BATTERYSN,
                            ControlSN = TheVehiclesBinding[i].CONTROLSN, 
                            DisplaySN = TheVehiclesBinding[i].DISPLAYSN, 
                            BindStatus = TheVehiclesBinding[i].BINDSTATUS
                        };
                        TheBindings.Add(TB);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Fehlerstring = ex.ToString();
                Util.ErrorLogTxt(ex);
                return false;
            }
        }
    }


}
