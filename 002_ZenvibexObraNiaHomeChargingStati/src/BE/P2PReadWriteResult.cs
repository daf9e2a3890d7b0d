/*
 * Outcome codes for peer-to-peer reads and writes; only OK is zero, and every failure is nonzero.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum P2PReadWriteResult
    {
        OK = 0,
        Timeout = 1,//NetworkTimeout
        Disconnected = 2,//NetworkDisconnect
        BufferFail = 3,//BufferTooSmall
        OutOfMemory = 4,//OutofMemory
        InvalidHandle = 5,//ConnectionLost
    }
}
