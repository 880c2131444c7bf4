/*
 * Holds one battery report as plain state: who filed it and when, the battery type and serial
 * number, a yes/no pair of flags for each of eight checks, a free-text complaint, and four images,
 * each paired with an integer ID. Every member is a private field behind a get/set property that
 * stores and returns the value unchanged, with no validation or change notification. The
 * constructor puts every field in a known empty state, so a new instance reads as an unanswered
 * report until callers assign properties.
 */
using System.Windows;
using TorvaVex;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using DBLib;

namespace TorvaVex
{
    class BatteryInfoDetail
    {
        string userName;
        /// <summary>
        /// The report time is kept as text, so any format or parsing is left to whoever sets and
        /// reads it.
        /// </summary>
        string reportTime;
        string batterytype;
        string sn;
        /// <summary>
        /// Each check has two independent flags, a positive one and an NO one. Nothing in this
        /// class forces exactly one of a pair to be set, and both false is the unanswered state the
        /// constructor leaves.
        /// </summary>
        bool QCpass;
        bool NOQCpass;
        bool batterycase;
        bool NObatterycase;
        bool batteryimmersion;
        bool NObatteryimmersion;
        bool lightboard;
        bool NOlightboard;
        bool newBattery;
        bool NOnewBattery;
        bool charge;
        bool NOcharge;
        bool displayOnPower;
        bool NOdisplayOnPower;
        bool displayShowPower;
        bool NOdisplayShowPower;
        string complain;
        /// <summary>
        /// Images are WPF ImageSource objects held by reference, and null means no image has been
        /// attached.
        /// </summary>
        System.Windows.Media.ImageSource chgPortExplanation;
        System.Windows.Media.ImageSource dischgPortExplanation;
        System.Windows.Media.ImageSource LEDlightExplanation;
        System.Windows.Media.ImageSource QClabelExplanation;
        /// <summary>
        /// Each image has an integer ID that is set separately from it, starting at 0. Nothing here
        /// ties an ID to its image, so callers keep the two matched themselves.
        /// </summary>
        int chargePortImageID;
        int dischargePortImageID;
        int LEDlightImageID;
        int QClabelImageID;

        /// <summary>
        /// Strings start as empty rather than null, so readers can use them without null checks.
        /// Flags start false, images null and IDs 0, which are the C# field defaults anyway; the
        /// strings are the only fields whose value differs from what they would hold without this
        /// constructor.
        /// </summary>
        public BatteryInfoDetail()
        {
            userName = "";
            reportTime = "";
            batterytype = "";
            sn = "";
            QCpass = false;
            NOQCpass = false;
            batterycase = false;
            NObatterycase = false;
            batteryimmersion = false;
            NObatteryimmersion = false;
            lightboard = false;
            NOlightboard = false;
            newBattery = false;
            NOnewBattery = false;
            charge = false;
            NOcharge = false;
            displayOnPower = false;
            NOdisplayOnPower = false;
            displayShowPower = false;
            NOdisplayShowPower = false;
            complain = "";
            chgPortExplanation = null;
            chargePortImageID = 0;
            dischgPortExplanation = null;
            dischargePortImageID = 0;
            LEDlightExplanation = null;
            LEDlightImageID = 0;
            QClabelExplanation = null;
            QClabelImageID = 0;
        }

        /// <summary>
        /// Setters store whatever they are given, including null, so a string the constructor made
        /// empty can later become null.
        /// </summary>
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

        public string BatteryType
        {
            get
            {
                return batterytype;
            }

            set
            {
                batterytype = value;
            }
        }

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

        public bool QCPass
        {
            get
            {
                return QCpass;
            }

            set
            {
                QCpass = value;
            }
        }

        /// <summary>
        /// The property NOQCPass wraps the field NOQCpass, and the two names differ only in letter
        /// case. Several pairs below follow the same pattern, so check the spelling when editing.
        /// </summary>
        public bool NOQCPass
        {
            get
            {
                return NOQCpass;
            }

            set
            {
                NOQCpass = value;
            }
        }

        public bool BatteryCase
        {
            get
            {
                return batterycase;
            }

            set
            {
                batterycase = value;
            }
        }

