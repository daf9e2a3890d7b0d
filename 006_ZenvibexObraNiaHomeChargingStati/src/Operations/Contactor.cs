/*
 * Drives one charging spot's contactor, car-ready signal and cable lock by writing flag bits to
 * one Modbus holding register, and turns the socket controller's diode feedback into events. The
 * constructor zeroes that register, with one retry, then registers a feedback handler with the
 * Modbus listener: SetPinValueChanged when feedback is one flag, FeedbackChanged when it is a
 * state byte. TurnOn and TurnOff go through ChangeContactorState, which writes the flags, reads
 * feedback through CheckFeedbackState and, unless the target state is already reached, waits on an
 * AutoResetEvent. While it waits, _supressEvents makes the feedback handlers signal that event
 * instead of raising ContactorOn or ContactorOff. Every writer serializes on _contactorStateLock,
 * and _lastContactorOutput keeps the last flags written so single bits can be changed later.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using Zenvibex.WinCE.GPIO;
using Zenvibex.WinCE.GPIO.Test;

namespace Zenvibex.ObraNia.HomeChargingStation.Operations
{
    /// <summary>
    /// UnlockClear has the same value as Unlock, so the methods below treat them alike; only Lock
    /// asks for the lock flag.
    /// </summary>
    enum SocketLocking {
        Lock,
        Unlock,
        UnlockClear = Unlock
    }
    /// <summary>
    /// Disposable because it owns the AutoResetEvent used to wait for feedback.
    /// </summary>
    class Contactor: IDisposable
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Taken only while TurnOn and TurnOff read State.FeedbackState to build their result.
        /// </summary>
        private object _lockFeedbackValue = new object();
        private Pin _setterPin;

        /// <summary>
        /// Holding register on the socket controller that receives the ContactorOutputFlags value.
        /// </summary>
        private ushort _setterRegister;

        /// <summary>
        /// Each flag is one bit of the written register. For example, ContactorOn,
        /// SignalCarToGetReady and LockCableInSocket together are 7, binary 111, and
        /// SignalCarToGetReady with LockCableInSocket is 6.
        /// </summary>
        [Flags]
        public enum ContactorOutputFlags
        {
            ContactorOn         = 1,
            SignalCarToGetReady = 2,
            LockCableInSocket   = 4
        }
        /// <summary>
        /// Carries the flags last written, so handlers know whether the lock bit was still set when
        /// the contactor went off.
        /// </summary>
        public class ContactorOffEventArgs : EventArgs
        {
            public ContactorOutputFlags LastContactorOutput { get; set; }
        }
        public event EventHandler ContactorOn;
        private void OnContactorOn()
        {
            if (ContactorOn != null) ContactorOn(this, null);
        }
        public event EventHandler<ContactorOffEventArgs> ContactorOff;
        private void OnContactorOff(ContactorOutputFlags lastContactorOutput)
        {
            if (ContactorOff != null)
            {
                ContactorOffEventArgs e = new ContactorOffEventArgs() {LastContactorOutput = lastContactorOutput};
                ContactorOff(this, e);
            }
        }
        public event EventHandler ContactorGainedAPhase;
        private void OnContactorGainedAPhase()
        {
            if (ContactorGainedAPhase != null) ContactorGainedAPhase(this, null);
        }
        public event EventHandler ContactorLostAPhase;
        private void OnContactorLostAPhase()
        {
            if (ContactorLostAPhase != null) ContactorLostAPhase(this, null);
        }

        /// <summary>
        /// Holds the parsed feedback state that the handlers and the TurnOn and TurnOff results
        /// read.
        /// </summary>
        public SocketControllerStates State { get; private set; }
        public ContactorOutputFlags LastContactorOutput { get { return _lastContactorOutput; } }

        /// <summary>
        /// Last flags written to _setterRegister. UnlockCable and TestLockCable start from this
        /// value, so it must match what the hardware holds.
        /// </summary>
        private ContactorOutputFlags _lastContactorOutput = 0;

        /// <summary>
        /// Set by the feedback handlers only while _supressEvents is true, and waited on in
        /// ChangeContactorState.
        /// </summary>
        private AutoResetEvent _resetEvent = new AutoResetEvent(false);

        private object _contactorStateLock = new object();

        
        /// <summary>
        /// True only inside ChangeContactorState, so no contactor events are raised during a
        /// commanded switch.
        /// </summary>
        private bool _supressEvents = false;

        // EQ501 specific variables
        private bool _usePins = true;
        
        // EQ525 specific variables
        private byte _slaveAddress = 0;
        /// <summary>
        /// Read when feedback is a full state byte.
        /// </summary>
        private ushort _IECFeedbackRegister = 0; 
        /// <summary>
        /// Read when feedback is a single bit inside the flags register.
        /// </summary>
        private ushort _IECFlagsRegister = 0; 

        private int _chargingSpotIndex;

        /// <summary>
        /// Byte index of this spot inside the two-byte register: spot 0 uses data[1], any other
        /// index uses data[0].
        /// </summary>
        private int _flagPosition;
    
        private IModbus _modbus;
        // iecVersionInfo should be NULL for older versions
        private SocketControllerCapabilities _iecCapabilities;

        /// <summary>
        /// The register write and the feedback subscription both happen here, so the object is live
        /// on the bus once constructed.
        /// </summary>
        public Contactor(int chSpotIndex, string socketCode, ushort outputRegister, 
            IModbus modbus, ModbusListener modbusListener, VersionInfo iecVersionInfo, bool isChargingPowerThreePhase) {
            _modbus = modbus;
            // 8 sockets are treated differently (data in modbus, version of IEC is set in settings)
            _usePins = false;

            _setterRegister = outputRegister;
            _slaveAddress = ChStatSettings.Current.IEC61851SlaveNumber;
            _chargingSpotIndex = chSpotIndex;
            _IECFeedbackRegister = ChStatSettings.Current.IECAdditionalStatusRegister;
            _IECFlagsRegister = ChStatSettings.Current.ChSpotInputRegister;
            // Example: chSpotIndex 0 gives 1, and chSpotIndex 1 gives 0.
            _flagPosition = ((chSpotIndex == 0) ? 1 : 0);

            // capabilities of the firmware version in eq525
            _iecCapabilities = new SocketControllerCapabilities(iecVersionInfo);
            // Without this capability, the lock bit is never set by any writer below, and
            // UnlockCable and TestLockCable return false.
            if (!_iecCapabilities.CanLockCable) 
                _log.Warn("This IEC version doesn't support locking cable in the socket. Locking commands will be ignored.");
            if (_iecCapabilities.IsFeedbackRepresentedAsOneFlag)
                _log.Info("This IEC version represents feedback as one flag");
            else 
                _log.Info("This IEC version represents feedback as three flags");

            State = new SocketControllerStates(isChargingPowerThreePhase, socketCode);

            // cleanup the state, i.e. PowerOff, ContactorOff, LockOff
            try {
                // Zero clears all three flags: contactor off, no car-ready signal, cable unlocked.
                // A failed write is retried once and then only logged.
                ushort registerValue = 0;
                bool success = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, registerValue);
                if (!success) {
                    success = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, registerValue);
                    if (!success) _log.Error("Contactor's PresetSingleRegister failed while trying to initialize it");
                }
            } catch (Exception ex) {
                // An exception here is logged and construction still completes.
                _log.ErrorException("", ex);
            }

            LcdHelper.ReinitializeLcdDisplay();
            
            // The handler choice uses the listener's flag, while CheckFeedbackState uses
            // _iecCapabilities. Both name the same one-flag versus state-byte format.
            if (modbusListener.IsFeedbackRepresentedAsOneFlag)
                modbusListener.AddIECFlag(chSpotIndex, ModbusListener.IECFlagType.DiodeState, SetPinValueChanged);
            else
                modbusListener.AddIECFlag(chSpotIndex, ModbusListener.IECFlagType.DiodeState, FeedbackChanged);
        }

        #region modbus stuff
        /// <summary>
        /// Values that are not bool are ignored. The value itself is not read: the decision uses
        /// State.FeedbackState as it stands, so B1 raises ContactorOn and any other state raises
        /// ContactorOff.
        /// </summary>
        public void SetPinValueChanged(object objNewValue) {
            if (objNewValue.GetType() == typeof(bool)) {
                _log.Debug("SetPinValueChanged FeedbackState = " + State.FeedbackState);
                //feedback switch to E (SignalCarToGetReady == 0):
                if (_supressEvents) {
                    _resetEvent.Set();
                } else if (State.FeedbackState == FeedbackStateEnum.B1)
                    OnContactorOn();
                else
                    OnContactorOff(_lastContactorOutput);
            }
        }

        /// <summary>
        /// Values that are not byte are ignored. State supplies the previous and new states, and
        /// only a real change raises an event.
        /// </summary>
        public void FeedbackChanged(object objNewValue) {
            FeedbackStateEnum newFeedbackState, previousFeedbackState;
            if (objNewValue.GetType() == typeof(byte)) {
                State.GetFeedbackState(out previousFeedbackState, out newFeedbackState);
                _log.Debug("FeedbackChanged was called with new value: newFeedbackState: {0} (previousFeedbackState: {1})", newFeedbackState, previousFeedbackState);
                // Returning before the suppression check means a repeated state never wakes a
                // waiting ChangeContactorState.
                if (previousFeedbackState == newFeedbackState) {
                    _log.Debug("FeedbackChanged: previousFeedbackState == newFeedbackState");
                    // Eq525 specific: there are multiple calls of this function without changing feedback state
                    //          some of them are due to cycling of 'ContactorStateHandler', some may span 1ms
                    //          not sure if it's ok to return here in every case
                    return;
                }

                // During a commanded switch, any real change only releases the wait, and no event
                // is raised.
                if (_supressEvents) {
                    _log.Debug("FeedbackChanged: events are suppressed. _resetEvent.Set();");
                    _resetEvent.Set();
                    return;
                }
                switch (previousFeedbackState) // old state
                {
                    // Transitions out of B1: to B2 means off, and to D means a phase was lost. Any
                    // other target raises nothing.
                    case FeedbackStateEnum.B1:
                        if (newFeedbackState == FeedbackStateEnum.B2)
                            OnContactorOff(_lastContactorOutput);
                        else if (newFeedbackState == FeedbackStateEnum.D)
                            OnContactorLostAPhase();
                        break;
                    // Transitions out of B2: to B1 means on, and to D means a phase was gained.
                    case FeedbackStateEnum.B2:
                        if (newFeedbackState == FeedbackStateEnum.B1)
                            OnContactorOn();
                        else if (newFeedbackState == FeedbackStateEnum.D)
                            OnContactorGainedAPhase();
                        break;
                    // Transitions out of D: to B2 means off, and to B1 means on.
                    case FeedbackStateEnum.D:
                        if (newFeedbackState == FeedbackStateEnum.B2)
                            OnContactorOff(_lastContactorOutput);
                        else if (newFeedbackState == FeedbackStateEnum.B1)
                            OnContactorOn();
                        break;
                    // Only B1, B2 and D are handled as previous states; any other is logged.
                    default:
                        _log.Error("Unknown previousFeedbackState: " + previousFeedbackState);
                        break;
                }
            }
        }
        
        /// <summary>
        /// Waits up to 3000 ms and returns true only if feedback is B1 afterwards. A failed
        /// register write therefore shows up as false unless feedback was already B1. Exceptions
        /// from ChangeContactorState reach the caller.
        /// </summary>
        public bool TurnOn(SocketLocking lockTheSocket, string reason) {
            lock(_contactorStateLock) {
                bool lockCableInSocket = (lockTheSocket == SocketLocking.Lock);
                ChangeContactorState(true, lockCableInSocket, 3000, reason);
                LcdHelper.ReinitializeLcdDisplay();
                lock (_lockFeedbackValue) {
                    _log.Info("Turning contactor on ended, feedback state now: {0}", State.FeedbackState); 
                    return (State.FeedbackState == FeedbackStateEnum.B1);
                }
            }
        }

        /// <summary>
        /// Clears ContactorOn and SignalCarToGetReady, keeps only the lock bit if asked, and waits
        /// up to 9000 ms. Returns true only if feedback is B2.
        /// </summary>
        public bool TurnOff(SocketLocking lockTheSocket, string reason) {
            lock(_contactorStateLock) {
                _log.Info("Turning contactor off... socketLocking: {0}", lockTheSocket);
                bool lockCableInSocket = (lockTheSocket == SocketLocking.Lock);
                ChangeContactorState(false, lockCableInSocket, 9000, reason);
                LcdHelper.ReinitializeLcdDisplay();
                lock (_lockFeedbackValue) {
                    _log.Info("Turning contactor off ended, feedback state now: {0}", State.FeedbackState); 
                    return (State.FeedbackState == FeedbackStateEnum.B2);
                }
            }
        }

        /// <summary>
        /// Writes SignalCarToGetReady without ContactorOn, giving 2, or 6 with the lock bit. It
        /// does not wait for feedback. _lastContactorOutput takes the new flags before the write,
        /// whether or not the write succeeds. Exceptions give false.
        /// </summary>
        public bool SignalCarToGetReady(SocketLocking lockTheSocket) {
        	lock(_contactorStateLock) {
                try {
                    bool lockCableInSocket = (lockTheSocket == SocketLocking.Lock);

                    _lastContactorOutput = ContactorOutputFlags.SignalCarToGetReady;
                    if (_iecCapabilities.CanLockCable && lockCableInSocket) 
                        _lastContactorOutput |= ContactorOutputFlags.LockCableInSocket;
                    _log.Info("ContactorFlags: {0} (SignalCarToGetReady) socketLock: {1}", Convert.ToString((int) _lastContactorOutput, 2), lockCableInSocket);
                    ushort registerValue = (ushort) _lastContactorOutput;
                    bool result = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, registerValue);
                    if (!result)
                        _log.Error("Contactor's SignalCarToGetReady failed.");
                    return result;
                } catch (Exception ex) {
                    _log.ErrorException("", ex);
                }
                return false;
            }
        }

        /// <summary>
        /// Clears only the lock bit and keeps the other flags. For example, 7 becomes 3, and 6
        /// becomes 2.
        /// </summary>
        public bool UnlockCable() {
            if (!_iecCapabilities.CanLockCable) return false;
            lock(_contactorStateLock) {
                try {
                    ContactorOutputFlags lastContactorOutput = _lastContactorOutput;

                    _lastContactorOutput &= ~ContactorOutputFlags.LockCableInSocket;
                    ushort registerValue = (ushort) _lastContactorOutput;
                    bool result = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, registerValue);
                    _log.Info("UnlockCable (contactor flags) from {0} to {1}",
                                            Convert.ToString((int) lastContactorOutput, 2).PadLeft(8, '0'),
                                            Convert.ToString((int) _lastContactorOutput, 2).PadLeft(8, '0'));
                    _log.Debug("Unlock cable: {0}", result);
                    if (result) return true;
                    _log.Error("UnlockCable failed while trying to unlock");
                } catch (Exception ex) {
                    _log.ErrorException("", ex);
                }
                return false;
            }
        }

        /// <summary>
        /// Sets or clears only the lock bit. For example, 2 with doLock true becomes 6, and 6 with
        /// doLock false becomes 2.
        /// </summary>
        public bool TestLockCable(bool doLock) {
            if (!_iecCapabilities.CanLockCable) return false;
            lock(_contactorStateLock) {
                try {
                    ContactorOutputFlags lastContactorOutput = _lastContactorOutput;

                    if (doLock) 
                        _lastContactorOutput |= ContactorOutputFlags.LockCableInSocket;
                    else
                        _lastContactorOutput &= ~ContactorOutputFlags.LockCableInSocket;
                    ushort registerValue = (ushort) _lastContactorOutput;
                    bool result = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, registerValue);
                    _log.Debug("TestLockCable action doLock: {0}", doLock);
                    _log.Info("TestLockCable (contactor flags) from {0} to {1}",
                                            Convert.ToString((int) lastContactorOutput, 2).PadLeft(8, '0'),
                                            Convert.ToString((int) _lastContactorOutput, 2).PadLeft(8, '0'));
                    _log.Debug("TestLockCable: {0}", result);
                    if (result) return true;
                    _log.Error("TestLockCable failed");
                } catch (Exception ex) {
                    _log.ErrorException("", ex);
                }
                return false;
            }
        }


        /// <summary>
        /// Callers already hold _contactorStateLock; the lock is re-entrant for the same thread.
        /// The flags are rebuilt from zero, so turning off writes 0, or 4 with the lock bit.
        /// </summary>
        private void ChangeContactorState(bool shouldContactorTurnOn, bool lockCableInSocket, int waitingMs, string reason) {
            lock(_contactorStateLock) {
                try {
                    _supressEvents = true;
                    
                    _lastContactorOutput = 0;
                    if (shouldContactorTurnOn)
                        _lastContactorOutput = ContactorOutputFlags.ContactorOn | ContactorOutputFlags.SignalCarToGetReady;
                    if (_iecCapabilities.CanLockCable && lockCableInSocket) 
                        _lastContactorOutput |= ContactorOutputFlags.LockCableInSocket;
                    _log.Info("ChangeContactorState flags to {0}, wait time: {1}ms, reason: {2} socketLock: {3}", Convert.ToString((int) _lastContactorOutput, 2).PadLeft(8, '0'), waitingMs, reason, lockCableInSocket);
                    ushort registerValue = (ushort) _lastContactorOutput;
                    // If the write fails, no feedback is read and there is no wait. The caller
                    // then judges success from the last known feedback state.
                    bool presetSingleRegisterResult = _modbus.PresetSingleRegister(_slaveAddress, _setterRegister, registerValue);

                    if (presetSingleRegisterResult) {
                        FeedbackStateEnum feedbackState;
                        // If the read fails, doWait stays true and the full timeout may be spent.
                        bool resultCheckFeedbackState = CheckFeedbackState("ChangeContactorState", out feedbackState);
                        bool doWait = true;
                        if (resultCheckFeedbackState) {
                            if (shouldContactorTurnOn && State.FeedbackState == FeedbackStateEnum.B1)  {
                                // diode signal shows that the evse is already at B1 state 
                                doWait = false;
                            } else if (!shouldContactorTurnOn && State.FeedbackState == FeedbackStateEnum.B2)  {
                                // diode signal shows that the evse is already at B2 state 
                                doWait = false;
                            }
                        }

                        // Clears any earlier signal, so WaitOne returns early only on a signal set
                        // after this point, or on timeout.
                        _resetEvent.Reset();
                        if (doWait) {
                            _log.Debug("ChangeContactorState waiting for feedback to change");
                            Stopwatch stopWatch = new Stopwatch();
                            stopWatch.Start();
                            // A timeout is not reported. Callers compare State.FeedbackState
                            // afterwards.
                            _resetEvent.WaitOne(waitingMs, false);
                            stopWatch.Stop();
                            _log.Debug("ChangeContactorState finished waiting for feedback to change (actual waiting time: {0} ms)", stopWatch.ElapsedMilliseconds);
                        }
                    } else
                        _log.Error("Contactor's PresetSingleRegister failed while trying to turn it " + (shouldContactorTurnOn ? "ON" : "OFF"));
                } finally {
                    // Runs even when the write or read throws, so events resume. The exception
                    // itself propagates to TurnOn or TurnOff.
                    _supressEvents = false;
                }
            }
        }

        /// <summary>
        /// Warning: it's intentionally slow, because is quite frequently causing problems on modbus (specially with previous charger boards)!
        /// </summary>
        /// <param name="feedbackState"></param>
        /// <returns>True if successfully read</returns>
        public bool CheckFeedbackState(string caller, out FeedbackStateEnum feedbackState) {
            // Both branches expect exactly two bytes, one 16-bit register, and pick this spot's
            // byte by _flagPosition.
            byte[] data = null;
            bool result = false;
            bool resultReadRegisters = false;
            var localStopWatch = new Stopwatch();
            if (_iecCapabilities.IsFeedbackRepresentedAsOneFlag) {
                // only this hack works in EQ525 non-v41 version
                _modbus.ReadRegistersSlower(_slaveAddress, _IECFlagsRegister, 1, out data);
                localStopWatch.Start();
                if (data != null && data.Length == 2) {
                    byte controlValue = data[_flagPosition];
                    // Bit 3 carries the feedback. For example, a byte of 12 gives 12 & 8 == 8,
                    // which is true, and a byte of 4 gives false.
                    bool feedbackValue = (controlValue & 8) == 8;
                    State.SetFeedbackState(feedbackValue, localStopWatch);
                    result = true;
                } else result = false;
            } else {
                resultReadRegisters = _modbus.ReadRegistersSlower(_slaveAddress, _IECFeedbackRegister, 1, out data);
                localStopWatch.Start();
                if (resultReadRegisters && data != null && data.Length == 2) {
                    // here use data[1] for charging point 1 and data[0] for charging point 2.
                    byte controlValue = data[_flagPosition];
                    // In this format the whole byte goes to State for decoding.
                    State.SetFeedbackState(controlValue, localStopWatch);
                    result = true;
                } else result = false;
            }
            // The message names the failure stage: a read failure, a null buffer, or a byte count
            // other than two.
            if (!result) {
                string dataInfo;
                if (!resultReadRegisters) 
                    dataInfo = "failure in modbus communication";
                else if (data == null)
                    dataInfo = "null";
                else
                    dataInfo = data.Length  + " bytes";
                _log.Error("CheckFeedbackState (called by {0}) expected to receive two bytes from IEC, but got {1}", caller, dataInfo);
            }
            // On failure this is the previous known state, because State was not updated.
            feedbackState = State.FeedbackState;
            return result;
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Prevents the event from being closed twice.
        /// </summary>
        private bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Finalizer path; it still closes the event if Dispose was never called.
        /// </summary>
        ~Contactor()
        {
            Dispose(false);
        }

        /// <summary>
        /// _usePins is false from this constructor, so the pin branch is skipped. The finalizer is
        /// suppressed only on the explicit Dispose path.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed) {
                _resetEvent.Close();
                if (_usePins) _setterPin.Dispose();
                _disposed = true;
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
