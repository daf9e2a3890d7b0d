using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using Zenvibex.ObraNia.BackOffice;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Operations;

namespace Zenvibex.ObraNia.Tests
{
    /// <summary>
    /// The station's back-office listener (port 8001) in each protocol: the program is started through
    /// its Main in an application domain of its own, on a fresh copy of the shipped station folder with
    /// CommunicateWithMonitoringCenter on and the station's own calls going to the back-office stand-in,
    /// which also sends the requests.
    /// </summary>
    public class BackOfficeListenerTests
    {
        const string Card = "04A1B2C3";
        /// <summary>
        /// Address of the station's listener; every request in both tests goes here.
        /// </summary>
        const string StationUrl = "http://127.0.0.1:8001/";

        [Fact]
        public void Zenvibex10RequestsStartStopPlanAndTakeTheStationOutOfOperation()
        {
            if (InStation()) return;
            using (BackOfficeServer backOffice = StartStation(CentralSystemCommProtocolEnum.Zenvibex1_0))
            {
                string code = ChStatSettings.Current.StationCode;
                ChargingSpot spot = Station.Instance._chargingSpots[0];

                // A foreign station code gets result "2" for StartCharging, and the one-second
                // wait checks that nothing started anyway.
                Assert.Equal("2", Result(Send("another station", "StartCharging")));
                Thread.Sleep(1000);
                Assert.NotEqual(ChargingStatusEnum.Charging, spot.ChargingStatus);
                Assert.Equal("0", Result(Send(code, "StartCharging")));
                // Needing more than 8 A here keeps the later wait for exactly 8 A from passing
                // before the load profile has changed anything.
                Until(() => spot.ChargingStatus == ChargingStatusEnum.Charging && spot.UserSession.LastSetCurrent > 8, "the spot charges");

                // 5.6 kW on three phases is 8 A; clearing the profile restores the local plan's current.
                ushort planned = spot.UserSession.LastSetCurrent;
                Assert.Equal("0", Result(Send(code, "SetLoadProfile", "1", "7", "5.6,4.2")));
                Until(() => spot.UserSession.LastSetCurrent == 8, "the load profile sets 8 A");
                // The wait is for the current recorded before the profile, not a fixed number, so
                // this holds for any plan.
                Assert.Equal("0", Result(Send(code, "ClearLoadProfile", "-", "7")));
                Until(() => spot.UserSession.LastSetCurrent == planned, "the local plan's current is back");

                Assert.Equal("0", Result(Send(code, "StopCharging")));
                Until(() => spot.ChargingStatus == ChargingStatusEnum.StoppedCharging, "the charging has stopped");
                Until(() => backOffice.Received.Any(r => r.Action == "AfterFinishedCharging"), "the back office learns the end");

                // A foreign code gets "1" here, unlike the "2" StartCharging gave it above.
                Assert.Equal("1", Result(Send("another station", "TakeOutOfOperation")));
                Assert.Equal("0", Result(Send(code, "TakeOutOfOperation")));
                // The status is read without waiting, so it has already changed by the time the
                // reply arrives.
                Assert.Equal(ChargingStatusEnum.OutOfOperation, spot.ChargingStatus);
                // While the spot is out of operation, StartCharging is refused with "1".
                Assert.Equal("1", Result(Send(code, "StartCharging")));
                Assert.Equal("0", Result(Send(code, "PutInOperation")));
                Assert.Equal(ChargingStatusEnum.CablePluggedInCar, spot.ChargingStatus);
                // Exactly one stored event is required, so a duplicate PutInOperationSuccessful
                // also fails the test.
                Until(() => StationDatabase.Scalar("select count(*) from Events where EventType = ?", (int)EventType.PutInOperationSuccessful) == 1, "the event is stored");

                // RestartVnc ends the VNC server that runs and starts a new one.
                Directory.CreateDirectory("winCeVncServer");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "winvnc.exe"), "winCeVncServer/winvnc.exe");
                try
                {
                    Assert.Equal("0", Result(Send(code, "RestartVnc")));
                    Until(() => Utils.GetProcessIds("winvnc.exe").Length == 1, "the VNC server runs");
                    uint first = Utils.GetProcessIds("winvnc.exe")[0];
                    Assert.Equal("0", Result(Send(code, "RestartVnc")));
                    // A single process whose ID differs from the first shows that the old server
                    // was ended and not just joined by a second one.
                    Until(() => { uint[] ids = Utils.GetProcessIds("winvnc.exe"); return ids.Length == 1 && ids[0] != first; }, "a new VNC server runs in place of the first");
                }
                finally
                {
                    Utils.KillProcess("winvnc.exe", ZenvibexLogger.GetLogger());
                }
            }
        }

        [Fact]
        public void Ocpp15RequestsChangeTheConfigurationAndStartAndStopATransaction()
        {
            if (InStation()) return;
            using (StartStation(CentralSystemCommProtocolEnum.OCPP1_5))
            {
                string code = ChStatSettings.Current.StationCode;
                ChargingSpot spot = Station.Instance._chargingSpots[0];

                // Fault returns the fault's Value texts in document order, here the code and then
                // its subcode.
                Assert.Equal(new[] { "soap:Sender", "IdentityMismatch" }, Fault(Send("another station", "getConfiguration")));
                Assert.Equal("Accepted", Result(Send(code, "changeConfiguration", "MaxChargeCurrent", "12")));
                // The accepted MaxChargeCurrent lands in CustomMaxCurrentForSocket.
                Assert.Equal(12, ChStatSettings.Current.CustomMaxCurrentForSocket);
                Assert.Equal("12", Result(Send(code, "getConfiguration", "MaxChargeCurrent"), "value"));
                // A value that is not a number is rejected with a fault rather than an error
                // status.
                Assert.Equal(new[] { "soap:Sender", "PropertyConstraintViolation" }, Fault(Send(code, "changeConfiguration", "HeartBeatInterval", "often")));

                Assert.Equal("Accepted", Result(Send(code, "remoteStartTransaction", Card, "1")));
                // The wait also requires a nonzero ChargingId, because the stop request below
                // sends it as the transaction id.
                Until(() => spot.ChargingStatus == ChargingStatusEnum.Charging && spot.UserSession.ChargingId != 0, "the spot charges under a transaction id");
                Assert.Equal("Accepted", Result(Send(code, "remoteStopTransaction", spot.UserSession.ChargingId.ToString())));
                Until(() => spot.ChargingStatus == ChargingStatusEnum.StoppedCharging, "the charging has stopped");
            }
        }

        /// <summary>
        /// Fails on any HTTP status other than 200, showing the reply text. It returns the only
        /// child of the root's last element; Single throws when that element has no child or more
        /// than one.
        /// </summary>
        static XElement Send(string stationCode, string request, params string[] args)
        {
            int status;
            string reply = StationClient.Send(StationUrl, stationCode, request, args, out status);
            Assert.True(status == 200, reply);
            return XDocument.Parse(reply).Root.Elements().Last().Elements().Single();
        }

        /// <summary>The Zenvibex 1.0 result, or an OCPP status (or other field named).</summary>
        static string Result(XElement answer, string name = "status")
        {
            // Takes the first descendant named either name or after the response with "Response"
            // swapped for "Result", for example "StartChargingResponse" gives
            // "StartChargingResult". First throws if neither is present.
            return answer.Descendants().First(e => e.Name.LocalName == name || e.Name.LocalName == answer.Name.LocalName.Replace("Response", "Result")).Value;
        }

        static string[] Fault(XElement answer)
        {
            return answer.Descendants().Where(e => e.Name.LocalName == "Value").Select(e => e.Value).ToArray();
        }

        /// <summary>
        /// Points the station at a back-office stand-in on a free port, runs the program's Main and
        /// waits for its web servers and the simulated cable in the car.
        /// </summary>
        static BackOfficeServer StartStation(CentralSystemCommProtocolEnum protocol)
        {
            int port = StationDomain.FreePort();
            BackOfficeServer backOffice = new BackOfficeServer(port, new[] { Card }, null);
            backOffice.Start();

            ChStatSettings settings = ChStatSettings.Current;
            settings.CommunicateWithMonitoringCenter = true;
            settings.MonitoringCommunicationProtocol = protocol;
            settings.MonitoringWSAddress = "http://127.0.0.1:" + port + "/monitoringws/service.asmx";
            settings.PowerManagement.ServiceProvider.Enabled = true;
            // The settings are written before StartProgram so that the program starts with them.
            settings.WriteToFile();
            StationState.Current.ChargingMode = ChargingModeEnum.LowPriority;

            StationDomain.StartProgram();
            // Both tests depend on the cable being in the car: StartCharging and
            // remoteStartTransaction need a plugged-in spot.
            Until(() => Station.Instance._chargingSpots[0].Socket.IsCablePluggedInCar, "the simulated cable is in the car");
            return backOffice;
        }

        /// <summary>
        /// Waits up to 20 seconds unless told otherwise.
        /// </summary>
        static void Until(Func<bool> condition, string what, int seconds = 20) => StationDomain.Until(condition, what, seconds);

        static bool InStation([CallerMemberName] string test = null) => StationDomain.InStation(typeof(BackOfficeListenerTests), test);
    }
}
