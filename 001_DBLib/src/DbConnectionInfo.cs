namespace DBLib
{
    /// <summary>
    /// Everything needed to open a connection to one database.
    /// </summary>
    public class DbConnectionInfo
    {
        public BatteryDbTypes DbType;

        /// <summary>
        /// Server name or address (or file path for a file database).
        /// </summary>
        public string UrlOrPath;

        public string DatabaseName;

        public string User;

        public string Password;

        /// <summary>
        /// Connection string understood by both the MySQL and the SQL Server provider.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return "Data Source=" + UrlOrPath + ";Initial Catalog=" + DatabaseName +
                    ";User ID=" + User + ";Password=" + Password;
            }
        }
    }
}
