/*
 * Serves the station's local web app. Static files are resolved through virtual-directory,
 * default-document and MIME tables under the web root. Each API handler fills a DTO from
 * ChStatSettings, StationState, the Station object or the database and returns it as JSON. Every
 * database call queues a task on DatabaseQueue, blocks until it finishes and treats an incomplete
 * task as a timeout. Handlers that change state require a sessionId, while read handlers require
 * one only when InitialAuthorizationRequiredOnWebApp is set. Firmware upload streams a multipart
 * body to a zip file and queues its installation, and a one-shot timer ends temporarily raised
 * logging.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Messaging;
using Zenvibex.ObraNia.HomeChargingStation.Common.Network;
using Zenvibex.ObraNia.HomeChargingStation.Operations.Web;
using Zenvibex.ObraNia.HomeChargingStation.WS.DTO;
using CurrentChargingData = Zenvibex.ObraNia.HomeChargingStation.WS.DTO.CurrentChargingData;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;

namespace Zenvibex.ObraNia.HomeChargingStation.WS
{
    /// <summary>
    /// Holds no instance state. The static fields below, the log-reduction timer and the
    /// virtual-directory cache, are shared by every caller in the process.
    /// </summary>
    static class HomeWebServerImpl
    {
        /// <summary>
        /// Created disarmed, with due time and period both Timeout.Infinite, so DecreaseLogs never
        /// fires until SetTimerToDecreaseLogs calls Change with a due time. The period of -1 used
        /// there keeps it one-shot.
        /// </summary>
        private static Timer _increasedLogsTimer = new Timer(DecreaseLogs, null, Timeout.Infinite, Timeout.Infinite);

        /// <summary>
        /// A relative path, so every file path built from it resolves against the process working
        /// directory.
        /// </summary>
        const string DeployDir = "NANDFlash/Zenvibex/";
        /// <summary>
        /// Root for static files and for the data/VDirs.Dat, data/Default.Dat and data/Mime.Dat
        /// tables. GetFile serves requests for "/" straight from this folder.
        /// </summary>
        public const string MyWebServerRoot = DeployDir + @"operations/wwwroot/";
        //in order not to mix with error codes returned from actions!!!
        public const int ErrorCode_InvalidSession = 100;

        /// <summary>
        /// Shared logger. IncreaseDebugLog and DecreaseLogs switch verbosity at run time by calling
        /// SetLogLevel on it.
        /// </summary>
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();


        /// <summary>
        /// Lazily built map from a lower-cased virtual directory, as it appears in the URL with its
        /// slashes, to a physical folder. It stays null until the first GetLocalPath call and is
        /// reset to null when loading fails, so the next call reads the whole file again.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string>    _physicalDirs = null;

        /// <summary>
        /// Maps a URL directory such as "/img/" to the physical folder listed for it in VDirs.Dat.
        /// It returns an empty string when the table cannot be loaded or has no entry, and GetFile
        /// treats that empty string as not found. The table file is always read from the
        /// MyWebServerRoot constant.
        /// </summary>
        public static string GetLocalPath(string sMyWebServerRoot, string sDirName)
        {
            // incoming directory, ej if sMyWebServerRoot = C:\WebServer\Root\ and sDirName = ABCDirectory/XYZDirectory
            
            //Sanitize the input
            sDirName.Trim();

            // Lookup keys are lower-cased when loaded, so the requested directory is lower-cased
            // too and encoded spaces are decoded. For example "/My%20Docs/" becomes "/my docs/"
            // before the lookup.
            sDirName = sDirName.Replace("%20", " ").ToLower();


            // Only the first successful load fills the cache. Later edits to VDirs.Dat are not
            // seen while the process keeps running.
            if (_physicalDirs == null)
            {
                StreamReader objReader;
                string sLine = "";
                string sVirtDirName = "";
                string sRealDirName = "";
                int iDelimPos = 0;

                //get the physical dir from the virtual dir
                _physicalDirs = new System.Collections.Generic.Dictionary<string, string>();

                sMyWebServerRoot = sMyWebServerRoot.ToLower();

                try
                {
                    // Each non-empty line has the form "virtual;physical" and is split at the
                    // first semicolon. A non-empty line without a semicolon makes Substring(0, -1)
                    // throw, and a repeated virtual name makes Dictionary.Add throw. Either case
                    // lands in the catch, which discards the partly filled cache.
                    objReader = new StreamReader(MyWebServerRoot + @"data/VDirs.Dat");

                    while ((sLine = objReader.ReadLine()) != null)
                    {
                        sLine.Trim();

                        if (sLine.Length > 0)
                        {
                            iDelimPos = sLine.IndexOf(";");

                            // The whole line, physical path included, is lower-cased, so the
                            // returned folder is lower-case as well.
                            sLine = sLine.ToLower();

                            sVirtDirName = sLine.Substring(0, iDelimPos);
                            sRealDirName = sLine.Substring(iDelimPos + 1);

                            _physicalDirs.Add(sVirtDirName, sRealDirName);
                        }

                    }
                }

                catch (Exception ex)
                {
                    Utils.Info(_log, "An Exception Occurred : " + ex.ToString());

                    // Resetting to null, instead of keeping the entries read so far, means no
                    // lookup is answered from a half-loaded table, and the next call reads the
                    // file again.
                    _physicalDirs = null;
                }
            }


            // The lookup is an exact string match. GetFile always passes a directory that ends in
            // "/", so VDirs.Dat entries must be written in that same form to be found.
            if (_physicalDirs != null && _physicalDirs.ContainsKey( sDirName))
                    return _physicalDirs[sDirName];
            
            return "";
        }


        /// <summary>
        /// Returns the first file name listed in Default.Dat that exists inside sLocalDirectory, or
        /// an empty string. sLocalDirectory is concatenated with each name rather than combined, so
        /// it must already end with a separator for the names to resolve inside it.
        /// </summary>
        public static string GetTheDefaultFileName(string sLocalDirectory)
        {
            StreamReader objReader = null;
            string sLine = "";

            try
            {
                objReader = new StreamReader(MyWebServerRoot + @"data/Default.Dat");

                // Lines are tried in file order and the first existing entry wins. For example,
                // with "index.html" and "default.htm" listed and only default.htm on disk,
                // default.htm is returned.
                while ((sLine = objReader.ReadLine()) != null)
                {

                    if (File.Exists(sLocalDirectory + sLine))
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Info(_log, "An Exception Occurred : " + ex.ToString());
            }
            finally
            {
                if (objReader != null)
                    objReader.Close();
            }

            // This re-check also covers the case where no line matched. The loop then leaves sLine
            // null, sLocalDirectory + null is just the directory path, and File.Exists returns
            // false for a directory, so the result is empty.
            if (File.Exists(sLocalDirectory + sLine))
                return sLine;
            
            return "";
        }

        /// <summary>
        /// Finds the MIME type for a file from its extension using Mime.Dat. Each line holds two
        /// fields split at the first semicolon: the first field is compared with the extension and
        /// the second is returned on a match. No match yields an empty string, which GetFile passes
        /// on as the MIME type.
        /// </summary>
        public static string GetMimeType(string sRequestedFile)
        {
            // See if we can match the mime type to that of the requested file,
            // if not, return a default mime type
            StreamReader objReader = null;
            string sLine = "";
            string sLineExtension = "";
            string sLineMimeType = "";
            string sRequestedFileExtension = "";
            int iDelimPos = 0;

            sRequestedFile = sRequestedFile.ToLower();

            iDelimPos = sRequestedFile.LastIndexOf(".");
            // The extension keeps its dot and is lower-cased, so "Logo.PNG" gives ".png" and the
            // first field of each Mime.Dat line must include the dot. A name without a dot gives
            // "".
            sRequestedFileExtension = iDelimPos >= 0 ? sRequestedFile.Substring(iDelimPos) : "";

            try
            {
                objReader = new StreamReader(MyWebServerRoot + @"data/Mime.Dat");

                while ((sLine = objReader.ReadLine()) != null)
                {
                    sLine.Trim();

                    if (sLine.Length > 0)
                    {
                        // A non-empty line without a semicolon throws in Substring. The catch logs
                        // it and the loop ends, so the lines after it are never checked.
                        iDelimPos = sLine.IndexOf(";");

                        sLine = sLine.ToLower();

                        sLineMimeType = sLine.Substring(0, iDelimPos);
                        sLineExtension = sLine.Substring(iDelimPos + 1);

                        if (sLineMimeType == sRequestedFileExtension)
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Info(_log, "An Exception Occurred : " + ex.ToString());
            }
            finally
            {
                if (objReader != null)
                    objReader.Close();
            }

            // Tested again after the loop because, when nothing matched, the variables hold the
            // last line read rather than a match.
            if (sLineMimeType == sRequestedFileExtension)
                return sLineExtension;
            
            return "";
        }

        /// <summary>
        /// Outcome of GetFile. FileNotFound is the zero value, so a default-initialized result
        /// reads as not found.
        /// </summary>
        public enum GetFileResult
        { 
            FileNotFound = 0,
            ReturningFile,
            FileNotModified
        }

        // In this case, the parameters go IN to the function, but retain their state on completion.
        // See http://msdn.microsoft.com/msdnmag/issues/03/10/NETParameterPassing/default.aspx
        // Note : IIS actually uses HEAD and returns the LastModified Date so the client can make that
        // decision, but we haven't actually implemented the HEAD version

        public static GetFileResult GetFile(string requestUrl,
                                            string requestedFile,
                                            DateTime getIfNewerThan,
                                            out string mimeType,
                                            out byte[] content,
                                            out DateTime lastModified)
        {
            // The out parameters get defaults first so that every early return leaves them
            // assigned. lastModified is set here to the current time and is not updated from the
            // file afterwards.
            content = null;
            mimeType = "";
            lastModified = DateTime.Now;

            // We first parse the request for the directory name that just follows the FIRST /
            int p = requestUrl.IndexOf("/");
            // The directory is the text from the first slash through the last one, inclusive. For
            // "/img/logo.png", p = 0, the last slash is at 4 and l = 5, giving "/img/"; for
            // "/index.html" the result is "/". requestUrl must contain a slash: with none, p is -1
            // and Substring throws.
            int l = requestUrl.LastIndexOf("/") - p +1 ;
            String sRequestedDir = requestUrl.Substring(p, l);

            // Ok, if we are requesting /, use our root direcory 
            string sLocalDirectory = "";

            // Only the bare root uses the web root directly. Every other directory must be listed
            // in VDirs.Dat, so a folder under wwwroot is not reachable merely because it exists on
            // disk.
            if (sRequestedDir == "/")
                sLocalDirectory = MyWebServerRoot;

            // If we are requesting any other dir, use a virtual dir
            else
            {
                sLocalDirectory = GetLocalPath(MyWebServerRoot, sRequestedDir);
            }

            // An empty value means the virtual directory is unknown or the table failed to load.
            if (sLocalDirectory.Length == 0)
            {
                return GetFileResult.FileNotFound;
            }

            // If the file requested was blank, we need to return the "default" file.
            // Let's look it up here..

            if (requestedFile.Length == 0)
            {
                // An empty file name means the URL ended in a slash. The first existing name from
                // Default.Dat is served instead, and having none is reported as not found.
                requestedFile = GetTheDefaultFileName(sLocalDirectory);

                if (requestedFile == "")
                {
                    return GetFileResult.FileNotFound;
                }
            }

            // Checked after the default-name substitution, so names read from Default.Dat pass
            // through the same rule as names taken from the URL.
            if (!IsRelativeToDirectory(requestedFile))
            {
                return GetFileResult.FileNotFound;
            }

            // Get the mime type based on the file entension

            mimeType = GetMimeType(requestedFile);

            // Ok, now see if the file exists.

            string sPhysicalFilePath = Path.Combine(sLocalDirectory, requestedFile);
            // Path.Combine is used here, unlike the concatenation in GetTheDefaultFileName, so a
            // physical folder from VDirs.Dat without a trailing separator still resolves
            // correctly.
            if (!File.Exists(sPhysicalFilePath))
            {
                return GetFileResult.FileNotFound;
            }


            // Ok.  Now let's get that file and do stuff with it!
            return ReadFile(sPhysicalFilePath, ref getIfNewerThan, ref content);
        }

        /// <summary>
        /// Accepts only a path that stays below the directory it is combined with. Rooted paths and
        /// anything containing a colon are refused, and so is any segment, split on either slash,
        /// that after trimming consists of two or more dots only. "css/site.css" passes, while
        /// "../x", "a/ .. /b" and "..." fail; a single "." segment is allowed.
        /// </summary>
        private static bool IsRelativeToDirectory(string relativePath)
        {
            if (Path.IsPathRooted(relativePath) || relativePath.IndexOf(':') >= 0)
                return false;

            foreach (string part in relativePath.Split('\\', '/'))
            {
                string t = part.Trim();
                // t.Length >= 2 lets the single-dot segment through. TrimStart('.') leaving
                // nothing means the segment was made of dots only.
                if (t.Length >= 2 && t.TrimStart('.').Length == 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns FileNotModified without opening the file when getIfNewerThan is at or after the
        /// file's LastWriteTime; otherwise it reads the whole file into content. Passing
        /// DateTime.MinValue therefore always reads the file. getIfNewerThan is only read, never
        /// changed.
        /// </summary>
        private static GetFileResult ReadFile(string physicalFilePath, ref DateTime getIfNewerThan, ref byte[] content)
        {
            FileInfo myFileInfo = new FileInfo(physicalFilePath);

            // Equal times count as not modified, so a client that repeats the exact timestamp of
            // the current file gets no body.
            if (getIfNewerThan >= myFileInfo.LastWriteTime)
                return GetFileResult.FileNotModified;


            // FileShare.Read lets other readers open the file while it is being served, but blocks
            // writers for that time.
            using (FileStream fs = new FileStream(physicalFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader r = new BinaryReader(fs))
            {
                // The buffer is sized to the file length at open time, so the whole file is held
                // in memory at once.
                content = new byte[fs.Length];
                int p = r.Read(content, 0, content.Length);
                r.Close();
                fs.Close();
            }

            return GetFileResult.ReturningFile;
        }

        /// <summary>
        /// Builds the dashboard JSON: live status from the station's ChargingReport,
        /// current-session figures, power-management state, last session and monthly statistics
        /// from the database, the charging spot's last event, and software-installation state. When
        /// web authorization is required and there is no session, it returns a response carrying
        /// only ErrorCode_InvalidSession and the language, not an empty string. A database timeout
        /// or any exception returns an empty string.
        /// </summary>
        public static string CreateDashboardData(Operations.Station station, string sessionId)
        {
            DashboardData response = new DashboardData();

            if (ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp && sessionId == null)
            {
                response.ErrorCode = ErrorCode_InvalidSession;
                response.General.Language = ChStatSettings.Current.DefaultCulture;
            }
            else
            {

                try
                {
                    ChargingReport chargingReport = station.CreateChargingReport();
                    
                    // Filled before the null check, so the authentication settings are present
                    // even when the report is missing.
                    response.Authentication.FillFrom(ChStatSettings.Current);

                    if (chargingReport == null)
                    {
                        _log.Error("CreateDashboardData: ChargingReport was null");
                    }
                    else
                    {
                        // The numeric status comes from ChargingStatusToInt. For example, CHARGING
                        // becomes 2 and POWER_LIMITED becomes 7.
                        int statusInt = ChargingStatusToInt(chargingReport.ChargingStatus);

                        int touchUiStatusInt = (int)chargingReport.TouchUiStatus;

                        response.General.StationStatus = statusInt;
                        response.General.TouchUiStatus = touchUiStatusInt;
                        response.General.StationTime = BaseEntity.DateToString(DateTime.Now);
                        response.General.Language = ChStatSettings.Current.DefaultCulture;
                        // The value is "MT" when UseMultipleTariffs is set and "ST" otherwise.
                        // SaveSettings sets UseMultipleTariffs only when pricesSett[tariff] equals
                        // "MT", so the two stay consistent.
                        response.General.MeteringType = ChStatSettings.Current.UseMultipleTariffs ? "MT" : "ST";
                        response.General.ChargingMode = (int)StationState.Current.ChargingMode;
                        response.General.CurrentPowerManagementFunction = (int)chargingReport.PowerManagementType;
                        response.General.LimitMaxCurrent = ChStatSettings.Current.CustomMaxCurrentForSocket;
                        response.General.LimitMinCurrent = Utils.GetMinChargingCurrent();

                        // Current-session figures are copied only for these four statuses. In
                        // every other status CurrentCharging keeps the values its constructor gave
                        // it. The same four statuses gate the copy in CreateCurrentChargingData.
                        if ((chargingReport.ChargingStatus == ChargingStatusEnum.CHARGING) ||
                            (chargingReport.ChargingStatus == ChargingStatusEnum.SOCKET_LOCKED_BY_EV_BUT_WAITING_FOR_POWER) ||
                            (chargingReport.ChargingStatus == ChargingStatusEnum.POWER_LIMITED) ||
                            (chargingReport.ChargingStatus == ChargingStatusEnum.ELECTRIC_VEHICLE_IS_FULL))
                        {
                            // we were just charging according to the station, so

                            response.CurrentCharging.ConsumedEnergy = chargingReport.ConsumedEnergy;
                            response.CurrentCharging.Current = chargingReport.Current;
                            response.CurrentCharging.Power = chargingReport.Power;
                            response.CurrentCharging.Started = BaseEntity.DateToString(chargingReport.ChargingStarted);
                        }

                        response.General.ConnectedToBackOffice = ChStatSettings.Current.CommunicateWithMonitoringCenter;
                    }


                    // Passing false skips the schedule, URL and node fields, which only
                    // CreatePlanningData requests.
                    FillPowerManagementSection(response.PowerManagement, chargingReport.PowerManagementType, false);


                    // Statistics
                    BasicChargingData prevCharging = null;
                    MonthlyChargingStatistics thisMonthStats = null;
                    MonthlyChargingStatistics previousMonthStats = null;

                    // This queue-and-wait pattern is used by every database access in this class.
                    // ExecuteAsync hands the task to the shared DatabaseQueue at web-request
                    // priority, WaitForTaskToComplete blocks this request thread, and Completed
                    // being false after the wait is treated as a timeout. The using block disposes
                    // the task on every exit path, the early return included.
                    using (DbTaskGetDashboardData task = new DbTaskGetDashboardData())
                    {
                        DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.OnWebServerRequest);
                        task.WaitForTaskToComplete();

                        if (!task.Completed)
                        {
                            _log.Error("DbTaskGetDashboardData timed out.");
                            return "";
                        }

                        prevCharging = task.Result.BasicChargingData;
                        thisMonthStats = task.Result.ThisMonthStats;
                        previousMonthStats = task.Result.PreviousMonthStats;
                    }
                


                    // The tariff and daily-charge ratios come from CachedDb, not from the database
                    // task above.
                    response.Statistics.RatioHighTariff = CachedDb.Instance.PercentOfHighTariffCharging;
                    response.Statistics.RatioDailyCharge = CachedDb.Instance.RatioDailyCharge;

                    response.PreviousCharging.ConsumedEnergy = prevCharging.ConsumedEnergy;
                    response.PreviousCharging.Ended = BaseEntity.DateToString(prevCharging.Ended);
                    response.PreviousCharging.Started = BaseEntity.DateToString(prevCharging.Started);

                    response.Statistics.CurrentMonth.Costs = thisMonthStats.Costs;
                    response.Statistics.CurrentMonth.Energy = thisMonthStats.Energy;

                    response.Statistics.PreviousMonth.Costs = previousMonthStats.Costs;
                    response.Statistics.PreviousMonth.Energy = previousMonthStats.Energy;

                    response.Statistics.BatteryType = ChStatSettings.Current.Vehicle.BatteryType.ToString();

                    // Error description...

                    if (station._chargingSpots[0].LastEventType == 0)
                    {
                        response.General.ErrorCode = "";
                        response.General.ErrorDescription = "";
                    }
                    else
                    {
                        response.General.ErrorCode = "E" + station._chargingSpots[0].LastEventType;
                        response.General.ErrorDescription = station._chargingSpots[0].LastEventMessage;
                    }

                    response.Regional.FillFrom(ChStatSettings.Current.RegionalSettings);

                    FillSwInstallation(response.SwInstallation);
                }
                catch (Exception ex)
                {
                    _log.ErrorException("", ex);
                    return "";
                }
            }

            // Reached both by the normal path and by the invalid-session branch. Only failures
            // inside the try return an empty string.
            string allJson = JsonConvert.SerializeObject(response);

            return allJson;
        }

        /// <summary>
        /// Copies the persisted installation state from StationState into the DTO and adds the
        /// fixed English text for its status.
        /// </summary>
        private static void FillSwInstallation(SwInstallationData swInstal)
        {
            SwInstallationSection swInstallationSection = StationState.Current.SwInstallation;

            swInstal.NewVersion = swInstallationSection.NewVersion;
            swInstal.StartedLocalTime = BaseEntity.DateToString(swInstallationSection.StartedLocalTime);
            swInstal.StatusCode = (int)swInstallationSection.Status;
            swInstal.StatusMessage = GetInstallationMessage(swInstallationSection.Status);
        }

        /// <summary>
        /// Returns a fixed English message for each installation status. Any value not listed gives
        /// "Unknown".
        /// </summary>
        private static string GetInstallationMessage(SwInstallationStatusEnum swInstallationStatusEnum)
        {
            switch (swInstallationStatusEnum)
            {
                case SwInstallationStatusEnum.None:
                    return "Installation is not in progress.";
                case SwInstallationStatusEnum.DownloadingInstallationFile:
                    return "Downloading installation file. Please wait.";
                case SwInstallationStatusEnum.ErrorDuringDownloadOfInstallationFile:
                    return "Error during download of installation file. Please try again.";
                case SwInstallationStatusEnum.ErrorInInstallationPackage:
                    return "Error in installation package. Please try again.";
                case SwInstallationStatusEnum.Extracting:
                    return "Installation is extracting. Please wait";
                case SwInstallationStatusEnum.PreparationComplete:
                    return "Preparation complete. Please wait for charge point to restart.";
                case SwInstallationStatusEnum.Finished:
                    return "Installation finished.";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// Fills the four power-management sections. ManualPlan and FuncLimitedWithMaxPower are
        /// always Enabled, while ServiceProviderPlan and SmartBuilding follow their settings. At
        /// most one section is marked Active, chosen by activePowerManagementType. With
        /// fillPlanningFields set, it also loads the manual schedule and sets the extra planning
        /// fields.
        /// </summary>
        private static void FillPowerManagementSection(PowerManagementSection pm, 
            PowerManagementTypeEnum activePowerManagementType, bool fillPlanningFields)
        {
            //Manual plan
            pm.LimitMinCurrent = Utils.GetMinChargingCurrent();
            // Runs its own schedule query through the database queue, so every dashboard or
            // current-data request also waits for that query. A timeout leaves PlannedEnergyPerDay
            // null.
            pm.ManualPlan.PlannedEnergyPerDay = GetManualPlanPlannedEnergy();
            pm.ManualPlan.Enabled       = true;

            //Limited with max power
            pm.FuncLimitedWithMaxPower.LimitMaxCurrent = Utils.GetMaxChSpotCurrent();
            pm.FuncLimitedWithMaxPower.Enabled = true;

            //Service provider plan
            float plannedEnergyToday;
            float plannedEnergyTomorrow;
            GetServiceProviderPlanSummary(out plannedEnergyToday, out plannedEnergyTomorrow);
            pm.ServiceProviderPlan.PlannedEnergyToday       = plannedEnergyToday;
            pm.ServiceProviderPlan.PlannedEnergyTomorrow    = plannedEnergyTomorrow;
            pm.ServiceProviderPlan.Enabled                  = ChStatSettings.Current.PowerManagement.ServiceProvider.Enabled;

            //Smart building
            pm.SmartBuilding.AvailableChargingPower = GetSmartBuildingAvailablePower();
            pm.SmartBuilding.Enabled = ChStatSettings.Current.PowerManagement.LoadGuard.Enabled;

            switch (activePowerManagementType)
            {
                // Autonomous is shown as the limited-with-max-power function and
                // DistributedPowerMgr as the service-provider plan. These pairings decide which
                // section the web app sees as active.
                case PowerManagementTypeEnum.Autonomous: // limited with max power
                    pm.FuncLimitedWithMaxPower.Active = true;
                    break;
                case PowerManagementTypeEnum.ManualPlan: // budget control
                    pm.ManualPlan.Active = true;
                    break;
                case PowerManagementTypeEnum.DistributedPowerMgr: // distributed power management
                    pm.ServiceProviderPlan.Active = true;
                    break;
                case PowerManagementTypeEnum.PowerSmartBuilding:
                    pm.SmartBuilding.Active = true;
                    break;
            }

            // Only CreatePlanningData passes true.
            if (fillPlanningFields)
            {
                int minChargingCurrent = Utils.GetMinChargingCurrent();


                using (DbTaskGetChargingSchedule task = new DbTaskGetChargingSchedule(ChargingScheduleTypeEnum.ManualPlan, minChargingCurrent))
                {
                    DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.OnWebServerRequest);
                    task.WaitForTaskToComplete();

                    // A timeout returns before the service-provider URL and the smart-building
                    // fields are set, so in that response they keep their defaults.
                    if (!task.Completed)
                    {
                        _log.Error("DbTaskGetChargingSchedule timed out.");
                        return;
                    }

                    pm.ManualPlan.Schedule = task.Result;
                }

                pm.ServiceProviderPlan.ServiceProviderUrl = ChStatSettings.Current.MonitoringWSAddress;
                // The service-provider schedule and the smart-building node list are sent as null,
                // while MainFeederMeasurement gets a fresh, empty section.
                pm.ServiceProviderPlan.Schedule = null;

                pm.SmartBuilding.MainFeederMeasurement = new SmartBuildingSection.MainFeederMeasurementSection();
                pm.SmartBuilding.StationNodes = null;
            }
        }

        /// <summary>
        /// Returns a constant 0, so SmartBuilding.AvailableChargingPower is 0 in every response.
        /// </summary>
        private static float GetSmartBuildingAvailablePower()
        {
            return 0f;
        }

        /// <summary>
        /// Sets both outputs to 0, so the service-provider plan always reports no planned energy.
        /// </summary>
        private static void GetServiceProviderPlanSummary(out float plannedEnergyToday, out float plannedEnergyTomorrow)
        {
            plannedEnergyToday = 0;
            plannedEnergyTomorrow = 0;
        }

        /// <summary>
        /// Collapses ChargingStatusEnum into the numeric codes the web app receives. READY,
        /// AVAILABLE and CHARGING_FINISHED give 1; CHARGING 2; paused 3; OCCUPIED or waiting for
        /// authorization or plug 4; locked waiting for power 5; vehicle full 6; power limited 7;
        /// anything else 0.
        /// </summary>
        private static int ChargingStatusToInt(ChargingStatusEnum chargingStatus)
        {
            int retVal = 0;

            switch (chargingStatus)
            {
                case ChargingStatusEnum.READY:
                case ChargingStatusEnum.AVAILABLE:
                case ChargingStatusEnum.CHARGING_FINISHED: retVal = 1;
                    break;
                case ChargingStatusEnum.CHARGING: retVal = 2;
                    break;
                case ChargingStatusEnum.SOCKET_CHARGING_PAUSED: retVal = 3;
                    break;
                case ChargingStatusEnum.OCCUPIED:
                case ChargingStatusEnum.WAITING_FOR_AUTH:
                case ChargingStatusEnum.WAITING_FOR_PLUG: retVal = 4;
                    break;
                case ChargingStatusEnum.SOCKET_LOCKED_BY_EV_BUT_WAITING_FOR_POWER: retVal = 5;
                    break;
                case ChargingStatusEnum.ELECTRIC_VEHICLE_IS_FULL:   retVal = 6;
                    break;
                case ChargingStatusEnum.POWER_LIMITED: retVal = 7;
                    break;
                default:    retVal = 0;
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// A lighter counterpart of CreateDashboardData. It returns status, time, mode,
        /// current-session figures and power-management state, plus installation state only while
        /// an installation is under way or has just finished. Without a required session it returns
        /// an empty string rather than an error code. Exceptions are logged, and whatever was
        /// filled so far is still serialized.
        /// </summary>
        public static string CreateCurrentChargingData(Operations.Station station, string sessionId)
        {
            CurrentChargingData response = new CurrentChargingData();

            if (ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp && sessionId == null)
            {
                return "";
            }

            try
            {
                ChargingReport chargingReport = station.CreateChargingReport();

                if (chargingReport == null)
                {
                    _log.Error("CreateCurrentChargingData: ChargingReport was null");
                }
                else
                {
                    int statusInt = ChargingStatusToInt(chargingReport.ChargingStatus);

                    response.General.StationStatus = statusInt;
                    response.General.StationTime = BaseEntity.DateToString(DateTime.Now);
                    response.General.ChargingMode = (int)StationState.Current.ChargingMode;
                    response.General.CurrentPowerManagementFunction = (int)chargingReport.PowerManagementType;

                    if ((chargingReport.ChargingStatus == ChargingStatusEnum.CHARGING) ||
                        (chargingReport.ChargingStatus == ChargingStatusEnum.SOCKET_LOCKED_BY_EV_BUT_WAITING_FOR_POWER) ||
                        (chargingReport.ChargingStatus == ChargingStatusEnum.ELECTRIC_VEHICLE_IS_FULL) ||
                        (chargingReport.ChargingStatus == ChargingStatusEnum.POWER_LIMITED))
                    {
                        // we were just charging according to the station, so

                        response.CurrentCharging.ConsumedEnergy = chargingReport.ConsumedEnergy;
                        response.CurrentCharging.Current = chargingReport.Current;
                        response.CurrentCharging.Power = chargingReport.Power;
                        response.CurrentCharging.Started = BaseEntity.DateToString(chargingReport.ChargingStarted);
                    }



                    FillPowerManagementSection(response.PowerManagement, chargingReport.PowerManagementType, false);

                    // A status of None leaves SwInstallation as the constructor set it, so an idle
                    // station sends no installation details here.
                    if (StationState.Current.SwInstallation.Status != SwInstallationStatusEnum.None)
                    {
                        response.SwInstallation = new SwInstallationData();
                        FillSwInstallation(response.SwInstallation);

                        // Reset installation from "Finished" to "None"
                        if (StationState.Current.SwInstallation.Status == SwInstallationStatusEnum.Finished)
                        {
                            // Finished is reported once, then reset to None and saved, so the next
                            // refresh stops showing it. FillSwInstallation has already copied the
                            // Finished status into this response before the reset.
                            StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.None;
                            StationState.Current.WriteToFile(_log);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }

            string allJson = JsonConvert.SerializeObject(response);

            return allJson;
        }

        /// <summary>
        /// Always requires a session, whatever InitialAuthorizationRequiredOnWebApp says. The
        /// returned ActionResult JSON carries ErrorCode_InvalidSession without a session, the
        /// station's own StopCharging result otherwise, or 9 if anything throws.
        /// </summary>
        internal static string StopCharging(Operations.Station station, string sessionId)
        {
            int retVal = 0;
            try
            {
                if ( sessionId == null)
                    retVal = ErrorCode_InvalidSession;

                else
                {
                    StopChargingRequest stopReq = new StopChargingRequest();
                    retVal = station.StopCharging_Zenvibex1_0(stopReq);
                }


            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                retVal = 9;
            }

            ActionResult res = new ActionResult();
            res.ErrorCode = retVal;

            string allJson = JsonConvert.SerializeObject(res);

            return allJson;
        }

        /// <summary>
        /// Reloads settings from storage before building the DTO, so the page shows the persisted
        /// values. If the reload or the DTO construction throws, settings stays null and the method
        /// returns the JSON text null instead of an empty string.
        /// </summary>
        internal static string CreateSettingsData(string sessionId)
        {
            if (ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp && sessionId == null)
            {
                return "";
            }

            SettingsData settings = null;

            try
            {
                ChStatSettings.ReloadCurrent(); //to be sure to show the latest values



                settings = new SettingsData(ChStatSettings.Current);

                FillSwInstallation(settings.SwInstallation);
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }

            string allJson = JsonConvert.SerializeObject(settings);

            return allJson;
        }

        /// <summary>
        /// Applies a settings form to ChStatSettings, saves it and returns ActionResult JSON.
        /// ErrorCode is 0 when everything was applied, 2 when an IP address failed
        /// MinifyIp4Address, and 1 when an item or adapter update threw; a later failure overwrites
        /// an earlier code. needsStationRestart is set when a changed value needs a reboot to take
        /// effect. Items that fail are skipped, and the rest are still applied and written.
        /// </summary>
        internal static string SaveSettings(string sessionId, System.Collections.Generic.Dictionary<string, string> queryString, out bool needsStationRestart)
        {
            int retVal = 0;

            bool needNewIpAddress = false;
            if (sessionId == null)
            {
                retVal = ErrorCode_InvalidSession;
               needsStationRestart = false;

            }
            else
            {
                // Every submitted key and value is written to the log only at Debug level.
                if (ChStatSettings.Current.LoggingLevel == ZenvibexLogger.LevelEnum.Debug)
                {
                    _log.Debug("QueryString values:");

                    foreach (System.Collections.Generic.KeyValuePair<string, string> pair in queryString)
                    {
                        _log.Debug(pair.Key + ": " + pair.Value);
                    }
                }


                // Reloading first means the changes below start from the stored settings. Keys
                // absent from queryString keep their stored values, except the checkboxes handled
                // below.
                ChStatSettings.ReloadCurrent(); //to be sure to show the latest values

                ChStatSettings settings = ChStatSettings.Current;

                // Missing sub-objects are created so the loop below can assign into them without
                // null checks.
                if (settings.Geolocation == null)
                    settings.Geolocation = new Geolocation();

                if (settings.HighTariff == null)
                    settings.HighTariff = new TariffDetails();

                if (settings.LowTariff == null)
                    settings.LowTariff = new TariffDetails();

                if (settings.Vehicle == null)
                    settings.Vehicle = new VehicleData();

                // Set before the loop because the price keys below read UseMultipleTariffs, and
                // Dictionary enumeration does not guarantee that pricesSett[tariff] would come
                // first. A missing key keeps the stored value.
                if (queryString.ContainsKey("pricesSett[tariff]"))
                {
                    string multipleTariffs = queryString["pricesSett[tariff]"];
                    settings.UseMultipleTariffs = multipleTariffs == "MT";
                }
                needsStationRestart = false;

                bool needsWifiChange = false;


                // Checkboxes are read through GetValueFromCheckbox, where a missing key reads as
                // false. A form that omits these keys therefore turns the features off instead of
                // leaving them unchanged.
                settings.RequiresAuthentication = GetValueFromCheckbox(queryString, "authSett[authEnabled]");
                settings.InitialAuthorizationRequiredOnWebApp = GetValueFromCheckbox(queryString, "authSett[webAuthorizationEnabled]");


                bool EnableMaxCurrentChecking = GetValueFromCheckbox(queryString, "powerSett[enableControlChargingCurrent]");

                // Only the first charging spot is updated, and a reboot is requested only when the
                // value actually changes.
                if (settings.ChargingSpots[0].EnableMaxCurrentChecking != EnableMaxCurrentChecking)
                {
                    needsStationRestart = true;
                    _log.Info("Station will reboot because setting EnableMaxCurrentChecking has changed");

                    settings.ChargingSpots[0].EnableMaxCurrentChecking = EnableMaxCurrentChecking;
                }

                settings.PowerSaving.StandbyLed = GetValueFromCheckbox(queryString, "powerSaving[standbyLed]");

                bool communicate = GetValueFromCheckbox(queryString, "backOffice[enabled]");
                if (settings.CommunicateWithMonitoringCenter != communicate)
                {
                    settings.CommunicateWithMonitoringCenter = communicate;

                    // Enabling back-office communication stops the local TimeKeeper, and disabling
                    // it starts it again. SetDaylightSavingsSetting receives the same flag and
                    // returns true when the change needs a reboot.
                    bool stopTimeKeeper = communicate;

                    if (stopTimeKeeper)
                        Operations.TimeKeeper.Instance.Stop();
                    else
                        Operations.TimeKeeper.Instance.Start();

                    if (Utils.SetDaylightSavingsSetting(stopTimeKeeper, _log))
                    {
                        needsStationRestart = true;
                        _log.Info("Station will reboot because setting for daylight savings has changed");
                    }
                }


                // Each pair is handled in its own try. A bad value, for example "abc" for a float,
                // logs an error and sets ErrorCode 1 while the remaining keys are still applied.
                foreach (System.Collections.Generic.KeyValuePair<string, string> pair in queryString)
                {
                    try
                    {
                        switch (pair.Key)
                        {
                            // Keys that carry request details or were already handled above are
                            // skipped here. Without these cases they would reach the default
                            // branch and be logged as unknown.
                            case "_":
                            case "callback":
                            case "sessionId":
                            //these parameters were dealt with above
                            case "authSett[authEnabled]":
                            case "authSett[webAuthorizationEnabled]":
                            case "powerSett[enableControlChargingCurrent]":
                            case "powerSaving[standbyLed]":
                            case "pricesSett[tariff]":
                            case "backOffice[enabled]":
                                break;

                            // An Ethernet key marks needNewIpAddress only when its value differs
                            // from the stored one. The adapter itself is reconfigured once, after
                            // the loop.
                            case "commSett[dhcp]":
                                bool newDhcp = (pair.Value == "1");
                                if (settings.EthernetAdapter.EnableDHCP != newDhcp)
                                {
                                    settings.EthernetAdapter.EnableDHCP = (pair.Value == "1");
                                    needNewIpAddress = true;
                                }
                                break;
                            case "commSett[ethDNS]":
                                if (settings.EthernetAdapter.DNS != pair.Value)
                                {
                                    settings.EthernetAdapter.DNS = pair.Value;
                                    needNewIpAddress = true;
                                }

                                break;
                            case "commSett[ethGateway]":
                                if (settings.EthernetAdapter.DefaultGateway != pair.Value)
                                {
                                    settings.EthernetAdapter.DefaultGateway = pair.Value;
                                    needNewIpAddress = true;
                                }
                                break;
                            case "commSett[ethIPaddress]":
                                if (settings.EthernetAdapter.MyIP != pair.Value)
                                {
                                    string newIp = MinifyIp4Address(pair.Value);
                                    if (newIp != "")
                                    {
                                        settings.EthernetAdapter.MyIP = newIp;
                                        needNewIpAddress = true;
                                    }
                                    else
                                        retVal = 2;
                                }

                                break;
                            case "commSett[ethMask]":
                                if (settings.EthernetAdapter.Subnetmask != pair.Value)
                                {
                                    settings.EthernetAdapter.Subnetmask = pair.Value;
                                    needNewIpAddress = true;
                                }

                                break;
                            case "commSett[networkName]":
                                if (settings.NetworkName != pair.Value)
                                {
                                    settings.NetworkName = pair.Value;
                                    needNewIpAddress = true;
                                }
                                break;
                            // Wi-Fi keys are ignored entirely on stations without a Wi-Fi module.
                            case "commSett[wifiDhcp]":
                                if (!settings.HasWifiModule)
                                    break;
                                bool newWifiDhcp = (pair.Value == "1");
                                bool isSameWifiDhcp = (settings.WifiAdapter.EnableDHCP == newWifiDhcp);
                                // Assigned unconditionally, but needsWifiChange is set only when
                                // the value differs from the stored one.
                                settings.WifiAdapter.EnableDHCP = (pair.Value == "1");

                                if (!isSameWifiDhcp)
                                    needsWifiChange = true;
                                break;
                            case "commSett[wifiDNS]":
                                if (!settings.HasWifiModule)
                                    break;
                                bool isSameWifiDNS = pair.Value == settings.WifiAdapter.DNS;
                                if (!isSameWifiDNS)
                                {
                                    settings.WifiAdapter.DNS = pair.Value;
                                    needsWifiChange = true;
                                }
                                break;

                            case "commSett[wifiGateway]":
                                if (!settings.HasWifiModule)
                                    break;
                                bool isSameWifiGateway = settings.WifiAdapter.DefaultGateway == pair.Value;
                                if (!isSameWifiGateway)
                                {
                                    settings.WifiAdapter.DefaultGateway = pair.Value;
                                    needsWifiChange = true;
                                }
                                break;
                            case "commSett[wifiIPaddress]":
                                if (!settings.HasWifiModule)
                                    break;
                                bool isSameWIfiAddress = (settings.WifiAdapter.MyIP == pair.Value);
                                if (!isSameWIfiAddress)
                                {
                                    string newIp = MinifyIp4Address(pair.Value);
                                    if (newIp != "")
                                    {
                                        settings.WifiAdapter.MyIP = newIp;
                                        needsWifiChange = true;
                                    }
                                    else
                                        retVal = 2;
                                }

                                break;
                            case "commSett[wifiMask]":
                                if (!settings.HasWifiModule)
                                    break;
                                bool isSameWifiMask = (settings.WifiAdapter.Subnetmask == pair.Value);
                                if (!isSameWifiMask)
                                {
                                    settings.WifiAdapter.Subnetmask = pair.Value;
                                    needsWifiChange = true;
                                }
                                break;
                            case "generalSett[language]":
                                settings.DefaultCulture = pair.Value;
                                break;
                            case "powerSett[gridConnection]":
                                // Convert.ToSingle parses with the current thread culture, so the
                                // decimal separator the web app sends must match that culture. A
                                // parse failure is caught for this item and sets ErrorCode 1.
                                settings.GridConnectionPower = Convert.ToSingle(pair.Value);
                                break;
                            case "powerSett[limitCurrent]":
                                // Convert.ToByte accepts 0 to 255, and a larger or non-numeric
                                // value throws and is caught for this item. After a successful
                                // parse the charging schedule is updated with the new limit.
                                settings.CustomMaxCurrentForSocket = Convert.ToByte(pair.Value);
                                Utils.UpdateChargingSchedule(settings.CustomMaxCurrentForSocket, _log);
                                break;
                            case "pricesSett[HTDistribution]":
                                settings.HighTariff.DistributionCharge = Convert.ToSingle(pair.Value);
                                break;
                            case "pricesSett[HTEnergy]":
                                settings.HighTariff.EnergyPrice = Convert.ToSingle(pair.Value);
                                break;
                            // With multiple tariffs, the LT keys set the low tariff and the ST
                            // keys are ignored. With a single tariff, the ST keys are written into
                            // LowTariff instead and the LT keys are ignored. The HT keys always
                            // set HighTariff.
                            case "pricesSett[LTDistribution]":
                                if (settings.UseMultipleTariffs)
                                    settings.LowTariff.DistributionCharge = Convert.ToSingle(pair.Value);
                                break;
                            case "pricesSett[LTEnergy]":
                                if (settings.UseMultipleTariffs)
                                    settings.LowTariff.EnergyPrice = Convert.ToSingle(pair.Value);
                                break;
                            case "pricesSett[STDistribution]":
                                if (!settings.UseMultipleTariffs)
                                    settings.LowTariff.DistributionCharge = Convert.ToSingle(pair.Value);
                                break;
                            case "pricesSett[STEnergy]":
                                if (!settings.UseMultipleTariffs)
                                    settings.LowTariff.EnergyPrice = Convert.ToSingle(pair.Value);
                                break;
                            case "vehicleSett[batteryType]":
                                // Only "liion", in any letter case, changes the battery type. Any
                                // other value leaves the stored type as it is.
                                if (pair.Value.ToLower() == "liion")
                                    settings.Vehicle.BatteryType = BatteryTypeEnum.LIion;
                                break;
                            case "vehicleSett[chargingWorkflowType]":
                                // 1 and 2 map to Type1 and Type2, and every other number maps to
                                // Type3. A non-numeric value throws and is caught for this item.
                                int intType = Convert.ToInt32(pair.Value);
                                if (intType == 1)
                                    settings.Vehicle.ChargingWorkflowType = ChargingWorkflowTypeEnum.Type1;
                                else if (intType == 2)
                                    settings.Vehicle.ChargingWorkflowType = ChargingWorkflowTypeEnum.Type2;
                                else

                                    settings.Vehicle.ChargingWorkflowType = ChargingWorkflowTypeEnum.Type3;
                                break;
                            case "vehicleSett[capacity]":
                                settings.Vehicle.BatteryCapacity = Convert.ToSingle(pair.Value);
                                break;
                            case "vehicleSett[motorPower]":
                                settings.Vehicle.MotorPower = Convert.ToSingle(pair.Value);
                                break;

                            case "vehicleSett[range]":
                                settings.Vehicle.Range = Convert.ToSingle(pair.Value);
                                break;
                            case "backOffice[backOfficeURL]":
                                settings.MonitoringWSAddress = pair.Value;
                                break;
                            case "backOffice[stationID]":
                                settings.StationCode = pair.Value;
                                break;
                            case "backOffice[commProtocol]":

                                // Any value other than SSapWS and NetworkDrive falls back to
                                // RemoteManagement. Changing the protocol requests a reboot.
                                int monitoringCommunicationProtocolInt = Convert.ToInt32(pair.Value);

                                CentralSystemCommProtocolEnum monitoringCommunicationProtocol =
                                    (monitoringCommunicationProtocolInt == (int)CentralSystemCommProtocolEnum.SSapWS)
                                    ? CentralSystemCommProtocolEnum.SSapWS
                                    : (monitoringCommunicationProtocolInt == (int)CentralSystemCommProtocolEnum.NetworkDrive)
                                        ? CentralSystemCommProtocolEnum.NetworkDrive
                                        : CentralSystemCommProtocolEnum.RemoteManagement;

                                if (settings.MonitoringCommunicationProtocol != monitoringCommunicationProtocol)
                                {
                                    settings.MonitoringCommunicationProtocol = monitoringCommunicationProtocol;
                                    needsStationRestart = true;
                                    _log.Info("Station will reboot because setting MonitoringCommunicationProtocol has changed");
                                }
                                break;
                            case "regSett[currency]":
                                // A blank or whitespace value is logged and the stored currency is
                                // kept; otherwise the trimmed text is stored.
                                if (pair.Value.Trim().Length > 0)
                                {
                                    settings.RegionalSettings.Currency = pair.Value.Trim();
                                }
                                else
                                {
                                    _log.Info("Could not set new currency because regSett[currency] was empty");
                                }

                                break;
                            case "regSett[thousands]":
                                // Only the first character of the trimmed value is stored, so " .
                                // " gives ".". A blank value keeps the stored separator. The debug
                                // line after it logs whichever separator is now in effect.
                                string thousandsStr = pair.Value.Trim();
                                if (thousandsStr.Length > 0)
                                {
                                    settings.RegionalSettings.ThousandsSeparator = thousandsStr.Substring(0, 1);
                                }
                                else
                                {
                                    _log.Info("Could not set new thousands separator because regSett[thousands] was empty");
                                }
                                _log.Debug("Thousands has been set to " + settings.RegionalSettings.ThousandsSeparator);

                                break;
                            case "regSett[decimal]":
                                if (pair.Value.Trim().Length > 0)
                                {
                                    settings.RegionalSettings.DecimalSeparator = pair.Value.Trim().Substring(0, 1);
                                }
                                else
                                {
                                    _log.Info("Could not set new decimal separator because regSett[decimal] was empty");
                                }

                                break;

                            case "regSett[csvSep]":
                                if (pair.Value.Trim().Length > 0)
                                {
                                    // This separator is what CreateChargingListCsv writes between
                                    // columns. As with the other separators, only the first
                                    // trimmed character is kept.
                                    settings.RegionalSettings.CsvSeparator = pair.Value.Trim().Substring(0, 1);
                                }
                                else
                                {
                                    _log.Info("Could not set new CSV separator because regSett[csvSep] was empty");
                                }

                                break;

                            default:
                                // Unrecognized keys are only logged and do not change ErrorCode.
                                _log.Warn("Unknown setting in savesettings.parseme: " + pair.Key);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Error when saving item " + pair.Key + " with value " + pair.Value, ex);
                        retVal = 1; // error
                    }

                }

                // Ethernet changes are applied once with all the current values, so several
                // changed keys lead to a single UpdateEthernetSettings call.
                if (needNewIpAddress)
                {
                    try
                    {
                        // The adapter name is fixed. Initialize must succeed before any settings
                        // can be pushed, and an Initialize failure is only logged, without
                        // changing ErrorCode.
                        EthernetAdapter ethernetAdapter = new EthernetAdapter("DM9CE1");

                        if (ethernetAdapter.Initialize())
                        {
                            switch (ethernetAdapter.UpdateEthernetSettings(
                                settings.EthernetAdapter.EnableDHCP, 
                                settings.EthernetAdapter.MyIP, 
                                settings.EthernetAdapter.DNS, 
                                settings.EthernetAdapter.DefaultGateway, 
                                settings.EthernetAdapter.Subnetmask,
                                settings.NetworkName,
                                settings.EthernetAdapter.MacAddress))
                            {
                                // ErrorChangingSettings leaves both ErrorCode and
                                // needsStationRestart unchanged. Only
                                // SettingsUpdatedMustRestartStation requests a reboot.
                                case EthernetAdapter.UpdateEthernetSettingsResult.ErrorChangingSettings:
                                    break;
                                case EthernetAdapter.UpdateEthernetSettingsResult.SettingsUpdatedNoNeedForRestart:
                                    _log.Info("Station ethernet settings have been changed. No restart is required.");
                                    break;
                                case EthernetAdapter.UpdateEthernetSettingsResult.SettingsUpdatedMustRestartStation:
                                    needsStationRestart = true;
                                    _log.Info("Station ethernet settings have been changed. Station will reboot because ethernet settings require it.");
                                    break;
                            }
                        }
                        else
                            _log.Error("Couldn't initialize Ethernet Adapter to change Ethernet settings");
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Couldn't change Ethernet settings", ex);
                        retVal = 1; // error
                    }
                }


                // The whole WifiAdapter settings object is passed, not just the fields that
                // changed. An exception sets ErrorCode 1.
                if (needsWifiChange && settings.HasWifiModule)
                {
                    try
                    {
                        WifiAdapter wifiAdapter = new WifiAdapter();
                        wifiAdapter.ChangeAdapterSettings(settings.WifiAdapter);

                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Couldn't change Wifi settings", ex);
                        retVal = 1; // error
                    }
                }

                // Written even when some items failed, so every change that was applied is
                // persisted together with the adapter settings.
                settings.WriteToFile();
            }

            ActionResult res = new ActionResult();
            res.ErrorCode = retVal;

            string allJson = JsonConvert.SerializeObject(res);
            return allJson;
        }

        /// <summary>
        /// Only the exact string "1" reads as checked. A missing key, "0", "true" and "on" all give
        /// false.
        /// </summary>
        private static bool GetValueFromCheckbox(System.Collections.Generic.Dictionary<string, string> queryString, string key)
        {
            bool retVal = false;
            if (queryString.ContainsKey(key))
            {
                string checkBoxVal = queryString[key];
                retVal = checkBoxVal == "1";
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }

      
        private static string MinifyIp4Address(string ip)
        {
            try
            {
                string[] tokens = ip.Split( new char[]{'.'});

                if (tokens.Length != 4)
                    return "";

                System.Text.StringBuilder sb = new System.Text.StringBuilder(16);

                for (int i = 0; i < 4; i++)
                {
                    int iTok = int.Parse(tokens[i]);

                    if (iTok < 0 || iTok > 255)
                        return "";

                    // Appending the parsed int drops leading zeros. The dot goes only between
                    // parts, never after the fourth.
                    sb.Append( iTok);

                    if (i != 3)
                        sb.Append( '.');
                }

                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the power-management sections, schedule fields included, for the planning page.
        /// The active type is requested from the station after settings are reloaded, and a null
        /// answer gives an empty string. Exceptions while filling are logged, and the partly filled
        /// section is still returned as JSON.
        /// </summary>
        internal static string CreatePlanningData(Operations.Station station, string sessionId)
        {
            if (ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp && sessionId == null)
            {
                return "";
            }

            PowerManagementSection planningSettings = new PowerManagementSection();

            ChStatSettings.ReloadCurrent(); //to be sure to show the latest values

            ActivePowerManagementTypeResponse response = station.GetActivePowerManagementType();

            if (response == null)
            {
                Utils.Error(_log, "ActivePowerManagementTypeResponse was null or was not of correct type");
                return "";
            }

            try
            {
                FillPowerManagementSection(planningSettings, response.PowerManagementType, true);
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }

            string allJson = JsonConvert.SerializeObject(planningSettings);

            return allJson;
        }

        /// <summary>
        /// Sums the energy of the manual schedule, counting only entries whose current reaches the
        /// minimum charging current; entries below it add nothing. For example, with a 6 A minimum
        /// and 16 A in three entries and 0 elsewhere, the result is three times AmpersToKWh(16,
        /// GridVoltage, phase). It returns null on a database timeout, and 0 or a partial sum if an
        /// exception is thrown.
        /// </summary>
        public static float? GetManualPlanPlannedEnergy()
        {
            float? retVal = 0;

            try
            {
                int minChargingCurrent = Utils.GetMinChargingCurrent();


                int[] chargingSchedule = null;

                using (DbTaskGetChargingSchedule task = new DbTaskGetChargingSchedule(ChargingScheduleTypeEnum.ManualPlan, minChargingCurrent))
                {
                    DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.OnWebServerRequest);
                    task.WaitForTaskToComplete();

                    if (!task.Completed)
                    {
                        _log.Error("DbTaskGetChargingSchedule timed out.");
                        return null;
                    }

                    chargingSchedule = task.Result;

                } // using

                
                if (chargingSchedule != null)
                {
                    bool isThreePhase = ChStatSettings.Current.IsChargingPowerThreePhase;

                    for (int i = 0; i < chargingSchedule.Length; i++)
                    {
                        // Each qualifying entry is converted on its own, using the grid voltage
                        // and whether charging is three-phase.
                        if (chargingSchedule[i] >= minChargingCurrent)
                            retVal += Utils.AmpersToKWh(chargingSchedule[i], Const.GridVoltage, isThreePhase);
                    }
                }





            }
            catch (Exception ex2)
            {
                _log.ErrorException("", ex2);
            }


            return retVal;
        }

        /// <summary>
        /// Checks the pwd query value against OtherSettings and, on a match, issues a new session
        /// id from the session manager. A missing pwd and a wrong password both return ErrorCode 1
        /// with no session id.
        /// </summary>
        internal static string CheckPassword(System.Collections.Generic.Dictionary<string, string> queryString,
            WebSessionManager _sessionManager)
        {
            Operations.Web.DTO.SessionData sd = new Operations.Web.DTO.SessionData();

            if (!queryString.ContainsKey("pwd"))
            {
                sd.ErrorCode = 1; // error
            }
            else
            {
                string password = queryString["pwd"];

                bool passwordOk = OtherSettings.Current.CheckPassword(password);

                if (passwordOk)
                {
                    sd.SessionId = _sessionManager.GetNewSessionId();
                    sd.ErrorCode = 0;
                }
                else
                    sd.ErrorCode = 1; // error
            }

            string allJson = JsonConvert.SerializeObject(sd);
            return allJson;
        }

        /// <summary>
        /// Saves the manual charging schedule sent as scheduleDiagram, then tells the station to
        /// reload its user charging plan. Requires a session. ErrorCode is 1 when planningType is
        /// missing or the schedule could not be saved, ErrorCode_InvalidSession when planningType
        /// is not a number, and 8 when the save task times out.
        /// </summary>
        internal static string SavePlanningSettings(System.Collections.Generic.Dictionary<string, string> queryString, Operations.Station station, string sessionId)
        {
            bool retVal = false;
            ActionResult res = new ActionResult();
            try
            {
                if (sessionId == null)
                {
                    res.ErrorCode = ErrorCode_InvalidSession; // session id was not found
                }
                else
                {
                    ChStatSettings.ReloadCurrent(); //to be sure to show the latest values

                    string planningType;
                    if (!queryString.ContainsKey("planningType"))
                    {
                        res.ErrorCode = 1;
                        return JsonConvert.SerializeObject(res);
                    }

                    planningType = queryString["planningType"];

                    PowerManagementTypeEnum planType = PowerManagementTypeEnum.ManualPlan;

                    try
                    {
                        int planTypeInt = Convert.ToInt32(planningType);
                        // Any integer is cast to the enum without a range check. A value other
                        // than ManualPlan goes to the else branch below.
                        planType = (PowerManagementTypeEnum)(planTypeInt);
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Could not convert '" + planningType + "' to Int32", ex);
                        res.ErrorCode = ErrorCode_InvalidSession;
                        return JsonConvert.SerializeObject(res);
                    }

                    if (planType == PowerManagementTypeEnum.ManualPlan)
                    {
                        if (queryString.ContainsKey("scheduleDiagram"))
                        {
                            string[] values = queryString["scheduleDiagram"].Split(';');

                            // Fewer than 24 semicolon-separated values are rejected, and values
                            // after the 24th are ignored. For example, "0;0;...;16" with 24 items
                            // gives a 24-entry schedule.
                            if (values.Length < 24)
                            {
                                _log.Error("scheduleDiagram parameter contains only " + values.Length + " parameters (we need 24)");
                                retVal = false;
                            }
                            else
                            {
                                try
                                {
                                    int[] schedule = new int[24];
                                    for (int i = 0; i < 24; i++)
                                    {
                                        // Convert.ToInt16 throws for non-numbers and for values
                                        // outside the short range, and the catch turns that into a
                                        // failed save.
                                        schedule[i] = Convert.ToInt16(values[i]);
                                    }

                                    using (DbTaskSaveChargingSchedule task = new DbTaskSaveChargingSchedule(ChargingScheduleTypeEnum.ManualPlan, schedule))
                                    {
                                        DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.OnWebServerRequest);
                                        task.WaitForTaskToComplete();

                                        if (!task.Completed)
                                        {
                                            _log.Error("DbTaskSaveChargingSchedule timed out.");
                                            res.ErrorCode = 8;
                                            return JsonConvert.SerializeObject(res);
                                        }
                                        else
                                            retVal = task.Result;
                                    } // using
                                }
                                catch (Exception ex)
                                {
                                    _log.ErrorException("", ex);
                                    retVal = false;
                                }
                            }
                        }
                        // Convert.ToInt32(!retVal) turns success into 0 and failure into 1. It
                        // also gives 1 when scheduleDiagram was absent, because retVal is still
                        // false then.
                        res.ErrorCode = Convert.ToInt32(!retVal);
                    }
                    else
                    {
                        // Other plan types throw here and the outer catch logs it.
                        // UpdateUserChargingPlan is then skipped, and the response keeps the
                        // ErrorCode that ActionResult was created with.
                        throw new NotImplementedException("only manual plan (schedule) has been implemented so far");
                    }

                    // For a manual plan this runs even when saving failed.
                    station.UpdateUserChargingPlan("saving planning settings");
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }

            string allJson = JsonConvert.SerializeObject(res);
            return allJson;
        }

        /// <summary>
        /// Serializes the load diagram rows from PowerDataCollector. An exception or a null result
        /// gives an empty string.
        /// </summary>
        internal static string CreateLoadPowerDiagram(Operations.Station station, string sessionId)
        {
            if (ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp && sessionId == null)
            {
                return "";
            }

            Operations.PowerDataCollector.LoadDiagramRow[] loadPowerDiagram = null;
            try
            {
                loadPowerDiagram = Operations.PowerDataCollector.Instance.GetLoadDiagram();
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }


            if (loadPowerDiagram != null)
            {
                string allJson = JsonConvert.SerializeObject(loadPowerDiagram);
                return allJson;
            }
            else
                return "";
        }

        /// <summary>
        /// Timer callback. It clears the temporary flag, restores the level StationState now
        /// reports and saves the state. notUsed is the timer state object, which is passed as null.
        /// </summary>
        private static void DecreaseLogs(object notUsed)
        {
            StationState.Current.TemporarilyIncreaseLogs = false;

            _log.SetLogLevel(StationState.Current.GetLogLevel());

            _log.Info("Decreased logs. New log setting: " + StationState.Current.GetLogLevel());

            StationState.Current.WriteToFile(_log);
        }

        /// <summary>
        /// Arms the one-shot timer to fire at the stored end of increased logging; an end time
        /// already in the past fires it at once with due time 0. Does nothing when
        /// TemporarilyIncreaseLogs is false. Calling it again re-arms the same timer and replaces
        /// the earlier due time.
        /// </summary>
        public static void SetTimerToDecreaseLogs()
        {
            StationState state = StationState.Current;

            if (state.TemporarilyIncreaseLogs)
            {
                int span = 0;
                if (state.EndOfTemporarilyIncreasedLogs <= DateTime.Now)
                {
                    span = 0;
                }
                else
                {
                    TimeSpan ts = state.EndOfTemporarilyIncreasedLogs.Subtract(DateTime.Now);
                    // TotalMilliseconds is truncated to int, which holds just under 25 days. The
                    // one-day window set by IncreaseDebugLog is 86,400,000 ms.
                    span = (int)ts.TotalMilliseconds;
                }

                _log.Info("Logs will be decreased on " + state.EndOfTemporarilyIncreasedLogs.ToLongTimeString());
                _increasedLogsTimer.Change(span, -1);
            }
        }

        /// <summary>
        /// Returns graph rows for a year or a month. The interval is Month only when reportType is
        /// exactly "month", otherwise Year. Year defaults to the current year and month to 0, and
        /// parse failures keep those defaults. For a month report, a present but unparsable
        /// reportFilterMonth falls back to the current month, while a missing one leaves month at
        /// 0.
        /// </summary>
        internal static string CreateStackedGraph(System.Collections.Generic.Dictionary<string, string> queryString, ChargingDal.ReportTypeEnum reportType, string sessionId)
        {
            if (ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp && sessionId == null)
            {
                return "";
            }

            try
            {
                ChargingDal.ReportIntervalEnum interval = ChargingDal.ReportIntervalEnum.Year;
                int year = DateTime.Now.Year;
                int month = 0;
                if ((queryString.ContainsKey("reportType")) && (queryString["reportType"] == "month"))
                    interval = ChargingDal.ReportIntervalEnum.Month;



                if (queryString.ContainsKey("reportFilterYear"))
                {
                    try
                    {
                        year = Convert.ToInt32(queryString["reportFilterYear"]);
                    }
                    catch
                    { }
                }


                if (interval == ChargingDal.ReportIntervalEnum.Month && queryString.ContainsKey("reportFilterMonth"))
                {
                    month = DateTime.Now.Month;
                    try
                    {
                        string mon = queryString["reportFilterMonth"];
                        month = Convert.ToInt32(mon);
                    }
                    catch
                    { }
                }

                bool multipleTariffs = ChStatSettings.Current.UseMultipleTariffs;



                // The current tariff mode is read once above and handed to the query task along
                // with the interval, year and month.
                ChargingDal.IChargingGraphRow[] data = null;
                using (DbTaskGetChargingDataForGraph task = new DbTaskGetChargingDataForGraph(reportType, interval, year, month, multipleTariffs))
                {
                    DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.OnWebServerRequest);
                    task.WaitForTaskToComplete();

                    if (!task.Completed)
                    {
                        _log.Error("DbTaskGetChargingDataForGraph timed out.");
                        return "";
                    }

                    data = task.Result;

                } // using

                string allJson = JsonConvert.SerializeObject(data);
                return allJson;

            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return "";
            }

        }

        /// <summary>
        /// Lists charging sessions for a year and month, as CSV or as JSON table data. Year
        /// defaults to the current year. Month defaults to the current month even when
        /// reportFilterMonth is missing, because the lookup's KeyNotFoundException is swallowed by
        /// the empty catch. A database exception leaves the list empty, giving a header-only CSV or
        /// an empty table, while a timeout returns an empty string.
        /// </summary>
        internal static string CreateChargingList(bool useCsv, System.Collections.Generic.Dictionary<string, string> queryString, string sessionId)
        {
            if (ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp && sessionId == null)
            {
                return "";
            }

            try
            {
                int year = DateTime.Now.Year;
                int month = 0;

                if (queryString.ContainsKey("reportFilterYear"))
                {
                    try
                    {
                        year = Convert.ToInt32(queryString["reportFilterYear"]);
                    }
                    catch
                    { }
                }

                month = DateTime.Now.Month;
                try
                {
                    month = Convert.ToInt32(queryString["reportFilterMonth"]);
                }
                catch
                { }



                List<ChargingDal.ChargingListRow> chargingList = new List<ChargingDal.ChargingListRow>();
                try
                {
                    using (DbTaskGetChargingList task = new DbTaskGetChargingList(year, month))
                    {
                        DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.OnWebServerRequest);
                        task.WaitForTaskToComplete();

                        if (!task.Completed)
                        {
                            _log.Error("DbTaskGetChargingList timed out.");
                            return "";
                        }

                        chargingList = task.Result;

                    } // using
                }
                catch (Exception ex3)
                {
                    _log.ErrorException("", ex3);
                }

                if (useCsv)
                    return CreateChargingListCsv(chargingList);
                else
                    return CreateChargingListJson(chargingList);

            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return "";
            }
        }

        /// <summary>
        /// Builds a CSV with a header row and one line per session, with the configured separator
        /// between the seven columns. Numbers use the configured decimal separator with two
        /// decimals, so energy 12.5 with "," gives "12,50". Costs have the currency text appended,
        /// and the low-tariff share is rounded to a whole percent such as "40 %". An exception
        /// returns whatever was built so far.
        /// </summary>
        private static string CreateChargingListCsv(List<ChargingDal.ChargingListRow> chargingList)
        {
            System.Text.StringBuilder str = new System.Text.StringBuilder();
            try
            {
                string csvSeparator = ChStatSettings.Current.RegionalSettings.CsvSeparator;
                
                str.Append("Charging ID").Append(csvSeparator)
                    .Append("Start").Append(csvSeparator);
                str.Append("End").Append(csvSeparator)
                    .Append("Username").Append(csvSeparator);
                str.Append("Consumed Energy kWh").Append(csvSeparator)
                    .Append("Charging Costs").Append(csvSeparator);
                str.AppendLine("Charging In Low Tariff");
                
                NumberFormatInfo numberFormatInfo = Utils.GetNumberFormatInfo(ChStatSettings.Current.RegionalSettings.DecimalSeparator);
                string currency = ChStatSettings.Current.RegionalSettings.Currency;

                foreach (ChargingDal.ChargingListRow row in chargingList)
                {
                    //For csv we want to include seconds so users can filter charging sessions from 
                    // a specific hour date. Therefore it's best to use a fixed format, and not depend on
                    // localized time formats.
                    str.Append(row.ChargingId).Append(csvSeparator);
                    str.Append(BaseEntity.DateToString(TimeZoneRules.ToLocalTime(row.Start)))
                        .Append(csvSeparator);
                    str.Append(BaseEntity.DateToString(TimeZoneRules.ToLocalTime(row.End)))
                        .Append(csvSeparator);
                    str.Append(row.Username).Append(csvSeparator);
                    str.AppendFormat(numberFormatInfo, "{0:0.00}", row.ConsumedEnergy)
                        .Append(csvSeparator);
                    str.AppendFormat(numberFormatInfo, "{0:0.00} {1}", row.ChargingCosts, currency)
                        .Append(csvSeparator);
                    str.AppendFormat(numberFormatInfo, "{0:0} %", row.ChargingInLowTariff)
                        .AppendLine();
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }

            return str.ToString();
        }

        /// <summary>
        /// Builds a table object whose aaData holds one six-value row per session: start, end,
        /// user, energy, costs and low-tariff share. Unlike the CSV it has no charging id, and its
        /// numbers are left unformatted.
        /// </summary>
        internal static string CreateChargingListJson(List<ChargingDal.ChargingListRow> chargingList)
        {
            try
            {
                GenericTable t = new GenericTable();

                t.aaData = new object[chargingList.Count];

                for (int i = 0; i < chargingList.Count; i++)
                {
                    t.aaData[i] = new object[]{ BaseEntity.DateToString(TimeZoneRules.ToLocalTime(chargingList[i].Start)),
                                                BaseEntity.DateToString(TimeZoneRules.ToLocalTime(chargingList[i].End)),
                                                chargingList[i].Username,
                                                chargingList[i].ConsumedEnergy,
                                                chargingList[i].ChargingCosts,
                                                chargingList[i].ChargingInLowTariff};
                }

                string allJson = JsonConvert.SerializeObject(t);

                return allJson;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return "";
            }
        }


        /// <summary>
        /// Sets the station clock from stationDate and stationTime. The date is split on dots as
        /// day.month.year and the time on colons as hour:minute:second, and each needs exactly
        /// three numeric parts. A wrong part count, a non-number or an impossible date or time
        /// gives ErrorCode 1. Daylight-saving status is worked out for the new time itself.
        /// </summary>
        internal static string SetStationTime(System.Collections.Generic.Dictionary<string, string> queryString, string sessionId)
        {
            ActionResult res = new ActionResult();
            try
            {
                if (sessionId == null)
                {
                    res.ErrorCode = ErrorCode_InvalidSession; // session id was not found
                }
                else
                {
                    res.ErrorCode = 0;

                    if (!queryString.ContainsKey("stationDate") || !queryString.ContainsKey("stationTime"))
                    {
                        res.ErrorCode = 1;
                    }
                    else
                    {
                        string date = queryString["stationDate"];
                        string time = queryString["stationTime"];

                        string[] dateTokens = date.Split('.');
                        string[] timeTokens = time.Split(':');

                        if (dateTokens.Length != 3 || timeTokens.Length != 3)
                        {
                            res.ErrorCode = 1;
                        }
                        else
                        {
                            int[] dateParts = new int[3];
                            int[] timeParts = new int[3];
                            try
                            {
                                for (int i = 0; i < 3; i++)
                                {
                                    dateParts[i] = Convert.ToInt32(dateTokens[i]);
                                }
                                for (int i = 0; i < 3; i++)
                                {
                                    timeParts[i] = Convert.ToInt32(timeTokens[i]);
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.ErrorException("Could not convert " + date + " " + time + " to array of integers", ex);
                                res.ErrorCode = 1;
                            }
                            
                            // Skipping this step when parsing failed keeps the zero-filled arrays
                            // from reaching the DateTime constructor.
                            if (res.ErrorCode == 0)
                            {
                                try
                                {
                                    // The parts are reordered for the constructor: index 2 is the
                                    // year, index 1 the month and index 0 the day.
                                    DateTime newDateTime = new DateTime(dateParts[2],
                                                                        dateParts[1],
                                                                        dateParts[0],
                                                                        timeParts[0],
                                                                        timeParts[1],
                                                                        timeParts[2]);

                                    Utils.SetTime(_log, newDateTime, TimeZoneRules.IsDaylightSavingsTime(newDateTime));
                                }
                                catch (Exception ex)
                                {
                                    _log.ErrorException("Could not set new time to " + date + " " + time, ex);
                                    res.ErrorCode = 1;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                res.ErrorCode = 9; // some other error
            }

            string allJson = JsonConvert.SerializeObject(res);
            return allJson;
        }

        /// <summary>
        /// Receives a firmware package uploaded as multipart/form-data and queues it for
        /// installation. The status is first set to DownloadingInstallationFile and saved. Then the
        /// boundary is taken from the content type, lines are read up to that boundary and past the
        /// part headers, and the raw bytes up to the closing boundary go to instalacija.zip.
        /// Returns true only when the station accepts the install request, and most failures record
        /// ErrorDuringDownloadOfInstallationFile.
        /// </summary>
        internal static bool ReceiveSoftware(HttpStream httpStream, System.Text.Encoding headerEncoding, string contentType, int contentLength, 
                                NetworkStream networkStream, Operations.Station station)
        {
            bool retVal = false;
            _log.Debug("Started ReceiveSoftware");
            StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.DownloadingInstallationFile;
            StationState.Current.SwInstallation.StartedLocalTime = DateTime.Now;
            StationState.Current.WriteToFile(_log);

            try
            {
                string boundarry = "";

                string[] tokens = contentType.Split(';');

                for (int i = 0; i < tokens.Length; i++)
                {
                    // The boundary value starts 9 characters after the match, the length of
                    // "boundary=". For "multipart/form-data; boundary=XyZ" the value is "XyZ". If
                    // several tokens carry one, the last token wins.
                    int idx = tokens[i].IndexOf("boundary=");
                    if (idx >= 0)
                    {
                        int start = idx + 9;
                        boundarry = tokens[i].Substring(start);
                    }
                }

                if (boundarry == "")
                {
                    StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.ErrorDuringDownloadOfInstallationFile;
                    StationState.Current.WriteToFile(_log);
                    return retVal;
                }

                // In the body, each part delimiter is the boundary preceded by two dashes, so that
                // full line is what the loop below looks for.
                boundarry = "--" + boundarry;

                // read till boundary
                string s = "";
                do
                {
                    // Lines before the first delimiter are skipped. The comparison is exact, so a
                    // delimiter line with trailing spaces would not match.
                    s = httpStream.ReadLine(headerEncoding);

                } while (s != boundarry);

                _log.Debug("Receive software: found boundary");

                // read till empty line, start of the file. This way we actually skip the file header that's part of the POST statement
                do
                {
                    // Part headers such as Content-Disposition end at the first empty line, and
                    // the file bytes start right after it.
                    s = httpStream.ReadLine(headerEncoding);
                } while (s != "");

                _log.Debug("Receive software: found start of the file");

                // The target folder is deleted and recreated so no files from an earlier upload
                // remain beside the new package.
                if (Directory.Exists(@"NANDFlash/Zenvibex/NovaInstalacija/"))
                    Utils.DeleteRecursively(@"NANDFlash/Zenvibex/NovaInstalacija/");

                Directory.CreateDirectory(@"NANDFlash/Zenvibex/NovaInstalacija/");

                // The CRLF before the closing delimiter belongs to the delimiter, not to the file.
                // Matching "\r\n--boundary" therefore ends the file before those two bytes.
                boundarry = "\r\n" + boundarry;

                UTF8Encoding encoding = new UTF8Encoding();
                byte[] boundaryBytes = encoding.GetBytes(boundarry);

                string fileName = Path.Combine(@"NANDFlash/Zenvibex/NovaInstalacija/", "instalacija.zip");
                bool saved = SaveStreamToFile(httpStream, fileName, boundaryBytes);

                if (saved)
                {
                    Utils.Info(_log, "File saved: " + fileName );

                    QueueSwInstallRequest reqInst = new QueueSwInstallRequest();
                    reqInst.ZipFileName = fileName;

                    // A zero result means the install was queued and the method returns true,
                    // leaving the status to the installation process. Otherwise the status is set
                    // to the download error only if it still reads DownloadingInstallationFile, so
                    // any status QueueSwInstall may have set is kept.
                    int res = station.QueueSwInstall(reqInst);
                    if (res == 0)
                        return true;

                    if (StationState.Current.SwInstallation.Status == SwInstallationStatusEnum.DownloadingInstallationFile)
                    {
                        StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.ErrorDuringDownloadOfInstallationFile;
                        StationState.Current.WriteToFile(_log);
                    }

                    return false;
                }
                else
                {
                    StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.ErrorDuringDownloadOfInstallationFile;
                    StationState.Current.WriteToFile(_log);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);

                StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.ErrorDuringDownloadOfInstallationFile;
                StationState.Current.WriteToFile(_log);

                return false;
            }
        }
        /// <summary>
        /// Copies the stream into fileName until the boundary bytes are found, leaving the boundary
        /// out. The buffer holds 4096 bytes plus room for one boundary. After a read with no match,
        /// all but the last boundary.Length bytes are written and those bytes move to the buffer
        /// start, so a boundary split across two reads is still found. Returns false when the
        /// stream ends before the boundary appears, or too few bytes remain.
        /// </summary>
        private static bool SaveStreamToFile(HttpStream dataStream, string fileName, Byte[] boundary)
        {
            _log.Debug("SaveStreamToFile started");
            System.IO.FileStream fileStream = null;
            try
            {
                fileStream = new System.IO.FileStream(fileName, System.IO.FileMode.Create);

                Byte[] buffer = new Byte[4096 + boundary.Length];
                Int32 fileSize = 0;

                Boolean firstTime = true;

                bool done = false;
                int reads = 0;
                while (!done)
                {
                    int bytes = 0;
                    if (firstTime)
                    {
                        // The first read may fill the whole buffer, boundary room included. Later
                        // reads fill only the 4096 bytes after the carried-over tail, so fileSize
                        // counts the tail plus the new bytes. With a 44-byte boundary, the first
                        // read takes 4140 bytes, 4096 are written and 44 carried over, and a full
                        // second read again gives a fileSize of 4140.
                        bytes = dataStream.Read(buffer, 0, buffer.Length);
                        fileSize = bytes;
                        firstTime = false;
                    }
                    else
                    {
                        bytes = dataStream.Read(buffer, boundary.Length, 4096);
                        fileSize = boundary.Length + bytes;
                    }

                    _log.Debug("SaveStreamToFile #{0}: read {1} bytes", reads, bytes);
                    reads++;

                    // Zero bytes means the stream ended before the closing boundary, so false is
                    // returned. The partly written file stays on disk.
                    if (bytes <= 0)
                    {
                        _log.Error("We have reached the end of data stream, but haven't found the boundary");
                        return false;
                    }
                    if (fileSize < boundary.Length)
                    {
                        _log.Error("We only have " + fileSize + " bytes left and we still haven't found the boundary (" + boundary.Length + " bytes long)");
                        return false;
                    }

                    // Only the first fileSize bytes are searched, so stale bytes beyond that
                    // point, left from an earlier longer read, are never matched.
                    int loc = CheckForBoundary(buffer, fileSize, boundary);

                    if (loc > -1)
                    {
                        done = true;
                        // The bytes before the boundary are the end of the file. The boundary and
                        // anything after it are not written.
                        fileStream.Write(buffer, 0, loc);

                    }
                    else
                    {
                        fileStream.Write(buffer, 0, fileSize - boundary.Length);

                        int start = fileSize - boundary.Length;
                        if (start < 0)
                        {
                            _log.Error("Can't BlockCopy: We only have " + fileSize + " bytes left and we still haven't found the boundary (" + boundary.Length + " bytes long).");
                            return false;
                        }

                        Buffer.BlockCopy(buffer, start, buffer, 0, boundary.Length);
                    }
                }

                _log.Debug("SaveStreamToFile completed.");

                return true;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return false;
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
            }
        }
        /// <summary>
        /// Returns the index of the first complete occurrence of boundary within the first count
        /// bytes of buffer, or -1. A candidate is checked only when at least boundary.Length bytes
        /// remain from it, so a partial boundary at the end is not matched and SaveStreamToFile
        /// carries that tail into the next read. With boundary "\r\n--B" (5 bytes), buffer
        /// "ab\r\n--Bc" and count 8, the result is 2.
        /// </summary>
        private static int CheckForBoundary(Byte[] buffer, Int32 count, Byte[] boundary)
        {
            // count is clamped to the buffer size so the scan never reads past the array.
            if (count > buffer.Length)
                count = buffer.Length;

            for (int i = 0; i < count; i++)
            {
                if ((boundary[0] == buffer[i]) && (count - i >= boundary.Length))
                {
                    // Could be a boundary, check rest

                    bool ok = true;
                    for (int j = 1; j < boundary.Length; j++)
                    {
                        if (buffer[i + j] != boundary[j])
                        {
                            ok = false;
                            break;
                        }
                    }

                    if (ok)
                        return i;
                }
            }

            return -1; // no boundary found with this content
        }


        /// <summary>
        /// Replaces the OUT_MSG placeholder in the page body with a status string, "Error:0;..."
        /// after a successful upload and "Error:1;..." otherwise. content is decoded and re-encoded
        /// as UTF-8, and the caller receives the new array through ref.
        /// </summary>
        internal static void GetReceiveSoftwareResult(bool receivedOK, ref Byte[] content)
        {
            string OUTMSG = "";
            if (receivedOK)
                OUTMSG = "Error:0;Msg:File successfully uploaded;";
            else
                OUTMSG = "Error:1;Msg:Error in uploading file;";

            string str = System.Text.Encoding.UTF8.GetString(content, 0, content.Length);

            System.Text.StringBuilder strBuilder = new System.Text.StringBuilder(str);
            strBuilder.Replace("OUT_MSG", OUTMSG);

            content = System.Text.Encoding.UTF8.GetBytes(strBuilder.ToString());

        }

        /// <summary>
        /// Writes a zip of three log folders straight into outputStream, stripping each folder's
        /// own path from its entry names, so "logs/today.txt" becomes "today.txt". When
        /// CompressFolder reports a socket failure, the remaining folders are skipped. Other
        /// failures in a folder are logged and the next folder is tried. The zip is finished, but
        /// outputStream itself is left open for the caller.
        /// </summary>
        internal static void GetLogs(System.IO.Stream outputStream)
        {
            try
            {
                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                ZipOutputStream zipStream = new ZipOutputStream(outputStream);

                int level = 5; // default value 
                zipStream.SetLevel(level);

                string[] logsPath = { DeployDir + @"servicestarter/logs",
                                        "logs",
                                        DeployDir + "NovaInstalacija/logs" };

                foreach (string path in logsPath)
                {
                    // The offset covers the folder path plus its separator. "logs" gives 4 + 1 =
                    // 5, so Substring(5) of "logs/a.log" is "a.log"; a path that already ends in
                    // "/" adds nothing.
                    int folderOffset = path.Length + (path.EndsWith("/") ? 0 : 1);
                    try
                    {
                        if (!CompressFolder(path, zipStream, folderOffset))
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.Error(_log, "Could not zip folder " + path + ": " + ex.ToString());
                    }
                }

                // With IsStreamOwner false, Close finishes the zip without closing outputStream,
                // which still belongs to the caller.
                zipStream.IsStreamOwner = false;
                zipStream.Finish();
                zipStream.Close();

                sw.Stop();

                _log.Debug("Zip Level: " + level + " Elapsed ms: " + sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        //Based on http://wiki.sharpdevelop.net/SharpZipLib_Zip_Code_Samples.ashx
        private static bool CompressFolder(string path, ZipOutputStream zipStream, int folderOffset)
        {

            // Adds every file in path, then recurses into subfolders with the same folderOffset,
            // so entries keep their path below the top folder: "logs/old/b.log" becomes
            // "old/b.log". Returns false only when writing to the output failed with an
            // IOException that wraps a SocketException, which stops the whole walk. Any other
            // failure skips just that file.
            string[] files = Directory.GetFiles(path);

            foreach (string filename in files)
            {
                FileStream fs = null;
                try
                {
                    // FileShare.ReadWrite allows opening log files that are still open for writing
                    // elsewhere.
                    fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                    string entryName = filename.Substring(folderOffset); // Makes the name in zip based on the folder
                    entryName = ZipEntry.CleanName(entryName); // Removes drive from name and fixes slash direction
                    ZipEntry zipEntry = new ZipEntry(entryName);
                    zipEntry.DateTime = new FileInfo(filename).LastWriteTime;

                    // Zip64 is turned off for each entry, so the archive is written in the classic
                    // zip format.
                    zipStream.UseZip64 = UseZip64.Off;
                    zipStream.PutNextEntry(zipEntry);

                    byte[] buffer = new byte[4096];
                    StreamUtils.Copy(fs, zipStream, buffer);

                    zipStream.CloseEntry();

                    _log.Info("Zipped " + filename);
                }
                catch (Exception ex)
                {
                    // An IOException caused by a socket error means writing to the output
                    // connection has failed. Returning false here stops every level of the
                    // recursion and the folder loop in GetLogs.
                    if (ex is System.IO.IOException && ex.InnerException is SocketException)
                    {
                        Utils.Error(_log, ex.ToString());
                        return false;
                    }

                    Utils.Error(_log, "Could not zip file " + filename + ": " + ex.ToString());
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }

            }

            bool success = true;

            // Recursively compress subfolders
            string[] folders = Directory.GetDirectories(path);
            foreach (string folder in folders)
            {
                if (!CompressFolder(folder, zipStream, folderOffset))
                {
                    success = false;
                    break;
                }
            }

            return success;
        }

        /// <summary>
        /// Queues a software install from the url query value and returns the station's result code
        /// as a plain int, not JSON. It returns ErrorCode_InvalidSession without a session and -1
        /// when url is missing.
        /// </summary>
        public static int StartSoftwareAutoupdate(System.Collections.Generic.Dictionary<string, string> queryString, Operations.Station station, string sessionId)
        {
            if (sessionId == null)
            {
                return ErrorCode_InvalidSession;
            }

            if (queryString.ContainsKey("url"))
            {
                QueueSwInstallRequest reqInst = new QueueSwInstallRequest();
                reqInst.Url = queryString["url"];

                int resInst = station.QueueSwInstall(reqInst);
                return resInst;
            }
            else
                return -1;

        }

        /// <summary>
        /// Loads lifetime consumed energy from the database, builds the carbon footprint report
        /// from it and adds vehicle data. A timeout or an exception gives an empty string.
        /// </summary>
        internal static string CreateCarbonFootprintReport(string sessionId)
        {
            if (ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp && sessionId == null)
            {
                return "";
            }

            try
            {
                LifetimeConsumedEnergyData data = null;
                using (DbTaskGetLifetimeConsumedEnergy task = new DbTaskGetLifetimeConsumedEnergy())
                {
                    DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.OnWebServerRequest);
                    task.WaitForTaskToComplete();

                    if (!task.Completed)
                    {
                        _log.Error("DbTaskGetLifetimeConsumedEnergy timed out.");
                        return "";
                    }

                    data = task.Result;

                } // using

                Zenvibex.ObraNia.HomeChargingStation.WS.DTO.CarbonFootprintReport report = new CarbonFootprintReport(data);

                // Settings are reloaded just before the vehicle fields are copied, so those fields
                // come from the stored settings.
                ChStatSettings.ReloadCurrent();

                report.Vehicle.BatteryCapacity = ChStatSettings.Current.Vehicle.BatteryCapacity;
                report.Vehicle.BatteryType = (int)ChStatSettings.Current.Vehicle.BatteryType;
                report.Vehicle.Range = ChStatSettings.Current.Vehicle.Range;



                string allJson = JsonConvert.SerializeObject(report);

                return allJson;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return "";
            }
        }

        /// <summary>
        /// Sets a new admin password from pwd and requires a session. ErrorCode is 1 when pwd is
        /// missing or SetNewPassword throws. The value is passed to SetNewPassword as received, an
        /// empty string included.
        /// </summary>
        internal static string SetAdminPassword(System.Collections.Generic.Dictionary<string, string> queryString, string sessionId)
        { 
            int retVal = 0;

            if (sessionId == null)
            {
                retVal = ErrorCode_InvalidSession; // session id was not found
            }
            else
            {
                if (!queryString.ContainsKey("pwd"))
                {
                    retVal = 1; // invalid parameters
                }
                else
                {
                    try
                    {
                        string newPassword = queryString["pwd"];

                        OtherSettings.Current.SetNewPassword(newPassword);

                        retVal = 0;
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Error while setting password", ex);
                        retVal = 1;
                    }
                }
            }

            ActionResult res = new ActionResult();
            res.ErrorCode = retVal;

            string allJson = JsonConvert.SerializeObject(res);
            return allJson;

        }

        /// <summary>
        /// Returns all users as table rows of nine columns, the last two being empty strings. A
        /// null user list gives an empty table, and a timeout or an exception gives an empty
        /// string.
        /// </summary>
        internal static string GetIdentificationsListData(string sessionId)
        {
            if (ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp && sessionId == null)
            {
                return "";
            }

            try
            {
                GenericTable t = new GenericTable();

                List<UserData> users;
                using (DbTaskGetUsers task = new DbTaskGetUsers())
                {
                    DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.OnWebServerRequest);
                    task.WaitForTaskToComplete();

                    if (!task.Completed)
                    {
                        _log.Error("DbTaskGetUsers timed out.");
                        return "";
                    }

                    users = task.Result;

                } // using

                if (users == null)
                    t.aaData = new object[0];
                else
                {
                    t.aaData = new object[users.Count];
                    for (int i = 0; i < users.Count; i++)
                    {
                        t.aaData[i] = new object[]{ users[i].UserId,
                                                    users[i].Name,
                                                    users[i].IdentificationType.ToString(),
                                                    users[i].IdentificationCode,
                                                    users[i].Status,
                                                    BaseEntity.DateToString(users[i].CreatedOn),
                                                    users[i].UsageInLast30Days,
                                                    "",
                                                    ""
                                                    };
                    }
                }

                string allJson = JsonConvert.SerializeObject(t);

                return allJson;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return "";
            }
        }

        /// <summary>
        /// Adds or updates an identification (user) from the type, owner, code, enabled and
        /// identificationId query values, all of which must be present. An empty identificationId
        /// gives UserId 0, which is passed to DbTaskAddOrUpdateUser. When the task succeeds and
        /// UserId still reads 0 afterwards, the station's last unknown identification is cleared.
        /// Errors give ErrorCode 1, a timeout an empty string.
        /// </summary>
        internal static string SaveIdentification(System.Collections.Generic.Dictionary<string, string> queryString, string sessionId)
        {
            try
            {
                int retVal = 0;

                if (sessionId == null)
                {
                    retVal = ErrorCode_InvalidSession; // session id was not found
                }
                else
                {
                    // tagName always holds the key about to be read, so a KeyNotFoundException is
                    // logged with the missing parameter's name. It is cleared once all keys are
                    // read, so later errors are logged as a general failure.
                    string tagName = "type";
                    try
                    {
                        //Sample:
                        //enabled=true&
                        //owner=SampleOwner&
                        //code=123xyz
                        //type=NFC
                        //testCode=123  -- this is not passes to the server...

                        string type = queryString[tagName]; tagName = "owner";
                        string owner = queryString[tagName]; tagName = "code";
                        string code = queryString[tagName]; tagName = "enabled";
                        string enabled = queryString[tagName];
                        tagName = "identificationId";
                        string identificationId = queryString[tagName];

                        int userId = 0;
                        if (identificationId != "")
                            userId = int.Parse(identificationId);

                        tagName = "";

                        // Type defaults to RFID. Only the exact upper-case strings "NFC" and
                        // "VEHICLE" select the other types.
                        IdentificationTypeEnum idType = IdentificationTypeEnum.RFID;
                        if (type == "NFC")
                            idType = IdentificationTypeEnum.NFC;
                        if (type == "VEHICLE")
                            idType = IdentificationTypeEnum.VEHICLE;

                        User user = new User();
                        user.UserId = userId;
                        user.CreatedOn = DateTime.Now;
                        user.IdentificationCode = code;
                        user.IdentificationType = idType;
                        user.Name = owner;
                        // "true" in any letter case makes the user Active. Every other value, "1"
                        // included, makes it NotActive.
                        user.Status = (enabled.ToLower() == "true") ? UserStatusEnum.Active : UserStatusEnum.NotActive;

                        using (DbTaskAddOrUpdateUser task = new DbTaskAddOrUpdateUser())
                        {
                            task.User = user;

                            DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.OnWebServerRequest);
                            task.WaitForTaskToComplete();

                            if (!task.Completed)
                            {
                                _log.Error("DbTaskAddOrUpdateUser timed out.");
                                return "";
                            }

                            if (task.Result)
                            {
                                retVal = 0;

                                if (user.UserId == 0) // new user added (not update)
                                    Operations.Station.Instance.ClearLastUnknownIdentification();

                            }
                            else
                                retVal = 1; // unsuccess

                        } // using
                    }
                    catch (Exception ex)
                    {
                        if (tagName != "")
                            _log.ErrorException("Error at query parameter " + tagName, ex);
                        else
                            _log.ErrorException("Could not add identification", ex);

                        retVal = 1; // error
                    }
                }


                ActionResult res = new ActionResult();
                res.ErrorCode = retVal;

                string allJson = JsonConvert.SerializeObject(res);
                return allJson;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return "";
            }
        }

        /// <summary>
        /// Deletes a user by identificationId. An empty id is passed on as 0. A missing key or a
        /// non-numeric id is logged with the key name and gives ErrorCode 1.
        /// </summary>
        internal static string DeleteIdentification(System.Collections.Generic.Dictionary<string, string> queryString, string sessionId)
        {
            try
            {
                int retVal = 0;

                if (sessionId == null)
                {
                    retVal = ErrorCode_InvalidSession; // session id was not found
                }
                else
                {
                    string tagName = "identificationId";
                    try
                    {
                        //Sample:
                        //identificationId=1

                        string id = queryString[tagName];

                        int userId = 0;
                        if (id != "")
                            userId = int.Parse(id);



                        tagName = "";


                        using (DbTaskDeleteUser task = new DbTaskDeleteUser())
                        {
                            task.UserId = userId;

                            DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.OnWebServerRequest);
                            task.WaitForTaskToComplete();

                            if (!task.Completed)
                            {
                                _log.Error("DbTaskDeleteUser timed out.");
                                return "";
                            }

                            if (task.Result)
                                retVal = 0;
                            else
                                retVal = 1; // unsuccess

                        } // using
                    }
                    catch (Exception ex)
                    {
                        if (tagName != "")
                            _log.ErrorException("Error at query parameter " + tagName, ex);
                        else
                            _log.ErrorException("Could not delete identification", ex);

                        retVal = 1; // error
                    }
                }


                ActionResult res = new ActionResult();
                res.ErrorCode = retVal;

                string allJson = JsonConvert.SerializeObject(res);
                return allJson;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return "";
            }
        }

        /// <summary>
        /// Lists nearby Wi-Fi access points. ErrorCode is ErrorCode_InvalidSession when a required
        /// session is missing, 1 when the adapter is not initialized and 2 on an exception.
        /// AccessPoints is set only on success.
        /// </summary>
        internal static string GetNearbyAccessPoints(string sessionId)
        {
            Operations.Web.DTO.NearbyAccessPointsList list = new Operations.Web.DTO.NearbyAccessPointsList();
            int errorCode = 0;

            if (ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp && sessionId == null)
            {
                errorCode = ErrorCode_InvalidSession;
            }
            else
            {
                try
                {
                    WifiAdapter wifiAdapter = new WifiAdapter();
                    if (!wifiAdapter.IsInitialized)
                    {
                        errorCode = 1; // wifi not initialized
                    }
                    else
                    {
                        list.AccessPoints = wifiAdapter.GetNearbyAccessPointsInfo();
                        errorCode = 0;
                    }
                }
                catch (Exception ex)
                {
                    errorCode = 2;
                    _log.ErrorException("", ex);
                }
            }

            list.ErrorCode = errorCode;

            string allJson = JsonConvert.SerializeObject(list);
            return allJson;
        }

        /// <summary>
        /// Returns the adapter's connection status object with ErrorCode set on it. In the error
        /// cases the default object is returned instead, carrying only the code.
        /// </summary>
        internal static string GetWifiConnectionStatus(string sessionId)
        {
            Operations.Web.DTO.WifiConnectionStatus ret = new Operations.Web.DTO.WifiConnectionStatus();
            int errorCode = 0;

            if (ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp && sessionId == null)
            {
                errorCode = ErrorCode_InvalidSession;
            }
            else
            {
                try
                {
                    WifiAdapter wifiAdapter = new WifiAdapter();
                    if (!wifiAdapter.IsInitialized)
                    {
                        errorCode = 1; // wifi not initialized
                    }
                    else
                    {
                        // The object from the adapter replaces the default one, which is why
                        // ErrorCode is set on ret only after this point.
                        ret = wifiAdapter.GetConnectionStatus();
                        errorCode = 0;
                    }
                }
                catch (Exception ex)
                {
                    errorCode = 2;
                    _log.ErrorException("", ex);
                }
            }

            ret.ErrorCode = errorCode;

            string allJson = JsonConvert.SerializeObject(ret);
            return allJson;
        }


        /// <summary>
        /// Turns Wi-Fi off. IsWifiOn is cleared and saved before the adapter is touched, so the
        /// stored state is off even if the adapter is not initialized (1) or clearing the preferred
        /// access points fails (2). The watchdog is stopped in every case, an invalid session
        /// included, and a null watchdog throws only after that other work is done.
        /// </summary>
        internal static string DisconnectWifi(string sessionId, Operations.WifiWatchdog wifiWatchdog)
        {//must first try to clear adapter, then try to switch away from wifi

            int errorCode = 0;
            if (sessionId == null)
            {
                errorCode = ErrorCode_InvalidSession;
            }
            else
            {
                StationState.Current.WifiConnection.IsWifiOn = false;
                StationState.Current.WriteToFile(_log);

                WifiAdapter wifiAdapter = new WifiAdapter();
                if (!wifiAdapter.IsInitialized)
                    errorCode = 1; // wifi not initialized
                else if (!wifiAdapter.ClearPreferredAccessPoints())
                    errorCode = 2; // couldn't clear preferred access points
            }

            if ( wifiWatchdog == null)
            {
                throw new System.ApplicationException("WifiWatchdog must be set when calling DisconnectWifi!");
            }

            wifiWatchdog.Stop();

            ActionResult res = new ActionResult();
            res.ErrorCode = errorCode;

            string allJson = JsonConvert.SerializeObject(res);
            return allJson;

        }

        /// <summary>
        /// Connects to an access point from the ssid, networkKey, isAdHoc, authMode and encryption
        /// values, all of which are required. Checks run in order and the first failure decides
        /// ErrorCode: unsupported auth mode 5, unsupported encryption 6, wrong WEP key length 2,
        /// adapter not initialized 7, unknown SSID 1. Passing settings are saved to StationState,
        /// then a failed connection gives 3 and an exception 4. On success the watchdog starts,
        /// otherwise it stops.
        /// </summary>
        internal static string ConnectToAccessPoint(System.Collections.Generic.Dictionary<string, string> queryString, string sessionId, Operations.WifiWatchdog wifiWatchdog)
        {
            int errorCode = 0;

            if (sessionId == null)
            {
                errorCode = ErrorCode_InvalidSession;
            }
            else
            {
                string tagName = "ssid";
                try
                {
                    string ssid = queryString[tagName]; tagName = "networkKey";
                    string networkKey = queryString[tagName]; tagName = "isAdHoc";
                    string isAdHoc = queryString[tagName]; tagName = "authMode";
                    string authModeId = queryString[tagName]; tagName = "encryption";
                    string encryption = queryString[tagName];

                    tagName = "";

                    OpenNETCF.Net.NetworkInformation.AuthenticationMode authMode = GetAuthenticationMode(authModeId);
                    OpenNETCF.Net.NetworkInformation.WEPStatus encryptionLevel = GetEncryption(encryption);
                    // isAdhoc is true only for "true" in any letter case.
                    Boolean isAdhoc = (isAdHoc.ToLower() == "true");

                    // Only Open and WPA2PSK are accepted. The values cast from -1 for unknown ids
                    // fail this check as well.
                    if ((authMode != OpenNETCF.Net.NetworkInformation.AuthenticationMode.WPA2PSK) && (authMode != OpenNETCF.Net.NetworkInformation.AuthenticationMode.Open))
                    {

                        _log.Info("AuthenticationMode " + authMode.ToString() + " is not supported");
                        errorCode = 5;
                    }
                    else
                        if ((encryptionLevel != OpenNETCF.Net.NetworkInformation.WEPStatus.AESEnabled) && (encryptionLevel != OpenNETCF.Net.NetworkInformation.WEPStatus.WEPEnabled))
                    {
                        _log.Info("Encryption " + encryptionLevel.ToString() + " is not supported");
                        errorCode = 6;
                    }
                    else
                        if (encryptionLevel == OpenNETCF.Net.NetworkInformation.WEPStatus.WEPEnabled)
                    {
                        // A WEP key must be 10 or 26 characters, the hex lengths of 40-bit and
                        // 104-bit WEP keys. AES keys are not length-checked here.
                        if ((networkKey.Length != 10) && (networkKey.Length != 26))
                            errorCode = 2; // wrong key length
                    }

                    WifiAdapter wifiAdapter = null;
                    if (errorCode == 0)
                    {
                        wifiAdapter = new WifiAdapter();
                        if (!wifiAdapter.IsInitialized)
                            errorCode = 7; // wifi not initialized
                        else if (wifiAdapter.GetAccessPoint(ssid) == null)
                            errorCode = 1; // invalid ssid
                    }

                    if (errorCode == 0)
                    {
                        try
                        {
                            // Saved before the connect attempt, so a failed connection still
                            // leaves these settings stored with IsWifiOn true. A failure to save
                            // is logged and the connection is still attempted.
                            WifiConnectionSettings set = StationState.Current.WifiConnection;
                            set.IsWifiOn = true;
                            set.AuthenticationMode = (int)authMode;
                            set.IsAdhoc = isAdhoc;
                            set.SSID = ssid;
                            set.WEPStatus = (int)encryptionLevel;
                            set.SetNetworkKey(networkKey);
                            StationState.Current.WriteToFile(_log);
                        }
                        catch (Exception ex)
                        {
                            _log.ErrorException("", ex);
                        }

                        // ConnectToNetwork gets the raw key and the parsed modes, and its boolean
                        // result decides between ErrorCode 0 and 3.
                        Boolean connected = wifiAdapter.ConnectToNetwork(ssid, networkKey, isAdhoc, authMode, encryptionLevel);
                        if (connected)
                        {
                            errorCode = 0;
                        }
                        else
                        {
                            errorCode = 3; // connection failed
                        }
                    }
                }
                
                catch (Exception ex)
                {
                    if (tagName != "")
                        _log.ErrorException("Error at query parameter " + tagName, ex);
                    else
                        _log.ErrorException("Unknown error", ex);

                    errorCode = 4; // some other error
                }
            }

            if (wifiWatchdog == null)
            {
                throw new System.ApplicationException("WifiWatchdog must be set when calling ConnectToAccessPoint!");
            }

            // The watchdog runs only after a successful connect; any error code stops it.
            if (errorCode == 0)
                wifiWatchdog.Start();
            else
                wifiWatchdog.Stop();

            ActionResult res = new ActionResult();
            res.ErrorCode = errorCode;

            string allJson = JsonConvert.SerializeObject(res);
            return allJson;
        }

        /// <summary>
        /// Maps the numeric encryption ids "0" to "7" onto WEPStatus values. Any other string
        /// returns the value cast from -1, which ConnectToAccessPoint rejects as unsupported.
        /// </summary>
        private static OpenNETCF.Net.NetworkInformation.WEPStatus GetEncryption(string encryptionStr)
        {
            if (encryptionStr == "0")
                return OpenNETCF.Net.NetworkInformation.WEPStatus.WEPEnabled;
            else
                if (encryptionStr == "1")
                    return OpenNETCF.Net.NetworkInformation.WEPStatus.WEPDisabled;
                else
                    if (encryptionStr == "2")
                        return OpenNETCF.Net.NetworkInformation.WEPStatus.WEPKeyAbsent;
                    else
                        if (encryptionStr == "3")
                            return OpenNETCF.Net.NetworkInformation.WEPStatus.WEPNotSupported;
                        else
                            if (encryptionStr == "4")
                                return OpenNETCF.Net.NetworkInformation.WEPStatus.TKIPEnabled;
                            else
                                if (encryptionStr == "5")
                                    return OpenNETCF.Net.NetworkInformation.WEPStatus.TKIPKeyAbsent;
                                else
                                    if (encryptionStr == "6")
                                        return OpenNETCF.Net.NetworkInformation.WEPStatus.AESEnabled;
                                    else
                                        if (encryptionStr == "7")
                                            return OpenNETCF.Net.NetworkInformation.WEPStatus.AESKeyAbsent;
                                        else
                                            return (OpenNETCF.Net.NetworkInformation.WEPStatus)(-1);
        }

        /// <summary>
        /// Maps the numeric authentication ids "0" to "7" onto AuthenticationMode values. Any other
        /// string returns the value cast from -1, which ConnectToAccessPoint rejects as
        /// unsupported.
        /// </summary>
        private static OpenNETCF.Net.NetworkInformation.AuthenticationMode GetAuthenticationMode(string authModeId)
        {
            if (authModeId == "0")
                return OpenNETCF.Net.NetworkInformation.AuthenticationMode.Open;
            else
                if (authModeId == "1")
                    return OpenNETCF.Net.NetworkInformation.AuthenticationMode.Shared;
                else
                    if (authModeId == "2")
                        return OpenNETCF.Net.NetworkInformation.AuthenticationMode.AutoSwitch;
                    else
                        if (authModeId == "3")
                            return OpenNETCF.Net.NetworkInformation.AuthenticationMode.WPA;
                        else
                            if (authModeId == "4")
                                return OpenNETCF.Net.NetworkInformation.AuthenticationMode.WPAPSK;
                            else
                                if (authModeId == "5")
                                    return OpenNETCF.Net.NetworkInformation.AuthenticationMode.WPAAdHoc;
                                else
                                    if (authModeId == "6")
                                        return OpenNETCF.Net.NetworkInformation.AuthenticationMode.WPA2;
                                    else
                                        if (authModeId == "7")
                                            return OpenNETCF.Net.NetworkInformation.AuthenticationMode.WPA2PSK;
                                        else
                                            return (OpenNETCF.Net.NetworkInformation.AuthenticationMode)(-1);
        }

        /// <summary>
        /// Raises logging to Debug for one day. The flag and end time are saved to StationState
        /// first, because SetTimerToDecreaseLogs reads them from there. Then the level is changed
        /// and the timer is armed for the end time. Calling it again moves the end to a full day
        /// from now.
        /// </summary>
        internal static string IncreaseDebugLog(string sessionId)
        {
            int retVal = 0;
            if (sessionId == null)
            {
                retVal = ErrorCode_InvalidSession; // session id was not found
            }
            else
            {
                try
                {
                    StationState.Current.TemporarilyIncreaseLogs = true;
                    StationState.Current.EndOfTemporarilyIncreasedLogs = DateTime.Now.AddDays(1);
                    StationState.Current.WriteToFile(_log);

                    _log.SetLogLevel(ZenvibexLogger.LevelEnum.Debug);

                    SetTimerToDecreaseLogs();

                    retVal = 0;
                }
                catch (Exception ex)
                {
                    _log.ErrorException("", ex);
                    retVal = 1;
                }
            }

            ActionResult res = new ActionResult();
            res.ErrorCode = retVal;

            string allJson = JsonConvert.SerializeObject(res);
            return allJson;
        }

        /// <summary>
        /// Requires a session. It asks the station to delete all log files and returns ErrorCode 0,
        /// ErrorCode_InvalidSession, or 9 on an exception.
        /// </summary>
        internal static string DeleteLogs(Operations.Station station, string sessionId)
        {
            int retVal = 0;

            try
            {
                if (sessionId == null)
                {
                    retVal = ErrorCode_InvalidSession; // session id was not found
                }
                else
                {
                    station.DeleteAllLogFiles();

                    retVal = 0;
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                retVal = 9; // some other error
            }

            ActionResult res = new ActionResult();
            res.ErrorCode = retVal;

            string allJson = JsonConvert.SerializeObject(res);
            return allJson;
        }
    }
}
