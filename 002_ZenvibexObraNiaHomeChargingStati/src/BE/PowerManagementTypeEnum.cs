/*
 * Power management modes, 1 to 4, with aliases equal to them; Limited and Autonomous both mean
 * LimitedWithMaxPower.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum PowerManagementTypeEnum
    {
        LimitedWithMaxPower = 1,
        ManualPlan = 2,
        ServiceProviderPlan = 3,
        SmartBuildingRegulation = 4,

        Limited = LimitedWithMaxPower,
        Autonomous = LimitedWithMaxPower,
        Manual = ManualPlan,
        DistributedPowerMgr = ServiceProviderPlan,
        PowerSmartBuilding = SmartBuildingRegulation
    }
}
