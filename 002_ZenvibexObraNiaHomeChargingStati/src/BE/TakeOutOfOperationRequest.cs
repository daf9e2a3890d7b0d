/*
 * Plain holder pairing ChStatCode with a DateTime TStamp; both properties pass values straight to
 * their fields without validation.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class TakeOutOfOperationRequest
    {
        private string _ChStatCode;
        private DateTime _TStamp;
        public string ChStatCode
        {
            get { return _ChStatCode; }
            set { _ChStatCode = value; }
        }
        public DateTime TStamp
        {
            get { return _TStamp; }
            set { _TStamp = value; }
        }
    }
}
