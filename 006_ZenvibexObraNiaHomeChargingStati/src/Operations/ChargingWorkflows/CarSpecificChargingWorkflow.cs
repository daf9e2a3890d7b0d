/*
 * Runs the start of a charging session on one charging spot in two steps that share one lock.
 * PrepareForCharging checks the user session, reads the meter and cable current, writes the
 * current limit, gets a charging id and signals the car. It then either calls StartCharging at
 * once (iMiEV type, or CarReady already set) or marks the spot as waiting for CarReady.
 * StartCharging switches the contactor on, checks its feedback, records the session and writes the
 * final current limit. Both methods check _emergencyAbort between steps and return early once
 * SetEmergencyAbort has run, and many failure paths cut the allowed current to 0 through the
 * Modbus listener.
 */
using System;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Resources;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;


namespace Zenvibex.ObraNia.HomeChargingStation.Operations.ChargingWorkflows 
{
    /// <summary>
    /// Charging workflow for one spot, where the iMiEV workflow type moves the meter reading and
    /// charging-id steps from PrepareForCharging into StartCharging, after the contactor is on.
    /// </summary>
    class CarSpecificChargingWorkflow : IChargingWorkflow
    {
        /// <summary>
        /// Spot whose status, user session, socket, contactor and display flags both methods read
        /// and change.
        /// </summary>
        ChargingSpot _chargingSpot;
        /// <summary>
        /// Supplies the CarReady flag that decides whether charging starts at once, and
        /// SetMaximumAllowedCurrent(socket, 0), which many failure paths call to drop the allowed
        /// current.
        /// </summary>
        ModbusListener _modbusListener;
        /// <summary>
        /// Read only by PrepareForCharging to pick the iMiEV path; the code after it and
        /// StartCharging read ChStatSettings.Current.Vehicle.ChargingWorkflowType instead.
        /// </summary>
        ChargingWorkflowTypeEnum _chargingWorkflowType;
        /// <summary>
        /// Lock object handed in by the caller, so other code can hold it too. C# locks are
        /// re-entrant, so StartCharging and PrepareForCharging can call each other on the same
        /// thread while it is held.
        /// </summary>
        object _startStopChargingLock;
        /// <summary>
        /// Set only by SetEmergencyAbort and never cleared in this class. Each check of it makes
        /// the running method return at once. In PrepareForCharging it also skips the finally
        /// cleanup, so IsIgnoringSocketEvents can stay true.
        /// </summary>
        bool _emergencyAbort = false;
        /// <summary>
        /// Used by StartCharging for the null-session check, socket locking and the touch UI lock
        /// timer. PrepareForCharging reads ChStatSettings.Current.RequiresAuthentication instead.
        /// </summary>
        bool _requiresAuthentication;
        /// <summary>
        /// Receives the charging id of each session that StartCharging gets through.
        /// </summary>
        LoadProfileWorker _loadProfile;
        /// <summary>
        /// Used for sessions created here and for most screens StartCharging writes.
        /// </summary>
        LanguageRes _defaultLanguage = LanguageRes.GetDefaultLanguage();
        /// <summary>
        /// Limits StartCharging to one retry. It is set before StartCharging goes back to
        /// PrepareForCharging because of a wrong status, and a second wrong status while it is set
        /// restarts the device. It is cleared once the status check passes, or by
        /// ChargeSpotIsBeingReset.
        /// </summary>
        bool _isGoingBackToPrepareCharging = false;
        /// <summary>
        /// Gives the contactor feedback state that StartCharging checks after switching the
        /// contactor on.
        /// </summary>
        SocketControllerStates _socketControllerStates = null;

        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
 
        /// <summary>
        /// Only stores the given objects; nothing is checked or started here.
        /// </summary>
        public CarSpecificChargingWorkflow(ChargingWorkflowTypeEnum chargingWorkflowType, 
                                    ChargingSpot chargingSpot, 
                                    ModbusListener modbusListener, 
                                    object startStopChargingLock, 
                                    bool requiresAuthentication, 
                                    LoadProfileWorker loadProfile,
                                    SocketControllerStates socketControllerStates)
        {
            _chargingSpot = chargingSpot;
            _modbusListener = modbusListener;
            _chargingWorkflowType = chargingWorkflowType;
            _startStopChargingLock = startStopChargingLock;
            _requiresAuthentication = requiresAuthentication;
            _loadProfile = loadProfile;
            _socketControllerStates = socketControllerStates;
        }

        #region IChargingWorkflow Members

        /// <summary>
        /// Set inside the lock by StartCharging and cleared in its finally, but read before the
        /// lock is taken. A true value at entry means another StartCharging held the lock, so this
        /// call may be a duplicate.
        /// </summary>
        bool _isStartingCharging = false;

