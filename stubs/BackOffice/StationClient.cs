// Stand-in for the back office's sending side: the requests the monitoring centre and the OCPP 1.5
// central system send to the station's own listener (its port 8001). Zenvibex 1.0 calls go as SOAP
// 1.1 (body in http://Zenvibex.ObraNia.ChargingStation.WS), OCPP 1.5 charge-point calls as SOAP 1.2
// with WS-Addressing and the chargeBoxIdentity header (urn://Ocpp/Cp/2012/06/). Started as
//   mono BackOffice.exe send <stationUrl> <stationCode> <request> [args]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Zenvibex.ObraNia.BackOffice
{
    public static class StationClient
    {
        private static readonly XNamespace Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Wsa = "http://www.w3.org/2005/08/addressing";
        private static readonly XNamespace Ws = "http://Zenvibex.ObraNia.ChargingStation.WS";
        private static readonly XNamespace Cp = "urn://Ocpp/Cp/2012/06/";

        public const string Usage =
            "Zenvibex 1.0: StartCharging [chSocCode] [userId] [name] | StopCharging | RestartStation | RestartVnc\n" +
            "  | QueueSwInstall <file> | SetLoadProfile <chSocCode> <id> <kW>[,<kW>...] [slotMinutes] [OneTime|Cyclic]\n" +
            "  | ClearLoadProfile [chSocCode|-] [id] | TakeOutOfOperation | PutInOperation\n" +
            "OCPP 1.5: getConfiguration [key ...] | changeConfiguration <key> <value>\n" +
            "  | remoteStartTransaction <idTag> [connectorId] | remoteStopTransaction <transactionId> | unlockConnector <connectorId>";

        /// <summary>
        /// Sends one request to the station and returns its reply body; status is the HTTP status.
        /// </summary>
        public static string Send(string stationUrl, string stationCode, string request, string[] args, out int status)
        {
            string contentType;
            string body = Build(stationUrl, stationCode, request, args, out contentType);
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(stationUrl);
            http.Method = "POST";
            http.ContentType = contentType;
            http.KeepAlive = false;
            http.ServicePoint.Expect100Continue = false;
            http.Timeout = http.ReadWriteTimeout = 60000;
            if (contentType.StartsWith("text/xml"))
                http.Headers["SOAPAction"] = "\"" + Ws.NamespaceName + "/" + request + "\"";
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            http.ContentLength = bytes.Length;
            using (Stream s = http.GetRequestStream())
                s.Write(bytes, 0, bytes.Length);
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)http.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                status = (int)response.StatusCode;
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The request's SOAP envelope; Zenvibex 1.0 calls are named in upper camel case, OCPP 1.5
        /// calls in lower camel case.
        /// </summary>
        public static string Build(string stationUrl, string stationCode, string request, string[] args, out string contentType)
        {
            string now = XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Unspecified);
            Func<int, string, string> arg = (i, otherwise) => args.Length > i ? args[i] : otherwise;
            XElement call;
            switch (request)
            {
                case "StartCharging":
                    // The user's identification id is the user id + 100, as BackOfficeServer hands them out.
                    int userId = int.Parse(arg(1, "101"));
                    call = Call(request, new XElement(Ws + "request", Fields(
                        "ChStatCode", stationCode, "ChSocCode", arg(0, "1"), "UserId", userId.ToString(),
                        "UserIdentificationId", (userId + 100).ToString(), "Name", arg(2, "Remote"), "TStamp", now, "UiCulture", "en-GB")));
                    break;
                case "StopCharging":
                case "RestartStation":
                case "TakeOutOfOperation":
                case "PutInOperation":
                    call = Call(request, new XElement(Ws + "request", Fields("ChStatCode", stationCode, "TStamp", now)));
                    break;
                case "RestartVnc":
                    call = Call(request);
                    break;
                case "QueueSwInstall":
                    call = Call(request, new XElement(Ws + "url", arg(0, "")));
                    break;
                case "SetLoadProfile":
                    call = Call(request, new XElement(Ws + "schedule", new XElement(Ws + "DsmSchedule", Fields(
                        "Id", arg(1, "1"), "ChSocCode", arg(0, "1"), "ScheduleType", arg(4, "OneTime"), "ScheduleStart", now, "TimeSlotLength", arg(3, "15")),
                        new XElement(Ws + "Power", arg(2, "").Split(',').Select(kW => new XElement(Ws + "float", kW))))));
                    break;
                case "ClearLoadProfile":
                    // "-" leaves the socket code out, to clear by id only.
                    call = Call(request, new XElement(Ws + "request",
                        arg(0, "-") == "-" ? null : Fields("ChSocCode", args[0]), args.Length > 1 ? Fields("Id", args[1]) : null));
                    break;
                case "getConfiguration":
                    return Ocpp(stationUrl, stationCode, request, out contentType, args.Select(key => new XElement(Cp + "key", key)));
                case "changeConfiguration":
                    return Ocpp(stationUrl, stationCode, request, out contentType, Fields(Cp, "key", arg(0, ""), "value", arg(1, "")));
                case "remoteStartTransaction":
                    return Ocpp(stationUrl, stationCode, request, out contentType,
                        args.Length > 1 ? Fields(Cp, "connectorId", args[1]) : null, Fields(Cp, "idTag", arg(0, "")));
                case "remoteStopTransaction":
                    return Ocpp(stationUrl, stationCode, request, out contentType, Fields(Cp, "transactionId", arg(0, "")));
                case "unlockConnector":
                    return Ocpp(stationUrl, stationCode, request, out contentType, Fields(Cp, "connectorId", arg(0, "")));
                default:
                    throw new ArgumentException("Unknown request " + request + "\n" + Usage);
            }
            contentType = "text/xml; charset=utf-8";
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + new XElement(Soap11 + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap11), new XElement(Soap11 + "Body", call)).ToString(SaveOptions.DisableFormatting);
        }

        private static XElement Call(string method, params object[] content)
        {
            return new XElement(Ws + method, content);
        }

        private static XElement[] Fields(params string[] namesAndValues)
        {
            return Fields(Ws, namesAndValues);
        }

        private static XElement[] Fields(XNamespace ns, params string[] namesAndValues)
        {
            return Enumerable.Range(0, namesAndValues.Length / 2)
                .Select(i => new XElement(ns + namesAndValues[2 * i], namesAndValues[2 * i + 1])).ToArray();
        }

        private static string Ocpp(string stationUrl, string stationCode, string request, out string contentType, params object[] content)
        {
            string action = "/" + char.ToUpper(request[0]) + request.Substring(1);
            contentType = "application/soap+xml; charset=utf-8; action=\"" + action + "\"";
            return new XDocument(new XElement(Soap12 + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap12), new XAttribute(XNamespace.Xmlns + "a", Wsa),
                new XElement(Soap12 + "Header",
                    new XElement(Cp + "chargeBoxIdentity", stationCode),
                    new XElement(Wsa + "MessageID", "urn:uuid:" + Guid.NewGuid()),
                    new XElement(Wsa + "Action", new XAttribute(Soap12 + "mustUnderstand", 1), action),
                    new XElement(Wsa + "To", new XAttribute(Soap12 + "mustUnderstand", 1), stationUrl)),
                new XElement(Soap12 + "Body", new XElement(Cp + request + "Request", content)))).ToString(SaveOptions.DisableFormatting);
        }
    }
}
