/*
 * Task object that takes a schedule type and a minimum charging current as input. Result starts as
 * null and holds the schedule as an int array once it is filled.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

    public class DbTaskGetChargingSchedule : DbTaskBase
    {
        public ChargingScheduleTypeEnum ScheduleType;

        public int MinChargingCurrent;
     
        //output
        public int[] Result = null; 

        public DbTaskGetChargingSchedule(ChargingScheduleTypeEnum scheduleType, int minChargingCurrent ) 
        {
            this.ScheduleType = scheduleType;
            this.MinChargingCurrent = minChargingCurrent;
        }
    }
}
