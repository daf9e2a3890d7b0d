/*
 * Runs the station's database tasks against a real database file through the same queue the
 * program uses. StationDatabase is an xUnit collection fixture, so one instance and one database
 * are shared by every test in the "Station database" collection: it is built before the first test
 * and disposed after the last, and the tests see each other's rows. Run queues a task and blocks
 * until it is done. Scalar and Rows open a second connection to the same file to check what the
 * tasks wrote.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using iAnywhere.Data.UltraLite;
using Xunit;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks;

namespace Zenvibex.ObraNia.Tests
{
    /// <summary>
    /// A station folder in a temp directory, made the current directory as the programs have it:
    /// NANDFlash/Zenvibex/ holds default settings, ChStat.original.udb as the build made it from the
    /// shipped schema, and a garbage ChStat.udb. The database queue is then started as the
    /// program starts it, so it has to find the database corrupted and replace it.
    /// </summary>
    public class StationDatabase : IDisposable
    {
        /// <summary>
        /// Written as ChStat.udb so that the queue's first task finds the database unusable; the
        /// tests then compare the set-aside file against this text.
        /// </summary>
        public const string Garbage = "this file was damaged by a power loss, it is not a database any more";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "obrania-db-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured when the field is initialized, before the constructor changes the directory, so
        /// Dispose can restore it.
        /// </summary>
        readonly string _previousDirectory = Directory.GetCurrentDirectory();

        public StationDatabase()
        {
            // The built original database sits beside the test assembly, not in the current
            // directory.
            string built = Path.Combine(Path.GetDirectoryName(typeof(StationDatabase).Assembly.Location), "NANDFlash", "Zenvibex", "ChStat.original.udb");
            Directory.CreateDirectory(Path.Combine(Folder, "NANDFlash", "Zenvibex"));
            File.Copy(built, Path.Combine(Folder, "NANDFlash", "Zenvibex", "ChStat.original.udb"));
            File.WriteAllText(Path.Combine(Folder, "NANDFlash", "Zenvibex", "ChStat.udb"), Garbage);
            // Default settings (UTC, no daylight saving) for the times the database code computes.
            File.WriteAllText(Path.Combine(Folder, "NANDFlash", "Zenvibex", "ChargingStationSettings.xml"), "<ChStatSettings />");
            // From here on, relative paths such as NANDFlash/Zenvibex/ChStat.udb resolve inside
            // the temp station folder.
            Directory.SetCurrentDirectory(Folder);

            // Task processing runs on a thread of its own; as a background thread it does not keep
            // the test process alive if it never stops.
            new Thread(() => DatabaseQueue.Instance.ProcessTasks()) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Tasks go in at OnWebServerRequest priority by default. The method asserts completion, so
        /// a failed task fails the test here, and it returns the task so callers can read Result.
        /// </summary>
        public static T Run<T>(T task, DbTaskPriority priority = DbTaskPriority.OnWebServerRequest) where T : DbTaskBase
        {
            DatabaseQueue.Instance.ExecuteAsync(task, priority);
            task.WaitForTaskToComplete();
            Assert.True(task.Completed, task.GetType().Name + " did not complete");
            return task;
        }

        /// <summary>Reads one number from the station database beside the queue's connection; args fill the ?s.</summary>
        public static long Scalar(string sql, params object[] args)
        {
            // Reads the first column of the first row; if the query returns no rows, indexing
            // throws.
            return Convert.ToInt64(Rows(sql, args)[0][0]);
        }

        public static List<object[]> Rows(string sql, params object[] args)
        {
            var rows = new List<object[]>();
            // The path is relative, so this opens ChStat.udb in the current station folder,
            // separately from the queue's own connection.
            using (DbConnection c = new ULConnection("dbf=NANDFlash/Zenvibex/ChStat.udb"))
            {
                c.Open();
                using (DbCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = sql;
                    foreach (object a in args)
                    {
                        // Parameters are added in argument order, so each argument fills the next
                        // ? in the SQL.
                        DbParameter p = cmd.CreateParameter();
                        p.Value = a;
                        cmd.Parameters.Add(p);
                    }
                    // Each pass allocates a fresh array for GetValues to fill, and the loop's
                    // increment then adds it, so the rows never share storage.
                    using (DbDataReader r = cmd.ExecuteReader())
                        for (object[] row; r.Read(); rows.Add(row))
                            r.GetValues(row = new object[r.FieldCount]);
                }
            }
            return rows;
        }

        public void Dispose()
        {
            try
            {
                // Processing stops before the database is closed. The finally block restores the
                // directory even if closing throws, and an IOException while deleting is ignored
                // so a file still in use does not fail teardown.
                DatabaseQueue.Instance.StopProcessingTasks();
                DatabaseQueue.Instance.Close();
            }
            finally
            {
                Directory.SetCurrentDirectory(_previousDirectory);
                try { Directory.Delete(Folder, true); } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Classes marked [Collection("Station database")] share the StationDatabase fixture and do not
    /// run in parallel with each other.
    /// </summary>
    [CollectionDefinition("Station database")]
    public class StationDatabaseCollection : ICollectionFixture<StationDatabase> { }

    [Collection("Station database")]
    public class DatabaseTests
    {
        /// <summary>
        /// Relative to the station folder that the fixture made the current directory.
        /// </summary>
        static string DbFile(string name) { return Path.Combine("NANDFlash", "Zenvibex", name); }

        [Fact]
        public void CorruptedDatabaseIsReplacedByTheOriginal()
        {
            // At start the garbage file was found corrupted, kept aside and replaced.
            Assert.NotNull(StationDatabase.Run(new DbTaskGetUsers()).Result);
            // The first task replaced the garbage file, and the garbage was kept as
            // ChStat.corrupted.udb unchanged.
            Assert.Equal(StationDatabase.Garbage, File.ReadAllText(DbFile("ChStat.corrupted.udb")));

            // Damaged while open: the failing query replaces it again, and the next one works on
            // the original database (the user added before is gone with the damaged file).
            var user = new User { Name = "Before", IdentificationType = IdentificationTypeEnum.RFID, IdentificationCode = "CORRUPT-1", Status = UserStatusEnum.Active, CreatedOn = DateTime.Now };
            Assert.True(StationDatabase.Run(new DbTaskAddOrUpdateUser { User = user }).Result);
            File.WriteAllText(DbFile("ChStat.udb"), StationDatabase.Garbage + " again");
            StationDatabase.Run(new DbTaskGetUsers());
            // The second corruption overwrites the earlier set-aside file instead of keeping both.
            Assert.Equal(StationDatabase.Garbage + " again", File.ReadAllText(DbFile("ChStat.corrupted.udb")));
            // The lookup gives null because the replacement database no longer holds the user
            // added above.
            Assert.Null(StationDatabase.Run(new DbTaskGetUserByIdentification("CORRUPT-1", IdentificationTypeEnum.RFID)).Result);
            Assert.True(StationDatabase.Run(new DbTaskAddOrUpdateUser { User = user }).Result);
            Assert.NotNull(StationDatabase.Run(new DbTaskGetUserByIdentification("CORRUPT-1", IdentificationTypeEnum.RFID)).Result);
        }

        [Fact]
        public void UsersAreAddedChangedDeletedAndFoundByIdentification()
        {
            var created = new DateTime(2023, 5, 17, 8, 30, 0);
            var user = new User { Name = "Ana", IdentificationType = IdentificationTypeEnum.RFID, IdentificationCode = "04A1B2C3", Status = UserStatusEnum.Active, CreatedOn = created };
            Assert.True(StationDatabase.Run(new DbTaskAddOrUpdateUser { User = user }).Result);

            User found = StationDatabase.Run(new DbTaskGetUserByIdentification("04A1B2C3", IdentificationTypeEnum.RFID)).Result;
            // A new user gets an ID greater than 1, since user 1 belongs to the station itself.
            Assert.True(found.UserId > 1);
            Assert.Equal("Ana", found.Name);
            Assert.Equal(UserStatusEnum.Active, found.Status);
            Assert.Equal(created, found.CreatedOn);
            // A lookup needs both the code and the type: the same code under NFC finds nothing.
            Assert.Null(StationDatabase.Run(new DbTaskGetUserByIdentification("04A1B2C3", IdentificationTypeEnum.NFC)).Result);

            found.Name = "Ana Novak";
            found.IdentificationType = IdentificationTypeEnum.NFC;
            found.IdentificationCode = "NFC-77";
            // Saving an object that already has a UserId updates that row, so the old RFID
            // identification no longer finds it.
            Assert.True(StationDatabase.Run(new DbTaskAddOrUpdateUser { User = found }).Result);
            Assert.Null(StationDatabase.Run(new DbTaskGetUserByIdentification("04A1B2C3", IdentificationTypeEnum.RFID)).Result);
            // Single also fails if the update produced a second row with the same ID.
            UserData listed = StationDatabase.Run(new DbTaskGetUsers()).Result.Single(u => u.UserId == found.UserId);
            Assert.Equal("Ana Novak", listed.Name);
            Assert.Equal(IdentificationTypeEnum.NFC, listed.IdentificationType);
            Assert.Equal("NFC-77", listed.IdentificationCode);

            Assert.True(StationDatabase.Run(new DbTaskDeleteUser { UserId = found.UserId }).Result);
            Assert.Null(StationDatabase.Run(new DbTaskGetUserByIdentification("NFC-77", IdentificationTypeEnum.NFC)).Result);
            Assert.DoesNotContain(StationDatabase.Run(new DbTaskGetUsers()).Result, u => u.UserId == found.UserId);
        }

        /// <summary>
        /// A charging session as the station records it: opened for the station's own user 1,
        /// 15-minute load profile on two past days in two tariffs (one interval sent twice),
        /// closed, summed, then read by the reports and the dashboard.
        /// </summary>
        [Fact]
        public void ChargingIsRecordedSummedAndReported()
        {
            DateTime nowUtc = TimeZoneRules.NowUTC();
            // The charging record is opened for user 1, the station's own.
            int chargingId = StationDatabase.Run(new DbTaskGetChargingId(1)).Result;
            Assert.True(chargingId > 0);

            // Noon three days ago and two days ago (UTC), both in the past and on different days.
            DateTime dayA = nowUtc.Date.AddDays(-3).AddHours(12), dayB = nowUtc.Date.AddDays(-2).AddHours(12);
            StationDatabase.Run(new DbTaskAddOrUpdateLoadProfileData(dayA, chargingId, 1.0f, 2, 0.25f));
            // This sends the same interval again, and it replaces the first value rather than
            // adding to it: day A totals 1.5 + 1.5 = 3.0 in tariff 2, and day B totals 2.25 in
            // tariff 3, since the null interval adds no energy, for 5.25 overall.
            StationDatabase.Run(new DbTaskAddOrUpdateLoadProfileData(dayA, chargingId, 1.5f, 2, 0.25f));
            StationDatabase.Run(new DbTaskAddOrUpdateLoadProfileData(dayA.AddMinutes(15), chargingId, 1.5f, 2, 0.25f));
            StationDatabase.Run(new DbTaskAddOrUpdateLoadProfileData(dayB, chargingId, 2.25f, 3, 0.125f));
            // The last argument adds up to the costs: 0.25 + 0.25 + 0.125 + 0.125 = 0.75, with the
            // null-energy interval still counted.
            StationDatabase.Run(new DbTaskAddOrUpdateLoadProfileData(dayB.AddMinutes(15), chargingId, null, 3, 0.125f));

            DateTime endUtc = TimeZoneRules.NowUTC();
            StationDatabase.Run(new DbTaskCloseChargingRecord(chargingId, endUtc));
            // Sums are calculated up to one minute past the close, so the record just closed is
            // included.
            StationDatabase.Run(new DbTaskCalculateChargingSums(endUtc.AddMinutes(1)));

            ChargingDal.ChargingListRow row = StationDatabase.Run(new DbTaskGetChargingList(nowUtc.Year, nowUtc.Month)).Result.Single(r => r.ChargingId == chargingId);
            Assert.Equal(5.25f, row.ConsumedEnergy);
            Assert.Equal(0.75f, row.ChargingCosts);
            // The station's own user is listed under the name "unknown".
            Assert.Equal("unknown", row.Username);
            Assert.Equal(endUtc, row.End, TimeSpan.FromMilliseconds(1));
            Assert.True(row.Start <= endUtc && row.Start >= nowUtc.AddSeconds(-1));

            DateTime localA = TimeZoneRules.ToLocalTime(dayA), localB = TimeZoneRules.ToLocalTime(dayB);
            var month = StationDatabase.Run(new DbTaskGetChargingDataForGraph(ChargingDal.ReportTypeEnum.Energy, ChargingDal.ReportIntervalEnum.Month, localA.Year, localA.Month, true)).Result;
            // Month rows are indexed by local day minus 1; day A's 3.0 is in LT because it was
            // recorded under tariff 2.
            Assert.Equal(3.0f, ((ChargingDal.ChargingGraphMTRow)month[localA.Day - 1]).LT);
            var costs = StationDatabase.Run(new DbTaskGetChargingDataForGraph(ChargingDal.ReportTypeEnum.Costs, ChargingDal.ReportIntervalEnum.Year, localB.Year, 0, true)).Result;
            // Year rows are indexed by local month minus 1; day B's costs of 0.125 + 0.125 are in
            // HT.
            Assert.Equal(0.25f, ((ChargingDal.ChargingGraphMTRow)costs[localB.Month - 1]).HT);
            Assert.Equal(5.25f, StationDatabase.Run(new DbTaskGetLifetimeConsumedEnergy()).Result.TotalEnergy);

            DashboardDataBundle dashboard = StationDatabase.Run(new DbTaskGetDashboardData()).Result;
            Assert.Equal(5.25f, dashboard.BasicChargingData.ConsumedEnergy);
            Assert.Equal(TimeZoneRules.ToLocalTime(endUtc), dashboard.BasicChargingData.Ended, TimeSpan.FromMilliseconds(1));
            Assert.Equal(5.25f, dashboard.ThisMonthStats.Energy);
            Assert.Equal(0.75f, dashboard.ThisMonthStats.Costs);
            Assert.Equal(14, StationDatabase.Run(new DbTaskGetRatioDailyCharge()).Result);            // 1 day of 7
            Assert.Equal(43, StationDatabase.Run(new DbTaskGetPercentOfHighTariffCharging()).Result);  // 2.25 of 5.25 in tariff 3
        }

        [Fact]
        public void EventsAreStoredAndPrunedToTheNewest7000()
        {
            // 7003 events are queued without waiting. The test relies on tasks of one priority
            // running in order, so waiting for the last one below means these are stored as well;
            // the event types cycle through 100 to 106.
            for (int i = 0; i < 7003; i++)
                DatabaseQueue.Instance.ExecuteAsync(new DbTaskStoreEvent(100 + i % 7, "SOCKET1", "event " + i), DbTaskPriority.Low);
            StationDatabase.Run(new DbTaskStoreEvent(42, "SOCKET1", "last event"), DbTaskPriority.Low);
            long last = StationDatabase.Scalar("SELECT MAX(ID) FROM Events");
            // Type 42 is used only by the last event, so it must have the highest ID.
            Assert.Equal(42, StationDatabase.Scalar("SELECT EventType FROM Events WHERE ID = ?", last));
            Assert.True(StationDatabase.Scalar("SELECT COUNT(*) FROM Events") > 7000);

            // A cutoff one year back removes no recent events by age, so only the cap of 7000
            // applies.
            StationDatabase.Run(new DbTaskDeleteOldRecords(TimeZoneRules.NowUTC().AddYears(-1)));
            Assert.Equal(7000, StationDatabase.Scalar("SELECT COUNT(*) FROM Events"));
            // The newest rows are kept: if the highest ID is 9000, the lowest left is 9000 - 6999
            // = 2001.
            Assert.Equal(last - 6999, StationDatabase.Scalar("SELECT MIN(ID) FROM Events"));
        }

        [Fact]
        public void LocalChargingScheduleIsSavedAndReadBack()
        {
            // 16 A for hours 0 to 5 and 8 A for the other 18 hours.
            int[] plan = Enumerable.Range(0, 24).Select(h => h < 6 ? 16 : 8).ToArray();
            Assert.True(StationDatabase.Run(new DbTaskSaveChargingSchedule(ChargingScheduleTypeEnum.ManualPlan, plan)).Result);
            Assert.Equal(plan, StationDatabase.Run(new DbTaskGetChargingSchedule(ChargingScheduleTypeEnum.ManualPlan, 6)).Result);

            // The maximum current drops to 10: the stored plan is clamped, one row per hour.
            Assert.True(StationDatabase.Run(new DbTaskUpdateChargingSchedule(ChargingScheduleTypeEnum.ManualPlan, 6, 10)).Result);
            // Clamping to 10 turns the 16s into 10 and leaves the 8s as they are.
            Assert.Equal(plan.Select(a => Math.Min(a, 10)).ToArray(), StationDatabase.Run(new DbTaskGetChargingSchedule(ChargingScheduleTypeEnum.ManualPlan, 6)).Result);
            // Still 24 rows, so the update changed rows in place instead of adding new ones.
            Assert.Equal(24, StationDatabase.Scalar("SELECT COUNT(*) FROM ChargingScheduleLocal WHERE ScheduleTypeId = 1"));

            Assert.True(StationDatabase.Run(new DbTaskSaveChargingSchedule(ChargingScheduleTypeEnum.UniversalDay, Enumerable.Repeat(13, 24).ToArray())).Result);
            // After a universal-day plan of 13 A is saved, the scheduled maximum reads 13, not the
            // manual plan's 10 or 8.
            Assert.Equal(13, StationDatabase.Run(new DbTaskGetScheduledMaxCurrent(6)).Result);
        }
    }
}
