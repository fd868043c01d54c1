/*
 * Pairs a monitor id with the IMonitor proxy used to reach it. MonitorManager stores these keyed
 * by the id and calls EventNotify through the proxy.
 */
using KnownRemObjects;

namespace RemotingRedirectionProvider
{
    public class MonitorWrapper
    {
        /// <summary>
        /// Null when the monitor was registered before its client had pinged the server.
        /// </summary>
        private IMonitor _monitorProxy;
        private string _monitorId;

        public MonitorWrapper(string monitorId, IMonitor proxy)
        {
            this._monitorId = monitorId;
            this._monitorProxy = proxy;
        }

        #region Properties

        public IMonitor MonitorProxy
        {
            get
            {
                return this._monitorProxy;
            }
            set
            {
                this._monitorProxy = value;
            }
        }

        public string MonitorId
        {
            get
            {
                return this._monitorId;
            }
            set
            {
                this._monitorId = value;
            }
        }
        #endregion
    }
}
