/*
 * Drives one charging spot from plug-in to active charging. PrepareForCharging checks or creates
 * the user session, moves the spot to WaitingForCarReady, sets current limits and turns the
 * contactor on. If the car already reports ready it calls StartCharging at once; otherwise it
 * leaves the spot waiting. StartCharging checks contactor feedback, writes the allowed current,
 * reads the meter, obtains a charging id, stores resume data in StationState and starts the
 * charging timers. Both methods run under the shared _startStopChargingLock and check
 * _emergencyAbort and the cable between steps, and most failure paths turn the contactor off, zero
 * the Modbus current and drop the UserSession.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Resources;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations.ChargingWorkflows
{
    /// <summary>
    /// Implements the Universal workflow type and keeps no per-session data of its own. The session
    /// lives on the ChargingSpot, so every step reads and writes _chargingSpot.UserSession and
    /// _chargingSpot.ChargingStatus directly.
    /// </summary>
    internal class UniversalChargingWorkflow : IChargingWorkflow
    {
        /// <summary>
        /// The spot whose status, session, contactor and socket every method here drives; the
        /// workflow acts on this one spot only.
        /// </summary>
        private ChargingSpot _chargingSpot;
        /// <summary>
        /// Used to read the CarReady flag and to write the maximum allowed current per socket code;
        /// failure paths write 0 there.
        /// </summary>
        private ModbusListener _modbusListener;
        private readonly ChargingWorkflowTypeEnum _chargingWorkflowType;
        /// <summary>
        /// Set only by SetEmergencyAbort and read between steps of both workflow methods. No member
        /// of this class clears it, so once set, every later PrepareForCharging or StartCharging
        /// call stops at its first check.
        /// </summary>
        private bool _emergencyAbort = false;
        /// <summary>
        /// Lock object supplied by the caller that serializes PrepareForCharging and StartCharging.
        /// C# Monitor locks are reentrant, so PrepareForCharging can call StartCharging, and
        /// StartCharging can call PrepareForCharging, on the same thread without deadlocking.
        /// </summary>
        private object _startStopChargingLock;
        /// <summary>
        /// Language used for most LCD texts in StartCharging and for sessions created here when no
        /// user session exists.
        /// </summary>
        private LanguageRes _defaultLanguage = LanguageRes.GetDefaultLanguage();

        /// <summary>
        /// Chooses the socket locking mode for contactor commands: Unlock when true, UnlockClear
        /// when false. StartCharging also uses it to reject a missing session and to decide whether
        /// to start the touch UI locking timer.
        /// </summary>
        private bool _requiresAuthentication;
        /// <summary>
        /// Receives the charging id of each successfully started session through LastChargingId.
        /// </summary>
        private LoadProfileWorker _loadProfile;

        /// <summary>
        /// Allows StartCharging only one reset-and-prepare retry when it finds the spot in an
        /// unexpected status. It is set before the retry, cleared once the status check passes, and
        /// cleared by ChargeSpotIsBeingReset.
        /// </summary>
        private bool _isGoingBackToPrepareCharging = false;
        /// <summary>
        /// Source of the contactor feedback state and its change id, read twice in StartCharging:
        /// before and after the optional turn-on.
        /// </summary>
        private SocketControllerStates _socketControllerStates = null;

        public UniversalChargingWorkflow(ChargingSpot chargingSpot, ModbusListener modbusListener, object startStopChargingLock, bool requiresAuthentication, LoadProfileWorker loadProfile, SocketControllerStates socketControllerStates)
        {
            _chargingSpot = chargingSpot;
            _modbusListener = modbusListener;
            _startStopChargingLock = startStopChargingLock;

            _requiresAuthentication = requiresAuthentication;

            _loadProfile = loadProfile;

            // The workflow type is fixed here and appears only in log messages.
            _chargingWorkflowType = ChargingWorkflowTypeEnum.Universal;

            _socketControllerStates = socketControllerStates;
        }


        //NB! This method is synchronous!
        public bool PrepareForCharging(string reason)
        {
            // The whole preparation, including a direct StartCharging call, runs inside this lock.
            // A concurrent StartCharging on another thread waits until preparation finishes.
            lock (_startStopChargingLock)
            {
                // Read and clear the resume flag in one step under the lock, so a resumed session
                // is attempted once. Later calls start a new session unless something sets the
                // flag again.
                bool resumeCharging = _chargingSpot.HasChargingSessionToResume;
                _chargingSpot.HasChargingSessionToResume = false;
                _log.Info("PrepareForCharging " + _chargingWorkflowType + " (" + reason + ") resumeCharging: " + resumeCharging);
                _log.Debug("### ChargingSequenceWatch PrepareForCharging: " + Utils.ChargingSequenceWatch.ElapsedMilliseconds);
                // Socket events are suppressed while the spot is being prepared. The finally block
                // clears this flag unless an emergency abort happened; the catch block also clears
                // it.
                _chargingSpot.IsIgnoringSocketEvents = true;

                // Set on paths that already showed their own screen, the station error screen or
                // the CalcAndSetMaxCurrent stop. It tells the finally block not to switch the LCD
                // back to the half-screen display.
                var emergencyAbortingThatDidNotShowFullScreenMessage = false;

                #region [try]

                try
                {
                    // Early returns inside this try still pass through the finally block below. It
                    // may turn the contactor off and clear the session if the cable is unplugged.
                    LcdHelper.WriteFullScreen(_chargingSpot.CurrentLanguage.FullLcd_CheckingSocketStatePleaseWait);

                    //check if authentication took place
                    if (_chargingSpot.UserSession == null)
                    {
                        // Here the check reads the global setting
                        // ChStatSettings.Current.RequiresAuthentication, while StartCharging
                        // checks the _requiresAuthentication value passed to the constructor.
                        if (ChStatSettings.Current.RequiresAuthentication)
                        {
                            _log.Error("PrepareForCharging: UserSession was null, but authentication is required.");
                            var eventType = EventType.Error;
                            var desc = string.Format("UserSession was null, but authentication is required.");
                            _chargingSpot.SetChargingStatus(ChargingStatusEnum.Error, "from PrepareForCharging: UserSession was null, but authentication is required.", eventType: eventType, eventMessage: desc);
                            MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, desc, _chargingSpot.ChargingStatus);
                            return false;
                        }

                        _log.Error("PrepareForCharging: UserSession was null. Creating new UserSession as authentication is not required.");
                        // Without required authentication, an anonymous session in the default
                        // language is created so the rest of the method always has a UserSession
                        // to work with.
                        _chargingSpot.UserSession = new UserSession(_defaultLanguage, false);
                    }
                    //temporary fix for bug where UserId was nulled, though the session is still active
                    else if (!_chargingSpot.UserSession.UserId.HasValue)
                    {
                        if (ChStatSettings.Current.RequiresAuthentication)
                        {
                            _log.Error("PrepareForCharging: UserSession.UserId was null, but authentication is required.");
                            var eventType = EventType.Error;
                            var desc = string.Format("UserId was null, but authentication is required.");
                            _chargingSpot.SetChargingStatus(ChargingStatusEnum.Error, "from PrepareForCharging: UserSession.UserId was null, but authentication is required.", eventType: eventType, eventMessage: desc);
                            MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, desc, _chargingSpot.ChargingStatus);
                            return false;
                        }

                        // The session is kept and filled with user id 1 and the first name
                        // "unknown" so the later steps and logging have values to work with.
                        _chargingSpot.UserSession.UserId = 1;
                        _chargingSpot.UserSession.FirstName = "unknown";
                    }

                    // A spot still in Preparing is reset before continuing. This puts its status
                    // back to a starting state so the WaitingForCarReady transition below begins
                    // from a reset spot.
                    if (_chargingSpot.ChargingStatus == ChargingStatusEnum.Preparing)
                    {
                        _log.Error("_status should be NotCharging, but was: " + _chargingSpot.ChargingStatus);
                        _chargingSpot.ResetChargingSpot("from PrepareForCharging: ChargingSpot has invalid status (" + _chargingSpot.ChargingStatus + ").");
                    }

                    // A spot that is already charging or stopping is left alone; false is returned
                    // and the finally block still runs its cable check.
                    if (_chargingSpot.ChargingStatus == ChargingStatusEnum.Charging || _chargingSpot.ChargingStatus == ChargingStatusEnum.Stopping)
                        return false;

                    if (resumeCharging)
                    {
                        Utils.Info(_log, "Socket {0}: resume charging session #{1} IsTemporaryChargingId: {2}. User id: {3} IsTemporaryUserId: {4}",
                            _chargingSpot.Socket.SocketCode, _chargingSpot.UserSession.ChargingId.ToString(), _chargingSpot.UserSession.IsTemporaryChargingId, _chargingSpot.UserSession.UserId, _chargingSpot.UserSession.IsTemporaryUserId);
                    }
                    else
                    {
                        Utils.Info(_log, "Socket {0}: start new charging session. User id: {1} IsTemporaryUserId: {2}",
                            _chargingSpot.Socket.SocketCode, _chargingSpot.UserSession.UserId, _chargingSpot.UserSession.IsTemporaryUserId);
                    }

                    var stopWorkflow = false;

                    // Abort checks are repeated between hardware steps so an emergency abort
                    // raised on another thread stops preparation at the next step boundary.
                    if (_emergencyAbort)
                    {
                        _log.Warn("PrepareForCharging aborted.");
                        return false;
                    }

                    _chargingSpot.UserSession.ChargingStartedLocalTime = DateTime.Now;

                    // StartCharging requires exactly this status when it begins. Any other status
                    // there triggers a reset and a second PrepareForCharging.
                    _chargingSpot.SetChargingStatus(ChargingStatusEnum.WaitingForCarReady, "Within PrepareForCharging", false, true);
                    _log.Debug("### ChargingSequenceWatch after SetChargingStatus: " + Utils.ChargingSequenceWatch.ElapsedMilliseconds);

                    var maxChargerCurrent = (short)_chargingSpot.MaxChSpotCurrent;
                    // Provisional cable current taken from the spot's maximum, cast to short;
                    // StartCharging overwrites it with the value read by ReadMaxCableCurrent.
                    _chargingSpot.UserSession.MaxCableCurrent = maxChargerCurrent;

                    //this can possibly turn off charging
                    //we need to calculate it here to prevent delays when IC Meter is reading
                    _chargingSpot.CalcAndSetMaxCurrent(out stopWorkflow); 

                    // When CalcAndSetMaxCurrent decides charging must not go on, preparation stops
                    // without showing a new screen. The flag keeps the finally block from
                    // switching to the half-screen display.
                    if (stopWorkflow)
                    {
                        emergencyAbortingThatDidNotShowFullScreenMessage = true;
                        return false;
                    }

                    _log.Debug("### ChargingSequenceWatch after SetMaxCurrent: " + Utils.ChargingSequenceWatch.ElapsedMilliseconds);

                    if (_emergencyAbort)
                    {
                        _log.Warn("PrepareForCharging aborted.");
                        return false;
                    }

                    // An unplugged cable ends preparation before the contactor is turned on. The
                    // spot goes back to NotCharging, the session is dropped and the allowed
                    // current is zeroed.
                    if (!_chargingSpot.Socket.IsCablePluggedInCar)
                    {
                        string turnOffReason = "Stopping PrepareForCharging because cable isn't plugged in.";
                        _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, turnOffReason);
                        _chargingSpot.SetChargingStatus(ChargingStatusEnum.NotCharging, turnOffReason, false, true);
                        _chargingSpot.UserSession = null;
                        _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                        return false;
                    }

                    if (_emergencyAbort)
                    {
                        _log.Warn("PrepareForCharging aborted.");
                        return false;
                    }

                    //prepare car for charging
                    SocketLocking socketLocking = _requiresAuthentication ? SocketLocking.Unlock : SocketLocking.UnlockClear;
                    _chargingSpot.TryTurningContactorOn(2, socketLocking, "PrepareForCharging (Universal)");
                    // CarReady is read right after the contactor command to decide between
                    // starting now and waiting for a car-ready event.
                    bool isCarReady = _modbusListener.CarReady;

                    if (_emergencyAbort)
                    {
                        _log.Warn("PrepareForCharging aborted.");
                        return false;
                    }

                    if (isCarReady) //ready immediately, turn on
                    {
                        _log.Debug("### ChargingSequenceWatch 3 [before StartCharging]: " + Utils.ChargingSequenceWatch.ElapsedMilliseconds);
                        // Called while still holding the lock, which works because the lock is
                        // reentrant. _isStartingCharging is false here, so StartCharging sees
                        // waitedForLock as false.
                        StartCharging("IsCarReady=true during PrepareForCharging", resumeCharging);
                    }
                    else
                    {
                        LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_WaitingForCarReady);
                        LcdHelper.TurnOnHalfScreenDisplay();
                        // The finally block sees this flag and leaves the LCD on the waiting
                        // message instead of switching to the half-screen display.
                        _chargingSpot.IsWaitingForCarReady = true;
                        _log.Debug("PrepareForCharging is ending with IsWaitingForCarReady = true ");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception puts the spot into Error, zeroes the allowed current, sends an
                    // end-of-charging message with the current session and drops the session.
                    // Execution then falls through to return true.
                    _log.ErrorException("", ex);
                    var eventType = EventType.UnknownError;
                    var desc = "Exception occurred while preparing for charging";
                    _chargingSpot.SetChargingStatus(ChargingStatusEnum.Error, "Exception in PrepareForCharging", eventType: eventType, eventMessage: desc);
                    _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                    MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, desc, _chargingSpot.ChargingStatus);
                    _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "PrepareForCharging exception");
                    LcdHelper.WriteFullScreen(_chargingSpot.CurrentLanguage.FullLcd_StationError);
                    _chargingSpot.UserSession = null;
                    emergencyAbortingThatDidNotShowFullScreenMessage = true;
                    _chargingSpot.IsIgnoringSocketEvents = false;
                }

                #endregion

                #region [finally]

                finally
                {
                    try
                    {
                        // After an emergency abort, none of this cleanup runs, so
                        // IsIgnoringSocketEvents stays true unless the catch block already cleared
                        // it.
                        if (!_emergencyAbort)
                        {
                            _chargingSpot.IsIgnoringSocketEvents = false;

                            // This cable check runs on every exit, including the early false
                            // returns. Unplugging during preparation therefore always leaves the
                            // spot NotCharging with no session and no waiting flag.
                            if (!_chargingSpot.Socket.IsCablePluggedInCar)
                            {
                                _chargingSpot.IsWaitingForCarReady = false;
                                string turnOffReason = "Cable was not plugged in during PrepareForCharging";
                                _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, turnOffReason);
                                _chargingSpot.SetChargingStatus(ChargingStatusEnum.NotCharging, turnOffReason);
                                _chargingSpot.UserSession = null;
                                if (!emergencyAbortingThatDidNotShowFullScreenMessage)
                                    LcdHelper.TurnOnHalfScreenDisplay();
                            }
                            else
                            {
                                if (_chargingSpot.IsWaitingForCarReady)
                                {
                                    Utils.Info(_log, "Waiting for CarReady event");
                                }
                                else
                                {
                                    if (!emergencyAbortingThatDidNotShowFullScreenMessage)
                                        LcdHelper.TurnOnHalfScreenDisplay();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the cleanup are only logged so they cannot replace the
                        // method's return value or an exception from the try block.
                        _log.ErrorException("Exception within finally clause!", ex);
                    }
                }

                #endregion

                // Reached after normal completion and after the catch block handled an exception,
                // so true does not by itself mean charging started or the car is ready.
                return true;
            }
        }


        /// <summary>
        /// Only sets the flag and takes no lock, so it can be called while a workflow method holds
        /// _startStopChargingLock; the running method stops at its next abort check.
        /// </summary>
        public void SetEmergencyAbort()
        {
            _emergencyAbort = true;
        }


        /// <summary>
        /// Clears the retry guard so that, after a spot reset, StartCharging may again do one
        /// reset-and-prepare retry on an unexpected status.
        /// </summary>
        public void ChargeSpotIsBeingReset()
        {
            _isGoingBackToPrepareCharging = false;
        }


        /// <summary>
        /// True while a StartCharging call is inside the lock. A second caller that reads it before
        /// taking the lock records waitedForLock and can skip a start that already succeeded.
        /// </summary>
        private bool _isStartingCharging = false;


        /// <summary>
        /// Completes the start sequence on a spot left in WaitingForCarReady. It turns the
        /// contactor on if feedback is not OK, verifies feedback, sets the allowed current, records
        /// the start meter value and charging id, and starts timers. Every exit, including the
        /// early returns, goes through the finally block that resets the waiting and ignoring
        /// flags.
        /// </summary>
        public void StartCharging(string caller, bool resumeCharging)
        {
            bool waitingForCarReady = false;

            // Reads _isStartingCharging without the lock. True means another start was in progress
            // when this call arrived and will have to wait for the lock.
            bool waitedForLock = false;

            // Becomes true only at the very end of the try block. The StartCharging_Done event is
            // then stored after the lock is released.
            bool valInDb = false;

            if (_isStartingCharging) //wait for the end of starting procedure
                waitedForLock = true;

            lock (_startStopChargingLock)
            {
                //to prevent more than once execution, if lock was triggered before  
                _isStartingCharging = true;

                #region [try]

                try
                {
                    var origStartCharging = "StartCharging " + _chargingWorkflowType + " started (caller: " + caller + ", waitedForLock: " + waitedForLock + ", resumeCharging: " + resumeCharging + ")";
                    _log.Info(origStartCharging);

                    //to prevent execution from StartChargingTimer callback
                    if (waitedForLock && _chargingSpot.ChargingStatus == ChargingStatusEnum.ChargingStarted)
                    {
                        _log.Warn("StartCharging has already sucessfuly executed. Aborting.");
                        return;
                    }

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging aborted.");
                        return;
                    }

                    // Unlike PrepareForCharging, this check uses the constructor flag
                    // _requiresAuthentication rather than the global settings.
                    if (_chargingSpot.UserSession == null)
                    {
                        if (_requiresAuthentication)
                        {
                            _log.Error("StartCharging: UserSession was null, but authentication is required.");
                            var eventType = EventType.Error;
                            var errorDesc = string.Format("UserSession was null, but authentication is required.");
                            _chargingSpot.SetChargingStatus(ChargingStatusEnum.Error, "from StartCharging: UserSession was null, but authentication is required.", eventType: eventType, eventMessage: errorDesc);
                            MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, errorDesc, _chargingSpot.ChargingStatus);
                            return;
                        }

                        _chargingSpot.UserSession = new UserSession(_defaultLanguage, false);


                    }
                    
                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging aborted.");
                        return;
                    }

                    // Any status other than WaitingForCarReady means preparation did not complete
                    // as expected. The first time, the spot is reset, the current zeroed and
                    // PrepareForCharging is called again, reentering the lock. That call may call
                    // StartCharging again, so this invocation returns afterwards.
                    if (_chargingSpot.ChargingStatus != ChargingStatusEnum.WaitingForCarReady)
                    {
                        if (!_isGoingBackToPrepareCharging)
                        {
                            _chargingSpot.ResetChargingSpot("_status should be " + ChargingStatusEnum.WaitingForCarReady + ", but was: " + _chargingSpot.ChargingStatus);
                            _isGoingBackToPrepareCharging = true;
                            _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);

                            PrepareForCharging("From StartCharging - after ResetChargingSpot");
                            return;
                        }
                        // Reached only when the retry guard is already set, meaning a second
                        // invalid status came before any successful status check. The
                        // end-of-charging message is sent and the device is restarted.
                        _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging invalid state twice");
                        Station.Instance.RestartDevice(true, "PrepareForCharging created invalid state twice in a row.", false);
                    }

                    // A passed status check resets the retry guard so a later invalid status gets
                    // its own retry.
                    _isGoingBackToPrepareCharging = false;

                    if (!_chargingSpot.Socket.IsCablePluggedInCar)
                    {
                        string reason = "Stopping StartCharging because cable isn't plugged in.";
                        _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, reason);
                        _chargingSpot.SetChargingStatus(ChargingStatusEnum.NotCharging, reason);
                        _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                        _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging cable isn't plugged in");
                        _chargingSpot.UserSession = null;
                        return;
                    }

                    LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_WaitingForCharging);

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging aborted.");
                        return;
                    }

                    // The initial values only serve as ref arguments and are overwritten by
                    // GetFeedbackStateWithId.
                    var feedbackState = FeedbackStateEnum.NotOkAllOff;
                    var feedbackChangeId = 0;

                    _socketControllerStates.GetFeedbackStateWithId(ref feedbackState, ref feedbackChangeId);

                    //send turn on message only if feedback state is not OK
                    //although this shouldn't happend

                    SocketLocking socketLocking = _requiresAuthentication ? SocketLocking.Unlock : SocketLocking.UnlockClear;

                    // With feedback already Ok the contactor is considered on, so no second
                    // turn-on command is sent.
                    if (feedbackState != FeedbackStateEnum.Ok)
                    {
                        _log.Debug("#{0} feedbackState change#{1} = {2}, so we'll try to turn contactor on", _chargingSpot.Socket.SocketCode, feedbackChangeId, feedbackState);
                        _chargingSpot.TryTurningContactorOn(2, socketLocking, "StartCharging");
                    }
                    else
                    {
                        _log.Debug("#{0} feedbackState change#{1} = {2}, so we won't try to turn contactor on", _chargingSpot.Socket.SocketCode, feedbackChangeId, feedbackState);
                    }

                    // A second reading after the possible turn-on decides whether the start can go
                    // on; the change id in the log shows whether the state changed between
                    // readings.
                    _socketControllerStates.GetFeedbackStateWithId(ref feedbackState, ref feedbackChangeId);

                    _log.Debug("#{0} 2nd reading of feedbackState: feedbackState change#{1} = {2}", _chargingSpot.Socket.SocketCode, feedbackChangeId, feedbackState);

                    var desc = "";

                    // Feedback still not Ok is classified in order: lost cable first, then a car
                    // that is not ready, which is recoverable by waiting. Only after those is the
                    // contactor treated as faulty.
                    if (feedbackState != FeedbackStateEnum.Ok)
                    {
                        var isCablePluggedIn = _chargingSpot.Socket.IsCablePluggedInCar;
                        var isCarReady = _modbusListener.CarReady;

                        if (_emergencyAbort)
                        {
                            _log.Warn("StartCharging aborted.");
                            return;
                        }

                        if (!isCablePluggedIn)
                        {
                            HandleCableLossDuringStartCharging();
                            return;
                        }

                        if (!isCarReady)
                        {
                            HandleCarReadyLossDuringStartCharging();
                            // The finally block copies this into IsWaitingForCarReady, so the spot
                            // ends this call waiting for the car instead of idle.
                            waitingForCarReady = true;
                            return;
                        }

                        string reason;
                        EventType eventType;

                        // NotOkAllOff means no phase reported feedback and is recorded as a full
                        // current loss; any other non-Ok state is recorded as a partial loss.
                        if (feedbackState == FeedbackStateEnum.NotOkAllOff)
                        {
                            reason = "StartCharging: No feedback after turning contactor on. Sending a turn off message just in case.";
                            eventType = EventType.CurrentLossDuringStart;
                            desc = "No feedback after turning contactor on.";
                        }
                        else
                        {
                            reason = "StartCharging: Some phases don't have feedback after turning contactor on. Sending a turn off message.";
                            eventType = EventType.PartialCurrentLossDuringStart;
                            desc = "Some phases don't have feedback after turning contactor on.";
                        }
                        _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, reason);
                        _chargingSpot.SetChargingStatus(ChargingStatusEnum.Error, "StartCharging: " + desc, eventType: eventType, eventMessage: desc);
                        LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_StationError);
                        MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, desc, _chargingSpot.ChargingStatus);
                        _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                        _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging no feedback");
                        _chargingSpot.UserSession = null;
                        return;
                    }

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging aborted.");
                        return;
                    }

                    // From here on, a waiting caller hitting the check at the top of this method
                    // will see ChargingStarted and skip a second start.
                    _chargingSpot.SetChargingStatus(ChargingStatusEnum.ChargingStarted, "StartCharging");
                    _chargingSpot.UserSession.ContinueExistingCharging = true;
                    PowerDataCollector.Instance.ClearGraphData();

                    bool stopWorkflow;
                    // Replaces the provisional MaxCableCurrent that PrepareForCharging set from
                    // the spot maximum.
                    _chargingSpot.UserSession.MaxCableCurrent = _chargingSpot.ReadMaxCableCurrent("StartCharging", out stopWorkflow);
                    _log.Debug("MaxCableCurrent = " + _chargingSpot.UserSession.MaxCableCurrent);

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging aborted.");
                        return;
                    }

                    if (!_chargingSpot.Socket.IsCablePluggedInCar)
                    {
                        HandleCableLossDuringStartCharging();
                        return;
                    }

                    // Returns both the current limit and TimeTillNextCheck; the latter sets the
                    // charging timers at the end of this method.
                    var pMaxCurrent = _chargingSpot.GetMaximumAllowedCurrent();

                    // Under an active plan that allows less than the minimum charging current at
                    // this hour, the limit is raised to the minimum, an initial-charging timer
                    // starts and the status becomes InitialCharging. For example, if the plan
                    // limit is 0, the value sent is GetMinChargingCurrent().
                    if (StationState.Current.ChargingMode == ChargingModeEnum.PlanActive && pMaxCurrent.MaxCurrent < Utils.GetMinChargingCurrent())
                    {
                        pMaxCurrent.MaxCurrent = (ushort)Utils.GetMinChargingCurrent();
                        Utils.Info(_log, "Initial Charging started... (we're charging by a plan that doesn't allow charging at this hour)");
                        _chargingSpot.StartInitialChargingTimer();
                        _chargingSpot.SetChargingStatus(ChargingStatusEnum.InitialCharging);
                    }

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging aborted.");
                        return;
                    }

                    if (!_chargingSpot.Socket.IsCablePluggedInCar)
                    {
                        HandleCableLossDuringStartCharging();
                        return;
                    }

                    // Writes the computed limit to the controller; false means the Modbus write
                    // failed.
                    var success = _chargingSpot.SetMaxCurrent(pMaxCurrent.MaxCurrent);

                    // The UserSession is dropped, and as on the other failure paths the contactor
                    // is turned off and the allowed current is set to zero.
                    if (!success)
                    {
                        var eventType = EventType.ModbusCommError;
                        desc = "Modbus PresetSingleRegister failed.";
                        _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, "StartCharging: SetMaxCurrent couldn't write to IEC");
                        _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                        _chargingSpot.SetChargingStatus(ChargingStatusEnum.Error, "StartCharging: SetMaxCurrent couldn't write to IEC", eventType: eventType, eventMessage: desc);
                        LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_StationError);
                        MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, desc, _chargingSpot.ChargingStatus);
                        _chargingSpot.UserSession = null;
                        _chargingSpot.IsIgnoringSocketEvents = false;
                        return;
                    }

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging aborted.");
                        return;
                    }

                    if (!_chargingSpot.Socket.IsCablePluggedInCar)
                    {
                        HandleCableLossDuringStartCharging();
                        return;
                    }

                    float? currentMeterValue;
                    // A meter read that fails with stopWorkflow set ends the start here: the
                    // contactor is turned off, the current zeroed and the session dropped.
                    _chargingSpot.ReadCurrentMeterValue("StartCharging", out currentMeterValue, out stopWorkflow);


                    if (stopWorkflow)
                    {
                        var reason = "Stopping StartCharging because we couldn't read meter value.";
                        _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, reason);
                        _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                        _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging could not read meter value");
                        _chargingSpot.UserSession = null;
                        return;
                    }

                    // currentMeterValue is nullable and read with .Value, so a null reading with
                    // stopWorkflow false throws here and ends in the outer catch, which
                    // turns the contactor off and records an UnknownError event.
                    if (!_chargingSpot.UserSession.IsResumedAfterRestart)
                        _chargingSpot.UserSession.StartMeterValue = currentMeterValue.Value;

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging aborted.");
                        return;
                    }

                    if (!_chargingSpot.Socket.IsCablePluggedInCar)
                    {
                        HandleCableLossDuringStartCharging();
                        return;
                    }

                    bool serverError;
                    EventType? eventType2;
                    string eventDesc;

                    // Uses the meter reading and the resume flag to obtain a charging id for the
                    // session. A server error ends the start with NotCharging status, using
                    // eventDesc as the reason.
                    _chargingSpot.AcquireChargingId(currentMeterValue, resumeCharging, out serverError, out eventType2, out eventDesc);


                    if (serverError)
                    {
                        _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, eventDesc);
                        _chargingSpot.SetChargingStatus(ChargingStatusEnum.NotCharging, eventDesc);
                        _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                        _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging: " + eventDesc);
                        _chargingSpot.UserSession = null;
                        return;
                    }

                    // A charging id of 0 is treated as a failed database write of the charging
                    // record; the spot goes to Error and the session is dropped.
                    if (_chargingSpot.UserSession.ChargingId == 0)
                    {
                        var eventType = EventType.UnknownError;
                        desc = "ChargingId was 0. This could mean there is a problem with database and the charging record could not be written.";
                        _chargingSpot.SetChargingStatus(ChargingStatusEnum.Error, "from StartCharging: Got CarReady flag, but ChargingId was 0. This could mean there is a problem with database and the charging record could not be written.", eventType: eventType, eventMessage: desc);
                        _chargingSpot.UserSession = null;
                        MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, desc, _chargingSpot.ChargingStatus);
                    }

                    //save to Statestion so it can be resumed after restart
                    try
                    {
                        // Skipped when resuming. A failure here is only logged, so charging still
                        // starts without saved resume data.
                        if (!resumeCharging)
                        StationState.Current.SetCurrentChargingForSocket(_chargingSpot.Socket.SocketCode,
                            (int)_chargingSpot.UserSession.UserId, _chargingSpot.UserSession.IsTemporaryUserId,
                            (int) _chargingSpot.UserSession.ChargingId, _chargingSpot.UserSession.IsTemporaryChargingId,
                            (int) _chargingSpot.UserSession.UserIdentificationId,
                            _chargingSpot.UserSession.StartMeterValue, _chargingSpot.UserSession.Language.CultureName, _chargingSpot.UserSession.CardSerial, _log);

                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("While saving current charging in StationState", ex);
                    }

                    // Hands the started session's charging id to the load profile worker.
                    _loadProfile.LastChargingId = _chargingSpot.UserSession.ChargingId;

                    if (_emergencyAbort)
                    {
                        _log.Warn("StartCharging aborted.");
                        return;
                    }

                    // Starts the spot's charging timers with the interval taken from the
                    // maximum-current calculation.
                    _chargingSpot.StartChargingTimers(pMaxCurrent.TimeTillNextCheck);

                    // The thrown exception ends in the outer catch, which turns the contactor off
                    // and records an UnknownError.
                    if (_chargingSpot.UserSession == null)
                        throw new System.ApplicationException(
                            "UserSession was null at the end of start charging procedure");

                    // The touch UI locking timer starts only for authenticated sessions that were
                    // not resumed after a restart.
                    if (_requiresAuthentication && !_chargingSpot.UserSession.IsResumedAfterRestart)
                        _chargingSpot.StartTouchUILockingTimer();

                    LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_ChargingStarted, _chargingSpot.Socket.SocketCode);
                    // Records the station's charging mode at the moment charging started.
                    _chargingSpot.UserSession.ChargingMode = StationState.Current.ChargingMode;
                    valInDb = true;
                }
                catch (Exception ex)
                {
                    // Any exception in the start sequence turns the contactor off, sets Error,
                    // zeroes the allowed current and drops the session.
                    _log.ErrorException("", ex);

                    var reason = "Exception in StartCharging";
                    var eventType = EventType.UnknownError;
                    var desc = "Exception while starting charging";
                    _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, reason);
                    _chargingSpot.SetChargingStatus(ChargingStatusEnum.Error, reason, eventType: eventType, eventMessage: desc);
                    _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
                    LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_StationError);
                    _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "StartCharging exception 2");
                    _chargingSpot.UserSession = null;
                    MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, desc, _chargingSpot.ChargingStatus);
                }

                #endregion

                #region [finally]

                finally
                {
                    // Runs on every exit. IsWaitingForCarReady ends true only on the
                    // car-ready-loss path and false everywhere else, including success, and socket
                    // events are re-enabled.
                    _chargingSpot.IsWaitingForCarReady = waitingForCarReady;
                    _log.Debug("IsWaitingForCarReady = " + waitingForCarReady + " (after StartCharging)");
                    _isStartingCharging = false;
                    _chargingSpot.IsIgnoringSocketEvents = false;
                    LcdHelper.TurnOnHalfScreenDisplay();
                    // A reporting cycle is requested after every StartCharging attempt, whether it
                    // succeeded or not.
                    Station.Instance.TriggerReportingTimer("StartCharging");
                }

                #endregion
            }

            // Stored outside the lock so monitoring I/O does not extend the time other start or
            // prepare calls wait.
            if (valInDb)
                MonitoringHelper.StoreEvent(EventType.StartCharging_Done, _chargingSpot.Socket.SocketCode, "StartCharging done", _chargingSpot.ChargingStatus);
        }


        /// <summary>
        /// Tries to signal the car to get ready at most twice. On success the spot goes back to
        /// WaitingForCarReady, so a later StartCharging passes its status check. If both attempts
        /// fail, the contactor is turned off, the spot goes to NotCharging and the session is
        /// dropped.
        /// </summary>
        private void HandleCarReadyLossDuringStartCharging()
        {
            _log.Warn("HandleCarReadyLossDuringStartCharging: CarReady is OFF. Signaling car to get ready...");

            SocketLocking socketLocking = _requiresAuthentication ? SocketLocking.Unlock : SocketLocking.UnlockClear;

            var signaled = _chargingSpot.Contactor.SignalCarToGetReady(socketLocking);

            // A single retry of the same Modbus command before giving up.
            if (!signaled)
                signaled = _chargingSpot.Contactor.SignalCarToGetReady(socketLocking);

            if (!signaled)
            {
                _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, "HandleCarReadyLossDuringStartCharging: could not send SignalCarToGetReady to modbus slave");
                var eventType = EventType.ModbusSignalCarReadyError;
                var desc = "Modbus PresetSingleRegister failed.";
                _chargingSpot.SetChargingStatus(ChargingStatusEnum.NotCharging, "HandleCarReadyLossDuringStartCharging: could not send SignalCarToGetReady to modbus slave", eventType: eventType, eventMessage: desc);
                LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_SocketErrorTryAgain);
                // The status is passed as NotCharging directly instead of being read back from the
                // spot.
                MonitoringHelper.StoreEvent(eventType, _chargingSpot.Socket.SocketCode, desc, ChargingStatusEnum.NotCharging);
                _chargingSpot.UserSession = null;
                LcdHelper.TurnOnHalfScreenDisplay();
                return;
            }

            LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_WaitingForCarReady);
            LcdHelper.TurnOnHalfScreenDisplay();
            _chargingSpot.IsWaitingForCarReady = true;
            _log.Debug("_isWaitingForCarReady = true HandleCarReadyLossDuringStartCharging");
            // Setting this status last lets the next StartCharging call proceed without the
            // reset-and-prepare retry.
            _chargingSpot.SetChargingStatus(ChargingStatusEnum.WaitingForCarReady, "HandleCarReadyLossDuringStartCharging signaled car to get ready");
        }


        /// <summary>
        /// Shared cleanup when the cable is found unplugged during StartCharging. Order matters:
        /// the contactor is turned off before the status and Modbus current change, and the
        /// end-of-charging message is sent while the session still exists, just before it is
        /// dropped.
        /// </summary>
        private void HandleCableLossDuringStartCharging()
        {
            _chargingSpot.Contactor.TurnOff(SocketLocking.Unlock, "HandleCableLossDuringStartCharging");
            _chargingSpot.SetChargingStatus(ChargingStatusEnum.NotCharging, "Cable unplugged during StartCharging");
            LcdHelper.WriteFullScreen(_defaultLanguage.FullLcd_PlugInCable);
            _modbusListener.SetMaximumAllowedCurrent(_chargingSpot.Socket.SocketCode, 0);
            _chargingSpot.SendEndOfChargingMessage(_chargingSpot.UserSession, "Cable unplugged during StartCharging");
            _chargingSpot.UserSession = null;
        }


        /// <summary>
        /// A single logger shared by all instances of this workflow.
        /// </summary>
        private static readonly ZenvibexLogger _log = ZenvibexLogger.GetLogger();
    }
}
