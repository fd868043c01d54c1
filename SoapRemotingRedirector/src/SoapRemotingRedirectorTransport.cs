using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Xml;

using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Messaging;

using log4net;

using KnownRemObjects.Serialization;
using RemotingRedirectionProvider;

using LogHelper;

namespace SoapRemotingRedirector
{
	/// <summary>
	/// The WSE transport of the "soap.rem" scheme: SOAP messages travel as remoting calls to the
	/// BRABENOMsgReceiver of the listening process, relayed by the Redirector. The listening side
	/// connects out to the Redirector with ServerSinkProvider listeners; the via's host names the
	/// listening client at the Redirector.
	/// </summary>
	public class SoapRemotingRedirectorTransport : SoapTransport, IMessageProcessor
	{
		public const string Scheme = "soap.rem";

		private static readonly ILog log = BrabenoLog.Instance.Log("SoapRemotingRedirector");
		private static bool remotingConfigured;

		private readonly SoapRemotingRedirectorTransportOptions _options = new SoapRemotingRedirectorTransportOptions();
		private readonly GenericSyncQueue<SoapEnvelopeWrapper> _responseQueue = new GenericSyncQueue<SoapEnvelopeWrapper>();
		private readonly List<SoapRemotingRedirectorInputChannel> _inputChannels = new List<SoapRemotingRedirectorInputChannel>();
		private RedirectorConnectivityMonitor _monitor;

		/// <summary>
		/// Made by WSE with the child nodes of the transport's configuration element; the options
		/// are the children of its receiver element, and remoting is configured from this
		/// process's configuration file.
		/// </summary>
		public SoapRemotingRedirectorTransport(XmlNodeList configData)
		{
			foreach (XmlNode node in configData)
			{
				if (node.LocalName != "receiver")
				{
					continue;
				}
				foreach (XmlNode option in node.ChildNodes)
				{
					string value = option.InnerText.Trim();
					switch (option.LocalName)
					{
						case "numberOfThreads": _options.NumberOfThreads = int.Parse(value); break;
						case "redirectorUrl": _options.RedirectorUrl = value; break;
						case "timeToBeReplied": _options.TimeToBeReplied = int.Parse(value); break;
						case "enableRedirectorMonitoring": _options.EnableRedirectorMonitoring = bool.Parse(value); break;
						case "redirectorMonitoringInterval": _options.RedirectorMonitoringInterval = int.Parse(value); break;
						case "initialConnectionAttempts": _options.InitialConnectionAttempts = int.Parse(value); break;
						case "sendDisconnectedMail": _options.SendDisconnectedMail = bool.Parse(value); break;
					}
				}
			}

			lock (typeof(SoapRemotingRedirectorTransport))
			{
				if (!remotingConfigured)
				{
					RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
					remotingConfigured = true;
				}
			}
		}

		public string UriScheme
		{
			get { return Scheme; }
		}

		public SoapRemotingRedirectorTransportOptions Options
		{
			get { return _options; }
		}

		/// <summary>
		/// Replies by the MessageID of their request.
		/// </summary>
		public object ResponseQueue
		{
			get { return _responseQueue; }
		}

		public override SoapInputChannel GetInputChannel(EndpointReference endpoint, SoapChannelCapabilities capabilities)
		{
			SoapRemotingRedirectorInputChannel channel = new SoapRemotingRedirectorInputChannel(endpoint, this, capabilities);
			if (capabilities == SoapChannelCapabilities.ActivelyListening)
			{
				lock (_inputChannels)
				{
					_inputChannels.Add(channel);
				}
			}
			return channel;
		}

		public override SoapOutputChannel GetOutputChannel(EndpointReference endpoint, SoapChannelCapabilities capabilities)
		{
			return new SoapRemotingRedirectorOutputChannel(endpoint, this);
		}

		/// <summary>
		/// Starts, after the delay, a ping listener and NumberOfThreads request listeners that wait
		/// at the Redirector for redirected calls; with EnableRedirectorMonitoring, the monitor too.
		/// </summary>
		public void BeginReceive(int delayInSeconds)
		{
			if (log.IsInfoEnabled)
				log.Info(string.Format("Starting listeners at {0} in {1} seconds", _options.RedirectorUrl, delayInSeconds));

			ServerSinkProvider.ShouldWaitForRequests = true;
			System.Threading.ThreadPool.QueueUserWorkItem(delegate
			{
				System.Threading.Thread.Sleep(TimeSpan.FromSeconds(delayInSeconds));
				ServerSinkProvider.StartWaitRedirectedMsg(ListenerEnded, true, ListenerInitialized);
				for (int i = 0; i < _options.NumberOfThreads; i++)
				{
					ServerSinkProvider.StartWaitRedirectedMsg(ListenerEnded, false, ListenerInitialized);
				}
			});

			lock (_inputChannels)
			{
				if (_options.EnableRedirectorMonitoring && _monitor == null)
				{
					_monitor = new RedirectorConnectivityMonitor(this,
						(IRedirector)Activator.GetObject(typeof(IRedirector), _options.RedirectorUrl),
						_options.RedirectorMonitoringInterval);
					_monitor.StartMonitoring(delayInSeconds + _options.RedirectorMonitoringInterval);
				}
			}
		}

