/*
 * Pairs one power value with its timestamp in public, mutable fields.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class PowerDataPoint
    {
        public DateTime Timestamp;
        public float Power;

        /// <summary>
        /// Leaves Timestamp at DateTime.MinValue and Power at zero.
        /// </summary>
        public PowerDataPoint()
        {
        }
    }
}
