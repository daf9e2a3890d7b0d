/*
 * Keeps one station-wide state object that survives restarts by serializing it as XML to a file on
 * flash storage. Current loads it on first access and falls back to defaults when the file cannot
 * be read or parsed. Mutating methods change the in-memory lists, then rewrite the whole file
 * through WriteToFile. The saved content is the public read/write properties, including the
 * per-socket charging list and pending reservations. One static lock object guards loading,
 * writing and charging mode changes, and because C# locks are re-entrant, a method already holding
 * it can call WriteToFile without deadlocking.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

using MonitoringWS = Zenvibex.ObraNia.HomeChargingStation.Common.MonitoringWS;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class StationState
    {
        /// <summary>
        /// In this class we're going to save most important charging station state parameters.
        /// It's important, that after reboot station will continue it's normal function. 
        /// </summary>

        private static object _lockCurrent = new object();
        /// <summary>
        /// The instance handed out by Current; it is null until the first access and is assigned
        /// nowhere else in this class.
        /// </summary>
        private static StationState _current = null;

        /// <summary>
        /// Starts as MaxPower from the constructor; it is read without taking the lock.
        /// </summary>
        private ChargingModeEnum _chargingMode;
        private bool _temporarilyIncreaseLogs;
        /// <summary>
        /// Backs EndOfTemporarilyIncreasedLogs; nothing in this class compares it with the clock,
        /// so switching TemporarilyIncreaseLogs back off is left to callers.
        /// </summary>
        private DateTime _endOfTemporarilyIncrisedLogs;
        private byte _numberOfRecentRestarts;
        private LoadProfileData _loadProfileData;
        private SwInstallationSection _swInstallation;
        private bool _shouldReplaceDatabase;
        private DateTime? _lastTimeAdjustment;
        private bool _isDayLigthSavingsTime;
        private WifiConnectionSettings _wifiConnection;
        private Ocpp15Settings _ocpp15settings;
        private List<CurrentChargingData> _currentChargingData;
        private List<MonitoringWS.Reservation> _reservations;

        /// <summary>
        /// Temporarily increases logging levels. Some customers requested 'Debug' level
        /// at least for a day when installation was made.
        /// When this property is set to 'true', function "GetLogLevel" will return 'Debug' level.
        /// This property should be changed after 'EndOfTemporarilyIncreasedLogs'.
        /// </summary>
        public bool TemporarilyIncreaseLogs
        {
            get { return _temporarilyIncreaseLogs; }
            set { _temporarilyIncreaseLogs = value; }
        }

        public DateTime EndOfTemporarilyIncreasedLogs
        {
            get { return _endOfTemporarilyIncrisedLogs; }
            set { _endOfTemporarilyIncrisedLogs = value; }
        }

        /// <summary>
        /// Returns Debug while the temporary flag is set and the configured level from
        /// ChStatSettings otherwise; as a method, it is not part of the saved XML.
        /// </summary>
        public ZenvibexLogger.LevelEnum GetLogLevel()
        {
            if (TemporarilyIncreaseLogs)
                return ZenvibexLogger.LevelEnum.Debug;
            else
                return ChStatSettings.Current.LoggingLevel;
        }

        /// <summary>
        /// How many times the application has restarted recently.
        /// </summary>
        public byte NumberOfRecentRestarts
        {
            get { return _numberOfRecentRestarts; }
            set { _numberOfRecentRestarts = value; }
        }

        public LoadProfileData LoadProfileData
        {
            get { return _loadProfileData; }
            set { _loadProfileData = value; }
        }

        public SwInstallationSection SwInstallation
        {
            get { return _swInstallation; }
            set { _swInstallation = value; }
        }

        public bool ShouldReplaceDatabase
        {
            get { return _shouldReplaceDatabase; }
            set { _shouldReplaceDatabase = value; }
        }

        /// <summary>
        /// Date + time when last time adjustment happened, station never made any adjustments if this value is Null.
        /// </summary>
        public DateTime? LastTimeAdjustment
        {
            get { return _lastTimeAdjustment; }
            set { _lastTimeAdjustment = value; }
        }

        /// <summary>
        /// Daylight saving time status. This will tell us, if daylight saving time adjustment was made.
        /// </summary>
        public bool IsDaylightSavingsTime
        {
            get { return _isDayLigthSavingsTime; }
            set { _isDayLigthSavingsTime = value; }
        }

        public WifiConnectionSettings WifiConnection
        {
            get { return _wifiConnection; }
            set { _wifiConnection = value; }
        }

        public Ocpp15Settings Ocpp15Settings
        {
            get { return _ocpp15settings; }
            set { _ocpp15settings = value; }
        }

        /// <summary>
        /// In this variable, we keep track of each charging process on each socket. When charging
        /// stops, the entry is removed. If at any time there is an item in this list, the socket
        /// it represents is charging.
        /// </summary>
        public List<CurrentChargingData> CurrentChargingData
        {
            get { return _currentChargingData; }
            set { _currentChargingData = value; }
        }

        /// <summary>
        /// Recently received reservations, that were not yet uploaded to the database.
        /// </summary>
        public List<MonitoringWS.Reservation> Reservations
        {
            get { return _reservations; }
            set { _reservations = value; }
        }

        /// <summary>
        /// The setter changes only memory; use SetAndSavePowerManagementType when the new mode must
        /// also reach the file.
        /// </summary>
        public ChargingModeEnum ChargingMode
        {
            get
            {
                return _chargingMode;
            }

            set
            {
                lock (_lockCurrent)
                {
                    _chargingMode = value;
                }
            }
        }

        /// <summary>
        /// Writes only when the mode actually changes; passing MaxPower while already in MaxPower
        /// neither updates the field nor touches the file.
        /// </summary>
        public void SetAndSavePowerManagementType(ChargingModeEnum newChargingMode, ZenvibexLogger log)
        {
            if (_chargingMode != newChargingMode)
            {
                lock (_lockCurrent)
                {
                    _chargingMode = newChargingMode;
                    WriteToFile(log);
                }
            }
        }

        /// <summary>
        /// Defaults for a station with no readable state file: no recent restarts, no software
        /// download, empty charging and reservation lists, Wi-Fi on, normal logging, MaxPower mode
        /// and no time adjustment yet.
        /// </summary>
        private StationState()
        {
            NumberOfRecentRestarts = 0;
            LoadProfileData = new LoadProfileData();
            SwInstallation = new SwInstallationSection();
            SwInstallation.NewVersion = "";
            SwInstallation.Status = SwInstallationStatusEnum.NotDownloading;
            ShouldReplaceDatabase = false;
            CurrentChargingData = new List<CurrentChargingData>();
            Reservations = new List<MonitoringWS.Reservation>();
            WifiConnection = new WifiConnectionSettings();
            WifiConnection.IsWifiOn = true;
            TemporarilyIncreaseLogs = false;
            Ocpp15Settings = new Ocpp15Settings();
            _chargingMode = ChargingModeEnum.MaxPower;
            LastTimeAdjustment = null;
        }

        /// <summary>
        /// Lazy double-checked load; only the first caller that finds _current null reads the file,
        /// and later calls return the same object.
        /// </summary>
        public static StationState Current
        {
            get
            {
                if (_current == null)
                {
                    lock (_lockCurrent)
                        if (_current == null)
                            _current = GetStationState();
                }
                return _current;
            }
        }

        /// <summary>
        /// Any exception, such as a missing file or malformed XML, is swallowed and replaced by a
        /// fresh default state, so a bad file silently resets everything; the stream is closed on
        /// both paths.
        /// </summary>
        private static StationState GetStationState()
        {
            lock (_lockCurrent)
            {
                FileStream stream = null;
                StationState value = null;
                try
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(StationState));
                    stream = File.OpenRead("NANDFlash/Zenvibex/CurrentState.xml");
                    value = xmlSerializer.Deserialize(stream) as StationState;
                }
                catch
                {
                    value = new StationState();
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }

                return value;
            }
        }

        /// <summary>
        /// This function writes CurrentChargingData to the file
        /// </summary>
        public void SetCurrentChargingForSocket(string socketCode, int userId, bool isTemporaryUserId,
            int chargingId, bool isTemporaryChargingId, int userIdentificationId, float startMeterValue, string cultureId, string cardSerial,
            ZenvibexLogger log)
        {
            log.Debug("SetCurrentChargingForSocket(socketCode={0}, userId={1}, isTemporaryUserId={2}, chargingId={3}, isTemporaryChargingId={4}, userIdentificationId={5}, startMeterValue={6}",
                socketCode, userId, isTemporaryUserId, chargingId, isTemporaryChargingId, userIdentificationId, startMeterValue);
            try
            {
                // A complete new entry is built so that an existing entry for the same socket is
                // replaced wholesale rather than merged; LastChargingTimeLocal takes local time,
                // not UTC.
                CurrentChargingData newDataItem = new CurrentChargingData();
                newDataItem.SocketCode = socketCode;
                newDataItem.UserId = userId;
                newDataItem.IsTemporaryUserId = isTemporaryUserId;
                newDataItem.ChargingId = chargingId;
                newDataItem.IsTemporaryChargingId = isTemporaryChargingId;
                newDataItem.UserIdentificationId = userIdentificationId;
                newDataItem.LastChargingTimeLocal = DateTime.Now;
                newDataItem.CultureId = cultureId;
                newDataItem.CardSerial = cardSerial;
                newDataItem.StartMeterValue = startMeterValue;

                //search for socket, and if matching socket is found, replace charging id
                bool matchingSocketFound = false;
                // Socket code is the key: only the first matching entry is replaced, so while
                // entries are added only here, the list holds at most one entry per socket.
                for (int i = 0; i < CurrentChargingData.Count; i++)
                {
                    if (this.CurrentChargingData[i].SocketCode == socketCode)
                    {
                        this.CurrentChargingData[i] = newDataItem;
                        matchingSocketFound = true;
                        break;
                    }
                }

                // A replacement is logged as a warning but is still written to the file like a new
                // entry.
                if (matchingSocketFound)
                    log.Warn("CurrentChargingData for charging id {0} already exists", chargingId);
                else
                    this.CurrentChargingData.Add(newDataItem);

                //write new current chargign data to the file.
                WriteToFile(log);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers get no signal that the entry may
                // not have been stored.
                log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// Refreshes LastChargingTimeLocal on the first entry with this charging id and rewrites
        /// the file only when such an entry exists; an unknown id is logged as an error.
        /// </summary>
        public void UpdateCurrentChargingTime(int chargingId, ZenvibexLogger log)
        {
            try
            {
                bool wasFound = false;
                for (int i = 0; i < this.CurrentChargingData.Count; i++)
                {
                    if (this.CurrentChargingData[i].ChargingId == chargingId)
                    {
                        this.CurrentChargingData[i].LastChargingTimeLocal = DateTime.Now;
                        wasFound = true;
                        break;
                    }
                }

                if (!wasFound)
                    log.Error("Couldn't find charging id {0} in StationSatet.CurrentChargingData", chargingId);
                else
                    WriteToFile(log);
            }
            catch (Exception ex)
            {
                log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// Looks up the first entry for the socket code and passes its list position to the index
        /// overload; an unknown code does nothing and logs nothing.
        /// </summary>
        public void RemoveCurrentChargingData(string socketCode, ZenvibexLogger log)
        {
            for (int i = 0; i < this.CurrentChargingData.Count; i++)
            {
                if (this.CurrentChargingData[i].SocketCode == socketCode)
                {
                    RemoveCurrentChargingData(i, log);
                    return;
                }
            }
        }
        /// <summary>
        /// The parameter is a position in CurrentChargingData, not a socket number: with two
        /// entries, 1 removes the second and 2 is ignored, while a negative value makes RemoveAt
        /// throw, which is caught and logged. The file is rewritten only after a removal.
        /// </summary>
        public void RemoveCurrentChargingData(int socket, ZenvibexLogger log)
        {
            log.Debug("RemoveCurrentChargingData on socket #{0}", socket);
            try
            {
                if (this.CurrentChargingData.Count > socket)
                {
                    this.CurrentChargingData.RemoveAt(socket);
                    WriteToFile(log);
                }
            }
            catch (Exception ex)
            {
                log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// Serializes the whole object on every call, replacing the file's previous contents; the
        /// stream is closed whether or not serialization succeeds.
        /// </summary>
        public void WriteToFile(ZenvibexLogger log)
        {
            lock (_lockCurrent)
            {
                StreamWriter stream = null;
                try
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(StationState));
                    stream = File.CreateText("NANDFlash/Zenvibex/CurrentState.xml");
                    xmlSerializer.Serialize(stream, this);
                    stream.Flush();
                }
                catch (Exception ex)
                {
                    // With a null logger, a write failure passes without any trace.
                    if (log != null)
                        log.ErrorException("", ex);
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }
            }
        }
    }
}
