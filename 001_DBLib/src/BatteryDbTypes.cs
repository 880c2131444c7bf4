namespace DBLib
{
    /// <summary>
    /// The kinds of database a DbConnectionInfo can point at.
    /// </summary>
    public enum BatteryDbTypes
    {
        SQLITE,
        MSSQL,
        /// <summary>
        /// Another name for MSSQL.
        /// </summary>
        SQLServer = MSSQL,
        MySQL
    }
}
