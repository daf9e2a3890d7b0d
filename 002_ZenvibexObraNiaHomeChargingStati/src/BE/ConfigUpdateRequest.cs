/*
 * A P2PMessage subtype that adds two boolean flags to the message: WasConfigUpdated and
 * NeedsRestart.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class ConfigUpdateRequest : P2PMessage
    {
        public bool WasConfigUpdated { get; set; }
        public bool NeedsRestart { get; set; }
    }
}
