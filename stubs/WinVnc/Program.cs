// Stand-in for winCeVncServer\winvnc.exe, the device's VNC server. No screen is served here: the
// program only runs until it is ended.
using System.Threading;

namespace Zenvibex.ObraNia.Stubs.WinVnc
{
    static class Program
    {
        static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
