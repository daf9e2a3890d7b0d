/*
 * Holds an untyped object array alongside the members inherited from BaseEntity.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.WS.DTO
{
  class GenericTable : BaseEntity
  {
    public object[] aaData;
  }
}
