/*
 * Holds an energy price and a distribution charge as floats.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class TariffDetails
    {
        public float EnergyPrice;
        public float DistributionCharge;
    }
}
