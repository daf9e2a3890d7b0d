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
        InstallationFinished = 6,

        // Names the web app, the station and the installer use for the states above.
        None = NotDownloading,
        DownloadingInstallationFile = Downloading,
        ErrorDuringDownloadOfInstallationFile = DownloadError,
        DownloadFailed = DownloadError,
        ErrorInInstallationPackage = FileError,
        Error = FileError,
        Extracting = Unzipping,
        Finished = InstallationFinished,
        SwInstalationFinished = InstallationFinished,
        /// <summary>Downloaded, not yet extracted.</summary>
        DownloadComplete = 7
    }
}
