/*
 * A DbTaskBase that carries only a UTC cutoff date for charging records, set in its constructor.
 */
using System;
namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
  public class DbTaskDeleteOldRecords : DbTaskBase
  {
    public DateTime CutoffDateForChargingRecordsUtc;

    public DbTaskDeleteOldRecords(DateTime cutoffDateForChargingRecordsUtc)
    {
      this.CutoffDateForChargingRecordsUtc = cutoffDateForChargingRecordsUtc;
    }
  }
}
