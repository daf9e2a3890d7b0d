/*
 * Message type with no members beyond those inherited from P2PMessage.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Messaging
{
    public class UserChargingPlanChanged : P2PMessage
    {
    }
}
