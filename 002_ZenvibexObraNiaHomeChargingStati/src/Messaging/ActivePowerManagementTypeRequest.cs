/*
 * An empty message type: no fields, only a parameterless constructor.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.Messaging
{
    public class ActivePowerManagementTypeRequest
    {

        public ActivePowerManagementTypeRequest()
        {
        }
    }
}
