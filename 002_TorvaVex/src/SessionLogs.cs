using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorvaVex
{
    /// <summary>Entries of the user's session log (OtherValues.UserCSV_Log).</summary>
    public enum CSV_SessionData
    {
        Enum_BatteryCapacity,
        Enum_LoadLevel,
        Enum_Torque,
        Enum_Cadence,
        Enum_BrakeSensor,
        Enum_GeneralFault
    }

    /// <summary>Entries of the Bafang error log (PSP_BAFANG.ERROR_Log).</summary>
    public enum Error_SessionData
    {
        Enum_BikeReadinessCheck_CMDB1_CDR
    }

    /// <summary>Entries of the Bafang command log (PSP_BAFANG.CMD_function_Log).</summary>
    public enum Command_Function_SessionData
    {
        Enum_xxx_CommandFunctionCMD,
        Enum_xxx_Value,
        Enum_xxx_Function
    }

    /// <summary>
    /// One session log: a text per entry of T, "" until written.
    /// </summary>
    public class SessionLog<T> where T : struct, Enum
    {
        public Dictionary<T, string> SessionResult { get; private set; }

        public SessionLog()
        {
            Clear();
        }

        public void Clear()
        {
            SessionResult = Enum.GetValues(typeof(T)).Cast<T>().ToDictionary(k => k, k => "");
        }

        /// <summary>One CSV line: time, then each entry's text in the enum's order.</summary>
        public string ToCsvLine(DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm:ss") + "," + string.Join(",", SessionResult.Values.Select(v => "\"" + v.Replace("\"", "\"\"") + "\""));
        }
    }

    /// <summary>
    /// The Bafang session of the main window: its error and command logs.
    /// </summary>
    public static class PSP_BAFANG
    {
        public static SessionLog<Error_SessionData> ERROR_Log = new SessionLog<Error_SessionData>();
        public static SessionLog<Command_Function_SessionData> CMD_function_Log = new SessionLog<Command_Function_SessionData>();

        /// <summary>
        /// Ends the session: the user, error and command logs are appended as one CSV line each to
        /// SessionLog.csv beside the program, then cleared.
        /// </summary>
        public static void Close()
        {
            DateTime now = DateTime.Now;
            File.AppendAllLines(Path.Combine(Util.WorkingPath, "SessionLog.csv"), new[]
            {
                OtherValues.UserCSV_Log.ToCsvLine(now),
                ERROR_Log.ToCsvLine(now),
                CMD_function_Log.ToCsvLine(now)
            });
            OtherValues.UserCSV_Log.Clear();
            ERROR_Log.Clear();
            CMD_function_Log.Clear();
        }
    }
}
