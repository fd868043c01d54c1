/*
 * A remoting proxy that sends every call on its type to one fixed URL, using the first registered
 * sending channel that can build a message sink for it; a failed send comes back as a return
 * message holding the exception.
 */
using System;

using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Messaging;

using KnownRemObjects;

namespace SoapRemotingRedirector
{
	public class BRABENOProxy : RealProxy
	{
		private string _url;
		private string _uri;
		private IMessageSink _sinkChain;

		public BRABENOProxy(Type type, string url, object state): base(type)
		{
			_url = url;
			// Iterate the registered channels.
			foreach(IChannel chnl in ChannelServices.RegisteredChannels)
			{
				// Client-side/sending channel.
				if (chnl is IChannelSender)
				{
					IChannelSender sendchnl = (IChannelSender) chnl;  
					// A channel that cannot handle the URL returns a null sink, so the loop goes
					// on to the next sender.
					_sinkChain = sendchnl.CreateMessageSink(
						_url, state, out _uri);
					if (_sinkChain != null) break;
				}
			}

			if (_sinkChain == null) 
				throw new Exception("No channel has been found for " + _url);
		}
				
		public override IMessage Invoke(IMessage msg)
		{
			// Chooses the URL to use.
			try
			{
				// Overwriting __Uri makes the sink chain deliver to _url, whatever target the
				// message carried.
				msg.Properties["__Uri"] = _url;
				return _sinkChain.SyncProcessMessage(msg);
			}
			catch(Exception ex) 
			{
				return new ReturnMessage(ex, (IMethodCallMessage) msg);
			}
		}
	}

}