        /// <summary>
        /// Takes no lock, so it works while PrepareForCharging or StartCharging holds
        /// _startStopChargingLock; they notice at their next check.
        /// </summary>
        public void SetEmergencyAbort()
        {
            _emergencyAbort = true;
        }

        // *************** public methods ****************

        public bool PrepareForCharging(string reason)
        {
            // The whole preparation, including a possible nested StartCharging call, runs under
            // the shared lock.
            lock (_startStopChargingLock)
            {
                // The resume flag is taken and cleared at once, so a failed or aborted attempt
                // won't resume on the next call. The local value goes to AcquireChargingId and
                // StartCharging.
                bool resumeCharging = _chargingSpot.HasChargingSessionToResume;
                _chargingSpot.HasChargingSessionToResume = false;

                _log.Info("PrepareForCharging " + _chargingWorkflowType + " (" + reason + ") resumeCharging: " + resumeCharging);
                _log.Debug("### ChargingSequenceWatch PrepareForCharging: " + Utils.ChargingSequenceWatch.ElapsedMilliseconds);

                // Set for the length of preparation. It is cleared in the catch, and in the
                // finally unless an emergency abort happened.
                _chargingSpot.IsIgnoringSocketEvents = true;

                // Set on error paths that leave an error screen or a dead display, so the finally
                // does not switch the half-screen display back on over it.
                bool displayIsOff = false;
                // Passed to SetChargingStatus for the PreparingForCharging status; only the iMiEV
                // type passes false.
                bool evseIsShowingMessageOnly = true;

                if ( _chargingWorkflowType == ChargingWorkflowTypeEnum.Mitsubishi_iMiEV )
                    evseIsShowingMessageOnly = false;

                try
                {
                    // check if socket is available
                    LcdHelper.WriteFullScreen(_chargingSpot.CurrentLanguage.FullLcd_CheckingSocketStatePleaseWait);

                    #region authentication

                    // With no session, an error status and monitoring event end preparation if
                    // settings demand authentication. Otherwise an anonymous session is created in
                    // the default language. These early returns still run the finally block.
                    if (_chargingSpot.UserSession == null)
                    {
                        if (ChStatSettings.Current.RequiresAuthentication)
                        {
                            _log.Error("PrepareForCharging: UserSession was null, but authentication is required.");
                            var eType = EventType.EvseConfigurationError;
                            string eMessage = "UserSession was null, but authentication is required.";
                            _chargingSpot.SetChargingStatus(
                                ChargingStatusEnum.ChargingErrors,
                                "from PrepareForCharging: UserSession was null, but authentication is required.",
                                false,
                                eType,
                                eMessage);
                            MonitoringHelper.StoreEvent(eType, _chargingSpot.Socket.SocketCode, eMessage, _chargingSpot.ChargingStatus);
                            return false;
                        }
                        else
                        {
                            _log.Error("PrepareForCharging: UserSession was null. Creating new UserSession as authentication is not required.");
                            _chargingSpot.UserSession = new UserSession(_defaultLanguage, false);
                        }
                    }
                    else
                    {
                        // A session without a user id is refused when authentication is required;
                        // otherwise it is filled with user id 1 and the first name "unknown".
                        if (!_chargingSpot.UserSession.UserId.HasValue)
                        {
                            if (ChStatSettings.Current.RequiresAuthentication)
                            {
                                _log.Error("PrepareForCharging: UserSession.UserId was null, but authentication is required.");
                                var eType = EventType.EvseConfigurationError;
                                string eMessage = "UserId was null, but authentication is required.";
                                _chargingSpot.SetChargingStatus(
                                    ChargingStatusEnum.ChargingErrors,
                                    "from PrepareForCharging: UserSession.UserId was null, but authentication is required.",
                                    false,
                                    eType,
                                    eMessage);
                                MonitoringHelper.StoreEvent(eType, _chargingSpot.Socket.SocketCode, eMessage, _chargingSpot.ChargingStatus);
                                return false;
                            }
                            else
                            {
                                _chargingSpot.UserSession.UserId = 1;
                                _chargingSpot.UserSession.FirstName = "unknown";
                            }
                        }
                    }

                    #endregion

                    // A spot left in ChargingFinished is reset before use rather than refused.
                    if (_chargingSpot.ChargingStatus == ChargingStatusEnum.ChargingFinished)
                    {
                        _log.Error("_status should be NotCharging, but was: " + _chargingSpot.ChargingStatus);
                        _chargingSpot.ResetChargingSpot("from PrepareForCharging: ChargingSpot has invalid status (" + _chargingSpot.ChargingStatus + ").");
                    }

                    // NoConnection and OutOfOrder end preparation without changing the status or
                    // writing an event; the finally still runs.
                    if (_chargingSpot.ChargingStatus == ChargingStatusEnum.NoConnection ||
                        _chargingSpot.ChargingStatus == ChargingStatusEnum.OutOfOrder
                        )
                    {
                        return false;
                    }

                    // Only logs whether this is a resumed or a new session; the resume flag takes
                    // effect later.
                    if (resumeCharging)
                    {
                        Utils.Info(_log, "Socket {0}: resume charging session #{1} IsTemporaryChargingId: {2}. User id: {3} IsTemporaryUserId: {4}",
                            _chargingSpot.Socket.SocketCode, 
                            _chargingSpot.UserSession.ChargingId.ToString(),
                            _chargingSpot.UserSession.IsTemporaryChargingId,
                            _chargingSpot.UserSession.UserId,
                            _chargingSpot.UserSession.IsTemporaryUserId);
                    }
                    else
                    {
                        Utils.Info(_log, "Socket {0}: start new charging session. User id: {1} IsTemporaryUserId: {2}",
                            _chargingSpot.Socket.SocketCode,
                            _chargingSpot.UserSession.UserId,
                            _chargingSpot.UserSession.IsTemporaryUserId);
                    }

                    #region Charging status "PreparingForCharging"

                    bool hasError = false;
                    
                    // Stays null for the iMiEV type, which reads the meter in StartCharging once
                    // the contactor is on.
                    float? meterValue = null;

                    if (_chargingWorkflowType != ChargingWorkflowTypeEnum.Mitsubishi_iMiEV) //Not required on Mitsubishi
                    {
                        _chargingSpot.ReadCurrentMeterValue("PrepareForCharging", out meterValue, out hasError);
                        if (hasError)
                        {
                            displayIsOff = true;
                            return false;
                        }
                        // A successful read is taken to give a value, so .Value is read without a
                        // null check.
                        _chargingSpot.UserSession.StartMeterValue = meterValue.Value;
                    }

                    // Checked before the status is set to PreparingForCharging, so an abort here
                    // leaves the earlier status.
                    if (_emergencyAbort)
                    {
                        _log.Warn("PrepareForCharging aborted.");
                        return false;
                    }
                    // PreparingForCharging is the status StartCharging requires; any other status
                    // there makes StartCharging reset the spot and prepare again.
                    _chargingSpot.UserSession.ChargingStartedLocalTime = DateTime.Now;
                    _chargingSpot.SetChargingStatus(ChargingStatusEnum.PreparingForCharging, "Within PrepareForCharging", false, evseIsShowingMessageOnly);


                    _log.Debug("### ChargingSequenceWatch after SetChargingStatus: " + Utils.ChargingSequenceWatch.ElapsedMilliseconds);


                    #endregion

                    #region Read current 

                    // get MAX current

                    short maxCableCurrent;
                    // The iMiEV type uses the spot's own maximum current, cast to short, instead
                    // of reading the cable.
                    if (_chargingWorkflowType == ChargingWorkflowTypeEnum.Mitsubishi_iMiEV)
                    {
                        maxCableCurrent = (short)_chargingSpot.MaxChSpotCurrent;
                    }
                    else
                    {
                        maxCableCurrent = _chargingSpot.ReadMaxCableCurrent("PrepareForCharging", out hasError);
                        if (hasError)
                            return false;

                        // A cable reporting 13 ends preparation with the MaxCableCurrent13A status
                        // and allowed current 0.
                        if (maxCableCurrent == 13)
                        {
                            _chargingSpot.SetChargingStatus(ChargingStatusEnum.MaxCableCurrent13A,
                                "PrepareForCharging aborted because MaxCableCurrent was 13A.");
                            _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                            return false;
                        }

                        if (_emergencyAbort)
                        {
                            _log.Warn("PrepareForCharging aborted.");
                            return false;
                        }
                    }

                    // Stored on the session for use by the current-limit calculation and by later
                    // code.
                    _chargingSpot.UserSession.MaxCableCurrent = maxCableCurrent;

                    #endregion

                    #region Write current to IEC

                    // set iec current limit
                    _chargingSpot.CalcAndSetMaxCurrent(out hasError);
                    // CalcAndSetMaxCurrent writes the limit that the car is offered during
                    // preparation; a write error marks the display as off and ends preparation.
                    if (hasError)
                    {
                        displayIsOff = true;
                        return false;
                    }

                    _log.Debug("### ChargingSequenceWatch after SetMaxCurrent: " + Utils.ChargingSequenceWatch.ElapsedMilliseconds);


                    if (_emergencyAbort)
                    {
                        _log.Warn("PrepareForCharging aborted.");
                        return false;
                    }

                    // An unplugged cable at this point switches the contactor off, unlocks the
                    // socket, drops the session and sets the allowed current to 0.
                    if (_chargingSpot.Socket.IsCablePluggedInCar == false)
                    {
                        string message = "Stopping PrepareForCharging because cable isn't plugged in.";
                        _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, message);
                        _chargingSpot.SetChargingStatus(ChargingStatusEnum.NoVehicle, message, false, true);
                        _chargingSpot.UserSession = null;
                        _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                        return false;
                    }

                    #endregion

                    #region ensure chargingId

                    // The iMiEV type skips this; it gets its charging id in StartCharging.
                    if (_chargingWorkflowType != ChargingWorkflowTypeEnum.Mitsubishi_iMiEV) //Not required on Mitsubishi
                    {
                        EventType? eventType;
                        string eventMessage;
                        // The meter value read above and the resume flag decide whether an id is
                        // created or reused. On error, StopCharging takes the event type and
                        // message that AcquireChargingId returns.
                        _chargingSpot.AcquireChargingId(meterValue, resumeCharging, out hasError, out eventType, out eventMessage);
                        if (hasError)
                        {
                            _chargingSpot.StopCharging(eventType, eventMessage);
                            return false;
                        }
                    }
                    #endregion

                    // Waiting for car to get ready...

                    if (_emergencyAbort)
                    {
                        _log.Warn("PrepareForCharging_Renault aborted.");
                        return false;
                    }

                    // Signals the car for non-iMiEV types; an error here ends preparation with no
                    // further cleanup than the finally block.
                    if (_chargingWorkflowType != ChargingWorkflowTypeEnum.Mitsubishi_iMiEV)
                    {
                        _chargingSpot.SignalCarToGetReady(out hasError);
                        if (hasError)
                            return false;
                    }
                }
                catch (Exception e1)
                {
                    // Any exception ends the attempt in an error state: allowed current 0, an
                    // internal error event, an end-of-charging message, the error screen and a
                    // dropped session. It returns false, and the finally still runs.
                    _log.ErrorException("", e1);
                    var eType = EventType.EvseInternalError;
                    string eMessage = "Exception occurred while preparing for charging";
                    _chargingSpot.SetChargingStatus(ChargingStatusEnum.ChargingErrors, "Exception in PrepareForCharging", false, eType, eMessage);
                    _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                    MonitoringHelper.StoreEvent(eType, _chargingSpot.Socket.SocketCode, eMessage, _chargingSpot.ChargingStatus);
                    _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "PrepareForCharging exception");
                    LcdHelper.WriteFullScreen(_chargingSpot.CurrentLanguage.FullLcd_StationError);
                    _chargingSpot.UserSession = null;
                    displayIsOff = true;
                    _chargingSpot.IsIgnoringSocketEvents = false;
                    return false;
                }
                finally
                {
                    #region finally

                    // Runs on every exit from the block above, including early returns. It is
                    // skipped in full once an emergency abort was seen.
                    try
                    {
                        if (_emergencyAbort == false)
                        {
                            // Socket events are handled again from here on.
                            _chargingSpot.IsIgnoringSocketEvents = false;

                            // An unplugged cable found here overrides whatever status the block
                            // above left and drops the session.
                            if (_chargingSpot.Socket.IsCablePluggedInCar == false)
                            {
                                _chargingSpot.IsWaitingForCarReady = false;
                                string message = "Cable was not plugged in during PrepareForCharging";
                                _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, message);
                                _chargingSpot.SetChargingStatus(ChargingStatusEnum.NoVehicle, message);
                                _chargingSpot.UserSession = null;
                                if (displayIsOff == false) LcdHelper.TurnOnHalfScreenDisplay();
                            }
                            else
                            {
                                // If the car was told to get ready and has not answered, the
                                // display is left alone while waiting.
                                if (_chargingSpot.IsWaitingForCarReady)
                                {
                                    Utils.Info(_log, "Waiting for CarReady event");
                                }
                                else
                                {
                                    // ready to go
                                    // do not touch display unless it's already on
                                    if (displayIsOff == false) LcdHelper.TurnOnHalfScreenDisplay();
                                }
                            }
                        }
                    }
                    catch (Exception e2)
                    {
                        _log.ErrorException("Exception within finally clause!", e2);
                    }

