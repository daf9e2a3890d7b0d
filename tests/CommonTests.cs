/*
 * Unit tests for shared helpers: daylight-saving rules, DSM schedules, the stored event queue and
 * the conversion between current and power. UseFreshStationFolder changes process-wide state: it
 * points Environment.CurrentDirectory at a new temp folder and reloads ChStatSettings from the XML
 * it writes there, so code using relative station paths works in that folder afterwards. The
 * folder is not deleted afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// Each call gets a new GUID-named folder, so no files carry over from an earlier test.
        /// NANDFlash/Zenvibex is created before the settings are written so the station folder
        /// layout exists.
        /// </summary>
        private static void UseFreshStationFolder(string settings = "<ChStatSettings />")
        {
            string dir = Path.Combine(Path.GetTempPath(), "obrania-common-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "NANDFlash", "Zenvibex"));
            Environment.CurrentDirectory = dir;
            File.WriteAllText(Const.StationSettingsPath, settings);
            ChStatSettings.ReloadCurrent();
        }

        [Fact]
        public void DaylightSavingFollowsTheRegionsRule()
        {
            // Central Europe: last Sunday of March 02:00 to last Sunday of October 03:00, UTC+1/+2.
            var rule = new TimeZoneRule
            {
                StartOfDST = new TimeZoneRule.RelativeDateTime { Month = 3, DayOfWeek = DayOfWeek.Sunday, Occurrence = TimeZoneRule.DayInMonthEnum.Last, Time = TimeSpan.FromHours(2) },
                EndOfDST = new TimeZoneRule.RelativeDateTime { Month = 10, DayOfWeek = DayOfWeek.Sunday, Occurrence = TimeZoneRule.DayInMonthEnum.Last, Time = TimeSpan.FromHours(3) },
                UtcOffsetDuringStandardTimeMinutes = 60,
                UtcOffsetDuringDstMinutes = 120
            };

            // The start is inclusive: 01:59 local is still standard time and 02:00 is daylight
            // saving.
            Assert.False(TimeZoneRules.IsDaylightSavingsTime(new DateTime(2026, 3, 29, 1, 59, 0), rule));
            Assert.True(TimeZoneRules.IsDaylightSavingsTime(new DateTime(2026, 3, 29, 2, 0, 0), rule));
            // The end is exclusive: 02:59 on the last Sunday of October is still daylight saving
            // and 03:00 is not.
            Assert.True(TimeZoneRules.IsDaylightSavingsTime(new DateTime(2026, 10, 25, 2, 59, 0), rule));
            Assert.False(TimeZoneRules.IsDaylightSavingsTime(new DateTime(2026, 10, 25, 3, 0, 0), rule));
            // Passing true asks for the start of daylight saving in the given year.
            Assert.Equal(new DateTime(2026, 3, 29, 2, 0, 0), TimeZoneRules.TimeOfDstChange(2026, rule, true));
            // Midsummer UTC falls inside daylight saving and December falls outside it.
            Assert.True(TimeZoneRules.DoesUTCTranslateToDaylightSavingsTime(new DateTime(2026, 7, 1, 12, 0, 0), rule));
            Assert.False(TimeZoneRules.DoesUTCTranslateToDaylightSavingsTime(new DateTime(2026, 12, 1, 12, 0, 0), rule));
            // 00:30 UTC is 01:30 local, before the spring change; 01:30 UTC is after the autumn one.
            Assert.False(TimeZoneRules.DoesUTCTranslateToDaylightSavingsTime(new DateTime(2026, 3, 29, 0, 30, 0), rule));
            Assert.False(TimeZoneRules.DoesUTCTranslateToDaylightSavingsTime(new DateTime(2026, 10, 25, 1, 30, 0), rule));
        }

        [Fact]
        public void DsmSchedulePlansTheCurrentOfTheSlot()
        {
            var start = new DateTime(2026, 1, 1, 10, 0, 0);
            var oneTime = new DsmSchedule { ScheduleType = DsmScheduleTypeEnum.OneTime, ScheduleStart = start, TimeSlotLength = 15, Amperes = new[] { 6, 10, 16 } };

            // Slots are 15 minutes long, so minute 20 falls in the second slot, which holds 10 A.
            Assert.Equal(10, oneTime.GetPlannedAmper(start.AddMinutes(20)));
            Assert.Equal(0, oneTime.GetPlannedAmper(start.AddMinutes(-1)));
            // Three 15-minute slots end at minute 45, so minute 50 plans 0, as a time before the
            // start does.
            Assert.Equal(0, oneTime.GetPlannedAmper(start.AddMinutes(50)));
            Assert.Equal(start.AddMinutes(45), oneTime.ScheduleEnd);

            oneTime.ScheduleType = DsmScheduleTypeEnum.Cyclic;
            // A cyclic schedule repeats every 45 minutes: minute 65 is minute 20 of the second
            // round, which gives 10 A again, and the schedule has no end.
            Assert.Equal(10, oneTime.GetPlannedAmper(start.AddMinutes(65)));
            Assert.Null(oneTime.ScheduleEnd);

            // A one-time schedule still running stays when a later one that has already ended is added.
            UseFreshStationFolder("<ChStatSettings><ChargingSpots><ChSpotSettings><SocketCode>DSM</SocketCode></ChSpotSettings></ChargingSpots></ChStatSettings>");
            DateTime now = DateTime.Now;
            DsmScheduleManager.Add(new[] { new DsmSchedule { Id = 1, ChSocCode = "DSM", ScheduleType = DsmScheduleTypeEnum.OneTime, ScheduleStart = now.AddHours(-1), TimeSlotLength = 60, Amperes = new[] { 6, 10, 16 } } });
            DsmScheduleManager.Add(new[] { new DsmSchedule { Id = 2, ChSocCode = "DSM", ScheduleType = DsmScheduleTypeEnum.OneTime, ScheduleStart = now.AddMinutes(-30), TimeSlotLength = 15, Amperes = new[] { 8 } } });
            // Schedule 1 runs three one-hour slots from an hour ago; schedule 2 covered minutes
            // -30 to -15 and is over, so schedule 1 stays active.
            Assert.Equal(1, DsmScheduleManager.GetManager("DSM").GetActiveSchedule(DateTime.Now).Id);
        }

        [Fact]
        public void StoredEventsAreQueuedAndReloaded()
        {
            // A fresh folder means the two events below are the only ones in the file.
            UseFreshStationFolder();
            MonitoringHelper.StoreEvent(EventType.CablePluggedIn, "1", "first", ChargingStatusEnum.CablePluggedInCar);
            MonitoringHelper.StoreEvent(EventType.ChargingStarted, "1", "second");

            // Events are reloaded in the order they were stored, and an event stored without a
            // socket status reads back as null.
            var events = EventQueue.LoadEventsFromFile();
            Assert.Equal(2, events.Count);
            Assert.Equal(EventType.CablePluggedIn, events[0].EventType);
            Assert.Equal("first", events[0].EventValue);
            Assert.Equal(ChargingStatusEnum.CablePluggedInCar, events[0].SocketStatus);
            Assert.Equal(EventType.ChargingStarted, events[1].EventType);
            Assert.Null(events[1].SocketStatus);
        }

        [Fact]
        public void CurrentAndPowerConvertBothWays()
        {
            // 16 A at 230 V on three phases is 3 × 230 × 16 = 11040 W, or 11.04 kW; on one phase
            // it is 3.68 kW. Checked to 3 decimals.
            Assert.Equal(11.04f, Utils.AmpersToKWh(16, 230, true), 3);
            Assert.Equal(3.68f, Utils.AmpersToKWh(16, 230, false), 3);
            Assert.Equal(16f, Utils.KWhToAmpers(11.04f, 230, true), 3);
            // A negative current gives 0 rather than negative power, and zero voltage gives 0
            // rather than dividing by it.
            Assert.Equal(0f, Utils.AmpersToKWh(-5, 230, true));
            Assert.Equal(0f, Utils.KWhToAmpers(3, 0, false));
        }
    }
}
