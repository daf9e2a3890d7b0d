/*
 * Wraps the first Wireless Zero Config interface found by OpenNETCF, and uses it to scan nearby
 * access points, report connection status, join a network and change adapter settings. The
 * interface is looked up once, in the constructor, and most instance methods use it without a null
 * check, so IsInitialized tells whether they can work. ConnectToNetwork records the SSID being
 * joined and starts a stopwatch. GetConnectionStatus reads that pair to report Connecting for up
 * to 20 seconds, then Connected once the associated SSID matches. ConnectToNetwork,
 * GetConnectionStatus and ChangeAdapterSettings lock on the instance. Both status and scan-info
 * methods copy a newly associated SSID into StationState.Current.
 */
using System;
using System.Linq;
using OpenNETCF.Net.NetworkInformation;
using System.Net;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Operations.Web.DTO;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using System.Threading;
using System.Diagnostics;
using Zenvibex.WinCE;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations.Web
{
    class WifiAdapter
    {
        /// <summary>
        /// Null when no WZC interface exists or enumeration failed; assigned only in the
        /// constructor.
        /// </summary>
        private WirelessZeroConfigNetworkInterface _wzcInterface = null;
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// SSID of a join in progress, empty when none; set by ConnectToNetwork, cleared there on
        /// failure or by GetConnectionStatus after 20 seconds.
        /// </summary>
        private string _connectingToSsid = "";
        private object _lockConnectingTo = new object();
        /// <summary>
        /// Measures time since ConnectToNetwork began the join; GetConnectionStatus compares it
        /// with 20000 ms.
        /// </summary>
        private Stopwatch _connectingWatch = new Stopwatch();

        public WifiAdapter()
        {
            _wzcInterface = GetWzcInterface();
        }

        /// <summary>
        /// Returns the first adapter of WZC type from the OpenNETCF enumeration, or null if none
        /// exists or enumeration throws (the exception is logged). Static so GetMyIPStatic can use
        /// it without an instance.
        /// </summary>
        private static WirelessZeroConfigNetworkInterface GetWzcInterface()
        {
            try
            {
                INetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

                foreach (INetworkInterface nic in nics)
                {
                    if (nic is WirelessZeroConfigNetworkInterface)
                    {
                        WirelessZeroConfigNetworkInterface wzcInterface = nic as WirelessZeroConfigNetworkInterface;
                        return wzcInterface;
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return null;
            }
        }

        /// <summary>
        /// True if WiFi driver has been loaded
        /// </summary>
        public bool IsInitialized
        {
            get { return _wzcInterface != null; }
        }

        /// <summary>
        /// Takes the interface's nearby collection, then sleeps one second and refreshes it, twice,
        /// so every call blocks for about two seconds.
        /// </summary>
        private AccessPointCollection GetNearbyAccessPoints()
        {
            
            AccessPointCollection nearby = _wzcInterface.NearbyAccessPoints;
            for (int i = 0; i < 2; i++)
            {
                System.Threading.Thread.Sleep(1000);
                nearby.Refresh();
            }
            return nearby;
        }

        /// <summary>
        /// Case-insensitive name match over a fresh two-second scan; returns the first matching
        /// access point or null.
        /// </summary>
        public AccessPoint GetAccessPoint(string ssid)
        {
            string ssidLower = ssid.ToLower();
            AccessPointCollection nearby = GetNearbyAccessPoints();
            foreach (AccessPoint ap in nearby)
            {
                if (ap.Name.ToLower() == ssidLower)
                    return ap;
            }
            return null;
        }


        /// <summary>
        /// Builds one AccessPointInfo per scanned network. IsConnected is an exact name match with
        /// the associated SSID, IsPreferred is true when any preferred entry has the same name, and
        /// SignalStrength is the scan's strength cast to int.
        /// </summary>
        public AccessPointInfo[] GetNearbyAccessPointsInfo()
        {
            String connectedAP = StationState.Current.WifiConnection.SSID;
            String confAP = this._wzcInterface.AssociatedAccessPoint;

            // A non-empty associated SSID that differs from the stored one replaces it in
            // StationState; an empty association leaves the stored SSID untouched.
            if (!string.IsNullOrEmpty(confAP) && confAP != connectedAP)
            {
                StationState.Current.WifiConnection.SSID = confAP;
            }

            var nearby = GetNearbyAccessPoints();

            var preferred = _wzcInterface.PreferredAccessPoints;

            AccessPointInfo[] infos = new AccessPointInfo[nearby.Count()];
            for (int i = 0; i < nearby.Count(); i++)
            {
                bool isConnected = confAP == nearby[i].Name;
                bool isPreffered = preferred.Where(pref => pref.Name == nearby[i].Name).Count() > 0;
                infos[i] = new AccessPointInfo() { SSID = nearby[i].Name, IsPreferred = isPreffered, IsConnected = isConnected, SignalStrength = (int)nearby[i].SignalStrength.Strength };
            }

            return infos;
        }

        /// <summary>
        /// Picks the status in order: Disabled if WiFi is off in StationState; otherwise a pending
        /// join gives Connected when the associated SSID matches it, or Connecting within 20
        /// seconds; anything still Unknown falls back to the association alone. It then rescans for
        /// the reported SSID to fill in security, signal, DHCP and IP fields.
        /// </summary>
        public WifiConnectionStatus GetConnectionStatus()
        {
            lock (this)
            {
                WifiConnectionStatus wifiStatusDTO = new WifiConnectionStatus();

                String connectedAP = StationState.Current.WifiConnection.SSID;
                String confAP = this._wzcInterface.AssociatedAccessPoint;

                if (!string.IsNullOrEmpty(confAP) && confAP != connectedAP)
                {
                    StationState.Current.WifiConnection.SSID = confAP;

                    _log.Warn("Last access point stored in StationState was {0}, but currently connected access point is {1}", connectedAP, confAP);
                }

                WifiConnectionStatusEnum status = WifiConnectionStatusEnum.Unknown;
                wifiStatusDTO.PrefrerredAP = "";
                if (!StationState.Current.WifiConnection.IsWifiOn)
                {
                    status = WifiConnectionStatusEnum.Disabled;
                }
                else
                {
                    lock (_connectingToSsid)
                    {
                        if (!string.IsNullOrEmpty(_connectingToSsid))
                        {
                            if (_connectingToSsid == confAP)
                            {
                                wifiStatusDTO.PrefrerredAP = confAP;
                                wifiStatusDTO.IsConnected = true;
                                status = WifiConnectionStatusEnum.Connected;
                            }
                            else
                            {
                                // Example: a join to "Home" started 12 s ago while associated
                                // elsewhere reports Connecting with "Home"; at 25 s the pending
                                // SSID is cleared and the association check below decides.
                                if (_connectingWatch.ElapsedMilliseconds < 20000)
                                {
                                    status = WifiConnectionStatusEnum.Connecting;
                                    wifiStatusDTO.PrefrerredAP = _connectingToSsid;
                                }
                                else
                                {
                                    _connectingToSsid = "";
                                }

                            }
                        }
                    }
                }

                // Reached with no pending join or one that just timed out. With no association,
                // the stored SSID is reported as PrefrerredAP together with CouldNotConnect.
                if (status == WifiConnectionStatusEnum.Unknown)
                {
                    if (string.IsNullOrEmpty(confAP))
                    {
                        wifiStatusDTO.PrefrerredAP = connectedAP;
                        wifiStatusDTO.IsConnected = false;
                        status = WifiConnectionStatusEnum.CouldNotConnect;
                    }
                    else 
                    {
                        wifiStatusDTO.PrefrerredAP = confAP;
                        wifiStatusDTO.IsConnected = true;
                        status = WifiConnectionStatusEnum.Connected;
                    }
                }

                wifiStatusDTO.Status = (int)status;
                // Another two-second scan; the detail fields keep their defaults when the reported
                // SSID is not in the scan.
                AccessPoint ap2 = GetAccessPoint(wifiStatusDTO.PrefrerredAP);

                if (ap2 != null)
                {
                    wifiStatusDTO.AuthMode = (int)ap2.AuthenticationMode;
                    wifiStatusDTO.Encryption = (int)ap2.Privacy;
                    wifiStatusDTO.InfrastructureMode = (int)ap2.InfrastructureMode;
                    wifiStatusDTO.SignalStrength = (int)ap2.SignalStrength.Strength;
                    wifiStatusDTO.UsesDHCP = _wzcInterface.GetIPProperties().GetIPv4Properties().IsDhcpEnabled;

                    wifiStatusDTO.WirelessIP = _wzcInterface.CurrentIpAddress.ToString();
                }
                return wifiStatusDTO;
            }
        }

        public bool ConnectToNetwork(string ssid, string networkKey, bool adhoc, AuthenticationMode mode, WEPStatus encryption)
        {
            lock (this)
            {
                // Stored before the join is attempted and not restored on failure, so StationState
                // keeps the new SSID either way.
                StationState.Current.WifiConnection.SSID = ssid;
                EAPParameters eapParameters = null;

                // PSK modes pass no EAP parameters and any mode not listed also passes null; only
                // WPA and WPA2 get the EAP block.
                switch (mode)
                {
                    case AuthenticationMode.WPAPSK:
                    case AuthenticationMode.WPA2PSK:
                        break;
                    case AuthenticationMode.WPA:
                    case AuthenticationMode.WPA2:
                        // enable 802.1x EAP-TLS for WPA connections
                        eapParameters = new EAPParameters()
                        {
                            Enable8021x = true,
                            EapType = EAPType.TLS,
                            EapFlags = EAPFlags.Enabled,
                        };
                        break;
                }

                // Remove prev networks

                ClearPreferredAccessPoints();
                // Preferred networks are cleared first (failures are only logged). The pending
                // SSID and stopwatch are set before the add, so GetConnectionStatus can report
                // Connecting while the adapter associates.
                lock (_lockConnectingTo)
                {
                    _connectingToSsid = ssid;
                    _connectingWatch.Reset();
                    _connectingWatch.Start();
                }
                bool result = false;

                try
                {
                    result =
                        this._wzcInterface.AddPreferredNetwork(ssid, //name
                                                   !adhoc, //is infra - IMPORTANT - true for WiFi, false for peer-to-peer
                                                   networkKey, // network key
                                                   1, //key id
                                                   mode, //authentication mode
                                                   encryption, //encryption
                                                   eapParameters);//eap params
                }
                catch (Exception ex)
                {
                    _log.ErrorException("", ex);
                }
                finally
                {
                    // On a false result or an exception the pending join is dropped, so status
                    // reporting stops showing Connecting for it.
                    if (!result)
                    {
                        lock (_lockConnectingTo)
                        {
                            _connectingToSsid = "";
                            _connectingWatch.Reset();
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Removes preferred networks one by one by name; returns false if anything throws, which
        /// can leave some entries removed and others still present.
        /// </summary>
        public bool ClearPreferredAccessPoints()
        {
            try
            {
                AccessPointCollection apCollection = _wzcInterface.PreferredAccessPoints;
                foreach (IAccessPoint accessPoint in apCollection)
                {
                    _wzcInterface.RemovePreferredNetwork(accessPoint.Name);
                }
                return true;
            }
            catch (Exception ex)
            {
                // this will occur if there are no preferred networks to remove -
                // Microsoft would seem to have an inconsistency with error here
                _log.ErrorException("Exception while clearing preferred access points list", ex);
                return false;
            }
        }

        public IPAddress GetMyIP()
        {
            return _wzcInterface.CurrentIpAddress;
        }

        /// <summary>
        /// Repeats the interface lookup instead of using an instance; WifiWatchdog calls it to
        /// capture its starting IP.
        /// </summary>
        public static IPAddress GetMyIPStatic()
        {
            WirelessZeroConfigNetworkInterface currWzcInterface = GetWzcInterface();
            return currWzcInterface.CurrentIpAddress;
        }

        public string GetCurrentlyConnectedSSID()
        {
            return this._wzcInterface.AssociatedAccessPoint;
        }

        /// <summary>
        /// Writes the settings to the registry for this adapter by name. Only a Changed result
        /// rebinds the adapter to apply them; AlreadyCorrect returns true without rebinding, and
        /// any other result returns false.
        /// </summary>
        internal bool ChangeAdapterSettings(NetworkAdapterSettings settings)
        {
            lock (this)
            {
                RegistryNetworkSettingsHelper.SettingsResult result = RegistryNetworkSettingsHelper.Update(settings, this._wzcInterface.Name);
                if (result == RegistryNetworkSettingsHelper.SettingsResult.Changed)
                {
                    this._wzcInterface.Rebind();
                    return true;
                }
                else if (result == RegistryNetworkSettingsHelper.SettingsResult.AlreadyCorrect)
                    return true;
                else return false;
            }
        }
    }
}
