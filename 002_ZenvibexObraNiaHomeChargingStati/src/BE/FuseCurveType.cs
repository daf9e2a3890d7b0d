/*
 * Fuse trip curve letters A to D, numbered 1 to 4.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum FuseCurveType
    {
        A = 1,
        B = 2,
        C = 3,
        D = 4
    }
}
