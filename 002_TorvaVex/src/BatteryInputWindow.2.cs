namespace TorvaVex
{
    public partial class BatteryInputWindow
    {
        /// <summary>
        /// Keys of the saved form: the input control names minus their three-character prefix,
        /// plus the four photo paths. The order is the order in which loading applies them, so
        /// Declaim, whose Checked handler validates the form, comes last.
        /// </summary>
        public enum ParametersSettings
        {
            BatteryModel,
            BatterySN,
            QCY,
            QCN,
            CasingY,
            CasingN,
            WaterY,
            WaterN,
            LEDY,
            LEDN,
            BatteryY,
            BatteryN,
            ChargeY,
            ChargeN,
            DisplayOnPowerY,
            DisplayOnPowerN,
            DisplayShowPowerY,
            DisplayShowPowerN,
            Complain,
            imgChgPortPath,
            imgDischgPortPath,
            imgLEDLightPath,
            imgQCLabelPath,
            Declaim
        }
    }
}
