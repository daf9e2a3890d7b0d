/*
 * Polls an RFID reader on a fixed serial port from a background thread and raises CardSwiped for
 * each decoded card number. StartListening opens the port and starts ReadCycle. ReadCycle
 * repeatedly writes a poll frame and reads the reply through WaitForResponse. On a tag-ready reply
 * it waits on an event signalled by Port_DataReceived, then reads the card frame. Every frame has
 * a size byte at index 2, is that value plus 4 bytes long and ends with a GetCRC checksum.
 * StopListening clears the shared _isListening flag, which also wakes a waiting ReadCycle.
 * WriteKeyToEprom pauses listening around its own exchange.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.IO;
using System.Threading;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Sound;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using System.Diagnostics;


namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid
{
    public class RfidReader : IRfidReader
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Used as the write timeout, as the reply timeout that ReadCycle and SendMessage pass to
        /// WaitForResponse, and as the pause after a card is reported.
        /// </summary>
        private const int TimerInterval = 1000;
        private const int MaximumErrorTolerance = 10;

        /// <summary>
        /// Guards only the IsListening setter, so the flag change and the release of the wait
        /// handle happen together.
        /// </summary>
        object _lockThis = new object();
        /// <summary>
        /// One SerialPort instance is reused by every Open and Close call, including those made by
        /// WriteKeyToEprom.
        /// </summary>
        SerialPort _port = new SerialPort();
        /// <summary>
        /// Released either by Port_DataReceived when card data arrives or by setting IsListening to
        /// false; ReadCycle waits on it with no timeout.
        /// </summary>
        AutoResetEvent _dataReceivedHandle = new AutoResetEvent(false);
        /// <summary>
        /// Compared with the current thread when a ReadCycle ends, so only the most recently
        /// started cycle clears IsListening.
        /// </summary>
        Thread _readCycleThread = null;

        RfidCardType _supportedCardType = RfidCardType.Mifare;

        public event EventHandler<ErrorEventArgs> ErrorOccurred;
        /// <summary>
        /// Runs on whatever thread reports the error, usually the ReadCycle thread or the serial
        /// port's event thread, so subscribers cannot assume a particular thread.
        /// </summary>
        private void OnErrorOccurred(Exception ex)
        {
            if (ex is ThreadAbortException)
                return;     // normal end of thread - no need to notify subscribers

            if (ErrorOccurred != null)
            {
                ErrorOccurred(this, new ErrorEventArgs { Exception = ex });
            }
        }

        /// <summary>
        /// StartListening and WriteKeyToEprom both open this port with 19200 baud, 8 data bits, no
        /// parity and one stop bit.
        /// </summary>
        private const string ComPort = "COM2";

        public event EventHandler<CardSwipedArgs> CardSwiped;
        private void OnCardSwiped(string cardNumber)
        {
            if (CardSwiped != null)
            {
                CardSwiped(this, new CardSwipedArgs { CardNumber = cardNumber });
            }
        }

        /// <summary>
        /// Serialises StartListening with the end of a ReadCycle, so a finishing cycle cannot clear
        /// the flag of a start that is in progress.
        /// </summary>
        object _lockStartListening = new object();
        bool _isReadCycleRunning = false;
        object _readCycleLock = new object();

        object _lockDataReceived = new object();
        /// <summary>
        /// True only while ReadCycle is about to block or is blocked in WaitOne, so a DataReceived
        /// event at any other time does not signal the handle.
        /// </summary>
        bool _enableDataReceived = false;

        bool _isListening = false;
        /// <summary>
        /// Started in ReadCycle just before ReadPetrolCardNumber and stopped there after a
        /// successful read, to time the petrol read sequence.
        /// </summary>
        Stopwatch _petrolReadingTime = new Stopwatch();
        
        /// <summary>
        /// Read or write request to EPROM was triggered.
        /// </summary>
        object _lockWritingToEprom = new object();

        #region Public Methods
        /// <summary>
        /// Only stores the card type, which decides in ReadCycle how a card number is extracted;
        /// the port is not opened until StartListening.
        /// </summary>
        public RfidReader(RfidCardType supportedCardType)
        {
            try
            {
                _supportedCardType = supportedCardType;
            }
            catch (Exception ex)
            {
                _log.ErrorException("Can't read SupportedRfidCardType", ex);
            }
        }

        /// <summary>
        /// Opens COM port for communication
        /// </summary>
        /// <param name="portName">Name of port, that is used for communication. (ex. "COM1")</param>
        private bool Open(string portName, int baudRate,
            int databits, Parity parity, StopBits stopBits)
        {
            if (_port.IsOpen)
                throw new ComPortAlreadyOpenException(portName);

            // nastavim ime serijskega vmesnika
            _port.PortName = portName;
            // hitrost prenosa
            _port.BaudRate = baudRate;
            // 8 podatkovnih bitov
            _port.DataBits = databits;
            // ni paritete
            _port.Parity = parity;
            // en stop bit
            _port.StopBits = stopBits;
            // timeout pri branju
            _port.ReadTimeout = 2000;
            // timeout pri pisanju
            _port.WriteTimeout = TimerInterval;
            // odpri vmesnik
            try
            {
                _port.Open();
                _port.ErrorReceived += new SerialErrorReceivedEventHandler(_port_ErrorReceived);
                _port.PinChanged += new SerialPinChangedEventHandler(_port_PinChanged);
            }
            catch
            {
                throw new CannotOpenComPortException("Porta " + portName + " ni bilo mogoče odpreti.");
            }

            return true;
        }

        /// <summary>
        /// Any change on a control line is reported to subscribers as an error.
        /// </summary>
        void _port_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            OnErrorOccurred(new ApplicationException(_port.PortName + " had a pin change. Type: " + e.EventType));
        }

        void _port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            OnErrorOccurred(new ApplicationException(_port.PortName
                + " has an error of type " + e.EventType));
        }

        /// <summary>
        /// Close serial port
        /// </summary>
        private bool Close()
        {
            if (_port.IsOpen)
            {
                Utils.Debug(_log, "RFID: Closing COM port");
                try
                {
                    _port.Close();
                }
                catch
                {
                    Utils.Debug(_log, "RFID: COM port could not be closed");
                    return false;
                }

            }
            else
                Utils.Debug(_log, "RFID: No need to close COM port - it is not open");

            return true;
        }

        /// <summary>
        /// Under _lockStartListening, returns true at once if already listening; otherwise opens
        /// the port and starts a new background ReadCycle thread. An exception while opening or
        /// starting is reported through ErrorOccurred and sets IsListening back to false.
        /// </summary>
        public bool StartListening(string reason)
        {
            lock (_lockStartListening)
            {
                if (IsListening)
                    return true;

                try
                {
                    Utils.Debug(_log, "RfidReader.StartListening reason: " + reason);

                    try
                    {
                        // Set before the thread starts because ReadCycle's loop runs only while
                        // the flag is true.
                        IsListening = true;

                        bool ok = false;
                        try
                        {
                            ok = Open(RfidReader.ComPort, 19200, 8, Parity.None, StopBits.One);
                        }
                        catch (ComPortAlreadyOpenException)
                        {
                            // A port still open from earlier use is closed and opened once more;
                            // if that second attempt throws, the catch below handles it.
                            Close();
                            ok = Open(RfidReader.ComPort, 19200, 8, Parity.None, StopBits.One);
                        }

                        if (!ok)
                        {
                            var ex = new CannotOpenComPortException("Could not open port COM2");
                            OnErrorOccurred(ex);
                            return false;
                        }

                        _log.Debug("Creating thread for ReadCycle");
                        ThreadStart ts = new ThreadStart(this.ReadCycle);
                        _readCycleThread = new Thread(ts);
                        _readCycleThread.IsBackground = true;       // pomembno: background nit se bo umorila ob koncu aplikacije - foreground nit pa bo obviala konec
                        _readCycleThread.Start();

                    }
                    catch (Exception ex)
                    {
                        IsListening = false;
                        OnErrorOccurred(ex);
                    }
                }
                catch (Exception ex)
                {
                    _log.ErrorException("", ex);
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Reads are not locked. Setting it to false also releases _dataReceivedHandle, so a
        /// ReadCycle blocked in WaitOne wakes, sees the flag and returns.
        /// </summary>
        public bool IsListening
        {
            get
            {
                return _isListening;
            }

            private set
            {
                lock (_lockThis)
                {
                    _isListening = value;
                    if (!_isListening)
                        _dataReceivedHandle.Set();
                }
            }
        }

        /// <summary>
        /// The 200 ms pause gives ReadCycle time to see the cleared flag before the port is closed.
        /// </summary>
        public void StopListening(string reason)
        {
            _log.Info("RfidReader.StopListening reason: " + reason);

            IsListening = false;
            Thread.Sleep(200);

            Close();
        }

        /// <summary>
        /// This publisher method performs card reading and if a card is swiped 
        /// the card number is forwarded to subscribers (via CardSwiped event)
        /// </summary>
        private void ReadCycle()
        {
            // An overlapping call is only logged; the lock below makes the second cycle wait until
            // the first one releases _readCycleLock.
            if (_isReadCycleRunning)
            {
                _log.Error("ReadCycle was called while ReadCycle was already running");
                // but we continue anyway
            }

            lock (_readCycleLock)
            {
                _isReadCycleRunning = true;

                Utils.Info(_log, "ReadCycle - start");

                try
                {

                    int crcErrorCount = 0; // stevec zaporednih CRC napak
                    int incorrErrorCount = 0; // stevec odgovorov z vsaj eno napako

                    // Drops stale bytes from an earlier session so the first reply read belongs to
                    // the first poll.
                    _port.DiscardOutBuffer();
                    _port.DiscardInBuffer();

                    while (this._isListening)
                    {
                        if (!_port.IsOpen)
                        {
                            OnErrorOccurred(new ComPortNotOpenException());
                            return;
                        }

                        // The last byte is the GetCRC checksum of the bytes after the header: 0x00
                        // + 0x01 + 0x82 = 0x83.
                        byte[] listenCommand = { (byte)0xFF, (byte)0x00, (byte)0x01, (byte)0x82, (byte)0x83 };

                        try
                        {
                            // izvedi pošiljanje ukaza
                            _port.Write(listenCommand, 0, listenCommand.Length);

                            // počakaj na odziv
                            byte[] response = this.WaitForResponse(TimerInterval, true);

                            // WaitForResponse returns null on timeout, on a read error or once
                            // listening stops, so the loop polls again or ends.
                            if (response == null)
                            {
                                // Unsuccessful read (either exception or we are not listening)
                                continue;
                            }

                            if (!this._isListening)     // the only thing that stops us from stuffing the wait handle after card is detected
                                return;

                            // preveri če je response ok
                            if (CheckResponse(response))
                                crcErrorCount = 0; // vrednost je OK, resetiraj staro vrednost
                            else
                            {
                                string msg = "CRC napaka v odgovoru na ukaz: " + BitConverter.ToString(response);

                                _log.Error(msg);

                                // Counts consecutive mismatches only; the sixth in a row ends
                                // ReadCycle, and any good checksum resets the count.
                                crcErrorCount++;
                                // morebiti je prišlo do napake pri prenosu
                                if (crcErrorCount > 5)
                                {
                                    // to je najbrž fatalna napaka
                                    OnErrorOccurred(new ApplicationException(crcErrorCount + " zaporednih CRC napak"));
                                    return;
                                }

                                continue;
                            }

                            // Byte 3 echoes the command. 0x82 and 0x83 are the only values treated
                            // as the reply to the poll; anything else counts as a wrong-format
                            // reply.
                            if (response[3] == 0x82 || response[3] == 0x83)     // The usual case - result of "GetWaitingStatus (Pre-Request)" 
                            {
                                // nismo dobili CRC napake
                                incorrErrorCount = 0;

                                // Clear a signal left by an earlier stop before checking the flag.
                                _dataReceivedHandle.Reset();

                                if (!this._isListening)
                                    return;

                                // Tag is ready to be read
                                if (_port.BytesToRead == 0)     // pogosto je odgovor že v medpomnilniku (brez čakanja na 'DataReceived')
                                {
                                    // Port_DataReceived detaches this handler itself after it
                                    // signals the wait handle.
                                    _port.DataReceived += new SerialDataReceivedEventHandler(Port_DataReceived);

                                    Utils.Debug(_log, "_port.DataReceived event handler added");
                                    _enableDataReceived = true;

                                    // No timeout: only card data or a stop releases this wait.
                                    _dataReceivedHandle.WaitOne();       // waits until a card is presented
                                    _enableDataReceived = false;

                                    if (this._isListening)
                                        Utils.Debug(_log, "_dataReceivedHandle was activated!");
                                    else
                                        return;
                                }
                                else
                                    Utils.Debug(_log, "Card data is already available");

                                if (this._isListening)
                                {
                                    string cardNumber = "";

                                    try
                                    {
                                        // Each byte read here waits at most the 2-second
                                        // ReadTimeout; a timeout goes to the catch below, which
                                        // reports it and ends ReadCycle.
                                        byte[] firstThreeBytes = this.ReadFirstThreeBytes("After Port_DataReceived");
                                        // Total frame size is the size byte plus 4; a size byte of
                                        // 7 gives an 11-byte frame.
                                        byte totalLength = (byte)(firstThreeBytes[2] + 4);
                                        byte[] data = new byte[totalLength];

                                        Array.Copy(firstThreeBytes, data, 3);

                                        // short reading time when using offline or protype NT rfid reader
                                        for (int i = 3; i < totalLength; i++)
                                        {
                                            data[i] = (byte)_port.ReadByte();
                                        }
                                        Utils.Info(_log, "Everything read: " + BitConverter.ToString(data));

                                        // A frame under 7 bytes leaves cardNumber empty, so no
                                        // event is raised and polling resumes.
                                        if (totalLength < 7)
                                        {
                                            Utils.Debug(_log, "RfidReader.ReadCycle: totalLength < 7");
                                        }
                                        else
                                        {
                                            // use different method for reading cards for each reader type
                                            if (_supportedCardType == RfidCardType.Petrol)
                                            {
                                                _petrolReadingTime.Reset();
                                                _petrolReadingTime.Start();
                                                // For petrol cards the frame just read only serves
                                                // as the trigger; the number comes from the further
                                                // exchanges in ReadPetrolCardNumber.
                                                cardNumber = ReadPetrolCardNumber();
                                            }
                                            else if (_supportedCardType == RfidCardType.Mifare
                                                || _supportedCardType == RfidCardType.OfflineNT)
                                            {
                                                Utils.Debug(_log, "Everything OK: TotalLength = " + totalLength);

                                                // extract the payload of the TX message (omits command, length and CRC)
                                                byte[] cardIdBytes = new byte[totalLength - 6];
                                                for (int i = 0; i < cardIdBytes.Length; i++)
                                                {
                                                    cardIdBytes[i] = data[5 + i];
                                                }

                                                // The byte-to-text conversion follows the encoding
                                                // set in the station settings.
                                                cardNumber = RfidUtils.TagIdToString(cardIdBytes, 
                                                    ChStatSettings.Current.RfidTagEncoding);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any failure while reading the card ends ReadCycle; the
                                        // finally block then clears IsListening for this thread,
                                        // so listening has to be started again.
                                        _log.ErrorException("", ex);
                                        OnErrorOccurred(ex);
                                        return;
                                    }

                                    // broadcast the swiped card number to listeners (controller)
                                    if (!String.IsNullOrEmpty(cardNumber))
                                    {
                                        // Subscribers run synchronously on the read thread, so
                                        // polling pauses until they return.
                                        SoundHelper.ShortBeep(1);
                                        OnCardSwiped(cardNumber);

                                        // wait some amount before next reading
                                        if (this._isListening)
                                            Thread.Sleep(TimerInterval);
                                    }

                                } // if isListening
                            }
                            else
                            {
                                // Counts consecutive replies with an unexpected command byte; the
                                // sixth in a row ends ReadCycle.
                                incorrErrorCount++;
                                string msg = "Odgovor na ukaz je v napačnem formatu: " + BitConverter.ToString(response);
                                _log.Error(msg);

                                if (incorrErrorCount > 5)
                                {
                                    // to je najbrž fatalna napaka
                                    OnErrorOccurred(new ApplicationException(incorrErrorCount + " zaporednih odgovorov v napačnem formatu (RFID)"));
                                    return;
                                }
                                continue;
                            }

                        }
                        catch (Exception ex)
                        {
                            // Errors from a single pass, such as a write timeout, are reported and
                            // the loop carries on while listening is still on.
                            _log.ErrorException("Napaka v branju.", ex);
                            OnErrorOccurred(ex);
                        }
                    }

                }
                catch (Exception ex)
                {
                    _log.ErrorException("Napaka v branju.", ex);
                    OnErrorOccurred(ex);
                    return;
                }
                finally
                {
                    // Only the thread that StartListening last created clears IsListening, so an
                    // old cycle that ends late cannot stop a newer one.
                    _isReadCycleRunning = false;

                    lock (_lockStartListening)
                    {
                        if (_readCycleThread == Thread.CurrentThread)
                            IsListening = false;
                    }

                    Utils.Info(_log, "ReadCycle - end");
                }
            }

        }

        /// <summary>
        /// Runs on the serial port's event thread. It signals only while ReadCycle has enabled it
        /// and bytes are waiting, then detaches itself. Removing a new delegate instance works
        /// because delegates to the same method and target compare equal.
        /// </summary>
        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // notify waiting threads
            lock (_lockDataReceived)
            {
                if (_enableDataReceived && _port.BytesToRead > 0)
                {
                    _enableDataReceived = false;

                    Utils.Info(_log, "Port_DataReceived. BytesToRead: " + _port.BytesToRead);
                    _port.DataReceived -= new SerialDataReceivedEventHandler(Port_DataReceived);
                    Utils.Debug(_log, "_port.DataReceived event handler removed");
                    _dataReceivedHandle.Set();
                }
            }
        }

        /// <summary>
        /// Extract the response from the second byte up to the last (one for data length, one for command, two for crc, xf for payload)
        /// Parse the answer and write data out of it
        /// </summary>
        private byte[] WaitForResponse(double timeout, bool onlyWaitIfListening)
        {
            // Busy-polls BytesToRead without sleeping until data arrives, then reads one whole
            // frame by its size byte. A timeout of 0 or less waits without limit. An expired
            // timeout, a read timeout or any other exception is logged and gives null, as does a
            // stop when onlyWaitIfListening is true.
            byte[] response = null;
            int idx = 0;
            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                int bytesAvailable = 0;
                while (bytesAvailable == 0)
                {
                    if (!this.IsListening && onlyWaitIfListening)
                        return null;

                    if (timeout > 0 && sw.ElapsedMilliseconds > timeout)
                    {
                        sw.Stop();
                        throw new ApplicationException("Branje RFID: čas za odgovor je potekel.");
                    }

                    bytesAvailable = _port.BytesToRead;
                }

                sw.Stop();

                // prve tri prebrane vrednosti zapišemo v polje
                // 1 = HEADER
                // 2 = ID
                // 3 = DATALEN
                byte[] firstThreeBytes = this.ReadFirstThreeBytes("WaitForResponse");

                // izračun preostalega števila prejetih bytov
                byte totalLength = (byte)(firstThreeBytes[2] + 4);
                // inicializacija tabele za celoten sporočilo
                response = new byte[totalLength];
                // originalni del prebranih vrednosti zapišemo v polje
                Array.Copy(firstThreeBytes, response, 3);

                // Kept outside the loop so the finally block can log how many bytes were read
                // before a failure.
                idx = 3;

                for (; idx < totalLength; idx++)
                {
                    response[idx] = (byte)_port.ReadByte();
                }

                return response;
            }
            catch (Exception ex)
            {
                _log.ErrorException("IsListening = " + IsListening + ", onlyWaitIfListening = " + onlyWaitIfListening, ex);
                return null;
            }
            finally
            {
                if (response != null)
                    Utils.Debug(_log, "RFID buffer: " + BitConverter.ToString(response));

                Utils.Debug(_log, "RFID buffer idx: " + idx);
            }
        }

        /// <summary>
        /// Pošlje zahtevo za avtorizacijo in branje, vrne naslednji 19 registrov
        /// </summary>
        /// <returns></returns>
        public string ReadPetrolCardNumber()
        {
            // Runs four exchanges in order, an authenticate then a read block, twice, and each one
            // needs an exact reply length. It builds a 19-character ASCII number from 16 bytes of
            // the first block and 3 of the second. Any failed exchange makes it return an empty
            // string. The last byte of this frame is the checksum of bytes 1 to 5: 0x00 + 0x03 +
            // 0x85 + 0x01 + 0x10 = 0x99.
            byte[] iso15693AuthAndRead = { 0xFF, 0x00, 0x03, 0x85, 0x01, 0x10, 0x99 };
            byte[] response;
            byte[] cardNumberBytes = new byte[19];
            bool ok = true;

            try
            {
                response = SendMessage(iso15693AuthAndRead, 6, true);
                if (response == null)
                {
                    ok = false;
                }
                else
                {
                    byte[] iso15693ReadBlock = { 0xFF, 0x00, 0x02, 0x86, 0x01, 0x89 };
                    byte[] response1 = SendMessage(iso15693ReadBlock, 22, true);
                    if (response1 == null)
                        ok = false;
                    else
                    {
                        // A 22-byte reply holds 16 data bytes at offsets 5 to 20, just before its
                        // checksum byte.
                        Array.Copy(response1, 5, cardNumberBytes, 0, 16);
                        // bere od naslova 14 dalje da se izgiba prehodu na nov key za prenosljivost
                        byte[] iso15693AuthAndRead3 = { 0xFF, 0x00, 0x03, 0x85, 0x02, 0x10, 0x9a };
                        byte[] response2 = SendMessage(iso15693AuthAndRead3, 6, true);
                        if (response2 == null)
                            ok = false;
                        else
                        {
                            byte[] iso15693ReadBlock3 = { 0xFF, 0x00, 0x02, 0x86, 0x02, 0x8a };
                            byte[] response3 = SendMessage(iso15693ReadBlock3, 22, true);
                            if (response3 == null)
                                ok = false;
                            else
                                Array.Copy(response3, 5, cardNumberBytes, 16, 3);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("Napaka v branju.", ex);
                OnErrorOccurred(ex);
            }

            if (ok)
            {
                _petrolReadingTime.Stop();
                Console.WriteLine("Reading time: " + _petrolReadingTime.ElapsedMilliseconds);
                // ASCII decoding turns any byte above 127 into '?' and keeps zero bytes as
                // characters, so the result is never empty when ok is true.
                string stringId = System.Text.Encoding.ASCII.GetString(cardNumberBytes, 0, cardNumberBytes.Length);
                return stringId;
            }
            else
            {
                return "";
            }

        }

        /// <summary>
        /// Pošlje ukaz in vrne odgovor
        /// </summary>
        /// <returns></returns>
        private byte[] SendMessage(byte[] message, int requiredResponseLength, bool onlyWhileListening)
        {
            // Writes the frame and accepts the reply only if it has the required length and, when
            // asked, arrives while still listening. The checksum must match and byte 3 must echo
            // the command byte. For 0x85, byte 4 must also be 0x4C. Any failed check or exception
            // gives null after logging.
            byte[] response = null;

            try
            {
                // izvedi pošiljanje ukaza
                _port.Write(message, 0, message.Length);

                // počakaj na odziv
                response = this.WaitForResponse(TimerInterval, onlyWhileListening);

                if (response == null)
                    return null;            // Read unsuccessful

                if (response.Length != requiredResponseLength)
                {
                    // A 6-byte reply to 0x86 is an error status; byte 4 carries the code that is
                    // logged.
                    if (message[3] == 0x86
                        && response.Length == 6)
                    {
                        switch (response[4])
                        {
                            case 0x4E:
                                _log.Error("RfidReader error after Read Block command: No Tag Present");
                                break;
                            case 0x46:
                                _log.Error("RfidReader error after Read Block command: Read Failed");
                                break;
                            default:
                                _log.Error("Unknown RfidReader error after Read Block command. Response was "
                                    + BitConverter.ToString(response));
                                break;
                        }
                    }
                    else
                    {
                        _log.Error("RfidReader error: response to command "
                            + BitConverter.ToString(message)
                            + " was of wrong length. Response was "
                            + BitConverter.ToString(response));
                    }

                    return null;            // We await a response of defined length
                }

                // A reply that arrives after listening stopped is discarded when the caller asked
                // for that.
                if (!this._isListening &&
                    onlyWhileListening)
                    return null;

                if (!CheckResponse(response))
                {
                    string msg = "CRC napaka v odgovoru na ukaz: " + BitConverter.ToString(response);
                    _log.Error(msg);
                    return null;        // CRC check failed
                }

                if (response[3] != message[3])
                    return null;            // Response at the wrong format

                // Check operation-dependent error conditions
                if (message[3] == 0x85)     // AUTHENTICATE SECTOR KEY
                {
                    bool success = false;
                    switch (response[4])
                    {
                        case 0x4C:      // 'L' = Login Success
                            success = true;
                            break;
                        case 0x4E:
                            _log.Error("RfidReader Authentication error: No Tag present or Login Failed");
                            break;
                        case 0x55:
                            _log.Error("RfidReader Authentication error: Login Failed");
                            break;
                        case 0x45:
                            _log.Error("RfidReader Authentication error: Invalid key format in E2PROM");
                            break;
                        // 0x4D has no statements of its own and falls through to default, so it
                        // too is logged as unknown and fails.
                        case 0x4D:
                            // Card operation mode was sucessfully sent with Set Reader Operation mode command 
                            // (always needed after reset of RFID reader)
                        default:
                            _log.Error("RfidReader Authentication error: Unknown error. Response was " + BitConverter.ToString(response));
                            break;
                    }

                    if (!success)
                        return null;
                }

                // No error occured --> return with message received
            }
            catch (Exception ex)
            {
                _log.ErrorException("Napaka v branju.", ex);
                return null;
            }

            return response;
        }

        /// <summary>
        /// Metoda za "debug" namene, glej logiranje v FRM konstruktorju
        /// </summary>
        public void TestOnErrorOccurred()
        {
            // Raises ErrorOccurred on the caller's thread with a fixed test exception.
            OnErrorOccurred(new ApplicationException("Testing OnErrorOccurred"));
        }

        /// <summary>
        /// SEC SET KEY. The 6 byte key is sent to the Reader and stored in an IVT. Two IVTs are possible
        /// The first being reserved for TYPE B MIFARE cards. Type A cards use the second location, reached by using option = BBh
        ///  
        /// PC-> FF 00 09 8C 00 01 OPT FF FF FF FF FF FF
        /// (SCT DATA OMITTED IF NOT OPTION= 00)
        /// 
        /// RESPONSE
        /// FF 00 02 8C 40 CC
        ///  
        /// </summary>
        public bool WriteKeyToEprom(byte sector, bool isTypeA, byte[] key)
        {
            // Stops listening if it was on, reopens the port and sends the key frame up to twice.
            // In finally it closes the port and restarts listening if it had been running. Returns
            // true only when a reply passed SendMessage's checks; a key that is null or not 6
            // bytes gives false after the same cleanup.
            lock (_lockWritingToEprom)
            {
                bool listening = this.IsListening;

                if (listening)
                    this.StopListening("WriteKeyToEprom");

                byte[] response = null;

                bool ok = false;
                try
                {
                    try
                    {
                        try
                        {
                            ok = Open(RfidReader.ComPort, 19200, 8, Parity.None, StopBits.One);
                        }
                        catch (ComPortAlreadyOpenException)
                        {
                            Close();
                            ok = Open(RfidReader.ComPort, 19200, 8, Parity.None, StopBits.One);
                        }

                        if (!ok)
                        {
                            Exception ex = new CannotOpenComPortException("Porta COM2 ni bilo mogoče odpreti.");
                            OnErrorOccurred(ex);
                            return false;
                        }

                        // isTypeA selects 0xAA, otherwise 0xBB is sent in byte 5.
                        byte sectorInfo = (byte)(isTypeA ? 0xAA : 0xBB);

                        // 13 bytes: the key goes to offsets 6 to 11 and offset 12 takes the
                        // checksum; the size byte 0x09 plus 4 matches this length.
                        byte[] message = { 0xFF, 0x00, 0x09, 0x8C, sector, sectorInfo,
                                           0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                         };

                        // send key only if byte[] key has correct length
                        if (key != null && key.Length == 6)
                        {
                            Array.Copy(key, 0, message, 6, 6);
                        }
                        else
                        {
                            return false;
                        }

                        message[message.Length - 1] = this.GetCRC(message);

                        // False because listening was stopped above, so a cleared flag must not
                        // discard the reply.
                        response = SendMessage(message, 6, false);

                        if (response == null)       // try again (RFID reader sometimes first returns invalid key format error in response)
                            response = SendMessage(message, 6, false);
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("", ex);
                    }
                }
                finally
                {
                    // Runs on each exit, including the early returns above.
                    this.Close();
                    if (listening)
                        this.StartListening("Write key to EPROM");
                }

                if (response == null)
                    return false;

                return true;
            }
        }

        #endregion

        #region Private methods

        /// <summary>"
        /// Berem prva 3 možna loka oz. lahko bi tudi samo IDcode in BufferSize. ScanMode
        /// izpustim, ker nih ne potrebujem ob vsakem delovanju (Response, ko rabim
        /// podatek o RF stanju, ki pa mi ni potrebno pament.
        /// wait for 3 first bytes
        /// </summary>
        /// <returns></returns>
        private byte[] ReadFirstThreeBytes(string debugSource)
        {
            // Blocks for three bytes, each bounded by the port's 2-second ReadTimeout. A
            // TimeoutException is not caught here; it reaches the caller after the elapsed time is
            // logged.
            byte[] firstThreeBytes = new byte[3];
            Stopwatch sw = new Stopwatch();

            sw.Start();
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    firstThreeBytes[i] = ((byte)_port.ReadByte());
                }
            }
            finally
            {
                sw.Stop();
                Utils.Debug(_log, "RFID three-byte reading time: " + sw.ElapsedMilliseconds);
            }

            return firstThreeBytes;
        }

        /// <summary>
        /// Sums every byte except the first and the last, modulo 256, so it can fill the last byte
        /// of an outgoing frame or check a received one. For 0xFF 0x00 0x02 0x86 0x01 0x89: 0x00 +
        /// 0x02 + 0x86 + 0x01 = 0x89.
        /// </summary>
        private byte GetCRC(byte[] message)
        {
            byte crc;

            // get length of message
            int sum = 0;
            for (int i = 1; i < message.Length - 1; i++)
            {
                sum = sum + message[i];
            }

            crc = (byte)(sum % 256);
            return crc;
        }

        /// <summary>
        /// True when the frame's last byte equals GetCRC of the same frame.
        /// </summary>
        private bool CheckResponse(byte[] response)
        {
            byte crc = GetCRC(response);

            if (crc == response[response.Length - 1]) //ce ujema crc,
                return true; //potem je responsa v redu
            else
                return false; //sicer false
        }
        #endregion

    }

    /// <summary>
    /// Raised through ErrorOccurred by ReadCycle when it finds the port closed while still
    /// listening.
    /// </summary>
    class ComPortNotOpenException : ApplicationException
    {
        public ComPortNotOpenException()
            : base("COM port ni odprt.")
        {
        }
    }

}
