using System.Collections.Generic;
using System.Linq;

using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Utils = Zenvibex.ObraNia.ChargingStation.Common.Dal.Utils;
using Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using System;
using System.IO;
using System.Xml.Serialization;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
  /// <summary>
  /// Converts between UTC and station-local time using per-region rules from TimeZoneRules.xml.
  /// Times with Kind Unspecified are treated as station-local.
  /// </summary>
  public static class TimeZoneRules
  {

    /// <summary>
    /// Reads time zone rules for the region the charging station is in in the TimeZoneRules.xml configuration file
    /// </summary>
    private static List<TimeZoneRule> _regionsRules = null;
    private static object _lockRegionsRules = new object();
    /// <summary>
    /// The rules are loaded once for the region configured at first access. A missing or unreadable
    /// file yields an empty list, which is cached like any other result.
    /// </summary>
    public static List<TimeZoneRule> RegionsRules
    {
      get 
      {
        if (_regionsRules == null) 
        {
          lock (_lockRegionsRules)
          {
            // check again as maybe another process has done this first before the lock
            if (_regionsRules == null)
              _regionsRules = GetTimeZoneRulesFor(ChStatSettings.Current.TimeZoneRegion);
          }
        }
        return _regionsRules; 
      }
    }
    private static ZenvibexLogger _log = ZenvibexLogger.GetLogger(); 

    /// <summary>
    /// Gets the rule for local time passed
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    public static TimeZoneRule GetRuleFor(DateTime time)
    {
      // The rule used is the one with the latest RuleValidFrom not after time. If there is none
      // (time before every rule, or no rules), the fallback has no DST and sets no offsets.
      TimeZoneRule res;
      res = RegionsRules.Where(r => r.RuleValidFrom <= time).OrderBy(r => r.RuleValidFrom).LastOrDefault();

      if (res == null)
        res = new TimeZoneRule { Region = ChStatSettings.Current.TimeZoneRegion, StartOfDST = null };

      return res;

    }

    /// <summary>
    /// Calculates the time when daylight saving start or end is for the current year
    /// </summary>
    /// <param name="getStartOfDst">Should this function return start of DST or not</param>
    /// <returns></returns>
    public static DateTime TimeOfDstChange(int year, bool getStartOfDst)
    {
      // DateTime(1,1,1) is returned when no overlapping rule defines the requested change. res is
      // reset for each rule, so a rule lacking the change yields this value unless a later rule
      // supplies one.
      var res = new DateTime(1, 1, 1);

      TimeZoneRule.RelativeDateTime rdt;

      var startOfYear = new DateTime(year, 1, 1, 0, 0, 0);
      var endOfYear = new DateTime(year, 12, 31, 23, 59, 59);

      var rules = RegionsRules
        .Where(r => r.RuleValidFrom < endOfYear && (r.NextRuleValidFrom == null || r.NextRuleValidFrom.Value > startOfYear))
        .OrderBy(r => r.RuleValidFrom);

      // this could span several rules 

      foreach (var rule in rules)
      {
        res = new DateTime(1, 1, 1);
        rdt = getStartOfDst ? rule.StartOfDST : rule.EndOfDST;
        if (rdt == null)
          continue;

        var t = DayOccurrence(year, rdt.Month, rdt.DayOfWeek, rdt.Occurrence);
        res = t.Add(rdt.Time);

        if (rule.NextRuleValidFrom == null || rule.NextRuleValidFrom.Value < res)
          break;
      }

      return res;
    }

    /// <summary>
    /// Calculates the time when daylight saving start or end is for the current year
    /// </summary>
    /// <param name="getStartOfDst">Should this function return start of DST or not</param>
    /// <returns></returns>
    public static DateTime TimeOfDstChange(int year, TimeZoneRule rule, bool getStartOfDst)
    {
      // Only StartOfDST is tested for null, so a rule that has a start must also have an end. A
      // rule without DST gives DateTime(1,1,1).
      var res = new DateTime(1, 1, 1);

      if (rule.StartOfDST == null)
      return res; // no daylight saving in this rule

      var rdt = getStartOfDst ? rule.StartOfDST : rule.EndOfDST;
      res = DayOccurrence(year, rdt.Month, rdt.DayOfWeek, rdt.Occurrence).Add(rdt.Time);

      return res;
    }   

    /// <summary>
    /// For a month in a year de day occurrence for the specified day of week.
    /// The occurrence can be in range from 1 to 5 or Last. Last is the last occurrence not the fifth neccessarilly
    /// </summary>
    /// <param name="year"></param>
    /// <param name="month"></param>
    /// <param name="dow"></param>
    /// <param name="dayInMonth"></param>
    /// <returns></returns>
    private static DateTime DayOccurrence(int year, int month, DayOfWeek dow, TimeZoneRule.DayInMonthEnum dayInMonth)
    {
      
      // Last is handled apart because a month may have only four of a given weekday.
      if (dayInMonth == TimeZoneRule.DayInMonthEnum.Last)
        return LastDayOfWeekInMonth(year, month, dow);

      // The cast assumes First through Fifth have the values 1 to 5. For 1 March 2012 (Thursday =
      // 4) and Sunday = 0, (7 - 4) % 7 = 3 gives 4 March, and Second adds 7 to give 11 March. The
      // remainder is always between 0 and 6. A fifth occurrence the month lacks rolls into the
      // next month: the fifth Sunday of February 2012 gives 4 March.
      var occurrence = (int)dayInMonth;
      var DT1 = new System.DateTime(year, month, 1);

      // remainder division always higher or equal to 0 
      var res = DT1.AddDays((7 - ((int)DT1.DayOfWeek - (int)dow)) % 7).AddDays(7 * (occurrence - 1));

      return res;

    }

    /// <summary>
    /// Finds the last occurrence of the day of week in a month
    /// </summary>
    /// <param name="year"></param>
    /// <param name="month"></param>
    /// <param name="dow"></param>
    /// <returns></returns>
    private static DateTime LastDayOfWeekInMonth(int year, int month, DayOfWeek dow)
    {
      // Example: October 2012 ends on Wednesday (3). For Sunday, x = -3 gives 28 October. For
      // Friday, x = 2 is over 0, so it becomes -5, giving 26 October.
      var dt1 = new System.DateTime(year, month, 1);
      dt1 = dt1.AddMonths(1); // first day of month +1
      var lastDay = dt1.AddDays(-1);  // last day of month

      var lastDow = lastDay.DayOfWeek;
      var x = (int)dow - (int)lastDow;
      // if positive then dow falls after lastDay, so go back a week

      if (x > 0) // dow>lastDOW
        x -= 7;

      var res = lastDay.AddDays(x);

      return res;

    }

    /// <summary>
    /// Reads TimeZoneRules from XML file.
    /// Results is sorted by event time (when it came into effect) in ascending order
    /// </summary>
    /// <param name="region"></param>
    /// <returns></returns>
    private static List<TimeZoneRule> GetTimeZoneRulesFor(TimeZoneRegionEnum region)
    {
      // The caller already holds this lock, and re-entry is allowed. Any failure, including a
      // missing file, gives an empty list, so callers see no DST instead of an exception.
      lock (_lockRegionsRules)
      {
        FileStream fs = null;
        List<TimeZoneRule> rulesFromFile = null;
        List<TimeZoneRule> rulesSelectedOrdered = null;
        try
        {
          var xmlSerializer = new XmlSerializer(typeof (List<TimeZoneRule>));
          fs = File.OpenRead(@"NANDFlash/Zenvibex/TimeZoneRules.xml");
          rulesFromFile = xmlSerializer.Deserialize(fs) as List<TimeZoneRule>;
          // select mathing region
          rulesSelectedOrdered = rulesFromFile.Where(rule => rule.Region == region).OrderBy(rule => rule.RuleValidFrom).ToList();
          // link each rule to the start of the following one
          DateTime? nextRuleValidFrom = null;
          // Walking backwards gives each rule its successor's start, and the newest keeps null as
          // open-ended. Rules from 1993, 1996 and 2006 get 1996, 2006 and null.
          for (int i = rulesSelectedOrdered.Count - 1; i >= 0; i--)
          {
            rulesSelectedOrdered[i].NextRuleValidFrom = nextRuleValidFrom;
            nextRuleValidFrom = rulesSelectedOrdered[i].RuleValidFrom;
          }
        }
        catch
        {
          rulesSelectedOrdered = new List<TimeZoneRule>();
        }
        finally
        {
          if (fs != null) fs.Close();
        }
        return rulesSelectedOrdered;
      }
    }

    /// <summary>
    /// Overwrites the whole file, and errors are logged, not thrown. RegionsRules already loaded in
    /// memory is not refreshed.
    /// </summary>
    public static void WriteToFile(ZenvibexLogger log, List<TimeZoneRule> timeZoneRules)
    {
      StreamWriter sw = null;
      try
      {
        var xmlSerializer = new XmlSerializer(typeof (List<TimeZoneRule>));
        sw = File.CreateText(@"NANDFlash/Zenvibex/TimeZoneRules.xml");
        xmlSerializer.Serialize(sw, timeZoneRules);
        sw.Flush();
      }
      catch (Exception ex)
      {
        log.ErrorException("", ex);
      }
      finally
      {
        if (sw != null) sw.Close();
      }
    }

    /// <summary>
    /// Calculates the time when daylight saving start for the region's rule is for the current year
    /// </summary>
    /// <returns></returns>
    public static DateTime CalculateStartOfDST(int year)
    {
      return TimeOfDstChange(year, true);
    }

    /// <summary>
    /// Calculates the time when daylight saving ends for the region's rule is for the current year
    /// </summary>
    /// <returns></returns>
    public static DateTime CalculateEndOfDST(int year)
    {
      return TimeOfDstChange(year, false);
    }
    /// <summary>
    /// Given an DateTime that is a local time (concept of a time zone of the time is unspecified - Kind=Unspecified), 
    /// finds out if that localtime is in DaylightSavingsTime or not. 
    /// </summary>
    /// <param name="time">The local time in unspecified time zone </param>
    /// <returns>True if localTime is in Daylight saving time at the Charging station's location</returns>
    public static bool IsDaylightSavingsTime(DateTime time)
    {
      // The rule is chosen by the date being tested, so dates before every rule never count as
      // DST.
      var rule = GetRuleFor(time);
      return TimeZoneRules.IsDaylightSavingsTime(time, rule);
    }

    /// <summary>
    /// Given an DateTime that is a local time (concept of a time zone of the time is unspecified - Kind=Unspecified), 
    /// finds out if that localtime is in DaylightSavingsTime or not. This overload CAN NOT check the UTC time.
    /// </summary>
    /// <param name="localTime">The local time in unspecified time zone </param>
    /// <param name="rule">The rule for Daylight Saving times that DAsavings times that applies</param>
    /// <returns>True if localTime (local time) is in Daylight saving time</returns>
    public static bool IsDaylightSavingsTime(DateTime localTime, TimeZoneRule rule)
    {
      // Both bounds are local wall time in localTime's year, and the interval includes its start
      // but not its end. With the Central Europe rule in 2012, the start is 25 Mar 02:00 and the
      // end is 28 Oct 03:00. So 02:59:59 on 28 Oct is DST, and 03:00 is not.
      var ds = new DateTime(1, 1, 1);
      var de = new DateTime(1, 1, 1);

      if (rule.StartOfDST == null)
        return false;  // DaylightSaving rule is not supposed to be applied in the place because one bool value does NOT DO, it is startfor the year and end for hte year.
      var rdt = rule.StartOfDST;
      ds = DayOccurrence(localTime.Year, rdt.Month, rdt.DayOfWeek, rdt.Occurrence).Add(rdt.Time);
      rdt = rule.EndOfDST;
      de = DayOccurrence(localTime.Year, rdt.Month, rdt.DayOfWeek, rdt.Occurrence).Add(rdt.Time);

      return ds <= localTime && localTime < de;
    }

    /// <summary>
    /// Each bound is shifted to UTC by the offset in force just before it: standard time at the
    /// start, DST at the end. With offsets 60/120 in 2012, 25 Mar 02:00 local becomes 01:00 UTC,
    /// and 28 Oct 03:00 local also becomes 01:00 UTC.
    /// </summary>
    public static bool DoesUTCTranslateToDaylightSavingsTime(DateTime utcTime, TimeZoneRule rule)
    {
      var ds = new DateTime(1, 1, 1);
      var de = new DateTime(1, 1, 1);

      if (rule.StartOfDST == null)
        return false;  // DaylightSaving rule is not supposed to be applied in the place because one bool value does NOT DO, it is startfor the year and end for hte year.
      var rdt = rule.StartOfDST;
      ds = DayOccurrence(utcTime.Year, rdt.Month, rdt.DayOfWeek, rdt.Occurrence).Add(rdt.Time);
      ds = ds.AddMinutes(rule.UtcOffsetDuringStandardTimeMinutes * -1);  // the daylight saving apply for the Utc time presented
      rdt = rule.EndOfDST;
      de = DayOccurrence(utcTime.Year, rdt.Month, rdt.DayOfWeek, rdt.Occurrence).Add(rdt.Time);
      de = de.AddMinutes(rule.UtcOffsetDuringDstMinutes * -1); // utc offset is now different. End of Daylightsaving

      return ds <= utcTime && utcTime < de;
    }

    /// <summary>
    /// The rule is chosen by comparing the UTC value with RuleValidFrom. Kind is set to Unspecified
    /// to mark the result as station-local. For example, 1 Jul 2012 10:00 UTC with offsets 60/120
    /// becomes 12:00.
    /// </summary>
    public static DateTime ToLocalTime(DateTime utcTime)
    {
      var rule = GetRuleFor(utcTime);
      var utcIsSummer = DoesUTCTranslateToDaylightSavingsTime(utcTime, rule);
      var offset = 0;
      if (utcIsSummer == true)
        offset = rule.UtcOffsetDuringDstMinutes;
      else
        offset = rule.UtcOffsetDuringStandardTimeMinutes;
      var res = utcTime.AddMinutes(offset);
      return DateTime.SpecifyKind(res, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// The device clock is read as station-local. The offset comes from the stored StationState
    /// flag, not from the rules.
    /// </summary>
    public static DateTime NowUTC()
    {
      var local = DateTime.Now;
      
      DateTime utc;

      var rule = GetRuleFor(local);

      if (StationState.Current.IsDaylightSavingsTime)
        utc = local.AddMinutes(rule.UtcOffsetDuringDstMinutes * -1);
      else
        utc = local.AddMinutes(rule.UtcOffsetDuringStandardTimeMinutes * -1);

      var res = DateTime.SpecifyKind(utc, DateTimeKind.Utc);

      return res;
    }

    // calculation of UTC when local is already known, for example OCPP1_5_Meter values
    public static DateTime ToUTC(DateTime localTime)
    {
      // Local times in the repeated hour at the end of DST, or the skipped hour after its start,
      // count as DST. With offsets 60/120, 28 Oct 2012 02:30 becomes 00:30 UTC.
      var rule = GetRuleFor(localTime);
      var local_isDST = IsDaylightSavingsTime(localTime, rule);
      var offset = 0;
      if (local_isDST == true)
        offset = rule.UtcOffsetDuringDstMinutes * -1;
      else
        offset = rule.UtcOffsetDuringStandardTimeMinutes * -1;
      var t = localTime.AddMinutes(offset);
      var res = DateTime.SpecifyKind(t, DateTimeKind.Utc);

      return res;
    }

    /// <summary>
    /// Covers both 2012 changes and a date before every rule (1800), which takes the no-DST
    /// fallback.
    /// </summary>
    public static void Test()
    {
      var local = new DateTime(2012, 3, 24);
      var b = IsDaylightSavingsTime(local);
      var utc = ToUTC(local);
      var local1 = ToLocalTime(utc);
      local = new DateTime(2012, 3, 25);
      b = IsDaylightSavingsTime(local);
      utc = ToUTC(local);
      local1 = ToLocalTime(utc);
      local = new DateTime(2012, 3, 25, 2, 0, 0);
      b = IsDaylightSavingsTime(new DateTime(2012, 3, 25, 2, 0, 0));
      utc = ToUTC(local);
      local1 = ToLocalTime(utc);
      local = new DateTime(2012, 3, 26);
      b = IsDaylightSavingsTime(new DateTime(2012, 3, 26));
      utc = ToUTC(local);
      local1 = ToLocalTime(utc);
      local = new DateTime(1800, 1, 1);
      b = IsDaylightSavingsTime(new DateTime(1800, 1, 1));
      utc = ToUTC(local);
      local1 = ToLocalTime(utc);

      // Testing leaving daylight saving

      local = new DateTime(2012, 10, 28);
      b = IsDaylightSavingsTime(new DateTime(2012, 10, 28));
      utc = ToUTC(local);
      local1 = ToLocalTime(utc);
      // last night in DST
      local = new DateTime(2012, 10, 28, 2, 0, 0);
      b = IsDaylightSavingsTime(new DateTime(2012, 10, 28, 2, 0, 0));
      utc = ToUTC(local);
      local1 = ToLocalTime(utc);
      local = new DateTime(2012, 10, 28, 2, 59, 59);
      b = IsDaylightSavingsTime(new DateTime(2012, 10, 28, 2, 59, 59));
      utc = ToUTC(local);
      local1 = ToLocalTime(utc);
      local = new DateTime(2012, 10, 28, 3, 0, 0);
      b = IsDaylightSavingsTime(new DateTime(2012, 10, 28, 3, 0, 0));
      utc = ToUTC(local);
      local1 = ToLocalTime(utc);
      local = new DateTime(2012, 10, 29, 2, 0, 0);
      b = IsDaylightSavingsTime(new DateTime(2012, 10, 29, 2, 0, 0));
      utc = ToUTC(local);
      local1 = ToLocalTime(utc);

    }

    /// <summary>
    /// Creates the set of rules for timezone and daylight savings for the charging station manually.
    /// This method may be used from code if the script to create this rules does not run for some reason.
    /// </summary>
    public static void WriteTestRules()
    {
      // Replaces TimeZoneRules.xml with these rules. The order in the list does not matter,
      // because loading sorts by RuleValidFrom.
      var list = new List<TimeZoneRule>();


      {
        list.Add(new TimeZoneRule
        {
          Region = TimeZoneRegionEnum.Slovenia,
          // it was used from 2006/1/20 0:00 onwards to now
          RuleValidFrom = new DateTime(2006, 1, 20),
          StartOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 3,
            Occurrence = TimeZoneRule.DayInMonthEnum.Last,
            Time = new TimeSpan(2, 0, 0)
          },
          EndOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 10,
            Occurrence = TimeZoneRule.DayInMonthEnum.Last,
            Time = new TimeSpan(3, 0, 0)
          },
          UtcOffsetDuringStandardTimeMinutes = 60,
          UtcOffsetDuringDstMinutes = 120
        });
      }

      {
        list.Add(new TimeZoneRule
        {
          Region = TimeZoneRegionEnum.Slovenia,
          // it was used from 1996/1/1 0:00 onwards 
          RuleValidFrom = new DateTime(1996, 1, 1),
          StartOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 4,
            Occurrence = TimeZoneRule.DayInMonthEnum.First,
            Time = new TimeSpan(2, 0, 0)
          },
          EndOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 10,
            Occurrence = TimeZoneRule.DayInMonthEnum.Last,
            Time = new TimeSpan(3, 0, 0)
          },
          UtcOffsetDuringStandardTimeMinutes = 60,
          UtcOffsetDuringDstMinutes = 120
        });
      }


      {
        list.Add(new TimeZoneRule
        {
          Region = TimeZoneRegionEnum.Slovenia,
          // it was used from 1993/1/1 0:00 onwards 
          RuleValidFrom = new DateTime(1993, 1, 1),
          StartOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 4,
            Occurrence = TimeZoneRule.DayInMonthEnum.First,
            Time = new TimeSpan(2, 0, 0)
          },
          EndOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 10,
            Occurrence = TimeZoneRule.DayInMonthEnum.First,
            Time = new TimeSpan(3, 0, 0)
          },
          UtcOffsetDuringStandardTimeMinutes = 60,
          UtcOffsetDuringDstMinutes = 120
        });
      }
      {
        list.Add(new TimeZoneRule
        {
          Region = TimeZoneRegionEnum.Germany,
          // it was used from 1980/1/1 0:00 onwards 
          RuleValidFrom = new DateTime(1980, 1, 1),
          StartOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 3,
            Occurrence = TimeZoneRule.DayInMonthEnum.Last,
            Time = new TimeSpan(2, 0, 0)
          },
          EndOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 10,
            Occurrence = TimeZoneRule.DayInMonthEnum.Last,
            Time = new TimeSpan(3, 0, 0)
          },
          UtcOffsetDuringStandardTimeMinutes = 60,
          UtcOffsetDuringDstMinutes = 120
        });
      }
      {
        list.Add(new TimeZoneRule
        {
          Region = TimeZoneRegionEnum.Croatia,
          // it was used from 1980/1/1 0:00 onwards 
          RuleValidFrom = new DateTime(1980, 1, 1),
          StartOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 3,
            Occurrence = TimeZoneRule.DayInMonthEnum.Last,
            Time = new TimeSpan(2, 0, 0)
          },
          EndOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 10,
            Occurrence = TimeZoneRule.DayInMonthEnum.Last,
            Time = new TimeSpan(3, 0, 0)
          },
          UtcOffsetDuringStandardTimeMinutes = 60,
          UtcOffsetDuringDstMinutes = 120
        });
      }
      {
        list.Add(new TimeZoneRule
        {
          Region = TimeZoneRegionEnum.CentralEurope,
          // it was used from 1980/1/1 0:00 onwards 
          RuleValidFrom = new DateTime(1980, 1, 1),
          StartOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 3,
            Occurrence = TimeZoneRule.DayInMonthEnum.Last,
            Time = new TimeSpan(2, 0, 0)
          },
          EndOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 10,
            Occurrence = TimeZoneRule.DayInMonthEnum.Last,
            Time = new TimeSpan(3, 0, 0)
          },
          UtcOffsetDuringStandardTimeMinutes = 60,
          UtcOffsetDuringDstMinutes = 120
        });
      }


      {
        // Times are local wall time. The 01:00 start (offset 0) and the 02:00 end (offset 60) are
        // both 01:00 UTC.
        list.Add(new TimeZoneRule
        {
          Region = TimeZoneRegionEnum.UnitedKingdom,
          // it was used from 1996/1/1 0:00 onwards 
          RuleValidFrom = new DateTime(1996, 1, 1),
          StartOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 3,
            Occurrence = TimeZoneRule.DayInMonthEnum.Last,
            Time = new TimeSpan(1, 0, 0)
          },
          EndOfDST = new TimeZoneRule.RelativeDateTime
          {
            DayOfWeek = DayOfWeek.Sunday,
            Month = 10,
            Occurrence = TimeZoneRule.DayInMonthEnum.Last,
            Time = new TimeSpan(2, 0, 0)
          },
          UtcOffsetDuringStandardTimeMinutes = 0,
          UtcOffsetDuringDstMinutes = 60
        });
      }


      //save
      WriteToFile(_log, list);
    }
  }
}
