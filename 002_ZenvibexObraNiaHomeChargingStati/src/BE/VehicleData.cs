/*
 * Vehicle description. The constructor fills defaults (LIion, 22 kWh, 160 km, Universal workflow)
 * but leaves MotorPower at zero.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class VehicleData
    {
        public BatteryTypeEnum BatteryType;
        public float BatteryCapacity;//kWh
        public float Range;//km
        public float MotorPower;//W
        public ChargingWorkflowTypeEnum ChargingWorkflowType;

        public VehicleData()
        {
            BatteryType = BatteryTypeEnum.LIion;
            BatteryCapacity = 22;
            Range = 160;
            ChargingWorkflowType = ChargingWorkflowTypeEnum.Universal;
        }
    }
}
