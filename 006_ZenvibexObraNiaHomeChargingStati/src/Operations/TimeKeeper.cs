/*
 * Schedules the system clock to be moved forward or back at daylight-saving changes, run as one
 * shared instance driven by two timers. Start runs CheckTime on the calling thread. CheckTime
 * compares the persisted StationState (last adjustment date and DST flag) with the most recent
 * transition found by GetLastTimeChangeDate, and may arm the one-shot adjust timer. It then
 * re-arms itself for the next midnight. When that timer fires, AdjustTime reads the offset and
 * trigger time that CheckTime stored under _lockAdjustTime and applies them through Utils.SetTime.
 */
using System;
using System.Linq;
using System.Threading;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
	class TimeKeeper : IDisposable
	{
		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
		static object _lockInstance = new object();
		static TimeKeeper _instance = null;
		private Timer _adjustTimeTimer = null;
		private Timer _checkTimeTimer = null;
		private object _lockCheckTime = new object();
		private bool _isCheckTimeLocked = false;
		private bool _isStopped = true;
		private DateTime? _adjustTimeOn = null;
		private int? _adjustTimeByMinutes = null;
		private bool _isAdjustingToDST = false;
		private object _lockAdjustTime = new object();
		private bool _isAdjustTimeLocked = false;

		private bool _disposed = false;

		private TimeKeeper()
		{
			_adjustTimeTimer = new Timer(AdjustTime, null, Timeout.Infinite, Timeout.Infinite);
			_checkTimeTimer = new Timer(CheckTime, null, Timeout.Infinite, Timeout.Infinite);
		}

		/// <summary>
		/// Created lazily on first access; the lock makes concurrent first callers share one
		/// instance.
		/// </summary>
		public static TimeKeeper Instance
		{
			get
			{
				lock (_lockInstance)
				{
					if (_instance == null)
						_instance = new TimeKeeper();
				}

				return _instance;
			}
		}

		public void Start()
		{
			_log.Info("TimeKeeper started");
			_isStopped = false;
			// Runs synchronously, so the first check and the arming of both timers happen before
			// Start returns.
			CheckTime(null);
		}

		/// <summary>
		/// Only sets a flag: the timers keep firing, but both callbacks return at once while it is
		/// set.
		/// </summary>
		public void Stop()
		{
			_log.Info("TimeKeeper stopped");
			_isStopped = true;
		}

		private void CheckTime(object notUsed)
		{

			// The flag is read outside the lock, so a timer tick that overlaps a running check
			// returns immediately instead of queuing behind it.
			if (_isCheckTimeLocked || _isStopped || _disposed)
				return;

			lock (_lockCheckTime)
			{
				_log.Info("CheckTime started");

				_isCheckTimeLocked = true;

				try
				{
					
					if (!StationState.Current.LastTimeAdjustment.HasValue)
					{
						DateTime now = DateTime.Now;
						StationState.Current.LastTimeAdjustment = now;
						StationState.Current.IsDaylightSavingsTime = TimeZoneRules.IsDaylightSavingsTime(now);
						_log.Info("LastTimeAdjustment from stored state: NULL. LastTimeAdjustment will be Now. IsDaylightSavingsTime: " + StationState.Current.IsDaylightSavingsTime);
						StationState.Current.WriteToFile(_log);
					}
					else
					{
						//Just in case time has been changed since the last time this was checked. This should not happen on reeal Home Chargers (becaue they should have internet access with time synchronization enabled)
						if (StationState.Current.LastTimeAdjustment.Value.Year > DateTime.Now.Year)
						{
							DateTime now = DateTime.Now;
							StationState.Current.LastTimeAdjustment = now;
							StationState.Current.IsDaylightSavingsTime = TimeZoneRules.IsDaylightSavingsTime(now);
							_log.Info("LastTimeAdjustment from stored state: NULL. LastTimeAdjustment will be Now. IsDaylightSavingsTime: " + StationState.Current.IsDaylightSavingsTime);
							StationState.Current.WriteToFile(_log);

							_log.Info("LastTimeAdjustment from stored state was: " + StationState.Current.LastTimeAdjustment + " This was corrected to Now. IsDaylightSavingsTime: " + StationState.Current.IsDaylightSavingsTime);
						}
						else
							_log.Info("LastTimeAdjustment from stored state: " + StationState.Current.LastTimeAdjustment);
					}


					DateTime lastTimeAdjustment = StationState.Current.LastTimeAdjustment.Value;
					DateTime nowDate = DateTime.Now;
					TimeZoneRule currentRule = TimeZoneRules.GetRuleFor(nowDate);
					_log.Info("Using TimeZoneRule: " + currentRule.ToString());
					bool needsClockAdjustment = false;
					TimeSpan totalDelayTime = new TimeSpan(0);

					// A rule without a DST start has no transitions, so only the midnight recheck
					// in finally is scheduled.
					if (currentRule.StartOfDST == null)
					{
						_log.Info("currentRule.StartOfDST == null: nothing to do - we will set CheckTimeTimer to midnight");
					}
					else
					{
						//calculate the date while adjustment is necessary
						DateTime lastTimeChangeDate; bool isStartOfDST;
						GetLastTimeChangeDate(nowDate.Date, out lastTimeChangeDate, out isStartOfDST);
						_log.Info("GetLastTimeChangeDate: {0} isStartOfDST: {1}", lastTimeChangeDate, isStartOfDST);

						// The last adjustment happened on the transition day itself, so the change
						// may still be ahead today; it is due only if the stored DST flag
						// disagrees with the transition type.
						if (lastTimeAdjustment.Date == lastTimeChangeDate.Date)
						{
							if (isStartOfDST == StationState.Current.IsDaylightSavingsTime)
							{
								_log.Info("isStartOfDST ({0}) == StationState.Current.IsDaylightSavingsTime", isStartOfDST);
							}
							else
							{
								_log.Info("We will set the timer to change time because isStartOfDST ({0}) != StationState.Current.IsDaylightSavingsTime", isStartOfDST);
								needsClockAdjustment = true;

								TimeSpan result = new TimeSpan(0);
								if (isStartOfDST)
									result = currentRule.StartOfDST.Time;
								else
									result = currentRule.EndOfDST.Time;

								//Check `if (result <= DateTime.Now.TimeOfDay)` is to avoid changing time if we call CheckTime
								//when time has passed the start of daylight savings time - THIS IS JUST FOR TESTING PURPOSES
								//In real world this should never happen since date is set using DST Web Service
								if (result <= DateTime.Now.TimeOfDay)
									totalDelayTime = new TimeSpan(0);
								else
									totalDelayTime = result.Subtract(DateTime.Now.TimeOfDay);
							}
						}
						else if (lastTimeAdjustment.Date > lastTimeChangeDate.Date)
						{
							// Adjusted after the transition: the clock is taken as already correct
							// and only the stored flag is brought in line.
							if (isStartOfDST != StationState.Current.IsDaylightSavingsTime)
							{
								_log.Info("lastTimeAdjustment.Date ({0}) > lastTimeChangeDate.Date {1} and isStartOfDST ({2} != StationState.Current.IsDaylightSavingsTime", lastTimeAdjustment.ToShortDateString(), lastTimeChangeDate.ToShortDateString(), isStartOfDST);
								StationState.Current.IsDaylightSavingsTime = isStartOfDST;
								StationState.Current.WriteToFile(_log);
							}
						} 
						else
						{
							//lastTimeAdjustment.Date < lastTimeChangeDate.Date //Let's try to correct this
							_log.Info("lastTimeAdjustment.Date ({0}) < lastTimeChangeDate.Date {1}, which means there was a DST change since we last adjusted the clock on device", lastTimeAdjustment.ToShortDateString(), lastTimeChangeDate.ToShortDateString());
							// totalDelayTime stays zero here, so the adjustment fires immediately.
							needsClockAdjustment = true;
							
						}

						if (needsClockAdjustment)
						{
							lock (_lockAdjustTime)
							{
								if (isStartOfDST)
								{
									// Moving into DST adds the offset difference, e.g. 120 minus
									// 60 gives +60 minutes; leaving DST gives the negated value,
									// -60.
									_adjustTimeByMinutes = currentRule.UtcOffsetDuringDstMinutes - currentRule.UtcOffsetDuringStandardTimeMinutes;
									_isAdjustingToDST = true;
								}
								else
								{
									_adjustTimeByMinutes = currentRule.UtcOffsetDuringStandardTimeMinutes - currentRule.UtcOffsetDuringDstMinutes;
									_isAdjustingToDST = false;
								}

								_adjustTimeOn = DateTime.Now.Add(totalDelayTime);
								_log.Info("Setting adjust time trigger at {2}!!! _adjustTimeByMinutes: {0} _isAdjustingToDST: {1}", _adjustTimeByMinutes, _isAdjustingToDST, _adjustTimeOn.Value.ToLongTimeString());
							}

							// The cast truncates to whole seconds before multiplying, e.g. 90.7 s
							// becomes 90000 ms, so the timer may fire slightly early; AdjustTime
							// sleeps off the rest. The period is infinite, making this a one-shot.
							_adjustTimeTimer.Change((long)totalDelayTime.TotalSeconds * 1000, Timeout.Infinite);
						}
					}
				}
				catch (Exception e)
				{
					_log.ErrorException("", e);
				}
				finally
				{
					// The next check is aligned to local midnight and then repeats every 24 hours;
					// this runs even when the check threw.
					DateTime nextCheckTimeOn = DateTime.Today.AddDays(1); //midnight
					TimeSpan nextCheckRealyAfter = nextCheckTimeOn.Subtract(DateTime.Now);
					
					_checkTimeTimer.Change((long)nextCheckRealyAfter.TotalSeconds * 1000, 24 * 3600 * 1000);

					_log.Info("CheckTime will be called again in " + nextCheckRealyAfter);

					_log.Info("CheckTime ended");
					// Cleared last so that ticks arriving during the check are skipped rather than
					// queued.
					_isCheckTimeLocked = false;

				}
			}
		}

		/// <summary>
		/// Adjust-timer callback that applies the pending clock shift once; it needs both
		/// _adjustTimeOn and _adjustTimeByMinutes set by CheckTime, otherwise it logs and returns.
		/// </summary>
		private void AdjustTime(object notUsed)
		{
			if (_isStopped || _disposed)
				return;

			_log.Debug("AdjustTime timer");
			if (_isAdjustTimeLocked)
			{
				_log.Info("AdjustTime is already locked");
				return;
			}

			if (!_adjustTimeOn.HasValue)
			{
				_log.Error("_adjustTimeOn is null. Cannot execute AdjustTime.");
				return;
			}

			if (!_adjustTimeByMinutes.HasValue)
			{
				_log.Error("_adjustTimeByMinutes is null. Cannot execute AdjustTime.");
				return;
			}

			lock (_lockAdjustTime)
			{
				_isAdjustTimeLocked = true;

				try
				{
					// Early firing, mostly from the timer's whole-second truncation, is absorbed
					// by blocking until the stored trigger time; only gaps above one minute are
					// logged as warnings.
					if (_adjustTimeOn.Value > DateTime.Now)
					{
						TimeSpan delay = _adjustTimeOn.Value.Subtract(DateTime.Now);

						if (delay.TotalMinutes > 1)
							_log.Warn("AdjustTime was called prematurely. _adjustTimeOn = {0} {1}", _adjustTimeOn.Value.ToLongDateString(), _adjustTimeOn.Value.ToLongTimeString());

						Thread.Sleep((int)delay.TotalMilliseconds);
					}

					_log.Info("Adjusting system time due to DST changes. Adjustment: {0} min", _adjustTimeByMinutes.Value);

					// The shift is relative to the moment of execution, e.g. +60 at 02:00 yields
					// 03:00.
					DateTime newDate = DateTime.Now.AddMinutes(_adjustTimeByMinutes.Value);
					bool result = Utils.SetTime(_log, newDate, _isAdjustingToDST);
				}
				catch (Exception e)
				{
					_log.ErrorException("", e);
				}
				finally
				{
					// Clearing the trigger time makes a repeated firing without a new CheckTime
					// log an error and do nothing.
					_adjustTimeOn = null;
					_isAdjustTimeLocked = false;
				}
			}
		}

		/// <summary>
		/// Finds the most recent DST transition on or before nowDate, which the caller passes as a
		/// date without time. Before this year's start it returns last year's end; from the start
		/// day until the day before the end it returns this year's start; from the end day on it
		/// returns this year's end. A transition day therefore counts as already reached. The
		/// returned date is not truncated, so the caller compares .Date.
		/// </summary>
		private static void GetLastTimeChangeDate(DateTime nowDate, out DateTime lastTimeChangeDate, out bool isStartOfDST)
		{
			isStartOfDST = false;

			DateTime startsOn = TimeZoneRules.CalculateStartOfDST(nowDate.Year).Date;
			DateTime endsOn = TimeZoneRules.CalculateEndOfDST(nowDate.Year).Date;

			if (nowDate < startsOn)
			{
				lastTimeChangeDate = TimeZoneRules.CalculateEndOfDST(nowDate.Year - 1);
				isStartOfDST = false;
				return;
			}

			if (nowDate < endsOn)
			{
				lastTimeChangeDate = TimeZoneRules.CalculateStartOfDST(nowDate.Year);
				isStartOfDST = true;
				return;
			}

			//already passed the next endsOn
			lastTimeChangeDate = TimeZoneRules.CalculateEndOfDST(nowDate.Year);
			isStartOfDST = false;
			return;
		}

		public void Dispose()
		{
			Dispose(true);
		}

		~TimeKeeper()
		{
			Dispose(false);
		}

		/// <summary>
		/// Runs once thanks to _disposed; the callbacks also check that flag, so a tick racing with
		/// disposal does nothing. Timer disposal errors are swallowed so that both timers are
		/// always attempted.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				_log.Debug("Disposing TimeKeeper");

				try
				{
					_adjustTimeTimer.Dispose();
				}
				catch { }
				
				try
				{
					_checkTimeTimer.Dispose();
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
