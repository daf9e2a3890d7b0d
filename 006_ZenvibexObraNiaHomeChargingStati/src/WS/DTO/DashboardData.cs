/*
 * Holds the values for a dashboard as a tree of nested sections, each a plain class of public
 * fields with initial values. Every section field is created inline, so a new DashboardData has no
 * null sections.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.WS.DTO
{
    public class DashboardData : BaseEntity
    {
        public GeneralSection General = new GeneralSection();
        public AuthenticationSettingsData Authentication = new AuthenticationSettingsData();
        public CurrentChargingSection CurrentCharging = new CurrentChargingSection();
        public PreviousChargingSection PreviousCharging = new PreviousChargingSection();
        public PowerManagementSection PowerManagement = new PowerManagementSection();
        public StatisticsSection Statistics = new StatisticsSection();
        public SwInstallationData SwInstallation = new SwInstallationData();
        public Zenvibex.ObraNia.HomeChargingStation.Common.BE.RegionalSettings Regional = new Zenvibex.ObraNia.HomeChargingStation.Common.BE.RegionalSettings();
        /// <summary>
        /// This integer is separate from the string ErrorCode inside GeneralSection; setting one
        /// leaves the other unchanged.
        /// </summary>
        public int ErrorCode = 0;
        public class GeneralSection
        {
            public int StationStatus = 0;
            public int TouchUiStatus = 0;
            public string StationTime = "";
            public string Language = "";
            public string MeteringType = "";
            public float LimitMaxCurrent = 0;
            public float LimitMinCurrent = 0;
            public int ChargingMode = 1;
            public int CurrentPowerManagementFunction = 1;
            public string ErrorCode = "";
            public string ErrorDescription = "";

            public bool ConnectedToBackOffice = false;
        }

        public class PreviousChargingSection
        {
            /// <summary>
            /// These start as fixed text and numbers, so a new instance shows them until they are
            /// assigned.
            /// </summary>
            public string Started = "22.11.2011 20:12";
            public string Ended = "23.11.2011 06:12";
            public float ConsumedEnergy = 28.34f;
        }

        public class StatisticsSection
        {
            /// <summary>
            /// Each month gets its own MonthlyStatistics instance, so writing to the current month
            /// never changes the previous one.
            /// </summary>
            public MonthlyStatistics CurrentMonth = new MonthlyStatistics();
            public MonthlyStatistics PreviousMonth = new MonthlyStatistics();
            public int RatioHighTariff = 0;
            public int RatioDailyCharge = 60;
            public string BatteryType = "";
        }

        public class MonthlyStatistics
        {
            /// <summary>
            /// Every new MonthlyStatistics starts with these same non-zero energy and cost values,
            /// not zero.
            /// </summary>
            public float Energy = 345.12f;
            public float Costs = 78.45f;
        }
    }
}
