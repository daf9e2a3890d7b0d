/*
 * Holds an executable name with two unsigned numbers, ID and Threads.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
    public class ProcEntry
    {
        public string ExeName;
        public UInt32 ID;
        public UInt32 Threads;
    }
}
