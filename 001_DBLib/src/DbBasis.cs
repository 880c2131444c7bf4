using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;

namespace DBLib
{
    /// <summary>
    /// One database of the system with the provider that serves its type.
    /// </summary>
    public class DbBasis
    {
        /// <summary>
        /// The database the program works with.
        /// </summary>
        public static DbBasis PrimaryDB;

        /// <summary>
        /// The database data is transferred to.
        /// </summary>
        public static DbBasis SecondaryDB;

        public BaseDbConnection BaseDbConnection;

        private DbBasis(BaseDbConnection baseDbConnection)
        {
            BaseDbConnection = baseDbConnection;
        }

        /// <summary>
        /// Picks the provider by connectionInfo.DbType. No connection is opened here.
        /// </summary>
        public static DbBasis getDbObject(DbConnectionInfo connectionInfo)
        {
            DbProviderFactory factory;
            switch (connectionInfo.DbType)
            {
                case BatteryDbTypes.MySQL:
                    factory = MySqlClientFactory.Instance;
                    break;
                case BatteryDbTypes.MSSQL:
                    factory = SqlClientFactory.Instance;
                    break;
                default:
                    throw new NotSupportedException(connectionInfo.DbType.ToString());
            }
            return new DbBasis(new BaseDbConnection(connectionInfo, factory));
        }

        /// <summary>
        /// A new connection, not opened yet.
        /// </summary>
        public IDbConnection GetDbConnection()
        {
            return BaseDbConnection.GetNewConnection();
        }

        public ZRDataAdapter ZRDataAdapter(string sql, IDbConnection con)
        {
            return new ZRDataAdapter(BaseDbConnection.GetDataAdapter(sql, (DbConnection)con));
        }

        public IDbCommand DbCommand(IDbConnection con)
        {
            return con.CreateCommand();
        }
    }
}
