/*
 * User states; Blocked is 0, the default, and NotActive aliases it.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum UserStatusEnum
    {
        Blocked = 0,
        Active = 1,
        Deleted = 2,
        NotActive = Blocked
    }
}
