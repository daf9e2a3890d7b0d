/*
 * Describes a time zone rule: its region, the date from which it applies, the standard and DST UTC
 * offsets, and the DST start and end. The start and end are relative dates, such as the last
 * Sunday of month 3 at 02:00. The class is shaped for XML serialization, so the time of day is
 * carried as a minutes value next to an ignored TimeSpan. ToString builds a multi-line text
 * summary.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    using System;
    using System.ComponentModel;
    using System.Text;
    using System.Xml.Serialization;

    public class TimeZoneRule
    {
        /// <summary>
        /// Ordinal of the weekday within the month, with Last numbered 5.
        /// </summary>
        public enum DayInMonthEnum
        {
            First = 1,
            Second = 2, 
            Third = 3,
            Fourth = 4, 
            Last = 5
        }

        public class RelativeDateTime
        {
            public DayInMonthEnum Occurrence { get; set; }

            public DayOfWeek DayOfWeek { get; set; }

            public int Month { get; set; }

            /// <summary>
            /// Backing value shared by Time and TimeInMinutes; it defaults to zero, which is
            /// midnight.
            /// </summary>
            TimeSpan _time = new TimeSpan( 0);

            /// <summary>
            /// Left out of XML; the value is stored and restored through TimeInMinutes instead.
            /// </summary>
            [XmlIgnore]
            public TimeSpan Time
            {
                get
                {
                    return this._time;
                }

                set
                {
                    this._time = value;
                }
            }

            //workaround since TimeSpan serialization fails on compact framework
            [EditorBrowsable( EditorBrowsableState.Never )]
            public double TimeInMinutes
            {
                get
                {
                    // For 02:30 this returns 150.0, and setting 150 restores 02:30. Fractional
                    // minutes keep the seconds.
                    return this._time.TotalMinutes;
                }
                set
                {
                    this._time = TimeSpan.FromMinutes( value );
                }
            }


            public override string ToString()
            {
                string result = string.Format( "{0} {1} in month #{2} at {3}", this.Occurrence.ToString(), this.DayOfWeek.ToString(), this.Month, this.Time.ToString());
         
                return result; 
            }
        }

        public TimeZoneRegionEnum Region { get; set; }

        public DateTime RuleValidFrom { get; set; }

        public DateTime? NextRuleValidFrom { get; set; }

        public RelativeDateTime StartOfDST { get; set; }

        public RelativeDateTime EndOfDST { get; set; }

        /// <summary>
        /// UTC offset in minutes while standard time is in effect (for example the UTC-8 time zone has an offset of -480 minutes).
        /// </summary>
        public short UtcOffsetDuringStandardTimeMinutes { get; set; }
        /// <summary>
        /// UTC offset in minutes while DST is in effect.
        /// </summary>
        public short UtcOffsetDuringDstMinutes { get; set; }

        public TimeZoneRule()
        {
            // January 1 of year 1 is the earliest DateTime date, so an unset rule counts as valid
            // from the start.
            this.RuleValidFrom = new DateTime( 1, 1, 1 ); //default
            this.StartOfDST = null;
            this.EndOfDST = null;
            this.UtcOffsetDuringStandardTimeMinutes = 0;
            this.UtcOffsetDuringDstMinutes = 0;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine( "Region: " + this.Region );
            sb.AppendLine( "RuleValidFrom: " + this.RuleValidFrom );

            // Each DST line shows the offset in force after that switch: the DST offset after the
            // start, and the standard offset after the end.
            if (this.StartOfDST == null)
                sb.AppendLine( "StartOfDST: NULL" );
            else
                sb.AppendFormat( "StartOfDST: {0} UTC Offset: {1} min", this.StartOfDST.ToString(), this.UtcOffsetDuringDstMinutes ).AppendLine();

            if (this.EndOfDST == null)
                sb.AppendLine( "EndOfDST: NULL" );
            else
                sb.AppendFormat( "EndOfDST: {0} UTC Offset: {1} min", this.EndOfDST.ToString(), this.UtcOffsetDuringStandardTimeMinutes );

            // The EndOfDST line, unlike the others, has no trailing newline.
            return sb.ToString();
        }
    }
}
