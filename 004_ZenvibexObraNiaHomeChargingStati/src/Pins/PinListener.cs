/*
 * Polls up to eight GPIO input pins every 300 ms and reports value changes to callbacks. A change
 * is reported only after a second read agrees and, for pins with a longer holding time, after it
 * has persisted for the required number of ticks. The callback then runs on the thread pool, or,
 * for pins flagged to cause shutdown, synchronously after polling is stopped. Pins are registered
 * with AddPin and polling begins with Start; timer ticks and direct ManuallyCheckPins calls run
 * the check under one lock. A stopwatch and an entry counter expose check timing and waiting
 * callers.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.WinCE.GPIO;
using static Zenvibex.ObraNia.HomeChargingStation.Common.Utils;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Pins
{
    public class PinListener : IDisposable
    {
        /// <summary>
        /// Poll period in ms; also the unit for converting minimumHoldingMs into ticks.
        /// </summary>
        private const int TimerInterval = 300;
        /// <summary>
        /// Capacity of _pinData: at most this many pins can be added.
        /// </summary>
        private const int MaximumPins = 8;

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Created eagerly when the class is first used, and the constructor reads
        /// ChStatSettings.Current then, so settings must be available at that point.
        /// </summary>
        private static PinListener _instance = new PinListener();

        private Timer _listenerTimer = null;
        private bool _verbosePinLogging;

        /// <summary>
        /// Only the first _pinCount entries are filled.
        /// </summary>
        private PinData[] _pinData = new PinData[MaximumPins];
        private int _pinCount = 0;
        private object _lockPinList = new object();
        /// <summary>
        /// Set while a check runs; read only by the verbose timing logs.
        /// </summary>
        private bool _isTimerTickExecuting = false;
        private object _lockIsTimerTickExecuting = new object();
        /// <summary>
        /// Restarted at the start of every check, so its elapsed time is the gap since the previous
        /// check began.
        /// </summary>
        private Stopwatch _pinwatch = new Stopwatch();

        /// <summary>
        /// Incremented on entry to ManuallyCheckPins and decremented when the check finishes, so a
        /// value above 1 means callers are waiting on the check lock.
        /// </summary>
        private int _threadsEnteredCheckPins = 0;

        private bool _disposed = false;

        private PinListener()
        {
            // Created stopped, and Start begins the 300 ms polling; the timer is also registered
            // in ListOfTimers.
            _listenerTimer = new Timer(new TimerCallback(Timer_Tick), null, Timeout.Infinite, Timeout.Infinite);
            ListOfTimers.Add(_listenerTimer);

            _verbosePinLogging = ChStatSettings.Current.VerbosePinLogs;
        }

        public bool VerbosePinLogging
        {
            get { return _verbosePinLogging; }
            set { _verbosePinLogging = value; }
        }

        public static PinListener Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Uses no shutdown and a 1 ms holding time, which rounds to one tick.
        /// </summary>
        public void AddPin(PinName pinName, PinValue startValue, WaitCallback methodToCall)
        {
            AddPin(pinName, startValue, methodToCall, false, 1);
        }

        public void AddPin(PinName pinName, PinValue startValue, WaitCallback methodToCall, bool causesShutdown, int minimumHoldingMs)
        {
            lock (_lockPinList)
            {
                Pin pin = new Pin(pinName.Port, pinName.Number, PinConfiguration.Input);
                // Example: 1000 ms gives 1000 / 300 = 3 ticks. Anything under 300 ms gives 0,
                // which is raised to 1, so the change is reported on the first tick it is seen.
                byte holdingCycles = (byte)(minimumHoldingMs / TimerInterval);
                if (holdingCycles == 0) holdingCycles = 1;
                _pinData[_pinCount] = new PinData(holdingCycles)
                {
                    Pin = pin,
                    LastValue = startValue,
                    MethodToCall = methodToCall,
                    ShutDownOnRead = causesShutdown
                };
                _pinCount++;

                _log.Debug("Pin " + pinName.Port + pinName.Number + " added. Last value: " + startValue);
            }
        }

        public void Start()
        {
            _listenerTimer.Change(TimerInterval, TimerInterval);
            _log.Info("PinListener Timer Started");
        }

        public void Stop(string reason)
        {
            _log.Info("Stopping PinListener due to " + reason);
            // After Dispose the timer is left untouched.
            if (!_disposed) _listenerTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Exceptions are logged here so they don't escape onto the timer thread.
        /// </summary>
        private void Timer_Tick(object state)
        {
            try
            {   
                ManuallyCheckPins();                
            }
            catch (Exception e){ _log.ErrorException("", e); }
            finally{ }
        }

        public int ThreadsEnteredCheckPins
        {
            get
            {
                return _threadsEnteredCheckPins;
            }
        }

        public Stopwatch PinWatch
        {
            get
            {
                return _pinwatch;
                
            }
        }

        /// <summary>
        /// Restarts polling after 10 ms and then every 300 ms; the log shows the entry counter,
        /// which reveals whether checks are stuck waiting.
        /// </summary>
        public void TryRestartingTimer() 
        {
            _log.Debug("Trying to restart timer... _threadsEnteredCheckPins:" + _threadsEnteredCheckPins);
            _listenerTimer.Change(10, TimerInterval);
            
        }

        public void ManuallyCheckPins()
        {
            Interlocked.Increment(ref _threadsEnteredCheckPins);

            // With the 300 ms period, gaps over 2000 ms or under 250 ms are logged as errors. On
            // the very first check the stopwatch is stopped, so it falls into the debug branch.
            if (VerbosePinLogging)
            {
                long elapsed = _pinwatch.ElapsedMilliseconds;

                if (elapsed > 2000)
                {
                    _log.Error("POWER LOSS PIN IS READ TOO SPARSELY: {0}ms _isTimerTickExecuting={1}", elapsed, _isTimerTickExecuting);
                }
                else if (elapsed < 250 && _pinwatch.IsRunning)
                {
                    _log.Error("POWER LOSS PIN READ AFTER ONLY {0}ms _isTimerTickExecuting={1}", elapsed, _isTimerTickExecuting);
                }
                else
                {
                    _log.Debug("PinListener: {0}ms _isTimerTickExecuting={1}", elapsed, _isTimerTickExecuting);
                }
            }
            _pinwatch.Reset();
            _pinwatch.Start();

            // Checks from the timer and from direct callers run one at a time.
            lock (_lockIsTimerTickExecuting)
            {
                _isTimerTickExecuting = true;
                try
                {
                    for (int i = 0; i < _pinCount; i++)
                    {
                        PinData pinRead = _pinData[i];
                        PinValue actualValue = pinRead.Pin.Value;

                        if (actualValue != pinRead.LastValue)
                        {
                            _log.Info("PinListener " + pinRead.Pin.Port + pinRead.Pin.Number + ": " + actualValue);

                            // Reads the pin a second time; if it no longer matches, the change is
                            // treated as a glitch and the hold count restarts.
                            if (pinRead.Pin.Value == actualValue)
                            {
                                bool hasHeldCorrectly = true;
                                // For a pin needing 3 ticks, the first two ticks with the new
                                // value only raise the count to 1 and 2; the third reaches 3 and
                                // the change is reported.
                                if (pinRead.MinimumHoldingCycles > 1)
                                {
                                    pinRead.NewValueHoldingCycles++;
                                    if (pinRead.NewValueHoldingCycles < pinRead.MinimumHoldingCycles) hasHeldCorrectly = false;
                                }

                                if (hasHeldCorrectly)
                                {
                                    _log.Info("Value on " + pinRead.Pin.Port + pinRead.Pin.Number + ": " + actualValue);
                                    pinRead.LastValue = actualValue;
                                    pinRead.NewValueHoldingCycles = 0;
                                    // For shutdown pins, polling stops first and the callback runs
                                    // on this thread while the check lock is still held. Other
                                    // callbacks are queued to the thread pool with the new value
                                    // as state.
                                    if (pinRead.ShutDownOnRead)
                                    {
                                        _log.Warn("Shutting down PinListener timer because a pin was read with ShutDownOnRead = true");
                                        _listenerTimer.Change(Timeout.Infinite, Timeout.Infinite);

                                        pinRead.MethodToCall(actualValue);
                                    }
                                    else ThreadPool.QueueUserWorkItem(pinRead.MethodToCall, actualValue);
                                }
                            }
                            else
                            {
                                pinRead.NewValueHoldingCycles = 0;
                            }
                        }
                        else
                        {
                            // The value is back at LastValue, so any partial hold is discarded.
                            pinRead.NewValueHoldingCycles = 0;
                        }
                    }
                }
                catch (Exception e){ _log.ErrorException("", e); }
                finally
                {
                    _isTimerTickExecuting = false;
                    Interlocked.Decrement(ref _threadsEnteredCheckPins);
                }
            }             
        }



        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
        }

        ~PinListener()
        {
            // Dispose of unmanaged resources.
            Dispose(false);
        }

        /// <summary>
        /// Disposes each added pin once; repeated calls only log.
        /// </summary>
        private void Dispose(bool disposing)
        {
            _log.Warn("Disposing PinListener");
            if (!_disposed)
            {
                for (int i = 0; i < _pinCount; i++)
                {
                    _pinData[i].Pin.Dispose();
                }
                _disposed = true;
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Per-pin polling state: the last reported value, the ticks the new value has held so far,
        /// the ticks required, and the callback.
        /// </summary>
        private class PinData
        {
            public Pin Pin;
            public PinValue LastValue;
            public byte NewValueHoldingCycles;
            public byte MinimumHoldingCycles { get; private set; }

            public WaitCallback MethodToCall;
            public bool ShutDownOnRead = false;

            public PinData(byte minimumHoldingCycles)
            {
                MinimumHoldingCycles = minimumHoldingCycles;
                NewValueHoldingCycles = 0;
            }
        }
    }




}
