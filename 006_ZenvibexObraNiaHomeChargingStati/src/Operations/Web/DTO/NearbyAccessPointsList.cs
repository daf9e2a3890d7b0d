using System.Xml.Serialization;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations.Web.DTO
{
    /// <summary>
    /// Class for sending the information about nearby access points
    /// </summary>
    internal class NearbyAccessPointsList
    {
        public AccessPointInfo[] AccessPoints;
        public int ErrorCode = 0;
    }
    /// <summary>
    /// One entry built by WifiAdapter.GetNearbyAccessPointsInfo. SignalStrength is the adapter's
    /// strength value cast to int.
    /// </summary>
    internal class AccessPointInfo
    {
        public string SSID;
        public bool IsPreferred = false;
        public bool IsConnected = false;
        public int SignalStrength = 0;
    }
}
