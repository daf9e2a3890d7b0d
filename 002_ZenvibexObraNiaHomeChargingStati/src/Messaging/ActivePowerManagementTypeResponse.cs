/*
 * Response message carrying a single power management type value.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Messaging
{
    public class ActivePowerManagementTypeResponse
    {
        public PowerManagementTypeEnum PowerManagementType;

    }
}
