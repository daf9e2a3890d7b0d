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
        InitialCharging = 11

    }
}
