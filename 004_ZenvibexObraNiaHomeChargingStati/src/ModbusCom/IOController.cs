/*
 * Wraps an IModbus link to one I/O controller slave: it writes single holding registers for
 * watchdog blocking, a restart command and station and meter settings, and reads a 4-register
 * block that is parsed into an IOConfiguration. The constructor reads that block once, only to log
 * versions and settings. Nothing from it is cached, so Configure reads it again and compares each
 * value before writing. The public commands log their outcome and return the Modbus write result.
 */
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom
{
    public class IOController
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// BlockWatchdog writes 1 and UnblockWatchdog writes 0 to this same register.
        /// </summary>
        private const ushort BlockingRegisterAddress = 43;
        private const ushort RestartARMRegisterAddress = 40;

        /// <summary>
        /// These four addresses are only written, by Configure and ConfigureMeterType; their
        /// current values are read back from the block at GetConfigurationRegister instead.
        /// </summary>
        private const ushort StationTypeRegister = 30;
        private const ushort Meter1TypeRegister = 31;
        private const ushort Meter2TypeRegister = 32;
        private const ushort ExpectedIecVersionRegister = 34;

        /// <summary>
        /// First of the 4 registers (8 bytes) read by GetConfiguration; bytes 0 to 6 of that block
        /// are mapped to IOConfiguration fields.
        /// </summary>
        private const ushort GetConfigurationRegister = 36;

        /// <summary>
        /// Values are written as the register value in Configure and cast back from a single byte
        /// in GetConfiguration, so a byte with no named member still casts and logs as a plain
        /// number.
        /// </summary>
        public enum StationTypeEnum : int
        {
            Home = 1,
            Public = 2,
            MultiPhaseOne_SinglePowerOne = 3,
        }

        public enum MeterTypeEnum : int
        {
            None = 0,
            ForLong_1phase = 1,
            ForLong_3phase = 2,
            LandisZenvibex = 3,
            Algodue = 4,
            B23casheed_230 = 5,
            B23vbvb_230 = 6,
            B24eltip_230 = 7,
            B24meterwatt_230 = 8,
            ZMBGD_415 = 9
        }

        public class IOConfiguration
        {
            public StationTypeEnum StationType;
            public MeterTypeEnum Meter1Type;
            public MeterTypeEnum Meter2Type;
            public bool IsPlcSlave;
            public string HardwareVersion;
            public string SoftwareVersion;
            /// <summary>
            /// Passing 0 for this value to Configure skips writing it.
            /// </summary>
            public byte ExpectedIecHardwareVersion;
        }

        IModbus _modbus = null;
        byte _ioSlaveAddress = 0;

        /// <summary>
        /// Configuration read failures, including exceptions from the Modbus link, are only logged,
        /// so construction succeeds even when the slave does not answer.
        /// </summary>
        public IOController(IModbus modbus, byte ioSlaveAddress)
        {
            _modbus = modbus;
            _ioSlaveAddress = ioSlaveAddress;
            
            try
            {
                IOConfiguration config = this.GetConfiguration();
                if (config == null)
                    _log.Error("Could not read IOController Configuration");
                else
                {
                    _log.Info("IOController version :: Software: {0}  Hardware: {1}",
                        config.SoftwareVersion,
                        config.HardwareVersion);

                    _log.Info("IOController config: Station type: {0},  Meter1: {1},  Meter2: {2},  Is PLC slave for reading: {3}",
                        config.StationType.ToString(),
                        config.Meter1Type.ToString(),
                        config.Meter2Type.ToString(),
                        config.IsPlcSlave.ToString());
                }
            }
            catch (System.Exception ex)
            {
                _log.ErrorException("Could not read IOController Configuration", ex);
            }
        }

        public bool BlockWatchdog()
        {
            _log.Info("Sending BlockWatchdog command...");
            bool ok = _modbus.PresetSingleRegister(this._ioSlaveAddress,
                BlockingRegisterAddress, 1);
            if (ok)
                _log.Info("BlockWatchdog sent successfully");
            else
                _log.Error("Could not send BlockWatchdog command");
            return ok;
        }

        public bool UnblockWatchdog()
        {
            _log.Info("Sending UnblockWatchdog command...");
            bool ok = _modbus.PresetSingleRegister(this._ioSlaveAddress,
                BlockingRegisterAddress, 0);
            if (ok)
                _log.Info("UnblockWatchdog sent successfully");
            else
                _log.Error("Could not send UnblockWatchdog command");
            return ok;
        }

        public bool SendRestartARMCommand()
        {
            _log.Info("Sending RestartARM command...");
            bool ok = _modbus.PresetSingleRegister(this._ioSlaveAddress,
                RestartARMRegisterAddress, 1);
            if (ok)
                _log.Info("RestartARM sent successfully");
            else
                _log.Error("Could not send RestartARM command");
            return ok;
        }

        /// <summary>
        /// Reads the current configuration and writes only the registers whose value differs,
        /// returning true when every attempted write succeeded. For example, suppose the device
        /// reports Home, meter1 None, meter2 None and an expected IEC version of 0, and the call
        /// passes Home, Algodue, None and 5. Register 34 gets 5 and register 31 gets 4, while
        /// registers 30 and 32 are left alone.
        /// </summary>
        public bool Configure(StationTypeEnum stationType,
            MeterTypeEnum meter1Type,
            MeterTypeEnum meter2Type,
            byte expectedIecHardwareVersion)
        {
            bool success = true;
            string configured = "";

            try
            {
                IOConfiguration config = this.GetConfiguration();

                if (config.StationType != stationType)
                {
                    configured += "Station Type, ";

                    _log.Info("Configuring station type to " + stationType.ToString());
                    bool ok = _modbus.PresetSingleRegister(this._ioSlaveAddress,
                        StationTypeRegister, (ushort)stationType);
                    if (ok)
                        _log.Info("Station type configuration: success");
                    else _log.Info("Station type configuration: failed");

                    // The write has already happened, so this only folds its result into success;
                    // a failure here does not stop later registers from being written.
                    success = success ? ok : false;
                }

                // 0 is taken to mean the caller could not determine the IEC version, so the stored
                // value is kept whatever it is.
                if (expectedIecHardwareVersion == 0)
                {
                    _log.Warn("Skipping configuration of IEC hardware version because IEC could not be "
                        + "read. Current configuration in IO controller is: " + config.ExpectedIecHardwareVersion);
                }
                else if (config.ExpectedIecHardwareVersion != expectedIecHardwareVersion)
                {
                    configured += "Expected IEC hardware version, ";

                    _log.Info("Configuring expected IEC hardware version to {0} (current IO config: {1})",
                        expectedIecHardwareVersion.ToString(), config.ExpectedIecHardwareVersion.ToString());
                    bool ok = _modbus.PresetSingleRegister(this._ioSlaveAddress,
                        ExpectedIecVersionRegister, expectedIecHardwareVersion);
                    if (ok)
                        _log.Info("Expected IEC hardware version configuration: success");
                    else
                        _log.Info("Expected IEC hardware version configuration: failure");

                    success = success ? ok : false;
                }
                else
                    _log.Debug("Expected IEC hardware version is already configured to correct one - "
                        + config.ExpectedIecHardwareVersion);


                if (config.Meter1Type != meter1Type)
                {
                    configured += "Meter1Type, ";

                    // With &&, the meter register is written only while success is still true.
                    // After an earlier failure the write is skipped, but the name is still added
                    // to configured and the method returns false.
                    success = success && this.ConfigureMeterType(meter1Type, true);

                }

                if (config.Meter2Type != meter2Type)
                {
                    configured += "Meter2Type, ";

                    success = success && this.ConfigureMeterType(meter2Type, false);
                }

                if (configured != "")
                    _log.Info("Configured IO with " + configured);
            }
            catch (System.Exception ex)
            {
                // A null result from GetConfiguration surfaces here as an exception on the first
                // field access, so the method returns false without writing anything.
                _log.ErrorException("", ex);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Selects register 31 for meter 1 or 32 for meter 2 and writes the enum value; returns the
        /// Modbus write result.
        /// </summary>
        private bool ConfigureMeterType(MeterTypeEnum meterType, bool isMeter1)
        {
            _log.Info("Configuring meter {0} type to {1}", isMeter1 ? 1 : 2, meterType.ToString());
            int typeReg = isMeter1 ? Meter1TypeRegister : Meter2TypeRegister;

            bool ok = _modbus.PresetSingleRegister(this._ioSlaveAddress,
                (ushort)typeReg, (ushort)meterType);
            if (ok)
                _log.Info("Meter {0} type configuration: success", isMeter1 ? 1 : 2);
            else
                _log.Info("Meter {0} type configuration: failed", isMeter1 ? 1 : 2);

            return ok;
        }

        /// <summary>
        /// Returns null when the read yields no data or the wrong byte count; otherwise each field
        /// comes from one byte of the block, in order.
        /// </summary>
        public IOConfiguration GetConfiguration()
        {
            byte[] rawData;

            ushort numRegisters = 4;
            // The return value of the read is not used; success is judged only from what ends up
            // in rawData.
            _modbus.ReadRegistersSlower(this._ioSlaveAddress,
                GetConfigurationRegister,
                numRegisters, out rawData);

            if (rawData == null)
            {
                _log.Error("GetConfiguration error: rawData = null.");
                return null;
            }
            else
            {
                // 4 registers of 2 bytes each must give exactly 8 bytes; any other length is
                // rejected.
                if (rawData.Length != numRegisters * 2)
                {
                    _log.Error("GetConfiguration expected {0} registers ({1} bytes), but got {2} bytes",
                        numRegisters, numRegisters * 2, rawData.Length);
                    return null;
                }

                IOConfiguration iOConfig = new IOConfiguration();

                iOConfig.StationType =
                    (StationTypeEnum)rawData[0];

                iOConfig.Meter1Type =
                    (MeterTypeEnum)rawData[1];

                iOConfig.Meter2Type =
                    (MeterTypeEnum)rawData[2];

                // Only a byte value of exactly 1 counts as true; 0 or any other value gives false.
                iOConfig.IsPlcSlave = rawData[3] == 1;

                // Versions are stored in tenths: a byte of 23 becomes "2.3" and 5 becomes "0.5".
                // The decimal separator follows the current culture.
                iOConfig.HardwareVersion = ((float)rawData[4] / 10).ToString("0.0");
                iOConfig.SoftwareVersion = ((float)rawData[5] / 10).ToString("0.0");

                iOConfig.ExpectedIecHardwareVersion = rawData[6];

                return iOConfig;
            }
        }
    }
}
