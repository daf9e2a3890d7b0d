/*
 * Data holders for current charging output: CurrentChargingData groups a general section, a
 * current-charging section and power management data, each created empty.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.WS.DTO
{
    public class CurrentChargingSection : BaseEntity
    {
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string Started = "";
        public float ConsumedEnergy = 0;
        public float Power = 0;
        public float Current = 0;
    }

    public class CurrentChargingData : BaseEntity
    {
        public CurrentChargingData()
        {

        }

        public class GeneralSection
        {
            public int StationStatus;
            public string StationTime;
            public int ChargingMode;
            public int CurrentPowerManagementFunction;
        }

        public GeneralSection General = new GeneralSection();

        public CurrentChargingSection CurrentCharging = new CurrentChargingSection();

        public PowerManagementSection PowerManagement = new PowerManagementSection();

        /// <summary>
        /// Stays null unless a caller assigns software installation data.
        /// </summary>
        public SwInstallationData SwInstallation = null;
    }
}
