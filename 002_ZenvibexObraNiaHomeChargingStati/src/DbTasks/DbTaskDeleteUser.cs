/*
 * Task record with a UserId input and a bool Result output.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskDeleteUser : DbTaskBase
    {
        public int UserId; // in
        public bool Result; // out
    }
}
