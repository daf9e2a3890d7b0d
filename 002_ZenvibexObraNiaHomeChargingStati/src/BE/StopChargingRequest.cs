/*
 * A P2PMessage subclass that adds no fields of its own.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.Serialization;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
public class StopChargingRequest : P2PMessage
  {
    public StopChargingRequest()
    {
    }
  }
}
