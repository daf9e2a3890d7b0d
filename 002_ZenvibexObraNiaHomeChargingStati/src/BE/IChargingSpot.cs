/*
 * A charging spot's current status and whether its session is active.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public interface IChargingSpot
    {
        ChargingStatusEnum ChargingStatus { get; }

        bool IsChargingSessionActive();
    }
}
