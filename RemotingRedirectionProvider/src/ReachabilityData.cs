using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace RemotingRedirectionProvider
{
    /// <summary>
    /// ReachabilityData holds all the information needed redirect an event to the
    /// Redirector that client uses to do its job. 
    /// </summary>
    public class ReachabilityData
    {
        private string _remoteClientId;
        private string _redirectorUrl;

        private IRedirector _redirectorProxy;

        /// <summary>
        /// Id of the remote client 
        /// </summary>
        public string RemoteClientId
        {
            get
            {
                return this._remoteClientId;
            }
        }

        /// <summary>
        /// Load state from the data store.
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        public static ReachabilityData Load(IChannelDataStore store)
        {
            string redirectorUrl = store["ReachabilityData_RedirectorUrl"] as string;

            if (redirectorUrl == null)
                return null;

            string uniqueClientId = string.Empty;

            if (!string.IsNullOrEmpty((string)store["ReachabilityData_UniqueClientId"]))
            {
                uniqueClientId = (string)store["ReachabilityData_UniqueClientId"];
            }

            return new ReachabilityData(redirectorUrl, uniqueClientId);
        }

        /// <summary>
        /// Save state to the data store.
        /// </summary>
        /// <param name="store"></param>
        public void Save(IChannelDataStore store)
        {
            store["ReachabilityData_RedirectorUrl"] = this._redirectorUrl;

            if (!string.IsNullOrEmpty(this._remoteClientId))
                store["ReachabilityData_UniqueClientId"] = this._remoteClientId;           
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="redirectorUrl"></param>
        public ReachabilityData(string redirectorUrl, string uniqueClientId)
        {
            this._redirectorUrl = redirectorUrl;
            this._remoteClientId = uniqueClientId;  
        }

        public ReachabilityData(string redirectorUrl)
        {
            this._redirectorUrl = redirectorUrl;
        }

        /// <summary>
        /// Redirect a message to the specified instance.
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="oneway"></param>
        /// <param name="headers"></param>
        /// <param name="requestStream"></param>
        /// <param name="responseHeaders"></param>
        /// <param name="responseStream"></param>
        public void RedirectMessage(IMessage msg, bool oneway, ITransportHeaders headers, byte[] requestStream,
                                     out ITransportHeaders responseHeaders, out byte[] responseStream)
        {
            Uri url = new Uri(((IMethodCallMessage)msg).Uri);

            headers["__RequestUri"] = url.AbsolutePath;


            headers["RemoteClientId"] = this._remoteClientId;

            if (this._redirectorProxy == null)
            {
                this._redirectorProxy = Activator.GetObject(typeof(IRedirector), this._redirectorUrl) as IRedirector;
            }

            // This is where actual redirection occurs. This call blocks
            // until the Redirector answers.
            // The call travels as a MethodCall, the serializable message that the Redirector reads.
            this._redirectorProxy.RedirectRequest(new MethodCall(msg), oneway, headers, requestStream, out responseHeaders,
                                                 out responseStream);

        }   
    }
}
