/*
 * Relays remoting calls from senders to listener clients that poll this server. Each listener is
 * keyed by its principal name and gets a BRABENOHostClient in a synchronized Hashtable, which
 * holds its request, ping and response queues. Listeners block in GetNextRequest or
 * GetNextPingRequest, which create their entry on the first call, and they post results back
 * through ReturnResponse. RedirectRequest pings the target through the helper, enqueues the
 * wrapped message and, unless the call is one-way, waits for the response with the same request
 * Id. The constructor reads the timeouts from app settings and rejects listener timeouts longer
 * than the matching message timeouts.
 */
namespace RemotingRedirectionProvider
{
    using System;
    using System.Collections;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Lifetime;
    using System.Runtime.Remoting.Messaging;
    using System.Threading;
    using System.Configuration;
    using KnownRemObjects;
    using log4net;
    using CommModHelpers;
    using RemotingSecurityProvider;
    using System.Security;
    using System.Net.Sockets;

    public class Redirector : MarshalByRefObject, IRedirector
    {
        #region private vars
        public static readonly ILog log = LogHelper.BrabenoLog.Instance.Log("RemotingRedirectionProvider");
        private RedirectorHelper _helper;
        /// <summary>
        /// Maps a listener's username to its BRABENOHostClient. The synchronized wrapper makes each
        /// single call thread-safe, but check-then-add sequences and enumeration still take
        /// SyncRoot.
        /// </summary>
        private Hashtable _brabenoHostClients = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Never assigned in this class, so it stays false: Ping and EchoMessage traffic is left
        /// out of the request and response logging.
        /// </summary>
        private bool logPingMessage = false;
        private bool disposed = false;
        private int _pingListenerTimeoutInSeconds;
        private double _requestListenerTimeoutInMinutes;
        private double _pingMessageTimeoutInMinutes;
        private double _requestMessageTimeoutInMinutes;
        /// <summary>
        /// Signature of the lambda that PingSelf runs through FireAndForgetDelegateWrapper, so that
        /// its wait can be bounded.
        /// </summary>
        private delegate bool PingDelegate();
        #endregion

        public Redirector()
        {
            // The helper receives this instance, so helper calls such as PingBRABENOClient and
            // RemoveClientSlot work against the same client table.
            _helper = new RedirectorHelper(this);

            // Registration happens before any setting is parsed, so the redirector is already
            // registered with MonitorManager even if a later parse throws and construction fails.
            MonitorManager.Instance.RegisterRedirector(this);
            // A missing key gives null to bool.Parse or int.Parse, which throws, so every setting
            // read here is required.
            var enableClientMonitoring = bool.Parse(System.Configuration.ConfigurationManager.AppSettings["EnableClientMonitoring"]);
            var timeInterval = int.Parse(System.Configuration.ConfigurationManager.AppSettings["ClientMonitoringInterval"]);
            _pingListenerTimeoutInSeconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PingListenerTimeoutInSeconds"]);
            if (enableClientMonitoring)
            {
                MonitorManager.Instance.StartCLientConnectivityMonitor(this._pingListenerTimeoutInSeconds, timeInterval);
            }

            _requestListenerTimeoutInMinutes = double.Parse(System.Configuration.ConfigurationManager.AppSettings["RequestListenerTimeoutInMinutes"]);
            // The ping message timeout is configured in seconds but stored in minutes so it can be
            // compared and fed to TimeSpan.FromMinutes later. For example, 90 seconds is stored as
            // 1.5.
            _pingMessageTimeoutInMinutes = TimeSpan.FromSeconds(double.Parse(System.Configuration.ConfigurationManager.AppSettings["PingMessageTimeoutInSeconds"])).TotalMinutes;
            _requestMessageTimeoutInMinutes = double.Parse(System.Configuration.ConfigurationManager.AppSettings["RequestMessageTimeoutInMinutes"]);

            // This check keeps the validity window given to each queued ping at least as long as
            // RedirectRequest waits for its answer. For example, a 120 s listener timeout (2 min)
            // against a 60 s message timeout (1 min) fails the check and throws.
            if (TimeSpan.FromSeconds(_pingListenerTimeoutInSeconds).TotalMinutes > _pingMessageTimeoutInMinutes)
            {
                throw new Exception("PingListenerTimeout cannot be greater than PingMessageTimeout");
            }

            // The same rule applies to ordinary requests, with both settings already in minutes.
            if (_requestListenerTimeoutInMinutes > _requestMessageTimeoutInMinutes)
            {
                throw new Exception("RequestListenerTimeout cannot be greater than RequestMessageTimeout");
            }
        }

