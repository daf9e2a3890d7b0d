/*
 * Wraps a serial port behind one API that runs on either System.IO.Ports.SerialPort or the
 * OpenNETCF Port class, chosen by the _useNetPort flag that members check before acting. Settings
 * are stored by SetSettings and only applied to the underlying port when Open runs, so SetSettings
 * must come first. The wrapper starts on SerialPort; SwitchToOpenNetCfPort disposes it, builds the
 * OpenNETCF port, maps the stored settings to that library's types through the Convert helpers and
 * opens it, after which reads, writes and events go through the OpenNETCF port. Data-received
 * notifications from either port are re-raised as the wrapper's own DataReceived event.
 */
using System;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom
{
    public class PortWrapper : IDisposable
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Buffer sizes in bytes, applied to the SerialPort in the constructor and passed to the
        /// OpenNETCF port when SwitchToOpenNetCfPort creates it.
        /// </summary>
        const int ReadBufferSize = 2560;
        const int WriteBufferSize = 10240;

        SerialPort _netPort;
        OpenNETCF.IO.Serial.Port _openNetCfPort;
        /// <summary>
        /// Starts true and is set false only by SwitchToOpenNetCfPort; no member sets it back.
        /// </summary>
        bool _useNetPort = true;

        //---serial port settings---
        String _portName;
        int _baudRate;
        int _databits;
        Parity _parity;
        StopBits _stopBits;
        Handshake _handshake;

        /// <summary>
        /// Millisecond defaults; SetSettings overwrites both, and Open copies them to whichever
        /// port is active.
        /// </summary>
        int _readTimeout = 1000;      //In NET Compact Framework: if no bytes are available to read, a TimeoutException will occur (ReadTimeout = 1000)
        int _writeTimeout = 1000;     //In NET Compact Framework: if the write operation can't be completed during this time, a TimeoutException will occur (WriteTimeout = 1000)
        //---

        public PortWrapper()
        {
            // Only the SerialPort is created here; the OpenNETCF port stays null until
            // SwitchToOpenNetCfPort, so the OpenNETCF branches in other members rely on that call
            // having run.
            _netPort = new System.IO.Ports.SerialPort();
            _netPort.ReadBufferSize = ReadBufferSize;       //must set by fw limitations for Compaq iPAQ H5xxx series PocketPCs.
            _netPort.WriteBufferSize = WriteBufferSize;     //must set by fw limitations for Compaq iPAQ H5xxx series PocketPCs.
            ClassInUse = "System.IO.Ports.SerialPort";
        }

        /// <summary>
        /// Only stores the values; nothing reaches a port until Open, and SwitchToOpenNetCfPort
        /// also reads _portName, so this must run before either.
        /// </summary>
        public void SetSettings(String portName, int baudRate, int databits, Parity parity, StopBits stopBits, Handshake handshake, int readTimeout, int writeTimeout)
        {
            _portName = portName;
            _baudRate = baudRate;
            _databits = databits;
            _parity = parity;
            _stopBits = stopBits;
            _handshake = handshake;
            _readTimeout = readTimeout;
            _writeTimeout = writeTimeout;
        }

        /// <summary>
        /// IsOpen, Open, Close, BytesToRead, Read, ReadByte, Write and the discard methods all
        /// branch on _useNetPort to the active port.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                if(_useNetPort)
                    return _netPort.IsOpen;
                return _openNetCfPort.IsOpen;
            }
        }

        /// <summary>
        /// Pushes the stored settings into the active port and opens it. On the SerialPort path a
        /// failure surfaces as that class's own exception; on the OpenNETCF path Open reports
        /// failure by returning false, which is turned into an ApplicationException.
        /// </summary>
        public void Open()
        {
            if (_useNetPort)
            {
                _netPort.PortName = _portName;
                _netPort.BaudRate = _baudRate;
                _netPort.DataBits = _databits;
                _netPort.Parity = _parity;
                _netPort.StopBits = _stopBits;
                _netPort.Handshake = _handshake;
                _netPort.ReadTimeout = _readTimeout;
                _netPort.WriteTimeout = _writeTimeout;
                // The handler is removed first, so reopening the same port subscribes it only once.
                _netPort.DataReceived -= new SerialDataReceivedEventHandler(_netPort_DataReceived);
                _netPort.DataReceived += new SerialDataReceivedEventHandler(_netPort_DataReceived);
                _netPort.Open();
            }
            else
            {
                //---use old OpenNetCF Port
                _openNetCfPort.PortName = _portName;
                // Assigning DetailedSettings replaces the whole object, so the handshake-specific
                // object is created first and the individual fields below are set on it
                // afterwards.
                _openNetCfPort.DetailedSettings = ConvertToPortSettings(_handshake);
                _openNetCfPort.DetailedSettings.DTRControl = OpenNETCF.IO.Serial.DTRControlFlows.disable;
                _openNetCfPort.DetailedSettings.TxContinueOnXOff = false;
                _openNetCfPort.DetailedSettings.ReplaceErrorChar = true;
                _openNetCfPort.DetailedSettings.EOFChar = (char)26;
                _openNetCfPort.DetailedSettings.ErrorChar = '?';
                _openNetCfPort.DetailedSettings.EVTChar = (char)26;
                // The OpenNETCF settings use that library's own enum types, so each stored .NET
                // value goes through a Convert helper; databits is cast straight to a byte.
                _openNetCfPort.Settings.BaudRate = ConvertToBaudRates(_baudRate);
                _openNetCfPort.Settings.Parity = ConvertToParity(_parity);
                _openNetCfPort.Settings.ByteSize = (byte)_databits;
                _openNetCfPort.Settings.StopBits = ConvertToStopBits(_stopBits);
                _openNetCfPort.DetailedSettings.ReadTimeout = (UInt32)_readTimeout;
                _openNetCfPort.DetailedSettings.WriteTimeout = (UInt32)_writeTimeout;
                _openNetCfPort.DataReceived += new OpenNETCF.IO.Serial.Port.CommEvent(_openNetCfPort_DataReceived);
                bool ok = _openNetCfPort.Open();
                if (!ok)
                {
                    throw new ApplicationException("Could not open OpenNetCfPort");
                }
            }
        }

        /// <summary>
        /// Re-raises the SerialPort event with its original SerialDataReceivedEventArgs; the
        /// OpenNETCF handler below passes null instead, so subscribers must accept a null argument.
        /// </summary>
        private void _netPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (DataReceived != null) DataReceived(this, e);
        }

        private void _openNetCfPort_DataReceived()
        {
            if (DataReceived != null) DataReceived(this, null);
        }

        /// <summary>
        /// Returns a settings object for the handshake; RequestToSendXOnXOff has no counterpart and
        /// falls back to no handshake with a warning, and unknown values fall back to no handshake
        /// without one.
        /// </summary>
        private OpenNETCF.IO.Serial.DetailedPortSettings ConvertToPortSettings(Handshake handshake)
        {
            OpenNETCF.IO.Serial.DetailedPortSettings result;
            switch (handshake)
            {
                case Handshake.None:
                    result = new OpenNETCF.IO.Serial.HandshakeNone();
                    break;
                case Handshake.RequestToSend:
                    result = new OpenNETCF.IO.Serial.HandshakeCtsRts();
                    break;
                case Handshake.RequestToSendXOnXOff:
                    result = new OpenNETCF.IO.Serial.HandshakeNone();
                    _log.Warn("OpenNetCF class Port doesn't recognize Handshake.RequestToSendXOnXOff. HandshakeNone will be used instead.");
                    break;
                case Handshake.XOnXOff:
                    result = new OpenNETCF.IO.Serial.HandshakeXonXoff();
                    break;
                default:
                    result = new OpenNETCF.IO.Serial.HandshakeNone();
                    break;
            }
            return result;
        }

        /// <summary>
        /// StopBits.None has no OpenNETCF value and becomes one stop bit with a warning; unknown
        /// values also become one stop bit.
        /// </summary>
        private OpenNETCF.IO.Serial.StopBits ConvertToStopBits(StopBits stopBits)
        {
            OpenNETCF.IO.Serial.StopBits result;
            switch (stopBits)
            {
                case StopBits.None:
                    result = OpenNETCF.IO.Serial.StopBits.one;
                    _log.Warn("OpenNetCF class Port does not support StopBits.None! StopBits.One will be used instead.");
                    break;
                case StopBits.One:
                    result = OpenNETCF.IO.Serial.StopBits.one;
                    break;
                case StopBits.OnePointFive:
                    result = OpenNETCF.IO.Serial.StopBits.onePointFive;
                    break;
                case StopBits.Two:
                    result = OpenNETCF.IO.Serial.StopBits.two;
                    break;
                default:
                    result = OpenNETCF.IO.Serial.StopBits.one;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Only the listed rates map to themselves; any other rate, for example 76800, falls to the
        /// default branch and becomes CBR_9600. The initial CBR_110 is replaced on every path
        /// through the switch.
        /// </summary>
        private OpenNETCF.IO.Serial.BaudRates ConvertToBaudRates(int baudRate)
        {
            OpenNETCF.IO.Serial.BaudRates result = OpenNETCF.IO.Serial.BaudRates.CBR_110;
            switch (baudRate)
            {
                case 110:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_110;
                    break;
                case 300:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_300;
                    break;
                case 600:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_600;
                    break;
                case 1200:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_1200;
                    break;
                case 2400:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_2400;
                    break;
                case 4800:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_4800;
                    break;
                case 9600:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_9600;
                    break;
                case 14400:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_14400;
                    break;
                case 19200:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_19200;
                    break;
                case 38400:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_38400;
                    break;
                case 56000:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_56000;
                    break;
                case 57600:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_57600;
                    break;
                case 115200:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_115200;
                    break;
                case 128000:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_128000;
                    break;
                case 230400:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_230400;
                    break;
                case 256000:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_256000;
                    break;
                case 460800:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_460800;
                    break;
                case 921600:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_921600;
                    break;
                default:
                    result = OpenNETCF.IO.Serial.BaudRates.CBR_9600;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Each .NET parity maps to its OpenNETCF counterpart; any unknown value becomes none.
        /// </summary>
        private OpenNETCF.IO.Serial.Parity ConvertToParity(Parity parity)
        {
            OpenNETCF.IO.Serial.Parity result;
            switch (parity)
            {
                case Parity.Even:
                    result = OpenNETCF.IO.Serial.Parity.even;
                    break;
                case Parity.Mark:
                    result = OpenNETCF.IO.Serial.Parity.mark;
                    break;
                case Parity.None:
                    result = OpenNETCF.IO.Serial.Parity.none;
                    break;
                case Parity.Odd:
                    result = OpenNETCF.IO.Serial.Parity.odd;
                    break;
                case Parity.Space:
                    result = OpenNETCF.IO.Serial.Parity.space;
                    break;
                default:
                    result = OpenNETCF.IO.Serial.Parity.none;
                    break;
            }
            return result;
        }


        /// <summary>
        /// Name of the backing class, set to the SerialPort type in the constructor and to the
        /// OpenNETCF type on switching.
        /// </summary>
        String _classInUse = "";
        public string ClassInUse
        {
            get { return _classInUse; }
            set { _classInUse = value; }
        }

        /// <summary>
        /// Closes and disposes the SerialPort if it is open, drops the reference, creates the
        /// OpenNETCF port with the stored port name and buffer sizes, hooks its events and opens
        /// it. The flag is set before Open, so if opening throws, the method returns false while
        /// the wrapper is already on the OpenNETCF path.
        /// </summary>
        public bool SwitchToOpenNetCfPort()
        {
            _log.Info("Switching to OpenNetCF Port...");
            try
            {
                if (_netPort != null)
                {
                    if (_netPort.IsOpen)
                    {
                        _netPort.Close();
                        _netPort.Dispose();
                    }
                    _netPort = null;
                }
                _classInUse = "OpenNETCF.IO.Serial.Port";
                _useNetPort = false;
                _openNetCfPort = new OpenNETCF.IO.Serial.Port(_portName, ReadBufferSize, WriteBufferSize);
                // Of the handlers hooked here only OnError does anything; the others are empty,
                // and DataReceived is added later by Open.
                _openNetCfPort.OnError += new OpenNETCF.IO.Serial.Port.CommErrorEvent(_openNetCfPort_OnError);
                _openNetCfPort.CTSChange += new OpenNETCF.IO.Serial.Port.CommChangeEvent(_openNetCfPort_CTSChange);
                _openNetCfPort.DSRChange += new OpenNETCF.IO.Serial.Port.CommChangeEvent(_openNetCfPort_DSRChange);
                _openNetCfPort.FlagCharReceived += new OpenNETCF.IO.Serial.Port.CommEvent(_openNetCfPort_FlagCharReceived);
                _openNetCfPort.HighWater += new OpenNETCF.IO.Serial.Port.CommEvent(_openNetCfPort_HighWater);
                _openNetCfPort.PowerEvent += new OpenNETCF.IO.Serial.Port.CommEvent(_openNetCfPort_PowerEvent);
                _openNetCfPort.RingChange += new OpenNETCF.IO.Serial.Port.CommChangeEvent(_openNetCfPort_RingChange);
                _openNetCfPort.RLSDChange += new OpenNETCF.IO.Serial.Port.CommChangeEvent(_openNetCfPort_RLSDChange);
                _openNetCfPort.TxDone += new OpenNETCF.IO.Serial.Port.CommEvent(_openNetCfPort_TxDone);

                this.Open();

                _log.Info("OpenNetCF Port opened successfuly.");
                return true;
            }
            catch (Exception ex)
            {
                _log.ErrorException("OpenNetCF Port could not open: ", ex);
                return false;
            }
        }

        void _openNetCfPort_TxDone()
        {
        }

        void _openNetCfPort_RLSDChange(bool NewState)
        {
        }

        void _openNetCfPort_RingChange(bool NewState)
        {
        }

        void _openNetCfPort_PowerEvent()
        {
        }

        void _openNetCfPort_HighWater()
        {
        }

        void _openNetCfPort_FlagCharReceived()
        {
        }

        void _openNetCfPort_DSRChange(bool NewState)
        {
        }

        void _openNetCfPort_CTSChange(bool NewState)
        {
        }

        void _openNetCfPort_OnError(string Description)
        {
            _log.Error(Description);
        }

        /// <summary>
        /// On the OpenNETCF path nothing is removed: pending output bytes are only reported in a
        /// warning.
        /// </summary>
        public void DiscardOutBuffer()
        {
            if (_useNetPort) _netPort.DiscardOutBuffer();
            else
            {
                Int32 lenOutBuf = _openNetCfPort.OutBufferCount;
                if (_openNetCfPort.OutBufferCount > 0) _log.Warn("Found " + lenOutBuf + " bytes in OpenNetCF's Port OutBuffer and I don't know how to discard them");
            }
        }

        /// <summary>
        /// On the OpenNETCF path the input is drained by setting InputLen to the bytes waiting and
        /// reading Input, whose result is dropped.
        /// </summary>
        public void DiscardInBuffer()
        {
            if (_useNetPort) _netPort.DiscardInBuffer();
            else
            {
                _openNetCfPort.InputLen = _openNetCfPort.InBufferCount;
                Byte[] input = _openNetCfPort.Input;
            }
        }

        public void Close()
        {
            if (_useNetPort) _netPort.Close();
            else _openNetCfPort.Close();
        }

        public String PortName
        {
            get { return _portName; }
        }

        public int BytesToRead
        {
            get 
            {
                if (_useNetPort) return _netPort.BytesToRead;
                return _openNetCfPort.InBufferCount; 
            }
        }

        /// <summary>
        /// The second argument is a SerialDataReceivedEventArgs on the SerialPort path and null on
        /// the OpenNETCF path.
        /// </summary>
        public delegate void DataReceivedEventHandler(object sender, object e);

        public event DataReceivedEventHandler DataReceived;

        /// <summary>
        /// On the OpenNETCF path InputLen limits how many bytes Input returns, and at most count
        /// bytes are copied into buffer at offset; for example count 8 with 5 bytes returned copies
        /// 5 and returns 5, so a result below count is a partial read.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (_useNetPort) return _netPort.Read(buffer, offset, count);
            else
            {
                _openNetCfPort.InputLen = count;
                int readBytesCnt = 0;
                Byte[] readBuff = _openNetCfPort.Input;
                if (readBuff.Length > count) readBytesCnt = count;
                else readBytesCnt = readBuff.Length;
                Array.Copy(readBuff, 0, buffer, offset, readBytesCnt);
                return readBytesCnt;
            }
        }

        /// <summary>
        /// Returns the byte as an int. On the OpenNETCF path a read of other than one byte logs a
        /// warning, and an empty one throws TimeoutException, as SerialPort.ReadByte does on
        /// timeout.
        /// </summary>
        public int ReadByte()
        {
            if (_useNetPort) return _netPort.ReadByte();
            else
            {
                _openNetCfPort.InputLen = 1;
                Byte[] inputByte = _openNetCfPort.Input;
                if (inputByte.Length != 1) _log.Warn("_openNetCfPort.Input returned " + inputByte.Length + " bytes instead of expected 1 byte");
                // An empty read means no byte arrived before the timeout.
                if(inputByte.Length > 0) return inputByte[0];
                else throw new TimeoutException("No byte received from OpenNetCF Port before timeout");
            }
        }

        /// <summary>
        /// OpenNETCF's Output property takes a whole array, hence the copy on that path.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (_useNetPort) _netPort.Write(buffer, offset, count);
            else
            {
                // Sends only the count bytes starting at offset.
                byte[] outBuff = new byte[count];
                Array.Copy(buffer, offset, outBuff, 0, count);
                _openNetCfPort.Output = outBuff;
            }
        }

        /// <summary>
        /// Both outputs start at their defaults and are filled by OpenNETCF's static GetAllSettings
        /// for the native handle, which on the OpenNETCF path is PortHandle. On the SerialPort path
        /// the private internalSerialStream and _handle fields are read by reflection, so that
        /// branch depends on the internal field names of SerialPort.
        /// </summary>
        public void GetAllSettings(out OpenNETCF.IO.Serial.DCB currentDcb, out OpenNETCF.IO.Serial.CommCapabilities capabilities)
        {
            currentDcb = default(OpenNETCF.IO.Serial.DCB);
            capabilities = default(OpenNETCF.IO.Serial.CommCapabilities);
            IntPtr handle = System.IntPtr.Zero;
            if (_useNetPort)
            {
                Type type = typeof(System.IO.Ports.SerialPort);
                object value = type.GetField("internalSerialStream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_netPort);
                object value2 = value.GetType().GetField("_handle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(value);
            }
            else
            {
                handle = _openNetCfPort.PortHandle;
            }
            OpenNETCF.IO.Serial.Port.GetAllSettings(handle, ref currentDcb, ref capabilities);
        }
        
        #region Clean Up
        private bool _disposed = false;

        public void Dispose()
        {
            Dispose(true);
        }

        ~PortWrapper()
        {
            Dispose(false);
        }

        /// <summary>
        /// Disposes whichever ports are still referenced; after a switch _netPort is null and only
        /// the OpenNETCF port is disposed. The _disposed flag makes repeated calls skip the
        /// disposal, while an explicit call still suppresses finalization.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (_netPort != null) _netPort.Dispose();
                if (_openNetCfPort != null) _openNetCfPort.Dispose();

                _disposed = true;
            }
            if (disposing) //disposing of everything marked for garbage collection
            {
                // Take yourself off of the finalization queue 
                // to prevent finalization code for this object 
                // from executing a second time.
                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
