/*
 * Task object whose only member, Result, holds the load power diagram points once filled.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
    using System.Collections.Generic;

    public class DbTaskGetLoadPowerDiagramData : DbTaskBase
    {
        public List<PowerDataPoint> Result;
    }
}
