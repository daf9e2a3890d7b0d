/*
 * Reads a pair of counters, readings and errors, for one register from a raw byte block that holds
 * two bytes per register, starting with register 1. For example, register 3 reads bytes 4 and 5.
 * If the block is too short, the counters keep what was read before the failing index, or 0
 * otherwise.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading
{
    public class ModbusReadingHealth
    {
        public byte Readings = 0;
        public byte Errors = 0;

        public ModbusReadingHealth(byte[] rawData, int register)
        {
            try
            {
                int idx = (register - 1) * 2;
                Readings = rawData[idx];
                Errors = rawData[idx + 1];
            }
            catch (Exception)
            {
                int l = rawData.Length;
            }
        }
        /// <summary>
        /// True when nothing was read or errors cover every reading. Unlike AllErrors, it is also
        /// true when Readings is 0, and AtLeastOneSuccessfulReading is its exact opposite.
        /// </summary>
        public bool NoSuccessfulReadings
        {
            get
            {
                if (Readings == 0 || Errors >= Readings)
                    return true;
                else
                    return false;
            }
        }
        public bool AllErrors
        {
            get
            {
                if (Readings != 0 && Errors >= Readings)
                    return true;
                else
                    return false;
            }
        }
        public bool AtLeastOneSuccessfulReading
        {
            get
            {
                if (Readings > 0 && Errors < Readings)
                    return true;
                else
                    return false;
            }
        }
    }
}