		private static void ListenerInitialized()
		{
			if (log.IsDebugEnabled)
				log.Debug("Listener initialized");
		}

		private static void ListenerEnded(IAsyncResult result)
		{
			try
			{
				((ServerSinkProvider.WaitForRequestDelegate)((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate).EndInvoke(result);
			}
			catch (Exception ex)
			{
				if (log.IsInfoEnabled)
					log.Info("Listener ended: " + ex.Message);
			}
		}

		/// <summary>
		/// A reply goes to whoever waits for its request in ResponseQueue. A request goes through
		/// the Redirector to the listening client that the destination's via host names, and its
		/// reply is put into ResponseQueue.
		/// </summary>
		public void SendTo(SoapEnvelope envelope, EndpointReference destination)
		{
			RelatesTo relatesTo = envelope.Context.Addressing.RelatesTo;
			if (relatesTo != null)
			{
				SoapEnvelopeWrapper reply = new SoapEnvelopeWrapper(envelope);
				reply.Id = relatesTo.Value.ToString();
				_responseQueue.Enqueue(reply);
				return;
			}

			ChannelDataStore store = new ChannelDataStore(null);
			new ReachabilityData(_options.RedirectorUrl, destination.Via.Host).Save(store);
			Uri redirector = new Uri(_options.RedirectorUrl);
			IDQSRequestReceiver receiver = (IDQSRequestReceiver)new BRABENOProxy(typeof(IDQSRequestReceiver),
				redirector.GetLeftPart(UriPartial.Authority) + "/BRABENOMsgReceiver.rem", store).GetTransparentProxy();

			byte[] response = (byte[])receiver.SendBinarySoapRequestResponse(BinarySerializer.Serialize(envelope.OuterXml));
			SoapEnvelope replyEnvelope = new SoapEnvelope();
			replyEnvelope.LoadXml((string)BinarySerializer.Deserialize(response));
			SoapEnvelopeWrapper wrapper = new SoapEnvelopeWrapper(replyEnvelope);
			wrapper.Id = envelope.Context.Addressing.MessageID.Value.ToString();
			_responseQueue.Enqueue(wrapper);
		}

		/// <summary>
		/// A redirected request: hands the envelope to the listening input channel of its address
		/// and returns the reply.
		/// </summary>
		public object ProcessMessage(object message)
		{
			SoapEnvelope envelope = new SoapEnvelope();
			envelope.LoadXml((string)BinarySerializer.Deserialize((byte[])message));

			SoapRemotingRedirectorInputChannel channel = null;
			lock (_inputChannels)
			{
				To to = envelope.Context.Addressing.To;
				foreach (SoapRemotingRedirectorInputChannel candidate in _inputChannels)
				{
					if (channel == null || (to != null && candidate.LocalEndpoint.Address.Value == to.Value))
					{
						channel = candidate;
					}
				}
			}
			if (channel == null)
			{
				throw new InvalidOperationException("No input channel is listening.");
			}

			channel.Enqueue(envelope);
			SoapEnvelope reply = _responseQueue.DequeueById(envelope.Context.Addressing.MessageID.Value.ToString()).Envelope;
			return BinarySerializer.Serialize(reply.OuterXml);
		}

		public void CloseInputChannel(SoapRemotingRedirectorInputChannel channel)
		{
			lock (_inputChannels)
			{
				_inputChannels.Remove(channel);
				if (_inputChannels.Count > 0)
				{
					return;
				}
				if (_monitor != null)
				{
					_monitor.StopMonitoring();
					_monitor = null;
				}
			}
			// The last listening channel is closed: leave the Redirector.
			ServerSinkProvider.ShouldWaitForRequests = false;
			RevokeClientDestinationSlot();
		}

		public void CloseInputChannels()
		{
			SoapRemotingRedirectorInputChannel[] channels;
			lock (_inputChannels)
			{
				channels = _inputChannels.ToArray();
			}
			foreach (SoapRemotingRedirectorInputChannel channel in channels)
			{
				channel.Close();
			}
		}

		/// <summary>
		/// Removes this process as a listening client at the Redirector.
		/// </summary>
		public void RevokeClientDestinationSlot()
		{
			ServerSinkProvider.RevokeDestinationSlot();
		}
	}
}
