/*
 * A P2PMessage subclass that adds no fields or behavior.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.Serialization;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
  public class ChargingReportRequest : P2PMessage
  {
    public ChargingReportRequest()
    {
    }
  }
}
