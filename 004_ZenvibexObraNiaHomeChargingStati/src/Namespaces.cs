// Namespaces this library's files import that hold nothing of their own here.
namespace Zenvibex.ObraNia.ChargingStation.Logging { }
namespace Zenvibex.ObraNia.HomeChargingStation.Common.Logging { }
namespace Zenvibex.ObraNia.ChargingStation.Common.IO { }
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BL { }
