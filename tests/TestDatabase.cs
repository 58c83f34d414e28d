/*
 * Each instance builds its own database file from Schema.sql in a random temp folder. It inserts
 * location Hall, device type T1 and device REC-1 linked to it with upload allowed, and keeps a
 * DbHelper whose messages collect in Messages. Setting returns an import setting matching these
 * rows, Scalar runs one command on a new connection, and Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace NortaVio.Tests
{
    /// <summary>
    /// A database file made from Schema.sql in a temporary folder, holding a location and the
    /// device Serial attached to it with upload allowed, and a DbHelper on it that keeps its messages.
    /// </summary>
    sealed class TestDatabase : IDisposable
    {
        public const string Serial = "REC-1";
        /// <summary>
        /// A random folder per instance keeps tests from sharing a database file.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly SqlConnectionStringBuilder connectionString;
        public readonly List<string> Messages = new List<string>();
        public readonly DbHelper Helper;
        public readonly int LocationId;
        public readonly int DeviceId;

        public TestDatabase()
        {
            Directory.CreateDirectory(folder);
            connectionString = new SqlConnectionStringBuilder { DataSource = Path.Combine(folder, "test.db") };
            string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql"));
            // The script is split at lines holding only GO, since each batch has to run as its own
            // command.
            foreach (string batch in Regex.Split(schema, @"^GO\r?$", RegexOptions.Multiline))
            {
                Scalar(batch);
            }
            // CAST ... AS int makes the new id an Int32, so the unboxing cast holds.
            LocationId = (int)Scalar("INSERT INTO Locations (Name) VALUES (@Name);SELECT CAST(scope_identity() AS int)", ("@Name", "Hall"));
            int typeId = (int)Scalar("INSERT INTO DeviceTypes (DeviceTypeIdentifier) VALUES (@Type);SELECT CAST(scope_identity() AS int)", ("@Type", "T1"));
            // The serial fills Name, Identification and SerialNo alike.
            DeviceId = (int)Scalar("INSERT INTO Devices (Name, Identification, Type, SerialNo, DataUploadAllowed) VALUES (@Serial, @Serial, @Type, @Serial, @Allowed);SELECT CAST(scope_identity() AS int)",
                ("@Serial", Serial), ("@Type", typeId), ("@Allowed", true));
            Scalar("INSERT INTO LocationDevices (LocationId, DeviceId) VALUES (@LocationId, @DeviceId)", ("@LocationId", LocationId), ("@DeviceId", DeviceId));
            // Created only once the schema and rows exist, and subscribed right after, so every
            // message of a test is kept.
            Helper = new DbHelper(connectionString);
            Helper.NewMessage += Messages.Add;
        }

        public ImportSetting Setting()
        {
            return new ImportSetting
            {
                DeviceSerialNumber = Serial,
                DeviceType = "T1",
                DeviceTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"),
                RecorderStorageInterval = 60,
                LocationId = LocationId
            };
        }

        public object Scalar(string sql, params (string Name, object Value)[] values)
        {
            using (SqlConnection conn = new SqlConnection(connectionString.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand(sql, conn);
                foreach (var value in values)
                {
                    cmd.Parameters.AddWithValue(value.Name, value.Value);
                }
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        public int Count(string table)
        {
            // COUNT(*) comes back as Int32, which the cast needs; the table name goes into the SQL
            // as given.
            return (int)Scalar("SELECT COUNT(*) FROM " + table);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }
    }
}
