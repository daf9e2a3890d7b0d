/*
 * Reads an optical meter for one charging spot through an OpticalMeterReader and answers the
 * IMeterReadingManager queries from one shared array of read values. The constructor turns each
 * attribute string from the spot settings into four bytes and lays them out with the phase
 * currents first, then meter value, energy active and current power, plus the number of leading
 * entries that a short reading covers. ReadAndCache serves an index from that array while the
 * array is younger than five seconds and long enough, and reads the meter again otherwise. Meter
 * value and current power also keep their own last value, which their properties refresh after
 * thirty seconds.
 */
using System;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using static Zenvibex.ObraNia.HomeChargingStation.Common.BE.ChStatSettings;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System.Diagnostics;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading {
    public class OpticalMeterReadingManager : IMeterReadingManager {
        #region parts needed to realize IMeterReadingManager
        /// <summary>
        /// Passes on the reader's state, which ConfigureReading in the constructor sets once it has
        /// built the request messages.
        /// </summary>
        public bool IsInWorkingOrder { get { return _meter.IsInWorkingOrder; } }
        #region MeterValue
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        OpticalMeterReader _meter = null;
        /// <summary>
        /// Age after which LastMeterValue and LastCurrentPowerValue read the meter again instead of
        /// returning the stored value.
        /// </summary>
        TimeSpan _maxValueAge = new TimeSpan(0, 0, 30);
        /// <summary>
        /// These indices start with the one-phase layout [current1, meter value, energy active,
        /// current power]; for three phases the constructor shifts the last three by two, giving
        /// [current1, current2, current3, meter value, energy active, current power].
        /// </summary>
        int _current1Idx = 0;
        int _current2Idx = 1;
        int _current3Idx = 2;
        int _meterValueIdx = 1; //both modes: if one-phase, current2 and 3 are not read ...
        int _energyActiveIdx = 2; //... and any subsequent indices must be advanced
        int _currentPowerIdx = 3;
        /// <summary>
        /// Number of leading attributes a short reading fetches: 2 (current1 and meter value) on
        /// one phase, 4 (the three currents and meter value) on three phases.
        /// </summary>
        int _shortReadingLength = 2;

        /// <summary>
        /// Holds the values of the latest read. It is null after a failed read, and after a short
        /// read it is only as long as the short layout.
        /// </summary>
        float?[] _cachedValues;
        Stopwatch _cacheWatch = new Stopwatch();
        /// <summary>
        /// Cached values younger than this are returned without reading the meter again.
        /// </summary>
        static readonly TimeSpan _minimumTimeBetweenReadings = new TimeSpan(0, 0, 0, 5);
        object _lockCache = new object();

        public OpticalMeterReadingManager(ChSpotSettings settings, IModbus modbus) {
            _meter = new OpticalMeterReader(settings, modbus);

            IsOnePhaseMeter = Utils.IsOnePhaseMeter(settings);
            int numberOfReadingAddresses = IsOnePhaseMeter ? 4 : 6;
            OpticalMeterReader.ReadingAttribute[] readings = new OpticalMeterReader.ReadingAttribute[numberOfReadingAddresses];

            // Current1 always sits at index 0. On one phase the array has only four entries, so no
            // slots exist for current2 and current3.
            readings[_current1Idx] = GetReadingAttribute(settings.Current1Attribute);
            if (IsOnePhaseMeter)
                _log.Info("Socket " + settings.SocketCode + " is configured as One-Phase Socket");
            else {
                _log.Info("Socket " + settings.SocketCode + " is configured as Three-Phase Socket");
                readings[_current2Idx] = GetReadingAttribute(settings.Current2Attribute);
                readings[_current3Idx] = GetReadingAttribute(settings.Current3Attribute);
                // Three phases: the remaining attributes move behind the two extra current slots,
                // so the meter value goes from index 1 to index 3.
                _meterValueIdx += 2;
                _energyActiveIdx += 2;
                _currentPowerIdx += 2;
                _shortReadingLength += 2;
            }
            readings[_meterValueIdx] = GetReadingAttribute(settings.MeterValueAttribute);
            readings[_energyActiveIdx] = GetReadingAttribute(settings.EnergyActiveAttribute);
            readings[_currentPowerIdx] = GetReadingAttribute(settings.CurrentPowerAttribute);

            // Builds the full request and the short request in the reader; the short request
            // covers the first _shortReadingLength attributes.
            _meter.ConfigureReading(readings, _shortReadingLength);
            // Year 1 marks that nothing has been read yet.
            LastMeterValueTimestamp = new DateTime(1, 1, 1);
            LastCurrentPowerValueTimestamp = new DateTime(1, 1, 1);
        }

        public bool IsOnePhaseMeter { get; private set; }
        /// <summary>
        /// Parses an attribute string into four bytes. The part after the last '-' is split at '.'
        /// or ':' and each field is converted, so "5-0:2.4.1" gives {0, 2, 4, 1} and "3.7" gives
        /// {3, 7, 0, 0}. If there are more than four fields, or any field is not a number from 0 to
        /// 255, all four bytes stay zero and the problem is only logged.
        /// </summary>
        public OpticalMeterReader.ReadingAttribute GetReadingAttribute(string attribute) {
            //check for prepended "Device-Clss-ID-"
            int idx = attribute.LastIndexOf('-');
            string suffix = attribute;
            if (idx > -1) {
                // A trailing '-' leaves an empty suffix; converting it fails below, so the result
                // is all zeros.
                if (idx + 1 < attribute.Length)
                    suffix = attribute.Substring(idx + 1);
                else
                    suffix = ""; //"-" is last character of attribute ...
            }

            //split OBIS. There are various different seperators that have been used.
            OpticalMeterReader.ReadingAttribute retVal = new OpticalMeterReader.ReadingAttribute();
            retVal.Numbers = new byte[4];
            string[] splitted = suffix.Split(new char[] { '.', ':' });
            if (splitted.Length > 4) {
                _log.Error("Attribute " + attribute + " has too many fields after '-' (number of fields: " + splitted.Length + ")");
            }
            else {
                if (splitted.Length < 4)
                    _log.Warn("Attribute " + attribute + " could have missing fields after '-' (number of fields: " + splitted.Length + ")");
                bool success = true;
                for (int i = 0; i < splitted.Length; i++) {
                    byte u = 0;
                    try {
                        u = Convert.ToByte(splitted[i]);
                    }
                    catch (Exception ex) {
                        _log.ErrorException("Tried to convert '" + splitted[i] + "' to byte", ex);
                        success = false;
                        break;
                    }
                    retVal.Numbers[i] = u;
                }
                // If any field fails, the fields already converted are thrown away, so a partially
                // parsed attribute is never returned.
                if (!success)
                    retVal.Numbers = new byte[4];
            }
            return retVal;
        }
        /// <summary>
        /// Provides the reader-version after the configuration pahse (must be called after beginning of read-loop, not before)
        /// </summary>
        /// <returns></returns>
        public string GetReaderVersion() {
            return _meter.GetReaderVersion();
        }
        /// <summary>
        /// Reads all Values (MeterValue, CurrentPower, Current) and caches them for low latency access
        /// </summary>
        /// <returns>status-information if reading was successful</returns>
        public bool ReadValuesIntoCache() {
            // Always does a full read with up to three tries. The watch is zeroed first and
            // started only on success, so after a failure the cache is null or empty and the next
            // ReadAndCache call reads again.
            lock (_lockCache) {
                _cacheWatch.Stop();
                _cacheWatch.Reset();
                _cachedValues = _meter.TryReadingValues(3, false);
                if (_cachedValues != null && _cachedValues.Length > 0) {
                    _cacheWatch.Start();
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Returns the value at valueIdx from the cache when the cache is younger than five seconds
        /// and long enough. Otherwise it reads with up to three tries, using a short read when the
        /// index lies inside the short layout, and replaces the cache with the result. Example on
        /// three phases: meter value (index 3) triggers a short read of four values; a request for
        /// current power (index 5) within five seconds then finds the cache too short and does a
        /// full read.
        /// </summary>
        void ReadAndCache(int valueIdx, out float? result, out bool usedCachedValue) {
            lock (_lockCache) {
                result = null;
                if (_cacheWatch.Elapsed < _minimumTimeBetweenReadings
                    && _cachedValues != null && _cachedValues.Length > valueIdx) {
                    result = _cachedValues[valueIdx];
                    usedCachedValue = true;
                }
                else {
                    bool useShortReading = false;
                    if (valueIdx < _shortReadingLength)
                        useShortReading = true;
                    _cachedValues = _meter.TryReadingValues(3, useShortReading);
                    // The age restarts even after a failed read; a null cache still fails the
                    // length check, so the next call reads again.
                    _cacheWatch.Reset();
                    _cacheWatch.Start();
                    if (_cachedValues != null && _cachedValues.Length > valueIdx)
                        result = _cachedValues[valueIdx];
                    usedCachedValue = false;
                }
            }
        }


        #region Current
        /// <summary>
        /// When forceNewRead is set, this does a short read that bypasses the cache and leaves it
        /// unchanged. Otherwise it returns only current1 from the cache, with no own-usage
        /// deduction, even on three phases.
        /// </summary>
        public float? ReadCurrent(TaskPriority priority, bool forceNewRead, float? ownUsage, int? ownUsagePhase) {
            if (forceNewRead) {
                float?[] vals = _meter.TryReadingValues(3, true);
                // On three phases current3 is the last of the currents, so its presence means all
                // three phase values are in the array.
                int testIdx = _current1Idx;
                if (!IsOnePhaseMeter)
                    testIdx = _current3Idx;
                if (vals != null && vals.Length > testIdx) {
                    float? retval;
                    if (IsOnePhaseMeter) {
                        retval = vals[_current1Idx];
                        // One phase: own usage is subtracted from the reading and the result is
                        // clamped at zero. A reading of 10 with own usage 2 gives 8; with own
                        // usage 12 it gives 0.
                        if (ownUsage.HasValue && retval.HasValue) {
                            if (ownUsage <= retval
                                && ownUsage.HasValue && retval.HasValue)
                                retval = retval - ownUsage;
                            else retval = 0;
                        }
                        return retval;
                    }
                    else {
                        // Three phases: own usage is subtracted, with a floor of zero, only from
                        // the phase named by ownUsagePhase (1, 2 or 3). Any other phase number is
                        // logged and nothing is subtracted.
                        if (ownUsage.HasValue && ownUsagePhase.HasValue) {
                            int i = _current1Idx;
                            if (ownUsagePhase == 2 && ownUsagePhase.HasValue)
                                i = _current2Idx;
                            else
                                if (ownUsagePhase == 3 && ownUsagePhase.HasValue)
                                    i = _current3Idx;
                            if (ownUsagePhase < 1 || ownUsagePhase > 3) {
                                _log.Error("OwnUsagePhase must be 1, 2, or 3 (currently: " + ownUsagePhase.Value + ")");
                            }
                            else {
                                if (vals[i].HasValue) {
                                    if (vals[i] >= ownUsage.Value)
                                        vals[i] = vals[i] - ownUsage.Value;
                                    else
                                        vals[i] = 0;
                                }
                            }
                        }
                        // Missing phases count as -1 so they never win the maximum. If the maximum
                        // is below zero the result is null. Example: [6, null, 9] with 2
                        // subtracted from phase 3 gives max(6, -1, 7) = 7.
                        float a = vals[_current1Idx].HasValue ? (float)vals[_current1Idx] : -1;
                        float b = vals[_current2Idx].HasValue ? (float)vals[_current2Idx] : -1;
                        float c = vals[_current3Idx].HasValue ? (float)vals[_current3Idx] : -1;
                        float? value = a;
                        if (b > value) value = b;
                        if (c > value) value = c;
                        if (value < 0) return null;
                        else return value;
                    }
                }
                return null;
            }
            else {
                float? read;
                ReadAndCache(_current1Idx, out read, out bool cached);
                return read;
            }
        }
        /// <summary>
        /// Finds the largest current in data after own usage is subtracted, and counts the phases
        /// that carry current. With no successful reading the result is 0, and with all-NaN data it
        /// is NaN; in both cases the phase count is null. The own-usage entry is changed in the
        /// caller's array, and data needs at least ownUsagePhase entries.
        /// </summary>
        public float ParseCurrent(float[] data, ModbusReadingHealth health, float ownUsage, int ownUsagePhase, out int? carPhasesUsage) {
            float retval = 0;
            carPhasesUsage = null;
            if (health.AtLeastOneSuccessfulReading) {
                bool isNaN = true;
                for (int i = 0; i < data.Length; i++) {
                    if (!float.IsNaN(data[i])) isNaN = false;
                }
                if(isNaN) { 
                // well, this is no reading at all
                    retval = float.NaN;
                }
                else {
                    // If ownUsagePhase is outside 1 to 3, no own usage is subtracted.
                    int ownUsagePhaseIndex = ownUsagePhase - 1; // phases are 1,2,3 not 0,1,2
                    if (ownUsagePhase < 1 || ownUsagePhase > 3) {
                    }
                    else {
                        if (data[ownUsagePhaseIndex] >= ownUsage) data[ownUsagePhaseIndex] = data[ownUsagePhaseIndex] - ownUsage;
                        else data[ownUsagePhaseIndex] = 0;
                    }
                    // The maximum starts at 0, so negative or NaN entries never become the result,
                    // and only entries above 0 count as used phases.
                    float currentsMax = 0;
                    for (int i = 0; i < data.Length; i++) {
                        if (data[i] > currentsMax) currentsMax = data[i];
                        if (data[i] > 0) {
                            if (carPhasesUsage == null) carPhasesUsage = 1;
                            else carPhasesUsage = carPhasesUsage + 1;
                        }
                    }
                    // One or two active phases are reported as one; three stay three. Example:
                    // [10, 0.5, 9] with own usage 1 on phase 2 becomes [10, 0, 9], which gives 10
                    // with one phase.
                    if(carPhasesUsage < 3) carPhasesUsage = 1;
                    if (currentsMax < 0) retval = 0;// Current should not be negative, but may return negative values due to
                                                    // unbalanced summation of currents and vehicle own usage
                    else retval = currentsMax;  // return max of all three currents
                }
            }
            if(retval == 0 || float.IsNaN(retval)) carPhasesUsage = null; // if current is 0, we don't know how many phases were used
            return retval;
        }

        #endregion Current

        #region MeterValue
        /// <summary>
        /// Reads through the cache, then records the result, the current time and a restarted age
        /// watch even when the read gave null, so a failed read also counts as fresh for thirty
        /// seconds.
        /// </summary>
        public float? ReadMeterValue(TaskPriority priority) {
            float? read = null;
            ReadAndCache(_meterValueIdx, out read, out bool cached);
            _lastMeterValue = read;
            _lastMeterValueWatch.Reset();
            _lastMeterValueWatch.Start();
            LastMeterValueTimestamp = DateTime.Now;
            // Keeps the highest value seen so far: readings of 100, then null, then 90 leave 100.
            if (read.HasValue && read.Value > _lastNonNullMeterValue) _lastNonNullMeterValue = read.Value;
            return read;
        }

        public DateTime LastMeterValueTimestamp { get; private set; }

        Stopwatch _lastMeterValueWatch = new Stopwatch();
        float? _lastMeterValue = null;
        float _lastNonNullMeterValue = 0;
        public float? LastMeterValue {
            get {
                // Reads when nothing has been read yet or the stored value is older than thirty
                // seconds, so this getter can wait on the meter and on the cache lock.
                if (!_lastMeterValueWatch.IsRunning || _lastMeterValueWatch.Elapsed > _maxValueAge) {
                    ReadMeterValue(TaskPriority.Low);
                }
                return _lastMeterValue;
            }
        }
        public float LastNonNullMeterValue {
            get {
                // Stays 0 until a positive reading arrives and is never lowered.
                return _lastNonNullMeterValue;
            }
        }

        #endregion MeterValue

        #region EnergyActive
        public float? ReadEnergyActive(TaskPriority priority) {
            // The value comes from the LoadProfileWorker, not from the meter, so LoadProfileWorker
            // must be assigned first.
            return this.LoadProfileWorker.EnergyActive;
        }
        public DateTime? EnergyActiveTimestamp {
            get {
                return this.LoadProfileWorker.EnergyActiveTimestamp;
            }
        }
        object _readEnergyActiveLock = new object();
        #endregion EnergyActive


        #region CurrentPower
        public float? ReadCurrentPower(TaskPriority priority) {
            float? read = null;
            ReadAndCache(_currentPowerIdx, out read, out bool cached);
            _lastCurrentPowerValue = read;
            _lastCurrentPowerWatch.Reset();
            _lastCurrentPowerWatch.Start();
            LastCurrentPowerValueTimestamp = DateTime.Now;
            // Returns the reading divided by 1000, so 2300 gives 2.3, while _lastCurrentPowerValue
            // and LastCurrentPowerValue keep the undivided 2300.
            return read == null ? null : (float?)((float)read / 1000);
        }

        public DateTime LastCurrentPowerValueTimestamp { get; private set; }

        float? _lastCurrentPowerValue = null;
        Stopwatch _lastCurrentPowerWatch = new Stopwatch();
        public float? LastCurrentPowerValue {
            get {
                // Uses the same thirty-second refresh as LastMeterValue, and returns the undivided
                // reading.
                if (!_lastCurrentPowerWatch.IsRunning || _lastCurrentPowerWatch.Elapsed > _maxValueAge) {
                    ReadCurrentPower(TaskPriority.Low);
                }
                return _lastCurrentPowerValue;
            }
        }
        #endregion CurrentPower
        #endregion Others

        #endregion parts needed to realize IMeterReadingManager
        /// <summary>
        /// Must be set before ReadEnergyActive or EnergyActiveTimestamp is used, because both read
        /// from it directly.
        /// </summary>
        public LoadProfileWorker LoadProfileWorker { get; set; }
    }
}
