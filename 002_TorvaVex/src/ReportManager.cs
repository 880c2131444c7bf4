/*
 * Saves and searches vehicle test reports in the VEHICLES_REPORT table through DBLib's primary
 * connection. SaveReport inserts one row inside a transaction; LoadReport builds a parameterised
 * SELECT from the filters given, unzips each row's report data and puts the results in the shared
 * static ReportInfoList. Both return false with an error text instead of throwing. LoadReport
 * reads UserManager.currentPermission, so a user must be set before it runs.
 */
using DBLib;
using static DBLib.DataSets.BaseTables;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using TorvaVex.Functions;

namespace TorvaVex
{
    public class ReportManager
    {
        /// <summary>
        /// Stays null until LoadReport first runs, and each call to LoadReport assigns it a new
        /// list.
        /// </summary>
        public static List<ReportInfo> ReportInfoList;

        public static bool SaveReport(byte[] data, string name, DateTime dateTime, string framenumber,string barcode,string batterytype,string account,byte passed, out string ErrorString)
        {
            ErrorString = string.Empty;

            try
            {
                BaseDbConnection DataBase = DBLib.DbBasis.PrimaryDB.BaseDbConnection;                
                using (DbConnection DBConn = DataBase.GetNewConnection())
                {
                    DBConn.Open();

                    DbTransaction DBTrans = DBConn.BeginTransaction();

                    // This query only gives the adapter and typed table something to fill from;
                    // Fill leaves the loaded rows unchanged, so Update below sends just the new
                    // row.
                    DbDataAdapter TheAdapter = DataBase.GetDataAdapter("SELECT * FROM VEHICLES_REPORT where REPORTID = 1", DBConn, DBTrans);

                    VEHICLES_REPORTDataTable DataTable = new VEHICLES_REPORTDataTable();
                                     
                    TheAdapter.Fill(DataTable);

                    VEHICLES_REPORTRow NewRow = DataTable.NewVEHICLES_REPORTRow();

                    NewRow.REPORTID = DataBase.GetNewId("VEHICLES_REPORT");
                    NewRow.CREATETIME = dateTime;
                    NewRow.REPORTNAME = name;
                    NewRow.REPORTDATA = data;
                    NewRow.FRAMENUMBER = framenumber;
                    NewRow.BARCODE = barcode;
                    NewRow.BATTERYTYPE = batterytype;
                    NewRow.OPERATOR = account;
                    NewRow.PASSED = passed;                   

                    DataTable.AddVEHICLES_REPORTRow(NewRow);
                    TheAdapter.Update(DataTable);
                   
                    // Commit is reached only if Update succeeded; on an exception control jumps to
                    // the catch and the transaction is not committed before the connection is
                    // disposed.
                    DBTrans.Commit();
                }

                return true;
            }
            catch(Exception e)
            {
                // Unlike LoadReport, the error text here puts the stack trace before the message.
                ErrorString = e.StackTrace + e.Message;

                return false;
            }
            
        }

