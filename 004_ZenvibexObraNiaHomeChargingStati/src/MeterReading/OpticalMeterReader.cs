using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using System;
using static Zenvibex.ObraNia.HomeChargingStation.Common.BE.ChStatSettings;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading {
    /// <summary>
    /// This class manages the physical readings of an optical meter connected to a charging spot
    /// Configuration of addresses to read and commands to use is done by the "ConfigureReading" method.
    /// </summary>
    public class OpticalMeterReader {
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        private string _socketCode;

        /// <summary>
        /// Some attribute codes commonly used
        /// </summary>
        #region Attributes
        private IModbus _modbus;
        public static ReadingAttribute MeterValueAttribute = new ReadingAttribute { Numbers = new byte[] { 1, 1, 8, 0 } };
        public static ReadingAttribute EnergyActiveAttribute = new ReadingAttribute { Numbers = new byte[] { 1, 1, 4, 0 } };
        public static ReadingAttribute CurrentPowerAttribute = new ReadingAttribute { Numbers = new byte[] { 0, 16, 7, 0 } };
        public static ReadingAttribute CurrentAttribute = new ReadingAttribute { Numbers = new byte[] { 1, 1, 8, 0 } };
        #endregion Attributes

        /// <summary>
        /// Slave number of the reading device
        /// </summary>
        byte _slaveNumber = 0;

        /// <summary>
        /// attribute lists
        /// </summary>
        #region AppMessage
        ReadingAttribute[] _readingAttributes = null;
        byte[] _modbusReadingMessageFull;
        byte[] _modbusReadingMessageShort;
        ushort _totalNumberOfRegisters;
        ushort _numberOfRegistersForShortReading;
        #endregion AppMessage

        /// <summary>
        /// Constructor.
        /// </summary>
        public OpticalMeterReader(ChSpotSettings settings, IModbus modbus) {
            _modbus = modbus;
            try{
                // Stays false until ConfigureReading succeeds. Until then, TryReadingValues
                // returns null.
                IsInWorkingOrder = false;
                _slaveNumber = settings.MeterSlaveNumber;
                _socketCode = settings.SocketCode;
                _log.Info("OpticalMeterReader version :: " + _modbus.GetFormattedVersionOfSlave(_slaveNumber));
            }
            catch{
            }
        }
        public struct ReadingAttribute {
            public byte[] Numbers;
        }

        /// <summary>
        /// Configures the list of attributes which are read, by programming the reading slave
        /// to be able to prepare areas of memory that will be read.
        /// A second attribute count can be set up where one area will be read which is subset of the 
        /// complete reading area (needed in case modbus maximum messages size is too small).
        /// </summary>
        public bool ConfigureReading(ReadingAttribute[] stuffToRead, int shortReadingAttributeCount) {
            // This lock is shared with TryReadingValues, so the request messages are never swapped
            // in the middle of a read.
            lock(_lockTryReadingValue) {

                //this is also matching the format in which replies are received: always use symmetric messages on serial.
                byte[] containedAttributesSet = new byte[stuffToRead.Length * 4];
                for (int i = 0; i < stuffToRead.Length; i++) {
                    for (int j = 0; j < 4; j++) {
                        // Every Numbers array needs at least 4 bytes, or this copy throws.
                        containedAttributesSet[i * 4 + j] = stuffToRead[i].Numbers[j];
                    }
                }
                // Uses two 16-bit registers per float value. Example: 6 attributes give 12
                // registers, and a short count of 4 gives 8.
                _totalNumberOfRegisters = (ushort)(stuffToRead.Length*2);
                // Clamps the short count to the range 0..attribute count.
                if (shortReadingAttributeCount < 0) shortReadingAttributeCount = 0;
                else if (shortReadingAttributeCount > stuffToRead.Length) shortReadingAttributeCount = stuffToRead.Length;
                _numberOfRegistersForShortReading = (ushort)(shortReadingAttributeCount * 2);

                //configure the meter.
                bool configReading = true;
                string failedAttempts = "";
                int lastFailedMessage = 0;
                if (configReading) {
                    _readingAttributes = stuffToRead;

                    _modbusReadingMessageFull = new byte[8];
                    _modbusReadingMessageShort = new byte[8];
                    // Function 0x03 reads holding registers starting at 101. The 8-byte buffer
                    // holds an RTU request: address, function, start (2 bytes), count (2 bytes),
                    // CRC (2 bytes).
                    _modbus.BuildMessage(_slaveNumber, 0x03, 101, _totalNumberOfRegisters, ref _modbusReadingMessageFull);
                    _modbus.BuildMessage(_slaveNumber, 0x03, 101, _numberOfRegistersForShortReading, ref _modbusReadingMessageShort);

                    IsInWorkingOrder = true;
                }
                else {
                    Common.Dal.MonitoringHelper.StoreEvent(Common.BE.EventType.ModuleFault, "", failedAttempts, null);
                    _log.Error("Configuring OpticalMeterReader: " + lastFailedMessage + " failed attempts.");
                    IsInWorkingOrder = false;
                }
                return configReading;
            }
        }

        object _lockTryReadingValue = new object();
        /// <summary>
        /// Try to read the values of the attributes which were configured before.
        /// </summary>
        /// <returns>A list of the values read (corresponding with the attributes configured by the ConfigureReading method)</returns>
        public float?[] TryReadingValues(int maxTries, bool useShortReading) {
            if(!IsInWorkingOrder) return null;
            float?[] retVal = null;

            lock (_lockTryReadingValue) {
                ushort registersToRead = 0;
                byte[] message;
                if(useShortReading){
                    registersToRead = _numberOfRegistersForShortReading;
                    message = _modbusReadingMessageShort;
                }
                else{
                    registersToRead = _totalNumberOfRegisters;
                    message = _modbusReadingMessageFull;
                }
                bool success = false;
                byte[] respPayload = null;
                // Makes up to maxTries attempts, and an exception counts as a failed attempt. With
                // maxTries 0 the result is null.
                for (int i = 0; i < maxTries; i++) {
                    try {
                        success = _modbus.ReadRegisters(message, registersToRead, out respPayload);
                        if (success) {
                            break;  
                        }
                    }
                    catch (Exception ex) {
                        _log.ErrorException("", ex);
                    }
                }
                if (success) {
                    // The result has one entry per float in the payload, so a short reading yields
                    // fewer entries than were configured.
                    retVal = Modbus.BytesToSingles(respPayload);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns the formatted version of the reading slave.
        /// </summary>
        /// <returns></returns>
        public string GetReaderVersion() {
            return _modbus.GetFormattedVersionOfSlave(_slaveNumber);
        }

        public bool IsInWorkingOrder { get; private set; }
    }
}
