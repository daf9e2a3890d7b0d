using static Zenvibex.ObraNia.HomeChargingStation.Common.Utils;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    /// <summary>
    /// Wi-Fi settings stored inside StationState; the network key is held only in encrypted form in
    /// Encrypted.
    /// </summary>
    public class WifiConnectionSettings
    {
        private const string EncryptionPassword = "ENCRYPTION_PASSWORD_PLACEHOLDER";

        //Default value: Wifi is turned on
        private bool _isWifiOn = true;

        public bool IsWifiOn 
        {
            get { return _isWifiOn; } 
            set 
            {
                // Logs only real changes; this setter also runs during XML deserialization.
                if (_isWifiOn != value)
                    _log.Debug("IsWifiOn changed to " + value);
                _isWifiOn = value;
            } 
        }
        public string SSID { get; set; }
        /// <summary>
        /// To get and set network key, use GetNetworkKey and SetNetworkKey functions
        /// </summary>
        public string Encrypted { get; set; }

        public bool IsAdhoc { get; set; }

        /// <summary>
        /// Value corresponding to one of the following enumerations:
        /// Ndis802_11AuthModeOpen, Ndis802_11AuthModeShared, Ndis802_11AuthModeAutoSwitch, 
        /// Ndis802_11AuthModeWPA, Ndis802_11AuthModeWPAPSK, Ndis802_11AuthModeWPANone,
        /// Ndis802_11AuthModeWPA2, Ndis802_11AuthModeWPA2PSK.
        /// </summary>
        public int AuthenticationMode { get; set; }

        /// <summary>
        /// Value corresponding to one of the Ndis802_11WEPStatus enumerations.
        /// </summary>
        public int WEPStatus { get; set; }

        public string GetNetworkKey()
        {
            // Throws or returns whatever CryptoHelper gives when Encrypted is null, e.g. before
            // any key was set.
            return CryptoHelper.Decrypt(Encrypted, EncryptionPassword);
        }

        public void SetNetworkKey(string networkKey)
        {
            Encrypted = CryptoHelper.Encrypt(networkKey, EncryptionPassword);
        }

        /// <summary>
        /// Static, so it is set up before any instance exists and before the setter's first use.
        /// </summary>
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
    }
}
