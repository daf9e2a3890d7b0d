/*
 * Defines two RFID exception types, both derived from ApplicationException.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid
{
	using System;

	/// <summary>
	/// The reader catches this when opening the port, then closes and reopens it.
	/// </summary>
	internal class ComPortAlreadyOpenException : ApplicationException
	{
		public ComPortAlreadyOpenException(string message)
			: base(message)
		{
		}
	}


	internal class RfidReaderUnexpectedValueException : ApplicationException
	{
		/// <summary>
		/// Without a message, it uses a fixed default text.
		/// </summary>
		public RfidReaderUnexpectedValueException() : base("RfidReader je vrnil nepričakovano vrednost.") { }
		public RfidReaderUnexpectedValueException(string message) : base(message) { }
	}
}
