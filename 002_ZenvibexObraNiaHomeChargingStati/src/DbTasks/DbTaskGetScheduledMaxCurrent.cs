/*
 * Database task parameters: the constructor stores the minimum charging current, and the ushort
 * Result field starts at 0 until it is set.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
	public class DbTaskGetScheduledMaxCurrent : DbTaskBase
	{
		public int MinChargingCurrent;
		public ushort Result = 0;
		public DbTaskGetScheduledMaxCurrent(int minChargingCurrent)
			: base()
		{			
			this.MinChargingCurrent = minChargingCurrent;				
		}		
	}
}
