/*
 * Time zone regions numbered from 0; CentralEurope is the default.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum TimeZoneRegionEnum
    {
        CentralEurope = 0,
        Slovenia = 1,
        Croatia = 2,
        Germany = 3,
        UnitedKingdom = 4
    }
}
