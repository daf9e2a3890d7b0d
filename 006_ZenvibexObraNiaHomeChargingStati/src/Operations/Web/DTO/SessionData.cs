/*
 * Two public fields: an error code and a session id string.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Operations.Web.DTO
{
	public class SessionData
	{
		public int ErrorCode;
		public string SessionId;
	}
}
