/*
 * Turns calls on a monitor's transparent proxy into queued request messages for one host client
 * and waits for the matching response. Invoke serializes the call, wraps it with a time-to-live
 * and puts it on the client's ping or request queue. It then takes the response with the same id
 * from the paired response queue and deserializes it into the return message. Timeouts come from
 * application settings read in the constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using KnownRemObjects;

namespace RemotingRedirectionProvider
{
    public class MonitorProxy : RealProxy
    {
        private string _url;
        private BRABENOHostClient _monitorClient;
        /// <summary>
        /// These defaults are replaced by the configuration values read in the constructor.
        /// </summary>
        private double _requestMessageTimeoutInMinutes = 10.0;
        private double _pingMessageTimeoutInSeconds = 2.0;
        private int _pingListenerTimeoutInSeconds = 10;
        private double _requestListenerTimeoutInMinutes = 5.0;

        #region Public methods

        public MonitorProxy(Type type, string url, BRABENOHostClient monitorClient)
            : base(type)
        {
            this._url = url;
            this._monitorClient = monitorClient;
            // Each of the four settings must be present and parse as a number, or construction
            // throws.
            this._pingListenerTimeoutInSeconds = int.Parse(System.Configuration.ConfigurationManager.AppSettings["PingListenerTimeoutInSeconds"]) ;
            this._requestListenerTimeoutInMinutes = double.Parse(System.Configuration.ConfigurationManager.AppSettings["RequestListenerTimeoutInMinutes"]);
            this._pingMessageTimeoutInSeconds = double.Parse(System.Configuration.ConfigurationManager.AppSettings["PingMessageTimeoutInSeconds"]);
            this._requestMessageTimeoutInMinutes = double.Parse(System.Configuration.ConfigurationManager.AppSettings["RequestMessageTimeoutInMinutes"]);

            // The listener wait may not exceed the message lifetime. For example, a 10-second ping
            // listener timeout with a 2-second ping message timeout throws.
            if (this._pingListenerTimeoutInSeconds > this._pingMessageTimeoutInSeconds)
            {
                throw new Exception("PingListenerTimeout cannot be greater than PingMessageTimeout");
            }
            if (this._requestListenerTimeoutInMinutes > this._requestMessageTimeoutInMinutes)
            {
                throw new Exception("RequestListenerTimeout cannot be greater than RequestMessageTimeout");
            }

        }

        public override IMessage Invoke(IMessage msg)
        {
            // Setting __Uri before serialization makes the request target this proxy's url.
            msg.Properties["__Uri"] = this._url;
       
            MemoryStream requestStream = new MemoryStream();
            CommModHelpers.RemotingHelper.SerializeBinaryRequestMessage(requestStream, msg);

            BaseTransportHeaders requestHeaders = new BaseTransportHeaders();

            requestHeaders.ContentType = "application/octet-stream";
            requestHeaders.RequestUri = this._url;

            byte[] reqStream = requestStream.ToArray();

            RequestMessageWrapper wrapper = null;

            string methodName = (string)msg.Properties["__MethodName"];          

            ResponseMessageWrapper responseWrapper = null;
       
            // Ping uses its own pair of queues. EchoMessage uses the request queues but the ping
            // timeouts, and every other method gets the longer request timeouts.
            if (methodName.Equals("Ping"))
            {
                // The time-to-live is an absolute local time that travels with the wrapper.
                DateTime ttl = DateTime.Now + TimeSpan.FromSeconds(this._pingMessageTimeoutInSeconds);
                wrapper = new RequestMessageWrapper(msg, requestHeaders, reqStream, Thread.CurrentPrincipal, false, ttl);

                this._monitorClient.PingRequestQueue.Enqueue(wrapper);                
                // Waits up to the listener timeout, in seconds, for the response whose id matches
                // this request.
                responseWrapper = this._monitorClient.PingResponseQueue.DequeueById(wrapper.Id, this._pingListenerTimeoutInSeconds);
             
            }
            else if (methodName.Equals("EchoMessage"))
            {
                DateTime ttl = DateTime.Now + TimeSpan.FromSeconds(this._pingMessageTimeoutInSeconds);
                wrapper = new RequestMessageWrapper(msg, requestHeaders, reqStream, Thread.CurrentPrincipal, false, ttl);

                this._monitorClient.RequestQueue.Enqueue(wrapper);                
                responseWrapper = this._monitorClient.ResponseQueue.DequeueById(wrapper.Id, this._pingListenerTimeoutInSeconds);

            }
            else
            {
                DateTime ttl = DateTime.Now + TimeSpan.FromMinutes(_requestMessageTimeoutInMinutes);
                wrapper = new RequestMessageWrapper(msg, requestHeaders, reqStream, Thread.CurrentPrincipal, false, ttl);                
                this._monitorClient.RequestQueue.Enqueue(wrapper);                
                // The minute setting is converted to whole seconds: 5.0 minutes waits 300 seconds,
                // and 0.25 minutes waits 15 seconds.
                responseWrapper = this._monitorClient.ResponseQueue.DequeueById(wrapper.Id, (int)TimeSpan.FromMinutes(this._requestListenerTimeoutInMinutes).TotalSeconds);
            }
            
            // When no response wrapper comes back, the caller receives null rather than a return
            // message.
            if (responseWrapper == null)
            {
                return null;
            }

            byte[] responseBytes = responseWrapper._responseStream;

            MemoryStream responseStream = new MemoryStream();
            responseStream.Write(responseBytes, 0, responseBytes.Length);
            // Rewinding to the start is needed because writing left the position at the end of the
            // stream.
            responseStream.Position = 0;

            return CommModHelpers.RemotingHelper.DeserializeBinaryResponseMessage(responseStream, msg as IMethodCallMessage, false);
        }

        #endregion


       
    }
}
