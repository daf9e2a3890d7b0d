/*
 * An Exception subtype that only passes its message to the base constructor.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
    public class LockingException : Exception
    {
        public LockingException(string message) : base(message) { }

    }
}
