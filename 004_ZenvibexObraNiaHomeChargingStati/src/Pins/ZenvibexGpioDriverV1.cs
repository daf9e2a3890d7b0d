/*
 * Drives an output pin by sending control codes to a native GPIO device. The static constructor
 * opens the device once with the platform's CreateFile. Each WriteOutputValueToDevice call passes
 * that shared handle to DeviceIoControl, using the requested enum value as the control code.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenvibex.ObraNia.HomeChargingStation.Peripherals.Pins {
    internal static class ZenvibexGpioDriverV1 {
        const uint GENERIC_READ = 0x80000000;
        const uint GENERIC_WRITE = 0x40000000;

        const int FILE_SHARE_READ = 0x00000001;
        const int FILE_SHARE_WRITE = 0x00000002;
        const int CREATE_NEW = 0x00000001;
        const int CREATE_ALWAYS = 0x00000002;
        const int OPEN_EXISTING = 0x00000003;
        const int OPEN_ALWAYS = 0x00000004;
        const int TRUNCATE_EXISTING = 0x00000005;

        const uint FILE_FLAG_WRITE_THROUGH = 0x80000000;
        const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        const uint FILE_FLAG_RANDOM_ACCESS = 0x10000000;
        const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        [DllImport("coredll.dll", SetLastError = true)]
        public static extern int DeviceIoControl(
            IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer,
            uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize,
            ref int lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("coredll.dll")]
        private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);


        /// <summary>
        /// The handle is opened once in the static constructor, shared by every write, and never
        /// closed.
        /// </summary>
        static IntPtr _gpioFile;

        public enum PinEnum {
            /// <summary>
            /// Each member's value is passed unchanged as the I/O control code.
            /// </summary>
            IO_CTL_PIN_B0_ON = 11,
            IO_CTL_PIN_B0_OFF = 12
        }

        static ZenvibexGpioDriverV1() {
            _gpioFile = CreateFile("EGP1:", GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
        }

        internal static void WriteOutputValueToDevice(PinEnum controlValue) {
            int i = 0;
            // No input or output buffer is used, and neither the returned byte count nor the
            // call's result is examined.
            DeviceIoControl(_gpioFile, (uint)controlValue, IntPtr.Zero, 0, IntPtr.Zero, 0, ref i, IntPtr.Zero);
        }

    }
}
