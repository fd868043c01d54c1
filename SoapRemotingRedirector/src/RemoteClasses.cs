/*
 * Hosts the remotely callable receiver object and a singleton manager that links it to a message
 * processor, whichever of the two is registered first. When remoting creates a BRABENOMsgReceiver,
 * it registers itself with the manager. A processor registered later is handed to the current
 * receiver, and a receiver created later gets the stored processor. Binary SOAP requests that
 * reach the receiver go straight to that processor.
 */
using System;

using System.Reflection;

using log4net;

using LogHelper;

using RemotingRedirectionProvider;

using KnownRemObjects;

namespace SoapRemotingRedirector
{
	public class BRABENOMsgReceiver : MarshalByRefObject, IDQSRequestReceiver			
	{
		public BRABENOMsgReceiver()
		{
			if (log.IsDebugEnabled)
				log.Debug("Wellknown server object is being instantiated for the first time");

			BRABENOMsgReceiverManager.Instance.RegisterBRABENOMsgReceiver(this);

			if (log.IsDebugEnabled)
				log.Debug("Wellknown server object instance created\r\n");			
		}

		/// <summary>
		/// Returning null gives the object an infinite lease, so remoting does not disconnect it
		/// for being idle.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}				

		public static readonly ILog log = LogHelper.BrabenoLog.Instance.Log("SoapRemotingRedirector");
		
		private IMessageProcessor _messageProcessor;

		public IMessageProcessor MessageProcessor
		{
			get
			{
				return _messageProcessor;
			}
			set
			{
				_messageProcessor = value;
			}
		}

		#region IDQSRequestReceiver Members

		public bool Ping()
		{
			if (log.IsDebugEnabled)
				log.Debug("Request = Ping");

			return true;
		}

		public string EchoMessage(string message)
		{
			if (log.IsDebugEnabled)
				log.Debug("Request = EchoMessage");

			return message;
		}
		
		/// <summary>
		/// Depends on a processor having been assigned through the manager beforehand; the
		/// processor's result is returned to the remote caller.
		/// </summary>
		public object SendBinarySoapRequestResponse(object message)
		{
			if (log.IsDebugEnabled)
				log.Debug("Request = BinarySoapRequestResponse");

			return _messageProcessor.ProcessMessage(message);
		}

		/// <summary>
		/// This is the one-way form: the processor's result is discarded.
		/// </summary>
		public void SendBinarySoapRequest(object message)
		{
			if (log.IsDebugEnabled)
				log.Debug("Request = BinarySoapRequest");

			_messageProcessor.ProcessMessage(message);
		}
		#endregion
	}

	public class BRABENOMsgReceiverManager
	{
		private static BRABENOMsgReceiverManager _instance = null;
		private BRABENOMsgReceiver _brabenoMsgReceiverInstance;
		private IMessageProcessor _messageProcessor;
		private static readonly ILog log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

		private BRABENOMsgReceiverManager()
		{}

		public static BRABENOMsgReceiverManager Instance
		{
			get
			{
				// Locking on the type makes the check and the creation one atomic step, so
				// concurrent callers share a single instance.
				lock (typeof(BRABENOMsgReceiverManager))
				{
					if (_instance == null)
						return _instance = new BRABENOMsgReceiverManager();
					else
						return _instance;
				}
			}
		}

		/// <summary>
		/// Synchronized methods lock this instance, so this method and RegisterMessageProcessor
		/// never interleave; a newly created receiver replaces the one stored before it.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void RegisterBRABENOMsgReceiver(BRABENOMsgReceiver instance)
		{
			if (log.IsDebugEnabled)
                log.Debug(string.Format("Registering BRABENOMsgReceiver instance \"{0}\"", instance.GetHashCode()));

            _brabenoMsgReceiverInstance = instance;

			if (_messageProcessor != null)
			{
				if (log.IsDebugEnabled)
					log.Debug(string.Format("Registering BRABENOMsgReceiver instance \"{0}\" and assigning Message Processor \"{1}\" to instance", instance.GetHashCode(), _messageProcessor.GetHashCode()));

				_brabenoMsgReceiverInstance.MessageProcessor = _messageProcessor;
			}	
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void RegisterMessageProcessor(IMessageProcessor messageProcessor)
		{
			// The processor is stored even when a receiver already exists, so receivers created
			// afterwards get it too.
			if (_brabenoMsgReceiverInstance != null)
			{
				if (log.IsDebugEnabled)
					log.Debug(string.Format("Registering Message Processor \"{0}\" with BRABENOMsgReceiver instance \"{1}\"", messageProcessor.GetHashCode(), _brabenoMsgReceiverInstance.GetHashCode()));

				_brabenoMsgReceiverInstance.MessageProcessor = messageProcessor;
			}

			if (log.IsDebugEnabled)
				log.Debug(string.Format("Registering Message Processor \"{0}\"", messageProcessor.GetHashCode()));
			
			_messageProcessor = messageProcessor;
		}
	}
}
