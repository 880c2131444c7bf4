/*
 * Hands out new row IDs per table name from the database object that the constructor obtains, and
 * can fetch a block of IDs in one request and serve later requests from it. setIDCachSize sets the
 * block size for the next getNewID call only. That call fetches the block, caches it by table name
 * in CachedIds and resets the size to 1. Later calls for a cached table draw from that block and
 * drop it once it runs out, while tables with no cached block get one ID per database request. The
 * class also defines ValueTypes, a numbered list of value kinds.
 */
using System.Collections.Generic;

namespace DBLib
{
    public class VehiclesDBAccess
    {
        /// <summary>
        /// Set by the constructor to the same object the caller receives through its ref parameter,
        /// so both refer to one database object.
        /// </summary>
        public DbBasis myDB;
        /// <summary>
        /// Number of IDs to fetch on the next getNewID call; at 1 no block is fetched. getNewID
        /// puts it back to 1 after every block fetch.
        /// </summary>
        private int CacheSize = 1;
        /// <summary>
        /// Unused IDs fetched in blocks, keyed by table name; an entry is removed once its
        /// container reports fewer than one unused ID.
        /// </summary>
        private SortedList<string, IdContainer> CachedIds = new SortedList<string, IdContainer>();

        /// <summary>
        /// The ref parameter and myDB refer to the same object.
        /// </summary>
        public VehiclesDBAccess(DbConnectionInfo connectionInfo, ref DbBasis db)
        {
            // The ref parameter is overwritten, so any object the caller passed in is replaced by
            // the one getDbObject returns.
            db = DbBasis.getDbObject(connectionInfo);
            myDB = db;
        }

        public void setIDCachSize(long theNewCachSize)
        {
            // Takes effect only for the next getNewID call, whichever table that call names; the
            // long is cast to int.
            CacheSize = (int)theNewCachSize;
        }

        /// <summary>
        /// Writes the ID to newID, sets ErrMsg to an empty string and returns 0 on every path.
        /// </summary>
        public int getNewID(string TableName, string FieldName, ref long newID, ref string ErrMsg)
        {
            ErrMsg = ErrMsg = "";
            IdContainer theIdContainer;
            // Looked up before any branch; the block-fetch branch uses it to choose between adding
            // and replacing the entry.
            int theTableNameIndex = CachedIds.IndexOfKey(TableName);

            // Example: after setIDCachSize(10), getNewID("T", ...) fetches 10 IDs for T, stores
            // the container under T (replacing any earlier one), returns its next ID and resets
            // CacheSize to 1, so the following calls for T are served from the cache.
            if (CacheSize > 1)
            {
                theIdContainer = myDB.BaseDbConnection.GetNewIds(TableName, CacheSize);
                if (theTableNameIndex < 0)
                    CachedIds.Add(TableName, theIdContainer);
                else
                    CachedIds[TableName] = theIdContainer;
                newID = theIdContainer.GetNextID();
                CacheSize = 1;
                return 0;
            }

            // No block size pending and nothing cached for this table: fetch a single ID and keep
            // nothing.
            if (theTableNameIndex < 0)
            {
                newID = myDB.BaseDbConnection.GetNewIds(TableName, 1).GetNextID();
                return 0;
            }

            // The index from IndexOfKey is still valid here because nothing has changed the list
            // on this path.
            theIdContainer = CachedIds.Values[theTableNameIndex];
            newID = theIdContainer.GetNextID();
            // Removing the spent container sends the next call for this table back to single-ID
            // fetches.
            if (theIdContainer.NumberOfUnusedIds < 1)
                CachedIds.RemoveAt(theTableNameIndex);

            return 0;
        }

        /// <summary>
        /// Members after Unknown are numbered implicitly, each one higher than the one before, so
        /// BatteryID is 1 and SemiFinishedSN is 2; inserting or reordering members changes the
        /// number of every later member.
        /// </summary>
        public enum ValueTypes : int
        {
            Unknown = 0,
            BatteryID,
            SemiFinishedSN,
            BMS_Voltage,
            BMS_Current,
            BMS_Temp,
            CellVDiff,
            CellVmax,
            CellVmin,
            LastChargeInterval,
            MaxChargeInterval,
            RemainCapacity,
            FullCapacity,
            HardwareVersion,
            FirmwareVersion,
            CycleTimes,
            SOC_Relative,
            SOC_Absolute,
            SOH,
            RTC,
            CellNr,
            OPTtime,
            Unbalance,
            TOver,
            Oload,
            Tover2,
            OC,
            CUVCell,
            COVCell,
            Aov,
            Auv,
            Lowcap,
            Charger,
            Nochg,
            BadCell,
            powermode,
            CellsVol,
            Circuit,
            BMS_VoltageMax,
            BMS_VoltageMin,
            BMS_CurrentMax,
            BMS_CurrentMin,
            BMS_TempMax,
            BMS_TempMin,
            LastChargeIntervalMax,
            LastChargeIntervalMin,
            MaxChargeIntervalMax,
            RemainCapacityMax,
            RemainCapacityMin,
            FullCapacityMin,
            FullCapacityMax,
            SOC_RelativeMax,
            SOC_RelativeMin,
            SOC_AbsoluteMax,
            SOC_AbsoluteMin,
            SOHMax,
            SOHMin,
            CycleTimesMax,
            CycleTimesMin,
            BMSStatus,
            WarrantyPeriod,

