/*
 * Request to put the station with this code into operation, timestamped.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class PutInOperationRequest
    {
        public string ChStatCode { get; set; }
        public DateTime TStamp { get; set; }

    }
}
