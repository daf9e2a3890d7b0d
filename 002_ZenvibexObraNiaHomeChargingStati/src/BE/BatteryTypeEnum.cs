/*
 * Battery chemistry choices; the only member, LIion, has value 1.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum BatteryTypeEnum
    {
        LIion = 1,
    }
}
