/*
 * A DbTaskBase whose only member is an integer Result starting at zero.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskGetPercentOfHighTariffCharging : DbTaskBase
    {
        public int Result = 0;
    }
}
