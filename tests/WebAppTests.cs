/*
 * Drives the station's browser interface end to end over raw TCP. Each test first calls InStation,
 * which returns true outside a station domain after rerunning the same method inside a new one, so
 * the test body only executes there. Start launches the program, or only a session manager for
 * file serving, and a TcpIpServer on a free loopback port, kept in static fields the helpers
 * share. Http writes a hand-built request and reads until the connection closes. Call wraps Http
 * for the JSONP .parseme actions, and LogIn stores the session id every later call appends.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Linq;
using Xunit;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Operations;
using Zenvibex.ObraNia.HomeChargingStation.Operations.Web;
using Zenvibex.ObraNia.HomeChargingStation.WS;

namespace Zenvibex.ObraNia.Tests
{
    /// <summary>
    /// The local web app: real HTTP requests to the browser server (TcpIpServer handing each
    /// connection to HttpServer and HomeWebServerImpl, as StartWeb joins them) on a free local
    /// port. As in OperationsTests, each test runs in an application domain of its own with a fresh
    /// copy of the station folder, and the station is started through the program's Main.
    /// </summary>
    public class WebAppTests
    {
        /// <summary>
        /// The install folder, relative to the station folder. The package's InstallationFiles.xml
        /// and the checks on a queued package both point here.
        /// </summary>
        const string Inst = "NANDFlash/Zenvibex/NovaInstalacija/";
        /// <summary>
        /// ISO-8859-1 maps each byte to one char and back unchanged, so binary bodies such as zips
        /// keep their bytes when passed through strings.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        /// <summary>
        /// Static fields belong to one application domain, and each test runs in a domain of its
        /// own, so these start fresh for every test.
        /// </summary>
        static TcpIpServer _server;
        static int _port;
        /// <summary>
        /// Stays empty until LogIn; calls made before it send sessionId with no value.
        /// </summary>
        static string _session = "";

        /// <summary>
        /// CallerMemberName supplies the calling test's name, which the new domain looks up and
        /// invokes.
        /// </summary>
        static bool InStation([CallerMemberName] string test = null) => StationDomain.InStation(typeof(WebAppTests), test);

        static void Until(Func<bool> condition, string what, int seconds = 20) => StationDomain.Until(condition, what, seconds);

        /// <summary>
        /// Starts the program through its Main (unless only files and the login are wanted) and a
        /// browser server on a free port with the program's session manager and Wi-Fi watchdog.
        /// </summary>
        static void Start(bool station = true)
        {
            // Without the program, only a new WebSessionManager exists and the watchdog stays
            // null. With the program, its private session manager and Wi-Fi watchdog are read by
            // reflection, so the server shares sessions with the running station.
            object sessions = new WebSessionManager(), watchdog = null;
            if (station)
            {
                StationDomain.StartProgram();
                const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
                sessions = typeof(OperationsManager).GetField("_sessionManager", field).GetValue(OperationsManager.Instance);
                watchdog = typeof(OperationsManager).GetField("_wifiWatchdog", field).GetValue(OperationsManager.Instance);
            }
            _port = StationDomain.FreePort();
            _server = new TcpIpServer((WebSessionManager)sessions, false, false, (WifiWatchdog)watchdog);
            // The web server is stopped at the end of the test, before the program is told to
            // quit.
            StationDomain.BeforeQuit = _server.Stop;
            _server.Start(_port);
            // Requests are sent only once a connection to the port is accepted.
            Until(() => { try { new TcpClient("127.0.0.1", _port).Close(); return true; } catch (SocketException) { return false; } }, "the web server listens");
        }

        /// <summary>Sends a request (Content-Length added for a body); returns the status line and headers, and the body (de-chunked).</summary>
        static string Http(string request, out string body, byte[] content = null)
        {
            var received = new MemoryStream();
            using (var client = new TcpClient("127.0.0.1", _port))
            {
                NetworkStream stream = client.GetStream();
                // The request ends with a blank line. Content-Length is added only when there is a
                // body, and the body follows the headers on the same stream.
                byte[] head = Latin1.GetBytes(request + "\r\n" + (content == null ? "" : "Content-Length: " + content.Length + "\r\n") + "\r\n");
                stream.Write(head, 0, head.Length);
                if (content != null)
                    stream.Write(content, 0, content.Length);
                // CopyTo reads until the server closes the connection, so every request made
                // through this helper waits for that close.
                stream.CopyTo(received);
            }
            string text = Latin1.GetString(received.ToArray());
            Match end = Regex.Match(text, "\r?\n\r?\n"); // the header's last lines end in Environment.NewLine
            Assert.True(end.Success, "no answer to " + request);
            string headers = text.Substring(0, end.Index);
            body = text.Substring(end.Index + end.Length);
            if (headers.Contains("Transfer-Encoding: chunked"))
            {
                var joined = new StringBuilder();
                // Each chunk is a hex size line, that many chars and a CRLF. For
                // "5\r\nhello\r\n0\r\n\r\n", size 5 found at index 1 appends "hello" from index 3.
                // The position then moves to 1+2+5+2 = 10, and size 0 ends the loop.
                for (int at = 0, line, size; (size = Convert.ToInt32(body.Substring(at, (line = body.IndexOf("\r\n", at)) - at), 16)) > 0; at = line + 2 + size + 2)
                    joined.Append(body, line + 2, size);
                body = joined.ToString();
            }
            return headers;
        }

        /// <summary>Calls a .parseme action as the pages do (JSONP, callback, sessionId) and returns its JSON.</summary>
        static JToken Call(string action, string query = "")
        {
            string body;
            string headers = Http("GET /" + action + ".parseme?callback=cb&" + query + "&sessionId=" + _session + " HTTP/1.1", out body);
            // The bytes were read as Latin-1, so decoding them again as UTF-8 restores any
            // non-ASCII characters in the JSON.
            body = Encoding.UTF8.GetString(Latin1.GetBytes(body));
            Assert.True(headers.StartsWith("HTTP/1.1 200") && body.StartsWith("cb(") && body.EndsWith(")"), action + ": " + headers + body);
            // Removes "cb(" in front (3 chars) and the closing parenthesis, 4 chars in all.
            return JToken.Parse(body.Substring(3, body.Length - 4));
        }

        static int ErrorCode(string action, string query = "")
        {
            return (int)Call(action, query)["ErrorCode"];
        }

        static void LogIn(string password = "admin")
        {
            JToken answer = Call("dologin", "pwd=" + Uri.EscapeDataString(password));
            Assert.Equal(0, (int)answer["ErrorCode"]);
            // Every later Call sends this id as sessionId.
            _session = (string)answer["SessionId"];
        }

        [Fact]
        public void LoginWithTheDefaultPasswordGivesASessionAndThePasswordCanBeChanged()
        {
            if (InStation()) return;
            Start();
            // A wrong password is answered with ErrorCode 1 inside a normal 200 response.
            Assert.Equal(1, ErrorCode("dologin", "pwd=wrong"));
            LogIn();
            Assert.Equal(16, _session.Length);
            // The new password holds &, space and =. They are escaped so they reach the action
            // inside pwd and are not split into separate parameters.
            Assert.Equal(0, ErrorCode("dosetadminpassword", "pwd=" + Uri.EscapeDataString("new & =secret")));
            Assert.Equal(1, ErrorCode("dologin", "pwd=admin"));
            LogIn("new & =secret");
        }

        [Fact]
        public void ActionsNeedingASessionAreRefusedWithoutOne()
        {
            if (InStation()) return;
            Start();
            // A missing session gets ErrorCode 100 from each of these actions.
            Assert.Equal(100, ErrorCode("dashboarddata"));
            Assert.Equal(100, ErrorCode("stopcharging"));
            // An id of the right length that no login issued is refused the same way, and the
            // setting it tried to turn off stays on.
            _session = "0123456789abcdef";
            Assert.Equal(100, ErrorCode("savesettings", "authSett[authEnabled]=0"));
            Assert.True(ChStatSettings.Current.RequiresAuthentication);
            LogIn();
            JToken dashboard = Call("dashboarddata");
            Assert.Equal(0, (int)dashboard["ErrorCode"]);
            // settingsdata reports ChStatSettings.Current.StationCode as BackOffice.StationID.
            Assert.Equal(ChStatSettings.Current.StationCode, (string)Call("settingsdata")["BackOffice"]["StationID"]);
        }

        [Fact]
        public void SettingsAreSavedAndReadBack()
        {
            if (InStation()) return;
            Start();
            LogIn();
            // The current value is sent back as it is, so the save does not also change current
            // control.
            bool control = (bool)Call("settingsdata")["LimitPower"]["ControlChargingCurrentEnabled"];
            // The URL holds ?, & and =, so the escaping of backOffice[backOfficeURL] is checked
            // along with its value.
            string url = "http://127.0.0.1:9000/ws?a=1&b=2";
            // Bracketed keys name a section and a field. In ZV+TEST+7 each + stands for a space,
            // so it reads back as "ZV TEST 7".
            Assert.Equal(0, ErrorCode("savesettings", "authSett[authEnabled]=1&authSett[webAuthorizationEnabled]=1&backOffice[enabled]=0"
                + "&powerSett[enableControlChargingCurrent]=" + (control ? 1 : 0) + "&backOffice[backOfficeURL]=" + Uri.EscapeDataString(url)
                + "&backOffice[stationID]=ZV+TEST+7&vehicleSett[range]=250&regSett[currency]=EUR"));
            JToken settings = Call("settingsdata");
            Assert.Equal(url, (string)settings["BackOffice"]["WebAddress"]);
            Assert.Equal("ZV TEST 7", (string)settings["BackOffice"]["StationID"]);
            Assert.Equal(250f, (float)settings["Vehicle"]["Range"]);
            Assert.Equal("EUR", (string)settings["Regional"]["Currency"]);
            // The saved station id must reach the settings file on disk as well.
            Assert.Contains("<StationCode>ZV TEST 7</StationCode>", File.ReadAllText("NANDFlash/Zenvibex/ChargingStationSettings.xml"));
        }

        [Fact]
        public void ThePlanIsSavedAndReadBack()
        {
            if (InStation()) return;
            Start();
            LogIn();
            // 24 hourly values, 16 for hours 0 to 5 and 8 afterwards, sent joined by semicolons.
            int[] plan = Enumerable.Range(0, 24).Select(h => h < 6 ? 16 : 8).ToArray();
            Assert.Equal(0, ErrorCode("saveplanningsettings", "planningType=2&scheduleDiagram=" + string.Join(";", plan)));
            Assert.Equal(plan, Call("planningdata")["ManualPlan"]["Schedule"].Select(a => (int)a));
            Assert.IsType<JArray>(Call("loaddiagrampowerdata"));
        }

        [Fact]
        public void AChargingStoppedFromTheWebIsInTheChargingList()
        {
            if (InStation()) return;
            Start();
            LogIn();
            // The test works with the first spot, the one the simulated cable is reported in.
            ChargingSpot spot = Station.Instance._chargingSpots[0];
            Until(() => spot.Socket.IsCablePluggedInCar, "the simulated cable is in the car");
            // The card is registered before the swipe; its owner, Ana, is what the charging list
            // must show later.
            Assert.Equal(0, ErrorCode("saveidentification", "type=RFID&owner=Ana&code=04-A1-B2-C3&enabled=true&identificationId="));
            StationDomain.Swipe("04-A1-B2-C3");
            Until(() => spot.ChargingStatus == ChargingStatusEnum.Charging && spot.UserSession.ChargingId != 0, "the spot charges under a charging id");
            Assert.Equal(0, ErrorCode("stopcharging"));
            // The same year and month filter serves the JSON list and the CSV export.
            string month = "reportFilterYear=" + DateTime.Now.Year + "&reportFilterMonth=" + DateTime.Now.Month;
            JToken rows = null;
            // Polled, since the charging may be listed only some time after the stop answers.
            Until(() => (rows = Call("chargingslistdata", month)["aaData"]).Count() == 1, "the charging is listed");
            Assert.Contains("Ana", rows[0].Select(c => (string)c));
            string csv;
            Assert.StartsWith("HTTP/1.1 200", Http("GET /chargingslistdatacsv.parseme?" + month + "&sessionId=" + _session + " HTTP/1.1", out csv));
            // The first CSV line is the header, so the charging is expected on the second.
            Assert.Contains("Ana", csv.Split('\n')[1]);
        }

        [Fact]
        public void AnIdentificationIsAddedListedAndDeleted()
        {
            if (InStation()) return;
            Start();
            LogIn();
            // Swiping an unregistered card is what lastidentificationdata then reports as the last
            // identification.
            StationDomain.Swipe("99-88-77-66");
            Until(() => (string)Call("lastidentificationdata")["LastIdentification"]["Code"] == "99-88-77-66", "the unknown card is offered");
            // The owner holds & and spaces, escaped here, and must come back unchanged in the
            // list.
            Assert.Equal(0, ErrorCode("saveidentification", "type=NFC&owner=" + Uri.EscapeDataString("Eva & Jan") + "&code=99-88-77-66&enabled=true&identificationId="));
            JToken row = Call("identificationslistdata")["aaData"].Single();
            // Columns 1 to 3 hold owner, type and code. Column 0 is the id that
            // deleteidentification takes.
            Assert.Equal(new[] { "Eva & Jan", "NFC", "99-88-77-66" }, row.Skip(1).Take(3).Select(c => (string)c));
            Assert.Equal(0, ErrorCode("deleteidentification", "identificationId=" + row[0]));
            Assert.Empty(Call("identificationslistdata")["aaData"]);
        }

        [Fact]
        public void SettingTheClockAnswers0ForADateAnd1ForNoDate()
        {
            if (InStation()) return;
            Start();
            LogIn();
            DateTime before = DateTime.Now, set = before.AddHours(3);
            // Date as dd.MM.yyyy and time as HH:mm:ss, three hours ahead of the time read before
            // the call.
            Assert.Equal(0, ErrorCode("setstationtime", "stationDate=" + set.ToString("dd.MM.yyyy") + "&stationTime=" + set.ToString("HH:mm:ss")));
            // A second of slack below the time read before the call.
            Assert.True(StationState.Current.LastTimeAdjustment >= before.AddSeconds(-1));
            // 31 February is no date, so the action answers 1.
            Assert.Equal(1, ErrorCode("setstationtime", "stationDate=31.02.2026&stationTime=10:00:00"));
        }

        [Fact]
        public void WifiScansConnectsAndDisconnectsOnTheStandInAdapter()
        {
            if (InStation()) return;
            Start();
            LogIn();
            Assert.Contains("HomeNetwork", Call("getnearbyaccesspoints")["AccessPoints"].Select(a => (string)a["SSID"]));
            // The key holds &, = and a space; it is escaped here and must come back unchanged from
            // the stored connection.
            string connect = "&isAdHoc=false&authMode=7&encryption=6&networkKey=" + Uri.EscapeDataString("pa&ss=word 1");
            // An SSID not among the nearby access points, Nowhere, answers 1; HomeNetwork answers
            // 0.
            Assert.Equal(1, ErrorCode("connecttoaccesspoint", "ssid=Nowhere" + connect));
            Assert.Equal(0, ErrorCode("connecttoaccesspoint", "ssid=HomeNetwork" + connect));
            Assert.Equal("pa&ss=word 1", StationState.Current.WifiConnection.GetNetworkKey());
            JToken status = Call("getwificonnectionstatus");
            Assert.Equal(0, (int)status["ErrorCode"]);
            Assert.True((bool)status["IsConnected"]);
            Assert.Equal("HomeNetwork", (string)status["PrefrerredAP"]);
            Assert.Equal(0, ErrorCode("disconnectwifi"));
            Assert.False((bool)Call("getwificonnectionstatus")["IsConnected"]);
        }

        /// <summary>
        /// A package as the software update takes it: its files, version.txt and the
        /// InstallationFiles.xml listing them (random bytes stand for the installer and libraries).
        /// </summary>
        static byte[] Package()
        {
            var zipped = new MemoryStream();
            var program = new byte[50000];
            // A fixed seed gives the same 50000 bytes on every run, and that size is what
            // AssertQueued checks after extraction.
            new Random(1).NextBytes(program);
            using (var zip = new ZipOutputStream(zipped))
            {
                // Every path in InstallationFiles.xml starts with Inst, which is where
                // AssertQueued looks for the extracted installer.
                foreach (var file in new[]
                {
                    Tuple.Create("version.txt", Encoding.ASCII.GetBytes("9.9.9")),
                    Tuple.Create("installer.exe", program),
                    Tuple.Create("InstallationFiles.xml", Encoding.UTF8.GetBytes("<InstFolder><FullName>" + Inst + "</FullName><Folders><InstFolder><FullName>"
                        + Inst + "</FullName><Files><InstFile><FullName>" + Inst + "installer.exe</FullName></InstFile></Files></InstFolder></Folders></InstFolder>"))
                })
                {
                    zip.PutNextEntry(new ZipEntry(file.Item1));
                    zip.Write(file.Item2, 0, file.Item2.Length);
                }
            }
            return zipped.ToArray();
        }

        static void AssertQueued(string zipName)
        {
            // Waits for PreparationComplete. It then checks the version taken from version.txt,
            // the extracted installer's full 50000 bytes, and that the zip itself has been
            // removed.
            Until(() => StationState.Current.SwInstallation.Status == SwInstallationStatusEnum.PreparationComplete, "the package is queued");
            Assert.Equal("9.9.9", StationState.Current.SwInstallation.NewVersion);
            Assert.Equal(50000, new FileInfo(Inst + "installer.exe").Length);
            Assert.False(File.Exists(Inst + zipName));
        }

        [Fact]
        public void AnUploadedPackageIsExtractedVerifiedAndQueued()
        {
            if (InStation()) return;
            Start();
            LogIn();
            // A hand-built multipart body with boundary B0UNDARY. The zip goes in as Latin-1 text,
            // so its bytes pass through unchanged.
            byte[] form = Latin1.GetBytes("--B0UNDARY\r\nContent-Disposition: form-data; name=\"file\"; filename=\"p.zip\"\r\nContent-Type: application/zip\r\n\r\n"
                + Latin1.GetString(Package()) + "\r\n--B0UNDARY--\r\n");
            string page;
            // Http adds Content-Length from the form's byte count.
            Http("POST /uploadsw.parseme?sessionId=" + _session + " HTTP/1.1\r\nContent-Type: multipart/form-data; boundary=B0UNDARY", out page, form);
            Assert.Contains("Error:0;Msg:File successfully uploaded;", page);
            // The uploaded package is checked under the name instalacija.zip, not p.zip.
            AssertQueued("instalacija.zip");
        }

        [Fact]
        public void APackageFromAUrlIsDownloadedExtractedVerifiedAndQueued()
        {
            if (InStation()) return;
            Start();
            LogIn();
            byte[] package = Package();
            // A local HttpListener serves the package to a single request.
            var files = new HttpListener();
            string url = "http://127.0.0.1:" + StationDomain.FreePort() + "/";
            files.Prefixes.Add(url);
            files.Start();
            try
            {
                // Only one context is accepted; the callback writes the zip and closes the
                // response.
                files.BeginGetContext(result =>
                {
                    try
                    {
                        HttpListenerContext context = files.EndGetContext(result);
                        context.Response.OutputStream.Write(package, 0, package.Length);
                        context.Response.Close();
                    }
                    catch (Exception) { } // closed before the station asked
                }, null);
                // a download that fails puts the station back in operation
                Assert.Equal(0, ErrorCode("autoupdate", "url=" + Uri.EscapeDataString("http://127.0.0.1:" + StationDomain.FreePort() + "/ZIP/p.zip")));
                // The first URL points at a port nothing listens on, so the status must reach
                // DownloadFailed.
                Until(() => StationState.Current.SwInstallation.Status == SwInstallationStatusEnum.DownloadFailed, "the download fails");
                // After the failed download the spot returns to CablePluggedInCar.
                Until(() => Station.Instance._chargingSpots[0].ChargingStatus == ChargingStatusEnum.CablePluggedInCar, "the station is back in operation");
                bool begun = false; // busy until the failed one has ended
                // begun latches the first success, so the condition stays true and autoupdate is
                // not requested again once a download has started.
                Until(() => begun = begun || ErrorCode("autoupdate", "url=" + Uri.EscapeDataString(url + "ZIP/p.zip")) == 0, "the next download begins");
                AssertQueued("p.zip");
            }
            finally
            {
                // Closing the listener also ends a BeginGetContext that no request reached, which
                // the callback's catch absorbs.
                files.Close();
            }
        }

        [Fact]
        public void LogsAreZippedDeletedAndRaised()
        {
            if (InStation()) return;
            Start();
            // Three log folders, each given one file whose text names its folder.
            string[] folders = { "NANDFlash/Zenvibex/servicestarter/logs/", "logs/", Inst + "logs/" };
            for (int i = 0; i < folders.Length; i++)
            {
                Directory.CreateDirectory(folders[i]);
                File.WriteAllText(folders[i] + "log" + i + ".txt", "log in " + folders[i]);
            }
            string zip;
            // Without a session the log download answers 401.
            Assert.StartsWith("HTTP/1.1 401", Http("GET /logs.parseme HTTP/1.1", out zip));
            LogIn();
            Http("GET /logs.parseme?sessionId=" + _session + " HTTP/1.1", out zip);
            // The zip arrives as Latin-1 text and is turned back into its bytes. Its entries must
            // follow the order of the folders, each holding its own file's text.
            using (var archive = new ZipFile(new MemoryStream(Latin1.GetBytes(zip))))
                Assert.Equal(folders.Select(f => "log in " + f), archive.Cast<ZipEntry>().Select(e => new StreamReader(archive.GetInputStream(e)).ReadToEnd()));

            Assert.Equal(0, ErrorCode("deletelogs"));
            Assert.Empty(folders.Take(2).SelectMany(Directory.GetFiles)); // the installer's folder only if the first list asked for it
            Assert.Equal(0, ErrorCode("increasedebuglog"));
            // increasedebuglog answers 0 and sets TemporarilyIncreaseLogs in the station state.
            Assert.True(StationState.Current.TemporarilyIncreaseLogs);
        }

        [Fact]
        public void FilesAreServedCachedAndKeptInsideTheWebRootAndCallbacksAreChecked()
        {
            if (InStation()) return;
            // Start(false) runs no program, only the web server with a new session manager, which
            // is enough for files and login.
            Start(false);
            string body;
            string headers = Http("GET / HTTP/1.1", out body);
            Assert.Contains("Content-Type: text/html", headers);
            Assert.Contains("<script src=\"app.js\"></script>", body);

            // If-Modified-Since is sent in RFC 1123 form in UTC. One minute after app.js's write
            // time gives 304, and one minute before gives 200.
            DateTime written = File.GetLastWriteTime(HomeWebServerImpl.MyWebServerRoot + "app.js");
            Assert.StartsWith("HTTP/1.1 304", Http("GET /app.js HTTP/1.1\r\nIf-Modified-Since: " + written.AddMinutes(1).ToUniversalTime().ToString("r"), out body));
            Assert.StartsWith("HTTP/1.1 200", Http("GET /app.js HTTP/1.1\r\nIf-Modified-Since: " + written.AddMinutes(-1).ToUniversalTime().ToString("r"), out body));

            // The settings file does exist two folders above the web root, so the 404s below show
            // that paths climbing out of the root with / or \ are not served.
            Assert.True(File.Exists(HomeWebServerImpl.MyWebServerRoot + "../../ChargingStationSettings.xml"));
            Assert.StartsWith("HTTP/1.1 404", Http("GET /../../ChargingStationSettings.xml HTTP/1.1", out body));
            Assert.StartsWith("HTTP/1.1 404", Http("GET /..\\..\\ChargingStationSettings.xml HTTP/1.1", out body));
            Assert.StartsWith("HTTP/1.1 404", Http("GET /nosuchaction.parseme HTTP/1.1", out body));

            // A request line that arrives in two packets is read whole.
            using (var client = new TcpClient("127.0.0.1", _port))
            {
                NetworkStream stream = client.GetStream();
                // The request line is split mid-token, with a 300 ms pause between the two writes.
                byte[] first = Latin1.GetBytes("GET / HT"), rest = Latin1.GetBytes("TP/1.1\r\n\r\n");
                stream.Write(first, 0, first.Length);
                Thread.Sleep(300);
                stream.Write(rest, 0, rest.Length);
                Assert.StartsWith("HTTP/1.1 200", new StreamReader(stream, Latin1).ReadLine());
            }

            // A callback made of letters, digits, _, . and $ is echoed in front of the JSON. One
            // holding ( ) or / is dropped, leaving the bare parenthesized result.
            Http("GET /dologin.parseme?pwd=admin&callback=jQuery1_2.$ok HTTP/1.1", out body);
            Assert.StartsWith("jQuery1_2.$ok({\"ErrorCode\":0,", body);
            Http("GET /dologin.parseme?pwd=admin&callback=alert(1)// HTTP/1.1", out body);
            Assert.StartsWith("({\"ErrorCode\":0,", body);
        }
    }
}
