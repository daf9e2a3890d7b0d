/*
 * Exception type that only hands its message to ApplicationException and adds no data of its own.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    class ComPortAlreadyOpenException : ApplicationException
    {
        public ComPortAlreadyOpenException(string message)
            : base(message)
        {
        }
    }
}
