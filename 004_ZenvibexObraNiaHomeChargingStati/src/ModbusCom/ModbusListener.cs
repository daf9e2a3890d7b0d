/*
 * Polls an IO controller over Modbus on a self-rescheduling timer and turns each block of
 * registers it reads into state and callbacks. The block is decoded into reset flags, temperature,
 * a settings-reset input, per-socket meter currents, touch UI state, IEC charging flags with their
 * feedback, and installation current for the load guard. Changes are handed to callbacks through
 * the thread pool or raised as events. Callers build the single instance with Create, register
 * callbacks while it is initializing, call InitializationComplete, then Start, and may Stop and
 * Start again. Two state machines, one for IEC flags and one for the touch UI, ride out read
 * failures. Execution and pause counters are shared with WriteStatistics under their own lock.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading;
using ReaderWriterLock = Zenvibex.ObraNia.HomeChargingStation.Common.ReaderWriterLock;


namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom
{
	/// <summary>
	/// Start and Stop take _lockMyState before _lockTimer, while Timer_Tick takes only _lockTimer
	/// and reads _myState without a lock, so a stop takes effect at the tick's next state check.
	/// </summary>
	public class ModbusListener
	{
		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

		/// <summary>
		/// Static because it guards the static _instance during its first construction in Create.
		/// </summary>
		private static ReaderWriterLock _lockInstance = new ReaderWriterLock("ModbusListener._lockInstance");

		private static ModbusListener _instance;

		/// <summary>
		/// Delay in ms from the end of one tick to the start of the next, so the gap between two IO
		/// reads is 900 ms plus whatever the next tick does before its read.
		/// </summary>
		private const int TimerInterval = 900;
		/// <summary>
		/// A tick whose total run time exceeds 600 ms is logged as a warning and counted in
		/// _tooLongModbusListenerExecutions.
		/// </summary>
		private const int NormalExecutionLimit = 600;
		/// <summary>
		/// A gap between two IO reads longer than 1500 ms is logged as a warning at the start of
		/// the next tick.
		/// </summary>
		private const int NormalPauseLimit = 1500;
		/// <summary>
		/// After a reconnection, IEC flags must keep reading cleanly for at least 5000 ms before
		/// they are processed again.
		/// </summary>
		private const int IecFlagsStabilizingTimeout = 5000;
		/// <summary>
		/// After the IO controller regains power, touch readings must stay good for at least 3000
		/// ms before the touch UI is reported for reinitialization.
		/// </summary>
		private const int TouchUiFlagsStabilizingTimeout = 3000;
		/// <summary>
		/// The touch UI error fires on the 21st consecutive tick whose touch readings all failed,
		/// because the counter must exceed this value.
		/// </summary>
		private const int MaxFailedAttemptsAtReadingTouchUIFlags = 20;
		/// <summary>
		/// Time in ms that the socket current may stay above 110 percent of its allowed maximum
		/// before charging is stopped.
		/// </summary>
		private const int MaximumTimeOver110Percent = 98000;
		/// <summary>
		/// Time in ms that the socket current may stay above 120 percent of its allowed maximum
		/// before charging is stopped.
		/// </summary>
		private const int MaximumTimeOver120Percent = 8000;

		/// <summary>
		/// Byte offset in the IO register block where the load guard's signed 16-bit phase currents
		/// begin; each is divided by 100 to give amps, and phases sit 2 bytes apart.
		/// </summary>
		private const int LoadGuardCurrentIdx = 42;
		/// <summary>
		/// Serves both as the register count requested when the load guard is enabled and as the
		/// byte offset of the load guard health block; the feedback and meter health offsets are
		/// derived from it.
		/// </summary>
		private const int LoadGuardCommStatusReg = 28;

		/// <summary>
		/// Byte offset of the touch UI state; its health block is read two bytes earlier, at offset
		/// 6.
		/// </summary>
		private const int TouchFlagsIdx = 8;
		/// <summary>
		/// Byte offset of the 16-bit IEC flag word, which is also where its health block is read.
		/// </summary>
		private const int IecFlagsIdx = 4;
		/// <summary>
		/// Evaluates to byte offset 40, where the two IEC feedback bytes are copied from.
		/// </summary>
		private const int IecFeedbackIdx = LoadGuardCommStatusReg + 12;
		/// <summary>
		/// After 5000 ms without a good meter reading, a monitoring event is stored once and the
		/// socket moves to ShortTimeBadReadings.
		/// </summary>
		private const int BadCurrentReadingShortTimeLimit = 5000;
		/// <summary>
		/// After 30000 ms without a good meter reading, the socket current becomes null, its error
		/// callback is queued and the socket moves to LongTimeBadReadings.
		/// </summary>
		private const int BadCurrentReadingLongTimeLimit = 30000;
		/// <summary>
		/// The IEC error fires when the shared failure counter reaches exactly 11. The same value
		/// sets how many times the tick clean-up tries to take the timer lock.
		/// </summary>
		private const int MaxFailedAttemptsAtReadingIECFlags = 10;
		/// <summary>
		/// From the fourth consecutive failed IO read onward, power loss is raised on every failing
		/// tick, provided one read has succeeded before.
		/// </summary>
		public const int MaxFailedAttemptsAtReadingIO = 4;
		/// <summary>
		/// Size of _IECFlagList and number of bits walked in the IEC flag word: 8 per charging spot
		/// for two spots.
		/// </summary>
		private const int IECNumberOfBits = 16;
		/// <summary>
		/// Period in ms kept on the timer as a watchdog, so ticks keep firing even if a tick never
		/// reaches its clean-up.
		/// </summary>
		private const int MaximumTimerDelay = 30000;

		/// <summary>
		/// Register count for the IO controller request; the constructor sets it to 28 with the
		/// load guard enabled and 21 otherwise.
		/// </summary>
		private ushort _IOCNumberOfRegisters = 21;

		/// <summary>
		/// Longest gap between two IO reads since the last statistics report; updated and reset
		/// under _lockModbusListenerExecutionsSinceLastReport.
		/// </summary>
		private int _longestPause = 0;

		private Timer _listenerTimer = null;
		private IModbus _modbus = null;
		/// <summary>
		/// Lifecycle state; every write happens under _lockMyState.
		/// </summary>
		private ModbusListenerStateEnum _myState = ModbusListenerStateEnum.IsInitializing;
		private VersionInfo _iecVersionInfo = null;
		private ReaderWriterLock _lockMyState = new ReaderWriterLock("ModbusListener._myState");
		/// <summary>
		/// Serializes every change of _listenerTimer together with _isTimerTickExecuting.
		/// </summary>
		private ReaderWriterLock _lockTimer = new ReaderWriterLock("ModbusListener._lockTimer");

		private byte _IOControllerSlaveAddress = 0;
		/// <summary>
		/// Request frame built once in the constructor and reused for every IO read.
		/// </summary>
		private byte[] _IOControllerMessage = new byte[8];

		/// <summary>
		/// Callback table indexed by flag type plus 8 times the charging spot; null entries are
		/// bits nobody registered for.
		/// </summary>
		private IECFlagData[] _IECFlagList = new IECFlagData[IECNumberOfBits];
		private byte _IECSlaveAddress = 0;
		/// <summary>
		/// IEC reading state machine, the last processed flag word and the shared IEC failure
		/// counter.
		/// </summary>
		private IECReadingStatus _iecReadingStatus = new IECReadingStatus();
		private Stopwatch _iecFlagsStabilizingWatch = new Stopwatch();

		private byte[] _IECCounterMessage = new byte[8];
		private Stopwatch _IECCounterWatch = new Stopwatch();

		/// <summary>
		/// Last value of IO register byte 3; used only to log changes.
		/// </summary>
		private byte _ioOldReading = 0;
		/// <summary>
		/// Consecutive failed IO reads; reset to 0 by the next successful read.
		/// </summary>
		private int _ioBadReadings = 0;
		/// <summary>
		/// Runs from construction and is restarted whenever the controller reports a hard reset
		/// after a good read; GetIoRegainedPowerMs exposes it.
		/// </summary>
		private Stopwatch _ioRegainedPowerStopwatch = new Stopwatch();
		/// <summary>
		/// Power loss and hard-reset recovery are only acted on once at least one IO read has
		/// succeeded.
		/// </summary>
		private bool _ioAtLeastOneGoodReading = false;

		private WaitCallback _settingsResetMethodToCall = null;
		/// <summary>
		/// Measures how long the settings-reset input has been held.
		/// </summary>
		private Stopwatch _settingsResetPinWatch = new Stopwatch();

		private bool _loadGuardEnabled = false;
		/// <summary>
		/// Limits RaiseAlert to once per 60 s while the installation current stays too high.
		/// </summary>
		private Stopwatch _loadGuardLastAlertStopwatch = new Stopwatch();
		/// <summary>
		/// Restarted on every excess; LowerAlert fires once it exceeds 10 minutes.
		/// </summary>
		private Stopwatch _loadGuardLowerEventStopwatch = new Stopwatch();

		/// <summary>
		/// Last touch state handed to the touch callback; a repeat of it is not forwarded.
		/// </summary>
		private short _touchUIOldReading = 0;
		private byte _touchUISlaveAddress = 0;
		private ushort _touchUIRegister = 0;
		private byte[] _touchUIModbusMessage = new byte[8];
		private Stopwatch _touchUiFlagsStabilizingWatch = new Stopwatch();
		private int _failedAttemptsAtReadingTouchUIFlags = 0;
		private WaitCallback _touchUIMethodToCall = null;
		/// <summary>
		/// Touch UI reading state machine, moved by IO read failures and touch health in each tick.
		/// </summary>
		private TouchUiReadingStatusEnum _touchUIReadingStatus = TouchUiReadingStatusEnum.NormalReading;

		/// <summary>
		/// Holds at most two meter managers, filled in registration order; slot j also picks
		/// statistics slot 3 + j.
		/// </summary>
		private MeterManagerData[] _meterMgrList = new MeterManagerData[2];
		private int _numberOfMeterManagers = 0;
		/// <summary>
		/// Evaluates to byte offsets 12 and 26, indexed by a manager's SocketIdx; each offset
		/// starts 12 bytes of three 4-byte currents.
		/// </summary>
		private int[] MeterCurrentIdx = new int[] { IecFlagsIdx + 8, TouchFlagsIdx + 18 };
		/// <summary>
		/// Evaluates to offsets 13 and 20 of the meter health blocks, indexed by SocketIdx like
		/// MeterCurrentIdx.
		/// </summary>
		private int[] MeterHealthRegister = new int[] { LoadGuardCommStatusReg - 15, LoadGuardCommStatusReg - 8 };

		/// <summary>
		/// Set while a tick runs; a tick that finds it already set exits at once.
		/// </summary>
		private bool _isTimerTickExecuting = false;
		/// <summary>
		/// Measures the gap between the end of one IO read and the start of the next.
		/// </summary>
		private Stopwatch _pauseWatch = new Stopwatch();
		/// <summary>
		/// Measures one tick from entry to clean-up; reset at the end of each tick.
		/// </summary>
		private Stopwatch _executionWatch = new Stopwatch();

		/// <summary>
		/// True when the IEC feedback arrives as a single bit of the flag word, false when it
		/// arrives as a separate feedback byte.
		/// </summary>
		private bool _isFeedbackRepresentedAsOneFlag = true;
		/// <summary>
		/// Both counters grow for the object's lifetime; WriteStatistics reports their ratio
		/// without resetting them.
		/// </summary>
		private int _allModbusListenerExecutions = 0;
		private int _tooLongModbusListenerExecutions = 0;
		private ReaderWriterLock _lockModbusListenerExecutionsSinceLastReport = new ReaderWriterLock("_lockModbusListenerExecutionsSinceLastReport");
		/// <summary>
		/// Both counters are read and zeroed by WriteStatistics and incremented in the tick
		/// clean-up, each time under the lock above.
		/// </summary>
		private long _modbusListenerExecutionsSinceLastReport = 0;
		private long _totalMsOfModbusListenerExecutionsSinceLastReport = 0;

		public delegate void TouchUIErrorHandler(object sender, EventArgs e);

		/// <summary>
		/// Carries the low byte of the IEC flag word from before an outage and after the
		/// reconnection has settled.
		/// </summary>
		public class IecReconnectEventArgs : EventArgs
		{
			private byte _flagsBeforeReset;
			private byte _flagsAfterReset;

			public byte FlagsBeforeReset
			{
				get { return _flagsBeforeReset; }
				set { _flagsBeforeReset = value; }
			}

			public byte FlagsAfterReset
			{
				get { return _flagsAfterReset; }
				set { _flagsAfterReset = value; }
			}
		};

		public class LoadGuardAlertEventArgs : EventArgs
		{
			private LoadGuardAlertEnum _alertType;

			public LoadGuardAlertEnum AlertType
			{
				get { return _alertType; }
				set { _alertType = value; }
			}
		};

		public event EventHandler IECError;
		/// <summary>
		/// Called only when the failure counter equals exactly 11, so one outage raises it once
		/// even if the failures continue.
		/// </summary>
		private void OnIECError()
		{
			_log.Error("OnIECError: more than " + MaxFailedAttemptsAtReadingIECFlags.ToString() + " failed readings of IEC flags");

			if (IECError != null)
				IECError(this, new EventArgs());
		}

		public event EventHandler<IecReconnectEventArgs> IECReconnect;
		private void OnIECReconnect(byte flagsBeforeReset, byte flagsAfterReset)
		{
			if (IECReconnect != null)
			{
				EventHandler<IecReconnectEventArgs> handler = IECReconnect;
				ModbusListener sender = this;
				IecReconnectEventArgs eventArgs = new IecReconnectEventArgs();
				eventArgs.FlagsBeforeReset = flagsBeforeReset;
				eventArgs.FlagsAfterReset = flagsAfterReset;
				handler(sender, eventArgs);
			}
		}

		public event TouchUIErrorHandler TouchUIError;
		/// <summary>
		/// Resets the failure counter first, so another full streak of 21 bad readings is needed
		/// before the next error.
		/// </summary>
		private void OnTouchUIError(string reason)
		{
			_failedAttemptsAtReadingTouchUIFlags = 0;			
			_log.Error(reason);

			if (TouchUIError != null)
				TouchUIError(this, new EventArgs());
		}

		public event EventHandler PowerLossDetected;
		/// <summary>
		/// Handlers receive null instead of an EventArgs instance.
		/// </summary>
		private void OnPowerLossDetected()
		{
			if (PowerLossDetected != null)
				PowerLossDetected(this, null);
		}

		public event EventHandler<LoadGuardAlertEventArgs> LoadGuardAlert;
		/// <summary>
		/// The args object is built even when nobody is subscribed.
		/// </summary>
		private void OnLoadGuardAlert(LoadGuardAlertEnum alertType)
		{
			LoadGuardAlertEventArgs eventArgs = new LoadGuardAlertEventArgs() { AlertType = alertType };
			if (LoadGuardAlert != null)
				LoadGuardAlert(this, eventArgs);
		}

		private LoadGuard _loadGuard;
		/// <summary>
		/// Set once by the constructor; each tick with the load guard enabled writes the measured
		/// installation current into it.
		/// </summary>
		public LoadGuard LoadGuard 
		{
			get { return _loadGuard; }
			private set { _loadGuard = value; } 
		}

		private int? _temperature;
		/// <summary>
		/// Set on each successful IO read as register byte 1 minus 127; a byte of 150 gives 23.
		/// </summary>
		public int? Temperature
		{
			get { return _temperature; }
			set { _temperature = value; }
		}

		/// <summary>
		/// Setting a value other than NoFaking drives a one-way sequence of faked IEC readings, one
		/// step per tick, ending at NoFaking. NotFound and SendBlankString are aliases with the
		/// same values as BadReading and NoFaking.
		/// </summary>
		public enum FakingIecProblemsEnum
		{
			BadReading,
			SlaveReset,
			UnstableReading,
			StableReading,
			StableReading2,
			NoFaking,
			NotFound = BadReading,
			SendBlankString = NoFaking
		}

		private FakingIecProblemsEnum _fakeIecProblems = FakingIecProblemsEnum.NoFaking;
		public FakingIecProblemsEnum FakeIecProblems
		{
			get { return _fakeIecProblems; }
			set { _fakeIecProblems = value; }
		}

		private bool _carReady = false;
		/// <summary>
		/// Updated by the tick whenever a registered CarReady flag changes and flag processing is
		/// allowed.
		/// </summary>
		public bool CarReady
		{
			get { return _carReady; }
			set { _carReady = value; }
		}



		/// <summary>
		/// Creates the timer disabled, so nothing is read until Start. Reads slave addresses and
		/// load guard settings from the current station settings and builds the IO request frame
		/// once.
		/// </summary>
		private ModbusListener(IModbus modbus, LoadGuard loadGuard, VersionInfo iecVersionInfo)
		{
            _listenerTimer = new Timer(Timer_Tick, null, Timeout.Infinite, Timeout.Infinite);
			_modbus = modbus;

			// A hardware major version of 2 gives the single-bit feedback form, while 3 or higher
			// switches to the separate feedback byte.
			if (iecVersionInfo.HardwareMajor < 3)
			    _isFeedbackRepresentedAsOneFlag = true;
            else
                _isFeedbackRepresentedAsOneFlag = false;

			LoadGuard = loadGuard;

			_IOControllerSlaveAddress = ChStatSettings.Current.IOControllerSlaveNumber;
			_IECSlaveAddress = ChStatSettings.Current.IEC61851SlaveNumber;
			// Starts counting now so GetIoRegainedPowerMs has a value before any hard reset has
			// been reported.
			_ioRegainedPowerStopwatch.Start();
			IsStationOutOfOrder = false;

            _loadGuardEnabled = ChStatSettings.Current.PowerManagement.LoadGuard.Enabled;
            // The load guard needs the longer read of 28 registers because its currents and health
            // lie beyond the 21 registers read otherwise.
            if (_loadGuardEnabled)
                _IOCNumberOfRegisters = LoadGuardCommStatusReg;
            else
                _IOCNumberOfRegisters = 21;

			// Builds a read request with function code 3 starting at register 1 for
			// _IOCNumberOfRegisters registers.
			_modbus.BuildMessage(_IOControllerSlaveAddress, 3, 1, _IOCNumberOfRegisters, ref _IOControllerMessage);

			// The touch request is built only for the single-touch interface; otherwise
			// _touchUIModbusMessage keeps its zeroed bytes.
			if (ChStatSettings.Current.UserInterfaceType == UserInterfaceTypeEnum.SingleTouch)
			{
				_touchUISlaveAddress = ChStatSettings.Current.LightUISlaveAddress;
				_touchUIRegister = ChStatSettings.Current.LightUIStateRegister;
				_modbus.BuildMessage(_touchUISlaveAddress, 3, _touchUIRegister, 1, ref _touchUIModbusMessage);
			}

			// Six statistics slots: the tick fills 1 for IEC, 2 for touch, 3 and 4 for the two
			// meters, and 5 for the load guard.
			_readStats = new Stats[6];
			for (int i = 0; i < _readStats.Length; i++)
			{
				_readStats[i] = new Stats();
			}

            FakeIecProblems = FakingIecProblemsEnum.NoFaking;
		}

		/// <summary>
		/// Creates the ModbusListener object (singleton pattern) or returns the existing one.
		/// </summary>
		public static ModbusListener Create(
									IModbus modbus,
									LoadGuard loadGuard,
									VersionInfo iecVersionInfo)
		{
			// Double-checked locking: the unlocked test skips the lock once the instance exists,
			// and the locked test stops two racing callers from both constructing. Later calls
			// return the first instance and ignore their arguments.
			if (_instance == null)
			{
				_lockInstance.AcquireWriterLock(Const.LongLockingWait, "_instance was null");
				try
				{
                    if (_instance == null)
                    {
                        _instance = new ModbusListener(modbus, loadGuard, iecVersionInfo);
                    }
				}
				finally
				{
					_lockInstance.ReleaseWriterLock();
				}
			}

			return _instance;
		}

		/// <summary>
		/// Allowed only while initializing. The slot is the flag type plus 8 times the spot, so
		/// spot 1 with Feedback (3) lands in slot 11. Registering the same pair again replaces the
		/// earlier callback.
		/// </summary>
		public void AddIECFlag(int chargingSpotIndex, IECFlagType flagType, WaitCallback methodToCall)
		{
			_lockMyState.AcquireWriterLock(Const.LongLockingWait, "AddIECFlag");
			try
			{
				if (_myState != ModbusListenerStateEnum.IsInitializing)
					throw new ApplicationException("Cannot AddIECFlag when _myState=" + _myState.ToString());

				// Only spots 0 and 1 fit the 16-entry table.
				if (chargingSpotIndex != 0 && chargingSpotIndex != 1)
					throw new ArgumentException("Invalid charging spot index: " + chargingSpotIndex);

				int index = (int)flagType + chargingSpotIndex * 8;
				_IECFlagList[index] = new IECFlagData(methodToCall, flagType);
			}
			finally
			{
				_lockMyState.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// The callback is queued with the IO input byte once the settings-reset input has been
		/// held for more than 3 s.
		/// </summary>
		public void SetSettingsResetMethodToCalls(WaitCallback methodToCall)
		{
			_lockMyState.AcquireWriterLock(Const.LongLockingWait, "SetSettingsResetMethodToCalls");
			try
			{
				if (_myState != ModbusListenerStateEnum.IsInitializing)
					throw new ApplicationException("Cannot SetSettingsResetMethodToCalls when _myState=" + _myState.ToString());

                _settingsResetMethodToCall = methodToCall;
			}
			finally
			{
				_lockMyState.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// The callback receives the new nonzero touch state, boxed as a short.
		/// </summary>
		public void SetTouchUIMethodToCall(WaitCallback methodToCall)
		{
			_lockMyState.AcquireWriterLock(Const.LongLockingWait, "SetTouchUIMethodToCall");
			try
			{
				if (_myState != ModbusListenerStateEnum.IsInitializing)
					throw new ApplicationException("Cannot SetTouchUIMethodToCall when _myState=" + _myState.ToString());

				_touchUIMethodToCall = methodToCall;
			}
			finally
			{
				_lockMyState.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Allowed only while initializing and for at most two sockets. The socketIndex must be 0
		/// or 1 because it indexes the meter offset tables, and the first manager added is the one
		/// used for feedback and the load guard.
		/// </summary>
		public void AddMeterReadingManager(
									IMeterReadingManager oMgr,
									string socketCode, 
									int socketIndex,
									WaitCallback currentTooHighMethod,
									WaitCallback onErrorMethod,
									bool enableMaxCurrentChecking,
									bool isOnePhaseSocket,
									int phaseForOnePhaseSocket,
									SocketControllerStates socketControllerStates)
		{
			// The count is checked before the lock is taken, so two concurrent third registrations
			// are not both rejected here.
			if (_numberOfMeterManagers >= 2)
				throw new ApplicationException("_numberOfMeterManagers was " + _numberOfMeterManagers);
			
			_lockMyState.AcquireWriterLock(Const.LongLockingWait, "AddMeterReadingManager");
			try
			{
				if (_myState != ModbusListenerStateEnum.IsInitializing)
					throw new ApplicationException("Cannot AddMeterReadingManager when _myState=" + _myState.ToString());

				_meterMgrList[_numberOfMeterManagers++] = new MeterManagerData(	oMgr, 
																				socketCode, 
																				socketIndex, 
																				currentTooHighMethod, 
																				onErrorMethod,
																				enableMaxCurrentChecking,
																				isOnePhaseSocket,
																				phaseForOnePhaseSocket,
																				socketControllerStates);
			}
			finally
			{
				_lockMyState.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Ends the registration phase; after this every Add and Set method above throws, and Start
		/// becomes possible.
		/// </summary>
		public void InitializationComplete()
		{
			_lockMyState.AcquireWriterLock(Const.LongLockingWait, "InitializationComplete");
			try
			{
				if (_myState != ModbusListenerStateEnum.IsInitializing)
					throw new ApplicationException("Cannot invoke InitializationComplete when _myState is " + _myState.ToString());

				_myState = ModbusListenerStateEnum.InitializationComplete;
			}
			finally
			{
				_lockMyState.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Only allowed from InitializationComplete. A delay of 0 fires the first tick at once, and
		/// the 30 s period is the watchdog that the tick later replaces with its own schedule.
		/// </summary>
		public void Start()
		{
			_lockMyState.AcquireWriterLock(Const.DefaultLockingWait, "Start");
			try
			{
				if (_myState != ModbusListenerStateEnum.InitializationComplete)
					throw new ApplicationException("ModbusListener cannot be started when the state is " + _myState.ToString());

				_myState = ModbusListenerStateEnum.Started;

				_lockTimer.AcquireWriterLock(Const.DefaultLockingWait, "Changing _listenerTimer in Start()");
				try
				{
                    // Taken inside _lockMyState, which fixes the lock order for Start and Stop.
                    _listenerTimer.Change(/*delay*/ 0, /*period*/ MaximumTimerDelay);
				}
				finally
				{
					_lockTimer.ReleaseWriterLock();
				}

				_log.Info("ModbusListener Timer Started");
			}
			finally
			{
				_lockMyState.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Disables the timer, then returns the state to InitializationComplete so Start can run
		/// again. A tick already running notices at its next state check that the state is no
		/// longer Started, exits and leaves the timer disabled in its clean-up.
		/// </summary>
		public void Stop()
		{
			_lockMyState.AcquireWriterLock(Const.DefaultLockingWait, "Stop");

			try
			{
				_myState = ModbusListenerStateEnum.IsStopping;

				_lockTimer.AcquireWriterLock(Const.DefaultLockingWait, "Changing _listenerTimer in Stop()");
				try
				{
					_listenerTimer.Change(Timeout.Infinite, Timeout.Infinite);
				}
				finally
				{
					_lockTimer.ReleaseWriterLock();
				}
			}
			finally
			{
				_myState = ModbusListenerStateEnum.InitializationComplete;
				
				_lockMyState.ReleaseWriterLock();
			}
		}


		public bool IsFeedbackRepresentedAsOneFlag
		{
			get { return _isFeedbackRepresentedAsOneFlag; }
		}

		public string GetIecVersion()
		{
			return _modbus.GetFormattedVersionOfSlave(_IECSlaveAddress);
		}

		/// <summary>
		/// True while IEC flags are processed normally or being resumed after a reconnection; false
		/// before the first read, during bad readings and while flags stabilize.
		/// </summary>
		public bool AreIECFlagsUpToDate
		{
			get
			{
				if (_iecReadingStatus.Status == IECReadingStatusEnum.NormalReading ||
					_iecReadingStatus.Status == IECReadingStatusEnum.ResumingPreviousState)
					return true;
				else
				{
					_log.Debug("AreIECFlagsUpToDate will return FALSE because _iecReadingStatus.Status = " + _iecReadingStatus.Status.ToString());
					return false;
				}
			}
		}

		/// <summary>
		/// When true, each tick stops after decoding the reset flags and temperature, before
		/// inputs, meters, touch, IEC and load guard are handled.
		/// </summary>
		public bool IsStationOutOfOrder
		{
			get; set;
		}

		/// <summary>
		/// Throws while initializing, does nothing while stopping, and otherwise sets the limit on
		/// every manager whose socket code matches. A limit of 0 makes the tick skip that socket's
		/// meter checks.
		/// </summary>
		public void SetMaximumAllowedCurrent(string socketCode, ushort maxAllowedCurrent)
		{
			ModbusListenerStateEnum myState;

			_lockMyState.AcquireReaderLock(Const.DefaultLockingWait, "SetMaximumAllowedCurrent");
			try
			{
                myState = _myState;
			}
			finally
			{
				_lockMyState.ReleaseReaderLock();
			}

			switch (myState)
			{
				case ModbusListenerStateEnum.IsInitializing:
					throw new ApplicationException("Cannot SetMaximumAllowedCurrent while _myState=ModbusListenerStateEnum.IsInitializing");

				case ModbusListenerStateEnum.InitializationComplete:
				case ModbusListenerStateEnum.Started:
                    if (_numberOfMeterManagers == 0)
                        return;

                    for (int i = 0; i < _numberOfMeterManagers; i++)
                    {
                        if (_meterMgrList[i].SocketCode == socketCode)
                            _meterMgrList[i].MaximumAllowedCurrent = maxAllowedCurrent;
                    }
                    break;

                case ModbusListenerStateEnum.IsStopping:
					break;

				default:
					throw new ApplicationException("Unexpected myState value: " + myState.ToString());
			}
		}

		/// <summary>
		/// Returns the last current of the first manager with a matching socket code. It is null
		/// when no manager matches, before a first good reading, or after 30 s without one.
		/// </summary>
		public float? GetCurrent(string socketCode)
		{
            /* While we are changing _myState to either IsStopping  or
            * InitializationComplete we should prevent returning _numberOfMeterManagers less 
            * than the actual number of meter managers */
            _lockMyState.AcquireReaderLock(Const.DefaultLockingWait, "GetCurrent");

			try
			{
				foreach (MeterManagerData meterData in _meterMgrList)
				{
					if (meterData != null)
						if (meterData.SocketCode == socketCode)
							return meterData.LastCurrent;
				}
				return null;
			}
			finally
			{
				_lockMyState.ReleaseReaderLock();
			}
		}
		
		private Stats[] _readStats;
		/// <summary>
		/// Per-source counters summed from the health blocks of each IO read.
		/// </summary>
		private class Stats
		{
			public int Readings = 0;
			public int Errors = 0;
		}


		/// <summary>
		/// Logs per-slot read and error totals, the share of over-long ticks, and the tick count,
		/// total time and longest pause since the previous report. Only the since-last-report
		/// values and the longest pause are reset.
		/// </summary>
		public void WriteStatistics()
		{
			_log.Info("IO Controller reported these statistics:");
			_log.Info("\tSlave\tReadings\tErrors\t1 error per how many reads?");

			double freq;
            for (int i = 0; i < _readStats.Length; i++)
			{
				int readings = _readStats[i].Readings;
				int errors = _readStats[i].Errors;

                if (readings > 0)
                {
                    // The ratio shows how many reads pass per error: 1000 readings with 4 errors
                    // gives 250. When there are no errors it stays 0.
                    freq = 0;
                    if (errors > 0)
                        freq = (double)readings / (double)errors;

                    _log.Info("\t{0}\t{1}\t{2}\t{3}", i, readings, errors, freq);
                }
			}

            // All ModbusListener:
            freq = 0;
            if (_tooLongModbusListenerExecutions > 0)
                freq = (double)_allModbusListenerExecutions / (double)_tooLongModbusListenerExecutions;
            _log.Info("All ModbusListener Ticks: {0} longer than {1} ms: {2} That is 1 in every {3} executions",
                        _allModbusListenerExecutions,
                        NormalExecutionLimit,
                        _tooLongModbusListenerExecutions,
                        freq);

			// Copies and zeroes the counters under the lock, so a tick finishing in between adds
			// to the next report rather than being lost.
			long modbusListenerExecutionsSinceLastReport = 0;
            long totalMsOfModbusListenerExecutionsSinceLastReport = 0;
			long longestPause = 0;
			_lockModbusListenerExecutionsSinceLastReport.AcquireWriterLock(Const.LongLockingWait, "WriteStatistics");

			try
			{
				modbusListenerExecutionsSinceLastReport = _modbusListenerExecutionsSinceLastReport;
				totalMsOfModbusListenerExecutionsSinceLastReport = _totalMsOfModbusListenerExecutionsSinceLastReport;
				longestPause = _longestPause;

				_modbusListenerExecutionsSinceLastReport = 0;
				_totalMsOfModbusListenerExecutionsSinceLastReport = 0;
				_longestPause = 0;
			}
			finally
			{
				_lockModbusListenerExecutionsSinceLastReport.ReleaseWriterLock();
			}

			if (modbusListenerExecutionsSinceLastReport > 0)
				_log.Info("ModbusListener Executions since last report: {0} Total time: {1} Average: {2} ms",
							modbusListenerExecutionsSinceLastReport,
							totalMsOfModbusListenerExecutionsSinceLastReport,
							(double)totalMsOfModbusListenerExecutionsSinceLastReport / (double)modbusListenerExecutionsSinceLastReport);
			else
				_log.Warn("No ModbusListener Executions since last report");

            _log.Info("Longest pause between two IO controller reads since last report: {0} ms", longestPause);
		}


		/// <summary>
		/// Writes the value 128 to register 3 of the IEC slave and returns whether the write
		/// reported success.
		/// </summary>
		public bool SendContactorWeldingSignal()
		{
			_log.Info("Sending Contactor Welding command to IEC...");
			bool result = _modbus.PresetSingleRegister(_IECSlaveAddress, 3, 128);
			if (result)
                _log.Info("Contactor Welding command sent successfully");
			else
				_log.Error("Could not send Contactor Welding command");
			return result;
		}

        public int GetIoBadReadingsCount()
        {
            return _ioBadReadings;
        }

        public long GetIoRegainedPowerMs()
        {
            return _ioRegainedPowerStopwatch.ElapsedMilliseconds;
        }

        #region Metods that are executed inside the timer

		/// <remarks>
		/// Timer is configured to run each second.
		/// </remarks>
		private void Timer_Tick(Object state)
		{
			// Letters are appended as the tick advances, so an exception log shows the last
			// section reached.
			string path = "A";

			try
			{
				// If the lock cannot be had within 10 s, the tick alerts and returns without
				// touching the flag or the timer, which keeps its existing schedule.
				_lockTimer.AcquireWriterLock(10000, "Checking exclusive access in Timer_Tick");
			}
			catch (Exception exc)
			{
				_log.ErrorException("Could not acquire exclusive access in Timer_Tick!", exc);
				Alerter.Instance.SendAlert(Alerter.AlertEnum.DeadlockInPossible, "Possible deadlock: could not perform Timer_Tick cleanup!", _log);
				return;
			}

			try
			{
				// Exits without rescheduling; the tick that set the flag reschedules the timer in
				// its own clean-up.
				if (_isTimerTickExecuting)
				{
					_log.Error("Very strange: _isTimerTickExecuting was already true when entering Timer_Tick! Exiting Timer_tick.");
					return;
				}

				_isTimerTickExecuting = true;
				_executionWatch.Start();

                // Re-arms the timer to 30 s so a fresh tick still fires if this one stalls; the
                // clean-up replaces this with the normal 900 ms delay.
                _listenerTimer.Change(/*delay*/ MaximumTimerDelay, /*period*/ MaximumTimerDelay);
			}
			finally 
			{
				_lockTimer.ReleaseWriterLock();				
			}

			long ioReadingMs = 0;
            bool touchUiPowerLossDetected = false;

            try
			{
				// Read without _lockMyState; a Stop racing with this check is caught by the later
				// checks.
				if (_myState != ModbusListenerStateEnum.Started)
				{
					_log.Warn("Exiting Timer_Tick. _myState != Started");
					return;
				}

				byte[] touchBytes = new byte[2];
				byte ioError = 0;

				// Checked before the stopwatch is restarted, so it measures the gap since the
				// previous read ended.
				if (_pauseWatch.IsRunning && _pauseWatch.ElapsedMilliseconds > NormalPauseLimit)
				{
					_log.Warn("Pause between two ModbusListener reads was too long: {0} ms, normal: up to {1} ms",
								_pauseWatch.ElapsedMilliseconds, NormalPauseLimit);
				}

				// Compared once without the lock and again under it, so the lock is taken only
				// when a new maximum is likely.
				long pause = _pauseWatch.ElapsedMilliseconds;
				if (_longestPause < pause)
				{
                    _lockModbusListenerExecutionsSinceLastReport.AcquireWriterLock(Const.LongLockingWait, "Updating _longestPause");
                    try
                    {
                        if (_longestPause < pause)
                            _longestPause = (int)pause;
                    }
                    finally
                    {
                        _lockModbusListenerExecutionsSinceLastReport.ReleaseWriterLock();
                    }
				}

				byte[] IORegisters = null;
				long lmIoReadingBegin = _executionWatch.ElapsedMilliseconds;

				// Started just after the read returns, so its elapsed time when passed to
				// SetFeedbackState is the age of the register data.
				Stopwatch swReadRegisters = new Stopwatch();
				bool modbusReadSucceeded = _modbus.ReadRegisters(_IOControllerMessage, _IOCNumberOfRegisters, out IORegisters);
                swReadRegisters.Start();

				// Time spent in the read itself, reported when a tick exceeds the 600 ms limit.
				ioReadingMs = _executionWatch.ElapsedMilliseconds - lmIoReadingBegin;

				// The pause clock restarts once the read finishes, whether it succeeded or not.
				_pauseWatch.Reset();
				_pauseWatch.Start();
				
                //Used to detect slave reset
                bool softResetDetected = false;
                bool hardResetDetected = false;
                bool slaveResetDetected = false;

				path += "B";
				// A failed read counts as a failure for both the IEC and the touch state machines
				// and ends the tick. Example: after a good read, the fourth failure in a row
				// raises power loss, and every later failure raises it again until a read
				// succeeds.
				if (!modbusReadSucceeded)
				{
					_log.Error("ModbusListener can't read IO Controller. Slave address: " + _IOControllerSlaveAddress);
					_ioBadReadings++;
					if (_ioAtLeastOneGoodReading && _ioBadReadings >= MaxFailedAttemptsAtReadingIO)
						OnPowerLossDetected();
					_iecReadingStatus.FailedAttemptsAtReadingFlags++;
					_log.Info("_iecReadingStatus.Status changed to IECReadingStatusEnum.BadReadings");
					_iecReadingStatus.Status = IECReadingStatusEnum.BadReadings;
					_iecReadingStatus.OldReadingForIecReconnect = 0;

					// Fires once per streak, on the 11th failure; the counter is also raised by
					// IEC health failures further down.
					if (_iecReadingStatus.FailedAttemptsAtReadingFlags == MaxFailedAttemptsAtReadingIECFlags + 1)
						OnIECError();

					_log.Info("_touchUIReadingStatus changed to TouchUiReadingStatusEnum.BadReadings because IO could not be read");
					_touchUIReadingStatus = TouchUiReadingStatusEnum.BadReadings;
					return;
				}
				else
				{
					// Byte 2 holds reset flags: bit 0 marks a soft reset and bit 7 a hard reset.
					ioError = IORegisters[2];
					if (ioError != 0)
					{
						_log.Warn("Slave reset flags: " + Convert.ToString(ioError, 2));
						if ((ioError & /*0000 0001*/ 0x01) == 0x01)
							softResetDetected = true;
						if ((ioError & /*1000 0000*/ 0x80) == 0x80)
						{
							hardResetDetected = true;
						}
                        // A hard reset counts as power regained only after an earlier good read;
                        // it restarts the regained-power clock and sets the touch state so it will
                        // restabilize.
                        if (_ioAtLeastOneGoodReading && hardResetDetected)
                        {
                            slaveResetDetected = true;
                            _ioRegainedPowerStopwatch.Reset();
                            _ioRegainedPowerStopwatch.Start();
                            _touchUIReadingStatus = TouchUiReadingStatusEnum.IOControllerRegainedPower;
                            _log.Warn("IO Controller reported power loss and is now back on line after {0} unsuccessful readings. _iecReadingStatus.Status = {1}, _touchUIReadingStatus changed to {2}",
                                            _ioBadReadings, _iecReadingStatus.Status, _touchUIReadingStatus);
                        }
					}
                    _ioAtLeastOneGoodReading = true;
					_ioBadReadings = 0;



					// Byte 0 is a status code: any value other than 0x04 is logged as an error,
					// and 0x02 also forces the IEC section into its bad-reading branch.
					Temperature = IORegisters[1] - 127;
					if (IORegisters[0] != 0x04)
					{
						Utils.Error(_log, "IO Controller ERROR code " + IORegisters[0]);
						if (IORegisters[0] == 0x02)
							touchUiPowerLossDetected = true;		
					}

					// The touch state is the first short decoded from byte offset 8.
					short[] sIORegisters = Modbus.BytesToShorts(IORegisters, TouchFlagsIdx, 2);

					short touchState = sIORegisters[0];
					ModbusReadingHealth touchUiHealth = new ModbusReadingHealth(IORegisters, TouchFlagsIdx - 2);

					_readStats[2].Errors += touchUiHealth.Errors;
					_readStats[2].Readings += touchUiHealth.Readings; // NumberOfBlocks*NumberOfTries;

					if (touchUiHealth.Errors > touchUiHealth.Readings)
					{
						_log.Error("Touch Errors: {0} > Touch Readings: {1}", touchUiHealth.Errors, touchUiHealth.Readings);
					}

					short[] shortArrayToCopyFrom = Modbus.BytesToShorts(IORegisters, IecFlagsIdx, 2);
					// All 16 bits are kept, one for each entry of _IECFlagList, and the mask loop
					// walks all of them.
					short IECFlags = shortArrayToCopyFrom[0];

					// IEC health is read from the same offset as the flags, and its totals go to
					// statistics slot 1.
					ModbusReadingHealth IECHealth = new ModbusReadingHealth(IORegisters, IecFlagsIdx);
					_readStats[1].Errors += IECHealth.Errors;
					_readStats[1].Readings += IECHealth.Readings; // NumberOfBlocks*NumberOfTries;

					if (IECHealth.Errors > IECHealth.Readings)
					{
						_log.Error("IEC Errors: {0} > IEC Readings: {1}", IECHealth.Errors, IECHealth.Readings);
					}

					path += "C";
					// Copies the two feedback bytes at offset 40 into touchBytes, which later
					// serves as the feedback array.
					System.Array.Copy(IORegisters, IecFeedbackIdx, touchBytes, 0, 2);
					// Byte 3 carries the IO inputs; bit 0 is the settings-reset input.
					byte lastIOReading = IORegisters[3];
					
					//For testing:
					if (FakeIecProblems == FakingIecProblemsEnum.BadReading)
					{
						// Each faked step overwrites the decoded flags and health before any of
						// them are used. Example: setting BadReading gives five ticks of failure,
						// soft reset, flags 1, then flags 3 twice, and then faking stops.
						_log.Debug("FakeIecProblems: FakingIecProblemsEnum.BadReading");
						IECFlags = 0;
						IECHealth.Readings = 2;
						IECHealth.Errors = 2;
						FakeIecProblems = FakingIecProblemsEnum.SlaveReset;
					}
					else if (FakeIecProblems == FakingIecProblemsEnum.SlaveReset)
					{
						_log.Debug("FakeIecProblems: FakingIecProblemsEnum.SlaveReset");
						IECFlags = 0;
						IECHealth.Readings = 1;
						IECHealth.Errors = 1;
						softResetDetected = true;
						FakeIecProblems = FakingIecProblemsEnum.UnstableReading;
					}
					else if (FakeIecProblems == FakingIecProblemsEnum.UnstableReading)
					{
						_log.Debug("FakeIecProblems: FakingIecProblemsEnum.UnstableReading");
						IECFlags = 1;
						IECHealth.Readings = 1;
						IECHealth.Errors = 0;
						FakeIecProblems = FakingIecProblemsEnum.StableReading;
					}
					else if (FakeIecProblems == FakingIecProblemsEnum.StableReading)
					{
						_log.Debug("FakeIecProblems: FakingIecProblemsEnum.StableReading");
						IECFlags = 3;
						IECHealth.Readings = 1;
						IECHealth.Errors = 0;
						FakeIecProblems = FakingIecProblemsEnum.StableReading2;
					}
					else if (FakeIecProblems == FakingIecProblemsEnum.StableReading2)
					{
						_log.Debug("FakeIecProblems: FakingIecProblemsEnum.StableReading2");
						IECFlags = 3;
						IECHealth.Readings = 1;
						IECHealth.Errors = 0;
						FakeIecProblems = FakingIecProblemsEnum.NoFaking;
					}
					
					//END For testing:

					if (_myState != ModbusListenerStateEnum.Started)
					{
						_log.Warn("Exiting Timer_Tick. _myState != Started");
						return;
					}

					// An out-of-order station keeps being polled for reset flags and temperature,
					// but nothing after this point runs.
					if (IsStationOutOfOrder)
					{
						_log.Warn("Exiting Timer_Tick. IsStationOutOfOrder=true");
						return;
					}

					path += "D";
					// Only changes are logged, to keep the log quiet while inputs stay steady.
					if (_ioOldReading != lastIOReading)
					{
                        string strIOReading = "IO Inputs-Outputs new val: " + Convert.ToString(lastIOReading, 2);
						Utils.Info(_log, strIOReading);
						_ioOldReading = lastIOReading;
					}

					// The first held tick starts the clock, and the callback is queued on the
					// first held tick past 3000 ms. The clock is then reset, so holding the input
					// longer triggers it again about every 3 s or more. Releasing resets the
					// clock.
					int settingsResetPin = 1;
					bool settingsResetPressed = (lastIOReading & settingsResetPin) == settingsResetPin;
					if (settingsResetPressed)
					{
                        _log.Debug("settingsResetPressed elapsed = " + _settingsResetPinWatch.ElapsedMilliseconds);

						if (!_settingsResetPinWatch.IsRunning)
							_settingsResetPinWatch.Start();
						else
							if (_settingsResetPinWatch.ElapsedMilliseconds > 3000)
							{
								_settingsResetPinWatch.Reset();
								if (_settingsResetMethodToCall != null)
									ThreadPool.QueueUserWorkItem(_settingsResetMethodToCall, lastIOReading);
							}
					}
					else
					{
						_settingsResetPinWatch.Reset();
					}

					try
					{
						// Settings are read once per tick for all sockets.
						ChStatSettings settings = ChStatSettings.Current;
						
                        for (int j = 0; j < _numberOfMeterManagers; j++)
                        {
							// Only decides which debug lines are written; it is cleared on the
							// first reading after the last-good clock stopped.
							bool enableMaxCurrentCheckingEvents = true;

							MeterManagerData meterData = _meterMgrList[j];

							ushort maxCurrent = meterData.MaximumAllowedCurrent;

							//In two-phase stations during connection of single cars, we should not recognize feedback
							//on the second socket as an unreachable corresponding meter reading
							bool socketPhase = (meterData.SocketControllerStates.FeedbackState != FeedbackStateEnum.A);

							// A socket with no limit, feedback state A or no meter is not checked;
							// stopping its last-good clock makes the next checked reading count as
							// a first reading again.
							if (maxCurrent < 1 || !socketPhase || !meterData.HasMeter)
							{
								meterData.LastNonNullCurrent.Reset();
								meterData.ReadingState = MeterReadingState.OK;
							}
							else
							{
								// Reads 12 bytes as three byte-reversed floats from this socket's
								// offset; the result is null if the range falls outside the block.
								float[] rawCurrent = BytesToSingles(IORegisters, MeterCurrentIdx[meterData.SocketIdx], 12);
								ModbusReadingHealth MeterHealth = new ModbusReadingHealth(IORegisters, MeterHealthRegister[meterData.SocketIdx]);
								// Meter j adds to statistics slot 3 + j.
								_readStats[3 + j].Errors += MeterHealth.Errors;
								_readStats[3 + j].Readings += MeterHealth.Readings;//NumberOfBlocks * NumberOfSingle4BytesMessages;
								if (MeterHealth.Errors > MeterHealth.Readings)
								{
									_log.Warn("Meter Errors: {0} > Meter Readings: {1}", MeterHealth.Errors, MeterHealth.Readings);
								}

								if (MeterHealth.Errors > 0)
								{
                                    _log.Warn("IO Controller reported error in reading meter {0}: {1} errors / {2} reads.",
                                            meterData.SocketCode, MeterHealth.Errors, MeterHealth.Readings);
								}

                                int? carPhasesConsumption;
                                // The meter manager turns the raw floats, the health and the
                                // own-usage settings into one current and a detected phase count.
                                float newCurrent = meterData.MeterReadingManager.ParseCurrent(rawCurrent, MeterHealth,
				                    settings.OwnUsageA, settings.OwnUsagePhase, out carPhasesConsumption);
				                if (carPhasesConsumption != null && meterData.LastCarActualPhases != carPhasesConsumption)
				                {
				                    _log.Debug("Car Actual Phases changed to " + carPhasesConsumption.Value);
				                }
				                meterData.LastCarActualPhases = carPhasesConsumption;

								//Don't raise events until first successful readiing
								if (!meterData.LastNonNullCurrent.IsRunning)
								{
									meterData.LastNonNullCurrent.Reset();
									meterData.LastNonNullCurrent.Start();
									enableMaxCurrentCheckingEvents = false;
								}

								// When no meter read succeeded, LastCurrent keeps its old value
								// until 30 s have passed.
								if (!MeterHealth.AtLeastOneSuccessfulReading)
								{
									// Once the long limit has been hit, the rest of the loop body
									// is skipped for this socket, including the overcurrent
									// checks, until a good read returns.
									if (meterData.ReadingState == MeterReadingState.LongTimeBadReadings)
										continue;

									long msFromLastSuccessfulCurrentReading = meterData.LastNonNullCurrent.ElapsedMilliseconds;
                                    if (enableMaxCurrentCheckingEvents)
                                        _log.Debug("No successful current readings (last good reading: {0} ms ago)", msFromLastSuccessfulCurrentReading);

									// Example: with the last good read 31000 ms ago, the current
									// becomes null, the error callback is queued once and the
									// socket moves to LongTimeBadReadings.
									if (msFromLastSuccessfulCurrentReading > BadCurrentReadingLongTimeLimit)
                                    {
										meterData.LastCurrent = null;
										_log.Error("Last non-null current was read {0} ms ago!", meterData.LastNonNullCurrent.ElapsedMilliseconds);
                                        ThreadPool.QueueUserWorkItem(meterData.OnErrorMethod);
                                        meterData.ReadingState = MeterReadingState.LongTimeBadReadings;
									}
									else if (meterData.ReadingState == MeterReadingState.OK && 
                                        meterData.LastNonNullCurrent.ElapsedMilliseconds > BadCurrentReadingShortTimeLimit)
									{
										// Stored only on the move from OK, so it fires once per
										// outage between 5 s and 30 s.
										MonitoringHelper.StoreEvent(EventType.IOControllerStoppedMeterReading, meterData.SocketCode,
											"IO Controller could not read meter for " + BadCurrentReadingShortTimeLimit + " ms", ChargingStatusEnum.BadStateDetected);
										meterData.ReadingState = MeterReadingState.ShortTimeBadReadings;
									}
								}
								else
								{
                                    // A good read restarts the last-good clock and returns the
                                    // socket to OK with the new current.
                                    if (!enableMaxCurrentCheckingEvents)                                    
                                        _log.Debug("No successful current readings (first meter reading after a pause)");
                                    meterData.LastNonNullCurrent.Reset();
                                    meterData.LastNonNullCurrent.Start();
									meterData.ReadingState = MeterReadingState.OK;
									meterData.LastCurrent = newCurrent;
								}

								// The overcurrent clocks are paused during long outages; a clock
								// that is not running is reset and restarted at the next excess,
								// so every excess period is timed from zero.
								if (meterData.EnableMaxCurrentChecking)
								{
                                    if (meterData.ReadingState == MeterReadingState.LongTimeBadReadings) 
                                    {
                                        meterData.CurrentOver110PercentSince.Stop();
                                        meterData.CurrentOver120PercentSince.Stop();
                                    }
                                    else
                                    {
                                        // A null current counts as 0 amps here, so the ratio is 0
                                        // and no excess is measured.
                                        if (meterData.LastCurrent == null)
                                        {
                                            _log.Warn("meterData.LastCurrent is NULL");
                                            meterData.LastCurrent = 0;
                                        }

                                        // Example: a limit of 16 A with 18 A gives 1.125, above
                                        // 1.1 only; 20 A gives 1.25 and runs both clocks.
                                        float ratio = (float)meterData.LastCurrent / (float)maxCurrent;
                                        string stopReason = "";
                                        string stopReasonFormat = "Current was more than {0} percent over the allowed maximum ({1}) for {2:0}s. Will stop charging.";
                                        bool needsStop = false;

                                        // The 120 percent clock starts on the first tick over 1.2
                                        // and requests a stop once it exceeds 8000 ms; dropping to
                                        // 1.2 or below pauses it.
                                        if (ratio > 1.2)
                                        {
                                            if (meterData.CurrentOver120PercentSince.IsRunning)
                                            {
                                                if (meterData.CurrentOver120PercentSince.ElapsedMilliseconds > MaximumTimeOver120Percent)
                                                {
                                                    stopReason = string.Format(stopReasonFormat, "120", maxCurrent.ToString(),
                                                        meterData.CurrentOver120PercentSince.Elapsed.TotalSeconds.ToString());
                                                    needsStop = true;
                                                }
                                            }
                                            else
                                            {
                                                meterData.CurrentOver120PercentSince.Reset();
                                                meterData.CurrentOver120PercentSince.Start();
                                            }

                                            _log.Info("Current on #" + meterData.SocketCode + " over 120 percent: " + meterData.LastCurrent);
                                        }
                                        else
                                        {
                                            meterData.CurrentOver120PercentSince.Stop();
                                        }

                                        // Checked after the 120 percent case, so when both are
                                        // exceeded the 110 percent reason is the one reported.
                                        if (ratio > 1.1)
                                        {
                                            if (meterData.CurrentOver110PercentSince.IsRunning)
                                            {
                                                if (meterData.CurrentOver110PercentSince.ElapsedMilliseconds > MaximumTimeOver110Percent)
                                                {
                                                    stopReason = string.Format(stopReasonFormat, "110", maxCurrent.ToString(),
                                                        meterData.CurrentOver110PercentSince.Elapsed.TotalSeconds.ToString());
                                                    needsStop = true;
                                                }
                                            }
                                            else
                                            {
                                                meterData.CurrentOver110PercentSince.Reset();
                                                meterData.CurrentOver110PercentSince.Start();
                                            }

                                            _log.Info("Current on #" + meterData.SocketCode + " over 110 percent: " + meterData.LastCurrent);

                                        }
                                        else
                                        {
                                            meterData.CurrentOver110PercentSince.Stop();
                                        }


                                        // Setting the limit to 0 makes later ticks skip this
                                        // socket until SetMaximumAllowedCurrent sets a new limit,
                                        // so the stop callback is queued once.
                                        if (needsStop)
                                        {
                                            _log.Warn(stopReason);
                                            meterData.MaximumAllowedCurrent = 0;

                                            meterData.CurrentOver110PercentSince.Stop();
                                            meterData.CurrentOver120PercentSince.Stop();

                                            // Checked before queuing, so a Stop that raced this
                                            // tick suppresses the stop callback.
                                            if (_myState != ModbusListenerStateEnum.Started)
                                            {
                                                _log.Warn("Exiting Timer_Tick. _myState != Started");
                                                return;
                                            }

                                            ThreadPool.QueueUserWorkItem(meterData.OnCurrentTooHighMethod, stopReason);                                            
                                        }
                                    }
								}

								if (_myState != ModbusListenerStateEnum.Started)
								{
									_log.Warn("Exiting Timer_Tick. _myState != Started");
									return;
								}

								if (IsStationOutOfOrder)
								{
									_log.Warn("Exiting Timer_Tick. IsStationOutOfOrder=true");
									return;
								}

							}
						}
					}
					catch (Exception exc)
					{
						// An exception in the meter loop ends meter handling for this tick, but
						// touch, IEC and load guard handling still run.
						_log.ErrorException("Exception while checking current.", exc);
					}


					path += "E";
					// Touch handling runs only when a touch callback was registered.
					if (_touchUIMethodToCall != null)
					{
						// A tick with zero touch readings changes neither the status nor the
						// failure counter.
						if (touchUiHealth.Readings == 0)
							_log.Warn("IO Controller reported 0 readings of TouchUI. This could be due to many commands being sent to IO Controller in quick succession.");
						else if (touchUiHealth.NoSuccessfulReadings)
						{
							if (_touchUIReadingStatus != TouchUiReadingStatusEnum.BadReadings)
							{
								_log.Info("_touchUIReadingStatus changed to TouchUiReadingStatusEnum.BadReadings. touchUiHealth: {0}/{1} readings failed", touchUiHealth.Errors, touchUiHealth.Readings);
								_touchUIReadingStatus = TouchUiReadingStatusEnum.BadReadings;
							}

							_log.Warn("IO Controller reported error in reading TouchUI: {0} errors / {1} reads. This will count as inability to read TouchUI.", touchUiHealth.Errors, touchUiHealth.Readings);
							// The counter stops at 21; reaching it raises the error, which resets
							// the counter to 0, so a continued outage raises the error again every
							// 21 ticks.
							if (_failedAttemptsAtReadingTouchUIFlags <= MaxFailedAttemptsAtReadingTouchUIFlags)
							{
								_failedAttemptsAtReadingTouchUIFlags++;
								if (_failedAttemptsAtReadingTouchUIFlags > MaxFailedAttemptsAtReadingTouchUIFlags)
									OnTouchUIError("OnTouchUIError: more than " + MaxFailedAttemptsAtReadingTouchUIFlags.ToString() + " failed readings of TouchUI flags");
							}
						}
						else
						{
							// Advances the touch state by one step per good tick.
							TouchUiReadingStatusEnum oldTouchUIReadingStatus = _touchUIReadingStatus;
							switch (_touchUIReadingStatus)
							{
								case TouchUiReadingStatusEnum.NormalReading:
									_touchUIReadingStatus = TouchUiReadingStatusEnum.NormalReading;
									break;

								// Leaving BadReadings goes straight to NormalReading unless this
								// read reported a hard reset after an earlier good read.
								case TouchUiReadingStatusEnum.BadReadings:
                                    //In version 1.46 IO Controller does not report reset if ethernet cable is unplugged.
                                    if (slaveResetDetected)
										_touchUIReadingStatus = TouchUiReadingStatusEnum.IOControllerRegainedPower;
									else
										_touchUIReadingStatus = TouchUiReadingStatusEnum.NormalReading;
									break;

								// The first good tick after regained power starts the 3000 ms
								// stabilizing clock.
								case TouchUiReadingStatusEnum.IOControllerRegainedPower:
									_touchUIReadingStatus = TouchUiReadingStatusEnum.Reconnected_FlagsStabilizing;
									_touchUiFlagsStabilizingWatch.Reset();
									_touchUiFlagsStabilizingWatch.Start();
									break;

								case TouchUiReadingStatusEnum.Reconnected_FlagsStabilizing:
									// Once stable for 3000 ms, the touch UI is reported as needing
									// reinitialization, and the next good tick returns to
									// NormalReading.
									if (_touchUiFlagsStabilizingWatch.ElapsedMilliseconds >= TouchUiFlagsStabilizingTimeout)
									{
										_touchUiFlagsStabilizingWatch.Reset();
										_touchUIReadingStatus = TouchUiReadingStatusEnum.ResumingPreviousState;
										OnTouchUIError("TouchUI has lost power - need to reinitialize");
									}
									break;

								case TouchUiReadingStatusEnum.ResumingPreviousState:
									_touchUIReadingStatus = TouchUiReadingStatusEnum.NormalReading;
									break;

								default:
									_log.Error("Unexpected TouchUI Reading Status: " + _touchUIReadingStatus);
									break;
							}

							if (_touchUIReadingStatus != oldTouchUIReadingStatus)
								_log.Info("_touchUIReadingStatus changed to {0} (from {1})", _touchUIReadingStatus.ToString(), oldTouchUIReadingStatus);


                            // Any good touch reading clears the failure streak.
                            _failedAttemptsAtReadingTouchUIFlags = 0;
							if (_touchUIReadingStatus == TouchUiReadingStatusEnum.NormalReading)
							{
								// Only nonzero states that differ from the last one forwarded
								// reach the callback. While out of order the state is not
								// recorded, so it can still be forwarded later.
								if (touchState != 0 && touchState != _touchUIOldReading)
								{
                                    if (!IsStationOutOfOrder)
                                    {
                                        Utils.Debug(_log, "TouchUI new val: " + Convert.ToString(touchState, 2));
                                        _touchUIOldReading = touchState;
                                        ThreadPool.QueueUserWorkItem(_touchUIMethodToCall, touchState);
                                    }
								}
							}
						}
					}

					
					// The IEC section is skipped when a stop arrived during the meter or touch
					// work.
					if (_myState != ModbusListenerStateEnum.Started)
					{
						_log.Warn("Exiting Timer_Tick. _myState != Started");
						return;
					}

					path += "F";
					// A soft reset or status code 0x02 is treated like a failed IEC read, even
					// when the IEC health itself looks good.
					if (IECHealth.NoSuccessfulReadings || touchUiPowerLossDetected || softResetDetected)
					{
						// With zero IEC readings nothing changes: no failure is counted and no
						// flags are processed.
						if (IECHealth.Readings == 0)
							_log.Warn("IO Controller reported 0 readings of IEC. This could be due to many commands being sent to IO Controller in quick succession.");
						else
						{
							_iecReadingStatus.FailedAttemptsAtReadingFlags++;
							_iecReadingStatus.Status = IECReadingStatusEnum.BadReadings;
							_iecReadingStatus.OldReadingForIecReconnect = 0;
							if (IECHealth.NoSuccessfulReadings)
							{
								_log.Warn("IO Controller reported error in reading IEC: {0} errors / {1} reads.", IECHealth.Errors, IECHealth.Readings);
							}

							// Shares the counter with failed IO reads, so mixed failures together
							// reach the 11th failure.
							if (_iecReadingStatus.FailedAttemptsAtReadingFlags == MaxFailedAttemptsAtReadingIECFlags + 1)
								OnIECError();

						}
					}
					else
					{
						// One step per good tick: after an outage the status moves to Reconnected,
						// then FlagsStabilizing for at least 5000 ms, then ResumingPreviousState
						// for one tick, then NormalReading.
						IECReadingStatusEnum oldIecReadingStatus = _iecReadingStatus.Status;
						switch (_iecReadingStatus.Status)
						{
							case IECReadingStatusEnum.BeforeReading:
							case IECReadingStatusEnum.NormalReading:
								_iecReadingStatus.Status = IECReadingStatusEnum.NormalReading;
								_iecReadingStatus.OldReadingForIecReconnect = 0;
								break;

							case IECReadingStatusEnum.BadReadings:
								_iecReadingStatus.Status = IECReadingStatusEnum.Reconnected;
								_iecReadingStatus.OldReadingForIecReconnect = 0;
								break;

							case IECReadingStatusEnum.Reconnected:
								_iecReadingStatus.Status = IECReadingStatusEnum.Reconnected_FlagsStabilizing;
								_iecFlagsStabilizingWatch.Reset();
								_iecFlagsStabilizingWatch.Start();
								break;

							case IECReadingStatusEnum.Reconnected_FlagsStabilizing:
								if (_iecFlagsStabilizingWatch.ElapsedMilliseconds >= IecFlagsStabilizingTimeout)
									_iecReadingStatus.Status = IECReadingStatusEnum.ResumingPreviousState;
								break;

							case IECReadingStatusEnum.ResumingPreviousState:
								_iecFlagsStabilizingWatch.Reset();
								_iecReadingStatus.Status = IECReadingStatusEnum.NormalReading;
								break;

							default:
								_log.Error("Unexpected IEC Reading Status: " + _iecReadingStatus.Status);
								break;
						}

						if (_iecReadingStatus.Status != oldIecReadingStatus)
							_log.Info("IecReadingStatus changed to " + _iecReadingStatus.Status);


						// A good IEC read ends the failure streak, so a later outage can raise the
						// IEC error again.
						if (_iecReadingStatus.FailedAttemptsAtReadingFlags > 0)
						{
							_log.Info("IEC Controller: successful read after " + _iecReadingStatus.FailedAttemptsAtReadingFlags + " failures");
							_iecReadingStatus.FailedAttemptsAtReadingFlags = 0;
						}
						// NormalReading updates flags and queues callbacks. ResumingPreviousState
						// updates flags without callbacks. The reconnection states only log
						// changes.
						bool raiseProcessing = false;
						bool raiseEvents = false;
						string why = "";
						switch (_iecReadingStatus.Status)
						{
							case IECReadingStatusEnum.NormalReading:
								raiseProcessing = true;
								raiseEvents = true;
								break;

							case IECReadingStatusEnum.Reconnected:
								// Keeps the low byte of the last flag word from before the outage.
								// OldReading does not change while stabilizing, so this byte is
								// what OnIECReconnect reports.
								_iecReadingStatus.OldReadingForIecReconnect = (byte)(_iecReadingStatus.OldReading & 0x0000FF);
								raiseProcessing = false;
								raiseEvents = false;
								why = "(Ignoring these changes due to IECReadingStatusEnum.Reconnected)";
								break;

							case IECReadingStatusEnum.Reconnected_FlagsStabilizing:
								raiseProcessing = false;
								raiseEvents = false;
								why = "(Ignoring these changes due to IECReadingStatusEnum.Reconnected_FlagsStabilized)";
								break;

							case IECReadingStatusEnum.ResumingPreviousState:
								raiseProcessing = true;
								raiseEvents = false;
								why = "(Will only update flags without sending flag events due to IECReadingStatusEnum.ResumingPreviousState)";
								break;

							default:
								_log.Error("Invalid status at this point in code: " + _iecReadingStatus.Status);
								why = "(Ignoring these changes due to invalid IEC Reading Status)";
								break;
						}

						// OldReading is updated only when processing is allowed, so changes during
						// stabilization show up again later as one difference.
						if (IECFlags != _iecReadingStatus.OldReading)
						{
							Utils.Info(_log, "IEC Controller new val: " + Convert.ToString(IECFlags, 2) + " (changed from " + Convert.ToString(_iecReadingStatus.OldReading, 2) + ") " + why);
							if (raiseProcessing)
							{
								WaitCallback[] waitCallbacks = new WaitCallback[IECNumberOfBits];
								bool[] flagValues = new bool[IECNumberOfBits];

								int cnt = 0;
								int mask = 1;
								// The mask doubles on each pass, so it is 1 << i for slot i.
								// Example: slot 9 is spot 1's PluggedInCar, tested with mask
								// 0x200.
								for (int i = 0; i < IECNumberOfBits; i++)
								{
									if (_IECFlagList[i] != null)
									{
                                        //We will raise feedback events by FeedbackArray
                                        bool raisedByFeedbackArray = !_isFeedbackRepresentedAsOneFlag &&
                                                                     _IECFlagList[i].FlagType == IECFlagType.Feedback;

										// Feedback-type flags are skipped here in the
										// feedback-byte form and handled from the feedback byte
										// below.
										if (!raisedByFeedbackArray && (_iecReadingStatus.OldReading & mask) != (IECFlags & mask))
										{
											bool flagState = ((IECFlags & mask) == mask);

                                            waitCallbacks[cnt] = _IECFlagList[i].MethodToCall;
											flagValues[cnt] = flagState;
											cnt++;

                                            if (_IECFlagList[i].FlagType == IECFlagType.CarReady)
                                            {
                                                CarReady = flagState;
                                            }
                                            else if (_isFeedbackRepresentedAsOneFlag &&
                                                     _IECFlagList[i].FlagType == IECFlagType.Feedback)
                                            {
                                                // In the single-bit form, any registered Feedback
                                                // bit updates the first manager's socket states.
                                                _meterMgrList[0].SocketControllerStates.SetFeedbackState(flagState, swReadRegisters);
                                                _log.Debug("HasFeedback = {0}", flagState);
                                                
                                            }
                                            else if (_IECFlagList[i].FlagType == IECFlagType.PluggedInCar)
                                            {
                                                // Plugging in starts the shared charging sequence
                                                // clock and unplugging resets it.
                                                if (flagState)
                                                {
                                                    _log.Debug("### ChargingSequenceWatch started. IECFlagType.PluggedInCar");
                                                    Utils.ChargingSequenceWatch.Reset();
                                                    Utils.ChargingSequenceWatch.Start();
                                                }
                                                else
                                                    Utils.ChargingSequenceWatch.Reset();
                                            }
										}
									}
									mask <<= 1;
								}

								// Stored before the callbacks are queued, so the same change is
								// not dispatched twice.
								_iecReadingStatus.OldReading = IECFlags;

								if (_myState != ModbusListenerStateEnum.Started)
								{
									_log.Warn("Exiting Timer_Tick. _myState != Started");
									return;
								}

								// Callbacks run on the thread pool with the new flag value boxed
								// as a bool; a failure to queue one is logged and does not stop
								// the rest.
								if (raiseEvents)
								{
									for (int i = 0; i < cnt; i++)
									{
										try
										{
											ThreadPool.QueueUserWorkItem(waitCallbacks[i], flagValues[i]);
										}
										catch (Exception exc)
										{
											_log.ErrorException("Could not queue flag event", exc);
										}
									}
								}
							}
						}

						path += "G";
                        // In the feedback-byte form, the feedback byte is checked against the flag
                        // word and its low three bits drive the Feedback callback.
                        if (!_isFeedbackRepresentedAsOneFlag)
                        {
                            if (touchBytes == null)
                                _log.Error("iecFeedbackArray == null");
                            if (_iecReadingStatus.OldFeedbackArray == null)
                                _log.Error("_iecReadingStatus.OldFeedbackArray == null");

                            // Bit 3 is spot 0's Feedback position; a set bit with a zero feedback
                            // byte, or a clear bit with a nonzero byte, is only logged.
                            if ((IECFlags & (1 << 3)) == (1 << 3))
                            {
                                if (touchBytes[0] < 1)
                                {
                                    _log.Warn("Possible IO Controller error. IEC Feedback Array new val is {0}, but IEC flags are {1}",
                                            Convert.ToString(touchBytes[0], 2), Convert.ToString(IECFlags, 2));
                                }
                            }
                            else
                            {
                                if (touchBytes[0] != 0)
                                {
                                    _log.Warn("Possible IO Controller error. IEC Feedback Array new val is {0}, but IEC flags are {1}",
                                            Convert.ToString(touchBytes[0], 2), Convert.ToString(IECFlags, 2));
                                }
                            }
                            if (touchBytes[0] != _iecReadingStatus.OldFeedbackArray[0])
                            {
                                Utils.Info(_log, "IEC Feedback Array new val: " + Convert.ToString(touchBytes[0], 2) + " (changed from " + Convert.ToString(_iecReadingStatus.OldFeedbackArray[0], 2) + ") " + why);
                                if (raiseProcessing)
                                {
                                    WaitCallback[] waitCallbacks = new WaitCallback[2];
                                    byte[] byteValues = new byte[2];
                                    int cnt = 0;

                                    // Only spot 0's feedback byte is processed.
                                    for (int j = 0; j < 1; j++)
                                    {
                                        // Only the low three bits count as the state: a byte of
                                        // 0x0D gives 5.
                                        int newState = touchBytes[j] & 7;
                                        int oldState = _iecReadingStatus.OldFeedbackArray[j] & 7;

                                        MeterManagerData meterData = _meterMgrList[0];
                                        if (meterData == null)
                                            _log.Error("meterData for chargingSpotIndex 0 is null!");

                                        if (newState != oldState)
                                        {
                                            meterData.SocketControllerStates.SetFeedbackState((byte)newState, swReadRegisters);


                                            path += "H";
                                            try
                                            {
                                                // Evaluates to slot 3 for spot 0, the Feedback slot
                                                // used by AddIECFlag.
                                                int methodIndex = (3 + j * 8);
                                                if (methodIndex >= _IECFlagList.Length)
                                                {
                                                    _log.Error("methodIndex >= _IECFlagList.Length (methodIndex={0}, _IECFlagList.Length={1}", methodIndex, _IECFlagList.Length);
                                                }
                                                else
                                                {
                                                    if (_IECFlagList[methodIndex].MethodToCall != null)
                                                    {
                                                        path += "i";
                                                        waitCallbacks[cnt] = _IECFlagList[methodIndex].MethodToCall;
                                                        byteValues[cnt] = (byte)newState;
                                                        cnt++;
                                                        path += "I";
                                                    }
                                                }
                                                path += "j";
                                            }
                                            catch (Exception exc)
                                            {
                                                _log.ErrorException("Error in preparing a callback as a result of feedback array change.", exc);
                                            }
                                            // The stored byte changes only when the three-bit
                                            // state changed.
                                            _iecReadingStatus.OldFeedbackArray[j] = touchBytes[j];

                                            path += "J";
                                        }
                                    }

                                    if (_myState != ModbusListenerStateEnum.Started)
                                    {
                                        _log.Warn("Exiting Timer_Tick. _myState != Started");
                                        return;
                                    }


                                    // The Feedback callback receives the new three-bit state as a
                                    // byte, not a bool.
                                    if (raiseEvents)
                                    {
                                        for (int i = 0; i < cnt; i++)
                                        {
                                            path += "K" + i;
                                            try
                                            {
                                                ThreadPool.QueueUserWorkItem(waitCallbacks[i], byteValues[i]);
                                            }
                                            catch (Exception exc)
                                            {
                                                _log.ErrorException("Could not queue feedback changed event", exc);
                                            }
                                        }
                                    }
                                }
                            }
                        }

						// ResumingPreviousState lasts a single tick, so the reconnect event is
						// raised once per recovered outage.
						if (_iecReadingStatus.Status == IECReadingStatusEnum.ResumingPreviousState)
						{
							byte iecFlags = (byte)(IECFlags & 0x000000FF);

							OnIECReconnect(_iecReadingStatus.OldReadingForIecReconnect, iecFlags);
						}
					}


					// Runs on every successful IO read, whatever the IEC status. It expects a
					// first meter manager to be registered, because its phase layout is read from
					// slot 0.
					if (_loadGuardEnabled)
					{
                        float actualCurrentConsumptionAmps = 0;
                        if (_meterMgrList[0].IsOnePhaseSocket)
                        {
                            // Phase 1 gives offset 0 and phase 2 gives offset 2, so bytes 44 and
                            // 45 are read. A phase that falls outside the block is reset to offset
                            // 0 with a warning.
                            int phaseByteOffset = (_meterMgrList[0].PhaseForOnePhaseSocket - 1) * 2;
                            if (phaseByteOffset < 0 || phaseByteOffset + LoadGuardCurrentIdx >= IORegisters.Length)
                            {
                                phaseByteOffset = 0;
                                _log.Warn("_meterMgrList[0].PhaseForOnePhaseSocket is invalid: " + _meterMgrList[0].PhaseForOnePhaseSocket);
                            }

                            // BitConverter reads in host byte order, unlike the byte-reversed
                            // floats read by BytesToSingles. A raw 1234 becomes 12.34 A.
                            short current = BitConverter.ToInt16(IORegisters, LoadGuardCurrentIdx + phaseByteOffset);
                            actualCurrentConsumptionAmps = current / 100.0f;
                        }
                        else
                        {
                            float[] currentConsumptionPhasesAmps = new float[3];
                            // The highest of the three phases is used. It starts at 0, so
                            // all-negative readings give 0.
                            for (int i = 0; i < 3; i++)
                            {
                                short current = BitConverter.ToInt16(IORegisters, LoadGuardCurrentIdx + i * 2);
                                currentConsumptionPhasesAmps[i] = current / 100.0f;
                                if (actualCurrentConsumptionAmps < currentConsumptionPhasesAmps[i])
                                    actualCurrentConsumptionAmps = currentConsumptionPhasesAmps[i];
                            }                            
                        }


						LoadGuard.CurrentConsumptionAmps = actualCurrentConsumptionAmps;
                        ModbusReadingHealth loadGuardCommHealth = new ModbusReadingHealth(IORegisters, LoadGuardCommStatusReg);
						_readStats[5].Errors += loadGuardCommHealth.Errors;
						_readStats[5].Readings += loadGuardCommHealth.Readings;
						if (actualCurrentConsumptionAmps > LoadGuard.MaxTargetCurrent)
						{
							_log.Info("Installation current too high: " + actualCurrentConsumptionAmps);

							_loadGuardLowerEventStopwatch.Reset();
							_loadGuardLowerEventStopwatch.Start();
							// At most one RaiseAlert per 60000 ms while the excess continues.
							if (!_loadGuardLastAlertStopwatch.IsRunning ||
								_loadGuardLastAlertStopwatch.ElapsedMilliseconds > 60000)
							{
								_loadGuardLastAlertStopwatch.Reset();
								_loadGuardLastAlertStopwatch.Start();
								OnLoadGuardAlert(LoadGuardAlertEnum.RaiseAlert);
							}
						}
						else
						{
							// LowerAlert fires once, 600000 ms after the last excess, and stopping
							// the clock keeps it from repeating until the next excess.
							if (_loadGuardLowerEventStopwatch.IsRunning &&
								_loadGuardLowerEventStopwatch.ElapsedMilliseconds > 600000)
							{
								_loadGuardLowerEventStopwatch.Stop();
								OnLoadGuardAlert(LoadGuardAlertEnum.LowerAlert);
							}
						}

					}
				}

			}			
			catch (Exception exc)
			{
                // Any exception outside the meter loop ends the tick here, and the path shows how
                // far it got.
                _log.ErrorException("Path: " + path, exc);
			}
			finally
			{
				long ms = 0;
				bool locked = false;
				// Up to 10 attempts, 2345 ms apart. If none succeeds, _isTimerTickExecuting stays
				// set, so later watchdog ticks exit at their entry check.
				for (int i = 0; i < MaxFailedAttemptsAtReadingIECFlags; i++)
				{
					try
					{
						_lockTimer.AcquireWriterLock(Const.DefaultLockingWait, "Timer_Tick clean-up");
						locked = true;
						break;
					}
					catch (Exception exc)
					{
						_log.ErrorException("Could not perform Timer_Tick cleanup!", exc);
						System.Threading.Thread.Sleep(2345);
					}
				}

				if (!locked)
				{
					Alerter.Instance.SendAlert(Alerter.AlertEnum.DeadlockInPossible, "Possible deadlock: could not perform Timer_Tick cleanup!", _log);
				}
				else
				{
					try
					{
						_executionWatch.Stop();
						ms = _executionWatch.ElapsedMilliseconds;
						_allModbusListenerExecutions++;
						_executionWatch.Reset();

						// The next tick is scheduled 900 ms from now with the 30 s watchdog
						// period; when the listener is not Started the timer is disabled instead.
						if (_myState == ModbusListenerStateEnum.Started)
							_listenerTimer.Change(TimerInterval, MaximumTimerDelay);
						else
							_listenerTimer.Change(Timeout.Infinite, Timeout.Infinite);

						_isTimerTickExecuting = false;
					}
					finally
					{
						_lockTimer.ReleaseWriterLock();
					}

					// Execution time covers the whole tick, including any waits for locks in the
					// clean-up.
					if (ms > NormalExecutionLimit)
					{
						_tooLongModbusListenerExecutions++;
						_log.Warn("ModbusListener took more than {0} ms. Total time: {1} ms; reading IO: {2} ms",
								NormalExecutionLimit,
								ms,
								ioReadingMs);
					}

					_lockModbusListenerExecutionsSinceLastReport.AcquireWriterLock(Const.LongLockingWait, "WriteStatistics");

					try
					{
						_modbusListenerExecutionsSinceLastReport++;
						_totalMsOfModbusListenerExecutionsSinceLastReport += ms;
					}
					finally
					{
						_lockModbusListenerExecutionsSinceLastReport.ReleaseWriterLock();
					}
				}
			}
		}
        #endregion





		/// <summary>
		/// Converts each group of 4 bytes to a float after reversing its byte order. Example: 12
		/// bytes from offset 12 give three floats. It returns null when the input is null, the
		/// length is not positive, or the range leaves the array.
		/// </summary>
		private static float[] BytesToSingles(byte[] values, int startIdx, int rawLength)
		{
			if (values != null && rawLength > 0 && startIdx >= 0 && startIdx + rawLength <= values.Length)
			{
				float[] result = new float[rawLength / 4];
				for (int j = 0; j < rawLength; j += 4)
				{
					int idx = startIdx + j;
					byte[] buf = new byte[4];
					buf[3] = values[idx];
					buf[2] = values[idx + 1];
					buf[1] = values[idx + 2];
					buf[0] = values[idx + 3];
					result[j / 4] = BitConverter.ToSingle(buf, 0);
				}

				return result;
			}
			else
				return null;
		}

		/// <summary>
		/// Moves from IsInitializing to InitializationComplete to Started. Stop passes through
		/// IsStopping and returns to InitializationComplete.
		/// </summary>
		private enum ModbusListenerStateEnum
		{
			IsInitializing,
			InitializationComplete,
			Started,
			IsStopping
		}

		/// <summary>
		/// Each value is a bit position within a charging spot's 8-bit group of the IEC flag word;
		/// the aliases share those positions.
		/// </summary>
		public enum IECFlagType
		{
			PluggedInStation = 0,
			PluggedInCar = 1,
			CarReady = 2,
			Feedback = 3,
			Error = 4,
			AdcError = 6,
			IsCablePluggedInStationFlag = PluggedInStation,
			IsCablePluggedInCarFlag = PluggedInCar,
			DiodeState = Feedback,
			AdcErrorFlag = AdcError,
		}

		/// <summary>
		/// BeforeReading holds only until the first good IEC read.
		/// </summary>
		private enum IECReadingStatusEnum
		{
			BeforeReading,
			NormalReading,
			BadReadings,
			Reconnected,
			Reconnected_FlagsStabilizing,
			ResumingPreviousState
		}

		private enum TouchUiReadingStatusEnum
		{
			NormalReading,
			BadReadings,
			IOControllerRegainedPower,
			Reconnected_FlagsStabilizing,
			ResumingPreviousState
		}

		/// <summary>
		/// OK means readings are current, ShortTimeBadReadings means more than 5 s without one,
		/// LongTimeBadReadings means more than 30 s.
		/// </summary>
		private enum MeterReadingState
		{
			OK,				//Default
			ShortTimeBadReadings,
			LongTimeBadReadings
		}

		/// <summary>
		/// Per-socket state shared between registration, SetMaximumAllowedCurrent, GetCurrent and
		/// the tick. The stopwatches time the gap since the last good reading and the overcurrent
		/// periods.
		/// </summary>
		class MeterManagerData
		{
			public IMeterReadingManager MeterReadingManager;
			public WaitCallback OnCurrentTooHighMethod = null;
			public WaitCallback OnErrorMethod = null;
			public float? LastCurrent = null;
			public Stopwatch LastNonNullCurrent = new Stopwatch();
            public int? LastCarActualPhases = null;
			public string SocketCode;
			public int SocketIdx;
            public bool EnableMaxCurrentChecking;
            public Stopwatch CurrentOver120PercentSince = new Stopwatch();
            public Stopwatch CurrentOver110PercentSince = new Stopwatch();
            public SocketControllerStates SocketControllerStates;
			public ushort MaximumAllowedCurrent = 0;
            public MeterReadingState ReadingState = MeterReadingState.OK;
            public bool IsOnePhaseSocket = true;
            public int PhaseForOnePhaseSocket = 1;
            public bool HasMeter;

            public MeterManagerData(IMeterReadingManager oMgr, string socketCode, int socketIdx, 
										WaitCallback onCurrentTooHighMethod, WaitCallback onErrorMethod,
										bool enableMaxCurrentChecking, bool isOnePhaseSocket, 
										int phaseForOnePhaseSocket, SocketControllerStates socketControllerStates)
            {
                MeterReadingManager = oMgr;
                // A socket whose manager is MeterReadingManagerNone has no meter, and the tick
                // skips its current checks.
                if (oMgr is MeterReadingManagerNone)
                    HasMeter = false;
                else
                    HasMeter = true;

                OnCurrentTooHighMethod = onCurrentTooHighMethod;
                OnErrorMethod = onErrorMethod;
                SocketCode = socketCode;
                SocketIdx = socketIdx;
                EnableMaxCurrentChecking = enableMaxCurrentChecking;
                IsOnePhaseSocket = isOnePhaseSocket;
                PhaseForOnePhaseSocket = phaseForOnePhaseSocket;
                SocketControllerStates = socketControllerStates;                
            }
		};

		class IECFlagData
		{
            public byte lastValue = 0;
            public WaitCallback MethodToCall = null;
            public IECFlagType FlagType = IECFlagType.Error;

			public IECFlagData(WaitCallback methodToCall, IECFlagType flagType)
			{
				MethodToCall = methodToCall;
				FlagType = flagType;
			}
		};

		/// <summary>
		/// OldFeedbackArray holds the feedback byte last processed in the feedback-byte form.
		/// FailedAttemptsAtReadingFlags is shared by failed IO reads and failed IEC reads.
		/// </summary>
		private class IECReadingStatus
		{
			public byte[] OldFeedbackArray = new byte[2];
			public short OldReading = 0;
			public byte OldReadingForIecReconnect = 0;
			public int FailedAttemptsAtReadingFlags = 0;
			public IECReadingStatusEnum Status = IECReadingStatusEnum.BeforeReading;
		}

		public enum LoadGuardAlertEnum
		{
			RaiseAlert,
			LowerAlert
		}
	}
}
