/*
 * Exercises the station's peripheral layer without hardware: Modbus request framing, the load
 * guard's current limit, the listener decoding the simulated controllers, the RFID frame parser
 * and the DRT301 meter reader. UseStation gives each test its own temporary folder as the current
 * directory and writes a settings file there. It then reloads ChStatSettings.Current, so
 * ModbusFactory and the reader work from that file. The port name chooses the Modbus
 * implementation: "ModbusSimulator" gives the simulator, and a serial path that does not exist
 * gives the real master. MeterOnBus takes the bus's place for the meter tests and answers
 * function-4 reads from a map of registers.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.MeterReading;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid;

namespace Zenvibex.ObraNia.Tests
{
    public class PeripheralsTests
    {
        /// <summary>
        /// Makes a fresh station folder the current directory and writes its settings file:
        /// IEC controller at slave 1, IO controller at slave 3, one spot with the IEC register map.
        /// </summary>
        private static ChStatSettings UseStation(string modbusPort, Action<ChStatSettings> edit = null)
        {
            // A GUID-named folder per call, so the settings one test writes are not seen by
            // another.
            string dir = Path.Combine(Path.GetTempPath(), "obrania-peripherals-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "NANDFlash", "Zenvibex"));
            // The current directory is process-wide. LoadProfileTests writes the settings file to
            // a relative NANDFlash/Zenvibex path before reloading, so the folder is created first
            // and then made current.
            Environment.CurrentDirectory = dir;
            // The IEC controller is at slave 1 and the IO controller at slave 3. The one spot has
            // no meter, and its ContactorOutputRegister 3 is the register the listener test writes
            // to start and stop the PWM.
            var settings = new ChStatSettings
            {
                ModbusPort = modbusPort,
                ModbusBaudrate = 19200,
                ModbusDatabits = 8,
                IEC61851SlaveNumber = 1,
                IOControllerSlaveNumber = 3,
                ChSpotInputRegister = 0,
                IECAdditionalStatusRegister = 4,
                GridConnectionPower = 14,
                MonitoringCommunicationProtocol = CentralSystemCommProtocolEnum.Zenvibex1_0,
                UserInterfaceType = UserInterfaceTypeEnum.LCD,
                PowerManagement = new ChStatSettings.PowerManagementSettings(),
                ChargingSpots = new[]
                {
                    new ChStatSettings.ChSpotSettings { SocketCode = "1", SocketTypeEnum = SocketType.Type2, MeterCommunicationTypeEnum = MeterCommunicationType.NoMeter, MaxCableCurrentRegister = 1, MaxCurrentRegister = 2, ContactorOutputRegister = 3 }
                }
            };
            // The edit runs before the file is written, so the reloaded settings carry changes
            // such as an enabled load guard or a chosen RFID encoding.
            if (edit != null)
                edit(settings);
            settings.WriteToFile();
            // Returns the reloaded Current rather than the local object, so callers get what was
            // read back from the file.
            ChStatSettings.ReloadCurrent();
            return ChStatSettings.Current;
        }

        [Fact]
        public void ModbusRequestFramesEndInTheirCrcLowByteFirst()
        {
            // The port does not exist, yet CreateModbus still returns the real Modbus master,
            // which is used here only to frame messages.
            UseStation(Path.Combine(Path.GetTempPath(), "no-such-serial-port"));
            IModbus modbus = ModbusFactory.CreateModbus();
            Assert.IsType<Modbus>(modbus);

            // Read 10 holding registers from 0 on slave 1: CRC 0xCDC5 computed by hand.
            byte[] read = new byte[8];
            // The frame is address, function, start high then low, count high then low, then the
            // CRC low byte first. Here 01 03 00 00 00 0A is followed by C5 CD, from CRC 0xCDC5.
            modbus.BuildMessage(1, 0x03, 0, 10, ref read);
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A, 0xC5, 0xCD }, read);

            // Write 3 into register 1 of slave 17: CRC 0x9B9A.
            byte[] write = new byte[8];
            // Function 6 carries the value where a read carries the count. Register 1 and value 3
            // fill bytes 2 to 5, then CRC 0x9B9A follows as 9A 9B.
            modbus.BuildMessage(0x11, 0x06, 1, 3, ref write);
            Assert.Equal(new byte[] { 0x11, 0x06, 0x00, 0x01, 0x00, 0x03, 0x9A, 0x9B }, write);
        }

        /// <summary>
        /// Each row gives the grid connection power, the safety zone in amps and the
        /// MaxTargetCurrent the guard must derive. The last two rows expect 0: a power of 44, and a
        /// 25 A zone on a power of 5.
        /// </summary>
        [Theory]
        [InlineData(3f, 0, 16)]
        [InlineData(7f, 2, 30)]
        [InlineData(14f, 4, 16)]
        [InlineData(22f, 0, 32)]
        [InlineData(43f, 3, 60)]
        [InlineData(44f, 0, 0)]
        [InlineData(5f, 25, 0)]
        public void LoadGuardLimitFollowsTheGridConnectionLessTheSafetyZone(float gridConnectionPower, int safetyZone, int expectedLimit)
        {
            // Only the grid power and the load guard's safety zone are set. The LoadGuard
            // constructor alone yields MaxTargetCurrent, with no Modbus and no settings file
            // involved.
            var settings = new ChStatSettings { GridConnectionPower = gridConnectionPower, PowerManagement = new ChStatSettings.PowerManagementSettings() };
            settings.PowerManagement.LoadGuard.SafetyZoneInAmps = safetyZone;
            Assert.Equal(expectedLimit, new LoadGuard(settings).MaxTargetCurrent);
        }

        [Fact]
        public void ListenerDecodesTheSimulatedIoControllerImage()
        {
            // The load guard is enabled so the listener can raise its alert. The simulator port
            // makes CreateModbus return the ModbusSimulator.
            ChStatSettings settings = UseStation("ModbusSimulator", s => s.PowerManagement.LoadGuard.Enabled = true);
            IModbus modbus = ModbusFactory.CreateModbus();
            Assert.IsType<ModbusSimulator>(modbus);
            VersionInfo iecVersion;
            // The bool result is ignored; only the version from the out parameter is passed on to
            // ModbusListener.Create.
            modbus.GetRawVersionOfSlave(settings.IEC61851SlaveNumber, out iecVersion);

            var loadGuard = new LoadGuard(settings);
            ModbusListener listener = ModbusListener.Create(modbus, loadGuard, iecVersion);
            var inStation = new FlagWatch();
            var inCar = new FlagWatch();
            var carReady = new FlagWatch();
            var alert = new ManualResetEvent(false);
            // Each flag callback receives the decoded value as object, and FlagWatch queues it so
            // the test thread can wait for a particular value.
            listener.AddIECFlag(0, ModbusListener.IECFlagType.IsCablePluggedInStationFlag, inStation.Changed);
            listener.AddIECFlag(0, ModbusListener.IECFlagType.IsCablePluggedInCarFlag, inCar.Changed);
            listener.AddIECFlag(0, ModbusListener.IECFlagType.CarReady, carReady.Changed);
            listener.AddMeterReadingManager(new MeterReadingManagerNone(), "1", 0, null, null, false, false, 1, new SocketControllerStates(true, "1"));
            // Only RaiseAlert sets the event; any other alert type is ignored.
            listener.LoadGuardAlert += (s, e) => { if (e.AlertType == ModbusListener.LoadGuardAlertEnum.RaiseAlert) alert.Set(); };
            // Every flag, the meter manager and the alert handler are registered before
            // InitializationComplete and Start are called.
            listener.InitializationComplete();
            listener.Start();
            try
            {
                // The simulated cable is in the station and in the car from the start.
                Assert.True(inStation.WaitFor(true));
                Assert.True(inCar.WaitFor(true));

                // Starting the PWM on the IEC controller makes the car ready; stopping it clears it.
                modbus.PresetSingleRegister(settings.IEC61851SlaveNumber, settings.ChargingSpots[0].ContactorOutputRegister, 0x02);
                // WaitFor discards values that differ from the one expected, so a false reported
                // before the PWM took effect does not fail the wait.
                Assert.True(carReady.WaitFor(true));
                Assert.True(listener.CarReady);
                modbus.PresetSingleRegister(settings.IEC61851SlaveNumber, settings.ChargingSpots[0].ContactorOutputRegister, 0x00);
                Assert.True(carReady.WaitFor(false));

                // Phase currents: the simulator's 22 A per phase is above the 20 A limit of a
                // 14 kW connection, so the load guard raises its alert.
                Assert.True(alert.WaitOne(10000));
                // Compared to two decimal places against the 22 A the simulator reports per phase.
                Assert.Equal(22f, loadGuard.CurrentConsumptionAmps, 2);
                Assert.Equal(-127, listener.Temperature);
            }
            finally
            {
                // Stop runs even when an assertion fails, so the listener does not keep running
                // after the test.
                listener.Stop();
            }
        }

        /// <summary>Collects the values a listener callback gets.</summary>
        private class FlagWatch
        {
            /// <summary>
            /// The listener's thread adds the values and the test thread takes them with a timeout;
            /// the blocking collection handles both sides.
            /// </summary>
            private readonly System.Collections.Concurrent.BlockingCollection<bool> _values = new System.Collections.Concurrent.BlockingCollection<bool>();

            public void Changed(object value)
            {
                _values.Add((bool)value);
            }

            public bool WaitFor(bool expected)
            {
                bool value;
                // Each TryTake waits up to 10 s for the next value and removes it. Values other
                // than the expected one are dropped, and 10 s with no value at all ends the wait
                // with false.
                while (_values.TryTake(out value, 10000))
                    if (value == expected)
                        return true;
                return false;
            }
        }

        [Theory]
        [InlineData(RfidTagEncoding.Standard, "04-A1-B2-C3")]
        [InlineData(RfidTagEncoding.BeforeOctober2012, "04A1B2C3")]
        public void CardFrameFromTheReaderBecomesTheCardNumber(RfidTagEncoding encoding, string expected)
        {
            // Only the encoding differs between the two rows; the settings file carries it to the
            // reader.
            UseStation("ModbusSimulator", s => s.RfidTagEncoding = encoding);
            var reader = new EventDrivenRfidReader(RfidCardType.MIFARE_CLASSIC_1K);
            string card = null;
            // The assertion comes right after TagReceived, so it depends on CardSwiped having been
            // raised, and card set, before TagReceived returns.
            reader.CardSwiped += (s, e) => { card = e.CardNumber; reader.StopListening("card read"); };

            // The reader is listening once its seek command was answered; this machine has no
            // reader on COM2 (and Mono raises no DataReceived), so that state is set directly.
            typeof(EventDrivenRfidReader).GetProperty("IsListening").GetSetMethod(true).Invoke(reader, new object[] { true });

            // Header 01 00, length 6, command 82, status 00, tag id 04 A1 B2 C3, checksum.
            byte[] frame = { 0x01, 0x00, 0x06, 0x82, 0x00, 0x04, 0xA1, 0xB2, 0xC3, 0xA2 };
            // The tag id bytes are 04 A1 B2 C3. With Standard they come out joined by dashes, and
            // with BeforeOctober2012 as one hex string, as the two rows expect.
            reader.TagReceived(frame);

            Assert.Equal(expected, card);
        }

        [Fact]
        public void Drt301MeterValuesAreParsedFromItsRegisters()
        {
            // A DRT301 at slave 7. Its energy register 1560 holds 123450, and its three phase
            // currents from register 80 are 6, 0.5 and 5 A.
            var bus = new MeterOnBus { Slave = 7 };
            bus.Registers[1560] = new[] { 123450f };
            bus.Registers[80] = new[] { 6f, 0.5f, 5f };
            var spot = new ChStatSettings.ChSpotSettings { SocketCode = "1", MeterSlaveNumber = 7, Drt301MeterValueCorrection = 100 };
            // The meter reads through MeterOnBus instead of a serial port. With correction 100,
            // 123450 / 100 gives 1234.5. The currents become 6 − 0.5 = 5.5, 0.5 and 5, so the
            // highest is 5.5.
            var meter = new MeterReadingManagerDrt301cII(spot, bus);

            // Energy register 1560 divided by the configured correction.
            Assert.Equal(1234.5f, meter.ReadMeterValue(TaskPriority.Low));
            // The highest phase current, after the station's own 0.5 A is taken off phase 1.
            Assert.Equal(5.5f, meter.ReadCurrent(TaskPriority.Low, true, 0.5f, 1));
            // A meter that does not answer gives no value.
            bus.Registers.Clear();
            // With the map empty, ReadRegisters returns false, and the meter then gives null
            // instead of a reading.
            Assert.Null(meter.ReadMeterValue(TaskPriority.Low));
        }
    }

    /// <summary>
    /// A meter on the bus: answers input-register reads (function 4) of one slave from a
    /// register map of big-endian floats.
    /// </summary>
    internal class MeterOnBus : IModbus
    {
        /// <summary>
        /// The slave address this bus answers to; a request for any other address fails.
        /// </summary>
        public byte Slave;
        /// <summary>
        /// The key is the starting register. Each float takes two 16-bit registers, so a read must
        /// ask for exactly twice the array's length.
        /// </summary>
        public System.Collections.Generic.Dictionary<int, float[]> Registers = new System.Collections.Generic.Dictionary<int, float[]>();

        /// <summary>The station's Modbus master, only to frame requests (its constructor would open the port).</summary>
        private static readonly Modbus Framing = (Modbus)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Modbus));

        /// <summary>
        /// Framing was made without running Modbus's constructor, so its finalizer is suppressed
        /// for an object that never went through that constructor.
        /// </summary>
        static MeterOnBus()
        {
            GC.SuppressFinalize(Framing);
        }

        public void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
        {
            // Requests are framed by the real master's BuildMessage, so meter managers build the
            // same bytes they would send on a real bus.
            Framing.BuildMessage(address, type, start, registers, ref message);
        }

        public bool ReadRegisters(byte[] message, ushort nrOfRegisters, out byte[] values)
        {
            values = null;
            float[] floats;
            // The read fails unless it is for this slave, uses function 4, starts at a mapped
            // register (bytes 2 and 3, high byte first) and asks for two registers per float. For
            // register 1560 holding one float, nrOfRegisters must be 2.
            if (message[0] != Slave || message[1] != 4 || !Registers.TryGetValue((message[2] << 8) + message[3], out floats) || floats.Length * 2 != nrOfRegisters)
                return false;
            values = new byte[floats.Length * 4];
            for (int i = 0; i < floats.Length; i++)
            {
                byte[] b = BitConverter.GetBytes(floats[i]);
                // The reversal assumes BitConverter gives little-endian bytes; each float then
                // goes out high byte first, in the big-endian order the meter managers parse.
                Array.Reverse(b);
                b.CopyTo(values, i * 4);
            }
            return true;
        }

        public bool Close() { return true; }
        public void Dispose() { }
        public string GetFormattedVersionOfSlave(byte slaveAddress) { return ""; }
        /// <summary>
        /// Reports failure with an empty VersionInfo, since this bus has no version to give.
        /// </summary>
        public bool GetRawVersionOfSlave(byte slaveAddress, out VersionInfo versionInfo) { versionInfo = new VersionInfo(); return false; }
        public void LogStatistics() { }
        public bool MakeVerboseLogs { get; set; }
        public bool EnableLogging { get; set; }
        public bool Open(string portName, int baudRate, int databits, System.IO.Ports.Parity parity, System.IO.Ports.StopBits stopBits, System.IO.Ports.Handshake handshake, int readTimeout, int writeTimeout) { return true; }
        public bool PresetSingleRegister(byte slaveAddress, ushort registerAddress, ushort data) { return false; }
        public bool ReadRegistersSlower(byte slaveAddress, ushort startingRegister, ushort nrOfRegisters, out byte[] values) { values = null; return false; }
        public void BeginStopping() { }
    }
}
