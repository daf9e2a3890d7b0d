/*
 * Content kinds from HTML (0) to XML (5), numbered consecutively.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum ContentType
    {
        HTML = 0,
        PNG = 1,
        JPG = 2,
        BMP = 3,
        TXT = 4,
        XML = 5
    }
}
