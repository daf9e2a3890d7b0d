using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Network;

namespace Zenvibex.ObraNia.Tests
{
    /// <summary>
    /// The Installer and the ServiceStarter run as the station runs them: under mono, in a station
    /// folder (the device's root) that is the current directory, with a registry of their own.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// A relative path, resolved against the station folder that NewStation made current.
        /// </summary>
        const string Zen = "NANDFlash/Zenvibex/";
        /// <summary>
        /// The queued package folder; the package's own copies of station files sit under Inst +
        /// Zen, for example Inst + Zen + "operations/Operations.exe" is
        /// NANDFlash/Zenvibex/NovaInstalacija/NANDFlash/Zenvibex/operations/Operations.exe.
        /// </summary>
        const string Inst = Zen + "NovaInstalacija/";
        /// <summary>
        /// The test's build output, from which the programs, the libraries and the shipped registry
        /// are copied.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Every folder made by NewStation, deleted in Dispose.
        /// </summary>
        readonly List<string> _stations = new List<string>();

        public void Dispose()
        {
            // Each station folder was made the current directory, so the current directory is
            // first moved away from them; an IOException on a delete is swallowed and leaves that
            // folder behind rather than failing the test.
            Environment.CurrentDirectory = Path.GetTempPath();
            foreach (string dir in _stations)
                try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// A fresh station folder made the current directory: settings, a language file, the
        /// installation state, the Shutdown stand-in, and a registry in which the station has
        /// booted before (its MAC address is already set, so no restart is asked for).
        /// </summary>
        private void NewStation(SwInstallationStatusEnum status, int installerRestarts, bool replaceDatabase = false)
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets a folder of
            // its own.
            string dir = Path.Combine(Path.GetTempPath(), "obrania-station-" + Guid.NewGuid().ToString("N"));
            // Creating LanguageRes also creates the station folder and Zen above it.
            Directory.CreateDirectory(Path.Combine(dir, Zen, "LanguageRes"));
            _stations.Add(dir);
            // Must come before the writes below, which all use relative paths.
            Environment.CurrentDirectory = dir;
            new ChStatSettings
            {
                // The first test checks that this code survives a "StationCode=HACKED" line in the
                // package.
                StationCode = "INST-1",
                MonitoringWSAddress = "http://127.0.0.1:9/ws",
                AuthenticationMethodVersion = "1",
                DefaultCulture = "en-GB",
                ModbusPort = "ModbusSimulator",
                IEC61851SlaveNumber = 1,
                IOControllerSlaveNumber = 3,
                MonitoringCommunicationProtocol = CentralSystemCommProtocolEnum.WebServicesV01,
                UserInterfaceType = UserInterfaceTypeEnum.LCD,
                EthernetAdapter = new NetworkAdapterSettings { EnableDHCP = true, MacAddress = "32.4.9.24.0.5", DNS = "" },
                PowerManagement = new ChStatSettings.PowerManagementSettings(),
                ChargingSpots = new[] { new ChStatSettings.ChSpotSettings { SocketCode = "1", SocketTypeEnum = SocketType.Type2, MeterCommunicationTypeEnum = MeterCommunicationType.NoMeter } }
            }.WriteToFile();
            // Named for the DefaultCulture set above.
            File.WriteAllText(Zen + "LanguageRes/LanguageRes.en-GB.SS.xml",
                "<LanguageRes><FullLcd_PleaseWait>Please wait</FullLcd_PleaseWait><FullLcd_StationNotWorking>Not working</FullLcd_StationNotWorking></LanguageRes>");
            // The status is written by the enum's ToString, the same name InstallationStatus reads
            // back with Enum.Parse; for example, PreparationComplete with 5 gives
            // <Status>PreparationComplete</Status><InstallerRestarts>5</InstallerRestarts>.
            File.WriteAllText(Zen + "CurrentState.xml", "<StationState><SwInstallation><Status>" + status + "</Status><InstallerRestarts>" + installerRestarts
                + "</InstallerRestarts></SwInstallation><ShouldReplaceDatabase>" + (replaceDatabase ? "true" : "false") + "</ShouldReplaceDatabase></StationState>");
            // Placed where the station looks for Shutdown; a Shutdown.log beside it shows that a
            // suspend or reset was asked for.
            CopyProgram("Shutdown.exe", Zen + "Shutdown/Shutdown.exe", false);
            // The folder layout that RegistryValue reads: lower-case key folders, each with its
            // values.xml.
            Directory.CreateDirectory("registry/LocalMachine/comm/dm9ce1/parms");
            // Gives SoftwareMacAddress0 to SoftwareMacAddress5; these hex bytes are the settings'
            // MacAddress 32.4.9.24.0.5 (0x20 = 32, 0x18 = 24), which is what marks the station as
            // booted before.
            File.WriteAllText("registry/LocalMachine/comm/dm9ce1/parms/values.xml", "<values>"
                + string.Concat("20 04 09 18 00 05".Split(' ').Select((v, i) => "<value name=\"SoftwareMacAddress" + i + "\" type=\"string\">" + v + "</value>")) + "</values>");
        }

