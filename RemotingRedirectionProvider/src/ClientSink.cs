using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using KnownRemObjects;

namespace RemotingRedirectionProvider
{
    /// <summary>
    /// ClientSinkProvider. 
    /// </summary>
    public class ClientSinkProvider : IClientChannelSinkProvider
    {
        private IClientChannelSinkProvider _next;

        public ClientSinkProvider(IDictionary properties, ICollection providerData)
        {
        }

        #region IClientChannelSinkProvider Members

        public IClientChannelSinkProvider Next
        {
            get
            {
                return this._next;
            }
            set
            {
                this._next = value;
            }
        }

        public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
        {
            IClientChannelSink nextSink = _next.CreateSink(channel, url, remoteChannelData);

            ReachabilityData data = null;

            if (remoteChannelData is IChannelDataStore)
            {
                data = ReachabilityData.Load(remoteChannelData as IChannelDataStore);
            }

            if (data != null)
            {
                // We got reachability information. Return our own client sink that will
                // do the redirection based on that information.
                return new ClientSink(nextSink, url, data);
            }
            else
            {
                // No reachability data in the object url. Go on without the the ClientSink.
                return nextSink;
            }

        }

        #endregion
    }

    /// <summary>
    /// ClientSink redirects the message to Redirector based on information
    /// passed by the client in ReachabilityData. 
    /// </summary>
    public class ClientSink : BaseChannelSinkWithProperties, IClientChannelSink
    {
        private string _url;
        private ReachabilityData _reachabilityData;
        private IClientChannelSink _next;

        public ClientSink(IClientChannelSink next, string url, ReachabilityData data)
        {
            this._next = next;
            this._reachabilityData = data;
            this._url = url;
        }

        #region IClientChannelSink Members

        public IClientChannelSink NextChannelSink
        {
            get
            {
                return this._next;
            }
        }

        public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers,
                                         Stream stream)
        {
            // One-way calls arrive here; ProcessMessage redirects them without waiting for a reply.
            if (!RemotingServices.IsOneWay(((IMethodCallMessage)msg).MethodBase))
            {
                throw new NotSupportedException("Asynchronous processing is not supported.");
            }
            ITransportHeaders responseHeaders;
            Stream responseStream;
            ProcessMessage(msg, headers, stream, out responseHeaders, out responseStream);
        }

        public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers,
                                          Stream stream)
        {
            // This sink never asks for async processing
            sinkStack.AsyncProcessResponse(headers, stream);
        }

        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            // Writes request to headers and stream
            // This doesn't need to be implemented because the message is passed
            // to ProcessMessage as a parameter, which is easier to work with than
            // this very unfriendly API.
            return null;
        }

        /// <summary>
        /// Redirect the message to Redirector and process Redirector's response. 
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="requestHeaders"></param>
        /// <param name="requestStream"></param>
        /// <param name="responseHeaders"></param>
        /// <param name="responseStream"></param>
        public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream,
                                    out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            // convert stream to array, works faster with a byte array
            byte[] buffer = new byte[requestStream.Length];
            requestStream.Read(buffer, 0, buffer.Length);
            byte[] responseData;

            // Check if the method is marked with OneWay attribute or not.
            bool oneway = RemotingServices.IsOneWay(((IMethodCallMessage)msg).MethodBase);

            // This is where actual redirection occurs. This call blocks
            // until the Redirector answers.
            this._reachabilityData.RedirectMessage(msg, oneway, requestHeaders, buffer, out responseHeaders,
                                                   out responseData);

            if (!oneway)
            {
                // If ProcessMessage is not oneway then we must return a response stream.
                responseStream = new MemoryStream(responseData);
            }
            else
            {
                // If processmessage is oneway then we must set responsestream to null
                // and actually return a bogus empty ReturnMessage going the Proxy-ClientChain.
                responseHeaders = new BaseTransportHeaders();

                ReturnMessage item = new ReturnMessage(null, null, 0, null, (IMethodCallMessage)msg);
                MemoryStream ms = new MemoryStream();
                CommModHelpers.RemotingHelper.SerializeBinaryRequestMessage(ms, item);
                ms.Position = 0;

                responseStream = ms;
            }
        }

        #endregion
    }
}
