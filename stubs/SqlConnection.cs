// Stand-in for SqlConnection and SqlConnectionStringBuilder of System.Data.SqlClient. SQL Server
// doesn't run on these machines, so a connection opens the SQLite database file that the
// connection string's Data Source names, through Microsoft.Data.Sqlite. Against a real SQL
// Server, the System.Data.SqlClient package takes the place of this folder.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get => TryGetValue("Data Source", out object value) ? (string)value : "";
            set => this["Data Source"] = value;
        }
    }

    public class SqlConnection : IDisposable
    {
        internal readonly SqliteConnection Sqlite;

        public SqlConnection(string connectionString)
        {
            Sqlite = new SqliteConnection(connectionString);
        }

        /// <summary>
        /// Fails, as an unreachable server does, when the file's folder doesn't exist.
        /// </summary>
        public void Open()
        {
            Sqlite.Open();
        }

        public void Close()
        {
            Sqlite.Close();
        }

        public void Dispose()
        {
            Sqlite.Dispose();
        }
    }
}
