using System;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System.IO.Ports;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom
{
    /// <summary>
    /// Simulates a Modbus.
    /// </summary>
    public class ModbusSimulator : IModbus
    {

        #region Creation and initialization


        /// <summary>
        /// Returns the instance of this class
        /// </summary>
        /// <returns>the instance created</returns>
        /// <exception cref="ApplicationException">if an instance of this class already exists</exception>
        internal static ModbusSimulator Create()
        {
            // Only one instance may exist. A second Create call throws instead of returning the
            // existing instance.
            lock (_lockInstance)
            {
                if (_instance == null)
                    _instance = new ModbusSimulator();
                else
                    throw new ApplicationException("Modbus instance already exists");
            }
            return _instance;
        }

        private IECSimulator _iecSimulator = null;
        private IOControllerSimulator _ioSimulator = null;
        private LoadGuardSimulator _lgSimulator = null;

        private ModbusSimulator()
        {
            // The IEC and load guard simulators must exist before the IO controller simulator,
            // because it reads their state on every Read.
            _iecSimulator = new IECSimulator();
            _lgSimulator = new LoadGuardSimulator();
            _ioSimulator = new IOControllerSimulator(_iecSimulator, _lgSimulator);
        }


        #endregion Creation and initialization

        #region Static members of the ModbusCommunication class

        /// <summary>
        /// Holds the reference to the instance of the class
        /// </summary>
        static private ModbusSimulator _instance;

        /// <summary>
        /// Used during the creation of the one instance of the class
        /// </summary>
        static private object _lockInstance = new object();

        /// <summary>
        /// A static object for logging
        /// </summary>
        static private ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        #endregion Static members
        


        /// <summary>
        /// Fills the 6-byte request header. Start and count are big-endian, so start 0x0102 gives
        /// bytes 0x01, 0x02. The last two bytes, where the CRC would go, are zeroed. The message
        /// must be at least 8 bytes long.
        /// </summary>
        public void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
        {
            byte[] CRC = new byte[2];

            message[0] = address;                   //Slave address = 16bit
            message[1] = type;                      //Type = 16bit
            message[2] = (byte)(start >> 8);        //High output Starting Address
            message[3] = (byte)start;               //Low output Starting Address 
            message[4] = (byte)(registers >> 8);    //High Quantity of registers
            message[5] = (byte)registers;           //Low Quantity of registers

            message[message.Length - 2] = 0;
            message[message.Length - 1] = 0;
        }

        public bool Close()
        {
            _log.Debug("ModbusSimulator.Close");
            return true;
        }

        public void Dispose()
        {
            _log.Debug("ModbusSimulator.Dispose");
        }

        public string GetFormattedVersionOfSlave(byte slaveAddress)
        {
            return "N/A (ModbusSimulator)";
        }

        public bool GetRawVersionOfSlave(byte slaveAddress, out VersionInfo versionInfo)
        {
            versionInfo = new VersionInfo();
            versionInfo.HardwareMajor = 0;
            versionInfo.HardwareMinor = 0;
            versionInfo.SoftwareMajor = 0;
            versionInfo.SoftwareMinor = 0;
            return true;
        }
        public void LogStatistics()
        {
            _log.Info("Modbus statistics are not available (ModbusSimulator)");
        }


        /// <summary>
        /// Indicates and sets whether to generate verbose logs for modbus reads and writes
        /// </summary>
        public bool MakeVerboseLogs { get; set; }

        /// <summary>
        /// Indicates and sets whether to enable logging or not
        /// </summary>
        public bool EnableLogging { get; set; }

        public bool Open(string portName, int baudRate, int databits, Parity parity, StopBits stopBits, Handshake handshake, int readTimeout, int writeTimeout)
        {
            _log.Info("ModbusSimulator: " + portName + " opened");
            return true;
        }

        /// <summary>
        /// Simulates a periodical writing of ModBus (and so limiting the current)
        /// </summary>
        public bool PresetSingleRegister(byte slaveAddress, ushort registerAddress, ushort data)
        {
            // Only IEC writes change simulated state. GSM and IOController writes are accepted and
            // ignored, and the method returns true for every address.
            switch (slaveAddress)
            {
                case (byte)ModbusAddressEnum.IEC:
                    _iecSimulator.PresetSingleRegister(registerAddress, data);
                    break;
                case (byte)ModbusAddressEnum.GSM:
                    //Not supported at the moment
                    break;
                case (byte)ModbusAddressEnum.IOController:
                    //Not supported at the moment
                    break;
                default:
                    _log.Error("ModbusSimulator doesn't support this slave address: " + slaveAddress);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Reads values from modbus, in this case simulator values
        /// </summary>
        public bool ReadRegisters(byte[] message, ushort nrOfRegisters, out byte[] values)
        {
            if(message == null)
                throw new ApplicationException("message was null");
            if(message.Length < 5)
                throw new ApplicationException("message was too short (only " + message.Length + " bytes)");

            var slaveAddress = message[0];
            // The starting register is big-endian in bytes 2 and 3, as laid out by BuildMessage.
            var startingRegister = (message[2] << 8) + message[3];
            switch (slaveAddress)
            {
                case (byte)ModbusAddressEnum.IEC:
                    _iecSimulator.Read(startingRegister, nrOfRegisters, out values);
                    break;
                case (byte)ModbusAddressEnum.ParkingSensors:
                    // Parking sensors read as all zero bytes, 2 bytes per register.
                    values = new byte[nrOfRegisters * 2];
                    break;
                case (byte)ModbusAddressEnum.IOController:
                    _ioSimulator.Read(startingRegister, nrOfRegisters, out values);
                    break;
                case (byte)ModbusAddressEnum.GSM:
                default:
                    values = new byte[nrOfRegisters * 2];
                    _log.Error("ModbusSimulator doesn't support this slave address: " + slaveAddress);
                    break;
            }
            return true;
        }

        public bool ReadRegistersSlower(byte slaveAddress, ushort startingRegister, ushort nrOfRegisters, out byte[] values)
        {
            byte[] message = new byte[8];
            
            // The response buffer is sized like a real reply: 5 framing bytes plus 2 bytes per
            // register.
            byte[] response = new byte[5 + 2 * nrOfRegisters];

            BuildMessage(slaveAddress, (byte)FunctionCode.ReadHoldingRegisters, startingRegister, nrOfRegisters, ref message);

            var result = ReadRegisters(message, nrOfRegisters, out values);
            return result;
        } // ReadRegistersSlower

        /// <summary>
        /// Ignored by Modbus Simulator
        /// </summary>
        public void BeginStopping(){
            _log.Info("ModbusSimulator.BeginStopping");
        }

        /// <summary>
        /// Keeps a 28-register image, 56 bytes, of the IO controller. The image is refreshed from
        /// the IEC and load guard simulators on every Read.
        /// </summary>
        private class IOControllerSimulator
        {
            static private ZenvibexLogger _log = ZenvibexLogger.GetLogger();

            private byte[] _regArray = new byte[56]; // contains a copy of the 28 modbus registers

            private IECSimulator _iecSimulator;
            private LoadGuardSimulator _lgSimulator;

            public IOControllerSimulator(IECSimulator iecSimulator, LoadGuardSimulator lgSimulator)
            {
                _iecSimulator = iecSimulator;
                _lgSimulator = lgSimulator;
            }

            /// <summary>
            /// Reads the simulator (fake) registers, as if we talk to real hardware
            /// </summary>
            /// <param name="register">the starting register</param>
            /// <param name="nrOfRegisters">the number of registers</param>
            /// <param name="values">the byte of the registers</param>
            public void Read(int register, ushort nrOfRegisters, out byte[] values)
            {
                // IO controller status: 0x04 is the healthy state the listener expects
                _regArray[0] = 0x04;
                // IEC status
                _regArray[5] = (byte)(int)_iecSimulator.IecStatus;
                // The byte pairs set to 1,0 stand in for slave blocks that are not simulated.
                _regArray[6] = 1; //not used
                _regArray[7] = 0; //not used

                // GSM not supported                
                _regArray[10] = 1; //not used
                _regArray[11] = 0; //not used

                // Parking sensors not supported
                _regArray[24] = 1; //not used
                _regArray[25] = 0; //not used

                // IEC flags
                _regArray[41] = _iecSimulator.FeedbackFlags;

                // Load Guard values
                _regArray[42] = (byte)(_lgSimulator.Current1 * 100);
                // Each load guard current is stored little-endian across two bytes, in hundredths
                // of an ampere, as the listener reads it. The default 22 gives bytes 0x98, 0x08.
                _regArray[43] = (byte)(_lgSimulator.Current1 * 100 >> 8);
                _regArray[44] = (byte)(_lgSimulator.Current2 * 100);
                _regArray[45] = (byte)(_lgSimulator.Current2 * 100 >> 8);
                _regArray[46] = (byte)(_lgSimulator.Current3 * 100);
                _regArray[47] = (byte)(_lgSimulator.Current3 * 100 >> 8);

                

                _regArray[54] = 1; //not used
                _regArray[55] = 0; //not used

                // The start register is ignored, so the copy always begins at register 0. More
                // than 28 registers makes Array.Copy throw.
                values = new byte[nrOfRegisters * 2];
                Array.Copy(_regArray, values, nrOfRegisters * 2);
            }

            /// <summary>
            /// Writes a single (fake) register, as if we had a real modbus
            /// </summary>
            /// <param name="register">the register to write</param>
            /// <param name="data">the value to write</param>
            public void PresetSingleRegister(int register, ushort data)
            {
                _log.Info("IOControllerSimulator: register {0} data {1}", register, data);
            }
        }

        /// <summary>
        /// Holds the three phase currents shown in the IO controller image. Each phase starts at
        /// 22.
        /// </summary>
        private class LoadGuardSimulator
        {

            public ushort Current1 { get; set; }
            public ushort Current2 { get; set; }
            public ushort Current3 { get; set; }

            /// <summary>
            /// Creates a LoadGuard simulator
            /// </summary>
            public LoadGuardSimulator()
            {
                Current1 = 22;
                Current2 = 22;
                Current3 = 22;
            }
        }

        /// <summary>
        /// Models the IEC controller. Writing the settings register updates the status flags that
        /// are read back.
        /// </summary>
        private class IECSimulator
        {
            [Flags]
            public enum IECSettingFlags
            {
                TurnContactorOn = 0x01,
                StartPWM = 0x02,
                LockCable = 0x04,
                ContactorWelding = 0x80
            }

            /// <summary>
            /// IEC status flags
            /// </summary>
            [Flags]
            public enum IECStatusFlags
            {
                /// <summary>
                /// Cable inserted in station
                /// </summary>
                CableInStation = 0x01,
                /// <summary>
                /// Cable inserted in car
                /// </summary>
                CableInCar = 0x02,
                CarReady = 0x04,
                HasFeedback = 0x08,
                ErrorWhenLocking = 0x10,
                LidOpen = 0x40 // EV charging station door is open
            }

            static private ZenvibexLogger _log = ZenvibexLogger.GetLogger();

            public IECStatusFlags IecStatus { get; private set; }

            public byte FeedbackFlags { get; private set; }

            private IECSettingFlags _iecSettings = 0;

            private int _maxCurrent = 0;

            private int _maxCableCurrent = 20;

            public IECSimulator()
            {
                // The simulator starts with the cable plugged into both the station and the car,
                // so a charge can begin without user action.
                IecStatus = IECStatusFlags.CableInStation | IECStatusFlags.CableInCar;
            }

            public void Read(int register, ushort nrOfRegisters, out byte[] values)
            {
                values = new byte[nrOfRegisters * 2];
                // Only the first register of a read is filled. Any further registers stay zero.
                if (register == (int)IECRegister.Status)
                {
                    ushort ushortStatus = (ushort)IecStatus;
                    values[0] = (byte)(ushortStatus >> 8);
                    values[1] = (byte)ushortStatus;
                }
                else if(register == (int)IECRegister.CableCurrent)
                {
                    values[0] = (byte)(_maxCableCurrent >> 8);
                    values[1] = (byte)_maxCableCurrent;
                }
                else if(register == (int)IECRegister.Feedback)
                {
                    values[0] = FeedbackFlags;
                    values[1] = 0;
                }
                else
                {
                    _log.Error("IECSimulator unknown register in Read: " + register);
                }
            }

            public void PresetSingleRegister(int register, ushort data)
            {
                if(register == (int)IECRegister.MaxCurrent)
                {
                    _maxCurrent = data;
                }
                else if(register == (int)IECRegister.Settings)
                {
                    var newSettings = (IECSettingFlags)data;

                    // Setting StartPWM sets CarReady. Clearing StartPWM clears CarReady.
                    if((newSettings & IECSettingFlags.StartPWM) == IECSettingFlags.StartPWM)
                        IecStatus |= IECStatusFlags.CarReady;
                    else
                        IecStatus &= ~IECStatusFlags.CarReady;

                    // Switching the contactor on reports feedback flags 0x07, and switching it off
                    // clears them.
                    if ((newSettings & IECSettingFlags.TurnContactorOn) == IECSettingFlags.TurnContactorOn)
                    {
                        IecStatus |= IECStatusFlags.HasFeedback;
                        FeedbackFlags = 0x07;
                    }
                    else
                    {
                        IecStatus &= ~IECStatusFlags.HasFeedback;
                        FeedbackFlags = 0x00;
                    }
                }
                else if (register == (int)IECRegister.CPVALLimits)
                {
                    // do nothing here
                }
                else
                {
                    _log.Error("IECSimulator unknown register in PresetSingleRegister: " + register);
                }                
            }

        }
    }
}
