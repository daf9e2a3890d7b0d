/*
 * Plain holder for a serial port's name, baud rate, data bits, parity and stop bits.
 */
using System.IO.Ports;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid
{
	internal class SerialPortSettings
	{
		public string   PortName;
		public int      BaudRate;
		public int      Databits;
		public Parity   Parity;
		public StopBits StopBits;
	}
}
