/*
 * Drives a Modbus RTU master over one serial port. It builds request frames with a CRC-16, sends
 * them and reads fixed-length replies from slave devices. Read Holding Registers (function 3) and
 * Preset Single Register (function 6) each run as one transaction under a shared lock. In that
 * transaction Write throttles and clears the port buffers, GetResponse reads the exact expected
 * frame length, and the caller checks slave address, exception bit and CRC before accepting data.
 * A stopwatch restarted after every reply enforces a minimum gap before the next request,
 * per-slave counters feed LogStatistics, and BeginStopping makes every I/O path return early.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Logging;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Logging;
using Zenvibex.ObraNia.ChargingStation.Common.IO;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// Instances come only from Create, since the constructor is private and Create refuses to make
    /// a second one.
    /// </summary>
    public class Modbus : IDisposable, IModbus
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Upper bound in milliseconds for a whole reply, checked by GetResponse after each byte it
        /// reads, separate from the per-byte read timeout.
        /// </summary>
        private const int MessageTimeoutMs = 500;
        /// <summary>
        /// Handed to the port settings as the read timeout when the constructor opens the port.
        /// </summary>
        private const int ReadTimeoutMs = 400;
        private const int WriteTimeoutMs = 300;
        /// <summary>
        /// Minimum gap in milliseconds between the end of one reply and the next request, enforced
        /// in Write from _callDelayWatch.
        /// </summary>
        private const int MinCallDelay = 200;
        /// <summary>
        /// PresetSingleRegister sends its command at most this many times.
        /// </summary>
        private const int MaxWriteTries = 2;
        /// <summary>
        /// With a value of 1 the retry loop in ReadRegisters runs once, so a timeout or CRC error
        /// ends the read with false.
        /// </summary>
        private const int MaxReadTries = 1;
        /// <summary>
        /// Guards creation of the single instance so two threads calling Create at once cannot both
        /// construct one.
        /// </summary>
        private static object _lockInstance = new object();

        /// <summary>
        /// Returns the new instance; a second call throws ApplicationException instead of returning
        /// the existing one, so the first caller must keep the reference.
        /// </summary>
        internal static Modbus Create()
        {
            lock (_lockInstance)
            {
                if (_instance == null)
                    _instance = new Modbus();
                else
                    throw new ApplicationException("Modbus instance already exists");
            }
            return _instance;
        }
        /// <summary>
        /// Opens the port from the current ChStatSettings with RTS handshake, trying twice; the
        /// instance is still built if both tries fail, and later transactions then report the port
        /// as not open.
        /// </summary>
        private Modbus()
        {
            bool success = false;
            ChStatSettings chStatSettings = ChStatSettings.Current;
            // At most two tries; the loop breaks on the first success.
            for (int i = 0; i < 2; i++)
            {
                _log.Info("Port: {0} Baudrate: {1} Databits: {2} Parity: {3} StopBits: {4}",
                    chStatSettings.ModbusPort,
                    chStatSettings.ModbusBaudrate,
                    chStatSettings.ModbusDatabits,
                    chStatSettings.ModbusParity,
                    chStatSettings.ModbusStopBits);
                // Open returns false if the port is already open, if stopping has begun or if
                // opening throws.
                success = this.Open(chStatSettings.ModbusPort,
                    chStatSettings.ModbusBaudrate,
                    chStatSettings.ModbusDatabits,
                    chStatSettings.ModbusParity,
                    chStatSettings.ModbusStopBits,
                    Handshake.RequestToSend,
                    ReadTimeoutMs,
                    WriteTimeoutMs);
                if (success)
                {
                    // Clears anything left in the driver buffers so the first request does not
                    // read stale bytes as its reply.
                    Port.DiscardOutBuffer();
                    Port.DiscardInBuffer();
                    break;
                }
                _log.Error("Could not open port " + chStatSettings.ModbusPort + " for Modbus using " + Port.ClassInUse);

            }
            if (!success)
            {
                // When both tries failed, a system message event is stored as well.
                MonitoringHelper.StoreEvent(Common.BE.EventType.SysMsg,
                                               string.Empty,
                                               "Could not open port " +
                                               ChStatSettings.Current.ModbusPort
                                               + " for Modbus using " + Port.ClassInUse);
            }

            // init statistics
            _readStats = new Stats[11];
            // Eleven entries indexed directly by slave address, so per-slave statistics cover
            // addresses 0 to 10; each entry must exist before ReadRegisters or
            // PresetSingleRegister increments it.
            for (int i = 0; i < _readStats.Length; i++)
            {
                _readStats[i] = new Stats();
            }
            // Write statistics use the same indexing by slave address, and LogStatistics walks
            // both arrays with one index.
            _writeStats = new Stats[11];
            for (int i = 0; i < _writeStats.Length; i++)
            {
                _writeStats[i] = new Stats();
            }
        }

        /// <summary>
        /// Set once by Create and not cleared anywhere in this class, so Create succeeds only once
        /// per process.
        /// </summary>
        static Modbus _instance = null;

        /// <summary>
        /// Shared by every transaction; ReadRegisters, SendArbitraryBytes and PresetSingleRegister
        /// use it under _lockReadWrite, while ReadArbitraryBytes reads it without the lock.
        /// </summary>
        public PortWrapper Port = new PortWrapper();

        /// <summary>
        /// Open Port
        /// </summary>
        /// <param name="portName">The port to use (eg. COM1)</param>
        /// <param name="baudRate">BaudRate</param>
        /// <param name="databits">DataBits</param>
        /// <param name="parity">Parity</param>
        /// <param name="stopBits">StopBits</param>
        /// <param name="handshake">Handshake</param>
        /// <param name="readTimeout">Timeout Value</param>
        /// <param name="writeTimeout">Timeout Value</param>
        /// <returns>True if port opened successfully</returns>
        public bool Open(
                string portName,
                int baudRate,
                int databits,
                Parity parity,
                StopBits stopBits,
                Handshake handshake,
                int readTimeout,
                int writeTimeout
                )
        {
            // Once BeginStopping has run, the port is not opened again.
            if (_beginStopping)
                return false;

            if (!Port.IsOpen)
            {
                // Settings are applied only while the port is closed.
                Port.SetSettings(portName, baudRate, databits, parity, stopBits, handshake, readTimeout, writeTimeout);
                try
                {
                    Port.Open();
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Error opening " + portName, ex);
                    return false;
                }
                _log.Info("Modbus: " + portName + " opened successfully");
                return true;
            }
            else
            {
                // An already open port is refused rather than given the new settings.
                _log.Error(portName + " already opened");
                return false;
            }
        }

        /// <summary>
        /// Close Port
        /// </summary>
        public bool Close()
        {
            // Returns true only when an open port closed without throwing; a port that was not
            // open gives false.
            if (Port.IsOpen)
            {
                try
                {
                    Port.Close();
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Error closing " + Port.PortName + ": ", ex);
                    return false;
                }
                _log.Debug(Port.PortName + " closed successfully");
                return true;
            }
            else
            {
                _log.Debug("Closing " + Port.PortName + "... Port is not open");
                return false;
            }
        }

        /// <summary>
        /// Compute a signed CRC word dor an array of bytes.
        /// </summary>
        private void ComputeCRC(byte[] message, ref byte[] CRC)
        {
            // Modbus RTU CRC-16: start at 0xFFFF, XOR in each byte, then shift right eight times,
            // XORing with the reflected polynomial 0xA001 whenever the bit shifted out was 1.
            ushort crc = 0xFFFF;
            byte crcHi = 0xFF;
            byte crcLo = 0xFF;
            int i;
            char flag;

            // The last two bytes are skipped because they are the CRC slot itself, so the same
            // routine serves both for building requests and for checking replies.
            for (i = 0; i < message.Length - 2; i++)
            {
                crc ^= message[i];
                for (int j = 0; j < 8; j++)
                {
                    flag = (char)(crc & 1);
                    crc = (ushort)((crc >> 1) & 0x7FFF);
                    if (flag == 1)
                        crc ^= 0xA001;
                }
            }


            // Modbus sends the CRC low byte first, so CRC[0] holds the low byte and CRC[1] the
            // high byte.
            CRC[1] = crcHi = (byte)((crc >> 8) & 0xFF);
            CRC[0] = crcLo = (byte)(crc & 0xFF);
        }

        /// <summary>
        /// Build a message for sending data to a port.
        /// </summary>
        /// <param name="address">Address of destination Modbus Slave</param>
        /// <param name="type">Modbus function code</param>
        /// <param name="start">First register on the Slave</param>
        /// <param name="registers">Number of registers, or the value to write</param>
        /// <param name="message">Direct reference to the message buffer to fill</param>
        public void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
        {
            // Fills a six-byte header (address, function, then start and count each big-endian)
            // and writes the CRC into the last two bytes; callers here pass eight-byte arrays.
            // Example: GetRawVersionOfSlave passes address, 0x03, 0x000A, 0x0002, giving address,
            // 03, 00, 0A, 00, 02, CRC low, CRC high.
            byte[] CRC = new byte[2];

            message[0] = address;
            message[1] = type;
            message[2] = (byte)(start >> 8);
            message[3] = (byte)start;
            message[4] = (byte)(registers >> 8);
            message[5] = (byte)registers;

            ComputeCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];
        }

        /// <summary>
        /// Returns an empty string once stopping has begun, and "unknown" when the raw read fails.
        /// </summary>
        public string GetFormattedVersionOfSlave(byte slaveAddress)
        {
            if (_beginStopping)
                return "";
            VersionInfo _version;

            bool success = GetRawVersionOfSlave(slaveAddress, out _version);
            return success ? String.Format("Software: {0}.{1}  Hardware: {2}.{3}", _version.SoftwareMajor, _version.SoftwareMinor, _version.HardwareMajor, _version.HardwareMinor) : "unknown";
        }

        public bool GetRawVersionOfSlave(byte slaveAddress, out VersionInfo versionInfo)
        {
            // versionInfo is assigned first so the out parameter has a value on every return path.
            versionInfo = new VersionInfo();
            if (_beginStopping)
                return false;
            byte[] command = new byte[8];
            // Reads two holding registers starting at 0x0A, four data bytes in all.
            BuildMessage(slaveAddress, 0x03, 0x0A, 0x02, ref command);
            byte[] response = new byte[4];
            bool success = false;
            try
            {
                // Up to three calls, each of which makes MaxReadTries attempts of its own; the
                // first success stops the loop.
                for (int i = 0; i < 3; i++)
                {
                    success = ReadRegisters(command, 0x02, out response);
                    if (success)
                    {
                        // The four reply bytes map in order to software major, software minor,
                        // hardware major and hardware minor.
                        versionInfo.SoftwareMajor = response[0];
                        versionInfo.SoftwareMinor = response[1];
                        versionInfo.HardwareMajor = response[2];
                        versionInfo.HardwareMinor = response[3];
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            return success;
        }

        /// <summary>
        /// Check CRC for response data.
        /// </summary>
        private bool CheckCRC(byte[] response)
        {
            // Recomputes the CRC over all but the last two bytes; both the low and the high byte
            // must match the received trailer.
            byte[] CRC = new byte[2];
            ComputeCRC(response, ref CRC);
            if (CRC[0] == response[response.Length - 2])
                if (CRC[1] == response[response.Length - 1])
                    return true;
                else
                    return false;
            else
                return false;
        }

        /// <summary>
        /// Read Data from serial port
        /// </summary>
        private bool GetResponse(byte slave, ref byte[] response, ref int readBytes)
        {
            if (_beginStopping)
                return false;

            // Reset so the caller's count reflects this read only.
            readBytes = 0;
            // Times the whole frame; the check after each byte fails the read once the total
            // passes MessageTimeoutMs, even if every single byte arrived within the per-byte
            // timeout.
            _messageWatch.Reset();
            _messageWatch.Start();
            try
            {
                // Reads exactly response.Length bytes, so the caller decides the frame size; the
                // loop does not stop early on a shorter reply.
                for (int i = 0; i < response.Length; i++)
                {
                    if (_beginStopping)
                        return false;
                    response[i] = (byte)Port.ReadByte();
                    readBytes = i + 1;
                    if (_messageWatch.ElapsedMilliseconds > MessageTimeoutMs)
                    {
                        _log.Error("TimeoutException on message read: GetResponse failed for slave " + slave + ": read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + "ms");
                        return false;
                    }
                }
                if (_messageWatch.ElapsedMilliseconds > MessageTimeoutMs + 300)
                    _log.Warn("LONG READ TIME! GetResponse for slave " + slave + ": read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + " ms");
                else if (_makeVerboseLogs)
                    _log.Info("GetResponse for slave " + slave + ": read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + " ms");
                return true;
            }
            catch (TimeoutException)
            {
                // Byte timeouts from slave 3 are logged at Info level, those from other slaves at
                // Error.
                if (slave == 3)//obrania slave
                    _log.Info("TimeoutException on byte read: GetResponse failed for slave " + slave + ": read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + "ms");
                else
                    _log.Error("TimeoutException on byte read: GetResponse failed for slave " + slave + ": read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + "ms");
                return false;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                return false;
            }
            finally
            {
                // Runs on every exit, success or failure, so the next Write measures its
                // MinCallDelay gap from the end of this read attempt.
                _callDelayWatch.Reset();
                _callDelayWatch.Start();
            }
        }

        /// <summary>
        /// Sends message to serial port
        /// </summary>
        private void Write(byte[] message, int start, int length)
        {
            // Returns before sleeping or touching the port if stopping has begun.
            if (_beginStopping)
                return;

            // Example: if 150 ms have passed since the last reply, the thread sleeps 50 ms; before
            // the first response the watch is not running and no wait happens.
            if (_callDelayWatch.IsRunning && _callDelayWatch.ElapsedMilliseconds < MinCallDelay)
            {

                int delay = MinCallDelay - (int)_callDelayWatch.ElapsedMilliseconds;
                if (delay > 0)
                {
                    System.Threading.Thread.Sleep(delay);
                }
            }

            // Dropping unread input here keeps a late reply to an earlier request from being read
            // as the answer to this one.
            Port.DiscardOutBuffer();
            Port.DiscardInBuffer();

            // Checked again because the sleep above may have lasted until stopping began.
            if (_beginStopping)
                return;

            Port.Write(message, start, length);
        }

        #region ReadRegisters
        /// <summary>
        /// Read contents of Holding Register on Slave device.
        /// </summary>
        public bool ReadRegisters(byte[] message, ushort nrOfRegisters, out byte[] values)
        {
            if (_beginStopping)
            {
                // values is sized even on this early return so callers get an array of 2 ×
                // nrOfRegisters bytes.
                values = new byte[nrOfRegisters * 2];
                return false;
            }
            // One transaction at a time: the lock spans write, read and validation so another
            // thread's request cannot interleave on the same port.
            lock (_lockReadWrite)
            {
                try
                {
                    // Marks the transaction as running; the finally block clears it.
                    _isReadWriteLocked = true; ;
                    // When verbose logging is off, a 10 ms pause takes the place of each log line
                    // here and below.
                    if (_makeVerboseLogs)
                        _log.Info("Started Modbus.ReadRegisters --------------------");
                    else
                        Thread.Sleep(10);
                    // The first request byte is the slave address and indexes the per-slave
                    // statistics.
                    byte slave = message[0];
                    values = new byte[nrOfRegisters * 2];
                    if (Port.IsOpen)
                    {
                        for (int i = 0; i < MaxReadTries; i++)
                        {
                            if (_beginStopping)
                                return false;
                            // Expected reply length for function 3: address, function, byte count,
                            // two bytes per register and two CRC bytes, so two registers give 9
                            // bytes.
                            byte[] buffer = new byte[5 + 2 * nrOfRegisters];
                            if (_makeVerboseLogs)
                                _log.Info("Modbus.ReadRegisters try {0} sent {1}, expected length of response: {2}", i, BitConverter.ToString(message), buffer.Length);
                            else
                                Thread.Sleep(10);
                            int readBytes = 0;

                            try
                            {
                                _totalReadRegistersAttempts++;
                                _readStats[slave].Attempts++;
                                Write(message, 0, message.Length);
                                // A false result counts as a timeout whatever caused it, including
                                // an early stop or the whole-message limit.
                                if (!GetResponse(message[0], ref buffer, ref readBytes))
                                {
                                    _readRegistersTimeouts++;
                                    _readStats[slave].Timeouts++;
                                    if (_enableLogging)
                                    {
                                        if (message[0] == 3)//obrania slave
                                            _log.Info("Timeout error! Modbus.ReadRegisters on slave {0} read {1} bytes. Command: {2} Buffer: {3}",
                                                message[0], readBytes, BitConverter.ToString(message), BitConverter.ToString(buffer));
                                        else
                                            _log.Error("Timeout error! Modbus.ReadRegisters on slave {0} read {1} bytes. Command: {2} Buffer: {3}",
                                                message[0], readBytes, BitConverter.ToString(message), BitConverter.ToString(buffer));

                                    }
                                    continue; // goto next try in for loop
                                }
                            }
                            catch (Exception)
                            {
                                // Exceptions thrown by Write or GetResponse are counted as
                                // timeouts too.
                                _readRegistersTimeouts++;
                                _readStats[slave].Timeouts++;
                                if (_enableLogging)
                                    _log.Error("Timeout exception! Modbus.ReadRegisters on slave {0} read {1} bytes. Command: {2} Buffer: {3}",
                                        message[0], readBytes, BitConverter.ToString(message), BitConverter.ToString(buffer));
                                continue; // goto next try in for loop
                            }

                            // A reply from another address fails the read at once without using
                            // any remaining tries.
                            if (buffer[0] != message[0])
                            {
                                if (_enableLogging)
                                    Utils.Error(_log, "Response came from the wrong slave! Request: {0} Response: {1}", BitConverter.ToString(message), BitConverter.ToString(buffer));
                                return false;
                                //represents an exception response
                            }
                            else if (buffer[1] > 127)
                            {
                                // A function code with its high bit set marks a Modbus exception
                                // reply; it fails the read without retry.
                                if (_enableLogging)
                                    _log.Error("Device returned exception message: {0} Request was: {1}", BitConverter.ToString(buffer), BitConverter.ToString(message));
                                return false;
                            }
                            else
                            {
                                // Only a frame with a valid CRC is copied out; a CRC error is
                                // counted and falls through to the next try.
                                if (CheckCRC(buffer))
                                {
                                    // Data starts at offset 3, after address, function and byte
                                    // count.
                                    for (int j = 0; j < nrOfRegisters * 2; j++)
                                        values[j] = buffer[j + 3];
                                    if (_makeVerboseLogs)
                                        _log.Info("Successful read: " + BitConverter.ToString(buffer));
                                    else
                                        Thread.Sleep(10);
                                    return true;
                                }
                                else
                                {
                                    _readRegistersCrcErrors++;
                                    _readStats[slave].CrcErrors++;
                                    if (_enableLogging)
                                        _log.Error("CRC error! Modbus.ReadRegisters on slave {0} read {1} bytes. Command: {2} Buffer: {3}",
                                            message[0], readBytes, BitConverter.ToString(message), BitConverter.ToString(buffer));
                                }
                            }
                        }
                    }
                    else
                    {
                        if (_enableLogging)
                            _log.Error("Modbus: Serial port not open");
                        return false;
                    }
                }
                finally
                {
                    if (_makeVerboseLogs)
                        _log.Info("Ended Modbus.ReadRegisters --------------------");
                    else
                        Thread.Sleep(10);
                    _isReadWriteLocked = false;
                }

                // Reached when every try failed by timeout or CRC error.
                return false;
            }
        }

        //thread-safe
        public static short[] BytesToShorts(byte[] values)
        {
            // Decodes big-endian 16-bit values two bytes at a time, as Modbus registers arrive; an
            // odd trailing byte is ignored, and null or empty input gives null. Example: 0xFF,
            // 0xFE gives 0xFF shifted to 0xFF00, which as a short is -256, plus 254, giving -2.
            if (values != null && values.Length > 0)
            {
                short[] shorts = new short[values.Length / 2];
                for (int i = 0; i < values.Length / 2; i++)
                {
                    shorts[i] = values[2 * i];
                    shorts[i] <<= 8;
                    shorts[i] += values[2 * i + 1];
                }
                return shorts;
            }
            return null;
        }
        //thread-safe
        public static short[] BytesToShorts(byte[] values, int startIdx, int rawLength)
        {
            // Decodes rawLength bytes from startIdx the same way; null comes back when rawLength
            // is not positive, startIdx is negative or the range runs past the end. Example:
            // startIdx 2, rawLength 4 decodes bytes 2-3 and 4-5 into two shorts.
            if (values != null && rawLength > 0 && startIdx >= 0 && (startIdx + rawLength) <= values.Length)
            {
                short[] shorts = new short[rawLength / 2];
                for (int i = 0; i < rawLength; i += 2)
                {
                    int iStart = startIdx + i;
                    int iShort = i / 2;
                    shorts[iShort] = values[iStart];
                    shorts[iShort] <<= 8;
                    shorts[iShort] += values[iStart + 1];
                }
                return shorts;
            }
            return null;
        }
        //thread-safe
        public static float?[] BytesToSingles(byte[] values)
        {
            // Splits the input into four-byte groups and converts each with BitConverter.ToSingle
            // in the byte order given, which follows the machine's endianness; bytes past the last
            // full group are ignored.
            if (values != null && values.Length > 0)
            {
                float?[] floats = new float?[values.Length / 4];
                StringBuilder sb = new StringBuilder(30);
                for (int i = 0; i < values.Length / 4; i++)
                {
                    byte[] bytes = new byte[4];
                    bytes[0] = values[i * 4 + 0];
                    bytes[1] = values[i * 4 + 1];
                    bytes[2] = values[i * 4 + 2];
                    bytes[3] = values[i * 4 + 3];
                    float flo = BitConverter.ToSingle(bytes, 0);
                    // NaN is returned as null; every other value passes through.
                    if (float.IsNaN(flo))
                    {
                        floats[i] = null;
                        sb.Append("NaN, ");
                    }
                    else
                    {
                        floats[i] = flo;
                        sb.Append(flo);
                        sb.Append(", ");
                    }
                }
                return floats;
            }
            return null;
        }
        #endregion

        #region background polling
        public bool ReadRegistersSlower(byte slaveAddress, ushort startingRegister, ushort nrOfRegisters, out byte[] values)
        {
            byte[] command = new byte[8];
            byte[] response = new byte[5 + 2 * nrOfRegisters];

            // Builds a function 3 request and hands it to ReadRegisters, which makes all tries and
            // sizes values to 2 × nrOfRegisters bytes.
            BuildMessage(slaveAddress, 0x03, startingRegister, nrOfRegisters, ref command);
            bool success = ReadRegisters(command, nrOfRegisters, out values);
            return success;
        }
        #endregion

        public void LogStatistics()
        {
            // Failures are the sum of timeouts and CRC errors; wrong-slave and exception replies
            // are counted in neither.
            _log.Info("Modbus.ReadRegisters statistics: {0}/{1} failed reads, {2} due to timeout, {3} due to CRC error.", _readRegistersCrcErrors + _readRegistersTimeouts, _totalReadRegistersAttempts, _readRegistersTimeouts, _readRegistersCrcErrors);
            _log.Info("Modbus.PresetSingleRegister statistics: {0}/{1} failed reads, {2} due to timeout, {3} due to CRC error.", _presetRegisterCrcErrors + _presetRegisterTimeouts, _totalPresetRegisterAttempts, _presetRegisterTimeouts, _presetRegisterCrcErrors);
            _log.Info("\tSlave\tRTotal\tRErrors\tRTimeout\tRCRC Errors\tWTotal\tWErrors\tWTimeout\tWCRC Errors");
            for (int i = 0; i < _readStats.Length; i++)
            {
                // Slaves with no read or write attempts are left out of the table.
                if (_readStats[i].Attempts + _writeStats[i].Attempts > 0)
                    _log.Info("\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}", i, _readStats[i].Attempts, _readStats[i].CrcErrors + _readStats[i].Timeouts, _readStats[i].Timeouts, _readStats[i].CrcErrors, _writeStats[i].Attempts, _writeStats[i].CrcErrors + _writeStats[i].Timeouts, _writeStats[i].Timeouts, _writeStats[i].CrcErrors);
            }
        }

        /// <summary>
        /// Per-slave counters; Timeouts also counts any failed GetResponse and any exception during
        /// a try.
        /// </summary>
        class Stats
        {
            public int Attempts = 0;
            public int Timeouts = 0;
            public int CrcErrors = 0;
        }

        /// <summary>
        /// Restarted when each GetResponse finishes and read by Write to keep MinCallDelay between
        /// transactions; in ReadRegisters and PresetSingleRegister both uses happen under
        /// _lockReadWrite.
        /// </summary>
        Stopwatch _callDelayWatch = new Stopwatch();
        /// <summary>
        /// Serialises ReadRegisters, SendArbitraryBytes and PresetSingleRegister.
        /// </summary>
        object _lockReadWrite = new object();
        bool _isReadWriteLocked = false;


        Stats[] _readStats;
        Stats[] _writeStats;
        /// <summary>
        /// Totals across all slaves, reported by LogStatistics alongside the per-slave arrays.
        /// </summary>
        private int _totalReadRegistersAttempts = 0;
        private int _readRegistersTimeouts = 0;
        private int _readRegistersCrcErrors = 0;
        private int _presetRegisterTimeouts = 0;
        private int _presetRegisterCrcErrors = 0;
        private int _totalPresetRegisterAttempts = 0;

        /// <summary>
        /// Writes the raw bytes under the transaction lock, with the same throttling and buffer
        /// clearing as other writes, and reads no reply; a write exception is logged, not thrown.
        /// Every path returns false.
        /// </summary>
        public bool SendArbitraryBytes(byte[] message)
        {
            lock (_lockReadWrite)
            {
                try
                {
                    _isReadWriteLocked = true; ;
                    if (_makeVerboseLogs)
                        Utils.Info(_log, "Started Modbus.PresetSingleRegister ++++++++++++++++++++");
                    if (Port.IsOpen)
                    {
                        if (_makeVerboseLogs)
                            Utils.Info(_log, "SendBytes " + BitConverter.ToString(message));
                        byte[] buffer = new byte[8];
                        bool pinWatchFailed = false;
                        try
                        {
                            Write(message, 0, message.Length);
                        }
                        catch (Exception)
                        {
                            if (_enableLogging)
                                _log.Error("SendByte Timeout exception!");
                        }
                        finally
                        {
                        }
                    }
                    else
                    {
                        if (_enableLogging)
                            _log.Error("Modbus: Serial port not open");
                        return false;
                    }
                }
                finally
                {
                    _isReadWriteLocked = false;
                }
                return false;
            }
        }

        /// <summary>
        /// Reads up to 255 bytes until a read throws and returns the bytes read so far, with a text
        /// telling how the read ended. It takes no lock and does not restart _callDelayWatch.
        /// </summary>
        public void ReadArbitraryBytes(out byte[] result, out string whatHappened)
        {
            result = null;

            if (_beginStopping)
            {
                whatHappened = "begin stopping"; ;
                return;
            }

            int readBytes = 0;
            byte[] buffer = new byte[255];
            _messageWatch.Reset();
            _messageWatch.Start();
            try
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (_beginStopping)
                    {
                        whatHappened = "begin stopping";
                        return;
                    }
                    buffer[i] = (byte)Port.ReadByte();
                    readBytes = i + 1;
                }

                // Reached only when all 255 bytes arrived without an exception.
                result = new byte[readBytes];
                Array.Copy(buffer, result, readBytes);
                whatHappened = "read " + readBytes + " bytes" ;
                return;
            }
            catch (Exception ex)
            {
                // The exception ends the read; partial data is kept, and the exception type goes
                // into whatHappened.
                result = new byte[readBytes];
                Array.Copy(buffer, result, readBytes);
                whatHappened = "read " + readBytes + " bytes, then got " + ex.GetType().ToString();
                return;
            }
        }
        #region PresetSingleRegister

        /// <summary>
        /// Preset single holding register on Slave device.
        /// </summary>
        public bool PresetSingleRegister(byte slaveAddress, ushort registerAddress, ushort data)
        {
            // Function 6 replies echo the eight-byte request, so the reply buffer is the same size
            // as the command.
            if (_beginStopping)
                return false;
            lock (_lockReadWrite)
            {
                try
                {
                    _isReadWriteLocked = true; ;
                    if (_makeVerboseLogs)
                        Utils.Info(_log, "Started Modbus.PresetSingleRegister ++++++++++++++++++++");
                    if (Port.IsOpen)
                    {
                        byte[] command = new byte[8];
                        BuildMessage(slaveAddress, 0x06, registerAddress, data, ref command);
                        if (_makeVerboseLogs)
                            Utils.Info(_log, "PresetSingleRegister " + BitConverter.ToString(command));

                        // Timeouts and CRC errors lead to another try, up to MaxWriteTries; a
                        // wrong slave or exception reply returns false at once.
                        for (int i = 0; i < MaxWriteTries; i++)
                        {
                            if (_beginStopping)
                                return false;
                            byte[] buffer = new byte[8];
                            if (_makeVerboseLogs)
                                Utils.Info(_log, "Modbus.PresetSingleRegister try {0} sent {1}, expected length of response: {2}", i, BitConverter.ToString(command), buffer.Length);
                            int readBytes = 0;
                            bool pinWatchFailed = false;
                            try
                            {
                                _totalPresetRegisterAttempts++;
                                // slaveAddress indexes the write statistics, so it must be 0 to 10
                                // like the read side.
                                _writeStats[slaveAddress].Attempts++;
                                Write(command, 0, command.Length);
                                if (!GetResponse(slaveAddress, ref buffer, ref readBytes))
                                {
                                    _presetRegisterTimeouts++;
                                    _writeStats[slaveAddress].Timeouts++;
                                    if (_enableLogging)
                                        _log.Error("Timeout! Modbus.PresetSingleRegister on slave {0} read {1} bytes. Command: {2} Buffer: {3} pinWatchFailed: {4} ",
                                            slaveAddress, readBytes, BitConverter.ToString(command), BitConverter.ToString(buffer), pinWatchFailed);
                                    continue; // goto next try in for loop
                                }
                            }
                            catch (Exception)
                            {
                                _presetRegisterTimeouts++;
                                _writeStats[slaveAddress].Timeouts++;
                                if (_enableLogging)
                                    _log.Error("Timeout exception! Modbus.PresetSingleRegister on slave {0} read {1} bytes. Command: {2} Buffer: {3} pinWatchFailed: {4} ",
                                        slaveAddress, readBytes, BitConverter.ToString(command), BitConverter.ToString(buffer), pinWatchFailed);
                                continue; // goto next try in for loop
                            }
                            finally
                            {
                            }

                            // The reply must start with the same slave address as the command.
                            if (buffer[0] != command[0])
                            {
                                if (_enableLogging)
                                    _log.Error("Response came from a wrong slave! Request: {0} Response: {1}",
                                        BitConverter.ToString(command), BitConverter.ToString(buffer));
                                return false;
                                //represents an exception response
                            }
                            else if (buffer[1] > 127)
                            {
                                if (_enableLogging)
                                    _log.Error("Device returned exception message: {0} Request was: {1}", BitConverter.ToString(buffer), BitConverter.ToString(command));
                                return false;
                            }
                            else
                            {
                                // After a valid CRC each echoed byte is compared with the command;
                                // differences are only logged, and the write still returns true.
                                if (CheckCRC(buffer))
                                {
                                    for (int j = 0; j < command.Length; j++)
                                    {
                                        if (command[j] != buffer[j])
                                        {
                                            if (_enableLogging)
                                                _log.Error("Modbus slave " + slaveAddress + ": Reponse to function 6 should be the same as message. Request was: {0} Response: {1}", BitConverter.ToString(command), BitConverter.ToString(buffer));
                                        }
                                    }
                                    return true;
                                }
                                else
                                {
                                    // A CRC error is counted, and the command is sent again if
                                    // tries remain.
                                    _presetRegisterCrcErrors++;
                                    _writeStats[slaveAddress].CrcErrors++;
                                    if (_enableLogging)
                                        _log.Error("Modbus.PresetSingleRegister on slave " + slaveAddress + ": CRC error (" + BitConverter.ToString(buffer) + "). pinWatchFailed = " + pinWatchFailed);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (_enableLogging)
                            _log.Error("Modbus: Serial port not open");
                        return false;
                    }
                    // Reached when every try ended in a timeout or CRC error.
                    return false;
                }
                finally
                {
                    if (_makeVerboseLogs)
                        Utils.Info(_log, "Ended Modbus.PresetSingleRegister ++++++++++++++++++++");
                    _isReadWriteLocked = false;
                }
            }
        }
        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Dispose Modbus instance.
        /// </summary>

        public void Dispose()
        {
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            Dispose(true);
        }

        // This destructor will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~Modbus()
        {
            // Runs only if Dispose was not called, since Dispose suppresses finalization.
            Dispose(false);
        }

        //implements IDisposable
        private void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!_disposed)
            {
                {
                    // The port is disposed once, whether this is reached from Dispose or the
                    // finalizer; _disposed blocks a second dispose.
                    Port.Dispose();
                }
                // Note that this is not thread safe.
                // Another thread could start disposing the object
                // after the managed resources are disposed,
                // but before the disposed flag is set to true.
                // If thread safety is necessary, it must be
                // implemented by the client.

                // Note disposing has been done.
                _disposed = true;

            }
            if (disposing)
            {
                // Take yourself off the Finalization queue
                // to prevent finalization code for this object
                // from executing a second time.
                GC.SuppressFinalize(this);
            }
        }

        private bool _disposed = false;
        #endregion

        public void BeginStopping()
        {
            // Permanent: nothing in this class resets the flag, and the I/O methods check it,
            // several before each byte or try, so a running loop exits at its next check.
            _beginStopping = true;
        }


        /// <summary>
        /// Read afresh by each transaction method, so a change takes effect on the next call.
        /// </summary>
        public bool MakeVerboseLogs { get { return _makeVerboseLogs; } set { _makeVerboseLogs = value; } }

        /// <summary>
        /// When false, error and timeout messages inside the transaction methods are skipped;
        /// statistics are still counted.
        /// </summary>
        public bool EnableLogging
        {
            get { return _enableLogging; }
            set
            {
                // Only a change from on to off is announced; turning logging on is silent.
                if (_enableLogging && !value)
                    _log.Info("Modbus logging is turned off. Error messages will be supressed.");
                _enableLogging = value;
            }
        }

        private bool _beginStopping = false;

        bool _makeVerboseLogs = false;

        /// <summary>
        /// Error logging is on by default; verbose logging is off.
        /// </summary>
        bool _enableLogging = true;

        /// <summary>
        /// Shared by GetResponse and ReadArbitraryBytes to time one frame.
        /// </summary>
        Stopwatch _messageWatch = new Stopwatch();

    }
}
