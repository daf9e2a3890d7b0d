/*
 * Carries a software installation's new version, start time, status code and message.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.WS.DTO
	{
	public class SwInstallationData : BaseEntity
		{
		public string NewVersion;
		public string StartedLocalTime;
		public int StatusCode;
		public string StatusMessage;
		}
	}
