// Stand-in for the Zenvibex monitoring centre's web service (SOAP 1.1, document/literal wrapped in
// http://zenvibex.obrania.monitoring/ws): card authentication, start and end of charging, station
// status and events. Other actions get a SOAP fault.
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Zenvibex.ObraNia.BackOffice
{
    public static class MonitoringCentre
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Ws = "http://zenvibex.obrania.monitoring/ws";
        private const string Protocol = "Zenvibex1_0";

        public static string Handle(BackOfficeServer server, string body, out int status)
        {
            status = 200;
            XElement call = XDocument.Parse(body).Root.Element(Soap + "Body").Elements().First();
            string method = call.Name.LocalName;
            string station = (string)call.Element(Ws + "chStatCode") ?? (string)call.Element(Ws + "chargingSpotCode")
                ?? (string)call.Descendants(Ws + "ChStatCode").FirstOrDefault() ?? (string)call.Descendants(Ws + "Code").FirstOrDefault();
            XElement result;
            switch (method)
            {
                case "GetRfidAuthentication":
                case "GetRfidAuthenticationV2":
                case "GetRfidAuthenticationV3":
                    int? userId = server.UserIdOf((string)call.Element(Ws + "identificationCode"));
                    result = userId.HasValue
                        ? new XElement(Ws + "UserAuthOnResponse", new XElement(Ws + "Error", 0),
                            new XElement(Ws + "UserId", userId), new XElement(Ws + "UserIdentificationId", userId + 100),
                            new XElement(Ws + "UICulture", "en-GB"))
                        : new XElement(Ws + "UserAuthOnResponse", new XElement(Ws + "Error", 1));
                    break;
                case "BeforeStartedCharging":
                    result = new XElement(Ws + "UserChargStartResponse", new XElement(Ws + "ChargId", server.NewChargingId()));
                    break;
                case "AfterFinishedCharging":
                    result = new XElement(Ws + "UserChargEndResponse",
                        new XElement(Ws + "Error", server.IsChargingId((string)call.Element(Ws + "chargingId")) ? 0 : 1));
                    break;
                case "StoreChStatStatus":
                    result = new XElement(Ws + "StoreChStatStatusResult",
                        new XElement(Ws + "TstampSynch", XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local)));
                    break;
                case "StoreChStatEvents":
                    foreach (XElement e in call.Descendants(Ws + "ChStatEvent"))
                        server.Record(Protocol, (string)e.Element(Ws + "ChStatCode"), "Event", e, null);
                    result = new XElement(Ws + "StoreChStatEventsResult", new XElement(Ws + "Error", 0));
                    break;
                default:
                    status = 500;
                    server.Record(Protocol, station, method, call, "fault");
                    return Envelope(new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"),
                        new XElement("faultstring", "Not supported: " + method)));
            }
            if (method != "StoreChStatEvents")
                server.Record(Protocol, station, method, call,
                    string.Join(" ", result.Elements().Select(e => e.Name.LocalName + "=" + e.Value)));
            return Envelope(new XElement(Ws + (method + "Response"), result));
        }

        private static string Envelope(XElement content)
        {
            return new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body", content))).ToString(SaveOptions.DisableFormatting);
        }
    }
}
