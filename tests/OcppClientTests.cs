using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using Zenvibex.ObraNia.HomeChargingStation.Ocpp.CentralSystemService1_5Client;

namespace Zenvibex.ObraNia.Tests
{
    public class OcppClientTests
    {
        static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        static readonly XNamespace Wsa = "http://www.w3.org/2005/08/addressing";
        static readonly XNamespace Cs = "urn://Ocpp/Cs/2012/06/";

        /// <summary>
        /// A central system on 127.0.0.1 that knows one station and one card: it accepts the known
        /// card, calls any other Invalid, and answers a SOAP 1.2 fault (HTTP 500) to an unknown station.
        /// </summary>
        [Fact]
        public void AuthorizeGoesOverSoap12AndReadsTheCentralSystemsAnswer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + port + "/CentralSystemService1_5.svc";

            var received = new List<XDocument>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var server = new Thread(() => Serve(listener, "STATION01", "04A1B2C3", received)) { IsBackground = true };
            server.Start();
            try
            {
                var client = CentralSystemServiceClientFactory.Create(url, "127.0.0.1", 8001);

                Assert.Equal(AuthorizationStatus.Accepted, client.Authorize("STATION01", "04A1B2C3").status);
                Assert.Equal(AuthorizationStatus.Invalid, client.Authorize("STATION01", "FFFF0000").status);
                var fault = Assert.ThrowsAny<Exception>(() => client.Authorize("STATION99", "04A1B2C3"));
                Assert.Contains("Wrong chargeBoxIdentity", fault.Message);

                XElement header = received[0].Root.Element(Soap + "Header");
                Assert.Equal("STATION01", header.Element(Cs + "chargeBoxIdentity").Value);
                Assert.Equal("/Authorize", header.Element(Wsa + "Action").Value);
                Assert.Equal(url, header.Element(Wsa + "To").Value);
                Assert.Equal("http://127.0.0.1:8001/ChargeBox/Ocpp", header.Element(Wsa + "From").Element(Wsa + "Address").Value);
                Assert.Equal("04A1B2C3", received[0].Root.Element(Soap + "Body").Element(Cs + "authorizeRequest").Element(Cs + "idTag").Value);
                Assert.Equal("FFFF0000", received[1].Root.Element(Soap + "Body").Element(Cs + "authorizeRequest").Element(Cs + "idTag").Value);
            }
            finally
            {
                listener.Close();
            }
        }

        static void Serve(HttpListener listener, string station, string knownIdTag, List<XDocument> received)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }

                XDocument request;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    request = XDocument.Parse(reader.ReadToEnd());
                lock (received) received.Add(request);

                string box = (string)request.Root.Element(Soap + "Header")?.Element(Cs + "chargeBoxIdentity");
                string idTag = (string)request.Root.Element(Soap + "Body")?.Element(Cs + "authorizeRequest")?.Element(Cs + "idTag");
                XElement body;
                if (box != station)
                {
                    ctx.Response.StatusCode = 500;
                    body = new XElement(Soap + "Fault",
                        new XElement(Soap + "Code", new XElement(Soap + "Value", "s:Sender"),
                            new XElement(Soap + "Subcode", new XElement(Soap + "Value", "IdentityMismatch"))),
                        new XElement(Soap + "Reason", new XElement(Soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en-US"), "Wrong chargeBoxIdentity.")));
                }
                else
                {
                    body = new XElement(Cs + "authorizeResponse",
                        new XElement(Cs + "idTagInfo", new XElement(Cs + "status", idTag == knownIdTag ? "Accepted" : "Invalid")));
                }
                var reply = new XDocument(new XElement(Soap + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "a", Wsa),
                    new XElement(Soap + "Header",
                        new XElement(Wsa + "Action", new XAttribute(Soap + "mustUnderstand", 1), "/AuthorizeResponse"),
                        new XElement(Wsa + "RelatesTo", (string)request.Root.Element(Soap + "Header")?.Element(Wsa + "MessageID"))),
                    new XElement(Soap + "Body", body)));
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(SaveOptions.DisableFormatting));
                ctx.Response.ContentType = "application/soap+xml; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }
    }
}
