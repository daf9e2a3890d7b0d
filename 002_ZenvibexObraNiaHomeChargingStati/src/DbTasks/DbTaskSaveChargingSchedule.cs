/*
 * A DbTaskBase carrying a schedule type and an integer array, plus a boolean Result that starts
 * false. The constructor keeps a reference to the caller's array rather than a copy.
 */
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    public class DbTaskSaveChargingSchedule : DbTaskBase
    {
        public ChargingScheduleTypeEnum ScheduleType;
        public int[] Values;
        public bool Result = false;

        public DbTaskSaveChargingSchedule(ChargingScheduleTypeEnum scheduleType, int[] values)
        {
            ScheduleType = scheduleType;
            Values = values;
        }
    }
}
