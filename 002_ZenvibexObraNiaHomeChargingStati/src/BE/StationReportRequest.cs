/*
 * Empty P2PMessage subclass; its only constructor just calls the base constructor.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
	public class StationReportRequest : P2PMessage
	{
		public StationReportRequest()
			: base()
		{			
		}
	}
}
