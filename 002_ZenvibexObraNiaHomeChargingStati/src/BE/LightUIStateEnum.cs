namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum LightUIStateEnum
    {
        /// <summary>
        /// Values 10 and 13 are not assigned.
        /// </summary>
        Available = 1,
        CablePluggedInStation = 2,
        TemporaryError = 3,
        WaitingForCarReady = 4,
        WaitingForScheduledCharging = 5,
        Charging = 6,
        /// <summary> it's blinking orange-green but more orange </summary>
        ChargingNoFeedback = 7,
        /// <summary>critical error, needs server intervention or services fix</summary>
        CriticalError = 9,
        ///<summary> motion detection should run for 3 seconds, then switch to purple </summary>
        WaitingForAuthentication = 11,
        AuthenticatedWaitingForCable = 12,
        WaitingForResponseFromMonitoring = 14,

        // Names the charging spot and the lights use for the states above.
        PluggedInWaiting = CablePluggedInStation,
        CableUnpluggedFromCar = CablePluggedInStation,
        Error = TemporaryError,
        Starting = WaitingForCarReady,
        CarCharged = ChargingNoFeedback,
        NotWorking = CriticalError,
        AlreadyOccupied = WaitingForAuthentication,
        CablePluggedInCar = AuthenticatedWaitingForCable,
        Authenticating = WaitingForResponseFromMonitoring,
        Off = 0,
        Rebooting = 8,
    }
}
