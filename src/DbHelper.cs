/*
 * Imports recorder measurements and alarm events into a SQL Server database, and keeps the device,
 * location and result-type lookup rows in step with what the import needs. Each public import
 * first checks its input and connectivity, then resolves the device (creating it if absent) and
 * its active upload location. It then reshapes the recorder DataTable into a staging table whose
 * column order matches the server table. A Truncate stored procedure empties the staging table,
 * SqlBulkCopy fills it, and a Merge stored procedure folds it into the permanent tables, while
 * last-value tables are upserted row by row. Every helper opens and disposes its own connection
 * from the shared connection string builder, and most progress and error text goes out through the
 * NewMessage event rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace NortaVio
{
    /// <summary>
    /// Holds no open connection: its only state is the connection string builder and two events, so
    /// one instance can serve many imports, with each helper opening a fresh pooled connection.
    /// </summary>
    public class DbHelper
    {
        /// <summary>
        /// Raised by InfoMessage with status and error text; the import methods report most
        /// failures here and return a code instead of throwing.
        /// </summary>
        public event InfoMessageHandler NewMessage;
        /// <summary>
        /// Handed to SqlBulkCopy.SqlRowsCopied in BulkInsertInDb, so subscribers get a progress
        /// callback every notifyAfter rows during a bulk copy (5000 in every call here).
        /// </summary>
        public event SqlRowsCopiedEventHandler DbRowsInserted;

		/// <summary>
		/// Status codes written to the alarm Status columns. Implicit numbering makes AlarmOn 1,
		/// AlarmPowerFail 2 and AlarmPowerOn 3. Alarm number 255 maps to the power pair and every
		/// other number to AlarmOn/AlarmOff.
		/// </summary>
		enum AlarmValueStatus : byte
		{
			AlarmOff = 0,
			AlarmOn,
			AlarmPowerFail,
			AlarmPowerOn,
			AlarmUnknown = 99
		}
        /// <summary>
        /// An alarm setting bound to the database: it copies the recorder setting fields and adds
        /// the device, location and result-type ids plus the recorder alarm number, so alarm rows
        /// can be built later without further lookups.
        /// </summary>
        class LocationAlarmSetting : AlarmSetting
        {
            int deviceId;
            int locationId;
            int resultTypeId;
            byte num;

            /// <summary>
            /// Copies only the five setting fields listed; DeviceId, LocationId, ResultTypeId and
            /// Num stay zero until TransformAlarmSettings assigns them.
            /// </summary>
            public LocationAlarmSetting(AlarmSetting alarmSetting)
            {
                this.AlarmIdent = alarmSetting.AlarmIdent;
                this.AlarmUnit = alarmSetting.AlarmUnit;
                this.Condition = alarmSetting.Condition;
                this.Limit = alarmSetting.Limit;
                this.ThermalFunction = alarmSetting.ThermalFunction;
            }

            public int DeviceId
            {
                get { return deviceId; }
                set { deviceId = value; }
            }
            public int LocationId
            {
                get { return locationId; }
                set { locationId = value; }
            }
            public int ResultTypeId
            {
                get { return resultTypeId; }
                set { resultTypeId = value; }
            }
            /// <summary>
            /// The recorder alarm number, equal to the settings dictionary key; 255 is the power
            /// alarm and is written out as 0 in Num columns.
            /// </summary>
            public byte Num
            {
                get { return num; }
                set { num = value; }
            }
        }

        /// <summary>
        /// The null check keeps a call with no subscriber from throwing; in that case the message
        /// is simply dropped.
        /// </summary>
        private void InfoMessage(string message)
        {
            if (NewMessage != null)
            {
                NewMessage(message);
            }
        }

        /// <summary>
        /// The only instance state besides the events; every helper builds a new SqlConnection from
        /// it, so no connection outlives a single call.
        /// </summary>
        SqlConnectionStringBuilder connStr;

        public DbHelper(SqlConnectionStringBuilder ConnectionString)
        {
            this.connStr = ConnectionString;
        }

        /// <summary>
        /// Opens a connection only to report reachability: true when Open succeeds, otherwise the
        /// exception text goes to NewMessage and the result is false.
        /// </summary>
        public bool TestDbConnect()
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                try
                {
                    conn.Open();
                    InfoMessage("Successfully connected to database.");
                    return true;
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error connecting to database: {0}.", ex.Message));
                    return false;
                }
                finally
                {
                    if (conn != null)
                        conn.Close();
                }
            }
        }

        /// <summary>
        /// The same probe as TestDbConnect, used by the imports as a precheck so that an
        /// unreachable server yields return code 1 before any lookup; the probe connection is
        /// closed on leaving the using block.
        /// </summary>
        private bool DbConnect()
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                try
                {
                    conn.Open();
                    InfoMessage("Successfully connected to database.");
                    return true;
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error connecting to database: {0}.", ex.Message));
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns 0 on success, 1 when the database is unreachable, 2 when the device has no
        /// active upload-enabled location, 4 when DeviceTimeZone is null, and 3 for empty input or
        /// any lookup, transform, insert or merge failure. The checks run in that order, so empty
        /// data returns 3 even when the time zone is also missing.
        /// </summary>
        public byte ImportMeasurementRecorder(ImportSetting importSettings, DataTable miqendata)
        {
            if (miqendata.Rows.Count == 0)
            {
                InfoMessage("Empty import.");
                return 3;
            }

            if (importSettings.DeviceTimeZone == null)
            {
                InfoMessage("Timezone not defined.");
                return 4;
            }

            // Connectivity is checked before any lookup because GetDeviceId can already insert
            // rows; each later helper opens its own connection.
            bool isConnected = DbConnect();
            if (!isConnected)
            {
                InfoMessage("Error connecting to database.");
                return 1;
            }

            try
            {
                //DEVICE
                int? deviceId = GetDeviceId(importSettings.DeviceSerialNumber, importSettings.DeviceType);
                // A null id means both the lookup and the automatic creation failed; the helper
                // chain has already sent its own error text.
                if (!deviceId.HasValue)
                {
                    return 3;
                }

                InfoMessage(String.Format("Device {0} found, Id {1}.", importSettings.DeviceSerialNumber, deviceId));

                //LOCATION
                int? locationId = GetUploadLocationId(deviceId.Value);
                // A location comes back only for a device with an open LocationDevices link and
                // DataUploadAllowed set, so this separate code tells the caller the link must be
                // set up first.
                if (!locationId.HasValue)
                {
                    InfoMessage("Please attach device to location and enable data upload.");
                    return 2;
                }

                InfoMessage(String.Format("Device attached to location {0}, ready to upload.", locationId));

                // The transform also writes to the database: it may create idents, units, result
                // types and point results, and it upserts LastResults for each column. Those
                // writes stay in place even when the bulk insert or merge below fails.
                DataTable resultsImport = TransformMeasurementData(locationId.Value, importSettings, miqendata);
                int resultRowCount = resultsImport.Rows.Count;
                // Zero rows covers both all-null data and value columns that never resolved to a
                // point result; both are reported as a transform error.
                if (resultRowCount > 0)
                {
                    InfoMessage(String.Format("Ready to insert {0} measurements.", resultRowCount));

                    // BulkInsertInDb empties the staging table before copying, so only this
                    // import's rows reach the merge.
                    bool isInserted = BulkInsertInDb("ResultsImport", resultsImport, 5000);

                    if (isInserted)
                    {
                        // The MergeResults procedure moves the staged rows into the permanent
                        // tables; the import reports 0 only after it succeeds.
                        bool isMerged = MergeImportTable("MergeResults");
                        if (isMerged)
                        {
                            return 0;
                        }
                        else
                        {
                            return 3;
                        }
                    }
                    else
                    {
                        return 3;
                    }
                }
                else
                {
                    InfoMessage("Data transform error.");
                    return 3;
                }
            }
            catch (Exception ex)
            {
                // Message and inner exception are concatenated directly; when InnerException is
                // null, only the message remains.
                InfoMessage(ex.Message + ex.InnerException);
                return 3;
            }
        }

        /// <summary>
        /// Uses the same checks and return codes as ImportMeasurementRecorder, applied to alarm
        /// events. alarmData needs an Alarm column of type byte, an EndStatus column of type bool
        /// and Start/End columns of type DateTime, because the transforms read them with
        /// Field&lt;T&gt;.
        /// </summary>
        public byte ImportAlarmRecorder(ImportSetting importSettings, DataTable alarmData)
        {
            if (alarmData.Rows.Count == 0)
            {
                InfoMessage("Empty import.");
                return 3;
            }

            if (importSettings.DeviceTimeZone == null)
            {
                InfoMessage("Timezone not defined.");
                return 4;
            }

            bool isConnected = DbConnect();
            if (!isConnected)
            {
                InfoMessage("Error connecting to database.");
                return 1;
            }

            try
            {
                //DEVICE
                int? deviceId = GetDeviceId(importSettings.DeviceSerialNumber, importSettings.DeviceType);
                // Unlike the measurement import, this path also raises its own message for a
                // missing device.
                if (!deviceId.HasValue)
                {
                    InfoMessage("Device can't be found.");
                    return 3;
                }

                InfoMessage(String.Format("Device {0} found, Id {1}.", importSettings.DeviceSerialNumber, deviceId));

                //LOCATION
                int? locationId = GetUploadLocationId(deviceId.Value);
                if (!locationId.HasValue)
                {
                    InfoMessage("Please attach device to location and enable data upload.");
                    return 2;
                }

                InfoMessage(String.Format("Device attached to location {0}, ready to upload.", locationId));

                //ALARM SETTINGS
                Dictionary<byte, LocationAlarmSetting> locationAlarmSettings = TransformAlarmSettings(deviceId.Value, locationId.Value, importSettings.AlarmSettings);
                // TransformAlarmSettings leaves out any setting it cannot resolve, so a smaller
                // dictionary means at least one failure. Every setting must map before any data is
                // staged.
                if (locationAlarmSettings.Count != importSettings.AlarmSettings.Count)
                {
                    InfoMessage("Alarm settings tranform error.");
                    return 3;
                }

                //ALARM DATA
                DataTable alarmsImport = TransformAlarmData(locationAlarmSettings, alarmData, importSettings.DeviceTimeZone);
                // Rows without a matching setting or without EndStatus are skipped with a message;
                // only a completely empty result stops the import.
                if (alarmsImport.Rows.Count <= 0)
                {
                    InfoMessage("Data transform error.");
                    return 3;
                }
                // Halves the row count because a finished alarm yields a start and an end row;
                // with integer division, 7 staged rows are reported as 3 alarms.
                InfoMessage(String.Format("Ready to insert {0} alarms.", (alarmsImport.Rows.Count / 2)));

                bool isInserted = BulkInsertInDb("AlarmsImport", alarmsImport, 5000);
                if (!isInserted)
                {
                    return 3;
                }

                // The MergeAlarms procedure folds the staged alarms into the permanent data, and
                // the last-alarm rows are written only after it succeeds.
                bool isMerged = MergeImportTable("MergeAlarms");
                if (!isMerged)
                {
                    return 3;
                }

                //LAST ALARM DATA                
                Dictionary<LocationAlarmSetting, DataRow> lastAlarmsImport = TransformLastAlarmsData(locationAlarmSettings, alarmData);
                // Errors while executing the upserts in InsertLastAlarms are only sent as messages
                // and leave the return code at 0.
                if (lastAlarmsImport.Count > 0)
                {
                    InsertLastAlarms(lastAlarmsImport, importSettings.DeviceTimeZone);
                }
            }
            catch (Exception ex)
            {
                InfoMessage(ex.Message + ex.InnerException);
                return 3;
            }

            return 0;
        }

        /// <summary>
        /// Runs the same checks, device and location lookups and setting resolution as
        /// ImportAlarmRecorder but stages no data. Its effect is the lookup rows created along the
        /// way: device, device type, idents, units, result types and group memberships. Returns 0
        /// only if every setting resolved.
        /// </summary>
        public byte ImportAlarmSettings(ImportSetting importSettings)
        {
            // Empty settings return 3 before the time-zone check is reached.
            if (importSettings.AlarmSettings.Count == 0)
            {
                InfoMessage("Empty import.");
                return 3;
            }

            if (importSettings.DeviceTimeZone == null)
            {
                InfoMessage("Timezone not defined.");
                return 4;
            }

            bool isConnected = DbConnect();
            if (!isConnected)
            {
                InfoMessage("Error connecting to database.");
                return 1;
            }

            try
            {
                //DEVICE
                int? deviceId = GetDeviceId(importSettings.DeviceSerialNumber, importSettings.DeviceType);
                if (!deviceId.HasValue)
                {
                    InfoMessage("Device can't be found.");
                    return 3;
                }

                InfoMessage(String.Format("Device {0} found, Id {1}.", importSettings.DeviceSerialNumber, deviceId));

                //LOCATION
                int? locationId = GetUploadLocationId(deviceId.Value);
                if (!locationId.HasValue)
                {
                    InfoMessage("Please attach device to location and enable data upload.");
                    return 2;
                }

                InfoMessage(String.Format("Device attached to location {0}, ready to upload.", locationId));

                //ALARM SETTINGS
                Dictionary<byte, LocationAlarmSetting> locationAlarmSettings = TransformAlarmSettings(deviceId.Value, locationId.Value, importSettings.AlarmSettings);
                if (locationAlarmSettings.Count != importSettings.AlarmSettings.Count)
                {
                    InfoMessage("Alarm settings tranform error.");
                    return 3;
                }
                InfoMessage("Ready to insert alarms.");                
            }
            catch (Exception ex)
            {
                InfoMessage(ex.Message + ex.InnerException);
                return 3;
            }

            return 0;
        }

        /// <summary>
        /// Boolean variant that takes the location id straight from importSettings.LocationId
        /// instead of resolving a device, so no device rows are created and the upload-allowed flag
        /// is not consulted. Returns true only when the transform, bulk insert and merge all
        /// succeed. Its own exceptions go only to Debug output, though the helpers it calls still
        /// raise NewMessage.
        /// </summary>
        public bool ImportMeasurements(ImportSetting importSettings, DataTable importData)
        {
            bool isOk = false;
            if (importData.Rows.Count == 0) return isOk;
            if (importSettings.DeviceTimeZone == null) return isOk;
            if (!DbConnect()) return isOk;

            int locId = importSettings.LocationId;

            try
            {
                // Only confirms that the location row exists; SQL errors also yield null there, so
                // the import ends with false without a message.
                int? uploadLocId = GetUploadLocationById(locId);
                if (!uploadLocId.HasValue) return isOk;

                DataTable resultsImport = TransformMeasurementData(uploadLocId.Value, importSettings, importData);
                int resultRowCount = resultsImport.Rows.Count;
                if (resultRowCount > 0)
                {
                    bool isInserted = BulkInsertInDb("ResultsImport", resultsImport, 5000);
                    if (isInserted)
                    {
                        bool isMerged = MergeImportTable("MergeResults");
                        if (isMerged)
                        {
                            isOk = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                return isOk;
            }
            return isOk;
        }

        /// <summary>
        /// Matches on Identification only; devType matters only when the device is missing and has
        /// to be created. ExecuteScalar gives null when no row matches, and the nullable cast turns
        /// that into a miss.
        /// </summary>
        private int? GetDeviceId(string serialNo, string devType)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT Id FROM Devices WHERE Identification = @SerialNumber", conn);
                cmd.Parameters.Add(new SqlParameter("@SerialNumber", serialNo));
                try
                {
                    conn.Open();
                    int? result = (int?)cmd.ExecuteScalar();
                    if (!result.HasValue)
                    {
                        InfoMessage("No device found. Creating new.");
                        // The creation result replaces the miss; null passes through if the type
                        // lookup or the insert failed.
                        result = CreateNewDevice(serialNo, devType);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    InfoMessage(ex.Message);
                    return null;
                }
            }
        }
        /// <summary>
        /// Resolves or creates the device type first, and no insert is attempted without a type id.
        /// The single identification string fills Name, Identification and SerialNo.
        /// </summary>
        private int? CreateNewDevice(string identification, string dtype)
        {
            int? devtype = GetDeviceTypeId(dtype);
            if (devtype.HasValue)
            {
                using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
                {
                    // scope_identity returns the identity generated by this INSERT in the same
                    // batch; the SQL cast to int lets the (int?) unboxing below succeed, because
                    // scope_identity itself returns a decimal value. The other insert helpers use
                    // the same pattern.
                    SqlCommand cmd = new SqlCommand("INSERT INTO Devices (Name, Identification, Type, SerialNo) VALUES (@Name, @Ident, @Type, @Serial);SELECT CAST(scope_identity() AS int)", conn);
                    cmd.Parameters.AddWithValue("@Name", identification);
                    cmd.Parameters.AddWithValue("@Ident", identification);
                    cmd.Parameters.AddWithValue("@Serial", identification);
                    cmd.Parameters.Add("@Type", SqlDbType.Int);
                    cmd.Parameters["@Type"].Value = devtype;
                    try
                    {
                        conn.Open();
                        int? result = (int?)cmd.ExecuteScalar();
                        InfoMessage(String.Format("New device {0}, Id {1} created!", identification, result));
                        return result;
                    }
                    catch (Exception exc)
                    {
                        InfoMessage(String.Format("Error creating device: {0}.", exc.Message));
                        return null;
                    }
                }
            }
            InfoMessage("Error creating new device. Device type not found.");
            return null;
        }
        /// <summary>
        /// Looks the type up by identifier and inserts it on a miss, so an unknown type string
        /// blocks device creation only if that insert fails.
        /// </summary>
        private int? GetDeviceTypeId(string devtype)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT DeviceTypeId FROM DeviceTypes WHERE DeviceTypeIdentifier = @Type", conn);
                cmd.Parameters.Add(new SqlParameter("@Type", devtype));
                try
                {
                    conn.Open();
                    int? result = (int?)cmd.ExecuteScalar();
                    if (!result.HasValue)
                    {
                        result = InsertDeviceType(devtype);
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    InfoMessage(ex.Message);
                    return null;
                }
            }
        }
        private int? InsertDeviceType(string devtype)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                // New types get their identifier as the description and IsDefault false.
                SqlCommand cmd = new SqlCommand("INSERT INTO DeviceTypes (DeviceTypeIdentifier, DeviceTypeDescription, IsDefault) VALUES (@Identifier, @Description, @Default);SELECT CAST(scope_identity() AS int)", conn);
                cmd.Parameters.AddWithValue("@Identifier", devtype);
                cmd.Parameters.AddWithValue("@Description", devtype);
                cmd.Parameters.Add(new SqlParameter("@Default", SqlDbType.Bit));
                cmd.Parameters["@Default"].Value = false;
                try
                {
                    conn.Open();
                    return (int?)cmd.ExecuteScalar();
                }
                catch (Exception exc)
                {
                    InfoMessage(String.Format("Error inserting device type: {0}", exc.InnerException));
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the location of the device's current assignment: ValidTo IS NULL selects the
        /// open link, and the join requires DataUploadAllowed = 1. With several open links
        /// ExecuteScalar returns the first row's value, and with none it returns null.
        /// </summary>
        private int? GetUploadLocationId(int DeviceDbId)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT LocationId FROM LocationDevices AS LD JOIN Devices AS D ON D.Id = LD.DeviceId WHERE LD.DeviceId = @DevId AND LD.ValidTo IS NULL AND D.DataUploadAllowed = @UploadAllowed", conn);
                cmd.Parameters.Add("@DevId", SqlDbType.Int);
                cmd.Parameters["@DevId"].Value = DeviceDbId;
                cmd.Parameters.Add("@UploadAllowed", SqlDbType.Bit);
                cmd.Parameters["@UploadAllowed"].Value = true;
                try
                {
                    conn.Open();
                    return (int?)cmd.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    InfoMessage(ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Existence check for a location id that returns the same id or null; the bare catch keeps
        /// SQL errors away from NewMessage.
        /// </summary>
        private int? GetUploadLocationById(int LocationId)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT Id FROM Locations WHERE Id = @LocId", conn);
                cmd.Parameters.Add("@LocId", SqlDbType.Int);
                cmd.Parameters["@LocId"].Value = LocationId;
                try
                {
                    conn.Open();
                    return (int?)cmd.ExecuteScalar();
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Empties the staging table through its Truncate procedure, then streams the DataTable
        /// into it. With no column mappings SqlBulkCopy maps by ordinal, so the DataTable's column
        /// order must match the destination table. Returns false if either step fails.
        /// </summary>
        private bool BulkInsertInDb(string destinationTableName, DataTable miqendata, int notifyAfter)
        {
            // Truncating first keeps rows from an earlier import out of the next merge; for
            // example, "ResultsImport" calls the procedure TruncateResultsImport.
            if (TruncateImportTable(destinationTableName))
            {
                using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
                {
                    try
                    {
                        conn.Open();
                        using (var bulkCopy = new SqlBulkCopy(conn))
                        {
                            bulkCopy.DestinationTableName = destinationTableName;
                            // Subscribers are attached to this one copy only; adding a null
                            // delegate is allowed when DbRowsInserted has no handlers.
                            bulkCopy.SqlRowsCopied += DbRowsInserted;
                            bulkCopy.NotifyAfter = notifyAfter;
                            Stopwatch timer = new Stopwatch();
                            timer.Start();
                            bulkCopy.WriteToServer(miqendata);
                            timer.Stop();

                            // The timer covers only WriteToServer, and the count is the
                            // DataTable's row count, not a figure returned by the server.
                            InfoMessage(String.Format("Bulk inserted {0} records into database in {1}.", miqendata.Rows.Count, timer.Elapsed));

                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        InfoMessage(String.Format("Error bulk inserting into database: {0}", ex.Message));
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs a merge stored procedure and relays each result row as text. The procedure's result
        /// must contain MergeAction and ActionCount columns, or the reader indexer throws and false
        /// is returned.
        /// </summary>
        private bool MergeImportTable(string storedProcName)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {

                SqlCommand cmd = new SqlCommand(storedProcName, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                // Zero removes the command timeout, so a long merge waits indefinitely instead of
                // failing after the default 30 seconds.
                cmd.CommandTimeout = 0;

                try
                {
                    Stopwatch timer = new Stopwatch();
                    timer.Start();

                    conn.Open();

                    SqlDataReader sdr = cmd.ExecuteReader();

                    // Stopped as soon as ExecuteReader returns, so the reported time leaves out
                    // reading the summary rows.
                    timer.Stop();

                    // For example, a result row with MergeAction INSERT and ActionCount 120
                    // becomes the message "INSERT 120 rows.".
                    while (sdr.Read())
                    {
                        InfoMessage(sdr["MergeAction"] + " " + sdr["ActionCount"] + " rows.");
                    }

                    InfoMessage(String.Format("Finished merging import table in {0}.", timer.Elapsed));
                    return true;
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error merging import: {0} {1}", ex.Message, ex.InnerException));
                    return false;
                }
            }
        }

        /// <summary>
        /// The procedure name is the table name prefixed with "Truncate", so each staging table
        /// needs a matching procedure on the server.
        /// </summary>
        private bool TruncateImportTable(string tableName)
        {
            string storedProcName = "Truncate" + tableName;
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand(storedProcName, conn);
                cmd.CommandType = CommandType.StoredProcedure;

                try
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    InfoMessage(String.Format("Successfully truncated table {0}.", tableName));
                    return true;
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error truncating table {0}: {1} {2}", tableName, ex.Message, ex.InnerException));
                    return false;
                }
            }
        }

        /// <summary>
        /// Converts a wide recorder table, with timestamps in column 0 and one value column per
        /// measured quantity, into the long ResultsImport layout of Id, Timestamp, Value and
        /// Status. For each value column it parses the caption, resolves or creates the ident,
        /// unit, result type and point result, and upserts the latest value into LastResults. It
        /// then appends one row per non-null value. Columns that fail to resolve are skipped, so
        /// the result can be partial or empty.
        /// </summary>
        private DataTable TransformMeasurementData(int locId, ImportSetting importSettings, DataTable miqenData)
        {
            DataView dvImportResults = new DataView(miqenData);
            // The timestamp column is found by position, not by name.
            string timeStampColumnName = miqenData.Columns[0].ColumnName;
            if (timeStampColumnName == null)
            {
                InfoMessage("Data transform error, can't find Timestamp column name.");
                return new DataTable();
            }

            // This column order must match the ResultsImport table because BulkInsertInDb maps
            // columns by ordinal.
            DataTable dt = new DataTable("ResultsTable");
            DataColumn idColumn = new DataColumn("Id", System.Type.GetType("System.Int32"));
            dt.Columns.Add(idColumn);
            DataColumn tsColumn = new DataColumn("Timestamp", System.Type.GetType("System.DateTime"));
            dt.Columns.Add(tsColumn);
            DataColumn resColumn = new DataColumn("Value", System.Type.GetType("System.Double"));
            dt.Columns.Add(resColumn);
            DataColumn statusColumn = new DataColumn("Status", System.Type.GetType("System.Int32"));
            dt.Columns.Add(statusColumn);

            // Skip the timestamp column (c.Ordinal > 0) and keep the first column of each caption
            var resultColumns = miqenData.Columns.Cast<DataColumn>().Where(c => c.Ordinal > 0).GroupBy(c => c.Caption).Select(g => g.First().Ordinal);
            foreach (var resultColumn in resultColumns)
            {
                System.Data.DataColumn currentColumn = miqenData.Columns[resultColumn];
                InfoMessage(String.Format("Column datatype: {0}", currentColumn.DataType.ToString()));
                InfoMessage(String.Format("Column {0} Name:{1} Caption:{2}", currentColumn.Ordinal,
                    currentColumn.ColumnName, currentColumn.Caption));

                // Caption lines give the ident name, the unit name and an optional integer
                // operation; "Temp\n°C\n2" gives ident Temp, unit °C and operation 2. Captions
                // need at least two lines, because identUnit[1] is read unconditionally.
                string[] identUnit = Regex.Split(currentColumn.Caption, "\n");

                int rtOperation = 0;
                // A missing or non-numeric third line leaves rtOperation at 0, since TryParse
                // writes 0 when it fails.
                if (identUnit.Length > 2 && identUnit[2] != null)
                {
                    int.TryParse(identUnit[2], out rtOperation);
                }

                string identName = identUnit[0];
                InfoMessage(identName);
                // Missing idents and units are inserted on the fly, and the operation is stored as
                // a new ident's ViewTypeId.
                int? identId = GetIdentId(identName, rtOperation);
                InfoMessage("IdentId: " + identId);
                string unitName = identUnit[1];
                InfoMessage(unitName);
                int? unitId = GetUnitId(unitName);
                InfoMessage("UnitId: " + unitId);

                if (identId.HasValue && unitId.HasValue)
                {
                    // The operation is used only if the result type has to be created; an existing
                    // ident/unit pair is reused whatever its operation.
                    int? rtId = GetResultTypeId(identId.Value, unitId.Value, rtOperation);
                    InfoMessage("RTId: " + rtId);
                    if (rtId.HasValue)
                    {
                        // Point results are keyed by location, result type and recorder storage
                        // interval, so the same quantity recorded at another interval gets its own
                        // point result.
                        int? prId = GetPointResultId(locId, rtId.Value, importSettings.RecorderStorageInterval);
                        if (prId.HasValue)
                        {
                            InfoMessage("PRId: " + prId);

                            string[] columns = { timeStampColumnName, currentColumn.ColumnName };
                            // Projects the timestamp and this one value column into a two-column
                            // table for the two passes below.
                            DataTable dtCCR = dvImportResults.ToTable("CurrentColumnResults", false, columns);

                            // Field<Double?> requires the value column to hold doubles; a column
                            // of another type makes the unboxing throw.
                            var dcValues = dtCCR.AsEnumerable()
                                .Where(t => t.Field<Double?>(currentColumn.ColumnName) != null);

                            // Picks the latest non-null value by timestamp, whatever the row
                            // order; values at 10:00 and 10:10 give the 10:10 one.
                            var dcLastValue = dcValues
                                .OrderByDescending((t => t.Field<DateTime>(timeStampColumnName)))
                                .FirstOrDefault();
                            // write last value for Point
                            if (dcLastValue != null)
                            {
                                // LastResults is written here, before the staged rows are
                                // inserted, with its timestamp converted to UTC like the staged
                                // rows.
                                InsertLastResult(prId.Value,
                                    TimeZoneInfo.ConvertTimeToUtc(dcLastValue.Field<DateTime>(timeStampColumnName), importSettings.DeviceTimeZone),
                                    dcLastValue.Field<Double>(currentColumn.ColumnName));
                            }

                            foreach (DataRow dr in dtCCR.Rows)
                            {
                                var val = dr[currentColumn.ColumnName];

                                // Null readings are dropped, so the staging table holds only
                                // actual measurements.
                                if (val != System.DBNull.Value)
                                {
                                    DataRow r = dt.NewRow();

                                    // Every row of one column carries the same point result id.
                                    r["Id"] = prId;
                                    // ConvertTimeToUtc reads the recorder time as local to
                                    // DeviceTimeZone, so 12:00 in a UTC+2 zone becomes 10:00 UTC.
                                    // A DateTime whose Kind contradicts the zone makes it throw.
                                    r["Timestamp"] = TimeZoneInfo.ConvertTimeToUtc(dr.Field<DateTime>(timeStampColumnName), importSettings.DeviceTimeZone);
                                    r["Value"] = val;
                                    r["Status"] = 0;

                                    dt.Rows.Add(r);
                                }
                            }
                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Maps each recorder alarm setting, keyed by alarm number, to a LocationAlarmSetting whose
        /// result type is resolved from its ident and unit names. Settings that fail to resolve are
        /// left out, which callers detect by comparing counts.
        /// </summary>
        private Dictionary<byte, LocationAlarmSetting> TransformAlarmSettings(int devId, int locId, Dictionary<byte, AlarmSetting> alarmSettings)
        {
            Dictionary<byte, LocationAlarmSetting> locationAlarmSettings = new Dictionary<byte, LocationAlarmSetting>();
            foreach (var alarmSetting in alarmSettings)
            {
                // For alarm 255, fixed PowerOff / STAT_ALM values and zero thresholds replace the
                // setting before lookup. The assignments change the setting object held in the
                // caller's dictionary, so the caller sees them too.
                if (alarmSetting.Key == 255)
                {
                    alarmSetting.Value.AlarmIdent = "PowerOff";
                    alarmSetting.Value.AlarmUnit = "STAT_ALM";
                    alarmSetting.Value.ThermalFunction = 0;
					alarmSetting.Value.Condition = 0;
                    alarmSetting.Value.Limit = 0;
                }
                // Called without an operation, so idents and result types created for alarms get 0
                // there.
                int? identId = GetIdentId(alarmSetting.Value.AlarmIdent);
                InfoMessage("IdentId: " + identId);
                int? unitId = GetUnitId(alarmSetting.Value.AlarmUnit);
                InfoMessage("UnitId: " + unitId);

                if (identId.HasValue && unitId.HasValue)
                {
                    int? rtId = GetResultTypeId(identId.Value, unitId.Value);
                    InfoMessage("RTId: " + rtId);

                    if (rtId.HasValue)
                    {
                        LocationAlarmSetting las = new LocationAlarmSetting(alarmSetting.Value);
                        las.DeviceId = devId;
                        las.LocationId = locId;
                        las.ResultTypeId = rtId.Value;
                        las.Num = alarmSetting.Key;
                        // Keyed by the original alarm number, so the result lines up one-to-one
                        // with the input dictionary.
                        locationAlarmSettings.Add(alarmSetting.Key, las);
                    }
                }
            }
            return locationAlarmSettings;
        }

        /// <summary>
        /// Turns recorder alarm events into AlarmsImport rows. A finished event (EndStatus true)
        /// gives a start row when Start is present, plus an end row; an active event gives only a
        /// start row. Rows lacking an Alarm number, a matching setting or EndStatus are skipped
        /// with a message.
        /// </summary>
        private DataTable TransformAlarmData(Dictionary<byte, LocationAlarmSetting> laSettings, DataTable miqenData, TimeZoneInfo timeZone)
        {
            // The column order must match AlarmsImport for the ordinal bulk copy; Id and IsPlanned
            // are never assigned below and stay null.
            DataTable dt = new DataTable("AlarmsTable");

            DataColumn idColumn = new DataColumn("Id", System.Type.GetType("System.Int32"));
            dt.Columns.Add(idColumn);
            DataColumn devIdColumn = new DataColumn("DeviceId", System.Type.GetType("System.Int32"));
            dt.Columns.Add(devIdColumn);
            DataColumn locIdColumn = new DataColumn("LocationId", System.Type.GetType("System.Int32"));
            dt.Columns.Add(locIdColumn);
            DataColumn rtIdColumn = new DataColumn("ResultTypeId", System.Type.GetType("System.Int32"));
            dt.Columns.Add(rtIdColumn);
            DataColumn tsColumn = new DataColumn("Timestamp", System.Type.GetType("System.DateTime"));
            dt.Columns.Add(tsColumn);
            DataColumn resColumn = new DataColumn("Value", System.Type.GetType("System.Single"));
            dt.Columns.Add(resColumn);
            DataColumn cvColumn = new DataColumn("ConditionValue", System.Type.GetType("System.Single"));
            dt.Columns.Add(cvColumn);
            DataColumn tfColumn = new DataColumn("TFunction", System.Type.GetType("System.Int16"));
            dt.Columns.Add(tfColumn);
            DataColumn numColumn = new DataColumn("Num", System.Type.GetType("System.Int16"));
            dt.Columns.Add(numColumn);
            DataColumn statusColumn = new DataColumn("Status", System.Type.GetType("System.Int16"));
            dt.Columns.Add(statusColumn);
            DataColumn condColumn = new DataColumn("Condition", System.Type.GetType("System.Int16"));
            dt.Columns.Add(condColumn);
            DataColumn durColumn = new DataColumn("Duration", System.Type.GetType("System.Int64"));
            durColumn.AllowDBNull = true;
            dt.Columns.Add(durColumn);
            DataColumn plannedColumn = new DataColumn("IsPlanned", System.Type.GetType("System.Boolean"));
            dt.Columns.Add(plannedColumn);

            foreach (DataRow dr in miqenData.Rows)
            {
                if (dr["Alarm"] != System.DBNull.Value)
                {
                    // Dictionary keys are unique, so SingleOrDefault finds at most one setting;
                    // Field<byte> requires the Alarm column to be of type byte.
                    LocationAlarmSetting las = laSettings.Where(l => l.Key == dr.Field<byte>("Alarm")).Select(v => v.Value).SingleOrDefault();

                    if (las != null)
                    {
                        if (dr["EndStatus"] != System.DBNull.Value)
                        {
                            // EndStatus true marks an alarm that has ended, and false one that is
                            // still active.
                            if (dr.Field<bool>("EndStatus"))
                            {
                                //ALARM START
                                if (dr["Start"] != System.DBNull.Value)
                                {
                                    DataRow r = dt.NewRow();
                                    r["DeviceId"] = las.DeviceId;
                                    r["LocationId"] = las.LocationId;
                                    r["ResultTypeId"] = las.ResultTypeId;
                                    r["Timestamp"] = TimeZoneInfo.ConvertTimeToUtc(dr.Field<DateTime>("Start"), timeZone);
                                    r["Value"] = 0;
                                    r["ConditionValue"] = las.Limit;
                                    r["TFunction"] = las.ThermalFunction;
                                    // Alarm 255 is stored as Num 0 and told apart by its status:
                                    // AlarmPowerFail at start and AlarmPowerOn at end, against
                                    // AlarmOn/AlarmOff for every other number.
                                    r["Num"] = (dr.Field<byte>("Alarm") != 255) ? dr.Field<byte>("Alarm") : 0;
                                    r["Status"] = (dr.Field<byte>("Alarm") == 255) ? AlarmValueStatus.AlarmPowerFail : AlarmValueStatus.AlarmOn;
                                    r["Condition"] = las.Condition;

                                    dt.Rows.Add(r);
                                }

                                //ALARM END
                                DataRow r2 = dt.NewRow();
                                r2["DeviceId"] = las.DeviceId;
                                r2["LocationId"] = las.LocationId;
                                r2["ResultTypeId"] = las.ResultTypeId;
                                // The end time falls back to Start when End is missing, so an
                                // ended alarm always gets an end row.
                                r2["Timestamp"] = (dr["End"] != System.DBNull.Value) ? TimeZoneInfo.ConvertTimeToUtc(dr.Field<DateTime>("End"), timeZone) : TimeZoneInfo.ConvertTimeToUtc(dr.Field<DateTime>("Start"), timeZone);
                                r2["Value"] = 0;
                                r2["ConditionValue"] = las.Limit;
                                r2["TFunction"] = las.ThermalFunction;
                                r2["Num"] = (dr.Field<byte>("Alarm") != 255) ? dr.Field<byte>("Alarm") : 0;
                                r2["Status"] = (dr.Field<byte>("Alarm") == 255) ? AlarmValueStatus.AlarmPowerOn : AlarmValueStatus.AlarmOff;
                                r2["Condition"] = las.Condition;
                                // Duration in seconds is set only when both times exist; Start
                                // 10:00:00 and End 10:05:30 give 330. Both times are converted to
                                // UTC first, so a daylight-saving change in between does not
                                // distort it.
                                r2["Duration"] = (dr["Start"] != System.DBNull.Value && dr["End"] != System.DBNull.Value) 
                                    ? (object)(TimeZoneInfo.ConvertTimeToUtc(dr.Field<DateTime>("End"), timeZone) - TimeZoneInfo.ConvertTimeToUtc(dr.Field<DateTime>("Start"), timeZone)).TotalSeconds
                                    : DBNull.Value;

                                dt.Rows.Add(r2);
                            }
                            else
                            {
                                // An active alarm without a start time yields no row and no
                                // message.
                                if (dr["Start"] != System.DBNull.Value)
                                {
                                    //ACTIVE (alarm not ended)
                                    DataRow r = dt.NewRow();
                                    r["DeviceId"] = las.DeviceId;
                                    r["LocationId"] = las.LocationId;
                                    r["ResultTypeId"] = las.ResultTypeId;
                                    r["Timestamp"] = TimeZoneInfo.ConvertTimeToUtc(dr.Field<DateTime>("Start"), timeZone);
                                    r["Value"] = 0;
                                    r["ConditionValue"] = las.Limit;
                                    r["TFunction"] = las.ThermalFunction;
                                    r["Num"] = (dr.Field<byte>("Alarm") != 255) ? dr.Field<byte>("Alarm") : 0;
                                    r["Status"] = (dr.Field<byte>("Alarm") == 255) ? AlarmValueStatus.AlarmPowerFail : AlarmValueStatus.AlarmOn;
                                    r["Condition"] = las.Condition;

                                    dt.Rows.Add(r);
                                }
                            }
                        }
                        else
                        {
                            InfoMessage("Can't import alarm, EndStatus missing!");
                        }
                    }
                    else
                    {
                        InfoMessage("Alarm setting not found!");
                    }
                }
                else
                {
                    InfoMessage("Alarm setting missing!");
                }
            }
            return dt;
        }

        /// <summary>
        /// For each resolved setting, picks the last row in table order that carries its alarm
        /// number; that row feeds the LastAlarms upsert. Row order, not the Start or End times,
        /// decides which row is last, and settings with no rows are left out.
        /// </summary>
        private Dictionary<LocationAlarmSetting, DataRow> TransformLastAlarmsData(Dictionary<byte, LocationAlarmSetting> locationAlarmSettings, DataTable miqenData)
        {
            Dictionary<LocationAlarmSetting, DataRow> dictionary = new Dictionary<LocationAlarmSetting, DataRow>();
            DataRow foundRow;
            foreach (var kvp in locationAlarmSettings)
            {
                // Field<byte?> lets rows with a null Alarm compare unequal instead of throwing.
                foundRow = miqenData.AsEnumerable()
                    .Where(val => val.Field<byte?>("Alarm") == kvp.Key).LastOrDefault();
                if (foundRow != null)
                {
                    dictionary.Add(kvp.Value, foundRow);
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Looks up an ident by name and inserts it when missing, so the result is null only on a
        /// SQL failure; identType is used only for the insert.
        /// </summary>
        private int? GetIdentId(string identName, int identType = 0)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT Id FROM Idents WHERE Name = @Name", conn);
                cmd.Parameters.AddWithValue("@Name", identName);
                try
                {
                    conn.Open();

                    int? identId = (int?)cmd.ExecuteScalar();

                    if (identId.HasValue)
                    {
                        return identId;
                    }
                    else
                    {
                        return InsertNewIdent(identName, identType);
                    }
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error getting ident: {0} {1}", ex.Message, ex.InnerException));
                    return null;
                }
            }
        }

        /// <summary>
        /// The name doubles as the description, and the new identity comes back through the same
        /// scope_identity batch as the other inserts.
        /// </summary>
        private int? InsertNewIdent(string identName, int viewType)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("INSERT INTO Idents (Name, Description, ViewTypeId) VALUES (@Name, @Description, @ViewTypeId);SELECT CAST(scope_identity() AS int)", conn);
                cmd.Parameters.AddWithValue("@Name", identName);
                cmd.Parameters.AddWithValue("@Description", identName);
                cmd.Parameters.AddWithValue("@ViewTypeId", viewType);

                try
                {
                    conn.Open();
                    return (int?)cmd.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error inserting new ident: {0} {1}", ex.Message, ex.InnerException));
                    return null;
                }
            }
        }

        /// <summary>
        /// The same lookup-or-insert pattern as GetIdentId, applied to units by name.
        /// </summary>
        private int? GetUnitId(string unitName)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT Id FROM Units WHERE Name = @Name", conn);
                cmd.Parameters.AddWithValue("@Name", unitName);
                try
                {
                    conn.Open();

                    int? unitId = (int?)cmd.ExecuteScalar();

                    if (unitId.HasValue)
                    {
                        return unitId;
                    }
                    else
                    {
                        return InsertNewUnit(unitName);
                    }
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error getting unit: {0} {1}", ex.Message, ex.InnerException));
                    return null;
                }
            }
        }

        private int? InsertNewUnit(string unitName)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("INSERT INTO Units (Name, Description) VALUES (@Name, @Description);SELECT CAST(scope_identity() AS int)", conn);
                cmd.Parameters.AddWithValue("@Name", unitName);
                cmd.Parameters.AddWithValue("@Description", unitName);

                try
                {
                    conn.Open();
                    return (int?)cmd.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error inserting new unit: {0} {1}", ex.Message, ex.InnerException));
                    return null;
                }
            }
        }

        /// <summary>
        /// Finds the result type for an ident/unit pair and makes sure it belongs to an ident
        /// group. An existing type outside every group is added to the default group, and a missing
        /// type is inserted and then added. A failed membership insert makes the lookup return
        /// null, which callers treat as unresolved.
        /// </summary>
        private int? GetResultTypeId(int identId, int unitId, int rtOperation = 0)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT Id FROM ResultTypes WHERE IdentId = @IdentId AND UnitId = @UnitId", conn);
                cmd.Parameters.Add("@IdentId", SqlDbType.Int);
                cmd.Parameters["@IdentId"].Value = identId;
                cmd.Parameters.Add("@UnitId", SqlDbType.Int);
                cmd.Parameters["@UnitId"].Value = unitId;

                try
                {
                    conn.Open();

                    int? rtId = (int?)cmd.ExecuteScalar();

                    if (rtId.HasValue)
                    {
                        if (!IsResultTypeInGroup(rtId.Value))
                        {
                            if (!AddResultTypeToDefaultGroup(rtId.Value))
                            {
                                return null;
                            }
                        }
                    }
                    else
                    {
                        rtId = InsertNewResultType(identId, unitId, rtOperation);
                    }
                    return rtId;
                }
                catch (Exception ex)
                {

                    InfoMessage(String.Format("Error getting ResultType: {0} {1}", ex.Message, ex.InnerException));
                    return null;
                }
            }
        }

        /// <summary>
        /// Adds the default-group membership right after the insert; if that step fails, null is
        /// returned even though the result type row now exists.
        /// </summary>
        private int? InsertNewResultType(int identId, int unitId, int viewOperation)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("INSERT INTO ResultTypes (IdentId, UnitId, ResultViewOperationId) VALUES (@IdentId, @UnitId, @ResultViewOperationId);SELECT CAST(scope_identity() AS int)", conn);
                cmd.Parameters.Add("@IdentId", SqlDbType.Int);
                cmd.Parameters["@IdentId"].Value = identId;
                cmd.Parameters.Add("@UnitId", SqlDbType.Int);
                cmd.Parameters["@UnitId"].Value = unitId;
                cmd.Parameters.Add("@ResultViewOperationId", SqlDbType.Int);
                cmd.Parameters["@ResultViewOperationId"].Value = viewOperation;

                try
                {
                    conn.Open();

                    int? rtId = (int?)cmd.ExecuteScalar();

                    if (rtId.HasValue)
                    {
                        if (!AddResultTypeToDefaultGroup(rtId.Value))
                        {
                            return null;
                        }
                    }

                    return rtId;
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error inserting new result type: {0} {1}", ex.Message, ex.InnerException));
                    return null;
                }
            }
        }

        /// <summary>
        /// True when at least one membership row exists for the result type. A SQL error also gives
        /// false, which makes GetResultTypeId try to add the type to the default group.
        /// </summary>
        private bool IsResultTypeInGroup(int rtId)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT IdentGroupId FROM IdentGroupMembers WHERE ResultTypeId = @RTId", conn);
                cmd.Parameters.Add("@RTId", SqlDbType.Int);
                cmd.Parameters["@RTId"].Value = rtId;
                try
                {
                    conn.Open();

                    int? igmId = (int?)cmd.ExecuteScalar();

                    if (igmId.HasValue)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error checking if ResultType is in Group: {0} {1}", ex.Message, ex.InnerException));
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// The default group is the one named "*"; if no such group exists the result is null, and
        /// adding a membership then fails.
        /// </summary>
        private int? GetDefaultResultTypeGroup(int rtId)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT IdentGroupId FROM IdentGroups WHERE Name = @GroupName", conn);

                cmd.Parameters.Add("@GroupName", SqlDbType.VarChar);
                cmd.Parameters["@GroupName"].Value = "*";
                try
                {
                    conn.Open();
                    return (int?)cmd.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error getting default ResultType group: {0} {1}", ex.Message, ex.InnerException));
                    return null;
                }
            }
        }

        /// <summary>
        /// Inserts a membership row in the default group; returns false when that group is missing
        /// or the insert fails.
        /// </summary>
        private bool AddResultTypeToDefaultGroup(int rtId)
        {
            int? defGroupId = GetDefaultResultTypeGroup(rtId);

            if (defGroupId.HasValue)
            {
                using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
                {
                    SqlCommand cmd = new SqlCommand("INSERT INTO IdentGroupMembers (IdentGroupId, ResultTypeId) VALUES (@GroupId, @RTId)", conn);

                    cmd.Parameters.Add("@GroupId", SqlDbType.Int);
                    cmd.Parameters["@GroupId"].Value = defGroupId;
                    cmd.Parameters.Add("@RTId", SqlDbType.Int);
                    cmd.Parameters["@RTId"].Value = rtId;

                    try
                    {
                        conn.Open();

                        cmd.ExecuteNonQuery();

                        return true;
                    }
                    catch (Exception ex)
                    {
                        InfoMessage(String.Format("Error adding ResultType to default group: {0} {1}", ex.Message, ex.InnerException));
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up the point result for a location, result type and interval, and creates it when
        /// missing. Tint is sent as Real, so the integer interval is compared as a floating-point
        /// value on the server.
        /// </summary>
        private int? GetPointResultId(int locId, int rtId, int tInt)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("SELECT Id FROM PointResults WHERE LocationId = @LocationId AND ResultTypeId = @RTId AND Tint = @Tint", conn);

                cmd.Parameters.Add("@LocationId", SqlDbType.Int);
                cmd.Parameters["@LocationId"].Value = locId;
                cmd.Parameters.Add("@RTId", SqlDbType.Int);
                cmd.Parameters["@RTId"].Value = rtId;
                cmd.Parameters.Add("@Tint", SqlDbType.Real);
                cmd.Parameters["@Tint"].Value = tInt;

                try
                {
                    conn.Open();
                    int? prId = (int?)cmd.ExecuteScalar();

                    if (prId.HasValue)
                    {
                        return prId;
                    }
                    else
                    {
                        return InsertNewPointResult(locId, rtId, tInt);
                    }
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error getting PointResult: {0} {1}", ex.Message, ex.InnerException));
                    return null;
                }
            }
        }

        /// <summary>
        /// Creates the point result row and returns its new identity, or null after reporting an
        /// error.
        /// </summary>
        private int? InsertNewPointResult(int locId, int rtId, int tInt)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("INSERT INTO PointResults (LocationId, ResultTypeId, Tint) VALUES (@LocationId, @RTId, @Tint);SELECT CAST(scope_identity() AS int)", conn);
                cmd.Parameters.Add("@LocationId", SqlDbType.Int);
                cmd.Parameters["@LocationId"].Value = locId;
                cmd.Parameters.Add("@RTId", SqlDbType.Int);
                cmd.Parameters["@RTId"].Value = rtId;
                cmd.Parameters.Add("@Tint", SqlDbType.Real);
                cmd.Parameters["@Tint"].Value = tInt;

                try
                {
                    conn.Open();
                    return (int?)cmd.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Error inserting new PointResult: {0} {1}", ex.Message, ex.InnerException));
                    return null;
                }
            }
        }

        /// <summary>
        /// Upserts one LastAlarms row per setting from its last recorder row, each on its own
        /// connection. Ended alarms write an end record with the End (or Start) time and an
        /// optional Duration; active alarms write a start record and need a Start time. Rows
        /// without EndStatus are skipped with a message, and SQL errors are reported without
        /// stopping the loop.
        /// </summary>
        private void InsertLastAlarms(Dictionary<LocationAlarmSetting, DataRow> lastAlarms, TimeZoneInfo timeZone)
        {
            foreach (var lastAlarm in lastAlarms)
            {
                using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
                {
                    if (lastAlarm.Value["EndStatus"] != System.DBNull.Value)
                    {
                        bool endStatus = lastAlarm.Value.Field<bool>("EndStatus");
                        SqlCommand cmd;

                        // Each batch inserts only when no row matches on device, location, result
                        // type, timestamp, number and status; otherwise it runs its UPDATE branch.
                        if (endStatus)
                        {
                            //ALARM END
                            cmd = new SqlCommand("IF NOT EXISTS (SELECT TOP 1 1 FROM LastAlarms WHERE DeviceId = @DeviceId AND LocationId = @LocationId AND ResultTypeId = @ResultTypeId AND Timestamp = @Timestamp AND Num = @Num AND Status = @Status) INSERT INTO LastAlarms (DeviceId, LocationId, ResultTypeId, Timestamp, Value, ConditionValue, TFunction, Num, Status, Condition, Duration) VALUES (@DeviceId, @LocationId, @ResultTypeId, @Timestamp, @Value, @ConditionValue, @TFunction, @Num, @Status, @Condition, @Duration) ELSE UPDATE LastAlarms SET Value = @Value, ConditionValue = @ConditionValue, TFunction = @TFunction, Condition = @Condition, Duration = @Duration", conn);
                            cmd.Parameters.Add("@DeviceId", SqlDbType.Int);
                            cmd.Parameters["@DeviceId"].Value = lastAlarm.Key.DeviceId;
                            cmd.Parameters.Add("@LocationId", SqlDbType.Int);
                            cmd.Parameters["@LocationId"].Value = lastAlarm.Key.LocationId;
                            cmd.Parameters.Add("@ResultTypeId", SqlDbType.Int);
                            cmd.Parameters["@ResultTypeId"].Value = lastAlarm.Key.ResultTypeId;
                            cmd.Parameters.Add("@Timestamp", SqlDbType.DateTime2);
                            // The same End-or-Start fallback as the end row in TransformAlarmData,
                            // converted to UTC.
                            cmd.Parameters["@Timestamp"].Value = (lastAlarm.Value["End"] != System.DBNull.Value) ? TimeZoneInfo.ConvertTimeToUtc(lastAlarm.Value.Field<DateTime>("End"), timeZone) : TimeZoneInfo.ConvertTimeToUtc(lastAlarm.Value.Field<DateTime>("Start"), timeZone);
                            cmd.Parameters.Add("@Value", SqlDbType.Float);
                            cmd.Parameters["@Value"].Value = 0;
                            cmd.Parameters.Add("@ConditionValue", SqlDbType.Float);
                            cmd.Parameters["@ConditionValue"].Value = lastAlarm.Key.Limit;
                            cmd.Parameters.Add("@TFunction", SqlDbType.TinyInt);
                            cmd.Parameters["@TFunction"].Value = lastAlarm.Key.ThermalFunction;
                            cmd.Parameters.Add("@Num", SqlDbType.TinyInt);
                            // Alarm 255 becomes Num 0 with a power status, matching the encoding
                            // TransformAlarmData stages.
                            cmd.Parameters["@Num"].Value = (lastAlarm.Key.Num != 255) ? lastAlarm.Key.Num : 0;
                            cmd.Parameters.Add("@Status", SqlDbType.SmallInt);
                            cmd.Parameters["@Status"].Value = (lastAlarm.Key.Num == 255) ? AlarmValueStatus.AlarmPowerOn : AlarmValueStatus.AlarmOff;
                            cmd.Parameters.Add("@Condition", SqlDbType.TinyInt);
                            cmd.Parameters["@Condition"].Value = lastAlarm.Key.Condition;
                            cmd.Parameters.Add("@Duration", SqlDbType.Int);
                            cmd.Parameters["@Duration"].IsNullable = true;
                            // Seconds between the UTC start and end, or null when either is
                            // missing; IsNullable lets DBNull through.
                            cmd.Parameters["@Duration"].Value = (lastAlarm.Value["Start"] != System.DBNull.Value && lastAlarm.Value["End"] != System.DBNull.Value)
                                ? (object)(TimeZoneInfo.ConvertTimeToUtc(lastAlarm.Value.Field<DateTime>("End"), timeZone) - TimeZoneInfo.ConvertTimeToUtc(lastAlarm.Value.Field<DateTime>("Start"), timeZone)).TotalSeconds
                                : DBNull.Value;
                        }
                        else
                        {
                            //ALARM START
                            if (lastAlarm.Value["Start"] != System.DBNull.Value)
                            {
                                // The start record has no Duration column, so Duration is neither
                                // inserted nor updated for active alarms.
                                cmd = new SqlCommand("IF NOT EXISTS (SELECT TOP 1 1 FROM LastAlarms WHERE DeviceId = @DeviceId AND LocationId = @LocationId AND ResultTypeId = @ResultTypeId AND Timestamp = @Timestamp AND Num = @Num AND Status = @Status) INSERT INTO LastAlarms (DeviceId, LocationId, ResultTypeId, Timestamp, Value, ConditionValue, TFunction, Num, Status, Condition) VALUES (@DeviceId, @LocationId, @ResultTypeId, @Timestamp, @Value, @ConditionValue, @TFunction, @Num, @Status, @Condition) ELSE UPDATE LastAlarms SET Value = @Value, ConditionValue = @ConditionValue, TFunction = @TFunction, Condition = @Condition", conn);
                                cmd.Parameters.Add("@DeviceId", SqlDbType.Int);
                                cmd.Parameters["@DeviceId"].Value = lastAlarm.Key.DeviceId;
                                cmd.Parameters.Add("@LocationId", SqlDbType.Int);
                                cmd.Parameters["@LocationId"].Value = lastAlarm.Key.LocationId;
                                cmd.Parameters.Add("@ResultTypeId", SqlDbType.Int);
                                cmd.Parameters["@ResultTypeId"].Value = lastAlarm.Key.ResultTypeId;
                                cmd.Parameters.Add("@Timestamp", SqlDbType.DateTime2);
                                cmd.Parameters["@Timestamp"].Value = TimeZoneInfo.ConvertTimeToUtc(lastAlarm.Value.Field<DateTime>("Start"), timeZone);
                                cmd.Parameters.Add("@Value", SqlDbType.Float);
                                cmd.Parameters["@Value"].Value = 0;
                                cmd.Parameters.Add("@ConditionValue", SqlDbType.Float);
                                cmd.Parameters["@ConditionValue"].Value = lastAlarm.Key.Limit;
                                cmd.Parameters.Add("@TFunction", SqlDbType.TinyInt);
                                cmd.Parameters["@TFunction"].Value = lastAlarm.Key.ThermalFunction;
                                cmd.Parameters.Add("@Num", SqlDbType.TinyInt);
                                cmd.Parameters["@Num"].Value = (lastAlarm.Key.Num != 255) ? lastAlarm.Key.Num : 0;
                                cmd.Parameters.Add("@Status", SqlDbType.SmallInt);
                                cmd.Parameters["@Status"].Value = (lastAlarm.Key.Num == 255) ? AlarmValueStatus.AlarmPowerFail : AlarmValueStatus.AlarmOn;
                                cmd.Parameters.Add("@Condition", SqlDbType.TinyInt);
                                cmd.Parameters["@Condition"].Value = lastAlarm.Key.Condition;
                            }
                            else
                            {
                                // continue skips execution because cmd was never assigned for this
                                // alarm.
                                InfoMessage("Can't insert Active Last Alarm without start time!");
                                continue;
                            }
                        }

                        try
                        {
                            // Errors are caught per alarm, so one failed upsert does not stop the
                            // remaining ones.
                            conn.Open();
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            InfoMessage(String.Format("Last alarm not inserted: {0} {1}", ex.Message, ex.InnerException));
                        }
                    }
                    else
                    {
                        InfoMessage("Can't insert Last Alarm, EndStatus missing!");
                    }
                }
            }
        }

        /// <summary>
        /// Upserts the single LastResults row of a point result, inserting when the Id is absent
        /// and otherwise overwriting timestamp, value and status. Status is always 0, and errors
        /// only raise a message, so the import carries on.
        /// </summary>
        private void InsertLastResult(int prId, DateTime timeStamp, double resultValue)
        {
            using (SqlConnection conn = new SqlConnection(connStr.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand("IF NOT EXISTS (SELECT TOP 1 1 FROM LastResults WHERE Id = @Id) INSERT INTO LastResults (Id, Timestamp, Value, Status) VALUES (@Id, @Timestamp, @Value, @Status) ELSE UPDATE LastResults SET Timestamp = @Timestamp, Value = @Value, Status = @Status WHERE Id = @Id ", conn);
                cmd.Parameters.Add("@Id", SqlDbType.Int);
                cmd.Parameters["@Id"].Value = prId;
                // timeStamp arrives already converted to UTC; SqlDbType.DateTime rounds it to
                // roughly 1/300 of a second.
                cmd.Parameters.Add("@Timestamp", SqlDbType.DateTime);
                cmd.Parameters["@Timestamp"].Value = timeStamp;
                cmd.Parameters.Add("@Value", SqlDbType.Float);
                cmd.Parameters["@Value"].Value = resultValue;
                cmd.Parameters.Add("@Status", SqlDbType.Int);
                cmd.Parameters["@Status"].Value = 0;

                try
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    InfoMessage(String.Format("Last result not inserted: {0} {1}", ex.Message, ex.InnerException));
                }
            }
        }

    }
}
