namespace TorvaVex.Functions
{
    public static partial class UserManager
    {
        // Texts of the session log and the dashboard's port label.
        public const string YES = "YES";
        public const string SOC = "SOC";
        public const string YES_GENERAL = "YES. No General Fault";
        public const string NS = "N/S";
    }
}
