/*
 * Drives one charging socket through its charging life cycle and reports its state to the rest of
 * the station. The constructor builds the Socket and, for three-phase type 2 sockets, the
 * Contactor, then picks a meter-reading manager and a load-profile worker from the settings. It
 * registers callbacks with the Modbus listener, the contactor, the socket and the schedule
 * manager, and creates timers that start disabled. Every status change goes through
 * SetChargingStatus, which holds _lockChargingStatus, drives the light signal and light UI and
 * records the last event. Start, pause, resume and stop share _startStopChargingLock with the
 * charging workflow, and StopCharging is the common exit. ChargingScheduleTimer_Tick recomputes
 * the allowed current from the charging plans, load guard, station and cable limits, and on a
 * change it pauses, lowers, raises or resumes charging.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Linq;

using OpenNETCF.Net.NetworkInformation;

using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks;
using Zenvibex.ObraNia.HomeChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.HomeChargingStation.Common.Resources;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Sound;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Lights;
using Zenvibex.ObraNia.HomeChargingStation.Operations.ChargingWorkflows;

using Zenvibex.WinCE.GPIO;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    /// <summary>
    /// One instance exists per charging spot. Dispose releases the timers and the load-profile
    /// worker but not the Contactor; only PowerLoss disposes the Contactor.
    /// </summary>
    internal class ChargingSpot : IChargingSpot, IDisposable
    {
        /// <summary>
        /// The logger is static, so every charging spot writes through the same logger object.
        /// </summary>
        private static Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger _log = Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger.GetLogger();
        /// <summary>
        /// Period in milliseconds (20 s) of ChargingTimer_Tick, which only checks that charging is
        /// still active and that the cable is still in the car.
        /// </summary>
        private const int ChargingTimerInterval = 20000;
        /// <summary>
        /// Period in milliseconds (60 s) of MeterReadingTimer_Tick; the constructor also uses it as
        /// the period of the light UI refresh timer.
        /// </summary>
        private const int MeterReadingInterval = 60000;

        /// <summary>
        /// One hour. This is the default TimeTillNextCheck for the local high-priority plan;
        /// ChargingScheduleTimer_Tick adds one second to it before re-arming.
        /// </summary>
        private static readonly TimeSpan DefaultChargingScheduleInterval = new TimeSpan(1, 0, 0);

        /// <summary>
        /// Handed to the charging workflow, so workflow steps and this class's start, pause, resume
        /// and stop paths exclude each other. Monitor locks are re-entrant, so PauseCharging and
        /// ResumeCharging can call StopCharging while they hold it.
        /// </summary>
        private object _startStopChargingLock = new object();
        private byte _failedMeterReads = 0;
        private float _lastMeterValue = 0;
        private Stopwatch _lastMeterValueWatch = new Stopwatch();
        /// <summary>
        /// This is a static field, set from settings once, when the type is first used. Later
        /// configuration updates do not change the slave number used for register reads and writes.
        /// </summary>
        private static byte _modbusSlaveNr = ChStatSettings.Current.IEC61851SlaveNumber;
        private SocketType _socketType = SocketType.AC_Type1_SinglePhase;
        private ChSpotAvailabilityEnum _lastStatusForLcd = ChSpotAvailabilityEnum.Available;
        private Stopwatch _currentOver105PercentSince = new Stopwatch();
        private Stopwatch _currentOver110PercentSince = new Stopwatch();
        private Stopwatch _currentOver120PercentSince = new Stopwatch();
        /// <summary>
        /// _isProcessingTickLock guards _isProcessingTick, which keeps ChargingTimer_Tick from
        /// running twice at once when a tick arrives before the previous one has finished.
        /// </summary>
        private object _isProcessingTickLock = new object();
        private bool _isProcessingTick = false;
        /// <summary>
        /// Both light outputs may be null, and every use of them in this class checks for null
        /// first.
        /// </summary>
        private LightSignal _lightSignal = null;
        private LightUI _lui = null;
        /// <summary>
        /// The setting is in seconds; it is converted once to milliseconds for the one-shot
        /// touch-lock timer. Example: a setting of 30 gives 30000 ms.
        /// </summary>
        private int _chargingModeUnlockedMs = ChStatSettings.Current.ChargingModeUnlockedTime * 1000;
        private Timer _touchLockTimer = null;
        /// <summary>
        /// While this is true, TouchUIChanged rejects charging-mode changes made on the panel
        /// unless the server has requested a change. It is set by the touch-lock timer or by a
        /// resumed session, and cleared by StopCharging, PowerLoss and HasChargingSessionToResume =
        /// false.
        /// </summary>
        private bool _isTouchUiLocked = false;
        /// <summary>
        /// Passed to every light UI SetState, Initialize and ReInitialize call. HandleConfigUpdate
        /// refreshes it from the power-saving settings.
        /// </summary>
        private bool _isLedOffEnabled = false;
        private Timer _luiTimer = null;
        /// <summary>
        /// Read only in the constructor; GetMaximumAllowedCurrent uses it to decide whether the
        /// load-guard headroom limits the current.
        /// </summary>
        private bool _loadGuardEnabled = false;
        /// <summary>
        /// Obtained per socket code; its ScheduleChanged event re-runs the schedule tick, and
        /// GetServiceProvidersMaxCurrent asks it for the active schedule.
        /// </summary>
        private DsmScheduleManager _dsmScheduleManager = null;
        /// <summary>
        /// This decides whether the socket stays locked during pause, resume and car-ready
        /// signalling, and whether a stored session is resumed at startup. HandleConfigUpdate
        /// refreshes it.
        /// </summary>
        private bool _requiresAuthentication = false;
        /// <summary>
        /// Serializes ChargingScheduleTimer_Tick. That method runs both from its timer and directly
        /// from config, schedule, load-guard, time-change and touch UI events.
        /// </summary>
        private object _lockChargingScheduleTimerTick = new object();
        /// <summary>
        /// Serializes TouchUIChanged, so two panel changes cannot interleave their mode updates.
        /// </summary>
        private object _lockActualChargingChange = new object();
        private object _lockMeterReadingTimerTick = new object();
        /// <summary>
        /// The flag is read outside _lockMeterReadingTimerTick, so an overlapping meter tick logs a
        /// warning and returns instead of waiting on the lock.
        /// </summary>
        private bool _isMeterReadingTimerTickExecuting = false;

        #region members that need to be disposed
        /// <summary>
        /// Each timer is created with due time and period -1 (Timeout.Infinite), which means
        /// disabled. They are armed on demand through Change, and Dispose(bool) releases them.
        /// </summary>
        private Timer _chargingTimer;
        private Timer _meterReadingTimer;
        private Timer _initializeChargingTimer;
        private Timer _chargingScheduleTimer;
        private Timer _checkContactorTimer;
        private LoadProfileWorker _loadProfile;
        #endregion

        /// <summary>
        /// Signature of PrepareForCharging; the string argument is the reason passed down to the
        /// workflow.
        /// </summary>
        public delegate void StartChargingMethod(string reason);

        #region IChargingSpot members
        /// <summary>
        /// Current charging spot index
        /// </summary>
        private int _chargingSpotIndex;

        /// <summary>
        /// In high-priority mode this is the local plan's current limit (see
        /// GetLocalPowerManagementTarget). HandleConfigUpdate refreshes it.
        /// </summary>
        private ushort _customMaxCurrentForSocket;

        /// <summary>
        /// This is the Contactor's own State object. It is also given to the meter managers and the
        /// workflow, so all of them read the same FeedbackState.
        /// </summary>
        private SocketControllerStates _socketControllerStates = null;
        /// <summary>
        /// Both register numbers are set only for three-phase type 2 sockets. SetMaxCurrent writes
        /// to _maxCurrentRegister, and ReadMaxCableCurrent reads _maxCableCurrentRegister.
        /// </summary>
        private ushort _maxCurrentRegister;
        private ushort _maxCableCurrentRegister;

        private MeterCommunicationType _meterCommunicationType;

        private IModbus _modbus;
        private ModbusListener _modbusListener;

        /// <summary>
        /// Assigned only in the three-phase type 2 branch of the constructor. It forwards to the
        /// current workflow, and ModbusListener_IECReconnect invokes it.
        /// </summary>
        public StartChargingMethod PrepareForCharging;

        /// <summary>
        /// StopCharging and PowerLoss set this to true while they tear a session down. The failure
        /// paths of the workflow helpers reset it to false.
        /// </summary>
        private bool _isIgnoringSocketEvents = false;

        /// <summary>
        /// Set by SetChargingMode when the server asks for another mode. The next accepted
        /// TouchUIChanged clears it, and while it is set that change goes through even when the
        /// touch UI is locked.
        /// </summary>
        private bool _isServerRequestedChangeMode = false;

        /// <summary>
        /// Raised by ProtectionWasActive, with null as the event arguments.
        /// </summary>
        public event EventHandler ProtectionActivated;
        private void OnProtectionActivated()
        {
            if (ProtectionActivated != null)
                ProtectionActivated(this, null);
        }

        /// <summary>
        /// Contains Socket.Code for the socket that is mated to this charging spot
        /// </summary>
        private Socket _socket;
        /// <summary>
        /// The socket is created in the constructor; its SocketCode keys persisted charging data,
        /// events and Modbus listener entries throughout this class.
        /// </summary>
        public Socket Socket { get { return _socket; } private set { _socket = value; } }

        /// <summary>
        /// Contains UserId for the last user that started the workflow or null if there was none.
        /// Also contains much more, e.g. which languange to use.
        /// </summary>
        private UserSession _userSession;
        public UserSession UserSession { get { return _userSession; } set { _userSession = value; } }

        /// <summary>
        /// Written only inside SetChargingStatus, except in ResetChargingSpot. ResetChargingSpot
        /// assigns it directly and so skips the light UI, event and reporting side effects.
        /// </summary>
        private ChargingStatusEnum _chargingStatus = ChargingStatusEnum.NotCharging;

        /// <summary>
        /// Every status write holds this lock. RefreshUI and LightUITimer_Tick take it and then
        /// call SetChargingStatus, which takes it again; this works because Monitor locks are
        /// re-entrant.
        /// </summary>
        private readonly object _lockChargingStatus = new object();
        /// <summary>
        /// holds the current charging status
        /// </summary>
        public ChargingStatusEnum ChargingStatus { get { return _chargingStatus; } }

        /// <summary>
        /// Re-applies the unchanged status so that the lights and the light UI are redrawn from
        /// current station and contactor state; the reason is only logged.
        /// </summary>
        internal void RefreshUI(string reason)
        {
            lock (_lockChargingStatus)
            {
                SetChargingStatus(_chargingStatus, "RefreshUI - " + reason, false, null, null);
            }
        }

        /// <summary>
        /// Runs every 60 s from _luiTimer. It is silent, so the periodic redraw writes no log line.
        /// </summary>
        internal void LightUITimer_Tick(object notUsed)
        {
            lock (_lockChargingStatus) 
            { 
                SetChargingStatus(_chargingStatus, "", true, null, null); 
            }
        }

        private int? _lastEventType = null;
        /// <summary>
        /// A null _lastEventType (nothing recorded yet) reads as 0, the same value that non-failure
        /// status changes store.
        /// </summary>
        public int LastEventType
        {
            get
            {
                if (_lastEventType == null)
                    return 0;
                else
                    return _lastEventType.Value;
            }
        }

        private string _lastEventMessage = null;
        public string LastEventMessage
        {
            get
            {
                return _lastEventMessage;
            }
        }

        /// <summary>
        /// Same as the full overload with changeLightUi fixed to true.
        /// </summary>
        internal void SetChargingStatus(ChargingStatusEnum status, string reason,
            bool silent, EventType? eventType, string eventMessage)
        {
            SetChargingStatus(status, reason, silent, true, eventType, eventMessage);
        }

        /// <summary>
        /// Sets the status and reflects it everywhere under _lockChargingStatus. It logs the change
        /// (unless silent), clears persisted session data when entering a failure status, stores
        /// the status, updates the lights, and records or clears the last event. Failures are
        /// logged and never thrown to the caller.
        /// </summary>
        internal void SetChargingStatus(ChargingStatusEnum status, string reason = null,
            bool silent = false, bool changeLightUi = true, EventType? eventType = null, string eventMessage = null)
        {
            // Letters are appended as the method passes each step, and both catch blocks log them.
            // Example: a failure inside _lui.SetState while moving to NotWorking logs
            // path=ABCDEFG.
            string path = "";
            try
            {
                lock (_lockChargingStatus)
                {
                    //NOTE: path is used for debugging purposes in case of catch of outer try-catch
                    if (!silent)
                    {
                        path += "A";
                        string message;
                        if (reason == null)
                            message = "ChargingStatus = " + status;
                        else
                            message = string.Format("ChargingStatus = {0}, Reason: {1} ChangeLightUi: {2}",
                                status.ToString(), reason, changeLightUi);

                        _log.Info(message);
                    }
                    path += "B";
                    // Only a transition into NotWorking, OutOfOperation or CriticalError from a
                    // different status removes the socket's CurrentChargingData. After that, a
                    // restart finds no session to resume.
                    if (_chargingStatus != status &&
                        (status == ChargingStatusEnum.NotWorking ||
                            status == ChargingStatusEnum.OutOfOperation ||
                            status == ChargingStatusEnum.CriticalError))
                    {
                        path += "C";
                        StationState.Current.RemoveCurrentChargingData(Socket.SocketCode, _log);
                        Station.Instance.TriggerReportingTimer("SetChargingStatus");
                    }
                    path += "D";
                    // The status is stored before any light code runs, so an exception in the
                    // light section cannot leave the old status in place.
                    _chargingStatus = status;

                    // The inner try keeps failures of the light signal or light UI from skipping
                    // the event bookkeeping below.
                    try
                    {
                        if (_lightSignal != null)
                            _lightSignal.UpdateStatus(Socket.SocketCode, _chargingStatus);
                        path += "E";
                        if (_lui != null)
                        {
                            path += "F";
                            LightUIStateEnum lightUIState = LightUIStateEnum.Available;
                            // Maps the charging status to a light UI state. Authentication with
                            // the monitoring center takes precedence in the idle-like states.
                            switch (status)
                            {
                                case ChargingStatusEnum.NotCharging:
                                    path += "1";
                                    if (Station.Instance == null)
                                        _log.Error("Station.Instance == null");

                                    // Order of checks: authenticating comes first, then waiting
                                    // for the cable in the car, and otherwise the spot shows
                                    // Available.
                                    if (Station.Instance.IsCurrentlyAuthenticatingWithMonitoringCenter)
                                        lightUIState = LightUIStateEnum.Authenticating;
                                    else if (Station.Instance.IsWaitingForCableInTheCar)
                                        lightUIState = LightUIStateEnum.CablePluggedInCar;
                                    else
                                        lightUIState = LightUIStateEnum.Available;
                                    break;
                                case ChargingStatusEnum.EndedCharging:
                                    if (Station.Instance.IsCurrentlyAuthenticatingWithMonitoringCenter)
                                        lightUIState = LightUIStateEnum.Authenticating;
                                    else
                                        lightUIState = LightUIStateEnum.Available;
                                    break;
                                case ChargingStatusEnum.CablePluggedInCar:
                                    // With the cable in the car, authentication required and the
                                    // station not authenticated, the light UI shows
                                    // AlreadyOccupied instead of Starting.
                                    if (Station.Instance.IsCurrentlyAuthenticatingWithMonitoringCenter)
                                        lightUIState = LightUIStateEnum.Authenticating;
                                    else if (Socket.IsCablePluggedInCar
                                        && this._requiresAuthentication && !Station.Instance.IsAuthenticated)
                                        lightUIState = LightUIStateEnum.AlreadyOccupied;
                                    else
                                        lightUIState = LightUIStateEnum.Starting;
                                    break;
                                case ChargingStatusEnum.Charging:
                                case ChargingStatusEnum.PausedCharging:
                                case ChargingStatusEnum.InitialCharging:
                                    // All three active states show Charging only while the
                                    // contactor reports feedback on all phases. With partial or no
                                    // feedback they show CarCharged.
                                    if (this._socketControllerStates.FeedbackState == FeedbackStateEnum.AllPhases)
                                        lightUIState = LightUIStateEnum.Charging;
                                    else
                                        lightUIState = LightUIStateEnum.CarCharged;
                                    break;
                                case ChargingStatusEnum.NotWorking:
                                case ChargingStatusEnum.OutOfOperation:
                                case ChargingStatusEnum.CriticalError:
                                    lightUIState = LightUIStateEnum.NotWorking;
                                    // Entering a failure status also turns off Modbus logging;
                                    // nothing in this class turns it back on.
                                    _modbus.EnableLogging = false;
                                    break;
                                case ChargingStatusEnum.WaitingToResumeCharging:
                                    // A session that continues an existing charging shows
                                    // CarCharged; otherwise the light UI shows that the cable is
                                    // unplugged from the car.
                                    if (UserSession != null && UserSession.ContinueExistingCharging)
                                        lightUIState = LightUIStateEnum.CarCharged;
                                    else
                                        lightUIState = LightUIStateEnum.CableUnpluggedFromCar;
                                    break;
                                case ChargingStatusEnum.OutOfUse:
                                    lightUIState = LightUIStateEnum.Error;
                                    break;
                                default:
                                    lightUIState = LightUIStateEnum.NotWorking;
                                    Utils.Error(_log, "Unknown state in ChargingStatus: " + status);
                                    break;
                            }
                            //We need to change the LUI display
                            path += "G";
                            // With changeLightUi false the state is still computed, but the light
                            // UI is left as it is.
                            if (changeLightUi)
                                _lui.SetState(lightUIState, _isTouchUiLocked, _isLedOffEnabled);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The nested try makes sure that a failure while building the detailed
                        // message still logs the original exception.
                        try
                        {
                            if (reason == null)
                                reason = "NULL";
                            if (eventMessage == null)
                                eventMessage = "NULL";

                            string eventTypeForLog = "NULL";
                            if (eventType != null)
                                eventTypeForLog = eventType.Value.ToString();

                            string message = "SetChargingStatus inner try-catch ( status=" +
                                status + " reason=" + reason + " silent=" + silent +
                                " eventType=" + eventTypeForLog + " eventMessage="
                                + eventMessage +") path=" + path;
                            
                            _log.ErrorException(message, ex);
                        }
                        catch
                        {
                            //nothing more to do
                            _log.ErrorException("", ex);
                        }
                    }
                    path += "H";
                    // An explicit event type always replaces the stored event.
                    if (eventType != null)
                    {
                        _lastEventType = (int)eventType.Value;
                        _lastEventMessage = eventMessage;
                    }
                    else
                    {
                        // Without an event type, a normal status clears the last event to 0 and
                        // "". A failure status keeps the previous event, so a later failure update
                        // without an event does not erase the recorded cause.
                        if (status != ChargingStatusEnum.CriticalError && status != ChargingStatusEnum.NotWorking
                            && status != ChargingStatusEnum.OutOfOperation && status != ChargingStatusEnum.OutOfUse)
                        {
                            _lastEventType = 0;
                            _lastEventMessage = "";
                        }
                    }

                    // Runs on every call that leaves the status at NotWorking or CriticalError,
                    // even when it is unchanged. A fresh transition into either status therefore
                    // triggers the report timer here as well as in the block above.
                    if (_chargingStatus == ChargingStatusEnum.NotWorking || _chargingStatus == ChargingStatusEnum.CriticalError)
                        Station.Instance.TriggerReportingTimer("SetChargingStatus");
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers failures outside the light section, such as a null
                // Socket, and logs the parameters together with the path reached.
                try
                {
                    if (reason == null)
                        reason = "NULL";
                    if (eventMessage == null)
                        eventMessage = "NULL";

                    string eventTypeForLog = "NULL";
                    if (eventType != null)
                        eventTypeForLog = eventType.Value.ToString();

                    string message = "SetChargingStatus outer try-catch ( status=" +
                        status + " reason=" + reason + " silent=" + silent +
                        " eventType=" + eventTypeForLog + " eventMessage="
                        + eventMessage + ") path=" + path;

                    _log.ErrorException(message, ex);
                }
                catch
                {
                    //nothing more to do
                    _log.ErrorException("", ex);
                }
            }
        }
        
        private ProtectionStatusEnum _protectionStatus = ProtectionStatusEnum.NotActive;
        /// <summary>
        /// Set to WasActive only by ProtectionWasActive; nothing in this class sets it back to
        /// NotActive.
        /// </summary>
        public ProtectionStatusEnum ProtectionStatus { get { return _protectionStatus; } private set { _protectionStatus = value; } }

        private readonly LanguageRes _defaultLanguage = LanguageRes.GetDefaultLanguage();
        /// <summary>
        /// The session's language wins when there is a session with a language; otherwise the
        /// default language read at construction is used.
        /// </summary>
        public LanguageRes CurrentLanguage
        {
            get
            {
                if (this.UserSession != null && this.UserSession.Language != null)
                    return this.UserSession.Language;
                else
                    return _defaultLanguage;
            }
        }

        /// <summary>
        /// Comes from the socket settings; the constructor logs it, and the same setting value is
        /// passed to the listener's meter registration.
        /// </summary>
        private bool _enableMaxCurrentChecking = true;

        /// <summary>
        /// Holds the chargingSpot contactor.
        /// </summary>
        public Contactor Contactor { get; set; }

        /// <summary>
        /// Device for measuring meter energy values
        /// </summary>
        public Peripherals.MeterReading.IMeterReadingManager MeterReadingManager { get; set; }

        /// <summary>
        /// Whether to ignore Socket Plugged In/Out Events on the mated Socket
        /// </summary>
        public bool IsIgnoringSocketEvents { get { return _isIgnoringSocketEvents; } set { _isIgnoringSocketEvents = value; } }

        private bool _shouldQueueSocketEvents;
        /// <summary>
        /// StopCharging sets this to true while it stops and resets it to false in its finally
        /// block before it replays the last queued socket event. PowerLoss sets it to false.
        /// </summary>
        public bool ShouldQueueSocketEvents { get { return _shouldQueueSocketEvents; } set { _shouldQueueSocketEvents = value; } }
        #endregion

        /// <summary>
        /// The order of construction matters. The Socket must exist before the Contactor and the
        /// meter registration use its code. The meter manager and _loadProfile must exist before
        /// SetChargingWorkflow. Resume detection must run before the light UI is initialized with
        /// the lock state.
        /// </summary>
        public ChargingSpot(ChStatSettings.ChSpotSettings settings, int chSpotIndex,
            bool hasProtectionHardware, LightSignal lightSignal, LightUI lui,
            IModbus modbus, ModbusListener modbusListener, VersionInfo iecVersionInfo)
        {
            // The setter also clears _isTouchUiLocked; resume detection below may set the property
            // back to true.
            HasChargingSessionToResume = false;
            _modbus = modbus;
            _modbusListener = modbusListener;
            // Captured from the station settings here; HandleConfigUpdate refreshes it later.
            _requiresAuthentication = ChStatSettings.Current.RequiresAuthentication;
            this.ProtectionStatus = ProtectionStatusEnum.NotActive;
            // The socket receives this spot and the listener so that it can raise plug events back
            // here.
            this.Socket = new Socket(settings, chSpotIndex, this, modbusListener);
            _chargingSpotIndex = chSpotIndex;
            _socketType = settings.SocketTypeEnum;
            _lightSignal = lightSignal;
            _lui = lui;

            // Static station-wide settings. The custom current limit and the standby-LED flag are
            // refreshed by HandleConfigUpdate; the load-guard flag is not.
            _customMaxCurrentForSocket = ChStatSettings.Current.CustomMaxCurrentForSocket;
            _isLedOffEnabled = ChStatSettings.Current.PowerSaving.StandbyLed;
            _enableMaxCurrentChecking = settings.EnableMaxCurrentChecking;

            _loadGuardEnabled = ChStatSettings.Current.PowerManagement.LoadGuard.Enabled;

            // Only three-phase type 2 sockets get the current registers, a Contactor, the
            // PrepareForCharging delegate and the IEC, load-guard and touch UI subscriptions.
            if (settings.SocketTypeEnum == SocketType.AC_Type2_3Phase)
            {
                _maxCurrentRegister = settings.MaxCurrentRegister;
                _maxCableCurrentRegister = settings.MaxCableCurrentRegister;
                //------------------
                this.Contactor = new Contactor(chSpotIndex, Socket.SocketCode,
                   settings.ContactorOutputRegister, _modbus, modbusListener, iecVersionInfo,
                    ChStatSettings.Current.IsChargingPowerThreePhase);

                // Binds the public delegate to the private forwarder, which calls whichever
                // workflow is current at the time of the call.
                PrepareForCharging = new StartChargingMethod(PrepareForCharging_Private);

                //Attach to CarReady flag changes
                _modbusListener.AddIECFlag(chSpotIndex, ModbusListener.IECFlagType.CarReady, CarReadyFlagChanged);

                //Attach to modbusListener events about IEC faults and resets
                _modbusListener.IECError += ModbusListener_IECError;
                // IEC faults and reconnects from the listener are handled by
                // ModbusListener_IECError and ModbusListener_IECReconnect below.
                _modbusListener.IECReconnect += ModbusListener_IECReconnect;

                // A load-guard alert re-runs the schedule tick, so the current is recomputed
                // against the new load-guard headroom.
                _modbusListener.LoadGuardAlert += ModbusListener_LoadGuardAlert;

                //Attach to TouchUi events
                if (ChStatSettings.Current.UserInterfaceType == UserInterfaceTypeEnum.TouchUi) {
                    // TouchUIChanged is wired only when the station is configured for a touch UI.
                    // A touch UI error re-initializes the light UI.
                    _modbusListener.SetTouchUIMethodToCall(TouchUIChanged);
                    _modbusListener.TouchUIError += new ModbusListener.TouchUIErrorHandler(ModbusListener_TouchUIError);
                }
            }

            // From here on the code reads Contactor.State and keeps it as the shared feedback
            // state object.
            _socketControllerStates = Contactor.State;
            _meterCommunicationType = settings.MeterCommunicationTypeEnum;
            _log.Info("Socket {0} EnableMaxCurrentChecking = {1}", this.Socket.SocketCode, _enableMaxCurrentChecking);

            //------------------
            StationState stationState = StationState.Current;
            // Each metered case builds its manager, a LoadProfileWorker over it, links the worker
            // back into the manager, and registers the manager with the listener. The Modbus case
            // sets none of these, so MeterReadingManager and _loadProfile stay null for it.
            switch (settings.MeterCommunicationTypeEnum)
            {
                case MeterCommunicationType.Modbus:
                    break;
                case MeterCommunicationType.OpticalPort:
                    // UserSession is still null here, so CurrentLanguage is the default language
                    // and supplies the weekend days for the load profile.
                    OpticalMeterReadingManager opm = new OpticalMeterReadingManager(settings, modbus);
                    this.MeterReadingManager = opm;
                    this._loadProfile = new LoadProfileWorker(this, MeterReadingManager, stationState.LoadProfileData, this.CurrentLanguage.WeekendDays);
                    opm.LoadProfileWorker = this._loadProfile;
                    // The listener calls back CurrentTooHigh or ErrorReadingCurrent. The one-phase
                    // flag passed here is the inverse of the station's three-phase setting.
                    _modbusListener.AddMeterReadingManager(MeterReadingManager, settings.SocketCode,
                        chSpotIndex, CurrentTooHigh, ErrorReadingCurrent, settings.EnableMaxCurrentChecking,
                        !ChStatSettings.Current.IsChargingPowerThreePhase, settings.PhaseForOnePhaseSocket, _socketControllerStates);
                    break;
                case MeterCommunicationType.DRS202M:
                    MeterReadingManagerDrs202m drs202m = new MeterReadingManagerDrs202m(settings, modbus);
                    this.MeterReadingManager = drs202m;
                    this._loadProfile = new LoadProfileWorker(this, MeterReadingManager, stationState.LoadProfileData, this.CurrentLanguage.WeekendDays);
                    drs202m.LoadProfileWorker = this._loadProfile;
                    _modbusListener.AddMeterReadingManager(MeterReadingManager, settings.SocketCode,
                         chSpotIndex, CurrentTooHigh, ErrorReadingCurrent, settings.EnableMaxCurrentChecking,
                         !ChStatSettings.Current.IsChargingPowerThreePhase, settings.PhaseForOnePhaseSocket, _socketControllerStates);
                    break;
                case MeterCommunicationType.DRT301C2:
                    MeterReadingManagerDrt301cII drt301c = new MeterReadingManagerDrt301cII(settings, modbus);
                    this.MeterReadingManager = drt301c;
                    this._loadProfile = new LoadProfileWorker(this, MeterReadingManager, stationState.LoadProfileData, this.CurrentLanguage.WeekendDays);
                    drt301c.LoadProfileWorker = this._loadProfile;
                    _modbusListener.AddMeterReadingManager(MeterReadingManager, settings.SocketCode,
                         chSpotIndex, CurrentTooHigh, ErrorReadingCurrent, settings.EnableMaxCurrentChecking,
                         !ChStatSettings.Current.IsChargingPowerThreePhase, settings.PhaseForOnePhaseSocket, _socketControllerStates);
                    break;
                case MeterCommunicationType.ALGODUEKR:
                    MeterReadingManagerAlgodue myaAlgodue = new MeterReadingManagerAlgodue(settings, modbus);
                    this.MeterReadingManager = myaAlgodue;
                    this._loadProfile = new LoadProfileWorker(this, MeterReadingManager, stationState.LoadProfileData, this.CurrentLanguage.WeekendDays);
                    myaAlgodue.LoadProfileWorker = this._loadProfile;
                    _modbusListener.AddMeterReadingManager(MeterReadingManager, settings.SocketCode,
                         chSpotIndex, CurrentTooHigh, ErrorReadingCurrent, settings.EnableMaxCurrentChecking,
                         !ChStatSettings.Current.IsChargingPowerThreePhase, settings.PhaseForOnePhaseSocket, _socketControllerStates);
                    break;
                case MeterCommunicationType.NoMeter:
                    MeterReadingManagerNone mrm = new MeterReadingManagerNone();
                    this.MeterReadingManager = mrm;
                    this._loadProfile = new LoadProfileWorker(this, MeterReadingManager, stationState.LoadProfileData, this.CurrentLanguage.WeekendDays);
                    mrm.LoadProfileWorker = this._loadProfile;
                    _modbusListener.AddMeterReadingManager(MeterReadingManager, settings.SocketCode, chSpotIndex,
                                            CurrentTooHigh, ErrorReadingCurrent, settings.EnableMaxCurrentChecking,
                        !ChStatSettings.Current.IsChargingPowerThreePhase, settings.PhaseForOnePhaseSocket, _socketControllerStates);
                    break;
            }

            // Must come after the meter switch, because the workflow receives _loadProfile and
            // _socketControllerStates.
            SetChargingWorkflow();
            //------------------
            Contactor.ContactorOff += new EventHandler<Contactor.ContactorOffEventArgs>(Contactor_ContactorOff);
            // Contactor off, on and phase events are checked against the charging status;
            // unexpected voltage leads to CriticalError.
            Contactor.ContactorOn += new EventHandler(Contactor_ContactorOn);
            Contactor.ContactorGainedAPhase += new EventHandler(Contactor_ContactorGainedAPhase);
            Contactor.ContactorLostAPhase += new EventHandler(Contactor_ContactorLostAPhase);

            // Socket plug events for the station side move the status only between NotCharging,
            // CablePluggedInCar and EndedCharging.
            Socket.CablePluggedInStation += new EventHandler<Socket.SocketEventArgs>(Socket_CablePluggedInStation);
            Socket.CablePluggedOutOfStation += new EventHandler<Socket.SocketEventArgs>(Socket_CablePluggedOutOfStation);

            //Start timers
            _chargingTimer = new Timer(ChargingTimer_Tick, null, -1, -1);
            // Together with the charging timer above, the meter, contactor-check, initial-charging
            // and touch-lock timers start disabled and are armed only by the charging paths.
            _meterReadingTimer = new Timer(MeterReadingTimer_Tick, null, -1, -1);
            _checkContactorTimer = new Timer(CheckContactorTimer_Tick, null, -1, -1); //timer is disabled at start, enabled, disabled and re-enabled on demand
            _initializeChargingTimer = new Timer(EndInitialCharging, null, -1, -1);
            // This is the only timer that starts running at construction: a 60 s periodic light UI
            // refresh, whose state argument is ignored.
            _luiTimer = new Timer(LightUITimer_Tick, "LightUI timer", MeterReadingInterval, MeterReadingInterval);
            _touchLockTimer = new Timer(TouchUiLockTimer_Tick, null, -1, -1);

            // detect HasChargingSessionToResume
            if (_requiresAuthentication)
            {
                // A stored session is resumed only when authentication is required and the socket
                // is three-phase type 2. The first CurrentChargingData entry with this socket's
                // code is used.
                if (settings.SocketTypeEnum == SocketType.AC_Type2_3Phase)
                {
                    if (StationState.Current.CurrentChargingData != null)
                    {
                        CurrentChargingData chargData = StationState.Current.CurrentChargingData.Where(
                            data => data.SocketCode == this.Socket.SocketCode).FirstOrDefault();
                        if (chargData != null)
                        {
                            _log.Info("Socket {0} has a charging session to resume", this.Socket.SocketCode);

                            // The touch UI starts locked for the resumed session, so the panel
                            // cannot change the charging mode.
                            _isTouchUiLocked = true;
                            // The session is created with the default language and then filled
                            // from the stored record. Its language is replaced by the one stored
                            // for the record's culture.
                            this.UserSession = new UserSession(_defaultLanguage, false);
                            this.UserSession.CardSerial = chargData.CardSerial;
                            this.UserSession.ChargingId = chargData.ChargingId;
                            this.UserSession.Language = LanguageRes.GetLanguage(chargData.CultureId);
                            this.UserSession.IsResumedAfterRestart = true;
                            this.UserSession.IsTemporaryChargingId = chargData.IsTemporaryChargingId;
                            this.UserSession.IsTemporaryUserId = chargData.IsTemporaryUserId;
                            this.UserSession.StartMeterValue = chargData.StartMeterValue;
                            this.UserSession.UserId = chargData.UserId;

                            // The flag is only raised here; whatever later resumes the session is
                            // expected to set it back to false, which also unlocks the touch UI.
                            HasChargingSessionToResume = true;
                        }
                    }
                }
            }

            // attach to some event handlers
            Utils.SystemTimeChanged += new EventHandler(Utils_SystemTimeChanged);

            //Set initial LUI state
            if (_lui != null)
                _lui.Initialize(LightUIStateEnum.Available, StationState.Current.ChargingMode,
                            this._isTouchUiLocked, this._isLedOffEnabled);

            // The schedule manager is per socket code; its ScheduleChanged event immediately
            // recomputes the current plan.
            _dsmScheduleManager = DsmScheduleManager.GetManager(settings.SocketCode);
            _dsmScheduleManager.ScheduleChanged += new EventHandler(DsmScheduleManager_SchedulesChanged);

            // The schedule timer is created disabled. It is first armed by StartChargingTimers or
            // by the finally block of any direct call to ChargingScheduleTimer_Tick.
            _chargingScheduleTimer = new Timer(ChargingScheduleTimer_Tick, null, -1, -1);
        }

        /// <summary>
        /// Runs at construction and on every configuration update, so each update replaces the
        /// workflow object. Both workflow kinds share this spot's start/stop lock, load profile and
        /// contactor state.
        /// </summary>
        private void SetChargingWorkflow()
        {
            // Universal is one workflow type; any other value is passed to the car-specific
            // workflow as the vehicle type.
            if (ChStatSettings.Current.Vehicle.ChargingWorkflowType == ChargingWorkflowTypeEnum.Universal)
            {
                _chargingWorkflow = new UniversalChargingWorkflow(this, _modbusListener,
                    this._startStopChargingLock, this._requiresAuthentication,
                    this._loadProfile, this._socketControllerStates);
            }
            else
            {
                _chargingWorkflow = new CarSpecificChargingWorkflow(
                    ChStatSettings.Current.Vehicle.ChargingWorkflowType,
                    this, _modbusListener,this._startStopChargingLock, this._requiresAuthentication,
                    this._loadProfile, this._socketControllerStates);
            }
        }

        /// <summary>
        /// Runs the tick synchronously on the event's thread. The tick's own lock serializes it
        /// with timer runs, and its finally block re-arms the timer.
        /// </summary>
        private void DsmScheduleManager_SchedulesChanged(object sender, EventArgs e)
        {
            Utils.Debug(_log, "Updating charging plan on socket " + this.Socket.SocketCode + " due to SchedulesChanged event");
            ChargingScheduleTimer_Tick("DsmScheduleManager_SchedulesChanged");
        }

        /// <summary>
        /// The load-guard alert triggers an immediate recalculation so that the current can follow
        /// the new headroom.
        /// </summary>
        private void ModbusListener_LoadGuardAlert(object sender, ModbusListener.LoadGuardAlertEventArgs e)
        {
            ChargingScheduleTimer_Tick("LoadGuardAlert");
        }

        /// <summary>
        /// called whenever the station configuration is updated
        /// </summary>
        internal void HandleConfigUpdate(ChStatSettings settings)
        {
            // The maximum spot current is cached (see MaxChSpotCurrent). A changed value is stored
            // and the plan is recomputed at once.
            if (_maxChSpotCurrent != Utils.GetMaxChSpotCurrent())
            {
                _maxChSpotCurrent = Utils.GetMaxChSpotCurrent();
                UpdateChargingPlan("station config update");
            }
            if (_isLedOffEnabled != settings.PowerSaving.StandbyLed)
            {
                _isLedOffEnabled = settings.PowerSaving.StandbyLed;
                if (_lui != null)
                    _lui.ReInitialize(_isTouchUiLocked, _isLedOffEnabled);
            }

            // Re-read on each update; this affects socket locking, resume detection and the
            // workflow created below.
            _requiresAuthentication = settings.RequiresAuthentication;

            // The old value is kept only so that a change can be logged.
            ushort prevCustomMaxCurrentForSocket = _customMaxCurrentForSocket;
            _customMaxCurrentForSocket = settings.CustomMaxCurrentForSocket;
            if (prevCustomMaxCurrentForSocket != _customMaxCurrentForSocket)
                _log.Debug("_customMaxCurrentForSocket changed to " + _customMaxCurrentForSocket +
                    " due to configuration changes");

            // The workflow is rebuilt last, so it receives the authentication flag just updated.
            SetChargingWorkflow();
        }

        /// <summary>
        /// One-shot tick armed by StartTouchUILockingTimer. It locks the touch UI, redraws the
        /// light UI with the lock and beeps once.
        /// </summary>
        private void TouchUiLockTimer_Tick(object notUsed)
        {
            _isTouchUiLocked = true;
            RefreshUI("Locking TouchUI from TouchUiLockTimer_Tick");
            SoundHelper.ShortBeep(1);
        }

        /// <summary>
        /// A system clock change can move the current slot of an hourly or scheduled plan, so the
        /// plan is recomputed immediately.
        /// </summary>
        private void Utils_SystemTimeChanged(object sender, EventArgs e)
        {
            ChargingScheduleTimer_Tick("SystemTimeChanged");
        }

        /// <summary>
        /// Returns the milliseconds left until the next full hour. Example at 14:45:30: 3600 -
        /// (45*60 + 30) = 870 s, so 870000 ms. Exactly on the hour it returns 3600000, never 0.
        /// </summary>
        private int GetTimeForChargingScheduleTimerMs()
        {
            DateTime now = DateTime.Now;
            return (3600 - (now.Minute * 60 + now.Second)) * 1000;
        }

        /// <summary>
        /// Fired once by _initializeChargingTimer. It ends the initial charging phase by pausing
        /// with isInitialCharging set, which turns the contactor off.
        /// </summary>
        private void EndInitialCharging(object state)
        {
            _log.Debug("EndInitialCharging");
            PauseCharging(true);
        }

        /// <summary>
        /// Public entry for recomputing the plan; it runs the schedule tick synchronously under the
        /// tick's lock.
        /// </summary>
        public void UpdateChargingPlan(string reason)
        {
            Utils.Info(_log, "Updating charging plan due to " + reason);
            ChargingScheduleTimer_Tick("UpdateChargingPlan");
        }

        /// <summary>
        /// Adapt the charging current to the active charging plan.
        /// </summary>
        private void ChargingScheduleTimer_Tick(object caller)
        {
            // Lock order here is _lockChargingScheduleTimerTick first and _startStopChargingLock
            // second. Paths that already hold the start/stop lock must not call this method.
            lock (_lockChargingScheduleTimerTick)
            {
                MaximumCurrentSettings maxCurrentSettings = null;
                // The timer passes its state argument, null, so a null caller means the timer
                // itself; direct callers pass a name.
                string callerStr = caller == null ? "timer" : caller.ToString();
                Utils.Info(_log, "ChargingScheduleTimer_Tick called by {0}. ChargingStatus = {1}", callerStr, ChargingStatus);
                try
                {
                    // Charging current is managed only in low-priority mode or when the
                    // service-provider plan is enabled. Otherwise nothing is computed and the
                    // finally block re-arms the timer for the next full hour.
                    bool doesStationAllowCharging = StationState.Current.ChargingMode == ChargingModeEnum.LowPriority
                        || ChStatSettings.Current.PowerManagement.ServiceProvider.Enabled;
                    bool isChargingSessionActive;
                    // In WaitingToResumeCharging the session counts as active only if it continues
                    // an existing charging; this branch reads UserSession without a null check.
                    if (ChargingStatus == ChargingStatusEnum.WaitingToResumeCharging)
                        isChargingSessionActive = this.UserSession.ContinueExistingCharging;
                    else
                        isChargingSessionActive = IsChargingSessionActive();

                    // If either condition fails, maxCurrentSettings stays null and the timer is
                    // re-armed hourly.
                    if (doesStationAllowCharging && isChargingSessionActive)
                    {
                        maxCurrentSettings = GetMaximumAllowedCurrent();

                        // Current changes and state changes below run under the start/stop lock,
                        // so they cannot interleave with a workflow start, a pause or a stop.
                        lock (_startStopChargingLock)
                        {
                            // Nothing is written when the computed current equals the last current
                            // set; the schedule is still re-armed. A value below the minimum
                            // pauses charging (unless it is already paused or in initial
                            // charging). A lower value is written, except during initial charging,
                            // where LastSetCurrent stays unchanged so the next tick compares
                            // again.
                            if (maxCurrentSettings.MaxCurrent != UserSession.LastSetCurrent)
                            {
                                bool success = true;
                                if (maxCurrentSettings.MaxCurrent < Utils.GetMinChargingCurrent())
                                {
                                    //pause if needed
                                    if (ChargingStatus != ChargingStatusEnum.InitialCharging &&
                                        ChargingStatus != ChargingStatusEnum.PausedCharging)
                                        PauseCharging(false);
                                }
                                else if (maxCurrentSettings.MaxCurrent < UserSession.LastSetCurrent)
                                {
                                    //send new charging current, but only if not in initial charging
                                    if (!(ChargingStatus == ChargingStatusEnum.InitialCharging))
                                       success = SetMaxCurrent(maxCurrentSettings.MaxCurrent);
                                }
                                else if (maxCurrentSettings.MaxCurrent > UserSession.LastSetCurrent)
                                {
                                    //end initial charging or resume charging if they are active
                                    //then send new charging current if there is still active charging
                                    if (ChargingStatus == ChargingStatusEnum.InitialCharging)
                                    {
                                        // A higher limit during initial charging ends that phase
                                        // early: the status becomes Charging, the pending
                                        // end-of-initial-charging timer is cancelled and the new
                                        // current is written.
                                        this.SetChargingStatus(ChargingStatusEnum.Charging, "MaximumAllowedCurrent has increased during InitialCharging", false, null, null);
                                        _initializeChargingTimer.Change(-1, -1);
                                        success = SetMaxCurrent(maxCurrentSettings.MaxCurrent);
                                    }
                                    else if (ChargingStatus == ChargingStatusEnum.Charging)
                                    {
                                        success = SetMaxCurrent(maxCurrentSettings.MaxCurrent);
                                    }
                                    else if (ChargingStatus == ChargingStatusEnum.PausedCharging)
                                    {
                                        // Resuming sets the current itself; its outcome is not
                                        // reflected in success, which stays true here.
                                        ResumeCharging(maxCurrentSettings.MaxCurrent);
                                    }
                                    else if (ChargingStatus == ChargingStatusEnum.WaitingToResumeCharging)
                                    {
                                        // While waiting to resume, only the register is updated;
                                        // the contactor is handled later by the CarReady path.
                                        success = SetMaxCurrent(maxCurrentSettings.MaxCurrent);
                                    }
                                }

                                // A failed register write ends the session with a Modbus protocol
                                // event. The finally block still runs and re-arms the timer from
                                // maxCurrentSettings.
                                if (!success)
                                {
                                    _log.Error("ChargingScheduleTimer_Tick: SetMaxCurrent couldn't write to IEC");
                                    this.StopCharging(EventType.ChgSptModbusProtocolErr, "Writing to IEC controller failed");
                                    return;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.ErrorException("ChargingScheduleTimer_Tick error: ", e);
                }
                finally
                {
                    // The timer is always re-armed as a one-shot. Without settings it waits for
                    // the next full hour; with settings it waits for the active plan's remaining
                    // time.
                    if (maxCurrentSettings == null)
                    {
                        Utils.Debug(_log, "ChargingScheduleTimer renewed for the next hour. Next start in {0} ms", GetTimeForChargingScheduleTimerMs());
                        _chargingScheduleTimer.Change(GetTimeForChargingScheduleTimerMs(), -1);
                    }
                    else 
                    {
                        // One extra second makes the next tick land inside the next slot instead
                        // of on its boundary. Example: 10 min 15 s left in a slot gives 616000 ms.
                        TimeSpan interval = maxCurrentSettings.TimeTillNextCheck.Add(new TimeSpan(0, 0, 1));
                        int ms = (int)interval.TotalMilliseconds;
                        string intervalStr = interval.ToString();
                        // A one-shot Change replaces the periodic schedule set by
                        // StartChargingTimers, so after the first tick the timer runs only as
                        // re-armed here.
                        _chargingScheduleTimer.Change(ms, -1);
                        Utils.Debug(_log, "CST soc{0} startAfter={1} ms={2}", Socket.SocketCode, intervalStr, ms);
                    }
                }
            }
        }

        /// <summary>
        /// Starts timer for ending charging procedure after InitializeChargingSeconds;
        /// Should be invoked when charging is started 
        /// </summary>
        public void StartInitialChargingTimer()
        {
            // The setting is in seconds. Example: 60 s gives a one-shot due time of 60000 ms,
            // after which EndInitialCharging pauses charging.
            int timeTillInitialChargingEnds = ChStatSettings.Current.InitializeChargingSeconds * 1000;
            // PauseCharging, StopCharging and a current increase during initial charging cancel
            // this timer.
            _initializeChargingTimer.Change(timeTillInitialChargingEnds, -1);
            Utils.Info(_log, "Length of initial charging: {0} sec", ChStatSettings.Current.InitializeChargingSeconds);
        }

        /// <summary>
        /// Starts timer for monitoring charging every X seconds.
        /// Should be invoked when charging is started 
        /// </summary>
        public void StartChargingTimers(TimeSpan chargingScheduleTimerInterval)
        {
            // Arms the 20 s cable check and the 60 s meter reading, both periodic, with their
            // first run one period from now.
            _chargingTimer.Change(ChargingTimerInterval, ChargingTimerInterval);
            _meterReadingTimer.Change(MeterReadingInterval, MeterReadingInterval);
            _log.Debug("StartChargingTimers: _chargingScheduleTimer will start in " + chargingScheduleTimerInterval);
            // Arms the schedule tick periodically with the given interval; the first tick then
            // re-arms it as a one-shot.
            _chargingScheduleTimer.Change(chargingScheduleTimerInterval, chargingScheduleTimerInterval);
        }

        public void StartTouchUILockingTimer()
        {
            // One-shot; after the unlocked period TouchUiLockTimer_Tick locks the panel again.
            _touchLockTimer.Change(_chargingModeUnlockedMs, -1);
        }

        /// <summary>
        /// Resumes a paused or waiting session under the start/stop lock. It checks the cable and
        /// then CarReady, writes the current and tries the contactor once. It starts the charging
        /// timers only when feedback appears on all phases.
        /// </summary>
        public void ResumeCharging(ushort maxCurrent)
        {
            bool success;

            lock (_startStopChargingLock)
            {
                _log.Info("ResumeCharging (maxCurrent = " + maxCurrent + ")");
                // With the cable out of the car the session is ended here instead of resumed. The
                // contactor is switched off and unlocked, the listener current is set to 0, the
                // charging record is closed and the session is cleared.
                if (!Socket.IsCablePluggedInCar)
                {
                    _log.Warn("Stopping ResumeCharging because cable isn't plugged in.");
                    Contactor.TurnOff(SocketLocking.Unlock, "Stopping ResumeCharging because cable isn't plugged in.");
                    SetChargingStatus(ChargingStatusEnum.NotCharging, "Stopping ResumeCharging because cable isn't plugged in.", false, null, null);
                    _modbusListener.SetMaximumAllowedCurrent(this.Socket.SocketCode, 0);
                    SendEndOfChargingMessage(this.UserSession, "ResumeCharging");
                    this.UserSession = null;
                    return;
                }
                success = true;
                // A session needing authentication keeps the plug locked while the car is asked to
                // get ready.
                SocketLocking lockTheSocket = _requiresAuthentication ? SocketLocking.Lock : SocketLocking.Unlock;
                // Two attempts to signal the car; if both fail, the method returns with the status
                // unchanged.
                if (!_modbusListener.CarReady)
                {
                    success = Contactor.SignalCarToGetReady(lockTheSocket);
                    if (!success)
                        success = Contactor.SignalCarToGetReady(lockTheSocket);
                    if (!success)
                    {
                        _log.Warn("Cannot ResumeCharging because could not signal for CarReady");
                        return;
                    }
                }

                // The status becomes Charging before the current is written, so the light UI and
                // the handlers below see an active charging.
                SetChargingStatus(ChargingStatusEnum.Charging, "Resuming charging", false, null, null);
                success = SetMaxCurrent(maxCurrent);
                if (!success)
                {
                    EventType eventCode = EventType.ChgSptModbusProtocolErr;
                    string eventMsg = "Modbus PresetSingleRegister failed.";
                    // A failed write marks the spot OutOfUse with a Modbus protocol event and
                    // shows the station error. It drops the session and accepts socket events
                    // again; the contactor is not touched on this path.
                    SetChargingStatus(ChargingStatusEnum.OutOfUse, "ResumeCharging: SetMaxCurrent couldn't write to IEC",
                        false, eventCode, eventMsg);
                    
                    LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_StationError);
                    MonitoringHelper.StoreEvent(eventCode, Socket.SocketCode, eventMsg, ChargingStatus);
                    this.UserSession = null;
                    _isIgnoringSocketEvents = false;
                    return;
                }

                // A single contactor attempt; TryTurningContactorOn returns whether all phases now
                // report feedback.
                bool feedbackIsPresent = TryTurningContactorOn(1, lockTheSocket, "ResumeCharging");
                if (feedbackIsPresent)
                {
                    _log.Debug("ResumeCharging: Feedback present");

                    SetChargingStatus(ChargingStatusEnum.Charging, "Resuming charging", false, null, null);

                    _chargingTimer.Change(ChargingTimerInterval, ChargingTimerInterval);
                    _meterReadingTimer.Change(MeterReadingInterval, MeterReadingInterval);

                    LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_ChargingStarted, Socket.SocketCode);
                }
                else
                {
                    // Without feedback, the presence of CarReady decides the outcome. With
                    // CarReady the contactor should have engaged, so charging is stopped with an
                    // error event. Without it the status stays Charging until the car becomes
                    // ready.
                    if (_modbusListener.CarReady)
                    {
                        _log.Error("ResumeCharging: Car ready present. Could not resume charging because I cannot turn contactor on");

                        StopCharging(EventType.ChgSptCurrentWasSwitchedOn, "Could not resume charging.");
                    }
                    else
                    {
                        _log.Debug("ResumeCharging: No car ready");

                        SetChargingStatus(ChargingStatusEnum.Charging, "Waiting to resume charging. Car Ready is not yet on.", false, null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Turns the contactor on up to times attempts and returns whether feedback is now on all
        /// phases. Example with 3: up to three TurnOn calls 500 ms apart, ending early once
        /// feedback is full or the cable leaves the car. With 1 there is no sleep.
        /// </summary>
        public bool TryTurningContactorOn(int times, SocketLocking lockTheSocket, string reason)
        {
            for (int i = 0; i < times; i++)
            {
                // If feedback is already on all phases, the contactor is not switched again; the
                // method returns true.
                if (this._socketControllerStates.FeedbackState == FeedbackStateEnum.AllPhases)
                {
                    _log.Warn("Skipping TryTurningContactorOn ({0}) because we already have feedback on all phases", reason);
                    break;
                }
                this.Contactor.TurnOn(lockTheSocket, reason + ". Try " + (i + 1));
                if (this._socketControllerStates.FeedbackState == FeedbackStateEnum.AllPhases)
                {
                    break;
                }
                // The pause happens only between attempts, and only while the cable is still in
                // the car.
                if (i + 1 < times)
                {
                    if (!this.Socket.IsCablePluggedInCar)
                    {
                        break;
                    }
                    Thread.Sleep(500);
                }
            }
            return this._socketControllerStates.FeedbackState == FeedbackStateEnum.AllPhases;
        }

        /// <summary>
        /// Ends initial charging or pauses a charging under the start/stop lock. It is allowed only
        /// from InitialCharging or Charging; in other states it only logs an error.
        /// </summary>
        public void PauseCharging(bool isInitialCharging)
        {
            string message = "";

            lock (_startStopChargingLock)
            {
                if (!IsCharging())
                    Utils.Error(_log, "PauseCharging was called, but there is no charging.");
                else
                {
                    try
                    {
                        if (isInitialCharging)
                            message = "Ending initial charging...";
                        else
                            message = "Pausing charging...";

                        Utils.Info(_log, message);

                        bool success = false;

                        // With authentication required the plug stays locked during the pause, so
                        // the cable cannot be taken.
                        SocketLocking lockTheSocket = _requiresAuthentication ? SocketLocking.Lock : SocketLocking.Unlock;
                        // A refused turn-off is retried once after 3 s. If both attempts fail, the
                        // session is stopped with a "not switched off" event; StopCharging takes
                        // the same lock again on this thread.
                        if (Contactor.TurnOff(lockTheSocket, message))
                            success = true;
                        else
                        { //do it once more if failed
                            Thread.Sleep(3000);
                            if (Contactor.TurnOff(lockTheSocket, message))
                                success = true;
                            else
                            {
                                //give up...
                                if (isInitialCharging)
                                    message = "Could not turn contactor off after initial charging was done.";
                                else
                                    message = "Could not turn contactor off when it was time to pause charging.";

                                Utils.Error(_log, message);
                                this.StopCharging(EventType.ChgSptCurrentWasNotSwitchedOff, "");
                            }
                        }

                        // Only after a successful turn-off are the initial and charging timers
                        // stopped and the status set to Paused. The meter timer keeps running, and
                        // MeterReadingTimer_Tick reads power while paused.
                        if (success)
                        {
                            _initializeChargingTimer.Change(-1, -1);
                            _chargingTimer.Change(-1, -1);

                            if (isInitialCharging)
                                message = "Stopped initial charging";
                            else
                                message = "Paused charging";

                            SetChargingStatus(ChargingStatusEnum.PausedCharging, message, false, null, null);
                        }

                        // Runs in both outcomes. A zero current writes no register; it only sets
                        // the listener's current to 0 and the session's LastSetCurrent to 0.
                        SetMaxCurrent(0);

                        if (isInitialCharging)
                            message = "Initial charging stopped.";
                        else
                            message = "Charging paused.";

                        Utils.Info(_log, message);
                    }
                    catch (Exception e)
                    {
                        // Any exception marks the spot OutOfUse with a Modbus logic event and
                        // stores that event.
                        EventType eventCode = EventType.ChgSptModbusLogicErr;
                        string eventMsg = "Exception while pausing charging";

                        SetChargingStatus(ChargingStatusEnum.OutOfUse, "Exception in PauseCharging",
                            false, eventCode, eventMsg);
                        _log.ErrorException("", e);
                        MonitoringHelper.StoreEvent(eventCode, Socket.SocketCode, eventMsg, ChargingStatus);
                    }
                }
            }
        }

        #region Socket related events
        /// <summary>
        /// Unplugging at the station returns to NotCharging only from CablePluggedInCar or
        /// EndedCharging; other statuses are left to the charging paths.
        /// </summary>
        private void Socket_CablePluggedOutOfStation(object sender, Zenvibex.ObraNia.HomeChargingStation.Operations.Socket.SocketEventArgs e)
        {
            _log.Info("CablePluggedOutOfStation IsReplay=" + e.IsReplay);

            if (ChargingStatus == ChargingStatusEnum.CablePluggedInCar ||
                ChargingStatus == ChargingStatusEnum.EndedCharging)
                SetChargingStatus(ChargingStatusEnum.NotCharging, "CablePluggedOutOfStation", false, null, null);
        }

        /// <summary>
        /// Plugging in at the station moves only NotCharging to CablePluggedInCar.
        /// </summary>
        private void Socket_CablePluggedInStation(object sender, Zenvibex.ObraNia.HomeChargingStation.Operations.Socket.SocketEventArgs e)
        {
            _log.Info("CablePluggedInStation IsReplay=" + e.IsReplay);

            if (ChargingStatus == ChargingStatusEnum.NotCharging)
                SetChargingStatus(ChargingStatusEnum.CablePluggedInCar, null, false, null, null);
        }
        #endregion

        #region ModbusListener - TouchUi

        /// <summary>
        /// After a touch UI error, the light UI is re-initialized with the current lock and
        /// standby-LED flags.
        /// </summary>
        private void ModbusListener_TouchUIError(object sender, EventArgs e)
        {
            if (_lui != null)
                _lui.ReInitialize(_isTouchUiLocked, _isLedOffEnabled);
        }

        #endregion

        #region ModbusListener - IEC

        /// <summary>
        /// Raised when the socket controller could not be read for too long. Active sessions are
        /// stopped with an "unable to read controller" event. Idle spots become OutOfUse with the
        /// same event. Spots already in a failure status are left alone.
        /// </summary>
        private void ModbusListener_IECError(object sender, EventArgs e)
        {
            try
            {
                ChargingStatusEnum status = ChargingStatus;
                EventType eventType = EventType.ChgSptUnableToReadCtrl;
                // Paused and waiting sessions count as active here, so they are stopped as well.
                if (this.IsCharging() ||
                    status == ChargingStatusEnum.PausedCharging || status == ChargingStatusEnum.WaitingToResumeCharging)
                {
                    // OutOfUse is set before StopCharging, and StopCharging then sets it again
                    // with the event and stores the event.
                    this.SetChargingStatus(ChargingStatusEnum.OutOfUse, "Couldn't read socket controller (IEC) for too long",
                        false, eventType, "");
                    this.StopCharging(eventType, "");
                }
                else if (status != ChargingStatusEnum.CriticalError && status != ChargingStatusEnum.NotWorking &&
                    status != ChargingStatusEnum.OutOfOperation)
                {
                    this.SetChargingStatus(ChargingStatusEnum.OutOfUse, "Couldn't read socket controller (IEC) for too long", false,
                        eventType, "");
                    MonitoringHelper.StoreEvent(eventType, this.Socket.SocketCode, "", this.ChargingStatus);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// Acts only when CarReady was on before the IEC reset and is off now. If the working-order
        /// flags are back, it restarts preparation or resumes charging according to the status;
        /// otherwise it moves to NotCharging. Example: FlagsBeforeReset 7 and FlagsAfterReset 3
        /// takes the status switch, while FlagsAfterReset 1 sets NotCharging.
        /// </summary>
        private void ModbusListener_IECReconnect(object sender, ModbusListener.IecReconnectEventArgs e)
        {
            try
            {
                // Bit 4 is read into the CarReady values, and both low bits (mask 3) must be set
                // for workingOrderNow.
                bool carReadyBefore = (e.FlagsBeforeReset & 4) == 4;
                bool carReadyNow = (e.FlagsAfterReset & 4) == 4;
                bool workingOrderNow = (e.FlagsAfterReset & 3) == 3;
                _log.Info("IEC Reconnected. wasCarReadyOnBefore={0}, isCarReadyOnNow={1}", carReadyBefore, carReadyNow);
                if (carReadyBefore && !carReadyNow)
                {
                    // The switch groups statuses by what can be restarted: idle statuses prepare
                    // again, active statuses resume, and failure statuses are left alone.
                    if (workingOrderNow)
                    {
                        switch (ChargingStatus)
                        {
                            case ChargingStatusEnum.NotCharging:
                            case ChargingStatusEnum.EndedCharging:
                            case ChargingStatusEnum.OutOfUse:
                            case ChargingStatusEnum.CablePluggedInCar:
                                _log.Info("IEC reconnected. CarReady was on before we lost connection, Charging Status = {0} trying to get CarReady again by invoking PrepareForCharging_Jalberex...", ChargingStatus);
                                // Goes through the delegate to the current workflow's
                                // PrepareForCharging, with IECReconnect as the reason.
                                this.PrepareForCharging.Invoke("IECReconnect");
                                break;
                            case ChargingStatusEnum.Charging:
                            case ChargingStatusEnum.WaitingToResumeCharging:
                            case ChargingStatusEnum.PausedCharging:
                            case ChargingStatusEnum.InitialCharging:
                                _log.Info("IEC reconnected. CarReady was on before we lost connection, Charging Status = {0} trying to get CarReady again by invoking ResumeCharging...", ChargingStatus);
                                // Resumes with a freshly computed limit from all plans and
                                // constraints, not with the last current that was set.
                                this.ResumeCharging(GetMaximumAllowedCurrent().MaxCurrent);
                                break;
                            case ChargingStatusEnum.NotWorking:
                            case ChargingStatusEnum.OutOfOperation:
                            case ChargingStatusEnum.CriticalError:
                                _log.Info("IEC reconnected. CarReady was on before we lost connection, but now Charging Status = {0} so we can't resume charging.", ChargingStatus);
                                break;
                            default:
                                _log.Error("ModbusListener_IECReconnect Unknown ChargingStatus: " + ChargingStatus);
                                break;
                        }
                    }
                    else
                    {
                        // Without the working-order flags the session is not resumed; only the
                        // status is reset.
                        this.SetChargingStatus(ChargingStatusEnum.NotCharging, "IEC reconnected after a long communication pause or slave reset. Cable is not plugged in car so we won't try to resume charging.", false, null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }
        #endregion

        #region PinValueChanged Events
        /// <summary>
        /// Protection on Pin changed event
        /// </summary>
        /// <param name="objNewValue"></param>
        public void SetProtectionPinValueChanged(object objNewValue)
        {
            // Only PinValue arguments are handled, and only Low reacts. The work is queued to the
            // thread pool so the pin callback returns at once.
            if (objNewValue.GetType() == typeof(PinValue))
            {
                PinValue newValue = (PinValue)objNewValue;
                if (newValue == PinValue.Low) 
                {
                    WaitCallback callback = new WaitCallback(ProtectionWasActive);
                    ThreadPool.QueueUserWorkItem(callback);
                }
            }
        }
        #endregion

        /// <summary>
        /// Handles the touch UI mode register: 1 means low priority and 2 means high priority; any
        /// other value is logged and ignored. An accepted change updates the station mode, saves it
        /// and applies it to an active session.
        /// </summary>
        public void TouchUIChanged(object objNewValue)
        {
            try
            {
                if (objNewValue == null)
                {
                    _log.Error("ChargingSpot.TouchUI was called with value null!");
                    return;
                }

                // Unboxing: the value must be a boxed short. Another type throws
                // InvalidCastException, which the catch below logs.
                short newValue = (short)objNewValue;
                bool isValueInvalid = false;
                ChargingModeEnum chargingMode;
                if (newValue == 1)
                    chargingMode = ChargingModeEnum.LowPriority;
                else if (newValue == 2)
                    chargingMode = ChargingModeEnum.HighPriority;
                else
                {
                    isValueInvalid = true;
                    Utils.Error(_log, "Unknown TouchUI value: " + newValue);
                    // The default is assigned only so that chargingMode is definitely assigned;
                    // isValueInvalid keeps it from being applied.
                    chargingMode = ChargingModeEnum.HighPriority;//default mode
                }

                if (!isValueInvalid)
                {
                    lock (this._lockActualChargingChange)
                    {
                        Utils.Debug(_log, "TouchUIChanged: _isTouchUiLocked, _isServerRequestedChangeMode {0}, {1}", _isTouchUiLocked, _isServerRequestedChangeMode);
                        // While locked, a panel change is refused unless the server requested the
                        // change. Re-selecting the session's current mode is silent; any other
                        // choice, including any choice with no session, beeps twice.
                        if (_isTouchUiLocked && !_isServerRequestedChangeMode)
                        {
                            if (UserSession != null && chargingMode == UserSession.ChargingMode)
                                return;
                            else
                            {
                                SoundHelper.ShortBeep(2);
                                return;
                            }
                        }

                        // The server flag lets exactly one change through and is consumed here.
                        _isServerRequestedChangeMode = false;

                        // The station-wide mode is set and reported only when a light UI exists.
                        // SetAndSavePowerManagementType below runs in every case.
                        if (_lui != null)
                        {
                            StationState.Current.ChargingMode = chargingMode;

                            if (Station.Instance != null)
                                Station.Instance.SendReport("InformingServer of newChargingMode");
                        }

                        Utils.Info(_log, "New charging mode: " + chargingMode);

                        StationState.Current.SetAndSavePowerManagementType(chargingMode, _log);

                        if (UserSession != null)
                            UserSession.ChargingMode = chargingMode;

                        // Only an active session that continues an existing charging has its
                        // current adjusted now; otherwise the new mode is used on the next
                        // calculation.
                        if (UserSession != null && IsChargingSessionActive() &&
                            UserSession.ContinueExistingCharging)
                        {
                            if (StationState.Current.ChargingMode == ChargingModeEnum.HighPriority)
                            {
                                //must send new max current to continue charging
                                MaximumCurrentSettings maxCurrentSettings = GetMaximumAllowedCurrent();

                                // Without any feedback the contactor is off, so ResumeCharging is
                                // used, which also handles CarReady and turns the contactor on.
                                // With partial or full feedback only the new current is written.
                                if (this._socketControllerStates.FeedbackState == FeedbackStateEnum.NoFeedback)
                                { //we can either pause or resume charging
                                    ResumeCharging(maxCurrentSettings.MaxCurrent);
                                }
                                else
                                { //must send maxCurrent, but we won't pause because there is feedback on at least one phase
                                    bool success = SetMaxCurrent(maxCurrentSettings.MaxCurrent);

                                    if (!success)
                                    {
                                        _log.Error("TouchUIChanged: SetMaxCurrent couldn't write to IEC");
                                        this.StopCharging(EventType.ChgSptModbusProtocolErr, "Couldn't write to IEC controller");
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                // In low-priority mode the schedule tick computes the current and
                                // decides whether to pause or resume.
                                ChargingScheduleTimer_Tick("TouchUIChanged");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // objNewValue cannot be null here, because null returns at the top.
                _log.ErrorException("Could not process value " + objNewValue.ToString(), e);
            }
        }

        /// <summary>
        /// ProtectionWasActive
        /// </summary>
        /// <param name="stateInfo"></param>
        private void ProtectionWasActive(object stateInfo)
        {
            // Runs on a thread pool thread after the protection pin went low. The protection stays
            // WasActive, active sessions are stopped with the protection event, and the spot ends
            // NotWorking.
            ProtectionStatus = ProtectionStatusEnum.WasActive;
            EventType eventCode = EventType.ChgSptProtectionWasActive;

            // Stopping with an event leaves the status OutOfUse or NotCharging, so the
            // EndedCharging branch below runs only if charging had already ended before the
            // protection fired.
            if (IsChargingSessionActive())
            {
                StopCharging(eventCode, "");
            }

            // An already ended session gets its final amount on the LCD and the protection event
            // stored before its session is dropped.
            if (ChargingStatus == ChargingStatusEnum.EndedCharging)
            {
                LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_ChargedAmount, GetChargedAmount());
                this.UserSession = null; // clear user session
                MonitoringHelper.StoreEvent(eventCode, Socket.SocketCode, "", ChargingStatus);
            }

            // NotWorking with the protection event is set in every case. The light UI is then
            // forced to NotWorking once more.
            SetChargingStatus(ChargingStatusEnum.NotWorking, "Protection was active",
                false, eventCode, "");
            if (_lui != null)
                _lui.SetState(LightUIStateEnum.NotWorking, _isTouchUiLocked, _isLedOffEnabled);

            // Listeners are told after the status change; the session is cleared last in every
            // path.
            OnProtectionActivated();
            this.UserSession = null; // clear user session
        }

        /// <summary>
        /// Called when the cable leaves the car, under the start/stop lock. Idle, ended or
        /// out-of-use spots return to NotCharging and drop the session. Active sessions end
        /// normally through StopCharging. All other statuses are only logged.
        /// </summary>
        public void CableUnpluggedFromCar()
        {
            _log.Debug("ChargingSpot: Cable unplugged!");

            lock (_startStopChargingLock)
            {
                // OutOfUse is cleared here too, so unplugging the cable brings a spot out of
                // OutOfUse back to NotCharging.
                if (ChargingStatus == ChargingStatusEnum.EndedCharging ||
                    ChargingStatus == ChargingStatusEnum.NotCharging ||
                    ChargingStatus == ChargingStatusEnum.OutOfUse)
                {
                    SetChargingStatus(ChargingStatusEnum.NotCharging, "Cable unplugged and ChargingStatus was " + ChargingStatus.ToString(), false, null, null);
                    this.UserSession = null;
                    LcdHelper.TurnOnHalfScreenDisplay();
                }
                else if (IsChargingSessionActive())
                {
                    // EndedCharging is set first, so StopCharging sees an ended charging and does
                    // not log the unexpected-status warning.
                    SetChargingStatus(ChargingStatusEnum.EndedCharging,
                        "Cable unplugged and ChargingStatus was " + ChargingStatus.ToString(),
                        false, null, null);

                    if (this.ChargingStatus == ChargingStatusEnum.WaitingToResumeCharging)
                        LcdHelper.WriteFullScreen(this.UserSession.Language.FullLcd_ChargedAmount,
                            GetChargedAmount());

                    // A null event means a normal stop: the amount is shown and the final status
                    // follows the cable state.
                    StopCharging(null, null);
                    LcdHelper.TurnOnHalfScreenDisplay();
                }
                else
                {
                    _log.Debug("Cable unplugged while ChargingStatus was {0}. No ChargingSpot action taken.",
                        ChargingStatus.ToString());
                }
            }
        }

        /// <summary>
        /// Stops any active session with the given event, then sets CriticalError (keeping the
        /// event) or OutOfOperation (without an event). It switches the contactor off unlocked
        /// again and stops the load-profile timer.
        /// </summary>
        public void TakeOutOfOperation(bool withCriticalError, EventType? eventType, string eventMessage)
        {
            lock (_startStopChargingLock)
            {
                if (IsChargingSessionActive())
                {
                    StopCharging(eventType, eventMessage);
                }

                string message;
                if (withCriticalError)
                {
                    message = "TakeOutOfOperation was called withCriticalError=True";
                    SetChargingStatus(ChargingStatusEnum.CriticalError, message, false, eventType, eventMessage);
                }
                else
                {
                    message = "TakeOutOfOperation was called.";
                    SetChargingStatus(ChargingStatusEnum.OutOfOperation, message, false, null, null);
                }
                // The contactor is switched off again even after StopCharging has done so; the
                // result is not checked.
                Contactor.TurnOff(SocketLocking.Unlock, message);

                this._loadProfile.StopTimer();
            }
        }

        public void PutInOperation()
        {
            lock (_startStopChargingLock)
            {
                // Only OutOfOperation is reversed. A spot taken out with a critical error stays in
                // CriticalError.
                if (ChargingStatus != ChargingStatusEnum.OutOfOperation)
                    return;
                // The new status depends on where the cable is now; the load-profile timer
                // restarts.
                SetChargingStatus(Socket.IsCablePluggedInCar ? ChargingStatusEnum.CablePluggedInCar : ChargingStatusEnum.NotCharging,
                    "PutInOperation was called.");
                this._loadProfile.StartTimer();
            }
        }

        /// <summary>
        /// Halts everything on power loss: sets the emergency abort, ignores socket events without
        /// queuing them, and stops the charging, meter, initial-charging and touch-lock timers. It
        /// unlocks the touch UI and disposes the Contactor. The schedule and light UI timers keep
        /// their state.
        /// </summary>
        public void PowerLoss()
        {
            _log.Info("Charging spot {0} Power Loss procedure started", this.Socket.SocketCode);
            // Once set, _emergencyAbort stays true for the life of this object; nothing in this
            // class clears it.
            SetEmergencyAbort();
            _isWaitingForCarReady = false;
            _isIgnoringSocketEvents = true;
            ShouldQueueSocketEvents = false;
            _chargingTimer.Change(-1, -1);
            _meterReadingTimer.Change(-1, -1);
            _initializeChargingTimer.Change(-1, -1);

            if (_touchLockTimer != null)
                _touchLockTimer.Change(-1, -1);
            _isTouchUiLocked = false;

            // The contactor is disposed here and not in Dispose(bool).
            Contactor.Dispose();
            _log.Info("Charging spot {0} Power Loss procedure complete", this.Socket.SocketCode);
        }

        /// <summary>
        /// Raises the abort flag here and in the workflow. The contactor-off handler, meter reads
        /// and car-ready signalling check it and stop early.
        /// </summary>
        private void SetEmergencyAbort()
        {
            _emergencyAbort = true;

            if (_chargingWorkflow != null)
                _chargingWorkflow.SetEmergencyAbort();
        }

        #region Contactor events
        /// <summary>
        /// Decides whether losing contactor feedback ends the session. If the last output says the
        /// contactor should be on and CarReady is set, the handler polls once a second. Any failure
        /// is logged and not rethrown.
        /// </summary>
        private void Contactor_ContactorOff(object sender, Contactor.ContactorOffEventArgs e)
        {
            _log.Debug("Contactor_ContactorOff");

            // Under emergency abort, feedback loss is expected, so nothing is done, not even a
            // light UI refresh.
            if (_emergencyAbort)
            {
                //Do nothing, because the whole operation was not available from the start,
                //because of IO problems
                return;
            }

            try
            {
                LcdHelper.ReinitializeLcdDisplay();

                // Contactor off and no CarReady while charging means the car stopped drawing
                // current, so the pending contactor check is disabled.
                if (!_modbusListener.CarReady)
                {
                    if (_chargingStatus == ChargingStatusEnum.Charging)
                    {
                        _isCheckContactorEnabled = false;
                        _contactorCheckCausedByCarReady = false;
                        _checkContactorTimer.Change(-1, -1);
                        _log.Info("Turned off _checkContactorTimer - both Contactor and CarReady are false");
                    }
                }
                // The flag test on the last written output tells whether the station itself asked
                // for the contactor to be on.
                bool shouldContactorBeOn = (e.LastContactorOutput & Contactor.ContactorOutputFlags.ContactorOn) == Contactor.ContactorOutputFlags.ContactorOn;
                if (shouldContactorBeOn && _modbusListener.CarReady)
                {
                    _log.Info("#{0}: No feedback on any phase, but according to LastContactorOutput ({1}) contactor should be on. CarReady: {2} Will re-check in a second...", 
                        this.Socket.SocketCode, (int)e.LastContactorOutput, _modbusListener.CarReady);
                    // The loop ends in one of three ways. feedbackOk true means feedback stayed
                    // missing long enough, and the session is stopped. feedbackResolved false
                    // means the last feedback check failed, and the session is stopped with a read
                    // error. Both at their defaults mean nothing more is done.
                    bool feedbackResolved = true;
                    bool feedbackOk = true;
                    int loopCounter = 0;
                    bool ioAllReadingsOk = true;
                    bool ioLastReadingSuccessful = true;//IO readings should be successful at least once
                    FeedbackStateEnum feedbackState;
                    while (true)
                    {
                        // Each pass waits one second, and the abort flag is checked after every
                        // wait.
                        Thread.Sleep(1000);
                        if (_emergencyAbort)
                            return;
                        loopCounter++;
                        // If I/O power came back less than 3 s ago, the missing feedback is put
                        // down to the power return: the loop leaves without stopping charging.
                        if (_modbusListener.GetIoRegainedPowerMs() < 3000)
                        {
                            _log.Info("#{0} Contactor_ContactorOff: exiting loop due to GetIoRegainedPowerMs() < 3000", this.Socket.SocketCode);
                            feedbackResolved = true;
                            feedbackOk = false;
                            break;
                        }
                        // More than 4 bad I/O readings abandons the handler without stopping and
                        // without a light UI refresh. 1 to 4 bad readings skip this pass and mark
                        // the readings as unreliable.
                        int badIoReadingsCount = _modbusListener.GetIoBadReadingsCount();
                        if (badIoReadingsCount > 4)
                        {
                            _log.Warn("#{0} Contactor_ContactorOff: exiting method due to Bad IO readings count = {1}", this.Socket.SocketCode, badIoReadingsCount);
                            return;
                        }
                        else if (badIoReadingsCount > 0)
                        {
                            _log.Debug("#{0} Contactor_ContactorOff: skipping loop due to Bad IO readings count = {1}", this.Socket.SocketCode, badIoReadingsCount);
                            ioAllReadingsOk = false;
                            ioLastReadingSuccessful = false;
                        }
                        else
                        {
                            // After a bad pass, the next good pass marks the latest reading as
                            // successful again.
                            if (!ioAllReadingsOk)
                                ioLastReadingSuccessful = true;
                            // No exit is taken before the fourth pass. With good readings and
                            // feedback still missing, the fourth pass (about 4 s) breaks with
                            // feedbackOk still true and the session is stopped. Example: passes 1
                            // to 3 re-check, and pass 4 exits.
                            if (loopCounter > 3) //to ensure a safe minimum
                            {
                                if (ioAllReadingsOk)
                                {
                                    _log.Debug("#{0} Contactor_ContactorOff: loop exit condition met. Counter = {1} ioAllReadingsOK = {2} ",
                                        this.Socket.SocketCode, loopCounter, ioAllReadingsOk);
                                    break;
                                }
                                else if (ioLastReadingSuccessful)
                                {
                                    _log.Info("#{0} Contactor_ContactorOff: loop exit condition met. Counter = {1} ioLastReadingSuccessful = {2} ",
                                        this.Socket.SocketCode, loopCounter, ioLastReadingSuccessful);
                                    break;
                                }
                            }
                            // The contactor output and CarReady are read again. If the station no
                            // longer wants the contactor on or the car dropped CarReady, the loss
                            // is accepted without a stop.
                            shouldContactorBeOn = (this.Contactor.LastContactorOutput & Contactor.ContactorOutputFlags.ContactorOn) == Contactor.ContactorOutputFlags.ContactorOn;
                            if (shouldContactorBeOn && _modbusListener.CarReady)
                            {
                                // Feedback back on all phases ends the check; feedbackOk false
                                // means no stop.
                                if (_socketControllerStates.FeedbackState == FeedbackStateEnum.AllPhases)
                                {
                                    _log.Info("#{0} Exited contactor re-checking. Feedback on all phases (or one phase in case of single phase chargers)",
                                        this.Socket.SocketCode);
                                    feedbackOk = false;
                                    break;
                                }
                                // An unresolved check sets feedbackResolved to false. It stays
                                // false if the loop exits before a later check resolves it, and
                                // then leads to the read-error stop below.
                                feedbackResolved = this.Contactor.CheckFeedbackState("Contactor_ContactorOff", out feedbackState);
                                if (feedbackResolved && feedbackState == FeedbackStateEnum.AllPhases)
                                {
                                    _log.Info("#{0} Exited contactor re-checking. Feedback on all phases (or one phase in case of single phase chargers)",
                                        this.Socket.SocketCode);
                                    feedbackOk = false;
                                    break;
                                }
                            }
                            else
                            {
                                _log.Info("#{0} Exited contactor re-checking.", this.Socket.SocketCode);
                                feedbackOk = false;
                                break;
                            }
                        }

                    }
                    // An unresolved check stops with an "unable to read controller" event. A
                    // confirmed loss first stores a "switched off" event and then stops normally.
                    if (!feedbackResolved)
                    {
                        StopCharging(EventType.ChgSptUnableToReadCtrl, "Could not check feedback after Contactor_ContactorOff. ChargingStatus was " + _chargingStatus);
                    }
                    else if (feedbackOk)
                    {
                        MonitoringHelper.StoreEvent(EventType.ChgSptCurrentSwitchedOffProtectionIsActive,
                            Socket.SocketCode, "No feedback on any phase during" + _chargingStatus, ChargingStatus);
                        StopCharging(null, null);
                    }

                }
                // The light UI is redrawn after every path through the handler except the early
                // returns.
                RefreshUI("from Contactor_ContactorOff");
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// The contactor turning on is expected in two cases: while waiting to resume with
        /// CarReady, or during Charging or InitialCharging. Any other case is treated as voltage
        /// where none should be, which means emergency abort, CriticalError, a stored event and the
        /// welding signal.
        /// </summary>
        private void Contactor_ContactorOn(object sender, EventArgs e)
        {
            _log.Debug("Contactor_ContactorOn");
            try
            {
                RefreshUI("from Contactor_ContactorOn");

                // While waiting to resume, the contactor may turn on only after the car is ready.
                if (ChargingStatus == ChargingStatusEnum.WaitingToResumeCharging)
                {
                    if (_modbusListener.CarReady)
                        return;

                    _log.Error("CarReady was false during WaitingForCarReady, but contactor has turned on");
                }
                else
                {
                    // During charging without CarReady a one-shot 3 s contactor check is armed. If
                    // CarReady is still off when it fires and feedback remains, that check reports
                    // the contactor.
                    if (ChargingStatus == ChargingStatusEnum.Charging || ChargingStatus == ChargingStatusEnum.InitialCharging)
                    {
                        if (_modbusListener.CarReady)
                        {
                            _isCheckContactorEnabled = false;
                            _checkContactorTimer.Change(-1, -1);
                        }
                        else
                        {
                            _checkContactorTimer.Change(3000, -1);
                            _isCheckContactorEnabled = true;
                            _contactorCheckCausedByCarReady = false;
                        }
                        return;
                    }

                    _log.Error("ChargingStatus was " + ChargingStatus + ", but contactor has turned on");
                }

                // The abort flag is raised before the status change, so contactor-off handling and
                // workflow steps stop early.
                SetEmergencyAbort();

                EventType eventCode = EventType.ChgSptContactorIsOn;
                string eventMessage = "Contactor ON event was caught when it shouldn't be. Station needs to be unplugged from power supply.";

                SetChargingStatus(ChargingStatusEnum.CriticalError, eventMessage,
                    false, eventCode, eventMessage);
                MonitoringHelper.StoreEvent(eventCode, this.Socket.SocketCode,
                    eventMessage, ChargingStatus);
                // The welding signal goes to the listener after the event has been stored.
                _modbusListener.SendContactorWeldingSignal();
            }
            catch(Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// Losing a phase always stores a "switched off" event. Any active session, including
        /// paused and waiting ones, is then stopped normally.
        /// </summary>
        private void Contactor_ContactorLostAPhase(object sender, EventArgs e)
        {
            _log.Debug("Contactor_ContactorLostAPhase");
            try
            {
                // Without CarReady during charging, the pending contactor check is cancelled
                // because the phase loss explains the change.
                if (!_modbusListener.CarReady)
                {
                    if (_chargingStatus == ChargingStatusEnum.Charging)
                    {
                        _isCheckContactorEnabled = false;
                        _contactorCheckCausedByCarReady = false;
                        _checkContactorTimer.Change(-1, -1);
                        _log.Info("Turned off _checkContactorTimer - CarReady is false and we lost one phase");
                    }
                }
                MonitoringHelper.StoreEvent(EventType.ChgSptCurrentSwitchedOffProtectionIsActive,
                    this.Socket.SocketCode, "Phase was lost during " + _chargingStatus, ChargingStatus);

                if (_chargingStatus == ChargingStatusEnum.Charging ||
                        _chargingStatus == ChargingStatusEnum.PausedCharging ||
                        _chargingStatus == ChargingStatusEnum.WaitingToResumeCharging ||
                        _chargingStatus == ChargingStatusEnum.InitialCharging)
                {
                    _log.Warn("Stopping charging from Contactor_ContactorLostAPhase");
                    StopCharging(null, null);
                }
                RefreshUI("from Contactor_ContactorLostAPhase");
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        /// <summary>
        /// Same rules as Contactor_ContactorOn, except that during Charging or InitialCharging it
        /// returns without arming the contactor check.
        /// </summary>
        private void Contactor_ContactorGainedAPhase(object sender, EventArgs e)
        {
            _log.Debug("Contactor_ContactorGainedAPhase");
            try
            {
                RefreshUI("from Contactor_ContactorGainedAPhase");
                // While waiting to resume, a gained phase is allowed only after CarReady.
                if (ChargingStatus == ChargingStatusEnum.WaitingToResumeCharging)
                {
                    if (_modbusListener.CarReady)
                        return;

                    _log.Error("CarReady was false during WaitingForCarReady, but some phases on contactor have voltage");
                }
                else
                {
                    if (ChargingStatus == ChargingStatusEnum.Charging || ChargingStatus == ChargingStatusEnum.InitialCharging)
                    {
                        return;
                    }

                    _log.Error("ChargingStatus was " + ChargingStatus + ", but some phases on contactor have voltage");
                }

                // An unexpected phase leads to the same emergency handling as an unexpected
                // contactor-on.
                SetEmergencyAbort();

                EventType eventCode = EventType.ChgSptContactorIsOn;
                string eventMessage = "ContactorGainedAPhase event was caught when it shouldn't be (some phases on contactor have voltage). Station needs to be unplugged from power supply.";

                SetChargingStatus(ChargingStatusEnum.CriticalError, eventMessage,
                    false, eventCode, eventMessage);
                MonitoringHelper.StoreEvent(eventCode, this.Socket.SocketCode,
                    eventMessage, ChargingStatus);
                _modbusListener.SendContactorWeldingSignal();
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }
        #endregion
        
        /// <summary>
        /// Ends the session and returns true on success. It returns false after an exception or
        /// when the contactor cannot be switched off; in that case the welding signal is sent. A
        /// null event type means a normal stop, and any event type marks the spot OutOfUse and
        /// stores the event.
        /// </summary>
        public bool StopCharging(EventType? errorEventType = null, string errorEventMessage = null)
        {
            // The session is captured first, because this method and others clear UserSession
            // while it is still needed for messages and amounts.
            UserSession localUserSession = this.UserSession;
            // The persisted session is removed before the lock, so a restart never resumes a
            // session that was being stopped.
            StationState.Current.RemoveCurrentChargingData(Socket.SocketCode, _log);
            bool result = true;
            bool contactorAlreadyTurnedOff = false;// remember if the contactor was already switched off

            // HasValue guards the formatting of the event name; NULL is logged for a normal stop.
            string eventTypeStr = errorEventType.HasValue ? errorEventType.ToString() : "NULL";
            Utils.Info(_log,"Socket " + Socket.SocketCode + ": stop charging. ErrorEventCode: " + eventTypeStr);

            lock (_startStopChargingLock)
            {
                try
                {
                    // Socket events are ignored and queued during the stop; the finally block
                    // re-enables them and replays the last queued one.
                    _isWaitingForCarReady = false;                    
                    _isIgnoringSocketEvents = true;
                    ShouldQueueSocketEvents = true;

                    // All session timers stop before any status change, so their ticks cannot act
                    // on a half-stopped session.
                    _chargingTimer.Change(-1, -1);
                    _meterReadingTimer.Change(-1, -1);
                    _initializeChargingTimer.Change(-1, -1);

                    if (_touchLockTimer != null)
                        _touchLockTimer.Change(-1, -1);
                    _isTouchUiLocked = false;

                    // This only warns; the stop proceeds from any status.
                    if (!IsChargingSessionActive() && ChargingStatus != ChargingStatusEnum.EndedCharging)
                    {
                        _log.Warn("StopCharging() was called, but ChargingStatus was " + ChargingStatus);
                    }

                    // The first status is set before the hardware steps. The final status is set
                    // again further down, once the cable state is known.
                    if (errorEventType == null)
                    {
                        SetChargingStatus(ChargingStatusEnum.EndedCharging, "Normal stop", false, null, null);
                        if (localUserSession.ContinueExistingCharging)
                        {
                            LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_ChargedAmount, GetChargedAmount());
                        }
                    }
                    else
                    {
                        // In the error path the event is stored and the LCD shows the error screen
                        // with the amount charged.
                        SetChargingStatus(ChargingStatusEnum.OutOfUse, "Due to error. Event code:" + errorEventType.Value,
                                false, errorEventType, errorEventMessage);
                        MonitoringHelper.StoreEvent(errorEventType.Value, Socket.SocketCode,
                            "", ChargingStatus);
                        
                        LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_ChargingEndedDueToError, GetChargedAmount());
                    }

                    // The listener's allowed current goes to 0 before the contactor is switched
                    // off.
                    _modbusListener.SetMaximumAllowedCurrent(Socket.SocketCode, 0);
                    PowerDataCollector.Instance.ClearGraphData();
                    EventType? contactorOffEvent = null;


                    // The contactor is switched off and unlocked; a false result is treated as not
                    // switched off.
                    contactorAlreadyTurnedOff = Contactor.TurnOff(SocketLocking.Unlock, "StopCharging began");

                    if (!contactorAlreadyTurnedOff)
                    {
                        contactorOffEvent = EventType.ChgSptCurrentWasNotSwitchedOff;
                    }

                    // A failed meter read records its own event, which replaces the "not switched
                    // off" event when both happen.
                    float? meterValue = MeterReadingManager.ReadMeterValue(TaskPriority.High);
                    if (meterValue == null)
                    {
                        contactorOffEvent = EventType.ChgSptImpulseIsReceived;
                    }

                    if (contactorOffEvent != null)
                    {
                        MonitoringHelper.StoreEvent(contactorOffEvent.Value, Socket.SocketCode,
                            "", ChargingStatus);

                        // If the contactor is still on, the charging record is closed and the
                        // welding signal sent, and the method returns false. The finally block
                        // still tries once more to switch the contactor off.
                        if (!contactorAlreadyTurnedOff)
                        {
                            SendEndOfChargingMessage(localUserSession, "StopCharging event " + contactorOffEvent.Value);
                            _log.Error("Could not turn contactor off after end of charging.");
                            _modbusListener.SendContactorWeldingSignal();
                            return false;
                        }
                    }

                    // The end time is set here in UTC, so SendEndOfChargingMessage does not set
                    // its own.
                    if (localUserSession != null)
                        localUserSession.ChargingEndedUtc = TimeZoneRules.NowUTC();

                    SendEndOfChargingMessage(localUserSession, "StopCharging");

                    // A start/stop event is stored for every completed stop.
                    MonitoringHelper.StoreEvent(Common.BE.EventType.ChgSptStartStopCurrent, Socket.SocketCode,
                        "", ChargingStatus);

                    // The final status follows the cable. In the car it becomes EndedCharging or
                    // OutOfUse; out of the car it becomes NotCharging, and the session is dropped
                    // at once.
                    if (Socket.IsCablePluggedInCar)
                    {
                        _log.Debug("StopCharging: cable is plugged in car");

                        if (errorEventType == null)
                        {
                            LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_ChargedAmount,
                                GetChargedAmount());
                            SetChargingStatus(ChargingStatusEnum.EndedCharging, "Normal stop", false, null, null);
                        }
                        else
                        {
                            LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_ChargingEndedDueToError,
                                GetChargedAmount());
                            SetChargingStatus(ChargingStatusEnum.OutOfUse, "StopCharging was called due to event " + errorEventType.Value,
                                false, errorEventType, errorEventMessage);
                        }
                    }
                    else
                    {
                        // Clearing the session here keeps a restart from continuing a charging
                        // whose cable is gone.
                        _log.Debug("StopCharging: cable was plugged out of the car");
                        SetChargingStatus(ChargingStatusEnum.NotCharging, "Cable is not plugged in", false, null, null);

                        if (localUserSession.ContinueExistingCharging)
                        {
                            LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_ChargedAmount, GetChargedAmount());
                        }

                        //reset user who would otherwise continue the charging if the station was restarted
                        this.UserSession = null;
                    }
                }
                catch (Exception ex)
                {
                    // On an exception the record is still closed, and the contactor is switched
                    // off again unless feedback shows all phases.
                    result = false;
                    _log.ErrorException("", ex);

                    SendEndOfChargingMessage(localUserSession, "StopCharging exception");

                    // With feedback on all phases the contactor is not retried here; the finally
                    // block tries again.
                    if (_socketControllerStates.FeedbackState != FeedbackStateEnum.AllPhases)
                    {
                        contactorAlreadyTurnedOff = Contactor.TurnOff(SocketLocking.Unlock,
                            "Exception during StopCharging");

                        if (!contactorAlreadyTurnedOff)
                        {
                            _log.Error("First an exception occurred during StopCharging, then " +
                                        "could not turn contactor off.", false);

                            MonitoringHelper.StoreEvent(Common.BE.EventType.ChgSptCurrentWasNotSwitchedOff,
                                Socket.SocketCode, "", ChargingStatus);
                            _modbusListener.SendContactorWeldingSignal();

                            return false;
                        }
                    }
                    // After the contactor is off, the spot is reset to a fresh idle state; the
                    // finally block then drops the new session.
                    ResetChargingSpot("Exception during StopCharging");
                }
                finally
                {
                    try
                    {
                        // A third turn-off attempt covers paths where the contactor was not
                        // confirmed off. Failure stores a contactor-on event and sends the welding
                        // signal.
                        if (!contactorAlreadyTurnedOff)
                        {
                            bool turnedOff = Contactor.TurnOff(SocketLocking.Unlock, "StopCharging...finally clause");
                            if (!turnedOff)
                            {
                                MonitoringHelper.StoreEvent(EventType.ChgSptContactorIsOn,
                                    Socket.SocketCode, "Charging has ended, but contactor is still on", ChargingStatus);
                                _modbusListener.SendContactorWeldingSignal();
                            }
                        }
                    }
                    catch { }

                    // Socket events are handled normally again. The last queued socket event is
                    // replayed on a thread pool thread, against the station instance.
                    _isIgnoringSocketEvents = false;
                    ShouldQueueSocketEvents = false;
                    ThreadPool.QueueUserWorkItem(Zenvibex.ObraNia.HomeChargingStation.Operations.Station.Instance
                        .ReplayLastQueuedSocketEvent, Socket);

                    // In every outcome the report timer is triggered and the session and touch
                    // lock are cleared.
                    Station.Instance.TriggerReportingTimer("StopCharging");

                    //reset user, who is just ending his charging
                    this.UserSession = null;
                    _isTouchUiLocked = false;
                    
                    // Refreshes the cached data with the argument 10, as the end of the stop
                    // sequence.
                    CachedDb.Instance.RefreshDataAfter(10);
                    _log.Debug("Ended StopCharging()");
                }
            }
            return result;
        }

        /// <summary>
        /// Closes the charging record. A missing session or a ChargingId of 0 only stores a
        /// stop-charging error. With the monitoring center the record is closed over the configured
        /// protocol; without it a database task runs, with up to two attempts.
        /// </summary>
        public void SendEndOfChargingMessage(UserSession userSession, string caller)
        {
            _log.Debug("SendEndOfChargingMessage from " + caller);
            // Both error cases store a stop-charging error event and nothing else.
            if (userSession == null)
            {
                _log.Warn("Could not close charging record at end of charging. UserSession is null.");
                MonitoringHelper.StoreEvent(EventType.ChgSptStopChargingError, Socket.SocketCode,
                    "UserSession is null.", ChargingStatus);
            }
            else if (userSession.ChargingId == 0)
            {
                _log.Warn("Could not close charging record at end of charging. ChargingId = 0");
                MonitoringHelper.StoreEvent(EventType.ChgSptStopChargingError, Socket.SocketCode,
                    "ChargingId = 0", ChargingStatus);
            }
            else
            {
                // The end time is set once; a time already set by StopCharging is kept.
                if (userSession.ChargingEndedUtc == null)
                    userSession.ChargingEndedUtc = TimeZoneRules.NowUTC();

                // The monitoring messages carry the last non-null meter value and the end time
                // converted to local time.
                if (ChStatSettings.Current.CommunicateWithMonitoringCenter)
                {
                    DateTime chargingEnded;
                    if (userSession.ChargingEndedUtc == null)
                        chargingEnded = DateTime.Now;
                    else
                        chargingEnded = TimeZone.CurrentTimeZone.ToLocalTime(userSession.ChargingEndedUtc.Value);

                    // Each supported protocol has its own call; any other protocol throws
                    // ApplicationException to the caller.
                    switch(ChStatSettings.Current.MonitoringCommunicationProtocol)
                    {
                        case CentralSystemCommProtocolEnum.SPOCPv1_1: { 
                        MonitoringHelper.SendAfterFinishedCharging(
                            Socket.SocketCode, userSession.ChargingId,
                                userSession.IsTemporaryChargingId, MeterReadingManager.LastNonNullMeterValue, chargingEnded, null);
                        }
                        break;
                        case CentralSystemCommProtocolEnum.OCPP1_5: {
                        MonitoringHelper.OCPP1_5_StopTransaction(userSession.ChargingId,
                            userSession.IsTemporaryChargingId, userSession.CardSerial,
                            chargingEnded, MeterReadingManager.LastNonNullMeterValue);
                        }
                        break;
                        case CentralSystemCommProtocolEnum.OneWay1_0: {
                        MonitoringHelper.OneWay1_0_SendAfterFinishedCharging(
                            Socket.SocketCode, userSession.ChargingId,
                                userSession.IsTemporaryChargingId, MeterReadingManager.LastNonNullMeterValue, chargingEnded, null);
                        }
                        break;
                        default:
                        throw new ApplicationException("Cannot send end of charging message. Unsupported protocol: " + ChStatSettings.Current.MonitoringCommunicationProtocol);
                    }
                }
                else
                {
                    // At most two database attempts, each waiting for completion. A completed task
                    // stops the loop; otherwise the failure is logged, and the second failure is
                    // logged as final.
                    for (int i = 0; i < 2; i++)
                    {
                        using (DbTaskCloseChargingRecord dbTask = new DbTaskCloseChargingRecord(userSession.ChargingId,
                            userSession.ChargingEndedUtc.Value))
                        {
                            DatabaseQueue.Instance.ExecuteAsync(dbTask, DbTaskPriority.Critical);
                            dbTask.WaitForTaskToComplete();

                            if (dbTask.Completed)
                            {
                                _log.Debug("Closed charging record successfuly.");
                                break;
                            }
                            else
                            {
                                if (i == 1)
                                    _log.Error("Could not execute DbTaskCloseChargingRecord even on a second try");
                                else
                                    _log.Error("Could not execute DbTaskCloseChargingRecord. Retrying...");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns what is the charged amount so far in this.UserSession in a text ready to be used in LCD output
        /// </summary>
        /// <returns></returns>
        public string GetChargedAmount()
        {
            // Returns the energy charged so far as LCD text with one decimal place and the
            // language's decimal separator. A negative difference gives N/A. Any exception, such
            // as a missing session, gives "0".
            try
            {
                string retVal = "";
                NumberFormatInfo nfi = Utils.GetNumberFormatInfo(CurrentLanguage.DecimalSeparator);
                // Example: last meter value 1234.56 and start value 1220.0 give 14.56, formatted
                // as 14.6 (14,6 with a comma separator).
                float retFloat = MeterReadingManager.LastNonNullMeterValue - UserSession.StartMeterValue;
                if (retFloat < 0)
                {
                    Utils.Error(_log, "LastNonNullMeterValue: " + MeterReadingManager.LastNonNullMeterValue +
                        ", but StartMeterValue: " + UserSession.StartMeterValue);
                    retVal = "N/A";
                }
                else
                {
                    // The value is also stored as LastAmount, which GetChargedAmount2 falls back
                    // to.
                    retVal = string.Format(nfi, "{0:0.0}", retFloat);

                    UserSession.LastAmount = retFloat;
                }
                return retVal;
            }
            catch (Exception ex)
            {
                _log.ErrorException("GetChargedAmount", ex);
                return "0";
            }
        }

        /// <summary>
        /// Numeric form of the charged amount: 0 without a session, and the stored LastAmount when
        /// the meter difference is negative.
        /// </summary>
        public float GetChargedAmount2()
        {
            float retVal = 0;
            if (UserSession != null)
            {
                retVal = MeterReadingManager.LastNonNullMeterValue - UserSession.StartMeterValue;
                if (retVal < 0)
                {
                    _log.Error("GetChargedAmount2: MeterReadingManager.LastNonNullMeterValue - UserSession.StartMeterValue is < 0! MeterReadingManager.LastNonNullMeterValue = {0} UserSession.StartMeterValue = {1}",
                         MeterReadingManager.LastNonNullMeterValue, UserSession.StartMeterValue);
                    retVal = UserSession.LastAmount;
                }
                else
                {
                    _log.Debug("GetChargedAmount2: MeterReadingManager.LastNonNullMeterValue = {0} UserSession.StartMeterValue = {1} amount = {2}",
                        MeterReadingManager.LastNonNullMeterValue, UserSession.StartMeterValue, retVal);
                }
            }
            return retVal;
        }
        
        bool _isWaitingForCarReady = false;
        /// <summary>
        /// Cleared by StopCharging and PowerLoss. CarReadyFlagChanged resumes or starts charging
        /// only while it is true.
        /// </summary>
        public bool IsWaitingForCarReady
        {
            get { return _isWaitingForCarReady; }
            set { _isWaitingForCarReady = value; }
        }

        /// <summary>
        /// Returns the spot to an idle state after a failed stop. It installs a fresh
        /// default-language session, stops the charging and meter timers, and resets the counters
        /// and over-current stopwatches. It sets the status directly from the cable state, resets
        /// the workflow and updates the light signal.
        /// </summary>
        public void ResetChargingSpot(string logMessage)
        {
            Utils.Error(_log, "ResetChargingSpot: " + logMessage);

            // A new session, not null, is installed. StopCharging's finally block, the only caller
            // in this class, clears it again.
            this.UserSession = new UserSession(_defaultLanguage, _requiresAuthentication);

            _chargingTimer.Change(-1, -1);
            _meterReadingTimer.Change(-1, -1);

            _failedMeterReads = 0;
            _lastMeterValue = 0;
            _lastMeterValueWatch.Stop();
            _lastMeterValueWatch.Reset();

            _lastStatusForLcd = ChSpotAvailabilityEnum.Available;
            _isIgnoringSocketEvents = false;

            // The direct assignment skips SetChargingStatus. The light UI, the last event and
            // reporting do not follow this change; only the light signal below is updated.
            if (Socket.IsCablePluggedInCar)
                _chargingStatus = ChargingStatusEnum.CablePluggedInCar;
            else
                _chargingStatus = ChargingStatusEnum.NotCharging;

            _currentOver105PercentSince.Reset();
            _currentOver110PercentSince.Reset();
            _currentOver120PercentSince.Reset();

            _chargingWorkflow.ChargeSpotIsBeingReset();

            if (_lightSignal != null)
                _lightSignal.UpdateStatus(Socket.SocketCode, _chargingStatus);
        }

        /// <summary>
        /// Backing field for the resume flag; its setter also clears the touch lock when the flag
        /// is set to false.
        /// </summary>
        bool _hasChargingSessionToResume = false;
        /// <summary>
        /// Says whether this charging spot has unfinished charging session from before
        /// the restart of the charging station. This flag is set only once when the app
        /// is starting up and is meant to make the station resume previous charging after
        /// the restart.
        /// </summary>
        public bool HasChargingSessionToResume
        {
            get { return _hasChargingSessionToResume; }
            // Setting false also unlocks the touch UI, which resume detection had locked.
            set 
            {
                _hasChargingSessionToResume = value;
                if (!value)
                {
                    _isTouchUiLocked = false;
                }
            }
        }

        private IChargingWorkflow _chargingWorkflow = null;

        /// <summary>
        /// Calls the workflow current at the time of the call, so a workflow replaced by a
        /// configuration update is used at once.
        /// </summary>
        private void PrepareForCharging_Private(string reason)
        {
            _chargingWorkflow.PrepareForCharging(reason);
        }

        /// <summary>
        /// Reads the meter for a workflow step, with up to three attempts 3 s apart, and checks
        /// emergency abort before each one. If all fail, the spot becomes OutOfUse with a meter
        /// event and stopWorkflow is true. The session is kept on this path.
        /// </summary>
        public void ReadCurrentMeterValue(string workflowStage,
            out float? meterValue, out bool stopWorkflow)
        {
            _log.Debug("ReadCurrentMeterValue (from " + workflowStage + ") started");

            meterValue = null;
            EventType? eventCode = null;
            string eventMessage = "";

            // Worst case three failed reads and two 3 s waits; the loop's last wait is spent
            // before the null check below.
            for (int i = 0; i < 3; i++)
            {
                if (_emergencyAbort)
                {
                    _log.Warn("ReadCurrentMeterValue: " + workflowStage + " aborted.");
                    stopWorkflow = true;
                    return;
                }

                meterValue = MeterReadingManager.ReadMeterValue(TaskPriority.High);
                if (meterValue != null)
                {
                    break;
                }
                Thread.Sleep(3000);
            }

            if (meterValue == null)
            {
                eventCode = EventType.ChgSptImpulseIsReceived;
                eventMessage = "Stopping " + workflowStage + " due to failure to read meter";

                _log.Error(eventMessage);
                SetChargingStatus(ChargingStatusEnum.OutOfUse, eventMessage,
                    false, eventCode, eventMessage);
                MonitoringHelper.StoreEvent(eventCode.Value, Socket.SocketCode,
                    eventMessage, ChargingStatus);

                LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_StationError);

                // Socket events are accepted again so that plugging the cable out can still move
                // the status.
                _isIgnoringSocketEvents = false;

                stopWorkflow = true;
            }
            else
            {
                stopWorkflow = false;
            }

            _log.Info("ReadCurrentMeterValue (from " + workflowStage + ") will return " + meterValue);
        }

        /// <summary>
        /// Reads the cable's maximum current register, with up to three attempts 3 s apart. On
        /// failure the spot becomes OutOfUse, the session is cleared, stopWorkflow is true and 0 is
        /// returned. On success the first value of the register block is returned.
        /// </summary>
        public short ReadMaxCableCurrent(string callerMethod, out bool stopWorkflow)
        {
            byte[] data = null;
            bool success = false;
            for (int i = 0; i < 3; i++)
            {
                success = _modbus.ReadRegistersSlower(_modbusSlaveNr,
                    _maxCableCurrentRegister, 1, out data);
                if (success)
                {
                    break;
                }
                Thread.Sleep(3000);
            }
            if (!success)
            {
                Utils.Error(_log, "Stopping " + callerMethod + " due to failure to read maximum current");

                EventType eventCode = EventType.ChgSptModbusProtocolErr;
                string eventMsg = "Modbus ReadRegistersSlower failed.";
                SetChargingStatus(ChargingStatusEnum.OutOfUse, "Stopping " +
                    callerMethod + " due to failure to read maximum current",
                    false, eventCode, eventMsg);
                
                LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_StationError);

                MonitoringHelper.StoreEvent(eventCode, Socket.SocketCode, eventMsg, ChargingStatus);

                this.UserSession = null;
                _isIgnoringSocketEvents = false;

                stopWorkflow = true;
                return 0;
            }
            else
            {
                // Only one register was requested, so the first converted value is the cable
                // maximum.
                short[] maxCableCurrent = Modbus.BytesToShorts(data);

                stopWorkflow = false;
                return maxCableCurrent[0];
            }
        }

        /// <summary>
        /// Computes and writes the starting current for a new session; stopWorkflow tells the
        /// workflow whether to continue.
        /// </summary>
        public void CalcAndSetMaxCurrent(out bool stopWorkflow)
        {
            const string logMsg = "PrepareForCharging";

            MaximumCurrentSettings maxCurrentSettings = GetMaximumAllowedCurrent();

            // A plan limit below the minimum is raised to the minimum, so that initial charging
            // can still start. Example: a plan limit of 0 becomes the minimum charging current.
            if (maxCurrentSettings.MaxCurrent < Utils.GetMinChargingCurrent())
            {
                maxCurrentSettings.MaxCurrent = (ushort)Utils.GetMinChargingCurrent();
                _log.Info("MaxCurrent was less than minimum allowed (could be because charging is not allowed right now, but we need to at least do initial charging). Corrected to " + maxCurrentSettings.MaxCurrent);
            }

            // After the raise above, this branch can be reached only when the minimum charging
            // current is itself 0.
            if (maxCurrentSettings.MaxCurrent == 0)
            {
                _log.Error("MaxCurrent is 0 in " + logMsg + ". This is a bug. Current will not be sent and socket controller might not start charging.");
                MonitoringHelper.StoreEvent(EventType.ChgSptPowerReservationCancelled, Socket.SocketCode,
                    "MaxCurrent is 0 in " + logMsg + ". Current will not be sent and socket controller might not start charging.",
                        ChargingStatus);
            }
            // A failed write marks the spot OutOfUse with a Modbus protocol event, shows the
            // station error, drops the session and stops the workflow.
            bool success = SetMaxCurrent(maxCurrentSettings.MaxCurrent);

            if (!success)
            {
                EventType eventCode = EventType.ChgSptModbusProtocolErr;
                string eventMsg = "Modbus PresetSingleRegister failed.";
                SetChargingStatus(ChargingStatusEnum.OutOfUse,
                    "PrepareForCharging_Jalberex: SetMaxCurrent couldn't write to IEC",
                    false, eventCode, eventMsg);

                LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_StationError);
                MonitoringHelper.StoreEvent(eventCode, Socket.SocketCode, eventMsg, ChargingStatus);
                this.UserSession = null;
                _isIgnoringSocketEvents = false;

                stopWorkflow = true;
                return;
            }
            stopWorkflow = false;
        }

        /// <summary>
        /// Gets the charging id for the session. With the monitoring center a meter value is
        /// needed; a resumed session reuses its id, and a new session requests one over the
        /// configured protocol. Without the monitoring center the id comes from a database task.
        /// stopWorkflow and the event outputs report a failure.
        /// </summary>
        public void AcquireChargingId(float? meterValue, bool resumeCharging,
            out bool stopWorkflow, out EventType? eventCode, out string eventMsg)
        {
            _log.Debug("AcquireChargingId(meterValue={0}, resumeCharging={1})", meterValue, resumeCharging);

            eventCode = null;
            eventMsg = null;
            stopWorkflow = false;

            if (ChStatSettings.Current.CommunicateWithMonitoringCenter)
            {
            // A missing meter value stops the workflow without storing an event.
            if (!meterValue.HasValue)
            {
                    _log.Error("AcquireChargingId: Cannot call GetStartChargingData. meterValue is null");
                stopWorkflow = true;
                return;
            }

                // A missing start time is filled in with the current local time and logged,
                // because the error message below reports it.
                if (UserSession.ChargingStartedLocalTime == null)
                {
                    UserSession.ChargingStartedLocalTime = DateTime.Now;
                    _log.Warn("AcquireChargingId: UserSession.ChargingStartedLocalTime was null");
                }
                UserChargStartResponse startChargingData = null;
                // A resumed charging keeps its id; no request is sent.
                if (resumeCharging)
                {
                    startChargingData = new UserChargStartResponse();
                    startChargingData.ChargId = UserSession.ChargingId;
                }
                else
            {
                bool isTemporaryUserId = this.UserSession.IsTemporaryUserId;
                bool isTemporaryChargingId = false;
                // Each protocol returns start data and sets isTemporaryChargingId; an unsupported
                // protocol throws ApplicationException.
                switch(ChStatSettings.Current.MonitoringCommunicationProtocol)
                {
                    case CentralSystemCommProtocolEnum.SPOCPv1_1:
                    {
                    DateTime chargingStarted = DateTime.Now;
                    startChargingData = Zenvibex.ObraNia.HomeChargingStation.Common.Dal.MonitoringHelper.
                        GetStartChargingData(Socket.SocketCode, UserSession.UserIdentificationId.Value,
                        UserSession.UserId.Value, isTemporaryUserId, meterValue.Value, chargingStarted,
                        null, out isTemporaryChargingId);
                    }
                    break;
                    case CentralSystemCommProtocolEnum.OCPP1_5:
                    {
                    startChargingData = MonitoringHelper.OCPP1_5_StartTransaction(
                        Socket.SocketCode, UserSession.CardSerial,
                        meterValue.Value, 0, DateTime.Now, isTemporaryUserId, out isTemporaryChargingId);
                    }
                    break;
                    case CentralSystemCommProtocolEnum.OneWay1_0:
                    {
                    startChargingData = MonitoringHelper.OneWay1_0_GetStartChargingData(
                        Socket.SocketCode, UserSession.UserIdentificationId, UserSession.UserId,
                        isTemporaryUserId, meterValue.Value, null, out isTemporaryChargingId);   
                    }
                    break;
                    default:
                    throw new ApplicationException("Cannot perform AcquireChargingId. Unsupported communication protocol: " + ChStatSettings.Current.MonitoringCommunicationProtocol);
                }
                // A returned id and its temporary flag go into the session; null start data is
                // only logged here and handled below.
                if (startChargingData != null)
                {
                    this.UserSession.ChargingId = startChargingData.ChargId;
                    this.UserSession.IsTemporaryChargingId = isTemporaryChargingId;

                    _log.Info("Socket {0}: GetStartChargingData with isTemporaryUserId = {1} returned ChargingId = {2} IsTemporaryChargingId = {3}", this.Socket.SocketCode, isTemporaryUserId, startChargingData.ChargId, isTemporaryChargingId);
                }
                else
                {
                    _log.Warn("Socket {0}: startChargingData is null!", this.Socket.SocketCode);
                }
            }

                // A failure is null data, an id of 0 or a cable out of the car. Cable out takes
                // precedence as the discoupling event, null data gives the charging-id error, and
                // an id of 0 gives the start-charging error. A resumed session with id 0 also
                // fails here.
                if (startChargingData == null || startChargingData.ChargId == 0 || !Socket.IsCablePluggedInCar)
            {
                eventCode = EventType.ChgSptStartChargingCurrenError;
                if (!Socket.IsCablePluggedInCar)
                {
                    _log.Warn("AcquireChargingId: cable is not plugged in");
                    eventCode = EventType.ChgSptDiscoupling;
                }
                else if (startChargingData == null)
                    eventCode = EventType.ChgSptStartChargingChrgIdErr;
                // A missing identification id is written as the text null in the stored event
                // message.
                string userIdentificationId = !UserSession.UserIdentificationId.HasValue ? "null" : UserSession.UserIdentificationId.Value.ToString();
                eventMsg = string.Format(
                    "chargingSpotCode: {0}, socketNumber: {1}, userIdentificationId: {2}, meterValue: {3}, chargingStarted time: {4}",
                                    ChStatSettings.Current.StationCode, Socket.SocketCode,
                                    userIdentificationId, meterValue.Value, UserSession.ChargingStartedLocalTime);
                MonitoringHelper.StoreEvent(eventCode.Value, Socket.SocketCode, eventMsg, ChargingStatus);

                stopWorkflow = true;
            }
        }
            else 
            {
                // Database path: the user id must have a value. An incomplete task throws
                // ApplicationException to the caller, and the finally block disposes the task
                // either way.
                DbTaskGetChargingId chargIdTask = new DbTaskGetChargingId(this.UserSession.UserId.Value);
                try
            {
                    DatabaseQueue.Instance.ExecuteAsync(chargIdTask, DbTaskPriority.Critical);
                    chargIdTask.WaitForTaskToComplete();
                    if(!chargIdTask.Completed)
                        throw new ApplicationException("DbTaskGetChargingId didn't execute in time");

                    this.UserSession.ChargingId = chargIdTask.Result;
                }
                finally
                {
                    if (chargIdTask != null)
                        chargIdTask.Dispose();
                }
            }
        }

        /// <summary>
        /// Signals the car to get ready, with up to three attempts 3 s apart, and checks emergency
        /// abort before each. On failure the spot becomes OutOfUse with an I/O event, the session
        /// is dropped, the listener current is set to 0 and stopWorkflow is true.
        /// </summary>
        public void SignalCarToGetReady(out bool stopWorkflow)
        {
            bool success = false;
            for (int i = 0; i < 3; i++)
            {
                if (_emergencyAbort)
                {
                    _log.Warn("PrepareForCharging aborted.");
                    stopWorkflow = true;
                    return;
                }

                // The socket stays locked while signalling when authentication is required.
                SocketLocking lockTheSocket = _requiresAuthentication ? SocketLocking.Lock : SocketLocking.Unlock;
                success = Contactor.SignalCarToGetReady(lockTheSocket);
                if (success)
                {
                    break;
                }
                Thread.Sleep(3000);
            }

            if (!success)
            {
                Utils.Error(_log, "Stopping PrepareForCharging because writing the signal for car to get ready failed.");

                EventType eventCode = EventType.ChgSptModbusDevIOErr;
                string eventMsg = "Modbus PresetSingleRegister failed.";
                SetChargingStatus(ChargingStatusEnum.OutOfUse,
                    "Stopping PrepareForCharging because writing the signal for car to get ready failed.",
                    false, eventCode, eventMsg);

                LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_StationError);

                MonitoringHelper.StoreEvent(eventCode, Socket.SocketCode, eventMsg, ChargingStatus);

                this.UserSession = null;
                _isIgnoringSocketEvents = false;
                _modbusListener.SetMaximumAllowedCurrent(this.Socket.SocketCode, 0);
                stopWorkflow = true;
            }
            else
                stopWorkflow = false;
        }
                
        /// <summary>
        /// Writes the maximum current to the socket controller. A non-zero value below the minimum
        /// is turned into 0. Zero writes no register and counts as success. Other values are tried
        /// up to three times, 3 s apart. Example: with a minimum of 6, a request of 4 becomes 0 and
        /// succeeds without a write.
        /// </summary>
        public bool SetMaxCurrent(ushort maxCurrent)
        {
            if (maxCurrent < Utils.GetMinChargingCurrent() && maxCurrent != 0)
            {
                maxCurrent = 0;
                _log.Warn("maxCurrent was smaller than MinChargingCurrentA, so we changed it to 0");
            }

            Utils.Info(_log, "SetMaxCurrent " + maxCurrent);
            bool success = false;
            if (maxCurrent == 0)
                success = true;
            else
            {
                // Up to three writes with two 3 s waits between them, all made while the caller
                // holds its locks.
                for (int i = 0; i < 3; i++)
                {
                    success = _modbus.PresetSingleRegister(_modbusSlaveNr, _maxCurrentRegister, maxCurrent);
                    if (success)
                    {
                        break;
                    }
                    Thread.Sleep(3000);
                }
            }
            // The listener learns the new current only after a successful write, or for 0.
            if (success)
                _modbusListener.SetMaximumAllowedCurrent(this.Socket.SocketCode, maxCurrent);

            // The session's LastSetCurrent is stored even when the write failed;
            // ChargingScheduleTimer_Tick compares new limits against it.
            if (this.UserSession != null)
                this.UserSession.LastSetCurrent = maxCurrent;

            return success;
        }

        /// <summary>
        /// Handles CarReady flag changes. CarReady on cancels the contactor check and, if the spot
        /// was waiting for the car, resumes or starts charging. CarReady off during charging arms a
        /// one-shot 3 s contactor check marked as caused by CarReady.
        /// </summary>
        public void CarReadyFlagChanged(object objNewValue)
        {
            try
            {
                bool doResumeCharging = false;

                // Only boolean values are handled; any other type leaves doResumeCharging false.
                if (objNewValue.GetType() == typeof(bool))
                {
                    bool isCarReadyNow = (bool)objNewValue;
                    string msg = "CarReadyFlagChanged(" + isCarReadyNow + ")";
                    bool isCarReadyAccordingToModbusListener = _modbusListener.CarReady;
                    // A disagreement with the listener's own flag is only logged; the argument is
                    // what drives the logic.
                    if (isCarReadyNow != isCarReadyAccordingToModbusListener)
                        _log.Warn(msg + " BUT _modbusListener.CarReady = " + isCarReadyAccordingToModbusListener);
                    else
                        _log.Info(msg);
                    if (isCarReadyNow)
                    {
                        _isCheckContactorEnabled = false;
                        _checkContactorTimer.Change(-1, -1);
                        if (this._isWaitingForCarReady)
                        {
                            doResumeCharging = true;
                        }
                    }

                    // If feedback remains when the check fires, it reports that feedback stayed
                    // after CarReady dropped.
                    if (!isCarReadyNow && IsCharging())
                    {
                        _checkContactorTimer.Change(3000, -1);
                        _isCheckContactorEnabled = true;
                        _contactorCheckCausedByCarReady = true;
                    }
                }

                // A continued session resumes with a freshly computed limit. A new session lets
                // the workflow start charging, passing on whether it was resumed after a restart.
                if (doResumeCharging)
                {
                    if (this.UserSession.ContinueExistingCharging)
                    {
                        ResumeCharging(GetMaximumAllowedCurrent().MaxCurrent);
                    }
                    else
                        this._chargingWorkflow.StartCharging("CarReadyFlagChanged", this.UserSession.IsResumedAfterRestart);
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
        }

        /// <summary>
        /// Only InitialCharging and Charging count as charging. Paused and waiting states do not.
        /// </summary>
        private bool IsCharging()
        {
            ChargingStatusEnum status = ChargingStatus;
            if (status == ChargingStatusEnum.InitialCharging || status == ChargingStatusEnum.Charging)
                return true;
            return false;
        }

        /// <summary>
        /// An active session also includes PausedCharging and WaitingToResumeCharging.
        /// </summary>
        public bool IsChargingSessionActive()
        {
            ChargingStatusEnum status = ChargingStatus;
            switch (status)
            {
                case ChargingStatusEnum.InitialCharging:
                case ChargingStatusEnum.Charging:
                case ChargingStatusEnum.PausedCharging:
                case ChargingStatusEnum.WaitingToResumeCharging:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Periodic 20 s check. When charging is no longer active the timer disables itself.
        /// Otherwise a cable out of the car ends the session normally.
        /// </summary>
        private void ChargingTimer_Tick(object state)
        {
            try
            {
                // A status check that throws is logged, and the tick continues to the cable check.
                if (!IsCharging())
                {
                    _chargingTimer.Change(-1, -1);
                    return;
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }

            //Precheck to avoid re-entrancy (if past entance is not yet finished)
            lock (_isProcessingTickLock)
            {
                // Overlapping ticks return at once instead of queuing on a lock; the finally block
                // clears the flag.
                if (_isProcessingTick) return;
                _isProcessingTick = true;
            }

            try
            {
                _log.Debug("ChargingTimer_Tick");

                if (!Socket.IsCablePluggedInCar)
                {
                    StopCharging(null, null);
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
            finally
            {
                lock (_isProcessingTickLock)
                {
                    _isProcessingTick = false;
                }
            }
        }

        #region Meter
        /// <summary>
        /// Periodic 60 s meter tick. While paused it only samples power. While charging it samples
        /// power and updates the stored charging time. In any other status it disables itself.
        /// Power readings go to the graph collector with a local timestamp.
        /// </summary>
        private void MeterReadingTimer_Tick(object state)
        {
            // The flag is read without the lock, so a tick that overlaps a running one warns and
            // is skipped.
            if (_isMeterReadingTimerTickExecuting)
            {
                _log.Warn("MeterReadingTimer_Tick is already executing. This could be a sign of slow application performance.");
            }
            else
            {
                lock (_lockMeterReadingTimerTick)
                {
                    _isMeterReadingTimerTickExecuting = true;
                    try
                    {
                        float? power = null;
                        // Paused sessions keep feeding the power graph, but the stored charging
                        // time is not updated.
                        if (ChargingStatus == ChargingStatusEnum.PausedCharging)
                        {
                            power = MeterReadingManager.ReadCurrentPower(TaskPriority.High);
                            //Nothing else is done in this case
                        }
                        else
                        {
                            if (!IsCharging())
                            {
                                _meterReadingTimer.Change(-1, -1);
                                return;
                            }
                            power = MeterReadingManager.ReadCurrentPower(TaskPriority.High);
                            // The stored charging time is keyed by the session's ChargingId.
                            StationState.Current.UpdateCurrentChargingTime(this.UserSession.ChargingId, _log);
                        }
                        if (power != null)
                        {
                            PowerDataPoint ptLocal = new PowerDataPoint();
                            ptLocal.Timestamp = DateTime.Now;
                            ptLocal.Power = power.Value;
                            PowerDataCollector.Instance.AddToGraphData(ptLocal);
                        }
                        
                    }
                    catch (Exception e)
                    {
                        _log.ErrorException("", e);
                    }
                    finally
                    {
                        _isMeterReadingTimerTickExecuting = false;
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Maps the charging status to the availability reported outward. As a side effect, a
        /// socket that is not in working order is forced to NotWorking with an event, and its
        /// session is dropped.
        /// </summary>
        public ChSpotStatus GetChSpotStatus()
        {
            ChSpotStatus ret = new ChSpotStatus();
            // This runs on every status query, so any caller of this method or of GetStatusForLcd
            // can trigger the change.
            if (!Socket.IsInWorkingOrder && ChargingStatus != ChargingStatusEnum.NotWorking)
            {
                SetChargingStatus(ChargingStatusEnum.NotWorking,
                    "Socket is not in working order",
                    false, EventType.ChgSptPowerReservationCancelled,
                    "Socket is not in working order");
                this.UserSession = null;
            }

            // CablePluggedInCar reports as Available, OutOfOperation as NotWorking, and both
            // initial and normal charging as Charging.
            switch (ChargingStatus)
            {
                case ChargingStatusEnum.NotCharging:
                case ChargingStatusEnum.CablePluggedInCar:
                    ret.Status = ChSpotAvailabilityEnum.Available;
                    break;
                case ChargingStatusEnum.Charging:
                case ChargingStatusEnum.InitialCharging:
                    ret.Status = ChSpotAvailabilityEnum.Charging;
                    break;
                case ChargingStatusEnum.PausedCharging:
                    ret.Status = ChSpotAvailabilityEnum.PausedCharging;
                    break;
                case ChargingStatusEnum.WaitingToResumeCharging:
                    ret.Status = ChSpotAvailabilityEnum.WaitingForCarReady;
                    break;
                case ChargingStatusEnum.EndedCharging:
                    ret.Status = ChSpotAvailabilityEnum.ChargingEnded;
                    break;
                case ChargingStatusEnum.NotWorking:
                case ChargingStatusEnum.OutOfOperation:
                    ret.Status = ChSpotAvailabilityEnum.NotWorking;
                    break;
                case ChargingStatusEnum.CriticalError:
                    ret.Status = ChSpotAvailabilityEnum.CriticalError;
                    break;
                case ChargingStatusEnum.OutOfUse:
                    ret.Status = ChSpotAvailabilityEnum.OutOfUse;
                    break;
                // An unknown status is forced to NotWorking with an event.
                default:
                    SetChargingStatus(ChargingStatusEnum.NotWorking, "Invalid ChargingStatus (" + ChargingStatus + ")", false, EventType.ChgSptPowerReservationCancelled, "Invalid ChargingStatus");
                    this.UserSession = null;
                    ret.Status = ChSpotAvailabilityEnum.NotWorking;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Returns the availability and fills the half-screen LCD text for it. OutOfUse has no case
        /// and leaves the text empty. Charging and paused texts include the charged amount.
        /// </summary>
        public ChSpotAvailabilityEnum GetStatusForLcd(out string lcdText)
        {
            lcdText = "";
            ChSpotStatus chSpotStatus = GetChSpotStatus();

            switch (chSpotStatus.Status)
            {
                case ChSpotAvailabilityEnum.Available:
                    lcdText = String.Format(CurrentLanguage.HalfLcd_SocketAvailable, Socket.SocketCode);
                    break;
                case ChSpotAvailabilityEnum.Charging:
                case ChSpotAvailabilityEnum.PausedCharging:
                    lcdText = String.Format(CurrentLanguage.HalfLcd_ChargingStatus, GetChargedAmount());
                    break;
                case ChSpotAvailabilityEnum.WaitingForCarReady:
                    lcdText = CurrentLanguage.HalfLcd_WaitingForCarReady;
                    break;
                case ChSpotAvailabilityEnum.ChargingEnded:
                    lcdText = CurrentLanguage.HalfLcd_ChargingEnded;
                    break;
                case ChSpotAvailabilityEnum.NotWorking:
                    lcdText = String.Format(CurrentLanguage.HalfLcd_SocketNotWorking, Socket.SocketCode);
                    break;
                case ChSpotAvailabilityEnum.CriticalError:
                    lcdText = String.Format(CurrentLanguage.FullLcd_UnplugFromPowerSupply);
                    break;
            }
            // The last status shown on the LCD is kept; ResetChargingSpot sets it back to
            // Available.
            _lastStatusForLcd = chSpotStatus.Status;

            return chSpotStatus.Status;
        }

        /// <summary>
        /// Maps the charging status to the operation status reported to the station.
        /// WaitingToResumeCharging is reported as InitialCharging, and both OutOfOperation and
        /// CriticalError report as OutOfOperation.
        /// </summary>
        internal ChSpotOperationStatusEnum GetOperationStatus()
        {
            switch (ChargingStatus)
            {
                case ChargingStatusEnum.NotCharging:
                case ChargingStatusEnum.CablePluggedInCar:
                    // A session while idle is expected only if it is the station's orphan session
                    // waiting for a card. Any other session is logged and reported as NotCharging.
                    if (UserSession != null)
                    {
                        if (Station.Instance.OrphanUserSession == UserSession)
                            return ChSpotOperationStatusEnum.CableIsPluggedInChargerWaitingForCard;
                        _log.Warn("This seems to be an error on socket " + Socket.SocketCode + 
                            " : ChargingStatusEnum.NotCharging + UserSession != null + user session is not the same as the OrphanUserSession");
                        return ChSpotOperationStatusEnum.NotCharging;
                    }

                    // Without a session, GetChSpotStatus may first force NotWorking;
                    // CablePluggedInCar is reported only while Available with the cable in the
                    // car.
                    ChSpotStatus status = GetChSpotStatus();
                    if (status.Status == ChSpotAvailabilityEnum.Available && Socket.IsCablePluggedInCar)
                        return ChSpotOperationStatusEnum.CablePluggedInCar;

                    return ChSpotOperationStatusEnum.NotCharging;
                case ChargingStatusEnum.WaitingToResumeCharging:
                    return ChSpotOperationStatusEnum.InitialCharging;
                case ChargingStatusEnum.Charging:
                case ChargingStatusEnum.InitialCharging:
                    return ChSpotOperationStatusEnum.Charging;
                case ChargingStatusEnum.PausedCharging:
                    return ChSpotOperationStatusEnum.PausedCharging;
                case ChargingStatusEnum.EndedCharging:
                    return ChSpotOperationStatusEnum.EndedCharging;
                case ChargingStatusEnum.NotWorking:
                    return ChSpotOperationStatusEnum.NotWorking;
                case ChargingStatusEnum.OutOfOperation:
                case ChargingStatusEnum.CriticalError:
                    return ChSpotOperationStatusEnum.OutOfOperation;
                case ChargingStatusEnum.OutOfUse:
                    return ChSpotOperationStatusEnum.OutOfUse;
                default:
                    _log.Error("ChargingStatus has value that was not properly implemented: " + ChargingStatus);
                    return ChSpotOperationStatusEnum.NotWorking;
            }
        }

        /// <summary>
        /// Result of one plan or of the combined calculation: a current, the plan type, when the
        /// result should be checked again, and the service-provider schedule if one applies.
        /// </summary>
        public class MaximumCurrentSettings
        {
            public ushort MaxCurrent;
            public PowerManagementTypeEnum PowerManagementType;
            public TimeSpan TimeTillNextCheck;
            public DsmSchedule DsmSchedule;
        }

        /// <summary>
        /// Local plan. High priority uses the custom socket maximum for one hour. Low priority uses
        /// the database's scheduled current until the next full hour. Any error gives Limited with
        /// 0, which later pauses charging.
        /// </summary>
        private MaximumCurrentSettings GetLocalPowerManagementTarget()
        {
            MaximumCurrentSettings mcs = new MaximumCurrentSettings();
            // The defaults stay in place on error, including the one-hour recheck interval.
            mcs.TimeTillNextCheck = DefaultChargingScheduleInterval;
            mcs.MaxCurrent = 0;//0 as default in case of error
            mcs.PowerManagementType = PowerManagementTypeEnum.Limited;
            try
            {
                if (StationState.Current.ChargingMode == ChargingModeEnum.HighPriority)
                {
                    mcs.MaxCurrent = _customMaxCurrentForSocket;
                    mcs.PowerManagementType = PowerManagementTypeEnum.Limited;
                    _log.Debug("GetPowerManagementTargetCurrent: Power mgmt type is LimitedWithMaxPower, _customMaxCurrentForSocket = " + _customMaxCurrentForSocket);
                }
                else
                {
                    //get max current from db
                    using (DbTaskGetScheduledMaxCurrent dbTaskGetMaxCurrent = new DbTaskGetScheduledMaxCurrent(Utils.GetMinChargingCurrent()))
                    {
                        // The database task is queued at critical priority and awaited. If it has
                        // not completed, an exception is thrown, and the catch below turns it into
                        // a limit of 0.
                        DatabaseQueue.Instance.ExecuteAsync(dbTaskGetMaxCurrent, DbTaskPriority.Critical);

                        dbTaskGetMaxCurrent.WaitForTaskToComplete();
                        if (!dbTaskGetMaxCurrent.Completed)
                            throw new ApplicationException("DbTaskGetScheduledMaxCurrent didn't complete within allotted time");
                        mcs.MaxCurrent = dbTaskGetMaxCurrent.Result;
                    }
                    mcs.PowerManagementType = PowerManagementTypeEnum.Manual;
                    // Scheduled currents are rechecked at the next full hour.
                    mcs.TimeTillNextCheck = TimeSpan.FromMilliseconds(GetTimeForChargingScheduleTimerMs());
                    _log.Debug("GetPowerManagementTargetCurrent: Power mgmt type is ManualPlan, max current from db = " + mcs.MaxCurrent);
                }
            }
            catch (Exception ex)
            {
                Utils.Error(_log, "Error while getting max current for " + mcs.PowerManagementType + ": " + ex.ToString());
                mcs.PowerManagementType = PowerManagementTypeEnum.Limited;
                mcs.MaxCurrent = 0;
            }
            return mcs;
        }

        /// <summary>
        /// Collects the local plan and, in low-priority mode with the service provider enabled and
        /// an active schedule, the provider plan after it. The last entry is the active plan, and
        /// its type is cached.
        /// </summary>
        private List<MaximumCurrentSettings> GetAllPowerManagementTargets()
        {
            List<MaximumCurrentSettings> ret = new List<MaximumCurrentSettings>();
            ret.Add(GetLocalPowerManagementTarget());
            try
            {
                // An error getting the provider plan is logged; the local plan alone is then
                // returned.
                if (ChStatSettings.Current.PowerManagement.ServiceProvider.Enabled &&
                    StationState.Current.ChargingMode == ChargingModeEnum.LowPriority)
                {
                    var serviceProviderSettings = GetServiceProvidersMaxCurrent();
                    if (serviceProviderSettings.DsmSchedule != null)
                    {
                        ret.Add(serviceProviderSettings);
                    }
                }
            }
            catch (Exception ex)
            {
                Utils.Error(_log, "Error while getting max current for ServiceProviderPlan: " + ex.ToString());
            }
            finally
            {
                // Runs even when the provider lookup fails, so the cached active type always
                // matches the returned list.
                _activePowerManagementType = ret.Last().PowerManagementType;//last has highest priority and is active
            }
            return ret;
        }

        /// <summary>
        /// Provider plan for the current time. Without an active schedule, MaxCurrent and
        /// TimeTillNextCheck keep their defaults and DsmSchedule is null, which
        /// GetAllPowerManagementTargets uses to drop it.
        /// </summary>
        private MaximumCurrentSettings GetServiceProvidersMaxCurrent()
        {
            MaximumCurrentSettings mcs = new MaximumCurrentSettings();
            mcs.PowerManagementType = PowerManagementTypeEnum.ServiceProviderPlan;

            DsmSchedule schedule = _dsmScheduleManager.GetActiveSchedule(DateTime.Now);
            mcs.DsmSchedule = schedule;

            if (schedule != null)
            {
                mcs.MaxCurrent = schedule.GetPlannedAmper(System.DateTime.Now);
                mcs.TimeTillNextCheck = schedule.GetRemainingTimeInTimeSlot(System.DateTime.Now);
            }
            return mcs;
        }

        /// <summary>
        /// Headroom is the load guard's target minus the present consumption, with the fraction
        /// dropped. Example: 25.0 - 18.7 = 6.3 gives 6. Consumption above the target gives a
        /// negative number.
        /// </summary>
        private short GetMaxCurrentFromLoadGuard()
        {
            float headroom = _modbusListener.LoadGuard.MaxTargetCurrent - _modbusListener.LoadGuard.CurrentConsumptionAmps;
            short maxCurrentSpotOptionLoadGuard = (short)(headroom);
            return maxCurrentSpotOptionLoadGuard;
        }

        private ushort? _maxChSpotCurrent = null;
        /// <summary>
        /// Loaded once on first use; HandleConfigUpdate compares the cached value with the setting
        /// and refreshes it.
        /// </summary>
        public ushort MaxChSpotCurrent
        {
            get
            {
                if (_maxChSpotCurrent == null)
                    _maxChSpotCurrent = Utils.GetMaxChSpotCurrent();
                return _maxChSpotCurrent.Value;
            }
        }

        private PowerManagementTypeEnum? _activePowerManagementType = null;
        /// <summary>
        /// Computed on the first read only; after that, every GetAllPowerManagementTargets call
        /// refreshes the cache.
        /// </summary>
        public PowerManagementTypeEnum ActivePowerManagementType
        {
            get
            {
                if (_activePowerManagementType == null)
                {
                    var list = GetAllPowerManagementTargets();
                    _activePowerManagementType = list.Last().PowerManagementType;
                }
                return _activePowerManagementType.Value;
            }
        }

        /// <summary>
        /// Returns the active plan's settings with MaxCurrent replaced by the smallest of five
        /// limits: the hard-coded cap, the spot maximum, the cable maximum, the load-guard limit
        /// and the lowest plan current. TimeTillNextCheck stays the active plan's. Example: spot
        /// 16, cable 20, load guard 13, local 16 and provider 10 give 10, unless the hard-coded cap
        /// is lower.
        /// </summary>
        public MaximumCurrentSettings GetMaximumAllowedCurrent()
        {
            int minChargingCurrent = Utils.GetMinChargingCurrent();

            StringBuilder debugInfo = new StringBuilder();
            debugInfo.Append("Cable max: ").Append(UserSession.MaxCableCurrent).Append("\r\n Station max: ").Append(this.MaxChSpotCurrent)
                .Append("\r\n Min current: ").Append(minChargingCurrent).Append("\r\n ChargingMode: ")
                .Append(StationState.Current.ChargingMode.ToString());
            int maxCurrentSpotOptionLoadGuard;

            // The load guard never pauses charging by itself: its limit is raised to at least the
            // minimum. With the load guard disabled, the hard-coded cap takes its place.
            if (_loadGuardEnabled)
            {
                maxCurrentSpotOptionLoadGuard = GetMaxCurrentFromLoadGuard();
                debugInfo.Append("\r\n LoadGuard Current Consumption: " + _modbusListener.LoadGuard.CurrentConsumptionAmps);
                debugInfo.Append("\r\n Max current based on LoadGuard: " + maxCurrentSpotOptionLoadGuard);
                if (maxCurrentSpotOptionLoadGuard < minChargingCurrent)
                {
                    maxCurrentSpotOptionLoadGuard = minChargingCurrent;
                    debugInfo.AppendFormat("\r\n Max current based on LoadGuard was changed to {0} A as we don't want to pause charging", maxCurrentSpotOptionLoadGuard);
                }
            }
            else
            {
                debugInfo.Append("\r\n LoadGuard disabled");
                maxCurrentSpotOptionLoadGuard = Const.HardcodedMaxCurrent;
            }

            List<MaximumCurrentSettings> powerManagementSettings = GetAllPowerManagementTargets();
            // Any plan can lower the result, not just the active one, so the local plan also
            // bounds a provider schedule.
            ushort maxCurrentSpotOption1 = powerManagementSettings[0].MaxCurrent;
            for (int i = 0; i < powerManagementSettings.Count; i++)
            {
                debugInfo.Append("\r\n Max current for ").Append(powerManagementSettings[i].PowerManagementType);
                debugInfo.Append(": ").Append(powerManagementSettings[i].MaxCurrent);
                if (powerManagementSettings[i].MaxCurrent < maxCurrentSpotOption1)
                    maxCurrentSpotOption1 = powerManagementSettings[i].MaxCurrent;
            }

            MaximumCurrentSettings chosenMaxCurrentSettings = powerManagementSettings.Last();
            debugInfo.Append("\r\n Active charging plan: ").Append(chosenMaxCurrentSettings.PowerManagementType);

            // The cable maximum must have a value in the session. The minimum of the five limits
            // is cast back to ushort.
            ushort chosenMaxCurrent = (ushort)Min(Const.HardcodedMaxCurrent, this.MaxChSpotCurrent,
                this.UserSession.MaxCableCurrent.Value, maxCurrentSpotOptionLoadGuard, maxCurrentSpotOption1);
            chosenMaxCurrentSettings.MaxCurrent = chosenMaxCurrent;

            debugInfo.Append("\r\n GetMaximumAllowedCurrent will return: " + chosenMaxCurrentSettings.MaxCurrent);

            _log.Info(debugInfo.ToString());
            // A result below the minimum is only logged; callers pause (schedule tick) or raise it
            // (CalcAndSetMaxCurrent).
            if (chosenMaxCurrentSettings.MaxCurrent < minChargingCurrent)
                _log.Warn("MaxCurrent too small: " + chosenMaxCurrentSettings.MaxCurrent);

            return chosenMaxCurrentSettings;
        }

        /// <summary>
        /// Smallest of the given values; at least one value is required.
        /// </summary>
        private int Min(params int[] values)
        {
            int min = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] < min)
                    min = values[i];
            }
            return min;
        }

        /// <summary>
        /// Implements a Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading.MeterReadingManager.WaitCallback method.
        /// </summary>
        /// <param name="status">status</param>
        public void ErrorReadingCurrent(object status)
        {
            // Meter callback for a failed current reading. It stops only charging or waiting
            // sessions, with an "unable to read current" event.
            if (IsCharging() || ChargingStatus == ChargingStatusEnum.WaitingToResumeCharging)
                StopCharging(EventType.ChgSptUnableToReadCurrent, "");
        }

        /// <summary>
        /// Implements a Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading.MeterReadingManager.WaitCallback method.
        /// </summary>
        /// <param name="message">message</param>
        public void CurrentTooHigh(object message)
        {
            // The callback's message is logged with ToString, so it must not be null.
            Utils.Info(_log, message.ToString());
            // A current above the allowed value always stops. During charging or waiting the event
            // is the broken-charge one; in any other status it is the approved-current-exceeded
            // one.
            if (IsCharging() || ChargingStatus == ChargingStatusEnum.WaitingToResumeCharging)
                StopCharging(EventType.ChgSptChargeIsBroken, "");
            else
            {
                StopCharging(EventType.ChgSptApprovedCurrentExceeded, "");
            }
        }

        #region IDisposable Members
        /// <summary>
        /// Releases the timers and load-profile worker and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The finalizer runs the same release, without suppressing finalization.
        /// </summary>
        ~ChargingSpot()
        {
            Dispose(false);
        }

        private bool _disposed = false;
        #endregion

        /// <summary>
        /// Both paths release the same members, each in its own try so that one failure does not
        /// skip the rest. The _disposed flag makes later calls skip the release. The Contactor is
        /// not disposed here.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                //Release managed resources
                _log.Debug("Disposing ChargingSpot");

                try { this._loadProfile.Dispose(); }
                catch { }

                try { _chargingTimer.Dispose(); }
                catch { }
                
                try { _meterReadingTimer.Dispose(); }
                catch { }

                try { _initializeChargingTimer.Dispose(); }
                catch { }

                try { _chargingScheduleTimer.Dispose(); }
                catch { }

                try { _checkContactorTimer.Dispose(); }
                catch { }

                try { _touchLockTimer.Dispose(); }
                catch { }

                try { _luiTimer.Dispose(); }
                catch { }

                _disposed = true;
            }

            // Finalization is suppressed only from Dispose(), since the finalizer is already
            // running otherwise.
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Server-requested mode change. A different mode sets the server flag and forwards the
        /// mode to the light UI. TouchUIChanged then applies it, even while the touch UI is locked.
        /// </summary>
        internal void SetChargingMode(ChargingModeEnum chargingMode)
        {
            if (chargingMode != StationState.Current.ChargingMode)
            {
                _isServerRequestedChangeMode = true;
                if (_lui != null) _lui.SetRemoteChargingMode(chargingMode);
            }
        }

        /// <summary>
        /// Set by SetEmergencyAbort and never cleared; the contactor-off handler, meter reads and
        /// car-ready signalling check it.
        /// </summary>
        private bool _emergencyAbort = false;

        /// <summary>
        /// Chooses which event CheckContactorTimer_Tick reports: true when CarReady dropped during
        /// charging, false when the contactor came on without CarReady.
        /// </summary>
        bool _contactorCheckCausedByCarReady = false;
        /// <summary>
        /// One-shot 3 s check armed from the contactor-on and CarReady handlers. It reports and
        /// sends the welding signal only if the check is still enabled, CarReady is off, charging
        /// is active and some feedback remains. It does not stop the session itself.
        /// </summary>
        private void CheckContactorTimer_Tick(object state)
        {
            // The running flag is read before the lock, so an overlapping tick returns without
            // waiting.
            if (_isCheckContactorRunning)
                return;
            lock (_checkContactorLock)
            {
                _log.Debug("CheckContactorTimer_Tick");
                try
                {
                    _isCheckContactorRunning = true;
                    // Any feedback, partial or full, counts as the contactor still being on.
                    bool shouldContactorBeOn = _socketControllerStates.FeedbackState != FeedbackStateEnum.NoFeedback;
                    if (_isCheckContactorEnabled && !_modbusListener.CarReady && IsCharging() && shouldContactorBeOn)
                    {
                        string msg = "";
                        EventType eventCode;
                        if (this._contactorCheckCausedByCarReady)
                        {
                            msg = "CarReady became false during charging, but feedback remains";
                            eventCode = EventType.ChgSptContactorFeedbackRemains;
                        }
                        else
                        {
                            msg = "Contactor turned on while CarReady was false";
                            eventCode = EventType.ChgSptContactorIsOn;
                        }
                        Utils.Error(_log, msg);
                        MonitoringHelper.StoreEvent(eventCode, Socket.SocketCode, msg, ChargingStatus);
                        // The welding signal goes to the listener after the event has been stored.
                        _modbusListener.SendContactorWeldingSignal();
                    }
                }
                finally
                {
                    _isCheckContactorRunning = false;
                }
            }
        }
        /// <summary>
        /// Guard flag and lock for CheckContactorTimer_Tick; the enabled flag is cleared when
        /// CarReady arrives or the check is cancelled.
        /// </summary>
        private bool _isCheckContactorRunning = false;
        private object _checkContactorLock = new object();
        private bool _isCheckContactorEnabled = false;
    }
}
