namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum ChargingModeEnum
    {
        /// <summary>
        /// Starts at 1, so a default of 0 matches neither mode.
        /// </summary>
        MaxPower = 1,
        Scheduled = 2
    }
}
