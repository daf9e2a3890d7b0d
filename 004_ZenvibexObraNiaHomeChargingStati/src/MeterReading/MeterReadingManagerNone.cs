/*
 * Implements IMeterReadingManager without reading any meter. Every read method and value property
 * returns zero, nothing is cached, and both timestamps stay at the year-1 value set by the
 * constructor. Only EnergyActiveTimestamp does real work, taking its value from whichever
 * LoadProfileWorker has been assigned.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading {
    public class MeterReadingManagerNone : IMeterReadingManager {
        

        public MeterReadingManagerNone() {
            // Year 1 is the same moment as DateTime.MinValue, and nothing in this class sets these
            // timestamps again, so they keep this value for the object's lifetime.
            LastMeterValueTimestamp = new DateTime(1, 1, 1);
            LastCurrentPowerValueTimestamp = new DateTime(1, 1, 1);

        }
        #region MeterValue
        public DateTime LastMeterValueTimestamp { get; private set; }
        public float? LastMeterValue {
            get {
                return 0f;
            }
        }
        public float LastNonNullMeterValue {
            get {
                return 0;
            }
        }
        #endregion MeterValue

        #region CurrentPower
        public DateTime LastCurrentPowerValueTimestamp { get; private set; }
        public float? LastCurrentPowerValue {
            get {
                return 0;
            }
        }
        #endregion CurrentPower

        #region EnergyActive
        public DateTime? EnergyActiveTimestamp {
            get {
                // LoadProfileWorker must be assigned before this property is read, because the
                // value is taken from it directly.
                return this.LoadProfileWorker.EnergyActiveTimestamp;
            }
        }
        #endregion EnergyActive

        #region DataLogger LoadProfile
        public LoadProfileWorker LoadProfileWorker { get; set; }
        #endregion

        #region Read
        public float? ReadMeterValue(TaskPriority priority) {
            return 0;
        }
        public float? ReadEnergyActive(TaskPriority priority) {
            return 0;
        }
        public float? ReadCurrentPower(TaskPriority priority) {
            return 0;
        }
        public float? ReadCurrent(TaskPriority priority, bool forceNewRead, float? ownUsage, int? ownUsagePhase) {
            return 0;
        }
        public float ParseCurrent(float[] data, ModbusReadingHealth health, float ownUsage, int ownUsagePhase, out int? carPhasesUsage) {
            // Always reports one phase in use and a current of zero, whatever data, health and own
            // usage are passed in.
            carPhasesUsage = 1;
            return 0;
        }
        #endregion Read
    }
}
