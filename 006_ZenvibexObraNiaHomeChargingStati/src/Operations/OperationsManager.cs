/*
 * Runs the charging station service from startup to shutdown through one shared instance. Start
 * creates and starts the station from the supplied peripherals, then calls StartWeb. StartWeb
 * brings up TCP servers for the monitoring-center web service and for browsers on Ethernet, and on
 * Wi-Fi when it is present and switched on. StartWeb can be called again to rebuild the servers.
 * Quit shuts down, in order, the web servers, the station, the database queue, the LCD, sound and
 * Modbus, then exits the Windows Forms application. StartWeb, StopWeb and Quit share the session
 * manager, the Wi-Fi watchdog and the server list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Network;
using Zenvibex.ObraNia.HomeChargingStation.Common.Resources;
using Zenvibex.ObraNia.HomeChargingStation.Operations;
using Zenvibex.ObraNia.HomeChargingStation.Operations.Web;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Lights;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Sound;
using Zenvibex.ObraNia.HomeChargingStation.WS;
using System.Net;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    internal class OperationsManager : IDisposable
    {
        /// <summary>
        /// Built once when the type is first used. The constructor is private, so Instance is the
        /// way to reach it.
        /// </summary>
        private static OperationsManager _service = new OperationsManager();
        /// <summary>
        /// Static, but it is assigned in the instance constructor, so it is set once the singleton
        /// above is built.
        /// </summary>
        private static ZenvibexLogger _log;

        public Station _station = null;

        private static WebSessionManager _sessionManager = null;
        /// <summary>
        /// Set by Quit. Once it is true, later Quit calls skip the shutdown work.
        /// </summary>
        private static bool _isStopped = false;

        private IModbus _modbus = null;
        /// <summary>
        /// Entries are only ever added. Servers stopped by StartWeb or StopWeb stay in the list and
        /// get Stop again on later calls.
        /// </summary>
        private List<TcpIpServer> _tcpServers = new List<TcpIpServer>();
        private WifiAdapter _wifi = null;

        /// <summary>
        /// Null until StartWeb finds a Wi-Fi module, so any server created before that gets null.
        /// </summary>
        WifiWatchdog _wifiWatchdog = null;

        OperationsManager()
        {
            _log = ZenvibexLogger.GetLogger();
        }

        /// <summary>
        /// The modbus handle is kept so Quit can close it. If creating or starting the station
        /// throws, the LCD shows an error and a crash event is recorded. If the station already
        /// exists, it is then asked to restart the device. StartWeb catches its own exceptions, so
        /// web failures never reach this handler.
        /// </summary>
        public void Start(IModbus modbus, LightSignal lightSignal, LightUI lightUi, IOController ioController, ModbusListener modbusListener, VersionInfo iecVersionInfo)
        {
            try
            {
                _modbus = modbus;

                LanguageRes language = LanguageRes.GetDefaultLanguage();

                // This runs before any slow setup, so the display shows a wait screen while
                // startup proceeds.
                LcdHelper.WriteFullScreen(LanguageRes.GetDefaultLanguage().FullLcd_PleaseWait);

                Utils.Info(_log, "OperationsManager Starting");

                EthernetAdapter.LogRegistrySettings();

                Utils.Info(_log, "Creating station instance");
                _station = Station.CreateStation(modbus, lightSignal, lightUi, ioController, modbusListener, iecVersionInfo);
                Utils.Info(_log, "Created station instance. Starting station...");
                // The station is started before any web server, so requests are handled only once
                // it is running.
                _station.Start();

                #region Web

                StartWeb();
                #endregion
            }
            catch (Exception ex)
            {
                LcdHelper.WriteFullScreen("EXCEPTION!");
                _log.ErrorException("", ex);
                MonitoringHelper.StoreEvent(EventType.SERVICE_CRASH, "", "");
                if (_station != null)
                    _station.RestartDevice(true, "Napaka pri zagonu postaje.", false);
            }
        }

        /// <summary>
        /// Set true only when a StartWeb call finishes without an exception. StopWeb clears it even
        /// when stopping fails.
        /// </summary>
        public bool IsWebStarted { get; set; }

        public bool IsStopped { get { return _isStopped; } }

        public void StartWeb()
        {
            try
            {
                //Stop servers that are already running
                foreach (TcpIpServer server in _tcpServers)
                {
                    server.Stop();
                }

                if (ChStatSettings.Current.CommunicateWithMonitoringCenter)
                {
                    #region WebService setup (for monitoring center)
                    Utils.Info(_log, "Starting web service...");

                    // This server gets the session manager as it stands before the new one is
                    // created below. That is null on the first call and the previous manager on
                    // later calls.
                    TcpIpServer webServicetcp = new TcpIpServer(_sessionManager, true, false, _wifiWatchdog);
                    webServicetcp.Start(Const.WebServicePort);
                    _tcpServers.Add(webServicetcp);
                    #endregion
                }

                #region WebServer setup (for web browsers)
                Utils.Info(_log, "Starting web server...");
                // Each call makes a fresh manager, so browser sessions from an earlier StartWeb
                // are not carried over.
                _sessionManager = new WebSessionManager();

                ChStatSettings chStatSettings = ChStatSettings.Current;
                if (chStatSettings.HasWifiModule)
                {
                    _wifi = new WifiAdapter();

                    // A new watchdog is made on each call. It is started only after the Wi-Fi
                    // server has been added.
                    _wifiWatchdog = new WifiWatchdog();

                    if (StationState.Current.WifiConnection.IsWifiOn)
                    {
                        // Throws when the Wi-Fi adapter is not initialized; the error is logged
                        // and the Ethernet server on port 8002 still starts.
                        try
                        {
                            AddWifiTcpIpServer(_wifi, _wifiWatchdog);
                            _wifiWatchdog.Start();
                        }
                        catch (Exception wifiEx)
                        {
                            _log.ErrorException("", wifiEx);
                        }
                    }
                    else
                    {
                        // With Wi-Fi switched off in station state, no Wi-Fi server starts and the
                        // preferred access points are cleared.
                        _wifi.ClearPreferredAccessPoints();
                    }
                }

                // The configured Ethernet IP and the IP read from the adapter are only logged.
                // Neither one is passed to the servers.
                _log.Info("Ethernet adapter IP from config: " + chStatSettings.EthernetAdapter.MyIP);

                // The adapter name is passed as it stands. If Initialize fails or no address comes
                // back, eip stays null and a warning is logged.
                EthernetAdapter eth = new EthernetAdapter("DM9CE1");
                IPAddress eip = null;
                if (eth.Initialize())
                    eip = eth.GetMyIP();
                if (eip == null)
                    _log.Warn("Ethernet adapter IP could not be read from NetworkAdapter");
                else
                    _log.Info("Ethernet adapter IP from NetworkAdapter: " + eip.ToString());

                // Listens on the same web server port as the Wi-Fi server. It differs from that
                // one only in the third argument, false here and true there.
                TcpIpServer webServertcp = new TcpIpServer(_sessionManager, false, false, _wifiWatchdog);
                webServertcp.Start(Const.WebServerPort);
                _tcpServers.Add(webServertcp);
                #endregion

                Utils.Info(_log, "Web stuff started.");

                IsWebStarted = true;
            }
            catch (Exception ex)
            {
                MonitoringHelper.StoreEvent(EventType.SERVICE_ERROR, "", "Napaka pri zagonu servisa: " + ex.ToString());
                _log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// Starts a browser server for the Wi-Fi adapter, records it in _tcpServers and returns it.
        /// It throws when the adapter is not initialized. StartWeb catches that exception, so the
        /// watchdog is then never started.
        /// </summary>
        private TcpIpServer AddWifiTcpIpServer(WifiAdapter wifi, WifiWatchdog wifiWatchdog)
        {
            if (wifi.IsInitialized)
            {
                TcpIpServer server = new TcpIpServer(_sessionManager, false, true, wifiWatchdog);
                server.Start(Const.WebServerPort);
                _tcpServers.Add(server);

                return server;
            }
            else
            {
                throw new ApplicationException("WifiAdapter is not initialized. TcpIpServer for this adapter will not start.");
            }
        }

        /// <summary>
        /// Stops every listed server, then drops the session manager reference without disposing
        /// it. Any failure is stored as a service error event.
        /// </summary>
        public void StopWeb()
        {
            try
            {
                Utils.Info(_log, "Web stopping...");
                foreach (TcpIpServer server in _tcpServers)
                {
                    server.Stop();
                }
                _sessionManager = null;
                Utils.Info(_log, "Web stopped.");
            }
            catch (Exception ex)
            {
                MonitoringHelper.StoreEvent(EventType.SERVICE_ERROR, "", "Napaka pri ustavljanju servisa: " + ex.ToString());
                _log.ErrorException("", ex);
            }
            IsWebStarted = false;
        }

        /// <summary>
        /// The lock serializes callers. Once _isStopped is set, later calls skip the shutdown and
        /// do not exit. If the shutdown throws partway, the flag stays false, so the next call runs
        /// it again.
        /// </summary>
        public void Quit(bool hasPowerFailed, string caller)
        {
            bool isFirstQuit = false;
            try
            {
                lock (this)
                {
                    if (!_isStopped)
                    {
                        isFirstQuit = true;
                        _log.Info("OperationsManager.Quit from " + caller);
                        StopWeb();
                        if (_station != null)
                        {
                            // After a power failure the station takes its power-loss path instead
                            // of a normal stop.
                            if (hasPowerFailed)
                                _station.PowerLoss();
                            else
                                _station.Stop(true);
                        }
                        // The queue stops taking tasks before it is closed and disposed.
                        DatabaseQueue.Instance.StopProcessingTasks();
                        DatabaseQueue.Instance.Close();
                        DatabaseQueue.Instance.Dispose();
                        LcdHelper.DisposeResources();
                        SoundHelper.DisposeResources();
                        // _modbus is still null if Start was never called.
                        if (_modbus != null)
                        {
                            _modbus.Close();
                            _modbus.Dispose();
                        }
                        Utils.Info(_log, "Service stopped.");
                    }
                    _isStopped = true;
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            finally
            {
                // Only the first Quit exits: Mono's Application.Exit raises the window's Closing
                // each time it runs, while a second Exit does nothing on .NET.
                if (isFirstQuit)
                    Application.Exit();
            }
        }

        public static OperationsManager Instance
        {
            get
            {
                return _service;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        ~OperationsManager()
        {
            Dispose(false);
        }

        bool _disposed = false;
        /// <summary>
        /// The _disposed flag makes the cleanup run once per instance. Failures while disposing the
        /// station or the session manager are swallowed. That includes a null reference when Start
        /// or StartWeb never assigned them. The finalizer runs the same cleanup with disposing
        /// false and does not suppress finalization.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _log.Debug("Disposing OperationsManager");
                try
                {
                    _station.Dispose();
                }
                catch { }
                try
                {
                    _sessionManager.Dispose();
                }
                catch { }

                _disposed = true;
            }

            if (disposing)
            {
                //Because of Destructor
                GC.SuppressFinalize(this);
            }
        }

        #endregion
    }
}
