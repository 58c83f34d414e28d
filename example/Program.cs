/*
 * Builds a fresh database file in the temp folder and runs the measurement and alarm imports once
 * against it, printing what DbHelper reports. Main runs Schema.sql batch by batch and inserts the
 * location, device type and device rows through Execute, each call on its own connection. It then
 * hands the same connection string to DbHelper, whose import setting names the serial and type
 * inserted here.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

namespace NortaVio.Example
{
    /// <summary>
    /// Makes a database from Schema.sql with a location and a recorder attached to it, then imports
    /// a few measurements and two alarms of that recorder through DbHelper.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Runs one batch on its own connection and returns the first column of the first row. An
        /// INSERT followed by SELECT CAST(scope_identity() AS int) therefore gives the new row's
        /// id, and statements without a result give null.
        /// </summary>
        static object Execute(SqlConnectionStringBuilder connStr, string sql, params (string Name, object Value)[] values)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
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

        static void Main()
        {
            string file = Path.Combine(Path.GetTempPath(), "NortaVioExample.db");
            // Removing the file of an earlier run lets the schema script start on an empty
            // database; File.Delete doesn't throw when the file is absent.
            File.Delete(file);
            SqlConnectionStringBuilder connStr = new SqlConnectionStringBuilder { DataSource = file };
            string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql"));
            // GO is a batch separator, not SQL, so the script is cut at each line holding only GO
            // (with an optional carriage return) and each piece runs as its own command.
            foreach (string batch in Regex.Split(schema, @"^GO\r?$", RegexOptions.Multiline))
            {
                Execute(connStr, batch);
            }
            object locationId = Execute(connStr, "INSERT INTO Locations (Name) VALUES (@Name);SELECT CAST(scope_identity() AS int)", ("@Name", "Cold store"));
            object typeId = Execute(connStr, "INSERT INTO DeviceTypes (DeviceTypeIdentifier) VALUES (@Type);SELECT CAST(scope_identity() AS int)", ("@Type", "Logger"));
            // The serial fills Name, Identification and SerialNo alike. DataUploadAllowed is set
            // because the tests expect code 2 from an import into a device without it.
            object deviceId = Execute(connStr, "INSERT INTO Devices (Name, Identification, Type, SerialNo, DataUploadAllowed) VALUES (@Serial, @Serial, @Type, @Serial, @Allowed);SELECT CAST(scope_identity() AS int)",
                ("@Serial", "REC-1"), ("@Type", typeId), ("@Allowed", true));
            Execute(connStr, "INSERT INTO LocationDevices (LocationId, DeviceId) VALUES (@LocationId, @DeviceId)", ("@LocationId", locationId), ("@DeviceId", deviceId));

            DbHelper db = new DbHelper(connStr);
            // Subscribed before TestDbConnect so its success or error message is printed too.
            db.NewMessage += Console.WriteLine;
            db.TestDbConnect();

            ImportSetting setting = new ImportSetting
            {
                DeviceSerialNumber = "REC-1",
                DeviceType = "Logger",
                DeviceTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"),
                RecorderStorageInterval = 60,
                AlarmSettings = new Dictionary<byte, AlarmSetting>
                {
                    [1] = new AlarmSetting { AlarmIdent = "TempHigh", AlarmUnit = "°C", Condition = 1, Limit = 8 },
                    // 255 is the power-fail alarm; DbHelper fills in its setting.
                    [255] = new AlarmSetting()
                }
            };

            DateTime start = new DateTime(2026, 7, 1, 12, 0, 0);
            DataTable measurements = new DataTable();
            measurements.Columns.Add("Time", typeof(DateTime));
            // A caption holds the ident and the unit on separate lines.
            measurements.Columns.Add("Temp", typeof(double)).Caption = "Temp\n°C";
            measurements.Columns.Add("Hum", typeof(double)).Caption = "Hum\n%";
            measurements.Rows.Add(start, 4.5, 61.0);
            measurements.Rows.Add(start.AddMinutes(1), 4.7, 60.5);
            // 8.2 is the first reading above the limit of 8 set for alarm 1, matching the alarm
            // row below that starts at 12:02.
            measurements.Rows.Add(start.AddMinutes(2), 8.2, 60.0);
            Console.WriteLine(String.Format("ImportMeasurementRecorder returned {0}.", db.ImportMeasurementRecorder(setting, measurements)));

            DataTable alarms = new DataTable();
            alarms.Columns.Add("Alarm", typeof(byte));
            alarms.Columns.Add("Start", typeof(DateTime));
            alarms.Columns.Add("End", typeof(DateTime));
            alarms.Columns.Add("EndStatus", typeof(bool));
            alarms.Rows.Add((byte)1, start.AddMinutes(2), start.AddMinutes(9), true);
            alarms.Rows.Add((byte)255, start.AddMinutes(3), start.AddMinutes(4), true);
            Console.WriteLine(String.Format("ImportAlarmRecorder returned {0}.", db.ImportAlarmRecorder(setting, alarms)));
        }
    }
}
