/*
 * Data shapes for the station settings exchanged by the web service, grouped into one section
 * object per settings area. SettingsData's parameterless constructor leaves every section at its
 * field defaults. The other constructor fills the sections from a ChStatSettings plus a few shared
 * sources: the current clock, StationState.Current, Common.Utils and ChStatSettings.Current.
 * Several flags are turned into 1/0 integers or strings rather than booleans.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.WS.DTO
{
	public class SettingsData : BaseEntity
	{
		public GeneralSettingsData General = new GeneralSettingsData();
		public BackofficeData BackOffice = new BackofficeData();
		public AuthenticationSettingsData Authentication = new AuthenticationSettingsData();
		public CommunicationSettingsData Communication = new CommunicationSettingsData();
		public LimitPowerSettingsData LimitPower = new LimitPowerSettingsData();
		public EnergyPricesSettingsData EnergyPrices = new EnergyPricesSettingsData();
		public Common.BE.VehicleData Vehicle = new Common.BE.VehicleData();
		public SystemSettingsData System = new SystemSettingsData();
		public SwInstallationData SwInstallation = new SwInstallationData();
		public PowerSavingSettingsData PowerSaving = new PowerSavingSettingsData();
		public Common.BE.RegionalSettings Regional = new Common.BE.RegionalSettings();

		public SettingsData()
		{
		}

		/// <summary>
		/// Builds a snapshot from the given settings; station date and time are read from the local
		/// clock at construction, formatted as day.month.year and 24-hour time.
		/// </summary>
		public SettingsData(Common.BE.ChStatSettings original)
		{
			this.General.Language = original.DefaultCulture;
			this.General.Geolocation = original.Geolocation;
			this.General.StationDate = DateTime.Now.ToString("dd.MM.yyyy");
			this.General.StationTime = DateTime.Now.ToString("HH:mm:ss");
			this.General.WebAuthorizationEnabled = original.InitialAuthorizationRequiredOnWebApp ? 1 : 0;
			
			//BackOffice
			this.BackOffice.Enabled = original.CommunicateWithMonitoringCenter;
			this.BackOffice.StationID = original.StationCode;
			this.BackOffice.WebAddress = original.MonitoringWSAddress;
			this.BackOffice.CommunicationProtocol = (int)original.MonitoringCommunicationProtocol;

			//Stand by
			this.PowerSaving.StandbyLed = original.PowerSaving.StandbyLed;

			// Reads the shared ChStatSettings.Current rather than the original argument, so both
			// must be set up before this constructor runs.
			this.Authentication.FillFrom(Common.BE.ChStatSettings.Current);
			
			//Network
			this.Communication.NetworkName = original.NetworkName;
			this.Communication.IpAddress = original.EthernetAdapter.MyIP;
			this.Communication.Mask = original.EthernetAdapter.Subnetmask;
			this.Communication.Gateway = original.EthernetAdapter.DefaultGateway;
			this.Communication.Dns = original.EthernetAdapter.DNS;
			this.Communication.DhcpEnabled = original.EthernetAdapter.EnableDHCP;
			this.Communication.HasWifiModule = original.HasWifiModule;
			// Unlike the Ethernet DhcpEnabled, the WiFi flag is sent as the string "1" or "0".
			this.Communication.WifiDhcpEnabled = original.WifiAdapter.EnableDHCP ? "1" : "0";
			this.Communication.WifiIpAddress = original.WifiAdapter.MyIP;
			this.Communication.WifiMask = original.WifiAdapter.Subnetmask;
			this.Communication.WifiGateway = original.WifiAdapter.DefaultGateway;
			this.Communication.WifiDns = original.WifiAdapter.DNS;

			//Limit Power
			this.LimitPower.FactoryMaxCurrentForSocket = original.FactoryMaxCurrentForSocket;
			// The minimum comes from Common.Utils, not from the settings object.
			this.LimitPower.LimitMinCurrent = Common.Utils.GetMinChargingCurrent();
			this.LimitPower.LimitMaxCurrent = original.CustomMaxCurrentForSocket;
			
			// Phase count is derived: three-phase charging maps to 3, anything else to 1.
			this.LimitPower.SocketNumPhases = original.IsChargingPowerThreePhase ? 3 : 1;
			this.LimitPower.GridConnectionPower = original.GridConnectionPower;
			// Only the first charging spot is consulted, so ChargingSpots must contain at least
			// one entry.
			this.LimitPower.ControlChargingCurrentEnabled = original.ChargingSpots[0].EnableMaxCurrentChecking;

			//Energy Prices
			this.EnergyPrices.MeteringType = original.UseMultipleTariffs ? "MT" : "ST";
			this.EnergyPrices.SingleTariff = original.LowTariff;
			this.EnergyPrices.LowTariff = original.LowTariff;
			this.EnergyPrices.HighTariff = original.HighTariff;

			//Vehicle
			Vehicle = original.Vehicle;

			//System Settings
			this.System.SoftwareVersion = "2.2.3.0 Home";
			this.System.ProductModel = original.ProductModel;
			this.System.HardwareVersion = original.HardwareVersion;
			this.System.IncreaseDebugLog = Common.BE.StationState.Current.TemporarilyIncreaseLogs;
			Regional.FillFrom(original.RegionalSettings);
		}
	}

	public class GeneralSettingsData
	{
		public string Language;
		public Common.BE.Geolocation Geolocation;
		public string StationDate;
		public string StationTime;
		public int WebAuthorizationEnabled = 0;
	}

	/// <summary>
	/// PublicChargerIP and PublicChargerPort are not filled by SettingsData(ChStatSettings) and
	/// keep these defaults.
	/// </summary>
	public class BackofficeData
	{
		public bool Enabled = false;
		public string WebAddress = "";
		public string StationID = "";
		public int CommunicationProtocol = 1;
		public string PublicChargerIP = "";
		public int PublicChargerPort = 0;
	}

	
	public class CommunicationSettingsData
	{
		public string NetworkName;
		public bool DhcpEnabled;
		public string IpAddress;
		public string Mask;
		public string Gateway;
		public string Dns;

		//WiFi
		public bool HasWifiModule;
		public string WifiDhcpEnabled;
		public string WifiIpAddress;
		public string WifiMask;
		public string WifiGateway;
		public string WifiDns;
	}

	public class LimitPowerSettingsData
	{
		public int FactoryMaxCurrentForSocket;
		public int LimitMinCurrent;
		public int LimitMaxCurrent;
		public int SocketNumPhases;
		public float GridConnectionPower;
		public bool ControlChargingCurrentEnabled = true;
	}

	public class EnergyPricesSettingsData
	{
		public string MeteringType;
		public Common.BE.TariffDetails SingleTariff;
		public Common.BE.TariffDetails LowTariff;
		public Common.BE.TariffDetails HighTariff;
	}

	public class SystemSettingsData
	{
		public string ProductModel;
		public string SoftwareVersion;
		public string HardwareVersion;
		public bool IncreaseDebugLog;
	}

	/// <summary>
	/// Booleans are exposed as 0/1 integers; both stay 0 until FillFrom is called.
	/// </summary>
	public class AuthenticationSettingsData
	{
		public int HasRFIDReader = 0;
		public int Enabled = 0;

		public void FillFrom(Common.BE.ChStatSettings settings)
		{
			this.HasRFIDReader = settings.HasRfidReader ? 1 : 0;
			this.Enabled = settings.RequiresAuthentication ? 1 : 0;
		}
	}

	public class PowerSavingSettingsData
	{
		public bool StandbyLed = false;
	}
}
