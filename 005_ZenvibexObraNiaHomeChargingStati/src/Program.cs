/*
 * Runs a software installation on a charging station. It first stops the main station process and
 * starts a Modbus listener. Depending on the monitoring protocol, it may delete queued monitoring
 * files and switch off the older secure-channel protocols in the registry. It then copies an
 * installation folder tree into place, with paths relative to the current directory. After a
 * complete copy, it applies name=value overrides from an update file to the station settings and
 * marks the installation finished in the persisted station state. Both the normal path and the
 * exception handler end in ResetWithOptionToExit, which arms a timer whose callback Reset restarts
 * the hardware unless ENTER is pressed first.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Network;
using Zenvibex.ObraNia.HomeChargingStation.Common.Resources;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using Microsoft.Win32;
using System;
using System.Linq;
using System.IO;
using System.Threading;

namespace Zenvibex.ObraNia.HomeChargingStation.Installer
{
    class Program
    {
        /// <summary>
        /// Filled by StopMainService with the station's services; the main one is picked from it.
        /// </summary>
        static ServiceInfo[] _servicesToQuit = null;
        static ZenvibexLogger _log = null;
        static LanguageRes _language = LanguageRes.GetDefaultLanguage();
        /// <summary>
        /// Created disabled (due time and period both Infinite), so Reset runs only once
        /// ResetWithOptionToExit arms it; the callback runs on a timer thread, separate from Main.
        /// </summary>
        static System.Threading.Timer _resetTimer = new System.Threading.Timer(Reset, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        /// <summary>
        /// Starts true so an armed timer restarts the station by default; only a cancel by ENTER
        /// clears it.
        /// </summary>
        static bool _shouldReset = true;
        /// <summary>
        /// Shared with the Reset callback, which creates its own connection if this is still null
        /// when the timer fires.
        /// </summary>
        static IModbus _modbus = null;
        /// <summary>
        /// Kept in a field so the exception handler in Main can stop it if installation fails after
        /// it started.
        /// </summary>
        static ModbusListener _listener = null;

        static void Main(string[] args)
        {
            // The logger name and level are set before GetLogger is called, so the instance
            // fetched next carries them.
            ZenvibexLogger.SetLoggerName("Installer", ZenvibexLogger.LevelEnum.info);
            _log = ZenvibexLogger.GetLogger();

            Utils.Info(_log, "Installer 1.0.3.0 bravaFen started");

            // The please-wait message stays on the LCD for the whole run; nothing later in this
            // code replaces it.
            LcdHelper.WriteFullScreen(_language.FullLcd_PleaseWait);

            try
            {
                // Failures inside are only logged, so installation continues even if the main
                // process could not be killed.
                StopMainService();

                _modbus = ModbusFactory.CreateModbus();

                VersionInfo iec;
                // The raw version of the IEC 61851 slave is read first because the listener is
                // built with it.
                _modbus.GetRawVersionOfSlave(ChStatSettings.Current.IEC61851SlaveNumber, out iec);
                _listener = ModbusListener.Create(
                    _modbus,
                    new LoadGuard(ChStatSettings.Current),
                    iec);
                // InitializationComplete is called on the listener before Start, in that order.
                _listener.InitializationComplete();
                _listener.Start();

                bool result = false;

                // Only the WebServicesV01 protocol triggers the queue cleanup and the registry
                // protocol changes; other protocols skip both.
                if (ChStatSettings.Current.MonitoringCommunicationProtocol == CentralSystemCommProtocolEnum.WebServicesV01)
                {
                    // MITADOR HardCoded ...
                    if (ChStatSettings.Current.MonitoringWSAddress.ToLower().Contains("mitador.azurewebsites"))
                    {
                        // Chosen by a case-insensitive substring test on the monitoring address,
                        // so any address containing that host text clears the queued monitoring
                        // files.
                        RemoveUnsentMessages();
                    }

                    // Its bool result is not checked, so a registry failure here does not stop the
                    // installation.
                    EnableTlsOnly();
                }

                var root = Utils.GetInstallationFilesData();
                var sourceRoot = root.FullName;
                // The root keeps a trailing separator so that stripping it from a child path
                // leaves a path relative to the current directory, which is the device's root.
                if (!sourceRoot.EndsWith("/"))
                    sourceRoot = sourceRoot + "/";

                // Each top-level folder under the installation root is copied in order, and each
                // one resolves its destination against the same sourceRoot.
                for (int i = 0; i < root.Folders.Count; i++)
                {
                    // CopyFolder is evaluated before the && so every top-level folder is still
                    // copied after a failure. The (i == 0 || result) part makes the first folder
                    // set result and later folders only keep it true. Example: folders returning
                    // true, false, true give result true, false, false. With no folders the loop
                    // never runs and result stays false, which counts as a failed installation.
                    result = CopyFolder(root.Folders[i], sourceRoot) && (i == 0 || result);
                }

                if (result)
                {
                    Utils.Info(_log, "Installation completed successfuly.");
                }
                else
                {
                    Utils.Error(_log, "Installation FAILED!");
                }

                if (result)
                {
                    // Settings overrides are applied only after every file was copied.
                    UpdateChStatSettings();

                    bool isStationRegistered = true;
                    bool isRootCertificateInstalled = true;

                    if (isStationRegistered && isRootCertificateInstalled)
                    {
                        // The finished status is written to the state file before the completion
                        // event is stored.
                        StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.SwInstalationFinished;
                        StationState.Current.WriteToFile(_log);

                        MonitoringHelper.StoreEvent(EventType.InstallationCompleted, "", "");
                    }
                }
                else
                {
                    // A failed copy leaves the installation status unchanged and records one
                    // summary event; the per-file events came from CopyFolder.
                    MonitoringHelper.StoreEvent(EventType.InstallationError, "", "Installation couldn't copy all files. Station will restart.");
                }

                // Both outcomes flush the stored events before the possible restart below.
                MonitoringHelper.FlushEvents();

                // On success and on copy failure alike the station is offered a restart.
                ResetWithOptionToExit();
            }
            catch (Exception ex)
            {
                // Any exception escaping the steps above lands here, including the one CopyFolder
                // rethrows.
                _log.ErrorException("", ex);
                if (_listener != null)
                {
                    _listener.Stop();
                }

                MonitoringHelper.StoreEvent(EventType.InstallationError, "", "Station restart due to error in installation: " + ex.ToString());

                // The error path is subject to the same restart counter as the normal path.
                ResetWithOptionToExit();
            }
            // Reached only when ResetWithOptionToExit returns, meaning the restart limit was
            // exceeded or the user cancelled. A reset ends the process through Environment.Exit
            // before this line.
            ZenvibexLogger.CloseLogger("Program.Main exiting");
        }

        /// <summary>
        /// Opens a subkey for writing and creates it if it is missing, so callers can build a key
        /// path one level at a time. Errors are logged with the subkey name and rethrown to the
        /// caller's handler.
        /// </summary>
        private static RegistryKey OpenRegistryKey(RegistryKey parent, string subKey)
        {
            try
            {
                var result = parent.OpenSubKey(subKey, true);
                if (result == null)
                    result = parent.CreateSubKey(subKey);
                return result;
            }
            catch (Exception ex)
            {
                _log.ErrorException("OpenRegistryKey " + subKey + " failed.", ex);
                throw;
            }
        }
        /// <summary>
        /// Builds the path LocalMachine\Comm\SecurityProviders\SCHANNEL\Protocols, creating missing
        /// keys. Under each of the four named protocols it writes Enabled under both a Client and a
        /// Server subkey. It returns false if any step failed.
        /// </summary>
        private static bool EnableTlsOnly()
        {
            _log.Info("EnableTlsOnly started");
            bool result = true;

            #region Check keys and create the ones that do not exist

            // Declared before the try so the finally block can close whichever of them were opened
            // before a failure.
            RegistryKey CommKey = null, SecurityProvidersKey = null, SChannelKey = null, ProtocolsKey = null;

            try
            {
                CommKey = OpenRegistryKey(Registry.LocalMachine,        @"Comm");
                // Create (open) or check the protocols
                SecurityProvidersKey = OpenRegistryKey(CommKey,          @"SecurityProviders");
                SChannelKey = OpenRegistryKey(SecurityProvidersKey,      @"SCHANNEL");
                ProtocolsKey = OpenRegistryKey(SChannelKey,              @"Protocols");

                string[] ProtocolNames = new string[] { "Multi-Protocol Unified Hello", "PCT 1.0", "SSL 2.0", "SSL 3.0" };
                foreach (string protocolName in ProtocolNames)
                {
                    RegistryKey protocolKey = null;
                    // Each protocol has its own try, so one failing protocol is logged and sets
                    // result false while the rest are still processed.
                    try
                    {
                        _log.Info("Disabling {0} ...", protocolName);

                        protocolKey = OpenRegistryKey(ProtocolsKey, protocolName);

                        var clientKey = OpenRegistryKey(protocolKey, @"Client");
                        clientKey.SetValue("Enabled", "0", RegistryValueKind.DWord);

                        var serverKey = OpenRegistryKey(protocolKey, @"Server");
                        serverKey.SetValue("Enabled", "0", RegistryValueKind.DWord);
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("EnableTlsOnly: failed to disable " + protocolName, ex);
                        result = false;
                    }
                    finally
                    {
                        // Only the per-protocol key is closed here; the four parent keys are
                        // closed in the outer finally.
                        if (protocolKey != null)
                            protocolKey.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when one of the parent keys cannot be opened or created; in that case no
                // protocol is processed.
                result = false;
                _log.ErrorException("EnableTlsOnly failed.", ex);
            }
            finally
            {
                if (CommKey != null)             CommKey.Close();
                if (SecurityProvidersKey != null) SecurityProvidersKey.Close();
                if (SChannelKey != null)         SChannelKey.Close();
                if (ProtocolsKey != null)        ProtocolsKey.Close();
            }

            #endregion
            #region Return the result of the operation
            if (result)
                Utils.Info(_log, "EnableTlsOnly Success: All protocols but TLS disabled.");
            else
                Utils.Info(_log, "EnableTlsOnly Failed. See errors above.");
            #endregion
            return result;
        }

        /// <summary>
        /// MITADOR HardCoded ...
        /// </summary>
        private static void RemoveUnsentMessages()
        {
            // Deletes the stored event list and the unsent web-service parameters so they are not
            // sent to the monitoring address.
            _log.Info("mitaDor: monitoring address points to old (azure) backend. Deleting events and unsent web service parameters...");
            try
            {
                // Paths are relative to the current directory. Both deletions share one try, so a
                // failure on the first file skips the second.
                if (File.Exists("NANDFlash/Zenvibex/EventList.xml"))
                    File.Delete("NANDFlash/Zenvibex/EventList.xml");

                if (File.Exists("NANDFlash/Zenvibex/UnsentWebServiceParameters.xml"))
                    File.Delete("NANDFlash/Zenvibex/UnsentWebServiceParameters.xml");

                _log.Info("mitaDor: both files were deleted:");
            }
            catch (Exception ex)
            {
                _log.ErrorException("mitaDor: Could not delete NANDFlash\\Zenvibex\\EventList.xml", ex);
            }
        }

        /// <summary>
        /// Looks for update settings file in NANDFlash\Zenvibex\NovaInstalacija, updates ChstatSettings.
        /// </summary>
        private static void UpdateChStatSettings()
        {
            try
            {
                // The update file is optional; without it the settings stay as they are and
                // nothing is written.
                string updatedSettingsFile = Path.Combine("NANDFlash/Zenvibex/NovaInstalacija/", "UpdatedSettings.txt");
                if (!File.Exists(updatedSettingsFile))
                {
                    _log.Info("UpdateChStatSettings: " + updatedSettingsFile + " not found.");
                    return;
                }

                _log.Info("UpdateChStatSettings: Found " + updatedSettingsFile);

                // Changes go to the shared in-memory settings object, so the Reset callback and
                // later code see them even if writing the file fails.
                var settings = ChStatSettings.Current;
                bool hasUpdated = false;

                using (StreamReader sr = File.OpenText(updatedSettingsFile))
                {
                    string line = null;
                    // Each line has the form name=value. A line without '=' is skipped. Only the
                    // first '=' splits, so the value keeps any later '='.
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Only a truly empty line is skipped here. A line of spaces goes on to the
                        // format check and is rejected there because it has no '='.
                        if (line == "")
                        {
                            _log.Warn("Skipping empty line");
                            continue;
                        }
                        string[] nameValue = line.Split(new char[] { '=' }, 2);
                        if (nameValue.Count() < 2)
                        {
                            _log.Warn("Line doesn't have the correct format: " + line);
                            continue;
                        }

                        // Names are matched exactly and case-sensitively in TryToUpdateSetting.
                        // Example: "monitoringwsaddress=x" is reported as an unknown setting and
                        // changes nothing.
                        bool hasResult = TryToUpdateSetting(settings, nameValue[0], nameValue[1]);
                        if (hasResult)
                            hasUpdated = true;
                    }
                }
                // The settings file is rewritten once, after all lines, and only if at least one
                // line reported success.
                if (hasUpdated)
                    settings.WriteToFile();
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// Applies one name/value pair to the settings object or to the trusted-key store. It
        /// returns true when the setting was taken, which makes the caller save the settings. Any
        /// exception thrown while applying it is logged and turned into false.
        /// </summary>
        private static bool TryToUpdateSetting(ChStatSettings sett, string name, string value)
        {
            _log.Info("Updating {0} to {1}", name, value);
            try
            {
                switch (name)
                {
                    case "EthernetAdapter.DNS":
                        {
                            sett.EthernetAdapter.DNS = value;
                            return true;
                        }
                    case "MonitoringWSAddress":
                        {
                            sett.MonitoringWSAddress = value;
                            return true;
                        }
                    case "MonitoringWSCertificateCheck":
                        {
                            try
                            {
                                // An unparsable value is only logged, leaving the setting
                                // unchanged; control then breaks out of the switch and returns false.
                                CertificateCheckEnum certificateCheck = (CertificateCheckEnum)Enum.Parse(typeof(CertificateCheckEnum), value, true);
                                sett.MonitoringWSCertificateCheck = certificateCheck;
                                return true;
                            }
                            catch (Exception)
                            {
                                _log.Error("Couldn't parse " + value + " to CertificateCheckEnum");
                            }
                            break;
                        }
                    case "OtherSettings.CertPublicKey":
                        // The return value of the MonitoringHelper call decides whether this line
                        // counts as an update.
                        return MonitoringHelper.SetTrustedServerPublicKey(value, false);

                    case "OtherSettings.RemoveAllKeys":
                        return MonitoringHelper.RemoveTrustedServerPublicKeys();
                    case "AuthenticationMethodVersion":
                        sett.AuthenticationMethodVersion = value;
                        return true;

                    case "PowerManagement.ServiceProvider.Enabled":
                        {
                            // Any value other than "true", in any letter case, turns the flag off
                            // and still counts as an update. Example: "yes" or "1" stores false
                            // and returns true.
                            var binVal = (value.ToLower() == "true");
                            sett.PowerManagement.ServiceProvider.Enabled = binVal;
                            return true;
                        }

                    default:
                        _log.Error("TryToUpdateSetting: unknown setting '{0}'", name);
                        return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                _log.ErrorException("TryToUpdateSetting could not update name=" + name + " value=" + value, ex);
                return false;
            }
        }

        /// <summary>
        /// Caps automatic restarts using the counter kept in the persisted station state. Otherwise
        /// it waits for ENTER, with the armed timer restarting the station if none comes in time.
        /// </summary>
        private static void ResetWithOptionToExit()
        {
            // The counter is checked before it is incremented. Example: at 5 the station restarts
            // and stores 6; at the next run 6 is over the limit and no restart happens.
            if (StationState.Current.SwInstallation.InstallerRestarts > 5)
            {
                Utils.Error(_log, "There were more than 5 restarts by installer. Station will NOT restart.");
            }
            else
            {
                // The counter is saved before the timer is armed, so the increment survives the
                // reset that the timer triggers.
                StationState.Current.SwInstallation.InstallerRestarts++;
                StationState.Current.WriteToFile(_log);

                Utils.Info(_log, "To cancel reset press ENTER...");
                // The timer fires once after 10000 ms (Timer.Change takes milliseconds) with no
                // repeat. The ReadLine below races it.
                _resetTimer.Change(10000, Timeout.Infinite);

                // With no input left (a script's stdin at its end) nobody can press ENTER, so the
                // reset is left to the timer.
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
                // The flag is cleared before the timer is disabled, so a callback that is already
                // running or queued finds it false and does nothing.
                _shouldReset = false;
                _resetTimer.Change(Timeout.Infinite, Timeout.Infinite);

                Utils.Info(_log, "Reset was cancelled by user");
            }
        }
        /// <summary>
        /// Timer callback that restarts the hardware unless the reset was cancelled. It sends a
        /// restart command to the IO controller over Modbus, suspends Windows, then ends the
        /// process.
        /// </summary>
        private static void Reset(object notUsed)
        {
            if (_shouldReset)
            {
                // A connection is created here when Main failed before creating one, so the
                // restart command can still be sent.
                if (_modbus == null)
                    _modbus = ModbusFactory.CreateModbus();

                IOController ioController = new IOController(_modbus, ChStatSettings.Current.IOControllerSlaveNumber);
                ioController.SendRestartARMCommand();

                Utils.SuspendWindows(_log);

                _resetTimer.Change(Timeout.Infinite, Timeout.Infinite);
                // The device is reset now; nothing of this program runs after it.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Mirrors one installation folder into its destination and recurses into subfolders. The
        /// destination path is the source path with sourceRoot removed. It returns false when a
        /// folder cannot be created or a file cannot be copied. Other exceptions are logged and
        /// rethrown to Main.
        /// </summary>
        public static bool CopyFolder(InstFolder sourceFolder, string sourceRoot)
        {
            try
            {
                // Example: with sourceRoot "Inst/" the folder "Inst/Windows/Fonts" maps to
                // "Windows/Fonts". Every occurrence of sourceRoot is removed, not only a leading
                // one.
                string dest = sourceFolder.FullName.Replace(sourceRoot, "");

                if (!Directory.Exists(dest))
                {
                    try
                    {
                        Directory.CreateDirectory(dest);
                    }
                    catch
                    {
                        _log.Error("Cannot create folder " + dest);
                        MonitoringHelper.StoreEvent(EventType.InstallationError, "", "Cannot create folder " + dest + ". Installation will not succeed.");
                        // Returning early means none of this folder's files or subfolders are
                        // copied.
                        return false;
                    }
                }

                bool result = true;

                Utils.Info(_log, "Destination: " + dest);

                // Both file lists are taken before anything is deleted or copied, so the
                // comparisons below see the destination as it was.
                var sourceData = new
                {
                    sourceFiles = sourceFolder.Files.Select(f => f.FullName).ToArray(),
                    destFiles = Directory.GetFiles(dest)
                };

                //Files at source folder
                for (int i = 0; i < sourceData.sourceFiles.Length; i++)
                {
                    // Compares case-insensitively with the source path minus the root. The two
                    // comparison loops only log differences and never change the result.
                    int count = sourceData.destFiles.Where(f => f.ToLower() == sourceData.sourceFiles[i].Replace(sourceRoot, "").ToLower()).Count();
                    if (count == 0)
                    {
                        _log.Warn("File " + sourceData.sourceFiles[i] + " doesn't exist at destination (" + dest + "). That is usually normal.");
                    }
                }

                //Files at dest folder
                for (int i = 0; i < sourceData.destFiles.Length; i++)
                {
                    int count = sourceData.sourceFiles.Where(f => f.Replace(sourceRoot, "").ToLower() == sourceData.destFiles[i].ToLower()).Count();
                    if (count == 0)
                    {
                        _log.Warn("File " + sourceData.destFiles[i] + " exists only at destination, not in installation list (" + sourceFolder.FullName + "). That can happen with files in Windows folder or those that are auto-generated when station is running.");
                    }
                }

                foreach (var sourceFile in sourceData.sourceFiles)
                {
                    string fileName = Path.GetFileName(sourceFile);
                    string destFile = Path.Combine(dest, fileName);

                    bool deletedSuccessfuly = true;

                    try
                    {
                        if (File.Exists(destFile))
                        {
                            FileInfo destFileInfo = new FileInfo(destFile);
                            Utils.Info(_log, "    Deleting " + destFileInfo.FullName);
                            // The read-only flag is cleared first because Delete fails on a
                            // read-only file. The old file must be gone because File.Copy below
                            // does not overwrite.
                            destFileInfo.Attributes &= ~FileAttributes.ReadOnly;
                            destFileInfo.Delete();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only files under a servicestarter folder get a second attempt: any
                        // earlier .old copy is deleted, then the file is renamed to .old so the
                        // name is free for the new copy.
                        if (destFile.Contains("servicestarter/"))
                        {
                            // we rename it to *.old and copy a new one
                            string destFileOld = destFile + ".old";
                            try
                            {
                                if (File.Exists(destFileOld))
                                {
                                    FileInfo destFileOldInfo = new FileInfo(destFileOld);
                                    Utils.Info(_log, "    Deleting " + destFileOldInfo.FullName);
                                    destFileOldInfo.Attributes &= ~FileAttributes.ReadOnly;
                                    destFileOldInfo.Delete();
                                }

                                FileInfo destFileInfo = new FileInfo(destFile);
                                Utils.Info(_log, "    Renaming " + destFileInfo.FullName);
                                destFileInfo.Attributes &= ~FileAttributes.ReadOnly;
                                destFileInfo.MoveTo(destFileOld);
                            }
                            catch (Exception ex2)
                            {
                                _log.WarnException("    Cannot move " + destFile, ex2);
                                MonitoringHelper.StoreEvent(EventType.InstallationError, "", "Cannot move " + destFile + ". This is normal for some files so the installation will continue.");
                                // When the file can be neither deleted nor moved, the copy is
                                // skipped but result is not changed, so the installation can still
                                // report success.
                                deletedSuccessfuly = false;
                            }
                        }
                        else
                        {
                            _log.WarnException("    Cannot delete " + destFile, ex);
                            MonitoringHelper.StoreEvent(EventType.InstallationError, "", "Cannot delete " + destFile + ". This is normal for some files so the installation will continue.");
                            deletedSuccessfuly = false;
                        }
                    }

                    if (deletedSuccessfuly)
                    {
                        Utils.Info(_log, "    Copying " + sourceFile);
                        if (File.Exists(sourceFile))
                        {
                            try
                            {
                                File.Copy(sourceFile, destFile);
                            }
                            catch (Exception ex)
                            {
                                _log.Error("    Cannot copy {0} to {1}", sourceFile, destFile);
                                _log.ErrorException(sourceFile, ex);
                                MonitoringHelper.StoreEvent(EventType.InstallationError, "", "Cannot copy " + sourceFile + " to " + destFile + ". Installation will not succeed.");
                                // A copy failure marks the installation failed but the remaining
                                // files are still processed.
                                result = false;
                            }
                        }
                        else
                        {
                            _log.Error("    Cannot copy {0} to {1}. File doesn't exist.", sourceFile, destFile);
                            MonitoringHelper.StoreEvent(EventType.InstallationError, "", "Cannot copy " + sourceFile + " to " + destFile + ". File does not exist. Installation will not succeed.");

                            result = false;
                        }
                    }
                }

                string[] children = Directory.GetDirectories(sourceFolder.FullName);

                foreach (InstFolder folder in sourceFolder.Folders)
                {
                    // The && short-circuits, so once result is false the remaining subfolders are
                    // not copied at all. This differs from the top-level loop in Main.
                    result = result && CopyFolder(folder, sourceRoot);
                }

                return result;
            }
            catch (Exception ex)
            {
                _log.ErrorException("CopyFolder(sourceFolder = " + sourceFolder.FullName + ", sourceRoot = " + sourceRoot + ")", ex);
                throw;
            }
        }

        /// <summary>
        /// Recursively deletes every file under path, clearing read-only first. Each subfolder is
        /// emptied and then removed, except those named "logs" in any letter case, which are left
        /// in place with their contents. A file that cannot be deleted is logged and skipped.
        /// </summary>
        private static void DeleteFiles(string path)
        {
            string[] files = Directory.GetFiles(path);
            foreach (string file in files)
            {
                try
                {
                    FileInfo fi = new FileInfo(file);
                    fi.Attributes &= ~FileAttributes.ReadOnly;
                    Utils.Info(_log, "Deleting " + fi.FullName);
                    fi.Delete();
                }
                catch (Exception ex)
                {
                    _log.ErrorException("", ex);
                }
            }

            string[] dirs = Directory.GetDirectories(path);
            foreach (string dir in dirs)
            {
                if (Path.GetFileName(dir).ToLower() == "logs")
                {
                    continue;
                }

                DeleteFiles(dir);
                Directory.Delete(dir);
            }
        }

        private static void StopMainService()
        {
            try
            {
                // The service list is kept in _servicesToQuit; only the entry flagged as main is
                // acted on.
                _servicesToQuit = Utils.GetStationServices(_log);

                ServiceInfo main = _servicesToQuit.FirstOrDefault(s => s.IsMainService);
                string mainServiceName = main.ServiceName.ToLower();
                // The main service is stopped by killing its process by executable, without any
                // request to shut down.
                Utils.KillProcess(main.Executable, _log);
            }
            catch (Exception ex)
            {
                // Any failure in finding or killing the process is logged and swallowed, so Main
                // carries on with the installation.
                _log.ErrorException("", ex);
            }
        }
    }
}
