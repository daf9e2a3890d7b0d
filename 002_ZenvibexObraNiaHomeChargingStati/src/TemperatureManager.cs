namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
    /// <summary>
    /// The station's temperature is read by the ModbusListener from the IO controller; this
    /// manager holds no resources of its own to release.
    /// </summary>
    public static class TemperatureManager
    {
        public static void ReleaseResources()
        {
        }
    }
}
