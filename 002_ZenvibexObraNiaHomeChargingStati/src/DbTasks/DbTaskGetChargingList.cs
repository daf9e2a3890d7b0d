/*
 * A DbTaskBase that takes a year and a month. The constructor leaves ReportInterval at its
 * default, and the Result list of ChargingDal.ChargingListRow starts as null until something fills
 * it.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using System.Collections.Generic;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskGetChargingList : DbTaskBase
    {
        public ChargingDal.ReportIntervalEnum ReportInterval;
        public int Year;
        public int Month;
        public List<ChargingDal.ChargingListRow> Result = null;

        public DbTaskGetChargingList(int year, int month)
        {
            Year = year;
            Month = month;
        }
    }
}
