/*
 * A P2PMessage subtype that declares no members of its own.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Messaging
{
    public class LoadPowerDataRequest : P2PMessage
    {
    }
}
