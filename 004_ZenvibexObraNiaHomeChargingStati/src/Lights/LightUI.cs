/*
 * Drives a Modbus touch panel by writing packed control bytes to registers on one slave, through a
 * single instance obtained from Create. Initialize writes the charging mode, lock, LED-off and
 * light state to the init register. SetState writes lock, LED-off and state to the state register,
 * but goes through Initialize until an init write has succeeded. When a write fails, the pending
 * values are stored and a one-shot 10 s timer replays them from Timer_Tick. Entering
 * PluggedInWaiting arms a one-shot 60 s timer; if the state is still PluggedInWaiting when it
 * fires, Off is sent instead until a different state is set. All shared fields are changed under
 * _lockLightUIModule; C# lock is re-entrant on the same thread, so the nested calls between these
 * methods do not deadlock.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using System;
using System.Threading;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Lights
{
    /// <summary>
    /// Facade from which I control the TouchUI via modbus
    /// </summary>
    public class LightUI
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Single instance, created lazily by Create under _lockInstance.
        /// </summary>
        private static LightUI _instance = null;
        private static object _lockInstance = new object();
        /// <summary>
        /// Delay before a failed write is retried. The retry timer is one-shot, so each failure
        /// re-arms it for one more attempt.
        /// </summary>
        private const int RepeatInterval = 10000; // ms

        IModbus _modbus;

        private object _lockLastValues = new object();
        /// <summary>
        /// The state most recently requested by a caller, stored before the cable-plugged-in
        /// override replaces it with Off. CablePluggedInExpired checks this value, and the retry
        /// and re-init paths resend it.
        /// </summary>
        private LightUIStateEnum _lastState = LightUIStateEnum.Off;
        private ChargingModeEnum _lastChargingMode = ChargingModeEnum.CHARGING_LOADBALANCED;
        /// <summary>
        /// Default value until a caller sets a mode. The setter takes the module lock and logs the
        /// old and new value.
        /// </summary>
        public ChargingModeEnum LastChargingMode
        {
            get { return _lastChargingMode; }
            set
            {
                lock (_lockLightUIModule)
                {
                    _log.Debug("LastChargingMode: {0} >> {1}", _lastChargingMode, value);
                    _lastChargingMode = value;
                }
            }
        }

        /// <summary>
        /// Slave and register addresses, read once from the current settings in the constructor.
        /// </summary>
        byte _slaveAddress = 0;
        ushort _initRegister = 0;
        ushort _setStateRegister = 0;
        ushort _setModeRegister = 0;

        /// <summary>
        /// Set only by a successful Initialize write, and cleared by ReInitialize and
        /// SetRemoteChargingMode. While it is false, SetState and the retry timer route through
        /// Initialize so that the mode bit is sent too.
        /// </summary>
        bool _initializationComplete = false;

        private byte[] _statusMessage = new byte[8];
        private byte[] _modeMessage = new byte[8];

        private System.Threading.Timer _timer = null;
        private System.Threading.Timer _cablePluggedInStationTimer = null;

        private object _lockLightUIModule = new object();
        /// <summary>
        /// While true, writes send Off in place of the requested state. It is set when the 60 s
        /// PluggedInWaiting timer expires, and cleared when a different state is requested.
        /// </summary>
        private bool _overrideCablePluggedInStation = false;

        /// <summary>
        /// The Charging Mode indicators are locked after plugging in the cable from the car into the CS.
        /// </summary>
        private bool _isTouchUiLocked = false;
        /// <summary>
        /// Set inside the lock by the tick that is running, so that a tick arriving meanwhile
        /// returns at once instead of queueing behind it.
        /// </summary>
        private bool _isTimerTickExecuting = false;
        /// <summary>
        /// Values waiting for a retry after a failed write. A null charging mode makes Timer_Tick
        /// replay them through SetState rather than Initialize.
        /// </summary>
        private LightUIStateEnum? _timerLightUiState = null;
        private ChargingModeEnum? _timerChargingMode = null;
        private bool _isLedOffEnabled = false;

        /// <summary>
        /// Both timers are created with an infinite due time, so neither fires until a write fails
        /// or PluggedInWaiting is entered. The slave's version is queried here, so the first Create
        /// call already talks to the bus.
        /// </summary>
        private LightUI(IModbus modbus)
        {
            _modbus = modbus;

            _slaveAddress = ChStatSettings.Current.LightUISlaveAddress;
            _initRegister = ChStatSettings.Current.LightUIInitRegister;
            _setStateRegister = ChStatSettings.Current.LightUISetStateRegister;
            _setModeRegister = ChStatSettings.Current.LightUISetModeRegister;

            _timer = new System.Threading.Timer(new TimerCallback(Timer_Tick), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            _cablePluggedInStationTimer = new System.Threading.Timer(new TimerCallback(CablePluggedInExpired), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

            _log.Info("TouchUI version :: " + _modbus.GetFormattedVersionOfSlave(_slaveAddress));
        }

        /// <summary>
        /// Double-checked creation. The modbus argument is used only by the call that builds the
        /// instance, and later calls return the existing instance without using it.
        /// </summary>
        public static LightUI Create(IModbus _modbus)
        {
            if (_instance == null)
            {
                lock (_lockInstance)
                {
                    if (_instance == null)
                        _instance = new LightUI(_modbus);
                }
            }
            return _instance;
        }

        public bool Initialize(LightUIStateEnum state, ChargingModeEnum chargingMode, bool isTouchUiLocked, bool isLedOffEnabled)
        {
            _log.Info("LightUI.Initialize({0}, {1}, locked = {2}, ledOff = {3})", state.ToString(), chargingMode.ToString(), isTouchUiLocked, isLedOffEnabled);
            // This method both sets the charging mode and the light state

            lock (_lockLightUIModule)
            {
                // Cancels any pending retry before writing, so that an older retry cannot
                // overwrite the values of this call afterwards.
                _timer.Change(-1, -1);

                _isTouchUiLocked = isTouchUiLocked;
                _isLedOffEnabled = isLedOffEnabled;

                // The plugged-in timer is touched only on a change of state, so repeated
                // PluggedInWaiting calls do not restart the 60 s countdown.
                if (state != _lastState)
                {
                    if (state == LightUIStateEnum.PluggedInWaiting)
                    {
                        // Start timer to override 'PluggedIn' state
                        _cablePluggedInStationTimer.Change(60 * 1000, -1);
                    }
                    else
                    {
                        _cablePluggedInStationTimer.Change(-1, -1);

                        // cancel current Cable Plugged In override
                        _overrideCablePluggedInStation = false;
                    }
                }

                // The caller's state is stored before the override check below swaps it for Off.
                _lastState = state;
                LastChargingMode = chargingMode;

                if (_overrideCablePluggedInStation)
                    state = LightUIStateEnum.Off;

                // Combine the charging mode and LightStat bits in a single byte, as expected by the TouchUI
                int chargingModeBits = chargingMode == ChargingModeEnum.CHARGING_LOADBALANCED ? 0x80 : 0x00;
                int lockedButtonBits = isTouchUiLocked ? 0x40 : 0x00;
                int ledOffModeBits = isLedOffEnabled ? 0x20 : 0x00;
                // The parts are added, which acts as a bitwise OR only while the state's numeric
                // value stays below 0x20. For example, load-balanced and locked with LED-off
                // disabled and a state value of 3 gives 0x80 + 0x40 + 0 + 3 = 0xC3.
                int value = chargingModeBits + lockedButtonBits + ledOffModeBits + ((int)state);

                bool ok = _modbus.PresetSingleRegister(_slaveAddress, _initRegister, (ushort)value);

                if (ok)
                {
                    _initializationComplete = true;
                    _timerLightUiState = null;
                    _timerChargingMode = null;
                }
                else
                {
                    // The state stored here is the one actually sent, which may be Off because of
                    // the override. The tick replays it through Initialize only while no init
                    // write has succeeded; otherwise it resends just the state through SetState.
                    _timerLightUiState = state;
                    _timerChargingMode = chargingMode;
                    _timer.Change(RepeatInterval, -1);
                }
                return ok;
            }
        }

        public string GetTouchUiVersion()
        {
            return _modbus.GetFormattedVersionOfSlave(_slaveAddress);
        }

        private bool IsTouchUiLocked
        {
            get { return _isTouchUiLocked; }
        }

        public LightUIStateEnum GetLastState()
        {
            return _lastState;
        }

        /// <summary>
        /// Returns the write result, or false if anything throws. Until the first successful init
        /// write, it sends the state with the last known charging mode through Initialize.
        /// </summary>
        public bool SetState(LightUIStateEnum state, bool isTouchUiLocked, bool isLedOffEnabled)
        {
            try
            {
                lock (_lockLightUIModule)
                {
                    _timer.Change(-1, -1);

                    _isTouchUiLocked = isTouchUiLocked;
                    _isLedOffEnabled = isLedOffEnabled;

                    bool ok = false;
                    if (!_initializationComplete)
                        ok = Initialize(state, _lastChargingMode, isTouchUiLocked, isLedOffEnabled);
                    else
                    {
                        if (state != _lastState)
                        {
                            if (state == LightUIStateEnum.PluggedInWaiting)
                            {
                                // Start timer to override 'PluggedIn' state
                                _cablePluggedInStationTimer.Change(60 * 1000, -1);
                            }
                            else
                            {
                                _cablePluggedInStationTimer.Change(-1, -1);

                                // cancel current Cable Plugged In override
                                _overrideCablePluggedInStation = false;
                            }
                        }

                        _lastState = state;

                        if (_overrideCablePluggedInStation)
                            state = LightUIStateEnum.Off;

                        // Combine the lock, LED-off and LightStat bits in a single byte, as expected by the TouchUI
                        int lockedButtonBits = isTouchUiLocked ? 0x40 : 0x00;
                        int ledOffModeBits = isLedOffEnabled ? 0x20 : 0x00;
                        // This register carries no charging-mode bit, so only the lock (0x40),
                        // LED-off (0x20) and state bits are combined here.
                        int value = lockedButtonBits + ledOffModeBits + ((int)state);

                        ok = _modbus.PresetSingleRegister(_slaveAddress, _setStateRegister, (ushort)value);

                        if (ok)
                        {
                            _timerLightUiState = null;
                            _timerChargingMode = null;
                        }
                        else
                        {
                            _timerLightUiState = state;
                            // A null mode makes the retry use SetState again instead of resending
                            // the charging mode.
                            _timerChargingMode = null;
                            _timer.Change(RepeatInterval, -1);
                        }
                    }
                    return ok;
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the retry timer fires. Initialize and SetState take
        /// the same lock again, which works because the lock is re-entrant, and they may re-arm the
        /// timer if the write fails again.
        /// </summary>
        private void Timer_Tick(object state)
        {
            if (_isTimerTickExecuting)
                return;

            lock (_lockLightUIModule)
            {
                try
                {
                    _isTimerTickExecuting = true;

                    if (_timerLightUiState != null)
                    {
                        bool ok = false;
                        if (!_initializationComplete && _timerChargingMode != null)
                            ok = Initialize(_timerLightUiState.Value, _timerChargingMode.Value, _isTouchUiLocked, _isLedOffEnabled);
                        else
                            ok = SetState(_timerLightUiState.Value, _isTouchUiLocked, _isLedOffEnabled);
                    }
                    else
                        _log.Warn("LightUI.Timer_Tick was called, but _timerLightUiState was null");
                }
                finally
                {
                    _isTimerTickExecuting = false;
                }
            }
        }

        /// <summary>
        /// Forces a full init write with the last state and charging mode. Because the flag is
        /// cleared first, a failure here makes the retry path go through Initialize again.
        /// </summary>
        public void ReInitialize(bool isTouchUiLocked, bool isLedOffEnabled)
        {
            _initializationComplete = false;

            _isTouchUiLocked = isTouchUiLocked;
            _isLedOffEnabled = isLedOffEnabled;

            Initialize(_lastState, _lastChargingMode, isTouchUiLocked, isLedOffEnabled);
        }

        /// <summary>
        /// Sets the TouchUI charging mode that is shown to the user.
        /// Note that this method is intended ONLY for setting a charging mode remotely (through a web message).
        /// </summary>
        /// <param name="chargingMode"></param>
        public void SetRemoteChargingMode(ChargingModeEnum chargingMode)
        {
            // Clearing the flag makes the write go to the init register, the only register that
            // carries the charging-mode bit.
            _initializationComplete = false;

            LastChargingMode = chargingMode;
            Initialize(_lastState, _lastChargingMode, _isTouchUiLocked, _isLedOffEnabled);
        }

        /// <summary>
        /// Fires 60 s after PluggedInWaiting was entered. SetState is called with the unchanged
        /// state, so its state-change branch is skipped, the override stays set, and Off is
        /// written.
        /// </summary>
        private void CablePluggedInExpired(object state)
        {
            if (_lastState == LightUIStateEnum.PluggedInWaiting)
            {
                _log.Debug("CablePluggedInExpired started");
                _overrideCablePluggedInStation = true;
                SetState(_lastState, _isTouchUiLocked, _isLedOffEnabled);
            }
        }
    }
}
