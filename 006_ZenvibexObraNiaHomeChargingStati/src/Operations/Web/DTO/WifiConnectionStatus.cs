/*
 * Plain field container for wireless state: connection flag, status code, preferred AP, IP, DHCP
 * use, modes, encryption and signal strength.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Operations.Web.DTO
{
	public class WifiConnectionStatus
	{
		public int ErrorCode = 0;
		public bool IsConnected = false;
		public int Status = 0;
		public string PrefrerredAP;
		public string WirelessIP;
		public bool UsesDHCP;
		public int InfrastructureMode;
		public int AuthMode;
		public int Encryption;
		public int SignalStrength;
	}
}
