/*
 * Exception that RfidCommunication.Open raises when the serial port fails to open.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid {
  public class CannotOpenComPortException : ApplicationException {
      public CannotOpenComPortException(string message)
        : base(message) {
    }
  }
}
