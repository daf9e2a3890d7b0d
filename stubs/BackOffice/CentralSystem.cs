// Stand-in for the OCPP 1.5 central system service (SOAP 1.2 with WS-Addressing 1.0, body in
// urn://Ocpp/Cs/2012/06/): Authorize, StartTransaction, StopTransaction, Heartbeat, MeterValues,
// BootNotification and DataTransfer (the station sends its events as DataTransfer messages
// "StationEvent"). Others get a SOAP fault.
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Zenvibex.ObraNia.BackOffice
{
    public static class CentralSystem
    {
        private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Wsa = "http://www.w3.org/2005/08/addressing";
        private static readonly XNamespace Cs = "urn://Ocpp/Cs/2012/06/";
        private const string Protocol = "OCPP1_5";

        /// <summary>
        /// Heartbeat interval handed out with the boot notification, in seconds.
        /// </summary>
        public static int HeartbeatInterval = 300;

        public static string Handle(BackOfficeServer server, string body, out int status)
        {
            status = 200;
            XElement envelope = XDocument.Parse(body).Root;
            XElement header = envelope.Element(Soap + "Header");
            XElement call = envelope.Element(Soap + "Body").Elements().First();
            string station = header == null ? null : (string)header.Element(Cs + "chargeBoxIdentity");
            string messageId = header == null ? null : (string)header.Element(Wsa + "MessageID");
            string name = call.Name.LocalName;
            string action = char.ToUpper(name[0]) + name.Substring(1, name.Length - 1 - "Request".Length);
            string now = XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc);
            XElement[] answer;
            switch (name)
            {
                case "authorizeRequest":
                    answer = new[] { IdTagInfo(server, (string)call.Element(Cs + "idTag")) };
                    break;
                case "startTransactionRequest":
                    answer = new[] { new XElement(Cs + "transactionId", server.NewChargingId()),
                        IdTagInfo(server, (string)call.Element(Cs + "idTag")) };
                    break;
                case "stopTransactionRequest":
                    answer = call.Element(Cs + "idTag") == null ? new XElement[0]
                        : new[] { IdTagInfo(server, (string)call.Element(Cs + "idTag")) };
                    break;
                case "heartbeatRequest":
                    answer = new[] { new XElement(Cs + "currentTime", now) };
                    break;
                case "bootNotificationRequest":
                    // Every boot notification is Accepted here, with the settable
                    // HeartbeatInterval; an OCPP 1.5 central system may also answer Rejected.
                    answer = new[] { new XElement(Cs + "status", "Accepted"), new XElement(Cs + "currentTime", now),
                        new XElement(Cs + "heartbeatInterval", HeartbeatInterval) };
                    break;
                case "meterValuesRequest":
                    foreach (XElement value in call.Descendants(Cs + "value"))
                        server.Record(Protocol, station, "MeterValue", value.Parent, null, new[] {
                            "connectorId", (string)call.Element(Cs + "connectorId"), "transactionId", (string)call.Element(Cs + "transactionId"),
                            "value", value.Value }.Concat(value.Attributes().SelectMany(a => new[] { a.Name.LocalName, a.Value })).ToArray());
                    answer = new XElement[0];
                    break;
                case "dataTransferRequest":
                    if ((string)call.Element(Cs + "messageId") == "StationEvent")
                    {
                        // "<event type>;<socket>;<time stamp>;<value>"
                        string[] parts = ((string)call.Element(Cs + "data") ?? "").Split(new[] { ';' }, 4);
                        string[] keys = { "EventType", "ChSocCode", "TStamp", "EventValue" };
                        server.Record(Protocol, station, "Event", null, null, parts.SelectMany((part, i) => new[] { keys[i], part }).ToArray());
                    }
                    answer = new[] { new XElement(Cs + "status", "Accepted") };
                    break;
                // StatusNotification, FirmwareStatusNotification and DiagnosticsStatusNotification
                // requests land here and get a NotSupported fault with HTTP 500. An OCPP 1.5
                // central system answers them with empty responses.
                default:
                    status = 500;
                    server.Record(Protocol, station, action, call, "fault");
                    return Envelope(messageId, "http://www.w3.org/2005/08/addressing/soap/fault", new XElement(Soap + "Fault",
                        new XElement(Soap + "Code", new XElement(Soap + "Value", "s:Receiver"),
                            new XElement(Soap + "Subcode", new XElement(Soap + "Value", "NotSupported"))),
                        new XElement(Soap + "Reason", new XElement(Soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en-US"),
                            "Not supported: " + name))));
            }
            if (name != "meterValuesRequest" && name != "dataTransferRequest")
                server.Record(Protocol, station, action, call,
                    string.Join(" ", answer.SelectMany(e => e.DescendantsAndSelf()).Where(e => !e.HasElements).Select(e => e.Name.LocalName + "=" + e.Value)));
            return Envelope(messageId, "/" + action + "Response", new XElement(Cs + (name.Replace("Request", "Response")), answer));
        }

        private static XElement IdTagInfo(BackOfficeServer server, string idTag)
        {
            // Only Accepted or Invalid comes back, and never an expiryDate or parentIdTag; an OCPP
            // 1.5 central system can also give Blocked, Expired or ConcurrentTx.
            return new XElement(Cs + "idTagInfo", new XElement(Cs + "status", server.UserIdOf(idTag).HasValue ? "Accepted" : "Invalid"));
        }

        private static string Envelope(string relatesTo, string action, XElement content)
        {
            XElement header = new XElement(Soap + "Header", new XElement(Wsa + "Action", new XAttribute(Soap + "mustUnderstand", 1), action));
            if (relatesTo != null)
                header.Add(new XElement(Wsa + "RelatesTo", relatesTo));
            return new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XAttribute(XNamespace.Xmlns + "a", Wsa), header, new XElement(Soap + "Body", content))).ToString(SaveOptions.DisableFormatting);
        }
    }
}
