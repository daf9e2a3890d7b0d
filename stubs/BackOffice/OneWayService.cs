// Stand-in for the OneWay 1.0 monitoring service: JSON posted to <address>/<call> for Authenticate,
// StatusUpdate, StoreEvents, GetConfiguration, StartCharging and StopCharging. JSON is read and
// written through the framework's JSON-to-XML mapping, so the bodies are handled as XElements.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Zenvibex.ObraNia.BackOffice
{
    public static class OneWayService
    {
        private const string Protocol = "OneWay1_0";

        public static string Handle(BackOfficeServer server, string call, string body, out int status)
        {
            status = 200;
            XElement request;
            using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(body), XmlDictionaryReaderQuotas.Max))
                request = XElement.Load(reader);
            string station = (string)request.Element("chStatId") ?? (string)request.Element("ChStatId");
            bool cfgUpdate = server.PendingConfiguration.Count > 0;
            XElement answer;
            switch (call)
            {
                case "Authenticate":
                    int? userId = server.UserIdOf((string)request.Element("IdentificationCode"));
                    answer = Json(Field("Error", userId.HasValue ? 0 : 1), Field("userId", userId), Field("identificationId", userId + 100),
                        Field("uiCulture", userId.HasValue ? "en-GB" : null), Field("cfgUpdate", cfgUpdate));
                    break;
                case "StartCharging":
                    answer = Json(Field("error", 0), Field("chargingId", server.NewChargingId()), Field("cfgUpdate", cfgUpdate));
                    break;
                case "StopCharging":
                    answer = Json(Field("error", server.IsChargingId((string)request.Element("chargingId")) ? 0 : 1), Field("cfgUpdate", cfgUpdate));
                    break;
                case "StatusUpdate":
                    answer = Json(Field("schedule", new XElement[0]), Field("timeSync", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc)),
                        Field("newSwURL", null), Field("cfgUpdate", cfgUpdate), Field("chargingMode", null), Field("deleteSchedule", null));
                    break;
                case "StoreEvents":
                    foreach (XElement e in request.Elements("chStatEvents").Elements())
                        server.Record(Protocol, station, "Event", e, null);
                    answer = Json(Field("error", 0), Field("cfgUpdate", cfgUpdate));
                    break;
                case "GetConfiguration":
                    answer = new XElement("root", new XAttribute("type", "array"), server.PendingConfiguration.Select(s =>
                        new XElement("item", new XAttribute("type", "object"), Field("Key", s.Key), Field("Value", s.Value))));
                    server.PendingConfiguration.Clear();
                    break;
                default:
                    status = 404;
                    server.Record(Protocol, station, call, request, "not found");
                    return "{}";
            }
            if (call != "StoreEvents")
                server.Record(Protocol, station, call, request,
                    string.Join(" ", answer.Descendants().Where(e => !e.HasElements).Select(e => e.Name.LocalName + "=" + e.Value)));
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlDictionaryWriter writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false))
                    answer.WriteTo(writer);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static XElement Json(params XElement[] fields)
        {
            return new XElement("root", new XAttribute("type", "object"), fields);
        }

        private static XElement Field(string name, object value)
        {
            if (value == null)
                return new XElement(name, new XAttribute("type", "null"));
            if (value is bool)
                return new XElement(name, new XAttribute("type", "boolean"), (bool)value ? "true" : "false");
            if (value is int)
                return new XElement(name, new XAttribute("type", "number"), value);
            if (value is XElement[])
                return new XElement(name, new XAttribute("type", "array"), value);
            return new XElement(name, new XAttribute("type", "string"), value);
        }
    }
}
