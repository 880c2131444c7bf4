namespace TorvaVex.Functions
{
    public static class Constant
    {
        /// <summary>
        /// Pack voltage (V) of the 10-cell battery at 0, 20, 40, 60, 80 and 100 % charge. The
        /// dashboard's load level is 1, 2 or 3 from the 60, 80 and 100 % values up.
        /// </summary>
        public static readonly decimal[] BatteryVoltages = { 30.0m, 34.5m, 35.8m, 37.0m, 38.8m, 41.5m };
    }
}
