/*
 * Record of one station or socket event: its type, a free-text value, a timestamp, and an optional
 * socket charging status.
 */
using System;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class ChargingStationEvent
    {
        public string ChStatCode { get; set; }

        public string ChSocCode { get; set; }

        public EventType EventType { get; set; }

        public string EventValue { get; set; }

        public DateTime TStamp { get; set; }

        public ChargingStatusEnum? SocketStatus { get; set; }
    }
}
