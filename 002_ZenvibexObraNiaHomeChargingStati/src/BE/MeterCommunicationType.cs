namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum MeterCommunicationType
    {
        DLMS = 1,
        ModbusOptical = 2,
        ModbusDrs202m = 3,
        ModbusDrt301cII = 4,
        /// <summary>
        /// None is 5, not 0, so a default of 0 does not mean None.
        /// </summary>
        None = 5,
        ModbusAlgodue = 6,
    }
}
