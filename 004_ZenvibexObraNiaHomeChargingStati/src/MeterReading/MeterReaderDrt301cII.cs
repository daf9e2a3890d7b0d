/*
 * Reads three kinds of values from one energy meter over Modbus: the three phase currents, the
 * present power and the meter reading. The constructor prebuilds one function 04 request frame per
 * kind. Each read then picks a frame, sends it with retries and converts the returned register
 * bytes into floats. If building the frames throws, IsInWorkingOrder stays false and every later
 * read returns null. Reads on one instance are serialized by a lock.
 */
using System;
using System.Linq;
using System.Text;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading
{
    public class MeterReaderDrt301cII
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        private string _socketCode;

        private object _lockTryReadingValue = new object();

        private byte _slaveNumber = 0x00;

        private IModbus _modbus;

        private bool _detailedMeterLogging = false;

        /// <summary>
        /// False until all three request frames are built in the constructor.
        /// </summary>
        public bool IsInWorkingOrder { get; private set; }



        /// <summary>
        /// Filled by BuildMessage in the constructor and reused unchanged for every read.
        /// </summary>
        private byte[] 
            _modbusReadingMessageCurrent = new byte[8],
            _modbusReadingMessagePower = new byte[8],
            _modbusReadingMessageMeterValue = new byte[8];

        public MeterReaderDrt301cII(ChStatSettings.ChSpotSettings settings, IModbus modbus)
        {
            _modbus = modbus;
            try 
            {
                IsInWorkingOrder = false;
       
                _slaveNumber = settings.MeterSlaveNumber;
                _socketCode = settings.SocketCode;
                _detailedMeterLogging = settings.TurnOnMeterLogging;

                // Each float spans two registers: 6 registers from 80 hold three floats, and 2
                // registers each from 150 and 1560 hold one float.
                _modbus.BuildMessage(_slaveNumber, (byte)ModbusFunction.m04, 80, 6, ref _modbusReadingMessageCurrent);
                _modbus.BuildMessage(_slaveNumber, (byte)ModbusFunction.m04, 150, 2, ref _modbusReadingMessagePower);
                _modbus.BuildMessage(_slaveNumber, (byte)ModbusFunction.m04, 1560, 2, ref _modbusReadingMessageMeterValue);
                

                IsInWorkingOrder = true;
                _log.Info("MeterReaderDrt301cII version :: unknown");
            }
            catch (Exception e)
            {
                _log.ErrorException("", e); 
                IsInWorkingOrder = false;
            }
            finally { }
        }
        
        /// <summary>
        /// Returns null when the reader isn't in working order, when the read type isn't one of the
        /// three handled, when maxTries is 0 or less, or when every try fails. Otherwise it returns
        /// one entry per float read, e.g. three for ReadCurrentThreePhases.
        /// </summary>
        public Single?[] TryReadingValues(int maxTries, MeterReadTaskType readType)
        {
            if (IsInWorkingOrder == false) return null;
            Single?[] values = null;
            lock (_lockTryReadingValue)
            {
                byte[] messageToSend = null;
                // This count is twice the number of expected values, because each float takes two
                // 16-bit registers.
                ushort numberReadingRegisters = 2; //2 for power and meter reading, 6 for Current
                switch (readType)
                {
                    case MeterReadTaskType.ReadMeterValue:
                        messageToSend = _modbusReadingMessageMeterValue;
                        break;
                    case MeterReadTaskType.ReadCurrentThreePhases:
                        messageToSend = _modbusReadingMessageCurrent;
                        numberReadingRegisters = 6;
                        break;
                    case MeterReadTaskType.ReadCurrentPower:
                        messageToSend = _modbusReadingMessagePower;
                        break;
                    default:
                        _log.Error("Cannot read value of type " + readType);
                        return values;
                }
            
                bool success = false;
                byte[] results = null;
                // An exception in one try is logged and counts as a failed try; the loop stops at
                // the first success.
                for (int i = 0; i < maxTries; i++)
                {
                    try
                    {
                        success = _modbus.ReadRegisters(messageToSend, numberReadingRegisters, out results);
                        if (success) 
                        {
                            break;
                        }
                    }
                    catch (Exception e) { _log.ErrorException("", e); }
                }

                if (success)
                {
                    values = BytesToSingles(results);
                    // Logs the socket code followed by each value as "null", "NaN" or the number,
                    // separated by commas.
                    if (_detailedMeterLogging)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.Append("Meter ");
                        sb.Append(_socketCode);
                        sb.Append(": ");
                        for (int i = 0; i < values.Length; i++)
                        {
                            if (i > 0) sb.Append(", ");
                            if (!values[i].HasValue) sb.Append("null");
                            else if (float.IsNaN(values[i].Value)) sb.Append("NaN");
                            else sb.Append(values[i].Value);
                        }
                        _log.Debug(sb.ToString());
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// Each group of four bytes becomes one float; trailing 1 to 3 bytes are dropped, and null
        /// or empty input gives null. Within a group the byte order is reversed, so the first
        /// received byte goes to index 3. Modbus register data arrives most significant byte first,
        /// while BitConverter.ToSingle reads in host order, which is little-endian on typical
        /// hosts.
        /// </summary>
        private static Single?[] BytesToSingles(byte[] values)
        {
            if (values != null && values.Length > 0)
            {
                float?[] res = new float?[values.Length / 4];
                for (int i = 0; i < values.Length / 4; i++)
                {
                    byte[] floatBuffer = new byte[4];

                    floatBuffer[3] = values[i * 4];
                    floatBuffer[2] = values[(i * 4) + 1];
                    floatBuffer[1] = values[(i * 4) + 2];
                    floatBuffer[0] = values[(i * 4) + 3];

                    res[i] = BitConverter.ToSingle(floatBuffer, 0);
                }

                return res;
            }
            return null;
        }

    }
}
