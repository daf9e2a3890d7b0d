/*
 * How a tag id is written as text; HexWithDashes is 0, the default.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum RfidTagEncoding
    {
        HexWithDashes = 0,
        Hex = 1,

        Standard = HexWithDashes,
        BeforeOctober2012 = Hex
    }
}
