/*
 * ApplicationException subclass that only forwards a caller-supplied message to its base.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    class CannotOpenComPortException : ApplicationException
    {
        public CannotOpenComPortException(String message) : base(message) { }
    }
}
