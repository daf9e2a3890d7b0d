/*
 * ApplicationException subclass whose constructor always supplies one fixed message.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    class ComPortNotOpenException : ApplicationException
    {
        public ComPortNotOpenException() : base("COM port ni odprt.") { }
    }
}
