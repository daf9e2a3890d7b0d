/*
 * Turns raw meter reads into the values the station asks for. Each read goes through
 * MeterReaderDrs202m with three tries, and every success or failure restarts a stopwatch, so the
 * times of the last good and last failed read can be reported. The meter value and current power
 * are cached and are read again on access once they are older than 30 seconds. Active energy and
 * its timestamp come from the assigned LoadProfileWorker. Current is reported net of the station's
 * own usage and never below 0.
 */
using System;






using System.Diagnostics;

using static Zenvibex.ObraNia.HomeChargingStation.Common.BE.ChStatSettings;

using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading
{
    public class MeterReadingManagerDrs202m : IMeterReadingManager
    {
        #region Zenvibex logging
        //usage log.Debug(...), log.Info, log.Warn...
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        #endregion Zenvibex logging

        /// <summary>
        /// Must be assigned before ReadEnergyActive or EnergyActiveTimestamp is called, since both
        /// read through it without a null check.
        /// </summary>
        private LoadProfileWorker lPWorker;
        public LoadProfileWorker LoadProfileWorker
        {
            get { return lPWorker; }
            set { lPWorker = value; }
        }

        private MeterReaderDrs202m _meter = null;

        /// <summary>
        /// Age after which LastMeterValue and LastCurrentPowerValue trigger a fresh read.
        /// </summary>
        private TimeSpan _maxValueAge = new TimeSpan(0, 0, 30);

        /// <summary>
        /// Restarted on every successful and every failed read respectively; a stopwatch that was
        /// never started means no such read has happened yet.
        /// </summary>
        private Stopwatch _lastSuccessfulMeterRead = new Stopwatch();
        private Stopwatch _lastFailedMeterRead = new Stopwatch();
        private Stopwatch _lastMeterValueWatch = new Stopwatch();
        private float? _lastMeterValue = null;
        /// <summary>
        /// Highest meter value seen so far; stays 0 until the first successful read.
        /// </summary>
        private float _lastNonNullMeterValue = 0;
        private DateTime _lastMeterValueTimestamp;
        public bool IsInWorkingOrder { get { return _meter.IsInWorkingOrder; } }

        #region ctor

        public MeterReadingManagerDrs202m(ChSpotSettings settings, 
                                          IModbus modbus)
        {
            _meter = new MeterReaderDrs202m(settings, modbus);
            // Year 1 marks that no value has been read yet.
            LastMeterValueTimestamp = new DateTime(1, 1, 1);
            LastCurrentPowerValueTimestamp = new DateTime(1, 1, 1);
        }

        #endregion ctor

        #region ICurrentMeasUnit members
        public float? ReadCurrent(TaskPriority priority, bool forceNewRead,
                                  float? ownUsage, int? ownUsagePhase)
        {

            if (!ownUsage.HasValue)
                ownUsage = 0;

            // Two registers give four bytes, so a good read yields exactly one value; a null array
            // or any other length counts as a failed read.
            float?[] _singles = _meter.TryReadingValues(3, MeterReadTaskType.ReadCurrentOnePhase);

            if (_singles != null && _singles.Length == 1)
            {
                _lastSuccessfulMeterRead.Reset(); _lastSuccessfulMeterRead.Start();

                float? ifDrawnByCar = null;
                ifDrawnByCar = _singles[0];

                // Example: a reading of 12.5 with own usage 2 gives 10.5, while own usage 15 gives
                // 0. So null is returned only when the read itself failed.
                if (ownUsage.HasValue && _singles[0].HasValue && ownUsage <= _singles[0] && ownUsage.HasValue && ifDrawnByCar.HasValue)
                    ifDrawnByCar = ifDrawnByCar.Value - ownUsage.Value;
                else
                    ifDrawnByCar = 0;

                return ifDrawnByCar;
            }

            _lastFailedMeterRead.Reset(); _lastFailedMeterRead.Start();
            return null;
        }

        /// <summary>
        /// Works on data already read elsewhere; data[0] is only indexed when health reports at
        /// least one successful reading.
        /// </summary>
        public float ParseCurrent(float[] data, ModbusReadingHealth health, 
                                    float ownUsage, int ownUsagePhase, out int? carPhasesUsage)
        {
            float? ifDrawnByCar = 0.0f;
            carPhasesUsage = 1;

            if (health.AtLeastOneSuccessfulReading)
            {
                _lastSuccessfulMeterRead.Reset(); _lastSuccessfulMeterRead.Start();

                ifDrawnByCar = data[0];
                if (ownUsage <= ifDrawnByCar.Value && ifDrawnByCar.HasValue)
                    ifDrawnByCar = ifDrawnByCar.Value - ownUsage;
                else
                    ifDrawnByCar = 0.0f;
            }

            // Checked independently of success, so one call restarts both stopwatches when health
            // reports both a successful reading and errors.
            if (health.Errors > 0) { _lastFailedMeterRead.Reset(); _lastFailedMeterRead.Start(); }

            ifDrawnByCar = ifDrawnByCar == null ? 0.0f : ifDrawnByCar.Value;
            // Example: data[0] of 8 with own usage 3 returns 5 and one phase. Data[0] of 2 with
            // own usage 3, or no successful reading, returns 0 with carPhasesUsage null.
            if (ifDrawnByCar == 0.0f) carPhasesUsage = null;
            return ifDrawnByCar.Value;
        }
        #endregion ICurrentMeasUnit members

        #region IEnergyMeterMeasUnit members

        public float? ReadMeterValue(TaskPriority priority)
        {
            _log.Debug("ReadMeterValue");

            float? meterValue = null;

            float?[] singles = _meter.TryReadingValues(3, MeterReadTaskType.ReadMeterValue);
            if (singles != null && singles.Length == 1) meterValue = singles[0];

            if (meterValue != null)
            {
                // Only moves upward, so a lower reading never replaces the stored maximum.
                if (meterValue.Value > _lastNonNullMeterValue) _lastNonNullMeterValue = meterValue.Value;

                _lastSuccessfulMeterRead.Reset(); _lastSuccessfulMeterRead.Start();
            }
            else
            { _lastFailedMeterRead.Reset(); _lastFailedMeterRead.Start(); }

            // Stored and timestamped even when null, so after a failed read LastMeterValue returns
            // null until 30 seconds pass.
            _lastMeterValue = meterValue;
            _lastMeterValueWatch.Reset(); _lastMeterValueWatch.Start();
            LastMeterValueTimestamp = DateTime.Now;

            return meterValue;
        }

        public DateTime LastMeterValueTimestamp
        {
            get { return _lastMeterValueTimestamp; }
            private set { _lastMeterValueTimestamp = value; }
        }
        public float? LastMeterValue
        {
            get
            {
                _log.Debug("LastMeterValue");

                // A watch that never ran means nothing was read yet. In that case, or when the
                // value is stale, the getter performs the read itself, so accessing this property
                // can cost up to three Modbus tries.
                if (!_lastMeterValueWatch.IsRunning || _lastMeterValueWatch.Elapsed > _maxValueAge)
                {
                    ReadMeterValue(TaskPriority.Low);
                }

                return _lastMeterValue;
            }
        }

        public float LastNonNullMeterValue { get { return _lastNonNullMeterValue; } }

        public DateTime? EnergyActiveTimestamp { get { return LoadProfileWorker.EnergyActiveTimestamp; } }

        #endregion IEnergyMeterMeasUnit members

        #region IPowerMeterMeasUnit members

        public float? ReadEnergyActive(TaskPriority priority)
        {
            _log.Debug("ReadEnergyActive");

            return LoadProfileWorker.EnergyActive;
        }

        public float? ReadCurrentPower(TaskPriority priority)
        {
            float? currentPower = null;
            float? voltage = null;

            voltage = ReadVoltage(priority);

            // Passing null own usage makes ReadCurrent subtract 0, so power uses the full measured
            // current.
            float? current = ReadCurrent(priority, false, null, null);

            if (voltage.HasValue && current.HasValue)
            {
                // Example: 230 times 10 gives 2300, and dividing by 1000 gives 2.3.
                currentPower = voltage * current;
                currentPower = currentPower.HasValue ? currentPower / 1000 : currentPower;

                // Only a fully successful read refreshes the cache and its age. While reads keep
                // failing, every LastCurrentPowerValue access tries the bus again and returns the
                // last good value.
                _lastCurrentPowerValue = currentPower;
                _lastCurrentPowerWatch.Reset();
                _lastCurrentPowerWatch.Start();
                LastCurrentPowerValueTimestamp = DateTime.Now;
            }

            return currentPower;
        }

        private float? ReadVoltage(TaskPriority priority)
        {
            float?[] singles = _meter.TryReadingValues(3, MeterReadTaskType.ReadVoltage);
            if (singles != null && singles.Length == 1)
            {
                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();
                return singles[0];
            }

            _lastFailedMeterRead.Reset();
            _lastFailedMeterRead.Start();
            return null;
        }

        public DateTime LastCurrentPowerValueTimestamp
        {
            get { return _lastCurrentPowerValueTimestamp; }
            private set { _lastCurrentPowerValueTimestamp = value; }
        }


        private float? _lastCurrentPowerValue = null;
        private DateTime _lastCurrentPowerValueTimestamp;
        private Stopwatch _lastCurrentPowerWatch = new Stopwatch();



        public float? LastCurrentPowerValue
        {
            get
            {
                if (!_lastCurrentPowerWatch.IsRunning || _lastCurrentPowerWatch.Elapsed > _maxValueAge)
                {
                    ReadCurrentPower(TaskPriority.Low);
                }
                return _lastCurrentPowerValue;
            }
        }

        #endregion IPowerMeterMeasUnit members

        public DateTime? LastSucessfulMeterRead()
        {
            // Rebuilds the wall-clock time of the last good read as now minus the elapsed time;
            // null if none has happened.
            if (_lastSuccessfulMeterRead.IsRunning)
                return DateTime.Now.Subtract(_lastSuccessfulMeterRead.Elapsed);
            return null;
        }

        public DateTime? LastFailedMeterRead()
        {
            // Same reconstruction for the last failed read; null if no read has failed yet.
            if (_lastFailedMeterRead.IsRunning)
                return DateTime.Now.Subtract(_lastFailedMeterRead.Elapsed);
            return null;
        }
    }
}
