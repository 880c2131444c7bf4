// Stand-in for ServerPlatform's Pro: program-wide timing values.
namespace ServerPlatform
{
    public static class Pro
    {
        /// <summary>
        /// Milliseconds to wait after the last write before the device's results are asked for.
        /// </summary>
        public static int WaitingForGetResultTime { get; set; } = 1000;
    }
}
