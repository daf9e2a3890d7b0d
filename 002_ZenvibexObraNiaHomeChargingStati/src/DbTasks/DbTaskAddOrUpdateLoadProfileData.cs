/*
 * Database task carrying one load-profile entry: a UTC timestamp, an optional charging id and
 * active energy, a tariff type and a cost. The constructor only copies its arguments into public
 * fields.
 */
using System;

using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskAddOrUpdateLoadProfileData : DbTaskBase
    {
        public DateTime TimeStampUTC;
        public int? ChargingId;
        public float? EnergyActive;
        public Int16 TariffTypeId;
        public float Cost;

        public DbTaskAddOrUpdateLoadProfileData(DateTime timeStampUTC, int? chargingId, float? energyActive, Int16 tariffTypeId, float cost)
        {
            TimeStampUTC = timeStampUTC;
            ChargingId = chargingId;
            EnergyActive = energyActive;
            TariffTypeId = tariffTypeId;
            Cost = cost;
        }
    }
}
