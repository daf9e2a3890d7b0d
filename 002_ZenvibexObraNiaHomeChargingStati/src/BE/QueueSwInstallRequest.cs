namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class P2PMessage
    {
        public string CorrelationId = null; // This member just identifies the job
        /// <summary>
        /// A new message counts as successful until an error code is assigned.
        /// </summary>
        public int P2PMessageErrorCode = (int)P2PErrorCode.Success;

        public P2PMessage()
        { }
    }

    /// <summary>
    /// This class is for BE (p2p communication has already finished, only business logic)
    /// </summary>
    public class QueueSwInstallRequest : P2PMessage
    {
        public string Url { get; set; }
        public string ZipFileName { get; set; }
    }
}
