/*
 * Checks how DbHelper stores alarm settings and recorder alarms, each test on a fresh
 * TestDatabase. Setting gives its own settings for alarm 1 and for the power-fail alarm 255, and
 * AlarmTable builds the input rows. The assertions then read the Alarms and LastAlarms tables back
 * through Duration, by alarm number, status and UTC timestamp.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Xunit;

namespace NortaVio.Tests
{
    public class AlarmTests
    {
        static ImportSetting Setting(TestDatabase db)
        {
            ImportSetting setting = db.Setting();
            setting.AlarmSettings = new Dictionary<byte, AlarmSetting>
            {
                [1] = new AlarmSetting { AlarmIdent = "TempHigh", AlarmUnit = "°C", Condition = 1, Limit = 30.5, ThermalFunction = 2 },
                [255] = new AlarmSetting { AlarmIdent = "Power", AlarmUnit = "V", Condition = 3, Limit = 9, ThermalFunction = 4 }
            };
            return setting;
        }

        /// <summary>
        /// An alarm without an end is still active.
        /// </summary>
        static DataTable AlarmTable(params (byte Alarm, DateTime Start, DateTime? End)[] rows)
        {
            DataTable table = new DataTable();
            table.Columns.Add("Alarm", typeof(byte));
            table.Columns.Add("Start", typeof(DateTime));
            table.Columns.Add("End", typeof(DateTime));
            table.Columns.Add("EndStatus", typeof(bool));
            foreach (var row in rows)
            {
                // The cast lets an empty End become DBNull, and EndStatus is true just when an end
                // is given.
                table.Rows.Add(row.Alarm, row.Start, (object)row.End ?? DBNull.Value, row.End.HasValue);
            }
            return table;
        }

        /// <summary>
        /// ExecuteScalar gives null when no row matches but DBNull for a row whose Duration is
        /// empty, so comparing with DBNull.Value also proves that the row exists.
        /// </summary>
        static object Duration(TestDatabase db, string table, int num, int status, DateTime utc)
        {
            return db.Scalar("SELECT Duration FROM " + table + " WHERE Num = @Num AND Status = @Status AND Timestamp = @Timestamp",
                ("@Num", num), ("@Status", status), ("@Timestamp", utc));
        }

        [Fact]
        public void ImportAlarmSettings_CreatesResultTypesAndForcesThePowerFailSetting()
        {
            using (TestDatabase db = new TestDatabase())
            {
                ImportSetting setting = Setting(db);
                Assert.Equal(0, db.Helper.ImportAlarmSettings(setting));

                AlarmSetting powerFail = setting.AlarmSettings[255];
                // ImportAlarmSettings overwrites the passed setting of 255 in place, replacing
                // Power, V, 3, 9 and 4 with the fixed power-fail values; the Power ident is never
                // stored.
                Assert.Equal(("PowerOff", "STAT_ALM", 0, 0.0, 0), (powerFail.AlarmIdent, powerFail.AlarmUnit, (int)powerFail.Condition, powerFail.Limit, (int)powerFail.ThermalFunction));
                Assert.Equal(2, db.Scalar("SELECT COUNT(*) FROM ResultTypes AS RT JOIN Idents AS I ON I.Id = RT.IdentId JOIN Units AS U ON U.Id = RT.UnitId WHERE (I.Name = @Alarm AND U.Name = @AlarmUnit) OR (I.Name = @Power AND U.Name = @PowerUnit)",
                    ("@Alarm", "TempHigh"), ("@AlarmUnit", "°C"), ("@Power", "PowerOff"), ("@PowerUnit", "STAT_ALM")));
                Assert.Equal(2, db.Count("Idents"));
            }
        }

        [Fact]
        public void ImportAlarmRecorder_StoresStartAndEndRowsAndTheLastAlarms()
        {
            using (TestDatabase db = new TestDatabase())
            {
                // day is the night Berlin leaves summer time, so 01:30 local is 23:30 UTC of the
                // day before, while 04:00 local is 03:00 UTC.
                DateTime day = new DateTime(2026, 10, 25);
                DataTable table = AlarmTable(
                    (1, day.AddHours(1.5), day.AddHours(4)),
                    (255, day.AddHours(5), day.AddHours(5).AddMinutes(10)),
                    (1, day.AddHours(6), null));

                Assert.Equal(0, db.Helper.ImportAlarmRecorder(Setting(db), table));

                // Five rows: start and end of the first alarm 1, start and end of the power fail,
                // and only a start for the alarm 1 still active.
                Assert.Equal(5, db.Count("Alarms"));
                Assert.Equal(DBNull.Value, Duration(db, "Alarms", 1, 1, day.AddHours(-0.5)));
                // Duration is taken in UTC: 23:30 to 03:00 is 3.5 hours, 12600 seconds, where the
                // local clock times would give 2.5 hours.
                Assert.Equal(12600, Duration(db, "Alarms", 1, 0, day.AddHours(3)));
                Assert.Equal(30.5, db.Scalar("SELECT ConditionValue FROM Alarms WHERE Num = @Num AND Status = @Status", ("@Num", 1), ("@Status", 0)));
                // Alarm 255 is stored as Num 0, with status 2 for its start and 3 for its end,
                // while alarm 1 uses 1 and 0.
                Assert.Equal(DBNull.Value, Duration(db, "Alarms", 0, 2, day.AddHours(4)));
                Assert.Equal(600, Duration(db, "Alarms", 0, 3, day.AddHours(4).AddMinutes(10)));
                Assert.Equal(DBNull.Value, Duration(db, "Alarms", 1, 1, day.AddHours(5)));

                // One row per alarm number, its latest: the open alarm 1 start and the power-fail
                // end.
                Assert.Equal(2, db.Count("LastAlarms"));
                Assert.Equal(DBNull.Value, Duration(db, "LastAlarms", 1, 1, day.AddHours(5)));
                Assert.Equal(600, Duration(db, "LastAlarms", 0, 3, day.AddHours(4).AddMinutes(10)));

                // Importing the same table again adds no rows.
                Assert.Equal(0, db.Helper.ImportAlarmRecorder(Setting(db), table));
                Assert.Equal(5, db.Count("Alarms"));
            }
        }

        [Fact]
        public void ImportAlarmRecorder_LeavesOutUnknownAlarmsAndFailsOnUnresolvedSettings()
        {
            using (TestDatabase db = new TestDatabase())
            {
                DateTime start = new DateTime(2026, 7, 1, 12, 0, 0);
                DataTable table = AlarmTable((7, start, null), (1, start, null));

                Assert.Equal(0, db.Helper.ImportAlarmRecorder(Setting(db), table));
                // An alarm number missing from AlarmSettings is reported and skipped, and the
                // import still returns 0.
                Assert.Contains("Alarm setting not found!", db.Messages);
                Assert.Equal(1, db.Scalar("SELECT Num FROM Alarms"));
                Assert.Equal(1, db.Count("Alarms"));

                ImportSetting unresolved = Setting(db);
                unresolved.AlarmSettings[1].AlarmIdent = null;
                // A setting without an ident makes the import return 3 and store nothing.
                Assert.Equal(3, db.Helper.ImportAlarmRecorder(unresolved, AlarmTable((1, start.AddHours(1), null))));
                Assert.Equal(1, db.Count("Alarms"));
            }
        }
    }
}
