/*
 * A DbTaskBase that carries a charging ID and an end time whose name marks it as UTC. The
 * constructor stores both exactly as given, without conversion.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskCloseChargingRecord : DbTaskBase
    {
        public int ChargingId;
        public DateTime ChargingEndedUtc;

        public DbTaskCloseChargingRecord(int chargingId, DateTime chargingEndedUtc)
        {
            ChargingId = chargingId;
            ChargingEndedUtc = chargingEndedUtc;
        }
    }
}