        /// <summary>
        /// Override method to make object live forever
        /// </summary>
        /// <returns>null for infinite lifetime</returns>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Runs only once, guarded by disposed. It disposes the helper and every registered client
        /// but leaves them in the table.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this._helper.Dispose();
                    // Enumerating a Hashtable is not thread-safe even through the synchronized
                    // wrapper. Holding SyncRoot keeps the lazy-add paths in GetNextRequest and
                    // GetNextPingRequest, which take the same lock, from changing the table during
                    // the loop.
                    lock (this._brabenoHostClients.SyncRoot)
                    {
                        foreach (string key in this._brabenoHostClients.Keys)
                        {
                            ((BRABENOHostClient)this._brabenoHostClients[key]).Dispose();
                        }
                    }
                }

                this.disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Returns the live table itself, not a snapshot, so callers share its locking rules.
        /// </summary>
        public Hashtable Clients
        {
            get { return _brabenoHostClients; }
        }

        public RedirectorHelper Helper
        {
            get { return _helper; }
        }

        /// <summary>
        /// Monitor is attaching to this instance of the Redirector
        /// </summary>
        public void AttachMonitor()
        {
            var userName = SecurityHelper.GetClientUsername();

            // Only callers in the "monitor" role pass. Everyone else gets a SecurityException
            // before MonitorManager is touched.
            if (!SecurityHelper.ClientIsInRole("monitor")) { throw new SecurityException(string.Format("Client \"{0}\" is not authorized to perform requested action \"{1}\" on server.", userName, "AttachMonitor")); }

			MonitorManager.Instance.RegisterMonitor(userName);
            
            var logMessage = string.Format("Remote monitor \"{0}\" has been attached and registered with server..", userName);
            if (log.IsDebugEnabled) { log.Debug(logMessage); }
            _helper.Log(new MonitorEventArgs("Monitor", logMessage));
        }

        /// <summary>
        /// Monitor is detaching from this instance of the Redirector
        /// </summary>
        public void DetachMonitor()
        {
            var userName = SecurityHelper.GetClientUsername();

            if (!SecurityHelper.ClientIsInRole("monitor")) { throw new SecurityException(string.Format("Client \"{0}\" is not authorized to perform requested action \"{1}\" on server.", userName, "DetachMonitor")); }

			MonitorManager.Instance.UnregisterMonitor(userName);

            // This runs after UnregisterMonitor and removes any listener entry under the monitor's
            // own username. It also demands the "any" or "removeAsListener" right, so a refusal
            // throws only after the monitor has already been unregistered.
            RevokeDestinationSlot();

            var logMessage = string.Format("Remote monitor \"{0}\" has been detached and unregistered with server..", userName);
            if (log.IsDebugEnabled) { log.Debug(logMessage); }
            _helper.Log(new MonitorEventArgs("Monitor", logMessage));
        }

        /// <summary>
        /// Does no authorization or lookup; a caller that gets true back has reached this server
        /// object.
        /// </summary>
        public bool Ping()
        {
            return true;
        }

