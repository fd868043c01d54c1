using System;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using KnownRemObjects;

namespace RemotingRedirectionProvider
{
	/// <summary>
	/// The Redirector as listening and requesting processes reach it over remoting.
	/// </summary>
	public interface IRedirector
	{
		void AttachMonitor();
		void DetachMonitor();
		bool Ping();
		BRABENOClientStatsDTO GetBRABENOClientStatistics(string brabenoClientId);
		BRABENOClientStatsDTO GetBRABENOClientStatistics();
		int GetActiveRequestListeners();
		void RevokeRequestListeners();
		void RevokeRequestListener();
		bool PingSelf(int timeoutInSeconds);
		bool RefreshRequestListeners(int timeoutInSeconds);
		RequestMessageWrapper GetNextRequest();
		RequestMessageWrapper GetNextRequest(double timeoutInMinutes);
		RequestMessageWrapper GetNextPingRequest();
		RequestMessageWrapper GetNextPingRequest(double timeoutInMinutes);
		void ReturnResponse(ResponseMessageWrapper response);
		void RevokeDestinationSlot();
		void RedirectRequest(IMessage msg, bool oneway, ITransportHeaders requestHeaders, byte[] requestStream,
			out ITransportHeaders responseHeaders, out byte[] responseStream);
	}

	/// <summary>
	/// The well-known object of a listening process that redirected requests are delivered to.
	/// </summary>
	public interface IDQSRequestReceiver
	{
		bool Ping();
		string EchoMessage(string message);
		object SendBinarySoapRequestResponse(object message);
		void SendBinarySoapRequest(object message);
	}

	/// <summary>
	/// An item of a GenericSyncQueue: found by its Id, dropped once it has expired.
	/// </summary>
	public interface IIdentifiableQueueItem
	{
		string Id { get; set; }
		bool IsExpired { get; }
	}
}

namespace KnownRemObjects
{
	/// <summary>
	/// A remote monitor, reached at Monitor.rem of the monitor program's listening process.
	/// </summary>
	public interface IMonitor
	{
		bool Ping();
		void EventNotify(MonitorEventArgs args);
	}

	/// <summary>
	/// Listener thread counts of one client's request and ping queues.
	/// </summary>
	[Serializable]
	public class BRABENOClientStatsDTO
	{
		public int ListenerThreads { get; set; }
		public int ActiveListenerThreads { get; set; }
		public int PingThreads { get; set; }
		public int ActivePingThreads { get; set; }
	}
}
