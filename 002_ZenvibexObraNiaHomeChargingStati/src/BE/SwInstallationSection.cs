using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    /// <summary>
    /// Progress of a software installation. InstallerRestarts starts at 0 and counts restarts
    /// during one install attempt.
    /// </summary>
    public class SwInstallationSection
    {
        public DateTime? StartedLocalTime;
        public SwInstallationStatusEnum Status;
        public String NewVersion;
        /// <summary>
        /// the number of times ChInstaller was restarted while trying to install the new version.
        /// </summary>
        public Int32 InstallerRestarts = 0;
    }
}
