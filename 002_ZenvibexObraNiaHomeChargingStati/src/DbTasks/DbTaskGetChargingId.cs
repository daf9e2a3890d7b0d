/*
 * A DbTaskBase holding a user ID as input and an integer Result, both starting at zero.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskGetChargingId : DbTaskBase
    {
        public int Result = 0;
        public int UserId = 0;
        public DbTaskGetChargingId(int userId)
        {
            UserId = userId;
        }
    }
}
