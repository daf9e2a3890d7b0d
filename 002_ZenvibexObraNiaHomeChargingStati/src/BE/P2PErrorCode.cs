/*
 * Error-code enum with a single member, Success, equal to zero.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum P2PErrorCode
    {
        Success = 0
    }
}
