/*
 * Pairs an identification type with an identification ID string.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class Identification
    {
        public IdentificationType IdentificationType { get; set; }
        public string ID { get; set; }
    }
}
