/*
 * Derives feature flags from the socket controller's version once, in the constructor; they cannot
 * change afterwards. A null version throws there.
 */
namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    /// <summary>
    /// Derived from version returned by socket controller.
    /// </summary>
    public class SocketControllerCapabilities
    {
        public bool IsFeedbackRepresentedAsOneFlag { get; private set; }
        public bool CanLockCable { get; private set; }

        public SocketControllerCapabilities(VersionInfo socketControllerVersion)
        {
            // Hardware major 1 or 2 gives true; 3 and above give false.
            IsFeedbackRepresentedAsOneFlag = socketControllerVersion.HardwareMajor < 3;
            // Example: software 6.0 gives false, while 6.1 and 7.0 give true.
            CanLockCable = socketControllerVersion.SoftwareMajor > 6 || (socketControllerVersion.SoftwareMajor == 6 && socketControllerVersion.SoftwareMinor >= 1);
        }
    }
}
