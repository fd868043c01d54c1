/*
 * Holds plain transport settings as get/set properties with no validation; only the monitoring
 * interval (60) and initial connection attempts (4) start non-zero, others start at zero, null or
 * false.
 */
namespace SoapRemotingRedirector
{
    /// <summary>
    /// Soap transport options
    /// </summary>
    public class SoapRemotingRedirectorTransportOptions
    {
        /// <summary>
        /// Stays 0 until set; nothing here enforces a positive count.
        /// </summary>
        private int _numberOfThreads;
        /// <summary>
        /// Null until set; no URL format check is made.
        /// </summary>
        private string _redirectorUrl;
        private int _timeToBeReplied;
        /// <summary>
        /// Stays 60 even while EnableRedirectorMonitoring is false; the two fields are independent.
        /// </summary>
        private int _redirectorMonitoringInterval = 60;
        /// <summary>
        /// Defaults to 4; the setter accepts any value, including zero or negative.
        /// </summary>
        private int _initialConnectionAttempts = 4;
        private bool _enableRedirectorMonitoring;
        private bool _sendDisconnectedMail;

        public int NumberOfThreads
        {
            get { return _numberOfThreads; }
            set { _numberOfThreads = value; }
        }

        public string RedirectorUrl
        {
            get { return _redirectorUrl; }
            set { _redirectorUrl = value; }
        }

        public int TimeToBeReplied
        {
            get { return _timeToBeReplied; }
            set { _timeToBeReplied = value; }
        }

        public bool EnableRedirectorMonitoring
        {
            get { return _enableRedirectorMonitoring; }
            set { _enableRedirectorMonitoring = value; }
        }

        public int RedirectorMonitoringInterval
        {
            get { return _redirectorMonitoringInterval; }
            set { _redirectorMonitoringInterval = value; }
        }

        public bool SendDisconnectedMail
        {
            get { return _sendDisconnectedMail; }
            set { _sendDisconnectedMail = value; }
        }

        public int InitialConnectionAttempts
        {
            get { return _initialConnectionAttempts; }
            set { _initialConnectionAttempts = value; }
        }

    }
}
