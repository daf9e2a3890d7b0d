/*
 * Extends User with a usage count for the last 30 days.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class UserData : User
    {
        public Int32 UsageInLast30Days;
    }
}