        /// <summary>
        /// Copies a built program to dest, and with withLibraries the station assemblies and the
        /// three extra libraries into the same folder; the program copy does not overwrite, so
        /// copying to the same dest twice throws.
        /// </summary>
        private static void CopyProgram(string exe, string dest, bool withLibraries)
        {
            // The full path comes first, because a bare file name such as "ServiceStarter.exe" has
            // an empty directory name, and CreateDirectory("") throws.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest)));
            // The source is resolved against Bin, while dest stays relative to the station folder.
            File.Copy(Path.Combine(Bin, exe), dest);
            if (withLibraries)
                foreach (string lib in Directory.GetFiles(Bin, "Zenvibex.ObraNia.*ChargingStation*.dll")
                         .Concat(new[] { "Stubs.dll", "libcoredll.so", "Mono.Data.Sqlite.dll" }.Select(f => Path.Combine(Bin, f))))
                    File.Copy(lib, Path.Combine(Path.GetDirectoryName(dest), Path.GetFileName(lib)), true);
        }

        /// <summary>
        /// The first executable becomes the main service; called with none, it writes an empty
        /// list.
        /// </summary>
        private static void WriteServices(params string[] executables)
        {
            // Names follow position: S0, S1, and so on.
            var services = executables.Select((e, i) => new ServiceInfo { ServiceName = "S" + i, Executable = e, IsMainService = i == 0 }).ToArray();
            using (var w = File.CreateText(Zen + "ChargingStationServices.xml"))
                new XmlSerializer(typeof(ServiceInfo[])).Serialize(w, services);
        }

        /// <summary>Runs a program under mono with the given standard input and waits for its end.</summary>
        private static void Run(string exe, string input = "", int timeoutMs = 60000)
        {
            // Quoting keeps a path with spaces as one argument to mono.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Environment.CurrentDirectory
            };
            // Mono's registry then reads and writes this station's registry folder instead of the
            // machine's.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.GetFullPath("registry");
            // The user hive then lies under home/.mono/registry, where RegistryValue looks when
            // user is set.
            info.EnvironmentVariables["HOME"] = Path.GetFullPath("home");
            using (var p = Process.Start(info))
            {
                // Output is read and dropped so that a chatty child cannot block on a full pipe
                // and outlast the timeout.
                p.OutputDataReceived += delegate { };
                p.ErrorDataReceived += delegate { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Closing input right after writing ends the child's input; with the default empty
                // input no ENTER is ever read.
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                // On a timeout the child is killed before the test fails, so no process outlives
                // the test.
                if (!p.WaitForExit(timeoutMs))
                {
                    p.Kill();
                    Assert.Fail(exe + " did not end within " + timeoutMs + " ms");
                }
            }
        }

        private static XElement Installation()
        {
            return XDocument.Load(Zen + "CurrentState.xml").Root.Element("SwInstallation");
        }

        private static SwInstallationStatusEnum InstallationStatus()
        {
            return (SwInstallationStatusEnum)Enum.Parse(typeof(SwInstallationStatusEnum), Installation().Element("Status").Value);
        }

        /// <summary>
        /// Looks for an exact line "EventType: N", where N is the enum's integer value.
        /// </summary>
        private static bool EventStored(EventType eventType)
        {
            return File.Exists(Zen + "EventList.xml") && File.ReadAllLines(Zen + "EventList.xml").Contains("EventType: " + (int)eventType);
        }

        private static void WaitFor(string file)
        {
            // Polls up to 300 times at 100 ms, about 30 s, for the file to exist and be non-empty;
            // on a timeout it returns quietly and the assertions that follow decide.
            for (int i = 0; i < 300 && !(File.Exists(file) && new FileInfo(file).Length > 0); i++)
                Thread.Sleep(100);
        }

