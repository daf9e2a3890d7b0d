/*
 * Event data carrying the exception raised by an RFID error, readable and settable.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid
{
    public class ErrorEventArgs : EventArgs
    {
        Exception _ex;

        public Exception Exception
        {
            get { return _ex; }
            set { _ex = value; }
        }
    }
}
