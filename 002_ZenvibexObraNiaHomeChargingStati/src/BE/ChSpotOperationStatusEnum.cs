namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    /*
    Initial status of charging spot, meaning the operation status.
    */
    public enum ChSpotOperationStatusEnum
    {
        /// <summary>
        /// Starts at 1, so 0 is no status. Same-named members in ChSpotAvailabilityEnum have other
        /// numbers.
        /// </summary>
        Available = 1,
        InPreparationForCharging = 2,
        Charging = 3,
        WaitingForCarReady = 4,
        StoppedCharging = 5,
        HasErrors = 6,
        ReservedBlocked = 7,
        OutOfOrder = 8,
        ChargingPaused = 9,
        TemporaryError = 10,

        // Names the charging spot reports the states above with.
        NotCharging = Available,
        CablePluggedInCar = InPreparationForCharging,
        InitialCharging = WaitingForCarReady,
        EndedCharging = StoppedCharging,
        NotWorking = HasErrors,
        CableIsPluggedInChargerWaitingForCard = ReservedBlocked,
        OutOfOperation = OutOfOrder,
        PausedCharging = ChargingPaused,
        OutOfUse = TemporaryError
    }
}
