using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid
{
    /// <summary>
    /// http://www.eventhelix.com/realtimemantra/Patterns/event_listener.htm
    /// </summary>
    public interface IRfidReader
    {
        /// <summary>
        /// Raised for each card read while listening.
        /// </summary>
        event EventHandler<CardSwipedArgs> CardSwiped;
        event EventHandler<ErrorEventArgs> ErrorOccurred;
        /// <summary>
        /// Gets a value indicating whether RFID reader is actively listening to incoming events
        /// </summary>
        bool IsListening { get;  }
        /// <summary>
        /// Returns the card number as a string, read on demand rather than by event.
        /// </summary>
        string ReadPetrolCardNumber();
        /// <summary>
        /// The only work that the class does. String type argument indicates the reason
        /// </summary>
        /// <param name="reason">Explains rationale for listening. Used to detect a loop that may cause RFID reader to create self-inflicted events.</param>
        /// <returns>Method returns success</returns>
        bool StartListening(string reason);
        /// <summary>
        /// Stop listening
        /// </summary>
        /// <param name="reason">Reason for stopping</param>
        void StopListening(string reason);
        /// <summary>
        /// key is written into the given card sector; isTypeA picks which of the two sector keys is
        /// written.
        /// </summary>
        bool WriteKeyToEprom(byte sector, bool isTypeA, byte[] key);

        /// <summary>
        /// Lets tests raise ErrorOccurred without a real fault.
        /// </summary>
        void TestOnErrorOccurred();
    }
}
