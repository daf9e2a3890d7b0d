/*
 * Holds a latitude and longitude as floats, both starting at zero.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
  public class Geolocation
  {
    public float Latitude = 0;
    public float Longitude = 0;
  }
}
