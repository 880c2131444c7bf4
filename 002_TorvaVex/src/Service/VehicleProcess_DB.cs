using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using TorvaVex.Model;

namespace TorvaVex.Service
{
    /// <summary>
    /// The local vehicle store: table VEHICLE (Control_SN, Battery_Bind_State) in the primary
    /// database. Conditions and assignments come as SQL text built by the caller, e.g.
    /// "`Control_SN`='000000001'".
    /// </summary>
    public static class VehicleProcess_DB
    {
        /// <summary>
        /// The vehicles matching where; an empty condition reads all.
        /// </summary>
        public static List<Vehicle> QueryDbVehicle(string where)
        {
            List<Vehicle> vehicles = new List<Vehicle>();
            BaseDbConnection db = DbBasis.PrimaryDB.BaseDbConnection;
            using (DbConnection con = db.GetNewConnection())
            {
                DataTable table = new DataTable();
                db.GetDataAdapter("SELECT * FROM `VEHICLE`" + (string.IsNullOrEmpty(where) ? "" : " WHERE " + where), con).Fill(table);
                foreach (DataRow row in table.Rows)
                    vehicles.Add(new Vehicle { ControlSn = row["Control_SN"].ToString() });
            }
            return vehicles;
        }

        /// <summary>
        /// Applies set to the vehicles matching where and returns the number of rows changed. With
        /// throwOnError false a failure is written to the error log and 0 is returned.
        /// </summary>
        public static int UpdateDbVehicle(string where, bool throwOnError, string set)
        {
            try
            {
                BaseDbConnection db = DbBasis.PrimaryDB.BaseDbConnection;
                using (DbConnection con = db.GetNewConnection())
                {
                    con.Open();
                    DbCommand command = con.CreateCommand();
                    command.CommandText = "UPDATE `VEHICLE` SET " + set + " WHERE " + where;
                    return command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                if (throwOnError)
                    throw;
                Util.ErrorLogTxt(ex);
                return 0;
            }
        }
    }
}
