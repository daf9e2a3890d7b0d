namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    /// <summary>
    /// Both properties stay unset, null and DateTime.MinValue, until assigned.
    /// </summary>
    public class RestartStationRequest
    {
        /// <summary>
        /// Station Code
        /// </summary>
        public string ChStatCode { get; set; }
        /// <summary>
        /// Time Stamp of Request
        /// </summary>
        public System.DateTime TStamp { get; set; }
    }
}
