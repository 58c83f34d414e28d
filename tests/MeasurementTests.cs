/*
 * Checks ImportMeasurementRecorder and ImportMeasurements, each test on a fresh TestDatabase. The
 * tests cover which cells are stored and at what UTC time, how a reimport updates values, and
 * which codes come back for unusable input. They also check how copy progress is reported.
 * RecorderTable builds the input in Berlin local time, and Result and PointResultId find a stored
 * value through the Idents, ResultTypes and PointResults rows the import creates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace NortaVio.Tests
{
    public class MeasurementTests
    {
        static readonly DateTime Start = new DateTime(2026, 7, 1, 12, 0, 0);

        /// <summary>
        /// Local timestamps one minute apart, a temperature column and a humidity column whose
        /// caption carries operation 2; null cells stay out of the import.
        /// </summary>
        static DataTable RecorderTable(params (double? Temp, double? Hum)[] rows)
        {
            DataTable table = new DataTable();
            table.Columns.Add("Time", typeof(DateTime));
            table.Columns.Add("T", typeof(double)).Caption = "Temp\n°C";
            // The third caption line, 2, ends up as the ResultViewOperationId of the % result
            // type.
            table.Columns.Add("H", typeof(double)).Caption = "Hum\n%\n2";
            for (int i = 0; i < rows.Length; i++)
            {
                // Casting to object lets a null nullable become DBNull.Value in the row.
                table.Rows.Add(Start.AddMinutes(i), (object)rows[i].Temp ?? DBNull.Value, (object)rows[i].Hum ?? DBNull.Value);
            }
            return table;
        }

        static int PointResultId(TestDatabase db, string ident)
        {
            // The cast fails when the ident has no point result, since ExecuteScalar then gives
            // null.
            return (int)db.Scalar("SELECT P.Id FROM PointResults AS P JOIN ResultTypes AS RT ON RT.Id = P.ResultTypeId JOIN Idents AS I ON I.Id = RT.IdentId WHERE I.Name = @Name", ("@Name", ident));
        }

        static object Result(TestDatabase db, string ident, DateTime utc)
        {
            return db.Scalar("SELECT Value FROM Results WHERE Id = @Id AND Timestamp = @Timestamp", ("@Id", PointResultId(db, ident)), ("@Timestamp", utc));
        }

        [Fact]
        public void ImportMeasurementRecorder_StoresEachValueOnceAtUtcAndUpdatesOnReimport()
        {
            using (TestDatabase db = new TestDatabase())
            {
                Assert.Equal(0, db.Helper.ImportMeasurementRecorder(db.Setting(), RecorderTable((20.5, null), (21.0, 40.0), (null, 41.0))));

                // Four values from six cells: the two empty cells give no Results row.
                Assert.Equal(4, db.Count("Results"));
                // 12:00 in Berlin summer time is 10:00 UTC.
                DateTime utc = Start.AddHours(-2);
                Assert.Equal(20.5, Result(db, "Temp", utc));
                Assert.Equal(41.0, Result(db, "Hum", utc.AddMinutes(2)));
                // LastResults holds the latest non-empty value per point: Temp from the second
                // row, Hum from the third.
                Assert.Equal(21.0, db.Scalar("SELECT Value FROM LastResults WHERE Id = @Id AND Timestamp = @Timestamp", ("@Id", PointResultId(db, "Temp")), ("@Timestamp", utc.AddMinutes(1))));
                Assert.Equal(41.0, db.Scalar("SELECT Value FROM LastResults WHERE Id = @Id", ("@Id", PointResultId(db, "Hum"))));
                Assert.Equal(2, db.Scalar("SELECT RT.ResultViewOperationId FROM ResultTypes AS RT JOIN Units AS U ON U.Id = RT.UnitId WHERE U.Name = @Unit", ("@Unit", "%")));
                // Both idents join the group named *.
                Assert.Equal(2, db.Scalar("SELECT COUNT(*) FROM IdentGroupMembers AS M JOIN IdentGroups AS G ON G.IdentGroupId = M.IdentGroupId WHERE G.Name = @Name", ("@Name", "*")));

                Assert.Equal(0, db.Helper.ImportMeasurementRecorder(db.Setting(), RecorderTable((25.0, null), (21.0, 40.0), (null, 41.0))));

                // The reimport replaces the value at the same timestamp, and the loop checks that
                // no table gained a row.
                Assert.Equal(25.0, Result(db, "Temp", utc));
                foreach (var (table, rows) in new[] { ("Results", 4), ("Idents", 2), ("Units", 2), ("ResultTypes", 2), ("IdentGroupMembers", 2), ("PointResults", 2), ("LastResults", 2) })
                {
                    Assert.Equal(rows, db.Count(table));
                }
            }
        }

        [Fact]
        public void ImportMeasurementRecorder_ReturnsCodesForInputsThatCantBeImported()
        {
            using (TestDatabase db = new TestDatabase())
            {
                DataTable table = RecorderTable((20.5, 40.0));
                ImportSetting setting = db.Setting();
                // An empty table gives 3 even with a valid setting; a missing time zone gives 4.
                Assert.Equal(3, db.Helper.ImportMeasurementRecorder(setting, RecorderTable()));
                setting.DeviceTimeZone = null;
                Assert.Equal(4, db.Helper.ImportMeasurementRecorder(setting, table));

                ImportSetting newDevice = db.Setting();
                newDevice.DeviceSerialNumber = "REC-2";
                newDevice.DeviceType = "T2";
                // An unknown serial returns 2, yet a device of type T2 is left in Devices.
                Assert.Equal(2, db.Helper.ImportMeasurementRecorder(newDevice, table));
                Assert.Equal("T2", db.Scalar("SELECT T.DeviceTypeIdentifier FROM Devices AS D JOIN DeviceTypes AS T ON T.DeviceTypeId = D.Type WHERE D.Identification = @Serial", ("@Serial", "REC-2")));

                db.Scalar("UPDATE Devices SET DataUploadAllowed = @Allowed", ("@Allowed", false));
                // Upload not allowed gives 2.
                Assert.Equal(2, db.Helper.ImportMeasurementRecorder(db.Setting(), table));
                db.Scalar("UPDATE Devices SET DataUploadAllowed = @Allowed", ("@Allowed", true));
                // Ending the location link at the first row's time also makes the import return 2.
                db.Scalar("UPDATE LocationDevices SET ValidTo = @ValidTo", ("@ValidTo", Start));
                Assert.Equal(2, db.Helper.ImportMeasurementRecorder(db.Setting(), table));
                // None of these failing calls stored a value.
                Assert.Equal(0, db.Count("Results"));
            }
        }

        [Fact]
        public void ImportMeasurementRecorder_ReportsEach5000RowsCopied()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // 5001 rows, one past the 5000 the test expects a report for; Temp only, so each
                // row gives one value.
                var rows = new (double?, double?)[5001];
                for (int i = 0; i < rows.Length; i++)
                {
                    rows[i] = (i, null);
                }
                List<long> copied = new List<long>();
                db.Helper.DbRowsInserted += (sender, e) => copied.Add(e.RowsCopied);

                Assert.Equal(0, db.Helper.ImportMeasurementRecorder(db.Setting(), RecorderTable(rows)));
                // Progress comes once, at 5000, and not again for the last row.
                Assert.Equal(new long[] { 5000 }, copied);
                Assert.Equal(5001, db.Count("Results"));
            }
        }

        [Fact]
        public void ImportMeasurements_ImportsIntoAnExistingLocationOnly()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ImportSetting setting = db.Setting();
                Assert.True(db.Helper.ImportMeasurements(setting, RecorderTable((20.5, 40.0))));
                Assert.Equal(40.0, Result(db, "Hum", Start.AddHours(-2)));

                // No location has this id, so the import returns false and stores nothing.
                setting.LocationId = db.LocationId + 1;
                Assert.False(db.Helper.ImportMeasurements(setting, RecorderTable((21.5, 41.0))));
                Assert.Equal(2, db.Count("Results"));
            }
        }
    }
}
