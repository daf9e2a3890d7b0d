// Stand-in for the station's back office: the Zenvibex monitoring centre and the OCPP 1.5 central
// system the station reports to (see BackOfficeServer). Started as
//   mono BackOffice.exe <port> [card ...] [Setting=Value ...]
// it listens on 127.0.0.1:<port>, authorises the cards it is given, hands the OneWay settings given
// as Setting=Value to the station, and prints every call it receives until Ctrl+C.
// Started as
//   mono BackOffice.exe send <stationUrl> <stationCode> <request> [args]
// it sends one request to the station's own listener instead (see StationClient) and prints the reply.
using System;
using System.Linq;
using System.Threading;

namespace Zenvibex.ObraNia.BackOffice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "send")
                return Send(args);
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: BackOffice.exe <port> [card ...] [Setting=Value ...]");
                return 1;
            }
            string[] cards = args.Skip(1).Where(a => !a.Contains("=")).ToArray();
            using (BackOfficeServer server = new BackOfficeServer(port, cards, Console.Out))
            {
                foreach (string setting in args.Skip(1).Where(a => a.Contains("=")))
                {
                    int i = setting.IndexOf('=');
                    server.PendingConfiguration[setting.Substring(0, i)] = setting.Substring(i + 1);
                }
                server.Start();
                Console.WriteLine("Back office on http://127.0.0.1:{0}/ (SOAP 1.1 monitoring centre, OCPP 1.5 SOAP 1.2, OneWay JSON at <address>/<call>); cards: {1}",
                    port, cards.Length == 0 ? "none" : string.Join(", ", cards));
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }

        private static int Send(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: BackOffice.exe send <stationUrl> <stationCode> <request> [args]\n" + StationClient.Usage);
                return 1;
            }
            int status;
            string reply = StationClient.Send(args[1], args[2], args[3], args.Skip(4).ToArray(), out status);
            Console.WriteLine("HTTP " + status);
            try
            {
                Console.WriteLine(System.Xml.Linq.XDocument.Parse(reply));
            }
            catch (System.Xml.XmlException)
            {
                Console.WriteLine(reply);
            }
            return status == 200 ? 0 : 2;
        }
    }
}
