/*
 * Caches two integers read from the database, a high-tariff charging percentage and a daily-charge
 * ratio, behind a lazily created singleton. Each value is fetched on first read by queuing a
 * low-priority task on DatabaseQueue and blocking until it finishes; after a successful load it
 * comes from memory. RefreshDataAfter arms a one-shot timer whose callback queries both values
 * again, so cached numbers change only through such refreshes or a first successful load.
 * Disposing stops the timer, and later queries return without touching the database.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks;
using System.Threading;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
    public class CachedDb : IDisposable
    {
        private static CachedDb _instance;
        private static ZenvibexLogger _log = null;
        private Timer _queryTimer;
        /// <summary>
        /// True from the moment a refresh is armed until its tick finishes; further
        /// RefreshDataAfter calls in that window are ignored rather than rescheduled.
        /// </summary>
        private bool _isQueryTimerSet = false;
        private bool _isPercentOfHighTariffChargingLoaded = false;
        private int _percentOfHighTariffCharging = 0;
        private bool _isRatioDailyChargeLoaded = false;
        private int _ratioDailyCharge = 0;
        private static object _lockInstance = new object();
        private readonly object _timerLock = new object();
        private bool _disposed = false;

        private CachedDb()
        {
            _log = ZenvibexLogger.GetLogger();
            // Created disarmed, with infinite due time and period, so nothing runs until
            // RefreshDataAfter is called.
            _queryTimer = new Timer(QueryTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
        }

        public static CachedDb Instance
        {
            get
            {
                lock (_lockInstance)
                {
                    if (_instance == null)
                    {
                        _instance = new CachedDb();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// The first read blocks the caller on the database; if that load does not complete, the
        /// getter returns 0 and tries again on the next read.
        /// </summary>
        public int PercentOfHighTariffCharging
        {
            get
            {
                if (_isPercentOfHighTariffChargingLoaded)
                    return _percentOfHighTariffCharging;
                else
                {
                    GetPercentOfHighTariffCharging();
                    return _percentOfHighTariffCharging;
                }
            }
        }

        public int RatioDailyCharge
        {
            get
            {
                if (_isRatioDailyChargeLoaded)
                    return _ratioDailyCharge;
                else
                {
                    GetRatioDailyCharge();
                    return _ratioDailyCharge;
                }
            }
        }

        public void RefreshDataAfter(int delaySeconds)
        {
            lock (_timerLock)
            {
                if (_isQueryTimerSet)
                    return;

                // Converts seconds to milliseconds, so 30 fires the callback once after 30000 ms;
                // the infinite period prevents repeats.
                _queryTimer.Change(delaySeconds * 1000, Timeout.Infinite);
                _isQueryTimerSet = true;
            }
        }

        private void QueryTimer_Tick(object notUsed)
        {
            _log.Debug("QueryTimer_Tick");
            try
            {
                GetPercentOfHighTariffCharging();
                GetRatioDailyCharge();
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            // The flag is cleared even when a query failed, so a later RefreshDataAfter can arm
            // the timer again.
            lock (_timerLock)
            {
                _isQueryTimerSet = false;
            }
        }

        private void GetRatioDailyCharge()
        {
            if (_disposed) return;

            try
            {
                using (DbTaskGetRatioDailyCharge task = new DbTaskGetRatioDailyCharge())
                {
                    DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.Low);
                    task.WaitForTaskToComplete();
                    // When the task reports not completed, the previous value and its loaded flag
                    // stay as they were.
                    if (task.Completed)
                    {
                        _ratioDailyCharge = task.Result;
                        _isRatioDailyChargeLoaded = true;
                    }
                    else
                        _log.Error("DbTaskGetRatioDailyCharge timed out. CachedDb.RatioDailyCharge will not be updated.");
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        private void GetPercentOfHighTariffCharging()
        {
            if (_disposed) return;

            try
            {
                using (DbTaskGetPercentOfHighTariffCharging task = new DbTaskGetPercentOfHighTariffCharging())
                {
                    DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.Low);
                    task.WaitForTaskToComplete();
                    if (task.Completed)
                    {
                        _percentOfHighTariffCharging = task.Result;
                        _isPercentOfHighTariffChargingLoaded = true;
                    }
                    else
                        _log.Error("DbTaskGetPercentOfHighTariffCharging timed out. CachedDb.PercentOfHighTariffCharging will not be updated.");
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        ~CachedDb()
        {
            Dispose(false);
        }

        /// <summary>
        /// Stops and releases the timer at most once; after that, both query methods return at
        /// once. The finalizer path does the same cleanup, and an explicit Dispose also suppresses
        /// finalization.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                try
                {
                    _queryTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    _queryTimer.Dispose();
                    _queryTimer = null;
                    _disposed = true;
                }
                catch { }
            }

            if (disposing)
            {
                System.GC.SuppressFinalize(this);
            }
        }
    }
}
