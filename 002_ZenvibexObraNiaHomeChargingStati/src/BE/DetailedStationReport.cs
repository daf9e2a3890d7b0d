/*
 * Station report message: one report per spot, plus a software-download flag defaulting to false.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class DetailedStationReport : P2PMessage
    {
        public DetailedChSpotReport[] ChargingSpots;

        public bool IsDownloadingNewSoftware = false;
    }
}
