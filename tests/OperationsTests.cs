/*
 * Runs the station program on the Modbus simulator and checks its charging jobs. Each test first
 * calls InStation: outside a station domain this reruns the same test in a new application domain
 * and returns true, so the outer run ends at once; inside, the body runs. StartStation starts Main
 * and waits for spot 0's cable to be in the car. StartCharging adds a local user through
 * DatabaseQueue, passes a card swipe to the station's handler and waits until the spot charges
 * with a charging id. The tests then change the cable, the plan, the load guard, a pin or the
 * window, and check the status, the database, StationState or the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks;
using Zenvibex.ObraNia.HomeChargingStation.Operations;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Lights;
using Zenvibex.WinCE.GPIO;

namespace Zenvibex.ObraNia.Tests
{
    /// <summary>
    /// The station's jobs on the Modbus simulator. Each test runs in an application domain of its
    /// own (the station, listener, simulator and database queue are singletons) with a fresh copy
    /// of the station folder Operations ships, and starts the program through its Main.
    /// </summary>
    public class OperationsTests
    {
        /// <summary>
        /// StartCharging adds a local user with this identification code and swipes it.
        /// </summary>
        const string Card = "04-A1-B2-C3";

        /// <summary>
        /// CallerMemberName fills in the calling method's name, which RunTest looks up by
        /// reflection in the new domain. InStation must therefore be called directly from the
        /// public test method.
        /// </summary>
        static bool InStation([CallerMemberName] string test = null) => StationDomain.InStation(typeof(OperationsTests), test);

        /// <summary>
        /// Polls every 100 ms and fails with the given text after the given number of seconds.
        /// </summary>
        static void Until(Func<bool> condition, string what, int seconds = 20) => StationDomain.Until(condition, what, seconds);

        /// <summary>Runs the program's Main and waits for the station and the simulated cable in the car.</summary>
        static Station StartStation()
        {
            StationDomain.StartProgram();
            Station station = Station.Instance;
            Until(() => station._chargingSpots[0].Socket.IsCablePluggedInCar, "the simulated cable is in the car");
            return station;
        }

        static void AddLocalUser(string card, string name)
        {
            // Added as an active RFID user; CardOfALocalUserStartsCharging shows that swiping this
            // code then starts charging.
            var user = new User { Name = name, IdentificationType = IdentificationTypeEnum.RFID, IdentificationCode = card, Status = UserStatusEnum.Active, CreatedOn = DateTime.Now };
            using (var task = new DbTaskAddOrUpdateUser { User = user })
            {
                // ExecuteAsync only queues the task; WaitForTaskToComplete blocks until the queue
                // has run it, and Result tells whether it was saved.
                DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.OnWebServerRequest);
                task.WaitForTaskToComplete();
                Assert.True(task.Result);
            }
        }

        static void SavePlan(int amps)
        {
            // Each of the 24 hours gets the same current, so the plan gives that current whatever
            // hour the test runs.
            int[] hours = new int[24];
            for (int h = 0; h < 24; h++)
                hours[h] = amps;
            using (var task = new DbTaskSaveChargingSchedule(ChargingScheduleTypeEnum.ManualPlan, hours))
            {
                DatabaseQueue.Instance.ExecuteAsync(task, DbTaskPriority.OnWebServerRequest);
                task.WaitForTaskToComplete();
                Assert.True(task.Result);
            }
        }

        /// <summary>Starts charging for the local user of Card and waits until it charges.</summary>
        static ChargingSpot StartCharging(Station station)
        {
            ChargingSpot spot = station._chargingSpots[0];
            AddLocalUser(Card, "Ana");
            StationDomain.Swipe(Card);
            // The status is Charging before the start has set the current and written the record
            // whose id the session then takes.
            Until(() => spot.ChargingStatus == ChargingStatusEnum.Charging && spot.UserSession.ChargingId != 0, "the spot charges");
            return spot;
        }

        [Fact]
        public void CardOfALocalUserStartsCharging()
        {
            if (InStation()) return;
            Station station = StartStation();
            ChargingSpot spot = station._chargingSpots[0];
            // A card with no local user must not start charging within one second.
            StationDomain.Swipe("00-00-00-00");
            Thread.Sleep(1000);
            Assert.NotEqual(ChargingStatusEnum.Charging, spot.ChargingStatus);

            StartCharging(station);
            Assert.Equal("Ana", spot.UserSession.FirstName);
            // User and End are quoted because they are SQL keywords. An End of null means the
            // charging is still open.
            Until(() => StationDatabase.Scalar("select count(*) from Charging c join \"User\" u on u.UserId = c.UserId where u.Name = 'Ana' and c.\"End\" is null") == 1, "the charging is recorded");
        }

        [Fact]
        public void CableOutOfTheCarStopsChargingAndRecordsTheSession()
        {
            if (InStation()) return;
            ChargingSpot spot = StartCharging(StartStation());

            // The listener hands the socket the IEC "cable in car" flag going off.
            spot.Socket.SimulateCablePluggedOut();
            // The spot must be NotCharging with its session cleared.
            Until(() => spot.ChargingStatus == ChargingStatusEnum.NotCharging && spot.UserSession == null, "the spot is free");
            Until(() => StationDatabase.Scalar("select count(*) from Charging c join \"User\" u on u.UserId = c.UserId where u.Name = 'Ana' and c.\"End\" is not null") == 1, "the session is recorded");
            // Once the session is recorded, no open charging data is left in the station state.
            Assert.Empty(StationState.Current.CurrentChargingData);
        }

        [Fact]
        public void CurrentFollowsTheLocalPlan()
        {
            if (InStation()) return;
            // Set before the program starts, so the station runs in LowPriority mode, in which the
            // test expects the saved plan to set the current.
            StationState.Current.ChargingMode = ChargingModeEnum.LowPriority;
            Station station = StartStation();
            SavePlan(10);
            ChargingSpot spot = StartCharging(station);
            Assert.Equal(10, spot.UserSession.LastSetCurrent);

            // Below the minimum current the plan pauses the charging; above it, charging resumes.
            SavePlan(5);
            station.UpdateUserChargingPlan("test");
            Until(() => spot.ChargingStatus == ChargingStatusEnum.PausedCharging, "the plan pauses charging");
            SavePlan(12);
            station.UpdateUserChargingPlan("test");
            Until(() => spot.ChargingStatus == ChargingStatusEnum.Charging && spot.UserSession.LastSetCurrent == 12, "the plan resumes charging at 12 A");
        }

        [Fact]
        public void LoadGuardHoldsTheCurrentAtTheMinimumWhenTheHouseTakesTheConnection()
        {
            if (InStation()) return;
            // The simulated house draws more than the 14 A a 11 kW connection leaves.
            ChStatSettings.Current.PowerManagement.LoadGuard.Enabled = true;
            ChargingSpot spot = StartCharging(StartStation());
            // The test expects the load guard to set 6 A as the minimum current.
            Until(() => spot.UserSession.LastSetCurrent == 6, "the load guard sets the minimum current");
        }

        [Fact]
        public void PowerLossOnTheSensePinStopsTheProgramAndKeepsTheSessionToResume()
        {
            if (InStation()) return;
            StartCharging(StartStation());

            // Setting pin G10 high is the signal this test treats as power loss. The program must
            // then end by itself within 20 seconds.
            new Pin("G", 10, PinConfiguration.Input).Value = PinValue.High;
            Assert.True(StationDomain.Program.Join(20000), "the program has not ended");
            // The session must be kept both in the station state and as an open record in the
            // database.
            Assert.Single(StationState.Current.CurrentChargingData);
            Assert.Equal(1, StationDatabase.Scalar("select count(*) from Charging where \"End\" is null"));
        }

        [Fact]
        public void TestWatchdogButtonStopsTheProgramAndLeavesTheWatchdogUnblocked()
        {
            if (InStation()) return;
            StationDomain.StartProgram();
            // Takes the newest file in the logs folder next to the assemblies. Its length is noted
            // so that only text written after the click is checked.
            FileInfo log = new DirectoryInfo(Path.Combine(Path.GetDirectoryName(typeof(Station).Assembly.Location), "logs")).GetFiles().OrderBy(f => f.LastWriteTime).Last();
            int before = File.ReadAllText(log.FullName).Length;
            Form window = Application.OpenForms[0];
            // The click runs through Invoke because WinForms controls must be used on the thread
            // that owns them.
            window.Invoke(new Action(((Button)window.Controls["btnTestWatchdog"]).PerformClick));

            Assert.True(StationDomain.Program.Join(20000), "the program has not ended");
            string written = File.ReadAllText(log.FullName).Substring(before);
            // The log must show the quit path, and the watchdog must not be blocked on the way
            // out.
            Assert.Contains("OperationsManager.Quit from Operations.StopTheProgram", written);
            Assert.DoesNotContain("Sending BlockWatchdog", written);
        }

        [Fact]
        public void ChargingStatusDrivesTheLcdTextAndTheTouchUi()
        {
            if (InStation()) return;
            ChargingSpot spot = StartCharging(StartStation());
            string text;
            Assert.Equal(ChSpotAvailabilityEnum.Charging, spot.GetStatusForLcd(out text));
            // Right after the start, the LCD text reads 0.0 kWh.
            Assert.Equal("Charging progress: 0.0 kWh", text);
            Assert.Equal(LightUIStateEnum.Charging, LightUI.Create(null).GetLastState());

            // Setting NotWorking directly must change both the LCD text and the light state.
            spot.SetChargingStatus(ChargingStatusEnum.NotWorking, "test");
            Assert.Equal(ChSpotAvailabilityEnum.NotWorking, spot.GetStatusForLcd(out text));
            Assert.Equal("Charging station is not working.", text);
            Assert.Equal(LightUIStateEnum.NotWorking, LightUI.Create(null).GetLastState());
        }
    }
}