        /// <summary>A queued package: the installer with its libraries, InstallationFiles.xml and UpdatedSettings.txt.</summary>
        private static void QueuePackage(bool withMissingFile, params string[] updatedSettings)
        {
            // The installer runs from the package folder with its libraries beside it.
            CopyProgram("Installer.exe", Inst + "installer.exe", true);
            Directory.CreateDirectory(Inst + Zen + "operations/wwwroot");
            File.WriteAllText(Inst + Zen + "operations/Operations.exe", "new operations");
            File.WriteAllText(Inst + Zen + "operations/wwwroot/index.html", "<html/>");
            // The tree the installer copies from; withMissingFile lists Missing.dll, which is
            // never written, so one copy must fail.
            var operations = new InstFolder { FullName = Inst + Zen + "operations" };
            operations.Files.Add(new InstFile { FullName = Inst + Zen + "operations/Operations.exe" });
            if (withMissingFile)
                operations.Files.Add(new InstFile { FullName = Inst + Zen + "operations/Missing.dll" });
            var wwwroot = new InstFolder { FullName = Inst + Zen + "operations/wwwroot" };
            wwwroot.Files.Add(new InstFile { FullName = Inst + Zen + "operations/wwwroot/index.html" });
            operations.Folders.Add(wwwroot);
            var root = new InstFolder { FullName = Inst };
            root.Folders.Add(operations);
            using (var w = File.CreateText(Inst + "InstallationFiles.xml"))
                new XmlSerializer(typeof(InstFolder)).Serialize(w, root);
            // One Name=Value per line; a line without '=' is passed along unchanged.
            File.WriteAllLines(Inst + "UpdatedSettings.txt", updatedSettings);
            // the station's current version of the files; its main service (stopped first) is not running
            Directory.CreateDirectory(Zen + "operations");
            // The station's older file, so the tests can see whether it was overwritten.
            File.WriteAllText(Zen + "operations/Operations.exe", "old operations");
            // This executable is never created.
            WriteServices(Zen + "probe/NotRunningMainService.exe");
        }

        [Fact]
        public void InstallerCopiesThePackageAndAppliesTheUpdatedSettings()
        {
            NewStation(SwInstallationStatusEnum.PreparationComplete, 6);
            // The old key that "OtherSettings.RemoveAllKeys=1" must remove before NEWKEY is added.
            File.WriteAllText(Zen + "OtherSettings.xml", "<OtherSettings><TrustedServerPublicKeys><string>OLDKEY</string></TrustedServerPublicKeys></OtherSettings>");
            QueuePackage(false,
                "EthernetAdapter.DNS=10.0.0.53",
                "MonitoringWSAddress=http://127.0.0.1:8/new?site=2",
                "MonitoringWSCertificateCheck=MatchServerPublicKey",
                "OtherSettings.RemoveAllKeys=1",
                "OtherSettings.CertPublicKey=NEWKEY",
                "AuthenticationMethodVersion=2",
                "PowerManagement.ServiceProvider.Enabled=True",
                "StationCode=HACKED",
                "AuthenticationMethodVersion 9");

            Run(Inst + "installer.exe");

            Assert.Equal("new operations", File.ReadAllText(Zen + "operations/Operations.exe"));
            Assert.Equal("<html/>", File.ReadAllText(Zen + "operations/wwwroot/index.html"));
            // The installer wrote the settings in its own process, so they are read from the file
            // again.
            ChStatSettings.ReloadCurrent();
            ChStatSettings settings = ChStatSettings.Current;
            Assert.Equal("10.0.0.53", settings.EthernetAdapter.DNS);
            Assert.Equal("http://127.0.0.1:8/new?site=2", settings.MonitoringWSAddress);
            Assert.Equal(CertificateCheckEnum.MatchServerPublicKey, settings.MonitoringWSCertificateCheck);
            Assert.Equal("2", settings.AuthenticationMethodVersion);
            Assert.True(settings.PowerManagement.ServiceProvider.Enabled);
            // StationCode is left unchanged even though the package asks for HACKED.
            Assert.Equal("INST-1", settings.StationCode);
            string otherSettings = File.ReadAllText(Zen + "OtherSettings.xml");
            Assert.Contains("NEWKEY", otherSettings);
            Assert.DoesNotContain("OLDKEY", otherSettings);
            Assert.Equal(SwInstallationStatusEnum.SwInstalationFinished, InstallationStatus());
            Assert.True(EventStored(EventType.InstallationCompleted));
            Assert.False(EventStored(EventType.InstallationError));
        }

