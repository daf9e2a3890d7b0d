/*
 * Task object carrying the UTC start of the last interval, the point from which charging sums are
 * calculated.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    using System;

    public class DbTaskCalculateChargingSums : DbTaskBase
    {
        public DateTime StartOfLastIntervalUTC;

        public DbTaskCalculateChargingSums(DateTime startOfLastIntervalUTC)
        {
            this.StartOfLastIntervalUTC = startOfLastIntervalUTC;
        }
    }
}
