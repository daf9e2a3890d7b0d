/*
 * Keeps one schedule store per charging socket, loads it from an XML file on the device's flash
 * storage, and arms a one-shot timer for the next moment the active schedule changes. Static entry
 * points (Add, Remove, TriggerScheduleChange) find or create the socket's manager through
 * GetManager. They change its cyclic and one-time lists through MergeAndRemoveOld or direct
 * removal, save the whole store, and then call OnSchedulesChanged. OnSchedulesChanged raises
 * ScheduleChanged and recomputes the next change from GetActiveSchedule and the sorted lists. When
 * the timer fires, the same recomputation runs again, so each change arms the timer for the one
 * after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using System.Threading;
using System.Xml.Serialization;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
    /// <summary>
    /// Instances come only from GetManager because the constructor is private, so each socket code
    /// has at most one manager in the static registry.
    /// </summary>
    public class DsmScheduleManager
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Minus one millisecond is the value Timer treats as infinite; UpdateScheduleChangeTimer
        /// also reads it as a negative span and stops the timer.
        /// </summary>
        private readonly static TimeSpan InfiniteTimeSpan = TimeSpan.FromMilliseconds(-1);

        /// <summary>
        /// One-shot: every Change call passes an infinite period, so the timer fires once and must
        /// be re-armed by OnSchedulesChanged.
        /// </summary>
        private Timer _scheduleChangeTimer = null;

        /// <summary>
        /// Raised with null event args, before the timer is re-armed for the following change.
        /// </summary>
        public event EventHandler ScheduleChanged;

        static object _lockManagers = new object();
        /// <summary>
        /// Registry of managers keyed by socket code, guarded by _lockManagers.
        /// </summary>
        static Dictionary<string, DsmScheduleManager> _managers = new Dictionary<string, DsmScheduleManager>();

        /// <summary>
        /// Guards file reads and writes and the list pruning and merging that rebuild
        /// _socketSchedules lists.
        /// </summary>
        object _lockCurrent = new object();
        /// <summary>
        /// Serializes next-change computations, which prune and reassign the stored lists through
        /// GetActiveSchedule.
        /// </summary>
        object _lockGetNextScheduleChange = new object();

        /// <summary>
        /// Holds both schedule lists; RemoveOld leaves them sorted by ScheduleStart, which
        /// GetScheduleAfter and the backward scans in GetActiveSchedule rely on.
        /// </summary>
        SocketDsmSchedule _socketSchedules;

        private string _socketCode;

        /// <summary>
        /// Returns the cached manager for a socket code or creates it, which loads its file and
        /// arms its timer on first use.
        /// </summary>
        public static DsmScheduleManager GetManager(string socketCode)
        {
            try
            {
                lock (_lockManagers)
                {
                    if (_managers.ContainsKey(socketCode))
                        return _managers[socketCode];
                    else
                    {
                        // Created and added inside the lock so two callers asking for the same new
                        // code cannot build two managers.
                        DsmScheduleManager manager = new DsmScheduleManager(socketCode);
                        _managers.Add(socketCode, manager);
                        return manager;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                // Callers treat null as "skip this socket"; Add and Remove both check for it.
                return null;
            }
        }

        private DsmScheduleManager(string socketCode)
        {
            try
            {
                _socketCode = socketCode;
                // The timer is created disabled before anything else, because
                // UpdateScheduleChangeTimer calls Change on it and needs it to exist.
                _scheduleChangeTimer = new Timer(ScheduleChangeTimer_Tick, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                _socketSchedules = GetSchedulesFromFile(socketCode);
                // Uses the loaded schedules to find when the first change after start-up is due;
                // null means nothing further is scheduled.
                var nextScheduleChange = GetNextScheduleChange();
                if (!nextScheduleChange.HasValue)
                    _log.Debug("DsmScheduleManager.ctor: _scheduleChangeTimer not active");
                else
                {
                    // GetNextScheduleChange already drops past times, so this span is normally not
                    // negative.
                    TimeSpan remainingTotime = nextScheduleChange.Value.Subtract(DateTime.Now);
                    _log.Debug("DsmScheduleManager.ctor: _scheduleChangeTimer scheduled in timespan {0}", remainingTotime);
                    UpdateScheduleChangeTimer(remainingTotime, "from constructor");
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        private void ScheduleChangeTimer_Tick(object notUsed)
        {
            // Same lock object as OnSchedulesChanged, which locks it again on this thread; Monitor
            // locks are re-entrant, so the nested lock does not block.
            lock (_scheduleChangeTimer)
            {
                OnSchedulesChanged("ScheduleChangeTimer_Tick");
            }
        }

        #region Scedule handling

        /// <summary>
        /// A missing file, or one that fails to deserialize, yields a new empty store for the
        /// socket instead of an error.
        /// </summary>
        private SocketDsmSchedule GetSchedulesFromFile(string socketCode)
        {
            lock (_lockCurrent)
            {
                FileStream f = null;
                SocketDsmSchedule schedules = null;
                string fileName = GetFileName(socketCode);
                if (File.Exists(fileName))
                {
                    try
                    {
                        // The empty default namespace must match the one WriteToFile serializes
                        // with, or the saved file would not read back.
                        XmlSerializer deserializer = new XmlSerializer(typeof(SocketDsmSchedule), string.Empty);
                        f = File.OpenRead(fileName);
                        schedules = deserializer.Deserialize(f) as SocketDsmSchedule;
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Exception while reading file " + fileName, ex);
                    }
                    finally { if (f != null) f.Close(); }

                }
                // Covers both a missing file and a failed or non-matching deserialization.
                if (schedules == null)
                    schedules = new SocketDsmSchedule() { ChSocCode = socketCode };
                return schedules;
            }
        }

        private string GetFileName(string socketCode)
        {
            // For socket code "1" this gives NANDFlash/Zenvibex/DsmSchedule_1.xml, relative to the
            // process working directory.
            string fileName =  @"NANDFlash/Zenvibex/DsmSchedule_" + socketCode +  ".xml";
            return fileName;
        }

        /// <summary>
        /// Saves the whole store to the file named from its own ChSocCode; failures are logged and
        /// not thrown, so the in-memory lists can differ from the file afterwards.
        /// </summary>
        private void WriteToFile(SocketDsmSchedule schedules)
        {
            lock (_lockCurrent)
            {
                StreamWriter f = null;
                string fileName = GetFileName(schedules.ChSocCode);
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(SocketDsmSchedule), string.Empty);
                    // File.CreateText truncates an existing file, so each write replaces the
                    // previous content.
                    f = File.CreateText(fileName);
                    serializer.Serialize(f, schedules);
                    f.Flush();
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Error while writing to " + fileName, ex);
                }
                finally { if (f != null) f.Close(); }
            }
        }

        /// <summary>
        /// Finds the schedule in force at startTime; a one-time schedule overrides any cyclic one.
        /// Both lists are pruned relative to DateTime.Now, not startTime.
        /// </summary>
        public DsmSchedule GetActiveSchedule(DateTime startTime)
        {
            
            // RemoveOld can return a new, sorted list, so the result is stored back; the scans
            // below depend on that ascending order.
            _socketSchedules.OneTime = RemoveOld(_socketSchedules.OneTime, DsmScheduleTypeEnum.OneTime);
            _socketSchedules.Cyclic = RemoveOld(_socketSchedules.Cyclic, DsmScheduleTypeEnum.Cyclic);

            DsmSchedule currentScheduleOneTime = null;
            // Scanning from the end finds the latest-starting one-time schedule that covers
            // startTime.
            for (int index = _socketSchedules.OneTime.Count - 1; index >= 0; index--)
            {
                // Only one-time schedules with an explicit ScheduleEnd can be active, and the
                // window is start inclusive, end exclusive.
                if (_socketSchedules.OneTime[index].ScheduleStart <= startTime &&
                    _socketSchedules.OneTime[index].ScheduleEnd.HasValue && _socketSchedules.OneTime[index].ScheduleEnd.Value > startTime)
                {
                    currentScheduleOneTime = _socketSchedules.OneTime[index];
                    break;
                }
            }
            if (currentScheduleOneTime != null)
            {
                _log.Debug("GetActiveSchedule returned OneTime schedule with id: {0}, starttime: {1}",
                    currentScheduleOneTime.Id,  currentScheduleOneTime.ScheduleStart);
                return currentScheduleOneTime;
            }


            DsmSchedule currentScheduleCyclic = null;
            // A cyclic schedule stays in force until a later one starts, so the latest cyclic
            // entry that has started wins.
            for (int index = _socketSchedules.Cyclic.Count - 1; index >= 0; index--)
            {
                if (_socketSchedules.Cyclic[index].ScheduleStart <= startTime)
                {
                    currentScheduleCyclic = _socketSchedules.Cyclic[index];
                    break;
                }
            }
            if (currentScheduleCyclic != null)
            {
                _log.Debug("GetActiveSchedule returned Cyclic schedule with id: {0}, starttime: {1}",
                    currentScheduleCyclic.Id, currentScheduleCyclic.ScheduleStart);
            }
            else
            {
                _log.Debug("GetActiveSchedule returned null");
            }

            return currentScheduleCyclic;
        }

        /// <summary>
        /// First Check OneTime then Cyclic
        /// </summary>
        private DsmSchedule GetEarlierSchedule(DsmSchedule firstSchedule, DsmSchedule secondSchedule)
        {
            // With one side null the other is returned, so two nulls give null.
            if (firstSchedule == null)
                return secondSchedule;
            if (secondSchedule == null)
                return firstSchedule;

            // On equal starts a one-time schedule wins: the second is returned only if it is
            // one-time, otherwise the first, whatever its type.
            if (firstSchedule.ScheduleStart == secondSchedule.ScheduleStart)
            {
                if (secondSchedule.ScheduleType == DsmScheduleTypeEnum.OneTime)
                    return secondSchedule;
                else
                    return firstSchedule;
            }

            if (firstSchedule.ScheduleStart < secondSchedule.ScheduleStart)
                return firstSchedule;
            return secondSchedule;

        }

        /// <summary>
        /// Schedules should be ordered by schedule_start
        /// </summary>
        private DsmSchedule GetScheduleAfter(List<DsmSchedule> schedules, DateTime earlierScheduleStart)
        {
            // Returns the first entry starting strictly after the given time, or null; with an
            // ascending list this is the next one to start.
            for (int i=0; i< schedules.Count; i++)
            {
                if (schedules[i].ScheduleStart > earlierScheduleStart)
                {
                    return schedules[i];
                }
            }
            return null;
        }

        /// <summary>
        /// 
        /// -If Active schedule: 
        ///     -- OneTime and no more OneTime schedule -> return OneTimeSchedule.ScheduleEnd
        ///     -- OneTime: Return Earlier of the next OneTime schedule schedule or OneTimeSchedule.ScheduleEnd
        ///     -- Cyclic: Return Earlier from OneTime.NextScheduleStart or Cyclic.NextScheduleStart 
        ///     
        /// If No Active schedules: return First.
        ///     
        /// </summary>
        private DateTime? GetNextScheduleChange()
        {
            lock (_lockGetNextScheduleChange)
            {
                DateTime? nextScheduleStart = null;
                try
                {
                    // Also prunes and sorts both lists before the branches below read them.
                    DsmSchedule activeSchedule = GetActiveSchedule(DateTime.Now);
                    if (activeSchedule == null)
                    {
                        // With nothing active, the candidates are the first cyclic entry and the first
                        // one-time entry still to start; the lists were just sorted by GetActiveSchedule.
                        var firstOneTime = GetScheduleAfter(_socketSchedules.OneTime, DateTime.Now);
                        var firstCyclic = _socketSchedules.Cyclic.FirstOrDefault();

                        // For equal starts the one-time candidate is chosen.
                        DsmSchedule earliest = GetEarlierSchedule(firstOneTime, firstCyclic);
                        if (earliest == null)
                            nextScheduleStart = null;
                        else
                            nextScheduleStart = earliest.ScheduleStart;
                    }
                    else
                    {
                        // A one-time window ends at its ScheduleEnd, unless another one-time
                        // schedule starts earlier and takes over.
                        if (activeSchedule.ScheduleType == DsmScheduleTypeEnum.OneTime)
                        {
                            DsmSchedule nextOneTime = GetScheduleAfter(_socketSchedules.OneTime, DateTime.Now);
                            // ScheduleEnd.Value is safe here because GetActiveSchedule only
                            // returns one-time entries that have an end.
                            if (nextOneTime == null)
                                nextScheduleStart = activeSchedule.ScheduleEnd.Value;
                            else if (nextOneTime.ScheduleStart < activeSchedule.ScheduleEnd)
                                nextScheduleStart = nextOneTime.ScheduleStart;
                            else
                                nextScheduleStart = activeSchedule.ScheduleEnd.Value;
                        }
                        else
                        {
                            var nextOneTime = GetScheduleAfter(_socketSchedules.OneTime, DateTime.Now);
                            // Searching after the active entry's start gives its successor, the
                            // cyclic entry that will replace it.
                            var nextCyclic = GetScheduleAfter(_socketSchedules.Cyclic, activeSchedule.ScheduleStart);
                            DsmSchedule earliest = GetEarlierSchedule(nextOneTime, nextCyclic);
                            if (earliest == null)
                                nextScheduleStart = null;
                            else
                                nextScheduleStart = earliest.ScheduleStart;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure leaves the timer unarmed instead of throwing into the
                    // constructor or the timer callback.
                    _log.ErrorException("", ex);
                    nextScheduleStart = null;
                }

                // A time already past cannot arm a timer, so it becomes null. For example, a
                // schedule end of 10:00 checked at 10:00:01 disarms the timer.
                if (nextScheduleStart.HasValue && nextScheduleStart.Value < DateTime.Now)
                    nextScheduleStart = null;
                    
                return nextScheduleStart;
            }
        }

        /// <summary>
        /// Merges incoming schedules into the stores of the sockets they name, then saves each
        /// store and raises its change handling.
        /// </summary>
        public static void Add(DsmSchedule[] data)
        {
            try
            {

                _log.Debug("*** Adding schedules:");
                if (data == null)
                {
                    _log.Debug("No schedules in data!");
                    return;
                }
                foreach (DsmSchedule schedule in data)
                {
                    _log.Debug(schedule.ToString());
                }
                _log.Debug("*** End of schedules to add");

                // One pass per distinct socket code in the input, each with its own schedules.
                var schedulesByChSoc = data.GroupBy(schedule => schedule.ChSocCode)
                                            .Select(g => new { ChSocCode = g.Key, Schedules = g });

                foreach (var chSocGroup in schedulesByChSoc)
                {
                    // Checked first, since a null code cannot match the supported socket and
                    // cannot key the registry.
                    if (chSocGroup.ChSocCode == null)
                    {
                        _log.Error("Got a schedule with ChSocCode = null");
                        continue;
                    }

                    // Only the socket of the first configured charging spot is accepted; schedules
                    // for any other code are logged and dropped.
                    if (chSocGroup.ChSocCode != ChStatSettings.Current.ChargingSpots[0].SocketCode)
                    {
                        _log.Warn("DsmScheduleManager: Schedule with unsupported ChSocCode {0} was skipped. Supported socket code is {1}", chSocGroup.ChSocCode, ChStatSettings.Current.ChargingSpots[0].SocketCode);
                        continue;
                    }

                    DsmScheduleManager manager = GetManager(chSocGroup.ChSocCode);
                    if (manager == null)
                        continue;

                    // Only Cyclic and OneTime entries are merged; entries of any other type are
                    // not stored.
                    var newCyclics = chSocGroup.Schedules.Where(s => ( s.ScheduleType == DsmScheduleTypeEnum.Cyclic));
                    // The merge can return a new list, so the result is written back to the store.
                    manager._socketSchedules.Cyclic = manager.MergeAndRemoveOld(newCyclics, manager._socketSchedules.Cyclic, DsmScheduleTypeEnum.Cyclic);

                    var newOnetimes = chSocGroup.Schedules.Where(s => (s.ScheduleType == DsmScheduleTypeEnum.OneTime));
                    manager._socketSchedules.OneTime = manager.MergeAndRemoveOld(newOnetimes, manager._socketSchedules.OneTime, DsmScheduleTypeEnum.OneTime);

                    // The file is saved before the change is raised, so listeners and the next
                    // start-up see the same lists.
                    manager.WriteToFile(manager._socketSchedules);
                    _log.Debug(manager._socketSchedules.ToString());

                    manager.OnSchedulesChanged("Schedule(s) added to soc" + chSocGroup.ChSocCode);
                }

            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        public class DsmScheduleIdComparer : IEqualityComparer<DsmSchedule>
        {
            public Boolean Equals(DsmSchedule x, DsmSchedule y)
            {
                return x.Id == y.Id;
            }

            public int GetHashCode(DsmSchedule obj)
            {
                return obj.Id;
            }
        }

        /// <summary>
        /// An id removes matching entries from every socket and ignores ChSocCode; otherwise a
        /// socket code removes that socket's entries; with neither, every list is cleared.
        /// </summary>
        public static void Remove(int? ChSocCode, int? id)
        {
            _log.Debug("*** Removing schedules: soc:{0}, id:{1}", ChSocCode, id);

            // Socket codes are built as the strings "1" up to this count, so the loops below visit
            // only socket "1".
            int rsocQuantity = 1;
            if (id.HasValue)
            {
                for (int rsocIndex = 1; rsocIndex <= rsocQuantity; rsocIndex++)
                {
                    var socCode = rsocIndex.ToString();
                    DsmScheduleManager manager = GetManager(socCode);
                    if (manager == null)
                        continue;
                    // Entries are matched by Id in both lists, since an id does not say which type
                    // it belongs to.
                    manager._socketSchedules.Cyclic.RemoveAll(x => x.Id == id && id != null);
                    manager._socketSchedules.OneTime.RemoveAll(x => x.Id == id && id != null);
                    manager.WriteToFile(manager._socketSchedules);
                    _log.Debug(manager._socketSchedules.ToString());
                    manager.OnSchedulesChanged("Schedule(s) removed from soc for id=" + id.ToString());
                }
            }
            else if (ChSocCode.HasValue)
            {
                // Converts the number to the same string form used as the registry key and stored
                // ChSocCode.
                string socCode = ChSocCode.ToString();
                DsmScheduleManager manager = GetManager(socCode);
                if (manager != null)
                {
                    manager._socketSchedules.Cyclic.RemoveAll(x => x.ChSocCode == socCode);
                    manager._socketSchedules.OneTime.RemoveAll(x => x.ChSocCode == socCode);
                    manager.WriteToFile(manager._socketSchedules);
                    _log.Debug(manager._socketSchedules.ToString());
                    manager.OnSchedulesChanged("Schedule(s) removed from soc" + socCode);
                }
            }
            else
            {
                for (int rsocIndex = 1; rsocIndex <= rsocQuantity; rsocIndex++)
                {
                    var socCode = rsocIndex.ToString();
                    DsmScheduleManager manager = GetManager(socCode);
                    if (manager == null)
                        continue;
                    // Clearing keeps the same list objects; the empty store is still written to
                    // the file so the removal survives a restart.
                    manager._socketSchedules.Cyclic.Clear();
                    manager._socketSchedules.OneTime.Clear();
                    manager.WriteToFile(manager._socketSchedules);
                    _log.Debug(manager._socketSchedules.ToString());
                    manager.OnSchedulesChanged("Schedule(s) removed from soc" + socCode);
                }
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Makes every existing manager raise its event and recompute its timer, for example after
        /// something outside this class changes.
        /// </summary>
        public static void TriggerScheduleChange(string reason)
        {
            lock (_lockManagers)
            {
                foreach (var dp in _managers)
                {
                    // Runs while _lockManagers is held, so GetManager calls from other threads
                    // wait until all handlers return.
                    dp.Value.OnSchedulesChanged(reason);
                }
            }
        }

        /// <summary>
        /// Notifies subscribers first, then computes the next change and re-arms or stops the
        /// timer.
        /// </summary>
        private void OnSchedulesChanged(string reason)
        {
            _log.Debug("OnSchedulesChanged soc{0} reason: {1}", _socketCode, reason);
            if (ScheduleChanged != null)
                ScheduleChanged(this, null);

            // Shares its lock object with the timer callback, so a tick and an explicit change
            // cannot re-arm the timer at the same time.
            lock (_scheduleChangeTimer)
            {
                var nextScheduleChange = GetNextScheduleChange();
                if (!nextScheduleChange.HasValue)
                {
                    _log.Debug("OnSchedulesChanged: GetNextScheduleChange returned null");
                    // The minus-one-millisecond span makes UpdateScheduleChangeTimer stop the
                    // timer.
                    UpdateScheduleChangeTimer(InfiniteTimeSpan, "OnSchedulesChanged: GetNextScheduleChange returned null");
                }
                else
                {
                    TimeSpan remainingTotime = nextScheduleChange.Value.Subtract(DateTime.Now);
                    _log.Debug("OnSchedulesChanged: GetNextScheduleChange returned {0}, timespan is {1}", nextScheduleChange.Value.ToString(), remainingTotime.ToString());

                    // This millisecond value only feeds the log line below.
                    int inMs = (int)remainingTotime.TotalMilliseconds;
                    _log.Debug("OnSchedulesChanged: time: {0} now: {1} timespan ms: {2} ms var: {3}", 
                        nextScheduleChange.Value.ToString(), DateTime.Now.ToString(), remainingTotime.TotalMilliseconds, inMs);
                    UpdateScheduleChangeTimer(remainingTotime, "OnSchedulesChanged");
                }
            }
        }

        /// <summary>
        /// A negative span stops the timer; any other span arms a single firing, capped at thirty
        /// days.
        /// </summary>
        private void UpdateScheduleChangeTimer(TimeSpan startAfter, string reason)
        {
            if (startAfter.TotalMilliseconds < 0)
            {
                _log.Debug("_scheduleChangeTimer stopped due to negative timespan: {0} ms. Reason: {1}", startAfter.TotalMilliseconds, reason);
                _scheduleChangeTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
            else
            {
                // Keeps the due time within the range Timer.Change accepts; for a later change the
                // timer fires at thirty days and that tick computes and arms the rest.
                if (startAfter.TotalDays > 30)
                {
                    _log.Info("UpdateScheduleChangeTimer startAfter is more than 30 days (actual: {0}). Changing to 30 days.", startAfter.ToString());
                    startAfter = new TimeSpan(30, 0, 0, 0);
                }
                _log.Debug("_scheduleChangeTimer will start after timespan {0}. Reason: {1}", startAfter, reason);
                // An infinite period makes this a single firing; the tick's OnSchedulesChanged
                // call sets the next one.
                _scheduleChangeTimer.Change(startAfter, InfiniteTimeSpan);
            }
        }
        #endregion

        #region Merge Algorithm
        /// <summary>
        /// The merged result is discarded; the target list itself changes only when it is empty on
        /// entry, because the new entries are then appended to it in place.
        /// </summary>
        public void TestMerge(IEnumerable<DsmSchedule> newSchedules, List<DsmSchedule> target, DsmScheduleTypeEnum type)
        {
            MergeAndRemoveOld(newSchedules, target, type);
        }

        /// <summary>
        /// Merge newSchedules into old and remove expired schedules
        /// </summary>
        private List<DsmSchedule> MergeAndRemoveOld(IEnumerable<DsmSchedule> newSchedules, List<DsmSchedule> oldSchedules, DsmScheduleTypeEnum type)
        {
            // remove expired schedules from oldSchedules
            if (type == DsmScheduleTypeEnum.OneTime)
            {
                oldSchedules = RemoveOld(oldSchedules, DsmScheduleTypeEnum.OneTime);
            }


            // Returns the old list unchanged, or pruned for the one-time type, when there is
            // nothing to add.
            if (newSchedules == null || newSchedules.Count() == 0)
                return oldSchedules;

            List<DsmSchedule> merged = null;

            StringBuilder sb = new StringBuilder();

            // Sorting, union and pruning all run under _lockCurrent, the lock used for file I/O
            // and RemoveOld.
            lock (_lockCurrent)
            {

                sb.Append("MergeAndRemoveOld (socket ").Append(_socketSchedules.ChSocCode);
                sb.Append(")\n Existing ").Append(type.ToString()).Append(" Schedule IDs: (");

                for (int idx = 0; idx < oldSchedules.Count; idx++)
                {
                    sb.Append(oldSchedules[idx].Id.ToString()).Append(", ");
                }
                sb.Append(")\n");

                // order newSchedules by timestamp ascending
                newSchedules = newSchedules.OrderBy(s => s.ScheduleStart);

                sb.Append(" New ").Append(type.ToString()).Append(" Schedule IDs: (");
                foreach (var schedule in newSchedules)
                {
                    sb.Append(schedule.Id.ToString()).Append(", ");
                }
                sb.Append(")\n");

                // With no old entries, the sorted new entries go straight into the existing list
                // object, which is also the return value.
                if (oldSchedules.Count() == 0)
                {
                    oldSchedules.AddRange(newSchedules);
                    merged = oldSchedules;
                }
                else
                {

                    // create a distinct set of schedules from old and new, where new take precedence
                    var unifiedShedules = newSchedules.Union(oldSchedules, new DsmScheduleIdComparer());

                    // Order by timestamp ascending
                    merged = unifiedShedules.OrderBy(s => s.ScheduleStart).ToList();

                    // Counts leading cyclic entries to drop. The loop stops at the second-to-last
                    // entry, so the latest cyclic schedule is never dropped.
                    int expiredSchedulesCount = 0;

                    // skip exipred schedules and the schedule that is in current period
                    for (int idx = 0; type == DsmScheduleTypeEnum.Cyclic && idx < merged.Count - 1; idx++)
                    {
                        // A cyclic schedule that started in the past counts as expired only when its
                        // successor has also started. The one that began most recently before now
                        // is kept as the current period.
                        if ((merged[idx].ScheduleStart < DateTime.Now)
                            // if next schedule starts before now then schedule is expired
                            && (merged[idx + 1].ScheduleStart < DateTime.Now))
                        {
                            expiredSchedulesCount++;
                        }
                        else
                        {
                            // next schedule is in future, so this is the current one and is not expired 
                            break;
                        }
                    }

                    // Only a leading run is dropped; because the list is sorted, those are the
                    // oldest entries.
                    merged.RemoveRange(0, expiredSchedulesCount);
                    // Prunes the merged one-time list by end time, which also sorts it again.
                    if (type == DsmScheduleTypeEnum.OneTime)
                        merged = RemoveOld(merged, DsmScheduleTypeEnum.OneTime);

                }

                sb.Append(" Merged Schedule IDs: (");
                for (int idx = 0; idx < merged.Count; idx++)
                {
                    sb.Append(merged[idx].Id.ToString()).Append(", ");
                }
                sb.Append(")\n");

                Utils.Debug(_log, sb.ToString());
            }

            return merged;
        }

        /// <summary>
        /// Sorts the list by start and drops the leading entries that are no longer needed; a null
        /// or empty list is returned as is, without a copy.
        /// </summary>
        private List<DsmSchedule> RemoveOld(List<DsmSchedule> oldSchedules, DsmScheduleTypeEnum type)
        {
            if (oldSchedules == null || oldSchedules.Count() == 0)
                return oldSchedules;
            List<DsmSchedule> results = null;

            // Same lock as MergeAndRemoveOld, which calls this while already holding it; re-entry
            // on the same thread does not block.
            lock (_lockCurrent)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("RemoveOld (socket ").Append(_socketSchedules.ChSocCode);
                sb.Append(")\n Existing ").Append(type.ToString()).Append(" Schedule IDs: (");

                for (int idx = 0; idx < oldSchedules.Count; idx++)
                {
                    sb.Append(oldSchedules[idx].Id.ToString()).Append(", ");
                }
                sb.Append(")\n");

                // order oldSchedules by timestamp ascending
                results = oldSchedules.OrderBy(s => s.ScheduleStart).ToList();

                // Number of leading entries to remove from the sorted copy.
                int expiredSchedulesCount = 0;

                // A cyclic check reads the next entry, so its loop stops one early; a one-time
                // check looks at each entry alone.
                var lastIndex = type == DsmScheduleTypeEnum.Cyclic ? results.Count - 1 : results.Count;

                for (int idx = 0; idx < lastIndex; idx++)
                {

                    if (type == DsmScheduleTypeEnum.Cyclic)
                    {
                        // Starts 08:00, 10:00 and 12:00 at 11:00: 08:00 is dropped because 10:00
                        // has started, and the loop stops at 10:00 because 12:00 has not, so 10:00
                        // stays as the current period.
                        if ((results[idx].ScheduleStart < DateTime.Now)
                            // if next schedule starts before now then schedule is expired
                            && (results[idx + 1].ScheduleStart < DateTime.Now))
                        {
                            expiredSchedulesCount++;
                        }
                        else
                        {
                            // next schedule is in future, so this is the current one and is not expired 
                            break;
                        }
                    }
                    else
                    {
                        // A derived length in minutes: four amperage slots of 15 minutes give 60,
                        // so a 09:00 start ends at 10:00.
                        var duration = results[idx].Amperes.Length * results[idx].TimeSlotLength;
                        var scheduleEnd = results[idx].ScheduleStart.AddMinutes(duration);
                        // An explicit ScheduleEnd takes precedence over the slot-derived end.
                        var effectiveEnd = results[idx].ScheduleEnd.HasValue ? results[idx].ScheduleEnd.Value : scheduleEnd;

                        if (effectiveEnd <= DateTime.Now)
                        {
                            expiredSchedulesCount++;
                        }
                        else
                        {
                            // The scan stops at the first entry still running or in the future, so
                            // later entries are kept even if they have already ended.
                            break;
                        }
                    }
                }
                // Removes only from the sorted copy; the caller's list is left as it was.
                results.RemoveRange(0, expiredSchedulesCount);

                sb.Append(" Remained Schedule IDs: (");
                for (int idx = 0; idx < results.Count; idx++)
                {
                    sb.Append(results[idx].Id.ToString()).Append(", ");
                }
                sb.Append(")\n");

                Utils.Debug(_log, sb.ToString());
            }
            return results;

        }
        #endregion

    }
}
