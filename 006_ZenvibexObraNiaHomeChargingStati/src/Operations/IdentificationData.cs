/*
 * Holds one identification's type, code and timestamp, all kept as plain strings.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
    {
    public class IdentificationData
        {
        public string Type;
        public string Code;
        public string Timestamp;
        }
    }
