/*
 * Holds one power-saving option, the standby LED flag, which defaults to false.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
public class PowerSavingSettings
  {
    private bool _standbyLed;

    public bool StandbyLed
    {
      get { return _standbyLed; }
      set { _standbyLed = value; }
    }

    public PowerSavingSettings()
    {
      StandbyLed = false;
    }
  }
}
