using System;
using System.Collections.Generic;

namespace TorvaVex
{
    partial class OtherValues
    {
        /// <summary>Vendor of the battery; 1 and 2 report the current with the opposite sign.</summary>
        public static int BatteryVendor;

        /// <summary>When the last riding-mode bootload started.</summary>
        public static DateTime BootLoadModeStart;

        /// <summary>The user's session log, written out by PSP_BAFANG.Close.</summary>
        public static SessionLog<CSV_SessionData> UserCSV_Log = new SessionLog<CSV_SessionData>();

        // Data of the current session, emptied when the main window closes.
        public static List<string> CurrentUserDataset = new List<string>();
        public static List<string> Equipment_Faults_Historylist = new List<string>();
        public static List<string> Process_Action_Historylist = new List<string>();
        public static List<string> Equipment_Action_Historylist = new List<string>();
        public static List<string> Candence_Speed_Data = new List<string>();
        public static List<string> Current_Voltage_PowerData = new List<string>();
        public static List<string> BfCapacityIndicatorData = new List<string>();
    }
}
