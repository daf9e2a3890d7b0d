/*
 * Task object carrying a schedule type with minimum and maximum charging currents. Result starts
 * as false and reports the outcome of the update once set.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks
{
    using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

    public class DbTaskUpdateChargingSchedule : DbTaskBase
    {
        public ChargingScheduleTypeEnum ScheduleType;

        public int MinChargingCurrent;

        public int MaxChargingCurrent;
     
        //output
        public bool Result = false; 

        /// <summary>
        /// Only stores the three inputs and leaves Result at its initial false.
        /// </summary>
        public DbTaskUpdateChargingSchedule(ChargingScheduleTypeEnum scheduleType,
                                            int minChargingCurrent,
                                            int maxChargingCurrent)
        {
            this.ScheduleType = scheduleType;
            this.MinChargingCurrent = minChargingCurrent;
            this.MaxChargingCurrent = maxChargingCurrent;            
        }
    }
}