        /// <summary>
        /// Reads thread counts from the named client's request and ping queues. An unknown id
        /// raises NullReferenceException carrying the id, rather than returning an empty DTO.
        /// </summary>
        public BRABENOClientStatsDTO GetBRABENOClientStatistics(string brabenoClientId)
        {
            var loggedInUser = SecurityHelper.GetClientUsername(); // The brabeno client hostname iis the identity - what if same client is load balanced??
            var client = _brabenoHostClients[brabenoClientId] as BRABENOHostClient;
            if (client == null)
            {
                throw new NullReferenceException(string.Format("Client \"{0}\" was not found on server.", brabenoClientId));
            }

            return new BRABENOClientStatsDTO()
            {
                ListenerThreads = client.RequestQueue.ListenerThreads, ActiveListenerThreads = client.RequestQueue.ActiveThreads,
                PingThreads = client.PingRequestQueue.ListenerThreads, ActivePingThreads = client.PingRequestQueue.ActiveThreads
            };
        }

        /// <summary>
        /// Same as the overload above, but keyed by the caller's own username.
        /// </summary>
        public BRABENOClientStatsDTO GetBRABENOClientStatistics()
        {
            var loggedInUser = SecurityHelper.GetClientUsername(); // The brabeno client hostname iis the identity - what if same client is load balanced??
            var client = _brabenoHostClients[loggedInUser] as BRABENOHostClient;
            if (client == null)
            {
                throw new NullReferenceException(string.Format("Client \"{0}\" was not found on server.", loggedInUser));
            }

            return new BRABENOClientStatsDTO()
            {
                ListenerThreads = client.RequestQueue.ListenerThreads,
                ActiveListenerThreads = client.RequestQueue.ActiveThreads,
                PingThreads = client.PingRequestQueue.ListenerThreads,
                ActivePingThreads = client.PingRequestQueue.ActiveThreads
            };
        }

        /// <summary>
        /// For use on client side
        /// </summary>
        public int GetActiveRequestListeners()
        {
            var loggedInUser = SecurityHelper.GetClientUsername(); // The brabeno client hostname iis the identity - what if same client is load balanced??

            if (!SecurityHelper.ClientIsAuthorized("receiveRequests"))
            {
                throw new SecurityException(string.Format("User \"{0}\" do not have the rights to perform requested action on server.", loggedInUser));
            }
            BRABENOHostClient client = _brabenoHostClients[loggedInUser] as BRABENOHostClient;
            if (client == null)
            {
                throw new NullReferenceException(string.Format("Client \"{0}\" was not found on server.", loggedInUser));
            }

            // Counts only threads currently waiting on the ordinary request queue, not on the ping
            // queue.
            return client.RequestQueue.ActiveThreads;
        }

        /// <summary>
        /// since all threads are shared through URI, it's no use to simply release one thread (since we don't know which thread that will respond).
        /// This method releases all threads listening on queue and shuts the queue down.
        /// This method should be used with care and making sure all connection information have been updated in correct order before invoked.
        /// </summary>
        public void RevokeRequestListeners()
        {
            var loggedInUser = SecurityHelper.GetClientUsername(); // The brabeno client hostname iis the identity - what if same client is load balanced??
            if (!SecurityHelper.ClientIsAuthorized("receiveRequests"))
            {
                throw new SecurityException(string.Format("User \"{0}\" do not have the rights to perform requested action on server.", loggedInUser));
            }

            BRABENOHostClient client = _brabenoHostClients[loggedInUser] as BRABENOHostClient;
            if (client == null)
            {
                throw new NullReferenceException(string.Format("Client \"{0}\" was not found on server.", loggedInUser));
            }
            // The queue's WaitDequeueEnterHandle is held for the release, the two-second sleep and
            // the reset of ReleaseThreads, so any code that locks the same object waits out the
            // whole release phase. The sleep gives released listeners time to leave before
            // ReleaseThreads is set back to false.
            lock (client.RequestQueue.WaitDequeueEnterHandle)
            {
                client.RequestQueue.ReleaseAllThreads();
                System.Threading.Thread.Sleep(2000);
                client.RequestQueue.ReleaseThreads = false;

                if (log.IsDebugEnabled) { log.Debug("RequestListeners: " + client.RequestQueue.ListenerThreads); }
            }
        }

