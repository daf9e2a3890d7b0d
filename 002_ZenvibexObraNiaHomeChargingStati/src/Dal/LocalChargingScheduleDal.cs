/*
 * Reads and writes a 24-entry table of per-hour charging currents in ChargingScheduleLocal, one
 * row per hour and schedule type. GetChargingSchedule loads it. UpdateChargingSchedule caps the
 * stored values at a new maximum and writes back only when a value changed or no rows existed.
 * GetScheduledMaxCurrent reads the current hour's value; when none is found it saves a loaded
 * schedule and reads once more. SaveChargingSchedule writes all 24 hours, updating or inserting
 * each one. Every method uses the caller's DbAccess, which DatabaseQueue's worker passes in.
 */
using System;
using System.Data.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
    public static class LocalChargingScheduleDal
    {
        static readonly ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Example: with minChargingCurrent 6 the default is 5, and rows (0,10) and (13,16) give
        /// values[0]=10, values[13]=16 and 5 for every other hour. Rows with an hour of 24 or more
        /// are ignored. On an exception the array is returned as far as it was filled.
        /// </summary>
        internal static int[] GetChargingSchedule(DbAccess dbAccess, ChargingScheduleTypeEnum scheduleType, int minChargingCurrent)
        {
            int[] values = new int[24];
            
            // One less than the minimum, so any hour without a row ends up below
            // minChargingCurrent.
            int defaultValue = minChargingCurrent - 1;

            for (int i = 0; i < 24; i++)
            	values[i] = defaultValue;

            try
            {
                int scheduleTypeId = (int) scheduleType;

                string sql = "SELECT Hour, ChargingCurrent FROM ChargingScheduleLocal WHERE ScheduleTypeId=" + scheduleTypeId;

                using (DbCommand selectCmd = dbAccess.GetCommand(sql))
                {
                    bool recordsExist = false;
                    using (DbDataReader reader = dbAccess.ExecuteReader(selectCmd))
                    {
                        while (reader.Read())
                        {	// NOTE: here we assume Hour starts from 0-th index
                            if (!reader.IsDBNull(0) && !reader.IsDBNull(1)) {
                                recordsExist = true;	
                                int hour = reader.GetInt16(0);
                                int amps = reader.GetInt16(1);
                                if (hour < 24)
                                    values[hour] = amps;
                            }
                        }
                    }
                    // Only when no row had both columns set: every hour, defaults included, is
                    // replaced by the maximum spot current.
                    if (!recordsExist)
                    {
                        ushort maxChargingCurrent = Utils.GetMaxChSpotCurrent();
                        for (int i = 0; i < 24; i++)
                        	values[i] = maxChargingCurrent;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            return values;
        }

		/// <summary>
		/// Example with maxChargingCurrent 16: a stored 20 at hour 3 becomes 16 and the whole table
		/// is saved, and the save's result is returned. If no value exceeds 16, nothing is written
		/// and true is returned. When a save happens, hours without rows are written too, with
		/// minChargingCurrent - 1. Returns false on an exception.
		/// </summary>
		internal static bool UpdateChargingSchedule(DbAccess dbAccess, ChargingScheduleTypeEnum scheduleType, int minChargingCurrent, int maxChargingCurrent)
		{
			int[] schedule = new int[24];
            
            int defaultValue = minChargingCurrent - 1;

            for (int i = 0; i < 24; i++)
            	schedule[i] = defaultValue;


            try
            {
                int scheduleTypeId = (int)scheduleType;
				bool update = false;

                string sql = "SELECT Hour, ChargingCurrent FROM ChargingScheduleLocal WHERE ScheduleTypeId=" + scheduleTypeId;

                using (DbCommand selectCmd = dbAccess.GetCommand(sql))
                {
                    bool recordsExist = false;
                    using (DbDataReader reader = dbAccess.ExecuteReader(selectCmd))
                    {
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                            {
                                recordsExist = true;	
                                int hour = reader.GetInt16(0);
                                int amps = reader.GetInt16(1);
                                if (hour < 24)
								{
									if (amps > maxChargingCurrent)
									{
										schedule[hour] = maxChargingCurrent;
										update = true;
									}
									else
	                                    schedule[hour] = amps;
								}
                            }
                        }
                    }
                    // With no usable rows every hour is set to the new maximum, and a save is
                    // forced.
                    if (!recordsExist)
                    {
                        for (int i = 0; i < 24; i++)
                        	schedule[i] = maxChargingCurrent;
						update = true;
                    }
                }

				if (update)
					return SaveChargingSchedule(dbAccess, scheduleType, schedule);
				return true;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return false;
            }
        }

        /// <summary>
        /// Return the scheduled max current. If not availabe, create and save it.
        /// </summary>        
        internal static ushort GetScheduledMaxCurrent(DbAccess dbAccess, int minChargingCurrent)
        {
            // Stays 0, and is returned as 0, when neither attempt finds a value.
            ushort current = 0;

            ChargingScheduleTypeEnum type = ChargingScheduleTypeEnum.UniversalDay;

            int scheduleTypeId = (int)type;
            // Reads only the UniversalDay schedule, at the local clock hour from 0 to 23.
            string sql = "SELECT ChargingCurrent FROM ChargingScheduleLocal" +
                             " WHERE ScheduleTypeId=" + scheduleTypeId +
                             " AND Hour=" + DateTime.Now.Hour;

           int attempts = 0;
            // At most two passes. The first reads the current hour. If nothing is found, the
            // schedule is loaded (falling back to the maximum spot current when the table is
            // empty) and saved, so the second pass can find a row.
            do
            {
                try
                {
                    using (DbCommand cmd = dbAccess.GetCommand(sql))
                    {
                        using (DbDataReader reader = dbAccess.ExecuteReader(cmd))
                        {
                            if (reader.Read())
                            {
                                if (!reader.IsDBNull(0)) {	
                                    // The cast truncates, e.g. 15.7 becomes 15; break leaves the
                                    // retry loop even if the value is 0.
                                    current = (ushort) reader.GetDouble(0);
                                    break;
                                }
                            }
                        }
                    }

                    // Reached only when no row or a NULL value came back, because a non-null value
                    // leaves the loop through break.
                    if (current == 0)
                    {
                        int[] schedule = GetChargingSchedule(dbAccess, type, minChargingCurrent);
                        SaveChargingSchedule(dbAccess, type, schedule);
                    }
                }
                catch (Exception ex)
                { _log.ErrorException("", ex); }
                attempts++;

            } while ((current == 0) && (attempts < 2));
            return current;
        }

        /// <summary>
        /// Returns false for a null array, an array whose length is not 24, or an exception. Rows
        /// that match more or fewer than one record are only logged. Rows written before an
        /// exception stay written, since no transaction is opened here.
        /// </summary>
        internal static bool SaveChargingSchedule(DbAccess dbAccess, ChargingScheduleTypeEnum scheduleType, int[] values)
        {
            bool ok = true;

			if (values == null || values.Length != 24)
				return false;
				
			// Save the schedule
            try
            {
                int scheduleTypeId = (int)scheduleType;

                string sql = "UPDATE ChargingScheduleLocal SET ChargingCurrent = ? WHERE Hour = ? AND ScheduleTypeId=" + scheduleTypeId;

                using (DbCommand updateCmd = dbAccess.GetCommand(sql))
                {
                    // Parameters are positional, so they must be added in the order of the ?
                    // placeholders: current first, then hour.
                    DbParameter updateChargingCurrentParam = updateCmd.CreateParameter();
                    updateChargingCurrentParam.DbType = System.Data.DbType.Int16;
                    updateChargingCurrentParam.Direction = System.Data.ParameterDirection.Input;
                    updateCmd.Parameters.Add(updateChargingCurrentParam);

                    DbParameter updateHourParam = updateCmd.CreateParameter();
                    updateHourParam.DbType = System.Data.DbType.Int16;
                    updateHourParam.Direction = System.Data.ParameterDirection.Input;
                    updateCmd.Parameters.Add(updateHourParam);

                    string insertSql = "INSERT INTO ChargingScheduleLocal (ChargingCurrent, Hour, ScheduleTypeId) VALUES (?, ?, " + scheduleTypeId + ")";

                    using (DbCommand insertCmd = dbAccess.GetCommand(insertSql))
                    {
                        DbParameter insertChargingCurrentParam = insertCmd.CreateParameter();
                        insertChargingCurrentParam.DbType = System.Data.DbType.Int16;
                        insertChargingCurrentParam.Direction = System.Data.ParameterDirection.Input;
                        insertCmd.Parameters.Add(insertChargingCurrentParam);

                        DbParameter insertHourParam = insertCmd.CreateParameter();
                        insertHourParam.DbType = System.Data.DbType.Int16;
                        insertHourParam.Direction = System.Data.ParameterDirection.Input;
                        insertCmd.Parameters.Add(insertHourParam);

                        for (int hour = 0; hour < 24; hour++)
                        {
                           	// First save to database
                            updateChargingCurrentParam.Value = values[hour];
                            updateHourParam.Value = hour;
                            int updCount = dbAccess.ExecuteNonQuery(updateCmd);

                           	// An hour with no matching row is inserted, so a partly missing table
                           	// is completed on save.
                           	if (updCount < 1)
                            {
	                            insertChargingCurrentParam.Value = values[hour];
	                            insertHourParam.Value = hour;
	                            int insCount = dbAccess.ExecuteNonQuery(insertCmd);
	                            if (insCount != 1)
	                            {
	                                string message = "Sql statement " + insertSql + "(values " + values[hour] + " and " + hour + ") inserted " + insCount + " records.";
	                                _log.Error(message);
	                            }
	                        }
	                        else if (updCount > 1)
                            {
                                // More than one row for the same hour and type is logged, but the
                                // save still counts as successful.
                                string message = "Sql statement " + sql + "(values " + values[hour] + " and " + hour + ") updated " + updCount + " records.";
                                _log.Error(message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                // Returning false lets UpdateChargingSchedule report the failure to its caller.
                ok = false;
            }

            return ok;
        }
    }
}
