/*
 * Exchanges framed request/response messages with an RFID reader over a serial port. Open applies
 * the stored port settings and routes port errors and pin changes to ErrorOccurred. SendMessage
 * writes a request and reads the reply through ReadMessage, which reads a 3-byte header and then
 * the length it announces via GetResponse. It then checks the reply's length, checksum, function
 * code and, for some commands, a status byte, and returns null on any failure. ListenForTag arms a
 * one-shot DataReceived handler that reads a single unsolicited frame and passes it to the
 * TagReceivedMethod. One lock object serialises Open, Close, SendMessage and ReadMessage.
 */
using System;
using System.IO.Ports;
using System.Diagnostics;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid
{
    /// <summary>
    /// Handles communication between ChargingStation PC and RFID module through a dedicated COM port
    /// </summary>
    internal class RfidCommunication
    {
        /// <summary>
        /// Carries the exception built for a port error or pin change when ErrorOccurred is raised.
        /// </summary>
        public class ErrorEventArgs : EventArgs
        {
            public Exception Exception { get; set; }
        }

        static private ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Total time budget for a single GetResponse call. It is checked after each byte, while
        /// the port's 1000 ms ReadTimeout bounds each individual ReadByte.
        /// </summary>
        private const int MessageTimeoutMs = 500;


        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        private void OnErrorOccurred(Exception ex)
        {
            // With no subscriber, the error is dropped without being logged.
            if(this.ErrorOccurred != null)
                this.ErrorOccurred(this, new ErrorEventArgs { Exception = ex });
        }

        private SerialPortSettings _settings;

        /// <summary>
        /// A single SerialPort instance is reused across every Open and Close of this object.
        /// </summary>
        SerialPort _port = new SerialPort();

        private TagReceivedMethod _tagReceivedMethod = null;

        /// <summary>
        /// Shared by both GetResponse calls of a read and reset at the start of each, so the 500 ms
        /// budget applies to the header and to the body separately.
        /// </summary>
        private Stopwatch _messageWatch = new Stopwatch();

        public RfidCommunication(SerialPortSettings serialPortSettings, TagReceivedMethod tagReceivedMethod)
        {
            // A null settings object is logged and replaced by fixed defaults: COM2, 19200 baud, 8
            // data bits, no parity, one stop bit.
            if(serialPortSettings == null)
            {
                _log.Error("RfidCommunication: serialPortSettings was null!");
                serialPortSettings = new SerialPortSettings {
                    PortName = "COM2",
                    BaudRate = 19200,
                    Databits = 8,
                    Parity = Parity.None,
                    StopBits =  StopBits.One
                };
            }
            _settings = serialPortSettings;
            _tagReceivedMethod = tagReceivedMethod;
        }

        /// <summary>
        /// C# locks are reentrant for the owning thread, so SendMessage can call ReadMessage while
        /// already holding this lock.
        /// </summary>
        private object _lockThis = new object();


        public bool IsOpen
        {
            get
            {
                return _port.IsOpen;
            }
        }

        public bool Open()
        {
            lock (_lockThis)
            {
                // An already open port is an error here rather than a no-op, so callers must Close
                // before opening again.
                if (_port.IsOpen)
                    throw new ComPortAlreadyOpenException(_settings.PortName);

                _port.PortName = _settings.PortName;
                _port.BaudRate = _settings.BaudRate;
                _port.DataBits = _settings.Databits;
                _port.Parity = _settings.Parity;
                _port.StopBits = _settings.StopBits;                


                _port.ReadTimeout = 1000;
                _port.WriteTimeout = 1000;

                try
                {
                    _port.Open();
                    _port.ErrorReceived += new SerialErrorReceivedEventHandler(_port_ErrorReceived);
                    _port.PinChanged += new SerialPinChangedEventHandler(_port_PinChanged);
                }
                catch
                {
                    // Any failure in the try block is replaced by this exception, and its message
                    // names only the port.
                    throw new CannotOpenComPortException("Port " + _settings.PortName + " couldn't be opened.");
                }


                _log.Debug("RfidCommunication: {0} opened.", _settings.PortName);

                return true;
            }
        } // Open()

        void _port_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            // A pin change is reported through the same error event as a port error.
            OnErrorOccurred(new ApplicationException(_port.PortName + " had a pin change. Type: " + e.EventType));
        }

        void _port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            OnErrorOccurred(new ApplicationException(_port.PortName + " has an error of type " + e.EventType));
        }

        /// <summary>
        /// Returns false only when closing throws. A port that is already closed counts as success.
        /// </summary>
        public bool Close()
        {
            lock (_lockThis)
            {
                if (_port.IsOpen)
                {
                    Common.Utils.Debug(_log, "RfidCommunication: Closing COM port");
                    try{
                        _port.Close();
                    }
                    catch{
                        Common.Utils.Debug(_log, "RfidCommunication: COM port could not be closed");
                        return false;
                    }
                }else
                    Common.Utils.Debug(_log, "RfidCommunication: No need to close COM port - it is not open");

                return true;
            }
        } // Close()


        /// <summary>
        /// Returns the validated reply frame or null. The request must be at least 4 bytes long,
        /// because byte 3 is read as its function code.
        /// </summary>
        public byte[] SendMessage(byte[] message)
        {
            lock (_lockThis)
            {
                byte[] response = null;
                try
                {                    
                    // Clearing both buffers first keeps leftover bytes from an earlier exchange
                    // from being taken as this reply.
                    _port.DiscardOutBuffer();
                    _port.DiscardInBuffer();

                    _port.Write(message, 0, message.Length);

                    response = ReadMessage();
                    if(response == null)
                        return null;
                    
                    if(response.Length < 5) // should be at least 5 bytes; from RFID User Manual Ver 1.1/page 54ff
                    {
                        _log.Error("RfidCommunication: Response was too short ({0} bytes)", response.Length);
                        return null;
                    }

                    // For Read Block (0x86), a 6-byte reply is treated as an error frame, with
                    // byte 4 holding the error code. Null is returned whatever the code is.
                    if((message[3] == 0x86) && (response.Length == 6))
                    {
                        // PCD  ==>    (1..)0x2  0x5 0x6 0x86 0x10 0x10 0xAA
                        // RFID <== 0x1  (3..)0x3 0x4 0x6 0x86 ==>> 0x77 0x0   0x4A  B9                         
                        // See User manual 1.1 page 55. Command Read Block (0x86)
                        switch(response[4])
                        {
                            case 0x4E: // 78decimal = 0x4E = 'N'
                                _log.Error("RfidCommunication error after Read Block command: No Tag Present");
                                break;
                            case 0x46: // 70decimal = 0x46 = 'F'
                                _log.Error("RfidCommunication error after Read Block command: Read Failed");
                                break;
                            default:
                                _log.Error("Unknown RfidCommunication error after Read Block command. Response was " + BitConverter.ToString(response));
                                break;
                        }
                        return null;                        
                    }else if(_port.IsOpen == false)
                        return null;

                    if(CheckResponse(response) == false)
                    {
                        string errString = "RfidCommunication: CRC napaka v odgovoru na ukaz: " + BitConverter.ToString(response);
                        _log.Error(errString);
                        return null;
                    }

                    //PC        ==> (OK)0x2 0x5 0x6 0x82 0x10 0x10 0x2A
                    //RfidBox   <== (OK)0x1 0x3 0x3 0x82 0x00 B9
                    if((message[3] == 0x82) && response[3] == 0x83)
                    {
                        // Vse OK, ni veè potrebno preverjati
                    }else if(response[3] != message[3]) // function code is 3rd byte in message, and 4th byte in response 
                    {
                        // Apart from the accepted 0x82 to 0x83 pairing, a reply whose function
                        // code differs from the request is rejected.
                        _log.Error("RfidCommunication: request function was {0} but response function is {1}", message[3], response[3]);
                        return null;
                    }

                    // Only the 0x85 command has its status byte checked. Any code other than 0x4C,
                    // including 0x4D, is logged and makes the call return null.
                    switch(message[3])
                    {
                        case 0x85:
                            bool loginSucceded = false;                            
                            switch(response[4]) // order by most likely values to returned
                            {
                                case 0x4C: loginSucceded = true; break;
                                case 0x4E: _log.Error("RfidReader Authentication error: No Tag present or Login Failed"); break;
                                case 0x55: _log.Error("RfidReader Authentication error: Login Failed"); break;
                                case 0x45: _log.Error("RfidReader Authentication error: Invalid key format in E2PROM"); break;
                                case 0x4D: 
                                default:
                                   _log.Error("RfidReader Authentication error: Unknown error. Response was " + BitConverter.ToString(response));
                                   break;
                            }
                            if(loginSucceded == false)
                                return null;
                            break;
                        case 0x82:
                            break;

                    }


                }catch(Exception ex)
                {
                    // Exceptions from writing, reading or indexing a short message end here and
                    // produce null instead of propagating.
                    _log.ErrorException("RfidCommunication error", ex);
                    return null;
                }                
                return response;
            }
        } // SendMessage

        /// <summary>
        /// Fills the whole buffer one byte at a time and reports progress in readBytes. Returns
        /// false if the port is closed, if the 500 ms budget is passed, or if ReadByte times out or
        /// throws. The budget is checked after each stored byte, so even the final byte can cause a
        /// false result when it arrives late.
        /// </summary>
        private bool GetResponse(ref byte[] response, ref int readBytes)
        {
            if(_port.IsOpen == false) return false;
            readBytes = 0;

            _messageWatch.Reset();
            _messageWatch.Start();

            try
            {
                for (int i = 0; i < response.Length; i++)
                {
                    if(_port.IsOpen == false)
                        return false;
                    response[i] = (byte)_port.ReadByte();

                    readBytes = i + 1;

                    if(_messageWatch.ElapsedMilliseconds > MessageTimeoutMs)
                    {
                        _log.Error("RfidCommunication.GetResponse time-out: read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + " ms");
                        return false;
                    }
                }

                if(_messageWatch.ElapsedMilliseconds > 800)
                {
                    _log.Warn("RfidCommunication LONG READ TIME! GetResponse read " + readBytes + " bytes in " + _messageWatch.ElapsedMilliseconds + " ms");
                }
                return true;
            }catch(TimeoutException)
            {
                _log.Error("RfidCommunication.GetResponse TimeoutException: read " + readBytes
                    + " bytes in " + _messageWatch.ElapsedMilliseconds + " ms");
                return false;
            }
            catch(Exception ex)
            {
                _log.ErrorException("", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads data available in the serial port
        /// </summary>
        /// <returns>All data available in the serial port or null if error or empty</returns>
        private byte[] ReadMessage()
        {
            lock (_lockThis)
            {
                byte[] rcvdMessage = null;

                try
                {
                    Stopwatch watch = new Stopwatch();
                    watch.Start();


                    byte[] header = new byte[3];
                    int headerBytes = 0;
                    var res = GetResponse(ref header, ref headerBytes);
                    if(res == false)
                    {
                        _log.Error("RfidCommunication: cannot read RFID header");
                        return null;
                    }
                    // The third header byte gives the frame size minus 4. For example, 3 makes a
                    // 7-byte frame, so 4 more bytes are read. The sum is cast to byte: values 252
                    // to 254 give a negative array size, which throws and lands in the catch,
                    // while 255 gives a header-only frame.
                    byte messageLen = (byte)(header[2] + 4);

                    byte[] theRest = new byte[messageLen - 3];
                    int readBytes = 0;
                    res = GetResponse(ref theRest, ref readBytes);
                    if(res == false)
                    {
                        _log.Error("RfidCommunication: cannot read RFID response");
                        return null;
                    }

                    rcvdMessage = new byte[messageLen];

                    Array.Copy(header, rcvdMessage, 3);
                    // On success readBytes equals theRest.Length, so the frame is copied whole.
                    Array.Copy(theRest, 0, rcvdMessage, 3, readBytes);
                    

                    return rcvdMessage;
                }                  
                catch (Exception e)
                {
                    _log.ErrorException("_port.IsOpen = " + _port.IsOpen, e);
                    return null;
                }finally{
                    // The received bytes are logged as hex only when a full frame was assembled.
                    if(rcvdMessage != null)
                        _log.Debug("RfidCommunication.ReadMessage got: " + BitConverter.ToString(rcvdMessage));
                }
            }
        } // ReadMessage


        /// <summary>
        /// Each call adds another subscription, and every subscription removes itself after one
        /// delivery.
        /// </summary>
        public void ListenForTag()
        {
             _port.DataReceived += new SerialDataReceivedEventHandler(_port_DataReceived);
        }

        public void StopListeningForTag()
        {
            try
            {
                // Delegate equality compares target and method, so a fresh delegate removes the
                // earlier subscription. Removing one that is not subscribed does nothing.
                _port.DataReceived -= new SerialDataReceivedEventHandler(_port_DataReceived);
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        void _port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The handler unsubscribes before reading, so each ListenForTag yields at most one
            // delivery and further DataReceived events for the same frame do not re-enter it.
            _port.DataReceived -= new SerialDataReceivedEventHandler(_port_DataReceived);
            if(_tagReceivedMethod == null)
                _log.Error("RfidCommunication: _port_DataReceived event was received, but _tagReceivedMethod is null");
            else
            {
                _log.Debug("RfidCommunication: _port_DataReceived was activated");
                var message = ReadMessage();
                // This runs on the SerialPort event thread, and the delegate receives null when
                // ReadMessage fails.
                _tagReceivedMethod(message);
            }
        }

        /// <summary>
        /// Sums every byte except the first and the last, then takes the sum modulo 256. For 01 03
        /// 03 82 00 xx, the sum is 3+3+130+0 = 136. A message shorter than 3 bytes yields 0.
        /// </summary>
        public byte GetCRC(byte[] message)
        {
            byte CRC;

            int localSUM = 0;

            for (int i = 1; i < message.Length-1; i++)
            {
                localSUM = localSUM + message[i];
            }
            CRC = (byte) (localSUM % 256);

            return CRC;
        }

        private bool CheckResponse(byte[] response)
        {
            byte CRC = GetCRC(response);

            // The last byte of a frame is its checksum, so the sum computed over the bytes before
            // it must match that byte.
            if(CRC == response[response.Length - 1])
                return true; //CRC OK

            return false;
        }

        /// <summary>
        /// Callback type that receives the frame read after a DataReceived event, or null if the
        /// read failed.
        /// </summary>
        public delegate void TagReceivedMethod(byte[] message);


    } // class
}
