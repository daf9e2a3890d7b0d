/*
 * Event data carrying the card number of a swiped RFID card, readable and settable.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid
{
    public class CardSwipedArgs : EventArgs
    {
        String _cardNumber;

        public String CardNumber
        {
            get { return _cardNumber; }
            set { _cardNumber = value; }
        }
    }
}
