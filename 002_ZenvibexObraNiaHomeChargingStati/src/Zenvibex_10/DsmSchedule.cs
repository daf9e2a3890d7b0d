/*
 * A second schedule shape in its own namespace, with amperes and power arrays and a computed end
 * time.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Zenvibex_10
{
    public class DsmSchedule
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public int Id;
        public string ChSocCode;
        public DsmScheduleTypeEnum ScheduleType;
        public DateTime ScheduleStart;

        public DateTime? ScheduleEnd
        {
            get
            {
                //Cyclic schedules don't have ScheduleEnd
                if (ScheduleType == DsmScheduleTypeEnum.Cyclic)
                    return null;

                // The end is the start plus one time slot per Power entry, so 8 entries of 15
                // minutes give the start plus 2 hours. Amperes plays no part, cyclic schedules
                // have no end, and without Power the end equals the start.
                if (Power == null)
                    return ScheduleStart;
                TimeSpan totalTime = TimeSpan.FromMinutes(this.Power.Length * TimeSlotLength);
                DateTime scheduleEnd = ScheduleStart.Add(totalTime);
                return scheduleEnd;
            }
        }
        public int TimeSlotLength;
        public int[] Amperes;
        public float[] Power;
    }
}
