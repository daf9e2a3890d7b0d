/*
 * Card families 0 to 2 with aliases; Generic is 0 and so the default.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum RfidCardType
    {
        Generic = 0,
        CalsaZo = 1,
        Petrol = 2,

        Mifare = Generic,
        MIFARE_CLASSIC_1K = Generic,
        OfflineNT = CalsaZo,
        MIFARE_DESFIRE = CalsaZo,
        PETROL = Petrol
    }
}
