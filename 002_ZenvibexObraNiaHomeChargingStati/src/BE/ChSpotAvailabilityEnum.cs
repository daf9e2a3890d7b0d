namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    /*
    Status of charging spot availability. It is calculated from ChSpotOperationStatusEnum and UserIdentification.
    */
    public enum ChSpotAvailabilityEnum
    {
        /// <summary>
        /// Starts at 0, so an unset value reads as Available. Numbers differ from
        /// ChSpotOperationStatusEnum.
        /// </summary>
        Available = 0,
        ReservedAvailable = 1,
        ReservedBlocked = 2,
        WaitingForCarReady = 3,
        Charging = 4,
        ChargingPaused = 5,
        StoppedCharging = 6,
        NotWorking = 7,
        CriticalError = 8,
        TemporaryError = 9,

        // Names the charging spot and the station use for the states above.
        PausedCharging = ChargingPaused,
        ChargingEnded = StoppedCharging,
        OutOfUse = TemporaryError,
        Free = ReservedAvailable,
        Reserved = ReservedBlocked,
        Authenticate = WaitingForCarReady,
        IsCharging = Charging,
        IsPreparing = ChargingPaused,
        OperationError = TemporaryError,
        Unavailable = CriticalError
    }
}
