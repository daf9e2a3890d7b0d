// Stand-in for OpenNETCF.IO.Serial (the OpenNETCF serial port library for Windows CE), with the
// members PortWrapper names. Port hands its work on to System.IO.Ports.SerialPort; the detailed
// settings it has no use for are only kept.
using System;
using System.IO.Ports;

namespace OpenNETCF.IO.Serial
{
    public enum BaudRates
    {
        CBR_110 = 110,
        CBR_300 = 300,
        CBR_600 = 600,
        CBR_1200 = 1200,
        CBR_2400 = 2400,
        CBR_4800 = 4800,
        CBR_9600 = 9600,
        CBR_14400 = 14400,
        CBR_19200 = 19200,
        CBR_38400 = 38400,
        CBR_56000 = 56000,
        CBR_57600 = 57600,
        CBR_115200 = 115200,
        CBR_128000 = 128000,
        CBR_230400 = 230400,
        CBR_256000 = 256000,
        CBR_460800 = 460800,
        CBR_921600 = 921600
    }

    public enum Parity
    {
        none,
        odd,
        even,
        mark,
        space
    }

    public enum StopBits
    {
        one,
        onePointFive,
        two
    }

    public enum DTRControlFlows
    {
        disable
    }

    public class BasicPortSettings
    {
        public BaudRates BaudRate = BaudRates.CBR_9600;
        public Parity Parity = Parity.none;
        public byte ByteSize = 8;
        public StopBits StopBits = StopBits.one;
    }

    public class DetailedPortSettings
    {
        public BasicPortSettings BasicSettings = new BasicPortSettings();
        public DTRControlFlows DTRControl;
        public bool TxContinueOnXOff;
        public bool ReplaceErrorChar;
        public char EOFChar;
        public char ErrorChar;
        public char EVTChar;
        public UInt32 ReadTimeout = 1000;
        public UInt32 WriteTimeout = 1000;

        internal virtual Handshake Handshake
        {
            get { return Handshake.None; }
        }
    }

    public class HandshakeNone : DetailedPortSettings
    {
    }

    public class HandshakeCtsRts : DetailedPortSettings
    {
        internal override Handshake Handshake
        {
            get { return Handshake.RequestToSend; }
        }
    }

    public class HandshakeXonXoff : DetailedPortSettings
    {
        internal override Handshake Handshake
        {
            get { return Handshake.XOnXOff; }
        }
    }

    public struct DCB
    {
    }

    public struct CommCapabilities
    {
    }

    public class Port : IDisposable
    {
        public delegate void CommEvent();
        public delegate void CommChangeEvent(bool NewState);
        public delegate void CommErrorEvent(string Description);

        /// <summary>
        /// Only DataReceived and OnError are ever raised in this stub. DataReceived is passed on
        /// from SerialPort's own DataReceived event, which runs on a secondary thread. OnError is
        /// raised only when Open fails. The line-change, flag, high-water, power and transmit
        /// events are declared but nothing raises them, whereas the library's port raises them as
        /// the port reports those events.
        /// </summary>
        public event CommEvent DataReceived;
        public event CommEvent FlagCharReceived;
        public event CommEvent HighWater;
        public event CommEvent PowerEvent;
        public event CommEvent TxDone;
        public event CommChangeEvent CTSChange;
        public event CommChangeEvent DSRChange;
        public event CommChangeEvent RingChange;
        public event CommChangeEvent RLSDChange;
        public event CommErrorEvent OnError;

        private readonly SerialPort _port = new SerialPort();

        public Port(string portName, int rxBufferSize, int txBufferSize)
        {
            PortName = portName;
            _port.ReadBufferSize = rxBufferSize;
            _port.WriteBufferSize = txBufferSize;
            DetailedSettings = new HandshakeNone();
            _port.DataReceived += (s, e) => { if (DataReceived != null) DataReceived(); };
        }

        public string PortName { get; set; }

        public DetailedPortSettings DetailedSettings { get; set; }

        public BasicPortSettings Settings
        {
            get { return DetailedSettings.BasicSettings; }
        }

        public bool IsOpen
        {
            get { return _port.IsOpen; }
        }

        /// <summary>
        /// No native handle here.
        /// </summary>
        public IntPtr PortHandle
        {
            get { return IntPtr.Zero; }
        }

        /// <summary>
        /// Applies the settings and opens the port; failures are reported through OnError and a
        /// false result.
        /// </summary>
        public bool Open()
        {
            try
            {
                DetailedPortSettings d = DetailedSettings;
                _port.PortName = PortName;
                _port.BaudRate = (int)d.BasicSettings.BaudRate;
                _port.DataBits = d.BasicSettings.ByteSize;
                _port.Parity = (System.IO.Ports.Parity)d.BasicSettings.Parity;
                _port.StopBits = d.BasicSettings.StopBits == StopBits.two ? System.IO.Ports.StopBits.Two
                    : d.BasicSettings.StopBits == StopBits.onePointFive ? System.IO.Ports.StopBits.OnePointFive
                    : System.IO.Ports.StopBits.One;
                _port.Handshake = d.Handshake;
                _port.ReadTimeout = (int)d.ReadTimeout;
                _port.WriteTimeout = (int)d.WriteTimeout;
                _port.Open();
                return true;
            }
            catch (Exception ex)
            {
                if (OnError != null) OnError(ex.Message);
                return false;
            }
        }

        public void Close()
        {
            _port.Close();
        }

        public void Dispose()
        {
            _port.Dispose();
        }

        /// <summary>
        /// Number of bytes the next read of Input takes at most.
        /// </summary>
        public int InputLen { get; set; }

        /// <summary>
        /// Reads what has arrived, up to InputLen bytes (all of it when InputLen is 0), without
        /// waiting.
        /// </summary>
        public byte[] Input
        {
            get
            {
                int count = InputLen > 0 ? Math.Min(InputLen, _port.BytesToRead) : _port.BytesToRead;
                byte[] data = new byte[count];
                for (int read = 0; read < count; )
                    read += _port.Read(data, read, count - read);
                return data;
            }
        }

        public byte[] Output
        {
            set { _port.Write(value, 0, value.Length); }
        }

        public int InBufferCount
        {
            get { return _port.BytesToRead; }
        }

        public int OutBufferCount
        {
            get { return _port.BytesToWrite; }
        }

        /// <summary>
        /// Windows CE's GetCommState and GetCommProperties, which no port here has.
        /// </summary>
        public static void GetAllSettings(IntPtr handle, ref DCB dcb, ref CommCapabilities capabilities)
        {
            throw new NotSupportedException("No Windows CE port handles on this machine.");
        }
    }
}
