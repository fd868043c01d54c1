/*
 * A WSE SOAP input channel whose role depends on its capabilities. As an actively listening
 * channel it registers the transport as the message processor and starts receiving. Requests then
 * reach the SoapReceiver registered for its endpoint through Enqueue, and on process exit it stops
 * request waiting and revokes its destination slot. With no capabilities it waits for replies for
 * a client. BeginReceive reads the request's MessageID from the callback's target and takes the
 * matching response from the transport's response queue on a background delegate. EndReceive then
 * completes that delegate.
 */
using System;
using System.Collections;
using System.Threading;
using System.Reflection;

using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Messaging;
using Microsoft.Web.Services3.Xml;

using log4net;

using RemotingRedirectionProvider;

using LogHelper;

namespace SoapRemotingRedirector
{
	public class SoapRemotingRedirectorInputChannel : SoapInputChannel
	{
		private SoapRemotingRedirectorTransport _transport;
		private EndpointReference _endpoint;
		private SoapChannelCapabilities _capabilities;

		public SoapRemotingRedirectorInputChannel
			(EndpointReference endpoint,
			 SoapRemotingRedirectorTransport transport, 
			 SoapChannelCapabilities capabilities) : base(endpoint)
		{
			_transport = transport;
			_endpoint = endpoint;
			_capabilities = capabilities;
			ILog log = BrabenoLog.Instance.Log();
			if (_capabilities == SoapChannelCapabilities.ActivelyListening)
			{
				// if this channel is input only, it is the "server" part of the remoting
				// server/client solution.
				
				// for server listening purposes
				AppDomain.CurrentDomain.ProcessExit += new EventHandler(CurrentDomain_ProcessExit);

				if (log.IsDebugEnabled)
					log.Debug("Registering custom Message Processor for input channel...");

				// Because the manager stores the processor, any receiver that remoting creates,
				// before or after this call, forwards its requests to the transport.
				BRABENOMsgReceiverManager.Instance.RegisterMessageProcessor(_transport);
				_transport.BeginReceive(0);
			}				
		}

		private void CurrentDomain_ProcessExit(object sender, EventArgs e)
		{			
			ILog log = BrabenoLog.Instance.Log();
			if (_capabilities == SoapChannelCapabilities.ActivelyListening)
			{
				if (log.IsDebugEnabled)
					log.Debug("OnProcessExit handler invoked. Doing cleanup operations");

				// this will make our endless SoapReceive Queue wait exit.
				ServerSinkProvider.ShouldWaitForRequests = false;
				try
				{
					// Revocation comes first; if it throws, CloseInputChannels is skipped and the
					// error is only logged.
					_transport.RevokeClientDestinationSlot();
					
					if (log.IsDebugEnabled)
						log.Debug("Destination slot revoked on server.");					

					_transport.CloseInputChannels();
				}
				catch(Exception ex)
				{
					if (log.IsErrorEnabled)
						log.Error("Unable to revoke destination slot on server.", ex);
				}
			}
		}

		public override void Close()
		{
			ILog log = BrabenoLog.Instance.Log();

			if (log.IsDebugEnabled)
				log.Debug("Closing channel");
			// The IsClosed guard makes each Close after the first do nothing.
			if (!IsClosed)
			{
				base.Close();
				_transport.CloseInputChannel(this);

				if (log.IsDebugEnabled)
					log.Debug(string.Format("[{0}].Close channel done. Endpoint={1}", _transport.UriScheme, _endpoint.Address.Value));
			}
		}

		private delegate SoapEnvelope DequeueResponseDelegate(TimeSpan timeout, string messageId);

