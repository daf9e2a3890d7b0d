/*
 * Result object carrying only an ErrorCode, which starts at 0.
 */
using System.Xml.Serialization;

namespace Zenvibex.ObraNia.HomeChargingStation.WS.DTO
{
    internal class ActionResult
    {
        public int ErrorCode = 0;
    }
}
