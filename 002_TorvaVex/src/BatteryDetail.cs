/*
 * Holds one battery report as a plain bag of values: who the report is for, when it was made, a
 * suggestion with a numeric id and count, fourteen readings of the battery, and twelve explanation
 * texts that sit beside those readings. Every member is a private field behind a get/set property
 * that stores and returns the value unchanged, with no parsing, range checking or conversion. The
 * constructor puts every string at "" and both integers at 0, so a fresh object can be read or
 * displayed before anything is filled in. Callers decide the order in which fields are set;
 * nothing here depends on it.
 */
namespace TorvaVex
{
    /// <summary>
    /// Declared without an access modifier, so it is internal to its assembly; it has no methods
    /// beyond the constructor and the properties, and no equality or copy logic, so two instances
    /// holding equal texts are still different objects.
    /// </summary>
    class BatteryDetail
    {
        /// <summary>
        /// Report header fields; these and the suggestion fields below are not readings and have no
        /// explanation partner.
        /// </summary>
        private string userName;
        private string reportTime;
        private string suggestion;
        /// <summary>
        /// The only two non-string fields; they start at 0, so a reader cannot tell 0 apart from a
        /// value that was never set.
        /// </summary>
        private int suggestionID;
        private int suggestionCount;
        /// <summary>
        /// Readings are kept as text exactly as supplied, so voltages, temperature and the rest
        /// carry whatever units and formatting the caller wrote, and comparing or summing them
        /// needs the caller to parse them first.
        /// </summary>
        private string sn;
        private string firmwareVersion;
        private string hardwareVersion;
        private string maxCellVoltage;
        private string minCellVoltage;
        private string temperature;
        private string current;
        private string relativeSOC;
        private string batterySOH;
        private string fullCapacity;
        /// <summary>
        /// ratingCapacity and cycleCount are the two readings with no matching explanation field
        /// below.
        /// </summary>
        private string ratingCapacity;
        private string cycleCount;
        private string bMSStatus;
        private string canBatteryWarning;

        /// <summary>
        /// Each explanation field pairs with the reading of the same stem above, for example
        /// snExplanation with sn and fullCapExplanation with fullCapacity; nothing links the two,
        /// so keeping a reading and its explanation in step is up to the caller.
        /// </summary>
        private string snExplanation;
        private string fwExplanation;
        private string hwExplanation;
        private string maxCellExplanation;
        private string minCellExplanation;
        private string tempExplanation;
        private string currentExplanation;
        private string socExplanation;
        private string sohExplanation;
        private string fullCapExplanation;
        private string bmsStatusExplanation;
        private string canbatteryWarningExplanation;






        /// <summary>
        /// Sets all 31 fields to an empty value. Without this the strings would start as null, and
        /// code that reads a property and calls a string member on it, such as Length or Trim,
        /// would throw for any field not yet assigned; dropping one line here leaves that one field
        /// null.
        /// </summary>
        public BatteryDetail()
        {
            userName = "";
            reportTime = "";
            suggestion = "";
            suggestionID = 0;
            suggestionCount = 0;
            sn = "";
            firmwareVersion = "";
            hardwareVersion = "";
            maxCellVoltage = "";
            minCellVoltage = "";
            temperature = "";
            current = "";
            relativeSOC = "";
            batterySOH = "";
            fullCapacity = "";
            ratingCapacity = "";
            cycleCount = "";
            bMSStatus = "";
            canBatteryWarning = "";

            snExplanation = "";
            fwExplanation = "";
            hwExplanation = "";
            maxCellExplanation = "";
            minCellExplanation = "";
            tempExplanation = "";
            currentExplanation = "";
            socExplanation = "";
            sohExplanation = "";
            fullCapExplanation = "";
            bmsStatusExplanation = "";
            canbatteryWarningExplanation = "";
        }

