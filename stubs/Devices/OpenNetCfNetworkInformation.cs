// Stand-in for OpenNETCF.Net.NetworkInformation (OpenNETCF's network adapter and Wireless Zero
// Config API for Windows CE). It plays the station's two adapters and never touches this machine's
// network: the Ethernet adapter DM9CE1 and the Wi-Fi adapter VNUWLC61.
// As on Windows CE, an adapter's TCP/IP settings (EnableDHCP, IpAddress, Subnetmask) are kept
// under HKLM\Comm\<adapter>\Parms\TcpIp (Mono's own file-backed registry), so they outlast a
// restart, and Rebind puts them into effect. A DHCP adapter gets a fixed address from a made-up
// network of its own.
// The Wi-Fi adapter sees a fixed set of nearby access points, holds its preferred networks and
// its association in memory, and is associated with the first preferred network that is in range;
// without an association it has no address (0.0.0.0).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using Microsoft.Win32;

namespace OpenNETCF.Net.NetworkInformation
{
    public enum AuthenticationMode
    {
        Open = 0,
        Shared = 1,
        AutoSwitch = 2,
        WPA = 3,
        WPAPSK = 4,
        WPAAdHoc = 5,
        WPA2 = 6,
        WPA2PSK = 7
    }

    public enum WEPStatus
    {
        WEPEnabled = 0,
        WEPDisabled = 1,
        WEPKeyAbsent = 2,
        WEPNotSupported = 3,
        TKIPEnabled = 4,
        TKIPKeyAbsent = 5,
        AESEnabled = 6,
        AESKeyAbsent = 7
    }

    public enum InfrastructureMode
    {
        AdHoc = 0,
        Infrastructure = 1
    }

    /// <summary>
    /// Signal strength on a scale from 0 (no signal) to 5 (excellent).
    /// </summary>
    public enum StrengthType
    {
        NoSignal = 0,
        VeryLow = 1,
        Good = 3,
        Excellent = 5
    }

    public class SignalStrength
    {
        internal SignalStrength(StrengthType strength)
        {
            Strength = strength;
        }

        public StrengthType Strength { get; private set; }
    }

    public enum EAPType
    {
        TLS = 13
    }

    public enum EAPFlags
    {
        Enabled = 1
    }

    public class EAPParameters
    {
        public bool Enable8021x { get; set; }
        public EAPType EapType { get; set; }
        public EAPFlags EapFlags { get; set; }
    }

    public interface IAccessPoint
    {
        string Name { get; }
    }

    public class AccessPoint : IAccessPoint
    {
        internal AccessPoint(string name, AuthenticationMode authenticationMode, WEPStatus privacy, InfrastructureMode infrastructureMode, StrengthType strength)
        {
            Name = name;
            AuthenticationMode = authenticationMode;
            Privacy = privacy;
            InfrastructureMode = infrastructureMode;
            SignalStrength = new SignalStrength(strength);
        }

        public string Name { get; private set; }
        public AuthenticationMode AuthenticationMode { get; private set; }
        public WEPStatus Privacy { get; private set; }
        public InfrastructureMode InfrastructureMode { get; private set; }
        public SignalStrength SignalStrength { get; private set; }
    }

    /// <summary>
    /// A list of access points as the adapter reported them; Refresh asks the adapter again.
    /// </summary>
    public class AccessPointCollection : IEnumerable<IAccessPoint>
    {
        private readonly Func<AccessPoint[]> _source;
        private AccessPoint[] _items;

        internal AccessPointCollection(Func<AccessPoint[]> source)
        {
            _source = source;
            Refresh();
        }

        public void Refresh()
        {
            _items = _source();
        }

        public AccessPoint this[int index]
        {
            get { return _items[index]; }
        }

