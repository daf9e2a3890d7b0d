/*
 * Stores and summarizes home charging sessions in a local database, using DbAccess commands with
 * positional ? parameters. A Charging row is opened with its start time and user, later gets an
 * end time, and is then filled with energy, cost and low-tariff share summed from its
 * ConsumedEnergy samples. Those samples are also rolled up per local day and tariff into
 * ConsumedEnergySums, which feeds the graph and lifetime-energy reports. The methods catch and log
 * their database exceptions and return default, null, 0 or false values instead of throwing.
 * Per-charging sums are only written after End is set, and daily sums only cover days before
 * today.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Diagnostics;
using System.Data;
using System.Data.Common;

using iAnywhere.Data.UltraLite;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
    public static class ChargingDal
    {
        /// <summary>
        /// Logger used by the methods below; errors are logged here instead of being rethrown, so a
        /// failed call shows only in the log and in the fallback return value.
        /// </summary>
        private static Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger _log = Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger.GetLogger();

        /// <summary>
        /// Taken only by GetChargingId, so two calls of that method in this process cannot
        /// interleave their insert and MAX query; the other methods take no lock.
        /// </summary>
        private static object _lockCharging = new object();

        #region Database data access
        /// <summary>
        /// Opens a new charging: it inserts a Charging row stamped with the current UTC time and
        /// the user, then reads back MAX(ChargingId) as the id. The lock keeps another call of this
        /// method from inserting between the two statements. Any failure, including a failed insert
        /// or a maximum the int cast rejects, is logged and yields 0.
        /// </summary>
        internal static int GetChargingId(DbAccess dbAccess, int userId)
        {
            lock (_lockCharging)
            {
                try
                {
                    _log.Debug("GetChargingId started");
                    // The two ? placeholders are filled by position, so pNowUtc must be added
                    // before pUserId.
                    string sqlInsertCharging = "INSERT INTO Charging (" + Utils.DbObjectName("Start") + ", UserId) VALUES (?, ?)";

                    using (DbCommand cmdInsertCharging = dbAccess.GetCommand(sqlInsertCharging))
                    {
                        DbParameter pNowUtc = cmdInsertCharging.CreateParameter();
                        pNowUtc.DbType = DbType.DateTime;
                        pNowUtc.Direction = ParameterDirection.Input;
                        // Start is stored in UTC; readers such as GetLastFinishedCharging convert
                        // it with TimeZoneRules.ToLocalTime.
                        pNowUtc.Value = TimeZoneRules.NowUTC();
                        cmdInsertCharging.Parameters.Add(pNowUtc);

                        DbParameter pUserId = cmdInsertCharging.CreateParameter();
                        pUserId.DbType = DbType.String;
                        pUserId.Direction = ParameterDirection.Input;
                        pUserId.Value = userId;
                        cmdInsertCharging.Parameters.Add(pUserId);

                        int num = dbAccess.ExecuteNonQuery(cmdInsertCharging);
                    }

                    Object result = null;
                    // The insert does not hand back its id, so the id is taken as the highest
                    // value in the table after the insert.
                    string sqlMaxChargingId = "SELECT MAX(ChargingId) FROM Charging";
                    using (DbCommand cmdMaxChargingId = dbAccess.GetCommand(sqlMaxChargingId))
                    {
                        result = dbAccess.ExecuteScalar(cmdMaxChargingId);
                    }

                    // A NULL maximum or a result of a type other than int makes this unboxing cast
                    // throw, which the catch turns into 0.
                    return (int)result;
                }
                catch (Exception ex)
                {
                    _log.ErrorException("", ex);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Sets End of one charging to the given UTC time, filling the placeholders in order: end
        /// time, then id. An unknown id updates nothing, and errors are only logged, so the caller
        /// gets no sign either way. Once End is set, WriteSumsForCharging can pick the row up and
        /// GetProbableChargingId no longer returns it.
        /// </summary>
        internal static void CloseChargingRecord(DbAccess dbAccess, int chargingId, DateTime chargingEndedUtc)
        {
            try
            {
                string sqlUpdateCharging = "UPDATE Charging SET " + Utils.DbObjectName("End") + " = ? WHERE ChargingId = ?";

                using (DbCommand cmdUpdateCharging = dbAccess.GetCommand(sqlUpdateCharging))
                {
                    DbParameter pNowUtc = cmdUpdateCharging.CreateParameter();
                    pNowUtc.DbType = DbType.DateTime;
                    pNowUtc.Direction = ParameterDirection.Input;
                    pNowUtc.Value = chargingEndedUtc;
                    cmdUpdateCharging.Parameters.Add(pNowUtc);

                    DbParameter pChargingId = cmdUpdateCharging.CreateParameter();
                    pChargingId.DbType = DbType.Int32;
                    pChargingId.Direction = ParameterDirection.Input;
                    pChargingId.Value = chargingId;
                    cmdUpdateCharging.Parameters.Add(pChargingId);

                    int num = dbAccess.ExecuteNonQuery(cmdUpdateCharging);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// Fills ChargedAmount, ChargingCosts and PercentInLowTariff for each charging that ended
        /// before earlierThanUTC and still has all three NULL. The NULL test makes the work
        /// resumable: once a row's update succeeds, later calls skip it. Returns false only when
        /// the id query fails; a failure on one charging is logged and the loop goes on, leaving
        /// that row NULL so a later call retries it.
        /// </summary>
        internal static bool WriteSumsForCharging(DbAccess dbAccess, DateTime earlierThanUTC)
        {
            // #1 find all chargingIds that do not have closed sums
            List<int> chargingIds = new List<int>();

            Stopwatch watch = new Stopwatch();
            watch.Start();

            try
            {
                // End < ? is not true for a NULL End, so open chargings are never selected here.
                string sqlSelectChargingIds = "SELECT ChargingId FROM Charging WHERE " + Utils.DbObjectName("End") + " < ? AND ChargedAmount IS NULL AND ChargingCosts IS NULL AND PercentInLowTariff IS NULL";

                using (DbCommand cmdSelectChargingIds = dbAccess.GetCommand(sqlSelectChargingIds))
                {
                    DbParameter pUtcDate = cmdSelectChargingIds.CreateParameter();
                    pUtcDate.DbType = DbType.DateTime;
                    pUtcDate.Direction = ParameterDirection.Input;
                    pUtcDate.Value = earlierThanUTC;
                    cmdSelectChargingIds.Parameters.Add(pUtcDate);

                    using (DbDataReader reader = dbAccess.ExecuteReader(cmdSelectChargingIds))
                    {
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                                chargingIds.Add(reader.GetInt32(0));
                        }
                    }
                }

                watch.Stop();
                watch.Reset();
                watch.Start();
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
                return false;
            }

            _log.Debug("WriteSumsForCharging num of Ids: " + chargingIds.Count.ToString());

            // Ids are collected first and that reader is closed before any update, so Charging is
            // not modified while it is being read.
            foreach (int chargingId in chargingIds)
            {
                try
                {
                    // #2 write sums for these records                   
                    string sql = "select tarifftypeid, cost, energyactive from consumedenergy where chargingid = " + chargingId.ToString();

                    // countAll counts every sample row of the charging and countHt only those with
                    // the high tariff id; samples with a NULL or other tariff count as not high.
                    int countAll = 0;
                    int countHt = 0;

                    float sumCost = 0f;
                    float sumEnergyActive = 0f;

                    using (DbCommand cmdSum = dbAccess.GetCommand(sql))
                    {
                        using (DbDataReader reader = dbAccess.ExecuteReader(cmdSum))
                        {
                            while (reader.Read())
                            {
                                countAll++;

                                if (!reader.IsDBNull(0))
                                {
                                    int tariffId = 0;
                                    // TariffTypeId is read as a 16-bit value, matching the Int16
                                    // parameter with which AddOrUpdateLoadProfileData writes it.
                                    tariffId = reader.GetInt16(0);
                                    if (tariffId == Const.HighTariffId)
                                        countHt++;
                                }

                                // NULL cost or energy values add nothing to the sums, but their
                                // rows still count in countAll and so weigh in the tariff share.
                                if (!reader.IsDBNull(1))
                                {
                                    float sdCost = (float)reader.GetDouble(1);
                                    sumCost += sdCost;
                                }

                                if (!reader.IsDBNull(2))
                                {
                                    float sdEnergyActive = (float)reader.GetDouble(2);
                                    sumEnergyActive += sdEnergyActive;
                                }
                            }
                        }
                    }

                    // percentLt is a fraction from 0 to 1, not a percent: 10 samples with 3
                    // high-tariff ones give (10 - 3) / 10 = 0.7. A charging without samples keeps
                    // 0 here and sums of 0, which still fills its NULL columns so it is not
                    // selected again. GetChargingList multiplies the stored fraction by 100.
                    float percentLt = 0f;
                    if (countAll > 0)
                        percentLt = ((float)(countAll - countHt)) / ((float)countAll);

                    // Placeholders are filled in order: energy, cost, then share; the id is
                    // concatenated as an integer literal.
                    sql = "update charging set ChargedAmount = ?, ChargingCosts = ?, PercentInLowTariff = ? where ChargingId = " + chargingId.ToString();
                    using (DbCommand cmdUpdate = dbAccess.GetCommand(sql))
                    {
                        DbParameter pChargedAmount = cmdUpdate.CreateParameter();
                        pChargedAmount.DbType = DbType.Single;
                        pChargedAmount.Direction = ParameterDirection.Input;
                        pChargedAmount.Value = sumEnergyActive;
                        cmdUpdate.Parameters.Add(pChargedAmount);

                        DbParameter pChargingCosts = cmdUpdate.CreateParameter();
                        pChargingCosts.DbType = DbType.Single;
                        pChargingCosts.Direction = ParameterDirection.Input;
                        pChargingCosts.Value = sumCost;
                        cmdUpdate.Parameters.Add(pChargingCosts);

                        DbParameter pPercentLt = cmdUpdate.CreateParameter();
                        pPercentLt.DbType = DbType.Single;
                        pPercentLt.Direction = ParameterDirection.Input;
                        pPercentLt.Value = percentLt;
                        cmdUpdate.Parameters.Add(pPercentLt);

                        int num = dbAccess.ExecuteNonQuery(cmdUpdate);
                    }
                }
                catch (Exception e)
                {
                    _log.ErrorException("", e);
                }
            }

            // true means the id list was read; it does not report whether each update succeeded.
            return true;
        }

        /// <summary>
        /// Returns the highest ChargingId only while that charging is still open (End NULL);
        /// returns null when the newest charging is closed, the table is empty or the query fails.
        /// Only the top row is examined, so an older open charging behind a closed newer one is not
        /// returned.
        /// </summary>
        internal static int? GetProbableChargingId(DbAccess dbAccess)
        {
            int? chargingId = null;

            try
            {
                // TOP 1 with ORDER BY ChargingId DESC reads the newest row; End is selected only
                // to test it for NULL.
                string sqlSelect = "SELECT TOP 1 ChargingId, " + Utils.DbObjectName("End") + @"
                                                            FROM   Charging
                                                            ORDER BY ChargingId DESC";

                using (DbCommand cmdSelect = dbAccess.GetCommand(sqlSelect))
                {
                    using (DbDataReader reader = dbAccess.ExecuteReader(cmdSelect))
                    {
                        if (reader.Read())
                        {
                            if (!reader.IsDBNull(0) && reader.IsDBNull(1))
                            {
                                chargingId = reader.GetInt32(0);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }

            return chargingId;
        }

        /// <summary>
        /// Writes one energy sample keyed by its UTC timestamp: a ConsumedEnergy row with the same
        /// Tstamp is overwritten, otherwise a new row is inserted, so resending a sample does not
        /// duplicate it. The local timestamp is stored next to the UTC one for the day-based
        /// queries in GetPercentOfHighTariffCharging and WriteConsumedEnergySums. A null chargingId
        /// is still written, as NULL, after a warning.
        /// </summary>
        internal static void AddOrUpdateLoadProfileData(DbAccess dbAccess, DateTime timeStampUTC, int? chargingId, float? energyActive, short tariffTypeId, float cost)
        {
            // Stays 0 when no row matches or the lookup throws; 0 then selects the INSERT branch.
            int consumedEnergyId = 0;

            try
            {
                // #1 see if the record already exists
                string sqlSelect = "SELECT ConsumedEnergyId FROM ConsumedEnergy WHERE Tstamp = ?";

                using (DbCommand cmdSelect = dbAccess.GetCommand(sqlSelect))
                {
                    DbParameter pParam = cmdSelect.CreateParameter();
                    pParam.DbType = DbType.DateTime;
                    pParam.Direction = ParameterDirection.Input;
                    pParam.Value = timeStampUTC;
                    cmdSelect.Parameters.Add(pParam);

                    using (DbDataReader reader = dbAccess.ExecuteReader(cmdSelect))
                    {
                        // Only the first returned row is used; if several rows share the
                        // timestamp, that one is updated.
                        bool read = reader.Read();
                        if (read)
                        {
                            if (!reader.IsDBNull(0))
                                consumedEnergyId = reader.GetInt32(0);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }

            // #2 write the data
            DateTime timeStampLocal = TimeZoneRules.ToLocalTime(timeStampUTC);

            // The sample is still written when chargingId is null; the warning is the only trace
            // of it.
            if (!chargingId.HasValue)
                _log.Warn("AddOrUpdateChargingData was called with chargingId = null!");

            try
            {
                string sql = "";

                // Both statements list the same six columns in the same order, so one parameter
                // sequence serves either; a change to one column list must be mirrored in the
                // other and in the order the parameters are added.
                if (consumedEnergyId > 0)
                    sql = "UPDATE ConsumedEnergy SET ChargingId = ?, TStamp = ?, EnergyActive = ?, TariffTypeId = ?, Cost = ?, TStampLocal = ? WHERE ConsumedEnergyId = " + consumedEnergyId;
                else
                    sql = "INSERT INTO ConsumedEnergy (ChargingId, TStamp, EnergyActive, TariffTypeId, Cost, TStampLocal) VALUES (?, ?, ?, ?, ?, ?)";

                string sqlTemplate;
                // The template repeats the chosen statement with literal values so the debug log
                // shows what is written; it is never executed.
                if (consumedEnergyId > 0)
                    sqlTemplate = "AddOrUpdateLoadProfileData: UPDATE ConsumedEnergy SET ChargingId = {0}, TStamp = {1}, EnergyActive = {2}, TariffTypeId = {3}, Cost = {4}, TStampLocal = {5} WHERE ConsumedEnergyId = " + consumedEnergyId;
                else
                    sqlTemplate = "AddOrUpdateLoadProfileData: INSERT INTO ConsumedEnergy (ChargingId, TStamp, EnergyActive, TariffTypeId, Cost, TStampLocal) VALUES ({0}, {1}, {2}, {3}, {4}, {5})";

                string debugStatement = String.Format(sqlTemplate, 
                                                        new object[] { 
                                                        !chargingId.HasValue?"NULL":chargingId.ToString(), 
                                                        timeStampUTC.ToString(), 
                                                        !energyActive.HasValue?"NULL":energyActive.ToString(), 
                                                        tariffTypeId.ToString(), 
                                                        cost.ToString(), 
                                                        timeStampLocal.ToString()
                                                    });

                _log.Debug(debugStatement);

                // Parameters are added in placeholder order: ChargingId, TStamp, EnergyActive,
                // TariffTypeId, Cost, TStampLocal.
                using (DbCommand cmdUpdate = dbAccess.GetCommand(sql))
                {
                    DbParameter pChargingId = cmdUpdate.CreateParameter();
                    pChargingId.DbType = DbType.Int32;
                    pChargingId.Direction = ParameterDirection.Input;
                    // A null chargingId is sent as DBNull.Value so the column gets SQL NULL.
                    if (!chargingId.HasValue)
                        pChargingId.Value = DBNull.Value;
                    else
                        pChargingId.Value = chargingId;
                    cmdUpdate.Parameters.Add(pChargingId);


                    DbParameter pTStamp = cmdUpdate.CreateParameter();
                    pTStamp.DbType = DbType.DateTime;
                    pTStamp.Direction = ParameterDirection.Input;
                    pTStamp.Value = timeStampUTC;
                    cmdUpdate.Parameters.Add(pTStamp);


                    DbParameter pEnergyActive = cmdUpdate.CreateParameter();
                    pEnergyActive.DbType = DbType.Single;
                    pEnergyActive.Direction = ParameterDirection.Input;
                    pEnergyActive.Value = energyActive;
                    cmdUpdate.Parameters.Add(pEnergyActive);


                    DbParameter pTariffTypeId = cmdUpdate.CreateParameter();
                    // TariffTypeId goes in as Int16; WriteSumsForCharging and
                    // GetPercentOfHighTariffCharging read it back with GetInt16.
                    pTariffTypeId.DbType = DbType.Int16;
                    pTariffTypeId.Direction = ParameterDirection.Input;
                    pTariffTypeId.Value = tariffTypeId;
                    cmdUpdate.Parameters.Add(pTariffTypeId);


                    DbParameter pCost = cmdUpdate.CreateParameter();
                    pCost.DbType = DbType.Single;
                    pCost.Direction = ParameterDirection.Input;
                    pCost.Value = cost;
                    cmdUpdate.Parameters.Add(pCost);


                    DbParameter pTStampLocal = cmdUpdate.CreateParameter();
                    pTStampLocal.DbType = DbType.DateTime;
                    pTStampLocal.Direction = ParameterDirection.Input;
                    pTStampLocal.Value = timeStampLocal;
                    cmdUpdate.Parameters.Add(pTStampLocal);

                    int num = dbAccess.ExecuteNonQuery(cmdUpdate);
                }
            }
            catch (Exception ex)
            {
                // The failing statement is rebuilt with its values so the error log shows what
                // could not be written; the exception is not rethrown.
                string errorText;
                if (consumedEnergyId > 0)
                    errorText = "Exception while executing UPDATE ConsumedEnergy SET ChargingId = {0}, TStamp = {1}, EnergyActive = {2}, TariffTypeId = {3}, Cost = {4}, TStampLocal = {5} WHERE ConsumedEnergyId = " + consumedEnergyId;
                else
                    errorText = "Exception while executing INSERT INTO ConsumedEnergy (ChargingId, TStamp, EnergyActive, TariffTypeId, Cost, TStampLocal) VALUES ({0}, {1}, {2}, {3}, {4}, {5})";

                string debugStatement = String.Format(errorText,
                                                        new object[] {
                                                        !chargingId.HasValue?"NULL":chargingId.ToString(), 
                                                        timeStampUTC.ToString(), 
                                                        !energyActive.HasValue?"NULL":energyActive.ToString(), 
                                                        tariffTypeId.ToString(), 
                                                        cost.ToString(), 
                                                        timeStampLocal
                                                    });

                _log.ErrorException(debugStatement, ex);
            }
        }

        /// <summary>
        /// Deletes charging rows whose End lies before cutoffDateUTC and logs how many went. Rows
        /// with a NULL End fail the comparison and are kept, so open chargings survive any cutoff.
        /// ConsumedEnergy rows are not touched here.
        /// </summary>
        internal static void DeleteOldChargingRecords(DbAccess dbAccess, DateTime cutoffDateUTC)
        {
            try
            {
                string sql = "DELETE FROM Charging WHERE " + Utils.DbObjectName("End") + " < ?";

                using (DbCommand cmdDelete = dbAccess.GetCommand(sql))
                {
                    DbParameter pCutoffDate = cmdDelete.CreateParameter();
                    pCutoffDate.DbType = DbType.DateTime;
                    pCutoffDate.Direction = ParameterDirection.Input;
                    pCutoffDate.Value = cutoffDateUTC;
                    cmdDelete.Parameters.Add(pCutoffDate);

                    int deletedRows = dbAccess.ExecuteNonQuery(cmdDelete);
                    _log.Info("Deleted " + deletedRows.ToString() + " charging records older than " + cutoffDateUTC.ToLongDateString());
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("Could not delete charging records older than " + cutoffDateUTC.ToLongDateString(), ex);
            }
        }

        /// <summary>
        /// Trims table to at most maxRecords rows by deleting those with the smallest idColumn
        /// values. It counts the rows, finds the id at position excess + 1 in ascending order, and
        /// deletes each row with a smaller id. Example: 1000 rows with maxRecords 800 give an
        /// excess of 200; the 201st smallest id becomes the bound, and the 200 ids below it are
        /// deleted when ids are unique. table and idColumn are put into the SQL text as given.
        /// </summary>
        internal static void DeleteOldRecords(DbAccess dbAccess, string table, string idColumn, int maxRecords)
        {
            // Holds the number of rows to remove, not the row count; it stays 0 when the table is
            // within the limit or counting fails.
            int numberOfRecordsInDb = 0;


            try
            {
                string sql = "SELECT COUNT(" + idColumn + ") FROM " + table;
                // -1 marks that no count was read, which ends the method after logging.
                int recordCount = -1;

                using (DbCommand cmdCount = dbAccess.GetCommand(sql))
                {
                    using (DbDataReader reader = dbAccess.ExecuteReader(cmdCount))
                    {
                        if (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                                recordCount = Convert.ToInt32(reader.GetValue(0));
                        }
                    }
                }

                if (recordCount == -1)
                {
                    _log.Error("DeleteOldRecords: Could not read number of records in " + table);
                    return;
                }

                // A count equal to or below maxRecords leaves nothing to delete.
                if (recordCount > maxRecords)
                {
                    numberOfRecordsInDb = recordCount - maxRecords;
                }
            }
            catch (Exception exc)
            {
                // A count error is logged and leaves numberOfRecordsInDb at 0, so nothing is
                // deleted.
                _log.ErrorException("DeleteOldRecords: Error while trying to read records in " + table, exc);
            }

            if (numberOfRecordsInDb > 0)
            {
                int maxIdToDelete = 0;
                // TOP 1 START AT n returns the single row at position n of the ordered result,
                // counting from 1; n = excess + 1 picks the first row to keep.
                string sql = "SELECT TOP 1 START AT " + (numberOfRecordsInDb + 1).ToString()
                                            + " " + idColumn + "\r\n"
                                            + "FROM " + table + " \r\n"
                                            + "ORDER BY " + idColumn;
                try
                {
                    using (DbCommand cmdDelete = dbAccess.GetCommand(sql))
                    {
                        using (DbDataReader reader = dbAccess.ExecuteReader(cmdDelete))
                        {
                            if (reader.Read())
                            {
                                maxIdToDelete = Convert.ToInt32(reader.GetValue(0));
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    _log.ErrorException("DeleteOldRecords: Error while reading maxId to delete: " + sql, exc);
                }

                // 0 means the bound could not be read, so nothing is deleted.
                if (maxIdToDelete > 0)
                {
                    try
                    {
                        // Strictly less than keeps the bound row itself, which becomes the
                        // smallest id left in the table.
                        sql = "DELETE FROM " + table + " WHERE " + idColumn + " < " + maxIdToDelete.ToString();

                        using (DbCommand cmdDelete = dbAccess.GetCommand(sql))
                        {
                            int deletedRows = dbAccess.ExecuteNonQuery(cmdDelete);
                            _log.Info("DeleteOldRecords: Deleted " + numberOfRecordsInDb.ToString() + " records from " + table);
                        }
                    }
                    catch (Exception exc)
                    {
                        _log.ErrorException("DeleteOldRecords: Error while deleting records from " + table, exc);
                    }
                }
            }
        }

        /// <summary>
        /// Returns start, end and charged amount of the charging with the latest Start among those
        /// with an End, both times converted to local time. When no charging is closed or the query
        /// fails, the BasicChargingData comes back as constructed, with its fields at their
        /// defaults.
        /// </summary>
        internal static BasicChargingData GetLastFinishedCharging(DbAccess dbAccess)
        {
            BasicChargingData data = new BasicChargingData();
            try
            {
                string sql = @"select top 1 " + Utils.DbObjectName("Start") + ", "
                + Utils.DbObjectName("End") + ", ChargedAmount \r\n"
                + "from charging\r\n"
                + "where " + Utils.DbObjectName("End") + " is not null"
                + "\r\n"
                + "order by " + Utils.DbObjectName("Start") + " desc";

                using (DbCommand cmdLast = dbAccess.GetCommand(sql))
                {
                    using (DbDataReader reader = dbAccess.ExecuteReader(cmdLast))
                    {
                        bool read = reader.Read();
                        if (read)
                        {
                            if (!reader.IsDBNull(0))
                                data.Started = TimeZoneRules.ToLocalTime(reader.GetDateTime(0));
                            if (!reader.IsDBNull(1))
                                data.Ended = TimeZoneRules.ToLocalTime(reader.GetDateTime(1));
                            // ChargedAmount stays NULL until WriteSumsForCharging has handled this
                            // charging, so ConsumedEnergy can remain unset for one that finished
                            // recently.
                            if (!reader.IsDBNull(2))
                                data.ConsumedEnergy = (float)reader.GetDouble(2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            return data;
        }

        /// <summary>
        /// Sums charged energy and costs of chargings that started on or after the first day of the
        /// month of dateInAMonth and ended before the first day of the next month. A charging still
        /// open adds nothing because a NULL End fails the test, and SUM ignores chargings whose
        /// sums are still NULL.
        /// </summary>
        internal static MonthlyChargingStatistics GetMonthlyStatistics(DbAccess dbAccess, DateTime dateInAMonth)
        {
            DateTime firstDayOfMonth = new DateTime(dateInAMonth.Year, dateInAMonth.Month, 1);
            // AddMonths keeps the day where it can and clamps it otherwise, so the 31st moves to
            // the last day of the next month; resetting the day to 1 then yields the exclusive
            // upper bound.
            DateTime firstDayOfNextMonth = dateInAMonth.AddMonths(1);
            firstDayOfNextMonth = new DateTime(firstDayOfNextMonth.Year, firstDayOfNextMonth.Month, 1);

            MonthlyChargingStatistics monthlyStatistics = new MonthlyChargingStatistics();
            try
            {
                string sqlSelect = @"select sum(chargedamount), sum(chargingcosts)
                               from charging 
                               where " + Utils.DbObjectName("Start") + " >= ? and " + Utils.DbObjectName("End") + " < ?";

                using (DbCommand cmdSelect = dbAccess.GetCommand(sqlSelect))
                {
                    DbParameter pFirstDayOfMonth = cmdSelect.CreateParameter();
                    pFirstDayOfMonth.DbType = DbType.DateTime;
                    pFirstDayOfMonth.Direction = ParameterDirection.Input;
                    pFirstDayOfMonth.Value = firstDayOfMonth;
                    cmdSelect.Parameters.Add(pFirstDayOfMonth);

                    DbParameter pFirstDayOfNextMonth = cmdSelect.CreateParameter();
                    pFirstDayOfNextMonth.DbType = DbType.DateTime;
                    pFirstDayOfNextMonth.Direction = ParameterDirection.Input;
                    pFirstDayOfNextMonth.Value = firstDayOfNextMonth;
                    cmdSelect.Parameters.Add(pFirstDayOfNextMonth);

                    using (DbDataReader reader = dbAccess.ExecuteReader(cmdSelect))
                    {
                        // The aggregate yields one row; when no charging matches, its sums are
                        // NULL and the statistics keep their default values.
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                                monthlyStatistics.Energy = (float)reader.GetDouble(0);
                            if (!reader.IsDBNull(1))
                                monthlyStatistics.Costs = (float)reader.GetDouble(1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }

            return monthlyStatistics;
        }

        /// <summary>
        /// Computes the percentage of energy consumed in the high tariff compared to all consumed energy
        /// </summary>
        /// <returns>The %</returns>
        internal static int GetPercentOfHighTariffCharging(DbAccess dbAccess)
        {
            // Compares energy per tariff over the samples from local midnight seven days ago up to
            // now, that is, today so far plus the seven days before it. Example: 3.0 in the high
            // tariff and 9.0 in the low tariff give round(100 * 3 / 12) = 25. Tariff ids other
            // than the low and high ones are left out of both sums; with no energy at all the
            // result stays 0.
            int result = 0;

            try
            {
                // get charges from last 7 days
                DateTime now = DateTime.Now;
                // Date drops the time of day, so the window starts at midnight.
                now = now.Date;
                DateTime oneWeekAgoLocal = now.Subtract(new TimeSpan(7, 0, 0, 0));


                // Filtering and grouping in SQL returns at most one summed row per tariff id.
                string sql = @"SELECT TariffTypeId, SUM(EnergyActive) AS EnergyActiveSum
                    FROM ConsumedEnergy
                    WHERE TstampLocal >= ?
                    GROUP BY TariffTypeId";

                double summedLowTariff = 0d;
                double summedHighTariff = 0d;

                using (DbCommand cmd = dbAccess.GetCommand(sql))
                {
                    DbParameter filterTimestamp = cmd.CreateParameter();
                    filterTimestamp.DbType = DbType.DateTime;
                    filterTimestamp.Direction = ParameterDirection.Input;
                    filterTimestamp.Value = oneWeekAgoLocal;
                    cmd.Parameters.Add(filterTimestamp);


                    using (DbDataReader dr = dbAccess.ExecuteReader(cmd))
                    {
                        while (dr.Read())
                        {
                            if (!dr.IsDBNull(0) && !dr.IsDBNull(1))
                            {
                                // A tariff id that cannot be read stays 0 and lands in neither sum
                                // unless 0 equals one of the tariff constants.
                                int tariffTypeId = 0;
                                try
                                {
                                    tariffTypeId = dr.GetInt16(0);
                                }
                                catch (Exception e)
                                {
                                    _log.ErrorException("Could not convert tariff to Int32", e);
                                }

                                if (tariffTypeId == Const.LowTariffId)
                                    summedLowTariff += dr.GetDouble(1);
                                else if (tariffTypeId == Const.HighTariffId)
                                    summedHighTariff += dr.GetDouble(1);
                            }
                        }
                    }
                }

                if (summedHighTariff + summedLowTariff > 0)
                {
                    // Math.Round rounds exact halves to the even neighbour by default, so 12.5
                    // becomes 12.
                    result = (int)Math.Round(100 * summedHighTariff / (summedHighTariff + summedLowTariff));
                }
            }
            catch (Exception e)
            {
                // DataReader.IsDBNull can throw
                _log.ErrorException("", e);
            }

            return result;
        }

        /// <summary>
        /// Computes to how many % the car was charged in the last week
        /// </summary>
        /// <returns>Percentage of days when there was at least one charging</returns>
        internal static int GetRatioDailyCharge(DbAccess dbAccess)
        {
            // daysToCheck is both the length of the window and the divisor of the ratio.
            int result = 0;
            int daysToCheck = 7;
            int numOfChargingDays = 0;

            try
            {
                // The window is computed in UTC: today's UTC date minus six days, so today and the
                // six days before it make seven calendar days.
                DateTime utc = TimeZoneRules.NowUTC();
                utc = utc.Date;
                DateTime dayFrom = utc.Subtract(new TimeSpan(daysToCheck - 1, 0, 0, 0));

                // date(Start) strips the time, so several chargings on one day count once.
                string sql = @"SELECT        count (distinct date(" + Utils.DbObjectName("Start") + @"))
                                 FROM            Charging
                                 WHERE       " + Utils.DbObjectName("Start") + " >= ?";

                using (DbCommand cmd = dbAccess.GetCommand(sql))
                {

                    DbParameter filterTimestamp = cmd.CreateParameter();
                    filterTimestamp.DbType = DbType.DateTime;
                    filterTimestamp.Direction = ParameterDirection.Input;
                    filterTimestamp.Value = dayFrom;
                    cmd.Parameters.Add(filterTimestamp);

                    using (DbDataReader dr = dbAccess.ExecuteReader(cmd))
                    {
                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                            {
                                // The unboxing cast needs the provider to return COUNT as an int;
                                // any other type throws and the result stays 0.
                                numOfChargingDays = (int)dr.GetValue(0);
                            }
                        }
                    }
                }

                // Example: chargings on 5 of the 7 days give round(500 / 7) = round(71.43) = 71; a
                // charging on each day gives 100.
                result = (int)Math.Round((double)(100 * numOfChargingDays) / (double)daysToCheck);
            }
            catch (Exception e)
            {
                // DataReader.IsDBNull can throw
                _log.ErrorException("", e);
            }

            return result;
        }

        /// <summary>
        /// Rolls ConsumedEnergy up into one ConsumedEnergySums row per local day and tariff, with
        /// summed cost and energy. It resumes after the latest day already in ConsumedEnergySums
        /// and stops before today's local date, so a finished day is written once and today waits
        /// until it is over. On a first run, with an empty sums table, all samples before today are
        /// summed.
        /// </summary>
        internal static void WriteConsumedEnergySums(DbAccess dbAccess)
        {
            // #1 find last written date
            DateTime? lastSumDate = null;

            Stopwatch watch = new Stopwatch();
            watch.Start();

            // MAX over the local day column tells where the previous run stopped.
            string sql = @"select MAX(LocalDate)
                                from ConsumedEnergySums";
            try
            {
                using (DbCommand cmdLastSumDate = dbAccess.GetCommand(sql))
                {
                    using (DbDataReader reader = dbAccess.ExecuteReader(cmdLastSumDate))
                    {
                        while (reader.Read())
                        {
                            // AddDays(1) turns the last summed day into the first day still to
                            // sum; with no rows MAX gives NULL and lastSumDate stays null.
                            if (!reader.IsDBNull(0))
                                lastSumDate = reader.GetDateTime(0).AddDays(1);
                        }
                    }
                }

                watch.Stop();
                _log.Debug("WriteConsumedEnergySums #1: {0} ms", new object[] { watch.ElapsedMilliseconds });
                watch.Reset();
                watch.Start();
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                // Without knowing the last summed day nothing is written, so no day is inserted
                // twice.
                return;
            }
            
            // #2 Summarize ConsumedEnergy to ConsumedEnergySums
            // Note: Using the LocalDate column in the select and where statements results
            // in every date being converted from DateTime to String and back, which is very
            // slow. So instead, we select the date portion out of TStamp
            string sqlSelect = @"select DATE(TstampLocal) as RecordDate, TariffTypeId, SUM(Cost) as SumCost, SUM(EnergyActive) as SumEnergyActive
                                    from ConsumedEnergy ";
            // The number of ? placeholders depends on the branch; the parameters are added in the
            // same order, the lower bound only when it exists.
            if (!lastSumDate.HasValue)
            {
                sqlSelect += "where TstampLocal < ?";
            }
            else
            {
                sqlSelect += "where TstampLocal >= ? AND TstampLocal < ?";
            }

            // Grouping by day and tariff yields one output row per pair, matching one insert each.
            sqlSelect += " group by DATE(TstampLocal), TariffTypeId";

            // The upper bound "today" is the local date, as it is compared with TstampLocal.
            DateTime today = TimeZoneRules.ToLocalTime(TimeZoneRules.NowUTC()).Date;

            string debug;
            if (!lastSumDate.HasValue)
                debug = (sqlSelect + "; Parameter: " + today.ToString("dd.MM.yyyy HH:mm:ss"));
            else
                debug = (sqlSelect + String.Format("; Parameters: {0}, {1}", lastSumDate.Value.ToString("dd.MM.yyyy HH:mm:ss"), today.ToString("dd.MM.yyyy HH:mm:ss")));

            _log.Debug("WriteConsumedEnergySums sumsSql: " + debug);

            try
            {
                using (DbCommand cmdSum = dbAccess.GetCommand(sqlSelect))
                {
                    // Added first because the lower bound's ? comes before the upper bound's in
                    // the SQL.
                    if (lastSumDate.HasValue)
                    {
                        DbParameter pLocalDate = cmdSum.CreateParameter();
                        pLocalDate.DbType = DbType.DateTime;
                        pLocalDate.Direction = ParameterDirection.Input;
                        pLocalDate.Value = lastSumDate;
                        cmdSum.Parameters.Add(pLocalDate);
                    }

                    DbParameter pTodaysDate = cmdSum.CreateParameter();
                    pTodaysDate.DbType = DbType.DateTime;
                    pTodaysDate.Direction = ParameterDirection.Input;
                    pTodaysDate.Value = today;
                    cmdSum.Parameters.Add(pTodaysDate);

                    using (DbDataReader reader = dbAccess.ExecuteReader(cmdSum))
                    {
                        // The insert command is prepared once and run for each summary row, with
                        // its parameter values replaced before each execution.
                        sql = "INSERT INTO ConsumedEnergySums (LocalDate, TariffTypeId, ConsumedEnergy, Costs) VALUES (?, ?, ?, ?)";

                        using (DbCommand cmdInsert = dbAccess.GetCommand(sql))
                        {
                            DbParameter pLocalDate = cmdSum.CreateParameter();
                            pLocalDate.DbType = DbType.DateTime;
                            pLocalDate.Direction = ParameterDirection.Input;
                            cmdInsert.Parameters.Add(pLocalDate);

                            DbParameter pTariffTypeId = cmdSum.CreateParameter();
                            pTariffTypeId.DbType = DbType.Int32;
                            pTariffTypeId.Direction = ParameterDirection.Input;
                            cmdInsert.Parameters.Add(pTariffTypeId);

                            DbParameter pConsumedEnergy = cmdSum.CreateParameter();
                            pConsumedEnergy.DbType = DbType.Single;
                            pConsumedEnergy.Direction = ParameterDirection.Input;
                            cmdInsert.Parameters.Add(pConsumedEnergy);

                            DbParameter pCosts = cmdSum.CreateParameter();
                            pCosts.DbType = DbType.Single;
                            pCosts.Direction = ParameterDirection.Input;
                            cmdInsert.Parameters.Add(pCosts);

                            while (reader.Read())
                            {
                                try
                                {
                                    // Rows without a date or tariff are skipped; NULL sums are
                                    // written as 0 instead.
                                    if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                                    {
                                        pLocalDate.Value = reader.GetDateTime(0);
                                        pTariffTypeId.Value = reader.GetInt32(1);

                                        // Columns 2 and 3 are SumCost and SumEnergyActive, while
                                        // the insert lists ConsumedEnergy before Costs; the
                                        // parameter objects route each sum to its column.
                                        if (reader.IsDBNull(2))
                                            pCosts.Value = 0;
                                        else
                                            pCosts.Value = reader.GetFloat(2);

                                        if (reader.IsDBNull(3))
                                            pConsumedEnergy.Value = 0;
                                        else
                                            pConsumedEnergy.Value = reader.GetFloat(3);

                                        // A failing insert is caught for this row only, so later
                                        // days are still written; a day whose insert failed is not
                                        // picked up again once a later day is stored, because the
                                        // next run starts after the newest stored day.
                                        int num = dbAccess.ExecuteNonQuery(cmdInsert);

                                        string debugStatement = String.Format("WriteConsumedEnergySums #2: INSERT INTO ConsumedEnergySums (LocalDate, TariffTypeId, ConsumedEnergy, Costs) VALUES ('{0}', {1}, {2}, {3}) at {4}ms",
                                                                             new object[] {
                                                                            pLocalDate.Value,
                                                                            pTariffTypeId.Value,
                                                                            pConsumedEnergy.Value,
                                                                            pCosts.Value,
                                                                            watch.ElapsedMilliseconds});
                                        _log.Debug(debugStatement);
                                    }
                                }
                                catch (Exception e)
                                {
                                    _log.ErrorException("Can't read one of the sums", e);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        /// <summary>
        /// Represents which data to select for charging graph construction.
        /// </summary>
        public enum ReportTypeEnum
        {
            /// <summary>
            /// Should the graph be of the amount of energy consumed?
            /// </summary>
            Energy,
            /// <summary>
            /// Should the graph be of the costs of the consumed energy?
            /// </summary>
            Costs
        }

        /// <summary>
        /// Specifies what data should be shown in a graph - data for all charges in a month, 
        /// or data for all charges in a year. Additionally we can see the same graph without taking into account
        /// multiple tariffs.
        /// </summary>
        public enum ReportIntervalEnum
        {
            /// <summary>
            /// Data for a whole month is shown in a graph, grouped by day.
            /// </summary>
            Month,
            /// <summary>
            /// Data for a whole year is shown in a graph, grouped by month.
            /// </summary>
            Year
        }

        /// <summary>
        /// A class that holds date and data array for a charging graph.
        /// </summary>
        public class ChargingGraphData
        {
            /// <summary>
            /// The dates of each interval.
            /// </summary>
            public DateTime[] Dates = null;
            public List<float[]> GraphData = null;
        }

        /// <summary>
        /// A single row in ChargingGraphData, without tariff consideration
        /// </summary>
        public class ChargingGraphSTRow : IChargingGraphRow
        {
            public float ST = 0f;

            public string Date { get; set; }
        }

        /// <summary>
        /// A single row in ChargingGraphData, including two tariff types (low/LT and high/HT)
        /// </summary>
        public class ChargingGraphMTRow : IChargingGraphRow
        {
            public float HT = 0f;
            public float LT = 0f;

            public string Date { get; set; }
        }

        public interface IChargingGraphRow
        {
            string Date { get; set; } 
        }

        /// <summary>
        /// Builds one row per month of year, or per day of the given month, each labelled, then
        /// fills the rows from ConsumedEnergySums with summed energy or costs. With
        /// useMultipleTariffs the rows are ChargingGraphMTRow, the low tariff goes to LT and any
        /// other tariff id to HT; otherwise ChargingGraphSTRow rows get the value in ST. Periods
        /// without data keep 0. On an error the array filled so far is returned, or null if the
        /// failure came before it was created.
        /// </summary>
        internal static IChargingGraphRow[] GetChargingDataForGraph(DbAccess dbAccess, ReportTypeEnum reportType, ReportIntervalEnum reportInterval, int year, int month, bool useMultipleTariffs)
        {
            IChargingGraphRow[] graphResult = null;
            int maxItems;

            try
            {
                string select = "";
                string groupOrder = "";
                maxItems = 0;

                // Only one aggregate is selected, so column 2 holds the value whichever report
                // type is chosen.
                if (reportType == ReportTypeEnum.Energy)
                {
                    select = "SUM(ConsumedEnergy) AS EnergySum";
                }
                else if (reportType == ReportTypeEnum.Costs)
                {
                    select = "SUM(Costs) AS CostSum";
                }

                // year and month are concatenated as integers; month is used only for the Month
                // interval.
                if (reportInterval == ReportIntervalEnum.Year)
                {
                    groupOrder = @"SELECT DATEPART(month, LocalDate) AS Month, TariffTypeId, " + select + @"
                    FROM ConsumedEnergySums
                    WHERE (DATEPART(year, LocalDate) = " + year + @")
                    GROUP BY DATEPART(month, LocalDate), TariffTypeId
                    ORDER BY TariffTypeId, Month";
                    maxItems = 12;
                }
                else if (reportInterval == ReportIntervalEnum.Month)
                {
                    groupOrder = @"SELECT DATEPART(day, LocalDate) AS Day, TariffTypeId, " + select + @"
                    FROM ConsumedEnergySums
                    WHERE (DATEPART(year, LocalDate) = " + year + @") AND (DATEPART(month, LocalDate) = " + month + @")
                    GROUP BY DATEPART(day, LocalDate), TariffTypeId
                    ORDER BY TariffTypeId, Day";
                    // DaysInMonth throws for a month outside 1-12, which lands in the catch with
                    // graphResult still null.
                    maxItems = DateTime.DaysInMonth(year, month);
                }

                // initialize resulting structure
                graphResult = new IChargingGraphRow[maxItems];

                // Each slot is created first, so the array has no null entries and periods without
                // data show 0.
                for (int i = 0; i < maxItems; i++)
                {
                    IChargingGraphRow graphData;

                    if (useMultipleTariffs) graphData = new ChargingGraphMTRow();
                    else graphData = new ChargingGraphSTRow();

                    if (reportInterval == ReportIntervalEnum.Year)
                        graphData.Date = String.Format("{0:MMM}", new DateTime(year, i + 1, 1));
                    else if (reportInterval == ReportIntervalEnum.Month)
                        graphData.Date = String.Format("{0:dd.MM.yyyy}", new DateTime(year, month, i + 1));

                    graphResult[i] = graphData;
                }

                // open DB reading
                using (DbCommand cmd = dbAccess.GetCommand(groupOrder))
                {
                   using (DbDataReader reader = dbAccess.ExecuteReader(cmd))
                    {
                        string lastTariffTypeIdValue = "";

                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(1))
                            {
                                // read tariff id
                                string tarTypeIdAsString = "";
                                try
                                {
                                    tarTypeIdAsString = reader.GetValue(1).ToString();
                                }
                                catch (Exception e)
                                {
                                    _log.ErrorException("Could not convert TariffTypeId column to String", e);
                                    continue;
                                }

                                if (tarTypeIdAsString == "") continue;
                                int tarTypeId = 0;

                                // lastTariffTypeIdValue is never reassigned and empty ids were
                                // skipped above, so this test passes and the id is converted for
                                // each row; an id that fails to convert stays 0.
                                if (tarTypeIdAsString != lastTariffTypeIdValue)
                                {
                                    try
                                    {
                                        tarTypeId = Convert.ToInt32(tarTypeIdAsString);     
                                    }
                                    catch
                                    {
                                        // ignore
                                    }
                                }

                                // read month
                                int monthIndex = -1;
                                try
                                {
                                    // The DATEPART value is 1-based (month 1-12 or day of month),
                                    // so slot monthIndex - 1 holds it: month 3 lands in
                                    // graphResult[2].
                                    monthIndex = reader.GetInt32(0);
                                }
                                catch (Exception e)
                                {
                                    _log.ErrorException("Could not convert DATEPART(*) column to Int32", e);
                                    continue;
                                }

                                // read only one value - either Sum(Energy) or Sum(Cost)
                                float val = 0f;
                                try
                                {
                                    val = (float)reader.GetDouble(2);
                                }
                                catch (Exception e)
                                {
                                    _log.ErrorException("Could not convert EnergySum or CostSum column to Single", e);
                                    continue;
                                }

                                // The first else belongs to the tariff test and the last one to
                                // useMultipleTariffs; each cast matches the row type created for
                                // the chosen mode.
                                if (useMultipleTariffs)
                                    if (tarTypeId == Const.LowTariffId)
                                        ((ChargingGraphMTRow)graphResult[monthIndex - 1]).LT = val;
                                    else
                                        ((ChargingGraphMTRow)graphResult[monthIndex - 1]).HT = val;
                                else ((ChargingGraphSTRow)graphResult[monthIndex - 1]).ST = val;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }


            return graphResult;
        }

        /// <summary>
        /// Returns the earliest day in ConsumedEnergySums and the total energy summed there, as the
        /// start and amount of all recorded consumption. With an empty table MIN is NULL and the
        /// result keeps its defaults. Because WriteConsumedEnergySums stops before today, today's
        /// energy is not included.
        /// </summary>
        internal static LifetimeConsumedEnergyData GetCarbonFootprintData(DbAccess dbAccess)
        {
            LifetimeConsumedEnergyData result = new LifetimeConsumedEnergyData();
            try
            {
                string sql = "SELECT min(\"LocalDate\"), sum(\"consumedenergy\") FROM \"ConsumedEnergySums\"";

                using (DbCommand cmd = dbAccess.GetCommand(sql))
                {
                    using (DbDataReader dr = dbAccess.ExecuteReader(cmd))
                    {
                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                            {
                                result.ConsumedSinceDate = TimeZoneRules.ToLocalTime(dr.GetDateTime(0));
                                result.TotalEnergy = (float)dr.GetDouble(1);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }

            return result;
        }

        /// <summary>
        /// Carrier for one entry of the list built by GetChargingList; Start and End are filled as
        /// stored, without conversion to local time, and ChargingInLowTariff holds a whole percent.
        /// </summary>
        public class ChargingListRow
        {
            public int ChargingId = 0;
            public int Month = 0;
            public DateTime Start;
            public DateTime End;
            public string Username;

            public float ConsumedEnergy;
            public float ChargingCosts;
            public int ChargingInLowTariff;
        }

        /// <summary>
        /// Lists the chargings started in the given year and month, newest first, with the user's
        /// name. Each column is read in its own try block, so one bad value is logged and left at
        /// its default while the rest of the row is kept. Rows with a NULL Start are dropped, and a
        /// NULL End is replaced by Start.
        /// </summary>
        internal static List<ChargingListRow> GetChargingList(DbAccess dbAccess, int year, int month)
        {
            List<ChargingListRow> result = new List<ChargingListRow>();

            try
            {
                // The inner join keeps only chargings whose UserId has a matching user row; year
                // and month filter on Start.
                string sql = @"SELECT ChargedAmount, ChargingCosts, PercentInLowTariff, " + Utils.DbObjectName("Start") + ", " + Utils.DbObjectName("End") + @", UserTable.Name, ChargingId
                            FROM Charging, " + Utils.DbObjectName("User") + @" AS UserTable
                            WHERE Charging.UserId = UserTable.UserId AND
                                DATEPART(year, " + Utils.DbObjectName("Start") + ") = " + year + " AND DATEPART(month, " + Utils.DbObjectName("Start") + ") = " + month + @" 
                            ORDER BY " + Utils.DbObjectName("Start") + " DESC";

                using (DbCommand cmd = dbAccess.GetCommand(sql))
                {
                    using (DbDataReader reader = dbAccess.ExecuteReader(cmd))
                    {
                        while (reader.Read())
                        {
                            ChargingListRow crow = new ChargingListRow();

                            // this laborious way of setting the variables is because SQLServer CE reader returned 
                            // for ChargingCosts, ChargingInLowTariff and ChargedAmount data of a different type (in one case they were returned 
                            // as a string!) than is returned by SQLite, so we need to do the appropriate conversion 
                            // (even SQLite returns a different datatype for ChargeCosts than ChargedAmount, but the automatic conversion takes place for following data types: GetDouble(), GetInt32())
                            
                            if (!reader.IsDBNull(0))
                            {
                                try
                                {
                                    crow.ConsumedEnergy = (float)reader.GetDouble(0);
                                }
                                catch (Exception e)
                                {
                                    _log.ErrorException("Could not convert ChargedAmount (" + reader.GetValue(0).ToString() + ") to Single", e);
                                }
                            }

                            if (!reader.IsDBNull(1))
                            {
                                try
                                {
                                    crow.ChargingCosts = (float)reader.GetDouble(1);
                                }
                                catch (Exception e)
                                {
                                    _log.ErrorException("Could not convert ChargingCosts (" + reader.GetValue(1).ToString() + ") to Single", e);
                                }

                            }

                            if (!reader.IsDBNull(2))
                            {
                                try
                                {
                                    // we need to specify the Int32 explicitly, as SqlCe returned datatype
                                    // Decimal and dynamically casting double into Int didn't work
                                    crow.ChargingInLowTariff = (int)(reader.GetDouble(2)*100);
                                }
                                catch (Exception e)
                                {
                                    _log.ErrorException("Could not convert PercentInLowTariff (" + reader.GetValue(2).ToString() + ") to Double", e);
                                }
                            }

                            if (!reader.IsDBNull(3))
                            {
                                try
                                {
                                    crow.Start = reader.GetDateTime(3);
                                }
                                catch (Exception e)
                                {
                                    _log.ErrorException("Could not convert Start (" + reader.GetValue(3).ToString() + ") to DateTime", e);
                                }

                                // An open charging gets End equal to Start, so its duration reads
                                // as zero.
                                if (reader.IsDBNull(4))
                                    crow.End = crow.Start;
                                else
                                {
                                    try
                                    {
                                        crow.End = reader.GetDateTime(4);
                                    }
                                    catch (Exception e)
                                    {
                                        _log.ErrorException("Could not convert End (" + reader.GetValue(4).ToString() + ") to DateTime", e);
                                    }
                                }

                                if (!reader.IsDBNull(5))
                                {
                                    try
                                    {
                                        crow.Username = reader.GetString(5);
                                    }
                                    catch (Exception e)
                                    {
                                        _log.ErrorException("Could not read User.Name", e);
                                    }
                                }

                                if (!reader.IsDBNull(6))
                                {
                                    try
                                    {
                                        crow.ChargingId = reader.GetInt32(6);
                                    }
                                    catch (Exception e)
                                    {
                                        _log.ErrorException("Could not read ChargingId", e);
                                    }
                                }

                                result.Add(crow);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
            return result;
        }
        /// <summary>
        /// Closes each charging that has no End and started more than one second ago. The end time
        /// is the last consumption time held for that charging in
        /// StationState.Current.CurrentChargingData, converted to UTC; without such an entry the
        /// start time is used, giving a zero-length charging. Returns false only when the open
        /// chargings cannot be read; a failed update is logged and the loop continues.
        /// </summary>
        internal static bool CloseChargingRecords(DbAccess dbAccess, Stopwatch watch)
        {
            // first deal with the one minute rule
            DateTime oneSecondBefore = TimeZoneRules.NowUTC().AddSeconds(-1);

            // Kept index-aligned with chargingStartedUTC: both are appended together, only after
            // both values were read, so position i in each belongs to the same charging.
            List<int> chargingIdsNotClosed = new List<int>();       // tblCharging.ChargingId
            List<DateTime> chargingStartedUTC = new List<DateTime>();       // tblCharging.Start

            Stopwatch watch2 = new Stopwatch();
            watch2.Start();

            try
            {
                // Start < now minus one second leaves a charging opened within the last second
                // alone, so a row just created by GetChargingId is not closed at once.
                string sqlId = "SELECT ChargingId, " + Utils.DbObjectName("Start") + " FROM Charging WHERE " + Utils.DbObjectName("End") + " IS NULL AND " + Utils.DbObjectName("Start") + " < ?";

                using (DbCommand cmdId = dbAccess.GetCommand(sqlId))
                {
                    DbParameter pUtcDateOneSecondBefore = cmdId.CreateParameter();
                    pUtcDateOneSecondBefore.DbType = DbType.DateTime;
                    pUtcDateOneSecondBefore.Direction = ParameterDirection.Input;
                    pUtcDateOneSecondBefore.Value = oneSecondBefore;
                    cmdId.Parameters.Add(pUtcDateOneSecondBefore);

                    using (DbDataReader reader = dbAccess.ExecuteReader(cmdId))
                    {
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                            {
                                try
                                {
                                    int id = reader.GetInt32(0);
                                    DateTime dt = reader.GetDateTime(1);

                                    chargingIdsNotClosed.Add(id);
                                    chargingStartedUTC.Add(dt);
                                }
                                catch (Exception e)
                                {
                                    _log.Debug("Exception while closing records: " + e.ToString());
                                }
                            }
                        }
                    }
                }

                watch2.Stop();
                _log.Debug("CloseChargingRecords #1: {0} ms", new object[] { watch2.ElapsedMilliseconds });
                watch2.Reset();
                watch2.Start();
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
                return false;
            }

            if (chargingIdsNotClosed.Count > 0)
            {
                _log.Info("Found {0} charging records that need to be closed.", chargingIdsNotClosed.Count.ToString());
            }

            for (int i = 0; i < chargingIdsNotClosed.Count; i++)
            {
                try
                {
                    int cId = chargingIdsNotClosed[i];
                    
                    // #1 find last consumed energy message for it
                    var chargData = StationState.Current.CurrentChargingData.Where(data => data.ChargingId == cId).FirstOrDefault();

                    // FirstOrDefault yields null when the station state holds no entry for this
                    // id, which selects the fallback to the start time.
                    DateTime dtEnd;
                    if (chargData != null)      
                        dtEnd = TimeZoneRules.ToUTC(chargData.LastChargingTimeLocal);    // last known energy consumption
                    else 
                        dtEnd = chargingStartedUTC[i];      // couldn't find last known message for it - probably lost power or power lost within one minute rule - assume end time equal to the start time

                    // #2 update the last CD timestamp in the charging record
                    string sql = "update charging set " + Utils.DbObjectName("End") + " = ? where ChargingId = " + cId.ToString();

                    // Only End is set here; the sums stay NULL until WriteSumsForCharging runs
                    // with a cutoff after this end time.
                    using (DbCommand cmd = dbAccess.GetCommand(sql))
                    {
                        DbParameter pLastConsumedEnergy = cmd.CreateParameter();
                        pLastConsumedEnergy.DbType = DbType.DateTime;
                        pLastConsumedEnergy.Direction = ParameterDirection.Input;
                        pLastConsumedEnergy.Value = dtEnd;
                        cmd.Parameters.Add(pLastConsumedEnergy);

                        int num = dbAccess.ExecuteNonQuery(cmd);
                    }
                }
                catch (Exception e)
                {
                    _log.ErrorException("", e);
                }
            }

            watch2.Stop();
            _log.Debug("CloseChargingRecords #2: {0} ms", new object[] { watch2.ElapsedMilliseconds });
            watch2.Reset();

            // true once the open chargings were read, regardless of whether each update succeeded.
            return true;
        }
        #endregion
    }
}
