/*
 * Implicit values Unknown 0, Cyclic 1, OneTime 2; Unknown is the default.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum DsmScheduleTypeEnum
    {
        Unknown,
        Cyclic,
        OneTime
    }
}
