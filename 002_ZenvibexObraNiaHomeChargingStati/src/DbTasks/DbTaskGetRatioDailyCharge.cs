/*
 * A DbTaskBase with no inputs and an integer Result that starts at zero.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskGetRatioDailyCharge : DbTaskBase
    {
        public int Result = 0;
    }
}
