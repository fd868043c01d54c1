/*
 * Hands responses from the next channel sink back to the redirection server instead of a network
 * transport. WaitForRequest in ServerSinkProvider pushes this sink onto the sink stack, with the
 * redirector as its state, so that asynchronously completed calls reach AsyncProcessResponse. The
 * synchronous path is not supported.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Channels;
using System.Collections;
using System.IO;

namespace RemotingRedirectionProvider
{

	public class ServerSink : IServerChannelSink
	{
		private IServerChannelSink _nextSink;

	    public ServerSink(IServerChannelSink next)
	    {
	        _nextSink = next;
	    }

	    public IServerChannelSink NextChannelSink
		{
			get { return _nextSink; }
		}

		public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state,
			IMessage msg, ITransportHeaders headers, Stream stream)
		{
			// The state object is the redirector that was pushed with this sink, so it must be
			// castable to Redirector. The response is tagged with the message's "__MessageId" so
			// the redirector can match it to its pending request.
			ResponseMessageWrapper responseMessageWrapper = new ResponseMessageWrapper(msg, headers, stream);
			responseMessageWrapper.Id = (string)msg.Properties["__MessageId"];
			((Redirector)state).ReturnResponse(responseMessageWrapper);
		}

		public ServerProcessing ProcessMessage(
			IServerChannelSinkStack sinkStack,
			IMessage requestMsg,
			ITransportHeaders requestHeaders,
			Stream requestStream,
			out IMessage responseMsg,
			out ITransportHeaders responseHeaders,
			out Stream responseStream)
		{
			// Incoming requests reach the next sink directly from
			// ServerSinkProvider.WaitForRequest, never through this sink.
			throw new NotSupportedException();
		}

		public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state,
			IMessage msg, ITransportHeaders headers)
		{
			return null;
		}

		public IDictionary Properties
		{
			get { return null; }
		}
	}
}
