/*
 * Wraps one network interface, found by name, and applies IP settings to it. Some settings go
 * through the adapter object and others through the TcpIp, Parms and Ident registry keys.
 * Initialize must find the adapter first; until it does, the other instance methods throw or log.
 * UpdateEthernetSettings handles DHCP, IP, subnet mask, gateway, DNS, device name and MAC in turn,
 * each in its own try so one failure does not stop the rest. It then rebinds the adapter once if
 * anything changed and reports whether a restart is needed.
 */
using System;
using System.Linq;
using System.Text;
using OpenNETCF.Net.NetworkInformation;
using System.Net;
using Microsoft.Win32;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Network
{
	public class EthernetAdapter
	{
		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

		private NetworkInterface _adapter = null;
		private string _adapterName = "";

		public EthernetAdapter(string adapterName)
		{
			// The name is stored upper-cased so Initialize can compare names without regard to
			// case.
			_adapterName = adapterName.ToUpper();
		}

		public bool Initialize()
		{
			lock (this)
			{
				// The first interface whose upper-cased name equals the stored one wins; a failed
				// search leaves any earlier _adapter in place.
				var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
				foreach (var adapter in networkInterfaces)
				{
					_log.Debug("Found " + adapter.Name);
					if (adapter.Name.ToUpper() == _adapterName)
					{
						_adapter = adapter as OpenNETCF.Net.NetworkInformation.NetworkInterface;
						return true;
					}
				}
				_log.Error("NetworkAdapter didn't find any interface named " + _adapterName);
				return false;
			}
		}

		public IPAddress GetMyIP()
		{
			if (_adapter == null)
				throw new ApplicationException("EthernetAdapter wasn't initialized successfully");
			return _adapter.CurrentIpAddress;
		}

		public bool ChangeMyIpTo(string newIP)
		{
			// Parse throws on a malformed string; the catch below turns that, or a missing
			// adapter, into a false result.
			try
			{
				if (_adapter == null)
					throw new ApplicationException("EthernetAdapter wasn't initialized successfully");

				_adapter.CurrentIpAddress = IPAddress.Parse(newIP);
				_adapter.Rebind();
				return true;
			}
			catch (Exception exp)
			{
				_log.ErrorException("", exp);
			}
			return false;
		}

		public UpdateEthernetSettingsResult UpdateEthernetSettings(bool isDhcpEnabled, string myIp, string dnsIp, string defaultGatewayIp, string subnetMask, string networkName, string softwareMacAddress)
		{
			// anyChange decides whether the adapter is rebound and what is returned; restart is
			// set only by a DHCP toggle or a MAC change, which gives ChangesRequireRestart.
			bool anyChange = false;
			bool restart = false;

			try
			{
				// This throw lands in the outer catch; anyChange is still false there, so the
				// method returns NoChange instead of throwing.
				if (_adapter == null)
					throw new ApplicationException("EthernetAdapter wasn't initialized successfully");


                
#region IsDhcpEnabled
				try
				{
					bool isDhcpEnabledBeforeChange = _adapter.GetIPProperties().GetIPv4Properties().IsDhcpEnabled;
					if (isDhcpEnabled != isDhcpEnabledBeforeChange)
					{
						_adapter.GetIPProperties().GetIPv4Properties().IsDhcpEnabled = isDhcpEnabled;
						anyChange = true;
						restart = true;
						_log.Info("IsDhcpEnabled will change to " + isDhcpEnabled);
					}
					else
						_log.Info("IsDhcpEnabled = " + isDhcpEnabled + " (unchanged)");
				}
				catch (Exception exp)
				{
					_log.ErrorException("Cannot update IsDhcpEnabled to " + isDhcpEnabled, exp);
				}
#endregion

				// The IP and subnet mask below are compared as text, so a differently written but
				// equal address still counts as a change.
				string currentIP = _adapter.CurrentIpAddress.ToString();
				_log.Info("Current IP from adapter: " + currentIP);

				#region If DHCP is Enabled
				// From http://www.microsoft.com/resources/documentation/windows/xp/all/reskit/en-us/prdp_tcp_ezeu.mspx 
				/*
				 * The DNS search list is configured either by entering domain names in the DNS Domain Suffix Search Order box, or by DHCP.
				 * The DNS search list is configured by DHCP if the DNS search list is not specified on the client. 
				 * If the DNS search list is configured manually by a user, this list takes precedence over the configuration provided by DHCP. */
				if (isDhcpEnabled)
				{
					_log.Info("IP, DefaultGateway and Subnetmask will not be used since DHCP is enabled. DNS will be set to empty so that DNS settings from DHCP will be used.");

					//No need to set IP, subnet mask and defaultGatewayIPs because with DHCP = true, TcpIp settings are ignored.
					try
					{
						var key = "DNS";
						// Set with empty string to disable this settings (we want the DNS from DHCP instead)
						var result = SetTcpIpSettings(key, "");
						if (result == SettingsResult.ChangeSuccessful)
							anyChange = true;
						else if (result == SettingsResult.ChangeFailed)
							_log.Error("Couldn't change " + key);
						else if (result == SettingsResult.ErrorOpeningRegistryKey)
							_log.Error("Couldn't open registry key for " + key);
					}
					catch (Exception exp)
					{
						_log.ErrorException("Couldn't change " + "DNS", exp);
					}
				}
				#endregion

				#region If DHCP is Disabled
				else
				{
					//If IP is different from current IP: Update IP
					try
					{
						// A null or empty new IP is logged and skipped instead of clearing the
						// address.
						if (currentIP == null || currentIP != myIp)
						{
							if (String.IsNullOrEmpty(myIp))
							{
								_log.Error("Could not change Ethernet IP: the new IP is null or empty");
							}
							else
							{
								// This only updates the adapter object and sets anyChange, which
								// triggers the single Rebind in the finally block.
								_adapter.CurrentIpAddress = IPAddress.Parse(myIp);
								anyChange = true;
								_log.Info("IP will change to " + myIp);
							}
						}
					}
					catch (Exception exp)
					{
						_log.ErrorException("Cannot update IP address", exp);
					}

					//If subnet mask is different from current one, change
					try
					{
						string currentSubnetMask = _adapter.CurrentSubnetMask.ToString();
						if (currentSubnetMask == null || currentSubnetMask != subnetMask)
						{
							if (String.IsNullOrEmpty(subnetMask))
							{
								_log.Error("Could not change subnet mask: the new subnet mask is null or empty");
							}
							else
							{
								_adapter.CurrentSubnetMask = IPAddress.Parse(subnetMask);
								anyChange = true;
								_log.Info("Subnet mask will change to " + subnetMask);
							}
						}
					}
					catch (Exception exp)
					{
						_log.ErrorException("Cannot update subnet mask", exp);
					}


					//Set defaultGatewayIp
					try
					{
						var key = "DefaultGateway";

						// Gateway and DNS are written straight to the registry; SetTcpIpSettings
						// reports NoChanges when the stored text already matches, leaving
						// anyChange alone.
						var result = SetTcpIpSettings(key, defaultGatewayIp);
						if (result == SettingsResult.ChangeSuccessful)
							anyChange = true;
						else if (result == SettingsResult.ChangeFailed)
							_log.Error("Couldn't change Default Gateway");
						else if (result == SettingsResult.ErrorOpeningRegistryKey)
							_log.Error("Couldn't open registry key for Default Gateway");
					}
					catch (Exception exp)
					{
						_log.ErrorException("Couldn't change defaultGatewayIp", exp);
					}

					// Set DNS
					try
					{
						var key = "DNS";
						var result = SetTcpIpSettings(key, dnsIp);
						if (result == SettingsResult.ChangeSuccessful)
							anyChange = true;
						else if (result == SettingsResult.ChangeFailed)
							_log.Error("Couldn't change " + key);
						else if (result == SettingsResult.ErrorOpeningRegistryKey)
							_log.Error("Couldn't open registry key for " + key);
					}
					catch (Exception exp)
					{
						_log.ErrorException("Couldn't change DNS", exp);
					}
				}
				#endregion

				#region NetworkName

				//Network name
				RegistryKey regKey = null;
				try
				{
					// CreateSubKey opens Ident or creates it if missing; the Name value is
					// rewritten only when it differs from networkName.
					regKey = Registry.LocalMachine.CreateSubKey(@"Ident");
					if (regKey == null)
					{
						_log.Error("Could not open/create sub key Ident");
					}
					else
					{
						object currentName = regKey.GetValue("Name");
						if (currentName.ToString() != networkName)
						{
							regKey.SetValue("Name", networkName);
							regKey.Flush();
							regKey.Close();
							anyChange = true;
						}
					}
				}
				catch (Exception exp)
				{
					_log.ErrorException("Cannot update network name", exp);
				}
				finally
				{
					if (regKey != null)
						regKey.Close();
				}
				#endregion

				#region MAC Address (SoftwareMacAddress) 32.4.9.24.0.5
				// This runs in both DHCP modes, and a changed MAC always marks a restart as
				// needed.
				if (SetMacAddress(softwareMacAddress))
				{
					anyChange = true;
					restart = true;
				}
				#endregion
			}
			catch (Exception exp)
			{
				_log.ErrorException("", exp);
			}
			finally
			{
				try
				{
					// Rebind runs once for all changes, even when the outer try ended in an
					// exception after some settings were already changed.
					if (anyChange)
					{
						_adapter.Rebind();
					}						
				}
				catch (Exception exp)
				{
					_log.ErrorException("Could not make all changes to Ethernet settings", exp);
				}
			}

			// Example: a changed gateway alone gives MadeChanges; a DHCP toggle gives
			// ChangesRequireRestart; no change, or no adapter, gives NoChange.
			if (anyChange)
				if (restart)
					return UpdateEthernetSettingsResult.ChangesRequireRestart;
				else
					return UpdateEthernetSettingsResult.MadeChanges;
			else
				return UpdateEthernetSettingsResult.NoChange;
		}

		/// <summary>
		/// Set Mac address e.g. 32.4.9.24.0.5
		/// </summary>
		/// <param name="softwareMacAddress"></param>
		/// <returns></returns>
		public static bool SetMacAddress(string softwareMacAddress)
		{
			bool valueChanged = false;
			RegistryKey regKey = null;

			// Six dot-separated decimal fields are expected; any other count is replaced by the
			// default address, which is also saved to ChStatSettings.
			string[] macAddressFields = softwareMacAddress.Split('.');
			if (macAddressFields.Length != 6)
			{
				_log.Error("MAC address should have 6 fields! " + softwareMacAddress + " Switching to default: 32.4.9.24.0.5");
				ChStatSettings.Current.EthernetAdapter.MacAddress = "32.4.9.24.0.5";
				ChStatSettings.Current.WriteToFile();
				softwareMacAddress = "32.4.9.24.0.5";
				macAddressFields = softwareMacAddress.Split('.');
			}

			try
			{
				string changedMacAdress = "";
				// open the Comm\DM9CE1\Parms subkey of the LOCAL_MACHINE registry hive
				regKey = Registry.LocalMachine.CreateSubKey(@"Comm\DM9CE1\Parms");
				if (regKey == null)
				{
					_log.Error("Could not open registry key Comm\\DM9CE1\\Parms");
				}
				else
				{
					string mac = "SoftwareMacAddress";
					// Each field goes to its own value, SoftwareMacAddress0 to
					// SoftwareMacAddress5, as two lowercase hex digits.
					for (int i = 0; i < 6; i++)
					{
						string subKey = mac + i;
						object currValue = regKey.GetValue(subKey);
						bool macParsedWith255 = true;
						byte macValue = 0;
						string macHexString = "";

						try
						{
							// Example: field "9" becomes byte 9 and hex "09", and field "24"
							// becomes "18"; a value above 255 or a non-numeric value throws and
							// lands in the catch.
							macValue = Convert.ToByte(macAddressFields[i]);
							macHexString = macValue.ToString("x");
							// Pad to two hex digits
							if (macHexString.Length == 1)
							{
								macHexString = "0" + macHexString;
							}
							// The field is appended before the equality test, so the log line
							// lists every parsed field, not only the changed ones.
							changedMacAdress += macHexString + ".";

							//No need to update if the value is the same
							if (currValue != null && currValue.ToString() == macHexString)
								continue;
						}
						catch
						{
							macParsedWith255 = false;
						}

						// set the new MAC address
						if (macParsedWith255)
						{
							regKey.SetValue(subKey, macHexString);
							valueChanged = true;
						}
						else
						{
							// A bad field skips only that registry value; the other fields are
							// still written, and the default is stored in settings for later
							// calls.
							_log.Error("All fields in MAC address should have values 0-255! Got value " + macAddressFields[i] + ". Switching to default MAC address: 32.4.9.24.0.5");
							ChStatSettings.Current.EthernetAdapter.MacAddress = "32.4.9.24.0.5";
							ChStatSettings.Current.WriteToFile();
						}
					}
				}

				if (valueChanged)
				{
					// Substring drops the trailing dot; valueChanged means at least one field was
					// appended, so the string is not empty.
					_log.Info("MAC address was modified: {0}", changedMacAdress.Substring(0, changedMacAdress.Length - 1));
					regKey.Flush();
				}
			}
			finally
			{
				if (regKey != null)
					regKey.Close();
			}
			return valueChanged;
		}

		private static SettingsResult SetTcpIpSettings(string key, object newValue)
		{
			RegistryKey regKey = null;
			try 
			{ 
				// This is the same TcpIp key that LogRegistrySettings reads; CreateSubKey creates
				// it if absent.
				regKey = Registry.LocalMachine.CreateSubKey(@"Comm\DM9CE1\Parms\TcpIp");
				if (regKey == null)
				{
					return SettingsResult.ErrorOpeningRegistryKey;
				}
				else
				{
					object currentValue = regKey.GetValue(key);
					// Values are compared by their text form, so writing the same value again
					// returns NoChanges and nothing is flushed.
					if (currentValue.ToString() == newValue.ToString())
					{
						return SettingsResult.NoChanges;
					}

					regKey.SetValue(key, newValue);
					regKey.Flush();
					regKey.Close();
					return SettingsResult.ChangeSuccessful;
				}
			}
			finally
			{
				if (regKey != null)
					regKey.Close();
			}
		}

		public static void LogRegistrySettings()
		{
			StringBuilder sbLog = new StringBuilder(500);
			try
			{
				sbLog.AppendLine("ETHERNET REGISTRY SETTINGS: ");
				string enableDHCP = GetTcpIpRegistrySetting("EnableDHCP");
				sbLog.AppendLine("EnableDHCP: " + enableDHCP);
				// EnableDHCP stored as "1" selects the DHCP-assigned keys; any other text,
				// including "Null" or "N/A", selects the static ones.
				bool isDHCP = enableDHCP == "1";

				string[] keys;
				if (isDHCP)
					keys = new string[] { "DhcpServer", "DhcpIPAddress", "DhcpSubnetMask", "DhcpDefaultGateway", "DhcpDNS", "DNS" };
				else
					keys = new string[] { "IpAddress", "Subnetmask", "DefaultGateway", "DNS" };
				foreach (string key in keys)
				{
					sbLog.AppendLine(key + ": " + GetTcpIpRegistrySetting(key));
				}
				_log.Info(sbLog.ToString());
			}
			catch (Exception exp)
			{
				_log.ErrorException(sbLog.ToString(), exp);
			}
		}

		private static string GetTcpIpRegistrySetting(string key)
		{
			RegistryKey regKey = null;
			try
			{
				regKey = Registry.LocalMachine.CreateSubKey(@"Comm\DM9CE1\Parms\TcpIp");
				if (regKey == null)
				{
					return "N/A";
				}
				else
				{
					object val = regKey.GetValue(key);//Returns null if value is not found
					if (val == null)
						return "Null";

					// Multi-string registry values come back as string arrays and are joined with
					// commas for the log.
					string[] multipleValues = val as string[];
					if (multipleValues != null)
						val = String.Join(", ", multipleValues);
					return val.ToString();
				}
			}
			finally
			{
				if (regKey != null)
					regKey.Close();
			}
		}

		/// <summary>
		/// Several names are aliases that share one value: the restart names equal
		/// ChangesRequireRestart (2), and SettingsUpdatedNoNeedForRestart equals MadeChanges (1);
		/// ErrorChangingSettings is 3.
		/// </summary>
		public enum UpdateEthernetSettingsResult
		{
			NoChange,
			MadeChanges,
			ChangesRequireRestart,
			SavedAndRestartRequired = ChangesRequireRestart,
			SettingsUpdatedMustRestartStation = ChangesRequireRestart,
			ChangeSuccessful = ChangesRequireRestart,
			SettingsUpdatedNoNeedForRestart = MadeChanges,
			ErrorChangingSettings = 3
		}

		private enum SettingsResult
		{
			NoChanges = 0,
			ChangeSuccessful = 1,
			ErrorOpeningRegistryKey = 3,
			ChangeFailed = 4
		}

		/// <summary>
		/// Merges two results: once oldResult is ChangeSuccessful or ChangeFailed it stays so,
		/// ErrorOpeningRegistryKey becomes ChangeFailed, and from NoChanges only a ChangeSuccessful
		/// newResult moves it on.
		/// </summary>
		private static SettingsResult CheckResult(string key, SettingsResult oldResult, SettingsResult newResult)
		{
			switch (oldResult)
			{
				case SettingsResult.NoChanges:
					if (newResult == SettingsResult.ChangeSuccessful)
						return SettingsResult.ChangeSuccessful;
					else
						return SettingsResult.NoChanges;
				case SettingsResult.ChangeSuccessful:
					return SettingsResult.ChangeSuccessful;
				case SettingsResult.ChangeFailed:
					return SettingsResult.ChangeFailed;
				default:
					return SettingsResult.ChangeFailed;
			}
		}
	}
}
