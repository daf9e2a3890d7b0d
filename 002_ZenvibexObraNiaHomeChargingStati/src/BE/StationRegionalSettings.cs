/*
 * Holds the station's currency and its number and CSV separator strings.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
public class StationRegionalSettings
  {
    string _currency;
    string _thousandsSeparator;
    string _decimalSeparator;
    string _csvSeparator;

    public string Currency
    {
      get { return _currency; }
      set { _currency = value; }
    }

    public string ThousandsSeparator
    {
      get { return _thousandsSeparator; }
      set { _thousandsSeparator = value; }
    }

    public string DecimalSeparator
    {
      get { return _decimalSeparator; }
      set { _decimalSeparator = value; }
    }

    public string CsvSeparator
    {
      get { return _csvSeparator; }
      set { _csvSeparator = value; }
    }

    /// <summary>
    /// The defaults are EUR, a dot for thousands, a comma for decimals and a semicolon for CSV
    /// columns. The semicolon keeps CSV fields apart from comma decimals such as "1,5".
    /// </summary>
    public StationRegionalSettings()
    {
      this.Currency = "EUR";
      this.ThousandsSeparator = ".";
      this.DecimalSeparator = ",";
      this.CsvSeparator = ";";
    }
  }
}