        /// <summary>
        /// Releases a single thread listening on redirection web service for client
        /// </summary>
        public void RevokeRequestListener()
        {
            var loggedInUser = SecurityHelper.GetClientUsername(); // The brabeno client hostname iis the identity - what if same client is load balanced??
            if (!SecurityHelper.ClientIsAuthorized("receiveRequests"))
            {
                throw new SecurityException(string.Format("User \"{0}\" do not have the rights to perform requested action on server.", loggedInUser));
            }

            BRABENOHostClient client = _brabenoHostClients[loggedInUser] as BRABENOHostClient;
            if (client == null)
            {
                throw new NullReferenceException(string.Format("Client \"{0}\" was not found on server.", loggedInUser));
            }
            // A null entry wakes exactly one waiting listener. Its GetNextRequest then returns
            // null and logs the disconnect.
            client.RequestQueue.Enqueue(null);
            if (log.IsDebugEnabled) { log.Debug("RequestListeners: " + client.RequestQueue.ListenerThreads); }
        }

        public bool PingSelf(int timeoutInSeconds)
        {
            var remoteClientId = SecurityHelper.GetClientUsername(); // The brabeno client hostname iis the identity - what if same client is load balanced??

            if (!SecurityHelper.ClientIsAuthorized("receiveRequests"))
            {
                throw new SecurityException(string.Format("User \"{0}\" do not have the rights to perform requested action on server.", remoteClientId));
            }

            var proxy = _helper.GetBRABENOClientProxy(remoteClientId);
            // With no proxy for the caller there is nothing to ping, so this reports false instead
            // of throwing.
            if (proxy == null) { return false; }

            // The lambda turns any exception from proxy.Ping into a logged false. Its elapsed-time
            // logging shows how long the remote call ran before it failed.
            PingDelegate del = new PingDelegate(() =>
            {
                var start = DateTime.Now;
                try
                {
                    return proxy.Ping();
                }
                catch (System.Net.Sockets.SocketException sockEx)
                {
                    var timeElapsed = DateTime.Now.Subtract(start);
                    if (log.IsDebugEnabled) { log.Debug("SocketException after " + timeElapsed.TotalSeconds + " seconds: " + sockEx.ToString()); }
                }
                catch (Exception ex)
                {
                    var timeElapsed = DateTime.Now.Subtract(start);
                    if (log.IsDebugEnabled) { log.Debug("Exception after " + timeElapsed.TotalSeconds + " seconds: " + ex.ToString()); }
                }
                return false;
            });

            var invoker = new FireAndForgetDelegateWrapper();
            var asyncresult = invoker.Invoke(del, null);

            // Waits at most timeoutInSeconds. For example, with 5 and a ping that takes 8 seconds,
            // IsCompleted is false and the method returns false; nothing here cancels the ping
            // still running.
            asyncresult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(timeoutInSeconds), false);
            if (!asyncresult.IsCompleted)
            {
                return false;
            }
            else
            {
                // Result can carry an Exception instead of a bool. Any exception other than
                // TimeoutException is rethrown to the remote caller, and a null Result would make
                // the unboxing cast below throw.
                if (invoker.Result != null && invoker.Result is Exception)
                {
                    if (invoker.Result is TimeoutException) // A TimeoutException maybe returned here meaning that ping on remote client timed out.
                    {
                        return false;
                    }
                    else
                    {
                        throw (Exception)invoker.Result;
                    }
                }
                else
                {
                    return (bool)invoker.Result;
                }
            }
        }

        public bool RefreshRequestListeners(int timeoutInSeconds)
        {
            var loggedInUser = SecurityHelper.GetClientUsername(); // The brabeno client hostname iis the identity - what if same client is load balanced??

            if (!SecurityHelper.ClientIsAuthorized("receiveRequests"))
            {
                throw new SecurityException(string.Format("User \"{0}\" do not have the rights to perform requested action on server.", loggedInUser));
            }

            // The authorization check is the only work done here; the helper does the refresh for
            // the caller's own entry.
            return _helper.RefreshRequestListenerConnection(loggedInUser, timeoutInSeconds);
        }

        public RequestMessageWrapper GetNextRequest()
        {
            // Default wait of 10 minutes before the timeout handling below applies.
            double timeoutInMinutes = 10;
            return GetNextRequest(timeoutInMinutes);
        }

        public RequestMessageWrapper GetNextRequest(double timeoutInMinutes)
        {
            var loggedInUser = SecurityHelper.GetClientUsername(); // The brabeno client hostname iis the identity - what if same client is load balanced??

            if (!SecurityHelper.ClientIsAuthorized("receiveRequests"))
            {
                throw new SecurityException(string.Format("User \"{0}\" do not have the rights to perform requested action on server.", loggedInUser));
            }

            string log_msg = string.Empty;

            RequestMessageWrapper request = null;
            BRABENOHostClient client = null;

            // Double-checked creation: a fast unlocked read, then a re-read under SyncRoot. This
            // way two simultaneous first calls from one user create a single entry, since
            // Hashtable.Add would throw on the duplicate key.
            client = _brabenoHostClients[loggedInUser] as BRABENOHostClient;
            if (client == null)
            {
                lock (_brabenoHostClients.SyncRoot)
                {
                    client = _brabenoHostClients[loggedInUser] as BRABENOHostClient;
                    if (client == null)
                    {
                        var macAddress = SecurityHelper.GetCustomIdentity().MacAddress;
                        // The MAC address from the custom identity is bound to the entry at
                        // creation, so an entry is never created without one.
                        if (string.IsNullOrEmpty(macAddress)) { throw new SecurityException("Invalid MacAddress provided from client" + loggedInUser); }
                        client = new BRABENOHostClient(loggedInUser, macAddress);
                        _brabenoHostClients.Add(loggedInUser, client);

                        log_msg = string.Format("Client \"{0}\" has connected", loggedInUser);
                        if (log.IsDebugEnabled) { log.Debug(log_msg); }
                        _helper.Log(new MonitorEventArgs(loggedInUser, log_msg));
                    }
                }
            }
            // Binds a username to the first MAC address that registered it. For example, if
            // "hostA" registered with one MAC, a later caller named "hostA" with a different MAC
            // is refused even though its credentials passed.
            if (!client.MacAddress.Equals(SecurityHelper.GetCustomIdentity().MacAddress))
            {
                throw new SecurityException(string.Format("Another client with ID \"{0}\" is already logged in.", loggedInUser));
            }

            try
            {
                // Blocks the remoting thread for up to timeoutInMinutes; for example, 10 waits up
                // to 10 minutes.
                request = client.RequestQueue.Dequeue(TimeSpan.FromMinutes(timeoutInMinutes));
            }
            catch (TimeoutException timeOutEx)
            {
                if (log.IsDebugEnabled) { log.Debug("Aborting thread after GetNextRequest caught exception: " + timeOutEx.ToString()); }
                // Aborting raises ThreadAbortException on this call's thread, so a timed-out wait
                // ends the call with that exception instead of returning null. Null is kept to
                // mean disconnect.
                Thread.CurrentThread.Abort();
            }

            if (request != null)
            {
                // This reduces to "log unless logPingMessage is false and the method is Ping or
                // EchoMessage". With the flag false, a "GetData" request is logged and a "Ping"
                // request is not.
                if ((!logPingMessage && request._methodName != "Ping" && request._methodName != "EchoMessage") || logPingMessage)
                {
                    log_msg = string.Format("Client \"{0}\" has received a request \"{1}\".", loggedInUser, request._methodName);
                    // The debug line is skipped for monitor-role callers, but the monitor event is
                    // still raised.
                    if (log.IsDebugEnabled && !SecurityHelper.ClientIsInRole("monitor")) { log.Debug(log_msg); }
                    _helper.Log(new MonitorEventArgs(loggedInUser, log_msg));
                }
            }
            else
            {
                // A null request, such as the one RevokeRequestListener enqueues, is passed to the
                // listener as null so it can stop polling.
                log_msg = string.Format("Client \"{0}\" request listener is being disconnected", loggedInUser);
                if (log.IsDebugEnabled) { log.Debug(log_msg); }
                _helper.Log(new MonitorEventArgs(loggedInUser, log_msg));
            }


            return request;
        }

        public RequestMessageWrapper GetNextPingRequest()
        {
            double timeoutInMinutes = 10;
            return GetNextPingRequest(timeoutInMinutes);
        }

        /// <summary>
        /// Mirrors GetNextRequest, including lazy registration and the MAC check, but reads the
        /// separate ping queue. Ping traffic thus never waits behind ordinary requests, and
        /// delivered pings are not logged.
        /// </summary>
        public RequestMessageWrapper GetNextPingRequest(double timeoutInMinutes)
        {
            var loggedInUser = SecurityHelper.GetClientUsername(); // The brabeno client hostname iis the identity - what if same client is load balanced??

            if (!SecurityHelper.ClientIsAuthorized("receiveRequests"))
            {
                throw new SecurityException(string.Format("User \"{0}\" do not have the rights to perform requested action on server.", loggedInUser));
            }

            string log_msg;

            RequestMessageWrapper request = null;
            BRABENOHostClient client = null;

            client = _brabenoHostClients[loggedInUser] as BRABENOHostClient;
            if (client == null)
            {
                lock (_brabenoHostClients.SyncRoot)
                {
                    client = _brabenoHostClients[loggedInUser] as BRABENOHostClient;
                    if (client == null)
                    {
                        var macAddress = SecurityHelper.GetCustomIdentity().MacAddress;
                        if (string.IsNullOrEmpty(macAddress)) { throw new SecurityException("Invalid MacAddress provided from client" + loggedInUser); }
                        client = new BRABENOHostClient(loggedInUser, macAddress);
                        _brabenoHostClients.Add(loggedInUser, client);

                        log_msg = string.Format("Client \"{0}\" has connected", loggedInUser);
                        if (log.IsDebugEnabled) { log.Debug(log_msg); }
                        _helper.Log(new MonitorEventArgs(loggedInUser, log_msg));
                    }
                }
            }
            if (!client.MacAddress.Equals(SecurityHelper.GetCustomIdentity().MacAddress))
            {
                throw new SecurityException(string.Format("Another client with ID \"{0}\" is already logged in.", loggedInUser));
            }

            try
            {
                request = client.PingRequestQueue.Dequeue(TimeSpan.FromMinutes(timeoutInMinutes));
            }
            catch (TimeoutException)
            {
                // Same abort-on-timeout rule as GetNextRequest, without logging the exception.
                Thread.CurrentThread.Abort();
            }

            if (request == null)
            {
                log_msg = string.Format("Client \"{0}\" ping listener is being disconnected", loggedInUser);
                if (log.IsDebugEnabled) { log.Debug(log_msg); }
                _helper.Log(new MonitorEventArgs(loggedInUser, log_msg));
            }
            return request;
        }

        public void ReturnResponse(ResponseMessageWrapper response)
        {
            var loggedInUser = SecurityHelper.GetClientUsername(); // The brabeno client hostname iis the identity - what if same client is load balanced??

            string log_msg;
            // Uses the same logging filter as GetNextRequest, here applied to the method name
            // carried by the response.
            if ((!logPingMessage && response._methodName != "Ping" && response._methodName != "EchoMessage") || logPingMessage)
            {

                log_msg = string.Format("Client \"{0}\" has returned a response from method \"{1}\" to requestor \"{2}\".", loggedInUser, response._methodName, response._requestor);
                if (log.IsDebugEnabled && !SecurityHelper.ClientIsInRole("monitor")) { log.Debug(log_msg); }
                _helper.Log(new MonitorEventArgs(loggedInUser, response._requestor, log_msg));
            }

            // If the caller has no entry, for instance after RevokeDestinationSlot, the response
            // is dropped without an error.
            var client = _brabenoHostClients[loggedInUser] as BRABENOHostClient;

            if (client != null)
            {
                // Routing follows RedirectRequest: only "Ping" responses go to the ping response
                // queue where the sender waits, while EchoMessage and everything else use the
                // ordinary response queue.
                if (response._methodName.Equals("Ping"))
                {
                    client.PingResponseQueue.Enqueue(response);
                }
                else
                {
                    client.ResponseQueue.Enqueue(response);
                }
            }
        }

        public void RevokeDestinationSlot()
        {
            var client = SecurityHelper.GetClientUsername(); // The brabeno client hostname or mac-address is the identity - what if same client is load balanced??
            // Passing either right is enough. The slot removed is always the caller's own, since
            // the key comes from the caller's username.
            if (!SecurityHelper.ClientIsAuthorized("any") && !SecurityHelper.ClientIsAuthorized("removeAsListener"))
            {
                throw new SecurityException(string.Format("User \"{0}\" do not have the rights to perform requested action \"{1}\" on server.", client, "RevokeDestinationSlot"));
            }

            string log_msg;

            log_msg = string.Format("RevokeDestinationSlot has been invoked for client \"{0}\" by \"{1}\"", client, SecurityHelper.GetClientUsername());
            if (log.IsDebugEnabled) { log.Debug(log_msg); }
            _helper.Log(new MonitorEventArgs(client, log_msg));

            BRABENOHostClient brabenoClient = _brabenoHostClients[client] as BRABENOHostClient;
            if (brabenoClient == null)
            {
                log_msg = string.Format("Unable to revoke destination slot. Client \"{0}\" is not connected", client);
            }
            else
            {
                // The entry is removed before the client is disposed, so lookups no longer find
                // the disposed client. A later GetNextRequest from the same user creates a fresh
                // entry.
                _brabenoHostClients.Remove(client);
                brabenoClient.Dispose();

                log_msg = string.Format("Client \"{0}\" has been removed as a listener from redirection server", client);
            }
            if (log.IsDebugEnabled) { log.Debug(log_msg); }
            _helper.Log(new MonitorEventArgs(client, log_msg));
        }

        public void RedirectRequest(
           IMessage msg,
           bool oneway,
           ITransportHeaders requestHeaders,
           byte[] requestStream,
           out ITransportHeaders responseHeaders,
           out byte[] responseStream)
        {
            //1. Check for permission to redirect
            string loggedInUser = SecurityHelper.GetClientUsername();
            // Refused senders get a remoting exception response built from the request stream
            // rather than a thrown exception, so the out parameters are still assigned.
            if (!SecurityHelper.ClientIsAuthorized("sendRequests"))
            {
                RemotingHelper.CreateExceptionResponse(string.Format("User \"{0}\" is not authorized to send requests via this server", SecurityHelper.GetClientUsername()), requestStream, out responseHeaders, out responseStream);
                return;
            }

            // 2. Find "RemoteClientId" header in the requestHeaders
            string remoteClientId = (string)requestHeaders["RemoteClientId"];

            // msg must be a MethodCall; the cast throws otherwise, before any queue is touched.
            string log_msg = string.Format("Request \"{0}\" received for client \"{1}\" from \"{2}\"",
                                                ((MethodCall)msg).MethodName,
                                                remoteClientId,
                                                loggedInUser);

            if (log.IsDebugEnabled) { log.Debug(log_msg); }
            _helper.Log(new MonitorEventArgs(remoteClientId, log_msg));


            // A liveness ping to the target comes before enqueueing, bounded by the ping listener
            // timeout, so requests are not queued for a listener that has gone silent.
            if (_helper.PingBRABENOClient(remoteClientId, _pingListenerTimeoutInSeconds))
            {
                var client = _brabenoHostClients[remoteClientId] as BRABENOHostClient;


                log_msg = string.Format("Enqueuing request for client \"{0}\"", remoteClientId);

                if (log.IsDebugEnabled) { log.Debug(log_msg); }
                _helper.Log(new MonitorEventArgs(remoteClientId, log_msg));

                RequestMessageWrapper request = null;

                var method = ((MethodCall)msg).MethodName;
                ResponseMessageWrapper response = null;
                try
                {
                    // Ping calls take the ping queues and always wait for their response, even
                    // when oneway is true. For other calls the wait happens below, and only when
                    // oneway is false.
                    if (method.Equals("Ping"))
                    {
                        // Validity runs from enqueue time. For example,
                        // PingMessageTimeoutInSeconds 60 gives now plus 1 minute.
                        var validTime = DateTime.Now + TimeSpan.FromMinutes(_pingMessageTimeoutInMinutes);

                        request = new RequestMessageWrapper(msg, requestHeaders, requestStream, Thread.CurrentPrincipal, oneway, validTime);
                        client.PingRequestQueue.Enqueue(request);

                        response = client.PingResponseQueue.DequeueById(request.Id, _pingListenerTimeoutInSeconds);
                    }
                    else
                    {
                        var validTime = DateTime.Now + TimeSpan.FromMinutes(_requestMessageTimeoutInMinutes);

                        request = new RequestMessageWrapper(msg, requestHeaders, requestStream, Thread.CurrentPrincipal, oneway, validTime);
                        client.RequestQueue.Enqueue(request);
                    }

                    if (!oneway)
                    {
                        // Converts the request listener timeout to whole seconds; 2.5 minutes
                        // becomes 150.
                        var timeOutInSeconds = Convert.ToInt32(TimeSpan.FromMinutes(_requestListenerTimeoutInMinutes).TotalSeconds);
                        // A Ping that already has its response skips this second wait. Other calls
                        // wait here for the response with their own request Id.
                        response = response ?? client.ResponseQueue.DequeueById(request.Id, timeOutInSeconds);

                        log_msg = string.Format("Response received from Client \"{0}\". Returning response to requestor \"{1}\"", remoteClientId, loggedInUser);
                        if (log.IsDebugEnabled) { log.Debug(log_msg); }
                        _helper.Log(new MonitorEventArgs(remoteClientId, log_msg));

                        responseHeaders = response._responseHeaders;
                        responseStream = response._responseStream;
                    }
                    else
                    {
                        // One-way calls return no response data and never wait on the response
                        // queue.
                        responseHeaders = null;
                        responseStream = null;
                    }
                }
                catch (TimeoutException timeOutEx)
                {
                    // Only TimeoutException, from either wait, becomes an exception response to
                    // the sender; any other exception propagates.
                    if (log.IsDebugEnabled) { log.Debug("RedirectRequest caught exception: " + timeOutEx.ToString()); }
                    RemotingHelper.CreateExceptionResponse(string.Format("The request \"{0}\" to client \"{1}\" has timed out. No response was returned within the given timelimit.", method, remoteClientId), requestStream, out responseHeaders, out responseStream);
                }
            }
            else
            {

                log_msg = string.Format("Client \"{0}\" is currently not listening on server", remoteClientId);
                if (log.IsDebugEnabled) { log.Debug(log_msg); }
                _helper.Log(new MonitorEventArgs(remoteClientId, log_msg));

                // The slot is dropped before replying, so the target must call GetNextRequest or
                // GetNextPingRequest again to be registered anew.
                _helper.RemoveClientSlot(remoteClientId);

                RemotingHelper.CreateExceptionResponse(string.Format("Client \"{0}\" is currently not listening on server", remoteClientId), requestStream, out responseHeaders, out responseStream);
            }
        }
    }
}
