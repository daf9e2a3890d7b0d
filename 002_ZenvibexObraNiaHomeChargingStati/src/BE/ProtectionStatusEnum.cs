/*
 * Protection state: Normal (1) or GeneralFailure (5); NotActive and WasActive alias these.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum ProtectionStatusEnum
    {
        Normal = 1,
        GeneralFailure = 5,
        NotActive = Normal,
        WasActive = GeneralFailure
    }
}
