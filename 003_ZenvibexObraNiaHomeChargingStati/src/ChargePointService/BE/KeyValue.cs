/*
 * Holds one configuration entry's key, read-only flag and value for GetConfiguration responses.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.ChargePointService.BE
{
    public class KeyValue
    {
        public string key { get; set; }
        public bool @readonly { get; set; }
        public string value { get; set; }
    }
}
