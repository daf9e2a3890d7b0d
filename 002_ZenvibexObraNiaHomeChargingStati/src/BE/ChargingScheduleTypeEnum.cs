namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    /// <summary>
    /// Numbering starts at 1, so a zero value matches no schedule type.
    /// </summary>
    public enum ChargingScheduleTypeEnum
    {
        /// <summary>1 day, 24h</summary>
        UniversalDay = 1,
        /// <summary>p.p.t. 6 days 24h from 22:00 until 23:59</summary>
        WorkingDaySlow = 2,
        /// <summary>p.p.t. 5 days 6 am until 2 pm</summary>
        WorkingDayFast = 3,
        /// <summary>p.p.t. 2 days 00:00 until 23:59</summary>
        WeekendAndHolidaysSlow = 4,
        /// <summary>p.p.t. no schedule</summary>
        WeekendAndHolidaysFast = 5,
        ManualPlan = UniversalDay
    }
}
