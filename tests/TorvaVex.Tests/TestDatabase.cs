using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using DBLib;
using Xunit;

// DbBasis.PrimaryDB and DatabaseConnection.MainDBAccess are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorvaVex.Tests
{
    /// <summary>
    /// A fresh database named torvavex_test_... on the account of the first MainDataBase in
    /// SysConfig.xml, loaded from Schema.sql and made the program's database as
    /// LoginWindow.InitDatabase does (DbBasis.PrimaryDB, DatabaseConnection.MainDBAccess).
    /// Dispose drops it. Use: using (new TestDatabase()) { ... }
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        public readonly string Name = "torvavex_test_" + Guid.NewGuid().ToString("N").Substring(0, 12);

        private readonly DbConnectionInfo info = new DatabaseConnection(0, "MainDataBase").ConnectionInfo;

        public TestDatabase()
        {
            info.DatabaseName = "";
            Run(info, "CREATE DATABASE " + Name);
            info.DatabaseName = Name;
            try
            {
                string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql"));
                Run(info, Regex.Split(schema, @";[ \t]*(?:--.*)?\r?$", RegexOptions.Multiline));
            }
            catch
            {
                Dispose();
                throw;
            }
            DbBasis.PrimaryDB = null;
            DatabaseConnection.MainDBAccess = new VehiclesDBAccess(info, ref DbBasis.PrimaryDB);
        }

        public void Dispose()
        {
            Run(info, "DROP DATABASE " + Name);
        }

        /// <summary>
        /// Runs each statement through its own DbCommand; parts holding only comments are skipped.
        /// </summary>
        private static void Run(DbConnectionInfo info, params string[] statements)
        {
            DbBasis db = DbBasis.getDbObject(info);
            using (IDbConnection connection = db.GetDbConnection())
            {
                connection.Open();
                foreach (string statement in statements)
                {
                    if (Regex.Replace(statement, @"--.*", "").Trim().Length == 0)
                        continue;
                    IDbCommand command = db.DbCommand(connection);
                    command.CommandText = statement;
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
