/*
 * Holds a single Enabled flag for the service provider plan, which starts as false.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
public class ServiceProviderPlanSettings
  {
    private bool _enabled;

    public bool Enabled
    {
      get { return _enabled; }
      set { _enabled = value; }
    }

    public ServiceProviderPlanSettings()
    {
      this.Enabled = false;
    }
  }
}
