namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    /*
    Status of charging spot referring to the charging action. For convenience this enum has similar list of entries as ChargingProcessStatusEnum:
    -NotCharging
    -Charging
    -StoppedCharging
    -HasErrors
    -OutOfOrder
    */
    public enum ChargingStatusEnum
    {
        /// <summary>avto ni prikljucen ali ne polni</summary>
        NotCharging = 1,
        /// <summary>
        /// Values 6 to 11 go beyond the header list, which names only the first five.
        /// </summary>
        Charging = 2,
        StoppedCharging = 3,
        HasErrors = 4,
        OutOfOrder = 5,
        WaitingForCarReady = 6,
        /// <summary>Critical errors are either protection or mechanical breaker. Critical errors need intervention and station restart.</summary>
        CriticalError = 7,
        TemporaryError = 8,
        /// <summary>
        /// CablePluggedInCar has no matching member in ChSpotAvailabilityEnum or
        /// ChSpotOperationStatusEnum.
        /// </summary>
        CablePluggedInCar = 9,
        /// <summary> Schedule = C3 </summary>
        ChargingPaused = 10,
        /// <summary> C3 with max power </summary>
        InitialCharging = 11,

        // Names the charging spot, the workflows, the station and the lights use for the states above.
        Available = NotCharging,
        NoVehicle = NotCharging,
        IsCharging = Charging,
        ChargingStarted = Charging,
        EndedCharging = StoppedCharging,
        ChargingFinished = StoppedCharging,
        IsPreparing = StoppedCharging,
        NotWorking = HasErrors,
        Faulted = HasErrors,
        BadStateDetected = HasErrors,
        OutOfOperation = OutOfOrder,
        NotConfigured = OutOfOrder,
        WaitingToResumeCharging = WaitingForCarReady,
        IsPreparingAuthenticated = WaitingForCarReady,
        Stopping = CriticalError,
        OutOfUse = TemporaryError,
        Error = TemporaryError,
        ChargingErrors = TemporaryError,
        MaxCableCurrent13A = TemporaryError,
        InUse = CablePluggedInCar,
        PreparingForCharging = CablePluggedInCar,
        PausedCharging = ChargingPaused,
        Finishing = ChargingPaused,
        ChargingInInitialMode = InitialCharging,
        IsPreparedAuthenticated = InitialCharging,
        Starting = InitialCharging,
        /// <summary>Tested by the workflows, never set.</summary>
        Preparing = 12,
        NoConnection = 13,

        // States of the web app (HomeWebServerImpl.ChargingStatusToInt); one value each.
        AVAILABLE = NotCharging,
        CHARGING = Charging,
        CHARGING_FINISHED = StoppedCharging,
        SOCKET_CHARGING_PAUSED = ChargingPaused,
        OCCUPIED = CablePluggedInCar,
        SOCKET_LOCKED_BY_EV_BUT_WAITING_FOR_POWER = WaitingForCarReady,
        READY = 14,
        WAITING_FOR_AUTH = 15,
        WAITING_FOR_PLUG = 16,
        ELECTRIC_VEHICLE_IS_FULL = 17,
        POWER_LIMITED = 18

    }
}
