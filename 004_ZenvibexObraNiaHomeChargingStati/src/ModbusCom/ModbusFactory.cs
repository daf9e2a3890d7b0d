/*
 * Picks the Modbus implementation from the settings: the port name "ModbusSimulator" selects the
 * simulator, and any other value selects the Modbus class.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom
{
    public static class ModbusFactory
    {
        public static IModbus CreateModbus()
        {
            if (ChStatSettings.Current.ModbusPort == "ModbusSimulator")
                return ModbusSimulator.Create();
            return Modbus.Create();
        }
    }
}
