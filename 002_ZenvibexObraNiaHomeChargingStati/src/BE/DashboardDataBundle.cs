/*
 * Groups basic charging data with this month's and last month's charging statistics in one object.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    using Zenvibex.ObraNia.ChargingStation.Common.BE;

    public class DashboardDataBundle
    {
        public BasicChargingData BasicChargingData;
        public MonthlyChargingStatistics ThisMonthStats;
        public MonthlyChargingStatistics PreviousMonthStats;
    }
}
