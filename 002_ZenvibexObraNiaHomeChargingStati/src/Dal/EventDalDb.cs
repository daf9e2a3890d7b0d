/*
 * Writes event rows to the Events table and prunes old ones, and also offers a second path that
 * only logs an event. StoreEvent builds a positional-parameter insert holding the event type, the
 * event value and the current UTC time. Both store methods catch and log their own exceptions, so
 * callers never see a failure. DeleteOldEvents passes the table name, its ID column and 7000 to
 * ChargingDal.DeleteOldRecords.
 */
using System;
using System.Data.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
    public class EventDalDb
    {
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        internal static void StoreEvent(DbAccess dbAccess, int eventType, string socketCode, string eventValue)
        {
            try
            {
                // The parameters are positional (?), so they must be added in the column order
                // written here: type, value, then timestamp.
                var sql = @"INSERT INTO Events (EventType, EventValue, TStamp) VALUES (?, ?, ?)";


                using (DbCommand dbCommand = dbAccess.GetCommand(sql))
                {
                    DbParameter paramEventType = dbCommand.CreateParameter();
                    paramEventType.DbType = System.Data.DbType.Int32;
                    paramEventType.Direction = System.Data.ParameterDirection.Input;
                    paramEventType.Value = eventType;
                    dbCommand.Parameters.Add(paramEventType);

                    DbParameter paramEventValue = dbCommand.CreateParameter();
                    paramEventValue.DbType = System.Data.DbType.String;
                    paramEventValue.Direction = System.Data.ParameterDirection.Input;
                    paramEventValue.Size = 2000;
                    paramEventValue.Value = eventValue;
                    dbCommand.Parameters.Add(paramEventValue);

                    DbParameter paramNow = dbCommand.CreateParameter();
                    paramNow.DbType = System.Data.DbType.DateTime;
                    paramNow.Direction = System.Data.ParameterDirection.Input;                    
                    // The timestamp is taken from TimeZoneRules.NowUTC at the moment of the
                    // insert, not supplied by the caller.
                    paramNow.Value = Zenvibex.ObraNia.HomeChargingStation.Common.BE.TimeZoneRules.NowUTC();
                    dbCommand.Parameters.Add(paramNow);

                    int res = dbAccess.ExecuteNonQuery(dbCommand);
                }

            }
            catch (Exception e)
            {
                // The failure is logged together with the event type and is not rethrown, so a
                // failed insert returns normally.
                _log.ErrorException("Could not store event " + eventType, e);
                
            }
        }

        internal static void DeleteOldEvents(DbAccess _dbAccess)
        {
            ChargingDal.DeleteOldRecords(_dbAccess, "Events", "ID", 7000);
        }
        internal static void StoreEventDQ(Zenvibex.ObraNia.HomeChargingStation.Common.BE.EventType eventType, string socketCode, string eventValue)
        {
            try
            {
                // Logs the numeric and named event type and the value. Nothing is written to the
                // database on this path.
                Utils.Info(_log, "Event: {0} - {1} {2}", new object[] {(int)eventType, eventType.ToString(), eventValue});
            }
            catch (Exception e)
            {
                _log.ErrorException("Could not store event " + eventType.ToString(), e);
            }
        }

    }
}
