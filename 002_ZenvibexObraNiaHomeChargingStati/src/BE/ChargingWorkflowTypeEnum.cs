/*
 * Charging workflow kinds; Type1 to Type3 alias values 1 to 3 in order.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum ChargingWorkflowTypeEnum
    {
        ZE_Ready_61851 = 1,
        Mitsubishi_iMiEV = 2,
        Universal = 3,

        Type1 = ZE_Ready_61851,
        Type2 = Mitsubishi_iMiEV,
        Type3 = Universal,
    }
}
