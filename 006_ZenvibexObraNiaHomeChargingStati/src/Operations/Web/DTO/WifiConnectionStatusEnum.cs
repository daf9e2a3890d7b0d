/*
 * Enumerates five Wi-Fi connection states: Disabled, CouldNotConnect, Connecting, Connected and
 * Unknown.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Operations.Web.DTO
{
    public enum WifiConnectionStatusEnum
    {
        Disabled,
        CouldNotConnect,
        Connecting,
        Connected,
        Unknown
    }
}
