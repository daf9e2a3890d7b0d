/*
 * Total consumed energy, with the start of that period as a date and as text.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class LifetimeConsumedEnergyData
    {
        public float TotalEnergy;
        public DateTime ConsumedSinceDate;
        public string ConsumedSince;
    }
}
