/*
 * Nested data holders for power management. PowerManagementSection carries one section per mode,
 * each with Enabled and Active flags and its own settings, plus a minimum current limit. All four
 * sections are created up front, while the smart-building feeder measurement and all arrays start
 * null.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.WS.DTO
{
    public class PowerManagementSection
    {
        public FuncLimitedWithMaxPowerSection FuncLimitedWithMaxPower = new FuncLimitedWithMaxPowerSection();

        public ManualPlanSection ManualPlan = new ManualPlanSection();

        public ServiceProviderPlanSection ServiceProviderPlan = new ServiceProviderPlanSection();

        public SmartBuildingSection SmartBuilding = new SmartBuildingSection();

        public int LimitMinCurrent = 0;
    }

    public class FuncLimitedWithMaxPowerSection
    {
        public bool Enabled;
        public bool Active;
        public int LimitMaxCurrent;
    }

    public class ManualPlanSection
    {
        public bool Enabled;
        public bool Active;
        /// <summary>
        /// Nullable, so "no planned energy" can be told apart from zero.
        /// </summary>
        public float? PlannedEnergyPerDay;

        public int[] Schedule;
    }

    public class ServiceProviderPlanSection
    {
        public bool Enabled;
        public bool Active;
        public string ServiceProviderUrl = null;
        public float PlannedEnergyToday;
        public float PlannedEnergyTomorrow;

        /// <summary>
        /// Holds floats, whereas the manual plan schedule holds ints.
        /// </summary>
        public float[] Schedule;
    }

    public class SmartBuildingSection
    {
        public bool Enabled;
        public bool Active;
        public float AvailableChargingPower;

        
        public class MainFeederMeasurementSection
        {
            /// <summary>
            /// Nullable, so a missing reading is distinct from a zero reading.
            /// </summary>
            public float? Value;
            public string Address;
            public int Quality;
        }
        /// <summary>
        /// Null until a measurement is assigned, so readers must check it.
        /// </summary>
        public MainFeederMeasurementSection MainFeederMeasurement = null;

        public class StationNode
        {
            public string Address;
            public bool IsMaster;
            public int CommunicationQuality;
            public float MaxPowerSetpoint;
        }
        /// <summary>
        /// Null until assigned; no array is created here.
        /// </summary>
        public StationNode[] StationNodes;
    }
}
