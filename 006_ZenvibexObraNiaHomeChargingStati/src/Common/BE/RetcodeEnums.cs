namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    // Result codes of the back-office requests; the numbers go into the SOAP replies.
    public enum RemoteStartChargingRetcodeEnum
    {
        Ok = 0,
        OperationError,
        IlegalCode,
        SocketCodeIsIlegal1234,
        ChargingSpotIsReserved,
        SocketIsTakenByOC,
        SocketIsNotWorking123,
        RemoteStartChargingHasNotFinishedYet,
        ChargingNotStarted,
        TemporaryError
    }

    public enum RemoteStopChargingRetcodeEnum
    {
        Ok = 0,
        ChargingIsNotInProgress,
        ChargingSpotIsIdle,
        ChargingSpotIsBroken,
        TemporaryError
    }

    // 0 means the request was accepted.
    public enum RestartStationRetcodeEnum
    {
        IlegalCode = 1,
        Periphery = 2
    }

    // 2 is also what Downloader.BeginZipDownload returns when the download cannot begin.
    public enum QueueSwInstallResponseRetcode
    {
        Ok = 0,
        Busy = 1,
        TemporaryError = 2
    }
}
