/*
 * Polls the WiFi adapter every two minutes on a threading timer to notice IP changes and lost
 * associations. Start records the current IP as a baseline and starts a stopwatch. Each CheckWifi
 * tick builds a new WifiAdapter and raises IpChanged for a valid new address. When no SSID is
 * associated, or the address is link-local or all-zero, it reconnects with the settings stored in
 * StationState once five minutes have passed without a good tick. Start, Stop and the tick all
 * lock the instance.
 */
using System;
using System.Linq;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using OpenNETCF.Diagnostics;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.WifiConnection;
using System.Net;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using System.Security;
using Zenvibex.ObraNia.HomeChargingStation.Operations.Web;
using OpenNETCF.Net.NetworkInformation;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    class WifiWatchdog
    {

        private const int FiveMinutes = 5 * 60 * 1000;
        private const int TwoMinutes = 2 * 60 * 1000;

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private Timer _checkWifiTimer = null;

        private IPAddress _myIP = null;
        /// <summary>
        /// Restarted on each tick that finds an associated SSID and no bad IP, so it measures how
        /// long the station has lacked a usable connection.
        /// </summary>
        private Stopwatch _timeSinceLastConnected = new Stopwatch();
        private bool _isStarted = false;

        public WifiWatchdog()
        {

        }

        public void Start()
        {
            lock (this)
            {
                // Calling Start while running fires a check at once and keeps the two-minute
                // period; the baseline IP is not re-read.
                if (_isStarted)
                {
                    _checkWifiTimer.Change(0, TwoMinutes);
                    return;
                }
                _myIP = WifiAdapter.GetMyIPStatic();
                _timeSinceLastConnected.Start();

                _checkWifiTimer = new Timer(new TimerCallback(CheckWifi), null, 0, TwoMinutes);

                _isStarted = true;
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (!_isStarted) return;
                
                // An infinite due time and period disables callbacks without disposing the timer.
                _checkWifiTimer.Change(-1, -1); //stop it's execution
                _isStarted = false;
            }
        }

        private void CheckWifi(object notUsed)
        {
            _log.Debug("CheckWifi timer");
            lock (this)
            {
                bool needsReconnect = false;
                // Built fresh on each tick, so the interface lookup is repeated every two minutes.
                WifiAdapter wifiAdapter = new WifiAdapter();
                try
                {
                    IPAddress myIP = wifiAdapter.GetMyIP();
                    string myIPstr = myIP.ToString();
                    if (_myIP.ToString() != myIPstr)
                    {
                        if (myIPstr.StartsWith("169.254.") || myIPstr == "0.0.0.0")
                        {
                            needsReconnect = true;
                            _log.Error("Got illegal IP on Wifi: " + myIPstr + " Will try to reconnect to access point");
                        }
                        else
                        {
                            _log.Info("Wifi IP has changed from " + _myIP.ToString() + " to " + myIP.ToString());
                            _myIP = myIP;
                            OnIpChanged(myIP);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Could not get current Wifi IP", ex);
                }

                try
                {
                    string wifiAP = wifiAdapter.GetCurrentlyConnectedSSID();
                    if (string.IsNullOrEmpty(wifiAP) || needsReconnect)
                    {
                        // Requires more than five minutes without a good tick. The stopwatch is
                        // not reset here, so every later tick retries until an SSID is associated
                        // again. Example: losing WiFi at minute 0 first retries on the tick after
                        // minute 5.
                        if (_timeSinceLastConnected.ElapsedMilliseconds > WifiWatchdog.FiveMinutes)
                        {
                            WifiConnectionSettings wifiSettings = StationState.Current.WifiConnection;
                            // Settings with no Encrypted value are treated as missing, and that is
                            // only logged.
                            if (wifiSettings == null || string.IsNullOrEmpty(wifiSettings.Encrypted))
                            {
                                _log.Error("Could not reconnect to access point. Wifi settings were not found.");
                            }
                            else
                            {
                                bool result = wifiAdapter.ConnectToNetwork(wifiSettings.SSID, wifiSettings.GetNetworkKey(),
                                                                                wifiSettings.IsAdhoc,
                                                                                (AuthenticationMode)wifiSettings.AuthenticationMode, 
                                                                                (WEPStatus)wifiSettings.WEPStatus);
                                if (result)
                                    _log.Info("Reconnecting to access point " + wifiSettings.SSID);
                                else
                                    _log.Error("Could not reconnect to access point " + wifiSettings.SSID);
                            }
                        }
                    }
                    else
                    {
                        _timeSinceLastConnected.Reset();
                        _timeSinceLastConnected.Start();
                    }
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Could not check wifi", ex);
                }
            }
        }

        public event IpChangedEventHandler IpChanged;

        private void OnIpChanged(IPAddress newIP)
        {
            if (IpChanged != null)
                IpChanged(newIP);
        }

        /// <summary>
        /// Handlers run on the timer thread while the watchdog lock is held.
        /// </summary>
        public delegate void IpChangedEventHandler(IPAddress newIP);
    }
}
