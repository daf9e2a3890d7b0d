using System;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading
{
    /// <summary>
    /// Reads the meter once per 15-minute interval on a one-shot timer and books the energy used
    /// since the previous reading to that interval, with its tariff, cost and charging id.
    /// </summary>
    public class LoadProfileWorker : IDisposable
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        private float? _lastMeterValue = null;
        private DateTime? _lastMeterValueTstampUTC = null;
        private float? _lastEnergyActive = null;
        private int? _lastChargingId = null;
        public int? LastChargingId
        {
            get { return _lastChargingId; }
            set 
            {
                // Writes only on a real change, so the state file is rewritten only when the id
                // differs.
                if (value != _lastChargingId)
                {
                    lock (_updatingValues)
                    {
                        // Zero and null are both stored as null, so no interval is ever booked
                        // against charging id 0.
                        if (value == 0 || value == null)
                        {
                            _lastChargingId = null;
                            _log.Warn("_lastChargingId = null!");
                        }
                        else
                        {
                            _lastChargingId = value;
                            _log.Info("_lastChargingId = " + _lastChargingId);
                        }

                        //---08.08.2012
                        //---We also have to write LastChargingId to file!
                        Common.BE.StationState.Current.LoadProfileData.LastChargingId = _lastChargingId;
                        // Runs under the same lock as the timer callback so the file never mixes
                        // an id with meter values from a half-finished update.
                        Common.BE.StationState.Current.WriteToFile(_log);
                        //---
                    }
                }
            }
        }




        /// <summary>
        /// Energy of the last completed interval in meter units; null when the last read failed.
        /// </summary>
        public float? EnergyActive { get { return _lastEnergyActive; } }
        public DateTime? EnergyActiveTimestamp { get {return _lastMeterValueTstampUTC;}}

        private Timer _dbUpdateTimer = null;
        private object _updatingValues = new object();
        private IMeterReadingManager _meterReadingManager = null;
        private IChargingSpot _chargingSpot = null;
        private DayOfWeek[] _weekendDays = null;
        private bool _disposed = false;

        public LoadProfileWorker(IChargingSpot chargingSpot, IMeterReadingManager meterReadingManager, LoadProfileData loadProfileData, DayOfWeek[] weekendDays)
        {
            _chargingSpot = chargingSpot;
            _meterReadingManager = meterReadingManager;
            _weekendDays = weekendDays;
            // Created stopped; the first run below arms it, and each run re-arms it once, so
            // callbacks never overlap.
            _dbUpdateTimer = new Timer(AddOrUpdateLoadProfileData, null, Timeout.Infinite, Timeout.Infinite);
            if (loadProfileData != null)
            {
                _lastMeterValue = loadProfileData.MeterValueForLoadProfile;
                _lastMeterValueTstampUTC = loadProfileData.MeterValueTimestampUTC;
            }
            // Passing true books the first reading to the interval of the persisted timestamp, so
            // energy used while the program was down lands in that old interval.
            AddOrUpdateLoadProfileData(true);
        }

        private int GetNextTimerTick()
        {
            // Example: at 10:07:30 the interval starts at 10:00:00, so the next tick is at
            // 10:15:00, which is 450000 ms away.
            DateTime nextIntervalStart = GetStartOfLoadProfileInterval(TimeZoneRules.NowUTC()).AddMinutes(15);
            // The seconds are rounded up to a whole number, so the tick never fires before the
            // interval starts. Duration() keeps the value non-negative.
            int nextTick = (int)Math.Ceiling(nextIntervalStart.Subtract(TimeZoneRules.NowUTC()).Duration().TotalSeconds) * 1000;
            return nextTick;
        }

        public void StopTimer()
        {
            if (!_disposed) _dbUpdateTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void StartTimer()
        {
            if (!_disposed) _dbUpdateTimer.Change(GetNextTimerTick(), Timeout.Infinite);
        }

        /// <summary>
        /// Returns the cost of the given energy at the low tariff for id 2 and the high tariff for
        /// any other id. Null energy costs 0.
        /// </summary>
        public static float GetCost(int tariffTypeId, float? energyActive)
        {
            if (energyActive == null) return 0;

            float cost = 0;
            TariffDetails tariff;
            if (tariffTypeId == Const.LowTariffId) tariff = ChStatSettings.Current.LowTariff;
            else tariff = ChStatSettings.Current.HighTariff;

            // Example: 2.5 with an energy price of 0.20 and a distribution charge of 0.05 gives
            // 2.5 × 0.25 = 0.625.
            cost = ((float)energyActive) * (tariff.EnergyPrice + tariff.DistributionCharge);
            return cost;
        }

        /// <summary>
        /// Gets tariff type for the given local time: 2 (low tariff) on weekend days, outside high tariff hours,
        /// when multiple tariffs are not used or on error, otherwise 3 (high tariff).
        /// </summary>
        /// <param name="localTime">Local time for which the tariff is determined</param>
        /// <returns>TariffTypeId</returns>
        public short GetTariffTypeId(DateTime localTime)
        {
            try
            {
                if (ChStatSettings.Current.UseMultipleTariffs)
                {
                    bool localTimeIsWeekendDay = false;

                    if (_weekendDays != null)
                    {
                        for (int i = 0; i < _weekendDays.Length; i++)
                        {
                            if (localTime.DayOfWeek == _weekendDays[i])
                            {
                                localTimeIsWeekendDay = true;
                                break;
                            }
                        }
                    }
                    if (localTimeIsWeekendDay) return Const.LowTariffId;
                    
                    DateTime date = localTime.Date;
                    DateTime highTariffStart = date.Add(Const.HighTariffStart);
                    DateTime highTariffEnd = highTariffStart.Add(Const.HighTariffLength);
                    // The start time is inclusive and the end time exclusive. The window is built
                    // on the local date, so a window running past midnight does not wrap into the
                    // early hours of the next day.
                    if (localTime < highTariffStart || localTime >= highTariffEnd) return Const.LowTariffId;
                    return Const.HighTariffId;
                    
                }
                else return Const.LowTariffId;
            }
            catch (Exception ex)
            {
                // Any settings error falls through to low tariff instead of stopping the worker.
                _log.ErrorException("", ex);
            }
            return Const.LowTariffId;
        }
        
        /// <summary>
        /// Rounds down to the quarter hour. Example: 10:37:42.500 gives 10:30:00.500. Milliseconds
        /// are kept, so callers that compare starts should pass values with no fractional seconds.
        /// </summary>
        public DateTime GetStartOfLoadProfileInterval(DateTime referenceTime)
        {
            int min = referenceTime.Minute;
            int remainder = min % 15;
            TimeSpan timeDiff = new TimeSpan(0, remainder, referenceTime.Second);
            DateTime start = referenceTime.Subtract(timeDiff);
            return start;
        }

        /// <summary>
        /// This method does 3 things
        /// 1. Writes to database the accummulated energy
        /// 2. Writes important info to file
        /// 3. Calculates accummulated sums from load profile
        /// </summary>
        /// <param name="objFirstCall">if true, the interval of the last meter value timestamp is used, otherwise the current interval is used.
        /// this is used to fill gaps in load profile if timer didn't work for some reason. If object is null assume false</param>
        private void AddOrUpdateLoadProfileData(object objFirstCall)
        {
            // A timer callback can still arrive after Dispose; it must not touch the disposed
            // timer.
            if (_disposed) return;

            // The same lock guards LastChargingId, so a session change cannot land in the middle
            // of booking an interval.
            lock (_updatingValues)
            {
                try
                {
                    try
                    {
                        _log.Debug("AddOrUpdateLoadProfileData start");
                        DateTime start;
                        short tariffTypeId;

                        if (_lastMeterValueTstampUTC != null && _lastMeterValue != null) //this assumes that _lastMeterValueTstampUTC and especially _lastMeterValue are set!!!
                        {
                            bool firstCall = false;
                            // A plain timer tick passes a null state, which counts as not the
                            // first call.
                            if (objFirstCall != null) firstCall = (bool)objFirstCall;
                            if (firstCall) //only if gap in load profile detected (first time called)
                            {
                                start = GetStartOfLoadProfileInterval(_lastMeterValueTstampUTC.Value);
                                DateTime localTime = TimeZoneRules.ToLocalTime(_lastMeterValueTstampUTC.Value);
                                tariffTypeId = GetTariffTypeId(localTime);
                            }
                            else
                            {
                                start = GetStartOfLoadProfileInterval(TimeZoneRules.NowUTC());
                                tariffTypeId = GetTariffTypeId(TimeZoneRules.ToLocalTime(TimeZoneRules.NowUTC()));
                            }

                            float? currentMeterValue = null;
                            for (int i = 0; i < 3; i++) //retry up to 3 times on timeout exceptions, etc.
                            {
                                // A null reading means the read failed. After three failures the
                                // previous meter value is kept, so the next successful read covers
                                // the missed energy.
                                currentMeterValue = _meterReadingManager.ReadMeterValue(TaskPriority.High);
                                if (currentMeterValue != null) break;
                            }

                            if (currentMeterValue == null)
                            {
                                _lastEnergyActive = null;
                                _log.Warn("_lastEnergyActive is null because currentMeterValue is null");
                            }
                            else
                            {
                                // The delta is taken against the last booked reading. Example:
                                // 1234.5 − 1232.0 = 2.5 is booked to interval start.
                                _lastEnergyActive = currentMeterValue - _lastMeterValue;
                                if (_lastEnergyActive > 0.0 && _lastEnergyActive != null) //Assumption, that meter cannot show negative energy, therefore indicates an invalid meter value
                                {
                                    using (DbTaskAddOrUpdateLoadProfileData dbTask = new DbTaskAddOrUpdateLoadProfileData(start, LastChargingId, _lastEnergyActive, tariffTypeId, GetCost(tariffTypeId, _lastEnergyActive)))
                                    {
                                        DatabaseQueue.Instance.ExecuteAsync(dbTask, DbTaskPriority.Normal);
                                        dbTask.WaitForTaskToComplete();
                                        if (!dbTask.Completed) _log.Error("DbTaskAddOrUpdateLoadProfileData didn't complete within allotted time");
                                    }
                                    // Advance the baseline only after booking, so energy that was
                                    // never written is not lost.
                                    _lastMeterValue = currentMeterValue; //This must be done here!
                                }
                                else 
                                {
                                    // Zero energy leaves the baseline as it is. A negative delta
                                    // resets the baseline to the new reading, and that interval
                                    // books nothing.
                                    if(_lastEnergyActive < 0.0 && _lastEnergyActive != null )
                                    {
                                        _log.Error("_lastEnergyActive cannot be negative. Previous meter value: " + _lastMeterValue + ", new meter value: " + currentMeterValue);
                                        _lastMeterValue = currentMeterValue;
                                    }
                                }
                                // The timestamp still advances when the reading is zero or
                                // negative, so the next first call does not reuse an old interval.
                                _lastMeterValueTstampUTC = GetStartOfLoadProfileInterval(TimeZoneRules.NowUTC());
                            }
                        }
                        else
                        {
                            //---this only occurs on application start
                            tariffTypeId = GetTariffTypeId(TimeZoneRules.ToLocalTime(TimeZoneRules.NowUTC()));

                            float? currentMeterValue = null;
                            for (int i = 0; i < 3; i++) //retry up to 3 times on timeout exceptions, etc.
                            {
                                currentMeterValue = _meterReadingManager.ReadMeterValue(TaskPriority.High);
                                if (currentMeterValue != null) break;
                            }
                            start = GetStartOfLoadProfileInterval(TimeZoneRules.NowUTC());
                            // Without a reading nothing is stored, and the next tick takes this
                            // branch again.
                            if (currentMeterValue != null) //must be inside of lock so that other thread(s) don't read null from properties
                            {
                                _lastMeterValue = currentMeterValue;
                                _lastMeterValueTstampUTC = start;
                            }
                        }

                        //-----08.08.2012
                        Common.BE.StationState.Current.LoadProfileData.MeterValueForLoadProfile = _lastMeterValue;
                        Common.BE.StationState.Current.LoadProfileData.MeterValueTimestampUTC = _lastMeterValueTstampUTC;
                        Common.BE.StationState.Current.LoadProfileData.LastChargingId = _lastChargingId;
                        // Persisted on every run so a restart can resume from this baseline.
                        Common.BE.StationState.Current.WriteToFile(_log);

                        //-----Check if  charging is still active. If charging has just stopped, then do calculation of sums, else skip, because calculation will be done when charging stops
                        if (!_chargingSpot.IsChargingSessionActive())
                        {
                            //this should only run only if not charging
                            using (DbTaskCalculateChargingSums dbTask = new DbTaskCalculateChargingSums(start))
                            {
                                DatabaseQueue.Instance.ExecuteAsync(dbTask, DbTaskPriority.Normal);
                                dbTask.WaitForTaskToComplete();
                                if (!dbTask.Completed) _log.Error("DbTaskCalculateChargingSums didn't complete within allotted time.");
                            }
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("", ex);
                    }
                }
                finally
                {
                    // The finally re-arms the timer even after an exception, so one bad run does
                    // not stop the schedule; a timer disposed meanwhile is left alone.
                    int nextTick = GetNextTimerTick();
                    if (!_disposed) _dbUpdateTimer.Change(nextTick, Timeout.Infinite);
                }
            }
        }

        //---From IDisposable
        public void Dispose()
        {
            Dispose(true);
        }

        ~LoadProfileWorker()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the timer is released, and that is also done from the finalizer. It waits for a
        /// running timer callback, which re-arms the timer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            lock (_updatingValues)
            {
                if (!_disposed)
                {
                    _log.Debug("Disposing LoadProfileWorker");
                    try
                    {
                        _dbUpdateTimer.Dispose();
                    }
                    catch { }
                    _disposed = true;
                }
            }
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
    }
}
