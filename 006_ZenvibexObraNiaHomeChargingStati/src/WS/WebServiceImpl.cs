/*
 * Turns SOAP action elements into request objects, passes them to the station singleton, and wraps
 * the station's integer result in a SOAP response envelope. Most handlers check the first child
 * element's name, then call XmlRequestToObject. That method moves the children under a new root
 * named after the target type, strips attributes and namespaces with RemoveAllAttributes, and
 * deserializes with XmlSerializer. Deserialization errors are logged and rethrown as
 * ApplicationException with a fixed message. SetLoadProfile also converts power values to amperes,
 * QueueSwInstall builds a download URL from the monitoring service address, and RestartVnc
 * restarts a local process instead of calling the station.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Zenvibex.ObraNia.HomeChargingStation.Operations;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.WS
{
    /// <summary>
    /// Every handler takes the SOAP action name and the action element, and returns a complete
    /// response envelope string; the action name becomes the prefix of the response and result
    /// element names.
    /// </summary>
    static class WebServiceImpl
    {
        /// <summary>
        /// Shared by all handlers; deserialization failures are logged here with an empty message
        /// and the exception before being rethrown.
        /// </summary>
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Written as the default xmlns of the response element in BuildXmlResponse.
        /// </summary>
        private const string wsNamespace = "http://Zenvibex.ObraNia.ChargingStation.WS";

        /// <summary>
        /// For example, soapAction "StopCharging" and a station result of 0 produce a
        /// StopChargingResponse element whose StopChargingResult contains "0".
        /// </summary>
        public static string StopCharging(string soapAction, XmlNode soapActionNode)
        {
            // soapNode = <request>...</request>
            XmlNode soapNode = soapActionNode.FirstChild;
            // Only the first child is examined, so a request element must come first under the
            // action node.
            if (soapNode.LocalName != "request")
            {
                // Format is invalid. Return soap exception.
                throw new ApplicationException("Request format is invalid.");
            }

            // Create request object
            StopChargingRequest stopChargingRequest;
            try
            {
                // XmlRequestToObject roots the children of the request element under an element
                // named "StopChargingRequest", so each child maps to a serialized member of that
                // type.
                stopChargingRequest = XmlRequestToObject(soapNode, typeof(StopChargingRequest)) as StopChargingRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                // The original exception is kept as the inner exception while the caller sees only
                // the fixed message.
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // Called outside the try block, so exceptions from the station reach the caller
            // unwrapped rather than being reported as a format error.
            int responseValue = Station.Instance.StopCharging_Zenvibex1_0(stopChargingRequest);

            string response = BuildXmlResponse(soapAction, responseValue.ToString());

            return response;
        }

        /// <summary>
        /// Same flow as StopCharging, with StartChargingRequest as the deserialized type.
        /// </summary>
        public static string StartCharging(string soapAction, XmlNode soapActionNode)
        {
            // soapNode = <request>...</request>
            XmlNode soapNode = soapActionNode.FirstChild;
            if (soapNode.LocalName != "request")
            {
                // Format is invalid. Return soap exception.
                throw new ApplicationException("Request format is invalid.");
            }

            // Create request object
            StartChargingRequest startChargingRequest = null;
            try
            {
                startChargingRequest = XmlRequestToObject(soapNode, typeof(StartChargingRequest)) as StartChargingRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            int responseValue = Station.Instance.StartCharging_Zenvibex1_0(startChargingRequest);

            string response = BuildXmlResponse(soapAction, responseValue.ToString());

            return response;
        }

        /// <summary>
        /// Same flow as StopCharging, with TakeOutOfOperationRequest as the deserialized type.
        /// </summary>
        public static string TakeOutOfOperation(string soapAction, XmlNode soapActionNode)
        {
            // soapNode = <request>...</request>
            XmlNode soapNode = soapActionNode.FirstChild;
            if (soapNode.LocalName != "request")
            {
                // Format is invalid. Return soap exception.
                throw new ApplicationException("Request format is invalid.");
            }

            // Create request object
            TakeOutOfOperationRequest takeOutOfOperationRequest = null;
            try
            {
                takeOutOfOperationRequest = XmlRequestToObject(soapNode, typeof(TakeOutOfOperationRequest)) as TakeOutOfOperationRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            int responseValue = Station.Instance.TakeOutOfOperation(takeOutOfOperationRequest);

            string response = BuildXmlResponse(soapAction, responseValue.ToString());

            return response;
        }

        /// <summary>
        /// Same flow as StopCharging, with PutInOperationRequest as the deserialized type.
        /// </summary>
        public static string PutInOperation(string soapAction, XmlNode soapActionNode)
        {
            // soapNode = <request>...</request>
            XmlNode soapNode = soapActionNode.FirstChild;
            if (soapNode.LocalName != "request")
            {
                // Format is invalid. Return soap exception.
                throw new ApplicationException("Request format is invalid.");
            }

            // Create request object
            PutInOperationRequest putInOperationRequest = null;
            try
            {
                putInOperationRequest = XmlRequestToObject(soapNode, typeof(PutInOperationRequest)) as PutInOperationRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            int responseValue = Station.Instance.PutInOperation(putInOperationRequest);

            string response = BuildXmlResponse(soapAction, responseValue.ToString());

            return response;
        }

        /// <summary>
        /// Same flow as StopCharging, with RestartStationRequest as the deserialized type.
        /// </summary>
        public static string RestartStation(string soapAction, XmlNode soapActionNode)
        {
            // soapNode = <request>...</request>
            XmlNode soapNode = soapActionNode.FirstChild;
            if (soapNode.LocalName != "request")
            {
                // Format is invalid. Return soap exception.
                throw new ApplicationException("Request format is invalid.");
            }

            // Create request object
            RestartStationRequest restartStationRequest = null;
            try
            {
                restartStationRequest = XmlRequestToObject(soapNode, typeof(RestartStationRequest)) as RestartStationRequest;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            int responseValue = Station.Instance.RestartStation(restartStationRequest);

            string response = BuildXmlResponse(soapAction, responseValue.ToString());

            return response;
        }

        /// <summary>
        /// Unlike the other handlers, this one passes two nullable values to the station instead of
        /// the request object.
        /// </summary>
        internal static string ClearLoadProfile(string soapAction, XmlNode soapActionNode)
        {
            // soapNode = <request>...</request>
            XmlNode soapNode = soapActionNode.FirstChild;
            if (soapNode.LocalName != "request")
            {
                // Format is invalid. Return soap exception.
                throw new ApplicationException("Request format is invalid.");
            }

            // Create request object
            ClearLoadProfileRequest clearLoadProfileRequest = null;
            // Stays null when the request has no ChSocCode or an empty one, so the station
            // receives null in that case.
            int? chSocCode = null;
            int? id = null;
            try
            {
                clearLoadProfileRequest = XmlRequestToObject(soapNode, typeof(ClearLoadProfileRequest)) as ClearLoadProfileRequest;
                if (!String.IsNullOrEmpty(clearLoadProfileRequest.ChSocCode))
                {
                    // A non-numeric value such as "abc" makes Convert.ToInt32 throw
                    // FormatException, which the catch below reports as an invalid format.
                    chSocCode = Convert.ToInt32(clearLoadProfileRequest.ChSocCode);
                }
                id = clearLoadProfileRequest.Id;
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            int responseValue = Station.Instance.ClearLoadProfile(chSocCode, id);

            string response = BuildXmlResponse(soapAction, responseValue.ToString());

            return response;
        }

        internal static string SetLoadProfile(string soapAction, XmlNode soapActionNode)
        {
            // soapNode = <schedule>...</schedule>
            XmlNode soapNode = soapActionNode.FirstChild;
            // The schedule element's children are the individual schedules, deserialized as one
            // array.
            if (soapNode.LocalName != "schedule")
            {
                // Format is invalid. Return soap exception.
                throw new ApplicationException("Request format is invalid.");
            }

            // These are the schedule objects the station receives, filled from the deserialized
            // wire objects below.
            Zenvibex.ObraNia.HomeChargingStation.Common.BE.DsmSchedule[] dsmSchedules = null;

            try
            {
                // Deserialize method selects all array items...
                Zenvibex.ObraNia.HomeChargingStation.Common.Zenvibex_10.DsmSchedule[] tmpdsmSchedules = XmlRequestToObject(soapNode, typeof(Zenvibex.ObraNia.HomeChargingStation.Common.Zenvibex_10.DsmSchedule[])) as Zenvibex.ObraNia.HomeChargingStation.Common.Zenvibex_10.DsmSchedule[];

                // One schedule is created per deserialized schedule, so the result has the same
                // length and order.
                dsmSchedules = new Zenvibex.ObraNia.HomeChargingStation.Common.BE.DsmSchedule[tmpdsmSchedules.Length];

                for (int i = 0; i < tmpdsmSchedules.Length; i++)
                {
                    Zenvibex.ObraNia.HomeChargingStation.Common.BE.DsmSchedule tmpdsmSchedule = new Zenvibex.ObraNia.HomeChargingStation.Common.BE.DsmSchedule();
                    Zenvibex.ObraNia.HomeChargingStation.Common.Zenvibex_10.DsmSchedule dsmSchedule = tmpdsmSchedules[i];
                    tmpdsmSchedule.Id = dsmSchedule.Id;
                    tmpdsmSchedule.ChSocCode = dsmSchedule.ChSocCode;
                    tmpdsmSchedule.ScheduleType = dsmSchedule.ScheduleType;
                    tmpdsmSchedule.ScheduleStart = dsmSchedule.ScheduleStart;
                    tmpdsmSchedule.TimeSlotLength = dsmSchedule.TimeSlotLength;
                    tmpdsmSchedule.Amperes = new int[dsmSchedule.Power.Length];
                    // Read from the current settings on every schedule; three-phase charging
                    // divides the current over three phases.
                    int numberOfPhases = ChStatSettings.Current.IsChargingPowerThreePhase ? 3 : 1;
                    for (int j = 0; j < dsmSchedule.Power.Length; j++)
                    {
                        // Each power value is multiplied by 1000, then divided by grid voltage
                        // times phase count, and truncated by the int cast. For example, power 11
                        // with a voltage of 230 and three phases gives 11000 / 690 = 15.94, which
                        // is stored as 15.
                        tmpdsmSchedule.Amperes[j] = (int)((dsmSchedule.Power[j] * 1000f) / (Const.GridVoltage * numberOfPhases));
                    }
                    dsmSchedules[i] = tmpdsmSchedule;
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                throw new ApplicationException("Request format is invalid.", ex);
            }

            // Reached only when every schedule converted without an exception.
            int responseValue = Station.Instance.SetLoadProfile(dsmSchedules);

            string response = BuildXmlResponse(soapAction, responseValue.ToString());

            return response;
        }

        public static string QueueSwInstall(string soapAction, XmlNode soapActionNode)
        {
            // soapNode = <url>...</url>
            XmlNode soapNode = soapActionNode.FirstChild;
            // The url element's text is treated as a package file name, not as a full address.
            if (soapNode.LocalName != "url")
            {
                // Format is invalid. Return soap exception.
                throw new ApplicationException("Request format is invalid.");
            }

            string softwarePackageFileName = soapNode.InnerText;
            QueueSwInstallRequest update = new QueueSwInstallRequest();

            string wsAddress = ChStatSettings.Current.MonitoringWSAddress;
            // http://192.168.3.42/ws/MonitoringService.asmx
            int lastIndex = wsAddress.LastIndexOf('/');
            // Drops the last path segment of the monitoring address, so
            // ".../ws/MonitoringService.asmx" becomes ".../ws" and the URL becomes ".../ws/ZIP/"
            // plus the file name. An address with no '/' makes LastIndexOf return -1, and
            // Substring throws ArgumentOutOfRangeException.
            wsAddress = wsAddress.Substring(0, lastIndex);
            // http://192.168.3.42/ws
            update.Url = wsAddress + "/ZIP/" + softwarePackageFileName;

            // This handler has no try block, so any exception above or in the station call
            // propagates to the caller unwrapped.
            int responseValue = Station.Instance.QueueSwInstall(update);

            string response = BuildXmlResponse(soapAction, responseValue.ToString());

            return response;
        }

        /// <summary>
        /// Restart VNC server
        /// </summary>
        /// <returns>Returns the response with 0 if the process started, otherwise 1</returns>
        public static string RestartVnc(string soapAction, XmlNode soapActionNode)
        {
            // Ignores soapActionNode; only the action name is used, to build the response.
            int responseValue = 0;
            // Any running instance is stopped first, so the start below launches a fresh one.
            Utils.KillProcess("winvnc.exe", _log);

            string vncFullPath = "winCeVncServer/winvnc.exe";

            Process process;
            process = Utils.CreateProcess(_log, vncFullPath, "");

            // A true result from Start maps to response 0 and false maps to 1.
            bool startResult = process.Start();
            if (startResult)
            {
                responseValue = 0;
                Utils.Info(_log, "Started process " + vncFullPath);
            }
            else
            {
                responseValue = 1;
                Utils.Info(_log, "Couldn't start process " + vncFullPath);
            }

            string response = BuildXmlResponse(soapAction, responseValue.ToString());

            return response;
        }

        /// <summary>
        /// Data is inserted as-is without XML escaping; every caller here passes an integer string.
        /// </summary>
        private static string BuildXmlResponse(string soapAction, string data)
        {
            string soapResponseMessageStart = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>";
            string soapResultFormat = "<{0}Response xmlns=\"{1}\"><{0}Result>{2}</{0}Result></{0}Response>";
            string soapResponseMessageEnd = "</soap:Body></soap:Envelope>";

            // With soapAction "RestartVnc" and data "1", the body holds a RestartVncResponse
            // element in wsNamespace containing a RestartVncResult of "1".
            string responseMessage = soapResponseMessageStart + string.Format(soapResultFormat, soapAction, wsNamespace, data) + soapResponseMessageEnd;
            return responseMessage;
        }

        /// <summary>
        /// Creates an object by deserializing xml
        /// </summary>
        /// <param name="requestNode">request node with all the attributes</param>
        /// <param name="resultType">The type of the object to be created</param>
        /// <returns>the created object</returns>
        private static object XmlRequestToObject(XmlNode requestNode, Type resultType)
        {
            // Stays null only if deserialization itself returns null; a parse failure throws
            // instead.
            object responseObject = null;

            // build a receive node so that Deserialize could work because request node itself is not root
            XmlNode receiveNode;
            // An array type's Name ends in "[]", so "DsmSchedule[]" becomes "ArrayOfDsmSchedule",
            // the root name XmlSerializer expects for arrays. The node is created with no
            // namespace to match the serializer's default.
            if (resultType.IsArray)
                receiveNode = requestNode.OwnerDocument.CreateNode(XmlNodeType.Element, "ArrayOf" + resultType.Name.Substring(0, resultType.Name.Length - 2) /* Eliminate [] */, "");
            else
                receiveNode = requestNode.OwnerDocument.CreateNode(XmlNodeType.Element, resultType.Name, "");

            // AppendChild moves each node out of the request element, so index 0 is always the
            // next child. The loop ends when the request element is empty, which leaves the
            // incoming document without these children.
            while (requestNode.HasChildNodes)
            {
                receiveNode.AppendChild(requestNode.ChildNodes[0]);
            }
            
            // Removing attributes and namespaces lets elements from the SOAP message match the
            // serializer's unqualified member names.
            var element = RemoveAllAttributes(receiveNode.GetXElement());

            UTF8Encoding utf8 = new UTF8Encoding();
            // The cleaned element is serialized to text and re-read, so the serializer parses it
            // as a standalone document.
            byte[] data = utf8.GetBytes(element.ToString());

            using (MemoryStream memStream = new MemoryStream())
            {
                memStream.Write(data, 0, data.Length);
                memStream.Flush();
                // The stream is rewound after writing; without this, Deserialize would start
                // reading at the end of the data.
                memStream.Seek(0, System.IO.SeekOrigin.Begin);
                // A new serializer is built for each call, for whichever type the handler
                // requests.
                XmlSerializer xmlSerializer = new XmlSerializer(resultType);
                responseObject = xmlSerializer.Deserialize(memStream);
            }

            return responseObject;
        } 

        /// <summary>
        /// Rebuilds an element tree with local names only, dropping attributes and namespaces. For
        /// example, an element a with xmlns "x", attribute b="1" and child c holding 5 becomes a
        /// with child c holding 5.
        /// </summary>
        private static System.Xml.Linq.XElement RemoveAllAttributes(System.Xml.Linq.XElement xmlDocument)
        {
            // A leaf element keeps only its local name and text value.
            if (!xmlDocument.HasElements)
            {
                System.Xml.Linq.XElement xElement = new System.Xml.Linq.XElement(xmlDocument.Name.LocalName);
                xElement.Value = xmlDocument.Value;
                return xElement;
            }
            var elements = xmlDocument.Elements();
            var xElemList = new List<System.Xml.Linq.XElement>();
            // Children are cleaned recursively. Text mixed between child elements is not carried
            // over, since only child elements are added to the rebuilt parent.
            foreach (var item in elements)
            {
                var element = RemoveAllAttributes(item);
                xElemList.Add(element);
            }

            string name = xmlDocument.Name.LocalName;

            return new System.Xml.Linq.XElement(name, xElemList);
        } 
    }
}
