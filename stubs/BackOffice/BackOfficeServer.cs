// Stand-in for the station's back office, the servers the station's MonitoringHelper calls: the
// Zenvibex monitoring centre (SOAP 1.1, MonitoringWS actions), the OCPP 1.5 central system (SOAP 1.2
// with WS-Addressing, urn://Ocpp/Cs/2012/06/) and the OneWay 1.0 JSON service. All three listen on
// one HttpListener at http://127.0.0.1:<port>/, told apart by the request's content type. It
// authorises the cards it is given and refuses others, hands out user, transaction and charging
// ids, and keeps (and prints) every call it receives, events and meter values included. A GET
// for a software package is answered with the file from the folder ZIP in the current directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Zenvibex.ObraNia.BackOffice
{
    /// <summary>
    /// One call (or one event or meter value within a call) as the back office received it.
    /// </summary>
    public class Received
    {
        public string Protocol;
        public string Station;
        public string Action;
        public Dictionary<string, string> Values = new Dictionary<string, string>();
        public string Answer;

        public string this[string key]
        {
            get { string value; return Values.TryGetValue(key, out value) ? value : null; }
        }

        public override string ToString()
        {
            return string.Format("[{0}] {1} {2} {3}{4}", Protocol, Station, Action,
                string.Join(" ", Values.Select(v => v.Key + "=" + v.Value)), Answer == null ? "" : " -> " + Answer);
        }
    }

    public class BackOfficeServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<string> _cards;
        private readonly TextWriter _output;
        private readonly List<Received> _received = new List<Received>();
        private readonly HashSet<int> _chargingIds = new HashSet<int>();
        private int _lastChargingId = 1000;
        private Thread _thread;

        /// <summary>
        /// OneWay settings still to hand to the station (it is told so with cfgUpdate).
        /// </summary>
        public Dictionary<string, string> PendingConfiguration = new Dictionary<string, string>();

        public BackOfficeServer(int port, IEnumerable<string> cards, TextWriter output)
        {
            _cards = cards.ToList();
            _output = output;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public List<Received> Received
        {
            get { lock (_received) return _received.ToList(); }
        }

        public void Start()
        {
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "BackOffice" };
            _thread.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// A known card's user id; its identification id is the user id + 100.
        /// </summary>
        public int? UserIdOf(string card)
        {
            int i = _cards.IndexOf(card);
            return i < 0 ? (int?)null : 101 + i;
        }

        public int NewChargingId()
        {
            lock (_chargingIds)
            {
                _chargingIds.Add(++_lastChargingId);
                return _lastChargingId;
            }
        }

        public bool IsChargingId(string id)
        {
            int i;
            lock (_chargingIds)
                return int.TryParse(id, out i) && _chargingIds.Contains(i);
        }

        /// <summary>
        /// Keeps and prints a call: the leaf elements of fields (first of a name), then the
        /// name/value pairs in more.
        /// </summary>
        public Received Record(string protocol, string station, string action, XElement fields, string answer, params string[] more)
        {
            Received r = new Received { Protocol = protocol, Station = station, Action = action, Answer = answer };
            if (fields != null)
            {
                foreach (XElement leaf in fields.Descendants().Where(e => !e.HasElements))
                {
                    if (!r.Values.ContainsKey(leaf.Name.LocalName))
                        r.Values[leaf.Name.LocalName] = leaf.Value;
                }
            }
            for (int i = 0; i + 1 < more.Length; i += 2)
                r.Values[more[i]] = more[i + 1];
            lock (_received)
                _received.Add(r);
            if (_output != null)
                _output.WriteLine(r);
            return r;
        }

        /// <summary>
        /// A software package the station downloads after QueueSwInstall (&lt;address folder&gt;/ZIP/&lt;file&gt;),
        /// read from the folder ZIP in the current directory.
        /// </summary>
        private void ServePackage(HttpListenerContext context)
        {
            string file = Path.Combine("ZIP", Path.GetFileName(context.Request.Url.AbsolutePath));
            bool found = File.Exists(file);
            byte[] bytes;
            try
            {
                bytes = found ? File.ReadAllBytes(file) : new byte[0];
            }
            catch (Exception ex)
            {
                if (_output != null)
                    _output.WriteLine("Could not answer: " + ex.Message);
                return;
            }
            Record("HTTP", null, "GET", null, found ? bytes.Length + " bytes" : "not found", "url", context.Request.Url.AbsolutePath);
            Answer(context, found ? 200 : 404, "application/zip", bytes);
        }

        private void Answer(HttpListenerContext context, int status, string contentType, byte[] bytes)
        {
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                if (_output != null)
                    _output.WriteLine("Could not answer: " + ex.Message);
            }
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                if (context.Request.HttpMethod == "GET")
                {
                    ServePackage(context);
                    continue;
                }
                int status = 200;
                string contentType = context.Request.ContentType ?? "";
                string reply;
                try
                {
                    string body;
                    using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    if (contentType.StartsWith("application/soap+xml"))
                        reply = CentralSystem.Handle(this, body, out status);
                    else if (contentType.StartsWith("text/xml"))
                        reply = MonitoringCentre.Handle(this, body, out status);
                    else if (contentType.StartsWith("application/json"))
                        reply = OneWayService.Handle(this, context.Request.Url.Segments.Last(), body, out status);
                    else
                    {
                        status = 415;
                        reply = "Unsupported content type " + contentType;
                        contentType = "text/plain";
                    }
                }
                catch (Exception ex)
                {
                    status = 500;
                    reply = ex.ToString();
                    contentType = "text/plain";
                    if (_output != null)
                        _output.WriteLine("Error: " + ex.Message);
                }
                Answer(context, status, contentType.Split(';')[0] + "; charset=utf-8", Encoding.UTF8.GetBytes(reply));
            }
        }
    }
}
