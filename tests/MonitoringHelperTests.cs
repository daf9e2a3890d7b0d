/*
 * Tests MonitoringHelper's per-protocol calls against a BackOfficeServer on a free loopback port,
 * and check what the server recorded in its Received list. Each test first calls UseStation, which
 * makes a fresh temporary folder the current directory, writes settings that point at the port,
 * and empties the in-memory list of unsent calls. The helpers Authorize, Start, Stop and Report
 * pick the MonitoringHelper method for each protocol, so both tests run the same steps in all
 * three. The second test makes its calls while no server listens on the port. It then starts a
 * server on that port, flushes, and checks that the kept calls are sent and that the real ids
 * reach the callbacks set with SetMethodsToUpdateTemporaryIds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;
using Zenvibex.ObraNia.BackOffice;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.MonitoringWS;
using P = Zenvibex.ObraNia.HomeChargingStation.Common.BE.CentralSystemCommProtocolEnum;

namespace Zenvibex.ObraNia.Tests
{
    /// <summary>
    /// MonitoringHelper called as the station calls it, in each protocol, against the back-office
    /// stand-in on a free local port; it knows one card.
    /// </summary>
    public class MonitoringHelperTests
    {
        /// <summary>
        /// Written into the settings as the station code; the OCPP StartTransaction record must
        /// carry it as its Station.
        /// </summary>
        const string Station = "HCS-7";
        /// <summary>
        /// The only card the servers are built to accept; any other card gets
        /// LoginFailedUnknownUser_1 while a server answers.
        /// </summary>
        const string KnownCard = "04A1B2C3";

        /// <summary>
        /// Each row gives the protocol, the start action, its meter key and text, the stop action,
        /// its id key, its meter key and text. OCPP sends meter values as whole numbers scaled by
        /// 1000, so 12.5 becomes "12500" and 20.25 becomes "20250". The other two protocols send
        /// them as given.
        /// </summary>
        [Theory]
        [InlineData(P.Zenvibex1_0, "BeforeStartedCharging", "meterValue", "12.5", "AfterFinishedCharging", "chargingId", "meterValue", "20.25")]
        [InlineData(P.OCPP1_5, "StartTransaction", "meterStart", "12500", "StopTransaction", "transactionId", "meterStop", "20250")]
        [InlineData(P.ZenvibexOneWay1_0, "StartCharging", "meterValue", "12.5", "StopCharging", "chargingId", "meterValue", "20.25")]
        public void CardsChargingsAndEventsReachTheBackOffice(P protocol, string startAction, string startMeterKey, string startMeter,
            string stopAction, string stopIdKey, string stopMeterKey, string stopMeter)
        {
            // UseStation must run before the server is built, because it picks the port and writes
            // the settings that MonitoringHelper reads.
            int port = UseStation(protocol);
            using (var server = new BackOfficeServer(port, new[] { KnownCard }, null))
            {
                // Set before Start, so the setting is already pending when the first request
                // arrives.
                server.PendingConfiguration["DataSendingIntervalWhileWaiting"] = "77";
                server.Start();
                UserAuthOnResponse user = Authorize(protocol, KnownCard);
                Assert.Equal(UserAuthOnResponseErrorEnum.NoError, ErrorOf(user));
                // Only OneWay hands the station new settings.
                ChStatSettings.ReloadCurrent();
                // UseStation never sets this interval, so it stays 0 unless the server's 77 was
                // applied.
                Assert.Equal(protocol == P.ZenvibexOneWay1_0 ? 77 : 0, ChStatSettings.Current.DataSendingIntervalWhileWaiting);
                // Appending the protocol gives each row a distinct unknown card, such as
                // "FFFFOCPP1_5".
                Assert.Equal(UserAuthOnResponseErrorEnum.LoginFailedUnknownUser_1, ErrorOf(Authorize(protocol, "FFFF" + protocol)));

                bool temporary;
                // With a server answering, the charging id must be the server's own, which is
                // above 1000 and not temporary.
                UserChargStartResponse start = Start(protocol, user, 12.5f, out temporary);
                Assert.False(temporary);
                Assert.True(start.ChargId > 1000);
                // Only OCPP sends a separate reading during the charging; 15.25 must arrive as
                // "15250" under the same transaction id.
                if (protocol == P.OCPP1_5)
                    MonitoringHelper.OCPP1_5_MeterValues("1", start.ChargId, 15.25f, DateTime.Now);
                Stop(protocol, start.ChargId, false, 20.25f);

                // Single also asserts that the start was sent exactly once.
                Received started = server.Received.Single(r => r.Action == startAction);
                Assert.Equal(startMeter, started[startMeterKey]);
                // OCPP names the user by card and station code. The other two protocols send the
                // user identification id under different keys.
                if (protocol == P.OCPP1_5)
                    Assert.Equal(new[] { KnownCard, Station }, new[] { started["idTag"], started.Station });
                else
                    Assert.Equal(user.UserIdentificationId.ToString(), started[protocol == P.Zenvibex1_0 ? "userIdentificationId" : "identificationId"]);
                Received stopped = server.Received.Single(r => r.Action == stopAction);
                Assert.Equal(start.ChargId.ToString(), stopped[stopIdKey]);
                Assert.Equal(stopMeter, stopped[stopMeterKey]);
                if (protocol == P.OCPP1_5)
                {
                    Received meter = server.Received.Single(r => r.Action == "MeterValue");
                    Assert.Equal(new[] { "15250", start.ChargId.ToString() }, new[] { meter["value"], meter["transactionId"] });
                }

                // StoreEvent only queues the event; FlushEvents sends it, and the event file must
                // be empty afterwards. EventValue texts arrive in the order the events were
                // stored: version first, then card.
                MonitoringHelper.StoreEvent(EventType.StationStartup, "", Const.SoftwareVersion);
                MonitoringHelper.StoreEvent(EventType.CardSwipedOnStation, "1", KnownCard, ChargingStatusEnum.NotCharging);
                MonitoringHelper.FlushEvents();
                Assert.Empty(EventQueue.LoadEventsFromFile());
                Assert.Equal(new[] { Const.SoftwareVersion, KnownCard }, server.Received.Where(r => r.Action == "Event").Select(r => r["EventValue"]));
                // The last record is the card swipe, and its event type is sent as the enum's
                // integer value.
                Assert.Equal(((int)EventType.CardSwipedOnStation).ToString(), server.Received.Last()["EventType"]);
                // OCPP and OneWay send the event's time as an ISO 8601 UTC string.
                DateTime sent = DateTime.Parse(server.Received.Last()["TStamp"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                // The first protocol is left out of the UTC check.
                if (protocol != P.Zenvibex1_0)
                    Assert.True(sent.Kind == DateTimeKind.Utc && (sent - TimeZoneRules.NowUTC()).Duration() < TimeSpan.FromMinutes(1), "event time " + sent);

                // The station's clock keeps local time: the back office's time reaches it as local
                // time (OneWay's goes through the station's own zone rules instead).
                DateTime? time = Report(protocol);
                // Report returns null only when no answer came.
                Assert.True(time.HasValue);
                // OneWay's time goes through the station's zone rules, so only its kind and
                // nearness are not checked.
                if (protocol != P.ZenvibexOneWay1_0)
                    Assert.True(time.Value.Kind == DateTimeKind.Local && (time.Value - DateTime.Now).Duration() < TimeSpan.FromSeconds(5), time.Value.Kind + " " + time);
            }
        }

        [Theory]
        [InlineData(P.Zenvibex1_0)]
        [InlineData(P.OCPP1_5)]
        [InlineData(P.ZenvibexOneWay1_0)]
        public void WithTheServerDownCallsAreKeptAndSentWhenItIsBack(P protocol)
        {
            // While the server answers, this card is refused. Later, with no server, the same card
            // must get NoConnectionToMonitoringCenter, while KnownCard gets a temporary id.
            string refusedCard = "DEAD" + protocol;
            using (var server = new BackOfficeServer(UseStation(protocol), new[] { KnownCard }, null))
            {
                server.Start();
                Assert.Equal(UserAuthOnResponseErrorEnum.LoginFailedUnknownUser_1, ErrorOf(Authorize(protocol, refusedCard)));
            }
            // The callbacks record each temporary user id as a triple and each charging id as a
            // pair of temporary and real id once the kept calls are answered.
            var userIds = new List<int[]>();
            var chargingIds = new List<int[]>();
            MonitoringHelper.SetMethodsToUpdateTemporaryIds((t, u, i) => userIds.Add(new[] { t, u, i }), (t, c) => chargingIds.Add(new[] { t, c }));

            // A new folder and a new free port on which nothing listens yet; the server below
            // later opens this same port.
            int port = UseStation(protocol);
            UserAuthOnResponse user = Authorize(protocol, KnownCard);
            Assert.Equal(UserAuthOnResponseErrorEnum.NoErrorButUserIdIsTemporary, ErrorOf(user));
            // Temporary user ids are negative, and temporary charging ids below are too.
            Assert.True(user.UserId < 0);
            Assert.Equal(UserAuthOnResponseErrorEnum.NoConnectionToMonitoringCenter, ErrorOf(Authorize(protocol, refusedCard)));
            bool temporary;
            UserChargStartResponse start = Start(protocol, user, 12.5f, out temporary);
            Assert.True(temporary);
            Assert.True(start.ChargId < 0);
            Stop(protocol, start.ChargId, true, 20.25f);
            // Without a server, the report has no time to return.
            Assert.Null(Report(protocol));
            MonitoringHelper.StoreEvent(EventType.StationStartup, "", Const.SoftwareVersion);
            MonitoringHelper.FlushEvents();
            // The failed flush leaves the event in the event file.
            Assert.Single(EventQueue.LoadEventsFromFile());
            // Kept: two cards, start, stop and the report(s), also in the file a restart reads.
            int kept = protocol == P.OCPP1_5 ? 6 : 5;
            Assert.Equal(kept, UnsentWebServiceParameters.Current.List.Count);
            using (var file = File.OpenRead("NANDFlash/Zenvibex/UnsentWebServiceParameters.xml"))
                Assert.Equal(kept, ((UnsentWebServiceParameters)new XmlSerializer(typeof(UnsentWebServiceParameters)).Deserialize(file)).List.Count);

            // The same port the kept calls were aimed at.
            using (var server = new BackOfficeServer(port, new[] { KnownCard }, null))
            {
                server.Start();
                // This one FlushEvents empties both the unsent list and the event file.
                MonitoringHelper.FlushEvents();

                Assert.Empty(UnsentWebServiceParameters.Current.List);
                Assert.Empty(EventQueue.LoadEventsFromFile());
                Assert.Equal(Const.SoftwareVersion, server.Received.Single(r => r.Action == "Event")["EventValue"]);
                // The pair holds the temporary id at index 0 and the server's id at index 1.
                int realId = chargingIds.Single()[1];
                Assert.Equal(start.ChargId, chargingIds.Single()[0]);
                Assert.True(realId > 1000);
                // The stop must go out with the real id, not the negative one it was made with.
                // The id key differs by protocol.
                Assert.Equal(realId.ToString(), server.Received.Single(r => r.Action == "AfterFinishedCharging" || r.Action == "StopTransaction" || r.Action == "StopCharging")
                    .Values.First(v => v.Key == "chargingId" || v.Key == "transactionId").Value);
                // For the other two protocols, the triple holds the temporary user id followed by
                // the server's values 101 and 201.
                if (protocol != P.OCPP1_5)
                    Assert.Equal(new[] { user.UserId.Value, 101, 201 }, userIds.Single());
            }
        }

        /// <summary>
        /// A fresh station folder as the current directory, its settings pointing at a free local
        /// port (returned) in the given protocol; nothing kept from earlier tests.
        /// </summary>
        static int UseStation(P protocol)
        {
            // The port is found free and released at once; nothing listens on it until a server
            // starts.
            int port = StationDomain.FreePort();
            string dir = Path.Combine(Path.GetTempPath(), "obrania-monitoring-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "NANDFlash", "Zenvibex"));
            // Settings, the unsent-call file and the event file are all found by relative paths,
            // so the current directory decides which copies are used.
            Directory.SetCurrentDirectory(dir);
            new ChStatSettings
            {
                StationCode = Station,
                MonitoringWSAddress = "http://127.0.0.1:" + port + "/monitoringws/service.asmx",
                MonitoringCommunicationProtocol = protocol,
                CommunicateWithMonitoringCenter = true,
                AuthenticationMethodVersion = "V2",
                MaxUnsentWebServiceMessages = 100,
                UserInterfaceType = UserInterfaceTypeEnum.TouchUI,
            }.WriteToFile();
            // Current is reloaded so that it reflects the file just written, not the previous
            // test's settings.
            ChStatSettings.ReloadCurrent();
            // The in-memory list can still hold calls kept by an earlier test.
            UnsentWebServiceParameters.Current.List.Clear();
            return port;
        }

        static UserAuthOnResponseErrorEnum ErrorOf(UserAuthOnResponse response)
        {
            // Error is nullable; Value throws if a response comes without it.
            return (UserAuthOnResponseErrorEnum)response.Error.Value;
        }

        static UserAuthOnResponse Authorize(P protocol, string card)
        {
            if (protocol == P.Zenvibex1_0)
                return MonitoringHelper.AuthenticateUser(card, "1", "RFID");
            if (protocol == P.OCPP1_5)
                return MonitoringHelper.OCPP1_5_Authorize(card, IdentificationType.Rfid);
            return MonitoringHelper.OneWay1_0_Authenticate(Station, card, IdentificationType.Rfid);
        }

        static UserChargStartResponse Start(P protocol, UserAuthOnResponse user, float meter, out bool temporary)
        {
            // A temporary user id makes the start a temporary one as well.
            bool temporaryUser = ErrorOf(user) == UserAuthOnResponseErrorEnum.NoErrorButUserIdIsTemporary;
            if (protocol == P.Zenvibex1_0)
                return MonitoringHelper.GetStartChargingData("1", user.UserIdentificationId.Value, user.UserId.Value, temporaryUser, meter, DateTime.Now, null, out temporary);
            if (protocol == P.OCPP1_5)
                return MonitoringHelper.OCPP1_5_StartTransaction("1", KnownCard, meter, 0, DateTime.Now, temporaryUser, out temporary);
            return MonitoringHelper.OneWay1_0_GetStartChargingData("1", user.UserIdentificationId, user.UserId, temporaryUser, meter, null, out temporary);
        }

        static void Stop(P protocol, int chargingId, bool temporary, float meter)
        {
            if (protocol == P.Zenvibex1_0)
                MonitoringHelper.SendAfterFinishedCharging("1", chargingId, temporary, meter, DateTime.Now, null);
            else if (protocol == P.OCPP1_5)
                MonitoringHelper.OCPP1_5_StopTransaction(chargingId, temporary, KnownCard, DateTime.Now, meter);
            else
                MonitoringHelper.OneWay1_0_SendAfterFinishedCharging("1", chargingId, temporary, meter, DateTime.Now, null);
        }

        /// <summary>The periodic report; the back office's time as the station takes it, null without an answer.</summary>
        static DateTime? Report(P protocol)
        {
            if (protocol == P.Zenvibex1_0)
            {
                ChStatStatusResponse response = MonitoringHelper.SendStationStatus(new ChStatStatus { Code = Station, Tstamp = DateTime.Now });
                return response == null ? null : response.TstampSynch;
            }
            if (protocol == P.OCPP1_5)
            {
                // Both calls are made and kept, but the time counts only if the boot notification
                // succeeded.
                bool booted = MonitoringHelper.OCPP1_5_SendBootNotification();
                DateTime? time = MonitoringHelper.OCPP1_5_GetCentralSystemTime();
                return booted ? time : null;
            }
            return MonitoringHelper.OneWay1_0_StatusUpdate("1", ChargingStatusEnum.NotCharging.ToString(), 0, 0, ChargingModeEnum.Immediate).TimeSync;
        }
    }
}
