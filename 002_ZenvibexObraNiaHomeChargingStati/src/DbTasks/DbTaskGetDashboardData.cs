/*
 * Database task whose Result is null until something stores the dashboard data bundle.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskGetDashboardData : DbTaskBase
    {
        public DashboardDataBundle Result = null;
    }
}