        public bool NOBatteryCase
        {
            get
            {
                return NObatterycase;
            }

            set
            {
                NObatterycase = value;
            }
        }

        public bool BatteryImmersion
        {
            get
            {
                return batteryimmersion;
            }

            set
            {
                batteryimmersion = value;
            }
        }

        public bool NOBatteryImmersion
        {
            get
            {
                return NObatteryimmersion;
            }

            set
            {
                NObatteryimmersion = value;
            }
        }

        public bool LightBoard
        {
            get
            {
                return lightboard;
            }

            set
            {
                lightboard = value;
            }
        }

        public bool NOLightBoard
        {
            get
            {
                return NOlightboard;
            }

            set
            {
                NOlightboard = value;
            }
        }

        public bool NewBattery
        {
            get
            {
                return newBattery;
            }

            set
            {
                newBattery = value;
            }
        }

        public bool NONewBattery
        {
            get
            {
                return NOnewBattery;
            }

            set
            {
                NOnewBattery = value;
            }
        }

        public bool Charge
        {
            get
            {
                return charge;
            }

            set
            {
                charge = value;
            }
        }

        public bool NOCharge
        {
            get
            {
                return NOcharge;
            }

            set
            {
                NOcharge = value;
            }
        }

        public bool DisplayOnPower
        {
            get
            {
                return displayOnPower;
            }

            set
            {
                displayOnPower = value;
            }
        }

        public bool NODisplayOnPower
        {
            get
            {
                return NOdisplayOnPower;
            }

            set
            {
                NOdisplayOnPower = value;
            }
        }

        public bool DisplayShowPower
        {
            get
            {
                return displayShowPower;
            }

            set
            {
                displayShowPower = value;
            }
        }

        public bool NODisplayShowPower
        {
            get
            {
                return NOdisplayShowPower;
            }

            set
            {
                NOdisplayShowPower = value;
            }
        }

        /// <summary>
        /// ChgPortExplanation pairs with ChargePortImageID, and DischgPortExplanation pairs with
        /// DischargePortImageID, even though the names are shortened differently.
        /// </summary>
        public System.Windows.Media.ImageSource ChgPortExplanation
        {
            get
            {
                return chgPortExplanation;
            }

            set
            {
                chgPortExplanation = value;
            }
        }

        public int ChargePortImageID
        {
            get
            {
                return chargePortImageID;
            }

            set
            {
                chargePortImageID = value;
            }
        }

        public System.Windows.Media.ImageSource DischgPortExplanation
        {
            get
            {
                return dischgPortExplanation;
            }

            set
            {
                dischgPortExplanation = value;
            }
        }

        public int DischargePortImageID
        {
            get
            {
                return dischargePortImageID;
            }

            set
            {
                dischargePortImageID = value;
            }
        }

        /// <summary>
        /// The property LEDLightExplanation returns the field LEDlightExplanation, and
        /// LEDLightImageID returns the field LEDlightImageID. C# tells each property apart from its
        /// field only by letter case.
        /// </summary>
        public System.Windows.Media.ImageSource LEDLightExplanation
        {
            get
            {
                return LEDlightExplanation;
            }

            set
            {
                LEDlightExplanation = value;
            }
        }

        public int LEDLightImageID
        {
            get
            {
                return LEDlightImageID;
            }

            set
            {
                LEDlightImageID = value;
            }
        }
    

        /// <summary>
        /// QCLabelExplanation wraps the field QClabelExplanation, and again the two differ only by
        /// letter case.
        /// </summary>
        public System.Windows.Media.ImageSource QCLabelExplanation
        {
            get
            {
                return QClabelExplanation;
            }

            set
            {
                QClabelExplanation = value;
            }
        }

        public int QCLabelImageID
        {
            get
            {
                return QClabelImageID;
            }

            set
            {
                QClabelImageID = value;
            }
        }

        /// <summary>
        /// Complain holds free text. It starts empty, and any string it is given, including null,
        /// is stored as is.
        /// </summary>
        public string Complain
        {
            get
            {
                return complain;
            }

            set
            {
                complain = value;
            }
        }
    }
}
