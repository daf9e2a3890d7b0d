// Namespaces this library's files import that hold nothing of their own here.
namespace Zenvibex.ObraNia.HomeChargingStation.Common.Serialization { }
namespace Zenvibex.ObraNia.ChargingStation.Common.BE { }
namespace Zenvibex.ObraNia.ChargingStation.Common.Dal.Utils { }
