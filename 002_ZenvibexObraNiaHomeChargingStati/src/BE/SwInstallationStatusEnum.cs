namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public enum SwInstallationStatusEnum
    {
        /// <summary>
        /// NotDownloading is 0, so an unset status reads as not downloading.
        /// </summary>
        NotDownloading = 0,
        Downloading = 1,
        DownloadError = 2,
        FileError = 3,
        Unzipping = 4,
        PreparationComplete = 5,
        InstallationFinished = 6
    }
}
