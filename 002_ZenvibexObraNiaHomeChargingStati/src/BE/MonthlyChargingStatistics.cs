/*
 * Holds an energy total and a cost total as two floats.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class MonthlyChargingStatistics
    {
        public float Energy;
        public float Costs;
    }
}
