using System;
using System.IO;
using System.Reflection;
using Xunit;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.DbTasks;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.Tests
{
    [Collection("Station database")]
    public class LoadProfileTests
    {
        /// <summary>A spot that is charging, so the worker leaves the sums to the charging's end.</summary>
        private class ChargingSpot : IChargingSpot
        {
            public ChargingStatusEnum ChargingStatus { get { return default(ChargingStatusEnum); } }
            public bool IsChargingSessionActive() { return true; }
        }

        /// <summary>
        /// Restart after a break: the state file holds meter value 1232.0 from an interval 5 days
        /// ago, the meter now shows 1234.5, so 2.5 kWh is booked to that old interval. The open charging
        /// is handed over, the meter reaches 1238.25 and the next tick books 3.75 kWh to the current
        /// interval under the charging's id, at the low tariff 0.20 + 0.05.
        /// </summary>
        [Fact]
        public void EnergyBetweenMeterReadingsIsBookedToItsInterval()
        {
            File.WriteAllText(Path.Combine("NANDFlash", "Zenvibex", "ChargingStationSettings.xml"), "<ChStatSettings><LowTariff><EnergyPrice>0.2</EnergyPrice><DistributionCharge>0.05</DistributionCharge></LowTariff></ChStatSettings>");
            ChStatSettings.ReloadCurrent();
            // Through the queue first: it replaces the fixture's damaged database file when it starts.
            int chargingId = StationDatabase.Run(new DbTaskGetChargingId(1)).Result;
            long before = StationDatabase.Scalar("SELECT IFNULL(MAX(ConsumedEnergyId), 0) FROM ConsumedEnergy");
            var bus = new MeterOnBus { Slave = 7 };
            bus.Registers[1560] = new[] { 123450f };
            var meter = new MeterReadingManagerDrt301cII(new ChStatSettings.ChSpotSettings { SocketCode = "1", MeterSlaveNumber = 7, Drt301MeterValueCorrection = 100 }, bus);
            DateTime persisted = TimeZoneRules.NowUTC().Date.AddDays(-5).AddHours(9).AddMinutes(37);
            var state = new LoadProfileData { MeterValueForLoadProfile = 1232.0f, MeterValueTimestampUTC = persisted };

            var worker = new LoadProfileWorker(new ChargingSpot(), meter, state, new DayOfWeek[0]);
            try
            {
                // The timer's next tick is never due before the next quarter hour starts.
                int tick = (int)typeof(LoadProfileWorker).GetMethod("GetNextTimerTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(worker, null);
                DateTime now = TimeZoneRules.NowUTC();
                Assert.True(now.AddMilliseconds(tick) >= worker.GetStartOfLoadProfileInterval(now).AddMinutes(15), tick + " ms from " + now.ToString("HH:mm:ss.fff"));

                worker.LastChargingId = chargingId;
                bus.Registers[1560] = new[] { 123825f };
                // The worker's timer callback, run now instead of at the next quarter hour.
                typeof(LoadProfileWorker).GetMethod("AddOrUpdateLoadProfileData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(worker, new object[] { null });

                var rows = StationDatabase.Rows("SELECT ChargingId, TStamp, EnergyActive, TariffTypeId, Cost FROM ConsumedEnergy WHERE ConsumedEnergyId > ? ORDER BY ConsumedEnergyId", before);
                Assert.Equal(2, rows.Count);
                Assert.Equal(DBNull.Value, rows[0][0]);
                Assert.Equal(persisted.AddMinutes(-7), Convert.ToDateTime(rows[0][1]));
                Assert.Equal(2.5, Convert.ToDouble(rows[0][2]));
                Assert.Equal(2L, Convert.ToInt64(rows[0][3]));
                Assert.Equal(0.625, Convert.ToDouble(rows[0][4]), 4);

                Assert.Equal((long)chargingId, Convert.ToInt64(rows[1][0]));
                DateTime booked = Convert.ToDateTime(rows[1][1]);
                Assert.Equal(worker.GetStartOfLoadProfileInterval(booked), booked);
                Assert.InRange(booked, TimeZoneRules.NowUTC().AddMinutes(-15), TimeZoneRules.NowUTC());
                Assert.Equal(3.75, Convert.ToDouble(rows[1][2]));
                Assert.Equal(0.9375, Convert.ToDouble(rows[1][4]), 4);
            }
            finally
            {
                worker.Dispose();
                // The other station database cases count all energy and chargings.
                StationDatabase.Rows("DELETE FROM ConsumedEnergy WHERE ConsumedEnergyId > ?", before);
                StationDatabase.Rows("DELETE FROM Charging WHERE ChargingId = ?", chargingId);
            }
        }
    }
}
