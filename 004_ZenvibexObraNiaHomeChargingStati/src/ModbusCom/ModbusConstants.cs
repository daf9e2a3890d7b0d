namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// Slave addresses on the station's Modbus. IEC and IOController are the values the station
    /// settings give as IEC61851SlaveNumber and IOControllerSlaveNumber.
    /// </summary>
    public enum ModbusAddressEnum : byte
    {
        IEC = 1,
        GSM = 2,
        IOController = 3,
        ParkingSensors = 4
    }

    /// <summary>
    /// Registers of the IEC 61851 controller. Status, CableCurrent, MaxCurrent, Settings and
    /// Feedback are the values the station settings give as ChSpotInputRegister,
    /// MaxCableCurrentRegister, MaxCurrentRegister, ContactorOutputRegister and
    /// IECAdditionalStatusRegister; Settings is also the register the welding signal is written to.
    /// </summary>
    public enum IECRegister : ushort
    {
        Status = 0,
        CableCurrent = 1,
        MaxCurrent = 2,
        Settings = 3,
        Feedback = 4,
        CPVALLimits = 5
    }

    /// <summary>
    /// Modbus function codes.
    /// </summary>
    public enum FunctionCode : byte
    {
        ReadHoldingRegisters = 0x03
    }

    /// <summary>
    /// Modbus function codes as the meter readers name them.
    /// </summary>
    public enum ModbusFunction : byte
    {
        m04 = 0x04
    }
}
