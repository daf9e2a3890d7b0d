/*
 * Reads one meter over Modbus. The constructor prebuilds one request message for each reading type
 * (three-phase current, power and meter value) from the socket settings. TryReadingValues sends
 * the matching request up to maxTries times and decodes the reply into floats with BytesToSingles.
 * If building the messages throws, IsInWorkingOrder stays false and every read returns null.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using System;
using System.Text;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading
{
    public class MeterReaderAlgodue
    {
        private byte _slaveNumber = 0;
        private IModbus _modbus;
        /// <summary>
        /// False until all three request messages are built. TryReadingValues refuses to read while
        /// it is false.
        /// </summary>
        public bool IsInWorkingOrder { get; private set; }

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        private string _socketCode;

        private object _lockTryReadingValue = new object();
        private bool _detailedMeterLogging = false;

        private byte[] _modbusReadingMessageCurrent = new byte[8];
        private byte[] _modbusReadingMessagePower = new byte[8];
        private byte[] _modbusReadingMessageMeterValue = new byte[8];


        public MeterReaderAlgodue(ChStatSettings.ChSpotSettings settings, IModbus modbus)
        {
            _modbus = modbus;

            try
            {
                IsInWorkingOrder = false;

                _slaveNumber = settings.MeterSlaveNumber;
                _socketCode = settings.SocketCode;

                _detailedMeterLogging = settings.TurnOnMeterLogging;

                // The register counts here (6 and 2) match the expectedLength used in
                // TryReadingValues. If the reply holds two bytes per 16-bit register, six
                // registers give 12 bytes, which decode to three floats, and two registers give
                // one float.
                _modbus.BuildMessage(_slaveNumber, 4, 4110, 6, ref _modbusReadingMessageCurrent);
                _modbus.BuildMessage(_slaveNumber, 4, 4134, 2, ref _modbusReadingMessagePower);
                _modbus.BuildMessage(_slaveNumber, 4, 4358, 2, ref _modbusReadingMessageMeterValue);

                IsInWorkingOrder = true;

                _log.Info("MeterReaderAlgodue version :: " + "unknown");
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                IsInWorkingOrder = false;
            }
        }

        /// <summary>
        /// Returns null when the reader is not working, the read type is unknown, every try fails,
        /// or the decode rejects the data. The lock allows only one request on this meter at a
        /// time.
        /// </summary>
        public float?[] TryReadingValues(int maxTries, MeterReadTaskType readType)
        {
            if (!IsInWorkingOrder)
                return null;

            float?[] res = null;
            lock (_lockTryReadingValue)
            {
                byte[] message = null;
                // Two registers for the single-value reads; the three-phase current read overrides
                // this with six below.
                ushort expectedLength = 2;

                switch (readType)
                {
                    case MeterReadTaskType.ReadMeterValue:
                        message = _modbusReadingMessageMeterValue;
                        break;
                    case MeterReadTaskType.ReadCurrentThreePhases:
                        message = _modbusReadingMessageCurrent;
                        expectedLength = 6;
                        break;
                    case MeterReadTaskType.ReadCurrentPower:
                        message = _modbusReadingMessagePower;
                        break;
                    default:
                        _log.Error("Cannot read value of type " + readType.ToString());
                        return res;
                }


                bool success = false;
                byte[] rawData = null;
                // An exception is logged and counts as a failed try. With maxTries of zero or
                // less, no request is sent and null is returned.
                for (int t = 0; t < maxTries; t++)
                {
                    try
                    {
                        success = _modbus.ReadRegisters(message, expectedLength, out rawData);
                        if (success)
                        {
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("", ex);
                    }
                }


                if (success)
                {
                    // Parse result bytes in float couples
                    // convert float to be used as nulables 
                    float[] res1 = BytesToSingles(rawData, 0, rawData.Length);
                    if (res1 == null)
                        res = null;
                    else
                    {
                        res = new float?[res1.Length];
                        for (int i = 0; i < res.Length; ++i)
                            res[i] = res1[i];
                    }


                    // When enabled in the settings, logs every decoded value on one line, writing
                    // null or NaN as text.
                    if (_detailedMeterLogging)
                    {
                        StringBuilder stb = new StringBuilder();
                        stb.Append("Meter ");
                        stb.Append(_socketCode);
                        stb.Append(": ");
                        for (int i = 0; i < res.Length; i++)
                        {
                            if (i > 0)
                                stb.Append(", ");
                            if (res[i] == null)
                                stb.Append("null");
                            else if (float.IsNaN(res[i].Value))
                                stb.Append("NaN");
                            else
                                stb.Append(res[i].Value);
                        }

                        _log.Debug(stb.ToString());
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Returns one float for each 4-byte group in the range, or null if the array is null,
        /// count is not positive, or the range runs past the end.
        /// </summary>
        public float[] BytesToSingles(byte[] values, int startIdx, int count)
        {
            if (values != null &&
                count > 0 &&
                startIdx >= 0 &&
                (startIdx + count) <= values.Length)
            {
                float[] res1 = new float[count / 4];
                for (int i = 0; i < count; i += 4)
                {
                    int idx = startIdx + i;

                    // Magic conversion of half words from the original
                    // algodue meter register values to a float
                    byte[] fb = new byte[4];
                    // Reverses each group, so that BitConverter, on a little-endian host, reads
                    // the bytes as a big-endian float. For example, 41 20 00 00 becomes 00 00 20
                    // 41, which decodes to 10.0.
                    fb[3] = values[idx];
                    fb[2] = values[idx + 1];
                    fb[1] = values[idx + 2];
                    fb[0] = values[idx + 3];

                    res1[i / 4] = BitConverter.ToSingle(fb, 0);
                }
                return res1;
            }
            return null;
        }
    }
}
