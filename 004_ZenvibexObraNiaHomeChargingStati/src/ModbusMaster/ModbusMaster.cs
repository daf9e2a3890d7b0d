/*
 * Implements a Modbus RTU master over a SerialPort, building request frames with the Modbus CRC-16
 * and checking the CRC of each fixed-length response. Each transfer runs under `_lockReadWrite`.
 * It raises `_modePin`, busy-waits, writes the frame, busy-waits again, drops the pin and then
 * reads the reply byte by byte until the buffer is full. A transfer is tried up to `MaxTries`
 * times. Per-slave read and write counters feed `GetLogStatistics`, and the public string fields
 * keep the last status and frames. The constructor opens the port with the settings from
 * `ChStatSettings.Current`.
 */
using System;
using System.IO.Ports;
using System.Diagnostics;
using System.Text;

using Zenvibex.WinCE.GPIO;

using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;


namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusMaster
{
    internal class ModbusMaster
    {
        /// <summary>
        /// Number of attempts per transfer, counting the first one, before a method returns false.
        /// </summary>
        private const int MaxTries = 2;
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Overwritten by every open, close and transfer, so it only describes the latest
        /// operation.
        /// </summary>
        public string ModbusStatus;
        public string TxString;
        public string RxString;
        /// <summary>
        /// Incremented on each failed attempt and reset to 0 only on success, so it accumulates
        /// across calls until a transfer succeeds.
        /// </summary>
        public int NumberOfReattempts;

        /// <summary>
        /// Counters for one slave address. "Timeouts" is incremented for any exception during an
        /// attempt, not only timeouts.
        /// </summary>
        private class Stats
        {
            public int Attempts = 0;
            public int Timeouts = 0;
            public int CrcErrors = 0;
            public int PinWatchAttempts = 0;
            public int PinWatchFailures = 0;
        }
        /// <summary>
        /// Indexed by slave address, with four entries (0..3) in each array.
        /// </summary>
        private Stats[] _readStats;
        private Stats[] _writeStats;

        private SerialPort _port = new SerialPort();
        /// <summary>
        /// Serializes whole request/response exchanges so two callers never interleave frames or
        /// share `_modePin` and `_pinWatch`.
        /// </summary>
        private object _lockReadWrite = new object();

        /// <summary>
        /// GPIO output held High while a frame is written and set Low before the reply is read.
        /// </summary>
        private Pin _modePin = new Pin(Port.GPIO_PORT1, 1, PinConfiguration.Output, PinValue.Low);
        private Stopwatch _pinWatch = new Stopwatch();

        /// <summary>
        /// Milliseconds busy-waited after raising `_modePin` before writing the frame.
        /// </summary>
        private readonly int DelayBeforeWrite = 5;
        /// <summary>
        /// Milliseconds busy-waited after Write before dropping `_modePin`, keeping it high while
        /// written bytes may still be leaving the port.
        /// </summary>
        private readonly int DelayAfterWrite = 10;

        /// <summary>
        /// Keeps the port and pin from being disposed twice when both `Dispose()` and the finalizer
        /// run.
        /// </summary>
        private bool _disposed = false;

        public ModbusMaster(Handshake handshake, int readTimeout, int writeTimeout)
        {
            _readStats = new Stats[4];

            for (int i = 0; i < _readStats.Length; i++)
            {
                _readStats[i] = new Stats();
            }

            _writeStats = new Stats[4];

            for (int i = 0; i < _writeStats.Length; i++)
            {
                _writeStats[i] = new Stats();
            }

            ChStatSettings settings = ChStatSettings.Current;

            // The return value is not checked. The outcome is only visible in `ModbusStatus` and
            // the port's IsOpen state.
            bool open = Open(settings.ModbusPort, settings.ModbusBaudrate, settings.ModbusDatabits, settings.ModbusParity,
                settings.ModbusStopBits, handshake, readTimeout, writeTimeout );
        }

        public void Dispose()
        {
            Dispose(true);
        }

        ~ModbusMaster()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the port and the pin once. SuppressFinalize is called only on the explicit
        /// `Dispose()` path, so the finalizer is skipped after a manual dispose.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if(!_disposed)
            {
                _port.Dispose();
                _modePin.Dispose();
                _disposed = true;
            }

            if(disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Builds a tab-separated table with one row per slave that has any read or write attempts.
        /// The errors column is CRC errors plus timeouts. Example: 10 reads with 1 timeout and 2
        /// CRC errors show as 10, 3, 1, 2. The same ratios are logged at debug level.
        /// </summary>
        public string GetLogStatistics()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("\tSlave\tRTotal\tRErrors\tRTimeout\tRCRC Errors\tRPinwatchTotal\tRPinwatchErrors\tWTotal\tWErrors\tWTimeout\tWCRC Errors\tWPinwatchTotal\tWPinwatchErrors");

            for (int i = 0; i < _readStats.Length; i++)
            {
                if (_readStats[i].Attempts + _writeStats[i].Attempts > 0)
                {
                    sb.AppendFormat("\t{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}\t{11}\t{12}",
                        i, _readStats[i].Attempts, _readStats[i].CrcErrors + _readStats[i].Timeouts, _readStats[i].Timeouts, _readStats[i].CrcErrors,
                            _readStats[i].PinWatchAttempts, _readStats[i].PinWatchFailures,
                        _writeStats[i].Attempts, _writeStats[i].CrcErrors + _writeStats[i].Timeouts, _writeStats[i].Timeouts, _writeStats[i].CrcErrors,
                            _writeStats[i].PinWatchAttempts, _writeStats[i].PinWatchFailures);
                    sb.AppendLine();
                    if (_readStats[i].Attempts > 0)
                    {
                        _log.Debug("Slave {0} R: {1} / {2}", i,
                            _readStats[i].Timeouts + _readStats[i].CrcErrors,
                            _readStats[i].Attempts);
                    }

                    if (_writeStats[i].Attempts > 0)
                    {
                        _log.Debug("Slave {0} W: {1} / {2}", i,
                            _writeStats[i].Timeouts + _writeStats[i].CrcErrors,
                            _writeStats[i].Attempts);
                    }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Configures and opens the port only if it is not already open. It returns false both when
        /// opening throws and when the port was already open; `ModbusStatus` tells the two apart.
        /// </summary>
        public bool Open(string portName, int baudRate, int databits, Parity parity, StopBits stopBits, Handshake handshake, int readTimeout, int writeTimeout)
        {
            if(!_port.IsOpen)
            {
                _port.PortName = portName;
                _port.BaudRate = baudRate;
                _port.DataBits = databits;
                _port.Parity = parity;
                _port.StopBits = stopBits;
                _port.ReadTimeout = readTimeout;
                _port.WriteTimeout = writeTimeout;
                _port.Handshake = handshake;

                try
                {
                    _port.Open();
                }
                catch (Exception exc)
                {
                    ModbusStatus = "Error opening " + portName + ": " + exc.Message;
                    return false;
                }
                ModbusStatus = portName + " opened successfully";
                return true;
            }
            else
            {
                ModbusStatus = portName + " already opened";
                return false;
            }
        }

        public bool Close()
        {
            if (_port.IsOpen)
            {
                try
                {
                    _port.Close();
                }
                catch (Exception exc)
                {
                    ModbusStatus = "Error closing " + _port.PortName + ": " + exc.Message;
                    return false;
                }
                ModbusStatus = _port.PortName + " closed successfully";
                return true;
            }
            else
            {
                ModbusStatus = "Closing " + _port.PortName + "... Port is not open";
                return false;
            }
        }

        /// <summary>
        /// Computes the Modbus CRC-16 (initial value 0xFFFF, reflected polynomial 0xA001) over all
        /// bytes except the last two. Those two bytes are the CRC slot in both requests and
        /// responses. The result is stored low byte first in `CRC[0]`, which is the byte order
        /// Modbus sends.
        /// </summary>
        public void ComputeCRC(byte[] message, ref byte[] CRC)
        {
            ushort CRCFull = 0xFFFF;
            byte CRCHigh = 0xFF, CRCLow = 0xFF;
            char CRCLSB;

            for (int i = 0; i < (message.Length - 2); i++)
            {
                CRCFull = (ushort)(CRCFull ^ message[i]);
                for (int j = 0; j < 8; j++)
                {
                    CRCLSB = (char)(CRCFull & 0x0001);
                    // The shift is masked to 15 bits before the XOR. A shifted-out 1 bit XORs in
                    // the polynomial.
                    CRCFull = (ushort)((CRCFull >> 1) & 0x7FFF);
                    if (CRCLSB == 1)
                        CRCFull = (ushort)(CRCFull ^ 0xA001);
                }
            }
            CRC[1] = CRCHigh = (byte)((CRCFull >> 8) & 0xFF);
            CRC[0] = CRCLow = (byte)(CRCFull & 0xFF);
        }

        /// <summary>
        /// Fills the six-byte header (address, function code, start register big-endian, register
        /// count big-endian) and appends the CRC in the frame's last two bytes. Any payload between
        /// the header and the CRC must already be in place, because the CRC covers it.
        /// </summary>
        private void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
        {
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
        /// Same layout as `BuildMessage`, but bytes 4..5 carry the value to write into a single
        /// register.
        /// </summary>
        private void BuildMessage06(byte address, byte type, ushort register, ushort value, ref byte[] message)
        {
            byte[] CRC = new byte[2];
            message[0] = address;
            message[1] = type;
            message[2] = (byte)(register >> 8);
            message[3] = (byte)register;
            message[4] = (byte)(value >> 8);
            message[5] = (byte)value;
            ComputeCRC(message, ref CRC);
            message[message.Length - 2] = CRC[0];
            message[message.Length - 1] = CRC[1];
        }

        /// <summary>
        /// True when the CRC computed over the response's leading bytes matches the two trailing
        /// bytes.
        /// </summary>
        private bool CheckResponse(byte[] response)
        {
            byte[] CRC = new byte[2];

            ComputeCRC(response, ref CRC);

            if (CRC[0] == response[response.Length - 2] && CRC[1] == response[response.Length - 1]) return true;
            else return false;
        }

        /// <summary>
        /// Blocks on each byte up to the port's read timeout. A timeout surfaces as an exception in
        /// the caller's try block, and a shorter reply never passes.
        /// </summary>
        private void GetResponse(ref byte[] response)
        {
            for (int i = 0; i < response.Length; i++)
            {
                response[i] = (byte)_port.ReadByte();
            }
        }

        /// <summary>
        /// Writes several registers with function code 16. The frame is 9 + 2·registers bytes:
        /// header, byte count at index 6, data from index 7, then CRC. The reply is always 8 bytes.
        /// This method does not update `_writeStats`.
        /// </summary>
        public bool SendFc16(byte address, ushort start, ushort registers, byte[] values)
        {
            lock (_lockReadWrite)
            {
                if (_port.IsOpen)
                {
                    // Clearing both buffers drops leftovers from an earlier exchange so they can't
                    // be read as this reply.
                    _port.DiscardOutBuffer();
                    _port.DiscardInBuffer();

                    byte[] message = new byte[9 + 2 * registers];
                    byte[] response = new byte[8];

                    // Payload and byte count are written before `BuildMessage` so the CRC it
                    // computes includes them.
                    message[6] = (byte)values.Length;
                    for (int i = 0; i < values.Length; i++)
                    {
                        message[7 + i] = values[i];
                    }

                    BuildMessage(address, (byte)16, start, registers, ref message);

                    for (int i = 0; i < MaxTries; i++)
                    {
                        TxString = "";
                        RxString = "";
                        try
                        {
                            TxString = BitConverter.ToString(message);
                            _modePin.Value = PinValue.High;
                            _pinWatch.Reset();
                            _pinWatch.Start();
                            while (_pinWatch.ElapsedMilliseconds < DelayBeforeWrite);

                            _port.Write(message, 0, message.Length);

                            _pinWatch.Reset();
                            _pinWatch.Start();
                            while (_pinWatch.ElapsedMilliseconds < DelayAfterWrite);

                            _modePin.Value = PinValue.Low;
                            GetResponse(ref response);
                        }
                        catch (Exception exc)
                        {
                            ModbusStatus = "Error in write event: " + exc.Message;
                            NumberOfReattempts++;
                            // An exception skips the CRC check and moves on to the next attempt.
                            continue;
                        }
                        if (CheckResponse(response))
                        {
                            RxString = BitConverter.ToString(response);
                            ModbusStatus = "Write successful";
                            NumberOfReattempts = 0;
                            return true;
                        }
                        else
                        {
                            ModbusStatus = "CRC error";
                            NumberOfReattempts++;
                        }
                    }
                    return false;
                }
                else
                {
                    ModbusStatus = "Serial port not open";
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes one register with function code 6. Request and reply are both 8 bytes. Attempts,
        /// exceptions and CRC failures are counted in `_writeStats` under the slave address.
        /// </summary>
        public bool SendFc06(byte address, ushort register, ushort value)
        {
            lock (_lockReadWrite)
            {
                if (_port.IsOpen)
                {
                    _port.DiscardOutBuffer();
                    _port.DiscardInBuffer();

                    byte[] message = new byte[8];
                    byte[] response = new byte[8];

                    BuildMessage06(address, (byte)6, register, value, ref message);

                    for (int i = 0; i < MaxTries; i++)
                    {
                        TxString = "";
                        RxString = "";
                        try
                        {
                            TxString = BitConverter.ToString(message);
                            _modePin.Value = PinValue.High;
                            _pinWatch.Reset();
                            _pinWatch.Start();
                            while (_pinWatch.ElapsedMilliseconds < DelayBeforeWrite);

                            // Counted before Write, so an attempt that throws is still included in
                            // the total.
                            _writeStats[address].Attempts++;
                            _port.Write(message, 0, message.Length);

                            _pinWatch.Reset();
                            _pinWatch.Start();
                            while (_pinWatch.ElapsedMilliseconds < DelayAfterWrite);

                            _modePin.Value = PinValue.Low;
                            GetResponse(ref response);
                        }
                        catch (Exception exc)
                        {
                            _writeStats[address].Timeouts++;
                            ModbusStatus = "Error in write event: " + exc.Message;
                            _log.Debug("Error on slave " + address);
                            NumberOfReattempts++;
                            continue;
                        }
                        if (CheckResponse(response))
                        {
                            RxString = BitConverter.ToString(response);
                            ModbusStatus = "Write successful";
                            NumberOfReattempts = 0;
                            return true;
                        }
                        else
                        {
                            _writeStats[address].CrcErrors++;
                            ModbusStatus = "CRC error";
                            _log.Debug("CRC Error on slave " + address);
                            NumberOfReattempts++;
                        }
                    }
                    return false;
                }
                else
                {
                    ModbusStatus = "Serial port not open";
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends a prebuilt read request, whose first byte is the slave address, and reads a reply
        /// of 5 + 2·registers bytes: address, function, byte count, data, CRC. `values` is
        /// allocated up front, so on failure it is a zero-filled array of registers·2 bytes rather
        /// than null.
        /// </summary>
        public bool ReadRegisters(byte[] message, ushort registers, out byte[] values)
        {
            lock (_lockReadWrite)
            {
                values = new byte[registers * 2];
                if (_port.IsOpen)
                {
                    _port.DiscardOutBuffer();
                    _port.DiscardInBuffer();

                    byte[] response = new byte[5 + 2 * registers];
                    byte slave = message[0];

                    for (int i = 0; i < MaxTries; i++)
                    {
                        TxString = "";
                        RxString = "";
                        try
                        {
                            TxString = BitConverter.ToString(message);

                            _modePin.Value = PinValue.High;
                            _pinWatch.Reset();
                            _pinWatch.Start();
                            while (_pinWatch.ElapsedMilliseconds < DelayBeforeWrite);

                            _readStats[slave].Attempts++;
                            _port.Write(message, 0, message.Length);

                            _pinWatch.Reset();
                            _pinWatch.Start();
                            while (_pinWatch.ElapsedMilliseconds < DelayAfterWrite);

                            _modePin.Value = PinValue.Low;

                            GetResponse(ref response);
                        }
                        catch (Exception exc)
                        {
                            _readStats[slave].Timeouts++;
                            ModbusStatus = "Error in read event: " + exc.Message;
                            _log.Debug("Error on slave " + slave);
                            NumberOfReattempts++;
                            continue;
                        }
                        if (CheckResponse(response))
                        {
                            RxString = BitConverter.ToString(response);
                            // Data starts at index 3 after address, function code and byte count.
                            // Example: 2 registers give a 9-byte reply with data in indexes 3..6.
                            for (int j = 0; j < registers * 2; j++)
                            {
                                values[j] = response[3 + j];
                            }
                            ModbusStatus = "Read successful";
                            NumberOfReattempts = 0;
                            return true;
                        }
                        else
                        {
                            _readStats[slave].CrcErrors++;
                            ModbusStatus = "CRC error";
                            _log.Debug("CRC Error on slave " + slave);
                            NumberOfReattempts++;
                        }
                    }
                    return false;
                }
                else
                {
                    ModbusStatus = "Serial port not open";
                    return false;
                }
            }
        }
    }
}
