using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.ModbusCom
{

    /// <summary>
    /// Access to a serial register bus. Requests for repeated reads are built once by BuildMessage
    /// and then passed to ReadRegisters.
    /// </summary>
    public interface IModbus
    {
        /// <summary>
        /// Builds a modbus message to request the reading of one or more registers from the specified slave (rtu)
        /// </summary>
        void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message);

        /// <summary>
        /// Stops reading the modbus networks and closes all comports
        /// </summary>
        /// <returns></returns>
        bool Close();

        /// <summary>
        /// Dispose method to make class IDisposable
        /// </summary>
        void Dispose();

        /// <summary>
        /// Gets the slave device software version in a human readable format
        /// </summary>
        string GetFormattedVersionOfSlave(byte slaveAddress);

        /// <summary>
        /// Gets slave device (socket) software version
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="versionInfo"></param>
        /// <returns></returns>
        bool GetRawVersionOfSlave(byte slaveAddress, out Common.BE.VersionInfo versionInfo);

        /// <summary>
        /// Log modbus statistics
        /// </summary>
        void LogStatistics();

        /// <summary>
        /// Make verbose modbus protocol logs: can be used to analyze modbus communication errors
        /// </summary>
        bool MakeVerboseLogs { get; set; }

        /// <summary>
        /// Log any modbus communication?
        /// </summary>
        bool EnableLogging { get; set; }

        /// <summary>
        /// Open comport and start listening and pooling the modbus networks
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        /// <param name="databits"></param>
        /// <param name="parity"></param>
        /// <param name="stopBits"></param>
        /// <param name="handshake"></param>
        /// <param name="readTimeout"></param>
        /// <param name="writeTimeout"></param>
        /// <returns></returns>
        bool Open(string portName, int baudRate, int databits, System.IO.Ports.Parity parity, System.IO.Ports.StopBits stopBits, System.IO.Ports.Handshake handshake, int readTimeout, int writeTimeout);

        /// <summary>
        /// Makes a modbus request to write a register in a remote slave (rtu)
        /// </summary>
        /// <param name="slaveAddress">The slave (rtu) address</param>
        /// <param name="registerAddress">The address of the holding register to write</param>
        /// <param name="data">The data to be written in the register</param>
        /// <returns></returns>
        bool PresetSingleRegister(byte slaveAddress, ushort registerAddress, ushort data);

        /// <summary>
        /// Make modbus request to read input (read only) registers in a remote slave (rtu)
        /// </summary>
        /// <param name="message">The modbus request in which all parameters are specified: slave_address, start_address, no_of_registers</param>
        /// <param name="nrOfRegisters">The number of registers requested</param>
        /// <param name="values">The data of the read registers</param>
        /// <returns>Success of the modbus transaction</returns>
        bool ReadRegisters(byte[] message, ushort nrOfRegisters, out byte[] values);

        /// <summary>
        /// Specialized default method used to read the pilot/diode voltage for example. If the reads fail then really slow the modbus communication down. This method takes the dynamics of
        /// modbus communication into account: buffer overflows, too quick msgs for slaves etc
        /// </summary>
        bool ReadRegistersSlower(byte slaveAddress, ushort startingRegister, ushort nrOfRegisters, out byte[] values);

        /// <summary>
        /// Stop listening
        /// </summary>
        void BeginStopping();


    }
}
