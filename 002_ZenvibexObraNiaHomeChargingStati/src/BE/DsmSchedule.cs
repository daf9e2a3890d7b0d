using System;
using System.Text;
using System.Collections.Generic;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    /// <summary>
    /// Demand-side schedule for one socket giving a planned current per time slot. OneTime
    /// schedules end after Amperes.Length slots; Cyclic schedules repeat the array with no end.
    /// </summary>
    public class DsmSchedule
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public int Id;
        public string ChSocCode;
        public DsmScheduleTypeEnum ScheduleType;

        /// <summary>
        /// Time when schedule should start (in UTC 1/1/9999).
        /// </summary>
        public DateTime ScheduleStart;

        /// <summary>
        /// Time (end) in UTC (1/1/9999), when schedule should end.
        /// </summary>
        /// <value>The schedule end.</value>
        public DateTime? ScheduleEnd
        {
            get
            {
                //Cyclic schedules don't have ScheduleEnd
                if (ScheduleType == DsmScheduleTypeEnum.Cyclic)
                    return null;

                //Without amperes the schedule ends when it starts
                if(Amperes == null)
                    return ScheduleStart;

                //If selected type is OneTime schedule, calculate ScheduleEnd based on amperes field.
                TimeSpan totalTime = TimeSpan.FromMinutes(this.Amperes.Length * TimeSlotLength);
                DateTime scheduleEnd = ScheduleStart.Add(totalTime);
                return scheduleEnd;
            }
        }

        /// <summary>
        /// (array or values in minutes)
        /// </summary>
        public int TimeSlotLength;

        /// <summary>
        /// Amperes in time. Position [0] = ScheduleStart, [1] = second timeslot (time slot length is defined in ChargingParameteres.
        /// Single timeslot of ChargingParameters is equal to 15 minutes. Each include in this array, result will be publish each 5 minutes.
        /// This parameters should support 48h period. So the size of the array should be equal to: 
        /// 2 days * ((24 hours * 60 minutes / time slot length ) * update factor
        /// </summary>
        public int[] Amperes;

        /// <summary>
        /// Returns the planned current for the slot containing time, or 0 when there is no data,
        /// time is outside the schedule or the slot index is past the array.
        /// </summary>
        public UInt16 GetPlannedAmper(DateTime time)
        {
            if (this.Amperes == null)
            {
                _log.Error("GetPlannedAmper: Amperes array is null");
                return 0;
            }

            // Return 0 if out of constrains.
            if (time < ScheduleStart)
            {
                _log.Error("Time ({0}) is smaller than ScheduleStart ({1})", time, ScheduleStart);
                return 0;
            }

            // time exactly equal to ScheduleEnd passes this test, but its slot index equals
            // Amperes.Length and is rejected below.
            if (ScheduleEnd!=null && time > ScheduleEnd)
            {
                _log.Error("Time ({0}) is greater than ScheduleEnd ({1})", time, ScheduleEnd);
                return 0;
            }
            
            try
            {
                //For Cyclic types just calculate number of expired time slots
                TimeSpan timeSinceStart = time.Subtract(ScheduleStart);
                // Example: 37 minutes after start with 15-minute slots gives floor(2.47) = 2, the
                // third slot. A TimeSlotLength of 0 causes an exception, caught below, giving 0.
                int expiredTimeSlots = (int)Math.Floor((double)timeSinceStart.TotalMinutes / TimeSlotLength);

                if (ScheduleType == DsmScheduleTypeEnum.OneTime)
                {
                    //If selected type is OneTime schedule.
                    if (this.Amperes.Length <= expiredTimeSlots)
                    {
                        _log.Error("TimeSlotNumber was {0}, but Apmeres.Length was {1}",
                            expiredTimeSlots, Amperes.Length);
                        return 0;
                    }

                    _log.Info("GetPlannedAmper. Amper: {0}, selected: {1}",
                        String.Join(",", new List<int>(this.Amperes).ConvertAll<string>(i => i.ToString()).ToArray()),
                        this.Amperes[expiredTimeSlots]);
                    // The cast to UInt16 wraps negative or very large values instead of failing.
                    return (UInt16)this.Amperes[expiredTimeSlots];
                }
                else
                {
                    //If selected type is Repeating schedule: 
                    //calculate which time scale must be selected for comming time period
                    int timeSlotNumber = expiredTimeSlots % this.Amperes.Length;
                    return (UInt16)this.Amperes[timeSlotNumber];
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("GetPlannedAmper: ", ex);
                return 0;
            }
        }

        /// <summary>
        /// Calculates how much time is left in time slot from given time
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public TimeSpan GetRemainingTimeInTimeSlot(DateTime time)
        {
            // Returns zero outside the schedule.
            if (time < ScheduleStart)
                return new TimeSpan();

            if (ScheduleEnd != null && time > ScheduleEnd)
                return new TimeSpan();

            TimeSpan timeToEnd = time.Subtract(ScheduleStart);
            // Rounds up to the end of the current slot. Example: 37 minutes with 15-minute slots
            // gives ceil(2.47) = 3, ending at 45 minutes, so 8 minutes remain. Exactly on a
            // boundary the result is zero.
            int nextEndsAfterCycles = (int)Math.Ceiling(timeToEnd.TotalMinutes / TimeSlotLength);
            DateTime nextEnds = ScheduleStart.Add(TimeSpan.FromMinutes(nextEndsAfterCycles * TimeSlotLength));

            return nextEnds.Subtract(time);
        }

        public override string ToString()
        {
            StringBuilder output = new StringBuilder();
            output.Append(ScheduleType.ToString()).Append(" (soc ").Append(ChSocCode).Append(") #").Append(Id);
            output.Append(" Starts: ").Append(ScheduleStart.ToString("dd.MM.yyyy HH:mm:ss"));
            output.Append(" Timeslot: ").Append(TimeSlotLength).Append("min Values: ");
            if (this.Amperes != null)
                foreach (int a in this.Amperes)
                    output.Append(a).Append(" ");
            return output.ToString();
        }
    }
}
