/*
 * Wraps a SOAP envelope as a queue item that never expires and carries an Id, which the input
 * channel matches against a request's MessageID when it dequeues replies.
 */
using Microsoft.Web.Services3;
using RemotingRedirectionProvider;

namespace SoapRemotingRedirector
{
	public class SoapEnvelopeWrapper:IIdentifiableQueueItem		
	{
		private SoapEnvelope _envelope;
		private string _id;
		
		public SoapEnvelopeWrapper(SoapEnvelope envelope)
		{
			_envelope = envelope;
		}

		#region IIdentifiableQueueItem Members
		public bool IsExpired
		{
			get
			{
				return false;
			}
		}		

		public string Id
		{
			get
			{
				return _id;
			}
			set
			{
				_id = value;
			}
		}
		#endregion
	
		public SoapEnvelope Envelope
		{
			get
			{
				return _envelope;
			}
		}
	}
}
