/*
 * Handles one accepted TCP connection, either as a SOAP web-service endpoint or as the local web
 * server for the station's pages and .parseme actions. The constructor wraps the socket in a
 * NetworkStream and, for a web-service listener under OCPP 1.5, builds an OCPP service wired to
 * OcppDataProvider callbacks. Start queues StartReceive on the thread pool; it waits for data,
 * hands off to ProcessWebServiceRequest or ProcessWebServerRequest, and writes the result. Its
 * finally block always disconnects and closes the socket and stream. NetworkActivityStopwatch is
 * restarted around reads and writes, and GetResponseHeader builds every response header.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Socket = System.Net.Sockets.Socket;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Ocpp.ChargePointService;
using Zenvibex.ObraNia.HomeChargingStation.Operations.Web;
using Zenvibex.ObraNia.HomeChargingStation.Operations.Web.DTO;
using Zenvibex.ObraNia.HomeChargingStation.Operations;
using Newtonsoft.Json;
using System.Diagnostics;
using ChargingStatusEnum = Zenvibex.ObraNia.HomeChargingStation.Common.BE.ChargingStatusEnum;
using ConfigUpdateRequest = Zenvibex.ObraNia.HomeChargingStation.Common.BE.ConfigUpdateRequest;
using EventType = Zenvibex.ObraNia.HomeChargingStation.Common.BE.EventType;
using CentralSystemCommProtocolEnum = Zenvibex.ObraNia.HomeChargingStation.Common.BE.CentralSystemCommProtocolEnum;
using ReportTypeEnum = Zenvibex.ObraNia.HomeChargingStation.Common.Dal.ChargingDal.ReportTypeEnum;
using Zenvibex.ObraNia.HomeChargingStation.WS.DTO;

#endregion

namespace Zenvibex.ObraNia.HomeChargingStation.WS
{
    #region HttpServer class

    /// <summary>
    /// Class describing connection to WebService or Local Web Server
    /// </summary>
    class HttpServer
    {
        #region Constants

        /// <summary>
        /// Requests whose extension is this value are dispatched as actions in
        /// ProcessWebServerRequest instead of being served by GetFile. The extension is lowercased
        /// before comparison, so "PARSEME" also counts.
        /// </summary>
        private const string SpecialFileExtension = "parseme";

        #endregion

        #region Fileds, Ctor

        /// <summary>
        /// Declared as private delegate to avoid problem when using object in case of absence of handlers.
        /// </summary>
        private EventHandler<DisconnectEventArgs> _disconnected;

        /// <summary>
        /// Client's socket.
        /// </summary>
        private Socket _socket;

        /// <summary>
        /// Set only through ClientName and used only in log text, so it may still be null when
        /// logged.
        /// </summary>
        private string _clientName;
        private string _myIp;
        /// <summary>
        /// Used only in log messages to tell listeners apart.
        /// </summary>
        private int _myPort;
        /// <summary>
        /// Created in the constructor over _socket and shared by both request paths for every read
        /// and write; StartReceive's finally closes it.
        /// </summary>
        private NetworkStream _networkStream;

        /// <summary>
        /// Started on entry to StartReceive and reset and restarted after each header line read,
        /// around each write and after each block in SaveStreamToFile. Its elapsed time is
        /// therefore roughly the time since the last network activity on this connection, and it is
        /// logged when a request fails.
        /// </summary>
        public Stopwatch NetworkActivityStopwatch { get; set; }

        /// <summary>
        /// False from construction and set true in StartReceive's finally block once Disconnect has
        /// returned, whether the request succeeded, timed out or failed.
        /// </summary>
        public bool IsProcessingFinished { get; set; }

        /// <summary>
        /// One static logger shared by every instance, including the static helpers
        /// GetResponseHeader and ParseWebServiceContent.
        /// </summary>
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Explicit accessors over the private delegate; MethodImplOptions.Synchronized makes add
        /// and remove lock on this instance, so subscribers on different threads cannot lose each
        /// other's handlers.
        /// </summary>
        public event EventHandler<DisconnectEventArgs> Disconnected
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { _disconnected += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { _disconnected -= value; }
        }

        /// <summary>
        /// Description of class that derived from System.EventArgs.
        /// Used to exchange server's data.
        /// </summary>
        public class DisconnectEventArgs : EventArgs
        {
            private HttpServer _disconnectedServer;

            /// <summary>
            /// Property. Stores server instance who's socket had been disconnected.
            /// </summary>
            public HttpServer DisconnectedServer
            {
                get { return _disconnectedServer; }
                set { _disconnectedServer = value; }
            }
        }

        /// <summary>
        /// Raised only from Disconnect, and only when a connected socket was closed without an
        /// exception and the caller did not suppress the event. The event args carry this instance
        /// as the sender's server.
        /// </summary>
        private void OnDisconnected()
        {
            if (_disconnected != null)
            {
                _disconnected(this, new DisconnectEventArgs { DisconnectedServer = this });
            }
        }

        /// <summary>
        /// Gets client's IP address
        /// </summary>
        public IPAddress ClientIP
        {
            get
            {
                // Returns IPAddress.None when there is no socket or it is no longer connected, so
                // callers always get a non-null address.
                if (_socket != null && _socket.Connected)
                    return ((IPEndPoint)_socket.RemoteEndPoint).Address;
                else
                    return IPAddress.None;
            }
        }

        /// <summary>
        /// Gets port used by client
        /// </summary>
        public int ClientPort
        {
            get
            {
                // Unlike ClientIP this checks only for a null socket, not for Connected; -1 means
                // no socket was given.
                if (_socket != null)
                    return ((IPEndPoint)_socket.RemoteEndPoint).Port;
                else
                    return -1;
            }
        }

        /// <summary>
        /// Gets client's socket connectivity status
        /// </summary>
        public bool Connected
        {
            get
            {
                if (_socket != null)
                    return _socket.Connected;
                else
                    return false;
            }
        }

        /// <summary>
        /// Name of the Client connected
        /// </summary>
        public string ClientName
        {
            get { return _clientName; }
            set { _clientName = value; }
        }

        /// <summary>
        /// Chooses which of the two request paths StartReceive takes for this connection.
        /// </summary>
        private bool _isWebServiceListener = false;
        /// <summary>
        /// Used to validate the sessionId query parameter and passed to CheckPassword so a login
        /// can create a session.
        /// </summary>
        private WebSessionManager _sessionManager = null;
        /// <summary>
        /// Passed through to the Wi-Fi actions (connect, disconnect) without being used here.
        /// </summary>
        private WifiWatchdog _wifiWatchdog = null;
        /// <summary>
        /// Built only when this is a web-service listener and the protocol was OCPP 1.5 at
        /// construction; otherwise it stays null.
        /// </summary>
        Ocpp1_5_ChargePointServiceImpl _ocppImpl = null;

        #endregion

        #region Methods

        /// <summary>
        /// Redefined. The class constructor server to initialize instance with client's socket and event with then called function to kick off client.
        /// </summary>
        /// <param name="clientSocket">Client socket.</param>
        internal HttpServer(Socket clientSocket, bool isWebServiceListener, string myIp, int myPort, WebSessionManager sessionMgr, WifiWatchdog wifiWatchdog)
        {
            IsProcessingFinished = false;
            NetworkActivityStopwatch = new Stopwatch();
            _isWebServiceListener = isWebServiceListener;
            _myIp = myIp;
            _myPort = myPort;
            _socket = clientSocket;
            // One stream for the whole connection, so header reads, body reads and response writes
            // all go through the same buffered object.
            _networkStream = new NetworkStream(_socket);
            _sessionManager = sessionMgr;
            _wifiWatchdog = wifiWatchdog;

            // The OCPP service is configured with delegates, so SOAP requests it decodes call back
            // into OcppDataProvider for configuration, remote start and stop, and connector
            // unlock.
            if (isWebServiceListener && ChStatSettings.Current.MonitoringCommunicationProtocol == CentralSystemCommProtocolEnum.Ocpp_1_5)
            {
                Ocpp1_5_ChargePointServiceImpl.ConfigSettings cfg = new Ocpp1_5_ChargePointServiceImpl.ConfigSettings();
                cfg.GetConfigurationMethod = OcppDataProvider.GetConfiguration;
                cfg.ChangeConfigurationMethod = OcppDataProvider.ChangeConfiguration;
                cfg.ChargeBoxIdentity = ChStatSettings.Current.StationCode;
                cfg.RemoteStartChargingMethod = OcppDataProvider.RemoteStartCharging;
                cfg.RemoteStopChargingMethod = OcppDataProvider.RemoteStopCharging;
                cfg.ConnectorUnlockMethod = OcppDataProvider.UnlockConnector;
                _ocppImpl = new Ocpp1_5_ChargePointServiceImpl(cfg);
            }

            // ClientIP and ClientPort are read from the freshly accepted socket, so this logs the
            // remote endpoint.
            _log.Debug("Client {0}:{1} connected.", ClientIP.ToString(), ClientPort.ToString());
        }

        /// <summary>
        /// Starts connection's watchdog thread that is best way to perform the asynchronous message receiving from client
        /// </summary>
        public void Start()
        {
            // Processing runs on a thread-pool thread, so Start returns at once; the state object
            // is required by WaitCallback and StartReceive ignores it.
            WaitCallback callback = new WaitCallback(StartReceive);
            object obj = new object();
            // Improved performance by using thread pooling
            ThreadPool.QueueUserWorkItem(callback, obj);
        }

        #endregion

        #region Response headers

        /// <summary>
        /// Each member maps to one status line in GetResponseHeader; BadRequest_404 is written as
        /// "404 Bad Request".
        /// </summary>
        public enum HtmlErrorCodes
        {
            OK_200,
            NotModified_304,
            Unauthorized_401,
            BadRequest_404,
            RequestTimeout_408,
            InternalServerError_500
        };

        /// <summary>
        /// Builds the status line, fixed headers and a blank line, and returns them as one string.
        /// The fourth header is chosen by case: a 304 gets "Cache-Control: public", a null
        /// lastModified gets the no-store line, otherwise a Last-Modified line in UTC.
        /// Content-Length is written only for contentLength &gt;= 0 without chunking. Example:
        /// (OK_200, 12, "text/plain", null, null, false) gives "HTTP/1.1 200 OK", the fixed
        /// headers, the Date and no-store lines, "Content-Length: 12" and an empty line.
        /// </summary>
        public static string GetResponseHeader(HtmlErrorCodes errorCode, int contentLength, string mimeType, DateTime? lastModified, string attachmentName, bool isChunkedTransfer)
        {
            StringBuilder sb = new StringBuilder();
            string errorCodeStr = "";

            switch (errorCode)
            {
                case HtmlErrorCodes.OK_200:
                    errorCodeStr = "200 OK";
                    break;
                case HtmlErrorCodes.NotModified_304:
                    errorCodeStr = "304 Not Modified";
                    break;
                case HtmlErrorCodes.Unauthorized_401:
                    errorCodeStr = "401 Unauthorized";
                    break;
                case HtmlErrorCodes.BadRequest_404:
                    errorCodeStr = "404 Bad Request";
                    break;
                case HtmlErrorCodes.RequestTimeout_408:
                    errorCodeStr = "408 Request Timeout";
                    break;
                case HtmlErrorCodes.InternalServerError_500:
                    errorCodeStr = "500 Internal Server Error";
                    break;
                // Values outside the enum also produce a 500 status line.
                default:
                    errorCodeStr = "500 Internal Server Error";
                    break;
            }

            DateTime now = TimeZoneRules.NowUTC();

            // The invariant culture keeps day and month names in English whatever the station's
            // culture is; the literal " UTC" suffix follows the time.
            string nowString = now.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture.DateTimeFormat) + " UTC";
            String lastModifiedString = "";
            if (errorCode == HtmlErrorCodes.NotModified_304)
                lastModifiedString = "Cache-Control: public";
            else
            {
                if (lastModified == null)
                    lastModifiedString = "Cache-Control: no-store, no-cache, must-revalidate, post-check=0, pre-check=0";
                else
                {
                    // lastModified is converted with TimeZoneRules.ToUTC first, so callers pass
                    // local times such as DateTime.Now.
                    String lmString = TimeZoneRules.ToUTC(lastModified.Value).ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture.DateTimeFormat) + " UTC";
                    lastModifiedString = "Last-Modified: " + lmString;
                }
            }

            // These lines end in explicit CRLF, while the lines appended below use AppendLine and
            // therefore Environment.NewLine.
            sb.AppendFormat("HTTP/1.1 {0}\r\n" +
            "Cache-Control: private, max-age=0\r\n" +
            "Connection: close\r\n" +
            "Content-Type: {1}; charset=utf-8\r\n" +
            "Server: Zenvibex-ChargingStation/1.0\r\n" +
            "Date: {2}\r\n{3}\r\n",
            errorCodeStr, mimeType, nowString, lastModifiedString);

            // The file name is appended as given, with no quoting.
            if (!string.IsNullOrEmpty(attachmentName))
                sb.Append("Content-Disposition: attachment; filename=").Append(attachmentName).AppendLine();

            // Chunked responses never carry Content-Length, and a negative length (as the logs
            // download passes) omits it too.
            if (contentLength >= 0 && isChunkedTransfer == false)
                sb.Append("Content-Length: ").Append(contentLength).AppendLine();

            if (isChunkedTransfer == true)
                sb.AppendLine("Transfer-Encoding: chunked");

            // The blank line ends the header block; the body is written right after it.
            sb.AppendLine();

            string ret = sb.ToString();

            // Every response header is logged at debug level.
            _log.Debug(ret);

            return ret;
        }

        /// <summary>
        /// Convenience overload with no attachment name and no chunked transfer.
        /// </summary>
        public static string GetResponseHeader(HtmlErrorCodes errorCode, int contentLength, string mimeType, DateTime? lastModified)
        {
            return GetResponseHeader(errorCode, contentLength, mimeType, lastModified, null, false);
        }

        /// <summary>
        /// Header only, with a zero length, so no body follows.
        /// </summary>
        public static string Unauthorized()
        {
            return GetResponseHeader(HtmlErrorCodes.Unauthorized_401, 0, "text/plain", null);
        }

        public static string BadRequest()
        {
            return GetResponseHeader(HtmlErrorCodes.BadRequest_404, 0, "text/plain", null);
        }

        /// <summary>
        /// Content-Length is the message's character count; StartReceive encodes the whole string
        /// as UTF-8, so for ASCII text the count equals the byte count.
        /// </summary>
        private string InternalServerError(string message)
        {
            return GetResponseHeader(HtmlErrorCodes.InternalServerError_500, message.Length, "text/plain", null) + message;
        }

        /// <summary>
        /// Reads the request header lines up to the first empty line, then reads the body via
        /// ReadContent. The body goes to ParseWebServiceContent for the proprietary protocol, or to
        /// the OCPP service for OCPP 1.5. Returns header plus body as one string for StartReceive
        /// to encode. ApplicationException messages reach the client in a 500 body; any other
        /// exception gets a generic 500 text.
        /// </summary>
        private string ProcessWebServiceRequest()
        {
            //receive the whole request header into a buffer
            Dictionary<String, String> requestHeader = new Dictionary<string, string>();
            HttpStream httpStream = new HttpStream(_networkStream);
            Encoding headerEncoding = System.Text.Encoding.ASCII;
            List<String> requestHeaderList = new List<string>();
            string responseBody = "";
            string lineString = "";

            do
            {
                // Each line read restarts the activity stopwatch, so a slow client sending many
                // header lines keeps it low.
                lineString = httpStream.ReadLine(headerEncoding);
                NetworkActivityStopwatch.Reset();
                NetworkActivityStopwatch.Start();
                if (lineString != "")
                {
                    string requestPropName = "";
                    string requestPropVal = "";
                    // The split is at the first colon, so "Content-Length: 42" becomes key
                    // "Content-Length" and value " 42", with the leading space kept. A line with
                    // no colon is stored under the empty key with its first character dropped.
                    // Dictionary.Add throws on a repeated key, which ends in StartReceive's 500
                    // response.
                    int separatorIndex = lineString.IndexOf(':');
                    if (separatorIndex >= 0)
                    {
                        requestPropName = lineString.Substring(0, separatorIndex);
                    }
                    else separatorIndex = 0;
                    requestPropVal = lineString.Substring(separatorIndex + 1);
                    requestHeader.Add(requestPropName, requestPropVal);
                }
                // The final empty line is added as well, so the list ends with "".
                requestHeaderList.Add(lineString);
            } while (lineString != "");

            if (requestHeaderList.Count == 0)
            {
                return BadRequest();
            }
            bool isBadRequest;

            // A missing or unparsable Content-Length, or a short body, turns into a header-only
            // bad-request response.
            string content = ReadContent(requestHeader, httpStream, headerEncoding, out isBadRequest);

            if (isBadRequest)
                return BadRequest();

            bool isSoap = false;
            try
            {
                // The protocol setting is read per request, not taken from the constructor.
                if (ChStatSettings.Current.MonitoringCommunicationProtocol == CentralSystemCommProtocolEnum.Proprietary)
                    responseBody = ParseWebServiceContent(content);
                else if (ChStatSettings.Current.MonitoringCommunicationProtocol == CentralSystemCommProtocolEnum.Ocpp_1_5)
                {
                    isSoap = true;
                    // The OCPP service returns the complete SOAP response body as a string.
                    responseBody = _ocppImpl.GetWebServiceResponse(content);
                }
                else
                    throw new ApplicationException("Station is configured to use unsupported protocol: " + ChStatSettings.Current.MonitoringCommunicationProtocol);
            }
            catch (ApplicationException ex)
            {
                _log.DebugException("", ex);
                return InternalServerError(ex.Message);
            }
            catch (Exception ex)
            {
                _log.DebugException("", ex);
                return InternalServerError("There was a problem while processing your request.");
            }


            // Proprietary responses are labelled text/xml and OCPP ones application/soap+xml.
            string contentType = "text/xml";
            if (isSoap)
                contentType = "application/soap+xml";


            // Content-Length is the body's character count, matching the UTF-8 bytes only for
            // ASCII text.
            string responseHeader = GetResponseHeader(HtmlErrorCodes.OK_200, responseBody.Length, contentType, null);

            string fullResponse = responseHeader + responseBody;

            return fullResponse;
        }

        /// <summary>
        /// Only the exact spellings "Content-Length" and "content-length" are found. int.Parse
        /// accepts the value's leading space by default, so " 42" gives 42. A missing header or an
        /// unparsable value sets isBadRequest and returns null. The body is read in at most eleven
        /// Read calls and decoded as ASCII. A zero length returns an empty string without reading
        /// any data.
        /// </summary>
        private string ReadContent(Dictionary<string, string> requestHeader, HttpStream httpStream, Encoding headerEncoding, out bool isBadRequest)
        {
            string lengthStr = "";
            int length = 0;
            Exception exc;
            if (requestHeader.ContainsKey("Content-Length") || requestHeader.ContainsKey("content-length"))
            {
                lengthStr = (requestHeader.ContainsKey("Content-Length")) ? requestHeader["Content-Length"] : requestHeader["content-length"];
                try
                {
                    length = int.Parse(lengthStr);
                }
                catch (Exception ex)
                {
                    exc = ex;
                    _log.ErrorException("Problem while parsing content length. lengthStr=" + lengthStr, exc);
                    isBadRequest = true;
                    return null;
                }
            }
            else
            {
                _log.Error("Could not find Content-Length in web service request header");
                isBadRequest = true;
                return null;
            }

            String requestContent = "";

            // Example: length 1000 and a first read of 600; the loop asks for the remaining 400 at
            // offset 600. tries counts only the extra reads, with at most 10, and a Read that
            // returns 0 still uses up one try.
            Byte[] requestContentBytes = new Byte[length];
            int totalReadBytes = httpStream.Read(requestContentBytes, 0, length);
            int tries = 0;
            while (totalReadBytes < length && tries < 10)
            {
                int bytesLeftToRead = length - totalReadBytes;
                totalReadBytes = totalReadBytes + httpStream.Read(requestContentBytes, totalReadBytes, bytesLeftToRead);
                _log.Debug("So far we have read {0} of {1} content bytes", totalReadBytes, length);
                tries++;
            }
            // A body still short after the retries is rejected instead of being passed on
            // incomplete.
            if (totalReadBytes < length)
            {
                _log.Error("We were only able to read {0} of {1} content bytes in {2} tries", totalReadBytes, length, tries);
                isBadRequest = true;
                return null;
            }

            try
            {
                // ASCII decoding turns each byte above 0x7F into '?', so non-ASCII text in the
                // body does not survive.
                requestContent = headerEncoding.GetString(requestContentBytes, 0, length);
                isBadRequest = false;
                return requestContent;
            }
            catch (Exception ex)
            {
                exc = ex;
                _log.ErrorException("Problem in request content encoding", exc);
                isBadRequest = true;
                return null;
            }
        }

        /// <summary>
        /// Starts receiving and handling client queries
        /// </summary>
        /// <remarks>
        /// Parameter for callback function should be declared as object
        /// because it is not used in any way
        /// </remarks>
        /// <param name="arg">Asynchronous Result object is not used anywhere in this code. May be destroyed</param>
        private void StartReceive(object arg)
        {
            // Waits for the request bytes, processes one request on the selected path, writes the
            // response and always tears the connection down in finally. Exceptions are logged and
            // answered with a 500 as far as the stream allows, and errors while reporting or
            // closing are swallowed. No request is read again on this connection, since every
            // response says "Connection: close".
            try
            {
                _log.Debug("Port {0}: Started receiving from {1}...", _myPort, _clientName);
                NetworkActivityStopwatch.Start();
                // Returning here still runs the finally block, which disconnects and closes.
                if (!_socket.Connected)
                {
                    _log.Error(_clientName + ": Cannot process request. Socket is not connected.");
                    return;
                }

                bool dataIsAvailable = false;
                // The wait doubles before each sleep: 200, 400, 800, 1600, 3200 and 6400 ms. The
                // sixth check comes after 6200 ms of sleeping, and the loop gives up about 12.6 s
                // after it starts.
                int partialWaitMs = 100;
                for (int i = 0; i < 6; i++)
                {
                    if (_networkStream.DataAvailable == false)
                    {
                        partialWaitMs *= 2;
                        _log.Debug("Waiting " + partialWaitMs + "ms: No data available on network stream!");
                        Thread.Sleep(partialWaitMs);
                    }
                    else
                    {
                        dataIsAvailable = true;
                        NetworkActivityStopwatch.Reset();
                        NetworkActivityStopwatch.Start();
                        break;
                    }
                }
                if (dataIsAvailable == false)
                {
                    // With no data in time the client gets a header-only 408.
                    string retResponse = GetResponseHeader(HtmlErrorCodes.RequestTimeout_408, 0, "text/plain", null);
                    byte[] msg = Encoding.UTF8.GetBytes(retResponse);
                    _log.Debug("Sending response: " + retResponse);
                    _networkStream.Write(msg, 0, msg.Length);
                    _networkStream.Flush();

                    // This raises Disconnected; the second Disconnect in finally finds the socket
                    // closed, returns true and raises nothing more.
                    Disconnect(false);

                    return;
                }

                if (_isWebServiceListener)
                {
                    string retResponse = ProcessWebServiceRequest();
                    // The whole response string, header and body, is encoded as UTF-8 in one go.
                    byte[] msg = Encoding.UTF8.GetBytes(retResponse);
                    NetworkActivityStopwatch.Reset();
                    NetworkActivityStopwatch.Start();
                    _networkStream.Write(msg, 0, msg.Length);
                    NetworkActivityStopwatch.Reset();
                    NetworkActivityStopwatch.Start();
                    _networkStream.Flush();
                }
                else
                {
                    // Measures the total handling time of this request for the debug log only.
                    Stopwatch timeoutSpy = new Stopwatch();
                    timeoutSpy.Start();
                    string header;
                    byte[] content;
                    string debugRequestedFile;
                    MethodWritesToStream outMethod = null;

                    // The call yields a header and either a byte body, a stream writer, or neither
                    // (header only, as for 304 or 401).
                    ProcessWebServerRequest(out header, out content, out debugRequestedFile, out outMethod);

                    byte[] headerString = Encoding.UTF8.GetBytes(header);
                    _log.Debug("Sending response...");
                    NetworkActivityStopwatch.Reset();
                    NetworkActivityStopwatch.Start();
                    _networkStream.Write(headerString, 0, headerString.Length);

                    NetworkActivityStopwatch.Reset();
                    NetworkActivityStopwatch.Start();
                    // A non-empty byte body takes priority; the writer is used only when content
                    // is null or empty.
                    if ( (content != null ) &&( content.Length > 0))
                        _networkStream.Write(content, 0, content.Length);
                    else if( outMethod != null )
                    {
                        // The writer's output goes through HttpTransferStream on top of the
                        // network stream; the header declared Transfer-Encoding: chunked, and the
                        // zero-length chunk written after it ends the body.
                        HttpTransferStream hts = new HttpTransferStream(_networkStream, true, true);
                        outMethod(hts);
                        hts.Flush();
                        hts.CloseDebugFile();
                        byte[] endChunkedTransfer = Encoding.UTF8.GetBytes("0\r\n\r\n");
                        _networkStream.Write(endChunkedTransfer, 0, endChunkedTransfer.Length);
                    }
                    NetworkActivityStopwatch.Reset();
                    NetworkActivityStopwatch.Start();
                    _networkStream.Flush();
                    timeoutSpy.Stop();
                    _log.Debug("Time to process request " + debugRequestedFile + ": " + timeoutSpy.ElapsedMilliseconds + " ms");
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // The stopwatch value shows how long the connection had been idle when the
                    // failure happened.
                    _log.Error("HttpServer on port: " + _myPort + " Client: " + _clientName + " NetworkActivityStopwatch: " + NetworkActivityStopwatch.ElapsedMilliseconds + " ms", ex.ToString());
                    // Uses the same 500 helper as the web-service path, encoded as UTF-8.
                    byte[] result = Encoding.UTF8.GetBytes(InternalServerError("Sorry, there was an error while processing your request."));
                    _networkStream.Write(result, 0, result.Length);
                    _networkStream.Flush();
                    // A monitoring event is also stored, so failed web requests leave a trace
                    // beyond the log.
                    MonitoringHelper.StoreEvent(Common.BE.EventType._205_FilesystemShortage, "", "Exception while processing web request.");
                }
                catch
                {
                    // ignored
                }
            }
            finally
            {
                // Order: disconnect (raising the event if still connected), mark processing
                // finished, then close socket and stream; any exception here is dropped so the
                // thread-pool thread ends normally.
                try
                {
                    Disconnect(false);
                    IsProcessingFinished = true;
                    _socket.Close();
                    if (_networkStream != null)
                        _networkStream.Close();
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Lets an action stream a response of unknown length instead of building a byte array;
        /// logs.parseme uses it with HomeWebServerImpl.GetLogs.
        /// </summary>
        public delegate void MethodWritesToStream(Stream s);

        /// <summary>
        /// Parses the request line and headers, then either serves a file through
        /// HomeWebServerImpl.GetFile (GET without the .parseme extension) or runs a named action.
        /// Outputs the header, a byte body or a writer for StartReceive to send. Action text is
        /// wrapped as JSONP unless the action set its own header. Saving settings or a restart
        /// request triggers Station.HandleConfigUpdate before the response is sent. Exceptions are
        /// logged and rethrown to StartReceive.
        /// </summary>
        private void ProcessWebServerRequest(out string header, out byte[] content, out string debugRequestedFile, out MethodWritesToStream methodThatWritesToStream)
        {
            methodThatWritesToStream = null;

            header = "";
            bool contentShouldExist = false;

            string requestMethod = string.Empty;
            int ind = 0;

            string requestedFile;
            string serverName = String.Empty;
            string connection = String.Empty;
            string authorization = String.Empty;
            string body = String.Empty;
            bool isBadRequest = false;

            debugRequestedFile = "unknown";

            //parse the received request header
            Dictionary<String, String> requestHeader = new Dictionary<string, string>();
            HttpStream httpStream = new HttpStream(_networkStream);
            Encoding headerEncoding = System.Text.Encoding.ASCII;
            try
            {
                // Assigned first so the out parameter has a value on every path that returns
                // normally.
                content = new byte[0];
                List<String> requestHeaderList = new List<string>();
                string lineString = "";
                do
                {
                    lineString = httpStream.ReadLine(headerEncoding);
                    NetworkActivityStopwatch.Reset();
                    NetworkActivityStopwatch.Start();
                    // Same header split as the web-service path: value keeps its leading space,
                    // colon-less lines go under the empty key, and duplicate names throw.
                    if (lineString != "")
                    {
                        string requestPropName = "";
                        string requestPropVal = "";
                        int separatorIndex = lineString.IndexOf(':');
                        if (separatorIndex >= 0)
                        {
                            requestPropName = lineString.Substring(0, separatorIndex);
                        }
                        else separatorIndex = 0;
                        requestPropVal = lineString.Substring(separatorIndex + 1);
                        requestHeader.Add(requestPropName, requestPropVal);
                    }
                    requestHeaderList.Add(lineString);
                } while (lineString != "");

                if (requestHeaderList.Count == 0)
                    _log.Debug("request IS EMPTY!");

                // Only GET and POST are recognised; any other method leaves requestMethod empty
                // and, like POST, goes to the action dispatch below.
                if (requestHeaderList[0].StartsWith("GET"))
                {
                    requestMethod = "GET";
                    _log.Debug("requestMethod: " + requestMethod);
                }
                else if (requestHeaderList[0].StartsWith("POST"))
                {
                    requestMethod = "POST";
                    _log.Debug("requestMethod: " + requestMethod);
                }

                // For "GET /a.js?x=1 HTTP/1.1", ind points at "HTTP", httpVersion is "HTTP/1.1"
                // and requestedFile becomes "GET /a.js?x=1"; the method prefix stays in
                // requestedFile.
                ind = requestHeaderList[0].IndexOf("HTTP");
                string httpVersion = requestHeaderList[0].Substring(ind, 8);
                requestedFile = requestHeaderList[0].Substring(0, ind - 1);


                // Backslashes become forward slashes so the last-slash search below also works for
                // them.
                requestedFile = requestedFile.Replace("\\", "/");

                string rawQueryString = "";
                int questionMarkIndex = requestedFile.IndexOf('?');
                // The query string is split off at the first '?'; "GET /a.js?x=1" gives
                // requestedFile "GET /a.js" and rawQueryString "x=1".
                if (questionMarkIndex > 0)
                {
                    rawQueryString = requestedFile.Substring(questionMarkIndex + 1);
                    requestedFile = requestedFile.Substring(0, questionMarkIndex);
                }

                Dictionary<string, string> qs = ParseQueryString(rawQueryString);

                // A sessionId the session manager does not know is replaced by null, so handlers
                // receive null rather than a stale or made-up id.
                string sessionId = null;
                if (qs.ContainsKey("sessionId"))
                {
                    sessionId = qs["sessionId"];
                    if (_sessionManager.Exists(sessionId) == false)
                        sessionId = null;
                }

                string extension = "";
                // A path without a dot gets a trailing slash and no extension, so "GET /settings"
                // becomes "GET /settings/" with action "". Otherwise the extension is the
                // lowercased text after the last dot, e.g. "js".
                if (requestedFile.IndexOf(".") < 1 && !requestedFile.EndsWith("/"))
                    requestedFile = requestedFile + "/";
                else
                    extension = requestedFile.Substring(requestedFile.LastIndexOf(".") + 1).Trim().ToLower();

                // The action is everything after the last slash, e.g. "dashboardData.parseme" for
                // "GET /dashboardData.parseme".
                ind = requestedFile.LastIndexOf("/") + 1;

                string action = requestedFile.Substring(ind);

                debugRequestedFile = action;

                _log.Debug("requestedFile: " + action);

                string path = string.Empty;
                string debugRequestData = string.Empty;

                string contentType = "text/html";

                HomeWebServerImpl.GetFileResult getFileResult;

                DateTime fileModificationTime;

                // Passed to GetFile unchanged when If-Modified-Since is absent or cannot be
                // parsed.
                DateTime modifiedSince = new DateTime(1, 1, 1);

                HtmlErrorCodes errorCode = HtmlErrorCodes.OK_200;
                bool needsRestart = false;
                // Plain GET requests are answered from GetFile and return early, so they never
                // reach the action switch or the config update.
                if (requestMethod == "GET" && extension != SpecialFileExtension)
                {
                    if (requestHeader.ContainsKey("If-Modified-Since"))
                    {
                        string whole = requestHeader["If-Modified-Since"];
                        // Substring(1) drops the space left after the colon by the header split;
                        // DateTime.Parse then uses the current culture.
                        string dateString = whole.Substring(1);
                        try
                        {
                            modifiedSince = DateTime.Parse(dateString);
                        }
                        catch
                        {
                            _log.Debug("Could not parse dateString: " + dateString);
                        }
                    }

                    getFileResult = HomeWebServerImpl.GetFile(requestedFile, action, modifiedSince, out contentType, out content, out fileModificationTime);

                    switch (getFileResult)
                    {
                        case HomeWebServerImpl.GetFileResult.FileNotFound:
                            {
                                _log.Warn("Bad request: " + requestedFile);
                                header = BadRequest();
                                break;
                            }
                        case HomeWebServerImpl.GetFileResult.ReturningFile:
                            {
                                // The file's modification time goes into Last-Modified, which lets
                                // browsers send If-Modified-Since next time.
                                header = GetResponseHeader(HtmlErrorCodes.OK_200, content.Length, contentType, fileModificationTime);
                                break;
                            }
                        case HomeWebServerImpl.GetFileResult.FileNotModified:
                            {
                                // The 304 header carries no Content-Length and the Cache-Control:
                                // public line.
                                header = GetResponseHeader(HtmlErrorCodes.NotModified_304, 0, contentType, fileModificationTime);
                                break;
                            }
                        default:
                            {
                                _log.Error("Unknown getFileResult: " + getFileResult);
                                _log.Warn("Bad request: " + requestedFile);
                                header = BadRequest();
                                break;
                            }
                    }
                    // The header is set on every branch of the switch above before returning.
                    return;
                }

                int nContent = 0;
                string returnData = "";
                
                string jsonPMessage = "";
                string jsonP = "";
                string contentMessage = "";
                int actionResultString = 0;
                ActionResult actionResult;

                // An invalid or missing callback leaves it empty, so JSONP output then starts with
                // a bare parenthesis.
                string callback = "";
                if (qs.ContainsKey("callback") && IsValidCallbackName(qs["callback"]))
                    callback = qs["callback"];

                _log.Info("Action: " + action);
                // Lowercasing makes action names case-insensitive, so "DashboardData.parseme"
                // matches.
                switch (action.ToLower())
                {
                    case "deletelogs.parseme":
                        returnData = HomeWebServerImpl.DeleteLogs(Station.Instance, sessionId);
                        break;
                    case "dashboarddata.parseme":
                        returnData = HomeWebServerImpl.CreateDashboardData(Station.Instance, sessionId);
                        break;
                    case "currentchargingdata.parseme":
                        returnData = HomeWebServerImpl.CreateCurrentChargingData(Station.Instance, sessionId);
                        break;
                    case "stopcharging.parseme":
                        returnData = HomeWebServerImpl.StopCharging(Station.Instance, sessionId);
                        break;
                    case "settingsdata.parseme":
                        returnData = HomeWebServerImpl.CreateSettingsData(sessionId);
                        break;
                    case "savesettings.parseme":
                        // Marks the request as a settings save; after the switch this calls
                        // HandleConfigUpdate, together with any restart flag returned by
                        // SaveSettings.
                        returnData = HomeWebServerImpl.SaveSettings(sessionId, qs, out needsRestart);
                        contentShouldExist = true;
                        break;
                    case "planningdata.parseme":
                        returnData = HomeWebServerImpl.CreatePlanningData(Station.Instance, sessionId);
                        break;
                    case "saveplanningsettings.parseme":
                        returnData = HomeWebServerImpl.SavePlanningSettings(qs, Station.Instance, sessionId);
                        break;
                    case "loaddiagrampowerdata.parseme":
                        returnData = HomeWebServerImpl.CreateLoadPowerDiagram(Station.Instance, sessionId);
                        break;
                    case "energyconsumptiongraphdata.parseme":
                        returnData = HomeWebServerImpl.CreateStackedGraph(qs, ReportTypeEnum.Energy, sessionId);
                        break;
                    case "costanalysisgraphdata.parseme":
                        returnData = HomeWebServerImpl.CreateStackedGraph(qs, ReportTypeEnum.Costs, sessionId);
                        break;
                    case "chargingslistdata.parseme":
                        returnData = HomeWebServerImpl.CreateChargingList(false, qs, sessionId);
                        break;
                    // The CSV sets its own header with an attachment name, and returnData stays
                    // empty, so the JSONP wrapping below is skipped.
                    case "chargingslistdatacsv.parseme":
                        {
                            string csvString = HomeWebServerImpl.CreateChargingList(true, qs, sessionId);
                            fileModificationTime = DateTime.Now;
                            contentType = "text/csv";
                            content = Encoding.UTF8.GetBytes(csvString);
                            header = GetResponseHeader(HtmlErrorCodes.OK_200, content.Length, contentType, fileModificationTime, "ListOfChargings.csv", false);
                        }
                        break;
                    case "setstationtime.parseme":
                        returnData = HomeWebServerImpl.SetStationTime(qs, sessionId);
                        break;
                    // Allowed when initial authorization is off or the request carries a known
                    // session; otherwise an empty 401 response. When allowed, ReceiveSoftware
                    // reads the upload from the same streams, then the requested page is loaded
                    // and GetReceiveSoftwareResult rewrites it by reference to report the outcome.
                    // A missing or unparsable Content-Length is passed on as 0.
                    case "uploadsw.parseme":
                        {
                            bool isAuthorized = !ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp || (sessionId != null);
                            if (isAuthorized == false)
                            {
                                content = new byte[0];
                                errorCode = HtmlErrorCodes.Unauthorized_401;
                                break;
                            }
                            string contentTypeStr = "";
                            if (requestHeader.ContainsKey("Content-Type"))
                                contentTypeStr = requestHeader["Content-Type"];
                            string getResultStr = "";
                            int contentLength = 0;
                            if (requestHeader.ContainsKey("Content-Length"))
                            {
                                getResultStr = requestHeader["Content-Length"];
                                try
                                {
                                    contentLength = int.Parse(getResultStr);
                                }
                                catch
                                {
                                    _log.Debug("Could not parse content length (" + getResultStr + ") to integer");
                                }
                            }

                            bool receiveSoftwareResult = HomeWebServerImpl.ReceiveSoftware(httpStream, headerEncoding, contentTypeStr, contentLength, _networkStream, Station.Instance);
                            getFileResult = HomeWebServerImpl.GetFile(requestedFile, action, modifiedSince, out contentType, out content, out fileModificationTime);

                            if (getFileResult == HomeWebServerImpl.GetFileResult.ReturningFile)
                            {
                                HomeWebServerImpl.GetReceiveSoftwareResult(receiveSoftwareResult, ref content);
                                fileModificationTime = DateTime.Now;
                                contentType = "text/html";
                            }
                            else
                            {
                                content = new byte[0];
                                errorCode = HtmlErrorCodes.BadRequest_404;
                            }
                        }
                        break;
                    // Same authorization rule as uploadsw. The zip is streamed: content is null
                    // and the header is chunked with no length, so StartReceive uses
                    // methodThatWritesToStream.
                    case "logs.parseme":
                    {
                        bool isAuthorized = !ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp || (sessionId != null);
                        if (isAuthorized == false)
                        {
                            content = new byte[0];
                            errorCode = HtmlErrorCodes.Unauthorized_401;
                            break;
                        }
                        fileModificationTime = DateTime.Now;
                        contentType = "application/zip";
                        content = null;
                        header = GetResponseHeader(errorCode, -1, contentType, fileModificationTime, "ZenvibexChargingStationLogs.zip", true);
                        methodThatWritesToStream = HomeWebServerImpl.GetLogs;
                        }
                        break;
                    // The integer result code is wrapped in an ActionResult and serialized to
                    // JSON, which is then JSONP-wrapped like the other actions.
                    case "autoupdate.parseme":
                        actionResultString = HomeWebServerImpl.StartSoftwareAutoupdate(qs, Station.Instance, sessionId);
                        actionResult = new ActionResult();
                        actionResult.ErrorCode = actionResultString;
                        returnData = JsonConvert.SerializeObject(actionResult);
                        break;
                    case "carbonfootprintreport.parseme":
                        returnData = HomeWebServerImpl.CreateCarbonFootprintReport(sessionId);
                        break;
                    case "dologin.parseme":
                        returnData = HomeWebServerImpl.CheckPassword(qs, _sessionManager);
                        break;
                    case "dosetadminpassword.parseme":
                        returnData = HomeWebServerImpl.SetAdminPassword(qs, sessionId);
                        break;
                    case "identificationslistdata.parseme":
                        returnData = HomeWebServerImpl.GetIdentificationsListData(sessionId);
                        break;
                    // An unauthorized request gets an empty returnData, so no wrapping happens and
                    // the reply is an empty 200 text/html response.
                    case "lastidentificationdata.parseme":
                    {
                        bool isAuthorized = !ChStatSettings.Current.InitialAuthorizationRequiredOnWebApp || (sessionId != null);
                        
                        if (!isAuthorized)
                            returnData = "";
                        else
                        {
                            // Combines the current settings with the station's last unknown
                            // identification and serializes both as JSON.
                            LastIdentificationData data = new LastIdentificationData(ChStatSettings.Current,
                                Station.Instance.GetLastUnknownIdentification());
                            returnData = JsonConvert.SerializeObject(data);
                        }
                    }
                        break;
                    case "saveidentification.parseme":
                        returnData = HomeWebServerImpl.SaveIdentification(qs, sessionId);
                        break;
                    case "deleteidentification.parseme":
                        returnData = HomeWebServerImpl.DeleteIdentification(qs, sessionId);
                        break;
                    case "getnearbyaccesspoints.parseme":
                        returnData = HomeWebServerImpl.GetNearbyAccessPoints(sessionId);
                        break;
                    case "getwificonnectionstatus.parseme":
                        returnData = HomeWebServerImpl.GetWifiConnectionStatus(sessionId);
                        break;
                    case "connecttoaccesspoint.parseme":
                        returnData = HomeWebServerImpl.ConnectToAccessPoint(qs, sessionId, _wifiWatchdog);
                        break;
                    case "disconnectwifi.parseme":
                        returnData = HomeWebServerImpl.DisconnectWifi(sessionId, _wifiWatchdog);
                        break;
                    case "increasedebuglog.parseme":
                        returnData = HomeWebServerImpl.IncreaseDebugLog(sessionId);
                        break;
                    // An unknown action gets an empty body with the 404 status line.
                    default:
                        content = new byte[0];
                        errorCode = HtmlErrorCodes.BadRequest_404;
                        break;
                }
                // Example: callback "cb" and returnData "{\"a\":1}" give the body "cb({\"a\":1})"
                // with type application/javascript.
                if (returnData != "")
                {
                    jsonPMessage = callback + "(" + returnData + ")";
                    content = Encoding.UTF8.GetBytes(jsonPMessage);
                    fileModificationTime = DateTime.Now;
                    contentType = "application/javascript";
                }
                else if (contentMessage != "")
                {
                    jsonP = contentMessage;
                    content = Encoding.UTF8.GetBytes(jsonP);
                    fileModificationTime = DateTime.Now;
                    contentType = "text/xml";
                }

                // A null content (streamed response) gives -1, which leaves Content-Length out of
                // the header.
                nContent = (content == null) ? -1 : content.Length;
                // Only actions that did not build their own header (CSV, logs) get one here, using
                // the collected error code and content type.
                if (header == "")
                    header = GetResponseHeader(errorCode, nContent, contentType, null);

                // Runs before StartReceive sends the response, so the config update or reboot
                // request is handed to the station before the client gets its reply.
                if (contentShouldExist || needsRestart)
                {
                    ConfigUpdateRequest cur = new ConfigUpdateRequest();
                    cur.NeedsRestart = needsRestart;
                    cur.WasConfigUpdated = contentShouldExist;
                    if (needsRestart)
                        Utils.Info(_log, "Asking operations.exe to REBOOT");
                    Station.Instance.HandleConfigUpdate(cur);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Exception happened while processing requestData: " + body + " " + ex.ToString());
                // The rethrow keeps the original stack trace; StartReceive catches it and answers
                // with a 500.
                throw;
            }
        }

        /// <summary>
        /// Splits on '&amp;' and then on '='. '+' is turned into a space before percent-decoding,
        /// so "%2B" still yields a plus sign. Only the text between the first and second '='
        /// becomes the value, and a pair without '=' gets an empty value. A repeated name keeps its
        /// last value: "q=a+b&amp;x=%41&amp;q=c" gives q = "c" and x = "A".
        /// </summary>
        private Dictionary<string, string> ParseQueryString(string rawQueryString)
        {
            if (string.IsNullOrEmpty(rawQueryString))
                return new Dictionary<string, string>();

            string[] pairPairs = rawQueryString.Split(new char[] { '&' });

            Dictionary<string, string> coll = new Dictionary<string, string>(pairPairs.Length);
            foreach (var pairString in pairPairs)
            {
                string[] nameAndValue = pairString.Split(new char[] { '=' });
                string name = Uri.UnescapeDataString(nameAndValue[0].Replace('+', ' '));
                string value = "";
                if (nameAndValue.Length > 1)
                    value = Uri.UnescapeDataString(nameAndValue[1].Replace('+', ' '));
                if (coll.ContainsKey(name))
                    coll[name] = value;
                else
                    coll.Add(name, value);
            }

            return coll;
        }

        /// <summary>
        /// Accepts dot-separated names where each part is non-empty, starts with a letter, '_' or
        /// '$', and continues with those or digits. "app.cb1" passes; "1cb", "a..b" and "a-b" fail.
        /// A digit fails only at index 0 because of the i == 0 test.
        /// </summary>
        private static bool IsValidCallbackName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            foreach (string part in name.Split('.'))
            {
                if (part.Length == 0)
                    return false;
                for (int i = 0; i < part.Length; i++)
                {
                    char c = part[i];
                    bool isStartChar = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_' || c == '$';
                    if (!isStartChar && (i == 0 || c < '0' || c > '9'))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Picks the pairs containing the two field names and takes the text after their first '='.
        /// Both values are compared with fixed strings using a non-short-circuit '&amp;'. If either
        /// field is missing or has no '=', indexing [1] throws IndexOutOfRangeException.
        /// </summary>
        private bool ParseLoginData(string loginData)
        {
            string[] loginDataSplit = loginData.Split(new char[] { '&' });

            string loginUserName = string.Empty;
            string loginUserPassword = string.Empty;
            string loginUserNameSplit = string.Empty;
            string loginUserPasswordSplit = string.Empty;

            foreach (var loginDataSplitItem in loginDataSplit)
            {
                if (loginDataSplitItem.Contains("login_userName"))
                {
                    loginUserNameSplit = loginDataSplitItem;
                }
                else if (loginDataSplitItem.Contains("login_password"))
                {
                    loginUserPasswordSplit = loginDataSplitItem;
                }
            }

            string[] loginUserNameString = loginUserNameSplit.Split(new char[] { '=' });
            loginUserName = loginUserNameString[1];

            string[] loginPasswordString = loginUserPasswordSplit.Split(new char[] { '=' });
            loginUserPassword = loginPasswordString[1];

            if ((loginUserName == "<LOGIN_USER_NAME>") & (loginUserPassword == "<LOGIN_PASSWORD>"))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Fetches the URL with the default credentials and saves the body into downloadFolder
        /// under the text after the URL's last '/'. Any existing file of that name is deleted
        /// first. Returns the saved path, or an empty string when saving fails or any exception
        /// occurs. The response and its stream are closed in finally on every path.
        /// </summary>
        private string DownloadFile(string url, string downloadFolder)
        {
            string fileOnHd = string.Empty;
            Stream responseStream = null;
            WebResponse response = null;
            try
            {
                WebRequest req = WebRequest.Create(url);
                req.Credentials = CredentialCache.DefaultCredentials;
                response = req.GetResponse();
                string statusDescr = ((HttpWebResponse)response).StatusDescription;
                Console.WriteLine("response status: {0}", statusDescr);
                long trueLen = response.ContentLength;
                responseStream = response.GetResponseStream();

                // Any query string in the URL stays part of the file name, since only the last '/'
                // is used.
                string filename = url.Substring(url.LastIndexOf('/') + 1);
                string fileNameOnHD = Path.Combine(downloadFolder, filename);

                if (File.Exists(fileNameOnHD))
                {
                    File.Delete(fileNameOnHD);
                }

                if (SaveStreamToFile(responseStream, fileNameOnHD))
                    fileOnHd = fileNameOnHD;
            }
            catch (Exception e)
            {
                _log.ErrorException("", e); //e.g. "Unable to connect to the remote server "
                return string.Empty;
            }
            finally
            {
                if (responseStream != null)
                    responseStream.Close();
                if (response != null)
                    response.Close();
            }

            return fileOnHd;
        }

        /// <summary>
        /// Copies the stream in 4096-byte blocks until Read returns 0 and then returns true. Any
        /// exception returns false, leaving a partly written file. FileMode.Create truncates an
        /// existing file, and finally closes the file stream on every path.
        /// </summary>
        private bool SaveStreamToFile(Stream dataStream, string fileName)
        {
            FileStream fileStream = null;

            try
            {
                fileStream = new FileStream(fileName, FileMode.Create);

                byte[] buffer = new byte[4096];
                while (true)
                {
                    int read = dataStream.Read(buffer, 0, buffer.Length);

                    // Each block read counts as network activity, so long downloads do not look
                    // idle.
                    NetworkActivityStopwatch.Reset();
                    NetworkActivityStopwatch.Start();

                    if (read <= 0)
                        return true;

                    fileStream.Write(buffer, 0, read);
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Close();
            }
        }

        /// <summary>
        /// Function that parses streamed web service request
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private static string ParseWebServiceContent(string content)
        {
            // Loads the XML with XmlResolver set to null, so external DTDs and entities are not
            // resolved. It requires a root element named Envelope in the SOAP 1.1 envelope
            // namespace, a first child named with the same prefix plus ":Body", and that child's
            // first element as the method. Method names are matched with their full qualified
            // Name, so a prefixed "ns:StartCharging" is reported as an unknown method.
            // ApplicationExceptions pass through; any other failure becomes "Request format is
            // invalid.".
            string responseBodyStr = "";
            try
            {
                XmlDocument tmpDoc = new XmlDocument();
                tmpDoc.XmlResolver = null;
                tmpDoc.LoadXml(content);

                // Check if the root node is SOAP Envelope
                string rootName = tmpDoc.DocumentElement.LocalName;
                string rootPrefix = tmpDoc.DocumentElement.Prefix;
                // GetNamespaceOfPrefix returns an empty string for an unknown prefix, so ToLower
                // below always has a string to work on.
                string rootNamespace = tmpDoc.DocumentElement.GetNamespaceOfPrefix(rootPrefix);
                if (rootName != "Envelope" || rootNamespace.ToLower() != "http://schemas.xmlsoap.org/soap/envelope/")
                {
                    throw new ApplicationException("Missing Envelope element or schema");
                }

                // Get Body element
                XmlNode childNode = tmpDoc.DocumentElement.FirstChild;
                // For "soap:Envelope" the first child must be exactly "soap:Body"; a comment or
                // other node placed first fails this check.
                if (childNode.Name != rootPrefix + ":Body")
                {
                    throw new ApplicationException("Missing Body element");
                }

                // Get request method
                XmlNode methodNode = childNode.FirstChild;
                string requestMethod = methodNode.Name;
                Utils.Info(_log, "SOAP action: " + requestMethod);

                // Select method to execute
                switch (requestMethod)
                {
                    case "QueueSwInstall":
                        responseBodyStr = WebServiceImpl.QueueSwInstall(requestMethod, methodNode);
                        break;
                    case "StartCharging":
                        responseBodyStr = WebServiceImpl.StartCharging(requestMethod, methodNode);
                        break;
                    case "StopCharging":
                        responseBodyStr = WebServiceImpl.StopCharging(requestMethod, methodNode);
                        break;
                    case "RestartStation":
                        responseBodyStr = WebServiceImpl.RestartStation(requestMethod, methodNode);
                        break;
                    case "RestartVnc":
                        responseBodyStr = WebServiceImpl.RestartVnc(requestMethod, methodNode);
                        break;
                    case "SetLoadProfile":
                        responseBodyStr = WebServiceImpl.SetLoadProfile(requestMethod, methodNode);
                        break;
                    case "ClearLoadProfile":
                        responseBodyStr = WebServiceImpl.ClearLoadProfile(requestMethod, methodNode);
                        break;
                    case "TakeOutOfOperation":
                        responseBodyStr = WebServiceImpl.TakeOutOfOperation(requestMethod, methodNode);
                        break;
                    case "PutInOperation":
                        responseBodyStr = WebServiceImpl.PutInOperation(requestMethod, methodNode);
                        break;
                    default:
                        // The ApplicationException message names the method, and
                        // ProcessWebServiceRequest sends it to the client as a 500 body.
                        throw new ApplicationException("No such web service method: " + requestMethod);
                }
            }
            catch (ApplicationException ex)
            {
                _log.DebugException("", ex);
                throw;
            }
            catch (Exception ex)
            {
                _log.DebugException("", ex);
                throw new ApplicationException("Request format is invalid.");
            }
            return responseBodyStr;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Kicks off client and closes socket.
        /// Function checks for client connection before disconnection to avoid multiple exceptions.
        /// </summary>
        public bool Disconnect(bool supressEvent)
        {
            // Acts only on a connected socket: shuts down both directions, closes the socket, logs
            // and raises Disconnected unless suppressed, then returns true. An exception during
            // this, including one from a handler, is logged as a warning and returns false. A null
            // or already closed socket returns true without raising the event, so repeated calls
            // raise it at most once.
            if (_socket != null && _socket.Connected)
            {
                try
                {
                    _socket.Shutdown(SocketShutdown.Both);
                    _socket.Close();

                    _log.Debug("HttpServer on port {0}: Client {1} disconnected.", _myPort, _clientName);

                    if (!supressEvent)
                        OnDisconnected();

                    return true;
                }
                catch (Exception ex)
                {
                    _log.WarnException("", ex);
                    return false;
                }
            }

            _log.Debug("HttpServer on port {0}: Client {1} is already disconnected.", _myPort, _clientName);
            return true;
        }

        #endregion
    }
    #endregion
}
