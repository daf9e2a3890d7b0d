/*
 * Pairs a charging spot's availability value with a free-text string of additional data, both
 * exposed as plain read-write properties over backing fields.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class ChSpotStatus 
    {
        private ChSpotAvailabilityEnum status;
        public ChSpotAvailabilityEnum Status
        {
            get { return status; }
            set { status = value;}
        }
        private String additionalData;
        public String AdditionalData
        {
            get { return additionalData; }
            set { additionalData = value;}
        }
    }
}
