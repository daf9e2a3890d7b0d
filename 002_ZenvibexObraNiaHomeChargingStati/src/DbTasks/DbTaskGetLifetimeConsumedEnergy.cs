/*
 * A DbTaskBase with no inputs and only a LifetimeConsumedEnergyData Result field.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskGetLifetimeConsumedEnergy : DbTaskBase
    {
        public LifetimeConsumedEnergyData Result;
    }
}
