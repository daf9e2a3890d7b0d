/*
 * Keeps a queue of charging-station events in a plain-text file at Locations.EventListXmlFile,
 * read and written in file order. StoreEvent appends one event through AddEventsToFile, and
 * LoadEventsFromFile parses every complete event back. RemoveEventsFromQueue drops the first N by
 * loading all, deleting the file and rewriting the rest. Each event is a block of "Key: value"
 * lines closed by an empty line. Every path that touches the file holds the static _lockQueue, and
 * because C# locks are reentrant the nested locks taken by RemoveEventsFromQueue and StoreEvent do
 * not deadlock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using System.IO;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.Dal
{
    public class EventQueue
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Static, so one lock serializes file access from every thread and every caller in the
        /// process.
        /// </summary>
        private static Object _lockQueue = new Object();
        
        /// <summary>
        /// Writes event to event list xml file. If file doesn't exist it is created
        /// </summary>
        private static void AddEventsToFile(List<ChargingStationEvent> list)
        {
            lock (_lockQueue)
            {
                StreamWriter sw = null;
                // AppendText adds after the existing events, so queue order is kept. The stream is
                // opened before the try, so a failure to open goes straight to the caller.
                if (File.Exists(Locations.EventListXmlFile))
                    sw = File.AppendText(Locations.EventListXmlFile);
                else
                    // Create a file to write to. 
                    sw = File.CreateText(Locations.EventListXmlFile);
                try
                {
                    foreach (ChargingStationEvent cse in list)
                    {
                        if (cse == null) continue;
                        sw.WriteLine("TStamp: " + cse.TStamp);
                        sw.WriteLine("ChSocCode: " + cse.ChSocCode);
                        // A null SocketStatus is written as -1, which LoadEventsFromFile turns
                        // back into null. ChStatCode is not written at all; it is refilled from
                        // settings on load.
                        int iStatus = -1;
                        if (cse.SocketStatus != null) 
                            iStatus = (int)cse.SocketStatus;
                        sw.WriteLine("SocStatus: " + iStatus);
                        sw.WriteLine("EventType: " + (int)cse.EventType);
                        // EventValue may span several lines; LoadEventsFromFile collects the
                        // following unprefixed lines into the same value.
                        sw.WriteLine("EventValue: " + cse.EventValue);
                        // LoadEventsFromFile closes an event only on this blank line, so a block
                        // that lacks it is never loaded.
                        sw.WriteLine("");               // this marks end of event
                    }
                    sw.Flush();
                }
                catch (Exception ex)
                {
                    _log.ErrorException("", ex);
                    // Rethrown after logging so that StoreEvent and RemoveEventsFromQueue see the
                    // failure and log it in their own terms.
                    throw;
                }
                finally
                {
                    if (sw != null) sw.Close();
                }
            }
        }

        /// <summary>
        /// Returns an empty list when the file does not exist. Each parsed event gets ChStatCode
        /// from the current ChStatSettings.StationCode, because the file does not hold it. Any
        /// lines after the last blank line form no event and are ignored. I/O exceptions are logged
        /// and rethrown.
        /// </summary>
        public static List<ChargingStationEvent> LoadEventsFromFile()
        {
            lock (_lockQueue)
            {
                StreamReader sr = null;
                List<ChargingStationEvent> cseList = new List<ChargingStationEvent>();
                string chStatCode = ChStatSettings.Current.StationCode;
                
                try
                {
                    if (!File.Exists(Locations.EventListXmlFile)) return cseList;

                    sr = File.OpenText(Locations.EventListXmlFile);
                    string s = null;
                    // cse collects fields until the next blank line, and eventValue gathers the
                    // EventValue text together with its continuation lines.
                    ChargingStationEvent cse = new ChargingStationEvent();
                    StringBuilder eventValue = new StringBuilder(4000);

                    while ((s = sr.ReadLine()) != null)
                    {
                        if (s == "")     // this marks event end
                        {
                            // Removes a leading newline left by the previous separator. Example on
                            // Windows: after one event, "EventValue: abc" leaves the builder as
                            // "\r\nabc\r\n", and this call gives "abc\r\n". For the first event
                            // the first two characters hold no newline, so nothing changes.
                            if (eventValue.Length >= Environment.NewLine.Length) eventValue.Replace(Environment.NewLine, "", 0, Environment.NewLine.Length);
                            // Removes the trailing newline that AppendLine always adds, so
                            // "abc\r\n" becomes "abc".
                            if (eventValue.Length >= Environment.NewLine.Length) eventValue.Replace(Environment.NewLine, "", eventValue.Length - Environment.NewLine.Length, Environment.NewLine.Length);
                            cse.EventValue = eventValue.ToString();
                            cse.ChStatCode = chStatCode;
                            cseList.Add(cse);
                            cse = new ChargingStationEvent();       // prepare new one for parsing.
                            eventValue.Remove(0, eventValue.Length);        // clear builder
                        }
                        if (s.StartsWith("TStamp: "))
                        {
                            DateTime dt = new DateTime();
                            bool parsed = true;
                            try
                            {
                                // Substring(8) skips "TStamp: ". Parsing uses the current culture,
                                // which is also the culture AddEventsToFile used to write the
                                // DateTime text.
                                dt = DateTime.Parse(s.Substring(8).Trim());
                            }
                            catch
                            {
                                parsed = false;
                                // A stamp that cannot be parsed is replaced by the local time of
                                // loading, so the event is kept rather than dropped.
                                cse.TStamp = DateTime.Now;
                                _log.Error("Couldn't parse into DateTime: " + s.Substring(8).Trim());
                            }
                            if (parsed) cse.TStamp = dt;
                        }
                        else if (s.StartsWith("ChSocCode: "))
                            cse.ChSocCode = s.Substring(11).Trim();
                        else if (s.StartsWith("SocStatus: "))
                        {
                            int iStatus = -1;
                            try
                            {
                                iStatus = int.Parse(s.Substring(11).Trim());
                            }
                            catch { }
                            // Text that fails to parse, or any negative value, yields null. This
                            // is how the -1 written for a null status becomes null again.
                            if (iStatus > -1)
                                cse.SocketStatus = (ChargingStatusEnum)iStatus;
                            else
                                cse.SocketStatus = null;
                        }
                        else if (s.StartsWith("EventType: "))
                        {
                            
                            // Only positive parsed values are cast, so 0, negative values and text
                            // that cannot be parsed all leave EventType at 0.
                            cse.EventType = 0;
                            int iType = -1;
                            try
                            {
                                iType = int.Parse(s.Substring(11).Trim());
                            }
                            catch { }
                            if (iType > 0)
                                cse.EventType = (EventType)iType;
                        }
                        else if (s.StartsWith("EventValue: "))
                        {
                            // Substring(12) drops "EventValue: " without trimming, so any spaces
                            // in the value are kept.
                            eventValue.AppendLine(s.Substring(12));
                        }
                        else
                        {
                            // A line with no known prefix is taken as a further line of the
                            // current EventValue.
                            eventValue.AppendLine(s);
                        }   
                    }
                    
                }
                catch (Exception ex)
                {
                    _log.ErrorException("", ex);
                    throw;
                }
                finally
                {
                    if (sr != null) sr.Close();
                }
                if (cseList != null)
                    _log.Debug("Loaded {0} events from queue file", cseList.Count());
                
                return cseList;
            
            }
        }


        /// <summary>
        /// Does not lock; both callers already hold _lockQueue. Failures are logged and swallowed,
        /// so the caller carries on even if the file still exists.
        /// </summary>
        private static void DeleteEventsFile()
        {
            try
            {
                if (File.Exists(Locations.EventListXmlFile))
                    File.Delete( Locations.EventListXmlFile );
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
        }

        // For the moment OCPP supports only one connector per HCS. Thus, for now we handle things as in v1.1.5x
        public static void StoreEvent(EventType eventType, string socketCode, string eventValue, ChargingStatusEnum? chargingStatus)
        {
            // The timestamp comes from Utils.GetTimeStamp. The event is appended as a one-element
            // list, and any failure is logged without being rethrown, so callers never see it.
            ChargingStationEvent csEvent = new ChargingStationEvent();
            csEvent.ChSocCode = socketCode;
            csEvent.EventType = eventType;
            csEvent.EventValue = eventValue;
            csEvent.TStamp = Utils.GetTimeStamp();
            csEvent.SocketStatus = chargingStatus;

            try
            {
                List<ChargingStationEvent> list;
                lock (_lockQueue)
                {
                    list = new List<ChargingStationEvent>();
                    list.Add(csEvent);
                    AddEventsToFile(list);
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("Could not queue event " + csEvent.EventType, ex);
            }
        }



        /// <summary>
        /// Example: with 5 events queued and firstNEvents 2, the file is deleted and the remaining
        /// 3 are rewritten. With 5 or more, the file is only deleted. Zero returns at once. A
        /// negative count makes RemoveRange throw, which is logged and leaves the file as it was.
        /// </summary>
        internal static void RemoveEventsFromQueue(int firstNEvents)
        {
            if (firstNEvents == 0) return;
            List<ChargingStationEvent> cseList;

            // The lock covers load, delete and rewrite together, so no StoreEvent append can land
            // between these steps.
            lock (_lockQueue)
            {
                try
                {
                    _log.Debug("Removing {0} events from queue file", firstNEvents);
                    cseList = LoadEventsFromFile();
                    if (firstNEvents >= cseList.Count)
                    {
                        DeleteEventsFile();
                    }
                    else
                    {
                        cseList.RemoveRange(0, firstNEvents);
                        DeleteEventsFile();
                        AddEventsToFile(cseList);
                    }
                }
                catch (Exception ex)
                {
                    _log.ErrorException("Couldn't remove first " + firstNEvents + " events from EventQueue file", ex);
                }
            }
        }
    }
}
