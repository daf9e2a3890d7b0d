/*
 * Implements the meter-reading manager for a three-phase Algodue meter on top of
 * MeterReaderAlgodue, making up to three Modbus tries per read. Current reads subtract the
 * station's own usage from one phase and report the highest phase. Meter value and power are
 * converted by dividing by 1000 and cached. Their Last* getters re-read when the cached value is
 * older than 30 s. Two stopwatches record the last successful and the last failed read. Energy
 * values come from LoadProfileWorker, which must be assigned before those members are used.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using System;
using System.Diagnostics;
using System.Linq;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading
{
    public class MeterReadingManagerAlgodue : IMeterReadingManager
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        MeterReaderAlgodue _meter = null;
        /// <summary>
        /// Maximum age of a cached meter or power value before the Last* getters trigger a new
        /// read.
        /// </summary>
        TimeSpan _maxValueAge = new TimeSpan(0, 0, 30);
        /// <summary>
        /// Restarted on each success or failure. LastSucessfulMeterRead and LastFailedMeterRead
        /// turn the elapsed time back into a clock time.
        /// </summary>
        Stopwatch _lastSuccessfulMeterRead = new Stopwatch();
        Stopwatch _lastFailedMeterRead = new Stopwatch();

        Stopwatch _lastMeterValueWatch = new Stopwatch();
        float? _lastMeterValue = null;
        /// <summary>
        /// Updated only when a reading is at least as large as the stored one, so it holds the
        /// highest kWh value seen, starting at 0.
        /// </summary>
        float _lastNonNullMeterValue = 0;

        float? _lastCurrentPowerValue = null;
        Stopwatch _lastCurrentPowerWatch = new Stopwatch(); 

        public bool IsInWorkingOrder
        {
            get { return _meter.IsInWorkingOrder; }
        }

        public LoadProfileWorker LoadProfileWorker { get; set; }

        public MeterReadingManagerAlgodue(ChStatSettings.ChSpotSettings settings, IModbus modbus)
        {
            _meter = new MeterReaderAlgodue(settings, modbus);

            _log.Info("Socket " + settings.SocketCode + " is configured as Three-Phase Socket");

            // A year-1 timestamp marks a value that has never been read.
            LastMeterValueTimestamp = new DateTime(1, 1, 1);
            LastCurrentPowerValueTimestamp = new DateTime(1, 1, 1);
        }

        /// <summary>
        /// Always reads the meter anew. Missing phases count as -1 so they never win the maximum.
        /// For example, phases 10, 6 and null with ownUsage 4 on phase 1 become 6, 6 and -1, giving
        /// 6. The result is null only when all three phases are missing or the read fails.
        /// </summary>
        public float? ReadCurrent(TaskPriority priority, bool forceNewRead, float? ownUsage, int? ownUsagePhase)
        {
            float?[] current3Phases = _meter.TryReadingValues(3, MeterReadTaskType.ReadCurrentThreePhases);

            if (current3Phases != null && current3Phases.Length == 3)
            {
                if (ownUsage != null && ownUsagePhase != null)
                {
                    int phaseIdx = ownUsagePhase.Value - 1;
                    if (ownUsagePhase < 1 || ownUsagePhase > 3)
                    {
                        _log.Error("OwnUsagePhase must be 1, 2, or 3 (currently: " + ownUsagePhase.Value + ")");
                    }
                    else
                    {
                        if (current3Phases[phaseIdx] != null)
                        {
                            if (current3Phases[phaseIdx] >= ownUsage)
                            {
                                current3Phases[phaseIdx] = current3Phases[phaseIdx] - ownUsage;
                            }
                            else
                            {
                                // Own usage above the measured current clamps the phase to 0. For
                                // example, 3 A measured with 5 A of own usage gives 0.
                                current3Phases[phaseIdx] = 0;
                            }
                        }
                    }
                }


                float c1 = current3Phases[0] != null ? (float)current3Phases[0] : -1;
                float c2 = current3Phases[1] != null ? (float)current3Phases[1] : -1;
                float c3 = current3Phases[2] != null ? (float)current3Phases[2] : -1;
                
                float? maxC = (float?)c1;
                if (c2 > maxC) maxC = c2;
                if (c3 > maxC) maxC = c3;


                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();

                // Only an all-missing read leaves the maximum at -1, and that case returns null
                // instead of a negative current.
                return (maxC < 0) ? null : maxC;
            }
            else
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
                return null;
            }
        }

        /// <summary>
        /// Works on values that were already read and changes data in place. It needs at least
        /// ownUsagePhase entries. For example, data 12, 0.5, 0 with 2 A of own usage on phase 2
        /// becomes 12, 0, 0, giving 12 with one phase in use. Both stopwatches can restart in one
        /// call when the health shows successes and errors together.
        /// </summary>
        public float ParseCurrent(float[] data, ModbusReadingHealth health, float ownUsage, int ownUsagePhase, out int? carPhasesUsage)
        {
            float readValue = 0;
            carPhasesUsage = null;

            if (health.AtLeastOneSuccessfulReading)
            {
                int phaseIdx = ownUsagePhase - 1;
                if (ownUsagePhase < 1 || ownUsagePhase > 3)
                {
                    _log.Error("OwnUsagePhase must be 1, 2, or 3 (currently: " + ownUsagePhase + ")");
                }
                else
                {
                    if (data[phaseIdx] >= ownUsage)
                        data[phaseIdx] = data[phaseIdx] - ownUsage;
                    else
                        data[phaseIdx] = 0;
                }

                float maxC = 0;
                carPhasesUsage = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] > maxC)
                        maxC = data[i];

                    if (data[i] > 0)
                        carPhasesUsage = carPhasesUsage + 1;
                }

                // carPhasesUsage is never null at this point. Any count from 0 to 2 becomes 1, so
                // the result is either 1 or 3.
                if(carPhasesUsage != null &&  carPhasesUsage < 3)// when not all phases are used, standard is one phase
                    carPhasesUsage = 1;

                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();

                readValue = (maxC < 0) ? 0 : maxC;
            }

            if (health.Errors > 0)
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
            }

            // A zero current reports no phase count at all, including when the health shows no
            // successful reading.
            if (readValue == 0)
                carPhasesUsage = null;

            return readValue;
        }

        /// <summary>
        /// Takes the first decoded value, in Wh, and returns it in kWh; for example, 2500 becomes
        /// 2.5. The cache and its age are updated even when the read gives null, so LastMeterValue
        /// can return null for up to 30 s after a failure.
        /// </summary>
        public float? ReadMeterValue(TaskPriority priority)
        {
            float? v = null;

            float?[] values = _meter.TryReadingValues(3, MeterReadTaskType.ReadMeterValue);
            if (values != null && values.Length > 0)
            {
                v = values[0];
            }

            if (v != null)
            {
                //divide to get value in kWh - v is in Wh
                v = v / 1000;
                // A lower reading is returned and cached, but it does not lower the stored
                // maximum; it is only logged.
                if (v.Value >= _lastNonNullMeterValue)
                    _lastNonNullMeterValue = v.Value;
                else
                    _log.Warn("Current meter value({0}) is lower then previous ({1}) ", v.Value, _lastNonNullMeterValue);


                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();
            }
            else
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
            }
            _lastMeterValue = v;
            _lastMeterValueWatch.Reset();
            _lastMeterValueWatch.Start();
            LastMeterValueTimestamp = DateTime.Now;

            return v;
        }

        public DateTime LastMeterValueTimestamp
        {
            get; private set; 
        }

        /// <summary>
        /// Reads again only when no read has happened yet or the cached value is older than 30 s.
        /// Otherwise it returns the cache without any Modbus traffic.
        /// </summary>
        public float? LastMeterValue
        {
            get
            {
                if (!_lastMeterValueWatch.IsRunning ||
                    _lastMeterValueWatch.Elapsed > _maxValueAge)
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
                return LoadProfileWorker.EnergyActiveTimestamp;
            }
        }

        public float? ReadEnergyActive(TaskPriority priority)
        {
            return LoadProfileWorker.EnergyActive;
        }

        /// <summary>
        /// An array whose first value is null still counts as a successful read, but it leaves the
        /// cache and its timestamp unchanged. For example, 2300 is returned as 2.3.
        /// </summary>
        public float? ReadCurrentPower(TaskPriority priority)
        {
            float? v = null;

            float?[] values = _meter.TryReadingValues(3, MeterReadTaskType.ReadCurrentPower);
            if (values != null && values.Length > 0)
            {
                v = values[0];

                if (v != null)
                {
                    v = v / 1000;// Increment resolution from Wh to kWh
                    _lastCurrentPowerValue = v;
                    _lastCurrentPowerWatch.Reset();
                    _lastCurrentPowerWatch.Start();
                    LastCurrentPowerValueTimestamp = DateTime.Now;
                }

                _lastSuccessfulMeterRead.Reset();
                _lastSuccessfulMeterRead.Start();
                return v;
            }
            else
            {
                _lastFailedMeterRead.Reset();
                _lastFailedMeterRead.Start();
                return null;
            }
        }

        public DateTime LastCurrentPowerValueTimestamp
        {
            get; private set;
        }

        /// <summary>
        /// The cache and its stopwatch change only on non-null values. While reads keep failing
        /// after the 30 s age, every get triggers a new read.
        /// </summary>
        public float? LastCurrentPowerValue
        {
            get
            {
                if (!_lastCurrentPowerWatch.IsRunning ||
                    _lastCurrentPowerWatch.Elapsed > _maxValueAge)
                {
                    ReadCurrentPower(TaskPriority.Low);
                }
                return _lastCurrentPowerValue;
            }
        }

        /// <summary>
        /// Approximate clock time of the last successful read, computed as now minus the elapsed
        /// time. Returns null if no read has succeeded yet.
        /// </summary>
        public DateTime? LastSucessfulMeterRead()
        {
            if (_lastSuccessfulMeterRead.IsRunning)
                return (DateTime.Now.Subtract(_lastSuccessfulMeterRead.Elapsed));
            else
                return null;
        }

        public DateTime? LastFailedMeterRead()
        {
            if (_lastFailedMeterRead.IsRunning)
                return (DateTime.Now.Subtract(_lastFailedMeterRead.Elapsed));
            else
                return null;
        }
    }
}
