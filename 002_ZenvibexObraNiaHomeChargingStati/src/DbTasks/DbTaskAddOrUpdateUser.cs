/*
 * Holds a user to add or update and a result flag, false by default.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskAddOrUpdateUser : DbTaskBase
    {
        public User User;

        public bool Result = false;
    }
}
