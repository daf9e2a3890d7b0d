/*
 * Coordinates a home charging station of up to two charging spots through one Station instance
 * built by CreateStation. Its constructor wires RFID, cable, protection, Modbus, alerter and
 * database-queue events to handlers that carry an orphan user session through authentication and
 * hand it to a charging spot. Start announces the startup, resumes saved sessions and launches a
 * self-rescheduling reporting timer that sends status, syncs time and prunes old data. Locks and
 * the out-of-order and stopping flags guard state shared by timer threads and event callbacks.
 * Remote requests start or stop charging, install software or change operation state; the
 * power-loss and restart paths end in Application.Exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks;
using Zenvibex.ObraNia.HomeChargingStation.Common.Messaging;
using Zenvibex.ObraNia.HomeChargingStation.Common.MonitoringWS;
using Zenvibex.ObraNia.HomeChargingStation.Common.Network;
using Zenvibex.ObraNia.HomeChargingStation.Common.Resources;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Lights;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Sound;
using Zenvibex.ObraNia.HomeChargingStation.WS;
using Zenvibex.ObraNia.HomeChargingStation.WS.DTO;
using Zenvibex.WinCE.GPIO;
using Timer = System.Threading.Timer;
using CurrentChargingData = Zenvibex.ObraNia.HomeChargingStation.Common.BE.CurrentChargingData;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    /// <summary>
    /// Singleton station controller: the constructor is private and is reached through
    /// CreateStation, which keeps the first instance in a static field. It implements IDisposable
    /// through Dispose(bool) plus a finaliser, and it owns the timers, the RFID reader and the
    /// per-spot objects that it creates or receives in the constructor.
    /// </summary>
    class Station : IDisposable
    {
        /// <summary>
        /// minimum time that needs to pass before a reservation starts.
        /// During this time, if a reservation end event occurs, ending 
        /// the reservation will not be permitted.
        /// </summary>
        public static TimeSpan BlockingTimeBeforeReservation = new TimeSpan(0, ChStatSettings.Current.BlockingTimeBeforeReservation, 0);


        /// <summary>
        /// These reservation spans are read from settings as minutes, the second argument of
        /// TimeSpan(h, m, s); a setting of 5 gives 00:05:00. HandleConfigUpdate rebuilds all of
        /// them after a settings reload, so they must not be cached elsewhere as copies.
        /// </summary>
        public static TimeSpan WarningTimeBeforeReservation = new TimeSpan(0, ChStatSettings.Current.WarningTimeBeforeReservation, 0);
        public static TimeSpan WaitingTimeAfterReservationStarted = new TimeSpan(0, ChStatSettings.Current.WaitingTimeAfterReservationStarted, 0);
        /// <summary>
        /// Unlike the reservation spans, this setting is in seconds: 90 gives 00:01:30. The
        /// IsAuthenticated setter arms _authenticationTimer with this span, and
        /// AuthenticationTimer_Tick compares the elapsed authentication time against it.
        /// </summary>
        public static TimeSpan AuthenticationExpiredTime = new TimeSpan(0, 0, ChStatSettings.Current.AuthenticationExpiredTime);

        /// <summary>
        /// Reloads from OperationsDal only while the backing field is null; the field initializer
        /// already loads it, so the getter normally returns the same object the constructor reads
        /// NumberOfRestarts from. RestartDevice changes the restart counter through this property.
        /// </summary>
        public OperationData OperationData { get { if (_operationData == null) _operationData = OperationsDal.Get(); return _operationData; } }
        /// <summary>
        ///  the full time is used between reports when any of the charging spots is charging. 
        ///  It could theoretically be shortened while idling, but not by more than half.
        ///  This is because measured energy consumption sometimes gets updated only every 15 seconds.
        /// </summary>
        private static int DataSendingIntervalWhileChargingInMs = ChStatSettings.Current.DataSendingIntervalWhileCharging * 1000;
        /// <summary>
        /// Both reporting intervals are settings in seconds turned into milliseconds, e.g. 30
        /// becomes 30000. The reporting tick picks the charging interval while any spot is charging
        /// or finishing and this one otherwise; HandleConfigUpdate recomputes both.
        /// </summary>
        private static int DataSendingIntervalWhileWaitingInMs = ChStatSettings.Current.DataSendingIntervalWhileWaiting * 1000;
        /// <summary>
        /// Starts at 2 but the constructor overwrites it with the configured spot count, capped at
        /// 2, and copies the same value to LcdHelper.NrOfChSpots. It is static, so every reader in
        /// the process sees the constructor's value.
        /// </summary>
        public static int NrOfChSpots = 2;

        /// <summary>
        /// Copied from settings in the constructor and again in HandleConfigUpdate. When false, a
        /// card swipe only triggers a local lookup, and plugging in a cable starts charging without
        /// any card.
        /// </summary>
        private bool _requiresAuthentication = false;

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Created by RestartStation to run RestartStationAction once after 10 s; held in a field
        /// so that Dispose can release it.
        /// </summary>
        private Timer _restartingTimer = null;

        /// <summary>
        /// Fallback language for full-screen texts while no orphan session carries its own;
        /// HandleConfigUpdate replaces it after setting LanguageRes.DefaultCulture.
        /// </summary>
        private LanguageRes _defaultLanguage = LanguageRes.GetDefaultLanguage();

        /// <summary>
        /// Started in Start. RestartDevice compares its elapsed time with 20 minutes to tell early
        /// error restarts from restarts after a longer run, and every reporting tick logs it as
        /// running time.
        /// </summary>
        private Stopwatch _startupWatch = new Stopwatch();
        /// <summary>
        /// Set by Stop and PowerLoss and not cleared anywhere in this class. The reporting tick,
        /// the status report builder and the RFID error handler check it between slow steps so they
        /// abandon work and stop re-arming the reporting timer during shutdown.
        /// </summary>
        private bool _isStationStopping = false;

        /// <summary>
        /// Date of the last daily cleanup. Starting at year 1 makes the first reporting tick see a
        /// different date and run DeleteOldRecords and DeleteOldLogFiles; after that they run again
        /// once the calendar date changes.
        /// </summary>
        private DateTime _deletingLogsTimestamp = new DateTime(1, 1, 1);

        /// <summary>
        /// Last card serial that CheckCardLocally could not match to a user, with its
        /// identification type and timestamp; the stopwatch below acts as the lock object for both
        /// fields.
        /// </summary>
        private IdentificationData _lastUknownIdentification = new IdentificationData();
        /// <summary>
        /// Restarted on each unknown card. GetLastUnknownIdentification returns null once it is
        /// stopped by ClearLastUnknownIdentification or has been running longer than 24 hours.
        /// </summary>
        private Stopwatch _lastUnknownSwipedCardStopwatch = new Stopwatch();

        /// <summary>
        /// Socket events that arrive while a charging spot is ignoring socket events are remembered
        /// with this type and replayed later through ReplayLastQueuedSocketEvent.
        /// </summary>
        private enum SocketEventType { CablePluggedIn = 1, CablePluggedOut = 2 };

        /// <summary>
        /// A single station-wide slot, not one per spot, holding only the most recent queued event:
        /// a plug-out queued after a plug-in overwrites it. Replay clears the slot before invoking
        /// the handler.
        /// </summary>
        private SocketEventType? _lastQueuedSocketEvent = null;

        /// <summary>
        /// Loaded eagerly; the constructor reads NumberOfRestarts from this field directly to
        /// decide whether the station has restarted too often to boot normally.
        /// </summary>
        private OperationData _operationData = OperationsDal.Get();
        /// <summary>
        /// Set by TakeOutOfOrder and PowerLoss, cleared by PutInOperation. Card swipes, cable
        /// plug-ins, authentication and remote start or stop requests return early while it is set.
        /// </summary>
        bool _isOutOfOrder = false;
        /// <summary>
        /// Set once by DisposeReportingTimer so later TriggerReportingTimer calls and repeated
        /// disposal skip the disposed timer.
        /// </summary>
        bool _isReportingTimerDisposed = false;

        /// <summary>
        /// Guards the authentication flags, the IsAuthenticated window and the orphan session,
        /// which the RFID thread, socket events, the expiry timer and remote start requests all
        /// change.
        /// </summary>
        private object _lockActiveAuthentication = new object();
        /// <summary>
        /// Indexed by spot number from the settings array. Index 0 alone drives the RFID flow, the
        /// LCD left text, OCPP meter values, the OneWay status report, remote stop, and the
        /// charging status attached to stored events.
        /// </summary>
        public ChargingSpot[] _chargingSpots;
        /// <summary>
        /// OCPP meter sampling period in milliseconds; Start and SetOcpp15MeterValueSampleInterval
        /// keep it at 60000 or more.
        /// </summary>
        private int _meterValueSampleIntervalMs;
        /// <summary>
        /// Created in Start only when the station talks OCPP 1.5 to the monitoring center.
        /// </summary>
        private Timer _ocppMeterValueSampleTimer;
        /// <summary>
        /// Besides firing ReportingTimer_Tick, this object is the lock that serialises a tick with
        /// TriggerReportingTimer and DisposeReportingTimer. Each tick re-arms it as a one-shot.
        /// </summary>
        private Timer _reportingTimer;
        /// <summary>
        /// Created disabled in the constructor; the IsAuthenticated setter arms it as a one-shot
        /// for AuthenticationExpiredTime.
        /// </summary>
        private Timer _authenticationTimer;
        /// <summary>
        /// Backing field of IsAuthenticated; writes go through the property so the stopwatch,
        /// expiry timer and orphan session stay in step with it.
        /// </summary>
        bool _isAuthenticated = false;
        /// <summary>
        /// True while AuthenticateUser runs; card swipes seen during that time are dropped.
        /// TakeOutOfOrder also clears it.
        /// </summary>
        bool _isAuthenticating = false;
        /// <summary>
        /// Measures how long the current authentication has lasted: restarted when IsAuthenticated
        /// becomes true, reset when it becomes false.
        /// </summary>
        Stopwatch _startOfActiveAuthentication = new Stopwatch();

        object _lockReportingTimerExecution = new object();
        /// <summary>
        /// if sb. hasn't been authenticated by CentralSystem which socket
        /// to pug the cable in
        /// </summary>
        private UserSession _orphanUserSession = null;
        /// <summary>
        /// tells if online authentication is still in process.
        /// Together with the state isAuthenticating, it tells if 
        /// intializing chargingStation to authenticating user
        /// is still in process. We introduce this property because 
        /// the card could have been swiped on one charging spot,
        /// which then became reserved, so we had to abandon authentication
        /// attempt, so it appears that isAuthenticating is false.
        /// Same behaviour for concurrent authentication goes for socket 1.
        /// </summary>
        public bool IsWaitingForCableInTheCar
        {
            // True only when authentication is required, the station and the orphan session are
            // both authenticated, and no socket is recorded yet; for example after a card swipe
            // with the cable still unplugged.
            get
            {
                if (_requiresAuthentication && _isAuthenticated && OrphanUserSession != null && OrphanUserSession.IsAuthenticated && OrphanUserSession.PluggedInSocket == null) return true;
                else return false;
            }
        }
        /// <summary>
        /// Set in the constructor when any configured spot has a Shuko or Type2 socket; Start then
        /// reads the IEC version and starts the Modbus listener.
        /// </summary>
        bool _useModbusListener = false;
        LightSignal _lightSignal = null;
        /// <summary>
        /// Checked by Stop and PowerLoss before they dispose the light signal.
        /// </summary>
        bool _isLightSignalDisposed = false;
        LightUI _lui = null;
        /// <summary>
        /// Created only when settings report an RFID reader and null otherwise, so shutdown and
        /// PutInOperation check it before use.
        /// </summary>
        public IRfidReader RfidReader = null;
        IModbus _modbus = null;
        ModbusListener _modbusListener = null;
        IOController _ioController = null;
        /// <summary>
        /// Counts consecutive COM-port open failures of the RFID reader; any other kind of reader
        /// error resets it to zero.
        /// </summary>
        int _cannotOpenComPortExceptions = 0;
        /// <summary>
        /// Guarded by _lockIsDownloadingSoftware; QueueSwInstall answers Busy while it is set, and
        /// UnzipAndInstall clears it when an install attempt ends.
        /// </summary>
        bool _isDownloadingSoftware = false;
        /// <summary>
        /// Setting true opens the authentication window: the stopwatch restarts and the expiry
        /// timer is armed once for AuthenticationExpiredTime. Setting false resets the stopwatch
        /// and drops the orphan session, so code that gives the orphan session to a spot must hand
        /// over the reference before setting this to false.
        /// </summary>
        internal bool IsAuthenticated
        {
            get { return _isAuthenticated; }
            private set
            {
                _isAuthenticated = value;
                if (_isAuthenticated)
                {
                    _startOfActiveAuthentication.Reset();
                    _startOfActiveAuthentication.Start();
                    _log.Info("Start of ActiveAuthentication: " + DateTime.Now.ToLongTimeString());
                    // A period of -1 makes the timer fire once; AuthenticationTimer_Tick then
                    // decides whether the window has really expired or re-arms it.
                    _authenticationTimer.Change((int)AuthenticationExpiredTime.TotalMilliseconds, -1);
                }
                else
                {
                    _log.Info("End of ActiveAuthentication");
                    _startOfActiveAuthentication.Reset();
                    // Clearing the orphan session here also forgets any plugged-in socket and
                    // temporary IDs it held, so a later swipe starts from a fresh session.
                    OrphanUserSession = null;
                }
            }
        }

        /// <summary>
        /// language to be used on full-screen when the user is not authenticated (for example 
        /// in the process of authentication)
        /// </summary>
        LanguageRes CurrentLanguage
        {
            get
            {
                // An orphan session takes its language from the authentication response, so
                // full-screen texts switch to the user's culture once the login succeeds and go
                // back to the default when the session ends.
                if (OrphanUserSession != null && OrphanUserSession.Language != null)
                    return OrphanUserSession.Language;
                else
                    return _defaultLanguage;
            }
        }
        object _lockIsDownloadingSoftware = new object();
        /// <summary>
        /// Together with the flag below, keeps NewSoftwareInstallationCheck from running its
        /// report-and-restart sequence twice.
        /// </summary>
        object _lockNewSoftwareInstallationCheck = new object();
        bool _isNewSoftwareInstallationCheckRunning = false;
        /// <summary>
        /// Serialises PowerLoss calls.
        /// </summary>
        object _lockPowerLoss = new object();
        /// <summary>
        /// Shared by TakeOutOfOrder and PutInOperation so taking the station out of order and
        /// putting it back never interleave.
        /// </summary>
        object _lockTakeOutOfOrder = new object();
        /// <summary>
        /// Callback of the one-shot expiry timer, run on a thread-pool thread; it either extends
        /// the wait or ends the authentication window.
        /// </summary>
        private void AuthenticationTimer_Tick(object stateInfo)
        {
            _log.Info("AuthenticationTimer_Tick at " + DateTime.Now.ToLongTimeString());
            lock (_lockActiveAuthentication)
            {
                // Authentication may already have ended through logout, cable plug-in, charging
                // start or going out of order; then there is nothing to expire.
                if (!IsAuthenticated)
                {
                    _log.Info("AuthenticationTimer_Tick: IsAuthenticated = false");
                    return;
                }

                TimeSpan elapsed = _startOfActiveAuthentication.Elapsed;
                // Ten seconds of slack let a slightly early tick still count as expired. With a 60
                // s limit, a tick at 52 s gives 62 s and expires, while one at 45 s gives 55 s and
                // re-arms the timer for another full 60 s rather than the remainder.
                elapsed = elapsed.Add(new TimeSpan(0, 0, 10));
                if (elapsed < AuthenticationExpiredTime)
                {
                    _authenticationTimer.Change((int)AuthenticationExpiredTime.TotalMilliseconds, -1);
                }
                else
                {
                    // On expiry the half-screen display is restored and, if the user never plugged
                    // in a cable, an AuthenticationExpired event is recorded and spot 0 refreshed;
                    // the finally ends authentication in every branch, including a missing orphan
                    // session.
                    try
                    {
                        LcdHelper.TurnOnHalfScreenDisplay();
                        if (OrphanUserSession == null)
                        {
                            _log.Error("Missing OrphanUserSession");
                        }
                        else if (OrphanUserSession.PluggedInSocket == null)
                        {
                            MonitoringHelper.StoreEvent(EventType.AuthenticationExpired, "", "", _chargingSpots[0].ChargingStatus);
                            IsAuthenticated = false;
                            _chargingSpots[0].RefreshUI("Authentication expired");
                        }
                    }
                    finally
                    {
                        IsAuthenticated = false;
                    }
                }
            }
        }
        /// <summary>
        /// Session of a user who has swiped a card or plugged in a cable but is not yet bound to a
        /// charging spot. It moves to a spot's UserSession once authentication and a plugged-in
        /// cable are both present; RemoteStartCharging writes the backing field directly.
        /// </summary>
        public UserSession OrphanUserSession
        {
            get { return _orphanUserSession; }
            private set { _orphanUserSession = value; }
        }
        /// <summary>
        /// Assigned once under double-checked locking in CreateStation.
        /// </summary>
        static Station _instance = null;
        static object _lockInstance = new object();
        /// <summary>
        /// Null until CreateStation has run.
        /// </summary>
        public static Station Instance { get { return _instance; } }
        /// <summary>
        /// Later calls return the first instance and ignore their arguments. The constructor
        /// returns early after taking the station out of order or requesting a restart, so the
        /// returned instance can have _chargingSpots still null.
        /// </summary>
        public static Station CreateStation(IModbus modbus, LightSignal lightSignal, LightUI lightUi, IOController ioController,
            ModbusListener modbusListener, VersionInfo iecVersionInfo)
        {
            if (_instance == null)
            {
                lock (_lockInstance)
                {
                    if (_instance == null)
                        _instance = new Station(modbus, lightSignal, lightUi, ioController, modbusListener, iecVersionInfo);
                }
            }
            return _instance;
        }


        /// <summary>
        /// The order of steps matters: the authentication timer is created first because the
        /// IsAuthenticated setter uses it, then health checks that may abort construction, then the
        /// charging spots, Modbus listener handlers, RFID reader and LCD callbacks.
        /// </summary>
        private Station(IModbus modbus, LightSignal lightSignal, LightUI lightUi, IOController ioController,
            ModbusListener modbusListener, VersionInfo iecVersionInfo)
        {
            if (_log == null) _log = ZenvibexLogger.GetLogger();
            MonitoringHelper.ConfigUpdated += MonitoringHelper_ConfigUpdated;
            IsCurrentlyAuthenticatingWithMonitoringCenter = false;
            _modbus = modbus;
            _modbusListener = modbusListener;
            _lightSignal = lightSignal;
            _lui = lightUi;
            _ioController = ioController;
            _requiresAuthentication = ChStatSettings.Current.RequiresAuthentication;
            // Due time and period of -1 create the timer disabled; only the IsAuthenticated setter
            // and the tick arm it.
            _authenticationTimer = new Timer(AuthenticationTimer_Tick, null, -1, -1);

            DatabaseQueue dbQueue = DatabaseQueue.Instance;
            // A database queue that has already shut down takes the station out of order with a
            // critical error before any charging spot exists, and construction stops.
            if (dbQueue.HasShutDown)
            {
                _log.Fatal("DatabaseQueue has shut down. Will take the station out of order...");
                TakeOutOfOrder(true, EventType.DatabaseQueueShudDown, "Database queue has shut down");
                return;
            }
            // From here on any queue processing error takes the station out of order through
            // DatabaseQueue_ProcessingError.
            dbQueue.ProcessingError += DatabaseQueue_ProcessingError;

            Alerter.Instance.Alert += Alerter_Alert;
            // A pending alert is honoured at startup as well as through the Alert event just
            // subscribed: a restart alert calls RestartDevice as an error restart, and an
            // out-of-order alert stops construction.
            if (Alerter.Instance.AlertStatus == Alerter.AlertEnum.Restart)
            {
                RestartDevice(true, "Alerter restart request", false);
            }
            else if (Alerter.Instance.AlertStatus == Alerter.AlertEnum.OutOfOrder)
            {
                TakeOutOfOrder(false, null, null);
                return;
            }
            // RestartDevice counts error restarts that happen within 20 minutes of startup. At 3
            // or more the station shows the not-working screen and stays out of order instead of
            // booting, and the counter is set back to 0.
            if (_operationData.NumberOfRestarts >= 3)
            {
                LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_StationNotWorking);
                TakeOutOfOrder(false, null, null);
                LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_StationNotWorking);
                _operationData.NumberOfRestarts = 0;
                return;
            }

            LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_PleaseWait);

            // Settings may list more spots, but only the first two are used: three configured
            // spots give NrOfChSpots = 2.
            NrOfChSpots = ChStatSettings.Current.ChargingSpots.Length;
            if (NrOfChSpots > 2) NrOfChSpots = 2;
            LcdHelper.NrOfChSpots = NrOfChSpots;

            ChStatSettings.ChSpotSettings[] chSpotSettingsArray = ChStatSettings.Current.ChargingSpots;
            _chargingSpots = new ChargingSpot[NrOfChSpots];

            // Each spot is built from its settings entry and index, and the station subscribes to
            // its protection and cable events so plug-in, plug-out and protection trips are
            // handled by the handlers below.
            for (int i = 0; i < NrOfChSpots; i++)
            {
                try
                {
                    // A Shuko or Type2 socket on any spot turns on the Modbus listener start in
                    // Start.
                    if (chSpotSettingsArray[i].SocketTypeEnum == SocketType.Shuko || chSpotSettingsArray[i].SocketTypeEnum == SocketType.Type2)
                    {
                        _useModbusListener = true;
                    }
                    _chargingSpots[i] = new ChargingSpot(chSpotSettingsArray[i], i, ChStatSettings.Current.HasProtectionPins, _lightSignal, _lui, _modbus, _modbusListener, iecVersionInfo);
                    _chargingSpots[i].ProtectionActivated += ChargingSpot_ProtectionActivated;
                    _chargingSpots[i].Socket.CablePluggedInCar += Socket_CablePluggedInCar;
                    _chargingSpots[i].Socket.CablePluggedOutOfCar += Socket_CablePluggedOutOfCar;
                }
                catch (Exception exc)
                {
                    // A failure on any spot aborts construction: the event carries spot 0's status
                    // when that spot already exists, and the device restarts as an error restart,
                    // which counts towards the restart limit.
                    _log.ErrorException("", exc);
                    MonitoringHelper.StoreEvent(EventType.SocketInit, chSpotSettingsArray[i].SocketCode, "Could not initialize socket",
                        this._chargingSpots[0] != null ? (ChargingStatusEnum?)this._chargingSpots[0].ChargingStatus : null);
                    RestartDevice(true, "Could not initialize socket", false);
                    return;
                }
            }
            // Power loss reported by the Modbus listener goes to ModbusListener_PowerLossDetected,
            // which asks OperationsManager to quit.
            _modbusListener.PowerLossDetected += ModbusListener_PowerLossDetected;
            _modbusListener.LoadGuardAlert += ModbusListener_LoadGuardAlert;
            // Socket codes in spot order are passed to the light signal's SetUpChargingSpots.
            string[] chSpotNames = _chargingSpots.Select(cs => cs.Socket.SocketCode).ToArray();
            if (_lightSignal != null)
                _lightSignal.SetUpChargingSpots(chSpotNames);

            // The reader is created for the configured card type and starts listening at once; a
            // failed start is only logged, and later reader errors go through
            // RfidReader_ErrorOccurred.
            if (ChStatSettings.Current.HasRfidReader)
            {
                RfidReader = new EventDrivenRfidReader(ChStatSettings.Current.SupportedRfidCardType);
                RfidReader.CardSwiped += RfidReader_CardSwiped;
                RfidReader.ErrorOccurred += RfidReader_ErrorOccurred;
                bool hasStartedRfid = RfidReader.StartListening("Starting up station");
                _log.Debug("hasStartedRfid = " + hasStartedRfid);
            }
        
            // The LCD pulls its left text from spot 0 and its right text from spot 1 when present;
            // it can also call NewSoftwareInstallationCheck through the hook set next.
            LcdHelper.LeftTextMethod = _chargingSpots[0].GetStatusForLcd;
            if (NrOfChSpots > 1)
                LcdHelper.RightTextMethod = _chargingSpots[1].GetStatusForLcd;
            LcdHelper.NewSoftwareInstallationCheck = NewSoftwareInstallationCheck;
            // MonitoringHelper calls these back when the server replaces a temporary user or
            // charging ID with a real one.
            MonitoringHelper.SetMethodsToUpdateTemporaryIds(UpdateTemporaryUserId, UpdateTemporaryChargingId);
        }

        /// <summary>
        /// Treats a monitoring-side configuration change as an update without restart, then
        /// triggers a report at once so the recomputed reporting intervals are used from this tick
        /// on.
        /// </summary>
        private void MonitoringHelper_ConfigUpdated(object sender, EventArgs e)
        {
            _log.Info("Station.MonitoringHelper_ConfigUpdated called.");
            ConfigUpdateRequest request = new ConfigUpdateRequest();
            request.WasConfigUpdated = true;
            HandleConfigUpdate(request);
            TriggerReportingTimer("MonitoringHelper_ConfigUpdated");
        }

        private void ModbusListener_LoadGuardAlert(object sender, ModbusListener.LoadGuardAlertEventArgs e)
        {
        }

        /// <summary>
        /// Power loss from the Modbus listener is passed to OperationsManager.Quit with true rather
        /// than handled here.
        /// </summary>
        private void ModbusListener_PowerLossDetected(object sender, EventArgs e)
        {
            OperationsManager.Instance.Quit(true, "Station - PowerLoss was reported by ModbusListener");
        }

        /// <summary>
        /// Replaces a temporary user ID wherever it still appears: the orphan session, the
        /// persisted current charging data and each spot's session. Each match also gets the real
        /// identification ID and loses its temporary flag, so a repeated call with the same
        /// temporary ID changes nothing. For temporary 5 and real 1234, only entries still flagged
        /// temporary with UserId 5 are rewritten.
        /// </summary>
        public void UpdateTemporaryUserId(int temporaryUserId, int realUserId, int realIdentificationId)
        {
            _log.Debug("Station.UpdateTemporaryUserId(temporaryUserId={0}, realUserId={1} realIdentificationId={2}", temporaryUserId, realUserId, realIdentificationId);
            // Copied to a local so the field being cleared by another thread between the null
            // check and the updates does not matter.
            UserSession orphan = _orphanUserSession;
            if (orphan != null)
            {
                if (orphan.IsTemporaryUserId && orphan.UserId == temporaryUserId )
                {
                    _log.Debug("Station.UpdateTemporaryUserId is updating userId in OrphanUserSession");
                    orphan.UserId = realUserId;
                    orphan.UserIdentificationId = realIdentificationId;
                    orphan.IsTemporaryUserId = false;
                }
            }

            foreach (CurrentChargingData chargingData in StationState.Current.CurrentChargingData)
            {
                if (chargingData.IsTemporaryUserId && chargingData.UserId == temporaryUserId)
                {
                    _log.Debug("Station.UpdateTemporaryUserId is updating userId in CurrentChargingData");
                    chargingData.UserId = realUserId;
                    chargingData.UserIdentificationId = realIdentificationId;
                    chargingData.IsTemporaryUserId = false;
                }
            }

            foreach (ChargingSpot chSpot in _chargingSpots)
            {
                if (chSpot.UserSession != null  && chSpot.UserSession.IsTemporaryUserId && chSpot.UserSession.UserId == temporaryUserId)
                {
                    _log.Debug("Station.UpdateTemporaryUserId is updating userId in Charging spot {0}" , chSpot.Socket.SocketCode);
                    chSpot.UserSession.UserId = realUserId;
                    chSpot.UserSession.UserIdentificationId = realIdentificationId;
                    chSpot.UserSession.IsTemporaryUserId = false;
                }
            }
        }
        /// <summary>
        /// Same three places as UpdateTemporaryUserId, for the charging ID; entries whose charging
        /// ID is no longer flagged temporary are left alone.
        /// </summary>
        public void UpdateTemporaryChargingId(int temporaryChargingId, int realChargingId)
        {
            _log.Debug("Station.UpdateTemporaryChargingId(temporaryChargingId={0}, realChargingId={1}" , temporaryChargingId, realChargingId);

            UserSession orphan = _orphanUserSession;
            if (orphan != null)
            {
                if (orphan.IsTemporaryChargingId && orphan.ChargingId == temporaryChargingId)
                {
                    _log.Debug("Station.UpdateTemporaryChargingId is updating chargingId in OrphanUserSession");
                    orphan.ChargingId = realChargingId;
                    orphan.IsTemporaryChargingId = false;
                }
            }

            foreach (CurrentChargingData chargingData in StationState.Current.CurrentChargingData)
            {
                if (chargingData.IsTemporaryChargingId && chargingData.ChargingId == temporaryChargingId)
                {
                    _log.Debug("Station.UpdateTemporaryChargingId is updating chargingId in CurrentChargingData");
                    chargingData.ChargingId = realChargingId;
                    chargingData.IsTemporaryChargingId = false;
                }
            }

            foreach (ChargingSpot chSpot in _chargingSpots)
            {
                if (chSpot.UserSession != null && chSpot.UserSession.IsTemporaryChargingId && chSpot.UserSession.ChargingId == temporaryChargingId)
                {
                    _log.Debug("Station.UpdateTemporaryChargingId is updating chargingId in Charging spot {0}", chSpot.Socket.SocketCode);
                    chSpot.UserSession.ChargingId = realChargingId;
                    chSpot.UserSession.IsTemporaryChargingId = false;
                }
            }
        }

        /// <summary>
        /// Any processing error in the database queue is handled as critical: the station goes out
        /// of order and Modbus logging is turned off.
        /// </summary>
        private void DatabaseQueue_ProcessingError(object source, DatabaseQueue.ProcessingErrorArgs args)
        {
            _log.Fatal("Processing error in DatabaseQueue. Will take the station out of order... " + args.Exception.ToString());
            TakeOutOfOrder(true, EventType.DatabaseQueueShudDown, "Processing error in Database queue");
        }

        /// <summary>
        /// Recovers the RFID reader by stopping it, waiting 3 s and starting it again. COM-port
        /// open failures are counted, and from the sixth in a row the handler only records an event
        /// and leaves the reader stopped. If recovery itself throws, the device restarts as an
        /// error restart.
        /// </summary>
        void RfidReader_ErrorOccurred(object sender, Peripherals.Rfid.ErrorEventArgs e)
        {
            try
            {
                if (_isOutOfOrder) return;
                _log.ErrorException("RfidReader_ErrorOccurred ", e.Exception);
                // Only consecutive COM-port failures accumulate; e.g. five port failures, one
                // other error, then a port failure give a count of 1.
                if (e.Exception is CannotOpenComPortException)
                    _cannotOpenComPortExceptions++;
                else
                    _cannotOpenComPortExceptions = 0;
                if (_cannotOpenComPortExceptions > 5)
                {
                    MonitoringHelper.StoreEvent(EventType.RfidError, "",
                        "Exceeded allowed number of errors (" + _cannotOpenComPortExceptions + ") while opening COM port for RFID.", 
                        _chargingSpots[0].ChargingStatus);
                    return;
                }
                if (_isStationStopping) return;
                MonitoringHelper.StoreEvent(EventType.RfidError, "", "", _chargingSpots[0].ChargingStatus);
                if (RfidReader.IsListening)
                {
                    RfidReader.StopListening("Error occurred");
                }

                // The stopping flag is checked before and after the 3 s sleep so a shutdown that
                // began meanwhile is not undone by restarting the reader.
                if (_isStationStopping) return;
                Thread.Sleep(3000);
                if (_isStationStopping) return;
                RfidReader.StartListening("Restarting due to error");
            }
            catch (Exception exc)
            {
                _log.ErrorException("Could not fix RFID reader error.", exc);
                MonitoringHelper.StoreEvent(EventType.RfidError, "", "Could not fix RFID reader error.", _chargingSpots[0].ChargingStatus);
                RestartDevice(true, "Could not fix RFID reader error.", false);
            }
        }

        /// <summary>
        /// Handles a card swipe on the reader's thread. Swipes during a running authentication are
        /// ignored. Without required authentication the card is only looked up locally. With no
        /// session on spot 0 the swipe starts authentication; with a session there, the owner's
        /// card acts as a stop card and any other card is refused with three beeps.
        /// </summary>
        void RfidReader_CardSwiped(object sender, CardSwipedArgs e)
        {
            if (_isOutOfOrder) return;
            // Collects one letter per branch taken and is logged with any exception, e.g. "ADF"
            // means the owner's card was swiped on an occupied spot 0.
            string path = "A";
            try
            {
                Utils.Info(_log, "Card serial: " + e.CardNumber);
                lock (_lockActiveAuthentication)
                {
                    if (_isAuthenticating)
                        return;
                }
                if (!_requiresAuthentication)
                {
                    path += "B";
                    _log.Info("Card was swiped, but authentication is not required. No action will be taken.");

                    try
                    {
                        // Called for its side effect of remembering unknown cards for
                        // GetLastUnknownIdentification; the response is discarded and a failed
                        // lookup is only logged.
                        CheckCardLocally(e.CardNumber);
                    }
                    catch (Exception exc)
                    {
                        _log.ErrorException("", exc);
                    }

                    return;
                }
                // Only spot 0 is considered. No session on it means this swipe is a login, or a
                // logout of an already authenticated orphan session, which AuthenticateUser
                // handles.
                ChargingSpot chSpot = _chargingSpots[0];
                UserSession userSession = chSpot.UserSession;
                if (userSession == null)
                {
                    path += "C";
                    AuthenticateUser(e.CardNumber);
                    return;
                }
                else
                {
                    path += "D";
                    // this is covering following case which is not really likely to happen:
                    // third user swipes own card after two other charging spots have active users
                    if (userSession.CardSerial != e.CardNumber)
                    {
                        path += "E";
                        SoundHelper.ShortBeep(3);
                        _log.Info("Card {0} was swiped, but card {1} has an active user session on the charging spot. Authentication declined.",
                            e.CardNumber, userSession.CardSerial);
                        return;
                    }

                    path += "F";
                    MonitoringHelper.StoreEvent(EventType.UserStoppedAuthenticationWithStopCard, chSpot.Socket.SocketCode, "User: " + userSession.FirstName, chSpot.ChargingStatus);
                    // A spot that is charging, finishing, or preparing or prepared for an
                    // authenticated user is stopped through StopCharging. A spot still preparing
                    // without authentication only ends the station's authentication window. In any
                    // other state the spot's session and its persisted charging data are removed
                    // as well, and the UI is refreshed.
                    if (chSpot.ChargingStatus == ChargingStatusEnum.IsCharging
                        || chSpot.ChargingStatus == ChargingStatusEnum.Finishing
                            || chSpot.ChargingStatus == ChargingStatusEnum.IsPreparingAuthenticated
                            || chSpot.ChargingStatus == ChargingStatusEnum.IsPreparedAuthenticated
                        )
                    {
                        chSpot.StopCharging();
                    }
                    else if (chSpot.ChargingStatus == ChargingStatusEnum.IsPreparing)
                    {
                        _log.Info("This user is using charging spot " + chSpot.Socket.SocketCode + ", which is stopping charging");
                        SoundHelper.ShortBeep(3);
                        lock (_lockActiveAuthentication)
                        {
                            IsAuthenticated = false;
                        }
                    }
                    else
                    {
                        _log.Info("This user is using charging spot " + chSpot.Socket.SocketCode + ", but is not charging. We'll end authentication session (if any).");
                        SoundHelper.ShortBeep(3);
                        lock (_lockActiveAuthentication)
                        {
                            IsAuthenticated = false;
                            chSpot.UserSession = null;
                            StationState.Current.RemoveCurrentChargingData(0, _log);
                        }
                        chSpot.RefreshUI("Ended authentication session");
                    }
                }
            }
            catch (Exception exc)
            {
                _log.ErrorException("Path = " + path, exc);
            }
        }

        /// <summary>
        /// is currently called from property CentralSystemCommProtocolEnum.
        /// This is used so that a message can be shown on the LCD display
        /// while waiting for the authentication process to finish. This
        /// process requires communicating with Monitoring Center through 
        /// Web Service, which could be delayed because of a problem communicating
        /// with the cloud.
        /// </summary>
        public bool IsCurrentlyAuthenticatingWithMonitoringCenter { get; set; }

        /// <summary>
        /// Runs the login for a card, or for the free-charging card number when no authentication
        /// is required. A swipe while the orphan session is already authenticated logs the user
        /// out. Otherwise the card is checked with the monitoring center over the configured
        /// protocol, or locally, and on success the orphan session receives the user's data; if
        /// spot 0's cable is already in the car, charging is prepared at once, otherwise the screen
        /// asks for the cable. Everything runs under _lockActiveAuthentication, network call
        /// included.
        /// </summary>
        private void AuthenticateUser(string cardNumber)
        {
            if (_isOutOfOrder) return;
            bool shouldStartCharging = false;

            lock (_lockActiveAuthentication)
	        {
                // The finally below clears this before the charging hand-off, so swipes are
                // accepted again as soon as the check ends.
                _isAuthenticating = true;
                try
                {
                    // A first swipe creates the orphan session; an existing one that is not yet
                    // authenticated, such as one created when the cable was plugged in first, is
                    // reused with its PluggedInSocket.
                    if (OrphanUserSession == null)
                    {
                        OrphanUserSession = new UserSession(_defaultLanguage, _requiresAuthentication);
                    }
                    else if (OrphanUserSession.IsAuthenticated)
                    {
                        LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_AuthenticationCancelled);
                        LcdHelper.TurnOnHalfScreenDisplay();
                        IsAuthenticated = false;
                        _chargingSpots[0].RefreshUI("Second card swipe (logout)");
                        return;
                    }

                    OrphanUserSession.CardSerial = cardNumber;
                    MonitoringHelper.StoreEvent(EventType.CardSwipedOnStation, "", cardNumber, _chargingSpots[0].ChargingStatus);

                    LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_WaitForAuthentication);

                    UserAuthOnResponse authResponse = null;

                    string socketCode = "";
                    if (OrphanUserSession.PluggedInSocket != null)
                        socketCode = OrphanUserSession.PluggedInSocket.SocketCode;

                    Exception caughtException = null;
                    UserAuthOnResponseErrorEnum authErrorEnum = UserAuthOnResponseErrorEnum.NoConnectionToMonitoringCenter;
                    try
                    {
                        // The server call is bracketed by
                        // IsCurrentlyAuthenticatingWithMonitoringCenter and two UI refreshes of
                        // spot 0, and the finally resets the flag even when the call throws.
                        if (ChStatSettings.Current.CommunicateWithMonitoringCenter)
                        {
                            try
                            {
                                IsCurrentlyAuthenticatingWithMonitoringCenter = true;
                                _chargingSpots[0].RefreshUI("Authenticating user with Monitoring Center");
                                switch (ChStatSettings.Current.MonitoringCommunicationProtocol)
                                {
                                    case CentralSystemCommProtocolEnum.Zenvibex1_0:
                                        authResponse = MonitoringHelper.AuthenticateUser(cardNumber, socketCode, "RFID");
                                        break;
                                    case CentralSystemCommProtocolEnum.Ocpp1_5:
                                        authResponse = MonitoringHelper.OCPP1_5_Authorize(cardNumber, IdentificationType.Rfid);
                                        break;
                                    case CentralSystemCommProtocolEnum.OneWay1_0:
                                        authResponse = MonitoringHelper.OneWay1_0_Authenticate(ChStatSettings.Current.StationCode, cardNumber, IdentificationType.Rfid);
                                        break;
                                    // An unknown protocol throws; the catch below turns it into
                                    // the can't-authenticate screen like a network error.
                                    default:
                                        throw new ApplicationException("Can't authenticate user. Unsupported comm protocol: " + ChStatSettings.Current.MonitoringCommunicationProtocol);
                                }
                            }
                            finally
                            {
                                IsCurrentlyAuthenticatingWithMonitoringCenter = false;
                                _chargingSpots[0].RefreshUI("Finished authenticating user with Monitoring Center");
                            }
                        }
                        else
                        {
                            authResponse = CheckCardLocally(cardNumber);
                        }
                        // The response is mapped to an error enum in which NoError and
                        // NoErrorButUserIdIsTemporary are the two success values.
                        authErrorEnum = Utils.GetUserAuthOnResponseErrorEnum(_log, authResponse);
                    }
                    catch (Exception exc)
                    {
                        caughtException = exc;
                    }
                    // An exception ends the attempt with three beeps and an error screen but
                    // leaves the orphan session in place; the finally still clears
                    // _isAuthenticating.
                    if (caughtException != null)
                    {
                        SoundHelper.ShortBeep(3);
                        LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_CantAuthenticate);
                        _log.ErrorException("", caughtException);
                        LcdHelper.TurnOnHalfScreenDisplay();
                        return;
                    }

                    // If the station went out of order during the network call, the result is
                    // abandoned.
                    if (_isOutOfOrder) return;

                    if (authErrorEnum != UserAuthOnResponseErrorEnum.NoError && authErrorEnum != UserAuthOnResponseErrorEnum.NoErrorButUserIdIsTemporary)
                    {
                        SoundHelper.ShortBeep(3);
                        HandleAuthenticationError(authResponse);
                        LcdHelper.TurnOnHalfScreenDisplay();
                        return;
                    }
                    // Authentication starts the expiry window before the session is filled; a
                    // temporary user ID is stored but flagged so UpdateTemporaryUserId can replace
                    // it later.
                    IsAuthenticated = true;
                    bool userIdIsTemporary = false;
                    if (authErrorEnum == UserAuthOnResponseErrorEnum.NoErrorButUserIdIsTemporary)
                        userIdIsTemporary = true;

                    Utils.Debug(_log, "Authenticated user ID: " + authResponse.UserId);
                    OrphanUserSession.FirstName = authResponse.Name;
                    OrphanUserSession.UserId = authResponse.UserId;
                    OrphanUserSession.IsTemporaryUserId = userIdIsTemporary;
                    OrphanUserSession.UserIdentificationId = authResponse.UserIdentificationId;
                    OrphanUserSession.Language = LanguageRes.GetLanguage(authResponse.UICulture);
                    // Only spot 0 is checked for a cable in the car; a session created by plugging
                    // in first already has its socket set.
                    if (_chargingSpots[0].Socket.IsCablePluggedInCar)
                        OrphanUserSession.PluggedInSocket = _chargingSpots[0].Socket;

                    // UserId.Value requires a success response to carry a user ID; without one the
                    // exception is logged by the catch below and shouldStartCharging stays false.
                    shouldStartCharging = ShouldStartChargingAfterAuthentication(OrphanUserSession.PluggedInSocket, authResponse.UserId.Value);
                    Utils.Debug(_log, "shouldStartCharging=" + shouldStartCharging);
                }
                catch (Exception exc)
                {
                    _log.ErrorException("", exc);
                }
                finally
                {
                    _isAuthenticating = false;
                }

                if (_isOutOfOrder) return;
                // The hand-off gives the orphan session to the spot before IsAuthenticated =
                // false, because that setter clears the orphan field; the spot keeps the session
                // while the station's login window closes.
                if (shouldStartCharging)
                {
                    ChargingSpot chSpot = OrphanUserSession.PluggedInSocket.ChargingSpot;
                    chSpot.UserSession = OrphanUserSession;
                    OrphanUserSession = null;
                    IsAuthenticated = false;
                    chSpot.PrepareForCharging("User authenticated");
                }
                else
                {
                    // Without a hand-off spot 0 only refreshes its UI; the authenticated orphan
                    // session waits for Socket_CablePluggedInCar or the expiry timer.
                    this._chargingSpots[0].RefreshUI("User authenticated, but cable is not plugged in");
                }
            }
        }
        /// <summary>
        /// Decides whether an authenticated user may start on the plugged-in socket. No socket:
        /// asks the user to plug in and returns false. Available or Free: true. Authenticate,
        /// IsCharging, IsPreparing, NotWorking or any other state end authentication, restore the
        /// half-screen and show an error; every one of them except NotWorking also records a
        /// logic-error event.
        /// </summary>
        private bool ShouldStartChargingAfterAuthentication(Socket pluggedInSocket, int userId)
        {
            if (_isOutOfOrder) return false;

            bool shouldStartCharging = false;
            string socketCode = "";
            if (pluggedInSocket == null)
            {
                //user has confirmed authentication first
                LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_PlugInCable);
            }
            else
            {
                socketCode = pluggedInSocket.SocketCode;
                ChSpotStatus status = pluggedInSocket.ChargingSpot.GetChSpotStatus();
                string message = "";
                string log = "";
                switch (status.Status)
                {
                    case ChSpotAvailabilityEnum.Available:
                        shouldStartCharging = true;
                        break;
                    case ChSpotAvailabilityEnum.Free:
                        shouldStartCharging = true;
                        break;
                    case ChSpotAvailabilityEnum.Authenticate:
                    case ChSpotAvailabilityEnum.IsCharging:
                    case ChSpotAvailabilityEnum.IsPreparing:
                        //this should not be possible
                        log = "This state shouldn't be possible: cable is plugged in by new user & socket is already in use";
                        _log.Error(log);
                        MonitoringHelper.StoreEvent(EventType.StationLogicError, pluggedInSocket.SocketCode, log, this._chargingSpots[0].ChargingStatus);
                        LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_SocketErrorTryAgain);
                        IsAuthenticated = false;
                        LcdHelper.TurnOnHalfScreenDisplay();
                        shouldStartCharging = false;
                        break;
                    case ChSpotAvailabilityEnum.NotWorking:
                        // FullLcd_SocketNotWorking is a format string whose placeholder receives
                        // the socket code.
                        message = String.Format(CurrentLanguage.FullLcd_SocketNotWorking, pluggedInSocket.SocketCode);
                        LcdHelper.WriteFullScreen(message);
                        IsAuthenticated = false;
                        LcdHelper.TurnOnHalfScreenDisplay();
                        shouldStartCharging = false;
                        break;
                    default:
                        log = "Unexpected state: " + status.Status;
                        _log.Error(log);
                        MonitoringHelper.StoreEvent(EventType.StationLogicError, pluggedInSocket.SocketCode, log, this._chargingSpots[0].ChargingStatus);
                        LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_SocketErrorTryAgain);
                        IsAuthenticated = false;
                        LcdHelper.TurnOnHalfScreenDisplay();
                        shouldStartCharging = false;
                        break;
                }
            }
            return shouldStartCharging;
        }
        /// <summary>
        /// Records a UserNotAuthenticated event and shows a failure screen: a null response gets
        /// the can't-authenticate text, and every non-null error code, unknown user included, gets
        /// the try-again text.
        /// </summary>
        private void HandleAuthenticationError(UserAuthOnResponse authResponse)
        {
            MonitoringHelper.StoreEvent(EventType.UserNotAuthenticated, "", "", _chargingSpots[0].ChargingStatus);
            string text = "";
            if (authResponse == null)
            {
                _log.Error("authResponse is null");
                text = CurrentLanguage.FullLcd_CantAuthenticate;
            }
            else
            {
                _log.Info("authResponse.Error = " + authResponse.Error);
                switch (authResponse.Error)
                {
                    case UserAuthOnResponse.ERROR_UNKNOWN_USER:
                        text = CurrentLanguage.FullLcd_LoginFailedTryAgain;
                        break;
                    default:
                        text = CurrentLanguage.FullLcd_LoginFailedTryAgain;
                        break;
                }
            }
            LcdHelper.WriteFullScreen(text);

        }

        /// <summary>
        /// Looks the card serial up in the local database through a high-priority task on the
        /// database queue and blocks until it ends; a task that did not complete throws. Unknown
        /// cards are remembered with a timestamp and answered as unknown user, active users get a
        /// success response in the default language, and users in any other status are also
        /// answered as unknown.
        /// </summary>
        private UserAuthOnResponse CheckCardLocally(string cardNumber)
        {
            User user = null;
            UserAuthOnResponse response = new UserAuthOnResponse();

            using (DbTaskGetUserByIdentification task = new DbTaskGetUserByIdentification(cardNumber, IdentificationTypeEnum.CardSerial))
            {
                // ExecuteAsync only enqueues the task; WaitForTaskToComplete blocks this thread,
                // and Completed tells a finished task from one that ran out of time.
                DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.High);

                task.WaitForTaskToComplete();

                if (!task.Completed) throw new ApplicationException("DbTaskGetUserByIdentification didn't complete within alloted time");

                user = task.Result;
            }

            if (user == null)
            {
                lock (_lastUnknownSwipedCardStopwatch)
                {
                    // clear values before update, to avoid reading wrong values
                    _lastUnknownSwipedCardStopwatch.Reset();
                    _lastUknownIdentification.Code = cardNumber;
                    _lastUknownIdentification.Type = IdentificationTypeEnum.CardSerial.ToString();
                    _lastUknownIdentification.Timestamp = BaseEntity.DateToString(DateTime.Now);
                    _lastUnknownSwipedCardStopwatch.Start();
                }
                response.Error = UserAuthOnResponse.ERROR_UNKNOWN_USER;
            }
            else if (user.Status == UserStatusEnum.Active)
            {
                response.Error = UserAuthOnResponse.NO_ERROR;
                response.Name = user.Name;
                response.UserId = user.UserId;
                // A local check returns the blank identification marker instead of an
                // identification ID.
                response.UserIdentificationId = UserAuthOnResponse.USER_IDENTIFICATION_BLANK;
                response.UICulture = _defaultLanguage.CultureName;
            }
            else
            {
                response.Error = UserAuthOnResponse.ERROR_UNKNOWN_USER;
            }
            return response;
        }

        /// <summary>
        /// Returns the last unknown card if it was swiped within the past 24 hours, otherwise null;
        /// every unknown swipe restarts the stopwatch, and ClearLastUnknownIdentification stops it.
        /// </summary>
        public IdentificationData GetLastUnknownIdentification()
        {
            lock (_lastUnknownSwipedCardStopwatch)
            {
                if (_lastUnknownSwipedCardStopwatch == null || !_lastUnknownSwipedCardStopwatch.IsRunning)
                    return null;
                // stopwatch is restarted every time swipe is detected
                if (_lastUnknownSwipedCardStopwatch.Elapsed > new TimeSpan(24, 0, 0))
                    return null;
            }
            return _lastUknownIdentification;
        }

        /// <summary>
        /// Stopping the stopwatch makes GetLastUnknownIdentification return null; a fresh object
        /// replaces the old entry instead of blanking its fields.
        /// </summary>
        public void ClearLastUnknownIdentification()
        {
            lock (_lastUnknownSwipedCardStopwatch)
            {
                _lastUnknownSwipedCardStopwatch.Reset();
                _lastUknownIdentification = new IdentificationData();
            }
        }

        /// <summary>
        /// Runtime alerts trigger the same actions as the startup check in the constructor: an
        /// error restart with the alert's reason, or out of order without a critical error.
        /// </summary>
        void Alerter_Alert(object sender, Alerter.AlertEventArgs e)
        {
            if (e.Alert == Alerter.AlertEnum.Restart)
                RestartDevice(true, e.Reason, false);
            else if (e.Alert == Alerter.AlertEnum.OutOfOrder)
                TakeOutOfOrder(false, null, null);
        }
        /// <summary>
        /// Only tells the waiting user when the tripped spot is the one their unassigned orphan
        /// session is plugged into; the socket code fills the message placeholder.
        /// </summary>
        void ChargingSpot_ProtectionActivated(object sender, EventArgs e)
        {
            ChargingSpot chSpot = sender as ChargingSpot;
            if (OrphanUserSession != null && OrphanUserSession.PluggedInSocket == chSpot.Socket)
            {
                LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_SocketNotWorking, chSpot.Socket.SocketCode);
            }
        }

        /// <summary>
        /// Handles a cable plugged into the car. While the spot ignores socket events, the event is
        /// queued for replay if the spot queues events or has a session to resume. Otherwise:
        /// without required authentication charging starts directly or via the free-charging card;
        /// with an authenticated orphan session that session is handed to this spot; else a new
        /// orphan session remembers the socket and the user is asked to log in.
        /// </summary>
        void Socket_CablePluggedInCar(object sender, Socket.SocketEventArgs e)
        {
            _log.Info("CablePluggedInCar IsReplay=" + e.IsReplay);
            if (_isOutOfOrder) return;

            Socket socket = sender as Socket;
            if (socket.ChargingSpot.IsIgnoringSocketEvents)
            {
                if (socket.ChargingSpot.ShouldQueueSocketEvents || socket.ChargingSpot.HasChargingSessionToResume)
                    _lastQueuedSocketEvent = SocketEventType.CablePluggedIn;
            }
            else
            {
                // The spot moves from Available to InUse before the lock is taken and before its
                // availability is read below.
                if (socket.ChargingSpot.ChargingStatus == ChargingStatusEnum.Available)
                    socket.ChargingSpot.SetChargingStatus(ChargingStatusEnum.InUse, "Socket_CablePluggedInCar occured");
                lock (_lockActiveAuthentication)
                {
                    // Repeated inside the lock because TakeOutOfOrder may have run while this
                    // thread waited for it.
                    if (_isOutOfOrder) return;
                    ChSpotStatus status = socket.ChargingSpot.GetChSpotStatus();

                    if (status.Status == ChSpotAvailabilityEnum.Unavailable || status.Status == ChSpotAvailabilityEnum.NotWorking)
                    {
                        _log.Error("Cable plugged in while socket status is " + status.Status);
                        LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_SocketNotWorking, socket.SocketCode);
                        LcdHelper.TurnOnHalfScreenDisplay();
                        return;
                    }

                    // Free charging drops any half-finished authentication first. When
                    // MonitoringHelper.AuthenticateUser is the configured protocol path, the
                    // free-charging card number goes through AuthenticateUser like a swipe, which
                    // takes the same lock again as Monitor locks allow on one thread; other setups
                    // start charging with an anonymous session.
                    if (!_requiresAuthentication)
                    {
                        IsAuthenticated = false;
                        if (ChStatSettings.Current.CommunicateWithMonitoringCenter
                            && ChStatSettings.Current.MonitoringCommunicationProtocol == CentralSystemCommProtocolEnum.Zenvibex1_0)
                        {
                            AuthenticateUser(ChStatSettings.Current.CardNumberForFreeCharging);
                        }
                        else
                        {
                            socket.ChargingSpot.UserSession = new UserSession(_defaultLanguage, false);
                            socket.ChargingSpot.PrepareForCharging("CablePluggedInCar, no authentication required");
                        }
                    }
                    else
                    {
                        // The user logged in first and now plugs in: the orphan session moves to
                        // this spot before IsAuthenticated = false would discard it.
                        if (IsAuthenticated && OrphanUserSession != null && OrphanUserSession.IsAuthenticated)
                        {
                            socket.ChargingSpot.UserSession = OrphanUserSession;
                            OrphanUserSession = null;
                            IsAuthenticated = false;
                            socket.ChargingSpot.PrepareForCharging("CablePluggedInCar and user is authenticated");
                        }
                        else
                        {
                            // Plug-in first: a fresh orphan session, replacing any unauthenticated
                            // one, remembers this socket so a later swipe in AuthenticateUser can
                            // start charging on it.
                            OrphanUserSession = new UserSession(_defaultLanguage, true);
                            OrphanUserSession.PluggedInSocket = socket;

                            string text1 = "";
                            string log = "";
                            // Available or Free prompt a login and mark the spot InUse;
                            // OperationError is only logged and leaves the full screen with an
                            // empty text; any other state is recorded as a logic error with an
                            // error screen.
                            switch (status.Status)
                            {
                                case ChSpotAvailabilityEnum.Available:
                                case ChSpotAvailabilityEnum.Free:
                                    text1 = String.Format(CurrentLanguage.FullLcd_LoginToEnableSocket);
                                    socket.ChargingSpot.SetChargingStatus(ChargingStatusEnum.InUse, "Cable was plugged in car. Authentication is required.");
                                    break;
                                case ChSpotAvailabilityEnum.OperationError:
                                    _log.Warn("Charging station is in state TemporaryError, but cable was plugged in. Ignoring this event.");
                                    break;
                                default:
                                    //this should not be possible
                                    log = "This state shouldn't be possible: user plugged cable in the car, but hasn't authenticated yet & socket is already in use - status code: " + status.Status;
                                    _log.Error(log);
                                    MonitoringHelper.StoreEvent(EventType.StationLogicError, socket.SocketCode, log, this._chargingSpots[0].ChargingStatus);
                                    text1 = CurrentLanguage.FullLcd_SocketErrorTryAgain;
                                    break;
                            }
                            LcdHelper.WriteFullScreen(text1);
                            socket.ChargingSpot.RefreshUI("CablePluggedInCar");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike plug-in, this runs even while the station is out of order, and it queues the
        /// event only when the spot queues socket events. Otherwise a waiting orphan session
        /// forgets this socket, so a later login asks for the cable again, and the spot handles the
        /// unplug and refreshes its UI.
        /// </summary>
        void Socket_CablePluggedOutOfCar(object sender, Socket.SocketEventArgs e)
        {
            Socket socket = sender as Socket;
            _log.Info("CablePluggedOutOfCar IsReplay={0} isIgnoringSocketEvents={1} shouldQueueSocketEvents={2}",
                e.IsReplay, socket.ChargingSpot.IsIgnoringSocketEvents, socket.ChargingSpot.ShouldQueueSocketEvents);
            if (socket.ChargingSpot.IsIgnoringSocketEvents)
            {
                if (socket.ChargingSpot.ShouldQueueSocketEvents)
                    _lastQueuedSocketEvent = SocketEventType.CablePluggedOut;
            }
            else
            {
                if (OrphanUserSession != null && OrphanUserSession.PluggedInSocket == socket)
                    OrphanUserSession.PluggedInSocket = null;
                socket.ChargingSpot.CableUnpluggedFromCar();
                socket.ChargingSpot.RefreshUI("CablePluggedOutOfCar");
            }
        }


        /// <summary>
        /// Needs a fully constructed station, since it reads spot 0 and the Modbus listener. Steps:
        /// certificate policy, startup notice, Modbus listener start, resuming saved sessions, the
        /// optional OCPP meter timer, then the reporting timer.
        /// </summary>
        public void Start()
        {
            // Caps the thread pool at 100 worker and 500 completion-port threads; the timers and
            // queued work items of this class run on it.
            ThreadPool.SetMaxThreads(100, 500);
            _startupWatch.Start();

            _log.Info("CommunicateWithMonitoringCenter = " + ChStatSettings.Current.CommunicateWithMonitoringCenter);
            _log.Info("MonitoringCommunicationProtocol = " + ChStatSettings.Current.MonitoringCommunicationProtocol);
            _log.Info("MonitoringWSAddress = " + ChStatSettings.Current.MonitoringWSAddress);
            _log.Info("MonitoringWSCertificateCheck = " + ChStatSettings.Current.MonitoringWSCertificateCheck);

            // With the OwnCertificate check the trusted server public keys are checked first; the
            // chosen check type is then handed to CertificatePolicySetting.
            if (ChStatSettings.Current.CommunicateWithMonitoringCenter)
            {
                if (ChStatSettings.Current.MonitoringWSCertificateCheck == CertificateCheckEnum.OwnCertificate)
                    OtherSettings.Current.CheckTrustedServerPublicKeys();
                CertificatePolicySetting.SetCertificateCheckType(ChStatSettings.Current.MonitoringWSCertificateCheck);
            }
            if (ChStatSettings.Current.CommunicateWithMonitoringCenter)
            {
                // OCPP 1.5 announces startup with a BootNotification; the other supported
                // protocols, and stations that do not talk to the monitoring center, store a
                // StationStartup event instead.
                switch (ChStatSettings.Current.MonitoringCommunicationProtocol)
                {
                    case CentralSystemCommProtocolEnum.Zenvibex1_0:
                    case CentralSystemCommProtocolEnum.OneWay1_0:
                        MonitoringHelper.StoreEvent(EventType.StationStartup, "", "2.2.3.0 Home", _chargingSpots[0].ChargingStatus);
                        break;
                    case CentralSystemCommProtocolEnum.Ocpp1_5:
                        bool operational = MonitoringHelper.OCPP1_5_SendBootNotification();
                        break;
                    default:
                        _log.Error("This protocol is not currently supported: " + ChStatSettings.Current.MonitoringCommunicationProtocol);
                        break;
                }
            }
            else
                MonitoringHelper.StoreEvent(EventType.StationStartup, "", "2.2.3.0 Home", _chargingSpots[0].ChargingStatus);

            // The listener is started only when a Shuko or Type2 socket was configured, after
            // being told initialisation is complete.
            if (_useModbusListener && _modbusListener != null)
            {
                _log.Info("IEC controller version :: " + _modbusListener.GetIecVersion());
                _modbusListener.InitializationComplete();
                _modbusListener.Start();
            }
            if (!_isOutOfOrder)
            {
                LcdHelper.TurnOnHalfScreenDisplay();
                if (_requiresAuthentication)
                {
                    // Saved sessions are resumed only when authentication is required and the
                    // cable is still in the car; otherwise the saved session and its persisted
                    // charging data are discarded.
                    for (int i = 0; i < _chargingSpots.Length; i++)
                    {
                        if (_chargingSpots[i].HasChargingSessionToResume)
                        {
                            // Before trusting IsCablePluggedInCar, waits up to 3 s, one second per
                            // try, for the Modbus listener's IEC flags; after three tries it
                            // proceeds with whatever flags it has.
                            for (int j = 0; _modbusListener.AreIECFlagsUpToDate == false && j < 3; j++)
                            {
                                _log.Debug("AreIECFlagsUpToDate = false. Waiting 1s...");
                                Thread.Sleep(1000);
                            }
                            _log.Debug("Final: AreIECFlagsUpToDate = " + _modbusListener.AreIECFlagsUpToDate);

                            if (_chargingSpots[i].Socket.IsCablePluggedInCar)
                            {
                                _log.Debug("Station: Socket {0} HasChargingSessionToResume. Cable plugged in.", i + 1);
                                _chargingSpots[i].PrepareForCharging("from Station.Start");
                                OrphanUserSession = null;
                            }
                            else
                            {
                                _log.Debug("Station: Socket {0} HasChargingSessionToResume. Cable NOT plugged in. Charging session will NOT resume.", i + 1);
                                _chargingSpots[i].HasChargingSessionToResume = false;
                                _chargingSpots[i].UserSession = null;
                                StationState.Current.RemoveCurrentChargingData(i, _log);
                            }
                        }
                    }
                }
            }

            if (ChStatSettings.Current.CommunicateWithMonitoringCenter
                && ChStatSettings.Current.MonitoringCommunicationProtocol == CentralSystemCommProtocolEnum.Ocpp1_5)
            {
                // The persisted OCPP sample interval is raised to at least 60 s, e.g. 30 becomes
                // 60 and then 60000 ms, the same floor SetOcpp15MeterValueSampleInterval applies.
                if (StationState.Current.Ocpp15Settings.MeterValueSampleInterval < 60)
                    StationState.Current.Ocpp15Settings.MeterValueSampleInterval = 60;
                _meterValueSampleIntervalMs = StationState.Current.Ocpp15Settings.MeterValueSampleInterval * 1000;
                _ocppMeterValueSampleTimer = new Timer(OcppMeterValueTimer_Tick, null, _meterValueSampleIntervalMs, _meterValueSampleIntervalMs);
            }
            // Due time 0 sends the first report at once; each tick then re-arms the timer as a
            // one-shot with the waiting or charging interval, so the period given here only
            // matters until the first tick.
            _reportingTimer = new Timer(ReportingTimer_Tick, "timer", 0, DataSendingIntervalWhileWaitingInMs);
            Zenvibex.ObraNia.HomeChargingStation.Common.Dal.CachedDb.Instance.RefreshDataAfter(30);
            Utils.Info(_log, "Station started.");
        }

        /// <summary>
        ///  Timer will be rescheduled by other threads. For example,
        ///  we don't want to wait 5 s before reporting that 
        ///  a user ended reservation, but we should trigger
        ///  reporting timer to do its thing.
        /// </summary>
        /// <param name="caller"></param>
        public void TriggerReportingTimer(string caller)
        {
            _log.Debug("TriggerReportingTimer called by " + caller);
            if (_isReportingTimerDisposed)
            {
                _log.Warn("Reporting timer cannot be triggered because it has been disposed");
                return;
            }

            try
            {
                // Due time 0 runs a report now; the period chosen from active sessions lasts only
                // until that tick re-arms the timer as a one-shot.
                int numberOfActiveSessions = _chargingSpots.Where(cs => cs.IsChargingSessionActive()).Count();
                // Locking the timer object serialises this change with a running tick and with
                // disposal.
                lock (_reportingTimer)
                {
                    if (numberOfActiveSessions == 0)
                        _reportingTimer.Change(0, DataSendingIntervalWhileWaitingInMs);
                    else
                        _reportingTimer.Change(0, DataSendingIntervalWhileChargingInMs);
                }
            }
            catch(Exception e)
            {
                Utils.Error(_log, e.ToString());
            }
        }

        /// <summary>
        /// Sends one OCPP MeterValues sample for spot 0. The timer is paused first so a slow meter
        /// read or network call cannot overlap the next tick, and the finally re-arms it only while
        /// monitoring communication is on. The charging ID is sent only once it is no longer
        /// temporary, else null; a null meter reading is logged and still sent.
        /// </summary>
        private void OcppMeterValueTimer_Tick(object notUsed)
        {
            _log.Debug("OcppMeterValueTimer_Tick");
            _ocppMeterValueSampleTimer.Change(-1, -1);
            try
            {
                float? power = _chargingSpots[0].MeterReadingManager.ReadMeterValue(TaskPriority.High);
                if (!power.HasValue)
                {
                    _log.Warn("OcppMeterValueTimer_Tick: ReadMeterValue returned null.");
                }
                UserSession userSession = _chargingSpots[0].UserSession;
                int? chargingId = null;
                if (userSession != null)
                {
                    if (!userSession.IsTemporaryChargingId)
                        chargingId = userSession.ChargingId;
                }
                MonitoringHelper.OCPP1_5_MeterValues(_chargingSpots[0].Socket.SocketCode, chargingId, power, DateTime.Now);
            }
            catch(Exception exc)
            {
                _log.ErrorException("", exc);
              
            }
            finally
            {
                try
                {
                    if (ChStatSettings.Current.CommunicateWithMonitoringCenter)
                        _ocppMeterValueSampleTimer.Change(_meterValueSampleIntervalMs, _meterValueSampleIntervalMs);
                    else
                        _log.Warn("CommunicateWithMonitoringCenter = false. Will not reschedule _ocppMeterValueSampleTimer.");
                }
                catch(Exception exc)
                {
                    _log.ErrorException("Could not reschedule _ocppMeterValueSampleTimer", exc);
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="seconds"></param>
        /// <param name="saveToStationState"></param>
        /// <returns>false if we had to update the value to 60s</returns>
        public bool SetOcpp15MeterValueSampleInterval(int seconds, bool saveToStationState)
        {
            int value;
            bool success = true;
            // Values below 60 s are raised to 60 and the method returns false, e.g. 45 gives a
            // 60000 ms period; 120 is kept and returns true. The running timer takes the new
            // period at once, with due time equal to the period, and the value is persisted only
            // when saveToStationState is true.
            if (seconds < 60)
            {
                _log.Warn("The shortest OCPP MeterValueSampleInterval permitted is 60s. Changing from {0}s to 60s", seconds);
                value = 60;
                success = false;
            }
            else
                value = seconds;

            _log.Info("OCPP MeterValueSampleInterval was set to {0} seconds", value);
            if (saveToStationState)
            {
                StationState.Current.Ocpp15Settings.MeterValueSampleInterval = value;
                StationState.Current.WriteToFile(_log);
            }
            _meterValueSampleIntervalMs = value * 1000;
            lock (_ocppMeterValueSampleTimer)
            {
                _ocppMeterValueSampleTimer.Change(_meterValueSampleIntervalMs, _meterValueSampleIntervalMs);
            }

            return success;
        }

        /// <summary>
        /// Runs a report synchronously on the caller's thread; the tick also re-arms the reporting
        /// timer, so the regular schedule restarts from now.
        /// </summary>
        public void SendReport(object caller)
        {
            ReportingTimer_Tick(caller);
        }

        /// <summary>
        /// This method sends report to monitoring server every DataSendingInterval (it will
        /// not execute if communication is skipped manually). It is also used to trigger process of updating 
        /// reservations, and is called when forcing updating reservations.
        /// </summary>
        /// <param name="caller"></param>
        private void ReportingTimer_Tick(object caller)
        {
            // Records progress through the OneWay branch for the error log, e.g. "A" alone means
            // the OneWay status update call threw.
            string path = "";
            try
            {
                Utils.Info(_log, "Reporting timer tick called by " + caller + "... Operations 2.2.3.0 Home running time: " + _startupWatch.Elapsed);
                // Returning here skips the re-arm in the finally below, so no further report is
                // scheduled.
                if (_isStationStopping) return;

                if (_modbus == null)
                {
                    _log.Warn("ReportingTimer: _modbus has not been created");
                }
                DeleteSchedule deleteSchedule;
                int? chSocketCode = null;
                ChargingModeEnum chargingMode;


                // The whole report, network calls included, runs under the timer lock, so
                // TriggerReportingTimer and DisposeReportingTimer wait until it ends.
                lock (_reportingTimer)
                {
                    _modbus.LogStatistics();
                    _modbusListener.WriteStatistics();
                    DateTime? centralSystemTime = null;

                    // Each protocol yields an optional central-system time: the general status
                    // report returns TstampSynch, OCPP 1.5 asks for the time, and OneWay returns
                    // TimeSync together with schedules, charging mode and a software URL.
                    if (ChStatSettings.Current.CommunicateWithMonitoringCenter)
                    {
                        if (ChStatSettings.Current.MonitoringCommunicationProtocol == CentralSystemCommProtocolEnum.Zenvibex1_0)
                        {
                            ChStatStatusResponse response = SendGeneralReport_Zenvibex1_0();
                            if (response != null)
                                centralSystemTime = response.TstampSynch;
                        }
                        else if (ChStatSettings.Current.MonitoringCommunicationProtocol == CentralSystemCommProtocolEnum.Ocpp1_5)
                        {
                            centralSystemTime = MonitoringHelper.OCPP1_5_GetCentralSystemTime();
                            if (!centralSystemTime.HasValue)
                                _log.Warn("=== centralSystemTime was null");
                        }
                        else if (ChStatSettings.Current.MonitoringCommunicationProtocol == CentralSystemCommProtocolEnum.OneWay1_0)
                        {
                            int idToSend = 0;
                            int chargingIdToSend = 0;
                            if (_chargingSpots[0].UserSession != null)
                            {
                                if (_chargingSpots[0].UserSession.UserId.HasValue)
                                {
                                    chargingIdToSend = _chargingSpots[0].UserSession.UserId.Value;
                                }
                                if (_chargingSpots[0].UserSession.UserIdentificationId.HasValue)
                                {
                                    idToSend = _chargingSpots[0].UserSession.UserIdentificationId.Value;
                                }
                            }
                            path += "A";
                            OneWayStatusUpdateResponse response = MonitoringHelper.OneWay1_0_StatusUpdate(
                                _chargingSpots[0].Socket.SocketCode,
                                _chargingSpots[0].ChargingStatus.ToString(), chargingIdToSend, idToSend,
                                StationState.Current.ChargingMode
                                );
                            path += "B";
                            // Load-profile, delete-schedule and charging-mode updates each have
                            // their own try so one failure does not stop the others or the time
                            // sync.
                            try
                            {
                                if (response.Schedules != null && response.Schedules.Length > 0)
                                {
                                    SetLoadProfile(response.Schedules);
                                }
                            }
                            catch (Exception exc)
                            {
                                _log.ErrorException("Error while setting load profile", exc);
                            }
                            path += "B2";
                            try
                            {
                                if (response.DeleteSchedule != null)
                                {
                                    deleteSchedule = response.DeleteSchedule;
                                    chSocketCode = null;
                                    // An empty socket code deletes by id alone; a non-numeric code
                                    // throws in Convert.ToInt32 and is logged by the catch.
                                    if (!String.IsNullOrEmpty(deleteSchedule.chSocCode))
                                        chSocketCode = Convert.ToInt32(deleteSchedule.chSocCode);
                                    ClearLoadProfile(chSocketCode, deleteSchedule.id);
                                }
                            }
                            catch (Exception exc)
                            {
                                _log.ErrorException("Error while clear load profile", exc);
                            }
                            try
                            {
                                if (response.ChargingMode != null)
                                {
                                    // Any charging-mode value other than Smart's number is treated
                                    // as Immediate.
                                    chargingMode = response.ChargingMode.Value == (int)Common.BE.ChargingModeEnum.Smart
                                        ? Common.BE.ChargingModeEnum.Smart : Common.BE.ChargingModeEnum.Immediate;
                                    _chargingSpots[0].SetChargingMode(chargingMode);
                                }
                            }
                            catch (Exception exc)
                            {
                                _log.ErrorException("Error while setting charging mode", exc);
                            }
                            path += "C";

                            centralSystemTime = response.TimeSync;
                            path += "D";
                            // A software URL queues an install named after its last path segment,
                            // e.g. a URL ending in /pkg.zip gives pkg.zip, while one ending in a
                            // slash yields an empty name and is ignored. QueueSwInstall takes the
                            // station out of order while it downloads.
                            if (!string.IsNullOrEmpty(response.NewSwURL))
                            {
                                QueueSwInstallRequest queueSwInstallRequest = new QueueSwInstallRequest();
                                queueSwInstallRequest.Url = response.NewSwURL;
                                queueSwInstallRequest.ZipFileName = System.IO.Path.GetFileName(response.NewSwURL);
                                if (!string.IsNullOrEmpty(queueSwInstallRequest.ZipFileName))
                                {
                                    QueueSwInstall(queueSwInstallRequest);
                                }
                            }
                        }
                        else
                        {
                            _log.Warn("Sending general report is not implemented for protocol " + ChStatSettings.Current.MonitoringCommunicationProtocol);
                        }
                    }
                    try
                    {
                        // Clock synchronisation runs on a pool thread so it does not hold the
                        // reporting lock; the delegate captures this tick's centralSystemTime.
                        if (centralSystemTime != null)
                            ThreadPool.QueueUserWorkItem(delegate(object e)
                            {
                                try
                                {
                                    Utils.SynchronizeTime(_log, centralSystemTime);
                                }
                                catch (Exception exc)
                                {
                                    _log.ErrorException("", exc);
                                }
                            });
                    }
                    catch (Exception exc)
                    {
                        _log.ErrorException("path = " + path, exc);
                    }
                    finally
                    {
                        // Unless the station is stopping, the timer is re-armed as a one-shot:
                        // charging interval if any spot is charging or finishing, waiting interval
                        // otherwise. With intervals of 10 s and 60 s, one charging spot schedules
                        // the next tick in 10000 ms.
                        if (!_isStationStopping)
                        {
                            int numberOfCharging = _chargingSpots.Where(cs => cs.ChargingStatus == ChargingStatusEnum.IsCharging || cs.ChargingStatus == ChargingStatusEnum.Finishing).Count();

                            int timerPeriod = 0;
                            if (numberOfCharging == 0)
                                timerPeriod = DataSendingIntervalWhileWaitingInMs;
                            else
                                timerPeriod = DataSendingIntervalWhileChargingInMs;
                            lock (_reportingTimer)
                            {
                                _reportingTimer.Change(timerPeriod, -1);
                            }
                            DateTime nextReportingDue = DateTime.Now.AddMilliseconds(timerPeriod);
                            Utils.Debug(_log, "Nxt rpt due: " + nextReportingDue.ToLongTimeString());
                        }
                        else
                            Utils.Debug(_log, "Station is stopping, so we will not schedule another reporting timer");
                    }

                    // Process and memory statistics are logged on each tick that gets this far.
                    RecordSystemHealthStatus();

                    //delete old entities:
                    if (_deletingLogsTimestamp.Date != DateTime.Now.Date)
                    {
                        // Cleanup runs at most once per calendar date, on the first tick after
                        // startup or after the date changes.
                        DeleteOldRecords();
                        DeleteOldLogFiles();
                        _deletingLogsTimestamp = DateTime.Now;
                    }
                }
                _log.Info("Ended ReportingTimer Tick");
            }
            catch (Exception exc)
            {
                _log.ErrorException("path = " + path, exc);
            }
        }

        /// <summary>
        /// 1-0 protocol
        /// </summary>
        /// <returns></returns>
        private ChStatStatusResponse SendGeneralReport_Zenvibex1_0()
        {
            // Builds a station status with one entry per spot and sends it; returns null when the
            // station starts stopping or on any exception, which the caller treats as no time to
            // synchronise.
            ChStatStatusResponse ret = null;
            try
            {
                ChStatStatus chStatStatus = new ChStatStatus();
                chStatStatus.Code = ChStatSettings.Current.StationCode;
                chStatStatus.Door = 0;
                chStatStatus.Moist = 0;
                // Door and Moist are sent as 0; the temperature comes from the Modbus listener and
                // may be null, which the log prints as 0.
                chStatStatus.Temp = _modbusListener.Temperature;
                Utils.Debug(_log, "Temperature: {0}", chStatStatus.Temp ?? 0);

                chStatStatus.Tstamp = Utils.GetTimeStamp();

                Common.MonitoringWS.Socket[] socketsArray = new Common.MonitoringWS.Socket[_chargingSpots.Length];
                           
                for (int i = 0; i < _chargingSpots.Length; i++)
                {
                    socketsArray[i] = new Common.MonitoringWS.Socket();
                    socketsArray[i].Number = _chargingSpots[i].Socket.SocketCode;

                    // The stopping flag is re-checked between meter reads because each read can
                    // take time; a shutdown then abandons the report instead of sending it.
                    if (_isStationStopping) return null;

                    // Optical meters are asked to read their values into cache before the energy
                    // and power reads below.
                    OpticalMeterReadingManager opticalMeterReadingManager = _chargingSpots[i].MeterReadingManager as OpticalMeterReadingManager;
                    if (opticalMeterReadingManager != null)
                        opticalMeterReadingManager.ReadValuesIntoCache();

                    if (_isStationStopping) return null;

                    // Energy is reported only for a charging or finishing spot that has a session,
                    // and power only while charging; both are 0 otherwise.
                    if ((_chargingSpots[i].ChargingStatus == ChargingStatusEnum.IsCharging || _chargingSpots[i].ChargingStatus == ChargingStatusEnum.Finishing)
                        && _chargingSpots[i].UserSession != null)
                        socketsArray[i].CurUserEnergy = _chargingSpots[i].GetChargedAmount2();
                    else socketsArray[i].CurUserEnergy = 0.0d;

                    if (_isStationStopping) return null;

                    if (_chargingSpots[i].ChargingStatus == ChargingStatusEnum.IsCharging)
                        socketsArray[i].CurPower = _chargingSpots[i].MeterReadingManager.LastCurrentPowerValue;
                    else
                        socketsArray[i].CurPower = 0.0d;

                    if (_isStationStopping) return null;

                    socketsArray[i].LoadProfileVal = new Common.MonitoringWS.LoadProfile();
                    socketsArray[i].LoadProfileVal.EnergyActive = _chargingSpots[i].MeterReadingManager.ReadEnergyActive(TaskPriority.High);

                    if (_isStationStopping) return null;

                    socketsArray[i].LoadProfileVal.EnergyReactive = null;

                    if (_isStationStopping) return null;
                    

                    socketsArray[i].LoadProfileVal.Tstamp = _chargingSpots[i].MeterReadingManager.EnergyActiveTimestamp;

                    if (_chargingSpots[i].UserSession != null)
                    {
                        socketsArray[i].ChargId = _chargingSpots[i].UserSession.ChargingId;
                    }

                    // Protection and operation states are sent as their enum numbers; ParkStatId
                    // is fixed at 1.
                    socketsArray[i].ProtStatId = (short)_chargingSpots[i].ProtectionStatus;

                    socketsArray[i].OperStatId = (short)_chargingSpots[i].GetOperationStatus();
                    socketsArray[i].ParkStatId = 1;

                    Utils.Debug(_log, "Socket number: " + socketsArray[i].Number);
                    Utils.Debug(_log, "OperStatId: " + socketsArray[i].OperStatId);
                    Utils.Debug(_log, "CommStatId: " + socketsArray[i].CommStatId);
                    Utils.Debug(_log, "ChargStatId: " + socketsArray[i].ChargStatId);
                }

                chStatStatus.Sockets = socketsArray;
                
                if (_isStationStopping) return null;

                ret = MonitoringHelper.SendStationStatus(chStatStatus);
            }
            catch (Exception e)
            {
                _log.ErrorException("", e);
            }
            return ret;
        }

        /// <summary>
        /// Deletes database records older than 365 days, measured from UTC now, through a
        /// high-priority queue task and waits for it; a timeout and any exception are only logged.
        /// </summary>
        public void DeleteOldRecords()
        {
            TimeSpan eventAgeLimit = new TimeSpan(90, 0, 0, 0); //90 days
            TimeSpan logAgeLimit = new TimeSpan(365, 0, 0, 0);  //365 days
            try
            {
                using (DbTaskDeleteOldRecords task = new DbTaskDeleteOldRecords(TimeZoneRules.NowUTC().Subtract(logAgeLimit)))
                {
                    DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.High);
                    task.WaitForTaskToComplete();
                    if (!task.Completed) _log.Error("DbTaskDeleteOldRecords didn't complete within alotted time");
                }
            }
            catch (Exception e)
            {
                Utils.Error(_log, "Exception when deleting old stuff: " + e.ToString());
            }
        }        

        /// <summary>
        /// Deletes .log and .txt files, case-insensitively, from the log directories without the
        /// install log: anywhere when older than 30 days, and in the last directory also when older
        /// than one day. Other extensions are kept with a warning and missing directories are
        /// skipped; a file last written 2 days ago is deleted only from the last directory.
        /// </summary>
        public void DeleteOldLogFiles()
        {
            _log.Info("Deleting old log files...");
            string[] dirs = Utils.GetLogFileDirs(_log, includeInstLog: false);
            int lastDirIndex = dirs.Length - 1;
            TimeSpan keepFor = new TimeSpan(30, 0, 0, 0);
            TimeSpan keepFor1Day = new TimeSpan(1, 0, 0, 0);
            DateTime borderline = DateTime.Now.Subtract(keepFor);
            DateTime borderline1Day = DateTime.Now.Subtract(keepFor1Day);
            for (int i = 0; i < dirs.Length; i++)
            {
                string currentDir = dirs[i];
                if (!Directory.Exists(currentDir))
                {
                    continue;
                }
                string[] filePaths = Directory.GetFiles(currentDir);
                foreach (string filePath in filePaths)
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    // The extension is the text after the last dot anywhere in the path.
                    string[] pathSplitted = filePath.Split('.');
                    string extension = pathSplitted[pathSplitted.Length - 1].ToLower();
                    if (extension != "log" && extension != "txt")
                    {
                        _log.Warn("Got a non-log file to delete: " + fileInfo.FullName + ". File was NOT deleted.");
                        continue;
                    }

                    if (//for all folders, if log is old --> delete it
                        fileInfo.LastWriteTime < borderline
                        ||
                        //for the last folder, if log is not from today, delete it
                        (i == lastDirIndex && fileInfo.LastWriteTime < borderline1Day)
                        )
                    {
                        TryDelete(fileInfo);
                    }
                }
            }
        }

        /// <summary>
        /// should not be called from reporting timer tick, because it would delete itself
        /// (it does contain "log" in the ending, so it fits the pattern)
        /// </summary>
        public void DeleteAllLogFiles()
        {
            _log.Info("Deleting ALL log files...");
            // Includes the install log directory and deletes every .log or .txt file whatever its
            // age; other files are kept with a warning.
            string[] dirs = Utils.GetLogFileDirs(_log, includeInstLog: true);
            int lastDirIndex = dirs.Length - 1;
            TimeSpan keepFor30days = new TimeSpan(30, 0, 0, 0);
            TimeSpan keepFor1Day = new TimeSpan(1, 0, 0, 0);
            DateTime borderline30Days = DateTime.Now.Subtract(keepFor30days);
            DateTime borderline1Day = DateTime.Now.Subtract(keepFor1Day);
            for (int i = 0; i < dirs.Length; i++)
            {
                string currentDir = dirs[i];
                if (!Directory.Exists(currentDir))
                {
                    continue;
                }
                string[] filePaths = Directory.GetFiles(currentDir);
                foreach (string filePath in filePaths)
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    string[] pathSplitted = filePath.Split('.');
                    string extension = pathSplitted[pathSplitted.Length - 1].ToLower();
                    if (extension != "log" && extension != "txt")
                    {
                        _log.Warn("Got a non-log file to delete: " + fileInfo.FullName + ". File was NOT deleted.");
                        continue;
                    }

                    TryDelete(fileInfo);
                }
            }
        }

        /// <summary>
        /// Clears the read-only attribute first because deleting a read-only file fails; a failure
        /// is logged and the caller goes on with the next file.
        /// </summary>
        void TryDelete(FileInfo fi)
        {
            try
            {
                fi.Attributes = fi.Attributes & ~System.IO.FileAttributes.ReadOnly;
                fi.Delete();
                _log.Info("Deleted log file " + fi.FullName);
            }
            catch (Exception e)
            {
                _log.ErrorException("Problems while deleting " + fi.FullName, e);
            }
        }

        /// <summary>
        /// Enumerates processes, logs thread counts for operations.exe and serviceStarter.exe and
        /// the total over all processes, then a memory report; executable names are compared in
        /// lower case.
        /// </summary>
        void RecordSystemHealthStatus()
        {
            List<ProcEntry> procEntries = new List<ProcEntry>();
            bool retValue = ProcessEnumerator.Enumerate(ref procEntries);
            if (retValue)
            {
                ProcEntry operationProcess = null;
                ProcEntry serviceProcess = null;
                ProcEntry serviceStarterProcess = null;
                UInt32 nrOfThreads = 0;
                foreach (ProcEntry process in procEntries)
                {
                    if (process.ExeName.ToLower() == "operations.exe")
                        operationProcess = process;
                    else if (process.ExeName.ToLower() == "webservice.exe")
                        serviceProcess = process;
                    else if (process.ExeName.ToLower() == "servicestarter.exe")
                        serviceStarterProcess = process;
                    nrOfThreads += process.Threads;
                }

                _log.Info(GetProcessHealthText(operationProcess, "operations.exe"));
                _log.Info(GetProcessHealthText(serviceStarterProcess, "serviceStarter.exe"));
                _log.Info("Total threads running on the system: " + nrOfThreads);
            }
            else
            {
                _log.Error("Could not read process info for SystemHealthStatus");
            }

            Utils.MemoryReport(_log);
        }

        /// <summary>
        /// A process that was not found is reported as not running instead of failing on null.
        /// </summary>
        string GetProcessHealthText(ProcEntry proc, string exeName)
        {
            if (proc == null)
                return exeName + " is not running";

            return exeName + " has " + proc.Threads + " threads";
        }


        /// <summary>
        /// The power management type is taken from spot 0 only.
        /// </summary>
        public ActivePowerManagementTypeResponse GetActivePowerManagementType()
        {
            ActivePowerManagementTypeResponse ret = new ActivePowerManagementTypeResponse();
            ret.PowerManagementType = _chargingSpots[0].ActivePowerManagementType;

            return ret;
        }

        /// <summary>
        /// Charging-plan updates go to spot 0 only.
        /// </summary>
        public void UpdateUserChargingPlan(string reason)
        {
            _chargingSpots[0].UpdateChargingPlan(reason);
        }

        /// <summary>
        /// This method should be returning current data format for other applications to use (via web service).
        /// </summary>
        /// <returns></returns>
        public ChargingReport CreateChargingReport()
        {
            // Describes spot 0 for other applications. Start time, energy, current and power are
            // filled only while a session is charging, preparing or prepared authenticated, or
            // finishing; missing current or power readings become 0 and a missing start time
            // becomes now. Any exception yields null rather than a partial report.
            ChargingReport chargingReport = new ChargingReport();

            try
            {
                ChargingSpot chargingSpot = _chargingSpots[0];
                chargingReport.ChargingStatus = chargingSpot.ChargingStatus;

                if (_lui != null) chargingReport.TouchUiStatus = _lui.GetLastState();
                chargingReport.PowerManagementType = chargingSpot.ActivePowerManagementType;

                if ((chargingReport.ChargingStatus == ChargingStatusEnum.IsCharging
                    || chargingReport.ChargingStatus == ChargingStatusEnum.IsPreparingAuthenticated
                    || chargingReport.ChargingStatus == ChargingStatusEnum.IsPreparedAuthenticated
                    || chargingReport.ChargingStatus == ChargingStatusEnum.Finishing)
                    && chargingSpot.UserSession != null)
                {
                    chargingReport.ChargingStarted = chargingSpot.UserSession.ChargingStartedLocalTime ?? DateTime.Now;
                    chargingReport.ConsumedEnergy = chargingSpot.GetChargedAmount2();
                    chargingReport.Current = _modbusListener.GetCurrent(chargingSpot.Socket.SocketCode) ?? 0F;
                    chargingReport.Power = chargingSpot.MeterReadingManager.ReadCurrentPower(TaskPriority.High) ?? 0F;
                }
            }
            catch (Exception exc)
            {
                _log.ErrorException("CreateChargingReport ", exc);
                chargingReport = null; //this error should not be possible
            }
            return chargingReport;
        }

        /// <summary>
        /// A restart request wins over a plain update. Otherwise settings are reloaded and each
        /// derived static value is rebuilt, then the default language, the authentication
        /// requirement and each spot; the reporting timer keeps its current period until its next
        /// re-arm.
        /// </summary>
        public void HandleConfigUpdate(ConfigUpdateRequest request)
        {
            try
            {
                if (request.NeedsRestart)
                    RestartDevice(false, "Due to configuration update", false);
                else if (request.WasConfigUpdated)
                {
                    ChStatSettings.ReloadCurrent();
                    BlockingTimeBeforeReservation = new TimeSpan(0, ChStatSettings.Current.BlockingTimeBeforeReservation, 0);
                    WarningTimeBeforeReservation = new TimeSpan(0, ChStatSettings.Current.WarningTimeBeforeReservation, 0);
                    WaitingTimeAfterReservationStarted = new TimeSpan(0, ChStatSettings.Current.WaitingTimeAfterReservationStarted, 0);
                    AuthenticationExpiredTime = new TimeSpan(0, 0, ChStatSettings.Current.AuthenticationExpiredTime);
                    DataSendingIntervalWhileChargingInMs = ChStatSettings.Current.DataSendingIntervalWhileCharging * 1000;
                    DataSendingIntervalWhileWaitingInMs = ChStatSettings.Current.DataSendingIntervalWhileWaiting * 1000;
                    LanguageRes.DefaultCulture = ChStatSettings.Current.DefaultCulture;
                    _defaultLanguage = LanguageRes.GetDefaultLanguage();
                    _requiresAuthentication = ChStatSettings.Current.RequiresAuthentication;
                    foreach (ChargingSpot cs in _chargingSpots)
                    {
                        cs.HandleConfigUpdate(ChStatSettings.Current);
                    }
                }
            }
            catch (Exception e)
            {
                _log.ErrorException("HandleConfigUpdate ", e);
            }
        }

        /// <summary>
        /// Returns Busy while another download runs, otherwise claims the download flag, takes the
        /// station out of order and waits 1 s. A URL starts a zip download whose DownloadStopped
        /// event continues in UnzipAndInstall; no URL skips the download and installs the named zip
        /// on a pool thread. Any result other than Ok puts the station back in operation.
        /// </summary>
        public int QueueSwInstall(QueueSwInstallRequest queueSwInstallRequest)
        {
            try
            {
                int ret;
                lock (_lockIsDownloadingSoftware)
                {
                    // The flag is checked and set under one lock so two requests cannot both start
                    // downloading.
                    if (_isDownloadingSoftware)
                    {
                        return (int)QueueSwInstallResponseRetcode.Busy;
                    }
                    _isDownloadingSoftware = true;
                }

                // Resetting a leftover PreparationComplete status keeps
                // NewSoftwareInstallationCheck inactive until this package has been prepared.
                if (StationState.Current.SwInstallation.Status == SwInstallationStatusEnum.PreparationComplete)
                {
                    StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.NotDownloading;
                    _log.Warn("QueueSwInstall: Changed SwInstallation.Status from SwInstallationStatusEnum.PreparationComplete to SwInstallationStatusEnum.NotDownloading");
                }

                _log.Info("QueueSwInstall is trying to stop charging (in case there is any)");
                TakeOutOfOrder(false, null, null);
                System.Threading.Thread.Sleep(1000);

                ret = (int)QueueSwInstallResponseRetcode.TemporaryError;
                
                if (queueSwInstallRequest.Url != null && queueSwInstallRequest.Url != "")
                {
                    try { 
                        Downloader downloader = new Downloader(queueSwInstallRequest.Url, "NANDFlash/Zenvibex/NovaInstalacija/");
                        downloader.DownloadStopped += Downloader_DownloadStopped;
                        ret = downloader.BeginZipDownload();
                        // A failed start releases the flag here; a successful one keeps it until
                        // the finally of UnzipAndInstall.
                        if (ret != (int)QueueSwInstallResponseRetcode.Ok)
                        {
                            lock (_lockIsDownloadingSoftware)
	                        {
                                _isDownloadingSoftware = false;
                            }
                        }
                    }
                    catch(Exception exc)
                    {
                        lock (_lockIsDownloadingSoftware)
                        {
                            _isDownloadingSoftware = false;
                        }
                        _log.ErrorException("" , exc);
                    }
                }
                else
                {
                    ret = (int)QueueSwInstallResponseRetcode.Ok;
                    Downloader.DownloadStoppedEventArgs downloadStoppedEventArgs = new Downloader.DownloadStoppedEventArgs()
                    {
                        ErrorCode = Downloader.InstallationErrorCode.NoError,
                        ErrorMessage = "",
                        ZipFileName = queueSwInstallRequest.ZipFileName
                    };
                    ThreadPool.QueueUserWorkItem(UnzipAndInstall, downloadStoppedEventArgs);
                }
                if (ret != (int)QueueSwInstallResponseRetcode.Ok)
                    PutInOperation(new Common.BE.PutInOperationRequest { ChStatCode = ChStatSettings.Current.StationCode });
                return ret;
            }
            catch (Exception e)
            {
                _log.ErrorException("QueueSwInstall ", e);
                return (int)QueueSwInstallResponseRetcode.TemporaryError;
            }
        }

        void Downloader_DownloadStopped(object sender, Downloader.DownloadStoppedEventArgs e)
        {
            UnzipAndInstall(e);
        }

        /// <summary>
        /// Completes an install after the download: the zip is extracted to the install folder, its
        /// files verified and the zip deleted, then the status becomes PreparationComplete with the
        /// new version and zero installer restarts, and NewSoftwareInstallationCheck reports and
        /// restarts the device. Any failure marks the status, records the error code and puts the
        /// station back in operation. Each status change is written to file before the next step,
        /// and the finally releases the download flag.
        /// </summary>
        void UnzipAndInstall(object args)
        {
            Downloader.DownloadStoppedEventArgs eventArgs = args as Downloader.DownloadStoppedEventArgs;
            try
            {
                Downloader.InstallationErrorCode errorCode = eventArgs.ErrorCode;
                string errorMessage = eventArgs.ErrorMessage;

                if (errorCode == Downloader.InstallationErrorCode.NoError)
                {
                    StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.DownloadComplete;
                    StationState.Current.WriteToFile(_log);
                    Utils.Info(_log, "File saved: {0}. Extracting...", eventArgs.ZipFileName);
                    bool success = Downloader.ExtractZipFile(eventArgs.ZipFileName, "", "NANDFlash/Zenvibex/NovaInstalacija/");
                    bool filesVerified = true;
                    if (success)
                    {
                        filesVerified = Downloader.VerifyFilesExist();
                    }
                    if (success && filesVerified)
                    {
                        Utils.Info(_log, "ZIP extracted and verified. Deleting " + eventArgs.ZipFileName);
                        System.IO.File.Delete(eventArgs.ZipFileName);
                    }
                    else
                    {
                        if (!success)
                        {
                            errorCode = Downloader.InstallationErrorCode.ExtractingZipFileFailed;
                            errorMessage = "Error while extracting files.";
                        }
                        else
                        {
                            errorCode = Downloader.InstallationErrorCode.FileVerificationFailed;
                            errorMessage = "Package contents verification failed.";
                        }
                        StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.Error;
                        StationState.Current.WriteToFile(_log);
                    }
                }
                else
                {
                    StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.DownloadFailed;
                    StationState.Current.WriteToFile(_log);
                }
                if (errorCode == Downloader.InstallationErrorCode.NoError)
                {
                    string newversion = Utils.GetQueuedSwVersion(_log);
                    StationState.Current.SwInstallation.Status = SwInstallationStatusEnum.PreparationComplete;
                    StationState.Current.SwInstallation.NewVersion = newversion;
                    StationState.Current.SwInstallation.InstallerRestarts = 0;
                    StationState.Current.WriteToFile(_log);
                    MonitoringHelper.StoreEvent(EventType.PreparedSoftwareInstallation, "", newversion, _chargingSpots[0].ChargingStatus);

                    NewSoftwareInstallationCheck();
                }
                else
                {
                    MonitoringHelper.StoreEvent(EventType.UnsuccessfulSoftwareInstallation, "", "Error code: " + errorCode + " " + errorMessage, _chargingSpots[0].ChargingStatus);
                    PutInOperation(new Common.BE.PutInOperationRequest { ChStatCode = ChStatSettings.Current.StationCode });
                }
            }
            catch (Exception exc)
            {
                _log.ErrorException("", exc);
            }
            finally
            {
                lock (_lockIsDownloadingSoftware)
                {
                    _isDownloadingSoftware = false;
                }
            }
        }


        /// <summary>
        /// Does nothing unless a prepared install is waiting. Otherwise it records an event, sends
        /// a report synchronously, shows a wait screen, sleeps 10 s and restarts the device for the
        /// installation; the running flag stops later callers, such as the LCD hook set in the
        /// constructor, from repeating this.
        /// </summary>
        public void NewSoftwareInstallationCheck()
        {
            if (StationState.Current.SwInstallation.Status != SwInstallationStatusEnum.PreparationComplete)
                return;
            if (_isNewSoftwareInstallationCheckRunning) return;
            lock (_lockNewSoftwareInstallationCheck)
            {
                _isNewSoftwareInstallationCheckRunning = true;
                MonitoringHelper.StoreEvent(EventType.StatusCallAfterPreparedSoftwareInstallation, "",
                    StationState.Current.SwInstallation.NewVersion, _chargingSpots[0].ChargingStatus);
                ReportingTimer_Tick("NewSoftwareInstallationCheck");
                LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_PleaseWait);
                Thread.Sleep(10000);
                RestartDevice(false, "Software installation", false);
            }
        }

        /// <summary>
        /// Answers 3 while out of order; otherwise the request itself is not inspected and
        /// RemoteStopCharging decides.
        /// </summary>
        public int StopCharging_Zenvibex1_0(StopChargingRequest stopChargingRequest)
        {
            if (_isOutOfOrder) return 3;
            return RemoteStopCharging();
        }

        /// <summary>
        /// Maps spot 0's availability to a return code: Available means not charging, Free or
        /// OperationError idle, Unavailable or NotWorking broken, and any other state is treated as
        /// stoppable. StopCharging is called only then, and a false result turns Ok into
        /// TemporaryError.
        /// </summary>
        public int RemoteStopCharging()
        {
            MonitoringHelper.StoreEvent(EventType.RemoteStopChargingRequestOnStation, "", "",
                _chargingSpots[0].ChargingStatus);

            int ret = 0;
            ChargingSpot chSpot = _chargingSpots[0];
            switch (chSpot.GetChSpotStatus().Status)
            {
                case ChSpotAvailabilityEnum.Available:
                    ret = (int)RemoteStopChargingRetcodeEnum.ChargingIsNotInProgress;
                    break;
                case ChSpotAvailabilityEnum.Free:
                case ChSpotAvailabilityEnum.OperationError:
                    ret = (int)RemoteStopChargingRetcodeEnum.ChargingSpotIsIdle;
                    break;
                case ChSpotAvailabilityEnum.Unavailable:
                case ChSpotAvailabilityEnum.NotWorking:
                    ret = (int)RemoteStopChargingRetcodeEnum.ChargingSpotIsBroken;
                    break;
                default:
                    ret = (int)RemoteStopChargingRetcodeEnum.Ok;
                    break;
            }
            if (ret == (int)RemoteStopChargingRetcodeEnum.Ok)
            {
                bool success = chSpot.StopCharging();
                if (!success)
                    ret = (int)RemoteStopChargingRetcodeEnum.TemporaryError;
            }
            return ret;
        }

        /// <summary>
        /// Records an InternalChargingHandshakingAuthorized event, then decides from the status of
        /// the orphan session's plugged-in socket: Available allows charging; Authenticate,
        /// IsCharging or Free record a logic error; NotWorking or Unavailable show a socket error.
        /// Both refusal groups end authentication, and states not listed return false without a
        /// message.
        /// </summary>
        private bool ShouldStartCharging(Socket pluggedInSocket, int userId)
        {
            if (_isOutOfOrder) return false;

            bool shouldStartCharging = false;

            string pluggedInSocketCode = "";
            if (pluggedInSocket != null)
                pluggedInSocketCode = pluggedInSocket.SocketCode;
            MonitoringHelper.StoreEvent(EventType.InternalChargingHandshakingAuthorized, pluggedInSocketCode, "", this._chargingSpots[0].ChargingStatus);

            ChSpotStatus status = OrphanUserSession.PluggedInSocket.ChargingSpot.GetChSpotStatus();
            string message = "";

            switch (status.Status)
            {
                case ChSpotAvailabilityEnum.Available:
                    shouldStartCharging = true;
                    break;
                case ChSpotAvailabilityEnum.Authenticate:
                case ChSpotAvailabilityEnum.IsCharging:
                case ChSpotAvailabilityEnum.Free:
                    string log = "This state shouldn't be possible: no reservation & cable is plugged in by new user & socket is already in use";
                    _log.Error(log);
                    MonitoringHelper.StoreEvent(EventType.StationLogicError, pluggedInSocket.SocketCode, log, this._chargingSpots[0].ChargingStatus);
                    LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_SocketErrorTryAgain);
                    IsAuthenticated = false;
                    LcdHelper.TurnOnHalfScreenDisplay();
                    shouldStartCharging = false;
                    break;
                case ChSpotAvailabilityEnum.NotWorking:
                case ChSpotAvailabilityEnum.Unavailable:
                    message = String.Format(CurrentLanguage.FullLcd_SocketNotWorking);
                    LcdHelper.WriteFullScreen(message);
                    IsAuthenticated = false;
                    LcdHelper.TurnOnHalfScreenDisplay();
                    shouldStartCharging = false;
                    break;
            }

            return shouldStartCharging;
        }

        /// <summary>
        /// Joins socket codes with ", ", e.g. codes 1 and 2 give "1, 2"; an empty list gives an
        /// empty string.
        /// </summary>
        string GetSocketNames(List<ChargingSpot> chSpots)
        {
            string socketNames = "";
            foreach (ChargingSpot chSpot in chSpots)
            {
                if (socketNames == "")
                    socketNames = chSpot.Socket.SocketCode;
                else
                    socketNames += ", " + chSpot.Socket.SocketCode;
            }
            return socketNames;
        }

        /// <summary>
        /// Returns, in spot order, the spots whose availability is exactly Available; Free spots
        /// are not included.
        /// </summary>
        private List<ChargingSpot> GetAvailableChargingSpots()
        {
            List<ChargingSpot> ret = new List<ChargingSpot>();
            foreach (ChargingSpot chargingSpot in _chargingSpots)
            {
                ChSpotStatus status = chargingSpot.GetChSpotStatus();

                if (status.Status == ChSpotAvailabilityEnum.Available)
                    ret.Add(chargingSpot);
            }
            return ret;
        }

        /// <summary>
        /// Exact, case-sensitive match on the socket code; null when nothing matches, which
        /// RemoteStartCharging reports as an illegal socket code.
        /// </summary>
        private ChargingSpot GetChargingSpotBySocketCode(string socketCode)
        {
            var chSpot = _chargingSpots.Where(cs => cs.Socket.SocketCode == socketCode).FirstOrDefault();
            return chSpot;
        }

        /// <summary>
        /// If the station protection circuit has been activated
        /// </summary>
        public void PowerLoss()
        {
            // Serialised by its own lock. The station is marked stopping and the reporting timer
            // disposed before the Modbus listener and Modbus are stopped; spots get PowerLoss only
            // if the station was not already out of order. The finally logs, suspends Windows and
            // exits the application even when a step threw.
            lock (_lockPowerLoss)
            {
                try
                {
                    Utils.Info(_log, "Station Power Loss Procedure starting...");
                    _isStationStopping = true;
                    DisposeReportingTimer();
                    _modbusListener.IsStationOutOfOrder = true;
                    _modbusListener.Stop();
                    _modbus.BeginStopping();
                    if (!_isOutOfOrder)
                    {
                        _isOutOfOrder = true; //because TempHash will try to read when charging is stopped due to lost connection with modbus
                        for (int i = 0; i < _chargingSpots.Length; i++)
                        {
                            if (_chargingSpots[i] != null)
                                _chargingSpots[i].PowerLoss();
                        }
                    }
                    _modbus.Close();
                    _modbus.Dispose();
                    if (_authenticationTimer != null)
                        _authenticationTimer.Dispose();

                    if (RfidReader != null)
                        RfidReader.StopListening("Power loss");
                    if (_lightSignal != null && !_isLightSignalDisposed)
                        _lightSignal.Dispose();

                    Zenvibex.ObraNia.HomeChargingStation.Common.Dal.CachedDb.Instance.Dispose();
                    SoundHelper.DisposeResources();
                    LcdHelper.DisposeResources();
                    TemperatureManager.ReleaseResources();
                }
                catch (Exception exc)
                {
                    _log.ErrorException("", exc);
                }
                finally
                {
                    Utils.Info(_log, "Station Power Loss Procedure Finished");
                    Utils.SuspendWindows(_log);
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Aplicable for any malfunction, not just power loss. Stops charging if 
        /// its already in process, update status on the LCD and socket and
        /// block possiblity of any further charging. Has to be event-driven because
        /// if there is power loss, we want to record that event. Next
        /// time we start application, this method will be called.
        /// </summary>
        public void TakeOutOfOrder(bool withCriticalError, EventType? eventType, string eventMessage)
        {
            // A second call only repeats the unplug-from-power screen. The first call ends any
            // authentication, takes each existing spot out of operation with the given error
            // details, tells the Modbus listener, turns the light signal to its red circle, stops
            // the RFID reader and records StationOutOfOrder; exceptions are logged and the lock is
            // released.
            lock (_lockTakeOutOfOrder)
            {
                try
                {
                    if (withCriticalError)
                    {
                        Utils.Info(_log, "TakeOutOfOrder Started due to critical error");
                        if (_modbus != null) //can be null before startup
                            _modbus.EnableLogging = false; //don't print to log file 
                    }
                    else
                        Utils.Info(_log, "TakeOutOfOrder Started");

                    if (_isOutOfOrder)
                    {
                        Utils.Info(_log, "Station was already out of order.");
                        LcdHelper.WriteFullScreen(CurrentLanguage.FullLcd_UnplugFromPowerSupply);
                        return;
                    }
                    // The flag is set before the slower steps below, so handlers that check it
                    // return early while the spots are still being taken out of operation.
                    _isOutOfOrder = true;  
                    
                    //user does not need to rehandshake cable, otherwise something goes
                    //wrong with error recovery -> charging can't be resumed. TakeOutOfOrder
                    //doesn't seem so serious so that user should rehandshake a cable (in case
                    //he swithed it out)

                    lock (_lockActiveAuthentication)
                    {
                        _isAuthenticating = false;
                        if (IsAuthenticated)
                            IsAuthenticated = false;
                    }

                    if (_chargingSpots != null)
                    {
                        for (int i = 0; i < _chargingSpots.Length; i++)
                        {
                            if (_chargingSpots[i] != null)
                                _chargingSpots[i].TakeOutOfOperation(withCriticalError, eventType, eventMessage);
                        }
                    }

                    if (_modbusListener != null)
                        _modbusListener.IsStationOutOfOrder = true;
                    if (_lightSignal != null)
                        _lightSignal.RedCircle();

                    if (RfidReader != null)
                        RfidReader.StopListening("TakeOutOfOrder");
                    MonitoringHelper.StoreEvent(EventType.StationOutOfOrder, "", "", _chargingSpots[0].ChargingStatus);
                }
                catch (Exception exc)
                {
                    _log.ErrorException("", exc);
                }
                Utils.Info(_log, "TakeOutOfOrder Finished");
            }
        }

        /// <summary>
        /// The station code is compared case-insensitively; a mismatch returns IlegalCode and
        /// changes nothing, a match returns 0 after TakeOutOfOrder.
        /// </summary>
        internal int TakeOutOfOperation(TakeOutOfOperationRequest request)
        {
            if (request.ChStatCode.ToLower() != ChStatSettings.Current.StationCode.ToLower())
                return (int)RestartStationRetcodeEnum.IlegalCode;
            TakeOutOfOrder(false, null, null);
            return 0;
        }

        /// <summary>
        /// Undoes TakeOutOfOperation: the station takes cards again and charging spots that are
        /// out of operation become free.
        /// </summary>
        internal int PutInOperation(Common.BE.PutInOperationRequest request)
        {
            // Same case-insensitive code check as TakeOutOfOperation. Spots are put back first,
            // then the flag and the Modbus listener are cleared and an idle RFID reader starts
            // listening. A failure records PutInOperationFailed and returns Periphery.
            if (request.ChStatCode.ToLower() != ChStatSettings.Current.StationCode.ToLower())
                return (int)RestartStationRetcodeEnum.IlegalCode;
            try
            {
                lock (_lockTakeOutOfOrder)
                {
                    Utils.Info(_log, "PutInOperation Started");
                    for (int i = 0; i < _chargingSpots.Length; i++)
                    {
                        if (_chargingSpots[i] != null)
                            _chargingSpots[i].PutInOperation();
                    }
                    _isOutOfOrder = false;
                    if (_modbusListener != null)
                        _modbusListener.IsStationOutOfOrder = false;
                    if (RfidReader != null && !RfidReader.IsListening)
                        RfidReader.StartListening("PutInOperation");
                }
                MonitoringHelper.StoreEvent(EventType.PutInOperationSuccessful, "", "", _chargingSpots[0].ChargingStatus);
                return 0;
            }
            catch (Exception exc)
            {
                _log.ErrorException("PutInOperation failed", exc);
                MonitoringHelper.StoreEvent(EventType.PutInOperationFailed, "", exc.Message, _chargingSpots[0].ChargingStatus);
                return (int)RestartStationRetcodeEnum.Periphery;
            }
        }

        /// <summary>
        /// Marks the station stopping, takes it out of order if needed, stops the Modbus listener
        /// and, only when asked, Modbus itself; then disposes each spot's contactor, the reporting
        /// timer and the light signal, flushes monitoring events, releases shared resources and
        /// stops the database queue. Unlike RestartDevice and PowerLoss it does not exit the
        /// application.
        /// </summary>
        public void Stop(bool beginStoppingModbus)
        {
            Utils.Info(_log, "Station Stopping");
            _isStationStopping = true;
            try
            {              
                if (!_isOutOfOrder)
                    TakeOutOfOrder(false, null, null);
                _modbusListener.Stop();
                if(beginStoppingModbus)
                    _modbus.BeginStopping();

                //it's better not to release contactor resource while the station is shutting down.
                //if resource is release while upper listener is reading value from shared-memory, that would
                //cause memory error.
                for (int i = 0; i < _chargingSpots.Length; i++)
                {
                    _chargingSpots[i].Contactor.Dispose();
                }

                DisposeReportingTimer();
                if (_lightSignal != null && !_isLightSignalDisposed)
                {
                    _lightSignal.TurnCircleOff();
                    _lightSignal.Dispose();
                }

                Zenvibex.ObraNia.HomeChargingStation.Common.Dal.MonitoringHelper.FlushEvents();
                Zenvibex.ObraNia.HomeChargingStation.Common.Dal.CachedDb.Instance.Dispose();
                SoundHelper.DisposeResources();
                LcdHelper.DisposeResources();
                TemperatureManager.ReleaseResources();

                Zenvibex.ObraNia.HomeChargingStation.Common.Dal.DatabaseQueue.Instance.StopProcessingTasks();
            }
            catch (Exception exc)
            {
                _log.ErrorException("", exc);
            }
            Utils.Info(_log, "Station.Stop Finished");
        }


        /// <summary>
        /// Stops and disposes the timer under its own lock and sets the flag so later
        /// TriggerReportingTimer calls skip it; a second call does nothing.
        /// </summary>
        private void DisposeReportingTimer()
        {
            if (!_isReportingTimerDisposed)
            {
                lock (_reportingTimer)
                {
                    _log.Info("Disposing _reportingTimer");
                    _reportingTimer.Change(-1, -1);
                    _reportingTimer.Dispose();
                    _isReportingTimerDisposed = true;
                }
            }
        }

        object _lockRestartDevice = new object();
        /// <summary>
        /// Shows a restart screen, updates the restart counter, records a ShutdownSoftwareRestart
        /// event, stops the station and the database queue, then in finally sends the ARM restart
        /// command, closes Modbus, suspends Windows and exits. The counter grows only for forced
        /// increments or error restarts within 20 minutes of startup, e.g. an error restart after 5
        /// minutes adds 1; any other restart sets it to 0, and the constructor refuses to boot at
        /// 3.
        /// </summary>
        public void RestartDevice(bool dueToError, string explanation, bool forceNrOfRestartsIncrement = false)
        {
            lock (_lockRestartDevice)
            {
                try
                {
                    if (_log == null)
                    {
                        _log = ZenvibexLogger.GetLogger();
                    }

                    LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_StationRestarting);
                    if (forceNrOfRestartsIncrement)
                    {
                        OperationData.NumberOfRestarts += 1;
                    }
                    else
                    {
                        TimeSpan minimumUpTime = new TimeSpan(0, 20, 0); //20 minutes
                        if (dueToError && _startupWatch.Elapsed < minimumUpTime)
                        {
                            OperationData.NumberOfRestarts += 1;
                        }
                        else
                            OperationData.NumberOfRestarts = 0;
                    }
                    Utils.Info(_log, "RestartDevice Started");
                    string log = "";
                    if (dueToError)
                        log = "Restart due to error: " + explanation;
                    else
                        log = "Normal restart: " + explanation;
                    MonitoringHelper.StoreEvent(EventType.ShutdownSoftwareRestart, "", log, _chargingSpots[0].ChargingStatus);


                    Stop(false);
                    DatabaseQueue.Instance.StopProcessingTasks();
                    DatabaseQueue.Instance.Close();
                    DatabaseQueue.Instance.Dispose();
                }
                catch (ThreadAbortException )
                {
                    //quit silently because we're exiting with Environment.Exit() in ServiceStarter
                }
                catch (Exception exc)
                {
                    _log.ErrorException("", exc);
                }
                finally
                {
                    // SendRestartARMCommand returns false on failure; one retry follows and its
                    // result is not checked.
                    if (!_ioController.SendRestartARMCommand())
                    {
                        _ioController.SendRestartARMCommand();
                    }

                    _modbus.BeginStopping();
                    _modbus.Close();
                    _modbus.Dispose();

                    Utils.SuspendWindows(_log);

                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Receives the socket that queued the event. The slot is cleared before the handler runs,
        /// so an event the handler queues again is kept, and the replay is flagged IsReplay for the
        /// logs.
        /// </summary>
        internal void ReplayLastQueuedSocketEvent(object senderSocket)
        {
            if (_lastQueuedSocketEvent == SocketEventType.CablePluggedIn)
            {
                _lastQueuedSocketEvent = null;
                Socket_CablePluggedInCar(senderSocket, new Socket.SocketEventArgs() { IsReplay = true });
            }
            else if (_lastQueuedSocketEvent == SocketEventType.CablePluggedOut)
            {
                _lastQueuedSocketEvent = null;
                Socket_CablePluggedOutOfCar(senderSocket, new Socket.SocketEventArgs() { IsReplay = true });
            }
        }

        /// <summary>
        /// Refuses while out of order, compares the station code case-sensitively, unlike
        /// TakeOutOfOperation, recording a rejected request, and passes the request's user data to
        /// RemoteStartCharging with an empty card serial.
        /// </summary>
        internal int StartCharging_Zenvibex1_0(StartChargingRequest startChargingRequest)
        {
            if (_isOutOfOrder) return (int)RemoteStartChargingRetcodeEnum.OperationError;

            if (startChargingRequest.ChStatCode != ChStatSettings.Current.StationCode)
            {
                int retcode = 0;
                string error = "";
                retcode = (int)RemoteStartChargingRetcodeEnum.IlegalCode;
                error = "Wrong chStatCode";
                MonitoringHelper.StoreEvent(EventType.RemoteStartChargingRequestOnStation, startChargingRequest.ChSocCode,
                    "Return code: " + retcode + " " + error, this._chargingSpots[0].ChargingStatus);
                return retcode;
            }

            return RemoteStartCharging(startChargingRequest.ChSocCode, startChargingRequest.UiCulture, startChargingRequest.Name,
                startChargingRequest.UserId, "", startChargingRequest.UserIdentificationId);
 
        }

        /// <summary>
        /// Two phases. First the target spot's availability is checked; if allowed, the orphan
        /// session is created or reused under the lock, filled with the remote user (user and
        /// identification ID 1 when no user ID is given) and authentication starts, unless the
        /// session already has a user, which means another start is pending. Second, if the orphan
        /// session has a plugged-in socket that may start, it is handed to the target spot and
        /// charging is prepared; otherwise ChargingNotStarted is returned and the user stays
        /// authenticated until a cable is plugged in or the window expires.
        /// </summary>
        public int RemoteStartCharging(string chSocCode, string uiCulture, string firstName, int? userId, string cardSerial, int? userIdentificationId)
        {
            int retcode = 0;
            string error = "";
            MonitoringHelper.StoreEvent(EventType.RemoteStartChargingRequestOnStation, chSocCode, "",
                this._chargingSpots[0].ChargingStatus);

            ChargingSpot chargingSpot = GetChargingSpotBySocketCode(chSocCode);
            if (chargingSpot == null)
            {
                retcode = (int)RemoteStartChargingRetcodeEnum.SocketCodeIsIlegal1234;
                error = "No such socket (" + chSocCode + ")";
            }
            else
            {
                switch (chargingSpot.GetChSpotStatus().Status)
                {
                    // Any state not listed here, such as Available, is accepted as Ok.
                    case ChSpotAvailabilityEnum.Reserved:
                        retcode = (int)RemoteStartChargingRetcodeEnum.ChargingSpotIsReserved;
                        error = "This socket is reserved and blocked";
                        break;
                    case ChSpotAvailabilityEnum.Authenticate:
                    case ChSpotAvailabilityEnum.IsCharging:
                    case ChSpotAvailabilityEnum.IsPreparing:
                    case ChSpotAvailabilityEnum.Free:
                        retcode = (int)RemoteStartChargingRetcodeEnum.SocketIsTakenByOC;
                        error = "Socket is already in use";
                        break;
                    case ChSpotAvailabilityEnum.NotWorking:
                        retcode = (int)RemoteStartChargingRetcodeEnum.SocketIsNotWorking123;
                        error = "Socket is not working";
                        break;
                    default:
                        retcode = (int)RemoteStartChargingRetcodeEnum.Ok;
                        break;
                }
            }

            if (retcode == (int)RemoteStartChargingRetcodeEnum.Ok)
            {
                lock (_lockActiveAuthentication)
                {
                    IsAuthenticated = true;
                    if (_orphanUserSession == null)
                        _orphanUserSession = new UserSession(LanguageRes.GetLanguage(uiCulture), _requiresAuthentication);
                    // A session that already has a user ID belongs to a login or remote start in
                    // progress, so this request is refused.
                    if (_orphanUserSession.UserId == null)
                    {
                        _orphanUserSession.FirstName = firstName;
                        if (userId == null)
                        {
                            _orphanUserSession.CardSerial = cardSerial;
                            _orphanUserSession.UserId = 1;
                            _orphanUserSession.IsTemporaryUserId = false;
                            _orphanUserSession.UserIdentificationId = 1;
                        }
                        else
                        {
                            _orphanUserSession.UserId = userId;
                            _orphanUserSession.IsTemporaryUserId = false;
                            _orphanUserSession.UserIdentificationId = userIdentificationId;
                        }
                        _orphanUserSession.Language = LanguageRes.GetLanguage(uiCulture);
                    }
                    else
                    {
                        retcode = (int)RemoteStartChargingRetcodeEnum.RemoteStartChargingHasNotFinishedYet;
                        error = "Socket is in the process of authentication. Please try later.";
                    }
                }
            }

            if (retcode != (int)RemoteStartChargingRetcodeEnum.Ok)
            {
                MonitoringHelper.StoreEvent(EventType.RemoteStartChargingRequestOnStation, chSocCode,
                    "Return code: " + retcode + " " + error, this._chargingSpots[0].ChargingStatus);
                return retcode;
            }
            else
            {
                lock (_lockActiveAuthentication)
                {
                    // The station may have gone out of order between the two locked sections.
                    if (_isOutOfOrder) return (int)RemoteStartChargingRetcodeEnum.OperationError;

                    try
                    {
                        retcode = (int)RemoteStartChargingRetcodeEnum.ChargingNotStarted;
                        if (_orphanUserSession.PluggedInSocket != null)
                        {
                            bool shouldStartCharging = ShouldStartChargingAfterAuthentication(_orphanUserSession.PluggedInSocket, _orphanUserSession.UserId.Value);
                            if (shouldStartCharging)
                            {
                                retcode = (int)RemoteStartChargingRetcodeEnum.Ok;
                                chargingSpot.UserSession = OrphanUserSession;
                                IsAuthenticated = false;
                                chargingSpot.PrepareForCharging("from RemoteStartCharging");
                            }
                        }
                        return retcode;
                    }
                    catch (Exception exc)
                    {
                        _log.ErrorException("", exc);
                        retcode = (int)RemoteStartChargingRetcodeEnum.TemporaryError;
                        error = "Internal error";
                        MonitoringHelper.StoreEvent(EventType.RemoteStartChargingRequestOnStation, chSocCode,
                            "Return code: " + retcode + " " + error, this._chargingSpots[0].ChargingStatus);

                        return retcode;
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive code check; on a match the restart runs 10 s later on a one-shot timer,
        /// so this call returns 0 before the restart begins. If the timer cannot be created, the
        /// station goes out of order with a critical error and Periphery is returned.
        /// </summary>
        internal int RestartStation(RestartStationRequest request)
        {
            int ret = 0;

            if (request.ChStatCode.ToLower() != ChStatSettings.Current.StationCode.ToLower())
            {
                ret = (int)RestartStationRetcodeEnum.IlegalCode;
            }

            if (ret == 0)
            {
                try
                {
                    _log.Info("RestartStationRequest from web service will be executed after a 10s wait");
                    _restartingTimer = new Timer(RestartStationAction, null, 10000, -1);
                }
                catch (Exception exc)
                {
                    _log.ErrorException("RestartStation failed", exc);
                    MonitoringHelper.StoreEvent(EventType.ReadingFromEEPROM, "", "", this._chargingSpots[0].ChargingStatus);
                    TakeOutOfOrder(true, EventType.ReadingFromEEPROM, "Could not start timer");
                    ret = (int)RestartStationRetcodeEnum.Periphery;
                }
            }
            return ret;
        }

        /// <summary>
        /// Load profile set 
        /// </summary>
        /// <param name="dsmSchedules"></param>
        /// <returns></returns>
        public int SetLoadProfile(DsmSchedule[] dsmSchedules)
        {
            int ret;
            try
            {
                // Returns 0 when DsmScheduleManager accepts the schedules and 1 after logging any
                // exception.
                DsmScheduleManager.Add(dsmSchedules);
                ret = 0;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                ret = 1;
            }
            return ret;
        }

        /// <summary>
        /// A null socket code or id is passed on to DsmScheduleManager.Remove unchanged; returns 0
        /// on success and 1 after logging an exception.
        /// </summary>
        public int ClearLoadProfile(int? ChSocCode, int? id)
        {
            try
            {
                _log.Debug("delete load profile {0} {1}", ChSocCode, id);
                DsmScheduleManager.Remove(ChSocCode, id);
                return 0;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return 1;
            }
        }

        /// <summary>
        /// Callback of the RestartStation timer; it runs as a normal restart, so the restart
        /// counter is set back to 0.
        /// </summary>
        private void RestartStationAction(object notUsed)
        {
            RestartDevice(false, "RestartStation was called through Web Service", false);
        }

        #region IDisposable Members

        /// <summary>
        /// The public method disposes and suppresses finalisation; the finaliser runs the same
        /// cleanup with disposing false.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        ~Station()
        {
            Dispose(false);
        }

        private bool _disposed = false;

        /// <summary>
        /// Guarded by _disposed so the cleanup runs once: each spot, the reporting timer, the
        /// restart timer and the authentication timer, with exceptions from the spots and the last
        /// two timers swallowed. Both the public call and the finaliser take this same path; only
        /// the SuppressFinalize call depends on disposing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _log.Debug("Disposing Station");
                try
                {
                    foreach (ChargingSpot chargingSpot in _chargingSpots)
                    {
                        chargingSpot.Dispose();
                    }
                }
                catch
                { 
                }

                DisposeReportingTimer();
                    
                try
                {
                    if (_restartingTimer != null)
                        _restartingTimer.Dispose();
                }
                catch
                {
                }
                    
                try
                {
                    _authenticationTimer.Dispose();
                }
                catch 
                { 
                }
                
                _disposed = true;
            }
            
            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        private Random _random = new Random();
    }
}