        public string UserName
        {
            get
            {
                return userName;
            }
            set
            {
                userName = value;
            }
        }
        public string ReportTime
        {
            get
            {
                return reportTime;
            }
            set
            {
                reportTime = value;
            }
        }
        public string Suggestion
        {
            get
            {
                return suggestion;
            }
            set
            {
                suggestion = value;
            }
        }
        /// <summary>
        /// Plain int accessor; any value, negative ones included, is stored as given.
        /// </summary>
        public int SuggestionID
        {
            get
            {
                return suggestionID;
            }
            set
            {
                suggestionID = value;
            }
        }
        public int SuggestionCount
        {
            get
            {
                return suggestionCount;
            }
            set
            {
                suggestionCount = value;
            }
        }
        /// <summary>
        /// Setters like this one store null if given null, so the "" default from the constructor
        /// only holds until a caller assigns null.
        /// </summary>
        public string SN
        {
            get
            {
                return sn;
            }
            set
            {
                sn = value;
            }
        }
        public string FirmwareVersion
        {
            get
            {
                return firmwareVersion;
            }
            set
            {
                firmwareVersion = value;
            }
        }
        public string HardwareVersion
        {
            get
            {
                return hardwareVersion;
            }
            set
            {
                hardwareVersion = value;
            }
        }
        public string MaxCellVoltage
        {
            get
            {
                return maxCellVoltage;
            }
            set
            {
                maxCellVoltage = value;
            }
        }
        public string MinCellVoltage
        {
            get
            {
                return minCellVoltage;
            }
            set
            {
                minCellVoltage = value;
            }
        }
        public string Temperature
        {
            get
            {
                return temperature;
            }
            set
            {
                temperature = value;
            }
        }
        public string Current
        {
            get
            {
                return current;
            }
            set
            {
                current = value;
            }
        }
        public string RelativeSOC
        {
            get
            {
                return relativeSOC;
            }
            set
            {
                relativeSOC = value;
            }
        }
        public string BatterySOH
        {
            get
            {
                return batterySOH;
            }
            set
            {
                batterySOH = value;
            }
        }
        public string FullCapacity
        {
            get
            {
                return fullCapacity;
            }
            set
            {
                fullCapacity = value;
            }
        }
        public string RatingCapacity
        {
            get
            {
                return ratingCapacity;
            }
            set
            {
                ratingCapacity = value;
            }
        }
        public string CycleCount
        {
            get
            {
                return cycleCount;
            }
            set
            {
                cycleCount = value;
            }
        }
        /// <summary>
        /// The property is BMSStatus while its field is bMSStatus; both name the same single value.
        /// </summary>
        public string BMSStatus
        {
            get
            {
                return bMSStatus;
            }
            set
            {
                bMSStatus = value;
            }
        }
        /// <summary>
        /// Last reading property; its explanation is CANBatteryWarningExplanation, whose backing
        /// field is spelled canbatteryWarningExplanation with a lower-case b.
        /// </summary>
        public string CANBatteryWarning
        {
            get
            {
                return canBatteryWarning;
            }
            set
            {
                canBatteryWarning = value;
            }
        }

        /// <summary>
        /// The explanation properties follow the same pass-through pattern as the readings; setting
        /// a reading does not clear or update its explanation, so a changed reading keeps the old
        /// explanation text until that is set too.
        /// </summary>
        public string SNExplanation
        {
            get
            {
                return snExplanation;
            }
            set
            {
                snExplanation = value;
            }
        }
        public string FWExplanation
        {
            get
            {
                return fwExplanation;
            }
            set
            {
                fwExplanation = value;
            }
        }
        public string HWExplanation
        {
            get
            {
                return hwExplanation;
            }
            set
            {
                hwExplanation = value;
            }
        }
        public string MaxCellExplanation
        {
            get
            {
                return maxCellExplanation;
            }
            set
            {
                maxCellExplanation = value;
            }
        }
        public string MinCellExplanation
        {
            get
            {
                return minCellExplanation;
            }
            set
            {
                minCellExplanation = value;
            }
        }
        public string TempExplanation
        {
            get
            {
                return tempExplanation;
            }
            set
            {
                tempExplanation = value;
            }
        }
        public string CurrentExplanation
        {
            get
            {
                return currentExplanation;
            }
            set
            {
                currentExplanation = value;
            }
        }
        public string SOCExplanation
        {
            get
            {
                return socExplanation;
            }
            set
            {
                socExplanation = value;
            }
        }
        public string SOHExplanation
        {
            get
            {
                return sohExplanation;
            }
            set
            {
                sohExplanation = value;
            }
        }
        public string FullCapExplanation
        {
            get
            {
                return fullCapExplanation;
            }
            set
            {
                fullCapExplanation = value;
            }
        }
        public string BMSStatusExplanation
        {
            get
            {
                return bmsStatusExplanation;
            }
            set
            {
                bmsStatusExplanation = value;
            }
        }
        public string CANBatteryWarningExplanation
        {
            get
            {
                return canbatteryWarningExplanation;
            }
            set
            {
                canbatteryWarningExplanation = value;
            }
        }
    }
}