        [Fact]
        public void ACertificateCheckAloneIsSaved()
        {
            NewStation(SwInstallationStatusEnum.PreparationComplete, 6);
            QueuePackage(false, "MonitoringWSCertificateCheck=OwnCertificate");

            Run(Inst + "installer.exe");

            ChStatSettings.ReloadCurrent();
            Assert.Equal(CertificateCheckEnum.OwnCertificate, ChStatSettings.Current.MonitoringWSCertificateCheck);
        }

        [Fact]
        public void AFailedCopyFailsTheInstallation()
        {
            NewStation(SwInstallationStatusEnum.PreparationComplete, 6);
            QueuePackage(true, "MonitoringWSAddress=http://127.0.0.1:8/new");

            Run(Inst + "installer.exe");

            // The file copied before the missing one stays replaced, but the status, the events
            // and the settings below show the installation as failed.
            Assert.Equal("new operations", File.ReadAllText(Zen + "operations/Operations.exe"));
            Assert.Equal(SwInstallationStatusEnum.PreparationComplete, InstallationStatus());
            Assert.True(EventStored(EventType.InstallationError));
            Assert.False(EventStored(EventType.InstallationCompleted));
            ChStatSettings.ReloadCurrent();
            // Still the address NewStation wrote, not the package's.
            Assert.Equal("http://127.0.0.1:9/ws", ChStatSettings.Current.MonitoringWSAddress);
        }

        [Fact]
        public void InstallerResetsTheStationUnlessCancelledOrRestartedMoreThanFiveTimes()
        {
            // No ENTER (a script's input at its end): the station is reset after 10 s.
            NewStation(SwInstallationStatusEnum.PreparationComplete, 5);
            CopyProgram("Installer.exe", Inst + "installer.exe", true);
            Run(Inst + "installer.exe");
            Assert.Equal("6", Installation().Element("InstallerRestarts").Value);
            WaitFor(Zen + "Shutdown/Shutdown.log");
            Assert.Contains("asked: s", File.ReadAllText(Zen + "Shutdown/Shutdown.log"));

            // More than 5 restarts: no reset, the count stays.
            NewStation(SwInstallationStatusEnum.PreparationComplete, 6);
            CopyProgram("Installer.exe", Inst + "installer.exe", true);
            Run(Inst + "installer.exe");
            Assert.Equal("6", Installation().Element("InstallerRestarts").Value);
            Assert.False(File.Exists(Zen + "Shutdown/Shutdown.log"));

            // ENTER cancels the reset.
            NewStation(SwInstallationStatusEnum.PreparationComplete, 0);
            CopyProgram("Installer.exe", Inst + "installer.exe", true);
            // The 8000 ms timeout is shorter than the 10 s reset delay, so the run must end
            // through ENTER; the count goes from 0 to 1.
            Run(Inst + "installer.exe", "\n", 8000);
            Assert.Equal("1", Installation().Element("InstallerRestarts").Value);
            Assert.False(File.Exists(Zen + "Shutdown/Shutdown.log"));
        }

        [Fact]
        public void ServiceStarterStartsTheListedServicesOrThePendingInstaller()
        {
            // Each started program is the Shutdown stand-in under another name, which records its start beside itself.
            foreach (var status in new[] { SwInstallationStatusEnum.None, SwInstallationStatusEnum.PreparationComplete })
            {
                // Each status gets a fresh station, so a log from the first pass cannot satisfy
                // the second.
                NewStation(status, 0);
                CopyProgram("ServiceStarter.exe", "ServiceStarter.exe", true);
                CopyProgram("Shutdown.exe", Zen + "operations/Operations.exe", false);
                CopyProgram("Shutdown.exe", Zen + "landis/Landis.exe", false);
                CopyProgram("Shutdown.exe", Inst + "installer.exe", false);
                WriteServices(Zen + "operations/Operations.exe", Zen + "landis/Landis.exe");

                Run("ServiceStarter.exe");

                bool installing = status == SwInstallationStatusEnum.PreparationComplete;
                // When installing, both waits are for the installer's log; otherwise each
                // service's log is awaited.
                WaitFor(installing ? Inst + "Shutdown.log" : Zen + "landis/Shutdown.log");
                WaitFor(installing ? Inst + "Shutdown.log" : Zen + "operations/Shutdown.log");
                // Either the installer runs or the listed services run, never both.
                Assert.Equal(installing, File.Exists(Inst + "Shutdown.log"));
                Assert.Equal(!installing, File.Exists(Zen + "operations/Shutdown.log"));
                Assert.Equal(!installing, File.Exists(Zen + "landis/Shutdown.log"));
            }
        }

