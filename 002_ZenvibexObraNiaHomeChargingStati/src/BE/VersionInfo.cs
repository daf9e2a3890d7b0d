/*
 * Holds hardware and software major and minor version numbers as bytes, and each one starts at
 * zero.
 */
using System.Net.Sockets;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class VersionInfo
    {
        public byte HardwareMajor = 0;
        public byte HardwareMinor = 0;
        public byte SoftwareMajor = 0;
        public byte SoftwareMinor = 0;
    }
}
