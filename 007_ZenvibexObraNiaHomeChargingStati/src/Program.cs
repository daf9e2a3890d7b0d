/*
 * Boot-time starter for a home charging station running on Windows CE. Main may first signal its
 * launcher with a process ID. It then replaces the database if the stored station state asks for
 * it, runs one-time registry setup through CheckFirstTimeInstallation, and applies
 * daylight-saving, Ethernet and optional Wi-Fi settings. The setup, daylight-saving, Ethernet and
 * Wi-Fi steps can each set one shared restartRequired flag. If none sets it, Main launches either
 * a prepared installer or every configured service process. If a restart is needed, the finally
 * block waits, sends a restart command to the IO controller over Modbus and suspends Windows.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Network;
using Zenvibex.ObraNia.HomeChargingStation.Common.Resources;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.HomeChargingStation.ServiceStarter
{
    class Program
    {
        /// <param name="dword">the PID of target process</param>
        [DllImport("coredll", EntryPoint = "SignalStarted")]
        static extern void SignalStarted(UInt32 dword);

        /// <summary>
        /// Shared logger, assigned in Main before anything else uses it; CheckFirstTimeInstallation
        /// takes it as a parameter that hides this field.
        /// </summary>
        static ZenvibexLogger _log = null;
        /// <summary>
        /// Language resources, read only by NonworkingMode for the LCD text.
        /// </summary>
        static LanguageRes _language = LanguageRes.GetDefaultLanguage();

        private enum SettingsResult
        {
            NoChanges = 0,
            ChangeSuccessful = 1,
            ErrorOpeningRegistryKey = 3,
            ChangeFailed = 4
        }

        /// <summary>
        /// Returns true only when this call newly wrote the GPIO driver entries. The cab,
        /// time-zone, driver and FTP stages each have their own try block, so a failure in one
        /// still lets the later ones run. If opening the HKCU keys throws, the outer catch logs it
        /// and the method returns false.
        /// </summary>
        private static bool CheckFirstTimeInstallation(ZenvibexLogger _log)
        {
            bool restartRequired = false;
            _log.Info("Started CheckFirstTimeInstallation");
            try
            {
                // HKCU\Software\Zenvibex is opened writable, or created. Its values record which
                // one-time steps have already succeeded.
                Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software", true);
                if (key == null)
                    key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software"); 
                Microsoft.Win32.RegistryKey subKey = key.OpenSubKey("Zenvibex", true);
                if (subKey == null)
                    subKey = key.CreateSubKey("Zenvibex"); 

                object cabInstalled = subKey.GetValue("NETCFv35MessagesEN_Installed",null); 
                // The cab step runs when the flag is absent or holds anything but "1". A failed
                // install that stored "0" is therefore retried on the next boot.
                if ((cabInstalled == null) || ((cabInstalled != null) && (cabInstalled.ToString() != "1")))
                {
                    // Install .NETCF v3.5 messages cab first
                    try
                    {
                        string assemblyFilePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        string netCfv35CabFilePath = Path.Combine(assemblyFilePath, "NETCFv35.Messages.EN.cab");
                        // A missing cab file only logs a warning and writes no flag, so the check
                        // repeats on every boot.
                        if (System.IO.File.Exists(netCfv35CabFilePath) == false)
                            _log.Warn(netCfv35CabFilePath + " does not exist");
                        else
                        {
                            // The path is quoted so a directory containing spaces reaches wceload
                            // as one argument.
                            string cabFilePartialName = "\"" + netCfv35CabFilePath + "\"";
                            string processArguments = "/noui " + cabFilePartialName;
                            ProcessStartInfo wceload_PSInfo = new ProcessStartInfo("wceload.exe", processArguments);
                            Utils.Info(_log, "wceload.exe " + processArguments);

                            Process process = new Process();
                            process.StartInfo = wceload_PSInfo;
                            process.Start();
                            // Blocks until wceload exits; exit code 0 is the only result recorded
                            // as installed.
                            process.WaitForExit();
                            if (process.ExitCode != 0)
                            {
                                Utils.Error(_log, "ERROR installing " + cabFilePartialName + ": " + process.ExitCode);
                                subKey.SetValue("NETCFv35MessagesEN_Installed", "0");
                            }
                            else
                            {
                                Utils.Info(_log, "Success: Installed " + cabFilePartialName);
                                subKey.SetValue("NETCFv35MessagesEN_Installed", "1");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Utils.Error(_log, e.ToString());
                    }
                }
                else
                    _log.Debug("NETCFv35.Messages.EN.cab is already installed");

                try
                {
                    // The program should request 'set time zone' security privilege to eliminates errors that occur at run time.
                    // Any user with file-read permissions that is not a member of the Administrator Group or the LocalSystem Group will not be granted this privilege.
                    object timeZoneSet = subKey.GetValue("IsTimeZoneSet");
                    // Same retry rule as the cab flag: anything other than "1" makes
                    // Utils.SetTimeZone run again, and its result is stored as "1" or "0".
                    if ((timeZoneSet == null) || ((timeZoneSet != null) && (timeZoneSet.ToString() != "1")))
                    {
                        bool result = Utils.SetTimeZone(_log);
                        if (result == true)
                            subKey.SetValue("IsTimeZoneSet", "1");
                        else
                            subKey.SetValue("IsTimeZoneSet", "0");
                    }
                    else
                        _log.Debug("TimeZone is already set");
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Could not set time zone", ex);
                }

                try
                {
                    Microsoft.Win32.RegistryKey driversBuiltInKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Drivers\\BuiltIn", true);
                    Microsoft.Win32.RegistryKey zenvibexGpioDriverKey = driversBuiltInKey.OpenSubKey("ZenvibexGpioDriver", true);
                    if (zenvibexGpioDriverKey == null)
                        zenvibexGpioDriverKey = driversBuiltInKey.CreateSubKey("ZenvibexGpioDriver"); 

                    object regDll = zenvibexGpioDriverKey.GetValue("Dll");
                    // Only the presence of the Dll value is checked. When it is missing, all three
                    // driver values are written and a restart is requested, because built-in
                    // drivers listed here are loaded at boot.
                    if (regDll == null)
                    {
                        zenvibexGpioDriverKey.SetValue("Prefix", "EGP");
                        zenvibexGpioDriverKey.SetValue("Order", "200");
                        zenvibexGpioDriverKey.SetValue("Dll", "ZenvibexGpioDriver.dll");
                        _log.Info("Set ZenvibexGpioDriver registry settings. Restart will be required to load the driver.");
                        // This is the only place that makes the method return true.
                        restartRequired = true;
                    }
                    else
                    {
                        _log.Debug("ZenvibexGpioDriver registry settings have already been set");
                    }
                    zenvibexGpioDriverKey.Close();
                    driversBuiltInKey.Close();
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Could not set ZenvibexGpioDriver settings", ex);
                }

                try
                {
                    Microsoft.Win32.RegistryKey CommKey = null;
                    CommKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Comm", true);
                    if (CommKey == null)
                        CommKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Comm");

                    Microsoft.Win32.RegistryKey FTPDKey = CommKey.OpenSubKey("FTPD",true);
                    if (FTPDKey == null)
                        FTPDKey = CommKey.CreateSubKey("FTPD");

                    // These FTP values are rewritten on every boot, with no flag check. They
                    // switch the FTP server and anonymous access off and do not request a restart.
                    FTPDKey.SetValue("IsEnabled", "0");
                    FTPDKey.SetValue("AllowAnonymousVroots", "0");
                    FTPDKey.SetValue("AllowAnonymousUpload", "0");
                    FTPDKey.SetValue("AllowAnonymous", "0");
                    FTPDKey.SetValue("UseAuthentication", "1");
                    FTPDKey.Close();
                    CommKey.Close(); 
                    
                    Utils.Info(_log, "Success: FTP server disabled.");
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Could not set FTP settings", ex);
                }
                
                subKey.Close();
                key.Close();
            }
            catch (Exception exc)
            {
                _log.ErrorException("Exception during First Time Installation - ", exc);
            }
            
            Utils.Info(_log, "Finished CheckFirstTimeInstallation"); 
            return restartRequired;
        }

        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // The first argument must be a decimal unsigned number; it is handed to
                // SignalStarted as a process ID. This runs before the logger is set up and outside
                // the try block.
                SignalStarted(UInt32.Parse(args[0]));
            }

            // The logger name is set before GetLogger so the log entries are attributed to this
            // process.
            ZenvibexLogger.SetLoggerName("ServiceStarter"); 
            _log = ZenvibexLogger.GetLogger();


            bool restartRequired = false;
            try
            {
                _log.Info("ServiceStarter 2.2.3.0 Home");

                // The replace flag is cleared and the state file rewritten whether or not the
                // replacement succeeded, so a failed replacement is not tried again on the next
                // boot.
                if (StationState.Current.ShouldReplaceDatabase)
                {
                    bool resultOK = Utils.ReplaceDatabase(_log);
                    if (resultOK)
                        _log.Info("Database was replaced successfuly");
                    else
                        _log.Error("Database could not be replaced");
                    StationState.Current.ShouldReplaceDatabase = false;
                    StationState.Current.WriteToFile(_log); 
                }

                if (CheckFirstTimeInstallation(_log))
                    restartRequired = true;

                // Shown on the LCD while the settings below are applied.
                LcdHelper.WriteFullScreen("Booting up...");

                bool communicateWithMonitoringCenter = false;
                if (ChStatSettings.Current.CommunicateWithMonitoringCenter == true)
                    communicateWithMonitoringCenter = true;

                // Receives whether monitoring-center communication is enabled; a true result means
                // the daylight-saving change needs a restart.
                if (Utils.SetDaylightSavingsSetting(communicateWithMonitoringCenter, _log))
                    restartRequired = true;

                var settings = ChStatSettings.Current;
                var ethernetAdapter = new EthernetAdapter("DM9CE1");

                if (ethernetAdapter.Initialize())
                {
                    var result = ethernetAdapter.UpdateEthernetSettings(
                        settings.EthernetAdapter.EnableDHCP, settings.EthernetAdapter.MyIP, settings.EthernetAdapter.DNS,
                        settings.EthernetAdapter.DefaultGateway, settings.EthernetAdapter.Subnetmask, settings.NetworkName,
                        settings.EthernetAdapter.MacAddress);

                    // Only ChangeSuccessful requests a restart; every other result continues
                    // without logging.
                    if (result == EthernetAdapter.UpdateEthernetSettingsResult.ChangeSuccessful)
                    {
                        restartRequired = true;
                        _log.Info("Station will reboot because ethernet settings require it");
                    }
                }
                else
                {
                    _log.Error("Couldn't initialize Ethernet Adapter to change Ethernet settings");
                }

                // Logged whether or not the adapter initialized.
                EthernetAdapter.LogRegistrySettings();

                if (ChStatSettings.Current.HasWifiModule)
                {
                    var result = RegistryNetworkSettingsHelper.Update(settings.WifiAdapter, "VNUWLC61");

                    // NoChanges matches none of these branches, so it passes silently.
                    if (result == RegistryNetworkSettingsHelper.SettingsResult.ChangeSuccessful)
                    {
                        _log.Warn("Changes to Wifi settings have been successful. Restart will be required.");
                        restartRequired = true;
                    }
                    else if (result == RegistryNetworkSettingsHelper.SettingsResult.ChangeFailed)
                    {
                        _log.Error("Failed to update wifi setings in registry");
                    }
                    else if (result == RegistryNetworkSettingsHelper.SettingsResult.ErrorOpeningRegistryKey)
                    {
                        _log.Error("Failed to open registry key to update wifi setings in registry");
                    }
                }

                // Nothing is launched while a restart is pending, because the finally block will
                // restart the station.
                if (!restartRequired)
                {
                    // A prepared software installation hands control to installer.exe instead of
                    // starting services; this process does not wait for it.
                    if (StationState.Current.SwInstallation.Status == SwInstallationStatusEnum.PreparationComplete)
                    {
                        // The path is relative, so Path.Combine produces a relative path to
                        // installer.exe.
                        string installerPath = @"NANDFlash/Zenvibex/NovaInstalacija/"; 
                        installerPath = Path.Combine(installerPath, "installer.exe"); 
                        var proc = Utils.CreateProcess(_log, installerPath, "");
                        proc.Start(); 
                    }
                    else
                    {
                        //let's start services...
                        Utils.Info(_log, "Let's start services...");
                        ServiceInfo[] services = Utils.GetStationServices(_log);

                        // Services start in the order Utils.GetStationServices returns them,
                        // without waiting for any of them. If a process cannot be created, an
                        // event is stored and NonworkingMode never returns, so the remaining
                        // services are never started.
                        for (int i = 0; i < services.Count(); i++)
                        {
                            Process proc = Utils.CreateProcess(_log, services[i].Executable, "");
                            if (proc != null)
                            {
                                proc.Start();
                                Utils.Info(_log, services[i].Executable + " started.");
                            }
                            else
                            {
                                MonitoringHelper.StoreEvent(EventType.HardwareError, "", "Ni mogoče zagnati servisa " + services[i].ServiceName + ". Postaja ne deluje.");
                                NonworkingMode();
                            }
                        }
                        Utils.Info(_log, "ServiceStarter started all services.");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception in the steps above is stored as a hardware-error event.
                // NonworkingMode loops forever, so the finally block never runs on this path and
                // no restart command is sent.
                MonitoringHelper.StoreEvent(EventType.HardwareError, "", e.ToString());
                NonworkingMode();
            }
            finally
            {
                // Reached only when the try block completes, because both failure paths stay
                // inside NonworkingMode.
                if (restartRequired)
                {
                    _log.Info("Some changes require station to restart.");
                    _log.Debug("First we'll sleep 30s so that we won't have problems opening COM port for sending Restart command");
                    // The 30-second wait comes first, per the log line above, so the COM port can
                    // be opened for the restart command.
                    Thread.Sleep(30000);

                    var modbus = ModbusFactory.CreateModbus();
                    // The Modbus slave address of the IO controller comes from the station
                    // settings.
                    var ioController = new IOController(modbus, ChStatSettings.Current.IOControllerSlaveNumber);
                    ioController.SendRestartARMCommand();
                    // The port is closed and disposed before Windows is suspended.
                    modbus.Close();
                    modbus.Dispose(); 

                    // Suspends Windows after the restart command has been sent to the IO
                    // controller.
                    Utils.SuspendWindows(_log);
                }
                // Runs on every exit that reaches the finally block, restart or not.
                LcdHelper.DisposeResources();
                ZenvibexLogger.CloseLogger("Program.Main finishing");
            }
        }

        /// <summary>
        /// Shows the station-not-working text on the LCD, then sleeps forever. The process stays
        /// alive, and the finally block in Main is never reached.
        /// </summary>
        private static void NonworkingMode()
        {
            LcdHelper.WriteFullScreen(_language.FullLcd_StationNotWorking);
            while (true)
            {
                Thread.Sleep(100000);
            }
        }
    }
}
