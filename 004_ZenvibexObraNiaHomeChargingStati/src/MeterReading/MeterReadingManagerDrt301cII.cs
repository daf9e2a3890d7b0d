/*
 * Wraps a MeterReaderDrt301cII and turns its raw register reads into phase current, meter value
 * and current power for the charging station. Every read goes through `_meter.TryReadingValues(3,
 * ...)` with a task type. Each success or failure restarts one of two shared stopwatches, and
 * those stopwatches back `LastSucessfulMeterRead` and `LastFailedMeterRead`. The meter value and
 * current power are cached and re-read on property access once they are older than `_maxValueAge`
 * (30 s). Energy values come straight from `LoadProfileWorker`, which must be assigned before
 * those members are used.
 */
using System;
using System.Diagnostics;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.BL;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;


namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading
{
    public class MeterReadingManagerDrt301cII : IMeterReadingManager
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Created in the constructor and never replaced, so `IsInWorkingOrder` and every read
        /// depend on it.
        /// </summary>
        private MeterReaderDrt301cII _meter = null;
        /// <summary>
        /// Divisor applied to the raw meter value in `ReadMeterValue`, taken from
        /// `Drt301MeterValueCorrection` in the settings.
        /// </summary>
        private int _meterValueCorrection;

        /// <summary>
        /// Maximum age of a cached meter or power value before the `LastMeterValue` and
        /// `LastCurrentPowerValue` getters trigger a fresh read.
        /// </summary>
        private TimeSpan _maxValueAge = new TimeSpan(0, 0, 30);
        /// <summary>
        /// Restarted on each successful read and never stopped, so while running its Elapsed is the
        /// time since the latest success.
        /// </summary>
        private Stopwatch _lastSuccessfulMeterRead = new Stopwatch();
        private Stopwatch _lastFailedMeterRead = new Stopwatch();

        
        /// <summary>
        /// Not running until the first `ReadMeterValue`; the `LastMeterValue` getter treats a
        /// stopped watch as "no cached value yet".
        /// </summary>
        private Stopwatch _lastMeterValueWatch = new Stopwatch();
        private float? _lastMeterValue = null;
        /// <summary>
        /// Holds the largest corrected meter value seen so far, not the most recent one; it starts
        /// at 0.
        /// </summary>
        private float _lastNonNullMeterValue = 0;
        

        public bool IsInWorkingOrder { get { return _meter.IsInWorkingOrder; } }
        
        /// <summary>
        /// Must be set before `EnergyActiveTimestamp` or `ReadEnergyActive` is used, because both
        /// read through it.
        /// </summary>
        public LoadProfileWorker LoadProfileWorker { get; set; }


        public MeterReadingManagerDrt301cII(ChStatSettings.ChSpotSettings settings, IModbus modbus)
        {
            _meter = new MeterReaderDrt301cII(settings, modbus);
            _meterValueCorrection = settings.Drt301MeterValueCorrection;

            // DateTime(1,1,1) marks that no read has yet set these timestamps.
            LastMeterValueTimestamp = new DateTime(1, 1, 1);
            LastCurrentPowerValueTimestamp = new DateTime(1, 1, 1);
        }

        /// <summary>
        /// Reads all three phase currents, optionally subtracts the station's own usage from one
        /// phase, and returns the highest phase current. Example: values [5, 12, null], ownUsage 2
        /// on phase 2 gives [5, 10, null], then p0..p2 = 5, 10, -1 and the result is 10.
        /// </summary>
        public float? ReadCurrent(TaskPriority priority, bool forceNewRead, float? ownUsage, int? ownUsagePhase)
        {
            float?[] values = _meter.TryReadingValues(3, MeterReadTaskType.ReadCurrentThreePhases);

            // Anything other than exactly three values counts as a failed read.
            if (values != null && values.Length == 3)
            {
                if (ownUsage != null && ownUsagePhase != null)
                    if (ownUsagePhase < 1 || ownUsagePhase > 3)
                    {
                        // A phase outside 1..3 is only logged, and the maximum is still taken over
                        // the unadjusted values.
                        _log.Error("OwnUsagePhase must be 1, 2, or 3 (currently: " + ownUsagePhase.Value + ")");
                    }
                    else
                    {
                        int phase = ownUsagePhase.Value - 1;

                        // The subtraction clamps at 0 so own usage never produces a negative phase
                        // current.
                        if (values[phase] != null)
                            if (values[phase] >= ownUsage)
                                values[phase] = values[phase].Value - ownUsage.Value;
                            else
                                values[phase] = 0;
                    }
                // A missing phase becomes -1 so it can never win the maximum. If all three are
                // missing the maximum stays -1 and null is returned below.
                float p0 = values[0] != null ? (float)values[0] : -1;
                float p1 = values[1] != null ? (float)values[1] : -1;
                float p2 = values[2] != null ? (float)values[2] : -1;

                float? maxCurrent = p0;
                if (p1 > maxCurrent) maxCurrent = p1;
                if (p2 > maxCurrent) maxCurrent = p2;

                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();
                return maxCurrent < 0 ? null : maxCurrent;
            }
            else
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
                return null;
            }
        }

        /// <summary>
        /// Parses an already-read current array and changes the caller's `data` array in place. It
        /// returns the highest phase current after subtracting own usage. `carPhasesUsage` is 3
        /// only when all three phases carry current, otherwise 1, and null when the result is 0.
        /// Example: [0, 8, 7.5] with ownUsage 0.5 on phase 3 gives [0, 8, 7], so the result is 8
        /// and 2 active phases collapse to 1.
        /// </summary>
        public float ParseCurrent(float[] data, ModbusReadingHealth health, float ownUsage, int ownUsagePhase, out int? carPhasesUsage)
        {
            float readCurrentValue = 0;
            carPhasesUsage = null;

            // Without any successful reading the result stays 0 and `carPhasesUsage` stays null.
            if (health.AtLeastOneSuccessfulReading)
            {
                int phase = (ownUsagePhase - 1);

                if (ownUsagePhase < 1 || ownUsagePhase > 3)
                {
                    _log.Error("OwnUsagePhase must be 1, 2, or 3 (currently: " + ownUsagePhase + ")");
                }
                else
                {
                    if (data[phase] >= ownUsage)
                        data[phase] = data[phase] - ownUsage;
                    else
                        data[phase] = 0;
                }

                float physicalCurrent = 0;
                carPhasesUsage = 0;
                for(int i = 0; i < data.Length; i++)
                {
                    if (data[i] > physicalCurrent) physicalCurrent = data[i];
                    if (data[i] > 0) carPhasesUsage = carPhasesUsage + 1;
                }
                if (carPhasesUsage < 3) carPhasesUsage = 1;
                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();
                readCurrentValue = physicalCurrent < 0 ? 0 : physicalCurrent;
            }

            // Success and failure stamps are independent here, so one partially failed reading can
            // restart both stopwatches.
            if (health.Errors > 0)
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
            }

            if (readCurrentValue == 0) carPhasesUsage = null;

            return readCurrentValue;
        }

        public DateTime LastMeterValueTimestamp { get; private set; }
        /// <summary>
        /// Reads the meter value and divides it by the correction. Example: raw 123456 with
        /// correction 100 gives 1234.56. The cache and `LastMeterValueTimestamp` are updated even
        /// when the read fails, so a failure caches null.
        /// </summary>
        public float? ReadMeterValue(TaskPriority priority)
        {
            float? physicalWattage = null;
            float?[] values = _meter.TryReadingValues(3, MeterReadTaskType.ReadMeterValue);

            if (values != null && values.Length > 0)
            {
                physicalWattage = values[0];
            }

            if (physicalWattage != null)
            {
                physicalWattage = physicalWattage / (float)_meterValueCorrection;

                // Only raises `_lastNonNullMeterValue`, so a lower reading never replaces a higher
                // one.
                if (physicalWattage.Value > _lastNonNullMeterValue)
                    _lastNonNullMeterValue = physicalWattage.Value;

                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();
            }
            else
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
            }

            _lastMeterValue = physicalWattage;
            _lastMeterValueWatch.Reset();
            _lastMeterValueWatch.Start();

            LastMeterValueTimestamp = DateTime.Now;

            return physicalWattage;
        }
        public float? LastMeterValue
        {
            get
            {
                // A read on access keeps the cache no older than `_maxValueAge`. That read runs
                // synchronously on the caller's thread.
                if (!_lastMeterValueWatch.IsRunning || _lastMeterValueWatch.Elapsed > _maxValueAge)
                {
                    ReadMeterValue(TaskPriority.Low);
                }
                return _lastMeterValue;
            }
        }
        public float LastNonNullMeterValue
        {
            get
            {
                return _lastNonNullMeterValue;
            }
        }

        public DateTime? EnergyActiveTimestamp
        {
            get
            {
                return this.LoadProfileWorker.EnergyActiveTimestamp;
            }
        }
        public float? ReadEnergyActive(TaskPriority priority)
        {
            return this.LoadProfileWorker.EnergyActive;
        }


        public DateTime LastCurrentPowerValueTimestamp { get; private set; }

        private float? _lastCurrentPowerValue = null;
        private Stopwatch _lastCurrentPowerWatch = new Stopwatch();

        /// <summary>
        /// Reads the current power. A non-empty result counts as a successful read even if its
        /// first element is null. In that case null is returned and the cached value and its
        /// timestamp stay unchanged.
        /// </summary>
        public float? ReadCurrentPower(TaskPriority priority)
        {
            float?[] values = _meter.TryReadingValues(3, MeterReadTaskType.ReadCurrentPower);
            float? power;

            if (values != null && values.Length > 0)
            {
                power = values[0];
                if (power != null)
                {
                    _lastCurrentPowerValue = power;
                    _lastCurrentPowerWatch.Reset();
                    _lastCurrentPowerWatch.Start();
                    LastCurrentPowerValueTimestamp = DateTime.Now;
                }
                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();
                return power;
            }
            else
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
                return null;
            }
        }
        public float? LastCurrentPowerValue
        {
            get
            {
                // Refreshes only when the cache is older than `_maxValueAge`. Because failed reads
                // don't restart `_lastCurrentPowerWatch`, a stale value is returned if the refresh
                // fails.
                if (!_lastCurrentPowerWatch.IsRunning || _lastCurrentPowerWatch.Elapsed > _maxValueAge)
                {
                    ReadCurrentPower(TaskPriority.Low);
                }

                return _lastCurrentPowerValue;
            }
        }

        /// <summary>
        /// Turns the stopwatch back into a wall-clock time by subtracting its Elapsed from now. It
        /// returns null if no successful read has happened yet.
        /// </summary>
        public DateTime? LastSucessfulMeterRead()
        {
            if (_lastSuccessfulMeterRead.IsRunning)
                return DateTime.Now.Subtract(_lastSuccessfulMeterRead.Elapsed);

            return null;
        }

        public DateTime? LastFailedMeterRead()
        {
            if (_lastFailedMeterRead.IsRunning)
                return DateTime.Now.Subtract(_lastFailedMeterRead.Elapsed);

            return null;
        }
    }
}
