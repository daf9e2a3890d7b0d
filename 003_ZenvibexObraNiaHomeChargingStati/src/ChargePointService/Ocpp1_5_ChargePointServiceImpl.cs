/*
 * Answers OCPP 1.5 central-system requests sent to a home charge point as SOAP 1.2 XML strings.
 * GetWebServiceResponse parses and validates the envelope, checks the chargeBoxIdentity header
 * against ConfigSettings, then dispatches the first Body element by local name to one of five
 * handlers. Each handler reads its fields, calls the matching host delegate from ConfigSettings
 * and wraps the returned status string in a response element, which is then placed in a new
 * envelope. Validation and handler failures become SOAP 1.2 fault strings built by
 * CreateOcppFault, using the OcppException fault type when one is thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml;
using Zenvibex.core.Model;
using Zenvibex.core.Model.ChargePointInterface;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System.Xml.Linq;
using Zenvibex.ObraNia.HomeChargingStation.Ocpp.ChargePointService.BE;

namespace Zenvibex.ObraNia.HomeChargingStation.Ocpp.ChargePointService
{
    public class Ocpp1_5_ChargePointServiceImpl 
    {
        /// <summary>
        /// Thrown by the request handlers to carry a specific fault type. GetWebServiceResponse
        /// catches it and passes FaultType and Message straight to CreateOcppFault, whereas any
        /// other exception from a handler becomes Receiver_InternalError.
        /// </summary>
        public class OcppException : ApplicationException
        {
            public OcppException(OcppFaultEnum faultType, string message)
                : base(message)
            {
                FaultType = faultType;
            }
            public OcppFaultEnum FaultType { get; private set; }
        }

        /// <summary>
        /// Host-supplied settings: the identity every request must carry and the callbacks that
        /// perform the operations. Each callback's string result is written unchanged into the
        /// response's status element.
        /// </summary>
        public class ConfigSettings
        {
            /// <summary>
            /// Compared with the request's chargeBoxIdentity header text using string inequality,
            /// so the match is exact and case-sensitive. A mismatch yields an IdentityMismatch
            /// fault before any handler runs.
            /// </summary>
            public string ChargeBoxIdentity { get; set; }
            public GetConfigurationMethod GetConfigurationMethod { get; set; }
            public ChangeConfigurationMethod ChangeConfigurationMethod { get; set; }
            public RemoteStartChargingMethod RemoteStartChargingMethod { get; set; }
            public RemoteStopChargingMethod RemoteStopChargingMethod { get; set; }
            public ConnectorUnlockMethod ConnectorUnlockMethod { get; set; }
        }
        /// <summary>
        /// Receives the requested key names, which is an empty list when the request names none. It
        /// must return the known entries and, through unknownKeys, the names it did not recognise.
        /// Both lists are enumerated afterwards, so neither should be null.
        /// </summary>
        public delegate List<KeyValue> GetConfigurationMethod(List<string> keys, out List<string> unknownKeys);
        public delegate string ChangeConfigurationMethod(string key, string value);
        public delegate string RemoteStartChargingMethod(string idToken);
        /// <summary>
        /// Receives the transactionId already parsed to int; malformed values are rejected before
        /// this is called.
        /// </summary>
        public delegate string RemoteStopChargingMethod(int transactionId);
        public delegate string ConnectorUnlockMethod(int connectorId);
        
        public Ocpp1_5_ChargePointServiceImpl(ConfigSettings config)
        {
            _config = config;
        }

        /// <summary>
        /// Stored by reference and read on every request, so changes to its properties take effect
        /// on the next call.
        /// </summary>
        private ConfigSettings _config;

        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        static XNamespace Soap11Ns = "http://schemas.xmlsoap.org/soap/envelope/";
        /// <summary>
        /// Only this SOAP 1.2 namespace is used to locate Header and Body and to build replies and
        /// faults.
        /// </summary>
        static XNamespace Soap12Ns = "http://www.w3.org/2003/05/soap-envelope";
        /// <summary>
        /// Namespace of the chargeBoxIdentity header and of every payload field read or written by
        /// the handlers.
        /// </summary>
        static XNamespace OcppNs = "urn://Ocpp/Cp/2012/06/";
        /// <summary>
        /// WS-Addressing namespace for the MessageID read from requests and for the Action and
        /// RelatesTo written into replies.
        /// </summary>
        static XNamespace WSAddressingNs = "http://www.w3.org/2005/08/addressing";
        
        // Main entrypoint. Handles SOAP communication.
        public string GetWebServiceResponse(string content)
       
        {
            // Processing runs in two guarded phases. The first parses and validates the envelope
            // and maps any failure to a Sender fault. The second dispatches the request, builds
            // the reply and maps handler failures to their own fault types. A fault string is
            // returned rather than thrown; only an exception that escapes both phases is logged
            // and rethrown.
            _log.Debug("GetWebServiceResponse is processing OCPP 1.5 request...");
            if (content == null) _log.Debug("content is null");
            else _log.Debug("content = " + content);
            // Breadcrumb that grows as processing advances (A, AB, ABC, ABCD) and is logged with
            // any exception, showing how far the request got.
            string path = "A";
            try
            {
                XElement xData;
                string messageTypeName;
                string messageID;
                try
                {
                    XDocument requestEnvelope;
                    // DTDs are prohibited and no resolver is set, so a request with a DOCTYPE
                    // fails to load and ends as "Request format is invalid.". A null content also
                    // ends there, because StringReader rejects null.
                    using (XmlReader reader = XmlReader.Create(new StringReader(content),
                        new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true }))
                    {
                        requestEnvelope = XDocument.Load(reader);
                    }
        
                    // Check the root element
                    string soapVersion = requestEnvelope.Root.Name.LocalName;
                    // Only the local name is tested here, so an Envelope in any namespace passes.
                    // A non-1.2 envelope then fails the Header lookup below instead.
                    if (soapVersion != "Envelope")
                    {
                        return CreateOcppFault(OcppFaultEnum.Sender_ProtocolError, "Missing Envelope element");
                    }

                    // Retrieve Header
                    XElement requestHeader = 
                        requestEnvelope.Root.Element(Soap12Ns + "Header");
                    // Header is required even though only chargeBoxIdentity and the optional
                    // MessageID are read from it.
                    if (requestHeader == null) return
                        CreateOcppFault(OcppFaultEnum.Sender_ProtocolError, "Missing Header element.");


                    // Retrieve Body
                    XElement requestBody =
                    requestEnvelope.Root.Element(Soap12Ns + "Body");
                    if (requestBody == null) return
                        CreateOcppFault(OcppFaultEnum.Sender_ProtocolError, "Missing Body element.");

                    //Determine request type
                    xData = requestBody.Elements().First();
                    // First() throws on an empty Body, and the generic catch turns that into
                    // "Request format is invalid."; any elements after the first are ignored.
                    // Dispatch depends only on the local name, e.g. getConfigurationRequest, so
                    // the payload namespace is not checked.
                    messageTypeName = xData.Name.LocalName;
    
                    //Check the identity
                    XElement xChargeBoxIdentity = requestHeader.Element(OcppNs + "chargeBoxIdentity");
                    if (xChargeBoxIdentity == null) 
                    {
                        return CreateOcppFault(OcppFaultEnum.Sender_ProtocolError, "Missing chargeBoxIdentity header.");
                    }
                    // Value includes any non-blank surrounding text, so an identity with extra
                    // spaces inside the element does not match.
                    string chargeBoxIdentity_val = xChargeBoxIdentity.Value;
                    if (chargeBoxIdentity_val != _config.ChargeBoxIdentity)
                    {
                        return CreateOcppFault(OcppFaultEnum.Sender_IdentityMismatch, "Wrong chargeBoxIdentity.");
                    }
                    XElement xMessageID = requestHeader.Element(WSAddressingNs + "MessageID");
                    // MessageID is optional; when it is absent, the reply carries an empty Header
                    // without Action or RelatesTo.
                    messageID = xMessageID == null ? null : xMessageID.Value;
                }
                catch (OcppException ex)
                {
                    // OcppException must be caught before ApplicationException, its base class, or
                    // its specific FaultType would be replaced by Sender_ProtocolError.
                    _log.DebugException("path = " + path, ex);
                    return CreateOcppFault(ex.FaultType, ex.Message);
                }
                catch (ApplicationException ex)
                {
                    _log.DebugException("path = " + path, ex);
                    // The message of any other ApplicationException is passed through as the fault
                    // detail under Sender_ProtocolError.
                    return CreateOcppFault(OcppFaultEnum.Sender_ProtocolError, ex.Message);
                }
                catch (Exception ex)
                {
                    _log.DebugException("path = " + path, ex);
                    // Parse errors, null content, an empty Body and other framework exceptions all
                    // land here with a fixed message, so the exception text is not included in the
                    // fault.
                    return CreateOcppFault(OcppFaultEnum.Sender_ProtocolError, "Request format is invalid.");
                }

                try
                {
                    // Reaching this point means the envelope, identity and message name were read
                    // successfully; path becomes AB.
                    path += "B";
                    _log.Debug("messageTypeName: " + messageTypeName);
                    // Determine response type
                    XElement xResponsePayload;
                    string responseMessageName ="";
                    // Names match case-sensitively, so a form such as GetConfigurationRequest
                    // falls to the default and gets a Receiver_NotSupported fault naming the type.
                    // Each responseMessageName starts with a slash and becomes the WS-Addressing
                    // Action text.
                    switch (messageTypeName)
                    {
                        case "getConfigurationRequest":
                            xResponsePayload = GetConfiguration(xData);
                            responseMessageName = "/GetConfigurationResponse";
                            break;
                        case "changeConfigurationRequest":
                            xResponsePayload = ChangeConfiguration(xData);
                            responseMessageName = "/ChangeConfigurationResponse";
                            break;
                        case "remoteStartTransactionRequest":
                            xResponsePayload = RemoteStartTransaction(xData);
                            responseMessageName = "/RemoteStartTransactionResponse";
                            break;
                        case "remoteStopTransactionRequest":
                            xResponsePayload = RemoteStopTransaction(xData);
                            responseMessageName = "/RemoteStopTransactionResponse";
                            break;
                        case "unlockConnectorRequest":
                            xResponsePayload = UnlockConnector(xData);
                            responseMessageName = "/UnlockConnectorResponse";
                            break;
                        default:
                            return CreateOcppFault(OcppFaultEnum.Receiver_NotSupported, "Type of request was: " + messageTypeName);
                    }


                    // Generate Response Header
                    XElement responseHeader = new XElement(Soap12Ns + "Header");
                    // Action carries mustUnderstand=1 and the response name, and RelatesTo echoes
                    // the request's MessageID. For example, MessageID abc on a
                    // getConfigurationRequest gives Action /GetConfigurationResponse and RelatesTo
                    // abc.
                    if (messageID != null)
                    {
                        responseHeader.Add(
                            new XElement(WSAddressingNs + "Action",
                                new XAttribute(Soap12Ns + "mustUnderstand", 1),
                                responseMessageName));
                        responseHeader.Add(
                            new XElement(WSAddressingNs + "RelatesTo", messageID));
                    }

                    // The reply declares the prefixes s and a for SOAP 1.2 and WS-Addressing and
                    // puts the xsi and xsd declarations on Body. The payload keeps the OCPP
                    // namespace set by its handler.
                    path += "C";
                    //Generate Response Message
                    XDocument responseEnvelope = new XDocument(
                        new XElement(Soap12Ns + "Envelope",
                            new XAttribute(XNamespace.Xmlns + "s", Soap12Ns),
                            new XAttribute(XNamespace.Xmlns + "a", WSAddressingNs),
                            responseHeader,
                            new XElement(Soap12Ns + "Body",
                                new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                                new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"),
                                xResponsePayload)
                        )
                    );
                    path += "D";
                    // XDocument.ToString emits no XML declaration and returns indented output.
                    string response = responseEnvelope.ToString();

                    return response;
                }
                catch (OcppException ex)
                {
                    // Handler validation faults, such as a missing field or a non-numeric id, are
                    // logged at error level and returned with their own type and message.
                    _log.ErrorException("path = " + path, ex);
                    return CreateOcppFault(ex.FaultType, ex.Message);
                }
                catch (Exception ex)
                {
                    _log.ErrorException("path = " + path, ex);

                    // Any other failure, such as a callback throwing or an unset callback, becomes
                    // Receiver_InternalError with no extra detail. The Reason text is then only
                    // the default sentence plus a trailing space.
                    return CreateOcppFault(OcppFaultEnum.Receiver_InternalError, "");
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("path = " + path, ex);
                // Reached only when logging or fault building inside an inner catch throws, since
                // both inner phases end with a catch for Exception.
                throw ex;
            }
        }

        // Methods for handling different request types
        XElement RemoteStopTransaction(XElement xBody)
        {
            // Expects a transactionId element in the OCPP namespace. A missing or unparsable value
            // raises an OcppException with Sender_ProtocolError, which the dispatcher returns as a
            // fault.
            _log.Info("OCPP 1.5 RemoteStopTransaction");

            // Retrieve transactionId
            var xTransactionId = xBody.Element(OcppNs + "transactionId");
            if (xTransactionId == null) throw new OcppException(OcppFaultEnum.Sender_ProtocolError, "Missing transactionId");
            int transactionId;
            try
            {
                // int.Parse uses the current culture and rejects non-integers and values outside
                // Int32. For example, 42 parses, while 4a or 3000000000 reaches the catch and
                // produces "Wrong number formatting: 4a" or "Wrong number formatting: 3000000000".
                transactionId = int.Parse(xTransactionId.Value);
            }
            catch
            {
                _log.Debug("OCPP 1.5 RemoteStopTransaction: could not convert {0} to int", xTransactionId.Value);
                throw new OcppException(OcppFaultEnum.Sender_ProtocolError, "Wrong number formatting: " + xTransactionId.Value);
            }
            // The callback's return value is used verbatim as the status element text.
            string status = _config.RemoteStopChargingMethod(transactionId);
            //Create XML response containing status
            XElement xResponse = new XElement(OcppNs + "remoteStopTransactionResponse",
                new XElement(OcppNs + "status", status));
            return xResponse;
        }

        XElement UnlockConnector(XElement xBody)
        {
            // Same parse-and-fault steps as RemoteStopTransaction, applied to connectorId.
            _log.Info("OCPP 1.5 UnlockConnector");

            // Retrieve connectorId
            var xConnectorIdTagId = xBody.Element(OcppNs + "connectorId");
            if (xConnectorIdTagId == null) throw new OcppException(OcppFaultEnum.Sender_ProtocolError, "Missing connectorId");
            int connectorId;
            try
            {
                connectorId = int.Parse(xConnectorIdTagId.Value);
            }
            catch
            {
                _log.Debug("OCPP 1.5 UnlockConnector: could not convert {0} to int", xConnectorIdTagId.Value);
                throw new OcppException(OcppFaultEnum.Sender_ProtocolError, "Wrong number formatting: " + xConnectorIdTagId.Value);
            }
            // An unset callback throws a plain Exception, which the dispatcher maps to
            // Receiver_InternalError rather than a Sender fault.
            if(_config.ConnectorUnlockMethod == null) throw new Exception("ConnectorUnlockMethod == null");
            string status = _config.ConnectorUnlockMethod(connectorId);
            //Create XML response containing status
            XElement xResponse = new XElement(OcppNs + "unlockConnectorResponse",
                new XElement(OcppNs + "status", status));
            return xResponse;
        }

        XElement RemoteStartTransaction(XElement xBody)
        {
            // Only idTag is required, and it is passed unchanged, so an empty idTag element
            // reaches the callback as an empty string.
            _log.Info("OCPP 1.5 RemoteStartTransaction");

            // Retrieve idTag
            var xIdTagId = xBody.Element(OcppNs + "idTag");
            var xConnectorId = xBody.Element(OcppNs + "connectorId");
            if (xIdTagId == null) throw new OcppException(OcppFaultEnum.Sender_ProtocolError, "Missing idTag");
            string idToken = xIdTagId.Value;
            string status = _config.RemoteStartChargingMethod(idToken);
            //Create XML response containing status
            XElement xResponse = new XElement(OcppNs + "remoteStartTransactionResponse",
                new XElement(OcppNs + "status", status));
            return xResponse;
        }

        XElement ChangeConfiguration(XElement xBody)
        {
            // Both key and value must be present and are checked in that order, so a request
            // missing both reports "Missing key.". An empty value element is accepted and passed
            // on as an empty string.
            _log.Info("OCPP 1.5 ChangeConfiguration");
            
            var xKey = xBody.Element( OcppNs + "key" );
            var xVal = xBody.Element( OcppNs + "value" );

            if (xKey == null) throw new OcppException (OcppFaultEnum.Sender_ProtocolError, "Missing key.");
            if (xVal == null) throw new OcppException (OcppFaultEnum.Sender_ProtocolError, "Missing value.");

            string key = xKey.Value;
            string val = xVal.Value;
            if(_config.ChangeConfigurationMethod == null) throw new Exception("ChangeConfigurationMethod == null");
            // The callback decides the outcome, and its status string is returned unchanged.
            string status = _config.ChangeConfigurationMethod.Invoke(key, val);

            XElement xResponse = new XElement(OcppNs + "changeConfigurationResponse",
                new XElement(OcppNs + "status", status));
            return xResponse;
        }

        public XElement GetConfiguration(XElement xData)
        {
            // Builds a getConfigurationResponse that lists every entry the callback returns as a
            // configurationKey element. These are followed by one unknownKey element for each name
            // the callback reports as unrecognised. The method is public, so it can also be called
            // directly with a request element.
            _log.Info("OCPP 1.5 GetConfiguration");

            XElement xResponse = new XElement(OcppNs + "getConfigurationResponse");
            List<string> unknownKeys = new List<string>();
            List<KeyValue> configurationKeyList = new List<KeyValue>();

            var xKeyList = new List<string>();
            // Elements returns an empty sequence when no key is given, so the callback then
            // receives an empty list and decides what that means.
            IEnumerable<XElement> xKeys = xData.Elements(OcppNs + "key");

            if (xKeys != null)
            {
                foreach (XElement xKey in xKeys)
                {
                    string xk = xKey.Value;
                    if (xk != null) xKeyList.Add(xk);
                }
                // Checked before the call so that an unset callback surfaces through the
                // dispatcher as Receiver_InternalError.
                if(_config.GetConfigurationMethod == null) throw new Exception("GetConfigurationMethod == null");
                configurationKeyList = _config.GetConfigurationMethod(xKeyList, out unknownKeys); 

                foreach (var configurationKey in configurationKeyList)
                {
                    XElement xkey = new XElement(OcppNs + "configurationKey");
                    // readonly is written as lowercase true or false, the XML Schema boolean form,
                    // rather than the True or False that bool.ToString gives.
                    xkey.Add(
                        new XElement(OcppNs + "key", configurationKey.key),
                        new XElement(OcppNs + "readonly", configurationKey.@readonly ? "true" : "false"),
                        new XElement(OcppNs + "value", configurationKey.value));
                    xResponse.Add(xkey);
                }
                // Unknown keys are placed after all configurationKey elements. For example, one
                // known key and one unknown key give one configurationKey element followed by one
                // unknownKey element.
                if (unknownKeys.Count > 0)
                {
                    //Adding unknownKeys
                    xResponse.Add(unknownKeys.Select(uk => new XElement(OcppNs + "unknownKey", uk)));
                }
            }
            return xResponse; 
        }

        /// <summary>
        /// Maps each OcppFaultEnum to a SOAP 1.2 Code value, a Subcode and a default reason,
        /// appends the caller's message and returns the serialized fault envelope, which has no
        /// Header.
        /// </summary>
        public static string CreateOcppFault(OcppFaultEnum faultType, string message)
        {
            string type = ""; string subType = ""; string defaultMessage = "";
            switch (faultType)
            {
                case OcppFaultEnum.Sender_SecurityError:
                    type = "Sender"; subType = "SecurityError"; defaultMessage = "Sender failed authentication or is not authorized to use the requested operation.";
                    break;
                case OcppFaultEnum.Sender_IdentityMismatch:
                    type = "Sender"; subType = "IdentityMismatch"; defaultMessage = "Sender sent the wrong identity value.";
                    break;
                case OcppFaultEnum.Sender_ProtocolError:
                    type = "Sender"; subType = "ProtocolError"; defaultMessage = "Sender's message does not comply with protocol specification.";
                    break;
                case OcppFaultEnum.Receiver_InternalError:
                    type = "Receiver"; subType = "InternalError"; defaultMessage = "An internal error occurred and the receiver is not able to complete the operation.";
                    break;
                case OcppFaultEnum.Receiver_NotSupported:
                    type = "Receiver"; subType = "NotSupported"; defaultMessage = "The receiver does not support the requested operation.";
                    break;
                // PropertyConstraintViolation is reported as a Sender fault.
                case OcppFaultEnum.PropertyConstraintViolation:
                    type = "Sender"; subType = "PropertyConstraintViolation"; defaultMessage = "Payload is syntactically correct but at least one field contains an invalid value.";
                    break;
                default:
                    // An unmapped value leaves type, subcode and default text empty. This produces
                    // Code soap: with an empty Subcode and a Reason of a space followed by the
                    // message.
                    _log.Error("Unknown faultType: " + faultType.ToString());
                    break;
            }
            // For example, Sender_IdentityMismatch with "Wrong chargeBoxIdentity." gives "Sender
            // sent the wrong identity value. Wrong chargeBoxIdentity.". An empty message leaves a
            // trailing space.
            defaultMessage += " " + message;
            // The Code Value is written as the QName soap:Sender or soap:Receiver, which resolves
            // through the soap prefix declared on Envelope. The Subcode Value has no prefix.
            XDocument soapFault = new XDocument(
                                    new XElement(Soap12Ns + "Envelope",
                                        new XAttribute(XNamespace.Xmlns + "soap", Soap12Ns),
                                        new XElement(Soap12Ns + "Body",
                                            new XElement(Soap12Ns + "Fault",
                                                new XElement(Soap12Ns + "Code",
                                                    new XElement(Soap12Ns + "Value", "soap:" + type),
                                                    new XElement(Soap12Ns + "Subcode",
                                                        new XElement(Soap12Ns + "Value", subType)
                                                    )
                                                ),
                                                new XElement(Soap12Ns + "Reason",
                                                    new XElement(Soap12Ns + "Text",
                                                        new XAttribute(XNamespace.Xml + "lang", "en-US"), defaultMessage)
                                                )
                                            )
                                        )
                                    )
                                );

            string response = soapFault.ToString();
            _log.Debug("OccpFault: " + response);
            return response;
        }

        /// <summary>
        /// Builds a SOAP 1.2 fault whose Header holds a fixed fault Action in a WS-Addressing
        /// namespace different from the one in WSAddressingNs. codeValue and subCode are written
        /// verbatim, so the caller must supply any prefix such as soap:. The Reason text has no
        /// xml:lang, and nothing is logged.
        /// </summary>
        public static string CreateWSASoapFault(string codeValue, string subCode, string reason)
        {
            XNamespace wsaNamespace = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
            XDocument soapFault = new XDocument(
                                    new XElement(Soap12Ns + "Envelope",
                                        new XAttribute(XNamespace.Xmlns + "soap", Soap12Ns),
                                        new XAttribute(XNamespace.Xmlns + "wsa", wsaNamespace),
                                        new XElement(Soap12Ns + "Header",
                                            new XElement(wsaNamespace + "Action", "http://schemas.xmlsoap.org/ws/2004/08/addressing/fault")
                                        ),
                                        new XElement(Soap12Ns + "Body",
                                            new XElement(Soap12Ns + "Fault",
                                                new XElement(Soap12Ns + "Code",
                                                    new XElement(Soap12Ns + "Value", codeValue),
                                                    new XElement(Soap12Ns + "Subcode",
                                                        new XElement(Soap12Ns + "Value", subCode)
                                                    )
                                                ),
                                                new XElement(Soap12Ns + "Reason",
                                                    new XElement(Soap12Ns + "Text", reason)
                                                )
                                            )
                                        )
                                    )
                                );

            string response = soapFault.ToString();
            return response;
        }
    }
}
