/*
 * An output channel that hands each outgoing envelope, together with its remote endpoint, to the
 * transport's SendTo.
 */
using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Messaging;

namespace SoapRemotingRedirector
{
	public class SoapRemotingRedirectorOutputChannel : SoapOutputChannel
	{		
		private SoapRemotingRedirectorTransport _transport;

		public SoapRemotingRedirectorOutputChannel
			(EndpointReference endpoint, 
			SoapRemotingRedirectorTransport transport) : base(endpoint)
		{
			_transport = transport;
		}

		public override void Send(SoapEnvelope message)
		{   			
			_transport.SendTo(message, RemoteEndpoint);
		}		 
	}
}
