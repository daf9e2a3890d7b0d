// Stand-in for NANDFlash\Zenvibex\Shutdown\Shutdown.exe, the device's program that suspends or
// resets Windows CE. Nothing is suspended here: each request is only recorded, one line
// (time and arguments) appended to Shutdown.log beside this program.
using System;
using System.IO;

namespace Zenvibex.ObraNia.Stubs.Shutdown
{
    static class Program
    {
        static void Main(string[] args)
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shutdown.log");
            File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " asked: " + string.Join(" ", args) + Environment.NewLine);
        }
    }
}
