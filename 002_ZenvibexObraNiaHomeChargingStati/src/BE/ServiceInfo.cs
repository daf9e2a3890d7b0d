/*
 * Describes a service by its name and executable, with a flag that marks the main service.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class ServiceInfo
    {
        public string ServiceName { get; set; }
        public string Executable { get; set; }
        public bool IsMainService { get; set; }
    }
}
