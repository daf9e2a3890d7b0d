/*
 * Reads single float values from a meter over Modbus. The constructor builds one
 * read-input-registers request each for voltage, current and meter value up front, so each read
 * only resends cached bytes. If building fails, IsInWorkingOrder stays false and every read
 * returns null. TryReadingValues picks the request for the requested kind and retries until one
 * transaction succeeds. It then converts the reply through BytesToSingles, four bytes per value,
 * and can log each value.
 */
using System;
using System.Linq;
using System.Text;

using System.Diagnostics;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using static Zenvibex.ObraNia.HomeChargingStation.Common.BE.ChStatSettings;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading
{
    public class MeterReaderDrs202m
    {
        #region Zenvibex logging
        //usage _log.Debug(...), log.Info, log.Warn...
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        #endregion Zenvibex logging

        #region Members

        private string _socketCode;
        /// <summary>
        /// False until all three requests are built; TryReadingValues refuses to run while it is
        /// false.
        /// </summary>
        private bool isInWorkingOrder;
        public bool IsInWorkingOrder
        {
            get { return isInWorkingOrder; }
            private set { isInWorkingOrder = value; }
        }

        private IModbus _modbus = null;
        /// <summary>
        /// Slave address written into every prebuilt request.
        /// </summary>
        private byte _slaveNumber = 0;

        /// <summary>
        /// Serializes TryReadingValues on this instance, so a request and its reply are not
        /// interleaved with another call from this reader.
        /// </summary>
        private object _lockTryReadingValue = new object();

        /// <summary>
        /// Set from TurnOnMeterLogging; when true, each successful read is logged with its values.
        /// </summary>
        private bool _detailedMeterLogging = false;

        #region Modbus message caching
        /// <summary>
        /// Each buffer holds one prebuilt eight-byte request; TryReadingValues only reads them, so
        /// they are reused across calls.
        /// </summary>
        byte[] _modbusReadingMessageVoltage = new byte[8];
        byte[] _modbusReadingMessageCurrent = new byte[8];
        byte[] _modbusReadingMessageMeterValue = new byte[8];
        #endregion Modbus message caching


        #endregion Members

        #region ctor

        public MeterReaderDrs202m(ChSpotSettings settings, IModbus modbus)
        {
            this._modbus = modbus;
            try
            {
                IsInWorkingOrder = false;

                _slaveNumber = settings.MeterSlaveNumber;
                _socketCode = settings.SocketCode;
                _detailedMeterLogging = settings.TurnOnMeterLogging;

                // build requests in advance, coss this is done very frequently:
                // For example, the code below will issue a read command (read input registers)
                // in which the data are stored in 2 reg's starting from reg # 16.
                _modbus.BuildMessage(_slaveNumber,
                    4, 16, 2, ref _modbusReadingMessageVoltage);
                // Current uses registers 82-83 and meter value uses 352-353; each pair of
                // registers holds one float.
                _modbus.BuildMessage(_slaveNumber,
                    4, 82, 2, ref _modbusReadingMessageCurrent);
                _modbus.BuildMessage(_slaveNumber,
                    4, 352, 2, ref _modbusReadingMessageMeterValue);

                // Reached only if all three builds succeed; an exception skips it and leaves the
                // flag false.
                IsInWorkingOrder = true;
                _log.Info("MeterReaderDrs202m version :: unknown");
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                IsInWorkingOrder = false;
            }
        }

        #endregion ctor


        /// <summary>
        /// Returns null when the reader is not in working order, when the kind is not voltage,
        /// single-phase current or meter value, when maxTries is 0 or less, or when every try
        /// fails. Otherwise it returns one value per four reply bytes.
        /// </summary>
        public float?[] TryReadingValues(int maxTries,MeterReadTaskType readType)
        {
            if (!IsInWorkingOrder)
                return null;

            float?[] values = null;

            lock(_lockTryReadingValue)
            {
                byte[] message;
	            // Two 16-bit registers give the four bytes of one float.
	            ushort nrOfRegisters = 2;
                switch (readType)
                {
                    case MeterReadTaskType.ReadMeterValue:
                        message = _modbusReadingMessageMeterValue;
                        break;
                    case MeterReadTaskType.ReadCurrentOnePhase:
                        message = _modbusReadingMessageCurrent;
                        break;
                    case MeterReadTaskType.ReadVoltage:
                        message = _modbusReadingMessageVoltage;
                        break;
                    default:
                        _log.Error("Cannot read value of type " + readType.ToString());
                        return values;
                }

	            bool read = false;
		        byte[] bytes = null;
                // Stops at the first successful transaction. An exception is logged and counts as
                // a failed try, so with maxTries 3 at most three requests are sent.
                for (int i = 0; i < maxTries; i++)
                {
                    try
                    {
                        read = _modbus.ReadRegisters(message, nrOfRegisters, out bytes);
                        if (read)
                            break;
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("", ex);
                    }
                }

                //
                // parse returned values
                //
                if (read) // at least one of the signals is returned OK
                {
                    values = BytesToSingles(bytes);

                    if (_detailedMeterLogging)
                    {
                        StringBuilder txt = new StringBuilder();
                        txt.Append("Meter ").Append(_socketCode);
                        txt.Append(" ").Append(readType.ToString()).Append(": ");
                        // Each value is written as null, NaN or its number, separated by commas
                        // after the meter's socket code and the read kind.
                        for (int i = 0; i < values.Length; i++)
                        {
                            if (i > 0)
                                txt.Append(", ");
                            if (values[i] == null)
                                txt.Append("null");
                            else if(System.Single.IsNaN(values[i].Value))
                                txt.Append("NaN");
                            else
                                txt.Append(values[i].Value);
                        }

                        _log.Debug(txt.ToString());
                    }
                }
            }
            
            return values;
        }

        #region Util
        /// <summary>
        /// Reverses each four-byte group so the high-byte-first order of the reply becomes the
        /// order BitConverter reads on a little-endian host. For example, 41 20 00 00 is reversed
        /// to 00 00 20 41 and yields 10.0. Bytes beyond a multiple of four are dropped, so six
        /// bytes give one value; null or empty input gives null.
        /// </summary>
        private static float?[] BytesToSingles(byte[] values)
        {
            
        if (values != null && values.Length > 0)
        {
            float?[] singles = new float?[values.Length / 4];
            for (int i = 0; i < values.Length / 4; i++)
            {
                byte[] bytes = new byte[4] {
                                            values[i*4 + 3],values[i*4 + 2],
                                                       values[i*4 + 1],values[i*4 + 0]};
                                            singles[i] = BitConverter.ToSingle(bytes, 0);
            }
            
            return singles;
        }

        return null;
        }
        #endregion Util
    }
}
