/*
 * Pairs a ChStatEvent from the monitoring web service types with an integer DatabaseID.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.MonitoringWS;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class StationEvent
    {
        public int DatabaseID { get; set; }
        public ChStatEvent ChStatEvent { get; set; }
    }
}
