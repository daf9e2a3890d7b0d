// Stand-in for the station's back office: the Zenvibex monitoring centre and the OCPP 1.5 central
// system the station reports to (see BackOfficeServer). Started as
//   mono BackOffice.exe <port> [card ...] [Setting=Value ...]
// it listens on 127.0.0.1:<port>, authorises the cards it is given, hands the OneWay settings given
// as Setting=Value to the station, and prints every call it receives until Ctrl+C.
// Requests to the station itself (its port 8001) are not sent yet; a class for them would sit
// beside BackOfficeServer and be started from here.
using System;
using System.Linq;
using System.Threading;

namespace Zenvibex.ObraNia.BackOffice
{
    public static class Program
    {
        public static int Main(string[] args)
        {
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
    }
}