        public IEnumerator<IAccessPoint> GetEnumerator()
        {
            return ((IEnumerable<IAccessPoint>)_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public interface INetworkInterface
    {
        string Name { get; }
    }

    public class IPInterfaceProperties
    {
        private readonly NetworkInterface _adapter;

        internal IPInterfaceProperties(NetworkInterface adapter)
        {
            _adapter = adapter;
        }

        public IPv4InterfaceProperties GetIPv4Properties()
        {
            return new IPv4InterfaceProperties(_adapter);
        }
    }

    public class IPv4InterfaceProperties
    {
        private readonly NetworkInterface _adapter;

        internal IPv4InterfaceProperties(NetworkInterface adapter)
        {
            _adapter = adapter;
        }

        /// <summary>
        /// Setting it stores the setting; Rebind puts it into effect.
        /// </summary>
        public bool IsDhcpEnabled
        {
            get { return _adapter.IsDhcpSetting; }
            set { _adapter.IsDhcpSetting = value; }
        }
    }

    public class NetworkInterface : INetworkInterface
    {
        // Declared before the adapters, which use them while being built.
        private static readonly IPAddress NoAddress = IPAddress.Parse("0.0.0.0");
        private static readonly IPAddress DhcpSubnetMask = IPAddress.Parse("255.255.255.0");

        private static readonly INetworkInterface[] _adapters =
        {
            new NetworkInterface("DM9CE1", "192.168.1.100"),
            new WirelessZeroConfigNetworkInterface("VNUWLC61", "192.168.2.100")
        };

        public static INetworkInterface[] GetAllNetworkInterfaces()
        {
            return (INetworkInterface[])_adapters.Clone();
        }

        protected readonly object _lock = new object();
        private readonly string _keyPath;
        private readonly IPAddress _dhcpAddress;
        private IPAddress _ipAddress;
        private IPAddress _subnetMask;

        internal NetworkInterface(string name, string dhcpAddress)
        {
            Name = name;
            _keyPath = @"Comm\" + name + @"\Parms\TcpIp";
            _dhcpAddress = IPAddress.Parse(dhcpAddress);
            Rebind();
        }

        public string Name { get; private set; }

        /// <summary>
        /// The address in use. Setting it stores a fixed address; Rebind puts it into effect.
        /// </summary>
        public IPAddress CurrentIpAddress
        {
            get { lock (_lock) return _ipAddress; }
            set { WriteSetting("IpAddress", value.ToString()); }
        }

        public IPAddress CurrentSubnetMask
        {
            get { lock (_lock) return _subnetMask; }
            set { WriteSetting("Subnetmask", value.ToString()); }
        }

        public IPInterfaceProperties GetIPProperties()
        {
            return new IPInterfaceProperties(this);
        }

        /// <summary>
        /// Puts the stored settings into effect: no link gives no address, DHCP gives the
        /// adapter's leased address, otherwise the fixed address and mask are used.
        /// </summary>
        public void Rebind()
        {
            lock (_lock)
            {
                if (!HasLink)
                {
                    _ipAddress = NoAddress;
                    _subnetMask = NoAddress;
                }
                else if (IsDhcpSetting)
                {
                    _ipAddress = _dhcpAddress;
                    _subnetMask = DhcpSubnetMask;
                }
                else
                {
                    _ipAddress = ParseAddress(ReadSetting("IpAddress"));
                    _subnetMask = ParseAddress(ReadSetting("Subnetmask"));
                }
            }
        }

        protected virtual bool HasLink
        {
            get { return true; }
        }

        internal bool IsDhcpSetting
        {
            // DHCP is on unless EnableDHCP says 0.
            get { return SettingText(ReadSetting("EnableDHCP")) != "0"; }
            set { WriteSetting("EnableDHCP", value ? 1 : 0); }
        }

        private object ReadSetting(string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_keyPath))
                return key == null ? null : key.GetValue(name);
        }

        private void WriteSetting(string name, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(_keyPath))
                key.SetValue(name, value);
        }

        // Windows CE keeps addresses as multi-strings; the first one counts.
        private static string SettingText(object value)
        {
            string[] values = value as string[];
            if (values != null)
                return values.Length > 0 ? values[0] : null;
            return value == null ? null : value.ToString();
        }

        private static IPAddress ParseAddress(object value)
        {
            IPAddress address;
            string text = SettingText(value);
            return text != null && IPAddress.TryParse(text, out address) ? address : NoAddress;
        }
    }

    public class WirelessZeroConfigNetworkInterface : NetworkInterface
    {
        private static readonly AccessPoint[] _inRange =
        {
            new AccessPoint("HomeNetwork", AuthenticationMode.WPA2PSK, WEPStatus.AESEnabled, InfrastructureMode.Infrastructure, StrengthType.Excellent),
            new AccessPoint("Workshop", AuthenticationMode.Open, WEPStatus.WEPEnabled, InfrastructureMode.Infrastructure, StrengthType.Good),
            new AccessPoint("Neighbour", AuthenticationMode.WPA2PSK, WEPStatus.AESEnabled, InfrastructureMode.Infrastructure, StrengthType.VeryLow)
        };

        private readonly List<AccessPoint> _preferred = new List<AccessPoint>();
        private string _associated = "";

        internal WirelessZeroConfigNetworkInterface(string name, string dhcpAddress)
            : base(name, dhcpAddress)
        {
        }

        public AccessPointCollection NearbyAccessPoints
        {
            get { return new AccessPointCollection(() => (AccessPoint[])_inRange.Clone()); }
        }

        public AccessPointCollection PreferredAccessPoints
        {
            get { return new AccessPointCollection(() => { lock (_lock) return _preferred.ToArray(); }); }
        }

        /// <summary>
        /// SSID of the network the adapter is associated with, or empty.
        /// </summary>
        public string AssociatedAccessPoint
        {
            get { lock (_lock) return _associated; }
        }

        protected override bool HasLink
        {
            get { return !string.IsNullOrEmpty(_associated); }
        }

        /// <summary>
        /// Puts the network first in the preferred list, replacing an entry of the same name.
        /// </summary>
        public bool AddPreferredNetwork(string ssid, bool infrastructure, string networkKey, int keyIndex,
            AuthenticationMode authenticationMode, WEPStatus privacy, EAPParameters eapParameters)
        {
            if (string.IsNullOrEmpty(ssid))
                return false;
            lock (_lock)
            {
                _preferred.RemoveAll(ap => ap.Name == ssid);
                _preferred.Insert(0, new AccessPoint(ssid, authenticationMode, privacy,
                    infrastructure ? InfrastructureMode.Infrastructure : InfrastructureMode.AdHoc, StrengthType.NoSignal));
                Associate();
            }
            return true;
        }

        public bool RemovePreferredNetwork(string ssid)
        {
            lock (_lock)
            {
                bool removed = _preferred.RemoveAll(ap => ap.Name == ssid) > 0;
                Associate();
                return removed;
            }
        }

        private void Associate()
        {
            string associated = "";
            foreach (AccessPoint preferred in _preferred)
            {
                if (Array.Exists(_inRange, ap => ap.Name == preferred.Name))
                {
                    associated = preferred.Name;
                    break;
                }
            }
            if (associated != _associated)
            {
                _associated = associated;
                Rebind();
            }
        }
    }
}
