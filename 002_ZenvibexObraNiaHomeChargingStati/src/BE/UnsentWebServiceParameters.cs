/*
 * Holds a bounded list of web-service parameter sets and persists it as XML on flash storage.
 * Current loads the list from the file on first access, falling back to an empty list when the
 * file cannot be opened or read. AddToList drops the oldest entries to keep within the configured
 * maximum. WriteToFile serializes whatever _current holds back to the same path, so Current should
 * be read first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
    public class UnsentWebServiceParameters
    {
        private List<WebServiceParameters> list;
        public List<WebServiceParameters> List
        {
            get { return list; }
            set { list = value; }
        }
        public UnsentWebServiceParameters()
        {
            List = new List<WebServiceParameters>();
        }


        private static object _lockCurrent = new object();
        private static UnsentWebServiceParameters _current = null;
        public static UnsentWebServiceParameters Current
        {
            get
            {
                if (_current == null)
                    lock (_lockCurrent)
                    {
                        if (_current == null)
                            _current = GetUnsentWebServiceParameters();
                    }
                return _current;
            }
        }
        public void AddToList(WebServiceParameters p)
        {
            int maxSize = ChStatSettings.Current.MaxUnsentWebServiceMessages;
            // Makes room for the new item. With maxSize 5 and Count 5, diff is 5 - 4 = 1, so one
            // oldest entry goes and Count is 5 after Add. With Count 7, diff is 3, leaving 4, then
            // 5.
            int diff = (List.Count < maxSize ? 0 : List.Count - (maxSize - 1));
            if (diff > 0)
                List.RemoveRange(0, diff);
            List.Add(p);
        }
        private static UnsentWebServiceParameters GetUnsentWebServiceParameters()
        {
            // Monitor locks are re-entrant, so taking this lock again while Current already holds
            // it on the same thread does not deadlock.
            lock (_lockCurrent)
            {
                FileStream fs = null;
                UnsentWebServiceParameters obj = null;
                try
                {
                    XmlSerializer xs = new XmlSerializer(typeof(UnsentWebServiceParameters));
                    fs = File.OpenRead(@"NANDFlash/Zenvibex/UnsentWebServiceParameters.xml");
                    // Any failure to open or deserialize the file drops into the catch and yields
                    // an empty list. If the result is not this type, the as cast gives null.
                    obj = xs.Deserialize(fs) as UnsentWebServiceParameters;
                }
                catch (Exception)
                {
                    obj = new UnsentWebServiceParameters();
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
                return obj;
            }
        }

        public static void WriteToFile(ZenvibexLogger log)
        {
            lock (_lockCurrent)
            {
                StreamWriter streamWriter = null;
                try
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(UnsentWebServiceParameters));
                    streamWriter = File.CreateText(@"NANDFlash/Zenvibex/UnsentWebServiceParameters.xml");
                    xmlSerializer.Serialize(streamWriter, _current);
                    streamWriter.Flush();
                }
                catch (Exception ex)
                {
                    // Write failures are only logged, never rethrown, so the caller is not told
                    // the file was left unwritten. When log is null, the failure is silent.
                    if (log != null)
                        log.ErrorException("", ex);
                }
                finally
                {
                    if (streamWriter != null)
                        streamWriter.Close();
                }
            }
        }
    }
}
