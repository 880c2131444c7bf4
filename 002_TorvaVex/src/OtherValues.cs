/*
 * Keeps one shared, application-wide set of device values for the battery, control and display,
 * such as serial numbers, versions, voltages, nominal capacity, level number and current, plus a
 * frame number, in static fields reached through static get/set properties. Any code that writes a
 * property changes what every later reader sees, and a value stays until it is overwritten;
 * nothing here resets it. The properties pass values through unchanged, with no checks.
 */
using System;
using System.Windows.Controls;

namespace TorvaVex
{
    partial class OtherValues
    {
        /// <summary>
        /// Serial numbers are raw byte arrays. The setter stores the array reference, not a copy,
        /// so if the caller later changes bytes in that array, BatterySN returns the changed bytes
        /// too.
        /// </summary>
        private static byte[] batterySN;
        private static byte[] controlSN;
        private static byte[] displaySN;
        /// <summary>
        /// Declared without initializers, so until assigned the strings and arrays are null and the
        /// numeric fields are 0; readers need to allow for null.
        /// </summary>
        private static String batteryVersion;
        private static String displayVersion;
        private static String controlVersion;
        private static String frameNr;
        private static String batteryVoltage;
        /// <summary>
        /// Unlike the string values around it, nominal capacity, level number and control current
        /// are numeric; PSPDetail holds values of the same names as strings, so moving them across
        /// needs a conversion by the caller.
        /// </summary>
        private static UInt32 batteryNomiCap;
        private static String displayVoltage;
        private static Byte displayLevelNr;
        private static String controlVoltage;
        private static double controlCurrent;

        public static byte[] BatterySN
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

        public static byte[] ControlSN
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

        public static byte[] DisplaySN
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

        public static string BatteryVersion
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

        public static string DisplayVersion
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

        public static string ControlVersion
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

        public static string FrameNr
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

        public static string BatteryVoltage
        {
            get
            {
                return batteryVoltage;
            }

            set
            {
                batteryVoltage = value;
            }
        }

        public static uint BatteryNomiCap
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

        public static string DisplayVoltage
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

        public static byte DisplayLevelNr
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

        public static string ControlVoltage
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

        public static double ControlCurrent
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
    }
}
