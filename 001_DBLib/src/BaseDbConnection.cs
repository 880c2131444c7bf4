using System;
using System.Data;
using System.Data.Common;

namespace DBLib
{
    /// <summary>
    /// Connections, adapters and new IDs for one database.
    /// </summary>
    public class BaseDbConnection
    {
        public DbConnectionInfo ConnectionInfo;

        private DbProviderFactory ProviderFactory;

        public BaseDbConnection(DbConnectionInfo connectionInfo, DbProviderFactory providerFactory)
        {
            ConnectionInfo = connectionInfo;
            ProviderFactory = providerFactory;
        }

        /// <summary>
        /// Opens and closes one connection to check the database is reachable; throws on failure.
        /// Returns the server version.
        /// </summary>
        public string ConnectDatabase()
        {
            using (DbConnection connection = GetNewConnection())
            {
                connection.Open();
                return connection.ServerVersion;
            }
        }

        /// <summary>
        /// A new connection, not opened yet.
        /// </summary>
        public DbConnection GetNewConnection()
        {
            DbConnection connection = ProviderFactory.CreateConnection();
            connection.ConnectionString = ConnectionInfo.ConnectionString;
            return connection;
        }

        public DbDataAdapter GetDataAdapter(string sql, DbConnection connection)
        {
            DbCommandBuilder builder;
            return GetDataAdapter(sql, connection, null, out builder);
        }

        public DbDataAdapter GetDataAdapter(string sql, DbConnection connection, out DbCommandBuilder builder)
        {
            return GetDataAdapter(sql, connection, null, out builder);
        }

        public DbDataAdapter GetDataAdapter(string sql, DbConnection connection, DbTransaction transaction)
        {
            DbCommandBuilder builder;
            return GetDataAdapter(sql, connection, transaction, out builder);
        }

        /// <summary>
        /// Every adapter gets a command builder, so its Update writes inserted, changed and
        /// deleted rows of a table filled from a single-table select.
        /// </summary>
        public DbDataAdapter GetDataAdapter(string sql, DbConnection connection, DbTransaction transaction, out DbCommandBuilder builder)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            DbDataAdapter adapter = ProviderFactory.CreateDataAdapter();
            adapter.SelectCommand = command;
            builder = ProviderFactory.CreateCommandBuilder();
            builder.DataAdapter = adapter;
            return adapter;
        }

        public int GetNewId(string table)
        {
            return GetNewIds(table, 1).GetNextID();
        }

        /// <summary>
        /// Takes count IDs for the table from IDGENERATOR, which holds the last ID given out per
        /// table name. The UPDATE comes first and locks the row until the commit, so two callers
        /// never get the same IDs.
        /// </summary>
        public IdContainer GetNewIds(string table, int count)
        {
            using (DbConnection connection = GetNewConnection())
            {
                connection.Open();
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    if (IdCommand("UPDATE IDGENERATOR SET LAST_ID = LAST_ID + @COUNT WHERE TABLE_NAME = @TABLE",
                        connection, transaction, table, count).ExecuteNonQuery() == 0)
                        IdCommand("INSERT INTO IDGENERATOR (TABLE_NAME, LAST_ID) VALUES (@TABLE, @COUNT)",
                            connection, transaction, table, count).ExecuteNonQuery();
                    long lastId = Convert.ToInt64(IdCommand("SELECT LAST_ID FROM IDGENERATOR WHERE TABLE_NAME = @TABLE",
                        connection, transaction, table, count).ExecuteScalar());
                    transaction.Commit();
                    return new IdContainer((int)(lastId - count + 1), count);
                }
            }
        }

        private DbCommand IdCommand(string sql, DbConnection connection, DbTransaction transaction, string table, int count)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = "@TABLE";
            parameter.Value = table;
            command.Parameters.Add(parameter);
            parameter = command.CreateParameter();
            parameter.ParameterName = "@COUNT";
            parameter.Value = count;
            command.Parameters.Add(parameter);
            return command;
        }

        /// <summary>
        /// The languages that have texts in the TRANSLATION table.
        /// </summary>
        public string[] GetAvailableLanguages()
        {
            using (DbConnection connection = GetNewConnection())
            {
                DataTable table = new DataTable();
                GetDataAdapter("SELECT DISTINCT LANGUAGE FROM TRANSLATION", connection).Fill(table);
                string[] languages = new string[table.Rows.Count];
                for (int i = 0; i < languages.Length; i++)
                    languages[i] = table.Rows[i][0].ToString();
                return languages;
            }
        }
    }
}