        /// <summary>A value of the station's registry: HKLM's key, or the user hive's where user is set.</summary>
        private static string RegistryValue(string key, string name, bool user = false)
        {
            string hive = user ? "home/.mono/registry/CurrentUser/" : "registry/LocalMachine/";
            // The key is lower-cased and its backslashes turned to slashes, so
            // Comm\DM9CE1\Parms\TcpIp reads
            // registry/LocalMachine/comm/dm9ce1/parms/tcpip/values.xml; Single throws when the
            // value is missing or repeated.
            return XDocument.Load(hive + key.ToLower().Replace('\\', '/') + "/values.xml").Root.Elements("value")
                .Single(v => (string)v.Attribute("name") == name).Value;
        }

        [Fact]
        public void FirstBootOnTheShippedRegistryWritesTheDeviceSettingsAndRestarts()
        {
            NewStation(SwInstallationStatusEnum.None, 0);
            // The shipped registry has no MAC address set, so the ServiceStarter takes this as a
            // first boot.
            Directory.Delete("registry", true);
            StationDomain.CopyFolder(Path.Combine(Bin, "registry"), "registry");
            ChStatSettings.ReloadCurrent();
            ChStatSettings settings = ChStatSettings.Current;
            // The network name and adapter settings that the assertions below expect in the
            // registry.
            settings.NetworkName = "GarageCharger";
            settings.EthernetAdapter = new NetworkAdapterSettings { EnableDHCP = false, MyIP = "10.20.30.40", Subnetmask = "255.255.0.0", DefaultGateway = "10.20.0.1", DNS = "10.20.0.2", MacAddress = "32.4.9.24.0.5" };
            settings.WriteToFile();
            CopyProgram("ServiceStarter.exe", "ServiceStarter.exe", true);
            // With no services listed, the run covers only the start-up steps.
            WriteServices();

            // A longer timeout, since the first boot does more work before it ends.
            Run("ServiceStarter.exe", "", 90000);

            // Exactly one log file is expected; on failure the assertion prints its text.
            string log = File.ReadAllText(Directory.GetFiles("logs").Single());
            Assert.False(log.Contains("Exception"), log);
            Assert.Equal("ZenvibexGpioDriver.dll", RegistryValue(@"Drivers\BuiltIn\ZenvibexGpioDriver", "Dll"));
            Assert.Equal("0", RegistryValue(@"Software\Microsoft\Clock", "AutoDst"));
            Assert.Equal("1", RegistryValue(@"Software\Zenvibex", "IsTimeZoneSet", true));
            Assert.Equal("GarageCharger", RegistryValue("Ident", "Name"));
            // EnableDHCP = false is stored as "0".
            Assert.Equal(new[] { "0", "10.20.30.40", "255.255.0.0", "10.20.0.1", "10.20.0.2" },
                new[] { "EnableDHCP", "IpAddress", "Subnetmask", "DefaultGateway", "DNS" }.Select(name => RegistryValue(@"Comm\DM9CE1\Parms\TcpIp", name)));
            // The new driver and settings are loaded by a restart.
            WaitFor(Zen + "Shutdown/Shutdown.log");
            Assert.Contains("asked: s", File.ReadAllText(Zen + "Shutdown/Shutdown.log"));
        }

        [Fact]
        public void ServiceStarterReplacesACorruptedDatabaseWithTheOriginal()
        {
            // Sets ShouldReplaceDatabase in CurrentState.xml.
            NewStation(SwInstallationStatusEnum.None, 0, true);
            CopyProgram("ServiceStarter.exe", "ServiceStarter.exe", true);
            WriteServices();
            File.WriteAllText(Zen + "ChStat.udb", "corrupted");
            File.WriteAllText(Zen + "ChStat.original.udb", "original");

            Run("ServiceStarter.exe");

            // The original takes the working name, the damaged file is kept under the .corrupted
            // name, and the flag is cleared so the replacement is not repeated.
            Assert.Equal("original", File.ReadAllText(Zen + "ChStat.udb"));
            Assert.Equal("corrupted", File.ReadAllText(Zen + "ChStat.corrupted.udb"));
            Assert.Equal("false", XDocument.Load(Zen + "CurrentState.xml").Root.Element("ShouldReplaceDatabase").Value);
        }
    }
}