        public static bool LoadReport(string FrameNr,string Barcode,string BatteryType,DateTime StartDate,DateTime EndDate,out string ErrorString)
        {
            ErrorString = string.Empty;

            try
            {
               
                // Replaced before any query runs, so earlier results are gone even if this call
                // fails, and a failure leaves only the rows added before it.
                ReportInfoList = new List<ReportInfo>();

                BaseDbConnection DataBase = DBLib.DbBasis.PrimaryDB.BaseDbConnection;

                VEHICLES_REPORTDataTable DataTable = new VEHICLES_REPORTDataTable();
                var TheWord = new StringBuilder();


                TheWord.Append("SELECT * FROM VEHICLES_REPORT ");

                // WhereState is true while no condition has been written: the first condition
                // opens "WHERE (", later ones are joined with " AND ", and the group is closed
                // below. For a non-admin with only FrameNr set the text becomes "SELECT * FROM
                // VEHICLES_REPORT WHERE ((OPERATOR Like @OPERATOR) AND (FRAMENUMBER Like
                // @FRAMENUMBER))".
                bool WhereState = true;
                // Only role 1 sees all reports; every other role is limited to rows matching its
                // own account.
                bool FilterByOperator = !(UserManager.currentPermission.RoleId == 1);
                string OperatorAccount = UserManager.currentPermission.Account;
                if (FilterByOperator)
                {
                    if (WhereState)
                    {
                        TheWord.Append("WHERE (");
                        WhereState = false;
                    }
                    else
                    {
                        TheWord.Append(" AND ");
                    }
                    TheWord.Append("(OPERATOR Like @OPERATOR)");
                }

                // An empty string means no filter; a null argument is not equal to "" and so still
                // adds the condition.
                if (FrameNr != "")
                {
                    if (WhereState)
                    {
                        TheWord.Append("WHERE (");
                        WhereState = false;
                    }
                    else
                    {
                        TheWord.Append(" AND ");
                    }
                    TheWord.Append("(FRAMENUMBER Like @FRAMENUMBER)");
                }
                if (Barcode != "")
                {
                    if (WhereState)
                    {
                        TheWord.Append("WHERE (");
                        WhereState = false;
                    }
                    else
                    {
                        TheWord.Append(" AND ");
                    }
                    TheWord.Append("(BARCODE Like @BARCODE)");
                }
                if (BatteryType != "")
                {
                    if (WhereState)
                    {
                        TheWord.Append("WHERE (");
                        WhereState = false;
                    }
                    else
                    {
                        TheWord.Append(" AND ");
                    }
                    TheWord.Append("(BATTERYTYPE Like @BATTERYTYPE)");
                }
                // DateTime.MinValue means no date filter, and EndDate is used only when StartDate
                // is set; BETWEEN includes both ends.
                if(StartDate != DateTime.MinValue)
                {
                    if (WhereState)
                    {
                        TheWord.Append("WHERE (");
                        WhereState = false;
                    }
                    else
                    {
                        TheWord.Append(" AND ");
                    }
                    TheWord.Append("(CREATETIME BETWEEN @START_DATE and @END_DATE)");
                }
                if (!WhereState)
                {
                    TheWord.Append(")");
                }

              

                DbDataAdapter Adapter;
                using (DbConnection DBConn = DataBase.GetNewConnection())
                {

                    // Parameters must be added under exactly the same conditions as the clauses
                    // above, or a placeholder is left without a value.
                    Adapter = DataBase.GetDataAdapter(TheWord.ToString(), DBConn);
                    if (FilterByOperator)
                    {
                        AddStringParameter(Adapter, "OPERATOR", OperatorAccount);
                    }
                    if (FrameNr != "")
                    {
                        // Frame numbers match by prefix, so "AB" becomes "AB%"; barcode and
                        // battery type below match anywhere through "%text%", while OPERATOR above
                        // gets no wildcards.
                        AddStringParameter(Adapter, "FRAMENUMBER", FrameNr + "%");
                    }
                    if (Barcode != "")
                    {
                        AddStringParameter(Adapter, "BARCODE", "%" + Barcode + "%");
                    }
                    if (BatteryType != "")
                    {
                        AddStringParameter(Adapter, "BATTERYTYPE", "%" + BatteryType + "%");
                    }
                    if (StartDate != DateTime.MinValue)
                    {
                        DbParameter parameter = Adapter.SelectCommand.CreateParameter();
                        parameter.ParameterName = "START_DATE";
                        parameter.DbType = DbType.DateTime;
                        parameter.Value = StartDate;
                        Adapter.SelectCommand.Parameters.Add(parameter);

                        parameter = Adapter.SelectCommand.CreateParameter();
                        parameter.ParameterName = "END_DATE";
                        parameter.DbType = DbType.DateTime;
                        parameter.Value = EndDate;
                        Adapter.SelectCommand.Parameters.Add(parameter);
                    }
                    // Fill opens and closes the connection itself when it is closed, which is why
                    // no Open call appears in this block.
                    Adapter.Fill(DataTable);

                }             
               
                ReportInfo Data;
                foreach (VEHICLES_REPORTRow r in DataTable.Rows)
                {
                    // Rows without report data are skipped, so ReportInfoList can hold fewer
                    // entries than the query returned.
                    if(r.REPORTDATA != null)
                    {
                        Data = new ReportInfo(r.REPORTNAME,r.FRAMENUMBER,r.CREATETIME,ZipUnzip.GetBytesFromZipedBytes(r.REPORTDATA),r.PASSED);
                        ReportInfoList.Add(Data);
                    }
                }

                return true;
            }
            catch(Exception e)
            {
                ErrorString = e.Message;

                return false;
            }
        }

        private static void AddStringParameter(DbDataAdapter Adapter, string Name, string Value)
        {
            DbParameter parameter = Adapter.SelectCommand.CreateParameter();
            parameter.ParameterName = Name;
            parameter.DbType = DbType.String;
            parameter.Value = Value ?? string.Empty;
            Adapter.SelectCommand.Parameters.Add(parameter);
        }

    }
}
