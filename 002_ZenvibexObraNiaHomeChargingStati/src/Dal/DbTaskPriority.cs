/*
 * Two priority levels; Normal aliases Low, while Critical and OnWebServerRequest alias High.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
    public enum DbTaskPriority
    {
        Low = 1,
        High = 2,
        Normal = Low,
        Critical = High,
        OnWebServerRequest = High
    }
}
