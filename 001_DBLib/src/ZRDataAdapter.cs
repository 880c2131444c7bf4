using System.Data;
using System.Data.Common;

namespace DBLib
{
    /// <summary>
    /// Data adapter of DbBasis whose Update runs inside a given transaction.
    /// </summary>
    public class ZRDataAdapter
    {
        private DbDataAdapter Adapter;

        public ZRDataAdapter(DbDataAdapter adapter)
        {
            Adapter = adapter;
        }

        public int Fill(DataTable table)
        {
            return Adapter.Fill(table);
        }

        /// <summary>
        /// Writes the inserted, changed and deleted rows of table.
        /// </summary>
        public int Update(DataTable table, IDbTransaction transaction)
        {
            Adapter.SelectCommand.Transaction = (DbTransaction)transaction;
            return Adapter.Update(table);
        }
    }
}
