using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.HomeChargingStation.Operations;
using Zenvibex.ObraNia.HomeChargingStation.Peripherals.Rfid;

namespace Zenvibex.ObraNia.Tests
{
    /// <summary>
    /// Runs a test in an application domain of its own (the station, listener, simulator and
    /// database queue are singletons), in a fresh copy of the station folder Operations ships,
    /// where the program is started through its Main.
    /// </summary>
    static class StationDomain
    {
        /// <summary>The program's Main, once started in this domain.</summary>
        internal static Thread Program;

        /// <summary>Run at the end of the test, before the program quits.</summary>
        internal static Action BeforeQuit;

        /// <summary>
        /// Outside a station domain: runs the test in a new one and returns true.
        /// Inside it: returns false, so the test's body runs there.
        /// </summary>
        internal static bool InStation(Type tests, string test)
        {
            if (AppDomain.CurrentDomain.GetData("test") != null)
                return false;
            string bin = Path.GetDirectoryName(typeof(StationDomain).Assembly.Location);
            string folder = Path.Combine(Path.GetTempPath(), "obrania-station-" + Guid.NewGuid().ToString("N"));
            CopyFolder(Path.Combine(bin, "NANDFlash"), Path.Combine(folder, "NANDFlash"));
            Environment.CurrentDirectory = folder;
            AppDomain domain = AppDomain.CreateDomain(test, null, AppDomain.CurrentDomain.SetupInformation);
            string failure;
            try
            {
                domain.SetData("tests", tests.FullName);
                domain.SetData("test", test);
                domain.DoCallBack(RunTest);
                failure = (string)domain.GetData("failure");
            }
            finally
            {
                try { AppDomain.Unload(domain); } catch (CannotUnloadAppDomainException) { }
                Environment.CurrentDirectory = bin;
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
            if (failure != null)
                Assert.Fail(failure);
            return true;
        }

        static void RunTest()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            try
            {
                Type tests = typeof(StationDomain).Assembly.GetType((string)domain.GetData("tests"));
                tests.GetMethod((string)domain.GetData("test")).Invoke(Activator.CreateInstance(tests), null);
            }
            catch (Exception ex)
            {
                domain.SetData("failure", (ex is TargetInvocationException ? ex.InnerException : ex).ToString());
            }
            finally
            {
                if (BeforeQuit != null)
                    BeforeQuit();
                if (Program != null)
                {
                    // The window's Kill button path: web servers, station, database queue, Modbus.
                    OperationsManager.Instance.Quit(false, "test finished");
                    Program.Join(20000);
                }
            }
        }

        internal static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>Runs the program's Main and waits until its station and web servers have started.</summary>
        internal static void StartProgram()
        {
            MethodInfo main = typeof(OperationsManager).Assembly.GetType("Zenvibex.ObraNia.HomeChargingStation.Operations.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            Program = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
            Program.Start();
            Until(() => OperationsManager.Instance.IsWebStarted, "the station has started");
        }

        /// <summary>What the RFID reader's CardSwiped event hands the station.</summary>
        internal static void Swipe(string card)
        {
            typeof(Station).GetMethod("RfidReader_CardSwiped", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Station.Instance, new object[] { null, new CardSwipedArgs { CardNumber = card } });
        }

        /// <summary>A local port that nothing listens on.</summary>
        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        internal static void Until(Func<bool> condition, string what, int seconds = 20)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), "timed out waiting until " + what);
        }
    }
}
