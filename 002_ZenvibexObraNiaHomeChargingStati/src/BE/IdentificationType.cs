/*
 * Identification by RFID (0) or car id; Rfid aliases RFID.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum IdentificationType
    {
        RFID = 0,
        CarId = 1,
        Rfid = RFID
    }
}
