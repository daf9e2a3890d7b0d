/*
 * Accepts TCP connections on a port in a background thread and gives each accepted socket its own
 * HttpServer, tracked in a list shared under one lock. When the list reaches its limit, the
 * listening loop tries to evict a disconnected or long-idle oldest server, and otherwise blocks on
 * an auto-reset event. A Disconnected event, the half-hourly cleanup timer or Stop can then wake
 * it. Start must run before the other members touch the list, because Start is where the list is
 * created.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Socket = System.Net.Sockets.Socket;
using SocketType = System.Net.Sockets.SocketType;
using System.Threading;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Common;
using Zenvibex.ObraNia.HomeChargingStation.Common.BE;
using Zenvibex.ObraNia.HomeChargingStation.Common.Dal;
using Zenvibex.ObraNia.HomeChargingStation.Operations;
using Zenvibex.ObraNia.HomeChargingStation.Operations.Web;

namespace Zenvibex.ObraNia.HomeChargingStation.WS
{
    internal class TcpIpServer
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        /// <summary>
        /// Guards _httpServers, which is used from the timer thread, the listening thread,
        /// HttpServer Disconnected callbacks and DisconnectAllServers.
        /// </summary>
        private object _lockHttpServers = new object();

        /// <summary>
        /// 30 * 60 * 1000 = 1,800,000 ms, used as both the timer's first delay and its period.
        /// </summary>
        private const int CleanupInterval = 30 * 60 * 1000;
        private const int MaxHttpServers = 10;

        /// <summary>
        /// New servers are appended, so index 0 is the oldest, and MakeSpaceForNextServer relies on
        /// this order.
        /// </summary>
        private List<HttpServer> _httpServers;
        private Socket _listenerSocket = null;

        /// <summary>
        /// The listening thread blocks on this event when it is full; each Set releases a single
        /// wait and the event resets itself.
        /// </summary>
        private AutoResetEvent _wakeupHandle = null;

        private IPAddress _serverIP;
        private int _serverPort;

        private Thread _listeningThread;
        /// <summary>
        /// Passed unchanged to every HttpServer this listener creates.
        /// </summary>
        private bool _isWebServiceListener = false;

        /// <summary>
        /// Read only between accepts, so a thread blocked in Accept does not see it until Accept
        /// returns or throws.
        /// </summary>
        private bool _isStopping = false;

        private Timer _cleanupTimer;

        private WifiWatchdog _wifiWatchdog = null;

        private WebSessionManager _sessionManager = null;

        public bool IsWebServiceListener
        {
            get { return _isWebServiceListener; }
        }

        public bool IsWifi
        {
            get;
            private set;
        }

        /// <summary>
        /// Binds to every IPv4 interface, and the cleanup timer starts counting here rather than in
        /// Start.
        /// </summary>
        public TcpIpServer(WebSessionManager sessionMgr, bool isWebServiceListener, bool isWifi, WifiWatchdog wifiWatchdog)
        {
            ChStatSettings csh = ChStatSettings.Current;

            _serverIP = IPAddress.Any;

            _sessionManager = sessionMgr;

            _isWebServiceListener = isWebServiceListener;

            IsWifi = isWifi;

            _wifiWatchdog = wifiWatchdog;

            _cleanupTimer = new Timer(CleanupTimer_Tick, null, CleanupInterval, CleanupInterval);
            _wakeupHandle = new AutoResetEvent(false);
        }

        private void CleanupTimer_Tick(object notUsed)
        {
            lock (_lockHttpServers)
            {
                _log.Info("Port {0}: TcpIpServer cleanup timer... {1} HttpServers found",
                    _serverPort, _httpServers.Count);

                //cleanup finished servers
                int i = 0;
                int count = _httpServers.Count;
                // The index advances only when nothing was removed, because RemoveAt shifts the
                // next server into slot i.
                while (i < _httpServers.Count)
                {
                    HttpServer s = _httpServers[i];
                    // A server idle for more than 30 minutes by its stopwatch is dropped, even if
                    // unfinished. For example, 31 minutes with processing still running logs a
                    // warning and then disconnects.
                    bool timeOut = s.NetworkActivityStopwatch.ElapsedMilliseconds > 30 * 60 * 1000;
                    if (s.IsProcessingFinished || timeOut)
                    {
                        if(timeOut && !s.IsProcessingFinished)
                            _log.Warn("Disconnecting HttpServer because it has exceeded time limit. Active time: " + s.NetworkActivityStopwatch.Elapsed.ToString());
                        s.Disconnect(true);
                        _httpServers.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
                _log.Info("Port {0}: TcpIpServer cleanup cleaned {1} HttpServers",
                    _serverPort, (count - _httpServers.Count));

                //cleanup () wait one is limited to MaxHTTPServers accepting connections
                if (_httpServers.Count < MaxHttpServers)
                {
                    // Releases a listening thread that is waiting because the list was full.
                    _wakeupHandle.Set();
                }
            }
        }

        /// <summary>
        /// Errors in creating the thread are only logged and stored as a monitoring event;
        /// listening failures after the thread starts are handled inside StartToListen.
        /// </summary>
        public void Start(int serverPort)
        {
            try
            {
                _serverPort = serverPort;
                _httpServers = new List<HttpServer>();

                ThreadStart myThreadDelegate = new ThreadStart(StartToListen);
                _listeningThread = new Thread(myThreadDelegate);
                // As a background thread, it does not keep the process alive on shutdown.
                _listeningThread.IsBackground = true;
                _listeningThread.Start();
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
                MonitoringHelper.StoreEvent(Common.BE.EventType.C_ERROR, "", "TcpIpServer se ni zagnal. ");
            }
        }

        public void Stop()
        {
            // The flag is set before the event, so the released loop exits instead of accepting
            // again. DisconnectAllServers closes the listener before the abort.
            _isStopping = true;
            _wakeupHandle.Set();
            DisconnectAllServers();
            //FORCE STOP!
            if (_listeningThread != null) _listeningThread.Abort(); 
        }

        private void StartToListen()
        {
            try
            {
                string message = string.Format("Listening on {0}:{1} starting... \n", _serverIP.ToString(), _serverPort.ToString());
                Utils.Info(_log, message);

                _listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint ep = new IPEndPoint(_serverIP, _serverPort);
                _listenerSocket.Bind(ep);
                // IPv4 TCP only, with a pending-connection backlog of 4.
                _listenerSocket.Listen(4);

                while (!_isStopping)
                {
                    try
                    {
                        // Blocks until a client connects, or until the listener socket is closed,
                        // which makes it throw.
                        Socket accepted = _listenerSocket.Accept();
                        CreateNewHttpServer(accepted);
                        bool canTakeNewConnection = false;
                        // Space is checked after adding the new server, so a full list stops the
                        // next accept rather than this one.
                        lock (_lockHttpServers)
                            canTakeNewConnection = MakeSpaceForNextServer();

                        //wait for next accept unless it failed
                        if (!canTakeNewConnection)
                        {
                            _log.Warn("Port " + _serverPort +
                                ": We have reached our limit of HttpServers and will stop accepting until that number drops");
                            _wakeupHandle.WaitOne();
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        // Rethrown so a forced stop is not logged as an ordinary accept failure
                        // and the loop does not continue.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Failure in accepting new connection or creating HttpServer instance. Will continue listening for connections.", ex);
                    }
                }
            }
            catch (ThreadAbortException)
            {                
                throw;
            }
            catch (Exception ex)
            {
                //IP is maybe changed
                //we just need to log it
                Utils.Info(_log, ex.ToString());
            }
        }

        /// <summary>
        /// The caller must hold _lockHttpServers. With 10 servers: if the oldest is disconnected,
        /// it is removed and the count drops to 9, giving true. If it was active 2 minutes ago, the
        /// loop breaks and returns false. If it was idle 6 minutes, it is disconnected and removed.
        /// </summary>
        private bool MakeSpaceForNextServer()
        {
            bool canTakeNewConnection = _httpServers.Count < MaxHttpServers;
            while (!canTakeNewConnection)
            {
                // remove oldest or disconnected connection to leave space for a new one
                HttpServer oldServer = _httpServers[0];
                if (oldServer.Connected == false)
                {
                    _log.Debug("Removing a disconnected HttpServer which was connected to " + oldServer.ClientIP);
                    _httpServers.RemoveAt(0);
                    //pass through
                }
                else
                {
                    long elapsed = oldServer.NetworkActivityStopwatch.ElapsedMilliseconds;
                    // Five minutes (300,000 ms) of inactivity is the point at which an open oldest
                    // connection may be sacrificed.
                    if (elapsed < 5 * 60 * 1000)
                    {
                        _log.Info("Port " + _serverPort + ": oldest open connection was last active only " + elapsed + "ms ago. We need to decline the new connection.");
                        //we decline connection by not accepting it
                        break;
                    }
                    else
                    {
                        _log.Debug("Removing an old HttpServer to make room for a new one. Last network read was at {0} ms ago",
                            oldServer.NetworkActivityStopwatch.ElapsedMilliseconds);
                        oldServer.Disconnect(true);
                        _httpServers.RemoveAt(0);
                        //pass through
                    }
                }

                canTakeNewConnection = _httpServers.Count < MaxHttpServers;
            }

            return canTakeNewConnection;
        }

        private void CreateNewHttpServer(Socket socket)
        {
            _log.Debug("Creating new HttpServer on :" + _serverPort);
            // Adding under the lock means a Disconnected callback from another thread waits until
            // the server is in the list, so it can find and remove it.
            lock (_lockHttpServers)
            {
                HttpServer newHttpServer = new HttpServer(socket, _isWebServiceListener,
                    _serverIP.ToString(), _serverPort, _sessionManager, _wifiWatchdog);
                // Subscribed before Start so disconnects during processing reach the shared list.
                newHttpServer.Disconnected += new EventHandler<HttpServer.DisconnectEventArgs>(newHttpServer_Disconnected);
                newHttpServer.Start();
                _httpServers.Add(newHttpServer);
                _log.Debug("Port " + _serverPort + ": Open connections to HttpServers: " + _httpServers.Count);
            }
        }

        private void newHttpServer_Disconnected(object sender, HttpServer.DisconnectEventArgs e)
        {
            lock (_lockHttpServers)
            {
                // The Contains check makes a second event, or one for a server already removed by
                // cleanup, harmless.
                if (_httpServers.Contains(e.DisconnectedServer))
                    _httpServers.Remove(e.DisconnectedServer);

                // Wakes the listening thread once room exists again.
                if (_httpServers.Count < MaxHttpServers)
                    _wakeupHandle.Set();
            }
        }

        /// <summary>
        /// Returns the position of the first server whose client IP equals ip, or -1 if none
        /// matches. It takes no lock itself.
        /// </summary>
        int IndexOfClient(IPAddress ip)
        {
            int i = -1;
            foreach (HttpServer server in _httpServers)
            {
                i++;
                if (server.ClientIP.Equals(ip))
                    return i;
            }

            return -1;
        }

        public void DisconnectAllServers()
        {
            lock (_lockHttpServers)
            {
                // Null only if Start never ran, in which case there is neither a list nor a
                // listener to close.
                if (_httpServers != null)
                {
                    foreach (HttpServer server in _httpServers)
                        server.Disconnect(true);

                    // Closing the listener makes a blocked Accept throw, releasing the listening
                    // thread. The list itself is not cleared here.
                    _listenerSocket.Close();

                    GC.Collect();
                }
            }
        }

    }
}
