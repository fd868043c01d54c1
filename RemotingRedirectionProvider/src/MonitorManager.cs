/*
 * Keeps the registered remote monitors and forwards redirector server events to each of them.
 * RegisterRedirector must run first: it stores the redirector whose client table GetMonitorProxy
 * reads, and it subscribes the handler that broadcasts to every registered monitor. Monitors are
 * reached through proxies that carry calls over their host client's queues. PingMonitor checks one
 * monitor within a time limit, and the connectivity monitor started here shares the same
 * redirector.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using KnownRemObjects;
using CommModHelpers;
using log4net;
using System.Reflection;
using System.Threading;


namespace RemotingRedirectionProvider
{
    public class MonitorManager : IDisposable
    {
        private static MonitorManager _instance = null;
        private static readonly ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private Redirector _redirector;

        /// <summary>
        /// Maps each monitor id to a MonitorWrapper. Hashtable.Synchronized makes single reads and
        /// writes thread-safe, while enumeration is guarded separately by lock(this).
        /// </summary>
        private Hashtable _remoteEventMonitors;

        private ClientConnectivityMonitor _clientConnMon;

        private MonitorManager()
        {
            this._remoteEventMonitors = Hashtable.Synchronized(new Hashtable());
        }

        public static MonitorManager Instance
        {
            get
            {
                // Locking the type keeps two first callers from each creating an instance.
                lock (typeof(MonitorManager))
                {
                    if (_instance == null)
                    {
                        return _instance = new MonitorManager();
                    }
                    else
                    {
                        return _instance;
                    }
                }
            }
        }

        public Hashtable RemoteEventMonitors
        {
            get
            {
                return this._remoteEventMonitors;
            }
        }

        public ClientConnectivityMonitor ClientConnectivityMonitor
        {
            get
            {
                return this._clientConnMon;
            }
        }
        #region IDisposable Members

        private bool disposed = false;

        public void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!disposed)
            {
                if (disposing)
                {
                    if (this._redirector != null)
                    {
                        this._redirector.Dispose();
                    }

                    if (this._clientConnMon != null)
                    {
                        this._clientConnMon.Dispose();
                    }
                }
                disposed = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
        public void RegisterMonitor(string monitorId)
        {
            // The proxy is null when the monitor's client has not yet pinged the server. The
            // wrapper is still stored under the id and replaces any earlier one.
            IMonitor proxy = GetMonitorProxy(monitorId);

            MonitorWrapper wrapper = new MonitorWrapper(monitorId, proxy);

            this._remoteEventMonitors[monitorId] = wrapper;
        }

        private IMonitor GetMonitorProxy(string monitorId)
        {
            // Reads the redirector set by RegisterRedirector, so calling this before that
            // registration throws a NullReferenceException.
            BRABENOHostClient monitorClient = this._redirector.Clients[monitorId] as BRABENOHostClient;

            if (monitorClient == null)
            {
                // there is no monitor client until it pings the server
                return null;
            }

            // Calls on the returned transparent proxy reach MonitorProxy.Invoke, which queues them
            // for this client with the /Monitor.rem uri.
            return (IMonitor)new MonitorProxy(typeof(IMonitor), "/Monitor.rem", monitorClient).GetTransparentProxy();
        }

        public bool PingMonitor(string monitorId, int pingTimeout)
        {
            IMonitor monitor = this.GetMonitorProxy(monitorId);

            if(monitor == null)
            {
                return false;
            }

            // Exceptions from Ping are logged at debug level and turned into false, so a failing
            // monitor reads as unreachable.
            PingDelegate del = new PingDelegate(delegate()
                                                    {
                                                        try
                                                        {
                                                            return monitor.Ping();
                                                        }
                                                        catch(Exception e)
                                                        {
                                                            if (log.IsDebugEnabled)
                                                                log.Debug("PingDelegate caught exception: " + e.ToString());
                                                        }
                                                        return false;
                                                    });

            FireAndForgetDelegateWrapper wrapper = new FireAndForgetDelegateWrapper();
            IAsyncResult ar = wrapper.Invoke(del, null);
            // The timeout is given in seconds and converted to milliseconds; for example, a
            // pingTimeout of 3 waits at most 3000 ms.
            ar.AsyncWaitHandle.WaitOne(pingTimeout*1000, false);

            // A ping that is still running after the wait counts as failed, and it is not
            // cancelled.
            if (!ar.IsCompleted)
            {
                return false;
            }

            // An exception carried back as the wrapper's result is rethrown as the inner
            // exception.
            if (wrapper.Result is Exception)
            {
                throw new Exception("", wrapper.Result as Exception);
            }

            return (bool)wrapper.Result;
        }

        public void UnregisterMonitor(string monitorId)
        {
            // Takes the same lock as the event handler, so a monitor is not removed in the middle
            // of a broadcast.
            lock (this)
            {
                this._remoteEventMonitors.Remove(monitorId);
            }
        }

        public void RegisterRedirector(Redirector redirector)
        {
            this._redirector = redirector;
            this._redirector.Helper.RedirectorServerEvent += new RedirectorEventHandler(RedirectorServerEventHandler);
        }

        /// <summary>
        /// Requires RegisterRedirector first, since the connectivity monitor is built around the
        /// stored redirector.
        /// </summary>
        public void StartCLientConnectivityMonitor(int pingTimeout, int monitorInterval)
        {
            this._clientConnMon = new ClientConnectivityMonitor(this._redirector, pingTimeout, monitorInterval);
            this._clientConnMon.StartMonitoring();
        }

        private void RedirectorServerEventHandler(MonitorEventArgs args)
        {
            if (!String.IsNullOrEmpty(args.ClientId))
            {
                lock (this)
                {
                    // Copying the keys to an array first lets the loop run over a fixed snapshot
                    // of ids.
                    string[] idList = new string[this._remoteEventMonitors.Keys.Count];
                    this._remoteEventMonitors.Keys.CopyTo(idList, 0);

                    foreach (string id in idList)
                    {
                        MonitorWrapper wrapper = (MonitorWrapper)this._remoteEventMonitors[id];
                        if (wrapper != null)
                        {
                            try
                            {
                                // Any failure from one monitor is ignored so the rest still
                                // receive the event, including a null proxy for a monitor
                                // registered before its client pinged.
                                wrapper.MonitorProxy.EventNotify(args);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        private delegate bool PingDelegate();


    }
}
