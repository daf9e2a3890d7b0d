/*
 * Holds a currency code and three separator strings, defaulting to "EUR", ".", "," and ";";
 * FillFrom can overwrite them from a station's settings.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class RegionalSettings
    {
        public string Currency = "EUR";

        public string ThousandsSeparator = ".";

        public string DecimalSeparator = ",";

        public string CsvSeparator = ";";

        #region Setters

        /// <summary>
        /// Overwrites all four defaults with the station's values.
        /// </summary>
        public void FillFrom(StationRegionalSettings stationSettings)
        {
            Currency = stationSettings.Currency;
            ThousandsSeparator = stationSettings.ThousandsSeparator;
            DecimalSeparator = stationSettings.DecimalSeparator;
            CsvSeparator = stationSettings.CsvSeparator;
        }

        #endregion
    }
}
