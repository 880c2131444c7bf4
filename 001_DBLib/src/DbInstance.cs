using System.Data.Common;

namespace DBLib
{
    /// <summary>
    /// The class contains needed parameters for handling a db.
    /// </summary>
    public class DbInstance
    {
        /// <summary>
        /// Stand for a connection to _ONE_ of the dbs in the system, normally the primary one.
        /// </summary>
        public static BaseDbConnection PrimaryDb;

        /// <summary>
        /// Stand for a connection to _ONE_ of the dbs in the system, normally the secondary or fallback one.
        /// </summary>
        public static BaseDbConnection SecondaryDb;

        /// <summary>
        /// Has information of the type of database file used and the provider factory implementing this type of db.
        /// </summary>
        public DbProviderFactory ProviderFactory;

        /// <summary>
        /// Contains connection to the db with the specified provider.
        /// </summary>
        public DbConnection Connecton;

        /// <summary>
        /// Contains all variables needed for making a connection to the local database file, or to an external one.
        /// </summary>
        public DbConnectionInfo ConnectionInfo;

        /// <summary>
        /// Creates an instance of the class DbInstance.
        /// </summary>
        public DbInstance()
        {
        }
    }
}
