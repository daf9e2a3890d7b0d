namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum ChargingModeEnum
    {
        /// <summary>
        /// Starts at 1, so a default of 0 matches neither mode.
        /// </summary>
        MaxPower = 1,
        Scheduled = 2,

        // Touch UI and server names: high priority charges at full power, low priority follows the plan.
        HighPriority = MaxPower,
        MaximumPower = MaxPower,
        Immediate = MaxPower,
        LowPriority = Scheduled,
        PlanActive = Scheduled,
        Smart = Scheduled,
        CHARGING_LOADBALANCED = Scheduled,
        InitialCharge = 3
    }
}
