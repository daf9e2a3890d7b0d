/*
 * Runs database work on one worker loop. Callers hand task objects to the shared instance. Each
 * task gets an increasing id, goes into a high- or low-priority FIFO queue, and the worker is
 * woken through an auto-reset event. ProcessTasks empties the high queue before the low one and
 * skips tasks that are already completed or disposed. It picks a static data-access call from each
 * task's concrete type, runs it on one shared DbAccess, stores any result or exception on the
 * task, and reports completion or abort with the elapsed milliseconds. When both queues are empty
 * it blocks on the event until new work or a stop request arrives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

using Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
    // Wrapper to perform long-running database tasks asynchronically and save resources on the device

    public class DatabaseQueue : IDisposable
    {
        /// <summary>
        /// Static, but assigned only in the private constructor, so it holds a logger once Instance
        /// has been read.
        /// </summary>
        private static ZenvibexLogger _log = null;

		/// <summary>
		/// Guards the lazy creation in Instance so that concurrent first callers share one object.
		/// </summary>
		private static object _lockInstance = new object();

	    /// <summary>
	    /// Incremented under _lockTaskQueues, so the first task gets 1, the next 2, and so on; the
	    /// ids show up in the log lines that trace a task.
	    /// </summary>
	    private int _lastTaskId = 0;

        /// <summary>
        /// The only instance, created on first access to Instance.
        /// </summary>
        private static DatabaseQueue _instance;

        /// <summary>
        /// Both queues are read and written only under _lockTaskQueues; GetNextTask takes from this
        /// one only when the high-priority queue is empty.
        /// </summary>
        private Queue<DbTaskBase> _lowPriorityTasks = null;
	    private Queue<DbTaskBase> _highPriorityTasks = null;

        /// <summary>
        /// Auto-reset: a Set made while the worker is busy stays pending, so the next WaitOne
        /// returns at once instead of missing a task queued just after the queues looked empty.
        /// </summary>
        private AutoResetEvent _wakeupHandle = null;
        /// <summary>
        /// Set by StopProcessingTasks and cleared when ProcessTasks starts; the loop checks it
        /// between tasks and around each wait.
        /// </summary>
        private bool _isShuttingDown = false;

        /// <summary>
        /// Protects both queues, the id counter and the shared _taskIds builder.
        /// </summary>
        private object _lockTaskQueues = new object();

        private object _lockIsShuttingDown = new object();


        /// <summary>
        /// Reused by GetTaskIds for every log line, so it must only be touched under
        /// _lockTaskQueues; 255 is the initial capacity and it grows as needed.
        /// </summary>
        private StringBuilder _taskIds = new StringBuilder(255);

        /// <summary>
        /// Once true, ExecuteAsync aborts new tasks and the loop stops setting or waiting on the
        /// closed event.
        /// </summary>
        private bool _disposed = false;

        #region Event ProcessingError

        #region Event Data Class
        /// <summary>
        /// Carries the exception that ended ProcessTasks.
        /// </summary>
        public class ProcessingErrorArgs : EventArgs
        {
            public Exception Exception;
        }
        #endregion Event Data Class

        /// <summary>
        /// Raised on the worker thread, just before ProcessTasks returns after an exception that
        /// escaped the per-task handling.
        /// </summary>
        public delegate void ProcessingErrorsHandler(object source, ProcessingErrorArgs args);
        public event ProcessingErrorsHandler ProcessingError;
        /// <summary>
        /// Builds the argument object even when nobody subscribes; handlers run synchronously
        /// before the loop's finally block.
        /// </summary>
        private void OnProcessingError(Exception ex)
        {
            ProcessingErrorArgs args = new ProcessingErrorArgs();
            args.Exception = ex;
            if (ProcessingError != null)
            	ProcessingError(this, args);
        }

        #endregion Event ProcessingError

        // Queue is ready for use when this flag is true
        public bool HasShutDown { get; private set; }

        /// <summary>
        /// Private so that Instance is the only way to create the object. The queues start empty
        /// and the event unsignaled, so a worker started before any task blocks in WaitOne. The
        /// DbAccess is created later, by ProcessTasks.
        /// </summary>
        private DatabaseQueue()
        {
            _log = ZenvibexLogger.GetLogger();

		    _highPriorityTasks = new Queue<DbTaskBase>();
		    _lowPriorityTasks = new Queue<DbTaskBase>();

            _wakeupHandle = new AutoResetEvent(false);
            _isShuttingDown = false;

            HasShutDown = false;
        }	
	
		/// <summary>
		/// Lazy singleton; the lock makes the null check and the creation atomic, so two first
		/// callers cannot each build an instance.
		/// </summary>
		public static DatabaseQueue Instance
		{
			get
			{
				lock (_lockInstance)
				{
					if (_instance == null)
					{
						_instance = new DatabaseQueue();
					}
					
					return _instance;
				}
			}
		}

		/// <summary>
		/// Returns the next runnable task, or null when there is nothing left to run. Example: high
		/// queue [#5 completed, #6], low queue [#3] gives #5 discarded and #6 returned, while #3
		/// waits for a later call. Discarded tasks are dropped without TaskCompleted or TaskAborted
		/// being called.
		/// </summary>
		private DbTaskBase GetNextTask()
        {
            DbTaskBase task = null;
            bool go = false;
            lock (_lockTaskQueues)
            {
                while (!go)
                {
					// We could retrieve the tasks from the queues in any order but
					// the following applies high-priority tasks first, since it is
					// probably the most correct thing to do.
					if (_highPriorityTasks.Count > 0)
						task = _highPriorityTasks.Dequeue();
					else if (_lowPriorityTasks.Count > 0)
						task = _lowPriorityTasks.Dequeue();
					else
					{
						// Null makes ProcessTasks leave its inner loop and wait on the event.
						return null;
					}
						
                    // A null entry ends the current pass just as empty queues would.
                    if (task == null)
                    {
                        return null;
                    }
                    else if (task.Completed)
                    {
                        // task is completed
                        _log.Debug("DatabaseQueue: discarding a complete task (#{0})", task.TaskId);
                        // loop until we get a task for processing
                    }
                    else if (task.IsDisposed)
                    {
                        // task is disposed
                        _log.Debug("DatabaseQueue: discarding a disposed task (#{0})", task.TaskId);
                        // loop until we get a task for processing
                    }
                    else
                        go = true;
                }
            }

            return task;
        }

        /// <summary>
        /// Returns at once; results reach the caller only through the task object. A task is
        /// rejected with TaskAborted and 0 elapsed ms if the queue is stopping or disposed, or if
        /// the task is already complete. Otherwise it gets the next id, is queued by priority, and
        /// the worker is signalled.
        /// </summary>
        public void ExecuteAsync(DbTaskBase task, DbTaskPriority priority)
        {
            if (_isShuttingDown)
            {
                // After StopProcessingTasks, every new task is aborted here until ProcessTasks
                // runs again and clears the flag.
                task.TaskAborted("DatabaseQueue is shutting down", 0);
                return;
            }
            else if (_disposed)
            {
                task.TaskAborted("DatabaseQueue is disposed", 0);
                return;
            }
            else if (task.Completed)
            {
                task.TaskAborted("Task is already complete", 0);
                return;
            }

            string taskIdList;
            lock (_lockTaskQueues)
            {
                // The id is assigned and the task queued in the same lock, so within each queue
                // ids rise in dequeue order.
                _lastTaskId++;
                task.TaskId = _lastTaskId;

                if (priority == DbTaskPriority.High)
                {
                    _highPriorityTasks.Enqueue(task);
                }
				else
	                _lowPriorityTasks.Enqueue(task);
                // GetTaskIds takes the same lock again; Monitor locks are re-entrant, so this
                // thread does not block itself.
                taskIdList = GetTaskIds();
                _log.Debug("DatabaseQueue: #{2} Added task {0} to queue. Current tasks: #{1}", task.GetType().Name, taskIdList, task.TaskId);
            }

            // Skipped after Dispose because the event handle has been closed by then.
            if (!_disposed)
                _wakeupHandle.Set();
        }

        /// <summary>
        /// Sets the flag under its lock and wakes the worker so that a blocked WaitOne returns. The
        /// task being executed still finishes. Tasks left in the queues stay there and are neither
        /// completed nor aborted.
        /// </summary>
        public void StopProcessingTasks()
        {
            lock (_lockIsShuttingDown)
            {
                _isShuttingDown = true;
                if (!_disposed)
                    _wakeupHandle.Set();
            }
        }

        #region Tasks processing

        /// <summary>
        /// Blocking loop for a dedicated thread. It returns only on a stop request, on disposal or
        /// on an unexpected exception, and HasShutDown is set in every case. It can be called again
        /// after a stop, and it reuses the DbAccess created on the first run.
        /// </summary>
        public void ProcessTasks()
        {
            lock (_lockIsShuttingDown)
            {
                // Clearing the flag here means a StopProcessingTasks made before this call has no
                // effect.
                _isShuttingDown = false;
            }

            try
            {
                try
                {
                    DbTaskBase task = null;

                    // Created on the worker's first run and kept for later runs; Close and Dispose
                    // rely on it being set by then.
                    if (_dbAccess == null)
                        _dbAccess = new DbAccess();

                    // Repeat until app exits
                    while (!_isShuttingDown)
                    {
                        // One stopwatch per wake-up, reset after every task so each task's timing
                        // starts at zero.
                        Stopwatch watch = new Stopwatch();

                        // Work until there are tasks in the queue
                        while ((task = GetNextTask()) != null)
                        {
                            try
                            {
                                #region Execute task
                                try
                                {
                                    watch.Start();

                                    // Failures inside the data calls are caught here, stored on
                                    // the task, and the task is still reported as completed. The
                                    // outer catch only handles failures in the bookkeeping that
                                    // follows, and reports those with TaskAborted.
                                    try
                                    {
                                        #region DbTaskStoreEvent
                                        // The first matching type test wins, so a subclass must be
                                        // tested before its base type. A new task type needs its
                                        // own branch here; without one it reaches the unknown-task
                                        // branch and is completed with no result.
                                        if (task is DbTaskStoreEvent)
                                        {
                                            DbTaskStoreEvent taskStoreEvent = task as DbTaskStoreEvent;
                                            EventDalDb.StoreEvent(_dbAccess, taskStoreEvent.EventType, taskStoreEvent.SocketCode, taskStoreEvent.EventValue);
                                        }
                                        #endregion DbTaskStoreEvent

                                        #region DbTaskGetChargingId
                                        else if (task is DbTaskGetChargingId)
                                        {
                                            DbTaskGetChargingId taskGetChargingId = task as DbTaskGetChargingId;
                                            taskGetChargingId.Result = ChargingDal.GetChargingId(_dbAccess, taskGetChargingId.UserId);
                                        }
                                        #endregion DbTaskGetChargingId

                                        #region DbTaskCloseChargingRecord
                                        else if (task is DbTaskCloseChargingRecord)
                                        {
                                            DbTaskCloseChargingRecord taskCloseChargingRecord = task as DbTaskCloseChargingRecord;
                                            ChargingDal.CloseChargingRecord(_dbAccess, taskCloseChargingRecord.ChargingId, taskCloseChargingRecord.ChargingEndedUtc);
                                        }
                                        #endregion DbTaskCloseChargingRecord

                                        #region DbTaskAddOrUpdateLoadProfileData
                                        else if (task is DbTaskAddOrUpdateLoadProfileData)
                                        {
                                            DbTaskAddOrUpdateLoadProfileData taskAddOrUpdateLoadProfileData = task as DbTaskAddOrUpdateLoadProfileData;
                                            ChargingDal.AddOrUpdateLoadProfileData(_dbAccess, 
                                                taskAddOrUpdateLoadProfileData.TimeStampUTC, 
                                                taskAddOrUpdateLoadProfileData.ChargingId, 
                                                taskAddOrUpdateLoadProfileData.EnergyActive,
                                                taskAddOrUpdateLoadProfileData.TariffTypeId,
                                                taskAddOrUpdateLoadProfileData.Cost);
                                        }
                                        #endregion DbTaskAddOrUpdateLoadProfileData

                                        #region DbTaskCalculateChargingSums
                                        else if (task is DbTaskCalculateChargingSums)
                                        {
                                            DbTaskCalculateChargingSums taskCalculateChargingSums = task as DbTaskCalculateChargingSums;

                                            // The stopwatch is not reset between these three
                                            // steps, so each debug line shows the total elapsed
                                            // time since the task started, not the time of that
                                            // step.
                                            ChargingDal.CloseChargingRecords(_dbAccess, watch);
                                            _log.Debug("After CloseChargingRecords: {0} ms", watch.ElapsedMilliseconds);

                                            ChargingDal.WriteSumsForCharging(_dbAccess, taskCalculateChargingSums.StartOfLastIntervalUTC);
                                            _log.Debug("After WriteSumsForCharging ({0}): {1} ms", taskCalculateChargingSums.StartOfLastIntervalUTC.ToLongDateString(), watch.ElapsedMilliseconds);

                                            ChargingDal.WriteConsumedEnergySums(_dbAccess);
                                            _log.Debug("After WriteConsumedEnergySums: {0} ms", watch.ElapsedMilliseconds);
                                        }
                                        #endregion DbTaskCalculateChargingSums

                                        #region DbTaskDeleteOldRecords
                                        else if (task is DbTaskDeleteOldRecords)
                                        {
                                            DbTaskDeleteOldRecords taskDeleteOld = task as DbTaskDeleteOldRecords;
                                            // Events, consumed-energy rows and charging records
                                            // are pruned in this order; only the last step uses
                                            // the cutoff carried by the task.
                                            EventDalDb.DeleteOldEvents(_dbAccess);
                                            ChargingDal.DeleteOldRecords(_dbAccess, "ConsumedEnergy", "ConsumedEnergyId", 7308);
                                            ChargingDal.DeleteOldChargingRecords(_dbAccess, taskDeleteOld.CutoffDateForChargingRecordsUtc);
                                        }
                                        #endregion DbTaskDeleteOldRecords

                                        #region DbTaskGetDashboardData
                                        else if (task is DbTaskGetDashboardData)
                                        {
                                            DbTaskGetDashboardData taskGetCurrentChargingInfo = task as DbTaskGetDashboardData;
                                            DashboardDataBundle data = new DashboardDataBundle();
                                            data.BasicChargingData = ChargingDal.GetLastFinishedCharging(_dbAccess);
                                            data.ThisMonthStats = ChargingDal.GetMonthlyStatistics(_dbAccess, DateTime.Now);
                                            // Uses local time, and AddMonths clamps the day: 31
                                            // March becomes the last day of February, so this
                                            // always lands in the previous month.
                                            DateTime prevMonthDate = DateTime.Now.AddMonths(-1);
                                            data.PreviousMonthStats = ChargingDal.GetMonthlyStatistics(_dbAccess, prevMonthDate);
                                            taskGetCurrentChargingInfo.Result = data;
                                        }
                                        #endregion DbTaskGetDashboardData

                                        #region DbTaskGetChargingDataForGraph
                                        else if (task is DbTaskGetChargingDataForGraph)
                                        {
                                            DbTaskGetChargingDataForGraph taskGetChargingDataForGraph = task as DbTaskGetChargingDataForGraph;
                                            taskGetChargingDataForGraph.Result = ChargingDal.GetChargingDataForGraph(_dbAccess, taskGetChargingDataForGraph.ReportType, taskGetChargingDataForGraph.ReportInterval, taskGetChargingDataForGraph.Year, taskGetChargingDataForGraph.Month, taskGetChargingDataForGraph.UseMultipleTariffs);
                                        }
                                        #endregion DbTaskGetChargingDataForGraph

                                        #region DbTaskGetChargingList
                                        else if (task is DbTaskGetChargingList)
                                        {
                                            DbTaskGetChargingList taskGetChargingList = task as DbTaskGetChargingList;
                                            taskGetChargingList.Result = ChargingDal.GetChargingList(_dbAccess, taskGetChargingList.Year, taskGetChargingList.Month);
                                        }
                                        #endregion DbTaskGetChargingList

                                        #region DbTaskGetChargingSchedule
                                        else if (task is DbTaskGetChargingSchedule)
                                        {
                                            DbTaskGetChargingSchedule taskGetChargingSchedule = task as DbTaskGetChargingSchedule;
                                            taskGetChargingSchedule.Result = LocalChargingScheduleDal.GetChargingSchedule(_dbAccess, taskGetChargingSchedule.ScheduleType, taskGetChargingSchedule.MinChargingCurrent);
                                        }
                                        #endregion DbTaskGetChargingSchedule

                                        #region DbTaskUpdateChargingSchedule
                                        else if (task is DbTaskUpdateChargingSchedule)
                                        {
                                            DbTaskUpdateChargingSchedule taskUpdateChargingSchedule = task as DbTaskUpdateChargingSchedule;
                                            taskUpdateChargingSchedule.Result = LocalChargingScheduleDal.UpdateChargingSchedule(_dbAccess, taskUpdateChargingSchedule.ScheduleType, 
                                                taskUpdateChargingSchedule.MinChargingCurrent, taskUpdateChargingSchedule.MaxChargingCurrent);
                                        }
                                        #endregion DbTaskUpdateChargingSchedule

                                        #region DbTaskSaveChargingSchedule
                                        else if (task is DbTaskSaveChargingSchedule)
                                        {
                                            DbTaskSaveChargingSchedule taskSaveChargingSchedule = task as DbTaskSaveChargingSchedule;
                                            taskSaveChargingSchedule.Result = LocalChargingScheduleDal.SaveChargingSchedule(_dbAccess, taskSaveChargingSchedule.ScheduleType, taskSaveChargingSchedule.Values);
                                        }
                                        #endregion DbTaskSaveChargingSchedule

                                        #region DbTaskGetScheduledMaxCurrent
                                        else if (task is DbTaskGetScheduledMaxCurrent)
                                        {
                                            DbTaskGetScheduledMaxCurrent taskGetScheduledMaxCurrent = task as DbTaskGetScheduledMaxCurrent;
                                            taskGetScheduledMaxCurrent.Result = LocalChargingScheduleDal.GetScheduledMaxCurrent(_dbAccess, taskGetScheduledMaxCurrent.MinChargingCurrent);
                                        }
                                        #endregion DbTaskGetScheduledMaxCurrent
                            
                                        #region DbTaskGetLifetimeConsumedEnergy
                                        else if (task is DbTaskGetLifetimeConsumedEnergy)
                                        {
                                            DbTaskGetLifetimeConsumedEnergy taskGetLifeTimeConsumedEnergy = task as DbTaskGetLifetimeConsumedEnergy;                                    
                                            taskGetLifeTimeConsumedEnergy.Result = ChargingDal.GetCarbonFootprintData(_dbAccess);
                                        }
                                        #endregion DbTaskGetLifetimeConsumedEnergy

                                        #region DbTaskGetUserByIdentification
                                        else if (task is DbTaskGetUserByIdentification)
                                        {
                                            DbTaskGetUserByIdentification taskGetUserByIdentification = task as DbTaskGetUserByIdentification;
                                            taskGetUserByIdentification.Result = UserDal.GetUserByIdentification(_dbAccess, 
                                                taskGetUserByIdentification.IdentificationCode, 
                                                taskGetUserByIdentification.IdentificationType);
                                        }
                                        #endregion DbTaskGetUserByIdentification

                                        #region DbTaskGetUsers
                                        else if (task is DbTaskGetUsers)
                                        {
                                            DbTaskGetUsers taskGetUsers = task as DbTaskGetUsers;
                                            taskGetUsers.Result = UserDal.GetUsers(_dbAccess);
                                        }
                                        #endregion DbTaskGetUsers

                                        #region DbTaskAddOrUpdateUser
                                        else if (task is DbTaskAddOrUpdateUser)
                                        {
                                            DbTaskAddOrUpdateUser taskAddOrUpdateUser = task as DbTaskAddOrUpdateUser;
                                            // A null user yields false without touching the
                                            // database. A UserId of zero or less is added as a new
                                            // user; a positive id updates an existing user.
                                            if (taskAddOrUpdateUser.User == null)
                                                taskAddOrUpdateUser.Result = false;
                                            else if (taskAddOrUpdateUser.User.UserId <= 0)
                                                taskAddOrUpdateUser.Result = UserDal.AddUser(_dbAccess, taskAddOrUpdateUser.User);
                                            else
                                                taskAddOrUpdateUser.Result = UserDal.UpdateUser(_dbAccess, taskAddOrUpdateUser.User);
                                        }
                                        #endregion DbTaskAddOrUpdateUser

                                        #region DbTaskDeleteUser
                                        else if (task is DbTaskDeleteUser)
                                        {
                                            DbTaskDeleteUser taskDeleteUser = task as DbTaskDeleteUser;
                                            taskDeleteUser.Result = UserDal.DeleteUser(_dbAccess, taskDeleteUser.UserId);
                                        }
                                        #endregion DbTaskDeleteUser

                                        #region DbTaskGetRatioDailyCharge
                                        else if (task is DbTaskGetRatioDailyCharge)
                                        {
                                            DbTaskGetRatioDailyCharge taskGetRatioDailyCharge = task as DbTaskGetRatioDailyCharge;
                                            taskGetRatioDailyCharge.Result = ChargingDal.GetRatioDailyCharge(_dbAccess);
                                        }
                                        #endregion DbTaskGetRatioDailyCharge

                                        #region DbTaskGetPercentOfHighTariffCharging
                                        else if (task is DbTaskGetPercentOfHighTariffCharging)
                                        {
                                            DbTaskGetPercentOfHighTariffCharging taskGetPercentOfHighTariffCharging = task as DbTaskGetPercentOfHighTariffCharging;
                                            taskGetPercentOfHighTariffCharging.Result = ChargingDal.GetPercentOfHighTariffCharging(_dbAccess);
                                        }
                                        #endregion DbTaskGetPercentOfHighTariffCharging

                                        else
                                        {
                                            // The task is still passed to TaskCompleted below,
                                            // with no result and no exception set.
                                            _log.Error("DatabaseQueue: Unknown task: " + task.GetType().FullName);
                                        }
                                    }
                                    catch (Exception tex)
                                    {
                                        _log.ErrorException("DatabaseQueue: Error while processing task " + task.GetType().Name, tex);
                                        // The task is then completed normally, so callers must
                                        // check Exception to tell success from failure.
                                        task.Exception = tex;
                                    }

                                    watch.Stop();

                                    // Only tasks over 5000 ms are logged as warnings.
                                    if (watch.ElapsedMilliseconds > 5000)
                                    {
                                        _log.Warn("DatabaseQueue: #{2} Task {0} took {1} ms", task.GetType().Name, watch.ElapsedMilliseconds.ToString(), task.TaskId);
                                    }

                                    // A task disposed while it ran gets no notification; its
                                    // results are dropped.
                                    if (task.IsDisposed)
                                    {
                                        _log.Warn("DatabaseQueue: finished processing a disposed task: #{0} {1}. Discarding results.", task.TaskId, task.GetType().Name);
                                    }
                                    else
                                    {
                                        task.TaskCompleted(watch.ElapsedMilliseconds);
                                    }
                                }
                                #endregion Execute task

                                #region Catch task exception
                                catch (Exception ex)
                                {
                                    // Wrapped so that a failure while logging or in TaskAborted
                                    // cannot escape and end the worker loop.
                                    try
                                    {
                                        _log.ErrorException("Exception while executing task #" + task.TaskId + " " + task.GetType().Name, ex);

                                        if (task.IsDisposed)
                                        {
                                            _log.Warn("DatabaseQueue: aborted processing a disposed task: #{0} {1}. Discarding results.", task.TaskId, task.GetType().Name);
                                        }
                                        else
                                            task.TaskAborted(ex.GetType().Name, watch.ElapsedMilliseconds);
                                    }
                                    catch { }
                                }
                                #endregion Catch task exception
                            }
                            finally
                            {
                                watch.Reset();
                            }

                            // Checked after each task, so a stop or disposal takes effect between
                            // tasks and leaves the rest queued.
                            if (_isShuttingDown || _disposed)
                            {
                                break;
                            }

                        } // while ((task = GetNextTask()) != null)

                        if (_isShuttingDown || _disposed)
                            // No need to wait for the handle - we have been told to exit
                            return;

                        // If a task arrived during the pass just finished, the event is already
                        // signalled and this returns at once, and the queues are read again.
                        _wakeupHandle.WaitOne();

                        if (_isShuttingDown || _disposed)
                            // No need to wait for the handle - we are told to stop
                            return;
                    } // while (!_isShuttingDown)
                } // try

                #region Catch queue exception
                catch (Exception ex)
                {
                    // Reached for failures outside the per-task handling, such as creating
                    // DbAccess or the calls that fetch the next task or wait; the loop ends and
                    // subscribers are told.
                    _log.ErrorException("", ex);
                    OnProcessingError(ex);
                }
                #endregion Catch queue exception
            }
            finally
            {
                // Set however ProcessTasks ends; nothing in this class sets it back to false.
                HasShutDown = true;
                _log.Debug("DatabaseQueue has shut down");
            }
        }

        #endregion Tasks processing

        /// <summary>
        /// Lists the queued ids, high priority first, in dequeue order: queues [7, 9] and [4] give
        /// "HIGH 7 9 LOW 4 ", and empty queues give "none". It must hold the lock because it fills
        /// the shared builder.
        /// </summary>
        private string GetTaskIds()
        {
            lock (_lockTaskQueues)
            {
                _taskIds.Length = 0;

                if (_highPriorityTasks.Count + _lowPriorityTasks.Count == 0)
                    _taskIds.Append("none");
				else
				{
					DbTaskBase[] tasksHigh = null;
					DbTaskBase[] tasksLow = null;
	                tasksHigh = _highPriorityTasks.ToArray();
	                tasksLow = _lowPriorityTasks.ToArray();

	                if (tasksHigh.Length > 0)
	                {
	                    _taskIds.Append("HIGH ");
	                    for (int i = 0; i < tasksHigh.Length; i++)
	                    {
	                        _taskIds.Append(tasksHigh[i].TaskId).Append(" ");
	                    }
	                }

	                if (tasksLow.Length > 0)
	                {
	                    _taskIds.Append("LOW ");
	                    for (int i = 0; i < tasksLow.Length; i++)
	                    {
	                        _taskIds.Append(tasksLow[i].TaskId).Append(" ");
	                    }
	                }
	            }
	            
                return _taskIds.ToString();
            }
        }

        // This is required at app shutdown for proper disposal of resources
        // Externally Close() method is called upon app shutdown
        // Internally Dispose() method is called for final release of resources
        DbAccess _dbAccess;
        /// <summary>
        /// Asks the worker to stop and then closes the connection object straight away; it does not
        /// wait for the task in progress to finish.
        /// </summary>
        public void Close()
        {
            StopProcessingTasks();
            _dbAccess.Close();
        }

        /// <summary>
        /// Releases the event and the DbAccess, then suppresses the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Runs only if Dispose was never called, since Dispose suppresses finalization.
        /// </summary>
        ~DatabaseQueue()
        {
            Dispose(false);
        }

        /// <summary>
        /// The _disposed flag makes repeat calls do nothing. Each release has its own try, so a
        /// failure in one does not skip the other. The flag is set only after both have been
        /// attempted. The disposing argument decides only whether finalization is suppressed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _log.Debug("Disposing DatabaseQueue");

                try
                {
                    _wakeupHandle.Close();
                }
                catch { }

                try
                {
                    _dbAccess.Dispose();
                }
                catch { }

                _disposed = true;
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
    }
}
