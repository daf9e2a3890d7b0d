/*
 * Runs one unit of database work as a task that a waiting thread hands off and another thread
 * reports back on, using a ManualResetEvent as the signal. The waiter calls WaitForTaskToComplete,
 * which blocks for up to 20 seconds. The processing side calls TaskCompleted or TaskAborted with
 * its processing time, and it may store an Exception. The waiter rethrows any stored Exception
 * wrapped in an ApplicationException. DbTaskGetChargingDataForGraph is one such task: it carries
 * the graph report parameters in and a Result array out.
 */
using System;
using System.Threading;
using iAnywhere.Data.UltraLite;
using System.Diagnostics;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskBase : IDisposable
    {
        /// <summary>
        /// This caps how long WaitForTaskToComplete blocks: 20000 ms is 20 seconds. After that the
        /// method returns with neither flag set.
        /// </summary>
        private const int WaitingTime = 20000; // in miliseconds
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Used only to identify the task in log and exception messages.
        /// </summary>
        public int TaskId = 0;

        /// <summary>
        /// TaskCompleted and TaskAborted each set one of these two flags and clear the other, so at
        /// most one of them is true.
        /// </summary>
        public bool Completed { get; private set; }
        public bool Aborted { get; private set; }
        public Exception Exception { get; set; }

        /// <summary>
        /// The event starts unsignalled and, being manual-reset, stays signalled once Set. A Set
        /// that comes before WaitOne still lets the wait return at once.
        /// </summary>
        ManualResetEvent _resetEvent = new ManualResetEvent(false);
        Stopwatch _taskStopwatch = new Stopwatch();

        /// <summary>
        /// This value does not take into account time that task spent on the queue wating for execution
        /// </summary>
        long _processingTime = 0;
        bool _disposed = false;

        public DbTaskBase()
        {
            Completed = false;
            Aborted = false;
        }

        /// <summary>
        /// Waits until the task is completed or aborted, or the waiting time expires
        /// </summary>
        public void WaitForTaskToComplete()
        {
            // These early returns also rethrow the stored Exception of a finished task.
            if (Completed)
            {
                _log.Warn("WaitForTaskToComplete: task {0} is already completed", TaskId);
                if (Exception != null)
                    throw new ApplicationException("Rethrowing from task #" + TaskId, this.Exception);
                return;
            }

            if (Aborted)
            {
                _log.Warn("WaitForTaskToComplete: task {0} is already aborted", TaskId);
                if (Exception != null)
                    throw new ApplicationException("Rethrowing from task #" + TaskId, this.Exception);
                return;
            }

            // The stopwatch starts only here, so the elapsed times logged by TaskCompleted and
            // TaskAborted measure from the start of the wait. They stay 0 if nobody has waited
            // yet.
            _taskStopwatch.Start();

            // The outcome is taken from Completed and Aborted rather than from ret. If neither
            // flag is set, the wait timed out.
            bool ret = _resetEvent.WaitOne(WaitingTime, false);

            if (Completed)
            {
                _log.Debug("DbTaskBase: #{2} {0} WaitOne returned in {1} ms. DB processing took {3} ms", this.GetType().Name, _taskStopwatch.ElapsedMilliseconds, TaskId, _processingTime);
            }
            else if (Aborted)
            {
                _log.Debug("DbTaskBase: #{2} {0} WaitOne was aborted in {1} ms. DB processing took {3} ms", this.GetType().Name, _taskStopwatch.ElapsedMilliseconds, TaskId, _processingTime);
            }
            else
            {
                _log.Debug("WaitForTaskToComplete: #{0} {1} WaitOne timed out after {2} ms. This task will be disposed.", TaskId, this.GetType().Name, _taskStopwatch.ElapsedMilliseconds);
            }

            // A stored exception is rethrown whatever the outcome, including a timeout, with the
            // original kept as the inner exception.
            if (Exception != null )
                throw new ApplicationException("Rethrowing from task #" + TaskId, this.Exception);
        }

        public void TaskCompleted(long processingTime)
        {
            // The processing time is stored before the event is signalled, so the woken waiter
            // logs the new value.
            _processingTime = processingTime;
            try
            {
                Completed = true;
                Aborted = false;

                // Dispose sets the field to null, so a Set after Dispose falls into the general
                // catch below. The flags are assigned before Set, so they hold either way.
                _resetEvent.Set();
            }
            catch (ObjectDisposedException)
            {
                _log.Error("DbTaskBase: #{2} {0}._resetEvent was disposed before Set was called. Elapsed time since WaitForTaskToComplete(): {1} ms", this.GetType().Name, _taskStopwatch.ElapsedMilliseconds, TaskId);
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        public void TaskAborted(string reason, long processingTime)
        {
            _processingTime = processingTime;
            try
            {
                Aborted = true;
                Completed = false;

                _resetEvent.Set();
            }
            catch (ObjectDisposedException)
            {
                _log.Error("DbTaskBase: #{2} {0}._resetEvent was disposed before Set was called. Elapsed time since WaitForTaskToComplete(): {1} ms", this.GetType().Name, _taskStopwatch.ElapsedMilliseconds, TaskId);
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        public bool IsDisposed
        {
            get { return _disposed; }
        }

        /// <summary>
        /// Public implementation of Dispose pattern callable by consumers.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The finalizer covers tasks that were never disposed explicitly. Passing false skips
        /// SuppressFinalize.
        /// </summary>
        ~DbTaskBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            // The guard turns a second Dispose into a no-op for the event. Only the first call
            // closes and nulls it.
            if (!_disposed)
            {
                // Dispose unmanaged resources
                try
                {
                    _resetEvent.Close();
                    _resetEvent = null;

                    _disposed = true;

                    // Check if this task was dispossed before the processing thread had a chance to see it
                    if (!Completed && Exception != null)
                        _log.Debug("DbTaskBase: Disposed and never completed task #{0} had exception: {1}", this.TaskId, this.Exception.ToString());
                }
                catch (Exception ex)
                {
                    // A failure while logging is swallowed so that nothing escapes Dispose,
                    // including when Dispose runs from the finalizer.
                    try
                    {
                        _log.ErrorException("Exception while disposing task #" + TaskId, ex);
                    }
                    catch
                    { }
                }
            }

            // Suppress finalization in the event that Dispose() was called
            if (disposing)
            {
                // After an explicit Dispose the event is already closed, so the finalizer has
                // nothing left to do.
                GC.SuppressFinalize(this);
            }
        }
    }

    /// <summary>
    /// The constructor fills the report parameters. Result starts null and should be read only once
    /// WaitForTaskToComplete has returned with Completed true.
    /// </summary>
    public class DbTaskGetChargingDataForGraph : DbTaskBase
    {
        public ChargingDal.ReportTypeEnum ReportType;
        public ChargingDal.ReportIntervalEnum ReportInterval;
        public int Year;
        public int Month;
        public ChargingDal.IChargingGraphRow[] Result = null;
        public bool UseMultipleTariffs;

        public DbTaskGetChargingDataForGraph(ChargingDal.ReportTypeEnum reportType, ChargingDal.ReportIntervalEnum reportInterval, int year, int month, bool useMultipleTariffs)
            : base()
        {
            ReportType = reportType;
            ReportInterval = reportInterval;
            Year = year;
            Month = month;
            UseMultipleTariffs = useMultipleTariffs;
        }
    }
}
