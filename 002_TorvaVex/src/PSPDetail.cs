/*
 * Holds one report about a frame number and its battery, control and display as twenty strings
 * behind pass-through get/set properties, together with user, report time, binding time and a
 * suggestion. Every value, including ones that are numeric or bytes in OtherValues such as serial
 * numbers, nominal capacity, current and level, is kept as text here, so whatever formatting the
 * caller applied is what gets stored and returned. The constructor sets all fields to "" so a new
 * object reads as empty rather than null.
 */
namespace TorvaVex
{
    /// <summary>
    /// Internal and not partial, with no methods besides the constructor and properties; there is
    /// no validation or conversion anywhere in it.
    /// </summary>
    class PSPDetail
    {
        private string userName;
        private string reportTime;
        private string suggestion;
        private string frameNr;
        /// <summary>
        /// bindingTime is a plain string like reportTime, so no ordering or comparison between the
        /// two times is done here.
        /// </summary>
        private string bindingTime;

        /// <summary>
        /// Serial, version and error come in triples for battery, control and display; the battery
        /// has rated voltage and nominal capacity where the others have a plain voltage, control
        /// alone has a current and display alone has a level number.
        /// </summary>
        private string batterySN;
        private string controlSN;
        private string displaySN;
        private string batteryVersion;
        private string controlVersion;
        private string displayVersion;
        private string batteryRatedVolt;
        private string batteryNomiCap;
        private string controlVoltage;
        private string controlCurrent;
        private string displayVoltage;
        private string displayLevelNr;
        /// <summary>
        /// The three error fields start as "", so an empty string is how a report with no error
        /// text set looks; the class has no separate flag for it.
        /// </summary>
        private string batteryError;
        private string controlError;
        private string displayError;

        /// <summary>
        /// Assigns "" to each of the 20 fields; a field left out here would start as null and a
        /// string call on its property would throw.
        /// </summary>
        public PSPDetail()
        {
            userName = "";
            reportTime = "";
            bindingTime = "";
            suggestion = "";
            frameNr = "";
            batterySN = "";
            controlSN = "";
            displaySN = "";
            batteryVersion = "";
            controlVersion = "";
            displayVersion = "";
            batteryRatedVolt = "";
            batteryNomiCap = "";
            controlVoltage = "";
            controlCurrent = "";
            displayVoltage = "";
            displayLevelNr = "";
            batteryError = "";
            controlError = "";
            displayError = "";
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
        public string FrameNr
        {
            get
            {
                return frameNr;
            }
            set
            {
                frameNr = value;
            }
        }
        public string BindingTime
        {
            get
            {
                return bindingTime;
            }
            set
            {
                bindingTime = value;
            }
        }

        /// <summary>
        /// Same pass-through pattern as every property here: null is stored if assigned, which
        /// replaces the "" default.
        /// </summary>
        public string BatterySN
        {
            get
            {
                return batterySN;
            }
            set
            {
                batterySN = value;
            }
        }
        public string ControlSN
        {
            get
            {
                return controlSN;
            }
            set
            {
                controlSN = value;
            }
        }
        public string DisplaySN
        {
            get
            {
                return displaySN;
            }
            set
            {
                displaySN = value;
            }
        }
        public string BatteryVersion
        {
            get
            {
                return batteryVersion;
            }
            set
            {
                batteryVersion = value;
            }
        }
        public string ControlVersion
        {
            get
            {
                return controlVersion;
            }
            set
            {
                controlVersion = value;
            }
        }
        public string DisplayVersion
        {
            get
            {
                return displayVersion;
            }
            set
            {
                displayVersion = value;
            }
        }
        public string BatteryRatedVolt
        {
            get
            {
                return batteryRatedVolt;
            }
            set
            {
                batteryRatedVolt = value;
            }
        }
        public string BatteryNomiCap
        {
            get
            {
                return batteryNomiCap;
            }
            set
            {
                batteryNomiCap = value;
            }
        }
        public string ControlVoltage
        {
            get
            {
                return controlVoltage;
            }
            set
            {
                controlVoltage = value;
            }
        }
        public string ControlCurrent
        {
            get
            {
                return controlCurrent;
            }
            set
            {
                controlCurrent = value;
            }
        }
        public string DisplayVoltage
        {
            get
            {
                return displayVoltage;
            }
            set
            {
                displayVoltage = value;
            }
        }
        public string DisplayLevelNr
        {
            get
            {
                return displayLevelNr;
            }
            set
            {
                displayLevelNr = value;
            }
        }
        public string BatteryError
        {
            get
            {
                return batteryError;
            }
            set
            {
                batteryError = value;
            }
        }
        public string ControlError
        {
            get
            {
                return controlError;
            }
            set
            {
                controlError = value;
            }
        }
        public string DisplayError
        {
            get
            {
                return displayError;
            }
            set
            {
                displayError = value;
            }
        }
    }
}
