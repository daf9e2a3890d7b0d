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

        // Names the charging spot uses for the types above.
        OpticalPort = ModbusOptical,
        DRS202M = ModbusDrs202m,
        DRT301C2 = ModbusDrt301cII,
        NoMeter = None,
        ALGODUEKR = ModbusAlgodue,
        Modbus = 7,
        // Meter models the IO controller reads.
        ABB = 8,
        B23102357_230 = 9,
        B23102357_415 = 10,
        B23112357_230 = 11,
        B24112357_230 = 12,
        B24124357_230 = 13,
    }
}
