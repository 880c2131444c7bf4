// Stand-in for ServerPlatform's resource strings (Properties.Resources): the status texts as plain
// properties.
namespace ServerPlatform.Properties
{
    public static class Resources
    {
        public static string WRITE_THEBATTERYINFO
        {
            get { return "Writing the battery information..."; }
        }

        public static string WRITE_THEBATTERYINFOSUCC
        {
            get { return "The battery information has been written."; }
        }

        public static string READING_BATTERYINFO
        {
            get { return "Reading the battery information..."; }
        }
    }
}
