/*
 * Holds one charging session's start time, end time and consumed energy.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class BasicChargingData
    {
        public DateTime Started;
        public DateTime Ended;
        public float ConsumedEnergy;
    }
}
