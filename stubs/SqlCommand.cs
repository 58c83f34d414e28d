// Stand-in for SqlCommand, SqlParameter, SqlParameterCollection and SqlDataReader of
// System.Data.SqlClient. SQL Server doesn't run on these machines, so a command runs on the SQLite
// file of its connection through Microsoft.Data.Sqlite. Only the T-SQL forms that DbHelper and
// Schema.sql write are carried over to SQLite: scope_identity(), SELECT TOP n,
// IF NOT EXISTS (query) statement ELSE statement, TRUNCATE TABLE, int IDENTITY(1,1) PRIMARY KEY,
// and CREATE PROCEDURE name AS body, kept in the file's StoredProcedures table for
// CommandType.StoredProcedure.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlParameter
    {
        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        /// <summary>
        /// SQLite keeps each value by its own type, so the SQL Server type isn't needed.
        /// </summary>
        public SqlParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; }
        public object Value { get; set; }
        public bool IsNullable { get; set; }
    }

    public class SqlParameterCollection
    {
        internal readonly List<SqlParameter> Items = new List<SqlParameter>();

        public SqlParameter Add(SqlParameter value)
        {
            Items.Add(value);
            return value;
        }

        public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
        {
            return Add(new SqlParameter(parameterName, sqlDbType));
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            return Add(new SqlParameter(parameterName, value));
        }

        public SqlParameter this[string parameterName] => Items.Find(p => p.ParameterName == parameterName);
    }

    /// <summary>
    /// Holds the rows of the first result set; every statement of the command has run when it is
    /// handed out.
    /// </summary>
    public class SqlDataReader
    {
        readonly List<string> names = new List<string>();
        readonly List<object[]> rows = new List<object[]>();
        int current = -1;

        internal SqlDataReader(SqliteDataReader reader)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                names.Add(reader.GetName(i));
            }
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++)
                {
                    row[i] = ValueOf(reader, i);
                }
                rows.Add(row);
            }
            while (reader.NextResult())
            {
            }
            RecordsAffected = reader.RecordsAffected;
        }

        internal int RecordsAffected { get; }

        internal object FirstValue => rows.Count > 0 ? rows[0][0] : null;

        public bool Read()
        {
            current++;
            return current < rows.Count;
        }

        public object this[string name] => rows[current][names.IndexOf(name)];

        /// <summary>
        /// Gives a value as SQL Server gives it for the column's type: bit as Boolean, datetime and
        /// datetime2 as DateTime, any other integer (int columns, CAST(... AS int), COUNT) as Int32.
        /// </summary>
        static object ValueOf(SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return DBNull.Value;
            }
            switch (reader.GetDataTypeName(i).ToLowerInvariant())
            {
                case "bit":
                    return reader.GetBoolean(i);
                case "datetime":
                case "datetime2":
                    return reader.GetDateTime(i);
            }
            object value = reader.GetValue(i);
            return value is long ? reader.GetInt32(i) : value;
        }
    }

    public class SqlCommand
    {
        readonly string commandText;
        readonly SqlConnection connection;

        public SqlCommand(string commandText, SqlConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
        }

        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();
        public CommandType CommandType { get; set; } = CommandType.Text;
        public int CommandTimeout { get; set; } = 30;

        public int ExecuteNonQuery()
        {
            return ExecuteReader().RecordsAffected;
        }

        /// <summary>
        /// The first column of the first row, or null where there is no row.
        /// </summary>
        public object ExecuteScalar()
        {
            return ExecuteReader().FirstValue;
        }

        public SqlDataReader ExecuteReader()
        {
            string sql = commandText;
            if (CommandType == CommandType.StoredProcedure)
            {
                sql = Run("SELECT Body FROM StoredProcedures WHERE Name = @Name", new SqlParameter("@Name", commandText)).FirstValue as string;
                if (sql == null)
                {
                    throw new InvalidOperationException(String.Format("Stored procedure {0} doesn't exist.", commandText));
                }
            }

            Match procedure = Regex.Match(sql, @"^\s*CREATE PROCEDURE\s+(\w+)\s+AS\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (procedure.Success)
            {
                return Run("CREATE TABLE IF NOT EXISTS StoredProcedures (Name TEXT PRIMARY KEY, Body TEXT NOT NULL); INSERT INTO StoredProcedures (Name, Body) VALUES (@Name, @Body)",
                    new SqlParameter("@Name", procedure.Groups[1].Value), new SqlParameter("@Body", procedure.Groups[2].Value));
            }

            // IF NOT EXISTS (query) statement ELSE statement: the query decides which statement runs.
            Match condition = Regex.Match(sql, @"^\s*IF NOT EXISTS\s*\(", RegexOptions.IgnoreCase);
            if (condition.Success)
            {
                int end = condition.Length;
                for (int depth = 1; depth > 0; end++)
                {
                    depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
                }
                string query = Translate(sql.Substring(condition.Length, end - condition.Length - 1));
                int elseAt = sql.IndexOf(" ELSE ", end, StringComparison.OrdinalIgnoreCase);
                bool exists = (int)Run("SELECT EXISTS (" + query + ")", Parameters.Items.ToArray()).FirstValue == 1;
                sql = exists ? sql.Substring(elseAt + " ELSE ".Length) : sql.Substring(end, elseAt - end);
            }
            return Run(Translate(sql), Parameters.Items.ToArray());
        }

        static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"scope_identity\(\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"TRUNCATE TABLE", "DELETE FROM", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bint IDENTITY\(1,\s*1\) PRIMARY KEY", "INTEGER PRIMARY KEY", RegexOptions.IgnoreCase);
            Match top = Regex.Match(sql, @"^\s*SELECT TOP (\d+)\s", RegexOptions.IgnoreCase);
            if (top.Success)
            {
                sql = "SELECT " + sql.Substring(top.Length).TrimEnd(' ', ';', '\r', '\n') + " LIMIT " + top.Groups[1].Value;
            }
            return sql;
        }

        SqlDataReader Run(string sql, params SqlParameter[] parameters)
        {
            using (SqliteCommand command = connection.Sqlite.CreateCommand())
            {
                command.CommandText = sql;
                command.CommandTimeout = CommandTimeout;
                foreach (SqlParameter parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value);
                }
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    return new SqlDataReader(reader);
                }
            }
        }
    }
}
