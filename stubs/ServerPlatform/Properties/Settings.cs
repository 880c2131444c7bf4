// Stand-in for ServerPlatform's application settings (Properties.Settings): plain settings with
// their defaults.
namespace ServerPlatform.Properties
{
    public sealed class Settings
    {
        public static Settings Default { get; } = new Settings();

        /// <summary>
        /// Whether the battery's pre-charge port is opened (SetPreChgPort) after its settings are written.
        /// </summary>
        public bool OpenFirsttChg { get; set; } = true;
    }
}