		/// <summary>
		/// A listening channel gets requests pushed through Enqueue, so only a channel with no
		/// capabilities waits for a reply here; any other value returns null.
		/// </summary>
		public override IAsyncResult BeginReceive(AsyncCallback callback, object state)
		{			
			if (_capabilities == SoapChannelCapabilities.None)
			{
				// A SoapClient state gives its Timeout in milliseconds; otherwise the
				// TimeToBeReplied option is read as seconds.
				TimeSpan timeout =
					(state != null && state is SoapClient)
						? TimeSpan.FromMilliseconds((state as SoapClient).Timeout)
						: TimeSpan.FromSeconds(_transport.Options.TimeToBeReplied);

				string messageId = GetRequestMessageID(callback);
				DequeueResponseDelegate dequeue = new DequeueResponseDelegate(DequeueResponse);
				// BeginInvoke runs DequeueResponse on a thread-pool thread and returns an
				// AsyncResult that EndReceive later unwraps.
				return dequeue.BeginInvoke(
					timeout
					,messageId
					,callback
					,state);
			}
			else // ActivelyListening
				return null;
		}	
	
		// When input channel is used by SoapReceiver, the callback is what calls the soap receiver
		private string GetRequestMessageID(AsyncCallback callback)
		{
			// The callback's target must expose a Request property holding the outgoing envelope;
			// its WS-Addressing MessageID is the key under which the reply is queued.
			return (GetProperty(callback.Target, "Request") as SoapEnvelope).
				Context.Addressing.MessageID.Value.ToString();
		}

		private static object GetProperty(object classInstance, string propertyName)
		{
			try
			{
				return classInstance.GetType().GetProperty(propertyName).GetValue(classInstance, null);				
			}
			catch (Exception ex)
			{
				throw ex;
			}			
		}

		/// <summary>
		/// Convert.ToInt32 rounds the timeout to whole seconds, to even on ties, so 2.5 seconds
		/// becomes 2 and 2.6 seconds becomes 3.
		/// </summary>
		public SoapEnvelope DequeueResponse(TimeSpan timeout, string messageId)				
		{
			ILog log = BrabenoLog.Instance.Log();
			// This takes the reply whose Id equals the request's MessageID from the shared
			// response queue, waiting at most the timeout.
			SoapEnvelope envelope = ((GenericSyncQueue<SoapEnvelopeWrapper>)_transport.ResponseQueue).DequeueById(messageId, Convert.ToInt32(timeout.TotalSeconds)).Envelope;

			if (envelope == null)
				throw new Exception("Envelope dequeued was null.");

			if (log.IsDebugEnabled)
				log.Debug("Response dequeued for processing.");

			return envelope;
		}

		public override SoapEnvelope EndReceive(IAsyncResult result)
		{			
			ILog log = BrabenoLog.Instance.Log();
			if (log.IsDebugEnabled)
				log.Debug("EndReceive called");

			// The cast holds only for results from BeginReceive above, whose AsyncDelegate is a
			// DequeueResponseDelegate. EndInvoke blocks until the dequeue finishes and rethrows
			// any exception it raised.
			return ((DequeueResponseDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate).EndInvoke(result);

		}

		public override void Enqueue(SoapEnvelope message)
		{
			ILog log = BrabenoLog.Instance.Log();
			if (log.IsDebugEnabled)
				log.Debug("Processing message through receivers pipeline");			
	
			SoapReceiver soapReceiver = null;

			if (SoapReceivers.Count > 0)
			{
				// The registered entry may be a receiver instance or a Type; for a Type, a new
				// receiver is created for each message.
				object receiver = SoapReceivers.Receiver(_endpoint);

				if (receiver is SoapReceiver)
					soapReceiver = receiver as SoapReceiver;
				else if (receiver is Type)
					soapReceiver = Activator.CreateInstance(receiver as Type) as SoapReceiver;														
			}

			// Without a matching receiver the message is not dropped silently: an exception naming
			// the endpoint is thrown.
			if (soapReceiver != null)
				soapReceiver.ProcessMessage(message);
			else
				throw new Exception(string.Format(
					"Missing a receiver for endpoint={0}", _endpoint.Address.Value));
		}
	}
}
