/*
 * Declares the contract callers use to read an energy meter: Read methods take a TaskPriority and
 * query the device, while the Last properties return the most recent values and when they were
 * taken.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading
{
    public interface IMeterReadingManager
    {
        float? ReadMeterValue(TaskPriority priority);
        DateTime LastMeterValueTimestamp { get;}
        float? LastMeterValue { get; }
        float LastNonNullMeterValue { get; }
        float? ReadEnergyActive(TaskPriority priority);
        float? ReadCurrentPower(TaskPriority priority);
        DateTime LastCurrentPowerValueTimestamp { get; }
        float? LastCurrentPowerValue { get; }
        DateTime? EnergyActiveTimestamp { get; }
        float? ReadCurrent(TaskPriority priority, bool forceNewRead, float? ownUsage, int? ownUsagePhase);
        float ParseCurrent(float[] data, ModbusReadingHealth health, float ownUsage, int ownUsagePhase, out int? carPhasesUsage);
             
    }

    /// <summary>
    /// None is an alias of Low, so both have the value 0 and compare equal.
    /// </summary>
    public enum TaskPriority { Low, High, None = Low }

    /// <summary>
    /// Values start at 1, so a default (zero) MeterReadTaskType matches no named kind.
    /// </summary>
    public enum MeterReadTaskType
    {
        ReadMeterValue = 1,
        ReadCurrentPower = 2,
        ReadEnergyActive = 3,
        ReadCurrentOnePhase = 4,
        ReadCurrentThreePhases = 5,
        ReadVoltage = 6
    }
}
