/*
 * Holds a network adapter's address configuration as strings and a DHCP flag. CompareTo reports
 * whether two settings are identical.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
public class NetworkAdapterSettings
  {
    private bool _enableDHCP;
    private string _myIP;
    private string _macAddress;
    private string _subnetmask;
    private string _defaultGateway;
    private string _dns;

    public bool EnableDHCP
    {
      get { return _enableDHCP; }
      set { _enableDHCP = value; }
    }

    public string MyIP
    {
      get { return _myIP; }
      set { _myIP = value; }
    }

    public string MacAddress
    {
      get { return _macAddress; }
      set { _macAddress = value; }
    }

    public string Subnetmask
    {
      get { return _subnetmask; }
      set { _subnetmask = value; }
    }

    public string DefaultGateway
    {
      get { return _defaultGateway; }
      set { _defaultGateway = value; }
    }

    public string DNS
    {
      get { return _dns; }
      set { _dns = value; }
    }
    /// <summary>
    /// Returns 0 when all six properties compare equal and 1 otherwise, so it tests equality rather
    /// than ordering. It throws ArgumentException when obj is null or not a NetworkAdapterSettings.
    /// Each string property on this instance is dereferenced, so all must be non-null.
    /// </summary>
    public int CompareTo(Object obj)
    {
      NetworkAdapterSettings n = obj as NetworkAdapterSettings;
      if (n != null)
        if ((this.MyIP.CompareTo(n.MyIP) == 0) &&
          (this.Subnetmask.CompareTo(n.Subnetmask) == 0) &&
          (this.DefaultGateway.CompareTo(n.DefaultGateway) == 0) &&
          (this.EnableDHCP.CompareTo(n.EnableDHCP) == 0) &&
          (this.MacAddress.CompareTo(n.MacAddress) == 0) &&
          (this.DNS.CompareTo(n.DNS) == 0)
          )
          return 0;
        else
          return 1;
      else
        throw new ArgumentException("Object is not NetworkAdapterSettings");
    }    
  }
}
