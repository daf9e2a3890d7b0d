/*
 * Lists the running processes by reading each numeric /proc directory's cmdline and status files,
 * and kills a process by ID through System.Diagnostics. Enumerate only appends to the caller's
 * list, so entries already in it stay. Both methods log failures through the shared logger and
 * return false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common
{
    /// <summary>
    /// Lists and kills the processes running on the station, from the /proc file system.
    /// A managed program runs under mono, so its executable is the .exe on its command line.
    /// </summary>
    public static class ProcessEnumerator
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        public static bool Enumerate(ref List<ProcEntry> processes)
        {
            try
            {
                foreach (string dir in Directory.GetDirectories("/proc"))
                {
                    uint pid;
                    // Only directory names that parse as numbers are process IDs; anything else
                    // under /proc is skipped.
                    if (!uint.TryParse(Path.GetFileName(dir), out pid))
                        continue;
                    try
                    {
                        // cmdline holds the arguments separated by NUL bytes, so
                        // "mono\0/opt/app/Station.exe\0" yields "/opt/app/Station.exe"; without
                        // any .exe argument the first argument is used.
                        string[] args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split('\0');
                        string exe = args[0];
                        foreach (string arg in args)
                        {
                            if (arg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                            {
                                exe = arg;
                                break;
                            }
                        }
                        uint threads = 0;
                        foreach (string line in File.ReadAllLines(Path.Combine(dir, "status")))
                        {
                            // Substring(8) drops the "Threads:" prefix, and Trim removes the tab
                            // before the count.
                            if (line.StartsWith("Threads:"))
                                threads = uint.Parse(line.Substring(8).Trim());
                        }
                        // Backslashes become slashes so GetFileName also strips Windows-style
                        // paths, e.g. "C:\app\Station.exe" gives "Station.exe".
                        processes.Add(new ProcEntry { ExeName = Path.GetFileName(exe.Replace('\\', '/')), ID = pid, Threads = threads });
                    }
                    catch (IOException)
                    {
                        // the process ended while it was being read
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception other than IOException ends the whole scan here, leaving entries
                // added so far in the list.
                _log.ErrorException("Could not enumerate processes", ex);
                return false;
            }
        }

        public static bool KillProcess(uint processId)
        {
            try
            {
                // An ID with no running process throws, which is logged and reported as false.
                Process.GetProcessById((int)processId).Kill();
                return true;
            }
            catch (Exception ex)
            {
                _log.ErrorException("Could not kill process " + processId, ex);
                return false;
            }
        }
    }
}
