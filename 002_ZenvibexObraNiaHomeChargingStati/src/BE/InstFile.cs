/*
 * Holds a single full-name string and serves as the base of InstFolder.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class InstFile
    {
        public string FullName;
    }
}
