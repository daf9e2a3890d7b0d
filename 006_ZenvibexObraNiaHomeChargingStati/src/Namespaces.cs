// Namespaces this program's files import that hold nothing of their own here.
namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Finger { }
namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.WifiConnection { }
namespace Zenvibex.ObraNia.HomeChargingStation.Common.UserInput { }
