/*
 * Codes for events a station reports, from user login through socket faults, protection trips and
 * enclosure alarms to system errors. Explicit values fall in ranges: 1–8 for user and session
 * actions, 20–39 for socket and charging faults, 50–53 for protection, 54–74 for events with no
 * counterpart, 100–104 for enclosure conditions and 200–250 for system messages. Aliases reuse
 * those values, so names that share a value are one member: equality, switch and casts cannot tell
 * them apart, and ToString may return either name.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum EventType
    {
        /// <summary>
        /// Login by card is 1. Values 9 to 19 are unused, so a new session event can go there
        /// without clashing.
        /// </summary>
        UserLogInWithRFID = 1,
        /// <summary>Z2E sporoči, če se uporabnik odjavi ali čas avtorizacije poteče</summary>
        UserLogOutWithRFID = 2,
        /// <summary>
        /// Remote start and stop (3, 4) are codes distinct from the start and end of charging (5,
        /// 6).
        /// </summary>
        ChargingStartedRemotely = 3,
        RemoteStopOfCharging = 4,
        ChargingStarted = 5,
        ChargingEnded = 6,
        AuthenticationWithoutFreeSocket = 7,
        AuthenticationUnsuccessfull = 8,


        /// <summary>
        /// Socket and charging faults run from 20 to 39 with no gaps; 40 to 49 stay free.
        /// </summary>
        CablePluggedIn = 20,
        CablePluggedOut = 21,
        UnexpectedEndOfCharging = 22,
        ErrorInCommunicationWithEnergyMeter = 23,
        NoEnergyFlowAfterChargingStarted = 24,
        /// <summary>v timeru ČE JE STATUS POLNE rečemo modbusu, naj povečuje cureht za 0.1A</summary>
        NoEnergyFlowWhileCharging = 25,
        /// <summary>vtikač ni bil priključen v določenem času, kar je serija napak. </summary>
        PlugWasNotPluggedInTimelyFashion = 26,
        PlugInsertedButNoAuthentication = 27,
        ContactorDidntTurnOn = 28,
        ContactorDidntTurnOff = 29,
        ReservationBecameActive = 30,
        NewReservationAccepted = 31,
        ReservationWasDropped = 32,
        ReservationUserAuthenticated = 33,
        AuthenticationPeriodElapsed = 34,
        UserDidntUnplugVehicleAfterCharging = 35,
        /// <summary>Za primerjavo s ChargingPointId, ko je avtorizacija poteka v ReserveCharging: GetAccessStatus</summary>
        AuthenticatedUserDoesntHaveReservation = 36,
        RemoteStartOfChargingNotSuccessfull = 37,
        NoElectricalFeedbackDuringCharging = 38,
        SomePhasesDontHaveFeedback = 39,


        /// <summary>
        /// Protection faults are 50 to 53. ChgSptCurrentSwitchedOffProtectionIsActive aliases the
        /// general ProtectionError (50), not one of the specific kinds.
        /// </summary>
        ProtectionError = 50,
        OvercurrentProtectionError = 51,
        GroundProtectionError = 52,
        OvervoltageProtectionError = 53,


        /// <summary>
        /// Enclosure and environment conditions use 100 to 104.
        /// </summary>
        DoorsOpen = 100,
        TemperatureHigh = 101,
        TemperatureLow = 102,
        MoistureHigh = 103,
        MechanicalBreakingError = 104,


        /// <summary>
        /// System messages start at 200. SysMsg and Info below both equal this value, so a handler
        /// for it also receives them.
        /// </summary>
        GenericSystemMessage = 200,
        ErrorWhileSettingConfiguration = 201,
        ErrorWhileStartingStation = 202,
        ErrorInCommunicationWithControlCenter = 203,
        ErrorInMsmq = 204,
        ErrorInStationWebService = 205,
        ErrorInCommunicationWithRFID = 206,
        StationInRestartSequence = 207,
        GeneralFaultOnStation = 208,
        /// <summary>
        /// 209 is skipped. StationOutOfOrder below is an alias of this value, 210.
        /// </summary>
        StationOutOfOperation = 210,
        ApplicationUpdateDowloaded = 211,
        ApplicationUpdateCouldNotBeDownloaded = 212,
        InstallationStarted = 213,
        LicenceFileWasNotTransferedSuccessfuly = 214,
        /// <summary>
        /// Two separate codes for a failed pre-start step: a zero charging id (215) and a null
        /// return (216).
        /// </summary>
        BeforeStartedCharging_ChargingIdWasZero = 215,
        BeforeStartedCharging_ReturnedNull = 216,
        OperationsIsStarting = 217,
        ErrorDuringInstallation = 218,
        MissingLanguageFile = 219,
        CouldNotOpenPortForModbusCommunication = 220,
        ModbusSlaveDidntAcknowledgeCommandToLights = 221,
        CouldNotSetMaximumCurrent = 222,
        CouldNotSendSignalForCarToGetReady = 223,
        BadCurrentReadings = 224,
        CurrentTooHighButNooneIsCharging = 225,
        CurrentTooHigh = 226,
        CouldNotCloseChargingRecord = 227,
        CouldNotConfigureOpticalMeterReader = 228,
        CouldNotReadIecFlags = 229,
        ContactorWasOnWhileNotCharging = 230,
        UserAuthenticationFailed_UserBlocked = 231,
        UserAuthenticationFailed_ContractExpired = 232,
        UserAuthenticationFailed_UnknownIdentification = 233,
        NetworkSettingsWereResetToDefaultValues = 234,
        CouldNotStartChargingDueToPowerLimit = 235,
        PausedChargingDueToPowerLimit = 236,
        DsmPlanInEffectDuringCharging = 237,
        DsmPlanEndedDuringCharging = 238,
        /// <summary>
        /// UnknownError below has this same value, 239.
        /// </summary>
        UnexpectedException = 239,
        PutInOperationSuccessful = 240,
        PutInOperationFailed = 241,
        ConnectionWithControlCenterRestored = 242,
        FeedbackRemainedWhileNotCharging = 243,
        DatabaseError = 244,
        RestartStationFailed = 245,
        /// <summary>
        /// 248 and 249 are unused between the limit events and 250.
        /// </summary>
        EventLimitReached = 246,
        AuthenticationLimitReached = 247,
        /// <summary>
        /// Highest explicit value; InstallationCompleted below is an alias of it.
        /// </summary>
        InstallationSuccessful = 250,

        // Names used by the station's parts for the events above.
        CardSwipedOnStation = UserLogInWithRFID,
        /// <summary>
        /// Aliases start here. Each takes an earlier member's value, and several names can share
        /// one: for example, GeneralFaultOnStation (208) is also EvseInternalError, Error and
        /// HardwareError.
        /// </summary>
        UserStoppedAuthenticationWithStopCard = UserLogOutWithRFID,
        RemoteStartChargingRequestOnStation = ChargingStartedRemotely,
        RemoteStopChargingRequestOnStation = RemoteStopOfCharging,
        StartCharging_Done = ChargingStarted,
        UserNotAuthenticated = AuthenticationUnsuccessfull,
        SocketCablePluggedInCar = CablePluggedIn,
        SocketCablePluggedOutOfCar = CablePluggedOut,
        ChgSptDiscoupling = CablePluggedOut,
        ChgSptChargeIsBroken = UnexpectedEndOfCharging,
        ModuleFault = ErrorInCommunicationWithEnergyMeter,
        IOControllerStoppedMeterReading = ErrorInCommunicationWithEnergyMeter,
        CurrentLossDuringStart = NoEnergyFlowAfterChargingStarted,
        ChgSptCurrentWasNotSwitchedOff = ContactorDidntTurnOff,
        AuthenticationExpired = AuthenticationPeriodElapsed,
        ContactorFeedbackAllMissing = NoElectricalFeedbackDuringCharging,
        ContactorFeedbackPhasesMissing = SomePhasesDontHaveFeedback,
        ChgSptCurrentSwitchedOffProtectionIsActive = ProtectionError,
        SysMsg = GenericSystemMessage,
        Info = GenericSystemMessage,
        EvseConfigurationError = ErrorWhileSettingConfiguration,
        /// <summary>
        /// _205_FilesystemShortage and C_ERROR both equal ErrorInStationWebService, 205.
        /// </summary>
        _205_FilesystemShortage = ErrorInStationWebService,
        C_ERROR = ErrorInStationWebService,
        RfidError = ErrorInCommunicationWithRFID,
        ShutdownSoftwareRestart = StationInRestartSequence,
        EvseInternalError = GeneralFaultOnStation,
        Error = GeneralFaultOnStation,
        HardwareError = GeneralFaultOnStation,
        StationOutOfOrder = StationOutOfOperation,
        PreparedSoftwareInstallation = ApplicationUpdateDowloaded,
        UnsuccessfulSoftwareInstallation = ApplicationUpdateCouldNotBeDownloaded,
        ChgSptStartChargingChrgIdErr = BeforeStartedCharging_ChargingIdWasZero,
        StationStartup = OperationsIsStarting,
        InstallationError = ErrorDuringInstallation,
        /// <summary>
        /// ModbusError equals the lights-acknowledgment failure (221), so any event stored under
        /// this name reads back as that specific one.
        /// </summary>
        ModbusError = ModbusSlaveDidntAcknowledgeCommandToLights,
        ChgSptStartChargingCurrenError = CouldNotSetMaximumCurrent,
        ModbusSignalCarReadyError = CouldNotSendSignalForCarToGetReady,
        ChgSptUnableToReadCurrent = BadCurrentReadings,
        ChgSptApprovedCurrentExceeded = CurrentTooHigh,
        ChgSptUnableToReadCtrl = CouldNotReadIecFlags,
        ChgSptContactorIsOn = ContactorWasOnWhileNotCharging,
        NetworkSettingResetPinPressed = NetworkSettingsWereResetToDefaultValues,
        UnknownError = UnexpectedException,
        ChgSptContactorFeedbackRemains = FeedbackRemainedWhileNotCharging,
        InstallationCompleted = InstallationSuccessful,

        // Events with no counterpart above.
        ChgSptCurrentWasSwitchedOn = 54,
        /// <summary>
        /// This run, 54 to 74, fills the gap after the protection group. A new member must not
        /// reuse any number above, or it silently becomes an alias instead of a new event.
        /// </summary>
        ChgSptImpulseIsReceived = 55,
        ChgSptModbusDevIOErr = 56,
        ChgSptModbusLogicErr = 57,
        ChgSptModbusProtocolErr = 58,
        ChgSptPowerReservationCancelled = 59,
        ChgSptProtectionWasActive = 60,
        ChgSptStartStopCurrent = 61,
        ChgSptStopChargingError = 62,
        IECError = 63,
        ModbusCommError = 64,
        PartialCurrentLossDuringStart = 65,
        IOControllerCouldNotBeConfigured = 66,
        SERVICE_CRASH = 67,
        SERVICE_ERROR = 68,
        DatabaseQueueShudDown = 69,
        InternalChargingHandshakingAuthorized = 70,
        ReadingFromEEPROM = 71,
        SocketInit = 72,
        StationLogicError = 73,
        StatusCallAfterPreparedSoftwareInstallation = 74,
    }
}
