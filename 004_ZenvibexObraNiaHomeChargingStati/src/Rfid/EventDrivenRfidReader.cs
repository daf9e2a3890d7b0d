namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid
{
	using System;
	using System.Diagnostics;
	using System.Text;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using Zenvibex.ObraNia.ChargingStation.Common.Dal;
	using Zenvibex.ObraNia.HomeChargingStation.Common;
	using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
	using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Sound;

	/// <summary>
	/// Wraps the serial RFID reader: sends a seek command, listens for a tag and raises CardSwiped
	/// with the decoded number, or ErrorOccurred after repeated failures.
	/// </summary>
	public class EventDrivenRfidReader : IRfidReader
	{
		public event EventHandler<ErrorEventArgs> ErrorOccurred;
		private void OnErrorOccurred(Exception ex)
		{
			// Stopping first closes the port before handlers run, so a handler may call
			// StartListening on a closed reader.
			StopListening("OnErrorOccurred");

			// The count is reset so the next listening session starts with the full tolerance.
			_errorCount = 0;
			if (ErrorOccurred != null)
			{
				ErrorOccurred(this, new ErrorEventArgs() { Exception = ex });
			}
		}

		public event EventHandler<CardSwipedArgs> CardSwiped;
		private void OnCardSwiped(string cardNumber)
		{
			if (CardSwiped != null)
			{
				CardSwiped(this, new CardSwipedArgs() { CardNumber = cardNumber });
			}
		}
		#region Constants

		private const int RetryIntervalMs = 60000; // 1 minuta

		/// <summary>
		/// Ta konstanta določi koliko zaporednih napak v branju lahko bo RFID bralnik še zanemaril, 
		/// preden v aplikaciji prikaže opozorilo, da ga ni mogoće brati: pojav izjave 'OnErrorOccurred'.
		/// </summary>
		private const int MaximumErrorTolerance = 5;

		/// <summary>
		/// COM Port za RFID bralnik.
		/// </summary>
		private const string ComPort = "COM2";

		#endregion Constants

		#region Private fields

		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
		private RfidCommunication _rfidPort;
		private object _lockIsListening = new object(); // za metodo set za lastnost IsListening
		private object _lockThis = new object(); // za metode public
		private bool _isListening = false;
		private RfidCardType _supportedCardType = 0;

		/// <summary>
		/// Števec uporabljen pri neuspešnem branju. 
		/// Če je Štev. napak manjši od omejitve napak, potem se ukaz ponovno pošlje k RF bralniku.
		/// </summary>
		private int _errorCount = 0;

		/// <summary>
		/// Stopwatch za merjenje časa, ki preteče med branjem kartic.
		/// </summary>
		private Stopwatch _petrolReadingTime = new Stopwatch();
		private System.Threading.Timer _restartListeningTimer = null;

		#endregion Private fields

		/// <summary>
		/// Get/Set odgovorna za property IsListening. 
		/// Set se zaklene, s tem je onemogočeno sočasno pisanje v lastnost.
		/// </summary>
		public bool IsListening
		{
			get
			{
				return _isListening;
			}

			private set
			{
				lock (_lockIsListening)
				{
					_isListening = value;
				}
			}
		}

		/// <summary>
		/// Sestavi EventDrivenRfidReader za podano vrsto kartice. 
		/// Bralnik je priključen na COM2.
		/// </summary>
		/// <param name="supportedCardType">
		/// vrsta kartice, ki jo podpira ta EventDrivenRfidReader
		/// </param>
		public EventDrivenRfidReader(RfidCardType supportedCardType)
		{
			// When construction fails, _rfidPort stays null and the later calls throw, which
			// StartListening catches and logs.
			try
			{
				SerialPortSettings settings = new SerialPortSettings()
				{
					PortName = ComPort,
					BaudRate = 19200,
					Databits = 8,
					Parity = System.IO.Ports.Parity.None,
					StopBits = System.IO.Ports.StopBits.One
				};


				_rfidPort = new RfidCommunication(settings, TagReceived);
				_rfidPort.ErrorOccurred += new EventHandler<RfidCommunication.ErrorEventArgs>(RfidPort_ErrorOccurred);
				_supportedCardType = supportedCardType;

			}
			catch (Exception ex)
			{
				_log.ErrorException("Can't read SupportedRfidCardType", ex);
			}
		}

		void RfidPort_ErrorOccurred(object sender, RfidCommunication.ErrorEventArgs e)
		{
			OnErrorOccurred(e.Exception);
		}

		/// <summary>
		/// Začne poslušati RFID bralnik. 
		/// Če vrat ni mogoče odpreti, se ponovni poskus izvede po RetryIntervalMs.
		/// </summary>
		public bool StartListening(string reason)
		{
			lock (_lockThis)
			{
				if (IsListening)
				{
					// A second start is treated as a restart so that the port and the listening
					// state start fresh.
					_log.Warn("EventDrivenRfidReader.StartListening was called, but IsListening was already true. Stopping and the restarting...");
					this.StopListening("EventDrivenRfidReader.StartListening was called, but IsListening was already true. Stopping and the restarting...");
				}

				if (StartListeningPrivate(reason))
				{
					if (_restartListeningTimer != null)
						_restartListeningTimer.Change(-1, -1);
					return true;
				}

				_log.Debug("EventDrivenRfidReader: scheduled RetryStartListening in {0} ms", RetryIntervalMs);
				// One timer is reused; Change restarts its countdown instead of adding a second
				// timer.
				if (_restartListeningTimer == null)
					_restartListeningTimer = new System.Threading.Timer(RetryStartListening, null, RetryIntervalMs, RetryIntervalMs);
				else
					_restartListeningTimer.Change(RetryIntervalMs, RetryIntervalMs);
				return false;
			} // lock
		}

		/// <summary>
		/// Poskus ponovnega odpiranja z Com porte
		/// </summary>
		/// <param name="notUsed"></param>
		private void RetryStartListening(object notUsed)
		{
			try
			{
				// The timer is paused while the port is being opened so that a slow attempt cannot
				// overlap the next tick; it is armed again only on failure.
				_restartListeningTimer.Change(-1, -1);
				bool success = StartListeningPrivate("Retrying...");
				if (!success)
					_restartListeningTimer.Change(RetryIntervalMs, RetryIntervalMs);
			}
			catch (Exception ex)
			{
				_log.ErrorException("", ex);
			}
		}

		/// <summary>
		/// Privatna metoda je neodvisena od lock, ki je v javni metodi StartListening
		/// </summary>
		/// <param name="reason">zakaj je bila metoda klicana</param>
		/// <returns>Ali je inicializacija uspela</returns>
		private bool StartListeningPrivate(string reason)
		{
			try
			{
				Utils.Debug(_log, "EventDrivenRfidReader.StartListeningPrivate reason: " + reason);
				bool isPortOpen = _rfidPort.IsOpen;
				try
				{
					if (!isPortOpen)
						isPortOpen = _rfidPort.Open();
				}
				catch (ComPortAlreadyOpenException)
				{
					_rfidPort.Close();
					isPortOpen = _rfidPort.Open();
				}
				if (!isPortOpen)
				{
					_log.Error("Could not open port COM2");
					return false;
				}
				ListenForCardSwipe();
			}
			catch (Exception ex)
			{
				_log.ErrorException("", ex);
				this.IsListening = false;
				return false;
			}
			return true;
		}

		public void StopListening(string reason)
		{
			lock (_lockThis)
			{
				_log.Info("EventDrivenRfidReader.StopListening reason: " + reason);
				if (_restartListeningTimer != null)
					_restartListeningTimer.Change(-1, -1);
				this.IsListening = false;
				this._rfidPort.StopListeningForTag();
				this._rfidPort.Close();
			}

		}

		/// <summary>
		/// pošlje ukaz za iskanje kartice; 
		/// kartice še ne prebere, to opravi funkcija TagReceived.
		/// Nato port začne poslušati za kartico.
		/// </summary>
		private void ListenForCardSwipe()
		{
			_log.Debug("EventDrivenRfidReader Seek For Tag");
			if (!_rfidPort.IsOpen)
			{
				throw new ComPortNotOpenException();
			}

			byte[] answer = { 0xFF, 0x00, 0x01, 0x82, 0x83 };
			byte[] command = null;
			// At most five attempts; since _errorCount carries over between calls, the exception
			// can come earlier than the fifth attempt of this call.
			for (int n = 0; n < 5; n++)
			{
				command = _rfidPort.SendMessage(answer);

				if (command != null)
				{
					_errorCount = 0;
					break;
				}
				else
				{
					_errorCount++;
					if (_errorCount >= MaximumErrorTolerance)
					{
						ApplicationException ex = new ApplicationException("Error count was: " + _errorCount);
						_errorCount = 0;
						throw ex;
					}
				}
			}
			// IsListening becomes true only after a seek got a reply, so a caller that gets no
			// exception can still be left not listening.
			if (command != null)
			{
				this._rfidPort.ListenForTag();
				IsListening = true;
			}
		}

		public void TagReceived(byte[] message)
		{
			// Replies that arrive after StopListening are ignored, so no card is reported while
			// the reader is stopped.
			if (!this.IsListening)
			{
				return;
			}

			string tagRecieved = "";
			try
			{
				if (message == null)
				{
					_log.Error("EventDrivenRfidReader: Received null instead of card number. This can happen if RFID reader looses power.");
					// A null message does not increase the count itself; only failed seeks in
					// ListenForCardSwipe do. Below the limit, the code goes on to listen again.
					if (_errorCount >= MaximumErrorTolerance)
					{
						this.OnErrorOccurred(new ApplicationException("Error count was: " + _errorCount));
						return;
					}
				}
				else
				{
					_errorCount = 0;

					if (_supportedCardType == RfidCardType.PETROL)
					{
						_petrolReadingTime.Reset();
						_petrolReadingTime.Start();
						tagRecieved = ReadPetrolCardNumber();
					}
					else if (_supportedCardType == RfidCardType.MIFARE_DESFIRE || _supportedCardType == RfidCardType.MIFARE_CLASSIC_1K)
					{
						Utils.Debug(_log, "EventDrivenRfidReader Everything OK: message length = " + message.Length);

						// The tag id is taken to be the bytes after a five-byte header and before
						// one trailing byte; a 10-byte message gives a 4-byte id from indexes 5 to
						// 8. A message shorter than 6 bytes throws here and is reported through
						// OnErrorOccurred.
						byte[] tagId = new byte[message.Length - 6];

						for (int i = 0; i < tagId.Length; i++)
						{
							tagId[i] = message[5 + i];
						}

						tagRecieved = RfidUtils.TagIdToString(tagId, ChStatSettings.Current.RfidTagEncoding);
					}
				}
			}
			catch (Exception ex)
			{
				_log.ErrorException("", ex);
				this.OnErrorOccurred(ex);
				return; // Don't bother
			}

			if (!String.IsNullOrEmpty(tagRecieved))
			{
				SoundHelper.ShortBeep(1);
				this.OnCardSwiped(tagRecieved);
			}

			// The one-second pause keeps the same card from being reported again right away before
			// the seek command is sent again.
			System.Threading.Thread.Sleep(1000);
			if (IsListening)
			{
				try
				{
					ListenForCardSwipe();
				}
				catch (Exception ex)
				{
					this.OnErrorOccurred(ex);
				}
			}
		}

		/// <summary>
		/// Sends <code> byte[] seekForCard = {0xFF, 0x00, 0x03, 0x85, 0x01, 0x10, 0x99};</code>
		/// Then sends <code> byte[] firstMessage = {0xFF, 0x00, 0x02, 0x86, 0x01, 0x89};</code>
		/// Then sends <code> byte[] fourthMessage = {0xFF, 0x00, 0x03, 0x85, 0x02, 0x10, 0x9A};</code>
		/// Then sends <code> byte[] fifthMessage = {0xFF, 0x00, 0x02, 0x86, 0x02, 0x8A};</code>
		/// </summary>
		public string ReadPetrolCardNumber()
		{
			byte[] seekForCard = { 0xFF, 0x00, 0x03, 0x85, 0x01, 0x10, 0x99 };
			byte[] response;
			// 19 bytes: 16 taken from the first block reply and 3 from the second, both starting
			// at reply offset 5.
			byte[] cardNumberBytes = new byte[16 + 3];
			bool isOk = true;

			try
			{
				response = _rfidPort.SendMessage(seekForCard);

				// Any failed step stops the sequence and leaves isOk false, so the method returns
				// an empty string and no card is reported.
				if (response == null || response.Length != 6)
					isOk = false;
				else
				{
					byte[] firstMessage = { 0xFF, 0x00, 0x02, 0x86, 0x01, 0x89 };
					byte[] first = _rfidPort.SendMessage(firstMessage);

					if (first == null || first.Length != 22)
						isOk = false;
					else
					{
						Array.Copy(first, 5, cardNumberBytes, 0, 16);
						byte[] fourthMessage = { 0xFF, 0x00, 0x03, 0x85, 0x02, 0x10, 0x9A };
						byte[] fourth = _rfidPort.SendMessage(fourthMessage);

						if (fourth == null || fourth.Length != 6)
							isOk = false;
						else
						{
							byte[] fifthMessage = { 0xFF, 0x00, 0x02, 0x86, 0x02, 0x8A };
							byte[] fifth = _rfidPort.SendMessage(fifthMessage);

							if (fifth == null || fifth.Length != 22)
								isOk = false;
							else
								Array.Copy(fifth, 5, cardNumberBytes, 16, 3);
						}
					}
				}
			}
			catch (Exception ex)
			{
				_log.ErrorException("Error in reading Petrol Card Number.", ex);
				isOk = false;
				this.OnErrorOccurred(ex);
			}

			if (isOk)
			{
				_petrolReadingTime.Stop();
				Console.WriteLine("Reading time: " + _petrolReadingTime.ElapsedMilliseconds);
				// A partly filled buffer is never converted, because isOk is true only when all
				// four replies had the expected lengths.
				string converted = Encoding.ASCII.GetString(cardNumberBytes, 0, cardNumberBytes.Length);
				return converted;
			}

			return "";
		}

		public void TestOnErrorOccurred()
		{
			this.OnErrorOccurred(new ApplicationException("Testing OnErrorOccurred"));
		}

		public bool WriteKeyToEprom(byte sector, bool isTypeA, byte[] key)
		{
			lock (this._lockThis)
			{
				// Listening is stopped while the key is written so that tag replies do not mix
				// with the key-write reply; it is resumed in finally only if it was active before.
				bool willResume = IsListening;
				if (willResume)
					StopListening("WriteKeyToEprom");

				byte[] errorCode = null;
				try
				{
					bool isPortOpen = false;
					try
					{
						isPortOpen = _rfidPort.Open();
					}
					catch (ComPortAlreadyOpenException)
					{
						_rfidPort.Close();
						isPortOpen = _rfidPort.Open();
					}
					if (!isPortOpen)
					{
						var e = new CannotOpenComPortException("Porta COM2 ni bilo mogoče odpreti.");
						OnErrorOccurred(e);
						return false;
					}

					byte authKey = isTypeA ? (byte)0xAA : (byte)0xBB;
					// Layout: three header bytes, command byte, sector, key type, six key bytes,
					// and a CRC byte in the last position.
					byte[] command = { 255, 0, 9, 140, 0, 0, 0, 0, 0, 0, 0, 0, 0 };
					command[4] = sector;
					command[5] = authKey;
					// An invalid key still goes through finally, which closes the port and resumes
					// listening.
					if (key == null || key.Length != 6)
						return false;
					Array.Copy(key, 0, command, 6, 6);
					// The CRC is computed last because it covers the sector, key type and key
					// bytes filled in above.
					command[command.Length - 1] = _rfidPort.GetCRC(command);
					errorCode = _rfidPort.SendMessage(command);
					// One retry when the reply is missing or not six bytes long; any non-null
					// reply after that counts as success.
					if (errorCode == null || errorCode.Length != 6)
						errorCode = _rfidPort.SendMessage(command);
				}
				catch (Exception ex)
				{
					_log.ErrorException("", ex);
				}
				finally
				{
					_rfidPort.Close();
					if (willResume)
						StartListening("Write key to EPROM");
				}

				if (errorCode == null)
					return false;

				return true;
			}
		}
	}

}
