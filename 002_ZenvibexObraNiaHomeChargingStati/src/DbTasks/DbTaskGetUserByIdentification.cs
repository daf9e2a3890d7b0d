/*
 * Describes one user lookup by identification code and type, both set by the constructor. Result
 * starts null and holds the matching User once it is assigned.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
  public class DbTaskGetUserByIdentification: DbTaskBase
  {
    public IdentificationTypeEnum IdentificationType;
    public string IdentificationCode = "";
    public User Result = null;

    public DbTaskGetUserByIdentification(string idCode, IdentificationTypeEnum idType)
    {
      this.IdentificationCode = idCode;
      this.IdentificationType = idType;
    }
  }
}
