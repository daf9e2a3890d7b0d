/*
 * Unlike IdentificationType, RFID here is 1; CardSerial aliases it.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum IdentificationTypeEnum
    {
        RFID = 1,
        NFC = 2,
        VEHICLE = 3,
        CardSerial = RFID,
    }
}