            BatterySN,
            BatteryVersion,
            BatteryERRCode,
            BatteryBindStat,
            BatteryRatedVolt,		//电池模块
            BatteryNomiCap,
            BatteryFullCap,
            BatterySOC,
            BatteryBMSStat,
            BatteryVolt,
            BatteryCur,
            BatteryCycletimes,

            ControlSN,
            ControlVersion,
            ControlERRCode,
            ControlBindStat,
            ControlRatedVolt,		//控制器模块
            ControlMaxCur,
            ControlWorkMode,

            DisplaySN,
            DisplayVersion,
            DisplayERRCode,
            DisplayBindStat,
            DisplayRatedVolt,		//仪表模块
            DisplayLevelNr,

            UseInfoLevelUseRatio,
            UseInfoAvgCur,
            UseInfoMaxCur,
            UseInfoAvgLowVolt,
            UseInfoLowVolt,
            UseInfoAvgChgInterTimes,
            UseInfoMaxChgInterTimes,
            UseInfoLastChgInterTimes,

            RatingCapacity,
            CellVmid,

            CellVDiffMax,
            CellVDiffMin,

            CANBatteryWarning,

            CellVFarMax,

            Suggestion,
            Result,

            BatteryType,

            QCPass,
            BatteryCase,
            BatteryWarranty,
            BatteryImmersion,
            PrivateDemolition,
            lightBoard,
            DischgPortVolt,
            Charge,
            DisCharge,
            Communication,
            NewBattery,
            DisplayOnPower,
            DisplayShowPower,
            Complain,
            ChargePortImageID,			//充电口照片
            DischargePortImageID,		//放电口照片
            LEDLightImageID,
            QCLabelImageID,
            SoftwareVersion,
            ProtectRecords,
            BrokenRecords,
            ResetRecords,
            ChargeRecords,
            First5ChargeRecords,
            PoweroffRecords,
            CMD16FullData,
            BREEZE_DEBUG_CMD1,
            BREEZE_DEBUG_CMD2,
            BREEZE_DEBUG_CMD3,
            BREEZE_DEBUG_CMD4,
            BREEZE_DEBUG_CMD5,
            BREEZE_DEBUG_CMD6,
            EEV_DCMPA,
            EEV_CEDV,
            EEV_ACMP,
            EEV_FUNTION_PARAS,

            BMS_VersionBuild,
            BMS_VersionMajor,
            BMS_SoftwareVersion,
            BMS_Status,
            BMS_HighTempAlarm,
            BMS_OverCurrentAlarm,
            BMS_LowTempAlarm,
            BMS_ShortCircuitAlarm,
            BMS_LowPowerAlarm,
            BMS_BatteryBalalnceAlarm,
            BMS_SN_Length,

            CellV1andV15DifferenceThreshold,
            CellVoltDifference,
            MaxCellMaxVoltThreshold,
            MaxCellVolt,
            MaxCellVoltThreshold,
            MaxTempThreshold,
            MinCellMinVoltThreshold_Service,
            MinCellVolt,
            MinCellVoltThreshold,
            MinTempThreshold,
            RelativeSOC,
            RelativeSOCCorrectValue,
            RelativeSOCThreshold,
            SOHThreshold,
            Temp,
            FCC,
            FCCThreshold,

            BattV,
            EEV_DC_MP_A,
            LastChgInter,
            MCurrent,
            MDC,
            MDesignCap,
            MFCC,
            MStateofCharge,
            MVolt,
            MaxChgInter,
            current,
            cyclecount,
            fcc,
            ratingcap,
            temperature,

            BatteryError,
            ControlError,
            ControllerError,
            ControllerSN,
            DisplayError,

            BatteryTips,

            ActivationAccount,
            EncryptionCode,
            Message,
            Messages,
            MessagesReceivedFragmented,
            Messages_Received_Error,
            Messages_Sent,
            ModuleID,
            ReceiveOK,
            SendOK,
            ServerName,
            TypeNumeric,
            TypeOfActivationAccount,
            /// <summary>
            /// Members added after this last one leave all existing numbers unchanged.
            /// </summary>
            VersionCode
        }
    }
}
