/*
 * Carries a socket's charging id, final meter reading, end time and optional reservation id once a
 * charging session ends.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class AfterFinishedChargingData
    {
        public String SocketCode { get; set; }
        public Int32 ChargingId { get; set; }
        public float MeterValue { get; set; }
        public DateTime ChargingEnded { get; set; }
        public Int64? ReservationId { get; set; }
    }
}
