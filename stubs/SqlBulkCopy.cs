// Stand-in for SqlBulkCopy of System.Data.SqlClient. SQL Server doesn't run on these machines, so
// WriteToServer inserts the rows into the SQLite file of the connection through
// Microsoft.Data.Sqlite, in one transaction, each column of the DataTable into the destination's
// column at the same position.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public delegate void SqlRowsCopiedEventHandler(object sender, SqlRowsCopiedEventArgs e);

    /// <summary>
    /// Unlike the real SqlRowsCopiedEventArgs, this one has no Abort property, so a handler can't
    /// stop the copy.
    /// </summary>
    public class SqlRowsCopiedEventArgs : EventArgs
    {
        public SqlRowsCopiedEventArgs(long rowsCopied)
        {
            RowsCopied = rowsCopied;
        }

        public long RowsCopied { get; }
    }

    public class SqlBulkCopy : IDisposable
    {
        readonly SqlConnection connection;

        public SqlBulkCopy(SqlConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Raised after each NotifyAfter rows copied.
        /// </summary>
        public event SqlRowsCopiedEventHandler SqlRowsCopied;
        public string DestinationTableName { get; set; }
        /// <summary>
        /// Accepts any value here, while the real property throws ArgumentOutOfRangeException for a
        /// negative one. A value of zero or less simply means SqlRowsCopied is never raised.
        /// </summary>
        public int NotifyAfter { get; set; }

        public void WriteToServer(DataTable table)
        {
            List<string> destinationColumns = new List<string>();
            using (SqliteCommand columns = connection.Sqlite.CreateCommand())
            {
                columns.CommandText = "SELECT name FROM pragma_table_info(@Table) ORDER BY cid";
                columns.Parameters.AddWithValue("@Table", DestinationTableName);
                using (SqliteDataReader reader = columns.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        destinationColumns.Add(reader.GetString(0));
                    }
                }
            }
            int count = table.Columns.Count;
            if (destinationColumns.Count < count)
            {
                throw new InvalidOperationException(String.Format("Table {0} has fewer columns than the data to copy.", DestinationTableName));
            }

            using (SqliteTransaction transaction = connection.Sqlite.BeginTransaction())
            using (SqliteCommand insert = connection.Sqlite.CreateCommand())
            {
                insert.CommandText = String.Format("INSERT INTO \"{0}\" (\"{1}\") VALUES (@p{2})", DestinationTableName,
                    String.Join("\", \"", destinationColumns.Take(count)), String.Join(", @p", Enumerable.Range(0, count)));
                for (int i = 0; i < count; i++)
                {
                    insert.Parameters.AddWithValue("@p" + i, DBNull.Value);
                }
                long copied = 0;
                foreach (DataRow row in table.Rows)
                {
                    for (int i = 0; i < count; i++)
                    {
                        insert.Parameters[i].Value = row[i];
                    }
                    insert.ExecuteNonQuery();
                    copied++;
                    if (NotifyAfter > 0 && copied % NotifyAfter == 0 && SqlRowsCopied != null)
                    {
                        SqlRowsCopied(this, new SqlRowsCopiedEventArgs(copied));
                    }
                }
                transaction.Commit();
            }
        }

        public void Dispose()
        {
        }
    }
}