                    #endregion
                }

                // This block runs only when the main block neither returned nor threw. The
                // contactor step then depends on CarReady or the iMiEV type.
                bool turnContactorOn = false;
                // Reached only after the main block completed. For iMiEV the contactor step runs
                // at once; otherwise it runs only if CarReady is already set.
                try
                {
                    // Once we stopped waiting for CarReady signal - turn contactor ON.
                    if (ChStatSettings.Current.Vehicle.ChargingWorkflowType == ChargingWorkflowTypeEnum.Mitsubishi_iMiEV)
                    {
                        // The iMiEV type never waits for CarReady.
                        _chargingSpot.IsWaitingForCarReady = false;
                        turnContactorOn = true;
                    }
                    else
                    {
                        if (_modbusListener.CarReady)
                            turnContactorOn = true;
                    }                        

                    if (turnContactorOn)
                    {
                        _log.Debug("### ChargingSequenceWatch 3 [before StartCharging]: " + Utils.ChargingSequenceWatch.ElapsedMilliseconds);
                        // Nested call under the same lock; the spot is now in
                        // PreparingForCharging, so StartCharging's status check passes.
                        StartCharging("PrepareForCharging", resumeCharging);
                    }
                    else
                    {
                        // Without CarReady, the spot is marked as waiting, and StartCharging is
                        // left to a later caller.
                        LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_WaitingForCarReady);
                        LcdHelper.TurnOnHalfScreenDisplay();
                        _chargingSpot.IsWaitingForCarReady = true;
                    }
                }
                catch (Exception e3)
                {
                    // Exceptions here, including those from StartCharging's finally, are only
                    // logged, and the method still returns true.
                    _log.ErrorException("", e3);
                }
        
                // True means preparation finished, not that charging started.
                return true;
            }
        }

        /// <summary>
        /// Clears the single-retry guard so the next wrong status in StartCharging is retried
        /// again.
        /// </summary>
        public void ChargeSpotIsBeingReset()
        {
            _isGoingBackToPrepareCharging = false;
        }

        /// <summary>
        /// Starts charging after PrepareForCharging. resumeCharging decides whether the session is
        /// written to StationState and is passed to AcquireChargingId on the iMiEV path.
        /// </summary>
        public void StartCharging(string caller, bool resumeCharging)
        {
            // Set when another StartCharging was running at entry; a later duplicate then returns
            // if the spot is already Charging.
            bool waitedForLock = false;
            bool chargingSuccesfulyStarted = false;

            // this is for watching whenever StartCharging is called twice in parallel.
            // if this ever happens, we abort any further execution as we knoe that StartCharging was already executed once.
            if (_isStartingCharging)
                waitedForLock = true;

            // Blocks behind a running PrepareForCharging or StartCharging on another thread; on
            // the same thread it re-enters.
            lock (_startStopChargingLock)
            {
                _isStartingCharging = true;

                #region StartCharging

                bool displayIsOff = false;
                string message;
                try
                {
                    string msg = "StartCharging started (caller: " + caller + ", waitedForLock: " + waitedForLock + ")";
                    _log.Info(msg);

                    // Example: a CarReady handler and PrepareForCharging both call StartCharging.
                    // The second waits, finds Charging and returns, while its finally still clears
                    // the flags and triggers reporting.
                    if (waitedForLock)
                    {
                        if (_chargingSpot.ChargingStatus == ChargingStatusEnum.Charging)
                        {
                            _log.Warn("StartCharging has already sucessfuly executed. Aborting.");
                            return;
                        }
                    }

                    // Every early return in this block still runs the finally below, which clears
                    // _isStartingCharging and IsWaitingForCarReady.
                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging aborted.");
                        return;
                    }

                    #region authentication

                    // Only a missing session is checked here, not a missing user id. Without
                    // required authentication an anonymous session is created.
                    if (_chargingSpot.UserSession == null)
                    {
                        if (_requiresAuthentication)
                        {
                            _log.Error("StartCharging: UserSession was null, but authentication is required.");
                            var eType = EventType.EvseConfigurationError;
                            string eMessage = "UserSession was null, but authentication is required.";
                            _chargingSpot.SetChargingStatus(
                                ChargingStatusEnum.ChargingErrors,
                                "from StartCharging: UserSession was null, but authentication is required.",
                                false,
                                eType,
                                eMessage);
                            MonitoringHelper.StoreEvent(eType, _chargingSpot.Socket.SocketCode, eMessage, _chargingSpot.ChargingStatus);
                            return;
                        }
                        else
                        {
                            _chargingSpot.UserSession = new UserSession(_defaultLanguage, false);
                        }
                    }

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging aborted.");
                        return;
                    }

                    #endregion

                    // Important to mention here that StartCharging might be called twice in parallel. and this will cause
                    // second execution to go into this check. if PrepareForCharging is pressed within 2 seconds from
                    // CarReady status, then this will happen.
                    if (_chargingSpot.ChargingStatus != ChargingStatusEnum.PreparingForCharging)
                    {
                        // First wrong status: reset the spot, set the guard, cut current and
                        // prepare again. That may call StartCharging again with
                        // PreparingForCharging set. A second wrong status while the guard is set
                        // ends the session and restarts the device, and execution falls through.
                        if (_isGoingBackToPrepareCharging == false)
                        {
                            _chargingSpot.ResetChargingSpot("_status should be WaitingForCarReady, but was: " + _chargingSpot.ChargingStatus);
                            _isGoingBackToPrepareCharging = true;
                            _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                            PrepareForCharging("From StartCharging - after ResetChargingSpot");
                            return;
                        }
                        else
                        {
                            _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging invalid state twice");
                            Station.Instance.RestartDevice(true, "PrepareForCharging created invalid state twice in a row.", false);
                            // Not putting a return statement since system is going to shut down.
                        }
                    }

                    // The status check passed, so a later wrong status is retried once again.
                    _isGoingBackToPrepareCharging = false;

                    // The cable is checked before the contactor is switched on; unplugged means
                    // current 0, an end-of-charging message and no session.
                    if (_chargingSpot.Socket.IsCablePluggedInCar == false)
                    {
                        message = "Stopping StartCharging because cable isn't plugged in.";
                        _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, message);
                        _chargingSpot.SetChargingStatus(ChargingStatusEnum.NoVehicle, message);
                        _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                        _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging cable isn't plugged in");
                        _chargingSpot.UserSession = null;
                        return;
                    }

                    // We're charging...
                    LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_WaitingForCharging);

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging aborted.");
                        return;
                    }

                    // Start Charging

                    SocketLocking socketLocking = _requiresAuthentication ? SocketLocking.Lock : SocketLocking.Unlock;
                    // The socket is locked only when authentication is required. The iMiEV type
                    // passes 3 and the others 1 as the first argument.
                    if (ChStatSettings.Current.Vehicle.ChargingWorkflowType == ChargingWorkflowTypeEnum.Mitsubishi_iMiEV)
                        _chargingSpot.TryTurningContactorOn(3, socketLocking, "StartCharging (Mitsubishi_iMiEV)");
                    else
                        _chargingSpot.TryTurningContactorOn(1, socketLocking, "StartCharging");


                    _log.Debug("### ChargingSequenceWatch after TryTurningContactorOn: " + Utils.ChargingSequenceWatch.ElapsedMilliseconds);

                    // then check the Contactor's feedback. If >= 2 phases don't have feedback - abort the charging.
                    FeedbackStateEnum mainFeedbackState = FeedbackStateEnum.FeedbackAllOff;
                    // Filled by GetFeedbackStateWithId; anything other than FeedbackAllOn counts
                    // as a failed start.
                    int numberOfPhasesWithoutFeedback = 0;
                    _socketControllerStates.GetFeedbackStateWithId(ref mainFeedbackState, ref numberOfPhasesWithoutFeedback);

                    // A failed start is reported in one of three ways: cable gone (NoVehicle),
                    // CarReady lost with the cable still in (the MaxCableCurrent13A status), or a
                    // contactor fault. The first two drop the session; the fault case keeps it.
                    if (mainFeedbackState != FeedbackStateEnum.FeedbackAllOn)
                    {
                        bool cableIsPluggedInCar = _chargingSpot.Socket.IsCablePluggedInCar;
                        bool carReady = _modbusListener.CarReady;
                        bool doNotResetChargingSpot = false;

                        // Always check if we still have things in place such as cable and CarReady signal.
                        if (_emergencyAbort)
                        {
                            _log.Warn("StartCharging aborted.");
                            return;
                        }
                        
                        // The cable and CarReady were read once above, so these branches use those
                        // values, not fresh reads.
                        if (!cableIsPluggedInCar)
                        {
                            _chargingSpot.SetChargingStatus(ChargingStatusEnum.NoVehicle, "Cable unplugged during StartCharging");
                            doNotResetChargingSpot = true;
                        }
                        else if (!carReady)
                        {
                            _chargingSpot.SetChargingStatus(ChargingStatusEnum.MaxCableCurrent13A, "Car ready was lost during StartCharging, but cable remains");
                            doNotResetChargingSpot = true;
                        }
                        else
                        {
                            // Still leave Contactor.TurnOff in place since it's not connected to status LED feedback.
                            string eventMessage;
                            EventType eventType;

                            // We're all these is true than enter error state and report to back end.
                            if (mainFeedbackState == FeedbackStateEnum.FeedbackAllOff)
                            {
                                // All-off feedback and partial feedback differ only in event type
                                // and text; both switch the contactor off and show the station
                                // error screen.
                                eventMessage = "StartCharging: No feedback after turning contactor on. Sending a turn off message just in case.";
                                eventType = EventType.ContactorFeedbackAllMissing;
                                message = "No feedback after turning contactor on.";
                            }
                            else
                            {
                                eventMessage = "StartCharging: Some phases don't have feedback after turning contactor on. Sending a turn off message.";
                                eventType = EventType.ContactorFeedbackPhasesMissing;
                                message = "Some phases don't have feedback after turning contactor on.";
                            }
                            
                            _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, eventMessage);
                            _chargingSpot.SetChargingStatus(ChargingStatusEnum.ChargingErrors, "StartCharging: " + message, false, eventType, message);
                            LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_StationError);
                            displayIsOff = true;
                            MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, message, _chargingSpot.ChargingStatus);
                            doNotResetChargingSpot = false;
                        }

                        if (_emergencyAbort)
                        {
                            _log.Warn("StartCharging aborted.");
                            return;
                        }

                        // Every failed-feedback case that gets past the abort check cuts current
                        // and sends an end-of-charging message before returning.
                        _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                        _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging no feedback");

                        // True only for the unplugged and lost-CarReady cases.
                        if (doNotResetChargingSpot)
                            _chargingSpot.UserSession = null;

                        // charging hasn't started, that's why we quit right here.
                        return;
                    }
                    else
                    {
                        #region Charging Started

                        // After this check, the status becomes Charging before the remaining
                        // steps, which may still stop the session.
                        if (_emergencyAbort)
                        {
                            _log.Warn("StartCharging aborted.");
                            return;
                        }

                        // Charging status
                        _chargingSpot.SetChargingStatus(ChargingStatusEnum.Charging, "StartCharging");

                        // Marks the session as one to continue.
                        _chargingSpot.UserSession.ContinueExistingCharging = true;

                        // initialize graph
                        PowerDataCollector.Instance.ClearGraphData();

                        // read max cable current, meter value, acquire chargingId and update iec charging current 
                        if (ChStatSettings.Current.Vehicle.ChargingWorkflowType == ChargingWorkflowTypeEnum.Mitsubishi_iMiEV)
                        {
                            // iMiEV only: the cable, meter and charging id are read now that the
                            // contactor is on, with displayIsOff used as the error flag.
                            _chargingSpot.UserSession.MaxCableCurrent = _chargingSpot.ReadMaxCableCurrent("StartCharging", out displayIsOff);
                            _log.Debug("MaxCableCurrent = " + _chargingSpot.UserSession.MaxCableCurrent);

                            float? meterValue;
                            _chargingSpot.ReadCurrentMeterValue("StartCharging", out meterValue, out displayIsOff);
                            // A failed meter read switches the contactor off and drops the session
                            // without writing a new status here.
                            if (displayIsOff)
                            {
                                message = "Stopping StartCharging because we couldn't read meter value.";
                                _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, message);
                                _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                                _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging could not read meter value");
                                _chargingSpot.UserSession = null;
                                return;
                            }
                            _chargingSpot.UserSession.StartMeterValue = meterValue.Value;

                            EventType? eventType;
                            string eventMessage;

                            // A failed id switches the contactor off and sets NoVehicle with the
                            // message AcquireChargingId returned.
                            _chargingSpot.AcquireChargingId(meterValue, resumeCharging, out displayIsOff, out eventType, out eventMessage);
                            if (displayIsOff)
                            {
                                _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, eventMessage);
                                _chargingSpot.SetChargingStatus(ChargingStatusEnum.NoVehicle, eventMessage);
                                _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                                _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging: " + eventMessage);
                                _chargingSpot.UserSession = null;
                                return;
                            }
                        }

                        // A charging id of 0 gets an error status and a monitoring event, and the
                        // session is dropped.
                        if (_chargingSpot.UserSession.ChargingId == 0)
                        {
                            EventType eventType = EventType.EvseInternalError;
                            message = "ChargingId was 0. This could mean there is a problem with database and the charging record could not be written.";
                            _chargingSpot.SetChargingStatus(ChargingStatusEnum.ChargingErrors, 
                                "from StartCharging: Got CarReady flag, but ChargingId was 0. This could mean there is a problem with database and the charging record could not be written.",
                                false,
                                eventType,
                                message);
                            _chargingSpot.UserSession = null;
                            
                            MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, message, _chargingSpot.ChargingStatus);
                        }

                        // Only a new session is written to StationState; a resumed one is not
                        // written again. UserId and UserIdentificationId are read with .Value.
                        if (!resumeCharging)
                            StationState.Current.SetCurrentChargingForSocket(_chargingSpot.Socket.SocketCode,
                                _chargingSpot.UserSession.UserId.Value,
                                _chargingSpot.UserSession.IsTemporaryUserId,
                                _chargingSpot.UserSession.ChargingId,
                                _chargingSpot.UserSession.IsTemporaryChargingId,
                                _chargingSpot.UserSession.UserIdentificationId.Value,
                                _chargingSpot.UserSession.StartMeterValue,
                                _chargingSpot.UserSession.Language.CultureName,
                                _chargingSpot.UserSession.CardSerial,
                                _log);

                        // Lets the load profile tie its data to this session.
                        _loadProfile.LastChargingId = _chargingSpot.UserSession.ChargingId;

                        // Reads the current limit the plan allows now and when to check it next;
                        // both are used below.
                        ChargingSpot.MaximumCurrentSettings currentSettings = _chargingSpot.GetMaximumAllowedCurrent();
                        // In InitialCharge mode a plan limit below the minimum is raised to the
                        // minimum. For example, if the plan allows 0 and GetMinChargingCurrent
                        // gives 6, charging starts at 6, with the initial-charging timer and the
                        // ChargingInInitialMode status.
                        if (StationState.Current.ChargingMode == ChargingModeEnum.InitialCharge &&
                            currentSettings.MaxCurrent < Utils.GetMinChargingCurrent())
                        {
                            currentSettings.MaxCurrent = (ushort)Utils.GetMinChargingCurrent();
                            Utils.Info(_log, "Initial Charging started... (we're charging by a plan that doesn't allow charging at this hour)");
                            _chargingSpot.StartInitialChargingTimer();

                            if (_emergencyAbort)
                            {
                                _log.Warn("StartCharging aborted.");
                                return;
                            }

                            _chargingSpot.SetChargingStatus(ChargingStatusEnum.ChargingInInitialMode);
                        }

                        // The cable is checked once more before the final current limit is
                        // written.
                        if (_chargingSpot.Socket.IsCablePluggedInCar == false)
                        {
                            message = "Stopping StartCharging because cable isn't plugged in.";
                            _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, message);
                            _chargingSpot.SetChargingStatus(ChargingStatusEnum.NoVehicle, message);
                            _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                            _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging cable isn't plugged in");
                            _chargingSpot.UserSession = null;
                            return;
                        }

                        // If writing the current limit fails, the contactor is turned off and the
                        // session ends. The status, display and monitoring event report an IEC error.
                        bool isSet = _chargingSpot.SetMaxCurrent(currentSettings.MaxCurrent);
                        // This failure clears IsIgnoringSocketEvents itself before returning; the
                        // finally does the same.
                        if (!isSet)
                        {
                            EventType eventType = EventType.IECError;
                            message = "Modbus PresetSingleRegister failed.";
                            _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, message);
                            _chargingSpot.SetChargingStatus(ChargingStatusEnum.ChargingErrors, "StartCharging: SetMaxCurrent couldn't write to IEC", false, eventType, message);
                            _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);

                            displayIsOff = true;

                            LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_StationError);

                            MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, message, _chargingSpot.ChargingStatus);
                            _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging could not write current limit");
                            _chargingSpot.UserSession = null;
                            _chargingSpot.IsIgnoringSocketEvents = false;
                            return;
                        }

                        // An abort here leaves the contactor on and the status set, with no timers
                        // started.
                        if (_emergencyAbort)
                        {
                            _log.Warn("StartCharging aborted.");
                            return;
                        }

                        // start monitoring done
                        _chargingSpot.StartChargingTimers(currentSettings.TimeTillNextCheck);

                        // A dropped session is turned into an exception, so the catch below runs
                        // its full cleanup.
                        if (_chargingSpot.UserSession == null)
                            throw new ApplicationException("UserSession was null at the end of start charging procedure");

                        // The touch UI lock timer starts only for authenticated sessions that were
                        // not resumed after a restart.
                        if (_requiresAuthentication &&
                            !_chargingSpot.UserSession.IsResumedAfterRestart)
                            _chargingSpot.StartTouchUILockingTimer();

                        // notify user
                        LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_ChargingStarted,
                            _chargingSpot.Socket.SocketCode);

                        // Records the station charging mode that was in force when charging
                        // started.
                        _chargingSpot.UserSession.ChargingMode = StationState.Current.ChargingMode;

                        // Read after the lock is released, to write the "StartCharging done"
                        // event.
                        chargingSuccesfulyStarted = true;

                        #endregion
                    }

                }
                catch (Exception e1)
                {
                    // Any exception, including the one thrown above, switches the contactor off,
                    // unlocks the socket, sets an internal error status, cuts current, shows the
                    // error screen, ends the session and writes an event.
                    _log.ErrorException("", e1);

                    message = "Exception in StartCharging";
                    EventType eventType = EventType.EvseInternalError;
                    string eventMessage = "Exception while starting charging";
                    _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, message);
                    _chargingSpot.SetChargingStatus(ChargingStatusEnum.ChargingErrors, message, false, eventType, eventMessage);
                    _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                    LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_StationError);
                    _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging exception 2");
                    _chargingSpot.UserSession = null;
                    MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, eventMessage, _chargingSpot.ChargingStatus);
                }
                finally
                {
                    // Runs on every exit from StartCharging, including early returns and the
                    // duplicate-call return. It clears the in-progress and waiting flags and lets
                    // socket events through again.
                    _isStartingCharging = false;
                    _chargingSpot.IsWaitingForCarReady = false;
                    _chargingSpot.IsIgnoringSocketEvents = false;

                    if (displayIsOff == false)
                        LcdHelper.TurnOnHalfScreenDisplay();

                    // Reporting is triggered whether or not charging started.
                    Station.Instance.TriggerReportingTimer("StartCharging");

                    _log.Debug("Exiting StartCharging");
                }
                #endregion
            }

            // The success event is written after the lock is released, so it does not delay other
            // callers waiting on _startStopChargingLock.
            if (chargingSuccesfulyStarted)
            {
                MonitoringHelper.StoreEvent(EventType.Info, _chargingSpot.Socket.SocketCode, "StartCharging done", _chargingSpot.ChargingStatus);
            }
        }
        #endregion
        
    }
}
