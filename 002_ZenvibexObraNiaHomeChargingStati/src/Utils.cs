using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Threading;
using System.Diagnostics;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using System.Globalization;

namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
    /// <summary>
    /// Class with some useful functions.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// List of created Timers. Used only for debugging purposes. Can be removed.
        /// </summary>
        public static List<Timer> ListOfTimers = new List<Timer>();

        /// <summary>
        /// StopWatch used to log pricing and energy counter events based on current charging stage
        /// </summary>
        public static Stopwatch ChargingSequenceWatch = new Stopwatch();

        /// <summary>
        /// MEMORYSTATUS structure for GlobalMemoryStatus native method.
        /// </summary>
        public struct MEMORYSTATUS
        {
            public UInt32 dwLength;
            public UInt32 dwMemoryLoad;
            public UInt32 dwTotalPhys;
            public UInt32 dwAvailPhys;
            public UInt32 dwTotalPageFile;
            public UInt32 dwAvailPageFile;
            public UInt32 dwTotalVirtual;
            public UInt32 dwAvailVirtual;
        }

        [DllImport("coredll")]
        private static extern void GlobalMemoryStatus(ref MEMORYSTATUS ms);

        private const int POWER_STATE_RESET = 0x00800000;  // force system reset 
        private const int POWER_STATE_OFF = 0x00020000;  // off 
        private const int POWER_FORCE = 0x00001000;

        [DllImport("coredll.dll")]
        private static extern Int32 SetSystemPowerState(string psState, Int32 StateFlags, Int32 Options);

        [DllImport("coredll.dll")]
        private static extern uint SetSystemTime(ref SYSTEMTIME lpSystemTime);

        /// <summary>
        /// Registry time zone information
        /// </summary>
        private struct REGTZI
        {
            public Int32 Bias;
            public Int32 StandardBias;
            public Int32 DaylightBias;
            public SYSTEMTIME StandardDate;
            public SYSTEMTIME DaylightDate;
        }

        /// <summary>
        /// Native time zone information
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TIME_ZONE_INFORMATION
        {
            public Int32 Bias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public String StandardName;
            public SYSTEMTIME StandardDate;
            public Int32 StandardBias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public String DaylightName;
            public SYSTEMTIME DaylightDate;
            public Int32 DaylightBias;
        }

        [DllImport("coredll.dll", CharSet = CharSet.Auto)]
        private static extern Boolean SetTimeZoneInformation(ref TIME_ZONE_INFORMATION lpTimeZoneInformation);


        /// <summary>
        /// Structure used for passing system time.
        /// </summary>
        struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

        #region Publish and Subscribe
        /// <summary>
        /// Fires when the time is changed. One should resynchronize all timer Periods, because time comparison starts from different time. 
        /// </summary>
        public static event EventHandler SystemTimeChanged;

        private static void OnSystemTimeChanged()
        {
            // The check avoids a NullReferenceException when nobody has subscribed.
            if (SystemTimeChanged != null)
                SystemTimeChanged(null, new EventArgs());
        } 
        #endregion Publish and Subscribe


        /// <summary>
        /// Appends Db object name with quote signs where necessary. Name of the database can contain spaces,
        /// so we must write it as "Name With Spaces".
        /// </summary>
        /// <param name="dbObjectName">Database object name</param>
        /// <returns>Database object name with quote signs appended</returns>
        public static string DbObjectName(string dbObjectName)
        {
            // Embedded quote characters are not doubled. The name is only wrapped in quotes.
            return '\"' + dbObjectName + '\"';
        }

        /// <summary>
        /// With the Conditional attribute, calls and their argument evaluation are removed entirely
        /// from builds without DEBUG.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Debug(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger logger, string format, params object[] parameters)
        {
            try
            {
                // A null parameters array means the text is passed on without formatting.
                if (parameters != null)
                {
                    Console.WriteLine(format, parameters);
                    logger.Debug(format, parameters);
                }
                else
                {
                    Console.WriteLine(format);
                    logger.Debug(format);
                }
            }
            catch (FormatException ex)
            {
                Console.WriteLine("FormatException while using format: " + format);
                logger.ErrorException("FormatException while using format: " + format, ex);
            }
            catch (Exception ex)
            {
                // A failing logger must never break the caller, so its own exceptions are
                // swallowed.
                try
                {
                    logger.ErrorException("", ex);
                }
                catch
                {
                }
            }
        }

        public static void Error(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger logger, string format, params object[] parameters)
        {
            try
            {
                if (parameters != null)
                {
                    Console.WriteLine(format, parameters);
                    logger.Error(format, parameters);
                }
                else
                {
                    Console.WriteLine(format);
                    logger.Error(format);
                }
            }
            catch (FormatException ex)
            {
                Console.WriteLine("FormatException while using format: " + format);
                logger.ErrorException("FormatException while using format: " + format, ex);
            }
            catch (Exception ex)
            {
                try
                {
                    logger.ErrorException("", ex);
                }
                catch
                {
                }
            }
        }

        public static void Info(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger logger, string format, params object[] parameters)
        {
            try
            {
                if (parameters != null)
                {
                    Console.WriteLine(format, parameters);
                    logger.Info(format, parameters);
                }
                else
                {
                    Console.WriteLine(format);
                    logger.Info(format);
                }
            }
            catch (FormatException ex)
            {
                Console.WriteLine("FormatException while using format: " + format);
                logger.ErrorException("FormatException while using format: " + format, ex);
            }
            catch (Exception ex)
            {
                try
                {
                    logger.ErrorException("", ex);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes a memory report to a log file. It doesn't write anything if not in DEBUG mode.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void MemoryReport(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger logger)
        {
            logger.Info("Memory before GC:" + GC.GetTotalMemory(false));

            // Two collections around waiting for finalizers let objects freed by finalizers be
            // counted in the second figure.
            GC.Collect();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            logger.Info("Memory after  GC:" + GC.GetTotalMemory(forceFullCollection: true));

            // memory status values set to 0
            MEMORYSTATUS stat = new MEMORYSTATUS();

            // set length of structure for calling function
            stat.dwLength = (UInt32)Marshal.SizeOf(stat);

            // call unmanaged Windows function passing the MEMORYSTATUS struct
            // to retrieve memory statistics of the system
            GlobalMemoryStatus(ref stat);

            logger.Info("MemoryLoad  : " + stat.dwMemoryLoad.ToString() + "%");
            logger.Info("TotalPhysMem: {0:0,0} bytes", stat.dwTotalPhys);
            logger.Info("AvailPhysMem: {0:0,0} bytes", stat.dwAvailPhys);
            logger.Info("TotalVirtMem: {0:0,0} bytes", stat.dwTotalVirtual);
            logger.Info("AvailVirtMem: {0:0,0} bytes", stat.dwAvailVirtual);
        }


        public static void WindowsPowerOff()
        {
            // POWER_STATE_OFF without POWER_FORCE lets the system handle the shutdown request
            // normally.
            SetSystemPowerState(null, POWER_STATE_OFF, 0);
        }

        public static void SuspendWindows(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger logger)
        {
            ProcessStartInfo info = new ProcessStartInfo();
            // The path is relative, so it resolves against the device root.
            info.FileName = @"NANDFlash/Zenvibex/Shutdown/Shutdown.exe";
            info.Arguments = "s";

            if (logger != null)
            {
                Info(logger, "Calling {0} {1}", info.FileName, info.Arguments);
                // The logger is closed before the shutdown program starts, so pending log entries
                // are written first.
                Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger.CloseLogger("Suspend Windows");
            }

            Process.Start(info);
        }

        /// <summary>
        /// Gets the current Common Language Runtime time.
        /// </summary>
        /// <returns></returns>
        public static DateTime GetTimeStamp()
        {
            return DateTime.Now;
        }


        /// <summary>
        /// Sets the system time and raises a static event. The new time must be in local time.
        /// </summary>
        public static bool SetTime(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger logger, DateTime newTime, bool isDaylightSavingsTime)
        {
            try
            {
                // Only jumps larger than one minute in either direction are logged as a warning.
                // Smaller corrections are applied silently.
                TimeSpan diff = DateTime.Now.Subtract(newTime).Duration();
                if (diff > new TimeSpan(0, 1, 0))
                    logger.Warn("Updated time by " + diff.ToString());

                SYSTEMTIME lpSystemTime = new SYSTEMTIME();
                // SetSystemTime expects UTC, so the local time is converted first. The DST flag
                // passed in is stored, but the conversion uses the current zone rules.
                DateTime dt = newTime.ToUniversalTime();
                lpSystemTime.wYear = (ushort)dt.Year;
                lpSystemTime.wMonth = (ushort)dt.Month;
                lpSystemTime.wDayOfWeek = (ushort)dt.DayOfWeek;
                lpSystemTime.wDay = (ushort)dt.Day;
                lpSystemTime.wHour = (ushort)dt.Hour;
                lpSystemTime.wMinute = (ushort)dt.Minute;
                lpSystemTime.wSecond = (ushort)dt.Second;
                // Milliseconds are always zeroed, so the clock lands on a whole second.
                lpSystemTime.wMilliseconds = 0;
                SetSystemTime(ref lpSystemTime);

                // We have changed LastTimeAdjustment and need to save the state file
                StationState.Current.LastTimeAdjustment = DateTime.Now;
                StationState.Current.IsDaylightSavingsTime = isDaylightSavingsTime;
                StationState.Current.WriteToFile(logger);

                // Schedules and subscribers are told only after the clock and the state file are
                // updated. Timers that compare against the old time must resynchronize their
                // periods.
                Dal.DsmScheduleManager.TriggerScheduleChange("System time changed");
                OnSystemTimeChanged();
            }
            catch (Exception ex)
            {
                // Any failure, including one while writing the state file, returns false. By then
                // the clock may already have changed.
                logger.Error("System time could not be updated. New time should be {0:hh:mm:ss}. Exception: ", newTime, ex.ToString());
                return false;
            }
            return true;
        }


        /// <summary>
        /// Synchronizes time to coordinate universal time (UTC).
        /// </summary>
        /// <param name="log"></param>
        /// <param name="newTime"></param>
        public static void SynchronizeTime(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger log, DateTime? newTime)
        {
            // A missing time is ignored and the clock is left untouched.
            if (newTime == null)
                return;

            TimeSpan timeZoneDiff = TimeZone.CurrentTimeZone.GetUtcOffset(newTime.Value);
            DateTime newUtcTime = newTime.Value.Subtract(timeZoneDiff);

            TimeSpan interval = new TimeSpan(0, 0, 1);
            TimeSpan diff = DateTime.Now.Subtract(newTime.Value); 

            // The clock is moved back only when it runs more than one second ahead. A time equal
            // to or later than now is always applied. This keeps small lags from repeatedly
            // rewinding timers.
            if (newTime.Value < DateTime.Now)
            {
                if (diff > interval)
                    SetTime(log, newTime.Value, TimeZoneRules.IsDaylightSavingsTime(newTime.Value));
            }
            else
            {
                SetTime(log, newTime.Value, TimeZoneRules.IsDaylightSavingsTime(newTime.Value));
            }
        }

        /// <summary>
        /// Sets the Time zone to Central Europe Timezone (+1. (We are in one timezone so this is safe.)
        /// The time zone settings are set regardles of SW version and device (Summit/Nova).
        /// </summary>
        /// <returns></returns>
        public static bool SetTimeZone(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger logger)
        {
            Microsoft.Win32.RegistryKey keyTimeZone = null;
            try
            {
                // Always loads the central Europe zone from the registry, whatever zone the device
                // had before.
                keyTimeZone = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Time Zones\Central Europe Standard Time");
                if (keyTimeZone == null)
                {
                    return false;
                }

                object o = keyTimeZone.GetValue("TZI");
                byte[] sbinary = o as byte[];
                // The TZI registry value is binary. Its layout must match REGTZI field for field:
                // three Int32 values, then two SYSTEMTIME values. A non-binary value makes sbinary
                // null, and the exception is caught below.
                int cb = sbinary.Length;

                // copy the bytes to unmanaged memory
                IntPtr pUnm = Marshal.AllocHGlobal(cb);
                // The bytes are copied to unmanaged memory because PtrToStructure reads from a
                // pointer, not from a managed array.
                Marshal.Copy(sbinary, 0, pUnm, cb);

                //Set the structure and then free the memory
                REGTZI regTZI = (REGTZI)(Marshal.PtrToStructure(pUnm, typeof(REGTZI)));
                Marshal.FreeHGlobal(pUnm);

                TIME_ZONE_INFORMATION timezoneNew = new TIME_ZONE_INFORMATION();
                timezoneNew.Bias = regTZI.Bias;
                timezoneNew.StandardBias = regTZI.StandardBias;
                timezoneNew.DaylightBias = regTZI.DaylightBias;
                timezoneNew.StandardDate = regTZI.StandardDate;
                timezoneNew.DaylightDate = regTZI.DaylightDate;

                // Std and Dlt are display names. Marshalling truncates them to the 32 characters
                // set by SizeConst.
                timezoneNew.StandardName = (String)keyTimeZone.GetValue("Std");
                timezoneNew.DaylightName = (String)keyTimeZone.GetValue("Dlt");

                keyTimeZone.Close();

                if (!SetTimeZoneInformation(ref timezoneNew))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.ErrorException("", ex);
                return false;
            }
            finally
            {
                // The key is closed here as well, so it is released on every early return or
                // exception.
                if (keyTimeZone != null)
                    keyTimeZone.Close();
            }
            return true;
        }


        /// <summary>
        /// Creates a Process object.
        /// </summary>
        /// <param name="_log"></param>
        /// <param name="exePath"></param>
        /// <param name="arguments"></param>
        /// <returns></returns>
        public static Process CreateProcess(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger _log, string exePath, string arguments)
        {
            Info(_log, "Creating process: {0}", exePath);
            // A missing executable is logged and null is returned. Callers must check for null.
            if (!File.Exists(exePath))
            {
                _log.Error("File " + exePath + " does not exist.");
            }
            else
            {
                ProcessStartInfo info = new ProcessStartInfo()
                {
                    // A managed program runs under mono here.
                    FileName = "mono",
                    Arguments = "\"" + exePath + "\" " + arguments,
                    UseShellExecute = false
                };

                // The process is only created here, not started. The caller must call Start.
                Process p = new Process()
                {
                    StartInfo = info,
                    EnableRaisingEvents = false
                };
                return p;
            }
            return null;
        }

        private static string[] _logFileDirs = null;

        /// <summary>
        /// Reads the list of station services from the services XML file.
        /// </summary>
        /// <param name="log"></param>
        /// <returns>Array of services or null if the file could not be read</returns>
        public static ServiceInfo[] GetStationServices(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger log)
        {
            ServiceInfo[] services = null;
            FileStream reader = null;
            try
            {
                XmlSerializer formatter = new XmlSerializer(typeof(ServiceInfo[]));

                reader = File.OpenRead(@"NANDFlash/Zenvibex/ChargingStationServices.xml");

                // On any failure, the error is logged and null is returned. The `as` cast also
                // gives null when the content is not a ServiceInfo array.
                services = formatter.Deserialize(reader) as ServiceInfo[];
            }
            catch (Exception ex)
            {
                log.ErrorException("", ex);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return services;
        }

        /// <summary>
        /// Reads the version of the software waiting in the installation folder.
        /// </summary>
        /// <param name="log"></param>
        /// <returns>Version text or "unknown"</returns>
        public static string GetQueuedSwVersion(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger log)
        {
            string version = "unknown";
            string path = Path.Combine(@"NANDFlash/Zenvibex/NovaInstalacija/", "version.txt");
            StreamReader reader = null;
            try
            {
                if (File.Exists(path))
                {
                    reader = File.OpenText(path);
                    // An empty file makes ReadLine return null instead of "unknown".
                    version = reader.ReadLine();
                }
            }
            catch (Exception ex)
            {
                log.ErrorException("", ex);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return version;
        }

        /// <summary>
        /// Returns the log folders of all station services and helper programs.
        /// </summary>
        /// <param name="log"></param>
        /// <param name="includeInstLog">Whether the installation log folder is included</param>
        /// <returns></returns>
        public static string[] GetLogFileDirs(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger log, bool includeInstLog)
        {
            // The result is cached after the first successful build. Later calls return the same
            // array, whatever includeInstLog they pass.
            if (_logFileDirs != null)
                return _logFileDirs;

            try
            {
                ServiceInfo[] services = GetStationServices(log);
                // Two or three extra slots follow the services: the optional installation log,
                // then servicestarter and Landis.
                if (includeInstLog)
                    _logFileDirs = new string[services.Length + 3];
                else
                    _logFileDirs = new string[services.Length + 2];

                for (int i = 0; i < services.Length; i++)
                {
                    // Keeps the executable's folder, including its trailing backslash or slash, and
                    // appends "logs". For example, "NANDFlash\Zenvibex\X\X.exe" becomes
                    // "NANDFlash\Zenvibex\X\logs".
                    _logFileDirs[i] = services[i].Executable.Substring(0, services[i].Executable.LastIndexOfAny(new[] { '\\', '/' }) + 1) + "logs";
                }

                int index = services.Length;
                if (includeInstLog)
                    _logFileDirs[index++] = Path.Combine(@"NANDFlash/Zenvibex/NovaInstalacija/", "logs");
                _logFileDirs[index++] = @"NANDFlash/Zenvibex/servicestarter/logs";
                _logFileDirs[index++] = @"NANDFlash/Zenvibex/Landis/logs";
            }
            catch (Exception ex)
            {
                // If the services file cannot be read, services is null and the cache stays null.
                // The next call tries again.
                log.ErrorException("", ex);
            }

            return _logFileDirs;
        }

        /// <summary>
        /// Kills all processes running the given executable.
        /// </summary>
        /// <param name="executable"></param>
        /// <param name="log"></param>
        /// <returns>False if any of the processes could not be killed</returns>
        public static bool KillProcess(string executable, Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger log)
        {
            bool success = true;
            uint[] processIds = GetProcessIds(executable);
            // Having no matching process is not a failure, so success stays true.
            if (processIds.Length == 0)
                log.Info("No process to kill: " + executable);

            for (int i = 0; i < processIds.Length; i++)
            {
                // Every matching process is attempted, even after one fails. The result is false
                // if any kill failed.
                if (!ProcessEnumerator.KillProcess(processIds[i]))
                {
                    log.Error("Could not kill process " + executable);
                    success = false;
                }
                else
                {
                    Info(log, "Killed process " + executable);
                }
            }
            return success;
        }

        public static uint[] GetProcessIds(string executable)
        {
            // Matching ignores case and any folder part, whether it uses backslashes or slashes.
            // For example, "NANDFlash\Zenvibex\A\App.EXE" matches a process named "app.exe".
            string exeName = executable.ToLower();
            int index1 = exeName.LastIndexOf('\\');
            if (index1 > -1) exeName = exeName.Substring(index1 + 1);
            int index2 = exeName.LastIndexOf('/');
            if (index2 > -1) exeName = exeName.Substring(index2 + 1);

            List<uint> processIds = new List<uint>();

            List<ProcEntry> procs = new List<ProcEntry>();
            // If enumeration fails, an empty array is returned, the same as when nothing matches.
            if (ProcessEnumerator.Enumerate(ref procs))
            {
                foreach (ProcEntry proc in procs)
                {
                    if (proc.ExeName.ToLower() == exeName)
                        processIds.Add(proc.ID);
                }
            }

            return processIds.ToArray();
        }

        public static float AmpersToKWh(float ampers, float volts, bool hasThreePhases)
        {

            // Zero or negative inputs give 0 instead of a negative power.
            if (volts <= 0.0 || ampers <= 0.0)
                return (float)0.0;

            int phases = hasThreePhases ? 3 : 1;

            // The result is power in kW, despite the name. For example, 16 A × 230 V × 3 phases /
            // 1000 = 11.04.
            float kWh = ampers * volts * phases / 1000;   // W ==> kW

            return kWh;
        }

        public static float KWhToAmpers(float kWh, float volts, bool hasThreePhases)
        {

            // Zero or negative inputs give 0. The division by volts below therefore never sees
            // zero.
            if (volts <= 0.0 || kWh <= 0.0)
                return (float)0.0;

            int phases = hasThreePhases ? 3 : 1;

            // This is the inverse of AmpersToKWh. For example, 11.04 × 1000 / 3 / 230 = 16 A.
            float ampers = kWh * 1000 / phases / volts;     // W ==> kW

            return ampers;
        }

        /// <summary>
        /// Recursively deletes all files and directories under the path asked.
        /// </summary>
        /// <param name="path"></param>
        public static void DeleteRecursively(string path)
        {
            if (!Directory.Exists(path))
                return;

            string[] files = Directory.GetFiles(path);
            foreach (string filename in files)
            {
                FileInfo fileInfo = new FileInfo(filename);
                try
                {
                    // ReadOnly is cleared first because deleting a read-only file fails. A file
                    // that still cannot be deleted is skipped silently.
                    fileInfo.Attributes &= ~FileAttributes.ReadOnly;
                    fileInfo.Delete();
                }
                catch
                { }
            }

            string[] directories = Directory.GetDirectories(path);
            foreach (string directoryname in directories)
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(directoryname);
                // Unlike the file deletes, an exception from clearing a directory's attribute is
                // not caught and ends the whole call.
                directoryInfo.Attributes &= ~FileAttributes.ReadOnly;
                DeleteRecursively(directoryname);
            }

            try
            {
                // Fails silently if anything inside could not be removed, so the folder may
                // remain.
                Directory.Delete(path);
            }
            catch
            { }
        }

        public static bool IsOnePhaseMeter(ChStatSettings.ChSpotSettings settings)
        {
            // A meter counts as one-phase when either the second or the third current attribute is
            // empty. Both must be set for three-phase.
            return settings.Current2Attribute == String.Empty || settings.Current3Attribute == String.Empty;
        }

        /// <summary>
        /// Returns minimal 
        /// </summary>
        /// <returns>minimal charging current</returns>
        public static int GetMinChargingCurrent()
        {
            if (ChStatSettings.Current.IsChargingPowerThreePhase)
                return ChStatSettings.Current.MinChargingCurrentThreePhase;
            else
                return ChStatSettings.Current.MinChargingCurrentOnePhase;
        }

        public static string DateToString(DateTime? date)
        {
            if (date == null)
                return "N/A";

            // Gives a two-digit day and month, a four-digit year, and a 24-hour clock. The
            // separators are the literal dots and colon.
            string correctFormat = "dd.MM.yyyy HH:mm";
            string stringDate = string.Format("{0:" + correctFormat + "}", date.Value);

            return stringDate;
        }

        /// <summary>
        /// Replaces a corrupted database file with the original database file (if defined in the Installation Files).
        /// Corrupted udb file is renamed to a new extension. Now, the original database can be set.
        /// </summary>
        /// <param name="log"></param>
        /// <returns></returns>
        public static bool ReplaceDatabase(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger log)
        {
            try
            {
                // Logged at error level so the replacement always shows up in the log.
                Utils.Error(log, "Replacing with original database. Corrupted file will be saved as {0}", @"NANDFlash/Zenvibex/ChStat.corrupted.udb");
                // The previous corrupted copy is deleted first because File.Move fails if the
                // target exists.
                if (File.Exists(@"NANDFlash/Zenvibex/ChStat.corrupted.udb"))
                    File.Delete(@"NANDFlash/Zenvibex/ChStat.corrupted.udb");

                // The current file is moved away before the copy because File.Copy without
                // overwrite fails if ChStat.udb exists. With no current file, the copy simply
                // creates it.
                if (File.Exists(@"NANDFlash/Zenvibex/ChStat.udb"))
                    File.Move(@"NANDFlash/Zenvibex/ChStat.udb", @"NANDFlash/Zenvibex/ChStat.corrupted.udb");

                // The original database must exist. Otherwise the copy throws and the failure path
                // below runs.
                File.Copy(@"NANDFlash/Zenvibex/ChStat.original.udb", @"NANDFlash/Zenvibex/ChStat.udb");

                return true;
            }
            catch (Exception ex)
            {
                Utils.Error(log, "Could not replace a corrupted database. " + ex.ToString());
                
                // we try to replace the database during next boot
                StationState.Current.ShouldReplaceDatabase = true;
                StationState.Current.WriteToFile(log);

                Alerter.Instance.SendAlert(Alerter.AlertEnum.PrepareForRestart, "Could not replace a corrupted database", log);
                // Blocks the calling thread for two minutes between the prepare alert and the
                // restart request.
                Thread.Sleep(2 * 60 * 1000);  //wait 2 minutes to make sure service stop command could be transferred
                Alerter.Instance.SendAlert(Alerter.AlertEnum.RestartRequest, "Could not replace a corrupted database", log);
                return false;
            }
        }


        /// <summary>
        /// Reads the InstallationFiles XML file. If it is unreadable an empty list could be returned or an exception thrown.
        /// </summary>
        /// <returns>A SoftwareVersionFolder object</returns>
        public static InstFolder GetInstallationFilesData()
        {
            string path = Path.Combine(@"NANDFlash/Zenvibex/NovaInstalacija/", "InstallationFiles.xml");

            FileStream reader = null;
            InstFolder swVersion = null;
            try
            {
                XmlSerializer formatter = new XmlSerializer(typeof(InstFolder));

                reader = File.OpenRead(path);

                // Exceptions from opening or parsing are not caught and go to the caller. Only the
                // stream is closed.
                swVersion = formatter.Deserialize(reader) as InstFolder;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return swVersion;
        }


        public static ushort GetMaxChSpotCurrent()
        {
            // The custom limit can lower the socket current but never raise it above the factory
            // limit.
            return Math.Min(ChStatSettings.Current.CustomMaxCurrentForSocket,
                            ChStatSettings.Current.FactoryMaxCurrentForSocket);
        }

        /// <summary>
        /// Parses the UserAuthOnResponse.Error value into a valid enum.
        /// Non-existing or non-parsable value is converted into ErrorIsNull.
        /// </summary>
        /// <param name="log"></param>
        /// <param name="authResponse"></param>
        /// <returns> True if response value could be converted into UserAuthOnResponseErrorEnum</returns>
        public static UserAuthOnResponseErrorEnum GetUserAuthOnResponseErrorEnum(Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger log,
                                             HomeChargingStation.Common.MonitoringWS.UserAuthOnResponse authResponse)
        {
            // A null response keeps this initial value.
            UserAuthOnResponseErrorEnum error = UserAuthOnResponseErrorEnum.AuthResponseIsNull;

            if (authResponse == null)
                error = UserAuthOnResponseErrorEnum.AuthResponseIsNull;
            else if (authResponse.Error == null)
            {
                log.Error("Received null error code in UserAuthOnResponse");
                error = UserAuthOnResponseErrorEnum.ErrorIsNull;
            }
            else
            {
                try
                {
                    // Error is nullable. Its value is cast straight to the enum.
                    error=(UserAuthOnResponseErrorEnum) authResponse.Error.Value;
                }
                catch (Exception ex)
                {
                    log.ErrorException("Received unknown error code in UserAuthOnResponse: " + authResponse.Error, ex);
                    error = UserAuthOnResponseErrorEnum.UnknownErrorCode;
                }
            }

            return error;
        }


        /// <summary>
        /// Sets AutoDst in registry to indicate if we wish to have the daylight saving changes adjusted automatically 
        /// by the operating system.
        /// </summary>
        /// <returns>True if value has changed (we consider this as a requirement for a restart), otherwise False</returns>
        public static bool SetDaylightSavingsSetting(bool shouldAdjustAutomatically, Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger logger)
        {
            bool changed = false;
            int v = shouldAdjustAutomatically ? 1 : 0;
            try
            {
                // If the Clock key is missing, OpenSubKey returns null. GetValue then throws, the
                // exception is caught below, and false is returned.
                Microsoft.Win32.RegistryKey registryKey = null;
                registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Clock", true);
                // The stored value is compared as text because the registry may return it as an
                // integer or a string of a different type. A missing value counts as a change.
                var existing = registryKey.GetValue("AutoDst");
                // Writing only on a real change keeps the return value meaningful. The caller
                // treats true as a need to restart.
                if (existing == null || existing.ToString() != v.ToString())
                {
                    registryKey.SetValue("AutoDst", v);
                    Info(logger, "Success: Set automatic daylight saving time changes to " + v.ToString());
                    changed = true;
                }
                else
                    logger.Info("Automatic daylight saving time changes was already set to " + v.ToString());

                registryKey.Close();
            }
            catch (Exception ex)
            {
                Error(logger, "ERROR: Could not set AutoDst to {0} - {1}", v.ToString(), ex.ToString());
            }

            if (changed)
                logger.Warn("Restart will be required because we changed automatic daylight saving setting in registry.");

            return changed;
        }

        /// <summary>
        /// Writes a new ChargingSchedule into DB
        /// </summary>
        /// <param name="customMaxCurrentForSocket"></param>
        /// <param name="log"></param>
        public static void UpdateChargingSchedule(byte customMaxCurrentForSocket, Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger log)
        {
            try
            {
                // The minimum depends on whether charging power is configured as three-phase.
                int minCurrent = GetMinChargingCurrent();

                using (Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks.DbTaskUpdateChargingSchedule dbSchedule
                    = new Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks.DbTaskUpdateChargingSchedule(
                                          ChargingScheduleTypeEnum.UniversalDay,
                                          minCurrent,
                                          customMaxCurrentForSocket))
                {
                    HomeChargingStation.Common.Dal.DatabaseQueue.Instance.ExecuteAsync(dbSchedule, HomeChargingStation.Common.Dal.DbTaskPriority.Low);
                    // Waits synchronously even though the task is queued asynchronously. Completed
                    // false means the wait ended before the task finished.
                    dbSchedule.WaitForTaskToComplete();
                    if (!dbSchedule.Completed)
                    {
                        log.Error("DbTaskUpdateChargingSchedule timed out.");
                    }
                    else if (!dbSchedule.Result)
                    {
                        log.Warn("Could not UpdateChargingSchedule");
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorException("Could not UpdateChargingSchedule", ex);
            }
        }

        /// <summary>
        /// Returns NumberFormatInfo with given decimal separator. If decimalSeparator is null, it uses "," as decimal separator.
        /// </summary>
        /// <param name="decimalSeparator"></param>
        /// <returns></returns>
        public static NumberFormatInfo GetNumberFormatInfo(string decimalSeparator)
        {
            NumberFormatInfo nfi = new NumberFormatInfo();
            // When no separator is given, a comma is used. All other settings stay at the
            // NumberFormatInfo defaults.
            if (decimalSeparator != null)
                nfi.NumberDecimalSeparator = decimalSeparator;
            else
                nfi.NumberDecimalSeparator = ",";
            return nfi;
        }

        /// <summary>
        /// Converts ISO 8601 time string in UTC into DateTime in local (MEZ) timezone
        /// </summary>
        /// <param name="iso8601">UTC time in ISO 8601 format</param>
        /// <param name="log"></param>
        /// <returns></returns>
        public static DateTime? LocalTimeFromISO8601(string iso8601, Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger log)
        {
            try
            {
                // must be UTC since time is received from central system
                // possibly lacking Kind=Utc because of some other RFC 3339 representation
                DateTime utc = DateTime.Parse(iso8601, null, System.Globalization.DateTimeStyles.RoundtripKind);  //does not convert to Local Time

                DateTime local;
                // A Local result already went through the offset conversion in Parse, so it is
                // used as is.
                if (utc.Kind == DateTimeKind.Local)
                {
                    log.Warn("LocalTimeFromISO8601: {0} is a local time. Expected UTC.", utc.ToString());
                    local = utc;
                }
                else
                    local = TimeZoneRules.ToLocalTime(utc);

                log.Debug("LocalTimeFromISO8601: Parsed {0} to {1} local time", iso8601, local.ToString());
                return local;
            }
            catch
            {
                log.Error("Could not parse {0} into DateTime", iso8601 ?? "NULL");
                return null;
            }
        }

        /// <summary>
        /// Converts DateTime in local (MEZ) timezone into ISO 8601 time string in UTC  
        /// </summary>
        /// <param name="time"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        public static string LocalTimeToISO8601(DateTime? time, Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger log)
        {
            // Null gives an empty string, not "N/A" as in DateToString.
            if (time == null)
                return "";

            // Local and Unspecified values are converted to UTC by the station's time zone rules
            // first, so the "o" format always writes the value with Z.
            DateTime utc = time.Value.Kind == DateTimeKind.Utc ? time.Value : TimeZoneRules.ToUTC(time.Value);
            return utc.ToString("o");
        }
    }
}
